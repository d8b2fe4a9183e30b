/*
 * Encrypts and decrypts strings with a passphrase, using Base64 text on the outside. Encrypt draws
 * a fresh random salt and IV on every call and derives a 16-byte key from the passphrase and salt
 * with PBKDF2. It then runs Rijndael in CBC mode with PKCS7 padding and emits salt, IV and
 * ciphertext joined in that order. Decrypt splits that layout apart and repeats the derivation.
 * Null or empty input gives an empty string and any failure gives null after logging, so callers
 * must tell the two results apart.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Linq;

namespace WelriNia.Utils
{
    public static class CryptString
    {
        /// <summary>
        /// Used in bits for the key and block size, and divided by 8 for the 16-byte salt, IV and
        /// key in the byte layout; changing it makes earlier ciphertext undecryptable.
        /// </summary>
        private const int Keysize = 128;
        /// <summary>
        /// Decrypt must derive with the same count as Encrypt, so changing this value breaks
        /// earlier ciphertext.
        /// </summary>
        private const int DerivationIterations = 1000;

        public static string Encrypt(string plainText, string passPhrase)
        {
            if(String.IsNullOrEmpty(plainText))
            {
                return "";
            }

            try
            {
                var saltStringBytes = Generate128BitsOfRandomEntropy();
                var ivStringBytes = Generate128BitsOfRandomEntropy();
                var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
                using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DerivationIterations))
                {
                    // Deriving with a per-call salt gives a different key each time even for the
                    // same passphrase; the salt travels in the output so Decrypt can repeat the
                    // derivation.
                    var keyBytes = password.GetBytes(Keysize / 8);
                    using (var symmetricKey = new RijndaelManaged())
                    {
                        symmetricKey.BlockSize = Keysize;
                        symmetricKey.Mode = CipherMode.CBC;
                        symmetricKey.Padding = PaddingMode.PKCS7;
                        using (var encryptor = symmetricKey.CreateEncryptor(keyBytes, ivStringBytes))
                        {
                            using (var memoryStream = new MemoryStream())
                            {
                                using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                                {
                                    cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                                    // FlushFinalBlock writes the padded last block before the
                                    // stream is read. A 5-byte plaintext pads to one 16-byte
                                    // block, giving 16 + 16 + 16 = 48 bytes and 64 Base64
                                    // characters.
                                    cryptoStream.FlushFinalBlock();
                                    var cipherTextBytes = saltStringBytes.Concat(ivStringBytes).ToArray().Concat(memoryStream.ToArray()).ToArray();
                                    memoryStream.Close();
                                    cryptoStream.Close();
                                    return Convert.ToBase64String(cipherTextBytes);
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Logger.Error($"CryptString: Failed to encrypt string. reason:" + e.Message);
                return null;
            }
        }

        public static string Decrypt(string cipherText, string passPhrase)
        {
            if (String.IsNullOrEmpty(cipherText))
            {
                return "";
            }

            try
            {
                var cipherTextBytesWithSaltAndIv = BytesByDecodingFromBase64String(cipherText);
                // Takes 16 bytes of salt, 16 of IV and the rest as ciphertext; input shorter than
                // 32 bytes yields a short salt or IV, which makes a later step throw, so Decrypt
                // returns null.
                var saltStringBytes = cipherTextBytesWithSaltAndIv.Take(Keysize / 8).ToArray();
                var ivStringBytes = cipherTextBytesWithSaltAndIv.Skip(Keysize / 8).Take(Keysize / 8).ToArray();
                var cipherTextBytes = cipherTextBytesWithSaltAndIv.Skip((Keysize / 8) * 2).Take(cipherTextBytesWithSaltAndIv.Length - ((Keysize / 8) * 2)).ToArray();

                using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DerivationIterations))
                {
                    var keyBytes = password.GetBytes(Keysize / 8);
                    using (var symmetricKey = new RijndaelManaged())
                    {
                        symmetricKey.BlockSize = Keysize;
                        symmetricKey.Mode = CipherMode.CBC;
                        symmetricKey.Padding = PaddingMode.PKCS7;
                        using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, ivStringBytes))
                        {
                            using (var memoryStream = new MemoryStream(cipherTextBytes))
                            {
                                using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                                {
                                    // PKCS7 padding makes the ciphertext at least as long as the
                                    // plaintext, so a buffer of the ciphertext's length is large
                                    // enough; decryptedByteCount trims the unused tail.
                                    var plainTextBytes = new byte[cipherTextBytes.Length];
                                    var decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                                    memoryStream.Close();
                                    cryptoStream.Close();
                                    return System.Text.Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                                }
                            }
                        }
                    }
                }
            }catch(Exception e)
            {
                Logger.Error($"CryptString: Failed to decrypt string. reason:" + e.Message + "\nEncryptedText='" + cipherText + "'");
                return null;
            }
        }

        private static byte[] Generate128BitsOfRandomEntropy()
        {
            // Sixteen bytes, matching Keysize / 8 for both salt and IV.
            var randomBytes = new byte[16];

            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                rngCsp.GetBytes(randomBytes);
            }

            return randomBytes;
        }

        private static byte[] BytesByDecodingFromBase64String(string base64String)
        {
            var mod4 = base64String.Length % 4;
            // Restores stripped '=' padding. A 62-character input has remainder 2 and gets '==';
            // remainder 1 gets '===', which FromBase64String still rejects, so Decrypt returns
            // null.
            if (mod4 > 0) { base64String += new string('=', 4 - mod4); }
            return Convert.FromBase64String(base64String);
        }
    }
}
