/*
 * Holds one hardware scan's machine identity, BIOS, processor and memory figures; every string
 * defaults to empty rather than null.
 */
namespace Syvonia.Agent.Shared.Models;

public sealed class HardwareScanResult
{
    public string Manufacturer { get; init; } = string.Empty;

    public string Model { get; init; } = string.Empty;

    public string SerialNumber { get; init; } = string.Empty;

    public string BiosManufacturer { get; init; } = string.Empty;

    public string BiosVersion { get; init; } = string.Empty;

    public string ProcessorName { get; init; } = string.Empty;

    public int ProcessorCoreCount { get; init; }

    public int ProcessorLogicalCount { get; init; }

    public ulong TotalMemoryBytes { get; init; }

    /// <summary>
    /// Defaults to the UTC moment this object is built, not to when the values were read.
    /// </summary>
    public DateTime CollectedAtUtc { get; init; } = DateTime.UtcNow;
}
