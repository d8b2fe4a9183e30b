using System;
using System.IO;
using System.IO.Enumeration;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using Galsatec.Logging;

namespace Galsatec.Utils;

/// <summary>
/// Calls into Windows. The shell notifications are best effort: a failure is logged, never
/// thrown, so a missed Explorer refresh cannot break the caller.
/// </summary>
public static class NativeMethods
{
    // SHChangeNotify events and flags (shlobj.h)
    private const uint SHCNE_DRIVEREMOVED = 0x00000080;
    private const uint SHCNE_DRIVEADD = 0x00000100;
    private const uint SHCNE_UPDATEDIR = 0x00001000;
    private const uint SHCNE_UPDATEITEM = 0x00002000;
    private const uint SHCNE_ASSOCCHANGED = 0x08000000;
    private const uint SHCNF_IDLIST = 0x0000;
    private const uint SHCNF_PATHW = 0x0005;
    private const uint SHCNF_FLUSHNOWAIT = 0x3000;

    // WM_DEVICECHANGE (dbt.h)
    private const int WM_DEVICECHANGE = 0x0219;
    private const int DBT_DEVICEARRIVAL = 0x8000;
    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
    private const int DBT_DEVTYP_VOLUME = 0x0002;
    private static readonly IntPtr HWND_BROADCAST = new(0xffff);
    private const int SMTO_ABORTIFHUNG = 0x0002;

    private const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x0004;

    [DllImport("shell32.dll")]
    public static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHChangeNotify")]
    private static extern void SHChangeNotifyPath(uint wEventId, uint uFlags, string dwItem1, IntPtr dwItem2);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetLongPathNameW(string lpszShortPath, StringBuilder lpszLongPath, uint cchBuffer);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileExW(string lpExistingFileName, string lpNewFileName, int dwFlags);

    [DllImport("dnsapi.dll")]
    private static extern bool DnsFlushResolverCache();

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SendMessageTimeoutW(IntPtr hWnd, int msg, IntPtr wParam, ref DEV_BROADCAST_VOLUME lParam, int fuFlags, int uTimeout, out IntPtr lpdwResult);

    [DllImport("cryptui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUIDlgViewCertificateW(ref CRYPTUI_VIEWCERTIFICATE_STRUCT pCertViewInfo, out bool pfPropertiesChanged);

    [StructLayout(LayoutKind.Sequential)]
    private struct DEV_BROADCAST_VOLUME
    {
        public int dbcv_size;
        public int dbcv_devicetype;
        public int dbcv_reserved;
        public int dbcv_unitmask;
        public short dbcv_flags;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CRYPTUI_VIEWCERTIFICATE_STRUCT
    {
        public int dwSize;
        public IntPtr hwndParent;
        public int dwFlags;
        public string szTitle;
        public IntPtr pCertContext;
        public IntPtr rgszPurposes;
        public int cPurposes;
        public IntPtr pCryptProviderData;
        public bool fpCryptProviderDataTrustedUsage;
        public int idxSigner;
        public int idxCert;
        public bool fCounterSigner;
        public int idxCounterSigner;
        public int cStores;
        public IntPtr rghStores;
        public int cPropSheetPages;
        public IntPtr rgPropSheetPages;
        public int nStartPage;
    }

    /// <summary>
    /// Tells Explorer a folder changed. notifyShell asks it to list the folder's contents again;
    /// otherwise only the folder item itself is updated. A path without a drive letter, such as
    /// "\Share\Folder", is a path on the Galsatec drive. A null path is ignored.
    /// </summary>
    public static void SendChangedNotificationForDirectory(string path, bool notifyShell = true)
    {
        if (path == null)
        {
            return;
        }

        NotifyShell(notifyShell ? SHCNE_UPDATEDIR : SHCNE_UPDATEITEM, FullPathOnDrive(path));
    }

    /// <summary>
    /// Tells Explorer a file changed; refreshParent also has the folder holding it listed again,
    /// which brings back an item Explorer had dropped. Paths are read as for folders.
    /// </summary>
    public static void SendChangedNotificationForFile(string path, bool refreshParent = false)
    {
        if (path == null)
        {
            return;
        }

        string fullPath = FullPathOnDrive(path);
        NotifyShell(SHCNE_UPDATEITEM, fullPath);

        string parent = Path.GetDirectoryName(fullPath);
        if (refreshParent && parent != null)
        {
            NotifyShell(SHCNE_UPDATEDIR, parent);
        }
    }

    /// <summary>
    /// Has Explorer reread a folder's desktop.ini icon.
    /// </summary>
    public static void RefreshFolderIcon(string path)
    {
        NotifyShell(SHCNE_UPDATEITEM, path);
    }

    /// <summary>
    /// Has Explorer redraw every icon, which picks up changed overlay icons.
    /// </summary>
    public static void RefreshWindowsExplorer()
    {
        try
        {
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }
        catch (Exception e)
        {
            Logger.w("NativeMethods: Failed to refresh Explorer. Reason: " + e.Message);
        }
    }

    /// <summary>
    /// Shows the new label of the drive (e.g. "X:\" or "X:") in Explorer.
    /// </summary>
    public static void RefreshVolumeLabelForDriveLetter(string driveLetter)
    {
        if (string.IsNullOrEmpty(driveLetter))
        {
            return;
        }

        NotifyShell(SHCNE_UPDATEITEM, DriveRoot(driveLetter[0]));
    }

    public static void BroadcastDriveMounted(char driveLetter)
    {
        BroadcastVolumeChange(driveLetter, DBT_DEVICEARRIVAL, SHCNE_DRIVEADD);
    }

    public static void BroadcastDriveUnMounted(char driveLetter)
    {
        BroadcastVolumeChange(driveLetter, DBT_DEVICEREMOVECOMPLETE, SHCNE_DRIVEREMOVED);
    }

    /// <summary>
    /// The long form of a path that may hold short (8.3) names, such as "X:\PATHTO~1\a.txt".
    /// A path with neither a drive letter nor a UNC prefix, a path that does not exist, and any
    /// failure give the path back unchanged.
    /// </summary>
    public static string GetRealPath(string path)
    {
        if (string.IsNullOrEmpty(path) || !(HasDriveLetter(path) || path.StartsWith(@"\\")))
        {
            return path;
        }

        try
        {
            var buffer = new StringBuilder(260);
            uint length = GetLongPathNameW(path, buffer, (uint)buffer.Capacity);
            if (length > buffer.Capacity)
            {
                buffer = new StringBuilder((int)length);
                length = GetLongPathNameW(path, buffer, (uint)buffer.Capacity);
            }

            return length == 0 ? path : buffer.ToString();
        }
        catch (Exception e)
        {
            Logger.w("NativeMethods: Failed to resolve the real path of '" + path + "'. Reason: " + e.Message);
            return path;
        }
    }

    /// <summary>
    /// File name matching as a Windows file system does it for a directory listing: '*' and '?'
    /// plus the DOS forms '&lt;', '&gt;' and '"' into which Windows has already turned a pattern
    /// such as "*.*" before it reaches the drive.
    /// </summary>
    public static bool IsDOSWildcardMatch(string fileName, string wildcardPattern, bool ignoreCase)
    {
        return FileSystemName.MatchesWin32Expression(wildcardPattern, fileName, ignoreCase);
    }

    /// <summary>
    /// Marks the file to be deleted by Windows at the next restart; false when Windows refuses
    /// (the registry entry behind it needs administrator rights).
    /// </summary>
    public static bool DeleteFileAtShutdown(string path)
    {
        try
        {
            if (MoveFileExW(path, null, MOVEFILE_DELAY_UNTIL_REBOOT))
            {
                return true;
            }

            Logger.w($"NativeMethods: Cannot delete '{path}' at restart. Error={Marshal.GetLastWin32Error()}");
        }
        catch (Exception e)
        {
            Logger.w($"NativeMethods: Cannot delete '{path}' at restart. Reason: {e.Message}");
        }

        return false;
    }

    /// <summary>
    /// Empties the Windows DNS client cache, so the next lookup asks the DNS server again.
    /// </summary>
    public static bool FlushDNSCache()
    {
        try
        {
            bool flushed = DnsFlushResolverCache();
            Logger.i("NativeMethods: DNS cache flushed=" + flushed);
            return flushed;
        }
        catch (Exception e)
        {
            Logger.w("NativeMethods: Failed to flush the DNS cache. Reason: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Shows the Windows certificate dialog for the certificate, modal to owner when it has a
    /// window handle.
    /// </summary>
    public static void ShowCertificate(Window owner, string title, X509Certificate2 certificate)
    {
        try
        {
            var viewInfo = new CRYPTUI_VIEWCERTIFICATE_STRUCT
            {
                dwSize = Marshal.SizeOf<CRYPTUI_VIEWCERTIFICATE_STRUCT>(),
                hwndParent = owner == null ? IntPtr.Zero : new WindowInteropHelper(owner).Handle,
                szTitle = title,
                pCertContext = certificate.Handle
            };
            if (!CryptUIDlgViewCertificateW(ref viewInfo, out _))
            {
                Logger.w("NativeMethods: Certificate dialog failed. Error=" + Marshal.GetLastWin32Error());
            }
        }
        catch (Exception e)
        {
            Logger.w("NativeMethods: Failed to show the certificate. Reason: " + e.Message);
        }
    }

    private static void BroadcastVolumeChange(char driveLetter, int deviceEvent, uint shellEvent)
    {
        try
        {
            var volume = new DEV_BROADCAST_VOLUME
            {
                dbcv_size = Marshal.SizeOf<DEV_BROADCAST_VOLUME>(),
                dbcv_devicetype = DBT_DEVTYP_VOLUME,
                dbcv_unitmask = 1 << (char.ToUpperInvariant(driveLetter) - 'A')
            };
            SendMessageTimeoutW(HWND_BROADCAST, WM_DEVICECHANGE, new IntPtr(deviceEvent), ref volume, SMTO_ABORTIFHUNG, 1000, out _);
        }
        catch (Exception e)
        {
            Logger.w($"NativeMethods: Failed to broadcast a change of drive {driveLetter}:. Reason: {e.Message}");
        }

        NotifyShell(shellEvent, DriveRoot(driveLetter));
    }

    private static void NotifyShell(uint shellEvent, string path)
    {
        try
        {
            SHChangeNotifyPath(shellEvent, SHCNF_PATHW | SHCNF_FLUSHNOWAIT, path, IntPtr.Zero);
        }
        catch (Exception e)
        {
            Logger.w($"NativeMethods: Failed to notify Explorer about '{path}'. Reason: {e.Message}");
        }
    }

    private static string FullPathOnDrive(string path)
    {
        return HasDriveLetter(path) || path.StartsWith(@"\\") ? path : DriveUtils.DrivePathForPath(path);
    }

    private static bool HasDriveLetter(string path)
    {
        return path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0]);
    }

    private static string DriveRoot(char driveLetter)
    {
        return char.ToUpperInvariant(driveLetter) + @":\";
    }
}
