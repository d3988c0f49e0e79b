/*
 * Keeps one Twitch EventSub WebSocket session open, subscribes it to channel-point and custom
 * power-up redemption events through the Helix API, and hands each parsed redemption to
 * TwitchRedeemHandler. Initialize checks config and the stored OAuth token, then Start runs
 * RunWebSocketLoop on a background task; ReceiveLoop joins frames into text messages that
 * HandleEventSubMessage routes by message_type. A welcome either creates subscriptions or, for a
 * connection opened from a session_reconnect URL, promotes that pending connection over the old
 * one. Failures, timeouts and most closes go through ScheduleAutoReconnect with a growing delay.
 * All shared state sits in static fields guarded by StateLock, and connectionGeneration, bumped by
 * Start and Stop, stops callbacks from an older connection from overwriting newer state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Static, so one session and one set of status fields serve the whole process; JSON is read
    /// with regular expressions and brace counting, not a parser.
    /// </summary>
    public static class RepoTwitchRedeemEventSubManager
    {
        /// <summary>
        /// One socket attempt. Generation ties it to the connectionGeneration current when it was
        /// made, Inherited marks a connection opened from a session_reconnect URL whose
        /// subscriptions carry over, Welcomed is set once by the first welcome, and Retired is set
        /// under StateLock when the connection is replaced so IsLiveConnection rejects it from then
        /// on.
        /// </summary>
        private sealed class EventSubConnection : IDisposable
        {
            internal readonly int Generation; internal readonly string Url; internal readonly bool Inherited;
            internal bool Welcomed; internal bool Retired;
            internal readonly ClientWebSocket Socket = new ClientWebSocket();
            internal readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
            /// <summary>
            /// KeepaliveSeconds stays 20 until a welcome supplies the real interval; LastReceived
            /// holds Stopwatch ticks and is refreshed on connect, welcome, keepalive and
            /// notification, which moves the ReceiveLoop deadline forward.
            /// </summary>
            internal int KeepaliveSeconds = 20; internal long LastReceived = Stopwatch.GetTimestamp();
            internal EventSubConnection(int generation, string url, bool inherited) { Generation = generation; Url = url; Inherited = inherited; }
            /// <summary>
            /// Cancels the token first, then aborts the socket; each step ignores
            /// ObjectDisposedException because the loop's finally block may already have disposed
            /// this connection.
            /// </summary>
            internal void Cancel() { try { Cancellation.Cancel(); } catch (ObjectDisposedException) { } try { Socket.Abort(); } catch (ObjectDisposedException) { } }
            /// <summary>
            /// Called only from RunWebSocketLoop's finally block, after the connection has been
            /// removed from the active and pending slots.
            /// </summary>
            public void Dispose() { Socket.Dispose(); Cancellation.Dispose(); }
        }
        /// <summary>
        /// activeConnection is the welcomed socket in use; pendingConnection is a replacement
        /// opened after session_reconnect and not yet welcomed. autoReconnectScheduled blocks a
        /// second scheduled reconnect until the delay ends, and reconnectAttempts feeds the backoff
        /// in ScheduleAutoReconnect and is reset to zero by every welcome.
        /// </summary>
        private static readonly string EventSubWebSocketUrl = RtiTwitchEndpoints.Map("wss://eventsub.wss.twitch.tv/ws"); private static readonly string EventSubSubscriptionEndpoint = RtiTwitchEndpoints.Map("https://api.twitch.tv/helix/eventsub/subscriptions"); private const string RtiClientId = "YOUR_TWITCH_CLIENT_ID"; private const string ChannelPointRedeemSubscriptionType = "channel.channel_points_custom_reward_redemption.add"; private const string CustomPowerUpRedeemSubscriptionType = "channel.custom_power_up_redemption.add"; private const string EventSubVersion = "1"; private static EventSubConnection activeConnection; private static EventSubConnection pendingConnection; private static bool autoReconnectScheduled; private static int reconnectAttempts; private const int AutoReconnectDelayMilliseconds = 5000;
        /// <summary>
        /// Turning on the TTS redeem trigger enables listening for both redeem kinds, even when the
        /// matching redeem option is off.
        /// </summary>
        private static bool ShouldListenForChannelPointRedeems
        {
            get { return TwitchRedeemOptions.ChannelPointRedeemsEnabled || RtiTwitchTtsTriggerOptions.RedeemEnabled; }
        }

        private static bool ShouldListenForCustomPowerUpRedeems
        {
            get { return TwitchRedeemOptions.CustomPowerUpRedeemsEnabled || RtiTwitchTtsTriggerOptions.RedeemEnabled; }
        }

        /// <summary>
        /// Initialize and GetMenuConnectionState use this to decide whether a socket is wanted at
        /// all.
        /// </summary>
        private static bool ShouldListenForAnyRedeems
        {
            get { return ShouldListenForChannelPointRedeems || ShouldListenForCustomPowerUpRedeems; }
        }

        /// <summary>
        /// Guards every mutable static field below and the Welcomed and Retired flags. Monitor
        /// locks are reentrant, so ScheduleAutoReconnect can call Initialize while holding it and
        /// Initialize can take it again.
        /// </summary>
        private static readonly object StateLock = new object();

        /// <summary>
        /// Size of the duplicate window kept by TryMarkMessageIdAsSeen: the newest 200 message IDs.
        /// </summary>
        private const int RecentMessageIdLimit = 200;

        /// <summary>
        /// 262144 bytes is 256 KiB; ReceiveLoop throws once a message's frames together pass this,
        /// and the throw ends in a scheduled reconnect.
        /// </summary>
        private const int MaximumEventSubMessageBytes = 262144;

        /// <summary>
        /// True from Start until Stop, until a scheduled reconnect fires, or until the last
        /// connection of the current generation ends with no reconnect scheduled; Start does
        /// nothing while it is true.
        /// </summary>
        private static bool started;

        /// <summary>
        /// Bumped by Start and Stop; every setter that takes a generation ignores callers whose
        /// value no longer matches.
        /// </summary>
        private static int connectionGeneration;

        /// <summary>
        /// GetRedeemConnectionSummary and GetMenuConnectionState compare these status texts
        /// literally, so any change to the wording must be made there as well.
        /// </summary>
        private static string connectionStatus = "Not started";

        private static string sessionId = "";

        private static string channelPointSubscriptionStatus = "Not requested";

        private static string customPowerUpSubscriptionStatus = "Not requested";

        private static string lastMessageType = "";

        private static string lastNotificationType = "";

        private static string lastEventSubMessageId = "";

        private static string lastError = "";

        private static DateTime lastMessageUtc = DateTime.MinValue;

        /// <summary>
        /// The queue keeps arrival order for eviction and the set gives fast lookups;
        /// TryMarkMessageIdAsSeen changes both together under StateLock. Neither Stop nor Start
        /// clears them.
        /// </summary>
        private static readonly Queue<string> recentMessageIdQueue = new Queue<string>();

        private static readonly HashSet<string> recentMessageIds = new HashSet<string>();

        /// <summary>
        /// Runs the gates in order (integration enabled, some redeem trigger enabled, access token
        /// present, token not near expiry, user ID present). The first that fails records a status
        /// and returns without a socket; Start runs only when all pass. The status uses the
        /// generation-free setter, so it applies whatever connection came before.
        /// </summary>
        public static void Initialize()
        {
            if (!RepoTwitchTriggerOptions.TwitchIntegrationEnabled)
            {
                SetConnectionStatus("Disabled by Mod Config");

                Plugin.Log.LogInfo(
                    "RTI EventSub WebSocket not started because Twitch Integration is disabled.");

                return;
            }

            if (!ShouldListenForAnyRedeems)
            {
                SetConnectionStatus("Redeem triggers disabled");

                Plugin.Log.LogInfo(
                    "RTI EventSub WebSocket not started because Twitch Redeem and Twitch TTS redeem triggers are disabled.");

                return;
            }

            var tokenData = RepoTwitchTokenStore.Load();

            if (tokenData == null || string.IsNullOrWhiteSpace(tokenData.AccessToken))
            {
                SetConnectionStatus("No OAuth token");

                Plugin.Log.LogInfo(
                    "RTI EventSub WebSocket not started because no OAuth token is stored.");

                return;
            }

            if (tokenData.IsExpiredOrNearlyExpired)
            {
                SetConnectionStatus("OAuth token expired or nearly expired");

                Plugin.Log.LogWarning(
                    "RTI EventSub WebSocket not started because the stored OAuth token is expired or nearly expired. Run rti-oauth-new.");

                return;
            }

            if (string.IsNullOrWhiteSpace(tokenData.UserId))
            {
                SetConnectionStatus("OAuth token missing broadcaster user ID");

                Plugin.Log.LogWarning(
                    "RTI EventSub WebSocket not started because the stored OAuth token is missing a Twitch user ID. Run rti-oauth-status, then rti-eventsub-restart. If it still fails, run rti-oauth-new.");

                return;
            }

            Start();
        }

        /// <summary>
        /// Stop bumps the generation and cancels both sockets before Initialize, so the new
        /// connection gets a fresh generation and late callbacks from the old loop are ignored.
        /// </summary>
        public static void Restart()
        {
            Stop();
            Initialize();
        }

        /// <summary>
        /// The started check is only a shortcut; if two callers race past it, Start rechecks
        /// started under the lock and the second caller returns without opening a socket.
        /// </summary>
        internal static void EnsureStartedAfterOAuthAvailable()
        {
            lock (StateLock)
            {
                if (started) return;
            }
            Initialize();
        }

        /// <summary>
        /// Bumping the generation first makes every in-flight callback from the old connections
        /// fail its generation check. Clearing autoReconnectScheduled is enough to cancel a pending
        /// delayed reconnect, because that task checks the generation before calling Initialize.
        /// </summary>
        public static void Stop()
        {
            EventSubConnection active, pending;
            lock (StateLock)
            {
                connectionGeneration++;
                started = false;
                autoReconnectScheduled = false;
                active = activeConnection; pending = pendingConnection;
                activeConnection = null; pendingConnection = null;
                if (active != null) active.Retired = true;
                if (pending != null) pending.Retired = true;
                sessionId = "";
                channelPointSubscriptionStatus = "Not requested";
                customPowerUpSubscriptionStatus = "Not requested";
                connectionStatus = "Stopped";
            }

            // Cancel runs after the lock is released. The old loops then fail with cancellation or
            // a socket error, find themselves no longer live, and skip reconnect scheduling.
            active?.Cancel();
            pending?.Cancel();

            Plugin.Log.LogInfo("RTI EventSub WebSocket stopped.");
        }

        /// <summary>
        /// Builds a snapshot under the lock, so all values come from one moment. Session ID, last
        /// message, notification type, message ID, time and error lines are omitted while blank or
        /// unset; each line is indented two spaces.
        /// </summary>
        public static string GetStatusReport()
        {
            lock (StateLock)
            {
                var builder = new StringBuilder();

                builder.AppendLine("  EventSub WebSocket: " + connectionStatus);

                if (!string.IsNullOrWhiteSpace(sessionId))
                {
                    builder.AppendLine("  EventSub session ID: " + sessionId);
                }

                builder.AppendLine("  EventSub Channel point subscription: " + channelPointSubscriptionStatus);
                builder.AppendLine("  EventSub Custom power-up subscription: " + customPowerUpSubscriptionStatus);

                if (!string.IsNullOrWhiteSpace(lastMessageType))
                {
                    builder.AppendLine("  EventSub last message: " + lastMessageType);
                }

                if (!string.IsNullOrWhiteSpace(lastNotificationType))
                {
                    builder.AppendLine("  EventSub last notification type: " + lastNotificationType);
                }

                if (!string.IsNullOrWhiteSpace(lastEventSubMessageId))
                {
                    builder.AppendLine("  EventSub last message ID: " + lastEventSubMessageId);
                }

                if (lastMessageUtc != DateTime.MinValue)
                {
                    // lastMessageUtc holds UTC, but the format adds no zone marker.
                    builder.AppendLine(
                        "  EventSub last message UTC: " +
                        lastMessageUtc.ToString("yyyy-MM-dd HH:mm:ss"));
                }

                if (!string.IsNullOrWhiteSpace(lastError))
                {
                    builder.AppendLine("  EventSub last error: " + lastError);
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// Returns "disabled", the raw status when not in one of the two connected states,
        /// "connected", or a partial message. Example: both kinds enabled, channel point "enabled
        /// (abc)" and power-up "Failed" gives "partially connected (Custom power-up subscription:
        /// Failed)".
        /// </summary>
        public static string GetRedeemConnectionSummary()
        {
            lock (StateLock)
            {
                var listenChannelPoint = ShouldListenForChannelPointRedeems;
                var listenCustomPowerUp = ShouldListenForCustomPowerUpRedeems;

                if (!listenChannelPoint && !listenCustomPowerUp)
                {
                    return "disabled";
                }
                // "Connected, subscriptions active" is set after any one subscription succeeds, so
                // each enabled subscription is still checked below.
                var connected = connectionStatus == "Connected, subscriptions active" ||
                                connectionStatus == "Reconnected, subscriptions inherited";

                if (!connected)
                {
                    return connectionStatus;
                }

                var warnings = new List<string>();

                if (listenChannelPoint && !IsSubscriptionReady(channelPointSubscriptionStatus))
                {
                    warnings.Add("Channel point subscription: " + channelPointSubscriptionStatus);
                }

                if (listenCustomPowerUp && !IsSubscriptionReady(customPowerUpSubscriptionStatus))
                {
                    warnings.Add("Custom power-up subscription: " + customPowerUpSubscriptionStatus);
                }

                return warnings.Count == 0
                    ? "connected"
                    : "partially connected (" + string.Join("; ", warnings.ToArray()) + ")";
            }
        }

        /// <summary>
        /// The order of checks matters. Connected states are tested before the "reconnect"
        /// substring test because "Reconnected, subscriptions inherited" contains that substring
        /// and would otherwise report Reconnecting.
        /// </summary>
        internal static RtiRedeemConnectionMenuState GetMenuConnectionState(bool oauthConnected)
        {
            lock (StateLock)
            {
                if (!RepoTwitchTriggerOptions.TwitchIntegrationEnabled || !ShouldListenForAnyRedeems) return RtiRedeemConnectionMenuState.Disabled;
                if (!oauthConnected) return RtiRedeemConnectionMenuState.WaitingForOAuth;
                var connected = connectionStatus == "Connected, subscriptions active" || connectionStatus == "Reconnected, subscriptions inherited";
                if (connected)
                {
                    var channelOk = !ShouldListenForChannelPointRedeems || IsSubscriptionReady(channelPointSubscriptionStatus);
                    var powerUpOk = !ShouldListenForCustomPowerUpRedeems || IsSubscriptionReady(customPowerUpSubscriptionStatus);
                    return channelOk && powerUpOk ? RtiRedeemConnectionMenuState.Connected : RtiRedeemConnectionMenuState.Partial;
                }
                // Case-insensitive, so "Reconnecting" from StartReconnectConnection and
                // ScheduleAutoReconnect both match here.
                if (connectionStatus.IndexOf("reconnect", StringComparison.OrdinalIgnoreCase) >= 0)
                    return RtiRedeemConnectionMenuState.Reconnecting;
                // A "Creating" subscription counts as Connecting whatever the socket status. Any
                // status not listed, such as "Stopped", "Subscription failed", "Subscription
                // revoked" or "Closed by Twitch: ...", falls through to Error.
                if (connectionStatus.Equals("Starting", StringComparison.OrdinalIgnoreCase) ||
                    connectionStatus.Equals("Connecting", StringComparison.OrdinalIgnoreCase) ||
                    connectionStatus.Equals("Connected", StringComparison.OrdinalIgnoreCase) ||
                    connectionStatus.Equals("Connected, session ready", StringComparison.OrdinalIgnoreCase) ||
                    channelPointSubscriptionStatus.Equals("Creating", StringComparison.OrdinalIgnoreCase) ||
                    customPowerUpSubscriptionStatus.Equals("Creating", StringComparison.OrdinalIgnoreCase))
                    return RtiRedeemConnectionMenuState.Connecting;
                return RtiRedeemConnectionMenuState.Error;
            }
        }

        /// <summary>
        /// Channel point simulations always cost 0.
        /// </summary>
        public static bool SimulateChannelPointRedeemNotification(
            string rewardTitle,
            string user,
            out string message)
        {
            return SimulateRedeemNotification(
                TwitchRedeemKind.ChannelPointRedeem,
                rewardTitle,
                0,
                user,
                out message);
        }

        /// <summary>
        /// Negative bits are clamped to 0 before building the payload.
        /// </summary>
        public static bool SimulateCustomPowerUpRedeemNotification(
            string powerUpTitle,
            int bits,
            string user,
            out string message)
        {
            return SimulateRedeemNotification(
                TwitchRedeemKind.CustomPowerUpRedeem,
                powerUpTitle,
                Math.Max(0, bits),
                user,
                out message);
        }

        /// <summary>
        /// Feeds a synthetic notification straight to HandleNotificationPreview, so it skips the
        /// socket, the welcome check and the duplicate-ID filter, and works without any connection.
        /// It reads the current generation so the generation check there passes and
        /// lastNotificationType is updated. It returns false only for a blank title.
        /// </summary>
        private static bool SimulateRedeemNotification(
            TwitchRedeemKind kind,
            string rewardTitle,
            int cost,
            string user,
            out string message)
        {
            message = "";

            if (string.IsNullOrWhiteSpace(rewardTitle))
            {
                message = "Cannot simulate EventSub redeem because the title was blank.";
                return false;
            }

            var userName = string.IsNullOrWhiteSpace(user)
                ? "TestViewer"
                : user.Trim();

            int generation;

            lock (StateLock)
            {
                generation = connectionGeneration;
            }

            var json = BuildSyntheticRedeemNotificationJson(
                kind,
                rewardTitle.Trim(),
                Math.Max(0, cost),
                userName);

            HandleNotificationPreview(generation, json);

            message =
                "Simulated RTI EventSub " +
                TwitchRedeemOptions.GetKindDisplayName(kind) +
                " notification:" +
                "\n  User: " + userName +
                "\n  Title: " + rewardTitle.Trim() +
                "\n  Cost: " + Math.Max(0, cost);
            return true;
        }

        /// <summary>
        /// Mirrors the EventSub notification layout so TryParseRedeemNotification reads it the same
        /// way as real traffic. Each call makes new message and redeem IDs from GUIDs in "N" form,
        /// 32 hex digits with no hyphens.
        /// </summary>
        private static string BuildSyntheticRedeemNotificationJson(
            TwitchRedeemKind kind,
            string rewardTitle,
            int cost,
            string user)
        {
            var subscriptionType = kind == TwitchRedeemKind.ChannelPointRedeem
                ? ChannelPointRedeemSubscriptionType
                : CustomPowerUpRedeemSubscriptionType;

            var messageId = "rti-test-" + Guid.NewGuid().ToString("N");
            var redeemId = "rti-test-redeem-" + Guid.NewGuid().ToString("N");
            var timestamp = DateTime.UtcNow.ToString("o");

            // The login field comes from NormalizeKey on the display name and falls back to
            // "testviewer" when that comes back blank.
            var commandId = TriggerAliasRegistry.NormalizeKey(user);

            if (string.IsNullOrWhiteSpace(commandId))
            {
                commandId = "testviewer";
            }

            // The block key and amount field differ by kind ("reward" with "cost",
            // "custom_power_up" with "bits"), matching what TryParseRedeemNotification looks up.
            string rewardJson;

            if (kind == TwitchRedeemKind.ChannelPointRedeem)
            {
                rewardJson =
                    "\"reward\":{" +
                    "\"id\":\"rti-test-reward\"," +
                    "\"title\":\"" + EscapeJson(rewardTitle) + "\"," +
                    "\"cost\":" + Math.Max(0, cost) + "" +
                    "}";
            }
            else
            {
                rewardJson =
                    "\"custom_power_up\":{" +
                    "\"id\":\"rti-test-power-up\"," +
                    "\"title\":\"" + EscapeJson(rewardTitle) + "\"," +
                    "\"bits\":" + Math.Max(0, cost) + "" +
                    "}";
            }

            // The metadata key "subscription_type" does not match the quoted "type" pattern that
            // HandleNotificationPreview searches for, so the first match is
            // payload.subscription.type. The current sessionId is embedded and may be empty.
            return
                "{" +
                "\"metadata\":{" +
                "\"message_id\":\"" + EscapeJson(messageId) + "\"," +
                "\"message_type\":\"notification\"," +
                "\"message_timestamp\":\"" + EscapeJson(timestamp) + "\"," +
                "\"subscription_type\":\"" + EscapeJson(subscriptionType) + "\"," +
                "\"subscription_version\":\"1\"" +
                "}," +
                "\"payload\":{" +
                "\"subscription\":{" +
                "\"id\":\"rti-test-subscription\"," +
                "\"status\":\"enabled\"," +
                "\"type\":\"" + EscapeJson(subscriptionType) + "\"," +
                "\"version\":\"1\"," +
                "\"condition\":{" +
                "\"broadcaster_user_id\":\"rti-test-broadcaster\"" +
                "}," +
                "\"transport\":{" +
                "\"method\":\"websocket\"," +
                "\"session_id\":\"" + EscapeJson(sessionId) + "\"" +
                "}," +
                "\"created_at\":\"" + EscapeJson(timestamp) + "\"," +
                "\"cost\":0" +
                "}," +
                "\"event\":{" +
                "\"id\":\"" + EscapeJson(redeemId) + "\"," +
                "\"broadcaster_user_id\":\"rti-test-broadcaster\"," +
                "\"broadcaster_user_login\":\"examplestreamer\"," +
                "\"broadcaster_user_name\":\"ExampleStreamer\"," +
                "\"user_id\":\"rti-test-user\"," +
                "\"user_login\":\"" + EscapeJson(commandId) + "\"," +
                "\"user_name\":\"" + EscapeJson(user) + "\"," +
                "\"user_input\":\"\"," +
                "\"status\":\"unfulfilled\"," +
                rewardJson + "," +
                "\"redeemed_at\":\"" + EscapeJson(timestamp) + "\"" +
                "}" +
                "}" +
                "}";
        }

        /// <summary>
        /// The "enabled" prefix accepts texts CreateSubscription builds, such as "enabled (id)".
        /// "Created", "Creating", "Failed" and "Disabled by config" are not ready; callers skip the
        /// check for kinds that are not being listened for.
        /// </summary>
        private static bool IsSubscriptionReady(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                return false;
            }

            return status.StartsWith("enabled", StringComparison.OrdinalIgnoreCase) ||
                   status.Equals("Inherited after reconnect", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Called only by Initialize. Bumps the generation, resets per-session status and runs the
        /// loop on the thread pool; lastError and lastMessageUtc are cleared here, but the last
        /// message type and ID are kept.
        /// </summary>
        private static void Start()
        {
            EventSubConnection connection;
            lock (StateLock)
            {
                if (started) return;
                started = true;
                connectionGeneration++;
                autoReconnectScheduled = false;
                connection = new EventSubConnection(connectionGeneration, EventSubWebSocketUrl, false);
                activeConnection = connection;
                connectionStatus = "Starting";
                sessionId = "";
                channelPointSubscriptionStatus = "Not requested";
                customPowerUpSubscriptionStatus = "Not requested";
                lastError = "";
                lastMessageUtc = DateTime.MinValue;
            }
            Task.Run(() => RunWebSocketLoop(connection));
        }

        /// <summary>
        /// Live means three things at once: current generation, not retired, and held in the active
        /// or pending slot. A finished, replaced or stopped connection fails at least one of them.
        /// </summary>
        private static bool IsLiveConnection(EventSubConnection connection)
        {
            lock (StateLock)
            {
                return connection.Generation == connectionGeneration && !connection.Retired &&
                       (ReferenceEquals(activeConnection, connection) || ReferenceEquals(pendingConnection, connection));
            }
        }

        /// <summary>
        /// Connect timeout, receive deadline and Cancel all surface as OperationCanceledException.
        /// Only a connection still live schedules a reconnect, so Stop, a welcomed replacement or
        /// an earlier ScheduleAutoReconnect ends the loop quietly.
        /// </summary>
        private static async Task RunWebSocketLoop(EventSubConnection connection)
        {
            try
            {
                if (!IsLiveConnection(connection)) return;
                using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(connection.Cancellation.Token))
                {
                    // 20000 ms limit on the connect attempt, linked to the connection token so
                    // Cancel also stops it.
                    connectTimeout.CancelAfter(20000);
                    await connection.Socket.ConnectAsync(new Uri(connection.Url), connectTimeout.Token).ConfigureAwait(false);
                }
                connection.LastReceived = Stopwatch.GetTimestamp();
                await ReceiveLoop(connection).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                if (IsLiveConnection(connection)) ScheduleAutoReconnect(connection.Generation, "connection or receive timeout");
            }
            catch (Exception ex)
            {
                if (IsLiveConnection(connection))
                {
                    SetLastError(connection.Generation, ex.Message);
                    Plugin.Log.LogWarning("RTI EventSub connection failed: " + ex.Message);
                    ScheduleAutoReconnect(connection.Generation, "connection failure");
                }
            }
            finally
            {
                lock (StateLock)
                {
                    if (ReferenceEquals(activeConnection, connection)) activeConnection = null;
                    if (ReferenceEquals(pendingConnection, connection)) pendingConnection = null;
                    // started is reset only when this connection's generation is current and
                    // nothing else is running or scheduled. Example: a close with a
                    // non-reconnecting code leaves both slots empty, so started becomes false and
                    // EnsureStartedAfterOAuthAvailable or Restart can start again.
                    if (connection.Generation == connectionGeneration && activeConnection == null && pendingConnection == null && !autoReconnectScheduled) started = false;
                }
                connection.Dispose();
            }
        }

        /// <summary>
        /// Each message gets a deadline of the keepalive interval plus 2 seconds after
        /// LastReceived. Example: keepalive 10 and 4 s since last receipt gives (10 + 2 − 4) × 1000
        /// = 8000 ms. Once past due, the 1 ms floor makes the receive cancel almost at once. The
        /// deadline is fixed per message, not per frame.
        /// </summary>
        private static async Task ReceiveLoop(EventSubConnection connection)
        {
            var buffer = new byte[8192];
            // Throws on invalid UTF-8 instead of replacing bytes; the exception reaches
            // RunWebSocketLoop's general catch and schedules a reconnect.
            var utf8 = new UTF8Encoding(false, true);
            using (var message = new MemoryStream(8192))
            {
                while (IsLiveConnection(connection) && connection.Socket.State == WebSocketState.Open)
                {
                    // One stream is reused for every message; SetLength(0) discards the previous
                    // message's bytes.
                    message.SetLength(0);
                    var elapsed = (double)(Stopwatch.GetTimestamp() - connection.LastReceived) / Stopwatch.Frequency;
                    var remainingMs = (int)Math.Max(1, (connection.KeepaliveSeconds + 2 - elapsed) * 1000);
                    using (var receiveTimeout = CancellationTokenSource.CreateLinkedTokenSource(connection.Cancellation.Token))
                    {
                        receiveTimeout.CancelAfter(remainingMs);
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await connection.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), receiveTimeout.Token).ConfigureAwait(false);
                            if (result.MessageType == WebSocketMessageType.Close)
                            {
                                var closeStatus = result.CloseStatus.HasValue ? ((int)result.CloseStatus.Value).ToString() : "unknown";
                                if (IsLiveConnection(connection))
                                {
                                    SetConnectionStatus(connection.Generation, "Closed by Twitch: " + closeStatus);
                                    // Close codes 4001, 4003 and 4007 leave the connection closed
                                    // with its "Closed by Twitch" status. Any other code, or none
                                    // ("unknown"), schedules a reconnect. Returning normally skips
                                    // the catch blocks.
                                    if (ShouldAutoReconnect(closeStatus)) ScheduleAutoReconnect(connection.Generation, "closed by Twitch: " + closeStatus);
                                }
                                return;
                            }
                            if (result.MessageType != WebSocketMessageType.Text) throw new InvalidDataException("EventSub returned a non-text message.");
                            // Checked before writing, against the total of all frames so far, so
                            // the buffer never grows past the limit.
                            if (message.Length + result.Count > MaximumEventSubMessageBytes) throw new InvalidDataException("EventSub message exceeded the safety size limit.");
                            message.Write(buffer, 0, result.Count);
                        }
                        while (!result.EndOfMessage);
                    }
                    // GetBuffer returns the underlying array, which may be longer than the data,
                    // so only Length bytes are decoded.
                    var json = utf8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    if (!string.IsNullOrWhiteSpace(json)) HandleEventSubMessage(connection, json);
                }
            }
        }

        /// <summary>
        /// Type and ID come from the first matching keys anywhere in the text, which in EventSub
        /// messages are the metadata fields. Throws for a bad welcome, a notification before
        /// welcome or a bad reconnect URL reach RunWebSocketLoop's catch and schedule a reconnect.
        /// </summary>
        private static void HandleEventSubMessage(EventSubConnection connection, string json)
        {
            var generation = connection.Generation;
            if (!IsLiveConnection(connection)) return;
            var messageType = ExtractJsonString(json, "message_type");
            var messageId = ExtractJsonString(json, "message_id");

            if (string.IsNullOrWhiteSpace(messageType))
            {
                messageType = "unknown";
            }

            // Metadata is recorded for every live message, duplicates included, before routing.
            lock (StateLock)
            {
                if (generation != connectionGeneration)
                {
                    return;
                }

                lastMessageType = messageType;
                lastEventSubMessageId = messageId;
                lastMessageUtc = DateTime.UtcNow;
            }

            switch (messageType)
            {
                case "session_welcome":
                    HandleSessionWelcome(connection, json);
                    break;

                case "session_keepalive":
                    // Refreshing LastReceived pushes the next receive deadline out by a full
                    // interval.
                    connection.LastReceived = Stopwatch.GetTimestamp();

                    if (Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogInfo(
                            "RTI EventSub WebSocket keepalive received.");
                    }

                    break;

                case "session_reconnect":
                    HandleSessionReconnect(connection, json);
                    break;

                case "notification":
                    // Notifications are trusted only after this connection's own welcome;
                    // otherwise the connection is torn down.
                    if (!connection.Welcomed) throw new InvalidDataException("Notification arrived before welcome.");
                    connection.LastReceived = Stopwatch.GetTimestamp();

                    // Rejects IDs seen among the last 200; a blank ID always passes.
                    if (!TryMarkMessageIdAsSeen(messageId))
                    {
                        Plugin.Log.LogWarning(
                            "RTI EventSub duplicate notification ignored. Message ID: " +
                            messageId);
                        break;
                    }

                    HandleNotificationPreview(generation, json);
                    break;

                // Only the status changes; the socket stays open, and GetMenuConnectionState
                // reports Error from here on.
                case "revocation":
                    SetConnectionStatus(generation, "Subscription revoked");
                    Plugin.Log.LogWarning("RTI EventSub subscription revocation received:\n" + json);
                    break;

                default:
                    Plugin.Log.LogInfo(
                        "RTI EventSub message received. Type: " +
                        messageType);

                    if (Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogInfo(
                            "RTI EventSub raw message:\n" +
                            json);
                    }

                    break;
            }
        }

        /// <summary>
        /// The session ID is the first "id" after the "session" key; keepalive defaults to 10 if
        /// absent and must be 1–600 seconds or the welcome is rejected. Under the lock, a dead or
        /// already welcomed connection is ignored. An inherited connection replaces the active one
        /// and keeps its subscriptions; a fresh one creates subscriptions on a background task.
        /// </summary>
        private static void HandleSessionWelcome(EventSubConnection connection, string json)
        {
            var receivedSessionId = ExtractSessionId(json);
            if (string.IsNullOrWhiteSpace(receivedSessionId)) throw new InvalidDataException("EventSub welcome contained no session ID.");
            var keepalive = ExtractJsonInt(json, "keepalive_timeout_seconds", 10);
            if (keepalive < 1 || keepalive > 600) throw new InvalidDataException("EventSub welcome contained an invalid keepalive interval.");

            EventSubConnection retired = null;
            lock (StateLock)
            {
                if (!IsLiveConnection(connection) || connection.Welcomed) return;
                connection.Welcomed = true;
                connection.KeepaliveSeconds = keepalive;
                connection.LastReceived = Stopwatch.GetTimestamp();
                reconnectAttempts = 0;
                sessionId = receivedSessionId;
                if (connection.Inherited)
                {
                    retired = activeConnection;
                    if (retired != null) retired.Retired = true;
                    activeConnection = connection;
                    pendingConnection = null;
                    connectionStatus = "Reconnected, subscriptions inherited";
                    channelPointSubscriptionStatus = ShouldListenForChannelPointRedeems ? "Inherited after reconnect" : "Disabled by config";
                    customPowerUpSubscriptionStatus = ShouldListenForCustomPowerUpRedeems ? "Inherited after reconnect" : "Disabled by config";
                }
                else connectionStatus = "Connected, session ready";
            }
            // The old socket is cancelled outside the lock; its loop then finds itself retired and
            // ends without scheduling a reconnect.
            retired?.Cancel();

            if (!connection.Inherited)
            {
                Task.Run(() =>
                {
                    try
                    {
                        if (IsLiveConnection(connection)) CreateSubscriptionsForSession(connection.Generation, receivedSessionId);
                    }
                    catch (Exception ex)
                    {
                        // Only exceptions escaping CreateSubscriptionsForSession lead here;
                        // CreateSubscription catches its own failures and records them as status
                        // instead.
                        if (IsLiveConnection(connection)) ScheduleAutoReconnect(connection.Generation, "subscription setup failed: " + ex.Message);
                    }
                });
            }
        }

        /// <summary>
        /// The URL must be absolute and share scheme and host with EventSubWebSocketUrl as returned
        /// by RtiTwitchEndpoints.Map; anything else throws, which ends this connection and
        /// schedules a reconnect.
        /// </summary>
        private static void HandleSessionReconnect(EventSubConnection connection, string json)
        {
            var url = ExtractReconnectUrl(json);
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri == null || uri.Scheme != new Uri(EventSubWebSocketUrl).Scheme || !string.Equals(uri.Host, new Uri(EventSubWebSocketUrl).Host, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("EventSub reconnect URL was invalid.");
            StartReconnectConnection(connection, url);
        }

        /// <summary>
        /// Acts only for the active connection when no replacement is pending and no reconnect is
        /// scheduled, so repeated session_reconnect messages open one replacement. It shares the
        /// current generation so its status updates apply, and the old socket keeps receiving until
        /// the replacement is welcomed.
        /// </summary>
        private static void StartReconnectConnection(EventSubConnection previous, string reconnectUrl)
        {
            EventSubConnection replacement;
            lock (StateLock)
            {
                if (!IsLiveConnection(previous) || !ReferenceEquals(activeConnection, previous) || pendingConnection != null || autoReconnectScheduled) return;
                replacement = new EventSubConnection(connectionGeneration, reconnectUrl, true);
                pendingConnection = replacement;
                connectionStatus = "Reconnecting";
            }
            Task.Run(() => RunWebSocketLoop(replacement));
        }

        /// <summary>
        /// Sliding window: adding the 201st ID evicts the oldest, so an ID older than the last 200
        /// would be accepted again. The window is shared by all connections and generations.
        /// </summary>
        private static bool TryMarkMessageIdAsSeen(string messageId)
        {
            if (string.IsNullOrWhiteSpace(messageId))
            {
                return true;
            }

            lock (StateLock)
            {
                if (recentMessageIds.Contains(messageId))
                {
                    return false;
                }

                recentMessageIds.Add(messageId);
                recentMessageIdQueue.Enqueue(messageId);

                while (recentMessageIdQueue.Count > RecentMessageIdLimit)
                {
                    var oldId = recentMessageIdQueue.Dequeue();
                    recentMessageIds.Remove(oldId);
                }

                return true;
            }
        }

        /// <summary>
        /// Any other code, including "unknown" when no close status was sent, reconnects.
        /// </summary>
        private static bool ShouldAutoReconnect(string closeStatus)
        {
            return closeStatus != "4001" &&
                   closeStatus != "4003" &&
                   closeStatus != "4007";
        }

        /// <summary>
        /// Only one reconnect per generation can be pending. The delay doubles per attempt up to a
        /// factor of 8: attempts 0, 1, 2 and 3+ give 5000, 10000, 20000 and 40000 ms, with a 60000
        /// ms cap. Both connections are retired and cancelled first so their loops end without
        /// scheduling again.
        /// </summary>
        private static void ScheduleAutoReconnect(int generation, string reason)
        {
            int delayMilliseconds;
            EventSubConnection activeToStop;
            EventSubConnection pendingToStop;
            lock (StateLock)
            {
                if (generation != connectionGeneration || autoReconnectScheduled) return;
                autoReconnectScheduled = true;
                connectionStatus = "Reconnecting";
                delayMilliseconds = Math.Min(
                    60000,
                    AutoReconnectDelayMilliseconds * (1 << Math.Min(reconnectAttempts++, 3)));
                activeToStop = activeConnection;
                pendingToStop = pendingConnection;
                if (activeToStop != null) activeToStop.Retired = true;
                if (pendingToStop != null) pendingToStop.Retired = true;
            }
            activeToStop?.Cancel();
            pendingToStop?.Cancel();
            // Task.Delay here has no token; Stop or Restart invalidates it through the generation
            // check instead.
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(delayMilliseconds).ConfigureAwait(false);
                    lock (StateLock)
                    {
                        // After the delay, Initialize re-runs every gate, and Start bumps the
                        // generation. If redeems were disabled meanwhile, nothing starts and the
                        // status set above stays as it is.
                        if (generation != connectionGeneration) return;
                        autoReconnectScheduled = false;
                        started = false;
                        if (!RepoTwitchTriggerOptions.TwitchIntegrationEnabled || !ShouldListenForAnyRedeems) return;
                        Plugin.Log.LogInfo("RTI EventSub reconnecting: " + reason);
                        Initialize();
                    }
                }
                catch (Exception ex) { SetLastError(generation, ex.Message); }
            });
        }

        /// <summary>
        /// Reloads the token instead of reusing Initialize's copy, so a token stored since then is
        /// used. Subscriptions are created one after another, channel point first, and each enabled
        /// kind gets its own status.
        /// </summary>
        private static void CreateSubscriptionsForSession(int generation, string receivedSessionId)
        {
            var tokenData = RepoTwitchTokenStore.Load();

            if (tokenData == null || string.IsNullOrWhiteSpace(tokenData.AccessToken))
            {
                SetLastError(generation, "Cannot create EventSub subscriptions because no OAuth access token is stored.");
                SetConnectionStatus(generation, "Subscription failed");

                Plugin.Log.LogWarning(
                    "Cannot create EventSub subscriptions because no OAuth access token is stored.");

                return;
            }

            if (string.IsNullOrWhiteSpace(tokenData.UserId))
            {
                SetLastError(generation, "Cannot create EventSub subscriptions because the broadcaster user ID is missing.");
                SetConnectionStatus(generation, "Subscription failed");

                Plugin.Log.LogWarning(
                    "Cannot create EventSub subscriptions because the broadcaster user ID is missing. Run rti-oauth-status, then rti-eventsub-restart. If it still fails, run rti-oauth-new.");

                return;
            }

            if (ShouldListenForChannelPointRedeems)
            {
                CreateSubscription(
                    generation,
                    tokenData,
                    receivedSessionId,
                    ChannelPointRedeemSubscriptionType,
                    true);
            }
            else
            {
                SetChannelPointSubscriptionStatus(generation, "Disabled by config");
            }

            if (ShouldListenForCustomPowerUpRedeems)
            {
                CreateSubscription(
                    generation,
                    tokenData,
                    receivedSessionId,
                    CustomPowerUpRedeemSubscriptionType,
                    false);
            }
            else
            {
                SetCustomPowerUpSubscriptionStatus(generation, "Disabled by config");
            }
        }

        /// <summary>
        /// Posts the subscription body with the Bearer token and Client-Id header and a 10 second
        /// timeout. Error responses thrown as WebException are handled below, with their body
        /// logged through ReadWebExceptionBody.
        /// </summary>
        private static void CreateSubscription(
            int generation,
            RepoTwitchOAuthTokenData tokenData,
            string receivedSessionId,
            string subscriptionType,
            bool isChannelPointSubscription)
        {
            var subscriptionName = isChannelPointSubscription
                ? "Channel point"
                : "Custom power-up";

            // "Creating" makes GetMenuConnectionState report Connecting while the request is in
            // flight.
            SetSubscriptionStatus(generation, isChannelPointSubscription, "Creating");

            try
            {
                var requestJson = BuildCreateSubscriptionJson(
                    subscriptionType,
                    tokenData.UserId,
                    receivedSessionId);

                var requestBytes = Encoding.UTF8.GetBytes(requestJson);

                var request = (HttpWebRequest)WebRequest.Create(
                    EventSubSubscriptionEndpoint);

                request.Method = "POST";
                request.Timeout = 10000;
                request.ContentType = "application/json";
                request.ContentLength = requestBytes.Length;
                request.Headers["Authorization"] = "Bearer " + tokenData.AccessToken;
                request.Headers["Client-Id"] = RtiClientId;

                using (var requestStream = request.GetRequestStream())
                {
                    requestStream.Write(requestBytes, 0, requestBytes.Length);
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                using (var responseStream = response.GetResponseStream())
                using (var reader = new StreamReader(responseStream))
                {
                    var responseText = reader.ReadToEnd();
                    var statusCode = (int)response.StatusCode;

                    if (statusCode < 200 || statusCode >= 300)
                    {
                        var status = subscriptionName +
                                     " EventSub subscription failed. HTTP " +
                                     statusCode;

                        SetSubscriptionStatus(generation, isChannelPointSubscription, status);

                        SetLastError(generation, status);

                        Plugin.Log.LogWarning(status + "\n" + responseText);

                        return;
                    }

                    // Status text is the response's first "status" string plus the first "id", for
                    // example "enabled (abc)", which IsSubscriptionReady accepts; "Created" is
                    // used when no status is found.
                    var createdId = ExtractJsonString(responseText, "id");
                    var createdStatus = ExtractJsonString(responseText, "status");

                    var statusText = string.IsNullOrWhiteSpace(createdStatus)
                        ? "Created"
                        : createdStatus;

                    if (!string.IsNullOrWhiteSpace(createdId))
                    {
                        statusText += " (" + createdId + ")";
                    }

                    SetSubscriptionStatus(generation, isChannelPointSubscription, statusText);
                    // Set after each success. A later WebException or other exception for the
                    // other kind overwrites it with "Subscription failed"; the non-2xx branch
                    // above leaves it unchanged.
                    SetConnectionStatus(generation, "Connected, subscriptions active");

                    Plugin.Log.LogInfo(
                        "RTI " +
                        subscriptionName +
                        " EventSub subscription created. Type: " +
                        subscriptionType +
                        ", status: " +
                        statusText);

                    if (Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogInfo(
                            "RTI " +
                            subscriptionName +
                            " EventSub subscription response:\n" +
                            responseText);
                    }
                }
            }
            catch (WebException ex)
            {
                // The failure is recorded as status and error and not rethrown, so the
                // subscription task does not schedule a reconnect for it.
                var body = ReadWebExceptionBody(ex);

                var status = subscriptionName +
                             " EventSub subscription failed: " +
                             ex.Message;

                SetSubscriptionStatus(generation, isChannelPointSubscription, "Failed");
                SetLastError(generation, status);
                SetConnectionStatus(generation, "Subscription failed");

                Plugin.Log.LogWarning(status);

                if (!string.IsNullOrWhiteSpace(body))
                {
                    Plugin.Log.LogWarning(
                        subscriptionName +
                        " EventSub subscription error response:\n" +
                        body);
                }
            }
            catch (Exception ex)
            {
                var status = subscriptionName +
                             " EventSub subscription failed: " +
                             ex.Message;

                SetSubscriptionStatus(generation, isChannelPointSubscription, "Failed");
                SetLastError(generation, status);
                SetConnectionStatus(generation, "Subscription failed");

                Plugin.Log.LogWarning(status);
            }
        }

        /// <summary>
        /// The type is the first "type" string, which in notifications is payload.subscription.type
        /// because metadata uses "subscription_type". A stale generation drops the notification, so
        /// simulations after Stop are ignored too. Parse failures are logged and never throw.
        /// </summary>
        private static void HandleNotificationPreview(int generation, string json)
        {
            var notificationType = ExtractJsonString(json, "type");

            if (string.IsNullOrWhiteSpace(notificationType))
            {
                notificationType = "unknown";
            }

            lock (StateLock)
            {
                if (generation != connectionGeneration)
                {
                    return;
                }

                lastNotificationType = notificationType;
            }

            TwitchRedeemEvent redeem;
            string parseMessage;

            if (TryParseRedeemNotification(notificationType, json, out redeem, out parseMessage))
            {
                string reason;
                var queued = TwitchRedeemHandler.TryQueueRedeem(redeem, out reason);

                if (queued)
                {
                    Plugin.Log.LogInfo(
                        "RTI EventSub redeem queued:" +
                        "\n  Type: " + notificationType +
                        "\n  User: " + redeem.UserName +
                        "\n  Title: " + redeem.RewardTitle +
                        "\n  Cost: " + redeem.Cost);
                }
                else
                {
                    Plugin.Log.LogWarning(
                        "RTI EventSub redeem was received but not queued:" +
                        "\n  Type: " + notificationType +
                        "\n  User: " + redeem.UserName +
                        "\n  Title: " + redeem.RewardTitle +
                        "\n  Reason: " + reason);
                }
            }
            else
            {
                Plugin.Log.LogWarning(
                    "RTI EventSub notification could not be parsed. Type: " +
                    notificationType +
                    ". Reason: " +
                    parseMessage);

                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "RTI EventSub notification payload:\n" +
                        json);
                }
            }
        }

        /// <summary>
        /// Accepts only the two redeem subscription types, then needs an "event" object, the kind's
        /// reward object and a non-blank title; each missing piece returns false with a reason.
        /// Cost is clamped to at least 0, and user input falls back from "user_input" to "message"
        /// to "input".
        /// </summary>
        private static bool TryParseRedeemNotification(
            string subscriptionType,
            string json,
            out TwitchRedeemEvent redeem,
            out string message)
        {
            redeem = new TwitchRedeemEvent();
            message = "";

            if (string.IsNullOrWhiteSpace(subscriptionType))
            {
                message = "Subscription type was missing.";
                return false;
            }

            TwitchRedeemKind kind;

            if (subscriptionType == ChannelPointRedeemSubscriptionType)
            {
                kind = TwitchRedeemKind.ChannelPointRedeem;
            }
            else if (subscriptionType == CustomPowerUpRedeemSubscriptionType)
            {
                kind = TwitchRedeemKind.CustomPowerUpRedeem;
            }
            else
            {
                message = "Unsupported subscription type: " + subscriptionType;
                return false;
            }

            var eventJson = ExtractJsonObject(json, "event");

            if (string.IsNullOrWhiteSpace(eventJson))
            {
                message = "Event object was missing.";
                return false;
            }

            var rewardJsonKey = kind == TwitchRedeemKind.ChannelPointRedeem
                ? "reward"
                : "custom_power_up";

            var rewardJson = ExtractJsonObject(eventJson, rewardJsonKey);

            if (string.IsNullOrWhiteSpace(rewardJson))
            {
                message = "Reward object was missing: " + rewardJsonKey;
                return false;
            }

            var title = ExtractJsonString(rewardJson, "title");

            if (string.IsNullOrWhiteSpace(title))
            {
                message = "Reward title was missing.";
                return false;
            }

            // A missing or non-numeric amount field gives 0.
            var cost = kind == TwitchRedeemKind.ChannelPointRedeem
                ? ExtractJsonInt(rewardJson, "cost", 0)
                : ExtractJsonInt(rewardJson, "bits", 0);

            var redeemedAtString = ExtractJsonString(eventJson, "redeemed_at");

            var redeemedAt = DateTime.UtcNow;

            DateTime parsedDate;
            // DateTime.TryParse reads a timestamp ending in Z as local time, and ToUniversalTime
            // converts it back to UTC; an unparsable value keeps the receive time.
            if (!string.IsNullOrWhiteSpace(redeemedAtString) &&
                DateTime.TryParse(redeemedAtString, out parsedDate))
            {
                redeemedAt = parsedDate.ToUniversalTime();
            }

            var userInput = ExtractJsonString(eventJson, "user_input");

            if (string.IsNullOrWhiteSpace(userInput))
            {
                userInput = ExtractJsonString(eventJson, "message");
            }

            if (string.IsNullOrWhiteSpace(userInput))
            {
                userInput = ExtractJsonString(eventJson, "input");
            }

            redeem = new TwitchRedeemEvent
            {
                BroadcasterId = RtiTwitchActivityScope.ReadEventIdentity(eventJson, "broadcaster_user_id"), RedeemId = RtiTwitchActivityScope.ReadEventIdentity(eventJson, "id"),
                Kind = kind,
                RewardTitle = title,
                UserName = ExtractJsonString(eventJson, "user_name"),
                UserLogin = ExtractJsonString(eventJson, "user_login"),
                UserInput = userInput,
                Cost = Math.Max(0, cost),
                RedeemedAtUtc = redeemedAt
            };

            // "TwitchViewer" is used only when both name and login are blank.
            if (string.IsNullOrWhiteSpace(redeem.UserName) &&
                string.IsNullOrWhiteSpace(redeem.UserLogin))
            {
                redeem.UserName = "TwitchViewer";
            }

            return true;
        }

        /// <summary>
        /// Finds the first key, matched case-insensitively and at any depth, followed by an opening
        /// brace, then counts braces outside strings until depth returns to 0. Example:
        /// "event":{"a":{"b":1}} counts 1, 2, 1, 0 and returns {"a":{"b":1}} with its braces. Text
        /// with unbalanced braces returns "".
        /// </summary>
        private static string ExtractJsonObject(string json, string key)
        {
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(key))
            {
                return "";
            }

            var keyMatch = Regex.Match(
                json,
                "\"" + Regex.Escape(key) + "\"\\s*:\\s*\\{",
                RegexOptions.IgnoreCase);

            if (!keyMatch.Success)
            {
                return "";
            }

            // The pattern ends with the brace, so minus 1 points the scan at that brace and the
            // first step takes depth to 1.
            var startIndex =
                keyMatch.Index + keyMatch.Length - 1;

            var depth = 0;
            var inString = false;
            var escaping = false;

            for (var index = startIndex;
                 index < json.Length;
                 index++)
            {
                var current = json[index];

                // A backslash skips the next character, so an escaped quote does not toggle
                // inString.
                if (escaping)
                {
                    escaping = false;
                    continue;
                }

                if (current == '\\')
                {
                    escaping = true;
                    continue;
                }

                if (current == '"')
                {
                    inString = !inString;
                    continue;
                }

                if (inString)
                {
                    continue;
                }

                if (current == '{')
                {
                    depth++;
                }
                else if (current == '}')
                {
                    depth--;

                    if (depth == 0)
                    {
                        return json.Substring(
                            startIndex,
                            index - startIndex + 1);
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Matches the first key followed by an optional minus and digits; a quoted number, null or
        /// a value that overflows int returns the fallback. Example: "cost": 150 returns 150.
        /// </summary>
        private static int ExtractJsonInt(
            string json,
            string key,
            int fallback)
        {
            if (string.IsNullOrWhiteSpace(json) ||
                string.IsNullOrWhiteSpace(key))
            {
                return fallback;
            }

            var match = Regex.Match(
                json,
                "\"" + Regex.Escape(key) + "\"\\s*:\\s*" +
                "(?<value>-?\\d+)",
                RegexOptions.IgnoreCase);

            if (!match.Success)
            {
                return fallback;
            }

            int value;

            if (int.TryParse(match.Groups["value"].Value, out value))
            {
                return value;
            }

            return fallback;
        }

        /// <summary>
        /// The condition names the broadcaster's user ID and the transport points at the welcomed
        /// session, so events are delivered over that WebSocket.
        /// </summary>
        private static string BuildCreateSubscriptionJson(
            string subscriptionType,
            string broadcasterUserId,
            string receivedSessionId)
        {
            return
                "{" +
                "\"type\":\"" + EscapeJson(subscriptionType) + "\"," +
                "\"version\":\"" + EventSubVersion + "\"," +
                "\"condition\":{" +
                "\"broadcaster_user_id\":\"" + EscapeJson(broadcasterUserId) + "\"" +
                "}," +
                "\"transport\":{" +
                "\"method\":\"websocket\"," +
                "\"session_id\":\"" + EscapeJson(receivedSessionId) + "\"" +
                "}" +
                "}";
        }

        /// <summary>
        /// Writes regardless of generation; used by Initialize before any connection exists.
        /// </summary>
        private static void SetConnectionStatus(string status)
        {
            lock (StateLock)
            {
                connectionStatus = status;
            }
        }

        /// <summary>
        /// Drops the write when the caller's generation is stale, so late updates from an old
        /// connection cannot overwrite a newer status.
        /// </summary>
        private static void SetConnectionStatus(int generation, string status)
        {
            lock (StateLock)
            {
                if (generation != connectionGeneration)
                {
                    return;
                }

                connectionStatus = status;
            }
        }

        private static void SetChannelPointSubscriptionStatus(
            int generation,
            string status)
        {
            SetSubscriptionStatus(generation, true, status);
        }

        private static void SetCustomPowerUpSubscriptionStatus(
            int generation,
            string status)
        {
            SetSubscriptionStatus(generation, false, status);
        }

        /// <summary>
        /// Same generation rule; the flag picks which subscription's status is written.
        /// </summary>
        private static void SetSubscriptionStatus(
            int generation,
            bool isChannelPointSubscription,
            string status)
        {
            lock (StateLock)
            {
                if (generation != connectionGeneration)
                {
                    return;
                }

                if (isChannelPointSubscription)
                {
                    channelPointSubscriptionStatus = status;
                }
                else
                {
                    customPowerUpSubscriptionStatus = status;
                }
            }
        }

        private static void SetLastError(int generation, string error)
        {
            lock (StateLock)
            {
                if (generation != connectionGeneration)
                {
                    return;
                }

                // A null message is stored as "" so report checks for blank text stay simple.
                lastError = error ?? "";
            }
        }

        /// <summary>
        /// The value pattern allows escaped quotes inside the string, and Regex.Unescape turns
        /// backslash escapes such as \/ or \" back into characters; no match returns "".
        /// </summary>
        private static string ExtractReconnectUrl(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return "";
            }

            var match = Regex.Match(
                json,
                "\"reconnect_url\"\\s*:\\s*\"(?<value>(?:\\\\.|[^\"])*)\"",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            if (!match.Success)
            {
                return "";
            }

            return Regex.Unescape(match.Groups["value"].Value);
        }

        /// <summary>
        /// The lazy .*? with Singleline stops at the first "id" after the "session" key, even
        /// across line breaks; in a welcome that is the session object's own ID.
        /// </summary>
        private static string ExtractSessionId(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return "";
            }

            var match = Regex.Match(
                json,
                "\"session\"\\s*:\\s*\\{.*?\"id\"\\s*:\\s*" +
                "\"(?<value>(?:\\\\.|[^\"])*)\"",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            if (!match.Success)
            {
                return "";
            }

            return Regex.Unescape(match.Groups["value"].Value);
        }

        /// <summary>
        /// Returns the first case-insensitive match of the key whose value is a quoted string,
        /// unescaped; a missing key or a non-string value returns "".
        /// </summary>
        private static string ExtractJsonString(string json, string key)
        {
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(key))
            {
                return "";
            }

            var escapedKey = Regex.Escape(key);

            var match = Regex.Match(
                json,
                "\"" + escapedKey + "\"\\s*:\\s*\"(?<value>(?:\\\\.|[^\"])*)\"",
                RegexOptions.IgnoreCase);

            if (!match.Success)
            {
                return "";
            }

            return Regex.Unescape(match.Groups["value"].Value);
        }

        /// <summary>
        /// Returns "" when there is no response or reading it fails, so logging an error never
        /// throws again.
        /// </summary>
        private static string ReadWebExceptionBody(WebException ex)
        {
            try
            {
                if (ex.Response == null)
                {
                    return "";
                }

                using (var stream = ex.Response.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Backslashes are doubled first so the backslashes added by the later replacements are not
        /// doubled again; null or empty returns "".
        /// </summary>
        private static string EscapeJson(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }

            return value
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t");
        }
    }
}
