/*
 * Runs a timed event in which the host places spherical zones near chosen players and every client
 * animates and enforces each zone locally. On the host, TryExecute checks its inputs and starts a
 * coroutine that places zones at intervals. That coroutine keeps its own list of live zones, used
 * for the overlap check and the zone cap. It encodes each new zone as a semicolon-separated
 * key=value string and both applies it locally and broadcasts it. On each client,
 * ApplyLocalZoneFromEffectData parses that string and, every frame, drives the sphere visual,
 * local presence, voice slowdown and physics damping until the zone's grow, linger and shrink time
 * runs out. All running zones share the static voice-zone dictionary, its refresh timestamp and
 * the reusable raycast, overlap and id buffers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.AI;

namespace RepoTwitchIntegration
{
    internal static class RtiTimezonesManager
    {
        /// <summary>
        /// EffectKey and EffectName go unchanged into both the local apply and the network
        /// broadcast, so the same effect is recognised on every machine.
        /// </summary>
        private const string EffectKey = "eventchronoshifters";
        private const string EffectName = "Chronoshifters";
        /// <summary>
        /// The keys below form the wire format for one zone. BuildZoneEffectData writes them and
        /// TryParseZoneEffectData reads them back with case-insensitive matching, so both sides
        /// must use the same key set.
        /// </summary>
        private const string DataMarkerKey = "timezones";
        private const string ZoneIdKey = "zone";
        private const string PositionXKey = "x";
        private const string PositionYKey = "y";
        private const string PositionZKey = "z";
        private const string RadiusKey = "r";
        private const string GrowKey = "grow";
        private const string LingerKey = "linger";
        private const string ShrinkKey = "shrink";
        private const string OpacityKey = "opacity";
        private const string OutlineOpacityKey = "outline";
        private const string OutlineWidthKey = "outlinewidth";
        private const string ContactOutlineKey = "contact";
        private const string SwirlLinesKey = "swirl";
        private const string FloatingMotesKey = "motes";
        private const string PulseStrengthKey = "pulse";
        private const string PulseCountKey = "pulsecount";
        private const string AffectObjectsKey = "objects";
        private const string ObjectVelocityMultiplierKey = "objmul";

        private const float GroundRaycastStartHeight = 18f;
        /// <summary>
        /// Length of the fallback ground ray, measured downward from its start point above the
        /// desired spot.
        /// </summary>
        private const float GroundRaycastDistance = 80f;
        /// <summary>
        /// Ground hits whose surface normal has a y component below this value are treated as walls
        /// or steep slopes and skipped.
        /// </summary>
        private const float MinimumGroundNormalY = 0.35f;
        /// <summary>
        /// Serves as two different clocks: the host loop waits this long between passes, and each
        /// client zone throttles its physics damping to this interval.
        /// </summary>
        private const float PhysicsObjectSlowdownIntervalSeconds = 0.10f;

        /// <summary>
        /// Reusable hit buffer for RaycastNonAlloc. A ray returns at most 24 hits, and the contents
        /// are only meaningful until the next ground query overwrites them.
        /// </summary>
        private static readonly RaycastHit[] GroundHits = new RaycastHit[24];
        /// <summary>
        /// Reusable collider buffer for the object overlap query. Colliders beyond the 96th in one
        /// query are not returned that tick.
        /// </summary>
        private static readonly Collider[] ObjectOverlapHits = new Collider[96];
        /// <summary>
        /// Shared set that ApplyPhysicsObjectSlowdown clears at the start of each call. An object
        /// found by both of its queries is therefore damped only once per call.
        /// </summary>
        private static readonly HashSet<int> PhysicsObjectProcessedIds = new HashSet<int>();

        /// <summary>
        /// The fallback ground raycast only sees colliders on the "Default" layer.
        /// </summary>
        private static readonly int DefaultLayerMask = LayerMask.GetMask("Default");

        /// <summary>
        /// Union of all zones currently running on this client, keyed by zone id without regard to
        /// case. Each zone coroutine rewrites its own entry with its current radius and removes it
        /// in its finally block. The voice slowdown tests players against every entry.
        /// </summary>
        private static readonly Dictionary<string, ActiveVoiceZone> ActiveVoiceZones = new Dictionary<string, ActiveVoiceZone>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One refresh deadline shared by all zones, so the voice slowdown pass runs at most every
        /// 0.05 s no matter how many zones update in a frame.
        /// </summary>
        private static float nextVoicePitchRefreshTime;

        /// <summary>
        /// Exact asset name that CreateTimezonesIntersectionMaterial looks up in the bundle.
        /// </summary>
        private const string TimezonesIntersectionMaterialAssetName = "RTI_TimezonesIntersection";

        /// <summary>
        /// Creates each zone material once and destroys it straight away. Only the side effects of
        /// creation remain: the shader lookups, the bundle load and the camera depth flag. The
        /// custom visual then prewarms its own resources.
        /// </summary>
        internal static void PrewarmResources()
        {
            EnsureTimezonesCameraDepthTexture();

            Material intersectionMaterial = CreateTimezonesIntersectionMaterial(
                RtiTimezonesEventOptions.ZoneVisualOpacity,
                RtiTimezonesEventOptions.ZoneOutlineOpacity);
            Material purpleMaterial = CreatePurpleZoneMaterial(RtiTimezonesEventOptions.ZoneVisualOpacity);
            Material outlineMaterial = CreatePurpleOutlineMaterial(RtiTimezonesEventOptions.ZoneOutlineOpacity);

            if (intersectionMaterial != null)
            {
                UnityEngine.Object.Destroy(intersectionMaterial);
            }

            if (purpleMaterial != null)
            {
                UnityEngine.Object.Destroy(purpleMaterial);
            }

            if (outlineMaterial != null)
            {
                UnityEngine.Object.Destroy(outlineMaterial);
            }

            RtiTimezonesCustomZoneVisual.PrewarmResources();
        }

        /// <summary>
        /// Host-only record of a placed zone. It feeds the overlap test and the MaximumActiveZones
        /// cap, and PruneExpiredZones drops it once Time.time reaches ExpireAtTime.
        /// </summary>
        private sealed class ActiveAuthoritativeZone
        {
            public Vector3 Position { get; set; }
            public float Radius { get; set; }
            public float ExpireAtTime { get; set; }
        }

        /// <summary>
        /// Position and current, animated radius of one running client zone, as stored in
        /// ActiveVoiceZones for the voice-pitch test.
        /// </summary>
        private sealed class ActiveVoiceZone
        {
            public Vector3 Position { get; set; }
            public float Radius { get; set; }
        }

        /// <summary>
        /// Everything a client needs to run one zone. The host fills it from the event options, and
        /// it is rebuilt on each client from the effect string.
        /// </summary>
        private sealed class TimezoneZoneData
        {
            public string ZoneId { get; set; } = "";
            public Vector3 Position { get; set; }
            public float Radius { get; set; }
            public float GrowSeconds { get; set; }
            public float LingerSeconds { get; set; }
            public float ShrinkSeconds { get; set; }
            public float Opacity { get; set; }
            public float OutlineOpacity { get; set; }
            public float OutlineWidth { get; set; }
            public bool ContactOutlineEnabled { get; set; }
            public bool SwirlLinesEnabled { get; set; }
            public bool FloatingMotesEnabled { get; set; }
            public float PulseStrength { get; set; }
            public int PulseCount { get; set; }
            public bool AffectObjects { get; set; }
            public float ObjectVelocityMultiplier { get; set; }

            /// <summary>
            /// Uses the same floors as GetCurrentZoneRadius, so the radius reaches zero exactly
            /// when the lifetime ends. Example: grow 1, linger 4, shrink 2 gives 7 s; grow 0,
            /// linger -1, shrink 0 gives 0.05 + 0 + 0.05 = 0.1 s.
            /// </summary>
            public float TotalSeconds => Mathf.Max(0.05f, GrowSeconds) + Mathf.Max(0f, LingerSeconds) + Mathf.Max(0.05f, ShrinkSeconds);
        }

        /// <summary>
        /// Validates the request, resolves the origin players and schedules the host session, then
        /// returns at once. A true result only means the session was started; zone placement
        /// happens later, inside the coroutine, and can still skip every interval.
        /// </summary>
        public static bool TryExecute(EventDefinition eventDefinition, TriggerResult result, out string message)
        {
            message = "";

            if (eventDefinition == null)
            {
                message = "Chronoshifters event definition was null.";
                return false;
            }

            if (result == null)
            {
                message = "Chronoshifters trigger result was null.";
                return false;
            }

            // Only the host or a single-player game places zones. Clients receive them through the
            // effect sync.
            if (!IsHostOrSingleplayer())
            {
                message = "Chronoshifters can only be executed by the host/master client.";
                return false;
            }

            // Resolves targets by the event's multiplayer rules. targetReason is kept for the
            // failure message and the logs.
            List<RtiTargetPlayerInfo> originTargets = RtiTargetPlayerResolver.ResolveTargets(
                RtiTargetCategory.Event,
                eventDefinition.MultiplayerHandling,
                result.OriginActorNumber,
                eventDefinition.ProtectedAllPlayersHandling,
                out string targetReason);

            // Drops null, dead, inactive and avatarless players, and players with no positive
            // actor number. It also removes repeats of the same actor.
            originTargets = FilterUsablePlayers(originTargets);

            if (originTargets.Count == 0)
            {
                message = "Chronoshifters could not start because no valid target players were found.\n  Target reason: " + targetReason;
                return false;
            }

            // The session length is floored at 1 s. Zones placed near the end keep running for
            // their own lifetime after the session stops.
            float sessionDuration = Math.Max(1f, eventDefinition.Duration);
            RtiTimezonesEventOptions.GetSpawnRadiusRange(
                out float spawnRadiusMinimum,
                out float spawnRadiusMaximum);

            // Placement runs on the dispatcher as a coroutine, so no zone exists yet when this
            // method returns.
            MainThreadDispatcher.StartRoutine(RunAuthoritativeSession(
                eventDefinition,
                result,
                originTargets,
                sessionDuration,
                spawnRadiusMinimum,
                spawnRadiusMaximum,
                targetReason));

            message =
                "Chronoshifters started.\n" +
                "  Duration: " + sessionDuration.ToString("0.###") + "\n" +
                "  Spawn radius minimum: " + spawnRadiusMinimum.ToString("0.###") + "\n" +
                "  Spawn radius maximum: " + spawnRadiusMaximum.ToString("0.###") + "\n" +
                "  Zone radius range: " + RtiTimezonesEventOptions.ZoneMinimumRadius.ToString("0.###") + "-" + RtiTimezonesEventOptions.ZoneMaximumRadius.ToString("0.###") + "\n" +
                "  Spawn interval: " + RtiTimezonesEventOptions.ZoneSpawnInterval.ToString("0.###") + "\n" +
                "  Zone lifecycle: grow " + RtiTimezonesEventOptions.ZoneGrowSeconds.ToString("0.###") + "s, linger " + RtiTimezonesEventOptions.ZoneLingerSeconds.ToString("0.###") + "s, shrink " + RtiTimezonesEventOptions.ZoneShrinkSeconds.ToString("0.###") + "s\n" +
                "  Affect physics objects: " + RtiTimezonesEventOptions.AffectPhysicsObjects.ToString() + "\n" +
                "  Target count: " + originTargets.Count.ToString() + "\n" +
                "  Targets: " + FormatTargets(originTargets) + "\n" +
                "  Target reason: " + targetReason;

            return true;
        }

        /// <summary>
        /// Wraps the session in TrackOperation keyed by the trigger result, so the concurrent-event
        /// slot system can track the running session.
        /// </summary>
        private static IEnumerator RunAuthoritativeSession(
            EventDefinition eventDefinition,
            TriggerResult result,
            List<RtiTargetPlayerInfo> originTargets,
            float sessionDuration,
            float spawnRadiusMinimum,
            float spawnRadiusMaximum,
            string targetReason)
        {
            return RtiConcurrentEventSlots.TrackOperation(
                result,
                RunAuthoritativeSessionCore(
                    eventDefinition,
                    result,
                    originTargets,
                    sessionDuration,
                    spawnRadiusMinimum,
                    spawnRadiusMaximum,
                    targetReason));
        }

        /// <summary>
        /// Host loop: every pass it prunes expired zones, and at each spawn interval it tries to
        /// place one zone per origin actor. Each accepted zone is recorded locally, applied on this
        /// machine if targeted, and broadcast. The loop ends when the session time is up or the
        /// level changes.
        /// </summary>
        private static IEnumerator RunAuthoritativeSessionCore(
            EventDefinition eventDefinition,
            TriggerResult result,
            List<RtiTargetPlayerInfo> originTargets,
            float sessionDuration,
            float spawnRadiusMinimum,
            float spawnRadiusMaximum,
            string targetReason)
        {
            RtiCrashBreadcrumbs.MarkResult(
                "CHRONOSHIFTERS_SESSION_START",
                result,
                "duration=" + sessionDuration.ToString() +
                "; spawnRadiusMinimum=" + spawnRadiusMinimum.ToString() +
                "; spawnRadiusMaximum=" + spawnRadiusMaximum.ToString() +
                "; originTargets=" + FormatTargets(originTargets) +
                "; targetReason=" + targetReason,
                force: true);

            // Floors the duration at 1 s again, because this coroutine can be given a duration
            // directly.
            float sessionEndTime = Time.time + Math.Max(1f, sessionDuration);
            // Set to the current time so the first placement interval fires on the first pass of
            // the loop.
            float nextPlacementTime = Time.time;
            // When the level changes, IsLevelGenerationCurrent fails and the session stops placing
            // zones.
            int levelGeneration = RtiPlayerEffectLifecycle.CaptureLevelGeneration();
            int zoneSequence = 0;
            int acceptedZoneCount = 0;
            int skippedZoneCount = 0;
            // Only actor numbers are kept. Each interval looks the player up again in fresh player
            // info, so a player who has died or left is skipped for that interval but can receive
            // zones again later.
            List<int> originActorNumbers = BuildActorNumberList(originTargets);

            // Host-side view of live zones. It is only used for the cap and for overlap checks
            // between zones from this session.
            List<ActiveAuthoritativeZone> activeZones = new List<ActiveAuthoritativeZone>();

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Chronoshifters authoritative session started.\n" +
                    "  Trigger ID: " + result.TriggerId + "\n" +
                    "  User: " + result.User + "\n" +
                    "  Duration: " + sessionDuration.ToString("0.###") + "\n" +
                    "  Spawn radius minimum: " + spawnRadiusMinimum.ToString("0.###") + "\n" +
                    "  Spawn radius maximum: " + spawnRadiusMaximum.ToString("0.###") + "\n" +
                    "  Origin actors: " + FormatActorNumbers(originActorNumbers) + "\n" +
                    "  Target reason: " + targetReason);
            }

            while (RtiPlayerEffectLifecycle.IsLevelGenerationCurrent(levelGeneration) && Time.time < sessionEndTime)
            {
                // Pruning happens before the cap check, so a zone that has just expired frees its
                // slot in the same pass.
                PruneExpiredZones(activeZones);

                if (Time.time >= nextPlacementTime)
                {
                    RtiCrashBreadcrumbs.MarkResult(
                        "CHRONOSHIFTERS_INTERVAL_START",
                        result,
                        "activeZones=" + activeZones.Count +
                        "; acceptedZones=" + acceptedZoneCount +
                        "; skippedZones=" + skippedZoneCount +
                        "; originActors=" + FormatActorNumbers(originActorNumbers),
                        force: true);

                    // The next interval is counted from this pass. Passes are 0.1 s apart, so an
                    // interval of 3 s fires roughly every 3.0 to 3.1 s.
                    nextPlacementTime = Time.time + RtiTimezonesEventOptions.ZoneSpawnInterval;

                    // When the cap is full, the whole interval counts as one skip. The loop then
                    // yields a single frame instead of the usual 0.1 s wait, and nextPlacementTime
                    // already pushes the next attempt a full interval away.
                    if (activeZones.Count >= RtiTimezonesEventOptions.MaximumActiveZones)
                    {
                        skippedZoneCount++;

                        if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                        {
                            Plugin.Log.LogInfo(
                                "Chronoshifters placement interval skipped because the active zone limit was reached.\n" +
                                "  Trigger ID: " + result.TriggerId + "\n" +
                                "  Active zones: " + activeZones.Count + "\n" +
                                "  Limit: " + RtiTimezonesEventOptions.MaximumActiveZones);
                        }

                        yield return null;
                        continue;
                    }
                    else
                    {
                        // Recipients come from all current players, not just the origin targets,
                        // so every usable player receives every zone.
                        List<RtiTargetPlayerInfo> currentTargets = RtiTargetPlayerResolver.GetAllPlayers();
                        List<RtiTargetPlayerInfo> syncRecipients = GetSyncRecipients(currentTargets);

                        // Places at most one zone per origin actor in each interval. With two
                        // origin actors and room for only one more zone, the first is placed and
                        // the second counts as one skip.
                        foreach (int actorNumber in originActorNumbers)
                        {
                            // Checked again on each iteration because every accepted zone in this
                            // same interval adds to activeZones. The break counts a single skip
                            // for all remaining actors.
                            if (activeZones.Count >= RtiTimezonesEventOptions.MaximumActiveZones)
                            {
                                skippedZoneCount++;
                                break;
                            }

                            RtiTargetPlayerInfo targetPlayer = FindPlayerByActor(currentTargets, actorNumber);

                            // The player is re-validated here because they may have died or lost
                            // their avatar since the session started.
                            if (!IsUsablePlayer(targetPlayer))
                            {
                                skippedZoneCount++;
                                continue;
                            }

                            RtiCrashBreadcrumbs.MarkResult(
                                "CHRONOSHIFTERS_ZONE_PLACEMENT_START",
                                result,
                                "nextZoneSequence=" + (zoneSequence + 1) +
                                "; targetActor=" + actorNumber +
                                "; targetName=" + targetPlayer.PlayerName +
                                "; activeZones=" + activeZones.Count,
                                force: true);

                            // The sequence is passed as a preview and only committed after
                            // success, so zone ids carry no gaps when placements fail.
                            if (!TryCreateZoneData(
                                targetPlayer,
                                spawnRadiusMinimum,
                                spawnRadiusMaximum,
                                activeZones,
                                result.TriggerId,
                                zoneSequence + 1,
                                out TimezoneZoneData zoneData,
                                out string placementReport))
                            {
                                skippedZoneCount++;
                                RtiCrashBreadcrumbs.MarkResult(
                                    "CHRONOSHIFTERS_ZONE_PLACEMENT_RETURNED",
                                    result,
                                    "success=false" +
                                    "; nextZoneSequence=" + (zoneSequence + 1) +
                                    "; targetActor=" + actorNumber +
                                    "; targetName=" + targetPlayer.PlayerName +
                                    "; activeZones=" + activeZones.Count +
                                    "; placementReport=" + placementReport,
                                    force: true);

                                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                                {
                                    Plugin.Log.LogInfo(
                                        "Chronoshifter placement skipped.\n" +
                                        "  Trigger ID: " + result.TriggerId + "\n" +
                                        "  Target actor: " + actorNumber + "\n" +
                                        "  Target: " + targetPlayer.PlayerName + "\n" +
                                        "  Reason: " + placementReport);
                                }

                                continue;
                            }

                            // The sequence numbers the zone ids. The accepted count only feeds
                            // breadcrumbs and logs.
                            zoneSequence++;
                            acceptedZoneCount++;

                            RtiCrashBreadcrumbs.MarkResult(
                                "CHRONOSHIFTERS_ZONE_PLACEMENT_RETURNED",
                                result,
                                "success=true" +
                                "; zoneSequence=" + zoneSequence +
                                "; zoneId=" + zoneData.ZoneId +
                                "; targetActor=" + actorNumber +
                                "; targetName=" + targetPlayer.PlayerName +
                                "; position=" + zoneData.Position.ToString() +
                                "; radius=" + zoneData.Radius.ToString() +
                                "; lifecycleSeconds=" + zoneData.TotalSeconds.ToString() +
                                "; placementReport=" + placementReport,
                                force: true);

                            // The zone is recorded before the broadcast, so the next actor in this
                            // same interval cannot receive an overlapping zone.
                            activeZones.Add(new ActiveAuthoritativeZone
                            {
                                Position = zoneData.Position,
                                Radius = zoneData.Radius,
                                ExpireAtTime = Time.time + zoneData.TotalSeconds
                            });

                            // Keeps the concurrent-event slot held until this zone has fully
                            // shrunk, which can be later than the session end.
                            RtiConcurrentEventSlots.HoldUntil(result.TriggerId, Time.time + zoneData.TotalSeconds);

                            // The same encoded string goes to the local apply and to the network
                            // broadcast, so host and clients parse identical data.
                            string effectData = BuildZoneEffectData(zoneData);

                            RtiCrashBreadcrumbs.MarkResult(
                                "CHRONOSHIFTERS_LOCAL_APPLY_START",
                                result,
                                "zoneId=" + zoneData.ZoneId + "; recipients=" + FormatTargets(syncRecipients),
                                force: true);

                            // Runs the effect on this machine if the host's player is among the
                            // recipients. Duration and strength go to the effect manager, while
                            // the zone's own timing comes from effectData.
                            bool appliedLocally = RtiPlayerEffectManager.ApplyLocalIfTargeted(
                                EffectKey,
                                EffectName,
                                zoneData.TotalSeconds,
                                1f,
                                syncRecipients,
                                result.User,
                                result.TriggerId,
                                out string localApplyReason,
                                effectData);

                            RtiCrashBreadcrumbs.MarkResult(
                                "CHRONOSHIFTERS_LOCAL_APPLY_RETURNED",
                                result,
                                "zoneId=" + zoneData.ZoneId + "; appliedLocally=" + appliedLocally + "; reason=" + localApplyReason,
                                force: true);

                            // Sends the same zone to the recipients over the network. The returned
                            // flag only feeds breadcrumbs and logs; the zone stays in activeZones
                            // whether or not the send succeeded.
                            bool syncSent = RtiNetworkManager.BroadcastPlayerEffectSync(
                                result,
                                EffectKey,
                                EffectName,
                                zoneData.TotalSeconds,
                                1f,
                                syncRecipients,
                                effectData);

                            RtiCrashBreadcrumbs.MarkResult(
                                "CHRONOSHIFTERS_ZONE_COMPLETED",
                                result,
                                "zoneId=" + zoneData.ZoneId +
                                "; syncSent=" + syncSent +
                                "; activeZonesAfter=" + activeZones.Count +
                                "; acceptedZones=" + acceptedZoneCount +
                                "; skippedZones=" + skippedZoneCount,
                                force: true);

                            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                            {
                                Plugin.Log.LogInfo(
                                    "Chronoshifter zone accepted.\n" +
                                    "  Trigger ID: " + result.TriggerId + "\n" +
                                    "  Zone ID: " + zoneData.ZoneId + "\n" +
                                    "  Target: " + targetPlayer.PlayerName + " (actor " + targetPlayer.ActorNumber + ")\n" +
                                    "  Position: " + zoneData.Position.ToString() + "\n" +
                                    "  Radius: " + zoneData.Radius.ToString("0.###") + "\n" +
                                    "  Local applied: " + appliedLocally + "\n" +
                                    "  Local apply reason: " + localApplyReason + "\n" +
                                    "  Network sync sent: " + syncSent + "\n" +
                                    "  Recipients: " + FormatTargets(syncRecipients) + "\n" +
                                    "  Placement: " + placementReport);
                            }
                        }
                    }
                }

                // Fixed pass rate of the host loop; it bounds how precisely intervals and expiry
                // are observed.
                yield return new WaitForSeconds(PhysicsObjectSlowdownIntervalSeconds);
            }

            // Marks the session as finished for breadcrumbs, even though zones placed late may
            // still be running on clients.
            RtiCrashBreadcrumbs.CompleteResult(
                "CHRONOSHIFTERS_SESSION_END",
                result,
                "acceptedZones=" + acceptedZoneCount + "; skippedZones=" + skippedZoneCount + "; finalActiveZones=" + activeZones.Count);

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Chronoshifters authoritative session ended.\n" +
                    "  Trigger ID: " + result.TriggerId + "\n" +
                    "  Accepted zones: " + acceptedZoneCount + "\n" +
                    "  Skipped placements: " + skippedZoneCount);
            }
        }

        /// <summary>
        /// Client-side lifetime of one zone. It parses the effect string, creates the visual and
        /// loops every frame until TotalSeconds has passed or the level changes. On each frame it
        /// updates the radius, visual, voice zone, presence and physics damping. The zone's length
        /// comes from the parsed data, not from the duration parameter.
        /// </summary>
        public static IEnumerator ApplyLocalZoneFromEffectData(
            float duration,
            string user,
            string triggerId,
            string source,
            string effectData)
        {
            // Unparseable data ends the coroutine before anything is created, so there is nothing
            // to clean up.
            if (!TryParseZoneEffectData(effectData, out TimezoneZoneData zoneData, out string parseReport))
            {
                Plugin.Log.LogWarning(
                    "Chronoshifters local zone could not start because effect data could not be parsed.\n" +
                    "  User: " + user + "\n" +
                    "  Trigger ID: " + triggerId + "\n" +
                    "  Source: " + source + "\n" +
                    "  Effect Data: " + effectData + "\n" +
                    "  Reason: " + parseReport);

                yield break;
            }

            // Set again here because cameras can have changed since the prewarm.
            EnsureTimezonesCameraDepthTexture();

            // May return null; UpdateZoneVisual and the finally block both accept a null visual.
            GameObject visualObject = CreateZoneVisual(zoneData, out string visualReport);

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Chronoshifters local zone started.\n" +
                    "  User: " + user + "\n" +
                    "  Trigger ID: " + triggerId + "\n" +
                    "  Source: " + source + "\n" +
                    "  Zone ID: " + zoneData.ZoneId + "\n" +
                    "  Position: " + zoneData.Position.ToString() + "\n" +
                    "  Radius: " + zoneData.Radius.ToString("0.###") + "\n" +
                    "  Duration: " + zoneData.TotalSeconds.ToString("0.###") + "\n" +
                    "  Visual report: " + visualReport);
            }

            // Elapsed time is measured from this point, so each client runs its zone from when it
            // received it, not from the host's clock.
            float startedAt = Time.time;
            float totalSeconds = zoneData.TotalSeconds;
            int levelGeneration = RtiPlayerEffectLifecycle.CaptureLevelGeneration();
            // A random first delay of up to 0.1 s staggers the physics damping of zones that start
            // in the same frame.
            float nextPhysicsObjectSlowdownTime = Time.time + UnityEngine.Random.Range(0f, PhysicsObjectSlowdownIntervalSeconds);

            // The finally block runs when the loop ends, on the level-change break, and when the
            // iterator is disposed. It clears the voice entry, resets presence and destroys the
            // visual.
            try
            {
                while (Time.time - startedAt < totalSeconds)
                {
                    if (!RtiPlayerEffectLifecycle.IsLevelGenerationCurrent(levelGeneration))
                    {
                        break;
                    }

                    float elapsed = Time.time - startedAt;
                    float currentRadius = GetCurrentZoneRadius(zoneData, elapsed);

                    // The visual is updated before the 0.01 threshold check, so it keeps animating
                    // down to zero size.
                    UpdateZoneVisual(visualObject, zoneData, currentRadius, elapsed);

                    bool localPlayerInsideZone = false;

                    // Below 0.01 the zone counts as absent: no voice update, no presence and no
                    // physics damping. Presence is still reported below, as not inside.
                    if (currentRadius > 0.01f)
                    {
                        // Upserts this zone's entry and may trigger the shared, throttled voice
                        // slowdown pass.
                        UpdateVoicePitchZone(zoneData.ZoneId, zoneData.Position, currentRadius);
                        localPlayerInsideZone = IsLocalPlayerInsideZone(zoneData.Position, currentRadius);

                        if (localPlayerInsideZone)
                        {
                            // Requested per frame, so the override is only renewed while this
                            // check holds.
                            RtiPlayerEffectManager.ApplyTimezonesOverridesForFrame(visualObject, 0.02f);
                        }

                        // Damping runs at most every 0.1 s per zone, using the zone's current
                        // animated radius.
                        if (zoneData.AffectObjects && Time.time >= nextPhysicsObjectSlowdownTime)
                        {
                            nextPhysicsObjectSlowdownTime = Time.time + PhysicsObjectSlowdownIntervalSeconds;
                            ApplyPhysicsObjectSlowdown(
                                zoneData.Position,
                                currentRadius,
                                zoneData.ObjectVelocityMultiplier);
                        }
                    }

                    // Reported every frame, inside or not. The timeout given is the time left,
                    // floored at 0.5 s, which keeps the state alive briefly if updates stop.
                    RtiTimezonesLocalZonePresence.SetZoneInside(
                        zoneData.ZoneId,
                        localPlayerInsideZone,
                        Mathf.Max(0.5f, totalSeconds - elapsed),
                        triggerId);

                    yield return null;
                }
            }
            finally
            {
                // Cleanup: removes this zone from the voice union, clears its presence flag and
                // destroys the visual.
                RemoveVoicePitchZone(zoneData.ZoneId);
                RtiTimezonesLocalZonePresence.SetZoneInside(zoneData.ZoneId, false, 0f, triggerId);

                if (visualObject != null)
                {
                    UnityEngine.Object.Destroy(visualObject);
                }

                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "Chronoshifters local zone ended.\n" +
                        "  Trigger ID: " + triggerId + "\n" +
                        "  Zone ID: " + zoneData.ZoneId);
                }
            }
        }

        /// <summary>
        /// Tries up to MaximumPlacementAttempts random spots around the target. Each attempt picks
        /// a radius, direction and distance, snaps the spot to the floor, adds a random height and
        /// rejects overlaps with live zones. report carries the last rejection reason; with zero
        /// attempts the loop never runs and the failure names 0 attempts.
        /// </summary>
        private static bool TryCreateZoneData(
            RtiTargetPlayerInfo target,
            float spawnRadiusMinimum,
            float spawnRadiusMaximum,
            List<ActiveAuthoritativeZone> activeZones,
            string triggerId,
            int zoneSequence,
            out TimezoneZoneData zoneData,
            out string report)
        {
            zoneData = null;
            report = "";

            if (!IsUsablePlayer(target))
            {
                report = "Target player was not usable.";
                return false;
            }

            RtiTimezonesEventOptions.GetZoneRadiusRange(out float zoneRadiusMinimum, out float zoneRadiusMaximum);

            int maximumAttempts = RtiTimezonesEventOptions.MaximumPlacementAttempts;
            // Prefers the avatar's live transform over the stored player position.
            Vector3 origin = target.Position;

            if (target.Avatar != null)
            {
                origin = target.Avatar.transform.position;
            }

            for (int attempt = 0; attempt < maximumAttempts; attempt++)
            {
                // Equal bounds give that value directly; otherwise the radius is drawn uniformly
                // between them.
                float radius = Mathf.Approximately(zoneRadiusMinimum, zoneRadiusMaximum)
                    ? zoneRadiusMinimum
                    : UnityEngine.Random.Range(zoneRadiusMinimum, zoneRadiusMaximum);

                // A point inside the unit circle can be almost zero, which cannot be normalised;
                // such draws fall back to +x. After normalising, only spawnDistance sets how far
                // the zone is placed.
                Vector2 direction = UnityEngine.Random.insideUnitCircle;

                if (direction.sqrMagnitude < 0.0001f)
                {
                    direction = Vector2.right;
                }

                direction.Normalize();

                float spawnDistance = Mathf.Approximately(spawnRadiusMinimum, spawnRadiusMaximum)
                    ? spawnRadiusMinimum
                    : UnityEngine.Random.Range(spawnRadiusMinimum, spawnRadiusMaximum);

                // Example: direction (0.6, 0.8) and distance 5 give a world offset of (3, 0, 4)
                // from the origin.
                Vector2 horizontal = direction * spawnDistance;

                Vector3 desiredPosition = origin + new Vector3(horizontal.x, 0f, horizontal.y);

                // A spot with no floor near the origin's height costs one attempt and the loop
                // draws a new spot.
                if (!TryResolveZoneGroundPosition(origin, desiredPosition, out Vector3 groundPosition, out string groundReport))
                {
                    report = groundReport;
                    continue;
                }

                // Lifts the centre between 0 and MaximumVerticalOffset above the floor, so zones
                // are not all flush with the ground.
                float verticalOffset = UnityEngine.Random.Range(0f, RtiTimezonesEventOptions.MaximumVerticalOffset);

                Vector3 candidatePosition = groundPosition + Vector3.up * verticalOffset;

                // The overlap test uses the lifted centre and the full target radius, not the
                // radius the zone has while it grows.
                if (!IsNonOverlapping(candidatePosition, radius, activeZones, out string overlapReport))
                {
                    report = overlapReport;
                    continue;
                }

                // Lifecycle and look are copied from the current options, so every zone in a
                // session uses the option values in force when it was placed.
                zoneData = new TimezoneZoneData
                {
                    ZoneId = BuildZoneId(triggerId, zoneSequence),
                    Position = candidatePosition,
                    Radius = radius,
                    GrowSeconds = RtiTimezonesEventOptions.ZoneGrowSeconds,
                    LingerSeconds = RtiTimezonesEventOptions.ZoneLingerSeconds,
                    ShrinkSeconds = RtiTimezonesEventOptions.ZoneShrinkSeconds,
                    Opacity = RtiTimezonesEventOptions.ZoneVisualOpacity,
                    OutlineOpacity = RtiTimezonesEventOptions.ZoneOutlineOpacity,
                    OutlineWidth = RtiTimezonesEventOptions.ZoneOutlineWidth,
                    ContactOutlineEnabled = RtiTimezonesEventOptions.ZoneContactOutlineEnabled,
                    SwirlLinesEnabled = RtiTimezonesEventOptions.ZoneSwirlLinesEnabled,
                    FloatingMotesEnabled = RtiTimezonesEventOptions.ZoneFloatingMotesEnabled,
                    PulseStrength = RtiTimezonesEventOptions.ZoneLingerPulseStrength,
                    PulseCount = RtiTimezonesEventOptions.ZoneLingerPulseCount,
                    AffectObjects = RtiTimezonesEventOptions.AffectPhysicsObjects,
                    ObjectVelocityMultiplier = RtiTimezonesEventOptions.PhysicsObjectVelocityMultiplier
                };

                report =
                    "Accepted attempt " + (attempt + 1) + "/" + maximumAttempts +
                    ". Origin: " + origin.ToString() +
                    "; Desired: " + desiredPosition.ToString() +
                    "; Ground: " + groundPosition.ToString() +
                    "; Spawn distance: " + spawnDistance.ToString("0.###") +
                    "; Vertical offset: " + verticalOffset.ToString("0.###") +
                    "; Radius: " + radius.ToString("0.###") +
                    ". " + groundReport;

                return true;
            }

            report = "No non-overlapping Chronoshifter position was found after " + maximumAttempts + " attempt(s). Last rejection: " + report;
            return false;
        }

        /// <summary>
        /// Snaps a desired point to a floor near the origin's height. It tries a NavMesh sample
        /// first, then a downward raycast on the Default layer, scoring each hit. groundPosition is
        /// the desired point whenever it returns false.
        /// </summary>
        private static bool TryResolveZoneGroundPosition(
            Vector3 origin,
            Vector3 desiredPosition,
            out Vector3 groundPosition,
            out string report)
        {
            groundPosition = desiredPosition;
            report = "";

            if (TryResolveZoneGroundPositionFromNavMesh(
                origin,
                desiredPosition,
                out groundPosition,
                out report))
            {
                return true;
            }

            // The ray starts above the desired x/z, at the origin's height plus max(2.5,
            // MaximumVerticalOffset + 1.5). For example, an offset of 2 starts it 3.5 above the
            // origin, and an offset of 0.5 starts it at the 2.5 floor.
            Vector3 rayStart = new Vector3(
                desiredPosition.x,
                origin.y + Mathf.Max(2.5f, RtiTimezonesEventOptions.MaximumVerticalOffset + 1.5f),
                desiredPosition.z);

            // Trigger colliders are ignored, so only solid geometry counts as ground.
            int hitCount = Physics.RaycastNonAlloc(
                rayStart,
                Vector3.down,
                GroundHits,
                GroundRaycastDistance,
                DefaultLayerMask,
                QueryTriggerInteraction.Ignore);

            if (hitCount <= 0)
            {
                // The failed NavMesh reason is kept in the message for diagnosis.
                report = "No ground raycast hit near desired point " + desiredPosition.ToString() + ". NavMesh fallback: " + report;
                return false;
            }

            bool foundAcceptedHit = false;
            RaycastHit acceptedHit = default;
            float bestHitScore = float.MaxValue;

            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = GroundHits[i];

                if (hit.collider == null)
                {
                    continue;
                }

                // Rejects steep surfaces such as walls.
                if (hit.normal.y < MinimumGroundNormalY)
                {
                    continue;
                }

                // Only hits between 12 below and 1.75 above the origin's height are accepted, the
                // same window the NavMesh path uses.
                if (hit.point.y > origin.y + 1.75f)
                {
                    continue;
                }

                if (hit.point.y < origin.y - 12f)
                {
                    continue;
                }

                // The score favours floors at the origin's height, and a 1% ray-length term gives
                // higher surfaces the edge when gaps are close. Example with origin y = 0 and a
                // ray from 3.5: a hit at 0.2 after 3.3 scores 0.233, and a hit at -0.2 after 3.7
                // scores 0.237, so the first is chosen.
                float verticalGap = Mathf.Abs(hit.point.y - origin.y);
                float rayTravelPenalty = hit.distance * 0.01f;
                float hitScore = verticalGap + rayTravelPenalty;

                if (hitScore < bestHitScore)
                {
                    bestHitScore = hitScore;
                    acceptedHit = hit;
                    foundAcceptedHit = true;
                }
            }

            if (!foundAcceptedHit)
            {
                report = "No acceptable floor-like ground hit was found near desired point " + desiredPosition.ToString() + ". This avoids roof hits by ignoring surfaces more than 1.75 units above the target origin.";
                return false;
            }

            groundPosition = acceptedHit.point;
            report =
                "Ground hit " + acceptedHit.collider.name +
                " at " + acceptedHit.point.ToString() +
                ", normal " + acceptedHit.normal.ToString() +
                ". Ray started at " + rayStart.ToString() + ".";

            return true;
        }

        /// <summary>
        /// Samples the nearest NavMesh point within 4 units in any area, then applies the same
        /// height window as the raycast path.
        /// </summary>
        private static bool TryResolveZoneGroundPositionFromNavMesh(
            Vector3 origin,
            Vector3 desiredPosition,
            out Vector3 groundPosition,
            out string report)
        {
            groundPosition = desiredPosition;
            report = "";

            if (!NavMesh.SamplePosition(
                desiredPosition,
                out NavMeshHit navMeshHit,
                4f,
                NavMesh.AllAreas))
            {
                report = "NavMesh.SamplePosition failed within 4 units of " + desiredPosition.ToString() + ".";
                return false;
            }

            if (navMeshHit.position.y > origin.y + 1.75f || navMeshHit.position.y < origin.y - 12f)
            {
                report = "NavMesh position was rejected because its height was not close to the target origin. Origin: " + origin.ToString() + "; NavMesh: " + navMeshHit.position.ToString() + ".";
                return false;
            }

            groundPosition = navMeshHit.position;
            report = "NavMesh sampled floor position " + groundPosition.ToString() + " from desired point " + desiredPosition.ToString() + ".";
            return true;
        }

        /// <summary>
        /// Two spheres overlap when the distance between their centres is less than the sum of
        /// their radii; touching is allowed. Example: an existing zone of radius 3 and a candidate
        /// of radius 2 are rejected at distance 4.9 and accepted at 5.
        /// </summary>
        private static bool IsNonOverlapping(Vector3 position, float radius, List<ActiveAuthoritativeZone> activeZones, out string report)
        {
            report = "";

            if (activeZones == null || activeZones.Count == 0)
            {
                report = "No active zones to compare.";
                return true;
            }

            foreach (ActiveAuthoritativeZone zone in activeZones)
            {
                if (zone == null)
                {
                    continue;
                }

                // Uses each zone's full radius, not its animated radius, so a zone still growing
                // or shrinking blocks its whole final space.
                float requiredDistance = zone.Radius + radius;
                float distance = Vector3.Distance(position, zone.Position);

                if (distance < requiredDistance)
                {
                    report =
                        "Rejected overlap. Candidate distance " + distance.ToString("0.###") +
                        " was below required distance " + requiredDistance.ToString("0.###") +
                        ". Existing position: " + zone.Position.ToString() +
                        "; candidate position: " + position.ToString() + ".";

                    return false;
                }
            }

            report = "Candidate did not overlap any active zone.";
            return true;
        }

        /// <summary>
        /// Encodes a zone as "timezones=1;zone=&lt;id&gt;;x=..;y=..;z=..;r=..;" followed by the
        /// remaining keys. Floats are written in invariant culture with at most three decimals
        /// (1.23456 becomes 1.235) and booleans as 1/0. A null zone yields an empty string, which
        /// the parser rejects as blank.
        /// </summary>
        private static string BuildZoneEffectData(TimezoneZoneData zoneData)
        {
            if (zoneData == null)
            {
                return "";
            }

            // The id is passed through SanitizeValue so that characters such as ';' or '=' cannot
            // break the key=value split on the other side.
            return
                DataMarkerKey + "=1;" +
                ZoneIdKey + "=" + SanitizeValue(zoneData.ZoneId) + ";" +
                PositionXKey + "=" + FormatFloat(zoneData.Position.x) + ";" +
                PositionYKey + "=" + FormatFloat(zoneData.Position.y) + ";" +
                PositionZKey + "=" + FormatFloat(zoneData.Position.z) + ";" +
                RadiusKey + "=" + FormatFloat(zoneData.Radius) + ";" +
                GrowKey + "=" + FormatFloat(zoneData.GrowSeconds) + ";" +
                LingerKey + "=" + FormatFloat(zoneData.LingerSeconds) + ";" +
                ShrinkKey + "=" + FormatFloat(zoneData.ShrinkSeconds) + ";" +
                OpacityKey + "=" + FormatFloat(zoneData.Opacity) + ";" +
                OutlineOpacityKey + "=" + FormatFloat(zoneData.OutlineOpacity) + ";" +
                OutlineWidthKey + "=" + FormatFloat(zoneData.OutlineWidth) + ";" +
                ContactOutlineKey + "=" + (zoneData.ContactOutlineEnabled ? "1" : "0") + ";" +
                SwirlLinesKey + "=" + (zoneData.SwirlLinesEnabled ? "1" : "0") + ";" +
                FloatingMotesKey + "=" + (zoneData.FloatingMotesEnabled ? "1" : "0") + ";" +
                PulseStrengthKey + "=" + FormatFloat(zoneData.PulseStrength) + ";" +
                PulseCountKey + "=" + zoneData.PulseCount.ToString() + ";" +
                AffectObjectsKey + "=" + (zoneData.AffectObjects ? "1" : "0") + ";" +
                ObjectVelocityMultiplierKey + "=" + FormatFloat(zoneData.ObjectVelocityMultiplier);
        }

        /// <summary>
        /// Rebuilds a zone from the effect string. It needs the marker plus x, y, z and r; every
        /// other field falls back to this client's own options when missing or unreadable. Received
        /// values are clamped, for example a grow time of 45 becomes 30 and a pulse count of 3.6
        /// becomes 4.
        /// </summary>
        private static bool TryParseZoneEffectData(string effectData, out TimezoneZoneData zoneData, out string report)
        {
            zoneData = null;
            report = "";

            if (string.IsNullOrWhiteSpace(effectData))
            {
                report = "Effect data was blank.";
                return false;
            }

            // The marker separates this event's data from other effect strings.
            string marker = ParseStringEffectData(effectData, DataMarkerKey, "");

            if (!string.Equals(marker, "1", StringComparison.OrdinalIgnoreCase))
            {
                report = "Effect data did not contain the Chronoshifters marker.";
                return false;
            }

            // NaN marks a value that is missing or could not be parsed, because a real coordinate
            // can be any finite number including 0.
            float x = ParseFloatEffectData(effectData, PositionXKey, float.NaN);
            float y = ParseFloatEffectData(effectData, PositionYKey, float.NaN);
            float z = ParseFloatEffectData(effectData, PositionZKey, float.NaN);
            float radius = ParseFloatEffectData(effectData, RadiusKey, float.NaN);

            if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) || float.IsNaN(radius))
            {
                report = "One or more required zone position/radius fields were missing.";
                return false;
            }

            zoneData = new TimezoneZoneData
            {
                ZoneId = ParseStringEffectData(effectData, ZoneIdKey, ZoneIdKey),
                Position = new Vector3(x, y, z),
                Radius = Mathf.Max(0.01f, radius),
                GrowSeconds = Mathf.Clamp(
                    ParseFloatEffectData(effectData, GrowKey, RtiTimezonesEventOptions.ZoneGrowSeconds),
                    0.05f,
                    30.0f),
                LingerSeconds = Mathf.Clamp(
                    ParseFloatEffectData(effectData, LingerKey, RtiTimezonesEventOptions.ZoneLingerSeconds),
                    0.0f,
                    60.0f),
                ShrinkSeconds = Mathf.Clamp(
                    ParseFloatEffectData(effectData, ShrinkKey, RtiTimezonesEventOptions.ZoneShrinkSeconds),
                    0.05f,
                    60.0f),
                Opacity = Mathf.Clamp(
                    ParseFloatEffectData(effectData, OpacityKey, RtiTimezonesEventOptions.ZoneVisualOpacity),
                    0.02f,
                    1.0f),
                OutlineOpacity = Mathf.Clamp(
                    ParseFloatEffectData(effectData, OutlineOpacityKey, RtiTimezonesEventOptions.ZoneOutlineOpacity),
                    0.02f,
                    1.0f),
                OutlineWidth = Mathf.Clamp(
                    ParseFloatEffectData(effectData, OutlineWidthKey, RtiTimezonesEventOptions.ZoneOutlineWidth),
                    0.005f,
                    0.50f),
                ContactOutlineEnabled = ParseBoolEffectData(
                    effectData,
                    ContactOutlineKey,
                    RtiTimezonesEventOptions.ZoneContactOutlineEnabled),
                SwirlLinesEnabled = ParseBoolEffectData(
                    effectData,
                    SwirlLinesKey,
                    RtiTimezonesEventOptions.ZoneSwirlLinesEnabled),
                FloatingMotesEnabled = ParseBoolEffectData(
                    effectData,
                    FloatingMotesKey,
                    RtiTimezonesEventOptions.ZoneFloatingMotesEnabled),
                PulseStrength = Mathf.Clamp(
                    ParseFloatEffectData(effectData, PulseStrengthKey, RtiTimezonesEventOptions.ZoneLingerPulseStrength),
                    0.0f,
                    0.2f),
                PulseCount = Mathf.Clamp(
                    Mathf.RoundToInt(ParseFloatEffectData(effectData, PulseCountKey, RtiTimezonesEventOptions.ZoneLingerPulseCount)),
                    0,
                    20),
                AffectObjects = ParseBoolEffectData(
                    effectData,
                    AffectObjectsKey,
                    RtiTimezonesEventOptions.AffectPhysicsObjects),
                ObjectVelocityMultiplier = Mathf.Clamp(
                    ParseFloatEffectData(effectData, ObjectVelocityMultiplierKey, RtiTimezonesEventOptions.PhysicsObjectVelocityMultiplier),
                    0f,
                    1f)
            };

            report = "Parsed Chronoshifters zone " + zoneData.ZoneId + ".";
            return true;
        }

        /// <summary>
        /// Three-phase radius curve, measured from the zone's start. Grow eases out with 1-(1-p)^3:
        /// radius 4, grow 2 s and elapsed 1 s give p 0.5, factor 0.875, radius 3.5. Linger holds
        /// full size with optional pulses, and shrink eases in with 1-p^3. Past all three phases
        /// the radius is 0.
        /// </summary>
        private static float GetCurrentZoneRadius(TimezoneZoneData zoneData, float elapsed)
        {
            if (zoneData == null)
            {
                return 0f;
            }

            float growSeconds = Mathf.Max(0.05f, zoneData.GrowSeconds);
            float lingerSeconds = Mathf.Max(0f, zoneData.LingerSeconds);
            float shrinkSeconds = Mathf.Max(0.05f, zoneData.ShrinkSeconds);

            if (elapsed < growSeconds)
            {
                float progress = Mathf.Clamp01(elapsed / growSeconds);
                float eased = 1f - Mathf.Pow(1f - progress, 3f);
                return zoneData.Radius * eased;
            }

            // Elapsed time is rebased at each phase boundary, so each branch sees time measured
            // from the start of its own phase.
            elapsed -= growSeconds;

            if (elapsed < lingerSeconds)
            {
                float pulseStrength = Mathf.Clamp(zoneData.PulseStrength, 0f, 0.2f);
                int pulseCount = Mathf.Clamp(zoneData.PulseCount, 0, 20);

                // With no pulse strength, no pulse count or a near-zero linger time, the zone
                // holds its full radius.
                if (pulseStrength <= 0f || pulseCount <= 0 || lingerSeconds <= 0.01f)
                {
                    return zoneData.Radius;
                }

                // The linger time is split into pulseCount equal dips of depth sin(pi * progress)
                // * strength. Example: linger 6 s, 3 pulses and strength 0.1 give 2 s dips; at the
                // middle of a dip, sin is 1 and the radius is 0.9 R.
                float pulseInterval = lingerSeconds / pulseCount;
                // When the interval is 0.001 or less (a very short linger with many pulses),
                // progress is 0 and the radius stays full.
                float pulsePosition = pulseInterval <= 0.001f ? 0f : Mathf.Repeat(elapsed, pulseInterval);
                float pulseProgress = pulseInterval <= 0.001f ? 0f : Mathf.Clamp01(pulsePosition / pulseInterval);

                float shrinkFactor = Mathf.Sin(pulseProgress * Mathf.PI) * pulseStrength;
                return zoneData.Radius * (1f - shrinkFactor);
            }

            elapsed -= lingerSeconds;

            if (elapsed < shrinkSeconds)
            {
                float progress = Mathf.Clamp01(elapsed / shrinkSeconds);
                // Example: shrink 2 s and 1 s into the phase give p 0.5 and 0.5^3 = 0.125, so the
                // radius is 0.875 R. Most of the shrinking happens near the end.
                float eased = progress * progress * progress;
                return zoneData.Radius * (1f - eased);
            }

            return 0f;
        }

        /// <summary>
        /// Only the custom sphere visual is tried; if it fails, the zone runs with no visual and
        /// report says so.
        /// </summary>
        private static GameObject CreateZoneVisual(TimezoneZoneData zoneData, out string report)
        {
            report = "";

            if (zoneData == null)
            {
                report = "Zone data was null.";
                return null;
            }

            GameObject customVisual = CreateCustomPurpleSphereVisual(zoneData);

            if (customVisual != null)
            {
                report = "Created custom Chronoshifters sphere visual.";
                return customVisual;
            }

            report = "No visual could be created.";
            return null;
        }

        /// <summary>
        /// Builds a hidden root at the zone centre and initialises the custom visual component with
        /// the zone's look settings. Any exception returns null, so a failed visual does not stop
        /// the zone.
        /// </summary>
        private static GameObject CreateCustomPurpleSphereVisual(TimezoneZoneData zoneData)
        {
            try
            {
                GameObject root = new GameObject("RTI Timezones Zone - Custom Purple Sphere");
                // The root is hidden and not saved; the zone coroutine destroys it explicitly in
                // its finally block.
                root.hideFlags = HideFlags.HideAndDontSave;
                root.transform.position = zoneData.Position;
                root.transform.localScale = Vector3.one;

                RtiTimezonesCustomZoneVisual customVisual = root.AddComponent<RtiTimezonesCustomZoneVisual>();
                customVisual.Initialize(
                    zoneData.Position,
                    zoneData.Opacity,
                    zoneData.ContactOutlineEnabled,
                    zoneData.OutlineOpacity,
                    zoneData.OutlineWidth,
                    zoneData.SwirlLinesEnabled,
                    zoneData.FloatingMotesEnabled);

                return root;
            }
            catch (Exception ex)
            {
                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogWarning("Timezones custom sphere visual failed: " + ex.Message);
                }

                return null;
            }
        }

        /// <summary>
        /// Adds the Depth flag to the main camera and to every enabled camera while keeping the
        /// flags they already have, so a camera depth texture exists for materials that read it.
        /// All errors are swallowed.
        /// </summary>
        internal static void EnsureTimezonesCameraDepthTexture()
        {
            try
            {
                Camera mainCamera = Camera.main;

                if (mainCamera != null)
                {
                    mainCamera.depthTextureMode |= DepthTextureMode.Depth;
                }

                Camera[] cameras = Camera.allCameras;

                if (cameras == null)
                {
                    return;
                }

                foreach (Camera camera in cameras)
                {
                    if (camera == null || !camera.enabled)
                    {
                        continue;
                    }

                    camera.depthTextureMode |= DepthTextureMode.Depth;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns a configured copy of the bundled material, or null when the asset is missing or
        /// loading throws. The caller owns the copy and must destroy it, as PrewarmResources does.
        /// </summary>
        internal static Material CreateTimezonesIntersectionMaterial(float opacity, float outlineOpacity)
        {
            try
            {
                Material bundledMaterial = RepoAssets.LoadAssetExact<Material>(TimezonesIntersectionMaterialAssetName);

                if (bundledMaterial == null)
                {
                    if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogInfo("Timezones intersection material was not found in the asset bundle. Expected asset name: " + TimezonesIntersectionMaterialAssetName + ". Falling back to the built-in purple sphere material.");
                    }

                    return null;
                }

                // Copying keeps the configuration below off the shared bundle asset.
                Material instance = new Material(bundledMaterial);
                instance.name = "RTI Timezones Intersection Material Instance";
                instance.hideFlags = HideFlags.HideAndDontSave;
                ConfigureTimezonesIntersectionMaterial(instance, opacity, outlineOpacity);

                return instance;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Failed to load Timezones intersection material from the asset bundle: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Only properties the shader declares are set, so shader variants without some of them
        /// still work. The render queue 3020 draws it just after the standard Transparent queue of
        /// 3000.
        /// </summary>
        internal static void ConfigureTimezonesIntersectionMaterial(Material material, float opacity, float outlineOpacity)
        {
            if (material == null)
            {
                return;
            }

            try
            {
                SetMaterialColorIfPresent(material, "_Color", new Color(0.55f, 0.05f, 1.00f, Mathf.Clamp(opacity, 0.01f, 1f)));
                SetMaterialColorIfPresent(material, "_IntersectionColor", new Color(1.00f, 0.35f, 1.00f, Mathf.Clamp(outlineOpacity, 0.02f, 1f)));
                SetMaterialColorIfPresent(material, "_RimColor", new Color(0.95f, 0.35f, 1.00f, 0.18f));
                SetMaterialFloatIfPresent(material, "_IntersectionWidth", 0.35f);
                SetMaterialFloatIfPresent(material, "_IntersectionPower", 2.0f);
                SetMaterialFloatIfPresent(material, "_RimPower", 2.25f);
                SetMaterialFloatIfPresent(material, "_NoiseStrength", 0.08f);
                SetMaterialFloatIfPresent(material, "_NoiseScale", 3.5f);
                SetMaterialFloatIfPresent(material, "_ScrollSpeed", 0.45f);
                material.renderQueue = 3020;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets a colour only when the shader has the property; errors are ignored.
        /// SetMaterialFloatIfPresent below follows the same pattern for floats.
        /// </summary>
        private static void SetMaterialColorIfPresent(Material material, string propertyName, Color color)
        {
            if (material == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return;
            }

            try
            {
                if (material.HasProperty(propertyName))
                {
                    material.SetColor(propertyName, color);
                }
            }
            catch
            {
            }
        }

        private static void SetMaterialFloatIfPresent(Material material, string propertyName, float value)
        {
            if (material == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return;
            }

            try
            {
                if (material.HasProperty(propertyName))
                {
                    material.SetFloat(propertyName, value);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries each shader in turn and takes the first one that Shader.Find returns. The
        /// resulting material is hidden and not saved, and the caller must destroy it.
        /// </summary>
        internal static Material CreatePurpleZoneMaterial(float opacity)
        {
            Shader shader = Shader.Find("Legacy Shaders/Transparent/Diffuse");

            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }

            if (shader == null)
            {
                shader = Shader.Find("Unlit/Color");
            }

            if (shader == null)
            {
                shader = Shader.Find("Standard");
            }

            Material material = shader == null
                ? new Material(Shader.Find("Diffuse"))
                : new Material(shader);

            material.hideFlags = HideFlags.HideAndDontSave;
            SetMaterialPurple(material, GetZonePurple(opacity));

            return material;
        }

        /// <summary>
        /// Same fallback chain as the zone material, but it starts with an additive particle shader
        /// and ends with the transparent diffuse shader.
        /// </summary>
        internal static Material CreatePurpleOutlineMaterial(float opacity)
        {
            Shader shader = Shader.Find("Legacy Shaders/Particles/Additive");

            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }

            if (shader == null)
            {
                shader = Shader.Find("Unlit/Color");
            }

            if (shader == null)
            {
                shader = Shader.Find("Legacy Shaders/Transparent/Diffuse");
            }

            Material material = shader == null
                ? new Material(Shader.Find("Diffuse"))
                : new Material(shader);

            material.hideFlags = HideFlags.HideAndDontSave;
            SetMaterialPurple(material, GetZoneOutlinePurple(opacity));

            return material;
        }

        /// <summary>
        /// Applies the colour through material.color and every common colour property, then boosts
        /// emission and sets up alpha blending. Each step has its own try, so one failure does not
        /// stop the rest.
        /// </summary>
        private static void SetMaterialPurple(Material material, Color color)
        {
            if (material == null)
            {
                return;
            }

            try
            {
                material.color = color;
            }
            catch
            {
            }

            string[] colorProperties = new[]
            {
                "_Color",
                "_TintColor",
                "_BaseColor",
                "_EmissionColor"
            };

            foreach (string property in colorProperties)
            {
                try
                {
                    if (material.HasProperty(property))
                    {
                        material.SetColor(property, color);
                    }
                }
                catch
                {
                }
            }

            try
            {
                if (material.HasProperty("_EmissionColor"))
                {
                    material.EnableKeyword("_EMISSION");
                    // Emission is 1.7 times brighter than the base colour (0.55 red becomes 0.935)
                    // with the same alpha. It overwrites the plain colour the loop above set on
                    // _EmissionColor.
                    material.SetColor("_EmissionColor", new Color(color.r * 1.7f, color.g * 1.7f, color.b * 1.7f, color.a));
                }
            }
            catch
            {
            }

            try
            {
                // Standard-shader style alpha blending with depth writes off, queued as
                // Transparent.
                material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                material.SetInt("_ZWrite", 0);
                material.DisableKeyword("_ALPHATEST_ON");
                material.EnableKeyword("_ALPHABLEND_ON");
                material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opacity is clamped to [0.02, 1], so 0 becomes 0.02 and 1.5 becomes 1.
        /// GetZoneOutlinePurple below uses the same clamp with its own colour.
        /// </summary>
        private static Color GetZonePurple(float opacity)
        {
            float clampedOpacity = Mathf.Clamp(opacity, 0.02f, 1f);
            return new Color(0.55f, 0.05f, 1.0f, clampedOpacity);
        }

        internal static Color GetZoneOutlinePurple(float opacity)
        {
            float clampedOpacity = Mathf.Clamp(opacity, 0.02f, 1f);
            return new Color(0.95f, 0.55f, 1.0f, clampedOpacity);
        }

        /// <summary>
        /// The custom component receives the full phase timing so it can animate its own effects.
        /// Any other object is scaled uniformly to twice the radius, floored at 0.001 so the scale
        /// never reaches zero.
        /// </summary>
        private static void UpdateZoneVisual(
            GameObject visualObject,
            TimezoneZoneData zoneData,
            float currentRadius,
            float elapsedSeconds)
        {
            if (visualObject == null || zoneData == null)
            {
                return;
            }

            RtiTimezonesCustomZoneVisual customVisual = visualObject.GetComponent<RtiTimezonesCustomZoneVisual>();

            if (customVisual != null)
            {
                customVisual.UpdateRadius(
                    zoneData.Position,
                    currentRadius,
                    zoneData.Radius,
                    elapsedSeconds,
                    zoneData.GrowSeconds,
                    zoneData.LingerSeconds,
                    zoneData.ShrinkSeconds);
            }
            else
            {
                visualObject.transform.position = zoneData.Position;
                float diameter = Mathf.Max(0.001f, currentRadius * 2.0f);
                visualObject.transform.localScale = Vector3.one * diameter;
            }
        }

        /// <summary>
        /// Upserts this zone's current sphere, or removes it at radius 0.01 or below, then runs the
        /// voice pass if the shared 0.05 s throttle allows. With three zones updating every frame,
        /// the pass still runs at most every 0.05 s.
        /// </summary>
        private static void UpdateVoicePitchZone(string zoneId, Vector3 position, float radius)
        {
            // A blank id maps to "zone" so add and remove hit the same key.
            if (string.IsNullOrWhiteSpace(zoneId))
            {
                zoneId = ZoneIdKey;
            }

            if (radius <= 0.01f)
            {
                ActiveVoiceZones.Remove(zoneId);
                return;
            }

            ActiveVoiceZones[zoneId] = new ActiveVoiceZone
            {
                Position = position,
                Radius = radius
            };

            if (Time.time < nextVoicePitchRefreshTime)
            {
                return;
            }

            nextVoicePitchRefreshTime = Time.time + 0.05f;
            ApplyVoiceSlowdownToPlayersInsideActiveZones();
        }

        private static void RemoveVoicePitchZone(string zoneId)
        {
            if (string.IsNullOrWhiteSpace(zoneId))
            {
                zoneId = ZoneIdKey;
            }

            ActiveVoiceZones.Remove(zoneId);
        }

        /// <summary>
        /// Applies the voice-pitch effect for this frame to every live avatar inside any active
        /// zone. A set of instance ids makes sure each avatar is handled once. The local avatar is
        /// checked separately afterwards in case the player list does not include it.
        /// </summary>
        private static void ApplyVoiceSlowdownToPlayersInsideActiveZones()
        {
            if (ActiveVoiceZones.Count == 0)
            {
                return;
            }

            HashSet<int> processed = new HashSet<int>();
            List<RtiTargetPlayerInfo> allPlayers = RtiTargetPlayerResolver.GetAllPlayers();

            foreach (RtiTargetPlayerInfo player in allPlayers)
            {
                if (player == null || player.Avatar == null)
                {
                    continue;
                }

                PlayerAvatar avatar = player.Avatar;

                if (RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(avatar))
                {
                    continue;
                }

                // Several player entries can point to the same avatar; the instance-id set keeps
                // the pitch call to once per avatar.
                int instanceId = avatar.GetInstanceID();

                if (!processed.Add(instanceId))
                {
                    continue;
                }

                if (!IsPlayerAvatarInsideAnyVoiceZone(avatar))
                {
                    continue;
                }

                RtiPlayerEffectManager.ApplyTimezonesVoicePitchForFrame(avatar);
            }

            PlayerAvatar localPlayer = PlayerAvatar.instance;

            if (localPlayer == null || RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(localPlayer))
            {
                return;
            }

            int localInstanceId = localPlayer.GetInstanceID();

            if (!processed.Contains(localInstanceId) && IsPlayerAvatarInsideAnyVoiceZone(localPlayer))
            {
                RtiPlayerEffectManager.ApplyTimezonesVoicePitchForFrame(localPlayer);
            }
        }

        /// <summary>
        /// True when the avatar is inside any zone that still has a radius above 0.01.
        /// </summary>
        private static bool IsPlayerAvatarInsideAnyVoiceZone(PlayerAvatar avatar)
        {
            if (avatar == null)
            {
                return false;
            }

            foreach (ActiveVoiceZone zone in ActiveVoiceZones.Values)
            {
                if (zone == null || zone.Radius <= 0.01f)
                {
                    continue;
                }

                if (IsPlayerAvatarInsideZone(avatar, zone.Position, zone.Radius))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsLocalPlayerInsideZone(Vector3 position, float radius)
        {
            PlayerAvatar localPlayer = PlayerAvatar.instance;

            if (localPlayer == null)
            {
                return false;
            }

            return IsPlayerAvatarInsideZone(localPlayer, position, radius);
        }

        /// <summary>
        /// Tests three points above the feet (0.15, 0.75 and 1.35) against the sphere, then falls
        /// back to an upright cylinder: horizontal distance within the radius and height difference
        /// within max(radius, 1.75). Example: radius 1 with the centre 0.5 away horizontally and
        /// 1.5 below the feet fails the sphere tests but passes the cylinder; at 3 below it fails
        /// both.
        /// </summary>
        private static bool IsPlayerAvatarInsideZone(PlayerAvatar avatar, Vector3 position, float radius)
        {
            if (avatar == null || radius <= 0.01f)
            {
                return false;
            }

            Vector3 avatarPosition = avatar.transform.position;
            Vector3 upperApproximation = avatarPosition + Vector3.up * 0.15f;
            Vector3 middleApproximation = avatarPosition + Vector3.up * 0.75f;
            Vector3 headApproximation = avatarPosition + Vector3.up * 1.35f;

            if (Vector3.Distance(upperApproximation, position) <= radius)
            {
                return true;
            }

            if (Vector3.Distance(middleApproximation, position) <= radius)
            {
                return true;
            }

            if (Vector3.Distance(headApproximation, position) <= radius)
            {
                return true;
            }

            float horizontalDistance = Vector2.Distance(
                new Vector2(avatarPosition.x, avatarPosition.z),
                new Vector2(position.x, position.z));

            float verticalDistance = Mathf.Abs(avatarPosition.y - position.y);

            return horizontalDistance <= radius && verticalDistance <= Mathf.Max(radius, 1.75f);
        }

        /// <summary>
        /// Damps the velocities of grabbable physics objects inside the sphere. It combines the
        /// game's range query with a raw all-layer overlap query, and the shared id set keeps an
        /// object found by both from being damped twice. Each query is guarded separately so one
        /// failing does not skip the other.
        /// </summary>
        private static void ApplyPhysicsObjectSlowdown(Vector3 position, float radius, float velocityMultiplier)
        {
            velocityMultiplier = Mathf.Clamp01(velocityMultiplier);
            HashSet<int> processed = PhysicsObjectProcessedIds;
            processed.Clear();

            try
            {
                List<PhysGrabObject> gameplayObjects = SemiFunc.PhysGrabObjectGetAllWithinRange(
                    radius,
                    position,
                    false,
                    default(LayerMask),
                    null);

                if (gameplayObjects != null)
                {
                    foreach (PhysGrabObject physGrabObject in gameplayObjects)
                    {
                        ApplySlowdownToPhysGrabObject(physGrabObject, velocityMultiplier, processed);
                    }
                }
            }
            catch
            {
            }

            try
            {
                int overlapCount = Physics.OverlapSphereNonAlloc(
                    position,
                    radius,
                    ObjectOverlapHits,
                    ~0,
                    QueryTriggerInteraction.Ignore);

                for (int i = 0; i < overlapCount; i++)
                {
                    Collider collider = ObjectOverlapHits[i];

                    if (collider == null)
                    {
                        continue;
                    }

                    // Only colliders with a PhysGrabObject on themselves or a parent are affected.
                    PhysGrabObject physGrabObject = collider.GetComponentInParent<PhysGrabObject>();

                    ApplySlowdownToPhysGrabObject(
                        physGrabObject,
                        velocityMultiplier,
                        processed);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Moves linear and angular velocity part of the way toward velocity times the multiplier.
        /// Example: a multiplier of 0.5 and a frame time of 0.016 give a blend of 0.16, so a speed
        /// of 10 becomes 9.2. Player avatars and kinematic bodies are skipped.
        /// </summary>
        private static void ApplySlowdownToPhysGrabObject(
            PhysGrabObject physGrabObject,
            float velocityMultiplier,
            HashSet<int> processed)
        {
            if (physGrabObject == null)
            {
                return;
            }

            int objectId = physGrabObject.GetInstanceID();

            if (processed != null)
            {
                // The id is recorded before the avatar and kinematic checks, so a skipped object
                // is not looked at again in the same call.
                if (processed.Contains(objectId))
                {
                    return;
                }

                processed.Add(objectId);
            }

            if (physGrabObject.GetComponentInParent<PlayerAvatar>() != null)
            {
                return;
            }

            Rigidbody rb = physGrabObject.rb;

            if (rb == null || rb.isKinematic)
            {
                return;
            }

            // The blend follows the frame time of the call, not the 0.1 s interval between calls,
            // and is clamped to 1.
            float blend = Mathf.Clamp01(Time.deltaTime * 10.0f);

            Vector3 targetLinear = rb.linearVelocity * velocityMultiplier;
            Vector3 targetAngular = rb.angularVelocity * velocityMultiplier;

            rb.linearVelocity = Vector3.Lerp(rb.linearVelocity, targetLinear, blend);
            rb.angularVelocity = Vector3.Lerp(rb.angularVelocity, targetAngular, blend);
        }

        /// <summary>
        /// Walks backward so RemoveAt does not shift entries that have not been checked yet. Null
        /// entries are dropped too.
        /// </summary>
        private static void PruneExpiredZones(List<ActiveAuthoritativeZone> activeZones)
        {
            if (activeZones == null)
            {
                return;
            }

            for (int i = activeZones.Count - 1; i >= 0; i--)
            {
                if (activeZones[i] == null || Time.time >= activeZones[i].ExpireAtTime)
                {
                    activeZones.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Keeps usable players in their original order and drops later entries that repeat an
        /// actor number. A null list gives an empty result.
        /// </summary>
        private static List<RtiTargetPlayerInfo> FilterUsablePlayers(List<RtiTargetPlayerInfo> players)
        {
            List<RtiTargetPlayerInfo> filteredPlayers = new List<RtiTargetPlayerInfo>();

            if (players == null)
            {
                return filteredPlayers;
            }

            foreach (RtiTargetPlayerInfo player in players)
            {
                if (IsUsablePlayer(player))
                {
                    AddUniqueTarget(filteredPlayers, player);
                }
            }

            return filteredPlayers;
        }

        /// <summary>
        /// Usable means a positive actor number and an avatar whose GameObject is active in the
        /// hierarchy, belonging to a player who is not dead.
        /// </summary>
        private static bool IsUsablePlayer(RtiTargetPlayerInfo player)
        {
            if (player == null)
            {
                return false;
            }

            if (player.ActorNumber <= 0)
            {
                return false;
            }

            if (player.Avatar == null)
            {
                return false;
            }

            if (!player.Avatar.gameObject.activeInHierarchy)
            {
                return false;
            }

            if (player.IsDead)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Falls back to all players when none are usable, so the broadcast still has recipients.
        /// </summary>
        private static List<RtiTargetPlayerInfo> GetSyncRecipients(List<RtiTargetPlayerInfo> currentPlayers)
        {
            List<RtiTargetPlayerInfo> recipients = FilterUsablePlayers(currentPlayers);

            if (recipients.Count > 0)
            {
                return recipients;
            }

            return RtiTargetPlayerResolver.GetAllPlayers();
        }

        /// <summary>
        /// Keeps positive actor numbers in first-seen order without duplicates.
        /// </summary>
        private static List<int> BuildActorNumberList(List<RtiTargetPlayerInfo> players)
        {
            List<int> actorNumbers = new List<int>();

            if (players == null)
            {
                return actorNumbers;
            }

            foreach (RtiTargetPlayerInfo player in players)
            {
                if (player == null || player.ActorNumber <= 0)
                {
                    continue;
                }

                if (!actorNumbers.Contains(player.ActorNumber))
                {
                    actorNumbers.Add(player.ActorNumber);
                }
            }

            return actorNumbers;
        }

        /// <summary>
        /// Returns the first player with that actor number, or null for a non-positive number or no
        /// match.
        /// </summary>
        private static RtiTargetPlayerInfo FindPlayerByActor(List<RtiTargetPlayerInfo> players, int actorNumber)
        {
            if (players == null || actorNumber <= 0)
            {
                return null;
            }

            foreach (RtiTargetPlayerInfo player in players)
            {
                if (player == null)
                {
                    continue;
                }

                if (player.ActorNumber == actorNumber)
                {
                    return player;
                }
            }

            return null;
        }

        /// <summary>
        /// Targets whose actor number is not positive never count as duplicates of one another.
        /// </summary>
        private static void AddUniqueTarget(List<RtiTargetPlayerInfo> targets, RtiTargetPlayerInfo target)
        {
            if (targets == null || target == null)
            {
                return;
            }

            foreach (RtiTargetPlayerInfo existingTarget in targets)
            {
                if (existingTarget == null)
                {
                    continue;
                }

                if (existingTarget.ActorNumber > 0 && existingTarget.ActorNumber == target.ActorNumber)
                {
                    return;
                }
            }

            targets.Add(target);
        }

        /// <summary>
        /// Produces text such as "Alice (actor 3), unknown (actor 5)" and skips null entries. The
        /// result is "none" when nothing was printed.
        /// </summary>
        private static string FormatTargets(List<RtiTargetPlayerInfo> targets)
        {
            if (targets == null || targets.Count == 0)
            {
                return "none";
            }

            StringBuilder output = new StringBuilder();

            foreach (RtiTargetPlayerInfo target in targets)
            {
                if (target == null)
                {
                    continue;
                }

                if (output.Length > 0)
                {
                    output.Append(", ");
                }

                output.Append(string.IsNullOrWhiteSpace(target.PlayerName) ? "unknown" : target.PlayerName);
                output.Append(" (actor ");
                output.Append(target.ActorNumber);
                output.Append(")");
            }

            return output.Length == 0 ? "none" : output.ToString();
        }

        private static string FormatActorNumbers(List<int> actorNumbers)
        {
            if (actorNumbers == null || actorNumbers.Count == 0)
            {
                return "none";
            }

            return string.Join(",", actorNumbers.ConvertAll(actor => actor.ToString()).ToArray());
        }

        /// <summary>
        /// Builds ids such as "abc_tz_2" from a trimmed trigger id and a sequence floored at 1. A
        /// blank trigger id gets a fresh GUID on every call, so zones from one session then have
        /// unrelated prefixes.
        /// </summary>
        private static string BuildZoneId(string triggerId, int zoneSequence)
        {
            string safeTriggerId = string.IsNullOrWhiteSpace(triggerId)
                ? Guid.NewGuid().ToString("N")
                : triggerId.Trim();

            return safeTriggerId + "_tz_" + Math.Max(1, zoneSequence).ToString();
        }

        /// <summary>
        /// Removes the separator characters ';', '=' and '|' and trims the result, so "a;b=c"
        /// becomes "abc". Blank input gives an empty string.
        /// </summary>
        private static string SanitizeValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            return value
                .Replace(";", "")
                .Replace("=", "")
                .Replace("|", "")
                .Trim();
        }

        /// <summary>
        /// Splits on ';', then splits each part at its first '=' only, so a value may itself
        /// contain '='. Keys are trimmed and matched without regard to case, and the first match
        /// wins: "x=1.5; X=2" gives "1.5" for key x. Parts with no '=' are ignored.
        /// </summary>
        private static string ParseStringEffectData(string effectData, string key, string fallback)
        {
            if (string.IsNullOrWhiteSpace(effectData) || string.IsNullOrWhiteSpace(key))
            {
                return fallback;
            }

            string[] parts = effectData.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string part in parts)
            {
                string cleanPart = part.Trim();

                if (string.IsNullOrWhiteSpace(cleanPart))
                {
                    continue;
                }

                string[] pair = cleanPart.Split(new[] { '=' }, 2, StringSplitOptions.None);

                if (pair.Length != 2)
                {
                    continue;
                }

                if (!string.Equals(pair[0].Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return pair[1].Trim();
            }

            return fallback;
        }

        /// <summary>
        /// Tries invariant culture first, then the current culture, then the fallback. A value such
        /// as "1,5" fails the invariant parse but can still read as 1.5 under a comma-decimal
        /// culture.
        /// </summary>
        private static float ParseFloatEffectData(string effectData, string key, float fallback)
        {
            string rawValue = ParseStringEffectData(effectData, key, "");

            if (float.TryParse(rawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float invariantValue))
            {
                return invariantValue;
            }

            if (float.TryParse(rawValue, out float currentCultureValue))
            {
                return currentCultureValue;
            }

            return fallback;
        }

        /// <summary>
        /// Accepts 1/true/yes/on and 0/false/no/off without regard to case. A blank or any other
        /// value returns the fallback.
        /// </summary>
        private static bool ParseBoolEffectData(string effectData, string key, bool fallback)
        {
            string rawValue = ParseStringEffectData(effectData, key, "");

            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return fallback;
            }

            if (string.Equals(rawValue, "1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(rawValue, "true", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(rawValue, "yes", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(rawValue, "on", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(rawValue, "0", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(rawValue, "false", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(rawValue, "no", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(rawValue, "off", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return fallback;
        }

        /// <summary>
        /// Invariant culture keeps the decimal separator a '.', which the parser's first attempt
        /// expects.
        /// </summary>
        private static string FormatFloat(float value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// If the game's check throws, this returns true and the event is allowed to run as host.
        /// </summary>
        private static bool IsHostOrSingleplayer()
        {
            try
            {
                return SemiFunc.IsMasterClientOrSingleplayer();
            }
            catch
            {
                return true;
            }
        }
    }
}
