/*
 * Takes a snapshot of the machine's security settings on a thread-pool thread and packs it into
 * one SecurityScanResult. Antivirus and firewall state come from WMI queries against the Security
 * Center namespace, BitLocker state from the volume encryption WMI class for the system drive, and
 * Defender, UAC and Secure Boot from HKLM registry values. Each WMI step turns management, access
 * and COM errors into a disabled state with a status text instead of throwing. Shared helpers read
 * WMI properties and registry values with fallbacks for missing ones.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Syvonia.Agent.Core.Abstractions;
using Syvonia.Agent.Shared.Models;

namespace Syvonia.Agent.Core.Collectors;

[SupportedOSPlatform("windows")]
public sealed class SecurityCollector : ISecurityCollector
{
    /// <summary>
    /// Both the antivirus and firewall queries use this namespace, and each opens its own scope on
    /// it.
    /// </summary>
    private const string SecurityCenterNamespace = @"root\SecurityCenter2";
    private const string AntivirusQuery = "SELECT displayName, productState FROM AntiVirusProduct";
    private const string FirewallQuery = "SELECT displayName, productState FROM FirewallProduct";
    private const string DefenderRegistryPath = @"SOFTWARE\Microsoft\Windows Defender\Real-Time Protection";
    private const string PoliciesSystemRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    private const string SecureBootRegistryPath = @"SYSTEM\CurrentControlSet\Control\SecureBoot\State";

    public Task<SecurityScanResult> CollectAsync(CancellationToken cancellationToken = default)
    {
        // The blocking WMI and registry calls run on the thread pool; a token that is already
        // cancelled before the task starts cancels the task without running Collect.
        return Task.Run(() => Collect(cancellationToken), cancellationToken);
    }

    private static SecurityScanResult Collect(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The probes run one after another and share no state; cancellation is checked at the
        // start and inside each WMI result loop, but not during the registry probes.
        var antivirusState = CollectAntivirusState(cancellationToken);
        var firewallState = CollectFirewallState(cancellationToken);
        var windowsDefenderAvailable = IsWindowsDefenderAvailable();
        var realTimeProtectionEnabled = IsDefenderRealTimeProtectionEnabled();
        var userAccountControlEnabled = IsUserAccountControlEnabled();
        var secureBootEnabled = IsSecureBootEnabled();
        var bitLockerState = CollectBitLockerState(cancellationToken);

        return new SecurityScanResult
        {
            IsWindowsDefenderAvailable = windowsDefenderAvailable,
            IsAntivirusEnabled = antivirusState.IsEnabled,
            IsRealTimeProtectionEnabled = realTimeProtectionEnabled,
            IsFirewallEnabled = firewallState.IsEnabled,
            IsUserAccountControlEnabled = userAccountControlEnabled,
            IsSecureBootEnabled = secureBootEnabled,
            IsBitLockerEnabled = bitLockerState.IsEnabled,
            AntivirusProductName = antivirusState.ProductName,
            FirewallProfileStatus = firewallState.Status,
            BitLockerStatus = bitLockerState.Status,
            CollectedAtUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Returns the first product whose productState counts as enabled; when none is enabled, it
    /// keeps the first non-blank display name with IsEnabled false. Example: products A (disabled)
    /// then B (enabled) give (B, true); A and C, both disabled, give (A, false).
    /// </summary>
    private static AntivirusState CollectAntivirusState(CancellationToken cancellationToken)
    {
        var productName = string.Empty;
        var isEnabled = false;

        try
        {
            var scope = new ManagementScope(SecurityCenterNamespace);
            scope.Connect();

            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(AntivirusQuery));
            using var products = searcher.Get();

            foreach (var managementObject in products)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var currentProductName = GetString(managementObject, "displayName");
                var currentProductEnabled = IsSecurityProductEnabled(GetUInt32(managementObject, "productState"));

                // Keeps a fallback name so that a machine whose products are all disabled still
                // reports one; a blank name is replaced by the next product's name.
                if (string.IsNullOrWhiteSpace(productName))
                {
                    productName = currentProductName;
                }

                if (!currentProductEnabled)
                {
                    continue;
                }

                productName = currentProductName;
                isEnabled = true;
                break;
            }
        }
        catch (ManagementException)
        {
            // A WMI failure discards any partial result, even if a product was already seen, and
            // reports no product as not enabled.
            return new AntivirusState(string.Empty, false);
        }
        catch (UnauthorizedAccessException)
        {
            return new AntivirusState(string.Empty, false);
        }
        catch (COMException)
        {
            return new AntivirusState(string.Empty, false);
        }

        return new AntivirusState(productName, isEnabled);
    }

    /// <summary>
    /// The firewall counts as enabled if any product is enabled, and the status lists the distinct
    /// non-blank names of enabled products. Example: A enabled, A enabled again and B disabled give
    /// (true, "A"); a single enabled product with a blank name gives (true, "Enabled").
    /// </summary>
    private static FirewallState CollectFirewallState(CancellationToken cancellationToken)
    {
        var isEnabled = false;
        var enabledProductNames = new List<string>();

        try
        {
            var scope = new ManagementScope(SecurityCenterNamespace);
            scope.Connect();

            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(FirewallQuery));
            using var firewallProducts = searcher.Get();

            foreach (var managementObject in firewallProducts)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var displayName = GetString(managementObject, "displayName");
                var currentFirewallEnabled = IsSecurityProductEnabled(GetUInt32(managementObject, "productState"));

                isEnabled = isEnabled || currentFirewallEnabled;

                if (!currentFirewallEnabled || string.IsNullOrWhiteSpace(displayName))
                {
                    continue;
                }

                enabledProductNames.Add(displayName);
            }
        }
        catch (ManagementException)
        {
            // The status text separates an unreachable WMI from denied access; the COM case below
            // uses the same text as this one.
            return new FirewallState(false, "Unavailable");
        }
        catch (UnauthorizedAccessException)
        {
            return new FirewallState(false, "Access denied");
        }
        catch (COMException)
        {
            return new FirewallState(false, "Unavailable");
        }

        // Product names take priority; the plain Enabled or Disabled text is used only when no
        // enabled product had a name.
        var status = enabledProductNames.Count > 0
            ? string.Join(", ", enabledProductNames.Distinct())
            : isEnabled
                ? "Enabled"
                : "Disabled";

        return new FirewallState(isEnabled, status);
    }

    private static bool IsWindowsDefenderAvailable()
    {
        using var defenderKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows Defender", false);
        return defenderKey is not null;
    }

    private static bool IsDefenderRealTimeProtectionEnabled()
    {
        using var realTimeProtectionKey = Registry.LocalMachine.OpenSubKey(DefenderRegistryPath, false);
        if (realTimeProtectionKey is null)
        {
            return false;
        }

        // A missing key reads as disabled, but a present key without a DisableRealtimeMonitoring
        // value defaults to 0 and so reads as enabled; any non-zero value means disabled.
        return GetRegistryInt32(realTimeProtectionKey, "DisableRealtimeMonitoring", 0) == 0;
    }

    private static bool IsUserAccountControlEnabled()
    {
        using var systemPolicyKey = Registry.LocalMachine.OpenSubKey(PoliciesSystemRegistryPath, false);
        if (systemPolicyKey is null)
        {
            return false;
        }

        // Only an EnableLUA value of exactly 1 counts; a missing key or value, or any other
        // number, reads as disabled.
        return GetRegistryInt32(systemPolicyKey, "EnableLUA", 0) == 1;
    }

    private static bool IsSecureBootEnabled()
    {
        using var secureBootKey = Registry.LocalMachine.OpenSubKey(SecureBootRegistryPath, false);
        if (secureBootKey is null)
        {
            return false;
        }

        // Same rule as UAC: only UEFISecureBootEnabled equal to 1 counts, and a missing key or
        // value reads as disabled.
        return GetRegistryInt32(secureBootKey, "UEFISecureBootEnabled", 0) == 1;
    }

    /// <summary>
    /// Returns the state of the first encryptable volume whose normalized letter matches the system
    /// drive, compared case-insensitively; if no volume matches, the status is "System drive not
    /// found".
    /// </summary>
    private static BitLockerState CollectBitLockerState(CancellationToken cancellationToken)
    {
        var systemDriveLetter = NormalizeDriveLetter(Environment.GetEnvironmentVariable("SystemDrive"));

        if (string.IsNullOrWhiteSpace(systemDriveLetter))
        {
            // When SystemDrive is unset or blank, the root of the system directory, such as "C:\",
            // is normalized to "C:" instead.
            systemDriveLetter = NormalizeDriveLetter(Path.GetPathRoot(Environment.SystemDirectory));
        }

        try
        {
            var scope = new ManagementScope(@"root\CIMV2\Security\MicrosoftVolumeEncryption");
            scope.Connect();

            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DriveLetter, ProtectionStatus FROM Win32_EncryptableVolume"));
            using var volumes = searcher.Get();

            foreach (var managementObject in volumes)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var driveLetter = NormalizeDriveLetter(GetString(managementObject, "DriveLetter"));
                if (!string.Equals(driveLetter, systemDriveLetter, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A ProtectionStatus of 0 or 1 maps to not protected or protected, and any other
                // value to Unknown; a missing value reads as 0 through GetUInt32.
                return GetUInt32(managementObject, "ProtectionStatus") switch
                {
                    0 => new BitLockerState(false, "Not protected"),
                    1 => new BitLockerState(true, "Protected"),
                    _ => new BitLockerState(false, "Unknown")
                };
            }

            return new BitLockerState(false, "System drive not found");
        }
        catch (ManagementException)
        {
            return new BitLockerState(false, "Unavailable");
        }
        catch (UnauthorizedAccessException)
        {
            return new BitLockerState(false, "Access denied");
        }
        catch (COMException)
        {
            return new BitLockerState(false, "Unavailable");
        }
    }

    /// <summary>
    /// Reduces a drive string to its letter and colon. Example: " C:\ " trims to "C:\", drops the
    /// trailing separator to give "C:", and keeps two characters; "C:\Windows" also gives "C:".
    /// Text without a colon at index 1 is returned trimmed, and null or blank text gives an empty
    /// string.
    /// </summary>
    private static string NormalizeDriveLetter(string? driveLetter)
    {
        if (string.IsNullOrWhiteSpace(driveLetter))
        {
            return string.Empty;
        }

        var normalizedDriveLetter = driveLetter.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (normalizedDriveLetter.Length < 2 || normalizedDriveLetter[1] != ':')
        {
            return normalizedDriveLetter;
        }

        return normalizedDriveLetter[..2];
    }

    private static bool IsSecurityProductEnabled(uint productState)
    {
        // Takes bits 8 to 15 of productState and treats 0x10 or 0x11 as enabled. Example: 0x061100
        // shifts to 0x0611, masks to 0x11 and counts as enabled; 0x060100 masks to 0x01 and does
        // not.
        var enabledState = (productState >> 8) & 0xFF;
        return enabledState is 0x10 or 0x11;
    }

    private static string GetString(ManagementBaseObject managementObject, string propertyName)
    {
        return managementObject[propertyName]?.ToString()?.Trim() ?? string.Empty;
    }

    private static uint GetUInt32(ManagementBaseObject managementObject, string propertyName)
    {
        var rawValue = managementObject[propertyName];
        // A null property reads as 0, which counts as disabled for security products.
        return rawValue is null ? 0U : Convert.ToUInt32(rawValue);
    }

    /// <summary>
    /// Returns defaultValue when the value is missing or can't be converted. Example: the string
    /// "1" converts to 1; "yes" throws FormatException and a binary value throws
    /// InvalidCastException, and both give defaultValue.
    /// </summary>
    private static int GetRegistryInt32(RegistryKey registryKey, string valueName, int defaultValue)
    {
        var rawValue = registryKey.GetValue(valueName);
        if (rawValue is null)
        {
            return defaultValue;
        }

        try
        {
            return Convert.ToInt32(rawValue);
        }
        catch (FormatException)
        {
            return defaultValue;
        }
        catch (InvalidCastException)
        {
            return defaultValue;
        }
        catch (OverflowException)
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// Private carriers for each probe's outcome, which Collect copies into the public result.
    /// </summary>
    private sealed record AntivirusState(string ProductName, bool IsEnabled);

    private sealed record FirewallState(bool IsEnabled, string Status);

    private sealed record BitLockerState(bool IsEnabled, string Status);
}
