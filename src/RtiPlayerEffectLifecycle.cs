/*
 * Tracks level and local-player generation counters and runs effect cleanup when they advance.
 * Callers capture a counter when work starts and later check that it is still current.
 * NotifyPlayableLevelEnded advances both counters and cleans up every player. A detected local
 * death advances only the local counter and cleans up local effects. TickOnMainThread runs on the
 * main thread and fires the local cleanup once for each alive-to-dead transition of the same
 * avatar. RunCleanup runs its steps one by one, isolates failures, and ignores re-entrant calls.
 */
using System;
using BepInEx;
using UnityEngine;

namespace RepoTwitchIntegration
{
    internal static class RtiPlayerEffectLifecycle
    {
        private static readonly object StateLock = new object();
        /// <summary>
        /// Both counters start at 1 and only increase, so any value captured earlier becomes stale
        /// after a bump.
        /// </summary>
        private static int levelGeneration = 1;
        private static int localPlayerGeneration = 1;
        /// <summary>
        /// Tracks death: the avatar instance last seen, whether it was seen alive, and whether its
        /// death has already been handled.
        /// </summary>
        private static int observedLocalAvatarInstanceId;
        private static bool observedLocalAvatarAlive;
        private static bool localDeathHandled;
        /// <summary>
        /// Set while RunCleanup runs, so nested or concurrent cleanup requests are dropped.
        /// </summary>
        private static bool cleanupInProgress;

        public static int CaptureLevelGeneration()
        {
            lock (StateLock)
            {
                return levelGeneration;
            }
        }

        public static int CaptureLocalPlayerGeneration()
        {
            lock (StateLock)
            {
                return localPlayerGeneration;
            }
        }

        public static bool IsLevelGenerationCurrent(int generation)
        {
            lock (StateLock)
            {
                return generation == levelGeneration;
            }
        }

        public static bool IsLocalPlayerGenerationCurrent(int generation)
        {
            lock (StateLock)
            {
                return generation == localPlayerGeneration;
            }
        }

        /// <summary>
        /// A missing avatar resets tracking. A new instance ID becomes the baseline with no
        /// cleanup, even if that avatar is already dead. A live avatar re-arms the check. A dead
        /// avatar that was seen alive and not yet handled triggers cleanup. Example: alive, dead,
        /// dead, alive, dead cleans up twice.
        /// </summary>
        public static void TickOnMainThread()
        {
            PlayerAvatar avatar = PlayerAvatar.instance;
            if (avatar == null)
            {
                lock (StateLock)
                {
                    observedLocalAvatarInstanceId = 0;
                    observedLocalAvatarAlive = false;
                    localDeathHandled = false;
                }
                return;
            }

            int instanceId;
            try
            {
                instanceId = avatar.GetInstanceID();
            }
            catch
            {
                instanceId = 0;
            }

            // Evaluated outside the lock, so avatar-state code is not run while StateLock is held.
            bool deadOrInvalid = RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(avatar);
            bool cleanupNow = false;

            lock (StateLock)
            {
                if (instanceId != observedLocalAvatarInstanceId)
                {
                    observedLocalAvatarInstanceId = instanceId;
                    observedLocalAvatarAlive = !deadOrInvalid;
                    localDeathHandled = false;
                    return;
                }

                if (!deadOrInvalid)
                {
                    observedLocalAvatarAlive = true;
                    localDeathHandled = false;
                    return;
                }

                if (observedLocalAvatarAlive && !localDeathHandled)
                {
                    localDeathHandled = true;
                    cleanupNow = true;
                }
            }

            // Cleanup runs after the lock is released, so the other managers are not called while
            // StateLock is held.
            if (cleanupNow)
            {
                EndLocalPlayerEffects("local player died or became disabled");
            }
        }

        /// <summary>
        /// Marks the avatar as not alive and its death as handled. A death seen on the same avatar
        /// therefore does not start a second, local-only cleanup until it is seen alive again or
        /// replaced.
        /// </summary>
        public static void NotifyPlayableLevelEnded(string reason)
        {
            lock (StateLock)
            {
                levelGeneration++;
                localPlayerGeneration++;
                observedLocalAvatarAlive = false;
                localDeathHandled = true;
            }

            // Pending level triggers are discarded before the effect systems are cancelled.
            Plugin.DiscardPendingLevelTriggers();
            EndAllPlayerEffects(
                string.IsNullOrWhiteSpace(reason)
                    ? "playable level ended"
                    : reason);
        }

        /// <summary>
        /// Only the local counter advances, so work tied to the level counter stays valid.
        /// </summary>
        private static void EndLocalPlayerEffects(string reason)
        {
            lock (StateLock)
            {
                localPlayerGeneration++;
            }
            RunCleanup(false, reason);
        }

        private static void EndAllPlayerEffects(string reason)
        {
            RunCleanup(true, reason);
        }

        /// <summary>
        /// If a cleanup is already running, the call returns at once and does nothing. Any counter
        /// bump made by the caller still stands. The all-players branch cancels every session type,
        /// raid gnomes and protection leases. The local branch cancels local effects, all Tether
        /// sessions, and the local avatar's Fairy and Invisibility sessions. Both branches then
        /// clear status icons, overlays and components.
        /// </summary>
        private static void RunCleanup(bool allPlayers, string reason)
        {
            lock (StateLock)
            {
                if (cleanupInProgress)
                {
                    return;
                }
                cleanupInProgress = true;
            }

            try
            {
                if (allPlayers)
                {
                    RunCleanupStep(
                        delegate { RtiPlayerEffectManager.CancelAllPlayerEffects(reason); },
                        "player-effect sessions",
                        reason);
                    RunCleanupStep(
                        delegate { RtiTetherManager.CancelAllSessions(reason); },
                        "Tether sessions",
                        reason);
                    RunCleanupStep(
                        delegate { RtiFairyManager.CancelAllSessions(reason); },
                        "Fairy sessions",
                        reason);
                    RunCleanupStep(
                        delegate { RtiInvisibilityManager.CancelAllSessions(reason); },
                        "Invisibility sessions",
                        reason);
                    RunCleanupStep(
                        delegate { RepoEventExecutor.CancelRaidGnomes(); },
                        "raid reinforcements",
                        reason);
                    RunCleanupStep(
                        delegate { RtiValuableProtectionLeaseRegistry.ReleaseAll(reason); },
                        "valuable protection leases",
                        reason);
                }
                else
                {
                    RunCleanupStep(
                        delegate { RtiPlayerEffectManager.CancelLocalPlayerEffects(reason); },
                        "local player-effect sessions",
                        reason);
                    RunCleanupStep(
                        delegate { RtiTetherManager.CancelAllSessions(reason); },
                        "Tether sessions",
                        reason);
                    RunCleanupStep(
                        delegate { RtiFairyManager.CancelSessionsForAvatar(PlayerAvatar.instance, reason); },
                        "local Fairy sessions",
                        reason);
                    RunCleanupStep(
                        delegate { RtiInvisibilityManager.CancelSessionsForAvatar(PlayerAvatar.instance, reason); },
                        "local Invisibility sessions",
                        reason);
                }

                RunCleanupStep(
                    delegate { RtiStatusEffectsManager.ClearAllEffects(reason); },
                    "status-effect icons",
                    reason);
                RunCleanupStep(
                    delegate { RtiStatusEffectOverlayManager.ClearAllOverlays(reason); },
                    "status-effect overlays",
                    reason);
                RunCleanupStep(
                    delegate { DestroyPlayerEffectComponents(allPlayers); },
                    "player-effect components",
                    reason);

                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "RTI player-effect lifecycle cleanup completed.\n"
                        + "  Scope: " + (allPlayers ? "all players" : "local player") + "\n"
                        + "  Reason: " + reason);
                }
            }
            finally
            {
                // Cleared in finally, so a failure cannot leave later cleanups blocked.
                lock (StateLock)
                {
                    cleanupInProgress = false;
                }
            }
        }

        /// <summary>
        /// Each step runs in its own try. A failure is logged as a warning and the following steps
        /// still run.
        /// </summary>
        private static void RunCleanupStep(
            Action cleanupAction,
            string cleanupName,
            string reason)
        {
            if (cleanupAction == null)
            {
                return;
            }

            try
            {
                cleanupAction();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(
                    "RTI player-effect lifecycle could not clean up "
                    + (string.IsNullOrWhiteSpace(cleanupName)
                        ? "an effect system"
                        : cleanupName)
                    + ".\n"
                    + "  Reason: " + reason + "\n"
                    + "  Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Destroys every listed controller type. In local scope, only those attached to the local
        /// avatar are destroyed.
        /// </summary>
        private static void DestroyPlayerEffectComponents(bool allPlayers)
        {
            DestroyComponents<RtiNativeFairyLifetimeController>(allPlayers);
            DestroyComponents<RtiAttachedPlayerEffectLightController>(allPlayers);
            DestroyComponents<RtiLocalOnlyBoonVfxController>(allPlayers);
            DestroyComponents<RtiInvisibilityVisualController>(allPlayers);
            DestroyComponents<RtiProteinPlayerScaleController>(allPlayers);
            DestroyComponents<RtiProteinMeshOverlayController>(allPlayers);
            DestroyComponents<RtiCloudstriderOutlineOverlayController>(allPlayers);
            DestroyComponents<RtiCelerityOutlineOverlayController>(allPlayers);
            DestroyComponents<RtiEventPlayerOutlineOverlayController>(allPlayers);
        }

        /// <summary>
        /// Inactive objects are included and results are ordered by instance ID. If the search
        /// throws, this type is skipped. Unity performs each destroy at the end of the frame.
        /// </summary>
        private static void DestroyComponents<T>(bool allPlayers)
            where T : Component
        {
            T[] components;
            try
            {
                components = UnityEngine.Object.FindObjectsByType<T>(
                    FindObjectsInactive.Include,
                    FindObjectsSortMode.InstanceID);
            }
            catch
            {
                return;
            }

            PlayerAvatar localAvatar = PlayerAvatar.instance;
            for (int i = 0; i < components.Length; i++)
            {
                T component = components[i];
                if (component == null)
                {
                    continue;
                }

                // In local scope with no local avatar, the attachment check is false and nothing
                // is destroyed.
                if (!allPlayers && !IsComponentAttachedToAvatar(component, localAvatar))
                {
                    continue;
                }

                try
                {
                    UnityEngine.Object.Destroy(component);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The nearest PlayerAvatar found by GetComponentInParent decides by instance ID. If none
        /// is found, the component counts as attached when it sits on the avatar's transform or
        /// below it. Any exception counts as not attached.
        /// </summary>
        private static bool IsComponentAttachedToAvatar(Component component, PlayerAvatar avatar)
        {
            if (component == null || avatar == null)
            {
                return false;
            }

            try
            {
                PlayerAvatar componentAvatar = component.GetComponentInParent<PlayerAvatar>();
                if (componentAvatar != null)
                {
                    return componentAvatar.GetInstanceID() == avatar.GetInstanceID();
                }

                return component.transform == avatar.transform
                    || component.transform.IsChildOf(avatar.transform);
            }
            catch
            {
                return false;
            }
        }
    }
}
