/*
 * Three Harmony prefixes on game methods. Before a ceiling eye spawns, the host or singleplayer
 * game removes destroyed entries from the director's spawned-enemy list and from the eye's own
 * list. Before a vision trigger, every client prunes the eye's list. ToggleDisable is skipped on
 * multiplayer clients that are not the master.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoTwitchIntegration
{
    [HarmonyPatch(typeof(EnemyCeilingEye), "OnSpawn")]
    internal static class RtiCeilingEyeSpawnReferenceCleanupPatch
    {
        // Prune only destroyed references, and only from the host that owns this local spawn path.
        private static void Prefix(EnemyCeilingEye __instance)
        {
            if (__instance == null || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            EnemyDirector director = EnemyDirector.instance;
            if (director != null)
            {
                PruneDestroyed(director.enemiesSpawned);
            }

            PruneDestroyed(__instance.otherEnemies);
        }

        /// <summary>
        /// Uses Unity's overloaded == null, so destroyed objects count as null. It walks backwards
        /// so RemoveAt never shifts an unvisited index: for [a, destroyed, b], i=2 keeps b, i=1
        /// removes the destroyed entry, and i=0 keeps a.
        /// </summary>
        internal static void PruneDestroyed<T>(List<T> entries)
            where T : UnityEngine.Object
        {
            if (entries == null)
            {
                return;
            }

            for (int i = entries.Count - 1; i >= 0; i--)
            {
                if (entries[i] == null)
                {
                    entries.RemoveAt(i);
                }
            }
        }
    }

    [HarmonyPatch(typeof(EnemyCeilingEye), "OnVisionTrigger")]
    internal static class RtiCeilingEyeVisionReferenceCleanupPatch
    {
        private static void Prefix(EnemyCeilingEye __instance)
        {
            if (__instance != null)
            {
                RtiCeilingEyeSpawnReferenceCleanupPatch.PruneDestroyed(__instance.otherEnemies);
            }
        }
    }

    [HarmonyPatch(typeof(ItemToggle), "ToggleDisable")]
    internal static class RtiItemToggleDisableAuthorityPatch
    {
        /// <summary>
        /// Returning false skips the original ToggleDisable, so it runs only in singleplayer or on
        /// the master client.
        /// </summary>
        private static bool Prefix()
        {
            return !GameManager.Multiplayer() || PhotonNetwork.IsMasterClient;
        }
    }
}
