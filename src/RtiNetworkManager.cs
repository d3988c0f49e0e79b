/*
 * Carries Twitch-driven trigger requests and their visible results between players in a Photon
 * room, using two named REPOLib NetworkedEvents whose payloads are Photon Hashtables. A non-host
 * client forwards a request to the master client; the host checks it, drops duplicates, queues it
 * locally and answers with an admission receipt. The host later broadcasts sync messages (popups,
 * player effects, event objects, attributions, cooldowns), and every receiver checks each one for
 * shape, protocol version and permitted sender before running it on the main thread. Public entry
 * points called off the main thread re-post themselves through MainThreadDispatcher. Role and
 * identity queries made off that thread read a snapshot that RefreshRuntimeSnapshotOnMainThread
 * publishes, and Initialize must run, directly or through EnsureInitialized, before anything can
 * be sent.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;
using Random = UnityEngine.Random;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// All state is static and shared by every caller in the process; the request-side collections
    /// below are reset whenever the level generation reported by RtiPlayerEffectLifecycle changes.
    /// </summary>
    public static class RtiNetworkManager
    {
        /// <summary>
        /// Each refresh builds a new instance and swaps it in whole, so a reader holding one
        /// instance sees values from a single refresh.
        /// </summary>
        private sealed class RtiNetworkRuntimeSnapshot
        {
            /// <summary>
            /// Read by IsMultiplayer when it is called off the main thread.
            /// </summary>
            public bool IsMultiplayer { get; set; }
            /// <summary>
            /// Read by IsHostOrSingleplayer off the main thread; true in singleplayer as well as
            /// for the master client.
            /// </summary>
            public bool IsHostOrSingleplayer { get; set; }
            /// <summary>
            /// True in singleplayer, or in multiplayer only when Photon reports connected-and-ready
            /// and in a room.
            /// </summary>
            public bool IsRoomReady { get; set; }
            /// <summary>
            /// Photon actor number of this player; 1 outside multiplayer, matching what
            /// GetLocalActorNumber returns there.
            /// </summary>
            public int LocalActorNumber { get; set; }
            /// <summary>
            /// Actor number of the master client in multiplayer, 0 when Photon has no master
            /// client, and 1 in singleplayer; compared against incoming sender numbers off the main
            /// thread.
            /// </summary>
            public int AuthorityActorNumber { get; set; } = 1;
            /// <summary>
            /// This fallback differs from GetLocalPlayerName's own 'LocalPlayer' fallback, and
            /// IsMissingOriginPlayerName treats this text as a missing name.
            /// </summary>
            public string LocalPlayerName { get; set; } = "Unknown Player";
        }

        /// <summary>
        /// Guards only the one-time registration in Initialize; no other static state is taken
        /// under this lock.
        /// </summary>
        private static readonly object NetworkLock = new object();
        /// <summary>
        /// Starting values describe a singleplayer host with no room, so off-thread queries made
        /// before the first refresh report host authority, actor 1 and a not-ready room.
        /// </summary>
        private static RtiNetworkRuntimeSnapshot currentRuntimeSnapshot =
            new RtiNetworkRuntimeSnapshot
            {
                IsMultiplayer = false,
                IsHostOrSingleplayer = true,
                IsRoomReady = false,
                LocalActorNumber = 1,
                LocalPlayerName = "Unknown Player"
            };
        /// <summary>
        /// Sent as the 'v' key in every payload; both handlers drop any message whose 'v' differs,
        /// so every peer must carry the same value.
        /// </summary>
        private const int ProtocolVersion = 1;
        /// <summary>
        /// Names under which Initialize registers the request event and the sync event.
        /// </summary>
        private const string TriggerRequestEventName = "RTI.TriggerRequest.v1";
        private const string TriggerSyncEventName = "RTI.TriggerSync.v1";
        /// <summary>
        /// Payload key and values that choose between debug and forwarded-trigger handling in
        /// HandleTriggerRequestEvent; a missing key is read as debug.
        /// </summary>
        private const string RequestTypeKey = "requestType";
        private const string RequestTypeDebug = "debug";
        private const string RequestTypeTrigger = "trigger";
        /// <summary>
        /// Payload key naming the sync kind; IsAllowedSyncSender compares the values below with
        /// exact ordinal equality, and a value not listed there is refused for every sender.
        /// </summary>
        private const string SyncTypeKey = "syncType";
        private const string SyncTypeDebug = "debug";
        /// <summary>
        /// Popup for a successful trigger, shown on clients with an origin suffix and sound; the
        /// host drops its own copy.
        /// </summary>
        private const string SyncTypeTriggerResult = "triggerResult";
        /// <summary>
        /// Host-only type; every receiver applies its presentation, only clients apply its gameplay
        /// part.
        /// </summary>
        private const string SyncTypePlayerEffect = "playerEffect";
        /// <summary>
        /// Type sent by BroadcastObjectAttributionSync for any attributed object identified by
        /// PhotonView ID.
        /// </summary>
        private const string SyncTypeEnemyAttribution = "enemyAttribution";
        /// <summary>
        /// Accepted from the authority or from the dead actor itself, so a client may report its
        /// own death.
        /// </summary>
        private const string SyncTypeDeathAttribution = "deathAttribution";
        /// <summary>
        /// This and the event-object, mimic and gold-visual types are accepted only from the
        /// authority, and each of their handlers returns on the host, which receives its own
        /// RaiseAll copy.
        /// </summary>
        private const string SyncTypeBoonVfx = "boonVfx";
        private const string SyncTypeEventObjectActivation = "eventObjectActivation";
        private const string SyncTypeMimicExplosion = "mimicExplosion";
        /// <summary>
        /// Accepted from the authority or from either tethered actor, so a client may send it.
        /// </summary>
        private const string SyncTypeTetherHardPull = "tetherHardPull";
        private const string SyncTypeGoldValuableVisual = "goldValuableVisual";
        /// <summary>
        /// Sent with RaiseOthers by the host; receivers also verify the master client directly in
        /// their handler.
        /// </summary>
        private const string SyncTypeChatCommandUserCooldown = "chatCommandUserCooldown";
        /// <summary>
        /// Host-sent notice shown only on clients that are in popup state when it runs.
        /// </summary>
        private const string SyncTypeQueuedTriggerNotice = "queuedTriggerNotice";
        /// <summary>
        /// Tells the forwarding client whether the host queued its request; carries targetActor so
        /// other receivers ignore it.
        /// </summary>
        private const string SyncTypeAdmissionReceipt = "triggerAdmissionReceipt";
        /// <summary>
        /// Host-only; carries one bool that every receiver, host included, passes to
        /// RtiPausedTriggerQueue.
        /// </summary>
        private const string SyncTypePausedQueueSettings = "pausedQueueSettings";
        /// <summary>
        /// Sent by any room member after finishing its share of a player effect; only the host acts
        /// on it.
        /// </summary>
        private const string SyncTypeEventSlotCompletion = "eventSlotCompletion";
        /// <summary>
        /// Host-only and sent with RaiseOthers; only the client named by originActor applies it.
        /// </summary>
        private const string SyncTypeChatCommandAuthorityCooldown = "chatCommandAuthorityCooldown";
        /// <summary>
        /// Per-sender rate window used by AdmitPeerMessage.
        /// </summary>
        private sealed class NetworkAdmissionWindow
        {
            /// <summary>
            /// Stopwatch tick count at which the current one-second window began.
            /// </summary>
            internal long Started;
            /// <summary>
            /// Messages counted in the current window, including refused ones.
            /// </summary>
            internal int Count;
        }
        /// <summary>
        /// Rate windows keyed by sender actor number; capped at 256 senders and cleared on a level
        /// change.
        /// </summary>
        private static readonly Dictionary<int, NetworkAdmissionWindow>
            SenderWindows =
                new Dictionary<int, NetworkAdmissionWindow>();
        /// <summary>
        /// Recently accepted 'sender:triggerId' keys used to drop replayed requests; paired with
        /// ReceivedRequestOrder so the set never holds more than 2048 keys.
        /// </summary>
        private static readonly HashSet<string> ReceivedRequestIds =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Insertion order of the keys in ReceivedRequestIds, so the oldest key is evicted first.
        /// </summary>
        private static readonly Queue<string> ReceivedRequestOrder =
            new Queue<string>();
        /// <summary>
        /// Created once by Initialize; each send path checks it for null before use.
        /// </summary>
        private static NetworkedEvent triggerRequestEvent;
        /// <summary>
        /// Carries every host-to-room and peer sync message; all of them arrive in
        /// HandleTriggerSyncEvent.
        /// </summary>
        private static NetworkedEvent triggerSyncEvent;
        /// <summary>
        /// Set true inside the lock before the events are built; EnsureInitialized reads it without
        /// the lock and Initialize re-checks it under the lock.
        /// </summary>
        private static bool initialized;
        /// <summary>
        /// Level generation at the last reset of the admission collections; a different value from
        /// RtiPlayerEffectLifecycle triggers a reset.
        /// </summary>
        private static int admissionLevelGeneration;

        /// <summary>
        /// Captures the live game and Photon role and identity so off-main-thread callers of
        /// IsMultiplayer, IsHostOrSingleplayer, GetLocalActorNumber, GetLocalPlayerName,
        /// GetAuthorityActorNumber, ResolvePhotonPlayerName and ShouldForwardLocalTriggerToHost get
        /// consistent answers. Called from another thread it does nothing and the previous snapshot
        /// stays.
        /// </summary>
        public static void RefreshRuntimeSnapshotOnMainThread()
        {
            if (!MainThreadDispatcher.IsMainThread)
                return;
            bool multiplayer = false;
            bool hostOrSingleplayer = true;
            bool roomReady = false;
            int actorNumber = 1;
            string playerName = "Unknown Player";
            // If any query throws, the locals not yet assigned keep their singleplayer defaults
            // and the snapshot is still published.
            try
            {
                multiplayer = IsMultiplayer();
                hostOrSingleplayer = IsHostOrSingleplayer();
                // Example: in multiplayer while Photon is still joining, roomReady is false, so
                // ShouldForwardLocalTriggerToHost refuses to forward.
                roomReady = !multiplayer ||
                    (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom);
                actorNumber = GetLocalActorNumber();
                playerName = GetLocalPlayerName();
            }
            catch { }
            var snapshot = new RtiNetworkRuntimeSnapshot
            {
                IsMultiplayer = multiplayer,
                IsHostOrSingleplayer = hostOrSingleplayer,
                IsRoomReady = roomReady,
                AuthorityActorNumber = multiplayer
                    ? (PhotonNetwork.MasterClient?.ActorNumber ?? 0)
                    : 1,
                LocalActorNumber = actorNumber,
                LocalPlayerName = string.IsNullOrWhiteSpace(playerName)
                    ? "Unknown Player"
                    : playerName
            };
            // Publishes the new object atomically; readers use Volatile.Read and see either the
            // old or the new snapshot whole.
            Interlocked.Exchange(ref currentRuntimeSnapshot, snapshot);
        }

        /// <summary>
        /// Decides from the snapshot alone, so it can be called from any thread but is only as
        /// current as the last refresh; true only for a non-host peer in a ready multiplayer room.
        /// </summary>
        public static bool ShouldForwardLocalTriggerToHost()
        {
            RtiNetworkRuntimeSnapshot snapshot = Volatile.Read(ref currentRuntimeSnapshot);
            return snapshot.IsMultiplayer && snapshot.IsRoomReady &&
                !snapshot.IsHostOrSingleplayer;
        }
        /// <summary>
        /// Fills blank origin fields on a locally created request; requests flagged
        /// ReceivedFromNetwork are left alone because the host already set their origin from the
        /// Photon sender.
        /// </summary>
        public static void PopulateMissingLocalOrigin(TriggerRequest request)
        {
            if (request == null || request.ReceivedFromNetwork) return;
            // Zero or negative means unset; outside multiplayer GetLocalActorNumber yields 1.
            if (request.OriginActorNumber <= 0)
                request.OriginActorNumber = GetLocalActorNumber();
            if (IsMissingOriginPlayerName(request.OriginPlayerName))
            {
                string local = GetLocalPlayerName();
                // On the main thread GetLocalPlayerName never returns a missing name, so this
                // fallback to 'Host' or 'LocalPlayer' applies when the snapshot still holds
                // 'Unknown Player'.
                request.OriginPlayerName = IsMissingOriginPlayerName(local)
                    ? (IsMultiplayer() ? "Host" : "LocalPlayer")
                    : local;
            }
        }

        /// <summary>
        /// Client-side entry that registers the request with RtiAdmissionReceipts before sending,
        /// so the host's admission-receipt sync can later resolve it, or this method marks it
        /// failed. Returns true when the request was sent or queued for sending, not when the host
        /// accepted it.
        /// </summary>
        public static bool QueueTriggerRequestToHostOnMainThread(TriggerRequest request, out string responseText)
        {
            TriggerRequest capturedRequest;
            responseText = "";
            if (request == null)
            {
                responseText = "Cannot forward a null RTI trigger request.";
                return false;
            }
            // Track refuses when RtiAdmissionReceipts will not take another pending request;
            // nothing is sent then.
            if (!RtiAdmissionReceipts.Track(request))
            {
                responseText = "Too many requests are waiting for host acceptance.";
                return false;
            }
            // On the main thread the send happens at once, and a failed send resolves the receipt
            // as not accepted right away.
            if (MainThreadDispatcher.IsMainThread)
            {
                bool forwarded = SendTriggerRequestToHost(request, out responseText);
                if (!forwarded) RtiAdmissionReceipts.Resolve(request.TriggerId, false);
                return forwarded;
            }
            // The queued action repeats the send on the main thread; if that later send fails, the
            // receipt is resolved false and the reason is only logged, because the caller has
            // already been answered.
            capturedRequest = request;
            bool queued = MainThreadDispatcher.EnqueueCritical(() =>
            {
                string innerResponseText;
                if (!SendTriggerRequestToHost(capturedRequest, out innerResponseText))
                {
                    RtiAdmissionReceipts.Resolve(
                        capturedRequest.TriggerId,
                        false);
                    Plugin.Log.LogWarning(innerResponseText);
                }
            });
            // If the dispatcher refuses the action, the tracked receipt is resolved false at once
            // so it does not stay pending.
            if (!queued) RtiAdmissionReceipts.Resolve(request.TriggerId, false);
            responseText = queued
                ? "RTI trigger request accepted for main-thread forwarding to the host."
                : "RTI trigger request could not be forwarded because the bounded main-thread queue was full.";
            return queued;
        }

        /// <summary>
        /// Registers both events once per process. The flag is set before the NetworkedEvent
        /// constructors run, so a repeat call returns without retrying even if an event was not
        /// created, and senders then find a null event.
        /// </summary>
        public static void Initialize()
        {
            lock (NetworkLock)
            {
                if (initialized)
                {
                    return;
                }

                initialized = true;

                // Binds each event name to its handler; HandleTriggerRequestEvent and
                // HandleTriggerSyncEvent receive the raw Photon EventData.
                triggerRequestEvent = new NetworkedEvent(
                    TriggerRequestEventName,
                    HandleTriggerRequestEvent);

                triggerSyncEvent = new NetworkedEvent(
                    TriggerSyncEventName,
                    HandleTriggerSyncEvent);
            }

            // Logged outside the lock, after both registrations.
            Plugin.Log.LogInfo(
                "RTI network proof-of-concept events registered.");
        }

        /// <summary>
        /// Sends a test request to the master client; the host acts on it only when
        /// DebugTestCommandsEnabled is on, and answers with a debug popup to the room.
        /// </summary>
        public static bool SendDebugTriggerRequestToHost(string message, out string responseText)
        {
            responseText = "";
            // Off the main thread the method re-posts itself and reports only whether the
            // dispatcher took it; the inner call's response text is discarded.
            if (!MainThreadDispatcher.IsMainThread)
            {
                string capturedMessage = message ?? "";
                bool queued = MainThreadDispatcher.EnqueueCritical(() =>
                {
                    string innerResponseText;
                    SendDebugTriggerRequestToHost(capturedMessage, out innerResponseText);
                });
                responseText = queued
                    ? "RTI debug trigger request accepted for main-thread sending."
                    : "RTI debug trigger request was rejected because the bounded main-thread queue was full.";
                return queued;
            }
            // Registers the events on demand if Initialize has not run yet.
            EnsureInitialized();

            if (triggerRequestEvent == null)
            {
                responseText =
                    "RTI network trigger request event is not registered.";
                return false;
            }

            // Blank input becomes a fixed ping text; other input is trimmed.
            string resolvedMessage =
                string.IsNullOrWhiteSpace(message)
                    ? "RTI network ping"
                    : message.Trim();

            // No multiplayer check is made here. The payload carries requestType 'debug', and
            // originActor and originPlayer are informational, since the host takes the origin from
            // the Photon sender.
            Hashtable payload = new Hashtable
            {
                { "v", ProtocolVersion },
                { RequestTypeKey, RequestTypeDebug },
                { "triggerId", Guid.NewGuid().ToString("N") },
                { "originActor", GetLocalActorNumber() },
                { "originPlayer", GetLocalPlayerName() },
                { "viewer", "NetworkTest" },
                { "effect", "message" },
                { "triggerKind", "networktest" },
                { "message", resolvedMessage },
                { "sentUtc", DateTime.UtcNow.ToString("o") }
            };

            // RaiseMasterClient sends reliably to the current master client only.
            triggerRequestEvent.RaiseEvent(
                payload,
                NetworkingEvents.RaiseMasterClient,
                SendOptions.SendReliable);

            responseText =
                "RTI network trigger request sent to host:\n" +
                "  Message: " + resolvedMessage + "\n" +
                "  Local actor: " + GetLocalActorNumber() + "\n" +
                "  Local player: " + GetLocalPlayerName();

            return true;
        }

        /// <summary>
        /// Forwards a real trigger to the host. Off the main thread it delegates to
        /// QueueTriggerRequestToHostOnMainThread, which also tracks an admission receipt; a direct
        /// main-thread call tracks none. Checks run in order: null request, unregistered event, not
        /// multiplayer, already host.
        /// </summary>
        public static bool SendTriggerRequestToHost(
            TriggerRequest request,
            out string responseText)
        {
            responseText = "";
            if (!MainThreadDispatcher.IsMainThread)
                return QueueTriggerRequestToHostOnMainThread(
                    request,
                    out responseText);
            EnsureInitialized();

            if (request == null)
            {
                responseText =
                    "Cannot send RTI trigger request to host because the request was null.";
                return false;
            }

            // Null when registration failed or has not happened; EnsureInitialized above has
            // already tried to register.
            if (triggerRequestEvent == null)
            {
                responseText =
                    "RTI network trigger request event is not registered.";
                return false;
            }

            if (!IsMultiplayer())
            {
                responseText =
                    "Cannot send RTI trigger request to host because this is not a multiplayer session.";
                return false;
            }

            // A host must queue its own triggers locally; the false return with this text tells
            // the caller so.
            if (IsHostOrSingleplayer())
            {
                responseText =
                    "This instance is already host/single-player, so the trigger should be queued locally.";
                return false;
            }

            // Assigns a fresh 32-hex-digit id into the request itself, so the caller holds the id
            // the host will de-duplicate and answer against.
            if (string.IsNullOrWhiteSpace(request.TriggerId))
            {
                request.TriggerId = Guid.NewGuid().ToString("N");
            }

            // Origin values are sent for breadcrumbs and logs only;
            // HandleForwardedTriggerRequestEvent replaces them with the Photon sender and its room
            // nickname.
            int originActor =
                request.OriginActorNumber > 0
                    ? request.OriginActorNumber
                    : GetLocalActorNumber();

            string originPlayer =
                !string.IsNullOrWhiteSpace(request.OriginPlayerName)
                    ? request.OriginPlayerName
                    : GetLocalPlayerName();

            // The START and RETURNED breadcrumbs bracket RaiseEvent; finding only the first one
            // places a failure inside the send.
            RtiCrashBreadcrumbs.MarkRequest(
                "CLIENT_FORWARD_TO_HOST_START",
                request,
                "originActor=" + originActor +
                    "; originPlayer=" + originPlayer,
                true);

            // Keys must match the names HandleForwardedTriggerRequestEvent reads. Strings with
            // defaults are never blank, fields without a default go as TriggerRequest holds them,
            // and null values pass ValidateNetworkPayload; numeric fields are read back through
            // GetInt.
            Hashtable payload = new Hashtable
            {
                { "v", ProtocolVersion },
                { RequestTypeKey, RequestTypeTrigger },
                { "triggerId", request.TriggerId },
                { "originActor", originActor },
                { "originPlayer", originPlayer },
                { "viewer", string.IsNullOrWhiteSpace(request.User) ? "TwitchViewer" : request.User },
                { "effect", string.IsNullOrWhiteSpace(request.Effect) ? "" : request.Effect },
                { "source", string.IsNullOrWhiteSpace(request.Source) ? "network" : request.Source },
                { "triggerKind", string.IsNullOrWhiteSpace(request.TriggerKind) ? "network" : request.TriggerKind },
                { "chatUserId", request.ChatUserId ?? "" },
                { "twitchActivityKey", request.TwitchActivityKey },
                { "twitchSubmissionId", request.TwitchSubmissionId },
                { "twitchActivityPart", request.TwitchActivityPart },
                { "queueActivityId", request.QueueActivityId },
                { "queueDisplayName", request.QueueDisplayName },
                { "bits", request.BitsAmount },
                { "giftCount", request.GiftCount },
                { "raidViewers", request.RaidViewers },
                { "subTier", request.SubTier },
                { "messageOnlyText", request.MessageOnlyText ?? "" },
                { "ttsMessage", request.TtsMessage ?? "" },
                { "suppressIndividualMessage",
                    request.SuppressIndividualMessage },
                { "sentUtc", DateTime.UtcNow.ToString("o") }
            };

            // Sent reliably to the master client only; no reply arrives here, and the outcome
            // comes later as an admission receipt addressed by targetActor.
            triggerRequestEvent.RaiseEvent(
                payload,
                NetworkingEvents.RaiseMasterClient,
                SendOptions.SendReliable);

            RtiCrashBreadcrumbs.MarkRequest(
                "CLIENT_FORWARD_TO_HOST_RETURNED",
                request,
                "originActor=" + originActor +
                    "; originPlayer=" + originPlayer,
                true);

            responseText =
                "RTI trigger request forwarded to host:\n" +
                "  Trigger ID: " + request.TriggerId + "\n" +
                "  User: " + request.User + "\n" +
                "  Effect: " + request.Effect + "\n" +
                "  Trigger Kind: " + request.TriggerKind + "\n" +
                "  Origin actor: " + originActor + "\n" +
                "  Origin player: " + originPlayer;

            Plugin.Log.LogInfo(responseText);
            return true;
        }

        /// <summary>
        /// Host-only in multiplayer: sends a queued-trigger popup through BroadcastPopupSync, with
        /// the activity text in the triggerId slot and the raid duration extension for the trigger
        /// kind. Clients show it only while RtiQueuedTriggerNotices reports popup state.
        /// </summary>
        internal static void BroadcastQueuedTriggerNotice(
            TriggerRequest request, string activity, string message)
        {
            if (!IsMultiplayer() || !IsHostOrSingleplayer()) return;
            BroadcastPopupSync(
                SyncTypeQueuedTriggerNotice, activity,
                request.OriginActorNumber, request.OriginPlayerName,
                request.User, message, "",
                RepoMessageManager.GetRaidMessageExtension(
                    request.TriggerKind, null));
        }

        /// <summary>
        /// Replies to a forwarded request. RaiseAll goes to everyone, and each receiver resolves a
        /// receipt only when targetActor equals its own actor number.
        /// </summary>
        private static void SendAdmissionReceipt(
            string triggerId, int targetActor, bool accepted)
        {
            // Also sends nothing when the sync event has not been created; no registration is
            // attempted here.
            if (!IsHostOrSingleplayer() || triggerSyncEvent == null) return;
            NetworkedEvent localTriggerSyncEvent = triggerSyncEvent;
            Hashtable payload = new Hashtable
            {
                { "v", ProtocolVersion },
                { SyncTypeKey, SyncTypeAdmissionReceipt },
                { "triggerId", triggerId },
                { "targetActor", targetActor },
                { "accepted", accepted }
            };
            localTriggerSyncEvent.RaiseEvent(
                payload, NetworkingEvents.RaiseAll, SendOptions.SendReliable);
        }

        /// <summary>
        /// Unlike the other broadcasters this one does not re-post itself: called off the main
        /// thread, or by anyone but a multiplayer host, it returns false and sends nothing.
        /// RaiseAll includes the host, whose handler also applies the setting.
        /// </summary>
        internal static bool BroadcastPausedQueueSettings(bool enabled)
        {
            if (!MainThreadDispatcher.IsMainThread || !IsMultiplayer() ||
                !IsHostOrSingleplayer()) return false;
            EnsureInitialized();
            if (triggerSyncEvent == null) return false;
            NetworkedEvent localTriggerSyncEvent = triggerSyncEvent;
            Hashtable payload = new Hashtable
            {
                { "v", ProtocolVersion },
                { SyncTypeKey, SyncTypePausedQueueSettings },
                { "enabled", enabled }
            };
            localTriggerSyncEvent.RaiseEvent(
                payload, NetworkingEvents.RaiseAll, SendOptions.SendReliable);
            return true;
        }
        /// <summary>
        /// Host-side broadcast of one viewer's shared chat-command cooldown to the other players,
        /// each of which accepts it only from the master client. Requires the shared-cooldown
        /// option, a multiplayer host, Multiple Streamer Mode and an expiry still in the future.
        /// </summary>
        public static bool BroadcastChatCommandUserCooldownSync(
            string viewerName,
            string chatUserId,
            DateTime availableAtUtc,
            string triggerId,
            out string responseText)
        {
            responseText = "";
            // Off-thread calls re-post with null strings turned into empty ones; the returned flag
            // and text describe only the queueing.
            if (!MainThreadDispatcher.IsMainThread)
            {
                string capturedViewerName = viewerName ?? "";
                string capturedChatUserId = chatUserId ?? "";
                string capturedTriggerId = triggerId ?? "";
                DateTime capturedAvailableAtUtc = availableAtUtc;
                bool queued = MainThreadDispatcher.EnqueueCritical(() =>
                {
                    string innerResponseText;
                    BroadcastChatCommandUserCooldownSync(
                        capturedViewerName,
                        capturedChatUserId,
                        capturedAvailableAtUtc,
                        capturedTriggerId,
                        out innerResponseText);
                });
                responseText = queued
                    ? "Shared user cooldown sync accepted for main-thread broadcast."
                    : "Shared user cooldown sync was rejected because the bounded main-thread queue was full.";
                return queued;
            }
            // The order of these checks decides which refusal text the caller gets when several
            // apply.
            if (!RtiChatCommandTriggerOptions.SharedUserCooldown)
            {
                responseText = "Shared User Cooldown is disabled.";
                return false;
            }
            if (!IsMultiplayer() || !IsHostOrSingleplayer())
            {
                responseText = "Only the multiplayer host can broadcast a shared user cooldown.";
                return false;
            }
            if (Plugin.MultipleStreamerMode == null ||
                !Plugin.MultipleStreamerMode.Value)
            {
                responseText = "Multiple Streamer Mode is disabled.";
                return false;
            }
            // Local or Unspecified times are converted with ToUniversalTime, which treats
            // Unspecified as local; a Local value in a zone two hours ahead of UTC moves back two
            // hours.
            if (availableAtUtc.Kind != DateTimeKind.Utc)
            {
                availableAtUtc = availableAtUtc.ToUniversalTime();
            }
            // Compared after conversion, so an expiry equal to now is also refused.
            if (availableAtUtc <= DateTime.UtcNow)
            {
                responseText = "The shared user cooldown expiry was not in the future.";
                return false;
            }
            // Registration is attempted only after every check has passed.
            EnsureInitialized();
            if (triggerSyncEvent == null)
            {
                responseText = "RTI network sync event is not registered.";
                return false;
            }
            // The expiry is written in round-trip 'o' form so receivers parse it with
            // RoundtripKind and keep the UTC kind.
            Hashtable payload = new Hashtable
            {
                { "v", ProtocolVersion },
                { SyncTypeKey, SyncTypeChatCommandUserCooldown },
                {
                    "triggerId",
                    string.IsNullOrWhiteSpace(triggerId)
                        ? Guid.NewGuid().ToString("N")
                        : triggerId
                },
                {
                    "viewer",
                    string.IsNullOrWhiteSpace(viewerName)
                        ? "TwitchViewer"
                        : viewerName.Trim()
                },
                {
                    "chatUserId",
                    string.IsNullOrWhiteSpace(chatUserId)
                        ? ""
                        : chatUserId.Trim()
                },
                {
                    "availableAtUtc",
                    availableAtUtc.ToString("o")
                }
            };
            // RaiseOthers: the host does not receive its own copy.
            triggerSyncEvent.RaiseEvent(
                payload,
                NetworkingEvents.RaiseOthers,
                SendOptions.SendReliable);
            responseText =
                "Shared chat command user cooldown broadcast. User: " +
                payload["viewer"] + "; available at UTC: " +
                payload["availableAtUtc"] + ".";
            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(responseText);
            }
            return true;
        }

        /// <summary>
        /// Tells one originating client the host's authoritative global and per-category cooldown
        /// expiries; other players receive it too but ignore it unless originActor is their own
        /// actor number. DateTime.MinValue for either expiry means disabled.
        /// </summary>
        public static bool BroadcastChatCommandAuthorityCooldownSync(
            int originActorNumber,
            RtiTargetCategory category,
            DateTime globalAvailableAtUtc,
            DateTime categoryAvailableAtUtc,
            string triggerId,
            out string responseText)
        {
            responseText = "";
            if (!MainThreadDispatcher.IsMainThread)
            {
                int capturedOriginActorNumber = originActorNumber;
                RtiTargetCategory capturedCategory = category;
                DateTime capturedGlobalAvailableAtUtc = globalAvailableAtUtc;
                DateTime capturedCategoryAvailableAtUtc = categoryAvailableAtUtc;
                string capturedTriggerId = triggerId ?? "";
                bool queued = MainThreadDispatcher.EnqueueCritical(() =>
                {
                    string innerResponseText;
                    BroadcastChatCommandAuthorityCooldownSync(
                        capturedOriginActorNumber,
                        capturedCategory,
                        capturedGlobalAvailableAtUtc,
                        capturedCategoryAvailableAtUtc,
                        capturedTriggerId,
                        out innerResponseText);
                });
                responseText = queued
                    ? "Chat command authority cooldown sync accepted for main-thread broadcast."
                    : "Chat command authority cooldown sync was rejected because the bounded main-thread queue was full.";
                return queued;
            }
            // Role is checked before the origin actor, so a client gets the host-only refusal
            // whatever arguments it passes.
            if (!IsMultiplayer() || !IsHostOrSingleplayer())
            {
                responseText =
                    "Only the multiplayer host can broadcast chat command authority cooldown state.";
                return false;
            }
            // A non-positive origin could never match a receiver's actor number, so nothing is
            // sent.
            if (originActorNumber <= 0)
            {
                responseText =
                    "Chat command authority cooldown sync had no valid originating actor.";
                return false;
            }
            EnsureInitialized();
            if (triggerSyncEvent == null)
            {
                responseText = "RTI network sync event is not registered.";
                return false;
            }
            // MinValue is left as is so it still means disabled; other non-UTC values are
            // converted.
            if (globalAvailableAtUtc.Kind != DateTimeKind.Utc &&
                globalAvailableAtUtc != DateTime.MinValue)
            {
                globalAvailableAtUtc = globalAvailableAtUtc.ToUniversalTime();
            }
            if (categoryAvailableAtUtc.Kind != DateTimeKind.Utc &&
                categoryAvailableAtUtc != DateTime.MinValue)
            {
                categoryAvailableAtUtc = categoryAvailableAtUtc.ToUniversalTime();
            }
            // Category travels as the enum name, which the receiver parses case-insensitively and
            // checks with IsDefined. A MinValue expiry is sent as an empty string, which
            // ParseCooldownTimestamp on the receiver turns back into MinValue.
            Hashtable payload = new Hashtable
            {
                { "v", ProtocolVersion },
                { SyncTypeKey, SyncTypeChatCommandAuthorityCooldown },
                {
                    "triggerId",
                    string.IsNullOrWhiteSpace(triggerId)
                        ? Guid.NewGuid().ToString("N")
                        : triggerId
                },
                { "originActor", originActorNumber },
                { "category", category.ToString() },
                {
                    "globalAvailableAtUtc",
                    globalAvailableAtUtc == DateTime.MinValue
                        ? ""
                        : globalAvailableAtUtc.ToString("o")
                },
                {
                    "categoryAvailableAtUtc",
                    categoryAvailableAtUtc == DateTime.MinValue
                        ? ""
                        : categoryAvailableAtUtc.ToString("o")
                }
            };
            triggerSyncEvent.RaiseEvent(
                payload,
                NetworkingEvents.RaiseOthers,
                SendOptions.SendReliable);
            responseText =
                "Chat command authority cooldown state broadcast. Origin actor: " +
                originActorNumber + "; category: " + category +
                "; global available at UTC: " +
                (globalAvailableAtUtc == DateTime.MinValue
                    ? "disabled"
                    : globalAvailableAtUtc.ToString("o")) +
                "; category available at UTC: " +
                (categoryAvailableAtUtc == DateTime.MinValue
                    ? "disabled"
                    : categoryAvailableAtUtc.ToString("o")) + ".";
            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(responseText);
            }
            return true;
        }

        /// <summary>
        /// Host-only in multiplayer: sends a boon visual effect at a world position to everyone.
        /// The host's handler returns at once, and clients play it through RepoBoonPresentation if
        /// the level and authority are unchanged when it runs.
        /// </summary>
        public static bool BroadcastBoonVfxSync(
            string context,
            string user,
            string triggerId,
            Vector3 position,
            int targetActorNumber = 0,
            string targetPlayerName = "")
        {
            // Off the main thread the result is whether the dispatcher accepted the re-posted
            // call, not whether a broadcast happened.
            if (!MainThreadDispatcher.IsMainThread)
            {
                string capturedContext = context ?? "";
                string capturedUser = user ?? "";
                string capturedTriggerId = triggerId ?? "";
                Vector3 capturedPosition = position;
                int capturedTargetActorNumber = targetActorNumber;
                string capturedTargetPlayerName = targetPlayerName ?? "";
                return MainThreadDispatcher.EnqueueCritical(() =>
                    BroadcastBoonVfxSync(capturedContext, capturedUser, capturedTriggerId, capturedPosition, capturedTargetActorNumber, capturedTargetPlayerName));
            }

            // Both role checks must pass; a singleplayer host sends nothing.
            if (!IsHostOrSingleplayer())
            {
                return false;
            }

            if (!IsMultiplayer())
            {
                return false;
            }

            if (triggerSyncEvent == null)
            {
                Plugin.Log.LogWarning("Cannot broadcast RTI boon VFX sync because the sync event is not registered.");
                return false;
            }

            // The Vector3 is split into three floats because ValidateNetworkPayload admits only
            // strings, numbers, bools and null.
            Hashtable payload = new Hashtable
                {
                    { "v", ProtocolVersion },
                    { SyncTypeKey, SyncTypeBoonVfx },
                    { "triggerId", string.IsNullOrWhiteSpace(triggerId) ? Guid.NewGuid().ToString("N") : triggerId },
                    { "viewer", string.IsNullOrWhiteSpace(user) ? "TwitchViewer" : user },
                    { "context", string.IsNullOrWhiteSpace(context) ? "boon VFX" : context },
                    { "x", position.x },
                    { "y", position.y },
                    { "z", position.z },
                    { "targetActor", targetActorNumber },
                    { "targetPlayer", string.IsNullOrWhiteSpace(targetPlayerName) ? "" : targetPlayerName },
                    { "sentUtc", DateTime.UtcNow.ToString("o") }
                };

            triggerSyncEvent.RaiseEvent(
                payload,
                NetworkingEvents.RaiseAll,
                SendOptions.SendReliable);

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI boon VFX sync broadcast:\n" +
                    "  Context: " + payload["context"] + "\n" +
                    "  Trigger ID: " + payload["triggerId"] + "\n" +
                    "  User: " + payload["viewer"] + "\n" +
                    "  Position: " + position + "\n" +
                    "  Target actor: " + targetActorNumber + "\n" +
                    "  Target player: " + (string.IsNullOrWhiteSpace(targetPlayerName) ? "none" : targetPlayerName));
            }

            return true;
        }

        /// <summary>
        /// Host-only in multiplayer: tells clients to activate an event object identified by its
        /// PhotonView ID with the host's settings; the host drops its own copy. A non-positive view
        /// id is refused and logged only with extended logging.
        /// </summary>
        public static bool BroadcastEventObjectActivationSync(
            TriggerResult result,
            EventDefinition eventDefinition,
            int networkViewId,
            int targetActorNumber = 0,
            string targetPlayerName = "",
            bool bananaModeEnabled = false,
            string moshpitBananaSongAssetName = "",
            float moshpitBananaSongStartTime = 0f,
            float moshpitBananaSongBpm = 0f,
            float authoritativeRadius = 0f)
        {
            if (!MainThreadDispatcher.IsMainThread)
            {
                TriggerResult capturedResult = result;
                EventDefinition capturedEventDefinition = eventDefinition;
                int capturedNetworkViewId = networkViewId;
                int capturedTargetActorNumber = targetActorNumber;
                string capturedTargetPlayerName = targetPlayerName ?? "";
                bool capturedBananaModeEnabled = bananaModeEnabled;
                string capturedSongAssetName = moshpitBananaSongAssetName ?? "";
                float capturedSongStartTime = moshpitBananaSongStartTime;
                float capturedSongBpm = moshpitBananaSongBpm;
                float capturedAuthoritativeRadius = authoritativeRadius;
                return MainThreadDispatcher.EnqueueCritical(() => BroadcastEventObjectActivationSync(capturedResult, capturedEventDefinition, capturedNetworkViewId,
                        capturedTargetActorNumber, capturedTargetPlayerName,
                        capturedBananaModeEnabled, capturedSongAssetName,
                        capturedSongStartTime, capturedSongBpm,
                        capturedAuthoritativeRadius));
            }

            // Null inputs are refused before the role checks, without a log.
            if (result == null || eventDefinition == null)
            {
                return false;
            }

            if (!IsHostOrSingleplayer())
            {
                return false;
            }

            if (!IsMultiplayer())
            {
                return false;
            }

            if (triggerSyncEvent == null)
            {
                Plugin.Log.LogWarning("Cannot broadcast RTI event object activation sync because the sync event is not registered.");
                return false;
            }

            // A non-positive PhotonView ID names no networked object, so nothing is sent.
            if (networkViewId <= 0)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogWarning(
                        "Cannot broadcast RTI event object activation sync because no PhotonView ID was available.\n" +
                        "  Event: " + eventDefinition.Command + "\n" +
                        "  Trigger ID: " + result.TriggerId);
                }
                return false;
            }

            // An override above zero wins, otherwise the definition radius; e.g. override 0 with
            // definition radius 6 gives 6, override 9 gives 9.
            float resolvedAuthoritativeRadius =
                authoritativeRadius > 0f
                    ? authoritativeRadius
                    : eventDefinition.Radius;

            // Build, raise-start and raise-returned breadcrumbs place a failure in payload
            // building, in the send, or after it.
            RtiCrashBreadcrumbs.RecordNetwork(
                "EVENT_OBJECT_SYNC_BUILD_START",
                result.TriggerId,
                result.Effect,
                eventDefinition.Command,
                "networkViewId=" + networkViewId +
                    "; targetActor=" + targetActorNumber +
                    "; targetPlayer=" + targetPlayerName +
                    "; radius=" + resolvedAuthoritativeRadius +
                    "; duration=" + eventDefinition.Duration,
                true);

            // zeroGRadius is filled only for eventzerogravity and is 0 for other commands; song
            // start time and BPM are clamped to zero or more, and eventName falls back to the
            // command text.
            Hashtable payload = new Hashtable
            {
                { "v", ProtocolVersion },
                { SyncTypeKey, SyncTypeEventObjectActivation },
                {
                    "triggerId",
                    string.IsNullOrWhiteSpace(result.TriggerId)
                        ? Guid.NewGuid().ToString("N")
                        : result.TriggerId
                },
                { "originActor", result.OriginActorNumber },
                {
                    "originPlayer",
                    string.IsNullOrWhiteSpace(result.OriginPlayerName)
                        ? "Unknown Player"
                        : result.OriginPlayerName
                },
                {
                    "viewer",
                    string.IsNullOrWhiteSpace(result.User)
                        ? "TwitchViewer"
                        : result.User
                },
                {
                    "source",
                    string.IsNullOrWhiteSpace(result.Source) ? "" : result.Source
                },
                {
                    "triggerKind",
                    string.IsNullOrWhiteSpace(result.TriggerKind)
                        ? ""
                        : result.TriggerKind
                },
                {
                    "eventCommand",
                    string.IsNullOrWhiteSpace(eventDefinition.Command)
                        ? ""
                        : eventDefinition.Command
                },
                {
                    "eventName",
                    string.IsNullOrWhiteSpace(eventDefinition.Name)
                        ? eventDefinition.Command
                        : eventDefinition.Name
                },
                { "networkViewId", networkViewId },
                { "duration", eventDefinition.Duration },
                { "grabbable", eventDefinition.Grabbable },
                { "equippable", eventDefinition.Equippable },
                { "radius", resolvedAuthoritativeRadius },
                {
                    "zeroGRadius",
                    string.Equals(
                        eventDefinition.Command,
                        "eventzerogravity",
                        StringComparison.OrdinalIgnoreCase)
                        ? resolvedAuthoritativeRadius
                        : 0f
                },
                { "levitation", eventDefinition.Levitation },
                {
                    "levitationDuration",
                    eventDefinition.LevitationDuration
                },
                {
                    "levitationForce",
                    eventDefinition.LevitationForce
                },
                {
                    "levitationTumblePlayer",
                    eventDefinition.LevitationTumblePlayer
                },
                { "initialForce", eventDefinition.InitialForce },
                { "minVelocity", eventDefinition.MinVelocity },
                { "targetActor", targetActorNumber },
                {
                    "targetPlayer",
                    string.IsNullOrWhiteSpace(targetPlayerName)
                        ? ""
                        : targetPlayerName
                },
                { "bananaMode", bananaModeEnabled },
                {
                    "moshpitBananaSongAsset",
                    string.IsNullOrWhiteSpace(moshpitBananaSongAssetName)
                        ? ""
                        : moshpitBananaSongAssetName
                },
                {
                    "moshpitBananaSongStart",
                    Mathf.Max(0f, moshpitBananaSongStartTime)
                },
                {
                    "moshpitBananaSongBpm",
                    Mathf.Max(0f, moshpitBananaSongBpm)
                },
                { "sentUtc", DateTime.UtcNow.ToString("o") }
            };

            RtiCrashBreadcrumbs.RecordNetwork(
                "EVENT_OBJECT_SYNC_RAISE_START",
                result.TriggerId,
                result.Effect,
                eventDefinition.Command,
                "networkViewId=" + networkViewId +
                    "; targetActor=" + targetActorNumber,
                true);

            triggerSyncEvent.RaiseEvent(
                payload,
                NetworkingEvents.RaiseAll,
                SendOptions.SendReliable);

            RtiCrashBreadcrumbs.RecordNetwork(
                "EVENT_OBJECT_SYNC_RAISE_RETURNED",
                result.TriggerId,
                result.Effect,
                eventDefinition.Command,
                "networkViewId=" + networkViewId +
                    "; targetActor=" + targetActorNumber,
                true);

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI event object activation sync broadcast:\n" +
                    "  Event: " + eventDefinition.Command + "\n" +
                    "  Name: " + eventDefinition.Name + "\n" +
                    "  Trigger ID: " + payload["triggerId"] + "\n" +
                    "  User: " + result.User + "\n" +
                    "  Network View ID: " + networkViewId + "\n" +
                    "  Duration: " + eventDefinition.Duration + "\n" +
                    "  Grabbable: " + eventDefinition.Grabbable + "\n" +
                    "  Equippable: " + eventDefinition.Equippable + "\n" +
                    "  Radius: " + resolvedAuthoritativeRadius + "\n" +
                    "  Authoritative radius override: " + authoritativeRadius + "\n" +
                    "  Target actor: " + targetActorNumber + "\n" +
                    "  Banana Mode: " + bananaModeEnabled + "\n" +
                    "  Moshpit banana song asset: " +
                    (string.IsNullOrWhiteSpace(moshpitBananaSongAssetName) ? "none" : moshpitBananaSongAssetName) +
                    "\n  Moshpit banana song start time: " +
                    Mathf.Max(0f, moshpitBananaSongStartTime).ToString("0.###") +
                    "\n  Moshpit banana song BPM: " +
                    RtiMoshpitEventOptions.FormatBpmForLog(moshpitBananaSongBpm));
            }

            return true;
        }

        /// <summary>
        /// Host-only in multiplayer: asks clients to apply the gold valuable visual to the object
        /// with this PhotonView ID. Clients ignore it when bananaMode is false, and a non-positive
        /// id is refused before sending.
        /// </summary>
        public static bool BroadcastGoldValuableVisualSync(
            TriggerResult result,
            int networkViewId,
            string resolvedValuableName,
            string replacementReport,
            bool bananaModeEnabled)
        {
            if (!MainThreadDispatcher.IsMainThread)
            {
                TriggerResult capturedResult = result;
                int capturedNetworkViewId = networkViewId;
                string capturedResolvedValuableName = resolvedValuableName ?? "";
                string capturedReplacementReport = replacementReport ?? "";
                bool capturedBananaModeEnabled = bananaModeEnabled;
                return MainThreadDispatcher.EnqueueCritical(() =>
                    BroadcastGoldValuableVisualSync(
                        capturedResult,
                        capturedNetworkViewId,
                        capturedResolvedValuableName,
                        capturedReplacementReport,
                        capturedBananaModeEnabled));
            }

            if (result == null)
            {
                return false;
            }

            if (!IsHostOrSingleplayer())
            {
                return false;
            }

            if (!IsMultiplayer())
            {
                return false;
            }

            if (triggerSyncEvent == null)
            {
                Plugin.Log.LogWarning(
                    "Cannot broadcast RTI Gold visual sync because the sync event is not registered.");
                return false;
            }

            if (networkViewId <= 0)
            {
                if (Plugin.ExtendedLogging != null &&
                    Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogWarning(
                        "Cannot broadcast RTI Gold visual sync because no PhotonView ID was available.\n" +
                        "  Trigger ID: " + result.TriggerId + "\n" +
                        "  Valuable: " + resolvedValuableName);
                }
                return false;
            }

            // Blank strings get defaults, and triggerId falls back to a fresh id so receivers
            // always log one.
            Hashtable payload = new Hashtable
            {
                { "v", ProtocolVersion },
                { SyncTypeKey, SyncTypeGoldValuableVisual },
                {
                    "triggerId",
                    string.IsNullOrWhiteSpace(result.TriggerId)
                        ? Guid.NewGuid().ToString("N")
                        : result.TriggerId
                },
                { "originActor", result.OriginActorNumber },
                {
                    "originPlayer",
                    string.IsNullOrWhiteSpace(result.OriginPlayerName)
                        ? "Unknown Player"
                        : result.OriginPlayerName
                },
                {
                    "viewer",
                    string.IsNullOrWhiteSpace(result.User)
                        ? "TwitchViewer"
                        : result.User
                },
                {
                    "source",
                    string.IsNullOrWhiteSpace(result.Source)
                        ? ""
                        : result.Source
                },
                {
                    "triggerKind",
                    string.IsNullOrWhiteSpace(result.TriggerKind)
                        ? ""
                        : result.TriggerKind
                },
                { "networkViewId", networkViewId },
                {
                    "valuableName",
                    string.IsNullOrWhiteSpace(resolvedValuableName)
                        ? ""
                        : resolvedValuableName
                },
                { "bananaMode", bananaModeEnabled },
                {
                    "replacementReport",
                    string.IsNullOrWhiteSpace(replacementReport)
                        ? ""
                        : replacementReport
                },
                { "sentUtc", DateTime.UtcNow.ToString("o") }
            };

            // RaiseAll reaches the host too, whose handler returns early.
            triggerSyncEvent.RaiseEvent(
                payload,
                NetworkingEvents.RaiseAll,
                SendOptions.SendReliable);

            if (Plugin.ExtendedLogging != null &&
                Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI Gold visual sync broadcast:\n" +
                    "  Trigger ID: " + payload["triggerId"] + "\n" +
                    "  User: " + result.User + "\n" +
                    "  Network View ID: " + networkViewId + "\n" +
                    "  Valuable: " + resolvedValuableName);
            }

            return true;
        }

        /// <summary>
        /// Host-only in multiplayer: replays a mimic explosion on clients with the host's position,
        /// radius, damage, force, upward modifier and sound volume; the host drops its own copy,
        /// and missing keys on a client fall back to the defaults in HandleMimicExplosionSyncEvent.
        /// </summary>
        public static bool BroadcastMimicExplosionSync(
            TriggerResult result,
            Vector3 position,
            int sourceNetworkViewId,
            float radius,
            int damage,
            int force,
            float upwardsModifier,
            int soundVolume)
        {
            if (!MainThreadDispatcher.IsMainThread)
            {
                TriggerResult capturedResult = result;
                Vector3 capturedPosition = position;
                int capturedSourceNetworkViewId = sourceNetworkViewId;
                float capturedRadius = radius;
                int capturedDamage = damage;
                int capturedForce = force;
                float capturedUpwardsModifier = upwardsModifier;
                int capturedSoundVolume = soundVolume;
                return MainThreadDispatcher.EnqueueCritical(() =>
                    BroadcastMimicExplosionSync(
                        capturedResult,
                        capturedPosition,
                        capturedSourceNetworkViewId,
                        capturedRadius,
                        capturedDamage,
                        capturedForce,
                        capturedUpwardsModifier,
                        capturedSoundVolume));
            }

            if (result == null)
            {
                return false;
            }

            if (!IsHostOrSingleplayer())
            {
                return false;
            }

            if (!IsMultiplayer())
            {
                return false;
            }

            if (triggerSyncEvent == null)
            {
                Plugin.Log.LogWarning(
                    "Cannot broadcast RTI Mimic explosion sync because the sync event is not registered.");
                return false;
            }

            RtiCrashBreadcrumbs.RecordNetwork(
                "MIMIC_EXPLOSION_SYNC_BUILD_START",
                result.TriggerId,
                result.Effect,
                result.SelectedCommand,
                "sourceNetworkViewId=" + sourceNetworkViewId +
                    "; position=" + position +
                    "; radius=" + radius +
                    "; damage=" + damage +
                    "; force=" + force +
                    "; upwardsModifier=" + upwardsModifier +
                    "; soundVolume=" + soundVolume,
                true);

            // Position goes as three floats, and damage, force and sound volume as ints, matching
            // the GetFloat and GetInt reads on the receiver.
            Hashtable payload = new Hashtable
            {
                { "v", ProtocolVersion },
                { SyncTypeKey, SyncTypeMimicExplosion },
                {
                    "triggerId",
                    string.IsNullOrWhiteSpace(result.TriggerId)
                        ? Guid.NewGuid().ToString("N")
                        : result.TriggerId
                },
                { "originActor", result.OriginActorNumber },
                {
                    "originPlayer",
                    string.IsNullOrWhiteSpace(result.OriginPlayerName)
                        ? "Unknown Player"
                        : result.OriginPlayerName
                },
                {
                    "viewer",
                    string.IsNullOrWhiteSpace(result.User)
                        ? "TwitchViewer"
                        : result.User
                },
                {
                    "source",
                    string.IsNullOrWhiteSpace(result.Source)
                        ? ""
                        : result.Source
                },
                {
                    "triggerKind",
                    string.IsNullOrWhiteSpace(result.TriggerKind)
                        ? ""
                        : result.TriggerKind
                },
                {
                    "sourceNetworkViewId",
                    sourceNetworkViewId
                },
                { "x", position.x },
                { "y", position.y },
                { "z", position.z },
                { "radius", radius },
                { "damage", damage },
                { "force", force },
                {
                    "upwardsModifier",
                    upwardsModifier
                },
                {
                    "soundVolume",
                    soundVolume
                },
                {
                    "sentUtc",
                    DateTime.UtcNow.ToString("o")
                }
            };

            RtiCrashBreadcrumbs.RecordNetwork(
                "MIMIC_EXPLOSION_SYNC_RAISE_START",
                result.TriggerId,
                result.Effect,
                result.SelectedCommand,
                "sourceNetworkViewId=" + sourceNetworkViewId +
                    "; position=" + position,
                true);

            triggerSyncEvent.RaiseEvent(
                payload,
                NetworkingEvents.RaiseAll,
                SendOptions.SendReliable);

            RtiCrashBreadcrumbs.RecordNetwork(
                "MIMIC_EXPLOSION_SYNC_RAISE_RETURNED",
                result.TriggerId,
                result.Effect,
                result.SelectedCommand,
                "sourceNetworkViewId=" + sourceNetworkViewId +
                    "; position=" + position,
                true);

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI Mimic explosion sync broadcast:\n" +
                    "  Trigger ID: " + payload["triggerId"] + "\n" +
                    "  User: " + result.User + "\n" +
                    "  Source Network View ID: " + sourceNetworkViewId + "\n" +
                    "  Position: " + position + "\n" +
                    "  Radius: " + radius + "\n" +
                    "  Damage: " + damage + "\n" +
                    "  Force: " + force + "\n" +
                    "  Upwards Modifier: " + upwardsModifier + "\n" +
                    "  Sound Volume: " + soundVolume);
            }

            return true;
        }

        /// <summary>
        /// Sends a test popup from the host. Receivers accept the 'debug' sync only from the
        /// authority and only with DebugTestCommandsEnabled on.
        /// </summary>
        public static bool BroadcastDebugPopupToAll(
            string message,
            out string responseText)
        {
            responseText = "";
            if (!MainThreadDispatcher.IsMainThread)
            {
                string capturedMessage = message ?? "";
                bool queued = MainThreadDispatcher.EnqueueCritical(() =>
                {
                    string innerResponseText;
                    BroadcastDebugPopupToAll(
                        capturedMessage,
                        out innerResponseText);
                });
                responseText = queued
                    ? "RTI debug popup accepted for main-thread broadcast."
                    : "RTI debug popup was rejected because the bounded main-thread queue was full.";
                return queued;
            }
            EnsureInitialized();

            // Host or singleplayer is enough here; multiplayer is not required.
            if (!IsHostOrSingleplayer())
            {
                responseText =
                    "Only the host can broadcast RTI network popup sync messages.";
                return false;
            }

            string resolvedMessage =
                string.IsNullOrWhiteSpace(message)
                    ? "RTI network popup broadcast"
                    : message.Trim();

            // The host's own actor number and name are sent as the origin.
            BroadcastPopupSync(
                "debug",
                Guid.NewGuid().ToString("N"),
                GetLocalActorNumber(),
                GetLocalPlayerName(),
                "NetworkTest",
                resolvedMessage);

            responseText =
                "RTI network popup sync broadcast:\n" +
                "  Message: " + resolvedMessage;

            return true;
        }

        /// <summary>
        /// Host-only in multiplayer: broadcasts the popup for a finished trigger. It skips null
        /// results, eventstaff results whose staff spawn was not announced, non-success statuses,
        /// suppressed results unless their type is 'message', and empty display messages. The SFX
        /// category and raid duration extension travel with the popup.
        /// </summary>
        public static void BroadcastTriggerResultSync(TriggerResult result)
        {
            if (!MainThreadDispatcher.IsMainThread)
            {
                TriggerResult capturedResult = result;
                // If the dispatcher refuses, the result is dropped and only a session breadcrumb
                // records it.
                if (!MainThreadDispatcher.EnqueueCritical(() => BroadcastTriggerResultSync(capturedResult)))
                {
                    RtiCrashBreadcrumbs.MarkSessionEvent("TRIGGER_RESULT_SYNC_QUEUE_REJECTED", "The bounded main-thread queue was full.", true);
                }
                return;
            }
            if (result == null)
            {
                RtiCrashBreadcrumbs.RecordNetwork(
                    "TRIGGER_RESULT_SYNC_REJECTED_NULL_RESULT",
                    "",
                    "",
                    "",
                    "",
                    true);
                return;
            }

            // The eventstaff check returns before the enter breadcrumb, so an unannounced staff
            // result leaves no breadcrumb.
            if (string.Equals(result.SelectedCommand, "eventstaff", StringComparison.OrdinalIgnoreCase))
            {
                if (!result.StaffSpawnAnnounced)
                    return;
            }


            // From here each skip reason leaves its own breadcrumb.
            RtiCrashBreadcrumbs.MarkResult(
                "TRIGGER_RESULT_SYNC_METHOD_ENTER",
                result,
                "",
                true);

            if (!IsHostOrSingleplayer())
            {
                RtiCrashBreadcrumbs.MarkResult(
                    "TRIGGER_RESULT_SYNC_SKIPPED_NOT_HOST",
                    result,
                    "",
                    false);
                return;
            }

            if (!IsMultiplayer())
            {
                RtiCrashBreadcrumbs.MarkResult(
                    "TRIGGER_RESULT_SYNC_SKIPPED_SINGLEPLAYER",
                    result,
                    "",
                    false);
                return;
            }

            // Only 'Success' in any case is synced; 'success' passes, 'Failed' does not.
            if (!string.Equals(result.Status, "Success", StringComparison.OrdinalIgnoreCase))
            {
                RtiCrashBreadcrumbs.MarkResult(
                    "TRIGGER_RESULT_SYNC_SKIPPED_STATUS",
                    result,
                    "status=" + result.Status,
                    false);

                return;
            }

            // A suppressed result is still synced if its ResultType is 'message' in any case;
            // every other suppressed type stops here.
            if (result.SuppressIndividualMessage &&
                !string.Equals(
                    result.ResultType,
                    "message",
                    StringComparison.OrdinalIgnoreCase))
            {
                RtiCrashBreadcrumbs.MarkResult(
                    "TRIGGER_RESULT_SYNC_SKIPPED_SUPPRESSED",
                    result,
                    "",
                    false);
                return;
            }

            string message = BuildTriggerResultSyncMessage(result);

            if (string.IsNullOrWhiteSpace(message))
            {
                RtiCrashBreadcrumbs.MarkResult(
                    "TRIGGER_RESULT_SYNC_SKIPPED_EMPTY_MESSAGE",
                    result,
                    "",
                    false);
                return;
            }

            RtiCrashBreadcrumbs.MarkResult(
                "TRIGGER_RESULT_POPUP_BROADCAST_START",
                result,
                "message=" + message,
                true);

            // Origin actor and name travel so each client can build its own origin suffix.
            BroadcastPopupSync(
                SyncTypeTriggerResult,
                result.TriggerId,
                result.OriginActorNumber,
                result.OriginPlayerName,
                result.User,
                message,
                RtiTriggerSfxManager.GetSfxCategoryForResult(result),
                RepoMessageManager.GetRaidMessageExtension(
                    result.TriggerKind,
                    result.ResultType));

            RtiCrashBreadcrumbs.MarkResult(
                "TRIGGER_RESULT_POPUP_BROADCAST_RETURNED",
                result,
                "message=" + message,
                true);
        }

        /// <summary>
        /// Sends a slot-completion notice with no role or thread check; any room member may send
        /// it, and only the host's handler acts on it, after checking the id is at most 128
        /// characters and the token exactly 32.
        /// </summary>
        internal static void SendEventSlotCompletion(
            string triggerId, string token)
        {
            // Checks Photon's InRoom rather than the game's multiplayer flag.
            if (!PhotonNetwork.InRoom || triggerSyncEvent == null) return;
            var payload = new Hashtable
            {
                { "v", ProtocolVersion },
                { SyncTypeKey, SyncTypeEventSlotCompletion },
                { "triggerId", triggerId },
                { "slotToken", token }
            };
            triggerSyncEvent.RaiseEvent(
                payload,
                NetworkingEvents.RaiseAll,
                SendOptions.SendReliable);
        }

        /// <summary>
        /// Host-only in multiplayer: broadcasts a player effect with the target actor list, then
        /// tells RtiConcurrentEventSlots which players to expect completions from. Every receiver,
        /// host included, applies presentation; only clients apply the gameplay part.
        /// </summary>
        public static bool BroadcastPlayerEffectSync(
            TriggerResult result,
            string effectKey,
            string effectName,
            float duration,
            float strength,
            List<RtiTargetPlayerInfo> targets,
            string effectData = "")
        {
            if (!MainThreadDispatcher.IsMainThread)
            {
                TriggerResult capturedResult = result;
                string capturedEffectKey = effectKey ?? "";
                string capturedEffectName = effectName ?? "";
                float capturedDuration = duration;
                float capturedStrength = strength;
                // Copies the list so changes the caller makes after queueing do not alter the
                // targets sent; null becomes an empty list, which later fails the no-targets
                // check.
                List<RtiTargetPlayerInfo> capturedTargets =
                    targets == null
                        ? new List<RtiTargetPlayerInfo>()
                        : new List<RtiTargetPlayerInfo>(targets);
                string capturedEffectData = effectData ?? "";
                return MainThreadDispatcher.EnqueueCritical(() =>
                    BroadcastPlayerEffectSync(
                        capturedResult,
                        capturedEffectKey,
                        capturedEffectName,
                        capturedDuration,
                        capturedStrength,
                        capturedTargets,
                        capturedEffectData));
            }

            if (result == null)
            {
                return false;
            }

            if (!IsHostOrSingleplayer())
            {
                return false;
            }

            if (!IsMultiplayer())
            {
                return false;
            }

            // No registration is attempted here; a null event is logged and refused.
            if (triggerSyncEvent == null)
            {
                Plugin.Log.LogWarning("Cannot broadcast RTI player effect sync because the sync event is not registered.");
                return false;
            }

            // The host's Banana Mode state is added to effectData before sending, so the
            // breadcrumb, payload and log all carry the merged text.
            effectData =
                RtiHostAuthoritativeModeSettings.AddHostBananaModeToEffectData(
                    effectKey,
                    effectData);

            // Example: targets with actors 2, 0, 2 and 5 give the CSV '2,5', while the name list
            // keeps all four entries, including the duplicate and actor 0.
            string targetActors = BuildTargetActorCsv(targets);
            string targetNames = BuildTargetNameList(targets);
            // An empty CSV means no positive actor numbers, so no receiver could match itself; the
            // sync is refused.
            if (string.IsNullOrWhiteSpace(targetActors))
            {
                Plugin.Log.LogWarning("Cannot broadcast RTI player effect sync because no target actor numbers were available.\n" + "  Effect: " + effectKey + "\n" + "  Trigger ID: " + result.TriggerId + "\n" + "  Targets: " + targetNames);
                return false;
            }

            RtiCrashBreadcrumbs.RecordNetwork(
                "PLAYER_EFFECT_SYNC_BUILD_START",
                result.TriggerId,
                result.Effect,
                result.SelectedCommand,
                "effectKey=" + effectKey +
                    "; effectName=" + effectName +
                    "; duration=" + duration +
                    "; strength=" + strength +
                    "; targetActors=" + targetActors +
                    "; targetNames=" + targetNames +
                    "; effectData=" + effectData,
                true);

            // slotToken pairs this trigger and effect key; clients pass it back through
            // RtiConcurrentEventSlots when they finish or skip the effect.
            Hashtable payload = new Hashtable
            {
                { "v", ProtocolVersion },
                { SyncTypeKey, SyncTypePlayerEffect },
                {
                    "triggerId",
                    string.IsNullOrWhiteSpace(result.TriggerId)
                        ? Guid.NewGuid().ToString("N")
                        : result.TriggerId
                },
                { "originActor", result.OriginActorNumber },
                {
                    "originPlayer",
                    string.IsNullOrWhiteSpace(result.OriginPlayerName)
                        ? "Unknown Player"
                        : result.OriginPlayerName
                },
                {
                    "viewer",
                    string.IsNullOrWhiteSpace(result.User)
                        ? "TwitchViewer"
                        : result.User
                },
                {
                    "effectKey",
                    string.IsNullOrWhiteSpace(effectKey)
                        ? ""
                        : effectKey
                },
                {
                    "effectName",
                    string.IsNullOrWhiteSpace(effectName)
                        ? effectKey
                        : effectName
                },
                { "duration", duration },
                { "strength", strength },
                {
                    "effectData",
                    effectData ?? ""
                },
                {
                    "slotToken",
                    RtiConcurrentEventSlots.TokenFor(
                        result.TriggerId, effectKey)
                },
                {
                    "targetActors",
                    targetActors
                },
                {
                    "targetNames",
                    targetNames
                },
                {
                    "sentUtc",
                    DateTime.UtcNow.ToString("o")
                }
            };

            RtiCrashBreadcrumbs.RecordNetwork(
                "PLAYER_EFFECT_SYNC_RAISE_START",
                result.TriggerId,
                result.Effect,
                result.SelectedCommand,
                "effectKey=" + effectKey +
                    "; targetActors=" + targetActors,
                true);

            // RaiseAll includes the host so its presentation step runs too.
            triggerSyncEvent.RaiseEvent(
                payload,
                NetworkingEvents.RaiseAll,
                SendOptions.SendReliable);

            // Registered after the send returns and only on the success path, so expectations
            // exist only for broadcasts that were raised.
            RtiConcurrentEventSlots.ExpectPlayers(result, effectKey, targets);

            RtiCrashBreadcrumbs.RecordNetwork(
                "PLAYER_EFFECT_SYNC_RAISE_RETURNED",
                result.TriggerId,
                result.Effect,
                result.SelectedCommand,
                "effectKey=" + effectKey +
                    "; targetActors=" + targetActors,
                true);

            // This log is unconditional, unlike the broadcasters that log only with extended
            // logging.
            Plugin.Log.LogInfo(
                "RTI player effect sync broadcast:\n" +
                "  Effect: " + effectKey + "\n" +
                "  Name: " + effectName + "\n" +
                "  Trigger ID: " + payload["triggerId"] + "\n" +
                "  User: " + result.User + "\n" +
                "  Duration: " + duration + "\n" +
                "  Strength: " + strength + "\n" +
                "  Effect Data: " + effectData + "\n" +
                "  Target actors: " + targetActors + "\n" +
                "  Targets: " + targetNames);

            return true;
        }

        /// <summary>
        /// No host check: any multiplayer peer may send, and receivers accept it only from the
        /// authority or from one of the two actors.
        /// </summary>
        public static bool BroadcastTetherHardPullSync(
            string triggerId,
            int firstActor,
            int secondActor,
            float strength,
            float gracePeriod)
        {
            if (!MainThreadDispatcher.IsMainThread)
            {
                string capturedTriggerId = triggerId ?? "";
                int capturedFirstActor = firstActor;
                int capturedSecondActor = secondActor;
                float capturedStrength = strength;
                float capturedGracePeriod = gracePeriod;
                return MainThreadDispatcher.EnqueueCritical(() => BroadcastTetherHardPullSync(
                        capturedTriggerId,
                        capturedFirstActor,
                        capturedSecondActor,
                        capturedStrength,
                        capturedGracePeriod));
            }

            // The multiplayer check comes first, so singleplayer returns false without registering
            // the events.
            if (!IsMultiplayer()) return false;
            EnsureInitialized();
            if (triggerSyncEvent == null)
            {
                Plugin.Log.LogWarning(
                    "Cannot broadcast RTI tether hard pull sync because the sync event is not registered.");
                return false;
            }

            // Both actors must be positive and different; the check follows registration, so an
            // invalid pair still registers the events but sends nothing.
            if (firstActor <= 0 || secondActor <= 0 || firstActor == secondActor) return false;
            // sourceActor is informational; the receiver takes the Photon sender instead.
            Hashtable payload = new Hashtable
            {
                { "v", ProtocolVersion },
                { SyncTypeKey, SyncTypeTetherHardPull },
                {
                    "triggerId",
                    string.IsNullOrWhiteSpace(triggerId) ? "" : triggerId
                },
                { "firstActor", firstActor },
                { "secondActor", secondActor },
                { "strength", strength },
                { "gracePeriod", gracePeriod },
                { "sourceActor", GetLocalActorNumber() },
                { "sentUtc", DateTime.UtcNow.ToString("o") }
            };
            // RaiseAll includes the sender, whose own handler validates and applies the pull like
            // any other receiver.
            triggerSyncEvent.RaiseEvent(
                payload, NetworkingEvents.RaiseAll, SendOptions.SendReliable);
            if (Plugin.ExtendedLogging != null &&
                Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI tether hard pull sync broadcast:\n" +
                    "  Trigger ID: " + triggerId + "\n" +
                    "  First actor: " + firstActor + "\n" +
                    "  Second actor: " + secondActor + "\n" +
                    "  Strength: " + strength.ToString("0.###") + "\n" +
                    "  Grace period: " + gracePeriod.ToString("0.###"));
            }
            return true;
        }

        /// <summary>
        /// Host-only in multiplayer: tells clients which trigger and viewer spawned the object with
        /// this PhotonView ID, using the 'enemyAttribution' type; clients register it through
        /// TriggerAttributionManager and the host drops its copy.
        /// </summary>
        public static bool BroadcastObjectAttributionSync(
            TriggerAttributionRecord record)
        {
            if (!MainThreadDispatcher.IsMainThread)
            {
                TriggerAttributionRecord capturedRecord = record;
                return MainThreadDispatcher.EnqueueCritical(() =>
                    BroadcastObjectAttributionSync(capturedRecord));
            }

            if (record == null)
            {
                return false;
            }

            if (!IsHostOrSingleplayer())
            {
                return false;
            }

            if (!IsMultiplayer())
            {
                return false;
            }

            if (triggerSyncEvent == null)
            {
                Plugin.Log.LogWarning("Cannot broadcast RTI object attribution sync because the sync event is not registered.");
                return false;
            }

            // A non-positive PhotonView ID is refused and always logged, unlike the event-object
            // case.
            if (record.NetworkViewId <= 0)
            {
                Plugin.Log.LogWarning("Cannot broadcast RTI object attribution sync because no PhotonView ID was available.\n" + "  Trigger ID: " + record.TriggerId + "\n" + "  User: " + record.User + "\n" + "  Display Name: " + record.DisplayName + "\n" + "  Object: " + record.ObjectName);
                return false;
            }

            RtiCrashBreadcrumbs.RecordNetwork(
                "ENEMY_ATTRIBUTION_SYNC_BUILD_START",
                record.TriggerId,
                record.Effect,
                record.Command,
                "networkViewId=" + record.NetworkViewId +
                    "; displayName=" + record.DisplayName +
                    "; object=" + record.ObjectName,
                true);

            // Null strings become empty text rather than being sent as null, and a blank user
            // becomes 'TwitchViewer'.
            Hashtable payload = new Hashtable
            {
                { "v", ProtocolVersion },
                { SyncTypeKey, SyncTypeEnemyAttribution },
                { "triggerId", record.TriggerId ?? "" },
                {
                    "viewer",
                    string.IsNullOrWhiteSpace(record.User)
                        ? "TwitchViewer"
                        : record.User
                },
                { "source", record.Source ?? "" },
                { "triggerKind", record.TriggerKind ?? "" },
                { "effect", record.Effect ?? "" },
                { "command", record.Command ?? "" },
                { "displayName", record.DisplayName ?? "" },
                { "category", record.Category ?? "" },
                { "networkViewId", record.NetworkViewId },
                {
                    "objectName",
                    record.ObjectName ?? ""
                },
                {
                    "sentUtc",
                    DateTime.UtcNow.ToString("o")
                }
            };

            RtiCrashBreadcrumbs.RecordNetwork(
                "ENEMY_ATTRIBUTION_SYNC_RAISE_START",
                record.TriggerId,
                record.Effect,
                record.Command,
                "networkViewId=" + record.NetworkViewId,
                true);

            triggerSyncEvent.RaiseEvent(
                payload,
                NetworkingEvents.RaiseAll,
                SendOptions.SendReliable);

            RtiCrashBreadcrumbs.RecordNetwork(
                "ENEMY_ATTRIBUTION_SYNC_RAISE_RETURNED",
                record.TriggerId,
                record.Effect,
                record.Command,
                "networkViewId=" + record.NetworkViewId,
                true);

            Plugin.Log.LogInfo(
                "RTI object attribution sync broadcast:\n" +
                "  Trigger ID: " + record.TriggerId + "\n" +
                "  User: " + record.User + "\n" +
                "  Display Name: " + record.DisplayName + "\n" +
                "  Command: " + record.Command + "\n" +
                "  Network View ID: " + record.NetworkViewId + "\n" +
                "  Object: " + record.ObjectName);

            return true;
        }

        /// <summary>
        /// Broadcasts which trigger caused a player's death. There is no host check; receivers
        /// accept it from the authority or from the dead actor, and every receiver, host included,
        /// hands it to RtiDeathTracker.
        /// </summary>
        public static bool BroadcastDeathAttributionSync(
            string deathEventId,
            TriggerAttributionRecord record,
            int deadActorNumber,
            string deadPlayerName,
            Vector3 deathPosition)
        {
            if (!MainThreadDispatcher.IsMainThread)
            {
                string capturedDeathEventId = deathEventId ?? "";
                TriggerAttributionRecord capturedRecord = record;
                int capturedDeadActorNumber = deadActorNumber;
                string capturedDeadPlayerName = deadPlayerName ?? "";
                Vector3 capturedDeathPosition = deathPosition;
                return MainThreadDispatcher.EnqueueCritical(() =>
                    BroadcastDeathAttributionSync(
                        capturedDeathEventId,
                        capturedRecord,
                        capturedDeadActorNumber,
                        capturedDeadPlayerName,
                        capturedDeathPosition));
            }

            if (record == null)
            {
                return false;
            }

            // Any multiplayer peer may send; singleplayer sends nothing.
            if (!IsMultiplayer())
            {
                return false;
            }

            if (triggerSyncEvent == null)
            {
                Plugin.Log.LogWarning("Cannot broadcast RTI death attribution sync because the sync event is not registered.");
                return false;
            }

            // A blank id is replaced with a fresh GUID in N format.
            string resolvedDeathEventId = string.IsNullOrWhiteSpace(deathEventId) ? Guid.NewGuid().ToString("N") : deathEventId;
            // deadPlayer defaults to 'another player'; sentByActor and sentByPlayer are
            // informational, since the receiver gate uses the Photon sender.
            Hashtable payload = new Hashtable
                {
                    { "v", ProtocolVersion },
                    { SyncTypeKey, SyncTypeDeathAttribution },
                    { "deathEventId", resolvedDeathEventId },
                    { "triggerId", record.TriggerId ?? "" },
                    { "viewer", string.IsNullOrWhiteSpace(record.User) ? "TwitchViewer" : record.User },
                    { "source", record.Source ?? "" },
                    { "triggerKind", record.TriggerKind ?? "" },
                    { "effect", record.Effect ?? "" },
                    { "command", record.Command ?? "" },
                    { "displayName", record.DisplayName ?? "" },
                    { "category", record.Category ?? "" },
                    { "deadActor", deadActorNumber },
                    { "deadPlayer", string.IsNullOrWhiteSpace(deadPlayerName) ? "another player" : deadPlayerName },
                    { "deathX", deathPosition.x },
                    { "deathY", deathPosition.y },
                    { "deathZ", deathPosition.z },
                    { "sentByActor", GetLocalActorNumber() },
                    { "sentByPlayer", GetLocalPlayerName() },
                    { "sentUtc", DateTime.UtcNow.ToString("o") }
                };

            // RaiseAll, so the sender's own handler also receives the report.
            triggerSyncEvent.RaiseEvent(
                payload,
                NetworkingEvents.RaiseAll,
                SendOptions.SendReliable);

            Plugin.Log.LogInfo("RTI death attribution sync broadcast:\n" + "  Death Event ID: " + resolvedDeathEventId + "\n" + "  Trigger ID: " + record.TriggerId + "\n" + "  User: " + record.User + "\n" + "  Display Name: " + record.DisplayName + "\n" + "  Dead Actor: " + deadActorNumber + "\n" + "  Dead Player: " + deadPlayerName + "\n" + "  Death Position: " + deathPosition);

            return true;
        }

        /// <summary>
        /// Delegates to RepoMessageManager.BuildTriggerDisplayMessage; an empty result makes
        /// BroadcastTriggerResultSync skip the popup.
        /// </summary>
        private static string BuildTriggerResultSyncMessage(TriggerResult result)
        {
            return RepoMessageManager.BuildTriggerDisplayMessage(
                result,
                false);
        }

        /// <summary>
        /// Master client's actor number in multiplayer, 0 if Photon has none, or 1 in singleplayer;
        /// off the main thread the snapshot value is used.
        /// </summary>
        internal static int GetAuthorityActorNumber()
        {
            if (!MainThreadDispatcher.IsMainThread)
                return Volatile.Read(ref currentRuntimeSnapshot)
                    .AuthorityActorNumber;
            return IsMultiplayer()
                ? (PhotonNetwork.MasterClient?.ActorNumber ?? 0)
                : 1;
        }

        /// <summary>
        /// True only when this instance is host or singleplayer and actorNumber is the authority's;
        /// e.g. in singleplayer actor 1 gives true, while on a client whose master is actor 1 even
        /// actor 1 gives false because the client is not host.
        /// </summary>
        internal static bool HasExecutionAuthority(int actorNumber)
        {
            return actorNumber > 0 &&
                   actorNumber == GetAuthorityActorNumber() &&
                   IsHostOrSingleplayer();
        }

        /// <summary>
        /// First check on every incoming payload: at most 80 entries, string keys of at most 64
        /// characters, values limited to strings, finite floats or doubles, ints, longs, bools and
        /// null. Each string holds at most 16384 characters and all strings together at most 32768;
        /// two 16000-character strings (32000) pass, a third of 1000 (33000) fails.
        /// </summary>
        private static bool ValidateNetworkPayload(
            EventData eventData,
            Hashtable payload)
        {
            if (payload.Count > 80)
                return false;
            int characters = 0;
            foreach (object key in payload.Keys)
            {
                // Photon keys may be of any type; only string keys are allowed here.
                if (!(key is string text) || text.Length > 64)
                    return false;
                object value = payload[key];
                if (value is string stringValue)
                {
                    if (stringValue.Length > 16384)
                        return false;
                    characters += stringValue.Length;
                    if (characters > 32768)
                        return false;
                }
                else if (value is float floatValue)
                {
                    if (float.IsNaN(floatValue) ||
                        float.IsInfinity(floatValue))
                        return false;
                }
                else if (value is double doubleValue)
                {
                    if (double.IsNaN(doubleValue) ||
                        double.IsInfinity(doubleValue))
                        return false;
                }
                else if (!(value is int || value is bool || value is long ||
                    value == null))
                    return false;
            }
            // Outside multiplayer only actor 1, the local number there, is accepted.
            if (!IsMultiplayer())
                return eventData.Sender == 1;
            // A sender number that does not belong to a current room member is refused.
            if (!PhotonNetwork.InRoom ||
                PhotonNetwork.CurrentRoom == null ||
                PhotonNetwork.CurrentRoom.GetPlayer(
                    eventData.Sender, false) == null)
                return false;
            return true;
        }

        /// <summary>
        /// Limits one sender to 64 admitted messages per one-second window and tracks at most 256
        /// senders. A 65th message 0.5 s into a window is refused, and the first message 1 s or
        /// more after Started resets the count to 1. A level generation change clears all windows
        /// and the de-duplication record.
        /// </summary>
        private static bool AdmitPeerMessage(int sender)
        {
            int generation =
                RtiPlayerEffectLifecycle.CaptureLevelGeneration();
            // Clears rate windows and remembered request ids together, so an id accepted in a
            // previous level can be accepted again.
            if (admissionLevelGeneration != generation)
            {
                admissionLevelGeneration = generation;
                SenderWindows.Clear();
                ReceivedRequestIds.Clear();
                ReceivedRequestOrder.Clear();
            }
            // Stopwatch ticks, so changes to the wall clock do not affect the windows.
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            if (!SenderWindows.TryGetValue(
                sender, out NetworkAdmissionWindow window) || window == null)
            {
                // A new sender beyond the 256 tracked ones is refused outright until a level
                // change clears the table.
                if (SenderWindows.Count >= 256)
                    return false;
                window = new NetworkAdmissionWindow { Started = now };
                SenderWindows[sender] = window;
            }
            // Stopwatch.Frequency ticks make one second.
            if (now - window.Started >=
                System.Diagnostics.Stopwatch.Frequency)
            {
                window.Started = now;
                window.Count = 0;
            }
            // The counter grows even past the limit, so a refused sender stays refused until the
            // window restarts.
            return ++window.Count <= 64;
        }

        /// <summary>
        /// Accepts each sender-and-id pair once; blank ids or ids over 128 characters are refused.
        /// Sender 3 with id 'abc' gives the key '3:abc', so equal ids from different senders do not
        /// collide.
        /// </summary>
        private static bool AcceptRequestId(int sender, string triggerId)
        {
            if (string.IsNullOrWhiteSpace(triggerId) ||
                triggerId.Length > 128)
                return false;
            string key = sender.ToString() + ":" + triggerId;
            if (!ReceivedRequestIds.Add(key))
                return false;
            ReceivedRequestOrder.Enqueue(key);
            // Evicts oldest keys until at most 2048 remain; an evicted key could be accepted
            // again.
            while (ReceivedRequestOrder.Count > 2048)
                ReceivedRequestIds.Remove(
                    ReceivedRequestOrder.Dequeue());
            return true;
        }

        /// <summary>
        /// Gate for every sync type. The authority sender skips the rate limit; any other sender is
        /// counted by AdmitPeerMessage even if its type is then refused. Comparisons are exact
        /// ordinal, so a type differing only in case fails here although the later dispatch ignores
        /// case.
        /// </summary>
        private static bool IsAllowedSyncSender(
            EventData eventData,
            Hashtable payload,
            string syncType)
        {
            // Authority is the master client's actor number, or 1 in singleplayer, read live on
            // the main thread and from the snapshot elsewhere.
            bool authority =
                eventData.Sender == GetAuthorityActorNumber();
            if (!authority && !AdmitPeerMessage(eventData.Sender))
                return false;
            // Any admitted room member may report slot completion; the handler then restricts
            // processing to the host.
            if (syncType == SyncTypeEventSlotCompletion) return true;
            // Example: a death report from actor 3 with deadActor 3 passes; with deadActor 5 it
            // passes only if 3 is the authority.
            if (syncType == SyncTypeDeathAttribution)
                return authority || eventData.Sender ==
                    GetInt(payload, "deadActor", 0);
            if (syncType == SyncTypeTetherHardPull)
                return authority ||
                    eventData.Sender == GetInt(payload, "firstActor", 0) ||
                    eventData.Sender == GetInt(payload, "secondActor", 0);
            // Debug popups also need DebugTestCommandsEnabled on the receiving side.
            if (syncType == SyncTypeDebug)
                return authority && Plugin.DebugTestCommandsEnabled.Value;
            // The remaining listed types are host-to-room only; an unlisted type is refused for
            // every sender.
            return authority && (syncType == SyncTypePlayerEffect ||
                syncType == SyncTypeEnemyAttribution ||
                syncType == SyncTypeBoonVfx ||
                syncType == SyncTypeEventObjectActivation ||
                syncType == SyncTypeMimicExplosion ||
                syncType == SyncTypeGoldValuableVisual ||
                syncType == SyncTypeChatCommandAuthorityCooldown ||
                syncType == SyncTypeChatCommandUserCooldown ||
                syncType == SyncTypeTriggerResult ||
                syncType == SyncTypePausedQueueSettings ||
                syncType == SyncTypeAdmissionReceipt ||
                syncType == SyncTypeQueuedTriggerNotice);
        }

        /// <summary>
        /// Queues an action stamped with the level generation and authority actor current at
        /// receipt; when it runs on the main thread it is dropped if the level changed or another
        /// actor became authority. Returns whether the dispatcher accepted it.
        /// </summary>
        private static bool EnqueueCurrentLevelSync(Action action)
        {
            int level =
                RtiPlayerEffectLifecycle.CaptureLevelGeneration();
            // Captured now so the later comparison detects an authority change while the action
            // waited.
            int authority = GetAuthorityActorNumber();
            return MainThreadDispatcher.EnqueueCritical(() =>
            {
                if (!RtiPlayerEffectLifecycle.IsLevelGenerationCurrent(level) ||
                    authority != GetAuthorityActorNumber())
                    return;
                action();
            });
        }

        /// <summary>
        /// Host-side entry for requests. Non-hosts drop it, logged only with extended logging; then
        /// come shape, payload validation and rate limit, protocol version and requestType, in that
        /// order. Every sender is rate limited here, and exceptions are logged as ingress
        /// rejections instead of leaving the handler.
        /// </summary>
        private static void HandleTriggerRequestEvent(EventData eventData)
        {
            try
            {
                if (!IsHostOrSingleplayer())
                {
                    if (Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogInfo(
                            "RTI network trigger request ignored because this client is not host.");
                    }
                    return;
                }

                if (!(eventData.CustomData is Hashtable payload))
                {
                    Plugin.LogIngressRejection(
                        "RTI network trigger request ignored because payload was not a Photon Hashtable.");
                    return;
                }

                // Validation runs before rate admission, so malformed payloads do not use up the
                // sender's window.
                if (!ValidateNetworkPayload(eventData, payload) ||
                    !AdmitPeerMessage(eventData.Sender))
                {
                    Plugin.LogIngressRejection(
                        "RTI rejected an invalid or excessive network request.");
                    return;
                }

                // A missing or non-integer 'v' reads as 0 and fails the match.
                int protocolVersion = GetInt(payload, "v", 0);

                if (protocolVersion != ProtocolVersion)
                {
                    Plugin.LogIngressRejection(
                        "RTI network trigger request ignored because protocol version did not match. Received: " +
                        protocolVersion +
                        ", expected: " +
                        ProtocolVersion);

                    return;
                }

                // A missing requestType reads as debug. 'trigger' matches in any case, but debug
                // must match exactly and also needs DebugTestCommandsEnabled; otherwise the
                // request is dropped without a log.
                string requestType = GetString(payload, RequestTypeKey, RequestTypeDebug);

                if (string.Equals(requestType, RequestTypeTrigger, StringComparison.OrdinalIgnoreCase))
                {
                    HandleForwardedTriggerRequestEvent(eventData, payload);
                    return;
                }

                if (requestType == RequestTypeDebug &&
                    Plugin.DebugTestCommandsEnabled.Value)
                    HandleDebugTriggerRequestEvent(eventData, payload);
            }
            catch (Exception ex)
            {
                Plugin.LogIngressRejection("RTI network trigger request handler failed: " +
                    ex);
            }
        }

        /// <summary>
        /// Client-side handler; the host returns at once, and missing coordinates default to zero.
        /// </summary>
        private static void HandleBoonVfxSyncEvent(
            EventData eventData,
            Hashtable payload)
        {
            if (IsHostOrSingleplayer())
            {
                return;
            }

            string triggerId = GetString(payload, "triggerId", "");
            string viewer = GetString(payload, "viewer", "TwitchViewer");
            string context = GetString(payload, "context", "boon VFX");
            int targetActorNumber = GetInt(payload, "targetActor", 0);
            string targetPlayerName = GetString(payload, "targetPlayer", "");
            Vector3 position = new Vector3(
                GetFloat(payload, "x", 0f),
                GetFloat(payload, "y", 0f),
                GetFloat(payload, "z", 0f));

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI boon VFX sync received:\n" +
                    "  Context: " + context + "\n" +
                    "  Trigger ID: " + triggerId + "\n" +
                    "  Sender actor: " + eventData.Sender + "\n" +
                    "  User: " + viewer + "\n" +
                    "  Position: " + position + "\n" +
                    "  Target actor: " + targetActorNumber + "\n" +
                    "  Target player: " + (string.IsNullOrWhiteSpace(targetPlayerName) ? "none" : targetPlayerName));
            }

            // Runs only if the level and authority are unchanged when the main thread reaches it.
            EnqueueCurrentLevelSync(() =>
               RepoBoonPresentation.PlayBoonVfxFromNetwork(
                    position,
                    context,
                    viewer,
                    triggerId,
                    targetActorNumber,
                    targetPlayerName));
        }

        /// <summary>
        /// Client-side handler for event object activation; the host drops its copy. Missing values
        /// fall back to defaults: duration 1; grabbable, equippable, levitation and tumble true;
        /// radius and forces 0.
        /// </summary>
        private static void HandleEventObjectActivationSyncEvent(
            EventData eventData,
            Hashtable payload)
        {
            if (IsHostOrSingleplayer())
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "RTI event object activation sync ignored by host because the host activates event objects directly.");
                }
                return;
            }

            string triggerId = GetString(payload, "triggerId", "");
            int originActor = GetInt(payload, "originActor", 0);
            string originPlayer = GetString(payload, "originPlayer", "Unknown Player");
            string viewer = GetString(payload, "viewer", "TwitchViewer");
            string eventCommand = GetString(payload, "eventCommand", "");
            string eventName = GetString(payload, "eventName", eventCommand);
            int networkViewId = GetInt(payload, "networkViewId", 0);
            float duration = GetFloat(payload, "duration", 1f);
            bool grabbable = GetBool(payload, "grabbable", true);
            bool equippable = GetBool(payload, "equippable", true);
            float radius = GetFloat(payload, "radius", 0f);
            // Falls back to the payload radius when the key is absent.
            float zeroGRadius = GetFloat(payload, "zeroGRadius", radius);
            // For eventzerogravity with a positive zero-G radius, that radius replaces the plain
            // one and is registered against the view id right away, before the activation is
            // queued, with a lifetime of duration + 2; duration 10 gives 12.
            if (string.Equals(
                    eventCommand,
                    "eventzerogravity",
                    StringComparison.OrdinalIgnoreCase) &&
                zeroGRadius > 0f)
            {
                radius = zeroGRadius;
                RtiZeroGravityOrbAuthoritativeRadiusRegistry
                    .RegisterNetworkRadius(
                        networkViewId,
                        radius,
                        duration + 2f,
                        viewer,
                        triggerId,
                        "network payload");
            }
            bool levitation = GetBool(payload, "levitation", true);
            float levitationDuration = GetFloat(payload, "levitationDuration", 0f);
            float levitationForce = GetFloat(payload, "levitationForce", 0f);
            bool levitationTumblePlayer = GetBool(payload, "levitationTumblePlayer", true);
            float initialForce = GetFloat(payload, "initialForce", 0f);
            float minVelocity = GetFloat(payload, "minVelocity", 0f);
            int targetActor = GetInt(payload, "targetActor", 0);
            string targetPlayer = GetString(payload, "targetPlayer", "");
            bool bananaModeEnabled = GetBool(payload, "bananaMode", false);
            string moshpitSongAsset = GetString(
                payload,
                "moshpitBananaSongAsset",
                "");
            float moshpitSongStart = GetFloat(
                payload,
                "moshpitBananaSongStart",
                0f);
            float moshpitSongBpm = GetFloat(
                payload,
                "moshpitBananaSongBpm",
                0f);
            // Moshpit Banana Mode settings are registered at once, ahead of the queued activation,
            // and only for eventmoshpit.
            if (string.Equals(
                eventCommand,
                "eventmoshpit",
                StringComparison.OrdinalIgnoreCase))
            {
                RtiBananaModeEventAssetRegistry.RegisterNetworkSettings(
                    networkViewId,
                    bananaModeEnabled,
                    moshpitSongAsset,
                    moshpitSongStart,
                    moshpitSongBpm,
                    "Received host-authoritative Banana Mode event asset settings from event object activation sync.");
            }

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI event object activation sync received:\n" +
                    "  Event: " + eventCommand + "\n" +
                    "  Name: " + eventName + "\n" +
                    "  Trigger ID: " + triggerId + "\n" +
                    "  Sender actor: " + eventData.Sender + "\n" +
                    "  Origin actor: " + originActor + "\n" +
                    "  Origin player: " + originPlayer + "\n" +
                    "  User: " + viewer + "\n" +
                    "  Network View ID: " + networkViewId + "\n" +
                    "  Duration: " + duration + "\n" +
                    "  Grabbable: " + grabbable + "\n" +
                    "  Equippable: " + equippable + "\n" +
                    "  Radius: " + radius + "\n" +
                    "  Zero-G authoritative radius: " + zeroGRadius + "\n" +
                    "  Target actor: " + targetActor + "\n" +
                    "  Banana Mode: " + bananaModeEnabled +
                    "\n  Moshpit banana song asset: " +
                    (string.IsNullOrWhiteSpace(
                        moshpitSongAsset) ? "none" : moshpitSongAsset) +
                    "\n  Moshpit banana song start time: " +
                    moshpitSongStart.ToString("0.###") +
                    "\n  Moshpit banana song BPM: " +
                    RtiMoshpitEventOptions.FormatBpmForLog(
                        moshpitSongBpm));
            }

            // bananaModeEnabled is passed on here; the song settings are not passed, having been
            // registered above.
            EnqueueCurrentLevelSync(() =>
                RepoEventExecutor.ApplyNetworkedEventObjectActivation(
                    networkViewId,
                    eventCommand,
                    eventName,
                    duration,
                    viewer,
                    triggerId,
                    grabbable,
                    equippable,
                    radius,
                    levitation,
                    levitationDuration,
                    levitationForce,
                    levitationTumblePlayer,
                    initialForce,
                    minVelocity,
                    targetActor,
                    targetPlayer,
                    bananaModeEnabled));
        }

        /// <summary>
        /// Client-side replay of a host mimic explosion; it logs every receipt, not only with
        /// extended logging. Defaults for missing keys: radius 2, damage 10, force 100, upward
        /// modifier 2, volume 80.
        /// </summary>
        private static void HandleMimicExplosionSyncEvent(
            EventData eventData,
            Hashtable payload)
        {
            if (IsHostOrSingleplayer())
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "RTI Mimic explosion sync ignored by host because the host creates the explosion directly.");
                }

                return;
            }

            string triggerId = GetString(payload, "triggerId", "");
            int originActor = GetInt(payload, "originActor", 0);
            string originPlayer = GetString(payload, "originPlayer", "Unknown Player");
            string viewer = GetString(payload, "viewer", "TwitchViewer");
            string source = GetString(payload, "source", "");
            string triggerKind = GetString(payload, "triggerKind", "");
            int sourceNetworkViewId = GetInt(payload, "sourceNetworkViewId", 0);

            Vector3 position = new Vector3(
                GetFloat(payload, "x", 0f),
                GetFloat(payload, "y", 0f),
                GetFloat(payload, "z", 0f));

            float radius = GetFloat(payload, "radius", 2f);
            int damage = GetInt(payload, "damage", 10);
            int force = GetInt(payload, "force", 100);
            float upwardsModifier = GetFloat(payload, "upwardsModifier", 2f);
            int soundVolume = GetInt(payload, "soundVolume", 80);

            Plugin.Log.LogInfo(
                "RTI Mimic explosion sync received:\n" +
                "  Trigger ID: " + triggerId + "\n" +
                "  Sender actor: " + eventData.Sender + "\n" +
                "  Origin actor: " + originActor + "\n" +
                "  Origin player: " + originPlayer + "\n" +
                "  User: " + viewer + "\n" +
                "  Source Network View ID: " + sourceNetworkViewId + "\n" +
                "  Position: " + position + "\n" +
                "  Radius: " + radius + "\n" +
                "  Damage: " + damage + "\n" +
                "  Force: " + force + "\n" +
                "  Upwards Modifier: " + upwardsModifier + "\n" +
                "  Sound Volume: " + soundVolume);

            EnqueueCurrentLevelSync(() => RtiMimicExplosionHelper.PlayMimicExplosionFromNetwork(position, sourceNetworkViewId, triggerId, viewer, source, triggerKind, originActor, originPlayer, radius, damage, force, upwardsModifier, soundVolume));
        }

        /// <summary>
        /// Host-side debug request handling, reached only with debug commands enabled. A missing
        /// triggerId gets a fresh id, which always passes de-duplication. The origin is the Photon
        /// sender rather than the payload's originActor.
        /// </summary>
        private static void HandleDebugTriggerRequestEvent(
            EventData eventData,
            Hashtable payload)
        {
            string triggerId =
                GetString(
                    payload,
                    "triggerId",
                    Guid.NewGuid().ToString("N"));
            // Debug requests share the de-duplication set with forwarded triggers, keyed by
            // sender.
            if (!AcceptRequestId(eventData.Sender, triggerId)) return;

            int originActor = eventData.Sender;

            // Empty when the sender has no nickname in the room list; SanitizeRichText then shows
            // 'Unknown'.
            string playerName = ResolvePhotonPlayerName(originActor);

            string viewer =
                GetString(
                    payload,
                    "viewer",
                    "NetworkTest");

            string message =
                GetString(
                    payload,
                    "message",
                    "RTI network trigger request received");

            // Colour tags are added around sanitised text, so these tags are the only markup in
            // the popup.
            string popupMessage =
                "<color=#C77DFF>" + SanitizeRichText(viewer) + "</color> " +
                "sent a network trigger request " +
                "<color=#FFD84D>(" +
                SanitizeRichText(playerName) + ")</color>\n" +
                SanitizeRichText(message);

            Plugin.Log.LogInfo(
                "RTI network trigger request received by host:\n" +
                "  Trigger ID: " + triggerId + "\n" +
                "  Sender actor: " + eventData.Sender + "\n" +
                "  Origin actor: " + originActor + "\n" +
                "  Origin player: " + playerName + "\n" +
                "  Message: " + message);

            // Broadcast as sync type 'debug', which receivers accept only from the authority with
            // debug commands on.
            BroadcastPopupSync(
                "debug",
                triggerId,
                originActor,
                playerName,
                viewer,
                popupMessage);
        }

        /// <summary>
        /// Builds a host-side TriggerRequest from a client's payload and queues it. It is dropped
        /// with no receipt when Multiple Streamer Mode is off in multiplayer, when the effect is
        /// blank, or when the id repeats; once the try block is entered, finally always sends a
        /// receipt, false unless QueueTriggerLocally succeeded.
        /// </summary>
        private static void HandleForwardedTriggerRequestEvent(
            EventData eventData,
            Hashtable payload)
        {
            // On a singleplayer host IsMultiplayer is false, so the mode check is skipped there.
            if (IsMultiplayer() && !Plugin.MultipleStreamerMode.Value)
            {
                Plugin.Log.LogWarning("RTI network trigger request rejected because Multiple Streamer Mode is disabled.\n" + "  Sender actor: " + eventData.Sender);
                return;
            }

            string effect = GetString(payload, "effect", "");
            if (string.IsNullOrWhiteSpace(effect))
            {
                Plugin.Log.LogWarning("RTI network trigger request rejected because the effect was blank.");
                return;
            }

            string triggerId = GetString(payload, "triggerId", Guid.NewGuid().ToString("N"));
            // De-duplication happens before the request is built, and a repeated id returns
            // without a log.
            if (!AcceptRequestId(eventData.Sender, triggerId)) return;
            // Origin comes from the Photon sender and its room nickname; the payload's originActor
            // and originPlayer are ignored.
            int originActor = eventData.Sender;

            string originPlayer = ResolvePhotonPlayerName(originActor);

            string viewer = GetString(payload, "viewer", "TwitchViewer");
            string chatUserId = GetString(payload, "chatUserId", "");

            // Effect is trimmed and lower-cased, so ' Boon ' becomes 'boon'; ReceivedAt is local
            // time, while the cooldown calls below use UTC.
            TriggerRequest request = new TriggerRequest
            {
                TriggerId = triggerId,
                Effect = effect.Trim().ToLowerInvariant(),
                User = viewer,
                Source = GetString(payload, "source", "network"),
                TriggerKind = GetString(payload, "triggerKind", "network"),
                ChatUserId = chatUserId,
                TwitchActivityKey = GetString(
                    payload, "twitchActivityKey", ""),
                TwitchSubmissionId = GetString(
                    payload, "twitchSubmissionId", ""),
                TwitchActivityPart = GetInt(
                    payload, "twitchActivityPart", 0),
                QueueActivityId = GetString(payload, "queueActivityId", ""),
                QueueDisplayName = GetString(payload, "queueDisplayName", ""),
                BitsAmount = GetInt(payload, "bits", 0),
                GiftCount = GetInt(payload, "giftCount", 0),
                RaidViewers = GetInt(payload, "raidViewers", 0),
                SubTier = GetInt(payload, "subTier", 0),
                MessageOnlyText = GetString(payload, "messageOnlyText", ""),
                TtsMessage = GetString(payload, "ttsMessage", ""),
                SuppressIndividualMessage = GetBool(
                    payload,
                    "suppressIndividualMessage",
                    false),
                OriginActorNumber = originActor,
                OriginPlayerName = originPlayer,
                ReceivedFromNetwork = true,
                ReceivedAt = DateTime.Now
            };

            // Stays false unless QueueTriggerLocally succeeds; read by the finally block.
            bool queued = false;
            try
            {
                RtiCrashBreadcrumbs.MarkRequest(
                    "HOST_NETWORK_REQUEST_RECEIVED",
                    request,
                    "senderActor=" + eventData.Sender +
                        "; originActor=" + originActor +
                        "; originPlayer=" + originPlayer,
                    true);

                // A request counts as a chat command when triggerKind is 'chatcommand' or source
                // is 'twitchchatcommand', in any case.
                bool isChatCommand = string.Equals(
                        request.TriggerKind,
                        "chatcommand",
                        StringComparison.OrdinalIgnoreCase)
                    || string.Equals(
                        request.Source,
                        "twitchchatcommand",
                        StringComparison.OrdinalIgnoreCase);
                // Event is the starting category; the out parameter of
                // TryGetResolvedEffectCategory replaces it whatever that method returns.
                RtiTargetCategory resolvedCategory =
                    RtiTargetCategory.Event;
                if (isChatCommand)
                {
                    TriggerAliasRegistry.TryGetResolvedEffectCategory(
                        request.Effect,
                        out resolvedCategory);

                    // The host-authoritative cooldown is checked before queueing; the return
                    // inside try still sends a refusal receipt through finally.
                    if (!RtiChatCommandTriggerManager
                        .CanAcceptForwardedChatCommandOnHost(
                            request.User,
                            request.ChatUserId,
                            resolvedCategory,
                            DateTime.UtcNow,
                            out string authoritativeResponse))
                    {
                        Plugin.Log.LogInfo(
                            "RTI network chat command rejected by the host-authoritative cooldown:\n" +
                            "  Trigger ID: " + triggerId + "\n" +
                            "  Sender actor: " + eventData.Sender + "\n" +
                            "  User: " + viewer + "\n" +
                            "  Twitch User ID: " +
                            request.ChatUserId + "\n" +
                            "  Effect: " + request.Effect + "\n" +
                            "  Category: " + resolvedCategory + "\n" +
                            "  Reason: " + authoritativeResponse);
                        return;
                    }
                }

                // Queues on this host; the response text goes only to breadcrumbs and logs, and
                // the client receives just the bool receipt.
                if (Plugin.QueueTriggerLocally(
                        request,
                        out string queueResponseText))
                {
                    queued = true;
                    if (isChatCommand)
                    {
                        // Marked only after the request actually queued, so a queue refusal is not
                        // recorded as an accepted chat command.
                        RtiChatCommandTriggerManager
                            .MarkForwardedChatCommandAcceptedOnHost(
                                request.User,
                                request.ChatUserId,
                                resolvedCategory,
                                DateTime.UtcNow,
                                request.TriggerId,
                                originActor);
                    }
                    RtiCrashBreadcrumbs.MarkRequest(
                        "HOST_NETWORK_REQUEST_QUEUED",
                        request,
                        "senderActor=" + eventData.Sender +
                            "; queueResponse=" + queueResponseText,
                        true);

                    Plugin.Log.LogInfo(
                        "RTI network trigger request accepted by host:\n" +
                        "  Trigger ID: " + triggerId + "\n" +
                        "  Sender actor: " + eventData.Sender + "\n" +
                        "  Origin actor: " + originActor + "\n" +
                        "  Origin player: " + originPlayer + "\n" +
                        "  User: " + viewer + "\n" +
                        "  Effect: " + request.Effect + "\n" +
                        "  Trigger Kind: " + request.TriggerKind);
                }
                else
                {
                    RtiCrashBreadcrumbs.RejectRequest(
                        "HOST_NETWORK_REQUEST_REJECTED",
                        request,
                        queueResponseText);

                    Plugin.Log.LogWarning(
                        "RTI network trigger request was received but not queued by host:\n" +
                        "  Trigger ID: " + triggerId + "\n" +
                        "  Effect: " + request.Effect + "\n" +
                        "  Reason: " + queueResponseText);
                }
            }
            finally
            {
                // Runs on every exit from the try, exceptions included, so the forwarding client's
                // pending receipt gets resolved.
                SendAdmissionReceipt(
                    request.TriggerId, originActor, queued);
            }
        }

        /// <summary>
        /// Common popup sender for debug, trigger-result and queued-notice syncs. Off the main
        /// thread it re-posts itself, and a refused post is dropped without a log. Every field gets
        /// a non-blank default, and RaiseAll includes the sender, whose own handler decides whether
        /// to show it.
        /// </summary>
        private static void BroadcastPopupSync(
            string syncType,
            string triggerId,
            int originActor,
            string originPlayer,
            string viewer,
            string message,
            string sfxCategory = "",
            float durationExtension = 0f)
        {
            if (!MainThreadDispatcher.IsMainThread)
            {
                string capturedSyncType = syncType ?? "";
                string capturedTriggerId = triggerId ?? "";
                int capturedOriginActor = originActor;
                string capturedOriginPlayer = originPlayer ?? "";
                string capturedViewer = viewer ?? "";
                string capturedMessage = message ?? "";
                string capturedSfxCategory = sfxCategory ?? "";
                MainThreadDispatcher.EnqueueCritical(() =>
                    BroadcastPopupSync(capturedSyncType, capturedTriggerId, capturedOriginActor,
                    capturedOriginPlayer, capturedViewer,
                    capturedMessage, capturedSfxCategory,
                    durationExtension));
                return;
            }

            // Registers on demand before checking the event.
            EnsureInitialized();

            if (triggerSyncEvent == null)
            {
                Plugin.Log.LogWarning(
                    "Cannot broadcast RTI network popup sync because the sync event is not registered.");
                return;
            }

            Hashtable payload = new Hashtable
            {
                { "v", ProtocolVersion },
                { SyncTypeKey, string.IsNullOrWhiteSpace(syncType) ? SyncTypeDebug : syncType },
                { "triggerId", string.IsNullOrWhiteSpace(triggerId) ? Guid.NewGuid().ToString("N") : triggerId },
                { "originActor", originActor },
                { "originPlayer", string.IsNullOrWhiteSpace(originPlayer) ? "Unknown Player" : originPlayer },
                { "viewer", string.IsNullOrWhiteSpace(viewer) ? "NetworkTest" : viewer },
                { "message", string.IsNullOrWhiteSpace(message) ? "RTI network popup sync" : message },
                { "sfxCategory", string.IsNullOrWhiteSpace(sfxCategory)? "" : sfxCategory },
                { "durationExtension", durationExtension },
                { "sentUtc", DateTime.UtcNow.ToString("o") }
            };

            triggerSyncEvent.RaiseEvent(
                payload,
                NetworkingEvents.RaiseAll,
                SendOptions.SendReliable);

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI network popup sync raised:\n" +
                    "  Sync Type: " + payload[SyncTypeKey] + "\n" +
                    "  Trigger ID: " + payload["triggerId"] + "\n" +
                    "  Origin player: " + payload["originPlayer"] + "\n" +
                    "  Message: " + payload["message"]);
            }
        }

        /// <summary>
        /// Handles a player effect on every receiver. Presentation managers run on all receivers,
        /// host included, so remote targets are shown on the host; gameplay is applied only on
        /// clients, and each step is queued separately with level and authority stamping.
        /// </summary>
        private static void HandlePlayerEffectSyncEvent(
            EventData eventData,
            Hashtable payload)
        {
            string triggerId = GetString(payload, "triggerId", "");
            int originActor = GetInt(payload, "originActor", 0);
            string originPlayer = GetString(
                payload,
                "originPlayer",
                "Unknown Player");
            string viewer = GetString(payload, "viewer", "TwitchViewer");
            string effectKey = GetString(payload, "effectKey", "");
            string effectName = GetString(
                payload,
                "effectName",
                effectKey);
            float duration = GetFloat(payload, "duration", 1f);
            float strength = GetFloat(payload, "strength", 1f);
            string effectData = GetString(payload, "effectData", "");
            string targetActors = GetString(
                payload,
                "targetActors",
                "");

            string targetNames = GetString(
                payload,
                "targetNames",
                "");

            Plugin.Log.LogInfo(
                "RTI player effect sync received:\n" +
                "  Effect: " + effectKey + "\n" +
                "  Name: " + effectName + "\n" +
                "  Trigger ID: " + triggerId + "\n" +
                "  Sender actor: " + eventData.Sender + "\n" +
                "  Origin actor: " + originActor + "\n" +
                "  Origin player: " + originPlayer + "\n" +
                "  User: " + viewer + "\n" +
                "  Duration: " + duration + "\n" +
                "  Strength: " + strength + "\n" +
                "  Effect Data: " + effectData + "\n" +
                "  Target actors: " + targetActors + "\n" +
                "  Targets: " + targetNames);

            EnqueueCurrentLevelSync(() =>
            {
                RtiPlayerEffectManager
                    .ApplyVoicePresentationFromNetwork(
                        effectKey,
                        duration,
                        targetActors,
                        viewer,
                        triggerId,
                        "network voice presentation");
                RtiInvisibilityManager.ApplyPresentationFromNetwork(
                    effectKey,
                    duration,
                    targetActors,
                    viewer,
                    triggerId,
                    "network presentation");
                RtiProteinVisualManager.ApplyPresentationFromNetwork(
                    effectKey,
                    duration,
                    targetActors,
                    viewer,
                    triggerId,
                    "network presentation");
                RtiCloudstriderOutlineVisualManager
                    .ApplyPresentationFromNetwork(
                        effectKey,
                        duration,
                        targetActors,
                        viewer,
                        triggerId,
                        "network presentation");
                RtiCelerityOutlineVisualManager.ApplyPresentationFromNetwork(
                    effectKey,
                    duration,
                    targetActors,
                    viewer,
                    triggerId,
                    "network presentation");
                RtiEventPlayerOutlineVisualManager.ApplyPresentationFromNetwork(
                    effectKey,
                    duration,
                    targetActors,
                    viewer,
                    triggerId,
                    "network presentation");
            });

            // The host stops after queueing presentation; only clients queue the gameplay step
            // below.
            if (IsHostOrSingleplayer())
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "RTI player effect sync gameplay application ignored by host because host applies local player effects directly.\n" +
                        "  Voice presentation was still processed for remote target playback.");
                }

                return;
            }

            // IncomingToken carries the host's slot token into ApplyLocalFromNetwork and
            // CompleteSkippedLocal, and the nested finally restores the previous value even if
            // either call throws, so the token does not carry into later work.
            EnqueueCurrentLevelSync(() =>
            {
                // Saved so the previous token is restored after this effect.
                string previousToken = RtiConcurrentEventSlots.IncomingToken;
                RtiConcurrentEventSlots.IncomingToken =
                    GetString(payload, "slotToken", "");
                try
                {
                    RtiPlayerEffectManager.ApplyLocalFromNetwork(
                        effectKey,
                        effectName,
                        duration,
                        strength,
                        targetActors,
                        targetNames,
                        viewer,
                        triggerId,
                        effectData);
                }
                finally
                {
                    try
                    {
                        RtiConcurrentEventSlots.CompleteSkippedLocal(
                            triggerId,
                            RtiConcurrentEventSlots.IncomingToken);
                    }
                    finally
                    {
                        RtiConcurrentEventSlots.IncomingToken =
                            previousToken;
                    }
                }
            });
        }

        /// <summary>
        /// Applies the host's cooldown notification only on the client it names. The master-client
        /// check repeats the gate in IsAllowedSyncSender directly against Photon, and any exception
        /// while reading Photon drops the message.
        /// </summary>
        private static void HandleChatCommandAuthorityCooldownSyncEvent(
            EventData eventData,
            Hashtable payload)
        {
            try
            {
                if (PhotonNetwork.MasterClient == null ||
                    eventData.Sender != PhotonNetwork.MasterClient.ActorNumber)
                {
                    Plugin.Log.LogWarning(
                        "RTI chat command authority cooldown sync ignored because it was not sent by the master client.\n" +
                        "  Sender actor: " + eventData.Sender);
                    return;
                }
            }
            catch
            {
                Plugin.Log.LogWarning(
                    "RTI chat command authority cooldown sync ignored because the master client could not be verified.");
                return;
            }

            // Every other receiver returns here; with originActor 4 only actor 4 continues.
            int originActor = GetInt(payload, "originActor", 0);
            if (originActor <= 0 || originActor != GetLocalActorNumber())
            {
                return;
            }

            string categoryText = GetString(payload, "category", "");
            // TryParse accepts names in any case and numeric text, so IsDefined is needed to
            // refuse a number that names no member.
            if (!Enum.TryParse(
                    categoryText,
                    true,
                    out RtiTargetCategory category) ||
                !Enum.IsDefined(typeof(RtiTargetCategory), category))
            {
                Plugin.Log.LogWarning(
                    "RTI chat command authority cooldown sync ignored because the category was invalid.\n" +
                    "  Category: " + categoryText);
                return;
            }

            // Empty or unparsable text gives MinValue, the same marker the sender used for
            // disabled.
            DateTime globalAvailableAt = ParseCooldownTimestamp(
                GetString(payload, "globalAvailableAtUtc", ""));
            DateTime categoryAvailableAt = ParseCooldownTimestamp(
                GetString(payload, "categoryAvailableAtUtc", ""));

            RtiChatCommandTriggerManager
                .ApplyAuthoritativeCooldownNotificationFromNetwork(
                    category,
                    globalAvailableAt,
                    categoryAvailableAt);
            if (Plugin.ExtendedLogging != null &&
                Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI chat command authority cooldown sync received for the originating client.\n" +
                    "  Origin actor: " + originActor + "\n" +
                    "  Category: " + category + "\n" +
                    "  Global available at UTC: " +
                    (globalAvailableAt == DateTime.MinValue
                        ? "disabled"
                        : globalAvailableAt.ToString("o")) + "\n" +
                    "  Category available at UTC: " +
                    (categoryAvailableAt == DateTime.MinValue
                        ? "disabled"
                        : categoryAvailableAt.ToString("o")));
            }
        }

        /// <summary>
        /// Parses round-trip text: a trailing Z keeps the UTC kind, an offset yields a local kind
        /// converted back to UTC, and text with neither is Unspecified and converted as if local.
        /// Blank or unparsable input returns MinValue.
        /// </summary>
        private static DateTime ParseCooldownTimestamp(string value)
        {
            if (string.IsNullOrWhiteSpace(value) ||
                !DateTime.TryParse(
                    value,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out DateTime parsed))
            {
                return DateTime.MinValue;
            }

            return parsed.Kind == DateTimeKind.Utc
                ? parsed
                : parsed.ToUniversalTime();
        }

        /// <summary>
        /// Applies a host-broadcast shared cooldown for one viewer on this client, using only the
        /// master client's messages. Unlike the authority cooldown, an unparsable time is logged
        /// and dropped rather than mapped to MinValue.
        /// </summary>
        private static void HandleChatCommandUserCooldownSyncEvent(
            EventData eventData,
            Hashtable payload)
        {
            try
            {
                if (PhotonNetwork.MasterClient == null ||
                    eventData.Sender !=
                        PhotonNetwork.MasterClient.ActorNumber)
                {
                    Plugin.Log.LogWarning(
                        "RTI shared chat command user cooldown sync ignored because it was not sent by the master client.\n" +
                        "  Sender actor: " + eventData.Sender);
                    return;
                }
            }
            catch
            {
                Plugin.Log.LogWarning(
                    "RTI shared chat command user cooldown sync ignored because the master client could not be verified.");
                return;
            }

            string viewer = GetString(payload, "viewer", "TwitchViewer");
            string chatUserId = GetString(payload, "chatUserId", "");
            string availableAtText = GetString(
                payload,
                "availableAtUtc",
                "");
            if (!DateTime.TryParse(
                    availableAtText,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out DateTime availableAtUtc))
            {
                Plugin.Log.LogWarning(
                    "RTI shared chat command user cooldown sync ignored because availableAtUtc was invalid.\n" +
                    "  User: " + viewer + "\n" +
                    "  Value: " + availableAtText);
                return;
            }

            // Always converted; a value parsed from text ending in Z is already UTC and stays the
            // same.
            availableAtUtc = availableAtUtc.ToUniversalTime();

            RtiChatCommandTriggerManager.ApplySharedUserCooldownFromNetwork(
                viewer,
                chatUserId,
                availableAtUtc);

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI shared chat command user cooldown sync received.\n" +
                    "  User: " + viewer + "\n" +
                    "  Twitch User ID: " + chatUserId + "\n" +
                    "  Available at UTC: " + availableAtUtc.ToString("o") + "\n" +
                    "  Sender actor: " + eventData.Sender);
            }
        }
        /// <summary>
        /// Entry for every sync message: Hashtable shape, payload limits and sender membership,
        /// protocol version, then the per-type sender gate, before any dispatch. Slot completion,
        /// queued notice, admission receipt and paused-queue settings are handled inline, other
        /// named types go to their handlers, and what remains is shown as a popup; exceptions are
        /// logged as ingress rejections.
        /// </summary>
        private static void HandleTriggerSyncEvent(EventData eventData)
        {
            try
            {
                if (!(eventData.CustomData is Hashtable payload))
                {
                    Plugin.LogIngressRejection(
                        "RTI network sync ignored because payload was not a Photon Hashtable.");
                    return;
                }

                if (!ValidateNetworkPayload(eventData, payload))
                {
                    Plugin.LogIngressRejection(
                        "RTI rejected an invalid network sync payload.");
                    return;
                }

                // Same version rule as requests: a missing or non-integer 'v' reads as 0.
                int protocolVersion = GetInt(payload, "v", 0);

                if (protocolVersion != ProtocolVersion)
                {
                    Plugin.LogIngressRejection(
                        "RTI network sync ignored because protocol version did not match. Received: " +
                        protocolVersion +
                        ", expected: " +
                        ProtocolVersion);
                    return;
                }

                string syncType = GetString(payload, SyncTypeKey, "");
                // Unauthorised senders and unknown types are refused here, before any per-type
                // work.
                if (!IsAllowedSyncSender(eventData, payload, syncType))
                {
                    Plugin.LogIngressRejection(
                        "RTI rejected an unauthorized network sync sender or type.");
                    return;
                }

                // Only the host tracks slot completions. The token must be exactly 32 characters
                // and the id at most 128.
                if (syncType == SyncTypeEventSlotCompletion)
                {
                    if (!IsHostOrSingleplayer()) return;
                    string completionId = GetString(
                        payload, "triggerId", "");
                    string completionToken = GetString(
                        payload, "slotToken", "");
                    // Captured for the queued action, so the slot manager receives the actor that
                    // reported completion.
                    int completionSender = eventData.Sender;
                    if (completionId.Length > 128 ||
                        completionToken.Length != 32)
                        return;
                    EnqueueCurrentLevelSync(() =>
                        RtiConcurrentEventSlots.CompletePlayer(
                            completionId,
                            completionToken,
                            completionSender));
                    return;
                }

                // Clients only. The notice is queued without EnqueueCurrentLevelSync, so a level
                // change does not drop it, but it is dropped if authority moved or
                // RtiQueuedTriggerNotices is not in popup state when it runs.
                if (syncType == SyncTypeQueuedTriggerNotice)
                {
                    if (IsHostOrSingleplayer()) return;
                    string queuedMessage = GetString(payload, "message", "");
                    float noticeExtension = GetFloat(
                        payload, "durationExtension", 0f);
                    // The sender, known here to be the authority, is compared again when the
                    // notice runs.
                    int noticeAuthority = eventData.Sender;
                    MainThreadDispatcher.EnqueueCritical(() =>
                    {
                        if (noticeAuthority == GetAuthorityActorNumber() &&
                            RtiQueuedTriggerNotices.IsPopupState())
                            RepoMessageManager.ShowMessage(
                                queuedMessage,
                                RepoMessageManager.GetMessageDuration(
                                    noticeExtension),
                                false);
                    });
                    return;
                }

                // Reaches every receiver, host included, but only the client whose actor number
                // matches targetActor resolves its pending receipt.
                if (syncType == SyncTypeAdmissionReceipt)
                {
                    if (GetInt(payload, "targetActor", 0) ==
                        GetLocalActorNumber())
                        RtiAdmissionReceipts.Resolve(
                            GetString(payload, "triggerId", ""),
                            GetBool(payload, "accepted", false));
                    return;
                }

                // Applied directly, not through the main-thread queue, on every receiver including
                // the host.
                if (syncType == SyncTypePausedQueueSettings)
                {
                    RtiPausedTriggerQueue.ApplyHostSettings(
                        GetBool(payload, "enabled", false));
                    return;
                }

                if (string.Equals(
                    syncType,
                    SyncTypePlayerEffect,
                    StringComparison.OrdinalIgnoreCase))
                {
                    HandlePlayerEffectSyncEvent(eventData, payload);
                    return;
                }

                if (string.Equals(
                    syncType,
                    SyncTypeEnemyAttribution,
                    StringComparison.OrdinalIgnoreCase))
                {
                    HandleEnemyAttributionSyncEvent(eventData, payload);
                    return;
                }

                if (string.Equals(
                    syncType,
                    SyncTypeDeathAttribution,
                    StringComparison.OrdinalIgnoreCase))
                {
                    HandleDeathAttributionSyncEvent(eventData, payload);
                    return;
                }

                if (string.Equals(
                    syncType,
                    SyncTypeBoonVfx,
                    StringComparison.OrdinalIgnoreCase))
                {
                    HandleBoonVfxSyncEvent(eventData, payload);
                    return;
                }

                if (string.Equals(
                    syncType,
                    SyncTypeEventObjectActivation,
                    StringComparison.OrdinalIgnoreCase))
                {
                    HandleEventObjectActivationSyncEvent(eventData, payload);
                    return;
                }

                if (string.Equals(
                    syncType,
                    SyncTypeMimicExplosion,
                    StringComparison.OrdinalIgnoreCase))
                {
                    HandleMimicExplosionSyncEvent(eventData, payload);
                    return;
                }

                if (string.Equals(
                    syncType,
                    SyncTypeTetherHardPull,
                    StringComparison.OrdinalIgnoreCase))
                {
                    HandleTetherHardPullSyncEvent(eventData, payload);
                    return;
                }

                if (string.Equals(
                    syncType,
                    SyncTypeGoldValuableVisual,
                    StringComparison.OrdinalIgnoreCase))
                {
                    HandleGoldValuableVisualSyncEvent(eventData, payload);
                    return;
                }

                if (string.Equals(
                    syncType,
                    SyncTypeChatCommandAuthorityCooldown,
                    StringComparison.OrdinalIgnoreCase))
                {
                    HandleChatCommandAuthorityCooldownSyncEvent(
                        eventData,
                        payload);
                    return;
                }

                if (string.Equals(
                    syncType,
                    SyncTypeChatCommandUserCooldown,
                    StringComparison.OrdinalIgnoreCase))
                {
                    HandleChatCommandUserCooldownSyncEvent(
                        eventData,
                        payload);
                    return;
                }

                // The host drops its own trigger-result copy; debug popups continue on every
                // receiver.
                if (string.Equals(
                        syncType,
                        SyncTypeTriggerResult,
                        StringComparison.OrdinalIgnoreCase) &&
                    IsHostOrSingleplayer())
                {
                    return;
                }

                // Fields for the popup path; missing message text falls back to a generic line.
                string triggerId = GetString(payload, "triggerId", "");
                int originActor = GetInt(payload, "originActor", 0);
                string originPlayer = GetString(payload, "originPlayer", "Unknown Player");
                string message = GetString(payload, "message", "RTI network sync received");
                string sfxCategory = GetString(payload, "sfxCategory", "");
                float messageExtension = GetFloat(
                    payload,
                    "durationExtension",
                    0f);

                // For trigger results a missing origin is filled from the sender, and
                // RepoMessageManager appends an origin suffix for the local player.
                if (string.Equals(
                        syncType,
                        SyncTypeTriggerResult,
                        StringComparison.OrdinalIgnoreCase))
                {
                    PopulateMissingReceivedTriggerOrigin(
                        eventData,
                        ref originActor,
                        ref originPlayer);

                    message += RepoMessageManager.BuildOriginSuffixForLocalPlayer(
                        originActor,
                        originPlayer);
                }

                Plugin.Log.LogInfo(
                    "RTI network popup sync received:\n" +
                    "  Sync Type: " + syncType + "\n" +
                    "  Trigger ID: " + triggerId + "\n" +
                    "  Sender actor: " + eventData.Sender + "\n" +
                    "  Origin actor: " + originActor + "\n" +
                    "  Origin player: " + originPlayer);

                // Trigger results play their sound category and show with the extended duration;
                // debug popups go to ShowCenteredMessage.
                EnqueueCurrentLevelSync(() =>
                {
                    if (string.Equals(
                            syncType,
                            SyncTypeTriggerResult,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        // Sound first, then the message, both on the main thread.
                        RtiTriggerSfxManager
                            .PlayForNetworkCategory(sfxCategory);

                        RepoMessageManager.ShowMessage(
                            message,
                            RepoMessageManager.GetMessageDuration(messageExtension),
                            false);
                        return;
                    }

                    // Non-result popups use the centred display with the fixed arguments shown.
                    RepoMessageManager.ShowCenteredMessage(
                        message,
                        6f,
                        16);
                });
            }
            catch (Exception ex)
            {
                Plugin.LogIngressRejection(
                    "RTI network sync handler failed: " + ex);
            }
        }

        /// <summary>
        /// Client-side gold visual handling, started as a coroutine through
        /// MainThreadDispatcher.StartRoutine instead of EnqueueCurrentLevelSync, so it carries no
        /// level or authority stamp. A missing bananaMode key reads as true; false, or a
        /// non-positive view id, stops it.
        /// </summary>
        private static void HandleGoldValuableVisualSyncEvent(
            EventData eventData,
            Hashtable payload)
        {
            if (IsHostOrSingleplayer())
            {
                if (Plugin.ExtendedLogging != null &&
                    Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "RTI Gold visual sync ignored by host because the host applies the visual directly.");
                }
                return;
            }

            string triggerId = GetString(payload, "triggerId", "");
            string viewer = GetString(payload, "viewer", "TwitchViewer");
            int networkViewId = GetInt(payload, "networkViewId", 0);
            string valuableName = GetString(payload, "valuableName", "");
            bool bananaModeEnabled = GetBool(payload, "bananaMode", true);

            if (!bananaModeEnabled)
            {
                if (Plugin.ExtendedLogging != null &&
                    Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "RTI Gold visual sync ignored because Banana Mode was disabled by the host.\n" +
                        "  Trigger ID: " + triggerId + "\n" +
                        "  Network View ID: " + networkViewId);
                }
                return;
            }

            if (networkViewId <= 0)
            {
                return;
            }

            if (Plugin.ExtendedLogging != null &&
                Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI Gold visual sync received:\n" +
                    "  Trigger ID: " + triggerId + "\n" +
                    "  Sender actor: " + (eventData != null ? eventData.Sender : 0) + "\n" +
                    "  User: " + viewer + "\n" +
                    "  Network View ID: " + networkViewId + "\n" +
                    "  Valuable: " + valuableName);
            }

            MainThreadDispatcher.StartRoutine(
                RtiGoldVisualReplacement.ApplyToNetworkViewIdWhenAvailable(
                    networkViewId,
                    triggerId,
                    viewer));
        }

        /// <summary>
        /// Tether pull handling on every receiver. The strength and grace period passed to
        /// ApplyNetworkHardPullFromSync are the out values of TryValidateNetworkPull, which replace
        /// those read from the payload. Validation runs once on receipt and again on the main
        /// thread just before applying.
        /// </summary>
        private static void HandleTetherHardPullSyncEvent(
            EventData eventData,
            Hashtable payload)
        {
            string triggerId = GetString(payload, "triggerId", "");
            int firstActor = GetInt(payload, "firstActor", 0);
            int secondActor = GetInt(payload, "secondActor", 0);
            float strength = GetFloat(
                payload,
                "strength",
                RtiTetherEventOptions.TumblePullStrength);
            float gracePeriod = GetFloat(
                payload,
                "gracePeriod",
                RtiTetherEventOptions.ActivationGracePeriod);
            // The Photon sender, already checked by IsAllowedSyncSender to be the authority or one
            // of the two actors.
            int sourceActor = eventData.Sender;
            if (!RtiTetherManager.TryValidateNetworkPull(
                triggerId,
                firstActor,
                secondActor,
                out strength,
                out gracePeriod))
                return;
            EnqueueCurrentLevelSync(() =>
            {
                if (!RtiTetherManager.TryValidateNetworkPull(
                    triggerId,
                    firstActor,
                    secondActor,
                    out strength,
                    out gracePeriod))
                {
                    return;
                }
                RtiTetherManager.ApplyNetworkHardPullFromSync(
                    triggerId,
                    firstActor,
                    secondActor,
                    strength,
                    gracePeriod,
                    sourceActor);
            });
        }

        /// <summary>
        /// Client-side registration of a host-spawned object's attribution; the host drops its
        /// copy. category defaults to 'enemy' and networkViewId to 0 when absent.
        /// </summary>
        private static void HandleEnemyAttributionSyncEvent(
            EventData eventData,
            Hashtable payload)
        {
            if (IsHostOrSingleplayer())
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "RTI object attribution sync ignored by host because host already registered local attribution.");
                }

                return;
            }

            string triggerId = GetString(payload, "triggerId", "");
            string viewer = GetString(payload, "viewer", "TwitchViewer");
            string source = GetString(payload, "source", "");
            string triggerKind = GetString(payload, "triggerKind", "");
            string effect = GetString(payload, "effect", "");
            string command = GetString(payload, "command", "");
            string displayName = GetString(payload, "displayName", "");
            string category = GetString(payload, "category", "enemy");
            int networkViewId = GetInt(payload, "networkViewId", 0);
            string objectName = GetString(payload, "objectName", "");

            Plugin.Log.LogInfo(
                "RTI object attribution sync received:\n" +
                "  Trigger ID: " + triggerId + "\n" +
                "  Sender actor: " + eventData.Sender + "\n" +
                "  User: " + viewer + "\n" +
                "  Display Name: " + displayName + "\n" +
                "  Command: " + command + "\n" +
                "  Network View ID: " + networkViewId + "\n" +
                "  Object: " + objectName);

            EnqueueCurrentLevelSync(() =>
                TriggerAttributionManager
                    .RegisterNetworkedSpawnedObject(
                        networkViewId,
                        triggerId,
                        viewer,
                        source,
                        triggerKind,
                        effect,
                        command,
                        displayName,
                        category,
                        objectName));
        }

        /// <summary>
        /// Runs on every receiver, host included. The record is rebuilt from the payload with
        /// SpawnedAtUtc set to the time of receipt, and a blank category becomes 'enemy'.
        /// </summary>
        private static void HandleDeathAttributionSyncEvent(
            EventData eventData,
            Hashtable payload)
        {
            string deathEventId = GetString(payload, "deathEventId", "");
            string triggerId = GetString(payload, "triggerId", "");
            string viewer = GetString(payload, "viewer", "TwitchViewer");
            string source = GetString(payload, "source", "");
            string triggerKind = GetString(payload, "triggerKind", "");
            string effect = GetString(payload, "effect", "");
            string command = GetString(payload, "command", "");
            string displayName = GetString(payload, "displayName", "");
            string category = GetString(payload, "category", "enemy");
            int deadActor = GetInt(payload, "deadActor", 0);
            string deadPlayer = GetString(payload, "deadPlayer", "another player");
            Vector3 deathPosition = new Vector3(
                GetFloat(payload, "deathX", 0f),
                GetFloat(payload, "deathY", 0f),
                GetFloat(payload, "deathZ", 0f));

            TriggerAttributionRecord record = new TriggerAttributionRecord
            {
                TriggerId = triggerId,
                User = viewer,
                Source = source,
                TriggerKind = triggerKind,
                Effect = effect,
                Command = command,
                DisplayName = displayName,
                Category = string.IsNullOrWhiteSpace(category) ? "enemy" : category,
                SpawnedAtUtc = DateTime.UtcNow
            };

            Plugin.Log.LogInfo(
                "RTI death attribution sync received:\n" +
                "  Death Event ID: " + deathEventId + "\n" +
                "  Trigger ID: " + triggerId + "\n" +
                "  Sender actor: " + eventData.Sender + "\n" +
                "  User: " + viewer + "\n" +
                "  Display Name: " + displayName + "\n" +
                "  Dead Actor: " + deadActor + "\n" +
                "  Dead Player: " + deadPlayer + "\n" +
                "  Death Position: " + deathPosition);

            EnqueueCurrentLevelSync(() =>
                RtiDeathTracker.HandleNetworkDeathAttribution(
                    deathEventId,
                    record,
                    deadActor,
                    deadPlayer,
                    deathPosition));
        }

        /// <summary>
        /// Lock-free fast path; Initialize re-checks the flag under its lock, so concurrent first
        /// calls still register once.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (!initialized)
            {
                Initialize();
            }
        }

        /// <summary>
        /// The main thread asks the game live; other threads get the last snapshot. If the game
        /// call throws, the answer falls back to 'not multiplayer'.
        /// </summary>
        private static bool IsHostOrSingleplayer()
        {
            if (!MainThreadDispatcher.IsMainThread)
                return Volatile.Read(ref currentRuntimeSnapshot)
                    .IsHostOrSingleplayer;
            try
            {
                return SemiFunc.IsMasterClientOrSingleplayer();
            }
            catch
            {
                return !IsMultiplayer();
            }
        }

        /// <summary>
        /// Exceptions from the game are treated as singleplayer.
        /// </summary>
        private static bool IsMultiplayer()
        {
            if (!MainThreadDispatcher.IsMainThread)
                return Volatile.Read(ref currentRuntimeSnapshot).IsMultiplayer;
            try
            {
                return SemiFunc.IsMultiplayer();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the Photon actor number in multiplayer, otherwise 1, which is also the only
        /// sender ValidateNetworkPayload accepts outside multiplayer.
        /// </summary>
        private static int GetLocalActorNumber()
        {
            if (!MainThreadDispatcher.IsMainThread)
            {
                RtiNetworkRuntimeSnapshot snapshot = Volatile.Read(
                    ref currentRuntimeSnapshot);
                return snapshot.LocalActorNumber;
            }
            try
            {
                // Outside multiplayer, or if Photon throws, the answer is 1.
                if (SemiFunc.IsMultiplayer() && PhotonNetwork.LocalPlayer != null)
                {
                    return PhotonNetwork.LocalPlayer.ActorNumber;
                }
            }
            catch
            {
            }
            return 1;
        }

        /// <summary>
        /// Photon nickname in multiplayer when non-blank, else 'LocalPlayer'; off the main thread
        /// the snapshot's name, whose blank fallback is 'Unknown Player'.
        /// </summary>
        private static string GetLocalPlayerName()
        {
            if (!MainThreadDispatcher.IsMainThread)
            {
                RtiNetworkRuntimeSnapshot snapshot = Volatile.Read(
                    ref currentRuntimeSnapshot);
                return snapshot.LocalPlayerName;
            }
            try
            {
                if (SemiFunc.IsMultiplayer() &&
                    PhotonNetwork.LocalPlayer != null &&
                    !string.IsNullOrWhiteSpace(PhotonNetwork.LocalPlayer.NickName))
                {
                    return PhotonNetwork.LocalPlayer.NickName;
                }
            }
            catch
            {
            }

            return "LocalPlayer";
        }


        /// <summary>
        /// Fills a trigger result's origin for display. originActor 0 from sender 1 becomes 1, and
        /// if no room player 1 has a nickname the name becomes 'Host' because the sender is the
        /// origin. A positive originActor that differs from the sender is kept, and a failed lookup
        /// then leaves the name unchanged.
        /// </summary>
        private static void PopulateMissingReceivedTriggerOrigin(
            EventData eventData,
            ref int originActor,
            ref string originPlayer)
        {
            if (originActor <= 0 && eventData != null && eventData.Sender > 0)
            {
                originActor = eventData.Sender;
            }

            if (!IsMissingOriginPlayerName(originPlayer))
            {
                return;
            }

            string resolvedName = ResolvePhotonPlayerName(originActor);

            if (!IsMissingOriginPlayerName(resolvedName))
            {
                originPlayer = resolvedName;
            }
            else if (originActor > 0 &&
                     eventData != null &&
                     eventData.Sender == originActor)
            {
                originPlayer = "Host";
            }
        }

        /// <summary>
        /// Looks up the display name (Photon nickname) of the player
        /// with the provided actor number.
        ///
        /// Returns an empty string if the actor is not in the room or
        /// the lookup fails.
        /// </summary>
        private static string ResolvePhotonPlayerName(int actorNumber)
        {
            // Non-positive actor numbers name no player.
            if (actorNumber <= 0)
            {
                return "";
            }
            // Off the main thread only the local player's name can be answered from the snapshot;
            // any other actor gives an empty string.
            if (!MainThreadDispatcher.IsMainThread)
            {
                RtiNetworkRuntimeSnapshot snapshot = Volatile.Read(
                    ref currentRuntimeSnapshot);
                return snapshot.LocalActorNumber == actorNumber
                    ? snapshot.LocalPlayerName
                    : "";
            }
            try
            {
                // Linear scan of the room list; a player with a blank nickname also yields an
                // empty string.
                Player[] photonPlayers = PhotonNetwork.PlayerList;

                if (photonPlayers != null)
                {
                    foreach (Player player in photonPlayers)
                    {
                        if (player == null || player.ActorNumber != actorNumber)
                        {
                            continue;
                        }

                        return string.IsNullOrWhiteSpace(player.NickName)
                            ? ""
                            : player.NickName;
                    }
                }
            }
            catch
            {
                // Never let name resolution break trigger handling.
            }

            return "";
        }

        /// <summary>
        /// Blank text, or 'Unknown Player' in any case, counts as missing.
        /// </summary>
        private static bool IsMissingOriginPlayerName(string playerName)
        {
            return string.IsNullOrWhiteSpace(playerName) ||
                string.Equals(
                    playerName,
                    "Unknown Player",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Non-string values are rendered with ToString, so an int 5 reads as '5'; a missing key, a
        /// null value or whitespace-only text returns the fallback.
        /// </summary>
        private static string GetString(Hashtable payload, string key, string fallback)
        {
            if (payload == null || string.IsNullOrWhiteSpace(key))
            {
                return fallback;
            }

            if (!payload.ContainsKey(key))
            {
                return fallback;
            }

            object value = payload[key];
            if (value == null)
            {
                return fallback;
            }

            string text = value.ToString();
            return string.IsNullOrWhiteSpace(text) ? fallback : text;
        }

        /// <summary>
        /// Ints are returned directly; other values go through ToString and int.TryParse, so a long
        /// 5 gives 5, while a long beyond int range or a bool gives the fallback.
        /// </summary>
        private static int GetInt(Hashtable payload, string key, int fallback)
        {
            if (payload == null || string.IsNullOrWhiteSpace(key))
            {
                return fallback;
            }

            if (!payload.ContainsKey(key))
            {
                return fallback;
            }

            object value = payload[key];
            if (value is int intValue)
            {
                return intValue;
            }

            if (value != null && int.TryParse(value.ToString(), out int parsed))
            {
                return parsed;
            }

            return fallback;
        }

        /// <summary>
        /// Accepts float, double narrowed to float, int, or text parsed with the invariant culture;
        /// any NaN or infinite outcome becomes the fallback, so a double of 1e40 narrows to
        /// infinity and returns the fallback.
        /// </summary>
        private static float GetFloat(
            Hashtable payload,
            string key,
            float fallback)
        {
            if (payload == null ||
                string.IsNullOrWhiteSpace(key) ||
                !payload.ContainsKey(key))
            {
                return fallback;
            }
            object value = payload[key];
            float parsedValue;
            // Order matters: exact float, then double, then int, and only then text parsing.
            if (value is float floatValue)
                parsedValue = floatValue;
            else if (value is double doubleValue)
                parsedValue = (float)doubleValue;
            else if (value is int intValue)
                parsedValue = intValue;
            else if (value == null || !float.TryParse(
                value.ToString(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out parsedValue))
                return fallback;
            // Also catches text such as 'NaN' or 'Infinity', which float.TryParse accepts.
            return float.IsNaN(parsedValue) ||
                float.IsInfinity(parsedValue)
                ? fallback : parsedValue;
        }

        /// <summary>
        /// Comma-separated unique positive actor numbers in first-seen order; null or empty input,
        /// or no valid actor, gives an empty string.
        /// </summary>
        private static string BuildTargetActorCsv(List<RtiTargetPlayerInfo> targets)
        {
            if (targets == null || targets.Count == 0)
            {
                return "";
            }

            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            HashSet<int> seenActors = new HashSet<int>();
            foreach (RtiTargetPlayerInfo target in targets)
            {
                if (target == null || target.ActorNumber <= 0)
                {
                    continue;
                }

                if (seenActors.Contains(target.ActorNumber))
                {
                    continue;
                }

                if (builder.Length > 0)
                {
                    builder.Append(",");
                }

                builder.Append(target.ActorNumber);
                seenActors.Add(target.ActorNumber);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Readable list for logs and the payload; skips only null entries, so duplicates and
        /// non-positive actors appear, and it returns 'none' when there is nothing to list.
        /// </summary>
        private static string BuildTargetNameList(List<RtiTargetPlayerInfo> targets)
        {
            if (targets == null || targets.Count == 0)
            {
                return "none";
            }

            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            for (int i = 0; i < targets.Count; i++)
            {
                RtiTargetPlayerInfo target = targets[i];
                if (target == null)
                {
                    continue;
                }

                if (builder.Length > 0)
                {
                    builder.Append(", ");
                }

                builder.Append(target.PlayerName);
                builder.Append(" (actor ");
                builder.Append(target.ActorNumber);
                builder.Append(")");
            }

            // A list holding only null entries also gives 'none'.
            return builder.Length == 0 ? "none" : builder.ToString();
        }

        /// <summary>
        /// Bools are returned directly; other values are parsed from their text, so the string
        /// 'true' in any case works, while an int 1 gives the fallback.
        /// </summary>
        private static bool GetBool(
            Hashtable payload,
            string key,
            bool fallback)
        {
            if (payload == null || string.IsNullOrWhiteSpace(key))
            {
                return fallback;
            }

            if (!payload.ContainsKey(key))
            {
                return fallback;
            }

            object value = payload[key];
            if (value is bool boolValue)
            {
                return boolValue;
            }

            if (value != null && bool.TryParse(value.ToString(), out bool parsed))
            {
                return parsed;
            }

            return fallback;
        }

        /// <summary>
        /// Replaces angle brackets with single guillemets so user text cannot form rich-text tags,
        /// and turns line breaks into spaces so the text stays on its line; blank input becomes
        /// 'Unknown'.
        /// </summary>
        private static string SanitizeRichText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Unknown";
            }

            return value
                .Replace("<", "‹")
                .Replace(">", "›")
                .Replace("\n", " ")
                .Replace("\r", " ");
        }
    }
}
