/*
 * Declares the open-result callback; shown callers pass a message on failure and null on success.
 */
namespace Galsatec.Managers.FileAssociations
{
    public delegate void FileAssociationsOpenCallback(bool success, string errorMessage);
}
