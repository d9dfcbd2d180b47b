/*
 * Tests AgentReportUploader with the PortalRig: a linked device posts the report with its bearer
 * token, an unlinked one fails before any request, and a refused post becomes an
 * HttpRequestException.
 */
using Syvonia.Agent.Core.Reporting;
using Syvonia.Agent.Shared.Models;

namespace Syvonia.Agent.Tests;

public sealed class AgentReportUploaderTests
{
    [Fact]
    public async Task UploadAsync_PostsTheReportWithTheBearerToken()
    {
        using var portal = new PortalRig().Answer(200);
        // Link stores the token stored-token, which must come back in the Authorization header.
        await portal.Link();
        var report = new AgentReport { ComputerName = "PC-01" };

        await portal.Uploader.UploadAsync(report);

        var (request, body) = Assert.Single(portal.Requests);
        Assert.Equal((HttpMethod.Post, "/api/agent/reports", "Bearer stored-token"),
            (request.Method, request.RequestUri!.AbsolutePath, request.Headers.Authorization?.ToString()));
        Assert.Equal((report.ReportId, "PC-01"),
            (body.GetProperty("reportId").GetString(), body.GetProperty("computerName").GetString()));
    }

    [Fact]
    public async Task UploadAsync_WhenNotLinked_ThrowsAgentNotLinkedWithTheRegistrationError()
    {
        using var portal = new PortalRig();

        var exception = await Assert.ThrowsAsync<AgentNotLinkedException>(() => portal.Uploader.UploadAsync(new AgentReport()));

        // The registration error stays reachable as the inner exception, an
        // InvalidOperationException, so the cause is not lost.
        Assert.IsType<InvalidOperationException>(exception.InnerException);
        Assert.Empty(portal.Requests);
    }

    [Fact]
    public async Task UploadAsync_WhenThePortalRefuses_ThrowsHttpRequestException()
    {
        using var portal = new PortalRig().Answer(500, "\"Server error\"");
        await portal.Link();

        var exception = await Assert.ThrowsAsync<HttpRequestException>(() => portal.Uploader.UploadAsync(new AgentReport()));

        // The message quotes the status and body in the form HTTP 500: body, the same form the
        // registration errors use.
        Assert.Contains("HTTP 500: \"Server error\"", exception.Message);
    }
}
