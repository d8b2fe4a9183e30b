/*
 * Registers or deregisters the Office add-ins for Word, Excel and PowerPoint. Each nested static
 * class holds a fixed description, a name and the path to its .vsto manifest in the app's Office
 * AddIns folder. Its Registration method first checks that the matching Office application is
 * installed, and if it is not, logs that and returns. Otherwise it passes the application name,
 * the enabled flag, the path, the name and the description to RegistryUtils.UpdateOfficeAddIn.
 */
using Galsatec.Logging;
using Galsatec.Utils;

namespace Galsatec.Managers.OfficeAddIns
{
    public static class AddIns
    {
        public static class Word
        {

            private const string Description = "Galsatec Word AddIn";
            private static string Path
            {
                // Because this is computed on every read, the path follows whatever location
                // DirectoryUtils.App reports at the time Registration runs.
                get => DirectoryUtils.App.LocationForItem(["Office AddIns", "GalsatecWordAddIn.vsto"]);
            }

            private static string Name { get => "GalsatecWordAddIn"; }

            public static void Registration(bool enabled)
            {
                if (!OfficeUtils.IsWordInstalled)
                {
                    Logger.i("OfficeAddIn[Register] Skipping registration/deregistration - Word is not installed");
                    return;
                }

                // One call handles both registration and deregistration, and the enabled flag
                // chooses which; the first argument names the Office application.
                RegistryUtils.UpdateOfficeAddIn("Word", enabled, Path, Name, Description);
            }
        }

        public static class Excel
        {
            private const string Description = "Galsatec Excel AddIn";
            private static string Path
            {
                get => DirectoryUtils.App.LocationForItem(["Office AddIns", "GalsatecExcelAddin.vsto"]);
            }

            private static string Name { get => "GalsatecExcelAddIn"; }

            public static void Registration(bool enabled)
            {
                if (!OfficeUtils.IsExcelInstalled)
                {
                    Logger.i("OfficeAddIn[Register] Skipping registration/deregistration - Excel is not installed");
                    return;
                }
                RegistryUtils.UpdateOfficeAddIn("Excel", enabled, Path, Name, Description);
            }
        }

        public static class PowerPoint
        {
            private const string Description = "Galsatec Powerpoint AddIn";
            private static string Path
            {
                get => DirectoryUtils.App.LocationForItem(["Office AddIns", "GalsatecPowerPointAddIn.vsto"]);
            }

            private static string Name { get => "GalsatecPowerPointAddIn"; }

            public static void Registration(bool enabled)
            {
                if (!OfficeUtils.IsPowerpointInstalled)
                {
                    Logger.i("OfficeAddIn[Register] Skipping registration/deregistration - Powerpoint is not installed");
                    return;
                }
                RegistryUtils.UpdateOfficeAddIn("PowerPoint", enabled, Path, Name, Description);
            }
        }
    }
}
