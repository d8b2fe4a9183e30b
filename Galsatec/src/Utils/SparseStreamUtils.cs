/*
 * Checks the volume's flags by first resolving the file name to its volume root, and marks an
 * already open file as sparse through a file system control call on its handle. The check reports
 * any failure as false and logs it. The marking throws an IOException carrying the Windows error
 * code.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Galsatec.Logging;
using Microsoft.Win32.SafeHandles;

namespace Galsatec.Utils
{
    /// <summary>
    /// Sparse cache files: whether the cache volume can hold them, and marking a file as sparse so
    /// that its unread parts take no disk space.
    /// </summary>
    static class SparseStreamUtils
    {
        private const uint FILE_SUPPORTS_SPARSE_FILES = 0x00000040;
        private const uint FSCTL_SET_SPARSE = 0x000900C4;

        public static bool IsSupportedOnVolumeForFileName(string fileName)
        {
            try
            {
                // A relative name resolves against the current directory, so "C:\cache\f.bin"
                // gives the root "C:\".
                string root = Path.GetPathRoot(Path.GetFullPath(fileName));
                // The null buffers with zero sizes skip the volume and file system names, so only
                // the flags are read.
                if (!GetVolumeInformation(root, null, 0, out _, out _, out uint flags, null, 0))
                {
                    // This is thrown only to reach the catch below, so this failure is logged and
                    // read as no support, like any other.
                    throw new IOException($"GetVolumeInformation failed with error {Marshal.GetLastWin32Error()}");
                }
                return (flags & FILE_SUPPORTS_SPARSE_FILES) != 0;
            }
            catch (Exception e)
            {
                Logger.w($"SparseStream: Cannot tell whether '{fileName}' supports sparse files. Reason: {e.Message}");
                return false;
            }
        }

        public static void MarkAsSparse(SafeFileHandle handle)
        {
            // No input or output buffer is passed: the handle names the file, and the call sets
            // the sparse flag on it.
            if (!DeviceIoControl(handle, FSCTL_SET_SPARSE, IntPtr.Zero, 0, IntPtr.Zero, 0, out _, IntPtr.Zero))
            {
                throw new IOException($"FSCTL_SET_SPARSE failed with error {Marshal.GetLastWin32Error()}");
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags, StringBuilder fileSystemNameBuffer, int nFileSystemNameSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle device, uint ioControlCode, IntPtr inBuffer, int inBufferSize,
            IntPtr outBuffer, int outBufferSize, out int bytesReturned, IntPtr overlapped);
    }
}
