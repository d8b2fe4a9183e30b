/*
 * Loads client-wide defaults from the local-machine registry into static fields and exposes them
 * through properties that are read-only from outside, except KestrelPortNumber. It also writes a
 * readable report of those values for a support bundle. Each getter reaches ReadDefaults, either
 * directly or through another property. ReadDefaults takes a lock and runs
 * ReadDefaultsFromRegistry when the loaded flag is clear, and that pass assigns the fields through
 * the private setters, some of which normalise the value. Many settings come as a pair of a
 * Configured flag and a value, and the value is read only when the flag is set. Invalidate clears
 * the flag and runs the pass again. WriteInfoToSupportBundleStream reads every property and
 * formats each line through the WriteSetting overloads, SourceOfValue and
 * DescriptionForRegistryRoot.
 */
using Galsatec.Logging;
using Galsatec.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Galsatec.Settings
{
    /// <summary>
    /// Caches administrator defaults read from HKLM. Every public getter triggers a one-time load,
    /// so a value is never observed before the registry has been read. Each field initialiser is
    /// the value used when the registry entry is absent.
    /// </summary>
    internal class WindowsRegistrySettings
    {
        /// <summary>
        /// The path is relative to HKLM. Every read in the pass and every presence check in the
        /// support bundle passes it to RegistryUtils.HKLM. DescriptionForRegistryRoot prefixes it
        /// with HKLM\ for display, and the CustomHeaders subkey path is built by appending to it.
        /// Because it is static readonly, the path cannot change for the life of the process.
        /// </summary>
        public static readonly string GalsatecDefaultsKey = @"SOFTWARE\Galsatec\Default";

        /// <summary>
        /// This is the only monitor the class uses. The HasReadRegistry accessors and the load in
        /// ReadDefaults both lock on it. It is private and static, so no outside code can take it
        /// and interfere with the load.
        /// </summary>
        private static readonly object lockObject = new object();

        /// <summary>
        /// Backing flag for HasReadRegistry. False means the next property read will load from the
        /// registry. Only HasReadRegistry touches it, and always while holding lockObject.
        /// </summary>
        private static bool _hasReadDefaults = false;

        /// <summary>
        /// Every access is wrapped in lockObject. A value written by one thread is therefore
        /// visible to the next thread that reads it, which gives the unlocked first check in
        /// ReadDefaults a synchronised read.
        /// </summary>
        private static bool HasReadRegistry
        {
            // Taking the lock only for the read of a single bool keeps the fast path cheap once
            // loading is done. The lock is held only for that one read.
            get { lock (lockObject) { return _hasReadDefaults; } }
            // Only two callers write this. Invalidate writes false, and ReadDefaults writes true
            // just before the registry pass begins.
            set { lock (lockObject) { _hasReadDefaults = value; } }
        }

        /// <summary>
        /// Forces the next read to reload from the registry and performs it at once. Only the
        /// values the new pass assigns change. A setting read under a "Configured" check keeps its
        /// previous value when its registry entry is gone.
        /// </summary>
        public static void Invalidate()
        {
            // Clearing the flag first makes the double check in ReadDefaults pass. The call that
            // follows then performs a full pass on this thread instead of returning at once.
            HasReadRegistry = false;
            // ReadDefaults runs synchronously, so the new values are in place when Invalidate
            // returns, as long as no exception stopped the pass early.
            ReadDefaults();
        }

        /// <summary>
        /// The pass assigns this field on every run, with false as the fallback. After a pass that
        /// gets past its first line, the initialiser no longer matters.
        /// </summary>
        public static bool _OldStyleMounts = false;
        public static bool OldStyleMounts
        {
            get
            {
                // Calling ReadDefaults before returning the field is what makes the first read see
                // registry data. Without that call, this getter would return the field initialiser
                // until some other property happened to trigger the load.
                ReadDefaults();
                return _OldStyleMounts;
            }
            private set
            {
                _OldStyleMounts = value;
            }
        }

        /// <summary>
        /// The pass assigns this on every run, straight after OldStyleMounts, and also uses false
        /// as the fallback.
        /// </summary>
        static private bool _softwareRender = false;
        public static bool SoftwareRender
        {
            get
            {
                ReadDefaults();
                return _softwareRender;
            }
            private set
            {
                _softwareRender = value;
            }
        }

        /// <summary>
        /// Null here means that the value has not been read yet or that ProductType was absent. The
        /// getter turns null into UNKNOWN.
        /// </summary>
        static private string? _windowsProductType = null;
        public static String WindowsProductType
        {
            get
            {
                ReadDefaults();
                // A missing product type is reported as "UNKNOWN". This getter never returns null.
                if ( _windowsProductType == null )
                {
                    // The text is stored in the field, not only returned, so later reads return
                    // UNKNOWN directly. If a re-read after Invalidate again finds no ProductType,
                    // the pass does not assign the field, and UNKNOWN stays in place.
                    _windowsProductType = "UNKNOWN";
                }

                return _windowsProductType;
            }
            private set
            {
                _windowsProductType = value;
            }
        }

        /// <summary>
        /// Returns the configured server only when ServerFixed is true and the server string is
        /// non-empty. Otherwise it returns null, so callers can treat null as "the user may choose
        /// the server".
        /// </summary>
        public static string? ServerFixedAddress
        {
            get
            {
                // Reading ServerFixed triggers the load, so DefaultGalsatecServer is already
                // populated when it is checked on the next line.
                if ( ServerFixed )
                {
                    // The null-conditional turns this into a lifted int? comparison. A null server
                    // gives null > 0, which evaluates to false. Both a null server and an empty
                    // string therefore fall through to the final return of null.
                    if ( DefaultGalsatecServer?.Length > 0 )
                    {
                        return DefaultGalsatecServer;
                    }
                }

                return null;
            }
        }

        static private bool _serverFixed = false;
        public static bool ServerFixed
        {
            get
            {
                ReadDefaults();
                return _serverFixed;
            }
            private set
            {
                _serverFixed = value;
            }
        }

        /// <summary>
        /// The pass assigns this on every run straight from ReadString, with no Configured check. A
        /// re-read after the entry is removed stores whatever ReadString then returns, not the
        /// earlier server.
        /// </summary>
        static private string? _defaultGalsatecServer = null;
        public static String? DefaultGalsatecServer
        {
            get
            {
                ReadDefaults();
                return _defaultGalsatecServer;
            }
            private set
            {
                _defaultGalsatecServer = value;
            }
        }

        /// <summary>
        /// Starts as an empty list. After the read it holds whatever ReadStringList returns, and
        /// the support bundle treats null and empty alike as "all shares enabled".
        /// </summary>
        static private List<string> _enabledShares = new List<string>();
        /// <summary>
        /// The getter returns the cached list instance itself. A caller that modifies the list
        /// changes what every later reader sees, until the next pass assigns a new list.
        /// </summary>
        public static List<string> EnabledShares
        {
            get
            {
                ReadDefaults();
                return _enabledShares;
            }
            private set
            {
                _enabledShares = value;
            }
        }

        /// <summary>
        /// Pairs with MaxUploads. It stays false when MaxUploads is missing or empty, and in that
        /// case MaxUploads keeps its initial maximum worker count.
        /// </summary>
        static private bool _IsMaxUploadsConfigured = false;
        public static bool IsMaxUploadsConfigured
        {
            get
            {
                ReadDefaults();
                return _IsMaxUploadsConfigured;
            }
            private set
            {
                _IsMaxUploadsConfigured = value;
            }
        }

        /// <summary>
        /// The field starts at the maximum worker count, so an unconfigured machine reports that
        /// maximum. When the entry is present, the pass reads it and then clamps it, so a stored
        /// value always lies between 1 and this maximum.
        /// </summary>
        static private int _MaxUploads = SystemSettings.Upload.Workers.Max;
        public static int MaxUploads
        {
            get
            {
                ReadDefaults();
                return _MaxUploads;
            }
            private set
            {
                _MaxUploads = value;
            }
        }

        static private bool _IsAdminUpdatesConfigured = false;
        public static bool IsAdminUpdatesConfigured
        {
            get
            {
                ReadDefaults();
                return _IsAdminUpdatesConfigured;
            }
            private set
            {
                _IsAdminUpdatesConfigured = value;
            }
        }

        static private bool _AdminUpdates = false;
        public static bool AdminUpdates
        {
            get
            {
                ReadDefaults();
                return _AdminUpdates;
            }
            private set
            {
                _AdminUpdates = value;
            }
        }

        /// <summary>
        /// This setting has no Configured partner. The pass reads it on every run with false as the
        /// fallback. The support bundle works out its tag from the raw registry entry instead of
        /// from a flag.
        /// </summary>
        static private bool _UserSelectedAdminUpdates = false;
        public static bool UserSelectedAdminUpdates
        {
            get
            {
                ReadDefaults();
                return _UserSelectedAdminUpdates;
            }
            private set
            {
                _UserSelectedAdminUpdates = value;
            }
        }

        static private bool _IsPromptAtStartupConfigured = false;
        public static bool IsPromptAtStartupConfigured
        {
            get
            {
                ReadDefaults();
                return _IsPromptAtStartupConfigured;
            }
            private set
            {
                _IsPromptAtStartupConfigured = value;
            }
        }

        /// <summary>
        /// Starts as true. The pass replaces it only when PromptAtStartup is present and non-empty,
        /// and reads it with true as the fallback.
        /// </summary>
        static private bool _IsPromptAtStartup = true;
        public static bool IsPromptAtStartup
        {
            get
            {
                ReadDefaults();
                return _IsPromptAtStartup;
            }
            private set
            {
                _IsPromptAtStartup = value;
            }
        }

        static private bool _IsAutomaticUpdatesConfigured = false;
        public static bool IsAutomaticUpdatesConfigured
        {
            get
            {
                ReadDefaults();
                return _IsAutomaticUpdatesConfigured;
            }
            private set
            {
                _IsAutomaticUpdatesConfigured = value;
            }
        }

        /// <summary>
        /// The initialiser and the fallback used by the pass are the same SystemSettings constant.
        /// An unconfigured machine and a read that falls back therefore give the same result.
        /// </summary>
        static private bool _isAutomaticUpdatesEnabled = SystemSettings.Updates.DefaultAutomaticCheckForUpdates;
        public static bool IsAutomaticUpdatesEnabled
        {
            get
            {
                ReadDefaults();
                return _isAutomaticUpdatesEnabled;
            }
            private set
            {
                _isAutomaticUpdatesEnabled = value;
            }
        }

        static private bool _IsUseOfficeAssistWordConfigured = false;
        public static bool IsUseOfficeAssistWordConfigured
        {
            get
            {
                ReadDefaults();
                return _IsUseOfficeAssistWordConfigured;
            }
            private set
            {
                _IsUseOfficeAssistWordConfigured = value;
            }
        }

        static private bool _UseOfficeAssistWord = false;
        public static bool UseOfficeAssistWord
        {
            get
            {
                ReadDefaults();
                return _UseOfficeAssistWord;
            }
            private set
            {
                _UseOfficeAssistWord = value;
            }
        }

        static private bool _IsUseOfficeAssistExcelConfigured = false;
        public static bool IsUseOfficeAssistExcelConfigured
        {
            get
            {
                ReadDefaults();
                return _IsUseOfficeAssistExcelConfigured;
            }
            private set
            {
                _IsUseOfficeAssistExcelConfigured = value;
            }
        }

        static private bool _UseOfficeAssistExcel = false;
        public static bool UseOfficeAssistExcel
        {
            get
            {
                ReadDefaults();
                return _UseOfficeAssistExcel;
            }
            private set
            {
                _UseOfficeAssistExcel = value;
            }
        }

        static private bool _IsUseOfficeAssistPowerPointConfigured = false;
        public static bool IsUseOfficeAssistPowerPointConfigured
        {
            get
            {
                ReadDefaults();
                return _IsUseOfficeAssistPowerPointConfigured;
            }
            private set
            {
                _IsUseOfficeAssistPowerPointConfigured = value;
            }
        }

        static private bool _UseOfficeAssistPowerPoint = false;
        public static bool UseOfficeAssistPowerPoint
        {
            get
            {
                ReadDefaults();
                return _UseOfficeAssistPowerPoint;
            }
            private set
            {
                _UseOfficeAssistPowerPoint = value;
            }
        }

        static private bool _IsOfficeAssistAllowOpenConfigured = false;
        public static bool IsOfficeAssistAllowOpenConfigured
        {
            get
            {
                ReadDefaults();
                return _IsOfficeAssistAllowOpenConfigured;
            }
            private set
            {
                _IsOfficeAssistAllowOpenConfigured = value;
            }
        }

        static private bool _OfficeAssistAllowOpen = false;
        public static bool OfficeAssistAllowOpen
        {
            get
            {
                ReadDefaults();
                return _OfficeAssistAllowOpen;
            }
            private set
            {
                _OfficeAssistAllowOpen = value;
            }
        }

        /// <summary>
        /// The pass assigns this on every run from ReadString, with no Configured flag. The support
        /// bundle tags it as a registry value whenever it is non-blank.
        /// </summary>
        static private string? _volumeLabel = null;
        public static string? VolumeLabel
        {
            get
            {
                ReadDefaults();
                return _volumeLabel;
            }
            private set
            {
                _volumeLabel = value;
            }
        }

        static private bool _isUserCanChangeDriveType = SystemSettings.Drive.Default.UserCanChangeDriveType;
        public static bool IsUserCanChangeDriveType
        {
            get
            {
                ReadDefaults();
                return _isUserCanChangeDriveType;
            }
            private set
            {
                _isUserCanChangeDriveType = value;
            }
        }

        /// <summary>
        /// The pass reads DriveTypeRemovable on every run, with this same SystemSettings constant
        /// as the fallback.
        /// </summary>
        static private bool _isRemovableDriveType = SystemSettings.Drive.Default.DriveTypeRemovable;
        public static bool IsRemovableDriveType
        {
            get
            {
                ReadDefaults();
                return _isRemovableDriveType;
            }
            private set
            {
                _isRemovableDriveType = value;
            }
        }

        static private bool _isUserCanChangeDriveLetter = SystemSettings.Drive.Default.UserCanChangeDriveLetter;
        public static bool IsUserCanChangeDriveLetter
        {
            get
            {
                ReadDefaults();
                return _isUserCanChangeDriveLetter;
            }
            private set
            {
                _isUserCanChangeDriveLetter = value;
            }
        }

        /// <summary>
        /// Null until the pass runs, and then assigned from ReadString on every run. The support
        /// bundle's drive-letter warning tests the raw registry entry rather than this field.
        /// </summary>
        static private string? _galsatecDrive = null;
        public static string? GalsatecDrive
        {
            get
            {
                ReadDefaults();
                return _galsatecDrive;
            }
            private set
            {
                _galsatecDrive = value;
            }
        }

        /// <summary>
        /// Starts as true. The pass reads UserCanChangeProxy on every run with true as the
        /// fallback, so this property has no Configured flag.
        /// </summary>
        static private bool _IsUserCanChangeProxy = true;
        public static bool IsUserCanChangeProxy
        {
            get
            {
                ReadDefaults();
                return _IsUserCanChangeProxy;
            }
            private set
            {
                _IsUserCanChangeProxy = value;
            }
        }

        /// <summary>
        /// The pass sets this to null before checking the registry, so it holds a value only when a
        /// non-empty Proxy entry exists at the time of the latest pass.
        /// </summary>
        static private string? _Proxy = null;
        public static string? Proxy
        {
            get
            {
                ReadDefaults();
                return _Proxy;
            }
            private set
            {
                _Proxy = value;
            }
        }

        /// <summary>
        /// The pass assigns this on every run from whether SignOutOnExit is present. The
        /// initialiser stands only until the first pass reaches that line.
        /// </summary>
        static private bool _isSignOutOnExitConfigured = SystemSettings.App.DefaultSignOutOnExit;
        public static bool IsSignOutOnExitConfigured
        {
            get
            {
                ReadDefaults();
                return _isSignOutOnExitConfigured;
            }
            private set
            {
                _isSignOutOnExitConfigured = value;
            }
        }

        /// <summary>
        /// This is also assigned on every pass. The initialiser is what readers see only if a pass
        /// stops before reaching SignOutOnExit.
        /// </summary>
        static private bool _isSignOutOnExit = SystemSettings.App.DefaultSignOutOnExit;
        public static bool IsSignOutOnExit
        {
            get
            {
                ReadDefaults();
                return _isSignOutOnExit;
            }
            private set
            {
                _isSignOutOnExit = value;
            }
        }

        static private bool _IsAntivirusRequiredConfigured = false;
        public static bool IsAntivirusRequiredConfigured
        {
            get
            {
                ReadDefaults();
                return _IsAntivirusRequiredConfigured;
            }
            private set
            {
                _IsAntivirusRequiredConfigured = value;
            }
        }

        /// <summary>
        /// The initialiser is replaced only when RequiresAntivirus is present and non-empty. An
        /// absent entry leaves the SystemSettings default in place.
        /// </summary>
        static private bool _isAntivirusRequired = SystemSettings.Security.DefaultIsAntivirusProtectionRequired;
        public static bool IsAntivirusRequired
        {
            get
            {
                ReadDefaults();
                return _isAntivirusRequired;
            }
            private set
            {
                _isAntivirusRequired = value;
            }
        }

        static private bool _IsDetectRenameThreatsConfigured = false;
        public static bool IsDetectRenameThreatsConfigured
        {
            get
            {
                ReadDefaults();
                return _IsDetectRenameThreatsConfigured;
            }
            private set
            {
                _IsDetectRenameThreatsConfigured = value;
            }
        }

        static private bool _isDetectRenameThreats = SystemSettings.Security.DefaultIsDetectRansomwareRenamesRequired;
        public static bool IsDetectRenameThreats
        {
            get
            {
                ReadDefaults();
                return _isDetectRenameThreats;
            }
            private set
            {
                _isDetectRenameThreats = value;
            }
        }

        static private bool _IsDetectExtensionThreatsConfigured = false;
        public static bool IsDetectExtensionThreatsConfigured
        {
            get
            {
                ReadDefaults();
                return _IsDetectExtensionThreatsConfigured;
            }
            private set
            {
                _IsDetectExtensionThreatsConfigured = value;
            }
        }

        static private bool _isDetectExtensionThreats = SystemSettings.Security.DefaultIsDetectRansomwareExtensionsRequired;
        public static bool IsDetectExtensionThreats
        {
            get
            {
                ReadDefaults();
                return _isDetectExtensionThreats;
            }
            private set
            {
                _isDetectExtensionThreats = value;
            }
        }

        static private bool _IsOfficeAutoCheckoutsConfigured = false;
        public static bool IsOfficeAutoCheckoutsConfigured
        {
            get
            {
                ReadDefaults();
                return _IsOfficeAutoCheckoutsConfigured;
            }
            private set
            {
                _IsOfficeAutoCheckoutsConfigured = value;
            }
        }

        static private bool _OfficeAutoCheckouts = false;
        public static bool OfficeAutoCheckouts
        {
            get
            {
                ReadDefaults();
                return _OfficeAutoCheckouts;
            }
            private set
            {
                _OfficeAutoCheckouts = value;
            }
        }

        static private bool _IsCacheExpiryTimeConfigured = false;
        public static bool IsCacheExpiryTimeConfigured
        {
            get
            {
                ReadDefaults();
                return _IsCacheExpiryTimeConfigured;
            }
            private set
            {
                _IsCacheExpiryTimeConfigured = value;
            }
        }

        /// <summary>
        /// The initial value is the default expiry, and the setter also falls back to it. A zero,
        /// negative or missing entry therefore gives the same expiry as an unconfigured machine.
        /// </summary>
        static private TimeSpan _CacheExpiryTime = SystemSettings.CacheCleaner.Expiry.DefaultTime;
        public static TimeSpan CacheExpiryTime
        {
            get
            {
                ReadDefaults();
                return _CacheExpiryTime;
            }
            private set
            {
                // Zero and negative values, including the TimeSpan.MinValue sentinel passed in
                // when CacheExpiryDays is absent, fall back to the default expiry.
                if ( value <= TimeSpan.Zero )
                {
                    _CacheExpiryTime = SystemSettings.CacheCleaner.Expiry.DefaultTime;
                    return;
                }

                // Snaps the value down to the largest entry of AvailableTimes that does not exceed
                // it, assuming that list is in ascending order. For example, with entries of 1, 7
                // and 30 days, a value of 10 days becomes 7 days and 45 days becomes 30 days. A
                // value below every entry is kept unchanged.
                TimeSpan bestMatch = value;
                // The loop does not stop at the first match, so each later entry that still fits
                // overwrites the earlier one. With an ascending list, the last match is the
                // largest. The test is >=, so an exact entry such as 7 days stays 7 days.
                foreach ( TimeSpan item in SystemSettings.CacheCleaner.Expiry.AvailableTimes )
                {
                    if ( value >= item )
                    {
                        bestMatch = item;
                    }
                }

                _CacheExpiryTime = bestMatch;
            }
        }

        static private bool _IsAVGracePeriodConfigured = false;
        public static bool IsAVGracePeriodConfigured
        {
            get
            {
                ReadDefaults();
                return _IsAVGracePeriodConfigured;
            }
            private set
            {
                _IsAVGracePeriodConfigured = value;
            }
        }

        /// <summary>
        /// The initial value is the default grace period, and it is also the fallback passed to
        /// ReadStringTimespanMinutes, so absence and fallback agree.
        /// </summary>
        static private TimeSpan _AVGracePeriod = SystemSettings.Security.AntiVirus.DefaultGracePeriod;
        public static TimeSpan AVGracePeriod
        {
            get
            {
                ReadDefaults();
                return _AVGracePeriod;
            }
            private set
            {
                // Zero is accepted as a grace period, and only negative values fall back to the
                // default.
                if ( value < TimeSpan.Zero )
                {
                    _AVGracePeriod = SystemSettings.Security.AntiVirus.DefaultGracePeriod;
                    return;
                }

                // Zero and positive values, such as 0 or 30 minutes, are stored as given. Unlike
                // CacheExpiryTime, there is no snapping to a list and no upper limit.
                _AVGracePeriod = value;
            }
        }

        static private bool _IsAVUpdateGracePeriodConfigured = false;
        public static bool IsAVUpdateGracePeriodConfigured
        {
            get
            {
                ReadDefaults();
                return _IsAVUpdateGracePeriodConfigured;
            }
            private set
            {
                _IsAVUpdateGracePeriodConfigured = value;
            }
        }

        static private TimeSpan _AVUpdateGracePeriod = SystemSettings.Security.AntiVirus.DefaultUpdateGracePeriod;
        public static TimeSpan AVUpdateGracePeriod
        {
            get
            {
                ReadDefaults();
                return _AVUpdateGracePeriod;
            }
            private set
            {
                // Zero is accepted here too, and only negative values fall back to the default.
                if ( value < TimeSpan.Zero )
                {
                    _AVUpdateGracePeriod = SystemSettings.Security.AntiVirus.DefaultUpdateGracePeriod;
                    return;
                }

                // As with AVGracePeriod, a non-negative value is stored unchanged, with no
                // snapping or upper limit.
                _AVUpdateGracePeriod = value;
            }
        }

        static private bool _IsShowWindowsShortcutsConfigured = false;
        public static bool IsShowWindowsShortcutsConfigured
        {
            get
            {
                ReadDefaults();
                return _IsShowWindowsShortcutsConfigured;
            }
            private set
            {
                _IsShowWindowsShortcutsConfigured = value;
            }
        }

        static private bool _ShowWindowsShortcuts = false;
        public static bool ShowWindowsShortcuts
        {
            get
            {
                ReadDefaults();
                return _ShowWindowsShortcuts;
            }
            private set
            {
                _ShowWindowsShortcuts = value;
            }
        }

        static private bool _IsCertificatePromptsConfigured = false;
        public static bool IsCertificatePromptsConfigured
        {
            get
            {
                ReadDefaults();
                return _IsCertificatePromptsConfigured;
            }
            private set
            {
                _IsCertificatePromptsConfigured = value;
            }
        }

        static private bool _CertificatePrompts = true;
        public static bool CertificatePrompts
        {
            get
            {
                ReadDefaults();
                return _CertificatePrompts;
            }
            private set
            {
                _CertificatePrompts = value;
            }
        }

        static private bool _IsUploadNotificationsConfigured = false;
        public static bool IsUploadNotificationsConfigured
        {
            get
            {
                ReadDefaults();
                return _IsUploadNotificationsConfigured;
            }
            private set
            {
                _IsUploadNotificationsConfigured = value;
            }
        }

        static private bool _UploadNotifications = true;
        public static bool UploadNotifications
        {
            get
            {
                ReadDefaults();
                return _UploadNotifications;
            }
            private set
            {
                _UploadNotifications = value;
            }
        }

        static private bool _IsUseMyFilesConfigured = false;
        public static bool IsUseMyFilesConfigured
        {
            get
            {
                ReadDefaults();
                return _IsUseMyFilesConfigured;
            }
            private set
            {
                _IsUseMyFilesConfigured = value;
            }
        }

        static private bool _UseMyFiles = true;
        public static bool UseMyFiles
        {
            get
            {
                ReadDefaults();
                return _UseMyFiles;
            }
            private set
            {
                _UseMyFiles = value;
            }
        }

        static private bool _IsUseOfflineFilesConfigured = false;
        public static bool IsUseOfflineFilesConfigured
        {
            get
            {
                ReadDefaults();
                return _IsUseOfflineFilesConfigured;
            }
            private set
            {
                _IsUseOfflineFilesConfigured = value;
            }
        }

        static private bool _UseOfflineFiles = true;
        public static bool UseOfflineFiles
        {
            get
            {
                ReadDefaults();
                return _UseOfflineFiles;
            }
            private set
            {
                _UseOfflineFiles = value;
            }
        }

        static private bool _IsClearCacheOnExitConfigured = false;
        public static bool IsClearCacheOnExitConfigured
        {
            get
            {
                ReadDefaults();
                return _IsClearCacheOnExitConfigured;
            }
            private set
            {
                _IsClearCacheOnExitConfigured = value;
            }
        }

        static private bool _ClearCacheOnExit = true;
        public static bool ClearCacheOnExit
        {
            get
            {
                ReadDefaults();
                return _ClearCacheOnExit;
            }
            private set
            {
                _ClearCacheOnExit = value;
            }
        }

        static private bool _IsOpenDriveAtStartupConfigured = false;
        public static bool IsOpenDriveAtStartupConfigured
        {
            get
            {
                ReadDefaults();
                return _IsOpenDriveAtStartupConfigured;
            }
            private set
            {
                _IsOpenDriveAtStartupConfigured = value;
            }
        }

        static private bool _OpenDriveAtStartup = true;
        public static bool OpenDriveAtStartup
        {
            get
            {
                ReadDefaults();
                return _OpenDriveAtStartup;
            }
            private set
            {
                _OpenDriveAtStartup = value;
            }
        }

        /// <summary>
        /// This flag has no Configured partner. The pass reads RequiresBitlocker on every run with
        /// false as the fallback, and the support bundle tags it from the raw entry.
        /// </summary>
        static private bool _IsBitlockerRequired = false;
        public static bool IsBitlockerRequired
        {
            get
            {
                ReadDefaults();
                return _IsBitlockerRequired;
            }
            private set
            {
                _IsBitlockerRequired = value;
            }
        }

        static private bool _IsSSOAutoSignInConfigured = false;
        public static bool IsSSOAutoSignInConfigured
        {
            get
            {
                ReadDefaults();
                return _IsSSOAutoSignInConfigured;
            }
            private set
            {
                _IsSSOAutoSignInConfigured = value;
            }
        }

        static private bool _SSOAutoSignIn = true;
        public static bool SSOAutoSignIn
        {
            get
            {
                ReadDefaults();
                return _SSOAutoSignIn;
            }
            private set
            {
                _SSOAutoSignIn = value;
            }
        }

        /// <summary>
        /// The initialiser and the fallback the pass uses for SSOLoginByDefault are the same
        /// SystemSettings constant.
        /// </summary>
        static private bool _isUseSSOLoginByDefault = SystemSettings.UI.IsUseSSOLoginByDefault;
        public static bool IsUseSSOLoginByDefault
        {
            get
            {
                ReadDefaults();
                return _isUseSSOLoginByDefault;
            }
            private set
            {
                _isUseSSOLoginByDefault = value;
            }
        }

        static private bool _IsAlertForExcessiveDownloadsConfigured = false;
        public static bool IsAlertForExcessiveDownloadsConfigured
        {
            get
            {
                ReadDefaults();
                return _IsAlertForExcessiveDownloadsConfigured;
            }
            private set
            {
                _IsAlertForExcessiveDownloadsConfigured = value;
            }
        }

        static private bool _ShouldAlertForExcessiveDownloads = true;
        public static bool ShouldAlertForExcessiveDownloads
        {
            get
            {
                ReadDefaults();
                return _ShouldAlertForExcessiveDownloads;
            }
            private set
            {
                _ShouldAlertForExcessiveDownloads = value;
            }
        }

        static private bool _IsPreserveWorkingFilesOnSignOutConfigured = false;
        public static bool IsPreserveWorkingFilesOnSignOutConfigured
        {
            get
            {
                ReadDefaults();
                return _IsPreserveWorkingFilesOnSignOutConfigured;
            }
            private set
            {
                _IsPreserveWorkingFilesOnSignOutConfigured = value;
            }
        }

        static private bool _PreserveWorkingFilesOnSignOut = false;
        public static bool PreserveWorkingFilesOnSignOut
        {
            get
            {
                ReadDefaults();
                return _PreserveWorkingFilesOnSignOut;
            }
            private set
            {
                _PreserveWorkingFilesOnSignOut = value;
            }
        }

        static private bool _IsCacheLocationConfigured = false;
        public static bool IsCacheLocationConfigured
        {
            get
            {
                ReadDefaults();
                return _IsCacheLocationConfigured;
            }
            private set
            {
                _IsCacheLocationConfigured = value;
            }
        }

        /// <summary>
        /// Null means that no cache location is configured. The setter stores either null or an
        /// expanded, non-blank path, never whitespace.
        /// </summary>
        static private string? _CacheLocation = null;
        public static string? CacheLocation
        {
            get
            {
                ReadDefaults();
                return _CacheLocation;
            }
            private set
            {
                // Empty or whitespace-only paths become null. Environment variables in the path,
                // such as %LOCALAPPDATA%, are expanded once when the value is stored.
                if ( string.IsNullOrWhiteSpace( value ) )
                {
                    _CacheLocation = null;
                    return;
                }

                // Environment.ExpandEnvironmentVariables leaves unknown variable names as written,
                // percent signs included. The expanded text is what gets stored and what the
                // support bundle prints.
                _CacheLocation = Environment.ExpandEnvironmentVariables( value );
            }
        }

        /// <summary>
        /// Null until the pass assigns the result of StringValuesUnderKey. The support bundle
        /// handles a null dictionary by printing an empty count and no entries.
        /// </summary>
        static private Dictionary<string, string?>? _CustomHeaders = null;
        public static Dictionary<string, string?>? CustomHeaders
        {
            get
            {
                ReadDefaults();
                return _CustomHeaders;
            }
            private set
            {
                _CustomHeaders = value;
            }
        }

        /// <summary>
        /// Starts at the default port. It is replaced only when a KestrelPortNumber entry is
        /// present, and the pass validates the replacement.
        /// </summary>
        static private int _KestrelPortNumber = SystemSettings.KestrelServer.DefaultPortNumber;
        public static int KestrelPortNumber
        {
            get
            {
                ReadDefaults();
                return _KestrelPortNumber;
            }
            // Unlike the other properties, this setter is public, so other code can replace the
            // port after the registry read. A later Invalidate re-applies the registry value only
            // when KestrelPortNumber is set there.
            set
            {
                // Values assigned through this public setter skip the 1024 to 65535 range check,
                // because that check runs only inside the registry pass.
                _KestrelPortNumber = value;
            }
        }

        /// <summary>
        /// Double-checked load of the registry values. The first check skips the lock on every
        /// property read once loading is done. The second check, inside the lock, makes sure only
        /// one thread runs ReadDefaultsFromRegistry when several arrive together.
        /// </summary>
        private static void ReadDefaults()
        {
            // This first check runs without holding the lock across the whole load. Once the flag
            // is true, every getter returns after one short locked read.
            if ( HasReadRegistry == false )
            {
                lock ( lockObject )
                {
                    // A thread that waited on the lock while another thread loaded sees true here
                    // and skips the pass, so the registry is not read twice.
                    if ( HasReadRegistry == false )
                    {
                        // The flag is set before the read, not after, because the read assigns and
                        // then reads back properties such as IsAntivirusRequiredConfigured, whose
                        // getters call ReadDefaults again. With the flag already true, those
                        // nested calls return at once instead of recursing. The nested lock is the
                        // same monitor and is re-entrant on this thread, so it does not deadlock.
                        HasReadRegistry = true;
                        // Any exception from the pass is caught inside ReadDefaultsFromRegistry,
                        // so the flag stays true and the lock is released normally.
                        ReadDefaultsFromRegistry();
                    }
                }
            }
        }

        /// <summary>
        /// Fills every cached value from HKLM in one pass. Any exception stops the pass at that
        /// point and is only logged. Values already assigned keep their new contents, and the rest
        /// keep whatever they held before, which is their field initialiser on a first read.
        /// </summary>
        private static void ReadDefaultsFromRegistry()
        {
            try
            {
                // These two values are assigned on every run with false as the fallback, so each
                // re-read after Invalidate replaces both.
                OldStyleMounts = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "OldStyleMounts", false );
                SoftwareRender = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "SoftwareRender", false );

                // The product type comes from the Windows ProductOptions key rather than the
                // client's own key. It is assigned only when present, so the getter can fall back
                // to "UNKNOWN".
                string? productType = RegistryUtils.HKLM.ReadString( @"SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductType" );
                if ( productType != null )
                {
                    WindowsProductType = productType;
                }

                // Most settings follow this pattern: the Configured flag records whether the
                // registry holds a non-empty value, and the value itself is read only in that
                // case. Otherwise the field initialiser default stands. The support bundle uses
                // the flag to label each value as coming from the registry or being a default.
                IsAntivirusRequiredConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "RequiresAntivirus" ) == false;
                if ( IsAntivirusRequiredConfigured == true )
                {
                    // This call is reached only when the entry is present and non-empty, because
                    // the flag just assigned rules out an absent value.
                    IsAntivirusRequired = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "RequiresAntivirus", false );
                }

                IsDetectRenameThreatsConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "DetectRenameThreat" ) == false;
                if ( IsDetectRenameThreatsConfigured == true )
                {
                    IsDetectRenameThreats = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "DetectRenameThreat", false );
                }

                IsDetectExtensionThreatsConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "DetectExtensionsThreat" ) == false;
                if ( IsDetectExtensionThreatsConfigured == true )
                {
                    IsDetectExtensionThreats = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "DetectExtensionsThreat", false );
                }

                IsSignOutOnExitConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "SignOutOnExit" ) == false;
                // This value is read even when SignOutOnExit is absent, in which case it becomes
                // false rather than SystemSettings.App.DefaultSignOutOnExit.
                IsSignOutOnExit = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "SignOutOnExit", false );
                // The drive, server, label and share values below are assigned on every pass with
                // no Configured check, so a re-read replaces them outright with whatever
                // RegistryUtils returns.
                GalsatecDrive = RegistryUtils.HKLM.ReadString( GalsatecDefaultsKey, "GalsatecDrive" );
                // The fallback here is the same constant as the field initialiser, while the two
                // UserCanChange reads below fall back to true.
                IsRemovableDriveType = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "DriveTypeRemovable", SystemSettings.Drive.Default.DriveTypeRemovable );
                IsUserCanChangeDriveType = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "UserCanChangeDriveType", true );
                IsUserCanChangeDriveLetter = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "UserCanChangeDriveLetter", true );
                IsUseSSOLoginByDefault = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "SSOLoginByDefault", SystemSettings.UI.IsUseSSOLoginByDefault );
                DefaultGalsatecServer = RegistryUtils.HKLM.ReadString( GalsatecDefaultsKey, "GalsatecServer" );
                // ServerFixed and DefaultGalsatecServer are read independently. ServerFixedAddress
                // combines them later, so a fixed flag with no server still yields null.
                ServerFixed = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "ServerFixed", false );
                VolumeLabel = RegistryUtils.HKLM.ReadString( GalsatecDefaultsKey, "VolumeLabel" );
                // The list from ReadStringList replaces the field as a whole. The support bundle
                // prints it joined with commas, or as all shares enabled when it is null or empty.
                EnabledShares = RegistryUtils.HKLM.ReadStringList( GalsatecDefaultsKey, "EnabledShares" );

                // When the entry is present, it is read with the same SystemSettings constant that
                // initialises the field as its fallback.
                IsAutomaticUpdatesConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "UpdatesEnabled" ) == false;
                if ( IsAutomaticUpdatesConfigured == true )
                {
                    IsAutomaticUpdatesEnabled = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "UpdatesEnabled", SystemSettings.Updates.DefaultAutomaticCheckForUpdates );
                }

                // The flag is set from the presence of CacheExpiryDays. The value assigned below
                // goes through the setter, which snaps it to an available time or replaces it with
                // the default.
                IsCacheExpiryTimeConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "CacheExpiryDays" ) == false;
                // TimeSpan.MinValue is passed as the fallback so a missing or unreadable value is
                // told apart from any real number of days. The setter turns it into the default
                // expiry.
                CacheExpiryTime = RegistryUtils.HKLM.ReadStringTimespanDays( GalsatecDefaultsKey, "CacheExpiryDays", TimeSpan.MinValue );
                if ( CacheExpiryTime == TimeSpan.MinValue )
                {
                    IsCacheExpiryTimeConfigured = false;
                }

                IsCertificatePromptsConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "CertificatePrompts" ) == false;
                if ( IsCertificatePromptsConfigured == true )
                {
                    CertificatePrompts = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "CertificatePrompts", true );
                }

                IsUploadNotificationsConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "UploadNotifications" ) == false;
                if ( IsUploadNotificationsConfigured == true )
                {
                    UploadNotifications = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "UploadNotifications", true );
                }

                IsShowWindowsShortcutsConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "ShowWindowsShortcuts" ) == false;
                if ( IsShowWindowsShortcutsConfigured == true )
                {
                    ShowWindowsShortcuts = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "ShowWindowsShortcuts", true );
                }

                IsOfficeAutoCheckoutsConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "OfficeAutoCheckouts" ) == false;
                if ( IsOfficeAutoCheckoutsConfigured == true )
                {
                    OfficeAutoCheckouts = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "OfficeAutoCheckouts", true );
                }

                IsUseMyFilesConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "UseMyFiles" ) == false;
                if ( IsUseMyFilesConfigured == true )
                {
                    UseMyFiles = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "UseMyFiles", true );
                }

                IsUseOfflineFilesConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "UseOfflineFiles" ) == false;
                if ( IsUseOfflineFilesConfigured == true )
                {
                    UseOfflineFiles = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "UseOfflineFiles", true );
                }

                IsOpenDriveAtStartupConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "OpenDriveAtStartup" ) == false;
                if ( IsOpenDriveAtStartupConfigured == true )
                {
                    OpenDriveAtStartup = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "OpenDriveAtStartup", true );
                }

                IsClearCacheOnExitConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "ClearCacheOnExit" ) == false;
                if ( IsClearCacheOnExitConfigured == true )
                {
                    ClearCacheOnExit = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "ClearCacheOnExit", false );
                }

                IsSSOAutoSignInConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "SSOAutoSignIn" ) == false;
                if ( IsSSOAutoSignInConfigured == true )
                {
                    SSOAutoSignIn = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "SSOAutoSignIn", false );
                }

                IsAVGracePeriodConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "AVGraceMinutes" ) == false;
                if ( IsAVGracePeriodConfigured == true )
                {
                    // The default grace period is passed as the fallback, and the setter also
                    // replaces any negative result with that default.
                    AVGracePeriod = RegistryUtils.HKLM.ReadStringTimespanMinutes( GalsatecDefaultsKey, "AVGraceMinutes", SystemSettings.Security.AntiVirus.DefaultGracePeriod );
                }

                IsAVUpdateGracePeriodConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "AVUpdateGraceMinutes" ) == false;
                if ( IsAVUpdateGracePeriodConfigured == true )
                {
                    // Mirrors AVGracePeriod: the default update grace period serves as both the
                    // fallback and the setter's replacement for negative values.
                    AVUpdateGracePeriod = RegistryUtils.HKLM.ReadStringTimespanMinutes( GalsatecDefaultsKey, "AVUpdateGraceMinutes", SystemSettings.Security.AntiVirus.DefaultUpdateGracePeriod );
                }

                IsPromptAtStartupConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "PromptAtStartup" ) == false;
                if ( IsPromptAtStartupConfigured == true )
                {
                    IsPromptAtStartup = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "PromptAtStartup", true );
                }

                IsUseOfficeAssistWordConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "OfficeAssistWord" ) == false;
                if ( IsUseOfficeAssistWordConfigured == true )
                {
                    UseOfficeAssistWord = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "OfficeAssistWord", true );
                }

                IsUseOfficeAssistExcelConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "OfficeAssistExcel" ) == false;
                if ( IsUseOfficeAssistExcelConfigured == true )
                {
                    UseOfficeAssistExcel = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "OfficeAssistExcel", true );
                }

                IsUseOfficeAssistPowerPointConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "OfficeAssistPowerPoint" ) == false;
                if ( IsUseOfficeAssistPowerPointConfigured == true )
                {
                    UseOfficeAssistPowerPoint = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "OfficeAssistPowerPoint", true );
                }

                IsOfficeAssistAllowOpenConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "OfficeAssistAllowOpen" ) == false;
                if ( IsOfficeAssistAllowOpenConfigured == true )
                {
                    OfficeAssistAllowOpen = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "OfficeAssistAllowOpen", true );
                }

                // Only when MaxUploads is present does the read and clamp below run. Otherwise
                // MaxUploads keeps the maximum worker count it was initialised to.
                IsMaxUploadsConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "MaxUploads" ) == false;
                if ( IsMaxUploadsConfigured == true )
                {
                    // The value is first read with the maximum worker count as its fallback and
                    // then clamped into the range 1 to that maximum. For example, 0 becomes 1, and
                    // 500 becomes Upload.Workers.Max when that is smaller.
                    MaxUploads = RegistryUtils.HKLM.ReadStringInt( GalsatecDefaultsKey, "MaxUploads", SystemSettings.Upload.Workers.Max );
                    MaxUploads = MathUtils.Clamp( MaxUploads, 1, SystemSettings.Upload.Workers.Max );
                }

                IsAlertForExcessiveDownloadsConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "ExcessiveDownloadAlerts" ) == false;
                if ( IsAlertForExcessiveDownloadsConfigured == true )
                {
                    ShouldAlertForExcessiveDownloads = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "ExcessiveDownloadAlerts", true );
                }

                IsPreserveWorkingFilesOnSignOutConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "PreserveWFROnSignOut" ) == false;
                if ( IsPreserveWorkingFilesOnSignOutConfigured == true )
                {
                    PreserveWorkingFilesOnSignOut = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "PreserveWFROnSignOut", true );
                }

                // This is read on every run with true as the fallback, so no Configured flag is
                // kept for it.
                IsUserCanChangeProxy = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "UserCanChangeProxy", true );
                // Cleared first so that a re-read after Invalidate does not keep a proxy that has
                // since been removed from the registry.
                Proxy = null;
                if ( RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "Proxy" ) == false )
                {
                    // Reached only when the entry is present and non-empty, so Proxy ends the pass
                    // either null or holding the stored string.
                    Proxy = RegistryUtils.HKLM.ReadString( GalsatecDefaultsKey, "Proxy" );
                }

                // This is read on every pass with no Configured check, with false as the fallback.
                IsBitlockerRequired = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "RequiresBitlocker", false );

                IsAdminUpdatesConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "AdminUpdates" ) == false;
                if ( IsAdminUpdatesConfigured == true )
                {
                    AdminUpdates = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "AdminUpdates", false );
                }

                // This is read on every pass with false as the fallback, independent of whether
                // AdminUpdates is configured.
                UserSelectedAdminUpdates = RegistryUtils.HKLM.ReadStringBool( GalsatecDefaultsKey, "UserSelectedAdminUpdates", false );

                IsCacheLocationConfigured = RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "CacheLocation" ) == false;
                if ( IsCacheLocationConfigured == true )
                {
                    // This assignment is inside the Configured check. If CacheLocation is removed
                    // from the registry, a later Invalidate leaves the earlier path in the field.
                    CacheLocation = RegistryUtils.HKLM.ReadString( GalsatecDefaultsKey, "CacheLocation" );
                }

                // Every string value under the CustomHeaders subkey becomes one header, with the
                // value name as the key.
                CustomHeaders = RegistryUtils.HKLM.StringValuesUnderKey( GalsatecDefaultsKey + @"\CustomHeaders" );

                // No Configured flag is kept for the port. The support bundle instead treats any
                // value different from the default as coming from the registry.
                if ( RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "KestrelPortNumber" ) == false )
                {
                    // The assignment goes through the public setter, so the value is stored as
                    // read and only then checked against the valid range on the next lines.
                    KestrelPortNumber = RegistryUtils.HKLM.ReadStringInt( GalsatecDefaultsKey, "KestrelPortNumber", SystemSettings.KestrelServer.DefaultPortNumber );

                    // Ports below 1024 or above 65535 are replaced by the default port. For
                    // example, 80 and 70000 both become DefaultPortNumber, while 8080 is kept.
                    if ( KestrelPortNumber < 1024 || KestrelPortNumber > 65535 ) // IPPORT_RESERVED, max port number
                    {
                        KestrelPortNumber = SystemSettings.KestrelServer.DefaultPortNumber;
                    }
                }
            }
            catch ( Exception e )
            {
                // Only e.Message is passed on, and nothing is rethrown, so the getters never
                // surface the exception. The loaded flag is already true at this point, so no
                // retry happens until Invalidate.
                Logger.e( "Failed to read registry settings: " + e.Message );
            }
        }

        /// <summary>
        /// Writes one line per setting, tagged as either a registry value or a default, followed by
        /// the Windows Defender controlled-folder state, the custom headers and the fixed-server
        /// note. ReadDefaults runs first so every property below reflects the registry.
        /// </summary>
        public static async Task WriteInfoToSupportBundleStream( StreamWriter writer )
        {
            ReadDefaults();

            // The embedded \r\n, together with the newline WriteLineAsync adds, leaves a blank
            // line after this header.
            await writer.WriteLineAsync( "The following values are either read from the registry, or are the default setting when absent.\r\n" );

            // Both conditions together leave the user with no drive letter at all, so this is
            // flagged ahead of the per-setting lines.
            if ( IsUserCanChangeDriveLetter == false && RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "GalsatecDrive" ) == true )
            {
                // This test uses the raw registry entry rather than GalsatecDrive, so a drive
                // letter is treated as unconfigured whenever the entry is missing or empty.
                await writer.WriteLineAsync( "WARNING: Admin has configured no drive letter and the user cannot change the setting:\r\n" );
            }

            // Both conditions together leave the user with no drive type, so this is flagged ahead
            // of the per-setting lines.
            if ( IsUserCanChangeDriveType == false && RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "DriveTypeRemovable" ) == true )
            {
                // DriveTypeRemovable always has a value from its fallback, so this test checks the
                // raw entry to find out whether the admin actually set one.
                await writer.WriteLineAsync( "WARNING: Admin has configured no drive type and the user cannot change the setting:\r\n" );
            }

            // The explicit root is passed because this value lives outside the client's own key.
            // The string overload picks the tag from whether the text is blank.
            await WriteSetting( writer, @"HKLM\SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductType", WindowsProductType );
            // Bool settings with no Configured flag compute their tag here from the raw entry,
            // using the same presence test the pass uses for flagged settings.
            await WriteSetting( writer, null, "SoftwareRender", SoftwareRender, RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "SoftwareRender" ) == false );
            await WriteSetting( writer, null, "OldStyleMounts", OldStyleMounts, RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "OldStyleMounts" ) == false );
            // The string overload is used. Because the setter turns blank paths into null, the tag
            // reads Registry exactly when a path is stored.
            await WriteSetting( writer, null, "CacheLocation", CacheLocation );
            await WriteSetting( writer, null, "DefaultGalsatecServer", DefaultGalsatecServer );
            await WriteSetting( writer, null, "ServerFixed", ServerFixed, RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "ServerFixed" ) == false );
            // The static type List<string> selects the list overload, which prints the joined
            // names or the all-shares text.
            await WriteSetting( writer, null, "EnabledShares", EnabledShares );
            await WriteSetting( writer, null, "GalsatecDrive", GalsatecDrive );
            await WriteSetting( writer, null, "VolumeLabel", VolumeLabel );
            await WriteSetting( writer, null, "DriveTypeRemovable", IsRemovableDriveType, RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "DriveTypeRemovable" ) == false );
            await WriteSetting( writer, null, "UserCanChangeDriveLetter", IsUserCanChangeDriveLetter, RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "UserCanChangeDriveLetter" ) == false );
            await WriteSetting( writer, null, "SSOLoginByDefault", IsUseSSOLoginByDefault, RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "SSOLoginByDefault" ) == false );
            await WriteSetting( writer, null, "RequiresBitlocker", IsBitlockerRequired, RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "RequiresBitlocker" ) == false );
            // From here on, flagged settings pass their Configured flag as the tag, so a present
            // entry is labelled Registry even when it holds the default value.
            await WriteSetting( writer, null, "RequiresAntivirus", IsAntivirusRequired, IsAntivirusRequiredConfigured );
            await WriteSetting( writer, null, "DetectRenameThreat", IsDetectRenameThreats, IsDetectRenameThreatsConfigured );
            await WriteSetting( writer, null, "DetectExtensionsThreat", IsDetectExtensionThreats, IsDetectExtensionThreatsConfigured );
            await WriteSetting( writer, null, "SignOutOnExit", IsSignOutOnExit, IsSignOutOnExitConfigured );
            // The double overload is used. TotalDays prints whole days as a plain number, so a
            // 30-day expiry appears as '30', formatted with the writer's current culture.
            await WriteSetting( writer, null, "CacheExpiryDays", CacheExpiryTime.TotalDays, IsCacheExpiryTimeConfigured );
            await WriteSetting( writer, null, "CertificatePrompts", CertificatePrompts, IsCertificatePromptsConfigured );
            await WriteSetting( writer, null, "UploadNotifications", UploadNotifications, IsUploadNotificationsConfigured );
            await WriteSetting( writer, null, "ShowWindowsShortcuts", ShowWindowsShortcuts, IsShowWindowsShortcutsConfigured );
            await WriteSetting( writer, null, "AutoCheckoutOfficeFiles", OfficeAutoCheckouts, IsOfficeAutoCheckoutsConfigured );
            await WriteSetting( writer, null, "UseMyFiles", UseMyFiles, IsUseMyFilesConfigured );
            await WriteSetting( writer, null, "UseOfflineFiles", UseOfflineFiles, IsUseOfflineFilesConfigured );
            await WriteSetting( writer, null, "ClearCacheOnExit", ClearCacheOnExit, IsClearCacheOnExitConfigured );
            await WriteSetting( writer, null, "SSOAutoSignIn", SSOAutoSignIn, IsSSOAutoSignInConfigured );
            // TotalMinutes turns the grace period into minutes for display. A 90-minute period
            // prints as '90'.
            await WriteSetting( writer, null, "AVGraceMinutes", AVGracePeriod.TotalMinutes, IsAVGracePeriodConfigured );
            await WriteSetting( writer, null, "AVUpdateGraceMinutes", AVUpdateGracePeriod.TotalMinutes, IsAVUpdateGracePeriodConfigured );
            await WriteSetting( writer, null, "PromptAtStartup", IsPromptAtStartup, IsPromptAtStartupConfigured );
            await WriteSetting( writer, null, "UpdatesEnabled", IsAutomaticUpdatesEnabled, IsAutomaticUpdatesConfigured );
            await WriteSetting( writer, null, "ExcessiveDownloadAlerts", ShouldAlertForExcessiveDownloads, IsAlertForExcessiveDownloadsConfigured );
            await WriteSetting( writer, null, "OfficeAssistWord", UseOfficeAssistWord, IsUseOfficeAssistWordConfigured );
            await WriteSetting( writer, null, "OfficeAssistExcel", UseOfficeAssistExcel, IsUseOfficeAssistExcelConfigured );
            await WriteSetting( writer, null, "OfficeAssistPowerPoint", UseOfficeAssistPowerPoint, IsUseOfficeAssistPowerPointConfigured );
            await WriteSetting( writer, null, "OfficeAssistAllowOpen", OfficeAssistAllowOpen, IsOfficeAssistAllowOpenConfigured );
            await WriteSetting( writer, null, "AdminUpdates", AdminUpdates, IsAdminUpdatesConfigured );
            await WriteSetting( writer, null, "PreserveWFROnSignOut", PreserveWorkingFilesOnSignOut, IsPreserveWorkingFilesOnSignOutConfigured );
            await WriteSetting( writer, null, "Proxy", Proxy );
            await WriteSetting( writer, null, "UserCanChangeProxy", IsUserCanChangeProxy, RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "UserCanChangeProxy" ) == false );
            await WriteSetting( writer, null, "UserSelectedAdminUpdates", UserSelectedAdminUpdates, RegistryUtils.HKLM.IsKeyNullOrEmpty( GalsatecDefaultsKey, "UserSelectedAdminUpdates" ) == false );
            // The port has no Configured flag, so it counts as a registry value whenever it
            // differs from the default. A registry entry equal to the default is reported as a
            // default.
            await WriteSetting( writer, null, "KestrelPortNumber", KestrelPortNumber, KestrelPortNumber != SystemSettings.KestrelServer.DefaultPortNumber );

            await writer.WriteLineAsync();

            // The Defender section writes its own trailing blank line, and the call below adds
            // another, so two blank lines separate it from the headers.
            await WriteWindowsDefenderSettingsToSupportBundle( writer );

            await writer.WriteLineAsync();
            // The dictionary is fetched once into a local, so the count and the loop both use the
            // same instance.
            var headers = CustomHeaders;
            // When there are no headers the count prints as empty, because a null dictionary
            // yields a null Count.
            await writer.WriteLineAsync( $"Custom Headers (count={headers?.Count})" );
            if ( headers != null )
            {
                foreach ( var kvp in headers )
                {
                    // Each header prints as an indented bullet with the key and value in quotes. A
                    // null value prints as an empty pair of quotes.
                    await writer.WriteLineAsync( $"  • \"{kvp.Key}\" = \"{kvp.Value}\"" );
                }
            }

            await writer.WriteLineAsync();

            // The getter already returns null for an empty server, so this amounts to a null test.
            // Each use of ServerFixedAddress re-evaluates ServerFixed and DefaultGalsatecServer.
            if ( ( ServerFixedAddress?.Length ?? 0 ) > 0 )
            {
                await writer.WriteLineAsync( "Note: Admin has configured a fixed server address: " + ServerFixedAddress );
            }
            else
            {
                await writer.WriteLineAsync( "Note: Admin has not configured a fixed server address" );
            }
        }

        /// <summary>
        /// Records whether Windows Defender controlled folder access is on. AuditOnly is reported
        /// only when it is enabled, since otherwise it has no effect.
        /// </summary>
        private static async Task WriteWindowsDefenderSettingsToSupportBundle( System.IO.StreamWriter writer )
        {
            // The path is relative to HKLM, and the display prefix is added at each WriteSetting
            // call below.
            string key = @"SOFTWARE\Microsoft\Windows Defender\Windows Defender Exploit Guard\Controlled Folder Access";

            bool enabled = RegistryUtils.HKLM.ReadStringBool( key, "EnableControlledFolderAccess", false );
            // Formatting the bool as text routes it to the string overload, whose tag depends only
            // on whether the text is blank. True and False both pass that test, so these lines
            // carry the Registry tag.
            await WriteSetting( writer, @"HKLM\" + key, "EnableControlledFolderAccess", $"{enabled}" );

            if ( enabled == true )
            {
                bool auditOnly = RegistryUtils.HKLM.ReadStringBool( key, "AuditOnly", false );
                await WriteSetting( writer, @"HKLM\" + key, "AuditOnly", $"{auditOnly}" );
            }

            // Ends the section with a blank line, so the caller's next line is visually separated.
            await writer.WriteLineAsync();
        }

        /// <summary>
        /// For share lists, an empty or missing list is reported as "all shares enabled" and
        /// labelled as a default. Any entries count as a registry value.
        /// </summary>
        private static async Task WriteSetting( StreamWriter writer, String? root, String key, List<String>? list )
        {
            String stringValue;
            bool isOveridden;
            // Null and empty lists are handled the same way, so a missing EnabledShares entry and
            // an empty one produce identical output.
            if ( list == null || list.Count == 0 )
            {
                stringValue = "(All Shares Are Enabled)";
                isOveridden = false;
            }
            else
            {
                // The names are joined with commas and no spaces, so a list of Docs and Team
                // prints as 'Docs,Team'.
                stringValue = String.Join( ",", list );
                isOveridden = true;
            }

            // With a null root, the output looks like [*** Registry ***] -
            // HKLM\SOFTWARE\Galsatec\Default\EnabledShares='Docs,Team'.
            await writer.WriteLineAsync( $"[{SourceOfValue( isOveridden )}] - {DescriptionForRegistryRoot( root )}\\{key}='{stringValue}'" );
        }

        private static async Task WriteSetting( StreamWriter writer, String? root, String key, String? stringValue )
        {
            // For strings, any non-blank value counts as coming from the registry, because these
            // settings have no separate Configured flag.
            bool isOveridden = string.IsNullOrWhiteSpace( stringValue ) == false; ;
            // A VolumeLabel of Files prints as [*** Registry ***] -
            // HKLM\SOFTWARE\Galsatec\Default\VolumeLabel='Files'. A null label prints with the
            // Default tag and an empty pair of quotes.
            await writer.WriteLineAsync( $"[{SourceOfValue( isOveridden )}] - {DescriptionForRegistryRoot( root )}\\{key}='{stringValue}'" );
        }

        private static async Task WriteSetting( StreamWriter writer, String? root, String key, Boolean boolValue, bool isOveridden )
        {
            // The bool is interpolated through its default formatting, so the value appears as
            // 'True' or 'False'. The tag comes entirely from the caller.
            await writer.WriteLineAsync( $"[{SourceOfValue( isOveridden )}] - {DescriptionForRegistryRoot( root )}\\{key}='{boolValue}'" );
        }

        private static async Task WriteSetting( StreamWriter writer, String? root, String key, Double doubleValue, bool isOveridden )
        {
            // The tag comes from the caller, and the number is interpolated with default double
            // formatting, so fractional values keep their decimals.
            await writer.WriteLineAsync( $"[{SourceOfValue( isOveridden )}] - {DescriptionForRegistryRoot( root )}\\{key}='{doubleValue}'" );
        }

        /// <summary>
        /// A null root means the client's own defaults key under HKLM.
        /// </summary>
        private static String? DescriptionForRegistryRoot( String? root ) => root ?? @"HKLM\" + GalsatecDefaultsKey;
        /// <summary>
        /// Produces the tag at the start of each support-bundle line. The two strings are the same
        /// width, so the columns line up.
        /// </summary>
        private static String SourceOfValue( bool isOveridden ) => isOveridden == false ? @"::: Default  :::" : @"*** Registry ***";
    }
}
