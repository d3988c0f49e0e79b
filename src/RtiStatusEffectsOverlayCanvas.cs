/*
 * Provides one shared screen-space overlay canvas for status-effect visuals, plus a cursor-arrow
 * icon component drawn from stacked glow, base and scanline layers.
 * RtiDiscombobulateCursorArrowItem.Create builds a hidden item under a parent. Callers then drive
 * it through SetVisual, which builds missing layers on demand, resizes them, tints them, and
 * animates a glow pulse and scrolling scanlines from unscaled time. RtiStatusEffectsOverlayCanvas
 * finds, adopts or creates the canvas object and configures it to persist across scene loads and
 * never take input. It caches the canvas in a static field and hides it through CanvasGroup alpha
 * while an escape-menu hold window is active. A controller on the canvas re-checks that visibility
 * in both Update and LateUpdate.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RepoTwitchIntegration;

/// <summary>
/// The root Image stays disabled and has no sprite; everything visible comes from child layers. The
/// root CanvasGroup alpha is the master visibility switch.
/// </summary>
internal sealed class RtiDiscombobulateCursorArrowItem : MonoBehaviour
{
    /// <summary>
    /// The generated stripe texture is 8 by 64 pixels, and its row pattern repeats every 8 rows.
    /// </summary>
    private const int ScanlineTextureWidth = 8;
    private const int ScanlineTextureHeight = 64;
    /// <summary>
    /// Shared by every item and built once by GetScanlineSprite.
    /// </summary>
    private static Sprite scanlineSprite;

    private RectTransform rectTransform;
    private RectTransform baseRectTransform;
    private RectTransform scanlineClipRectTransform;
    private RectTransform scanlineRectTransform;
    private RectTransform glowRectTransform;
    private CanvasGroup canvasGroup;
    private Image image;
    private Image baseImage;
    private Image scanlineImage;
    private Image scanlineMaskImage;
    private Image glowImage;
    /// <summary>
    /// Holds the last sprite passed to ApplySprite, so SetVisual can skip reapplying an unchanged
    /// sprite.
    /// </summary>
    private Sprite currentSprite;
    /// <summary>
    /// Used only as a phase offset in the glow pulse, so items with different values pulse out of
    /// step.
    /// </summary>
    private int sortOrder;

    /// <summary>
    /// A null or whitespace name falls back to the default name. SetParent with worldPositionStays
    /// false keeps the centred local layout instead of converting it from world space.
    /// </summary>
    public static RtiDiscombobulateCursorArrowItem Create(RectTransform parent, string objectName, Sprite sprite, int sortOrder)
    {
        GameObject itemObject = new GameObject(
            string.IsNullOrWhiteSpace(objectName) ? "RTI Discombobulate Cursor Arrow" : objectName,
            typeof(RectTransform),
            typeof(CanvasGroup),
            typeof(Image),
            typeof(RtiDiscombobulateCursorArrowItem));

        itemObject.transform.SetParent(parent, false);

        RtiDiscombobulateCursorArrowItem item = itemObject.GetComponent<RtiDiscombobulateCursorArrowItem>();
        item.Initialize(sprite, sortOrder);
        return item;
    }

    /// <summary>
    /// The item starts at alpha 0, so nothing shows until SetVisual receives a non-null sprite and
    /// an opacity.
    /// </summary>
    private void Initialize(Sprite sprite, int requestedSortOrder)
    {
        rectTransform = GetComponent<RectTransform>();
        canvasGroup = GetComponent<CanvasGroup>();
        image = GetComponent<Image>();
        sortOrder = requestedSortOrder;

        rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        rectTransform.pivot = new Vector2(0.5f, 0.5f);
        rectTransform.anchoredPosition = Vector2.zero;
        rectTransform.localScale = Vector3.one;

        image.sprite = null;
        image.enabled = false;
        image.raycastTarget = false;

        canvasGroup.alpha = 0f;
        canvasGroup.blocksRaycasts = false;
        canvasGroup.interactable = false;

        // Layers must exist before ApplySprite, because ApplySpriteToImage silently skips null
        // images.
        EnsureVisualLayers();
        ApplySprite(sprite);
    }

    /// <summary>
    /// Returns early if the item was never initialized through Create. Writes to position, size,
    /// scale and alpha only happen when the change passes a small tolerance: a squared distance of
    /// 0.0001 is about 0.01 units. Size is floored at 1 and scale at 0.01.
    /// </summary>
    public void SetVisual(
        Sprite sprite,
        Vector2 anchoredPosition,
        float size,
        float opacity,
        float scale,
        Color accentColor,
        float scanlineOpacity,
        float scanlineSpeed,
        float glowOpacity,
        float glowScale)
    {
        if (rectTransform == null || canvasGroup == null)
        {
            return;
        }

        EnsureVisualLayers();

        // This is a reference comparison, so passing the same sprite again does not touch the
        // layer images.
        if (sprite != currentSprite)
        {
            ApplySprite(sprite);
        }

        // A null sprite has already disabled the sprite layers through ApplySprite; alpha 0 also
        // hides the whole item.
        if (sprite == null)
        {
            canvasGroup.alpha = 0f;
            return;
        }

        size = Mathf.Max(1f, size);
        if ((rectTransform.anchoredPosition - anchoredPosition).sqrMagnitude > 0.0001f)
        {
            rectTransform.anchoredPosition = anchoredPosition;
        }

        Vector2 sizeDelta = new Vector2(size, size);
        if ((rectTransform.sizeDelta - sizeDelta).sqrMagnitude > 0.0001f)
        {
            rectTransform.sizeDelta = sizeDelta;
        }

        Vector3 localScale = Vector3.one * Mathf.Max(0.01f, scale);
        if ((rectTransform.localScale - localScale).sqrMagnitude > 0.0001f)
        {
            rectTransform.localScale = localScale;
        }

        // Layers are sized and coloured before opacity is applied, so a newly visible item shows
        // its final layout.
        ApplyLayerSize(size, glowScale);
        UpdateVisualLayerState(size, accentColor, scanlineOpacity, scanlineSpeed, glowOpacity);

        float clampedOpacity = Mathf.Clamp01(opacity);
        if (Mathf.Abs(canvasGroup.alpha - clampedOpacity) > 0.001f)
        {
            canvasGroup.alpha = clampedOpacity;
        }
    }

    /// <summary>
    /// Each layer is rebuilt only when its reference is null, which includes Unity's
    /// destroyed-object null. Sibling order is re-asserted on every call.
    /// </summary>
    private void EnsureVisualLayers()
    {
        if (glowImage == null)
        {
            glowImage = CreateIconLayer("Glow", out glowRectTransform);
        }

        if (baseImage == null)
        {
            baseImage = CreateIconLayer("Base", out baseRectTransform);
        }

        if (scanlineImage == null)
        {
            // The scanline image's own sprite is the generated stripe texture. The mask image
            // receives the arrow sprite later, in ApplySprite.
            scanlineImage = CreateAlphaMaskedScanlineLayer(out scanlineClipRectTransform, out scanlineRectTransform, out scanlineMaskImage);
            scanlineImage.sprite = GetScanlineSprite();
            scanlineImage.preserveAspect = false;
            scanlineImage.type = Image.Type.Simple;
            scanlineImage.useSpriteMesh = false;
        }

        SetLayerOrder();
    }

    /// <summary>
    /// Creates a centred child with raycasts off. Its size is set later by ApplyLayerSize.
    /// </summary>
    private Image CreateIconLayer(string layerName, out RectTransform layerRectTransform)
    {
        GameObject layerObject = new GameObject(
            "RTI Discombobulate Cursor Arrow Layer - " + layerName,
            typeof(RectTransform),
            typeof(Image));

        layerObject.transform.SetParent(transform, false);
        layerRectTransform = layerObject.GetComponent<RectTransform>();
        layerRectTransform.pivot = new Vector2(0.5f, 0.5f);
        layerRectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        layerRectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        layerRectTransform.anchoredPosition = Vector2.zero;

        Image layerImage = layerObject.GetComponent<Image>();
        layerImage.raycastTarget = false;
        layerImage.preserveAspect = true;
        layerImage.type = Image.Type.Simple;
        layerImage.useSpriteMesh = false;
        layerImage.pixelsPerUnitMultiplier = 1f;
        layerImage.color = Color.white;
        return layerImage;
    }

    /// <summary>
    /// Builds a parent with an Image and a Mask, and a scanline Image as its child. Because
    /// ApplySprite gives the parent image the arrow sprite, the stripes are clipped to the arrow's
    /// shape. The parent is returned as the clip transform and mask image; the child is returned as
    /// the scanline image and transform.
    /// </summary>
    private Image CreateAlphaMaskedScanlineLayer(
        out RectTransform clipRectTransform,
        out RectTransform layerRectTransform,
        out Image maskImage)
    {
        GameObject clipObject = new GameObject(
            "RTI Discombobulate Cursor Arrow Layer - Scanlines Alpha Mask",
            typeof(RectTransform),
            typeof(Image),
            typeof(Mask));

        clipObject.transform.SetParent(transform, false);
        clipRectTransform = clipObject.GetComponent<RectTransform>();
        clipRectTransform.pivot = new Vector2(0.5f, 0.5f);
        clipRectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        clipRectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        clipRectTransform.anchoredPosition = Vector2.zero;

        Image clipImage = clipObject.GetComponent<Image>();
        maskImage = clipImage;
        clipImage.raycastTarget = false;
        clipImage.preserveAspect = true;
        clipImage.type = Image.Type.Simple;
        clipImage.useSpriteMesh = false;
        clipImage.pixelsPerUnitMultiplier = 1f;
        clipImage.color = Color.white;

        Mask mask = clipObject.GetComponent<Mask>();
        // The arrow graphic on the mask is not drawn itself; it only defines the clipping shape.
        mask.showMaskGraphic = false;

        GameObject scanlineObject = new GameObject(
            "RTI Discombobulate Cursor Arrow Layer - Scanlines",
            typeof(RectTransform),
            typeof(Image));

        scanlineObject.transform.SetParent(clipObject.transform, false);
        layerRectTransform = scanlineObject.GetComponent<RectTransform>();
        layerRectTransform.pivot = new Vector2(0.5f, 0.5f);
        layerRectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        layerRectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        layerRectTransform.anchoredPosition = Vector2.zero;

        Image scanlineLayerImage = scanlineObject.GetComponent<Image>();
        scanlineLayerImage.raycastTarget = false;
        scanlineLayerImage.preserveAspect = false;
        scanlineLayerImage.type = Image.Type.Simple;
        scanlineLayerImage.useSpriteMesh = false;
        scanlineLayerImage.color = Color.white;
        // Must stay maskable, or the parent Mask would not clip the stripes.
        scanlineLayerImage.maskable = true;
        return scanlineLayerImage;
    }

    /// <summary>
    /// In Unity UI a later sibling renders over an earlier one. Glow is therefore behind, the base
    /// arrow is in the middle, and the clipped scanlines are on top.
    /// </summary>
    private void SetLayerOrder()
    {
        SetSiblingIndex(glowRectTransform, 0);
        SetSiblingIndex(baseRectTransform, 1);
        SetSiblingIndex(scanlineClipRectTransform, 2);
    }

    /// <summary>
    /// Skips missing layers and swallows exceptions from SetSiblingIndex.
    /// </summary>
    private static void SetSiblingIndex(RectTransform layerRectTransform, int index)
    {
        if (layerRectTransform == null)
        {
            return;
        }

        try
        {
            layerRectTransform.SetSiblingIndex(index);
        }
        catch
        {
        }
    }

    /// <summary>
    /// currentSprite is recorded first, so SetVisual's comparison works on the next call. The base,
    /// glow and mask images all share the sprite. The scanline image keeps its stripe sprite.
    /// </summary>
    private void ApplySprite(Sprite sprite)
    {
        currentSprite = sprite;
        ApplySpriteToImage(baseImage, sprite);
        ApplySpriteToImage(glowImage, sprite);
        ApplySpriteToImage(scanlineMaskImage, sprite);
        // The mask image is kept white, so the clip shape comes from the sprite's own pixels.
        if (scanlineMaskImage != null)
        {
            scanlineMaskImage.color = Color.white;
        }
    }

    /// <summary>
    /// A null image is skipped. A null sprite clears and disables the image. Otherwise the sprite
    /// goes through RtiStatusEffectIconItem.ConfigureIconSpriteForUi, and the image is enabled with
    /// simple, aspect-preserving settings.
    /// </summary>
    private static void ApplySpriteToImage(Image targetImage, Sprite sprite)
    {
        if (targetImage == null)
        {
            return;
        }

        if (sprite == null)
        {
            targetImage.sprite = null;
            targetImage.enabled = false;
            return;
        }

        RtiStatusEffectIconItem.ConfigureIconSpriteForUi(sprite);
        targetImage.enabled = true;
        targetImage.sprite = sprite;
        targetImage.preserveAspect = true;
        targetImage.type = Image.Type.Simple;
        targetImage.useSpriteMesh = false;
        targetImage.pixelsPerUnitMultiplier = 1f;
    }

    /// <summary>
    /// glowScale is clamped to the range 1 to 3. For example, iconSize 64 with glowScale 1.5 gives
    /// a glow of 96. The overdraw is max(4, 16) = 16, so the scanline layer is 80 and extends 8
    /// past each edge. That covers the scroll offset of plus or minus 4 computed in
    /// UpdateVisualLayerState.
    /// </summary>
    private void ApplyLayerSize(float iconSize, float glowScale)
    {
        iconSize = Mathf.Max(1f, iconSize);
        glowScale = Mathf.Clamp(glowScale, 1f, 3f);

        SetCenteredLayerSize(baseRectTransform, iconSize);
        SetCenteredLayerSize(glowRectTransform, iconSize * glowScale);
        SetCenteredLayerSize(scanlineClipRectTransform, iconSize);

        float scanlineOverdraw = Mathf.Max(4f, iconSize * 0.25f);
        SetCenteredLayerSize(scanlineRectTransform, iconSize + scanlineOverdraw);
    }

    /// <summary>
    /// Sets a square size, skipping the write when it is already within tolerance.
    /// </summary>
    private static void SetCenteredLayerSize(RectTransform layerRectTransform, float size)
    {
        if (layerRectTransform == null)
        {
            return;
        }

        Vector2 sizeDelta = new Vector2(size, size);
        if ((layerRectTransform.sizeDelta - sizeDelta).sqrMagnitude <= 0.0001f)
        {
            return;
        }

        layerRectTransform.sizeDelta = sizeDelta;
    }

    /// <summary>
    /// The base layer is white, so the sprite shows its own colours. Glow and scanlines take the
    /// accent's RGB with their own clamped opacity as alpha; the accent's alpha is ignored. The
    /// mask and scanline layers switch together, and a layer is turned off once its opacity is
    /// 0.001 or less.
    /// </summary>
    private void UpdateVisualLayerState(
        float iconSize,
        Color accentColor,
        float scanlineOpacity,
        float scanlineSpeed,
        float glowOpacity)
    {
        // Unscaled time keeps the pulse and scroll moving while Time.timeScale is 0.
        float now = Time.unscaledTime;
        scanlineOpacity = Mathf.Clamp01(scanlineOpacity);
        glowOpacity = Mathf.Clamp01(glowOpacity);

        SetLayerEnabled(baseImage, currentSprite != null);
        SetLayerEnabled(scanlineMaskImage, currentSprite != null && scanlineOpacity > 0.001f);
        SetLayerEnabled(scanlineImage, currentSprite != null && scanlineOpacity > 0.001f);
        SetLayerEnabled(glowImage, currentSprite != null && glowOpacity > 0.001f);

        SetLayerColor(baseImage, Color.white);
        SetLayerColor(glowImage, new Color(accentColor.r, accentColor.g, accentColor.b, glowOpacity));
        SetLayerColor(scanlineImage, new Color(accentColor.r, accentColor.g, accentColor.b, scanlineOpacity));

        if (baseRectTransform != null)
        {
            baseRectTransform.anchoredPosition = Vector2.zero;
        }

        if (glowRectTransform != null)
        {
            // The glow scale oscillates between 0.965 and 1.035 at 4.5 radians per second.
            float glowPulse = 1f + Mathf.Sin(now * 4.5f + sortOrder) * 0.035f;
            glowRectTransform.localScale = Vector3.one * glowPulse;
            glowRectTransform.anchoredPosition = Vector2.zero;
        }

        if (scanlineRectTransform != null)
        {
            // The scroll speed is measured in icon sizes per second. For example, with iconSize 64
            // and speed 0.5, the offset moves 32 units per second within a loop of max(2, 8) = 8.
            // It wraps every 0.25 seconds and runs from -4 up to just below 4. A speed of 0.001 or
            // less pins the offset at 0.
            float loopHeight = Mathf.Max(2f, iconSize * 0.125f);
            float yOffset = scanlineSpeed <= 0.001f
                ? 0f
                : Mathf.Repeat(now * scanlineSpeed * iconSize, loopHeight) - (loopHeight * 0.5f);
            scanlineRectTransform.anchoredPosition = new Vector2(0f, yOffset);
        }
    }

    /// <summary>
    /// Writes enabled only when it actually changes.
    /// </summary>
    private static void SetLayerEnabled(Image layerImage, bool enabled)
    {
        if (layerImage == null || layerImage.enabled == enabled)
        {
            return;
        }

        layerImage.enabled = enabled;
    }

    /// <summary>
    /// Skips the write when every channel is within 0.001 of the current colour.
    /// </summary>
    private static void SetLayerColor(Image layerImage, Color color)
    {
        if (layerImage == null)
        {
            return;
        }

        Color currentColor = layerImage.color;
        if (Mathf.Abs(currentColor.r - color.r) <= 0.001f &&
            Mathf.Abs(currentColor.g - color.g) <= 0.001f &&
            Mathf.Abs(currentColor.b - color.b) <= 0.001f &&
            Mathf.Abs(currentColor.a - color.a) <= 0.001f)
        {
            return;
        }

        layerImage.color = color;
    }

    /// <summary>
    /// Built once and cached statically. The texture is white, so the tint comes entirely from the
    /// image colour. Row y has alpha 1 when y % 8 is 0 and alpha 0.45 when it is 1; all other rows
    /// are clear. This gives 8 stripes in 64 rows, each a solid row followed by a fainter one.
    /// Point filtering keeps the stripe edges hard.
    /// </summary>
    private static Sprite GetScanlineSprite()
    {
        if (scanlineSprite != null)
        {
            return scanlineSprite;
        }

        Texture2D texture = new Texture2D(ScanlineTextureWidth, ScanlineTextureHeight, TextureFormat.RGBA32, false);
        texture.hideFlags = HideFlags.HideAndDontSave;
        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Repeat;
        for (int y = 0; y < ScanlineTextureHeight; y++)
        {
            for (int x = 0; x < ScanlineTextureWidth; x++)
            {
                float alpha = y % 8 == 0 ? 1f : (y % 8 == 1 ? 0.45f : 0f);
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }

        // No mipmaps are generated, and the CPU-side copy is released, so the pixels cannot be
        // edited after this.
        texture.Apply(false, true);
        // The sprite covers the whole texture, with a centre pivot and 100 pixels per unit.
        scanlineSprite = Sprite.Create(
            texture,
            new Rect(0f, 0f, texture.width, texture.height),
            new Vector2(0.5f, 0.5f),
            100f);
        scanlineSprite.name = "RTI_Discombobulate_CursorArrow_Scanlines";
        scanlineSprite.hideFlags = HideFlags.HideAndDontSave;
        return scanlineSprite;
    }
}

/// <summary>
/// Owns the single overlay canvas through a static cache, and hides it during an escape-menu hold
/// window.
/// </summary>
internal static class RtiStatusEffectsOverlayCanvas
{
    public const string CanvasName = "RTI StatusEffectsOverlay Canvas";
    /// <summary>
    /// Applied with overrideSorting, so the overlay draws above canvases with a lower order.
    /// </summary>
    public const int SortingOrder = 32730;
    /// <summary>
    /// A canvas object under this name is adopted and renamed rather than duplicated.
    /// </summary>
    private const string LegacyDiscombobulateCanvasName = "RTI Discombobulate Cursor Arrows Canvas";
    private const float EscapeMenuVisibilityHoldSeconds = 0.35f;

    private static GameObject cachedCanvasObject;
    /// <summary>
    /// Realtime deadline until which the escape menu counts as open. A value of 0 clears it.
    /// </summary>
    private static float escapeMenuOpenUntilRealtime;

    /// <summary>
    /// Lookup order is the cache, then the current name, then the alternate name, which is renamed
    /// on adoption; if none is found, a new object is created. Configuration runs on every call and
    /// only adds missing components, so repeated calls do not duplicate anything.
    /// </summary>
    public static GameObject GetOrCreateCanvas()
    {
        GameObject canvasObject = cachedCanvasObject != null ? cachedCanvasObject : FindCanvasObject(CanvasName);
        if (canvasObject == null)
        {
            canvasObject = FindCanvasObject(LegacyDiscombobulateCanvasName);
            if (canvasObject != null)
            {
                canvasObject.name = CanvasName;
            }
        }

        if (canvasObject == null)
        {
            canvasObject = new GameObject(CanvasName, typeof(RectTransform));
        }

        ConfigureCanvasObject(canvasObject);
        cachedCanvasObject = canvasObject;
        RefreshVisibility();
        return canvasObject;
    }

    /// <summary>
    /// Each call extends the deadline to now plus 0.35 seconds, and Max never shortens a later
    /// deadline. For example, a call at 10.0 holds until 10.35, and a further call at 10.2 holds
    /// until 10.55. Once calls stop, the canvas reappears after the hold runs out.
    /// </summary>
    public static void NotifyEscapeMenuVisible()
    {
        try
        {
            escapeMenuOpenUntilRealtime = Mathf.Max(
                escapeMenuOpenUntilRealtime,
                Time.realtimeSinceStartup + EscapeMenuVisibilityHoldSeconds);
            RefreshVisibility();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clears the hold, so the canvas shows again immediately.
    /// </summary>
    public static void NotifyEscapeMenuHidden()
    {
        escapeMenuOpenUntilRealtime = 0f;
        RefreshVisibility();
    }

    /// <summary>
    /// Never creates a canvas. Without a cached or named object, it does nothing. Hiding uses alpha
    /// 0, so the children stay active and keep their state.
    /// </summary>
    public static void RefreshVisibility()
    {
        GameObject canvasObject = cachedCanvasObject;
        if (canvasObject == null)
        {
            canvasObject = FindCanvasObject(CanvasName);
            cachedCanvasObject = canvasObject;
        }

        if (canvasObject == null)
        {
            return;
        }

        CanvasGroup canvasGroup = canvasObject.GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = canvasObject.AddComponent<CanvasGroup>();
        }

        canvasGroup.alpha = IsEscapeMenuOpen() ? 0f : 1f;
        canvasGroup.interactable = false;
        canvasGroup.blocksRaycasts = false;
        canvasGroup.ignoreParentGroups = true;
    }

    /// <summary>
    /// The comparison is inclusive. Any exception reads as closed.
    /// </summary>
    internal static bool IsEscapeMenuOpen()
    {
        try
        {
            return Time.realtimeSinceStartup <= escapeMenuOpenUntilRealtime;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// First tries GameObject.Find, which matches any active object with the exact name, canvas or
    /// not. It then falls back to a case-insensitive name match over the Canvas components found.
    /// Failures in either step fall through and return null.
    /// </summary>
    private static GameObject FindCanvasObject(string canvasName)
    {
        if (string.IsNullOrWhiteSpace(canvasName))
        {
            return null;
        }

        try
        {
            GameObject namedObject = GameObject.Find(canvasName);
            if (namedObject != null)
            {
                return namedObject;
            }
        }
        catch
        {
        }

        try
        {
            Canvas[] canvases = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.InstanceID);
            foreach (Canvas canvas in canvases)
            {
                if (canvas == null || canvas.gameObject == null)
                {
                    continue;
                }

                if (string.Equals(canvas.gameObject.name, canvasName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return canvas.gameObject;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Forces the name and hide flags, and marks the object to persist across scene loads. It
    /// stretches the rect to fill its parent. Each component is fetched or added, so repeated calls
    /// stay idempotent.
    /// </summary>
    private static void ConfigureCanvasObject(GameObject canvasObject)
    {
        if (canvasObject == null)
        {
            return;
        }

        canvasObject.name = CanvasName;
        canvasObject.hideFlags = HideFlags.HideAndDontSave;

        try
        {
            Object.DontDestroyOnLoad(canvasObject);
        }
        catch
        {
        }

        RectTransform rectTransform = canvasObject.GetComponent<RectTransform>();
        if (rectTransform != null)
        {
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rectTransform.anchoredPosition = Vector2.zero;
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;
            rectTransform.localPosition = Vector3.zero;
            rectTransform.localScale = Vector3.one;
            rectTransform.localRotation = Quaternion.identity;
        }

        Canvas canvas = canvasObject.GetComponent<Canvas>();
        if (canvas == null)
        {
            canvas = canvasObject.AddComponent<Canvas>();
        }

        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.overrideSorting = true;
        canvas.sortingOrder = SortingOrder;
        canvas.pixelPerfect = true;

        CanvasScaler canvasScaler = canvasObject.GetComponent<CanvasScaler>();
        if (canvasScaler == null)
        {
            canvasScaler = canvasObject.AddComponent<CanvasScaler>();
        }

        // With constant pixel size at scale 1, child sizes and positions are in screen pixels.
        canvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
        canvasScaler.scaleFactor = 1f;
        canvasScaler.referencePixelsPerUnit = 100f;

        GraphicRaycaster graphicRaycaster = canvasObject.GetComponent<GraphicRaycaster>();
        if (graphicRaycaster == null)
        {
            graphicRaycaster = canvasObject.AddComponent<GraphicRaycaster>();
        }

        // The raycaster is present but disabled. Together with blocksRaycasts false, this means
        // the overlay never intercepts input.
        graphicRaycaster.enabled = false;

        CanvasGroup canvasGroup = canvasObject.GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = canvasObject.AddComponent<CanvasGroup>();
        }

        // Uses the same visibility rule as RefreshVisibility.
        canvasGroup.alpha = IsEscapeMenuOpen() ? 0f : 1f;
        canvasGroup.interactable = false;
        canvasGroup.blocksRaycasts = false;
        canvasGroup.ignoreParentGroups = true;

        RtiStatusEffectsOverlayCanvasController controller = canvasObject.GetComponent<RtiStatusEffectsOverlayCanvasController>();
        if (controller == null)
        {
            canvasObject.AddComponent<RtiStatusEffectsOverlayCanvasController>();
        }
    }

    /// <summary>
    /// The hold window expires by time alone, with no notification. Re-checking in Update and
    /// LateUpdate makes the canvas reappear once the deadline passes.
    /// </summary>
    private sealed class RtiStatusEffectsOverlayCanvasController : MonoBehaviour
    {
        private void Update()
        {
            RefreshVisibility();
        }

        private void LateUpdate()
        {
            RefreshVisibility();
        }
    }
}
