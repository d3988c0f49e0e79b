/*
 * Spawns the enemy named by a trigger result, on the host or in singleplayer only. It first checks
 * the result and the game state, then resolves the enemy setup by name. For each spawn attempt it
 * picks a target player and a level point at a configured distance from them, and calls REPOLib's
 * Enemies.SpawnEnemy. Each returned enemy is registered with TriggerAttributionManager. When
 * EnemiesRespawn is off, each one is also handed to RepoEventExecutor for cleanup. Outcomes are
 * reported through the out message and the bool return, not exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace RepoTwitchIntegration
{
    public static class RepoEnemySpawner
    {
        /// <summary>
        /// Returns true only if at least one attempt returned a non-empty list. On success, message
        /// summarises the counts and gives the target and position of the final attempt, which may
        /// itself have failed. On failure, message holds the reason from the first check that
        /// failed.
        /// </summary>
        public static bool TrySpawnEnemy(TriggerResult result, out string message)
        {
            message = "";

            if (result == null)
            {
                message = "Trigger result was null.";
                return false;
            }

            if (result.ResultType != "enemy")
            {
                message = "Result type was not enemy.";
                return false;
            }

            // CanSpawnEnemies overwrites message, so its text becomes the failure reason returned
            // to the caller.
            if (!CanSpawnEnemies(out message))
                return false;

            EnemySetup enemySetup;
            string resolvedEnemyName;
            if (!RepoEnemyResolver.TryGetEnemySetupByName(
                result.SelectedName,
                out enemySetup,
                out resolvedEnemyName))
            {
                message = "Could not resolve EnemySetup for: " + result.SelectedName;
                return false;
            }

            // Zero or negative SpawnAttempts still gives one attempt: -3 becomes 1, and 4 stays 4.
            int attempts = Math.Max(1, result.SpawnAttempts);

            int successfulAttempts = 0;
            int spawnedObjectCount = 0;

            Vector3 lastPosition = Vector3.zero;
            string lastTargetInfo = "unknown";

            for (int i = 0; i < attempts; i++)
            {
                RtiTargetPlayerInfo lastTargetPlayer;
                // The target and position are resolved again on every attempt, so several attempts
                // can land at different level points or around different players.
                Vector3 position = GetRandomSpawnPosition(result, out lastTargetPlayer);
                // These are overwritten on every pass, including passes that spawn nothing, so the
                // summary always describes the last attempt.
                lastPosition = position;
                lastTargetInfo = FormatTargetForLog(lastTargetPlayer);

                // Call the List<EnemyParent>-returning overload directly.
                List<EnemyParent> spawnedEnemies =
                    Enemies.SpawnEnemy(
                        enemySetup,
                        position,
                        Quaternion.identity,
                        Plugin.EnemySpawnDespawned.Value);

                // A null or empty list counts as a failed attempt and does not stop the loop.
                if (spawnedEnemies != null && spawnedEnemies.Count > 0)
                {
                    successfulAttempts++;
                    spawnedObjectCount += spawnedEnemies.Count;
                    foreach (var spawnedEnemy in spawnedEnemies)
                    {
                        // Attribution is registered before cleanup, and both receive the resolved
                        // name rather than the raw SelectedName.
                        TriggerAttributionManager.RegisterSpawnedObjectFromUnknown(spawnedEnemy, result, resolvedEnemyName, result.SelectedCommand, "enemy");
                        RegisterEnemySpawnCleanupIfNeeded(spawnedEnemy, result, resolvedEnemyName);
                    }
                }
            }

            // Both counters only rise together inside the loop, so either being zero means that no
            // attempt returned an enemy.
            if (successfulAttempts <= 0 || spawnedObjectCount <= 0)
            {
                message = "Enemies.SpawnEnemy returned no spawned enemies.";
                return false;
            }

            message =
                "Spawn attempts: " + attempts +
                ", successful spawn attempts: " + successfulAttempts +
                ", returned spawned objects: " + spawnedObjectCount +
                ", enemy: " + resolvedEnemyName +
                ", user: " + result.User +
                ", target: " + lastTargetInfo +
                ", last position: " + lastPosition;

            return true;
        }

        // Enemy trigger objects are registered for cleanup only when Enemies Respawn is disabled.
        // When Enemies Respawn is enabled, leave the enemy alone.
        private static void RegisterEnemySpawnCleanupIfNeeded(object spawnedEnemy, TriggerResult result, string resolvedEnemyName)
        {
            if (result == null)
                return;

            // If respawn is enabled, just leave it alone.
            if (Plugin.EnemiesRespawn.Value)
                return;

            // Spawned enemies arrive typed as object, so the GameObject has to be dug out before
            // cleanup can be attached.
            GameObject spawnedObject = ExtractSpawnedEnemyGameObject(spawnedEnemy);
            if (spawnedObject == null)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogWarning(
                        "Enemy trigger cleanup could not be registered because the spawned enemy GameObject could not be resolved.\n" +
                        "  Enemy: " + resolvedEnemyName + "\n" +
                        "  Spawned object type: " + (spawnedEnemy == null ? "null" : spawnedEnemy.GetType().FullName) + "\n" +
                        "  User: " + result.User + "\n" +
                        "  Trigger ID: " + result.TriggerId);
                }

                return;
            }

            RepoEventExecutor.RegisterDeathOnlyEnemyCleanup(
                spawnedObject,
                string.IsNullOrWhiteSpace(resolvedEnemyName) ? result.SelectedName : resolvedEnemyName,
                string.IsNullOrWhiteSpace(result.SelectedCommand) ? result.Effect : result.SelectedCommand,
                result,
                "enemy trigger spawn");
        }

        /// <summary>
        /// Tries four routes in order: the value as a GameObject, the value as a Component, then
        /// any instance property named "gameObject" or "transform" read by reflection. Exceptions
        /// from those getters are swallowed so that the next route is still tried. Returns null
        /// when no route works.
        /// </summary>
        private static GameObject ExtractSpawnedEnemyGameObject(object value)
        {
            if (value == null)
                return null;

            GameObject directGameObject = value as GameObject;
            if (directGameObject != null)
                return directGameObject;

            Component directComponent = value as Component;
            if (directComponent != null)
                return directComponent.gameObject;

            Type type = value.GetType();
            // NonPublic is included so that a private or internal gameObject property on a
            // non-Component wrapper is also found.
            PropertyInfo gameObjectProperty = type.GetProperty("gameObject", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (gameObjectProperty != null)
            {
                try
                {
                    object candidate = gameObjectProperty.GetValue(value, null);
                    GameObject candidateGameObject = candidate as GameObject;
                    if (candidateGameObject != null)
                        return candidateGameObject;
                }
                catch
                {
                }
            }

            PropertyInfo transformProperty = type.GetProperty("transform", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (transformProperty != null)
            {
                try
                {
                    object candidate = transformProperty.GetValue(value, null);
                    Transform candidateTransform = candidate as Transform;
                    if (candidateTransform != null)
                        return candidateTransform.gameObject;
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// The checks run in a fixed order and the first failure sets the message. Later checks
        /// depend on earlier ones: for example, levelCurrent is read only after RunManager.instance
        /// is known to be non-null.
        /// </summary>
        private static bool CanSpawnEnemies(out string message)
        {
            message = "";

            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                message = "Only the host/singleplayer instance can spawn enemies.";
                return false;
            }

            if (RunManager.instance == null)
            {
                message = "RunManager.instance is null.";
                return false;
            }

            if (RunManager.instance.levelCurrent == null)
            {
                message = "Current level is null. You may not be inside a level.";
                return false;
            }

            if (!RunManager.instance.levelCurrent.HasEnemies)
            {
                message = "Current level does not support enemies.";
                return false;
            }

            // GetRandomSpawnPosition falls back to this avatar's position when no target resolves,
            // so it must exist before spawning.
            if (PlayerAvatar.instance == null)
            {
                message = "PlayerAvatar.instance is null.";
                return false;
            }

            // Level point lookup needs the level generator.
            if (LevelGenerator.Instance == null)
            {
                message = "LevelGenerator.Instance is null.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// The centre is the resolved target's position, or the local avatar's when no target
        /// resolves. Distances come from Plugin config, or from the raid options when TriggerKind
        /// is "raid" in any letter case. Negative distances clamp to 0 and a reversed pair is
        /// swapped, so min 40 and max 15 become 15 to 40, and min -5 and max 30 become 0 to 30.
        /// </summary>
        private static Vector3 GetRandomSpawnPosition(TriggerResult result, out RtiTargetPlayerInfo targetPlayer)
        {
            targetPlayer = ResolveEnemySpawnTarget(result);

            Vector3 playerPosition =
                targetPlayer != null
                    ? targetPlayer.Position
                    : PlayerAvatar.instance.transform.position;

            float minDistance = Plugin.EnemyMinSpawnDistance.Value;
            float maxDistance = Plugin.EnemyMaxSpawnDistance.Value;

            if (result != null && string.Equals(result.TriggerKind, "raid", StringComparison.OrdinalIgnoreCase))
            {
                minDistance = RepoTwitchTriggerOptions.RaidEnemyMinSpawnDistance;
                maxDistance = RepoTwitchTriggerOptions.RaidEnemyMaxSpawnDistance;
            }

            minDistance = Mathf.Max(0f, minDistance);
            maxDistance = Mathf.Max(0f, maxDistance);

            if (maxDistance < minDistance)
            {
                float temp = minDistance;
                minDistance = maxDistance;
                maxDistance = temp;
            }

            // Asks the game for a level point whose distance from the centre lies within the final
            // range.
            LevelPoint point =
                SemiFunc.LevelPointGet(
                    playerPosition,
                    minDistance,
                    maxDistance);

            if (point == null)
            {
                // Fallback:
                // If nothing exists in the configured distance range, try a closer point.
                // This makes min/max distance a preference rather than an absolute spawn
                // blocker when the current level layout has no points in range.
                point =
                    SemiFunc.LevelPointGet(
                        playerPosition,
                        Mathf.Min(minDistance, 25f),
                        float.MaxValue);
            }

            if (point == null)
            {
                // Final fallback:
                // Spawn at the player position.
                return playerPosition;
            }

            return point.transform.position;
        }

        /// <summary>
        /// Takes the first player returned by the resolver for the Enemy category, with default
        /// multiplayer handling and the result's origin actor (0 when the result is null). If that
        /// list is empty, it falls back to the local player among all players, then to the first
        /// player at all. It returns null only when there are no players.
        /// </summary>
        private static RtiTargetPlayerInfo ResolveEnemySpawnTarget(TriggerResult result)
        {
            int originActor = result != null ? result.OriginActorNumber : 0;

            string reason;
            List<RtiTargetPlayerInfo> targets = RtiTargetPlayerResolver.ResolveTargets(
                RtiTargetCategory.Enemy,
                MultiplayerHandlingOption.Default,
                originActor,
                out reason);

            // Logs the resolver's reason and the target count only when extended logging is on.
            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI enemy spawn target resolved:\n" +
                    "  Origin actor: " + originActor + "\n" +
                    "  Reason: " + reason + "\n" +
                    "  Target count: " + targets.Count);
            }

            if (targets.Count > 0)
                return targets[0];

            // Safety fallback only.
            List<RtiTargetPlayerInfo> allPlayers = RtiTargetPlayerResolver.GetAllPlayers();
            foreach (RtiTargetPlayerInfo target in allPlayers)
            {
                if (target != null && target.IsLocal)
                    return target;
            }

            if (allPlayers.Count > 0)
                return allPlayers[0];

            return null;
        }

        /// <summary>
        /// A null target means GetRandomSpawnPosition centred on PlayerAvatar.instance, which is
        /// why the null case gets that label.
        /// </summary>
        private static string FormatTargetForLog(RtiTargetPlayerInfo targetPlayer)
        {
            if (targetPlayer == null)
                return "fallback local player";

            return targetPlayer.PlayerName + " (actor " + targetPlayer.ActorNumber + ", view " + targetPlayer.ViewId + ")";
        }
    }
}
