/*
 * Declares the security listeners for a detected threat, a completed check and antivirus coming
 * back online.
 */
namespace Galsatec.Managers.Security
{
    public delegate void ThreatDetectedListener(SecurityThreat securityThreat);
    public delegate void CheckCompletedListener();
    public delegate void AntivirusBackOnlineListener(bool canceled);
}
