/*
 * Shows the usage text, with an optional message that may be null, in a dialog. It returns -1 when
 * built as an error, so a bad command line can show help and still fail.
 */
using System.Windows.Forms;
using Condition;

namespace Condition.Models
{
    class GalsatecHelpAction : GalsatecBaseAction
    {
        public string Message { get; private set; }

        public bool IsError { get; private set; }

        public GalsatecHelpAction(string message = null, bool isError = false)
            : base(GalsatecAction.Help)
        {
            this.Message = message;
            this.IsError = isError;
        }

        public override int Execute()
        {
            Helpers.MessageBox(Helpers.ShowUsage(Message), false);
            return IsError ? -1 : (int)Win32ErrorCode.ERROR_SUCCESS;
        }

        public override string ToString()
        {
            return "GalsatecHelpAction{ Message=" + Message + ", IsError=" + IsError + "}";
        }
    }
}
