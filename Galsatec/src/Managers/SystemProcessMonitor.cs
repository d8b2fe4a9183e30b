/*
 * Decides, by calling process id, whether a process should be denied access. ProcessItem turns one
 * configured rule string into a name match, an exact path match or a path prefix match.
 * ProcessInfoManager looks processes up by pid and keeps a bounded cache. ProcessFilterManager
 * picks one rule list: the appliance's when enabled, else the user blacklist, else the built-in
 * blacklist. It matches the pid's path and name against that list, remembers the last verdict and
 * records matched processes for support output. Start must run first to learn Galsatec's own pid,
 * which is never denied.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DokanNet;

using Galsatec.Logging;
using Galsatec.Settings;
using Galsatec.Utils;
using System;

namespace Galsatec.Managers.Process
{
    using Process = System.Diagnostics.Process;

    public class ProcessItem
    {
        public enum ProcessRule
        {
            NameExactMatch,
            PathExactMatch,
            PathPrefixMatch,
        }

        /// <summary>
        /// When IsValid is false, Rule stays null and ProcessPath empty.
        /// </summary>
        public bool IsValid { get; private set; }
        public string ProcessPath { get; private set; } = string.Empty;
        public string? ConfigPath { get; private set; }
        public ProcessRule? Rule { get; private set; }

        /// <summary>
        /// Null, empty or all-whitespace input leaves the item invalid. Text without the local
        /// separator becomes a file-name rule. Text with one has environment variables expanded and
        /// becomes a prefix rule if it ends in '*', else an exact-path rule. With a backslash
        /// separator, 'notepad.exe' is a name rule and 'C:\Tools\*' a prefix rule for 'C:\Tools\'.
        /// </summary>
        public ProcessItem(string processPath)
        {
            if (processPath == null)
            {
                IsValid = false;
                return;
            }

            processPath = processPath.Trim();
            if (processPath.Length == 0)
            {
                IsValid = false;
                return;
            }

            // ConfigPath keeps the trimmed text as configured, before any variable expansion, for
            // ToString output.
            ConfigPath = processPath;

            // The separator test runs before expansion, so a lone '%Foo%' is a name rule even if
            // the variable holds a full path.
            if (!processPath.Contains(SystemSettings.FileSystem.LocalPathSeparatorString))
            {
                // No path directory separators, so this is meant to be used as 'simple process name match'
                ProcessPath = processPath;
                Rule = ProcessRule.NameExactMatch;
                IsValid = true;
            }
            else
            {
                // Configured with dir seperator's, works with or without a trailing wildcard
                processPath = InterpolatePath(processPath);

                // Only the final '*' is stripped and no separator is added. 'C:\Tools*' yields
                // prefix 'C:\Tools', which also matches 'C:\ToolsOld\a.exe', while 'C:\Tools\*'
                // does not.
                if (processPath.EndsWith("*"))
                {
                    // This is meant to be used as an 'exact full path prefix match'
                    ProcessPath = processPath[..^1];
                    Rule = ProcessRule.PathPrefixMatch;
                    IsValid = true;
                }
                else
                {
                    // This is meant to be used as an 'exact full path match'
                    ProcessPath = processPath;
                    Rule = ProcessRule.PathExactMatch;
                    IsValid = true;
                }
            }
        }

        /// <summary>
        /// Null gives false, which covers an unavailable process name. Name rules compare only the
        /// last path segment, so 'notepad.exe' matches 'C:\Windows\notepad.exe'. All three rules
        /// ignore case with ordinal comparison.
        /// </summary>
        public bool Matches(string path)
        {
            if (path == null)
            {
                return false;
            }

            if (Rule == ProcessRule.NameExactMatch)
            {
                // Already handles case insensitive local file system string matches
                var fileName = Path.GetFileName(path);
                return string.Equals(ProcessPath, fileName, StringComparison.OrdinalIgnoreCase);
            }
            else if (Rule == ProcessRule.PathExactMatch)
            {
                // Already handles case insensitive local file system string matches
                return string.Equals(ProcessPath, path, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                // Already handles case insensitive local file system string matches
                return path.StartsWith(ProcessPath, StringComparison.OrdinalIgnoreCase);
            }
        }

        public override string ToString()
        {
            return string.Format("Process(IsValid={0}, Rule={1}, ConfigPath=\"{2}\", Path=\"{3}\")",
                    IsValid,
                    Rule,
                    ConfigPath,
                    ProcessPath);
        }

        /// <summary>
        /// Each regex match is replaced by its expansion. Environment.ExpandEnvironmentVariables
        /// leaves unknown variables as written, so an unset variable stays in the path text. If
        /// anything throws, the substitutions made so far are kept.
        /// </summary>
        string InterpolatePath(string path)
        {
            try
            {
                // ENV example: %UserProfile%/Documents
                var environmentVariableMatches = SystemSettings.ProcessFilter.EnvironmentVariablesRegex.Matches(path);
                foreach (Match match in environmentVariableMatches)
                {
                    var envValue = ExpandEnvironmentVariable(match.Value);
                    if (envValue != null)
                    {
                        // Replace changes every occurrence of the match text, so a variable
                        // repeated in the path is fully expanded on its first match.
                        path = path.Replace(match.Value, envValue);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.e("ProcessFilter: Failed to interpolate '" + path + "'. Error=" + ex.Message);
            }

            return path;
        }

        /// <summary>
        /// Returns null only when expansion throws; InterpolatePath then leaves that match
        /// unchanged.
        /// </summary>
        string? ExpandEnvironmentVariable(string variable)
        {
            try
            {
                return Environment.ExpandEnvironmentVariables(variable);
            }
            catch (Exception ex)
            {
                Logger.e("ProcessFilter: Failed to expand variable: " + variable + ". Error=" + ex.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// Caches process details in a list sorted by pid; every access to it takes LockObject.
    /// </summary>
    class ProcessInfoManager
    {
        static readonly SortedList<int, GalsatecProcessItem> CachedProcesses = new SortedList<int, GalsatecProcessItem>();
        static object LockObject { get; set; } = new object();

        /// <summary>
        /// For a positive pid, returns the cached item unless it has expired, else builds a fresh
        /// one from the running process and caches it. A null, zero or negative pid, or a process
        /// that can't be opened such as one that has exited, gets an uncached placeholder with pid
        /// -1. So callers never receive null.
        /// </summary>
        public static GalsatecProcessItem ProcessInfoForPid(int? processId)
        {
            int processIdValue = processId ?? -1;
            if (processIdValue > 0)
            {
                lock (LockObject)
                {
                    if (CachedProcesses.TryGetValue(processIdValue, out GalsatecProcessItem? process) && !process.HasExpired)
                    {
                        return process;
                    }

                    try
                    {
                        GalsatecProcessItem newProcess = new GalsatecProcessItem(processIdValue, Process.GetProcessById(processIdValue));

                        // At the size limit the lowest pid is evicted, not the oldest entry. With
                        // pids 4, 900 and 7000 cached and a limit of 3, adding 500 removes 4.
                        if (CachedProcesses.Count >= SystemSettings.ProcessInfo.MaxCacheSize)
                        {
                            CachedProcesses.RemoveAt(0);
                        }

                        // Indexer assignment also replaces an expired entry for the same pid.
                        CachedProcesses[processIdValue] = newProcess;

                        return newProcess;
                    }
                    catch (Exception)
                    {
                        // Whatever
                    }
                }
            }

            // Return something
            return new GalsatecProcessItem(-1, null);
        }

        public static string? PathForPid(int? processId)
        {
            return ProcessInfoForPid(processId)?.ProcessPath;
        }

        /// <summary>
        /// A null info or a pid of zero or below gives null without touching the cache.
        /// </summary>
        public static string? ProcessNameOrNullForInfo(IDokanFileInfo? info)
        {
            int pid = info?.ProcessId ?? -1;
            if (pid > 0)
            {
                return ProcessNameForPid(pid);
            }

            return null;
        }

        public static string? ProcessNameForPid(int? processId)
        {
            return ProcessInfoForPid(processId)?.ProcessName;
        }

        /// <summary>
        /// Compares with the bare name 'explorer', without extension, ignoring case; null gives
        /// false.
        /// </summary>
        public static bool IsExplorerForProcessName(string? processName)
        {
            return string.Equals(processName, "explorer", StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// The cache is copied under the lock and written afterwards, since await is not allowed
        /// inside a lock block. Running processes are listed by ascending pid. If enumeration
        /// fails, a warning is logged and the cached part already written stays.
        /// </summary>
        public static async Task WriteInfoToSupportBundleStream(StreamWriter writer)
        {
            var processes = new List<GalsatecProcessItem>();
            lock (LockObject)
            {
                foreach (var kvp in CachedProcesses)
                {
                    processes.Add(kvp.Value);
                }
            }

            await writer.WriteLineAsync($"Cached processes={processes.Count}, max={SystemSettings.ProcessInfo.MaxCacheSize}");
            foreach (GalsatecProcessItem process in processes)
            {
                await writer.WriteLineAsync($"  - {process}");
            }

            await writer.WriteLineAsync();

            try
            {
                Process[] allProcesses = Process.GetProcesses();
                Array.Sort(allProcesses, (process1, process2) => process1.Id.CompareTo(process2.Id));

                await writer.WriteLineAsync($"Running Processes={allProcesses.Length}");
                foreach (Process process in allProcesses)
                {
                    await writer.WriteLineAsync($"  - pid={process.Id} name={process.ProcessName}");
                }

                await writer.WriteLineAsync();
            }
            catch (Exception e)
            {
                Logger.w("Failed to generate support ProcessInfo. Reason=" + e.Message);
            }
        }
    }

    /// <summary>
    /// All state is static and shared by every caller; PidForGalsatec stays -1 until Start's
    /// background action has run.
    /// </summary>
    class ProcessFilterManager
    {
        public static bool EnabledByAppliance { get; private set; }
        public static int PidForGalsatec { get; private set; } = -1;

        static HashSet<string>? _HistoricallyDeniedProcesses { get; set; } = null;
        /// <summary>
        /// Created on first read. Invalidate and ApplyApplianceConfigurationWithDictionary replace
        /// it with a fresh set, which clears the history.
        /// </summary>
        private static HashSet<string> HistoricallyDeniedProcesses
        {
            get
            {
                if (_HistoricallyDeniedProcesses == null)
                {
                    _HistoricallyDeniedProcesses = new HashSet<string>();
                }
                return _HistoricallyDeniedProcesses;
            }
            set
            {
                _HistoricallyDeniedProcesses = value;
            }
        }

        static HashSet<string>? _HistoricallyAllowedProcesses { get; set; } = null;
        private static HashSet<string> HistoricallyAllowedProcesses
        {
            get
            {
                if (_HistoricallyAllowedProcesses == null)
                {
                    _HistoricallyAllowedProcesses = new HashSet<string>();
                }
                return _HistoricallyAllowedProcesses;
            }
            set
            {
                _HistoricallyAllowedProcesses = value;
            }
        }

        /// <summary>
        /// Set from the appliance 'mode'; Invalidate returns it to None.
        /// </summary>
        static ProcessFilterType FilterType { get; set; }

        static List<ProcessItem>? _ApplianceConfiguredProcesses { get; set; } = null;
        private static List<ProcessItem> ApplianceConfiguredProcesses
        {
            get
            {
                if (_ApplianceConfiguredProcesses == null)
                {
                    _ApplianceConfiguredProcesses = new List<ProcessItem>();
                }
                return _ApplianceConfiguredProcesses;
            }
            set
            {
                _ApplianceConfiguredProcesses = value;
            }
        }

        static List<ProcessItem> UserBlacklistedProcesses { get; set; } = new List<ProcessItem>();

        /// <summary>
        /// Built on first use from the built-in blacklist settings, then kept for the life of the
        /// process.
        /// </summary>
        static List<ProcessItem>? _BuiltInProcesses = null;
        static List<ProcessItem> BuiltInProcesses
        {
            get
            {
                if (_BuiltInProcesses == null)
                {
                    List<ProcessItem> blacklist = new List<ProcessItem>();
                    foreach (string processPath in SystemSettings.ProcessFilter.BuiltInRules.BlacklistedPaths)
                    {
                        blacklist.Add(new ProcessItem(processPath));
                    }

                    _BuiltInProcesses = blacklist;
                }
                return _BuiltInProcesses;
            }
        }

        // Spawn a thread to figure out the PID we are while Galsatec is starting up.
        public static void Start()
        {
            ThreadUtils.RunActionInBackground(() =>
            {
                // Until this runs, PidForGalsatec is -1, so Galsatec's own requests are not yet
                // exempted by pid.
                PidForGalsatec = Process.GetCurrentProcess().Id;
                Logger.i($"ProcessFilter: Starting Up.  Galsatec's PID=" + PidForGalsatec);

                // Load up any in-memory data
                Invalidate();
            });
        }

        /// <summary>
        /// Clears appliance rules, the verdict history and the single-entry verdict cache.
        /// FilterType goes back to None, so until a configuration is applied again only the user or
        /// built-in blacklist denies.
        /// </summary>
        public static void Invalidate()
        {
            Logger.i($"ProcessFilter: Invalidating process rules");

            ApplianceConfiguredProcesses = new List<ProcessItem>();
            EnabledByAppliance = false;
            HistoricallyDeniedProcesses = new HashSet<string>();
            HistoricallyAllowedProcesses = new HashSet<string>();
            FilterType = ProcessFilterType.None;

            // Clearing the one-entry verdict cache makes a pid checked under the old rules get
            // evaluated again.
            PidForLastProcessChecked = -1;
            VerdictForLastProcessChecked = false;
        }

        /// <summary>
        /// Reads 'enabled' (default false), 'mode' (0 blacklist, 1 whitelist) and 'processes'. An
        /// empty or missing configuration, or any other mode, turns the appliance filter off, and
        /// the user blacklist is then rebuilt to take over. Empty names are skipped, and invalid
        /// items are logged and dropped.
        /// </summary>
        public static void ApplyApplianceConfigurationWithDictionary(Dictionary<string, object> processFilterConfig, bool quiet)
        {
            HistoricallyDeniedProcesses = new HashSet<string>();
            HistoricallyAllowedProcesses = new HashSet<string>();

            var updatedConfiguredProcesses = new List<ProcessItem>();

            try
            {
                if (processFilterConfig == null || processFilterConfig.Count == 0)
                {
                    throw new Exception("No configuration received from appliance");
                }

                EnabledByAppliance = DictUtils.GetBoolean(processFilterConfig, "enabled", false);
                FilterType = FilterTypeForMode(DictUtils.GetLong(processFilterConfig, "mode"));
                if (FilterType == ProcessFilterType.None)
                {
                    throw new Exception("No mode configured");
                }

                foreach (string processName in DictUtils.GetList<string>(processFilterConfig, "processes"))
                {
                    if (processName.Length == 0)
                    {
                        continue;
                    }

                    ProcessItem processItem = new ProcessItem(processName);
                    if (!processItem.IsValid)
                    {
                        Logger.e("ProcessFilter: Failed to parse process for: '" + processName + "'");
                        continue;
                    }

                    updatedConfiguredProcesses.Add(processItem);
                }
            }
            catch (Exception e)
            {
                // EnabledByAppliance is forced off here, while the finally block still installs
                // the items parsed before the error as the appliance list.
                Logger.e("ProcessFilter: Invalid configuration: " + e.Message);
                EnabledByAppliance = false;
            }
            finally
            {
                // Apply any configured processes
                ApplianceConfiguredProcesses = updatedConfiguredProcesses;

                if (!quiet)
                {
                    Task.Run(() => OutputProcessFilterInfo()).GetAwaiter().GetResult();
                }
                
                // Default to using the user list of processes if appliance isn't enabled
                if (!EnabledByAppliance)
                {
                    ApplyUserConfiguration();
                }
            }
        }

        public static void ApplyUserConfiguration()
        {
            UpdateUserBlacklist();
        }

        /// <summary>
        /// Lists are never combined, so a non-empty user list replaces the built-in rules entirely.
        /// The appliance list is used with its own mode, and the other two always act as
        /// blacklists.
        /// </summary>
        public static bool ShouldDenyAccessForPid(int? processId)
        {
            if (EnabledByAppliance)
            {
                return ShouldDenyAccessForPid(processId, "Appliance", ApplianceConfiguredProcesses, FilterType);
            }
            else
            {
                // Otherwive, we apply the user list if they have any, otherwise just BuiltInRules
                if (UserBlacklistedProcesses.Count > 0)
                {
                    return ShouldDenyAccessForPid(processId, "User", UserBlacklistedProcesses, ProcessFilterType.BlackList);
                }

                return ShouldDenyAccessForPid(processId, "BuiltInRules", BuiltInProcesses, ProcessFilterType.BlackList);
            }
        }

        public static async Task WriteInfoToSupportBundleStream(StreamWriter streamWriter)
        {
            await OutputProcessFilterInfo(streamWriter, true);
        }

        #region Private methods

        /// <summary>
        /// Builds a new list holding only valid items and swaps it in with one assignment.
        /// </summary>
        private static void UpdateUserBlacklist()
        {
            List<ProcessItem> temp = new List<ProcessItem>();
            foreach (string processPath in Configuration.UserProcessBlacklist)
            {
                ProcessItem processItem = new ProcessItem(processPath);
                if (processItem.IsValid)
                {
                    temp.Add(processItem);
                }
            }

            UserBlacklistedProcesses = temp;
        }

        /// <summary>
        /// This checks the filterType argument: the user and built-in lists deny as blacklists
        /// whatever the appliance's mode.
        /// </summary>
        private static bool ShouldDenyAccessForPid(int? processId, string source, List<ProcessItem> configuredProcesses, ProcessFilterType filterType)
        {
            // Checks run in order. No filter mode, a null pid and Galsatec's own pid all allow
            // access. A repeat of the last checked pid reuses its verdict.
            if (filterType == ProcessFilterType.None)
            {
                return false;
            }

            if (processId == null)
            {
                return false;
            }

            int processIdValue = processId ?? -1;
            if (processIdValue == PidForGalsatec)
            {
                return false;
            }

            // The cache holds one pid: calls for pids 10, 10, 20, 10 make three full checks and
            // one cache hit. It isn't keyed by source or list, and only Invalidate resets it.
            if (processIdValue == PidForLastProcessChecked)
            {
                return VerdictForLastProcessChecked;
            }

            bool isDenied = IsDeniedForPid(processIdValue, source, configuredProcesses, filterType);

            // Only freshly computed verdicts are stored; the early allows above never overwrite
            // the cached pid.
            PidForLastProcessChecked = processIdValue;
            VerdictForLastProcessChecked = isDenied;

            return isDenied;
        }

        private static int PidForLastProcessChecked { get; set; } = -1;
        private static bool VerdictForLastProcessChecked { get; set; } = false;

        /// <summary>
        /// Each rule is tested against the full process path first, then the process name, stopping
        /// at the first hit; appPath records whichever text matched. When the path can't be found,
        /// no rule is tried and the result counts as no match, which a whitelist turns into a
        /// denial.
        /// </summary>
        private static bool IsDeniedForPid(int pid, string source, List<ProcessItem> processList, ProcessFilterType filterType)
        {
            string? appPath = null;

            if (processList != null)
            {
                string? path = ProcessInfoManager.PathForPid(pid);
                if (path != null)
                {
                    string? processName = ProcessInfoManager.ProcessNameForPid(pid);

                    foreach (ProcessItem processItem in processList)
                    {
                        if (processItem.Matches(path))
                        {
                            appPath = path;
                            break;
                        }
                        else if (processItem.Matches(processName))
                        {
                            appPath = processName;
                            break;
                        }
                    }
                }
            }

            bool isDenied = VerdictForMatch(appPath != null, filterType);

            AddVerdictToHistoricResults(pid, source, appPath, isDenied);

            return isDenied;
        }

        /// <summary>
        /// Any type other than BlackList acts as a whitelist; None never gets here because the
        /// caller returns first.
        /// </summary>
        private static bool VerdictForMatch(bool foundMatch, ProcessFilterType filterType)
        {
            if (filterType == ProcessFilterType.BlackList)
            {
                return foundMatch;
            }
            else
            {
                // Whitelist, flipped
                return !foundMatch;
            }
        }

        /// <summary>
        /// Only matched processes are recorded. Under a blacklist, the allowed set therefore stays
        /// empty; under a whitelist, the denied set does. A denial is logged only the first time
        /// its path or name appears since the history was last reset.
        /// </summary>
        private static void AddVerdictToHistoricResults(int pid, string source, string? appPath, bool isDenied)
        {
            if (appPath != null)
            {
                if (isDenied)
                {
                    if (!HistoricallyDeniedProcesses.Contains(appPath))
                    {
                        Logger.d1($"ProcessFilter: '{source}' denied '{appPath}' (pid:{pid})");
                        HistoricallyDeniedProcesses.Add(appPath);
                    }
                }
                else
                {
                    HistoricallyAllowedProcesses.Add(appPath);
                }
            }
        }

        private static ProcessFilterType FilterTypeForMode(long mode)
        {
            if (mode == 0)
            {
                return ProcessFilterType.BlackList;
            }
            else if (mode == 1)
            {
                return ProcessFilterType.WhiteList;
            }
            else
            {
                return ProcessFilterType.None;
            }
        }

        /// <summary>
        /// Writes nothing unless a writer is given. All three sources are listed, each with its own
        /// enabled flag and mode, even when another source is the one in use. showFilteredApps adds
        /// the recorded denied and allowed sets.
        /// </summary>
        private static async Task OutputProcessFilterInfo(StreamWriter? streamWriter = null, bool showFilteredApps = false)
        {
            if (streamWriter != null)
            {
                await OutputConfigurationForSource("Appliance", ApplianceConfiguredProcesses, EnabledByAppliance, FilterType, streamWriter);
                await OutputText(streamWriter, "");

                // The user and built-in lists are always shown as blacklists and count as enabled
                // whenever they hold items.
                await OutputConfigurationForSource("User", UserBlacklistedProcesses, UserBlacklistedProcesses.Count > 0, ProcessFilterType.BlackList, streamWriter);
                await OutputText(streamWriter, "");

                await OutputConfigurationForSource("BuiltInRules", BuiltInProcesses, BuiltInProcesses.Count > 0, ProcessFilterType.BlackList, streamWriter);
                await OutputText(streamWriter, "");

                if (showFilteredApps)
                {
                    await OutputText(streamWriter, "");
                    await OutputText(streamWriter, "Recently Denied Processes:");
                    if (HistoricallyDeniedProcesses.Count == 0)
                    {
                        await OutputText(streamWriter, "  No Processes denied");
                    }
                    foreach (var process in HistoricallyDeniedProcesses)
                    {
                        await OutputText(streamWriter, "  " + process);
                    }

                    await OutputText(streamWriter, "");
                    await OutputText(streamWriter, "Recently Allowed Processes:");
                    if (HistoricallyAllowedProcesses.Count == 0)
                    {
                        await OutputText(streamWriter, "  No Processes allowed");
                    }
                    foreach (var process in HistoricallyAllowedProcesses)
                    {
                        await OutputText(streamWriter, "  " + process);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the header, enabled flag and filter type, then a count line (or a none line),
        /// followed by each item's ToString.
        /// </summary>
        private static async Task OutputConfigurationForSource(string source, List<ProcessItem> processes, bool enabled, ProcessFilterType filterType, StreamWriter streamWriter)
        {
            await OutputText(streamWriter, source + " Configuration:");
            await OutputText(streamWriter, "  Enabled: " + enabled.ToString());
            await OutputText(streamWriter, "  FilterType: " + filterType.ToString());
            if (processes.Count == 0)
            {
                await OutputText(streamWriter, "  No Processes configured");
            }
            else
            {
                await OutputText(streamWriter, $"  Processes: ({processes.Count})");
            }

            foreach (ProcessItem process in processes)
            {
                await OutputText(streamWriter, "    - " + process.ToString());
            }
        }

        /// <summary>
        /// Without a writer, the text goes to the info log with the 'ProcessFilter: ' prefix.
        /// </summary>
        private static async Task OutputText(StreamWriter? streamWriter, string text)
        {
            if (streamWriter == null)
            {
                Logger.i("ProcessFilter: " + text);
            }
            else
            {
                await streamWriter.WriteLineAsync(text);
            }
        }

        #endregion
    }
}
