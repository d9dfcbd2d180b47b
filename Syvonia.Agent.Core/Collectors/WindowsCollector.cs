/*
 * Builds a WindowsScanResult on a thread-pool thread from the HKLM CurrentVersion registry key, a
 * WMI query for the last boot time, and runtime and environment values. Missing registry values
 * leave empty strings and a null install date. The product name is rewritten to Windows 11 for
 * builds from 22000 up. Uptime is now minus the boot time, and it is zero when the boot time is
 * unknown or lies in the future.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Syvonia.Agent.Core.Abstractions;
using Syvonia.Agent.Shared.Models;

namespace Syvonia.Agent.Core.Collectors;

[SupportedOSPlatform("windows")]
public sealed class WindowsCollector : IWindowsCollector
{
    private const string CurrentVersionRegistryPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    public Task<WindowsScanResult> CollectAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(() => Collect(cancellationToken), cancellationToken);
    }

    private static WindowsScanResult Collect(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var productName = string.Empty;
        var edition = string.Empty;
        var version = string.Empty;
        var displayVersion = string.Empty;
        var buildNumber = string.Empty;
        var registeredOwner = string.Empty;
        var installationType = string.Empty;
        DateTime? installDateUtc = null;

        // The key is disposed before the WMI query runs; if the key is missing, every
        // registry-derived field stays empty or null.
        using (var currentVersionKey = Registry.LocalMachine.OpenSubKey(CurrentVersionRegistryPath, false))
        {
            if (currentVersionKey is not null)
            {
                productName = GetRegistryString(currentVersionKey, "ProductName");
                edition = GetRegistryString(currentVersionKey, "EditionID");
                version = GetRegistryString(currentVersionKey, "CurrentVersion");
                displayVersion = GetRegistryString(currentVersionKey, "DisplayVersion");
                buildNumber = GetRegistryString(currentVersionKey, "CurrentBuildNumber");
                registeredOwner = GetRegistryString(currentVersionKey, "RegisteredOwner");
                installationType = GetRegistryString(currentVersionKey, "InstallationType");
                installDateUtc = GetInstallDateUtc(currentVersionKey);
            }
        }

        // A query string with no scope runs against the default WMI namespace on the local
        // machine.
        using var operatingSystemSearcher = new ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem");
        using var operatingSystems = operatingSystemSearcher.Get();

        DateTime? lastBootTimeUtc = null;
        // Only the first instance is read; if there is none, the boot time stays null and the
        // uptime becomes zero.
        foreach (var managementObject in operatingSystems)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lastBootTimeUtc = GetManagementDateTimeUtc(managementObject, "LastBootUpTime");
            break;
        }

        // A boot time later than now would give a negative span, so the initializer below clamps
        // Uptime to zero.
        var uptime = lastBootTimeUtc.HasValue
            ? DateTime.UtcNow - lastBootTimeUtc.Value
            : TimeSpan.Zero;

        // This runs after the registry read because it needs the build number.
        productName = NormalizeProductName(productName, buildNumber);

        return new WindowsScanResult
        {
            ProductName = productName,
            Edition = edition,
            Version = version,
            DisplayVersion = displayVersion,
            BuildNumber = buildNumber,
            Architecture = RuntimeInformation.OSArchitecture.ToString(),
            ComputerName = Environment.MachineName,
            RegisteredOwner = registeredOwner,
            InstallationType = installationType,
            InstallDateUtc = installDateUtc,
            LastBootTimeUtc = lastBootTimeUtc,
            Uptime = uptime < TimeSpan.Zero ? TimeSpan.Zero : uptime,
            CollectedAtUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Example: "Windows 10 Pro" with build "22631" becomes "Windows 11 Pro", while build "19045"
    /// leaves it unchanged. A build that doesn't parse as an integer leaves the name as it is, and
    /// a blank name with a build of 22000 or more becomes "Windows 11".
    /// </summary>
    private static string NormalizeProductName(string productName, string buildNumber)
    {
        if (!int.TryParse(buildNumber, out var normalizedBuildNumber))
        {
            return productName;
        }

        if (normalizedBuildNumber < 22000)
        {
            return productName;
        }

        return string.IsNullOrWhiteSpace(productName)
            ? "Windows 11"
            : productName.Replace("Windows 10", "Windows 11", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Values that aren't strings come back as their ToString text; a missing value becomes an
    /// empty string.
    /// </summary>
    private static string GetRegistryString(RegistryKey registryKey, string valueName)
    {
        return registryKey.GetValue(valueName)?.ToString()?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Reads InstallDate as Unix seconds; for example, 86400 is one day after the epoch. A value
    /// that is missing, can't be converted, or falls outside DateTimeOffset's range gives null.
    /// </summary>
    private static DateTime? GetInstallDateUtc(RegistryKey registryKey)
    {
        var rawValue = registryKey.GetValue("InstallDate");
        if (rawValue is null)
        {
            return null;
        }

        try
        {
            var unixTimeSeconds = Convert.ToInt64(rawValue);
            return DateTimeOffset.FromUnixTimeSeconds(unixTimeSeconds).UtcDateTime;
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
        catch (FormatException)
        {
            return null;
        }
        catch (InvalidCastException)
        {
            return null;
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// The WMI datetime string converts to a local DateTime, which ToUniversalTime turns into UTC;
    /// a blank or out-of-range value gives null.
    /// </summary>
    private static DateTime? GetManagementDateTimeUtc(ManagementBaseObject managementObject, string propertyName)
    {
        var rawValue = managementObject[propertyName]?.ToString();
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return null;
        }

        try
        {
            return ManagementDateTimeConverter.ToDateTime(rawValue).ToUniversalTime();
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
