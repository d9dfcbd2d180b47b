/*
 * Init-only holder for an installation identifier, a token and two timestamps; unset strings stay
 * empty.
 */
namespace Syvonia.Agent.Shared.Models;

public sealed class AgentRegistrationState
{
    public string InstallationId { get; init; } = string.Empty;

    public string AgentToken { get; init; } = string.Empty;

    public DateTime RegisteredAtUtc { get; init; }

    public DateTime UpdatedAtUtc { get; init; }
}
