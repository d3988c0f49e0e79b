/*
 * Keeps a light effect stuck to a followed transform at a fixed offset and pulses the intensity of
 * the Light components captured under it. It can also blend their color between two colors, and
 * destroys itself once the target is gone or its lifetime ends. Initialize must run before the
 * first LateUpdate; otherwise target is still null and the object destroys itself at once.
 * EnableColorCycle can be called after Initialize to add the color blend. Child transforms can
 * optionally be spun in a circle around the effect's centre.
 */
using System;
using UnityEngine;

namespace RepoTwitchIntegration
{
    internal sealed class RtiAttachedPlayerEffectLightController : MonoBehaviour
    {
        private Transform target;
        private Vector3 offset;
        private float expireAtTime;
        private float baseIntensity;
        private float pulseIntensity;
        private float pulseSpeed;
        private bool orbitChildren;
        private bool colorCycleEnabled;
        private Color colorCycleA = Color.white;
        private Color colorCycleB = Color.red;
        private float colorCycleSpeed = 1f;
        private Light[] lights = Array.Empty<Light>();

        public void Initialize(
            Transform followTarget,
            Vector3 followOffset,
            float duration,
            float lightBaseIntensity,
            float lightPulseIntensity,
            float lightPulseSpeed,
            bool orbit)
        {
            target = followTarget;
            offset = followOffset;
            // Duration is floored at 0.1 s, so a zero or negative duration still gives a brief
            // lifetime instead of expiring at once.
            expireAtTime = Time.time + Math.Max(0.1f, duration);
            baseIntensity = Math.Max(0f, lightBaseIntensity);
            pulseIntensity = Math.Max(0f, lightPulseIntensity);
            pulseSpeed = Math.Max(0f, lightPulseSpeed);
            orbitChildren = orbit;
            // Lights are collected once, including inactive ones, so lights added later are not
            // driven.
            lights = GetComponentsInChildren<Light>(true);
        }

        public void EnableColorCycle(Color firstColor, Color secondColor, float speed)
        {
            colorCycleEnabled = true;
            colorCycleA = firstColor;
            colorCycleB = secondColor;
            // The floor keeps the cycle moving even when the speed is zero or negative.
            colorCycleSpeed = Math.Max(0.01f, speed);
        }

        private void LateUpdate()
        {
            // A target that was destroyed or never set removes the effect rather than leaving it
            // floating in place.
            if (target == null)
            {
                Destroy(gameObject);
                return;
            }

            if (Time.time > expireAtTime)
            {
                Destroy(gameObject);
                return;
            }

            // Running in LateUpdate picks up the target's position after this frame's Update
            // movement.
            transform.position = target.position + offset;

            float pulse = Mathf.Sin(Time.time * pulseSpeed);
            // Example: base 2 and pulse 1 swing between 1 and 3; if the pulse exceeds the base,
            // negative values are clamped to 0 below.
            float intensity = baseIntensity + (pulse * pulseIntensity);
            Color? cyclingColor = null;

            if (colorCycleEnabled)
            {
                // The sine is remapped from -1..1 to 0..1 so the blend reaches both end colors
                // fully.
                float sample = (Mathf.Sin(Time.time * colorCycleSpeed) + 1f) * 0.5f;
                cyclingColor = Color.Lerp(colorCycleA, colorCycleB, sample);
            }

            foreach (Light light in lights)
            {
                if (light == null)
                {
                    continue;
                }

                light.intensity = Math.Max(0f, intensity);

                if (cyclingColor.HasValue)
                {
                    light.color = cyclingColor.Value;
                }
            }

            if (!orbitChildren)
            {
                return;
            }

            // At 180 degrees per second, the children complete one revolution every 2 seconds.
            float orbitAngle = Time.time * 180f;
            int childCount = transform.childCount;

            for (int i = 0; i < childCount; i++)
            {
                Transform child = transform.GetChild(i);
                if (child == null)
                {
                    continue;
                }

                // Children are spaced evenly, so three children sit 120 degrees apart on a
                // 0.45-unit circle in the local XZ plane.
                float angle = orbitAngle + ((360f / Math.Max(1, childCount)) * i);
                float radians = angle * Mathf.Deg2Rad;
                child.localPosition = new Vector3(
                    Mathf.Cos(radians) * 0.45f,
                    0f,
                    Mathf.Sin(radians) * 0.45f);
            }
        }
    }
}
