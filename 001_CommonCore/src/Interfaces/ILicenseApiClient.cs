/*
 * Activates, validates and deactivates a license key for an instance; LicenseManager treats any
 * thrown exception as an unreachable server.
 */
using Common.Core.Models;

namespace Common.Core.Interfaces;

public interface ILicenseApiClient
{
    Task<LicenseActivationResult> ActivateAsync(string licenseKey, string instanceName);
    Task<LicenseValidationResult> ValidateAsync(string licenseKey, string instanceId);
    Task DeactivateAsync(string licenseKey, string instanceId);
}
