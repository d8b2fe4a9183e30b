/*
 * Wraps a popup message as an action. The constructor keeps the text, and Execute shows it through
 * Helpers.PopupMessage.
 */
using System.Windows.Forms;
using Condition;

namespace Condition.Models
{
    /// <summary>
    /// Shows a message popup and always returns success.
    /// </summary>
    class GalsatecMessageAction : GalsatecBaseAction
    {
        public string Message { get; private set; }

        public GalsatecMessageAction(string message)
            : base(GalsatecAction.Message)
        {
            this.Message = message;
        }

        public override int Execute()
        {
            // The flag passed here is true, whereas the other actions show their text through
            // Helpers.MessageBox with false.
            Helpers.PopupMessage(Message, true);
            return (int)Win32ErrorCode.ERROR_SUCCESS;
        }

        public override string ToString()
        {
            return string.Format("GalsatecMessageAction{{ Message={0} }}", Message);
        }
    }
}
