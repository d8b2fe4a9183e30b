/*
 * Checks a downloaded update against its appcast item. The byte length is checked first when one
 * is given, then an RSA signature over the file, using a PEM public key parsed with BouncyCastle.
 * Verify is the entry point and turns every failure into a returned Exception, with null on
 * success. The private helpers throw instead, and each wraps its errors with a short prefix.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using EllaVia.Utilities;

namespace EllaVia
{
    class UpdateVerifier
    {

        public static UpdateVerifier Manager = new();

        public Exception Verify(string filename, Appcast appcast,
            string publicRSAPem)
        {
            try
            {
                AppcastItem item = appcast?.UpdateItem;
                // The reported parameter name is "UpdateItem", whether the appcast or its item is
                // null.
                ArgumentNullException.ThrowIfNull(item, nameof(appcast.UpdateItem));
                
                // Runs only when the appcast gave a positive length. For example, length 1048576
                // with a 1048575-byte file fails here, before any hashing.
                if (item.Length > 0 && FileSystemUtils.FileSize(filename) != item.Length)
                {
                    throw new Exception("Wrong file size");
                }

                VerifySignatureForFile(filename, item.RSASignature, publicRSAPem);

                Logger.Debug("EllaVia: Verification succeeded");
                return null;
            }
            catch (Exception ex)
            {
                Logger.Debug("EllaVia: Verification failed. Reason:" + ex.Message);
                return ex;
            }
        }

        private void VerifySignatureForFile(string filename,
            string signature, string publicRSAPem)
        {
            try
            {
                ArgumentNullException.ThrowIfNull(filename, nameof(filename));
                ArgumentNullException.ThrowIfNull(signature,
                    nameof(signature));
                ArgumentNullException.ThrowIfNull(publicRSAPem,
                    nameof(publicRSAPem));
                
                RSACryptoServiceProvider verifier =
                    VerifierForPublicRSAKey(publicRSAPem);

                // Invalid Base64 throws FormatException, which the catch below reports as "Failed
                // to verify update. Error: ...".
                byte[] signatureData = Convert.FromBase64String(signature);
                // The whole file is read into memory at once for hashing.
                byte[] fileData = File.ReadAllBytes(filename);
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(fileData);
                    // VerifyData hashes its input with SHA-256 again. The signature checked is
                    // therefore a PKCS#1 v1.5 signature over the SHA-256 digest of the file's
                    // SHA-256 digest, not over the raw bytes.
                    bool didVerify =
                        verifier.VerifyData(hash, sha256, signatureData);
                    if (!didVerify)
                    {
                        throw new Exception("Invalid signature");
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to verify update. Error: " +
                                    ex.Message);
            }
        }

        private RSACryptoServiceProvider
            VerifierForPublicRSAKey(string publicRSAPem)
        {
            try
            {
                ArgumentNullException.ThrowIfNull(publicRSAPem, nameof(publicRSAPem));

                using StringReader reader = new(publicRSAPem);
                PemReader pemReader = new(reader);

                // The PEM must hold an RSA public key; any other object fails this cast with
                // InvalidCastException, which is wrapped below.
                RsaKeyParameters
                    keyParameters = (RsaKeyParameters)pemReader.ReadObject();
                RSAParameters rsaParameters =
                    DotNetUtilities.ToRSAParameters(keyParameters);

                RSACryptoServiceProvider verifier = new();
                verifier.ImportParameters(rsaParameters);

                return verifier;
            }
            catch (Exception ex)
            {
                // The caller wraps this again, so a key error surfaces as "Failed to verify
                // update. Error: Failed to import public key. Error: ...".
                throw new Exception("Failed to import public key. Error: " +
                                    ex.Message);
            }
        }
    }
}
