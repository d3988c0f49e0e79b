/*
 * Exposes tuning values for the Hunted event as static properties: four read BepInEx config
 * entries bound in BindConfigs, and the rest return fixed constants. Each config-backed getter
 * falls back to a built-in value while its entry is still null, so reads before BindConfigs still
 * succeed. Numeric results are clamped to zero or above, so a negative value typed into the config
 * file never reaches callers.
 */
using BepInEx.Configuration;
using System;

namespace RepoTwitchIntegration
{
    public static class RtiHuntedEventOptions
    {
        /// <summary>
        /// These stay null until BindConfigs runs, which is why every getter below checks for null
        /// instead of reading Value directly.
        /// </summary>
        private static ConfigEntry<float> minimumSpawnDistanceConfig;
        private static ConfigEntry<float> maximumSpawnDistanceConfig;
        private static ConfigEntry<bool> invincibleLoomsConfig;
        private static ConfigEntry<float> loomSpeedOverrideConfig;

        // Hunted intentionally uses a fixed hard-coded multiplier instead of a
        // user-editable config option. This keeps the event behaviour consistent.
        public static float LoomHealthMultiplier
        {
            get { return 10f; }
        }

        // Hunted intentionally uses a fixed hard-coded stun cap instead of a
        // user-editable config option.
        public static float LoomMaximumStunSeconds
        {
            get { return 3f; }
        }

        /// <summary>
        /// Clamped at 0, which the bound description treats as no override. Unbound, it yields
        /// 1.65, the same as the bound default.
        /// </summary>
        public static float LoomSpeedOverride
        {
            get
            {
                return Math.Max(0f, loomSpeedOverrideConfig != null
                    ? loomSpeedOverrideConfig.Value
                    : 1.65f);
            }
        }

        /// <summary>
        /// The unbound fallback is 50, while the bound entry defaults to 18, so the value seen
        /// changes once BindConfigs has run unless the user edited it.
        /// </summary>
        public static float MinimumSpawnDistance
        {
            get
            {
                return Math.Max(0f, minimumSpawnDistanceConfig != null
                    ? minimumSpawnDistanceConfig.Value
                    : 50f);
            }
        }

        /// <summary>
        /// The unbound fallback is 100 and the bound default is 30. Negative values read as 0.
        /// </summary>
        public static float MaximumSpawnDistance
        {
            get
            {
                return Math.Max(0f, maximumSpawnDistanceConfig != null
                    ? maximumSpawnDistanceConfig.Value
                    : 100f);
            }
        }

        /// <summary>
        /// Reads true when the entry is unbound, which matches the bound default.
        /// </summary>
        public static bool InvincibleLooms
        {
            get { return invincibleLoomsConfig == null || invincibleLoomsConfig.Value; }
        }

        /// <summary>
        /// This and the next two values have no config entry, so changing them means editing these
        /// getters.
        /// </summary>
        public static bool GrabberOverload
        {
            get { return true; }
        }

        public static float GrabberOverchargeSeconds
        {
            get { return 1f; }
        }

        public static float LoomGrabForceRequired
        {
            get { return 100f; }
        }

        /// <summary>
        /// Must run before the getters reflect user settings, and calling it again rebinds the
        /// fields to the new file. All four entries share one section, and
        /// ConfigFileOrderManager.Bind takes the file, section, key, default and description in
        /// that order.
        /// </summary>
        public static void BindConfigs(ConfigFile config)
        {
            const string section = "Event - Hunted";

            minimumSpawnDistanceConfig = ConfigFileOrderManager.Bind(
                config,
                section,
                "Minimum Spawn Distance",
                18f,
                "Minimum distance from the target player when spawning Hunted Looms.");

            maximumSpawnDistanceConfig = ConfigFileOrderManager.Bind(
                config,
                section,
                "Maximum Spawn Distance",
                30f,
                "Maximum distance from the target player when spawning Hunted Looms.");

            loomSpeedOverrideConfig = ConfigFileOrderManager.Bind(
                config,
                section,
                "Loom Speed Override",
                1.65f,
                "Optional movement speed override for Hunted Looms. Set to 0 to use the game's normal Loom speed. Try 8-12 for testing.");

            invincibleLoomsConfig = ConfigFileOrderManager.Bind(
                config,
                section,
                "Invincible Looms",
                true,
                "Legacy option retained for compatibility. Hunted Looms are now hardened with a fixed 10x health multiplier instead of true invincibility.");
        }
    }
}
