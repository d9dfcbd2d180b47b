/*
 * One problem found by a health scan: the module it concerns, its severity, its title and text,
 * and its score impact.
 */
namespace Syvonia.Agent.Shared.Models;

public sealed class HealthFinding
{
    public string Module { get; init; } = string.Empty;

    public string Severity { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public int ScoreImpact { get; init; }
}
