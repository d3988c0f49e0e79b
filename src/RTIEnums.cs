/*
 * Holds the data records for chat, web and reward triggers and for the objects they spawn, and
 * shows a "killed by" nameplate when the local player first sees a dead player's head. A Harmony
 * patch reads the head's private localSeen flag before and after its Update runs. When the flag
 * flips from false to true, it asks the nameplate manager to look up which viewer is blamed for
 * that death. If a viewer is found, the manager cleans the name and spawns a temporary world-space
 * label. The label follows the head, turns toward the camera, fades with distance and age, and
 * destroys itself after its lifetime or once the head is gone.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace RepoTwitchIntegration
{
    // Shared result object for chat, web, debug, rewards, and critical hit announcements.
    public class TriggerResult
    {
        /// <summary>
        /// These internal properties are never printed by ToLogString, which only reports the
        /// public ones below.
        /// </summary>
        internal TriggerRequest EventSlotRequest { get; set; }
        internal int LevelGeneration { get; set; }
        internal int AuthorityActorNumber { get; set; }
        internal int RaidSummonedCount { get; set; }
        internal bool StaffSpawnAnnounced { get; set; }
        internal bool StaffLocalMessageShown { get; set; }
        public string TriggerId { get; set; } = "";
        /// <summary>
        /// An untouched result reports as "Ignored".
        /// </summary>
        public string Status { get; set; } = "Ignored";
        public string Effect { get; set; } = "";
        public string User { get; set; } = "unknown";
        public string Message { get; set; } = "";
        /// <summary>
        /// ToLogString leaves out the Type line while this is blank or still "none".
        /// </summary>
        public string ResultType { get; set; } = "none";
        public string SelectedName { get; set; } = "";
        public string SelectedCommand { get; set; } = "";
        // Presentation-only overrides for the result type and selected name.
        public string DisplayResultTypeOverride { get; set; } = "";
        public string DisplaySelectedNameOverride { get; set; } = "";

        /// <summary>
        /// Optional risk/danger contribution for this result.
        /// </summary>
        public int DangerLevel { get; set; } = 0;

        // Track how many spawn positions were attempted.
        public int SpawnAttempts { get; set; } = 0;

        /// <summary>
        /// A result that never has its origin set reports as a "web" "redeem".
        /// </summary>
        public string Source { get; set; } = "web";
        public string TriggerKind { get; set; } = "redeem";
        /// <summary>
        /// ToLogString prints each of these counters only when it is above zero, so zero or
        /// negative values leave no line.
        /// </summary>
        public int BitsAmount { get; set; } = 0;
        public int GiftCount { get; set; } = 0;
        public int RaidViewers { get; set; } = 0;
        public int SubTier { get; set; } = 0;
        public string MessageOnlyText { get; set; } = "";
        public string TtsMessage { get; set; } = "";
        public bool SuppressIndividualMessage { get; set; } = false;
        public int OriginActorNumber { get; set; } = 0;
        public string OriginPlayerName { get; set; } = "";
        public bool ReceivedFromNetwork { get; set; } = false;

        /// <summary>
        /// Builds a multi-line block in a fixed order. Status, Effect, User, Source and Trigger
        /// Kind are always printed, and the optional fields are added only when set. For example, a
        /// fresh result gives "Trigger result:", "  Status: Ignored", "  Effect: ", "  User:
        /// unknown", "  Source: web", "  Trigger Kind: redeem" and "  Message: ".
        /// </summary>
        public string ToLogString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Trigger result:");
            sb.AppendLine("  Status: " + Status);
            sb.AppendLine("  Effect: " + Effect);
            sb.AppendLine("  User: " + User);

            if (!String.IsNullOrWhiteSpace(TriggerId))
            {
                sb.AppendLine("  Trigger ID: " + TriggerId);
            }

            sb.AppendLine("  Source: " + Source);
            sb.AppendLine("  Trigger Kind: " + TriggerKind);

            if (BitsAmount > 0)
            {
                sb.AppendLine("  Bits: " + BitsAmount);
            }

            if (GiftCount > 0)
            {
                sb.AppendLine("  Gift Count: " + GiftCount);
            }

            if (RaidViewers > 0)
            {
                sb.AppendLine("  Raid Viewers: " + RaidViewers);
            }

            if (SubTier > 0)
            {
                sb.AppendLine("  Sub Tier: " + SubTier);
            }

            if (!String.IsNullOrWhiteSpace(ResultType) && ResultType != "none")
            {
                sb.AppendLine("  Type: " + ResultType);
            }

            if (!String.IsNullOrWhiteSpace(SelectedName))
            {
                sb.AppendLine("  Selected: " + SelectedName);
            }

            if (!String.IsNullOrWhiteSpace(SelectedCommand))
            {
                sb.AppendLine("  Command: " + SelectedCommand);
            }

            if (!String.IsNullOrWhiteSpace(DisplayResultTypeOverride))
            {
                sb.AppendLine("  Display Type Override: " + DisplayResultTypeOverride);
            }

            if (!String.IsNullOrWhiteSpace(DisplaySelectedNameOverride))
            {
                sb.AppendLine("  Display Selected Override: " + DisplaySelectedNameOverride);
            }

            if (DangerLevel > 0)
            {
                sb.AppendLine("  Danger Level: " + DangerLevel);
            }

            if (SpawnAttempts > 0)
            {
                sb.AppendLine("  Spawn Attempts: " + SpawnAttempts);
            }

            if (!String.IsNullOrWhiteSpace(MessageOnlyText))
            {
                sb.AppendLine("  Message Only Text: " + MessageOnlyText);
            }

            if (!String.IsNullOrWhiteSpace(TtsMessage))
            {
                sb.AppendLine("  TTS Message: " + TtsMessage);
            }

            if (SuppressIndividualMessage)
            {
                sb.AppendLine("  Suppress Individual Message: true");
            }

            if (OriginActorNumber > 0)
            {
                sb.AppendLine("  Origin Actor: " + OriginActorNumber);
            }

            if (!String.IsNullOrWhiteSpace(OriginPlayerName))
            {
                sb.AppendLine("  Origin Player: " + OriginPlayerName);
            }

            if (ReceivedFromNetwork)
            {
                sb.AppendLine("  Received From Network: true");
            }

            // Message is always last, and Append (not AppendLine) leaves no trailing newline on
            // the returned text.
            sb.Append("  Message: " + Message);

            return sb.ToString();
        }
    }


    // Entry in an attribution report.
    public class TriggerAttributionReportEntry
    {
        /// <summary>
        /// Record starts as null, so code that reads an entry must cope with a missing record.
        /// </summary>
        public TriggerAttributionRecord Record { get; set; } = null;
        public string ObjectName { get; set; } = "";
        public Vector3 Position { get; set; }
        public float Distance { get; set; }
    }


    // Minimal attribution data.
    public class TriggerAttributionRecord
    {
        public int InstanceId { get; set; } = 0;
        public int NetworkViewId { get; set; } = 0;
        public string ObjectName { get; set; } = "";
        public string TriggerId { get; set; } = "";
        public string User { get; set; } = "";
        public string Source { get; set; } = "";
        public string TriggerKind { get; set; } = "";
        public string Effect { get; set; } = "";
        public string Command { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Category { get; set; } = "";
        /// <summary>
        /// No initializer, so an unset time is default(DateTime), which is DateTime.MinValue.
        /// </summary>
        public DateTime SpawnedAtUtc { get; set; }
        public GameObject SpawnedObject { get; set; } = null;
    }


    // Keeps the attribution record with the spawned object. When Unity destroys the object,
    // remove the instance id from the cache automatically.
    public class TriggerAttributionMarker : MonoBehaviour
    {
        /// <summary>
        /// Set this after AddComponent; OnDestroy passes whatever is stored here, which is 0 if it
        /// was never assigned.
        /// </summary>
        public int InstanceId { get; set; }

        /// <summary>
        /// Unity calls this when the component or its GameObject is destroyed, so the cache entry
        /// goes away with the object.
        /// </summary>
        private void OnDestroy()
        {
            TriggerAttributionManager.UnregisterSpawnedObject(InstanceId);
        }
    }


    /// <summary>
    /// Decides whether a dead player's head gets a "killed by" label and creates it. Config
    /// switches and the death tracker's attribution gate each label.
    /// </summary>
    internal static class RtiDeadAllyScanNameplateManager
    {
        /// <summary>
        /// Passed to Initialize as the label lifetime; Initialize raises any value below 0.1
        /// seconds to 0.1.
        /// </summary>
        private const float NameplateDurationSeconds = 10f;
        private const string ViewerNamePurpleHex = "#A855FF";

        /// <summary>
        /// Returns without a label when the head is null, the feature switch is missing or off, the
        /// head has no player avatar, or no viewer attribution is found. Only the attribution
        /// failure is logged, and only when extended logging is on.
        /// </summary>
        public static void TryShow(PlayerDeathHead deathHead)
        {
            if (deathHead == null)
            {
                return;
            }

            if (Plugin.DeadAllyScanMessageEnabled == null || !Plugin.DeadAllyScanMessageEnabled.Value)
            {
                return;
            }

            PlayerAvatar deadPlayer = deathHead.playerAvatar;

            if (deadPlayer == null)
            {
                return;
            }

            TriggerAttributionRecord record;
            string viewerName;
            string deadPlayerName;
            string reason;

            // The tracker fills the record, the viewer and dead-player names and a reason string,
            // which is logged in both the skip and the show case.
            if (!RtiDeathTracker.TryGetViewerDeathAttribution(deadPlayer, out record, out viewerName, out deadPlayerName, out reason))
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "Dead ally scan message skipped." + "\n" +
                        "  Dead player: " + (deadPlayer == null ? "null" : deadPlayer.name) + "\n" +
                        "  Reason: " + reason);
                }

                return;
            }

            // The sanitized name can come back empty, for example when the viewer name was
            // whitespace, so a fixed fallback name is used instead.
            string safeViewerName = SanitizeNameplateText(viewerName);

            if (String.IsNullOrWhiteSpace(safeViewerName))
            {
                safeViewerName = "TwitchViewer";
            }

            string message = BuildRichMessage(safeViewerName);
            // The label is a separate root object, not a child of the head. It tracks the head
            // through this reference each frame and destroys itself once the head is destroyed.
            Transform followTarget = deathHead.transform;

            GameObject nameplateObject = new GameObject("RTI Dead Ally Scan Nameplate");
            RtiTemporaryWorldNameplate nameplate = nameplateObject.AddComponent<RtiTemporaryWorldNameplate>();

            // Passing true anchors the label to the top of the head's solid colliders, and only
            // the vertical offset is used there.
            nameplate.Initialize(
                followTarget,
                message,
                NameplateDurationSeconds,
                Vector3.up * GetVerticalOffset(),
                true);

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Dead ally scan message shown." + "\n" +
                    "  Dead player: " + deadPlayerName + "\n" +
                    "  Viewer: " + record.User + "\n" +
                    "  Trigger ID: " + record.TriggerId + "\n" +
                    "  Attribution reason: " + reason);
            }
        }

        /// <summary>
        /// Returns 0.85 when the config entry is missing; otherwise the configured value is clamped
        /// to [-3, 3], so 5 becomes 3.
        /// </summary>
        private static float GetVerticalOffset()
        {
            if (Plugin.DeadAllyScanMessageVerticalOffset == null)
            {
                return 0.85f;
            }

            return Mathf.Clamp(Plugin.DeadAllyScanMessageVerticalOffset.Value, -3f, 3f);
        }

        /// <summary>
        /// For "Viewer1" this returns "killed by &lt;color=#A855FF&gt;Viewer1&lt;/color&gt;", which
        /// TMP renders with rich text.
        /// </summary>
        private static string BuildRichMessage(string safeViewerName)
        {
            string displayName = String.IsNullOrWhiteSpace(safeViewerName)
                ? "TwitchViewer"
                : safeViewerName;

            return "killed by <color=" + ViewerNamePurpleHex + ">" + displayName + "</color>";
        }

        /// <summary>
        /// Angle brackets become look-alike single guillemets so viewer text can't open or close
        /// rich-text tags in the label. Line breaks become spaces to keep it on one line. For
        /// example, "&lt;b&gt;x\n" becomes "‹b›x" after trimming.
        /// </summary>
        private static string SanitizeNameplateText(string value)
        {
            if (String.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            return value
                .Replace("<", "‹")
                .Replace(">", "›")
                .Replace("\n", " ")
                .Replace("\r", " ")
                .Trim();
        }
    }


    /// <summary>
    /// The attribute names no target, so Harmony calls TargetMethod to find PlayerDeathHead.Update
    /// by name at patch time.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class RtiPlayerDeathHeadFirstSeenPatch
    {
        /// <summary>
        /// Cached after the first successful lookup and reused for every instance. While the field
        /// is not found, the lookup is repeated on each read.
        /// </summary>
        private static FieldInfo localSeenField;
        /// <summary>
        /// Makes sure the missing-field warning is logged only once, even though the lookup keeps
        /// failing.
        /// </summary>
        private static bool loggedMissingField = false;

        private static MethodBase TargetMethod()
        {
            Type deathHeadType = AccessTools.TypeByName("PlayerDeathHead");

            if (deathHeadType == null)
            {
                return null;
            }

            return AccessTools.Method(deathHeadType, "Update");
        }

        /// <summary>
        /// Records localSeen before Update runs; Harmony hands this __state to Postfix for the same
        /// call.
        /// </summary>
        private static void Prefix(object __instance, ref bool __state)
        {
            __state = ReadLocalSeen(__instance);
        }

        /// <summary>
        /// Acts only on a false-to-true change made during this Update call, so TryShow runs on the
        /// frame the flag flips and not on every frame after.
        /// </summary>
        private static void Postfix(object __instance, bool __state)
        {
            if (__state)
            {
                return;
            }

            if (!ReadLocalSeen(__instance))
            {
                return;
            }

            PlayerDeathHead deathHead = __instance as PlayerDeathHead;

            if (deathHead == null)
            {
                return;
            }

            RtiDeadAllyScanNameplateManager.TryShow(deathHead);
        }

        /// <summary>
        /// Every failure here reads as false: a null instance, a missing field, an exception, or a
        /// value that isn't a bool. If the field can't be read, Prefix and Postfix both see false
        /// and no label is ever shown.
        /// </summary>
        private static bool ReadLocalSeen(object instance)
        {
            if (instance == null)
            {
                return false;
            }

            FieldInfo field = GetLocalSeenField(instance);

            if (field == null)
            {
                return false;
            }

            try
            {
                object value = field.GetValue(instance);

                if (value is bool boolValue)
                {
                    return boolValue;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Walks up the base types because Type.GetField with instance flags does not return
        /// private fields declared on a base class.
        /// </summary>
        private static FieldInfo GetLocalSeenField(object instance)
        {
            if (localSeenField != null)
            {
                return localSeenField;
            }

            Type currentType = instance.GetType();

            while (currentType != null)
            {
                FieldInfo field = currentType.GetField(
                    "localSeen",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

                if (field != null)
                {
                    localSeenField = field;
                    return localSeenField;
                }

                currentType = currentType.BaseType;
            }

            if (!loggedMissingField)
            {
                loggedMissingField = true;

                Plugin.Log.LogWarning(
                    "Dead ally scan message could not hook first-seen state because " +
                    "PlayerDeathHead.localSeen was not found.");
            }

            return null;
        }
    }


    // World-space nameplate that follows a target, faces the camera and fades
    // with distance and lifetime before destroying itself.
    internal sealed class RtiTemporaryWorldNameplate : MonoBehaviour
    {
        /// <summary>
        /// Canvas units are pixels of the label layout; BaseWorldScale turns them into world units.
        /// </summary>
        private const int FixedFontSize = 24;
        /// <summary>
        /// At scale 1, the 500-unit maximum width is 5 world units and the 42-unit height is 0.42
        /// world units.
        /// </summary>
        private const float BaseWorldScale = 0.01f;
        private const float RootMinWidth = 96f;
        private const float RootMaxWidth = 500f;
        private const float RootHeight = 42f;
        private const float HorizontalPadding = 12f;
        private const float VerticalPadding = 3f;
        private const float DefaultFallbackHeightOffset = 1.0f;
        private const float PositionSmoothTime = 0.12f;
        /// <summary>
        /// A target move of this many world units or more in one frame is snapped to instead of
        /// smoothed.
        /// </summary>
        private const float PositionSnapDistance = 3.0f;
        /// <summary>
        /// Length of the fade-in at creation and of the fade-out before expiry.
        /// </summary>
        private const float LifetimeAnimationSeconds = 0.22f;
        /// <summary>
        /// The label grows from 55% to full size as its visibility goes from 0 to 1.
        /// </summary>
        private const float MinimumAnimationScale = 0.55f;

        private RectTransform rectTransform = null;
        private Canvas canvas = null;
        private CanvasGroup canvasGroup = null;
        private UnityEngine.UI.Image background = null;
        private RectTransform textRect = null;
        private TMPro.TextMeshProUGUI label = null;
        private Transform followTarget;
        private Vector3 offset;
        private float createdAtTime;
        private float expireAtTime;
        /// <summary>
        /// The combined distance and lifetime visibility; it drives both the canvas alpha and the
        /// animation scale.
        /// </summary>
        private float currentVisibility = 0f;
        private bool useColliderBounds;
        private bool positionInitialized;
        private Vector3 smoothedPosition;
        private Vector3 positionVelocity;

        /// <summary>
        /// Call this right after AddComponent. The order matters: the label exists only after
        /// CreateVisuals, ApplyConfigValues sizes the plate from the text, and UpdatePosition(true)
        /// snaps so there is no smoothing from the origin. At creation the fade-in is at 0, so the
        /// label starts invisible.
        /// </summary>
        public void Initialize(Transform target, string message, float durationSeconds, Vector3 worldOffset, bool useTargetColliderBounds)
        {
            followTarget = target;
            offset = worldOffset;
            createdAtTime = Time.time;
            // Lifetime is at least 0.1 seconds, which also keeps expireAtTime ahead of
            // createdAtTime.
            expireAtTime = Time.time + Math.Max(0.1f, durationSeconds);
            useColliderBounds = useTargetColliderBounds;
            currentVisibility = 0f;

            CreateVisuals();
            label.text = String.IsNullOrWhiteSpace(message) ? "killed by <color=#A855FF>TwitchViewer</color>" : message;
            ApplyConfigValues();
            UpdatePosition(true);
            UpdateVisibility();
            UpdateRotation();
        }

        /// <summary>
        /// Builds the root as a world-space canvas with a canvas group and background image, then
        /// adds a child TMP text centered on it. HideAndDontSave keeps the object out of the
        /// hierarchy and out of saved scenes.
        /// </summary>
        private void CreateVisuals()
        {
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            rectTransform = gameObject.AddComponent<RectTransform>();
            rectTransform.sizeDelta = new Vector2(RootMinWidth, RootHeight);

            canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.overrideSorting = true;
            // overrideSorting with a high order makes this canvas draw above canvases with a lower
            // sorting order.
            canvas.sortingOrder = 5001;

            canvasGroup = gameObject.AddComponent<CanvasGroup>();
            // Starts fully transparent; UpdateVisibility sets the real alpha.
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            // The label never takes input or blocks raycasts.
            canvasGroup.blocksRaycasts = false;

            background = gameObject.AddComponent<UnityEngine.UI.Image>();
            background.raycastTarget = false;

            GameObject textObject = new GameObject(
                "Text",
                typeof(RectTransform),
                typeof(TMPro.TextMeshProUGUI)
            );

            textObject.transform.SetParent(transform, false);

            textRect = textObject.GetComponent<RectTransform>();
            textRect.anchorMin = new Vector2(0.5f, 0.5f);
            textRect.anchorMax = new Vector2(0.5f, 0.5f);
            textRect.pivot = new Vector2(0.5f, 0.5f);
            textRect.anchoredPosition = Vector2.zero;
            // A placeholder size; ApplyConfigValues resizes the text rect to fit the message.
            textRect.sizeDelta = new Vector2(72f, 36f);

            label = textObject.GetComponent<TMPro.TextMeshProUGUI>();
            label.raycastTarget = false;
            label.richText = true;

            // Single line only. Do not wrap this text to two lines.
            label.textWrappingMode = TMPro.TextWrappingModes.NoWrap;

            // Text wider than the text rect is cut with an ellipsis; this only happens once the
            // plate reaches its 500-unit maximum.
            label.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            label.alignment = TMPro.TextAlignmentOptions.CenterGeoAligned;

            label.color = Color.white; // TMP vertex tint

            label.fontSize = FixedFontSize;
            label.fontStyle = TMPro.FontStyles.Bold;
            label.text = "";

            RtiFontManager.Apply(label);
        }

        /// <summary>
        /// LateUpdate runs after Update, so the label follows the target's final position for the
        /// frame. It destroys itself once it expires or the target object has been destroyed.
        /// </summary>
        private void LateUpdate()
        {
            if (Time.time >= expireAtTime || followTarget == null)
            {
                Destroy(gameObject);
                return;
            }

            // Config is reapplied every frame, so settings changed while a label is shown take
            // effect at once.
            ApplyConfigValues();
            UpdatePosition(false);
            UpdateVisibility();
            UpdateRotation();
        }

        /// <summary>
        /// Sets the background opacity from the shared enemy nameplate setting, clamped to [0, 1],
        /// and sizes the plate to the text. For example, a measured width of 200.3 rounds up to
        /// 201, plus 12 padding on each side gives 225, and the text rect becomes 201. Text 30 wide
        /// gives 54, which is raised to 96 with a 72-wide text rect. Text 600 wide is capped at 500
        /// with a 476-wide text rect.
        /// </summary>
        private void ApplyConfigValues()
        {
            if (rectTransform == null || background == null || label == null)
            {
                return;
            }

            float opacity = 1f;

            if (Plugin.EnemyNameplateBackgroundOpacity != null)
            {
                opacity = Mathf.Clamp01(Plugin.EnemyNameplateBackgroundOpacity.Value);
            }

            background.color = new Color(0.015f, 0.020f, 0.018f, opacity);

            string tmpText = String.IsNullOrWhiteSpace(label.text)
                ? "killed by <color=#A855FF>TwitchViewer</color>"
                : label.text;

            // The very large width limit measures the text as one unwrapped line.
            Vector2 preferred = label.GetPreferredValues(
                tmpText,
                10000f,
                RootHeight
            );

            float textWidth = Mathf.Ceil(Mathf.Max(1f, preferred.x));
            float desiredWidth = HorizontalPadding + textWidth + HorizontalPadding;
            float rootWidth = Mathf.Clamp(desiredWidth, RootMinWidth, RootMaxWidth);

            rectTransform.sizeDelta = new Vector2(rootWidth, RootHeight);

            textRect.pivot = new Vector2(0.5f, 0.5f);
            textRect.anchoredPosition = Vector2.zero;
            // Subtracting 24 removes both horizontal paddings, so the text rect matches the
            // measured text width.
            textRect.sizeDelta = new Vector2(
                Mathf.Max(1f, rootWidth - 24f),
                36f
            );

            ApplyCurrentScale();
        }

        /// <summary>
        /// With snap, or on the first call, the label jumps to the target and the smoothing
        /// velocity is reset. Otherwise it glides toward the target.
        /// </summary>
        private void UpdatePosition(bool snap)
        {
            if (followTarget == null)
            {
                return;
            }

            Vector3 targetPosition = ResolveTargetPosition();

            if (snap || !positionInitialized)
            {
                smoothedPosition = targetPosition;
                positionVelocity = Vector3.zero;
                positionInitialized = true;
                transform.position = smoothedPosition;
                return;
            }

            // Snap on large jumps, smooth small movements.
            float distance = Vector3.Distance(smoothedPosition, targetPosition);

            // Large jumps, such as a teleport, snap the label so it doesn't slide across the
            // level; smaller moves use SmoothDamp with a 0.12-second smooth time.
            if (distance >= PositionSnapDistance)
            {
                smoothedPosition = targetPosition;
                positionVelocity = Vector3.zero;
            }
            else
            {
                smoothedPosition = Vector3.SmoothDamp(
                    smoothedPosition,
                    targetPosition,
                    ref positionVelocity,
                    PositionSmoothTime,
                    float.PositiveInfinity,
                    Time.deltaTime
                );
            }

            transform.position = smoothedPosition;
        }

        /// <summary>
        /// In collider mode, takes the highest top among enabled, active, non-trigger colliders on
        /// the target and its children. It keeps the target's x and z and adds only offset.y. With
        /// no such collider, it uses the pivot plus 1 unit up plus the full offset. Without
        /// collider mode, it uses the pivot plus the offset.
        /// </summary>
        private Vector3 ResolveTargetPosition()
        {
            if (followTarget == null)
            {
                return transform.position;
            }

            if (useColliderBounds)
            {
                // Passing false skips colliders on inactive objects.
                Collider[] colliders = followTarget.GetComponentsInChildren<Collider>(false);
                float topY = float.MinValue;
                bool found = false;

                foreach (Collider collider in colliders)
                {
                    if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy || collider.isTrigger)
                    {
                        continue;
                    }

                    if (collider.bounds.max.y > topY)
                    {
                        topY = collider.bounds.max.y;
                        found = true;
                    }
                }

                if (found)
                {
                    return new Vector3(
                        followTarget.position.x,
                        topY + offset.y,
                        followTarget.position.z
                    );
                }

                return followTarget.position + Vector3.up * DefaultFallbackHeightOffset + offset;
            }

            return followTarget.position + offset;
        }

        /// <summary>
        /// Visibility is the distance factor times the lifetime factor, clamped to [0, 1].
        /// </summary>
        private void UpdateVisibility()
        {
            if (canvasGroup == null || rectTransform == null)
            {
                return;
            }

            currentVisibility = Mathf.Clamp01(GetTargetVisibility() * GetLifetimeAnimationVisibility());
            canvasGroup.alpha = currentVisibility;
            ApplyCurrentScale();
        }

        /// <summary>
        /// Takes the smaller of the fade-in and fade-out ramps and eases it with SmoothStep. With a
        /// 10-second life, at 0.11 seconds the fade-in is 0.5, which gives 0.5. With 0.055 seconds
        /// left, the fade-out is 0.25, which gives about 0.156.
        /// </summary>
        private float GetLifetimeAnimationVisibility()
        {
            // The Max keeps the divisions below from dividing by zero.
            float safeDuration = Mathf.Max(0.001f, LifetimeAnimationSeconds);
            float elapsed = Mathf.Max(0f, Time.time - createdAtTime);
            float remaining = Mathf.Max(0f, expireAtTime - Time.time);

            float fadeIn = Mathf.Clamp01(elapsed / safeDuration);
            float fadeOut = Mathf.Clamp01(remaining / safeDuration);
            float animationAmount = Mathf.Min(fadeIn, fadeOut);

            return Mathf.SmoothStep(0f, 1f, animationAmount);
        }

        /// <summary>
        /// For example, a configured scale of 1 and visibility of 0.5 give an animation scale of
        /// 0.775 and a local scale of 0.00775.
        /// </summary>
        private void ApplyCurrentScale()
        {
            if (rectTransform == null)
            {
                return;
            }

            float configuredScale = GetConfiguredScale();
            float visibilityAmount = Mathf.Clamp01(currentVisibility);
            float animationScale = Mathf.Lerp(MinimumAnimationScale, 1f, visibilityAmount);

            rectTransform.localScale = Vector3.one * BaseWorldScale * configuredScale * animationScale;
        }

        /// <summary>
        /// Returns 1 when the config entry is missing; otherwise the value is clamped to [0.25, 3].
        /// </summary>
        private static float GetConfiguredScale()
        {
            if (Plugin.DeadAllyScanMessageScale == null)
            {
                return 1f;
            }

            return Mathf.Clamp(Plugin.DeadAllyScanMessageScale.Value, 0.25f, 3f);
        }

        /// <summary>
        /// Reuses the enemy nameplate ranges. It returns 1 when there is no local position or the
        /// view range is 0 or less. With a view range of 20 and a fade range of 5, the label is
        /// fully visible up to 15, hidden from 20 on, and 0.5 visible at 17.5. A fade range of 0
        /// gives a hard cutoff at the view range.
        /// </summary>
        private float GetTargetVisibility()
        {
            if (!TryGetLocalPlayerPosition(out Vector3 localPlayerPosition))
            {
                return 1f;
            }

            float viewRange = 0f;

            if (Plugin.EnemyNameplateViewRange != null)
            {
                viewRange = Mathf.Max(0f, Plugin.EnemyNameplateViewRange.Value);
            }

            if (viewRange <= 0f)
            {
                return 1f;
            }

            float distance = Vector3.Distance(
                localPlayerPosition,
                transform.position
            );

            float fadeRange = 0f;

            if (Plugin.EnemyNameplateFadeRange != null)
            {
                // Fade range is limited to [0, viewRange], so the fade start is never negative.
                fadeRange = Mathf.Clamp(
                    Plugin.EnemyNameplateFadeRange.Value,
                    0f,
                    viewRange
                );
            }

            if (fadeRange <= 0f)
            {
                return distance <= viewRange ? 1f : 0f;
            }

            float fadeStartDistance = Mathf.Max(0f, viewRange - fadeRange);

            if (distance <= fadeStartDistance)
            {
                return 1f;
            }

            if (distance >= viewRange)
            {
                return 0f;
            }

            return Mathf.InverseLerp(viewRange, fadeStartDistance, distance);
        }

        /// <summary>
        /// Turns the label only around the vertical axis so it stays upright. Its forward axis
        /// points from the camera toward the label, which is how a world-space canvas faces a
        /// viewer unmirrored.
        /// </summary>
        private void UpdateRotation()
        {
            Camera camera = Camera.main;

            if (camera == null)
            {
                return;
            }

            // Assigned every frame, so the canvas follows whichever camera is currently main.
            canvas.worldCamera = camera;

            Vector3 toCamera = transform.position - camera.transform.position;
            toCamera.y = 0f;

            // When the camera is almost straight above or below the label, the flattened direction
            // is near zero; the last rotation is kept rather than calling LookRotation with a zero
            // vector.
            if (toCamera.sqrMagnitude <= 0.001f)
            {
                return;
            }

            transform.rotation = Quaternion.LookRotation(
                toCamera,
                Vector3.up
            );
        }

        /// <summary>
        /// Prefers the local player avatar's position and falls back to the main camera, ignoring
        /// any exceptions. It returns false with a zero position when neither exists, and the
        /// caller then treats the label as fully visible.
        /// </summary>
        private static bool TryGetLocalPlayerPosition(out Vector3 position)
        {
            position = Vector3.zero;

            try
            {
                if (PlayerAvatar.instance != null)
                {
                    position = PlayerAvatar.instance.transform.position;
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                Camera camera = Camera.main;

                if (camera != null)
                {
                    position = camera.transform.position;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
