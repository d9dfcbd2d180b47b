/*
 * Init-only snapshot of connectivity flags, adapters, host name, primary address, gateway and DNS
 * servers.
 */
namespace Syvonia.Agent.Shared.Models;

public sealed class NetworkScanResult
{
    public bool HasActiveNetworkConnection { get; init; }

    public bool HasInternetConnectivity { get; init; }

    /// <summary>
    /// Defaults to a shared empty array, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<NetworkAdapterResult> Adapters { get; init; } =
        Array.Empty<NetworkAdapterResult>();

    public string HostName { get; init; } = string.Empty;

    public string PrimaryIpv4Address { get; init; } = string.Empty;

    public string PrimaryGateway { get; init; } = string.Empty;

    public IReadOnlyList<string> DnsServers { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Stamped with the construction time unless set explicitly.
    /// </summary>
    public DateTime CollectedAtUtc { get; init; } = DateTime.UtcNow;
}
