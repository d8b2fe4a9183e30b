/*
 * Reports the running Windows release, its bitness and the standard folder paths. Every path
 * property branches on Is64Bit. Is64Bit reflects the operating system rather than the process, so
 * on a 64-bit system the properties return Sysnative or the W6432 environment variables, which
 * reach the native 64-bit folders. The release checks split builds at 22000, because Windows 11
 * still reports major version 10.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace CustomAction.Utils {
    internal class OSVersion {

        /// <summary>
        /// Read once at type initialization. DumpInfo prints this cached value, while the release
        /// checks reread Environment.OSVersion on each call.
        /// </summary>
        private static readonly OperatingSystem CurrentOs = Environment.OSVersion;
        
        private static readonly string Win10 = "win10";
        private static readonly string Win11 = "win11";
        private static readonly string x64 = "x64";
        private static readonly string x86 = "x86";

        public static string WindowsDirectory => Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    
        /// <summary>
        /// A relative name only, unlike SystemDirectory. StrDriversDirectory builds on it and gives
        /// "system32\drivers" on Windows.
        /// </summary>
        public static string StrSystemDirectory => "system32";
    
        public static string SystemDirectory {
            get {
                // Sysnative is the WOW64 alias that lets a 32-bit process reach the native
                // system32 folder instead of being redirected to SysWOW64.
                if (Is64Bit) {
                    return Path.Combine(WindowsDirectory, "Sysnative");
                }
            
                return Environment.GetFolderPath(Environment.SpecialFolder.System);
            }
        }
    
        public static string DesktopDirectory => Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
    
        public static string StrDriversDirectory {
            get {
                return StrSystemDirectory + Path.DirectorySeparatorChar + "drivers";
            }
        }
    
        public static string DriversDirectory {
            get {
                return Path.Combine(SystemDirectory, "drivers");
            }
        }
    
        public static string CommonProgramFiles {
            get {
                // %CommonProgramW6432% expands to the 64-bit Common Files folder whatever the
                // process bitness, whereas the SpecialFolder value follows the process.
                if (Is64Bit) {
                    return Environment.ExpandEnvironmentVariables("%CommonProgramW6432%");
                }
            
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
            }
        }
    
        public static string CommonProgramFilesX86 {
            get {
                // A 32-bit system has only one Common Files folder, so the x86 variant returns the
                // same path as CommonProgramFiles.
                if (Is32Bit) {
                    return CommonProgramFiles;
                }

                return Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86);
            }
        }
    
        public static string ProgramsDirectory {
            get {
                if (Is64Bit) {
                    return Environment.ExpandEnvironmentVariables("%ProgramW6432%");
                }
            
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }
        }
    
        public static string ProgramsX86Directory {
            get {
                if (Is32Bit) {
                    return ProgramsDirectory;
                }

                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            }
        }

        public static string VersionLabel {
            get {
                // Windows 10 is checked first. Builds outside both ranges, and non-Windows
                // platforms, fall through to "Unknown".
                if (IsWindows10) {
                    return Win10;
                }

                if (IsWindows11) {
                    return Win11;
                }
                
                return "Unknown";
            }
        }

        public static string BitsLabel {
            get {
                return Is64Bit ? x64 : x86;
            }
        }

        public static bool Is64Bit {
            get {
                return Environment.Is64BitOperatingSystem;
            }
        }

        public static bool Is32Bit {
            get {
                return !Is64Bit;
            }
        }

        public static bool IsWindows10 {
            get {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                    var version = Environment.OSVersion.Version;

                    // Both releases report major version 10, and Windows 11 starts at build 22000.
                    // So build 19045 counts as Windows 10 and build 22631 as Windows 11.
                    return version.Major == 10 && version.Build < 22000;
                }
                return false;
            }
        }
        
        public static bool IsWindows11 {
            get {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                    var version = Environment.OSVersion.Version;
                    
                    return version.Major == 10 && version.Build >= 22000;
                }
                return false;
            }
        }

        public static bool IsVersion(string version) {
            // Only the win10 label is recognised, compared case-insensitively, so "WIN10" matches.
            // Any other string, including "win11", prints Unknown and returns false.
            if (version.ToLower().Equals(Win10.ToLower())) return IsWindows10;
            System.Console.WriteLine("Unknown");
            return false;
        }

        public static string DumpInfo() {
            var sb = new StringBuilder();
            
            // OperatingSystem.ToString supplies the platform and version text for this line.
            sb.AppendLine("Current OS: " + CurrentOs);
            sb.AppendLine("Description: " + RuntimeInformation.OSDescription);
            sb.AppendLine("Is 64-bit: " + Environment.Is64BitOperatingSystem);

            return sb.ToString();
        }
    }
}
