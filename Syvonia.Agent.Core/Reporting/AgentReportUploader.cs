/*
 * Sends an agent report as JSON to a fixed portal endpoint, authorized with a Bearer token from
 * the registration service. The token is obtained first. If registration throws an
 * InvalidOperationException, or returns a null or blank token, the skip is logged at information
 * level and AgentNotLinkedException is thrown, so callers can tell an unlinked device apart from a
 * transport failure. A non-success response becomes an HttpRequestException carrying the status
 * code and body. Success is logged with the report id.
 */
using Microsoft.Extensions.Logging;
using Syvonia.Agent.Core.Abstractions;
using Syvonia.Agent.Shared.Models;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Syvonia.Agent.Core.Reporting;

/// <summary>
/// Uploads local agent reports to the Syvonia portal.
/// </summary>
public sealed class AgentReportUploader : IAgentReportUploader
{
    // Production report ingestion endpoint.
    private const string ReportsEndpoint =
        "https://support.portal.example/api/agent/reports";

    // Shared infrastructure services injected through dependency injection.
    private readonly HttpClient _httpClient;
    private readonly IAgentRegistrationService _registrationService;
    private readonly ILogger<AgentReportUploader> _logger;

    /// <summary>
    /// Initializes the uploader with its required services.
    /// </summary>
    public AgentReportUploader(
        HttpClient httpClient,
        IAgentRegistrationService registrationService,
        ILogger<AgentReportUploader> logger)
    {
        _httpClient = httpClient;
        _registrationService = registrationService;
        _logger = logger;
    }

    /// <summary>
    /// Uploads an agent report to the portal using the device Bearer token.
    /// </summary>
    public async Task UploadAsync(
        AgentReport report,
        CancellationToken cancellationToken = default)
    {
        // Validate caller input immediately.
        ArgumentNullException.ThrowIfNull(report);

        string agentToken;

        // The token is fetched before any request is built. Any InvalidOperationException from
        // registration is wrapped, including an AgentNotLinkedException, since that type derives
        // from it. Other exception types pass through unchanged.
        try
        {
            agentToken = await _registrationService
                .EnsureRegisteredAsync(cancellationToken);
        }
        catch (InvalidOperationException exception)
        {
            _logger.LogInformation(
                "Agent report upload skipped because this installation is not linked to Syvonia. ReportId: {ReportId}",
                report.ReportId);

            throw new AgentNotLinkedException(
                "This Syvonia Agent installation is not linked to a Syvonia account.",
                exception);
        }

        // A registration call that returns without throwing can still yield null, empty or
        // whitespace. That case is treated as unlinked too, but with no inner exception.
        if (string.IsNullOrWhiteSpace(agentToken))
        {
            _logger.LogInformation(
                "Agent report upload skipped because no Agent token is available. ReportId: {ReportId}",
                report.ReportId);

            throw new AgentNotLinkedException(
                "This Syvonia Agent installation is not linked to a Syvonia account.");
        }

        // The message is disposed in the finally below, also when setting the header, creating the
        // content or sending throws.
        var request = new HttpRequestMessage(
            HttpMethod.Post,
            ReportsEndpoint);

        try
        {
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", agentToken);

            // The report goes out as JSON content built here; the local file writer's indented
            // camelCase options are not applied.
            request.Content = JsonContent.Create(report);

            using var response = await _httpClient
                .SendAsync(request, cancellationToken);

            // The body is read before the status check, so an error response's text can be placed
            // in the exception.
            var responseBody = await response.Content
                .ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                // The message holds the numeric status and the whole body, e.g. "HTTP 401: "
                // followed by whatever the portal returned.
                throw new HttpRequestException(
                    $"Agent report upload failed. " +
                    $"HTTP {(int)response.StatusCode}: {responseBody}");
            }

            _logger.LogInformation(
                "Agent report uploaded successfully. ReportId: {ReportId}",
                report.ReportId);
        }
        finally
        {
            // Disposing the request message also disposes its JSON content.
            request.Dispose();
        }
    }
}
