/*
 * Init-only scores per area plus an overall score, a status text and findings; findings default to
 * an empty array, so they are never null unless assigned.
 */
namespace Syvonia.Agent.Shared.Models;

public sealed class HealthScoreResult
{
    public int OverallScore { get; init; }

    public int HardwareScore { get; init; }

    public int WindowsScore { get; init; }

    public int SecurityScore { get; init; }

    public int StorageScore { get; init; }

    public int NetworkScore { get; init; }

    public string Status { get; init; } = string.Empty;

    public IReadOnlyList<HealthFinding> Findings { get; init; } = Array.Empty<HealthFinding>();

    public DateTime CalculatedAtUtc { get; init; } = DateTime.UtcNow;
}
