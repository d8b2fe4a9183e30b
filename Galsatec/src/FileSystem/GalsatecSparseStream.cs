/*
 * Serves reads of a remote file from a local cache file of the same length, downloading only the 1
 * MiB blocks a read touches that are not yet on disk. Read clamps the request to the file length
 * and calls WriteMissingBlocks, which fetches each missing block synchronously, writes and flushes
 * it into place, and records it through AddWrittenRange. Only then does Read copy the bytes out of
 * the cache file. writtenRanges is loaded once in the constructor and then kept in step with the
 * database, which keeps its own copy under cachePath. Position is held apart from the cache file's
 * own position, so every use of cacheStream seeks first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DokanNet;
using Galsatec.Database;
using Galsatec.Logging;
using Galsatec.Managers.Downloads;
using Galsatec.Models;
using Galsatec.Net.Client;
using Galsatec.Settings;
using Galsatec.Utils;

namespace Galsatec.FileSystem
{
    /// <summary>
    /// Reads a large file through a sparse cache file of its full size: each block is fetched from
    /// the server the first time it is read and written into place, and the written ranges are
    /// kept in the database under the cache path, so later reads and later opens come from disk.
    /// </summary>
    class GalsatecSparseStream : Stream
    {
        /// <summary>
        /// Unit of download and of cache bookkeeping; every fetch starts at a multiple of this
        /// size.
        /// </summary>
        private const int BlockSize = 1024 * 1024;

        private readonly string fileName;
        private readonly string cachePath;
        private readonly string serverUri;
        private readonly bool directDownload;
        private readonly long length;
        private readonly int? processId;
        private readonly System.IO.FileStream cacheStream;
        /// <summary>
        /// In-memory copy of the database ranges for cachePath, so the per-block check in
        /// WriteMissingBlocks makes no database call.
        /// </summary>
        private readonly List<DBSparseFileRange> writtenRanges;
        /// <summary>
        /// Cleared after the first server fetch, so only one block per open is reported to the
        /// stats as the first.
        /// </summary>
        private bool firstServerBlock = true;

        public GalsatecSparseStream(GalsatecShare share, string serverPath, string fileName, string cachePath, FileItem file, IDokanFileInfo dokanInfo)
        {
            this.fileName = fileName;
            this.cachePath = cachePath;
            // Offline files are addressed by their path alone, as GalsatecClient.GetReadStreamForFilePath does.
            serverUri = (file is GalsatecFile { IsOfflineFile: true } ? "/offline/files" : $"/files/{share.ShareId}") + (serverPath.StartsWith(SystemSettings.FileSystem.RemotePathSeparator) ? "" : SystemSettings.FileSystem.RemotePathSeparatorString) + serverPath;
            directDownload = share.DirectDownloads;
            length = file.ItemLength;
            processId = dokanInfo?.ProcessId;

            // Opening with ReadWrite sharing lets other handles, including other instances of this
            // stream, use the same cache file.
            cacheStream = new System.IO.FileStream(cachePath, FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            // A new file, or one whose size changed on the server, starts again with nothing written.
            if (cacheStream.Length != length)
            {
                GalsatecDatabase.SparseFiles.DeleteRangesForFileName(cachePath);
                // Truncating to zero drops any stale bytes before the file is grown back to the
                // new length.
                cacheStream.SetLength(0);
                SparseStreamUtils.MarkAsSparse(cacheStream.SafeFileHandle);
                cacheStream.SetLength(length);
            }
            writtenRanges = GalsatecDatabase.SparseFiles.GetWrittenRangesForFileName(cachePath);
            Logger.fs($"SparseFile: Open '{Path.GetFileName(fileName)}' ({GalsatecDatabase.SparseFiles.GetSizeWrittenToDiskForFileName(cachePath)} of {length} bytes on disk)");
        }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length => length;
        public override long Position { get; set; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (Position >= length)
            {
                return 0;
            }
            // Example: length 10, Position 8, count 5 gives count 2, so no block past the end is
            // fetched.
            count = (int)Math.Min(count, length - Position);
            WriteMissingBlocks(Position, count);

            // WriteMissingBlocks moved cacheStream, so it is repositioned to this stream's
            // Position before copying.
            cacheStream.Position = Position;
            int total = 0;
            while (total < count)
            {
                int read = cacheStream.Read(buffer, offset + total, count - total);
                if (read <= 0)
                {
                    break;
                }
                total += read;
            }
            Position += total;
            return total;
        }

        public void Lock(long offset, long length) => cacheStream.Lock(offset, length);

        public void Unlock(long offset, long length) => cacheStream.Unlock(offset, length);

        public override void Flush() => cacheStream.Flush();

        public override long Seek(long offset, SeekOrigin origin)
        {
            // No range check: a Position at or past length makes the next Read return 0.
            Position = origin switch
            {
                SeekOrigin.Current => Position + offset,
                SeekOrigin.End => length + offset,
                _ => offset
            };
            return Position;
        }

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                cacheStream.Dispose();
            }
            base.Dispose(disposing);
        }

        private void WriteMissingBlocks(long start, int count)
        {
            long end = start + count;
            // Rounds start down to a block boundary. Example: start 1,048,000 with count 1,000
            // ends at 1,049,000, so the blocks at 0 and 1,048,576 are both checked.
            for (long blockStart = start / BlockSize * BlockSize; blockStart < end; blockStart += BlockSize)
            {
                // The final block is shorter. Example: length 2,500,000 and blockStart 2,097,152
                // give 402,848.
                int blockLength = (int)Math.Min(BlockSize, length - blockStart);
                if (writtenRanges.Exists(range => range.DoesIncludeWriteLocation(blockStart, blockLength)))
                {
                    DownloadSparseFileStats.DiskBlocks.Hits++;
                    continue;
                }

                byte[] block = new byte[blockLength];
                long location = blockStart;
                // Blocks the calling thread until the server read completes, because Stream.Read
                // is synchronous.
                int read = Task.Run(() => GalsatecClient.ReadBlock(serverUri, directDownload, block, location, blockLength, length)).GetAwaiter().GetResult();
                if (read <= 0)
                {
                    throw new IOException($"Nothing read from the server at {location} for '{fileName}'");
                }
                cacheStream.Position = location;
                // Only the bytes actually returned are written and recorded, so a short read
                // leaves the rest of the block unrecorded.
                cacheStream.Write(block, 0, read);
                // Flushing before the range is recorded keeps a stored range from covering bytes
                // that have not yet reached the file.
                cacheStream.Flush();
                AddWrittenRange(location, read);
                DownloadSparseFileStats.ServerBlocks.Update(read, firstServerBlock, processId);
                firstServerBlock = false;
            }
        }

        /// <summary>
        /// A block that touches a stored range extends it; any other block is stored as a range
        /// of its own.
        /// </summary>
        private void AddWrittenRange(long location, int count)
        {
            // The first range that accepts the block is extended. If the block bridges two stored
            // ranges, they remain separate entries.
            for (int i = 0; i < writtenRanges.Count; i++)
            {
                var extended = writtenRanges[i].RangeByExtendingWithWriteLocation(location, count);
                if (extended != null)
                {
                    // The database row is updated by its old range value before the list entry is
                    // replaced.
                    GalsatecDatabase.SparseFiles.UpdateWrittenRangeForFileName(cachePath, writtenRanges[i], extended);
                    writtenRanges[i] = extended;
                    return;
                }
            }
            var range = new DBSparseFileRange(location, count);
            GalsatecDatabase.SparseFiles.AddWrittenRangeForFileName(cachePath, range);
            writtenRanges.Add(range);
        }
    }
}
