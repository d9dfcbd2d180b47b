/*
 * Runs the agent as a one-shot console command chosen by the first argument. Scan is the default,
 * and any other value prints a usage line and gives exit code 2. Main builds one HttpClient and
 * one set of collectors, registration store, service and uploader, then passes the same instances
 * on, so every portal call shares the optional address override and the same stored link. Exit
 * code 0 means success; 1 means a reported failure or an expired pairing code.
 */
using Microsoft.Extensions.Logging;
using Syvonia.Agent.Core.Collectors;
using Syvonia.Agent.Core.Registration;
using Syvonia.Agent.Core.Reporting;
using Syvonia.Agent.Core.Scoring;
using Syvonia.Agent.Shared.Models;

namespace Syvonia.Agent;

/// <summary>
/// The agent's start: creates the collectors, the calculator, the serializer, the registration
/// store and service and the uploader, and runs one command: scan (the default), pair, status or
/// unlink.
/// </summary>
internal static class Program
{
    /// <summary>
    /// When this is set to an absolute URL, every portal request is redirected to that host; when
    /// it is unset or blank, request addresses stay as given.
    /// </summary>
    private const string PortalUrlEnvironmentVariable = "SYVONIA_AGENT_PORTAL_URL";
    private static readonly TimeSpan PairingPollInterval = TimeSpan.FromSeconds(3);

    public static async Task<int> Main(string[] args)
    {
        var command = args.Length == 0 ? "scan" : args[0];
        if (command is not ("scan" or "pair" or "status" or "unlink"))
        {
            Console.Error.WriteLine("Usage: SyvoniaAgent [scan|pair|status|unlink]");
            return 2;
        }

        using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
        var portalUrl = Environment.GetEnvironmentVariable(PortalUrlEnvironmentVariable);
        using var httpClient = string.IsNullOrWhiteSpace(portalUrl)
            ? new HttpClient()
            : new HttpClient(new PortalUrlHandler(new Uri(portalUrl)) { InnerHandler = new HttpClientHandler() });

        var hardwareCollector = new HardwareCollector();
        var windowsCollector = new WindowsCollector();
        var storageCollector = new StorageCollector();
        var registrationStore = new AgentRegistrationStore();
        var registrationService = new AgentRegistrationService(
            httpClient,
            registrationStore,
            hardwareCollector,
            windowsCollector,
            storageCollector,
            loggerFactory.CreateLogger<AgentRegistrationService>());
        var reportUploader = new AgentReportUploader(
            httpClient,
            registrationService,
            loggerFactory.CreateLogger<AgentReportUploader>());

        try
        {
            switch (command)
            {
                case "pair":
                    return await PairAsync(registrationService);
                case "status":
                    // Per the service tests, this is false only when there is no stored token or
                    // the portal answers 401, so an unreachable portal still prints linked.
                    Console.WriteLine(await registrationService.ValidateCurrentLinkAsync()
                        ? "This device is linked."
                        : "This device is not linked.");
                    return 0;
                case "unlink":
                    await registrationStore.ClearAsync();
                    Console.WriteLine("The local link was removed.");
                    return 0;
                default:
                    return await ScanAsync(hardwareCollector, windowsCollector, storageCollector, reportUploader);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException)
        {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }

    private static async Task<int> ScanAsync(
        HardwareCollector hardwareCollector,
        WindowsCollector windowsCollector,
        StorageCollector storageCollector,
        AgentReportUploader reportUploader)
    {
        // Taken before the first collector runs, so ScanDuration covers collecting and scoring but
        // not printing, saving or uploading; the collectors run one after another.
        var scanStartedAtUtc = DateTime.UtcNow;
        var hardware = await hardwareCollector.CollectAsync();
        var windows = await windowsCollector.CollectAsync();
        var security = await new SecurityCollector().CollectAsync();
        var storage = await storageCollector.CollectAsync();
        var network = await new NetworkCollector().CollectAsync();
        var healthScore = new HealthScoreCalculator().Calculate(hardware, windows, security, storage, network);
        var scanCompletedAtUtc = DateTime.UtcNow;

        var report = new AgentReport
        {
            DeviceId = string.IsNullOrWhiteSpace(hardware.SerialNumber) ? windows.ComputerName : hardware.SerialNumber,
            ComputerName = windows.ComputerName,
            UserName = Environment.UserName,
            ScanStartedAtUtc = scanStartedAtUtc,
            ScanCompletedAtUtc = scanCompletedAtUtc,
            ScanDuration = scanCompletedAtUtc - scanStartedAtUtc,
            Hardware = hardware,
            Windows = windows,
            Security = security,
            Storage = storage,
            Network = network,
            HealthScore = healthScore
        };

        Console.WriteLine($"Health score: {healthScore.OverallScore} ({healthScore.Status})");
        Console.WriteLine(
            $"Hardware {healthScore.HardwareScore}, Windows {healthScore.WindowsScore}, Security {healthScore.SecurityScore}, " +
            $"Storage {healthScore.StorageScore}, Network {healthScore.NetworkScore}");
        foreach (var finding in healthScore.Findings)
        {
            Console.WriteLine($"[{finding.Severity}] {finding.Module}: {finding.Title} - {finding.Description}");
        }

        // Saving comes before uploading, so the JSON file exists even when the upload fails or is
        // skipped; the path printed here is the one SaveAsync returns.
        Console.WriteLine($"Report saved: {await new AgentReportSerializer().SaveAsync(report)}");

        try
        {
            // Only the not-linked case is handled here; an HttpRequestException from a refused
            // upload reaches Main, which ends an already saved scan with exit code 1.
            await reportUploader.UploadAsync(report);
            Console.WriteLine("Report uploaded.");
        }
        catch (AgentNotLinkedException)
        {
            Console.WriteLine("This device is not linked, so the report stays local.");
        }

        return 0;
    }

    private static async Task<int> PairAsync(AgentRegistrationService registrationService)
    {
        // This throws InvalidOperationException while the device is already linked, which Main
        // prints and turns into exit code 1.
        var pairing = await registrationService.StartPairingAsync();
        Console.WriteLine($"Pairing code: {pairing.PairingCode}");
        Console.WriteLine($"Claim this device at: {pairing.ClaimUrl}");
        Console.WriteLine($"The code expires at {pairing.ExpiresAt.ToLocalTime():g}.");

        // The delay comes first, so the first check happens three seconds after the code is shown,
        // and no check is sent once the expiry has passed.
        while (true)
        {
            await Task.Delay(PairingPollInterval);
            if (DateTime.UtcNow >= pairing.ExpiresAt.ToUniversalTime())
            {
                Console.WriteLine("The pairing code expired.");
                return 1;
            }

            // A pending answer loops again; per the service tests, an expired 404 answer throws
            // HttpRequestException and ends the command with exit code 1.
            var completion = await registrationService.CompletePairingAsync(pairing.PairingCode, pairing.InstallationId);
            if (completion.IsCompleted)
            {
                Console.WriteLine("This device is linked.");
                return 0;
            }
        }
    }

    /// <summary>
    /// Sends each portal request to the address in SYVONIA_AGENT_PORTAL_URL, keeping its path and
    /// query.
    /// </summary>
    private sealed class PortalUrlHandler : DelegatingHandler
    {
        private readonly Uri _portalUrl;

        public PortalUrlHandler(Uri portalUrl)
        {
            _portalUrl = portalUrl;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only the scheme, host and port come from the portal URL, because the request's
            // absolute path replaces any path in it. For example, with a portal URL whose path is
            // /x, a request for /api/agent/status?a=1 on any host goes to the portal host at
            // /api/agent/status?a=1, and /x is dropped.
            request.RequestUri = new Uri(_portalUrl, request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
