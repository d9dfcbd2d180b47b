/*
 * Checks the network collector against a loopback TcpListener whose OS-chosen port is passed
 * through SYVONIA_AGENT_CONNECTIVITY_TEST_PORT. The test runs once with the listener accepting and
 * once with it stopped before collection.
 */
using System.Net;
using System.Net.Sockets;
using Syvonia.Agent.Core.Collectors;

namespace Syvonia.Agent.Tests;

public sealed class NetworkCollectorTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task CollectAsync_ListsAdaptersAndTestsConnectivityAtTheConfiguredPort(bool listening)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var environment = new TestEnvironment()
            .Set("SYVONIA_AGENT_CONNECTIVITY_TEST_PORT", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
        // Stopping here, after the port number is already in the variable, leaves that port with
        // nothing accepting, so the probe must fail.
        if (!listening)
        {
            listener.Stop();
        }

        var result = await new NetworkCollector().CollectAsync();
        listener.Stop();

        Assert.Equal(listening && result.HasActiveNetworkConnection, result.HasInternetConnectivity);
        Assert.Contains(result.Adapters, adapter => adapter.InterfaceType == "Loopback");
        // Loopback adapters must be listed but never counted as active.
        Assert.All(result.Adapters.Where(adapter => adapter.InterfaceType == "Loopback"), adapter => Assert.False(adapter.IsActive));
        Assert.Equal(result.DnsServers.Distinct(StringComparer.OrdinalIgnoreCase).Count(), result.DnsServers.Count);
    }
}
