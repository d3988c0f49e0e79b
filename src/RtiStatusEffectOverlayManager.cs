/*
 * Creates and animates full-screen boon overlays: each Show method passes its art layers, particle
 * settings and a function from canvas size to particle rectangles into Show. Show builds a root
 * with a fading CanvasGroup, an Art child holding stretched sprite images, and particle images,
 * all animated by one RtiStatusEffectOverlayDriver per effect key. The static Overlays dictionary
 * is the shared state: Show registers the driver, showing an active key again only extends it,
 * HideConfiguredOverlay starts a fade-out, ClearAllOverlays destroys everything, and each driver
 * removes its own entry when destroyed. All timing uses Time.time, so overlays follow scaled game
 * time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Local full-screen overlays for the temporary upgrade boons (Protein, Cloudstrider,
    /// Celerity), drawn on RtiStatusEffectsOverlayCanvas from RtiStatusEffectOverlayOptions: edge
    /// art that pulses between the lower and upper opacity multipliers, plus light UI particles.
    /// One overlay per effect key; showing it again extends it.
    /// </summary>
    internal static class RtiStatusEffectOverlayManager
    {
        /// <summary>
        /// Length of both the fade-in after creation and the fade-out after expiry or BeginHide.
        /// </summary>
        private const float FadeSeconds = 0.4f;
        /// <summary>
        /// Particle side length in canvas units before ParticleSizeMultiplier; multipliers below
        /// 0.1 are raised to 0.1, so particles are at least 0.6 units.
        /// </summary>
        private const float ParticleBaseSize = 6f;

        /// <summary>
        /// Keys compare ignoring case, so "BoonProtein" and "boonprotein" share one overlay.
        /// </summary>
        private static readonly Dictionary<string, RtiStatusEffectOverlayDriver> Overlays =
            new Dictionary<string, RtiStatusEffectOverlayDriver>(StringComparer.OrdinalIgnoreCase);

        public static void ShowProteinOverlay(float duration, string triggerId)
        {
            // Art covers the top 30% of the screen (anchors y 0.7 to 1); particles fill the same
            // band and drift upward at 30 units per second before the speed multiplier.
            Show("boonprotein", duration, triggerId,
                new[] { new OverlayLayer(RtiStatusEffectOverlayOptions.ProteinUpperAssetName, new Vector2(0f, 0.7f), Vector2.one) },
                RtiStatusEffectOverlayOptions.ProteinParticleCount,
                RtiStatusEffectOverlayOptions.ProteinParticleOpacity,
                RtiStatusEffectOverlayOptions.ProteinParticleSpeedMultiplier,
                size => new[] { new Rect(0f, size.y * 0.7f, size.x, size.y * 0.3f) },
                new Vector2(0f, 30f));
        }

        public static void ShowCloudstriderOverlay(float duration, string triggerId)
        {
            // Two cloud sprites split the bottom 35% of the screen into halves; particles use the
            // bottom 30% strip, drifting sideways at 20 with a per-particle direction and upward
            // at 8.
            Show("booncloudstrider", duration, triggerId,
                new[]
                {
                    new OverlayLayer(RtiStatusEffectOverlayOptions.CloudLowerLeftAssetName, Vector2.zero, new Vector2(0.5f, 0.35f)),
                    new OverlayLayer(RtiStatusEffectOverlayOptions.CloudLowerRightAssetName, new Vector2(0.5f, 0f), new Vector2(1f, 0.35f))
                },
                RtiStatusEffectOverlayOptions.CloudstriderParticleCount,
                RtiStatusEffectOverlayOptions.CloudstriderParticleOpacity,
                RtiStatusEffectOverlayOptions.CloudstriderParticleSpeedMultiplier,
                size => new[] { new Rect(0f, 0f, size.x, size.y * 0.3f) },
                new Vector2(20f, 8f));
        }

        /// <summary>
        /// The particle area is given in pixels from the top-left corner and mirrored into the
        /// top-right corner, with the count applying to each corner.
        /// </summary>
        public static void ShowCelerityOverlay(float duration, string triggerId)
        {
            // Energy art covers the left 30% of the screen. Particle rects measure y upward from
            // the bottom-left, so with canvas height 1080, area top 100 and height 200, bottom =
            // 1080 - 100 - 200 = 780; particles move horizontally at 140 in a random direction.
            Show("booncelerity", duration, triggerId,
                new[] { new OverlayLayer(RtiStatusEffectOverlayOptions.EnergyLeftAssetName, Vector2.zero, new Vector2(0.3f, 1f)) },
                RtiStatusEffectOverlayOptions.CelerityParticleCountPerCorner,
                RtiStatusEffectOverlayOptions.CelerityParticleOpacity,
                RtiStatusEffectOverlayOptions.CelerityParticleSpeedMultiplier,
                size =>
                {
                    float width = RtiStatusEffectOverlayOptions.CelerityParticleAreaWidth;
                    float height = RtiStatusEffectOverlayOptions.CelerityParticleAreaHeight;
                    float left = RtiStatusEffectOverlayOptions.CelerityParticleAreaLeft;
                    float bottom = size.y - RtiStatusEffectOverlayOptions.CelerityParticleAreaTop - height;
                    return new[] { new Rect(left, bottom, width, height), new Rect(size.x - left - width, bottom, width, height) };
                },
                new Vector2(140f, 0f));
        }

        /// <summary>
        /// Trims the key, then starts that driver's fade-out; unknown keys do nothing, and the
        /// entry stays listed until the driver destroys itself.
        /// </summary>
        public static void HideConfiguredOverlay(string effectKey)
        {
            string key = (effectKey ?? "").Trim();
            if (Overlays.TryGetValue(key, out RtiStatusEffectOverlayDriver driver) && driver != null)
            {
                driver.BeginHide();
            }
        }

        /// <summary>
        /// Destroys at once without fading; Object.Destroy takes effect at the end of the frame, so
        /// the loop does not alter the dictionary while it runs and the later OnDestroy calls find
        /// nothing left after Clear.
        /// </summary>
        public static void ClearAllOverlays(string reason)
        {
            foreach (RtiStatusEffectOverlayDriver driver in Overlays.Values)
            {
                if (driver != null)
                {
                    UnityEngine.Object.Destroy(driver.gameObject);
                }
            }

            if (Overlays.Count > 0 && Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo("RTI status effect overlays cleared: " + Overlays.Count + ". Reason: " + reason);
            }

            Overlays.Clear();
        }

        /// <summary>
        /// One sprite layer, stretched between its normalized anchors with zero offsets.
        /// </summary>
        private readonly struct OverlayLayer
        {
            public readonly string AssetName;
            public readonly Vector2 AnchorMin;
            public readonly Vector2 AnchorMax;

            public OverlayLayer(string assetName, Vector2 anchorMin, Vector2 anchorMax)
            {
                AssetName = assetName;
                AnchorMin = anchorMin;
                AnchorMax = anchorMax;
            }
        }

        private static void Show(
            string key,
            float duration,
            string triggerId,
            OverlayLayer[] layers,
            int particleCount,
            float particleOpacity,
            float particleSpeed,
            Func<Vector2, Rect[]> particleAreas,
            Vector2 particleVelocity)
        {
            // Disabled overlays or a non-positive duration leave any existing overlay untouched.
            if (!RtiStatusEffectOverlayOptions.OverlaysEnabled || duration <= 0f)
            {
                return;
            }

            // Extend keeps the later expiry: with 5 s left, a new 3 s show does not shorten it,
            // while a new 10 s show ends 10 s from now.
            float expireAt = Time.time + duration;
            // The != null check is Unity's, so a driver already destroyed but still listed is
            // replaced by a new overlay.
            if (Overlays.TryGetValue(key, out RtiStatusEffectOverlayDriver existing) && existing != null)
            {
                existing.Extend(expireAt, triggerId);
                return;
            }

            GameObject canvas = RtiStatusEffectsOverlayCanvas.GetOrCreateCanvas();
            // Without a canvas nothing is built or registered.
            if (canvas == null)
            {
                return;
            }

            GameObject root = new GameObject("RTI StatusEffect Overlay - " + key, typeof(RectTransform), typeof(CanvasGroup), typeof(RtiStatusEffectOverlayDriver));
            root.transform.SetParent(canvas.transform, false);
            // Overlays draw under the icon row.
            root.transform.SetAsFirstSibling();
            RectTransform rootRect = root.GetComponent<RectTransform>();
            Stretch(rootRect, Vector2.zero, Vector2.one);

            // The art sits in its own group so the pulse dims it without dimming the particles.
            GameObject art = new GameObject("Art", typeof(RectTransform), typeof(CanvasGroup));
            art.transform.SetParent(rootRect, false);
            RectTransform artRect = art.GetComponent<RectTransform>();
            Stretch(artRect, Vector2.zero, Vector2.one);

            foreach (OverlayLayer layer in layers)
            {
                // Missing sprites are skipped with a warning; the overlay still appears with
                // whatever layers did load.
                Sprite sprite = RepoAssets.LoadAssetExact<Sprite>(layer.AssetName);
                if (sprite == null)
                {
                    Plugin.Log.LogWarning("RTI status effect overlay sprite was not found: " + layer.AssetName);
                    continue;
                }

                RtiStatusEffectIconItem.ConfigureIconSpriteForUi(sprite);
                Image image = CreateImage(artRect, "Layer - " + layer.AssetName);
                Stretch(image.rectTransform, layer.AnchorMin, layer.AnchorMax);
                image.sprite = sprite;
                image.preserveAspect = false;
            }

            RtiStatusEffectOverlayDriver driver = root.GetComponent<RtiStatusEffectOverlayDriver>();
            // Initialize starts the root at alpha 0, so Update fades it in.
            driver.Initialize(key, expireAt, triggerId, art.GetComponent<CanvasGroup>());

            if (RtiStatusEffectOverlayOptions.ParticlesEnabled && particleCount > 0 && particleOpacity > 0f)
            {
                // The canvas rect size is used when positive; a zero width or height falls back to
                // the screen size.
                Rect canvasRect = canvas.GetComponent<RectTransform>().rect;
                Vector2 size = new Vector2(
                    canvasRect.width > 0f ? canvasRect.width : Screen.width,
                    canvasRect.height > 0f ? canvasRect.height : Screen.height);
                float particleSize = ParticleBaseSize * Mathf.Max(0.1f, RtiStatusEffectOverlayOptions.ParticleSizeMultiplier);
                foreach (Rect area in particleAreas(size))
                {
                    // particleCount images for each area, so Celerity's two areas get twice the
                    // count.
                    for (int i = 0; i < particleCount; i++)
                    {
                        // Particles are children of the root rather than Art, so they fade with
                        // the overlay but are not dimmed by the pulse.
                        Image particle = CreateImage(rootRect, "Particle");
                        RectTransform particleRect = particle.rectTransform;
                        // Anchored to the root's bottom-left corner, so anchoredPosition lines up
                        // with the area rectangles.
                        particleRect.anchorMin = Vector2.zero;
                        particleRect.anchorMax = Vector2.zero;
                        particleRect.sizeDelta = new Vector2(particleSize, particleSize);
                        // A negative speed multiplier is clamped to 0, leaving the particles still
                        // apart from their twinkle.
                        driver.AddParticle(particle, area, particleVelocity * Mathf.Max(0f, particleSpeed), particleOpacity);
                    }
                }
            }

            // Only reached once every object exists, so a driver is registered only after it is
            // fully built.
            Overlays[key] = driver;
        }

        private static Image CreateImage(RectTransform parent, string name)
        {
            GameObject imageObject = new GameObject(name, typeof(RectTransform), typeof(Image));
            imageObject.transform.SetParent(parent, false);
            Image image = imageObject.GetComponent<Image>();
            // Not a raycast target, so the overlay never catches clicks meant for the UI
            // underneath.
            image.raycastTarget = false;
            image.color = Color.white;
            return image;
        }

        private static void Stretch(RectTransform rect, Vector2 anchorMin, Vector2 anchorMax)
        {
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            // Zero offsets make the rect exactly fill its anchor box.
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Per-particle state; Position is in the root's space from its bottom-left, and Phase
        /// offsets the twinkle so particles do not blink together.
        /// </summary>
        private sealed class Particle
        {
            public Image Image;
            public Rect Area;
            public Vector2 Position;
            public Vector2 Velocity;
            public float Opacity;
            public float Phase;
        }

        /// <summary>
        /// Lives on the overlay root, runs the fade, pulse and particle animation, and destroys its
        /// own GameObject when the fade-out ends.
        /// </summary>
        private sealed class RtiStatusEffectOverlayDriver : MonoBehaviour
        {
            private readonly List<Particle> particles = new List<Particle>();
            private CanvasGroup canvasGroup;
            private CanvasGroup artGroup;
            private string key = "";
            private string triggerId = "";
            private float shownAt;
            private float expireAt;
            /// <summary>
            /// -1 means no hide has started; any value of 0 or more is the time the fade-out began.
            /// </summary>
            private float hideStartedAt = -1f;

            public void Initialize(string overlayKey, float expiresAt, string trigger, CanvasGroup art)
            {
                artGroup = art;
                artGroup.interactable = false;
                artGroup.blocksRaycasts = false;
                canvasGroup = GetComponent<CanvasGroup>();
                canvasGroup.alpha = 0f;
                canvasGroup.interactable = false;
                canvasGroup.blocksRaycasts = false;
                key = overlayKey;
                triggerId = trigger ?? "";
                shownAt = Time.time;
                expireAt = expiresAt;
            }

            /// <summary>
            /// Also cancels a fade-out in progress: fadeOut jumps back to 1, so the overlay returns
            /// to full strength.
            /// </summary>
            public void Extend(float expiresAt, string trigger)
            {
                expireAt = Mathf.Max(expireAt, expiresAt);
                triggerId = trigger ?? "";
                hideStartedAt = -1f;
            }

            /// <summary>
            /// Calling again during a fade does not restart it.
            /// </summary>
            public void BeginHide()
            {
                if (hideStartedAt < 0f)
                {
                    hideStartedAt = Time.time;
                }
            }

            public void AddParticle(Image image, Rect area, Vector2 velocity, float opacity)
            {
                // Each particle starts at a random point of its area with a random heading
                // around the effect's drift: the sign of the horizontal drift and ±50% speed.
                Vector2 drift = new Vector2(velocity.x * (UnityEngine.Random.value < 0.5f ? -1f : 1f), velocity.y);
                particles.Add(new Particle
                {
                    Image = image,
                    Area = area,
                    Position = new Vector2(area.x + UnityEngine.Random.value * area.width, area.y + UnityEngine.Random.value * area.height),
                    Velocity = drift * UnityEngine.Random.Range(0.5f, 1.5f),
                    Opacity = opacity,
                    Phase = UnityEngine.Random.value * Mathf.PI * 2f
                });
            }

            private void Update()
            {
                float now = Time.time;
                // Reaching the expiry starts the same fade-out that BeginHide starts.
                if (hideStartedAt < 0f && now >= expireAt)
                {
                    hideStartedAt = now;
                }

                // Example with FadeSeconds 0.4: 0.2 s after showing, fadeIn is 0.5; the root alpha
                // takes the smaller of fadeIn and fadeOut.
                float fadeIn = Mathf.Clamp01((now - shownAt) / FadeSeconds);
                float fadeOut = hideStartedAt >= 0f ? 1f - Mathf.Clamp01((now - hideStartedAt) / FadeSeconds) : 1f;
                // Destroyed once a full FadeSeconds has passed since the hide began.
                if (hideStartedAt >= 0f && fadeOut <= 0f)
                {
                    Destroy(gameObject);
                    return;
                }

                // Full strength for PulseHoldSeconds, then one dip to the lower multiplier and back
                // over PulseSeconds, repeating.
                float hold = Mathf.Max(0f, RtiStatusEffectOverlayOptions.PulseHoldSeconds);
                float pulse = Mathf.Max(0.01f, RtiStatusEffectOverlayOptions.PulseSeconds);
                // Example: hold 2 and pulse 1 give a 3 s cycle; 2.5 s into it, dip = sin(π·0.5) =
                // 1, the lower multiplier, and at 3 s it is back near 0.
                float cycleTime = Mathf.Repeat(now - shownAt, hold + pulse);
                float dip = cycleTime <= hold ? 0f : Mathf.Sin(Mathf.PI * (cycleTime - hold) / pulse);
                float multiplier = Mathf.Lerp(RtiStatusEffectOverlayOptions.PulseUpperOpacityMultiplier, RtiStatusEffectOverlayOptions.PulseLowerOpacityMultiplier, dip);
                canvasGroup.alpha = Mathf.Min(fadeIn, fadeOut);
                // The art group's alpha multiplies with the root group's alpha, so fading still
                // applies on top of the pulse.
                artGroup.alpha = RtiStatusEffectOverlayOptions.OverlayBaseOpacity * multiplier;

                float deltaTime = Time.deltaTime;
                foreach (Particle particle in particles)
                {
                    // Particles whose image was destroyed are skipped but stay in the list.
                    if (particle.Image == null)
                    {
                        continue;
                    }

                    // Particles wrap inside their area and twinkle between 20% and 100% of their
                    // effect's particle opacity.
                    particle.Position += particle.Velocity * deltaTime;
                    Rect area = particle.Area;
                    // Mathf.Repeat wraps in both directions: with area x 100 and width 50, x 160
                    // becomes 110 and x 95 becomes 145; sizes under 1 count as 1.
                    particle.Position.x = area.x + Mathf.Repeat(particle.Position.x - area.x, Mathf.Max(1f, area.width));
                    particle.Position.y = area.y + Mathf.Repeat(particle.Position.y - area.y, Mathf.Max(1f, area.height));
                    particle.Image.rectTransform.anchoredPosition = particle.Position;
                    float twinkle = 0.6f + (0.4f * Mathf.Sin((now * 3f) + particle.Phase));
                    particle.Image.color = new Color(1f, 1f, 1f, Mathf.Clamp01(particle.Opacity * twinkle));
                }
            }

            private void OnDestroy()
            {
                // Removes the entry only if it still points to this driver, so destroying an older
                // driver cannot unregister a newer one under the same key.
                if (Overlays.TryGetValue(key, out RtiStatusEffectOverlayDriver current) && current == this)
                {
                    Overlays.Remove(key);
                }
            }
        }
    }
}
