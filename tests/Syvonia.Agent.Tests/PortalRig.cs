/*
 * The rig is its own HttpMessageHandler, so every request from the registration service or the
 * uploader goes through SendAsync. SendAsync records the request with its parsed body and returns
 * the next queued answer. Tests queue answers with Answer and Unreachable in the order the calls
 * will happen, then read Requests to check what was sent.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Syvonia.Agent.Core.Collectors;
using Syvonia.Agent.Core.Registration;
using Syvonia.Agent.Core.Reporting;
using Syvonia.Agent.Shared.Models;

namespace Syvonia.Agent.Tests;

/// <summary>
/// Joins the registration service and the uploader as the program does, on a Windows stand-in
/// machine file, with an HttpClient whose handler plays the portal's queued answers and records
/// each request; nothing reaches a network.
/// </summary>
internal sealed class PortalRig : HttpMessageHandler
{
    private static readonly object Machine = new
    {
        wmi = new Dictionary<string, object>
        {
            [@"root\cimv2"] = new
            {
                Win32_ComputerSystem = new[] { new { Manufacturer = "Contoso", Model = "Book 14" } },
                Win32_BIOS = new[] { new { SerialNumber = "SN-1" } },
                Win32_Processor = Array.Empty<object>(),
                Win32_OperatingSystem = Array.Empty<object>()
            }
        },
        registry = new { }
    };

    /// <summary>
    /// Answers are stored as factories, so each one builds a fresh response, or throws
    /// HttpRequestException, only when its request arrives.
    /// </summary>
    private readonly Queue<Func<HttpResponseMessage>> _answers = new();
    private readonly TestEnvironment _environment;

    public PortalRig(string? enrollmentCode = null)
    {
        _environment = new TestEnvironment().Set("SYVONIA_AGENT_ENROLLMENT_CODE", enrollmentCode).WithWindowsHost(Machine);
        // One HttpClient serves both the service and the uploader, so Requests holds the calls of
        // both in one shared order.
        var httpClient = new HttpClient(this);
        Service = new AgentRegistrationService(httpClient, Store, new HardwareCollector(), new WindowsCollector(),
            new StorageCollector(), NullLogger<AgentRegistrationService>.Instance);
        Uploader = new AgentReportUploader(httpClient, Service, NullLogger<AgentReportUploader>.Instance);
    }

    /// <summary>
    /// Property initializers run before the constructor body, so Store is already set when it is
    /// handed to the service.
    /// </summary>
    public AgentRegistrationStore Store { get; } = new();

    public AgentRegistrationService Service { get; }

    public AgentReportUploader Uploader { get; }

    public List<(HttpRequestMessage Request, JsonElement Body)> Requests { get; } = new();

    public PortalRig Answer(int status, string json = "{}")
    {
        _answers.Enqueue(() => new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(json) });
        return this;
    }

    public PortalRig Unreachable()
    {
        _answers.Enqueue(() => throw new HttpRequestException("The portal cannot be reached."));
        return this;
    }

    public Task Link()
    {
        // Saves a registration straight into the store that was handed to the service, without any
        // request reaching the queue.
        return Store.SaveAsync(new AgentRegistrationState { InstallationId = "stored-install", AgentToken = "stored-token" });
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A request without content is recorded as a JSON null element, while content that is not
        // JSON makes Deserialize throw.
        var body = request.Content is null ? "null" : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add((request, JsonSerializer.Deserialize<JsonElement>(body)));
        // Sending more requests than there are queued answers makes Dequeue throw
        // InvalidOperationException.
        return _answers.Dequeue()();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _environment.Dispose();
        }

        base.Dispose(disposing);
    }
}
