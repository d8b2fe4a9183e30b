/*
 * Deletes one file or one folder, chosen by the IsDirectory flag, by passing the path to the
 * matching helper and returning that helper's result code unchanged.
 */
using System;
using Condition;

namespace Condition.Models
{
    class GalsatecDeleteAction : GalsatecBaseAction
    {
        public String Filename { get; private set; }
        public bool IsDirectory { get; private set; }

        public GalsatecDeleteAction(String filename, bool isDirectory)
            : base(GalsatecAction.Delete)
        {
            Filename = filename;
            IsDirectory = isDirectory;
        }

        public override int Execute()
        {
            // The path itself is not inspected; the caller's flag alone decides which helper runs.
            if (IsDirectory)
                return Helpers.DeleteFolder(Filename);

            else
                return Helpers.DeleteFile(Filename);
        }

        public override string ToString()
        {
            return string.Format("GalsatecDeleteAction{{ Filename={0}, IsDirectory={1} }}",
                Filename, IsDirectory);
        }
    }
}
