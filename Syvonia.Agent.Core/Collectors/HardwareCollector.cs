/*
 * Reads hardware inventory from WMI on a thread-pool thread and returns it as one
 * HardwareScanResult. Three WMI queries run in turn. The first computer-system instance gives the
 * maker, model and installed memory. The first BIOS instance gives the BIOS maker, version and
 * serial number. Every processor instance is added up, so a multi-socket machine reports its total
 * cores and logical processors. Missing values become empty strings or zero through the Get
 * helpers, and the cancellation token is checked before the work starts and again for each WMI
 * object read.
 */
using System.Management;
using System.Runtime.Versioning;
using Syvonia.Agent.Core.Abstractions;
using Syvonia.Agent.Shared.Models;

namespace Syvonia.Agent.Core.Collectors;

[SupportedOSPlatform("windows")]
public sealed class HardwareCollector : IHardwareCollector
{
    /// <summary>
    /// WMI queries block, so the synchronous Collect runs under Task.Run. The token is also passed
    /// to Task.Run, so a token that is already cancelled keeps the work from starting.
    /// </summary>
    public Task<HardwareScanResult> CollectAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(() => Collect(cancellationToken), cancellationToken);
    }

    private static HardwareScanResult Collect(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Each value starts empty or zero and keeps that value when its query returns no
        // instances.
        var manufacturer = string.Empty;
        var model = string.Empty;
        var serialNumber = string.Empty;
        var biosManufacturer = string.Empty;
        var biosVersion = string.Empty;
        var processorName = string.Empty;
        var processorCoreCount = 0;
        var processorLogicalCount = 0;
        ulong totalMemoryBytes = 0;

        using (var computerSystemSearcher = new ManagementObjectSearcher(
                   "SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem"))
        {
            foreach (ManagementObject item in computerSystemSearcher.Get())
            {
                cancellationToken.ThrowIfCancellationRequested();

                manufacturer = GetString(item, "Manufacturer");
                model = GetString(item, "Model");
                totalMemoryBytes = GetUInt64(item, "TotalPhysicalMemory");
                // Only the first computer-system instance is read.
                break;
            }
        }

        using (var biosSearcher = new ManagementObjectSearcher(
                   "SELECT Manufacturer, SMBIOSBIOSVersion, SerialNumber FROM Win32_BIOS"))
        {
            foreach (ManagementObject item in biosSearcher.Get())
            {
                cancellationToken.ThrowIfCancellationRequested();

                biosManufacturer = GetString(item, "Manufacturer");
                biosVersion = GetString(item, "SMBIOSBIOSVersion");
                serialNumber = GetString(item, "SerialNumber");
                // Only the first BIOS instance is read, and its SerialNumber becomes the device
                // serial number in the result.
                break;
            }
        }

        using (var processorSearcher = new ManagementObjectSearcher(
                   "SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor"))
        {
            foreach (ManagementObject item in processorSearcher.Get())
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The name comes from the first processor that reports a non-blank one, while the
                // counts add up over all processors. For example, two sockets of 8 cores and 16
                // threads give 16 cores and 32 logical processors.
                if (string.IsNullOrWhiteSpace(processorName))
                {
                    processorName = GetString(item, "Name");
                }

                processorCoreCount += GetInt32(item, "NumberOfCores");
                processorLogicalCount += GetInt32(item, "NumberOfLogicalProcessors");
            }
        }

        return new HardwareScanResult
        {
            Manufacturer = manufacturer,
            Model = model,
            SerialNumber = serialNumber,
            BiosManufacturer = biosManufacturer,
            BiosVersion = biosVersion,
            ProcessorName = processorName,
            ProcessorCoreCount = processorCoreCount,
            ProcessorLogicalCount = processorLogicalCount,
            TotalMemoryBytes = totalMemoryBytes,
            CollectedAtUtc = DateTime.UtcNow
        };
    }

    private static string GetString(ManagementBaseObject managementObject, string propertyName)
    {
        // A null property gives an empty string; any other value is turned into text with ToString
        // and trimmed.
        return managementObject[propertyName]?.ToString()?.Trim() ?? string.Empty;
    }

    private static int GetInt32(ManagementBaseObject managementObject, string propertyName)
    {
        var value = managementObject[propertyName];
        // A null value maps to 0. Otherwise Convert does the numeric conversion and throws if the
        // value does not fit in an int.
        return value is null ? 0 : Convert.ToInt32(value);
    }

    private static ulong GetUInt64(ManagementBaseObject managementObject, string propertyName)
    {
        var value = managementObject[propertyName];
        return value is null ? 0UL : Convert.ToUInt64(value);
    }
}
