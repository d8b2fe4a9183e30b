using System;

namespace Galsatec.Managers.Process
{
    /// <summary>
    /// What is known of the process behind a drive request. The entry expires once that process
    /// has exited, as its PID may then be reused.
    /// </summary>
    public class GalsatecProcessItem
    {
        private readonly System.Diagnostics.Process process;

        public int ProcessID { get; }
        public string ProcessName { get; }
        public string ProcessPath { get; }

        public GalsatecProcessItem(int processId, System.Diagnostics.Process process)
        {
            this.process = process;
            ProcessID = processId;
            try
            {
                ProcessName = process?.ProcessName;
                ProcessPath = process?.MainModule?.FileName;
            }
            catch (Exception)
            {
                // Access to another user's or a protected process is refused; its path stays unknown.
            }
        }

        public bool HasExpired
        {
            get
            {
                try
                {
                    return process == null || process.HasExited;
                }
                catch (Exception)
                {
                    return true;
                }
            }
        }

        public override string ToString() => $"pid={ProcessID} name={ProcessName} path={ProcessPath}";
    }
}
