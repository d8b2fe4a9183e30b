/*
 * Declares the callback reporting whether the user data folder was created.
 */
namespace Galsatec.Utils
{
    public delegate void CreateUserDataFolderCallback(bool success);
}
