/*
 * Looks up the shell icon for a file name's extension, converts it to a WPF ImageSource, and
 * caches the result per extension so each extension reaches the shell only once. IconReader calls
 * SHGetFileInfo with the use-file-attributes flag, so the shell answers from the extension alone
 * without needing a real file, and the native icon handle is released once copied. Any failure is
 * logged and gives null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Galsatec.Managers {
	public static class FileIconManager {
		private static readonly Dictionary<string, ImageSource> ExtensionToImageCache =
			new Dictionary<string, ImageSource>();

		public static ImageSource IconForFilename(string fileName) {
			try {
				string? extension = Path.GetExtension(fileName);
				if (string.IsNullOrWhiteSpace(extension)) {
					// Names without an extension share this key. Passed to the shell, it has no
					// extension, so it yields the shell's generic icon.
					extension = "__GALSATEC_ICON_UNKNOWN__";
				}
				if (ExtensionToImageCache.TryGetValue(extension, out ImageSource? result)) {
					return result;
				}
				// Cached only after a successful conversion; an exception returns null without
				// adding an entry, so the next call tries again.
				ImageSource bitmapSource = ToImageSource(IconReader.GetFileIcon(extension, IconReader.IconSize.Large, false));
				ExtensionToImageCache.Add(extension, bitmapSource);
				return bitmapSource;
			} catch (Exception e) {
				Logging.Logger.w($"FileIconManager: Failed to get icon for {fileName}. Reason:{e.Message}");
				return null;
			}
		}

		private static ImageSource ToImageSource(this System.Drawing.Icon icon) {
			// Int32Rect.Empty takes the whole icon rather than a cropped region.
			return Imaging.CreateBitmapSourceFromHIcon(
				icon.Handle,
				System.Windows.Int32Rect.Empty,
				BitmapSizeOptions.FromEmptyOptions());
		}

		private static class IconReader {
			public enum IconSize {
				Large = 0,
				Small = 1
			}

			public static System.Drawing.Icon GetFileIcon(string name, IconSize size, bool linkOverlay) {
				Shell32.Shfileinfo shfi = new Shell32.Shfileinfo();
				uint flags = (uint)(Shell32.ShgfiIcon | Shell32.ShgfiUsefileattributes);
				if (linkOverlay) flags += Shell32.ShgfiLinkoverlay;
				// The large flag is zero, so Large adds nothing and the shell's default large size
				// is used.
				flags = IconSize.Small == size ?
						flags + Shell32.ShgfiSmallicon :
						flags + Shell32.ShgfiLargeicon;
				Shell32.GetFileInfo(name, Shell32.FileAttributeNormal, ref shfi,
					(uint)Marshal.SizeOf(shfi), flags);
				// Icon.FromHandle does not own the handle, so the icon is cloned before the native
				// handle is destroyed on the next line.
				System.Drawing.Icon icon = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(shfi.hIcon).Clone();
				User32.DestroyIconForHandle(shfi.hIcon);
				return icon;
			}
		}

		private static class Shell32 {
			private const int MaxPath = 256;

			public const uint ShgfiIcon = 0x000000100;     // get icon
			public const uint ShgfiLinkoverlay = 0x000008000;// Add the link overlay to the icon
			public const uint ShgfiLargeicon = 0x000000000;     // get large icon
			public const uint ShgfiSmallicon = 0x000000001;     // get small icon
			public const uint ShgfiUsefileattributes = 0x000000010;     // use passed dwFileAttribute
			public const uint FileAttributeNormal = 0x00000080;

			#region Structs
			/// <summary>
			/// Marshalled sequentially in this field order, and its marshalled size is passed as
			/// cbFileInfo.
			/// </summary>
			[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
			public struct Shfileinfo {
				private const int Namesize = 80;
				public readonly IntPtr hIcon;
				private readonly int iIcon;
				private readonly uint dwAttributes;
				[MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxPath)]
				private readonly string szDisplayName;
				[MarshalAs(UnmanagedType.ByValTStr, SizeConst = Namesize)]
				private readonly string szTypeName;
			};
			#endregion

			[DllImport("Shell32.dll", CharSet = CharSet.Unicode)]
			private static extern IntPtr SHGetFileInfo([MarshalAs(UnmanagedType.LPWStr)] string pszPath, uint dwFileAttributes, ref Shfileinfo psfi, uint cbFileInfo, uint uFlags);

			/// <summary>
			/// Returns IntPtr.Zero when the call throws, for example if the DLL cannot be loaded.
			/// </summary>
			public static IntPtr GetFileInfo(string pszPath, uint dwFileAttributes, ref Shfileinfo psfi, uint cbFileInfo, uint uFlags) {
				try {
					return SHGetFileInfo(pszPath, dwFileAttributes, ref psfi, cbFileInfo, uFlags);
				} catch (Exception e) {
					Logging.Logger.e("Failed to get file info for " + pszPath + ". Reason: " + e.Message);
					return IntPtr.Zero;
				}
			}
		}

		private static class User32 {
			[DllImport("User32.dll")]
			private static extern int DestroyIcon(IntPtr hIcon);

			/// <summary>
			/// Returns -1 when the native call throws, in place of its own result.
			/// </summary>
			public static int DestroyIconForHandle(IntPtr hIcon) {
				try {
					return DestroyIcon(hIcon);
				} catch (Exception e) {
					Logging.Logger.e("Failed to release memory for icon. Reason: " + e.Message);
					return -1;
				}
			}
		}
	}
}
