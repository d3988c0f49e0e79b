/*
 * Supplies the outer-ring fan settings for the air conditioning event. BindConfigs creates the
 * config entries under a section chosen by the caller, and until it runs the getters fall back to
 * 7 fans and a radius of 6.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;

namespace RepoTwitchIntegration
{
    internal static class RtiAirConditioningEventOptions
    {
        private static ConfigEntry<int> outerRingFanCountConfig;
        private static ConfigEntry<float> outerRingRadiusConfig;

        /// <summary>
        /// A negative configured count is raised to 0, which turns the outer ring off.
        /// </summary>
        public static int OuterRingFanCount
        {
            get { return Math.Max(0, outerRingFanCountConfig == null ? 7 : outerRingFanCountConfig.Value); }
        }

        /// <summary>
        /// A negative configured radius is raised to 0.
        /// </summary>
        public static float OuterRingRadius
        {
            get { return Math.Max(0f, outerRingRadiusConfig == null ? 6f : outerRingRadiusConfig.Value); }
        }

        public static void BindConfigs(ConfigFile config, string section)
        {
            outerRingFanCountConfig = ConfigFileOrderManager.Bind(
                config,
                section,
                "Outer Ring Fan Count",
                7,
                "Number of fans spawned in the outer ring around each selected target player. Set to 0 to disable the outer ring.");

            outerRingRadiusConfig = ConfigFileOrderManager.Bind(
                config,
                section,
                "Outer Ring Radius",
                6f,
                "Radius around each selected target player used to place the outer ring of fans.");
        }
    }
}
