/*
 * Holds the Teleport event's distance settings and works out, for a given origin, how far away a
 * destination may lie. In Fixed mode the range is the configured Minimum and Maximum Distance in
 * world units. In the percentage mode it asks RtiTeleportLocationCache for the furthest reachable
 * flat distance from the origin and scales the two percentages by it. When no usable point exists,
 * it falls back to the fixed range. Every path ends in NormalizeDistanceRange, so callers receive
 * bounds within 0-1000 with the minimum not above the maximum.
 */
using System.Linq;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace RepoTwitchIntegration
{
    internal static class RtiTeleportEventOptions
    {
        private const string Section = "Event - Teleport";
        private static RtiDropdownEnumConfig<RtiTeleportDistanceMode> distanceModeConfig;
        private static ConfigEntry<float> minimumDistanceConfig;
        private static ConfigEntry<float> maximumDistanceConfig;
        private static ConfigEntry<float> minimumDistancePercentConfig;
        private static ConfigEntry<float> maximumDistancePercentConfig;
        private static ConfigEntry<int> sfxVolumeConfig;

        /// <summary>
        /// Defaults to the percentage mode both before and after binding.
        /// </summary>
        public static RtiTeleportDistanceMode DistanceMode
        {
            get { return distanceModeConfig == null ? RtiTeleportDistanceMode.PlayerReachableDistancePercentage : distanceModeConfig.Value; }
        }

        /// <summary>
        /// Clamped to 0-1000. The 10 and 40 fallbacks apply only before BindConfigs, whose bound
        /// defaults are 30 and 250.
        /// </summary>
        public static float MinimumDistance
        {
            get { return Mathf.Clamp(minimumDistanceConfig == null ? 10f : minimumDistanceConfig.Value, 0f, 1000f); }
        }

        public static float MaximumDistance
        {
            get { return Mathf.Clamp(maximumDistanceConfig == null ? 40f : maximumDistanceConfig.Value, 0f, 1000f); }
        }

        /// <summary>
        /// Percent values are clamped to 0-100, so 150 is read as 100.
        /// </summary>
        public static float MinimumDistancePercent
        {
            get { return Mathf.Clamp(minimumDistancePercentConfig == null ? 40f : minimumDistancePercentConfig.Value, 0f, 100f); }
        }

        public static float MaximumDistancePercent
        {
            get { return Mathf.Clamp(maximumDistancePercentConfig == null ? 80f : maximumDistancePercentConfig.Value, 0f, 100f); }
        }

        /// <summary>
        /// These are constants rather than config entries: 500 cache samples, and indoor fallback
        /// ranges always on.
        /// </summary>
        public static int LocationCacheSampleCount
        {
            get { return 500; }
        }

        public static bool UseIndoorFallbackRanges
        {
            get { return true; }
        }

        /// <summary>
        /// The bound default is 60; the getter returns 50 until binding and clamps to 0-100.
        /// </summary>
        public static int SfxVolume
        {
            get { return Mathf.Clamp(sfxVolumeConfig == null ? 50 : sfxVolumeConfig.Value, 0, 100); }
        }

        /// <summary>
        /// Fixed-mode range, also used as the fallback for the percentage mode.
        /// </summary>
        public static void GetDistanceRange(out float minimumDistance, out float maximumDistance)
        {
            minimumDistance = MinimumDistance;
            maximumDistance = MaximumDistance;
            NormalizeDistanceRange(ref minimumDistance, ref maximumDistance);
        }

        /// <summary>
        /// The report always names the mode used. When the cache was consulted, the report also
        /// carries the cache's own report.
        /// </summary>
        public static void GetEffectiveDistanceRangeForOrigin(Vector3 origin, out float minimumDistance, out float maximumDistance, out string report)
        {
            report = "";

            if (DistanceMode == RtiTeleportDistanceMode.PlayerReachableDistancePercentage)
            {
                float minimumPercent = MinimumDistancePercent;
                float maximumPercent = MaximumDistancePercent;

                // Reversed percentages are swapped, so 80 and 40 still give a 40-80 window.
                if (maximumPercent < minimumPercent)
                {
                    float swapPercent = minimumPercent;
                    minimumPercent = maximumPercent;
                    maximumPercent = swapPercent;
                }

                float furthestDistance;
                Vector3 furthestPoint;
                string cacheReport;

                // The 0.01 floor treats a furthest point at essentially the origin itself as
                // unusable, which sends control to the fixed range.
                if (RtiTeleportLocationCache.TryGetFurthestReachableFlatDistance(origin, out furthestDistance, out furthestPoint, out cacheReport) && furthestDistance > 0.01f)
                {
                    // Example: a furthest reachable distance of 50 with 40%-80% gives an effective
                    // range of 20-40.
                    minimumDistance = furthestDistance * (minimumPercent / 100f);
                    maximumDistance = furthestDistance * (maximumPercent / 100f);
                    NormalizeDistanceRange(ref minimumDistance, ref maximumDistance);

                    report = "Distance mode: PlayerReachableDistancePercentage. Origin: " + origin + ". Furthest reachable cached point: " + furthestPoint + ". Furthest reachable flat distance: " + furthestDistance.ToString("0.###") + ". Percent range: " + minimumPercent.ToString("0.###") + "% - " + maximumPercent.ToString("0.###") + "%. Effective range: " + minimumDistance.ToString("0.###") + " - " + maximumDistance.ToString("0.###") + ". Cache: " + cacheReport;
                    return;
                }

                // Either the cache lookup failed or it found nothing far enough. The cache report
                // is still appended so the cause shows in the log.
                GetDistanceRange(out minimumDistance, out maximumDistance);
                report = "Distance mode: PlayerReachableDistancePercentage, but no usable reachable cached point was available from origin " + origin + ". Fixed distance range was used instead. Cache: " + cacheReport;
            }
            else
            {
                GetDistanceRange(out minimumDistance, out maximumDistance);
                report = "Distance mode: Fixed. Origin: " + origin + ". Effective range: " + minimumDistance.ToString("0.###") + " - " + maximumDistance.ToString("0.###") + ".";
            }
        }

        /// <summary>
        /// Must run before the getters reflect user settings; until then they use their built-in
        /// fallbacks.
        /// </summary>
        public static void BindConfigs(ConfigFile config)
        {
            // The last two arguments are the enum values offered as choices.
            distanceModeConfig = RtiDropdownEnumConfig<RtiTeleportDistanceMode>.Bind(
                config,
                Section,
                "Distance Mode",
                RtiTeleportDistanceMode.PlayerReachableDistancePercentage,
                "Fixed = use Minimum Distance and Maximum Distance as world units. PlayerReachableDistancePercentage = calculate a separate effective range for each target by finding the furthest currently safe cached NavMesh point with a complete path from that target, then applying Minimum Distance Percent and Maximum Distance Percent to that player-relative distance.",
                RtiTeleportDistanceMode.Fixed,
                RtiTeleportDistanceMode.PlayerReachableDistancePercentage);

            minimumDistanceConfig = ConfigFileOrderManager.Bind(
                config,
                Section,
                "Minimum Distance",
                30f,
                "Minimum distance for Fixed-mode or fallback when PlayerReachableDistancePercentagefinds no usable waypoint.");

            maximumDistanceConfig = ConfigFileOrderManager.Bind(
                config,
                Section,
                "Maximum Distance",
                250f,
                "Maximum distance for Fixed-mode or fallback when PlayerReachableDistancePercentagefinds no usable waypoint.");

            minimumDistancePercentConfig = ConfigFileOrderManager.Bind(
                config,
                Section,
                "Minimum Distance Percent",
                40f,
                "Minimum percentage of the furthest currently safe cached NavMesh distance reachable from each target player's current position. Example: 40 means the destination must be at least 40% of that target's maximum currently reachable cached distance.");

            maximumDistancePercentConfig = ConfigFileOrderManager.Bind(
                config,
                Section,
                "Maximum Distance Percent",
                80f,
                "Maximum percentage of the furthest currently safe cached NavMesh distance reachable from each target player's current position. Example: 80 means the destination may be up to 80% of that target's maximum currently reachable cached distance.");

            sfxVolumeConfig = ConfigFileOrderManager.Bind(
                config,
                Section,
                "SFX Volume",
                60,
                "Volume for the Teleport event placeholder sound effect. 0 is silent, 100 is full volume.");
        }

        /// <summary>
        /// Clamps both ends to 0-1000, then swaps them if reversed. For example, 1200 and 50 become
        /// 50 and 1000.
        /// </summary>
        private static void NormalizeDistanceRange(ref float minimumDistance, ref float maximumDistance)
        {
            minimumDistance = Mathf.Clamp(minimumDistance, 0f, 1000f);
            maximumDistance = Mathf.Clamp(maximumDistance, 0f, 1000f);

            if (maximumDistance < minimumDistance)
            {
                float swapDistance = minimumDistance;
                minimumDistance = maximumDistance;
                maximumDistance = swapDistance;
            }
        }
    }
}
