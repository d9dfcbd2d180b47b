/*
 * Takes a snapshot of the machine's network state. Each interface becomes an adapter record, DNS
 * servers are merged across adapters, one adapter is chosen as primary, and a TCP connect probe
 * decides whether the internet is reachable. CollectAsync drives the whole scan and CollectAdapter
 * builds each per-interface record. The static predicates below both rank adapters and pick which
 * address and gateway to report. The class holds no state between calls, and the probe runs only
 * when some active adapter has a usable IPv4 address.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Syvonia.Agent.Core.Abstractions;
using Syvonia.Agent.Shared.Models;

namespace Syvonia.Agent.Core.Collectors;

public sealed class NetworkCollector : INetworkCollector
{
    /// <summary>
    /// These are fallbacks used when the host variable below is blank or the port variable does not
    /// parse as an int.
    /// </summary>
    private const string ConnectivityTestHost = "1.1.1.1";
    private const int ConnectivityTestPort = 443;
    private const string ConnectivityTestHostEnvironmentVariable = "SYVONIA_AGENT_CONNECTIVITY_TEST_HOST";
    private const string ConnectivityTestPortEnvironmentVariable = "SYVONIA_AGENT_CONNECTIVITY_TEST_PORT";
    /// <summary>
    /// Applied through a token source linked to the caller's token, so the probe stops after three
    /// seconds and still honors the caller's cancellation.
    /// </summary>
    private static readonly TimeSpan ConnectivityTimeout = TimeSpan.FromSeconds(3);

    public async Task<NetworkScanResult> CollectAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var adapters = new List<NetworkAdapterResult>();
        var dnsServers = new List<string>();

        foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
        {
            cancellationToken.ThrowIfCancellationRequested();

            var adapter = CollectAdapter(networkInterface);
            adapters.Add(adapter);

            foreach (var dnsAddress in adapter.DnsAddresses)
            {
                // The case-insensitive check keeps first-seen order, so a server reported by two
                // adapters appears once, at the position of the first adapter that listed it.
                if (!dnsServers.Contains(dnsAddress, StringComparer.OrdinalIgnoreCase))
                {
                    dnsServers.Add(dnsAddress);
                }
            }
        }

        // Only active adapters with a preferred IPv4 address qualify. Adapters with an IPv4
        // gateway come first, then non-virtual ones (false sorts before true), then physical
        // interface types. For example, if a VPN adapter and a Wi-Fi adapter both have gateways,
        // Wi-Fi wins on the virtual check. If nothing qualifies, the result is null and the
        // address and gateway below become empty strings.
        var primaryAdapter = adapters
            .Where(adapter => adapter.IsActive)
            .Where(adapter => adapter.IpAddresses.Any(IsPreferredIpv4Address))
            .OrderByDescending(adapter => adapter.GatewayAddresses.Any(IsIpv4Address))
            .ThenBy(IsVirtualAdapter)
            .ThenByDescending(adapter => IsPhysicalInterfaceType(adapter.InterfaceType))
            .FirstOrDefault();

        var primaryIpv4Address = primaryAdapter?.IpAddresses.FirstOrDefault(IsPreferredIpv4Address) ?? string.Empty;
        var primaryGateway = primaryAdapter?.GatewayAddresses.FirstOrDefault(IsIpv4Address) ?? string.Empty;

        // This uses the same filter as the primary candidates, so it is true exactly when a
        // primary adapter was found.
        var hasActiveNetworkConnection = adapters.Any(adapter =>
            adapter.IsActive &&
            adapter.IpAddresses.Any(IsPreferredIpv4Address));

        // The short-circuit skips the network probe and its timeout when no usable IPv4 adapter
        // exists.
        var hasInternetConnectivity = hasActiveNetworkConnection
            && await CheckInternetConnectivityAsync(cancellationToken);

        return new NetworkScanResult
        {
            Adapters = adapters,
            HostName = Dns.GetHostName(),
            PrimaryIpv4Address = primaryIpv4Address,
            PrimaryGateway = primaryGateway,
            DnsServers = dnsServers,
            HasActiveNetworkConnection = hasActiveNetworkConnection,
            HasInternetConnectivity = hasInternetConnectivity,
            CollectedAtUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// If reading IP properties throws one of the two caught exceptions, the record is still
    /// returned with whatever addresses were gathered before the failure, possibly none.
    /// </summary>
    private static NetworkAdapterResult CollectAdapter(NetworkInterface networkInterface)
    {
        var ipAddresses = new List<string>();
        var gatewayAddresses = new List<string>();
        var dnsAddresses = new List<string>();

        var supportsIpv4 = networkInterface.Supports(NetworkInterfaceComponent.IPv4);
        var supportsIpv6 = networkInterface.Supports(NetworkInterfaceComponent.IPv6);

        try
        {
            var ipProperties = networkInterface.GetIPProperties();

            foreach (var unicastAddress in ipProperties.UnicastAddresses)
            {
                var address = unicastAddress.Address.ToString();

                if (!string.IsNullOrWhiteSpace(address))
                {
                    ipAddresses.Add(address);
                }
            }

            foreach (var gatewayAddress in ipProperties.GatewayAddresses)
            {
                var address = gatewayAddress.Address.ToString();

                if (!string.IsNullOrWhiteSpace(address) && !IsUnspecifiedAddress(address))
                {
                    gatewayAddresses.Add(address);
                }
            }

            foreach (var dnsAddress in ipProperties.DnsAddresses)
            {
                var address = dnsAddress.ToString();

                if (!string.IsNullOrWhiteSpace(address))
                {
                    dnsAddresses.Add(address);
                }
            }
        }
        catch (NetworkInformationException)
        {
            // Keeps the scan resilient when a virtual or disconnected adapter does not expose IP properties.
        }
        catch (SocketException)
        {
            // Keeps the scan resilient when the platform refuses to provide adapter details.
        }

        // An adapter counts as active when it is up and not loopback or tunnel. Its addresses are
        // checked separately by the callers.
        var isActive = networkInterface.OperationalStatus == OperationalStatus.Up
            && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback
            && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Tunnel;

        return new NetworkAdapterResult
        {
            Name = networkInterface.Name,
            Description = networkInterface.Description,
            InterfaceType = networkInterface.NetworkInterfaceType.ToString(),
            OperationalStatus = networkInterface.OperationalStatus.ToString(),
            MacAddress = FormatMacAddress(networkInterface.GetPhysicalAddress()),
            SpeedBitsPerSecond = Math.Max(0, networkInterface.Speed),
            SupportsIpv4 = supportsIpv4,
            SupportsIpv6 = supportsIpv6,
            IsActive = isActive,
            IpAddresses = ipAddresses,
            GatewayAddresses = gatewayAddresses,
            DnsAddresses = dnsAddresses
        };
    }

    private static async Task<bool> CheckInternetConnectivityAsync(CancellationToken cancellationToken)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(ConnectivityTimeout);

        try
        {
            var host = Environment.GetEnvironmentVariable(ConnectivityTestHostEnvironmentVariable);
            // If the port variable is missing or non-numeric, the port falls back to 443.
            var port = int.TryParse(Environment.GetEnvironmentVariable(ConnectivityTestPortEnvironmentVariable), out var configuredPort)
                ? configuredPort
                : ConnectivityTestPort;

            using var tcpClient = new TcpClient();
            await tcpClient.ConnectAsync(string.IsNullOrWhiteSpace(host) ? ConnectivityTestHost : host, port, timeoutSource.Token);
            return tcpClient.Connected;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// Bytes are written as uppercase hex pairs joined by dashes: 0x00, 0x1A, 0x2B becomes
    /// "00-1A-2B". An interface with no hardware address gives an empty string.
    /// </summary>
    private static string FormatMacAddress(PhysicalAddress physicalAddress)
    {
        var bytes = physicalAddress.GetAddressBytes();

        if (bytes.Length == 0)
        {
            return string.Empty;
        }

        return string.Join("-", bytes.Select(addressByte => addressByte.ToString("X2")));
    }

    private static bool IsPreferredIpv4Address(string address)
    {
        if (!IPAddress.TryParse(address, out var parsedAddress))
        {
            return false;
        }

        if (parsedAddress.AddressFamily != AddressFamily.InterNetwork
            || IPAddress.IsLoopback(parsedAddress))
        {
            return false;
        }

        var bytes = parsedAddress.GetAddressBytes();
        var isLinkLocal = bytes[0] == 169 && bytes[1] == 254;
        var isUnspecified = parsedAddress.Equals(IPAddress.Any);

        return !isLinkLocal && !isUnspecified;
    }

    /// <summary>
    /// This is a case-insensitive substring match over the name plus description, so a description
    /// such as "Hyper-V Virtual Ethernet Adapter" matches. It only lowers an adapter's rank and
    /// never excludes it.
    /// </summary>
    private static bool IsVirtualAdapter(NetworkAdapterResult adapter)
    {
        var adapterIdentity = $"{adapter.Name} {adapter.Description}";

        var virtualMarkers = new[]
        {
            "virtual",
            "vpn",
            "tailscale",
            "openvpn",
            "fortinet",
            "hyper-v",
            "vethernet",
            "tap-windows",
            "wi-fi direct",
            "loopback"
        };

        return virtualMarkers.Any(marker =>
            adapterIdentity.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The adapter record stores the interface type as the enum's name text, so this comparison is
    /// done on strings.
    /// </summary>
    private static bool IsPhysicalInterfaceType(string interfaceType)
    {
        return interfaceType.Equals(
                   NetworkInterfaceType.Ethernet.ToString(),
                   StringComparison.OrdinalIgnoreCase)
               || interfaceType.Equals(
                   NetworkInterfaceType.Wireless80211.ToString(),
                   StringComparison.OrdinalIgnoreCase)
               || interfaceType.Equals(
                   NetworkInterfaceType.GigabitEthernet.ToString(),
                   StringComparison.OrdinalIgnoreCase)
               || interfaceType.Equals(
                   NetworkInterfaceType.FastEthernetFx.ToString(),
                   StringComparison.OrdinalIgnoreCase)
               || interfaceType.Equals(
                   NetworkInterfaceType.FastEthernetT.ToString(),
                   StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsIpv4Address(string address)
    {
        if (!IPAddress.TryParse(address, out var parsedAddress))
        {
            return false;
        }

        return parsedAddress.AddressFamily == AddressFamily.InterNetwork
               && !IPAddress.IsLoopback(parsedAddress);
    }

    /// <summary>
    /// Both the IPv4 and IPv6 unspecified forms match. Unparseable text returns false, so such a
    /// gateway string is kept.
    /// </summary>
    private static bool IsUnspecifiedAddress(string address)
    {
        return IPAddress.TryParse(address, out var parsedAddress)
               && (parsedAddress.Equals(IPAddress.Any) || parsedAddress.Equals(IPAddress.IPv6Any));
    }
}
