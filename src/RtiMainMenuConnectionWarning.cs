/*
 * Intercepts the main-menu Singleplayer, Host Game and Play Random buttons through Harmony
 * prefixes. When the config option is on, it skips the native action and opens the game's
 * two-option popup, which shows whether TwitchChatAPI and RTI OAuth are connected. A hidden
 * throwaway GameObject carries a MenuButtonPopUp whose option events are filled by reflection. GO
 * BACK only closes the popup. CONTINUE stores a one-shot bypass for that action and calls the
 * native button method again, and the prefix lets that second call through. popupOpen and
 * bypassAction are shared under StateLock, and styling runs one frame after the popup opens.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace RepoTwitchIntegration
{
    internal static class RtiMainMenuConnectionWarning
    {
        /// <summary>
        /// Hex colors placed into TextMeshPro rich-text color tags by Colorize.
        /// </summary>
        private const string StatusConnectedColor = "#55FF55";
        private const string StatusDisconnectedColor = "#FF5555";
        private const string HighlightColor = "#FFD84A";
        /// <summary>
        /// Size, min and max are all set to these values with auto-sizing off, so the popup text
        /// keeps a fixed size.
        /// </summary>
        private const float ConfirmationHeaderFontSize = 20f;
        private const float ConfirmationBodyFontSize = 14f;
        /// <summary>
        /// Anchored-position shifts in UI units: the body moves up by 8 and each button moves down
        /// by 14.
        /// </summary>
        private const float ConfirmationBodyUpwardOffset = 8f;
        private const float ConfirmationButtonsDownwardOffset = 14f;

        /// <summary>
        /// Guards popupOpen and bypassAction, which the prefix and both popup callbacks read and
        /// write.
        /// </summary>
        private static readonly object StateLock = new object();
        /// <summary>
        /// True from just before the popup is requested until a button callback or a failed open
        /// clears it.
        /// </summary>
        private static bool popupOpen;
        /// <summary>
        /// One-shot pass set by CONTINUE and consumed by the next prefix call for the same action.
        /// A pass for a different action stays stored.
        /// </summary>
        private static RtiMainMenuLaunchAction? bypassAction;
        /// <summary>
        /// Hidden host of the popup callbacks. TryOpenWarningPopup destroys any previous one first,
        /// so at most one is referenced at a time.
        /// </summary>
        private static GameObject callbackObject;

        /// <summary>
        /// The result is the Harmony prefix verdict: true runs the native button method and false
        /// skips it. Checks run in this order: a null page or a disabled option allows; a matching
        /// bypass is consumed and allows; a popup still on screen blocks; otherwise a new popup is
        /// opened. If opening fails, the method logs and allows, so the menu is never left doing
        /// nothing.
        /// </summary>
        public static bool AllowOrShowWarning(MenuPageMain menuPageMain, RtiMainMenuLaunchAction launchAction)
        {
            if (menuPageMain == null)
            {
                return true;
            }

            if (Plugin.MainMenuTwitchConnectionWarning == null
                || !Plugin.MainMenuTwitchConnectionWarning.Value)
            {
                return true;
            }

            bool retryNativeAction = false;
            lock (StateLock)
            {
                // Example: CONTINUE on Singleplayer sets bypassAction to Singleplayer, then calls
                // ButtonEventSinglePlayer. Its prefix lands here, clears the pass and returns true
                // once, so the next click shows the popup again.
                if (bypassAction.HasValue && bypassAction.Value == launchAction)
                {
                    bypassAction = null;
                    return true;
                }

                if (popupOpen)
                {
                    // If the flag is set but the native PopUp2 page is not current, the popup was
                    // closed without either callback running. The flag is cleared so a fresh popup
                    // can open. If the page is still current, the click is swallowed so popups do
                    // not stack.
                    retryNativeAction = !IsNativeWarningPopupOpen();
                    if (!retryNativeAction)
                    {
                        return false;
                    }

                    popupOpen = false;
                }
            }

            if (retryNativeAction)
            {
                // Destroys the callback object of the popup that was dismissed that way. This runs
                // outside the lock.
                CleanupCallbackObject();
            }

            // Both statuses are read on each interception, so the text matches the state at click
            // time. The report strings are used only in log output.
            bool twitchChatConnected = OptionalTwitchChatApiBridge.IsConnected(
                out string twitchChannel,
                out string publicStatus,
                out string twitchChatReport);
            bool oauthConnected = RepoTwitchOAuthManager.IsOAuthConnected(out string oauthReport);
            string bodyText = BuildWarningBody(
                twitchChatConnected,
                twitchChannel,
                oauthConnected);

            if (!TryOpenWarningPopup(
                menuPageMain,
                launchAction,
                bodyText,
                out string popupReport))
            {
                Plugin.Log.LogWarning(
                    "RTI could not open the main-menu Twitch configuration confirmation. "
                    + "The native menu action will continue.\n"
                    + "  Launch action: " + launchAction + "\n"
                    + "  TwitchChatAPI: " + twitchChatReport + "\n"
                    + "  RTI OAuth: " + oauthReport + "\n"
                    + "  Popup: " + popupReport);
                return true;
            }

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI intercepted a main-menu launch action to confirm the current Twitch configuration.\n"
                    + "  Launch action: " + launchAction + "\n"
                    + "  TwitchChatAPI: " + twitchChatReport + "\n"
                    + "  RTI OAuth: " + oauthReport);
            }

            // The native method is skipped now and runs later only through the CONTINUE callback.
            return false;
        }

        /// <summary>
        /// Asks MenuManager.PageCheck about MenuPageIndex.PopUp2. A missing manager or any
        /// exception counts as not open, which makes AllowOrShowWarning retry instead of blocking
        /// for good.
        /// </summary>
        private static bool IsNativeWarningPopupOpen()
        {
            try
            {
                MenuManager manager = MenuManager.instance;
                return manager != null && manager.PageCheck(MenuPageIndex.PopUp2);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds three paragraphs separated by blank lines: Twitch chat status, OAuth status, then
        /// the instruction line. Each status line and its consequence line share one colour scheme,
        /// green or red plus a yellow highlight.
        /// </summary>
        private static string BuildWarningBody(
            bool twitchChatConnected,
            string twitchChannel,
            bool oauthConnected)
        {
            StringBuilder text = new StringBuilder();

            if (twitchChatConnected)
            {
                text.Append("Twitch API is ");
                text.Append(Colorize("connected", StatusConnectedColor));
                // The channel is appended only when it is not blank, and it is trimmed. For
                // example, " chan " becomes "connected (chan).".
                if (!string.IsNullOrWhiteSpace(twitchChannel))
                {
                    text.Append(" (");
                    text.Append(twitchChannel.Trim());
                    text.Append(")");
                }
                text.AppendLine(".");
                text.Append(Colorize("Twitch Events", HighlightColor));
                text.AppendLine(
                    " (Subs, Gift Subs, Cheers, !Commands, Raids, and First-Time Chatters) will be received.");
            }
            else
            {
                text.Append("Twitch API is ");
                text.Append(Colorize("not connected", StatusDisconnectedColor));
                text.AppendLine(".");
                text.Append(Colorize("Twitch Events", HighlightColor));
                text.AppendLine(
                    " (Subs, Gift Subs, Cheers, !Commands, Raids, and First-Time Chatters) will not be received.");
            }

            text.AppendLine();

            if (oauthConnected)
            {
                text.Append("RTI OAuth is ");
                text.Append(Colorize("connected", StatusConnectedColor));
                text.AppendLine(".");
                text.Append(Colorize("Channel Points", HighlightColor));
                text.Append(" and ");
                text.Append(Colorize("Custom Power-Ups", HighlightColor));
                text.AppendLine(" will be received.");
            }
            else
            {
                text.Append("RTI OAuth is ");
                text.Append(Colorize("not connected", StatusDisconnectedColor));
                text.AppendLine(".");
                text.Append(Colorize("Channel Points", HighlightColor));
                text.Append(" and ");
                text.Append(Colorize("Custom Power-Ups", HighlightColor));
                text.AppendLine(" will not be received.");
            }

            text.AppendLine();
            text.Append("If this configuration is correct, please press continue; otherwise go back to the ");
            text.Append(Colorize("Main Menu", HighlightColor));
            text.Append(" to change this configuration.");
            return text.ToString();
        }

        /// <summary>
        /// Example: Colorize("connected", "#55FF55") gives
        /// "&lt;color=#55FF55&gt;connected&lt;/color&gt;". The text is not escaped.
        /// </summary>
        private static string Colorize(string text, string color)
        {
            return "<color=" + color + ">" + text + "</color>";
        }

        /// <summary>
        /// Recreates the hidden callback host, then wires option1Event to GO BACK and option2Event
        /// to CONTINUE. Only when both wirings succeed does it set popupOpen and ask MenuManager
        /// for the two-option popup. Any exception clears the flag and destroys the host. The
        /// report string is used only by the caller's warning log.
        /// </summary>
        private static bool TryOpenWarningPopup(
            MenuPageMain menuPageMain,
            RtiMainMenuLaunchAction launchAction,
            string bodyText,
            out string report)
        {
            report = "";

            MenuManager manager = MenuManager.instance;
            if (manager == null)
            {
                report = "MenuManager.instance was null.";
                return false;
            }

            try
            {
                CleanupCallbackObject();
                callbackObject = new GameObject(
                    "RTI Main Menu Twitch Integration Confirmation Callbacks");
                // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes,
                // so only CleanupCallbackObject removes it.
                callbackObject.hideFlags = HideFlags.HideAndDontSave;

                // This component serves only as the popup's callback source and as the host for
                // the styling coroutine.
                MenuButtonPopUp callbackSource = callbackObject.AddComponent<MenuButtonPopUp>();

                bool assignedGoBack = TrySetPopupEvent(
                    callbackSource,
                    "option1Event",
                    delegate
                    {
                        // GO BACK: clears the flag and destroys the host. The native action stays
                        // skipped.
                        lock (StateLock)
                        {
                            popupOpen = false;
                        }
                        CleanupCallbackObject();
                    },
                    out string goBackReport);

                bool assignedContinue = TrySetPopupEvent(
                    callbackSource,
                    "option2Event",
                    delegate
                    {
                        // The flag is cleared and the bypass is set inside the lock before
                        // InvokeLaunchAction. That call re-enters the prefix, which must already
                        // see the bypass. launchAction is captured by this closure.
                        lock (StateLock)
                        {
                            popupOpen = false;
                            bypassAction = launchAction;
                        }
                        // Unity defers Object.Destroy until the end of the frame, so the running
                        // event finishes before the host disappears.
                        CleanupCallbackObject();
                        InvokeLaunchAction(menuPageMain, launchAction);
                    },
                    out string continueReport);

                if (!assignedGoBack || !assignedContinue)
                {
                    report = "Could not assign popup callbacks. Option 1: "
                        + goBackReport + "; Option 2: " + continueReport + ".";
                    CleanupCallbackObject();
                    return false;
                }

                lock (StateLock)
                {
                    // The flag is set before the popup call, so the catch below can reset it if
                    // PagePopUpTwoOptions throws.
                    popupOpen = true;
                }

                manager.PagePopUpTwoOptions(
                    callbackSource,
                    "TWITCH INTEGRATION CONFIRMATION",
                    null,
                    new Color(1f, 0.55f, 0f),
                    bodyText,
                    null,
                    "GO BACK",
                    null,
                    "CONTINUE",
                    null,
                    true);
                // The coroutine runs on the callback host, so destroying the host before the next
                // frame stops it and the styling is skipped.
                callbackSource.StartCoroutine(ApplyConfirmationPopupStyleNextFrame());
                manager.MenuEffectPopUpOpen();

                report = "The native two-option popup was opened.";
                return true;
            }
            catch (Exception ex)
            {
                lock (StateLock)
                {
                    popupOpen = false;
                }
                CleanupCallbackObject();
                report = ex.Message;
                return false;
            }
        }

        private static IEnumerator ApplyConfirmationPopupStyleNextFrame()
        {
            // Yields one frame so the popup opened in this frame exists before it is styled.
            yield return null;
            ApplyConfirmationPopupStyle();
        }

        /// <summary>
        /// Centers the header at a fixed 20 on one line, at least 360 wide. Sets the body to
        /// top-left, fixed 14, wrapping and overflowing, then moves it up. Moves each existing
        /// button down. The offsets are added to the current positions, so applying the style twice
        /// to one popup would shift twice.
        /// </summary>
        private static void ApplyConfirmationPopupStyle()
        {
            // Styles whichever MenuPageTwoOptions Unity returns first. It returns early if there
            // is none or it has no body text.
            MenuPageTwoOptions popup = UnityEngine.Object.FindFirstObjectByType<MenuPageTwoOptions>();
            if (popup == null || popup.bodyTextMesh == null)
            {
                return;
            }

            MenuPage page = popup.GetComponent<MenuPage>();
            if (page != null && page.menuHeader != null)
            {
                TextMeshProUGUI header = page.menuHeader;
                header.alignment = TextAlignmentOptions.Center;
                header.enableAutoSizing = false;
                header.fontSize = ConfirmationHeaderFontSize;
                header.fontSizeMin = ConfirmationHeaderFontSize;
                header.fontSizeMax = ConfirmationHeaderFontSize;
                header.textWrappingMode = TextWrappingModes.NoWrap;
                header.overflowMode = TextOverflowModes.Overflow;

                RectTransform headerRect = header.rectTransform;
                Vector2 headerSize = headerRect.sizeDelta;
                // Example: a width of 300 becomes 360, and a width of 400 is kept.
                headerSize.x = Mathf.Max(headerSize.x, 360f);
                headerRect.sizeDelta = headerSize;
            }

            TextMeshProUGUI bodyText = popup.bodyTextMesh;
            bodyText.alignment = TextAlignmentOptions.TopLeft;
            bodyText.enableAutoSizing = false;
            bodyText.fontSize = ConfirmationBodyFontSize;
            bodyText.fontSizeMin = ConfirmationBodyFontSize;
            bodyText.fontSizeMax = ConfirmationBodyFontSize;
            bodyText.textWrappingMode = TextWrappingModes.Normal;
            bodyText.overflowMode = TextOverflowModes.Overflow;

            RectTransform rect = bodyText.rectTransform;
            rect.anchoredPosition += new Vector2(0f, ConfirmationBodyUpwardOffset);

            RectTransform button1Rect = popup.option1Button == null
                ? null
                : popup.option1Button.transform as RectTransform;
            RectTransform button2Rect = popup.option2Button == null
                ? null
                : popup.option2Button.transform as RectTransform;

            if (button1Rect != null)
            {
                button1Rect.anchoredPosition += new Vector2(0f, -ConfirmationButtonsDownwardOffset);
            }

            if (button2Rect != null)
            {
                button2Rect.anchoredPosition += new Vector2(0f, -ConfirmationButtonsDownwardOffset);
            }
        }

        /// <summary>
        /// Looks up the named field with AccessTools.Field. If the field is null, it creates the
        /// field's type through its parameterless constructor and stores it. It then requires a
        /// UnityEvent and adds the callback as a listener. Lookup and type failures return false
        /// with a reason, while constructor exceptions propagate to the caller's catch.
        /// </summary>
        private static bool TrySetPopupEvent(
            MenuButtonPopUp callbackSource,
            string memberName,
            Action callback,
            out string report)
        {
            report = "";
            if (callbackSource == null || callback == null)
            {
                report = "The popup callback source or callback was null.";
                return false;
            }

            FieldInfo field = AccessTools.Field(typeof(MenuButtonPopUp), memberName);
            if (field == null)
            {
                report = "Field was not found: " + memberName;
                return false;
            }

            object value = field.GetValue(callbackSource);
            if (value == null)
            {
                value = Activator.CreateInstance(field.FieldType);
                if (value == null)
                {
                    report = "Could not instantiate " + field.FieldType.FullName + ".";
                    return false;
                }
                field.SetValue(callbackSource, value);
            }

            UnityEvent unityEvent = value as UnityEvent;
            if (unityEvent == null)
            {
                report = "The popup event member was not a UnityEvent. Actual type: "
                    + value.GetType().FullName + ".";
                return false;
            }

            // Adds to the listeners rather than replacing them. The host is new, so only this
            // listener is present.
            unityEvent.AddListener(new UnityAction(callback));
            report = "Callback assigned.";
            return true;
        }

        /// <summary>
        /// Calls the same native button method the prefix intercepted, so the prefix runs again and
        /// consumes the bypass. Enum values not listed make no call.
        /// </summary>
        private static void InvokeLaunchAction(
            MenuPageMain menuPageMain,
            RtiMainMenuLaunchAction launchAction)
        {
            if (menuPageMain == null)
            {
                return;
            }

            switch (launchAction)
            {
                case RtiMainMenuLaunchAction.Singleplayer:
                    menuPageMain.ButtonEventSinglePlayer();
                    break;
                case RtiMainMenuLaunchAction.PrivateGame:
                    menuPageMain.ButtonEventHostGame();
                    break;
                case RtiMainMenuLaunchAction.PublicGame:
                    menuPageMain.ButtonEventPlayRandom();
                    break;
            }
        }

        /// <summary>
        /// Clears the field before destroying it, so later calls see null. Unity's null check also
        /// skips objects that are already destroyed. Destroy exceptions are swallowed.
        /// </summary>
        private static void CleanupCallbackObject()
        {
            GameObject objectToDestroy = callbackObject;
            callbackObject = null;

            if (objectToDestroy == null)
            {
                return;
            }

            try
            {
                UnityEngine.Object.Destroy(objectToDestroy);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Each prefix passes its button's action to AllowOrShowWarning. Returning false makes Harmony
    /// skip the original ButtonEventSinglePlayer.
    /// </summary>
    [HarmonyPatch(typeof(MenuPageMain), "ButtonEventSinglePlayer")]
    internal static class RtiMenuPageMainSingleplayerConnectionWarningPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(MenuPageMain __instance)
        {
            return RtiMainMenuConnectionWarning.AllowOrShowWarning(
                __instance,
                RtiMainMenuLaunchAction.Singleplayer);
        }
    }

    /// <summary>
    /// Same gate for ButtonEventHostGame, mapped to PrivateGame.
    /// </summary>
    [HarmonyPatch(typeof(MenuPageMain), "ButtonEventHostGame")]
    internal static class RtiMenuPageMainPrivateGameConnectionWarningPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(MenuPageMain __instance)
        {
            return RtiMainMenuConnectionWarning.AllowOrShowWarning(
                __instance,
                RtiMainMenuLaunchAction.PrivateGame);
        }
    }

    /// <summary>
    /// Same gate for ButtonEventPlayRandom, mapped to PublicGame.
    /// </summary>
    [HarmonyPatch(typeof(MenuPageMain), "ButtonEventPlayRandom")]
    internal static class RtiMenuPageMainPublicGameConnectionWarningPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(MenuPageMain __instance)
        {
            return RtiMainMenuConnectionWarning.AllowOrShowWarning(
                __instance,
                RtiMainMenuLaunchAction.PublicGame);
        }
    }
}
