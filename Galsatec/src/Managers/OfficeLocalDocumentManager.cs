/*
 * Tracks Office documents opened through the drive so they can be checked out while they are
 * edited and checked in when editing ends. OpeningFile records each opened document in a shared
 * map keyed by lower-cased path and links it to its owner file. That owner file is found in the
 * file-system cache, or matched when the owner file itself is opened for writing, which triggers a
 * checkout. DeletedFile reacts to an owner file's removal, and UploadedFile to a finished document
 * upload, by calling checkIn. checkIn waits while uploads or the owner file are still pending. It
 * drops the entry once the document is checked in, or if it was never checked out by this user.
 * The three event handlers do nothing unless AutoCheckoutOfficeFiles is on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Galsatec.Database;
using Galsatec.Logging;
using Galsatec.Managers.Cache;
using Galsatec.Managers.FileSystem;
using Galsatec.Models;
using Galsatec.Settings;
using Galsatec.Utils;

namespace Galsatec.Managers
{
    class OfficeLocalDocumentManager
    {
        /// <summary>
        /// Keyed by the lower-cased document path, so lookups must lower-case the same way. Every
        /// access takes docsLock.
        /// </summary>
        static readonly Dictionary<string, OfficeDoc> recentlyOpenedOfficeDocs = new Dictionary<string, OfficeDoc>();
        /// <summary>
        /// Guards only the dictionary itself; OfficeDoc objects taken out of it are read and
        /// changed after the lock is released.
        /// </summary>
        static readonly object docsLock = new object();

        /// <summary>
        /// A tracked document counts as edited as soon as its owner file is known; otherwise only
        /// when its cached file is checked out by the current user. An untracked path, or one whose
        /// cache entry isn't a GalsatecFile, gives false.
        /// </summary>
        public static bool IsBeingEdited(string filePath)
        {
            // Lower-cased only for the dictionary key; the cache lookup below still uses filePath
            // as given.
            string path = filePath.ToLower();
            OfficeDoc? entry;
            lock (docsLock) recentlyOpenedOfficeDocs.TryGetValue(path, out entry);
            if (entry != null)
            {
                if (entry.HasOwnerPath)
                {
                    return true;
                }
                else
                {
                    if (FileSystemCache.GetFile(filePath, null) is GalsatecFile file && file.Checkout != null)
                    {
                        return file.Checkout?.IsCheckedOutByCurrentUser ?? false;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Deleting a document only drops its tracking entry, subject to the owner-file rule in
        /// removeEntryWithDocumentPath. Deleting an owner file leads to checkIn of the document it
        /// is matched to.
        /// </summary>
        public static void DeletedFile(string filePath)
        {
            if (!Configuration.AutoCheckoutOfficeFiles)
            {
                return;
            }

            if (!OfficeUtils.IsOfficeDocument(filePath))
            {
                return;
            }

            if (!OfficeUtils.IsOwnerFile(filePath))
            {
                removeEntryWithDocumentPath(filePath);
                return;
            }

            // findEntryWithOwnerPath also stores filePath as the entry's owner, so later lookups
            // compare the stored name.
            var entry = findEntryWithOwnerPath(filePath);
            if (entry == null)
            {
                Logger.d1("OfficeDocManager: DeletedFile - No document for owner file: " + filePath);
                return;
            }

            // This docment is no longer being edited, so we can check it in
            checkIn(entry);
        }

        /// <summary>
        /// Only a tracked document, not an owner file, can start a check-in here, and only when its
        /// owner path is not still queued for upload; otherwise nothing happens.
        /// </summary>
        public static void UploadedFile(string documentPath)
        {
            if (!Configuration.AutoCheckoutOfficeFiles)
            {
                return;
            }

            if (!OfficeUtils.IsOfficeDocument(documentPath))
            {
                return;
            }

            if (OfficeUtils.IsOwnerFile(documentPath))
            {
                return;
            }

            var path = documentPath.ToLower();
            OfficeDoc? entry;
            lock (docsLock) recentlyOpenedOfficeDocs.TryGetValue(path, out entry);
            if (entry == null)
            {
                return;
            }

            // Before an owner has been set, OwnerPath returns OfficeDoc's placeholder text rather
            // than null, so that text is what gets looked up in the upload queue.
            string? ownerPath = entry.OwnerPath;
            if (ownerPath != null && GalsatecDatabase.Uploads.ContainsFileName(ownerPath))
            {
                // Not done uploading
                return;
            }

            // Owner is not uploading, we can check it in
            checkIn(entry);
        }

        /// <summary>
        /// Opening a document creates its tracking entry. Opening an owner file with write access
        /// is what starts a checkout, and that only finds a document that was opened and tracked
        /// first. Owner files opened without write access are ignored.
        /// </summary>
        public static void OpeningFile(string documentPath, FileAccess fileAccess)
        {
            if (!Configuration.AutoCheckoutOfficeFiles)
            {
                return;
            }

            if (documentPath == null)
            {
                return;
            }

            if (!OfficeUtils.IsOfficeDocument(documentPath))
            {
                return;
            }

            // Owner files are recognised here by the configured prefix on the file name alone,
            // while the other handlers ask OfficeUtils.IsOwnerFile.
            if (Path.GetFileName(documentPath).StartsWith(SystemSettings.Documents.Office.OwnerFilePrefix))
            {
                if (!fileAccess.HasFlag(FileAccess.Write))
                {
                    return;
                }

                // This might be a checkout if it has an entry earlier
                checkoutDocumentWithOwnerPath(documentPath);
                return;
            }

            // Lookup and insertion happen in one locked step, so two concurrent opens of the same
            // document end up sharing a single entry.
            var path = documentPath.ToLower();
            OfficeDoc? entry;
            lock (docsLock)
            {
                if (!recentlyOpenedOfficeDocs.TryGetValue(path, out entry))
                {
                    entry = new OfficeDoc(documentPath);
                    recentlyOpenedOfficeDocs.Add(documentPath.ToLower(), entry);
                }
            }

            // If have the owner file, we are done
            // Even if there is an existing owner file, it could be a new document's owner file
            if (entry.HasOwnerPath)
            {
                return;
            }

            // Doesn't have the owner entry, check disk
            string? ownerPath = findOwnerFileInFilesystemForDocument(documentPath);
            // Only the candidate names from buildOwnerFilesForDocumentPath are tried, in order,
            // and the first one the file-system cache knows is used.
            if (ownerPath != null)
            {
                // Setting OwnerPath also sets HasOwnerPath, so later opens of this document return
                // early above.
                entry.OwnerPath = ownerPath;
                if (!OfficeUtils.IsWordDocument(documentPath))
                {
                    // Word checks this out fine, other docs do not like it
                    checkoutDocumentWithOwnerPath(ownerPath);
                }
            }
        }

        #region Private methods

        /// <summary>
        /// Each early return leaves the entry tracked, except the not-checked-out case, which drops
        /// it. After a finished check-in the callback drops the entry. If the check-in fails the
        /// entry stays, so a later delete or upload event can call checkIn again.
        /// </summary>
        private static void checkIn(OfficeDoc entry)
        {
            string? documentPath = entry.DocumentPath;
            if (documentPath == null)
            {
                Logger.w($"OfficeDocManager[CHECKIN] Not checking-in document (no document path). {entry}");
                return;
            }

            // A document still queued for upload stays checked out; UploadedFile calls checkIn
            // again once that upload finishes.
            if (GalsatecDatabase.Uploads.ContainsFileName(documentPath))
            {
                Logger.d1("OfficeDocManager: CheckIn - Not checking-in document waiting upload: " + entry.DocumentPath);
                return;
            }

            // Check if owner file upload is pending
            string? ownerPath = entry.OwnerPath;
            // An owner file still present in the cache as a GalsatecFile holds off the check-in;
            // DeletedFile calls checkIn again when that owner file is removed.
            if (ownerPath != null && FileSystemCache.GetFile(ownerPath, null) is GalsatecFile)
            {
                // Owner file upload or other operation pending
                return;
            }

            if (FileSystemCache.GetFile(documentPath, null) is not GalsatecFile file)
            {
                return;
            }

            // When the share has checkouts disabled, nothing is done and the entry stays tracked.
            if (!areCheckoutsEnabledOnShareForFile(file))
            {
                return;
            }

            if (!(file.Checkout?.IsCheckedOutByCurrentUser ?? false))
            {
                // Wasnt checked out by this user, just clear the tracking entry
                Logger.d1("OfficeDocManager: CheckIn - File is not checked-out: " + documentPath);
                lock (docsLock) recentlyOpenedOfficeDocs.Remove(documentPath.ToLower());
                return;
            }

            // Edits are done, check in
            string fullPath = DriveUtils.DrivePathForPath(documentPath);

            VersionControlManager.CheckInFile(fullPath, false, (item) =>
            {
                if (item == null || !item.IsFinished)
                {
                    Logger.w("OfficeDocManager: Failed to check in: " + fullPath);
                    return;
                }

                Logger.i("OfficeDocManager: Checked In: " + fullPath);

                // We lost track of the doc, remove
                lock (docsLock) recentlyOpenedOfficeDocs.Remove(documentPath.ToLower());
            });
        }

        /// <summary>
        /// Checks out the document whose owner file is ownerPath. It stops if no tracked entry
        /// matches, if the document is missing from the cache or its share has checkouts disabled,
        /// or if the current user already holds the checkout. Both callers don't await the returned
        /// task, so they go on while the checkout runs.
        /// </summary>
        private static async Task checkoutDocumentWithOwnerPath(string ownerPath)
        {
            OfficeDoc? entry = findEntryWithOwnerPath(ownerPath);
            if (entry == null)
            {
                return;
            }

            string? documentPath = entry.DocumentPath;
            if (documentPath == null)
            {
                return;
            }

            if (FileSystemCache.GetFile(documentPath, null) is not GalsatecFile file)
            {
                return;
            }

            if (!areCheckoutsEnabledOnShareForFile(file))
            {
                return;
            }

            if (file.Checkout?.IsCheckedOutByCurrentUser ?? false)
            {
                // File is already checked out by this user
                return;
            }

            string fullPath = DriveUtils.DrivePathForPath(documentPath);

            // Here only a null item or ProgressState.Failed counts as failure, whereas checkIn
            // requires IsFinished.
            await VersionControlManager.CheckoutFile(fullPath, false, (item) =>
            {
                if (item == null || item.State == ProgressState.Failed)
                {
                    Logger.w("OfficeDocManager: Failed to check out: " + documentPath);
                    return;
                }

                Logger.i("OfficeDocManager: checked out: " + documentPath);
            });
        }

        /// <summary>
        /// Builds the names the owner file may have in the document's folder: '~$' plus the full
        /// file name, then plus the name without its first character, then without its first two.
        /// Example: C:\Docs\Report.docx gives C:\Docs\~$Report.docx, ~$eport.docx and ~$port.docx.
        /// One- or two-character names give fewer candidates, and a path with no directory gives an
        /// empty list.
        /// </summary>
        private static List<string> buildOwnerFilesForDocumentPath(string filePath)
        {
            try
            {
                var dir = Path.GetDirectoryName(filePath);
                if (dir == null)
                {
                    throw new Exception("Null directory");
                }

                var fileName = Path.GetFileName(filePath);
                if (fileName == null)
                {
                    throw new Exception("Null fileName");
                }

                var files = new List<string> { };
                files.Add(Path.Combine(dir, "~$" + fileName));

                if (fileName.Length > 1)
                {
                    files.Add(Path.Combine(dir, "~$" + fileName.Substring(1, fileName.Length - 1)));
                }

                if (fileName.Length > 2)
                {
                    files.Add(Path.Combine(dir, "~$" + fileName.Substring(2, fileName.Length - 2)));
                }

                return files;
            }
            catch (Exception)
            {
                return new List<string> { };
            }
        }

        /// <summary>
        /// Entries with a known owner compare their stored lower-cased owner name. Entries without
        /// one regenerate candidates from their key, which is already lower-case. Both compare
        /// ordinally against the lower-cased ownerPath.
        /// </summary>
        private static OfficeDoc? findEntryWithOwnerPath(string ownerPath)
        {
            var path = ownerPath.ToLower();

            OfficeDoc? entry = null;
            lock (docsLock)
            foreach (var kvp in recentlyOpenedOfficeDocs)
            {
                if (kvp.Value.HasOwnerPath)
                {
                    if (!kvp.Value.MatchesOwnerFile(path))
                    {
                        continue;
                    }
                    
                    entry = kvp.Value;
                    break;
                }

                // Look for a match of the x number of paths where the owner file may be located
                foreach (var s in buildOwnerFilesForDocumentPath(kvp.Key))
                {
                    if (s.Equals(path))
                    {
                        entry = kvp.Value;
                        break;
                    }
                }
            }

            if (entry == null)
            {
                // Document doesn't exist in our recentOpenOfficeDoc list, we looked at everthing though
                return null;
            }

            // Stores ownerPath in its original casing and sets HasOwnerPath, so IsBeingEdited
            // reports this document as edited from now on.
            entry.OwnerPath = ownerPath;

            return entry;
        }

        /// <summary>
        /// Returns the first candidate owner name that the file-system cache knows, or null when
        /// none is present.
        /// </summary>
        private static string? findOwnerFileInFilesystemForDocument(string documentPath)
        {
            var possibleOwners = buildOwnerFilesForDocumentPath(documentPath);
            foreach (var owner in possibleOwners)
            {
                if (FileSystemCache.GetFile(owner, null) != null)
                {
                    return owner;
                }
            }

            return null;
        }

        /// <summary>
        /// The entry is kept while its owner file is still in the cache, because a later deletion
        /// of that owner file has to find the entry to check the document in.
        /// </summary>
        private static void removeEntryWithDocumentPath(string documentPath)
        {
            string lookupKey = documentPath.ToLower();
            OfficeDoc? entry;
            lock (docsLock) recentlyOpenedOfficeDocs.TryGetValue(lookupKey, out entry);
            if (entry == null)
            {
                return;
            }

            // Check if owner path exists
            string? ownerPath = entry.OwnerPath;
            if (ownerPath != null && FileSystemCache.GetFile(ownerPath, null) != null)
            {
                // Don't remove if owner path exists
                return;
            }

            lock (docsLock) recentlyOpenedOfficeDocs.Remove(lookupKey);
        }

        /// <summary>
        /// A known share uses its checkout setting, and a share with no checkout settings counts as
        /// disabled; a share that can't be found counts as enabled.
        /// </summary>
        private static bool areCheckoutsEnabledOnShareForFile(GalsatecFile file)
        {
            GalsatecShare? share = FileSystemManager.ShareForId(file.ShareId);
            if (share != null)
            {
                return share.Checkout?.Enabled ?? false;
            }

            return true;
        }

        #endregion
    }

    /// <summary>
    /// Tracking record for one document. OwnerPath keeps the owner name as given, and a private
    /// lower-cased copy is what MatchesOwnerFile compares.
    /// </summary>
    class OfficeDoc
    {
        public string? DocumentPath { get; private set; }

        private string? _OwnerPath;
        public string? OwnerPath
        {
            // Until an owner is set, _OwnerPath is null and the getter returns the placeholder
            // that the constructor puts in OwnerValue.
            get
            {
                if (_OwnerPath == null)
                {
                    return OwnerValue;
                }

                return _OwnerPath;
            }

            // Any assignment, even null, sets HasOwnerPath. A null assignment also clears
            // OwnerValue, after which MatchesOwnerFile never matches.
            set
            {
                _OwnerPath = value;
                OwnerValue = value?.ToLower();
                HasOwnerPath = true;
            }
        }

        private string? OwnerValue { get; set; }
        public bool HasOwnerPath { get; private set; }

        public OfficeDoc(string documentPath)
        {
            DocumentPath = documentPath;
            // The placeholder contains upper-case letters, so it never equals a lower-cased owner
            // name.
            OwnerValue = "_UNKNOWN_OWNER_FILE_";
            HasOwnerPath = false;
        }

        /// <summary>
        /// The caller must pass an already lower-cased name; the comparison is ordinal and
        /// case-sensitive.
        /// </summary>
        public bool MatchesOwnerFile(string lowercaseOwnerFile)
        {
            return OwnerValue?.Equals(lowercaseOwnerFile) ?? false;
        }

        public override string ToString()
        {
            return string.Format("OfficeDoc({0}, {1})",
                    DocumentPath,
                    OwnerPath);
        }
    }
}
