// Stand-in for Klattersynth (Strobotnik.Klattersynth), the game's speech synthesiser: keeps what it is asked to speak; makes no sound.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Strobotnik.Klattersynth
{
    public class SpeechSynth
    {
        public AudioSource audioSource;
        public bool useStreamingMode;
        public int sampleRate;
        public int msPerSpeechFrame;
        public int flutter;
        public float flutterSpeed;

        public void init(AudioSource audioSource, bool useStreamingMode, int sampleRate, int msPerSpeechFrame, int flutter, float flutterSpeed)
        {
            this.audioSource = audioSource;
            this.useStreamingMode = useStreamingMode;
            this.sampleRate = sampleRate;
            this.msPerSpeechFrame = msPerSpeechFrame;
            this.flutter = flutter;
            this.flutterSpeed = flutterSpeed;
        }
    }

    public class Speech : MonoBehaviour
    {
        private const float SecondsPerCharacter = 0.06f;

        public bool useStreamingMode = true;
        public int msPerSpeechFrame = 10;
        public int flutter = 10;
        public float flutterSpeed = 1f;
        public SpeechSynth speechSynth;
        public bool talking;
        public string spokenText = "";
        private float speakStartTime;

        public void speak(string text)
        {
            spokenText = text ?? "";
            speakStartTime = Time.time;
            talking = spokenText.Length > 0;
            VoiceText(spokenText, Time.time);
        }

        public void stop(bool clearQueue)
        {
            talking = false;
        }

        // Hands the spoken text to the game's voice in the parents (its word popups). src/ patches it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void VoiceText(string text, float time)
        {
            TTSVoice voice = GetComponentInParent<TTSVoice>();
            if (voice != null)
            {
                voice.VoiceText(text, time);
            }
        }

        /// <summary>
        /// Loudness is read from the text, not measured from audio as in Klattersynth: the
        /// character at the elapsed time (0.06 s each) gives 1 for a letter or digit, else 0.1. For
        /// example, 0.13 s after speak("hi!") the index is 2, '!', which gives 0.1.
        /// </summary>
        public float getCurrentLoudness()
        {
            if (!talking)
            {
                return 0f;
            }
            int index = Mathf.Clamp((int)((Time.time - speakStartTime) / SecondsPerCharacter), 0, spokenText.Length - 1);
            return char.IsLetterOrDigit(spokenText[index]) ? 1f : 0.1f;
        }

        private void Update()
        {
            if (talking && Time.time - speakStartTime >= spokenText.Length * SecondsPerCharacter)
            {
                talking = false;
            }
        }
    }
}
