/*
 * Restarts the Windows shell through a utility call, then blocks for five seconds so that later
 * steps do not run while Explorer is still coming back; it always returns success.
 */
using System;
using Condition;
using Condition.Models;
using OsInfo;

namespace Condition.Models
{
    class GalsatecRestartExplorerAction : GalsatecBaseAction
    {
        public GalsatecRestartExplorerAction() : base(GalsatecAction.RestartExplorer)
        {

        }

        public override int Execute()
        {
            Utils.RestartExplorer();

            // Wait for Windows Explorer to restart to avoid general protection error.
            TimeSpan waitTime = TimeSpan.FromSeconds(5);
            System.Threading.Thread.Sleep(waitTime);

            return (int)Win32ErrorCode.ERROR_SUCCESS;
        }

        public override string ToString()
        {
            return "GalsatecRestartExplorer{}";
        }
    }
}
