using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Galsatec.Logging;
using Galsatec.Managers.Cache;
using Galsatec.Managers.FileSystem;
using Galsatec.Settings;
using Galsatec.Utils;
using Galsatec.Models;
using DokanNet;
using Galsatec.Database;
using Galsatec.Managers.VersionControl;
using FileAccess = System.IO.FileAccess;

namespace Galsatec.Managers.Office
{
    /// <summary>
    /// Manager for checkout services for local office documents through Drive.FS.
    /// 
    /// This manager is based on the observation that when office document is opened it is accessed by number of processes.
    /// 
    /// -- MICROSOFT OFFICE DOCUMENTS
    /// 
    /// When a Microsoft Office document is opened it is accessed by two processes and done when several files handled:
    /// 1. By the office application.
    /// 2. By the `WINWORD.EXE`.
    /// 
    ///    WINWORD creates and holds a document lock owner file (`~$<filename>``) file
    ///    that prevents generic editing across different Office applications.
    /// 
    /// We wait for all file accesses to be closed and then tag the entry in recentlyOpenedDocuments to the
    /// lock owner file.   This avoid checking in the file on the last close and before the lock owner file 
    /// is deleted.
    /// 
    /// Checkin / Checkout steps: Open (Check Out) -&gt; Edit -&gt; Save -&gt; Save -&gt; Close=&gt;Delete (Check In)
    /// </summary>
    internal class OfficeLocalDocumentManager
    {
        // -=-( DATA )-=-
        private static readonly Dictionary<string, OfficeDoc> recentlyOpenedOfficeDocs = new Dictionary<string, OfficeDoc>();
        private static readonly object docsLock = new object();

        // -=-( STATIC METHODS )-=-
        public static bool IsBeingEdited(string filePath)
        {
            // Keys are lower-cased so paths that differ only by case map to the same entry; every
            // lookup, add and remove must use ToLower the same way.
            string lowerPath = filePath.ToLower();
            OfficeDoc? entry;
            lock (docsLock) recentlyOpenedOfficeDocs.TryGetValue(lowerPath, out entry);
            if (entry != null)
            {
                // A known owner path means the lock file was seen for this document, so it counts
                // as still being edited without touching the cache.
                if (entry.HasOwnerPath)
                {
                    return true;
                }
                // See if the actual Owner file exists and is checked-out by us.   This
                // might happen after a crash or an upload that failed before the checkIn.
                if (FileSystemCache.GetFile(filePath, null) is GalsatecFile file)
                {
                    // A checkout held by someone else, or no checkout record at all, reports not
                    // being edited.
                    return file.Checkout?.IsCheckedOutByCurrentUser ?? false;
                }
            }
            return false;
        }

        public static void DeletedFile(string filePath)
        {
            if (Configuration.AutoCheckoutOfficeFiles == false) return;
            if (!OfficeUtils.IsOfficeDocument(filePath)) return;

            // Deleting the document itself only drops tracking; check-in is driven by deletion of
            // the lock owner file, which Office removes on close.
            if (!OfficeUtils.IsOwnerFile(filePath))
            {
                RemoveEntryWithDocumentPath(filePath);
                return;
            }
            // This also records the deleted owner path on the matched entry.
            OfficeDoc? entry = FindEntryWithOwnerPath(filePath);
            if (entry == null)
            {
                Logger.d1("OfficeDocManager: DeletedFile - No document for owner file: " + filePath);
                return;
            }
            CheckIn(entry);
        }

        public static void UploadedFile(string documentPath)
        {
            if (Configuration.AutoCheckoutOfficeFiles == false) return;
            if (!OfficeUtils.IsOfficeDocument(documentPath)) return;
            if (OfficeUtils.IsOwnerFile(documentPath)) return;

            // We don't want to wait for the lock owner to be deleted after the file is
            // uploaded.   If the lock owner file exists and is waiting to be uploaded then
            // we don't check in the file yet and wait for the lock owner to be uploaded.
            string lowerPath = documentPath.ToLower();
            // Documents never seen opening are not tracked, so an upload alone never triggers a
            // check-in.
            OfficeDoc? doc;
            lock (docsLock) recentlyOpenedOfficeDocs.TryGetValue(lowerPath, out doc);
            if (doc == null)
            {
                return;
            }

            string? ownerPath = doc.OwnerPath;
            // While the lock owner file is still queued for upload, check-in waits; that upload
            // later arrives here through its document or through DeletedFile.
            if (ownerPath != null && GalsatecDatabase.Uploads.ContainsFileName(ownerPath))
            {
                return;
            }
            CheckIn(doc);
        }

        // We can detect a document being opened before lock owner file
        // if the file is not opened for overwrites.
        // Check it out to the user in the background for write accesses in the hope
        // the associate lock file is created, to determine if the process is actually
        // opening the document.   Not all office applications create the lock file. 
        // Not all programs using office documents use the lock file.

        public static void OpeningFile(string documentPath, FileAccess fileAccess)
        {
            if (Configuration.AutoCheckoutOfficeFiles == false) return;
            if (documentPath == null) return;
            if (!OfficeUtils.IsOfficeDocument(documentPath)) return;

            // If this is a reference to and owner file then use it
            string fileName = Path.GetFileName(documentPath);
            // Opening the lock owner file is the signal that an editor really has the document;
            // read-only opens of it are ignored.
            if (fileName.StartsWith(SystemSettings.Documents.Office.OwnerFilePrefix))
            {
                if (!fileAccess.HasFlag(FileAccess.Write)) return;
                // Fire-and-forget so the file system callback is never blocked by the network
                // checkout.
                _ = CheckoutDocumentWithOwnerPath(documentPath); ;
                return;
            }

            // If we are the first to reference it then add it to the list
            string lowerPath = documentPath.ToLower();
            OfficeDoc? entry;
            lock (docsLock)
            {
                if (recentlyOpenedOfficeDocs.TryGetValue(lowerPath, out entry) == false)
                {
                    entry = new OfficeDoc(documentPath);
                    // The first open of a document creates its entry; later opens reuse it until
                    // check-in or deletion removes it.
                    recentlyOpenedOfficeDocs.Add(documentPath.ToLower(), entry);
                }
            }

            // Already has an owner path so don't do anything
            if (entry.HasOwnerPath) return;

            // See if there is an owner file on Drive.FS
            string? ownerPath = FindOwnerFileInFilesystemForDocument(documentPath);
            if (ownerPath != null)
            {
                // For compatibility with other plugins we use the real path
                entry.OwnerPath = ownerPath;
                // Word documents are not checked out here even when the owner file already exists;
                // they wait for the owner file to be opened for writing.
                if (!OfficeUtils.IsWordDocument(documentPath))
                {
                    _ = CheckoutDocumentWithOwnerPath(ownerPath);
                }
            }
            // No Owner file yet.  The owner file will be created soon after the document is opened.
        }

        // -=-( PRIVATE METHODS )-=-
        private static void CheckIn(OfficeDoc entry)
        {
            string? documentPath = entry.DocumentPath;
            if (documentPath == null)
            {
                Logger.w($"OfficeDocManager[CHECKIN] Not checking-in document (no document path). {entry}");
                return;
            }
            // Checking in while the document is still queued for upload would release it before
            // its changes reach the server, so this waits for UploadedFile.
            if (GalsatecDatabase.Uploads.ContainsFileName(documentPath))
            {
                // If the document itself is waiting to be uploaded then don't check it in.
                Logger.d1("OfficeDocManager: CheckIn - Not checking-in document waiting upload: " + entry.DocumentPath);
                return;
            }

            // If we have an owner file and it still exists then the
            // document is still actively being used.
            string? ownerPath = entry.OwnerPath;
            // The owner file still existing means the application has not closed the document yet;
            // the entry is kept so a later delete or upload retries.
            if (ownerPath != null && FileSystemCache.GetFile(ownerPath, null) is GalsatecFile)
            {
                return;
            }
            if (FileSystemCache.GetFile(documentPath, null) is not GalsatecFile file) return;
            if (!AreCheckoutsEnabledOnShareForFile(file)) return;   // Checkout not enabled for file share

            if (!(file.Checkout?.IsCheckedOutByCurrentUser ?? false))
            {
                // File lock owner was not checked-out in the first place by us.   Forget
                // about this document.
                Logger.d1("OfficeDocManager: CheckIn - File is not checked-out: " + documentPath);
                // Dropping the entry here stops later deletes or uploads from trying to check in a
                // file this user never held.
                lock (docsLock) recentlyOpenedOfficeDocs.Remove(documentPath.ToLower());
                return;
            }
            string fullPath = DriveUtils.DrivePathForPath(documentPath)!;
            // The entry is removed only after a finished check-in; on failure it stays so a later
            // delete or upload can retry.
            VersionControlManager.CheckInFile(fullPath, false, item =>
             {
                 if (item == null || item.IsFinished == false)
                 {
                     Logger.w("OfficeDocManager: Failed to check in: " + fullPath);
                     return;
                 }
                 Logger.i("OfficeDocManager: Checked In: " + fullPath);
                 lock (docsLock) recentlyOpenedOfficeDocs.Remove(documentPath.ToLower());
             });
        }

        private static async Task CheckoutDocumentWithOwnerPath(string ownerPath)
        {
            // Only documents already seen opening are checked out; an owner file with no tracked
            // document is ignored.
            OfficeDoc? entry = FindEntryWithOwnerPath(ownerPath);
            if (entry == null) return;

            string? documentPath = entry.DocumentPath;
            if (documentPath == null) return;
            if (FileSystemCache.GetFile(documentPath, null) is not GalsatecFile file) return;
            if (!AreCheckoutsEnabledOnShareForFile(file)) return;   // Checkout not enabled for file share
            // Skipping files already checked out by this user keeps repeated owner-file opens from
            // issuing duplicate checkouts.
            if (file.Checkout?.IsCheckedOutByCurrentUser ?? false) return;   // Already checkout out

            await VersionControlManager.CheckoutFile(DriveUtils.DrivePathForPath(documentPath), false, item =>
                {
                    if (item == null || item.State == ProgressState.Failed)
                    {
                        Logger.w("OfficeDocManager: Failed to check out: " + documentPath);
                        return;
                    }
                    Logger.i("OfficeDocManager: checked out: " + documentPath);
                });
        }

        private static List<string> BuildOwnerFilesForDocumentPath(string filePath)
        {
            try
            {
                string dirName = Path.GetDirectoryName(filePath) ?? throw new Exception("Null directory");
                string fileName = Path.GetFileName(filePath) ?? throw new Exception("Null fileName");
                // Candidates follow Office's lock file naming: the full name, then the name with
                // its first one or two characters dropped, which Office uses for longer names. For
                // "Report.docx": "~$Report.docx", "~$eport.docx", "~$port.docx".
                List<string> ownerFiles = new()
                {
                     Path.Combine(dirName, "~$" + fileName)
                };
                if (fileName.Length > 1) ownerFiles.Add(Path.Combine(dirName, "~$" + fileName[1..]));
                if (fileName.Length > 2) ownerFiles.Add(Path.Combine(dirName, "~$" + fileName[2..]));
                return ownerFiles;
            }
            catch (Exception)
            {
                // A path with no directory or file name yields no candidates instead of throwing
                // to the caller.
                return new List<string>();
            }
        }

        // Returns the key entry (the document path) for an Owner File
        private static OfficeDoc? FindEntryWithOwnerPath(string ownerPath)
        {
            string lcOwnerPath = ownerPath.ToLower();

            OfficeDoc? entry = null;
            lock (docsLock)
            foreach (KeyValuePair<string, OfficeDoc> keyValue in recentlyOpenedOfficeDocs)
            {
                if (keyValue.Value.HasOwnerPath)
                {
                    // Simple match
                    if (keyValue.Value.MatchesOwnerFile(lcOwnerPath) == false) continue;
                    entry = keyValue.Value;
                    break;
                }

                // Does not have an owner file path.   Quick match.
                foreach (string cand in BuildOwnerFilesForDocumentPath(keyValue.Key))
                {
                    if (cand.Equals(lcOwnerPath))
                    {
                        entry = keyValue.Value;
                        // This break leaves only the inner loop; the outer loop continues and a
                        // later matching entry replaces this one.
                        break;
                    }
                }
            }
            if (entry == null)
            {
                // The owner file does not corresponding to a recently opened document.
                return null;
            }

            // Recording the path here means later lookups use the exact match and IsBeingEdited
            // reports true.
            entry.OwnerPath = ownerPath;
            return entry;
        }

        // Returns an actual path of the owner file if exists otherwise null.
        private static string? FindOwnerFileInFilesystemForDocument(string documentPath)
        {
            foreach (string ownerPath in BuildOwnerFilesForDocumentPath(documentPath))
            {
                // Returns the first candidate present in the file system cache, in the order the
                // candidates are built.
                if (FileSystemCache.GetFile(ownerPath, null) != null)
                {
                    return ownerPath;
                }
            }
            return null;
        }

        private static void RemoveEntryWithDocumentPath(string documentPath)
        {
            string lowerPath = documentPath.ToLower();
            OfficeDoc? entry;
            lock (docsLock) recentlyOpenedOfficeDocs.TryGetValue(lowerPath, out entry);
            if (entry == null)
            {
                return;
            }
            string? ownerPath = entry.OwnerPath;
            // Tracking is kept while the owner file exists so its later deletion can still find
            // the entry and check it in.
            if (ownerPath != null && FileSystemCache.GetFile(ownerPath, null) != null)
            {
                // Lock owner file exists so don't remove it.   There is still a process with
                // the document open. Wait for the owner file to be closed.
                return;
            }
            // Remove it from the list if we have no owner file or the owner file
            // does not exist.
            lock (docsLock) recentlyOpenedOfficeDocs.Remove(lowerPath);
        }

        private static bool AreCheckoutsEnabledOnShareForFile(GalsatecFile file)
        {
            // If share is not found checkouts are assumed to be enabled.
            GalsatecShare? share = FileSystemManager.ShareForId(file.ShareId);
            if (share != null)
            {
                return share.Checkout?.Enabled ?? false;
            }
            return true;
        }
    }

    // A representation of an office document currently opened on the File system.
    // The 'DocumentPath' identifies the path of the office document we are tracking.
    // The 'OwnerPath' identifies the path of the EXCL (exclusive lock file) if knowable.
    // The EXCL may only exist after a period of time and if the office application 
    // supports it.
    // Custom lock file names or location will not work.
    internal class OfficeDoc
    {
        private string? _OwnerPath = null;

        // Properties

        // The actual path of the document.
        public string? DocumentPath { get; private set; }
        // The actual path of the owner file if known.  If unknown
        // then HasOwnerPath will be false.
        public string? OwnerPath
        {
            get
            {
                // Before an owner path is set this returns the placeholder, so callers test
                // HasOwnerPath rather than null.
                return _OwnerPath ?? OwnerValue; // The owner file (EXCL)
            }
            set
            {
                // Assigning null still sets HasOwnerPath, and then OwnerPath reads as null.
                _OwnerPath = value;
                OwnerValue = value?.ToLower();
                HasOwnerPath = true;
            }
        }

        // The lower case path of the owner file (EXCL)
        private string? OwnerValue { get; set; }
        // If set OwnerPath is the actual path of the EXCL used for checking out
        public bool HasOwnerPath { get; private set; }

        // No initializer.   Just sets the path.
        // 'documentPath' is the file that we are monitoring for any access to.
        public OfficeDoc(string documentPath)
        {
            DocumentPath = documentPath;
            // The placeholder can never equal a real lower-cased path, so MatchesOwnerFile fails
            // until an owner path is set.
            OwnerValue = "_UNKNOWN_OWNER_FILE_";  // Not '?' or someother charater that could be in a path.
            HasOwnerPath = false;
        }

        // Test the current owner path aginst the file
        public bool MatchesOwnerFile(string lowercaseOwnerFile)
        {
            return OwnerValue?.Equals(lowercaseOwnerFile) ?? false;
        }

        // OVERLOADS - ToString
        public override string? ToString()
        {
            return $"OfficeDoc({DocumentPath}, {OwnerPath})";
        }
    }
}
