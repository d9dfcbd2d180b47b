/*
 * Init-only report that combines device identity, scan timing, one result per scan area and a
 * health score; each section starts as a new empty instance.
 */
namespace Syvonia.Agent.Shared.Models;

public sealed class AgentReport
{
    /// <summary>
    /// Each instance gets a fresh GUID in hyphenated "D" form unless one is supplied.
    /// </summary>
    public string ReportId { get; init; } = Guid.NewGuid().ToString("D");

    public string SchemaVersion { get; init; } = "1.0";

    public string AgentVersion { get; init; } = "1.0.0";

    public string DeviceId { get; init; } = string.Empty;

    public string ComputerName { get; init; } = string.Empty;

    public string UserName { get; init; } = string.Empty;

    public DateTime ScanStartedAtUtc { get; init; }

    public DateTime ScanCompletedAtUtc { get; init; }

    /// <summary>
    /// This value is set on its own; nothing here derives it from the two scan timestamps.
    /// </summary>
    public TimeSpan ScanDuration { get; init; }

    public HardwareScanResult Hardware { get; init; } = new();

    public WindowsScanResult Windows { get; init; } = new();

    public SecurityScanResult Security { get; init; } = new();

    public StorageScanResult Storage { get; init; } = new();

    public NetworkScanResult Network { get; init; } = new();

    public HealthScoreResult HealthScore { get; init; } = new();

    public DateTime GeneratedAtUtc { get; init; } = DateTime.UtcNow;
}
