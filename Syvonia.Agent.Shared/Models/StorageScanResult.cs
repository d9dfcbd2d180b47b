/*
 * Init-only per-drive list plus capacity totals, a free-space percentage and a low-space flag.
 */
namespace Syvonia.Agent.Shared.Models;

public sealed class StorageScanResult
{
    public IReadOnlyList<StorageDriveResult> Drives { get; init; } = Array.Empty<StorageDriveResult>();

    public ulong TotalCapacityBytes { get; init; }

    public ulong TotalFreeSpaceBytes { get; init; }

    /// <summary>
    /// Stored as given; it is not computed here from the two byte totals.
    /// </summary>
    public double FreeSpacePercentage { get; init; }

    public bool HasLowDiskSpace { get; init; }

    public DateTime CollectedAtUtc { get; init; } = DateTime.UtcNow;
}
