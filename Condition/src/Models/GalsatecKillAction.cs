/*
 * Terminates processes by name and, after a fixed two-second pause, repeats the kill. The result
 * is always success, whatever the helper did.
 */
using System;

using Condition;

namespace Condition.Models
{
    class GalsatecKillAction : GalsatecBaseAction
    {
        public string ProcessName { get; }

        public GalsatecKillAction(string processName) : base(GalsatecAction.Kill)
        {
            ProcessName = processName;
        }

        public override int Execute()
        {
            Helpers.KillProcess(ProcessName);

            //
            // Sleep for 2 seconds, then try again to confirm processes has been terminated.
            //
            TimeSpan waitTime = TimeSpan.FromSeconds(2);
            System.Threading.Thread.Sleep(waitTime);

            // The second call catches any instance still present after the pause.
            Helpers.KillProcess(ProcessName);

            return (int) Win32ErrorCode.ERROR_SUCCESS;
        }

        public override string ToString()
        {
            return string.Format(
                "GalsatecKillAction{{\r\n" +
                "  ProcessName={0}\r\n" +
                "}}",
                ProcessName);
        }
    }
}
