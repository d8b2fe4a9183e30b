/*
 * Holds the current login in a static cache shared by loading and saving, with username, password
 * and display name kept only in static fields and the tokens kept in CredentialsManager. LoadLogin
 * builds a login on its first call from the resolved server address, those fields, the tokens and
 * the persisted signed-in username, then returns that same instance until SaveLogin replaces it.
 * SaveLogin pushes the login's values back out to those stores before calling Configuration.Save.
 * ClearAuthenticationDetails runs load, clear and save in that order.
 */
using Galsatec.Models;
using System.Diagnostics.CodeAnalysis;
using Galsatec.Properties;
using Galsatec.Managers.Credentials;
using System.Configuration;
using System.Net.Sockets;
using System.Security.Cryptography;
using Galsatec.Logging;
using Galsatec.Managers.Startup;
using Galsatec.Utils;

namespace Galsatec.Settings;

internal class LoginConfiguration
{
    /// <summary>
    /// Null until LoadLogin or SaveLogin first runs; after that LoadLogin never rebuilds it, and
    /// only SaveLogin swaps in another instance.
    /// </summary>
    private static GalsatecLogin? cachedLogin = null;

    private static string? Username { get; set; } = null;

    private static string? Password { get; set; } = null;

    private static string? DisplayName { get; set; } = null;

    /// <summary>
    /// Available to bind to XAML views 
    /// </summary>
    public static string ServerAddress
    {
        // Precedence is a non-empty fixed registry address, then the user setting, then the
        // registry default; for example, with no fixed address and an empty setting, the default
        // server is returned.
        get
        {
            // Fixed overides everything 
            if (WindowsRegistrySettings.ServerFixedAddress?.Length > 0)
            {
                return WindowsRegistrySettings.ServerFixedAddress;
            }

            string? serverAddress = Galsatec.Properties.Settings.Default.Server;

            if (string.IsNullOrEmpty(serverAddress))
            {
                serverAddress = WindowsRegistrySettings.DefaultGalsatecServer;
            }

            return serverAddress;
        }
    }

    public static void ClearAuthenticationDetails()
    {
        // Clears the cached instance in place, then saves it, so the cache, token store and static
        // fields all end up empty together.
        GalsatecLogin login = LoadLogin();

        login.ClearAuthenticationDetails();
        Username = null;
        Password = null;
        DisplayName = null;

        SaveLogin(login);
    }

    public static void SaveLogin(GalsatecLogin login)
    {
        // A null login is ignored, leaving the cache and every stored value unchanged.
        if (login == null)
        {
            return;
        }
        else
        {
            // Update cache
            cachedLogin = login;

            // Save local properties

            // User setting
            Galsatec.Properties.Settings.Default.Server = login.ServerAddress;

            // Store in settings memory only
            CredentialsManager.AuthToken = login.AuthToken;
            CredentialsManager.RefreshToken = login.RefreshToken;
            Username = login.Username;
            DisplayName = login.DisplayName;

            // With a non-blank auth token the password field is set to an empty string; only a
            // login without a token keeps its password here.
            if (!string.IsNullOrWhiteSpace(login.AuthToken))
            {
                // user logged in but we don't store password
                Password = "";
            }
            else
            {
                // Only store password for none logged in user allows auto login
                Password = login.Password;
            }

            Configuration.Save();
        }
    }

    public static GalsatecLogin LoadLogin()
    {
        if (cachedLogin != null)
        {
            return cachedLogin;
        }

        // The object initializer runs after the constructor, so the resulting Username is the
        // persisted SignedInUsername rather than the static field passed in.
        GalsatecLogin theLogin = new GalsatecLogin(ServerAddress, Username, Password)
        {
            DisplayName = DisplayName,
            AuthToken = CredentialsManager.AuthToken,
            RefreshToken = CredentialsManager.RefreshToken,
            Username = Galsatec.Properties.Settings.Default.SignedInUsername
        };

        // cache
        cachedLogin = theLogin;

        return theLogin;
    }
}
