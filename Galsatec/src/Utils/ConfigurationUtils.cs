using Galsatec.Settings;

namespace Galsatec.Utils;

internal class ConfigurationUtils
{
    /// <summary>
    /// Runs at startup before settings are read. A load failure, a leftover restore file or a
    /// pending upgrade is turned into an exception so one of the two catch blocks below does the
    /// recovery.
    /// </summary>
    internal static void CheckSettings()
    {
        try
        {
            Logger.LogImmediately(LogLevel.Info, "Config[Check] Checking User Settings");
            // Opening the per-user configuration throws ConfigurationErrorsException when the user
            // config file is unreadable, which sends control to the corrupt-settings recovery
            // below.
            _ = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.PerUserRoamingAndLocal);
            Logger.LogImmediately(LogLevel.Info, "Config[Check] Checking Settings OK");

            // Did we error previously while restoring settings? If so recover from file
            if (File.Exists(SystemSettings.Restore.SettingsBackupFile))
            {
                // This exception type is only a signal for the first catch block, which resets
                // settings and restores from SettingsBackupFile, deleting it afterwards.
                throw new TypeLoadException("Restore from Backup");
            }

            Logger.LogImmediately(LogLevel.Info, $"Config[Check] Should Upgrade Settings={Properties.Settings.Default.UpgradeSettings}");
            if (Properties.Settings.Default.UpgradeSettings)
            {
                // If a settings backup is still present, restore from it instead of upgrading
                if (File.Exists(SystemSettings.Database.BackupSettings))
                {
                    // Signals the second catch block to restore from the database backup instead
                    // of calling Upgrade. That backup is kept, not deleted.
                    throw new System.Configuration.ConfigurationErrorsException("Migrate User Settings");
                }

                // Attempt to upgrade settings
                Logger.LogImmediately(LogLevel.Info, "Config[Check] Performing Settings Upgrade");
                Properties.Settings.Default.Upgrade();
                // The flag must be cleared and saved before returning, otherwise Upgrade would run
                // again on every start.
                Properties.Settings.Default.UpgradeSettings = false;
                Properties.Settings.Default.Save();
                Logger.LogImmediately(LogLevel.Info, "Config[Check] Completed Settings Upgrade");
            }
        }
        catch (TypeLoadException)
        {
            // Required for downgrade/upgrade or Clean install over previous version
            Logger.restore("Config[RESTORE] Restoring settings following an upgrade");
            // Reset comes before Restore so that any setting missing from the backup file falls
            // back to its default value.
            Properties.Settings.Default.Reset();
            Restore(SystemSettings.Restore.SettingsBackupFile, true);
        }
        catch (System.Configuration.ConfigurationErrorsException e)
        {
            // The broken config file is deleted so the Save inside Restore writes a fresh file
            // rather than failing on the same one.
            if (e.Filename is not null) File.Delete(e.Filename);

            // UpgradeSettings is still true here only when the throw on line 29 got us here;
            // otherwise the config failed to load and is treated as corrupt.
            if (e.Filename is null && Properties.Settings.Default.UpgradeSettings)
            {
                // InTune Upgrade
                Logger.LogImmediately(LogLevel.Info, "Config[Check] Restoring user settings (after InTune upgrade)");
            }
            else
            {
                // config is corrupt
                Logger.LogImmediately(LogLevel.Error, $"Config[RESTORE] Corrupt settings. Reason:\n{e}");
            }

            Properties.Settings.Default.Reset();
            Restore(SystemSettings.Database.BackupSettings, false);
        }
    }

    /// <summary>
    /// Writes every setting except "password" as name=value lines, the format Restore reads back. A
    /// failure is logged and never thrown.
    /// </summary>
    internal static void Backup()
    {
        try
        {
            // Make sure we have (or create) a database directory
            FileSystemUtils.CreateApplicationDirectory(SystemSettings.Database.Directory, SystemSettings.Database.DatabaseAttributes);

            // Make sure we have a temporary backup location
            string backupSettings = SystemSettings.Database.BackupSettings;
            // Writing to a temp file first means a failed write leaves the previous backup intact.
            string tempFile = backupSettings + ".tmp";

            // Copy the settings to the temporary file, then once complete, move
            // the backup to actual back backup location (this shouldn't really ever error)
            using (StreamWriter writer = new StreamWriter(tempFile))
            {
                foreach (System.Configuration.SettingsProperty property in Properties.Settings.Default.Properties)
                {
                    // Make sure we don't save our password in our settings backup
                    if (!property.Name.ToLower().Equals("password"))
                    {
                        // Null values are skipped, so after a restore those settings keep their
                        // default values.
                        object v = Properties.Settings.Default[property.Name];
                        if (v != null)
                        {
                            writer.WriteLine(property.Name + "=" + v.ToString());
                        }
                    }
                }
            }

            // Copying with overwrite and then deleting replaces the existing backup. Move would
            // fail if the destination already exists.
            File.Copy(tempFile, backupSettings, true);
            File.Delete(tempFile);
        }
        catch (Exception e)
        {
            Logger.LogImmediately(LogLevel.Error, "Config[Backup] Failed to backup user config: " + e.Message);
        }
    }

    /// <summary>
    /// Reads name=value lines and assigns each one to a setting of the same name, then saves. A
    /// line that fails is logged and skipped. When deleteBackup is true the file is removed even if
    /// the restore failed.
    /// </summary>
    internal static void Restore(string backupSettings, bool deleteBackup)
    {
        // This is the "recovery module"; this is hit if we have an upgrade error, or we have a corrupted settings
        // file resets our settings to default values from our backupSettings file to settings we know are ok

        try
        {
            Logger.restore("Config[Restore] Creating database directory " + SystemSettings.Database.Directory);

            string? settingName;
            using (StreamReader reader = new StreamReader(backupSettings))
            {
                while ((settingName = reader.ReadLine()) != null)
                {
                    int index = settingName.IndexOf("=");
                    // A line with no "=" or with "=" at index 0 has no name and is ignored. Only
                    // the first "=" splits the line, so values may themselves contain "=".
                    if (index > 0)
                    {
                        try
                        {
                            string sName = settingName[..index];

                            // Convert setting name to value (accounting for string format)
                            object? setValue = Properties.Settings.Default[sName];
                            object? convertedValue;
                            string value = settingName[(index + 1)..];
                            // Convert.ChangeType cannot produce a TimeSpan from a string, so
                            // TimeSpan settings are parsed separately.
                            if (setValue is TimeSpan)
                            {
                                if (TimeSpan.TryParse(value, out TimeSpan ts))
                                {
                                    convertedValue = ts;
                                }
                                else
                                {
                                    throw new InvalidCastException($"The value '{value}' is not a valid TimeSpan.");
                                }
                            }
                            else
                            {
                                // The target type comes from the current value. An unknown name
                                // throws here and is caught by the per-line handler.
                                convertedValue = Convert.ChangeType(value, setValue.GetType());
                            }

                            Properties.Settings.Default[sName] = convertedValue;
                        }
                        catch (Exception e)
                        {
                            Logger.LogImmediately(LogLevel.Warn, "Config[Restore] Failed to restore value for: " + settingName + ". Error=" + e.Message);
                        }
                    }
                }
            }

            Properties.Settings.Default.Save();
            Logger.LogImmediately(LogLevel.Info, "Config[Restore] Completed Recovering Settings");
        }
        catch (Exception e)
        {
            Logger.LogImmediately(LogLevel.Error, $"Config[Restore] Failed to restore settings from {backupSettings}. Reason:\n{e}");
        }
        finally
        {
            // Clean up our backup file
            try
            {
                if (deleteBackup) File.Delete(backupSettings);
            }
            catch (Exception backupDeleteException)
            {
                Logger.LogImmediately(LogLevel.Warn, $"Config[Restore] Failed to delete backup settings {backupSettings}. Reason:\n{backupDeleteException}");
            }
        }
    }

    /// <summary>
    /// Copies the single UseOfficeAssist flag to the per-application flags once. This method does
    /// not call Save, so the change persists only when something else saves settings.
    /// </summary>
    internal static void MigrateOfficeAssist()
    {

        if (Properties.Settings.Default.UseOfficeAssistMigrated)
        {
            return;
        }

        bool useOfficeAssist = Properties.Settings.Default.UseOfficeAssist;
        Properties.Settings.Default.UseOfficeAssistWord = useOfficeAssist;
        Properties.Settings.Default.UseOfficeAssistExcel = useOfficeAssist;
        Properties.Settings.Default.UseOfficeAssistPowerPoint = useOfficeAssist;
        Properties.Settings.Default.UseOfficeAssistMigrated = true;
    }
}
