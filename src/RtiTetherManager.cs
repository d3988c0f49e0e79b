/*
 * Runs a timed tether event that binds living players in pairs with a drawn energy beam, then
 * pulls or tumbles them when they move too far apart. On the host, TryExecute picks targets and
 * builds links, each with a planned teleport destination. It encodes the settings and links into a
 * semicolon-separated key=value string and passes that string to local application and to a
 * network broadcast. ApplyLocalFromEffectData decodes the string, teleports the local player if a
 * link names it, and runs RunLocalTetherSession inline. That loop draws the beams, applies pulls
 * and drives a warning hum every frame until time runs out or conditions change. Locked static
 * dictionaries share session versions, network pull sessions and hard-pull cooldowns between that
 * loop and incoming network syncs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// All state is static, so every session on this client shares the caches, locks and
    /// dictionaries declared here, and sessions tell each other apart only by trigger ID and
    /// version.
    /// </summary>
    internal static class RtiTetherManager
    {
        /// <summary>
        /// Keys of the effect-data string written by BuildEffectData and read by
        /// TryParseEffectData. Lookup ignores case, but both sides must use the same key text or
        /// the receiver falls back to its own option defaults for that value.
        /// </summary>
        private const string EffectDataLengthKey = "len";
        private const string EffectDataTeleportDistanceKey = "tele";
        private const string EffectDataEdgePullKey = "edge";
        private const string EffectDataTumblePullKey = "pull";
        private const string EffectDataHumVolumeKey = "hum";
        private const string EffectDataGracePeriodKey = "grace";
        private const string EffectDataVisualHeightOffsetKey = "vheight";
        private const string EffectDataVisualDistanceKey = "vdist";
        private const string EffectDataPlayerDonutKey = "donut";
        private const string EffectDataLinksKey = "links";

        /// <summary>
        /// Tension is the distance between the players divided by the tether length. From 0.40 the
        /// edge pull and the hum start rising, and they reach full at 0.92, where a hard pull is
        /// attempted. Example: length 10 and distance 7 give tension 0.7 and a warning level of
        /// (0.7 − 0.40) / (0.92 − 0.40) ≈ 0.58.
        /// </summary>
        private const float WarningTensionStart = 0.40f;
        private const float HardPullTriggerTension = 0.92f;
        /// <summary>
        /// Minimum gap between hard pulls for one pair key, and between forced tumbles inside one
        /// local session.
        /// </summary>
        private const float TumbleCooldownSeconds = 0.45f;
        /// <summary>
        /// Break visual timing. Opacity fades from 1 to 0.015 over 0.35 s. In the last 0.70 s
        /// before the break ends, two pulses flash back up to 0.70 opacity.
        /// </summary>
        private const float TetherBreakFadeSeconds = 0.35f;
        private const float TetherBrokenOpacityFactor = 0.015f;
        private const float TetherReactivationFlashOpacityFactor = 0.70f;
        private const float TetherReactivationFlashLeadSeconds = 0.70f;
        private const int TetherReactivationFlashCount = 2;

        /// <summary>
        /// The hum clip is 1 s of mono audio at 22050 Hz, which makes 22050 samples.
        /// </summary>
        private const int HumSampleRate = 22050;
        private const float HumClipDuration = 1.00f;

        /// <summary>
        /// Asset names tried in this order when loading the intersection material; the first one
        /// found is copied into a new instance.
        /// </summary>
        private static readonly string[] TetherIntersectionMaterialAssetFallbackNames = new string[]
        {
            "RTI_TetherIntersection",
            "RTI_TimezonesIntersection",
            "RTI_TetherIntersectionMaterial",
            "RTI_TimezonesIntersectionMaterial"
        };

        /// <summary>
        /// Loaded directly if none of the names in the list above resolves.
        /// </summary>
        private const string TetherIntersectionMaterialAssetName = "RTI_TimezonesIntersection";

        /// <summary>
        /// Side count of the shared tube mesh. It also caps the number of lightning branches and
        /// sets the cap vertices of beam lines.
        /// </summary>
        private const int TetherTubeSideCount = 16;

        /// <summary>
        /// Torus resolution for player rings: 48 segments around the ring and 10 around the tube.
        /// That gives 49 × 11 = 539 vertices and 48 × 10 × 6 = 2880 triangle indices per ring.
        /// </summary>
        private const int TetherRingMajorSegmentCount = 48;

        private const int TetherRingMinorSegmentCount = 10;

        /// <summary>
        /// Upward weight mixed into the flat break direction, and the lift added above a teleport
        /// destination before the player is moved there.
        /// </summary>
        private const float TetherBreakUpwardDirectionWeight = 0.55f;
        private const float TeleportLandingVerticalOffset = 0.25f;

        /// <summary>
        /// Intersection-material opacities at low and high tension. The same pair sets the alpha
        /// range of the laser texture and the alpha ceilings of branches and endpoint spheres. The
        /// multiplier enlarges the intersection spheres relative to the plain endpoint glows.
        /// </summary>
        private const float TetherIntersectionBaseOpacity = 0.18f;
        private const float TetherIntersectionOutlineOpacity = 1.00f;
        private const float TetherIntersectionEndpointScaleMultiplier = 1.35f;

        // Standing anchor height, used instead of head or hand positions.
        private const float TetherStandingAnchorHeight = 0.75f;

        // Visual-only smoothing sharpness.
        private const float TetherVisualFollowSharpness = 45f;
        /// <summary>
        /// A smoothed visual point jumps straight to its target once either end is more than 3 m
        /// away, so a teleport shows as a jump instead of a long slide.
        /// </summary>
        private const float TetherVisualSnapDistance = 3f;
        /// <summary>
        /// Incremented by CancelAllSessions under SessionLock. Each running session captures it at
        /// start and leaves its loop once the value differs.
        /// </summary>
        private static int cancellationGeneration;

        /// <summary>
        /// CacheLock guards the alive-player count. RandomLock serialises use of the shared
        /// System.Random, which is not thread-safe. SessionLock guards the generation counter and
        /// both session dictionaries below.
        /// </summary>
        private static readonly object CacheLock = new object();
        private static readonly System.Random Random = new System.Random();
        private static readonly object RandomLock = new object();
        private static readonly object SessionLock = new object();
        /// <summary>
        /// Per trigger ID, the pull session registered by a running local loop; incoming network
        /// hard pulls are validated against it. Keys ignore case.
        /// </summary>
        private static readonly Dictionary<string, NetworkPullSession> NetworkPullSessions = new Dictionary<string, NetworkPullSession>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per trigger ID, the latest session version. A loop keeps running only while its own
        /// version is the stored one, so starting the same trigger again retires the older loop on
        /// its next frame.
        /// </summary>
        private static readonly Dictionary<string, int> ActiveSessionVersions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        private static readonly object TetherHardPullNetworkLock = new object();
        /// <summary>
        /// Both dictionaries use BuildTetherHardPullKey. The first holds the time until which
        /// another hard pull for that pair is refused. The second holds the time until which a
        /// break visual received from the network should show.
        /// </summary>
        private static readonly Dictionary<string, float> TetherHardPullNetworkCooldowns = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, float> ExternalTetherHardPullVisuals = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Accepts a network hard pull only when all of these hold: a local session exists for the
        /// trigger, has not expired, is past its grace period, is still the current version, and
        /// contains a link between the two actors. On success the outputs are the strength and
        /// grace period stored locally, not the values sent with the sync.
        /// </summary>
        internal static bool TryValidateNetworkPull(string triggerId, int first, int second, out float strength, out float gracePeriod)
        {
            strength = 0f; gracePeriod = 0f;
            lock (SessionLock)
            {
                // Any missing, expired, still-in-grace or superseded session rejects the pull
                // before the links are checked.
                if (!NetworkPullSessions.TryGetValue(triggerId, out var session) || session == null || session.Expires <= Time.time || Time.time < session.PullsAllowedAt || !IsSessionVersionCurrent(triggerId, session.Version)) return false;
                // Actor order does not matter: the pair is matched both ways round.
                foreach (var link in session.Links)
                    if ((link.FirstActor == first && link.SecondActor == second) || (link.FirstActor == second && link.SecondActor == first))
                    { strength = session.Settings.TumblePullStrength; gracePeriod = session.Settings.ActivationGracePeriod; return true; }
            }
            return false;
        }

        /// <summary>
        /// Ends every session without holding references to their coroutines. Clearing the versions
        /// makes IsSessionVersionCurrent false, and the bumped generation is seen by each running
        /// loop, which then leaves its loop and cleans up in its finally block.
        /// </summary>
        public static void CancelAllSessions(string reason)
        {
            // The generation bump also stops sessions with a blank trigger ID, which the version
            // check always treats as current.
            lock (SessionLock) { cancellationGeneration++; ActiveSessionVersions.Clear(); NetworkPullSessions.Clear(); }
            lock (TetherHardPullNetworkLock) { TetherHardPullNetworkCooldowns.Clear(); ExternalTetherHardPullVisuals.Clear(); }
            // Clears any tumble state the tether may have forced on the local player.
            ClearLocalTetherTumbleState();
            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value) Plugin.Log.LogInfo("RTI Tether sessions cancelled.\n  Reason: " + reason);
        }

        private static UnityEngine.GameObject runtimeObject;
        private static int cachedAlivePlayerCount;
        private static float cachedAlivePlayerUpdateTime = -999f;
        private static UnityEngine.AudioClip cachedHumClip;
        private static UnityEngine.Texture2D cachedLaserTexture;
        private static UnityEngine.Mesh cachedTetherTubeMesh;

        /// <summary>
        /// Creates one hidden object that survives scene loads and carries the controller that
        /// refreshes the alive-player cache every 0.5 s. Unity's null test also returns true for a
        /// destroyed object, so a destroyed runtime is recreated on the next call. Failures are
        /// only logged.
        /// </summary>
        public static void EnsureRuntime()
        {
            try
            {
                if (runtimeObject != null)
                {
                    return;
                }

                runtimeObject = new UnityEngine.GameObject("RTI Tether Runtime");
                // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes;
                // DontDestroyOnLoad keeps it across scene loads.
                runtimeObject.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(runtimeObject);
                runtimeObject.AddComponent<RtiTetherRuntimeController>();
                // Fills the cache at once instead of waiting for the controller's first Update.
                UpdateAlivePlayerCacheOnMainThread();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("RTI Tether runtime could not be created: " + ex.Message);
            }
        }

        /// <summary>
        /// Makes sure the runtime exists and builds the shared resources before the first session
        /// needs them.
        /// </summary>
        internal static void PrewarmResources()
        {
            EnsureRuntime();

            // Each getter stores its result in a static cache, so these calls build the shared
            // texture, tube mesh and hum clip once and keep them.
            GetLaserBeamTexture();
            GetTetherTubeMesh();
            GetHumClip();

            // These three materials are created only to be destroyed right away. Doing so runs the
            // shader lookups and the intersection-material bundle load ahead of the first session.
            UnityEngine.Material beamMaterial = CreateBeamMaterial();
            UnityEngine.Material endpointMaterial = CreateEndpointMaterial();
            UnityEngine.Material intersectionMaterial = CreateTetherIntersectionMaterial(new UnityEngine.Color(0.30f, 0.80f, 1f, 1f));

            if (beamMaterial != null)
            {
                UnityEngine.Object.Destroy(beamMaterial);
            }

            if (endpointMaterial != null)
            {
                UnityEngine.Object.Destroy(endpointMaterial);
            }

            if (intersectionMaterial != null)
            {
                UnityEngine.Object.Destroy(intersectionMaterial);
            }
        }

        /// <summary>
        /// Reads the count last stored by UpdateAlivePlayerCacheOnMainThread. The count is 0 before
        /// the first update and can be up to about 0.5 s old between controller refreshes.
        /// </summary>
        public static bool HasAtLeastTwoAlivePlayersCached()
        {
            lock (CacheLock)
            {
                return cachedAlivePlayerCount > 1;
            }
        }

        /// <summary>
        /// Counts the players GetAlivePlayers accepts and stores the count with the time. It reads
        /// avatars, so it belongs on Unity's main thread. Any exception leaves the previous count
        /// in place.
        /// </summary>
        public static void UpdateAlivePlayerCacheOnMainThread()
        {
            try
            {
                int count = GetAlivePlayers().Count;

                lock (CacheLock)
                {
                    cachedAlivePlayerCount = count;
                    cachedAlivePlayerUpdateTime = UnityEngine.Time.time;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Host-side entry point. Returns false for a null input, a non-host caller, or when the
        /// event was neither applied locally nor sent over the network. With fewer than two alive
        /// players, or when no links can be built, it returns true with the individual message
        /// suppressed, so the event counts as handled but skipped.
        /// </summary>
        public static bool TryExecute(EventDefinition eventDefinition, TriggerResult result, out string message)
        {
            message = "";

            if (eventDefinition == null)
            {
                message = "Tether event definition was null.";
                return false;
            }

            if (result == null)
            {
                message = "Tether trigger result was null.";
                return false;
            }

            if (!IsHostOrSingleplayer())
            {
                message = "Tether can only be executed by the host/master client.";
                return false;
            }

            EnsureRuntime();
            // Refreshes the resolver cache and the alive count so target resolution below sees the
            // current players.
            RtiTargetPlayerResolver.RefreshCacheOnMainThread(true);
            UpdateAlivePlayerCacheOnMainThread();

            List<RtiTargetPlayerInfo> alivePlayers = GetAlivePlayers();

            // Decides on the freshly gathered list, not on the cached count.
            if (alivePlayers.Count <= 1)
            {
                result.SuppressIndividualMessage = true;
                message = "Tether ignored because fewer than two alive players were available.\n  Alive players: " + alivePlayers.Count.ToString();
                return true;
            }

            // Settings are read once here from the event options and then travel inside the effect
            // data, so every receiver uses these values and not its own options.
            TetherSettings settings = new TetherSettings();
            settings.TetherLength = RtiTetherEventOptions.TetherLength;
            settings.TeleportDistance = RtiTetherEventOptions.TeleportDistance;
            settings.EdgePullStrength = RtiTetherEventOptions.EdgePullStrength;
            settings.TumblePullStrength = RtiTetherEventOptions.TumblePullStrength;
            settings.HumVolume = RtiTetherEventOptions.HumVolume;
            settings.ActivationGracePeriod = RtiTetherEventOptions.ActivationGracePeriod;
            settings.VisualHeightOffset = RtiTetherEventOptions.VisualHeightOffset;
            settings.VisualDistanceFromPlayer = RtiTetherEventOptions.VisualDistanceFromPlayer;
            settings.PlayerDonut = RtiTetherEventOptions.PlayerDonut;

            List<TetherLink> links;
            List<RtiTargetPlayerInfo> targets;
            string linkReport;

            // Fills links, the unique target list and a report explaining the choice.
            if (!TryBuildTetherLinks(eventDefinition, result, alivePlayers, settings, out links, out targets, out linkReport))
            {
                result.SuppressIndividualMessage = true;
                message = "Tether ignored because no valid player links could be built.\n  Reason: " + linkReport;
                return true;
            }

            // Example of the encoded form:
            // len=10;tele=4;edge=5;pull=20;hum=50;grace=2;vheight=0;vdist=0.5;donut=1;links=1,2,2,3.5,0,1.25.
            string effectData = BuildEffectData(settings, links);
            // Durations under 1 s are raised to 1 s. ApplyLocalFromEffectData applies the same
            // floor again.
            float duration = Math.Max(1f, eventDefinition.Duration);

            // Soft exposure is registered for 5 s longer than the tether lasts. A 30 s tether
            // registers 35 s.
            RegisterLocalSoftExposure(eventDefinition, result, targets, duration + 5f);

            // Local application and the network broadcast are attempted independently, and the
            // event counts as started if either one succeeds.
            string localApplyReason;
            bool appliedLocally = RtiPlayerEffectManager.ApplyLocalIfTargeted(
                eventDefinition.Command,
                eventDefinition.Name,
                duration,
                settings.TumblePullStrength,
                targets,
                result.User,
                result.TriggerId,
                out localApplyReason,
                effectData);

            bool networkSyncSent = RtiNetworkManager.BroadcastPlayerEffectSync(
                result,
                eventDefinition.Command,
                eventDefinition.Name,
                duration,
                settings.TumblePullStrength,
                targets,
                effectData);

            // Only the case where both paths failed is reported as a failure, together with the
            // local reason and the link report.
            if (!appliedLocally && !networkSyncSent)
            {
                message = "Tether resolved links, but was not applied locally and was not synced.\n  Targets: " + FormatTargets(targets) + "\n  Local apply reason: " + localApplyReason + "\n  Link report: " + linkReport;
                return false;
            }

            message = "Tether started."
                + "\n  Duration: " + duration.ToString("0.###")
                + "\n  Tether length: " + settings.TetherLength.ToString("0.###")
                + "\n  Teleport distance: " + settings.TeleportDistance.ToString("0.###")
                + "\n  Edge pull strength: " + settings.EdgePullStrength.ToString("0.###")
                + "\n  Pull strength: " + settings.TumblePullStrength.ToString("0.###")
                + "\n  Hum volume: " + settings.HumVolume.ToString()
                + "\n  Activation grace period: " + settings.ActivationGracePeriod.ToString("0.###")
                + "\n  Visual height offset: " + settings.VisualHeightOffset.ToString("0.###")
                + "\n  Visual distance from player: " + settings.VisualDistanceFromPlayer.ToString("0.###")
                + "\n  Player donut: " + settings.PlayerDonut.ToString()
                + "\n  Links: " + FormatLinks(links, alivePlayers)
                + "\n  Targets: " + FormatTargets(targets)
                + "\n  Link report: " + linkReport
                + "\n  Applied locally: " + appliedLocally.ToString()
                + "\n  Local apply reason: " + localApplyReason
                + "\n  Network sync sent: " + networkSyncSent.ToString();

            return true;
        }

        /// <summary>
        /// Coroutine for one tether on this client. It parses the data, waits one frame, resolves
        /// the local actor number, and teleports the local player for each link that names it as
        /// the moved actor. Only when the local actor is part of some link does it take a new
        /// session version and run the session loop inline, so the coroutine lasts as long as the
        /// session.
        /// </summary>
        public static IEnumerator ApplyLocalFromEffectData(float duration, string user, string triggerId, string source, string effectData)
        {
            // Same 1 s floor as on the host, so received durations cannot be shorter.
            duration = Math.Max(1f, duration);

            TetherSettings settings;
            List<TetherLink> links;
            string report;

            // When parsing fails nothing is moved or drawn; the failure is only logged, with the
            // raw data.
            if (!TryParseEffectData(effectData, out settings, out links, out report))
            {
                Plugin.Log.LogWarning(
                    "Tether local session could not start because effect data could not be parsed."
                    + "\n  User: " + user
                    + "\n  Trigger ID: " + triggerId
                    + "\n  Source: " + source
                    + "\n  Effect Data: " + effectData
                    + "\n  Reason: " + report);

                yield break;
            }

            // Waits one frame before reading the local actor and moving the player.
            yield return null;

            int localActor = GetLocalActorNumber();

            // Actor numbers of zero or less are treated as unresolved, matching how
            // FindPlayerByActor ignores them.
            if (localActor <= 0)
            {
                Plugin.Log.LogWarning("Tether local session could not start because local actor number could not be resolved."
                    + "\n  User: " + user
                    + "\n  Trigger ID: " + triggerId);
                yield break;
            }

            bool localActorFound = false;
            // A single pass both detects membership and performs the teleports.
            foreach (TetherLink link in links)
            {
                if (link == null)
                {
                    continue;
                }

                if (link.FirstActor == localActor || link.SecondActor == localActor)
                {
                    localActorFound = true;
                }

                // The teleport happens before the session starts, so the first frame's tension
                // already uses the new position.
                if (link.MoveActor == localActor)
                {
                    string teleportReport;
                    TryMoveLocalPlayer(link.MoveDestination, out teleportReport);

                    if (Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogInfo("Tether moved local linked player near anchor.\n  Trigger ID: " + triggerId + "\n  Destination: " + link.MoveDestination.ToString() + "\n  Report: " + teleportReport);
                    }
                }
            }

            // A client whose actor is in no link draws nothing for this tether.
            if (!localActorFound)
            {
                yield break;
            }

            // Taking a new version retires any older loop still running for the same trigger ID.
            int sessionVersion = BeginSessionVersion(triggerId);
            yield return RunLocalTetherSession(duration, user, triggerId, source, settings, links, localActor, sessionVersion);
        }

        /// <summary>
        /// Increments and stores the version for the trigger ID, starting at 1. A blank ID gets 0
        /// and is never stored, so sessions with a blank ID are not retired by newer ones.
        /// </summary>
        private static int BeginSessionVersion(string triggerId)
        {
            if (string.IsNullOrWhiteSpace(triggerId))
            {
                return 0;
            }

            lock (SessionLock)
            {
                int version;

                if (!ActiveSessionVersions.TryGetValue(triggerId, out version))
                {
                    version = 0;
                }

                version++;
                ActiveSessionVersions[triggerId] = version;
                return version;
            }
        }

        /// <summary>
        /// True when the stored version equals the given one. A blank ID always counts as current.
        /// A missing entry, after EndSessionVersion or CancelAllSessions, counts as not current.
        /// </summary>
        private static bool IsSessionVersionCurrent(string triggerId, int sessionVersion)
        {
            if (string.IsNullOrWhiteSpace(triggerId))
            {
                return true;
            }

            lock (SessionLock)
            {
                int currentVersion;
                return ActiveSessionVersions.TryGetValue(triggerId, out currentVersion)
                    && currentVersion == sessionVersion;
            }
        }

        /// <summary>
        /// Removes the entry only if it still holds this session's version, so a loop that was
        /// replaced does not erase its successor's version.
        /// </summary>
        private static void EndSessionVersion(string triggerId, int sessionVersion)
        {
            if (string.IsNullOrWhiteSpace(triggerId))
            {
                return;
            }

            lock (SessionLock)
            {
                int currentVersion;

                if (ActiveSessionVersions.TryGetValue(triggerId, out currentVersion)
                    && currentVersion == sessionVersion)
                {
                    ActiveSessionVersions.Remove(triggerId);
                }
            }
        }

        /// <summary>
        /// Per-frame loop for one tether. Each frame it checks that the session is current and that
        /// the level generation, the cancellation generation and the playable level are unchanged.
        /// It then draws every link. For links containing the local actor it applies an edge pull,
        /// or, at high tension, a hard pull that breaks the beam visual, broadcasts a sync and
        /// tumbles the local player. However the loop ends, the finally block destroys what was
        /// created and removes this session's shared entries.
        /// </summary>
        private static IEnumerator RunLocalTetherSession(
            float duration,
            string user,
            string triggerId,
            string source,
            TetherSettings settings,
            List<TetherLink> links,
            int localActor,
            int sessionVersion)
        {
            float endTime = Time.time + duration;
            // Pulls stay off for the grace period, at least 0.1 s. The same time is stored for
            // network pulls below, so incoming hard pulls are rejected during it too.
            float nextPullAllowedTime = Time.time + Mathf.Max(0.1f, settings.ActivationGracePeriod);
            // −999 lets the first tumble happen without waiting.
            float nextTumbleTime = -999f;
            // Compared every frame; a change, such as a level reload, ends the session.
            int levelGeneration = RtiPlayerEffectLifecycle.CaptureLevelGeneration();

            int localCancellationGeneration;
            lock (SessionLock)
            {
                localCancellationGeneration = cancellationGeneration;
            }

            string expectedLevelName;
            string playableReport;
            // Captures the level name at start. The loop stops when a later snapshot fails or
            // names a different level.
            RtiPlayableLevelGate.TryGetSnapshot(out expectedLevelName, out playableReport);
            RtiTimezonesManager.EnsureTimezonesCameraDepthTexture();
            // One visual is created per link, including links the local player is not part of, so
            // every tether of this event is drawn.
            List<LocalTetherVisual> visuals = CreateVisuals(links, settings);
            UnityEngine.GameObject humObject = CreateLocalHumObject(out UnityEngine.AudioSource humSource);

            Plugin.Log.LogInfo(
                "Tether local session started."
                + "\n  User: " + user
                + "\n  Trigger ID: " + triggerId
                + "\n  Source: " + source
                + "\n  Duration: " + duration.ToString("0.###")
                + "\n  Local actor: " + localActor.ToString()
                + "\n  Link count: " + links.Count.ToString());

            try
            {
                lock (SessionLock)
                {
                    // Registering here lets TryValidateNetworkPull accept hard pulls that other
                    // clients send for these links. Restarting with the same trigger ID overwrites
                    // the entry with the newer version.
                    NetworkPullSessions[triggerId] = new NetworkPullSession
                    {
                        Version = sessionVersion,
                        Expires = endTime,
                        PullsAllowedAt = nextPullAllowedTime,
                        Links = links,
                        Settings = settings
                    };
                }

            while (Time.time < endTime)
            {
                // A newer session for the same trigger, or a cancel that cleared the versions,
                // makes this false.
                bool sessionIsCurrent = IsSessionVersionCurrent(triggerId, sessionVersion);
                bool gameplayConditionsChanged =
                    !sessionIsCurrent
                    || !RtiPlayerEffectLifecycle.IsLevelGenerationCurrent(levelGeneration);

                if (gameplayConditionsChanged)
                {
                    break;
                }

                // Read under the lock because CancelAllSessions increments the counter under the
                // same lock.
                lock (SessionLock)
                {
                    if (localCancellationGeneration != cancellationGeneration)
                    {
                        break;
                    }
                }

                string currentLevelName;
                string ignoredReport;

                if (!RtiPlayableLevelGate.TryGetSnapshot(out currentLevelName, out ignoredReport)
                    || !string.Equals(expectedLevelName, currentLevelName, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                // Fetched once per frame and shared by all links.
                List<RtiTargetPlayerInfo> allPlayers = RtiTargetPlayerResolver.GetAllPlayers();
                float highestTension = 0f;
                Vector3 pullImpulse = Vector3.zero;
                bool tumbleRequested = false;

                foreach (LocalTetherVisual visual in visuals)
                {
                    if (visual == null || visual.Link == null)
                    {
                        continue;
                    }

                    RtiTargetPlayerInfo first = FindPlayerByActor(allPlayers, visual.Link.FirstActor);
                    RtiTargetPlayerInfo second = FindPlayerByActor(allPlayers, visual.Link.SecondActor);

                    if (first == null
                        || second == null
                        || first.Avatar == null
                        || second.Avatar == null
                        || first.IsDead
                        || second.IsDead
                        || RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(first.Avatar)
                        || RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(second.Avatar))
                    {
                        // Any dead, missing or invalid player in any link ends the whole session,
                        // not just that link. The finally block still cleans up.
                        yield break;
                    }

                    PlayerAvatar firstAvatar = first.Avatar;
                    PlayerAvatar secondAvatar = second.Avatar;
                    // Logic points drive tension and pull direction. Visual points are smoothed
                    // separately and used only for drawing.
                    Vector3 firstPosition = GetTetherLogicPoint(firstAvatar);
                    Vector3 secondPosition = GetTetherLogicPoint(secondAvatar);

                    Vector3 firstVisualTarget = GetTetherVisualPoint(firstAvatar);
                    Vector3 secondVisualTarget = GetTetherVisualPoint(secondAvatar);
                    // Smoothing state lives on the visual, so each link follows its own two
                    // players.
                    SmoothTetherVisualPoints(visual, firstVisualTarget, secondVisualTarget, out firstVisualTarget, out secondVisualTarget);

                    // The player rings are drawn on the smoothed points raised by the height offset.
                    Vector3 firstVisualPosition = firstVisualTarget + (Vector3.up * settings.VisualHeightOffset);
                    Vector3 secondVisualPosition = secondVisualTarget + (Vector3.up * settings.VisualHeightOffset);

                    // The beam ends move inward by the donut distance.
                    ApplyTetherVisualEndpointOffsets(
                        firstVisualTarget,
                        secondVisualTarget,
                        settings.VisualDistanceFromPlayer,
                        settings.VisualHeightOffset,
                        out firstVisualTarget,
                        out secondVisualTarget);

                    // Tension uses the unsmoothed logic points. A tether length of 0.01 or less
                    // counts as fully taut (1). Values above 1 are possible; they are clamped only
                    // where colours and sizes are derived.
                    float currentLength = Vector3.Distance(firstPosition, secondPosition);
                    float normalizedTension = settings.TetherLength <= 0.01f
                        ? 1f
                        : currentLength / settings.TetherLength;

                    // Order matters: a break received from the network is applied first, then this
                    // frame's opacity is computed, then the beam is drawn with it.
                    ApplyExternalBreakVisualIfNeeded(triggerId, visual);
                    UpdateVisualOpacityState(visual);
                    UpdateVisual(
                        visual,
                        firstVisualPosition,
                        secondVisualPosition,
                        firstVisualTarget,
                        secondVisualTarget,
                        normalizedTension,
                        settings.TetherLength,
                        settings.VisualDistanceFromPlayer);

                    // During the grace period beams are drawn but no pull is applied.
                    if (Time.time < nextPullAllowedTime)
                    {
                        continue;
                    }

                    // Links without the local actor are only drawn; each client pulls only its own
                    // player.
                    if (localActor != visual.Link.FirstActor && localActor != visual.Link.SecondActor)
                    {
                        continue;
                    }

                    PlayerAvatar localAvatar = localActor == visual.Link.FirstActor ? firstAvatar : secondAvatar;
                    PlayerAvatar otherAvatar = localActor == visual.Link.FirstActor ? secondAvatar : firstAvatar;

                    Vector3 localPosition = GetTetherLogicPoint(localAvatar);
                    Vector3 otherPosition = GetTetherLogicPoint(otherAvatar);
                    Vector3 direction = otherPosition - localPosition;

                    // Players at almost the same point give no usable direction, so that link
                    // applies no pull this frame.
                    if (direction.sqrMagnitude < 0.001f)
                    {
                        continue;
                    }

                    direction.Normalize();

                    // InverseLerp clamps, so the warning level is 0 below tension 0.40 and 1 from
                    // 0.92 up.
                    float warningTension = Mathf.InverseLerp(
                        WarningTensionStart,
                        HardPullTriggerTension,
                        normalizedTension);

                    // The hum follows the highest warning level among this client's links.
                    highestTension = Mathf.Max(highestTension, Mathf.Clamp01(warningTension));

                    // At tension 0.92 or more a hard pull is attempted. If the pair's local
                    // lockout or shared cooldown blocks it, a full-strength edge pull is applied
                    // instead. Example: length 10 and distance 9.5 give 0.95.
                    if (normalizedTension >= HardPullTriggerTension)
                    {
                        // Tumble and violent pull can only be started once per tether pair per interval.
                        if (Time.time >= visual.NextHardPullAllowedTime
                            && TryBeginTetherHardPullNetworkCooldown(triggerId, visual.Link.FirstActor, visual.Link.SecondActor, TumbleCooldownSeconds))
                        {
                            // The pair is locked out for the grace period, at least 0.1 s, and the
                            // beam stays broken until then.
                            visual.NextHardPullAllowedTime = Time.time + Mathf.Max(0.1f, settings.ActivationGracePeriod);

                            TriggerVisualBreak(visual, visual.NextHardPullAllowedTime);
                            // The shared cooldown key started just above also makes this client
                            // drop a copy of the same pull arriving from the other member within
                            // 0.45 s.
                            RtiNetworkManager.BroadcastTetherHardPullSync(
                                triggerId,
                                visual.Link.FirstActor,
                                visual.Link.SecondActor,
                                settings.TumblePullStrength,
                                settings.ActivationGracePeriod);

                            tumbleRequested = true;
                            Vector3 visualBreakDirection = BuildTetherBreakDirection(
                                localPosition,
                                otherPosition);
                            // Break directions from several links are summed here and normalised
                            // after the loop.
                            pullImpulse += visualBreakDirection;

                            continue;
                        }

                        // Runs only when the hard pull was refused; it pulls at the full edge
                        // strength toward the other player.
                        if (settings.EdgePullStrength > 0f)
                        {
                            ApplyLocalPull(localAvatar, direction, settings.EdgePullStrength, false);
                        }
                    }
                    else if (warningTension > 0f && settings.EdgePullStrength > 0f)
                    {
                        ApplyLocalPull(localAvatar, direction, settings.EdgePullStrength * warningTension, false);
                    }
                }

                // Non-zero only on frames where at least one hard pull started.
                if (pullImpulse.sqrMagnitude > 0.001f)
                {
                    // The forced tumble and the violent pull act on PlayerAvatar.instance.
                    PlayerAvatar localAvatar = PlayerAvatar.instance;

                    if (localAvatar != null)
                    {
                        Vector3 tumbleDirection = pullImpulse.normalized;

                        // At most one forced tumble every 0.45 s within this session, even when
                        // several links break close together.
                        if (tumbleRequested && Time.time - nextTumbleTime >= TumbleCooldownSeconds)
                        {
                            ForceLocalTumble(localAvatar, tumbleDirection, settings.TumblePullStrength);
                            nextTumbleTime = Time.time;
                        }

                        // The violent pull is applied with the tumble strength on each frame that
                        // started a hard pull.
                        ApplyLocalPull(localAvatar, tumbleDirection, settings.TumblePullStrength, true);
                    }
                }

                UpdateHum(humObject, humSource, highestTension, settings.HumVolume);
                yield return null;
            }
            }
            finally
            {
                foreach (LocalTetherVisual visual in visuals)
                {
                    if (visual == null)
                    {
                        continue;
                    }

                    // Each ring has its own mesh asset, which must be destroyed explicitly. The
                    // tubes share the cached mesh, which is kept.
                    DestroyTetherRingMesh(visual.FirstCoreRing);
                    DestroyTetherRingMesh(visual.FirstGlowRing);
                    DestroyTetherRingMesh(visual.FirstOuterGlowRing);
                    DestroyTetherRingMesh(visual.FirstIntersectionRing);

                    DestroyTetherRingMesh(visual.SecondCoreRing);
                    DestroyTetherRingMesh(visual.SecondGlowRing);
                    DestroyTetherRingMesh(visual.SecondOuterGlowRing);
                    DestroyTetherRingMesh(visual.SecondIntersectionRing);

                    // Destroying the root also removes its child tubes, rings, lines and spheres.
                    if (visual.Object != null)
                    {
                        UnityEngine.Object.Destroy(visual.Object);
                    }

                    // The intersection material is a per-link instance, so it is destroyed with
                    // its link.
                    if (visual.IntersectionMaterial != null)
                    {
                        UnityEngine.Object.Destroy(visual.IntersectionMaterial);
                    }
                }

                if (humObject != null)
                {
                    UnityEngine.Object.Destroy(humObject);
                }

                // Clears any tumble this session forced, however the loop ended.
                ClearLocalTetherTumbleState();

                lock (SessionLock)
                {
                    NetworkPullSession storedSession;

                    // Removes the pull session only if it is still this loop's, so a newer session
                    // for the same trigger keeps its entry.
                    if (NetworkPullSessions.TryGetValue(triggerId, out storedSession)
                        && storedSession != null
                        && storedSession.Version == sessionVersion)
                    {
                        NetworkPullSessions.Remove(triggerId);
                    }
                }

                // Runs after the pull session is removed and uses the same version test, so a
                // successor's state stays intact.
                EndSessionVersion(triggerId, sessionVersion);

                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo("Tether local session ended.\n  Trigger ID: " + triggerId);
                }
            }
        }

        /// <summary>
        /// Chooses who is tethered and where the moved player of each link lands. A single target
        /// is paired with the nearest other alive player, who is moved near it. Several targets are
        /// shuffled and paired in order, and the second of each pair is moved near the first. An
        /// odd last player is linked to the last pair's moved player and placed relative to that
        /// player's planned destination. Example with shuffled A, B, C, D, E: A–B (B moves), C–D (D
        /// moves), D–E (E moves near D's destination).
        /// </summary>
        private static bool TryBuildTetherLinks(EventDefinition eventDefinition, TriggerResult result, List<RtiTargetPlayerInfo> alivePlayers, TetherSettings settings, out List<TetherLink> links, out List<RtiTargetPlayerInfo> targets, out string report)
        {
            links = new List<TetherLink>();
            targets = new List<RtiTargetPlayerInfo>();
            report = "";

            if (alivePlayers == null || alivePlayers.Count <= 1)
            {
                report = "Fewer than two alive players were supplied.";
                return false;
            }

            List<RtiTargetPlayerInfo> resolvedTargets;
            string targetReport;

            // With AllPlayers handling every alive player becomes a target and the resolver is
            // skipped.
            if (UsesAllPlayersHandling(eventDefinition))
            {
                resolvedTargets = new List<RtiTargetPlayerInfo>(alivePlayers);
                targetReport = "Tether AllPlayers handling selected every alive player so odd-player chain construction cannot omit the final player.";
            }
            else
            {
                resolvedTargets = RtiTargetPlayerResolver.ResolveTargets(
                    RtiTargetCategory.Event,
                    eventDefinition.MultiplayerHandling,
                    result.OriginActorNumber,
                    false,
                    out targetReport);

                // Resolver results are reduced to entries from the alive list, so dead or unknown
                // players drop out and positions come from the alive list.
                resolvedTargets = FilterAliveAndKnown(resolvedTargets, alivePlayers);
            }

            // If nothing survives filtering, the first alive player becomes the sole target, so a
            // tether still starts.
            if (resolvedTargets.Count == 0)
            {
                resolvedTargets = new List<RtiTargetPlayerInfo>();
                resolvedTargets.Add(alivePlayers[0]);
                targetReport += " Resolver returned no live targets, so the first alive player was used.";
            }

            if (resolvedTargets.Count <= 1)
            {
                // The list has exactly one entry here, since the empty case was just replaced.
                RtiTargetPlayerInfo first = resolvedTargets[0];
                RtiTargetPlayerInfo nearest = FindNearestOtherPlayer(first, alivePlayers);

                if (nearest == null)
                {
                    report = "No nearest other player could be found for " + first.PlayerName + ".";
                    return false;
                }

                // The nearest player is both the second end and the one moved, placed relative to
                // the first player's position.
                links.Add(BuildLink(first, nearest, nearest, settings.TeleportDistance));
                AddUniqueTarget(targets, first);
                AddUniqueTarget(targets, nearest);

                report = "Single-target Tether selected " + first.PlayerName + " and nearest player " + nearest.PlayerName + ". Target reason: " + targetReport;
                return true;
            }

            // The shuffle decides who pairs with whom, so repeated triggers produce different
            // pairings.
            List<RtiTargetPlayerInfo> ordered = ShufflePlayers(resolvedTargets);
            TetherLink lastLink = null;
            RtiTargetPlayerInfo lastPaired = null;

            // Pairs indices (0,1), (2,3) and so on. With an odd count the last index is left for
            // the block below.
            for (int i = 0; i + 1 < ordered.Count; i += 2)
            {
                RtiTargetPlayerInfo first = ordered[i];
                RtiTargetPlayerInfo second = ordered[i + 1];

                TetherLink link = BuildLink(first, second, second, settings.TeleportDistance);
                links.Add(link);
                lastLink = link;
                lastPaired = second;

                AddUniqueTarget(targets, first);
                AddUniqueTarget(targets, second);
            }

            bool usedExtraNearestLink = false;

            if (ordered.Count % 2 == 1)
            {
                RtiTargetPlayerInfo extra = ordered[ordered.Count - 1];
                RtiTargetPlayerInfo anchor = lastPaired;
                // Anchors at the last pair's planned destination, matching where that player will
                // stand after the teleport, not where it stands now.
                Vector3 nearestAnchorPosition = lastLink == null ? Vector3.zero : lastLink.MoveDestination;

                if (anchor == null || lastLink == null)
                {
                    anchor = FindNearestOtherPlayer(extra, alivePlayers);

                    if (anchor != null)
                    {
                        nearestAnchorPosition = anchor.Position;
                    }
                }

                if (anchor != null)
                {
                    // The anchor is the first end and the extra player is both the second end and
                    // the one moved.
                    links.Add(BuildLinkFromAnchorPosition(
                        anchor,
                        extra,
                        extra,
                        nearestAnchorPosition,
                        settings.TeleportDistance));

                    AddUniqueTarget(targets, anchor);
                    AddUniqueTarget(targets, extra);
                    usedExtraNearestLink = true;
                }
            }

            // Only possible when an odd extra player found no anchor; with two or more targets at
            // least one pair link exists.
            if (links.Count == 0)
            {
                report = "No pair links were built from " + resolvedTargets.Count.ToString() + " resolved targets.";
                return false;
            }

            report = "AllPlayers-style Tether built " + links.Count.ToString() + " link(s) from " + resolvedTargets.Count.ToString() + " resolved players."
                + (usedExtraNearestLink ? " The final unpaired player was attached to the moved member of the last pair and placed relative to that player's planned destination." : "")
                + " Target reason: " + targetReport;

            return true;
        }

        /// <summary>
        /// Explicit AllPlayers returns true and any other explicit option returns false. Default
        /// defers to the plugin's default setting, and if reading that setting throws, AllPlayers
        /// is assumed.
        /// </summary>
        private static bool UsesAllPlayersHandling(EventDefinition eventDefinition)
        {
            if (eventDefinition == null)
            {
                return false;
            }

            MultiplayerHandlingOption handling = eventDefinition.MultiplayerHandling;

            if (handling == MultiplayerHandlingOption.AllPlayers)
            {
                return true;
            }

            if (handling != MultiplayerHandlingOption.Default)
            {
                return false;
            }

            try
            {
                return Plugin.DefaultEventSpawnHandling.Value == MultiplayerDefaultHandlingOption.AllPlayers;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Anchors the destination at the first player's current position.
        /// </summary>
        private static TetherLink BuildLink(RtiTargetPlayerInfo first, RtiTargetPlayerInfo second, RtiTargetPlayerInfo movedPlayer, float teleportDistance)
        {
            return BuildLinkFromAnchorPosition(first, second, movedPlayer, first.Position, teleportDistance);
        }

        /// <summary>
        /// Plans where movedPlayer should land: along the flat direction from the anchor toward the
        /// second player, at the teleport distance (minimum 0.5), at the anchor's height. The
        /// resolver searches between 0.65× and 1.35× that distance, and if it finds no spot the raw
        /// point is used unchecked. Example: distance 4 gives a target 4 m away and a search band
        /// of 2.6 to 5.4 m.
        /// </summary>
        private static TetherLink BuildLinkFromAnchorPosition(RtiTargetPlayerInfo first, RtiTargetPlayerInfo second, RtiTargetPlayerInfo movedPlayer, Vector3 anchorPosition, float teleportDistance)
        {
            Vector3 direction = second.Position - anchorPosition;
            // Height is ignored for the direction, so players on different floors still get a
            // horizontal offset.
            direction.y = 0f;

            // Coincident players get a random flat direction instead of a zero vector.
            if (direction.sqrMagnitude < 0.001f)
            {
                direction = PickRandomFlatDirection();
            }
            else
            {
                direction.Normalize();
            }

            float clampedTeleportDistance = Mathf.Max(0.5f, teleportDistance);
            Vector3 desired = anchorPosition + (direction * clampedTeleportDistance);
            desired.y = anchorPosition.y;
            // For a small distance such as 0.3, the clamp makes 0.5, and the band becomes 0.5 to
            // 0.75 because the maximum is kept at least 0.25 above the minimum.
            float minTargetDistance = Mathf.Max(0.5f, clampedTeleportDistance * 0.65f);
            float maxTargetDistance = Mathf.Max(minTargetDistance + 0.25f, clampedTeleportDistance * 1.35f);
            Vector3 destination = desired;
            string destinationReport;

            // The resolver may write a different point into destination before failing, so the
            // fallback resets it to desired.
            if (!RtiTeleportDestinationResolver.TryFindDestinationNearDesired(anchorPosition, desired, minTargetDistance, maxTargetDistance, out destination, out destinationReport))
            {
                destination = desired;
            }

            TetherLink link = new TetherLink();
            link.FirstActor = first.ActorNumber;
            link.SecondActor = second.ActorNumber;
            link.MoveActor = movedPlayer.ActorNumber;
            link.MoveDestination = destination;

            return link;
        }

        /// <summary>
        /// Keeps players that have an avatar whose object is active in the hierarchy, are not
        /// marked dead, and have a positive actor number. Links and FindPlayerByActor depend on
        /// that positive actor number.
        /// </summary>
        private static List<RtiTargetPlayerInfo> GetAlivePlayers()
        {
            List<RtiTargetPlayerInfo> all = RtiTargetPlayerResolver.GetAllPlayers();
            List<RtiTargetPlayerInfo> alive = new List<RtiTargetPlayerInfo>();

            foreach (RtiTargetPlayerInfo player in all)
            {
                if (player == null || player.Avatar == null)
                {
                    continue;
                }

                if (!player.Avatar.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (player.IsDead)
                {
                    continue;
                }

                if (player.ActorNumber <= 0)
                {
                    continue;
                }

                alive.Add(player);
            }

            return alive;
        }

        /// <summary>
        /// Maps each selected player to its entry in the alive list, first by actor number and then
        /// by avatar instance. Unknown or dead players are dropped and duplicates collapse. Returns
        /// an empty list if either input is null.
        /// </summary>
        private static List<RtiTargetPlayerInfo> FilterAliveAndKnown(List<RtiTargetPlayerInfo> selectedPlayers, List<RtiTargetPlayerInfo> alivePlayers)
        {
            List<RtiTargetPlayerInfo> result = new List<RtiTargetPlayerInfo>();

            if (selectedPlayers == null || alivePlayers == null)
            {
                return result;
            }

            foreach (RtiTargetPlayerInfo selected in selectedPlayers)
            {
                if (selected == null)
                {
                    continue;
                }

                RtiTargetPlayerInfo match = FindPlayerByActor(alivePlayers, selected.ActorNumber);

                if (match == null && selected.Avatar != null)
                {
                    match = FindPlayerByAvatar(alivePlayers, selected.Avatar);
                }

                if (match == null)
                {
                    continue;
                }

                AddUniqueTarget(result, match);
            }

            return result;
        }

        /// <summary>
        /// Linear search by straight-line distance, including height. It skips the anchor itself by
        /// actor number (when positive) or by avatar instance. Ties keep the earlier player, and
        /// the result is null when no other player exists.
        /// </summary>
        private static RtiTargetPlayerInfo FindNearestOtherPlayer(RtiTargetPlayerInfo anchor, List<RtiTargetPlayerInfo> players)
        {
            if (anchor == null || players == null)
            {
                return null;
            }

            RtiTargetPlayerInfo nearest = null;
            float nearestDistance = float.MaxValue;

            foreach (RtiTargetPlayerInfo player in players)
            {
                if (player == null)
                {
                    continue;
                }

                if (player.ActorNumber > 0 && player.ActorNumber == anchor.ActorNumber)
                {
                    continue;
                }

                if (player.Avatar != null && anchor.Avatar != null && player.Avatar.GetInstanceID() == anchor.Avatar.GetInstanceID())
                {
                    continue;
                }

                float distance = Vector3.Distance(anchor.Position, player.Position);

                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = player;
                }
            }

            return nearest;
        }

        private static RtiTargetPlayerInfo PickRandomExistingTarget(List<RtiTargetPlayerInfo> targets, RtiTargetPlayerInfo exclude)
        {
            if (targets == null || targets.Count == 0)
            {
                return null;
            }

            List<RtiTargetPlayerInfo> candidates = new List<RtiTargetPlayerInfo>();

            foreach (RtiTargetPlayerInfo target in targets)
            {
                if (target == null)
                {
                    continue;
                }

                if (exclude != null && target.ActorNumber > 0 && target.ActorNumber == exclude.ActorNumber)
                {
                    continue;
                }

                candidates.Add(target);
            }

            if (candidates.Count == 0)
            {
                return null;
            }

            lock (RandomLock)
            {
                return candidates[Random.Next(candidates.Count)];
            }
        }

        /// <summary>
        /// Fisher–Yates shuffle of a copy, so the caller's list is untouched. A null list gives an
        /// empty result. The whole shuffle runs under RandomLock.
        /// </summary>
        private static List<RtiTargetPlayerInfo> ShufflePlayers(List<RtiTargetPlayerInfo> players)
        {
            List<RtiTargetPlayerInfo> copy = new List<RtiTargetPlayerInfo>();

            if (players != null)
            {
                copy.AddRange(players);
            }

            lock (RandomLock)
            {
                // Each position i swaps with a random index from 0 to i inclusive, which gives
                // every ordering the same chance.
                for (int i = copy.Count - 1; i > 0; i--)
                {
                    int swapIndex = Random.Next(i + 1);
                    RtiTargetPlayerInfo tmp = copy[i];
                    copy[i] = copy[swapIndex];
                    copy[swapIndex] = tmp;
                }
            }

            return copy;
        }

        /// <summary>
        /// For each target with an avatar, records a soft-event attribution with the death tracker.
        /// Nothing is registered when any argument is null.
        /// </summary>
        private static void RegisterLocalSoftExposure(EventDefinition eventDefinition, TriggerResult result, List<RtiTargetPlayerInfo> targets, float duration)
        {
            if (eventDefinition == null || result == null || targets == null)
            {
                return;
            }

            foreach (RtiTargetPlayerInfo target in targets)
            {
                if (target == null || target.Avatar == null)
                {
                    continue;
                }

                TriggerAttributionRecord record = new TriggerAttributionRecord();
                record.ObjectName = "Soft Event: " + eventDefinition.Name;
                record.TriggerId = result.TriggerId;
                record.User = result.User;
                record.Source = result.Source;
                record.TriggerKind = result.TriggerKind;
                record.Effect = eventDefinition.Command;
                record.Command = eventDefinition.Command;
                record.DisplayName = eventDefinition.Name;
                record.Category = "event-soft";
                record.SpawnedAtUtc = DateTime.UtcNow;

                // The exposure lasts at least 5 s, whatever duration is passed.
                RtiDeathTracker.RegisterSoftEventExposure(target.Avatar, record, Math.Max(5f, duration));
            }
        }

        /// <summary>
        /// Builds one hidden root per link, holding three beam tubes, twelve lightning lines,
        /// optional intersection parts, optional player rings and two endpoint spheres. Parts that
        /// fail to build are left null, and every later update skips null parts.
        /// </summary>
        private static List<LocalTetherVisual> CreateVisuals(List<TetherLink> links, TetherSettings settings)
        {
            List<LocalTetherVisual> visuals = new List<LocalTetherVisual>();

            if (links == null)
            {
                return visuals;
            }

            // One beam material and one endpoint material are shared by all links of this session.
            // The intersection material is a new instance per link because its colour is tuned
            // every frame.
            UnityEngine.Material beamMaterial = CreateBeamMaterial();
            UnityEngine.Material endpointMaterial = CreateEndpointMaterial();

            foreach (TetherLink link in links)
            {
                if (link == null)
                {
                    continue;
                }

                UnityEngine.GameObject root = new UnityEngine.GameObject("RTI Tether Energy Beam " + link.FirstActor.ToString() + "-" + link.SecondActor.ToString());
                root.hideFlags = UnityEngine.HideFlags.HideAndDontSave;

                // The tubes differ only in diameter and colour, which are set per frame through
                // property blocks on the shared material.
                TetherTubeVisual outerGlowTube = CreateBeamTube(root.transform, "RTI Tether Outer Glow Tube", beamMaterial);
                TetherTubeVisual glowTube = CreateBeamTube(root.transform, "RTI Tether Energy Glow Tube", beamMaterial);
                TetherTubeVisual coreTube = CreateBeamTube(root.transform, "RTI Tether Energy Core Tube", beamMaterial);
                List<UnityEngine.LineRenderer> branchLines = CreateLightningBranchLines(root.transform, beamMaterial, 12);
                UnityEngine.Color intersectionColor = new UnityEngine.Color(0.28f, 1f, 0.92f, 0.86f);
                UnityEngine.Material intersectionMaterial = CreateTetherIntersectionMaterial(intersectionColor);
                TetherTubeVisual intersectionTube = null;

                // Without the intersection asset the link has no intersection tube, rings or
                // spheres.
                if (intersectionMaterial != null)
                {
                    intersectionTube = CreateBeamTube(root.transform, "RTI Tether Intersection Tube", intersectionMaterial);
                }

                TetherRingVisual firstOuterGlowRing = null;
                TetherRingVisual firstGlowRing = null;
                TetherRingVisual firstCoreRing = null;
                TetherRingVisual firstIntersectionRing = null;

                TetherRingVisual secondOuterGlowRing = null;
                TetherRingVisual secondGlowRing = null;
                TetherRingVisual secondCoreRing = null;
                TetherRingVisual secondIntersectionRing = null;

                // Rings exist only with PlayerDonut. Their radius is the visual distance, the same
                // amount that moves the beam ends inward, so each beam starts at its ring.
                if (settings.PlayerDonut)
                {
                    float ringRadius = settings.VisualDistanceFromPlayer;

                    firstOuterGlowRing = CreatePlayerRing(root.transform, "RTI Tether Player Outer Glow Ring " + link.FirstActor.ToString(), beamMaterial, ringRadius);
                    firstGlowRing = CreatePlayerRing(root.transform, "RTI Tether Player Glow Ring " + link.FirstActor.ToString(), beamMaterial, ringRadius);
                    firstCoreRing = CreatePlayerRing(root.transform, "RTI Tether Player Core Ring " + link.FirstActor.ToString(), beamMaterial, ringRadius);
                    firstIntersectionRing = intersectionMaterial == null ? null : CreatePlayerRing(root.transform, "RTI Tether Player Intersection Ring " + link.FirstActor.ToString(), intersectionMaterial, ringRadius);

                    secondOuterGlowRing = CreatePlayerRing(root.transform, "RTI Tether Player Outer Glow Ring " + link.SecondActor.ToString(), beamMaterial, ringRadius);
                    secondGlowRing = CreatePlayerRing(root.transform, "RTI Tether Player Glow Ring " + link.SecondActor.ToString(), beamMaterial, ringRadius);
                    secondCoreRing = CreatePlayerRing(root.transform, "RTI Tether Player Core Ring " + link.SecondActor.ToString(), beamMaterial, ringRadius);
                    secondIntersectionRing = intersectionMaterial == null ? null : CreatePlayerRing(root.transform, "RTI Tether Player Intersection Ring " + link.SecondActor.ToString(), intersectionMaterial, ringRadius);
                }

                // The endpoint spheres mark the inward-offset beam ends, not the players
                // themselves.
                UnityEngine.GameObject firstEndpoint = CreateEndpointGlow("RTI Tether Endpoint " + link.FirstActor.ToString(), endpointMaterial, root.transform);
                UnityEngine.GameObject secondEndpoint = CreateEndpointGlow("RTI Tether Endpoint " + link.SecondActor.ToString(), endpointMaterial, root.transform);
                UnityEngine.GameObject firstIntersectionEndpoint = intersectionMaterial == null ? null : CreateEndpointGlow("RTI Tether Intersection Endpoint " + link.FirstActor.ToString(), intersectionMaterial, root.transform);
                UnityEngine.GameObject secondIntersectionEndpoint = intersectionMaterial == null ? null : CreateEndpointGlow("RTI Tether Intersection Endpoint " + link.SecondActor.ToString(), intersectionMaterial, root.transform);

                LocalTetherVisual visual = new LocalTetherVisual();
                visual.Link = link;
                visual.Object = root;
                visual.CoreTube = coreTube;
                visual.GlowTube = glowTube;
                visual.OuterGlowTube = outerGlowTube;
                visual.IntersectionTube = intersectionTube;
                visual.FirstCoreRing = firstCoreRing;
                visual.FirstGlowRing = firstGlowRing;
                visual.FirstOuterGlowRing = firstOuterGlowRing;
                visual.FirstIntersectionRing = firstIntersectionRing;
                visual.SecondCoreRing = secondCoreRing;
                visual.SecondGlowRing = secondGlowRing;
                visual.SecondOuterGlowRing = secondOuterGlowRing;
                visual.SecondIntersectionRing = secondIntersectionRing;
                visual.IntersectionMaterial = intersectionMaterial;
                visual.BranchLines = branchLines;
                visual.FirstEndpoint = firstEndpoint;
                visual.SecondEndpoint = secondEndpoint;
                visual.FirstIntersectionEndpoint = firstIntersectionEndpoint;
                visual.SecondIntersectionEndpoint = secondIntersectionEndpoint;
                // A random phase per link keeps the pulsing and lightning of different links out
                // of step.
                visual.Phase = UnityEngine.Random.Range(0f, 100f);

                visuals.Add(visual);
            }

            return visuals;
        }

        /// <summary>
        /// Tries additive particle shaders first, then plainer ones, and returns null when none
        /// exist or anything throws. Callers accept a null material and then leave the renderer's
        /// default material in place.
        /// </summary>
        private static UnityEngine.Material CreateBeamMaterial()
        {
            try
            {
                UnityEngine.Shader shader = UnityEngine.Shader.Find("Legacy Shaders/Particles/Additive");

                if (shader == null)
                {
                    shader = UnityEngine.Shader.Find("Particles/Additive");
                }

                if (shader == null)
                {
                    shader = UnityEngine.Shader.Find("Mobile/Particles/Additive");
                }

                if (shader == null)
                {
                    shader = UnityEngine.Shader.Find("Sprites/Default");
                }

                if (shader == null)
                {
                    shader = UnityEngine.Shader.Find("Unlit/Color");
                }

                if (shader == null)
                {
                    return null;
                }

                UnityEngine.Material material = new UnityEngine.Material(shader);
                material.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
                // Near-white with slight transparency; the real tint comes per renderer through
                // property blocks.
                SetMaterialColor(material, new UnityEngine.Color(1f, 1f, 1f, 0.96f), 3.4f);

                UnityEngine.Texture2D texture = GetLaserBeamTexture();

                if (texture != null)
                {
                    try
                    {
                        // The laser texture is applied only to shaders that declare _MainTex.
                        if (material.HasProperty("_MainTex"))
                        {
                            material.SetTexture("_MainTex", texture);
                        }
                    }
                    catch
                    {
                    }
                }

                return material;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies the first bundle material found, so each caller owns an instance it may change
        /// and must destroy. The copy gets the base look at full opacity and zero tension. Returns
        /// null when no asset is found or loading throws.
        /// </summary>
        private static UnityEngine.Material CreateTetherIntersectionMaterial(UnityEngine.Color tetherColor)
        {
            try
            {
                UnityEngine.Material sourceMaterial = null;
                string resolvedAssetName = "";

                // Blank names in the list are skipped rather than looked up.
                foreach (string assetName in TetherIntersectionMaterialAssetFallbackNames)
                {
                    if (string.IsNullOrWhiteSpace(assetName))
                    {
                        continue;
                    }

                    sourceMaterial = RepoAssets.LoadAssetExact<UnityEngine.Material>(assetName);

                    if (sourceMaterial != null)
                    {
                        resolvedAssetName = assetName;
                        break;
                    }
                }

                // Final direct attempt using the original shipped name in case the
                // fallback list above is later edited by accident.
                if (sourceMaterial == null)
                {
                    sourceMaterial = RepoAssets.LoadAssetExact<UnityEngine.Material>(TetherIntersectionMaterialAssetName);

                    if (sourceMaterial != null)
                    {
                        resolvedAssetName = TetherIntersectionMaterialAssetName;
                    }
                }

                // A missing asset is logged only with extended logging; links then carry no
                // intersection parts.
                if (sourceMaterial == null)
                {
                    if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogInfo(
                            "Tether intersection material was not found in the asset bundle. Tried asset names: "
                            + string.Join(", ", TetherIntersectionMaterialAssetFallbackNames)
                            + ". The Tether beam will continue without its depth-intersection tube.");
                    }

                    return null;
                }

                UnityEngine.Material materialInstance = new UnityEngine.Material(sourceMaterial);
                materialInstance.name = "RTI Tether Intersection Material Instance";
                materialInstance.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
                ConfigureTetherIntersectionMaterial(materialInstance, tetherColor, 1f, 0f);

                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                {
                    string shaderName = materialInstance.shader == null ? "unknown" : materialInstance.shader.name;
                    Plugin.Log.LogInfo(
                        "Tether intersection material loaded and applied to the dedicated 3D intersection tube."
                        + "\n  Asset: " + resolvedAssetName
                        + "\n  Source material: " + sourceMaterial.name
                        + "\n  Shader: " + shaderName);
                }

                return materialInstance;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Failed to load Tether intersection material from the asset bundle: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Derives colours and shader parameters from tension clamped to 0–1 and multiplies every
        /// alpha by the opacity factor. At tension 0 the base alpha is 0.18 × 0.72 ≈ 0.13, the
        /// intersection outline 0.78 and the rim 0.18; at tension 1 they are 0.18, 1.0 and 0.42.
        /// Properties the shader lacks are skipped.
        /// </summary>
        private static void ConfigureTetherIntersectionMaterial(UnityEngine.Material material, UnityEngine.Color tetherColor, float opacityFactor, float normalizedTension)
        {
            if (material == null)
            {
                return;
            }

            try
            {
                float fade = Mathf.Clamp01(opacityFactor);
                float tension = Mathf.Clamp01(normalizedTension);

                UnityEngine.Color baseColor = tetherColor;
                baseColor.a = Mathf.Lerp(TetherIntersectionBaseOpacity * 0.72f, TetherIntersectionBaseOpacity, tension) * fade;

                // The outline moves toward white as tension rises, from 20% to 46% white.
                UnityEngine.Color intersectionColor = UnityEngine.Color.Lerp(
                    tetherColor,
                    UnityEngine.Color.white,
                    Mathf.Lerp(0.20f, 0.46f, tension));

                intersectionColor.a = Mathf.Lerp(0.78f, TetherIntersectionOutlineOpacity, tension) * fade;

                UnityEngine.Color rimColor = UnityEngine.Color.Lerp(
                    tetherColor,
                    UnityEngine.Color.white,
                    0.18f);

                rimColor.a = Mathf.Lerp(TetherIntersectionBaseOpacity, 0.42f, tension) * fade;

                SetTetherMaterialColorIfPresent(material, "_Color", baseColor);
                SetTetherMaterialColorIfPresent(material, "_IntersectionColor", intersectionColor);
                SetTetherMaterialColorIfPresent(material, "_RimColor", rimColor);

                // Width, power, noise and scroll speed all rise with tension, so a taut tether
                // looks busier.
                SetTetherMaterialFloatIfPresent(material, "_IntersectionWidth", Mathf.Lerp(0.30f, 0.52f, tension));
                SetTetherMaterialFloatIfPresent(material, "_IntersectionPower", Mathf.Lerp(1.20f, 1.75f, tension));
                SetTetherMaterialFloatIfPresent(material, "_RimPower", 1.75f);
                SetTetherMaterialFloatIfPresent(material, "_NoiseStrength", Mathf.Lerp(0.08f, 0.18f, tension));
                SetTetherMaterialFloatIfPresent(material, "_NoiseScale", Mathf.Lerp(5.5f, 8.5f, tension));
                SetTetherMaterialFloatIfPresent(material, "_ScrollSpeed", Mathf.Lerp(0.65f, 1.25f, tension));

                // Draw after the beam so the outline is still visible.
                material.renderQueue = 3030;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets a colour only when the shader declares the property, and swallows errors so a
        /// missing or odd property never interrupts a frame.
        /// </summary>
        private static void SetTetherMaterialColorIfPresent(UnityEngine.Material material, string propertyName, UnityEngine.Color color)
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

        /// <summary>
        /// Float counterpart of the colour setter, with the same skip-if-absent behaviour.
        /// </summary>
        private static void SetTetherMaterialFloatIfPresent(UnityEngine.Material material, string propertyName, float value)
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
        /// Builds once a 64×8 white texture whose alpha is highest on the centre rows, lower toward
        /// the top and bottom, and slightly lower toward both ends. For the outermost row the
        /// falloff is about 0.56, which gives alpha near 0.47 mid-row and about 0.30 at the ends.
        /// </summary>
        private static UnityEngine.Texture2D GetLaserBeamTexture()
        {
            if (cachedLaserTexture != null)
            {
                return cachedLaserTexture;
            }

            try
            {
                int width = 64;
                int height = 8;
                UnityEngine.Texture2D texture = new UnityEngine.Texture2D(width, height, UnityEngine.TextureFormat.RGBA32, false);
                texture.name = "RTI Tether Laser Beam Texture";
                texture.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
                texture.wrapMode = UnityEngine.TextureWrapMode.Repeat;
                texture.filterMode = UnityEngine.FilterMode.Bilinear;

                for (int y = 0; y < height; y++)
                {
                    // 0 at the vertical centre and close to 1 at the outer rows, because rows are
                    // sampled at their middles.
                    float centreDistance = Mathf.Abs(((y + 0.5f) / height) - 0.5f) * 2f;
                    float lineFalloff = Mathf.Pow(1f - Mathf.Clamp01(centreDistance), 0.28f);

                    for (int x = 0; x < width; x++)
                    {
                        float along = x / (float)(width - 1);
                        float taper = Mathf.Sin(along * Mathf.PI);
                        float value = Mathf.Pow(lineFalloff, 1.8f);
                        // The taper factor runs from 0.65 at the ends to 1 at the centre, so the
                        // ends dim to 65% of the centre alpha.
                        float alpha = Mathf.Clamp01(Mathf.Lerp(TetherIntersectionBaseOpacity, TetherIntersectionOutlineOpacity, value) * Mathf.Lerp(0.65f, 1f, taper));
                        texture.SetPixel(x, y, new UnityEngine.Color(1f, 1f, 1f, alpha));
                    }
                }

                // Apply(false, true) uploads without recalculating mipmaps and makes the texture
                // no longer readable from script, dropping its CPU copy.
                texture.Apply(false, true);
                cachedLaserTexture = texture;
                return cachedLaserTexture;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Endpoint material: opaque-style unlit shader first, falling back to sprite or additive
        /// shaders. It is tinted teal with emission 3.2 where supported. Returns null on failure.
        /// </summary>
        private static UnityEngine.Material CreateEndpointMaterial()
        {
            try
            {
                UnityEngine.Shader shader = UnityEngine.Shader.Find("Unlit/Color");

                if (shader == null)
                {
                    shader = UnityEngine.Shader.Find("Sprites/Default");
                }

                if (shader == null)
                {
                    shader = UnityEngine.Shader.Find("Legacy Shaders/Particles/Additive");
                }

                if (shader == null)
                {
                    return null;
                }

                UnityEngine.Material material = new UnityEngine.Material(shader);
                material.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
                SetMaterialColor(material, new UnityEngine.Color(0.45f, 1f, 0.94f, 0.96f), 3.2f);
                return material;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds once an open cylinder of unit diameter and unit height centred on the origin
        /// along Y. Its 16 sides use 17 vertex columns (the seam is duplicated for UVs), which
        /// gives 34 vertices and 96 triangle indices. Tubes are shaped by scaling this shared mesh,
        /// so it must never be edited for one tube.
        /// </summary>
        private static UnityEngine.Mesh GetTetherTubeMesh()
        {
            if (cachedTetherTubeMesh != null)
            {
                return cachedTetherTubeMesh;
            }

            try
            {
                // Sides never go below 6, even if the constant is lowered.
                int sides = Mathf.Max(6, TetherTubeSideCount);
                int ringVertexCount = sides + 1;
                UnityEngine.Vector3[] vertices = new UnityEngine.Vector3[ringVertexCount * 2];
                UnityEngine.Vector3[] normals = new UnityEngine.Vector3[vertices.Length];
                UnityEngine.Vector2[] uv = new UnityEngine.Vector2[vertices.Length];
                int[] triangles = new int[sides * 6];

                for (int i = 0; i <= sides; i++)
                {
                    float normalizedSide = i / (float)sides;
                    float angle = normalizedSide * Mathf.PI * 2f;
                    float x = Mathf.Cos(angle) * 0.5f;
                    float z = Mathf.Sin(angle) * 0.5f;
                    UnityEngine.Vector3 outward = new UnityEngine.Vector3(x, 0f, z).normalized;
                    int lowerIndex = i * 2;
                    int upperIndex = lowerIndex + 1;

                    // Even indices hold the bottom rim at y −0.5 and odd indices the top rim at y
                    // +0.5.
                    vertices[lowerIndex] = new UnityEngine.Vector3(x, -0.5f, z);
                    vertices[upperIndex] = new UnityEngine.Vector3(x, 0.5f, z);
                    normals[lowerIndex] = outward;
                    normals[upperIndex] = outward;
                    // U runs along the tube length and V around it, so the laser texture stretches
                    // along the beam.
                    uv[lowerIndex] = new UnityEngine.Vector2(0f, normalizedSide);
                    uv[upperIndex] = new UnityEngine.Vector2(1f, normalizedSide);
                }

                // Two triangles per side join column i to column i+1.
                for (int i = 0; i < sides; i++)
                {
                    int triangleIndex = i * 6;
                    int lowerIndex = i * 2;
                    int upperIndex = lowerIndex + 1;
                    int nextLowerIndex = lowerIndex + 2;
                    int nextUpperIndex = lowerIndex + 3;

                    triangles[triangleIndex] = lowerIndex;
                    triangles[triangleIndex + 1] = upperIndex;
                    triangles[triangleIndex + 2] = nextLowerIndex;
                    triangles[triangleIndex + 3] = nextLowerIndex;
                    triangles[triangleIndex + 4] = upperIndex;
                    triangles[triangleIndex + 5] = nextUpperIndex;
                }

                UnityEngine.Mesh mesh = new UnityEngine.Mesh();
                mesh.name = "RTI Tether Shared Tube Mesh";
                mesh.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
                mesh.vertices = vertices;
                mesh.normals = normals;
                mesh.uv = uv;
                mesh.triangles = triangles;
                mesh.RecalculateBounds();
                cachedTetherTubeMesh = mesh;
                return cachedTetherTubeMesh;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Creates a child object with the shared mesh, no shadows and no probes. It starts
        /// inactive and is shown by UpdateBeamTube once its ends are known. Returns null if the
        /// mesh is unavailable or anything throws.
        /// </summary>
        private static TetherTubeVisual CreateBeamTube(UnityEngine.Transform parent, string objectName, UnityEngine.Material material)
        {
            try
            {
                UnityEngine.Mesh mesh = GetTetherTubeMesh();

                if (mesh == null)
                {
                    return null;
                }

                UnityEngine.GameObject tubeObject = new UnityEngine.GameObject(string.IsNullOrWhiteSpace(objectName) ? "RTI Tether Beam Tube" : objectName);
                tubeObject.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
                tubeObject.transform.SetParent(parent, false);

                UnityEngine.MeshFilter filter = tubeObject.AddComponent<UnityEngine.MeshFilter>();
                filter.sharedMesh = mesh;

                UnityEngine.MeshRenderer renderer = tubeObject.AddComponent<UnityEngine.MeshRenderer>();
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

                if (material != null)
                {
                    renderer.sharedMaterial = material;
                }

                tubeObject.SetActive(false);

                TetherTubeVisual visual = new TetherTubeVisual();
                visual.Object = tubeObject;
                visual.Renderer = renderer;
                return visual;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the colour through the tube's own property block, so the shared material stays
        /// unchanged. Both _Color and _TintColor are set because the fallback shaders name their
        /// tint differently. Emission is the colour times the multiplier, with alpha kept.
        /// </summary>
        private static void SetTubeRendererColor(TetherTubeVisual tube, UnityEngine.Color color, float emissionMultiplier)
        {
            if (tube == null || tube.Renderer == null)
            {
                return;
            }

            UnityEngine.MaterialPropertyBlock block = tube.PropertyBlock;
            block.Clear();
            block.SetColor("_Color", color);
            block.SetColor("_TintColor", color);
            block.SetColor("_EmissionColor", new UnityEngine.Color(
                color.r * emissionMultiplier,
                color.g * emissionMultiplier,
                color.b * emissionMultiplier,
                color.a));
            tube.Renderer.SetPropertyBlock(block);
        }

        /// <summary>
        /// Places the unit tube between two points: its centre at the midpoint, local Y turned onto
        /// the segment, Y scale equal to the length and X/Z scale equal to the diameter (at least
        /// 0.002). Segments shorter than 0.01 hide the tube. Example: ends 2 m apart with diameter
        /// 0.03 give scale (0.03, 2, 0.03).
        /// </summary>
        private static void UpdateBeamTube(
            TetherTubeVisual tube,
            UnityEngine.Vector3 firstPosition,
            UnityEngine.Vector3 secondPosition,
            float diameter,
            UnityEngine.Color color,
            float emissionMultiplier,
            bool updateColor)
        {
            if (tube == null || tube.Object == null || tube.Renderer == null)
            {
                return;
            }

            UnityEngine.Vector3 delta = secondPosition - firstPosition;
            float length = delta.magnitude;

            if (length < 0.01f)
            {
                tube.Object.SetActive(false);
                return;
            }

            if (!tube.Object.activeSelf)
            {
                tube.Object.SetActive(true);
            }

            UnityEngine.Transform transform = tube.Object.transform;
            transform.position = UnityEngine.Vector3.Lerp(firstPosition, secondPosition, 0.5f);
            transform.rotation = UnityEngine.Quaternion.FromToRotation(UnityEngine.Vector3.up, delta / length);

            float safeDiameter = Mathf.Max(0.002f, diameter);
            transform.localScale = new UnityEngine.Vector3(safeDiameter, length, safeDiameter);

            tube.Renderer.enabled = true;

            // The intersection tube passes false, since its colour comes from its own material
            // instance.
            if (updateColor)
            {
                SetTubeRendererColor(tube, color, emissionMultiplier);
            }
        }

        /// <summary>
        /// Creates a torus with its own dynamic mesh. Triangle indices are fixed here.
        /// UpdateTetherRingMesh fills the vertices before the triangles are assigned, since Unity
        /// rejects indices that point past the current vertex count. Returns null on failure.
        /// </summary>
        private static TetherRingVisual CreatePlayerRing(UnityEngine.Transform parent, string objectName, UnityEngine.Material material, float radius)
        {
            try
            {
                UnityEngine.GameObject ringObject = new UnityEngine.GameObject(string.IsNullOrWhiteSpace(objectName) ? "RTI Tether Player Ring" : objectName);
                ringObject.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
                ringObject.transform.SetParent(parent, false);

                UnityEngine.Mesh mesh = new UnityEngine.Mesh();
                mesh.name = objectName + " Mesh";
                mesh.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
                // Marked dynamic because the vertices are rewritten whenever the radius or
                // thickness changes.
                mesh.MarkDynamic();

                UnityEngine.MeshFilter filter = ringObject.AddComponent<UnityEngine.MeshFilter>();
                filter.sharedMesh = mesh;

                UnityEngine.MeshRenderer renderer = ringObject.AddComponent<UnityEngine.MeshRenderer>();
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

                if (material != null)
                {
                    renderer.sharedMaterial = material;
                }

                int majorSegments = TetherRingMajorSegmentCount;
                int minorSegments = TetherRingMinorSegmentCount;
                int minorVertexCount = minorSegments + 1;
                int vertexCount = (majorSegments + 1) * minorVertexCount;
                int indexCount = majorSegments * minorSegments * 6;
                int[] triangles = new int[indexCount];
                int tri = 0;

                for (int major = 0; major < TetherRingMajorSegmentCount; major++)
                {
                    for (int minor = 0; minor < TetherRingMinorSegmentCount; minor++)
                    {
                        // Vertices are laid out in rows of 11 per major step, so the next row's
                        // matching vertex is 11 further on.
                        int current = (major * minorVertexCount) + minor;
                        int next = ((major + 1) * minorVertexCount) + minor;
                        int currentNext = current + 1;
                        int nextNext = next + 1;

                        triangles[tri++] = current;
                        triangles[tri++] = currentNext;
                        triangles[tri++] = next;

                        triangles[tri++] = currentNext;
                        triangles[tri++] = nextNext;
                        triangles[tri++] = next;
                    }
                }

                TetherRingVisual visual = new TetherRingVisual();
                visual.Object = ringObject;
                visual.Mesh = mesh;
                visual.Renderer = renderer;
                visual.Vertices = new UnityEngine.Vector3[vertexCount];
                visual.Normals = new UnityEngine.Vector3[vertexCount];
                visual.Uv = new UnityEngine.Vector2[vertexCount];
                // The initial thickness is 0.02, replaced on the first UpdatePlayerRing call.
                UpdateTetherRingMesh(visual, radius, 0.02f);
                mesh.triangles = triangles;
                mesh.RecalculateBounds();
                ringObject.SetActive(false);
                return visual;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Shows the ring centred on the given point with no rotation and unit scale, because its
        /// size is built into the mesh vertices. It rebuilds those only on change, and sets colour
        /// through the ring's property block when updateColor is true.
        /// </summary>
        private static void UpdatePlayerRing(
            TetherRingVisual ring,
            UnityEngine.Vector3 centre,
            float radius,
            float diameter,
            UnityEngine.Color color,
            float emissionMultiplier,
            bool updateColor)
        {
            if (ring == null || ring.Object == null || ring.Mesh == null || ring.Renderer == null)
            {
                return;
            }

            if (!ring.Object.activeSelf)
            {
                ring.Object.SetActive(true);
            }

            UnityEngine.Transform transform = ring.Object.transform;
            transform.position = centre;
            transform.rotation = UnityEngine.Quaternion.identity;
            transform.localScale = UnityEngine.Vector3.one;
            UpdateTetherRingMesh(ring, radius, diameter);

            ring.Renderer.enabled = true;

            if (updateColor)
            {
                UnityEngine.MaterialPropertyBlock block = ring.PropertyBlock;
                block.Clear();
                block.SetColor("_Color", color);
                block.SetColor("_TintColor", color);
                block.SetColor("_EmissionColor", new UnityEngine.Color(
                    color.r * emissionMultiplier,
                    color.g * emissionMultiplier,
                    color.b * emissionMultiplier,
                    color.a));
                ring.Renderer.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// Rebuilds the torus only when the radius or tube diameter changed by at least 0.0001. The
        /// ring lies flat: each major step points outward in XZ, and the minor circle mixes that
        /// outward direction with world up. The radius is floored at 0.05 and the tube
        /// half-thickness at 0.001. Example: radius 0.5 and diameter 0.04 give a ring whose tube
        /// centre is 0.5 m from the middle and 0.02 thick on each side.
        /// </summary>
        private static void UpdateTetherRingMesh(TetherRingVisual ring, float radius, float diameter)
        {
            if (ring == null || ring.Mesh == null)
            {
                return;
            }

            float safeRadius = Mathf.Max(0.05f, radius);
            float half = Mathf.Max(0.001f, diameter * 0.5f);

            // The stored diameter is the raw value, while the radius is compared after its floor.
            if (Mathf.Abs(ring.LastRadius - safeRadius) < 0.0001f
                && Mathf.Abs(ring.LastDiameter - diameter) < 0.0001f)
            {
                return;
            }

            int index = 0;

            for (int major = 0; major <= TetherRingMajorSegmentCount; major++)
            {
                float majorT = major / (float)TetherRingMajorSegmentCount;
                float majorAngle = majorT * Mathf.PI * 2f;

                Vector3 outward = new Vector3(
                    Mathf.Cos(majorAngle),
                    0f,
                    Mathf.Sin(majorAngle));

                Vector3 majorPosition = outward * safeRadius;

                for (int minor = 0; minor <= TetherRingMinorSegmentCount; minor++)
                {
                    float minorT = minor / (float)TetherRingMinorSegmentCount;
                    float minorAngle = minorT * Mathf.PI * 2f;

                    // The unit offset around the tube, used both for the vertex position and as
                    // its normal.
                    Vector3 localOffset =
                        outward * Mathf.Cos(minorAngle)
                        + Vector3.up * Mathf.Sin(minorAngle);

                    ring.Vertices[index] = majorPosition + localOffset * half;
                    ring.Normals[index] = localOffset.normalized;
                    ring.Uv[index] = new Vector2(majorT, minorT);
                    index++;
                }
            }

            ring.Mesh.vertices = ring.Vertices;
            ring.Mesh.normals = ring.Normals;
            ring.Mesh.uv = ring.Uv;
            ring.Mesh.RecalculateBounds();
            ring.LastRadius = safeRadius;
            ring.LastDiameter = diameter;
        }

        /// <summary>
        /// Only the mesh needs explicit destruction; the ring object goes with its parent root.
        /// </summary>
        private static void DestroyTetherRingMesh(TetherRingVisual ring)
        {
            if (ring == null || ring.Mesh == null)
            {
                return;
            }

            UnityEngine.Object.Destroy(ring.Mesh);
            ring.Mesh = null;
        }

        /// <summary>
        /// World-space line renderer turned to face the camera, two points, texture stretched end
        /// to end, no shadows. Returns null on failure.
        /// </summary>
        private static UnityEngine.LineRenderer CreateBeamLine(UnityEngine.Transform parent, string objectName, UnityEngine.Material material, float baseWidth)
        {
            try
            {
                UnityEngine.GameObject lineObject = new UnityEngine.GameObject(string.IsNullOrWhiteSpace(objectName) ? "RTI Tether Beam Line" : objectName);
                lineObject.hideFlags = UnityEngine.HideFlags.HideAndDontSave;

                if (parent != null)
                {
                    lineObject.transform.SetParent(parent, false);
                }

                UnityEngine.LineRenderer line = lineObject.AddComponent<UnityEngine.LineRenderer>();
                line.positionCount = 2;
                line.useWorldSpace = true;

                line.widthMultiplier = Mathf.Max(0.001f, baseWidth);
                line.numCapVertices = TetherTubeSideCount;
                line.numCornerVertices = 2;
                line.textureMode = UnityEngine.LineTextureMode.Stretch;
                line.alignment = UnityEngine.LineAlignment.View;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;

                if (material != null)
                {
                    line.material = material;
                }

                line.enabled = true;
                return line;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Creates up to 16 disabled three-point lines for lightning arcs; UpdateLightningBranches
        /// enables them frame by frame.
        /// </summary>
        private static List<UnityEngine.LineRenderer> CreateLightningBranchLines(UnityEngine.Transform parent, UnityEngine.Material material, int count)
        {
            List<UnityEngine.LineRenderer> lines = new List<UnityEngine.LineRenderer>();
            // Negative counts become 0 and counts above the tube side count become 16.
            int clampedCount = Mathf.Clamp(count, 0, TetherTubeSideCount);

            for (int i = 0; i < clampedCount; i++)
            {
                UnityEngine.LineRenderer branch = CreateBeamLine(parent, "RTI Tether Lightning Branch " + (i + 1).ToString(), material, 0.018f);

                if (branch == null)
                {
                    continue;
                }

                branch.positionCount = 3;
                branch.numCapVertices = 4;
                branch.enabled = false;
                lines.Add(branch);
            }

            return lines;
        }

        /// <summary>
        /// A sphere primitive scaled to 0.16 with its collider removed, so the glow takes no part
        /// in physics. Returns null on failure.
        /// </summary>
        private static UnityEngine.GameObject CreateEndpointGlow(string objectName, UnityEngine.Material material, UnityEngine.Transform parent)
        {
            try
            {
                UnityEngine.GameObject endpoint = UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Sphere);
                endpoint.name = string.IsNullOrWhiteSpace(objectName) ? "RTI Tether Endpoint" : objectName;
                endpoint.hideFlags = UnityEngine.HideFlags.HideAndDontSave;

                if (parent != null)
                {
                    // worldPositionStays is true here, unlike the tubes and rings, but the
                    // position is overwritten every frame anyway.
                    endpoint.transform.SetParent(parent, true);
                }

                endpoint.transform.localScale = UnityEngine.Vector3.one * 0.16f;

                UnityEngine.Collider collider = endpoint.GetComponent<UnityEngine.Collider>();

                if (collider != null)
                {
                    UnityEngine.Object.Destroy(collider);
                }

                UnityEngine.Renderer renderer = endpoint.GetComponent<UnityEngine.Renderer>();

                if (renderer != null)
                {
                    if (material != null)
                    {
                        renderer.sharedMaterial = material;
                    }

                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                }

                return endpoint;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Applies a colour to every common tint property and enables emission where the shader has
        /// it. Each step has its own try, so one unsupported property does not stop the rest.
        /// </summary>
        private static void SetMaterialColor(UnityEngine.Material material, UnityEngine.Color color, float emissionMultiplier)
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

            try
            {
                if (material.HasProperty("_Color"))
                {
                    material.SetColor("_Color", color);
                }
            }
            catch
            {
            }

            try
            {
                if (material.HasProperty("_TintColor"))
                {
                    material.SetColor("_TintColor", color);
                }
            }
            catch
            {
            }

            try
            {
                if (material.HasProperty("_EmissionColor"))
                {
                    material.EnableKeyword("_EMISSION");
                    // Emission is the colour scaled by the multiplier, with alpha kept, so
                    // brighter beams glow harder.
                    material.SetColor("_EmissionColor", new UnityEngine.Color(color.r * emissionMultiplier, color.g * emissionMultiplier, color.b * emissionMultiplier, color.a));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handles a hard pull broadcast by another client. It acts only for the local member of
        /// the pair, ignores its own broadcasts, requires a valid local session, and accepts one
        /// copy per pair key within 0.45 s. It then schedules the beam's break visual for the
        /// running loop and tumbles the local player, pulling it toward the other player and
        /// upward.
        /// </summary>
        public static void ApplyNetworkHardPullFromSync(string triggerId, int firstActor, int secondActor, float strength, float gracePeriod, int senderActor)
        {
            int localActor = GetLocalActorNumber();

            if (localActor <= 0)
            {
                return;
            }

            if (senderActor == localActor)
            {
                return;
            }

            if (localActor != firstActor && localActor != secondActor)
            {
                return;
            }

            // The received strength and grace period are replaced by the values stored in the
            // local session.
            if (!TryValidateNetworkPull(triggerId, firstActor, secondActor, out strength, out gracePeriod)) return;

            // This shares the key with the local hard-pull path, so a locally triggered break and
            // an incoming copy within 0.45 s act only once.
            if (!TryBeginTetherHardPullNetworkCooldown(triggerId, firstActor, secondActor, TumbleCooldownSeconds))
            {
                // Several clients can send a copy of the same tether hard pull. Keep exactly
                // one network copy per tether/actor pair.
                return;
            }

            // The break visual lasts the grace period, at least 0.1 s.
            float visualBreakUntilTime = Time.time + Mathf.Max(0.1f, gracePeriod);

            RegisterExternalTetherHardPullVisual(triggerId, firstActor, secondActor, visualBreakUntilTime);

            List<RtiTargetPlayerInfo> players = RtiTargetPlayerResolver.GetAllPlayers();
            int otherActor = localActor == firstActor ? secondActor : firstActor;
            RtiTargetPlayerInfo other = FindPlayerByActor(players, otherActor);

            PlayerAvatar localAvatar = PlayerAvatar.instance;

            if (localAvatar == null || other == null || other.Avatar == null)
            {
                return;
            }

            Vector3 localPosition = GetTetherLogicPoint(localAvatar);
            Vector3 otherPosition = GetTetherLogicPoint(other.Avatar);
            Vector3 breakDirection = BuildTetherBreakDirection(localPosition, otherPosition);

            ForceLocalTumble(localAvatar, breakDirection, strength);
            ApplyLocalPull(localAvatar, breakDirection, strength, true);

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Network tether hard pull applied locally."
                    + "\n  Trigger ID: " + triggerId
                    + "\n  Local actor: " + localActor.ToString()
                    + "\n  Other actor: " + otherActor.ToString()
                    + "\n  Sender actor: " + senderActor.ToString()
                    + "\n  Strength: " + strength.ToString("0.###"));
            }
        }

        /// <summary>
        /// Checks and starts the pair's cooldown in one locked step. It returns false while an
        /// earlier start is still inside its window; otherwise it stores now plus the cooldown (at
        /// least 0.05 s). Expired entries are pruned first, so old pairs do not pile up.
        /// </summary>
        private static bool TryBeginTetherHardPullNetworkCooldown(
            string triggerId,
            int firstActor,
            int secondActor,
            float cooldownSeconds)
        {
            string key = BuildTetherHardPullKey(triggerId, firstActor, secondActor);
            float now = Time.time;
            float clampedCooldown = Mathf.Max(0.05f, cooldownSeconds);

            lock (TetherHardPullNetworkLock)
            {
                PruneTetherHardPullDictionaries(now);

                float nextAllowedTime;

                if (TetherHardPullNetworkCooldowns.TryGetValue(key, out nextAllowedTime)
                    && nextAllowedTime > now)
                {
                    return false;
                }

                TetherHardPullNetworkCooldowns[key] = now + clampedCooldown;
                return true;
            }
        }

        /// <summary>
        /// Stores how long the network-caused break should show, at least the fade time. The
        /// session loop picks it up through ApplyExternalBreakVisualIfNeeded.
        /// </summary>
        private static void RegisterExternalTetherHardPullVisual(
            string triggerId,
            int firstActor,
            int secondActor,
            float brokenUntilTime)
        {
            string key = BuildTetherHardPullKey(triggerId, firstActor, secondActor);

            lock (TetherHardPullNetworkLock)
            {
                ExternalTetherHardPullVisuals[key] = Mathf.Max(
                    brokenUntilTime,
                    Time.time + TetherBreakFadeSeconds);
            }
        }

        /// <summary>
        /// Applies a stored network break to this link once. An end time already applied (within
        /// 0.01 s) is not applied again, which would otherwise restart the fade every frame. It
        /// also blocks local hard pulls for the pair until that time.
        /// </summary>
        private static void ApplyExternalBreakVisualIfNeeded(string triggerId, LocalTetherVisual visual)
        {
            if (visual == null || visual.Link == null)
            {
                return;
            }

            string key = BuildTetherHardPullKey(
                triggerId,
                visual.Link.FirstActor,
                visual.Link.SecondActor);

            float brokenUntilTime;

            lock (TetherHardPullNetworkLock)
            {
                PruneTetherHardPullDictionaries(Time.time);

                if (!ExternalTetherHardPullVisuals.TryGetValue(key, out brokenUntilTime))
                {
                    return;
                }
            }

            // Entries at or past their end time are ignored, even if pruning has not yet removed
            // them.
            if (brokenUntilTime <= Time.time)
            {
                return;
            }

            if (Mathf.Abs(visual.LastExternalBreakUntilTime - brokenUntilTime) <= 0.01f)
            {
                return;
            }

            visual.LastExternalBreakUntilTime = brokenUntilTime;
            visual.NextHardPullAllowedTime = Mathf.Max(visual.NextHardPullAllowedTime, brokenUntilTime);
            TriggerVisualBreak(visual, brokenUntilTime);
        }

        /// <summary>
        /// The caller must hold TetherHardPullNetworkLock. Keys are collected first because a
        /// Dictionary cannot be changed while it is enumerated.
        /// </summary>
        private static void PruneTetherHardPullDictionaries(float now)
        {
            List<string> expiredCooldowns = null;

            foreach (KeyValuePair<string, float> pair in TetherHardPullNetworkCooldowns)
            {
                if (pair.Value > now)
                {
                    continue;
                }

                if (expiredCooldowns == null)
                {
                    expiredCooldowns = new List<string>();
                }

                expiredCooldowns.Add(pair.Key);
            }

            if (expiredCooldowns != null)
            {
                foreach (string key in expiredCooldowns)
                {
                    TetherHardPullNetworkCooldowns.Remove(key);
                }
            }

            List<string> expiredVisuals = null;

            foreach (KeyValuePair<string, float> pair in ExternalTetherHardPullVisuals)
            {
                if (pair.Value > now)
                {
                    continue;
                }

                if (expiredVisuals == null)
                {
                    expiredVisuals = new List<string>();
                }

                expiredVisuals.Add(pair.Key);
            }

            if (expiredVisuals != null)
            {
                foreach (string key in expiredVisuals)
                {
                    ExternalTetherHardPullVisuals.Remove(key);
                }
            }
        }

        /// <summary>
        /// Order-independent key: trigger "abc" with actors 5 and 2 gives "abc:2-5", the same as
        /// actors 2 and 5. The trigger ID is trimmed, and a blank one becomes "tether".
        /// </summary>
        private static string BuildTetherHardPullKey(string triggerId, int firstActor, int secondActor)
        {
            int low = Math.Min(firstActor, secondActor);
            int high = Math.Max(firstActor, secondActor);
            return (string.IsNullOrWhiteSpace(triggerId) ? "tether" : triggerId.Trim())
                + ":" + low.ToString() + "-" + high.ToString();
        }

        /// <summary>
        /// Starts the fade now and keeps the break until the later of the given time and the end of
        /// the fade.
        /// </summary>
        private static void TriggerVisualBreak(LocalTetherVisual visual, float brokenUntilTime)
        {
            if (visual == null)
            {
                return;
            }

            visual.BrokenAtTime = Time.time;
            visual.BrokenUntilTime = Mathf.Max(brokenUntilTime, Time.time + TetherBreakFadeSeconds);
            visual.VisualOpacityFactor = 1f;
        }

        /// <summary>
        /// Computes this frame's opacity. Outside a break it is 1. During a break it fades from 1
        /// to 0.015 over 0.35 s, and in the final 0.70 s a sine with two positive half-waves lifts
        /// it back up to 0.70. Example: 0.35 s before the end the flash progress is 0.5 and the
        /// sine argument 2π, so the pulse sits at 0 between the two flashes.
        /// </summary>
        private static void UpdateVisualOpacityState(LocalTetherVisual visual)
        {
            if (visual == null)
            {
                return;
            }

            if (Time.time >= visual.BrokenUntilTime)
            {
                // The decay/flash phase is the break visual, including its flash window.
                visual.VisualOpacityFactor = 1f;
                return;
            }

            float fadeProgress = Mathf.Clamp01(
                (Time.time - visual.BrokenAtTime) / Mathf.Max(0.01f, TetherBreakFadeSeconds));

            float currentOpacityFactor =
                Mathf.Lerp(1f, TetherBrokenOpacityFactor, fadeProgress);

            float timeUntilBreakEnds =
                visual.BrokenUntilTime - Time.time;

            // For breaks shorter than 0.70 s the flash window overlaps the fade, and the larger of
            // the two opacities wins.
            if (timeUntilBreakEnds <= TetherReactivationFlashLeadSeconds)
            {
                float flashDuration =
                    Mathf.Max(0.01f, TetherReactivationFlashLeadSeconds);

                float flashProgress = Mathf.Clamp01(
                    1f - (timeUntilBreakEnds / flashDuration));

                float flashPulse =
                    Mathf.Sin(flashProgress * Mathf.PI * 2f * TetherReactivationFlashCount);

                // Negative halves of the sine are cut off, which leaves two separate pulses
                // instead of a continuous wobble.
                flashPulse = Mathf.Max(0f, flashPulse);

                float flashOpacityFactor = Mathf.Lerp(
                    TetherBrokenOpacityFactor,
                    TetherReactivationFlashOpacityFactor,
                    flashPulse);

                currentOpacityFactor =
                    Mathf.Max(currentOpacityFactor, flashOpacityFactor);
            }

            visual.VisualOpacityFactor =
                Mathf.Clamp01(currentOpacityFactor);
        }

        /// <summary>
        /// Draws one link for this frame. Tube and ring sizes grow with tension and wobble with a
        /// sine at 14 rad/s (period about 0.45 s), offset by the link's phase. Colours come from
        /// the tension ramp, and every alpha is scaled by the break opacity. Rings sit at the
        /// raised player points; tubes, branches and endpoints sit at the inward-offset beam ends.
        /// </summary>
        private static void UpdateVisual(
            LocalTetherVisual visual,
            Vector3 firstRingPosition,
            Vector3 secondRingPosition,
            Vector3 firstPosition,
            Vector3 secondPosition,
            float tension,
            float tetherLength,
            float playerRingRadius)
        {
            if (visual == null || visual.Object == null)
            {
                return;
            }

            SetVisualActive(visual, true);

            float opacityFactor = Mathf.Clamp01(visual.VisualOpacityFactor);

            UnityEngine.Color beamColor = GetTetherColor(tension);
            UnityEngine.Color beamDrawColor = ApplyOpacityFactor(beamColor, opacityFactor);
            UnityEngine.Color coreColor = ApplyOpacityFactor(GetTetherCoreColor(tension), opacityFactor);
            float normalizedTension = Mathf.Clamp01(tension);

            // wave runs 0–1. Its 2.5 power, flicker, keeps the core near its small size most of
            // the time and spikes briefly.
            float wave = (Mathf.Sin((Time.time * 14f) + visual.Phase) + 1f) * 0.5f;
            float flicker = Mathf.Pow(wave, 2.5f);

            // Example at tension 0.5 and wave 0.5: flicker ≈ 0.18, so the core is 0.014 × 0.968 ≈
            // 0.0136 and the glow 0.036 × 1.03 ≈ 0.037.
            float coreDiameter = Mathf.Lerp(0.01f, 0.018f, normalizedTension) * Mathf.Lerp(0.94f, 1.10f, flicker);
            float glowDiameter = Mathf.Lerp(0.028f, 0.044f, normalizedTension) * Mathf.Lerp(0.96f, 1.10f, wave);
            float outerGlowDiameter = Mathf.Lerp(0.052f, 0.080f, normalizedTension) * Mathf.Lerp(0.96f, 1.08f, wave);
            float intersectionDiameter = Mathf.Lerp(0.038f, 0.060f, normalizedTension) * Mathf.Lerp(0.98f, 1.06f, wave);

            UnityEngine.Color beamGlowColor = ApplyOpacityFactor(GetTetherColor(tension), opacityFactor);
            // The glow alpha is set outright, from 0.50 to 0.82 with tension, replacing the ramp
            // colour's own alpha.
            beamGlowColor.a = Mathf.Lerp(0.50f, 0.82f, normalizedTension) * opacityFactor;

            UnityEngine.Color outerGlowColor = ApplyOpacityFactor(GetTetherColor(tension), opacityFactor);
            outerGlowColor.a = Mathf.Lerp(0.12f, 0.30f, normalizedTension) * opacityFactor;

            UnityEngine.Color coreTubeColor = coreColor;
            coreTubeColor.a = Mathf.Lerp(0.90f, 1.00f, normalizedTension) * opacityFactor;

            // The intersection material instance is tuned directly every frame, which is why its
            // tube and rings pass updateColor false below.
            ConfigureTetherIntersectionMaterial(visual.IntersectionMaterial, beamColor, opacityFactor, normalizedTension);

            UpdateBeamTube(visual.OuterGlowTube, firstPosition, secondPosition, outerGlowDiameter, outerGlowColor, 2f, true);
            UpdateBeamTube(visual.IntersectionTube, firstPosition, secondPosition, intersectionDiameter, beamColor, 1f, false);
            UpdateBeamTube(visual.GlowTube, firstPosition, secondPosition, glowDiameter, beamGlowColor, 3f, true);
            UpdateBeamTube(visual.CoreTube, firstPosition, secondPosition, coreDiameter, coreTubeColor, 4.2f, true);

            UpdatePlayerRing(
                visual.FirstOuterGlowRing,
                firstRingPosition,
                playerRingRadius,
                outerGlowDiameter,
                outerGlowColor,
                2f,
                true);

            UpdatePlayerRing(
                visual.FirstIntersectionRing,
                firstRingPosition,
                playerRingRadius,
                intersectionDiameter,
                beamColor,
                1f,
                false);

            UpdatePlayerRing(
                visual.FirstGlowRing,
                firstRingPosition,
                playerRingRadius,
                glowDiameter,
                beamGlowColor,
                3f,
                true);

            UpdatePlayerRing(
                visual.FirstCoreRing,
                firstRingPosition,
                playerRingRadius,
                coreDiameter,
                coreTubeColor,
                4.2f,
                true);

            UpdatePlayerRing(
                visual.SecondOuterGlowRing,
                secondRingPosition,
                playerRingRadius,
                outerGlowDiameter,
                outerGlowColor,
                2f,
                true);

            UpdatePlayerRing(
                visual.SecondIntersectionRing,
                secondRingPosition,
                playerRingRadius,
                intersectionDiameter,
                beamColor,
                1f,
                false);

            UpdatePlayerRing(
                visual.SecondGlowRing,
                secondRingPosition,
                playerRingRadius,
                glowDiameter,
                beamGlowColor,
                3f,
                true);

            UpdatePlayerRing(
                visual.SecondCoreRing,
                secondRingPosition,
                playerRingRadius,
                coreDiameter,
                coreTubeColor,
                4.2f,
                true);

            // Branches attach to the offset beam ends, so they never reach inside the player
            // rings.
            UpdateLightningBranches(
                visual,
                firstPosition,
                secondPosition,
                normalizedTension,
                beamDrawColor,
                coreColor,
                opacityFactor);

            // The second endpoint is offset in phase by 1.7, so the two ends of one beam pulse out
            // of step.
            UpdateEndpointGlow(
                visual.FirstEndpoint,
                firstPosition,
                glowDiameter,
                normalizedTension,
                visual.Phase,
                beamDrawColor,
                opacityFactor);

            UpdateEndpointGlow(
                visual.SecondEndpoint,
                secondPosition,
                glowDiameter,
                normalizedTension,
                visual.Phase + 1.7f,
                beamDrawColor,
                opacityFactor);

            UpdateIntersectionEndpoint(
                visual.FirstIntersectionEndpoint,
                firstPosition,
                intersectionDiameter,
                normalizedTension,
                visual.Phase);

            UpdateIntersectionEndpoint(
                visual.SecondIntersectionEndpoint,
                secondPosition,
                intersectionDiameter,
                normalizedTension,
                visual.Phase + 1.7f);
        }

        /// <summary>
        /// Raises both points by the height offset, then moves each end toward the other along
        /// their flat direction by the visual distance. The shift is capped at 45% of the flat gap,
        /// so the ends never cross. Example: a 2 m gap with distance 0.5 moves each end 0.5; a 0.6
        /// m gap moves each end 0.27. Pairs whose flat gap is under about 0.03 m get only the
        /// height offset.
        /// </summary>
        private static void ApplyTetherVisualEndpointOffsets(
            Vector3 firstPosition,
            Vector3 secondPosition,
            float visualDistanceFromPlayer,
            float visualHeightOffset,
            out Vector3 firstOffsetPosition,
            out Vector3 secondOffsetPosition)
        {
            Vector3 heightOffset = Vector3.up * visualHeightOffset;

            firstOffsetPosition = firstPosition + heightOffset;
            secondOffsetPosition = secondPosition + heightOffset;

            // Move both ends inward along the flat line between the players.
            Vector3 delta = secondOffsetPosition - firstOffsetPosition;
            delta.y = 0f;

            if (delta.sqrMagnitude < 0.001f)
            {
                return;
            }

            float distance = delta.magnitude;
            float offset = Mathf.Min(
                Mathf.Max(0f, visualDistanceFromPlayer),
                distance * 0.45f);

            Vector3 direction = delta / distance;

            firstOffsetPosition = firstOffsetPosition + direction * offset;
            secondOffsetPosition = secondOffsetPosition - direction * offset;
        }

        /// <summary>
        /// Scales only alpha; the opacity factor is clamped to 0–1 first.
        /// </summary>
        private static UnityEngine.Color ApplyOpacityFactor(UnityEngine.Color color, float opacityFactor)
        {
            color.a *= Mathf.Clamp01(opacityFactor);
            return color;
        }

        /// <summary>
        /// Draws short three-point arcs along the beam. Activity rises from 0 at tension 0.12 to 1
        /// at tension 1 and sets how many branches show, how far they bow, and how wide and opaque
        /// they are. Each branch gets a pseudo-random seed that changes 24 times a second, and it
        /// is shown only while the seed is at most the density. Example: tension 0.56 gives
        /// activity 0.5 and density 0.32.
        /// </summary>
        private static void UpdateLightningBranches(
            LocalTetherVisual visual,
            Vector3 firstPosition,
            Vector3 secondPosition,
            float normalizedTension,
            UnityEngine.Color beamColor,
            UnityEngine.Color coreColor,
            float opacityFactor)
        {
            if (visual == null || visual.BranchLines == null || visual.BranchLines.Count == 0)
            {
                return;
            }

            Vector3 direction = secondPosition - firstPosition;
            float distance = direction.magnitude;

            // Beams shorter than 0.05 hide every branch.
            if (distance < 0.05f)
            {
                DisableLightningBranches(visual.BranchLines);
                return;
            }

            float activity = Mathf.InverseLerp(0.12f, 1f, normalizedTension);
            float density = Mathf.Lerp(0.06f, 0.58f, activity);

            Vector3 normalizedDirection = direction / distance;
            // up is perpendicular to the beam and horizontal. For a vertical beam that cross
            // product is zero, so world forward and then world right are tried.
            Vector3 up = Vector3.Cross(normalizedDirection, Vector3.up);

            if (up.sqrMagnitude < 0.001f)
            {
                up = Vector3.Cross(normalizedDirection, Vector3.forward);
            }

            if (up.sqrMagnitude < 0.001f)
            {
                up = Vector3.right;
            }

            up.Normalize();

            // side completes a frame at right angles to both the beam and up, so the arcs can bow
            // in two directions.
            Vector3 side = Vector3.Cross(up, normalizedDirection);

            if (side.sqrMagnitude < 0.001f)
            {
                side = Vector3.up;
            }
            else
            {
                side.Normalize();
            }

            for (int i = 0; i < visual.BranchLines.Count; i++)
            {
                UnityEngine.LineRenderer branch = visual.BranchLines[i];

                if (branch == null)
                {
                    continue;
                }

                // Sine-hash noise in 0–1. The floor of time × 24 changes the value 24 times a
                // second, and i × 13.37 plus the phase separate the branches.
                float eventSeed =
                    Mathf.Abs(Mathf.Sin((Mathf.Floor((Time.time * 24f) + i + visual.Phase) + visual.Phase + (i * 13.37f)) * 12.9898f));

                if (activity <= 0.01f || eventSeed > density)
                {
                    branch.enabled = false;
                    continue;
                }

                float bias = Mathf.Lerp(0.08f, 0.92f, Mathf.Abs(Mathf.Sin((Time.time * 5.9f) + visual.Phase + (i * 2.41f))));
                float depthOffset = Mathf.Lerp(-0.11f, 0.11f, Mathf.Abs(Mathf.Sin((Time.time * 7.1f) + visual.Phase + (i * 1.73f))));
                // Both attachment points lie on the beam. The second is up to 0.11 of the length
                // away from the first and is clamped to the beam ends.
                float attachmentT = Mathf.Clamp01(bias + depthOffset);

                Vector3 lowerPoint = Vector3.Lerp(firstPosition, secondPosition, bias);
                Vector3 upperPoint = Vector3.Lerp(firstPosition, secondPosition, attachmentT);

                float alternatingSign = Mathf.Sin((Time.time * 17.3f) + visual.Phase + i) >= 0f ? 1f : -1f;
                float turbulentSign = Mathf.Sin((Time.time * 11.7f) + visual.Phase + (i * 0.43f)) >= 0f ? 1f : -1f;

                // Bow height ranges from 0.08 to 0.38 with activity and is scaled by 0.65–1.25
                // with the seed, so rarer seeds bow further.
                float maximumOutwardDistance = Mathf.Lerp(0.08f, 0.38f, activity) * Mathf.Lerp(0.65f, 1.25f, eventSeed);

                Vector3 outwardArc =
                    (up * alternatingSign + side * turbulentSign * 0.45f);

                if (outwardArc.sqrMagnitude < 0.001f)
                {
                    outwardArc = up;
                }

                // The midpoint is pushed off the beam along a mix of up and side whose signs flip
                // at different rates, so arcs jump between sides.
                Vector3 branchMidpoint =
                    Vector3.Lerp(lowerPoint, upperPoint, 0.5f)
                    + (outwardArc.normalized * maximumOutwardDistance);

                UnityEngine.Color visibleCoreColor =
                    UnityEngine.Color.Lerp(coreColor, beamColor, 0.18f);

                // The branch alpha rises from 0.42 to 1 with activity and is then scaled by the
                // break opacity.
                visibleCoreColor.a = Mathf.Lerp(0.42f, TetherIntersectionOutlineOpacity, activity) * Mathf.Clamp01(opacityFactor);

                branch.enabled = true;
                branch.positionCount = 3;
                branch.SetPosition(0, lowerPoint);
                branch.SetPosition(1, branchMidpoint);
                branch.SetPosition(2, upperPoint);
                branch.startColor = visibleCoreColor;
                branch.endColor = visibleCoreColor;
                branch.widthMultiplier = Mathf.Lerp(0.009f, 0.026f, activity) * Mathf.Lerp(0.75f, 1.22f, eventSeed);
            }
        }

        private static void DisableLightningBranches(List<UnityEngine.LineRenderer> branchLines)
        {
            if (branchLines == null)
            {
                return;
            }

            foreach (UnityEngine.LineRenderer branch in branchLines)
            {
                if (branch == null)
                {
                    continue;
                }

                branch.enabled = false;
            }
        }
        /// <summary>
        /// Pulses the sphere at a beam end. Its size is the larger of a tension-based size
        /// (0.075–0.13) and 1.65 × the given width (at least 0.065), times 0.92–1.18 with the wave.
        /// Reading renderer.material gives this renderer its own material copy, so the colour set
        /// here affects only this sphere.
        /// </summary>
        private static void UpdateEndpointGlow(
            UnityEngine.GameObject endpoint,
            Vector3 position,
            float lineWidth,
            float normalizedTension,
            float phase,
            UnityEngine.Color beamColor,
            float opacityFactor)
        {
            if (endpoint == null)
            {
                return;
            }

            endpoint.transform.position = position;

            float wave = (Mathf.Sin((Time.time * 14f) + phase) + 1f) * 0.5f;
            float baseScale = Mathf.Lerp(0.075f, 0.13f, Mathf.Clamp01(normalizedTension));
            float tubeScale = Mathf.Max(0.065f, lineWidth * 1.65f);
            float finalScale = Mathf.Max(tubeScale, baseScale) * Mathf.Lerp(0.92f, 1.18f, wave);

            endpoint.transform.localScale = UnityEngine.Vector3.one * finalScale;

            UnityEngine.Renderer renderer = endpoint.GetComponent<UnityEngine.Renderer>();

            if (renderer == null || renderer.material == null)
            {
                return;
            }

            UnityEngine.Color c = beamColor;
            // The alpha rises from 0.70 to 1 with tension and is scaled by the break opacity;
            // emission rises from 2.4 to 4.0.
            c.a = Mathf.Lerp(0.70f, TetherIntersectionOutlineOpacity, Mathf.Clamp01(normalizedTension)) * Mathf.Clamp01(opacityFactor);
            SetMaterialColor(renderer.material, c, Mathf.Lerp(2.4f, 4.0f, Mathf.Clamp01(normalizedTension)));
        }

        /// <summary>
        /// Sizes the intersection sphere like the endpoint glow but slightly larger: base
        /// 0.090–0.155, at least 1.95 × width (minimum 0.080), then × 1.35.
        /// </summary>
        private static void UpdateIntersectionEndpoint(
            UnityEngine.GameObject endpoint,
            Vector3 position,
            float lineWidth,
            float normalizedTension,
            float phase)
        {
            if (endpoint == null)
            {
                return;
            }

            endpoint.transform.position = position;

            float tension = Mathf.Clamp01(normalizedTension);
            float wave = (Mathf.Sin((Time.time * 14f) + phase) + 1f) * 0.5f;
            float baseScale = Mathf.Lerp(0.090f, 0.155f, tension);
            float tubeScale = Mathf.Max(0.080f, lineWidth * 1.95f);
            float finalScale = Mathf.Max(tubeScale, baseScale) * Mathf.Lerp(0.94f, 1.16f, wave) * TetherIntersectionEndpointScaleMultiplier;

            // Only the scale changes here; the material colour is left as set up.
            endpoint.transform.localScale = UnityEngine.Vector3.one * finalScale;
        }

        /// <summary>
        /// Deactivating clears the smoothing state, so the next activation starts from the true
        /// points instead of sliding in from old ones. An object already in the requested state is
        /// not touched.
        /// </summary>
        private static void SetVisualActive(LocalTetherVisual visual, bool active)
        {
            if (visual == null || visual.Object == null)
            {
                return;
            }

            if (!active)
            {
                visual.HasSmoothedPlayerPoints = false;
            }

            if (visual.Object.activeSelf == active)
            {
                return;
            }

            visual.Object.SetActive(active);
        }

        /// <summary>
        /// Two-segment ramp: teal at 0, yellow at 0.65 and red at 1, with alphas 0.62, 0.72 and
        /// 0.86. Example: 0.325 is halfway between teal and yellow, and 0.825 is halfway between
        /// yellow and red.
        /// </summary>
        private static UnityEngine.Color GetTetherColor(float tension)
        {
            float t = Mathf.Clamp01(tension);

            UnityEngine.Color safe = new UnityEngine.Color(0.20f, 1.00f, 0.85f, 0.62f);
            UnityEngine.Color warning = new UnityEngine.Color(1.00f, 0.92f, 0.25f, 0.72f);
            UnityEngine.Color danger = new UnityEngine.Color(1.00f, 0.12f, 0.05f, 0.86f);

            if (t < 0.65f)
            {
                return UnityEngine.Color.Lerp(safe, warning, t / 0.65f);
            }

            return UnityEngine.Color.Lerp(warning, danger, (t - 0.65f) / 0.35f);
        }

        /// <summary>
        /// The core is mostly white, tinted 8% toward the ramp colour at tension 0 and 22% at
        /// tension 1, with alpha rising from 0.86 to 1.
        /// </summary>
        private static UnityEngine.Color GetTetherCoreColor(float tension)
        {
            float t = Mathf.Clamp01(tension);
            UnityEngine.Color aura = GetTetherColor(tension);
            UnityEngine.Color white = new UnityEngine.Color(1f, 1f, 1f, Mathf.Lerp(0.86f, 1.00f, t));
            return UnityEngine.Color.Lerp(white, aura, Mathf.Lerp(0.08f, 0.22f, t));
        }

        /// <summary>
        /// While the avatar is tumbling, the point comes from the tumble body's bounds; otherwise
        /// it comes from the stable standing anchor. A null avatar gives the zero vector.
        /// </summary>
        private static UnityEngine.Vector3 GetTetherLogicPoint(PlayerAvatar avatar)
        {
            if (avatar == null)
            {
                return UnityEngine.Vector3.zero;
            }

            UnityEngine.Vector3 tumblePoint;

            if (IsPlayerTumbling(avatar) && TryGetTumbleBodyPoint(avatar, out tumblePoint))
            {
                return tumblePoint;
            }

            return GetStableTetherPlayerAnchor(avatar);
        }

        /// <summary>
        /// Follows the same rules as the logic point; its result goes through
        /// SmoothTetherVisualPoints before drawing.
        /// </summary>
        private static UnityEngine.Vector3 GetTetherVisualPoint(PlayerAvatar avatar)
        {
            if (avatar == null)
            {
                return UnityEngine.Vector3.zero;
            }

            UnityEngine.Vector3 tumblePoint;

            if (IsPlayerTumbling(avatar) && TryGetTumbleBodyPoint(avatar, out tumblePoint))
            {
                return tumblePoint;
            }

            return GetStableTetherPlayerAnchor(avatar);
        }

        /// <summary>
        /// Returns a point 0.75 m times the avatar's absolute vertical world scale (clamped to
        /// 0.25–4) above the transform origin. With scale 2 the anchor is 1.5 m up. If reading the
        /// scale throws, scale 1 is used.
        /// </summary>
        private static UnityEngine.Vector3 GetStableTetherPlayerAnchor(PlayerAvatar avatar)
        {
            if (avatar == null)
            {
                return UnityEngine.Vector3.zero;
            }

            float avatarScale = 1f;

            try
            {
                avatarScale = Mathf.Clamp(Mathf.Abs(avatar.transform.lossyScale.y), 0.25f, 4f);
            }
            catch
            {
                avatarScale = 1f;
            }

            // Stable anchor, based on the player's transform root instead of hands/head.
            return avatar.transform.position + (UnityEngine.Vector3.up * (TetherStandingAnchorHeight * avatarScale));
        }

        /// <summary>
        /// Exponential follow at sharpness 45 using unscaled time. At 60 fps the blend per frame is
        /// 1 − e^(−0.75) ≈ 0.53. The first call, or a jump of more than 3 m at either end, snaps
        /// both points at once. A zero frame time also gives blend 1.
        /// </summary>
        private static void SmoothTetherVisualPoints(
            LocalTetherVisual visual,
            Vector3 firstTarget,
            Vector3 secondTarget,
            out Vector3 firstSmoothed,
            out Vector3 secondSmoothed)
        {
            firstSmoothed = firstTarget;
            secondSmoothed = secondTarget;

            if (visual == null)
            {
                return;
            }

            float snapDistanceSqr = TetherVisualSnapDistance * TetherVisualSnapDistance;

            if (!visual.HasSmoothedPlayerPoints
                || (visual.SmoothedFirstPlayerPoint - firstTarget).sqrMagnitude > snapDistanceSqr
                || (visual.SmoothedSecondPlayerPoint - secondTarget).sqrMagnitude > snapDistanceSqr)
            {
                visual.SmoothedFirstPlayerPoint = firstTarget;
                visual.SmoothedSecondPlayerPoint = secondTarget;
                visual.HasSmoothedPlayerPoints = true;
                return;
            }

            float deltaTime = Mathf.Max(0f, Time.unscaledDeltaTime);

            float blend = deltaTime <= 0f
                ? 1f
                : 1f - Mathf.Exp(-TetherVisualFollowSharpness * deltaTime);

            visual.SmoothedFirstPlayerPoint = Vector3.Lerp(visual.SmoothedFirstPlayerPoint, firstTarget, blend);
            visual.SmoothedSecondPlayerPoint = Vector3.Lerp(visual.SmoothedSecondPlayerPoint, secondTarget, blend);

            firstSmoothed = visual.SmoothedFirstPlayerPoint;
            secondSmoothed = visual.SmoothedSecondPlayerPoint;
        }

        /// <summary>
        /// Reads the avatar's tumble member by reflection. It measures the physGrabObject member
        /// first and falls back to the tumble object itself. Returns false when the avatar has no
        /// tumble member.
        /// </summary>
        private static bool TryGetTumbleBodyPoint(PlayerAvatar avatar, out UnityEngine.Vector3 point)
        {
            point = UnityEngine.Vector3.zero;

            if (avatar == null)
            {
                return false;
            }

            object tumble = GetRuntimeMemberObject(avatar, "tumble");

            if (tumble == null)
            {
                return false;
            }

            // tumble.physGrabObject may be a PhysGrabObject with a Transform, not a transform directly.
            object tumbleObject = GetRuntimeMemberObject(tumble, "physGrabObject");
            if (TryGetRuntimeObjectPoint(tumbleObject, true, out point))
            {
                return true;
            }

            return TryGetRuntimeObjectPoint(tumble, true, out point);
        }

        /// <summary>
        /// Accepts a GameObject, a Transform or any other Component. It prefers renderer bounds,
        /// then collider bounds, then the transform position. With useTumbleLowerPoint the point is
        /// 42% of the way up the bounds; for example, bounds from y 0 to 1 give y 0.42.
        /// </summary>
        private static bool TryGetRuntimeObjectPoint(object runtimeObjectValue, bool useTumbleLowerPoint, out UnityEngine.Vector3 point)
        {
            point = UnityEngine.Vector3.zero;

            if (runtimeObjectValue == null)
            {
                return false;
            }

            UnityEngine.GameObject gameObject = null;
            UnityEngine.Transform transform = null;

            if (runtimeObjectValue is UnityEngine.GameObject)
            {
                gameObject = (UnityEngine.GameObject)runtimeObjectValue;
                transform = gameObject.transform;
            }
            else if (runtimeObjectValue is UnityEngine.Transform)
            {
                transform = (UnityEngine.Transform)runtimeObjectValue;
                gameObject = transform.gameObject;
            }
            else if (runtimeObjectValue is UnityEngine.Component)
            {
                UnityEngine.Component component = (UnityEngine.Component)runtimeObjectValue;
                gameObject = component.gameObject;
                transform = component.transform;
            }

            if (gameObject != null)
            {
                UnityEngine.Bounds bounds;

                if (TryBuildTetherRendererBounds(gameObject, out bounds))
                {
                    point = useTumbleLowerPoint
                        ? new UnityEngine.Vector3(bounds.center.x, Mathf.Lerp(bounds.min.y, bounds.max.y, 0.42f), bounds.center.z)
                        : bounds.center;
                    return true;
                }

                UnityEngine.Bounds colliderBounds;

                if (TryBuildTetherColliderBounds(gameObject, out colliderBounds))
                {
                    point = useTumbleLowerPoint
                        ? new UnityEngine.Vector3(colliderBounds.center.x, Mathf.Lerp(colliderBounds.min.y, colliderBounds.max.y, 0.42f), colliderBounds.center.z)
                        : colliderBounds.center;
                    return true;
                }
            }

            // Reached when no bounds were found, or when the value was not a Unity object and so
            // has no transform.
            if (transform != null)
            {
                point = transform.position;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Probes the tumble object by reflection. Any listed boolean member that is true, or any
        /// listed timer above 0.05, counts as tumbling. Missing members are skipped, so the result
        /// is false when none exist.
        /// </summary>
        private static bool IsPlayerTumbling(PlayerAvatar avatar)
        {
            if (avatar == null)
            {
                return false;
            }

            object tumble = GetRuntimeMemberObject(avatar, "tumble");

            if (tumble == null)
            {
                return false;
            }

            string[] booleanNames = new string[]
            {
                "isTumbling",
                "tumbling",
                "playerTumbling",
                "isTumble",
                "tumbleActive"
            };

            foreach (string booleanName in booleanNames)
            {
                bool value;

                if (TryGetRuntimeBoolMember(tumble, booleanName, out value) && value)
                {
                    return true;
                }
            }

            string[] timerNames = new string[]
            {
                "tumbleTimer",
                "timer",
                "tumbleOverrideTimer",
                "tumbleOverrideTime"
            };

            foreach (string timerName in timerNames)
            {
                float value;

                if (TryGetRuntimeFloatMember(tumble, timerName, out value) && value > 0.05f)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads a member by reflection as a bool, using Convert for non-bool values. It returns
        /// false for a missing member, a null value, or a value that cannot be converted.
        /// </summary>
        private static bool TryGetRuntimeBoolMember(object target, string memberName, out bool value)
        {
            value = false;

            object raw = GetRuntimeMemberObject(target, memberName);

            if (raw == null)
            {
                return false;
            }

            if (raw is bool)
            {
                value = (bool)raw;
                return true;
            }

            try
            {
                value = Convert.ToBoolean(raw);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a member by reflection through Convert.ToSingle. It returns false for a missing
        /// member, a null value, or a value that cannot be converted.
        /// </summary>
        private static bool TryGetRuntimeFloatMember(object target, string memberName, out float value)
        {
            value = 0f;

            object raw = GetRuntimeMemberObject(target, memberName);

            if (raw == null)
            {
                return false;
            }

            try
            {
                value = Convert.ToSingle(raw);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unions the bounds of enabled renderers on active objects under root. It skips names
        /// matched by ShouldIgnoreTetherBoundsObject and bounds of near-zero size. An exception
        /// keeps whatever was gathered before it.
        /// </summary>
        private static bool TryBuildTetherRendererBounds(UnityEngine.GameObject root, out UnityEngine.Bounds bounds)
        {
            bounds = new UnityEngine.Bounds();

            if (root == null)
            {
                return false;
            }

            bool found = false;

            try
            {
                // Inactive children are included in the search but then dropped by the
                // activeInHierarchy test.
                UnityEngine.Renderer[] renderers = root.GetComponentsInChildren<UnityEngine.Renderer>(true);

                foreach (UnityEngine.Renderer renderer in renderers)
                {
                    if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    if (ShouldIgnoreTetherBoundsObject(renderer.name))
                    {
                        continue;
                    }

                    UnityEngine.Bounds candidate = renderer.bounds;

                    if (candidate.size.sqrMagnitude <= 0.0001f)
                    {
                        continue;
                    }

                    if (!found)
                    {
                        bounds = candidate;
                        found = true;
                    }
                    else
                    {
                        bounds.Encapsulate(candidate);
                    }
                }
            }
            catch
            {
            }

            return found;
        }

        /// <summary>
        /// Same union as the renderer version, built from enabled colliders. Used only when no
        /// renderer bounds are found.
        /// </summary>
        private static bool TryBuildTetherColliderBounds(UnityEngine.GameObject root, out UnityEngine.Bounds bounds)
        {
            bounds = new UnityEngine.Bounds();

            if (root == null)
            {
                return false;
            }

            bool found = false;

            try
            {
                UnityEngine.Collider[] colliders = root.GetComponentsInChildren<UnityEngine.Collider>(true);

                foreach (UnityEngine.Collider collider in colliders)
                {
                    if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    if (ShouldIgnoreTetherBoundsObject(collider.name))
                    {
                        continue;
                    }

                    UnityEngine.Bounds candidate = collider.bounds;

                    if (candidate.size.sqrMagnitude <= 0.0001f)
                    {
                        continue;
                    }

                    if (!found)
                    {
                        bounds = candidate;
                        found = true;
                    }
                    else
                    {
                        bounds.Encapsulate(candidate);
                    }
                }
            }
            catch
            {
            }

            return found;
        }

        /// <summary>
        /// Case-insensitive substring test: a name containing any of these words anywhere is
        /// skipped. This keeps labels, icons and this plugin's own objects out of the body bounds.
        /// Blank names are never skipped.
        /// </summary>
        private static bool ShouldIgnoreTetherBoundsObject(string objectName)
        {
            if (string.IsNullOrWhiteSpace(objectName))
            {
                return false;
            }

            return objectName.IndexOf("nameplate", StringComparison.OrdinalIgnoreCase) >= 0
                || objectName.IndexOf("ui", StringComparison.OrdinalIgnoreCase) >= 0
                || objectName.IndexOf("text", StringComparison.OrdinalIgnoreCase) >= 0
                || objectName.IndexOf("rti", StringComparison.OrdinalIgnoreCase) >= 0
                || objectName.IndexOf("tether", StringComparison.OrdinalIgnoreCase) >= 0
                || objectName.IndexOf("status", StringComparison.OrdinalIgnoreCase) >= 0
                || objectName.IndexOf("icon", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Example: the other player directly along +X gives (1, 0.55, 0), normalised to about
        /// (0.88, 0.48, 0). Coincident players use world forward.
        /// </summary>
        private static UnityEngine.Vector3 BuildTetherBreakDirection(UnityEngine.Vector3 localPosition, UnityEngine.Vector3 otherPosition)
        {
            // Keep the break flow horizontal-first and slightly upward so the player
            // is thrown off their feet.
            UnityEngine.Vector3 flat = otherPosition - localPosition;
            flat.y = 0f;

            if (flat.sqrMagnitude < 0.001f)
            {
                flat = UnityEngine.Vector3.forward;
            }
            else
            {
                flat.Normalize();
            }

            UnityEngine.Vector3 combined = flat + (UnityEngine.Vector3.up * TetherBreakUpwardDirectionWeight);
            return combined.normalized;
        }

        /// <summary>
        /// Adds velocity to every non-kinematic rigidbody under the avatar: strength × frame time
        /// per call, or 2.5 times that when violent. Speed is clamped to max(2, strength), or
        /// max(8, strength) when violent. Example: strength 10 at 0.016 s adds 0.16 (0.4 when
        /// violent) with a cap of 10. If no rigidbody was changed, the avatar is nudged by strength
        /// × frame time × 0.08 (× 0.35 when violent), and the controller transform follows.
        /// </summary>
        private static void ApplyLocalPull(PlayerAvatar localAvatar, UnityEngine.Vector3 direction, float strength, bool violent)
        {
            if (localAvatar == null || strength <= 0f)
            {
                return;
            }

            if (direction.sqrMagnitude < 0.001f)
            {
                return;
            }

            // The direction is normalised here, so callers may pass unnormalised vectors; zero or
            // negative strength does nothing.
            direction.Normalize();

            float dt = UnityEngine.Time.deltaTime;
            float perStep = violent ? strength * dt * 2.5f : strength * dt;
            float maxVelocity = violent ? Mathf.Max(8f, strength) : Mathf.Max(2f, strength);
            bool applied = false;

            try
            {
                UnityEngine.Rigidbody[] rigidbodies = localAvatar.GetComponentsInChildren<UnityEngine.Rigidbody>(true);

                foreach (UnityEngine.Rigidbody rb in rigidbodies)
                {
                    if (rb == null || rb.isKinematic)
                    {
                        continue;
                    }

                    rb.linearVelocity = UnityEngine.Vector3.ClampMagnitude(rb.linearVelocity + (direction * perStep), maxVelocity);
                    applied = true;
                }
            }
            catch
            {
            }

            // The transform nudge runs only when no rigidbody could be changed.
            if (applied)
            {
                return;
            }

            try
            {
                float movement = violent ? strength * dt * 0.35f : strength * dt * 0.08f;
                localAvatar.transform.position = localAvatar.transform.position + (direction * movement);

                if (PlayerController.instance != null && PlayerController.instance.transform != localAvatar.transform)
                {
                    PlayerController.instance.transform.position = localAvatar.transform.position;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries, by reflection and ignoring failures, a series of tumble method names on the
        /// tumble object and then on the avatar. Each name is matched with the given argument
        /// count, and every name that exists is called, so several may fire. Where a duration is
        /// accepted the tumble lasts 0.75 s; impulse and force methods receive direction ×
        /// strength.
        /// </summary>
        private static void ForceLocalTumble(PlayerAvatar localAvatar, UnityEngine.Vector3 pullDirection, float pullStrength)
        {
            if (localAvatar == null)
            {
                return;
            }

            object tumble = GetRuntimeMemberObject(localAvatar, "tumble");
            float tumbleTime = 0.75f;

            if (tumble != null)
            {
                TryInvokeRuntimeMethod(tumble, "TumbleSet", true, tumbleTime);
                TryInvokeRuntimeMethod(tumble, "TumbleSet", true);
                TryInvokeRuntimeMethod(tumble, "TumbleOverride", tumbleTime);
                TryInvokeRuntimeMethod(tumble, "TumbleOverrideTime", tumbleTime);
                TryInvokeRuntimeMethod(tumble, "TumbleStart");
                TryInvokeRuntimeMethod(tumble, "Tumble");
                TryInvokeRuntimeMethod(tumble, "TumbleImpulse", pullDirection * pullStrength);
                TryInvokeRuntimeMethod(tumble, "TumbleForce", pullDirection * pullStrength);
            }

            TryInvokeRuntimeMethod(localAvatar, "TumbleSet", true, tumbleTime);
            TryInvokeRuntimeMethod(localAvatar, "TumbleStart");
            TryInvokeRuntimeMethod(localAvatar, "Tumble");
        }

        /// <summary>
        /// Undoes forced tumbling on the local player by calling tumble-set methods with false and
        /// writing false or 0 into known tumble flags and timers. Every attempt is by reflection,
        /// and members that do not exist are skipped.
        /// </summary>
        private static void ClearLocalTetherTumbleState()
        {
            PlayerAvatar localAvatar = PlayerAvatar.instance;

            if (localAvatar == null)
            {
                return;
            }

            object tumble = GetRuntimeMemberObject(localAvatar, "tumble");

            if (tumble != null)
            {
                TryInvokeRuntimeMethod(tumble, "TumbleSet", false, 0f);
                TryInvokeRuntimeMethod(tumble, "TumbleSet", false);

                string ignoredReport;
                TrySetRuntimeMemberValue(tumble, "isTumbling", false, out ignoredReport);
                TrySetRuntimeMemberValue(tumble, "tumbling", false, out ignoredReport);
                TrySetRuntimeMemberValue(tumble, "playerTumbling", false, out ignoredReport);
                TrySetRuntimeMemberValue(tumble, "tumbleTimer", 0f, out ignoredReport);
                TrySetRuntimeMemberValue(tumble, "timer", 0f, out ignoredReport);
            }

            TryInvokeRuntimeMethod(localAvatar, "TumbleSet", false, 0f);
            TryInvokeRuntimeMethod(localAvatar, "TumbleSet", false);
        }

        /// <summary>
        /// Teleports the local player 0.25 m above the destination. It clears tumbling and tries
        /// native teleport methods on the avatar and the controller. It then disables
        /// CharacterControllers, since an enabled one can undo direct position writes, stops the
        /// rigidbodies, writes the positions, re-enables the controllers and stops the rigidbodies
        /// again. Returns true whenever the avatar exists.
        /// </summary>
        private static bool TryMoveLocalPlayer(UnityEngine.Vector3 destination, out string report)
        {
            report = "";

            PlayerAvatar localAvatar = PlayerAvatar.instance;

            if (localAvatar == null)
            {
                report = "PlayerAvatar.instance was null.";
                return false;
            }

            ClearLocalTetherTumbleState();
            UnityEngine.Vector3 landingDestination = destination + (UnityEngine.Vector3.up * TeleportLandingVerticalOffset);
            string nativeReport;

            // The native teleport result does not decide success; the direct position write below
            // always follows.
            TryInvokeVector3Method(localAvatar, landingDestination, out nativeReport);

            if (PlayerController.instance != null)
            {
                string controllerReport;
                TryInvokeVector3Method(PlayerController.instance, landingDestination, out controllerReport);
            }

            UnityEngine.CharacterController[] controllers = localAvatar.GetComponentsInChildren<UnityEngine.CharacterController>(true);

            foreach (UnityEngine.CharacterController controller in controllers)
            {
                if (controller == null)
                {
                    continue;
                }

                try
                {
                    controller.enabled = false;
                }
                catch
                {
                }
            }

            // Velocities are zeroed both before and after the move, so neither leftover nor
            // re-enable momentum carries the player off the destination.
            StopLocalPlayerRigidbodies(localAvatar);
            localAvatar.transform.position = landingDestination;

            if (PlayerController.instance != null && PlayerController.instance.transform != localAvatar.transform)
            {
                PlayerController.instance.transform.position = landingDestination;
            }

            foreach (UnityEngine.CharacterController controller in controllers)
            {
                if (controller == null)
                {
                    continue;
                }

                try
                {
                    controller.enabled = true;
                }
                catch
                {
                }
            }

            StopLocalPlayerRigidbodies(localAvatar);

            report = "Set local PlayerAvatar position to " + landingDestination.ToString() + ". Native method report: " + nativeReport;
            return true;
        }

        private static void StopLocalPlayerRigidbodies(PlayerAvatar playerAvatar)
        {
            if (playerAvatar == null)
            {
                return;
            }

            try
            {
                UnityEngine.Rigidbody[] rigidbodies = playerAvatar.GetComponentsInChildren<UnityEngine.Rigidbody>(true);

                foreach (UnityEngine.Rigidbody rb in rigidbodies)
                {
                    if (rb == null || rb.isKinematic)
                    {
                        continue;
                    }

                    rb.linearVelocity = UnityEngine.Vector3.zero;
                    rb.angularVelocity = UnityEngine.Vector3.zero;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates a looping, non-spatial audio source that starts playing at volume 0; UpdateHum
        /// raises the volume with tension. Returns null on failure, and UpdateHum then does
        /// nothing.
        /// </summary>
        private static UnityEngine.GameObject CreateLocalHumObject(out UnityEngine.AudioSource audioSource)
        {
            audioSource = null;

            try
            {
                UnityEngine.GameObject humObject = new UnityEngine.GameObject("RTI Tether Warning Hum");
                humObject.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
                audioSource = humObject.AddComponent<UnityEngine.AudioSource>();
                audioSource.clip = GetHumClip();
                audioSource.loop = true;
                audioSource.playOnAwake = false;
                audioSource.spatialBlend = 0f;
                audioSource.volume = 0f;
                audioSource.pitch = 0.65f;
                audioSource.Play();
                return humObject;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps the volume setting (0–100) to at most 0.45 and scales it by the warning level;
        /// pitch runs from 0.55 to 1.35. Example: setting 50 at level 0.5 gives volume 0.1125 and
        /// pitch 0.95. Playback restarts if it has stopped while the volume is audible.
        /// </summary>
        private static void UpdateHum(UnityEngine.GameObject humObject, UnityEngine.AudioSource humSource, float warningTension, int humVolume)
        {
            if (humObject == null || humSource == null)
            {
                return;
            }

            if (PlayerAvatar.instance != null)
            {
                humObject.transform.position = PlayerAvatar.instance.transform.position + (UnityEngine.Vector3.up * 1.2f);
            }

            float t = Mathf.Clamp01(warningTension);
            float maxVolume = (Mathf.Clamp(humVolume, 0, 100) / 100f) * 0.45f;
            humSource.volume = Mathf.Lerp(0f, maxVolume, t);
            humSource.pitch = Mathf.Lerp(0.55f, 1.35f, t);

            if (!humSource.isPlaying && humSource.volume > 0.01f)
            {
                humSource.Play();
            }
        }

        /// <summary>
        /// Builds once a 1 s mono clip that sums a 110 Hz and a 55 Hz sine, with peak amplitude at
        /// most (0.45 + 0.25) × 0.35 = 0.245. Both frequencies complete whole cycles in the second,
        /// so the looped clip joins without a jump.
        /// </summary>
        private static UnityEngine.AudioClip GetHumClip()
        {
            if (cachedHumClip != null)
            {
                return cachedHumClip;
            }

            int sampleCount = Mathf.CeilToInt(HumSampleRate * HumClipDuration);
            float[] samples = new float[sampleCount];

            for (int i = 0; i < sampleCount; i++)
            {
                float time = i / (float)HumSampleRate;
                float low = Mathf.Sin(time * 2f * Mathf.PI * 110.0f);
                float high = Mathf.Sin(time * 2f * Mathf.PI * 55.0f);
                float value = ((low * 0.45f) + (high * 0.25f)) * 0.35f;
                samples[i] = value;
            }

            cachedHumClip = UnityEngine.AudioClip.Create("RTI Tether Hum", sampleCount, 1, HumSampleRate, false);
            cachedHumClip.SetData(samples, 0);

            return cachedHumClip;
        }

        /// <summary>
        /// Writes every setting as key=value joined by ';', followed by the links. Links are
        /// separated by '|', and each is 'first,second,moved,x,y,z'. Null links are skipped.
        /// </summary>
        private static string BuildEffectData(TetherSettings settings, List<TetherLink> links)
        {
            StringBuilder sb = new StringBuilder();

            foreach (TetherLink link in links)
            {
                if (link == null)
                {
                    continue;
                }

                if (sb.Length > 0)
                {
                    sb.Append("|");
                }

                sb.Append(link.FirstActor);
                sb.Append(",");
                sb.Append(link.SecondActor);
                sb.Append(",");
                sb.Append(link.MoveActor);
                sb.Append(",");
                sb.Append(FormatFloat(link.MoveDestination.x));
                sb.Append(",");
                sb.Append(FormatFloat(link.MoveDestination.y));
                sb.Append(",");
                sb.Append(FormatFloat(link.MoveDestination.z));
            }

            // Floats use three decimals in invariant culture, so destinations are rounded to 0.001
            // m; for example, 3.14159 becomes 3.142.
            return EffectDataLengthKey + "=" + FormatFloat(settings.TetherLength)
                + ";" + EffectDataTeleportDistanceKey + "=" + FormatFloat(settings.TeleportDistance)
                + ";" + EffectDataEdgePullKey + "=" + FormatFloat(settings.EdgePullStrength)
                + ";" + EffectDataTumblePullKey + "=" + FormatFloat(settings.TumblePullStrength)
                + ";" + EffectDataHumVolumeKey + "=" + settings.HumVolume.ToString()
                + ";" + EffectDataGracePeriodKey + "=" + FormatFloat(settings.ActivationGracePeriod)
                + ";" + EffectDataVisualHeightOffsetKey + "=" + FormatFloat(settings.VisualHeightOffset)
                + ";" + EffectDataVisualDistanceKey + "=" + FormatFloat(settings.VisualDistanceFromPlayer)
                + ";" + EffectDataPlayerDonutKey + "=" + (settings.PlayerDonut ? "1" : "0")
                + ";" + EffectDataLinksKey + "=" + sb.ToString();
        }

        /// <summary>
        /// Starts from the local option defaults, then overrides and clamps each field found in the
        /// data. It fails when the data is blank, when there is no links field, or when no link
        /// parses. A link with fewer than six parts, a non-integer actor or a non-numeric
        /// coordinate is skipped on its own.
        /// </summary>
        private static bool TryParseEffectData(string effectData, out TetherSettings settings, out List<TetherLink> links, out string report)
        {
            settings = new TetherSettings();
            settings.TetherLength = RtiTetherEventOptions.TetherLength;
            settings.TeleportDistance = RtiTetherEventOptions.TeleportDistance;
            settings.EdgePullStrength = RtiTetherEventOptions.EdgePullStrength;
            settings.TumblePullStrength = RtiTetherEventOptions.TumblePullStrength;
            settings.HumVolume = RtiTetherEventOptions.HumVolume;
            settings.ActivationGracePeriod = RtiTetherEventOptions.ActivationGracePeriod;
            settings.VisualHeightOffset = RtiTetherEventOptions.VisualHeightOffset;
            settings.VisualDistanceFromPlayer = RtiTetherEventOptions.VisualDistanceFromPlayer;
            settings.PlayerDonut = RtiTetherEventOptions.PlayerDonut;

            links = new List<TetherLink>();
            report = "";

            if (string.IsNullOrWhiteSpace(effectData))
            {
                report = "Effect data was blank.";
                return false;
            }

            // The clamps bound received values: length 1–30, teleport 0.5–10, edge pull 0–50,
            // tumble pull 0–200, hum 0–100, grace 0–20, height −5 to 5, visual distance 0.05–5.
            settings.TetherLength = Mathf.Clamp(ParseFloatEffectData(effectData, EffectDataLengthKey, settings.TetherLength), 1f, 30f);
            settings.TeleportDistance = Mathf.Clamp(ParseFloatEffectData(effectData, EffectDataTeleportDistanceKey, settings.TeleportDistance), 0.5f, 10f);
            settings.EdgePullStrength = Mathf.Clamp(ParseFloatEffectData(effectData, EffectDataEdgePullKey, settings.EdgePullStrength), 0f, 50f);
            settings.TumblePullStrength = Mathf.Clamp(ParseFloatEffectData(effectData, EffectDataTumblePullKey, settings.TumblePullStrength), 0f, 200f);
            settings.HumVolume = Mathf.Clamp(ParseIntEffectData(effectData, EffectDataHumVolumeKey, settings.HumVolume), 0, 100);
            settings.ActivationGracePeriod = Mathf.Clamp(ParseFloatEffectData(effectData, EffectDataGracePeriodKey, settings.ActivationGracePeriod), 0f, 20f);
            settings.VisualHeightOffset = Mathf.Clamp(ParseFloatEffectData(effectData, EffectDataVisualHeightOffsetKey, settings.VisualHeightOffset), -5f, 5f);
            settings.VisualDistanceFromPlayer = Mathf.Clamp(ParseFloatEffectData(effectData, EffectDataVisualDistanceKey, settings.VisualDistanceFromPlayer), 0.05f, 5f);
            settings.PlayerDonut = ParseBoolEffectData(effectData, EffectDataPlayerDonutKey, settings.PlayerDonut);

            string linksText = ParseStringEffectData(effectData, EffectDataLinksKey, "");

            if (string.IsNullOrWhiteSpace(linksText))
            {
                report = "No links field was present.";
                return false;
            }

            string[] linkStrings = linksText.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string linkString in linkStrings)
            {
                // Empty entries are removed, so a doubled comma shifts the fields rather than
                // leaving a gap.
                string[] parts = linkString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length < 6)
                {
                    continue;
                }

                int firstActor;
                int secondActor;
                int moveActor;

                if (!int.TryParse(parts[0], out firstActor) || !int.TryParse(parts[1], out secondActor) || !int.TryParse(parts[2], out moveActor))
                {
                    continue;
                }

                float x = ParseFloat(parts[3], float.NaN);
                float y = ParseFloat(parts[4], float.NaN);
                float z = ParseFloat(parts[5], float.NaN);

                // NaN is the fallback that marks an unparsable coordinate.
                if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z))
                {
                    continue;
                }

                TetherLink link = new TetherLink();
                link.FirstActor = firstActor;
                link.SecondActor = secondActor;
                link.MoveActor = moveActor;
                link.MoveDestination = new UnityEngine.Vector3(x, y, z);

                links.Add(link);
            }

            if (links.Count == 0)
            {
                report = "No valid links could be parsed from: " + linksText;
                return false;
            }

            report = "Parsed " + links.Count.ToString() + " tether link(s).";
            return true;
        }

        /// <summary>
        /// Returns the value of the first key that matches, ignoring case, among ';'-separated
        /// key=value pairs. The value is everything after the first '=', trimmed. Values cannot
        /// contain ';', so links use '|' and ',' inside their value.
        /// </summary>
        private static string ParseStringEffectData(string effectData, string key, string fallback)
        {
            if (string.IsNullOrWhiteSpace(effectData) || string.IsNullOrWhiteSpace(key))
            {
                return fallback;
            }

            string[] pairs = effectData.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string rawPair in pairs)
            {
                string pair = rawPair.Trim();

                if (string.IsNullOrWhiteSpace(pair))
                {
                    continue;
                }

                string[] split = pair.Split(new char[] { '=' }, 2, StringSplitOptions.None);

                if (split.Length != 2)
                {
                    continue;
                }

                string pairKey = split[0].Trim();
                string pairValue = split[1].Trim();

                if (!string.Equals(pairKey, key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return pairValue;
            }

            return fallback;
        }

        /// <summary>
        /// A missing or non-integer value gives the fallback.
        /// </summary>
        private static int ParseIntEffectData(string effectData, string key, int fallback)
        {
            string value = ParseStringEffectData(effectData, key, "");
            int parsed;

            if (int.TryParse(value, out parsed))
            {
                return parsed;
            }

            return fallback;
        }

        /// <summary>
        /// Accepts "true"/"false" in any case, or an integer where non-zero means true; anything
        /// else gives the fallback.
        /// </summary>
        private static bool ParseBoolEffectData(string effectData, string key, bool fallback)
        {
            string value = ParseStringEffectData(effectData, key, "");
            bool parsed;

            if (bool.TryParse(value, out parsed))
            {
                return parsed;
            }

            int numeric;

            if (int.TryParse(value, out numeric))
            {
                return numeric != 0;
            }

            return fallback;
        }

        private static float ParseFloatEffectData(string effectData, string key, float fallback)
        {
            string value = ParseStringEffectData(effectData, key, "");
            return ParseFloat(value, fallback);
        }

        /// <summary>
        /// Tries invariant culture first, which matches FormatFloat, then the current culture. An
        /// empty or missing value gives the fallback.
        /// </summary>
        private static float ParseFloat(string value, float fallback)
        {
            float parsed;

            if (float.TryParse(value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
            {
                return parsed;
            }

            if (float.TryParse(value, out parsed))
            {
                return parsed;
            }

            return fallback;
        }

        /// <summary>
        /// Three decimal places in invariant culture, so the decimal separator is always a dot.
        /// </summary>
        private static string FormatFloat(float value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the first match. Actor numbers of zero or less never match, and neither does a
        /// null list.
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
        /// Matches by Unity instance ID, which is unique per object.
        /// </summary>
        private static RtiTargetPlayerInfo FindPlayerByAvatar(List<RtiTargetPlayerInfo> players, PlayerAvatar avatar)
        {
            if (players == null || avatar == null)
            {
                return null;
            }

            foreach (RtiTargetPlayerInfo player in players)
            {
                if (player == null || player.Avatar == null)
                {
                    continue;
                }

                if (player.Avatar.GetInstanceID() == avatar.GetInstanceID())
                {
                    return player;
                }
            }

            return null;
        }

        /// <summary>
        /// Adds the target unless an entry already has the same positive actor number or the same
        /// avatar instance. Null lists and null targets are ignored.
        /// </summary>
        private static void AddUniqueTarget(List<RtiTargetPlayerInfo> targets, RtiTargetPlayerInfo target)
        {
            if (targets == null || target == null)
            {
                return;
            }

            foreach (RtiTargetPlayerInfo existing in targets)
            {
                if (existing == null)
                {
                    continue;
                }

                if (target.ActorNumber > 0 && existing.ActorNumber == target.ActorNumber)
                {
                    return;
                }

                if (target.Avatar != null && existing.Avatar != null && existing.Avatar.GetInstanceID() == target.Avatar.GetInstanceID())
                {
                    return;
                }
            }

            targets.Add(target);
        }

        /// <summary>
        /// Unit vector in the XZ plane at a uniformly random angle.
        /// </summary>
        private static UnityEngine.Vector3 PickRandomFlatDirection()
        {
            lock (RandomLock)
            {
                double angle = Random.NextDouble() * Math.PI * 2.0;
                return new UnityEngine.Vector3((float)Math.Cos(angle), 0f, (float)Math.Sin(angle));
            }
        }

        /// <summary>
        /// In a Photon multiplayer session this is the local Photon actor number; otherwise, or if
        /// that check throws, the resolver's value is used.
        /// </summary>
        private static int GetLocalActorNumber()
        {
            try
            {
                if (SemiFunc.IsMultiplayer() && Photon.Pun.PhotonNetwork.LocalPlayer != null)
                {
                    return Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber;
                }
            }
            catch
            {
            }

            return RtiTargetPlayerResolver.GetLocalActorNumberForDiagnostics();
        }

        /// <summary>
        /// Tries each teleport-style method name with one Vector3 argument on the target. It stops
        /// at the first one invoked without error and reports its name.
        /// </summary>
        private static bool TryInvokeVector3Method(object target, UnityEngine.Vector3 destination, out string report)
        {
            report = "No matching method was found.";

            if (target == null)
            {
                report = "Target was null.";
                return false;
            }

            string[] candidates = new string[]
            {
                "Teleport",
                "TeleportTo",
                "PlayerTeleport",
                "Warp",
                "WarpTo",
                "MoveToPosition",
                "SetPosition"
            };

            foreach (string candidate in candidates)
            {
                if (TryInvokeRuntimeMethod(target, candidate, destination))
                {
                    report = "Invoked " + candidate + "(Vector3).";
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Searches the type and its base types for a field, then a property, with this name (any
        /// visibility, instance or static). It returns the first value read. The result is null
        /// when no member exists, when reading fails, or when the value itself is null.
        /// </summary>
        private static object GetRuntimeMemberObject(object target, string memberName)
        {
            if (target == null || string.IsNullOrWhiteSpace(memberName))
            {
                return null;
            }

            Type type = target.GetType();

            while (type != null)
            {
                FieldInfo field = type.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

                if (field != null)
                {
                    try
                    {
                        object fieldTarget = field.IsStatic ? null : target;
                        return field.GetValue(fieldTarget);
                    }
                    catch
                    {
                    }
                }

                PropertyInfo property = type.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

                if (property != null && property.CanRead)
                {
                    try
                    {
                        MethodInfo getter = property.GetGetMethod(true);
                        object propertyTarget = getter != null && getter.IsStatic ? null : target;
                        return property.GetValue(propertyTarget);
                    }
                    catch
                    {
                    }
                }

                type = type.BaseType;
            }

            return null;
        }

        /// <summary>
        /// Writes through the first matching field or writable property, converting the value to
        /// the member's type. A failing write returns false with the exception message and does not
        /// look further up the hierarchy.
        /// </summary>
        private static bool TrySetRuntimeMemberValue(object target, string memberName, object value, out string report)
        {
            report = "";

            if (target == null)
            {
                report = "Target was null.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(memberName))
            {
                report = "Member name was blank.";
                return false;
            }

            Type type = target.GetType();

            while (type != null)
            {
                FieldInfo field = type.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

                if (field != null)
                {
                    try
                    {
                        object fieldTarget = field.IsStatic ? null : target;
                        field.SetValue(fieldTarget, ConvertRuntimeValue(value, field.FieldType));
                        return true;
                    }
                    catch (Exception ex)
                    {
                        report = ex.Message;
                        return false;
                    }
                }

                PropertyInfo property = type.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

                if (property != null && property.CanWrite)
                {
                    try
                    {
                        MethodInfo setter = property.GetSetMethod(true);
                        object propertyTarget = setter != null && setter.IsStatic ? null : target;
                        property.SetValue(propertyTarget, ConvertRuntimeValue(value, property.PropertyType));
                        return true;
                    }
                    catch (Exception ex)
                    {
                        report = ex.Message;
                        return false;
                    }
                }

                type = type.BaseType;
            }

            report = "Member was not found or was not writable.";
            return false;
        }

        /// <summary>
        /// Calls the first method on the type chain whose name matches ignoring case and whose
        /// parameter count matches, converting each argument. One try wraps the whole search, so a
        /// conversion or invocation failure on one candidate ends the search and returns false.
        /// </summary>
        private static bool TryInvokeRuntimeMethod(object target, string methodName, params object[] args)
        {
            if (target == null || string.IsNullOrWhiteSpace(methodName))
            {
                return false;
            }

            try
            {
                Type type = target.GetType();

                while (type != null)
                {
                    MethodInfo[] methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

                    foreach (MethodInfo method in methods)
                    {
                        if (!string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        ParameterInfo[] parameters = method.GetParameters();

                        if (parameters.Length != args.Length)
                        {
                            continue;
                        }

                        object[] converted = new object[args.Length];

                        for (int i = 0; i < args.Length; i++)
                        {
                            converted[i] = ConvertRuntimeValue(args[i], parameters[i].ParameterType);
                        }

                        object invocationTarget = method.IsStatic ? null : target;
                        method.Invoke(invocationTarget, converted);
                        return true;
                    }

                    type = type.BaseType;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Null becomes the default for value types. Assignable values pass through, and numeric
        /// and bool targets use Convert. Anything else goes to Convert.ChangeType, which throws for
        /// unconvertible types; the callers here catch that.
        /// </summary>
        private static object ConvertRuntimeValue(object value, Type targetType)
        {
            if (targetType == null)
            {
                return value;
            }

            if (value == null)
            {
                return targetType.IsValueType ? Activator.CreateInstance(targetType) : null;
            }

            Type valueType = value.GetType();

            if (targetType.IsAssignableFrom(valueType))
            {
                return value;
            }

            if (targetType == typeof(float))
            {
                return Convert.ToSingle(value);
            }

            if (targetType == typeof(double))
            {
                return Convert.ToDouble(value);
            }

            if (targetType == typeof(int))
            {
                return Convert.ToInt32(value);
            }

            if (targetType == typeof(bool))
            {
                return Convert.ToBoolean(value);
            }

            if (targetType == typeof(UnityEngine.Vector3) && value is UnityEngine.Vector3)
            {
                return (UnityEngine.Vector3)value;
            }

            return Convert.ChangeType(value, targetType);
        }

        /// <summary>
        /// If the game's host check throws, host is assumed.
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

        /// <summary>
        /// Lists targets as "Name (actor N)" separated by commas, or "none".
        /// </summary>
        private static string FormatTargets(List<RtiTargetPlayerInfo> targets)
        {
            if (targets == null || targets.Count == 0)
            {
                return "none";
            }

            StringBuilder sb = new StringBuilder();

            foreach (RtiTargetPlayerInfo target in targets)
            {
                if (target == null)
                {
                    continue;
                }

                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }

                sb.Append(target.PlayerName);
                sb.Append(" (actor ");
                sb.Append(target.ActorNumber);
                sb.Append(")");
            }

            return sb.Length == 0 ? "none" : sb.ToString();
        }

        /// <summary>
        /// Lists links as "A &lt;-&gt; B (moved actor N)" separated by semicolons, or "none".
        /// </summary>
        private static string FormatLinks(List<TetherLink> links, List<RtiTargetPlayerInfo> players)
        {
            if (links == null || links.Count == 0)
            {
                return "none";
            }

            StringBuilder sb = new StringBuilder();

            foreach (TetherLink link in links)
            {
                if (link == null)
                {
                    continue;
                }

                if (sb.Length > 0)
                {
                    sb.Append("; ");
                }

                sb.Append(GetPlayerName(players, link.FirstActor));
                sb.Append(" <-> ");
                sb.Append(GetPlayerName(players, link.SecondActor));
                sb.Append(" (moved actor ");
                sb.Append(link.MoveActor);
                sb.Append(")");
            }

            return sb.Length == 0 ? "none" : sb.ToString();
        }

        /// <summary>
        /// Falls back to "actor N" when the actor is unknown or has a blank name.
        /// </summary>
        private static string GetPlayerName(List<RtiTargetPlayerInfo> players, int actorNumber)
        {
            RtiTargetPlayerInfo player = FindPlayerByActor(players, actorNumber);

            if (player == null)
            {
                return "actor " + actorNumber.ToString();
            }

            return string.IsNullOrWhiteSpace(player.PlayerName) ? "actor " + actorNumber.ToString() : player.PlayerName;
        }

        /// <summary>
        /// Snapshot of a running local session, used to validate network hard pulls. Version ties
        /// it to the loop that registered it.
        /// </summary>
        private sealed class NetworkPullSession
        {
            internal int Version;
            internal float Expires;
            internal float PullsAllowedAt;
            internal List<TetherLink> Links = new List<TetherLink>();
            internal TetherSettings Settings = new TetherSettings();
        }

        /// <summary>
        /// Two tethered actors, the actor that is teleported, and where it is teleported.
        /// </summary>
        private sealed class TetherLink
        {
            public int FirstActor { get; set; }
            public int SecondActor { get; set; }
            public int MoveActor { get; set; }
            public UnityEngine.Vector3 MoveDestination { get; set; }
        }

        /// <summary>
        /// Per-session values, filled from the event options on the host and from the effect data
        /// on receivers.
        /// </summary>
        private sealed class TetherSettings
        {
            public float TetherLength { get; set; }
            public float TeleportDistance { get; set; }
            public float EdgePullStrength { get; set; }
            public float TumblePullStrength { get; set; }
            public int HumVolume { get; set; }
            public float ActivationGracePeriod { get; set; }
            public float VisualHeightOffset { get; set; }
            public float VisualDistanceFromPlayer { get; set; }
            public bool PlayerDonut { get; set; }
        }

        /// <summary>
        /// Each tube owns its property block, which is cleared and reused every frame instead of
        /// allocating a new one.
        /// </summary>
        private sealed class TetherTubeVisual
        {
            public UnityEngine.GameObject Object { get; set; }
            public UnityEngine.Renderer Renderer { get; set; }
            public UnityEngine.MaterialPropertyBlock PropertyBlock { get; } = new UnityEngine.MaterialPropertyBlock();
        }

        /// <summary>
        /// The vertex arrays are kept so the mesh can be refilled without new allocations.
        /// LastRadius and LastDiameter start at −1, so the first update always builds the mesh.
        /// </summary>
        private sealed class TetherRingVisual
        {
            public UnityEngine.GameObject Object { get; set; }
            public UnityEngine.Mesh Mesh { get; set; }
            public UnityEngine.Renderer Renderer { get; set; }
            public UnityEngine.MaterialPropertyBlock PropertyBlock { get; } = new UnityEngine.MaterialPropertyBlock();
            public Vector3[] Vertices { get; set; } = Array.Empty<Vector3>();
            public Vector3[] Normals { get; set; } = Array.Empty<Vector3>();
            public Vector2[] Uv { get; set; } = Array.Empty<Vector2>();
            public float LastRadius { get; set; } = -1f;
            public float LastDiameter { get; set; } = -1f;
        }

        /// <summary>
        /// Per-link visual objects and timing state for one session. Times start at −999 so no
        /// break or lockout is active at first, and opacity starts fully visible.
        /// </summary>
        private sealed class LocalTetherVisual
        {
            public TetherLink Link { get; set; } = null;
            public UnityEngine.GameObject Object { get; set; }
            public TetherTubeVisual CoreTube { get; set; }
            public TetherTubeVisual GlowTube { get; set; }
            public TetherTubeVisual OuterGlowTube { get; set; }
            public TetherTubeVisual IntersectionTube { get; set; }
            public List<UnityEngine.LineRenderer> BranchLines { get; set; } = new List<UnityEngine.LineRenderer>();
            public TetherRingVisual FirstCoreRing { get; set; }
            public TetherRingVisual FirstGlowRing { get; set; }
            public TetherRingVisual FirstOuterGlowRing { get; set; }
            public TetherRingVisual FirstIntersectionRing { get; set; }
            public TetherRingVisual SecondCoreRing { get; set; }
            public TetherRingVisual SecondGlowRing { get; set; }
            public TetherRingVisual SecondOuterGlowRing { get; set; }
            public TetherRingVisual SecondIntersectionRing { get; set; }
            public UnityEngine.Material IntersectionMaterial { get; set; }
            public UnityEngine.GameObject FirstEndpoint { get; set; }
            public UnityEngine.GameObject SecondEndpoint { get; set; }
            public UnityEngine.GameObject FirstIntersectionEndpoint { get; set; }
            public UnityEngine.GameObject SecondIntersectionEndpoint { get; set; }
            public float Phase { get; set; }
            public float VisualOpacityFactor { get; set; } = 1f;
            public float BrokenAtTime { get; set; } = -999f;
            public float BrokenUntilTime { get; set; } = -999f;
            public float LastExternalBreakUntilTime { get; set; } = -999f;
            public float NextHardPullAllowedTime { get; set; } = -999f;
            public bool HasSmoothedPlayerPoints { get; set; }
            public UnityEngine.Vector3 SmoothedFirstPlayerPoint { get; set; }
            public UnityEngine.Vector3 SmoothedSecondPlayerPoint { get; set; }
        }

        /// <summary>
        /// Refreshes the alive-player cache at most every 0.5 s of game time, on the main thread
        /// where Update runs.
        /// </summary>
        private sealed class RtiTetherRuntimeController : UnityEngine.MonoBehaviour
        {
            private float nextCacheUpdateTime;

            private void Update()
            {
                if (Time.time < nextCacheUpdateTime)
                {
                    return;
                }

                nextCacheUpdateTime = Time.time + 0.5f;
                RtiTetherManager.UpdateAlivePlayerCacheOnMainThread();
            }
        }
    }
}
