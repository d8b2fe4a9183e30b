/*
 * Marks a reboot as pending through a helper flag instead of rebooting immediately, and always
 * returns success.
 */
using Condition;

namespace Condition.Models
{
    class GalsatecPendingReboot : GalsatecBaseAction
    {
        public GalsatecPendingReboot() : base(GalsatecAction.PendingReboot)
        {

        }

        public override int Execute()
        {
            Helpers.SetPendingRebootFlag();
            return (int)Win32ErrorCode.ERROR_SUCCESS;
        }

        public override string ToString()
        {
            return "GalsatecPendingReboot{}";
        }
    }
}
