/*
 * Stores a UI level number in a file and reads it back, so the chosen level persists between runs.
 * Execute parses the text and overwrites the file. GetCurrentGlobalUILevel takes the first line
 * that parses as an integer, and falls back to FullDialog when the file is missing or unreadable,
 * or when the value is not a defined mode. IsSilentInstall builds on that read.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Condition;

namespace Condition.Models
{
    class GalsatecUILevelAction : GalsatecBaseAction
    {
        /// <summary>
        /// A relative name, so the file lives in the process's current working directory; readers
        /// and writers must run from the same directory.
        /// </summary>
        public static readonly string UILevelFilename = "uilevel";
        public static readonly UILevelMode DefaultUILevel = UILevelMode.FullDialog;

        public string UILevel { get; }

        public GalsatecUILevelAction(string uiLevel) : base(GalsatecAction.UILevel)
        {
            UILevel = uiLevel;
        }

        public override int Execute()
        {
            try
            {
                // Parsed before the file is opened, so non-numeric input leaves the existing file
                // untouched and returns -1.
                var newUILevel = int.Parse(UILevel);
                using (StreamWriter sw = new StreamWriter(UILevelFilename, false))
                {
                    sw.WriteLine(newUILevel);
                }

                return (int) Win32ErrorCode.ERROR_SUCCESS;
            }
            catch (Exception e)
            {
                Logger.e("Failed to set uilevel. Error=" + e.Message);
                return -1;
            }
        }


        public override string ToString()
        {
            return string.Format("GalsatecSetUILevelAction{{\r\n" +
                                 "  UILevel={0}\r\n" +
                                 "}}", UILevel);
        }

        public static UILevelMode GetCurrentGlobalUILevel()
        {
            try
            {
                string sLine = "";
                // If no line parses, this stays 0, which then goes through the same defined-mode
                // check.
                int uiLevelValue = 0;

                using (StreamReader sr = new StreamReader(UILevelFilename))
                {
                    while ((sLine = sr.ReadLine()) != null)
                    {
                        if (int.TryParse(sLine, out uiLevelValue))
                        {
                            break;
                        }
                    }
                }

                var uiLevel = (UILevelMode)uiLevelValue;
                if (!Enum.IsDefined(typeof(UILevelMode), uiLevel))
                {
                    throw new Exception("Invalid UILevel: '" + sLine + "'");
                }
                else
                {
                    return uiLevel;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to read UILevel: " + e.Message + ". Continuing with the default UILevel.");
                return DefaultUILevel;
            }
        }

        public static bool IsSilentInstall()
        {
            var uiLevel = GetCurrentGlobalUILevel();
            return uiLevel == UILevelMode.Silent || uiLevel == UILevelMode.SilentWithProgress;
        }


    }
}
