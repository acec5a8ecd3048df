/*
 * Persists a single auth state (access token, refresh token, email and save time) as one JSON file
 * at the path from DesktopHostPaths. The file is encrypted with Windows DPAPI for the current user
 * and carries a "dpapi:" prefix. The public methods catch the file, access, encryption and parse
 * errors they expect, log them, and return null or do nothing, so callers see a failed load as
 * having no session. LoadToken and LoadRefreshToken read single fields through LoadState.
 * SaveState replaces the whole file, and ClearToken deletes it.
 */
using System;
using System.IO;
using System.Net.Http;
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
        /// Marks content written by Protect; Unprotect rejects a file without it rather than
        /// reading plaintext JSON.
        /// </summary>
        private const string ProtectedPrefix = "dpapi:";

        public class AuthState
        {
            [JsonProperty("token")]
            public string Token { get; set; }

            [JsonProperty("refreshToken")]
            public string RefreshToken { get; set; }

            [JsonProperty("email")]
            public string Email { get; set; }

            /// <summary>
            /// SaveState sets this explicitly. If a loaded file lacks the field, the load time is
            /// reported instead.
            /// </summary>
            [JsonProperty("storedAtUtc")]
            public DateTime StoredAtUtc { get; set; } = DateTime.UtcNow;
        }

        public static string LoadToken()
        {
            try
            {
                var state = LoadState();
                return state != null ? state.Token : null;
            }
            catch (Exception ex) when (
                ex is IOException ||
                ex is UnauthorizedAccessException ||
                ex is System.Security.SecurityException)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to load stored auth token", ex);
                return null;
            }
        }

        public static string LoadRefreshToken()
        {
            try
            {
                var state = LoadState();
                return state != null ? state.RefreshToken : null;
            }
            catch (Exception ex) when (
                ex is IOException ||
                ex is UnauthorizedAccessException ||
                ex is System.Security.SecurityException)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to load stored refresh token", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns null for a missing or blank file, for content lacking the protected form or not
        /// decryptable by this Windows user, and for JSON that parses to null. Decrypt, decode,
        /// I/O, access and parse failures are logged instead of thrown.
        /// </summary>
        public static AuthState LoadState()
        {
            try
            {
                var tokenPath = GetTokenPath();
                if (!File.Exists(tokenPath)) return null;

                // Trimmed so surrounding whitespace does not break the prefix check.
                var json = File.ReadAllText(tokenPath).Trim();
                if (string.IsNullOrWhiteSpace(json))
                {
                    return null;
                }

                string plainTextJson;
                try
                {
                    plainTextJson = Unprotect(json);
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

                if (string.IsNullOrWhiteSpace(plainTextJson))
                {
                    return null;
                }

                var state = JsonConvert.DeserializeObject<AuthState>(plainTextJson);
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
        /// A blank token is ignored without touching the file, so this cannot clear a session;
        /// ClearToken does that. Otherwise the directory is created if needed and the file replaced
        /// in full, so a null refresh token or email here erases any earlier value.
        /// </summary>
        public static void SaveState(string token, string email, string refreshToken = null)
        {
            if (string.IsNullOrWhiteSpace(token)) return;

            try
            {
                var tokenPath = GetTokenPath();
                var dir = Path.GetDirectoryName(tokenPath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var payload = new AuthState
                {
                    Token = token,
                    RefreshToken = refreshToken,
                    Email = email,
                    StoredAtUtc = DateTime.UtcNow
                };

                var json = JsonConvert.SerializeObject(payload);
                var protectedJson = Protect(json);
                File.WriteAllText(tokenPath, protectedJson);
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
        /// A missing file is a no-op. Failures are only logged, so the file may still exist
        /// afterwards.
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
        /// Uses DPAPI with CurrentUser scope and no extra entropy, so only the same Windows user
        /// account can decrypt the result. The output is the prefix followed by the base64 of the
        /// ciphertext.
        /// </summary>
        private static string Protect(string plaintext)
        {
            var plainBytes = Encoding.UTF8.GetBytes(plaintext);
            var encryptedBytes = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
            return ProtectedPrefix + Convert.ToBase64String(encryptedBytes);
        }

        /// <summary>
        /// Throws FormatException for a missing prefix or bad base64, and CryptographicException
        /// when DPAPI cannot decrypt, as under another user. LoadState turns both into a null
        /// state.
        /// </summary>
        private static string Unprotect(string payload)
        {
            if (!payload.StartsWith(ProtectedPrefix, StringComparison.Ordinal))
            {
                throw new FormatException("Auth state is not protected.");
            }

            var encryptedBytes = Convert.FromBase64String(payload.Substring(ProtectedPrefix.Length));
            var plainBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainBytes);
        }
    }
}
