/*
 * Keeps a list of pointer entries built from the pointer lists of the mounted shares. At startup
 * it recreates the pointers directory, builds the list, and subscribes to drive-configuration
 * changes; each change invalidates every pointer against the new drive letter. IsRefreshing stops
 * invalidation from overlapping with a build or with another invalidation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Galsatec.Logging;
using Galsatec.Models;
using WelriNia;
using Galsatec.Settings;
using Galsatec.Utils;

namespace Galsatec.Managers.FileSystem
{
    class PointerManager
    {
        /// <summary>
        /// Replaced as a whole, never edited in place, by RetrievePointersFromShares.
        /// </summary>
        private static List<GalsatecPointer> PointerList = new List<GalsatecPointer>();
        private static readonly object lockObject = new object();

        /// <summary>
        /// Read and written only through IsRefreshing, which takes lockObject.
        /// </summary>
        private static bool _isRefreshing = false;
        private static bool IsRefreshing
        {
            get
            {
                lock (lockObject)
                {
                    return _isRefreshing;
                }
            }
            set
            {
                lock (lockObject)
                {
                    _isRefreshing = value;
                }
            }
        }

        /// <summary>
        /// A failure to delete the old directory is logged and startup goes on to recreate it.
        /// </summary>
        public static void StartUp()
        {
            ThreadUtils.RunActionInBackground(() =>
            {
                Logger.i("PointerManager: Starting Up");

                try
                {
                    if (Directory.Exists(SystemSettings.Pointers.Directory))
                    {
                        Directory.Delete(SystemSettings.Pointers.Directory, true);
                    }
                }
                catch(Exception e)
                {
                    Logger.e("PointerManager: Start up - failed to delete pointer directory. Error=" + e.Message);
                }

                DriveUtils.CreateDirectoryWithAttributes(SystemSettings.Pointers.Directory, SystemSettings.Pointers.DirectoryAttributes);

                // While this is set, InvalidatePointers calls return without doing anything.
                IsRefreshing = true;
                RetrievePointersFromShares();
                IsRefreshing = false;

                // Use this listener in-case we go for shared drive...
                Configuration.OnDriveConfigChanged += Configuration_OnDriveConfigChangedListener;
            });
        }

        /// <summary>
        /// Linear search with ordinal comparison; returns the first match, or null when no pointer
        /// has that share id.
        /// </summary>
        public static GalsatecPointer PointerWithShareId(string shareId)
        {
            lock (PointerList)
            {
                foreach (GalsatecPointer pointer in PointerList)
                {
                    if (string.Equals(pointer.ShareId, shareId))
                    {
                        Logger.d1("PointerManager: Found existing share pointer: " + pointer.Name);
                        return pointer;
                    }
                }

                return null;
            }
        }

        public static void InvalidatePointers(string driveLetter)
        {
            // A call that arrives while a build or invalidation is running does nothing at all,
            // rather than waiting for it.
            if(IsRefreshing)
            {
                return;
            }

            // Set before the background work is queued, so a second call made straight afterwards
            // is also turned away.
            IsRefreshing = true;
            ThreadUtils.RunActionInBackground(() =>
            {
                lock (PointerList)
                {
                    foreach (GalsatecPointer pointer in PointerList)
                    {
                        pointer.Invalidate(driveLetter);
                    }
                }
                IsRefreshing = false;
            });
          
        }

        private static void Configuration_OnDriveConfigChangedListener(string newDriveLetter)
        {
            InvalidatePointers(newDriveLetter);
        }

        // Helper Functions

        private static void RetrievePointersFromShares()
        {
            // Builds a fresh list from every mounted share's pointers. It skips invalid pointers,
            // repeats, and pointers whose target share id is not among the mounted shares.
            IsRefreshing = true;
            var shares = FileSystemManager.MountedShares;
            var driveLetter = Configuration.DriveLetter;

            var pointers = new List<GalsatecPointer>();
            foreach (GalsatecShare share in shares)
            {
                var sharePointers = share.Pointers;

                if (sharePointers != null)
                {
                    foreach (GalsatecShare sharePointer in sharePointers)
                    {
                        var galsatecPointer = new GalsatecPointer(sharePointer, driveLetter);

                        if (!galsatecPointer.IsValid)
                        {
                            Logger.w("PointerManager: Skipping invalid pointer: " + galsatecPointer.ShareName);
                            continue;
                        }

                        // Relies on GalsatecPointer equality to drop repeats from several shares.
                        if (pointers.Contains(galsatecPointer))
                        {
                            continue;
                        }

                        // For example, a pointer whose share id matches no mounted share is
                        // dropped as duff.
                        if (IsDuffPointer(shares, galsatecPointer.ShareId))
                        {
                            Logger.w("PointerManager: Skipping duff pointer: " + galsatecPointer.ShareName);
                            continue;
                        }

                        pointers.Add(galsatecPointer);
                    }
                }
            }

            // The finished list is swapped in at once, so readers never see a half-built list.
            lock (PointerList)
            {
                PointerList = pointers;
            }
            IsRefreshing = false;
        }
        
        /// <summary>
        /// Returns true when no mounted share has the given id; with an empty share list, every
        /// pointer is duff.
        /// </summary>
        private static bool IsDuffPointer(List<GalsatecShare> shares, string shareId)
        {
            foreach (GalsatecShare share in shares)
            {
                if (string.Equals(share.ShareId, shareId))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
