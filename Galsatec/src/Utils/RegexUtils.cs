/*
 * Static helpers for matching text: a native DOS-style wildcard test, whole-string digit and hex
 * checks, and a case-insensitive regex replace that rejects null text or pattern.
 */
using System.Text.RegularExpressions;

namespace Galsatec.Utils
{
    class RegexUtils
    {
        public static bool IsDosWildcardMatch(string fileName, string wildcardPattern)
        {
            return NativeMethods.IsDOSWildcardMatch(fileName, wildcardPattern, true);
        }

        /// <summary>
        /// The ^, + and $ anchors make an empty string fail. In .NET, $ also matches before a final
        /// newline, so "12\n" passes.
        /// </summary>
        public static readonly Regex NumericRegex = new Regex("^[0-9]+$");
        public static bool IsNumeric(string text)
        {
            return NumericRegex.IsMatch(text);
        }

        public static readonly Regex HexRegex = new Regex("^[0-9A-Fa-f]+$");
        public static bool IsHex(string text)
        {
            return HexRegex.IsMatch(text);
        }

        public static readonly string DosWildcardMatchAll = "*";

        public static string ReplaceAll(string? text, string pattern, string replacementText)
        {
            if (text == null)
            {
                throw new System.Exception("null text");
            }

            if (pattern == null)
            {
                throw new System.Exception("empty pattern");
            }

            // The pattern is built anew on each call with IgnoreCase, so "abc" also replaces
            // "ABC". An invalid pattern throws ArgumentException.
            var r = new Regex(pattern, RegexOptions.IgnoreCase);
            return r.Replace(text, replacementText);
        }
    }
}
