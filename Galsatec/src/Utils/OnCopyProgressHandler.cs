/*
 * Declares the copy progress handler, whose bool return goes back to the copier.
 */
namespace Galsatec.Utils
{
    public delegate bool OnCopyProgressHandler(long bytesRead, long lengthOfTransfer);
}
