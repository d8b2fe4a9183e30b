/*
 * Resolves paths relative to the folder of the executing assembly. ParentDirectory is looked up on
 * first read and cached in a static field, falling back to "" if the lookup throws, and both
 * LocationForItem overloads combine that folder with the given parts, returning "" on any error.
 */
using System.Reflection;

namespace Galsatec.Utils
{
    internal class DirectoryUtils
    {
        public class App
        {

            private static string? _ParentDirectory = null;
            public static string ParentDirectory
            {
                get
                {
                    if (_ParentDirectory == null)
                    {
                        try
                        {
                            _ParentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        }
                        catch (Exception)
                        {
                            _ParentDirectory = string.Empty;
                        }
                    }

                    // GetDirectoryName gives null for a root path, which leaves the field null so
                    // that the next read tries again, while this call returns "".
                    return _ParentDirectory ?? string.Empty;
                }
            }

            public static string LocationForItem(string path)
            {
                try
                {
                    // A rooted path makes Path.Combine return it unchanged, ignoring
                    // ParentDirectory; "C:\x" stays "C:\x".
                    return Path.Combine(ParentDirectory, path);
                }
                catch
                {
                    return string.Empty;
                }

            }

            public static string LocationForItem(List<string> pathComponents)
            {
                try
                {
                    // This changes the caller's list, so passing the same list twice adds
                    // ParentDirectory at the front a second time.
                    pathComponents.Insert(0, ParentDirectory);
                    return Path.Combine(pathComponents.ToArray());
                }
                catch
                {
                    return string.Empty;
                }

            }
        }
    }
}
