/*
 * Maps the process's CPU architecture to a Sparkle operating-system string. Every returned value
 * starts with "windows", whatever the host actually is.
 */
using System.Runtime.InteropServices;

namespace EllaVia.Utilities
{
    public class OSUtils
    {
        /** <summary>Get operating system string in Sparkle format.</summary> */
        public static string SparkleStringForCurrentOS
        {
            get
            {
                // switch over CPU architecture
                switch (RuntimeInformation.ProcessArchitecture)
                {
                    case Architecture.Arm64:
                        return "windows-arm64";
                    case Architecture.X64:
                        return "windows-x64";
                    case Architecture.X86:
                        return "windows-x86";
                    // Any other architecture, such as 32-bit Arm, throws instead of returning a
                    // string.
                    default:
                        throw new PlatformNotSupportedException("Unsupported architecture.");
                }
            }
        }
    }
}
