/*
 * Reads authentication tokens from a login response, either from the full JSON or from an already
 * extracted "extra" dictionary. With the full JSON, "code" comes from the top level and the tokens
 * from its "extra" object. IsValid is true only when a non-empty auth token was found, and parse
 * failures are logged rather than thrown.
 */
using Galsatec.Logging;
using Galsatec.Utils;

namespace Galsatec.Net;

internal class GalsatecTokens
{
    public string Code { get; private set; }
    public string AuthToken { get; private set; }
    public string RefreshToken { get; private set; }
    public string TrustedDevice { get; private set; }
    public string SigningKey { get; private set; }
    public bool IsValid { get; private set; }

    public GalsatecTokens(Dictionary<string, object> extraDictionary)
    {
        parseDictionary(extraDictionary);
    }

    public GalsatecTokens(string JSON)
    {
        try
        {
            var dict = JSONUtils.DictionaryForJSON(JSON);
            if (dict is null)
            {
                Logger.e("Failed to parse login tokens from JSON. (Invalid json).");
                this.IsValid = false;
                return;
            }

            this.Code = DictUtils.GetString(dict, "code");

            var extra = DictUtils.GetDictionary(dict, "extra");
            this.parseDictionary(extra);
        }
        catch (Exception ex)
        {
            Logger.e($"Failed to parse login tokens from JSON. Error={ex.Message}.");
            this.IsValid = false;
        }
    }

    private void parseDictionary(Dictionary<string, object> extraDictionary)
    {
        if (extraDictionary is not null)
        {
            this.AuthToken = DictUtils.GetString(extraDictionary, "token");
            this.RefreshToken = DictUtils.GetString(extraDictionary, "refresh_token");
            this.TrustedDevice = DictUtils.GetString(extraDictionary, "trusted-device", "trust_token");
            this.SigningKey = DictUtils.GetString(extraDictionary, "signing_key");
        }

        // A missing "extra" object arrives here as null, so no token is set and IsValid ends
        // false. The refresh, trusted-device and signing values do not affect validity.
        this.IsValid = this.AuthToken is not null && this.AuthToken.Length > 0;
    }

    public override string ToString()
    {
        // Both tokens are masked through SensitiveString before printing, and SigningKey is left
        // out of the output.
        var displayToken = StringUtils.SensitiveString(this.AuthToken);
        var displayRefresh = StringUtils.SensitiveString(this.RefreshToken);

        return "LoginTokens{\n" +
                $"  IsValid={this.IsValid}\n" +
                $"  Code={this.Code}\n" +
                $"  Token={displayToken}\n" +
                $"  RefreshToken={displayRefresh}\n" +
                $"  TrustedDevice={this.TrustedDevice}\n" +
                "}";
    }


}
