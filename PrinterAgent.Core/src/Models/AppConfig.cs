/*
 * Holds the application's persisted settings: server endpoints and site paths, license and trial
 * data, sync timestamps, UI preferences, feature flags and icon locations. IConfigService's Load
 * returns it and Save takes it back. Every non-nullable property has a default, so a freshly
 * constructed instance is usable without loading anything.
 */
using System;
using System.Collections.Generic;

namespace PrinterAgent.Core.Models;

public class AppConfig
{
    public string ApiEndpoint { get; set; } = "https://vendor-portal.example/api/v1";
    /// <summary>
    /// SiteBaseUrl has no trailing slash, and each of the path values below begins with one.
    /// </summary>
    public string SiteBaseUrl { get; set; } = "https://vendor-portal.example";
    public string SupportPath { get; set; } = "/support";
    public string ChangelogPath { get; set; } = "/changelog";
    public string EulaPath { get; set; } = "/eula";
    public string PrivacyPolicyPath { get; set; } = "/privacy";
    public string UninstallGuidePath { get; set; } = "/uninstall";
    public string? LicenseKey { get; set; }
    public string? MachineFingerprint { get; set; }
    public bool AutoStartEnabled { get; set; } = true;
    public bool MinimizeToTray { get; set; } = true;
    public string Theme { get; set; } = "System";
    /// <summary>
    /// Defaults to 24; nothing here bounds it, so zero or negative values are kept as given.
    /// </summary>
    public int ScanIntervalHours { get; set; } = 24;
    /// <summary>
    /// TrialStartDate and TrialDays are nullable, so an unset trial is distinct from a zero-day
    /// one.
    /// </summary>
    public DateTime? TrialStartDate { get; set; }
    public int? TrialDays { get; set; }
    public DateTime? LastLicenseCheck { get; set; }
    public DateTime? LastCatalogSync { get; set; }
    public DateTime? LastUpdateCheck { get; set; }
    public string? CachedLicenseTier { get; set; }
    public DateTime? CachedLicenseExpiry { get; set; }
    public string? LicenseId { get; set; }
    public string? LicenseDuration { get; set; }
    public DateTime? LicenseActivatedAt { get; set; }
    /// <summary>
    /// Feature flags keyed by name, initialized empty rather than null so callers can look up
    /// without a null check.
    /// </summary>
    public Dictionary<string, bool> Features { get; set; } = new();
    public bool TelemetryOptIn { get; set; }
    public string? CachedIconPath { get; set; }
    public string? CachedIconSourceUrl { get; set; }
    public string? AdminManagedIconUrl { get; set; }
}
