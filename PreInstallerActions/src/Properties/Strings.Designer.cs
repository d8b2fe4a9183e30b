using System.Globalization;
using System.Resources;

namespace PreInstallerActions.Properties
{
    /// <summary>
    /// Reads the texts of Strings.resx.
    /// </summary>
    internal class Strings
    {
        private static ResourceManager resourceManager;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceManager == null)
                {
                    resourceManager = new ResourceManager("PreInstallerActions.Properties.Strings", typeof(Strings).Assembly);
                }
                return resourceManager;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static string INSTALLER_CLOSE_GALSATEC
        {
            get { return ResourceManager.GetString("INSTALLER_CLOSE_GALSATEC", Culture); }
        }
    }
}
