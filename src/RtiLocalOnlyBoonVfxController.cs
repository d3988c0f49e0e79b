/*
 * Fades every Light under the object linearly from intensity 2.2 to 0 over the given duration,
 * then destroys the object. Without Initialize, both times stay 0 and the first Update destroys
 * it.
 */
using System;
using UnityEngine;

namespace RepoTwitchIntegration
{
    internal sealed class RtiLocalOnlyBoonVfxController : MonoBehaviour
    {
        private float expireAtTime;
        private float startTime;
        private Light[] lights = Array.Empty<Light>();

        public void Initialize(float duration)
        {
            startTime = Time.time;
            expireAtTime = Time.time + Math.Max(0.1f, duration);
            lights = GetComponentsInChildren<Light>(true);
        }

        private void Update()
        {
            // Recomputes the floored lifetime that Initialize set.
            float total = Math.Max(0.1f, expireAtTime - startTime);
            float remaining = expireAtTime - Time.time;

            if (remaining <= 0f)
            {
                Destroy(gameObject);
                return;
            }

            float t = Mathf.Clamp01(remaining / total);

            foreach (Light light in lights)
            {
                if (light == null)
                {
                    continue;
                }

                // Example: with a 4 s duration and 1 s elapsed, t is 0.75 and the intensity is
                // 1.65.
                light.intensity = Mathf.Lerp(0f, 2.2f, t);
            }
        }
    }
}
