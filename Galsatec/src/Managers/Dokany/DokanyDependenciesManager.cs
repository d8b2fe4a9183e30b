/*
 * Checks for three Dokan files under the Windows system directory and reports on them.
 * AreVitalDLLsInstalled gives a single yes or no, and WriteInfoToSupportBundleStream writes one
 * line per file with its version, size and modification time, or MISSING. Both read the same path
 * list.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Galsatec.Managers.Dokany
{
    /// <summary>
    /// Checks that the Dokan files the drive needs are installed: the library DokanNet loads, the
    /// network provider and the driver.
    /// </summary>
    internal static class DokanyDependenciesManager
    {
        /// <summary>
        /// A new array is built on each read, so the paths follow Environment.SystemDirectory at
        /// the time of the call.
        /// </summary>
        private static string[] VitalDLLs => new[]
        {
            Path.Combine(Environment.SystemDirectory, "dokan2.dll"),
            Path.Combine(Environment.SystemDirectory, "dokannp2.dll"),
            Path.Combine(Environment.SystemDirectory, "drivers", "dokan2.sys"),
        };

        public static bool AreVitalDLLsInstalled()
        {
            // True only if all three files exist. The check stops at the first missing one.
            return VitalDLLs.All(File.Exists);
        }

        public static async Task WriteInfoToSupportBundleStream(StreamWriter writer)
        {
            await writer.WriteLineAsync("Dokany Dependencies:");
            foreach (var path in VitalDLLs)
            {
                if (!File.Exists(path))
                {
                    await writer.WriteLineAsync($"  - {path}: MISSING");
                    continue;
                }
                var fileInfo = new FileInfo(path);
                string version;
                try
                {
                    // FileVersion can be null for a file without version data. A read error goes
                    // into the text instead of stopping the report.
                    version = FileVersionInfo.GetVersionInfo(path).FileVersion ?? "unknown";
                }
                catch (Exception e)
                {
                    version = $"unknown ({e.Message})";
                }
                await writer.WriteLineAsync($"  - {path}: version {version}, {fileInfo.Length} bytes, modified {fileInfo.LastWriteTime}");
            }
            // The blank line separates this section from whatever the bundle writes next.
            await writer.WriteLineAsync();
        }
    }
}
