/*
 * Holds one key and value pair and, when executed, stores it in the machine-wide registry after
 * creating the parent keys. A blank value is written as an empty string only when no entry exists
 * yet, so a blank input does not overwrite an existing setting. Failures are caught, logged and
 * shown in a message box instead of being thrown.
 */
using System;
using System.Windows.Forms;
using Condition;

namespace Condition.Models
{
    /// <summary>
    /// Writes one named default under HKLM Software\Galsatec\Default. Execute returns ERROR_SUCCESS on
    /// success and -1 on any exception.
    /// </summary>
    class GalsatecAdminAction : GalsatecBaseAction
    {
        public string Key { get; private set; }
        public string Value { get; private set; }

        public GalsatecAdminAction(string key, string value) : base(GalsatecAction.AdminAction)
        {
            Key = key;
            Value = value;
        }

        public override int Execute()
        {
            try
            {
                // Null, empty and whitespace-only values all take this path; for example, Value "
                // " with an existing entry leaves that entry untouched and reports success.
                if (string.IsNullOrWhiteSpace(Value))
                {
                    if (WindowsRegistry.HKLM.ReadString("Software\\Galsatec\\Default", Key) != null)
                    {
                        Logger.LogDebug(
                            string.Format("Admin Action: skipping '{0}' with empty value.",
                                Key));

                        return (int)Win32ErrorCode.ERROR_SUCCESS;
                    }

                    Logger.LogDebug(
                        string.Format("Admin Action: populating '{0}' with empty value.",
                            Key));

                    // Normalizes null or whitespace to an empty string so SetValue writes an empty
                    // value rather than receiving null.
                    this.Value = "";
                }

                Logger.LogDebug(
                    string.Format("Admin Action: SET HKLM: {0}={1}.",
                        Key,
                        Value));

                // Builds Software\Galsatec and then Software\Galsatec\Default in that order, so
                // the key SetValue targets exists.
                WindowsRegistry.HKLM.AddSubkey("Software", "Galsatec");
                WindowsRegistry.HKLM.AddSubkey("Software\\Galsatec", "Default");

                WindowsRegistry.HKLM.SetValue("Software\\Galsatec\\Default",
                    Key,
                    Value);

                return (int)Win32ErrorCode.ERROR_SUCCESS;
            }
            catch (Exception e)
            {
                var errorMsg = string.Format("Admin Action: Failed to set '{0}'='{1}'. Error={2}",
                    Key, Value, e.Message);

                Logger.LogError(errorMsg);
                Helpers.MessageBox(errorMsg, false);

                // -1 is the failure code that GalsatecServerOS checks for when it runs these
                // actions in a group.
                return -1;
            }
        }

        public override string ToString()
        {
            return string.Format("GalsatecAdminAction{{\r\n  Key={0}\r\n  Value={1}\r\n}}", Key,
                Value);
        }
    }
}
