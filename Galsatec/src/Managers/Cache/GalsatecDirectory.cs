using DokanNet;
using Galsatec.Exceptions;
using Galsatec.Logging;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.ServiceLinking;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Settings;
using Galsatec.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Galsatec.Managers.Cache
{
    class GalsatecDirectory
    {
        #region Properties

        // Name of the mounted drive folder
        public String DrivePath { get; private set; }

        // Internal data describing the directory
        public GalsatecShare Share { get; }
        public String ServerPath { get; }
        public String ServerHash { get; private set; }

        // Raw Content
        private String Content { get; set; }

        // Timestamped record of updates
        public DateTime LastRefreshed { get; private set; }
        public Boolean RefreshingContent { get; private set; }

        // Objects we publish as cached contents and so need threadsafe access to
        private object LockObject { get; set; } = new object();
        private Dictionary<String, GalsatecFile> _Files { get; set; }
        private Dictionary<String, GalsatecFile> Files
        {
            get
            {
                _Files ??= [];
                return _Files;
            }
            set
            {
                _Files = value;
            }
        }

        // Outcome flags
        public Boolean IsServiceAuthRequired { get; private set; }
        /// <summary>
        /// The share root is recognised only when ServerPath is exactly the remote separator. The
        /// constructor maps a null or empty path to that separator.
        /// </summary>
        public Boolean IsRootOfShare => Share != null && string.Compare(ServerPath, SystemSettings.FileSystem.RemotePathSeparatorString) == 0;

        // Duration helpers
        private TimeSpan RefreshTimeout => (Content != null) ? SystemSettings.Cache.ListDirectory.WithContentTimeout : SystemSettings.Cache.ListDirectory.NoContentTimeout;

        // Helpers
        private readonly Dictionary<String, GalsatecFile> SharePointers;

        #endregion

        #region Public

        public GalsatecDirectory(String drivePath, GalsatecShare share, String serverPath)
        {
            DrivePath = drivePath;
            Share = share;
            if (String.IsNullOrEmpty(serverPath))
                ServerPath = SystemSettings.FileSystem.RemotePathSeparatorString;
            else
                ServerPath = serverPath;

            // Record the details of any pointers in the shared folder
            SharePointers = new Dictionary<String, GalsatecFile>();
            // Pointers are shown only at the share root. Lower folders start with an empty
            // SharePointers.
            if (ServerPath.Equals(SystemSettings.FileSystem.RemotePathSeparatorString) && (Share.Pointers != null))
            {
                foreach (var lPointer in Share.Pointers)
                {
                    GalsatecPointer pointerFile = PointerManager.PointerWithShareId(lPointer.ShareId);
                    // Pointer names are lower-cased to share a key space with Files.
                    if (pointerFile?.Name != null)
                        SharePointers.Add(pointerFile.Name.ToLower(), pointerFile);
                }
            }

            // Start off knowing nothing but have all expected contents
            this.LastRefreshed = DateTime.MinValue;
            // LastRefreshed is MinValue, so the first lookup always sees the maximum age and goes
            // to the server.
            ClearCachedContent();
        }
        
        public override String ToString()
        {
            return $"Directory(ShareId:{Share.ShareId}, Pointers:{SharePointers.Count}, ServiceAuthRequired:{IsServiceAuthRequired}, '{DrivePath}')";
        }

        /// <summary>
        /// With ForceRefresh or ForceRefreshExpireRemote the refresh is awaited here. Any other
        /// policy only marks the directory stale, so the next lookup refreshes it.
        /// </summary>
        public async Task Invalidate(InvalidatePolicy invalidatePolicy, bool updateExplorer, bool clearCachedContent)
        {
            LastRefreshed = DateTime.MinValue;
            if (clearCachedContent)
                ClearCachedContent();
            if ((invalidatePolicy == InvalidatePolicy.ForceRefresh) || (invalidatePolicy == InvalidatePolicy.ForceRefreshExpireRemote))
            {
                var expireRemote = invalidatePolicy == InvalidatePolicy.ForceRefreshExpireRemote;
                await RefreshContents(expireRemote: expireRemote, TimeSpan.MinValue, updateExplorer: updateExplorer);
            }
        }

        /// <summary>
        /// TryAdd keeps an existing entry with the same lower-cased name, which is why UploadedItem
        /// deletes before it adds.
        /// </summary>
        public void AddFile(GalsatecFile file)
        {
            var name = file.Name?.ToLower();
            if (name != null)
                Files.TryAdd(name, file);
        }

        public bool DeleteFile(GalsatecFile deleteFile)
        {
            // A file with no name counts as removed.
            return deleteFile.Name == null || Files.Remove(deleteFile.Name.ToLower());
        }

        public void UploadedItem(DBUploadItem uploadItem)
        {
            var uploadedFile = uploadItem.UploadedFile;
            if (uploadedFile != null)
            {
                DeleteFile(uploadedFile);
                AddFile(uploadedFile);
            }
        }
            
        /// <summary>
        /// At the share root, desktop.ini is always generated and never looked up from the server
        /// listing, and no refresh is made for it.
        /// </summary>
        public async Task<FileItem> FindMatch(string fileName, TimeSpan customMaxCacheAge, IDokanFileInfo info)
        {
            if (!String.IsNullOrEmpty(fileName))
            {
                // Handle explorer.exe attempting to bypass /desktop/-only desktop.ini overrides
                if (IsRootOfShare && String.Equals(fileName, "desktop.ini", StringComparison.OrdinalIgnoreCase))
                {
                    // Generate a desktop.ini from current share state
                    return DesktopIni.DesktopIniManager.GetDesktopIniFileItem(Share);
                }
                
                // Locate from the cache, forcing a metadata pull if we don't have contents
                await RefreshContents(false, customMaxCacheAge, info: info);
                // A snapshot is taken because a background refresh callback may replace Files
                // while this loop runs.
                foreach (var file in Files.Values.ToList())
                {
                    if (String.Equals(file.ItemName, fileName, StringComparison.OrdinalIgnoreCase))
                        return file;
                }
            }
            return null;
        }

        public async Task<MatchedFileItems> FindMatches(string pattern, TimeSpan customMaxCacheAge, IDokanFileInfo info)
        {
            // Handle explorer.exe attempting to bypass /desktop/-only desktop.ini overrides
            if (IsRootOfShare && String.Equals(pattern, "desktop.ini", StringComparison.OrdinalIgnoreCase))
            {
                // Generate a desktop.ini from current share state
                var desktopIniItem = DesktopIni.DesktopIniManager.GetDesktopIniFileItem(Share);
                return new MatchedFileItems(desktopIniItem != null ? new List<FileItem> { desktopIniItem } : new List<FileItem>(), RefreshingContent);
            }

            // Otherwise force metadata pull if we don't have contents
            await RefreshContents(false, customMaxCacheAge, info: info);
            // An empty pattern or the match-all wildcard returns every entry, plus the generated
            // desktop.ini at the root, without running a per-name match.
            if (String.IsNullOrEmpty(pattern) || pattern.Equals(RegexUtils.DosWildcardMatchAll))
            {
                List<FileItem> items = [.. Files.Values];
                if (IsRootOfShare)
                {
                    var desktopIniItem = DesktopIni.DesktopIniManager.GetDesktopIniFileItem(Share);
                    if (desktopIniItem != null)
                        items.Add(desktopIniItem);
                }
                return new MatchedFileItems(items, RefreshingContent);
            }

            var names = new List<FileItem>();
            foreach (var file in Files.Values.ToList())
            {
                if (file.Name != null && RegexUtils.IsDosWildcardMatch(file.Name, pattern))
                    names.Add(file);
            }

            if (IsRootOfShare)
            {
                var desktopIniItem = DesktopIni.DesktopIniManager.GetDesktopIniFileItem(Share);
                // A server file named desktop.ini can show up here as well as the generated one.
                if (desktopIniItem != null && (string.IsNullOrEmpty(pattern) || RegexUtils.IsDosWildcardMatch("desktop.ini", pattern)))
                    names.Add(desktopIniItem);
            }
            return new MatchedFileItems(names, RefreshingContent);
        }

        async Task RefreshContents(bool expireRemote, TimeSpan customMaxCacheAge, bool updateExplorer = false, IDokanFileInfo info = null)
        {
            // First make sure we're not already refreshing - any refresh while we're actively getting files is pointless
            bool alreadyRefreshing;
            // RefreshingContent is read and set in one locked step, so only the first of several
            // concurrent callers goes on to request a listing. The others take the
            // alreadyRefreshing path.
            lock (LockObject)             // Multiple calls via Windows could be generating concurrency
            {
                alreadyRefreshing = RefreshingContent;
                RefreshingContent = true;
            }
            if (alreadyRefreshing)
            {
                // If someone's updated it since then, let them know we're refreshed and ditch the request
                if (Content != null)
                    return;

                // If they haven't completed yet, we wait until completion, or until the refresh timeout has elapsed
                TimeSpan timer = TimeSpan.Zero;
                // The wait polls without holding the lock and gives up after about RefreshTimeout.
                // The caller may then read contents that are still old or empty.
                while (RefreshingContent)
                {
                    await Task.Delay(SystemSettings.Client.SlowConnection.CheckPeriod);
                    timer = timer + SystemSettings.Client.SlowConnection.CheckPeriod;
                    if (timer >= RefreshTimeout)
                        return;
                }
                return;
            }

            // If we only wanted objects within the last few seconds, no need to refresh
            var startTime = DateTime.Now;
            var age = startTime.Subtract(LastRefreshed);
            // Both limits must be unmet before a refresh is skipped. Passing TimeSpan.MinValue as
            // customMaxCacheAge, as Invalidate does, always forces a request.
            if ((age < SystemSettings.Cache.ListDirectory.MaxAge) && (age < customMaxCacheAge))
            {
                lock (LockObject)
                {
                    // Every early return has to clear RefreshingContent, otherwise all later
                    // refreshes would wait and then time out.
                    RefreshingContent = false;
                }
                return;
            }

            // Otherwise tell the server to go fetchit
            TimeSpan timeout = RefreshTimeout;
            await GalsatecClient.ListDirectoryContents(Share, ServerPath, ServerHash, timeout, expireRemote: expireRemote, info,
            onListDirectoryContents: (metadata, serverHash, metadataMatch, serverCacheState) =>
            {
                // Record the fact we just checked the folder
                Logger.i($"LIST[{StringForMetadataMatch(metadataMatch)}, {StringForServerCacheState(serverCacheState)}] {DrivePath}");
                MetadataStatsManager.ServerRequestCacheHitResult(metadataMatch, serverCacheState);
                // A metadata match means the server listing is unchanged since ServerHash, so the
                // current Files are kept and only the timestamp moves forward.
                if (!metadataMatch)
                {
                    ServerHash = serverHash;
                    IsServiceAuthRequired = false;
                    this.Content = metadata;
                    ParseMetadata(metadata);
                }

                // Mark ourselves refreshed
                var now = DateTime.Now;
                // A reply slower than the timeout means callers may already have listed stale
                // contents, so Explorer is told to query again.
                var refreshIndicatesWorseConnection = now.Subtract(startTime) > timeout;
                var exitedLinkedServiceAuth = GalsatecLinkServiceManager.ServiceAuthNotRequired(this.Share);
                this.LastRefreshed = now;
                lock (LockObject)
                {
                    RefreshingContent = false;
                }

                // Inform explorer/shell they should go back and re-query for contents
                if (updateExplorer || refreshIndicatesWorseConnection || exitedLinkedServiceAuth)
                    NativeMethods.SendChangedNotificationForDirectory(this.DrivePath, notifyShell: true);
            },
            onServerError: (error) =>   // If timed out....
            {
                // A timed out refresh carries on in the background and will update when it completes
                var timeoutRefresh = error.Exception is GalsatecTimeoutException;
                // A timed-out request keeps the flag set and LastRefreshed unchanged. The
                // background completion later runs onListDirectoryContents, which clears them.
                if (timeoutRefresh)
                {
                    Logger.w($"ListDirectory: Aborted - Will update when completes '{DrivePath}'. Reason={error.Reason}");
                    return;
                }
                // Any other failure drops the cached listing back to just the pointers before the
                // error is recorded.
                ClearCachedContent();
                
                // For user pointers and such where service authentication is required
                bool serviceAuthRequiredChanged = false;
                // Only a 404 whose error body says SERVICE_AUTH_REQUIRED sets the flag.
                // IsServiceAuthRequired is cleared only by a later successful listing that is not
                // a match.
                if (error.StatusCode == HttpStatusCode.NotFound && JSONUtils.ExtractError(error.Reason) == "SERVICE_AUTH_REQUIRED")
                {
                    IsServiceAuthRequired = true;
                    serviceAuthRequiredChanged = GalsatecLinkServiceManager.ServiceAuthRequired(Share, error);
                }
                Logger.e($"ListDirectory: Failed '{DrivePath}'. Reason={error}");

                // Mark ourselves refreshed
                this.LastRefreshed = DateTime.Now;
                lock (LockObject)
                {
                    RefreshingContent = false;
                }

                // Inform explorer/shell they should go back and re-query for contents
                if (updateExplorer || serviceAuthRequiredChanged)
                    NativeMethods.SendChangedNotificationForDirectory(this.DrivePath, notifyShell: true);

            });
        }

        void ClearCachedContent()
        {
            // Start by assuming the file is empty - the server will inform us otherwise
            ServerHash = null;
            Content = null;
            // Files is rebuilt from a copy of SharePointers so that pointer entries are always
            // present and later adds or removes never touch SharePointers itself.
            Files = new Dictionary<String, GalsatecFile>(SharePointers);
        }

        void ParseMetadata(string metadata)
        {
            // The setting is read once per parse, so a change only takes effect on the next
            // listing that is not a match.
            var shouldSkipShortcutFiles = !Configuration.IsDisplayWindowsShortcuts;
            // Parsing starts from the pointers alone, so server entries that collide with a
            // pointer name get a numbered name from GetUniqueNameForFileDictionary rather than
            // replacing the pointer. The new set replaces Files once filled, so readers never
            // see a half-filled listing.
            var files = new Dictionary<String, GalsatecFile>(SharePointers);
            try
            {
                var contents = DictUtils.GetList<Dictionary<String, Object>>(JSONUtils.DictionaryForJSON(metadata), "contents");
                int fileCount = 0;
                int dirCount = 0;
                int badCount = 0;
                foreach (var fileDictionary in contents)
                {
                    var driveName = GetUniqueNameForFileDictionary(files, fileDictionary);
                    if (driveName != null)
                    {
                        var file = new GalsatecFile(Share, ServerPath, driveName, fileDictionary);
                        // Invalid entries are counted and dropped. Because of the name reservation
                        // order, a dropped entry does not shift the numbering of later duplicates.
                        if (!file.IsValid)
                        {
                            badCount++;
                            continue;
                        }
                        // Ignore Windows junk shortcuts (which explorer usually handles by showing without the .lnk, but somebody might've explicitly copied)
                        if (shouldSkipShortcutFiles && string.Equals(file.Extension, SystemSettings.FileSystem.ShortcutExtension, StringComparison.OrdinalIgnoreCase))
                            continue;

                        if (file.IsDirectory)
                        {
                            dirCount++;
                        }
                        else
                        {
                            fileCount++;
                        }
                        // driveName was checked against files just before, so Add does not throw
                        // on a duplicate here.
                        files.Add(driveName.ToLower(), file);
                    }
                }
                if (badCount > 0)
                {
                    Logger.w($"LIST[dirs:{dirCount}, files:{fileCount}, bad:{badCount}] {DrivePath}");
                }
                else
                {
                    Logger.i($"LIST[dirs:{dirCount}, files:{fileCount}] {DrivePath}");
                }
            }
            catch (Exception e)
            {
                Logger.e("GalsatecDirectory: Failed to parse JSON: " + e.Message);
            }
            Files = files;
        }

        string GetUniqueNameForFileDictionary(Dictionary<String, GalsatecFile> files, Dictionary<String, Object> fileDictionary)
        {
            // Protect against duplicate filenames by appending number
            var serverName = DictUtils.GetString(fileDictionary, "name");
            var mimeType = DictUtils.GetString(fileDictionary, "mimetype");
            var driveName = DriveUtils.GetDriveNameForServerName(serverName, mimeType);
            // Keys are lower-cased, so names that differ only by case count as duplicates, which
            // matches the case-insensitive lookups in FindMatch.
            if (!files.ContainsKey(driveName.ToLower()))
                return driveName;

            string fileOnlyName = Path.GetFileNameWithoutExtension(driveName);
            string fileExtension = Path.GetExtension(driveName);
            // This loop has no upper bound and ends only when a free name turns up. With "a.txt"
            // and one numbered copy already taken, it tries counts 1, 2, ... in order and returns
            // the first unused one.
            for (int i = 0; ; i++)
            {
                string testDriveName = FileSystemUtils.FileNameWithCount(fileOnlyName, fileExtension, i+1);
                if (!files.ContainsKey(testDriveName.ToLower()))
                    return testDriveName;
            }
        }

        /// <summary>
        /// The parameter is the metadata-match flag, so true means the server listing was
        /// unchanged.
        /// </summary>
        String StringForMetadataMatch(bool serverCacheHit)
        {
            if (!serverCacheHit) return "miss";
            return "match";
        }

        String StringForServerCacheState(String serverCacheState)
        {
            // A null cache state means the server reported none.
            if (serverCacheState == null) return "unsupported";
            return serverCacheState;
        }
        #endregion
    }

    public class MatchedFileItems
    {
        public MatchedFileItems(List<FileItem> matchedItems, bool refreshing)
        {
            MatchedItems = matchedItems;
            Refreshing = refreshing;
        }

        public List<FileItem> MatchedItems { get; private set; }
        public bool Refreshing { get; private set; }
    }
}
