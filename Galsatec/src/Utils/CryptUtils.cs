/*
 * Reads JWT-style tokens, encrypts strings with a password and AES, and hashes with HMAC-SHA256
 * and MD5. ParseAuthToken splits a token on dots, decodes the middle part with
 * DecodeFromBase64String and hands the JSON to JSONUtils; DetailsForAuthToken prints that
 * dictionary as text. Encrypt and Decrypt hash the password, which defaults to the device ID, with
 * SHA-256, and AES_Encrypt/AES_Decrypt derive the key and IV with PBKDF2 salted from the device
 * ID, so text decrypts only with the same password and device ID. The parsing and encoding helpers
 * log and return null on failure, while Encrypt and Decrypt log and rethrow.
 */
using System.Security.Cryptography;
using System.Text;
using Galsatec.Settings;

namespace Galsatec.Utils;

internal class CryptUtils
{
    // Simple unsafe decoding of the token just to return a list of attributes in the token the value
    public static List<string> DetailsForAuthToken(string authToken)
    {
        List<string> details = [];

        // Null means the parse failed; the caller gets a single explanatory line, not an empty
        // list.
        Dictionary<string, object>? jsonDict = ParseAuthToken(authToken);
        if (jsonDict == null)
        {
            details.Add("Failed to parse token");
            return details;
        }

        foreach (string member in jsonDict.Keys)
        {
            object? dataObj = jsonDict[member];

            // Provide formatted dates
            if (string.Equals(member, "iat") || string.Equals(member, "nbf") || string.Equals(member, "exp"))
            {
                // These claims are Unix second counts; GetLong returns -1 for a missing or
                // non-integer value, which shows as one second before the Unix epoch.
                long epoch = DictUtils.GetLong(jsonDict, member);
                // The raw claim value is still printed first, with the local-time rendering in
                // brackets after it.
                DateTime date = DateTime.UnixEpoch.AddSeconds(epoch).ToLocalTime();

                details.Add($"{member}={dataObj} ({date})");
            }
            else
            {
                details.Add($"{member}={dataObj}");
            }
        }

        return details;
    }

    public static Dictionary<string, object>? ParseAuthToken(string? authToken)
    {
        try
        {
            if (authToken == null)
            {
                throw new Exception("Null token'");
            }

            string[] components = authToken.Split('.');
            // A token must have exactly three dot-separated parts, and only the middle payload
            // part is read.
            if (components.Length != 3)
            {
                throw new Exception("Invalid format");
            }

            string? dataString = DecodeFromBase64String(components[1]);
            if (dataString == null)
            {
                throw new Exception("Invalid/corrupt token");
            }

            return JSONUtils.DictionaryForJSON(dataString);
        }
        catch (Exception e)
        {
            // Each failure, including the explicit throws above, is logged and becomes null, so
            // callers only need a null check.
            Logger.w("CruptUtils: Failed to parse authToken. Error=" + e.Message);
            return null;
        }
    }

    /// <summary>
    /// The salt is the device ID twice, joined by '/'. Lazy computes it once, on first use; a
    /// different device ID gives different keys, so earlier ciphertext will not decrypt.
    /// </summary>
    private static readonly Lazy<string> Salt = new(() =>
    {
        var deviceID = Configuration.DeviceID();
        return deviceID + '/' + deviceID;
    });
    /// <summary>
    /// With no password given, the device ID serves as the password as well as the source of the
    /// salt.
    /// </summary>
    private static readonly Lazy<string> DefaultEncryptingKey = new(() => Configuration.DeviceID());
    public static string Encrypt(string input, string? password = null)
    {
        try
        {
            if (password is null)
            {
                password = DefaultEncryptingKey.Value;
            }
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
            // SHA-256 turns a password of any length into 32 bytes, which PBKDF2 then takes as its
            // password input.
            passwordBytes = SHA256.HashData(passwordBytes);

            byte[] bytesEncrypted = AES_Encrypt(Encoding.UTF8.GetBytes(input), passwordBytes);
            return Convert.ToBase64String(bytesEncrypted);
        }
        catch (Exception e)
        {
            Logger.e("CryptUtils: failed to encrypt text. Error=" + e.Message);
            // Unlike the helpers that return null, these rethrow after logging, so callers must
            // handle the exception.
            throw;
        }
    }

    public static string Decrypt(string input, string? password = null)
    {
        try
        {
            if (password is null)
            {
                password = DefaultEncryptingKey.Value;
            }

            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
            passwordBytes = SHA256.HashData(passwordBytes);

            // Input must be standard Base64 as Encrypt produces it; the URL-safe mapping in
            // DecodeFromBase64String is not applied here.
            byte[] bytesDecrypted = AES_Decrypt(Convert.FromBase64String(input), passwordBytes);
            return Encoding.UTF8.GetString(bytesDecrypted);
        }
        catch (Exception e)
        {
            Logger.e("CryptUtils: failed to decrypt text. Error=" + e.Message);
            throw;
        }
    }

    public static string? Base64HMac(string text, string encryptionKey)
    {
        try
        {
            // This runs inside the try, so a null key is logged and returns null instead of
            // reaching the caller.
            ArgumentNullException.ThrowIfNull(encryptionKey, nameof(encryptionKey));

            Encoding encoding = Encoding.UTF8;
            byte[] keyBytes = encoding.GetBytes(encryptionKey);
            byte[] signatureTextBytes = encoding.GetBytes(text);
            // A 32-byte HMAC-SHA256 over the UTF-8 text, returned as 44 characters of standard
            // Base64.
            return Convert.ToBase64String(HMACSHA256.HashData(keyBytes, signatureTextBytes));
        }
        catch (Exception e)
        {
            Logger.w("CryptUtils: failed to create Base64HMac. Error=" + e.Message);
            return null;
        }
    }

    public static string? EncodeToBase64String(string plainText)
    {
        try
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
        }
        catch (Exception e)
        {
            Logger.w("CryptUtils: Failed to encode base64 string. Error=" + e.Message);
            return null;
        }
    }

    public static string? DecodeFromBase64String(string base64String)
    {
        try
        {
            // Maps the Base64URL alphabet back to standard Base64 and restores the padding; for
            // example, "ab" (mod4 2) becomes "ab==".
            base64String = base64String.Replace('-', '+').Replace('_', '/');
            int mod4 = base64String.Length % 4;
            if (mod4 > 0)
            {
                base64String += new string('=', 4 - mod4);
            }

            byte[] bytes = Convert.FromBase64String(base64String);
            // Decoding falls back to replacement characters on invalid UTF-8 sequences rather than
            // throwing.
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception e)
        {
            Logger.w("CryptUtils: Failed to decode base64 string. Error=" + e.Message);
            return null;
        }
    }

    public static byte[] GetMD5HashBytesForString(string value, Encoding encoding)
    {
        return MD5.HashData(encoding.GetBytes(value));
    }

    /*
     * Generic hasher methods
     */
    private static readonly char[] LowercaseHexChars = "0123456789abcdef".ToCharArray();

    public static string GetMD5HashForString(string value)
    {
        byte[] hashBytes = GetMD5HashBytesForString(value, Encoding.UTF8);
        // MD5 yields 16 bytes, so there are exactly 32 output characters; each byte writes its
        // high nibble and then its low nibble, so 0x3F becomes "3f".
        return string.Create(32, hashBytes, static (span, bytes) =>
        {
            for (int i = 0; i < bytes.Length; ++i)
            {
                span[i * 2] = LowercaseHexChars[bytes[i] >> 4];
                span[i * 2 + 1] = LowercaseHexChars[bytes[i] & 0x0F];
            }
        });
    }

    /// <summary>
    /// Backslash plus the lowercased MY_FILES resource, because Path.Combine("\\", x) gives "\x";
    /// it is compared against an already lowercased path.
    /// </summary>
    private static readonly string MyFilesPrefix = System.IO.Path.Combine("\\", Properties.Strings.MY_FILES.ToLower());

    // Used to hash path names to keep the JSON payload smaller when
    // backting up/syncing across PCs
    public static string? GetMD5HashForPath(string? path)
    {
        if (path is null) return null;
        // Lowercasing first makes paths that differ only in case hash the same.
        path = path.ToLower();

        // Ensure we remove "My Files\
        if (path.StartsWith(MyFilesPrefix))
        {
            // Only the prefix is removed, so any separator after it stays; with prefix "\p", the
            // path "\p\a" hashes as "\a".
            path = path[MyFilesPrefix.Length..];
        }

        return GetMD5HashForString(path);
    }

    /*
     * Encryptor / Decryptor
     */
    private static byte[]? AES_Encrypt(byte[] bytesToBeEncrypted, byte[]? passwordBytes)
    {
        byte[]? encryptedBytes = null;
        // The same device-ID salt and 1000 PBKDF2 iterations are used in both directions.
        byte[] saltBytes = Encoding.UTF8.GetBytes(Salt.Value);

        using (MemoryStream ms = new())
        {
            using Aes aes = Aes.Create();
            aes.KeySize = 256;
            aes.BlockSize = 128;

            using (Rfc2898DeriveBytes kd = new(passwordBytes, saltBytes, 1000))
            {
                // The key (32 bytes) and then the IV (16 bytes) come one after the other from one
                // derivation stream; AES_Decrypt repeats these exact calls in the same order to
                // get the same pair back.
                aes.Key = kd.GetBytes(aes.KeySize / 8);
                aes.IV = kd.GetBytes(aes.BlockSize / 8);

                aes.Mode = CipherMode.CBC;
                TransformBytesForStream(ms, bytesToBeEncrypted, aes.CreateEncryptor());
                // ToArray is read after TransformBytesForStream has disposed the CryptoStream,
                // which flushes the final padded block; the MemoryStream still allows ToArray once
                // it is closed.
                encryptedBytes = ms.ToArray();
            }
        }

        return encryptedBytes;
    }

    /// <summary>
    /// Disposing the CryptoStream on return writes the final block, removes padding when
    /// decrypting, and closes the target stream.
    /// </summary>
    private static void TransformBytesForStream(Stream memoryStream, byte[] bytes, ICryptoTransform cryptoTransform)
    {
        using CryptoStream cs = new(memoryStream, cryptoTransform, CryptoStreamMode.Write);
        cs.Write(bytes, 0, bytes.Length);
    }

    private static byte[] AES_Decrypt(byte[] bytesToBeDecrypted, byte[] passwordBytes)
    {
        byte[]? encryptedBytes = null;
        byte[] saltBytes = Encoding.UTF8.GetBytes(Salt.Value);

        using (MemoryStream ms = new())
        {
            using Aes aes = Aes.Create();
            aes.KeySize = 256;
            aes.BlockSize = 128;

            using (Rfc2898DeriveBytes kd = new(passwordBytes, saltBytes, 1000))
            {
                aes.Key = kd.GetBytes(aes.KeySize / 8);
                aes.IV = kd.GetBytes(aes.BlockSize / 8);

                aes.Mode = CipherMode.CBC;
                // A wrong password or device ID normally fails here during padding removal, and
                // the CryptographicException reaches Decrypt's catch.
                TransformBytesForStream(ms, bytesToBeDecrypted, aes.CreateDecryptor());
                encryptedBytes = ms.ToArray();
            }
        }

        return encryptedBytes;
    }
}
