/*
 * Collects small helpers for the integration's player effects, the shared locks and tables they
 * use, and a component that runs a floating moshpit boombox zone. The reflection and upgrade-id
 * helpers read members by name, build alternate upgrade ids and write a diagnostic string listing
 * REPOLib upgrades and StatsManager upgrade keys. The zone controller must be set up by Initialize
 * before its Update does anything. While its timer runs, it hovers the boombox, keeps the native
 * boombox held and switched on, and sets each music source's volume, rolloff and optional Banana
 * Mode song. The music then fades out over a fixed window before the component removes itself and
 * unregisters the object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoTwitchIntegration
{
    public static partial class RtiPlayerEffectManager
    {
        /// <summary>
        /// Reads a property first, then a field, of the given name from the target's runtime type,
        /// for both public and non-public and both instance and static members. Returns null when
        /// nothing matches or when every read throws.
        /// </summary>
        private static object GetReflectedMemberObject(object target, string memberName)
        {
            // A null target or blank name returns null at once, because the lookup needs a runtime
            // type.
            if (target == null || string.IsNullOrWhiteSpace(memberName)) return null;

            Type type = target.GetType();

            PropertyInfo property = type.GetProperty(
                memberName,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            if (property != null && property.CanRead)
            {
                try
                {
                    // A static getter is invoked with a null target, and an instance getter with
                    // the target. If the getter throws, the exception is swallowed and the lookup
                    // falls through to a field of the same name.
                    return property.GetValue(property.GetGetMethod(true)?.IsStatic == true ? null : target);
                }
                catch
                {
                }
            }

            // Reached when no readable property exists or the property read failed, so a field can
            // still supply the value.
            FieldInfo field = type.GetField(
                memberName,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            if (field != null)
            {
                try
                {
                    return field.GetValue(field.IsStatic ? null : target);
                }
                catch
                {
                }
            }

            return null;
        }


        /// <summary>
        /// Turns the reflected value into text and never returns null: a missing member, a null
        /// value or a null ToString all give an empty string.
        /// </summary>
        private static string GetReflectedStringMember(object target, string memberName)
        {
            object value = GetReflectedMemberObject(target, memberName);
            if (value == null) return "";
            return value.ToString() ?? "";
        }


        /// <summary>
        /// Builds the ordered, case-insensitively distinct list of ids to try for an upgrade. The
        /// normalized id comes first, followed by one alternate spelling for four known ids. For
        /// example, a normalized id equal to "SprintSpeed" gives ["SprintSpeed", "Speed"], and an
        /// unmatched id gives a one-element list.
        /// </summary>
        private static string[] BuildUpgradeIdCandidates(string upgradeId)
        {
            string normalized = NormalizeTemporaryUpgradeId(upgradeId);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                // If normalization yields nothing, the trimmed raw id is used instead. A blank raw
                // id leaves an empty string, which the add step below skips, so the result can be
                // an empty array.
                normalized = string.IsNullOrWhiteSpace(upgradeId) ? "" : upgradeId.Trim();
            }

            List<string> candidates = new List<string>();
            AddUniqueUpgradeCandidate(candidates, normalized);

            // Also try the alternate spellings some upgrade ids are registered under.
            if (string.Equals(normalized, "ExtraJump", StringComparison.OrdinalIgnoreCase))
                AddUniqueUpgradeCandidate(candidates, "ExtraJumps");

            if (string.Equals(normalized, "CrouchRest", StringComparison.OrdinalIgnoreCase))
                AddUniqueUpgradeCandidate(candidates, "Crouch");

            if (string.Equals(normalized, "SprintSpeed", StringComparison.OrdinalIgnoreCase))
                AddUniqueUpgradeCandidate(candidates, "Speed");

            if (string.Equals(normalized, "TumbleLaunch", StringComparison.OrdinalIgnoreCase))
                AddUniqueUpgradeCandidate(candidates, "Launch");

            return candidates.ToArray();
        }


        /// <summary>
        /// Appends a candidate only when it is non-blank and not already present, ignoring case, so
        /// that a lookup never tries the same id twice.
        /// </summary>
        private static void AddUniqueUpgradeCandidate(List<string> candidates, string candidate)
        {
            if (candidates == null || string.IsNullOrWhiteSpace(candidate)) return;
            foreach (string existing in candidates)
            {
                if (string.Equals(existing, candidate, StringComparison.OrdinalIgnoreCase)) return;
            }

            // The duplicate check compares the untrimmed value, but the stored entry is trimmed.
            candidates.Add(candidate.Trim());
        }


        /// <summary>
        /// Removes a leading "playerUpgrade" prefix of any case, so "playerUpgradeSpeed" becomes
        /// "Speed" and a bare "playerUpgrade" becomes an empty string. Keys without the prefix come
        /// back unchanged.
        /// </summary>
        private static string StripPlayerUpgradePrefix(string dictionaryKey)
        {
            if (string.IsNullOrWhiteSpace(dictionaryKey)) return "";

            if (dictionaryKey.StartsWith("playerUpgrade", StringComparison.OrdinalIgnoreCase))
            {
                return dictionaryKey.Substring("playerUpgrade".Length);
            }

            return dictionaryKey;
        }


        /// <summary>
        /// Builds one log line in two sections, the REPOLib upgrade ids and then the StatsManager
        /// dictionary keys that mention "playerUpgrade". Each section catches its own exception and
        /// writes the message, so a failure in the first still lets the second run.
        /// </summary>
        private static string BuildUpgradeDiagnostics()
        {
            StringBuilder writer = new StringBuilder();

            try
            {
                IReadOnlyList<PlayerUpgrade> upgrades = Upgrades.PlayerUpgrades;
                writer.Append("REPOLib upgrades: ");
                if (upgrades == null || upgrades.Count <= 0)
                {
                    writer.Append("none");
                }
                else
                {
                    int appended = 0;
                    foreach (PlayerUpgrade upgrade in upgrades)
                    {
                        if (upgrade == null) continue;
                        if (appended > 0) writer.Append("; ");
                        writer.Append(upgrade.UpgradeId);
                        appended++;
                        // The list stops at 20 non-null ids, followed by "; ...", which keeps the
                        // log line bounded.
                        if (appended >= 20)
                        {
                            writer.Append("; ...");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                writer.Append("REPOLib upgrade diagnostics failed: ");
                writer.Append(ex.Message);
            }

            writer.Append(" | StatsManager dictionaries: ");
            try
            {
                // When no dictionary root is found, the reason from the lookup is appended and the
                // method returns right away, so nothing further is added after it.
                if (!TryGetStatsManagerDictionaryRoot(out System.Collections.IDictionary root, out string reason))
                {
                    writer.Append("none. ");
                    writer.Append(reason);
                    return writer.ToString();
                }

                int appended = 0;
                foreach (object keyObject in root.Keys)
                {
                    string key = keyObject?.ToString() ?? "";
                    // Keys are matched by substring, not by prefix, so a key that has
                    // "playerUpgrade" anywhere in it is listed. At most 30 keys are listed.
                    if (string.IsNullOrWhiteSpace(key) || key.IndexOf("playerUpgrade", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    if (appended > 0) writer.Append("; ");
                    writer.Append(key);
                    appended++;
                    if (appended >= 30)
                    {
                        writer.Append("; ...");
                        break;
                    }
                }

                // A root whose keys contain no upgrade entries is reported as "none", together
                // with the lookup's reason text.
                if (appended == 0)
                {
                    writer.Append("none. ");
                    writer.Append(reason);
                }
            }
            catch (Exception ex)
            {
                writer.Append("StatsManager dictionary diagnostics failed: ");
                writer.Append(ex.Message);
            }

            return writer.ToString();
        }


        /// <summary>
        /// Keeps only letters and digits, lowercased with the invariant culture, so spacing,
        /// punctuation and case do not affect matching. For example, "Extra Jump-2" becomes
        /// "extrajump2".
        /// </summary>
        private static string NormalizeUpgradeLookupKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            StringBuilder builder = new StringBuilder();
            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c))
                {
                    builder.Append(char.ToLowerInvariant(c));
                }
            }

            return builder.ToString();
        }


        /// <summary>
        /// Any exception from the game's multiplayer check is treated as singleplayer.
        /// </summary>
        private static bool IsMultiplayer()
        {
            try { return SemiFunc.IsMultiplayer(); }
            catch { return false; }
        }


        /// <summary>
        /// Returns the Photon actor number only in multiplayer when a local player exists.
        /// Singleplayer, a missing player or an exception all give 1.
        /// </summary>
        private static int GetLocalActorNumber()
        {
            try { if (SemiFunc.IsMultiplayer() && PhotonNetwork.LocalPlayer != null) return PhotonNetwork.LocalPlayer.ActorNumber; } catch { }
            return 1;
        }


        /// <summary>
        /// Parses a comma-separated list of actor numbers and keeps the first occurrence of each
        /// positive integer, in order. For example, " 3, 5,3,x,-1" gives [3, 5]. Blank input gives
        /// an empty list.
        /// </summary>
        private static List<int> ParseActorNumberCsv(string value)
        {
            List<int> result = new List<int>();
            if (string.IsNullOrWhiteSpace(value)) return result;
            string[] parts = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                if (int.TryParse(part.Trim(), out int actorNumber) && actorNumber > 0 && !result.Contains(actorNumber)) result.Add(actorNumber);
            }

            return result;
        }

        /// <summary>
        /// Separate lock objects for each effect family, so one effect's state can be updated
        /// without blocking another's.
        /// </summary>
        private static readonly object HourglassEffectLock = new object();
        private static readonly object MoshpitEffectLock = new object();
        private static readonly object DiscombobulateEffectLock = new object();

        private static readonly object VoicePresentationLock = new object();
        /// <summary>
        /// Voice presentation versions are keyed by string, ignoring case. Generations and
        /// controlled voice chats are keyed by actor number, and the voice-chat table is guarded by
        /// VoiceOverrideLock.
        /// </summary>
        private static readonly Dictionary<string, int> VoicePresentationVersions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<int, int> VoicePresentationActorGenerations = new Dictionary<int, int>();
        private static readonly object VoiceOverrideLock = new object();
        private static readonly Dictionary<int, PlayerVoiceChat> RtiControlledVoiceChats = new Dictionary<int, PlayerVoiceChat>();
        private static readonly object TemporaryUpgradeLock = new object();
        private static readonly object CrouchRestRegenLock = new object();
        /// <summary>
        /// The active sessions and saved baselines for temporary upgrades are keyed
        /// case-insensitively, so ids that differ only in case share one entry.
        /// </summary>
        private static readonly Dictionary<string, TemporaryUpgradeActiveSession> TemporaryUpgradeActiveSessions = new Dictionary<string, TemporaryUpgradeActiveSession>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, TemporaryUpgradeBaselineState> TemporaryUpgradeBaselines = new Dictionary<string, TemporaryUpgradeBaselineState>(StringComparer.OrdinalIgnoreCase);

        private sealed partial class RtiMoshpitBoomboxZoneController : MonoBehaviour
        {
            /// <summary>
            /// Timing and audio constants are in seconds. The fade-out window also extends how long
            /// the component lives after the zone timer ends.
            /// </summary>
            private const float EffectExpressionDuration = 0.25f;
            private const float BoomboxActivationRefreshInterval = 0.75f;
            private const float MusicFadeInSeconds = 0.35f;
            private const float MusicFadeOutSeconds = 1.50f;
            private const string MoshpitBoostAudioSourceObjectPrefix = "RTI Moshpit Audio Boost";
            private const float BananaSongPlaybackPositionToleranceSeconds = 0.35f;
            private const float BananaSongPlaybackBehindToleranceSeconds = 1.25f;
            // Kept at false for parity with the normal/rainbow modes: Banana Mode swaps
            // the moshpit boombox song outright instead of layering volume boosts on top.
            private const bool AllowLayeredBoostForBananaSongs = false;
            /// <summary>
            /// Floating motion settings: amplitudes are in world units or degrees, and rates are
            /// full sine cycles per second.
            /// </summary>
            private const float FloatingHoverAmplitude = 0.22f;
            private const float FloatingHoverCyclesPerSecond = 0.72f;
            private const float FloatingSwayAmplitude = 0.08f;
            private const float FloatingSwayCyclesPerSecond = 0.38f;
            private const float FloatingYawDegrees = 13.0f;
            private const float FloatingYawCyclesPerSecond = 0.26f;
            private const float FloatingPitchDegrees = 4.5f;
            private const float FloatingRollDegrees = 6.5f;
            private const float FloatingTiltCyclesPerSecond = 0.62f;
            /// <summary>
            /// startTime is when Initialize ran. endTime marks the end of the zone effect, and the
            /// component stays alive for another MusicFadeOutSeconds after it.
            /// </summary>
            private float startTime;
            private float endTime;
            private float nextBoomboxActivationRefreshTime;
            private GameObject localEffectLight;
            private object localPhysGrabber;
            /// <summary>
            /// Instance id of the one native source allowed to play the Banana song. A value of 0
            /// means no source has claimed it yet.
            /// </summary>
            private int primaryBananaSongAudioSourceId;
            private AudioClip bananaSongClip;
            /// <summary>
            /// Holds the Banana Mode flag for this object, taken either from host-registered
            /// settings or, on the host, from the local options.
            /// </summary>
            private bool bananaModeEnabledForThisObject;
            private float moshpitBananaSongStartTime;
            private float moshpitBananaSongBpm;
            private float nextAudioSourceRefreshTime;
            private bool localPlayerInside;
            /// <summary>
            /// nativeBoomboxActivated is set once an activation attempt succeeds and is not cleared
            /// by the refresh loop. It also makes a swapped Banana song start playing.
            /// </summary>
            private bool nativeBoomboxActivated;
            private bool nativeBoomboxHoldRegistered;
            /// <summary>
            /// Makes StopLocalZoneEffect run only once, on the first frame after the timer ends.
            /// </summary>
            private bool statusStoppedAfterEnd;
            private bool initialized;
            /// <summary>
            /// The hover motion is relative to the position and rotation captured the first time
            /// they are needed, so the offsets do not add up from frame to frame.
            /// </summary>
            private bool floatingAnchorCaptured;
            private Vector3 floatingBasePosition;
            /// <summary>
            /// A random phase offset from 0 to 1000, so that two zones spawned together do not bob
            /// in step.
            /// </summary>
            private float floatingSeed;

            /// <summary>
            /// Sets up the zone and must run before Update does anything. It clamps the radius to
            /// at least 0.5 and the duration to at least 1 second, resolves Banana Mode settings,
            /// freezes and floats the boombox, registers a native hold, and turns the boombox on.
            /// </summary>
            public void Initialize(float effectRadius, float duration, string viewerName, string triggerIdentifier, string triggerSource)
            {
                radius = Mathf.Max(0.5f, effectRadius);
                startTime = Time.time;
                endTime = startTime + Math.Max(1f, duration);
                user = viewerName ?? "";
                triggerId = triggerIdentifier ?? "";
                source = triggerSource ?? "";
                floatingAnchorCaptured = false;
                floatingSeed = UnityEngine.Random.Range(0f, 1000f);
                primaryBananaSongAudioSourceId = 0;
                // Clears the per-source Banana tracking and any boost sources left over, so that
                // calling Initialize again starts fresh.
                bananaSongInitializedAudioSourceIds.Clear();
                CleanupBoostAudioSources();

                // Settings registered for this object take priority on every peer. The clip is
                // loaded by its registered asset name, so all peers play the same song.
                if (RtiBananaModeEventAssetRegistry.TryGetSettingsForObject(
                    base.gameObject,
                    out bananaModeEnabledForThisObject,
                    out moshpitBananaSongAssetName,
                    out moshpitBananaSongStartTime,
                    out moshpitBananaSongBpm,
                    out string moshpitBananaAssetReport))
                {
                    bananaSongClip = RtiMoshpitEventOptions.TryLoadBananaSongClip(bananaModeEnabledForThisObject, moshpitBananaSongAssetName, out string moshpitBananaClipReport);
                    // A registered BPM of about zero is treated as unknown and looked up from the
                    // asset name.
                    if (moshpitBananaSongBpm <= 0.001f && RtiMoshpitEventOptions.TryGetBananaSongBpmForAssetName(moshpitBananaSongAssetName, out float moshpitDetectedBpm))
                    {
                        moshpitBananaSongBpm = moshpitDetectedBpm;
                    }
                    bananaSongReport = moshpitBananaAssetReport + " " + moshpitBananaClipReport;
                }
                else
                {
                    moshpitBananaSongBpm = 0f;
                    moshpitBananaSongStartTime = 0f;
                    moshpitBananaSongAssetName = "";
                    // With no registered settings, only the host or a singleplayer game picks a
                    // song from local options, sized to cover the required playback time for this
                    // duration.
                    if (RtiPlayerEffectManager.IsHostOrSingleplayer())
                    {
                        bananaModeEnabledForThisObject = RtiMoshpitEventOptions.BananaModeEnabled;
                        float requiredSeconds = RtiMoshpitEventOptions.GetRequiredBananaSongPlaybackSeconds(duration);
                        bananaSongClip = RtiMoshpitEventOptions.TryPickBananaSongClip(requiredSeconds, out moshpitBananaSongStartTime, out moshpitBananaSongBpm, out bananaSongReport);
                    }
                    else
                    {
                        // Never let an unregistered client scan/play the normal or rainbow song pool.
                        // Its visuals must remain native until a host/snapshot-authoritative object is registered.
                        bananaModeEnabledForThisObject = false;
                        bananaSongClip = null;
                        bananaSongReport = "No host-authoritative Moshpit Banana Mode settings were available yet. Client-local Banana Mode was ignored and native/default assets were retained.";
                    }
                }

                // Set before the setup calls below, and it is the gate that lets Update start
                // working.
                initialized = true;
                PrepareFloatingBoombox();
                ApplyBananaModeVisualOverridesToExistingVisuals();

                // The hold lasts for the duration plus the fade-out, so the native boombox stays
                // held until the music has faded.
                nativeBoomboxHoldRegistered = RtiNativeBoomboxHoldRegistry.Register(
                    base.gameObject,
                    duration + MusicFadeOutSeconds,
                    user,
                    triggerId,
                    out string nativeHoldReport);

                ApplyConfiguredBoomboxAudioSettings(true);
                // Activation is attempted before the forced hold tick and the second audio pass,
                // so that both run against a boombox that has been switched on.
                nativeBoomboxActivated = ActivateNativeBoombox(true, true);

                // Registering the hold does not guarantee the boombox music source is already
                // playing. Force one native pass so the real boombox plays first, then reapply
                // the zone audio settings while it is active.
                string nativeHoldForceReport;
                RtiNativeBoomboxHoldRegistry.ForceNativeHoldTick(base.gameObject, out nativeHoldForceReport);
                ApplyConfiguredBoomboxAudioSettings(true);
                // The first periodic activation retry is scheduled 0.75 seconds after setup.
                nextBoomboxActivationRefreshTime = Time.time + BoomboxActivationRefreshInterval;

                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo($"Moshpit boombox zone initialized.\n" +
                                       $"  User: {user}\n" +
                                       $"  Trigger ID: {triggerId}\n" +
                                       $"  Source: {source}\n" +
                                       $"  Radius: {radius:0.###}\n" +
                                       $"  Duration: {duration:0.###}\n" +
                                       $"  Object: {base.gameObject.name}\n" +
                                       $"  Native boombox hold registered: {nativeBoomboxHoldRegistered}\n" +
                                       $"  Native boombox hold report: {nativeHoldReport}\n" +
                                       $"  Native boombox activation attempted: {nativeBoomboxActivated}\n" +
                                       $"  Banana Mode visual palette: {(bananaModeEnabledForThisObject ? "light blue/yellow" : "normal cyan/magenta")}\n" +
                                       $"  Music volume: {RtiMoshpitEventOptions.MusicVolume}\n" +
                                       $"  Music fade in seconds: {MusicFadeInSeconds:0.###}\n" +
                                       $"  Music fade out seconds: {MusicFadeOutSeconds:0.###}\n" +
                                       $"  Banana song clip: {(bananaSongClip == null ? "native boombox music" : bananaSongClip.name)}\n" +
                                       $"  Banana song start time: {moshpitBananaSongStartTime.ToString("0.###")}\n" +
                                       $"  Banana song BPM: {RtiMoshpitEventOptions.FormatBpmForLog(moshpitBananaSongBpm)}\n" +
                                       $"  Banana song required playback seconds: {RtiMoshpitEventOptions.GetRequiredBananaSongPlaybackSeconds(duration):0.###}\n" +
                                       $"  Banana song report: {bananaSongReport}\n" +
                                       $"  Music full-volume radius: {radius:0.###}\n" +
                                       $"  Music half-volume distance: {(radius + 2f):0.###}\n" +
                                       $"  Music silent distance: {(radius + 28f):0.###}");
                }
            }

            /// <summary>
            /// Runs each frame once initialized. After the timer ends it keeps the boombox
            /// floating, held and fading for MusicFadeOutSeconds, and then removes this component.
            /// The local player effect runs only while the timer is active.
            /// </summary>
            private void Update()
            {
                if (!initialized) return;

                // Destroy(this) removes only this component, not the boombox object, and OnDestroy
                // then releases the hold and switches the boombox off.
                if (Time.time >= endTime + MusicFadeOutSeconds)
                {
                    Destroy(this);
                    return;
                }

                bool active = Time.time < endTime;
                // The local zone effect is stopped once, at the end of the timer, rather than on
                // every frame of the fade-out.
                if (!active && !statusStoppedAfterEnd)
                {
                    statusStoppedAfterEnd = true;
                    StopLocalZoneEffect();
                }

                // The visible boombox hovers/drifts continuously, and the
                // native boombox stays held/ON while the timer/fade-out is running.
                UpdateFloatingPresentation();
                // The hold tick runs every frame, while activation retries are throttled inside
                // their own method, and the audio pass uses the cached source list unless it is
                // due for a rescan.
                RefreshNativeBoomboxHold();
                RefreshNativeBoomboxActivation();
                ApplyConfiguredBoomboxAudioSettings(false);

                // The local zone effect is timer-scoped, so it stops at the end of the
                // duration while the longer boombox-music fade runs.
                if (!active)
                {
                    return;
                }

                UpdateLocalPlayerZoneEffect();
            }

            /// <summary>
            /// Reverses setup when the component goes away: it stops the local effect, removes
            /// boost sources, unregisters the object from both registries and switches the native
            /// boombox off.
            /// </summary>
            private void OnDestroy()
            {
                StopLocalZoneEffect();
                CleanupBoostAudioSources();
                RtiBananaModeEventAssetRegistry.Unregister(base.gameObject);
                RtiNativeBoomboxHoldRegistry.Unregister(base.gameObject);
                ActivateNativeBoombox(false, true);
            }

            /// <summary>
            /// Recolors every light and particle system under the object, including inactive ones,
            /// using the Banana palette. Each child's index picks its color, and a failure in the
            /// lights pass does not stop the particles pass.
            /// </summary>
            private void ApplyBananaModeVisualOverridesToExistingVisuals()
            {
                if (!bananaModeEnabledForThisObject) return;

                try
                {
                    Light[] allLights = base.gameObject.GetComponentsInChildren<Light>(true);
                    for (int i = 0; i < allLights.Length; i++)
                    {
                        Light light = allLights[i];
                        if (light == null) continue;
                        // Only the color is changed, so intensity, range and the other light
                        // settings stay as they were.
                        light.color = GetMoshpitThemeColor(true, i);
                    }
                }
                catch
                {
                }

                try
                {
                    ParticleSystem[] allParticles = base.gameObject.GetComponentsInChildren<ParticleSystem>(true);
                    for (int i = 0; i < allParticles.Length; i++)
                    {
                        ParticleSystem particle = allParticles[i];
                        if (particle == null) continue;
                        ParticleSystem.MainModule main = particle.main;
                        main.startColor = new ParticleSystem.MinMaxGradient(GetMoshpitThemeColor(true, i));
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Looks for a PhotonView on this object first, then on its children (including
            /// inactive ones), and then on its parents. Returns 0 when none is found or an error
            /// occurs.
            /// </summary>
            private int TryGetOwnPhotonViewId()
            {
                try
                {
                    PhotonView photonView = base.gameObject.GetComponent<PhotonView>();
                    if (photonView == null) photonView = base.gameObject.GetComponentInChildren<PhotonView>(true);
                    if (photonView == null) photonView = base.gameObject.GetComponentInParent<PhotonView>();
                    return photonView == null ? 0 : photonView.ViewID;
                }
                catch
                {
                    return 0;
                }
            }

            /// <summary>
            /// Enables every renderer under the boombox, caches its rigidbodies, then captures the
            /// hover anchor, freezes the bodies and applies the first pose, all in one pass.
            /// </summary>
            private void PrepareFloatingBoombox()
            {
                try
                {
                    Renderer[] renderers = base.gameObject.GetComponentsInChildren<Renderer>(true);
                    for (int i = 0; i < renderers.Length; i++)
                    {
                        Renderer renderer = renderers[i];
                        if (renderer != null)
                        {
                            renderer.enabled = true;
                        }
                    }

                    // The cached rigidbody list is reused each frame by the freeze step. If
                    // anything throws, it is replaced with an empty array so that later frames
                    // skip it.
                    rigidbodies = base.gameObject.GetComponentsInChildren<Rigidbody>(true);
                    CaptureFloatingAnchorIfNeeded();
                    FreezeFloatingRigidbodies();
                    UpdateFloatingTransform();
                }
                catch
                {
                    rigidbodies = new Rigidbody[0];
                }
            }

            /// <summary>
            /// Runs the same anchor, freeze and transform steps every frame, and swallows errors so
            /// that motion problems do not stop the audio and hold refresh that follow in Update.
            /// </summary>
            private void UpdateFloatingPresentation()
            {
                try
                {
                    CaptureFloatingAnchorIfNeeded();
                    FreezeFloatingRigidbodies();
                    UpdateFloatingTransform();
                }
                catch
                {
                }
            }

            /// <summary>
            /// Captures the anchor only once, so the hover always oscillates around the position
            /// and rotation the boombox had at first use.
            /// </summary>
            private void CaptureFloatingAnchorIfNeeded()
            {
                if (floatingAnchorCaptured) return;

                floatingBasePosition = base.transform.position;
                floatingBaseRotation = base.transform.rotation;
                floatingAnchorCaptured = true;
            }

            /// <summary>
            /// Turns off gravity on every cached body and clears the velocities of non-kinematic
            /// ones, so physics does not pull the boombox away from the pose set by the transform
            /// step.
            /// </summary>
            private void FreezeFloatingRigidbodies()
            {
                if (rigidbodies == null) return;

                for (int i = 0; i < rigidbodies.Length; i++)
                {
                    Rigidbody rigidbody = rigidbodies[i];
                    if (rigidbody == null) continue;

                    rigidbody.useGravity = false;
                    // Kinematic bodies keep their velocities as they are, and only their gravity
                    // flag is changed.
                    if (rigidbody.isKinematic)
                    {
                        continue;
                    }

                    rigidbody.linearVelocity = Vector3.zero;
                    rigidbody.angularVelocity = Vector3.zero;
                }
            }

            /// <summary>
            /// Builds the pose from elapsed time and the seed. The bob is up to ±0.22 units on
            /// world up, with one cycle about every 1.39 seconds. The sway is up to ±0.08 units
            /// right and ±0.044 forward in the anchor's frame. The rotation swings up to ±13° yaw,
            /// ±4.5° pitch and ±6.5° roll.
            /// </summary>
            private void UpdateFloatingTransform()
            {
                if (!floatingAnchorCaptured) return;

                float elapsed = Mathf.Max(0f, Time.time - startTime);
                float seed = floatingSeed;
                float twoPi = Mathf.PI * 2f;
                // Each channel scales the seed by its own factor, so the channels stay out of
                // phase with one another even though they share one seed.
                float hoverPhase = ((elapsed * FloatingHoverCyclesPerSecond) + seed) * twoPi;
                float swayPhase = ((elapsed * FloatingSwayCyclesPerSecond) + (seed * 0.37f)) * twoPi;
                float yawPhase = ((elapsed * FloatingYawCyclesPerSecond) + (seed * 0.19f)) * twoPi;
                float tiltPhase = ((elapsed * FloatingTiltCyclesPerSecond) + (seed * 0.53f)) * twoPi;

                Vector3 swayOffset = (Vector3.right * (Mathf.Sin(swayPhase) * FloatingSwayAmplitude)) +
                                     (Vector3.forward * (Mathf.Cos(swayPhase * 0.73f) * FloatingSwayAmplitude * 0.55f));
                // The sway offset is rotated by the anchor rotation, so it follows the boombox's
                // facing, while the bob stays on world up.
                Vector3 worldOffset = (floatingBaseRotation * swayOffset) + (Vector3.up * (Mathf.Sin(hoverPhase) * FloatingHoverAmplitude));
                float extraYaw = Mathf.Sin(yawPhase) * FloatingYawDegrees;
                float extraPitch = Mathf.Sin(tiltPhase) * FloatingPitchDegrees;
                float extraRoll = Mathf.Cos(tiltPhase * 0.81f) * FloatingRollDegrees;

                base.transform.position = floatingBasePosition + worldOffset;
                // The extra angles are applied on top of the anchor rotation, so the tilt does not
                // accumulate between frames.
                base.transform.rotation = floatingBaseRotation * Quaternion.Euler(extraPitch, extraYaw, extraRoll);
            }

            /// <summary>
            /// Ticks the native hold every frame. A later success marks the hold as registered even
            /// if registration in Initialize failed.
            /// </summary>
            private void RefreshNativeBoomboxHold()
            {
                bool ok = RtiNativeBoomboxHoldRegistry.ForceNativeHoldTick(base.gameObject, out string report);
                // The flag only ever moves from false to true here, and a failed tick does not
                // clear it.
                if (!nativeBoomboxHoldRegistered && ok)
                {
                    nativeBoomboxHoldRegistered = true;
                }

                if (Plugin.ExtendedLogging.Value && !ok)
                {
                    Plugin.Log.LogInfo($"Moshpit boombox native hold refresh failed.\n" +
                                       $"  Trigger ID: {triggerId}\n" +
                                       $"  Object: {base.gameObject.name}\n" +
                                       $"  Report: {report}");
                }
            }

            /// <summary>
            /// Retries native activation at most once every 0.75 seconds, then forces a rescan of
            /// the audio sources, since activation can start or replace sources.
            /// </summary>
            private void RefreshNativeBoomboxActivation()
            {
                if (Time.time < nextBoomboxActivationRefreshTime) return;

                nextBoomboxActivationRefreshTime = Time.time + BoomboxActivationRefreshInterval;
                bool activated = ActivateNativeBoombox(true, false);
                if (activated)
                {
                    nativeBoomboxActivated = true;
                }

                // Runs even when activation fails, so a source that has appeared since the last
                // pass still gets its volume and rolloff.
                ApplyConfiguredBoomboxAudioSettings(true);
            }

            /// <summary>
            /// Sets the volume and 3D rolloff on every native music source, adds boost sources when
            /// the volume is above 1, and removes boost sources whose native source is gone. Errors
            /// are swallowed, so a bad frame is simply retried on the next one.
            /// </summary>
            private void ApplyConfiguredBoomboxAudioSettings(bool forceRefresh)
            {
                try
                {
                    // Rescans the child sources when forced, when none are cached, or every 0.5
                    // seconds.
                    if (forceRefresh || audioSources == null || audioSources.Length == 0 || Time.time >= nextAudioSourceRefreshTime)
                    {
                        RefreshNativeAudioSources();
                        nextAudioSourceRefreshTime = Time.time + 0.50f;
                    }

                    if (audioSources == null || audioSources.Length == 0)
                    {
                        CleanupBoostAudioSources();
                        return;
                    }

                    // The option is a percentage of normal volume, capped at 10 times. For
                    // example, 250 becomes 2.5.
                    float volume = Mathf.Clamp(RtiMoshpitEventOptions.MusicVolume / 100f, 0f, 10f);
                    float fadeMultiplier = GetMusicFadeMultiplier();
                    bool useBananaSong = bananaModeEnabledForThisObject && bananaSongClip != null;
                    // With a volume of 2.5, boostCount is 3, giving 2 boost sources for each
                    // native source at a volume of about 0.833 each, 2.5 in total. A Banana song
                    // or near-zero volume uses a single source with no boosts.
                    int boostCount = (volume <= 0.001f || useBananaSong) ? 1 : Mathf.Clamp(Mathf.CeilToInt(volume), 1, 10);
                    int boostSourceCountPerAudioSource = useBananaSong && !AllowLayeredBoostForBananaSongs
                        ? 0
                        : Mathf.Max(0, boostCount - 1);

                    // Each source is capped at 1, so for a Banana song at 2.5 the result is simply
                    // 1 times the fade. The fade multiplier scales both the native sources and the
                    // boost sources.
                    float baseVolumePerSource = boostCount <= 0 ? 0f : Mathf.Clamp01(volume / boostCount) * fadeMultiplier;
                    float effectiveBaseVolume = baseVolumePerSource;
                    float fullVolumeDistance = Mathf.Max(0.5f, radius);
                    // Full volume is kept inside the radius and the curve is shaped to fall to
                    // half 1 unit beyond it and to silence 28 units after that. For example, a
                    // radius of 4 gives 4, 5 and 33.
                    float halfVolumeDistance = fullVolumeDistance + 1f;
                    float silentDistance = halfVolumeDistance + 28f;
                    HashSet<int> activeBoostInstanceIds = new HashSet<int>();

                    // The set collects the instance ids of the native sources that are still
                    // present. The orphan cleanup below removes boost sources tied to any other
                    // id.
                    foreach (AudioSource audioSource in audioSources)
                    {
                        if (audioSource == null || IsBoostAudioSource(audioSource)) continue;

                        int sourceInstanceId = audioSource.GetInstanceID();
                        activeBoostInstanceIds.Add(sourceInstanceId);
                        bool primaryConfigured = ConfigureMoshpitAudioSource(audioSource, effectiveBaseVolume, fullVolumeDistance, halfVolumeDistance, silentDistance);
                        if (!primaryConfigured)
                        {
                            // A source that lost the Banana song claim keeps no boost sources, so
                            // it stays silent.
                            DestroyBoostAudioSourcesForSource(sourceInstanceId);
                            continue;
                        }

                        SyncBoostAudioSources(audioSource, boostSourceCountPerAudioSource, baseVolumePerSource, fullVolumeDistance, halfVolumeDistance, silentDistance);
                    }

                    // Runs after every native source has been visited, so only boost sources whose
                    // native source has disappeared are removed.
                    CleanupOrphanedBoostAudioSources(activeBoostInstanceIds);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Returns the smaller of a 0.35 second ramp-in and a 1.5 second ramp-out after
            /// endTime. For example, 0.1 seconds after start gives about 0.286, and 0.75 seconds
            /// after the end gives 0.5.
            /// </summary>
            private float GetMusicFadeMultiplier()
            {
                float fadeIn = Mathf.Clamp01((Time.time - startTime) / MusicFadeInSeconds);
                float fadeOut = 1f;

                if (Time.time >= endTime)
                {
                    fadeOut = 1f - Mathf.Clamp01((Time.time - endTime) / MusicFadeOutSeconds);
                }

                return Mathf.Clamp01(Mathf.Min(fadeIn, fadeOut));
            }

            /// <summary>
            /// Caches every child AudioSource, including those on inactive objects, except the
            /// boost sources this component created, so boosts are never boosted again.
            /// </summary>
            private void RefreshNativeAudioSources()
            {
                try
                {
                    AudioSource[] found = base.gameObject.GetComponentsInChildren<AudioSource>(true);
                    List<AudioSource> nativeSources = new List<AudioSource>();
                    foreach (AudioSource audioSource in found)
                    {
                        if (audioSource == null || IsBoostAudioSource(audioSource)) continue;
                        nativeSources.Add(audioSource);
                    }
                    audioSources = nativeSources.ToArray();
                }
                catch
                {
                    audioSources = new AudioSource[0];
                }
            }

            /// <summary>
            /// Boost sources are recognized only by the name prefix of their GameObject, so a
            /// native object whose name begins with that prefix would be treated as a boost.
            /// </summary>
            private bool IsBoostAudioSource(AudioSource audioSource)
            {
                if (audioSource == null || audioSource.gameObject == null) return false;
                string name = audioSource.gameObject.name ?? "";
                return name.StartsWith(MoshpitBoostAudioSourceObjectPrefix, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Returns false only when the source must stay silent because another source holds the
            /// Banana song. Otherwise it sets the volume clamped to 1 and a custom rolloff between
            /// the full and silent distances.
            /// </summary>
            private bool ConfigureMoshpitAudioSource(AudioSource audioSource, float volume, float fullVolumeDistance, float halfVolumeDistance, float silentDistance)
            {
                if (audioSource == null) return false;

                bool useBananaSong = ApplyBananaSongClipIfNeeded(audioSource);
                if (!useBananaSong)
                {
                    StopDuplicateBananaSongAudioSource(audioSource, bananaSongClip);
                    return false;
                }

                // Any amount over 1 is delivered by the boost sources.
                audioSource.volume = Mathf.Clamp01(volume);

                // Use 3D custom rolloff for Moshpit radius control; volume above
                // 1.0 is preserved through stacked boost AudioSources.
                audioSource.rolloffMode = AudioRolloffMode.Custom;

                // Full volume remains through the configured radius, then
                // fades to silence over the remaining falloff distance.
                audioSource.minDistance = fullVolumeDistance;
                audioSource.maxDistance = silentDistance;
                audioSource.SetCustomCurve(AudioSourceCurveType.CustomRolloff, BuildMoshpitRolloffCurve(fullVolumeDistance, halfVolumeDistance, silentDistance));
                return true;
            }

            /// <summary>
            /// Swaps the selected Banana clip onto a native source when it should be replaced. The
            /// return value is false only when another source already owns the song. With no
            /// selected clip, no replacement needed or an exception, it returns true so the source
            /// is still configured.
            /// </summary>
            private bool ApplyBananaSongClipIfNeeded(AudioSource audioSource)
            {
                AudioClip selectedBananaSongClip = bananaSongClip;
                if (audioSource == null || selectedBananaSongClip == null) return true;
                if (!ShouldReplaceWithBananaSong(audioSource)) return true;

                try
                {
                    int sourceInstanceId = audioSource.GetInstanceID();
                    // Only one native source may play the song, and the others are stopped and
                    // muted so the song is not heard twice.
                    if (!TryClaimPrimaryBananaSongAudioSource(audioSource))
                    {
                        StopDuplicateBananaSongAudioSource(audioSource, selectedBananaSongClip);
                        return false;
                    }

                    // Read before Stop below, so a source that was already playing, or a boombox
                    // that has been switched on, starts the new clip at once.
                    bool wasPlaybackRequested = audioSource.isPlaying || nativeBoomboxActivated;
                    float configuredStart = GetConfiguredBananaSongStartTime(selectedBananaSongClip);

                    // Swapping the clip stops the source, turns off looping and seeks to the start
                    // time. It also records the source as initialized so the start time is not
                    // applied again on later passes.
                    if (audioSource.clip != selectedBananaSongClip)
                    {
                        audioSource.Stop();
                        audioSource.clip = selectedBananaSongClip;
                        audioSource.loop = false;
                        SetAudioSourceTimeSafely(audioSource, configuredStart, selectedBananaSongClip);
                        bananaSongInitializedAudioSourceIds.Add(sourceInstanceId);

                        if (wasPlaybackRequested)
                        {
                            audioSource.Play();
                            // The seek is repeated after Play, so playback starts from the
                            // configured start time.
                            SetAudioSourceTimeSafely(audioSource, configuredStart, selectedBananaSongClip);
                        }
                        return true;
                    }

                    audioSource.loop = false;

                    // Covers a source that already holds the Banana clip but was never initialized
                    // by this component. It is seeked once and started if playback was requested.
                    if (!bananaSongInitializedAudioSourceIds.Contains(sourceInstanceId))
                    {
                        SetAudioSourceTimeSafely(audioSource, configuredStart, selectedBananaSongClip);
                        bananaSongInitializedAudioSourceIds.Add(sourceInstanceId);

                        if (wasPlaybackRequested && !audioSource.isPlaying)
                        {
                            audioSource.Play();
                            SetAudioSourceTimeSafely(audioSource, configuredStart, selectedBananaSongClip);
                        }
                    }

                    // Every later pass hands the source to the position enforcer, which uses the
                    // tolerance constants declared above.
                    EnforceBananaSongPlaybackPosition(audioSource, selectedBananaSongClip);
                    return true;
                }
                catch
                {
                    // Failures count as success, so the source still gets its volume and rolloff
                    // settings.
                    return true;
                }
            }

            /// <summary>
            /// Gives the Banana song to the first source that asks and keeps it with that source.
            /// Another source takes over only when the holder has dropped out of the cached source
            /// list.
            /// </summary>
            private bool TryClaimPrimaryBananaSongAudioSource(AudioSource audioSource)
            {
                if (audioSource == null) return false;

                int sourceInstanceId = audioSource.GetInstanceID();
                if (primaryBananaSongAudioSourceId == 0)
                {
                    primaryBananaSongAudioSourceId = sourceInstanceId;
                    return true;
                }

                if (primaryBananaSongAudioSourceId == sourceInstanceId)
                {
                    return true;
                }

                // Checks against the most recent scan, so the claim moves to a new source once the
                // old one has been destroyed or replaced.
                if (!IsPrimaryBananaSongAudioSourceStillPresent())
                {
                    primaryBananaSongAudioSourceId = sourceInstanceId;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// True only when a claim exists and a non-boost source with that id is in the cached
            /// list.
            /// </summary>
            private bool IsPrimaryBananaSongAudioSourceStillPresent()
            {
                if (primaryBananaSongAudioSourceId == 0 || audioSources == null) return false;

                foreach (AudioSource audioSource in audioSources)
                {
                    if (audioSource == null || IsBoostAudioSource(audioSource)) continue;
                    if (audioSource.GetInstanceID() == primaryBananaSongAudioSourceId) return true;
                }

                return false;
            }

            /// <summary>
            /// Silences a source that is not the holder: it stops playback, turns off looping and
            /// sets the volume to 0. If the source holds the Banana clip it is rewound to 0, and
            /// errors are ignored.
            /// </summary>
            private void StopDuplicateBananaSongAudioSource(AudioSource audioSource, AudioClip selectedBananaSongClip)
            {
                if (audioSource == null) return;

                try
                {
                    if (audioSource.isPlaying)
                    {
                        audioSource.Stop();
                    }

                    audioSource.loop = false;
                    audioSource.volume = 0f;

                    // Only the Banana clip is rewound. A source with other music is stopped and
                    // muted but keeps its position.
                    if (selectedBananaSongClip != null && audioSource.clip == selectedBananaSongClip)
                    {
                        SetAudioSourceTimeSafely(audioSource, 0f, selectedBananaSongClip);
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Both the clip swap and the first-time initialization seek to this value, so changing
            /// it moves where every replaced source begins.
            /// </summary>
            private float GetConfiguredBananaSongStartTime(AudioClip selectedBananaSongClip)
            {
                // Every Moshpit song starts at its beginning.
                return 0f;
            }
        }
    }
}
