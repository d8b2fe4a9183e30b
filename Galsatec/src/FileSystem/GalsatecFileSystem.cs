/*
 * Implements Dokan's operations for the mounted drive by turning each call into GalsatecWidget
 * calls on the drive path and its cache path. Every catch block turns its exception into an
 * NtStatus through StatusForException. CreateFile decides its answer from the mode and the
 * existence checks, and it creates a stream only when content access is asked for. ReadFile,
 * WriteFile and the length calls then lock on that stream, while reads and writes that arrive
 * without one open a short-lived stream of their own. The stream is disposed by whichever of
 * Cleanup, CloseFile or MoveFile runs first, which also nulls the context. Free and total space
 * are reported for the drive that holds the cache directory.
 */
namespace Galsatec.FileSystem;

using DokanNet;
using Galsatec.Exceptions;
using Galsatec.Logging;
using Galsatec.Managers;
using Galsatec.Managers.Cache;
using Galsatec.Managers.Office;
using Galsatec.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using FileAccess = DokanNet.FileAccess;

/// <summary>
/// The drive as Dokan sees it: each operation finds the cache path for the drive path and hands the
/// work to GalsatecWidget. An open file keeps its GalsatecWidget.FileStream in the Dokan context.
/// Deletes are only checked when asked for and carried out in Cleanup, once Dokan marks the handle
/// delete-pending.
/// </summary>
class GalsatecFileSystem : IDokanOperations
{
    /// <summary>
    /// Any of these flags means the caller may touch content, so CreateFile opens a stream. An open
    /// carrying none of them, e.g. ReadAttributes | Synchronize, gets no stream and keeps a null
    /// context.
    /// </summary>
    const FileAccess DataAccess = FileAccess.ReadData | FileAccess.WriteData | FileAccess.AppendData |
                                  FileAccess.Execute | FileAccess.GenericExecute | FileAccess.GenericWrite | FileAccess.GenericRead;

    /// <summary>
    /// Any of these flags makes the stream ReadWrite; without them it is Read, so GenericRead |
    /// ReadData gives a Read stream.
    /// </summary>
    const FileAccess DataWriteAccess = FileAccess.WriteData | FileAccess.AppendData | FileAccess.GenericWrite;

    /// <summary>
    /// The operations below that need a cache path get it here, so the drive-to-cache mapping sits
    /// in one place.
    /// </summary>
    static string CachePathForFileName(string fileName, IDokanFileInfo info)
    {
        return FileSystemCache.GetCachePathForFilename(fileName, info);
    }

    /// <summary>
    /// The widget reports refusals as exceptions; Dokan wants a status.
    /// </summary>
    static NtStatus StatusForException(string operation, string fileName, Exception e)
    {
        Logger.w($"FileSystem[{operation}] '{Path.GetFileName(fileName)}' failed. Reason: {e.Message}");
        // Order matters: FileNotFoundException and DirectoryNotFoundException derive from
        // IOException, so they must match before the IOException arm or both would become
        // DokanResult.Error. Exceptions not listed, including the other Galsatec exceptions, end
        // as InternalError.
        return e switch
        {
            UnauthorizedAccessException or InvalidOperationException or OperationCanceledException or GalsatecDenyOfficeOpenException => DokanResult.AccessDenied,
            FileNotFoundException => DokanResult.FileNotFound,
            DirectoryNotFoundException => DokanResult.PathNotFound,
            IOException => DokanResult.Error,
            _ => DokanResult.InternalError
        };
    }

    #region Open and close

    public NtStatus CreateFile(string fileName, FileAccess access, FileShare share, FileMode mode, FileOptions options, FileAttributes attributes, IDokanFileInfo info)
    {
        try
        {
            var cachePath = CachePathForFileName(fileName, info);

            // Dokan sets IsDirectory when the caller asked for a directory. Modes other than Open
            // and CreateNew fall through to Success without any check.
            if (info.IsDirectory)
            {
                switch (mode)
                {
                    case FileMode.Open:
                        if (!GalsatecWidget.Directory.Exists(fileName, cachePath))
                        {
                            // A file at the path gets NotADirectory rather than PathNotFound, so
                            // the caller can tell a wrong type from a missing path.
                            return GalsatecWidget.File.Exists(fileName, cachePath) ? DokanResult.NotADirectory : DokanResult.PathNotFound;
                        }
                        break;

                    case FileMode.CreateNew:
                        if (GalsatecWidget.Directory.Exists(fileName, cachePath))
                        {
                            return DokanResult.FileExists;
                        }
                        // A directory already at the path gives FileExists, while a file there
                        // gives AlreadyExists.
                        if (GalsatecWidget.File.Exists(fileName, cachePath))
                        {
                            return DokanResult.AlreadyExists;
                        }
                        GalsatecWidget.Directory.CreateDirectory(fileName, cachePath);
                        break;
                }
                return DokanResult.Success;
            }

            // Existence is checked once here and reused by every mode below, including the
            // AlreadyExists answer at the end.
            var pathIsDirectory = GalsatecWidget.Directory.Exists(fileName, cachePath);
            var pathExists = pathIsDirectory || GalsatecWidget.File.Exists(fileName, cachePath);

            // Create, OpenOrCreate and Append are not listed, so they skip these checks and go
            // straight to the stream.
            switch (mode)
            {
                case FileMode.Open:
                    if (!pathExists)
                    {
                        return DokanResult.FileNotFound;
                    }
                    if (pathIsDirectory)
                    {
                        // Delete access without Synchronize is a request to delete the directory
                        // as if it were a file.
                        if (access.HasFlag(FileAccess.Delete) && !access.HasFlag(FileAccess.Synchronize))
                        {
                            return DokanResult.AccessDenied;
                        }
                        // Marks the handle as a directory, so Cleanup and MoveFile later take
                        // their directory branches for it.
                        info.IsDirectory = true;
                        return DokanResult.Success;
                    }
                    // Opens for attributes, times or deletion read no content, so no stream is
                    // made and nothing is downloaded.
                    if ((access & DataAccess) == 0)
                    {
                        // Cleanup and DeleteFile still work on such a handle, since they need only
                        // the path and not a stream.
                        return DokanResult.Success;
                    }
                    break;

                case FileMode.CreateNew:
                    if (pathExists)
                    {
                        return DokanResult.FileExists;
                    }
                    break;

                // Truncate needs an existing file; on a missing path it stops before any stream is
                // made.
                case FileMode.Truncate:
                    if (!pathExists)
                    {
                        return DokanResult.FileNotFound;
                    }
                    break;
            }

            // Anything thrown here reaches the catch before a stream exists, and a
            // GalsatecDenyOfficeOpenException becomes AccessDenied.
            ForceOfficeAssistManager.OpeningFile(fileName, info);

            // For example, ReadData | WriteData gives ReadWrite, and ReadData | ReadAttributes
            // gives Read.
            var streamAccess = (access & DataWriteAccess) == 0 ? System.IO.FileAccess.Read : System.IO.FileAccess.ReadWrite;
            // 4096 is the buffer size handed to the stream. The stream lives in info.Context until
            // Cleanup, CloseFile or MoveFile disposes it.
            info.Context = new GalsatecWidget.FileStream(fileName, cachePath, mode, streamAccess, share, 4096, options, info);
            // Called only after the stream opened, and given the chosen stream access rather than
            // Dokan's raw flags.
            OfficeLocalDocumentManager.OpeningFile(fileName, streamAccess);

            // Opening an existing file with a mode that could have created it tells Windows it
            // was already there.
            if (pathExists && (mode == FileMode.OpenOrCreate || mode == FileMode.Create))
            {
                return DokanResult.AlreadyExists;
            }
            return DokanResult.Success;
        }
        catch (Exception e)
        {
            return StatusForException("CreateFile", fileName, e);
        }
    }

    public void Cleanup(string fileName, IDokanFileInfo info)
    {
        try
        {
            (info.Context as GalsatecWidget.FileStream)?.Dispose();
            // With the context cleared, a later CloseFile or MoveFile finds nothing to dispose a
            // second time.
            info.Context = null;

            // Dokan sets DeletePending only after DeleteFile or DeleteDirectory returned Success
            // for this handle, so those checks decide whether anything is removed here.
            if (info.DeletePending)
            {
                var cachePath = CachePathForFileName(fileName, info);
                // The stream is already disposed at this point, so the cache file is not held open
                // while it is removed.
                if (info.IsDirectory)
                {
                    GalsatecWidget.Directory.Delete(fileName, cachePath);
                }
                else
                {
                    GalsatecWidget.File.Delete(fileName, cachePath, true);
                }
            }
        }
        catch (Exception e)
        {
            // Cleanup returns nothing, so the status is discarded and the failure is only logged.
            StatusForException("Cleanup", fileName, e);
        }
    }

    public void CloseFile(string fileName, IDokanFileInfo info)
    {
        try
        {
            (info.Context as GalsatecWidget.FileStream)?.Dispose();
            // After Cleanup the context is already null, and the dispose above does nothing.
            info.Context = null;
        }
        catch (Exception e)
        {
            StatusForException("CloseFile", fileName, e);
        }
    }

    #endregion

    #region Content

    public NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
    {
        // Assigned before the try so the out value is 0 on every failing return.
        bytesRead = 0;
        try
        {
            if (info.Context is GalsatecWidget.FileStream stream)
            {
                // The lock keeps setting Position and reading together, so two reads on one handle
                // at different offsets cannot move each other's position.
                lock (stream)
                {
                    bytesRead = ReadAt(stream, buffer, offset);
                }
            }
            else
            {
                // Memory-mapped reads come without the handle's context.
                using var pagingStream = new GalsatecWidget.FileStream(fileName, CachePathForFileName(fileName, info), FileMode.Open, System.IO.FileAccess.Read, info);
                // This temporary Read stream is seen by no other call, so it needs no lock, and it
                // is disposed when the branch ends.
                bytesRead = ReadAt(pagingStream, buffer, offset);
            }
            // A read at or past the end of the file returns Success with bytesRead 0.
            return DokanResult.Success;
        }
        catch (Exception e)
        {
            return StatusForException("ReadFile", fileName, e);
        }
    }

    /// <summary>
    /// Remote streams may return less than asked for, so reading goes on until the buffer is full
    /// or the file ends.
    /// </summary>
    static int ReadAt(GalsatecWidget.FileStream stream, byte[] buffer, long offset)
    {
        // Position is set on every call, so whatever position earlier calls left behind never
        // matters.
        stream.Position = offset;
        int total = 0;
        // For example, an 8192-byte buffer served 4096, then 3000, then 0 bytes returns 7096. A
        // short count therefore means the file ended.
        while (total < buffer.Length)
        {
            int read = stream.Read(buffer, total, buffer.Length - total);
            // Stopping on zero keeps a stream at end of file from looping forever.
            if (read <= 0)
            {
                break;
            }
            total += read;
        }
        return total;
    }

    public NtStatus WriteFile(string fileName, byte[] buffer, out int bytesWritten, long offset, IDokanFileInfo info)
    {
        bytesWritten = 0;
        try
        {
            if (info.Context is GalsatecWidget.FileStream stream)
            {
                lock (stream)
                {
                    // WriteToEndOfFile marks an append: the offset is ignored and the write starts
                    // after the last byte, so a length of 100 gives position 100.
                    stream.Position = info.WriteToEndOfFile ? stream.Length : offset;
                    stream.Write(buffer, 0, buffer.Length);
                }
            }
            else
            {
                // The same fallback as ReadFile, but opened ReadWrite because it must write, and
                // disposed when this branch ends.
                using var pagingStream = new GalsatecWidget.FileStream(fileName, CachePathForFileName(fileName, info), FileMode.Open, System.IO.FileAccess.ReadWrite, info);
                pagingStream.Position = info.WriteToEndOfFile ? pagingStream.Length : offset;
                pagingStream.Write(buffer, 0, buffer.Length);
            }
            // Set only after Write returned; if Write throws, bytesWritten stays 0.
            bytesWritten = buffer.Length;
            return DokanResult.Success;
        }
        catch (Exception e)
        {
            return StatusForException("WriteFile", fileName, e);
        }
    }

    public NtStatus FlushFileBuffers(string fileName, IDokanFileInfo info)
    {
        try
        {
            (info.Context as GalsatecWidget.FileStream)?.Flush();
            // A handle without a stream has nothing buffered, so it reports Success.
            return DokanResult.Success;
        }
        catch (Exception e)
        {
            return StatusForException("FlushFileBuffers", fileName, e);
        }
    }

    public NtStatus SetEndOfFile(string fileName, long length, IDokanFileInfo info)
    {
        try
        {
            // Unlike reads and writes there is no temporary stream here, so a handle opened
            // without data access gets InvalidHandle.
            if (info.Context is not GalsatecWidget.FileStream stream)
            {
                return DokanResult.InvalidHandle;
            }
            lock (stream)
            {
                // Held under the same lock as reads and writes, so a length change never lands
                // between a Position set and its Read or Write.
                stream.Length = length;
            }
            return DokanResult.Success;
        }
        catch (Exception e)
        {
            return StatusForException("SetEndOfFile", fileName, e);
        }
    }

    public NtStatus SetAllocationSize(string fileName, long length, IDokanFileInfo info)
    {
        try
        {
            if (info.Context is not GalsatecWidget.FileStream stream)
            {
                return DokanResult.InvalidHandle;
            }
            // Allocation only ever shortens a file here; growing it waits for the writes.
            lock (stream)
            {
                // For example, a 1000-byte file asked for 400 becomes 400 bytes, while one asked
                // for 5000 stays at 1000.
                if (length < stream.Length)
                {
                    stream.Length = length;
                }
            }
            return DokanResult.Success;
        }
        catch (Exception e)
        {
            return StatusForException("SetAllocationSize", fileName, e);
        }
    }

    public NtStatus LockFile(string fileName, long offset, long length, IDokanFileInfo info)
    {
        try
        {
            (info.Context as GalsatecWidget.FileStream)?.Lock(offset, length);
            return DokanResult.Success;
        }
        catch (Exception e)
        {
            return StatusForException("LockFile", fileName, e);
        }
    }

    public NtStatus UnlockFile(string fileName, long offset, long length, IDokanFileInfo info)
    {
        try
        {
            (info.Context as GalsatecWidget.FileStream)?.Unlock(offset, length);
            return DokanResult.Success;
        }
        catch (Exception e)
        {
            return StatusForException("UnlockFile", fileName, e);
        }
    }

    #endregion

    #region Information

    public NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, IDokanFileInfo info)
    {
        // default leaves fileInfo empty on every failing return.
        fileInfo = default;
        try
        {
            var cachePath = CachePathForFileName(fileName, info);
            // The directory check runs first, so a path that both checks accept is reported as a
            // directory.
            if (GalsatecWidget.Directory.Exists(fileName, cachePath))
            {
                fileInfo = GalsatecWidget.Directory.GetFileInfo(fileName, cachePath, info);
            }
            else if (GalsatecWidget.File.Exists(fileName, cachePath))
            {
                fileInfo = GalsatecWidget.File.GetFileInfo(fileName, cachePath, info);
            }
            else
            {
                return DokanResult.FileNotFound;
            }
            return DokanResult.Success;
        }
        catch (Exception e)
        {
            return StatusForException("GetFileInformation", fileName, e);
        }
    }

    public NtStatus FindFiles(string fileName, out IList<FileInformation> files, IDokanFileInfo info)
    {
        // A plain listing is the same as a search with the pattern "*".
        return FindFilesWithPattern(fileName, "*", out files, info);
    }

    public NtStatus FindFilesWithPattern(string fileName, string searchPattern, out IList<FileInformation> files, IDokanFileInfo info)
    {
        // The empty list is assigned first so files is never null, even when the widget call
        // throws.
        files = new List<FileInformation>();
        try
        {
            files = GalsatecWidget.Directory.FindFiles(fileName, CachePathForFileName(fileName, info), searchPattern, info);
            return DokanResult.Success;
        }
        catch (Exception e)
        {
            return StatusForException("FindFiles", fileName, e);
        }
    }

    public NtStatus FindStreams(string fileName, out IList<FileInformation> streams, IDokanFileInfo info)
    {
        streams = new List<FileInformation>();
        // Only the empty list and NotImplemented are returned, so no alternate data streams are
        // listed.
        return DokanResult.NotImplemented;
    }

    public NtStatus SetFileAttributes(string fileName, FileAttributes attributes, IDokanFileInfo info)
    {
        // The file attribute call is used whether the path is a file or a directory.
        GalsatecWidget.File.SetAttributes(fileName, CachePathForFileName(fileName, info), attributes);
        return DokanResult.Success;
    }

    public NtStatus SetFileTime(string fileName, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime, IDokanFileInfo info)
    {
        try
        {
            // Each time is set only when Dokan supplies it; a null value leaves that time as it
            // was.
            var cachePath = CachePathForFileName(fileName, info);
            if (creationTime.HasValue)
            {
                GalsatecWidget.File.SetCreationTime(fileName, cachePath, creationTime.Value);
            }
            if (lastAccessTime.HasValue)
            {
                GalsatecWidget.File.SetLastAccessTime(fileName, cachePath, lastAccessTime.Value);
            }
            if (lastWriteTime.HasValue)
            {
                GalsatecWidget.File.SetLastWriteTime(fileName, cachePath, lastWriteTime.Value);
            }
            return DokanResult.Success;
        }
        catch (Exception e)
        {
            return StatusForException("SetFileTime", fileName, e);
        }
    }

    public NtStatus GetFileSecurity(string fileName, out FileSystemSecurity security, AccessControlSections sections, IDokanFileInfo info)
    {
        // Every file shares one security object and every directory shares another, whatever
        // sections are asked for; fileName is not read.
        security = info.IsDirectory ? GalsatecWidget.Directory.Security : GalsatecWidget.File.Security;
        return DokanResult.Success;
    }

    public NtStatus SetFileSecurity(string fileName, FileSystemSecurity security, AccessControlSections sections, IDokanFileInfo info)
    {
        // Security changes are refused, so the objects returned by GetFileSecurity are not altered
        // from here.
        return DokanResult.NotImplemented;
    }

    #endregion

    #region Delete and move

    public NtStatus DeleteFile(string fileName, IDokanFileInfo info)
    {
        try
        {
            var cachePath = CachePathForFileName(fileName, info);
            // A directory gets AccessDenied, matching CreateFile's refusal to delete a directory
            // opened as a file.
            if (GalsatecWidget.Directory.Exists(fileName, cachePath))
            {
                return DokanResult.AccessDenied;
            }
            // Success lets Dokan set DeletePending for Cleanup, while FileNotFound stops the
            // delete there.
            return GalsatecWidget.File.Exists(fileName, cachePath) ? DokanResult.Success : DokanResult.FileNotFound;
        }
        catch (Exception e)
        {
            return StatusForException("DeleteFile", fileName, e);
        }
    }

    public NtStatus DeleteDirectory(string fileName, IDokanFileInfo info)
    {
        try
        {
            // Only a directory the widget reports empty answers Success, so Cleanup's
            // Directory.Delete is reached only for empty directories.
            return GalsatecWidget.Directory.IsEmpty(fileName, CachePathForFileName(fileName, info), info) ? DokanResult.Success : DokanResult.DirectoryNotEmpty;
        }
        catch (Exception e)
        {
            return StatusForException("DeleteDirectory", fileName, e);
        }
    }

    public NtStatus MoveFile(string oldName, string newName, bool replace, IDokanFileInfo info)
    {
        try
        {
            var oldCachePath = CachePathForFileName(oldName, info);
            var newCachePath = CachePathForFileName(newName, info);

            // The handle is closed first: the cache file cannot move while it is open, and closing
            // queues any changes under the old name before the move carries them over.
            (info.Context as GalsatecWidget.FileStream)?.Dispose();
            info.Context = null;

            // The target is checked by the source's kind: a file move looks only for a file at the
            // new name, and a directory move looks only for a directory.
            var newExists = info.IsDirectory ? GalsatecWidget.Directory.Exists(newName, newCachePath) : GalsatecWidget.File.Exists(newName, newCachePath);
            if (newExists)
            {
                // Only a file may replace an existing target; a directory move, or a file move
                // without replace, gets FileExists.
                if (!replace || info.IsDirectory)
                {
                    return DokanResult.FileExists;
                }
                // The existing target is removed first, so the move does not run into it.
                GalsatecWidget.File.Delete(newName, newCachePath, true);
            }

            if (info.IsDirectory)
            {
                GalsatecWidget.Directory.Move(oldName, oldCachePath, newName, newCachePath);
            }
            else
            {
                GalsatecWidget.File.Move(oldName, oldCachePath, newName, newCachePath);
            }
            return DokanResult.Success;
        }
        catch (Exception e)
        {
            // Failures are logged under the old name.
            return StatusForException("MoveFile", oldName, e);
        }
    }

    #endregion

    #region Volume

    /// <summary>
    /// The drive reports the space of the volume that holds the cache, since that is where its
    /// files are kept.
    /// </summary>
    public NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalNumberOfBytes, out long totalNumberOfFreeBytes, IDokanFileInfo info)
    {
        // For example, a cache directory of D:\cache gives the root D:\ and the sizes of that
        // drive. GetFullPath first makes a relative setting absolute.
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(SystemSettings.Cache.Directory)));
        freeBytesAvailable = drive.AvailableFreeSpace;
        totalNumberOfBytes = drive.TotalSize;
        totalNumberOfFreeBytes = drive.TotalFreeSpace;
        return DokanResult.Success;
    }

    public NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features, out string fileSystemName, out uint maximumComponentLength, IDokanFileInfo info)
    {
        volumeLabel = Configuration.VolumeLabel;
        // Only case-preserved and Unicode names are claimed, with no flags for persistent ACLs or
        // named streams, matching SetFileSecurity and FindStreams.
        features = FileSystemFeatures.CasePreservedNames | FileSystemFeatures.UnicodeOnDisk;
        // The drive reports the name NTFS, and 255 as the longest single name part.
        fileSystemName = "NTFS";
        maximumComponentLength = 255;
        return DokanResult.Success;
    }

    public NtStatus Mounted(string mountPoint, IDokanFileInfo info)
    {
        // This only logs; nothing is set up when the drive mounts.
        Logger.i($"FileSystem: Mounted on '{mountPoint}'");
        return DokanResult.Success;
    }

    public NtStatus Unmounted(IDokanFileInfo info)
    {
        Logger.i("FileSystem: Unmounted");
        return DokanResult.Success;
    }

    #endregion
}
