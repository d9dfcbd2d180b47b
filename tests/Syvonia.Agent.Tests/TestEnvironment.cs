using System.Text.Json;

namespace Syvonia.Agent.Tests;

/// <summary>
/// Points the user's profile and local application data folder at a new temporary folder and
/// sets environment variables for one test, restoring them all on Dispose.
/// </summary>
internal sealed class TestEnvironment : IDisposable
{
    private readonly Dictionary<string, string?> _saved = new();

    public TestEnvironment()
    {
        Set("HOME", Folder).Set("XDG_DATA_HOME", Folder);
    }

    public string Folder { get; } = Directory.CreateTempSubdirectory("syvonia-test-").FullName;

    public TestEnvironment Set(string name, string? value)
    {
        _saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
        return this;
    }

    /// <summary>
    /// Writes the machine as the Windows stand-in's JSON file and points WINDOWS_HOST_STANDIN at it.
    /// </summary>
    public TestEnvironment WithWindowsHost(object machine)
    {
        var path = Path.Combine(Folder, "windows-host.json");
        File.WriteAllText(path, JsonSerializer.Serialize(machine));
        return Set("WINDOWS_HOST_STANDIN", path);
    }

    public void Dispose()
    {
        foreach (var (name, value) in _saved)
        {
            Environment.SetEnvironmentVariable(name, value);
        }

        Directory.Delete(Folder, recursive: true);
    }
}
