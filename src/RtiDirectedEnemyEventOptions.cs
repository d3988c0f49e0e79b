/*
 * Binds the minimum and maximum spawn distances for Gnomestorm groups and returns them clamped to
 * be non-negative. The getters fall back to 50 and 100 when BindConfigs has not run, while the
 * bound defaults are 20 and 30.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoTwitchIntegration
{
    public static class RtiDirectedEnemyEventOptions
    {
        private static ConfigEntry<float> gnomestormMinimumSpawnDistanceConfig;
        private static ConfigEntry<float> gnomestormMaximumSpawnDistanceConfig;

        public static void BindConfigs(ConfigFile config)
        {
            gnomestormMinimumSpawnDistanceConfig = ConfigFileOrderManager.Bind(
                config,
                "Event - Gnomestorm",
                "Minimum Spawn Distance",
                20f,
                "Minimum distance from the target player's last known position when spawning Gnomestorm groups.");

            gnomestormMaximumSpawnDistanceConfig = ConfigFileOrderManager.Bind(
                config,
                "Event - Gnomestorm",
                "Maximum Spawn Distance",
                30f,
                "Maximum distance from the target player's last known position when spawning Gnomestorm groups.");
        }

        public static float GetMinimumSpawnDistance(string command)
        {
            // Negative values become 0. The two distances are clamped separately, so nothing here
            // keeps the minimum at or below the maximum.
            return Math.Max(0f, gnomestormMinimumSpawnDistanceConfig?.Value ?? 50f);
        }

        public static float GetMaximumSpawnDistance(string command)
        {
            return Math.Max(0f, gnomestormMaximumSpawnDistanceConfig?.Value ?? 100f);
        }
    }
}
