/*
 * Init-only set of protection flags plus text fields for the antivirus product, the firewall
 * profiles and BitLocker.
 */
namespace Syvonia.Agent.Shared.Models;

public sealed class SecurityScanResult
{
    /// <summary>
    /// All flags default to false, so an unset flag reads the same as a disabled feature.
    /// </summary>
    public bool IsWindowsDefenderAvailable { get; init; }

    public bool IsAntivirusEnabled { get; init; }

    public bool IsRealTimeProtectionEnabled { get; init; }

    public bool IsFirewallEnabled { get; init; }

    public bool IsUserAccountControlEnabled { get; init; }

    public bool IsSecureBootEnabled { get; init; }

    public bool IsBitLockerEnabled { get; init; }

    public string AntivirusProductName { get; init; } = string.Empty;

    public string FirewallProfileStatus { get; init; } = string.Empty;

    public string BitLockerStatus { get; init; } = string.Empty;

    public DateTime CollectedAtUtc { get; init; } = DateTime.UtcNow;
}
