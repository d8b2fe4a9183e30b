/*
 * Declares the callback that receives a user data subfolder path and an end index.
 */
namespace Galsatec.Utils
{
    public delegate void PathForUserDataSubfolderCallback(string path, int endIndex);
}
