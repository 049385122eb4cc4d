/*
 * Describes one license result as returned by ILicenseService: state, key, tier, expiry,
 * verification and activation times, grace days, holder and enabled features.
 */
using System;
using System.Collections.Generic;
using PrinterAgent.Core.Enums;

namespace PrinterAgent.Core.Models;

public class LicenseInfo
{
    /// <summary>
    /// Defaults to Unlicensed, the enum's zero value, until assigned.
    /// </summary>
    public LicenseState State { get; set; }
    public string? LicenseKey { get; set; }
    public string? Tier { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public DateTime? LastVerified { get; set; }
    /// <summary>
    /// Not nullable, so it reads zero when never set.
    /// </summary>
    public int GraceDaysRemaining { get; set; }
    public string? ErrorMessage { get; set; }
    public string? LicenseId { get; set; }
    public string? Duration { get; set; }
    public DateTime? ActivatedAt { get; set; }
    public string? MachineFingerprint { get; set; }
    public string? HolderName { get; set; }
    /// <summary>
    /// Initialized empty, so a new instance never has a null Features map.
    /// </summary>
    public Dictionary<string, bool> Features { get; set; } = new();
}
