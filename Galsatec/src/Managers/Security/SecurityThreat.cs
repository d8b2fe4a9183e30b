/*
 * Enumerates the threat kinds that ThreatDetectedListener receives; None comes first and is the
 * default value.
 */
namespace Galsatec.Managers.Security
{
    public enum SecurityThreat
    {
        None,
        MaxRenamesExceeded,
        AntivirusQueryError,
        NoAntivirusProtection,
        AntivirusProtectionOutOfDate,
        RansomExtension
    }
}
