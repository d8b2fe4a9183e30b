/*
 * Declares the callback that receives one DBUploadItem to report its progress.
 */
using Galsatec.Models;

namespace Galsatec.Managers.Uploads
{
    public delegate void OnUploadItemProgress(DBUploadItem item);
}
