/*
 * Plays the local effects for a teleport: boon VFX plus a short synthesized whoosh at both the
 * departure and arrival points. The sound is one mono AudioClip built from a sine sweep on first
 * use and then cached. Each playback creates a temporary positioned AudioSource object that
 * destroys itself after the clip ends.
 */
using UnityEngine;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Local presentation for the randomteleport event: boon VFX at both ends
    /// through RepoBoonPresentation and a procedurally generated teleport sound.
    /// </summary>
    internal static class RtiTeleportPresentation
    {
        private const int SampleRate = 44100;
        /// <summary>
        /// At 44100 Hz, 0.35 seconds rounds up to 15435 mono samples.
        /// </summary>
        private const float ClipDurationSeconds = 0.35f;

        private static AudioClip cachedTeleportClip;

        /// <summary>
        /// Builds the clip ahead of time so the first teleport does not pay for synthesis.
        /// </summary>
        internal static void PrewarmResources()
        {
            GetTeleportClip();
        }

        public static void PlayTeleportPresentation(
            Vector3 origin,
            Vector3 destination,
            int sfxVolume,
            string user,
            string triggerId,
            string source)
        {
            RepoBoonPresentation.PlayBoonVfxFromNetwork(origin, "teleport origin (" + source + ")", user, triggerId);
            RepoBoonPresentation.PlayBoonVfxFromNetwork(destination, "teleport destination (" + source + ")", user, triggerId);

            PlayTeleportSfx(origin, sfxVolume, "origin");
            PlayTeleportSfx(destination, sfxVolume, "destination");
        }

        private static void PlayTeleportSfx(Vector3 position, int sfxVolume, string phase)
        {
            // Volume is a 0 to 100 percentage; 0 or less skips playback, and 50 becomes an
            // AudioSource volume of 0.5.
            sfxVolume = Mathf.Clamp(sfxVolume, 0, 100);
            if (sfxVolume <= 0)
            {
                return;
            }

            AudioClip clip = GetTeleportClip();
            if (clip == null)
            {
                return;
            }

            GameObject sfxObject = new GameObject("RTI Teleport SFX " + phase);
            // The temporary object is hidden from the hierarchy and never saved with a scene.
            sfxObject.hideFlags = HideFlags.HideAndDontSave;
            sfxObject.transform.position = position;

            AudioSource source = sfxObject.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = sfxVolume / 100f;
            // Fully 3D sound that fades linearly from full volume at 2 units to silent at 25
            // units.
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 2f;
            source.maxDistance = 25f;
            source.loop = false;
            source.Play();

            // The object is destroyed 0.25 seconds after the clip length, about 0.6 seconds in
            // total, so playback finishes first.
            Object.Destroy(sfxObject, clip.length + 0.25f);
        }

        private static AudioClip GetTeleportClip()
        {
            if (cachedTeleportClip != null)
            {
                return cachedTeleportClip;
            }

            int sampleCount = Mathf.CeilToInt(SampleRate * ClipDurationSeconds);
            float[] samples = new float[sampleCount];

            for (int i = 0; i < sampleCount; i++)
            {
                // The pitch falls from 880 Hz to 180 Hz over the clip, and a half sine envelope
                // rises from 0 to full at the middle and falls back to 0 so the clip starts and
                // ends silent.
                float time = i / (float)SampleRate;
                float normalized = time / ClipDurationSeconds;

                // A small downward swipe with fade in/out. Placeholder only.
                float frequency = Mathf.Lerp(880f, 180f, normalized);
                float envelope = Mathf.Sin(normalized * Mathf.PI);
                // The 0.35 factor caps the peak amplitude.
                float value = Mathf.Sin(Mathf.PI * 2f * frequency * time) * envelope * 0.35f;
                samples[i] = value;
            }

            cachedTeleportClip = AudioClip.Create("RTI Teleport Placeholder SFX", sampleCount, 1, SampleRate, false);
            cachedTeleportClip.SetData(samples, 0);
            return cachedTeleportClip;
        }
    }
}
