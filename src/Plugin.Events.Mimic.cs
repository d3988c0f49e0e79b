/*
 * Holds the Mimic event's settings and turns text ranges such as "2-10" into random picks for fuse
 * length, explosion damage and knockback. Fuse type, fuse range, damage and sound volume come from
 * config entries created by BindConfigs, while the three knockback ranges are fixed strings. Each
 * Pick method passes its string to TryPickFloatFromRange, clamps the result to its own bounds and
 * returns a report on how the value was chosen. Before BindConfigs runs, the getters return
 * built-in fallbacks rather than the bound defaults.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoTwitchIntegration
{
    internal static class RtiMimicEventOptions
    {   
        private static ConfigEntry<MimicFuseType> fuseTypeConfig;

        private static ConfigEntry<string> fuseTimerRangeConfig;

        private static ConfigEntry<string> explosionDamageRangeConfig;
        private static ConfigEntry<int> explosionSfxVolumeConfig;

        /// <summary>
        /// Returns Refresh until the config is bound; after binding, the entry's own default is
        /// Continuous.
        /// </summary>
        public static MimicFuseType FuseType
        {
            get
            {
                return fuseTypeConfig == null ? MimicFuseType.Refresh : fuseTypeConfig.Value;
            }
        }

        /// <summary>
        /// This text range is parsed by TryPickFloatFromRange. "2-10" is returned only while the
        /// entry is unbound.
        /// </summary>
        public static string FuseTimerRange
        {
            get
            {
                return fuseTimerRangeConfig == null ? "2-10" : fuseTimerRangeConfig.Value;
            }
        }

        public static string ExplosionDamageRange
        {
            get
            {
                return explosionDamageRangeConfig == null ? "50" : explosionDamageRangeConfig.Value;
            }
        }

        /// <summary>
        /// The knockback ranges are constants, not config entries, so each pick always yields the
        /// same number: 2, 100 and 2.
        /// </summary>
        public static string KnockbackRadiusRange
        {
            get
            {
                return "2";
            }
        }

        public static string KnockbackStrengthRange
        {
            get
            {
                return "100";
            }
        }

        public static string KnockbackUpwardsModifierRange
        {
            get
            {
                return "2";
            }
        }

        /// <summary>
        /// Out-of-range config values are clamped to 0-100, so 150 reads as 100.
        /// </summary>
        public static int ExplosionSfxVolume
        {
            get
            {
                return Mathf.Clamp(explosionSfxVolumeConfig == null ? 80 : explosionSfxVolumeConfig.Value, 0, 100);
            }
        }

        public static void BindConfigs(ConfigFile config)
        {
            fuseTypeConfig = ConfigFileOrderManager.Bind(
                config,
                "Event - Mimic",
                "Fuse Type",
                MimicFuseType.Continuous,
                "Refresh = dropping the Mimic bag resets the fuse and chooses a new fuse length next time it is held.\nContinuous = dropping the Mimic bag pauses the current fuse until it is held again.");

            fuseTimerRangeConfig = ConfigFileOrderManager.Bind(
                config,
                "Event - Mimic",
                "Fuse Timer Range",
                "0.25-3",
                "Fuse length in seconds. Use a single value or a range, clamped from 0 to 100. Examples: 2-10, 5, 0.5-3.");

            explosionDamageRangeConfig = ConfigFileOrderManager.Bind(
                config,
                "Event - Mimic",
                "Explosion Damage",
                "10",
                "Damage used by the Mimic explosion. Use a single value or a range. Examples: 50, 25-75.");

            explosionSfxVolumeConfig = ConfigFileOrderManager.Bind(
                config,
                "Event - Mimic",
                "Explosion SFX Volume",
                80,
                new ConfigDescription(
                    "Controls whether RTI calls the native big explosion sound. 0 disables the explicit native sound call. Values above 0 enable it at the game's native volume; the exact native method does not expose volume scaling."));
        }

        /// <summary>
        /// Uses a 2-10 second fallback when the range cannot be parsed, then clamps to 0-100.
        /// Unlike the other Pick methods, the report is passed through without a label prefix.
        /// Example: "0.25-3" yields a uniform value between 0.25 and 3.
        /// </summary>
        public static float PickFuseSeconds(out string report)
        {
            report = "";

            float selectedValue;

            if (!TryPickFloatFromRange(FuseTimerRange, 2f, 10f, 0f, 100f, out selectedValue, out report))
            {
                selectedValue = UnityEngine.Random.Range(2f, 10f);
            }

            return Mathf.Clamp(selectedValue, 0f, 100f);
        }

        public static int PickExplosionDamage(out string report)
        {
            // Damage is clamped to 0-1000 and then rounded to an int, so a pick of 48.6 from
            // "25-75" is returned as 49.
            return Mathf.RoundToInt(PickConfiguredFloat(ExplosionDamageRange, 50f, 50f, 0f, 1000f, "Explosion damage", out report));
        }

        public static float PickKnockbackRadius(out string report)
        {
            return PickConfiguredFloat(KnockbackRadiusRange, 0.8f, 0.8f, 0f, 100f, "Knockback radius", out report);
        }

        public static int PickKnockbackStrength(out string report)
        {
            return Mathf.RoundToInt(PickConfiguredFloat(KnockbackStrengthRange, 100f, 100f, 0f, 5000f, "Knockback strength", out report));
        }

        public static float PickKnockbackUpwardsModifier(out string report)
        {
            return PickConfiguredFloat(KnockbackUpwardsModifierRange, 2f, 2f, 0f, 100f, "Knockback upwards modifier", out report);
        }

        /// <summary>
        /// Shared path for the non-fuse picks: parse the range, fall back to a uniform pick between
        /// the fallback bounds on failure, clamp, and prefix the report with the label, as in
        /// "Knockback radius: Selected fixed ...".
        /// </summary>
        private static float PickConfiguredFloat(string rawValue, float fallbackMinimum, float fallbackMaximum, float clampMinimum, float clampMaximum, string label, out string report)
        {
            float selectedValue;
            string pickReport;

            if (!TryPickFloatFromRange(rawValue, fallbackMinimum, fallbackMaximum, clampMinimum, clampMaximum, out selectedValue, out pickReport))
            {
                selectedValue = UnityEngine.Random.Range(fallbackMinimum, fallbackMaximum);
            }

            selectedValue = Mathf.Clamp(selectedValue, clampMinimum, clampMaximum);
            report = label + ": " + pickReport;
            return selectedValue;
        }

        /// <summary>
        /// Returns true only when the text parsed. On every false path, selectedValue already holds
        /// a fallback pick and report explains why.
        /// </summary>
        private static bool TryPickFloatFromRange(string rawValue, float fallbackMinimum, float fallbackMaximum, float clampMinimum, float clampMaximum, out float selectedValue, out string report)
        {
            selectedValue = 0f;
            report = "";

            if (string.IsNullOrWhiteSpace(rawValue))
            {
                selectedValue = UnityEngine.Random.Range(fallbackMinimum, fallbackMaximum);
                report = "Range was blank. Used fallback range " + fallbackMinimum + "-" + fallbackMaximum + ".";
                return false;
            }

            // En and em dashes are turned into hyphens, so ranges typed with either still split.
            string cleaned = rawValue.Trim().Replace("–", "-").Replace("—", "-");
            // Because empty entries are removed, a leading minus is lost: "-5" splits to one part
            // and reads as 5, and "3-" reads as the single value 3.
            string[] parts = cleaned.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 1)
            {
                float fixedValue;

                if (!TryParseFloat(parts[0], out fixedValue))
                {
                    selectedValue = UnityEngine.Random.Range(fallbackMinimum, fallbackMaximum);
                    report = "Could not parse single fuse value: " + rawValue;
                    return false;
                }

                selectedValue = Mathf.Clamp(fixedValue, clampMinimum, clampMaximum);
                report = "Selected fixed fuse value " + selectedValue.ToString("0.###") + " from config value " + rawValue + ".";
                return true;
            }

            // Only the first two parts are used, so "1-2-3" picks from 1 to 2.
            if (parts.Length >= 2)
            {
                float minimum;
                float maximum;

                if (!TryParseFloat(parts[0], out minimum) || !TryParseFloat(parts[1], out maximum))
                {
                    selectedValue = UnityEngine.Random.Range(fallbackMinimum, fallbackMaximum);
                    report = "Could not parse fuse range: " + rawValue;
                    return false;
                }

                minimum = Mathf.Clamp(minimum, clampMinimum, clampMaximum);
                maximum = Mathf.Clamp(maximum, clampMinimum, clampMaximum);

                // Both bounds are clamped first, then swapped if reversed, so "10-2" becomes 2-10.
                if (maximum < minimum)
                {
                    float swapValue = minimum;
                    minimum = maximum;
                    maximum = swapValue;
                }

                // Equal bounds such as "5-5" return the value directly instead of calling
                // Random.Range.
                selectedValue = Mathf.Approximately(minimum, maximum)
                    ? minimum
                    : UnityEngine.Random.Range(minimum, maximum);

                report = "Selected random fuse value " + selectedValue.ToString("0.###") + " from range " + minimum.ToString("0.###") + "-" + maximum.ToString("0.###") + ".";
                return true;
            }

            // Reached when the trimmed text is only dashes, such as "-" or "--", which split into
            // zero parts.
            selectedValue = UnityEngine.Random.Range(fallbackMinimum, fallbackMaximum);
            report = "Fuse range had no usable parts: " + rawValue;
            return false;
        }

        /// <summary>
        /// Tries the invariant culture first so "0.5" parses on any system locale. It then tries
        /// the current culture, so under a comma-decimal locale "0,5" can still be accepted.
        /// </summary>
        internal static bool TryParseFloat(string value, out float result)
        {
            if (float.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                return true;
            }

            return float.TryParse(value.Trim(), out result);
        }
    }
}
