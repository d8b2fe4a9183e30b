/*
 * Links Office documents opened through the drive to their owner lock files, so that documents are
 * checked out and checked in automatically. OpeningFile records each opened document in a shared
 * dictionary keyed by its lowercased path and looks for its owner file. Opening an owner file for
 * write checks the matching document out. Deleting the owner file, or finishing an upload of the
 * document, checks the document back in. Entries are removed once a check-in finishes or the
 * document is found not checked out. All dictionary access goes through docsLock, while checkout
 * calls and cache lookups run outside it.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Galsatec.Cache;
using Galsatec.Database;
using Galsatec.Logging;
using Galsatec.Models;
using Galsatec.Settings;
using Galsatec.Utils;

namespace Galsatec.Managers
{
    class OfficeDocManager
    {
        /// <summary>
        /// Keys are lowercased document paths, so lookups are case-insensitive; values track each
        /// document and its owner path once known.
        /// </summary>
        static Dictionary<string, OfficeDoc> recentlyOpenedOfficeDocs = new Dictionary<string, OfficeDoc>();
        static readonly object docsLock = new object();

        public static bool IsBeingEdited(string filePath)
        {
            OfficeDoc entry;
            var entryKey = filePath.ToLower();

            lock (docsLock) recentlyOpenedOfficeDocs.TryGetValue(entryKey, out entry);

            if (entry != null)
            {
                // Once an owner path is known, the document counts as being edited. Otherwise it
                // counts only if the current user holds the checkout.
                if (entry.HasOwnerPath)
                {
                    return true;
                }

                var ownerFile = FileSystemCache.GetFile(filePath) as GalsatecFile;

                if (ownerFile != null)
                {
                    return ownerFile.Checkout.IsCheckedOutByCurrentUser;
                }
            }

            return false;
        }

        public static void DeletedFile(string filePath)
        {
            if (!Configuration.AutoCheckoutOfficeFiles)
            {
                return;
            }

            if (!filePath.IsOfficeDocument())
            {
                return;
            }

            // Deleting the document itself drops its entry, unless its owner file is still in the
            // cache.
            if (!filePath.IsOwnerFile())
            {
                removeEntryWithDocumentPath(filePath);

                return;
            }

            // Deleting an owner file means the editor closed the document, so its document is
            // checked in.
            OfficeDoc foundEntry = findEntryWithOwnerPath(filePath);

            if (foundEntry == null)
            {
                Logger.d1($"OfficeDocManager: DeletedFile - No document for owner file: {filePath}");

                return;
            }           

            checkIn(foundEntry);
        }

        public static void UploadedFile(string documentPath)
        {
            if (!Configuration.AutoCheckoutOfficeFiles)
            {
                return;
            }

            if (!documentPath.IsOfficeDocument())
            {
                return;
            }

            if (documentPath.IsOwnerFile())
            {
                return;
            }

            OfficeDoc entry;
            var entryKey = documentPath.ToLower();

            lock (docsLock) recentlyOpenedOfficeDocs.TryGetValue(entryKey, out entry);

            if (entry == null)
            {
                return;
            }

            // An upload that finishes while the owner file is still waiting to upload does not
            // trigger a check-in.
            if (GalsatecDatabase.ContainsUpload(entry.OwnerPath))
            {
                return;
            }

            checkIn(entry);
        }

        public static void OpeningFile(string documentPath, FileAccess fileAccess)
        {
            OfficeDoc entry = null;
            var entryKey = "";
            
            if (!Configuration.AutoCheckoutOfficeFiles)
            {
                return;
            }

            if(documentPath == null)
            {
                return;
            }

            if (!documentPath.IsOfficeDocument())
            {
                return;
            }

            // Owner files are recognised by name prefix. Only a write open counts as the editor
            // locking the document.
            if (Path.GetFileName(documentPath).StartsWith(SystemSettings.Documents.Office.OwnerFilePrefix))
            {
                if (!fileAccess.HasFlag(FileAccess.Write))
                {
                    return;
                }

                checkoutDocumentWithOwnerPath(documentPath);

                return;
            }

            entryKey = documentPath.ToLower();

            // Lookup and insertion share one lock so that two concurrent opens of the same
            // document create only one entry.
            lock (docsLock)
            {
                if (!recentlyOpenedOfficeDocs.TryGetValue(entryKey, out entry))
                {
                    entry = new OfficeDoc(documentPath);

                    recentlyOpenedOfficeDocs.Add(documentPath.ToLower(), entry);
                }
            }

            if (entry.HasOwnerPath)
            {
                return;
            }

            // Searches the cache for any of the candidate owner-file names.
            string foundOwnerPath = findOwnerFileInFilesystemForDocument(documentPath);

            if (foundOwnerPath != null)
            {
                entry.OwnerPath = foundOwnerPath;

                // Word documents are not checked out here; for them checkout happens only through
                // the owner-file branch above.
                if (!documentPath.IsWordDocument())
                {
                    checkoutDocumentWithOwnerPath(foundOwnerPath);
                }
            }
        }

        static void checkIn(OfficeDoc entry)
        {
            // A document waiting to upload stays checked out, so the pending changes are not
            // checked in without their content.
            if (GalsatecDatabase.ContainsUpload(entry.DocumentPath))
            {
                Logger.d1($"OfficeDocManager: CheckIn - Not checking-in document waiting upload: {entry.DocumentPath}");

                return;
            }

            // If the owner file still exists, the editor is still holding the document, so the
            // check-in is skipped.
            GalsatecFile file = FileSystemCache.GetFile(entry.OwnerPath) as GalsatecFile;

            if (file != null)
            {
                return;
            }

            file = FileSystemCache.GetFile(entry.DocumentPath) as GalsatecFile;

            if (file == null)
            {
                return;
            }

            if (!areCheckoutsEnabledOnShareForFile(file))
            {
                return;
            }

            // Nothing to check in; the entry is dropped so tracking stops.
            if (!file.Checkout.IsCheckedOutByCurrentUser)
            {
                Logger.d1($"OfficeDocManager: CheckIn - File is not checked-out: {entry.DocumentPath}");

                lock (docsLock) recentlyOpenedOfficeDocs.Remove(entry.DocumentPath.ToLower());

                return;
            }

            var drivePath = Utils.DriveUtils.DrivePathForPath(entry.DocumentPath);

            // The check-in runs asynchronously, and the entry is removed only when it reports a
            // finished result. After a failure the entry stays, so a later delete or upload can
            // retry.
            VersionControlManager.CheckInFile(drivePath, false, delegate (CheckoutProgressItem item)
            {
                if (item == null || !item.IsFinished)
                {
                    Logger.w($"OfficeDocManager: Failed to check in: {drivePath}");
                }
                else
                {
                    Logger.i($"OfficeDocManager: Checked In: {drivePath}");

                    lock (docsLock) recentlyOpenedOfficeDocs.Remove(entry.DocumentPath.ToLower());
                }
            });
        }

        static void checkoutDocumentWithOwnerPath(string ownerPath)
        {
            OfficeDoc foundEntry = findEntryWithOwnerPath(ownerPath);

            if (foundEntry == null)
            {
                return;
            }

            GalsatecFile file = FileSystemCache.GetFile(foundEntry.DocumentPath) as GalsatecFile;

            if (file == null)
            {
                return;
            }

            if (!areCheckoutsEnabledOnShareForFile(file))
            {
                return;
            }

            // Skips documents the current user already holds, avoiding a repeated checkout on
            // every write open.
            if (file.Checkout.IsCheckedOutByCurrentUser)
            {
                return;
            }

            VersionControlManager.CheckoutFile(DriveUtils.DrivePathForPath(foundEntry.DocumentPath), false, delegate (CheckoutProgressItem item)
            {
                if (item == null || !item.IsFinished)
                {
                    Logger.w($"OfficeDocManager: failed to check out: {foundEntry.DocumentPath}");
                }
                else
                {
                    Logger.i($"OfficeDocManager: checked out: {foundEntry.DocumentPath}");
                }
            });
        }

        static List<string> buildOwnerFilesForDocumentPath(string filePath)
        {
            try
            {
                string dir = Path.GetDirectoryName(filePath);
                string file = Path.GetFileName(filePath);

                var files = new List<string>();

                // Owner names can drop up to two leading characters of the document name. Example:
                // "Report.docx" gives "~$Report.docx", "~$eport.docx" and "~$port.docx".
                files.Add(Path.Combine(dir, "~$" + file));

                if (file.Length > 1)
                {
                    files.Add(Path.Combine(dir, "~$" + file.Substring(1)));

                    if (file.Length > 2)
                    {
                        files.Add(Path.Combine(dir, "~$" + file.Substring(2)));
                    }
                }

                return files;
            }
            catch (Exception)
            {
                // A path that cannot be split yields no candidates rather than an error.
                return new List<string>();
            }
        }

        static OfficeDoc findEntryWithOwnerPath(string ownerPath)
        {
            var search = ownerPath.ToLower();
            OfficeDoc foundEntry = null;

            lock (docsLock)
            foreach (KeyValuePair<string, OfficeDoc> pair in recentlyOpenedOfficeDocs)
            {
                if (pair.Value.HasOwnerPath)
                {
                    if (!pair.Value.MatchesOwnerFile(search))
                    {
                        continue;
                    }

                    foundEntry = pair.Value;

                    break;
                }
                else
                {
                    // Candidates are built from the lowercased key, so they compare directly
                    // against the lowercased search string.
                    foreach (var potentialOwnerPath in buildOwnerFilesForDocumentPath(pair.Key))
                    {
                        if (potentialOwnerPath.Equals(search))
                        {
                            foundEntry = pair.Value;

                            break;
                        }
                    }
                }
            }

            if (foundEntry == null)
            {
                return null;
            }

            // Records the owner path as given, not lowercased, so later checks see the document as
            // having an owner.
            foundEntry.OwnerPath = ownerPath;

            return foundEntry;
        }

        static string findOwnerFileInFilesystemForDocument(string documentPath)
        {
            var ownerFiles = buildOwnerFilesForDocumentPath(documentPath);

            foreach (var entry in ownerFiles)
            {
                if (FileSystemCache.GetFile(entry) != null)
                {
                    return entry;
                }
            }

            return null;
        }

        static void removeEntryWithDocumentPath(string documentPath)
        {
            OfficeDoc entry;
            var entryKey = documentPath.ToLower();

            lock (docsLock) recentlyOpenedOfficeDocs.TryGetValue(entryKey, out entry);

            if (entry == null)
            {
                return;
            }

            // An entry stays while its owner file is still present in the cache.
            if (FileSystemCache.GetFile(entry.OwnerPath) != null)
            {
                return;
            }

            lock (docsLock) recentlyOpenedOfficeDocs.Remove(entryKey);
        }

        static bool areCheckoutsEnabledOnShareForFile(GalsatecFile file)
        {
            GalsatecShare share = FileSystemManager.ShareForId(file.ShareId);

            if (share == null)
            {
                // Files whose share is not found are treated as if checkouts were enabled.
                return true;
            }

            return share.Checkout.Enabled;
        }
    }
}
