using System.IO;
using Microsoft.Win32;


namespace WelriNia.Utils;



internal class WindowsRegistry
{

    internal static class Keys
    {
        // Save some typing
        public static readonly string DefaultKey = "";
        public static readonly string AppliesToKey = "AppliesTo";
        private static readonly string CommandStoreKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\CommandStore\shell";
        
        ///
        /// Galsatec Root Context Menu Item
        ///
        
        public static class GalsatecMenu
        {
            public static readonly string RegistryKey = @"AllFileSystemObjects\shell\Galsatec";
        }
        
        ///
        /// Directory
        ///
        
        public static class Directory
        {
            public static readonly string RefreshKey = CommandStoreKey + @"\Galsatec.RefreshDirectory";
        }     
        
        ///
        /// Custom Fields
        ///
        
        public static class CustomFields
        {
            public static readonly string RegistryKey = CommandStoreKey + @"\Galsatec.CustomFields";
        }          
        
        ///
        /// Mashlets
        ///
        
        public static class Mashlets
        {
            public static readonly string RegistryKey = CommandStoreKey + @"\Galsatec.Mashlets";
        }             
        
        ///
        /// Bookmarks
        ///
        
        public static class Bookmarks
        {
            public static readonly string AddRegistryKey = CommandStoreKey + @"\Galsatec.BookmarkAdd";
            public static readonly string DeleteRegistryKey = CommandStoreKey + @"\Galsatec.BookmarkDelete";
        }

        ///
        /// Version Control
        /// 
        
        public static class VersionControl
        {
            public static readonly string CheckInRegistryKey = CommandStoreKey + @"\Galsatec.CheckIn";
            public static readonly string CheckOutRegistryKey = CommandStoreKey + @"\Galsatec.CheckOut";
            public static readonly string DetailsRegistryKey = CommandStoreKey + @"\Galsatec.Details";    
        }

        ///
        /// Office 365
        /// 
        
        public static class OpenOfficeCloudDocumentWithBrowser
        {
            public static readonly string RegistryKey = CommandStoreKey + @"\Galsatec.EditOfficeWithBrowser";    
        }      
        
        ///
        /// Office Online
        /// 
        
        public static class OpenOfficeCloudDocumentWithLocalApp
        {
            public static readonly string RegistryKey = CommandStoreKey + @"\Galsatec.EditOfficeWithLocal";    
        }     
        
        ///
        /// Duplicate
        /// 
        
        public static class Duplicate
        {
            public static readonly string ItemRegistryKey = CommandStoreKey + @"\Galsatec.Duplicate";    
            public static readonly string InRegistryKey = CommandStoreKey + @"\Galsatec.DuplicateIn";    
        }         
        
        ///
        /// Offline Files
        ///       
        
        public static class OfflineFiles
        {
            public static readonly string AddRegistryKey = CommandStoreKey + @"\Galsatec.OfflineAdd";    
            public static readonly string RemoveRegistryKey = CommandStoreKey + @"\Galsatec.OfflineRemove";   
            
            public static readonly string UpdateRegistryKey = CommandStoreKey + @"\Galsatec.OfflineUpdate";   
            public static readonly string UpdateAllRegistryKey = CommandStoreKey + @"\Galsatec.OfflineUpdateAll";   
        }

        ///
        /// Galsatec Entry
        /// 
        
        public static class SoftwareGalsatec
        {
            public static readonly string RegistryKey = @"Software\Galsatec";        
        }
    }

   
    // *************************************************************************
    //  AQS
    //

    internal static void UpdateOfficeOnlineAQS(string advancedQuerySyntax)
    {
        HKLMSetValue(Keys.OpenOfficeCloudDocumentWithBrowser.RegistryKey, Keys.AppliesToKey, advancedQuerySyntax);       
    }
    
    internal static void UpdateOffice365AQS(string advancedQuerySyntax)
    {
        HKLMSetValue(Keys.OpenOfficeCloudDocumentWithLocalApp.RegistryKey, Keys.AppliesToKey, advancedQuerySyntax);       
    }
    
    internal static void UpdateVersionControlAQS(string advancedQuerySyntax)
    {
        HKLMSetValue(Keys.VersionControl.CheckInRegistryKey, Keys.AppliesToKey, advancedQuerySyntax); 
        HKLMSetValue(Keys.VersionControl.CheckOutRegistryKey, Keys.AppliesToKey, advancedQuerySyntax); 
        HKLMSetValue(Keys.VersionControl.DetailsRegistryKey, Keys.AppliesToKey, advancedQuerySyntax); 
    }
    
    internal static void UpdateBookmarksAQS(string advancedQuerySyntax)
    {
        HKLMSetValue(Keys.Bookmarks.AddRegistryKey, Keys.AppliesToKey, advancedQuerySyntax); 
        HKLMSetValue(Keys.Bookmarks.DeleteRegistryKey, Keys.AppliesToKey, advancedQuerySyntax); 
    }    
    
    internal static void UpdateDuplicateItemAQS(string advancedQuerySyntax)
    {
        HKLMSetValue(Keys.Duplicate.ItemRegistryKey, Keys.AppliesToKey, advancedQuerySyntax); 
    }   
    
    internal static void UpdateDuplicateInAQS(string advancedQuerySyntax)
    {
        HKLMSetValue(Keys.Duplicate.InRegistryKey, Keys.AppliesToKey, advancedQuerySyntax); 
    }      
    
    internal static void UpdateRefreshDirectoryAQS(string advancedQuerySyntax)
    {
        HKLMSetValue(Keys.Directory.RefreshKey, Keys.AppliesToKey, advancedQuerySyntax); 
    }  
    
    internal static void UpdateCustomFieldsAQS(string advancedQuerySyntax)
    {
        HKLMSetValue(Keys.CustomFields.RegistryKey, Keys.AppliesToKey, advancedQuerySyntax); 
    }       
    
    internal static void UpdateOfflineAddAQS(string advancedQuerySyntax)
    {
        HKLMSetValue(Keys.OfflineFiles.AddRegistryKey, Keys.AppliesToKey, advancedQuerySyntax); 
    }  
    
    internal static void UpdateOfflineRemoveAQS(string advancedQuerySyntax)
    {
        HKLMSetValue(Keys.OfflineFiles.RemoveRegistryKey, Keys.AppliesToKey, advancedQuerySyntax); 
    }         
    
    internal static void UpdateOfflineUpdateAQS(string advancedQuerySyntax)
    {
        HKLMSetValue(Keys.OfflineFiles.UpdateRegistryKey, Keys.AppliesToKey, advancedQuerySyntax); 
    }  
    
    internal static void UpdateOfflineUpdateAllAQS(string advancedQuerySyntax)      
    {
        HKLMSetValue(Keys.OfflineFiles.UpdateAllRegistryKey, Keys.AppliesToKey, advancedQuerySyntax); 
    } 
    
    internal static void UpdateMashletsAQS(string advancedQuerySyntax)      
    {
        HKLMSetValue(Keys.Mashlets.RegistryKey, Keys.AppliesToKey, advancedQuerySyntax); 
    }     
    
    internal static void UpdateGalsatecMenuText(string text)
    {
        HKRootSetValue(Keys.GalsatecMenu.RegistryKey, "MUIVerb", text);       
    }    
    
    internal static void UpdateOpenOfficeCloudDocumentWithBrowserMenuText(string text)
    {
        HKLMSetValue(Keys.OpenOfficeCloudDocumentWithBrowser.RegistryKey, Keys.DefaultKey, text);       
    }    
    
    internal static void UpdateOpenOfficeCloudDocumentWithLocalAppMenuText(string text)
    {
        HKLMSetValue(Keys.OpenOfficeCloudDocumentWithLocalApp.RegistryKey, Keys.DefaultKey, text);       
    }   
    
    internal static void UpdateBookmarkAddMenuText(string text)
    {
        HKLMSetValue(Keys.Bookmarks.AddRegistryKey, Keys.DefaultKey, text);       
    }     
    
    internal static void UpdateDuplicateInMenuText(string text)
    {
        HKLMSetValue(Keys.Duplicate.InRegistryKey, Keys.DefaultKey, text);       
    }    
    
    internal static void UpdateDuplicateItemMenuText(string text)
    {
        HKLMSetValue(Keys.Duplicate.ItemRegistryKey, Keys.DefaultKey, text);       
    }
    
    internal static void UpdateBookmarkDeleteMenuText(string text)
    {
        HKLMSetValue(Keys.Bookmarks.DeleteRegistryKey, Keys.DefaultKey, text);       
    }    
    
    
    internal static void UpdateCheckOutDetailsMenuText(string text)
    {
        HKLMSetValue(Keys.VersionControl.DetailsRegistryKey, Keys.DefaultKey, text);       
    }    
    
    internal static void UpdateCheckOutMenuText(string text)
    {
        HKLMSetValue(Keys.VersionControl.CheckOutRegistryKey, Keys.DefaultKey, text);       
    }      
    
    internal static void UpdateCheckInMenuText(string text)
    {
        HKLMSetValue(Keys.VersionControl.CheckInRegistryKey, Keys.DefaultKey, text);       
    }          
    
    internal static void UpdateOfflineAddText(string text)
    {
        HKLMSetValue(Keys.OfflineFiles.AddRegistryKey, Keys.DefaultKey, text);       
    }        
    
    internal static void UpdateOfflineRemoveText(string text)
    {
        HKLMSetValue(Keys.OfflineFiles.RemoveRegistryKey, Keys.DefaultKey, text);       
    }  
    
    internal static void UpdateOfflineUpdateText(string text)
    {
        HKLMSetValue(Keys.OfflineFiles.UpdateRegistryKey, Keys.DefaultKey, text);       
    }      
    
    internal static void UpdateOfflineUpdateAllText(string text)
    {
        HKLMSetValue(Keys.OfflineFiles.UpdateAllRegistryKey, Keys.DefaultKey, text);       
    }  
    
    internal static void UpdateRefreshDirectoryText(string text)
    {
        HKLMSetValue(Keys.Directory.RefreshKey, Keys.DefaultKey, text);       
    }  
    
    internal static void UpdateCustomFieldsMenuText(string text)
    {
        HKLMSetValue(Keys.CustomFields.RegistryKey, Keys.DefaultKey, text);       
    }      
    
    internal static void UpdateMashletsText(string text)
    {
        HKLMSetValue(Keys.Mashlets.RegistryKey, Keys.DefaultKey, text);       
    }             
    
    internal static void UpdateGalsatecMenuAQS(string advancedQuerySyntax)
    {
        HKRootSetValue(Keys.GalsatecMenu.RegistryKey, Keys.AppliesToKey, advancedQuerySyntax);       
    }    
    
    internal static void UpdateGalsatecDrive(string driveLetter)
    {
        HKLMSetValue(Keys.SoftwareGalsatec.RegistryKey, "Drive", driveLetter);       
    }


    //
    // Galsatec
    //
    
    internal static string? ReadDeviceID()
    {
        try
        {
            return HKLMReadStringValue(Keys.SoftwareGalsatec.RegistryKey, "DeviceID");
        }
        catch (Exception)
        {
            return null;
        }
    }
    
    internal static bool SaveDeviceID(string deviceID)
    {
        return HKLMSetValue(Keys.SoftwareGalsatec.RegistryKey, "DeviceID", deviceID);
    }
    
    //
    // Registry code
    //

    public static bool HKLMSetValue(string keyName, string valueKeyName, string value, bool allowEmptyValue = false)
    {
        try
        {
            if (!allowEmptyValue && String.IsNullOrWhiteSpace(value))
                throw new Exception("Empty value");

            using RegistryKey? key = Registry.LocalMachine.CreateSubKey(keyName);
            if (key == null)
                throw new Exception($"Failed to open key: '{keyName}'");

            key.SetValue(valueKeyName, value);
            return true;
        }
        catch (Exception e)
        {
            valueKeyName = String.IsNullOrWhiteSpace(valueKeyName) ? "(Default)" : valueKeyName;
            Logger.Error("WinReg", $"Failed to set 'HKLM: {keyName}\\{valueKeyName}='{value}'. Reason={e.Message}");
            return false;
        }
    }

    public static bool HKRootSetValue(string keyName, string valueKeyName, string value, bool allowEmptyValue = false)
    {
        try
        {
            if (!allowEmptyValue && String.IsNullOrWhiteSpace(value))
                throw new Exception("Empty value");

            using RegistryKey? key = Registry.ClassesRoot.CreateSubKey(keyName);
            if (key == null)
                throw new Exception($"Failed to open key: '{keyName}'");

            key.SetValue(valueKeyName, value);
            return true;
        }
        catch (Exception e)
        {
            valueKeyName = String.IsNullOrWhiteSpace(valueKeyName) ? "(Default)" : valueKeyName;
            Logger.Error("WinReg", $"Failed to set 'HKRoot: {keyName}\\{valueKeyName}='{value}'. Reason={e.Message}");
            return false;
        }
    }

    public static string? HKLMReadStringValue(string keyName, string valueKeyName)
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(keyName);
            if (key == null)
                throw new Exception($"Failed to open key: '{keyName}'");

            return key.GetValue(valueKeyName) as string;
        }
        catch (Exception e)
        {
            throw new Exception($@"Failed to read key 'HKLM: {keyName}\{valueKeyName}'.  Error: {e.Message}", e);
        }
    }
}
