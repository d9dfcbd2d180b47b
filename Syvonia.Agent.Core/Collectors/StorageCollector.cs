/*
 * Lists fixed, removable and network drives on a thread-pool thread, recording each drive's size,
 * free space and a low-space flag, along with totals across drives. A drive that isn't ready is
 * listed with only its name and type and adds nothing to the totals. Free space is the available
 * free space, and a drive under 15 percent is flagged. The overall flag is set when any ready
 * drive is flagged, not from the aggregate percentage.
 */
using System.Runtime.Versioning;
using Syvonia.Agent.Core.Abstractions;
using Syvonia.Agent.Shared.Models;

namespace Syvonia.Agent.Core.Collectors;

[SupportedOSPlatform("windows")]
public sealed class StorageCollector : IStorageCollector
{
    /// <summary>
    /// The comparison is strict, so a drive at exactly 15 percent free is not flagged.
    /// </summary>
    private const double LowDiskSpaceThresholdPercentage = 15;

    public Task<StorageScanResult> CollectAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(() => Collect(cancellationToken), cancellationToken);
    }

    private static StorageScanResult Collect(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var drives = new List<StorageDriveResult>();
        ulong totalCapacityBytes = 0;
        ulong totalFreeSpaceBytes = 0;

        foreach (var drive in DriveInfo.GetDrives())
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (drive.DriveType is not (DriveType.Fixed or DriveType.Removable or DriveType.Network))
            {
                continue;
            }

            if (!drive.IsReady)
            {
                drives.Add(new StorageDriveResult
                {
                    Name = drive.Name,
                    DriveType = drive.DriveType.ToString(),
                    IsReady = false
                });
                continue;
            }

            var driveTotalSize = Convert.ToUInt64(drive.TotalSize);
            var driveFreeSpace = Convert.ToUInt64(drive.AvailableFreeSpace);
            var driveFreeSpacePercentage = CalculatePercentage(driveFreeSpace, driveTotalSize);
            var hasLowDiskSpace = driveFreeSpacePercentage < LowDiskSpaceThresholdPercentage;

            drives.Add(new StorageDriveResult
            {
                Name = drive.Name,
                VolumeLabel = drive.VolumeLabel,
                DriveType = drive.DriveType.ToString(),
                FileSystem = drive.DriveFormat,
                TotalCapacityBytes = driveTotalSize,
                FreeSpaceBytes = driveFreeSpace,
                FreeSpacePercentage = driveFreeSpacePercentage,
                IsReady = true,
                HasLowDiskSpace = hasLowDiskSpace
            });

            // Only ready drives reach this point, so the totals and the aggregate percentage cover
            // ready drives alone.
            totalCapacityBytes += driveTotalSize;
            totalFreeSpaceBytes += driveFreeSpace;
        }

        var aggregateFreeSpacePercentage = CalculatePercentage(totalFreeSpaceBytes, totalCapacityBytes);
        var hasAnyLowDiskSpace = drives.Any(drive => drive.IsReady && drive.HasLowDiskSpace);

        return new StorageScanResult
        {
            Drives = drives,
            TotalCapacityBytes = totalCapacityBytes,
            TotalFreeSpaceBytes = totalFreeSpaceBytes,
            FreeSpacePercentage = aggregateFreeSpacePercentage,
            HasLowDiskSpace = hasAnyLowDiskSpace,
            CollectedAtUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Gives part as a percentage of whole. Example: 30 of 200 bytes gives 15.0, which is not
    /// flagged. A whole of 0 gives 0, so a ready drive that reports zero size counts as low on
    /// space.
    /// </summary>
    private static double CalculatePercentage(ulong part, ulong whole)
    {
        if (whole == 0)
        {
            return 0;
        }

        return (double)part * 100 / whole;
    }
}
