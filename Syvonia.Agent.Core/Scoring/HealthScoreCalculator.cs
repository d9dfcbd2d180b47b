/*
 * Turns five scan results into module scores, a weighted overall score, a status label and a
 * sorted list of findings. Each module method starts at 100 and subtracts a fixed penalty for
 * every failed check. It also adds a finding to one shared list, with ScoreImpact equal to that
 * penalty, and the module score is clamped to 0–100. The overall score weights security 35%,
 * storage 20% and hardware, Windows and network 15% each. It is rounded half away from zero and
 * mapped to a label. Findings come back ordered by severity, then by larger impact.
 */
using Syvonia.Agent.Core.Abstractions;
using Syvonia.Agent.Shared.Models;

namespace Syvonia.Agent.Core.Scoring;

/// <summary>
/// Calculates an explainable Syvonia health score from local scan results.
/// </summary>
public sealed class HealthScoreCalculator : IHealthScoreCalculator
{
    /// <summary>
    /// Represents the maximum score for each scanning module.
    /// </summary>
    private const int MaximumModuleScore = 100;

    /// <summary>
    /// Calculates the overall health score and supporting findings.
    /// </summary>
    /// <param name="hardwareResult">The hardware scan result.</param>
    /// <param name="windowsResult">The Windows scan result.</param>
    /// <param name="securityResult">The security scan result.</param>
    /// <param name="storageResult">The storage scan result.</param>
    /// <param name="networkResult">The network scan result.</param>
    /// <returns>The calculated health score result.</returns>
    public HealthScoreResult Calculate(
        HardwareScanResult hardwareResult,
        WindowsScanResult windowsResult,
        SecurityScanResult securityResult,
        StorageScanResult storageResult,
        NetworkScanResult networkResult)
    {
        // Every scan result must be non-null; a null throws before any finding is recorded or any
        // score computed.
        ArgumentNullException.ThrowIfNull(hardwareResult);
        ArgumentNullException.ThrowIfNull(windowsResult);
        ArgumentNullException.ThrowIfNull(securityResult);
        ArgumentNullException.ThrowIfNull(storageResult);
        ArgumentNullException.ThrowIfNull(networkResult);

        // One list is shared by all five module methods, so findings pile up in call order:
        // hardware, Windows, security, storage, network.
        var findings = new List<HealthFinding>();

        // The module calls do not depend on each other. Their order only sets the insertion order
        // of findings, which decides ties after sorting because LINQ ordering is stable.
        var hardwareScore = CalculateHardwareScore(hardwareResult, findings);
        var windowsScore = CalculateWindowsScore(windowsResult, findings);
        var securityScore = CalculateSecurityScore(securityResult, findings);
        var storageScore = CalculateStorageScore(storageResult, findings);
        var networkScore = CalculateNetworkScore(networkResult, findings);

        // Example: hardware 100, Windows 85, security 60, storage 100, network 100 gives 15 +
        // 12.75 + 21 + 20 + 15 = 83.75, which rounds to 84 and is labelled "Good".
        var overallScore = CalculateWeightedOverallScore(
            hardwareScore,
            windowsScore,
            securityScore,
            storageScore,
            networkScore);

        // Findings sort Critical, then Warning, then Information, then unknown labels. Within one
        // severity the larger ScoreImpact comes first, so a 30-point Critical precedes a 25-point
        // Critical. CalculatedAtUtc is stamped at the moment of the call.
        return new HealthScoreResult
        {
            OverallScore = overallScore,
            Status = GetOverallStatus(overallScore),
            HardwareScore = hardwareScore,
            WindowsScore = windowsScore,
            SecurityScore = securityScore,
            StorageScore = storageScore,
            NetworkScore = networkScore,
            Findings = findings
                .OrderByDescending(finding => GetSeverityOrder(finding))
                .ThenByDescending(finding => finding.ScoreImpact)
                .ToArray(),
            CalculatedAtUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Calculates the hardware score and adds hardware findings.
    /// </summary>
    /// <param name="hardwareResult">The hardware scan result.</param>
    /// <param name="findings">The collection that receives calculated findings.</param>
    /// <returns>The hardware module score.</returns>
    private static int CalculateHardwareScore(
        HardwareScanResult hardwareResult,
        ICollection<HealthFinding> findings)
    {
        // The hardware deductions total at most 10 + 5 + 20 + 20 = 55, so this module never scores
        // below 45.
        var score = MaximumModuleScore;

        // A missing manufacturer, a missing model, or both cost one combined 10 points, not 10 per
        // field.
        if (string.IsNullOrWhiteSpace(hardwareResult.Manufacturer) ||
            string.IsNullOrWhiteSpace(hardwareResult.Model))
        {
            score -= 10;
            findings.Add(CreateFinding(
                module: "Hardware",
                severity: "Warning",
                title: "Incomplete device identification",
                description: "The device manufacturer or model could not be detected.",
                scoreImpact: 10));
        }

        if (string.IsNullOrWhiteSpace(hardwareResult.SerialNumber))
        {
            score -= 5;
            findings.Add(CreateFinding(
                module: "Hardware",
                severity: "Information",
                title: "Serial number unavailable",
                description: "The system serial number was not returned by Windows.",
                scoreImpact: 5));
        }

        // Zero or negative in either processor count gives a single 20-point deduction and one
        // finding.
        if (hardwareResult.ProcessorCoreCount <= 0 ||
            hardwareResult.ProcessorLogicalCount <= 0)
        {
            score -= 20;
            findings.Add(CreateFinding(
                module: "Hardware",
                severity: "Warning",
                title: "Processor information unavailable",
                description: "Processor core or logical processor information could not be detected.",
                scoreImpact: 20));
        }

        // Zero bytes is treated as undetected. The low-memory branch below is reached only for
        // non-zero values, so at most 20 points are lost for memory.
        if (hardwareResult.TotalMemoryBytes == 0)
        {
            score -= 20;
            findings.Add(CreateFinding(
                module: "Hardware",
                severity: "Warning",
                title: "Memory information unavailable",
                description: "The installed physical memory could not be detected.",
                scoreImpact: 20));
        }
        else if (hardwareResult.TotalMemoryBytes < 8UL * 1024UL * 1024UL * 1024UL)
        {
            // The threshold is 8 × 1024 × 1024 × 1024 = 8,589,934,592 bytes; a device reporting
            // 4,294,967,296 bytes (4 GiB) loses 15 here.
            score -= 15;
            findings.Add(CreateFinding(
                module: "Hardware",
                severity: "Warning",
                title: "Low installed memory",
                description: "The device has less than 8 GB of physical memory.",
                scoreImpact: 15));
        }

        return ClampScore(score);
    }

    /// <summary>
    /// Calculates the Windows operating system score and adds Windows findings.
    /// </summary>
    /// <param name="windowsResult">The Windows scan result.</param>
    /// <param name="findings">The collection that receives calculated findings.</param>
    /// <returns>The Windows module score.</returns>
    private static int CalculateWindowsScore(
        WindowsScanResult windowsResult,
        ICollection<HealthFinding> findings)
    {
        // The Windows deductions total at most 20 + 15 + 10 + 15 = 60, so this module never scores
        // below 40.
        var score = MaximumModuleScore;

        if (string.IsNullOrWhiteSpace(windowsResult.ProductName))
        {
            score -= 20;
            findings.Add(CreateFinding(
                module: "Windows",
                severity: "Warning",
                title: "Windows version unavailable",
                description: "The installed Windows product name could not be detected.",
                scoreImpact: 20));
        }

        if (string.IsNullOrWhiteSpace(windowsResult.BuildNumber))
        {
            score -= 15;
            findings.Add(CreateFinding(
                module: "Windows",
                severity: "Warning",
                title: "Windows build unavailable",
                description: "The operating system build number could not be detected.",
                scoreImpact: 15));
        }

        // A missing boot time is penalized on its own. Uptime is still checked below with whatever
        // value it holds, so both checks can deduct.
        if (!windowsResult.LastBootTimeUtc.HasValue)
        {
            score -= 10;
            findings.Add(CreateFinding(
                module: "Windows",
                severity: "Information",
                title: "Last boot time unavailable",
                description: "The agent could not determine when Windows was last started.",
                scoreImpact: 10));
        }

        // TotalDays is fractional. 30 days or more costs 15, at least 14 but under 30 costs 5, and
        // under 14 costs nothing. For example, 20.5 days takes the 5-point branch.
        if (windowsResult.Uptime.TotalDays >= 30)
        {
            score -= 15;
            findings.Add(CreateFinding(
                module: "Windows",
                severity: "Warning",
                title: "Long system uptime",
                description: "The device has been running for at least 30 days without a restart.",
                scoreImpact: 15));
        }
        else if (windowsResult.Uptime.TotalDays >= 14)
        {
            score -= 5;
            findings.Add(CreateFinding(
                module: "Windows",
                severity: "Information",
                title: "Extended system uptime",
                description: "The device has been running for at least 14 days without a restart.",
                scoreImpact: 5));
        }

        return ClampScore(score);
    }

    /// <summary>
    /// Calculates the security score and adds security findings.
    /// </summary>
    /// <param name="securityResult">The security scan result.</param>
    /// <param name="findings">The collection that receives calculated findings.</param>
    /// <returns>The security module score.</returns>
    private static int CalculateSecurityScore(
        SecurityScanResult securityResult,
        ICollection<HealthFinding> findings)
    {
        // The security deductions total 30 + 15 + 25 + 10 + 10 + 10 = 100, so a device failing
        // every check scores exactly 0.
        var score = MaximumModuleScore;

        // Antivirus and real-time protection are checked separately, so a device failing both
        // loses 45 points and gets two findings.
        if (!securityResult.IsAntivirusEnabled)
        {
            score -= 30;
            findings.Add(CreateFinding(
                module: "Security",
                severity: "Critical",
                title: "Antivirus protection disabled",
                description: "No enabled antivirus product was detected.",
                scoreImpact: 30));
        }

        if (!securityResult.IsRealTimeProtectionEnabled)
        {
            score -= 15;
            findings.Add(CreateFinding(
                module: "Security",
                severity: "Warning",
                title: "Real-time protection disabled",
                description: "Windows Defender real-time protection appears to be disabled.",
                scoreImpact: 15));
        }

        if (!securityResult.IsFirewallEnabled)
        {
            score -= 25;
            findings.Add(CreateFinding(
                module: "Security",
                severity: "Critical",
                title: "Firewall protection disabled",
                description: "No enabled firewall product was detected.",
                scoreImpact: 25));
        }

        if (!securityResult.IsUserAccountControlEnabled)
        {
            score -= 10;
            findings.Add(CreateFinding(
                module: "Security",
                severity: "Warning",
                title: "User Account Control disabled",
                description: "Windows User Account Control is disabled.",
                scoreImpact: 10));
        }

        if (!securityResult.IsSecureBootEnabled)
        {
            score -= 10;
            findings.Add(CreateFinding(
                module: "Security",
                severity: "Warning",
                title: "Secure Boot disabled",
                description: "Secure Boot is not enabled or could not be detected.",
                scoreImpact: 10));
        }

        // The raw BitLockerStatus value is placed into the finding text as is, so the description
        // shows why the drive counted as unprotected.
        if (!securityResult.IsBitLockerEnabled)
        {
            score -= 10;
            findings.Add(CreateFinding(
                module: "Security",
                severity: "Warning",
                title: "System drive not protected by BitLocker",
                description: $"BitLocker status: {securityResult.BitLockerStatus}.",
                scoreImpact: 10));
        }

        return ClampScore(score);
    }

    /// <summary>
    /// Calculates the storage score and adds storage findings.
    /// </summary>
    /// <param name="storageResult">The storage scan result.</param>
    /// <param name="findings">The collection that receives calculated findings.</param>
    /// <returns>The storage module score.</returns>
    private static int CalculateStorageScore(
        StorageScanResult storageResult,
        ICollection<HealthFinding> findings)
    {
        var score = MaximumModuleScore;

        // With no drives the module takes a flat 40 and returns 60 at once; the per-drive checks
        // never run.
        if (storageResult.Drives.Count == 0)
        {
            score -= 40;
            findings.Add(CreateFinding(
                module: "Storage",
                severity: "Critical",
                title: "No storage drives detected",
                description: "The agent could not detect any supported storage drives.",
                scoreImpact: 40));

            return ClampScore(score);
        }

        // Each drive adds at most one finding. Not ready costs 5, under 5% free costs 25, under
        // 15% free costs 15, and 15% or more costs nothing. Drives at 3% and 10% plus one not
        // ready give 100 − 25 − 15 − 5 = 55.
        foreach (var drive in storageResult.Drives)
        {
            if (!drive.IsReady)
            {
                score -= 5;
                findings.Add(CreateFinding(
                    module: "Storage",
                    severity: "Information",
                    title: $"Drive {drive.Name} is not ready",
                    description: "Windows reported that the drive is currently unavailable.",
                    scoreImpact: 5));

                // A drive that is not ready skips the free-space checks, since its percentage is
                // not evaluated.
                continue;
            }

            // The "0.#" format shows at most one decimal, so 4.27 appears as "4.3%" in the
            // description.
            if (drive.FreeSpacePercentage < 5)
            {
                score -= 25;
                findings.Add(CreateFinding(
                    module: "Storage",
                    severity: "Critical",
                    title: $"Critically low free space on {drive.Name}",
                    description: $"Only {drive.FreeSpacePercentage:0.#}% free space remains.",
                    scoreImpact: 25));

                // Continue keeps a critically low drive from also getting the 15-point low-space
                // finding.
                continue;
            }

            if (drive.FreeSpacePercentage < 15)
            {
                score -= 15;
                findings.Add(CreateFinding(
                    module: "Storage",
                    severity: "Warning",
                    title: $"Low free space on {drive.Name}",
                    description: $"Only {drive.FreeSpacePercentage:0.#}% free space remains.",
                    scoreImpact: 15));
            }
        }

        // Many drives can push the raw score below zero. Five drives at 2% free give 100 − 125 =
        // −25, which clamps to 0, while the findings still list 125 points of impact.
        return ClampScore(score);
    }

    /// <summary>
    /// Calculates the network score and adds network findings.
    /// </summary>
    /// <param name="networkResult">The network scan result.</param>
    /// <param name="findings">The collection that receives calculated findings.</param>
    /// <returns>The network module score.</returns>
    private static int CalculateNetworkScore(
        NetworkScanResult networkResult,
        ICollection<HealthFinding> findings)
    {
        // The network deductions total at most 40 + 20 + 10 + 10 + 10 = 90, so this module never
        // scores below 10.
        var score = MaximumModuleScore;

        // Adapter presence and internet reachability are checked independently; a device failing
        // both loses 60 points.
        if (!networkResult.HasActiveNetworkConnection)
        {
            score -= 40;
            findings.Add(CreateFinding(
                module: "Network",
                severity: "Critical",
                title: "No active network connection",
                description: "No active physical or wireless network adapter was detected.",
                scoreImpact: 40));
        }

        if (!networkResult.HasInternetConnectivity)
        {
            score -= 20;
            findings.Add(CreateFinding(
                module: "Network",
                severity: "Warning",
                title: "Internet connectivity unavailable",
                description: "The agent could not establish an outbound connectivity test.",
                scoreImpact: 20));
        }

        if (string.IsNullOrWhiteSpace(networkResult.PrimaryIpv4Address))
        {
            score -= 10;
            findings.Add(CreateFinding(
                module: "Network",
                severity: "Warning",
                title: "Primary IPv4 address unavailable",
                description: "No primary IPv4 address could be determined.",
                scoreImpact: 10));
        }

        if (string.IsNullOrWhiteSpace(networkResult.PrimaryGateway))
        {
            score -= 10;
            findings.Add(CreateFinding(
                module: "Network",
                severity: "Warning",
                title: "Default gateway unavailable",
                description: "No primary default gateway could be determined.",
                scoreImpact: 10));
        }

        // An empty DNS server list costs 10. The number of servers otherwise has no effect on the
        // score.
        if (networkResult.DnsServers.Count == 0)
        {
            score -= 10;
            findings.Add(CreateFinding(
                module: "Network",
                severity: "Warning",
                title: "DNS servers unavailable",
                description: "No DNS server addresses were detected.",
                scoreImpact: 10));
        }

        return ClampScore(score);
    }

    /// <summary>
    /// Calculates the final weighted health score.
    /// </summary>
    /// <param name="hardwareScore">The hardware module score.</param>
    /// <param name="windowsScore">The Windows module score.</param>
    /// <param name="securityScore">The security module score.</param>
    /// <param name="storageScore">The storage module score.</param>
    /// <param name="networkScore">The network module score.</param>
    /// <returns>The final weighted score.</returns>
    private static int CalculateWeightedOverallScore(
        int hardwareScore,
        int windowsScore,
        int securityScore,
        int storageScore,
        int networkScore)
    {
        // The weights sum to 1.0, so five scores of 100 give exactly 100, and five clamped inputs
        // always give a value between 0 and 100.
        var weightedScore =
            (hardwareScore * 0.15) +
            (windowsScore * 0.15) +
            (securityScore * 0.35) +
            (storageScore * 0.20) +
            (networkScore * 0.15);

        // Rounding away from zero turns 74.5 into 75 ("Good"), where the default to-even rounding
        // would give 74 ("Attention required").
        return ClampScore((int)Math.Round(
            weightedScore,
            MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Converts the numeric health score into a user-friendly status label.
    /// </summary>
    /// <param name="overallScore">The final overall score.</param>
    /// <returns>The user-friendly status label.</returns>
    private static string GetOverallStatus(int overallScore)
    {
        // Arms are tested top-down and the first match wins. The bands are 90–100 Excellent, 75–89
        // Good, 60–74 Attention required, 40–59 Poor, and anything below 40 Critical.
        return overallScore switch
        {
            >= 90 => "Excellent",
            >= 75 => "Good",
            >= 60 => "Attention required",
            >= 40 => "Poor",
            _ => "Critical"
        };
    }

    /// <summary>
    /// Creates a consistently structured health finding.
    /// </summary>
    /// <param name="module">The scanning module.</param>
    /// <param name="severity">The severity label.</param>
    /// <param name="title">The finding title.</param>
    /// <param name="description">The finding description.</param>
    /// <param name="scoreImpact">The score reduction caused by the finding.</param>
    /// <returns>The created health finding.</returns>
    private static HealthFinding CreateFinding(
        string module,
        string severity,
        string title,
        string description,
        int scoreImpact)
    {
        // Each caller passes the same number it subtracts, so ScoreImpact mirrors the deduction
        // taken before clamping.
        return new HealthFinding
        {
            Module = module,
            Severity = severity,
            Title = title,
            Description = description,
            ScoreImpact = scoreImpact
        };
    }

    /// <summary>
    /// Converts severity labels into sortable numeric values.
    /// </summary>
    /// <param name="finding">The health finding to evaluate.</param>
    /// <returns>The numeric severity order.</returns>
    private static int GetSeverityOrder(HealthFinding finding)
    {
        // The match is exact and case-sensitive, so a label such as "warning" gets 0 and sorts
        // after Information findings.
        return finding.Severity switch
        {
            "Critical" => 3,
            "Warning" => 2,
            "Information" => 1,
            _ => 0
        };
    }

    /// <summary>
    /// Ensures that a module score remains between zero and one hundred.
    /// </summary>
    /// <param name="score">The score to clamp.</param>
    /// <returns>The clamped score.</returns>
    private static int ClampScore(int score)
    {
        // Scores are bounded by 0 and MaximumModuleScore, so −25 becomes 0; both module and
        // overall scores pass through here.
        return Math.Clamp(score, 0, MaximumModuleScore);
    }
}
