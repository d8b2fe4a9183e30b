/*
 * Resolves each security requirement by layering sources: a policy value from the signed-in user
 * profile when its IsOverridden flag is true and the value is non-null, otherwise a registry
 * setting, and for the two threat checks, a user-selected configuration value when the registry
 * leaves them unconfigured. The antivirus, BitLocker and threat-check properties consult the
 * profile only while LoginManager reports logged in or logging in. The grace periods consult any
 * profile present, whatever the login state. The IsUserCanChange properties follow the same
 * precedence to decide whether the matching choice may be edited.
 */
using Galsatec.Managers.Startup;
using Microsoft.Win32;
using System;

namespace Galsatec.Settings;
internal class SecurityConfiguration
{
    /// <summary>
    /// No login-state gate: an existing profile is enough. For example, an override flag of true
    /// with a null period falls through to the registry value.
    /// </summary>
    public static TimeSpan AVGracePeriod
    {
        get
        {
            if (LoginManager.UserProfile?.Security?.AVGracePeriodIsOverridden == true)
            {
                // A null policy value leaves the override flag without effect, and the registry
                // value is used instead.
                TimeSpan? policyDays = LoginManager.UserProfile?.Security?.AVGracePeriod ?? null;

                if (policyDays != null)
                {
                    return (TimeSpan)policyDays;
                }
            }
            return WindowsRegistrySettings.AVGracePeriod;            
        }
    }

    public static TimeSpan AVUpdateGracePeriod
    {
        get
        {
            if (LoginManager.UserProfile?.Security?.AVUpdateGracePeriodIsOverridden == true)
            {
                TimeSpan? policyDays = LoginManager.UserProfile?.Security?.AVUpdateGracePeriod ?? null;

                if (policyDays != null)
                {
                    return (TimeSpan)policyDays;
                }
            }

            return WindowsRegistrySettings.AVUpdateGracePeriod;
        }
    }

    public static bool IsRequireAntivirus
    {
        get
        {
            // The server OS check comes before any policy, so a profile requiring antivirus is
            // ignored on server editions.
            if (Configuration.IsWindowsServerOS == true)
            {
                return false;
            }

            // Outside logging in or being logged in, a profile still held in memory is not
            // consulted, and the registry decides.
            if (LoginManager.LoggedIn == true || LoginManager.IsLoggingIn == true)
            {
                if (LoginManager.UserProfile?.Security?.AntivirusRequiredIsOverridden == true)
                {
                    bool? antivirusRequired = LoginManager.UserProfile?.Security?.AntivirusRequired ?? null;

                    if (antivirusRequired != null)
                    {
                        return (bool)antivirusRequired;
                    }
                }
            }

            return WindowsRegistrySettings.IsAntivirusRequired;
        }
    }

    /// <summary>
    /// Unlike antivirus, there is no server OS exemption here.
    /// </summary>
    public static bool IsRequireBitlocker
    {
        get
        {
            if (LoginManager.LoggedIn == true || LoginManager.IsLoggingIn == true)
            {
                if (LoginManager.UserProfile?.Security?.BitlockerRequiredIsOverridden == true)
                {
                    bool? bitLockerRequired = LoginManager.UserProfile?.Security?.BitlockerRequired ?? null;

                    if (bitLockerRequired != null)
                    {
                        return (bool)bitLockerRequired;
                    }
                }
            }

            return WindowsRegistrySettings.IsBitlockerRequired;
        }
    }

    /// <summary>
    /// Editable only when neither a profile override (while logging in or logged in) nor a registry
    /// setting fixes the value; for example, logged out with the registry configured, this gives
    /// false.
    /// </summary>
    public static bool IsUserCanChangeRequireDetectRenameThreats
    {
        get
        {
            if (LoginManager.LoggedIn == true || LoginManager.IsLoggingIn == true)
            {
                // The override flag alone locks the choice; whether a rename-check value is
                // present is not examined here.
                if (LoginManager.UserProfile?.Security?.RenameChecksIsOverridden == true)
                {
                    return false;
                }
            }

            return !WindowsRegistrySettings.IsDetectRenameThreatsConfigured;
        }
    }

    public static bool IsRequireDetectRenameThreat
    {
        get
        {
            if (LoginManager.LoggedIn == true || LoginManager.IsLoggingIn == true)
            {
                if (LoginManager.UserProfile?.Security?.RenameChecksIsOverridden == true)
                {
                    bool? renameChecksRequired = LoginManager.UserProfile?.Security?.RenameChecksRequired ?? null;

                    if (renameChecksRequired != null)
                    {
                        return (bool)renameChecksRequired;
                    }
                }
            }

            // The registry value wins over the user's stored choice only once the registry marks
            // it as configured.
            if (WindowsRegistrySettings.IsDetectRenameThreatsConfigured)
            {
                return WindowsRegistrySettings.IsDetectRenameThreats;
            }

            return Configuration.UserSelectedDetectRenameThreats;
        }
    }

    /// <summary>
    /// Same rule as the rename case, keyed on the extension-check override flag and registry
    /// setting.
    /// </summary>
    public static bool IsUserCanChangeRequireDetectExtensionThreats
    {
        get
        {
            if (LoginManager.LoggedIn == true || LoginManager.IsLoggingIn == true)
            {
                if (LoginManager.UserProfile?.Security?.ExtensionChecksIsOverridden == true)
                {
                    return false;
                }
            }

            return !WindowsRegistrySettings.IsDetectExtensionThreatsConfigured;
        }
    }

    /// <summary>
    /// Same three-level precedence as the rename check: profile override, then configured registry
    /// value, then the user's stored choice.
    /// </summary>
    public static bool IsRequireDetectExtensionsThreat
    {
        get
        {
            if (LoginManager.LoggedIn == true || LoginManager.IsLoggingIn == true)
            {
                if (LoginManager.UserProfile?.Security?.ExtensionChecksIsOverridden == true)
                {
                    bool? extensionChecksRequired = LoginManager.UserProfile?.Security?.ExtensionChecksRequired ?? null;

                    if (extensionChecksRequired != null)
                    {
                        return (bool)extensionChecksRequired;
                    }
                }
            }

            if (WindowsRegistrySettings.IsDetectExtensionThreatsConfigured)
            {
                return WindowsRegistrySettings.IsDetectExtensionThreats;
            }

            return Configuration.UserSelectedDetectExtensionThreats;
        }
    }
}
