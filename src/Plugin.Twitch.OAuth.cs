/*
 * Runs a Twitch browser login through the implicit token flow and keeps the stored token checked
 * against Twitch's validate endpoint at startup and then hourly. StartNewOAuth clears the stored
 * token and creates a random state value. It then starts a local HttpListener thread on port 7778
 * and opens the authorize URL in the browser. Twitch sends the browser back to /oauth/callback,
 * whose page script forwards the returned parameters to /oauth/complete, where HandleOAuthComplete
 * checks the state, validates and saves the token, and restarts the EventSub connection. OAuthLock
 * guards the state string and listener fields, TokenValidationLock guards the single-validation
 * flag, and Shutdown's oauthStopped flag blocks later flows and validations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;

namespace RepoTwitchIntegration
{
    public static class RepoTwitchOAuthManager
    {
        /// <summary>
        /// Taken by Shutdown, StartNewOAuth, ClearOAuth and both phases of HandleOAuthComplete, so
        /// the state string, the listener fields and oauthStopped change together.
        /// </summary>
        private static readonly object OAuthLock = new object();
        /// <summary>
        /// Kept apart from OAuthLock so that starting or ending a validation never waits on a login
        /// flow that holds OAuthLock.
        /// </summary>
        private static readonly object TokenValidationLock = new object();
        private const string RtiClientId = "YOUR_TWITCH_CLIENT_ID";
        /// <summary>
        /// Both Twitch URLs pass through RtiTwitchEndpoints.Map once, at type initialisation, and
        /// the mapped strings are what requests and the authorize URL use.
        /// </summary>
        private static readonly string AuthorizationEndpoint = RtiTwitchEndpoints.Map("https://id.twitch.tv/oauth2/authorize");
        /// <summary>
        /// Must agree with OAuthListenerPrefix's host and port and with the /oauth/callback path
        /// routed in HandleOAuthRequest, or the browser's return lands nowhere.
        /// </summary>
        private const string OAuthRedirectUri = "http://localhost:7778/oauth/callback";
        private const string OAuthListenerPrefix = "http://localhost:7778/";
        /// <summary>
        /// Space-separated. Sent as the scope parameter in BuildAuthorizeUrl and split again in
        /// HasRequiredScopes, so a validated token must carry every entry listed here.
        /// </summary>
        private const string TwitchIntegrationScopes = "channel:read:redemptions bits:read";
        private static readonly string TokenValidateEndpoint = RtiTwitchEndpoints.Map("https://id.twitch.tv/oauth2/validate");
        private const int FallbackTokenLifetimeSeconds = 14400;

        /// <summary>
        /// Holds the random value for the current login flow; empty means no /oauth/complete
        /// request is accepted. It is emptied on the first matching completion, so a repeated
        /// request gets 403.
        /// </summary>
        private static string currentOAuthState = "";
        /// <summary>
        /// Created at most once by StartHourlyStoredOAuthValidation and disposed by Shutdown.
        /// </summary>
        private static Timer oauthValidationTimer;
        /// <summary>
        /// Guarded by TokenValidationLock; true from TryBeginTokenValidation until the queued
        /// work's finally block calls EndTokenValidation.
        /// </summary>
        private static bool tokenValidationInProgress;
        /// <summary>
        /// Set by Shutdown and not cleared anywhere in this class. It is volatile because the
        /// listener thread, thread-pool work and the main thread all read it.
        /// </summary>
        private static volatile bool oauthStopped;
        /// <summary>
        /// One hour in milliseconds, used both as the first delay and as the period.
        /// </summary>
        private const int OAuthValidationIntervalMilliseconds = 3600000;

        private static HttpListener oauthListener;
        private static Thread oauthListenerThread;
        /// <summary>
        /// Volatile because OAuthListenLoop reads it on the listener thread while the menu and
        /// status methods read it on other threads.
        /// </summary>
        private static volatile bool oauthListenerRunning;
        /// <summary>
        /// Counts handlers that are queued or running; it is only changed through Interlocked, and
        /// OAuthListenLoop keeps it at two or less.
        /// </summary>
        private static int activeOAuthHandlers;

        internal static void Shutdown()
        {
            lock (OAuthLock)
            {
                // Set before the listener is stopped, so a completion that takes OAuthLock after
                // this block sees oauthStopped and is refused.
                oauthStopped = true;
                currentOAuthState = "";
                StopLocalOAuthListener();
                // Disposing stops further hourly ticks. A validation that is already queued still
                // finishes, but TryBeginTokenValidation refuses new ones once oauthStopped is set.
                oauthValidationTimer?.Dispose();
                oauthValidationTimer = null;
                RepoTwitchTokenStore.InvalidatePendingValidation();
            }
        }

        public static void Initialize()
        {
            // Both the startup check and the timer start before the enabled check, so stored
            // tokens are validated and refreshed even while the integration is disabled.
            ValidateStoredOAuthOnStartup();
            StartHourlyStoredOAuthValidation();
            if (!RepoTwitchTriggerOptions.TwitchIntegrationEnabled)
            {
                Plugin.Log.LogInfo("RTI Twitch Integration is disabled.");
                return;
            }

            // The startup validation runs on the thread pool, so this check reads the store as it
            // was before that validation finished.
            if (!RepoTwitchTokenStore.HasStoredToken())
            {
                Plugin.Log.LogWarning(
                    "RTI Twitch Integration is enabled, but no Twitch OAuth token is stored. Run rti-oauth-new.");
                return;
            }

            Plugin.Log.LogInfo(
                "RTI Twitch Integration is enabled and a stored Twitch OAuth token exists. Twitch Redeems EventSub connection will be started.");
        }

        /// <summary>
        /// Returns at once; the network call runs on the thread pool. The flag from
        /// TryBeginTokenValidation allows one validation at a time, and the finally block releases
        /// it even on the early return when nothing is stored.
        /// </summary>
        public static void ValidateStoredOAuthNow(string reason)
        {
            if (!TryBeginTokenValidation(reason))
                return;

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    RepoTwitchOAuthTokenData tokenData = RepoTwitchTokenStore.Load();
                    if (tokenData == null)
                        return;

                    string message;
                    // A failed validation only logs here; the stored token record is left as it
                    // was.
                    if (TryValidateAndUpdateToken(tokenData, out message))
                    {
                        Plugin.Log.LogInfo(
                            "RTI Twitch OAuth token validated. Reason: " + reason + ". " + message);

                        // EventSub is started from the Unity main thread through
                        // MainThreadDispatcher rather than from this pool thread.
                        MainThreadDispatcher.Enqueue(() =>
                        {
                            // Skips the start if the store's Generation has moved on since Load,
                            // so a result read before the store changed does not start a
                            // connection for it.
                            if (tokenData.StoreGeneration == RepoTwitchTokenStore.Generation)
                                RepoTwitchRedeemEventSubManager.EnsureStartedAfterOAuthAvailable();
                        });
                    }
                    else
                    {
                        Plugin.Log.LogWarning(
                            "RTI Twitch OAuth validation failed: " + message);
                    }
                }
                finally
                {
                    EndTokenValidation();
                }
            });
        }

        private static void ValidateStoredOAuthOnStartup()
        {
            ValidateStoredOAuthNow("startup validation");
        }

        private static void StartHourlyStoredOAuthValidation()
        {
            // Guards against a second timer; the first tick comes after a full hour because
            // ValidateStoredOAuthOnStartup already covers the first check.
            if (oauthValidationTimer != null)
                return;

            // The Timer callback runs on a pool thread and only queues another work item through
            // ValidateStoredOAuthNow, so ticks never block each other.
            oauthValidationTimer = new Timer(
                _ => ValidateStoredOAuthNow("hourly validation"),
                null,
                OAuthValidationIntervalMilliseconds,
                OAuthValidationIntervalMilliseconds);

            Plugin.Log.LogInfo("RTI Twitch OAuth hourly validation enabled.");
        }

        private static bool TryBeginTokenValidation(string reason)
        {
            lock (TokenValidationLock)
            {
                // Also refuses once Shutdown has set oauthStopped; in both cases the caller then
                // does nothing.
                if (oauthStopped || tokenValidationInProgress)
                {
                    Plugin.Log.LogInfo(
                        "RTI Twitch OAuth validation skipped because another validation is already running. Reason: " + reason);
                    return false;
                }

                tokenValidationInProgress = true;
                return true;
            }
        }

        private static void EndTokenValidation()
        {
            lock (TokenValidationLock)
            {
                tokenValidationInProgress = false;
            }
        }

        /// <summary>
        /// Sends a blocking GET to the validate endpoint with an "OAuth" authorization header and
        /// reads the response fields with the regex helpers below. It rejects the token if the
        /// client_id differs, if expires_in is missing or not positive, or if any required scope is
        /// absent. Otherwise it overwrites identity, scope and expiry on tokenData and saves it.
        /// For example, expires_in 5000 read at 12:00:00 UTC sets ExpiresAtUtc to 13:23:20. It is
        /// called from thread-pool work and from listener handlers, never holding a lock.
        /// </summary>
        private static bool TryValidateAndUpdateToken(RepoTwitchOAuthTokenData tokenData, out string validationMessage)
        {
            validationMessage = "";

            if (tokenData == null || string.IsNullOrWhiteSpace(tokenData.AccessToken))
            {
                validationMessage = "No stored access token was available.";
                return false;
            }

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(TokenValidateEndpoint);
                request.Method = "GET";
                // Ten-second limits on connect and on read, so a stalled Twitch response cannot
                // hold the validation flag or a listener handler indefinitely.
                request.Timeout = 10000;
                request.ReadWriteTimeout = 10000;
                request.Headers["Authorization"] = "OAuth " + tokenData.AccessToken;

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream responseStream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(responseStream))
                {
                    string json = reader.ReadToEnd();

                    string validatedClientId = ExtractJsonString(json, "client_id");
                    string validatedUserLogin = ExtractJsonString(json, "login");
                    string validatedUserId = ExtractJsonString(json, "user_id");
                    // The -1 fallback makes a missing or non-numeric expires_in fail the expiry
                    // check below.
                    int expiresIn = ExtractJsonInt(json, "expires_in", -1);
                    List<string> validatedScopes = ExtractJsonStringArray(json, "scopes");

                    // Case-insensitive ordinal comparison against the built-in client ID; a token
                    // issued for another application is rejected before anything is saved.
                    if (!string.Equals(validatedClientId, RtiClientId, StringComparison.OrdinalIgnoreCase))
                    {
                        validationMessage =
                            "Stored token belongs to a different Twitch application.";
                        return false;
                    }

                    if (expiresIn <= 0)
                    {
                        validationMessage = "Twitch did not return a valid expiry time.";
                        return false;
                    }

                    if (!HasRequiredScopes(validatedScopes))
                    {
                        validationMessage =
                            "Stored token is missing required Twitch permissions. Reconnect Twitch with rti-oauth-new.";
                        return false;
                    }

                    tokenData.ClientId = validatedClientId;
                    tokenData.UserLogin = validatedUserLogin;
                    tokenData.UserId = validatedUserId;
                    // Scopes are re-joined with single spaces, the same format as
                    // TwitchIntegrationScopes.
                    tokenData.Scope = string.Join(" ", validatedScopes.ToArray());
                    // The expiry is computed from this machine's clock at validation time, so each
                    // successful validation moves it forward.
                    tokenData.ExpiresAtUtc = DateTime.UtcNow.AddSeconds(expiresIn);

                    // Save runs only after every check has passed, so a rejected token is never
                    // written by this method.
                    RepoTwitchTokenStore.Save(tokenData);
                    validationMessage =
                        "User: " + (string.IsNullOrWhiteSpace(validatedUserLogin) ? "unknown" : validatedUserLogin) +
                        ", expires at UTC: " + tokenData.ExpiresAtUtc.ToString("yyyy-MM-dd HH:mm:ss");
                    return true;
                }
            }
            catch (WebException ex)
            {
                // GetResponse throws WebException for non-success status codes as well as for
                // network failures. ex.Response is null for the latter, and the using block
                // accepts null.
                using (WebResponse response = ex.Response)
                {
                    HttpWebResponse httpResponse = response as HttpWebResponse;

                    // 401 is reported as a rejected token; anything else, such as a timeout, DNS
                    // failure or server error, is reported as a contact failure.
                    if (httpResponse != null &&
                        httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        validationMessage =
                            "Stored token has expired, was revoked, or is no longer accepted by Twitch.";
                    }
                    else
                    {
                        validationMessage =
                            "Could not contact Twitch to validate the stored token: " + ex.Message;
                    }
                }

                return false;
            }
            catch (Exception e)
            {
                validationMessage =
                    "Token validation failed: " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// A null list fails. Blank entries are dropped and the others are trimmed and compared
        /// case-insensitively, and extra granted scopes are allowed. For example, ["bits:read",
        /// "channel:read:redemptions", "chat:read"] passes, while ["bits:read"] fails on
        /// channel:read:redemptions.
        /// </summary>
        private static bool HasRequiredScopes(List<string> scopes)
        {
            if (scopes == null)
                return false;

            HashSet<string> granted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string scope in scopes)
            {
                if (!string.IsNullOrWhiteSpace(scope))
                    granted.Add(scope.Trim());
            }

            string[] required = TwitchIntegrationScopes.Split(
                new[] { ' ' },
                StringSplitOptions.RemoveEmptyEntries);

            foreach (string scope in required)
            {
                if (!granted.Contains(scope))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Finds a string value by regex rather than a JSON parser. The first "key": "value"
        /// anywhere in the text wins, the key matches case-insensitively, and backslash escapes
        /// inside the value are allowed. For example, {"login":"abc"} gives "abc", and a missing
        /// key or a non-string value gives "".
        /// </summary>
        private static string ExtractJsonString(string json, string key)
        {
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(key))
                return "";

            Match match = Regex.Match(
                json,
                "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"(?<value>(?:\\\\.|[^\"])*)\"",
                RegexOptions.IgnoreCase);

            if (!match.Success)
                return "";

            // Regex.Unescape turns escape sequences such as \" and \n in the captured text into
            // the characters they stand for.
            return Regex.Unescape(match.Groups["value"].Value);
        }

        /// <summary>
        /// Matches only unsigned digits after the key. For example, "expires_in": 5000 gives 5000,
        /// while a negative, quoted or missing value gives fallback.
        /// </summary>
        private static int ExtractJsonInt(string json, string key, int fallback)
        {
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(key))
                return fallback;

            Match match = Regex.Match(
                json,
                "\"" + Regex.Escape(key) + "\"\\s*:\\s*(?<value>\\d+)",
                RegexOptions.IgnoreCase);

            if (!match.Success)
                return fallback;

            int value;
            // Digits too large for int fail TryParse and also fall back.
            if (int.TryParse(match.Groups["value"].Value, out value))
                return value;

            return fallback;
        }

        /// <summary>
        /// Takes the text between the key's "[" and the first following "]"; Singleline lets the
        /// match span newlines. It then collects each quoted item inside, unescaped, and drops
        /// blank ones. For example, "scopes": ["bits:read", "channel:read:redemptions"] gives two
        /// entries. An empty array, or a key whose value is not an array, gives an empty list,
        /// which HasRequiredScopes rejects.
        /// </summary>
        private static List<string> ExtractJsonStringArray(string json, string key)
        {
            List<string> values = new List<string>();

            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(key))
                return values;

            Match arrayMatch = Regex.Match(
                json,
                "\"" + Regex.Escape(key) + "\"\\s*:\\s*\\[(?<values>.*?)\\]",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            if (!arrayMatch.Success)
                return values;

            string arrayText = arrayMatch.Groups["values"].Value;
            MatchCollection itemMatches = Regex.Matches(
                arrayText,
                "\"(?<value>(?:\\\\.|[^\"])*)\"");

            foreach (Match item in itemMatches)
            {
                string value = Regex.Unescape(item.Groups["value"].Value);
                if (!string.IsNullOrWhiteSpace(value))
                    values.Add(value);
            }

            return values;
        }

        public static void StartNewOAuth()
        {
            // Config is re-read from disk first so settings edited while the game runs apply to
            // this login.
            Plugin.ReloadConfigFromDisk("OAuth start");

            lock (OAuthLock)
            {
                if (oauthStopped)
                    return;

                // EventSub is stopped and the stored token cleared before the new flow, so the old
                // token is gone even if the browser login is never finished.
                RepoTwitchRedeemEventSubManager.Stop();

                StopLocalOAuthListener();
                RepoTwitchTokenStore.Clear();

                // The "N" format gives 32 hex digits with no hyphens. It goes into the authorize
                // URL and must come back unchanged to /oauth/complete.
                currentOAuthState = Guid.NewGuid().ToString("N");

                // The listener must be running before the browser opens, or Twitch's redirect
                // would reach a closed port. On failure StartLocalOAuthListener has already logged
                // the error and shown the on-screen message.
                if (!StartLocalOAuthListener())
                {
                    return;
                }

                string authorizeUrl = BuildAuthorizeUrl(currentOAuthState);

                Plugin.Log.LogInfo(
                    "Starting RTI Twitch OAuth browser flow.");

                Plugin.Log.LogInfo(
                    "Opening Twitch OAuth page.");

                OpenUrl(authorizeUrl);
            }
        }

        /// <summary>
        /// Empties the state first, so a completion request still in flight gets 403. Unlike
        /// StartNewOAuth, it does not check oauthStopped.
        /// </summary>
        public static void ClearOAuth()
        {
            lock (OAuthLock)
            {
                currentOAuthState = "";
                StopLocalOAuthListener();
                RepoTwitchTokenStore.Clear();
                RepoTwitchRedeemEventSubManager.Stop();
            }

            Plugin.Log.LogInfo("RTI Twitch OAuth data cleared.");
        }

        /// <summary>
        /// Reads only the stored record and makes no network call. The checks run in order, and the
        /// first failing one sets the report.
        /// </summary>
        public static bool IsOAuthConnected(out string report)
        {
            report = "";

            RepoTwitchOAuthTokenData tokenData = RepoTwitchTokenStore.Load();

            if (tokenData == null)
            {
                report = "No stored RTI OAuth token was found.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(tokenData.AccessToken))
            {
                report = "The stored RTI OAuth access token was blank.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(tokenData.UserId))
            {
                report = "The stored RTI OAuth broadcaster user ID was blank.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(tokenData.UserLogin))
            {
                report = "The stored RTI OAuth broadcaster login was blank.";
                return false;
            }

            if (tokenData.IsExpiredOrNearlyExpired)
            {
                report = "The stored RTI OAuth token is expired or nearly expired.";
                return false;
            }

            report = "RTI OAuth is connected as " + tokenData.UserLogin + ".";
            return true;
        }

        public static string GetMenuStatusText()
        {
            RepoTwitchOAuthTokenData tokenData = RepoTwitchTokenStore.Load();

            // Uses the same conditions as IsOAuthConnected, without the reports.
            bool hasValidToken =
                tokenData != null &&
                !string.IsNullOrWhiteSpace(tokenData.AccessToken) &&
                !string.IsNullOrWhiteSpace(tokenData.UserId) &&
                !string.IsNullOrWhiteSpace(tokenData.UserLogin) &&
                !tokenData.IsExpiredOrNearlyExpired;

            string oauthStatus;
            string oauthColor;

            // A running listener shows the waiting state only while no valid token exists. A valid
            // token shows CONNECTED even while the listener is still open.
            if (oauthListenerRunning && !hasValidToken)
            {
                oauthStatus = "WAITING FOR LOGIN";
                oauthColor = "#FFD84A";
            }
            else if (hasValidToken)
            {
                oauthStatus = "CONNECTED";
                oauthColor = "#55FF55";
            }
            else
            {
                oauthStatus = "NOT CONNECTED";
                oauthColor = "#FF5555";
            }

            // The login is escaped because it goes into rich-text markup alongside the color tags.
            string account =
                tokenData != null && !string.IsNullOrWhiteSpace(tokenData.UserLogin)
                    ? EscapeMenuRichText(tokenData.UserLogin.Trim())
                    : "--";

            RtiRedeemConnectionMenuState redeemState =
                RepoTwitchRedeemEventSubManager.GetMenuConnectionState(hasValidToken);

            string redeemStatus;
            string redeemColor;

            // Any state not listed, including values added to the enum later, is shown as ERROR.
            switch (redeemState)
            {
                case RtiRedeemConnectionMenuState.Connected:
                    redeemStatus = "CONNECTED";
                    redeemColor = "#55FF55";
                    break;
                case RtiRedeemConnectionMenuState.Connecting:
                    redeemStatus = "CONNECTING";
                    redeemColor = "#FFD84A";
                    break;
                case RtiRedeemConnectionMenuState.Reconnecting:
                    redeemStatus = "RECONNECTING";
                    redeemColor = "#FFD84A";
                    break;
                case RtiRedeemConnectionMenuState.WaitingForOAuth:
                    redeemStatus = "WAITING FOR OAUTH";
                    redeemColor = "#FFD84A";
                    break;
                case RtiRedeemConnectionMenuState.Disabled:
                    redeemStatus = "DISABLED";
                    redeemColor = "#AAAAAA";
                    break;
                default:
                    redeemStatus = "ERROR";
                    redeemColor = "#FF5555";
                    break;
            }

            string tokenExpiry = FormatMenuTokenExpiry(tokenData);

            // Builds four lines; the status values are wrapped in <color=...> rich-text tags, and
            // the last line has no trailing newline.
            StringBuilder builder = new StringBuilder();

            builder.Append("OAUTH STATUS: <color=");
            builder.Append(oauthColor);
            builder.Append(">");
            builder.Append(oauthStatus);
            builder.AppendLine("</color>");

            builder.Append("TWITCH ACCOUNT: ");
            builder.AppendLine(account);

            builder.Append("REDEEM CONNECTION: <color=");
            builder.Append(redeemColor);
            builder.Append(">");
            builder.Append(redeemStatus);
            builder.AppendLine("</color>");

            builder.Append("TOKEN EXPIRES: ");
            builder.Append(tokenExpiry);

            return builder.ToString();
        }

        /// <summary>
        /// Treats DateTime.MinValue and MaxValue as no known expiry. Otherwise it rounds the
        /// remaining time up to whole hours and splits it into days and hours. For example, 49.2
        /// hours left gives 50, shown as "2d 2h"; 0.1 hours gives "0d 1h"; and an expiry already
        /// past gives "0d 0h".
        /// </summary>
        private static string FormatMenuTokenExpiry(RepoTwitchOAuthTokenData tokenData)
        {
            if (tokenData == null || tokenData.ExpiresAtUtc == DateTime.MinValue)
                return "--";

            if (tokenData.ExpiresAtUtc == DateTime.MaxValue)
                return "--";

            TimeSpan remaining = tokenData.ExpiresAtUtc - DateTime.UtcNow;
            double totalHours = remaining.TotalHours;
            long displayHours = totalHours <= 0 ? 0L : (long)Math.Ceiling(totalHours);
            long displayDays = displayHours / 24L;
            long remainingHours = displayHours % 24L;

            return displayDays.ToString() + "d " + remainingHours.ToString() + "h";
        }

        /// <summary>
        /// Replaces angle brackets with entity text, so a login cannot open or close a tag in the
        /// menu markup.
        /// </summary>
        private static string EscapeMenuRichText(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";

            return value
                .Replace("<", "&lt;")
                .Replace(">", "&gt;");
        }
        /// <summary>
        /// Lists configuration flags, listener state, the EventSub manager's own report and the
        /// stored token's type, scope and expiry. The access token itself is never written into the
        /// report.
        /// </summary>
        public static string GetStatusReport()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("RTI Twitch OAuth status:");
            sb.AppendLine("  Twitch Integration: " + RepoTwitchTriggerOptions.TwitchIntegrationEnabled);
            sb.AppendLine("  Channel point redeems: " + TwitchRedeemOptions.ChannelPointRedeemsEnabled);
            sb.AppendLine("  Custom power-up redeems: " + TwitchRedeemOptions.CustomPowerUpRedeemsEnabled);
            sb.AppendLine("  Twitch TTS redeem: " + RtiTwitchTtsTriggerOptions.RedeemEnabled);
            sb.AppendLine("  OAuth flow: Browser login");
            sb.AppendLine("  Client ID: built into RTI");
            sb.AppendLine("  Client secret: not used");
            sb.AppendLine("  Redirect URI: http://localhost:7778/oauth/callback");
            sb.AppendLine("  Local OAuth listener running: " + oauthListenerRunning);
            sb.Append(RepoTwitchRedeemEventSubManager.GetStatusReport());

            RepoTwitchOAuthTokenData tokenData = RepoTwitchTokenStore.Load();

            if (tokenData == null)
            {
                sb.AppendLine("  Stored OAuth token: no");
            }
            else
            {
                sb.AppendLine("  Stored OAuth token: yes");
                sb.AppendLine("  Token type: " + tokenData.TokenType);
                sb.AppendLine("  Scope: " + tokenData.Scope);
                sb.AppendLine("  Expires at UTC: " + tokenData.ExpiresAtUtc.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("  Expired or nearly expired: " + tokenData.IsExpiredOrNearlyExpired);
            }

            sb.AppendLine("  Channel point and Custom power-up redeems: " + RepoTwitchRedeemEventSubManager.GetRedeemConnectionSummary());

            return sb.ToString();
        }

        public static void ShowStatusPopup()
        {
            // Reloads config first so the "Mod Config" line matches what is on disk.
            Plugin.ReloadConfigFromDisk("OAuth status popup");

            RepoTwitchOAuthTokenData tokenData = RepoTwitchTokenStore.Load();

            string integrationStatus =
                RepoTwitchTriggerOptions.TwitchIntegrationEnabled
                    ? "Enabled"
                    : "Disabled";

            string loginStatus =
                tokenData == null
                    ? "Not connected"
                    : tokenData.IsExpiredOrNearlyExpired
                        ? "Connected, but token is expired or nearly expired"
                        : "Connected";

            string tokenExpiry = "No stored token";
            if (tokenData != null)
            {
                // The expiry is shown even when it is already past; the loginStatus line above
                // reports that case.
                tokenExpiry =
                    "Token expires: " +
                    tokenData.ExpiresAtUtc.ToString("yyyy-MM-dd HH:mm") +
                    " UTC";
            }

            string browserStatus =
                oauthListenerRunning
                    ? "Waiting for browser login"
                    : "Closed";

            string redeemStatus =
                RepoTwitchRedeemEventSubManager.GetRedeemConnectionSummary();

            string message =
                "RTI Twitch Status\n" +
                "Mod Config: " + integrationStatus + "\n" +
                "Twitch Login: " + loginStatus + "\n" +
                tokenExpiry + "\n" +
                "Login window: " + browserStatus + "\n" +
                "Twitch Redeems: " + redeemStatus;

            ShowCenteredStatus(message);
        }

        /// <summary>
        /// Called with OAuthLock held. HttpListener.Start throws if the prefix cannot be bound, for
        /// example when the port is in use, which leads to the catch block below.
        /// </summary>
        private static bool StartLocalOAuthListener()
        {
            try
            {
                oauthListener = new HttpListener();
                oauthListener.Prefixes.Add(OAuthListenerPrefix);
                oauthListener.Start();

                oauthListenerRunning = true;
                // The loop gets this exact instance, so it ends once the field is replaced or
                // cleared, even if a newer listener is started before the old thread wakes.
                HttpListener activeListener = oauthListener;
                oauthListenerThread = new Thread(() => OAuthListenLoop(activeListener));
                // A background thread does not keep the process alive on exit.
                oauthListenerThread.IsBackground = true;
                oauthListenerThread.Name = "RepoTwitchIntegration_OAuthListener";
                oauthListenerThread.Start();

                Plugin.Log.LogInfo(
                    "RTI OAuth listener started on " + OAuthListenerPrefix);

                return true;
            }
            catch (Exception e)
            {
                oauthListenerRunning = false;
                oauthListener = null;

                Plugin.Log.LogError(
                    "Failed to start RTI OAuth listener: " + e);

                ShowCenteredStatus(
                    "RTI OAuth listener failed.\nCheck the log.");

                return false;
            }
        }

        /// <summary>
        /// Called with OAuthLock held. The running flag is cleared first, so the exception
        /// GetContext throws when the listener is stopped is not logged as an error by
        /// OAuthListenLoop. Errors from Stop and Close are swallowed, and the thread is not joined;
        /// it ends on its own after GetContext fails.
        /// </summary>
        private static void StopLocalOAuthListener()
        {
            oauthListenerRunning = false;

            try
            {
                if (oauthListener != null)
                {
                    if (oauthListener.IsListening)
                    {
                        oauthListener.Stop();
                    }

                    oauthListener.Close();
                }
            }
            catch
            {
            }

            oauthListener = null;
            oauthListenerThread = null;
        }

        private static void OAuthListenLoop(HttpListener activeListener)
        {
            // Each pass blocks in GetContext until a request arrives or the listener is stopped.
            while (oauthListenerRunning && ReferenceEquals(oauthListener, activeListener) && activeListener.IsListening)
            {
                try
                {
                    HttpListenerContext context = activeListener.GetContext();
                    string requestedPath = context.Request.RawUrl ?? "";
                    // URLs longer than 16384 characters are answered with 414 without being
                    // parsed.
                    if (requestedPath.Length > 16384)
                    {
                        context.Response.StatusCode = 414;
                        context.Response.Close();
                        continue;
                    }
                    // Up to two handlers may be queued or running. For example, with two active
                    // the increment gives 3, which is undone and answered with 503.
                    if (Interlocked.Increment(ref activeOAuthHandlers) > 2)
                    {
                        Interlocked.Decrement(ref activeOAuthHandlers);
                        context.Response.StatusCode = 503;
                        context.Response.Close();
                        continue;
                    }

                    try
                    {
                        // The handler's finally block gives back the slot taken above. If queuing
                        // fails or throws, the slot is given back here and the response closed;
                        // the rethrown exception is then logged by the outer catch.
                        if (!ThreadPool.QueueUserWorkItem(_ =>
                            {
                                try { HandleOAuthRequest(context); }
                                finally { Interlocked.Decrement(ref activeOAuthHandlers); }
                            }))
                        {
                            Interlocked.Decrement(ref activeOAuthHandlers);
                            context.Response.Close();
                        }
                    }
                    catch
                    {
                        Interlocked.Decrement(ref activeOAuthHandlers);
                        context.Response.Close();
                        throw;
                    }
                }
                catch (Exception e)
                {
                    // Exceptions after a stop are expected and are not logged.
                    if (oauthListenerRunning)
                    {
                        Plugin.Log.LogWarning(
                            "RTI OAuth listener error: " + e.Message);
                    }
                }
            }
        }
        
        /// <summary>
        /// Routes on the URL path only, ignoring the query string. /oauth/callback serves the
        /// script page, /oauth/complete finishes the login, and any other path gets 404.
        /// </summary>
        private static void HandleOAuthRequest(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url != null
                    ? context.Request.Url.AbsolutePath
                    : "";

                if (path.Equals("/oauth/callback", StringComparison.OrdinalIgnoreCase))
                {
                    WriteHtml(context, BuildCallbackPageHtml());
                    return;
                }

                if (path.Equals("/oauth/complete", StringComparison.OrdinalIgnoreCase))
                {
                    HandleOAuthComplete(context);
                    return;
                }

                WriteText(context, 404, "Unknown RTI OAuth endpoint.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(
                    "RTI OAuth request handler failed: " + e);

                // The response may already be closed by the time this runs, so a failure to write
                // the 500 reply is ignored.
                try
                {
                    WriteText(context, 500, "RTI OAuth failed.");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Runs in two locked phases with the blocking validation call between them, so Shutdown,
        /// ClearOAuth and StartNewOAuth are not held up for the length of a network request. The
        /// token is stamped with the store's Generation in the first phase and compared again in
        /// the second.
        /// </summary>
        private static void HandleOAuthComplete(HttpListenerContext context)
        {
            string returnedState = context.Request.QueryString["state"] ?? "";
            string accessToken = context.Request.QueryString["access_token"] ?? "";

            RepoTwitchOAuthTokenData tokenData;

            lock (OAuthLock)
            {
                // The state is compared ordinally. An empty current state, meaning no flow, a
                // finished flow or a cleared flow, refuses every request.
                if (oauthStopped ||
                    string.IsNullOrWhiteSpace(currentOAuthState) ||
                    !string.Equals(returnedState, currentOAuthState, StringComparison.Ordinal))
                {
                    WriteText(
                        context,
                        403,
                        "OAuth state was invalid or expired. Reconnect from RTI.");

                    return;
                }
                // The state is consumed before the token is checked, so each flow allows only one
                // completion attempt. Any failure after this point requires a new login from the
                // game.
                currentOAuthState = "";

                string error = context.Request.QueryString["error"];

                // Tokens over 4096 characters are refused along with error responses and empty
                // tokens.
                if (!string.IsNullOrWhiteSpace(error) ||
                    string.IsNullOrWhiteSpace(accessToken) ||
                    accessToken.Length > 4096)
                {
                    WriteText(
                        context,
                        400,
                        "Twitch authorization did not complete. Reconnect from RTI.");

                    return;
                }

                tokenData = new RepoTwitchOAuthTokenData
                {
                    StoreGeneration = RepoTwitchTokenStore.Generation,
                    AccessToken = accessToken,
                    TokenType = "bearer",
                };
            }

            string validationMessage;
            // This call saves the token to the store when it passes. On failure, the reason text
            // is shown in the browser page as well as logged.
            if (!TryValidateAndUpdateToken(tokenData, out validationMessage))
            {
                Plugin.Log.LogWarning(
                    "RTI OAuth login failed: " + validationMessage);

                WriteHtml(
                    context,
                    BuildSimplePageHtml(
                        "RTI Twitch OAuth Failed",
                        validationMessage));

                ShowCenteredStatus(
                    "RTI Twitch login failed. Check the log and reconnect.");
            }
            else
            {
                lock (OAuthLock)
                {
                    // Refuses with 409 when Shutdown ran, or the store's Generation changed, while
                    // validation was in progress.
                    if (oauthStopped || tokenData.StoreGeneration != RepoTwitchTokenStore.Generation)
                    {
                        WriteText(context, 409, "OAuth login was superseded. Use the current login flow.");
                        return;
                    }

                    RepoTwitchRedeemEventSubManager.Restart();

                    WriteHtml(
                        context,
                        BuildSimplePageHtml(
                            "RTI Twitch OAuth Connected",
                            "RTI is connected to Twitch. You can close this tab and return to the game."));

                    // The listener is stopped only after the success page has been written, since
                    // this handler's own response belongs to it.
                    StopLocalOAuthListener();
                }
            }
        }

        /// <summary>
        /// response_type=token asks for the token in the URL fragment, which browsers do not send
        /// to the server; this is why the callback page's script has to forward it.
        /// force_verify=true makes Twitch show the consent screen even if the app was approved
        /// before. Each value is percent-encoded, so the spaces between scopes become %20.
        /// </summary>
        private static string BuildAuthorizeUrl(string state)
        {
            StringBuilder url = new StringBuilder();

            url.Append(AuthorizationEndpoint);
            url.Append("?response_type=token");
            url.Append("&client_id=");
            url.Append(Uri.EscapeDataString(RtiClientId));
            url.Append("&redirect_uri=");
            url.Append(Uri.EscapeDataString(OAuthRedirectUri));
            url.Append("&scope=");
            url.Append(Uri.EscapeDataString(TwitchIntegrationScopes));
            url.Append("&force_verify=true");
            url.Append("&state=");
            url.Append(Uri.EscapeDataString(state));

            return url.ToString();
        }

        /// <summary>
        /// The script takes the fragment, or the query string if there is no fragment, and sends it
        /// unchanged to /oauth/complete on the same origin. It then replaces the page with whatever
        /// body comes back, whether the success page, the failure page or a plain-text error.
        /// </summary>
        private static string BuildCallbackPageHtml()
        {
            return
                "<!doctype html>\r\n" +
                "<html>\r\n" +
                "<head>\r\n" +
                "<meta charset=\"utf-8\">\r\n" +
                "<title>RTI Twitch OAuth</title>\r\n" +
                "<style>\r\n" +
                "body { font-family: Arial, sans-serif; background: #0e0e10; color: #efeff1; margin: 32px; }\r\n" +
                ".box { max-width: 720px; padding: 24px; border: 1px solid #9146ff; border-radius: 12px; }\r\n" +
                "h1 { margin-top: 0; }\r\n" +
                "code { color: #bf94ff; }\r\n" +
                "</style>\r\n" +
                "</head>\r\n" +
                "<body>\r\n" +
                "<div class=\"box\">\r\n" +
                "<h1>Connecting RTI to Twitch...</h1>\r\n" +
                "<p id=\"status\">Sending Twitch authorisation back to the game.</p>\r\n" +
                "</div>\r\n" +
                "<script>\r\n" +
                "(function () {\r\n" +
                "    const status = document.getElementById('status');\r\n" +
                "    const fragment = window.location.hash && window.location.hash.length > 1\r\n" +
                "        ? window.location.hash.substring(1)\r\n" +
                "        : '';\r\n" +
                "\r\n" +
                "    const query = window.location.search && window.location.search.length > 1\r\n" +
                "        ? window.location.search.substring(1)\r\n" +
                "        : '';\r\n" +
                "\r\n" +
                "    const payload = fragment || query;\r\n" +
                "\r\n" +
                "    if (!payload) {\r\n" +
                "        status.textContent = 'No OAuth response was found. You can close this tab and try again from RTI.';\r\n" +
                "        return;\r\n" +
                "    }\r\n" +
                "\r\n" +
                "    fetch('/oauth/complete?' + payload)\r\n" +
                "        .then(function (response) { return response.text(); })\r\n" +
                "        .then(function (html) {\r\n" +
                "            document.open();\r\n" +
                "            document.write(html);\r\n" +
                "            document.close();\r\n" +
                "        })\r\n" +
                "        .catch(function () {\r\n" +
                "            status.textContent = 'Could not send OAuth response back to RTI. Make sure the game is still running, then try again.';\r\n" +
                "        });\r\n" +
                "})();\r\n" +
                "</script>\r\n" +
                "</body>\r\n" +
                "</html>";
        }

        /// <summary>
        /// Title and body are both escaped, since the body can carry Twitch responses or exception
        /// text.
        /// </summary>
        private static string BuildSimplePageHtml(string title, string body)
        {
            return
                "<!doctype html>\r\n" +
                "<html>\r\n" +
                "<head>\r\n" +
                "<meta charset=\"utf-8\">\r\n" +
                "<title>" + EscapeHtml(title) + "</title>\r\n" +
                "<style>\r\n" +
                "body { font-family: Arial, sans-serif; background: #0e0e10; color: #efeff1; margin: 32px; }\r\n" +
                ".box { max-width: 720px; padding: 24px; border: 1px solid #9146ff; border-radius: 12px; }\r\n" +
                "h1 { margin-top: 0; }\r\n" +
                "</style>\r\n" +
                "</head>\r\n" +
                "<body>\r\n" +
                "<div class=\"box\">\r\n" +
                "<h1>" + EscapeHtml(title) + "</h1>\r\n" +
                "<p>" + EscapeHtml(body) + "</p>\r\n" +
                "</div>\r\n" +
                "</body>\r\n" +
                "</html>";
        }

        /// <summary>
        /// "&amp;" is replaced first so the entities added by the later replacements are not
        /// escaped again. A blank or whitespace-only value returns "".
        /// </summary>
        private static string EscapeHtml(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            return value
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;");
        }

        /// <summary>
        /// Always sends status 200. The content length is set before the body is written, and both
        /// closes run in finally with their errors ignored, so a failed write still releases the
        /// connection.
        /// </summary>
        private static void WriteHtml(HttpListenerContext context, string html)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(html ?? "");

            try
            {
                context.Response.StatusCode = 200;
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            finally
            {
                try
                {
                    context.Response.OutputStream.Close();
                }
                catch
                {
                }

                try
                {
                    context.Response.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Same write-and-close pattern as WriteHtml, but with a plain-text body and the given
        /// status code.
        /// </summary>
        private static void WriteText(HttpListenerContext context, int statusCode, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");

            try
            {
                context.Response.StatusCode = statusCode;
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            finally
            {
                try
                {
                    context.Response.OutputStream.Close();
                }
                catch
                {
                }

                try
                {
                    context.Response.Close();
                }
                catch
                {
                }
            }
        }

        private static void OpenUrl(string url)
        {
            try
            {
                // With UseShellExecute the operating system opens the URL in the default browser.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    "Could not open Twitch OAuth URL automatically: " + e.Message);

                // The logged URL contains the state value but no token, and the listener stays
                // open, so pasting it by hand still completes the flow.
                Plugin.Log.LogInfo(
                    "Open this URL manually: " + url);
            }
        }

        private static void ShowCenteredStatus(string message)
        {
            // Callers include the listener and thread-pool threads, so the message is handed to
            // the Unity main thread rather than shown directly.
            MainThreadDispatcher.Enqueue(() =>
            {
                RepoMessageManager.ShowCenteredMessage(
                    message,
                    10.0f,
                    14);
            });
        }
    }
}
