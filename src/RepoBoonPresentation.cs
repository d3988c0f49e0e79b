/*
 * Spawns a short-lived boon beam effect at a fixed spot or following a player transform: a
 * vertical core and glow beam, two ground rings, spinning rays, rising motes, a spark burst and a
 * point light. The public Play methods work out a position and an optional follow target, then
 * call PlayGreenBoonBeamAtPosition or PlayGreenBoonBeamFollowingTransform. Those start a coroutine
 * that waits one frame, picks a palette from the context text and builds the object tree in
 * CreateGreenBoonBeamVfxObject. A controller component then animates the lines and light each
 * frame through an erupt phase and a fade phase, stops particle emission after the erupt phase,
 * and destroys the object at the end. Base materials and a generated soft texture are cached in
 * static fields and shared, while each effect gets its own tinted material copies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RepoTwitchIntegration
{
    public static class RepoBoonPresentation
    {
        /// <summary>
        /// Immutable colour set for one effect; the setters are private, so the only instances are
        /// the two static ones built here. Each property colours one part: material tints, the
        /// light, mote and spark start colours, the particle colour-over-lifetime keys, the two
        /// beams, the two rings and the spinning rays.
        /// </summary>
        private sealed class RtiBoonBeamVfxPalette
        {
            /// <summary>
            /// ObjectName names the root GameObject of each effect; LogName goes into the success
            /// and failure log lines.
            /// </summary>
            public string ObjectName { get; private set; } = "RTI Green Boon Beam VFX";
            public string LogName { get; private set; } = "green";

            public Color AdditiveMaterialColor { get; private set; }
            public Color SoftMaterialColor { get; private set; }
            public Color LightColor { get; private set; }

            public Color MoteStartColor { get; private set; }
            public Color MoteEndColor { get; private set; }

            public Color SparkStartColor { get; private set; }
            public Color SparkEndColor { get; private set; }

            public Color FadeStartColor { get; private set; }
            public Color FadeMiddleColor { get; private set; }
            public Color FadeEndColor { get; private set; }

            public Color CoreBeamStartColor { get; private set; }
            public Color CoreBeamEndColor { get; private set; }

            public Color GlowBeamStartColor { get; private set; }
            public Color GlowBeamEndColor { get; private set; }

            public Color GroundRingColor { get; private set; }
            public Color InnerRingColor { get; private set; }

            public Color RayStartColor { get; private set; }
            public Color RayEndColor { get; private set; }

            /// <summary>
            /// Default palette, used whenever a palette argument is null and whenever the context
            /// text matches no accelerate keyword.
            /// </summary>
            public static readonly RtiBoonBeamVfxPalette Green = new RtiBoonBeamVfxPalette
            {
                ObjectName = "RTI Green Boon Beam VFX",
                LogName = "green",

                AdditiveMaterialColor = new Color(0.55f, 1f, 0.35f, 0.92f),
                SoftMaterialColor = new Color(0.28f, 1f, 0.55f, 0.36f),
                LightColor = new Color(0.35f, 1f, 0.45f, 1f),

                MoteStartColor = new Color(0.35f, 1f, 0.45f),
                MoteEndColor = new Color(0.95f, 1f, 0.68f),

                SparkStartColor = new Color(0.65f, 1f, 0.45f),
                SparkEndColor = new Color(1f, 1f, 0.75f),

                FadeStartColor = new Color(0.35f, 1f, 0.45f),
                FadeMiddleColor = new Color(0.95f, 1f, 0.68f),
                FadeEndColor = new Color(0.30f, 1f, 0.55f),

                CoreBeamStartColor = new Color(0.72f, 1f, 0.45f),
                CoreBeamEndColor = new Color(0.22f, 1f, 0.48f),

                GlowBeamStartColor = new Color(0.28f, 1f, 0.42f),
                GlowBeamEndColor = new Color(0.15f, 1f, 0.55f),

                GroundRingColor = new Color(0.45f, 1f, 0.32f),
                InnerRingColor = new Color(0.9f, 1f, 0.45f),

                RayStartColor = new Color(0.74f, 1f, 0.38f),
                RayEndColor = new Color(0.18f, 1f, 0.58f)
            };

            /// <summary>
            /// Chosen by GetBoonBeamPaletteForContext when IsAccelerateVfxContext matches the
            /// context text.
            /// </summary>
            public static readonly RtiBoonBeamVfxPalette AccelerateRed = new RtiBoonBeamVfxPalette
            {
                ObjectName = "RTI Red Accelerate Beam VFX",
                LogName = "red accelerate",

                AdditiveMaterialColor = new Color(1f, 0.18f, 0.08f, 0.92f),
                SoftMaterialColor = new Color(1f, 0.15f, 0.10f, 0.36f),
                LightColor = new Color(1f, 0.10f, 0.05f, 1f),

                MoteStartColor = new Color(1f, 0.18f, 0.08f),
                MoteEndColor = new Color(1f, 0.65f, 0.25f),

                SparkStartColor = new Color(1f, 0.28f, 0.08f),
                SparkEndColor = new Color(1f, 0.82f, 0.45f),

                FadeStartColor = new Color(1f, 0.18f, 0.08f),
                FadeMiddleColor = new Color(1f, 0.65f, 0.25f),
                FadeEndColor = new Color(1f, 0.08f, 0.05f),

                CoreBeamStartColor = new Color(1f, 0.35f, 0.18f),
                CoreBeamEndColor = new Color(1f, 0.07f, 0.05f),

                GlowBeamStartColor = new Color(1f, 0.18f, 0.08f),
                GlowBeamEndColor = new Color(1f, 0.04f, 0.04f),

                GroundRingColor = new Color(1f, 0.16f, 0.06f),
                InnerRingColor = new Color(1f, 0.58f, 0.22f),

                RayStartColor = new Color(1f, 0.32f, 0.10f),
                RayEndColor = new Color(1f, 0.05f, 0.04f)
            };
        }

        /// <summary>
        /// Per-effect animator on the root object. Initialize must run before the first Update,
        /// because eruptSeconds and fadeSeconds start at zero and Update divides by them;
        /// CreateGreenBoonBeamVfxObject calls it straight after AddComponent. The component ends
        /// its own lifetime by destroying its GameObject once erupt plus fade time has passed.
        /// </summary>
        private sealed class RtiGreenBoonBeamVfxController : MonoBehaviour
        {
            /// <summary>
            /// Per-ray parameters, randomized once by CreateSpinningRays and read every frame by
            /// UpdateSpinningRays; angles are in degrees, distances in world units, and Alpha and
            /// Width are base values that get scaled by intensity and a pulse.
            /// </summary>
            internal sealed class SpinningRay
            {
                public LineRenderer Line { get; set; }
                public float BaseAngle { get; set; }
                public float SpinDegreesPerSecond { get; set; }
                public float Height { get; set; }
                public float Radius { get; set; }
                public float StartRadius { get; set; }
                public float Width { get; set; }
                public float Phase { get; set; }
                public float Alpha { get; set; }
            }

            /// <summary>
            /// Optional transform to track; when it is null or its object has been destroyed,
            /// Unity's null comparison is true and the effect stays at lastKnownPosition.
            /// </summary>
            private Transform followTarget;
            private Vector3 lastKnownPosition;

            /// <summary>
            /// Parts are created by CreateGreenBoonBeamVfxObject as children of this object; any of
            /// them may be null, and the update helpers skip null lines and a null light.
            /// </summary>
            private LineRenderer coreBeam;
            private LineRenderer glowBeam;
            private LineRenderer groundRing;
            private LineRenderer innerRing;
            private List<SpinningRay> spinningRays = new List<SpinningRay>();
            private Light beamLight;
            private ParticleSystem[] particleSystems = Array.Empty<ParticleSystem>();

            private float startTime;
            private float eruptSeconds;
            private float fadeSeconds;
            /// <summary>
            /// Set once the erupt phase ends so StopParticleEmission runs only one time.
            /// </summary>
            private bool particlesStopped;
            private RtiBoonBeamVfxPalette palette = RtiBoonBeamVfxPalette.Green;

            public void Initialize(
                Transform followTransform,
                Vector3 initialPosition,
                LineRenderer core,
                LineRenderer glow,
                LineRenderer ring,
                LineRenderer inner,
                List<SpinningRay> rays,
                ParticleSystem[] particles,
                Light light,
                float eruptDuration,
                float fadeDuration,
                RtiBoonBeamVfxPalette vfxPalette)
            {
                // Null arguments fall back to the green palette and empty collections, so the
                // palette and collections are never null after Initialize.
                palette = vfxPalette ?? RtiBoonBeamVfxPalette.Green;
                followTarget = followTransform;
                lastKnownPosition = initialPosition;

                coreBeam = core;
                glowBeam = glow;
                groundRing = ring;
                innerRing = inner;
                spinningRays = rays ?? new List<SpinningRay>();
                particleSystems = particles ?? Array.Empty<ParticleSystem>();
                beamLight = light;

                startTime = Time.time;
                // The 0.05 second floor keeps the divisions in Update away from zero; with the
                // class constants the values stay 1.0 and 2.0.
                eruptSeconds = Math.Max(0.05f, eruptDuration);
                fadeSeconds = Math.Max(0.05f, fadeDuration);

                transform.position = initialPosition;
            }

            private void Update()
            {
                // Time.time is scaled game time, so a zero time scale also freezes the animation
                // and the lifetime check.
                float elapsed = Time.time - startTime;
                float totalSeconds = eruptSeconds + fadeSeconds;

                if (followTarget != null)
                {
                    lastKnownPosition = followTarget.position;
                }

                // Moving the root moves the child particle systems too; they simulate in local
                // space, so live motes and sparks travel with a followed player.
                transform.position = lastKnownPosition;

                // With the default constants the effect lives 3 seconds, 1.0 of erupt plus 2.0 of
                // fade.
                if (elapsed >= totalSeconds)
                {
                    Destroy(gameObject);
                    return;
                }

                // Linear progress through the erupt phase, turned into an ease-out cubic by the
                // next line: elapsed 0.5 s of 1.0 gives 0.5, then 1 - 0.5^3 = 0.875, so most
                // growth happens early, and it stays at 1 for the whole fade phase.
                float eruptProgress = Mathf.Clamp01(elapsed / eruptSeconds);

                // Fast ground eruption, but not an instant full pop.
                eruptProgress = 1f - Mathf.Pow(1f - eruptProgress, 3f);

                // Zero during erupt, then linear from 0 to 1 over the fade; e.g. elapsed 2.0 s
                // gives (2.0 - 1.0) / 2.0 = 0.5, so fade is 0.5 and intensity 0.5 because
                // eruptProgress is already 1.
                float fadeProgress = elapsed <= eruptSeconds
                    ? 0f
                    : Mathf.Clamp01((elapsed - eruptSeconds) / fadeSeconds);

                float fade = 1f - fadeProgress;
                float intensity = Mathf.Clamp01(eruptProgress * fade);

                // Subtle variation so it doesn't look like one hard geometric debug line.
                float pulse = (Mathf.Sin(elapsed * 14f + 0.65f) + 1f) * 0.5f;

                // Emission stops once the beam has fully grown; StopEmitting lets live particles
                // finish. A mote emitted at 1.0 s with the longest 1.85 s lifetime is gone by 2.85
                // s, before the 3 s end.
                if (!particlesStopped && elapsed >= eruptSeconds)
                {
                    StopParticleEmission();
                    particlesStopped = true;
                }

                // Lifted 0.04 units above the tracked position; the beams, rings and ray starts
                // are all built from this point.
                Vector3 basePosition = transform.position + Vector3.up * 0.04f;

                // Less intense but still visible early.
                float beamHeight = Mathf.Lerp(0.35f, 4.2f, eruptProgress);
                // Width grows from 0.18 to 0.52 with eruption and breathes between 0.88 and 1.08
                // with the pulse, which repeats about every 0.45 s (2π / 14).
                float coreWidth = Mathf.Lerp(0.18f, 0.52f, eruptProgress) * Mathf.Lerp(0.88f, 1.08f, pulse);
                float glowWidth = Mathf.Lerp(0.55f, 1.55f, eruptProgress) * Mathf.Lerp(0.92f, 1.08f, pulse);

                // Fade the beam when the camera stands inside or right next to it.
                float nearCameraVisibility = GetNearCameraVisibility(basePosition, beamHeight * 1.08f, glowWidth);
                // Beams and rays use publicBeamAlpha, which drops to zero when the camera is
                // inside the beam; rings and light use effectBeamAlpha, which keeps at least 45%
                // of intensity there, so the ground effect stays visible to a player standing in
                // it.
                float publicBeamAlpha = intensity * nearCameraVisibility;
                float effectBeamAlpha = intensity * Mathf.Lerp(0.45f, 1f, nearCameraVisibility);

                // Core alpha goes from 0.82 at the base to 0.12 at the top and glow from 0.26 to
                // 0.03, so both taper off upward.
                UpdateVerticalBeam(
                    coreBeam,
                    basePosition,
                    beamHeight,
                    coreWidth,
                    WithAlpha(palette.CoreBeamStartColor, 0.82f * publicBeamAlpha),
                    WithAlpha(palette.CoreBeamEndColor, 0.12f * publicBeamAlpha));

                UpdateVerticalBeam(
                    glowBeam,
                    basePosition,
                    beamHeight * 1.08f,
                    glowWidth,
                    WithAlpha(palette.GlowBeamStartColor, 0.26f * publicBeamAlpha),
                    WithAlpha(palette.GlowBeamEndColor, 0.03f * publicBeamAlpha));

                // Ground ring radius grows from 0.18 to 1.32; the inner ring below pulses the
                // other way (1.05 down to 0.92 as pulse rises) and sits 0.012 higher.
                UpdateRing(
                    groundRing,
                    basePosition,
                    Mathf.Lerp(0.18f, 1.32f, eruptProgress) * Mathf.Lerp(0.95f, 1.08f, pulse),
                    0.042f,
                    WithAlpha(palette.GroundRingColor, 0.62f * effectBeamAlpha));

                UpdateRing(
                    innerRing,
                    basePosition + Vector3.up * 0.012f,
                    Mathf.Lerp(0.08f, 0.62f, eruptProgress) * Mathf.Lerp(1.05f, 0.92f, pulse),
                    0.026f,
                    WithAlpha(palette.InnerRingColor, 0.48f * effectBeamAlpha));

                UpdateSpinningRays(basePosition, eruptProgress, publicBeamAlpha, elapsed);

                if (beamLight != null)
                {
                    // Intensity runs from 0 to 4.8 with effectBeamAlpha, so the light fades with
                    // the beam, while range follows only eruptProgress and stays 7.5 through the
                    // fade.
                    beamLight.intensity = Mathf.Lerp(0f, 4.8f, effectBeamAlpha) * Mathf.Lerp(0.85f, 1.14f, pulse);
                    beamLight.range = Mathf.Lerp(2.5f, 7.5f, eruptProgress);
                }
            }

            /// <summary>
            /// Returns a 0 to 1 multiplier: 1 when no camera is found or the camera is above or
            /// below the beam's vertical span, otherwise a smoothstep of the horizontal distance
            /// between fadeStart and fadeEnd.
            /// </summary>
            private float GetNearCameraVisibility(Vector3 basePosition, float beamHeight, float beamWidth)
            {
                // When Camera.main is null, the first enabled camera in Camera.allCameras is used
                // instead.
                Camera camera = Camera.main;
                if (camera == null)
                {
                    Camera[] allCameras = Camera.allCameras;
                    if (allCameras != null)
                    {
                        foreach (Camera candidate in allCameras)
                        {
                            if (candidate == null || !candidate.enabled)
                            {
                                continue;
                            }

                            camera = candidate;
                            break;
                        }
                    }
                }

                if (camera == null)
                {
                    return 1f;
                }

                Vector3 cameraPosition = camera.transform.position;
                // Vertical band with 0.4 units of margin below the base and above the top; e.g.
                // base y 0 and height 4.5 give -0.4 to 4.9.
                float minY = basePosition.y - 0.4f;
                float maxY = basePosition.y + Mathf.Max(0.05f, beamHeight) + 0.4f;

                if (cameraPosition.y < minY || cameraPosition.y > maxY)
                {
                    return 1f;
                }

                float horizontalDistance = Vector2.Distance(
                    new Vector2(cameraPosition.x, cameraPosition.z),
                    new Vector2(basePosition.x, basePosition.z));

                // At full glow width (up to 1.55 * 1.08 ≈ 1.67), fadeStart ≈ 0.92 and fadeEnd ≈
                // 2.26, so a camera 1.59 units away horizontally maps to 0.5 and smoothsteps to
                // 0.5. Narrower beams use the 0.75 and 1.85 floors.
                float fadeStart = Mathf.Max(0.75f, beamWidth * 0.55f);
                float fadeEnd = Mathf.Max(1.85f, beamWidth * 1.35f);
                float visibility = Mathf.InverseLerp(fadeStart, fadeEnd, horizontalDistance);
                return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(visibility));
            }

            /// <summary>
            /// Rewrites a two-point line from the base straight up. The line is hidden whenever the
            /// start alpha is at or below 0.005, and the height and width floors keep it from
            /// collapsing to zero length or width.
            /// </summary>
            private void UpdateVerticalBeam(
                LineRenderer line,
                Vector3 basePosition,
                float height,
                float width,
                Color startColor,
                Color endColor)
            {
                if (line == null)
                {
                    return;
                }

                line.enabled = startColor.a > 0.005f;
                if (!line.enabled)
                {
                    return;
                }

                line.positionCount = 2;
                line.SetPosition(0, basePosition);
                line.SetPosition(1, basePosition + Vector3.up * Math.Max(0.05f, height));
                line.widthMultiplier = Mathf.Max(0.001f, width);
                line.startColor = startColor;
                line.endColor = endColor;
            }

            /// <summary>
            /// Places GroundRingSegments + 1 points around a horizontal circle; the extra point at
            /// angle 2π lands on the first one and closes the loop. With 72 segments each step is 5
            /// degrees.
            /// </summary>
            private void UpdateRing(
                LineRenderer line,
                Vector3 center,
                float radius,
                float width,
                Color color)
            {
                if (line == null)
                {
                    return;
                }

                // Enabled state follows alpha, but the positions and colours are rewritten either
                // way.
                line.enabled = color.a > 0.005f;
                line.positionCount = RepoBoonPresentation.GroundRingSegments + 1;
                line.widthMultiplier = Mathf.Max(0.001f, width);
                line.startColor = color;
                line.endColor = color;

                for (int i = 0; i <= RepoBoonPresentation.GroundRingSegments; i++)
                {
                    float angle = (i / (float)RepoBoonPresentation.GroundRingSegments) * Mathf.PI * 2f;
                    Vector3 point = center + new Vector3(
                        Mathf.Cos(angle) * radius,
                        0f,
                        Mathf.Sin(angle) * radius);

                    line.SetPosition(i, point);
                }
            }

            /// <summary>
            /// The intensity passed in is publicBeamAlpha, so rays vanish near the camera along
            /// with the beams.
            /// </summary>
            private void UpdateSpinningRays(
                Vector3 basePosition,
                float growProgress,
                float intensity,
                float elapsed)
            {
                if (spinningRays == null)
                {
                    return;
                }

                foreach (SpinningRay ray in spinningRays)
                {
                    if (ray == null || ray.Line == null)
                    {
                        continue;
                    }

                    float rayPulse = Mathf.Lerp(0.72f, 1.18f, (Mathf.Sin(elapsed * 9.5f + ray.Phase) + 1f) * 0.5f);
                    // Spin accumulates from elapsed time; e.g. BaseAngle 90 and 120 degrees per
                    // second at 0.5 s gives 150 degrees, and negative speeds turn the other way.
                    float angle = (ray.BaseAngle + (elapsed * ray.SpinDegreesPerSecond)) * Mathf.Deg2Rad;
                    float heightPulse = Mathf.Lerp(0.78f, 1.16f, (Mathf.Sin(elapsed * 4.2f + ray.Phase) + 1f) * 0.5f);

                    // Each ray runs from a small circle near the base (StartRadius, 0.08 up) to a
                    // wider circle high up (Radius scaled by heightPulse, Height scaled by
                    // growProgress), giving a slanted streak that orbits the beam.
                    Vector3 lowerPoint = new Vector3(
                        Mathf.Cos(angle) * ray.StartRadius,
                        0f,
                        Mathf.Sin(angle) * ray.StartRadius);

                    Vector3 upperPoint = new Vector3(
                        Mathf.Cos(angle) * ray.Radius * heightPulse,
                        0f,
                        Mathf.Sin(angle) * ray.Radius * heightPulse);

                    Vector3 start = basePosition + lowerPoint + Vector3.up * 0.08f;
                    Vector3 end = basePosition + upperPoint + Vector3.up * (ray.Height * growProgress);

                    float rayAlpha = ray.Alpha * intensity * rayPulse;
                    Color startColor = WithAlpha(palette.RayStartColor, rayAlpha);
                    // The end colour keeps only 8% of the alpha, so each ray fades toward its top.
                    Color endColor = WithAlpha(palette.RayEndColor, rayAlpha * 0.08f);

                    // The growProgress threshold hides rays until eased progress passes 0.02,
                    // which is raw progress of about 0.0067, roughly 7 ms into a 1 s erupt.
                    ray.Line.enabled = rayAlpha > 0.006f && growProgress > 0.02f;
                    ray.Line.positionCount = 2;
                    ray.Line.SetPosition(0, start);
                    ray.Line.SetPosition(1, end);
                    // Width is reapplied every frame from ray.Width, replacing the width
                    // CreateBeamLine set when the line was made.
                    ray.Line.widthMultiplier = Mathf.Max(0.001f, ray.Width * intensity * rayPulse);
                    ray.Line.startColor = startColor;
                    ray.Line.endColor = endColor;
                }
            }

            /// <summary>
            /// Null entries are skipped; the true argument stops child systems as well.
            /// </summary>
            private void StopParticleEmission()
            {
                foreach (ParticleSystem particles in particleSystems)
                {
                    if (particles == null)
                    {
                        continue;
                    }

                    particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }

        /// <summary>
        /// The erupt and fade lengths drive both the controller timeline and the mote emission
        /// duration.
        /// </summary>
        private const float BeamEruptSeconds = 1.0f;
        private const float BeamFadeSeconds = 2.0f;
        /// <summary>
        /// A timed destroy at 3.35 s, 0.35 s after the controller's own end, which removes the root
        /// even if the controller never reaches its lifetime check.
        /// </summary>
        private const float BeamCleanupDelaySeconds = BeamEruptSeconds + BeamFadeSeconds + 0.35f;
        /// <summary>
        /// Spinning rays per effect; CreateSpinningRays caps any count at 32.
        /// </summary>
        private const int BeamRayCount = 14;
        private const int GroundRingSegments = 72;

        /// <summary>
        /// Shared by all effects and created on first use; they are flagged DontSave so they are
        /// not saved with a scene.
        /// </summary>
        private static Texture2D cachedSoftParticleTexture;
        private static Material cachedAdditiveMaterial;
        private static Material cachedSoftTransparentMaterial;

        /// <summary>
        /// Plays at a fixed world position with the context "boon object spawn", which always
        /// selects the green palette, and empty user and trigger id.
        /// </summary>
        public static void PlayBoonObjectSpawnVfx(Vector3 position)
        {
            PlayGreenBoonBeamAtPosition(
                position,
                "boon object spawn",
                string.Empty,
                string.Empty);
        }

        /// <summary>
        /// Follows the local PlayerAvatar.instance; does nothing when there is no local avatar.
        /// </summary>
        public static void PlayPlayerEffectVfxAtLocalPlayer(string effectName, string user, string triggerId)
        {
            if (PlayerAvatar.instance == null)
            {
                return;
            }

            PlayGreenBoonBeamFollowingTransform(
                PlayerAvatar.instance.transform,
                PlayerAvatar.instance.transform.position,
                "player effect: " + effectName,
                user,
                triggerId);
        }

        /// <summary>
        /// Follows the target's avatar transform when it has one; otherwise plays once at
        /// target.Position without tracking. A null target plays nothing.
        /// </summary>
        public static void PlayPlayerEffectVfxAtTarget(RtiTargetPlayerInfo target, string effectName, string user, string triggerId)
        {
            if (target == null)
            {
                return;
            }

            Vector3 position = target.Position;
            Transform followTransform = null;

            if (target.Avatar != null)
            {
                position = target.Avatar.transform.position;
                followTransform = target.Avatar.transform;
            }

            if (followTransform != null)
            {
                PlayGreenBoonBeamFollowingTransform(
                    followTransform,
                    position,
                    "targeted player effect: " + effectName,
                    user,
                    triggerId);
            }
            else
            {
                PlayGreenBoonBeamAtPosition(
                    position,
                    "targeted player effect: " + effectName,
                    user,
                    triggerId);
            }
        }

        /// <summary>
        /// Fixed-position variant for effects received over the network. The context gets the
        /// "network sync: " prefix before palette selection, which still matches because the
        /// keywords are substring checks.
        /// </summary>
        public static void PlayBoonVfxFromNetwork(Vector3 position, string context, string user, string triggerId)
        {
            PlayGreenBoonBeamAtPosition(
                position,
                "network sync: " + context,
                user,
                triggerId);
        }

        /// <summary>
        /// Follows the player with the given actor number when one resolves with an avatar. An
        /// actor number of zero or below, no match, or a match without an avatar falls back to the
        /// position that was sent.
        /// </summary>
        public static void PlayBoonVfxFromNetwork(Vector3 position, string context, string user, string triggerId, int targetActorNumber, string targetPlayerName)
        {
            if (targetActorNumber > 0 && TryResolvePlayerTransformByActor(targetActorNumber, out Transform transform, out Vector3 targetPosition))
            {
                PlayGreenBoonBeamFollowingTransform(
                    transform,
                    targetPosition,
                    "network sync: " + context,
                    user,
                    triggerId);
                return;
            }

            PlayGreenBoonBeamAtPosition(
                position,
                "network sync: " + context,
                user,
                triggerId);
        }

        /// <summary>
        /// Only two palettes exist: accelerate contexts get red and everything else gets green.
        /// </summary>
        private static RtiBoonBeamVfxPalette GetBoonBeamPaletteForContext(string context)
        {
            if (IsAccelerateVfxContext(context))
            {
                return RtiBoonBeamVfxPalette.AccelerateRed;
            }

            return RtiBoonBeamVfxPalette.Green;
        }

        /// <summary>
        /// Case-insensitive substring match, so for example "targeted player effect: Player Speed"
        /// and "network sync: EventAccelerate" both select red; a null, empty or whitespace context
        /// selects green.
        /// </summary>
        private static bool IsAccelerateVfxContext(string context)
        {
            if (String.IsNullOrWhiteSpace(context))
            {
                return false;
            }

            return context.IndexOf("accelerate", StringComparison.OrdinalIgnoreCase) >= 0
                || context.IndexOf("eventspeed", StringComparison.OrdinalIgnoreCase) >= 0
                || context.IndexOf("eventaccelerate", StringComparison.OrdinalIgnoreCase) >= 0
                || context.IndexOf("player speed", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Color is a struct, so only the local copy changes and palette colours stay untouched.
        /// </summary>
        private static Color WithAlpha(Color color, float alpha)
        {
            color.a = alpha;
            return color;
        }

        /// <summary>
        /// Neither helper builds anything right away; both hand a coroutine to
        /// MainThreadDispatcher.StartRoutine, and the following variant also passes a transform for
        /// the controller to track.
        /// </summary>
        private static void PlayGreenBoonBeamAtPosition(
            Vector3 position,
            string context,
            string user,
            string triggerId)
        {
            MainThreadDispatcher.StartRoutine(
                PlayGreenBoonBeamAfterFrame(position, null, context, user, triggerId));
        }

        private static void PlayGreenBoonBeamFollowingTransform(
            Transform followTransform,
            Vector3 fallbackPosition,
            string context,
            string user,
            string triggerId)
        {
            // A missing transform degrades to a fixed-position effect at the fallback position.
            if (followTransform == null)
            {
                PlayGreenBoonBeamAtPosition(fallbackPosition, context, user, triggerId);
                return;
            }

            MainThreadDispatcher.StartRoutine(
                PlayGreenBoonBeamAfterFrame(fallbackPosition, followTransform, context, user, triggerId));
        }

        /// <summary>
        /// Builds the effect one frame later and logs the result; the palette is chosen before the
        /// try so the failure log can name it.
        /// </summary>
        private static IEnumerator PlayGreenBoonBeamAfterFrame(
            Vector3 position,
            Transform followTransform,
            string context,
            string user,
            string triggerId)
        {
            // Wait one frame before spawning the effect.
            yield return null;

            GameObject vfxObject = null;
            RtiBoonBeamVfxPalette palette = GetBoonBeamPaletteForContext(context);

            try
            {
                vfxObject = CreateGreenBoonBeamVfxObject(position, followTransform, palette);
                // Queues a timed destroy on top of the controller's own; see
                // BeamCleanupDelaySeconds.
                UnityEngine.Object.Destroy(vfxObject, BeamCleanupDelaySeconds);
            }
            catch (Exception e)
            {
                // On failure, any root already returned is destroyed and a warning with context,
                // user, trigger id and exception message is logged; the routine then ends without
                // the success log.
                if (vfxObject != null)
                {
                    UnityEngine.Object.Destroy(vfxObject);
                }

                Plugin.Log.LogWarning(
                    "RTI " + palette.LogName + " boon beam VFX failed." +
                    "\n  Context: " + context +
                    "\n  User: " + user +
                    "\n  Trigger ID: " + triggerId +
                    "\n  Reason: " + e.Message);

                yield break;
            }

            // Success details are logged only when extended logging is switched on.
            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI " + palette.LogName + " boon beam VFX played." +
                    "\n  Context: " + context +
                    "\n  Position: " + position.ToString() +
                    "\n  Following target: " + (followTransform != null) +
                    "\n  User: " + user +
                    "\n  Trigger ID: " + triggerId);
            }
        }

        /// <summary>
        /// Builds the root with a point light, four line renderers, the spinning rays and two
        /// particle systems as children, then adds and initializes the controller. Each effect gets
        /// its own palette-tinted material copies, while the rings, rays and particles share the
        /// additive copy.
        /// </summary>
        private static GameObject CreateGreenBoonBeamVfxObject(
            Vector3 position,
            Transform followTransform,
            RtiBoonBeamVfxPalette palette)
        {
            palette = palette ?? RtiBoonBeamVfxPalette.Green;

            GameObject root = new GameObject(palette.ObjectName);
            // DontSave keeps the root out of saved scenes; the children created below get the same
            // flag.
            root.hideFlags = HideFlags.DontSave;
            root.transform.position = position;

            // Copies of the cached base materials, so tinting them with the palette leaves the
            // shared originals unchanged for other effects.
            Material additiveMaterial = CreateRuntimeMaterialInstance(GetBoonAdditiveMaterial());
            ConfigureMaterial(additiveMaterial, palette.AdditiveMaterialColor, additiveBlend: true);

            Material softMaterial = CreateRuntimeMaterialInstance(GetBoonSoftTransparentMaterial());
            ConfigureMaterial(softMaterial, palette.SoftMaterialColor, additiveBlend: true);

            // Starts dark; the controller sets intensity and range every frame.
            Light light = root.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = palette.LightColor;
            light.intensity = 0f;
            light.range = 5.5f;
            light.shadows = LightShadows.None;

            // These widths are overwritten each frame by the controller; the ring lines get
            // GroundRingSegments + 1 points to match UpdateRing.
            LineRenderer coreBeam = CreateBeamLine(root.transform, "RTI Boon Beam Core", additiveMaterial, 0.35f, positionCount: 2);
            LineRenderer glowBeam = CreateBeamLine(root.transform, "RTI Boon Beam Glow", softMaterial, 1.15f, positionCount: 2);
            LineRenderer groundRing = CreateBeamLine(root.transform, "RTI Boon Beam Ground Ring", additiveMaterial, 0.035f, RepoBoonPresentation.GroundRingSegments + 1);
            LineRenderer innerRing = CreateBeamLine(root.transform, "RTI Boon Beam Inner Ring", additiveMaterial, 0.024f, RepoBoonPresentation.GroundRingSegments + 1);

            List<RtiGreenBoonBeamVfxController.SpinningRay> spinningRays = CreateSpinningRays(root.transform, additiveMaterial, RepoBoonPresentation.BeamRayCount);
            // Both particle systems start playing inside their create methods, before the
            // controller exists.
            ParticleSystem motes = CreateMoteParticleSystem(root.transform, additiveMaterial, palette);
            ParticleSystem sparks = CreateSparkParticleSystem(root.transform, additiveMaterial, palette);

            RtiGreenBoonBeamVfxController controller = root.AddComponent<RtiGreenBoonBeamVfxController>();
            controller.Initialize(
                followTransform,
                position,
                coreBeam,
                glowBeam,
                groundRing,
                innerRing,
                spinningRays,
                new[] { motes, sparks },
                light,
                RepoBoonPresentation.BeamEruptSeconds,
                RepoBoonPresentation.BeamFadeSeconds,
                palette);

            return root;
        }

        /// <summary>
        /// Creates a child object with a world-space LineRenderer, so the controller can write
        /// absolute positions each frame while the root moves. At least two positions are
        /// allocated, and view alignment turns the strip to face the camera.
        /// </summary>
        private static LineRenderer CreateBeamLine(
            Transform parent,
            string objectName,
            Material material,
            float width,
            int positionCount)
        {
            GameObject lineObject = new GameObject(objectName);
            lineObject.hideFlags = HideFlags.DontSave;
            lineObject.transform.SetParent(parent, worldPositionStays: false);

            LineRenderer line = lineObject.AddComponent<LineRenderer>();
            line.positionCount = Math.Max(2, positionCount);
            line.useWorldSpace = true;
            line.widthMultiplier = Mathf.Max(0.001f, width);
            line.numCapVertices = 8;
            line.numCornerVertices = 4;
            line.textureMode = LineTextureMode.Stretch;
            line.alignment = LineAlignment.View;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.material = material;
            line.enabled = true;

            return line;
        }

        /// <summary>
        /// The count is clamped to 0 to 32. Each ray gets a random spin direction and speed (75 to
        /// 210 degrees per second), height, radii, width, phase and base alpha, so repeated effects
        /// differ.
        /// </summary>
        private static List<RtiGreenBoonBeamVfxController.SpinningRay> CreateSpinningRays(Transform parent, Material material, int count)
        {
            List<RtiGreenBoonBeamVfxController.SpinningRay> rays = new List<RtiGreenBoonBeamVfxController.SpinningRay>();

            int safeCount = Mathf.Clamp(count, 0, 32);

            for (int i = 0; i < safeCount; i++)
            {
                LineRenderer line = CreateBeamLine(
                    parent,
                    "RTI Boon Spinning Light Ray " + (i + 1),
                    material,
                    UnityEngine.Random.Range(0.055f, 0.16f),
                    positionCount: 2);

                rays.Add(new RtiGreenBoonBeamVfxController.SpinningRay
                {
                    Line = line,
                    BaseAngle = UnityEngine.Random.Range(0f, 360f),
                    SpinDegreesPerSecond = UnityEngine.Random.Range(75f, 210f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f),
                    Height = UnityEngine.Random.Range(2.4f, 4.6f),
                    Radius = UnityEngine.Random.Range(0.45f, 1.25f),
                    StartRadius = UnityEngine.Random.Range(0.04f, 0.28f),
                    Width = UnityEngine.Random.Range(0.055f, 0.16f),
                    Phase = UnityEngine.Random.Range(0f, 100f),
                    Alpha = UnityEngine.Random.Range(0.22f, 0.48f)
                });
            }

            return rays;
        }

        /// <summary>
        /// Continuous emitter: 95 particles per second for BeamEruptSeconds, not looping, rising
        /// from a circle of radius 0.72 set 0.05 above the root. Local simulation space makes live
        /// motes move with the root while it follows a player.
        /// </summary>
        private static ParticleSystem CreateMoteParticleSystem(Transform parent, Material material, RtiBoonBeamVfxPalette palette)
        {
            palette = palette ?? RtiBoonBeamVfxPalette.Green;

            GameObject moteObject = new GameObject("RTI Boon Rising Motes");
            moteObject.hideFlags = HideFlags.DontSave;
            moteObject.transform.SetParent(parent, worldPositionStays: false);
            moteObject.transform.localPosition = Vector3.up * 0.05f;

            ParticleSystem particles = moteObject.AddComponent<ParticleSystem>();

            ParticleSystem.MainModule main = particles.main;
            main.duration = RepoBoonPresentation.BeamEruptSeconds;
            main.loop = false;
            // Lifetimes of 0.85 to 1.85 s keep motes emitted at the end of the erupt phase inside
            // the 3 s effect lifetime.
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.85f, 1.85f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.45f, 1.85f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.035f, 0.115f);
            // Each mote starts at a random colour between the palette's mote start and end
            // colours; the colour-over-lifetime gradient then multiplies it.
            main.startColor = new ParticleSystem.MinMaxGradient(
                WithAlpha(palette.MoteStartColor, 0.98f),
                WithAlpha(palette.MoteEndColor, 0.92f));
            main.maxParticles = 160;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;

            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = 95f;

            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.72f;
            shape.arc = 360f;
            shape.randomDirectionAmount = 0.32f;

            ParticleSystem.VelocityOverLifetimeModule velocity = particles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            velocity.y = new ParticleSystem.MinMaxCurve(0.85f, 2.45f);
            velocity.x = new ParticleSystem.MinMaxCurve(-0.32f, 0.32f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.32f, 0.32f);

            ConfigureParticleFade(particles, palette);
            ConfigureParticleRenderer(particles, material);

            particles.Play(true);
            return particles;
        }

        /// <summary>
        /// One-shot burst of 48 sparks at time zero with no continuous emission, from a circle of
        /// radius 0.42, faster and more spread than the motes; with lifetimes up to 0.95 s they are
        /// gone before the erupt phase ends.
        /// </summary>
        private static ParticleSystem CreateSparkParticleSystem(Transform parent, Material material, RtiBoonBeamVfxPalette palette)
        {
            palette = palette ?? RtiBoonBeamVfxPalette.Green;

            GameObject sparkObject = new GameObject("RTI Boon Ground Spark Burst");
            sparkObject.hideFlags = HideFlags.DontSave;
            sparkObject.transform.SetParent(parent, worldPositionStays: false);
            sparkObject.transform.localPosition = Vector3.up * 0.08f;

            ParticleSystem particles = sparkObject.AddComponent<ParticleSystem>();

            ParticleSystem.MainModule main = particles.main;
            main.duration = 0.18f;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.95f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.1f, 3.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.045f, 0.16f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                WithAlpha(palette.SparkStartColor, 1f),
                WithAlpha(palette.SparkEndColor, 0.95f));
            main.maxParticles = 96;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;

            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            emission.SetBursts(new[]
            {
                new ParticleSystem.Burst(0f, 48)
            });

            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.42f;
            shape.arc = 360f;
            shape.randomDirectionAmount = 0.42f;

            ParticleSystem.VelocityOverLifetimeModule velocity = particles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            velocity.y = new ParticleSystem.MinMaxCurve(1.25f, 3.2f);
            velocity.x = new ParticleSystem.MinMaxCurve(-0.85f, 0.85f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.85f, 0.85f);

            ConfigureParticleFade(particles, palette);
            ConfigureParticleRenderer(particles, material);

            particles.Play(true);
            return particles;
        }

        /// <summary>
        /// Colour over lifetime shared by motes and sparks: alpha rises from 0 to 1 in the first 8%
        /// of lifetime, eases to 0.45 by 62% and reaches 0 at death, while the hue moves through
        /// the palette's fade start, middle and end colours.
        /// </summary>
        private static void ConfigureParticleFade(ParticleSystem particles, RtiBoonBeamVfxPalette palette)
        {
            palette = palette ?? RtiBoonBeamVfxPalette.Green;

            ParticleSystem.ColorOverLifetimeModule color = particles.colorOverLifetime;
            color.enabled = true;

            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(palette.FadeStartColor, 0f),
                    new GradientColorKey(palette.FadeMiddleColor, 0.35f),
                    new GradientColorKey(palette.FadeEndColor, 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.08f),
                    new GradientAlphaKey(0.45f, 0.62f),
                    new GradientAlphaKey(0f, 1f)
                });

            color.color = new ParticleSystem.MinMaxGradient(gradient);
        }

        /// <summary>
        /// Billboards face the camera, and distance sorting orders overlapping transparent
        /// particles; nothing is set when the renderer component is missing.
        /// </summary>
        private static void ConfigureParticleRenderer(ParticleSystem particles, Material material)
        {
            ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
            if (renderer == null)
            {
                return;
            }

            renderer.material = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.alignment = ParticleSystemRenderSpace.View;
            renderer.sortMode = ParticleSystemSortMode.Distance;
        }

        /// <summary>
        /// Scans RtiTargetPlayerResolver.GetAllPlayers for the first entry with this actor number
        /// and returns true only when that entry has an avatar, giving its transform and current
        /// position. The search ends at the first match even when that match has no avatar.
        /// </summary>
        private static bool TryResolvePlayerTransformByActor(int actorNumber, out Transform transform, out Vector3 position)
        {
            transform = null;
            position = Vector3.zero;

            if (actorNumber <= 0)
            {
                return false;
            }

            List<RtiTargetPlayerInfo> players = RtiTargetPlayerResolver.GetAllPlayers();
            if (players == null)
            {
                return false;
            }

            foreach (RtiTargetPlayerInfo info in players)
            {
                if (info == null)
                {
                    continue;
                }

                if (info.ActorNumber != actorNumber)
                {
                    continue;
                }

                position = info.Position;

                if (info.Avatar != null)
                {
                    transform = info.Avatar.transform;
                    position = info.Avatar.transform.position;
                    return true;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Copy of the source flagged DontSave; each effect's tinted materials come from here.
        /// </summary>
        private static Material CreateRuntimeMaterialInstance(Material source)
        {
            Material material = new Material(source);
            material.hideFlags = HideFlags.DontSave;
            return material;
        }

        /// <summary>
        /// Built once and reused. Shaders are tried in order, from legacy additive particle shaders
        /// down to basic unlit ones, and the first one found is used.
        /// </summary>
        private static Material GetBoonAdditiveMaterial()
        {
            if (cachedAdditiveMaterial != null)
            {
                return cachedAdditiveMaterial;
            }

            Shader shader = Shader.Find("Legacy Shaders/Particles/Additive");
            if (shader == null)
            {
                shader = Shader.Find("Particles/Additive");
            }
            if (shader == null)
            {
                shader = Shader.Find("Mobile/Particles/Additive");
            }
            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }
            if (shader == null)
            {
                shader = Shader.Find("Unlit/Transparent");
            }
            if (shader == null)
            {
                shader = Shader.Find("Unlit/Color");
            }

            cachedAdditiveMaterial = new Material(shader);
            cachedAdditiveMaterial.name = "RTI Green Boon Additive Material";
            cachedAdditiveMaterial.hideFlags = HideFlags.DontSave;

            // The cached base gets the same tint as the green palette's additive colour; each
            // effect tints its own copy anyway.
            ConfigureMaterial(cachedAdditiveMaterial, new Color(0.55f, 1f, 0.35f, 0.92f), additiveBlend: true);
            return cachedAdditiveMaterial;
        }

        /// <summary>
        /// Same lookup as GetBoonAdditiveMaterial without the mobile shader, tinted with the green
        /// palette's soft colour.
        /// </summary>
        private static Material GetBoonSoftTransparentMaterial()
        {
            if (cachedSoftTransparentMaterial != null)
            {
                return cachedSoftTransparentMaterial;
            }

            Shader shader = Shader.Find("Legacy Shaders/Particles/Additive");
            if (shader == null)
            {
                shader = Shader.Find("Particles/Additive");
            }
            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }
            if (shader == null)
            {
                shader = Shader.Find("Unlit/Transparent");
            }
            if (shader == null)
            {
                shader = Shader.Find("Unlit/Color");
            }

            cachedSoftTransparentMaterial = new Material(shader);
            cachedSoftTransparentMaterial.name = "RTI Green Boon Soft Material";
            cachedSoftTransparentMaterial.hideFlags = HideFlags.DontSave;

            ConfigureMaterial(cachedSoftTransparentMaterial, new Color(0.28f, 1f, 0.55f, 0.36f), additiveBlend: true);
            return cachedSoftTransparentMaterial;
        }

        /// <summary>
        /// Applies the soft texture and the colour to whichever common property names the shader
        /// exposes, then sets the blend properties and keywords that standard transparent shaders
        /// read. With additiveBlend true the destination factor is One, so colours add onto what
        /// lies behind; false gives ordinary alpha blending. Render queue 3100 draws after the
        /// default transparent queue of 3000.
        /// </summary>
        private static void ConfigureMaterial(Material material, Color color, bool additiveBlend)
        {
            if (material == null)
            {
                return;
            }

            Texture2D softTexture = GetSoftParticleTexture();

            TrySetTexture(material, "_MainTex", softTexture);
            TrySetColor(material, "_Color", color);
            TrySetColor(material, "_TintColor", color);
            TrySetColor(material, "_BaseColor", color);

            try
            {
                material.color = color;
            }
            catch
            {
                // Some unlit/particle shaders may not expose color as a material color property.
            }

            try
            {
                material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                material.SetInt("_DstBlend", additiveBlend ? (int)UnityEngine.Rendering.BlendMode.One : (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                // Depth writes are off, so overlapping transparent parts do not hide one another.
                material.SetInt("_ZWrite", 0);
                material.DisableKeyword("_ALPHATEST_ON");
                material.EnableKeyword("_ALPHABLEND_ON");
                material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                material.renderQueue = 3100;
            }
            catch
            {
                // Safe fallback if the shader does not use standard blend properties.
            }
        }

        /// <summary>
        /// Built once: a 96 by 96 white texture whose alpha falls from about 1 at the centre to 0
        /// at the edge of the inscribed circle, so the corners are fully transparent.
        /// </summary>
        private static Texture2D GetSoftParticleTexture()
        {
            if (cachedSoftParticleTexture != null)
            {
                return cachedSoftParticleTexture;
            }

            const int size = 96;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: false);
            texture.name = "RTI Green Boon Soft Particle Texture";
            texture.hideFlags = HideFlags.DontSave;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;

            // center is 47.5, so dx and dy run from -1 to 1 between the edge pixels.
            float center = (size - 1) * 0.5f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - center) / center;
                    float dy = (y - center) / center;
                    float distance = Mathf.Sqrt((dx * dx) + (dy * dy));

                    // One minus distance is eased by smoothstep and then squared, which gives a
                    // soft, tight falloff; e.g. distance 0.5 gives 0.5, smoothstep 0.5, squared
                    // 0.25.
                    float alpha = Mathf.Clamp01(1f - distance);
                    alpha = alpha * alpha * (3f - (2f * alpha));
                    alpha = alpha * alpha;

                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }

            // After this call the pixels can no longer be read or written from script, so the
            // texture is built only once and then cached.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            cachedSoftParticleTexture = texture;
            return cachedSoftParticleTexture;
        }

        /// <summary>
        /// Sets the property only if the shader has it; any exception is swallowed so one
        /// unsupported property does not stop the rest of the configuration.
        /// </summary>
        private static void TrySetTexture(Material material, string propertyName, Texture texture)
        {
            try
            {
                if (material.HasProperty(propertyName))
                {
                    material.SetTexture(propertyName, texture);
                }
            }
            catch
            {
                // Some shaders may not allow this property.
            }
        }

        /// <summary>
        /// Colour counterpart of TrySetTexture, with the same property check and swallowed
        /// exceptions.
        /// </summary>
        private static void TrySetColor(Material material, string propertyName, Color color)
        {
            try
            {
                if (material.HasProperty(propertyName))
                {
                    material.SetColor(propertyName, color);
                }
            }
            catch
            {
                // Some shaders may not allow this property.
            }
        }
    }
}
