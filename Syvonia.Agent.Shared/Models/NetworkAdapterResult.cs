/*
 * One network adapter as a scan saw it: its identity, interface type, status and speed, which IP
 * versions it supports, and the addresses, gateways and DNS servers bound to it.
 */
namespace Syvonia.Agent.Shared.Models;

public sealed class NetworkAdapterResult
{
    public string Name { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public string InterfaceType { get; init; } = string.Empty;

    public string OperationalStatus { get; init; } = string.Empty;

    public string MacAddress { get; init; } = string.Empty;

    public long SpeedBitsPerSecond { get; init; }

    public bool SupportsIpv4 { get; init; }

    public bool SupportsIpv6 { get; init; }

    public bool IsActive { get; init; }

    /// <summary>
    /// The address lists default to empty arrays, so they can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<string> IpAddresses { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> GatewayAddresses { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> DnsAddresses { get; init; } = Array.Empty<string>();
}
