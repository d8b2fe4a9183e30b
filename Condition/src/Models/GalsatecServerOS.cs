/*
 * Applies a fixed group of machine defaults: the given drive letter plus three other settings,
 * each written as "0". The constructor builds four GalsatecAdminAction objects up front, and
 * Execute runs them in order, stopping at the first one that returns -1.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Condition;

namespace Condition.Models
{
    class GalsatecServerOS : GalsatecBaseAction
    {
        public string DriveLetter { get; private set; }
        public List<GalsatecAdminAction> adminActions { get; private set;  }

        public GalsatecServerOS(string driveLetter) : base(GalsatecAction.ServerOS)
        {
            DriveLetter = driveLetter;

            adminActions = new List<GalsatecAdminAction>();
            adminActions.Add(new GalsatecAdminAction("GalsatecDrive", DriveLetter));
            adminActions.Add(new GalsatecAdminAction("UserCanChangeDriveLetter", "0"));

            adminActions.Add(new GalsatecAdminAction("DriveTypeRemovable", "0"));
            adminActions.Add(new GalsatecAdminAction("UserCanChangeDriveType", "0"));
        }

        public override int Execute()
        {
            // A blank drive letter skips the whole group, so none of the four values is written.
            // GalsatecAdminAction on its own would still fill a missing key with an empty value.
            if (string.IsNullOrWhiteSpace(DriveLetter))
            {
                Logger.d("Server OS Action: skipping as it has an empty value.");
                return (int) Win32ErrorCode.ERROR_SUCCESS;
            }

            foreach (GalsatecAdminAction adminAction in adminActions)
            {
                // Values that were written before a failing one stay in place.
                if (adminAction.Execute() == -1)
                {
                    var errorMsg = string.Format("Server OS Action: Failed to execute");

                    Logger.e(errorMsg);
                    Utils.MessageBox(errorMsg, false);
                    return -1;
                }
            }

            return (int)Win32ErrorCode.ERROR_SUCCESS;
        }

        public override string ToString()
        {
            return string.Format("GalsatecServerOS{{ DriveLetter={0} }}",
                this.DriveLetter);
        }
    }
}
