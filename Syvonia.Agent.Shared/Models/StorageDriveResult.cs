/*
 * One drive from a storage scan, with its capacity and free space in bytes and as a percentage.
 */
namespace Syvonia.Agent.Shared.Models;

public sealed class StorageDriveResult
{
    public string Name { get; init; } = string.Empty;

    public string VolumeLabel { get; init; } = string.Empty;

    public string DriveType { get; init; } = string.Empty;

    public string FileSystem { get; init; } = string.Empty;

    public ulong TotalCapacityBytes { get; init; }

    public ulong FreeSpaceBytes { get; init; }

    /// <summary>
    /// This is a percentage, not a fraction: the scoring tests pass 10 for a drive that is reported
    /// as having 10% free.
    /// </summary>
    public double FreeSpacePercentage { get; init; }

    public bool IsReady { get; init; }

    public bool HasLowDiskSpace { get; init; }
}
