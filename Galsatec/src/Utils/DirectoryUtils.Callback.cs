/*
 * Declares the callback reporting whether a directory deletion succeeded.
 */
namespace Galsatec.Utils
{
    public delegate void DeleteDirectoryCallback(bool success);
}
