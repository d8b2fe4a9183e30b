/*
 * Joins the diagnostic dumps from OSVersion and Substitute into one text, OS details first, and
 * shows it in a message box; it always returns success.
 */
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Condition;


namespace Condition.Models
{
    class GalsatecInfoAction : GalsatecBaseAction
    {
        public GalsatecInfoAction() : base(GalsatecAction.Info)
        {
        }

        public override int Execute()
        {
            StringBuilder message = new StringBuilder();

            message.Append(OSVersion.DumpInfo());
            message.Append(Substitute.DumpInfo());

            Helpers.MessageBox(message.ToString(), false);
            return (int)Win32ErrorCode.ERROR_SUCCESS;
        }

        public override string ToString()
        {
            return "GalsatecInfoAction{}";
        }
    }
}
