namespace Galsatec.Models
{
    /// <summary>
    /// An answer to a server 2FA challenge that carries the server payload along with the one time
    /// password.
    /// </summary>
    internal class Galsatec2FARequiredAnswer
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
        /// The 2FA challenge payload from the Server
        /// </summary>
        public string Payload { get; protected set; }

        /// <summary>
        /// No value is checked; whatever is passed is stored as is.
        /// </summary>
        public Galsatec2FARequiredAnswer(string oneTimePassword, bool trustDevice, string payload)
        {
            this.OneTimePassword = oneTimePassword;
            this.TrustDevice = trustDevice;
            this.Payload = payload;
        }
    }
}
