/*
 * After EnemyDirector.Awake runs, Harmony calls Postfix, which asks EnemyRegistry to schedule
 * modded-enemy discovery and passes a reason label.
 */
using HarmonyLib;
using RepoTwitchIntegration;
using UnityEngine;
using BepInEx.Configuration;

namespace RepoTwitchIntegration
{
    [HarmonyPatch(typeof(EnemyDirector), "Awake")]
    internal static class RtiEnemyDirectorModdedEnemyDiscoveryPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            
            EnemyRegistry.ScheduleModdedEnemyDiscovery("EnemyDirector registry became available");
        }
    }
}
