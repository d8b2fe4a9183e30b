/*
 * Declares upload batch progress: the items in progress, the whole batch and the total upload
 * count.
 */
using Galsatec.Models;
using System.Collections.Generic;

namespace Galsatec.Managers.Uploads
{
    public delegate void OnUploadBatchProgress(List<DBUploadItem> uploadsInProgress, List<DBUploadItem> uploadBatch, int totalUploads);
}
