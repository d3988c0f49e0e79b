/*
 * Holds the Chronoshifters event settings: BindConfigs attaches each tunable value to an entry in
 * the "Event - Chronoshifters" config section, and the read-only properties read those entries
 * back with range clamps. Other values, such as zone limits and visual strengths, are fixed
 * constants that no config entry can change. The two range getters combine a pair of clamped
 * values into an ordered minimum and maximum. BindConfigs must run first. Until then the fields
 * are null and each property returns its own fallback literal instead of the file value.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RepoTwitchIntegration
{
    internal static class RtiTimezonesEventOptions
    {
        /// <summary>
        /// Each field stays null until BindConfigs assigns it, and the matching property checks for
        /// that null with ?. and ??.
        /// </summary>
        private static ConfigEntry<float> zoneMinimumRadiusConfig;
        private static ConfigEntry<float> zoneMaximumRadiusConfig;
        private static ConfigEntry<float> zoneSpawnIntervalConfig;
        private static ConfigEntry<float> zoneGrowSecondsConfig;
        private static ConfigEntry<float> zoneLingerSecondsConfig;
        private static ConfigEntry<float> zoneShrinkSecondsConfig;
        private static ConfigEntry<float> maximumVerticalOffsetConfig;
        private static ConfigEntry<float> spawnRadiusMinimumConfig;
        private static ConfigEntry<float> spawnRadiusMaximumConfig;
        private static ConfigEntry<bool> affectPhysicsObjectsConfig;

        /// <summary>
        /// Each read takes the current config value and clamps it, so edits to the config are
        /// picked up on the next read. For example, a file value of 0 for Zone Minimum Radius reads
        /// as 0.1.
        /// </summary>
        public static float ZoneMinimumRadius => Mathf.Clamp(zoneMinimumRadiusConfig?.Value ?? 1.5f, 0.1f, 100f);
        public static float ZoneMaximumRadius => Mathf.Clamp(zoneMaximumRadiusConfig?.Value ?? 2.75f, 0.1f, 100f);
        public static float ZoneSpawnInterval => Mathf.Clamp(zoneSpawnIntervalConfig?.Value ?? 2.5f, 0.1f, 60f);
        public static float ZoneGrowSeconds => Mathf.Clamp(zoneGrowSecondsConfig?.Value ?? 1f, 0.05f, 30f);
        /// <summary>
        /// Linger may be 0, which gives no full-radius hold, but grow and shrink have a floor of
        /// 0.05 seconds.
        /// </summary>
        public static float ZoneLingerSeconds => Mathf.Clamp(zoneLingerSecondsConfig?.Value ?? 4f, 0f, 60f);
        public static float ZoneShrinkSeconds => Mathf.Clamp(zoneShrinkSecondsConfig?.Value ?? 4f, 0.05f, 60f);
        public static float MaximumVerticalOffset => Mathf.Clamp(maximumVerticalOffsetConfig?.Value ?? 0f, 0f, 25f);
        /// <summary>
        /// The values from here on are fixed in code and have no config entry, apart from the
        /// Affect Physics Objects toggle.
        /// </summary>
        public static int MaximumActiveZones => 12;
        public static int MaximumPlacementAttempts => 6;
        public static float ZoneVisualOpacity => 0.05f;
        /// <summary>
        /// Both spawn bounds allow 0, so a zone may be placed at the target's own position.
        /// </summary>
        public static float SpawnRadiusMinimum => Mathf.Clamp(spawnRadiusMinimumConfig?.Value ?? 0f, 0f, 1000f);
        public static float SpawnRadiusMaximum => Mathf.Clamp(spawnRadiusMaximumConfig?.Value ?? 5f, 0f, 1000f);
        public static bool ZoneContactOutlineEnabled => true;
        public static float ZoneOutlineOpacity => 0.85f;
        public static float ZoneOutlineWidth => 0.035f;
        public static bool ZoneSwirlLinesEnabled => true;
        public static bool ZoneFloatingMotesEnabled => true;
        public static float ZoneLingerPulseStrength => 0.035f;
        public static int ZoneLingerPulseCount => 2;
        public static bool ZoneCameraVignetteEnabled => true;
        public static float ZoneCameraVignetteOpacity => 1f;
        public static float ZoneCameraVignetteSwirlSpeed => 180f;

        /// <summary>
        /// Camera shake intensity/smoothing multiplier used while the local
        /// player is inside the Chronoshifters vignette. 0.5 keeps the shake
        /// subtle so it does not get in the way of aiming or movement.
        /// </summary>
        public static float TimezonesCameraSmoothing => 0.5f;
        public static bool AffectPhysicsObjects => affectPhysicsObjectsConfig?.Value ?? true;
        public static float PhysicsObjectVelocityMultiplier => 0.05f;

        /// <summary>
        /// Minimum and maximum are each clamped on their own, so a config can set the minimum above
        /// the maximum. Swapping them means callers always get an ordered pair. For example, a
        /// minimum of 6 and a maximum of 2 are returned as 2 and 6.
        /// </summary>
        public static void GetZoneRadiusRange(out float minimumRadius, out float maximumRadius)
        {
            minimumRadius = ZoneMinimumRadius;
            maximumRadius = ZoneMaximumRadius;

            // Equal values are left unchanged, which gives a fixed radius.
            if (maximumRadius < minimumRadius)
            {
                float temp = minimumRadius;
                minimumRadius = maximumRadius;
                maximumRadius = temp;
            }
        }

        /// <summary>
        /// Uses the same swap rule for the spawn distance from the target. For example, a minimum
        /// of 8 and a maximum of 3 are returned as 3 and 8, and both values may be 0.
        /// </summary>
        public static void GetSpawnRadiusRange(out float minimumRadius, out float maximumRadius)
        {
            minimumRadius = SpawnRadiusMinimum;
            maximumRadius = SpawnRadiusMaximum;

            if (maximumRadius < minimumRadius)
            {
                float temp = minimumRadius;
                minimumRadius = maximumRadius;
                maximumRadius = temp;
            }
        }

        /// <summary>
        /// The defaults passed here are used when the file has no entry. Several of them differ
        /// from the property fallbacks: Zone Maximum Radius defaults to 5 here but falls back to
        /// 2.75 before binding.
        /// </summary>
        public static void BindConfigs(ConfigFile config)
        {
            zoneMinimumRadiusConfig = ConfigFileOrderManager.Bind(config, "Event - Chronoshifters", "Zone Minimum Radius", 1.5f,
                new ConfigDescription("Minimum radius for each Chronoshifter sphere."));

            zoneMaximumRadiusConfig = ConfigFileOrderManager.Bind(config, "Event - Chronoshifters", "Zone Maximum Radius", 5f,
                new ConfigDescription("Maximum radius for each Chronoshifter sphere."));

            zoneSpawnIntervalConfig = ConfigFileOrderManager.Bind(config, "Event - Chronoshifters", "Zone Spawn Interval", 5.5f,
                new ConfigDescription("Seconds between Chronoshifter placement attempts. One zone is attempted per target player each interval."));

            zoneGrowSecondsConfig = ConfigFileOrderManager.Bind(config, "Event - Chronoshifters", "Zone Grow Seconds", 1f,
                new ConfigDescription("Seconds each Chronoshifter sphere takes to grow from zero to full radius using ease-out."));

            zoneLingerSecondsConfig = ConfigFileOrderManager.Bind(config, "Event - Chronoshifters", "Zone Linger Seconds", 6f,
                new ConfigDescription("Seconds each Chronoshifter sphere remains at full radius."));

            zoneShrinkSecondsConfig = ConfigFileOrderManager.Bind(config, "Event - Chronoshifters", "Zone Shrink Seconds", 4f,
                new ConfigDescription("Seconds each Chronoshifter sphere takes to shrink from full radius to zero using ease-in."));

            maximumVerticalOffsetConfig = ConfigFileOrderManager.Bind(config, "Event - Chronoshifters", "Maximum Vertical Offset", 3f,
                new ConfigDescription("Maximum random height above the resolved ground point for each Chronoshifter sphere."));

            spawnRadiusMinimumConfig = ConfigFileOrderManager.Bind(config, "Event - Chronoshifters", "Spawn Radius Minimum", 2f,
                new ConfigDescription("Minimum distance from the target player's current position when selecting where a Chronoshifter sphere can spawn. Use 0 to allow zones directly on or near the target."));

            spawnRadiusMaximumConfig = ConfigFileOrderManager.Bind(config, "Event - Chronoshifters", "Spawn Radius Maximum", 7f,
                new ConfigDescription("Maximum distance from the target player's current position when selecting where a Chronoshifter sphere can spawn."));

            // This entry passes a plain description string, while the other entries in this method
            // wrap theirs in a ConfigDescription.
            affectPhysicsObjectsConfig = ConfigFileOrderManager.Bind(config, "Event - Chronoshifters", "Affect Physics Objects", true,
                "If enabled, physics objects inside active Chronoshifter spheres have their velocity and angular velocity damped while they remain inside the sphere. The velocity multiplier is hardcoded to 0.05.");
        }
    }
}
