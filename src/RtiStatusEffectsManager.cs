/*
 * Shows a row of timed buff and debuff icons for the local player on a UI overlay canvas.
 * ShowEffect resolves an effect key or alias through a fixed table, loads and caches the sprite,
 * creates the row on first use, and records per-effect timing in the shared static ActiveIcons
 * dictionary. HideEffect and expiry only mark an icon as shrinking. The row carries a driver
 * component whose Update runs Tick each frame, and Tick removes finished icons, sorts the rest and
 * places, scales and fades each one. Destroying the row clears the row reference and the
 * dictionary, so the next ShowEffect builds everything again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// The StatusEffects icon row: one icon per known timed effect on the local player, drawn on
    /// RtiStatusEffectsOverlayCanvas from the "Status Effect Overlay" icon settings. Icons grow in,
    /// flash near expiry and shrink out. Keys without an icon are ignored.
    /// </summary>
    internal static class RtiStatusEffectsManager
    {
        private const float GrowSeconds = 0.25f;
        private const float ShrinkSeconds = 0.25f;
        /// <summary>
        /// One full flash cycle lasts this long, with the alpha multiplier swinging between 1 and
        /// 0.25 along a cosine.
        /// </summary>
        private const float FlashPeriodSeconds = 0.6f;

        /// <summary>
        /// Per-effect state; all times are Time.time seconds.
        /// </summary>
        private sealed class ActiveIcon
        {
            public RtiStatusEffectIconMetadata Metadata;
            public RtiStatusEffectIconItem Item;
            /// <summary>
            /// Compared ordinally in HideEffect, so a hide from an older trigger cannot remove an
            /// icon that a newer trigger has shown again.
            /// </summary>
            public string TriggerId = "";
            public float ShownAt;
            public float ExpireAt;
            public float FlashStart;
            /// <summary>
            /// Negative means not hiding; otherwise it is the time the shrink began.
            /// </summary>
            public float HideStartedAt = -1f;
        }

        /// <summary>
        /// Keys and aliases are matched case-insensitively, and an alias maps to the same metadata
        /// object as its key.
        /// </summary>
        private static readonly Dictionary<string, RtiStatusEffectIconMetadata> MetadataByKey = BuildMetadata();
        /// <summary>
        /// Keyed by metadata.EffectKey, so showing an effect by its alias or by its key drives the
        /// same single icon.
        /// </summary>
        private static readonly Dictionary<string, ActiveIcon> ActiveIcons = new Dictionary<string, ActiveIcon>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// An entry whose sprite Unity has destroyed compares equal to null in GetSprite, so it is
        /// loaded again.
        /// </summary>
        private static readonly Dictionary<string, Sprite> SpriteCache = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Created on first need, and set back to null by the driver's OnDestroy when this row goes
        /// away.
        /// </summary>
        private static RectTransform rowRect;

        private static Dictionary<string, RtiStatusEffectIconMetadata> BuildMetadata()
        {
            var map = new Dictionary<string, RtiStatusEffectIconMetadata>(StringComparer.OrdinalIgnoreCase);
            // Adding a key or alias a second time overwrites the earlier entry.
            void Add(string key, string name, string asset, RtiStatusEffectIconKind kind, int order, params string[] aliases)
            {
                var metadata = new RtiStatusEffectIconMetadata(key, name, asset, kind, order);
                map[key] = metadata;
                foreach (string alias in aliases)
                {
                    map[alias] = metadata;
                }
            }

            // Buffs take sort orders 0 to 3 and debuffs 10 to 14, so Tick lays out every buff
            // before any debuff.
            Add("booncelerity", "Celerity", "RTI_BuffIcon_Celerity", RtiStatusEffectIconKind.Buff, 0);
            Add("booncloudstrider", "Cloudstrider", "RTI_BuffIcon_Cloudstrider", RtiStatusEffectIconKind.Buff, 1);
            Add("booninvisibility", "Invisibility", "RTI_BuffIcon_Invisibility", RtiStatusEffectIconKind.Buff, 2);
            Add("boonprotein", "Protein", "RTI_BuffIcon_Protein", RtiStatusEffectIconKind.Buff, 3);
            Add("rtistatus_eventgrenadepoop", "Grenade-arrhea", "RTI_DebuffIcon_GrenadePoop", RtiStatusEffectIconKind.Debuff, 10, "eventgrenadepoop");
            Add("rtistatus_eventhunted", "Hunted", "RTI_DebuffIcon_Hunted", RtiStatusEffectIconKind.Debuff, 11, "eventhunted");
            Add("rtistatus_eventmoshpit", "Moshpit", "RTI_DebuffIcon_Moshpit", RtiStatusEffectIconKind.Debuff, 12, "eventmoshpit");
            Add("eventspeed", "Player Speed", "RTI_DebuffIcon_PlayerSpeed", RtiStatusEffectIconKind.Debuff, 13);
            Add("eventtether", "Tether", "RTI_DebuffIcon_Tether", RtiStatusEffectIconKind.Debuff, 14);
            return map;
        }

        /// <summary>
        /// Showing a key that is already up restarts its timer under the new trigger. effectData
        /// may carry "flashStart=seconds" to replace the configured Flash Start Seconds; 0 never
        /// flashes.
        /// </summary>
        public static void ShowEffect(string effectKey, string effectName, float duration, string triggerId, string effectData)
        {
            // An unbound or disabled setting shows nothing.
            if (Plugin.StatusEffectIconsEnabled == null || !Plugin.StatusEffectIconsEnabled.Value)
            {
                return;
            }

            // A null key is treated as empty and is trimmed, and a key not in the table is
            // ignored.
            if (!MetadataByKey.TryGetValue((effectKey ?? "").Trim(), out RtiStatusEffectIconMetadata metadata))
            {
                return;
            }

            float now = Time.time;
            // A destroyed Item compares equal to null, so that entry is replaced with a new icon
            // rather than reused.
            if (!ActiveIcons.TryGetValue(metadata.EffectKey, out ActiveIcon icon) || icon.Item == null)
            {
                Sprite sprite = GetSprite(metadata.AssetName);
                RectTransform row = GetOrCreateRow();
                // Nothing is recorded when the sprite or canvas is missing, so a later call tries
                // again.
                if (sprite == null || row == null)
                {
                    return;
                }

                // ShownAt is set only here, so showing an icon that is already visible does not
                // replay the grow.
                icon = new ActiveIcon
                {
                    Metadata = metadata,
                    Item = RtiStatusEffectIconItem.Create(row, metadata, sprite),
                    ShownAt = now
                };
                ActiveIcons[metadata.EffectKey] = icon;
            }

            icon.TriggerId = triggerId ?? "";
            // Durations below 0.1 s are raised to it. Example: a show at Time.time 10 with
            // duration 30 expires at 40 and, with a flash start of 5, flashes from 35.
            icon.ExpireAt = now + Mathf.Max(0.1f, duration);
            // Cancels a pending shrink, so an icon that is shrinking returns at once to full
            // scale.
            icon.HideStartedAt = -1f;
            icon.FlashStart = ParseFlashStart(effectData);
        }

        /// <summary>
        /// Hides the icon only when it still belongs to this trigger, or when no trigger is given.
        /// </summary>
        public static void HideEffect(string effectKey, string triggerId)
        {
            // Returns when the key is unknown or its icon is not showing.
            if (!MetadataByKey.TryGetValue((effectKey ?? "").Trim(), out RtiStatusEffectIconMetadata metadata)
                || !ActiveIcons.TryGetValue(metadata.EffectKey, out ActiveIcon icon))
            {
                return;
            }

            // A null or blank trigger hides the icon whatever trigger showed it.
            if (!string.IsNullOrWhiteSpace(triggerId) && !string.Equals(icon.TriggerId, triggerId, StringComparison.Ordinal))
            {
                return;
            }

            // A repeated hide during the shrink leaves the shrink start time alone, so the shrink
            // is not restarted.
            if (icon.HideStartedAt < 0f)
            {
                icon.HideStartedAt = Time.time;
            }
        }

        /// <summary>
        /// Destroys every icon at once with no shrink, and uses reason only in the log line.
        /// </summary>
        public static void ClearAllEffects(string reason)
        {
            foreach (ActiveIcon icon in ActiveIcons.Values)
            {
                if (icon.Item != null)
                {
                    UnityEngine.Object.Destroy(icon.Item.gameObject);
                }
            }

            // The count is logged before the dictionary is cleared.
            if (ActiveIcons.Count > 0 && Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo("RTI status effect icons cleared: " + ActiveIcons.Count + ". Reason: " + reason);
            }

            ActiveIcons.Clear();
        }

        /// <summary>
        /// Example: "a=1;flashStart=2.5" gives 2.5. The first valid flashStart wins, parts without
        /// exactly one '=' are skipped, and the invariant culture means "2,5" does not parse. The
        /// result is never below 0, and 0 means no flash. The default is 5 when the setting is
        /// unbound.
        /// </summary>
        private static float ParseFlashStart(string effectData)
        {
            float configured = Plugin.StatusEffectIconsFlashStartSeconds != null ? Plugin.StatusEffectIconsFlashStartSeconds.Value : 5f;
            if (!string.IsNullOrWhiteSpace(effectData))
            {
                foreach (string rawPart in effectData.Split(';'))
                {
                    string[] pair = rawPart.Split('=');
                    if (pair.Length == 2
                        && string.Equals(pair[0].Trim(), "flashStart", StringComparison.OrdinalIgnoreCase)
                        && float.TryParse(pair[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
                    {
                        configured = parsed;
                        break;
                    }
                }
            }

            return Mathf.Max(0f, configured);
        }

        private static Sprite GetSprite(string assetName)
        {
            // A missing sprite is never cached, so each later request loads it again and logs the
            // warning again.
            if (SpriteCache.TryGetValue(assetName, out Sprite cached) && cached != null)
            {
                return cached;
            }

            Sprite sprite = RepoAssets.LoadAssetExact<Sprite>(assetName);
            if (sprite == null)
            {
                Plugin.Log.LogWarning("RTI status effect icon sprite was not found: " + assetName);
                return null;
            }

            // Texture settings are applied once per load, before the sprite is cached.
            RtiStatusEffectIconItem.ConfigureIconSpriteForUi(sprite);
            SpriteCache[assetName] = sprite;
            return sprite;
        }

        private static RectTransform GetOrCreateRow()
        {
            if (rowRect != null)
            {
                return rowRect;
            }

            GameObject canvas = RtiStatusEffectsOverlayCanvas.GetOrCreateCanvas();
            if (canvas == null)
            {
                return null;
            }

            // The driver component attached here is what runs Tick, so icons animate only while a
            // row exists.
            GameObject row = new GameObject("RTI StatusEffects Icon Row", typeof(RectTransform), typeof(RtiStatusEffectsRowDriver));
            row.transform.SetParent(canvas.transform, false);
            rowRect = row.GetComponent<RectTransform>();
            // Stretches the row over the whole canvas, so icon anchors refer to the canvas edges.
            rowRect.anchorMin = Vector2.zero;
            rowRect.anchorMax = Vector2.one;
            rowRect.offsetMin = Vector2.zero;
            rowRect.offsetMax = Vector2.zero;
            return rowRect;
        }

        /// <summary>
        /// Lays the row out from its anchor edge in sort order and runs each icon's animation.
        /// </summary>
        private static void Tick()
        {
            // Does nothing, and allocates nothing, while no icon is active.
            if (ActiveIcons.Count == 0)
            {
                return;
            }

            float now = Time.time;
            var visible = new List<ActiveIcon>();
            var finished = new List<string>();
            foreach (KeyValuePair<string, ActiveIcon> pair in ActiveIcons)
            {
                ActiveIcon icon = pair.Value;
                // Expiry starts the same shrink that HideEffect starts.
                if (icon.HideStartedAt < 0f && now >= icon.ExpireAt)
                {
                    icon.HideStartedAt = now;
                }

                // An icon is finished once its 0.25 s shrink is over or its item is destroyed.
                // Keys are collected first because the dictionary cannot change while it is being
                // enumerated.
                if (icon.Item == null || (icon.HideStartedAt >= 0f && now - icon.HideStartedAt >= ShrinkSeconds))
                {
                    finished.Add(pair.Key);
                    continue;
                }

                visible.Add(icon);
            }

            foreach (string key in finished)
            {
                if (ActiveIcons[key].Item != null)
                {
                    UnityEngine.Object.Destroy(ActiveIcons[key].Item.gameObject);
                }

                ActiveIcons.Remove(key);
            }

            visible.Sort((a, b) => a.Metadata.SortOrder.CompareTo(b.Metadata.SortOrder));

            // Size is at least 8 and opacity is a percentage, so the fallback of 40 gives an alpha
            // of 0.4.
            float size = Mathf.Max(8f, Plugin.StatusEffectIconsSize != null ? Plugin.StatusEffectIconsSize.Value : 120);
            float spacing = Mathf.Max(0f, Plugin.StatusEffectIconsSpacing != null ? Plugin.StatusEffectIconsSpacing.Value : 20f);
            float padding = Mathf.Max(0f, Plugin.StatusEffectIconsPadding != null ? Plugin.StatusEffectIconsPadding.Value : 54f);
            float opacity = Mathf.Clamp01((Plugin.StatusEffectIconsOpacity != null ? Plugin.StatusEffectIconsOpacity.Value : 40) / 100f);
            MessageLocationOption location = Plugin.StatusEffectIconsLocation != null ? Plugin.StatusEffectIconsLocation.Value : MessageLocationOption.CentreTop;

            Vector2 anchor;
            // Any location not listed below, CentreTop included, anchors at the top centre.
            switch (location)
            {
                case MessageLocationOption.CentreLeft: anchor = new Vector2(0f, 0.5f); break;
                case MessageLocationOption.LowerLeft: anchor = new Vector2(0f, 0f); break;
                case MessageLocationOption.LowerCentre: anchor = new Vector2(0.5f, 0f); break;
                case MessageLocationOption.LowerRight: anchor = new Vector2(1f, 0f); break;
                case MessageLocationOption.CentreRight: anchor = new Vector2(1f, 0.5f); break;
                default: anchor = new Vector2(0.5f, 1f); break;
            }

            // The first icon's centre sits padding + half a size in from the anchored edges; a
            // centred row is centred as a whole. Example: 3 icons of 120 with spacing 20 span 400.
            float span = (visible.Count * size) + (Math.Max(0, visible.Count - 1) * spacing);
            // Example with a right anchor, padding 54, size 120, spacing 20 and 3 icons: span is
            // 400, startX is -(54 + 400 - 60) = -394, and the icons sit at -394, -254 and -114, so
            // the last icon's right edge is 54 in from the edge. With a centre anchor they sit at
            // -140, 0 and 140.
            float startX = anchor.x == 0f ? padding + (size * 0.5f)
                : (anchor.x == 1f ? -(padding + span - (size * 0.5f)) : -(span * 0.5f) + (size * 0.5f));
            // At the top anchor the icons go down into the screen (negative y), at the bottom
            // anchor up (positive y), and at a middle anchor they sit at 0.
            float y = anchor.y == 1f ? -(padding + (size * 0.5f)) : (anchor.y == 0f ? padding + (size * 0.5f) : 0f);

            for (int i = 0; i < visible.Count; i++)
            {
                ActiveIcon icon = visible[i];
                float grow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((now - icon.ShownAt) / GrowSeconds));
                // Goes from 1 to 0 over ShrinkSeconds after the hide begins.
                float shrink = icon.HideStartedAt >= 0f ? 1f - Mathf.Clamp01((now - icon.HideStartedAt) / ShrinkSeconds) : 1f;
                float remaining = icon.ExpireAt - now;
                // After expiry remaining is negative, so an icon keeps flashing while it shrinks.
                // The cosine uses absolute time, so all flashing icons pulse in step.
                float flash = icon.FlashStart > 0f && remaining <= icon.FlashStart
                    ? Mathf.Lerp(0.25f, 1f, (Mathf.Cos(now * Mathf.PI * 2f / FlashPeriodSeconds) + 1f) * 0.5f)
                    : 1f;
                // Example: 0.1 s into the shrink of a fully grown icon, scale is 0.6, and at a
                // flash trough the alpha is then 0.4 * 0.25 * 0.6 = 0.06.
                float scale = Mathf.Min(grow, shrink);

                // Scale is kept at 0.01 or more so localScale never reaches zero, while alpha can
                // still fall to 0. The i-th icon's x is startX + i * (size + spacing).
                icon.Item.SetVisual(anchor, new Vector2(startX + (i * (size + spacing)), y), size, opacity * flash * scale, Mathf.Max(0.01f, scale));
            }
        }

        /// <summary>
        /// Only gives the static Tick a per-frame hook; one driver exists per row.
        /// </summary>
        private sealed class RtiStatusEffectsRowDriver : MonoBehaviour
        {
            private void Update()
            {
                Tick();
            }

            private void OnDestroy()
            {
                // Clears the reference only if it points at this row.
                if (rowRect != null && rowRect.gameObject == gameObject)
                {
                    rowRect = null;
                }

                // Items are children of the row and are destroyed with it, so the entries are
                // dropped without destroying them.
                ActiveIcons.Clear();
            }
        }
    }

    /// <summary>
    /// One status icon: a glow tinted by buff or debuff behind the icon sprite, faded as a whole
    /// through its CanvasGroup.
    /// </summary>
    internal sealed class RtiStatusEffectIconItem : MonoBehaviour
    {
        /// <summary>
        /// Glow tints at alpha 0.45: green for buffs, red for debuffs.
        /// </summary>
        private static readonly Color BuffAccent = new Color(0.35f, 1f, 0.45f, 0.45f);
        private static readonly Color DebuffAccent = new Color(1f, 0.3f, 0.3f, 0.45f);

        /// <summary>
        /// Set by Create; SetVisual does nothing while this is unset.
        /// </summary>
        private RectTransform rectTransform;
        private CanvasGroup canvasGroup;

        /// <summary>
        /// Icons are drawn scaled, so their textures are filtered smoothly and clamped at the
        /// edges to keep neighbouring texels from bleeding in.
        /// </summary>
        public static void ConfigureIconSpriteForUi(Sprite sprite)
        {
            if (sprite == null || sprite.texture == null)
            {
                return;
            }

            // These settings change the texture itself, so every sprite sharing that texture is
            // affected.
            sprite.texture.filterMode = FilterMode.Bilinear;
            sprite.texture.wrapMode = TextureWrapMode.Clamp;
        }

        public static RtiStatusEffectIconItem Create(RectTransform parent, RtiStatusEffectIconMetadata metadata, Sprite sprite)
        {
            GameObject itemObject = new GameObject(
                "RTI StatusEffect Icon - " + metadata.DisplayName,
                typeof(RectTransform),
                typeof(CanvasGroup),
                typeof(RtiStatusEffectIconItem));
            itemObject.transform.SetParent(parent, false);

            RtiStatusEffectIconItem item = itemObject.GetComponent<RtiStatusEffectIconItem>();
            item.rectTransform = itemObject.GetComponent<RectTransform>();
            item.canvasGroup = itemObject.GetComponent<CanvasGroup>();
            // Starts invisible until the first Tick sets its alpha. The icon takes no input and
            // blocks no raycasts.
            item.canvasGroup.alpha = 0f;
            item.canvasGroup.interactable = false;
            item.canvasGroup.blocksRaycasts = false;

            // The glow is built first so the icon draws over it. With no sprite, the Image fills
            // its rectangle with the tint, and at 1.15 it extends past the icon.
            item.CreateLayer("Glow", null, metadata.Kind == RtiStatusEffectIconKind.Buff ? BuffAccent : DebuffAccent, 1.15f);
            item.CreateLayer("Icon", sprite, Color.white, 1f);
            return item;
        }

        private void CreateLayer(string layerName, Sprite sprite, Color color, float relativeSize)
        {
            GameObject layer = new GameObject("Layer - " + layerName, typeof(RectTransform), typeof(Image));
            layer.transform.SetParent(transform, false);
            RectTransform layerRect = layer.GetComponent<RectTransform>();
            // Example: relativeSize 1.15 gives an inset of -0.075, so the anchors run from -0.075
            // to 1.075 and the layer is 15% larger than the item and centred on it. A size of 1
            // fills the item exactly.
            float inset = (1f - relativeSize) * 0.5f;
            layerRect.anchorMin = new Vector2(inset, inset);
            layerRect.anchorMax = new Vector2(1f - inset, 1f - inset);
            layerRect.offsetMin = Vector2.zero;
            layerRect.offsetMax = Vector2.zero;

            Image image = layer.GetComponent<Image>();
            image.raycastTarget = false;
            image.sprite = sprite;
            image.preserveAspect = true;
            image.type = Image.Type.Simple;
            image.color = color;
        }

        public void SetVisual(Vector2 anchor, Vector2 anchoredPosition, float size, float alpha, float scale)
        {
            if (rectTransform == null)
            {
                return;
            }

            // With both anchors on one point, sizeDelta is the absolute size, and the centre pivot
            // keeps the centre fixed while scaling.
            rectTransform.anchorMin = anchor;
            rectTransform.anchorMax = anchor;
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rectTransform.anchoredPosition = anchoredPosition;
            rectTransform.sizeDelta = new Vector2(size, size);
            rectTransform.localScale = Vector3.one * scale;
            canvasGroup.alpha = Mathf.Clamp01(alpha);
        }
    }
}
