/*
 * Stores one sign-in state (access token, refresh token, email and save time) as JSON in a single
 * file under the path from DesktopHostPaths. The JSON is encrypted with Windows DPAPI for the
 * current user and written as a prefixed Base64 string. Read, write and delete failures are logged
 * and swallowed, so callers see null or a silent no-op instead of an exception. Each save replaces
 * the whole file, and ClearToken deletes it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using EVMENIX.Civil3D.Common.Configuration;
using EVMENIX.Civil3D.Common.Loggers;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Auth
{
    public static class AuthTokenStore
    {
        private const string TokenFileName = "auth_token.json";
        /// <summary>
        /// Marks content written by Protect; Unprotect rejects any file that lacks it, so
        /// unencrypted JSON is never loaded.
        /// </summary>
        private const string ProtectedPrefix = "dpapi:";

        /// <summary>
        /// Gives only the access token of the loaded state, or null when there is no state.
        /// </summary>
        public static string LoadToken()
        {
            try
            {
                return LoadState()?.Token;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to load stored auth token", ex);
                return null;
            }
        }

        public static string LoadRefreshToken()
        {
            try
            {
                return LoadState()?.RefreshToken;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to load stored refresh token", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns null for a missing or blank file, content that cannot be decrypted or decoded,
        /// IO, access or security errors, and JSON that does not parse, logging the error in each
        /// failure case.
        /// </summary>
        public static AuthState LoadState()
        {
            try
            {
                var path = GetTokenPath();
                if (!File.Exists(path))
                {
                    return null;
                }

                var raw = File.ReadAllText(path).Trim();
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return null;
                }

                string json;
                try
                {
                    // With CurrentUser scope, a file written under another Windows account cannot
                    // be decrypted and fails here with a CryptographicException.
                    json = Unprotect(raw);
                }
                catch (CryptographicException ex)
                {
                    WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to decrypt stored auth state", ex);
                    return null;
                }
                catch (FormatException ex)
                {
                    WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to decode stored auth state", ex);
                    return null;
                }

                if (string.IsNullOrWhiteSpace(json))
                {
                    return null;
                }

                var state = JsonConvert.DeserializeObject<AuthState>(json);
                if (state == null)
                {
                    return null;
                }

                return state;
            }
            catch (IOException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to load stored auth state", ex);
                return null;
            }
            catch (UnauthorizedAccessException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to load stored auth state", ex);
                return null;
            }
            catch (System.Security.SecurityException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to load stored auth state", ex);
                return null;
            }
            catch (JsonException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to parse stored auth state", ex);
                return null;
            }
        }

        /// <summary>
        /// A blank token makes this a no-op, so it cannot be used to clear state; ClearToken does
        /// that. Write and encryption errors are only logged, and the caller cannot tell that
        /// saving failed.
        /// </summary>
        public static void SaveState(string token, string email, string refreshToken = null)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return;
            }

            try
            {
                var path = GetTokenPath();
                var dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir))
                {
                    // Makes the folder on first save, since File.WriteAllText does not create
                    // missing folders.
                    Directory.CreateDirectory(dir);
                }

                var payload = new AuthState
                {
                    Token = token,
                    RefreshToken = refreshToken,
                    Email = email,
                    StoredAtUtc = DateTime.UtcNow
                };

                var json = JsonConvert.SerializeObject(payload);
                var protectedPayload = Protect(json);
                // Replaces the whole file, so a field passed as null is erased on disk rather than
                // kept.
                File.WriteAllText(path, protectedPayload);
            }
            catch (IOException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to persist auth state", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to persist auth state", ex);
            }
            catch (System.Security.SecurityException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to persist auth state", ex);
            }
            catch (CryptographicException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to encrypt auth state", ex);
            }
        }

        /// <summary>
        /// A missing file is no error; delete failures are logged and the file may stay.
        /// </summary>
        public static void ClearToken()
        {
            try
            {
                var path = GetTokenPath();
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to clear stored auth token", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to clear stored auth token", ex);
            }
            catch (System.Security.SecurityException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to clear stored auth token", ex);
            }
        }

        private static string GetTokenPath()
        {
            return DesktopHostPaths.GetAuthTokenPath();
        }

        /// <summary>
        /// DPAPI is called with no extra entropy, so only the Windows user account is needed to
        /// decrypt.
        /// </summary>
        private static string Protect(string plaintext)
        {
            var data = Encoding.UTF8.GetBytes(plaintext);
            var cipher = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
            return ProtectedPrefix + Convert.ToBase64String(cipher);
        }

        /// <summary>
        /// Reverses Protect: removes the prefix, decodes the Base64, decrypts it and reads the
        /// bytes as UTF-8.
        /// </summary>
        private static string Unprotect(string payload)
        {
            if (!payload.StartsWith(ProtectedPrefix, StringComparison.Ordinal))
            {
                throw new FormatException("Auth state is not protected.");
            }

            var bytes = Convert.FromBase64String(payload.Substring(ProtectedPrefix.Length));
            var plain = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }

        /// <summary>
        /// The JsonProperty names fix the camelCase keys in the file. StoredAtUtc defaults to the
        /// creation time, which SaveState also sets.
        /// </summary>
        public class AuthState
        {
            [JsonProperty("token")]
            public string Token { get; set; }

            [JsonProperty("refreshToken")]
            public string RefreshToken { get; set; }

            [JsonProperty("email")]
            public string Email { get; set; }

            [JsonProperty("storedAtUtc")]
            public DateTime StoredAtUtc { get; set; } = DateTime.UtcNow;
        }
    }
}
