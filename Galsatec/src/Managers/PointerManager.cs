using Galsatec.Logging;
using Galsatec.Managers.FileSystem;
using Galsatec.Models;
using Galsatec.Settings;
using Galsatec.Utils;
using System;
using System.Collections.Generic;
using System.IO;

namespace Galsatec.Managers {
	internal class PointerManager {
		/// <summary>
		/// The list reference is replaced on refresh, but callers lock the current instance. A
		/// reader can still hold the lock on the old list while a writer locks the new one.
		/// </summary>
		private static List<GalsatecPointer> PointerList = new List<GalsatecPointer>();
		private static readonly object lockObject = new object();
		private static bool isRefreshing {
			get {
				lock (lockObject) {
					return _isRefreshing;
				}
			}
			set {
				lock (lockObject) {
					_isRefreshing = value;
				}
			}
		}
		private static bool _isRefreshing = false;

		public static void StartUp() {
			ThreadUtils.RunActionInBackground(() => {
				Logger.i("PointerManager: Starting Up");

				// The directory is removed and created again to clear issues which may have prevented
				// it from being created correctly ie. if the app prematurely killed D+D won't have
				// finished creating the drive and the target directory would not have been created
				// when the app is next started. Thus, a subsequent file access will fail.
				try {
					// Deleting first clears any half-made directory left by an earlier run that
					// was killed. A failed delete is only logged, and creation is still tried.
					if (Directory.Exists(SystemSettings.Pointers.Directory)) {
						Directory.Delete(SystemSettings.Pointers.Directory, true);
					}
				}
				catch (Exception e) {
					Logger.e("PointerManager: Start up - failed to delete pointer directory. Error=" + e.Message);
				}
				Utils.DriveUtils.CreateDirectoryWithAttributes(SystemSettings.Pointers.Directory, SystemSettings.Pointers.DirectoryAttributes, false);

				// Now retrieve the pointers
				isRefreshing = true;
				retrievePointersFromShares();
				isRefreshing = false;

				// Monitor drive changes and refresh the pointer symlinks
				Configuration.OnDriveConfigChanged += Configuration_OnDriveConfigChangedListener;
			});
		}

		public static GalsatecPointer? PointerWithShareId(string? shareId) {
			lock (PointerList) {
				foreach (GalsatecPointer pointer in PointerList) {
					if (string.Equals(pointer.ShareId, shareId)) {
						Logger.d1("PointerManager: Found existing share pointer: " + pointer.Name);
						return pointer;
					}
				}
				return null;
			}
		}

		public static void InvalidatePointers(string? driveLetter) {
			// A call made while a refresh is running is dropped, not queued. A drive change during
			// a refresh can be missed.
			if (isRefreshing) {
				// Already refreshing
				return;
			}

			isRefreshing = true;
			ThreadUtils.RunActionInBackground(() => {
				// Just update the pointers with the new drive path
				lock (PointerList) {
					foreach (GalsatecPointer pointer in PointerList) {
						// Only the drive path of existing pointers is updated. The pointer set
						// itself is not rebuilt here.
						pointer.Invalidate(driveLetter);
					}
				}

				isRefreshing = false;
			});
		}

		#region Private Methods
		private static void Configuration_OnDriveConfigChangedListener(string? newDriveLetter) {
			InvalidatePointers(newDriveLetter);
		}

		private static void retrievePointersFromShares() {
			isRefreshing = true;

			// Use a temporary list the pointer list at all times
			List<GalsatecShare> shares = FileSystemManager.MountedShares;
			string driveLetter = Configuration.DriveLetter;
			// The pointer set is built in a separate list and swapped in whole, so readers never
			// see a half-built set.
			List<GalsatecPointer> safePointers = new List<GalsatecPointer>();

			foreach (GalsatecShare share in shares) {
				if (share.Pointers is not null) {
					foreach (GalsatecShare pointerShare in share.Pointers) {
						// Create the new pointer (imporantly, make sure `driveLetter` is correctly set)
						GalsatecPointer newPointer = new GalsatecPointer(pointerShare, driveLetter);
						if (newPointer.IsValid == false) {
							Logger.w($"PointerManager: Skipping invalid pointer: {newPointer.ShareName}");
							continue;
						}
						// Check for existing pointer
						if (safePointers.Contains(newPointer)) {
							continue;
						}

						// Check whether `newPointer` is a duff pointer as a result of a bug which
						// caused unlimited share pointers, by testing whether the target share exists
						if (isDuffPointer(shares, newPointer.ShareId)) {
							Logger.w($"PointerManager: Skipping duff pointer: {newPointer.ShareName}");
							continue;
						}

						safePointers.Add(newPointer);
					}
				}
			}

			// Only now is it safe to update the pointers
			lock (PointerList) {
				PointerList = safePointers;
			}
			isRefreshing = false;
		}

		/// <summary>
		/// A pointer is kept only if its ShareId matches a mounted share. This is a linear scan, so
		/// each pointer costs O(shares).
		/// </summary>
		private static bool isDuffPointer(List<GalsatecShare> shares, string? shareId) {
			for (int i = 0; i < shares.Count; ++i) {
				if (string.Equals(shares[i].ShareId, shareId)) {
					// Valid pointer
					return false;
				}
			}
			// Duff pointer, probably the result of a bug that created unlimited pointers
			return true;
		}
		#endregion
	}
}
