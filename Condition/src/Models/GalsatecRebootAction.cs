/*
 * Asks the helper to confirm and perform a reboot with the given message, passing the Fork flag
 * through, which defaults to true. Execute returns success whatever the helper does.
 */
using Condition;

namespace Condition.Models
{
    class GalsatecRebootAction : GalsatecBaseAction
    {
        public string Message { get; private set; }

        public bool Fork { get; private set; }

        public GalsatecRebootAction(string message, bool fork = true) : base(GalsatecAction.Reboot)
        {
            this.Message = message;
            this.Fork = fork;
        }

        public override int Execute()
        {
            Helpers.ConfirmReboot(Fork, Message);
            return (int)Win32ErrorCode.ERROR_SUCCESS;
        }

        public override string ToString()
        {
            return string.Format(
                "GalsatecRebootAction{{ Message={0}, Fork={1} }}",
                this.Message,
                this.Fork);
        }
    }
}
