/*
 * Turns TriggerResult fields into one rich-text line (viewer, trigger phrase, consequence, origin
 * suffix) and shows it as a popup on a lazily built overlay canvas. ShowMessage drops the oldest
 * entries down to the configured maximum, builds a new popup and lays the stack out. Tick runs
 * each frame: it removes entries that have expired or lost their object, then re-runs
 * LayoutEntries, which drives the slide or grow in, the fade out and the easing when the stack
 * shifts. Entries, the canvas fields and warningRoot are shared static state. EnsureCanvas resets
 * Entries and warningRoot whenever it rebuilds the canvas, so no popup outlives its canvas.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// In-game trigger messages: a stack of popups on one overlay canvas that survives scene loads,
    /// laid out from the "Trigger Message Options" entries, plus the persistent centred "Redeems
    /// Inactive Warning". Centred one-off popups go to RepoGlobalPopupManager. Main thread only;
    /// calls from other threads are handed to MainThreadDispatcher.
    /// </summary>
    public static class RepoMessageManager
    {
        /// <summary>
        /// Length of the fade, slide or grow-in after ShownAt, and of the fade-out window before
        /// ExpireAt, in unscaled seconds.
        /// </summary>
        private const float EntrySeconds = 0.22f;
        private const float ExitSeconds = 0.3f;
        /// <summary>
        /// Gap between stacked popups, and the inset between a popup's box edge and its text.
        /// </summary>
        private const float StackSpacing = 8f;
        private const float HorizontalPadding = 14f;
        private const float VerticalPadding = 8f;
        private const string InactiveWarningText =
            "Twitch redeems are inactive in the shop and van.\nThey activate again once the next level has loaded.";

        /// <summary>
        /// Per-popup state. CurrentY is the eased vertical position. Placed stays false until the
        /// first layout, so a new popup appears at its slot instead of gliding in from 0.
        /// </summary>
        private sealed class MessageEntry
        {
            public GameObject Root;
            public RectTransform Rect;
            public CanvasGroup Group;
            /// <summary>
            /// ShownAt and ExpireAt are Time.unscaledTime values, so pausing or changing the time
            /// scale does not stretch or freeze a popup.
            /// </summary>
            public float ShownAt;
            public float ExpireAt;
            public float CurrentY;
            public bool Placed;
            public RepoMessageEntryAnimation Animation;
        }

        /// <summary>
        /// Ordered oldest first. Index 0 is removed first when the maximum is reached, and
        /// LayoutEntries places it nearest the configured edge.
        /// </summary>
        private static readonly List<MessageEntry> Entries = new List<MessageEntry>();
        private static GameObject canvasObject;
        private static RectTransform canvasRect;
        /// <summary>
        /// The inactive-warning popup, or null while it is not shown. It is not in Entries, so
        /// expiry and stacking never touch it.
        /// </summary>
        private static GameObject warningRoot;

        /// <summary>
        /// True once the message canvas exists (it is created here on first use).
        /// </summary>
        public static bool IsReady
        {
            // Off the main thread this reports false without touching Unity objects. On the main
            // thread, reading it may create the canvas.
            get { return MainThreadDispatcher.IsMainThread && EnsureCanvas(); }
        }

        /// <summary>
        /// Shows a trigger-style popup. Unless ignoreMessageEnabled is set, nothing is shown while
        /// "Trigger Message Options > Enabled" is off. Durations below 1 second become 1 second.
        /// </summary>
        public static void ShowMessage(string message, float duration, bool ignoreMessageEnabled)
        {
            // Blank text is dropped before any thread hand-off, so nothing empty is ever queued.
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            if (!MainThreadDispatcher.IsMainThread)
            {
                // Re-enters with the same arguments on the main thread, so the enabled check and
                // the maximum are read at that later time.
                MainThreadDispatcher.Enqueue(() => ShowMessage(message, duration, ignoreMessageEnabled));
                return;
            }

            // A config entry that is not bound yet counts as enabled here.
            if (!ignoreMessageEnabled && Plugin.MessageEnabled != null && !Plugin.MessageEnabled.Value)
            {
                return;
            }

            if (!EnsureCanvas())
            {
                Plugin.Log.LogWarning("Cannot show RTI message because the message canvas is not ready.");
                return;
            }

            // The oldest popups go first once the configured maximum is reached.
            int maximum = Math.Max(1, Plugin.MessageMaximumActive != null ? Plugin.MessageMaximumActive.Value : 3);
            // With a maximum of 3 and 3 entries, one is removed and the new one makes 3 again. If
            // the setting drops from 5 to 2 while 5 are showing, the three oldest go. The Math.Max
            // floor means 0 or a negative setting still allows one popup.
            while (Entries.Count >= maximum)
            {
                RemoveEntry(0);
            }

            MessageEntry entry = CreateEntry(message.Trim(), Mathf.Max(1f, duration));
            Entries.Add(entry);
            // Laid out immediately so the new entry is placed and its alpha set in the same frame
            // it is created.
            LayoutEntries();
        }

        /// <summary>
        /// The centred popup is RepoGlobalPopupManager's single replaceable message.
        /// </summary>
        public static void ShowCenteredMessage(string message, float duration, int fontSize)
        {
            if (!MainThreadDispatcher.IsMainThread)
            {
                // The queued call goes straight to RepoGlobalPopupManager rather than back into
                // this method.
                MainThreadDispatcher.Enqueue(() => RepoGlobalPopupManager.ShowMessage(message, duration, fontSize));
                return;
            }

            RepoGlobalPopupManager.ShowMessage(message, duration, fontSize);
        }

        public static void ShowTriggerMessage(TriggerResult result)
        {
            // Unlike ShowMessage, an unbound MessageEnabled entry here means nothing is shown.
            if (result == null || Plugin.MessageEnabled == null || !Plugin.MessageEnabled.Value)
            {
                return;
            }

            // The origin suffix is requested, so a trigger that came from another player shows
            // whose it was.
            string message = BuildTriggerDisplayMessage(result, true);
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            // With MessageDuration 12 and a raid extension of 5, a raid message lasts 17 seconds.
            // Other triggers last 12. ignoreMessageEnabled is false, so the enabled check runs
            // again after any thread hop.
            ShowMessage(message, GetMessageDuration(GetRaidMessageExtension(result.TriggerKind, result.ResultType)), false);
        }

        /// <summary>
        /// The single-message duration (at least 1 second) plus a non-negative extension.
        /// </summary>
        public static float GetMessageDuration(float extension)
        {
            // Falls back to 12 seconds when the option is unbound. A base of 0.5 with an extension
            // of -3 gives 1 + 0 = 1 second.
            float baseDuration = Plugin.MessageDuration != null ? Plugin.MessageDuration.Value : 12f;
            // A NaN or infinite extension counts as no extension, so ExpireAt stays a finite time.
            if (float.IsNaN(extension) || float.IsInfinity(extension))
            {
                extension = 0f;
            }

            return Mathf.Max(1f, baseDuration) + Mathf.Max(0f, extension);
        }

        /// <summary>
        /// Raids, executed or queued, get the "Twitch Raid Triggers" message extension. Every other
        /// trigger gets 0.
        /// </summary>
        public static float GetRaidMessageExtension(string triggerKind, string resultType)
        {
            // Either a "raid" trigger kind or a "raidGnomes" result qualifies, matched
            // case-insensitively, so queued raid results are covered too.
            bool raid = string.Equals(triggerKind, "raid", StringComparison.OrdinalIgnoreCase)
                || string.Equals(resultType, "raidGnomes", StringComparison.OrdinalIgnoreCase);
            return raid ? RepoTwitchTriggerOptions.RaidMessageDurationExtension : 0f;
        }

        /// <summary>
        /// Reads as "viewer [trigger phrase and] consequence". Message results show their text
        /// only. The origin suffix is added only when asked for, because guests append their own.
        /// </summary>
        public static string BuildTriggerDisplayMessage(TriggerResult result, bool includeOriginSuffix)
        {
            if (result == null)
            {
                return "";
            }

            // Display overrides win over ResultType and SelectedName. For example, TriggerRouter
            // makes an "eventmimic" event display as the green "Donation" boon.
            string resultType = string.IsNullOrWhiteSpace(result.DisplayResultTypeOverride)
                ? (result.ResultType ?? "")
                : result.DisplayResultTypeOverride;
            string name = string.IsNullOrWhiteSpace(result.DisplaySelectedNameOverride)
                ? (result.SelectedName ?? "")
                : result.DisplaySelectedNameOverride;
            string consequence;

            // Matched on the lowercased type, so "raidGnomes" hits "raidgnomes". A null
            // consequence marks a message-only result; an empty one means nothing is shown.
            switch (resultType.ToLowerInvariant())
            {
                case "message":
                    consequence = null;
                    break;
                case "enemy":
                    consequence = "spawned " + Colour("#FF0000", FormatEnemy(result, name));
                    break;
                case "event":
                    // Event names are shown lowercased, unlike boon names.
                    consequence = "triggered the " + Colour("#FF0000", name.ToLowerInvariant()) + " event";
                    break;
                case "boon":
                    consequence = "triggered the " + Colour("#7CFF7C", name) + " boon";
                    break;
                case "raidgnomes":
                    // A negative summoned count is shown as x0.
                    consequence = "summoned " + Colour("#FF0000", "x" + Math.Max(0, result.RaidSummonedCount) + " Raid Gnomes");
                    break;
                case "twitchtts":
                    // The TTS text goes through Sanitize, so blank text shows as "Someone", and it
                    // is wrapped in double quotes.
                    consequence = "used TTS: " + Colour("#FFD84D", "\"" + Sanitize(result.TtsMessage) + "\"");
                    break;
                case "lovepotionmessages":
                    consequence = "triggered " + Colour("#FF7CC8", "Love Potion Messages");
                    break;
                default:
                    // An unrecognised type with a blank name yields "", which makes the whole
                    // message empty.
                    consequence = string.IsNullOrWhiteSpace(name) ? "" : "triggered " + Colour("#FF0000", name);
                    break;
            }

            string message;
            if (consequence == null)
            {
                // Message-only results show just their text, with no viewer name or phrase.
                // MessageOnlyText is preferred and Message is the fallback.
                message = !string.IsNullOrWhiteSpace(result.MessageOnlyText) ? result.MessageOnlyText : result.Message;
            }
            else if (consequence.Length == 0)
            {
                message = "";
            }
            else
            {
                string phrase = GetTriggerPhrase(result);
                // For user "viewer1", a tier 2 sub and boon "Speed", the line reads purple
                // "viewer1", gold "Subbed at Tier 2", then " and triggered the " green "Speed" "
                // boon". With no phrase, the " and " is omitted.
                message = Colour("#C77DFF", Sanitize(result.User)) + " " + (phrase.Length > 0 ? phrase + " and " : "") + consequence;
            }

            // The suffix is only added to a non-blank message, so an empty result stays empty.
            if (includeOriginSuffix && !string.IsNullOrWhiteSpace(message))
            {
                message += BuildOriginSuffixForLocalPlayer(result.OriginActorNumber, result.OriginPlayerName);
            }

            // message is null when MessageOnlyText is blank and Message is null; callers still get
            // "".
            return message ?? "";
        }

        /// <summary>
        /// Names the player whose Twitch trigger this was, as seen by the local player. Empty in
        /// singleplayer, for an unknown origin, and when the origin is the local player.
        /// </summary>
        public static string BuildOriginSuffixForLocalPlayer(int originActorNumber, string originPlayerName)
        {
            try
            {
                // Photon calls are wrapped in a try, so any exception here just means no suffix.
                if (!PhotonNetwork.InRoom || originActorNumber <= 0)
                {
                    return "";
                }

                if (PhotonNetwork.LocalPlayer != null && PhotonNetwork.LocalPlayer.ActorNumber == originActorNumber)
                {
                    return "";
                }
            }
            catch
            {
                return "";
            }

            // An unknown name shows as "another player". The suffix is rendered at 80% of the
            // line's size.
            string name = string.IsNullOrWhiteSpace(originPlayerName) ? "another player" : Sanitize(originPlayerName);
            return " <size=80%>(via " + name + ")</size>";
        }

        /// <summary>
        /// Per-frame work from Plugin.Update: expiry, layout, animation and the inactive warning.
        /// </summary>
        internal static void Tick()
        {
            // The warning is updated every frame, even when no trigger popups exist.
            UpdateInactiveWarning();

            if (Entries.Count == 0)
            {
                return;
            }

            float now = Time.unscaledTime;
            // Walks backwards so RemoveAt does not skip the next entry. A null Root catches popups
            // destroyed outside this class.
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                if (Entries[i].Root == null || now >= Entries[i].ExpireAt)
                {
                    RemoveEntry(i);
                }
            }

            // Runs every frame so the animations, fades and stack easing keep advancing.
            LayoutEntries();
        }

        private static string GetTriggerPhrase(TriggerResult result)
        {
            // The trigger kind is trimmed and lowercased. Unknown kinds give "", so the line reads
            // "viewer consequence" with no " and ".
            switch ((result.TriggerKind ?? "").Trim().ToLowerInvariant())
            {
                case "firsttimechatter":
                    return Colour("#FFD84D", "First-Time Chatted");
                case "sub":
                    // A tier of 1 or lower shows a plain "Subbed".
                    return Colour("#FFD84D", result.SubTier > 1 ? "Subbed at Tier " + result.SubTier : "Subbed");
                case "giftsub":
                    // A gift count below 1 is shown as a single gifted sub.
                    int gifts = Math.Max(1, result.GiftCount);
                    return Colour("#FFD84D", gifts == 1 ? "Gifted a Sub" : "Gifted " + gifts + " Subs");
                case "bits":
                case "cheer":
                    // "bits" and "cheer" share this wording. A negative amount shows as 0 Bits.
                    return "cheered " + Colour("#FFD84D", Math.Max(0, result.BitsAmount) + " Bits");
                case "raid":
                    // With 0 or fewer raid viewers the phrase is just "Raided".
                    return result.RaidViewers > 0 ? "raided with " + Colour("#FFD84D", result.RaidViewers + " Viewers") : Colour("#FFD84D", "Raided");
                default:
                    return "";
            }
        }

        /// <summary>
        /// With "Detailed Enemy Spawn Messages" off, only the count and danger level are named.
        /// </summary>
        private static string FormatEnemy(TriggerResult result, string name)
        {
            // SpawnAttempts below 1 is counted as 1.
            int count = Math.Max(1, result.SpawnAttempts);
            bool detailed = Plugin.MessageDetailedEnemySpawns != null && Plugin.MessageDetailedEnemySpawns.Value;
            string display = detailed && !string.IsNullOrWhiteSpace(name)
                ? name
                : (result.DangerLevel > 0 ? "Danger Level " + result.DangerLevel + " Enemy" : "Enemy");

            // Only text ending in "Enemy" is pluralised: 3 spawns at danger level 2 give "x3
            // Danger Level 2 Enemies", while a detailed name is left as is, e.g. "x3 Duck".
            if (count > 1 && display.EndsWith("Enemy", StringComparison.Ordinal))
            {
                display = display.Substring(0, display.Length - 1) + "ies";
            }

            return "x" + count + " " + display;
        }

        private static string Colour(string hex, string value)
        {
            return "<color=" + hex + ">" + value + "</color>";
        }

        /// <summary>
        /// Viewer text cannot open or close rich-text tags and stays on one line. Blank text
        /// becomes "Someone".
        /// </summary>
        private static string Sanitize(string value)
        {
            // Null also becomes "Someone".
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Someone";
            }

            // Angle brackets become single guillemets so TextMeshPro does not parse them as tags.
            // Line breaks become spaces.
            return value.Replace("<", "‹").Replace(">", "›").Replace("\n", " ").Replace("\r", " ");
        }

        private static bool EnsureCanvas()
        {
            // The canvas is reused only while it exists and is active. A destroyed or inactive one
            // is rebuilt.
            if (canvasObject != null && canvasObject.activeInHierarchy)
            {
                return true;
            }

            if (canvasObject != null)
            {
                UnityEngine.Object.Destroy(canvasObject);
            }

            // Entries and the warning lived on the old canvas, so their references are dropped
            // before a new canvas is made.
            Entries.Clear();
            warningRoot = null;

            try
            {
                canvasObject = new GameObject(
                    "RepoTwitchIntegration Message Canvas",
                    typeof(RectTransform),
                    typeof(Canvas),
                    typeof(CanvasScaler));
                // Hidden from the hierarchy and never saved. DontDestroyOnLoad keeps it across
                // scene loads.
                canvasObject.hideFlags = HideFlags.HideInHierarchy | HideFlags.NotEditable | HideFlags.DontSave;
                UnityEngine.Object.DontDestroyOnLoad(canvasObject);

                Canvas canvas = canvasObject.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Just below RepoGlobalPopupManager, so centred popups draw over the stack.
                canvas.sortingOrder = 32750;

                CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                // Layout numbers are in 1920x1080 reference units, scaled with the screen by
                // weighting width and height equally.
                scaler.referenceResolution = new Vector2(1920, 1080);
                scaler.matchWidthOrHeight = 0.5f;

                canvasRect = canvasObject.GetComponent<RectTransform>();
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("RTI message canvas could not be created: " + ex.Message);
                // Nulled on failure, so the next call tries again from scratch.
                canvasObject = null;
                return false;
            }
        }

        private static Vector2 GetCanvasSize()
        {
            // Before the canvas rect has a size, it falls back to 1920x1080.
            Rect rect = canvasRect != null ? canvasRect.rect : new Rect(0f, 0f, 0f, 0f);
            return new Vector2(rect.width > 0f ? rect.width : 1920f, rect.height > 0f ? rect.height : 1080f);
        }

        private static GameObject CreatePopup(string name, string message, int fontSize, float maxBoxWidth, out RectTransform rootRect)
        {
            // Used by both the stacked popups and the warning. The caller sets the anchors, pivot
            // and position.
            GameObject root = new GameObject(name, typeof(RectTransform), typeof(CanvasGroup), typeof(Image));
            root.transform.SetParent(canvasRect, false);
            rootRect = root.GetComponent<RectTransform>();
            rootRect.localScale = Vector3.one;

            float transparency = Plugin.MessageTransparency != null ? Plugin.MessageTransparency.Value : 0.55f;
            Image background = root.GetComponent<Image>();
            background.raycastTarget = false;
            // Background alpha comes from MessageTransparency, clamped to 0–1, with 0.55 when
            // unbound.
            background.color = new Color(0.015f, 0.02f, 0.018f, Mathf.Clamp01(transparency));

            CanvasGroup group = root.GetComponent<CanvasGroup>();
            // Neither the box nor its text takes input or blocks clicks on the game UI below.
            group.interactable = false;
            group.blocksRaycasts = false;

            GameObject textObject = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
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
            // The font is applied before the text is measured, so the preferred size reflects the
            // final font.
            RtiFontManager.Apply(text);
            text.text = message;

            // Text 100 wide becomes a box 128 wide; the box is never wider than maxBoxWidth and
            // never lower than 36.
            float maxTextWidth = Mathf.Max(60f, maxBoxWidth - (HorizontalPadding * 2f));
            // Measured with wrapping at maxTextWidth, so preferred.y includes every wrapped line.
            Vector2 preferred = text.GetPreferredValues(message, maxTextWidth, 0f);
            float width = Mathf.Clamp(preferred.x + (HorizontalPadding * 2f), 120f, Mathf.Max(120f, maxBoxWidth));
            float height = Mathf.Max(36f, preferred.y + (VerticalPadding * 2f));
            rootRect.sizeDelta = new Vector2(width, height);

            RectTransform textRect = textObject.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            // The text stretches with the box, inset by the padding on each side.
            textRect.offsetMin = new Vector2(HorizontalPadding, VerticalPadding);
            textRect.offsetMax = new Vector2(-HorizontalPadding, -VerticalPadding);
            return root;
        }

        private static MessageEntry CreateEntry(string message, float duration)
        {
            float widthPercent = Plugin.MessageMaxWidthPercent != null ? Plugin.MessageMaxWidthPercent.Value : 40f;
            // The percent is clamped to 5–100 of the canvas width; 40% of 1920 gives a maximum box
            // width of 768.
            float maxBoxWidth = GetCanvasSize().x * Mathf.Clamp(widthPercent, 5f, 100f) / 100f;
            int fontSize = Plugin.MessageFontSize != null ? Plugin.MessageFontSize.Value : 13;
            GameObject root = CreatePopup("RepoTwitchIntegration Message", message, fontSize, maxBoxWidth, out RectTransform rect);

            MessageLocationOption location = GetLocation();
            Vector2 anchor = GetAnchor(location);
            // Anchor and pivot are the same point, so anchoredPosition is an offset from that edge
            // or corner and the box extends inward.
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = anchor;

            float now = Time.unscaledTime;
            MessageEntry entry = new MessageEntry
            {
                Root = root,
                Rect = rect,
                Group = root.GetComponent<CanvasGroup>(),
                ShownAt = now,
                ExpireAt = now + duration,
                Animation = location == MessageLocationOption.CentreLeft || location == MessageLocationOption.LowerLeft
                    ? RepoMessageEntryAnimation.SlideFromLeft
                    : (location == MessageLocationOption.CentreRight || location == MessageLocationOption.LowerRight
                        ? RepoMessageEntryAnimation.SlideFromRight
                        : RepoMessageEntryAnimation.GrowOnly)
            };
            // Starts invisible; LayoutEntries fades it in from ShownAt.
            entry.Group.alpha = 0f;
            return entry;
        }

        private static void RemoveEntry(int index)
        {
            MessageEntry entry = Entries[index];
            // Removed from the list first. The object is destroyed only if it still exists.
            Entries.RemoveAt(index);
            if (entry.Root != null)
            {
                UnityEngine.Object.Destroy(entry.Root);
            }
        }

        private static MessageLocationOption GetLocation()
        {
            // CentreTop is used when the option is unbound.
            return Plugin.MessageLocation != null ? Plugin.MessageLocation.Value : MessageLocationOption.CentreTop;
        }

        private static Vector2 GetAnchor(MessageLocationOption location)
        {
            switch (location)
            {
                case MessageLocationOption.CentreLeft: return new Vector2(0f, 0.5f);
                case MessageLocationOption.LowerLeft: return new Vector2(0f, 0f);
                case MessageLocationOption.LowerCentre: return new Vector2(0.5f, 0f);
                case MessageLocationOption.LowerRight: return new Vector2(1f, 0f);
                case MessageLocationOption.CentreRight: return new Vector2(1f, 0.5f);
                // CentreTop and any other value anchor at the top centre.
                default: return new Vector2(0.5f, 1f);
            }
        }

        /// <summary>
        /// The oldest popup sits nearest the configured edge and newer ones stack away from it:
        /// downward at the top, upward at the bottom, and centred as a group at the sides. Popups
        /// glide to their new place when one above them leaves.
        /// </summary>
        private static void LayoutEntries()
        {
            MessageLocationOption location = GetLocation();
            // Distance from the screen edge. Negative values become 0, and it defaults to 45.
            float padding = Mathf.Max(0f, Plugin.MessagePadding != null ? Plugin.MessagePadding.Value : 45f);
            float total = 0f;
            foreach (MessageEntry entry in Entries)
            {
                total += entry.Rect.sizeDelta.y + StackSpacing;
            }

            // Sum of heights plus the gaps between them: heights 40 and 60 give 40 + 8 + 60 = 108.
            total = Mathf.Max(0f, total - StackSpacing);
            bool top = location == MessageLocationOption.CentreTop;
            bool centred = location == MessageLocationOption.CentreLeft || location == MessageLocationOption.CentreRight;
            // Side locations are pushed inward by the padding. Top and lower-centre stay at x 0.
            float x = location == MessageLocationOption.CentreLeft || location == MessageLocationOption.LowerLeft
                ? padding
                : (location == MessageLocationOption.CentreRight || location == MessageLocationOption.LowerRight ? -padding : 0f);
            float offset = 0f;
            float now = Time.unscaledTime;
            // Ease factor per frame: at 60 fps it is 0.2. The clamp makes a long frame snap
            // straight to the target.
            float step = Mathf.Clamp01(Time.unscaledDeltaTime * 12f);

            foreach (MessageEntry entry in Entries)
            {
                float height = entry.Rect.sizeDelta.y;
                float targetY;
                if (top)
                {
                    // Top anchor: y goes negative, so each newer popup sits lower.
                    targetY = -padding - offset;
                }
                else if (centred)
                {
                    // With total 108 and heights 40 then 60, the first centre is at 54 - 0 - 20 =
                    // 34 and the second at 54 - 48 - 30 = -24. The group spans +54 to -54 around
                    // the anchor.
                    targetY = (total * 0.5f) - offset - (height * 0.5f);
                }
                else
                {
                    // Bottom anchor: y goes positive, so each newer popup sits higher.
                    targetY = padding + offset;
                }

                // Offset grows before the easing, so each entry's target depends only on the
                // entries before it.
                offset += height + StackSpacing;
                if (!entry.Placed)
                {
                    entry.CurrentY = targetY;
                    entry.Placed = true;
                }
                else
                {
                    entry.CurrentY = Mathf.Lerp(entry.CurrentY, targetY, step);
                }

                float entryAmount = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((now - entry.ShownAt) / EntrySeconds));
                float exitAmount = Mathf.Clamp01((entry.ExpireAt - now) / ExitSeconds);
                // At the start the slide is the box width plus padding. For a left anchor the box
                // starts at x = padding - (width + padding) = -width, just off the screen.
                float slide = (1f - entryAmount) * (entry.Rect.sizeDelta.x + padding);
                float slideX = entry.Animation == RepoMessageEntryAnimation.SlideFromLeft
                    ? -slide
                    : (entry.Animation == RepoMessageEntryAnimation.SlideFromRight ? slide : 0f);
                // GrowOnly popups scale from 0.85 to 1 over the entry time.
                float scale = entry.Animation == RepoMessageEntryAnimation.GrowOnly ? Mathf.Lerp(0.85f, 1f, entryAmount) : 1f;

                entry.Rect.anchoredPosition = new Vector2(x + slideX, entry.CurrentY);
                entry.Rect.localScale = Vector3.one * scale;
                // The lower of fade-in and fade-out wins, so a popup leaving during its entry
                // never pops to full opacity.
                entry.Group.alpha = Mathf.Min(entryAmount, exitAmount);
            }
        }

        /// <summary>
        /// Redeems only activate in a generated level, so the warning stays up while the players
        /// are in the shop, the van, or the van's transition into a level.
        /// </summary>
        private static void UpdateInactiveWarning()
        {
            // An unbound option counts as off. RtiQueuedTriggerNotices.IsPopupState decides when
            // it applies.
            bool show = Plugin.RedeemsInactiveWarningEnabled != null
                && Plugin.RedeemsInactiveWarningEnabled.Value
                && RtiQueuedTriggerNotices.IsPopupState();

            if (!show)
            {
                if (warningRoot != null)
                {
                    UnityEngine.Object.Destroy(warningRoot);
                    warningRoot = null;
                }

                return;
            }

            // Built once and left in place. It is rebuilt only after being destroyed here or
            // nulled by a canvas rebuild.
            if (warningRoot != null || !EnsureCanvas())
            {
                return;
            }

            int fontSize = Plugin.MessageFontSize != null ? Plugin.MessageFontSize.Value : 13;
            // The warning box is at most 42% of the canvas width, about 806 units at 1920.
            warningRoot = CreatePopup("RepoTwitchIntegration Redeems Inactive Warning", InactiveWarningText, fontSize, GetCanvasSize().x * 0.42f, out RectTransform rect);
            Vector2 centre = new Vector2(0.5f, 0.5f);
            rect.anchorMin = centre;
            rect.anchorMax = centre;
            rect.pivot = centre;
            rect.anchoredPosition = Vector2.zero;
            // Fully opaque at once, with no entry or exit animation.
            warningRoot.GetComponent<CanvasGroup>().alpha = 1f;
        }
    }
}
