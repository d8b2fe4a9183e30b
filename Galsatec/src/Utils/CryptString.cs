/*
 * Turns strings into Base64 ciphertext with Windows DPAPI (ProtectedData) at machine scope, and
 * back again. Null or empty input, and any failure after logging, both come back as an empty
 * string, so callers cannot tell a failed call from an empty value. Decrypt pads the Base64 text
 * before it decodes it.
 */
using System.Security.Cryptography;
using System.Text;

namespace Galsatec.Utils;

public static class CryptString
{
    // Only works on the same computer
    public static string Encrypt(string value)
    {
        // Null and "" return early without calling DPAPI, so Decrypt(Encrypt("")) gives "".
        if (value == null || value.Length == 0)
        {
            return string.Empty;
        }

        try
        {
            // No extra entropy (null) is passed here, so Unprotect must also pass null to get the
            // bytes back.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.LocalMachine));
        }
        catch (Exception e)
        {
            Logger.e("Crypt[String] Failed to encrypt string. reason:" + e.Message);
            return string.Empty;
        }
    }

    public static string Decrypt(string value)
    {
        if (value == null || value.Length == 0)
        {
            return string.Empty;
        }

        try
        {
            var bytes = BytesByDecodingFromBase64String(value);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(bytes, null, DataProtectionScope.LocalMachine));
        }
        catch (Exception e)
        {
            Logger.e("Crypt[String] Failed to decrypt string. reason:" + e.Message);
            return string.Empty;
        }
    }

    private static byte[] BytesByDecodingFromBase64String(string base64String)
    {
        // Pads with '=' up to a multiple of four; a 10-character input has mod4 2 and gains "==",
        // while a 4n+1 length gains three and fails to decode, which Decrypt turns into "".
        int mod4 = base64String.Length % 4;
        if (mod4 > 0)
        {
            base64String += new string('=', 4 - mod4);
        }

        return Convert.FromBase64String(base64String);
    }
}
