// Stand-in for the Unity engine (UnityEngine, UnityEngine.Audio): AudioSource and AudioClip hold their values and
// keep a play position from the frame clock; no sound is made; not the real engine.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed class AudioClip : Object
    {
        private float[] data = new float[0];

        internal AudioClip(string clipName)
        {
            name = clipName;
        }

        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Unloaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip(name)
            {
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[System.Math.Max(0, lengthSamples * channels)],
                loadState = AudioDataLoadState.Loaded
            };
        }

        /// <summary>
        /// This always returns true and moves straight to Loaded, while Unity can pass through
        /// Loading first for clips that load in the background.
        /// </summary>
        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }

        /// <summary>
        /// This always returns true and silently drops any samples past the end of the clip, while
        /// Unity can return false when a clip's data cannot be set, for example a streamed clip.
        /// </summary>
        public bool SetData(float[] values, int offsetSamples)
        {
            int start = offsetSamples * channels;
            for (int i = 0; i < values.Length && start + i < data.Length; i++)
            {
                data[start + i] = values[i];
            }
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private Dictionary<AudioSourceCurveType, AnimationCurve> curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        private bool playing;
        private float startOffset;
        private float startedAt;

        public AudioClip clip { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public float panStereo { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }

        // The play position moves with unscaled time times pitch from where Play started.
        private float Position => playing ? startOffset + (Time.unscaledTime - startedAt) * Mathf.Abs(pitch) : startOffset;

        public bool isPlaying => playing && clip != null && (loop || Position < clip.length);

        public float time
        {
            get
            {
                if (!isPlaying)
                {
                    return playing ? 0f : startOffset;
                }
                float position = Position;
                return loop && clip.length > 0f ? position % clip.length : position;
            }
            set
            {
                playing = playing && isPlaying;
                startOffset = value;
                startedAt = Time.unscaledTime;
            }
        }

        public int timeSamples
        {
            get => clip == null ? 0 : (int)(time * clip.frequency);
            set => time = clip == null || clip.frequency <= 0 ? 0f : (float)value / clip.frequency;
        }

        public void Play()
        {
            // A source that is (or was) playing starts again from 0; a stopped one from the time set on it.
            startOffset = playing ? 0f : startOffset;
            startedAt = Time.unscaledTime;
            playing = true;
        }

        public void Stop()
        {
            playing = false;
            startOffset = 0f;
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves = new Dictionary<AudioSourceCurveType, AnimationCurve>(curves) { [type] = curve };
    }
}
