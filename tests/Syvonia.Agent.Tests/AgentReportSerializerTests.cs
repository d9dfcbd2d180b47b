/*
 * Tests where AgentReportSerializer writes a report and how it names the file. The file goes in
 * Syvonia\Agent\Reports under the test's local data folder, its name ends in the computer name and
 * report id, and the JSON inside is camelCase.
 */
using System.Text.Json;
using Syvonia.Agent.Core.Reporting;
using Syvonia.Agent.Shared.Models;

namespace Syvonia.Agent.Tests;

public sealed class AgentReportSerializerTests
{
    [Fact]
    public async Task SaveAsync_WritesCamelCaseReportUnderLocalApplicationData()
    {
        using var environment = new TestEnvironment();
        var report = new AgentReport
        {
            ComputerName = "PC-01",
            HealthScore = new HealthScoreResult { OverallScore = 82 }
        };

        var path = await new AgentReportSerializer().SaveAsync(report);

        Assert.Equal(Path.Combine(environment.Folder, "Syvonia", "Agent", "Reports"), Path.GetDirectoryName(path));
        // Only the end of the name is checked; whatever comes before -PC-01 is left open.
        Assert.EndsWith($"-PC-01-{report.ReportId}.json", path);
        using var json = JsonDocument.Parse(await File.ReadAllTextAsync(path));
        Assert.Equal(report.ReportId, json.RootElement.GetProperty("reportId").GetString());
        Assert.Equal(82, json.RootElement.GetProperty("healthScore").GetProperty("overallScore").GetInt32());
    }

    [Theory]
    [InlineData("  ", "unknown-device")]
    [InlineData("desk/01", "desk-01")]
    public async Task SaveAsync_MakesComputerNameSafeForTheFileName(string computerName, string expected)
    {
        using var environment = new TestEnvironment();
        var report = new AgentReport { ComputerName = computerName };

        var path = await new AgentReportSerializer().SaveAsync(report);

        Assert.EndsWith($"-{expected}-{report.ReportId}.json", Path.GetFileName(path));
    }
}
