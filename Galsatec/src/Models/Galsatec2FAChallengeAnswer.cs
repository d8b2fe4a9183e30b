namespace Galsatec.Models
{
    /// <summary>
    /// An answer to a 2FA challenge, holding either a one time password or a backup code but never
    /// both.
    /// </summary>
    internal class Galsatec2FAChallengeAnswer
    {
        /// <summary>
        /// The One Time Password
        /// May be null for Backup Codes
        /// </summary>
        public string OneTimePassword { get; protected set; }
        /// <summary>
        /// true if this device should skip 2FA on future logins
        /// Ignored for Backup Codes
        /// </summary>
        public bool TrustDevice { get; protected set; }
        /// <summary>
        /// A backup code in place of a One Time Password
        /// </summary>
        public string BackupCode { get; protected set; }

        /// <summary>
        /// Normal one time password answer
        /// </summary>
        /// <param name="oneTimePassword"></param>
        /// <param name="trustDevice"></param>
        public Galsatec2FAChallengeAnswer(string oneTimePassword, bool trustDevice)
        {
            this.OneTimePassword = oneTimePassword;
            this.TrustDevice = trustDevice;
            this.BackupCode = null;
        }

        /// <summary>
        /// use a back up code as our answer
        /// </summary>
        /// <param name="backupCode"></param>
        public Galsatec2FAChallengeAnswer(string backupCode)
        {
            this.OneTimePassword = null;
            this.TrustDevice = false;
            this.BackupCode = backupCode;
        }
    }
}
