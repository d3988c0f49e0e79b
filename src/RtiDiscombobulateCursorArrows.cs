/*
 * Draws two arrows on the shared status-effects overlay canvas that pulse as the mouse moves left
 * or right while a Discombobulate trigger is active. Mouse movement is added to a static
 * accumulator by RecordMouseX. Once per frame the single manager instance turns that sum into
 * eased left and right intensities, then into the opacity and scale of each arrow. Visibility
 * fades in and out over a fixed time, and is forced off while the escape menu counts as open. A
 * Harmony prefix on the game's escape-menu methods keeps that open state current through a short
 * real-time deadline.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RepoTwitchIntegration
{
    internal sealed class RtiDiscombobulateCursorArrowsManager : MonoBehaviour
    {
        /// <summary>
        /// Name the parent canvas must match, ignoring case, for ResolveOwningCanvasObject to
        /// record it as the owning canvas.
        /// </summary>
        private const string OverlayCanvasName = "RTI StatusEffectsOverlay Canvas";
        /// <summary>
        /// Sorting order that ConfigureOverlayCanvas assigns to the overlay canvas.
        /// </summary>
        private const int OverlayCanvasSortingOrder = 32730;
        private const float VisibilityAnimationSeconds = 0.20f;
        private const float HiddenVisibilityScale = 0.65f;

        /// <summary>
        /// Trimmed asset names already warned about, compared ignoring case, so each missing sprite
        /// is logged once per process.
        /// </summary>
        private static readonly HashSet<string> MissingSpriteWarnings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The one live manager. Awake sets it; OnDisable and OnDestroy clear it when it points at
        /// themselves.
        /// </summary>
        private static RtiDiscombobulateCursorArrowsManager? instance;
        /// <summary>
        /// Static so the request outlives the instance: an Awake that runs later reads it and
        /// starts active.
        /// </summary>
        private static bool requestedActive;
        private static string activeTriggerId = "";
        /// <summary>
        /// Real-time deadline, in seconds since startup, until which the escape menu counts as
        /// open; zero means closed.
        /// </summary>
        private static float escapeMenuOpenUntilRealtime;
        /// <summary>
        /// Sum of raw mouse X input since the last frame the arrows consumed it; positive values
        /// drive the left arrow, negative the right.
        /// </summary>
        private static float accumulatedRawMouseX;

        private RectTransform? rectTransform;
        private CanvasGroup? canvasGroup;
        private GameObject? owningCanvasObject;
        private RtiDiscombobulateCursorArrowItem? leftArrow;
        private RtiDiscombobulateCursorArrowItem? rightArrow;
        private Sprite? leftSprite;
        private Sprite? rightSprite;
        private string loadedLeftAssetName = "";
        private string loadedRightAssetName = "";
        private float leftIntensity;
        private float rightIntensity;
        /// <summary>
        /// Fade progress from 0 (hidden) to 1 (shown), stepped each frame by
        /// UpdateVisibilityProgress.
        /// </summary>
        private float visibilityProgress;

        /// <summary>
        /// The parent argument only decides whether an info line is logged; the root is always
        /// placed under the shared overlay canvas.
        /// </summary>
        public static void Spawn(Transform? parent)
        {
            if (IsInstanceUsable())
            {
                return;
            }

            // A stale instance (disabled, inactive or destroyed) is removed before a new one is
            // built, so two roots do not sit on the canvas.
            ClearInactiveInstance();

            GameObject overlayCanvas = RtiStatusEffectsOverlayCanvas.GetOrCreateCanvas();

            // Awake runs during this constructor, so the static instance and both arrow children
            // exist before the root is parented below.
            GameObject root = new GameObject(
                "DiscombobulateCursorArrows",
                typeof(RectTransform),
                typeof(CanvasGroup),
                typeof(RtiDiscombobulateCursorArrowsManager));

            root.transform.SetParent(overlayCanvas.transform, false);
            // Last sibling draws on top of any other content on the shared canvas.
            root.transform.SetAsLastSibling();

            RectTransform rootRect = root.GetComponent<RectTransform>();
            rootRect.anchorMin = new Vector2(0.5f, 0.5f);
            rootRect.anchorMax = new Vector2(0.5f, 0.5f);
            rootRect.pivot = new Vector2(0.5f, 0.5f);
            rootRect.anchoredPosition = Vector2.zero;
            rootRect.localScale = Vector3.one;
            rootRect.localRotation = Quaternion.identity;

            if (parent == null && Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo("Discombobulate cursor arrows spawned without a HUD parent because they use the shared RTI StatusEffectsOverlay canvas.");
            }
        }

        /// <summary>
        /// Enabling always takes over the trigger id. Disabling with a blank id clears any trigger;
        /// otherwise only the id that enabled it, ignoring case. For example, after enabling with
        /// "abc", a call to disable with "xyz" leaves the arrows on.
        /// </summary>
        public static void SetActive(bool enabled, string triggerId)
        {
            if (enabled)
            {
                requestedActive = true;
                activeTriggerId = triggerId ?? "";

                if (!IsInstanceUsable())
                {
                    // If spawning fails to give a usable instance, requestedActive stays set and
                    // Update picks it up once an instance exists.
                    Spawn(null);
                }

                if (IsInstanceUsable())
                {
                    instance!.SetLocalActive(true);
                }

                return;
            }

            if (string.IsNullOrWhiteSpace(triggerId) || string.Equals(activeTriggerId, triggerId, StringComparison.OrdinalIgnoreCase))
            {
                requestedActive = false;
                activeTriggerId = "";
                // Dropping buffered movement keeps an old swipe from pulsing the arrows the next
                // time they are enabled.
                accumulatedRawMouseX = 0f;

                if (IsInstanceUsable())
                {
                    instance!.SetLocalActive(false);
                }
            }
        }

        /// <summary>
        /// Input arriving while inactive or with the option off is discarded, and the sum is zeroed
        /// so no movement builds up.
        /// </summary>
        public static void RecordMouseX(float rawMouseX)
        {
            if (!requestedActive || !RtiDiscombobulateEventOptions.CursorArrowsEnabled)
            {
                accumulatedRawMouseX = 0f;
                return;
            }

            // Movement of 0.0001 or less in magnitude is treated as no movement.
            if (Mathf.Abs(rawMouseX) <= 0.0001f)
            {
                return;
            }

            accumulatedRawMouseX += rawMouseX;
        }

        private static bool IsInstanceUsable()
        {
            // The first comparison uses Unity's overloaded equality, so a destroyed component
            // counts as null here.
            return instance != null && instance.enabled && instance.gameObject != null && instance.gameObject.activeInHierarchy && instance.rectTransform != null;
        }

        private static void ClearInactiveInstance()
        {
            if (instance == null)
            {
                return;
            }

            if (IsInstanceUsable())
            {
                return;
            }

            // The static is cleared before Destroy so nothing reaches the dying object through it;
            // any exception during cleanup is swallowed.
            RtiDiscombobulateCursorArrowsManager oldInstance = instance;
            instance = null;

            try
            {
                if (oldInstance != null)
                {
                    if (oldInstance.owningCanvasObject != null && Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogInfo("Removed stale Discombobulate cursor arrows while retaining the shared RTI StatusEffectsOverlay canvas.");
                    }

                    if (oldInstance.gameObject != null)
                    {
                        Destroy(oldInstance.gameObject);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stretches the canvas rect to fill its parent and sets a screen-space overlay at a fixed
        /// sorting order with constant pixel scaling at factor 1, so arrow sizes from the options
        /// are screen pixels.
        /// </summary>
        private static void ConfigureOverlayCanvas(GameObject canvasObject)
        {
            if (canvasObject == null)
            {
                return;
            }

            RectTransform rectTransform = canvasObject.GetComponent<RectTransform>();
            if (rectTransform != null)
            {
                rectTransform.anchorMin = Vector2.zero;
                rectTransform.anchorMax = Vector2.one;
                rectTransform.pivot = new Vector2(0.5f, 0.5f);
                rectTransform.offsetMin = Vector2.zero;
                rectTransform.offsetMax = Vector2.zero;
                rectTransform.localPosition = Vector3.zero;
                rectTransform.localScale = Vector3.one;
                rectTransform.localRotation = Quaternion.identity;
            }

            Canvas canvas = canvasObject.GetComponent<Canvas>();
            if (canvas != null)
            {
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.overrideSorting = true;
                canvas.sortingOrder = OverlayCanvasSortingOrder;
                canvas.pixelPerfect = true;
            }

            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            if (scaler != null)
            {
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
                scaler.scaleFactor = 1f;
                scaler.referencePixelsPerUnit = 100f;
            }
        }

        private void Awake()
        {
            owningCanvasObject = ResolveOwningCanvasObject();

            // A second manager destroys its own GameObject and leaves the existing instance in
            // place.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;
            rectTransform = GetComponent<RectTransform>();
            canvasGroup = GetComponent<CanvasGroup>();

            if (canvasGroup != null)
            {
                // Starts fully transparent and ignores raycasts, so the overlay never takes clicks
                // from the UI below it.
                canvasGroup.alpha = 0f;
                canvasGroup.blocksRaycasts = false;
                canvasGroup.interactable = false;
            }

            EnsureArrowItems();

            if (requestedActive)
            {
                SetLocalActive(true);
            }

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo("Discombobulate cursor arrows spawned on the shared RTI StatusEffectsOverlay canvas.");
            }
        }

        private GameObject? ResolveOwningCanvasObject()
        {
            Transform parentTransform = transform.parent;
            // Checks the direct parent first, then any ancestor canvas, and both must carry the
            // overlay canvas name; otherwise null.
            if (parentTransform != null && parentTransform.GetComponent<Canvas>() != null && string.Equals(parentTransform.name, OverlayCanvasName, StringComparison.OrdinalIgnoreCase))
            {
                return parentTransform.gameObject;
            }

            Canvas? parentCanvas = GetComponentInParent<Canvas>();
            if (parentCanvas != null && parentCanvas.gameObject != null && string.Equals(parentCanvas.gameObject.name, OverlayCanvasName, StringComparison.OrdinalIgnoreCase))
            {
                return parentCanvas.gameObject;
            }

            return null;
        }

        private void OnDisable()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }

            owningCanvasObject = null;
        }

        /// <summary>
        /// Turning on does not change the fade, which Update drives from requestedActive, and only
        /// snaps a near-zero progress to exactly 0. Turning off drops buffered input and both
        /// intensities right away.
        /// </summary>
        private void SetLocalActive(bool active)
        {
            if (active)
            {
                if (visibilityProgress <= 0.001f)
                {
                    visibilityProgress = 0f;
                }
            }
            else
            {
                accumulatedRawMouseX = 0f;
                leftIntensity = 0f;
                rightIntensity = 0f;
            }
        }

        private void Update()
        {
            if (canvasGroup == null || rectTransform == null)
            {
                return;
            }

            // The escape-menu check hides the arrows even while the effect is still requested.
            bool shouldDisplay = requestedActive && RtiDiscombobulateEventOptions.CursorArrowsEnabled && !IsEscapeMenuOpen();
            UpdateVisibilityProgress(shouldDisplay);

            if (!shouldDisplay)
            {
                accumulatedRawMouseX = 0f;
            }

            // At or below 0.001 the arrows are fully hidden: alpha 0, scale 0.65, input and
            // intensities reset, and the layout and sprite work below is skipped.
            if (visibilityProgress <= 0.001f)
            {
                canvasGroup.alpha = 0f;
                rectTransform.localScale = Vector3.one * HiddenVisibilityScale;
                accumulatedRawMouseX = 0f;
                leftIntensity = 0f;
                rightIntensity = 0f;
                return;
            }

            // Order matters: arrow items must exist before UpdateArrowVisuals dereferences them,
            // and intensities must be computed before the visuals read them.
            EnsureArrowItems();
            EnsureSpritesLoaded();
            ApplyContainerPosition();
            UpdateArrowIntensities();
            UpdateArrowVisuals();
            ApplyVisibilityVisualState();
        }

        private void UpdateVisibilityProgress(bool shouldDisplay)
        {
            // Unscaled time keeps the fade running when the game's time scale is zero; scaled
            // delta is the fallback for a frame with zero unscaled delta.
            float deltaTime = Time.unscaledDeltaTime > 0f ? Time.unscaledDeltaTime : Time.deltaTime;
            deltaTime = Mathf.Max(0f, deltaTime);

            // With a 0.20 s duration, a 60 fps frame of about 0.0167 s moves progress by about
            // 0.083, so a full fade takes about 12 frames.
            float delta = deltaTime / Mathf.Max(0.01f, VisibilityAnimationSeconds);
            if (shouldDisplay)
            {
                visibilityProgress = Mathf.Clamp01(visibilityProgress + delta);
            }
            else
            {
                visibilityProgress = Mathf.Clamp01(visibilityProgress - delta);
            }
        }

        private void ApplyVisibilityVisualState()
        {
            // At progress 0.5 the eased value is 1 - 0.5^3 = 0.875, giving alpha 0.875 and scale
            // 0.65 + 0.35 * 0.875 ≈ 0.956.
            float eased = CubicEaseOut(visibilityProgress);
            canvasGroup!.alpha = eased;
            rectTransform!.localScale = Vector3.one * Mathf.Lerp(HiddenVisibilityScale, 1f, eased);
        }

        private static bool IsEscapeMenuOpen()
        {
            try
            {
                // True while real time has not passed the deadline, so the menu counts as open
                // until its Update notifications stop for 0.35 s.
                return Time.realtimeSinceStartup <= escapeMenuOpenUntilRealtime;
            }
            catch
            {
                return false;
            }
        }

        public static void NotifyEscapeMenuVisible()
        {
            try
            {
                // Called every frame the menu updates, this keeps pushing the deadline 0.35 s past
                // now; Max keeps a later deadline from being shortened.
                escapeMenuOpenUntilRealtime = Mathf.Max(escapeMenuOpenUntilRealtime, Time.realtimeSinceStartup + 0.35f);
            }
            catch
            {
            }
        }

        public static void NotifyEscapeMenuHidden()
        {
            // Close-type calls end the open state at once rather than waiting for the deadline.
            escapeMenuOpenUntilRealtime = 0f;
        }

        private void EnsureArrowItems()
        {
            if (rectTransform == null)
            {
                return;
            }

            if (leftArrow == null)
            {
                // The sprite may still be null here; the current sprite is passed again each frame
                // through SetVisual. 10 and 20 are passed to Create as each item's own value.
                leftArrow = RtiDiscombobulateCursorArrowItem.Create(rectTransform!, "RTI Discombobulate Cursor Arrow - Left", leftSprite, 10);
            }

            if (rightArrow == null)
            {
                rightArrow = RtiDiscombobulateCursorArrowItem.Create(rectTransform!, "RTI Discombobulate Cursor Arrow - Right", rightSprite, 20);
            }
        }

        private void EnsureSpritesLoaded()
        {
            // Sprites reload only when a configured name differs, ignoring case, from the one last
            // loaded, so asset lookups do not repeat every frame.
            string leftAssetName = RtiDiscombobulateEventOptions.CursorArrowLeftAssetName;
            string rightAssetName = RtiDiscombobulateEventOptions.CursorArrowRightAssetName;

            if (!string.Equals(loadedLeftAssetName, leftAssetName, StringComparison.OrdinalIgnoreCase))
            {
                loadedLeftAssetName = leftAssetName ?? "";
                leftSprite = LoadArrowSprite(loadedLeftAssetName);
            }

            if (!string.Equals(loadedRightAssetName, rightAssetName, StringComparison.OrdinalIgnoreCase))
            {
                loadedRightAssetName = rightAssetName ?? "";
                rightSprite = LoadArrowSprite(loadedRightAssetName);
            }
        }

        private static Sprite? LoadArrowSprite(string assetName)
        {
            if (string.IsNullOrWhiteSpace(assetName))
            {
                return null;
            }

            // Exact-name lookup on the trimmed name; a miss leaves the arrow without a sprite and
            // logs a warning once.
            Sprite? sprite = RepoAssets.LoadAssetExact<Sprite>(assetName.Trim());
            if (sprite == null)
            {
                LogMissingSpriteOnce(assetName);
                return null;
            }

            RtiStatusEffectIconItem.ConfigureIconSpriteForUi(sprite);
            return sprite;
        }

        private static void LogMissingSpriteOnce(string assetName)
        {
            if (string.IsNullOrWhiteSpace(assetName))
            {
                return;
            }

            if (!MissingSpriteWarnings.Add(assetName.Trim()))
            {
                return;
            }

            Plugin.Log.LogWarning("Discombobulate cursor arrow sprite was not found in rti_assets. Asset name: " + assetName.Trim());
        }

        private void ApplyContainerPosition()
        {
            Vector2 containerPosition = new Vector2(
                RtiDiscombobulateEventOptions.CursorArrowsCentreOffsetX,
                RtiDiscombobulateEventOptions.CursorArrowsCentreOffsetY
            );

            rectTransform!.anchorMin = new Vector2(0.5f, 0.5f);
            rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rectTransform.anchoredPosition = containerPosition;
            // Width spans both arrows: with a horizontal offset of 100 and a size of 64 the
            // container is 264 by 64. Both sides are held at 1 or more.
            rectTransform.sizeDelta = new Vector2(
                Mathf.Max(1f, RtiDiscombobulateEventOptions.CursorArrowHorizontalOffset * 2f + RtiDiscombobulateEventOptions.CursorArrowSize),
                Mathf.Max(1f, RtiDiscombobulateEventOptions.CursorArrowSize)
            );
        }

        private void UpdateArrowIntensities()
        {
            // Reads and clears the buffer in one step, so each frame responds only to movement
            // since the previous frame.
            float rawMouseX = accumulatedRawMouseX;
            accumulatedRawMouseX = 0f;

            float pulseVelocity = RtiDiscombobulateEventOptions.CursorArrowMouseVelocityForFullPulse;
            // Positive movement feeds only the left target and negative only the right. With a
            // full-pulse velocity of 10, an accumulated +5 gives left 0.5 and right 0.
            float targetLeft = Mathf.Clamp01(Mathf.Max(0f, rawMouseX) / pulseVelocity);
            float targetRight = Mathf.Clamp01(Mathf.Max(0f, -rawMouseX) / pulseVelocity);

            float deltaTime = Time.unscaledDeltaTime > 0f ? Time.unscaledDeltaTime : Time.deltaTime;
            leftIntensity = EaseIntensity(leftIntensity, targetLeft, deltaTime);
            rightIntensity = EaseIntensity(rightIntensity, targetRight, deltaTime);
        }

        /// <summary>
        /// Rising targets use the ease-in duration and falling targets the ease-out duration, each
        /// floored at 0.01 s. With a 0.016 s frame and 0.1 s ease-in, progress is 0.16, the cubic
        /// ease gives 1 - 0.84^3 ≈ 0.407, so an intensity of 0 heading for 1 becomes about 0.407.
        /// </summary>
        private static float EaseIntensity(float current, float target, float deltaTime)
        {
            deltaTime = Mathf.Max(0f, deltaTime);

            if (target > current)
            {
                float durationIn = Mathf.Max(0.01f, RtiDiscombobulateEventOptions.CursorArrowEaseInSeconds);
                float progressIn = Mathf.Clamp01(deltaTime / durationIn);
                float easedIn = 1f - Mathf.Pow(1f - progressIn, 3f);
                return Mathf.Lerp(current, target, easedIn);
            }

            float durationOut = Mathf.Max(0.01f, RtiDiscombobulateEventOptions.CursorArrowEaseOutSeconds);
            float progressOut = Mathf.Clamp01(deltaTime / durationOut);
            float easedOut = 1f - Mathf.Pow(1f - progressOut, 3f);
            return Mathf.Lerp(current, target, easedOut);
        }

        private void UpdateArrowVisuals()
        {
            float size = RtiDiscombobulateEventOptions.CursorArrowSize;
            float horizontalOffset = RtiDiscombobulateEventOptions.CursorArrowHorizontalOffset;
            float verticalOffset = RtiDiscombobulateEventOptions.CursorArrowVerticalOffset;
            float baseOpacity = RtiDiscombobulateEventOptions.CursorArrowBaseOpacity;
            float activeOpacity = RtiDiscombobulateEventOptions.CursorArrowActiveOpacity;
            float activeScale = RtiDiscombobulateEventOptions.CursorArrowActiveScale;
            Color accentColor = RtiDiscombobulateEventOptions.CursorArrowAccentColor;
            float scanlineOpacity = RtiDiscombobulateEventOptions.CursorArrowScanlineOpacity;
            float scanlineSpeed = RtiDiscombobulateEventOptions.CursorArrowScanlineSpeed;
            float glowOpacity = RtiDiscombobulateEventOptions.CursorArrowGlowOpacity;
            float glowScale = RtiDiscombobulateEventOptions.CursorArrowGlowScale;

            // The left arrow sits at negative X and the right at positive X; both share the
            // vertical offset and every style option.
            ApplyArrowVisual(
                leftArrow!,
                leftSprite,
                new Vector2(-horizontalOffset, verticalOffset),
                size,
                leftIntensity,
                baseOpacity,
                activeOpacity,
                activeScale,
                accentColor,
                scanlineOpacity,
                scanlineSpeed,
                glowOpacity,
                glowScale
            );

            ApplyArrowVisual(
                rightArrow!,
                rightSprite,
                new Vector2(horizontalOffset, verticalOffset),
                size,
                rightIntensity,
                baseOpacity,
                activeOpacity,
                activeScale,
                accentColor,
                scanlineOpacity,
                scanlineSpeed,
                glowOpacity,
                glowScale
            );
        }

        private static void ApplyArrowVisual(
            RtiDiscombobulateCursorArrowItem arrow,
            Sprite? sprite,
            Vector2 anchoredPosition,
            float size,
            float intensity,
            float baseOpacity,
            float activeOpacity,
            float activeScale,
            Color accentColor,
            float scanlineOpacity,
            float scanlineSpeed,
            float glowOpacity,
            float glowScale)
        {
            if (arrow == null)
            {
                return;
            }

            intensity = Mathf.Clamp01(intensity);
            // The same cubic ease-out as the fade: with base opacity 0.3, active opacity 1 and
            // intensity 0.5, eased 0.875 gives opacity 0.3 + 0.7 * 0.875 ≈ 0.91.
            float easedIntensity = CubicEaseOut(intensity);
            float opacity = Mathf.Lerp(baseOpacity, activeOpacity, easedIntensity);
            float scale = Mathf.Lerp(1f, activeScale, easedIntensity);

            arrow.SetVisual(
                sprite,
                anchoredPosition,
                size,
                opacity,
                scale,
                accentColor,
                scanlineOpacity,
                scanlineSpeed,
                glowOpacity,
                glowScale
            );
        }

        /// <summary>
        /// Clamps to 0..1, then returns 1 - (1 - v)^3, which rises fast at first and levels off
        /// near 1.
        /// </summary>
        private static float CubicEaseOut(float value)
        {
            value = Mathf.Clamp01(value);
            return 1f - Mathf.Pow(1f - value, 3f);
        }
    }

    /// <summary>
    /// Hooks the game's escape menu by method name to feed open and closed state to both this
    /// manager and the shared overlay canvas.
    /// </summary>
    [HarmonyPatch]
    internal static class RtiDiscombobulateEscMenuStatePatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // The menu type is found by name at runtime; if it is absent, no target methods are
            // produced.
            Type? escMenuType = AccessTools.TypeByName("MenuPageEsc");
            if (escMenuType == null)
            {
                yield break;
            }

            HashSet<string> methodNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Update",
                "LateUpdate",
                "OnEnable",
                "OnDisable",
                "OnDestroy",
                "Close",
                "PageClose",
                "PageCloseStart",
                "PageCloseEnd",
                "Hide",
                "Deactivate"
            };

            // Every instance method, public or not, whose name is in the set is patched, including
            // each overload that shares a listed name.
            System.Reflection.MethodInfo[] methods = escMenuType.GetMethods(
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic);

            foreach (System.Reflection.MethodInfo method in methods)
            {
                if (method == null)
                {
                    continue;
                }

                if (!methodNames.Contains(method.Name))
                {
                    continue;
                }

                yield return method;
            }
        }

        private static void Prefix(System.Reflection.MethodBase __originalMethod, object __instance)
        {
            string methodName = __originalMethod == null ? "" : __originalMethod.Name;

            // Close checks come first, so a close-type method is never treated as a visibility
            // signal.
            if (IsCloseOrDisableMethod(methodName))
            {
                RtiDiscombobulateCursorArrowsManager.NotifyEscapeMenuHidden();
                RtiStatusEffectsOverlayCanvas.NotifyEscapeMenuHidden();
                return;
            }

            // Update, LateUpdate and OnEnable count as visible only while the menu's GameObject is
            // active in the hierarchy.
            if (IsOpenOrVisibleMethod(methodName) && IsMenuInstanceVisible(__instance))
            {
                RtiDiscombobulateCursorArrowsManager.NotifyEscapeMenuVisible();
                RtiStatusEffectsOverlayCanvas.NotifyEscapeMenuVisible();
            }
        }

        private static bool IsOpenOrVisibleMethod(string methodName)
        {
            if (string.Equals(methodName, "Update", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(methodName, "LateUpdate", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return string.Equals(methodName, "OnEnable", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsCloseOrDisableMethod(string methodName)
        {
            if (string.Equals(methodName, "OnDisable", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(methodName, "OnDestroy", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(methodName, "Close", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(methodName, "PageClose", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(methodName, "PageCloseStart", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(methodName, "PageCloseEnd", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(methodName, "Hide", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return string.Equals(methodName, "Deactivate", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null instance or one that is not a Component counts as visible, so the deadline is
        /// still extended when visibility cannot be checked.
        /// </summary>
        private static bool IsMenuInstanceVisible(object? instance)
        {
            if (instance == null)
            {
                return true;
            }

            Component? component = instance as Component;
            if (component == null)
            {
                return true;
            }

            return component.gameObject != null && component.gameObject.activeInHierarchy;
        }
    }
}
