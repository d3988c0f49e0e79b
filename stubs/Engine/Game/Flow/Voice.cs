// Stand-in for the game's voice and text-to-speech classes: plain, holds values; not the real game.
using System.Runtime.CompilerServices;
using Strobotnik.Klattersynth;
using UnityEngine;

public class PlayerVoiceChat : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public TTSVoice ttsVoice;
    public float clipLoudnessTTS;
    public float overridePitchMultiplier = 1f;
    public float overridePitchTimer;
    public bool overridePitchActive;

    private void Update()
    {
        Speech speech = ttsVoice != null ? ttsVoice.activeVoice : null;
        clipLoudnessTTS = speech != null && speech.talking ? speech.getCurrentLoudness() : 0f;
        if (overridePitchActive && overridePitchTimer > 0f && (overridePitchTimer -= Time.deltaTime) <= 0f)
        {
            OverridePitchCancel();
        }
    }

    public void OverridePitch(float pitchMultiplier, float attack, float sustain, float release, float pitchRandom = 0f, float pitchRandomSpeed = 0f)
    {
        overridePitchMultiplier = pitchMultiplier;
        overridePitchTimer = attack + sustain + release;
        overridePitchActive = true;
        if (ttsVoice != null && ttsVoice.audioSource != null)
        {
            ttsVoice.audioSource.pitch = pitchMultiplier;
        }
    }

    public void OverridePitchCancel()
    {
        overridePitchMultiplier = 1f;
        overridePitchTimer = 0f;
        overridePitchActive = false;
        if (ttsVoice != null && ttsVoice.audioSource != null)
        {
            ttsVoice.audioSource.pitch = 1f;
        }
    }
}

public class TTSVoice : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public AudioSource audioSource;
    public Speech voiceDefault;
    public Speech voiceCrouch;
    public Speech activeVoice;
    public bool isSpeaking;
    public bool isPlayerAvatarDisabledPrev;
    public float noClipLoudnessTimer;
    public string voiceText = "";
    public float voiceTextTime;

    private void Awake()
    {
        if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
        }
    }

    public void TTSSpeakNow(string text, bool crouch, string locale = "en-US")
    {
        Speech speech = crouch && voiceCrouch != null ? voiceCrouch : voiceDefault;
        if (speech == null)
        {
            speech = GetComponentInChildren<Speech>(true);
        }
        activeVoice = speech;
        if (speech == null || string.IsNullOrEmpty(text))
        {
            return;
        }
        speech.speak(text);
        isSpeaking = true;
    }

    public void VoiceText(string text, float time)
    {
        voiceText = text ?? "";
        voiceTextTime = time;
    }

    public void StopAndClearVoice()
    {
        if (activeVoice != null)
        {
            activeVoice.stop(true);
        }
        isSpeaking = false;
        voiceText = "";
        noClipLoudnessTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (playerAvatar != null)
        {
            if (playerAvatar.isDisabled != isPlayerAvatarDisabledPrev)
            {
                isPlayerAvatarDisabledPrev = playerAvatar.isDisabled;
                StopAndClearVoice();
            }
            PlayerVoiceChat voiceChat = playerAvatar.voiceChat;
            if (voiceChat != null && isSpeaking)
            {
                noClipLoudnessTimer = voiceChat.clipLoudnessTTS > 0.001f ? 0f : noClipLoudnessTimer + Time.deltaTime;
            }
        }
        isSpeaking = activeVoice != null && activeVoice.talking;
    }
}

public static class TTSPronunciation
{
    public static string ResolveLocale(ref string message, string locale)
    {
        message = message ?? "";
        return string.IsNullOrEmpty(locale) ? "en-US" : locale;
    }
}

public class AudioLowPassLogic : MonoBehaviour
{
    public bool Fetch;
    public float Volume = 1f;
    public AudioSource audioSource;
    public float volumeBase = 1f;

    public void Setup()
    {
        audioSource = GetComponent<AudioSource>();
        if (audioSource != null)
        {
            volumeBase = audioSource.volume;
        }
        Fetch = false;
    }

    private void Update()
    {
        if (audioSource != null)
        {
            audioSource.volume = volumeBase * Mathf.Clamp01(Volume);
        }
    }
}

public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance;
    public string ttsLocaleCode = "en-US";

    private void Awake()
    {
        instance = this;
    }

    public string TTSLocaleGetCode()
    {
        return ttsLocaleCode;
    }
}
