/*
 * Combines the hardware, Windows, security, storage and network scan results into one health score
 * result, synchronously.
 */
using Syvonia.Agent.Shared.Models;

namespace Syvonia.Agent.Core.Abstractions;

public interface IHealthScoreCalculator
{
    HealthScoreResult Calculate(
        HardwareScanResult hardwareResult,
        WindowsScanResult windowsResult,
        SecurityScanResult securityResult,
        StorageScanResult storageResult,
        NetworkScanResult networkResult);
}
