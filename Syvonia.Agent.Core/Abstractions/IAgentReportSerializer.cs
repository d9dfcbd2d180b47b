/*
 * Saves an agent report asynchronously and returns a string produced by the save.
 */
using Syvonia.Agent.Shared.Models;

namespace Syvonia.Agent.Core.Abstractions;

public interface IAgentReportSerializer
{
    Task<string> SaveAsync(
        AgentReport report,
        CancellationToken cancellationToken = default);
}
