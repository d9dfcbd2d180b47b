/*
 * Contract for sending an agent report asynchronously with optional cancellation.
 */
using Syvonia.Agent.Shared.Models;

namespace Syvonia.Agent.Core.Abstractions;

public interface IAgentReportUploader
{
    Task UploadAsync(AgentReport report, CancellationToken cancellationToken = default);
}
