/*
 * Marks a file, or a folder with everything under it, for deletion at shutdown. Execute expands
 * Filename through Substitute.Process. DeleteOnReboot then walks folders depth first, registering
 * each entry with NativeMethods.DeleteFileAtShutdown before the folder that holds it. Execute
 * returns 0 whatever happens, and failures are only logged.
 */
using System;
using System.IO;

namespace Condition.Models
{
    internal class GalsatecDeleteOnReboot : GalsatecBaseAction
    {
        public string Filename { get; private set; }

        public GalsatecDeleteOnReboot(String filename)
            : base(GalsatecAction.DeleteOnReboot)
        {
            Filename = filename;
        }

        public override int Execute()
        {
            string path = Substitute.Process(Filename, true, true);

            this.DeleteOnReboot(path);

            return 0;
        }

        public override string ToString()
        {
            return String.Format("GalsatecDeleteOnReboot{{Filename={0}}}", this.Filename);
        }

        void DeleteOnReboot(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    foreach (string subPath in Directory.EnumerateFileSystemEntries(path))
                    {
                        this.DeleteOnReboot(Path.Combine(path, subPath));
                    }
                }

                NativeMethods.DeleteFileAtShutdown(path);
            }
            catch (Exception e)
            {
                // Each recursive call has its own catch, so a failure on one entry is logged and
                // its siblings are still processed.
                Logger.LogError("GalsatecDeleteOnReboot: failed to delete " + path + ". Reason=" + e.Message);
            }
        }
    }
}
