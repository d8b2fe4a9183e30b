/*
 * Writes the registry entries that define a kernel file system service and its network provider,
 * pointing them at a driver in the drivers folder and a provider library in the system folder.
 * Every write goes through WindowsRegistry.HKLM. Any exception stops the sequence, shows an error
 * box and returns -1, and the writes that already ran stay in place.
 */
using System;
using System.Windows.Forms;
using Condition;
using System.IO;

namespace Condition.Models
{
    /// <summary>
    /// Registers the Dokan2 driver service and its network provider in HKLM. It first removes older
    /// Galsatec1 and Dokan1 provider order entries so that only the new provider stays listed.
    /// </summary>
    class GalsatecDokanyRegistry : GalsatecBaseAction
    {
        public GalsatecDokanyRegistry() : base(GalsatecAction.DokanyRegistry)
        {

        }

        public override int Execute()
        {
            try
            {
                /* Windows Registration info */
                string nativeDriver = Path.Combine(OSVersion.StrDriversDirectory, "dokan2.sys");
                string nativeLibrary = Path.Combine(OSVersion.StrSystemDirectory, "dokannp2.dll");

                // The removals come before the append, so the Order list drops the old names
                // before the new one is added; HWOrder only loses entries and gets nothing
                // appended.
                WindowsRegistry.HKLM.RemoveString("SYSTEM\\CurrentControlSet\\Control\\NetworkProvider\\Order", "ProviderOrder", "Galsatec1");
                WindowsRegistry.HKLM.RemoveString("SYSTEM\\CurrentControlSet\\Control\\NetworkProvider\\HWOrder", "ProviderOrder", "Galsatec1");
                WindowsRegistry.HKLM.RemoveString("SYSTEM\\CurrentControlSet\\Control\\NetworkProvider\\HWOrder", "ProviderOrder", $"Dokan1");
                WindowsRegistry.HKLM.AppendString("SYSTEM\\CurrentControlSet\\Control\\NetworkProvider\\Order", "ProviderOrder", "Dokan2");

                // The service key must exist before its values are set.
                WindowsRegistry.HKLM.AddSubkey("SYSTEM\\CurrentControlSet\\Services", "Dokan2");
                // Standard service values: Type 2 is a file system driver, Start 1 is system
                // start, and ErrorControl 1 is normal error handling.
                WindowsRegistry.HKLM.SetValue("SYSTEM\\CurrentControlSet\\Services\\Dokan2", "Type", (int)2);
                WindowsRegistry.HKLM.SetValue("SYSTEM\\CurrentControlSet\\Services\\Dokan2", "Start", (int)1);
                WindowsRegistry.HKLM.SetValue("SYSTEM\\CurrentControlSet\\Services\\Dokan2", "ErrorControl", (int)1);
                WindowsRegistry.HKLM.SetValue("SYSTEM\\CurrentControlSet\\Services\\Dokan2", "Tag", (int)10);
                WindowsRegistry.HKLM.SetValue("SYSTEM\\CurrentControlSet\\Services\\Dokan2", "ImagePath", nativeDriver);
                WindowsRegistry.HKLM.SetValue("SYSTEM\\CurrentControlSet\\Services\\Dokan2", "DisplayName", "Dokan2");
                WindowsRegistry.HKLM.SetValue("SYSTEM\\CurrentControlSet\\Services\\Dokan2", "Group", "File System");
                WindowsRegistry.HKLM.SetValue("SYSTEM\\CurrentControlSet\\Services\\Dokan2", "Description", "Galsatec file system driver.");

                // The name Dokan2 appended to ProviderOrder matches this service key, which is how
                // the provider list finds the NetworkProvider values written below.
                WindowsRegistry.HKLM.AddSubkey("SYSTEM\\CurrentControlSet\\Services\\Dokan2", "NetworkProvider");

                WindowsRegistry.HKLM.SetValue("SYSTEM\\CurrentControlSet\\Services\\Dokan2\\NetworkProvider", "Name", "Dokan2");
                WindowsRegistry.HKLM.SetValue("SYSTEM\\CurrentControlSet\\Services\\Dokan2\\NetworkProvider", "DeviceName", "\\Device\\DokanRedirector2");
                WindowsRegistry.HKLM.SetValue("SYSTEM\\CurrentControlSet\\Services\\Dokan2\\NetworkProvider", "ProviderPath", nativeLibrary);

                return (int)Win32ErrorCode.ERROR_SUCCESS;
            }
            catch (Exception e)
            {
                Helpers.MessageBox("Error: Failed to update registry: " + e.Message, false);
                return -1;
            }
        }

        public override string ToString()
        {
            return "GalsatecDokanyRegistry{}";
        }
    }
}
