/*
 * Runs the local player's timed effects as coroutines: the hourglass light, the moshpit headbang
 * with its face and UI overrides, and the speed boost. It also handles moshpit boombox zones and
 * counts the moshpit status, and on the host it schedules temporary upgrade runtime thresholds for
 * remote players. The hourglass and moshpit routines each bump a lock-guarded version counter, so
 * a newer call of the same effect ends the older loop. Each routine captures a local-player
 * generation and waits one frame, then loops until its end time or until the player changes or
 * dies; a finally block destroys the light object. The host path turns effect data into an
 * "id=threshold;..." payload of allowed upgrades and starts one upgrade routine per remote target.
 * Baseline registration keeps the first recorded original level and runtime value for each key, so
 * overlapping effects do not overwrite what must later be restored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RepoTwitchIntegration
{
    public static partial class RtiPlayerEffectManager
    {
        /// <summary>
        /// Coroutine for the hourglass effect. It attaches a single pulsing magenta light above the
        /// avatar and calls the per-frame hourglass overrides until the duration ends or the run is
        /// superseded.
        /// </summary>
        private static IEnumerator ApplyHourglassEffect(
            float duration,
            string user,
            string triggerId,
            string source)
        {
            // Durations under one second are raised to one, so 0.2 becomes 1.0 and a negative
            // value also becomes 1.0.
            duration = Math.Max(1.0f, duration);

            int version;
            // Each call takes a new version number. A later hourglass call increments the counter
            // again, and this loop then sees a mismatch and exits, so only the newest hourglass
            // keeps running.
            lock (HourglassEffectLock)
            {
                hourglassEffectVersion++;
                version = hourglassEffectVersion;
            }

            // The generation is captured before the first yield, so a generation change after the
            // trigger, even during the one-frame wait, stops the loop.
            int localGeneration = RtiPlayerEffectLifecycle.CaptureLocalPlayerGeneration();

            // Waits one frame before the player singletons are read.
            yield return null;

            PlayerAvatar playerAvatar = PlayerAvatar.instance;
            PlayerController playerController = PlayerController.instance;

            // Both the avatar and the controller must exist; otherwise only a warning is logged
            // and no light is created.
            if (playerAvatar == null || playerController == null)
            {
                Plugin.Log.LogWarning(
                    $"Hourglass failed because the local player was not ready.\n" +
                    $"  User: {user}\n" +
                    $"  Trigger ID: {triggerId}\n" +
                    $"  Source: {source}");

                yield break;
            }

            // With orbit false, only the primary light is created, centred 1.35 units above the
            // avatar. The secondary colour is passed along but no second light uses it.
            GameObject sourceObject = CreateLocalPlayerEffectLightSource(
                objectName: "RTI Hourglass Player Light",
                followTarget: playerAvatar.transform,
                offset: new Vector3(0.0f, 1.35f, 0.0f),
                duration: duration,
                primaryColor: Color.magenta,
                secondaryColor: new Color(0.55f, 0.0f, 1.0f),
                baseIntensity: 2.2f,
                pulseIntensity: 0.9f,
                pulseSpeed: 6.0f,
                orbit: false);

            Plugin.Log.LogInfo(
                $"RTI Hourglass local player effect started:\n" +
                $"  User: {user}\n" +
                $"  Trigger ID: {triggerId}\n" +
                $"  Source: {source}\n" +
                $"  Duration: {duration}");

            // The end time is taken after setup. For example, a duration of 10 at Time.time 100
            // keeps the loop running while Time.time is below 110.
            float endTime = Time.time + duration;

            // The finally block runs whether the loop ends by time or through the early yield
            // break below, so the light is removed on every exit from the loop.
            try
            {
                while (Time.time < endTime)
                {
                    bool isCurrent;
                    lock (HourglassEffectLock)
                    {
                        isCurrent = version == hourglassEffectVersion;
                    }

                    // The loop stops when a newer hourglass has started, the generation has
                    // changed, the cached avatar is dead or invalid, or either singleton has gone.
                    if (!isCurrent ||
                        !RtiPlayerEffectLifecycle.IsLocalPlayerGenerationCurrent(localGeneration) ||
                        RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(playerAvatar) ||
                        PlayerAvatar.instance == null ||
                        PlayerController.instance == null)
                    {
                        yield break;
                    }

                    // The overrides are reapplied every frame rather than once, for as long as
                    // this run stays current.
                    ApplyHourglassOverridesForFrame(sourceObject);

                    yield return null;
                }
            }
            finally
            {
                // The object may already be gone, because CreateLocalPlayerEffectLightSource
                // scheduled its own destruction at duration plus one second. Unity's overloaded
                // null check treats a destroyed object as null.
                if (sourceObject != null)
                {
                    UnityEngine.Object.Destroy(sourceObject);
                }

                // The start message is always logged, but the end message only appears with
                // extended logging enabled.
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        $"RTI Hourglass local player effect ended:\n" +
                        $"  Trigger ID: {triggerId}");
                }
            }
        }

        /// <summary>
        /// Coroutine for the moshpit effect. It uses its own lock and version counter, separate
        /// from the hourglass ones, so the two effects never cancel each other. Each frame it
        /// drives a headbang aim motion, grab overrides, and expression and head-tilt overrides on
        /// both the avatar and the expressions UI.
        /// </summary>
        private static IEnumerator ApplyMoshpitEffect(
            float duration,
            string user,
            string triggerId,
            string source,
            string effectData)
        {
            duration = Math.Max(1.0f, duration);

            int version;
            lock (MoshpitEffectLock)
            {
                moshpitEffectVersion++;
                version = moshpitEffectVersion;
            }

            int localGeneration = RtiPlayerEffectLifecycle.CaptureLocalPlayerGeneration();

            yield return null;

            PlayerAvatar playerAvatar = PlayerAvatar.instance;

            // Only the avatar is required here; the camera, grabber and UI are each checked
            // separately inside the loop.
            if (playerAvatar == null)
            {
                Plugin.Log.LogWarning(
                    $"Moshpit failed because the local player was not ready.\n" +
                    $"  User: {user}\n" +
                    $"  Trigger ID: {triggerId}\n" +
                    $"  Source: {source}");

                yield break;
            }

            // Banana mode is resolved from the effect data through the host-authoritative
            // settings, and it selects the colour pair used for both lights.
            bool authoritativeBananaModeEnabled =
                RtiHostAuthoritativeModeSettings.ResolveBananaModeForPlayback(EffectMoshpit, effectData);
            Color moshpitPrimaryColor = GetMoshpitPrimaryColor(
                authoritativeBananaModeEnabled);
            Color moshpitSecondaryColor = GetMoshpitSecondaryColor(
                authoritativeBananaModeEnabled);

            // With orbit true, two lights are created at opposite sides of the source, with the
            // primary at +0.45 x and the secondary at -0.45 x.
            GameObject sourceObject = CreateLocalPlayerEffectLightSource(
                objectName: "RTI Moshpit Player Lights",
                followTarget: playerAvatar.transform,
                offset: new Vector3(0.0f, 1.25f, 0.0f),
                duration: duration,
                primaryColor: moshpitPrimaryColor,
                secondaryColor: moshpitSecondaryColor,
                baseIntensity: 2.5f,
                pulseIntensity: 1.1f,
                pulseSpeed: 12.0f,
                orbit: true);


            // The grabber is looked up once and reused every frame; whether it was found is
            // written to the start log.
            object localPhysGrabber = GetPlayerPhysGrabber(playerAvatar);

            Plugin.Log.LogInfo(
                $"RTI Moshpit local player effect started:\n" +
                $"  User: {user}\n" +
                $"  Trigger ID: {triggerId}\n" +
                $"  Source: {source}\n" +
                $"  Duration: {duration}\n" +
                $"  PhysGrabber found: {localPhysGrabber != null}");

            float endTime = Time.time + duration;

            try
            {
                while (Time.time < endTime)
                {
                    bool isCurrent;
                    lock (MoshpitEffectLock)
                    {
                        isCurrent = version == moshpitEffectVersion;
                    }

                    // The exit conditions match the hourglass loop, except that the
                    // PlayerController singleton is not required.
                    if (!isCurrent ||
                        !RtiPlayerEffectLifecycle.IsLocalPlayerGenerationCurrent(localGeneration) ||
                        RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(playerAvatar) ||
                        PlayerAvatar.instance == null)
                    {
                        yield break;
                    }

                    // Both the aim and the tilt follow sin(Time.time * 15), with a period of about
                    // 0.42 s. At a peak where the sine is 1, aimY is 0.5 and headTilt is 25, and
                    // the tilt is halved to 12.5 when applied below.
                    float headbangAngularSpeed = 15.0f;
                    float aimY = Mathf.Sin(Time.time * headbangAngularSpeed) * 0.5f;
                    float headTilt = Mathf.Sin(Time.time * headbangAngularSpeed) * 25.0f;

                    if (CameraAim.Instance != null)
                    {
                        // The aim offset is additive and reapplied each frame, so the camera bobs
                        // in step with the sine wave.
                        CameraAim.Instance.AdditiveAimY(aimY);
                    }

                    // The grab distance and rotation overrides are invoked by name through
                    // reflection every frame, and only when a grabber was found at the start.
                    if (localPhysGrabber != null)
                    {
                        TryInvokeRuntimeMethod(localPhysGrabber, "OverrideGrabDistance", 1.0f);
                        TryInvokeRuntimeMethod(localPhysGrabber, "OverrideDisableRotationControls");
                    }

                    // The expression object is fetched every frame from the current
                    // PlayerAvatar.instance, not from the cached avatar.
                    object playerExpression = GetReflectedMemberObject(
                        PlayerAvatar.instance,
                        "playerExpression");

                    if (playerExpression != null)
                    {
                        TryInvokeRuntimeMethod(
                            playerExpression,
                            "OverrideExpressionSet",
                            4,
                            100.0f);
                    }

                    // The same expression override is applied to the expressions UI's own copy, so
                    // the UI preview matches the avatar.
                    if (PlayerExpressionsUI.instance != null)
                    {
                        object uiExpression = GetReflectedMemberObject(
                            PlayerExpressionsUI.instance,
                            "playerExpression"
                        );

                        if (uiExpression != null)
                        {
                            TryInvokeRuntimeMethod(
                                uiExpression,
                                "OverrideExpressionSet",
                                4,
                                100.0f
                            );
                        }

                        object uiAvatarVisuals = GetReflectedMemberObject(
                            PlayerExpressionsUI.instance,
                            "playerAvatarVisuals"
                        );

                        if (uiAvatarVisuals != null)
                        {
                            // Only the UI avatar visuals receive the head tilt, at half the
                            // computed angle.
                            TryInvokeRuntimeMethod(
                                uiAvatarVisuals,
                                "HeadTiltOverride",
                                headTilt * 0.5f
                            );
                        }
                    }

                    yield return null;
                }
            }
            finally
            {
                if (sourceObject != null)
                {
                    UnityEngine.Object.Destroy(sourceObject);
                }

                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        $"RTI Moshpit local player effect ended:\n" +
                        $"  Trigger ID: {triggerId}");
                }
            }
        }

        /// <summary>
        /// In banana mode, the fixed Color.cyan is replaced with a custom opaque RGB value.
        /// </summary>
        private static Color GetMoshpitPrimaryColor(bool bananaModeEnabled)
        {
            return bananaModeEnabled
                ? new Color(0.48f, 0.86f, 1.0f, 1.0f)
                : Color.cyan;
        }

        /// <summary>
        /// In banana mode, Color.magenta is replaced with a custom opaque RGB value.
        /// </summary>
        private static Color GetMoshpitSecondaryColor(bool bananaModeEnabled)
        {
            return bananaModeEnabled
                ? new Color(1.0f, 0.92f, 0.18f, 1.0f)
                : Color.magenta;
        }

        /// <summary>
        /// Even indexes give the primary colour and odd indexes the secondary, and alpha is clamped
        /// to 0–1. For example, index 3 with alpha 1.5 gives the secondary colour with alpha 1.
        /// </summary>
        private static Color GetMoshpitThemeColor(
            bool bananaModeEnabled,
            int index,
            float alpha = 1f)
        {
            Color color = index % 2 == 0
                ? GetMoshpitPrimaryColor(bananaModeEnabled)
                : GetMoshpitSecondaryColor(bananaModeEnabled);

            color.a = Mathf.Clamp01(alpha);

            return color;
        }

        /// <summary>
        /// Adds or reuses the zone controller on the boombox, so repeated calls reinitialise one
        /// component instead of stacking several. The radius is at least 0.5 and the duration at
        /// least 1; a null object does nothing.
        /// </summary>
        public static void AttachMoshpitBoomboxZone(
            GameObject boomboxObject,
            float radius,
            float duration,
            string user,
            string triggerId,
            string source)
        {
            if (boomboxObject == null)
            {
                return;
            }

            RtiMoshpitBoomboxZoneController controller =
                boomboxObject.GetComponent<RtiMoshpitBoomboxZoneController>();

            if (controller == null)
            {
                controller = boomboxObject.AddComponent<RtiMoshpitBoomboxZoneController>();
            }

            controller.Initialize(
                Mathf.Max(0.5f, radius),
                Mathf.Max(1.0f, duration),
                user,
                triggerId,
                source);
        }

        /// <summary>
        /// Entering raises the count, treating a negative count as zero first. Every entry shows
        /// the status again with the remaining time, at least 0.5 seconds.
        /// </summary>
        private static void RegisterLocalMoshpitStatusZoneEntered(float remainingDuration, string triggerId)
        {
            activeLocalMoshpitStatusZoneCount = Math.Max(0, activeLocalMoshpitStatusZoneCount) + 1;

            RtiStatusEffectsManager.ShowEffect(
                EffectStatusMoshpit,
                "Moshpit",
                Mathf.Max(0.5f, remainingDuration),
                triggerId,
                "flashStart=0");
        }

        /// <summary>
        /// Leaving lowers the count without going below zero. The status is hidden only when the
        /// count reaches zero; for example, with two overlapping zones, leaving one leaves the
        /// count at 1 and the status stays shown.
        /// </summary>
        private static void RegisterLocalMoshpitStatusZoneLeft(string triggerId)
        {
            activeLocalMoshpitStatusZoneCount = Math.Max(0, activeLocalMoshpitStatusZoneCount - 1);

            if (activeLocalMoshpitStatusZoneCount > 0)
            {
                return;
            }

            RtiStatusEffectsManager.HideEffect(EffectStatusMoshpit, triggerId);
        }

        /// <summary>
        /// Searches the root and all its children, inactive ones included, and returns the first
        /// component whose short or full type name matches without regard to case. Returns null for
        /// a null root, a blank name or no match.
        /// </summary>
        private static Component FindComponentByTypeNameInChildren(GameObject root, string typeName)
        {
            if (root == null || string.IsNullOrWhiteSpace(typeName))
            {
                return null;
            }

            Component[] components = root.GetComponentsInChildren<Component>(true);

            foreach (Component component in components)
            {
                if (component == null)
                {
                    continue;
                }

                Type componentType = component.GetType();

                if (string.Equals(componentType.Name, typeName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(componentType.FullName, typeName, StringComparison.OrdinalIgnoreCase))
                {
                    return component;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a hidden light rig that follows the target and is handed to a controller for
        /// pulsing, with a timed destruction as a backstop. Returns null when there is no target to
        /// follow.
        /// </summary>
        private static GameObject CreateLocalPlayerEffectLightSource(
            string objectName,
            Transform followTarget,
            Vector3 offset,
            float duration,
            Color primaryColor,
            Color secondaryColor,
            float baseIntensity,
            float pulseIntensity,
            float pulseSpeed,
            bool orbit)
        {
            if (followTarget == null)
            {
                return null;
            }

            GameObject sourceObject = new GameObject(objectName);
            sourceObject.hideFlags =
                HideFlags.HideAndDontSave;

            // The position is set right away so the lights start at the right place before the
            // controller's first update.
            sourceObject.transform.position =
                followTarget.position + offset;

            GameObject primaryLightObject =
                new GameObject("Primary Light");

            primaryLightObject.transform.SetParent(
                sourceObject.transform,
                false);

            // Orbit mode moves the primary light to +0.45 so it mirrors the secondary light at
            // -0.45. Otherwise the single light sits at the centre.
            primaryLightObject.transform.localPosition =
                orbit
                    ? new Vector3(0.45f, 0f, 0f)
                    : Vector3.zero;

            Light primaryLight =
                primaryLightObject.AddComponent<Light>();

            primaryLight.type = LightType.Point;
            primaryLight.color = primaryColor;
            primaryLight.range = 5f;
            primaryLight.intensity = baseIntensity;

            if (orbit)
            {
                GameObject secondaryLightObject =
                    new GameObject("Secondary Light");

                secondaryLightObject.transform.SetParent(
                    sourceObject.transform,
                    false);

                secondaryLightObject.transform.localPosition =
                    new Vector3(-0.45f, 0f, 0f);

                Light secondaryLight =
                    secondaryLightObject.AddComponent<Light>();

                secondaryLight.type = LightType.Point;
                secondaryLight.color = secondaryColor;
                secondaryLight.range = 5f;
                secondaryLight.intensity = baseIntensity;
            }

            RtiAttachedPlayerEffectLightController controller =
                sourceObject.AddComponent<
                    RtiAttachedPlayerEffectLightController
                >();

            // The controller runs for duration plus 0.25 seconds, while the object itself is
            // destroyed at duration plus 1. For example, with duration 10 the controller runs for
            // 10.25 s and the object is destroyed after 11 s, even if no caller destroys it.
            controller.Initialize(
                followTarget,
                offset,
                duration + 0.25f,
                baseIntensity,
                pulseIntensity,
                pulseSpeed,
                orbit);

            UnityEngine.Object.Destroy(
                sourceObject,
                duration + 1.0f);

            return sourceObject;
        }

        /// <summary>
        /// Switches an existing light rig to colour cycling. Does nothing when the object or its
        /// controller is missing.
        /// </summary>
        private static void EnablePlayerEffectLightColorCycle(
            GameObject sourceObject,
            Color firstColor,
            Color secondColor,
            float speed)
        {
            if (sourceObject == null)
            {
                return;
            }

            RtiAttachedPlayerEffectLightController controller =
                sourceObject.GetComponent<
                    RtiAttachedPlayerEffectLightController
                >();

            if (controller == null)
            {
                return;
            }

            controller.EnableColorCycle(
                firstColor,
                secondColor,
                speed);
        }

        /// <summary>
        /// Speed boost coroutine. Unlike hourglass and moshpit, it has no version counter, so
        /// overlapping calls each save and later restore the speeds they read at their own start.
        /// </summary>
        private static IEnumerator ApplyPlayerSpeedEffect(
            float duration,
            float speedUpgradeLevel)
        {
            int localGeneration = RtiPlayerEffectLifecycle.CaptureLocalPlayerGeneration();

            yield return null;

            PlayerController playerController = PlayerController.instance;
            PlayerAvatar playerAvatar = PlayerAvatar.instance;

            if (playerController == null || playerAvatar == null)
            {
                Plugin.Log.LogWarning("Player Speed failed because the local player was not ready.");
                yield break;
            }

            // The boosted speed is the level, at least 1, plus 5. For example, level 0 gives 6 and
            // level 3 gives 8; crouch, walk and sprint all receive the same value.
            float speedValue = Math.Max(1.0f, speedUpgradeLevel) + 5f;

            // The originals are read before being overwritten so the same cached controller can be
            // restored at the end.
            float originalCrouchSpeed = playerController.CrouchSpeed;
            float originalMoveSpeed = playerController.MoveSpeed;
            float originalSprintSpeed = playerController.SprintSpeed;

            playerController.CrouchSpeed = speedValue;
            playerController.MoveSpeed = speedValue;
            playerController.SprintSpeed = speedValue;

            // The wall-tumble controller is reused if already present, otherwise added, and is
            // initialised with a duration of at least 1.
            RtiAccelerateWallTumbleController wallTumbleController =
                playerAvatar.GetComponent<RtiAccelerateWallTumbleController>();

            if (wallTumbleController == null)
            {
                wallTumbleController = playerAvatar.gameObject.AddComponent<RtiAccelerateWallTumbleController>();
            }

            wallTumbleController.Initialize(Math.Max(1.0f, duration), speedValue);

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    $"Player Speed applied. Speed value: {speedValue}, upgrade level: {speedUpgradeLevel}, duration: {duration}, wall tumble controller: {wallTumbleController != null}");
            }

            // The loop uses a minimum of 0.1 s, while the tumble controller was given at least 1
            // s. For example, with duration 0.5 the loop ends after 0.5 s and ExpireNow then ends
            // the tumble controller early.
            float endTime = Time.time + Math.Max(0.1f, duration);

            // Speeds are set only once before the loop, which just waits; it ends early if the
            // generation changes or the avatar dies.
            while (Time.time < endTime &&
                   RtiPlayerEffectLifecycle.IsLocalPlayerGenerationCurrent(localGeneration) &&
                   !RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(playerAvatar))
            {
                yield return null;
            }

            if (wallTumbleController != null)
            {
                // Expires the tumble controller at once, whatever time its own timer still has
                // left.
                wallTumbleController.ExpireNow();
            }

            if (PlayerController.instance != null)
            {
                // This acts on the current controller instance, which may differ from the cached
                // one restored below.
                PlayerController.instance.OverrideSpeed(1.0f, 0.1f, -1.0f);
            }

            // The speeds saved before the boost are written back to the cached controller.
            if (playerController != null)
            {
                playerController.CrouchSpeed = originalCrouchSpeed;
                playerController.MoveSpeed = originalMoveSpeed;
                playerController.SprintSpeed = originalSprintSpeed;
            }

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo("Player Speed reset.");
            }
        }

        /// <summary>
        /// Host-only path that schedules an upgrade runtime session on each remote target. It
        /// returns false, with a reason in the report, when not host, when there are no targets, or
        /// when no threshold qualifies; otherwise it returns true only if at least one target was
        /// scheduled.
        /// </summary>
        public static bool ApplyAuthoritativeTemporaryUpgradeRuntimeToRemoteTargets(
            string effectKey,
            string effectName,
            float duration,
            string effectData,
            List<RtiTargetPlayerInfo> targets,
            string user,
            string triggerId,
            string source,
            out string report)
        {
            report = "";
            duration = Math.Max(1.0f, duration);

            // IsHostOrSingleplayer returns true if its check throws, so this gate passes in that
            // case.
            if (!IsHostOrSingleplayer())
            {
                report = "Skipped because this instance is not the host/master client.";
                return false;
            }

            if (targets == null || targets.Count == 0)
            {
                report = "No targets were supplied.";
                return false;
            }

            // The payload is built once and shared by every target.
            string hostEffectData = BuildHostAuthoritativeTemporaryUpgradePayload(
                effectKey,
                effectData,
                out string payloadReport);

            if (string.IsNullOrWhiteSpace(hostEffectData))
            {
                report = "No host-authoritative temporary upgrade runtime thresholds were required. " + payloadReport;
                return false;
            }

            int applied = 0;
            int skipped = 0;
            StringBuilder targetLog = new StringBuilder();

            foreach (RtiTargetPlayerInfo target in targets)
            {
                // Null targets, targets without an avatar, and targets that are not remote for
                // this runtime are all counted as skipped.
                if (target == null || target.Avatar == null)
                {
                    skipped++;
                    continue;
                }

                if (!IsRemoteTargetForHostAuthoritativeRuntime(target))
                {
                    skipped++;
                    continue;
                }

                // The session key combines the effect's session key,
                // ":host-authoritative-runtime:" and the player key. This differs from the
                // ":local:" key used by the local path, so the two sessions for one player do not
                // share a key.
                string playerKey = GetTemporaryUpgradePlayerKey(target.Avatar);
                string sessionKey = GetTemporaryUpgradeSessionKey(effectKey) +
                                    ":host-authoritative-runtime:" +
                                    playerKey;

                // The routine is started, not awaited, so "applied" counts scheduled sessions, not
                // finished ones.
                MainThreadDispatcher.StartRoutine(
                    StartTemporaryUpgradeEffect(
                        target.Avatar,
                        sessionKey,
                        effectKey,
                        effectName + " Host Runtime",
                        duration,
                        hostEffectData,
                        user,
                        triggerId,
                        string.IsNullOrWhiteSpace(source)
                            ? "host-authoritative runtime"
                            : source + " host-authoritative runtime"));

                applied++;

                if (targetLog.Length > 0)
                {
                    targetLog.Append(", ");
                }

                // Each log entry has the form "name/actor=N", with "unknown" when the name is
                // blank.
                targetLog.Append(string.IsNullOrWhiteSpace(target.PlayerName) ? "unknown" : target.PlayerName);
                targetLog.Append("/actor=");
                targetLog.Append(target.ActorNumber);
            }

            report =
                $"Scheduled host-authoritative temporary upgrade runtime for {applied} remote target(s). " +
                $"Skipped {skipped} target(s). Host effect data: {hostEffectData}. " +
                $"Targets: {(targetLog.Length == 0 ? "none" : targetLog.ToString())}. " +
                $"Payload report: {payloadReport}";

            return applied > 0;
        }

        /// <summary>
        /// Passes every argument through unchanged; which upgrades survive depends only on
        /// effectKey in ShouldApplyHostAuthoritativeRuntimeUpgrade.
        /// </summary>
        public static bool ApplyAuthoritativeTumbleWingsToRemoteTargets(
            string effectKey,
            string effectName,
            float duration,
            string effectData,
            List<RtiTargetPlayerInfo> targets,
            string user,
            string triggerId,
            string source,
            out string report)
        {
            return ApplyAuthoritativeTemporaryUpgradeRuntimeToRemoteTargets(
                effectKey,
                effectName,
                duration,
                effectData,
                targets,
                user,
                triggerId,
                source,
                out report);
        }

        /// <summary>
        /// Returns "id=threshold" pairs joined by ";", or an empty string when nothing qualifies.
        /// For example, under the protein key, settings that normalise to Strength=2, Range=1 and a
        /// third id give "Strength=2;Range=1", and the third id is reported as client/local-only.
        /// </summary>
        private static string BuildHostAuthoritativeTemporaryUpgradePayload(
            string effectKey,
            string effectData,
            out string report)
        {
            report = "";

            List<TemporaryUpgradeSetting> settings = ParseTemporaryUpgradeSettings(effectData);

            if (settings.Count == 0)
            {
                report = "No temporary upgrade settings were present in effect data: " + effectData;
                return "";
            }

            List<string> payloadParts = new List<string>();
            List<string> selectedUpgrades = new List<string>();
            List<string> skippedUpgrades = new List<string>();

            foreach (TemporaryUpgradeSetting setting in settings)
            {
                // Thresholds of zero or below are dropped without being mentioned in the report.
                if (setting == null || setting.Threshold <= 0)
                {
                    continue;
                }

                string resolvedUpgradeId = NormalizeTemporaryUpgradeId(setting.UpgradeId);

                if (string.IsNullOrWhiteSpace(resolvedUpgradeId))
                {
                    // Unrecognised ids are reported by their raw value, since no normalised id
                    // exists.
                    skippedUpgrades.Add(setting.UpgradeId + " was not recognised");
                    continue;
                }

                if (!ShouldApplyHostAuthoritativeRuntimeUpgrade(effectKey, resolvedUpgradeId))
                {
                    skippedUpgrades.Add(resolvedUpgradeId);
                    continue;
                }

                payloadParts.Add(resolvedUpgradeId + "=" + Math.Max(0, setting.Threshold));
                selectedUpgrades.Add(resolvedUpgradeId + "=" + Math.Max(0, setting.Threshold));
            }

            report =
                $"Selected host-authoritative upgrades: {(selectedUpgrades.Count == 0 ? "none" : string.Join(", ", selectedUpgrades.ToArray()))}. " +
                $"Client/local-only upgrades: {(skippedUpgrades.Count == 0 ? "none" : string.Join(", ", skippedUpgrades.ToArray()))}.";

            return string.Join(";", payloadParts.ToArray());
        }

        /// <summary>
        /// Allows only Strength or Range for protein and only TumbleWings for cloudstrider. Any
        /// other key returns false for every upgrade, celerity included.
        /// </summary>
        private static bool ShouldApplyHostAuthoritativeRuntimeUpgrade(
            string effectKey,
            string normalizedUpgradeId)
        {
            string sessionKey = GetTemporaryUpgradeSessionKey(effectKey);

            if (string.Equals(sessionKey, EffectProtein, StringComparison.OrdinalIgnoreCase))
            {
                return
                    string.Equals(normalizedUpgradeId, "Strength", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(normalizedUpgradeId, "Range", StringComparison.OrdinalIgnoreCase);
            }

            if (string.Equals(sessionKey, EffectCloudstrider, StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals(normalizedUpgradeId, "TumbleWings", StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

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
        /// Shows the overlay for the protein, cloudstrider or celerity key. Any other key, a blank
        /// key or a non-positive duration shows nothing.
        /// </summary>
        private static void ShowTemporaryUpgradeStatusOverlay(
            string effectKey,
            float duration,
            string triggerId)
        {
            if (string.IsNullOrWhiteSpace(effectKey) || duration <= 0.0f)
            {
                return;
            }

            string sessionKey = GetTemporaryUpgradeSessionKey(effectKey);

            if (string.Equals(sessionKey, EffectProtein, StringComparison.OrdinalIgnoreCase))
            {
                RtiStatusEffectOverlayManager.ShowProteinOverlay(duration, triggerId);
            }
            else if (string.Equals(sessionKey, EffectCloudstrider, StringComparison.OrdinalIgnoreCase))
            {
                RtiStatusEffectOverlayManager.ShowCloudstriderOverlay(duration, triggerId);
            }
            else if (string.Equals(sessionKey, EffectCelerity, StringComparison.OrdinalIgnoreCase))
            {
                RtiStatusEffectOverlayManager.ShowCelerityOverlay(duration, triggerId);
            }
        }

        /// <summary>
        /// Hides the overlay by session key for the same three effects that can show one.
        /// </summary>
        private static void ShowTemporaryUpgradeStatusOverlayEnd(string effectKey)
        {
            if (string.IsNullOrWhiteSpace(effectKey))
            {
                return;
            }

            string sessionKey = GetTemporaryUpgradeSessionKey(effectKey);

            if (string.Equals(sessionKey, EffectProtein, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(sessionKey, EffectCloudstrider, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(sessionKey, EffectCelerity, StringComparison.OrdinalIgnoreCase))
            {
                RtiStatusEffectOverlayManager.HideConfiguredOverlay(sessionKey);
            }
        }

        /// <summary>
        /// Local coroutine for an upgrade. It shows the overlay, builds a ":local:" session key for
        /// this avatar, and then waits for StartTemporaryUpgradeEffect as a nested coroutine.
        /// </summary>
        private static IEnumerator ApplyTemporaryUpgradeThresholdEffect(
            string effectKey,
            string effectName,
            float duration,
            string effectData,
            string user,
            string triggerId,
            string source)
        {
            duration = Math.Max(1.0f, duration);

            yield return null;

            PlayerAvatar playerAvatar = PlayerAvatar.instance;

            if (playerAvatar == null)
            {
                Plugin.Log.LogWarning(
                    $"Temporary upgrade boon failed because PlayerAvatar.instance is null.\n" +
                    $"  Effect: {effectName}\n" +
                    $"  User: {user}\n" +
                    $"  Trigger ID: {triggerId}\n" +
                    $"  Source: {source}");

                yield break;
            }

            ShowTemporaryUpgradeStatusOverlay(
                effectKey,
                duration,
                triggerId);

            string sessionKey = GetTemporaryUpgradeSessionKey(effectKey) +
                                ":local:" +
                                GetTemporaryUpgradePlayerKey(playerAvatar);

            yield return StartTemporaryUpgradeEffect(
                playerAvatar,
                sessionKey,
                effectKey,
                effectName,
                duration,
                effectData,
                user,
                triggerId,
                source);
        }

        /// <summary>
        /// Records one baseline per upgrade key; the first registration keeps its OriginalLevel,
        /// and later ones only add runtime values not yet recorded. Changes with a blank id or
        /// blank key are skipped.
        /// </summary>
        private static void RegisterTemporaryUpgradeBaselines(
            List<TemporaryUpgradeChange> newChanges)
        {
            if (newChanges == null)
            {
                return;
            }

            foreach (TemporaryUpgradeChange change in newChanges)
            {
                if (change == null || string.IsNullOrWhiteSpace(change.ResolvedUpgradeId))
                {
                    continue;
                }

                string upgradeKey = GetTemporaryUpgradeBaselineKey(change);

                if (string.IsNullOrWhiteSpace(upgradeKey))
                {
                    continue;
                }

                TemporaryUpgradeBaselineState state;

                if (!TemporaryUpgradeBaselines.TryGetValue(upgradeKey, out state))
                {
                    state = new TemporaryUpgradeBaselineState
                    {
                        UpgradeKey = upgradeKey,
                        ResolvedUpgradeId = change.ResolvedUpgradeId,
                        DisplayName = change.DisplayName,
                        OriginalLevel = change.OriginalLevel
                    };

                    TemporaryUpgradeBaselines[upgradeKey] = state;
                }

                MergeRuntimeBaselines(
                    state.RuntimeBaselines,
                    change.RuntimeChanges);
            }
        }

        /// <summary>
        /// Adds copies of runtime changes whose Target (compared with ==) and member name
        /// (case-insensitive) are not yet recorded. For example, if X was first recorded going from
        /// 5 to 7, a later change from 7 to 9 is ignored and the baseline stays at 5.
        /// </summary>
        private static void MergeRuntimeBaselines(
            List<TemporaryRuntimeValueChange> existingBaselines,
            List<TemporaryRuntimeValueChange> newChanges)
        {
            if (existingBaselines == null || newChanges == null)
            {
                return;
            }

            foreach (TemporaryRuntimeValueChange change in newChanges)
            {
                if (change == null || change.Target == null || string.IsNullOrWhiteSpace(change.MemberName))
                {
                    continue;
                }

                bool exists = false;

                foreach (TemporaryRuntimeValueChange existing in existingBaselines)
                {
                    if (existing == null)
                    {
                        continue;
                    }

                    if (existing.Target == change.Target &&
                        string.Equals(existing.MemberName, change.MemberName, StringComparison.OrdinalIgnoreCase))
                    {
                        exists = true;
                        break;
                    }
                }

                if (exists)
                {
                    continue;
                }

                existingBaselines.Add(new TemporaryRuntimeValueChange
                {
                    Target = change.Target,
                    TargetLabel = change.TargetLabel,
                    MemberName = change.MemberName,
                    OriginalValue = change.OriginalValue,
                    AppliedValue = change.AppliedValue
                });
            }
        }
    }
}
