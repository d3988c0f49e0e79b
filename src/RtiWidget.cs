/*
 * Draws a small widget inside the game's HUD: a main icon, optional sub, gift and bits icons, and
 * the bits threshold as text. BindConfigs registers the options and marks the shared state dirty
 * on any setting change. Tick is called repeatedly. It re-reads settings when dirty, polls the
 * game state every 0.1 s, attaches to the HUD's "HUD/Game Hud" child and loads sprites once. It
 * creates the objects lazily and calls RebuildLayout only when settings, screen size or parent
 * size change. RebuildLayout computes the group's unscaled layout and CalculatePlacement fits it
 * to the chosen edge, while Shutdown drops everything so the next Tick starts over.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using RepoTwitchIntegration;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace RepoTwitchIntegration;

internal static class RtiWidget
{
    /// <summary>
    /// Base edge of every icon in unscaled layout units; RebuildLayout works in these units and the
    /// whole group is scaled afterwards by CalculatePlacement.
    /// </summary>
    private const float IconSize = 72f;
    /// <summary>
    /// Unscaled spacing after each icon and between the bits icon and its text.
    /// </summary>
    private const float Gap = 4f;
    private static readonly Color WidgetColor = new(0.7098039f, 0.49019608f, 1f, 1f);
    /// <summary>
    /// The order fixes the index meaning used everywhere: 0 main, 1 sub, 2 gift, 3 bits. Sprites
    /// and Icons are parallel arrays of the same length.
    /// </summary>
    private static readonly string[] AssetNames =
        ["RTI_Widget_Main", "RTI_Widget_Sub", "RTI_Widget_Gift", "RTI_Widget_Bits"];
    private static readonly Sprite[] Sprites = new Sprite[AssetNames.Length];
    private static readonly Image[] Icons = new Image[AssetNames.Length];
    /// <summary>
    /// An int so the SettingChanged handler and Tick can set and clear it with
    /// Interlocked.Exchange; it starts at 1 so the first Tick reads all settings.
    /// </summary>
    private static int dirty = 1;
    private static ConfigEntry<bool> enabledConfig;

    private static ConfigEntry<RtiWidgetAnchor> anchorConfig;

    private static ConfigEntry<float> positionConfig;

    private static ConfigEntry<float> paddingConfig;

    private static ConfigEntry<float> sizeConfig;

    private static ConfigEntry<int> opacityConfig;
    private static ConfigEntry<float> subSizeConfig;
    private static ConfigEntry<bool> showSubConfig;
    private static ConfigEntry<bool> showGiftConfig;
    private static ConfigEntry<bool> showBitsConfig;
    private static ConfigEntry<float> bitsFontSizeConfig;
    private static float subSize;
    private static HUDCanvas nativeHud;
    private static RectTransform hudParent;
    /// <summary>
    /// Parent and screen sizes seen by the last layout, compared in Tick to detect a resize that
    /// needs a new layout.
    /// </summary>
    private static float hudWidth;
    private static float hudHeight;
    /// <summary>
    /// Earliest unscaled time for the next HUD child lookup, limiting retries to every 0.25 s.
    /// </summary>
    private static float nextHudCheck;
    private static GameObject canvasObject;
    private static RectTransform group;
    private static CanvasGroup canvasGroup;
    private static TextMeshProUGUI costText;
    /// <summary>
    /// Set before loading and left set by Shutdown, so sprite loading runs once and a missing
    /// sprite is not retried.
    /// </summary>
    private static bool assetsLoaded;
    private static int screenWidth;
    private static int screenHeight;
    private static float nextStateCheck;
    private static bool allowedState;
    /// <summary>
    /// Enabled option combined with the global integration flag, cached on each dirty rebuild.
    /// </summary>
    private static bool configuredVisible;
    private static bool showSub;
    private static bool showGift;
    private static bool showBits;
    private static int threshold;
    private static RtiWidgetAnchor anchor;
    /// <summary>
    /// Position option as a 0 to 1 fraction of the free range along the edge.
    /// </summary>
    private static float position;
    private static float padding;
    private static float size;
    private static float bitsFontSize = 60f;
    private static float opacity;

    /// <summary>
    /// Must run before Tick for the options to take effect; until then Tick falls back to the same
    /// defaults through the null-conditional reads.
    /// </summary>
    internal static void BindConfigs(ConfigFile config)
    {
        enabledConfig = ConfigFileOrderManager.Bind(
            config,
            "Widget Options",
            "Enabled",
            true,
            "Show the RTI widget in gameplay levels when local Twitch Integration is enabled. Hidden in the shop, van, main menu and while the Escape menu is open.");
        anchorConfig = ConfigFileOrderManager.Bind(
            config,
            "Widget Options",
            "Anchor",
            RtiWidgetAnchor.Top,
            "Screen edge for the widget. Top/Bottom grow right; Left/Right grow down.");
        positionConfig = ConfigFileOrderManager.Bind(
            config,
            "Widget Options",
            "Position",
            34f,
            new ConfigDescription("Position of the complete group along the edge. Top/Bottom: left to right. Left/Right: bottom to top.", new AcceptableValueRange<float>(0f, 100f)));
        paddingConfig = ConfigFileOrderManager.Bind(
            config,
            "Widget Options",
            "Padding",
            0f,
            new ConfigDescription("Inset from the screen edges in UI pixels.", new AcceptableValueRange<float>(0f, 2000f)));
        sizeConfig = ConfigFileOrderManager.Bind(
            config,
            "Widget Options",
            "Size Multiplier",
            1f,
            new ConfigDescription("Scale of the icons, spacing and bits text. At 1, icons are 72 by 72 UI pixels. 0 hides the widget.", new AcceptableValueRange<float>(0f, 3f)));
        showSubConfig = ConfigFileOrderManager.Bind(config, "Widget Options", "Show Sub Icon", false, "Show the Sub icon when sub triggers are enabled. Only affects widget visibility.");
        showGiftConfig = ConfigFileOrderManager.Bind(config, "Widget Options", "Show Gift Sub Icon", false, "Show the Gift Sub icon when gift sub triggers are enabled. Only affects widget visibility.");
        showBitsConfig = ConfigFileOrderManager.Bind(config, "Widget Options", "Show Bits Icon", true, "Show the Bits icon and cost when cheer triggers are enabled. Disabling hides both. Only affects widget visibility.");
        subSizeConfig = ConfigFileOrderManager.Bind(config, "Widget Options", "Sub-icon Scale Multiplier", 0.75f, new ConfigDescription("Additional scale for Sub, Gift and Bits icons and the bits text. 0 hides these elements, leaving the main RTI icon.", new AcceptableValueRange<float>(0f, 3f)));
        bitsFontSizeConfig = ConfigFileOrderManager.Bind(config, "Widget Options", "Bits Font Size", 60f, new ConfigDescription("Base font size of the bold bits threshold. Also scales with Size Multiplier and Sub-icon Scale Multiplier.", new AcceptableValueRange<float>(8f, 144f)));
        opacityConfig = ConfigFileOrderManager.Bind(
            config,
            "Widget Options",
            "Opacity",
            40,
            new ConfigDescription("Opacity percentage for the complete widget. Defaults to 40, matching the status effect icons' default. 0 is transparent; 100 is opaque.", new AcceptableValueRange<int>(0, 100)));
        // Any setting change in this config file marks the widget dirty, and the next Tick
        // re-reads every value, not just the changed one.
        config.SettingChanged += (_, _) => System.Threading.Interlocked.Exchange(ref dirty, 1);
    }

    /// <summary>
    /// Rejects NaN and infinity with the fallback, otherwise clamps, e.g. Safe(150, 34, 0, 100)
    /// gives 100 and Safe(NaN, 34, 0, 100) gives 34.
    /// </summary>
    private static float Safe(float value, float fallback, float minimum, float maximum)
    {
        return float.IsNaN(value) || float.IsInfinity(value) ? fallback : Mathf.Clamp(value, minimum, maximum);
    }
    internal static void Tick()
    {
        // Reads and clears the flag in one atomic step, so a change that arrives after this point
        // sets it again and is picked up by the next Tick.
        bool rebuild = System.Threading.Interlocked.Exchange(ref dirty, 0) != 0;
        if (rebuild)
        {
            configuredVisible = (enabledConfig?.Value ?? true)
                && RepoTwitchTriggerOptions.TwitchIntegrationEnabled;
            showSub = (showSubConfig?.Value ?? false) && RepoTwitchTriggerOptions.SubEnabled;
            showGift = (showGiftConfig?.Value ?? false) && RepoTwitchTriggerOptions.GiftSubEnabled;
            showBits = (showBitsConfig?.Value ?? true) && RepoTwitchTriggerOptions.CheerEnabled;
            threshold = RepoTwitchTriggerOptions.CheerTriggerRate.Every;
            anchor = anchorConfig?.Value ?? RtiWidgetAnchor.Top;
            // A config file can hold an integer outside the enum, which would otherwise fall into
            // CalculatePlacement's default branch.
            if (!Enum.IsDefined(typeof(RtiWidgetAnchor), anchor)) anchor = RtiWidgetAnchor.Top;
            // Percent becomes a fraction, e.g. 34 gives 0.34.
            position = Safe(positionConfig?.Value ?? 34f, 34f, 0f, 100f) / 100f;
            padding = Safe(paddingConfig?.Value ?? 0f, 0f, 0f, 2000f);
            size = Safe(sizeConfig?.Value ?? 1f, 1f, 0f, 3f);
            subSize = Safe(subSizeConfig?.Value ?? 0.75f, 0.75f, 0f, 3f);
            bitsFontSize = Safe(bitsFontSizeConfig?.Value ?? 60f, 60f, 8f, 144f);
            opacity = Mathf.Clamp(opacityConfig?.Value ?? 40, 0, 100) / 100f;
        }

        // Game-state queries run at most ten times a second, timed with unscaled time so the check
        // continues when the time scale is zero.
        if (Time.unscaledTime >= nextStateCheck)
        {
            nextStateCheck = Time.unscaledTime + 0.1f;
            allowedState = IsAllowedState();
        }

        // A size or opacity of zero hides the widget outright instead of laying out an invisible
        // group.
        bool allowed = configuredVisible && allowedState && size > 0f && opacity > 0f
            && !RtiStatusEffectsOverlayCanvas.IsEscapeMenuOpen();
        if (!allowed)
        {
            // Only deactivates, keeping the objects for reuse when the widget is allowed again.
            if (canvasObject != null && canvasObject.activeSelf)
                canvasObject.SetActive(false);
            return;
        }

        HUDCanvas hud = HUDCanvas.instance;
        // A lost or replaced HUD instance makes the old objects stale, so they are torn down
        // before attaching to the current one.
        if (hud == null || hud != nativeHud || hudParent == null)
        {
            if (canvasObject != null || nativeHud != null)
                Shutdown();
            // With no HUD, this returns before setting nextHudCheck, so the throttle applies only
            // to failed child lookups.
            if (hud == null || Time.unscaledTime < nextHudCheck)
                return;
            nextHudCheck = Time.unscaledTime + 0.25f;
            if (hud.transform.Find("HUD/Game Hud") is not RectTransform parent)
                return;
            nativeHud = hud;
            hudParent = parent;
            // New parent, so a full layout is forced even if nothing else changed.
            rebuild = true;
        }

        RectTransform sizedHudParent = hudParent;
        // Waits until the parent has a real size, since its width and height feed the reference
        // scale in RebuildLayout.
        if (sizedHudParent == null || sizedHudParent.rect.width <= 0f || sizedHudParent.rect.height <= 0f)
            return;
        if (!assetsLoaded)
            WarmAssets();
        // The main sprite is required; without it no objects are ever created.
        if (Sprites[0] == null)
            return;

        if (canvasObject == null)
        {
            // Create leaves the root inactive, so the activation step below also runs and forces
            // the layout.
            Create(sizedHudParent);
            rebuild = true;
        }

        GameObject root = canvasObject;
        if (root == null)
            return;
        if (!root.activeSelf)
        {
            root.SetActive(true);
            rebuild = true;
        }

        // Skips layout when no setting, screen size or parent size has changed since the last
        // RebuildLayout.
        if (!rebuild && Screen.width == screenWidth && Screen.height == screenHeight
            && sizedHudParent.rect.width == hudWidth && sizedHudParent.rect.height == hudHeight)
            return;
        RebuildLayout();
    }

    /// <summary>
    /// True only inside a regular level, not arena, lobby menu, menu level, shop or lobby. Any
    /// exception from the queries counts as not allowed.
    /// </summary>
    private static bool IsAllowedState()
    {
        try
        {
            return RunManager.instance != null && !SemiFunc.RunIsArena()
                && !SemiFunc.RunIsLobbyMenu() && !SemiFunc.MenuLevel()
                && SemiFunc.RunIsLevel()
                && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby();
        }
        catch { return false; }
    }

    private static void WarmAssets()
    {
        assetsLoaded = true;
        for (int i = 0; i < AssetNames.Length; i++)
        {
            Sprites[i] = RepoAssets.LoadAssetExact<Sprite>(AssetNames[i]);
            if (Sprites[i] == null)
                Plugin.Log.LogWarning($"RTI widget sprite missing from rti_assets: {AssetNames[i]}");
        }
    }

    /// <summary>
    /// Builds a full-size root with a non-blocking CanvasGroup for alpha, a group anchored at the
    /// root's bottom-left, four icons with possibly null sprites, and the cost text as a child of
    /// the bits icon. RebuildLayout later hides icons whose sprite is missing.
    /// </summary>
    private static void Create(RectTransform parent)
    {
        GameObject root = new("RTI Widget Root", typeof(RectTransform), typeof(CanvasGroup));
        // Inactive until Tick activates it, which also forces the first layout before it renders.
        root.SetActive(false);
        canvasObject = root;
        root.layer = parent.gameObject.layer;
        RectTransform rootTransform = root.GetComponent<RectTransform>();
        rootTransform.SetParent(parent, false);
        rootTransform.anchorMin = Vector2.zero;
        rootTransform.anchorMax = Vector2.one;
        rootTransform.offsetMin = rootTransform.offsetMax = Vector2.zero;
        rootTransform.localScale = Vector3.one;
        canvasGroup = root.GetComponent<CanvasGroup>();
        canvasGroup.blocksRaycasts = false;
        canvasGroup.interactable = false;

        GameObject menu = new("RTI Widget", typeof(RectTransform));
        menu.layer = root.layer;
        group = menu.GetComponent<RectTransform>();
        group.SetParent(root.transform, false);
        // Bottom-left anchor and pivot make the group's anchoredPosition an offset from the
        // parent's bottom-left corner, matching CalculatePlacement's result.
        group.anchorMin = group.anchorMax = group.pivot = Vector2.zero;

        for (int i = 0; i < Icons.Length; i++)
        {
            GameObject icon = new(AssetNames[i], typeof(RectTransform), typeof(Image));
            icon.layer = root.layer;
            Image image = icon.GetComponent<Image>();
            Icons[i] = image;
            image.rectTransform.SetParent(group, false);
            image.rectTransform.anchorMin = image.rectTransform.anchorMax = Vector2.zero;
            // Top-left pivot means each icon's anchoredPosition y is its top edge, which
            // RebuildLayout relies on.
            image.rectTransform.pivot = new Vector2(0f, 1f);
            image.rectTransform.sizeDelta = new Vector2(IconSize, IconSize);
            image.sprite = Sprites[i];
            image.color = WidgetColor;
            image.preserveAspect = true;
            image.raycastTarget = false;
        }

        Image bits = Icons[3];
        if (bits == null) return;

        GameObject costObject = new("RTI Widget Bits Threshold", typeof(RectTransform), typeof(TextMeshProUGUI));
        costObject.layer = root.layer;
        costText = costObject.GetComponent<TextMeshProUGUI>();
        // As a child of the bits icon, the text inherits that icon's localScale, so it shrinks
        // with the sub-icon scale.
        costText.rectTransform.SetParent(bits.rectTransform, false);
        costText.font = RtiFontManager.GetFontAsset();
        costText.fontSize = bitsFontSize;
        costText.fontStyle = FontStyles.Bold;
        costText.enableAutoSizing = false;
        costText.textWrappingMode = TextWrappingModes.NoWrap;
        costText.overflowMode = TextOverflowModes.Overflow;
        costText.color = WidgetColor;
        costText.raycastTarget = false;
    }

    /// <summary>
    /// Lays icons in a row for Top and Bottom or a column for Left and Right. It computes the
    /// group's unscaled width, across the edge, and length, along it, then scales and positions the
    /// group.
    /// </summary>
    private static void RebuildLayout()
    {
        RectTransform menu = group;
        CanvasGroup fade = canvasGroup;
        TextMeshProUGUI text = costText;
        if (menu == null || fade == null || text == null) return;
        screenWidth = Screen.width;
        screenHeight = Screen.height;
        var sizedHudParent = hudParent;
        if (sizedHudParent == null) return;
        hudWidth = sizedHudParent.rect.width;
        hudHeight = sizedHudParent.rect.height;
        // The bits text needs a sub-icon scale above zero, the bits option and its sprite; the
        // same test decides whether the bits icon shows.
        bool showCost = subSize > 0f && showBits && Sprites[3] != null;
        text.gameObject.SetActive(showCost);
        text.text = showCost ? threshold.ToString(CultureInfo.InvariantCulture) : "";
        text.fontSize = bitsFontSize;
        float costWidth = showCost ? Mathf.Ceil(text.GetPreferredValues(text.text).x) : 0f;
        // Text width is scaled by subSize because it inherits the bits icon's scale, e.g. a
        // 96-unit text at 0.75 adds (4 + 96) * 0.75 = 75.
        float costExtent = showCost ? (Gap + costWidth) * subSize : 0f;
        bool verticalAnchor = anchor is RtiWidgetAnchor.Left or RtiWidgetAnchor.Right;
        // Counts the visible secondary icons, each adding one sub-size icon plus a gap.
        int visible = (subSize > 0f && showSub && Sprites[1] != null ? 1 : 0)
            + (subSize > 0f && showGift && Sprites[2] != null ? 1 : 0)
            + (showCost ? 1 : 0);
        float subIconSize = IconSize * subSize;
        float maximumWidth = visible > 0 ? Mathf.Max(IconSize, subIconSize) : IconSize;
        // Run length including trailing gaps, e.g. three secondary icons at 0.75 give 72 + 3 * (54
        // + 4) = 246.
        float horizontalRequired = IconSize + visible * (subIconSize + Gap);
        // For a column, the cross size must fit the widest icon and also the bits icon plus its
        // text.
        float width = verticalAnchor ? Mathf.Max(maximumWidth, showCost ? subIconSize + costExtent : 0f) : horizontalRequired + costExtent;
        float length = verticalAnchor ? horizontalRequired : maximumWidth;
        float vertical = 0f;
        for (int index = 0; index < Icons.Length; index++)
        {
            var icon = Icons[index];
            if (icon == null) continue;
            // The main icon always shows; secondary icons follow the same tests used for the
            // visible count.
            bool show = index == 0 || (subSize > 0f && ((index == 1 && showSub && Sprites[index] != null)
                || (index == 2 && showGift && Sprites[index] != null)
                || (index == 3 && showCost)));
            icon.gameObject.SetActive(show);
            if (!show) continue;
            float iconScale = index == 0 ? 1f : subSize;
            float iconSize = IconSize * iconScale;
            // For a row, x is the running offset. For a column, x is 0, or flush with the right
            // edge for Right.
            float iconX = verticalAnchor ? anchor == RtiWidgetAnchor.Right ? width - iconSize : 0f : vertical;
            // For a column, icons stack downward from the top. For Bottom, tops sit one icon
            // height up so bottoms align at 0. For Top, tops align with the group's top.
            float iconY = verticalAnchor ? length - vertical : anchor == RtiWidgetAnchor.Bottom ? iconSize : length;
            icon.rectTransform.localScale = Vector3.one * iconScale;
            icon.rectTransform.anchoredPosition = new Vector2(iconX, iconY);
            vertical += iconSize + Gap;
        }

        // Unscaled text box height, never less than a full icon.
        float costHeight = showCost ? Mathf.Max(IconSize, text.GetPreferredValues(text.text).y) : IconSize;
        Image bits = Icons[3];
        if (showCost && bits != null)
        {
            // Vertical centre of the bits icon, its top minus half its scaled height.
            float center = bits.rectTransform.anchoredPosition.y - subIconSize * 0.5f;
            // If the scaled text box reaches below 0 or above the group, all icons shift up by the
            // overhang below and the length grows to cover both ends.
            float minimum = Mathf.Min(0f, center - costHeight * subSize * 0.5f);
            float maximum = Mathf.Max(length, center + costHeight * subSize * 0.5f);
            for (int index = 0; index < Icons.Length; index++)
            {
                var icon = Icons[index];
                if (icon == null || !icon.gameObject.activeSelf) continue;
                Vector2 position = icon.rectTransform.anchoredPosition;
                icon.rectTransform.anchoredPosition = new Vector2(position.x, position.y - minimum);
            }
            length = maximum - minimum;
        }

        bool right = anchor == RtiWidgetAnchor.Right;
        // The text attaches to the bits icon's middle-right edge and extends outward; for Right it
        // is mirrored to the left side and right-aligned.
        text.rectTransform.anchorMin = text.rectTransform.anchorMax = text.rectTransform.pivot =
            new Vector2(right ? 0f : 1f, 0.5f);
        text.rectTransform.pivot = new Vector2(right ? 1f : 0f, 0.5f);
        text.rectTransform.sizeDelta = new Vector2(costWidth, costHeight);
        text.rectTransform.anchoredPosition = new Vector2(right ? -Gap : Gap, 0f);
        text.alignment = right ? TextAlignmentOptions.MidlineRight : TextAlignmentOptions.MidlineLeft;

        menu.sizeDelta = new Vector2(width, length);
        // Maps screen-pixel size and padding into parent units, e.g. a 1280 by 720 parent on a
        // 1920 by 1080 screen gives 0.667.
        float referenceScale = Mathf.Min(hudWidth / Mathf.Max(1f, screenWidth), hudHeight / Mathf.Max(1f, screenHeight));
        Vector3 placement = CalculatePlacement(anchor, hudWidth, hudHeight, width, length,
            size * referenceScale, padding * referenceScale, position);
        // CalculatePlacement returns the scale in z and the bottom-left offset in x and y.
        menu.localScale = Vector3.one * placement.z;
        menu.anchoredPosition = new Vector2(placement.x, placement.y);
        fade.alpha = opacity;
    }

    /// <summary>
    /// Caps the inset below half the shorter side, shrinks the scale until the group fits, then
    /// places it. For example, Top on 1280 by 720 with width 246, height 72, scale 1, inset 0 and
    /// fraction 0.34 gives x = 1034 * 0.34 ≈ 351.6 and y = 648.
    /// </summary>
    internal static Vector3 CalculatePlacement(RtiWidgetAnchor edge, float screenW, float screenH,
        float width, float height, float scale, float inset, float fraction)
    {
        inset = Mathf.Min(inset, Mathf.Max(0f, (Mathf.Min(screenW, screenH) - 1f) * 0.5f));
        float availableWidth = Mathf.Max(0f, screenW - inset * 2f);
        float availableHeight = Mathf.Max(0f, screenH - inset * 2f);
        scale = Mathf.Min(scale, Mathf.Min(availableWidth / width, availableHeight / height));
        float rangeX = Mathf.Max(0f, availableWidth - width * scale);
        float rangeY = Mathf.Max(0f, availableHeight - height * scale);
        // Bottom and Top slide along x, Left and Right along y. The default branch handles Top and
        // any undefined value.
        return edge switch
        {
            RtiWidgetAnchor.Bottom => new Vector3(inset + rangeX * fraction, inset, scale),
            RtiWidgetAnchor.Left => new Vector3(inset, inset + rangeY * fraction, scale),
            RtiWidgetAnchor.Right => new Vector3(inset + rangeX, inset + rangeY * fraction, scale),
            _ => new Vector3(inset + rangeX * fraction, inset + rangeY, scale)
        };
    }

    /// <summary>
    /// Clears every object reference so the next allowed Tick reattaches and recreates; loaded
    /// sprites and assetsLoaded are kept.
    /// </summary>
    internal static void Shutdown()
    {
        if (canvasObject != null) UnityEngine.Object.Destroy(canvasObject);
        canvasObject = null;
        nativeHud = null;
        hudParent = null;
        group = null;
        canvasGroup = null;
        costText = null;
        for (int index = 0; index < Icons.Length; index++) Icons[index] = null;
    }
}
