/*
 * Checks that HardwareCollector reads Win32_ComputerSystem, Win32_BIOS and Win32_Processor from
 * the root\cimv2 data given to the test environment, and how it combines several processors.
 */
using Syvonia.Agent.Core.Collectors;

namespace Syvonia.Agent.Tests;

public sealed class HardwareCollectorTests
{
    [Fact]
    public async Task CollectAsync_ReadsSystemAndBiosAndSumsProcessorSockets()
    {
        using var environment = new TestEnvironment().WithWindowsHost(new
        {
            wmi = new Dictionary<string, object>
            {
                [@"root\cimv2"] = new
                {
                    Win32_ComputerSystem = new[] { new { Manufacturer = " Contoso ", Model = "Book 14", TotalPhysicalMemory = 17179869184 } },
                    Win32_BIOS = new[] { new { Manufacturer = "Contoso BIOS", SMBIOSBIOSVersion = "1.2", SerialNumber = "SN-9" } },
                    Win32_Processor = new[]
                    {
                        new { Name = " ", NumberOfCores = 8, NumberOfLogicalProcessors = 16 },
                        new { Name = "Xeon A", NumberOfCores = 8, NumberOfLogicalProcessors = 16 },
                        new { Name = "Xeon B", NumberOfCores = 4, NumberOfLogicalProcessors = 4 }
                    }
                }
            }
        });

        var result = await new HardwareCollector().CollectAsync();

        // Expected: the manufacturer trimmed of spaces, the serial taken from Win32_BIOS, and the
        // first non-blank processor name, Xeon A. Cores add up to 8+8+4 = 20 and logical
        // processors to 16+16+4 = 36, so the blank-named socket still counts.
        Assert.Equal(
            ("Contoso", "Book 14", "SN-9", "Contoso BIOS", "1.2", "Xeon A", 20, 36, 17179869184UL),
            (result.Manufacturer, result.Model, result.SerialNumber, result.BiosManufacturer, result.BiosVersion,
                result.ProcessorName, result.ProcessorCoreCount, result.ProcessorLogicalCount, result.TotalMemoryBytes));
    }
}
