/*
 * Stores the agent's registration state: load may return null, save replaces the stored state and
 * clear removes it.
 */
using Syvonia.Agent.Shared.Models;

namespace Syvonia.Agent.Core.Abstractions;

public interface IAgentRegistrationStore
{
    Task<AgentRegistrationState?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AgentRegistrationState state, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}
