// Stand-in for Windows' registry (Microsoft.Win32): HKEY_LOCAL_MACHINE answers from the machine
// file that WindowsHostStandIn reads. Only the members that the collectors call.
using Syvonia.Agent.Core.WindowsHost;

namespace Microsoft.Win32;

internal static class Registry
{
    public static readonly RegistryKey LocalMachine = new(string.Empty);
}

internal sealed class RegistryKey : IDisposable
{
    private readonly string _path;

    internal RegistryKey(string path)
    {
        _path = path;
    }

    /// <summary>
    /// A key exists when the file lists it or any key below it.
    /// </summary>
    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        var path = _path.Length == 0 ? name : $@"{_path}\{name}";
        var exists = WindowsHostStandIn.Properties(WindowsHostStandIn.Section("registry")).Any(key =>
            key.Name.Equals(path, StringComparison.OrdinalIgnoreCase) ||
            key.Name.StartsWith(path + @"\", StringComparison.OrdinalIgnoreCase));
        return exists ? new RegistryKey(path) : null;
    }

    public object? GetValue(string name)
    {
        var values = WindowsHostStandIn.Find(WindowsHostStandIn.Section("registry"), _path);
        return values is null ? null : WindowsHostStandIn.ToValue(WindowsHostStandIn.Find(values.Value, name));
    }

    public void Dispose()
    {
    }
}
