/*
 * Keeps the authentication and refresh tokens in memory and mirrors them to the Windows Credential
 * Manager. On first use of the class it migrates older storage and then reads the tokens back. The
 * static constructor runs the migrations before Load, so tokens moved out of application settings
 * are stored before they are read. Assigning either property writes both credentials at once
 * through Save. Each migration step is gated by the CredentialsVersion setting and runs only while
 * the stored version matches it.
 */
using Galsatec.Logging;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.Utils;
using Meziantou.Framework.Win32;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Galsatec.Managers.Credentials
{
    internal static class CredentialsManager
    {
        /// <summary>
        /// Load and the migration assign these backing fields directly, so those paths do not
        /// trigger Save through the property setters.
        /// </summary>
        private static string _AuthToken;
        private static string _RefreshToken;

        public static string AuthToken
        {
            get
            {
                return _AuthToken;
            }
            set
            {
                _AuthToken = value;
                // Both tokens are written on every assignment, so setting the two properties one
                // after the other performs two full saves.
                Save();
            }
        }

        public static string RefreshToken
        {
            get
            {
                return _RefreshToken;
            }
            set
            {
                _RefreshToken = value;
                Save();
            }
        }

        static CredentialsManager()
        {
            // Order matters here: MigrateToVersion1 writes the tokens held in settings to the
            // credential store, and Load then reads them back from there.
            Migrate();
            Load();
        }

        private static bool Load()
        {
            try
            {
                // A missing credential yields null, which becomes an empty string, so neither
                // token is null right after a successful load.
                _AuthToken = CredentialManager.ReadCredential("Galsatec.AuthToken")?.Password ?? "";
                _RefreshToken = CredentialManager.ReadCredential("Galsatec.RefreshToken")?.Password ?? "";

                return true;

            }
            catch (Exception ex)
            {
                Logger.e("Credentials[Load]: Failed to load settings. Reason: " + ex.Message);
            }

            return false;
        }

        private static bool Save()
        {
            try
            {
                // A null token is stored as an empty secret; if the first write throws, the second
                // is not attempted and false is returned.
                CredentialManager.WriteCredential(
                    applicationName: "Galsatec.AuthToken", // name of the credentials
                    userName: "token",
                    secret: AuthToken ?? "", // secret password or token
                    comment: "Galsatec Authentication Token",
                    persistence: CredentialPersistence.LocalMachine // don't transfer credential to other machines
                );

                CredentialManager.WriteCredential(
                    applicationName: "Galsatec.RefreshToken", // name of the credentials
                    userName: "token",
                    secret: RefreshToken ?? "", // secret password or token
                    comment: "Galsatec RefreshToken Token",
                    persistence: CredentialPersistence.LocalMachine // don't transfer credential to other machines
                );

                return true;
            }
            catch (Exception ex)
            {
                Logger.e("Credentials[Save]: Failed to save settings. Reason: " + ex.Message);
            }

            return false;
        }


        private static void Migrate()
        {
            Logger.i($"Credentials[Start]: Version = {Properties.Settings.Default.CredentialsVersion}");

            // Both steps run in sequence: a successful version 1 step sets the version to 1, which
            // lets the version 2 step run in the same call.
            MigrateToVersion1();
            MigrateToVersion2();
        }

        private static void MigrateToVersion1()
        {
            if (Properties.Settings.Default.CredentialsVersion == 0)
            {
                Logger.i("Credentials[Migratev1]: Migrating to version 1");

                _AuthToken = Properties.Settings.Default.AuthToken;
                _RefreshToken = Properties.Settings.Default.RefreshToken;

                // If the credential write fails, CredentialsVersion stays 0 and the old settings
                // values are kept, so the step is attempted again the next time the class is
                // initialized.
                if (Save())
                {
                    Properties.Settings.Default.CredentialsVersion = 1;
                    // The plaintext tokens in settings are overwritten with a marker before
                    // Configuration.Save persists them.
                    Properties.Settings.Default.AuthToken = "Migrated to CredentialsManager";
                    Properties.Settings.Default.RefreshToken = "Migrated to CredentialsManager";

                    Configuration.Save();

                    Logger.i("Credentials[Migratev1]: Successfully migrated to version 1");
                }
            }
        }

        private static void MigrateToVersion2()
        {
            if (Properties.Settings.Default.CredentialsVersion == 1)
            {
                Logger.i("Credentials[Migratev2]: Migrating to version 2");

                // Failures inside the cleanup are logged and swallowed, so the version below is
                // raised to 2 however many files were actually cleaned.
                CredentialsHelper.RemoveTokensFromUserConfigFiles();

                Properties.Settings.Default.CredentialsVersion = 2;

                Logger.i("Credentials[Migratev2]: Successfully migrated to version 2");
            }
        }

        public static async Task WriteInfoToSupportBundleStream(StreamWriter streamWriter)
        {
            // The token is read once so the summary line and the details below describe the same
            // value.
            var authToken = AuthToken;

            await streamWriter.WriteLineAsync("Summary:");
            await streamWriter.WriteLineAsync($"  • Version: {Properties.Settings.Default.CredentialsVersion}");
            await streamWriter.WriteLineAsync("  • AuthToken: " + StringUtils.SensitiveString(authToken, false, true));
            await streamWriter.WriteLineAsync("  • RefreshToken: " + StringUtils.SensitiveString(RefreshToken, false, true));
            await streamWriter.WriteLineAsync();

            // The details section is written only when an auth token exists; a missing or empty
            // token ends the output after the summary.
            if (!string.IsNullOrEmpty(authToken))
            {
                await streamWriter.WriteLineAsync($"Details:");

                var details = CryptUtils.DetailsForAuthToken(authToken);
                foreach (var detail in details)
                {
                    await streamWriter.WriteLineAsync($"  • {detail}");
                }
            }
        }
    }
}
