/*
 * Limits how many host-run events play at once. Intercept queues successful event results in
 * Pending, and TickCore admits at most one per tick into Active, keyed by trigger id, once
 * capacity and per-command exclusivity allow. Effect code ties work to that slot while it runs:
 * objects, hold times, wrapped coroutines and expected remote players. ScanActive releases the
 * slot after all of that ends and a one-second grace passes. Clients report completion with the
 * slot token. Pending and LocalSessions are plain collections; Count and ContainsTwitchActivity
 * are the reads backed by volatile or concurrent storage. RtiQueuedTriggerNotices shows
 * deduplicated popups for triggers queued for the next level.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoTwitchIntegration
{
    internal static class RtiConcurrentEventSlots
    {
        /// <summary>
        /// Drives the single-pass uniform pick among eligible random events in TryPrepareNext.
        /// </summary>
        private static readonly System.Random SelectionRandom = new System.Random();
        /// <summary>
        /// Queue in arrival order; admission scans from index 0, so the earliest startable entry
        /// wins. Intercept caps it at 1024 entries.
        /// </summary>
        private static readonly List<TriggerResult> Pending = new List<TriggerResult>();
        /// <summary>
        /// Every started event gets an entry, including Mimic and Spider Jar, which occupy an entry
        /// but are not counted by LimitedCount.
        /// </summary>
        private static readonly Dictionary<string, Slot> Active = new Dictionary<string, Slot>(System.StringComparer.Ordinal);
        /// <summary>
        /// Used as a set (the byte value is ignored) of Twitch activity keys that still have at
        /// least one queued result.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> PendingActivities = new ConcurrentDictionary<string, byte>(System.StringComparer.Ordinal);
        /// <summary>
        /// Scratch lists reused by ScanActive and cleared before each use, so removals happen after
        /// enumeration instead of while dictionaries are being iterated.
        /// </summary>
        private static readonly List<string> Finished = new List<string>();
        private static readonly List<int> FinishedObjects = new List<int>();
        private static readonly List<int> FinishedActors = new List<int>();
        /// <summary>
        /// Harmony returns null here if no field named dead exists; ScanActive then skips the dead
        /// check.
        /// </summary>
        private static readonly FieldInfo DeadField = AccessTools.Field(typeof(PhysGrabObject), "dead");
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<int> maximum;
        /// <summary>
        /// Result that Start is currently executing; Intercept passes it through so execution is
        /// not queued a second time.
        /// </summary>
        private static TriggerResult executing;
        private static object room;
        private static int authority;
        private static int generation;
        /// <summary>
        /// Stays false until the first TickCore, so the first tick never counts as a room,
        /// authority or level change.
        /// </summary>
        private static bool initialized;
        private static bool wasPlayable;
        /// <summary>
        /// True when queued results survived a level end and must wait for resumeAt before
        /// admission.
        /// </summary>
        private static bool carried;
        private static float resumeAt;
        private static float nextScan;
        /// <summary>
        /// -1 means slots are not currently full; otherwise the unscaled time congestion began.
        /// </summary>
        private static float fullSince = -1f;
        private static float nextAdmissionScan;
        private static float nextFullWarning;
        private static int publishedCount;
        /// <summary>
        /// Every Pending mutation (Add in Intercept, RemoveAt in RemovePending) is followed by a
        /// Volatile.Write of the count.
        /// </summary>
        internal static int Count => System.Threading.Volatile.Read(ref publishedCount);
        internal static bool Enabled => enabled?.Value ?? true;
        /// <summary>
        /// Example: a configured 0 or -5 gives 1; with no config bound it gives 3.
        /// </summary>
        private static int Limit => System.Math.Max(1, maximum?.Value ?? 3);
        internal static string IncomingToken = "";
        /// <summary>
        /// Tokens of client-side sessions currently running; TrackLocal refuses a second routine
        /// with the same token.
        /// </summary>
        private static readonly HashSet<string> LocalSessions = new HashSet<string>(System.StringComparer.Ordinal);

        private sealed class WatchedObject
        {
            internal GameObject Object;
            internal PhysGrabObject PhysicsObject;
            /// <summary>
            /// Lets an object registered while inactive count as finished only after it has been
            /// active and then goes inactive.
            /// </summary>
            internal bool WasActive;
        }

        private sealed class Slot
        {
            internal TriggerResult Result;
            internal float Started;
            /// <summary>
            /// Compared against scaled Time.time in ScanActive, while Started and GraceAt use
            /// unscaled time.
            /// </summary>
            internal float Until;
            internal int Operations;
            /// <summary>
            /// True while Start runs the effect synchronously, so a slot with no registered work
            /// yet cannot be released mid-start.
            /// </summary>
            internal bool Starting;
            /// <summary>
            /// Format N gives 32 hex digits; clients echo it back, and CompletePlayer ignores
            /// completions carrying a different token.
            /// </summary>
            internal string Token = System.Guid.NewGuid().ToString("N");
            internal readonly Dictionary<int, WatchedObject> Objects = new Dictionary<int, WatchedObject>();
            internal readonly HashSet<int> RemoteActors = new HashSet<int>();
            internal readonly Dictionary<int, PlayerAvatar> RemoteAvatars = new Dictionary<int, PlayerAvatar>();
            /// <summary>
            /// -1 means no grace countdown is running.
            /// </summary>
            internal float GraceAt = -1f;
        }

        internal static void BindConfigs(ConfigFile config)
        {
            enabled = ConfigFileOrderManager.Bind(config, "Global Options", "Concurrent Event Limit Enabled", true, "Host-authoritative. Limits simultaneous events and silently queues excess events. Boons, monster triggers, Mimic and Spider Jar are exempt.");
            maximum = ConfigFileOrderManager.Bind(config, "Global Options", "Maximum Concurrent Events", 3, "Maximum simultaneous events. Values below 1 count as 1. A slot becomes available one second after its active effect ends. Lower this if performance suffers.");
        }

        internal static bool ContainsTwitchActivity(string key)
        {
            return PendingActivities.ContainsKey(key);
        }

        /// <summary>
        /// Only these results count toward Limit. Mimic and Spider Jar are still queued and
        /// admitted in order but bypass capacity.
        /// </summary>
        private static bool IsLimited(TriggerResult result)
        {
            return result.Status == "Success" && result.ResultType == "event" && result.SelectedCommand != "eventmimic" && result.SelectedCommand != "eventspiderjar";
        }

        private static int LimitedCount
        {
            // Recomputed by a full scan of Active on every read.
            get { int result = 0; foreach (Slot slot in Active.Values) if (IsLimited(slot.Result)) result++; return result; }
        }

        private static bool IsTypeActive(string command)
        {
            // Case-insensitive. Applies to exempt commands too, so only one slot per command type
            // may be active at any time.
            foreach (Slot slot in Active.Values) if (string.Equals(slot.Result.SelectedCommand, command, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static bool CanStartType(string command, bool capacityAvailable)
        {
            // Example: with slots full, eventmimic may start if no other eventmimic slot is
            // active; eventspeed may not.
            return !IsTypeActive(command) && (capacityAvailable || string.Equals(command, "eventmimic", System.StringComparison.OrdinalIgnoreCase) || string.Equals(command, "eventspiderjar", System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Keeps the current selection if it is enabled and startable; for eventrandom it must also
        /// still be selectable. Otherwise, reservoir sampling replaces the pick with probability
        /// 1/eligible. Example with three eligible: the third wins with 1/3, and the first two end
        /// up equally likely.
        /// </summary>
        private static bool TryPrepareNext(TriggerResult result, bool capacityAvailable)
        {
            bool random = string.Equals(result.Effect, "eventrandom", System.StringComparison.OrdinalIgnoreCase);
            EventDefinition selected = EventRegistry.GetEventByCommand(result.SelectedCommand);
            if (selected != null && selected.Enabled && (!random || EventRegistry.IsEventSelectable(selected)) && CanStartType(selected.Command, capacityAvailable)) return true;
            if (!random) return false;
            EventDefinition chosen = null; int eligible = 0;
            foreach (EventDefinition candidate in RtiEventSelectionSnapshotManager.GetCurrentSnapshot().SelectableEvents)
            {
                if (candidate == null || !candidate.Enabled || !CanStartType(candidate.Command, capacityAvailable)) continue;
                eligible++; if (SelectionRandom.Next(eligible) == 0) chosen = candidate;
            }
            if (chosen == null) return false;
            // Rewrites the queued result in place, so the executor and logs see the new command
            // and name.
            string previous = result.SelectedCommand; result.SelectedCommand = chosen.Command; result.SelectedName = chosen.Name; result.Message = "Random event selected: " + chosen.Name + ".";
            bool donation = string.Equals(chosen.Command, "eventmimic", System.StringComparison.OrdinalIgnoreCase);
            // A randomly chosen Mimic is displayed as a Donation boon; any other choice clears
            // both overrides.
            result.DisplayResultTypeOverride = donation ? "boon" : ""; result.DisplaySelectedNameOverride = donation ? "Donation" : "";
            if (Extended) Plugin.Log.LogInfo("RTI random event reselected before execution: " + previous + " -> " + chosen.Command + "; " + Describe(result));
            return true;
        }

        /// <summary>
        /// Only these four effect keys get a slot token and remote-player completion tracking.
        /// </summary>
        internal static bool IsPlayerSession(string key)
        {
            return key == "eventspeed" || key == "eventdiscombobulate" || key == "eventtether" || key == "eventteleport";
        }

        private static bool Extended => Plugin.ExtendedLogging?.Value ?? false;
        private static string Describe(TriggerResult result)
        {
            return result.SelectedName + " [trigger=" + result.TriggerId + ", viewer=" + result.User + ", origin=" + result.OriginActorNumber + "]";
        }

        /// <summary>
        /// Returns true when the result has been taken over (queued, or rejected for a full queue).
        /// Returns false for non-events, for the result Start is executing, when the kill switch is
        /// on, or when this machine lacks execution authority.
        /// </summary>
        internal static bool Intercept(TriggerResult result)
        {
            if (result.Status != "Success" || result.ResultType != "event" || executing == result) return false;
            if (TriggerSafetyManager.IsGlobalTriggerKillSwitchActive() || !RtiNetworkManager.HasExecutionAuthority(result.AuthorityActorNumber)) return false;
            // The 1025th waiting result is completed as rejected, but the method still returns
            // true so it does not run.
            if (Pending.Count >= 1024) { Plugin.Log.LogWarning("RTI event slot queue capacity reached; rejected " + Describe(result)); RtiCrashBreadcrumbs.CompleteResult("EVENT_SLOT_QUEUE_FULL", result, "Event slot queue capacity reached."); return true; }
            // Zeroing nextAdmissionScan lets the next tick try admission immediately instead of
            // waiting out the 0.1 s back-off.
            Pending.Add(result); nextAdmissionScan = 0; string activity = result.EventSlotRequest?.TwitchActivityKey ?? ""; if (activity.Length > 0) PendingActivities[activity] = 0; System.Threading.Volatile.Write(ref publishedCount, Pending.Count);
            if (Extended) Plugin.Log.LogInfo("RTI event waiting for a slot: " + Describe(result) + "; pending=" + Pending.Count);
            return true;
        }

        private static bool OriginPresent(TriggerResult result)
        {
            // True when there is no room, when the origin is not a player (actor number 0 or
            // below), or while that actor is still in the room.
            return PhotonNetwork.CurrentRoom == null || result.OriginActorNumber <= 0 || PhotonNetwork.CurrentRoom.Players.ContainsKey(result.OriginActorNumber);
        }

        /// <summary>
        /// An empty reason means the entry is leaving to be started, so no discard breadcrumb is
        /// written.
        /// </summary>
        private static void RemovePending(int index, string reason)
        {
            TriggerResult result = Pending[index]; Pending.RemoveAt(index);
            string activity = result.EventSlotRequest?.TwitchActivityKey ?? "";
            // The activity key is kept while any other queued result shares it, which costs a
            // linear scan of Pending.
            if (activity.Length > 0) { bool remains = false; foreach (TriggerResult queued in Pending) if (queued.EventSlotRequest?.TwitchActivityKey == activity) { remains = true; break; } if (!remains) PendingActivities.TryRemove(activity, out _); }
            System.Threading.Volatile.Write(ref publishedCount, Pending.Count);
            if (reason.Length > 0) { if (Extended) Plugin.Log.LogInfo("RTI event slot queue discarded " + Describe(result) + "; reason=" + reason); RtiCrashBreadcrumbs.CompleteResult("EVENT_SLOT_DISCARDED", result, reason); }
        }

        /// <summary>
        /// Drops the whole queue and all slots. Releasing here only forgets and logs each slot;
        /// this method does not stop the running effects.
        /// </summary>
        internal static void Clear(string reason)
        {
            if (!MainThreadDispatcher.IsMainThread) { MainThreadDispatcher.EnqueueCritical(() => Clear(reason)); return; }
            // Walks backwards so RemoveAt never shifts an index not yet visited.
            for (int index = Pending.Count - 1; index >= 0; index--) RemovePending(index, reason);
            foreach (Slot slot in Active.Values) LogRelease(slot, reason); Active.Clear(); PendingActivities.Clear(); fullSince = -1; carried = false; nextAdmissionScan = 0;
        }

        private static float nextTickError;
        /// <summary>
        /// Exceptions are logged at most once every 5 seconds. Nothing is cleared in the catch, so
        /// waiting events stay queued.
        /// </summary>
        internal static void Tick()
        {
            try { TickCore(); }
            catch (System.Exception e) { if (Time.unscaledTime >= nextTickError) { nextTickError = Time.unscaledTime + 5f; Plugin.Log.LogError("RTI event slot update failed; waiting events retained: " + e); } }
        }

        private static void TickCore()
        {
            int currentAuthority = RtiNetworkManager.GetAuthorityActorNumber(); object currentRoom = PhotonNetwork.CurrentRoom; int currentGeneration = RtiPlayerEffectLifecycle.CaptureLevelGeneration();
            bool playable = RtiPlayableLevelGate.TryGetSnapshot(out _, out _); bool menu = SemiFunc.RunIsArena() || SemiFunc.RunIsLobbyMenu() || SemiFunc.MenuLevel(); bool current = RtiNetworkManager.HasExecutionAuthority(currentAuthority);
            // Room comparison is by reference to the Photon room object captured on the previous
            // tick.
            bool contextChanged = initialized && (room != currentRoom || authority != currentAuthority); bool levelChanged = initialized && generation != currentGeneration; bool emergencyStop = TriggerSafetyManager.IsGlobalTriggerKillSwitchActive();
            // Entering menus, changing room or authority, or losing authority wipes both the queue
            // and the slots.
            if (menu || contextChanged || !current) Clear("run, lobby or authority changed");
            else if (levelChanged || (wasPlayable && !playable))
            {
                // On a level change or the level becoming unplayable, active slots are dropped.
                // The queue is kept when paused queuing is enabled, parked with an infinite
                // resumeAt until a level becomes playable.
                foreach (Slot slot in Active.Values) LogRelease(slot, "level ended"); Active.Clear(); fullSince = -1;
                if (RtiPausedTriggerQueue.Enabled) { carried = Pending.Count > 0; resumeAt = float.PositiveInfinity; }
                else Clear("level ended with paused queuing disabled");
            }
            // Emergency stop discards queued results only; active slots stay and finish through
            // ScanActive.
            if (emergencyStop) for (int index = Pending.Count - 1; index >= 0; index--) RemovePending(index, "emergency stop");
            room = currentRoom; authority = currentAuthority; generation = currentGeneration; initialized = true;
            if (carried && !RtiPausedTriggerQueue.Enabled) Clear("paused queuing disabled during carry-over");
            // Example: with SlotResumeDelay 5, a carried queue becoming playable at t=100 resumes
            // admission at t=105.
            if (carried && playable && (!wasPlayable || levelChanged)) resumeAt = Time.unscaledTime + RtiPausedTriggerQueue.SlotResumeDelay;
            wasPlayable = playable;
            // Runs even outside playable levels, so triggers from departed clients are dropped
            // between levels.
            for (int index = Pending.Count - 1; index >= 0; index--) if (!OriginPresent(Pending[index])) RemovePending(index, "originating game client left");
            if (!playable || menu || emergencyStop || !current) return;
            // Slot completion is checked at most every 0.1 s of unscaled time.
            if (Time.unscaledTime >= nextScan) { nextScan = Time.unscaledTime + .10f; ScanActive(); }
            // With the limit disabled capacity is always available; at capacity, exempt commands
            // can still pass through CanStartType.
            int occupied = LimitedCount; bool capacityAvailable = !Enabled || occupied < Limit;
            if (!capacityAvailable)
            {
                // The first full tick starts the clock; the first summary warning comes 300 s
                // later, then every 300 s.
                if (fullSince < 0) { fullSince = Time.unscaledTime; nextFullWarning = fullSince + 300f; }
                if (Time.unscaledTime >= nextFullWarning)
                {
                    nextFullWarning = Time.unscaledTime + 300f; System.Text.StringBuilder summary = new System.Text.StringBuilder("RTI event slots have been full for ");
                    summary.Append((Time.unscaledTime - fullSince).ToString("0")).Append(" seconds. Limit=").Append(Limit).Append("; waiting=").Append(Pending.Count);
                    foreach (Slot slot in Active.Values) summary.Append("\n  ").Append(Describe(slot.Result)).Append("; age=").Append((Time.unscaledTime - slot.Started).ToString("0")).Append("s; objects=").Append(slot.Objects.Count).Append("; pending routines=").Append(slot.Operations).Append("; waiting client actors=").Append(string.Join(",", slot.RemoteActors)).Append("; grace=").Append(slot.GraceAt >= 0);
                    Plugin.Log.LogWarning(summary.ToString());
                }
            }
            else { if (fullSince >= 0 && Time.unscaledTime - fullSince >= 300f) Plugin.Log.LogInfo("RTI event slot congestion cleared; occupied=" + occupied + "; waiting=" + Pending.Count); fullSince = -1; }
            if (Pending.Count == 0 || (carried && Time.unscaledTime < resumeAt)) return;
            if (Time.unscaledTime < nextAdmissionScan) return;
            int startIndex = -1;
            // Invalid entries are removed along the way, with index-- revisiting the shifted slot.
            // The scan stops at the first startable entry, so at most one event starts per tick.
            for (int index = 0; index < Pending.Count; index++)
            {
                TriggerResult candidate = Pending[index]; bool random = string.Equals(candidate.Effect, "eventrandom", System.StringComparison.OrdinalIgnoreCase);
                // Random effects skip the enabled check on their current selection because
                // TryPrepareNext may reselect them.
                if (!OriginPresent(candidate) || (candidate.EventSlotRequest != null && !RtiPausedTriggerQueue.SourceStillEnabled(candidate.EventSlotRequest)) || (!random && EventRegistry.GetEventByCommand(candidate.SelectedCommand)?.Enabled != true)) { RemovePending(index--, "source, target origin or selected event is no longer valid"); }
                else if (TryPrepareNext(candidate, capacityAvailable)) { startIndex = index; break; }
            }
            // Nothing startable: the next admission attempt waits 0.1 s.
            if (startIndex < 0) { nextAdmissionScan = Time.unscaledTime + .10f; return; }
            TriggerResult next = Pending[startIndex];
            // Carried results are rebound to the current level generation and authority. Later
            // carried results are spaced SlotResumeInterval apart.
            if (carried) { next.LevelGeneration = currentGeneration; next.AuthorityActorNumber = currentAuthority; resumeAt = Time.unscaledTime + RtiPausedTriggerQueue.SlotResumeInterval; }
            // Removed before Start, so a duplicate trigger id rejected by Start is not left in the
            // queue.
            RemovePending(startIndex, ""); if (Pending.Count == 0) carried = false;
            Start(next);
        }

        /// <summary>
        /// The slot is added before execution so effect code can call RegisterObject, HoldUntil and
        /// the Track methods during the synchronous run. executing lets the same result through
        /// Intercept.
        /// </summary>
        private static void Start(TriggerResult result)
        {
            if (Active.ContainsKey(result.TriggerId)) { Plugin.Log.LogWarning("RTI ignored duplicate active event slot: " + Describe(result)); return; }
            Slot started = new Slot { Result = result, Started = Time.unscaledTime, Starting = true };
            Active.Add(result.TriggerId, started);
            if (Extended) Plugin.Log.LogInfo("RTI event slot occupied: " + Describe(result) + "; occupied=" + LimitedCount + "/" + Limit);
            executing = result;
            try { EffectExecutor.ExecuteOnGameThread(result); }
            catch (System.Exception e) { Plugin.Log.LogError("RTI event slot execution failed: " + Describe(result) + "; " + e); }
            finally { executing = null; started.Starting = false; }
        }

        /// <summary>
        /// A watched object finishes when destroyed, deactivated after being active, or flagged
        /// dead. A remote actor finishes when it leaves the room or its avatar is missing or dead.
        /// A slot must stay complete across scans for one unscaled second; any incomplete scan
        /// resets the countdown.
        /// </summary>
        private static void ScanActive()
        {
            Finished.Clear();
            foreach (KeyValuePair<string, Slot> pair in Active)
            {
                Slot slot = pair.Value; FinishedObjects.Clear();
                foreach (KeyValuePair<int, WatchedObject> item in slot.Objects)
                {
                    // Unity's overloaded null check also treats destroyed objects as null.
                    WatchedObject watched = item.Value; bool finished = watched.Object == null;
                    if (watched.Object != null)
                    {
                        bool active = watched.Object.activeInHierarchy; if (active) watched.WasActive = true;
                        finished = watched.WasActive && !active;
                        // The boxed field value must be a bool that is true; any other value
                        // leaves the object unfinished.
                        if (!finished && watched.PhysicsObject != null && DeadField != null) finished = DeadField.GetValue(watched.PhysicsObject) is bool dead && dead;
                    }
                    if (finished) FinishedObjects.Add(item.Key);
                }
                foreach (int key in FinishedObjects) slot.Objects.Remove(key);
                FinishedActors.Clear(); foreach (int actor in slot.RemoteActors) { bool gone = PhotonNetwork.CurrentRoom == null || !PhotonNetwork.CurrentRoom.Players.ContainsKey(actor); if (!gone && slot.RemoteAvatars.TryGetValue(actor, out PlayerAvatar avatar)) gone = avatar == null || RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(avatar); if (gone) FinishedActors.Add(actor); }
                foreach (int actor in FinishedActors) slot.RemoteActors.Remove(actor);
                bool complete = !slot.Starting && slot.Operations == 0 && slot.Objects.Count == 0 && slot.RemoteActors.Count == 0 && Time.time >= slot.Until;
                // Example: first found complete at t=10.0 sets GraceAt 11.0; with 0.1 s scans it
                // is released at the first scan at or after 11.0.
                if (!complete) slot.GraceAt = -1; else if (slot.GraceAt < 0) slot.GraceAt = Time.unscaledTime + 1f; else if (Time.unscaledTime >= slot.GraceAt) Finished.Add(pair.Key);
            }
            foreach (string key in Finished) { Slot slot = Active[key]; Active.Remove(key); LogRelease(slot, "active work finished and one-second grace elapsed"); }
        }

        private static void LogRelease(Slot slot, string reason)
        {
            if (Extended) Plugin.Log.LogInfo("RTI event slot released: " + Describe(slot.Result) + "; age=" + (Time.unscaledTime - slot.Started).ToString("0.0") + "s; reason=" + reason);
        }

        /// <summary>
        /// Ignored off the main thread, for null objects, or when the trigger has no active slot.
        /// Objects are keyed by instance id, so registering twice does nothing. The physics
        /// component is searched on the object, then its children including inactive ones.
        /// </summary>
        internal static void RegisterObject(GameObject value, string triggerId)
        {
            if (!MainThreadDispatcher.IsMainThread || value == null || !Active.TryGetValue(triggerId, out Slot slot) || slot == null) return;
            int id = value.GetInstanceID(); if (slot.Objects.ContainsKey(id)) return;
            PhysGrabObject physicsObject = value.GetComponent<PhysGrabObject>(); if (physicsObject == null) physicsObject = value.GetComponentInChildren<PhysGrabObject>(true);
            slot.Objects.Add(id, new WatchedObject { Object = value, PhysicsObject = physicsObject, WasActive = value.activeInHierarchy }); slot.GraceAt = -1;
        }
        internal static void RegisterExplosion(ParticleScriptExplosion source, ParticlePrefabExplosion explosion)
        {
            if (source == null || explosion == null || !MainThreadDispatcher.IsMainThread) return;
            // Attributes the explosion to the trigger recorded for its source object, if one is
            // recorded.
            if (TriggerAttributionManager.TryGetAttribution(source.gameObject, out TriggerAttributionRecord attribution)) RegisterObject(explosion.gameObject, attribution.TriggerId);
        }
        /// <summary>
        /// Only extends the hold, never shortens it. ScanActive compares it with Time.time.
        /// </summary>
        internal static void HoldUntil(string triggerId, float until)
        {
            if (Active.TryGetValue(triggerId, out Slot slot) && slot != null) slot.Until = Mathf.Max(slot.Until, until);
        }

        /// <summary>
        /// Unknown trigger ids get the routine back unwrapped. Otherwise the wrapper stops early
        /// when the level generation changes, authority moves, or the kill switch engages.
        /// </summary>
        internal static IEnumerator TrackOperation(TriggerResult result, IEnumerator routine)
        {
            if (!Active.TryGetValue(result.TriggerId, out Slot slot) || slot == null) return routine;
            slot.Operations++; slot.GraceAt = -1;
            // The lambdas capture the slot object, so the decrement reaches it even if it was
            // removed from Active meanwhile.
            return Run(routine, () => slot.Operations--, Describe(result), () => RtiPlayerEffectLifecycle.IsLevelGenerationCurrent(slot.Result.LevelGeneration) && RtiNetworkManager.HasExecutionAuthority(slot.Result.AuthorityActorNumber) && !TriggerSafetyManager.IsGlobalTriggerKillSwitchActive());
        }
        /// <summary>
        /// On the machine holding the slot, the routine is simply counted. Elsewhere, the current
        /// IncomingToken is captured: an empty token returns the routine untracked, and a token
        /// already running returns an empty routine so the effect does not run twice.
        /// </summary>
        internal static IEnumerator TrackLocal(string triggerId, IEnumerator routine)
        {
            if (Active.TryGetValue(triggerId, out Slot slot) && slot != null) { slot.Operations++; return Run(routine, () => slot.Operations--, triggerId); }
            string token = IncomingToken; int host = RtiNetworkManager.GetAuthorityActorNumber(); int level = RtiPlayerEffectLifecycle.CaptureLevelGeneration();
            if (string.IsNullOrEmpty(token)) return routine; if (!LocalSessions.Add(token)) return EmptyRoutine();
            // On finish, completion is sent only if the host and level generation are still those
            // captured at start.
            return Run(routine, () => { LocalSessions.Remove(token); if (host == RtiNetworkManager.GetAuthorityActorNumber() && RtiPlayerEffectLifecycle.IsLevelGenerationCurrent(level)) RtiNetworkManager.SendEventSlotCompletion(triggerId, token); }, triggerId, () => host == RtiNetworkManager.GetAuthorityActorNumber() && RtiPlayerEffectLifecycle.IsLevelGenerationCurrent(level));
        }

        private static IEnumerator EmptyRoutine()
        {
            yield break;
        }

        /// <summary>
        /// Reports completion for a token with no local session running, so the host's
        /// CompletePlayer stops waiting for this client.
        /// </summary>
        internal static void CompleteSkippedLocal(string triggerId, string token)
        {
            if (!string.IsNullOrEmpty(token) && !LocalSessions.Contains(token)) RtiNetworkManager.SendEventSlotCompletion(triggerId, token);
        }

        /// <summary>
        /// Runs nested IEnumerators on its own stack, so every step of every level gets the
        /// validity check and exception catch. CustomYieldInstruction also implements IEnumerator
        /// but is yielded to Unity instead.
        /// </summary>
        private static IEnumerator Run(IEnumerator routine, System.Action finished, string description, System.Func<bool> valid = null)
        {
            Stack<IEnumerator> stack = new Stack<IEnumerator>(); stack.Push(routine);
            try
            {
                while (stack.Count > 0)
                {
                    if (valid != null && !valid()) break;
                    IEnumerator current = stack.Peek(); object yielded = null; bool moved;
                    // C# forbids yield return inside a try with a catch, so the step is isolated
                    // here and the yield happens outside it.
                    try { moved = current.MoveNext(); if (moved) yielded = current.Current; }
                    catch (System.Exception e) { Plugin.Log.LogError("RTI tracked event routine failed: " + description + "; " + e); break; }
                    // A finished inner enumerator is disposed, and its parent resumes on the next
                    // loop pass.
                    if (!moved) { stack.Pop(); (current as System.IDisposable)?.Dispose(); continue; }
                    if (yielded is IEnumerator nested && !(yielded is CustomYieldInstruction)) { stack.Push(nested); continue; }
                    yield return yielded;
                }
            }
            finally
            {
                // Disposes what remains, innermost first, each guarded alone. finished() runs even
                // when disposal throws or the wrapper is disposed early.
                try { while (stack.Count > 0) { try { (stack.Pop() as System.IDisposable)?.Dispose(); } catch (System.Exception cleanupError) { Plugin.Log.LogWarning("RTI event routine cleanup failed: " + description + "; " + cleanupError.Message); } } }
                finally { finished(); }
            }
        }

        /// <summary>
        /// Empty for non-session effect keys or when no slot is active.
        /// </summary>
        internal static string TokenFor(string triggerId, string effectKey)
        {
            return IsPlayerSession(effectKey) && Active.TryGetValue(triggerId, out Slot slot) && slot != null ? slot.Token : "";
        }

        /// <summary>
        /// Non-local targets with positive actor numbers become remote actors the slot waits on.
        /// Their avatars are kept so ScanActive can drop dead ones. Returns the token to send to
        /// them.
        /// </summary>
        internal static string ExpectPlayers(TriggerResult result, string effectKey, List<RtiTargetPlayerInfo> targets)
        {
            if (!IsPlayerSession(effectKey) || !Active.TryGetValue(result.TriggerId, out Slot slot) || slot == null) return "";
            foreach (RtiTargetPlayerInfo target in targets)
                if (target != null && !target.IsLocal && target.ActorNumber > 0) { slot.RemoteActors.Add(target.ActorNumber); slot.RemoteAvatars[target.ActorNumber] = target.Avatar; }
            return slot.Token;
        }

        /// <summary>
        /// Ignored when the slot is gone or the token differs. Repeated completions from one actor
        /// find nothing to remove.
        /// </summary>
        internal static void CompletePlayer(string triggerId, string token, int sender)
        {
            if (!(Active.TryGetValue(triggerId, out Slot slot) && slot != null) || slot.Token != token) return;
            if (slot.RemoteActors.Remove(sender) && Extended) Plugin.Log.LogInfo("RTI event client completed: " + Describe(slot.Result) + "; actor=" + sender);
        }
    }
    internal static class RtiQueuedTriggerNotices
    {
        /// <summary>
        /// Deduplication keys for the current epoch; Order tracks insertion so the oldest keys can
        /// be evicted past 2048.
        /// </summary>
        private static readonly HashSet<string> Shown = new HashSet<string>(System.StringComparer.Ordinal);
        private static readonly Queue<string> Order = new Queue<string>();
        /// <summary>
        /// -1 forces a reset on the first notice shown.
        /// </summary>
        private static int shownEpoch = -1;

        /// <summary>
        /// True in shop or lobby, or in a level still generating. False in arena, lobby menu and
        /// menus, and whenever a check throws.
        /// </summary>
        internal static bool IsPopupState()
        {
            try
            {
                if (SemiFunc.RunIsArena() || SemiFunc.RunIsLobbyMenu() || SemiFunc.MenuLevel()) return false;
                if (SemiFunc.RunIsShop() || SemiFunc.RunIsLobby()) return true;
                LevelGenerator generator = LevelGenerator.Instance;
                return SemiFunc.RunIsLevel() && (generator == null || !generator.Generated);
            }
            catch { return false; }
        }

        /// <summary>
        /// Web triggers use a generic phrase; others are chosen by TriggerKind, and unknown kinds
        /// return empty, which makes Schedule show nothing. Example: cheer by A for 100 bits gives
        /// "A cheered 100 bits! Trigger queued for the next level."
        /// </summary>
        internal static string BuildMessage(TriggerRequest request)
        {
            // The queued name falls back to Effect when no display name is set.
            string user = Text(request.User), queued = Text(string.IsNullOrWhiteSpace(request.QueueDisplayName) ? request.Effect : request.QueueDisplayName);
            string tail;
            if (string.Equals(request.Source, "web", System.StringComparison.OrdinalIgnoreCase)) tail = user + " triggered " + queued;
            else switch ((request.TriggerKind ?? "").ToLowerInvariant())
            {
                case "sub": tail = user + " subscribed at Tier " + request.SubTier; break;
                case "giftsub": tail = user + " gifted " + request.GiftCount + " Tier " + request.SubTier + " subs"; break;
                case "cheer": tail = user + " cheered " + request.BitsAmount + " bits"; break;
                case "raid": tail = user + " raided with " + request.RaidViewers + " viewers"; break;
                case "firsttimechatter": tail = user + " chatted for the first time"; break;
                case "channelpointredeem": case "custompowerupredeem": case "ttschannelpoint": case "ttscustompowerup": tail = user + " redeemed " + queued; break;
                case "chatcommand": case "ttscommand": tail = user + " used " + queued; break;
                default: return "";
            }
            return tail + "! Trigger queued for the next level.";
        }

        private static string Text(string value)
        {
            // Angle brackets become look-alike characters, and line breaks and tabs become spaces,
            // so the text stays on one line without < or >.
            return (value ?? "").Replace("<", "‹").Replace(">", "›").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
        }

        /// <summary>
        /// The message is built now but shown later on the main thread. That happens only if the
        /// paused queue still allows confirmation for this epoch and origin, and the game is in a
        /// popup state.
        /// </summary>
        internal static void Schedule(TriggerRequest request, int epoch)
        {
            string message = BuildMessage(request); if (string.IsNullOrWhiteSpace(message)) return;
            string activity = string.IsNullOrWhiteSpace(request.QueueActivityId) ? request.TriggerId : request.QueueActivityId;
            // Origin plus activity means one notice per activity per origin per epoch.
            string key = request.OriginActorNumber + ":" + activity;
            MainThreadDispatcher.EnqueueCritical(() =>
            {
                if (!RtiPausedTriggerQueue.CanShowConfirmation(epoch, request.OriginActorNumber) || !IsPopupState()) return;
                if (shownEpoch != epoch) { shownEpoch = epoch; Shown.Clear(); Order.Clear(); }
                // Past 2048 keys the oldest are forgotten, so a very old activity could be shown
                // again.
                if (!Shown.Add(key)) return; Order.Enqueue(key); while (Order.Count > 2048) Shown.Remove(Order.Dequeue());
                RepoMessageManager.ShowMessage(message, RepoMessageManager.GetMessageDuration(RepoMessageManager.GetRaidMessageExtension(request.TriggerKind, null)), false);
                RtiNetworkManager.BroadcastQueuedTriggerNotice(request, activity, message);
            });
        }
    }
}
