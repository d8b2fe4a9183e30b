/*
 * Parses login-response JSON into two views of two-factor state. Galsatec2FAChallenge accepts only
 * a body whose "code" is TWOFACTOR_REQUIRED and reads its options from "extra".
 * Galsatec2FARequired reads a secret, a payload and an optional backup code, from "extra" when the
 * code is TWOFACTOR_SETUP_REQUIRED and from the top level otherwise. Both classes parse once in
 * their constructor and log malformed input instead of throwing, so callers must check IsValid.
 */
using System.Text.RegularExpressions;
using Galsatec.Logging;
using Galsatec.Utils;

namespace Galsatec.Net;

public class Galsatec2FAChallenge
{
    public bool AllowTrustedDevices { get; protected set; }
    public bool AllowBackupCode { get; protected set; }
    public string Provider { get; protected set; }
    public bool TrustByDefault { get; protected set; }

    public bool IsValid { get; protected set; }

    public Galsatec2FAChallenge(string JSON)
    {
        parseJSON(JSON);
    }

    protected void parseJSON(string JSON)
    {
        try
        {

            var dict = JSONUtils.DictionaryForJSON(JSON);
            if (dict is null)
            {
                IsValid = false;
                return;
            }

            // Any other code, or a missing one, marks the challenge invalid and leaves every
            // option at its default of false or null.
            var code = DictUtils.GetString(dict, "code");
            if (code is null || code != "TWOFACTOR_REQUIRED")
            {
                IsValid = false;
                return;
            }

            // IsValid is set before the options are read, so if reading "extra" throws, the catch
            // below logs it and the object stays valid with whatever options were already
            // assigned.
            IsValid = true;

            var extra = DictUtils.GetDictionary(dict, "extra");
            if (extra is not null)
            {
                AllowTrustedDevices = DictUtils.GetBoolean(extra, "allow_trusted_devices", false);
                AllowBackupCode = DictUtils.GetBoolean(extra, "allow_backup_codes", false);
                // A missing "trust_default" key defaults to true, but a missing "extra" object
                // sets TrustByDefault to false in the else branch below.
                TrustByDefault = DictUtils.GetBoolean(extra, "trust_default", true);
                Provider = DictUtils.GetString(extra, "provider");
            }
            else
            {
                AllowTrustedDevices = false;
                AllowBackupCode = false;
                TrustByDefault = false;
                Provider = null;
            }
        }
        catch (Exception ex)
        {
            Logger.e($"Galsatec2FAChallenge: Failed to parse 2FA Challenge Response: {ex.Message}");
            return;
        }
    }

    public override string ToString()
    {
        return (
             $"Galsatec2FAChallenge" +
             $"{{" +
             $"allowTrustedDevices={AllowTrustedDevices}" +
             $", allowBackupCode={AllowBackupCode}" +
             $", isValid={IsValid}" +
             $"}}");
    }
}

public class Galsatec2FARequired
{
    private string backupCode;
    public bool AllowTrustedDevices { get; protected set; }
    public bool AllowBackupCode { get; protected set; }
    public bool IsValid { get; protected set; }
    public string SecretCode { get; protected set; }
    public string Payload { get; protected set; }
    public string Provider { get; protected set; }
    public bool TrustByDefault { get; protected set; }

    public Galsatec2FARequired(string JSON)
    {
        parseJSON(JSON);

        // This result replaces the IsValid that parseJSON stored. A response that allows backup
        // codes but has no "backup" value is invalid. Otherwise only non-null secret and payload
        // are required, rather than the non-whitespace test that parseJSON applies.
        if (AllowBackupCode && backupCode == null)
        {
            IsValid = false;
        }
        else
        {
            IsValid = SecretCode is not null && Payload is not null;
        }
    }

    protected void parseJSON(string JSON)
    {
        try
        {
            var dict = JSONUtils.DictionaryForJSON(JSON);
            if (dict is null)
            {
                IsValid = false;
                return;
            }

            var body = DictUtils.GetString(dict, "code");
            Dictionary<string, object> extra;
            // Setup responses nest the fields under "extra". Any other code, or none, is read from
            // the top level, so a flat body with "secret" and "payload" also parses.
            if (string.Equals(body, "TWOFACTOR_SETUP_REQUIRED"))
            {
                extra = DictUtils.GetDictionary(dict, "extra");
            }
            else
            {
                extra = dict;
            }

            if (extra is not null)
            {
                SecretCode = DictUtils.GetString(extra, "secret");
                backupCode = DictUtils.GetString(extra, "backup");
                Payload = DictUtils.GetString(extra, "payload");
                Provider = DictUtils.GetString(extra, "provider");
                AllowTrustedDevices = DictUtils.GetBoolean(extra, "allow_trusted_devices", false);
                AllowBackupCode = DictUtils.GetBoolean(extra, "allow_backup_codes", false);
                TrustByDefault = DictUtils.GetBoolean(extra, "trust_default", true);
            }

            IsValid = !string.IsNullOrWhiteSpace(SecretCode) && !string.IsNullOrWhiteSpace(Payload);
        }
        catch (Exception ex)
        {
            Logger.e($"Galsatec2FARequired: Failed to parse 2FA Required Response: {ex.Message}");
            IsValid = false;
        }
    }

    public string GetSecretCodeURL()
    {
        if (SecretCode is null)
        {
            Logger.e("Cannot format a null secret code!");
            return null;
        }

        return "otpauth://totp/Galsatec?secret=" + Regex.Replace(SecretCode, @"\s", "");
    }

    public string GetBackupCode()
    {
        // The stored backup code is returned only when the response allowed backup codes;
        // otherwise the result is null even if "backup" was present.
        if (!AllowBackupCode)
        {
            return null;
        }

        return backupCode;
    }

    public override string ToString()
    {
        return (
             $"Galsatec2FARequired" +
             $"{{" +
             $"allowTrustedDevices={AllowTrustedDevices}" +
             $", allowBackupCode={AllowBackupCode}" +
             $", isValid={IsValid}" +
             $"}}");
    }
}
