using System;

namespace Galsatec.Interfaces
{
    /// <summary>
    /// Receives import events in two phases. ImportPrepareStarting, ImportPrepareProgress and
    /// ImportPrepareFinished report while files are gathered. ImportItemsStarting,
    /// ImportItemsProgress, ImportItemsRemaining and ImportItemsFailed follow while items are
    /// uploaded, and ImportItemsFinished closes with success, fail and skipped counts. Byte totals
    /// are ulong and item counts are int, so byte figures should not be narrowed into item-count
    /// fields.
    /// </summary>
    interface GalsatecImportInterface
    {
        /// <summary>
        /// Called when the manager beginning its setup for the import process
        /// </summary>
        /// <param name="destination">The destination share</param>
        void ImportPrepareStarting(string destination);
        /// <summary>
        /// Called when the manager has gathered a certain amount of files for the import process
        /// </summary>
        /// <param name="itemCount">The total number of files being imported</param>
        void ImportPrepareProgress(int itemCount);
        /// <summary>
        /// Called when the manager has gathered the total amount of files for the import process
        /// </summary>
        /// <param name="itemCount">The total number of files being imported</param>
        void ImportPrepareFinished(int itemCount);
        /// <summary>
        /// Called when the import process is about to begin executing
        /// </summary>
        /// <param name="destination">The upload destination</param>
        /// <param name="itemCount">The total number of items that will be uploaded</param>
        /// <param name="byteCount">The total byte count of all files that will be uploaded</param>
        void ImportItemsStarting(string destination, int itemCount, ulong byteCount);
        /// <summary>
        /// Called when bytes have been transferred
        /// </summary>
        /// <param name="bytesProcessed">The total number of bytes processed</param>
        /// <param name="bytesTotal">The total number of bytes to be processed</param>
        void ImportItemsProgress(ulong bytesProcessed, ulong bytesTotal);
        /// <summary>
        /// Called when a new file is being processed
        /// </summary>
        /// <param name="itemRemainingCount">The total number of remaining items that need to be processed</param>
        void ImportItemsRemaining(int itemRemainingCount);
        /// <summary>
        /// Called when an upload has failed
        /// </summary>
        /// <param name="importPath">The path to the file which failed</param>
        /// <param name="ex">A description of the failure</param>
        void ImportItemsFailed(string importPath, Exception ex);
        /// <summary>
        /// Called when all items have been uploaded
        /// </summary>
        /// <param name="successCount">The number of files processed successfully</param>
        /// <param name="failCount">The number of items that failed to upload</param>
        /// <param name="skippedCount">The number of items skipped during the import process</param>
        void ImportItemsFinished(int successCount, int failCount, int skippedCount);
    }
}
