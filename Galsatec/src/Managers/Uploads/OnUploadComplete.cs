/*
 * Declares the upload-complete callback, which carries a progress flag and a delete date.
 */
using System;

namespace Galsatec.Managers.Uploads
{
    public delegate void OnUploadComplete(bool updateProgress, DateTime deleteDate);
}
