/*
 * Defines license management: reading current state, verifying with an optional forced online
 * check, activating a key, deactivating, and per-feature checks. StateChanged carries each new
 * state to subscribers.
 */
using System;
using System.Threading.Tasks;
using PrinterAgent.Core.Enums;
using PrinterAgent.Core.Models;

namespace PrinterAgent.Core.Services;

public interface ILicenseService
{
    Task<LicenseInfo> GetCurrentStateAsync();
    Task<LicenseInfo> VerifyAsync(bool forceOnline = false);
    Task<LicenseInfo> ActivateAsync(string licenseKey);
    void Deactivate();
    bool IsFeatureEnabled(string featureName);
    LicenseState CurrentState { get; }
    event EventHandler<LicenseStateChangedEventArgs>? StateChanged;
}
