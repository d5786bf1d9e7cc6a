/*
 * Licence states: licensed, trial, trial or licence expiry, and clock rollback.
 */
namespace SelteRio
{
    public enum LicState { Licensed, Trial, TrialExpired, LicenseExpired, ClockRolledBack }
}
