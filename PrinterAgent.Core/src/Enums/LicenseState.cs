/*
 * Lists the license states a license can be in.
 */
namespace PrinterAgent.Core.Enums;

public enum LicenseState
{
    /// <summary>
    /// As the zero value, Unlicensed is what any unset LicenseState field holds.
    /// </summary>
    Unlicensed,
    Trial,
    TrialExpired,
    Active,
    GracePeriod,
    Expired,
    Revoked,
    InvalidHardware,
    Unknown,
    Inactive,
    Invalid,
    UserCancelled,
    ActiveArchived
}
