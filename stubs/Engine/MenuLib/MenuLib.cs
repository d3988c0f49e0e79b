// Stand-in for MenuLib (MenuLib, MenuLib.MonoBehaviors, MenuLib.Structs): plain menu elements over the game stand-in; not the real library.
using System;
using System.Collections.Generic;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;

namespace MenuLib
{
    public static class MenuAPI
    {
        public delegate void BuilderDelegate(Transform parent);

        private static readonly List<BuilderDelegate> MainMenuBuilders = new List<BuilderDelegate>();
        private static readonly List<BuilderDelegate> LobbyMenuBuilders = new List<BuilderDelegate>();

        public static void AddElementToMainMenu(BuilderDelegate builderDelegate)
        {
            MainMenuBuilders.Add(builderDelegate);
        }

        public static void AddElementToLobbyMenu(BuilderDelegate builderDelegate)
        {
            LobbyMenuBuilders.Add(builderDelegate);
        }

        // Called by the game stand-in each time its main menu page opens.
        public static void RunMainMenuBuilders(Transform parent)
        {
            foreach (BuilderDelegate builder in MainMenuBuilders.ToArray())
            {
                builder(parent);
            }
        }

        // Called by the game stand-in each time its lobby menu page opens.
        public static void RunLobbyMenuBuilders(Transform parent)
        {
            foreach (BuilderDelegate builder in LobbyMenuBuilders.ToArray())
            {
                builder(parent);
            }
        }

        public static REPOButton CreateREPOButton(string text, Action onClick, Transform parent, Vector2 localPosition = default)
        {
            var buttonObject = new GameObject("Menu Button - " + text, typeof(RectTransform));
            var rectTransform = (RectTransform)buttonObject.transform;
            rectTransform.SetParent(parent, false);
            rectTransform.localPosition = localPosition;
            REPOButton button = buttonObject.AddComponent<REPOButton>();
            button.rectTransform = rectTransform;
            button.labelTMP = CreateLabel(rectTransform, "Label", text);
            button.onClick = onClick;
            return button;
        }

        public static REPOPopupPage CreateREPOPopupPage(string headerText, REPOPopupPage.PresetSide presetSide, bool shouldCachePage = false, bool pageDimmerVisibility = false, float spacing = 0f)
        {
            var pageObject = new GameObject("Menu Page " + headerText, typeof(RectTransform));
            pageObject.SetActive(false);
            REPOPopupPage page = pageObject.AddComponent<REPOPopupPage>();
            page.rectTransform = (RectTransform)pageObject.transform;
            page.presetSide = presetSide;
            page.shouldCachePage = shouldCachePage;
            page.pageDimmerVisibility = pageDimmerVisibility;
            page.spacing = spacing;
            page.headerTMP = CreateLabel(page.rectTransform, "Header", headerText);
            page.maskRectTransform = (RectTransform)new GameObject("Mask", typeof(RectTransform)).transform;
            page.maskRectTransform.SetParent(page.rectTransform, false);
            page.scrollBarRectTransform = (RectTransform)new GameObject("Scroll Bar", typeof(RectTransform)).transform;
            page.scrollBarRectTransform.SetParent(page.rectTransform, false);
            return page;
        }

        // A popup page with the header, the body and two buttons; either button closes it and runs its action.
        public static void OpenPopup(string header, Color headerColor, string content, Action onLeftClicked, Action onRightClicked = null)
        {
            REPOPopupPage page = CreateREPOPopupPage(header, REPOPopupPage.PresetSide.Left, false, true);
            page.headerTMP.color = headerColor;
            CreateLabel(page.maskRectTransform, "Content", content);
            CreateREPOButton("Yes", () =>
            {
                page.ClosePage(false);
                onLeftClicked?.Invoke();
            }, page.maskRectTransform);
            CreateREPOButton("No", () =>
            {
                page.ClosePage(false);
                onRightClicked?.Invoke();
            }, page.maskRectTransform);
            page.OpenPage(true);
        }

        private static TextMeshProUGUI CreateLabel(Transform parent, string name, string text)
        {
            var labelObject = new GameObject(name, typeof(RectTransform));
            labelObject.transform.SetParent(parent, false);
            TextMeshProUGUI label = labelObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }
    }
}

namespace MenuLib.MonoBehaviors
{
    public class REPOButton : MonoBehaviour
    {
        public RectTransform rectTransform;
        public TextMeshProUGUI labelTMP;
        public Vector2? overrideButtonSize;
        public Action onClick;

        public void Press()
        {
            onClick?.Invoke();
        }

        // For the host's `click <label>`: presses a live, visible MenuLib button whose label matches.
        public static bool TryClickVisible(string label)
        {
            foreach (REPOButton button in FindObjectsByType<REPOButton>(FindObjectsSortMode.InstanceID))
            {
                if (button.gameObject.activeInHierarchy && button.labelTMP != null &&
                    string.Equals(button.labelTMP.text?.Trim(), label?.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    button.Press();
                    return true;
                }
            }
            return false;
        }
    }

    public class REPOPopupPage : MonoBehaviour
    {
        public enum PresetSide
        {
            Left,
            Right
        }

        public RectTransform rectTransform;
        public RectTransform maskRectTransform;
        public RectTransform scrollBarRectTransform;
        public TextMeshProUGUI headerTMP;
        public PresetSide presetSide;
        public bool shouldCachePage;
        public bool pageDimmerVisibility;
        public float pageDimmerOpacity;
        public float spacing;

        public void OpenPage(bool openOnTop)
        {
            gameObject.SetActive(true);
        }

        public void ClosePage(bool closePagesAddedOnTop)
        {
            if (shouldCachePage)
            {
                gameObject.SetActive(false);
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }
}

namespace MenuLib.Structs
{
    // src/ imports this namespace without using its members; one plain struct keeps the namespace present.
    public struct Padding
    {
        public float left, top, right, bottom;
    }
}
