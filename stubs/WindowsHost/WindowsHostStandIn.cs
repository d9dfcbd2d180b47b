// Stand-in for Windows: off Windows, WMI and the registry answer from the JSON file that the
// environment variable WINDOWS_HOST_STANDIN names, read at each call. The file holds "wmi"
// (namespace, then class, then a list of instances) and "registry" (key paths under
// HKEY_LOCAL_MACHINE, then value names); every name matches in any letter case.
using System.Text.Json;

namespace Syvonia.Agent.Core.WindowsHost;

internal static class WindowsHostStandIn
{
    private const string MachineFileEnvironmentVariable = "WINDOWS_HOST_STANDIN";

    public static JsonElement Section(string name)
    {
        var path = Environment.GetEnvironmentVariable(MachineFileEnvironmentVariable);
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new PlatformNotSupportedException(
                $"Windows is not available: set {MachineFileEnvironmentVariable} to a file that describes the machine.");
        }

        return Find(JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(path)), name) ?? default;
    }

    public static IEnumerable<JsonProperty> Properties(JsonElement element)
    {
        return element.ValueKind == JsonValueKind.Object ? element.EnumerateObject() : [];
    }

    public static JsonElement? Find(JsonElement element, string name)
    {
        return Properties(element)
            .Where(property => property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            .Select(property => (JsonElement?)property.Value)
            .FirstOrDefault();
    }

    public static object? ToValue(JsonElement? value)
    {
        return value?.ValueKind switch
        {
            JsonValueKind.String => value.Value.GetString(),
            JsonValueKind.Number => value.Value.TryGetInt64(out var number) ? number : value.Value.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null
        };
    }
}
