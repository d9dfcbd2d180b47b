/*
 * Tests HealthScoreCalculator by changing one baseline scan at a time; with every default, the
 * result is 100 and Excellent. The helpers build healthy hardware, Windows and network scans, a
 * security scan with its first checksOff checks switched off, and a storage scan with one ready
 * drive per free percentage. The expected numbers pin the module scores, the rounded weighted
 * overall score, its status band and the order of findings.
 */
using Syvonia.Agent.Core.Scoring;
using Syvonia.Agent.Shared.Models;

namespace Syvonia.Agent.Tests;

public sealed class HealthScoreCalculatorTests
{
    private static readonly HardwareScanResult Hardware = new()
    {
        Manufacturer = "Contoso",
        Model = "Laptop 7",
        SerialNumber = "SN-1",
        ProcessorCoreCount = 8,
        ProcessorLogicalCount = 16,
        TotalMemoryBytes = 16UL << 30
    };

    private static readonly WindowsScanResult Windows = new()
    {
        ProductName = "Windows 11 Pro",
        BuildNumber = "22631",
        LastBootTimeUtc = DateTime.UtcNow.AddDays(-1),
        Uptime = TimeSpan.FromDays(1)
    };

    private static readonly NetworkScanResult Network = new()
    {
        HasActiveNetworkConnection = true,
        HasInternetConnectivity = true,
        PrimaryIpv4Address = "10.0.0.5",
        PrimaryGateway = "10.0.0.1",
        DnsServers = new[] { "10.0.0.1" }
    };

    /// <summary>
    /// checksOff n turns off the first n checks in this order: antivirus, real-time protection,
    /// firewall, UAC, Secure Boot, BitLocker. For example, 3 leaves UAC, Secure Boot and BitLocker
    /// on.
    /// </summary>
    private static SecurityScanResult Security(int checksOff = 0) => new()
    {
        IsAntivirusEnabled = checksOff < 1,
        IsRealTimeProtectionEnabled = checksOff < 2,
        IsFirewallEnabled = checksOff < 3,
        IsUserAccountControlEnabled = checksOff < 4,
        IsSecureBootEnabled = checksOff < 5,
        IsBitLockerEnabled = checksOff < 6,
        BitLockerStatus = checksOff < 6 ? "Protected" : "Not protected"
    };

    /// <summary>
    /// Drives are named C:\, D:\ and so on in argument order; with no arguments, the scan has no
    /// drives.
    /// </summary>
    private static StorageScanResult Storage(params double[] freePercentages) => new()
    {
        Drives = freePercentages
            .Select((free, index) => new StorageDriveResult
            {
                Name = $"{(char)('C' + index)}:\\",
                IsReady = true,
                FreeSpacePercentage = free
            })
            .ToArray()
    };

    private static HealthScoreResult Calculate(
        HardwareScanResult? hardware = null,
        WindowsScanResult? windows = null,
        SecurityScanResult? security = null,
        StorageScanResult? storage = null,
        NetworkScanResult? network = null)
    {
        return new HealthScoreCalculator().Calculate(
            hardware ?? Hardware,
            windows ?? Windows,
            security ?? Security(),
            storage ?? Storage(60),
            network ?? Network);
    }

    [Fact]
    public void Calculate_GivesModuleScoresOverallStatusAndOrderedFindings()
    {
        // Here Windows lacks a boot time, antivirus and UAC are off, and the only drive has 10%
        // free.
        var result = Calculate(
            windows: new WindowsScanResult { ProductName = "Windows 11 Pro", BuildNumber = "22631" },
            security: new SecurityScanResult
            {
                IsRealTimeProtectionEnabled = true,
                IsFirewallEnabled = true,
                IsSecureBootEnabled = true,
                IsBitLockerEnabled = true
            },
            storage: Storage(10));

        // Windows loses 10 for the missing boot time, security loses 40 for antivirus and UAC
        // together, and storage loses 15 for low space; 82 is the weighted overall score.
        Assert.Equal(
            (100, 90, 60, 85, 100, 82, "Good"),
            (result.HardwareScore, result.WindowsScore, result.SecurityScore, result.StorageScore,
                result.NetworkScore, result.OverallScore, result.Status));
        // Severity first, then the larger impact: the Information finding of impact 10 comes after
        // the Warning of impact 10, although it was found first.
        Assert.Equal(
            new[]
            {
                "Antivirus protection disabled",
                "Low free space on C:\\",
                "User Account Control disabled",
                "Last boot time unavailable"
            },
            result.Findings.Select(finding => finding.Title));
        Assert.Equal("Only 10% free space remains.", result.Findings[1].Description);
    }

    [Fact]
    public void Calculate_WeightsModulesAndRoundsMidpointAwayFromZero()
    {
        // 31 days of uptime cost Windows 15 points, and turning off antivirus and real-time
        // protection costs security 55.
        var result = Calculate(
            windows: new WindowsScanResult
            {
                ProductName = "Windows 11 Pro",
                BuildNumber = "22631",
                LastBootTimeUtc = DateTime.UtcNow.AddDays(-31),
                Uptime = TimeSpan.FromDays(31)
            },
            security: new SecurityScanResult
            {
                IsFirewallEnabled = true,
                IsSecureBootEnabled = true,
                IsBitLockerEnabled = true
            });

        Assert.Equal((100, 85, 45, 100, 100), (result.HardwareScore, result.WindowsScore,
            result.SecurityScore, result.StorageScore, result.NetworkScore));
        // As the test name says, this is a midpoint: 78.5 rounded away from zero gives 79, where
        // rounding to even would give 78.
        Assert.Equal(79, result.OverallScore);
    }

    /// <summary>
    /// The rows bracket the status bands: 100 and 90 are Excellent, 82 and 76 are Good, 72 is
    /// Attention required, 48 is Poor and 29 is Critical.
    /// </summary>
    [Theory]
    [InlineData(0, false, 100, "Excellent")]
    [InlineData(1, false, 90, "Excellent")]
    [InlineData(3, false, 76, "Good")]
    [InlineData(4, false, 72, "Attention required")]
    [InlineData(2, true, 48, "Poor")]
    [InlineData(6, true, 29, "Critical")]
    public void Calculate_MapsOverallScoreToStatusBand(
        int securityChecksOff, bool otherScansEmpty, int expectedScore, string expectedStatus)
    {
        // Rows with otherScansEmpty score default, empty hardware, Windows, storage and network
        // scans, so the overall score falls much further for the same security checks.
        var result = otherScansEmpty
            ? Calculate(new HardwareScanResult(), new WindowsScanResult(), Security(securityChecksOff),
                new StorageScanResult(), new NetworkScanResult())
            : Calculate(security: Security(securityChecksOff));

        Assert.Equal((expectedScore, expectedStatus), (result.OverallScore, result.Status));
    }

    /// <summary>
    /// An empty drive list costs 40 and gives one finding; 4.9% free costs 25 as critically low,
    /// and 14.9% costs 15 as low.
    /// </summary>
    [Theory]
    [InlineData(60, "No storage drives detected")]
    [InlineData(75, "Critically low free space on C:\\", 4.9)]
    [InlineData(85, "Low free space on C:\\", 14.9)]
    public void Calculate_PenalisesStorageOncePerDrive(int expectedScore, string firstTitle, params double[] freePercentages)
    {
        var result = Calculate(storage: Storage(freePercentages));

        Assert.Equal(expectedScore, result.StorageScore);
        Assert.Equal(firstTitle, result.Findings[0].Title);
        // Each drive gives one finding, and an empty list gives the single no-drives finding,
        // hence Math.Max(1, length).
        Assert.Equal(Math.Max(1, freePercentages.Length), result.Findings.Count);
    }
}
