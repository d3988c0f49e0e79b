/*
 * Shows a world-space viewer name over (or under) an enemy spawned for that viewer. Attach finds
 * the enemy's EnemyParent, adds or reuses this component there and calls Initialize, which builds
 * a canvas with an optional icon and the sanitized user name, parented to a follow transform. Each
 * LateUpdate refreshes throttled settings, glides the plate toward a point taken from the enemy's
 * collider bounds, fades it by enemy state, player distance and grouping, then turns it toward the
 * main camera. Static state is shared by all instances: a registry of active plates and
 * per-cluster leader records, so nearby plates with the same user and enemy show only one, plus
 * the icon sprite and the camera.
 */
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Attach places at most one of these on each EnemyParent object, since it reuses an existing
    /// component instead of adding another.
    /// </summary>
    public class RepoEnemyNameplate : MonoBehaviour
    {
        #region Constants

        private const string TwitchIconAssetName = "RTI_TwitchIcon";
        /// <summary>
        /// Label size in canvas units; the whole plate is converted to world size by
        /// nameplateRect.localScale, not by changing this value.
        /// </summary>
        private const int FixedFontSize = 24;
        /// <summary>
        /// Canvas-to-world factor: with multiplier 1 and full visibility, the 42-unit tall plate is
        /// 0.42 world units tall and the 420-unit maximum width is 4.2 world units.
        /// </summary>
        private const float BaseWorldScale = 0.01f;
        /// <summary>
        /// Vertical offset used only when the config entry itself is null; otherwise the configured
        /// offset is applied above the collider top, or below the bottom for ceiling-eye plates.
        /// </summary>
        private const float BoundsHeightOffset = 0.65f;
        private const float FallbackHeightOffset = 2.2f;
        private const float PeeperBoundsBottomOffset = 0.35f;
        private const float PeeperFallbackBottomOffset = 0.55f;

        /// <summary>
        /// Background width limits; ApplyDynamicLayout clamps the padded text width into this
        /// range, and text past the maximum is cut by the label's ellipsis mode.
        /// </summary>
        private const float RootMinWidth = 96f;
        private const float RootMaxWidth = 420f;
        private const float RootHeight = 42f;

        /// <summary>
        /// An icon takes IconSize plus IconGap, 30 units, in front of the text, and
        /// HorizontalPadding is added on both outer sides.
        /// </summary>
        private const float IconSize = 22f;
        private const float IconGap = 8f;
        private const float HorizontalPadding = 12f;
        private const float VerticalPadding = 3f;

        /// <summary>
        /// SmoothDamp time when gliding toward the desired point; a gap of 4 world units or more
        /// skips smoothing and snaps.
        /// </summary>
        private const float NameplatePositionSmoothTime = 0.18f;
        private const float NameplatePositionSnapDistance = 4f;

        // Optimization intervals. These keep readability and gameplay feel, but avoid doing expensive scans every LateUpdate.
        private const float ConfigRefreshIntervalSeconds = 0.25f;
        /// <summary>
        /// Each interval is measured against Time.time, which is scaled game time, so these
        /// refreshes stop advancing while the time scale is 0.
        /// </summary>
        private const float ColliderRefreshIntervalSeconds = 0.75f;
        private const float VisibilityTargetRefreshIntervalSeconds = 0.1f;
        private const float GroupingRefreshIntervalSeconds = 0.2f;
        private const float CameraRefreshIntervalSeconds = 0.5f;

        // Keep only one duplicate viewer nameplate visible near that player.
        // Uses a global active nameplate list because GameObject.FindObjectsOfType<T>(undetectable)
        // can return one component per GameObject and miss duplicates that exist on the same object.
        private static readonly object ActiveNameplatesLock = new object();
        private static readonly List<RepoEnemyNameplate> ActiveNameplates = new List<RepoEnemyNameplate>();
        /// <summary>
        /// Leader records keyed by BuildClusterStateKey; every plate in a cluster reads and writes
        /// the same entry, so they agree on one leader. Guarded by the registry lock and pruned
        /// only once it holds more than 64 entries.
        /// </summary>
        private static readonly Dictionary<string, NameplateGroupState> GroupStates = new Dictionary<string, NameplateGroupState>();

        /// <summary>
        /// Per-cluster memory: which stable ID is shown, when a different closer plate may next
        /// take over, and when the cluster was last evaluated, all in realtimeSinceStartup seconds.
        /// </summary>
        private sealed class NameplateGroupState
        {
            public int CurrentLeaderStableId { get; set; }
            public float NextAllowedSwitchTime { get; set; }
            public float LastSeenTime { get; set; }
        }

        #endregion


        #region Cached References

        /// <summary>
        /// Parts of the plate hierarchy made by CreateNameplateObject; most per-frame methods
        /// return early while the ones they need are null.
        /// </summary>
        private RectTransform nameplateRect = null;
        private Canvas nameplateCanvas = null;
        private CanvasGroup canvasGroup = null;
        private Image background = null;
        private RectTransform textRect = null;
        private TextMeshProUGUI label = null;

        /// <summary>
        /// Filled by RefreshColliders at most every 0.75 seconds and read every frame by
        /// ResolveDesiredNameplateWorldPosition.
        /// </summary>
        private readonly List<Collider> cachedColliders = new List<Collider>();
        /// <summary>
        /// Reused buffer for GetGroupingCandidates, so a grouping refresh does not allocate a new
        /// list.
        /// </summary>
        private readonly List<RepoEnemyNameplate> groupingCandidates = new List<RepoEnemyNameplate>();

        /// <summary>
        /// The "user|enemy" key from BuildGroupKey; only plates whose keys are ordinal-equal can
        /// hide each other.
        /// </summary>
        private string groupKey = "";

        /// <summary>
        /// currentVisibility is the faded value written to alpha and scale, cachedTargetVisibility
        /// is what it moves toward, and cachedGroupingVisibility is the last 1-or-0 grouping
        /// result, reused between grouping refreshes.
        /// </summary>
        private float currentVisibility = 1f;
        private float cachedTargetVisibility = 1f;
        private float cachedGroupingVisibility = 1f;

        /// <summary>
        /// Layout is redone when this flag is set or when the label text differs from
        /// cachedLayoutText.
        /// </summary>
        private bool layoutDirty = true;
        private string cachedLayoutText = "";

        /// <summary>
        /// Negative starting values make the first comparison in ApplyConfigValues register a
        /// change, since valid settings are clamped to 0..1 and 0.25..3.
        /// </summary>
        private float cachedOpacity = -1f;
        private float cachedScaleMultiplier = -1f;

        /// <summary>
        /// Static: the sprite load is tried once for all plates, and a failed load is not retried.
        /// </summary>
        private static Sprite cachedTwitchIcon;
        private static bool twitchIconLoadAttempted;

        /// <summary>
        /// Shared by all plates; Camera.main is looked up again at most every 0.5 seconds, or
        /// sooner when the cached camera is gone.
        /// </summary>
        private static Camera cachedMainCamera;
        private static float nextCameraRefreshTime;

        #endregion

        #region Scene Object Fields

        private GameObject nameplateObject;
        private EnemyParent enemyParent;
        private Transform followTarget;
        private Image twitchIconImage;
        private RectTransform twitchIconRect;

        /// <summary>
        /// Source of the viewer name, the IDs and the text fields used for enemy-kind detection and
        /// the group key.
        /// </summary>
        private TriggerAttributionRecord attributionRecord;

        /// <summary>
        /// Identity used for leader choice: NetworkViewId if positive, else InstanceId if nonzero,
        /// else 0, which IsValidForGrouping later replaces with this component's instance ID.
        /// </summary>
        private int stableNameplateId;
        /// <summary>
        /// Tracks whether this instance is in ActiveNameplates, so register and unregister each run
        /// their work once.
        /// </summary>
        private bool registeredAsActiveNameplate;

        #endregion


        #region Movement Fields

        /// <summary>
        /// Time.time until which a Hidden plate stays visible after a grab state was last seen.
        /// </summary>
        private float hiddenEnemyVisibleUntilTime;

        /// <summary>
        /// smoothedNameplateWorldPosition is what gets written to the plate; the velocity is
        /// SmoothDamp's running state and is zeroed on every snap.
        /// </summary>
        private Vector3 smoothedNameplateWorldPosition;
        private Vector3 nameplatePositionVelocity;
        private Vector3 cachedDesiredNameplateWorldPosition;
        private bool nameplatePositionInitialized;
        private bool desiredNameplatePositionInitialized;

        #endregion

        #region Enemy Kind Cache

        /// <summary>
        /// Enemy-kind results, computed once after each Initialize; the searched flags stop
        /// repeated hierarchy scans when no matching component was found.
        /// </summary>
        private Component cachedCeilingEyeComponent;
        private Component cachedHiddenEnemyComponent;
        private bool searchedCeilingEyeComponent;
        private bool searchedHiddenEnemyComponent;
        private bool cachedIsPeeper;
        private bool cachedIsCeilingEye;
        private bool cachedIsHiddenEnemy;
        private bool enemyKindResolved;

        #endregion

        #region Optimization State

        /// <summary>
        /// Next allowed refresh times for each throttled step; Initialize sets all of them to 0 so
        /// the first frame refreshes everything.
        /// </summary>
        private float nextConfigRefreshTime;
        private float nextColliderRefreshTime;
        private float nextVisibilityTargetRefreshTime;
        private float nextGroupingRefreshTime;
        /// <summary>
        /// cachedShowIcon and cachedIconConfigValue detect layout-relevant changes;
        /// cachedIconActive mirrors the icon object's active state and starts false, as the object
        /// itself does.
        /// </summary>
        private bool cachedShowIcon;
        private bool cachedIconActive;
        private bool cachedIconConfigValue;

        #endregion


        #region Public API

        // Called immediately when RTI spawns a tracked enemy.
        // Do not wait for the enemy to spot the player. That makes the nameplate look unreliable/delayed.
        public static void Attach(GameObject enemyRoot, TriggerAttributionRecord record)
        {
            // No plate is created without both an enemy object and a record, or while enemy
            // nameplates are disabled.
            if (enemyRoot == null || record == null)
            {
                return;
            }

            if (!Plugin.EnemyNameplatesEnabled.Value)
            {
                return;
            }

            // The component goes on the resolved EnemyParent's object rather than on enemyRoot, so
            // the same enemy reached through different registered objects shares one plate.
            EnemyParent resolvedEnemyParent = ResolveEnemyParent(enemyRoot);

            if (resolvedEnemyParent == null)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogWarning(
                        "Could not attach enemy nameplate because EnemyParent was not found for: " +
                        enemyRoot.name
                    );
                }

                return;
            }

            GameObject nameplateRoot = resolvedEnemyParent.gameObject;

            // Reusing an existing component means a second Attach re-initializes the same plate
            // with the newer record instead of stacking a second plate.
            RepoEnemyNameplate marker = nameplateRoot.GetComponent<RepoEnemyNameplate>();

            if (marker == null)
            {
                marker = nameplateRoot.AddComponent<RepoEnemyNameplate>();
            }

            marker.Initialize(record, resolvedEnemyParent);

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Resolved enemy nameplate target:\n" +
                    "  Registered Object: " + enemyRoot.name + "\n" +
                    "  EnemyParent: " + resolvedEnemyParent.name + "\n" +
                    "  Enemy Name: " + resolvedEnemyParent.enemyName
                );
            }
        }

        /// <summary>
        /// Checks the object itself, then its children with inactive ones included, then its
        /// parents; the Enemy-based fallbacks run only when none of these finds an EnemyParent, and
        /// return whatever EnemyParent sits above the found Enemy.
        /// </summary>
        private static EnemyParent ResolveEnemyParent(GameObject enemyRoot)
        {
            if (enemyRoot == null)
            {
                return null;
            }

            EnemyParent parent = enemyRoot.GetComponent<EnemyParent>();

            if (parent != null)
            {
                return parent;
            }

            parent = enemyRoot.GetComponentInChildren<EnemyParent>(true);

            if (parent != null)
            {
                return parent;
            }

            parent = enemyRoot.GetComponentInParent<EnemyParent>();

            if (parent != null)
            {
                return parent;
            }

            // Fallback for Hidden.
            // In some cases the registered object is the Enemy/body/stalker object, not the parent.
            Enemy enemy = enemyRoot.GetComponent<Enemy>();

            if (enemy != null)
            {
                return enemy.GetComponentInParent<EnemyParent>();
            }

            enemy = enemyRoot.GetComponentInChildren<Enemy>(true);

            if (enemy != null)
            {
                return enemy.GetComponentInParent<EnemyParent>();
            }

            return null;
        }

        /// <summary>
        /// Returns the first EnemyRigidbody under EnableObject, inactive ones included, else the
        /// EnemyParent's own transform; null only when no parent is given.
        /// </summary>
        private static Transform ResolveFollowTarget(EnemyParent resolvedEnemyParent)
        {
            if (resolvedEnemyParent == null)
            {
                return null;
            }

            // Prefer the actual enemy body/rigidbody when available.
            // Attaching to EnemyParent directly can be less stable for enemies that move their
            // overall root transform, including Lurker and Hidden.
            if (resolvedEnemyParent.EnableObject != null)
            {
                EnemyRigidbody enemyRigidbody =
                    resolvedEnemyParent.EnableObject.GetComponentInChildren<EnemyRigidbody>(true);

                if (enemyRigidbody != null)
                {
                    return enemyRigidbody.transform;
                }
            }

            return resolvedEnemyParent.transform;
        }

        #endregion


        #region Initialization

        /// <summary>
        /// Resets every per-enemy cache so a reused component behaves like a new one, registers it,
        /// builds or reuses the plate and parents it to the follow target. Order matters: kind
        /// detection needs enemyParent and followTarget set first, and the alpha check runs before
        /// ApplyConfigValues so a Hidden or ceiling-eye plate starts invisible instead of fading
        /// out from full.
        /// </summary>
        private void Initialize(TriggerAttributionRecord record, EnemyParent resolvedEnemyParent)
        {
            attributionRecord = record;
            enemyParent = resolvedEnemyParent;
            followTarget = ResolveFollowTarget(resolvedEnemyParent);

            stableNameplateId = ResolveStableNameplateId(record);
            groupKey = BuildGroupKey(record, resolvedEnemyParent);
            nameplatePositionInitialized = false;
            desiredNameplatePositionInitialized = false;
            nameplatePositionVelocity = Vector3.zero;
            smoothedNameplateWorldPosition = Vector3.zero;
            cachedDesiredNameplateWorldPosition = Vector3.zero;
            cachedColliders.Clear();
            nextColliderRefreshTime = 0f;
            nextConfigRefreshTime = 0f;
            nextVisibilityTargetRefreshTime = 0f;
            nextGroupingRefreshTime = 0f;

            // force a fresh Ceiling Eye detection for this enemy instance.
            cachedCeilingEyeComponent = null;
            cachedHiddenEnemyComponent = null;
            searchedCeilingEyeComponent = false;
            searchedHiddenEnemyComponent = false;
            cachedIsPeeper = false;
            cachedIsCeilingEye = false;
            cachedIsHiddenEnemy = false;
            enemyKindResolved = false;
            layoutDirty = true;
            cachedLayoutText = "";
            cachedOpacity = -1f;
            cachedScaleMultiplier = -1f;
            cachedTargetVisibility = 1f;
            cachedGroupingVisibility = 1f;
            currentVisibility = 1f;

            // Registration is skipped when already done, so repeated Initialize calls keep one
            // registry entry.
            RegisterActiveNameplate();

            if (nameplateObject == null)
            {
                CreateNameplateObject();
            }

            // Re-parenting here also covers a reused plate whose follow target changed with the
            // new record.
            if (followTarget != null && nameplateObject != null)
            {
                nameplateObject.transform.SetParent(followTarget, false);
            }

            // SanitizeNameplateText already returns the fallback for blank input; the second check
            // below catches names that become blank only after removing angle brackets and
            // trimming, such as "<>".
            string displayName = SanitizeNameplateText(record.User);

            if (string.IsNullOrWhiteSpace(displayName))
            {
                displayName = "TwitchViewer";
            }

            label.text = displayName;
            layoutDirty = true;

            // Forced so colliders exist for the first position calculation instead of arriving up
            // to 0.75 seconds later.
            RefreshColliders(true);
            RefreshEnemyKindCache();

            // GetEnemySpecificVisibility returns only 0 or 1, so this sets a state-gated plate
            // fully transparent from the start.
            if (GetEnemySpecificVisibility() <= 0f)
            {
                currentVisibility = 0f;
                cachedTargetVisibility = 0f;

                if (canvasGroup != null)
                {
                    canvasGroup.alpha = 0f;
                }
            }

            ApplyConfigValues(true);

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Attached enemy nameplate:\n" +
                    "  Enemy Object: " + gameObject.name + "\n" +
                    "  Viewer: " + displayName + "\n" +
                    "  Group Key: " + groupKey + "\n" +
                    "  Stable ID: " + stableNameplateId
                );
            }
        }

        /// <summary>
        /// Builds the root with Canvas, CanvasGroup and background Image, then the icon and text
        /// children; the CanvasGroup alpha fades the whole plate, children included.
        /// </summary>
        private void CreateNameplateObject()
        {
            nameplateObject = new GameObject(
                "RTI Enemy Nameplate",
                typeof(RectTransform),
                typeof(Canvas),
                typeof(CanvasGroup),
                typeof(Image)
            );

            if (followTarget != null)
            {
                nameplateObject.transform.SetParent(followTarget, false);
            }

            nameplateRect = nameplateObject.GetComponent<RectTransform>();
            nameplateRect.sizeDelta = new Vector2(RootMinWidth, RootHeight);

            nameplateCanvas = nameplateObject.GetComponent<Canvas>();
            // World-space canvas with overridden sorting order 5000, so it sorts after canvases
            // with lower orders; interaction and raycast blocking are off because the plate only
            // displays.
            nameplateCanvas.renderMode = RenderMode.WorldSpace;
            nameplateCanvas.overrideSorting = true;
            nameplateCanvas.sortingOrder = 5000;

            canvasGroup = nameplateObject.GetComponent<CanvasGroup>();
            canvasGroup.alpha = 1f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;

            background = nameplateObject.GetComponent<Image>();
            background.raycastTarget = false;

            CreateTwitchIconObject();
            CreateTextObject();
            ApplyConfigValues(true);
        }

        /// <summary>
        /// Centered anchors and pivot let ApplyDynamicLayout place the icon by anchoredPosition
        /// relative to the plate's center; it stays inactive until ApplyConfigValues has a sprite
        /// to show.
        /// </summary>
        private void CreateTwitchIconObject()
        {
            GameObject iconObject = new GameObject(
                "Twitch Icon",
                typeof(RectTransform),
                typeof(Image)
            );

            iconObject.transform.SetParent(nameplateObject.transform, false);

            twitchIconRect = iconObject.GetComponent<RectTransform>();
            twitchIconRect.anchorMin = new Vector2(0.5f, 0.5f);
            twitchIconRect.anchorMax = new Vector2(0.5f, 0.5f);
            twitchIconRect.pivot = new Vector2(0.5f, 0.5f);
            twitchIconRect.anchoredPosition = Vector2.zero;
            twitchIconRect.sizeDelta = new Vector2(IconSize, IconSize);

            twitchIconImage = iconObject.GetComponent<Image>();
            twitchIconImage.raycastTarget = false;
            twitchIconImage.preserveAspect = true;
            twitchIconImage.gameObject.SetActive(false);
        }

        /// <summary>
        /// The text starts centered with a placeholder size; rich text is off and wrapping is
        /// disabled, so a name wider than the width ApplyDynamicLayout gives it ends in an
        /// ellipsis.
        /// </summary>
        private void CreateTextObject()
        {
            GameObject textObject = new GameObject(
                "Text",
                typeof(RectTransform),
                typeof(TextMeshProUGUI)
            );

            textObject.transform.SetParent(nameplateObject.transform, false);

            textRect = textObject.GetComponent<RectTransform>();
            textRect.anchorMin = new Vector2(0.5f, 0.5f);
            textRect.anchorMax = new Vector2(0.5f, 0.5f);
            textRect.pivot = new Vector2(0.5f, 0.5f);
            textRect.anchoredPosition = Vector2.zero;
            textRect.sizeDelta = new Vector2(72f, 36f);

            label = textObject.GetComponent<TextMeshProUGUI>();
            label.raycastTarget = false;
            label.richText = false;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.alignment = TextAlignmentOptions.CenterGeoAligned;
            label.color = Color.white;
            label.fontSize = FixedFontSize;
            label.fontStyle = FontStyles.Bold;
            label.text = "";

            RtiFontManager.Apply(label);
        }

        #endregion


        #region Runtime Updates

        /// <summary>
        /// Runs after Update, so the enemy's movement for this frame is already applied when the
        /// plate follows it. Order: settings, position, visibility, rotation; range checks read the
        /// freshly placed position, and rotation faces the camera from the final position.
        /// </summary>
        private void LateUpdate()
        {
            if (nameplateObject == null)
            {
                return;
            }

            // Turning the setting off only deactivates the plate object; the component and
            // registry entry remain, so turning it on again resumes at once.
            if (!Plugin.EnemyNameplatesEnabled.Value)
            {
                if (nameplateObject.activeSelf)
                {
                    nameplateObject.SetActive(false);
                }

                return;
            }

            // Forced refresh after re-activation so layout and scale pick up settings changed
            // while the plate was hidden.
            if (!nameplateObject.activeSelf)
            {
                nameplateObject.SetActive(true);
                layoutDirty = true;
                ApplyConfigValues(true);
            }

            ApplyConfigValues(false);
            UpdateNameplatePosition();
            UpdateNameplateVisibility();
            UpdateNameplateRotation();
        }

        /// <summary>
        /// Throttled to every 0.25 seconds unless forced. Reads opacity clamped to 0..1 and scale
        /// clamped to 0.25..3, and touches the background color or scale only when a value moved by
        /// more than 0.001. The icon shows only when the setting is on and a sprite loaded; a
        /// change in that outcome or in the setting marks the layout dirty.
        /// </summary>
        private void ApplyConfigValues(bool force)
        {
            if (
                nameplateObject == null ||
                nameplateRect == null ||
                background == null ||
                label == null
            )
            {
                return;
            }

            if (!force && Time.time < nextConfigRefreshTime)
            {
                return;
            }

            nextConfigRefreshTime = Time.time + ConfigRefreshIntervalSeconds;

            float opacity = Mathf.Clamp01(Plugin.EnemyNameplateBackgroundOpacity.Value);
            float scaleMultiplier = Mathf.Clamp(Plugin.EnemyNameplateScaleMultiplier.Value, 0.25f, 3f);

            bool configuredShowIcon = Plugin.EnemyNameplateShowTwitchIcon.Value;

            bool hasIcon = false;

            if (configuredShowIcon && twitchIconImage != null)
            {
                Sprite icon = GetTwitchIconSprite();

                if (icon != null)
                {
                    if (twitchIconImage.sprite != icon)
                    {
                        twitchIconImage.sprite = icon;
                    }

                    hasIcon = true;
                }
            }

            if (force || Mathf.Abs(cachedOpacity - opacity) > 0.001f)
            {
                cachedOpacity = opacity;
                // Near-black background; only its alpha follows the setting.
                background.color = new Color(0.015f, 0.02f, 0.018f, opacity);
            }

            if (force || Mathf.Abs(cachedScaleMultiplier - scaleMultiplier) > 0.001f)
            {
                cachedScaleMultiplier = scaleMultiplier;
                ApplyCurrentScale();
            }

            if (!force && cachedShowIcon == hasIcon && cachedIconConfigValue == configuredShowIcon)
            {
                // Nothing layout-related changed. Keep CPU low.
            }
            else
            {
                cachedShowIcon = hasIcon;
                cachedIconConfigValue = configuredShowIcon;
                layoutDirty = true;
            }

            // Toggles the icon object only when its wanted state changes, avoiding a SetActive
            // call on every refresh.
            if (twitchIconImage != null && cachedIconActive != hasIcon)
            {
                cachedIconActive = hasIcon;
                twitchIconImage.gameObject.SetActive(hasIcon);
            }

            // Change detection uses the same TwitchViewer fallback as ApplyDynamicLayout, so both
            // work from the same string.
            string layoutText = label.text;

            if (string.IsNullOrWhiteSpace(layoutText))
            {
                layoutText = "TwitchViewer";
            }

            if (force || layoutDirty || !string.Equals(layoutText, cachedLayoutText, System.StringComparison.Ordinal))
            {
                cachedLayoutText = layoutText;
                ApplyDynamicLayout(hasIcon);
                layoutDirty = false;
            }
        }

        /// <summary>
        /// Scale = 0.01 × max(0.25, multiplier) × lerp(0.65, 1, visibility). With multiplier 2 and
        /// visibility 0.5: 0.01 × 2 × 0.825 = 0.0165. The max also covers the -1 starting value of
        /// cachedScaleMultiplier if this runs before the first settings read.
        /// </summary>
        private void ApplyCurrentScale()
        {
            if (nameplateRect == null)
            {
                return;
            }

            // Keep the plate small while the player is outside view range.
            // The full multiplier is only applied once the player enters view range.
            float visibilityScale = Mathf.Lerp(
                0.65f,
                1f,
                currentVisibility
            );

            nameplateRect.localScale =
                Vector3.one *
                BaseWorldScale *
                Mathf.Max(0.25f, cachedScaleMultiplier) *
                visibilityScale;
        }

        /// <summary>
        /// The target is refreshed at most every 0.1 seconds; every frame only moves
        /// currentVisibility toward it and writes alpha and scale.
        /// </summary>
        private void UpdateNameplateVisibility()
        {
            if (
                nameplateObject == null ||
                nameplateRect == null ||
                canvasGroup == null
            )
            {
                return;
            }

            // Target visibility is cached. Per-frame work is now just fading the CanvasGroup.
            if (Time.time >= nextVisibilityTargetRefreshTime)
            {
                nextVisibilityTargetRefreshTime = Time.time + VisibilityTargetRefreshIntervalSeconds;
                cachedTargetVisibility = GetTargetVisibility();
            }

            // MoveTowards steps by deltaTime / fadeDuration, so a full 0-to-1 change takes
            // fadeDuration seconds; with 0.5 seconds at 50 frames per second the step is 0.04. A
            // zero or negative duration jumps straight to the target.
            float fadeDuration = Mathf.Max(0f, Plugin.EnemyNameplateVisibilityFadeDuration.Value);

            if (fadeDuration <= 0f)
            {
                currentVisibility = cachedTargetVisibility;
            }
            else
            {
                currentVisibility = Mathf.MoveTowards(
                    currentVisibility,
                    cachedTargetVisibility,
                    Time.deltaTime / fadeDuration
                );
            }

            canvasGroup.alpha = currentVisibility;
            // Scale is reapplied every frame because it shrinks and grows with currentVisibility.
            ApplyCurrentScale();
        }

        /// <summary>
        /// Product of three factors in 0..1: enemy state, distance fade and grouping (1 or 0). A
        /// zero enemy state skips the other two; without a player or camera position only the
        /// enemy-state factor applies.
        /// </summary>
        private float GetTargetVisibility()
        {
            float enemySpecificVisibility = GetEnemySpecificVisibility();

            if (enemySpecificVisibility <= 0f)
            {
                return 0f;
            }

            Vector3 localPlayerPosition;

            if (!TryGetLocalPlayerPosition(out localPlayerPosition))
            {
                return enemySpecificVisibility;
            }

            float rangeVisibility = GetRangeVisibility(localPlayerPosition);
            float groupingVisibility = GetGroupingVisibility(localPlayerPosition);

            return Mathf.Clamp01(rangeVisibility * groupingVisibility * enemySpecificVisibility);
        }

        /// <summary>
        /// Fully visible inside viewRange - fadeRange, fading linearly to 0 at viewRange. Example:
        /// view 20, fade 5 gives fadeStart 15, and a distance of 17.5 gives InverseLerp(20, 15,
        /// 17.5) = 0.5. Fade ranges above the view range are clamped, so fade 30 with view 20 fades
        /// all the way from the plate. A view range of 0 or less disables the distance check.
        /// </summary>
        private float GetRangeVisibility(Vector3 localPlayerPosition)
        {
            float viewRange = Mathf.Max(0f, Plugin.EnemyNameplateViewRange.Value);

            if (viewRange <= 0f)
            {
                return 1f;
            }

            Vector3 nameplatePosition = GetNameplateWorldPosition();
            float distanceSquared = (localPlayerPosition - nameplatePosition).sqrMagnitude;
            float viewRangeSquared = viewRange * viewRange;

            if (distanceSquared >= viewRangeSquared)
            {
                return 0f;
            }

            float fadeRange = Mathf.Clamp(
                Plugin.EnemyNameplateFadeRange.Value,
                0f,
                viewRange
            );

            if (fadeRange <= 0f)
            {
                return 1f;
            }

            float distance = Mathf.Sqrt(distanceSquared);
            float fadeStart = Mathf.Max(0f, viewRange - fadeRange);

            if (distance <= fadeStart)
            {
                return 1f;
            }

            return Mathf.InverseLerp(
                viewRange,
                fadeStart,
                distance
            );
        }

        /// <summary>
        /// Returns 1 when grouping is off, the range is 0, the key is blank or no other matching
        /// plate is in range; otherwise 1 only when this plate is the cluster leader. Between
        /// refreshes, every 0.2 seconds, it returns the last result unchanged.
        /// </summary>
        private float GetGroupingVisibility(Vector3 localPlayerPosition)
        {
            if (!Plugin.EnemyNameplateGroupingEnabled.Value)
            {
                cachedGroupingVisibility = 1f;
                return cachedGroupingVisibility;
            }

            if (Time.time < nextGroupingRefreshTime)
            {
                return cachedGroupingVisibility;
            }

            nextGroupingRefreshTime = Time.time + GroupingRefreshIntervalSeconds;

            float groupingRange = Mathf.Max(0f, Plugin.EnemyNameplateGroupingRange.Value);

            if (groupingRange <= 0f)
            {
                cachedGroupingVisibility = 1f;
                return cachedGroupingVisibility;
            }

            if (string.IsNullOrWhiteSpace(groupKey))
            {
                cachedGroupingVisibility = 1f;
                return cachedGroupingVisibility;
            }

            // The candidate list always contains this plate, so a count of 1 means no other
            // matching plate is near.
            GetGroupingCandidates(groupingRange, groupingCandidates);

            if (groupingCandidates.Count <= 1)
            {
                cachedGroupingVisibility = 1f;
                return cachedGroupingVisibility;
            }

            int leaderStableId = ResolveGroupLeader(
                groupingCandidates,
                localPlayerPosition
            );

            cachedGroupingVisibility = leaderStableId == stableNameplateId
                ? 1f
                : 0f;

            return cachedGroupingVisibility;
        }

        /// <summary>
        /// Ceiling-eye detection takes precedence over Hidden when both match; every other enemy
        /// kind returns 1.
        /// </summary>
        private float GetEnemySpecificVisibility()
        {
            RefreshEnemyKindCache();

            if (cachedIsCeilingEye)
            {
                return ShouldShowCeilingEyeNameplate() ? 1f : 0f;
            }

            if (cachedIsHiddenEnemy)
            {
                return ShouldShowHiddenEnemyNameplate() ? 1f : 0f;
            }

            return 1f;
        }

        /// <summary>
        /// Order matters: DetectPeeperNameplate reads cachedIsCeilingEye, so it has to run after
        /// DetectCeilingEyeNameplate. Results stay fixed until the next Initialize clears
        /// enemyKindResolved.
        /// </summary>
        private void RefreshEnemyKindCache()
        {
            if (enemyKindResolved)
            {
                return;
            }

            enemyKindResolved = true;
            cachedIsCeilingEye = DetectCeilingEyeNameplate();
            cachedIsHiddenEnemy = DetectHiddenEnemyNameplate();
            cachedIsPeeper = DetectPeeperNameplate();
        }

        /// <summary>
        /// True when a component of type EnemyCeilingEye or one derived from it is found, or when
        /// the object name, the EnemyParent names or any record text contains "ceilingeye" or
        /// "peeper" after sanitizing; "Ceiling Eye" becomes "ceilingeye" and matches.
        /// </summary>
        private bool DetectCeilingEyeNameplate()
        {
            Component ceilingEye = ResolveCachedEnemyComponentByTypeName(
                ref cachedCeilingEyeComponent,
                ref searchedCeilingEyeComponent,
                "EnemyCeilingEye"
            );

            if (ceilingEye != null)
            {
                return true;
            }

            if (NameLooksLikeCeilingEye(gameObject.name))
            {
                return true;
            }

            if (enemyParent != null &&
                (NameLooksLikeCeilingEye(enemyParent.enemyName) ||
                 NameLooksLikeCeilingEye(enemyParent.name)))
            {
                return true;
            }

            if (attributionRecord != null)
            {
                return NameLooksLikeCeilingEye(attributionRecord.DisplayName) ||
                       NameLooksLikeCeilingEye(attributionRecord.Command) ||
                       NameLooksLikeCeilingEye(attributionRecord.ObjectName) ||
                       NameLooksLikeCeilingEye(attributionRecord.Effect);
            }

            return false;
        }

        /// <summary>
        /// A plate detected only by name, with no EnemyCeilingEye component found, never shows. The
        /// state member is read by reflection and compared by its string form, so an enum value
        /// named HasTarget matches through ToString.
        /// </summary>
        private bool ShouldShowCeilingEyeNameplate()
        {
            Component ceilingEye = ResolveCachedEnemyComponentByTypeName(
                ref cachedCeilingEyeComponent,
                ref searchedCeilingEyeComponent,
                "EnemyCeilingEye"
            );

            if (ceilingEye == null)
            {
                return false;
            }

            string state = GetRuntimeMemberString(ceilingEye, "currentState");

            // Peeper only has actual ceiling-eye behavior when it has a target.
            // HasTarget = actively staring/hitlisting.
            // Other states cover startup, closed, hiding, and cooldown.
            return string.Equals(
                state,
                "HasTarget",
                System.StringComparison.OrdinalIgnoreCase
            );
        }

        /// <summary>
        /// Same search as the ceiling-eye check but for EnemyHidden, using the stricter
        /// NameLooksLikeHiddenEnemy test for the name fallbacks.
        /// </summary>
        private bool DetectHiddenEnemyNameplate()
        {
            Component hiddenEnemy = ResolveCachedEnemyComponentByTypeName(
                ref cachedHiddenEnemyComponent,
                ref searchedHiddenEnemyComponent,
                "EnemyHidden"
            );

            if (hiddenEnemy != null)
            {
                return true;
            }

            // Hidden can be registered directly, but in multiplayer/network contexts
            // the registered object may be generic. Do not guess by unrelated enemy type.
            if (NameLooksLikeHiddenEnemy(gameObject.name))
            {
                return true;
            }

            if (enemyParent != null &&
                (NameLooksLikeHiddenEnemy(enemyParent.enemyName) ||
                 NameLooksLikeHiddenEnemy(enemyParent.name)))
            {
                return true;
            }

            if (attributionRecord != null)
            {
                return NameLooksLikeHiddenEnemy(attributionRecord.DisplayName) ||
                       NameLooksLikeHiddenEnemy(attributionRecord.Command) ||
                       NameLooksLikeHiddenEnemy(attributionRecord.ObjectName) ||
                       NameLooksLikeHiddenEnemy(attributionRecord.Effect);
            }

            return false;
        }

        /// <summary>
        /// Each call during a grab state pushes the hold window to 8 seconds ahead; after the state
        /// leaves those three, the plate stays visible until the window ends. This runs from the
        /// visibility refresh and also from other plates' IsValidForGrouping checks, and both
        /// extend the window. No EnemyHidden component means never visible.
        /// </summary>
        private bool ShouldShowHiddenEnemyNameplate()
        {
            Component hiddenEnemy = ResolveCachedEnemyComponentByTypeName(
                ref cachedHiddenEnemyComponent,
                ref searchedHiddenEnemyComponent,
                "EnemyHidden"
            );

            if (hiddenEnemy == null)
            {
                return false;
            }

            string state = GetRuntimeMemberString(hiddenEnemy, "currentState");

            // Hidden only shows its nameplate while it is grabbing or carrying the player.
            if (IsHiddenEnemyGrabState(state))
            {
                hiddenEnemyVisibleUntilTime = Time.time + 8f;
                return true;
            }

            // Release is used after grabbing/dropping the player. Add a small hold window around those
            // transitions so the nameplate does not flicker off immediately.
            return Time.time <= hiddenEnemyVisibleUntilTime;
        }

        /// <summary>
        /// Case-insensitive exact match on three state names; the empty string returned for an
        /// unreadable state is not a grab state.
        /// </summary>
        private static bool IsHiddenEnemyGrabState(string state)
        {
            return string.Equals(state, "PlayerPickup", System.StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(state, "PlayerMove", System.StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(state, "PlayerRelease", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Searches at most once per reset of the searched flag. A found component is reused until
        /// destroyed; after that Unity's null comparison succeeds and, since the search was already
        /// attempted, null comes back without a new scan.
        /// </summary>
        private Component ResolveCachedEnemyComponentByTypeName(
            ref Component cachedComponent,
            ref bool searchAttempted,
            string typeName
        )
        {
            if (cachedComponent != null)
            {
                return cachedComponent;
            }

            if (searchAttempted)
            {
                return null;
            }

            searchAttempted = true;
            cachedComponent = FindEnemyComponentByTypeName(typeName);
            return cachedComponent;
        }

        /// <summary>
        /// Search roots in order: EnemyParent, its EnableObject, the follow target, then this
        /// object; null roots are skipped and the first match wins.
        /// </summary>
        private Component FindEnemyComponentByTypeName(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return null;
            }

            GameObject[] searchRoots =
            {
                enemyParent == null ? null : enemyParent.gameObject,
                enemyParent == null ? null : enemyParent.EnableObject,
                followTarget == null ? null : followTarget.gameObject,
                gameObject
            };

            foreach (GameObject root in searchRoots)
            {
                if (root == null)
                {
                    continue;
                }

                Component component = FindComponentByTypeName(root, typeName);

                if (component != null)
                {
                    return component;
                }
            }

            return null;
        }

        /// <summary>
        /// Scans every component in the subtree, inactive ones included, and walks each type's base
        /// chain comparing Name or FullName without case, so a subclass of the named type matches
        /// too. Returns null if the component lookup throws.
        /// </summary>
        private static Component FindComponentByTypeName(GameObject root, string typeName)
        {
            if (root == null || string.IsNullOrWhiteSpace(typeName))
            {
                return null;
            }

            Component[] components;

            try
            {
                components = root.GetComponentsInChildren<Component>(true);
            }
            catch
            {
                return null;
            }

            foreach (Component component in components)
            {
                // Null entries are skipped before GetType is called on them.
                if (component == null)
                {
                    continue;
                }

                System.Type type = component.GetType();

                while (type != null)
                {
                    if (string.Equals(type.Name, typeName, System.StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(type.FullName, typeName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return component;
                    }

                    type = type.BaseType;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns an empty string when the member is missing, unreadable or null, so callers never
        /// see null.
        /// </summary>
        private static string GetRuntimeMemberString(object target, string memberName)
        {
            object value = GetRuntimeMemberObject(target, memberName);
            return value == null ? "" : value.ToString();
        }

        /// <summary>
        /// Walks from the runtime type up through each base type, trying a field and then a
        /// property of the given name, static or instance, of any visibility. The walk is needed
        /// because private members declared on a base class are not returned when querying the
        /// derived type. A read that throws is skipped and the search goes on upward; null means
        /// nothing readable was found.
        /// </summary>
        private static object GetRuntimeMemberObject(object target, string memberName)
        {
            if (target == null || string.IsNullOrWhiteSpace(memberName))
            {
                return null;
            }

            System.Type type = target.GetType();

            while (type != null)
            {
                System.Reflection.FieldInfo field = type.GetField(
                    memberName,
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic
                );

                if (field != null)
                {
                    try
                    {
                        // Static members are read with a null target.
                        return field.GetValue(field.IsStatic ? null : target);
                    }
                    catch
                    {
                    }
                }

                System.Reflection.PropertyInfo property = type.GetProperty(
                    memberName,
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic
                );

                // The getter is fetched even when private so a static property can be read without
                // an instance.
                if (property != null && property.CanRead)
                {
                    try
                    {
                        System.Reflection.MethodInfo getter = property.GetGetMethod(true);

                        return property.GetValue(
                            getter != null && getter.IsStatic ? null : target
                        );
                    }
                    catch
                    {
                        // Keep walking base types; some Enemy derivatives may expose state differently.
                    }
                }

                type = type.BaseType;
            }

            return null;
        }

        /// <summary>
        /// Sanitizes first, so "Ceiling Eye" and "ceiling_eye" both become "ceilingeye"; any name
        /// containing "peeper" also counts.
        /// </summary>
        private static bool NameLooksLikeCeilingEye(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string sanitized = SanitizeNameplateKey(value);

            return sanitized.IndexOf("ceilingeye", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                   sanitized.IndexOf("peeper", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Stricter than the ceiling-eye test: "Hidden" and "Enemy Hidden" match, but "Hidden
        /// (Clone)" sanitizes to "hiddenclone", which neither equals "hidden" nor contains
        /// "enemyhidden".
        /// </summary>
        private static bool NameLooksLikeHiddenEnemy(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string sanitized = SanitizeNameplateKey(value);

            return string.Equals(sanitized, "hidden", System.StringComparison.OrdinalIgnoreCase) ||
                   sanitized.IndexOf("enemyhidden", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }


        /// <summary>
        /// The lock guards the shared list, and Contains keeps a single entry even if the flag and
        /// the list ever disagree.
        /// </summary>
        private void RegisterActiveNameplate()
        {
            if (registeredAsActiveNameplate)
            {
                return;
            }

            lock (ActiveNameplatesLock)
            {
                if (!ActiveNameplates.Contains(this))
                {
                    ActiveNameplates.Add(this);
                }
            }

            registeredAsActiveNameplate = true;
        }

        /// <summary>
        /// Called from OnDestroy so a destroyed plate leaves the registry; GetGroupingCandidates
        /// also drops destroyed entries it meets.
        /// </summary>
        private void UnregisterActiveNameplate()
        {
            if (!registeredAsActiveNameplate)
            {
                return;
            }

            lock (ActiveNameplatesLock)
            {
                ActiveNameplates.Remove(this);
            }

            registeredAsActiveNameplate = false;
        }

        /// <summary>
        /// Prefers a positive NetworkViewId, then a nonzero InstanceId; 0 means no usable ID and
        /// callers substitute the component's instance ID.
        /// </summary>
        private static int ResolveStableNameplateId(TriggerAttributionRecord record)
        {
            if (record != null)
            {
                if (record.NetworkViewId > 0)
                {
                    return record.NetworkViewId;
                }

                if (record.InstanceId != 0)
                {
                    return record.InstanceId;
                }
            }

            return 0;
        }

        /// <summary>
        /// Builds "user|enemy" from sanitized parts, taking the enemy from DisplayName, then
        /// Command, then the EnemyParent's enemyName, with fallbacks "enemy" and "twitchviewer".
        /// Example: user "Viewer_One" and DisplayName "Ceiling Eye" give "viewerone|ceilingeye". A
        /// null record gives "", which turns grouping off for the plate.
        /// </summary>
        private static string BuildGroupKey(
            TriggerAttributionRecord record,
            EnemyParent resolvedEnemyParent
        )
        {
            if (record == null)
            {
                return "";
            }

            string user = SanitizeNameplateKey(record.User);
            string enemy = SanitizeNameplateKey(record.DisplayName);

            if (string.IsNullOrWhiteSpace(enemy))
            {
                enemy = SanitizeNameplateKey(record.Command);
            }

            if (
                string.IsNullOrWhiteSpace(enemy) &&
                resolvedEnemyParent != null
            )
            {
                enemy = SanitizeNameplateKey(resolvedEnemyParent.enemyName);
            }

            if (string.IsNullOrWhiteSpace(enemy))
            {
                enemy = "enemy";
            }

            if (string.IsNullOrWhiteSpace(user))
            {
                user = "twitchviewer";
            }

            return user + "|" + enemy;
        }

        /// <summary>
        /// Trims, lowercases with invariant culture and keeps only letters and digits, so "
        /// Viewer_42 " becomes "viewer42"; blank input gives "".
        /// </summary>
        private static string SanitizeNameplateKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            StringBuilder builder = new StringBuilder();

            string lower = value.Trim().ToLowerInvariant();

            for (int i = 0; i < lower.Length; i++)
            {
                char character = lower[i];

                if (char.IsLetterOrDigit(character))
                {
                    builder.Append(character);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Prefers the plate's own position, which UpdateNameplatePosition keeps at the smoothed
        /// point, then the follow target, then this object.
        /// </summary>
        private Vector3 GetNameplateWorldPosition()
        {
            if (nameplateObject != null)
            {
                return nameplateObject.transform.position;
            }

            if (followTarget != null)
            {
                return followTarget.position;
            }

            return transform.position;
        }

        /// <summary>
        /// Eligible only when active, with an active plate, a group key and an enemy state that
        /// currently allows showing, so a hidden ceiling eye or Hidden cannot become leader and
        /// blank a visible twin. As a side effect, a zero stable ID is replaced with the instance
        /// ID here.
        /// </summary>
        private bool IsValidForGrouping()
        {
            // Uses Unity's overloaded equality, which is true for a destroyed component still
            // referenced from the registry.
            if (this == null)
            {
                return false;
            }

            if (!isActiveAndEnabled)
            {
                return false;
            }

            if (nameplateObject == null)
            {
                return false;
            }

            if (!nameplateObject.activeInHierarchy)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(groupKey))
            {
                return false;
            }

            if (GetEnemySpecificVisibility() <= 0f)
            {
                return false;
            }

            if (stableNameplateId == 0)
            {
                stableNameplateId = GetInstanceID();
            }

            return true;
        }

        /// <summary>
        /// Collects every registered eligible plate with the same key within groupingRange of this
        /// plate, by squared distance; this plate is included through its own entry at distance 0.
        /// Iterates backward so destroyed entries can be removed in place. If this plate is
        /// ineligible the result is just itself, which makes the caller show it.
        /// </summary>
        private void GetGroupingCandidates(
            float groupingRange,
            List<RepoEnemyNameplate> output
        )
        {
            output.Clear();

            if (!IsValidForGrouping())
            {
                output.Add(this);
                return;
            }

            Vector3 selfPosition = GetNameplateWorldPosition();
            float groupingRangeSquared = groupingRange * groupingRange;

            lock (ActiveNameplatesLock)
            {
                for (int index = ActiveNameplates.Count - 1; index >= 0; index--)
                {
                    RepoEnemyNameplate other = ActiveNameplates[index];

                    if (other == null)
                    {
                        ActiveNameplates.RemoveAt(index);
                        continue;
                    }

                    if (!other.IsValidForGrouping())
                    {
                        continue;
                    }

                    if (!string.Equals(other.groupKey, groupKey, System.StringComparison.Ordinal))
                    {
                        continue;
                    }

                    float distanceSquared = (selfPosition - other.GetNameplateWorldPosition()).sqrMagnitude;

                    if (distanceSquared <= groupingRangeSquared)
                    {
                        output.Add(other);
                    }
                }
            }

            // Ensures this plate is present even if it was never registered or failed the checks
            // above.
            if (!output.Contains(this))
            {
                output.Add(this);
            }
        }

        /// <summary>
        /// Leader choice with hysteresis: a new cluster starts with the plate closest to the
        /// player; if the stored leader is no longer a candidate, the closest takes over at once;
        /// otherwise a different closest plate replaces it only after the cooldown. Example with a
        /// 2-second cooldown: last switch at t=4, plate B becomes closer at t=5, so B takes over at
        /// t=6 while A keeps showing.
        /// </summary>
        private int ResolveGroupLeader(
            List<RepoEnemyNameplate> candidates,
            Vector3 localPlayerPosition
        )
        {
            if (candidates == null || candidates.Count == 0)
            {
                return stableNameplateId;
            }

            string stateKey = BuildClusterStateKey(candidates);
            int closestId = GetClosestCandidateId(
                candidates,
                localPlayerPosition
            );

            // Unscaled real time, unlike the Time.time throttles, so switch cooldowns keep
            // counting while the time scale is 0.
            float now = Time.realtimeSinceStartup;
            float switchCooldown = Mathf.Max(0f, Plugin.EnemyNameplateGroupingSwitchCooldown.Value);

            lock (ActiveNameplatesLock)
            {
                NameplateGroupState state;

                if (!GroupStates.TryGetValue(stateKey, out state))
                {
                    state = new NameplateGroupState
                    {
                        CurrentLeaderStableId = closestId,
                        NextAllowedSwitchTime = now + switchCooldown,
                        LastSeenTime = now
                    };

                    GroupStates[stateKey] = state;
                    // Pruning runs on both branches, but only does work once more than 64 clusters
                    // are stored.
                    PruneExpiredGroupStatesLocked(now);

                    return state.CurrentLeaderStableId;
                }

                state.LastSeenTime = now;
                PruneExpiredGroupStatesLocked(now);

                // Current leader is gone: transfer instantly.
                if (!CandidateListContainsStableId(candidates, state.CurrentLeaderStableId))
                {
                    state.CurrentLeaderStableId = closestId;
                    state.NextAllowedSwitchTime = now + switchCooldown;

                    return state.CurrentLeaderStableId;
                }

                // A new closer neighbor must wait for cooldown before visibly taking over.
                if (state.CurrentLeaderStableId != closestId)
                {
                    if (now >= state.NextAllowedSwitchTime)
                    {
                        state.CurrentLeaderStableId = closestId;
                        state.NextAllowedSwitchTime = now + switchCooldown;

                        return state.CurrentLeaderStableId;
                    }
                }

                return state.CurrentLeaderStableId;
            }
        }

        /// <summary>
        /// Only when more than 64 states exist, removes null entries and those not evaluated for
        /// over 30 seconds; expired keys are collected first because a Dictionary cannot be
        /// modified while enumerated. Callers must already hold ActiveNameplatesLock.
        /// </summary>
        private static void PruneExpiredGroupStatesLocked(float now)
        {
            if (GroupStates.Count <= 64)
            {
                return;
            }

            List<string> expiredKeys = new List<string>();

            foreach (KeyValuePair<string, NameplateGroupState> pair in GroupStates)
            {
                if (pair.Value == null || now - pair.Value.LastSeenTime > 30f)
                {
                    expiredKeys.Add(pair.Key);
                }
            }

            for (int index = 0; index < expiredKeys.Count; index++)
            {
                GroupStates.Remove(expiredKeys[index]);
            }
        }

        /// <summary>
        /// Keys a cluster by the first non-null candidate's group key plus the lowest effective ID
        /// among candidates, e.g. "viewerone|ceilingeye|cluster|17". The key changes whenever the
        /// lowest-ID member joins or leaves, which starts a fresh state entry with no cooldown
        /// history.
        /// </summary>
        private static string BuildClusterStateKey(List<RepoEnemyNameplate> candidates)
        {
            int lowestStableId = int.MaxValue;
            string firstGroupKey = "";

            if (candidates != null)
            {
                foreach (RepoEnemyNameplate candidate in candidates)
                {
                    if (candidate == null)
                    {
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(firstGroupKey))
                    {
                        firstGroupKey = candidate.groupKey;
                    }

                    int candidateId = candidate.stableNameplateId;

                    if (candidateId == 0)
                    {
                        candidateId = candidate.GetInstanceID();
                    }

                    if (candidateId < lowestStableId)
                    {
                        lowestStableId = candidateId;
                    }
                }
            }

            if (lowestStableId == int.MaxValue)
            {
                lowestStableId = 0;
            }

            return firstGroupKey + "|cluster|" + lowestStableId;
        }

        /// <summary>
        /// Picks the candidate nearest the player by squared distance; a later candidate must be
        /// more than 0.0025 closer to replace the current pick, and within that tolerance the lower
        /// ID wins. Example: 4.000 for ID 9, then 4.001 for ID 3, picks ID 3, since they differ by
        /// only 0.001 and 3 &lt; 9. Returns 0 only for an empty or all-null list.
        /// </summary>
        private static int GetClosestCandidateId(
            List<RepoEnemyNameplate> candidates,
            Vector3 localPlayerPosition
        )
        {
            RepoEnemyNameplate closest = null;
            float closestDistanceSquared = float.MaxValue;
            int closestStableId = int.MaxValue;

            foreach (RepoEnemyNameplate candidate in candidates)
            {
                if (candidate == null)
                {
                    continue;
                }

                int candidateStableId = candidate.stableNameplateId;

                if (candidateStableId == 0)
                {
                    candidateStableId = candidate.GetInstanceID();
                }

                float distanceSquared = (localPlayerPosition - candidate.GetNameplateWorldPosition()).sqrMagnitude;

                bool selectedCandidate =
                    closest == null ||
                    distanceSquared < closestDistanceSquared - 0.0025f ||
                    (
                        Mathf.Abs(distanceSquared - closestDistanceSquared) <= 0.0025f &&
                        candidateStableId < closestStableId
                    );

                if (selectedCandidate)
                {
                    closest = candidate;
                    closestDistanceSquared = distanceSquared;
                    closestStableId = candidateStableId;
                }
            }

            if (closest == null)
            {
                return 0;
            }

            return closest.stableNameplateId == 0
                ? closest.GetInstanceID()
                : closest.stableNameplateId;
        }

        /// <summary>
        /// Compares effective IDs, using the instance ID when the stable ID is 0; a searched ID of
        /// 0 never matches, which makes the caller hand leadership to the closest plate.
        /// </summary>
        private static bool CandidateListContainsStableId(
            List<RepoEnemyNameplate> candidates,
            int stableId
        )
        {
            if (stableId == 0 || candidates == null)
            {
                return false;
            }

            foreach (RepoEnemyNameplate candidate in candidates)
            {
                if (candidate == null)
                {
                    continue;
                }

                int candidateId = candidate.stableNameplateId;

                if (candidateId == 0)
                {
                    candidateId = candidate.GetInstanceID();
                }

                if (candidateId == stableId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Prefers the PlayerAvatar singleton's position, then the cached main camera; exceptions
        /// from either lookup are swallowed and the next source is tried, and false means neither
        /// was available.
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
                Camera camera = GetCachedMainCamera();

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

        /// <summary>
        /// Sizes the plate to its content. Example with the icon and a 100-unit name: 12 + 30 + 100
        /// + 12 = 154 wide, within 96..420, leaving 100 for text; content 130 wide has its left
        /// edge at -65, the icon center at -54 and the text's left edge at -35. Without the icon, a
        /// 40-unit name wants 64, is raised to 96 and gets 72 for centered text.
        /// </summary>
        private void ApplyDynamicLayout(bool showIcon)
        {
            if (
                nameplateObject == null ||
                nameplateRect == null ||
                label == null
            )
            {
                return;
            }

            if (textRect == null)
            {
                return;
            }

            string displayText = label.text;

            if (string.IsNullOrWhiteSpace(displayText))
            {
                displayText = "TwitchViewer";
            }

            // A large width limit with no wrapping returns the natural single-line width of the
            // text.
            Vector2 preferred = label.GetPreferredValues(
                displayText,
                10000f,
                RootHeight
            );

            float textWidth = Mathf.Ceil(
                Mathf.Max(1f, preferred.x)
            );

            float iconBlockWidth = showIcon
                ? IconSize + IconGap
                : 0f;

            float desiredWidth =
                HorizontalPadding +
                iconBlockWidth +
                textWidth +
                HorizontalPadding;

            float finalWidth = Mathf.Clamp(
                desiredWidth,
                RootMinWidth,
                RootMaxWidth
            );

            nameplateRect.sizeDelta = new Vector2(
                finalWidth,
                RootHeight
            );

            float availableTextWidth =
                finalWidth - HorizontalPadding - iconBlockWidth - HorizontalPadding;

            availableTextWidth = Mathf.Max(
                1f,
                availableTextWidth
            );

            // With the icon, text is left-pivoted and the icon-plus-text block is centered on its
            // rendered width, so both stay centered together; when the name is clamped, the
            // rendered width is the available width.
            if (showIcon && twitchIconRect != null)
            {
                float renderedTextWidth = Mathf.Min(
                    textWidth,
                    availableTextWidth
                );

                float renderedContentWidth =
                    IconSize +
                    IconGap +
                    renderedTextWidth;

                float contentLeftEdge =
                    -(renderedContentWidth * 0.5f);

                twitchIconRect.anchoredPosition = new Vector2(
                    contentLeftEdge + (IconSize * 0.5f),
                    0f
                );

                textRect.pivot = new Vector2(0f, 0.5f);
                textRect.anchoredPosition = new Vector2(
                    contentLeftEdge + IconSize + IconGap,
                    0f
                );

                // Text height is the plate height less vertical padding on top and bottom: 42 - 6
                // = 36.
                textRect.sizeDelta = new Vector2(
                    availableTextWidth,
                    RootHeight - (VerticalPadding * 2f)
                );
            }
            else
            {
                textRect.pivot = new Vector2(0.5f, 0.5f);
                textRect.anchoredPosition = Vector2.zero;

                textRect.sizeDelta = new Vector2(
                    availableTextWidth,
                    RootHeight - (VerticalPadding * 2f)
                );
            }
        }

        /// <summary>
        /// Places the plate on the desired point on its first frame; afterwards it snaps when 4 or
        /// more world units away and otherwise SmoothDamps with a 0.18-second smoothing time.
        /// Positions are written in world space, so any motion inherited from the parent is
        /// replaced each frame by the smoothed point.
        /// </summary>
        private void UpdateNameplatePosition()
        {
            GameObject plateToUpdate = nameplateObject;

            if (plateToUpdate == null)
            {
                return;
            }

            Transform currentFollowTarget = followTarget;

            if (currentFollowTarget == null)
            {
                return;
            }

            /*
             * Update movement TARGET first.
             *
             * Do not immediately teleport to the target every frame.
             * That creates a vertical step/pop whenever the skeleton
             * transitions between walking, running, and walking.
             */
            RefreshColliders(false);

            Vector3 desiredNameplateWorldPosition = ResolveDesiredNameplateWorldPosition(currentFollowTarget);

            if (!desiredNameplatePositionInitialized)
            {
                cachedDesiredNameplateWorldPosition = desiredNameplateWorldPosition;
                desiredNameplatePositionInitialized = true;
            }
            else
            {
                cachedDesiredNameplateWorldPosition = desiredNameplateWorldPosition;
            }

            if (!nameplatePositionInitialized)
            {
                smoothedNameplateWorldPosition = cachedDesiredNameplateWorldPosition;
                nameplatePositionVelocity = Vector3.zero;
                nameplatePositionInitialized = true;

                plateToUpdate.transform.position = smoothedNameplateWorldPosition;
            }
            else
            {
                float distanceFromTarget =
                    Vector3.Distance(
                        smoothedNameplateWorldPosition,
                        cachedDesiredNameplateWorldPosition
                    );

                /*
                 * Big jumps should snap instantly.
                 * Normal gait/collider changes should glide.
                 */
                if (distanceFromTarget >= NameplatePositionSnapDistance)
                {
                    smoothedNameplateWorldPosition = cachedDesiredNameplateWorldPosition;
                    nameplatePositionVelocity = Vector3.zero;
                }
                else
                {
                    smoothedNameplateWorldPosition = Vector3.SmoothDamp(
                        smoothedNameplateWorldPosition,
                        cachedDesiredNameplateWorldPosition,
                        ref nameplatePositionVelocity,
                        NameplatePositionSmoothTime,
                        Mathf.Infinity,
                        Time.deltaTime
                    );
                }

                plateToUpdate.transform.position = smoothedNameplateWorldPosition;
            }
        }

        /// <summary>
        /// Rebuilds the collider list at most every 0.75 seconds unless forced. It collects
        /// colliders only from active objects under the follow target; the per-collider filtering
        /// happens later in ResolveDesiredNameplateWorldPosition. An empty list falls back to the
        /// follow target's position there.
        /// </summary>
        private void RefreshColliders(bool force)
        {
            if (!force && Time.time < nextColliderRefreshTime)
            {
                return;
            }

            nextColliderRefreshTime = Time.time + ColliderRefreshIntervalSeconds;
            cachedColliders.Clear();

            if (followTarget == null)
            {
                return;
            }

            /*
             * Calculate height directly from collider bounds.
             *
             * This avoids collider-local scale/rotation mistakes.
             * Example, if a local collider is Scale 0.1, using
             * localScale.y as model height makes the nameplate far too high.
             *
             * Bounds.max.y already gives the actual world-space vertical top.
             * Reject triggers/disabled/inactive colliders so stomp/contact
             * volumes do not stretch the nameplate over the whole body.
             */
            try
            {
                followTarget.GetComponentsInChildren<Collider>(false, cachedColliders);
            }
            catch
            {
                cachedColliders.Clear();
            }
        }

        /// <summary>
        /// Uses the highest top and lowest bottom over enabled, active, non-trigger colliders, with
        /// x and z from the follow target rather than the bounds. Example: tops 1.2 and 1.8 with
        /// offset 0.65 give y = 2.45; for a ceiling-eye plate with lowest bottom 0 it is -0.65. A
        /// negative configured offset moves the plate toward the body.
        /// </summary>
        private Vector3 ResolveDesiredNameplateWorldPosition(Transform currentFollowTarget)
        {
            float highestPoint = float.MinValue;
            float lowestPoint = float.MaxValue;
            bool foundGoodCollider = false;

            foreach (var foundCollider in cachedColliders)
            {
                if (foundCollider == null)
                {
                    continue;
                }

                if (!foundCollider.enabled)
                {
                    continue;
                }

                if (!foundCollider.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (foundCollider.isTrigger)
                {
                    continue;
                }

                float possibleHighest = foundCollider.bounds.max.y;
                float possibleLowest = foundCollider.bounds.min.y;

                if (possibleHighest > highestPoint)
                {
                    highestPoint = possibleHighest;
                    foundGoodCollider = true;
                }

                if (possibleLowest < lowestPoint)
                {
                    lowestPoint = possibleLowest;
                    foundGoodCollider = true;
                }
            }

            bool isPeeper = IsPeeperNameplate();
            float verticalOffset = GetConfiguredVerticalOffset();

            if (!foundGoodCollider)
            {
                return isPeeper
                    ? currentFollowTarget.position + Vector3.down * verticalOffset
                    : currentFollowTarget.position + Vector3.up * verticalOffset;
            }

            if (isPeeper)
            {
                return new Vector3(
                    currentFollowTarget.position.x,
                    lowestPoint - verticalOffset,
                    currentFollowTarget.position.z
                );
            }

            return new Vector3(
                currentFollowTarget.position.x,
                highestPoint + verticalOffset,
                currentFollowTarget.position.z
            );
        }

        /// <summary>
        /// The configured offset is clamped to -3..3 world units.
        /// </summary>
        private static float GetConfiguredVerticalOffset()
        {
            if (Plugin.EnemyNameplateVerticalOffset == null)
            {
                return BoundsHeightOffset;
            }

            return Mathf.Clamp(
                Plugin.EnemyNameplateVerticalOffset.Value,
                -3f,
                3f
            );
        }

        /// <summary>
        /// Ceiling-eye plates are also treated as hanging under the enemy.
        /// </summary>
        private bool IsPeeperNameplate()
        {
            RefreshEnemyKindCache();
            return cachedIsPeeper || cachedIsCeilingEye;
        }

        /// <summary>
        /// Uses cachedIsCeilingEye, so it must run after DetectCeilingEyeNameplate. Checks the same
        /// names and record fields, combining the raw "peeper" substring test with the sanitized
        /// ceiling-eye test.
        /// </summary>
        private bool DetectPeeperNameplate()
        {
            if (cachedIsCeilingEye)
            {
                return true;
            }

            if (NameLooksLikePeeper(gameObject.name) || NameLooksLikeCeilingEye(gameObject.name))
            {
                return true;
            }

            if (enemyParent != null)
            {
                if (NameLooksLikePeeper(enemyParent.enemyName) ||
                    NameLooksLikePeeper(enemyParent.name) ||
                    NameLooksLikeCeilingEye(enemyParent.enemyName) ||
                    NameLooksLikeCeilingEye(enemyParent.name))
                {
                    return true;
                }
            }

            if (attributionRecord != null)
            {
                return NameLooksLikePeeper(attributionRecord.DisplayName) ||
                       NameLooksLikePeeper(attributionRecord.Command) ||
                       NameLooksLikePeeper(attributionRecord.ObjectName) ||
                       NameLooksLikePeeper(attributionRecord.Effect) ||
                       NameLooksLikeCeilingEye(attributionRecord.DisplayName) ||
                       NameLooksLikeCeilingEye(attributionRecord.Command) ||
                       NameLooksLikeCeilingEye(attributionRecord.ObjectName) ||
                       NameLooksLikeCeilingEye(attributionRecord.Effect);
            }

            return false;
        }

        /// <summary>
        /// Case-insensitive substring test on the raw value, without sanitizing.
        /// </summary>
        private static bool NameLooksLikePeeper(string value)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                   value.IndexOf("peeper", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Sets the canvas event camera to the current main camera, then yaws the plate so its
        /// forward axis points from the camera toward the plate, with the vertical part removed so
        /// the plate stays upright.
        /// </summary>
        private void UpdateNameplateRotation()
        {
            GameObject plateToUpdate = nameplateObject;

            if (plateToUpdate == null)
            {
                return;
            }

            Camera mainCamera = GetCachedMainCamera();

            if (mainCamera == null)
            {
                return;
            }

            if (nameplateCanvas.worldCamera != mainCamera)
            {
                nameplateCanvas.worldCamera = mainCamera;
            }

            Vector3 directionToCamera =
                plateToUpdate.transform.position -
                mainCamera.transform.position;

            // Force the plate level.
            directionToCamera.y = 0f;

            // Skips when the camera is almost directly above or below the plate, where the
            // flattened direction is near zero and has no heading; the plate keeps its last
            // rotation.
            if (directionToCamera.sqrMagnitude <= 0.001f)
            {
                return;
            }

            plateToUpdate.transform.rotation =
                Quaternion.LookRotation(
                    directionToCamera,
                    Vector3.up
                );
        }

        /// <summary>
        /// Returns the cached camera while it exists and under 0.5 seconds have passed; otherwise
        /// looks up Camera.main again, which may be null.
        /// </summary>
        private static Camera GetCachedMainCamera()
        {
            if (cachedMainCamera != null && Time.time < nextCameraRefreshTime)
            {
                return cachedMainCamera;
            }

            nextCameraRefreshTime = Time.time + CameraRefreshIntervalSeconds;
            cachedMainCamera = Camera.main;

            return cachedMainCamera;
        }

        /// <summary>
        /// Unregisters first so grouping stops seeing this plate, then destroys the separately
        /// created plate hierarchy, which lives under the follow target.
        /// </summary>
        private void OnDestroy()
        {
            UnregisterActiveNameplate();

            if (nameplateObject != null)
                {
                    Destroy(nameplateObject);
                    nameplateObject = null;
                }
        }

        /// <summary>
        /// Loads the sprite once per process on first use; when missing, every later call returns
        /// null and plates stay text-only.
        /// </summary>
        private static Sprite GetTwitchIconSprite()
        {
            if (twitchIconLoadAttempted)
            {
                return cachedTwitchIcon;
            }

            twitchIconLoadAttempted = true;

            cachedTwitchIcon = RepoAssets.LoadAssetExact<Sprite>(TwitchIconAssetName);

            if (cachedTwitchIcon == null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI Twitch icon sprite was not found. " +
                    "Nameplates will use text-only mode. " +
                    "Expected asset name: " +
                    TwitchIconAssetName
                );
            }

            return cachedTwitchIcon;
        }

        /// <summary>
        /// Strips angle brackets and turns line breaks into spaces before trimming;
        /// "&lt;b&gt;Name&lt;/b&gt;\n" becomes "bName/b". Blank input gives "TwitchViewer".
        /// </summary>
        private static string SanitizeNameplateText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "TwitchViewer";
            }

            return value
                .Replace("<", "")
                .Replace(">", "")
                .Replace("\n", " ")
                .Replace("\r", " ")
                .Trim();
        }

        #endregion
    }
}
