using Galsatec.Utils;

namespace Galsatec.Net;

/// <summary>
/// The ways the server offers to sign in, as listed by /auth/mechanisms:
/// {"mechanisms": ["web", "legacy", "krb5"]}.
/// </summary>
internal class GalsatecSignInMechanism
{
    public const string WebSignInMechanism = "web";
    public const string LegacySignInMechanism = "legacy";
    public const string Krb5SignInMechanism = "krb5";

    /// <summary>
    /// Null when the answer is not a JSON object; a missing list gives an empty list.
    /// </summary>
    public static List<string> ParseMechanisms(string json)
    {
        var dict = JSONUtils.DictionaryForJSON(json);
        if (dict == null)
        {
            return null;
        }

        return DictUtils.GetList<string>(dict, "mechanisms");
    }

    public static bool IsWebSignInSupported(List<string> mechanisms) => mechanisms?.Contains(WebSignInMechanism) == true;

    public static bool IsKrb5SignInSupported(List<string> mechanisms) => mechanisms?.Contains(Krb5SignInMechanism) == true;

    public static bool IsWebSignInMechanism(string mechanism) => string.Equals(mechanism, WebSignInMechanism);

    public static bool IsKrb5SignInMechanism(string mechanism) => string.Equals(mechanism, Krb5SignInMechanism);
}
