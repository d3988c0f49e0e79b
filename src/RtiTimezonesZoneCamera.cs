/*
 * Tracks whether the local player is inside any timezone zone and drives three effects from that
 * one combined flag: a camera-smoothing flag, a swirling purple screen vignette and a
 * status-effect icon. RtiTimezonesLocalZonePresence.SetZoneInside is the entry point. It updates a
 * per-zone set under a lock, then pushes the "inside any zone" result to
 * RtiTimezonesCameraSmoothingState and RtiTimezonesCameraVignette, and shows or hides the icon
 * only when that result changes. The vignette lazily builds a persistent overlay canvas with two
 * rotating images sharing one generated texture. A hidden MonoBehaviour forwards Unity's per-frame
 * Update so the images fade and spin, and the overlay switches itself off once fully faded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using MenuLib.Structs;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Holds one flag behind a lock so reads and writes from different threads see a consistent
    /// value; SetZoneInside writes it on every call.
    /// </summary>
    internal static class RtiTimezonesCameraSmoothingState
    {
        private static readonly object StateLock = new object();
        private static bool active;

        public static bool IsActive
        {
            get
            {
                lock (StateLock)
                {
                    return active;
                }
            }
        }

        public static void SetActive(bool enabled)
        {
            lock (StateLock)
            {
                active = enabled;
            }
        }
    }

    internal static class RtiTimezonesLocalZonePresence
    {
        private const string StatusEffectKey = "eventchronoshifters";
        private const string StatusEffectName = "Chronoshifters";

        private static readonly object StateLock = new object();
        /// <summary>
        /// A key being present means the player is inside that zone. Keys compare
        /// case-insensitively, so "ZoneA" and "zonea" count as one zone.
        /// </summary>
        private static readonly Dictionary<string, bool> ZoneInsideStates = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private static bool iconVisible;
        /// <summary>
        /// Records the trigger id used when the icon was shown, so the later hide can pass the same
        /// id.
        /// </summary>
        private static string activeTriggerId = "";

        public static void SetZoneInside(string zoneId, bool inside, float remainingDuration, string triggerId)
        {
            // Blank ids all share the "zone" key, so one unnamed zone reporting exit clears the
            // state for every unnamed zone.
            if (string.IsNullOrWhiteSpace(zoneId))
                zoneId = "zone";

            bool showIcon;
            bool hideIcon;
            bool anyZoneInside;
            string previousTriggerId = "";

            lock (StateLock)
            {
                // Exits remove the key rather than storing false, so Count equals the number of
                // zones the player is inside.
                if (inside)
                    ZoneInsideStates[zoneId] = true;
                else
                    ZoneInsideStates.Remove(zoneId);

                anyZoneInside = ZoneInsideStates.Count > 0;
                // Icon changes fire only on transitions. For example, entering a second zone while
                // already inside one leaves showIcon false, so no duplicate ShowEffect is sent.
                showIcon = anyZoneInside && !iconVisible;
                hideIcon = !anyZoneInside && iconVisible;

                if (showIcon)
                {
                    iconVisible = true;
                    activeTriggerId = triggerId ?? "";
                }
                else if (hideIcon)
                {
                    iconVisible = false;
                    previousTriggerId = activeTriggerId;
                    activeTriggerId = "";
                }
            }

            // These run outside the lock on every call, even without a transition, so the vignette
            // picks up the current option values each time.
            RtiTimezonesCameraSmoothingState.SetActive(anyZoneInside);
            RtiTimezonesCameraVignette.SetActive(anyZoneInside, RtiTimezonesEventOptions.ZoneCameraVignetteOpacity, RtiTimezonesEventOptions.ZoneCameraVignetteSwirlSpeed);

            // The 3600-second duration keeps the icon up until the explicit HideEffect on leaving
            // the last zone.
            if (showIcon)
                RtiStatusEffectsManager.ShowEffect(StatusEffectKey, StatusEffectName, 3600f, triggerId ?? "", "flashStart=0");

            // Falls back to the caller's triggerId when no id was remembered from the show.
            if (hideIcon)
                RtiStatusEffectsManager.HideEffect(StatusEffectKey, string.IsNullOrWhiteSpace(previousTriggerId) ? triggerId : previousTriggerId);
        }
    }

    internal static class RtiTimezonesCameraVignette
    {
        /// <summary>
        /// Exists only to get Unity's per-frame Update call into the static class.
        /// </summary>
        private sealed class RtiTimezonesCameraVignetteController : MonoBehaviour
        {
            private void Update()
            {
                RtiTimezonesCameraVignette.Update();
            }
        }

        private static GameObject rootObject;
        private static Canvas canvas;
        private static RawImage primaryImage;
        private static RawImage secondaryImage;
        private static Texture2D vignetteTexture;
        private static float currentAlpha;
        private static float targetAlpha;
        private static float requestedOpacity = 1f;
        private static float swirlSpeed = 180f;
        private static float rotation;

        /// <summary>
        /// Values are clamped before use. For example, opacity 1.4 becomes 1 and speed 900 becomes
        /// 720 degrees per second. The root is reactivated here because Update deactivates it after
        /// a full fade-out.
        /// </summary>
        public static void SetActive(bool active, float opacity, float speed)
        {
            EnsureCreated();
            requestedOpacity = Mathf.Clamp01(opacity);
            swirlSpeed = Mathf.Clamp(speed, -720f, 720f);
            targetAlpha = active ? requestedOpacity : 0f;
            if (rootObject != null && !rootObject.activeSelf)
                rootObject.SetActive(true);
        }

        private static void EnsureCreated()
        {
            // The overlay is built once. Any exception during creation is only logged, and only
            // when extended logging is on.
            if (rootObject != null)
                return;

            try
            {
                rootObject = new GameObject("RTI Timezones Camera Vignette");
                rootObject.hideFlags = HideFlags.HideAndDontSave;
                // HideAndDontSave together with DontDestroyOnLoad keeps the overlay alive across
                // scene loads.
                UnityEngine.Object.DontDestroyOnLoad(rootObject);
                canvas = rootObject.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A very high sorting order draws this overlay above overlay canvases that use
                // lower orders.
                canvas.sortingOrder = 32700;
                CanvasScaler scaler = rootObject.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.matchWidthOrHeight = 0.5f;
                GraphicRaycaster raycaster = rootObject.AddComponent<GraphicRaycaster>();
                // The raycaster is disabled and the images are not raycast targets, so the overlay
                // never intercepts clicks.
                raycaster.enabled = false;
                rootObject.AddComponent<RtiTimezonesCameraVignetteController>();
                vignetteTexture = CreateVignetteTexture();
                // The secondary layer is larger and starts turned 45 degrees. It is matched by the
                // 45-degree offset applied in Update.
                primaryImage = CreateVignetteImage("RTI Timezones Vignette Primary", 1.55f, 0f);
                secondaryImage = CreateVignetteImage("RTI Timezones Vignette Secondary", 1.85f, 45f);
                SetImageAlpha(primaryImage, 0f);
                SetImageAlpha(secondaryImage, 0f);
            }
            catch (Exception caught)
            {
                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                    Plugin.Log.LogWarning("Could not create Timezones camera vignette: " + caught.Message);
            }
        }

        private static RawImage CreateVignetteImage(string objectName, float scale, float initialRotation)
        {
            if (rootObject == null || vignetteTexture == null)
                return null;

            GameObject imageObject = new GameObject(objectName);
            imageObject.hideFlags = HideFlags.HideAndDontSave;
            imageObject.transform.SetParent(rootObject.transform, false);
            RawImage image = imageObject.AddComponent<RawImage>();
            image.texture = vignetteTexture;
            image.raycastTarget = false;

            RectTransform rect = image.rectTransform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            // A 1440-unit square scaled by at least 1.55 has an inscribed radius of at least 1116,
            // past the 1920x1080 half-diagonal of about 1101, so no corner shows at any angle.
            rect.sizeDelta = new Vector2(1440f, 1440f);
            rect.localScale = Vector3.one * Mathf.Max(1f, scale);
            rect.localRotation = Quaternion.Euler(0f, 0f, initialRotation);
            return image;
        }

        /// <summary>
        /// The texture uses one purple colour with varying alpha. The centre is at 127.5, and
        /// maxDistance is about 180.3. The centre pixel gets edge 0 and is fully transparent. A
        /// corner gets edge 1 and alpha between 0.155 and 0.62. The sine of angle*4 gives four
        /// lobes, which twist outward by up to 18 radians.
        /// </summary>
        private static Texture2D CreateVignetteTexture()
        {
            int size = 256;
            Texture2D tex = new Texture2D(size, size, TextureFormat.ARGB32, false);
            tex.name = "RTI Timezones Swirly Purple Vignette";
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Vector2 center = new Vector2((size - 1) * 0.5f, (size - 1) * 0.5f);
            float maxDistance = center.magnitude;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    Vector2 local = new Vector2(x, y) - center;
                    float normalized = Mathf.Clamp01(local.magnitude / maxDistance);
                    float edge = Mathf.SmoothStep(0.28f, 1f, normalized);
                    float angle = Mathf.Atan2(local.y, local.x);
                    float swirl = (Mathf.Sin(angle * 4f + normalized * 18f) + 1f) * 0.5f;
                    float alpha = edge * Mathf.Lerp(0.25f, 1f, swirl) * 0.62f;
                    Color color = new Color(0.58f, 0.04f, 1f, alpha);
                    tex.SetPixel(x, y, color);
                }
            }

            // This uploads without mipmaps and marks the texture non-readable, so later SetPixel
            // calls on it would fail.
            tex.Apply(false, true);
            return tex;
        }

        private static void Update()
        {
            if (rootObject == null)
                return;

            // Alpha moves 5 units per second when fading in and 6 when fading out, so a full fade
            // takes 0.2 s in and about 0.17 s out. Unscaled time keeps it running even when
            // timeScale is 0.
            float fade = targetAlpha > currentAlpha ? 5f : 6f;
            currentAlpha = Mathf.MoveTowards(currentAlpha, targetAlpha, Time.unscaledDeltaTime * fade);
            rotation += swirlSpeed * Time.unscaledDeltaTime;
            if (primaryImage != null)
            {
                primaryImage.rectTransform.localRotation = Quaternion.Euler(0f, 0f, rotation);
                // The primary layer gets 75% of the shared alpha and the secondary 38%.
                SetImageAlpha(primaryImage, currentAlpha * 0.75f);
            }

            if (secondaryImage != null)
            {
                // The secondary spins the opposite way at 72% of the primary's speed while keeping
                // its starting 45-degree offset.
                secondaryImage.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -rotation * 0.72f + 45f);
                SetImageAlpha(secondaryImage, currentAlpha * 0.38f);
            }

            // Deactivating the root also stops the controller's Update until SetActive turns it
            // back on.
            if (currentAlpha <= 0.001f && targetAlpha <= 0.001f)
                rootObject.SetActive(false);
        }

        private static void SetImageAlpha(RawImage image, float alpha)
        {
            // Null here means that image could not be created because the root or the texture was
            // missing.
            if (image == null)
                return;

            Color color = image.color;
            color.a = Mathf.Clamp01(alpha);
            image.color = color;
        }
    }
}
