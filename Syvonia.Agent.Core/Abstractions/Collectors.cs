/*
 * Declares four collector contracts, each with one cancellable asynchronous CollectAsync method
 * that returns its own scan result type.
 */
using System.Threading;
using System.Threading.Tasks;
using Syvonia.Agent.Shared.Models;

namespace Syvonia.Agent.Core.Abstractions;

public interface INetworkCollector
{
    /// <summary>
    /// Omitting the token passes CancellationToken.None, which never signals cancellation.
    /// </summary>
    Task<NetworkScanResult> CollectAsync(CancellationToken cancellationToken = default);
}

public interface ISecurityCollector
{
    Task<SecurityScanResult> CollectAsync(CancellationToken cancellationToken = default);
}

public interface IStorageCollector
{
    Task<StorageScanResult> CollectAsync(CancellationToken cancellationToken = default);
}

public interface IWindowsCollector
{
    Task<WindowsScanResult> CollectAsync(CancellationToken cancellationToken = default);
}
