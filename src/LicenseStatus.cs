/*
 * Licensing states with explicit integer values, from Unregistered at 0 to TrialExpired at 8.
 */
namespace MelveVo.Plugin.Shipping.SwissPostShipping;

public enum LicenseStatus
{
    Unregistered = 0,
    Registered = 1,
    Expired = 3,
    BadProof = 4,
    BadSerialNumber = 5,
    Development = 6,
    ContactToSupport = 7,
    TrialExpired = 8
}
