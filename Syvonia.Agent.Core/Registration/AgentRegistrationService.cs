/*
 * Links this agent installation to the backend and keeps the resulting bearer token in the
 * registration store. Two flows lead to a token. EnsureRegisteredAsync enrolls directly with an
 * enrollment code read from an environment variable. StartPairingAsync sends a device description
 * and returns a pairing code and claim URL; CompletePairingAsync is then called, possibly several
 * times while the server answers 202 Accepted, until it returns the token. Both flows reuse a
 * stored installation ID or create a new GUID, and both save the token through the store.
 * ValidateCurrentLinkAsync checks the stored token against the status endpoint.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Syvonia.Agent.Core.Abstractions;
using Syvonia.Agent.Shared.Models;
using Microsoft.Extensions.Logging;

namespace Syvonia.Agent.Core.Registration;

public sealed class AgentRegistrationService : IAgentRegistrationService
{
    private const string RegisterEndpoint = "https://support.vendor.example/api/agent/register";
    private const string PairingStartEndpoint = "https://support.vendor.example/api/agent/pairing/start";
    private const string PairingCompleteEndpoint = "https://support.vendor.example/api/agent/pairing/complete";
    private const string StatusEndpoint = "https://support.vendor.example/api/agent/status";
    /// <summary>
    /// Name of the process environment variable that must hold the enrollment code used by
    /// EnsureRegisteredAsync.
    /// </summary>
    private const string EnrollmentCodeEnvironmentVariable = "SYVONIA_AGENT_ENROLLMENT_CODE";

    private readonly HttpClient _httpClient;
    private readonly IAgentRegistrationStore _registrationStore;
    private readonly IHardwareCollector _hardwareCollector;
    private readonly IWindowsCollector _windowsCollector;
    private readonly IStorageCollector _storageCollector;
    private readonly ILogger<AgentRegistrationService> _logger;

    public AgentRegistrationService(
        HttpClient httpClient,
        IAgentRegistrationStore registrationStore,
        IHardwareCollector hardwareCollector,
        IWindowsCollector windowsCollector,
        IStorageCollector storageCollector,
        ILogger<AgentRegistrationService> logger)
    {
        _httpClient = httpClient;
        _registrationStore = registrationStore;
        _hardwareCollector = hardwareCollector;
        _windowsCollector = windowsCollector;
        _storageCollector = storageCollector;
        _logger = logger;
    }

    /// <summary>
    /// Returns the stored token, if there is one, without contacting the server; otherwise it
    /// registers and saves the new token. Throws when no enrollment code is set, when the server
    /// answers with a non-success status, or when the reply lacks Success or a token.
    /// </summary>
    public async Task<string> EnsureRegisteredAsync(CancellationToken cancellationToken = default)
    {
        var existingState = await _registrationStore.LoadAsync(cancellationToken);
        if (existingState is not null && !string.IsNullOrWhiteSpace(existingState.AgentToken))
        {
            return existingState.AgentToken;
        }

        var enrollmentCode = Environment.GetEnvironmentVariable(EnrollmentCodeEnvironmentVariable) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(enrollmentCode))
        {
            throw new InvalidOperationException(
                $"{EnrollmentCodeEnvironmentVariable} is not configured.");
        }

        var hardwareResult = await _hardwareCollector.CollectAsync(cancellationToken);
        var windowsResult = await _windowsCollector.CollectAsync(cancellationToken);

        // An installation ID from earlier state is kept, so the same installation keeps its
        // identity when it registers again. Otherwise a new GUID is made in the hyphenated
        // 36-character "D" form.
        var installationId = existingState is not null && !string.IsNullOrWhiteSpace(existingState.InstallationId)
            ? existingState.InstallationId
            : Guid.NewGuid().ToString("D");

        var request = new AgentRegisterRequest
        {
            EnrollmentCode = enrollmentCode,
            InstallationId = installationId,
            DeviceIdentifier = BuildDeviceIdentifier(hardwareResult, windowsResult),
            ComputerName = windowsResult.ComputerName,
            UserName = Environment.UserName,
            Manufacturer = hardwareResult.Manufacturer,
            Model = hardwareResult.Model,
            SerialNumber = hardwareResult.SerialNumber,
            AgentVersion = "1.0.0",
            SchemaVersion = "1.0"
        };

        // PostAsJsonAsync serializes with the web defaults, so the request properties are sent in
        // camel case.
        using var response = await _httpClient.PostAsJsonAsync(RegisterEndpoint, request, cancellationToken);
        // The body is read before the status check so that it can be put into the exception
        // message on failure.
        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"Agent registration failed. " +
                $"HTTP {(int)response.StatusCode}: {responseContent}");
        }

        // Case-insensitive matching lets the server's property names differ in case from the
        // nested response classes.
        var registerResponse = JsonSerializer.Deserialize<AgentRegisterResponse>(responseContent, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });

        if (registerResponse is null || !registerResponse.Success || string.IsNullOrWhiteSpace(registerResponse.Token))
        {
            throw new InvalidOperationException("Agent registration response did not contain a valid token.");
        }

        // The first registration time is kept when the agent registers again; only UpdatedAtUtc
        // gets the current time.
        var nowUtc = DateTime.UtcNow;
        var state = new AgentRegistrationState
        {
            InstallationId = installationId,
            AgentToken = registerResponse.Token,
            RegisteredAtUtc = existingState?.RegisteredAtUtc ?? nowUtc,
            UpdatedAtUtc = nowUtc
        };

        await _registrationStore.SaveAsync(state, cancellationToken);

        _logger.LogInformation(
            "Syvonia Agent enrollment completed. InstallationId: {InstallationId}",
            installationId);

        return state.AgentToken;
    }

    /// <summary>
    /// Returns false only when no token is stored or the server answers 401. Any other status, a
    /// network failure or a timeout returns true, so an unreachable or failing backend does not
    /// drop the local link.
    /// </summary>
    public async Task<bool> ValidateCurrentLinkAsync(CancellationToken cancellationToken = default)
    {
        var existingState = await _registrationStore.LoadAsync(cancellationToken);
        if (existingState is null || string.IsNullOrWhiteSpace(existingState.AgentToken))
        {
            return false;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, StatusEndpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", existingState.AgentToken);

        // Only transport failures are caught. A TaskCanceledException while the caller's token is
        // not cancelled is an HttpClient timeout and is handled like a network error. Cancellation
        // by the caller is not caught and propagates.
        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                return true;
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                _logger.LogInformation(
                    "Syvonia Agent link is no longer valid. InstallationId: {InstallationId}",
                    existingState.InstallationId);

                return false;
            }

            _logger.LogWarning(
                "Syvonia Agent link validation returned HTTP {StatusCode}. Keeping local link state until the backend can be checked again.",
                (int)response.StatusCode);

            return true;
        }
        catch (Exception exception) when (exception is HttpRequestException ||
                                          (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            _logger.LogWarning(
                exception,
                "Syvonia Agent link validation could not reach the backend. Keeping local link state.");

            return true;
        }
    }

    /// <summary>
    /// Starts pairing and returns the code and claim URL the user needs. Nothing is saved here, so
    /// the caller must keep the returned installation ID and pass it, with the code, to
    /// CompletePairingAsync.
    /// </summary>
    public async Task<AgentPairingStartResult> StartPairingAsync(CancellationToken cancellationToken = default)
    {
        var existingState = await _registrationStore.LoadAsync(cancellationToken);
        if (existingState is not null && !string.IsNullOrWhiteSpace(existingState.AgentToken))
        {
            // A stored token blocks pairing unless the status check reports it unlinked, which
            // happens only for a 401 answer. Server errors and an unreachable backend also count
            // as still linked here.
            var isStillLinked = await ValidateCurrentLinkAsync(cancellationToken);
            if (isStillLinked)
            {
                throw new InvalidOperationException("This Syvonia Agent installation is already linked.");
            }
        }

        var hardwareResult = await _hardwareCollector.CollectAsync(cancellationToken);
        var windowsResult = await _windowsCollector.CollectAsync(cancellationToken);
        var storageResult = await _storageCollector.CollectAsync(cancellationToken);

        var installationId = existingState is not null && !string.IsNullOrWhiteSpace(existingState.InstallationId)
            ? existingState.InstallationId
            : Guid.NewGuid().ToString("D");

        // The computer name falls back to the OS machine name when the Windows collector gives
        // none. Memory is sent in whole gibibytes, and Windows and storage details are sent as
        // display strings.
        var request = new AgentPairingStartRequest
        {
            InstallationId = installationId,
            DeviceIdentifier = BuildDeviceIdentifier(hardwareResult, windowsResult),
            ComputerName = string.IsNullOrWhiteSpace(windowsResult.ComputerName)
                ? Environment.MachineName
                : windowsResult.ComputerName,
            UserName = Environment.UserName,
            Manufacturer = hardwareResult.Manufacturer,
            Model = hardwareResult.Model,
            SerialNumber = hardwareResult.SerialNumber,
            ProcessorName = hardwareResult.ProcessorName,
            TotalMemoryGb = ToRoundedGigabytes(hardwareResult.TotalMemoryBytes),
            WindowsName = BuildWindowsName(windowsResult),
            WindowsVersion = BuildWindowsVersion(windowsResult),
            StorageSummary = BuildStorageSummary(storageResult),
            AgentVersion = "1.0.0",
            SchemaVersion = "1.0"
        };

        using var response = await _httpClient.PostAsJsonAsync(PairingStartEndpoint, request, cancellationToken);
        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"Agent pairing could not be started. " +
                $"HTTP {(int)response.StatusCode}: {responseContent}");
        }

        var pairingResponse = JsonSerializer.Deserialize<AgentPairingStartResponse>(responseContent, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });

        // Both the code and the claim URL are required; ExpiresAt and ComputerName are passed
        // through unchecked.
        if (pairingResponse is null || !pairingResponse.Success || pairingResponse.Pairing is null ||
            string.IsNullOrWhiteSpace(pairingResponse.Pairing.Code) ||
            string.IsNullOrWhiteSpace(pairingResponse.Pairing.ClaimUrl))
        {
            throw new InvalidOperationException("Agent pairing response did not contain a valid pairing code and claim URL.");
        }

        _logger.LogInformation(
            "Syvonia Agent pairing started. InstallationId: {InstallationId}, ExpiresAt: {ExpiresAt}",
            installationId,
            pairingResponse.Pairing.ExpiresAt);

        return new AgentPairingStartResult
        {
            InstallationId = installationId,
            PairingCode = pairingResponse.Pairing.Code,
            ClaimUrl = pairingResponse.Pairing.ClaimUrl,
            ComputerName = pairingResponse.Pairing.ComputerName,
            ExpiresAt = pairingResponse.Pairing.ExpiresAt
        };
    }

    /// <summary>
    /// Asks the server whether the pairing code has been claimed. A 202 Accepted reply returns
    /// IsCompleted false with the server's status, or "pending" if there is none, so the caller can
    /// try again. A completed reply saves the token under the given installation ID and returns it.
    /// </summary>
    public async Task<AgentPairingCompleteResult> CompletePairingAsync(
        string pairingCode,
        string installationId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(pairingCode))
        {
            throw new ArgumentException("Pairing code is required.", nameof(pairingCode));
        }

        if (string.IsNullOrWhiteSpace(installationId))
        {
            throw new ArgumentException("Installation ID is required.", nameof(installationId));
        }

        var request = new AgentPairingCompleteRequest
        {
            Code = pairingCode
        };

        using var response = await _httpClient.PostAsJsonAsync(PairingCompleteEndpoint, request, cancellationToken);
        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

        // The body is parsed before the status checks because the 202 branch also reads the status
        // from it.
        var pairingResponse = JsonSerializer.Deserialize<AgentPairingCompleteResponse>(responseContent, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });

        // 202 is itself a success code, so this check must come before the IsSuccessStatusCode
        // test or pending replies would be treated as completion.
        if (response.StatusCode == HttpStatusCode.Accepted)
        {
            return new AgentPairingCompleteResult
            {
                IsCompleted = false,
                Status = pairingResponse?.Status ?? "pending"
            };
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"Agent pairing could not be completed. " +
                $"HTTP {(int)response.StatusCode}: {responseContent}");
        }

        // A 2xx reply other than 202 counts only if Success is true, a token is present and Status
        // equals "completed", ignoring case.
        if (pairingResponse is null || !pairingResponse.Success ||
            string.IsNullOrWhiteSpace(pairingResponse.Token) ||
            !string.Equals(pairingResponse.Status, "completed", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Agent pairing completion response did not contain a valid token.");
        }

        var nowUtc = DateTime.UtcNow;
        // The existing state is loaded only to keep the original registration time, if there is
        // one.
        var existingState = await _registrationStore.LoadAsync(cancellationToken);
        var state = new AgentRegistrationState
        {
            InstallationId = installationId,
            AgentToken = pairingResponse.Token,
            RegisteredAtUtc = existingState?.RegisteredAtUtc ?? nowUtc,
            UpdatedAtUtc = nowUtc
        };

        await _registrationStore.SaveAsync(state, cancellationToken);

        _logger.LogInformation(
            "Syvonia Agent pairing completed. InstallationId: {InstallationId}",
            installationId);

        return new AgentPairingCompleteResult
        {
            IsCompleted = true,
            Status = "completed",
            AgentToken = state.AgentToken
        };
    }

    /// <summary>
    /// Request and response shapes for the JSON exchanges. The private ones are used only inside
    /// this service, while the two public result classes are what callers receive.
    /// </summary>
    private sealed class AgentRegisterRequest
    {
        public string EnrollmentCode { get; init; } = string.Empty;
        public string InstallationId { get; init; } = string.Empty;
        public string DeviceIdentifier { get; init; } = string.Empty;
        public string ComputerName { get; init; } = string.Empty;
        public string UserName { get; init; } = string.Empty;
        public string Manufacturer { get; init; } = string.Empty;
        public string Model { get; init; } = string.Empty;
        public string SerialNumber { get; init; } = string.Empty;
        public string AgentVersion { get; init; } = string.Empty;
        public string SchemaVersion { get; init; } = string.Empty;
    }

    private sealed class AgentRegisterResponse
    {
        public bool Success { get; init; }
        public string Token { get; init; } = string.Empty;
    }

    /// <summary>
    /// Returned by StartPairingAsync; InstallationId must be passed back to CompletePairingAsync.
    /// </summary>
    public sealed class AgentPairingStartResult
    {
        public string InstallationId { get; init; } = string.Empty;
        public string PairingCode { get; init; } = string.Empty;
        public string ClaimUrl { get; init; } = string.Empty;
        public string ComputerName { get; init; } = string.Empty;
        public DateTime ExpiresAt { get; init; }
    }

    /// <summary>
    /// Returned by CompletePairingAsync; AgentToken stays empty while IsCompleted is false.
    /// </summary>
    public sealed class AgentPairingCompleteResult
    {
        public bool IsCompleted { get; init; }
        public string Status { get; init; } = string.Empty;
        public string AgentToken { get; init; } = string.Empty;
    }

    private sealed class AgentPairingStartRequest
    {
        public string InstallationId { get; init; } = string.Empty;
        public string DeviceIdentifier { get; init; } = string.Empty;
        public string ComputerName { get; init; } = string.Empty;
        public string UserName { get; init; } = string.Empty;
        public string Manufacturer { get; init; } = string.Empty;
        public string Model { get; init; } = string.Empty;
        public string SerialNumber { get; init; } = string.Empty;
        public string ProcessorName { get; init; } = string.Empty;
        public int TotalMemoryGb { get; init; }
        public string WindowsName { get; init; } = string.Empty;
        public string WindowsVersion { get; init; } = string.Empty;
        public string StorageSummary { get; init; } = string.Empty;
        public string AgentVersion { get; init; } = string.Empty;
        public string SchemaVersion { get; init; } = string.Empty;
    }

    private sealed class AgentPairingStartResponse
    {
        public bool Success { get; init; }
        public AgentPairingStartPayload? Pairing { get; init; }
    }

    private sealed class AgentPairingStartPayload
    {
        public string Code { get; init; } = string.Empty;
        public string ClaimUrl { get; init; } = string.Empty;
        public string ComputerName { get; init; } = string.Empty;
        public DateTime ExpiresAt { get; init; }
    }

    private sealed class AgentPairingCompleteRequest
    {
        public string Code { get; init; } = string.Empty;
    }

    private sealed class AgentPairingCompleteResponse
    {
        public bool Success { get; init; }
        public string Status { get; init; } = string.Empty;
        public string Token { get; init; } = string.Empty;
    }

    /// <summary>
    /// Converts bytes to whole gibibytes, rounding halves away from zero, and reports any nonzero
    /// amount as at least 1. For example, 17,179,869,184 bytes give 16, while 400,000,000 bytes
    /// give about 0.37, which rounds to 0 and is raised to 1.
    /// </summary>
    private static int ToRoundedGigabytes(ulong totalBytes)
    {
        if (totalBytes == 0)
        {
            return 0;
        }

        var gigabytes = Math.Round(totalBytes / 1024d / 1024d / 1024d, MidpointRounding.AwayFromZero);
        return Math.Max(1, (int)gigabytes);
    }

    /// <summary>
    /// Adds the edition to the product name unless the edition is blank or already contained in the
    /// name. For example, "Windows 10 Pro" with edition "Pro" stays as it is, and "Windows 10" with
    /// "Enterprise" becomes "Windows 10 Enterprise". A blank product name becomes "Windows".
    /// </summary>
    private static string BuildWindowsName(WindowsScanResult windowsResult)
    {
        var productName = string.IsNullOrWhiteSpace(windowsResult.ProductName)
            ? "Windows"
            : windowsResult.ProductName.Trim();

        var edition = windowsResult.Edition?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(edition) || productName.Contains(edition, StringComparison.OrdinalIgnoreCase))
        {
            return productName;
        }

        return $"{productName} {edition}";
    }

    /// <summary>
    /// Joins whichever of display version, build and architecture are present with bullets. For
    /// example, "22H2", "19045" and "64-bit" give "22H2 • Build 19045 • 64-bit". If none is
    /// present, the result is "Unknown".
    /// </summary>
    private static string BuildWindowsVersion(WindowsScanResult windowsResult)
    {
        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(windowsResult.DisplayVersion))
        {
            parts.Add(windowsResult.DisplayVersion.Trim());
        }

        if (!string.IsNullOrWhiteSpace(windowsResult.BuildNumber))
        {
            parts.Add($"Build {windowsResult.BuildNumber.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(windowsResult.Architecture))
        {
            parts.Add(windowsResult.Architecture.Trim());
        }

        return parts.Count == 0 ? "Unknown" : string.Join(" • ", parts);
    }

    /// <summary>
    /// For example, two drives with 1,099,511,627,776 bytes in total and 500,107,862,016 bytes free
    /// give "2 drive(s) • 1 TB total • 465.76 GB free".
    /// </summary>
    private static string BuildStorageSummary(StorageScanResult storageResult)
    {
        var driveCount = storageResult.Drives.Count;
        var totalCapacity = FormatStorageBytes(storageResult.TotalCapacityBytes);
        var totalFree = FormatStorageBytes(storageResult.TotalFreeSpaceBytes);
        return $"{driveCount} drive(s) • {totalCapacity} total • {totalFree} free";
    }

    /// <summary>
    /// Uses binary units and switches to TB at 1024 GiB. The "0.##" format shows up to two decimals
    /// without trailing zeros and uses the current culture's decimal separator.
    /// </summary>
    private static string FormatStorageBytes(ulong bytes)
    {
        const double gigabyte = 1024d * 1024d * 1024d;
        const double terabyte = gigabyte * 1024d;

        if (bytes >= terabyte)
        {
            return $"{bytes / terabyte:0.##} TB";
        }

        return $"{bytes / gigabyte:0.##} GB";
    }

    /// <summary>
    /// Picks the first non-blank value from the BIOS serial number and the collected computer name,
    /// then falls back to the OS machine name without checking it.
    /// </summary>
    private static string BuildDeviceIdentifier(HardwareScanResult hardwareResult, WindowsScanResult windowsResult)
    {
        if (!string.IsNullOrWhiteSpace(hardwareResult.SerialNumber))
        {
            return hardwareResult.SerialNumber.Trim();
        }

        if (!string.IsNullOrWhiteSpace(windowsResult.ComputerName))
        {
            return windowsResult.ComputerName.Trim();
        }

        return Environment.MachineName;
    }
}
