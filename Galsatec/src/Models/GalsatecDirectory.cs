/*
 * Keeps a cached listing of one remote directory as GalsatecFile entries keyed by lower-cased
 * drive name, seeded at the share root with synthetic pointer entries for linked shares. Lookups
 * call RefreshContents first, which lists the directory from the server when the cache is older
 * than the maximum or requested age, and passes the last server hash so an unchanged listing can
 * be kept. A RefreshingContent flag under LockObject lets only one refresh run at a time. Other
 * callers either use the current content or poll until it finishes or times out. The completion
 * callbacks parse the JSON, record the refresh time, clear the flag and notify Explorer when
 * needed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using DokanNet;
using Galsatec.Exceptions;
using Galsatec.Managers;
using Galsatec.Managers.ServiceLinking;
using Galsatec.Net;
using WelriNia;
using Galsatec.Settings;
using Galsatec.Utils;
using Galsatec.Logging;

namespace Galsatec.Models
{
    class GalsatecDirectory
    {
        private object LockObject { get; set; } = new object();
        public string DrivePath { get; private set; }
        public GalsatecShare Share { get; }
        public string ServerPath { get; }
        public DateTime LastRefreshed { get; private set; }
        /// <summary>
        /// Keys are lower-cased names, so lookups by key are case-insensitive. Pointer entries
        /// share this dictionary with the server entries.
        /// </summary>
        private Dictionary<string, GalsatecFile> Files { get; set; }
        /// <summary>
        /// Filled only for the share root. It is copied into every fresh Files set, so pointers
        /// survive cache clears and reparses.
        /// </summary>
        private Dictionary<string, GalsatecFile> SharePointers;
        /// <summary>
        /// The dictionary being built by ParseContent, which GetUniqueNameForFileDictionary checks
        /// for name clashes.
        /// </summary>
        private Dictionary<string, GalsatecFile> ParsingFiles;
        /// <summary>
        /// Raw JSON of the last applied listing. Null means nothing is cached, which selects the
        /// shorter or longer refresh timeout below.
        /// </summary>
        private string Content { get; set; }

        public bool IsServiceAuthRequired
        {
            get; private set;
        }

        public bool IsRootOfShare
        {
            get
            {
                return (Share != null) ? string.Compare(ServerPath, SystemSettings.FileSystem.RemotePathSeparatorString) == 0 : false;
            }
        }

        private TimeSpan RefreshTimeout
        {
            get
            {
                if (Content != null)
                {
                    return SystemSettings.Cache.ListDirectory.WithContentTimeout;
                }
                return SystemSettings.Cache.ListDirectory.NoContentTimeout;
            }
        }

        public bool RefreshingContent { get; private set; }

        public string ServerHash { get; private set; }

        /// <summary>
        /// A null or empty server path becomes the remote root separator. At the root, Share must
        /// be non-null, because its Pointers are enumerated. Two pointers with the same lower-cased
        /// name would make Add throw. LastRefreshed starts at MinValue so the first lookup always
        /// lists the server.
        /// </summary>
        public GalsatecDirectory(string drivePath, GalsatecShare share, string serverPath)
        {
            DrivePath = drivePath;
            Share = share;
            if (string.IsNullOrEmpty(serverPath))
            {
                ServerPath = SystemSettings.FileSystem.RemotePathSeparatorString;
            } else
            {
                ServerPath = serverPath;
            }

            var driveLetter = Configuration.DriveLetter;

            SharePointers = new Dictionary<string, GalsatecFile>();

            // Synthesise virtual shortcuts at the root of each remote fs
            if (ServerPath.Equals(SystemSettings.FileSystem.RemotePathSeparatorString))
            {
                foreach (GalsatecShare pointerShare in Share.Pointers)
                {
                    var pointer = PointerManager.PointerWithShareId(pointerShare.Id);
                    if (pointer != null)
                    {
                        SharePointers.Add(pointer.Name.ToLower(), (GalsatecFile)pointer);
                    }
                }
            }

            LastRefreshed = DateTime.MinValue;
            ClearCachedContent();
        }

        public override string ToString()
        {
            return string.Format("Directory(ShareId:{0}, Pointers:{1}, ServiceAuthRequired:{2}, '{3}')", Share.Id, SharePointers.Count, IsServiceAuthRequired, DrivePath);
        }

        /// <summary>
        /// Resetting LastRefreshed makes the next lookup's age check pass. forceRefresh refreshes
        /// at once, with TimeSpan.MinValue as the age, which any elapsed time exceeds.
        /// </summary>
        public void Invalidate(bool forceRefresh, bool updateExplorer, bool clearCachedContent)
        {
            LastRefreshed = DateTime.MinValue;
            if (clearCachedContent) ClearCachedContent();
            if (forceRefresh) RefreshContents(TimeSpan.MinValue, updateExplorer);
        }

        /// <summary>
        /// An existing entry with the same case-insensitive name is kept and the new one is
        /// ignored; UploadedItem removes first so the upload replaces it.
        /// </summary>
        public void AddFile(GalsatecFile file)
        {
            var normalizedName = file.Name.ToLower();
            if (!Files.ContainsKey(normalizedName))
            {
                Files.Add(normalizedName, file);
            }
        }

        public bool DeleteFile(GalsatecFile deleteFile)
        {
            return Files.Remove(deleteFile.Name.ToLower());
        }

        public void UploadedItem(DBUploadItem uploadItem)
        {
            DeleteFile(uploadItem.UploadedFile);
            AddFile(uploadItem.UploadedFile);
        }

        /// <summary>
        /// Matches on ItemName with a case-insensitive linear scan, not on the lower-cased Name
        /// key. An empty name returns null without refreshing.
        /// </summary>
        public FileItem FindMatch(string fileName, TimeSpan customMaxCacheAge, IDokanFileInfo info)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                RefreshContents(customMaxCacheAge, false, info);
                foreach (var file in Files.Values)
                {
                    if (string.Equals(file.ItemName, fileName, StringComparison.OrdinalIgnoreCase))
                    {
                        return file;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// An empty pattern or the match-all wildcard returns a copy of every entry, pointers
        /// included. refreshing tells the caller a refresh was still running when the list was
        /// taken, so it may be stale or partial.
        /// </summary>
        public List<FileItem> FindMatches(string pattern, TimeSpan customMaxCacheAge, out bool refreshing, IDokanFileInfo info)
        {
            RefreshContents(customMaxCacheAge, false, info);
            refreshing = this.RefreshingContent;

            if (string.IsNullOrEmpty(pattern) || pattern.Equals(RegexUtils.DosWildcardMatchAll))
            {
                return new List<FileItem>(Files.Values);
            }

            List<FileItem> matches = new List<FileItem>();
            foreach (var file in Files.Values)
            {
                if (RegexUtils.IsDosWildcardMatch(file.Name, pattern))
                {
                    matches.Add(file);
                }
            }
            return matches;
        }

        /// <summary>
        /// The flag is tested and set under one lock, so only one caller goes on to list. A caller
        /// that finds a refresh running returns at once when content is cached. Without content, it
        /// sleeps in CheckPeriod steps until the flag clears or the summed wait reaches
        /// RefreshTimeout, and then returns whatever Files holds.
        /// </summary>
        void RefreshContents(TimeSpan customMaxCacheAge, bool updateExplorer = false, IDokanFileInfo info = null)
        {
            bool bRefreshingContent;
            lock (LockObject)
            {
                bRefreshingContent = RefreshingContent;
                RefreshingContent = true;
            }

            if (bRefreshingContent)
            {
                if (Content != null)
                {
                    return;
                }

                TimeSpan waitTime = TimeSpan.Zero;
                while (RefreshingContent)
                {
                    Thread.Sleep(SystemSettings.Client.SlowConnection.CheckPeriod);
                    waitTime += SystemSettings.Client.SlowConnection.CheckPeriod;
                    if (waitTime >= RefreshTimeout)
                    {
                        return;
                    }
                }
                return;
            }

            var startTime = DateTime.Now;
            TimeSpan elapsed = startTime.Subtract(LastRefreshed);
            // Refreshes when either limit is passed. For example, a listing 10 seconds old with a
            // custom age of 5 seconds is fetched again even if MaxAge is longer.
            if (elapsed >= SystemSettings.Cache.ListDirectory.MaxAge || elapsed >= customMaxCacheAge)
            {
                TimeSpan timeout = this.RefreshTimeout;

                GalsatecClient.ListDirectoryContents(Share, ServerPath, ServerHash, timeout, info, (metadata, serverHash, metadataMatch, serverCacheState) => {
                    Logger.i("LIST[" + StringForMetadataMatch(metadataMatch) + ", " + StringForServerCacheState(serverCacheState) + "] " + DrivePath);
                    MetadataStatsManager.ServerRequestCacheHitResult(metadataMatch, serverCacheState);

                    // A metadata match means the server hash is unchanged, so Content, Files and
                    // ServerHash are kept and only the timestamp moves.
                    if (!metadataMatch)
                    {
                        ServerHash = serverHash;
                        IsServiceAuthRequired = false;
                        Content = metadata;
                        ParseContent(metadata);
                    }

                    var completedTime = DateTime.Now;
                    // If the reply arrives after the timeout given to the client, Explorer is told
                    // to re-read the directory so the late listing shows up.
                    bool timedOut = completedTime.Subtract(startTime) > timeout;
                    bool serviceAuthChanged = GalsatecLinkServiceManager.ServiceAuthNotRequired(Share);

                    LastRefreshed = completedTime;
                    lock (LockObject)
                    {
                        RefreshingContent = false;
                    }
                    if (updateExplorer | timedOut | serviceAuthChanged)
                    {
                        NativeMethods.SendChangedNotificationForDirectory(DrivePath, true);
                    }
                    
                }, (error) => {
                    // A timeout error returns without clearing RefreshingContent or the cache. The
                    // log says the listing will be applied when it completes, and until then other
                    // callers take the waiting path.
                    if (error.Exception is GalsatecTimeoutException)
                    {
                        Logger.w("ListDirectory: Aborted - Will update when completes '" + DrivePath + "'. Reason=" + error.Reason);
                        return;
                    }

                    // Any other error drops the cached listing back to pointers only.
                    // LastRefreshed is still set afterwards, so the failed listing is not retried
                    // until the age limits pass again.
                    ClearCachedContent();
                    bool hadFsChanges = false;

                    // A 404 carrying the SERVICE_AUTH_REQUIRED error marks the directory and lets
                    // the link service manager report whether the drive contents changed, which
                    // triggers an Explorer notification.
                    if (error.StatusCode == HttpStatusCode.NotFound && JSONUtils.ExtractError(error.Reason) == "SERVICE_AUTH_REQUIRED")
                    {
                        IsServiceAuthRequired = true;
                        hadFsChanges = GalsatecLinkServiceManager.ServiceAuthRequired(Share, error);
                    }
                    Logger.e(string.Format("ListDirectory: Failed '{0}'. Reason={1}", DrivePath, error));

                    LastRefreshed = DateTime.Now;
                    lock (LockObject)
                    {
                        RefreshingContent = false;
                    }
                    if (updateExplorer | hadFsChanges)
                    {
                        NativeMethods.SendChangedNotificationForDirectory(DrivePath, true);
                    }
                });
            } else
            {
                // Cache still fresh: nothing is fetched, so the flag set above must be cleared
                // here or later callers would wait.
                lock (LockObject)
                {
                    RefreshingContent = false;
                }
            }
        }

        /// <summary>
        /// Clearing ServerHash makes the next listing a full fetch rather than a hash match.
        /// </summary>
        private void ClearCachedContent()
        {
            this.ServerHash = null;
            this.Content = null;
            this.Files = new Dictionary<string, GalsatecFile>(SharePointers);
        }

        private void ParseContent(string content)
        {
            bool excludeWindowsShortcuts = !Configuration.IsDisplayWindowsShortcuts;

            // A new set is built before parsing, so GetUniqueNameForFileDictionary only checks for
            // clashes against pointers and entries from this listing. It replaces Files once
            // filled. If parsing fails, the partial set is kept.
            var files = new Dictionary<string, GalsatecFile>(SharePointers);
            ParsingFiles = files;
            try
            {
                int fileCount = 0;
                int dirCount = 0;
                int badCount = 0;

                // Parse the Content into GalsatecFiles and Directories
                var d = JSONUtils.DictionaryForJSON(content);

                // A reply without a "contents" array is treated as a single entry made of the
                // whole object.
                ArrayList contents = DictUtils.GetArray(d, "contents");

                if (contents == null)
                {
                    contents = new ArrayList();
                    contents.Add(d);
                }

                foreach (var fileEntry in contents)
                {
                    // A non-object entry makes this cast throw. The catch below then keeps the
                    // entries parsed so far.
                    var fileDict = (Dictionary<string, object>)fileEntry;
                    var uniqueFilename = GetUniqueNameForFileDictionary(fileDict);

                    if (uniqueFilename != null)
                    {
                        var file = new GalsatecFile(Share, ServerPath, uniqueFilename, fileDict);
                        if (!file.IsValid)
                        {
                            badCount++;
                        }
                        else if (excludeWindowsShortcuts && string.Equals(file.Extension, SystemSettings.FileSystem.ShortcutExtension, StringComparison.OrdinalIgnoreCase))
                        {
                        }
                        else
                        {
                            if (file.IsDirectory) dirCount++; else fileCount++;
                            files.Add(uniqueFilename.ToLower(), file);
                        }
                    }
                }
                if (badCount > 0)
                {
                    Logger.w(string.Format("LIST[dirs:{0}, files:{1}, bad:{2}] {3}", dirCount, fileCount, badCount, DrivePath));
                }
                else
                {
                    Logger.i(string.Format("LIST[dirs:{0}, files:{1}] {2}", dirCount, fileCount, DrivePath));
                }
                Files = files;
            }
            catch (Exception ex)
            {
                Logger.e("GalsatecDirectory: Failed to parse JSON: " + ex.Message);
                Files = files;
                return;
            }
        }

        /// <summary>
        /// Names are checked case-insensitively against ParsingFiles, so pointers and earlier
        /// entries win. On a clash, counts from 1 upward are tried through FileNameWithCount with
        /// the base name and extension until a free name is found.
        /// </summary>
        private string GetUniqueNameForFileDictionary(Dictionary<string, object> fileDictionary)
        {
            var serverName = DictUtils.GetString(fileDictionary, "name");
            var mimeType = DictUtils.GetString(fileDictionary, "mimetype");

            var driveName = DriveUtils.GetDriveNameForServerName(serverName, mimeType);

            if (!ParsingFiles.ContainsKey(driveName.ToLower()))
            {
                return driveName;
            }

            var driveBaseName = Path.GetFileNameWithoutExtension(driveName);
            var driveExtension = Path.GetExtension(driveName);

            int count = 0;
            while (true)
            {
                var lowestUniqueFileName = FileSystemUtils.FileNameWithCount(driveBaseName, driveExtension, count+1);

                if (!ParsingFiles.ContainsKey(lowestUniqueFileName.ToLower()))
                {
                    return lowestUniqueFileName;
                }

                count++;
            }
        }

        private string StringForMetadataMatch(bool serverCacheHit)
        {
            return serverCacheHit ? "match" : "miss";
        }

        /// <summary>
        /// A null cache state means the server did not report one, and is logged as "unsupported".
        /// </summary>
        private string StringForServerCacheState(string serverCacheState)
        {
            return serverCacheState == null ? "unsupported" : serverCacheState;
        }
    }
}
