/*
 * The Windows side of a scan: product, edition, version and build, architecture, machine and owner
 * names, installation type, install and boot times, and uptime.
 */
namespace Syvonia.Agent.Shared.Models;

public sealed class WindowsScanResult
{
    public string ProductName { get; init; } = string.Empty;

    public string Edition { get; init; } = string.Empty;

    public string Version { get; init; } = string.Empty;

    public string DisplayVersion { get; init; } = string.Empty;

    public string BuildNumber { get; init; } = string.Empty;

    public string Architecture { get; init; } = string.Empty;

    public string ComputerName { get; init; } = string.Empty;

    public string RegisteredOwner { get; init; } = string.Empty;

    public string InstallationType { get; init; } = string.Empty;

    /// <summary>
    /// Install and boot times are nullable for when a scan cannot read them; the scoring tests show
    /// a missing boot time turning into a finding.
    /// </summary>
    public DateTime? InstallDateUtc { get; init; }

    public DateTime? LastBootTimeUtc { get; init; }

    public TimeSpan Uptime { get; init; }

    public DateTime CollectedAtUtc { get; init; } = DateTime.UtcNow;
}
