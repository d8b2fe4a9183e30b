/*
 * Holds the application's fixed values as static members of nested static classes, most of them
 * static readonly fields that a class sets once, the first time that class is used. Fields built
 * from others, such as paths under BaseDirectory or arrays that gather earlier fields, depend on
 * the outer class being initialized before a nested one reads it, and on initializers inside one
 * class running in text order. Cache.Directory and Updates.UACShield are worked out again on every
 * read. The icons, images, brushes and styles fill a private static field with ??= on first read
 * and hand back that same object afterwards. Styles takes its colours from Brushes, and every icon
 * and image comes from resource bytes through ResourceImages, whose null result leaves the field
 * empty so the next read builds again.
 */
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DokanNet;

namespace Galsatec.Settings;

/// <summary>
/// The application's fixed settings: paths, names, timings, limits and patterns. What the user or
/// the administrator may change lives in Configuration; the cache directory is the one path here
/// that follows it. Each group is its own nested class, so reading one group never builds another;
/// the WPF objects (Styles, Brushes, Images) and the tray icons are built on first read.
/// </summary>
public static partial class SystemSettings
{
    /// <summary>%LOCALAPPDATA%\Galsatec: the logs, the database, the local stores and the user's settings.</summary>
    public static readonly string BaseDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galsatec");

    /// <summary>Written by the installer when Windows must restart before the app can run.</summary>
    public static readonly string RebootFlagTouchfile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "galsatec.reboot");

    public static readonly double PreferredSettingsScreenHeight = 860;

    public static class App
    {
        public static readonly bool DefaultSignOutOnExit = false;
        public static readonly TimeSpan OfflineWarningPeriod = TimeSpan.FromMinutes(1);
    }

    /// <summary>
    /// The options Explorer's context-menu entries pass to Galsatec.exe, each followed by the item's
    /// path. The receiver tests them with StartsWith in App's order, so an option that begins
    /// another (DuplicateIn, OfflineUpdateAll, CheckOutDetails) must be listed before it.
    /// </summary>
    public static class CommandLine
    {
        public static readonly string Quit = "-quit";
        public static readonly string CheckOutDetails = "-checkoutdetails";
        public static readonly string Checkin = "-checkin";
        public static readonly string CheckOut = "-checkout";
        public static readonly string CustomFields = "-customfields";
        public static readonly string Mashlets = "-mashlets";
        public static readonly string AddBookmark = "-addbookmark";
        public static readonly string DeleteBookmark = "-deletebookmark";
        public static readonly string DuplicateIn = "-duplicatein";
        public static readonly string Duplicate = "-duplicate";
        public static readonly string EditWithBrowserBasedOfficeApp = "-editwithbrowser";
        public static readonly string EditWithLocalOfficeApp = "-editwithlocal";
        public static readonly string RefreshMyFiles = "-refreshmyfiles";
        public static readonly string RefreshDirectory = "-refreshdirectory";
        public static readonly string OfflineUpdateAll = "-offlineupdateall";
        public static readonly string OfflineAdd = "-offlineadd";
        public static readonly string OfflineRemove = "-offlineremove";
        public static readonly string OfflineUpdate = "-offlineupdate";

        /// <summary>
        /// Holds every option above once each, 18 entries. It sits after them because static
        /// initializers run in text order; moved above, it would be built while those fields are
        /// still null. Each option that begins another comes first: -checkoutdetails (index 1)
        /// precedes -checkout (3), -duplicatein (8) precedes -duplicate (9), and -offlineupdateall
        /// (14) precedes -offlineupdate (17).
        /// </summary>
        public static readonly string[] AllOptions =
        {
            Quit, CheckOutDetails, Checkin, CheckOut, CustomFields, Mashlets, AddBookmark, DeleteBookmark,
            DuplicateIn, Duplicate, EditWithBrowserBasedOfficeApp, EditWithLocalOfficeApp, RefreshMyFiles,
            RefreshDirectory, OfflineUpdateAll, OfflineAdd, OfflineRemove, OfflineUpdate
        };
    }

    public static class Cache
    {
        public static readonly string Name = "cache";
        /// <summary>
        /// Lives under BaseDirectory, i.e. %LOCALAPPDATA%\Galsatec\cache. Name is read here, so it
        /// must stay declared above this line. Directory below can point elsewhere, but this path
        /// does not change with it.
        /// </summary>
        public static readonly string DefaultDirectory = Path.Combine(BaseDirectory, Name);

        /// <summary>The cache in use: the default, or a "cache" folder inside the location chosen by the user or the administrator.</summary>
        public static string Directory => Configuration.CacheLocation;

        /// <summary>
        /// NotContentIndexed asks Windows Search to leave the folder's contents out of its index.
        /// The same pair of flags is used for the trash, bookmarks, pointers, offline and WebView2
        /// folders.
        /// </summary>
        public static readonly FileAttributes DirectoryAttributes = FileAttributes.Directory | FileAttributes.NotContentIndexed;
        public static readonly TimeSpan MaxCacheAgeForFile = TimeSpan.FromSeconds(10);

        /// <summary>
        /// WithContentTimeout (2 s) is a fifteenth of NoContentTimeout (30 s), which equals MaxAge.
        /// They are separate fields, so changing one leaves the others as they are.
        /// </summary>
        public static class ListDirectory
        {
            public static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(30);
            /// <summary>How long a listing with nothing to show yet waits for the server.</summary>
            public static readonly TimeSpan NoContentTimeout = TimeSpan.FromSeconds(30);
            /// <summary>How long a listing that can show older contents waits before showing them.</summary>
            public static readonly TimeSpan WithContentTimeout = TimeSpan.FromSeconds(2);
        }
    }

    public static class CacheCleaner
    {
        public static readonly TimeSpan StartTimeDelay = TimeSpan.FromMinutes(1);
        public static readonly TimeSpan DelayBetweenCleaning = TimeSpan.FromMinutes(10);
        /// <summary>
        /// At 5 ms, pausing after each of 12,000 files would add 60 seconds to one pass.
        /// </summary>
        public static readonly TimeSpan DelayBetweenProcessingEachFile = TimeSpan.FromMilliseconds(5);

        public static class Directory
        {
            /// <summary>
            /// Built on BaseDirectory, not on Cache.Directory, so it stays under
            /// %LOCALAPPDATA%\Galsatec even when the cache is moved to another location.
            /// </summary>
            public static readonly string TrashDirectory = Path.Combine(BaseDirectory, "trash");
            public static readonly FileAttributes TrashDirectoryAttributes = FileAttributes.Directory | FileAttributes.NotContentIndexed;
        }

        /// <summary>
        /// Snapped down, a registry value of 10 days gives 7 and one of 45 days gives 30; that
        /// relies on AvailableTimes staying in ascending order.
        /// </summary>
        public static class Expiry
        {
            /// <summary>Ascending: the registry's expiry is snapped down to one of these.</summary>
            public static readonly TimeSpan[] AvailableTimes =
            {
                TimeSpan.FromDays(1), TimeSpan.FromDays(7), TimeSpan.FromDays(14), TimeSpan.FromDays(30)
            };
            /// <summary>
            /// Equal to AvailableTimes[1], so the default is one of the four choices; if the array
            /// changes, check that it still is.
            /// </summary>
            public static readonly TimeSpan DefaultTime = TimeSpan.FromDays(7);
        }

        public static class Size
        {
            /// <summary>
            /// This is 2 GiB, 2,147,483,648 bytes. The L on the first factor makes the product
            /// long; in int arithmetic 2*1024*1024*1024 exceeds int.MaxValue (2,147,483,647), and a
            /// constant expression that overflows does not compile.
            /// </summary>
            public static readonly long FreeSpaceRemainingRequired = 2L * 1024 * 1024 * 1024;
            /// <summary>
            /// This is 100 MiB, 104,857,600 bytes, computed as long like the line above, although
            /// this product would fit in an int.
            /// </summary>
            public static readonly long LargeFileSize = 100L * 1024 * 1024;
            /// <summary>
            /// LargeFileSizeExpiry (1 day) equals the shortest entry in Expiry.AvailableTimes, and
            /// LowDiskSpaceExpiry (1 hour) is shorter than any of them.
            /// </summary>
            public static readonly TimeSpan LargeFileSizeExpiry = TimeSpan.FromDays(1);
            public static readonly TimeSpan LowDiskSpaceExpiry = TimeSpan.FromHours(1);
            /// <summary>
            /// This is 10 GiB, 10,737,418,240 bytes, five times FreeSpaceRemainingRequired. It is
            /// beyond both int and uint, so the L is required.
            /// </summary>
            public static readonly long WarningThreshold = 10L * 1024 * 1024 * 1024;
            public static readonly TimeSpan TimeBetweenWarning = TimeSpan.FromDays(1);
        }
    }

    /// <summary>
    /// Bookmarks, pointers and offline files each keep their own folder under BaseDirectory, marked
    /// with the same Directory and NotContentIndexed flags.
    /// </summary>
    public static class Bookmarks
    {
        public static readonly string Directory = Path.Combine(BaseDirectory, "bookmarks");
        public static readonly FileAttributes DirectoryAttributes = FileAttributes.Directory | FileAttributes.NotContentIndexed;
        public static readonly TimeSpan ExpireTime = TimeSpan.FromMinutes(5);
    }

    public static class Pointers
    {
        public static readonly string Directory = Path.Combine(BaseDirectory, "pointers");
        public static readonly FileAttributes DirectoryAttributes = FileAttributes.Directory | FileAttributes.NotContentIndexed;
    }

    public static class OfflineFiles
    {
        public static class Directory
        {
            /// <summary>The folder's name at the root of the drive.</summary>
            public static readonly string Name = "Offline Files";
            /// <summary>
            /// Name is what appears at the drive's root, while Location is where the files are kept
            /// on the local disk. Location is under BaseDirectory, so it is not moved along with
            /// the cache.
            /// </summary>
            public static readonly string Location = Path.Combine(BaseDirectory, "offline");
            public static readonly FileAttributes Attributes = FileAttributes.Directory | FileAttributes.NotContentIndexed;
        }

        public static class Refresh
        {
            /// <summary>
            /// Five choices in ascending order, from 1 hour up to 7 days.
            /// </summary>
            public static readonly TimeSpan[] AvailablePeriods =
            {
                TimeSpan.FromHours(1), TimeSpan.FromHours(4), TimeSpan.FromHours(12), TimeSpan.FromDays(1), TimeSpan.FromDays(7)
            };
        }
    }

    public static class Database
    {
        public static readonly string Directory = Path.Combine(BaseDirectory, "database");
        public static readonly FileAttributes DatabaseAttributes = FileAttributes.Directory;
        /// <summary>
        /// Directory is declared above and read here, so the two must keep that order. With the
        /// default base this is %LOCALAPPDATA%\Galsatec\database\galsatec.db.
        /// </summary>
        public static readonly string Filename = Path.Combine(Directory, "galsatec.db");
        /// <summary>The user's settings as name=value lines, kept beside the database.</summary>
        public static readonly string BackupSettings = Path.Combine(Directory, "settings.backup");
    }

    /// <summary>
    /// Where the installer moves the database and cache folders before an upgrade
    /// (%LOCALAPPDATA%\GalsatecBackup), for the new version to take back.
    /// </summary>
    public static class Restore
    {
        /// <summary>
        /// A sibling of BaseDirectory, not inside it, so removing %LOCALAPPDATA%\Galsatec leaves
        /// the backup in place.
        /// </summary>
        public static readonly string BackupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalsatecBackup");
        /// <summary>
        /// These names repeat Cache.Name and Database's layout (database\galsatec.db,
        /// database\settings.backup) as literals, not as references, so renaming either side means
        /// changing the other by hand.
        /// </summary>
        public static readonly string CacheBackup = Path.Combine(BackupDir, "cache");
        public static readonly string DatabaseBackupFile = Path.Combine(BackupDir, "database", "galsatec.db");
        public static readonly string SettingsBackupFile = Path.Combine(BackupDir, "database", "settings.backup");
    }

    public static class Diagnostics
    {
        public static readonly string LoggingFilename = Path.Combine(BaseDirectory, "galsatec.log");
        public static readonly string LoggingFilenameBackup = Path.Combine(BaseDirectory, "galsatec.old.log");
        /// <summary>
        /// This is 10 MiB, 10,485,760 bytes.
        /// </summary>
        public static readonly long CacheCleanerLogFileSizeBytes = 10L * 1024 * 1024;
        /// <summary>When present, its lines stand in for the antivirus products Windows reports.</summary>
        public static readonly string AntivirusFilename = Path.Combine(BaseDirectory, "antivirus.txt");
        /// <summary>When present, names the language to use instead of Windows'.</summary>
        public static readonly string LanguageFilename = Path.Combine(BaseDirectory, "language.txt");
    }

    public static class WebView2
    {
        /// <summary>
        /// Kept under BaseDirectory with NotContentIndexed, like the other local stores.
        /// </summary>
        public static readonly string UserDataFolder = Path.Combine(BaseDirectory, "webview2");
        public static readonly FileAttributes DirectoryAttributes = FileAttributes.Directory | FileAttributes.NotContentIndexed;
    }

    /// <summary>
    /// Each add-in gets a current log and an .old log beside it in BaseDirectory, the same pairing
    /// Diagnostics uses for the app's own log.
    /// </summary>
    public static class Office
    {
        /// <summary>The Office add-ins' own log files.</summary>
        public static class Addins
        {
            public static class Word
            {
                public static readonly string LoggingFilename = Path.Combine(BaseDirectory, "addin-word.log");
                public static readonly string LoggingFilenameBackup = Path.Combine(BaseDirectory, "addin-word.old.log");
            }

            public static class Excel
            {
                public static readonly string LoggingFilename = Path.Combine(BaseDirectory, "addin-excel.log");
                public static readonly string LoggingFilenameBackup = Path.Combine(BaseDirectory, "addin-excel.old.log");
            }

            public static class Powerpoint
            {
                public static readonly string LoggingFilename = Path.Combine(BaseDirectory, "addin-powerpoint.log");
                public static readonly string LoggingFilenameBackup = Path.Combine(BaseDirectory, "addin-powerpoint.old.log");
            }
        }
    }

    public static class Checkout
    {
        public static readonly bool IsAutomaticCheckOutEnabled = true;
        /// <summary>Checkouts older than this many days show their date instead of "n days ago".</summary>
        public static readonly int TimeAgoDaysLimit = 7;
    }

    public static class Client
    {
        /// <summary>
        /// A flags value: the bitwise OR allows TLS 1.2 and TLS 1.3 and nothing older.
        /// </summary>
        public static readonly SecurityProtocolType SupportedSecurityProtocols = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
        public static readonly int ConnectionLimit = 20;
        /// <summary>Milliseconds.</summary>
        public static readonly int DNSCacheTTL = 120000;

        public static class SlowConnection
        {
            public static readonly TimeSpan CheckPeriod = TimeSpan.FromMilliseconds(100);
        }

        public static class Appliance
        {
            public static readonly TimeSpan MaxTimeDriftTimespan = TimeSpan.FromMinutes(5);
            public static readonly TimeSpan TimeDriftWaitTimespan = TimeSpan.FromSeconds(10);
        }

        public static class TwoFactor
        {
            /// <summary>
            /// Six and eight characters, so the two kinds of code differ in length.
            /// </summary>
            public static readonly int OneTimePasswordLength = 6;
            public static readonly int BackupCodeLength = 8;
        }
    }

    public static class ReachabilitySettings
    {
        public static class OneShot
        {
            /// <summary>
            /// OneShot and WaitForServer use the same 10-second client timeout but keep it in
            /// separate fields, so changing one leaves the other.
            /// </summary>
            public static readonly TimeSpan ClientTimeout = TimeSpan.FromSeconds(10);
        }

        public static class WaitForServer
        {
            public static readonly TimeSpan ClientTimeout = TimeSpan.FromSeconds(10);
            public static readonly TimeSpan NormalRetryPeriod = TimeSpan.FromSeconds(5);
            public static readonly TimeSpan BackoffRetryPeriod = TimeSpan.FromSeconds(30);
            /// <summary>
            /// TimeBeforeWarningUser (1 minute) is half of this 2-minute span. BackoffRetryPeriod
            /// (30 s) is six times NormalRetryPeriod (5 s).
            /// </summary>
            public static readonly TimeSpan TimeBeforeSwitchingToLongRetryPeriod = TimeSpan.FromMinutes(2);
            public static readonly TimeSpan TimeBeforeWarningUser = TimeSpan.FromMinutes(1);
        }
    }

    public static class RequestSigning
    {
        public static readonly string Realm = "galsatec";
        public static readonly int Version = 1;
    }

    public static class ServerSentEvents
    {
        public static class Backoff
        {
            /// <summary>
            /// Max (5 minutes) is sixty times Default (5 seconds).
            /// </summary>
            public static readonly TimeSpan Default = TimeSpan.FromSeconds(5);
            public static readonly TimeSpan Max = TimeSpan.FromMinutes(5);
        }

        /// <summary>The dot drawn on the tray icon for the event stream's state.</summary>
        public static class IconColour
        {
            /// <summary>
            /// These are the same RGB values as GalsatecRedBrush, GalsatecAmberBrush and
            /// GalsatecGreenBrush in Brushes, held here as System.Drawing colours for GDI+ drawing.
            /// The two sets are written separately, so a colour change belongs in both.
            /// </summary>
            public static readonly System.Drawing.Color Red = System.Drawing.Color.FromArgb(0xE5, 0x39, 0x35);
            public static readonly System.Drawing.Color Amber = System.Drawing.Color.FromArgb(0xFF, 0xB3, 0x00);
            public static readonly System.Drawing.Color Green = System.Drawing.Color.FromArgb(0x43, 0xA0, 0x47);
        }
    }

    public static class CustomFields
    {
        public static readonly string MinumimAPIVersion = "2.0";

        public static class Network
        {
            /// <summary>
            /// The endpoint is relative and starts with '/'. The time to live is a plain int count
            /// of minutes, unlike the TimeSpan values elsewhere.
            /// </summary>
            public static readonly string Endpoint = "/customfields";
            public static readonly int TimeToLiveinMinutes = 5;
        }
    }

    public static class Search
    {
        public static readonly string MinumimAPIVersion = "2.0";

        public static class Network
        {
            public static readonly string Endpoint = "/search";
            public static readonly int TimeToLiveInMinutes = 5;
            /// <summary>
            /// A TimeSpan of 30 seconds, while the time to live above is an int in minutes.
            /// </summary>
            public static readonly TimeSpan ServerPathMappingTimeout = TimeSpan.FromSeconds(30);
        }

        public static class Hotkey
        {
            /// <summary>
            /// Key and ModifierKeys make up the WPF gesture. HumanReadableValue is a separate
            /// literal that nothing derives from them, so changing the key means changing the text
            /// too.
            /// </summary>
            public static readonly System.Windows.Input.Key Key = System.Windows.Input.Key.G;
            public static readonly System.Windows.Input.ModifierKeys ModifierKeys = System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Alt;
            public static readonly string HumanReadableValue = "Ctrl+Alt+G";
        }
    }

    public static class WebApp
    {
        public static class Network
        {
            public static readonly string Endpoint = "/home/files";
            public static readonly int TimeToLiveInMinutes = 5;
        }
    }

    public static class LinkService
    {
        /// <summary>Links made in the Telegram app open this scheme, which is handed to Windows.</summary>
        public static readonly string TelegramScheme = "tg:";

        public static class Polling
        {
            /// <summary>Services whose linking finishes outside the window, so the server is polled (lower case).</summary>
            public static readonly string[] ServiceIds = { "telegram" };
            /// <summary>
            /// Five seconds between polls. The field itself is named TimeSpan, so callers read it
            /// as Polling.TimeSpan.
            /// </summary>
            public static readonly System.TimeSpan TimeSpan = System.TimeSpan.FromSeconds(5);
        }
    }

    public static class Documents
    {
        public static class Office
        {
            /// <summary>Office writes an owner (lock) file named "~$" + name beside an open document.</summary>
            public static readonly string OwnerFilePrefix = "~$";

            /// <summary>The types the Office apps edit online; a lower-case extension with its dot.</summary>
            public static class Extensions
            {
                public static readonly string Word = ".docx";
                public static readonly string Excel = ".xlsx";
                public static readonly string PowerPoint = ".pptx";
                /// <summary>
                /// Declared after the three fields it gathers, since static initializers run in
                /// text order; placed above them it would hold three nulls. Each entry is lower
                /// case, so a caller comparing extensions must lower-case its own or compare
                /// ignoring case.
                /// </summary>
                public static readonly string[] All = { Word, Excel, PowerPoint };
            }

            public static class MimeTypes
            {
                /// <summary>
                /// The Office Open XML media types for the three extensions above, in the same
                /// order: .docx, .xlsx, .pptx.
                /// </summary>
                public static readonly string Word = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                public static readonly string Excel = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                public static readonly string PowerPoint = "application/vnd.openxmlformats-officedocument.presentationml.presentation";
            }

            public static class Regexes
            {
                /// <summary>
                /// Anchored to the end and case-blind: "Report.DOCX" and "old.doc" match,
                /// "notes.docx.bak" does not. The ? makes the last letter optional, so docx? covers
                /// .doc and .docx and dotx? covers .dot and .dotx.
                /// </summary>
                public static readonly Regex WordDocument = new(@"\.(docx?|docm|dotx?|dotm|rtf)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                /// <summary>
                /// xlsx? covers .xls and .xlsx, and xltx? covers .xlt and .xltx. The forms .xlsm,
                /// .xlsb and .xltm are listed as they stand.
                /// </summary>
                public static readonly Regex ExcelDocument = new(@"\.(xlsx?|xlsm|xlsb|xltx?|xltm)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                /// <summary>
                /// pptx?, potx? and ppsx? each cover the three- and four-letter forms, so
                /// "deck.pps" matches as well as "deck.ppsx".
                /// </summary>
                public static readonly Regex PowerpointDocument = new(@"\.(pptx?|pptm|potx?|potm|ppsx?|ppsm)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                /// <summary>
                /// The three alternations above written out again as one pattern, not built from
                /// them. An extension added to one of those must be added here too to keep the
                /// union.
                /// </summary>
                public static readonly Regex AllDocuments = new(@"\.(docx?|docm|dotx?|dotm|rtf|xlsx?|xlsm|xlsb|xltx?|xltm|pptx?|pptm|potx?|potm|ppsx?|ppsm)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                /// <summary>Process names (without ".exe") of the Office apps.</summary>
                public static readonly Regex Applications = new(@"^(winword|excel|powerpnt)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            }

            /// <summary>Keys whose default value is the installed app's path (HKCU, then HKLM).</summary>
            public static class Registry
            {
                /// <summary>
                /// Windows matches registry key names without regard to case, so the mixed casing
                /// of the exe names does not matter.
                /// </summary>
                public static readonly string WordPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Winword.exe";
                public static readonly string ExcelPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\excel.exe";
                public static readonly string PowerPointPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\powerpnt.exe";
            }
        }
    }

    /// <summary>The ProgIDs that open Office documents with Galsatec where no Office app is installed.</summary>
    public static class FileAssociations
    {
        public static class Word
        {
            /// <summary>
            /// Each association has a ProgID, a description and an icon file name. The three groups
            /// share one shape, so a fourth would add the same three fields.
            /// </summary>
            public static readonly string ProgID = "Galsatec.Word.Document";
            public static readonly string Description = "Word Document (Galsatec)";
            /// <summary>An icon file beside Galsatec.exe.</summary>
            public static readonly string DefaultIcon = "word.ico";
        }

        public static class Excel
        {
            public static readonly string ProgID = "Galsatec.Excel.Document";
            public static readonly string Description = "Excel Workbook (Galsatec)";
            public static readonly string DefaultIcon = "excel.ico";
        }

        public static class PowerPoint
        {
            public static readonly string ProgID = "Galsatec.PowerPoint.Document";
            public static readonly string Description = "PowerPoint Presentation (Galsatec)";
            public static readonly string DefaultIcon = "powerpoint.ico";
        }
    }

    public static class Download
    {
        /// <summary>
        /// This is 1 MiB, 1,048,576 bytes. The product fits in an int and is widened to long on
        /// assignment, so no L is needed here.
        /// </summary>
        public static readonly long SmallFileSize = 1024 * 1024;
        public static readonly TimeSpan SmallFileTimeout = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan LargeFileTimeout = TimeSpan.FromSeconds(60);
        /// <summary>How long opening a file waits for its download to start.</summary>
        public static readonly TimeSpan TriggerTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// ExcludedProcesses is anchored at both ends and case-blind, so "Explorer" matches but
        /// "explorer.exe" and "explorer2" do not. Names are expected without the extension.
        /// </summary>
        public static class WarningTrigger
        {
            /// <summary>
            /// 100 files in 5 minutes averages one file every 3 seconds.
            /// </summary>
            public static readonly TimeSpan Period = TimeSpan.FromMinutes(5);
            public static readonly int NumberOfFilesAllowedInPeriod = 100;
            /// <summary>Programs that read many files in their normal work (Explorer, Windows Search, Defender).</summary>
            public static readonly Regex ExcludedProcesses = new(@"^(explorer|searchprotocolhost|searchindexer|searchfilterhost|msmpeng)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        }
    }

    public static class DownloadStream
    {
        public static class BlockCache
        {
            /// <summary>
            /// This is 256 MiB, 268,435,456 bytes, made long by the L as above.
            /// </summary>
            public static readonly long MaxCacheSize = 256L * 1024 * 1024;
        }
    }

    public static class SparseStream
    {
        /// <summary>Files from this size up are read in parts as they are used.</summary>
        public static readonly long Size = 50L * 1024 * 1024;

        public static class Regexes
        {
            /// <summary>
            /// Case-blind and anchored at the end: "clip.MKV" matches, "clip.mp4.part" does not.
            /// The Size above (50 MiB, 52,428,800 bytes) is kept in its own field.
            /// </summary>
            public static readonly Regex IncludedExtensions = new(@"\.(mp4|m4v|mov|avi|mkv|wmv|mpg|mpeg|mp3|m4a|wav|flac|iso)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        }
    }

    public static class Upload
    {
        public static class Workers
        {
            public static readonly int Max = 4;
        }

        public static class Times
        {
            /// <summary>
            /// RecentlyWrittenPeriod (10 s) is twice OpenFileManager.UploadDelay (5 s).
            /// </summary>
            public static readonly TimeSpan RecentlyWrittenPeriod = TimeSpan.FromSeconds(10);
        }
    }

    public static class OpenFileManager
    {
        public static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(10);
        /// <summary>How long a written open file must stay idle before it is uploaded.</summary>
        public static readonly TimeSpan UploadDelay = TimeSpan.FromSeconds(5);
    }

    public static class Drive
    {
        /// <summary>The volume label when neither the administrator, the user nor the server gives one.</summary>
        public static readonly string VolumeLabel = "Galsatec";
        /// <summary>
        /// The default VolumeLabel, at 8 characters, fits within this 32-character limit.
        /// </summary>
        public static readonly int VolumeLabelMaxLength = 32;
        public static readonly TimeSpan DisconnectTimeout = TimeSpan.FromSeconds(10);

        public static class Default
        {
            public static readonly bool DriveTypeRemovable = false;
            public static readonly bool UserCanChangeDriveType = true;
            public static readonly bool UserCanChangeDriveLetter = true;
        }

        public static class Dokany
        {
            /// <summary>
            /// Ninety seconds, one and a half times Mount.Timeout (60 s).
            /// </summary>
            public static readonly TimeSpan OperationsTimeout = TimeSpan.FromSeconds(90);
        }

        /// <summary>
        /// SupportedDriveLetters takes the char codes 'D' (68) through 'Z' (90), which is 90 - 68 +
        /// 1 = 23 values, and casts each back to a char. On Windows, where DirectorySeparatorChar
        /// is '\', this gives "D:\" through "Z:\". A: to C: are never offered.
        /// </summary>
        public static class Mount
        {
            /// <summary>D: to Z:, ascending; in the form of DriveInfo.Name ("Z:\"), ending in the local paths' separator.</summary>
            public static readonly string[] SupportedDriveLetters = Enumerable.Range('D', 'Z' - 'D' + 1).Select(c => $"{(char)c}:{Path.DirectorySeparatorChar}").ToArray();

            /// <summary>
            /// DokanOptions is a flags type, so these values can be combined with | if a mount
            /// needs more than one.
            /// </summary>
            public static readonly DokanOptions DefaultMountOptions = DokanOptions.MountManager;
            /// <summary>The older mounts (registry OldStyleMounts), by the drive type chosen.</summary>
            public static readonly DokanOptions RemovableDriveOptions = DokanOptions.RemovableDrive;
            public static readonly DokanOptions NetworkOptions = DokanOptions.NetworkDrive;

            /// <summary>
            /// LongerThanExpectedTime (15 s) is a quarter of Timeout (60 s). Both are whole
            /// multiples of CheckFrequency (1 s).
            /// </summary>
            public static readonly TimeSpan CheckFrequency = TimeSpan.FromSeconds(1);
            public static readonly TimeSpan LongerThanExpectedTime = TimeSpan.FromSeconds(15);
            public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

            /// <summary>Help page opened when antivirus software blocks the mount.</summary>
            public static readonly string SophosBlockingLink = "https://www.example.com/galsatec/help/antivirus-blocks-drive";
        }
    }

    public static class Duplicate
    {
        /// <summary>
        /// A file dialog filter: the text shown to the user, a '|', then the pattern. Further pairs
        /// would follow after another '|'.
        /// </summary>
        public static readonly string FilterString = "All files (*.*)|*.*";
    }

    public static class FileSystem
    {
        /// <summary>
        /// Local paths use Path.DirectorySeparatorChar ('\' on Windows) and server paths '/'. The
        /// local "\a\b.txt" and the server "/a/b.txt" differ only in the separator. Char and string
        /// forms are both kept, for APIs that take one or the other.
        /// </summary>
        public static readonly char LocalPathSeparator = Path.DirectorySeparatorChar;
        public static readonly string LocalPathSeparatorString = Path.DirectorySeparatorChar.ToString();
        public static readonly char RemotePathSeparator = '/';
        public static readonly string RemotePathSeparatorString = "/";

        public static readonly string ShortcutExtension = ".lnk";
        public static readonly FileAttributes RootAttributes = FileAttributes.Directory;

        /// <summary>Files Windows writes to a drive's root by itself; refused without a warning.</summary>
        public static readonly string[] rootWriteIgnores = { @"\desktop.ini", @"\Thumbs.db", @"\autorun.inf" };

        /// <summary>Files that are never uploaded: Office owner files, temporary files and thumbnail caches.</summary>
        public static readonly Regex IgnoreFilesRegex = new(@"^(~\$.*|.*\.tmp|thumbs\.db|ehthumbs\.db|\.ds_store)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Hidden, System and Temporary combined into one flags value. IgnoreFilesRegex above is
        /// anchored at both ends and case-blind, so "~$Report.docx", "a.TMP" and "Thumbs.db" match
        /// but "thumbs.db.old" does not; neither does a name ending in "tmp" without the dot.
        /// </summary>
        public static readonly FileAttributes IgnoreFilesAttributes = FileAttributes.Hidden | FileAttributes.System | FileAttributes.Temporary;

        /// <summary>Server names made into names Windows accepts.</summary>
        public static class Reserved
        {
            /// <summary>
            /// Each match is one character: one of the nine characters Windows forbids in names, or
            /// a control character from 0 to 31. Replacing each match with CharactersReplacement
            /// keeps the length, so "a:b?.txt" becomes "a_b_.txt".
            /// </summary>
            public static readonly Regex Characters = new(@"[<>:""/\\|?*\x00-\x1F]", RegexOptions.Compiled);
            public static readonly string CharactersReplacement = "_";
            /// <summary>Trailing dots and spaces.</summary>
            public static readonly Regex Suffixes = new(@"[. ]+$", RegexOptions.Compiled);
            /// <summary>Leading spaces.</summary>
            public static readonly Regex Postfixes = new(@"^ +", RegexOptions.Compiled);
            /// <summary>
            /// Matches of Suffixes and Postfixes are removed, not replaced, so " report. " becomes
            /// "report". Both match the whole of an all-space name, and Suffixes also matches the
            /// whole of "." or "..", which leaves an empty string.
            /// </summary>
            public static readonly string PostAndSuffixesReplacement = "";
            /// <summary>
            /// Case-blind: "CON", "nul.txt" and "COM1.log" match. "CONSOLE" does not, since a dot
            /// or the end must follow the name, and "COM0" does not either. Adding NamesPrefix in
            /// front gives "_nul.txt".
            /// </summary>
            public static readonly Regex Names = new(@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\..*)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            public static readonly string NamesPrefix = "_";
            /// <summary>
            /// Only "." and ".." match, the names for the current and parent folder; "..." does
            /// not.
            /// </summary>
            public static readonly Regex InvalidNames = new(@"^\.{1,2}$", RegexOptions.Compiled);
            public static readonly string InvalidNamesReplacement = "_";
        }
    }

    public static class TrashManager
    {
        /// <summary>
        /// The classic Windows path limit of 260 characters, counting the terminating null.
        /// </summary>
        public static readonly int MAX_PATH = 260;
        /// <summary>
        /// Seventeen digits from year to milliseconds, so these timestamps sort in time order when
        /// compared as plain strings.
        /// </summary>
        public static readonly string TimestampFormat = "yyyyMMddHHmmssfff";
        public static readonly string TimestampSeparator = "_";
    }

    public static class ProcessFilter
    {
        /// <summary>"%Name%" tokens in a rule's path.</summary>
        public static readonly Regex EnvironmentVariablesRegex = new(@"%[^%\\/]+%", RegexOptions.Compiled);

        /// <summary>
        /// Each entry carries one %SystemRoot% token, which EnvironmentVariablesRegex above
        /// matches. That pattern takes a run of one or more characters other than %, \ and /
        /// between two % signs, so "%SystemRoot%" matches but "%%" and "%a\b%" do not.
        /// </summary>
        public static class BuiltInRules
        {
            /// <summary>Processes never served from the drive: Windows Search reads every file it finds.</summary>
            public static readonly string[] BlacklistedPaths =
            {
                @"%SystemRoot%\System32\SearchProtocolHost.exe",
                @"%SystemRoot%\System32\SearchFilterHost.exe",
                @"%SystemRoot%\System32\SearchIndexer.exe"
            };
        }
    }

    public static class ProcessInfo
    {
        public static readonly int MaxCacheSize = 500;
    }

    public static class Security
    {
        public static readonly bool DefaultIsAntivirusProtectionRequired = false;
        public static readonly bool DefaultIsDetectRansomwareRenamesRequired = true;
        public static readonly bool DefaultIsDetectRansomwareExtensionsRequired = true;

        public static class AntiVirus
        {
            /// <summary>
            /// Windows Security Center's WMI namespace lists antivirus products, each with a
            /// productState number. A bitwise AND with each mask below tests one bit: a state of
            /// 0x1010 has both bits set and so is on but out of date, while 0x1000 alone is on and
            /// current.
            /// </summary>
            public static readonly string WmiPath = @"\\.\root\SecurityCenter2";
            public static readonly string WmiQuery = "SELECT * FROM AntivirusProduct";
            /// <summary>productState bit set while the product is on.</summary>
            public static readonly int EnabledMask = 0x1000;
            /// <summary>productState bit set while the product's definitions are out of date.</summary>
            public static readonly int OutOfDateMask = 0x0010;
            public static readonly bool OnlyOneProductRequired = true;
            public static readonly TimeSpan CheckFrequency = TimeSpan.FromHours(1);
            public static readonly TimeSpan ThreatCheckFrequency = TimeSpan.FromMinutes(1);
            /// <summary>
            /// DefaultUpdateGracePeriod (7 days) is longer than DefaultGracePeriod (3 days).
            /// </summary>
            public static readonly TimeSpan DefaultGracePeriod = TimeSpan.FromDays(3);
            public static readonly TimeSpan DefaultUpdateGracePeriod = TimeSpan.FromDays(7);
        }

        public static class RansomRenames
        {
            /// <summary>
            /// Both ransomware limits count within a 10-second window: 100 renames here, 10
            /// suspicious names below.
            /// </summary>
            public static readonly TimeSpan BatchPeriod = TimeSpan.FromSeconds(10);
            public static readonly int MaxPerBatchPeriod = 100;
        }

        public static class RansomFileNames
        {
            /// <summary>
            /// RansomExtension is anchored at both ends and expects the extension alone, with its
            /// dot. ".LOCKY" matches because the pattern is case-blind, but "file.locked" does not.
            /// cerber\d? takes ".cerber" and ".cerber3" but not ".cerber10".
            /// </summary>
            public static readonly TimeSpan BatchPeriod = TimeSpan.FromSeconds(10);
            public static readonly int MaxPerBatchPeriod = 10;
            /// <summary>Extensions that ransomware gives the files it encrypts.</summary>
            public static readonly Regex RansomExtension = new(@"^\.(locky|zepto|odin|thor|aesir|osiris|cerber\d?|crypt|crypz|cryp1|crypted|encrypted|enc|locked|wncry|wnry|wcry|ryk|zzzzz)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        }

        public static class WindowsServer
        {
            public static readonly bool BypassAVRequirement = true;
            public static readonly bool BypassBitlockerRequirement = true;
        }
    }

    public static class IconHandler
    {
        /// <summary>One pipe per overlay colour, asked by the Explorer shell extension.</summary>
        public static readonly string PipeNameRed = "GalsatecIconRed";
        public static readonly string PipeNameAmber = "GalsatecIconAmber";
        public static readonly string PipeNameGreen = "GalsatecIconGreen";
        /// <summary>
        /// Passing false turns off the byte order mark, so GetPreamble is empty and no BOM bytes
        /// come before the text.
        /// </summary>
        public static readonly Encoding PipeEncoding = new UTF8Encoding(false);
        /// <summary>
        /// Byte mode makes the pipe carry a stream with no message boundaries, so a reader has to
        /// find where each message ends.
        /// </summary>
        public static readonly PipeTransmissionMode PipeTransmissionMode = PipeTransmissionMode.Byte;
        public static readonly PipeOptions PipeOptions = PipeOptions.None;
        public static readonly int BufferSize = 4096;
        public static readonly TimeSpan MinTimeBetweenExplorerRefresh = TimeSpan.FromSeconds(2);
    }

    public static class KestrelServer
    {
        public static readonly int DefaultPortNumber = 38517;
        public static readonly int MaxConcurrentRequests = 10;
    }

    public static class RenderWebContent
    {
        /// <summary>Rendered pages are padded to this size, which is also the size the drive reports for them.</summary>
        public static readonly int MaxContentSize = 64 * 1024;
    }

    public static class UI
    {
        public static readonly string HelpURL = "https://www.example.com/galsatec/help";
        public static readonly bool IsUseSSOLoginByDefault = false;
        public static readonly int MaxUploadsToDisplay = 100;
    }

    public static class Updates
    {
        public static readonly string CompanyName = "Example Vendor";
        public static readonly string AppName = "Galsatec";
        /// <summary>Under HKCU: the updater's own values (CheckForUpdates, LastCheckTime, ...).</summary>
        public static readonly string RegistryRoot = @"Software\Galsatec\Updates";
        public static readonly bool DefaultAutomaticCheckForUpdates = true;
        public static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromDays(1);
        public static readonly string FeedUrl = "http://127.0.0.1:8000/galsatec/appcast.xml";
        public static readonly string DebugFeedUrl = "http://127.0.0.1:8000/galsatec/appcast-debug.xml";
        /// <summary>When present, the debug feed is used, or the one its "url=" line names.</summary>
        public static readonly string DebugTouchfile = Path.Combine(BaseDirectory, "updates-debug.txt");

        /// <summary>
        /// This has no backing field: each read builds a new Icon from the resource bytes, unlike
        /// Notification.Icon, which keeps the first one.
        /// </summary>
        public static System.Drawing.Icon UACShield => ResourceImages.IconFromBytes(Properties.Resources.uac_shield);

        /// <summary>Installs deployed by group policy are listed here, each under its own subkey.</summary>
        public static class GPO
        {
            public static readonly string RegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy\AppMgmt";
            public static readonly string RegistryValueName = "Deployment Name";
            /// <summary>
            /// Typed object, so comparing it with another object by == compares references; Equals
            /// compares the strings.
            /// </summary>
            public static readonly object RegistryValue = "Galsatec";
        }
    }

    public static class WindowsEvents
    {
        public static class WelriNia
        {
            public static readonly bool ShouldIncludeInSupportBundle = true;
            public static readonly string Log = "Application";
            public static readonly string EntrySource = "WelriNia";
        }

        public static class MicrosoftOffice
        {
            public static readonly bool ShouldIncludeInSupportBundle = true;
            public static readonly string Log = "OAlerts";
            public static readonly string EntrySource = "*";
        }
    }

    public static class Notification
    {
        public static readonly string Title = "Galsatec";
        public static readonly int HistoryLength = 50;
        public static readonly TimeSpan MinAgeWhenShowingRepeatMessage = TimeSpan.FromMinutes(1);
        /// <summary>The tray's context menu (key "NotificationMenu"), for Application.LoadComponent.</summary>
        public static readonly string SystemTrayMenuResources = "/Galsatec;component/src/Resources/SystemTrayMenu.xaml";

        public static class Icon
        {
            private static System.Drawing.Icon _online;
            private static System.Drawing.Icon _offline;
            /// <summary>
            /// BusyIcons maps nine resources, busy1 to busy9 in that order, through IconFromBytes.
            /// A null result stays in the list as a null entry, so the list has nine items and the
            /// frame order follows the resource numbers.
            /// </summary>
            private static List<System.Drawing.Icon> _busyIcons;

            /// <summary>
            /// Built on first read. If IconFromBytes returns null the field stays null, and the
            /// next read tries again.
            /// </summary>
            public static System.Drawing.Icon Online => _online ??= ResourceImages.IconFromBytes(Properties.Resources.galsatec_notify);
            public static System.Drawing.Icon Offline => _offline ??= ResourceImages.IconFromBytes(Properties.Resources.galsatec_notify_offline);

            /// <summary>The frames shown in turn while busy.</summary>
            public static List<System.Drawing.Icon> BusyIcons => _busyIcons ??= new List<byte[]>
            {
                Properties.Resources.busy1, Properties.Resources.busy2, Properties.Resources.busy3,
                Properties.Resources.busy4, Properties.Resources.busy5, Properties.Resources.busy6,
                Properties.Resources.busy7, Properties.Resources.busy8, Properties.Resources.busy9
            }.Select(ResourceImages.IconFromBytes).ToList();

            /// <summary>
            /// With nine frames at 100 ms each, one full cycle lasts 0.9 seconds.
            /// </summary>
            public static readonly TimeSpan BusyAnimationDelay = TimeSpan.FromMilliseconds(100);
        }
    }

    public static class Images
    {
        private static System.Windows.Media.ImageSource _user;
        private static System.Windows.Media.ImageSource _userTrusted;

        /// <summary>
        /// Frozen BitmapImages from ResourceImages, built on first read and shared afterwards.
        /// </summary>
        public static System.Windows.Media.ImageSource User => _user ??= ResourceImages.ImageSourceFromBytes(Properties.Resources.misc_user);
        public static System.Windows.Media.ImageSource UserTrusted => _userTrusted ??= ResourceImages.ImageSourceFromBytes(Properties.Resources.misc_trusted_user);
    }

    public static class Brushes
    {
        /// <summary>
        /// One field per colour; each property below fills its own field on first read.
        /// </summary>
        private static System.Windows.Media.Brush _blue, _green, _amber, _red, _gray, _white;

        /// <summary>
        /// RGB bytes. The green, amber and red match ServerSentEvents.IconColour.
        /// </summary>
        public static System.Windows.Media.Brush GalsatecBlueBrush => _blue ??= SolidBrush(0x1E, 0x88, 0xE5);
        public static System.Windows.Media.Brush GalsatecGreenBrush => _green ??= SolidBrush(0x43, 0xA0, 0x47);
        public static System.Windows.Media.Brush GalsatecAmberBrush => _amber ??= SolidBrush(0xFF, 0xB3, 0x00);
        public static System.Windows.Media.Brush GalsatecRedBrush => _red ??= SolidBrush(0xE5, 0x39, 0x35);
        public static System.Windows.Media.Brush GrayBrush => _gray ??= SolidBrush(0x9E, 0x9E, 0x9E);
        public static System.Windows.Media.Brush WhiteBrush => _white ??= SolidBrush(0xFF, 0xFF, 0xFF);

        /// <summary>Frozen, so any thread may use it.</summary>
        private static System.Windows.Media.Brush SolidBrush(byte r, byte g, byte b)
        {
            // Color.FromRgb gives an opaque colour, with alpha 255.
            var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
            // Once frozen, the brush can no longer be changed: setting its Color throws
            // InvalidOperationException. That is what lets one instance be handed to every caller.
            brush.Freeze();
            return brush;
        }
    }

    /// <summary>
    /// Styles that code puts on controls: buttons coloured by state (the C* ones are the dialogs'
    /// buttons), the server address box, and the Font Awesome glyphs of switches.
    /// </summary>
    public static class Styles
    {
        private static System.Windows.Style _buttonDefault, _buttonGreen, _buttonAmber, _buttonRed, _buttonDisabled;
        private static System.Windows.Style _textBoxEnabled, _textBoxDisabled, _fontAwesomeSwitch;

        /// <summary>
        /// Each button style sets a background brush and white text; ButtonDisabled uses the gray
        /// brush. Each property builds its Style once.
        /// </summary>
        public static System.Windows.Style ButtonDefault => _buttonDefault ??= ButtonStyle(Brushes.GalsatecBlueBrush);
        public static System.Windows.Style ButtonGreen => _buttonGreen ??= ButtonStyle(Brushes.GalsatecGreenBrush);
        public static System.Windows.Style ButtonAmber => _buttonAmber ??= ButtonStyle(Brushes.GalsatecAmberBrush);
        public static System.Windows.Style ButtonRed => _buttonRed ??= ButtonStyle(Brushes.GalsatecRedBrush);
        public static System.Windows.Style ButtonDisabled => _buttonDisabled ??= ButtonStyle(Brushes.GrayBrush);

        /// <summary>
        /// These return the very same Style objects as ButtonDefault, ButtonAmber and ButtonRed,
        /// not copies.
        /// </summary>
        public static System.Windows.Style CButtonDefault => ButtonDefault;
        public static System.Windows.Style CButtonAmber => ButtonAmber;
        public static System.Windows.Style CButtonRed => ButtonRed;

        /// <summary>
        /// System.Windows.Media.Brushes is spelled out because, inside SystemSettings, the bare
        /// name Brushes means the nested class above.
        /// </summary>
        public static System.Windows.Style TextBoxEnabled => _textBoxEnabled ??= TextBoxStyle(Brushes.WhiteBrush, System.Windows.Media.Brushes.Black);
        public static System.Windows.Style TextBoxDisabled => _textBoxDisabled ??= TextBoxStyle(System.Windows.Media.Brushes.WhiteSmoke, Brushes.GrayBrush);

        /// <summary>
        /// The size is 18.0, not 18, because FontSize is a double property and WPF rejects a boxed
        /// int as its value.
        /// </summary>
        public static System.Windows.Style FontAwesomeSwitch => _fontAwesomeSwitch ??= NewStyle(typeof(System.Windows.Controls.TextBlock),
            (System.Windows.Controls.TextBlock.FontFamilyProperty, new System.Windows.Media.FontFamily("FontAwesome")),
            (System.Windows.Controls.TextBlock.FontSizeProperty, 18.0));

        /// <summary>
        /// Shared by the five button styles, whose foreground is WhiteBrush in each case.
        /// </summary>
        private static System.Windows.Style ButtonStyle(System.Windows.Media.Brush background) =>
            NewStyle(typeof(System.Windows.Controls.Button),
                (System.Windows.Controls.Control.BackgroundProperty, background),
                (System.Windows.Controls.Control.ForegroundProperty, Brushes.WhiteBrush));

        private static System.Windows.Style TextBoxStyle(System.Windows.Media.Brush background, System.Windows.Media.Brush foreground) =>
            NewStyle(typeof(System.Windows.Controls.TextBox),
                (System.Windows.Controls.Control.BackgroundProperty, background),
                (System.Windows.Controls.Control.ForegroundProperty, foreground));

        /// <summary>
        /// Adds one Setter per pair, in the order given. The Style is returned unsealed; WPF seals
        /// it on first use, after which adding setters throws.
        /// </summary>
        private static System.Windows.Style NewStyle(Type targetType, params (System.Windows.DependencyProperty Property, object Value)[] setters)
        {
            var style = new System.Windows.Style(targetType);
            foreach (var (property, value) in setters)
            {
                style.Setters.Add(new System.Windows.Setter(property, value));
            }
            return style;
        }
    }

    /// <summary>Turns the images kept as bytes in the resources into icons and image sources; missing data gives null.</summary>
    private static class ResourceImages
    {
        /// <summary>
        /// Null data gives null, not an exception. Otherwise the bytes are read as an .ico through
        /// a MemoryStream wrapped around the array.
        /// </summary>
        public static System.Drawing.Icon IconFromBytes(byte[] data) =>
            data == null ? null : new System.Drawing.Icon(new MemoryStream(data));

        public static System.Windows.Media.ImageSource ImageSourceFromBytes(byte[] data)
        {
            if (data == null)
            {
                return null;
            }

            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad makes the image read all of the stream during EndInit, so it does not need
            // the stream afterwards.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // StreamSource must be set between BeginInit and EndInit; once EndInit has run, the
            // image cannot be initialized again.
            image.StreamSource = new MemoryStream(data);
            image.EndInit();
            // Freezing after EndInit makes the image read-only and usable from threads other than
            // the one that built it.
            image.Freeze();
            return image;
        }
    }
}
