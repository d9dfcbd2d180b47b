/*
 * Tests the security collector against a scripted Windows host. WMI holds BitLocker volumes and,
 * optionally, Security Center products, and the registry holds the Defender, UAC and Secure Boot
 * values. Collect sets SystemDrive and builds that host, so each test varies only the product
 * list, the system drive or EnableLUA.
 */
using Syvonia.Agent.Core.Collectors;
using Syvonia.Agent.Shared.Models;

namespace Syvonia.Agent.Tests;

public sealed class SecurityCollectorTests
{
    /// <summary>
    /// Products are written "name:productState in hex", separated by ';'.
    /// </summary>
    private static object[] Products(string products) => products
        .Split(';')
        .Select(product => product.Split(':'))
        .Select(parts => new { displayName = parts[0], productState = Convert.ToUInt32(parts[1], 16) })
        .ToArray<object>();

    private static Task<SecurityScanResult> Collect(
        TestEnvironment environment,
        string? securityCenterProducts = "Defender:061100",
        string systemDrive = "C:",
        int enableLua = 1)
    {
        // C: is listed with ProtectionStatus 0 and D: with 1, so the chosen system drive decides
        // the BitLocker outcome.
        var wmi = new Dictionary<string, object>
        {
            [@"root\CIMV2\Security\MicrosoftVolumeEncryption"] = new
            {
                Win32_EncryptableVolume = new[]
                {
                    new { DriveLetter = "C:", ProtectionStatus = 0 },
                    new { DriveLetter = "D:", ProtectionStatus = 1 }
                }
            }
        };
        if (securityCenterProducts is not null)
        {
            // The same product list fills both AntiVirusProduct and FirewallProduct, which is why
            // one string drives both sets of assertions.
            wmi[@"root\SecurityCenter2"] = new
            {
                AntiVirusProduct = Products(securityCenterProducts),
                FirewallProduct = Products(securityCenterProducts)
            };
        }

        environment.Set("SystemDrive", systemDrive).WithWindowsHost(new
        {
            wmi,
            registry = new Dictionary<string, object>
            {
                [@"SOFTWARE\Microsoft\Windows Defender\Real-Time Protection"] = new { DisableRealtimeMonitoring = 0 },
                [@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"] = new { EnableLUA = enableLua },
                [@"SYSTEM\CurrentControlSet\Control\SecureBoot\State"] = new { UEFISecureBootEnabled = 1 }
            }
        });
        return new SecurityCollector().CollectAsync();
    }

    [Fact]
    public async Task CollectAsync_ReadsSecurityCenterDefenderPoliciesAndBitLocker()
    {
        using var environment = new TestEnvironment();

        // With D: as the system drive the protected volume is read, so every flag is expected
        // true, and the single product Defender names both the antivirus and the firewall status.
        var result = await Collect(environment, systemDrive: "D:");

        Assert.True(result.IsWindowsDefenderAvailable && result.IsRealTimeProtectionEnabled && result.IsAntivirusEnabled &&
                    result.IsFirewallEnabled && result.IsUserAccountControlEnabled && result.IsSecureBootEnabled &&
                    result.IsBitLockerEnabled);
        Assert.Equal(("Defender", "Defender", "Protected"),
            (result.AntivirusProductName, result.FirewallProfileStatus, result.BitLockerStatus));
    }

    /// <summary>
    /// In these rows, states 041100 and 041000 count as enabled, while 040100, 040000 and 041200 do
    /// not. The antivirus name is the first enabled product, or the first product when none is
    /// enabled. The firewall status joins distinct enabled names with ", ", reads Disabled when
    /// none is enabled, and reads Enabled for a blank name.
    /// </summary>
    [Theory]
    [InlineData("Off:040100;On:041100", "On", true, "On", true)]
    [InlineData("Off:040100;Off2:040000", "Off", false, "Disabled", false)]
    [InlineData("A:041000;B:041100;A:041100", "A", true, "A, B", true)]
    [InlineData(" :041000", "", true, "Enabled", true)]
    [InlineData("X:041200", "X", false, "Disabled", false)]
    public async Task CollectAsync_DecidesProductsByTheirStateByte(
        string products, string antivirusName, bool antivirusEnabled, string firewallStatus, bool firewallEnabled)
    {
        using var environment = new TestEnvironment();

        var result = await Collect(environment, products);

        Assert.Equal((antivirusName, antivirusEnabled, firewallStatus, firewallEnabled),
            (result.AntivirusProductName, result.IsAntivirusEnabled, result.FirewallProfileStatus, result.IsFirewallEnabled));
    }

    [Fact]
    public async Task CollectAsync_WithoutSecurityCenter_ReportsUnavailableAndKeepsOtherChecks()
    {
        using var environment = new TestEnvironment();

        // Without the SecurityCenter2 namespace the antivirus and firewall fields fall back to
        // empty, false and Unavailable, while the registry and BitLocker checks still pass.
        var result = await Collect(environment, securityCenterProducts: null, systemDrive: "D:");

        Assert.Equal(("", false, "Unavailable", false),
            (result.AntivirusProductName, result.IsAntivirusEnabled, result.FirewallProfileStatus, result.IsFirewallEnabled));
        Assert.True(result.IsRealTimeProtectionEnabled && result.IsUserAccountControlEnabled && result.IsSecureBootEnabled &&
                    result.IsBitLockerEnabled);
    }

    /// <summary>
    /// The d:\ row shows the drive is matched regardless of case and trailing backslash, E: has no
    /// volume at all, and EnableLUA values 0 and 2 both leave UAC off.
    /// </summary>
    [Theory]
    [InlineData("C:", 1, false, "Not protected", true)]
    [InlineData(@"d:\", 2, true, "Protected", false)]
    [InlineData("E:", 0, false, "System drive not found", false)]
    public async Task CollectAsync_ReadsBitLockerOfTheSystemDriveAndUacOnlyAtEnableLuaOne(
        string systemDrive, int enableLua, bool bitLockerEnabled, string bitLockerStatus, bool uacEnabled)
    {
        using var environment = new TestEnvironment();

        var result = await Collect(environment, systemDrive: systemDrive, enableLua: enableLua);

        Assert.Equal((bitLockerEnabled, bitLockerStatus, uacEnabled),
            (result.IsBitLockerEnabled, result.BitLockerStatus, result.IsUserAccountControlEnabled));
    }
}
