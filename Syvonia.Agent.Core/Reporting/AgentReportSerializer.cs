using Syvonia.Agent.Core.Abstractions;
using Syvonia.Agent.Shared.Models;
using System.Text.Json;

namespace Syvonia.Agent.Core.Reporting;

/// <summary>
/// Serializes agent reports and stores them on the local device.
/// </summary>
public sealed class AgentReportSerializer : IAgentReportSerializer
{
    /// <summary>
    /// Defines shared serialization options for report JSON files.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Serializes and stores an agent report inside the current user's local application data folder.
    /// </summary>
    /// <param name="report">The agent report to store.</param>
    /// <param name="cancellationToken">Cancellation token for the asynchronous storage operation.</param>
    /// <returns>The full file path of the stored report.</returns>
    public async Task<string> SaveAsync(
        AgentReport report,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(report);

        // Reports go under the current user's local application data, so each Windows user has a
        // separate report folder.
        var reportsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Syvonia",
            "Agent",
            "Reports");

        // CreateDirectory does nothing if the folder already exists, so it is safe to call on
        // every save.
        Directory.CreateDirectory(reportsDirectory);

        var safeComputerName = MakeSafeFileName(report.ComputerName);
        // Local time is used for the name; the report id suffix keeps two saves within the same
        // second from sharing a file name.
        var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");

        var fileName = $"{timestamp}-{safeComputerName}-{report.ReportId}.json";
        var filePath = Path.Combine(reportsDirectory, fileName);

        var json = JsonSerializer.Serialize(report, SerializerOptions);

        await File.WriteAllTextAsync(
            filePath,
            json,
            cancellationToken);

        return filePath;
    }

    /// <summary>
    /// Converts a value into a local filesystem friendly filename segment.
    /// </summary>
    /// <param name="value">The source value.</param>
    /// <returns>A filesystem-safe filename segment.</returns>
    private static string MakeSafeFileName(string value)
    {
        // A blank computer name becomes a fixed placeholder so the file name always has a device
        // segment.
        var safeValue = string.IsNullOrWhiteSpace(value)
            ? "unknown-device"
            : value.Trim();

        // Each character the platform forbids in file names is replaced with a hyphen, so the name
        // cannot add path separators.
        foreach (var invalidCharacter in Path.GetInvalidFileNameChars())
        {
            safeValue = safeValue.Replace(
                invalidCharacter,
                '-');
        }

        return safeValue;
    }
}
