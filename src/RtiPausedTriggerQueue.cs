/*
 * Holds trigger requests that arrive while the run sits in the shop, lobby or a still-generating
 * level, then lets them run in arrival order once a playable level has been up for a set delay.
 * TickOnMainThread refreshes room, authority and level state each frame. TryAdmit decides whether
 * a request is queued, rejected or passed through. TryTake hands out the head request through a
 * single in-flight slot, and ExecuteOnMainThread, Release or DiscardFaulted then settles it. A
 * Photon callback component clears the queue on room and host changes, and a per-thread activity
 * scope and a host-side deduplicator make one Twitch activity count once across clients.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
namespace RepoTwitchIntegration {
// Admitted requests wait for the next playable level and are then released one at a time.
internal static class RtiPausedTriggerQueue {
    private static readonly object Sync = new object();
    private static readonly LinkedList<TriggerRequest> Pending = new LinkedList<TriggerRequest>();
    /// <summary>
    /// Seen gives constant-time duplicate checks, and SeenOrder keeps insertion order so the oldest
    /// keys beyond 2048 can be evicted; ClearLocked empties both together.
    /// </summary>
    private static readonly HashSet<string> Seen = new HashSet<string>(StringComparer.Ordinal);
    private static readonly Queue<string> SeenOrder = new Queue<string>();
    /// <summary>
    /// Keyed by the names Category returns, case-insensitively; a category with no entry is never
    /// captured while paused.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntry<bool>> Categories = new Dictionary<string, ConfigEntry<bool>>(StringComparer.OrdinalIgnoreCase);
    private const string Section = "Paused Trigger Queuing";
    private static ConfigEntry<bool> enabled;
    private static ConfigEntry<float> initialDelay, interval;
    private static ConfigEntry<int> capacity;
    /// <summary>
    /// The head request handed out by TryTake and not yet executed, released or discarded; while it
    /// is set, TryTake hands out nothing.
    /// </summary>
    private static TriggerRequest inFlight;
    private static string levelKey = "";
    /// <summary>
    /// playable means queued actions may run now; capture means new requests may be queued while
    /// paused; authoritative means this client executes triggers. TickOnMainThread recomputes all
    /// three.
    /// </summary>
    private static bool playable, capture, authoritative;
    private static readonly HashSet<int> Actors = new HashSet<int>();
    private static object room;
    private static int authority;
    private static double nextExecution;
    /// <summary>
    /// Bumped by every clear, so a notice scheduled under an older value is refused by
    /// CanShowConfirmation.
    /// </summary>
    private static int confirmationEpoch;
    /// <summary>
    /// Written by ApplyHostSettings without the lock and read by Enabled, hence volatile.
    /// </summary>
    private static volatile bool hostEnabled;
    private static bool? advertisedEnabled;
    private static object advertisedRoom;

    /// <summary>
    /// A client that forwards its triggers to the host follows the host's published value;
    /// otherwise the local config decides, and an unbound config counts as off.
    /// </summary>
    internal static bool Enabled => RtiNetworkManager.ShouldForwardLocalTriggerToHost() ? hostEnabled : enabled?.Value == true;
    internal static void ApplyHostSettings(bool value) { hostEnabled = value; }
    /// <summary>
    /// Only the execution authority broadcasts. The advertised value and room are recorded only
    /// after a successful send, so a failed send is retried on the next tick; force resends even
    /// when nothing changed.
    /// </summary>
    internal static void PublishHostSettings(bool force = false) {
        if (!RtiNetworkManager.HasExecutionAuthority(RtiNetworkManager.GetAuthorityActorNumber())) return;
        var value = enabled?.Value == true;
        if (!force && advertisedEnabled == value && advertisedRoom == PhotonNetwork.CurrentRoom) return;
        if (RtiNetworkManager.BroadcastPausedQueueSettings(value)) { advertisedEnabled = value; advertisedRoom = PhotonNetwork.CurrentRoom; }
    }
    internal static int Count { get { lock (Sync) return Pending.Count; } }

    private static double Now => (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency;
    /// <summary>
    /// Falls back on a missing, NaN or infinite value and clamps the rest to minimum..300; an
    /// interval of 0.05 becomes 0.1 and 1000 becomes 300.
    /// </summary>
    private static double Seconds(ConfigEntry<float> config, float fallback, float minimum) {
        var value = config?.Value ?? fallback;
        return float.IsNaN(value) || float.IsInfinity(value) ? fallback : Math.Min(300, Math.Max(minimum, value));
    }

    internal static void BindConfigs(ConfigFile config) {
        enabled = ConfigFileOrderManager.Bind(config, Section, "Enabled", true, "Queuing for selected triggers received in the van, shop or loading. Cleared on run loss, menu, disconnect, host change or emergency stop.");
        initialDelay = ConfigFileOrderManager.Bind(config, Section, "Delay After Level Start", 10f, "Seconds to wait after the next playable level has finished generating before releasing queued actions.");
        interval = ConfigFileOrderManager.Bind(config, Section, "Time Between Triggers", 3f, "Seconds between queued actions. Effects may overlap. Minimum 0.1 seconds.");
        capacity = ConfigFileOrderManager.Bind(config, Section, "Maximum Pending Triggers", 100, "Maximum number of pending actions. New actions are rejected when full; accepted actions are retained in order.");
        BindCategory(config, "sub", "Twitch Subs", true);
        BindCategory(config, "giftsub", "Twitch Gift Subs", true);
        BindCategory(config, "cheer", "Twitch Cheers", true);
        BindCategory(config, "raid", "Twitch Raids", true);
        BindCategory(config, "firsttimechatter", "Twitch First Time Chatters", true);
        BindCategory(config, "channelpointredeem", "Twitch Channel Point Redeems", false);
        BindCategory(config, "custompowerupredeem", "Twitch Power-Up Redeems", true);
        BindCategory(config, "chatcommand", "Twitch ! Commands", false);
        BindCategory(config, "web", "Web Request Trigger", false);
        // Checks Enabled rather than the new value, so on a client that follows the host this
        // clears only when the host's setting is off.
        enabled.SettingChanged += delegate { if (!Enabled) Clear("queuing disabled"); };
    }
    private static void BindCategory(ConfigFile config, string key, string label, bool value) {
        Categories[key] = ConfigFileOrderManager.Bind(config, Section, label, value, "Capture this trigger category while paused. Changes affect new admissions only. During playback, all valid new requests join the end of the queue.");
    }
    internal static float SlotResumeDelay => (float)Seconds(initialDelay, 10f, 0);
    internal static float SlotResumeInterval => (float)Seconds(interval, 3f, .1f);
    /// <summary>
    /// Web-sourced requests map to web whatever their kind, and the three TTS kinds map to their
    /// redeem or command categories. Any other kind is used lowercased, so an unknown kind has no
    /// capture switch.
    /// </summary>
    private static string Category(TriggerRequest request) { if (string.Equals(request.Source, "web", StringComparison.OrdinalIgnoreCase)) return "web"; var kind = (request.TriggerKind ?? "").ToLowerInvariant(); if (kind == "ttschannelpoint") return "channelpointredeem"; if (kind == "ttscustompowerup") return "custompowerupredeem"; if (kind == "ttscommand") return "chatcommand"; return kind; }

    internal static bool ShouldDeferSelection => Enabled;

    /// <summary>
    /// Returns false when the queue leaves the request to the caller: queuing off, no authority,
    /// neither playable nor capturing, or a playable level with an empty queue. Returns true when
    /// the queue has handled it, with accepted telling whether it was queued and reason explaining
    /// why. Once a queue exists during playback, new requests join its end so that arrival order
    /// holds.
    /// </summary>
    internal static bool TryAdmit(TriggerRequest request, out bool accepted, out string reason) {
        int confirmationEpochAtAdmission = -1; accepted = false; reason = "";
        lock (Sync) {
            if (!Enabled) return false;
            if (!authoritative || (!playable && !capture)) return false;
            if (playable && Pending.Count == 0) return false;
            if (TriggerSafetyManager.IsGlobalTriggerKillSwitchActive()) { ClearLocked(); reason = "Emergency stop is active."; return true; }
            // Category switches apply only to paused capture; during playback every category joins
            // the queue.
            if (!playable && (!(Categories.TryGetValue(Category(request), out var category) && category != null) || !category.Value)) { reason = "Paused capture is disabled for this trigger category."; return true; }
            if (request.OriginActorNumber > 0 && room != null && !Actors.Contains(request.OriginActorNumber)) { reason = "The originating game client has left the lobby."; return true; }
            // Capacity is clamped to 1..1024, with 100 when unbound. It is tested before the
            // duplicate check, so a full queue rejects a request without recording its key.
            if (Pending.Count >= Math.Min(1024, Math.Max(1, capacity?.Value ?? 100))) { reason = "Paused trigger queue is full."; return true; }
            // Keyed by origin actor and trigger ID, so the same ID sent from two clients counts as
            // two requests.
            var key = request.OriginActorNumber + ":" + request.TriggerId;
            if (!Seen.Add(key)) { reason = "Duplicate trigger delivery was ignored."; return true; }
            SeenOrder.Enqueue(key);
            while (SeenOrder.Count > 2048) Seen.Remove(SeenOrder.Dequeue());
            request.PausedQueueOwned = true; request.SuppressIndividualMessage = false;
            // This captures the current confirmation epoch; -1 means no notice.
            // A later clear bumps the epoch, so the scheduled notice is refused.
            Pending.AddLast(request); if (!playable) confirmationEpochAtAdmission = confirmationEpoch;
            accepted = true; reason = "Queued effect for the next playable level: " + request.Effect + ". Pending actions: " + Pending.Count;
        }
        // Scheduled outside the lock. Only paused admissions get a notice, because a playable
        // admission leaves the epoch at -1.
        if (confirmationEpochAtAdmission >= 0) RtiQueuedTriggerNotices.Schedule(request, confirmationEpochAtAdmission);
        RtiCrashBreadcrumbs.MarkRequest("PAUSED_QUEUE_ACCEPTED", request, reason, true);
        return true;
    }

    /// <summary>
    /// Game-state queries run before the lock is taken; if one throws, the state counts as a paused
    /// landing, which clears the queue. Capture applies in the shop, the lobby or a level not yet
    /// playable, never in the arena, lobby menu or main menu.
    /// </summary>
    internal static void TickOnMainThread() {
        PublishHostSettings();
        var gameplayPlayable = RtiPlayableLevelGate.TryGetSnapshot(out var key, out _);
        var pausedLanding = false; var capturePaused = false;
        try { pausedLanding = SemiFunc.RunIsArena() || SemiFunc.RunIsLobbyMenu() || SemiFunc.MenuLevel(); capturePaused = !pausedLanding && !gameplayPlayable && RunManager.instance != null && (SemiFunc.RunIsShop() || SemiFunc.RunIsLobby() || SemiFunc.RunIsLevel()); } catch { pausedLanding = true; }
        var currentRoom = PhotonNetwork.CurrentRoom;
        var actualAuthority = RtiNetworkManager.GetAuthorityActorNumber();
        var isAuthority = RtiNetworkManager.HasExecutionAuthority(actualAuthority);
        lock (Sync) {
            var cleanup = !ReferenceEquals(room, currentRoom) || authority != actualAuthority;
            // With work pending, Clear logs and empties the queue. With nothing pending, only a
            // landing or a room or authority change resets the epoch and the duplicate history.
            if (!Enabled || TriggerSafetyManager.IsGlobalTriggerKillSwitchActive() || pausedLanding || cleanup || !isAuthority) { if (Pending.Count > 0) Clear("run, lobby, authority or queue settings changed"); else if (pausedLanding || cleanup) ClearLocked(); }
            room = currentRoom; authority = actualAuthority; authoritative = isAuthority; capture = capturePaused && isAuthority && !pausedLanding;
            Actors.Clear(); if (PhotonNetwork.CurrentRoom != null) foreach (var actor in PhotonNetwork.CurrentRoom.Players.Keys) Actors.Add(actor);
            // The start delay restarts when a level first becomes playable or its key changes,
            // checked before playable is updated. With the default 10 seconds, a level that turns
            // playable at Now 500 releases its first action at 510.
            if (gameplayPlayable && (!playable || !string.Equals(levelKey, key, StringComparison.Ordinal))) nextExecution = Now + Seconds(initialDelay, 10f, 0); playable = gameplayPlayable && !pausedLanding && isAuthority; levelKey = key;
        }
    }

    /// <summary>
    /// Peeks at the head without removing it. It stamps the current level generation and authority
    /// so that ExecuteOnMainThread can detect a change, and marks the request in flight.
    /// </summary>
    internal static bool TryTake(out TriggerRequest request) {
        lock (Sync) {
            request = null;
            if (!Enabled || !playable || !authoritative || inFlight != null || Now < nextExecution || TriggerSafetyManager.IsGlobalTriggerKillSwitchActive()) return false;
            if (Pending.First == null) return false; request = Pending.First.Value; request.LevelGeneration = RtiPlayerEffectLifecycle.CaptureLevelGeneration(); request.AuthorityActorNumber = authority; inFlight = request; return true;
        }
    }
    /// <summary>
    /// Refreshes state first and returns if the request was cleared or removed in the meantime. If
    /// the level, authority or level key no longer match, the request stays at the head and
    /// playable is dropped; the next tick that finds a playable level restarts the start delay, so
    /// the retry waits that full delay again.
    /// </summary>
    internal static void ExecuteOnMainThread(TriggerRequest request, TriggerResult result) {
        TickOnMainThread();
        lock (Sync) {
            if (!ReferenceEquals(inFlight, request) || Pending.First == null || !ReferenceEquals(Pending.First.Value, request)) return;
            if (!playable || !Enabled || TriggerSafetyManager.IsGlobalTriggerKillSwitchActive() || !RtiPlayerEffectLifecycle.IsLevelGenerationCurrent(request.LevelGeneration) || !RtiNetworkManager.HasExecutionAuthority(request.AuthorityActorNumber) || !RtiPlayableLevelGate.TryEvaluateCurrentStateOnMainThread(out var currentKey, out _) || !string.Equals(levelKey, currentKey, StringComparison.Ordinal)) { inFlight = null; playable = false; return; }
            // Removed before playback, so the request is consumed even if execution fails, and the
            // next one waits the interval.
            Pending.RemoveFirst(); inFlight = null; nextExecution = Now + Seconds(interval, 3f, .1f);
            // When in a room, a request whose positive origin is absent from the player snapshot
            // is consumed without playing.
            if (request.OriginActorNumber > 0 && room != null && !Actors.Contains(request.OriginActorNumber)) return;
        }
        // Rechecked after removal because the switches may have been turned off while the request
        // waited; a disabled request is consumed without playing.
        if (!SourceStillEnabled(request) || !SelectedEffectStillEnabled(result)) { RtiCrashBreadcrumbs.RejectRequest("PAUSED_QUEUE_DISABLED_SOURCE", request, "The trigger source was disabled before playback."); return; }
        RtiCrashBreadcrumbs.MarkRequest("PAUSED_QUEUE_EXECUTING", request, "Cooldown was committed at admission; playback does not reapply it.", true);
        EffectExecutor.ExecuteOnGameThread(result);
    }
    /// <summary>
    /// Events, enemies and boons must still be in their registry and enabled, and a missing entry
    /// counts as disabled; every other result type passes.
    /// </summary>
    private static bool SelectedEffectStillEnabled(TriggerResult result) {
        if (result.ResultType == "event") return EventRegistry.GetEventByCommand(result.SelectedCommand)?.Enabled == true;
        if (result.ResultType == "enemy") return EnemyRegistry.GetEnemyByCommand(result.SelectedCommand)?.Enabled == true;
        if (result.ResultType == "boon") return BoonRegistry.GetBoonByCommand(result.SelectedCommand)?.Enabled == true;
        return true;
    }

    /// <summary>
    /// Requests received from other clients always pass here. TTS effects follow the command or
    /// redeem switch by kind. Subs, gift subs, cheers, raids, first-time chatters and chat commands
    /// also need the global Twitch switch, while the two redeem kinds follow only their own; web
    /// and unknown categories always pass.
    /// </summary>
    internal static bool SourceStillEnabled(TriggerRequest request) {
        if (request.ReceivedFromNetwork) return true;
        if (string.Equals(request.Effect, "twitchtts", StringComparison.OrdinalIgnoreCase)) return request.TriggerKind == "ttscommand" ? RtiTwitchTtsTriggerOptions.CommandEnabled : RtiTwitchTtsTriggerOptions.RedeemEnabled;
        switch (Category(request)) {
            case "sub": return RepoTwitchTriggerOptions.TwitchIntegrationEnabled && RepoTwitchTriggerOptions.SubEnabled;
            case "giftsub": return RepoTwitchTriggerOptions.TwitchIntegrationEnabled && RepoTwitchTriggerOptions.GiftSubEnabled;
            case "cheer": return RepoTwitchTriggerOptions.TwitchIntegrationEnabled && RepoTwitchTriggerOptions.CheerEnabled;
            case "raid": return RepoTwitchTriggerOptions.TwitchIntegrationEnabled && RepoTwitchTriggerOptions.RaidEnabled;
            case "firsttimechatter": return RepoTwitchTriggerOptions.TwitchIntegrationEnabled && RepoTwitchTriggerOptions.FirstTimeChatterEnabled;
            case "channelpointredeem": return TwitchRedeemOptions.ChannelPointRedeemsEnabled;
            case "custompowerupredeem": return TwitchRedeemOptions.CustomPowerUpRedeemsEnabled;
            case "chatcommand": return RepoTwitchTriggerOptions.TwitchIntegrationEnabled && RtiChatCommandTriggerOptions.Enabled;
            default: return true;
        }
    }

    internal static bool ContainsTwitchActivity(string key) { lock (Sync) { foreach (var request in Pending) if (string.Equals(request.TwitchActivityKey, key, StringComparison.Ordinal)) return true; return false; } }
    /// <summary>
    /// A notice shows only in the same epoch, while still capturing in a pause with authority, and
    /// while a positive origin is still present.
    /// </summary>
    internal static bool CanShowConfirmation(int epoch, int originActor) { lock (Sync) return epoch == confirmationEpoch && Enabled && authoritative && !playable && capture && !TriggerSafetyManager.IsGlobalTriggerKillSwitchActive() && RtiNetworkManager.HasExecutionAuthority(authority) && (room == null || originActor <= 0 || Actors.Contains(originActor)); }
    /// <summary>
    /// Drops a faulted in-flight request from the head and schedules the next one after the
    /// interval; a request not in flight is ignored.
    /// </summary>
    internal static void DiscardFaulted(TriggerRequest request) { lock (Sync) { if (!ReferenceEquals(inFlight, request)) return; if (Pending.First != null && ReferenceEquals(Pending.First.Value, request)) Pending.RemoveFirst(); inFlight = null; nextExecution = Now + Seconds(interval, 3f, .1f); } }
    /// <summary>
    /// Leaves the request at the head so it runs again later, waiting at least the interval without
    /// ever moving an already later time earlier.
    /// </summary>
    internal static void Release(TriggerRequest request) { lock (Sync) { if (!ReferenceEquals(inFlight, request)) return; inFlight = null; nextExecution = Math.Max(nextExecution, Now + Seconds(interval, 3f, .1f)); } }

    internal static void RemoveActor(int actor) {
        // Removes every pending request from the departed actor, taking each next node before
        // removal so the walk survives it, and frees the in-flight slot if that slot held one of
        // them.
        lock (Sync) { Actors.Remove(actor); for (var node = Pending.First; node != null;) { var next = node.Next; if (node.Value.OriginActorNumber == actor) { if (ReferenceEquals(inFlight, node.Value)) inFlight = null; Pending.Remove(node); } node = next; } }
    }
    internal static void Clear(string reason) { lock (Sync) { if (Pending.Count > 0) Plugin.Log.LogInfo("Cleared " + Pending.Count + " paused actions: " + reason); ClearLocked(); } }
    /// <summary>
    /// Also forgets the duplicate history, so a trigger delivered again after a clear is accepted.
    /// </summary>
    private static void ClearLocked() { confirmationEpoch++; Pending.Clear(); Seen.Clear(); SeenOrder.Clear(); inFlight = null; }
}

/// <summary>
/// Registers Photon callbacks only while online in a room. OnEnable does nothing, and Update
/// registers on entry with a forced settings broadcast and unregisters through OnDisable when
/// offline or out of a room; the flag keeps base.OnDisable from running twice.
/// </summary>
internal sealed class RtiPausedQueueCallbacks : MonoBehaviourPunCallbacks {
    private bool callbacksRegistered;
    public override void OnEnable() { }
    public override void OnDisable() { if (!callbacksRegistered) return; base.OnDisable(); callbacksRegistered = false; }
    void Update() { if (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom) OnDisable(); else if (!callbacksRegistered) { base.OnEnable(); callbacksRegistered = true; RtiPausedTriggerQueue.PublishHostSettings(true); } }
    public override void OnPlayerEnteredRoom(Player newPlayer) => RtiPausedTriggerQueue.PublishHostSettings(true);
    public override void OnPlayerLeftRoom(Player otherPlayer) => RtiPausedTriggerQueue.RemoveActor(otherPlayer.ActorNumber);
    /// <summary>
    /// Leaving, disconnecting and a host change each empty the queue and admission receipts and set
    /// the followed host value to off until a new one arrives. After a host change,
    /// PublishHostSettings sends at once if this client now has execution authority.
    /// </summary>
    public override void OnLeftRoom() { RtiPausedTriggerQueue.Clear("left lobby"); RtiAdmissionReceipts.Clear(); RtiPausedTriggerQueue.ApplyHostSettings(false); }
    public override void OnDisconnected(DisconnectCause cause) { RtiPausedTriggerQueue.Clear("disconnected"); RtiAdmissionReceipts.Clear(); RtiPausedTriggerQueue.ApplyHostSettings(false); }
    public override void OnMasterClientSwitched(Player newMasterClient) { RtiPausedTriggerQueue.Clear("host changed"); RtiAdmissionReceipts.Clear(); RtiPausedTriggerQueue.ApplyHostSettings(false); RtiPausedTriggerQueue.PublishHostSettings(true); }
}

// A logical user action may arrive over several transports; only its first valid delivery consumes it.
internal sealed class RtiTwitchActivityScope : IDisposable {
    /// <summary>
    /// Innermost scope on this thread. Each scope keeps the one it replaced, forming a per-thread
    /// stack that Dispose unwinds, so scopes must be disposed in reverse order of creation, as
    /// nested using blocks do.
    /// </summary>
    [ThreadStatic] private static RtiTwitchActivityScope current;
    private static int missingIdentityWarning;
    private readonly RtiTwitchActivityScope previous;
    private readonly string kind, channel, id;
    private bool identityResolved;
    private int part;
    private string key = "", submission = "";
    private RtiTwitchActivityScope(string activityKind, string activityChannel, string activityId) {
        previous = current; kind = activityKind; channel = activityChannel; id = activityId; current = this;
    }
    /// <summary>
    /// When both source-id and source-room-id tags are present, they replace the message and room
    /// IDs, so copies of a message carrying the same source tags derive one key. Without a room ID,
    /// the channel name is used trimmed, without a leading # and lowercased.
    /// </summary>
    internal static RtiTwitchActivityScope FromChat(Dictionary<string, string> tags, string channel) {
        string Tag(string name) => tags.TryGetValue(name, out var value) ? value ?? "" : "";
        var activityId = Tag("id"); var twitchRoomId = Tag("room-id"); var sourceId = Tag("source-id"); var sourceRoomId = Tag("source-room-id");
        if (!string.IsNullOrWhiteSpace(sourceId) && !string.IsNullOrWhiteSpace(sourceRoomId)) { activityId = sourceId; twitchRoomId = sourceRoomId; }
        if (string.IsNullOrWhiteSpace(twitchRoomId)) twitchRoomId = (channel ?? "").Trim().TrimStart('#').ToLowerInvariant();
        return new RtiTwitchActivityScope("irc", twitchRoomId, activityId);
    }
    internal static RtiTwitchActivityScope FromRedeem(TwitchRedeemEvent redeem) { return new RtiTwitchActivityScope("redeem:" + redeem.Kind, redeem.BroadcasterId, redeem.RedeemId); }
    /// <summary>
    /// Returns empty for a blank ID, or for an ID or channel longer than 256 characters. Otherwise
    /// it hashes kind, channel and ID, joined by newlines, with SHA-256 into 64 lowercase hex
    /// digits, the form Validate requires.
    /// </summary>
    private static string BuildKey(string kind, string channel, string id) {
        if (string.IsNullOrWhiteSpace(id) || id.Length > 256 || (channel ?? "").Length > 256) return "";
        var bytes = System.Text.Encoding.UTF8.GetBytes(kind + "\n" + channel + "\n" + id);
        using (var sha = System.Security.Cryptography.SHA256.Create()) {
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Finds the string value of a top-level member without a parser. Braces and brackets outside
    /// strings track depth, and strings are skipped with backslash escapes honoured. The first
    /// string at depth 1 equal to key and followed by a colon decides: a non-string value or an
    /// unterminated string yields empty. For {"id":"a","data":{"id":"b"}} and key id, the nested id
    /// sits at depth 2, so the result is a.
    /// </summary>
    internal static string ReadEventIdentity(string json, string key) {
        var depth = 0;
        for (var i = 0; i < json.Length; i++) {
            var character = json[i];
            if (character == '{' || character == '[') { depth++; continue; }
            if (character == '}' || character == ']') { depth--; continue; }
            if (character != '"') continue;
            var start = ++i;
            while (i < json.Length && json[i] != '"') { if (json[i] == '\\') i++; i++; }
            if (i >= json.Length) return "";
            if (depth != 1 || !string.Equals(json.Substring(start, i - start), key, StringComparison.Ordinal)) continue;
            var cursor = i + 1;
            while (cursor < json.Length && char.IsWhiteSpace(json[cursor])) cursor++;
            if (cursor >= json.Length || json[cursor++] != ':') continue;
            while (cursor < json.Length && char.IsWhiteSpace(json[cursor])) cursor++;
            if (cursor >= json.Length || json[cursor++] != '"') return "";
            var valueStart = cursor;
            while (cursor < json.Length && json[cursor] != '"') { if (json[cursor] == '\\') cursor++; cursor++; }
            return cursor < json.Length ? System.Text.RegularExpressions.Regex.Unescape(json.Substring(valueStart, cursor - valueStart)) : "";
        }
        return "";
    }
    /// <summary>
    /// Gives a locally created request the identity of the scope open on this thread; requests from
    /// the network, or that already have a key, keep theirs. All requests under one scope share its
    /// key and one random 32-hex-digit submission ID and get parts 1, 2, 3 in order, so a chat
    /// message that yields two triggers sends parts 1 and 2 of one submission.
    /// </summary>
    internal static void Attach(TriggerRequest request) {
        var scope = current;
        if (scope == null || request.ReceivedFromNetwork || !string.IsNullOrEmpty(request.TwitchActivityKey)) return;
        if (!scope.identityResolved) { scope.key = BuildKey(scope.kind, scope.channel, scope.id); scope.identityResolved = true; }
        if (string.IsNullOrEmpty(scope.key)) { if (Interlocked.Exchange(ref missingIdentityWarning, 1) == 0) Plugin.Log.LogWarning("RTI received a Twitch trigger without a stable activity ID. Cross-client duplicate protection is unavailable for that activity."); return; }
        if (string.IsNullOrEmpty(scope.submission)) scope.submission = Guid.NewGuid().ToString("N");
        request.TwitchActivityKey = scope.key; request.TwitchSubmissionId = scope.submission; request.TwitchActivityPart = ++scope.part;
    }
    public void Dispose() { current = previous; }
}

// Host ownership turns bounded duplicate broadcasts into one consumption.
internal static class RtiTwitchActivityDeduplicator {
    /// <summary>
    /// Parts is sized MaximumParts + 1 so that part numbers 1..8192 index it directly.
    /// </summary>
    private const int Capacity = 8192, MaximumParts = 8192;
    private sealed class Entry { internal string Key = "", Submission = ""; internal int Actor; internal double Expires; internal readonly System.Collections.BitArray Parts = new System.Collections.BitArray(MaximumParts + 1); }
    private static readonly object Sync = new object();
    private static readonly Dictionary<string, Entry> Accepted = new Dictionary<string, Entry>(StringComparer.Ordinal);
    private static readonly Queue<Entry> ExpiryOrder = new Queue<Entry>();
    private static double Now => (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency;
    /// <summary>
    /// A request without a key must also have no submission and part 0. One with a key needs 64 and
    /// 32 lowercase hex digits and a part from 1 to MaximumParts.
    /// </summary>
    internal static bool Validate(TriggerRequest request) {
        if (string.IsNullOrEmpty(request.TwitchActivityKey)) return string.IsNullOrEmpty(request.TwitchSubmissionId) && request.TwitchActivityPart == 0;
        if (!IsHex(request.TwitchActivityKey, 64) || !IsHex(request.TwitchSubmissionId, 32) || request.TwitchActivityPart <= 0 || request.TwitchActivityPart > MaximumParts) return false;
        return true;
    }
    private static bool IsHex(string value, int length) { if (value == null || value.Length != length) return false; foreach (var c in value) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false; return true; }
    internal delegate bool Admission(TriggerRequest request, out string reason);
    /// <summary>
    /// Requests without a key go straight to admit. Otherwise admit runs while this lock is held,
    /// and the activity is recorded only if admit accepts, so a rejected admission does not use it
    /// up.
    /// </summary>
    internal static bool TryAdmit(TriggerRequest request, Admission admit, out string reason) {
        if (!Validate(request)) { reason = "Invalid Twitch activity identity."; return false; }
        if (string.IsNullOrEmpty(request.TwitchActivityKey)) return admit(request, out reason);
        lock (Sync) {
            var now = Now;
            // Sweeps at most 16 expired entries per call, and the head is always the earliest
            // expiry because every expiry is Now plus one hour. An activity still waiting in the
            // paused queue or the plugin keeps its entry another hour, so a late copy cannot get
            // in meanwhile.
            for (var i = 0; i < 16 && ExpiryOrder.Count > 0 && ExpiryOrder.Peek().Expires <= now; i++) {
                var entry = ExpiryOrder.Dequeue();
                if (RtiPausedTriggerQueue.ContainsTwitchActivity(entry.Key) || Plugin.HasPendingTwitchActivity(entry.Key)) { entry.Expires = now + 3600; ExpiryOrder.Enqueue(entry); }
                else Accepted.Remove(entry.Key);
            }
            Accepted.TryGetValue(request.TwitchActivityKey, out var prior);
            // A known activity admits only new parts of the same submission from the same actor.
            // After actor 2 sends parts 1 and 2, actor 3 sending the activity is refused, and so
            // is actor 2 resending part 1.
            if (prior != null && (prior.Actor != request.OriginActorNumber || !string.Equals(prior.Submission, request.TwitchSubmissionId, StringComparison.Ordinal) || prior.Parts[request.TwitchActivityPart])) {
                reason = "Duplicate Twitch activity ignored.";
                if (Plugin.ExtendedLogging.Value) Plugin.Log.LogInfo("RTI duplicate Twitch activity ignored. Activity: " + request.TwitchActivityKey + "; accepted actor: " + prior.Actor + "; duplicate actor: " + request.OriginActorNumber + "; kind: " + request.TriggerKind);
                return false;
            }
            // When full, new activities are refused rather than live entries evicted; new parts of
            // known activities still pass.
            if (prior == null && Accepted.Count >= Capacity) { reason = "Twitch activity duplicate-protection capacity reached. Trigger was not accepted."; Plugin.LogIngressRejection(reason); return false; }
            if (!admit(request, out reason)) return false;
            if (prior == null) { prior = new Entry { Key = request.TwitchActivityKey, Submission = request.TwitchSubmissionId, Actor = request.OriginActorNumber, Expires = now + 3600 }; Accepted.Add(prior.Key, prior); ExpiryOrder.Enqueue(prior); }
            prior.Parts[request.TwitchActivityPart] = true;
            return true;
        }
    }
    internal static void Clear() { lock (Sync) { Accepted.Clear(); ExpiryOrder.Clear(); } }
}
}
