/*
 * Keeps a map of signing keys indexed by user and server, persisted as encrypted JSON in
 * Configuration.EncryptedSigningKeys and held decrypted in a static cache after the first load.
 * Every public entry point calls LoadKeys first. Set and delete change the cache, then SaveKeys
 * serialises, encrypts and writes the whole map back. Get, set and delete catch and log every
 * failure, returning null or doing nothing. The support-bundle writer lets load failures reach its
 * caller.
 */
using Galsatec.Logging;
using Galsatec.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Galsatec.Settings;

/// <summary>
/// Stores the signing keys
/// </summary>
internal class SigningKeySettings
{
    /// <summary>
    /// Serialises LoadKeys and SaveKeys so only one load or save runs at a time.
    /// </summary>
    private static readonly object lockObject = new object();

    /// <summary>
    /// Null means not yet loaded or the last load failed; an empty dictionary means loaded with
    /// nothing stored.
    /// </summary>
    private static Dictionary<string, string>? CachedSigningKeys { get; set; }

    /// <summary>
    /// A null argument or a load failure is only logged; a save happens only when a key was
    /// actually removed, so deleting an absent key writes nothing.
    /// </summary>
    public static void DeleteSigningKey(string user, string server)
    {
        try
        {
            if (user == null || server == null)
            {
                throw new Exception("null user/server");
            }

            LoadKeys();

            string userIndexKey = SigningKeySettings.IndexKeyForUserAtServer(user, server);

            if (CachedSigningKeys?.Remove(userIndexKey) == true)
            {
                // Key removed
                SaveKeys();
            }
        }
        catch (Exception ex)
        {
            Logger.e("SigningKeySettings:SetSigningKey(). Error=" + ex.Message);
        }
    }

    public static void SetSigningKey(string user, string server, string signingKey)
    {
        try
        {
            // A null argument throws here and is caught below, so the call logs an error and
            // stores nothing.
            ArgumentNullException.ThrowIfNull(user, nameof(user));
            ArgumentNullException.ThrowIfNull(server, nameof(server));
            ArgumentNullException.ThrowIfNull(signingKey, nameof(signingKey));

            LoadKeys();

            string userIndexKey = SigningKeySettings.IndexKeyForUserAtServer(user, server);

            if (CachedSigningKeys != null)
            {
                // The indexer overwrites any earlier key for the same user and server.
                CachedSigningKeys[userIndexKey] = signingKey;
            }

            SaveKeys();
        }
        catch (Exception ex)
        {
            Logger.e("SigningKeySettings:SetSigningKey(). Error=" + ex.Message);
        }
    }

    public static string? GetSigningKey(string user, string server)
    {
        try
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));
            ArgumentNullException.ThrowIfNull(server, nameof(server));

            LoadKeys();

            string userIndexKey = SigningKeySettings.IndexKeyForUserAtServer(user, server);

            // A missing key and a failed load both yield null, so callers cannot tell them apart.
            if (CachedSigningKeys != null && CachedSigningKeys.TryGetValue(userIndexKey, out string? signingKey) == true)
            {
                return signingKey;
            }
            else
            {
                Logger.w("SigningKeySettings: No signing key available for '" + userIndexKey + "'.");
                return null;
            }
        }
        catch (Exception ex)
        {
            // The key is rebuilt for logging; string concatenation treats a null argument as
            // empty, so user null with server "s" logs "@s".
            string userIndexKey = SigningKeySettings.IndexKeyForUserAtServer(user, server);

            Logger.e("SigningKeySettings: Failed to retrieve '" + userIndexKey + "'. Reason=" + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Writes the stored key names, with their values hidden
    /// </summary>
    public static async Task WriteInfoToSupportBundleStream(StreamWriter streamWriter)
    {
        // A load failure here propagates to the caller instead of being logged and swallowed.
        LoadKeys();

        Dictionary<string, string>.KeyCollection? allKeys = CachedSigningKeys?.Keys;
        await streamWriter.WriteLineAsync($"Number of keys={allKeys?.Count}:");
        if (allKeys != null)
        {
            foreach (string userIndex in allKeys)
            {

                // Only index keys are written; key values never reach the bundle.
                await streamWriter.WriteLineAsync("  - '" + userIndex + "' = '<*** hidden ***>'");
            }
        }
    }

    private static void LoadKeys()
    {
        lock (lockObject)
        {
            try
            {
                // 1.) Load from cache
                if (CachedSigningKeys != null)
                {
                    return;
                }

                // 2.) Load from settings
                string? encryptedJSON = Configuration.EncryptedSigningKeys;

                // A null or empty stored value gives an empty map rather than an error, so the
                // first SetSigningKey on a fresh install can proceed.
                if (string.IsNullOrEmpty(encryptedJSON) == true)
                {
                    // No error- empty 
                    CachedSigningKeys = new Dictionary<string, string>();
                    return;
                }

                // Decrypt
                string? decryptedJSON = CryptUtils.Decrypt(encryptedJSON);
                // A decrypt or deserialise failure throws into the catch below, which clears the
                // cache and rethrows.
                if (decryptedJSON == null)
                {
                    throw new Exception("Failed to decrypt signing keys");
                }

                // Deserialize JSON
                CachedSigningKeys = JSONUtils.StringValuesDictionaryForJSON(decryptedJSON);
                if (CachedSigningKeys == null)
                {
                    throw new Exception("Failed to deserialise signing keys");
                }

                return;
            }
            catch (Exception ex)
            {
                Logger.e("SigningKeySettings: Failed to load signing keys. Error=" + ex.Message);
                // Clears the cache before rethrowing, so later calls retry the load and the stored
                // data is not overwritten by a save built from an incomplete set.
                CachedSigningKeys = null;
                throw;
            }
        }
    }

    /// <summary>
    /// If this throws, the in-memory change made by the caller remains, so GetSigningKey returns
    /// the new value even though it was not persisted.
    /// </summary>
    private static void SaveKeys()
    {
        lock (lockObject)
        {
            try
            {
                // JSON
                string? jsonKeys = JSONUtils.JSONForDictionary(CachedSigningKeys);
                if (jsonKeys == null)
                {
                    throw new Exception("Failed to serialise signing keys");
                }

                // Encrypt
                string? encryptedJSON = CryptUtils.Encrypt(jsonKeys);
                if (encryptedJSON == null)
                {
                    throw new Exception("Failed to encrypt signing keys");
                }

                // Save
                Configuration.EncryptedSigningKeys = encryptedJSON;

                return;
            }
            catch (Exception ex)
            {
                Logger.w("SigningKeySettings: Failed to save signing keys. Error=" + ex.Message);
                throw;
            }
        }
    }

    /// <summary>
    /// For example, user "ann" and server "srv" give "ann@srv".
    /// </summary>
    private static string IndexKeyForUserAtServer(string user, string server)
    {
        return user + "@" + server;
    }
}
