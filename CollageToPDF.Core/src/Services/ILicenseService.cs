/*
 * Asynchronous license operations: status check, demo or serial activation, health ping and demo
 * recovery, identified by machine id.
 */
using CollageToPDF.Core.Models;

namespace CollageToPDF.Core.Services;

public interface ILicenseService
{
    Task<LicenseStatus> CheckLicenseAsync();
    Task<DemoResult> ActivateDemoAsync(string machineId);
    Task<LicenseResult> ActivateSerialAsync(string serial, string rfc, string machineId);
    Task<HealthResult> HealthCheckAsync();
    Task<DemoRecoveryResult> TryRecoverDemoAsync(string machineId);
}
