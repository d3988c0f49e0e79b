/*
 * Holds the tuning for the Discombobulate event. Most values are fixed constants exposed through
 * read-only static properties. Three settings come from BepInEx config entries: camera effects on
 * or off, look smoothing and voice pitch pulse speed. BindConfigs creates those entries; until it
 * runs the fields are null and the three properties return built-in defaults of true, 0.08 and
 * 1.35. GetVoicePitch and GetPupilSize turn a 0–1 pulse value into a point between the fixed
 * minimum and maximum.
 */
using UnityEngine;
using BepInEx.Configuration;

namespace RepoTwitchIntegration
{
    internal static class RtiDiscombobulateEventOptions
    {
        /// <summary>
        /// These are fixed tuning values with no config entry. Each constant is read only by the
        /// matching public property below, so editing one here changes what every caller of that
        /// property gets.
        /// </summary>
        private const float InternalZoomBase = 62f;
        private const float InternalZoomPulseStrength = 2.0f;
        private const float InternalZoomPulseSpeed = 2.0f;

        private const float InternalSaturationBase = 42f;
        private const float InternalSaturationPulseStrength = 12f;

        private const float InternalChromaticAberration = 65f;

        private const float InternalLensDistortionBase = 18f;
        private const float InternalLensDistortionPulseStrength = 15f;
        private const float InternalLensDistortionPulseSpeed = 3.0f;

        private const float InternalMotionBlurStrength = 0.35f;
        private const float InternalBlurStrength = 0.35f;

        /// <summary>
        /// The pupil and voice pitch limits are the lerp endpoints for GetPupilSize and
        /// GetVoicePitch. Keep each minimum below its maximum so that a rising pulse keeps
        /// producing a rising result.
        /// </summary>
        private const float InternalPupilMinimumSize = 1.25f;
        private const float InternalPupilMaximumSize = 3.0f;
        private const float InternalPupilPulseSpeed = 2.2f;

        private const float InternalVoicePitchMinimum = 0.62f;
        private const float InternalVoicePitchMaximum = 1.30f;

        private const float InternalHeadTiltStrength = 8f;
        private const float InternalHeadTiltSpeed = 2.4f;

        private const string InternalCursorArrowLeftAssetName = "ArrowLeft";
        private const string InternalCursorArrowRightAssetName = "ArrowRight";
        private const float InternalCursorArrowsCentreOffsetX = 0f;
        private const float InternalCursorArrowsCentreOffsetY = 0f;
        private const float InternalCursorArrowHorizontalOffset = 110f;
        private const float InternalCursorArrowVerticalOffset = 0f;
        private const float InternalCursorArrowSize = 200f;
        /// <summary>
        /// Color is a struct, so it cannot be const. Static readonly gives the same fixed value,
        /// and the property hands each caller its own copy of it.
        /// </summary>
        private static readonly Color InternalCursorArrowAccentColor = new Color(1.0f, 0.22f, 0.32f, 1f);
        private const float InternalCursorArrowBaseOpacity = 0.10f;
        private const float InternalCursorArrowActiveOpacity = 0.78f;
        private const float InternalCursorArrowActiveScale = 1.45f;
        private const float InternalCursorArrowMouseVelocityForFullPulse = 1.25f;
        private const float InternalCursorArrowEaseInSeconds = 0.20f;
        private const float InternalCursorArrowEaseOutSeconds = 0.75f;
        private const float InternalCursorArrowGlowOpacity = 0.40f;
        private const float InternalCursorArrowGlowScale = 1.10f;
        private const float InternalCursorArrowScanlineOpacity = 0.25f;
        private const float InternalCursorArrowScanlineSpeed = 0.35f;

        /// <summary>
        /// These stay null until BindConfigs assigns them. Every property that reads them goes
        /// through ?. and ??, so it still returns a value before binding.
        /// </summary>
        private static ConfigEntry<bool> cameraEffectsEnabledConfig;
        private static ConfigEntry<float> cameraLookSmoothingConfig;
        private static ConfigEntry<float> voicePitchPulseSpeedConfig;

        public static bool CameraEffectsEnabled => cameraEffectsEnabledConfig?.Value ?? true;
        /// <summary>
        /// The result is clamped to 0–0.95 whatever the config file holds, so a stored 1.2 reads as
        /// 0.95 and a negative value reads as 0. Before binding it reads 0.08.
        /// </summary>
        public static float CameraLookSmoothing => Mathf.Clamp(cameraLookSmoothingConfig?.Value ?? 0.08f, 0f, 0.95f);

        public static float ZoomBase => InternalZoomBase;
        public static float ZoomPulseStrength => InternalZoomPulseStrength;
        public static float ZoomPulseSpeed => InternalZoomPulseSpeed;

        public static float SaturationBase => InternalSaturationBase;
        public static float SaturationPulseStrength => InternalSaturationPulseStrength;

        public static float ChromaticAberration => InternalChromaticAberration;

        public static float LensDistortionBase => InternalLensDistortionBase;
        public static float LensDistortionPulseStrength => InternalLensDistortionPulseStrength;
        public static float LensDistortionPulseSpeed => InternalLensDistortionPulseSpeed;

        public static float MotionBlurStrength => InternalMotionBlurStrength;
        public static float BlurStrength => InternalBlurStrength;

        public static float PupilMinimumSize => InternalPupilMinimumSize;
        public static float PupilMaximumSize => InternalPupilMaximumSize;
        public static float PupilPulseSpeed => InternalPupilPulseSpeed;

        public static float VoicePitchMinimum => InternalVoicePitchMinimum;
        public static float VoicePitchMaximum => InternalVoicePitchMaximum;
        /// <summary>
        /// Before binding this reads 1.35. After binding the stored value is clamped to 0–30, so a
        /// stored -2 reads as 0 and 45 reads as 30.
        /// </summary>
        public static float VoicePitchPulseSpeed => Mathf.Clamp(voicePitchPulseSpeedConfig?.Value ?? 1.35f, 0.0f, 30.0f);

        public static float HeadTiltStrength => InternalHeadTiltStrength;
        public static float HeadTiltSpeed => InternalHeadTiltSpeed;

        /// <summary>
        /// These switches are hard-coded and have no config entry: the arrows are always on and
        /// never follow the mouse position.
        /// </summary>
        public static bool CursorArrowsEnabled => true;
        public static string CursorArrowLeftAssetName => InternalCursorArrowLeftAssetName;
        public static string CursorArrowRightAssetName => InternalCursorArrowRightAssetName;
        public static bool CursorArrowsFollowMousePosition => false;
        public static float CursorArrowsCentreOffsetX => InternalCursorArrowsCentreOffsetX;
        public static float CursorArrowsCentreOffsetY => InternalCursorArrowsCentreOffsetY;
        public static float CursorArrowHorizontalOffset => InternalCursorArrowHorizontalOffset;
        public static float CursorArrowVerticalOffset => InternalCursorArrowVerticalOffset;
        public static float CursorArrowSize => InternalCursorArrowSize;
        public static float CursorArrowBaseOpacity => InternalCursorArrowBaseOpacity;
        public static float CursorArrowActiveOpacity => InternalCursorArrowActiveOpacity;
        public static float CursorArrowActiveScale => InternalCursorArrowActiveScale;
        public static float CursorArrowMouseVelocityForFullPulse => InternalCursorArrowMouseVelocityForFullPulse;
        public static float CursorArrowEaseInSeconds => InternalCursorArrowEaseInSeconds;
        public static float CursorArrowEaseOutSeconds => InternalCursorArrowEaseOutSeconds;
        public static float CursorArrowGlowOpacity => InternalCursorArrowGlowOpacity;
        public static float CursorArrowGlowScale => InternalCursorArrowGlowScale;
        public static float CursorArrowScanlineOpacity => InternalCursorArrowScanlineOpacity;
        public static float CursorArrowScanlineSpeed => InternalCursorArrowScanlineSpeed;
        public static Color CursorArrowAccentColor => InternalCursorArrowAccentColor;

        /// <summary>
        /// The pulse is clamped before the lerp, so inputs outside 0–1 pin to the ends. A pulse of
        /// 0.5 gives 0.62 + 0.5 × 0.68 = 0.96, and 1.7 gives 1.30.
        /// </summary>
        public static float GetVoicePitch(float pulse01)
        {
            return Mathf.Lerp(VoicePitchMinimum, VoicePitchMaximum, Mathf.Clamp01(pulse01));
        }

        /// <summary>
        /// This uses the same clamp-then-lerp as GetVoicePitch over 1.25–3.0. A pulse of 0.5 gives
        /// 2.125, and -0.3 gives 1.25.
        /// </summary>
        public static float GetPupilSize(float pulse01)
        {
            return Mathf.Lerp(PupilMinimumSize, PupilMaximumSize, Mathf.Clamp01(pulse01));
        }

        /// <summary>
        /// Creates the three config entries under the "Event - Discombobulate" section through
        /// ConfigFileOrderManager.Bind. Call it with the plugin's ConfigFile before reading the
        /// properties if user settings should apply. Calling it again replaces the stored entry
        /// references.
        /// </summary>
        public static void BindConfigs(ConfigFile config)
        {
            cameraEffectsEnabledConfig = ConfigFileOrderManager.Bind(
                config,
                "Event - Discombobulate",
                "Camera Effects",
                true,
                "If enabled, Discombobulate applies camera zoom, saturation, chromatic aberration, lens distortion, motion blur, and blur. If disabled, the look inversion, camera drag, pupil, voice, and head-tilt effects still run.");

            cameraLookSmoothingConfig = ConfigFileOrderManager.Bind(
                config,
                "Event - Discombobulate",
                "Camera Look Smoothing",
                0.08f,
                new ConfigDescription(
                    "Small delayed smoothing applied to camera look while Discombobulate is active. 0 disables smoothing; higher values add more lag/inertia without directly reducing look sensitivity. Keep this low to avoid making the camera feel unresponsive."));

            // The bound default here is 2, which is what a fresh config file holds. The 1.35 in
            // VoicePitchPulseSpeed applies only while this field is still null.
            voicePitchPulseSpeedConfig = ConfigFileOrderManager.Bind(
                config,
                "Event - Discombobulate",
                "Voice Pitch Pulse Speed",
                2f,
                new ConfigDescription(
                    "Frequency of the voice pitch sine wave."));
        }
    }
}
