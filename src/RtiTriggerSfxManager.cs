/*
 * Plays short synthesized notification tones when a trigger succeeds, one tone per category: boon,
 * event or enemy. BindConfigs registers an enabled flag and a 0–100 volume for each category.
 * TryGetSettings maps a category to those settings plus the tone parameters. Clips are synthesized
 * on demand by BuildNotificationClip and cached under a key built from the name and the
 * parameters, and PrewarmResources fills that cache ahead of time. Each play creates a hidden
 * temporary GameObject with a non-spatial AudioSource, which is destroyed after the clip ends.
 * Local results are mapped to a category by GetSfxCategoryForResult, while network callers pass a
 * category string directly.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Extra configurable SFX for trigger notifications.
    /// These are generated in-process instead of stored as mp3/wav assets.
    /// </summary>
    internal static class RtiTriggerSfxManager
    {
        private const string Section = "Trigger SFX Options";
        private const int SampleRate = 44100;

        private const string CategoryBoon = "boon";
        private const string CategoryEvent = "event";
        private const string CategoryEnemy = "enemy";

        /// <summary>
        /// Holds clips keyed by the strings built in GetOrCreateNotificationClip, compared ignoring
        /// case. The random variation is baked into a clip when it is built, so a cached clip
        /// repeats the same variation. Only the pitch changes from one play to the next.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> CachedNotificationClips = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);

        private static ConfigEntry<bool> boonEnabledConfig;
        private static ConfigEntry<int> boonVolumeConfig;

        private static ConfigEntry<bool> eventEnabledConfig;
        private static ConfigEntry<int> eventVolumeConfig;

        private static ConfigEntry<bool> enemySpawnEnabledConfig;
        private static ConfigEntry<int> enemySpawnVolumeConfig;

        /// <summary>
        /// Until this runs, the config fields are null, and TryGetSettings falls back to enabled
        /// true and volume 20 for every category.
        /// </summary>
        public static void BindConfigs(ConfigFile config)
        {
            boonEnabledConfig = ConfigFileOrderManager.Bind(
                config,
                Section,
                "Boon SFX Enabled",
                true,
                "If enabled, a subtle generated notification sound plays when a boon is successfully triggered."
            );

            boonVolumeConfig = ConfigFileOrderManager.Bind(
                config,
                Section,
                "Boon SFX Volume",
                20,
                new ConfigDescription(
                    "Volume for the generated boon trigger notification sound. 0 is silent, 100 is full volume.",
                    null
                )
            );

            eventEnabledConfig = ConfigFileOrderManager.Bind(
                config,
                Section,
                "Event SFX Enabled",
                true,
                "If enabled, a subtle generated notification sound plays when an event is successfully triggered."
            );

            eventVolumeConfig = ConfigFileOrderManager.Bind(
                config,
                Section,
                "Event SFX Volume",
                20,
                new ConfigDescription(
                    "Volume for the generated event trigger notification sound. 0 is silent, 100 is full volume.",
                    null
                )
            );

            enemySpawnEnabledConfig = ConfigFileOrderManager.Bind(
                config,
                Section,
                "Enemy Spawn SFX Enabled",
                true,
                "If enabled, a subtle generated notification sound plays when an enemy spawn is successfully triggered."
            );

            enemySpawnVolumeConfig = ConfigFileOrderManager.Bind(
                config,
                Section,
                "Enemy Spawn SFX Volume",
                20,
                new ConfigDescription(
                    "Volume for the generated enemy spawn trigger notification sound. 0 is silent, 100 is full volume.",
                    null
                )
            );
        }

        /// <summary>
        /// Synthesizes each category's clip ahead of time, so the first play does not pay the
        /// generation cost. The enabled and volume settings are ignored here, so clips are cached
        /// even for disabled categories.
        /// </summary>
        internal static void PrewarmResources()
        {
            string[] sfx = {
                CategoryBoon,
                CategoryEvent,
                CategoryEnemy
            };

            foreach (string sound in sfx) {
                if (!TryGetSettings(
                        sound,
                        out _,
                        out _,
                        out float duration,
                        out float startFrequency,
                        out float endFrequency,
                        out float accentFrequency,
                        out float bendAmount,
                        out string displayName)) {
                    continue;
                }

                GetOrCreateNotificationClip(
                    displayName,
                    duration,
                    startFrequency,
                    endFrequency,
                    accentFrequency,
                    bendAmount
                );
            }
        }

        public static void PlayForTriggerResult(TriggerResult result)
        {
            string category = GetSfxCategoryForResult(result);

            PlayForCategory(
                category,
                "local trigger result"
            );
        }

        public static void PlayForNetworkCategory(string category)
        {
            PlayForCategory(
                category,
                "network trigger result"
            );
        }

        /// <summary>
        /// A non-blank DisplayResultTypeOverride is tried first. If it is not a known category,
        /// ResultType is checked next. For example, an override of "boss" with ResultType "enemy"
        /// yields "enemy". A null result or no match returns "", which PlayForCategory treats as
        /// nothing to play.
        /// </summary>
        public static string GetSfxCategoryForResult(TriggerResult result)
        {
            if (result == null) {
                return "";
            }

            string displayType = string.IsNullOrWhiteSpace(result.DisplayResultTypeOverride)
                ? result.ResultType
                : result.DisplayResultTypeOverride;

            if (string.Equals(displayType, CategoryBoon, StringComparison.OrdinalIgnoreCase)) {
                return CategoryBoon;
            }

            if (string.Equals(displayType, CategoryEvent, StringComparison.OrdinalIgnoreCase)) {
                return CategoryEvent;
            }

            if (string.Equals(displayType, CategoryEnemy, StringComparison.OrdinalIgnoreCase)) {
                return CategoryEnemy;
            }

            if (string.Equals(result.ResultType, CategoryBoon, StringComparison.OrdinalIgnoreCase)) {
                return CategoryBoon;
            }

            if (string.Equals(result.ResultType, CategoryEvent, StringComparison.OrdinalIgnoreCase)) {
                return CategoryEvent;
            }

            if (string.Equals(result.ResultType, CategoryEnemy, StringComparison.OrdinalIgnoreCase)) {
                return CategoryEnemy;
            }

            return "";
        }

        /// <summary>
        /// Returns silently for a blank or unknown category, a disabled category, or a volume that
        /// clamps to 0.
        /// </summary>
        private static void PlayForCategory(string category, string context)
        {
            if (string.IsNullOrWhiteSpace(category)) {
                return;
            }

            if (!TryGetSettings(
                    category,
                    out bool enabled,
                    out int volume,
                    out float duration,
                    out float startFrequency,
                    out float endFrequency,
                    out float accentFrequency,
                    out float bendAmount,
                    out string displayName)) {
                return;
            }

            volume = Mathf.Clamp(volume, 0, 100);

            if (!enabled || volume <= 0) {
                return;
            }

            try
            {
                AudioClip clip = GetOrCreateNotificationClip(
                    displayName,
                    duration,
                    startFrequency,
                    endFrequency,
                    accentFrequency,
                    bendAmount
                );

                if (clip == null) {
                    return;
                }

                // Each play gets its own object and source, so overlapping notifications do not
                // cut each other off.
                GameObject sfxObject = new GameObject("RTI Trigger SFX - " + displayName);
                sfxObject.hideFlags = HideFlags.HideAndDontSave;

                AudioSource source = sfxObject.AddComponent<AudioSource>();
                source.clip = clip;
                // The 0.38 factor caps loudness. For example, volume 20 gives 0.2 × 0.38 = 0.076.
                source.volume = Mathf.Clamp01(volume / 100f) * 0.38f;
                // Pitch also changes playback speed. The 0.35 s added to the destroy delay below
                // covers the slowest case: a 0.22 s clip at pitch 0.97 lasts about 0.227 s.
                source.pitch = UnityEngine.Random.Range(0.97f, 1.04f);
                source.spatialBlend = 0f;
                source.playOnAwake = false;
                source.loop = false;
                source.dopplerLevel = 0f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.Play();

                UnityEngine.Object.Destroy(
                    sfxObject,
                    clip.length + 0.35f
                );

                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value) {
                    Plugin.Log.LogInfo(
                        "Played generated trigger SFX:\n" +
                        "  Category: " + category + "\n" +
                        "  Context: " + context + "\n" +
                        "  Volume: " + volume + "\n" +
                        "  Pitch: " + source.pitch.ToString("0.###")
                    );
                }
            }
            catch (Exception ex)
            {
                // Playback failures are swallowed, and they are logged only when extended logging
                // is on.
                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value) {
                    Plugin.Log.LogWarning(
                        "Could not play generated trigger SFX: " +
                        ex.Message
                    );
                }
            }
        }

        /// <summary>
        /// Returns false for an unknown category, leaving the generic defaults in the out values.
        /// The ?.Value fallbacks apply when BindConfigs has not run.
        /// </summary>
        private static bool TryGetSettings(
            string category,
            out bool enabled,
            out int volume,
            out float duration,
            out float startFrequency,
            out float endFrequency,
            out float accentFrequency,
            out float bendAmount,
            out string displayName)
        {
            enabled = false;
            volume = 0;

            duration = 0.18f;
            startFrequency = 600f;
            endFrequency = 700f;
            accentFrequency = 900f;
            bendAmount = 20f;
            displayName = "Trigger";

            if (string.Equals(category, CategoryBoon, StringComparison.OrdinalIgnoreCase)) {
                enabled = boonEnabledConfig?.Value ?? true;
                volume = boonVolumeConfig?.Value ?? 20;

                // Calm, curious, closer to "question/choice" than alert.
                // A slightly higher opening, gentle rise, soft octave sparkle.
                duration = 0.20f;
                startFrequency = 570f;
                endFrequency = 735f;
                accentFrequency = 930f;
                bendAmount = 28f;
                displayName = "Boon";

                return true;
            }

            if (string.Equals(category, CategoryEvent, StringComparison.OrdinalIgnoreCase)) {
                enabled = eventEnabledConfig?.Value ?? true;
                volume = eventVolumeConfig?.Value ?? 20;

                // Calm, exploratory, falling away from an opening question mark.
                // Intentionally feels like "something teasing is happening" rather than "warning".
                duration = 0.22f;
                startFrequency = 430f;
                endFrequency = 335f;
                accentFrequency = 520f;
                bendAmount = -24f;
                displayName = "Event";

                return true;
            }

            // Enemy spawns reuse the event tone parameters and differ only in displayName. Because
            // the name is part of the cache key, they still get a separate cached clip.
            if (string.Equals(category, CategoryEnemy, StringComparison.OrdinalIgnoreCase)) {
                enabled = enemySpawnEnabledConfig?.Value ?? true;
                volume = enemySpawnVolumeConfig?.Value ?? 20;

                duration = 0.22f;
                startFrequency = 430f;
                endFrequency = 335f;
                accentFrequency = 520f;
                bendAmount = -24f;
                displayName = "Enemy Spawn";

                return true;
            }

            return false;
        }

        private static AudioClip GetOrCreateNotificationClip(
            string displayName,
            float duration,
            float startFrequency,
            float endFrequency,
            float accentFrequency,
            float bendAmount)
        {
            // A blank name is stored under "Trigger", both in the cache key and in the clip name.
            string cleanName = string.IsNullOrWhiteSpace(displayName)
                ? "Trigger"
                : displayName;

            // The invariant culture with three decimals keeps the key identical across system
            // locales, because the decimal separator does not change.
            string cacheKey =
                cleanName + "|" +
                duration.ToString("0.###", CultureInfo.InvariantCulture) + "|" +
                startFrequency.ToString("0.###", CultureInfo.InvariantCulture) + "|" +
                endFrequency.ToString("0.###", CultureInfo.InvariantCulture) + "|" +
                accentFrequency.ToString("0.###", CultureInfo.InvariantCulture) + "|" +
                bendAmount.ToString("0.###", CultureInfo.InvariantCulture);

            // A clip that Unity has destroyed compares equal to null, so it is rebuilt and the
            // entry is overwritten.
            if (CachedNotificationClips.TryGetValue(cacheKey, out AudioClip existingClip) && existingClip != null) {
                return existingClip;
            }

            AudioClip newClip = BuildNotificationClip(
                cleanName,
                duration,
                startFrequency,
                endFrequency,
                accentFrequency,
                bendAmount
            );

            CachedNotificationClips[cacheKey] = newClip;

            return newClip;
        }

        private static AudioClip BuildNotificationClip(
            string displayName,
            float duration,
            float startFrequency,
            float endFrequency,
            float accentFrequency,
            float bendAmount)
        {
            // Limits clips to 0.08–0.5 s. For example, 0.22 s at 44100 Hz gives about 9702 mono
            // samples. The count never falls below 64.
            duration = Mathf.Clamp(
                duration,
                0.08f,
                0.50f
            );

            int sampleCount = Mathf.Max(
                64,
                Mathf.CeilToInt(SampleRate * duration)
            );

            float[] samples = new float[sampleCount];

            // Random starting phases for the body and accent tones make each generated clip begin
            // slightly differently.
            float phase = UnityEngine.Random.Range(
                0f,
                Mathf.PI * 2f
            );

            float accentPhase = UnityEngine.Random.Range(
                0f,
                Mathf.PI * 2f
            );

            // Small variation between clips so repeated boon/event SFX do not feel too mechanical.
            float variation = UnityEngine.Random.Range(-0.06f, 0.06f);
            float variationScale = UnityEngine.Random.Range(0.96f, 1.04f);

            for (int i = 0; i < sampleCount; i++)
            {
                // Progress runs from 0 up to just under 1 across the clip and drives every shape
                // below.
                float time = (float)i / SampleRate;
                float progress = Mathf.Clamp01(time / duration);

                // Gentle frequency movement rather than a retro blip.
                float eased = Mathf.SmoothStep(0f, 1f, progress);

                // The bend peaks at the midpoint, where sin(π·0.5) = 1. For boon, the midpoint
                // frequency is about lerp(570, 735, 0.5) + 28 = 680.5 Hz before the random
                // variation.
                float bendShape =
                    Mathf.Sin(progress * Mathf.PI) *
                    bendAmount *
                    (1f + variation);

                float baseFrequency = Mathf.Lerp(
                    startFrequency,
                    endFrequency,
                    eased
                ) + bendShape;

                // Keeps the body tone at 80 Hz or above, even with a large negative bend.
                baseFrequency = Mathf.Max(
                    80f,
                    baseFrequency
                );

                // Accumulating phase sample by sample, instead of computing sin(2πft), keeps the
                // waveform continuous while the frequency glides.
                phase +=
                    (Mathf.PI * 2f * baseFrequency) /
                    SampleRate;

                accentPhase +=
                    (Mathf.PI * 2f * accentFrequency * variationScale) /
                    SampleRate;

                float envelope = BuildSoftEnvelope(progress);

                float body = Mathf.Sin(phase);

                // A tiny second tone later in the clip adds clarity without becoming a bell.
                float accentGate =
                    Mathf.SmoothStep(
                        0f,
                        1f,
                        Mathf.InverseLerp(
                            0.34f,
                            0.52f,
                            progress
                        )
                    );

                float accentTailGate =
                    1f - Mathf.SmoothStep(
                        0f,
                        1f,
                        Mathf.InverseLerp(
                            0.62f,
                            1.0f,
                            progress
                        )
                    );

                // The accent fades in between 34% and 52% of the clip, stays full until 62%, then
                // fades out to zero at the end.
                float accentGain = accentGate * accentTailGate;

                float accent =
                    Mathf.Sin(accentPhase) *
                    accentGain;

                // The weights 0.72 and 0.28 sum to 1, and the envelope is at most 1, so the peak
                // absolute sample is 0.42, well inside the -1 to 1 range.
                float sample =
                    (
                        body * 0.72f +
                        accent * 0.28f
                    ) *
                    envelope *
                    0.42f;

                samples[i] = sample;
            }

            // Creates a single-channel, non-streamed clip at the shared sample rate, with the
            // samples written immediately below.
            AudioClip clip = AudioClip.Create(
                "RTI Generated " + displayName + " Trigger SFX",
                sampleCount,
                1,
                SampleRate,
                false
            );

            // HideAndDontSave keeps the cached clip out of the hierarchy and out of saved scenes.
            clip.hideFlags = HideFlags.HideAndDontSave;
            clip.SetData(samples, 0);

            return clip;
        }

        /// <summary>
        /// Rises from 0 to 1 over the first 6% of the clip, holds at 1 until 58%, then falls
        /// smoothly to 0 at the end, so there are no clicks at either edge.
        /// </summary>
        private static float BuildSoftEnvelope(float progress)
        {
            // Very fast rounded attack, no hard click.
            float attack = Mathf.SmoothStep(
                0f,
                1f,
                Mathf.InverseLerp(
                    0f,
                    0.06f,
                    progress
                )
            );

            // Long rounded decay over the last part of the clip.
            float decay = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.58f, 1f, progress));

            return Mathf.Clamp01(
                attack * decay
            );
        }
    }
}
