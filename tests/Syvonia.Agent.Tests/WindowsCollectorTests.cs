/*
 * Tests the Windows collector against a scripted host whose registry may hold the NT
 * CurrentVersion key and whose WMI gives one LastBootUpTime string. Product details, install date
 * and boot time come from these, while the computer name is expected to match
 * Environment.MachineName.
 */
using Syvonia.Agent.Core.Collectors;
using Syvonia.Agent.Shared.Models;

namespace Syvonia.Agent.Tests;

public sealed class WindowsCollectorTests
{
    private static Task<WindowsScanResult> Collect(TestEnvironment environment, object? currentVersion, string lastBootUpTime)
    {
        var registry = new Dictionary<string, object>();
        // Passing null leaves the key out altogether, covering a host where it cannot be read.
        if (currentVersion is not null)
        {
            registry[@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"] = currentVersion;
        }

        environment.WithWindowsHost(new
        {
            registry,
            wmi = new Dictionary<string, object>
            {
                [@"root\cimv2"] = new { Win32_OperatingSystem = new[] { new { LastBootUpTime = lastBootUpTime } } }
            }
        });
        return new WindowsCollector().CollectAsync();
    }

    [Fact]
    public async Task CollectAsync_ReadsCurrentVersionAndBootTime()
    {
        using var environment = new TestEnvironment();
        var bootUtc = DateTime.UtcNow.AddHours(-2);
        // Trims to whole seconds because the boot string carries only seconds, so the round trip
        // can be compared exactly.
        bootUtc = bootUtc.AddTicks(-(bootUtc.Ticks % TimeSpan.TicksPerSecond));

        // The boot string is bootUtc plus 60 minutes, written with a +060 minute offset, so
        // reading it back as UTC must give bootUtc. InstallDate is taken as Unix seconds.
        var result = await Collect(environment, new
        {
            ProductName = "Windows 10 Pro",
            EditionID = "Professional",
            CurrentVersion = "6.3",
            DisplayVersion = "23H2",
            CurrentBuildNumber = "22631",
            RegisteredOwner = "Alex",
            InstallationType = "Client",
            InstallDate = 1700000000
        }, bootUtc.AddMinutes(60).ToString("yyyyMMddHHmmss") + ".000000+060");

        // Build 22631 turns the registry's Windows 10 Pro into Windows 11 Pro, while the other
        // fields pass through unchanged.
        Assert.Equal(
            ("Windows 11 Pro", "Professional", "6.3", "23H2", "22631", "Alex", "Client", Environment.MachineName),
            (result.ProductName, result.Edition, result.Version, result.DisplayVersion, result.BuildNumber,
                result.RegisteredOwner, result.InstallationType, result.ComputerName));
        Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), result.InstallDateUtc);
        Assert.Equal(bootUtc, result.LastBootTimeUtc);
        // Boot was set two hours back, so uptime must land between 2 and 2.1 hours, which leaves
        // time for the test itself to run.
        Assert.InRange(result.Uptime, TimeSpan.FromHours(2), TimeSpan.FromHours(2.1));
        Assert.NotEmpty(result.Architecture);
    }

    [Theory]
    [InlineData("19045", "Windows 10 Pro", "Windows 10 Pro")]
    [InlineData("22000", "Windows 10 Pro", "Windows 11 Pro")]
    [InlineData("22631", "", "Windows 11")]
    public async Task CollectAsync_NamesWindows11FromBuild22000(string build, string productName, string expected)
    {
        using var environment = new TestEnvironment();

        // Builds from 22000 rename Windows 10 to Windows 11, and an empty name at such a build
        // becomes Windows 11.
        var result = await Collect(environment, new { ProductName = productName, CurrentBuildNumber = build }, "20261210083000.000000+000");

        Assert.Equal(expected, result.ProductName);
    }

    [Fact]
    public async Task CollectAsync_WithoutCurrentVersionKeyOrReadableBootTime_LeavesThemEmpty()
    {
        using var environment = new TestEnvironment();

        // An unreadable boot string yields a null boot time and zero uptime instead of an
        // exception.
        var result = await Collect(environment, null, "yesterday");

        Assert.Equal(("", "", "", null), (result.ProductName, result.BuildNumber, result.RegisteredOwner, result.InstallDateUtc));
        Assert.Null(result.LastBootTimeUtc);
        Assert.Equal(TimeSpan.Zero, result.Uptime);
    }
}
