/*
 * Expands ${NAME} tokens in command text and paths, using a fixed table of OS, folder, user and
 * environment values, and can list that table for the help text. The table is filled once when the
 * class is first used, so values such as ${CWD} reflect that moment rather than each call. Process
 * does plain string replacement over the table and, for paths, roots relative results at the
 * executable's base directory.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace CustomAction.Utils
{
    public static class Substitute
    {
        /// <summary>
        /// There are other ways of determining the installer's directory, but this was the easiest
        /// </summary>
        public static string InstallDir
        {
            // BaseDirectory is the directory the running application was loaded from.
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>
        /// Each value is read once, by the static initializer. Keys are matched exactly and
        /// case-sensitively by string.Replace, so unknown tokens such as ${FOO} or ${os} are left
        /// in the text.
        /// </summary>
        static readonly Dictionary<string, string> variables = new Dictionary<string, string>
        {
            { "${OS}",                OSVersion.VersionLabel },
            { "${BITS}",              OSVersion.BitsLabel },
            { "${SYSTEMDRIVE}",       Environment.ExpandEnvironmentVariables("%SYSTEMDRIVE%") },
            { "${WINDIR}",            OSVersion.WindowsDirectory },
            { "${SYSTEMDIR}",         OSVersion.SystemDirectory },
            { "${DRIVERDIR}",         OSVersion.DriversDirectory },
            { "${PROGRAMSDIR}",       OSVersion.ProgramsDirectory },
            { "${PROGRAMSX86DIR}",    OSVersion.ProgramsX86Directory },
            { "${PROGRAMDATA}",       Environment.ExpandEnvironmentVariables("%PROGRAMDATA%") },
            { "${PUBLIC}",            Environment.ExpandEnvironmentVariables("%PUBLIC%") },
            { "${APPDATA}",           Environment.ExpandEnvironmentVariables("%APPDATA%") },
            { "${LOCALAPPDATA}",      Environment.ExpandEnvironmentVariables("%LOCALAPPDATA%") },
            { "${COMMONPROGRAMFILES}",    OSVersion.CommonProgramFiles },
            { "${COMMONPROGRAMFILESX86}", OSVersion.CommonProgramFilesX86 },
            { "${INSTALLDIR}",        InstallDir },
            { "${CWD}",               Environment.CurrentDirectory },
            { "${MACHINENAME}",       Environment.MachineName },
            { "${DESKTOP}",           OSVersion.DesktopDirectory },
            { "${USERNAME}",          Environment.UserName },
            { "${USERDOMAINNAME}",    Environment.UserDomainName },
            { "${USERPROFILE}",       Environment.ExpandEnvironmentVariables("%USERPROFILE%") },
            { "${HOMEPATH}",          Environment.ExpandEnvironmentVariables("%HOMEPATH%") },
            { "${HOMEDRIVE}",         Environment.ExpandEnvironmentVariables("%HOMEDRIVE%") },
            { "${NL}",                Environment.NewLine },
        };

        public static string Process(string text, bool isPath, bool expand = true)
        {
            // With expand false the text is returned as is, including null, and path rooting is
            // skipped even if isPath is true.
            if (!expand)
            {
                return text;
            }

            string result = text;
            if (result != null)
            {
                foreach(var entry in variables)
                {
                    // Every occurrence of each key is replaced, e.g. ${WINDIR}\x becomes the
                    // Windows directory followed by \x.
                    result = result.Replace(entry.Key, entry.Value);
                }

                // For example, tools\a.exe becomes the install directory plus tools\a.exe, while
                // C:\a.exe is left unchanged.
                if (isPath && !Path.IsPathRooted(result))
                {
                    result = Path.Combine(InstallDir, result);
                }
            }

            return result;
        }

        public static string DumpInfo()
        {
            var sb = new StringBuilder();
            foreach(var entry in variables)
            {
                // ${NL} is described in words, because printing its value would just produce a raw
                // line break.
                if (entry.Key.Equals("${NL}"))
                {
                    sb.AppendLine(String.Format("  {0} = {1}", entry.Key, "The system newline"));
                }
                else
                {
                    sb.AppendLine(String.Format("  {0} = '{1}'", entry.Key, entry.Value));
                }
            }

            return sb.ToString();
        }
    }
}
