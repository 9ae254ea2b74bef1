/*
 * Results of license checks; only Trial, Licensed and LicensedOffline make features available.
 */
namespace Common.Core.Models;

public enum LicenseStatus
{
    Trial,
    TrialExpired,
    Licensed,
    LicensedOffline,
    Revoked,
    Invalid,
}
