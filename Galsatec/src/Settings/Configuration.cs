using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Galsatec.Logging;
using Galsatec.Models;
using Galsatec.Utils;
using WelriNia;
using UserSettings = Galsatec.Properties.Settings;

namespace Galsatec.Settings;

/// <summary>
/// The settings the user sees and changes, and what the administrator fixes for them. Each value
/// comes from the administrator's registry entry when there is one (WindowsRegistrySettings),
/// otherwise from the user's own settings (Properties.Settings); a setter writes the user's
/// setting and saves it. The IsUserCanChange* flags tell whether the administrator left a
/// setting to the user. Also answers what the app and the device are (version, OS, device id).
/// </summary>
internal static class Configuration
{
    /// <summary>Raised with the new letter when the drive letter changes.</summary>
    public static event OnDriveLetterChanged OnDriveConfigChanged;

    /// <summary>Raised with the old location when the cache location changes.</summary>
    public static event Galsatec.Settings.OnCacheLocationChanged OnCacheLocationChanged;

    /// <summary>Raised when a setting changes later than its setter returned (one written with elevation).</summary>
    public static event AsynchronousSettingChangedCallback AsynchronousSettingChanged;

    private static UserSettings User => UserSettings.Default;

    /// <summary>
    /// Writes the user's settings to disk, then their name=value backup beside the database, which
    /// is what restores them when the settings file is lost or broken.
    /// </summary>
    public static void Save()
    {
        try
        {
            User.Save();
        }
        catch (Exception ex)
        {
            Logger.e("Configuration: Failed to save settings. Reason: " + ex.Message);
            return;
        }

        ConfigurationUtils.Backup();
    }

    //
    // Drive
    //

    /// <summary>
    /// True when this start found no drive letter saved yet, i.e. the first run for this user.
    /// </summary>
    public static bool IsFirstRun { get; private set; }

    /// <summary>In the form "Z:\"; the administrator's letter when the user may not choose one.</summary>
    public static string DriveLetter
    {
        get
        {
            if (!IsUserCanSelectDriveLetter)
            {
                string adminLetter = DriveUtils.SanitiseDriveLetter(WindowsRegistrySettings.GalsatecDrive);
                if (adminLetter != null)
                {
                    return adminLetter;
                }
            }

            return User.DriveLetter;
        }
    }

    /// <summary>
    /// Settles the drive letter before the first mount. Returns false only when the administrator
    /// fixed a letter that is missing or already taken; the first run takes the administrator's
    /// letter when it is free, otherwise the first free one.
    /// </summary>
    public static bool ChooseDefaultDriveLetter()
    {
        IsFirstRun = string.IsNullOrWhiteSpace(User.DriveLetter);

        string adminLetter = DriveUtils.SanitiseDriveLetter(WindowsRegistrySettings.GalsatecDrive);

        if (!IsUserCanSelectDriveLetter)
        {
            if (adminLetter == null || !DriveUtils.IsDriveLetterAvailable(adminLetter))
            {
                Logger.e($"Configuration: The administrator's drive letter '{WindowsRegistrySettings.GalsatecDrive}' cannot be used");
                return false;
            }

            UpdateDriveLetter(adminLetter, "Administrator");
            return true;
        }

        if (!IsFirstRun)
        {
            return true;
        }

        string letter = (adminLetter != null && DriveUtils.IsDriveLetterAvailable(adminLetter)) ? adminLetter : DriveUtils.GetFirstAvailableDriveLetter();
        if (letter == null)
        {
            Logger.e("Configuration: No drive letter is available");
            return false;
        }

        UpdateDriveLetter(letter, "FirstRun");
        return true;
    }

    public static void UpdateDriveLetter(string driveLetter, string reason)
    {
        string newLetter = DriveUtils.SanitiseDriveLetter(driveLetter);
        if (newLetter == null || string.Equals(newLetter, User.DriveLetter))
        {
            return;
        }

        Logger.i($"Configuration: Drive letter '{User.DriveLetter}' -> '{newLetter}' ({reason})");
        User.DriveLetter = newLetter;
        Save();

        OnDriveConfigChanged?.Invoke(newLetter);
    }

    public static bool IsUserCanSelectDriveLetter => WindowsRegistrySettings.IsUserCanChangeDriveLetter;

    public static bool IsUserCanSelectDriveType => WindowsRegistrySettings.IsUserCanChangeDriveType;

    public static bool IsUseRemovableDrive
    {
        get => IsUserCanSelectDriveType ? User.UseRemovableDrive : WindowsRegistrySettings.IsRemovableDriveType;
        set { User.UseRemovableDrive = value; Save(); }
    }

    /// <summary>The administrator's label, else the one last set (by the user or the server), else the default.</summary>
    public static string VolumeLabel
    {
        get
        {
            if (!IsUserCanChangeVolumeLabel)
            {
                return WindowsRegistrySettings.VolumeLabel;
            }

            return string.IsNullOrWhiteSpace(User.VolumeLabel) ? SystemSettings.Drive.VolumeLabel : User.VolumeLabel;
        }
        set { User.VolumeLabel = value; Save(); }
    }

    public static bool IsUserCanChangeVolumeLabel => string.IsNullOrWhiteSpace(WindowsRegistrySettings.VolumeLabel);

    public static bool IsOpenDriveAtStartup
    {
        get => WindowsRegistrySettings.IsOpenDriveAtStartupConfigured ? WindowsRegistrySettings.OpenDriveAtStartup : User.OpenDriveAtStartup;
        set { User.OpenDriveAtStartup = value; Save(); }
    }

    public static bool IsUserCanChangeOpenDriveAtStartup => !WindowsRegistrySettings.IsOpenDriveAtStartupConfigured;

    public static bool UseMyFiles
    {
        get => WindowsRegistrySettings.IsUseMyFilesConfigured ? WindowsRegistrySettings.UseMyFiles : User.UseMyFiles;
        set { User.UseMyFiles = value; Save(); }
    }

    public static bool IsUserCanChangeUseMyFiles => !WindowsRegistrySettings.IsUseMyFilesConfigured;

    public static bool UseOfflineFiles
    {
        get => WindowsRegistrySettings.IsUseOfflineFilesConfigured ? WindowsRegistrySettings.UseOfflineFiles : User.UseOfflineFiles;
        set { User.UseOfflineFiles = value; Save(); }
    }

    public static bool IsUserCanChangeUseOfflineFiles => !WindowsRegistrySettings.IsUseOfflineFilesConfigured;

    public static TimeSpan OfflineFilesRefreshPeriod
    {
        get => User.OfflineFilesRefreshPeriod;
        set { User.OfflineFilesRefreshPeriod = value; Save(); }
    }

    public static bool IsDisplayWindowsShortcuts
    {
        get => WindowsRegistrySettings.IsShowWindowsShortcutsConfigured ? WindowsRegistrySettings.ShowWindowsShortcuts : User.DisplayWindowsShortcuts;
        set { User.DisplayWindowsShortcuts = value; Save(); }
    }

    public static bool IsUserCanChangeDisplayWindowsShortcuts => !WindowsRegistrySettings.IsShowWindowsShortcutsConfigured;

    /// <summary>Only the shares the administrator lists are mounted; no list means all.</summary>
    public static bool IsShareEnabled(GalsatecShare share)
    {
        List<string> enabledShares = WindowsRegistrySettings.EnabledShares;
        if (enabledShares == null || enabledShares.Count == 0)
        {
            return true;
        }

        return enabledShares.Any(name => string.Equals(name, share.Name, StringComparison.OrdinalIgnoreCase) ||
                                         string.Equals(name, share.ShareId, StringComparison.OrdinalIgnoreCase));
    }

    //
    // Cache
    //

    /// <summary>
    /// The cache directory: a "cache" folder inside the location the administrator or the user
    /// chose, else the default under %LOCALAPPDATA%\Galsatec. Setting it takes the chosen folder.
    /// </summary>
    public static string CacheLocation
    {
        get
        {
            string location = WindowsRegistrySettings.CacheLocation ?? User.CacheLocation;
            return string.IsNullOrWhiteSpace(location) ? SystemSettings.Cache.DefaultDirectory : Path.Combine(location, SystemSettings.Cache.Name);
        }
        set
        {
            string oldLocation = CacheLocation;
            User.CacheLocation = value;
            Save();

            if (!string.Equals(oldLocation, CacheLocation, StringComparison.OrdinalIgnoreCase))
            {
                Logger.i($"Configuration: Cache location '{oldLocation}' -> '{CacheLocation}'");
                OnCacheLocationChanged?.Invoke(oldLocation);
            }
        }
    }

    public static bool UserCanChangeCacheLocation => !WindowsRegistrySettings.IsCacheLocationConfigured;

    public static TimeSpan CacheFileExpiry
    {
        get => WindowsRegistrySettings.IsCacheExpiryTimeConfigured ? WindowsRegistrySettings.CacheExpiryTime : User.CacheFileExpiry;
        set { User.CacheFileExpiry = value; Save(); }
    }

    public static bool IsUserCanChangeCacheFileExpiry => !WindowsRegistrySettings.IsCacheExpiryTimeConfigured;

    public static bool IsClearCacheOnExit
    {
        get => WindowsRegistrySettings.IsClearCacheOnExitConfigured ? WindowsRegistrySettings.ClearCacheOnExit : User.ClearCacheOnExit;
        set { User.ClearCacheOnExit = value; Save(); }
    }

    public static bool IsUserCanChangeClearCacheOnExit => !WindowsRegistrySettings.IsClearCacheOnExitConfigured;

    public static bool PreserveWorkingFilesOnSignOut
    {
        get => WindowsRegistrySettings.IsPreserveWorkingFilesOnSignOutConfigured ? WindowsRegistrySettings.PreserveWorkingFilesOnSignOut : User.PreserveWorkingFilesOnSignOut;
        set { User.PreserveWorkingFilesOnSignOut = value; Save(); }
    }

    public static bool IsUserCanChangePreserveWorkingFilesOnSignOut => !WindowsRegistrySettings.IsPreserveWorkingFilesOnSignOutConfigured;

    /// <summary>Set by the administrator only.</summary>
    public static bool IsSignOutOnExit => WindowsRegistrySettings.IsSignOutOnExit;

    //
    // Uploads and downloads
    //

    public static bool IsUploadOnChange
    {
        get => User.UploadOnChange;
        set { User.UploadOnChange = value; Save(); }
    }

    public static bool IsDisableUploadNotifications
    {
        get => WindowsRegistrySettings.IsUploadNotificationsConfigured ? !WindowsRegistrySettings.UploadNotifications : User.DisableUploadNotifications;
        set { User.DisableUploadNotifications = value; Save(); }
    }

    public static bool IsUserCanChangeUploadNotifications => !WindowsRegistrySettings.IsUploadNotificationsConfigured;

    /// <summary>From 1 to SystemSettings.Upload.Workers.Max.</summary>
    public static int NumberOfUploadWorkers
    {
        get => WindowsRegistrySettings.IsMaxUploadsConfigured ? WindowsRegistrySettings.MaxUploads : MathUtils.Clamp(User.NumberOfUploadWorkers, 1, SystemSettings.Upload.Workers.Max);
        set { User.NumberOfUploadWorkers = value; Save(); }
    }

    public static bool IsUserCanChangeNumberOfUploadWorkers => !WindowsRegistrySettings.IsMaxUploadsConfigured;

    public static bool DisableExcessiveDownloadAlerts
    {
        get => WindowsRegistrySettings.IsAlertForExcessiveDownloadsConfigured ? !WindowsRegistrySettings.ShouldAlertForExcessiveDownloads : User.DisableExcessiveDownloadAlerts;
        set { User.DisableExcessiveDownloadAlerts = value; Save(); }
    }

    public static bool UserCanChangeExcessiveDownloadAlerts => !WindowsRegistrySettings.IsAlertForExcessiveDownloadsConfigured;

    /// <summary>Process names the user asked not to be warned about again; kept as one ';'-separated setting.</summary>
    public static List<string> SuppressedExcessiveDownloads
    {
        get => SplitList(User.SuppressedExcessiveDownloads);
        set { User.SuppressedExcessiveDownloads = string.Join(";", value ?? new List<string>()); Save(); }
    }

    /// <summary>Paths or names of processes the user bars from the drive; one ';'-separated setting.</summary>
    public static List<string> UserProcessBlacklist => SplitList(User.UserProcessBlacklist);

    private static List<string> SplitList(string value) =>
        (value ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    public static string LastImportSourceDirectory
    {
        get => User.LastImportSourceDirectory;
        set { User.LastImportSourceDirectory = value; Save(); }
    }

    public static string LastImportDestinationDirectory
    {
        get => User.LastImportDestinationDirectory;
        set { User.LastImportDestinationDirectory = value; Save(); }
    }

    public static bool IsSuppressImportIntroduction
    {
        get => User.SuppressImportIntroduction;
        set { User.SuppressImportIntroduction = value; Save(); }
    }

    /// <summary>The id of the last server event handled, so the event stream resumes after it.</summary>
    public static string LastSSEEventID
    {
        get => User.LastSSEEventID;
        set { User.LastSSEEventID = value; Save(); }
    }

    //
    // Check-outs and Office
    //

    public static bool IsDisableCheckouts
    {
        get => User.DisableCheckouts;
        set { User.DisableCheckouts = value; Save(); }
    }

    public static bool AutoCheckoutOfficeFiles
    {
        get => WindowsRegistrySettings.IsOfficeAutoCheckoutsConfigured ? WindowsRegistrySettings.OfficeAutoCheckouts : User.AutoCheckoutOfficeFiles;
        set { User.AutoCheckoutOfficeFiles = value; Save(); }
    }

    public static bool IsUserCanChangeAutoCheckoutOfficeFiles => !WindowsRegistrySettings.IsOfficeAutoCheckoutsConfigured;

    public static bool UseOfficeAssistWord
    {
        get
        {
            ConfigurationUtils.MigrateOfficeAssist();
            return WindowsRegistrySettings.IsUseOfficeAssistWordConfigured ? WindowsRegistrySettings.UseOfficeAssistWord : User.UseOfficeAssistWord;
        }
        set { User.UseOfficeAssistWord = value; Save(); }
    }

    public static bool IsUserCanChangeOfficeAssistWord => !WindowsRegistrySettings.IsUseOfficeAssistWordConfigured;

    public static bool UseOfficeAssistExcel
    {
        get
        {
            ConfigurationUtils.MigrateOfficeAssist();
            return WindowsRegistrySettings.IsUseOfficeAssistExcelConfigured ? WindowsRegistrySettings.UseOfficeAssistExcel : User.UseOfficeAssistExcel;
        }
        set { User.UseOfficeAssistExcel = value; Save(); }
    }

    public static bool IsUserCanChangeOfficeAssistExcel => !WindowsRegistrySettings.IsUseOfficeAssistExcelConfigured;

    public static bool UseOfficeAssistPowerPoint
    {
        get
        {
            ConfigurationUtils.MigrateOfficeAssist();
            return WindowsRegistrySettings.IsUseOfficeAssistPowerPointConfigured ? WindowsRegistrySettings.UseOfficeAssistPowerPoint : User.UseOfficeAssistPowerPoint;
        }
        set { User.UseOfficeAssistPowerPoint = value; Save(); }
    }

    public static bool IsUserCanChangeOfficeAssistPowerPoint => !WindowsRegistrySettings.IsUseOfficeAssistPowerPointConfigured;

    public static bool OfficeAssistAllowOpen
    {
        get => WindowsRegistrySettings.IsOfficeAssistAllowOpenConfigured ? WindowsRegistrySettings.OfficeAssistAllowOpen : User.OfficeAssistAllowOpen;
        set { User.OfficeAssistAllowOpen = value; Save(); }
    }

    public static bool WebOfficeAssistInitialised
    {
        get => User.WebOfficeAssistInitialised;
        set { User.WebOfficeAssistInitialised = value; Save(); }
    }

    public static bool WebOfficeAssistFileAssociationsConfigured
    {
        get => User.WebOfficeAssistFileAssociationsConfigured;
        set { User.WebOfficeAssistFileAssociationsConfigured = value; Save(); }
    }

    //
    // Sign-in and security
    //

    /// <summary>Null when nobody has signed in.</summary>
    public static string SignedInUsername
    {
        get => string.IsNullOrEmpty(User.SignedInUsername) ? null : User.SignedInUsername;
        set { User.SignedInUsername = value; Save(); }
    }

    /// <summary>The server's token for a device the user chose to trust after a second factor.</summary>
    public static string TrustedCode
    {
        get => User.TrustedCode;
        set { User.TrustedCode = value; Save(); }
    }

    /// <summary>The request-signing keys, encrypted (see SigningKeySettings).</summary>
    public static string EncryptedSigningKeys
    {
        get => User.EncryptedSigningKeys;
        set { User.EncryptedSigningKeys = value; Save(); }
    }

    public static bool IsDisableCertificatePrompts
    {
        get => WindowsRegistrySettings.IsCertificatePromptsConfigured ? !WindowsRegistrySettings.CertificatePrompts : User.DisableCertificatePrompts;
        set { User.DisableCertificatePrompts = value; Save(); }
    }

    public static bool IsUserCanChangeCertificatePrompts => !WindowsRegistrySettings.IsCertificatePromptsConfigured;

    /// <summary>Windows sign-in (Kerberos) can only be offered to a user of a domain.</summary>
    public static bool IsSSOAvailable => !string.Equals(Environment.UserDomainName, Environment.MachineName, StringComparison.OrdinalIgnoreCase);

    public static bool IsSSOAutoSignIn
    {
        get => WindowsRegistrySettings.IsSSOAutoSignInConfigured ? WindowsRegistrySettings.SSOAutoSignIn : User.SSOAutoSignIn;
        set { User.SSOAutoSignIn = value; Save(); }
    }

    public static bool IsUserCanChangeSSOAutoSignIn => !WindowsRegistrySettings.IsSSOAutoSignInConfigured;

    /// <summary>Whether the sign-in window last used Windows sign-in.</summary>
    public static bool IsUseSingleSignOn
    {
        get => User.UseSingleSignOn;
        set { User.UseSingleSignOn = value; Save(); }
    }

    public static bool IsUseSingleSignOnByDefault => WindowsRegistrySettings.IsUseSSOLoginByDefault;

    public static bool UserSelectedDetectRenameThreats
    {
        get => User.UserSelectedDetectRenameThreats;
        set { User.UserSelectedDetectRenameThreats = value; Save(); }
    }

    public static bool UserSelectedDetectExtensionThreats
    {
        get => User.UserSelectedDetectExtensionThreats;
        set { User.UserSelectedDetectExtensionThreats = value; Save(); }
    }

    /// <summary>When the antivirus was last seen up to date.</summary>
    public static DateTime AVLastCheckedUpToDate
    {
        get => User.AVLastCheckedUpToDate;
        set { User.AVLastCheckedUpToDate = value; Save(); }
    }

    //
    // Network and updates
    //

    /// <summary>The user's proxy where the administrator allows one, else the administrator's; null for none.</summary>
    public static string Proxy
    {
        get
        {
            string proxy = IsUserCanChangeProxy && !string.IsNullOrWhiteSpace(User.Proxy) ? User.Proxy : WindowsRegistrySettings.Proxy;
            return string.IsNullOrWhiteSpace(proxy) ? null : proxy;
        }
        set { User.Proxy = value; Save(); }
    }

    public static bool IsUserCanChangeProxy => WindowsRegistrySettings.IsUserCanChangeProxy;

    /// <summary>Set by the administrator only: whether updates are offered at all.</summary>
    public static bool IsAutomaticUpdatesEnabled => WindowsRegistrySettings.IsAutomaticUpdatesEnabled;

    public static bool IsUserCanChangeAutomaticUpdates => !WindowsRegistrySettings.IsAutomaticUpdatesConfigured;

    /// <summary>
    /// Whether the service installs updates (no prompt for the user). The user's choice is a
    /// machine value, so setting it asks for elevation; the change shows later, through
    /// AsynchronousSettingChanged.
    /// </summary>
    public static bool AdminUpdates
    {
        get => WindowsRegistrySettings.IsAdminUpdatesConfigured ? WindowsRegistrySettings.AdminUpdates : WindowsRegistrySettings.UserSelectedAdminUpdates;
        set
        {
            RegistryUtils.HKLM.SetRegistryKeyWithUAC(WindowsRegistrySettings.GalsatecDefaultsKey, "UserSelectedAdminUpdates", value ? "true" : "false", () =>
            {
                AsynchronousSettingChanged?.Invoke();
            });
        }
    }

    public static bool IsUserCanChangeAdminUpdates => !WindowsRegistrySettings.IsAdminUpdatesConfigured;

    //
    // The app and the device
    //

    /// <summary>Major.Minor.Build of the assembly version, e.g. "4.21.0".</summary>
    public static string GetAppVersion()
    {
        Version version = Assembly.GetExecutingAssembly().GetName().Version;
        return $"{version.Major}.{version.Minor}.{version.Build}";
    }

    public static string GetPlatform() => "windows";

    public static string GetOSVersion() => Environment.OSVersion.Version.ToString();

    /// <summary>ProductType "WinNT" is a workstation; "ServerNT" and "LanmanNT" are servers.</summary>
    public static bool IsWindowsServerOS => WindowsRegistrySettings.WindowsProductType is "ServerNT" or "LanmanNT";

    public static bool IsWindowsWorkstationOS => WindowsRegistrySettings.WindowsProductType == "WinNT";

    public static string ProcessArchitecture => RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();

    public static string GetDeviceName() => Environment.MachineName;

    public static string GetDeviceKind() => IsWindowsServerOS ? "server" : "desktop";

    public static string GetUserAgent() => $"Galsatec/{GetAppVersion()} ({GetPlatform()} {GetOSVersion()}; {ProcessArchitecture})";

    /// <summary>The embedded browser presents itself as an ordinary browser on this Windows.</summary>
    public static string WebUserAgent()
    {
        Version os = Environment.OSVersion.Version;
        string platform = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => "Win64; x64",
            Architecture.Arm64 => "Win64; ARM64",
            _ => "Win32",
        };
        return $"Mozilla/5.0 (Windows NT {os.Major}.{os.Minor}; {platform}) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0.0.0 Safari/537.36";
    }

    private static readonly object DeviceIDLock = new();
    private static string _deviceID;

    /// <summary>
    /// The device's id: the one the service keeps for the machine (HKLM\Software\Galsatec,
    /// asked of the service when it cannot be read), else one made for this user and kept in
    /// the user's settings.
    /// </summary>
    public static string DeviceID()
    {
        lock (DeviceIDLock)
        {
            if (string.IsNullOrWhiteSpace(_deviceID))
            {
                _deviceID = RegistryUtils.HKLM.ReadString(@"Software\Galsatec", "DeviceID", false);
            }

            if (string.IsNullOrWhiteSpace(_deviceID))
            {
                _deviceID = User.DeviceID;
            }

            if (string.IsNullOrWhiteSpace(_deviceID))
            {
                _deviceID = WelriNiaComms.RequestDeviceID();
            }

            if (string.IsNullOrWhiteSpace(_deviceID))
            {
                _deviceID = Guid.NewGuid().ToString();
                Logger.w("Configuration: No device id from the service; using one of this user's own");
                User.DeviceID = _deviceID;
                Save();
            }

            return _deviceID;
        }
    }

    public static string WindowsUsername() => Environment.UserName;

    private const int NameUserPrincipal = 8;

    [DllImport("secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetUserNameEx(int nameFormat, StringBuilder userName, ref uint userNameSize);

    private static string _windowsUserUPN;

    /// <summary>
    /// Looks up the Windows user's principal name (user@domain) in the background, which may ask
    /// the domain controller; the callback gets false when there is none.
    /// </summary>
    public static void WindowsUserUPN(bool useCachedValue, WindowsUserUPNCallback callback)
    {
        if (useCachedValue && _windowsUserUPN != null)
        {
            callback?.Invoke(true, _windowsUserUPN);
            return;
        }

        Task.Run(() =>
        {
            string upn = null;
            try
            {
                uint size = 1024;
                var name = new StringBuilder((int)size);
                if (GetUserNameEx(NameUserPrincipal, name, ref size))
                {
                    upn = name.ToString();
                }
                else
                {
                    Logger.w("Configuration: No user principal name. Error=" + Marshal.GetLastWin32Error());
                }
            }
            catch (Exception ex)
            {
                Logger.w("Configuration: Failed to get the user principal name. Reason: " + ex.Message);
            }

            if (!string.IsNullOrEmpty(upn))
            {
                _windowsUserUPN = upn;
            }

            callback?.Invoke(!string.IsNullOrEmpty(upn), upn);
        });
    }
}
