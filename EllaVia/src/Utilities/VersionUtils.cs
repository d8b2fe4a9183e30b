namespace EllaVia.Utilities
{
    /// <summary>
    /// Version comparisons that return false for null, unparsable or mismatching input instead of
    /// throwing.
    /// </summary>
    class VersionUtils
    {
        /** <summary>Compare two C# version numbers and return whether they are same.</summary> */
        public static bool IsMatch(string version1, string version2)
        {
            try
            {
                if (version1 == null || version2 == null)
                {
                    return false;
                }

                // System.Version needs two to four numeric parts, so "1" or "1.0-beta" throws and
                // the method returns false.
                Version v1 = new Version(version1);
                Version v2 = new Version(version2);
                // Missing parts count as lower than zero, so "1.0" and "1.0.0" do not match.
                return v1.CompareTo(v2) == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /** <summary>Compare two C# version numbers and return whether the first one is later.</summary> */
        public static bool IsFirstLaterThanSecond(string version1, string version2)
        {
            try
            {
                if (version1 == null || version2 == null)
                {
                    return false;
                }

                // Parsing failure returns false, which callers cannot tell apart from "not later".
                Version v1 = new Version(version1);
                Version v2 = new Version(version2);
                return v1.CompareTo(v2) > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
