using System.IO;

namespace Galsatec.Models
{
    /// <summary>
    /// A file or folder waiting to be imported, by its path relative to the folder being imported.
    /// Two items are the same when their relative paths are.
    /// </summary>
    public class GalsatecImportItem
    {
        public string RelativePath { get; private set; }
        public string Name => Path.GetFileName(RelativePath);
        public ulong Size { get; private set; }
        public bool IsDirectory { get; private set; }

        public GalsatecImportItem(string relativePath, ulong size, bool isDirectory)
        {
            RelativePath = relativePath;
            Size = size;
            IsDirectory = isDirectory;
        }

        public override bool Equals(object obj) => obj is GalsatecImportItem other && string.Equals(RelativePath, other.RelativePath);

        public override int GetHashCode() => RelativePath?.GetHashCode() ?? 0;

        public override string ToString() => $"GalsatecImportItem{{{RelativePath}, Size={Size}, IsDirectory={IsDirectory}}}";
    }
}
