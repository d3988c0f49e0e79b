using TMPro;
using UnityEngine;

namespace RepoTwitchIntegration;

/// <summary>
/// Provides the same TextMesh Pro font asset used by existing REPO UI text when available.
///
/// MenuLib builds its button/text objects in code. Those runtime-created TMP
/// labels can keep the TMP package default font even when inserted inside REPO's REPOPopupPage.
/// This helper captures the loaded game's Teko-family TMP font asset from existing UI text and reapplies
/// it to RTI's runtime-created MenuLib text/button labels.
///
/// If the Teko asset cannot be found, it falls back to TMP_Settings.defaultFontAsset.
/// </summary>
public static class RtiFontManager
{
    private static TMP_FontAsset? cachedFontAsset;
    /// <summary>
    /// Set before the scan, so a miss or a throw is final: later calls return TMP's default font
    /// and never scan again.
    /// </summary>
    private static bool fontSearchAttempted;

    public static TMP_FontAsset? GetFontAsset()
    {
        if (cachedFontAsset != null)
        {
            return cachedFontAsset;
        }

        if (fontSearchAttempted)
        {
            return TMP_Settings.defaultFontAsset;
        }

        fontSearchAttempted = true;

        var existingGameFont = FindExistingTekoFont();
        if (existingGameFont != null)
        {
            cachedFontAsset = existingGameFont;
            Plugin.Log.LogInfo("RTI font captured from existing game UI: " + cachedFontAsset.name);
            return cachedFontAsset;
        }

        Plugin.Log.LogInfo("RTI Teko font was not found in existing game UI. Falling back to TMP default font asset.");
        return TMP_Settings.defaultFontAsset;
    }

    public static void Apply(TextMeshProUGUI? text)
    {
        if (text == null) return;

        var fontAsset = GetFontAsset();
        // The default font asset can also be null; the label then keeps whatever font it already
        // has.
        if (fontAsset != null)
        {
            text.font = fontAsset;
        }
    }

    private static TMP_FontAsset? FindExistingTekoFont()
    {
        try
        {
            // At the time the RTI popup is opened, REPO has already created many TMP labels.
            // Use the same font asset as those existing UI labels instead of TMP_Settings.defaultFontAsset.
            var existingTexts = Object.FindObjectsByType<TextMeshProUGUI>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.InstanceID
            );

            foreach (var text in existingTexts)
            {
                if (text == null || text.font == null) continue;

                // Take the first font asset whose name contains "Teko".
                var fontName = text.font.name ?? "";
                // Case-insensitive substring match, so any asset name containing "teko" in any
                // casing qualifies.
                if (fontName.IndexOf("Teko", System.StringComparison.OrdinalIgnoreCase) < 0) continue;

                return text.font;
            }
        }
        catch (System.Exception ex)
        {
            // Only the message is logged; the caller then falls back to TMP's default font.
            Plugin.Log.LogWarning("RTI existing font search failed: " + ex.Message);
        }

        return null;
    }
}
