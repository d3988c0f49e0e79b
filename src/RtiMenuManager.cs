using MenuLib;
using MenuLib.MonoBehaviors;
using System.Collections;
using TMPro;
using UnityEngine;

namespace RepoTwitchIntegration;

/// <summary>
/// Central RTI menu registration.
///
/// MenuLib remains the owner of the underlying main-menu / ESC-menu / lobby layout.
/// RTI only gives MenuLib different optional button-builder delegates; it does not otherwise change
/// how the base REPO menus are built.
/// </summary>
public static class RtiMenuManager
{
    /// <summary>
    /// Escape Menu button placement.
    /// It is placed near the bottom of MenuPageEsc / ACTION_MAIN_MENU.
    /// </summary>
    private static readonly Vector2 RtiEscapeMenuButtonPosition = new(550f, 0f);

    /// <summary>
    /// Lobby Menu button placement.
    /// </summary>
    private static readonly Vector2 RtiLobbyMenuButtonPosition = Vector2.zero;

    /// <summary>
    /// Small status label inside the RTI popup.
    /// </summary>
    private static readonly Vector2 RtiTwitchLoginStatusPosition = new(12f, -10f);

    /// <summary>
    /// First popup action button.
    /// Y values are centre coordinates, so the lower two should stay well below the status box.
    /// </summary>
    private static readonly Vector2 RtiTwitchLoginConnectButtonPosition = new(0f, -142f);
    /// <summary>
    /// Centres sit 34 units apart and buttons are 30 tall, so a 4 unit gap remains between
    /// neighbours (e.g. Connect spans −127 to −157, Clear −161 to −191).
    /// </summary>
    private static readonly Vector2 RtiTwitchLoginClearButtonPosition = new(0f, -176f);
    private static readonly Vector2 RtiTwitchLoginBackButtonPosition = new(0f, -210f);
    private static readonly Vector2 RtiTwitchLoginButtonSize = new(230f, 30f);

    private static bool registered;
    private static REPOPopupPage? twitchLoginPage;
    /// <summary>
    /// True from queueing the delayed build until that coroutine's finally runs, so clicks in
    /// between start only one build.
    /// </summary>
    private static bool twitchLoginPageOpenQueued;

    /// <summary>
    /// Allows one delayed escape-menu build at a time; the coroutine's finally clears it. The count
    /// only tags log lines.
    /// </summary>
    private static bool escapeMenuButtonBuildQueued;
    private static int escapeMenuButtonBuildCount;

    public static void Register()
    {
        // Set before the MenuLib calls so a repeat call returns at once; the catch below resets
        // it.
        if (registered) return;
        registered = true;

        try
        {
            MenuAPI.AddElementToMainMenu(BuildMainMenuButton);
            MenuAPI.AddElementToLobbyMenu(BuildLobbyMenuButton);

            // Escape Menu is intentionally not registered, so no RTI Escape Menu button is shown.

            Plugin.Log.LogInfo("RTI MenuLib button builders registered. Escape menu button is disabled to avoid ESC menu freezes.");
        }
        catch (System.Exception ex)
        {
            // Clear the guard so a later retry can attempt again.
            registered = false;
            Plugin.Log.LogWarning("Failed to register RTI MenuLib button builders: " + ex);
        }
    }

    private static void BuildMainMenuButton(Transform parent)
    {
        // Center the Main Menu button under the logo.
        // Main-menu root size is 1280 x 720, so X = 0 is the centre of the root.
        CreateMenuButton(parent, "main menu", Vector2.zero, applyCustomSize: true);
    }

    private static void BuildLobbyMenuButton(Transform parent)
    {
        CreateMenuButton(parent, "lobby menu", RtiLobbyMenuButtonPosition, applyCustomSize: true);
    }

    /// <summary>
    /// Escape Menu button builder.
    ///
    /// Important: MenuPageEsc deliberately destroys and rebuilds menu pages over multiple frames.
    /// Creating the RTI button synchronously during that rebuild can freeze the ESC menu,
    /// especially when the very first part of MenuAPI.CreateREPOButton runs while MenuPageEsc.Awake()
    /// is still desiring/destroying menu pages.
    ///
    /// Therefore this path is deliberately asynchronous. It schedules the real CreateMenuButton() call
    /// after the ESC menu has had several frames to finish its initial layout transition.
    /// </summary>
    private static void BuildEscapeMenuButton(Transform parent)
    {
        if (parent == null)
        {
            Plugin.Log.LogWarning("RTI escape menu button build skipped because parent was null.");
            return;
        }

        if (escapeMenuButtonBuildQueued)
        {
            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI escape menu button build skipped because a delayed build is already queued." +
                    "\n  Parent: " + parent.name
                );
            }

            return;
        }

        escapeMenuButtonBuildQueued = true;
        escapeMenuButtonBuildCount++;

        Plugin.Log.LogInfo(
            "RTI escape menu button delayed build queued:" +
            "\n  Build count: " + escapeMenuButtonBuildCount +
            "\n  Parent: " + parent.name +
            "\n  Position: " + RtiEscapeMenuButtonPosition
        );

        // The count is passed by value, so each coroutine logs the number it was queued with even
        // if later builds raise the static count.
        MainThreadDispatcher.StartRoutine(BuildEscapeMenuButtonDelayed(parent, escapeMenuButtonBuildCount));
    }

    private static IEnumerator BuildEscapeMenuButtonDelayed(Transform parent, int buildCount)
    {
        var queuedUtc = System.DateTime.UtcNow;

        // Give MenuPageEsc.Awake() time to finish its first deferred transition.
        yield return null;
        // Two null yields wait two frames before touching the parent.
        yield return null;

        try
        {
            // Unity's overloaded == also reports a parent destroyed during the wait as null.
            if (parent == null)
            {
                Plugin.Log.LogWarning(
                    "RTI delayed escape menu button build cancelled because parent no longer exists." +
                    "\n  Build count: " + buildCount
                );
                yield break;
            }

            var createStartedUtc = System.DateTime.UtcNow;

            Plugin.Log.LogInfo(
                "RTI delayed escape menu button build started:" +
                "\n  Build count: " + buildCount +
                "\n  Parent: " + parent.name +
                "\n  Delay before start ms: " + (createStartedUtc - queuedUtc).TotalMilliseconds.ToString("0.###")
            );

            CreateMenuButton(parent, "escape menu", RtiEscapeMenuButtonPosition, applyCustomSize: false);

            Plugin.Log.LogInfo(
                "RTI delayed escape menu button build completed:" +
                "\n  Build count: " + buildCount +
                "\n  Elapsed ms: " + (System.DateTime.UtcNow - createStartedUtc).TotalMilliseconds.ToString("0.###")
            );
        }
        finally
        {
            // Runs on yield break and on exceptions, so a failed or cancelled build never blocks
            // later ones.
            escapeMenuButtonBuildQueued = false;
        }
    }

    private static void CreateMenuButton(
        Transform parent,
        string menuName,
        Vector2 localPosition,
        bool applyCustomSize = true
    )
    {
        try
        {
            if (parent == null)
            {
                Plugin.Log.LogWarning($"Could not build RTI {menuName} button because parent was null.");
                return;
            }

            var createStartedUtc = System.DateTime.UtcNow;
            Plugin.Log.LogInfo(
                "RTI MenuAPI.CreateREPOButton starting:" +
                "\n  Menu: " + menuName +
                "\n  Parent: " + parent.name +
                "\n  Local position: " + localPosition
            );

            var button = MenuAPI.CreateREPOButton(
                "RTI Twitch Login",
                OpenTwitchLoginPage,
                parent,
                localPosition
            );

            // These anchors, pivot and zero position replace the localPosition given to
            // CreateREPOButton: the button's bottom-left corner sits at the parent's bottom
            // centre.
            var rectTransform = button.rectTransform;
            rectTransform.anchorMin = new Vector2(0.5f, 0f);
            rectTransform.anchorMax = new Vector2(0.5f, 0f);
            rectTransform.pivot = Vector2.zero;
            rectTransform.anchoredPosition = Vector2.zero;

            // Main Menu is a horizontal nav row made of MenuPageTab children.
            // Centre the button relative to the main-menu root rather than the nav row.
            if (parent.GetComponent<MenuPageMain>() != null &&
                parent is RectTransform mainNavRow &&
                mainNavRow.parent is RectTransform mainMenuRoot)
            {
                // Half the width difference between root and nav row, e.g. (1280 − 800) × 0.5 =
                // 240.
                rectTransform.anchoredPosition = new Vector2(
                    (mainMenuRoot.rect.width - mainNavRow.rect.width) * 0.5f,
                    0f
                );
            }

            // StyleMenuButton() is not called here so MenuLib's normal size/highlight/selection behaviour stays.

            Plugin.Log.LogInfo(
                "RTI MenuAPI.CreateREPOButton finished:" +
                "\n  Menu: " + menuName +
                "\n  Elapsed ms: " + (System.DateTime.UtcNow - createStartedUtc).TotalMilliseconds.ToString("0.###")
            );
        }
        catch (System.Exception ex)
        {
            // Swallowed so a failure here does not propagate into MenuLib's menu build.
            Plugin.Log.LogWarning("Failed to build RTI " + menuName + " button: " + ex);
        }
    }

    private static void OpenTwitchLoginPage()
    {
        try
        {
            // Build/open after the click handler returns to MenuLib.
            if (twitchLoginPage != null)
            {
                // An existing page is reopened directly, without the one-frame delay.
                twitchLoginPage.OpenPage(false);
                return;
            }

            // A build is already pending and will open the page itself.
            if (twitchLoginPageOpenQueued)
            {
                return;
            }

            twitchLoginPageOpenQueued = true;
            MainThreadDispatcher.StartRoutine(BuildAndOpenTwitchLoginPageDelayed());
        }
        catch (System.Exception ex)
        {
            // Reset so the next click can try to queue again.
            twitchLoginPageOpenQueued = false;
            Plugin.Log.LogWarning("Failed to queue RTI Twitch Login page open: " + ex);
            RepoMessageManager.ShowCenteredMessage("RTI Twitch Login menu failed.\nCheck the BepInEx log.", 8f, 16);
        }
    }

    private static IEnumerator BuildAndOpenTwitchLoginPageDelayed()
    {
        // One frame is enough to let MenuButton.OnSelect()/MenuManager finish the current selection change.
        yield return null;

        try
        {
            // Unity's == also treats a destroyed page as null, so it is rebuilt here.
            if (twitchLoginPage == null)
            {
                twitchLoginPage = BuildTwitchLoginPage();
            }

            if (twitchLoginPage == null)
            {
                throw new System.InvalidOperationException("The RTI Twitch Login page could not be created.");
            }

            twitchLoginPage.OpenPage(false);
            // Forces the new page's layout to be calculated this frame.
            Canvas.ForceUpdateCanvases();
        }
        catch (System.Exception ex)
        {
            // Dropping the reference makes the next click rebuild from scratch instead of
            // reopening a partly built page.
            twitchLoginPage = null;

            Plugin.Log.LogWarning("Failed to build or open RTI Twitch Login page: " + ex);
            RepoMessageManager.ShowCenteredMessage("RTI Twitch Login menu failed.\nCheck the BepInEx log.", 8f, 16);
        }
        finally
        {
            // Cleared on both success and failure so later clicks are not ignored.
            twitchLoginPageOpenQueued = false;
        }
    }

    private static REPOPopupPage BuildTwitchLoginPage()
    {
        var page = MenuAPI.CreateREPOPopupPage(
            "RTI Twitch Login",
            REPOPopupPage.PresetSide.Right,
            true,
            true,
            0f
        );

        page.pageDimmerOpacity = 0.65f;

        // The OAuth box is a fixed RTI-owned overlay, so MenuLib's scroll bar is hidden.
        // MenuLib will still keep the dimmer/background; we only add our own controls on top.
        if (page.scrollBarRectTransform != null)
        {
            page.scrollBarRectTransform.gameObject.SetActive(false);
        }

        var fixedContent = CreateTwitchLoginLayoutRoot(page);

        var statusText = AddOAuthStatusLabel(fixedContent, RtiTwitchLoginStatusPosition);
        // The controller lives on the page's GameObject, so its Update polls only while that
        // object is active.
        var statusController = page.gameObject.AddComponent<RtiTwitchLoginStatusController>();
        statusController.Configure(statusText);

        AddButton(
            fixedContent,
            "Connect / Reconnect Twitch",
            () =>
            {
                RepoTwitchOAuthManager.StartNewOAuth();
                // Refreshed at once instead of waiting up to 0.5 s for the next poll.
                statusController.RefreshNow();
            },
            RtiTwitchLoginConnectButtonPosition
        );

        AddButton(
            fixedContent,
            "Clear Twitch Login",
            ConfirmClearTwitchLogin,
            RtiTwitchLoginClearButtonPosition
        );

        AddButton(
            fixedContent,
            "Back",
            () =>
            {
                // Reads the static field at click time rather than the local page.
                if (twitchLoginPage != null)
                {
                    // Only close this popup page; the previous page stack is left untouched.
                    twitchLoginPage.ClosePage(false);
                }
            },
            RtiTwitchLoginBackButtonPosition
        );

        return page;
    }

    private static RectTransform CreateTwitchLoginLayoutRoot(REPOPopupPage page)
    {
        var root = new GameObject("RTI Twitch Login Fixed Content", typeof(RectTransform)).transform as RectTransform;
        // A GameObject created with typeof(RectTransform) has a RectTransform as its transform, so
        // the cast does not yield null.
        root!.SetParent(page.maskRectTransform, false);

        // Use the popup's mask area, but as a separate child after MenuLib's background/dimmer children.
        // This keeps the custom controls above REPO's backing/dimmer and away from MenuLib's scrolling list.
        root.anchorMin = Vector2.zero;
        root.anchorMax = Vector2.one;
        // Stretch anchors with zero offsets fill the mask; the top-centre pivot makes child
        // localPosition Y count down from the top edge, e.g. −142 is 142 below it.
        root.pivot = new Vector2(0.5f, 1f);
        root.offsetMin = Vector2.zero;
        root.offsetMax = Vector2.zero;
        // Last sibling draws after, and so above, the earlier children.
        root.SetAsLastSibling();

        return root;
    }

    private static void AddButton(RectTransform parent, string text, System.Action onClick, Vector2 desiredCentrePosition)
    {
        var button = MenuAPI.CreateREPOButton(text, onClick, parent, Vector2.zero);
        StyleMenuButton(button);

        var rectTransform = button.rectTransform;
        // overrideButtonSize in StyleMenuButton is set too, so MenuLib keeps the same 230 × 30.
        rectTransform.sizeDelta = RtiTwitchLoginButtonSize;

        // These custom buttons are not part of MenuLib's normal layout, so place them explicitly.
        var pivot = rectTransform.pivot;
        // Converts the requested centre to the pivot point, e.g. a (0, 0) pivot with centre (0,
        // −142) gives (−115, −157).
        Vector2 anchoredPosition = new(
            desiredCentrePosition.x + ((pivot.x - 0.5f) * RtiTwitchLoginButtonSize.x),
            desiredCentrePosition.y + ((pivot.y - 0.5f) * RtiTwitchLoginButtonSize.y)
        );

        // localPosition is relative to the root's top-centre pivot, not to the anchors; Z is kept
        // unchanged.
        rectTransform.localPosition = new Vector3(anchoredPosition.x, anchoredPosition.y, rectTransform.localPosition.z);
    }

    private static void StyleMenuButton(REPOButton button)
    {
        if (button == null) return;

        button.overrideButtonSize = RtiTwitchLoginButtonSize;

        if (button.labelTMP != null)
        {
            RtiFontManager.Apply(button.labelTMP);
            button.labelTMP.enabled = true;
            button.labelTMP.fontSize = 17f;
            button.labelTMP.fontSizeMin = 17f;
            button.labelTMP.fontSizeMax = 17f;
            // Fixed 17 pt with no auto-sizing; NoWrap plus Ellipsis keeps long labels on one
            // trimmed line.
            button.labelTMP.enableAutoSizing = false;
            button.labelTMP.textWrappingMode = TextWrappingModes.NoWrap;
            button.labelTMP.overflowMode = TextOverflowModes.Ellipsis;
        }
    }

    private static TextMeshProUGUI AddOAuthStatusLabel(RectTransform parent, Vector2 anchoredPosition)
    {
        var textObject = new GameObject("RTI Twitch Login Live Status", typeof(RectTransform));
        var rect = (RectTransform)textObject.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = anchoredPosition;
        // Bottom edge lands at −10 − 105 = −115, above the Connect button's top at −142 + 15 =
        // −127.
        rect.sizeDelta = new Vector2(345f, 105f);

        var text = textObject.AddComponent<TextMeshProUGUI>();
        RtiFontManager.Apply(text);
        text.text = RepoTwitchOAuthManager.GetMenuStatusText();
        text.fontSize = 18f;
        text.fontSizeMin = 18f;
        text.fontSizeMax = 18f;
        text.enableAutoSizing = false;
        text.textWrappingMode = TextWrappingModes.Normal;
        // Rich text lets status markup render; Overflow lets longer status spill past the 105 unit
        // box instead of being cut.
        text.richText = true;
        text.alignment = TextAlignmentOptions.TopLeft;
        text.overflowMode = TextOverflowModes.Overflow;
        text.margin = Vector4.zero;
        // The label does not catch pointer events, so it never blocks clicks on the buttons.
        text.raycastTarget = false;

        return text;
    }

    private static void ConfirmClearTwitchLogin()
    {
        MenuAPI.OpenPopup(
            "Clear Twitch Login?",
            Color.red,
            "This will remove the stored RTI Twitch login. You will need to reconnect Twitch before Channel point redeems or Custom power-up redeems work.",
            () => RepoTwitchOAuthManager.ClearOAuth(),
            null
        );
    }
}
