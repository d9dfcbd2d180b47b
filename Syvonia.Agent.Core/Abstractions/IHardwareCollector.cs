/*
 * Contract for an asynchronous, cancellable scan yielding a hardware scan result.
 */
using Syvonia.Agent.Shared.Models;

namespace Syvonia.Agent.Core.Abstractions;

public interface IHardwareCollector
{
    Task<HardwareScanResult> CollectAsync(
        CancellationToken cancellationToken = default);
}
