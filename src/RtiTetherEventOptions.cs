using BepInEx.Configuration;
using UnityEngine;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Host-authoritative Tether options. These values are only consumed by the
    /// host when it creates and ticks a tether. Clients still receive the
    /// linked player metadata through the normal event payload, but they do not
    /// calculate or apply the tether physics locally.
    /// </summary>
    internal static class RtiTetherEventOptions
    {
        private static ConfigEntry<float> teleportDistanceConfig;
        private static ConfigEntry<float> tetherLengthConfig;
        private static ConfigEntry<float> edgePullStrengthConfig;
        private static ConfigEntry<float> tumblePullStrengthConfig;
        private static ConfigEntry<int> humVolumeConfig;
        private static ConfigEntry<float> activationGracePeriodConfig;
        private static ConfigEntry<float> visualHeightOffsetConfig;
        private static ConfigEntry<float> visualDistanceFromPlayerConfig;
        private static ConfigEntry<bool> playerDonutConfig;

        /// <summary>
        /// Each getter clamps the stored value, so an out-of-range value in a hand-edited config
        /// file never reaches the tether logic. For example, a Teleport Distance of 25 reads back
        /// as 10. The value after ?? is used only while the entry is unbound, that is, before
        /// BindConfigs has run.
        /// </summary>
        public static float TeleportDistance => Mathf.Clamp(teleportDistanceConfig?.Value ?? 2f, 0.5f, 10f);

        public static float TetherLength => Mathf.Clamp(tetherLengthConfig?.Value ?? 3f, 1f, 30f);

        public static float EdgePullStrength => Mathf.Clamp(edgePullStrengthConfig?.Value ?? 6f, 0f, 50f);

        public static float TumblePullStrength => Mathf.Clamp(tumblePullStrengthConfig?.Value ?? 45f, 0f, 200f);

        /// <summary>
        /// This uses the int overload of Mathf.Clamp, so the hum volume stays a whole-number
        /// percentage from 0 to 100.
        /// </summary>
        public static int HumVolume => Mathf.Clamp(humVolumeConfig?.Value ?? 35, 0, 100);

        /// <summary>
        /// A grace period of 0 is allowed and means pulling can start as soon as the tether begins.
        /// </summary>
        public static float ActivationGracePeriod => Mathf.Clamp(activationGracePeriodConfig?.Value ?? 3f, 0f, 20f);

        /// <summary>
        /// Vertical offset applied to the tether endpoints that the player can
        /// see, relative to each player's visual tether point.
        /// </summary>
        public static float VisualHeightOffset => Mathf.Clamp(visualHeightOffsetConfig?.Value ?? -0.2f, -5f, 5f);

        /// <summary>
        /// Distance that the visual tether endpoints are moved inward from
        /// each player. Larger values shorten the visible tether without
        /// changing the actual tether distance or tumble/pull calculations.
        /// </summary>
        public static float VisualDistanceFromPlayer => Mathf.Clamp(visualDistanceFromPlayerConfig?.Value ?? 0.8f, 0.05f, 5f);

        /// <summary>
        /// Before binding, the donut defaults to drawn.
        /// </summary>
        public static bool PlayerDonut => playerDonutConfig?.Value ?? true;

        /// <summary>
        /// This must run before the host first reads any of these options, or the fallback values
        /// are used instead of the file. BepInEx identifies an entry by its section and key, so
        /// renaming either one starts a fresh entry and leaves existing user values unread.
        /// </summary>
        public static void BindConfigs(ConfigFile config)
        {
            teleportDistanceConfig = ConfigFileOrderManager.Bind(config, "Event - Tether", "Teleport Distance", 2f,
                new ConfigDescription("Distance from the anchor player where the linked player is placed when Tether starts."));

            tetherLengthConfig = ConfigFileOrderManager.Bind(config, "Event - Tether", "Tether Length", 7.5f,
                new ConfigDescription("Distance allowed between tethered players before tumble punishment triggers."));

            edgePullStrengthConfig = ConfigFileOrderManager.Bind(config, "Event - Tether", "Edge Pull Strength", 5f,
                new ConfigDescription("Subtle pull applied when players are close to the end of the tether. 0 disables the warning pull."));

            tumblePullStrengthConfig = ConfigFileOrderManager.Bind(config, "Event - Tether", "Pull Strength", 15f,
                new ConfigDescription("Velocity/force applied toward the linked player when the tether is stretched beyond its length."));

            humVolumeConfig = ConfigFileOrderManager.Bind(config, "Event - Tether", "Hum Volume", 35,
                new ConfigDescription("Maximum volume for the local tether warning hum. 0 disables the hum."));

            activationGracePeriodConfig = ConfigFileOrderManager.Bind(config, "Event - Tether", "Activation Grace Period", 6f,
                new ConfigDescription("Seconds of grace at the start of Tether before any pulling or punishment begins, and before another hard pull/tumble after a punishment. The initial teleport still happens immediately."));

            visualHeightOffsetConfig = ConfigFileOrderManager.Bind(config, "Event - Tether", "Height Offset", 0f,
                new ConfigDescription("Vertical offset applied to the tether tube endpoints, endpoint orbs, and player donuts relative to each player's visual tether point."));

            visualDistanceFromPlayerConfig = ConfigFileOrderManager.Bind(config, "Event - Tether", "Distance From Player", 0.4f,
                new ConfigDescription("Distance that each tether endpoint and orb is moved inward from its player. The player donut uses the same value as its radius so it intersects the orb."));

            playerDonutConfig = ConfigFileOrderManager.Bind(config, "Event - Tether", "Tether Donut", true,
                "If enabled, an animated tether ring is drawn around each linked player. If disabled, only the tether tube and endpoint orbs are shown.");
        }
    }
}
