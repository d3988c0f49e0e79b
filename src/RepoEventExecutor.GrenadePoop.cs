using System.Collections;
using System.Collections.Generic;
using REPOLib.Modules;
using UnityEngine;

namespace RepoTwitchIntegration
{
    public static partial class RepoEventExecutor
    {
        /// <summary>
        /// Grenade-arrhea: one live grenade at the feet of every living target, the first at once
        /// and then one round every GrenadePoopIntervalSeconds. Each grenade is attributed and
        /// synced like other event objects and its tick is started a frame after it spawns. The
        /// routine stops when the level changes.
        /// </summary>
        private static IEnumerator SpawnGrenadePoopRoutineCore(EventDefinition eventDefinition, TriggerResult result, Item item, List<RtiTargetPlayerInfo> targets, int grenadeCount, string targetReason)
        {
            int spawnedCount = 0;
            int skippedCount = 0;

            for (int round = 0; round < grenadeCount; round++)
            {
                if (round > 0)
                {
                    yield return new WaitForSeconds(GrenadePoopIntervalSeconds);
                }

                if (!RtiPlayerEffectLifecycle.IsLevelGenerationCurrent(result.LevelGeneration))
                {
                    break;
                }

                foreach (RtiTargetPlayerInfo target in targets)
                {
                    if (target == null || RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(target.Avatar))
                    {
                        skippedCount++;
                        continue;
                    }

                    Vector3 spawnPosition = GetEventTargetTransform(target).position + (Vector3.up * GrenadePoopSpawnHeightOffset);
                    GameObject grenade = Items.SpawnItem(item, spawnPosition, Random.rotation);
                    if (grenade == null)
                    {
                        skippedCount++;
                        continue;
                    }

                    spawnedCount++;
                    ActivateSpawnedEventObject(eventDefinition, grenade, result);
                    MainThreadDispatcher.StartRoutine(ActivateSingleGrenadeAfterFrame(grenade));
                }
            }

            Plugin.Log.LogInfo(
                "Grenade-arrhea finished:" +
                "\n  User: " + result.User +
                "\n  Grenades spawned: " + spawnedCount +
                "\n  Skipped spawns: " + skippedCount +
                "\n  Targets: " + FormatEventTargetsForLog(targets) +
                "\n  Target reason: " + targetReason);
        }
    }
}
