/*
 * Holds the updater's settings in one shared instance, Configuration.Manager. App identity,
 * appcast URL and public key live in memory. The run-once flag, skipped version, last check time,
 * auto-check switch and check interval are stored as strings under RegistryPath in the current
 * user's registry hive. The registry-backed properties read or write the registry on every access,
 * so nothing is cached. Start should run first, because it replaces the default registry path and
 * seeds defaults on first run.
 */
using System;
using EllaVia.Utilities;

namespace EllaVia
{
    class Configuration
    {

        public static Configuration Manager = new();

        public string CompanyName { get; set; }
        public string AppName { get; set; }
        public string AppVersion { get; set; }
        public string AppCastUrl { get; set; }
        public string PublicRSAKey { get; private set; }

        /// <summary>
        /// Default key until Start replaces it; every registry-backed property below reads this
        /// value on each access.
        /// </summary>
        public string RegistryPath { get; private set; } =
            "Software\\Galsatec\\Updates";

        public bool DidRunOnce
        {
            // True only when the stored value reads as true; a missing or unreadable value counts
            // as false.
            get { return WindowsRegistry.CurrentUser.ReadStringBool(RegistryPath, "DidRunOnce") == true; }
            private set { WindowsRegistry.CurrentUser.SetStringBool(RegistryPath, "DidRunOnce", value); }
        }

        public string SkipVersion
        {
            get
            {
                // "None" is the fallback when nothing is stored; the setter writes an empty string
                // in place of null.
                return WindowsRegistry.CurrentUser.ReadString(RegistryPath, "SkipVersion", "None");
            }
            set { WindowsRegistry.CurrentUser.SetString(RegistryPath, "SkipVersion", value ?? ""); }
        }

        public DateTime LastCheckTime
        {
            get
            {
                // The DateTime.MinValue default makes a never-checked install due at once, because
                // MinValue plus any interval is long past.
                return WindowsRegistry.CurrentUser.ReadStringDateTimeSecondsSince1970(RegistryPath, "LastCheckTime",
                    DateTime.MinValue);
            }
            set { WindowsRegistry.CurrentUser.SetStringDateTimeSecondsSince1970(RegistryPath, "LastCheckTime", value); }
        }

        public bool AutomaticCheckForUpdates
        {
            // Unlike DidRunOnce, anything except a stored false reads as true, so automatic checks
            // are on by default.
            get { return WindowsRegistry.CurrentUser.ReadStringBool(RegistryPath, "CheckForUpdates") != false; }
            set { WindowsRegistry.CurrentUser.SetStringBool(RegistryPath, "CheckForUpdates", value); }
        }

        public TimeSpan CheckInterval
        {
            get
            {
                return WindowsRegistry.CurrentUser.ReadStringSeconds(RegistryPath, "UpdateInterval",
                    TimeSpan.FromDays(1.0));
            }
            // Stored as total seconds, e.g. one day becomes "86400" and 90 minutes becomes "5400".
            set { WindowsRegistry.CurrentUser.SetString(RegistryPath, "UpdateInterval", $"{value.TotalSeconds}"); }
        }
        

        public void Start(string registryPath, string publicRSAKey)
        {
            // The registry path must be set before ReadWindowsRegistry, since every property it
            // touches uses it.
            RegistryPath = registryPath;
            PublicRSAKey = publicRSAKey;
            ReadWindowsRegistry();
        }

        private void ReadWindowsRegistry()
        {
            Logger.Debug("EllaVia: Reading WindowsRegistry");
            // An absent or empty DidRunOnce value marks a first run. The key is then created and
            // each setting gets its default before anything is logged.
            if (WindowsRegistry.CurrentUser.IsKeyNullOrEmpty(RegistryPath, "DidRunOnce"))
            {
                Logger.Debug("EllaVia: First time ran - adding registry keys");
                WindowsRegistry.CurrentUser.AddSubKey(RegistryPath, "", true);
                DidRunOnce = false;
                AutomaticCheckForUpdates = true;
                LastCheckTime = DateTime.MinValue;
                CheckInterval = TimeSpan.FromDays(1);
                SkipVersion = "None";
            }

            Logger.Debug($"EllaVia: AutomaticCheckForUpdates={AutomaticCheckForUpdates}");
            Logger.Debug($"EllaVia: LastCheckTime={LastCheckTime}");
            Logger.Debug($"EllaVia: CheckInterval={CheckInterval}");
            Logger.Debug($"EllaVia: SkipVersion={SkipVersion}");
            
            // Set after logging, so the next Start finds this value and keeps the user's stored
            // settings instead of resetting them.
            DidRunOnce = true;
        }
        
    }
}
