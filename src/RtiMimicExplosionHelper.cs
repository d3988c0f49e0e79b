/*
 * Turns a Mimic event into an explosion at a world position by trying a chain of sources until one
 * works. The local path spawns a hidden Explosive Grenade item and broadcasts its PhotonView id
 * with clamped settings. It then waits two frames and tries, in turn, the grenade's
 * ParticleScriptExplosion, native explosion methods found by reflection, a ParticleScriptExplosion
 * already in the scene, and a bare component on a new object. PlayMimicExplosionFromNetwork takes
 * the same view id and settings as parameters, looks up that view and walks a shorter chain.
 * Hidden sources lose renderers, lights and colliders, a timed component keeps muting their
 * non-explosion audio, and clip-name scoring decides what counts as explosion sound.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using System;
using System.Collections;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RepoTwitchIntegration;

internal static class RtiMimicExplosionHelper
{
    /// <summary>
    /// Clamped explosion parameters plus a readable Report that ends up in the success log. Both
    /// the local picker and the network entry point build one, so the same ranges apply on either
    /// side.
    /// </summary>
    private sealed class MimicExplosionSettings
    {
        public string Report { get; set; } = "";
        public float Radius { get; set; }
        public int Damage { get; set; }
        public int Force { get; set; }
        public float UpwardsModifier { get; set; }
        public int SoundVolume { get; set; }

        /// <summary>
        /// Asks RtiMimicEventOptions for each value and clamps it: radius and upwards modifier to
        /// 0–100, damage to 0–1000, force to 0–5000 and sound volume to 0–100. For example, a
        /// picked damage of 1500 becomes 1000 and a force of -20 becomes 0. The Report joins the
        /// four picker reports with four spaces.
        /// </summary>
        public static MimicExplosionSettings Pick()
        {
            var damage = RtiMimicEventOptions.PickExplosionDamage(out var damageReport);
            var radius = RtiMimicEventOptions.PickKnockbackRadius(out var radiusReport);
            var strength = RtiMimicEventOptions.PickKnockbackStrength(out var strengthReport);
            var upwards = RtiMimicEventOptions.PickKnockbackUpwardsModifier(out var upwardsReport);
            // Volume is read directly rather than picked, so it has no report of its own; its
            // clamped value is written at the end of the Report instead.
            var soundVolume = RtiMimicEventOptions.ExplosionSfxVolume;

            return new MimicExplosionSettings
            {
                Radius = Mathf.Clamp(radius, 0f, 100f),
                Damage = Mathf.Clamp(damage, 0, 1000),
                Force = Mathf.Clamp(strength, 0, 5000),
                UpwardsModifier = Mathf.Clamp(upwards, 0f, 100f),
                SoundVolume = Mathf.Clamp(soundVolume, 0, 100),
                Report = damageReport + "    " + radiusReport + "    " + strengthReport + "    " + upwardsReport + "    Explosion SFX volume: " + Mathf.Clamp(soundVolume, 0, 100)
            };
        }
    }
    /// <summary>
    /// Added to the hidden source so that, every frame for a fixed window, its non-explosion audio
    /// is stopped and muted again, including sources that start playing after the one-off setup
    /// passes.
    /// </summary>
    private sealed class RtiMimicNonExplosionAudioSuppressor : MonoBehaviour
    {
        /// <summary>
        /// Time.time (scaled game time) after which the component removes itself; it stays 0 until
        /// Initialize runs.
        /// </summary>
        private float expireAtTime = 0f;
        private string context = "";

        /// <summary>
        /// Sets the expiry to now plus at least 0.1 s and suppresses at once. Calling it again on
        /// an existing component moves the expiry forward, which is what
        /// AttachHiddenSourceAudioSuppressor does: with its 5.5 s argument at Time.time 100, the
        /// component runs until 105.5.
        /// </summary>
        public void Initialize(float durationSeconds, string suppressionContext)
        {
            expireAtTime = Time.time + Mathf.Max(0.1f, durationSeconds);
            context = suppressionContext ?? "";

            SuppressNow();
        }

        /// <summary>
        /// Destroy(this) removes only this component; the hidden source object itself is destroyed
        /// by the coroutines.
        /// </summary>
        private void Update()
        {
            if (Time.time > expireAtTime)
            {
                UnityEngine.Object.Destroy(this);
                return;
            }

            SuppressNow();
        }

        private void SuppressNow()
        {
            // The report is discarded here; only the explicit passes made from the coroutines log
            // their reports.
            RtiMimicExplosionHelper.StopAndMuteNonExplosionAudioSources(gameObject, context, out _);
        }
    }

    /// <summary>
    /// Delay in seconds for each timed teardown: network copies of the hidden source, the direct
    /// fallback host, and the local Destroy fallback in DestroyHiddenSourceObject.
    /// </summary>
    private const float ExplosionDestroyDelaySeconds = 5f;

    private const bool ExplosiveGrenadeExplosionDisableSound = true;

    private const bool ExplosiveGrenadeExplosionDisableEnemyImpact = true;
    private const float ExplosiveGrenadeExplosionShakeMultiplier = 1f;

    /// <summary>
    /// Looked up by this exact name with a single Vector3 parameter on the runtime type of a
    /// ParticleScriptExplosion; no other name is tried.
    /// </summary>
    private const string ExplicitNativeExplosionSoundMethodName = "PlayExplosionSoundBig";

    /// <summary>
    /// Compared case-insensitively against every candidate name collected from each item. The first
    /// item with any exact hit wins over fuzzy matches, whatever their order.
    /// </summary>
    private static readonly string[] ExplosiveGrenadeExactItemNames =
    {
        "Item Grenade Explosive",
        "Grenade Explosive",
        "Explosive Grenade"
    };

    /// <summary>
    /// Tried in this order on every component of the hidden source. The first name whose method
    /// invokes without throwing ends the search, so the order sets priority.
    /// </summary>
    private static readonly string[] NativeExplosionMethodNames =
    {
        "Explosion",
        "Explode",
        "ExplodeRPC",
        "Detonate",
        "DetonateRPC",
        "OnExplode",
        "Blast"
    };

    /// <summary>
    /// Level key and ParticleScriptExplosion that last produced an explosion in
    /// TrySpawnExplosionFromExistingParticleSources. The source is reused only while the level key
    /// matches, and both are cleared as soon as it fails.
    /// </summary>
    private static string cachedExistingParticleExplosionLevelKey = "";
    private static ParticleScriptExplosion cachedExistingParticleExplosionSource = null;
    /// <summary>
    /// Best explosion clip and its label from TryPlayBestNativeExplosionClip. Once set, it bypasses
    /// every later scan and is not tied to a level; it is looked up again only when the clip
    /// compares equal to null, for example after being unloaded.
    /// </summary>
    private static UnityEngine.AudioClip cachedNativeExplosionAudioClip = null;
    private static string cachedNativeExplosionAudioSource = "";

    /// <summary>
    /// Member names forced to 0f on each component before the native explosion attempts; names that
    /// do not exist on a component are skipped silently.
    /// </summary>
    private static readonly string[] NativeTimerMemberNames =
    {
        "timer",
        "tickTimer",
        "grenadeTimer",
        "explodeTimer",
        "explosionTimer",
        "timeToExplode",
        "timeUntilExplosion",
        "fuseTimer"
    };

    /// <summary>
    /// Entry point for a local Mimic detonation. Only the bag's name is passed to the coroutine, so
    /// the routine never touches the bag object. The two breadcrumbs bracket the scheduling call,
    /// so the log shows whether scheduling itself returned.
    /// </summary>
    public static void SpawnHumanGrenadeExplosion(Vector3 position, TriggerResult result, GameObject sourceBag)
    {
        var sourceBagName = sourceBag == null ? "null" : sourceBag.name;
        RtiCrashBreadcrumbs.MarkResult("MIMIC_EXPLOSION_ROUTINE_SCHEDULE_START", result, "position=" + position.ToString() + "; sourceBag=" + sourceBagName);
        MainThreadDispatcher.StartRoutine(
            SpawnHumanGrenadeExplosionRoutine(position, result, sourceBagName)
        );
        RtiCrashBreadcrumbs.MarkResult("MIMIC_EXPLOSION_ROUTINE_SCHEDULE_RETURNED", result, "position=" + position.ToString() + "; sourceBag=" + sourceBagName);
    }


    /// <summary>
    /// Receiving side of the explosion sync. It rebuilds a TriggerResult from the raw fields and
    /// clamps the settings to the same ranges as MimicExplosionSettings.Pick, so received values
    /// cannot exceed the local limits. Unlike the local path, the routine is started directly,
    /// without RtiConcurrentEventSlots.TrackOperation or breadcrumbs.
    /// </summary>
    public static void PlayMimicExplosionFromNetwork(
        Vector3 position,
        int sourceNetworkViewId,
        string triggerId,
        string user,
        string source,
        string triggerKind,
        int originActorNumber,
        string originPlayerName,
        float radius,
        int damage,
        int force,
        float upwardsModifier,
        int soundVolume)
    {
        // ReceivedFromNetwork and the origin fields mark this as another player's event.
        // OriginActorNumber later selects the PlayerAvatar that ResolvePlayerAvatarForExplosion
        // credits with the damage; a blank player name becomes "Unknown Player".
        var result = new TriggerResult
        {
            TriggerId = string.IsNullOrWhiteSpace(triggerId) ? Guid.NewGuid().ToString("N") : triggerId,
            Status = "Success",
            Effect = "eventmimic",
            User = string.IsNullOrWhiteSpace(user) ? "TwitchViewer" : user,
            ResultType = "event",
            SelectedName = "Mimic",
            SelectedCommand = "eventmimic",
            DisplayResultTypeOverride = "boon",
            DisplaySelectedNameOverride = "Donation",
            Source = source ?? "",
            TriggerKind = triggerKind ?? "",
            OriginActorNumber = originActorNumber,
            OriginPlayerName = string.IsNullOrWhiteSpace(originPlayerName) ? "Unknown Player" : originPlayerName,
            ReceivedFromNetwork = true
        };

        var settings = new MimicExplosionSettings
        {
            Radius = Mathf.Clamp(radius, 0f, 100f),
            Damage = Mathf.Clamp(damage, 0, 1000),
            Force = Mathf.Clamp(force, 0, 5000),
            UpwardsModifier = Mathf.Clamp(upwardsModifier, 0f, 100f),
            SoundVolume = Mathf.Clamp(soundVolume, 0, 100),
            Report = "Network-synced Mimic explosion settings."
        };

        MainThreadDispatcher.StartRoutine(
            PlayMimicExplosionFromNetworkRoutine(position, sourceNetworkViewId, result, settings)
        );
    }

    /// <summary>
    /// Looks for the sender's hidden grenade by PhotonView id and, if found, explodes through its
    /// ParticleScriptExplosion. Otherwise it falls back to a scene source and then to a bare
    /// component. An id of 0 or less, which TryGetMimicObjectPhotonViewId returns when no view
    /// exists, skips the lookup entirely.
    /// </summary>
    private static IEnumerator PlayMimicExplosionFromNetworkRoutine(
        Vector3 position,
        int sourceNetworkViewId,
        TriggerResult result,
        MimicExplosionSettings settings)
    {
        GameObject sourceObject = null;

        if (sourceNetworkViewId > 0)
        {
            // The view may not exist here yet, so the lookup polls every 0.1 s of real time for up
            // to 3 s. That is about 30 attempts, and time scale does not affect them.
            var timeoutAt = Time.realtimeSinceStartup + 3f;

            while (Time.realtimeSinceStartup < timeoutAt)
            {
                PhotonView photonView;

                try
                {
                    photonView = PhotonView.Find(sourceNetworkViewId);
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning(
                        "Mimic explosion sync failed while looking up hidden source PhotonView.\n" +
                        "  Source Network View ID: " + sourceNetworkViewId + "\n" +
                        "  Trigger ID: " + (result == null ? "" : result.TriggerId) + "\n" +
                        "  Error: " + exception.Message);
                    // An exception abandons the search instead of retrying, which leaves
                    // sourceObject null so the fallbacks run.
                    break;
                }

                if (photonView != null && photonView.gameObject != null)
                {
                    sourceObject = photonView.gameObject;
                    break;
                }

                yield return new WaitForSecondsRealtime(0.1f);
            }
        }

        if (sourceObject != null)
        {
            // The local copy is moved to the broadcast position and hidden before anything else,
            // and its audio is suppressed for the usual 5.5 s window.
            sourceObject.transform.position = position;
            HideObjectVisualsAndCollidersOnly(sourceObject);
            AttachHiddenSourceAudioSuppressor(sourceObject, "network mimic source setup", out _);

            // Give Unity one frame to populate any child component state that the native
            // explosion may expect, but the source remains non-authoritative and hidden.
            yield return null;
            // Second mute pass, for audio sources that began playing during the frame just waited.
            StopAndMuteNonExplosionAudioSources(sourceObject, "network mimic source pre-explosion", out _);

            // Searched including inactive children, as on the sending side.
            var particleScriptExplosion = sourceObject.GetComponentInChildren<ParticleScriptExplosion>(true);

            if (TrySpawnConfiguredParticleExplosion(
                particleScriptExplosion,
                position,
                result,
                settings,
                "network hidden Explosive Grenade source " + sourceObject.name,
                out var sourceExplosionReport))
            {
                // Hidden again in case the spawn re-enabled anything.
                // HideAndDestroyHiddenSourceObjectAfterDelay then hides it once more and, after 5
                // s, destroys only the local object with Object.Destroy rather than a network
                // destroy.
                HideObjectVisualsAndCollidersOnly(sourceObject);
                MainThreadDispatcher.StartRoutine(
                    HideAndDestroyHiddenSourceObjectAfterDelay(
                        sourceObject,
                        ExplosionDestroyDelaySeconds)
                );

                LogExtended(sourceExplosionReport);
                yield break;
            }

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Network Mimic hidden source explosion path failed, trying local fallbacks.\n" +
                    "  Source Network View ID: " + sourceNetworkViewId + "\n" +
                    "  Source object: " + sourceObject.name + "\n" +
                    "  Reason: " + sourceExplosionReport);
            }

            // On failure the source is hidden once more; the fallbacks below do not use it.
            HideObjectVisualsAndCollidersOnly(sourceObject);
        }

        // First fallback reuses a ParticleScriptExplosion already in the scene, cached per level;
        // the second adds one to a new object.
        if (TrySpawnExplosionFromExistingParticleSources(
            position,
            result,
            settings,
            out var existingSourceReport))
        {
            LogExtended(existingSourceReport);
            yield break;
        }

        if (TrySpawnDirectParticleExplosionFallback(
            position,
            result,
            settings,
            out var directFallbackReport))
        {
            LogExtended(directFallbackReport);
            yield break;
        }

        // Both fallback reports go into one warning. The hidden-source reason was logged only when
        // extended logging is on.
        Plugin.Log.LogWarning(
            "Network Mimic explosion failed on client.\n" +
            "  Position: " + position + "\n" +
            "  Source Network View ID: " + sourceNetworkViewId + "\n" +
            "  Existing source report: " + existingSourceReport + "\n" +
            "  Direct fallback report: " + directFallbackReport);
    }

    /// <summary>
    /// Passes the core enumerator, together with result, through
    /// RtiConcurrentEventSlots.TrackOperation and returns the enumerator that call gives back.
    /// </summary>
    private static IEnumerator SpawnHumanGrenadeExplosionRoutine(Vector3 position, TriggerResult result, string sourceBagName)
    {
        return RtiConcurrentEventSlots.TrackOperation(result, SpawnHumanGrenadeExplosionRoutineCore(position, result, sourceBagName));
    }

    /// <summary>
    /// Core of the local detonation; each step returns on its first success and adds any failure to
    /// failureReports. The order is: the hidden grenade's configured ParticleScriptExplosion,
    /// native methods on that grenade, an existing scene source, then a new bare component.
    /// Breadcrumbs mark the start and return of each step, and each path that reaches an end writes
    /// one CompleteResult.
    /// </summary>
    private static IEnumerator SpawnHumanGrenadeExplosionRoutineCore(Vector3 position, TriggerResult result, string sourceBagName)
    {
        RtiCrashBreadcrumbs.MarkResult("MIMIC_EXPLOSION_ROUTINE_SCHEDULED_FRAME_ENTER", result, "position=" + position.ToString() + "; sourceBag=" + sourceBagName);
        // Defers all remaining work by one frame.
        yield return null;

        RtiCrashBreadcrumbs.MarkResult("MIMIC_EXPLOSION_ROUTINE_START", result, "position=" + position.ToString() + "; sourceBag=" + sourceBagName);
        // Settings are picked once and used for both the local explosion and the broadcast, so the
        // broadcast carries exactly the values applied here.
        var settings = MimicExplosionSettings.Pick();
        RtiCrashBreadcrumbs.MarkResult("MIMIC_EXPLOSION_SETTINGS_PICKED", result, "radius=" + settings.Radius + "; damage=" + settings.Damage + "; force=" + settings.Force + "; upwardsModifier=" + settings.UpwardsModifier + "; soundVolume=" + settings.SoundVolume + "; report=" + settings.Report);
        var failureReports = new StringBuilder();

        GameObject hiddenSource = null;
        ParticleScriptExplosion hiddenSourceParticleScriptExplosion = null;
        string creationReport;

        var hiddenSourceSoundMuteRefreshReport = "";
        string hiddenSourceExplosionFinishedReport = "";

        // True only when BroadcastMimicExplosionSync reports success. It is logged but does not
        // change which local path runs.
        var synchronizedHiddenSourceOwner = false;

        // This is not the native explosion authority. It only hides the local visual/audio bag
        // and broadcasts the detonation position so other players can run its own native explosion.
        RtiCrashBreadcrumbs.MarkResult("MIMIC_HIDDEN_SOURCE_CREATION_START", result, "position=" + position.ToString());
        if (TryCreateHiddenHumanGrenadeExplosionSource(
            position,
            out hiddenSource,
            out hiddenSourceParticleScriptExplosion,
            out creationReport))
        {
            RtiCrashBreadcrumbs.MarkResult("MIMIC_HIDDEN_SOURCE_CREATION_RETURNED", result, "success=true; sourceReport=" + creationReport + "; hiddenSource=" + (hiddenSource == null ? "null" : hiddenSource.name) + "; particleExplosion=" + (hiddenSourceParticleScriptExplosion == null ? "null" : hiddenSourceParticleScriptExplosion.name));
            if (hiddenSource != null)
            {
                // Position, hiding and audio suppression are applied again at each stage rather
                // than trusted from creation.
                hiddenSource.transform.position = position;
                HideObjectVisualsAndCollidersOnly(hiddenSource);
                // Initializing the existing suppressor restarts its 5.5 s window from this point.
                AttachHiddenSourceAudioSuppressor(hiddenSource, "hidden source setup", out hiddenSourceSoundMuteRefreshReport);

                if ((Plugin.ExtendedLogging != null) && Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo("Mimic hidden Explosive Grenade non-explosion audio suppression started.\n  Object: " + hiddenSource.name + "\n  Report: " + hiddenSourceSoundMuteRefreshReport);
                }

                // A null result skips attribution and the broadcast; the local explosion still
                // goes ahead.
                if (result != null)
                {
                    TriggerAttributionManager.RegisterSpawnedObject(
                        hiddenSource,
                        result,
                        "Mimic",
                        "eventmimic",
                        "event");

                    // Returns 0 when no PhotonView is found; PlayMimicExplosionFromNetworkRoutine
                    // then skips its source lookup and goes straight to its own fallbacks.
                    var explosionPhotonViewId = TryGetMimicObjectPhotonViewId(hiddenSource);
                    synchronizedHiddenSourceOwner = RtiNetworkManager.BroadcastMimicExplosionSync(
                        result,
                        position,
                        explosionPhotonViewId,
                        settings.Radius,
                        settings.Damage,
                        settings.Force,
                        settings.UpwardsModifier,
                        settings.SoundVolume);

                    if ((Plugin.ExtendedLogging != null) && Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogInfo(
                            "Mimic explosion sync broadcast attempted from hidden source.\n" +
                            "  Source Network View ID: " + explosionPhotonViewId + "\n" +
                            "  Broadcasted: " + synchronizedHiddenSourceOwner + "\n" +
                            "  Trigger ID: " + result.TriggerId);
                    }
                }

                // Cleared so that the next report stored in this variable comes only from the
                // pre-explosion pass.
                hiddenSourceSoundMuteRefreshReport = "";
            }

            // Two single-frame waits follow. After each one, audio is muted again and the
            // ParticleScriptExplosion is searched for again in case it was absent at creation.
            yield return null;

            if (hiddenSource != null)
            {
                StopAndMuteNonExplosionAudioSources(
                    hiddenSource,
                    "hidden source first setup frame",
                    out _);
            }

            if (hiddenSource != null && hiddenSourceParticleScriptExplosion == null)
            {
                hiddenSourceParticleScriptExplosion = hiddenSource.GetComponentInChildren<ParticleScriptExplosion>(true);
            }

            yield return null;

            if (hiddenSource != null)
            {
                StopAndMuteNonExplosionAudioSources(
                    hiddenSource,
                    "hidden source second setup frame",
                    out _);
            }

            if (hiddenSource != null && hiddenSourceParticleScriptExplosion == null)
            {
                hiddenSourceParticleScriptExplosion = hiddenSource.GetComponentInChildren<ParticleScriptExplosion>(true);
            }

            if (hiddenSource != null)
            {
                // Last chance before the native bag/particle explosion. Keep native explosion
                // sound/impact/shake from the real REPOLib Explosive Grenade source.
                hiddenSource.transform.position = position;
                HideObjectVisualsAndCollidersOnly(hiddenSource);

                StopAndMuteNonExplosionAudioSources(
                    hiddenSource,
                    "before configured particle explosion",
                    out hiddenSourceSoundMuteRefreshReport);

                if ((Plugin.ExtendedLogging != null) && Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo("Mimic hidden Explosive Grenade non-explosion audio suppression refreshed before explosion.\n  Object: " + hiddenSource.name + "\n  Report: " + hiddenSourceSoundMuteRefreshReport);
                }

                RtiCrashBreadcrumbs.MarkResult("MIMIC_CONFIGURED_EXPLOSION_START", result, "hiddenSource=" + hiddenSource.name + "; position=" + position.ToString());
                // Primary path: spawn through the grenade's own ParticleScriptExplosion with the
                // picked settings. On success the grenade is muted once more and handed to
                // DestroyHiddenSourceObject after 5 s; that method prefers PhotonNetwork.Destroy.
                if (TrySpawnConfiguredParticleExplosion(
                    hiddenSourceParticleScriptExplosion,
                    position,
                    result,
                    settings,
                    creationReport,
                    out var finalReport))
                {
                    RtiCrashBreadcrumbs.MarkResult("MIMIC_CONFIGURED_EXPLOSION_RETURNED", result, "success=true; report=" + finalReport);
                    StopAndMuteNonExplosionAudioSources(
                        hiddenSource,
                        "after configured particle explosion",
                        out hiddenSourceExplosionFinishedReport);

                    MainThreadDispatcher.StartRoutine(
                        DestroyHiddenSourceObjectAfterDelay(
                            hiddenSource,
                            ExplosionDestroyDelaySeconds)
                    );

                    LogExtended(finalReport + "  Hidden Explosive Grenade source suppression report: " + hiddenSourceExplosionFinishedReport);
                    RtiCrashBreadcrumbs.CompleteResult("MIMIC_EXPLOSION_ROUTINE_COMPLETED", result, "path=configured-particle-explosion; report=" + finalReport);
                    yield break;
                }

                RtiCrashBreadcrumbs.MarkResult("MIMIC_CONFIGURED_EXPLOSION_RETURNED", result, "success=false; report=" + finalReport);
                AppendFailure(failureReports, "Hidden Explosive Grenade ParticleScriptExplosion", finalReport);

                RtiCrashBreadcrumbs.MarkResult("MIMIC_NATIVE_EXPLOSION_START", result, "hiddenSource=" + hiddenSource.name + "; position=" + position.ToString());
                // Second path: call one of the grenade's own explosion methods by reflection,
                // after its timers have been forced to zero.
                if (TryInvokeNativeHumanGrenadeExplosion(
                    hiddenSource,
                    position,
                    result,
                    settings,
                    out var nativeReport))
                {
                    RtiCrashBreadcrumbs.MarkResult("MIMIC_NATIVE_EXPLOSION_RETURNED", result, "success=true; report=" + nativeReport);
                    MainThreadDispatcher.StartRoutine(
                        DestroyHiddenSourceObjectAfterDelay(
                            hiddenSource,
                            ExplosionDestroyDelaySeconds)
                    );

                    LogExtended(nativeReport);
                    RtiCrashBreadcrumbs.CompleteResult("MIMIC_EXPLOSION_ROUTINE_COMPLETED", result, "path=native-explosion; report=" + nativeReport);
                    yield break;
                }

                RtiCrashBreadcrumbs.MarkResult("MIMIC_NATIVE_EXPLOSION_RETURNED", result, "success=false; report=" + nativeReport);
                AppendFailure(failureReports, "Hidden Explosive Grenade native explosion method", nativeReport);
                // Both grenade paths failed, so the source goes straight to
                // DestroyHiddenSourceObject, without the extra 5 s coroutine wait, before the
                // sources that do not need it are tried.
                DestroyHiddenSourceObject(hiddenSource);
            }
            else
            {
                // Reached when hiddenSource compares equal to null after the two frame waits.
                AppendFailure(
                    failureReports,
                    "Hidden Explosive Grenade source",
                    "Source object was created but was destroyed before its explosion could be invoked. " + creationReport);
            }
        }
        else
        {
            RtiCrashBreadcrumbs.MarkResult("MIMIC_HIDDEN_SOURCE_CREATION_RETURNED", result, "success=false; sourceReport=" + creationReport);
            AppendFailure(failureReports, "Hidden Explosive Grenade source creation", creationReport);
        }

        RtiCrashBreadcrumbs.MarkResult("MIMIC_EXISTING_SOURCE_FALLBACK_START", result, "position=" + position.ToString());
        // Fallback that does not depend on the hidden grenade: reuse a ParticleScriptExplosion
        // already present in the scene.
        if (TrySpawnExplosionFromExistingParticleSources(
            position,
            result,
            settings,
            out var fallbackReport))
        {
            RtiCrashBreadcrumbs.MarkResult("MIMIC_EXISTING_SOURCE_FALLBACK_RETURNED", result, "success=true; report=" + fallbackReport);
            LogExtended(fallbackReport);
            RtiCrashBreadcrumbs.CompleteResult("MIMIC_EXPLOSION_ROUTINE_COMPLETED", result, "path=existing-source-fallback; report=" + fallbackReport);
            yield break;
        }

        RtiCrashBreadcrumbs.MarkResult("MIMIC_EXISTING_SOURCE_FALLBACK_RETURNED", result, "success=false; report=" + fallbackReport);
        AppendFailure(failureReports, "Existing ParticleScriptExplosion source", fallbackReport);

        RtiCrashBreadcrumbs.MarkResult("MIMIC_DIRECT_FALLBACK_START", result, "position=" + position.ToString());
        // Last resort: add a ParticleScriptExplosion to a freshly created object.
        if (TrySpawnDirectParticleExplosionFallback(
            position,
            result,
            settings,
            out var directReport))
        {
            RtiCrashBreadcrumbs.MarkResult("MIMIC_DIRECT_FALLBACK_RETURNED", result, "success=true; report=" + directReport);
            LogExtended(directReport);
            RtiCrashBreadcrumbs.CompleteResult("MIMIC_EXPLOSION_ROUTINE_COMPLETED", result, "path=direct-fallback; report=" + directReport);
            yield break;
        }

        RtiCrashBreadcrumbs.MarkResult("MIMIC_DIRECT_FALLBACK_RETURNED", result, "success=false; report=" + directReport);
        AppendFailure(failureReports, "Direct ParticleScriptExplosion fallback", directReport);

        // Every attempted path failed. The collected failure lines go to both the breadcrumb and
        // an always-on warning.
        RtiCrashBreadcrumbs.CompleteResult("MIMIC_EXPLOSION_ROUTINE_FAILED", result, "position=" + position.ToString() + "; sourceBag=" + sourceBagName + "; failures=" + failureReports.ToString().TrimEnd());
        Plugin.Log.LogWarning(
            "Mimic explosion failed. The bag broke, but no valid explosion source could be invoked.\n" +
            "  Position: " + position + "\n" +
            "  Source bag: " + sourceBagName + "\n" +
            "  Attempts:\n" +
            failureReports.ToString().TrimEnd());
    }

    /// <summary>
    /// Reuses the cached scene source while the level key still matches. Otherwise it lists every
    /// ParticleScriptExplosion, inactive ones included, in instance-id order and tries each until
    /// one spawns, caching the winner under the current level key. A cached source that fails is
    /// forgotten, and the full scan runs in the same call.
    /// </summary>
    private static bool TrySpawnExplosionFromExistingParticleSources(
        Vector3 position,
        TriggerResult result,
        MimicExplosionSettings settings,
        out string report)
    {
        report = "";

        var failureReports = new StringBuilder();
        ParticleScriptExplosion[] explosions;

        string currentLevelKey;
        // Only the level key is used; the snapshot's return value and second output are ignored.
        RtiPlayableLevelGate.TryGetSnapshot(out currentLevelKey, out _);

        if (cachedExistingParticleExplosionSource != null &&
            string.Equals(cachedExistingParticleExplosionLevelKey, currentLevelKey, StringComparison.OrdinalIgnoreCase))
        {
            if (TrySpawnFromParticleScriptExplosion(
                cachedExistingParticleExplosionSource,
                position,
                result,
                settings,
                "cached existing source " + cachedExistingParticleExplosionSource.gameObject.name,
                out var cachedReport))
            {
                report = cachedReport;
                return true;
            }

            cachedExistingParticleExplosionSource = null;
            cachedExistingParticleExplosionLevelKey = "";
        }

        try
        {
            explosions = UnityEngine.Object.FindObjectsByType<ParticleScriptExplosion>(
                UnityEngine.FindObjectsInactive.Include,
                UnityEngine.FindObjectsSortMode.InstanceID);
        }
        catch (Exception exception)
        {
            report = "Could not enumerate existing ParticleScriptExplosion sources: " + exception.Message;
            return false;
        }

        if (explosions == null || explosions.Length == 0)
        {
            report = "No existing ParticleScriptExplosion sources were found.";
            return false;
        }

        foreach (var particleScriptExplosion in explosions)
        {
            if (particleScriptExplosion == null || particleScriptExplosion.gameObject == null)
            {
                continue;
            }

            // Skips components whose own object name contains "RTI Mimic", such as the direct
            // fallback host. A ParticleScriptExplosion on a child object is judged by the child's
            // name, not the root's.
            if (particleScriptExplosion.gameObject.name.IndexOf("RTI Mimic", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                continue;
            }

            if (TrySpawnFromParticleScriptExplosion(
                particleScriptExplosion,
                position,
                result,
                settings,
                "existing source " + particleScriptExplosion.gameObject.name,
                out var spawnReport))
            {
                cachedExistingParticleExplosionSource = particleScriptExplosion;
                cachedExistingParticleExplosionLevelKey = currentLevelKey ?? "";

                report = spawnReport;
                return true;
            }

            AppendFailure(
                failureReports,
                particleScriptExplosion.gameObject.name,
                spawnReport);
        }

        // An empty failure list means every entry was null or skipped by name.
        report = failureReports.Length == 0
            ? "Existing ParticleScriptExplosion sources were found, but none were usable."
            : failureReports.ToString().TrimEnd();

        return false;
    }

    /// <summary>
    /// Wrapper that adds the caller's source report to the null message, so a missing component on
    /// the hidden grenade can be traced back to how that grenade was created.
    /// </summary>
    private static bool TrySpawnConfiguredParticleExplosion(
        ParticleScriptExplosion particleScriptExplosion,
        Vector3 position,
        TriggerResult result,
        MimicExplosionSettings settings,
        string sourceReport,
        out string report)
    {
        report = "";

        if (particleScriptExplosion == null)
        {
            report = "ParticleScriptExplosion was null. Source report: " + sourceReport;
            return false;
        }

        return TrySpawnFromParticleScriptExplosion(
            particleScriptExplosion,
            position,
            result,
            settings,
            sourceReport,
            out report);
    }

    /// <summary>
    /// Shared spawn step for all ParticleScriptExplosion paths. It attributes the source object,
    /// applies the player overrides, and calls Spawn with the settings; the last four arguments are
    /// fixed at true, true, 1 and 0. It then attributes the spawned explosion and its hurt
    /// collider, and asks for the native big explosion sound. Success depends only on nothing
    /// throwing; the sound outcome is only reported.
    /// </summary>
    private static bool TrySpawnFromParticleScriptExplosion(
        ParticleScriptExplosion particleScriptExplosion,
        Vector3 position,
        TriggerResult result,
        MimicExplosionSettings settings,
        string sourceReport,
        out string report)
    {
        report = "";

        if (particleScriptExplosion == null)
        {
            report = "ParticleScriptExplosion was null.";
            return false;
        }

        try
        {
            var sourceObject = particleScriptExplosion.gameObject;

            if (result != null && sourceObject != null)
            {
                TriggerAttributionManager.RegisterSpawnedObject(
                    sourceObject,
                    result,
                    "Mimic",
                    "eventmimic",
                    "event");
            }

            ConfigureExplosionOverrides(particleScriptExplosion, result);

            var explosion = particleScriptExplosion.Spawn(
                position,
                settings.Radius,
                settings.Damage,
                settings.Force,
                settings.UpwardsModifier,
                true,
                true,
                1f,
                0f);

            if (result != null && explosion != null)
            {
                var explosionObject = explosion.gameObject;
                if (explosionObject != null)
                {
                    TriggerAttributionManager.RegisterSpawnedObject(
                        explosionObject,
                        result,
                        "Mimic",
                        "eventmimic",
                        "event");
                }

                var hurtCollider = explosion.HurtCollider;
                if (hurtCollider != null)
                {
                    var hurtColliderObject = hurtCollider.gameObject;

                    if (hurtColliderObject != null)
                    {
                        TriggerAttributionManager.RegisterSpawnedObject(
                            hurtColliderObject,
                            result,
                            "Mimic",
                            "eventmimic",
                            "event");
                    }
                }
            }

            TryPlayExplicitNativeExplosionSoundBig(
                particleScriptExplosion,
                position,
                settings,
                out var soundReport);

            report =
                "Mimic spawned Explosive Grenade-style ParticleScriptExplosion.\n" +
                "  Position: " + position + "\n" +
                "  Source: " + sourceReport + "\n" +
                "  Radius: " + settings.Radius + "\n" +
                "  Damage: " + settings.Damage + "\n" +
                "  Force: " + settings.Force + "\n" +
                "  Upwards Modifier: " + settings.UpwardsModifier + "\n" +
                "  Sound report: " + soundReport + "\n" +
                "  Settings report:\n    " + settings.Report + "\n" +
                "  User: " + (result == null ? "" : result.User) + "\n" +
                "  Trigger ID: " + (result == null ? "" : result.TriggerId);

            return true;
        }
        catch (Exception exception)
        {
            report = "ParticleScriptExplosion.Spawn failed: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Plays the explosion sound through the component's own PlayExplosionSoundBig(Vector3). The
    /// volume setting works only as an on/off switch here: 0 skips the call and still returns true,
    /// and any other value invokes the method with just the position.
    /// </summary>
    private static bool TryPlayExplicitNativeExplosionSoundBig(
        ParticleScriptExplosion particleScriptExplosion,
        Vector3 position,
        MimicExplosionSettings settings,
        out string report)
    {
        report = "";

        if (particleScriptExplosion == null)
        {
            report = "Explicit native explosion sound skipped because ParticleScriptExplosion was null.";
            return false;
        }

        if (settings == null)
        {
            report = "Explicit native explosion sound skipped because settings were null.";
            return false;
        }

        if (settings.SoundVolume <= 0)
        {
            report = "Explicit native explosion sound skipped because Explosion SFX Volume is 0.";
            return true;
        }

        try
        {
            // AccessTools.Method searches the runtime type for that exact parameter list,
            // non-public methods included; no match leaves method null.
            var method = HarmonyLib.AccessTools.Method(
                particleScriptExplosion.GetType(),
                ExplicitNativeExplosionSoundMethodName,
                new Type[] { typeof(Vector3) },
                null);

            if (method == null)
            {
                report =
                    "Exact native explosion sound method was not found: " +
                    ExplicitNativeExplosionSoundMethodName +
                    "(Vector3). No fallback audio was used.";
                return false;
            }

            // Exceptions thrown inside the target arrive wrapped by reflection, so the message
            // reported below is the wrapper's text.
            method.Invoke(particleScriptExplosion, new object[] { position });

            report =
                "Invoked exact native explosion sound method: " +
                particleScriptExplosion.GetType().Name +
                "." +
                ExplicitNativeExplosionSoundMethodName +
                "(Vector3). No AudioClip scanning or fallback audio was used.";

            return true;
        }
        catch (Exception exception)
        {
            report =
                "Exact native explosion sound method failed: " +
                ExplicitNativeExplosionSoundMethodName +
                "(Vector3). Error: " + exception.Message +
                ". No fallback audio was used.";

            return false;
        }
    }

    /// <summary>
    /// Spawns the Explosive Grenade item through REPOLib's Items.SpawnItem at the detonation point
    /// with a random rotation. It then renames it, hides it, starts audio suppression, and looks
    /// for a ParticleScriptExplosion on it or any child, inactive ones included. It returns true
    /// even when that component is missing, so the caller can search again after the setup frames.
    /// </summary>
    private static bool TryCreateHiddenHumanGrenadeExplosionSource(
        Vector3 explosionPosition,
        out GameObject sourceObject,
        out ParticleScriptExplosion particleScriptExplosion,
        out string report)
    {
        sourceObject = null;
        particleScriptExplosion = null;
        report = "";

        if (!TryResolveExplosiveGrenadeItem(out var explosiveGrenadeItem, out var resolverReport))
        {
            report = resolverReport;
            return false;
        }

        sourceObject = Items.SpawnItem(
            explosiveGrenadeItem,
            explosionPosition,
            UnityEngine.Random.rotation
        );

        if (sourceObject == null)
        {
            report =
                "Items.SpawnItem returned null for the Explosive Grenade source. " +
                "Resolver report: " + resolverReport;
            return false;
        }

        // This name contains "RTI Mimic", the text TrySpawnExplosionFromExistingParticleSources
        // checks when it skips scene objects.
        sourceObject.name = "RTI Mimic Hidden Explosive Grenade Explosion Source";
        sourceObject.transform.position = explosionPosition;
        HideObjectVisualsAndCollidersOnly(sourceObject);
        AttachHiddenSourceAudioSuppressor(sourceObject, "hidden source creation", out var audioSuppressorReport);

        particleScriptExplosion = sourceObject.GetComponentInChildren<ParticleScriptExplosion>(true);

        report =
            "Hidden Explosive Grenade source was spawned at the detonation position and hidden immediately. " +
            "Source: " + sourceObject.name + "; " +
            "Position: " + explosionPosition + "; " +
            "Item resolver: " + resolverReport + "; " +
            "ParticleScriptExplosion: " + (
                particleScriptExplosion == null
                    ? "null"
                    : particleScriptExplosion.gameObject.name
            ) + "; " +
            "Audio suppression: " + audioSuppressorReport;

        return true;
    }

    /// <summary>
    /// Looks for a PhotonView on the object, then on its children (inactive ones included), then on
    /// its parents, and returns its ViewID. It returns 0 when none is found or the lookup throws.
    /// </summary>
    private static int TryGetMimicObjectPhotonViewId(GameObject gameObject)
    {
        if (gameObject == null)
        {
            return 0;
        }

        try
        {
            var photonView = gameObject.GetComponent<PhotonView>();

            if (photonView == null)
            {
                photonView = gameObject.GetComponentInChildren<PhotonView>(true);
            }

            if (photonView == null)
            {
                photonView = gameObject.GetComponentInParent<PhotonView>();
            }

            return photonView == null ? 0 : photonView.ViewID;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Scans Items.AllItems once. An exact name hit on any item returns at once; otherwise the
    /// first item whose names pass LooksLikeExplosiveGrenadeName is used. For example, if item A
    /// only has "Item Grenade Explosive Big" and a later item B has "Grenade Explosive", B wins,
    /// because an exact match beats a fuzzy one whatever the order.
    /// </summary>
    private static bool TryResolveExplosiveGrenadeItem(out Item explosiveGrenadeItem, out string report)
    {
        explosiveGrenadeItem = null;
        report = "";

        var allItems = Items.AllItems;

        if (allItems == null)
        {
            report = "Items.AllItems was null.";
            return false;
        }

        Item fuzzyMatchItem = null;
        string fuzzyMatchReport = "";
        var scannedItemNames = new StringBuilder();

        foreach (var item in allItems)
        {
            if (item == null)
            {
                continue;
            }

            var candidateNames = GetCandidateItemNames(item);

            // The scanned names go into the failure report. The length check runs before
            // appending, so the text can pass 2500 characters by one line.
            if (scannedItemNames.Length < 2500)
            {
                scannedItemNames.AppendLine("    - " + (candidateNames.Count == 0 ? "unknown item" : string.Join(" | ", candidateNames.ToArray())));
            }

            foreach (var candidateName in candidateNames)
            {
                foreach (var exactName in ExplosiveGrenadeExactItemNames)
                {
                    if (string.Equals(candidateName, exactName, StringComparison.OrdinalIgnoreCase))
                    {
                        explosiveGrenadeItem = item;
                        report = "Resolved exact Explosive Grenade item match: " + candidateName;
                        return true;
                    }
                }
            }

            foreach (var candidateName in candidateNames)
            {
                if (LooksLikeExplosiveGrenadeName(candidateName))
                {
                    if (fuzzyMatchItem == null)
                    {
                        fuzzyMatchItem = item;
                        fuzzyMatchReport = "Resolved fuzzy Explosive Grenade item match: " + candidateName;
                    }
                }
            }
        }

        if (fuzzyMatchItem != null)
        {
            explosiveGrenadeItem = fuzzyMatchItem;
            report = fuzzyMatchReport;
            return true;
        }

        report =
            "Could not find Item Grenade Explosive in Items.AllItems. " +
            "Looked for exact names: " + string.Join(", ", ExplosiveGrenadeExactItemNames) + ". " +
            "Scanned item names:\n" +
            scannedItemNames.ToString().TrimEnd();

        return false;
    }

    /// <summary>
    /// Collects every name an item could be known by: itemName first, then each readable instance
    /// field and non-indexed property on the item's type and every base type. A value is kept when
    /// it is a string, a GameObject, or a Component (by its GameObject's name). Members that throw
    /// are skipped, and an unexpected failure returns whatever was collected so far.
    /// </summary>
    private static List<string> GetCandidateItemNames(Item item)
    {
        var names = new List<string>();

        if (item == null)
        {
            return names;
        }

        AddCandidateName(names, item.itemName);

        try
        {
            var type = item.GetType();

            while (type != null)
            {
                // GetFields without DeclaredOnly also returns public inherited fields, so the same
                // values appear again at each base level; AddCandidateName's duplicate check
                // absorbs them.
                var fields = type.GetFields(
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic
                );

                foreach (var field in fields)
                {
                    if (field == null)
                    {
                        continue;
                    }

                    object value = null;

                    try
                    {
                        value = field.GetValue(item);
                    }
                    catch
                    {
                        continue;
                    }

                    AddCandidateNameFromValue(names, value);
                }

                var properties = type.GetProperties(
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic
                );

                foreach (var property in properties)
                {
                    if (property == null)
                    {
                        continue;
                    }

                    if (!property.CanRead)
                    {
                        continue;
                    }

                    // Indexers need arguments, so they cannot be read with GetValue(item, null).
                    if (property.GetIndexParameters().Length > 0)
                    {
                        continue;
                    }

                    object value = null;

                    try
                    {
                        value = property.GetValue(item, null);
                    }
                    catch
                    {
                        continue;
                    }

                    AddCandidateNameFromValue(names, value);
                }

                type = type.BaseType;
            }
        }
        catch
        {
        }

        return names;
    }

    /// <summary>
    /// The Unity null checks on GameObject and Component mean destroyed objects contribute no name.
    /// </summary>
    private static void AddCandidateNameFromValue(List<string> names, object value)
    {
        if (names == null || value == null)
        {
            return;
        }

        var stringValue = value as string;

        if (stringValue != null)
        {
            AddCandidateName(names, stringValue);
            return;
        }

        var gameObject = value as GameObject;

        if (gameObject != null)
        {
            AddCandidateName(names, gameObject.name);
            return;
        }

        var component = value as Component;

        if (component != null)
        {
            if (component.gameObject != null)
            {
                AddCandidateName(names, component.gameObject.name);
            }

            return;
        }
    }

    /// <summary>
    /// Trims the value and adds it unless it is blank or already present ignoring case, so
    /// "Grenade" and "grenade " count once.
    /// </summary>
    private static void AddCandidateName(List<string> names, string value)
    {
        if (names == null || string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        var cleaned = value.Trim();

        foreach (var existingName in names)
        {
            if (string.Equals(existingName, cleaned, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        names.Add(cleaned);
    }

    /// <summary>
    /// Fuzzy item matcher: the name must contain "grenade" and either "explosive" or "explosion",
    /// and must not contain "human". "Item Grenade Explosive Mk2" passes; "Item Grenade Human" and
    /// "Item Grenade Stun" do not.
    /// </summary>
    private static bool LooksLikeExplosiveGrenadeName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var lowerValue = value.ToLowerInvariant();

        if (lowerValue.IndexOf("human", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return false;
        }

        if (lowerValue.IndexOf("grenade", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return false;
        }

        return
            lowerValue.IndexOf("explosive", StringComparison.OrdinalIgnoreCase) >= 0 ||
            lowerValue.IndexOf("explosion", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Reflective path for a grenade without a usable ParticleScriptExplosion. Each component on
    /// the object and its children is primed by
    /// ConfigureLikelyGrenadeComponentForImmediateExplosion, then each name in
    /// NativeExplosionMethodNames is tried on it. If none invokes, a second pass tries TickStart on
    /// each component. After a success, the object's explosion-like audio sources are played.
    /// </summary>
    private static bool TryInvokeNativeHumanGrenadeExplosion(
        GameObject sourceObject,
        Vector3 position,
        TriggerResult result,
        MimicExplosionSettings settings,
        out string report)
    {
        report = "";

        if (sourceObject == null)
        {
            report = "Source object was null.";
            return false;
        }

        sourceObject.transform.position = position;
        HideObjectVisualsAndCollidersOnly(sourceObject);

        if (result != null)
        {
            TriggerAttributionManager.RegisterSpawnedObject(
                sourceObject,
                result,
                "Mimic",
                "eventmimic",
                "event");
        }

        // Includes inactive children and every component type, so methods with these names on
        // unrelated components are candidates too.
        var components = sourceObject.GetComponentsInChildren<Component>(true);
        var failureReports = new StringBuilder();

        // First pass: known native explosion methods.
        foreach (var component in components)
        {
            if (component == null)
            {
                continue;
            }

            ConfigureLikelyGrenadeComponentForImmediateExplosion(component, settings);

            foreach (var methodName in NativeExplosionMethodNames)
            {
                if (TryInvokeRuntimeMethodWithDefaultArguments(component, methodName, out var invokeReport))
                {
                    report =
                        "Mimic invoked native Explosive Grenade explosion method.\n" +
                        "  Object: " + sourceObject.name + "\n" +
                        "  Component: " + component.GetType().Name + "\n" +
                        "  Method: " + methodName + "\n" +
                        "  Position: " + position + "\n" +
                        "  Invoke report: " + invokeReport;

                    TryPlayNativeAudioSourcesOnObject(sourceObject, settings, requireExplosionClipName: true, out var soundReport);
                    report +=
                        "\n  Sound report: " + soundReport +
                        "\n  Settings report:\n    " + settings.Report;

                    return true;
                }

                // A missing method also reports "Method was not found.", so this list is mostly
                // such lines. It stops growing at about 3000 characters.
                if (!string.IsNullOrWhiteSpace(invokeReport))
                {
                    if (failureReports.Length < 3000)
                    {
                        failureReports.AppendLine(
                            "    - " + component.GetType().Name + "." + methodName + ": " + invokeReport
                        );
                    }
                }
            }
        }

        // Second pass: timer-start fallback. The zeroed timer path will usually invoke the
        // native timer-end handling using this source's own loaded fields.
        foreach (var component in components)
        {
            if (component == null)
            {
                continue;
            }

            ConfigureLikelyGrenadeComponentForImmediateExplosion(component, settings);

            if (TryInvokeRuntimeMethodWithDefaultArguments(component, "TickStart", out var tickStartReport))
            {
                report =
                    "Mimic invoked native Explosive Grenade TickStart fallback after forcing timer fields to zero.\n" +
                    "  Object: " + sourceObject.name + "\n" +
                    "  Component: " + component.GetType().Name + "\n" +
                    "  Position: " + position + "\n" +
                    "  Invoke report: " + tickStartReport;

                TryPlayNativeAudioSourcesOnObject(sourceObject, settings, requireExplosionClipName: true, out var soundReport);
                report +=
                    "\n  Sound report: " + soundReport +
                    "\n  Settings report:\n    " + settings.Report;

                return true;
            }
        }

        report = failureReports.Length == 0
            ? "No native Explosive Grenade explosion methods were found."
            : failureReports.ToString().TrimEnd();

        return false;
    }

    /// <summary>
    /// Zeroes every member named in NativeTimerMemberNames and copies the settings into common
    /// range, damage, force and upwards-modifier member names. It also sets four flags to true. It
    /// writes to any component that happens to have a member with one of these names.
    /// TrySetRuntimeMemberValue converts each value to the member's type, so a damage of 40 becomes
    /// 40f on a float field.
    /// </summary>
    private static void ConfigureLikelyGrenadeComponentForImmediateExplosion(Component component, MimicExplosionSettings settings)
    {
        if (component == null)
        {
            return;
        }

        foreach (var memberName in NativeTimerMemberNames)
        {
            TrySetRuntimeMemberValue(component, memberName, 0f, out _);
        }

        if (settings != null)
        {
            TrySetRuntimeMemberValue(component, "range", settings.Radius, out _);
            TrySetRuntimeMemberValue(component, "radius", settings.Radius, out _);
            TrySetRuntimeMemberValue(component, "explosionRange", settings.Radius, out _);
            TrySetRuntimeMemberValue(component, "explosionRadius", settings.Radius, out _);

            TrySetRuntimeMemberValue(component, "damage", settings.Damage, out _);
            TrySetRuntimeMemberValue(component, "explosionDamage", settings.Damage, out _);

            TrySetRuntimeMemberValue(component, "force", settings.Force, out _);
            TrySetRuntimeMemberValue(component, "explosionForce", settings.Force, out _);

            TrySetRuntimeMemberValue(component, "upwardsModifier", settings.UpwardsModifier, out _);
            TrySetRuntimeMemberValue(component, "explosionUpwardsModifier", settings.UpwardsModifier, out _);
        }

        TrySetRuntimeMemberValue(component, "tickStarted", true, out _);
        TrySetRuntimeMemberValue(component, "isTicking", true, out _);
        TrySetRuntimeMemberValue(component, "active", true, out _);
        TrySetRuntimeMemberValue(component, "isActive", true, out _);
    }

    /// <summary>
    /// Sets the members named playerHitFullRuckusOverride and playerCausingHurtOverride by
    /// reflection, ignoring any failure. The second is left unchanged when no PlayerAvatar is
    /// resolved.
    /// </summary>
    private static void ConfigureExplosionOverrides(
        ParticleScriptExplosion particleScriptExplosion,
        TriggerResult result)
    {
        if (particleScriptExplosion == null)
        {
            return;
        }

        TrySetRuntimeMemberValue(
            particleScriptExplosion,
            "playerHitFullRuckusOverride",
            true,
            out _);

        var playerAvatar = ResolvePlayerAvatarForExplosion(result);

        if (playerAvatar != null)
        {
            TrySetRuntimeMemberValue(
                particleScriptExplosion,
                "playerCausingHurtOverride",
                playerAvatar,
                out _);
        }
    }

    /// <summary>
    /// Returns the avatar of the player whose actor number equals OriginActorNumber. When result is
    /// null, the number is 0 or less, or no player matches, it returns PlayerAvatar.instance
    /// instead.
    /// </summary>
    private static PlayerAvatar ResolvePlayerAvatarForExplosion(TriggerResult result)
    {
        if (result != null && result.OriginActorNumber > 0)
        {
            var players = RtiTargetPlayerResolver.GetAllPlayers();

            foreach (var player in players)
            {
                if (player == null || player.Avatar == null)
                {
                    continue;
                }

                if (player.ActorNumber == result.OriginActorNumber)
                {
                    return player.Avatar;
                }
            }
        }

        return PlayerAvatar.instance;
    }

    /// <summary>
    /// Disables renderers and lights on the object and all children, inactive ones included. The
    /// objects themselves stay active, so their scripts and audio keep running.
    /// </summary>
    private static void HideObjectVisualsOnly(GameObject root)
    {
        if (root == null)
        {
            return;
        }


        var renderers = root.GetComponentsInChildren<Renderer>(true);

        foreach (var renderer in renderers)
        {
            if (renderer != null)
            {
                renderer.enabled = false;
            }
        }

        var lights = root.GetComponentsInChildren<Light>(true);

        foreach (var light in lights)
        {
            if (light != null)
            {
                light.enabled = false;
            }
        }
    }

    /// <summary>
    /// Also disables colliders, so the hidden object takes no part in collisions or trigger
    /// contacts.
    /// </summary>
    private static void HideObjectVisualsAndCollidersOnly(GameObject root)
    {
        if (root == null)
        {
            return;
        }

        HideObjectVisualsOnly(root);

        var colliders = root.GetComponentsInChildren<Collider>(true);

        foreach (var collider in colliders)
        {
            if (collider != null)
            {
                collider.enabled = false;
            }
        }
    }

    /// <summary>
    /// Adds the suppressor component if absent, or reuses the existing one, and restarts its 5.5 s
    /// window. It then runs one more mute pass, which fills the report; since Initialize has
    /// already suppressed once, sources are processed twice per call.
    /// </summary>
    private static void AttachHiddenSourceAudioSuppressor(GameObject root, string context, out string report)
    {
        report = "";

        if (root == null)
        {
            report = "Hidden source was null.";
            return;
        }

        try
        {
            var suppressor = root.GetComponent<RtiMimicNonExplosionAudioSuppressor>();

            if (suppressor == null)
            {
                suppressor = root.AddComponent<RtiMimicNonExplosionAudioSuppressor>();
            }

            suppressor.Initialize(5.5f, context);
            StopAndMuteNonExplosionAudioSources(root, context, out var immediateReport);
            report = "Attached hidden source non-explosion audio suppressor. " + immediateReport;
        }
        catch (Exception exception)
        {
            report = "Could not attach hidden source audio suppressor: " + exception.Message;
        }
    }

    /// <summary>
    /// Splits the object's AudioSources using LooksLikeExplosionAudioClip. Explosion-like sources
    /// are unmuted and otherwise left alone. Every other source with a clip is stopped, loses
    /// playOnAwake and loop, and is muted. Sources without a clip are only counted, and a failure
    /// on one source is noted without stopping the rest.
    /// </summary>
    private static void StopAndMuteNonExplosionAudioSources(GameObject root, string context, out string report)
    {
        report = "";

        if (root == null)
        {
            report = "Audio root object was null.";
            return;
        }

        AudioSource[] audioSources;

        try
        {
            audioSources = root.GetComponentsInChildren<AudioSource>(true);
        }
        catch (Exception exception)
        {
            report = "Could not enumerate hidden source AudioSource components: " + exception.Message;
            return;
        }

        var checkedCount = 0;
        var mutedCount = 0;
        var preservedCount = 0;
        var noClipCount = 0;
        var details = new StringBuilder();

        foreach (var audioSource in audioSources)
        {
            if (audioSource == null)
            {
                continue;
            }

            checkedCount++;

            var clip = audioSource.clip;

            if (clip == null)
            {
                noClipCount++;
                continue;
            }

            var clipName = clip.name;
            var audioSourceObject = audioSource.gameObject;
            var audioSourceName = audioSourceObject == null ? audioSource.name : audioSourceObject.name;

            try
            {
                if (LooksLikeExplosionAudioClip(clip))
                {
                    // Counted as restored only when the mute flag was actually set and is now
                    // cleared.
                    if (audioSource.mute)
                    {
                        audioSource.mute = false;
                        preservedCount++;
                        AppendAudioDetail(details, "restored explosion audio source " + audioSourceName + " / " + clipName);
                    }

                    continue;
                }

                var wasPlaying = audioSource.isPlaying;

                if (wasPlaying)
                {
                    audioSource.Stop();
                }

                audioSource.playOnAwake = false;
                audioSource.loop = false;
                audioSource.mute = true;
                mutedCount++;

                AppendAudioDetail(details, "suppressed non-explosion audio source " + audioSourceName + " / " + clipName + " / was playing: " + wasPlaying);
            }
            catch (Exception exception)
            {
                AppendAudioDetail(details, "failed to suppress " + audioSourceName + " / " + clipName + ": " + exception.Message);
            }
        }

        report =
            "Hidden source non-explosion audio suppression completed. " +
            "Context: " + context + "; " +
            "Root: " + root.name + "; " +
            "AudioSources: " + audioSources.Length + "; " +
            "Checked: " + checkedCount + "; " +
            "Suppressed: " + mutedCount + "; " +
            "Restored explosion sources: " + preservedCount + "; " +
            "No clip: " + noClipCount + (details.Length == 0 ? "" : "\n" + details.ToString().TrimEnd());
    }

    private static void ApplyNativeSpawnedExplosionAudio(
        ParticlePrefabExplosion spawnedExplosion,
        Vector3 position,
        MimicExplosionSettings settings,
        out string report)
    {
        report = "";

        if (settings != null && settings.SoundVolume <= 0)
        {
            report = "Explosion SFX volume was 0, so native explosion audio was left muted.";
            return;
        }

        if (spawnedExplosion == null)
        {
            report = "Spawned ParticlePrefabExplosion was null, so native explosion audio could not be checked.";
            return;
        }

        var explosionObject = spawnedExplosion.gameObject;

        if (explosionObject == null)
        {
            report = "Spawned ParticlePrefabExplosion gameObject was null, so native explosion audio could not be checked.";
            return;
        }

        TryPlayNativeAudioSourcesOnObject(explosionObject, settings, requireExplosionClipName: false, out report);
    }

    /// <summary>
    /// Plays each AudioSource under root whose clip name scores as explosion audio, scaled by the
    /// SFX volume (80 when settings is null). If nothing played and nothing was already playing,
    /// one clip chosen by TryPlayBestNativeExplosionClip is played at root's position instead. A
    /// volume of 0 returns before anything is changed.
    /// </summary>
    private static void TryPlayNativeAudioSourcesOnObject(
        GameObject root,
        MimicExplosionSettings settings,
        bool requireExplosionClipName,
        out string report)
    {
        report = "";

        if (settings != null && settings.SoundVolume <= 0)
        {
            report = "Explosion SFX volume was 0, so native explosion audio was left muted.";
            return;
        }

        if (root == null)
        {
            report = "Audio root object was null.";
            return;
        }

        AudioSource[] audioSources;

        try
        {
            audioSources = root.GetComponentsInChildren<AudioSource>(true);
        }
        catch (Exception exception)
        {
            // An enumeration failure leaves an empty array, so the loaded-clip fallback below
            // still runs; this report text is later overwritten by the summary.
            audioSources = Array.Empty<AudioSource>();
            report = "Could not enumerate native AudioSource components: " + exception.Message;
        }

        var playedCount = 0;
        var alreadyPlayingCount = 0;
        var noClipCount = 0;
        var nameFilteredCount = 0;
        var details = new StringBuilder();
        var effectiveSoundVolume = settings == null ? 80 : Mathf.Clamp(settings.SoundVolume, 0, 100);
        var effectiveVolumeMultiplier = Mathf.Clamp01(effectiveSoundVolume / 100f);

        foreach (var audioSource in audioSources)
        {
            if (audioSource == null)
            {
                continue;
            }

            var clip = audioSource.clip;

            if (clip == null)
            {
                noClipCount++;
                continue;
            }

            var clipName = clip.name;

            if (!LooksLikeExplosionAudioClip(clip))
            {
                nameFilteredCount++;
                continue;
            }

            try
            {
                if (!audioSource.enabled)
                {
                    audioSource.enabled = true;
                }

                audioSource.mute = false;

                var audioSourceObject = audioSource.gameObject;

                if (audioSourceObject != null && !audioSourceObject.activeSelf)
                {
                    audioSourceObject.SetActive(true);
                }

                // The source and its own object have already been enabled and unmuted. Only an
                // inactive root hierarchy stops playback here, and such sources count as neither
                // played nor already playing.
                if (!root.activeInHierarchy)
                {
                    // Unity will not play AudioSource clips whose owning hierarchy is inactive.
                    continue;
                }

                // Scales the source's own volume by the SFX percentage; a volume of 0 is replaced
                // by the percentage itself. With SoundVolume 50, a source at 0.8 becomes 0.4 and
                // one at 0 becomes 0.5. The result is written back, so a later call starts from
                // 0.4.
                var baseVolume = Mathf.Clamp01(audioSource.volume);
                audioSource.volume = baseVolume <= 0f
                    ? effectiveVolumeMultiplier
                    : Mathf.Clamp01(baseVolume * effectiveVolumeMultiplier);

                if (audioSource.isPlaying)
                {
                    alreadyPlayingCount++;
                }
                else
                {
                    audioSource.Play();
                    playedCount++;
                }

                AppendAudioDetail(
                    details,
                    (audioSourceObject == null ? audioSource.name : audioSourceObject.name) +
                    " / " +
                    clipName +
                    " / volume " +
                    audioSource.volume.ToString("0.###"));
            }
            catch (Exception exception)
            {
                AppendAudioDetail(details, audioSource.name + " failed: " + exception.Message);
            }
        }

        var loadedClipFallbackReport = "";

        // Runs only when no source played and none was already playing, which includes every case
        // where root's hierarchy is inactive.
        if (playedCount <= 0 && alreadyPlayingCount <= 0)
        {
            if (TryPlayBestNativeExplosionClip(
                root,
                root.transform.position,
                settings,
                out loadedClipFallbackReport))
            {
                playedCount++;
                AppendAudioDetail(details, loadedClipFallbackReport);
            }
        }

        report =
            "Native Explosive Grenade audio scan completed. " +
            "Root: " + root.name + "; " +
            "AudioSources: " + audioSources.Length + "; " +
            "Played: " + playedCount + "; " +
            "Already playing: " + alreadyPlayingCount + "; " +
            "No clip: " + noClipCount + "; " +
            "Name-filtered: " + nameFilteredCount +
            "; Volume config: " + effectiveSoundVolume +
            (String.IsNullOrWhiteSpace(loadedClipFallbackReport) ? "" : "; Loaded clip fallback: " + loadedClipFallbackReport) +
            (details.Length == 0 ? "" : "\n" + details.ToString().TrimEnd());
    }

    /// <summary>
    /// Chooses one explosion clip and plays it on a temporary 3D audio object at position. A cached
    /// clip is used directly. Otherwise candidates come from sourceObject's AudioSources and
    /// component fields plus every loaded AudioClip, sorted by score with the highest first. The
    /// winner is cached for all later calls.
    /// </summary>
    private static bool TryPlayBestNativeExplosionClip(
        GameObject sourceObject,
        Vector3 position,
        MimicExplosionSettings settings,
        out string report)
    {
        report = "";

        var candidates = new List<NativeExplosionSoundCandidate>();
        var details = new StringBuilder();

        if (cachedNativeExplosionAudioClip != null)
        {
            candidates.Add(new NativeExplosionSoundCandidate
            {
                Clip = cachedNativeExplosionAudioClip,
                Source = string.IsNullOrWhiteSpace(cachedNativeExplosionAudioSource)
                    ? "cached explosion AudioClip"
                    : cachedNativeExplosionAudioSource,
                Score = int.MaxValue
            });
        }
        else
        {
            CollectNativeAudioClipCandidatesFromObject(sourceObject, candidates, details);
            CollectLoadedNativeExplosionAudioClips(candidates, details);
        }

        if (candidates.Count == 0)
        {
            report = "No acceptable explosion AudioClip candidates were found. " + details.ToString().TrimEnd();
            return false;
        }

        // Sorts by score, highest first; equal scores keep no guaranteed order, because List.Sort
        // is unstable.
        candidates.Sort((left, right) => right.Score.CompareTo(left.Score));

        var best = candidates[0];

        if (best == null || best.Clip == null)
        {
            report = "Best explosion AudioClip candidate was null.";
            return false;
        }

        cachedNativeExplosionAudioClip = best.Clip;
        cachedNativeExplosionAudioSource = best.Source ?? "";

        var effectiveSoundVolume = settings == null ? 80 : Mathf.Clamp(settings.SoundVolume, 0, 100);

        try
        {
            var audioObject = new GameObject("RTI Mimic Native Explosion SFX");
            // HideAndDontSave keeps the object out of the hierarchy and out of scene unloads, so
            // the timed Destroy below is what removes it.
            audioObject.hideFlags = HideFlags.HideAndDontSave;
            audioObject.transform.position = position;

            var audioSource = audioObject.AddComponent<AudioSource>();
            audioSource.clip = best.Clip;
            audioSource.volume = Mathf.Clamp01(effectiveSoundVolume / 100f);
            audioSource.spatialBlend = 1f;
            audioSource.rolloffMode = AudioRolloffMode.Linear;
            // Distances grow with the radius: radius 4 gives a minimum of 8 and a maximum of 140,
            // and radius 0 gives 2 and 20. Without settings they are 2 and 35.
            audioSource.minDistance = settings == null ? 2f : Mathf.Max(2f, settings.Radius * 2f);
            audioSource.maxDistance = settings == null ? 35f : Mathf.Max(20f, settings.Radius * 35f);
            audioSource.loop = false;
            audioSource.playOnAwake = false;
            audioSource.Play();

            // Destroyed half a second after the clip ends; for example, a 2.5 s clip is removed
            // after 3 s.
            UnityEngine.Object.Destroy(audioObject, best.Clip.length + 0.5f);

            report =
                "played best native explosion clip " + best.Clip.name +
                " from " + best.Source +
                " with score " + best.Score +
                ", volume " + effectiveSoundVolume +
                ". " + FormatTopNativeExplosionCandidates(candidates, 8);

            return true;
        }
        catch (Exception exception)
        {
            report = "Failed to play best native explosion clip " + best.Clip.name + ": " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Adds candidates from each AudioSource on the object with a context bonus of 25, then from
    /// clips reachable through fields of each component with a bonus of 35. One visited set is
    /// shared, so each Unity object is walked only once.
    /// </summary>
    private static void CollectNativeAudioClipCandidatesFromObject(
        GameObject sourceObject,
        List<NativeExplosionSoundCandidate> candidates,
        StringBuilder report)
    {
        if (sourceObject == null || candidates == null)
        {
            return;
        }

        try
        {
            var audioSources = sourceObject.GetComponentsInChildren<AudioSource>(true);

            foreach (var audioSource in audioSources)
            {
                if (audioSource == null || audioSource.clip == null)
                {
                    continue;
                }

                AddNativeAudioClipCandidate(
                    candidates,
                    audioSource.clip,
                    audioSource,
                    "AudioSource on " + (audioSource.gameObject == null ? audioSource.name : audioSource.gameObject.name),
                    25);
            }

            var components = sourceObject.GetComponentsInChildren<Component>(true);
            var visitedObjects = new HashSet<int>();

            foreach (var component in components)
            {
                if (component == null)
                {
                    continue;
                }

                CollectNativeAudioClipCandidatesFromValue(
                    component,
                    component.GetType().Name,
                    0,
                    visitedObjects,
                    candidates);
            }

            if (report != null)
            {
                report.AppendLine(
                    "Scanned " +
                    audioSources.Length +
                    " AudioSource components and " +
                    components.Length +
                    " components on " +
                    sourceObject.name +
                    ".");
            }
        }
        catch (Exception exception)
        {
            if (report != null)
            {
                report.AppendLine("Could not scan source object audio candidates: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Depth-limited reflective walk looking for AudioClips. Strings and non-Unity objects end the
    /// walk, while AudioClips and AudioSource clips become candidates. Any other Unity object has
    /// its matching fields followed, and collections are expanded item by item up to 64 entries.
    /// Depth 0 is the component itself, and values at depth 4 are ignored.
    /// </summary>
    private static void CollectNativeAudioClipCandidatesFromValue(
        object value,
        string source,
        int depth,
        HashSet<int> visitedObjects,
        List<NativeExplosionSoundCandidate> candidates)
    {
        if (value == null || candidates == null || depth > 3)
        {
            return;
        }

        if (value is string)
        {
            return;
        }

        var clip = value as AudioClip;

        if (clip != null)
        {
            AddNativeAudioClipCandidate(candidates, clip, null, source, 35);
            return;
        }

        var audioSourceComponent = value as AudioSource;

        if (audioSourceComponent != null)
        {
            if (audioSourceComponent.clip != null)
            {
                AddNativeAudioClipCandidate(candidates, audioSourceComponent.clip, audioSourceComponent, source + ".AudioSource", 35);
            }

            return;
        }

        var unityObject = value as UnityEngine.Object;

        if (unityObject == null)
        {
            return;
        }

        var instanceId = unityObject.GetInstanceID();

        // The visited set stops cycles, such as two components that reference each other, and
        // keeps a shared object from being scanned twice.
        if (visitedObjects.Contains(instanceId))
        {
            return;
        }

        visitedObjects.Add(instanceId);

        var type = value.GetType();

        while (type != null && type != typeof(object))
        {
            var fields = type.GetFields(
                BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.NonPublic);

            foreach (var field in fields)
            {
                if (field == null)
                {
                    continue;
                }

                if (!ShouldScanPossibleAudioClipMember(field.FieldType, field.Name))
                {
                    continue;
                }

                object child = null;

                try
                {
                    child = field.GetValue(value);
                }
                catch
                {
                    continue;
                }

                var enumerable = child as System.Collections.IEnumerable;

                if (enumerable != null && !(child is string))
                {
                    var index = 0;

                    foreach (var item in enumerable)
                    {
                        CollectNativeAudioClipCandidatesFromValue(
                            item,
                            source + "." + field.Name + "[" + index + "]",
                            depth + 1,
                            visitedObjects,
                            candidates);

                        index++;

                        if (index >= 64)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    CollectNativeAudioClipCandidatesFromValue(
                        child,
                        source + "." + field.Name,
                        depth + 1,
                        visitedObjects,
                        candidates);
                }
            }

            type = type.BaseType;
        }
    }

    /// <summary>
    /// Decides which fields are worth following. Fields of type AudioClip, AudioSource or a
    /// non-string collection always qualify; any other field qualifies only when its name contains
    /// a sound or explosion word such as "sfx" or "boom".
    /// </summary>
    private static bool ShouldScanPossibleAudioClipMember(Type memberType, string memberName)
    {
        if (memberType == null)
        {
            return false;
        }

        if (typeof(AudioClip).IsAssignableFrom(memberType))
        {
            return true;
        }

        if (typeof(AudioSource).IsAssignableFrom(memberType))
        {
            return true;
        }

        if (typeof(System.Collections.IEnumerable).IsAssignableFrom(memberType) && memberType != typeof(string))
        {
            return true;
        }

        var name = memberName ?? "";

        return
            ContainsOrdinalIgnoreCase(name, "sound") ||
            ContainsOrdinalIgnoreCase(name, "sfx") ||
            ContainsOrdinalIgnoreCase(name, "audio") ||
            ContainsOrdinalIgnoreCase(name, "clip") ||
            ContainsOrdinalIgnoreCase(name, "explosion") ||
            ContainsOrdinalIgnoreCase(name, "explode") ||
            ContainsOrdinalIgnoreCase(name, "blast") ||
            ContainsOrdinalIgnoreCase(name, "boom");
    }

    /// <summary>
    /// Scores every loaded AudioClip by name alone, with no bonus, and keeps those scoring 50 or
    /// more. Resources.FindObjectsOfTypeAll also returns assets not placed in the scene. The
    /// "scanned" counter counts clips added, not clips examined.
    /// </summary>
    private static void CollectLoadedNativeExplosionAudioClips(
        List<NativeExplosionSoundCandidate> candidates,
        StringBuilder report)
    {
        if (candidates == null)
        {
            return;
        }

        try
        {
            var clips = Resources.FindObjectsOfTypeAll<AudioClip>();
            var scanned = 0;
            var rejected = 0;

            foreach (var clip in clips)
            {
                if (clip == null)
                {
                    continue;
                }

                if (IsDefinitelyNonExplosionAudioName(clip.name))
                {
                    rejected++;
                    continue;
                }

                var score = ScoreNativeExplosionClip(clip.name, 0);

                if (score < 50)
                {
                    rejected++;
                    continue;
                }

                candidates.Add(new NativeExplosionSoundCandidate
                {
                    Clip = clip,
                    Source = "loaded AudioClip asset " + clip.name,
                    Score = score
                });

                scanned++;
            }

            if (report != null)
            {
                report.AppendLine("Scanned " + clips.Length + " loaded AudioClip assets; added " + scanned + " explosion candidates; rejected " + rejected + ".");
            }
        }
        catch (Exception exception)
        {
            if (report != null)
            {
                report.AppendLine("Could not scan loaded AudioClip assets: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Scores a candidate on the combined text of clip name, source label and the AudioSource's
    /// object name, so context words can lift a neutral clip name. Candidates below 50 are dropped.
    /// </summary>
    private static void AddNativeAudioClipCandidate(
        List<NativeExplosionSoundCandidate> candidates,
        AudioClip clip,
        AudioSource sourceAudioSource,
        string source,
        int contextBonus)
    {
        if (candidates == null || clip == null)
        {
            return;
        }

        // Explicit global name filter. This must run before fuzzy explosion scoring
        // so countdown-style clips cannot masquerade as explosion audio.
        if (IsDefinitelyNonExplosionAudioName(clip.name))
        {
            return;
        }

        // Example: clip "Boom" on an AudioSource whose object is named "Grenade", with bonus 25,
        // gives the text "Boom AudioSource on Grenade Grenade". Its score is 25 + 70 + 60 = 155.
        var text = (clip.name ?? "") + " " + (source ?? "") + " " + (sourceAudioSource == null ? "" : sourceAudioSource.gameObject.name);
        var score = ScoreNativeExplosionClip(text, contextBonus);

        if (score < 50)
        {
            return;
        }

        candidates.Add(new NativeExplosionSoundCandidate
        {
            Clip = clip,
            SourceAudioSource = sourceAudioSource,
            Source = string.IsNullOrWhiteSpace(source) ? clip.name : source,
            Score = score
        });
    }

    /// <summary>
    /// One scored clip option. SourceAudioSource is set only when the clip came from an
    /// AudioSource.
    /// </summary>
    private sealed class NativeExplosionSoundCandidate
    {
        public AudioClip Clip { get; set; } = null;
        public string Source { get; set; } = "";
        public AudioSource SourceAudioSource { get; set; }
        public int Score { get; set; }
    }

    /// <summary>
    /// Rejects text that contains any of these terms as a substring, so a term inside a longer word
    /// also rejects it; "ExplosionTick" is rejected despite "Explosion".
    /// </summary>
    private static bool IsDefinitelyNonExplosionAudioName(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var nonExplosionTerms = new[]
        {
            "countdown",
            "tick",
            "beep",
            "pin",
            "fuse",
            "timer",
            "arming",
            "prime",
            "throw",
            "pickup",
            "click",
            "button",
            "switch"
        };

        foreach (var term in nonExplosionTerms)
        {
            if (ContainsOrdinalIgnoreCase(text, term))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Adds points for each explosion word family, plus the grenade combination, to the context
    /// bonus. Callers use 50 as the cut-off. "Grenade Explosion" scores 90 + 60 = 150, "Bang"
    /// scores 70 and passes, and "Grenade" alone scores 0 and fails.
    /// </summary>
    private static int ScoreNativeExplosionClip(string text, int contextBonus)
    {
        // Countdown/fuse text cannot win even if the clip name was preceded by
        // explosion/grenade words somewhere in the context string.
        if (IsDefinitelyNonExplosionAudioName(text))
        {
            return -1000;
        }

        var score = Math.Max(0, contextBonus);
        var value = text ?? "";

        if (ContainsOrdinalIgnoreCase(value, "explosion")) score += 90;
        if (ContainsOrdinalIgnoreCase(value, "explode") || ContainsOrdinalIgnoreCase(value, "explosive")) score += 80;
        if (ContainsOrdinalIgnoreCase(value, "detonate") || ContainsOrdinalIgnoreCase(value, "detonation")) score += 70;
        if (ContainsOrdinalIgnoreCase(value, "boom") || ContainsOrdinalIgnoreCase(value, "blast") || ContainsOrdinalIgnoreCase(value, "bang")) score += 70;
        if (ContainsOrdinalIgnoreCase(value, "grenade") && (ContainsOrdinalIgnoreCase(value, "explosion") || ContainsOrdinalIgnoreCase(value, "explode") || ContainsOrdinalIgnoreCase(value, "explosive") || ContainsOrdinalIgnoreCase(value, "boom") || ContainsOrdinalIgnoreCase(value, "blast") || ContainsOrdinalIgnoreCase(value, "detonate"))) score += 60;

        // Every term here except "arm" also appears in the filter above, which has already
        // returned -1000. In practice only "arm" reaches this loop, and it costs 150.
        var nonExplosionTerms = new[]
        {
            "countdown", "tick", "beep", "pin", "fuse", "timer", "arm", "arming",
            "prime", "throw", "pickup", "click", "button", "switch"
        };

        foreach (var term in nonExplosionTerms)
        {
            if (ContainsOrdinalIgnoreCase(value, term))
            {
                score -= 150;
            }
        }

        return score;
    }

    /// <summary>
    /// Name-only test used by the mute and play passes: no context bonus, and a score of at least
    /// 50.
    /// </summary>
    private static bool LooksLikeExplosionAudioClip(AudioClip clip)
    {
        if (clip == null)
        {
            return false;
        }

        return ScoreNativeExplosionClip(clip.name, 0) >= 50;
    }

    /// <summary>
    /// Lists up to maximumCount clip names with their scores, at least one, in the order they are
    /// already sorted.
    /// </summary>
    private static string FormatTopNativeExplosionCandidates(
        List<NativeExplosionSoundCandidate> candidates,
        int maximumCount)
    {
        if (candidates == null || candidates.Count == 0)
        {
            return "No candidates.";
        }

        var count = Math.Min(Math.Max(1, maximumCount), candidates.Count);
        var builder = new StringBuilder();

        builder.Append("Top candidates: ");

        for (var index = 0; index < count; index++)
        {
            var candidate = candidates[index];

            if (candidate == null || candidate.Clip == null)
            {
                continue;
            }

            if (index > 0)
            {
                builder.Append("; ");
            }

            builder.Append(candidate.Clip.name);
            builder.Append(" [");
            builder.Append(candidate.Score);
            builder.Append("]");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Caps detail text at about 2000 characters. The check runs before appending, so one more line
    /// can pass the cap.
    /// </summary>
    private static void AppendAudioDetail(StringBuilder details, string detail)
    {
        if (details == null || string.IsNullOrWhiteSpace(detail))
        {
            return;
        }

        if (details.Length > 2000)
        {
            return;
        }

        details.AppendLine("    - " + detail);
    }

    private static bool ContainsOrdinalIgnoreCase(string text, string value)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Used for the network copy of the hidden source. It hides the object now and again after the
    /// delay (scaled game time, at least 0.1 s), then destroys only the local object with
    /// Object.Destroy.
    /// </summary>
    private static IEnumerator HideAndDestroyHiddenSourceObjectAfterDelay(GameObject sourceObject, float delaySeconds)
    {
        if (sourceObject != null)
        {
            HideObjectVisualsAndCollidersOnly(sourceObject);
        }

        yield return new WaitForSeconds(Mathf.Max(0.1f, delaySeconds));

        if (sourceObject != null)
        {
            HideObjectVisualsAndCollidersOnly(sourceObject);
            UnityEngine.Object.Destroy(sourceObject);
        }
    }

    /// <summary>
    /// Destroys through Photon when a PhotonView with a positive ViewID is found on the object, its
    /// parents or its children. That removes the view's own object, which may be a parent, across
    /// the network. Otherwise, or if anything throws, the object is destroyed locally after 5 s.
    /// </summary>
    private static void DestroyHiddenSourceObject(GameObject sourceObject)
    {
        if (sourceObject == null)
        {
            return;
        }

        try
        {
            var photonView = sourceObject.GetComponent<PhotonView>();

            if (photonView == null)
            {
                photonView = sourceObject.GetComponentInParent<PhotonView>();
            }

            if (photonView == null)
            {
                photonView = sourceObject.GetComponentInChildren<PhotonView>(true);
            }

            if (photonView != null && photonView.ViewID > 0)
            {
                PhotonNetwork.Destroy(photonView.gameObject);
                return;
            }
        }
        catch
        {
        }

        UnityEngine.Object.Destroy(sourceObject, ExplosionDestroyDelaySeconds);
    }

    /// <summary>
    /// Waits the delay in scaled time, then calls DestroyHiddenSourceObject. Without a PhotonView
    /// that call adds its own 5 s, so removal takes 10 s in total.
    /// </summary>
    private static IEnumerator DestroyHiddenSourceObjectAfterDelay(GameObject sourceObject, float delaySeconds)
    {
        yield return new WaitForSeconds(Mathf.Max(0.1f, delaySeconds));

        DestroyHiddenSourceObject(sourceObject);
    }

    /// <summary>
    /// Creates a hidden host object at the position, adds a fresh ParticleScriptExplosion to it and
    /// spawns through the shared path. The host is destroyed after 5 s whether or not the spawn
    /// works, and at once if setting it up throws.
    /// </summary>
    private static bool TrySpawnDirectParticleExplosionFallback(
        Vector3 position,
        TriggerResult result,
        MimicExplosionSettings settings,
        out string report)
    {
        report = "";

        GameObject hostObject = null;

        try
        {
            hostObject = new GameObject("RTI Mimic Direct Fallback Explosion");
            hostObject.transform.position = position;
            hostObject.hideFlags = HideFlags.HideAndDontSave;

            if (result != null)
            {
                TriggerAttributionManager.RegisterSpawnedObject(
                    hostObject,
                    result,
                    "Mimic",
                    "eventmimic",
                    "event");
            }

            var particleScriptExplosion = hostObject.AddComponent<ParticleScriptExplosion>();

            if (TrySpawnFromParticleScriptExplosion(
                particleScriptExplosion,
                position,
                result,
                settings,
                "direct fallback component",
                out report))
            {
                UnityEngine.Object.Destroy(hostObject, ExplosionDestroyDelaySeconds);
                return true;
            }

            UnityEngine.Object.Destroy(hostObject, ExplosionDestroyDelaySeconds);
            return false;
        }
        catch (Exception exception)
        {
            if (hostObject != null)
            {
                UnityEngine.Object.Destroy(hostObject);
            }

            report = "Direct fallback explosion failed: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Invokes the first method with the given name (case-insensitive; instance or static; any
    /// visibility) using placeholder arguments. Those are 0 for int and float, false for bool, the
    /// component's position for Vector3, identity for Quaternion, the default for other value types
    /// and null for reference types. An exception ends the search at once, so later overloads with
    /// the same name are not tried.
    /// </summary>
    private static bool TryInvokeRuntimeMethodWithDefaultArguments(
        object target,
        string methodName,
        out string report)
    {
        report = "";

        if (target == null || string.IsNullOrWhiteSpace(methodName))
        {
            report = "Target or method name was blank.";
            return false;
        }

        var type = target.GetType();

        try
        {
            var methods = type.GetMethods(
                BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.NonPublic |
                BindingFlags.Static);

            foreach (var method in methods)
            {
                if (!string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var parameterInfos = method.GetParameters();
                var arguments = new object[parameterInfos.Length];

                for (var index = 0; index < parameterInfos.Length; index++)
                {
                    var parameterType = parameterInfos[index].ParameterType;

                    if (parameterType == typeof(int))
                    {
                        arguments[index] = 0;
                        continue;
                    }

                    if (parameterType == typeof(float))
                    {
                        arguments[index] = 0f;
                        continue;
                    }

                    if (parameterType == typeof(bool))
                    {
                        arguments[index] = false;
                        continue;
                    }

                    if (parameterType == typeof(Vector3))
                    {
                        arguments[index] = (target as Component) != null
                            ? (target as Component).transform.position
                            : Vector3.zero;
                        continue;
                    }

                    if (parameterType == typeof(Quaternion))
                    {
                        arguments[index] = Quaternion.identity;
                        continue;
                    }

                    if (parameterType.IsValueType)
                    {
                        arguments[index] = Activator.CreateInstance(parameterType);
                    }
                    else
                    {
                        arguments[index] = null;
                    }
                }

                method.Invoke(method.IsStatic ? null : target, arguments);

                report = FormatMethodSignature(method);
                return true;
            }

            report = "Method was not found.";
            return false;
        }
        catch (Exception exception)
        {
            report = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Walks from the runtime type up through its base types; at each level a field wins over a
    /// property, and read-only properties are passed over. The first member found is written after
    /// ConvertRuntimeValue. A conversion or set failure is reported without trying base types.
    /// </summary>
    private static bool TrySetRuntimeMemberValue(
        object target,
        string memberName,
        object value,
        out string report)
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

        var type = target.GetType();
        var currentType = type;

        while (currentType != null)
        {
            var field = currentType.GetField(
                memberName,
                BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.NonPublic |
                BindingFlags.Static);

            if (field != null)
            {
                try
                {
                    var convertedValue = ConvertRuntimeValue(value, field.FieldType);
                    field.SetValue(field.IsStatic ? null : target, convertedValue);
                    return true;
                }
                catch (Exception exception)
                {
                    report = exception.Message;
                    return false;
                }
            }

            var property = currentType.GetProperty(
                memberName,
                BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.NonPublic |
                BindingFlags.Static);

            if (property != null && property.CanWrite)
            {
                try
                {
                    var convertedValue = ConvertRuntimeValue(value, property.PropertyType);
                    var setter = property.GetSetMethod(true);
                    property.SetValue(setter != null && setter.IsStatic ? null : target, convertedValue, null);
                    return true;
                }
                catch (Exception exception)
                {
                    report = exception.Message;
                    return false;
                }
            }

            currentType = currentType.BaseType;
        }

        report = "Member was not found or was not writable.";
        return false;
    }

    /// <summary>
    /// Returns the value unchanged when it is assignable. Otherwise it converts to float, double,
    /// int or bool with Convert, or falls back to Convert.ChangeType, which throws for types it
    /// cannot handle; callers catch that. Null becomes the default for value types, so null written
    /// to an int member gives 0, and true written to an int member gives 1.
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

        var valueType = value.GetType();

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

        if (targetType == typeof(Vector3) && value is Vector3 vector)
        {
            return vector;
        }

        if (targetType == typeof(Quaternion) && value is Quaternion quaternion)
        {
            return quaternion;
        }

        return Convert.ChangeType(value, targetType);
    }

    /// <summary>
    /// Appends "    - label: reason", using "no details" when the reason is blank.
    /// </summary>
    private static void AppendFailure(StringBuilder builder, string label, string reason)
    {
        if (builder == null)
        {
            return;
        }

        builder.AppendLine("    - " + label + ": " + (string.IsNullOrWhiteSpace(reason) ? "no details" : reason));
    }

    /// <summary>
    /// Info messages appear only when the ExtendedLogging setting exists and is on.
    /// </summary>
    private static void LogExtended(string message)
    {
        if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
        {
            Plugin.Log.LogInfo(message);
        }
    }

    /// <summary>
    /// Builds "Type.Method(ParamType name, ...)" from reflection names; for example, a float
    /// parameter yields Foo.Explode(Single delay).
    /// </summary>
    private static string FormatMethodSignature(MethodInfo method)
    {
        if (method == null)
        {
            return "unknown method";
        }

        var parameters = method.GetParameters();
        var builder = new StringBuilder();

        builder.Append(method.DeclaringType == null ? "unknown" : method.DeclaringType.Name);
        builder.Append(".");
        builder.Append(method.Name);
        builder.Append("(");

        for (var index = 0; index < parameters.Length; index++)
        {
            if (index > 0)
            {
                builder.Append(", ");
            }

            builder.Append(parameters[index].ParameterType.Name);
            builder.Append(" ");
            builder.Append(parameters[index].Name);
        }

        builder.Append(")");
        return builder.ToString();
    }

}
