/*
 * Builds user-facing strings by replacing {{ key }} placeholders with values and appending
 * standard message lines chosen by LocaliseOptions flags. The static constructor also applies the
 * current input language to the Explorer context menu on first use of the class, and repeats that
 * whenever Windows reports a locale preference change.
 */
using Galsatec.Logging;
using Galsatec.Properties;
using WelriNia;
using Galsatec.Settings;
using Galsatec.Utils;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Galsatec.Managers.i18n
{
    internal static class LocaliseManager
    {
        static LocaliseManager()
        {
            // When the user switches input langs, re-internationalise the context menu
            // https://learn.microsoft.com/en-ie/dotnet/api/microsoft.win32.systemevents.userpreferencechanged?view=net-9.0
            InternationaliseExplorerContextMenu();
            SystemEvents.UserPreferenceChanged += (sender, e) =>
            {
                if (e.Category == UserPreferenceCategory.Locale)
                {
                    InternationaliseExplorerContextMenu();
                }
            };
        }

        /// <summary>
        /// Appends, in a fixed order, whichever lines are flagged: are-you-sure, contact-admin,
        /// reconnecting, then please-wait. Wrapping runs last, so it acts on the first sentence of
        /// the whole string.
        /// </summary>
        public static string StringWithOption(string text, LocaliseOptions localiseOptions)
        {
            if (localiseOptions.HasFlag(LocaliseOptions.AppendAreYouSure))
            {
                text += ("\n\n" + Strings.MESSAGE_ARE_YOU_SURE_CONTINUE);
            }
            if (localiseOptions.HasFlag(LocaliseOptions.AppendPleaseContactYourSystemAdministrator))
            {
                text += ("\n" + Strings.MESSAGE_CONTACT_SYS_ADMIN);
            }
            if (localiseOptions.HasFlag(LocaliseOptions.AppendReconnectingDrive))
            {
                text += ("\n" + Strings.REMOUNTING_DRIVE);
            }
            if (localiseOptions.HasFlag(LocaliseOptions.AppendPleaseWait))
            {
                text += ("\n\n" + Strings.PLEASE_WAIT + "...");
            }
            if (localiseOptions.HasFlag(LocaliseOptions.WrapAfterFirstSentence))
            {
                // Replace first instance of "word. " with "word.\n"
                Regex regex = new Regex(@"\.\s+");
                // Only the first period followed by whitespace is replaced, and all of that
                // whitespace goes: "Saved.  Restart now." becomes "Saved." and "Restart now." on
                // two lines.
                text = regex.Replace(text, ".\n", 1);
            }
            return text;
        }

        public static string LocaliseUsingKeyValue(string text, string key, string value, LocaliseOptions localiseOptions = LocaliseOptions.None)
        {
            var dictionary = new Dictionary<string, string>
            {
                { key, value },
            };
            return LocaliseUsingDictionary(text, dictionary, localiseOptions);
        }

        /// <summary>
        /// Pairs keys and values by index. When the lengths differ, nothing is replaced and no
        /// options are applied; a repeated key makes Dictionary.Add throw, which is not caught
        /// here.
        /// </summary>
        public static string LocaliseUsingKeysAndValues(string text, string[] keys, string[] values, LocaliseOptions localiseOptions = LocaliseOptions.None)
        {
            if (keys.Length == values.Length)
            {
                var dictionary = new Dictionary<string, string>
                {
                };
                for (int x = 0; x < keys.Length; x++)
                {
                    dictionary.Add(keys[x], values[x]);
                }
                return LocaliseUsingDictionary(text, dictionary, localiseOptions);
            }
            else
            {
                Logger.w("LocaliseUsingKeysAndValues: keys/values lengths differ for '" + text + "'");
            }
            return text;
        }

        public static string LocaliseUsingDictionary(string text, Dictionary<string, string> dictionary, LocaliseOptions localiseOptions = LocaliseOptions.None)
        {
            try
            {
                foreach (string key in dictionary.Keys)
                {
                    // Each key is placed into the pattern as given, so it is read as regex syntax;
                    // spaces are allowed inside and between the braces. Example: key count with
                    // value 3 turns "{{ count }} files" into "3 files".
                    text = RegexUtils.ReplaceAll(text, @"{\s*{\s*" + key + @"\s*}\s*}", dictionary[key]);
                }
                text = StringWithOption(text, localiseOptions);
            }
            catch (Exception e)
            {
                // On failure the text is returned with the replacements made so far, and the
                // options may not have been applied.
                Logger.w("LocaliseUsingDictionary: Failed for '" + text + "'. Reason=" + e.Message);
            }

            return text;
        }

        private static void InternationaliseExplorerContextMenu()
        {
            // The culture name is only logged; the call below takes no arguments.
            string localeName = InputLanguage.CurrentInputLanguage.Culture.DisplayName;
            Logger.i("LocaliseManager: Setting Explorer Menu Locale => '" + localeName + "'");
            WelriNiaComms.InternationaliseExplorerContextMenu();
        }
    }
}
