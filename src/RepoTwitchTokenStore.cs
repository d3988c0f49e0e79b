/*
 * Keeps one Twitch OAuth token set in a file in the BepInEx config folder, encrypted with Windows
 * current-user data protection that is found through reflection. An in-memory copy means the disk
 * is read at most once until Clear runs. Save base64-encodes each field into key=value lines,
 * encrypts them and writes the result through a temporary file; LoadFromDisk reverses these steps
 * and rejects any file not marked as protected. A generation counter under one shared lock ties
 * each token to the store state it came from. InvalidatePendingValidation and Clear raise the
 * counter, and Save rejects a token whose generation no longer matches. Load hands out copies, so
 * callers cannot change the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;

namespace RepoTwitchIntegration
{
    public static class RepoTwitchTokenStore
    {
        private const string TokenFileName = "RepoTwitchIntegration.oauth";
        private static readonly object StoreLock = new object();
        /// <summary>
        /// Stops repeated load-failure warnings until a successful decrypt resets it.
        /// </summary>
        private static bool tokenStoreUnprotectFailureLogged;
        private static long storeGeneration;
        /// <summary>
        /// When true, cachedToken is final even if it is null, so the file is not read again.
        /// </summary>
        private static bool cacheLoaded;
        private static RepoTwitchOAuthTokenData cachedToken;

        internal static long Generation { get { lock (StoreLock) return storeGeneration; } }

        /// <summary>
        /// Raising the counter makes every token handed out earlier fail in Save. The cached token
        /// moves to the new generation, so the next Load returns a token that can still be saved.
        /// </summary>
        internal static void InvalidatePendingValidation()
        {
            lock (StoreLock)
            {
                storeGeneration++;
                if (cachedToken != null) cachedToken.StoreGeneration = storeGeneration;
            }
        }

        /// <summary>
        /// Copies field by field; both the cache and callers get their own object, so neither can
        /// change the other's data.
        /// </summary>
        private static RepoTwitchOAuthTokenData CopyToken(RepoTwitchOAuthTokenData token)
        {
            return new RepoTwitchOAuthTokenData
            {
                StoreGeneration = token.StoreGeneration,
                AccessToken = token.AccessToken, RefreshToken = token.RefreshToken, TokenType = token.TokenType,
                Scope = token.Scope, ClientId = token.ClientId, UserLogin = token.UserLogin,
                UserId = token.UserId, ExpiresAtUtc = token.ExpiresAtUtc
            };
        }

        private static string TokenFilePath
        {
            get
            {
                return System.IO.Path.Combine(Paths.ConfigPath, TokenFileName);
            }
        }

        /// <summary>
        /// Goes through Load, so the first call may read and decrypt the file.
        /// </summary>
        public static bool HasStoredToken()
        {
            return Load() != null;
        }

        public static void Save(RepoTwitchOAuthTokenData tokenData)
        {
            if (tokenData == null) return;
            // This first check, made outside the lock, skips encrypting a token that is already
            // stale. The check is repeated under the lock because the generation can change in
            // between.
            if (tokenData.StoreGeneration != Generation) throw new OperationCanceledException("OAuth credentials changed while validation was running.");

            // Each value is base64, so a newline or '=' inside a value cannot break the line
            // format; for example, "ab" becomes "YWI=". The expiry uses the round-trip "o" format.
            string payload =
                "access_token=" + EncodeValue(tokenData.AccessToken) +
                "\nrefresh_token=" + EncodeValue(tokenData.RefreshToken) +
                "\ntoken_type=" + EncodeValue(tokenData.TokenType) +
                "\nscope=" + EncodeValue(tokenData.Scope) +
                "\nclient_id=" + EncodeValue(tokenData.ClientId) +
                "\nuser_login=" + EncodeValue(tokenData.UserLogin) +
                "\nuser_id=" + EncodeValue(tokenData.UserId) +
                "\nexpires_at_utc=" + tokenData.ExpiresAtUtc.ToString("o") +
                "\n";

            byte[] rawBytes = System.Text.Encoding.UTF8.GetBytes(payload);
            bool protectedWithUserScope;
            // ProtectBytesIfPossible returns only with the flag set to true; every other path
            // throws, so nothing is written unencrypted.
            byte[] storedBytes = ProtectBytesIfPossible(rawBytes, out protectedWithUserScope);
            if (!protectedWithUserScope) throw new InvalidOperationException("Windows current-user token encryption is unavailable. RTI did not save credentials. Reconnect after resolving encryption support.");
            // File layout: a header line "protected=True", then the encrypted payload as one
            // base64 line.
            string fileContents =
                "protected=" + protectedWithUserScope.ToString() + "\n" +
                System.Convert.ToBase64String(storedBytes);

            lock (StoreLock)
            {
                if (tokenData.StoreGeneration != storeGeneration) throw new OperationCanceledException("OAuth credentials changed while validation was running.");
                // A unique temporary name in the same folder; CreateNew fails rather than
                // overwrite an existing file.
                string temporaryPath = TokenFilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    byte[] fileBytes = System.Text.Encoding.UTF8.GetBytes(fileContents);
                    using (FileStream stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        stream.Write(fileBytes, 0, fileBytes.Length);
                        // Flush(true) writes the bytes through to disk before the file is given
                        // the real name.
                        stream.Flush(true);
                    }
                    // Replace swaps the new file in over an existing token file; Move is used when
                    // none exists yet.
                    if (System.IO.File.Exists(TokenFilePath)) System.IO.File.Replace(temporaryPath, TokenFilePath, null);
                    else System.IO.File.Move(temporaryPath, TokenFilePath);
                    // The cache is updated only after the file is in place, so a failed write
                    // keeps the previous cached token.
                    cachedToken = CopyToken(tokenData);
                    cacheLoaded = true;
                }
                finally
                {
                    // Removes a temporary file left by a failed write; after a success it has
                    // already been renamed.
                    if (System.IO.File.Exists(temporaryPath)) System.IO.File.Delete(temporaryPath);
                }
            }
        }

        public static RepoTwitchOAuthTokenData Load()
        {
            lock (StoreLock)
            {
                // The first call reads the disk; later calls are served from the cache, including
                // a cached null.
                if (!cacheLoaded)
                {
                    cachedToken = LoadFromDisk();
                    cacheLoaded = true;
                }
                return cachedToken == null ? null : CopyToken(cachedToken);
            }
        }

        private static RepoTwitchOAuthTokenData LoadFromDisk()
        {
            if (!System.IO.File.Exists(TokenFilePath))
                return null;

            try
            {
                string fileContents = System.IO.File.ReadAllText(TokenFilePath);
                // Splits at the first newline only, into the header and the base64 body.
                string[] lines = fileContents.Split(new[] { '\n' }, 2);
                if (lines.Length < 2)
                {
                    return null;
                }

                bool isProtected = lines[0].Trim().Equals("protected=True", StringComparison.OrdinalIgnoreCase)
                    || lines[0].Trim().Equals("protected=true", StringComparison.OrdinalIgnoreCase);

                byte[] storedBytes = System.Convert.FromBase64String(lines[1].Trim());
                byte[] payloadBytes;
                if (isProtected)
                {
                    string reason;
                    if (!TryUnprotectBytes(storedBytes, out payloadBytes, out reason))
                    {
                        LogTokenStoreUnprotectFailureOnce(reason);
                        return null;
                    }
                    // Resetting the flag lets a later failure be logged again.
                    tokenStoreUnprotectFailureLogged = false;
                }
                else
                {
                    LogTokenStoreUnprotectFailureOnce("The token file is not encrypted. Clear OAuth and reconnect; RTI will not use unprotected stored credentials.");
                    return null;
                }

                string payload = System.Text.Encoding.UTF8.GetString(payloadBytes);
                Dictionary<string, string> values = ParsePayload(payload);

                RepoTwitchOAuthTokenData tokenData = new RepoTwitchOAuthTokenData
                {
                    StoreGeneration = storeGeneration,
                    AccessToken = DecodeValue(GetValue(values, "access_token")),
                    RefreshToken = DecodeValue(GetValue(values, "refresh_token")),
                    TokenType = DecodeValue(GetValue(values, "token_type")),
                    Scope = DecodeValue(GetValue(values, "scope")),
                    ClientId = DecodeValue(GetValue(values, "client_id")),
                    UserLogin = DecodeValue(GetValue(values, "user_login")),
                    UserId = DecodeValue(GetValue(values, "user_id"))
                };

                // A missing or unreadable expiry leaves ExpiresAtUtc at its default value.
                if (DateTime.TryParse(GetValue(values, "expires_at_utc"), out DateTime expiresAtUtc))
                {
                    tokenData.ExpiresAtUtc = expiresAtUtc.ToUniversalTime();
                }

                return tokenData;
            }
            catch (Exception ex)
            {
                // Any read, base64, decrypt or parse error becomes a warning and a null result,
                // which callers treat as no stored token.
                Plugin.Log.LogWarning("Failed to load RTI Twitch OAuth token store: " + ex.Message);
                return null;
            }
        }

        public static void Clear()
        {
            lock (StoreLock)
            {
                // Raising the generation blocks Save for tokens handed out earlier. Setting
                // cacheLoaded to true means the store reports no token for this session even if
                // deleting the file fails.
                storeGeneration++;
                cachedToken = null;
                cacheLoaded = true;
                try
                {
                    if (System.IO.File.Exists(TokenFilePath))
                        System.IO.File.Delete(TokenFilePath);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("RTI cleared credentials for this session but could not delete the token file: " + ex.Message);
                }
            }
        }

        private static Dictionary<string, string> ParsePayload(string payload)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            // Splitting on both '\n' and '\r' and dropping empty entries accepts CRLF line
            // endings.
            string[] lines = payload.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                // Splits at the first '=', so base64 padding stays in the value. Lines with no key
                // before '=' are skipped, and a later duplicate key overwrites an earlier one.
                int equalsIndex = line.IndexOf('=');
                if (equalsIndex <= 0)
                {
                    continue;
                }

                string key = line.Substring(0, equalsIndex).Trim();
                string value = line.Substring(equalsIndex + 1).Trim();
                values[key] = value;
            }

            return values;
        }

        private static string GetValue(Dictionary<string, string> values, string key)
        {
            return values.TryGetValue(key, out string value) ? value ?? "" : "";
        }

        private static string EncodeValue(string value)
        {
            return System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value ?? ""));
        }

        private static string DecodeValue(string value)
        {
            // Blank text and bad base64 both decode to "", so one damaged field becomes empty
            // instead of failing the whole load.
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            try
            {
                return System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(value));
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Finds ProtectedData by name at run time and calls Protect(data, null, CurrentUser).
        /// Every failure inside the try, including its own throws, is logged and then rethrown at
        /// the end as one InvalidOperationException.
        /// </summary>
        private static byte[] ProtectBytesIfPossible(byte[] data, out bool protectedWithUserScope)
        {
            protectedWithUserScope = false;
            try
            {
                Type protectedDataType = FindType("System.Security.Cryptography.ProtectedData");
                Type dataProtectionScopeType = FindType("System.Security.Cryptography.DataProtectionScope");
                if (protectedDataType == null || dataProtectionScopeType == null)
                    throw new InvalidOperationException("Windows current-user encryption is unavailable; no token was saved.");

                MethodInfo protectMethod = protectedDataType.GetMethod(
                    "Protect",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(byte[]), typeof(byte[]), dataProtectionScopeType },
                    null);

                if (protectMethod == null)
                    throw new InvalidOperationException("Windows current-user encryption is unavailable; no token was saved.");

                object currentUserScope = Enum.Parse(dataProtectionScopeType, "CurrentUser");
                object protectedValue = protectMethod.Invoke(null, new object[] { data, null, currentUserScope });
                byte[] protectedBytes = protectedValue as byte[];
                if (protectedBytes != null)
                {
                    protectedWithUserScope = true;
                    return protectedBytes;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not protect RTI OAuth token with current-user encryption: " + ex.Message);
            }

            throw new InvalidOperationException("Windows current-user encryption is unavailable; no token was saved.");
        }

        private static bool TryUnprotectBytes(byte[] data, out byte[] unprotectedBytes, out string report)
        {
            unprotectedBytes = Array.Empty<byte>();
            report = "";

            try
            {
                Type protectedDataType = FindType("System.Security.Cryptography.ProtectedData");
                Type dataProtectionScopeType = FindType("System.Security.Cryptography.DataProtectionScope");

                if (protectedDataType == null || dataProtectionScopeType == null)
                {
                    report = "Windows current-user encryption types could not be resolved.";
                    return false;
                }

                MethodInfo unprotectMethod = protectedDataType.GetMethod(
                    "Unprotect",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(byte[]), typeof(byte[]), dataProtectionScopeType },
                    null);

                if (unprotectMethod == null)
                {
                    report = "ProtectedData.Unprotect could not be resolved.";
                    return false;
                }

                // The null entropy and CurrentUser scope match the call in ProtectBytesIfPossible,
                // and Unprotect needs both to match.
                object currentUserScope = Enum.Parse(dataProtectionScopeType, "CurrentUser");
                object unprotectedValue = unprotectMethod.Invoke(null, new object[] { data, null, currentUserScope });
                byte[] unprotectedBytesFromMethod = unprotectedValue as byte[];
                if (unprotectedBytesFromMethod != null)
                {
                    unprotectedBytes = unprotectedBytesFromMethod;
                    return true;
                }

                report = "ProtectedData.Unprotect returned no byte array.";
                return false;
            }
            catch (TargetInvocationException tex)
            {
                // Reflection wraps exceptions thrown by Unprotect, so the inner exception carries
                // the real reason.
                var inner = tex.InnerException;
                report = inner != null ? inner.Message : tex.Message;
                return false;
            }
            catch (Exception ex)
            {
                report = ex.Message;
                return false;
            }
        }

        private static void LogTokenStoreUnprotectFailureOnce(string report)
        {
            if (tokenStoreUnprotectFailureLogged)
            {
                return;
            }

            tokenStoreUnprotectFailureLogged = true;
            Plugin.Log.LogWarning("Failed to load protected RTI Twitch OAuth token store: " + (string.IsNullOrWhiteSpace(report) ? "unknown decryption failure" : report));
        }

        /// <summary>
        /// Tries, in order: a plain Type.GetType, assembly-qualified names for each candidate, an
        /// explicit Assembly.Load of each candidate, and finally a scan of every loaded assembly.
        /// It returns null if none of them finds the type.
        /// </summary>
        private static Type FindType(string typeName)
        {
            Type direct = Type.GetType(typeName);
            if (direct != null)
            {
                return direct;
            }

            string[] assemblyCandidates =
            {
                "System.Security",
                "System.Security.Cryptography.ProtectedData"
            };

            foreach (string assemblyName in assemblyCandidates)
            {
                Type fromAssembly = Type.GetType(typeName + ", " + assemblyName, false);
                if (fromAssembly != null)
                {
                    return fromAssembly;
                }

                try
                {
                    Assembly assembly = Assembly.Load(assemblyName);
                    Type loadedType = assembly.GetType(typeName, false);
                    if (loadedType != null)
                    {
                        return loadedType;
                    }
                }
                catch
                {
                }
            }

            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type loadedType = assembly.GetType(typeName);
                if (loadedType != null)
                {
                    return loadedType;
                }
            }

            return null;
        }
    }
}
