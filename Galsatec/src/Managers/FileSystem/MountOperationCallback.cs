/*
 * Declares the mount callbacks: an exception result, a failed drive root, and going offline.
 */
using System;

namespace Galsatec.Managers.FileSystem
{
    public delegate void MountOperationCallback(Exception ex);
    public delegate void MountFailedCallback(string driveRoot);
    public delegate void OfflineCallback();
}
