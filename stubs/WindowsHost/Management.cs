// Stand-in for Windows' WMI (System.Management): answers from the machine file that
// WindowsHostStandIn reads. Only the members that the collectors call.
using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Syvonia.Agent.Core.WindowsHost;

namespace System.Management;

internal sealed class ManagementScope
{
    private readonly string _path;

    public ManagementScope(string path)
    {
        _path = path;
    }

    public void Connect()
    {
        _ = Classes();
    }

    internal JsonElement Classes()
    {
        return WindowsHostStandIn.Find(WindowsHostStandIn.Section("wmi"), _path)
               ?? throw new ManagementException($"Invalid namespace {_path}");
    }
}

internal sealed class ObjectQuery
{
    public ObjectQuery(string queryString)
    {
        QueryString = queryString;
    }

    public string QueryString { get; }
}

internal sealed class ManagementObjectSearcher : IDisposable
{
    private readonly ManagementScope _scope;
    private readonly ObjectQuery _query;

    public ManagementObjectSearcher(string queryString)
        : this(new ManagementScope(@"root\cimv2"), new ObjectQuery(queryString))
    {
    }

    public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
    {
        _scope = scope;
        _query = query;
    }

    public ManagementObjectCollection Get()
    {
        // Only the class name after FROM is read, so WHERE conditions and the selected property
        // list are ignored in this stub, unlike WMI, which filters by them and returns only
        // matching instances.
        var className = Regex.Match(_query.QueryString, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
        var instances = WindowsHostStandIn.Find(_scope.Classes(), className)
                        ?? throw new ManagementException($"Invalid class {className}");
        return new ManagementObjectCollection(instances.EnumerateArray().Select(instance => new ManagementObject(instance)).ToArray());
    }

    public void Dispose()
    {
    }
}

internal sealed class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
{
    private readonly IReadOnlyList<ManagementObject> _objects;

    internal ManagementObjectCollection(IReadOnlyList<ManagementObject> objects)
    {
        _objects = objects;
    }

    public IEnumerator<ManagementObject> GetEnumerator() => _objects.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
    }
}

internal class ManagementBaseObject
{
    private readonly JsonElement _properties;

    internal ManagementBaseObject(JsonElement properties)
    {
        _properties = properties;
    }

    public object? this[string propertyName] => WindowsHostStandIn.ToValue(WindowsHostStandIn.Find(_properties, propertyName));
}

internal sealed class ManagementObject : ManagementBaseObject
{
    internal ManagementObject(JsonElement properties)
        : base(properties)
    {
    }
}

internal sealed class ManagementException : Exception
{
    public ManagementException(string message)
        : base(message)
    {
    }
}

internal static class ManagementDateTimeConverter
{
    /// <summary>
    /// Reads DMTF text such as 20261210083000.000000+060 (the offset in minutes) as local time.
    /// </summary>
    public static DateTime ToDateTime(string dmtfDate)
    {
        // Fields written as asterisks make this stub throw, unlike System.Management, which treats
        // them as unspecified.
        if (dmtfDate.Length != 25 ||
            !DateTime.TryParseExact(dmtfDate[..21], "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time) ||
            !int.TryParse(dmtfDate[21..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var offsetMinutes))
        {
            throw new ArgumentOutOfRangeException(nameof(dmtfDate));
        }

        return new DateTimeOffset(time, TimeSpan.FromMinutes(offsetMinutes)).LocalDateTime;
    }
}
