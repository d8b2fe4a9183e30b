/*
 * Declares the file system manager callback that carries a single success flag.
 */
namespace Galsatec.Managers.FileSystem
{
    public delegate void FilesystemManagerCallback(bool isSuccess);
}
