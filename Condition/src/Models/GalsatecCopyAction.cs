/*
 * Wraps one file copy as an action. The constructor stores the source, destination and overwrite
 * flag, and Execute later hands all three unchanged to Helpers.CopyFile.
 */
using System;
using Condition;

namespace Condition.Models
{
    /// <summary>
    /// Copies one file, passing the overwrite choice and the result code through from
    /// Helpers.CopyFile.
    /// </summary>
    class GalsatecCopyAction : GalsatecBaseAction
    {
        public String Source { get; private set; }
        public String Destination { get; private set; }
        public bool Overwrite { get; private set; }

        public GalsatecCopyAction(String src, String dst, bool overwrite)
            : base(GalsatecAction.Copy)
        {
            this.Source = src;
            this.Destination = dst;
            this.Overwrite = overwrite;
        }

        public override int Execute()
        {
            // The paths are used exactly as given, with no variable substitution and no existence
            // check here, unlike the execute action.
            return Helpers.CopyFile(Source, Destination, Overwrite);
        }

        public override string ToString()
        {
            // The braces are doubled because string.Format treats single braces as placeholders.
            return string.Format("GalsatecCopyAction{{\r\n" +
                                 "  Source={0}\r\n" +
                                 "  Destination={1}\r\n" +
                                 "  Overwrite={2}\r\n" +
                                 "}}", Source, Destination, Overwrite);
        }
    }
}
