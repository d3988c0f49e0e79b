/*
 * Prepares outline materials and keeps them animated at runtime. ConfigureRuntimeMaterial writes a
 * set of starting shader values. Per-frame callers then push elapsed animation time and a fade
 * opacity back into the material: AdvancePresentationOpacity computes the opacity from timestamps,
 * and ApplyPresentationOpacity writes it. Every material write goes through the IfPresent setters,
 * which skip shaders lacking the property and swallow errors. Two string helpers build a
 * slash-separated hierarchy path for a transform and test whether any word in such a path equals a
 * token.
 */
using System;
using System.Text;
using UnityEngine;

namespace RepoTwitchIntegration
{
    internal static class RtiPlayerOutlineMaterialUtility
    {
        /// <summary>
        /// Floor for the material's render queue; in Unity, lower queue values draw first, so the
        /// outline draws after anything queued below this.
        /// </summary>
        private const int MinimumRenderQueue = 3050;
        /// <summary>
        /// Length of both the fade-in and the fade-out, and also the divisor that caps opacity
        /// change at the full 0–1 range per 0.5 s.
        /// </summary>
        private const float PresentationFadeSeconds = 0.5f;

        public static void ConfigureRuntimeMaterial(Material material)
        {
            if (material == null)
            {
                return;
            }

            // Each write is skipped when the shader lacks the property, so one call suits
            // materials made from different shaders.
            SetFloatIfPresent(material, "_RTIStartTime", 0.0f);
            SetFloatIfPresent(material, "_RTIElapsedTime", 0.0f);
            SetFloatIfPresent(material, "_PreviewAnimationLoop", 1.0f);
            SetFloatIfPresent(material, "_OutlineOpacity", 1.0f);
            SetFloatIfPresent(material, "_RTIOpacity", 1.0f);
            SetFloatIfPresent(material, "_RTISharedMaskSpaceEnabled", 0.0f);
            SetFloatIfPresent(material, "_RTIStencilWriteEnabled", 0.0f);
            SetFloatIfPresent(material, "_RTIOutlineRenderEnabled", 1.0f);
            SetFloatIfPresent(material, "_RTIStencilRef", 0.0f);
            // 8 matches the value of UnityEngine.Rendering.CompareFunction.Always.
            SetFloatIfPresent(material, "_RTIStencilComp", 8.0f);
            SetFloatIfPresent(material, "_RTIStencilInflation", 0.0f);

            try
            {
                // Only raises the queue: a queue of 2000 becomes 3050, while 3100 stays 3100.
                material.renderQueue = Mathf.Max(RtiPlayerOutlineMaterialUtility.MinimumRenderQueue, material.renderQueue);
                if (material.HasProperty("_DoubleSidedGI"))
                {
                    // Copies the shader float onto the material flag, treating any value above 0.5
                    // as on.
                    material.doubleSidedGI = material.GetFloat("_DoubleSidedGI") > 0.5f;
                }
            }
            catch
            {
            }
        }

        public static void ResetRuntimeAnimationTime(Material material)
        {
            RtiPlayerOutlineMaterialUtility.SetFloatIfPresent(material, "_RTIElapsedTime", 0.0f);
        }

        public static void UpdateRuntimeAnimationTime(Material material, float animationStartedAtTime)
        {
            if (material == null)
            {
                return;
            }

            // Clamped at zero so a start time later than now gives 0 rather than negative time;
            // with Time.time 12.3 and a start of 10 the shader gets 2.3.
            float elapsedTime = Mathf.Max(0.0f, Time.time - animationStartedAtTime);
            RtiPlayerOutlineMaterialUtility.SetFloatIfPresent(material, "_RTIElapsedTime", elapsedTime);
        }

        public static float AdvancePresentationOpacity(float currentOpacity, float presentationStartedAtTime, float expireAtTime)
        {
            // fadeIn ramps 0 to 1 over the first 0.5 s, and fadeOut ramps 1 to 0 over the last 0.5
            // s before expireAtTime. An expireAtTime of zero or less means no fade-out. With a
            // start of 10, an expiry of 20 and a time of 10.25, fadeIn is 0.5 and fadeOut is 1.
            float fadeIn = Mathf.Clamp01((Time.time - presentationStartedAtTime) / RtiPlayerOutlineMaterialUtility.PresentationFadeSeconds);
            float fadeOut = expireAtTime <= 0.0f ? 1.0f : Mathf.Clamp01((expireAtTime - Time.time) / RtiPlayerOutlineMaterialUtility.PresentationFadeSeconds);
            // The smaller ramp wins, and SmoothStep eases it, so 0.5 stays 0.5 while 0.1 becomes
            // 0.028.
            float targetOpacity = Mathf.SmoothStep(0.0f, 1.0f, Mathf.Min(fadeIn, fadeOut));
            // The per-frame step is limited to deltaTime/0.5; at 0.016 s a frame the opacity moves
            // at most 0.032. A sudden change of target therefore still fades instead of jumping.
            return Mathf.MoveTowards(Mathf.Clamp01(currentOpacity), targetOpacity, Time.deltaTime / RtiPlayerOutlineMaterialUtility.PresentationFadeSeconds);
        }

        public static void ApplyPresentationOpacity(Material material, float opacity)
        {
            // Both opacity properties get the same value, so shaders using either name follow the
            // fade.
            float clampedOpacity = Mathf.Clamp01(opacity);
            RtiPlayerOutlineMaterialUtility.SetFloatIfPresent(material, "_OutlineOpacity", clampedOpacity);
            RtiPlayerOutlineMaterialUtility.SetFloatIfPresent(material, "_RTIOpacity", clampedOpacity);
        }

        /// <summary>
        /// A null material or blank name returns silently, and exceptions are swallowed, so callers
        /// get no sign that a write failed.
        /// </summary>
        public static void SetFloatIfPresent(Material material, string propertyName, float value)
        {
            if (material == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return;
            }

            try
            {
                if (material.HasProperty(propertyName))
                {
                    material.SetFloat(propertyName, value);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same guards and silent failure as SetFloatIfPresent.
        /// </summary>
        public static void SetColorIfPresent(Material material, string propertyName, Color value)
        {
            if (material == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return;
            }

            try
            {
                if (material.HasProperty(propertyName))
                {
                    material.SetColor(propertyName, value);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same guards and silent failure as SetFloatIfPresent.
        /// </summary>
        public static void SetVectorIfPresent(Material material, string propertyName, Vector4 value)
        {
            if (material == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return;
            }

            try
            {
                if (material.HasProperty(propertyName))
                {
                    material.SetVector(propertyName, value);
                }
            }
            catch
            {
            }
        }

        public static string BuildTransformPath(Transform transform)
        {
            if (transform == null)
            {
                return "";
            }

            // Built leaf-first and prefixed with each ancestor, giving "Root/Body/Head" for Head
            // under Body under Root.
            StringBuilder path = new StringBuilder(transform.name ?? "");
            Transform ancestor = transform.parent;
            int depth = 0;
            // The walk stops after 16 ancestors, so deeper hierarchies lose their top-most names.
            while (ancestor != null && depth < 16)
            {
                path.Insert(0, ancestor.name + "/");
                ancestor = ancestor.parent;
                depth++;
            }

            return path.ToString();
        }

        /// <summary>
        /// Matches whole words only. Within each segment, letters and digits are lowercased and
        /// every other character becomes a space. "Hat_Brim(Clone)" thus yields "hat", "brim" and
        /// "clone": the token "brim" matches, but "bri" does not. The comparison ignores case, so
        /// "BRIM" matches too.
        /// </summary>
        public static bool PathContainsToken(string path, string token)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            string[] segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string segment in segments)
            {
                StringBuilder normalised = new StringBuilder(segment.Length);
                foreach (char character in segment)
                {
                    normalised.Append(char.IsLetterOrDigit(character) ? char.ToLowerInvariant(character) : ' ');
                }

                string[] words = normalised.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string word in words)
                {
                    if (string.Equals(word, token, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
