/*
 * Runs the storage collector on the real drives of the test machine and checks its arithmetic
 * rather than fixed values. Totals sum only ready drives, and each drive's free percentage is
 * free*100/total, or 0 for zero capacity. Low space means below 15, so 10 GB free of 100 GB gives
 * 10 and is flagged.
 */
using Syvonia.Agent.Core.Collectors;

namespace Syvonia.Agent.Tests;

public sealed class StorageCollectorTests
{
    [Fact]
    public async Task CollectAsync_SumsReadyDrivesAndFlagsLowSpace()
    {
        var result = await new StorageCollector().CollectAsync();

        var ready = result.Drives.Where(drive => drive.IsReady).ToArray();
        // Needs at least one ready drive on the host running the tests.
        Assert.NotEmpty(ready);
        Assert.Equal(ready.Aggregate(0UL, (sum, drive) => sum + drive.TotalCapacityBytes), result.TotalCapacityBytes);
        Assert.Equal(ready.Aggregate(0UL, (sum, drive) => sum + drive.FreeSpaceBytes), result.TotalFreeSpaceBytes);
        Assert.All(ready, drive =>
        {
            var expected = drive.TotalCapacityBytes == 0 ? 0 : (double)drive.FreeSpaceBytes * 100 / drive.TotalCapacityBytes;
            Assert.Equal(expected, drive.FreeSpacePercentage, 6);
            Assert.Equal(drive.FreeSpacePercentage < 15, drive.HasLowDiskSpace);
        });
        Assert.Equal(ready.Any(drive => drive.HasLowDiskSpace), result.HasLowDiskSpace);
        Assert.All(result.Drives.Where(drive => !drive.IsReady), drive => Assert.Equal(0UL, drive.TotalCapacityBytes));
    }
}
