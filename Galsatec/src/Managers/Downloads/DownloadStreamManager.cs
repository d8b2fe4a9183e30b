/*
 * Serves reads of a remote file through a seekable, read-only stream made of fixed-size blocks.
 * GetStream starts a background download into the cache path unless one is already running, and
 * then returns a DownloadStream. Each Read splits its range into blocks. Block looks a block up in
 * the memory cache, or else fills it from the complete cache file or from the server, and then
 * adds it to that cache. The memory cache is a least-recently-used list with a key dictionary,
 * shared by all streams under one lock. Hits, misses, retries and errors go to
 * DownloadStreamingStats.
 */
using DokanNet;
using Galsatec.Logging;
using Galsatec.Models;
using Galsatec.Net.Client;
using Galsatec.Settings;
using Galsatec.Utils;
using System.IO;

namespace Galsatec.Managers.Downloads;

/// <summary>
/// Remote streams for files on seekable shares. Opening one also starts the full download of the
/// file into the cache, so later opens use the local copy. Reads go by blocks: from memory (a
/// cache shared by all streams, up to BlockCache.MaxCacheSize), from the cache file once the
/// download has finished, or else from the server.
/// </summary>
internal class DownloadStreamManager
{
    /// <summary>
    /// With 1 MiB blocks, position 3,500,000 lies in block 3 (3,500,000 / 1,048,576) at offset
    /// 3,500,000 − 3,145,728 = 354,272.
    /// </summary>
    private const int BlockSize = 1024 * 1024;

    /// <summary>
    /// One lock guards both collections, which must stay in step: each list node has exactly one
    /// dictionary entry under its key.
    /// </summary>
    private static readonly object LockObject = new();
    /// <summary>
    /// The head holds the most recently read block, and the tail holds the next one to evict.
    /// </summary>
    private static readonly LinkedList<(string Key, byte[] Data)> MemoryBlocks = new();
    private static readonly Dictionary<string, LinkedListNode<(string Key, byte[] Data)>> MemoryBlocksByKey = new();

    public static Stream GetStream(GalsatecShare share, string serverPath, string fileName, string cachePath, FileItem file, IDokanFileInfo? dokanInfo)
    {
        // Called without awaiting: the download registers itself before its first wait, so it
        // already counts as in progress when the stream is returned.
        if (!DownloadManager.IsDownloadInProgress(cachePath))
        {
            // The returned task is dropped, so a failure of the download is not seen here. The
            // stream can still read from the server.
            _ = DownloadManager.DownloadFile(fileName, cachePath, share, serverPath, dokanInfo?.ProcessId);
        }
        // A stream is returned whether the download began now or was already running.
        return new DownloadStream(share, serverPath, cachePath, file, dokanInfo?.ProcessId);
    }

    private static byte[]? BlockFromMemory(string key)
    {
        lock (LockObject)
        {
            if (!MemoryBlocksByKey.TryGetValue(key, out var node))
            {
                return null;
            }
            // Moving the node to the head marks it most recently used, which keeps it furthest
            // from eviction.
            MemoryBlocks.Remove(node);
            MemoryBlocks.AddFirst(node);
            DownloadStreamingStats.MemoryBlocks.Hits++;
            // The same array goes to every reader. Read only copies out of it.
            return node.Value.Data;
        }
    }

    /// <summary>
    /// The least recently read blocks make room for new ones.
    /// </summary>
    private static void AddBlockToMemory(string key, byte[] data)
    {
        lock (LockObject)
        {
            // If another stream cached this block first, its copy is kept, and the byte count is
            // not changed.
            if (MemoryBlocksByKey.ContainsKey(key))
            {
                return;
            }
            MemoryBlocksByKey[key] = MemoryBlocks.AddFirst((key, data));
            // The running total lives in the stats field, which only this method sets. With a 3
            // MiB limit, 3 MiB cached and a 1 MiB block added, the total is 4 MiB, so tail blocks
            // are evicted until it is 3 MiB or less.
            long cached = DownloadStreamingStats.MemoryBlocks.CurrentBytesCached + data.Length;
            // The new block sits at the head and goes last. If a single block is larger than the
            // limit, it is evicted too, and the loop ends on an empty list.
            while (cached > SystemSettings.DownloadStream.BlockCache.MaxCacheSize && MemoryBlocks.Last != null)
            {
                var oldest = MemoryBlocks.Last;
                MemoryBlocks.RemoveLast();
                MemoryBlocksByKey.Remove(oldest.Value.Key);
                cached -= oldest.Value.Data.Length;
                // Each eviction counts as a potential miss, since that block may be asked for
                // again.
                DownloadStreamingStats.MemoryBlocks.PotentialMisses++;
            }
            DownloadStreamingStats.MemoryBlocks.CurrentBytesCached = cached;
        }
    }

    private class DownloadStream : Stream
    {
        /// <summary>
        /// Path on the server that each block read is sent to, fixed when the stream is built.
        /// </summary>
        private readonly string serverUri;
        private readonly bool directDownload;
        private readonly string cachePath;
        private readonly string keyPrefix;
        private readonly long length;
        private readonly int? processId;
        /// <summary>
        /// Stays true until the first successful server read, and is passed to the stats so the
        /// first block can be counted apart.
        /// </summary>
        private bool firstServerBlock = true;

        public DownloadStream(GalsatecShare share, string serverPath, string cachePath, FileItem file, int? processId)
        {
            // Offline files are addressed by their path alone, as GalsatecClient.GetReadStreamForFilePath does.
            serverUri = (file is GalsatecFile { IsOfflineFile: true } ? "/offline/files" : $"/files/{share.ShareId}") + (serverPath.StartsWith(SystemSettings.FileSystem.RemotePathSeparator) ? "" : SystemSettings.FileSystem.RemotePathSeparatorString) + serverPath;
            directDownload = share.DirectDownloads;
            this.cachePath = cachePath;
            // Blocks are kept per version of the file, so a file changed on the server is not
            // served from the old one's blocks.
            keyPrefix = $"{cachePath}|{file.ItemDate().Ticks}|{file.ItemLength}|";
            length = file.ItemLength;
            this.processId = processId;
        }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length => length;
        /// <summary>
        /// Position is not checked when it is set. Any read at or past Length returns 0.
        /// </summary>
        public override long Position { get; set; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (Position >= length)
            {
                return 0;
            }
            // The request is clamped to the bytes left. With length 10, position 8 and count 5, at
            // most 2 bytes are read.
            count = (int)Math.Min(count, length - Position);
            int total = 0;
            // A read that crosses a block boundary loops, taking the rest of one block and then
            // the start of the next.
            while (total < count)
            {
                long blockIndex = Position / BlockSize;
                byte[] block = Block(blockIndex);
                int blockOffset = (int)(Position - blockIndex * BlockSize);
                int copy = Math.Min(count - total, block.Length - blockOffset);
                // A block shorter than expected, for example after a short server read, ends the
                // read early. Only the bytes copied so far are returned.
                if (copy <= 0)
                {
                    break;
                }
                Buffer.BlockCopy(block, blockOffset, buffer, offset + total, copy);
                total += copy;
                Position += copy;
            }
            return total;
        }

        private byte[] Block(long blockIndex)
        {
            // The key is the prefix plus the block number, for example
            // "<cachePath>|<ticks>|<length>|3" for block 3.
            string key = keyPrefix + blockIndex;
            var block = BlockFromMemory(key);
            if (block != null)
            {
                return block;
            }

            long location = blockIndex * BlockSize;
            // Only the last block can be short. For a 2.5 MiB file, block 2 starts at 2 MiB and
            // holds 0.5 MiB.
            int blockLength = (int)Math.Min(BlockSize, length - location);
            block = new byte[blockLength];

            // While the download runs, blocks come from the server, even if those bytes are
            // already on disk.
            if (IsCachedInFull())
            {
                // Sharing ReadWrite and Delete keeps this open from blocking other handles that
                // write or delete the cache file.
                using var disk = new System.IO.FileStream(cachePath, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                disk.Position = location;
                // ReadExactly throws EndOfStreamException if the file holds fewer bytes than asked
                // for.
                disk.ReadExactly(block, 0, blockLength);
                DownloadStreamingStats.DiskBlocks.Hits++;
            }
            else
            {
                int read = ReadFromServer(block, location, blockLength);
                if (read < blockLength)
                {
                    // The array is cut to the bytes received, and the shortened block is cached in
                    // memory as it is.
                    Array.Resize(ref block, read);
                }
            }

            // Blocks from disk and from the server both enter the memory cache, so a repeat read
            // skips I/O.
            AddBlockToMemory(key, block);
            return block;
        }

        /// <summary>
        /// A failed read is tried once more before it fails the caller's read.
        /// </summary>
        private int ReadFromServer(byte[] block, long location, int blockLength)
        {
            // Attempt 0 is the first try, and a second failure ends the loop with the exception.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // Stream.Read is synchronous, so the async call runs on a pool thread, and
                    // this thread blocks until it finishes.
                    int read = Task.Run(() => GalsatecClient.ReadBlock(serverUri, directDownload, block, location, blockLength, length)).GetAwaiter().GetResult();
                    // Statistics are updated only for successful reads. The flag is cleared after
                    // the first one.
                    DownloadStreamingStats.ServerBlocks.Update(read, firstServerBlock, processId);
                    firstServerBlock = false;
                    return read;
                }
                catch (Exception e)
                {
                    DownloadStreamingStats.ServerBlocks.Errors++;
                    if (attempt > 0)
                    {
                        throw new IOException($"DownloadStream: Failed to read {blockLength} bytes at {location}", e);
                    }
                    Logger.w($"DownloadStream: Retrying read at {location}. Reason: {e.Message}");
                    DownloadStreamingStats.ServerBlocks.Retries++;
                }
            }
        }

        private bool IsCachedInFull()
        {
            // All three must hold: no download running, the cache file online, and its size equal
            // to the file's. A partial file is never read.
            return !DownloadManager.IsDownloadInProgress(cachePath)
                && FileSystemUtils.IsCacheFileOnline(cachePath)
                && new FileInfo(cachePath).Length == length;
        }

        /// <summary>
        /// Nothing is buffered for writing, so there is nothing to flush.
        /// </summary>
        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // From End, offset −10 on a 100-byte file gives 90. Any origin other than Current or
            // End counts from the start.
            Position = origin switch
            {
                SeekOrigin.Current => Position + offset,
                SeekOrigin.End => length + offset,
                _ => offset
            };
            return Position;
        }

        /// <summary>
        /// The length comes from the file item and cannot change.
        /// </summary>
        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
