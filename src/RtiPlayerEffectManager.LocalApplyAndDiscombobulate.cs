/*
 * Applies timed player effects on the local client. Effects that arrive over the network are first
 * checked against the target actor numbers; tether skips that check. ApplyLocalEffect then
 * normalizes the key, records soft-event attribution, shows a status icon when allowed, and starts
 * the effect's presentation and coroutines through MainThreadDispatcher. The Discombobulate
 * coroutine re-applies pupil, camera, post-processing and head-tilt overrides every frame until
 * its time runs out, a newer run starts, the local player generation changes or the avatar dies.
 * Voice-pitch helpers find a PlayerVoiceChat by reflection, let a live hypnosis lease replace the
 * requested pitch, and record each controlled chat by instance ID so it can be cancelled singly or
 * all together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RepoTwitchIntegration
{
    public static partial class RtiPlayerEffectManager
    {
        // Each session key gets a version that only increases. Only the latest
        // version of a session may end it.
        private static int BeginVoicePresentationSession(string sessionKey)
        {
            // A blank or whitespace key gets version 0 and is never stored, so
            // IsVoicePresentationSessionCurrent always treats it as current and
            // EndVoicePresentationSession ignores it.
            if (string.IsNullOrWhiteSpace(sessionKey)) return 0;
            lock (VoicePresentationLock)
            {
                // For example, the first call for a key stores and returns 1. A second call before
                // that session ends returns 2, so the holder of version 1 stops counting as
                // current.
                int version;
                if (!VoicePresentationVersions.TryGetValue(sessionKey, out version)) version = 0;
                version++;
                VoicePresentationVersions[sessionKey] = version;
                return version;
            }
        }

        /// <summary>
        /// Returns true only when the stored version equals the given one, so a key that has
        /// already been removed reads as not current. Whitespace keys always count as current,
        /// matching the version 0 that BeginVoicePresentationSession hands out for them.
        /// </summary>
        private static bool IsVoicePresentationSessionCurrent(string sessionKey, int version)
        {
            if (string.IsNullOrWhiteSpace(sessionKey)) return true;
            lock (VoicePresentationLock)
            {
                int currentVersion;
                return VoicePresentationVersions.TryGetValue(sessionKey, out currentVersion) && currentVersion == version;
            }
        }

        /// <summary>
        /// Removal needs a version match, so an older session that finishes late cannot clear a
        /// newer session's entry. For example, with versions 1 and 2 started, ending 1 leaves the
        /// entry in place and ending 2 removes it. After that, the next Begin for the key starts
        /// again at 1.
        /// </summary>
        private static void EndVoicePresentationSession(string sessionKey, int version)
        {
            if (string.IsNullOrWhiteSpace(sessionKey)) return;
            lock (VoicePresentationLock)
            {
                int currentVersion;
                if (VoicePresentationVersions.TryGetValue(sessionKey, out currentVersion) && currentVersion == version)
                    VoicePresentationVersions.Remove(sessionKey);
            }
        }

        /// <summary>
        /// Builds a comma-joined list for log text and skips actor numbers of zero or less. For
        /// example, [3, 0, 7] gives "3,7". A list with no positive entries gives "none" rather than
        /// an empty string.
        /// </summary>
        private static string FormatActorNumberList(List<int> actorNumbers)
        {
            if (actorNumbers == null || actorNumbers.Count == 0) return "none";
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            foreach (int actorNumber in actorNumbers)
            {
                if (actorNumber <= 0) continue;
                if (builder.Length > 0) builder.Append(",");
                builder.Append(actorNumber);
            }
            return builder.Length == 0 ? "none" : builder.ToString();
        }

        /// <summary>
        /// Network entry point, run on every client that receives the sync. The teleport
        /// presentation above runs before any filtering. Tether bypasses the target check, so every
        /// client runs its tether handler with the effect data whether or not it is targeted. All
        /// other effects reach ApplyLocalEffect only when the local actor number appears in the
        /// CSV.
        /// </summary>
        public static void ApplyLocalFromNetwork(
            string effectKey,
            string effectName,
            float duration,
            float strength,
            string targetActorNumbersCsv,
            string targetNames,
            string user,
            string triggerId,
            string effectData = "")
        {
            // Teleport visuals play on every client, before target filtering.
            if (IsTeleportEffect(effectKey))
                RtiTeleportManager.PlayPresentationFromEffectData(effectData, user, triggerId, "network sync");

            // The tether comparison is case-insensitive on the raw key, matching IsTeleportEffect.
            if (!string.Equals(effectKey, EffectTether, StringComparison.OrdinalIgnoreCase) &&
                !ShouldApplyNetworkEffectToLocalPlayer(targetActorNumbersCsv, out string localSkipReason))
            {
                // The skip is only logged when extended logging is on; otherwise the effect is
                // dropped silently.
                if (Plugin.ExtendedLogging.Value)
                    Plugin.Log.LogInfo(
                        "RTI player effect sync local gameplay application ignored by this client:\n" +
                        "  Effect: " + effectKey + "\n" +
                        "  Trigger ID: " + triggerId + "\n" +
                        "  User: " + user + "\n" +
                        "  Targets: " + targetNames + "\n" +
                        "  Reason: " + localSkipReason);
                return;
            }

            // playVfx is false here, so on receivers the speed and upgrade-boon branches skip
            // their local PlayPlayerEffectVfxAtLocalPlayer burst; every other branch behaves as it
            // does for a locally applied effect.
            ApplyLocalEffect(effectKey, effectName, duration, strength, user, triggerId, "network sync", false, effectData);
        }

        /// <summary>
        /// Decides from resolved target objects rather than a CSV. A null or empty list is refused
        /// even in single-player, because that check comes first. In single-player, any non-empty
        /// list applies.
        /// </summary>
        private static bool ShouldApplyToLocalPlayer(List<RtiTargetPlayerInfo> targets, out string reason)
        {
            reason = "";

            if (targets == null || targets.Count == 0)
            {
                reason = "No targets were provided.";
                return false;
            }

            if (!IsMultiplayer())
            {
                reason = "Single-player/local run.";
                return true;
            }

            int localActor = GetLocalActorNumber();

            foreach (RtiTargetPlayerInfo target in targets)
            {
                if (target == null) continue;

                // When both actor numbers are positive, equality alone decides. A numbered target
                // that does not match is skipped without consulting IsLocal. For example, with
                // local actor 2, a target with actor 5 and IsLocal true is skipped.
                if (localActor > 0 && target.ActorNumber > 0)
                {
                    if (target.ActorNumber == localActor)
                    {
                        reason = "Target actor matched local actor " + localActor + ".";
                        return true;
                    }

                    continue;
                }

                // IsLocal is only consulted when either actor number is zero or less. For example,
                // a target with actor 0 and IsLocal true matches even though the local actor is 2.
                if (target.IsLocal)
                {
                    reason = "Target was marked as local and had no conflicting actor number.";
                    return true;
                }
            }

            // The reason lists every target with its name, actor number and local flag, so a
            // mismatch can be diagnosed from the log.
            reason = "Local player was not in the resolved target list. Local actor: " + localActor + ". Targets: " + FormatTargetActorListForLocalApply(targets);
            return false;
        }

        /// <summary>
        /// Formats each non-null target as "name/actor=N/local=bool", joined by ", ". Null entries
        /// are skipped, so a list that holds only nulls gives "none".
        /// </summary>
        private static string FormatTargetActorListForLocalApply(List<RtiTargetPlayerInfo> targets)
        {
            if (targets == null || targets.Count == 0) return "none";

            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            foreach (RtiTargetPlayerInfo target in targets)
            {
                if (target == null) continue;
                if (builder.Length > 0) builder.Append(", ");
                builder.Append(target.PlayerName);
                builder.Append("/actor=");
                builder.Append(target.ActorNumber);
                builder.Append("/local=");
                builder.Append(target.IsLocal);
            }

            return builder.Length == 0 ? "none" : builder.ToString();
        }

        /// <summary>
        /// Unlike ShouldApplyToLocalPlayer, this check has no IsLocal fallback. In multiplayer, an
        /// unresolved local actor (zero or less) or an empty parsed target list both refuse. The
        /// single-player check runs first, so a single-player client applies even with an empty
        /// CSV.
        /// </summary>
        private static bool ShouldApplyNetworkEffectToLocalPlayer(string targetActorNumbersCsv, out string reason)
        {
            reason = "";

            if (!IsMultiplayer())
            {
                reason = "Single-player/local run.";
                return true;
            }

            int localActorNumber = GetLocalActorNumber();
            if (localActorNumber <= 0)
            {
                reason = "Local actor number could not be resolved.";
                return false;
            }

            List<int> targetActors = ParseActorNumberCsv(targetActorNumbersCsv);

            if (targetActors.Count == 0)
            {
                reason = "Network sync had no target actor numbers.";
                return false;
            }

            // An exact integer match is required. For example, local actor 4 with CSV "2,4"
            // matches on the second entry, while "2,5" falls through to the refusal below.
            foreach (int targetActor in targetActors)
            {
                if (targetActor == localActorNumber)
                {
                    reason = "Network target actor matched local actor " + localActorNumber + ".";
                    return true;
                }
            }

            reason = "Local actor " + localActorNumber + " was not in target actor list: " + targetActorNumbersCsv;
            return false;
        }
        /// <summary>
        /// Records the local avatar alone as exposed to a soft event, and only for commands that
        /// RtiDeathTracker.IsSoftAttributionEventCommand accepts. Nothing is recorded when no local
        /// avatar exists. Null or blank inputs are replaced: the key becomes "unknown-event", the
        /// name falls back to the command, and the user becomes "TwitchViewer". The trigger ID and
        /// source just become "" when null.
        /// </summary>
        private static void RegisterLocalSoftEventAttribution(string effectKey, string effectName, float duration, string user, string triggerId, string source)
        {
            string normalizedCommand = effectKey ?? "";
            string command = string.IsNullOrWhiteSpace(normalizedCommand) ? "unknown-event" : normalizedCommand;
            if (!RtiDeathTracker.IsSoftAttributionEventCommand(command)) return;

            PlayerAvatar localAvatar = PlayerAvatar.instance;
            if (localAvatar == null) return;

            string rawDisplayName = effectName ?? "";
            string displayName = string.IsNullOrWhiteSpace(rawDisplayName) ? command : rawDisplayName;
            string rawTriggerId = triggerId ?? "";
            string rawUser = user ?? "";
            string safeUser = string.IsNullOrWhiteSpace(rawUser) ? "TwitchViewer" : rawUser;
            string rawSource = source ?? "";

            // Effect and Command both carry the normalized key, and DisplayName also feeds
            // ObjectName. The exposure window passed below is the duration plus 5 seconds, never
            // less than 5: a duration of 10 gives 15, and a duration of -3 gives 5.
            TriggerAttributionRecord record = new TriggerAttributionRecord
            {
                ObjectName = "Soft Event: " + displayName,
                TriggerId = rawTriggerId,
                User = safeUser,
                Source = rawSource,
                TriggerKind = "soft-event",
                Effect = command,
                Command = command,
                DisplayName = displayName,
                Category = "event-soft",
                SpawnedAtUtc = DateTime.UtcNow
            };

            // Exposure lasts for the effect duration plus a grace window.
            RtiDeathTracker.RegisterSoftEventExposure(
                localAvatar,
                record,
                Math.Max(5f, duration + 5f));
        }

        /// <summary>
        /// Runs on the client that shows the effect, either directly or through
        /// ApplyLocalFromNetwork. Attribution and the status icon are handled once for every key,
        /// and then the switch starts the effect-specific presentation and coroutines.
        /// </summary>
        private static void ApplyLocalEffect(
            string effectKey,
            string effectName,
            float duration,
            float strength,
            string user,
            string triggerId,
            string source,
            bool playVfx = true,
            string effectData = "")
        {
            // The key is trimmed and lowercased once. The switch compares exactly, so each case
            // constant must be in that same form to be matched; any other form reaches the default
            // branch.
            string key = (effectKey ?? "").Trim().ToLowerInvariant();
            // Attribution is registered before the switch, so it also runs for keys that end in
            // the unsupported-effect warning, provided the death tracker accepts the command.
            RegisterLocalSoftEventAttribution(key, effectName, duration, user, triggerId, source);
            // The icon is shown before dispatch, so it appears even for keys that only reach the
            // default branch.
            if (ShouldShowImmediateStatusEffectIcon(key))
                RtiStatusEffectsManager.ShowEffect(key, effectName, duration, triggerId, effectData);
            // The speed, discombobulate, teleport and tether coroutines go through
            // RtiConcurrentEventSlots.TrackLocal with the trigger ID. The moshpit, timezones,
            // fairy, love and upgrade coroutines are started directly.
            switch (key)
            {
                case EffectPlayerSpeed:
                    RtiEventPlayerOutlineVisualManager.ApplyPresentationForLocalPlayer(key, duration, user, triggerId, source);
                    RtiCameraGlitchPresentation.PlayUpgradeBurst(key, triggerId, source);
                    // Receivers of a network sync pass playVfx false, so only a locally applied
                    // effect plays this burst.
                    if (playVfx)
                        RepoBoonPresentation.PlayPlayerEffectVfxAtLocalPlayer(effectName, user, triggerId);
                    MainThreadDispatcher.StartRoutine(RtiConcurrentEventSlots.TrackLocal(
                        triggerId, ApplyPlayerSpeedEffect(duration, strength)));
                    break;

                case EffectMoshpit:
                    MainThreadDispatcher.StartRoutine(
                        ApplyMoshpitEffect(duration, user, triggerId, source, effectData));
                    break;

                // Grenade-poop keys get only the player outline presentation here, plus the icon
                // shown above.
                case EffectGrenadePoop:
                case EffectStatusGrenadePoop:
                    RtiEventPlayerOutlineVisualManager.ApplyPresentationForLocalPlayer(key, duration, user, triggerId, source);
                    break;

                case EffectHunted:
                case EffectStatusMoshpit:
                case EffectStatusHunted:
                    // Only the status icon shown above is applied locally.
                    break;

                case EffectDiscombobulate:
                    RtiEventPlayerOutlineVisualManager.ApplyPresentationForLocalPlayer(key, duration, user, triggerId, source);
                    MainThreadDispatcher.StartRoutine(RtiConcurrentEventSlots.TrackLocal(
                        triggerId, ApplyDiscombobulateEffect(duration, user, triggerId, source)));
                    break;

                case EffectTeleport:
                    MainThreadDispatcher.StartRoutine(RtiConcurrentEventSlots.TrackLocal(
                        triggerId,
                        RtiTeleportManager.ApplyLocalFromEffectData(
                            duration, user, triggerId, source, effectData)));
                    break;

                case EffectTether:
                    MainThreadDispatcher.StartRoutine(RtiConcurrentEventSlots.TrackLocal(
                        triggerId, RtiTetherManager.ApplyLocalFromEffectData(
                            duration, user, triggerId, source, effectData)));
                    break;

                case EffectTimezones:
                    MainThreadDispatcher.StartRoutine(
                        RtiTimezonesManager.ApplyLocalZoneFromEffectData(
                            duration, user, triggerId, source, effectData));
                    break;

                // The effect data decides whether the fairy runs as presentation only or as a full
                // application. Both paths receive the same duration, strength and attribution
                // values.
                case EffectFairy:
                    if (RtiFairyManager.IsPresentationOnlyEffectData(effectData))
                    {
                        MainThreadDispatcher.StartRoutine(
                            RtiFairyManager.ApplyLocalPresentationOnly(
                                duration, strength, user, triggerId, source));
                    }
                    else
                    {
                        MainThreadDispatcher.StartRoutine(
                            RtiFairyManager.ApplyLocal(
                                duration, strength, user, triggerId, source));
                    }
                    break;

                // Unlike most branches, the invisibility overlay is applied synchronously and is
                // not wrapped in TrackLocal.
                case EffectInvisibility:
                    // Local-only visual overlay.
                    RtiCameraGlitchPresentation.PlayUpgradeBurst(key, triggerId, source);
                    RtiInvisibilityManager.ApplyLocalOverlay(duration, user, triggerId, source);
                    break;

                case EffectMimicRevealPopup:
                    // The popup time has a floor of 1 second, so a duration of 0 shows the message
                    // for 1 second.
                    RepoMessageManager.ShowMessage(
                        "Oh no! It was a Mimic!",
                        Mathf.Max(1f, duration),
                        false);
                    break;

                case EffectLovePotionMessages:
                    // A custom message wins over the standard playback. The break inside this
                    // block keeps the cursed or normal playback below from also starting.
                    if (RtiLoveManager.TryGetCustomMessageFromEffectData(effectData, out string customMessage))
                    {
                        MainThreadDispatcher.StartRoutine(
                            RtiLoveManager.ApplyCustomLocal(
                                customMessage,
                                duration,
                                user,
                                triggerId,
                                source));
                        break;
                    }

                    // Without a custom message, the effect data decides whether cursed messages
                    // are used for the standard playback.
                    bool cursedMessages = RtiLoveManager.ResolveCursedMessagesForPlayback(effectData);
                    MainThreadDispatcher.StartRoutine(
                        RtiLoveManager.ApplyLocal(
                            duration,
                            user,
                            triggerId,
                            source,
                            cursedMessages));
                    break;

                case EffectProtein:
                case EffectCelerity:
                case EffectCloudstrider:
                    // All three upgrade keys share the burst, the VFX and the threshold coroutine.
                    // Each one adds only its own outline or visual manager below. The key is
                    // already lowercase, so the case-insensitive comparisons act as exact ones
                    // here.
                    RtiCameraGlitchPresentation.PlayUpgradeBurst(key, triggerId, source);

                    if (string.Equals(key, EffectProtein, StringComparison.OrdinalIgnoreCase))
                    {
                        RtiProteinVisualManager.ApplyPresentationForLocalPlayer(
                            duration,
                            user,
                            triggerId,
                            source);
                    }

                    if (string.Equals(key, EffectCloudstrider, StringComparison.OrdinalIgnoreCase))
                    {
                        RtiCloudstriderOutlineVisualManager.ApplyPresentationForLocalPlayer(
                            duration,
                            user,
                            triggerId,
                            source);
                    }

                    if (string.Equals(key, EffectCelerity, StringComparison.OrdinalIgnoreCase))
                    {
                        RtiCelerityOutlineVisualManager.ApplyPresentationForLocalPlayer(
                            duration,
                            user,
                            triggerId,
                            source);
                    }

                    if (playVfx)
                        RepoBoonPresentation.PlayPlayerEffectVfxAtLocalPlayer(effectName, user, triggerId);
                    // The threshold coroutine receives the normalized key rather than the raw one,
                    // along with the effect data.
                    MainThreadDispatcher.StartRoutine(
                        ApplyTemporaryUpgradeThresholdEffect(
                            key, effectName, duration, effectData, user, triggerId, source));
                    break;

                default:
                    // The warning logs the raw effectKey, not the normalized key, so the text
                    // shows exactly what the caller sent.
                    Plugin.Log.LogWarning(
                        "Unsupported RTI player effect:\n" +
                        "  Effect: " + effectKey + "\n" +
                        "  Name: " + effectName + "\n" +
                        "  User: " + user + "\n" +
                        "  Trigger ID: " + triggerId + "\n" +
                        "  Source: " + source);
                    break;
            }
        }

        /// <summary>
        /// Only a blank key returns false outright. Apart from the three exclusions below, every
        /// key returns true, unknown ones included.
        /// </summary>
        private static bool ShouldShowImmediateStatusEffectIcon(string normalizedEffectKey)
        {
            if (string.IsNullOrWhiteSpace(normalizedEffectKey)) return false;

            // Mosh, its status key and Chrono Shifters show no immediate status icon.
            if (string.Equals(normalizedEffectKey, EffectMoshpit, StringComparison.OrdinalIgnoreCase))
                return false;

            if (string.Equals(normalizedEffectKey, EffectStatusMoshpit, StringComparison.OrdinalIgnoreCase))
                return false;

            if (string.Equals(normalizedEffectKey, EffectTimezones, StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }

        /// <summary>
        /// Compares the raw key case-insensitively and without trimming. ApplyLocalFromNetwork
        /// relies on this because it runs before any normalization.
        /// </summary>
        private static bool IsTeleportEffect(string effectKey)
        {
            return string.Equals(effectKey, EffectTeleport, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This is an opt-out list, plus a boon whose Play VFX is off. Any other key not named
        /// here, including unknown keys, returns true.
        /// </summary>
        private static bool ShouldPlayTargetedPlayerEffectVfx(string effectKey)
        {
            // The pattern match fails when the lookup returns null, so a command with no
            // configured boon falls through to the fixed key list. A boon whose PlayVfx is true
            // also continues to that list.
            if (BoonRegistry.GetConfiguredBoonByCommand(effectKey) is BoonDefinition boon && !boon.PlayVfx) return false;
            if (IsTeleportEffect(effectKey)) return false;
            if (string.Equals(effectKey, EffectTether, StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(effectKey, EffectTimezones, StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(effectKey, EffectGrenadePoop, StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(effectKey, EffectHunted, StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(effectKey, EffectStatusGrenadePoop, StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(effectKey, EffectStatusMoshpit, StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(effectKey, EffectStatusHunted, StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(effectKey, EffectMoshpit, StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(effectKey, EffectLovePotionMessages, StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(effectKey, EffectMimicRevealPopup, StringComparison.OrdinalIgnoreCase)) return false;

            return true;
        }

        /// <summary>
        /// For each non-null target, plays the VFX on this client and sends one
        /// BroadcastBoonVfxSync carrying the target's actor number and name. A null or empty list
        /// does nothing, and nothing is sent.
        /// </summary>
        private static void PlayPlayerEffectVfxForTargets(
            string effectName,
            string user,
            string triggerId,
            List<RtiTargetPlayerInfo> targets,
            string source)
        {
            if (targets == null || targets.Count == 0) return;

            foreach (RtiTargetPlayerInfo target in targets)
            {
                if (target == null) continue;

                // The live avatar transform wins over the stored Position, so the broadcast uses
                // where the avatar is now. The stored value is used only when there is no avatar.
                // The local VFX call gets the target object itself, not this position.
                Vector3 position = target.Position;
                if (target.Avatar != null)
                    position = target.Avatar.transform.position;

                RepoBoonPresentation.PlayPlayerEffectVfxAtTarget(target, effectName, user, triggerId);

                RtiNetworkManager.BroadcastBoonVfxSync(
                    "player effect: " + effectName + " (" + source + ")",
                    user,
                    triggerId,
                    position,
                    target.ActorNumber,
                    target.PlayerName);
            }
        }

        /// <summary>
        /// Runs over frames on the main thread. A duration under 1 second is raised to 1. A newer
        /// run bumps the shared version, so an older run sees the mismatch on its next frame and
        /// leaves through the finally block.
        /// </summary>
        private static IEnumerator ApplyDiscombobulateEffect(
            float duration,
            string user,
            string triggerId,
            string source)
        {
            duration = Math.Max(1f, duration);

            int version;
            // The version bump happens before the first yield, so a newer call takes over at once,
            // even before either run has read the player.
            lock (DiscombobulateEffectLock)
            {
                discombobulateEffectVersion++;
                version = discombobulateEffectVersion;
            }

            // The generation is captured before the one-frame wait, so any change from this point
            // on ends the loop.
            int localGeneration = RtiPlayerEffectLifecycle.CaptureLocalPlayerGeneration();
            yield return null;
            PlayerAvatar playerAvatar = PlayerAvatar.instance;
            PlayerController playerController = PlayerController.instance;

            // This early exit happens before the inverter and cursor arrows are switched on, so no
            // cleanup is needed.
            if (playerAvatar == null || playerController == null)
            {
                Plugin.Log.LogWarning(
                    "Discombobulate failed because the local player was not ready.\n" +
                    "  User: " + user + "\n" +
                    "  Trigger ID: " + triggerId + "\n" +
                    "  Source: " + source);

                yield break;
            }

            GameObject sourceObject = playerAvatar.gameObject;
            // The end time is measured from after the first frame's wait. For example, a requested
            // 0.3 seconds becomes 1 second from here.
            float endTime = Time.time + duration;

            // Both managers are switched on before the try. The finally block switches them off
            // with the same trigger ID whether the loop times out, breaks or throws.
            RtiDiscombobulateInputInverter.SetActive(true, triggerId);
            RtiDiscombobulateCursorArrowsManager.SetActive(true, triggerId);

            Plugin.Log.LogInfo(
                "RTI Discombobulate local player effect started:\n" +
                "  User: " + user + "\n" +
                "  Trigger ID: " + triggerId + "\n" +
                "  Source: " + source + "\n" +
                "  Duration: " + duration);

            try
            {
                while (Time.time < endTime)
                {
                    bool isCurrent;

                    lock (DiscombobulateEffectLock)
                    {
                        isCurrent = version == discombobulateEffectVersion;
                    }

                    // The loop stops on a stale version, a changed player generation, a dead or
                    // invalid avatar, or a missing avatar or controller singleton. Every stop
                    // still runs the finally block.
                    if (!isCurrent ||
                        !RtiPlayerEffectLifecycle.IsLocalPlayerGenerationCurrent(localGeneration) ||
                        RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(playerAvatar) ||
                        PlayerAvatar.instance == null ||
                        PlayerController.instance == null)
                    {
                        break;
                    }

                    // Each sine lies in [-1, 1], and saturation uses a fixed rate of 8.7. The
                    // pupil pulse is remapped to [0, 1]: a sine of -1 gives 0, 0 gives 0.5, and 1
                    // gives 1.
                    float saturationPulse = Mathf.Sin(Time.time * 8.7f);
                    float zoomPulse = Mathf.Sin(Time.time * RtiDiscombobulateEventOptions.ZoomPulseSpeed);
                    float lensDistortionPulse = Mathf.Sin(Time.time * RtiDiscombobulateEventOptions.LensDistortionPulseSpeed);
                    float pupilPulse = (Mathf.Sin(Time.time * RtiDiscombobulateEventOptions.PupilPulseSpeed) + 1.0f) * 0.5f;
                    float headTilt = Mathf.Sin(Time.time * RtiDiscombobulateEventOptions.HeadTiltSpeed) * RtiDiscombobulateEventOptions.HeadTiltStrength;
                    float pupilSize = RtiDiscombobulateEventOptions.GetPupilSize(pupilPulse);

                    // Reads the singleton again instead of using the captured avatar. The null
                    // check above guarantees it is set for this frame.
                    PlayerAvatar localAvatar = PlayerAvatar.instance;
                    // The override is renewed every frame; apart from pupilSize, its arguments are
                    // fixed.
                    localAvatar.OverridePupilSize(
                        pupilSize,
                        4,
                        0.15f,
                        0.15f,
                        1.0f,
                        0.25f,
                        0.05f);

                    // The captured avatar GameObject is passed as the override source on every
                    // frame.
                    ApplyDiscombobulatePostProcessing(
                        sourceObject,
                        zoomPulse,
                        lensDistortionPulse,
                        saturationPulse);

                    ApplyDiscombobulateHeadTilt(headTilt);

                    yield return null;
                }
            }
            finally
            {
                RtiDiscombobulateInputInverter.SetActive(false, triggerId);
                RtiDiscombobulateCursorArrowsManager.SetActive(false, triggerId);

                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "RTI Discombobulate local player effect ended:\n" +
                        "  Trigger ID: " + triggerId);
                }
            }
        }

        /// <summary>
        /// Uses a fixed 0.15/0.35/0.12 envelope. Because it goes through ApplyVoicePitchOverride, a
        /// live hypnosis lease still replaces both the pitch and the envelope.
        /// </summary>
        private static void ApplyDiscombobulateVoicePitch(
            PlayerAvatar localAvatar,
            PlayerController playerController,
            float voicePitch)
        {
            ApplyVoicePitchOverride(
                localAvatar,
                playerController,
                voicePitch,
                0.15f,
                0.35f,
                0.12f);
        }

        /// <summary>
        /// The order matters. The lease substitution comes first, the clamp second, and the
        /// voice-chat lookup last, so the hypnosis pitch is clamped too. The clamp range is [0.1,
        /// 2.0]: a request of 2.5 becomes 2.0 and a request of 0.05 becomes 0.1.
        /// </summary>
        private static void ApplyVoicePitchOverride(
            PlayerAvatar localAvatar,
            PlayerController playerController,
            float voicePitch,
            float attack,
            float sustain,
            float release)
        {
            if (localAvatar == null) return;

            // An active hypnosis lease takes precedence over the requested pitch.
            RtiHypnosisVoiceLease hypnosisLease = localAvatar.GetComponent<RtiHypnosisVoiceLease>();
            if (hypnosisLease != null && Time.time < hypnosisLease.Expires)
            {
                voicePitch = RtiVoicePitchOptions.Hypnosis;
                attack = 0.05f;
                sustain = 0.15f;
                release = 0.1f;
            }

            voicePitch = Mathf.Clamp(voicePitch, 0.1f, 2.0f);

            // The reflected "voiceChat" member on the avatar is tried first. Next comes the avatar
            // reached through the controller's "playerAvatarScript".
            PlayerVoiceChat voiceChat = GetReflectedMemberObject(localAvatar, "voiceChat") as PlayerVoiceChat;
            if (voiceChat == null && playerController != null)
            {
                object playerAvatarObject = GetReflectedMemberObject(playerController, "playerAvatarScript");
                if (playerAvatarObject != null)
                    voiceChat = GetReflectedMemberObject(playerAvatarObject, "voiceChat") as PlayerVoiceChat;
            }

            // Without a voice chat, the controller's own pitch override is used. That path is not
            // registered, so CancelAllVoicePitchOverrides does not reach it.
            if (voiceChat == null)
            {
                if (playerController != null)
                    playerController.OverrideVoicePitch(voicePitch, attack, sustain, release);
                return;
            }

            voiceChat.OverridePitch(voicePitch, attack, sustain, release, 0f, 0f);
            // Registered only after the native override is applied, so that the cancel helpers can
            // find the chat later.
            RegisterControlledVoiceChat(voiceChat);
        }

        /// <summary>
        /// Keyed by instance ID, so registering the same chat again overwrites its entry instead of
        /// adding a duplicate. If GetInstanceID throws, the chat is not registered.
        /// </summary>
        private static void RegisterControlledVoiceChat(PlayerVoiceChat voiceChat)
        {
            if (voiceChat == null) return;

            int key;
            try { key = voiceChat.GetInstanceID(); }
            catch { return; }

            lock (VoiceOverrideLock)
            {
                RtiControlledVoiceChats[key] = voiceChat;
            }
        }

        /// <summary>
        /// Cancels the native override on this avatar's reflected voice chat, then drops that chat
        /// from the registry. A failed cancel is logged only with extended logging, and the removal
        /// still runs. When GetInstanceID throws, the key falls back to 0, and a key of zero or
        /// less skips the removal.
        /// </summary>
        private static void CancelVoicePitchForAvatar(PlayerAvatar avatar, string reason)
        {
            if (avatar == null) return;
            PlayerVoiceChat voiceChat = GetReflectedMemberObject(avatar, "voiceChat") as PlayerVoiceChat;
            if (voiceChat == null) return;

            try { voiceChat.OverridePitchCancel(); }
            catch (Exception ex)
            {
                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                    Plugin.Log.LogWarning("RTI could not cancel a native voice-pitch override: " + ex.Message);
            }

            int key;
            try { key = voiceChat.GetInstanceID(); }
            catch { key = 0; }
            if (key > 0)
            {
                lock (VoiceOverrideLock)
                {
                    RtiControlledVoiceChats.Remove(key);
                }
            }

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                Plugin.Log.LogInfo(
                    "RTI native voice-pitch override cancelled.\n" +
                    "  Reason: " + reason);
        }

        /// <summary>
        /// The list is copied and cleared under the lock, and the cancels run outside it. Each
        /// cancel's exception is swallowed, so one failing chat does not stop the rest. Destroyed
        /// Unity objects compare equal to null and are skipped.
        /// </summary>
        private static void CancelAllVoicePitchOverrides(string reason)
        {
            List<PlayerVoiceChat> controlled;
            lock (VoiceOverrideLock)
            {
                controlled = new List<PlayerVoiceChat>(RtiControlledVoiceChats.Values);
                RtiControlledVoiceChats.Clear();
            }

            foreach (PlayerVoiceChat voiceChat in controlled)
            {
                if (voiceChat == null) continue;
                try { voiceChat.OverridePitchCancel(); }
                catch { }
            }

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value && controlled.Count > 0)
                Plugin.Log.LogInfo(
                    "RTI native voice-pitch overrides cancelled.\n" +
                    "  Count: " + controlled.Count + "\n" +
                    "  Reason: " + reason);
        }

        /// <summary>
        /// Nothing is applied when camera effects are disabled in the options or the source object
        /// is null. Otherwise the zoom is applied whenever CameraZoom exists, even when
        /// PostProcessing is missing.
        /// </summary>
        private static void ApplyDiscombobulatePostProcessing(
            GameObject sourceObject,
            float zoomPulse,
            float lensDistortionPulse,
            float saturationPulse)
        {
            if (!RtiDiscombobulateEventOptions.CameraEffectsEnabled) return;
            if (sourceObject == null) return;

            // The zoom value is not clamped.
            if (CameraZoom.Instance != null)
            {
                // The zoom swings between ZoomBase minus ZoomPulseStrength and ZoomBase plus
                // ZoomPulseStrength as the pulse moves through [-1, 1].
                CameraZoom.Instance.OverrideZoomSet(
                    RtiDiscombobulateEventOptions.ZoomBase + (zoomPulse * RtiDiscombobulateEventOptions.ZoomPulseStrength),
                    0.05f,
                    0.35f,
                    0.1f,
                    sourceObject,
                    0);
            }

            if (PostProcessing.Instance == null) return;

            // Saturation moves the same way around SaturationBase, using SaturationPulseStrength.
            PostProcessing.Instance.SaturationOverride(
                RtiDiscombobulateEventOptions.SaturationBase + (saturationPulse * RtiDiscombobulateEventOptions.SaturationPulseStrength),
                0.05f,
                0.3f,
                0.1f,
                sourceObject,
                999);

            // These overrides are invoked by name through TryInvokeRuntimeMethod rather than
            // called directly. The lens distortion is pulsed, while chromatic aberration, motion
            // blur and blur stay fixed.
            TryInvokeRuntimeMethod(
                PostProcessing.Instance,
                "ChromaticAberrationOverride",
                RtiDiscombobulateEventOptions.ChromaticAberration,
                0.05f,
                0.3f,
                0.1f,
                sourceObject);

            TryInvokeRuntimeMethod(
                PostProcessing.Instance,
                "LensDistortionOverride",
                RtiDiscombobulateEventOptions.LensDistortionBase + (lensDistortionPulse * RtiDiscombobulateEventOptions.LensDistortionPulseStrength),
                0.05f,
                0.3f,
                0.1f,
                sourceObject);

            TryInvokeRuntimeMethod(
                PostProcessing.Instance,
                "MotionBlurOverride",
                RtiDiscombobulateEventOptions.MotionBlurStrength,
                0.05f,
                0.3f,
                0.1f,
                sourceObject);

            TryInvokeRuntimeMethod(
                PostProcessing.Instance,
                "BlurOverride",
                RtiDiscombobulateEventOptions.BlurStrength,
                0.05f,
                0.3f,
                0.1f,
                sourceObject);
        }

        /// <summary>
        /// Reaches the avatar visuals through a reflected member of PlayerExpressionsUI, and does
        /// nothing when either the UI or the visuals are missing.
        /// </summary>
        private static void ApplyDiscombobulateHeadTilt(float headTilt)
        {
            if (PlayerExpressionsUI.instance == null) return;

            object playerAvatarVisuals = GetReflectedMemberObject(
                PlayerExpressionsUI.instance,
                "playerAvatarVisuals");

            if (playerAvatarVisuals == null) return;

            TryInvokeRuntimeMethod(
                playerAvatarVisuals,
                "HeadTiltOverride",
                headTilt);
        }

        /// <summary>
        /// Uses a default transition of 0.1 seconds.
        /// </summary>
        public static bool ApplyHourglassOverridesForFrame(GameObject sourceObject)
        {
            return ApplyHourglassOverridesForFrame(sourceObject, 0.1f);
        }

        /// <summary>
        /// Returns false without applying anything when the local avatar or controller is missing.
        /// The zoom and saturation steps also need a source object, but their absence does not
        /// change the true result.
        /// </summary>
        public static bool ApplyHourglassOverridesForFrame(GameObject sourceObject, float transitionSeconds)
        {
            PlayerAvatar localAvatar = PlayerAvatar.instance;
            PlayerController playerController = PlayerController.instance;

            if (localAvatar == null || playerController == null)
                return false;

            // The cosmetic transition is clamped to [0, 0.2], and the movement transition is kept
            // within [0.12, 0.2]. For example, 0.1 gives 0.1 and 0.12, 0.5 gives 0.2 for both, and
            // -1 gives 0 and 0.12.
            float pupilTransition = Mathf.Clamp(transitionSeconds, 0.0f, 0.2f);
            float movementTransition = Mathf.Clamp(Mathf.Max(transitionSeconds, 0.12f), 0.1f, 0.2f);

            localAvatar.OverridePupilSize(3.0f, 4, 1.0f, 1.0f, 5.0f, 0.5f, pupilTransition);
            playerController.OverrideSpeed(0.5f, movementTransition, -1.0f);
            playerController.OverrideLookSpeed(0.5f, 2.0f, 1.0f, movementTransition);
            playerController.OverrideAnimationSpeed(0.2f, 1.0f, 2.0f, movementTransition);
            playerController.OverrideTimeScale(0.1f, movementTransition);

            if (CameraZoom.Instance != null && sourceObject != null)
                CameraZoom.Instance.OverrideZoomSet(50.0f, pupilTransition, 0.5f, 1.0f, sourceObject, 0);

            if (PostProcessing.Instance != null && sourceObject != null)
            {
                PostProcessing.Instance.SaturationOverride(
                    50.0f,
                    pupilTransition,
                    0.5f,
                    pupilTransition,
                    sourceObject,
                    999);
            }

            return true;
        }

        /// <summary>
        /// Adds the lease component when it is missing and extends its expiry to 0.15 seconds from
        /// now on each call. Until it expires, any ApplyVoicePitchOverride on this avatar uses the
        /// hypnosis pitch and envelope. The controller is passed only for the local avatar, so
        /// remote avatars have no controller fallback.
        /// </summary>
        internal static void ApplyHypnosisVoicePitchForFrame(PlayerAvatar avatar)
        {
            if (avatar == null || RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(avatar)) return;
            RtiHypnosisVoiceLease lease = avatar.GetComponent<RtiHypnosisVoiceLease>();
            if (lease == null) lease = avatar.gameObject.AddComponent<RtiHypnosisVoiceLease>();
            lease.Expires = Time.time + 0.15f;
            PlayerController controller = avatar == PlayerAvatar.instance ? PlayerController.instance : null;
            ApplyVoicePitchOverride(avatar, controller, RtiVoicePitchOptions.Hypnosis, 0.05f, 0.15f, 0.1f);
        }

        /// <summary>
        /// Requests a pitch of 0.65, which a live hypnosis lease still overrides. Returns true even
        /// when no voice chat or controller could be found; only a null, dead or invalid avatar
        /// returns false.
        /// </summary>
        public static bool ApplyTimezonesVoicePitchForFrame(PlayerAvatar targetAvatar)
        {
            if (targetAvatar == null || RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(targetAvatar))
                return false;

            PlayerController playerController = null;
            PlayerAvatar localAvatar = PlayerAvatar.instance;
            // Instance IDs are compared so that the controller fallback is used only when the
            // target is the local avatar itself.
            if (localAvatar != null &&
                targetAvatar.GetInstanceID() == localAvatar.GetInstanceID())
            {
                playerController = PlayerController.instance;
            }

            ApplyVoicePitchOverride(
                targetAvatar,
                playerController,
                0.65f,
                0.05f,
                0.15f,
                0.15f);

            return true;
        }

        /// <summary>
        /// Uses the same pupil, speed, animation, time-scale and saturation values and transition
        /// clamping as the hourglass overrides, but applies no look-speed or camera-zoom override.
        /// Returns false when the local avatar or controller is missing.
        /// </summary>
        public static bool ApplyTimezonesOverridesForFrame(GameObject sourceObject, float transitionSeconds)
        {
            PlayerAvatar localAvatar = PlayerAvatar.instance;
            PlayerController playerController = PlayerController.instance;

            if (localAvatar == null || playerController == null)
                return false;

            float cosmeticTransition = Mathf.Clamp(transitionSeconds, 0.0f, 0.2f);
            float movementTransition = Mathf.Clamp(Mathf.Max(transitionSeconds, 0.12f), 0.1f, 0.2f);

            localAvatar.OverridePupilSize(3.0f, 4, 1.0f, 1.0f, 5.0f, 0.5f, cosmeticTransition);
            playerController.OverrideSpeed(0.5f, movementTransition, -1.0f);
            playerController.OverrideAnimationSpeed(0.2f, 1.0f, 2.0f, movementTransition);
            playerController.OverrideTimeScale(0.1f, movementTransition);

            if (PostProcessing.Instance != null && sourceObject != null)
            {
                PostProcessing.Instance.SaturationOverride(
                    50.0f,
                    cosmeticTransition,
                    0.5f,
                    cosmeticTransition,
                    sourceObject,
                    999);
            }

            return true;
        }

    }
}
