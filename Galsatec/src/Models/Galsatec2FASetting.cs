using Galsatec.Utils;
using System.Text;
using System.Collections.Generic;

namespace Galsatec.Models
{
    /// <summary>
    /// A Galsatec Two Factor Authentication account setting
    /// </summary>
    public class Galsatec2FASetting
    {
        /// <summary>
        /// The name of this setting
        /// </summary>
        public string Setting { get; protected set; }
        /// <summary>
        /// True if the setting is enabled
        /// </summary>
        public bool Status { get; protected set; }
        /// <summary>
        /// True if the account allows you to trust devices
        /// </summary>
        public bool AllowTrustedDevices { get; protected set; }
        /// <summary>
        /// True if the account allows the use of backup codes
        /// </summary>
        public bool AllowBackupCode { get; protected set; }

        /// <summary>
        /// Construct a new Galsatec2FASetting
        /// </summary>
        /// <param name="dict"></param>
        public Galsatec2FASetting(Dictionary<string, object> dict)
        {
            this.Setting = "disabled";
            this.Status = false;
            this.AllowTrustedDevices = false;
            this.AllowBackupCode = false;
            parseDictionary(dict);
        }

        /// <summary>
        /// Parse the input dictionary into our variables
        /// </summary>
        /// <param name="dict"></param>
        private void parseDictionary(Dictionary<string, object> dict)
        {
            // A missing "setting" key falls back to "disabled", and missing booleans fall back to
            // false, so an empty dictionary gives an account with 2FA off and no options allowed.
            this.Setting = DictUtils.GetString(dict, "setting") ?? "disabled";
            this.Status = DictUtils.GetBoolean(dict, "status", false);
            this.AllowTrustedDevices = DictUtils.GetBoolean(dict, "allow_trusted_devices", false);
            this.AllowBackupCode = DictUtils.GetBoolean(dict, "allow_backup_codes", false);
        }

        /// <summary>
        /// Provide a string representation for this account's 2FA setting.
        /// </summary>
        /// <returns>a string representation</returns>
        public override string ToString()
        {
            return "Galsatec2FASetting{Setting='" + this.Setting + "', Status=" + this.Status + ", AllowTrustedDevices=" + this.AllowTrustedDevices + ", AllowBackupCode=" + this.AllowBackupCode + "}";
        }
    }
}
