/*
 * Shows one short-lived text popup at a time on a hidden screen-space overlay canvas that survives
 * scene loads. ShowMessage is the entry point: it creates the canvas through Spawn when no usable
 * manager exists, then passes the trimmed and clamped request to that manager. The manager removes
 * any popup still on screen and starts a coroutine that builds the new popup, sizes it to its text
 * and destroys it after the delay. The static instance field is the only link between the static
 * methods and the component; Awake sets it, and OnDisable and OnDestroy clear it.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RepoTwitchIntegration
{
    public class RepoGlobalPopupManager : MonoBehaviour
    {
        /// <summary>
        /// The static methods read this slot; it becomes null whenever the registered manager is
        /// disabled or destroyed.
        /// </summary>
        private static RepoGlobalPopupManager instance;
        private RectTransform canvasRect = null;
        /// <summary>
        /// The running popup coroutine and the object it built; both are null when nothing is
        /// shown, and ClearMessage resets both.
        /// </summary>
        private Coroutine activeCoroutine;
        private GameObject activeRoot;

        /// <summary>
        /// Returns early while a usable manager exists, so repeated calls create at most one
        /// canvas. The constructor below adds the manager component, and its Awake registers the
        /// instance.
        /// </summary>
        public static void Spawn()
        {
            if (IsInstanceUsable()) return;

            // A leftover disabled or inactive manager is destroyed first, so Awake on the new one
            // does not treat it as an existing instance.
            ClearInactiveInstance();

            GameObject canvasObj = new GameObject(
                "RepoTwitchIntegration Global Popup Canvas",
                typeof(RectTransform),
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(RepoGlobalPopupManager)
            );

            // The canvas is hidden from the hierarchy, not editable and never saved, and
            // DontDestroyOnLoad keeps it across scene changes.
            canvasObj.hideFlags = HideFlags.HideInHierarchy | HideFlags.NotEditable | HideFlags.DontSave;
            DontDestroyOnLoad(canvasObj);

            Canvas canvas = canvasObj.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32760;

            CanvasScaler scaler = canvasObj.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Scales against a 1920x1080 reference, weighting width and height equally.
            scaler.matchWidthOrHeight = 0.5f;

            Plugin.Log.LogInfo("RepoGlobalPopupManager spawned.");
        }

        public static void ShowMessage(string message, float duration, int fontSize)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            // Spawn is called again here so a popup can be shown even if the manager was lost
            // since start-up.
            if (!IsInstanceUsable()) Spawn();

            if (!IsInstanceUsable())
            {
                Plugin.Log.LogWarning("Cannot show global popup because RepoGlobalPopupManager is not ready.");
                return;
            }

            // Durations under one second become one second, and font sizes under 6 become 6. For
            // example, (" hi ", 0.2, 3) shows "hi" for 1 s at size 6.
            instance.ReplaceMessage(message.Trim(), Mathf.Max(1f, duration), Math.Max(6, fontSize));
        }

        private static bool IsInstanceUsable()
        {
            // Unity's overloaded null check treats a destroyed component as null, so a destroyed
            // instance fails the first test.
            return instance != null && instance.enabled && instance.gameObject != null && instance.gameObject.activeInHierarchy;
        }

        private static void ClearInactiveInstance()
        {
            if (instance == null) return;
            if (IsInstanceUsable()) return;

            RepoGlobalPopupManager oldInstance = instance;
            instance = null;

            try
            {
                if (oldInstance != null && oldInstance.gameObject != null)
                {
                    UnityEngine.Object.Destroy(oldInstance.gameObject);
                }
            }
            catch
            {
            }
        }

        private void Awake()
        {
            // A second manager destroys its own object, so only the first registered instance
            // stays.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;
            canvasRect = GetComponent<RectTransform>();
        }

        private void OnDisable()
        {
            if (instance == this)
            {
                ClearMessage();
                instance = null;
            }
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                ClearMessage();
                instance = null;
            }
        }

        private void ReplaceMessage(string message, float duration, int fontSize)
        {
            // StartCoroutine needs an enabled, active component, so the request is dropped
            // otherwise.
            if (!enabled || gameObject == null || !gameObject.activeInHierarchy) return;

            ClearMessage();
            activeCoroutine = StartCoroutine(ShowMessageCoroutine(message, duration, fontSize));
        }

        private void ClearMessage()
        {
            if (activeCoroutine != null)
            {
                try
                {
                    StopCoroutine(activeCoroutine);
                }
                catch
                {
                }

                activeCoroutine = null;
            }

            if (activeRoot != null)
            {
                Destroy(activeRoot);
                activeRoot = null;
            }
        }

        private IEnumerator ShowMessageCoroutine(string message, float duration, int fontSize)
        {
            GameObject root = new GameObject(
                "RepoTwitchIntegration Global Popup",
                typeof(RectTransform),
                typeof(CanvasGroup),
                typeof(Image)
            );

            // Stored before layout so that ClearMessage can destroy this popup if a newer message
            // replaces it.
            activeRoot = root;
            root.transform.SetParent(canvasRect, false);
            root.transform.SetAsLastSibling();

            RectTransform rootRect = root.GetComponent<RectTransform>();
            rootRect.anchorMin = new Vector2(0.5f, 0.5f);
            rootRect.anchorMax = new Vector2(0.5f, 0.5f);
            rootRect.pivot = new Vector2(0.5f, 0.5f);
            rootRect.anchoredPosition = Vector2.zero;
            rootRect.localScale = Vector3.one;

            Image background = root.GetComponent<Image>();
            background.raycastTarget = false;
            background.color = new Color(0.015f, 0.02f, 0.018f, 0.9f);

            CanvasGroup canvasGroup = root.GetComponent<CanvasGroup>();
            canvasGroup.alpha = 1f;

            GameObject textObject = new GameObject(
                "Text",
                typeof(RectTransform),
                typeof(TextMeshProUGUI)
            );

            textObject.transform.SetParent(root.transform, false);

            TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
            text.raycastTarget = false;
            text.richText = true;
            text.enableAutoSizing = false;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.overflowMode = TextOverflowModes.Overflow;
            text.alignment = TextAlignmentOptions.Midline;
            text.color = Color.white;
            text.fontSize = Math.Max(6, fontSize);
            RtiFontManager.Apply(text);
            text.text = message;
            text.margin = Vector4.zero;
            text.extraPadding = false;

            float parentWidth = canvasRect.rect.width > 0 ? canvasRect.rect.width : 1920f;
            float maxBoxWidth = Mathf.Max(300f, parentWidth * 0.42f);
            float horizontalPadding = 14f;
            float verticalPadding = 8f;
            // With a canvas width of 1920: box limit = max(300, 806.4) = 806.4 and text limit =
            // 806.4 - 28 = 778.4.
            float maxTextWidth = Mathf.Max(180f, maxBoxWidth - (horizontalPadding * 2f));

            Vector2 preferredSize = text.GetPreferredValues(message, maxTextWidth, 0f);
            // Width is the measured text plus 28 of padding, clamped to [220, box limit], and
            // height is at least 46. A line measuring 100 x 30 gives a 220 x 46 box.
            float finalWidth = Mathf.Clamp(preferredSize.x + (horizontalPadding * 2f), 220f, maxBoxWidth);
            float finalHeight = Mathf.Max(46f, preferredSize.y + (verticalPadding * 2f));

            rootRect.sizeDelta = new Vector2(finalWidth, finalHeight);

            RectTransform textRect = textObject.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(horizontalPadding, verticalPadding);
            textRect.offsetMax = new Vector2(-horizontalPadding, -verticalPadding);

            // Real-time wait, so the popup lasts the same time when the game's time scale is
            // changed or set to zero.
            yield return new WaitForSecondsRealtime(duration);

            // The shared fields are cleared only if they still point to this popup, so a finished
            // coroutine cannot wipe a newer popup's state.
            if (activeRoot == root)
            {
                activeRoot = null;
                activeCoroutine = null;
            }

            if (root != null)
            {
                Destroy(root);
            }
        }
    }
}
