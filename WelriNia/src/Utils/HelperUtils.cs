using System.Management;

namespace WelriNia.Utils;

internal class HelperUtils
{
    //
    // Device queries
    //
    
    private static bool? LastIsBitLockerEnabled;

    public static bool IsBitLockerEnabled()
    {
        bool bitLockerEnabled = true;
        bool isBitLockerEnabled = false;
        
        try
        {
            using (var searcher = new ManagementObjectSearcher("root\\cimv2\\Security\\MicrosoftVolumeEncryption", "SELECT * FROM Win32_EncryptableVolume"))
            {
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    using (queryObj)
                    {
                        var protectionStatus = queryObj["ProtectionStatus"]?.ToString();
                        if (protectionStatus == "1")
                        {
                            // Drive is encrypted
                            isBitLockerEnabled |= bitLockerEnabled;
                        }
                    }
                }

                // Log the result if the response changes
                if (!LastIsBitLockerEnabled.HasValue || LastIsBitLockerEnabled != isBitLockerEnabled)
                {
                    Logger.Info("Comms", $"BitLocker enabled = {isBitLockerEnabled}");

                    LastIsBitLockerEnabled = isBitLockerEnabled;
                }
            }
        }
        catch (Exception e)
        {
            Logger.Warn("Helper", $"Failed to get BitLocker status. Reason:\n{e}");
        }
        
        return isBitLockerEnabled;
    }
}
