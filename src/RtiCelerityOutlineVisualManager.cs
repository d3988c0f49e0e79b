/*
 * Shows a timed outline overlay on player avatars for the "booncelerity" effect, matched without
 * regard to case. Requests come for the local player, for a list of resolved targets, or from the
 * network as a separated list of actor numbers. A network target whose avatar is not found yet is
 * polled by a coroutine on a hidden persistent host object until the duration runs out. Every path
 * ends in ApplyVisualToAvatar, which adds or reuses one RtiCelerityOutlineOverlayController per
 * avatar and refreshes it. Each controller clones the shared material, which is loaded at most
 * once, fades its opacity in and out, and removes itself after expiry or when the avatar is dead
 * or invalid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// The static fields are shared by every request in the process: one host object, one material
    /// load attempt and one missing-material warning.
    /// </summary>
    internal static class RtiCelerityOutlineVisualManager
    {
        private const string EffectKey = "booncelerity";
        private const string MaterialAssetName = "RTI_YellowOutline";
        private const string RuntimeObjectName = "RTI Celerity Outline Runtime";

        /// <summary>
        /// Created lazily by EnsureRuntime, hidden from the hierarchy, and kept across scene loads
        /// so that retry coroutines keep running.
        /// </summary>
        private static GameObject runtimeObject;
        private static Material cachedOverlayMaterial;
        /// <summary>
        /// Set before the first load, so a failed load is never retried. Nothing here resets it, so
        /// later calls get null without trying again.
        /// </summary>
        private static bool attemptedMaterialLoad;
        /// <summary>
        /// Limits the missing-material warning to a single log entry.
        /// </summary>
        private static bool loggedMissingMaterial;

        public static bool IsCelerityEffect(string effectKey)
        {
            // The match is ordinal and ignores case, so "BoonCelerity" also qualifies. A null key
            // gives false.
            return string.Equals(effectKey, EffectKey, StringComparison.OrdinalIgnoreCase);
        }

        public static void ApplyPresentationForLocalPlayer(
            float duration,
            string user,
            string triggerId,
            string source)
        {
            // Only the local avatar is affected. The duration is clamped to at least 0.1 s later,
            // inside ApplyVisualToAvatar.
            PlayerAvatar localAvatar = PlayerAvatar.instance;
            if (localAvatar == null)
            {
                return;
            }

            ApplyVisualToAvatar(localAvatar, duration, triggerId, source);
        }

        public static void ApplyPresentationForTargets(
            float duration,
            List<RtiTargetPlayerInfo> targets,
            string user,
            string triggerId,
            string source)
        {
            // A null or empty list does nothing and does not create the host object.
            if (targets == null || targets.Count == 0)
            {
                return;
            }

            EnsureRuntime();

            // The clamp means a zero or negative duration still gives a short outline. For
            // example, -5 becomes 0.1 s.
            float appliedDuration = Mathf.Max(0.1f, duration);
            foreach (RtiTargetPlayerInfo target in targets)
            {
                // Entries without an avatar are skipped, not retried. Only the network path waits
                // for an avatar to appear.
                if (target == null || target.Avatar == null)
                {
                    continue;
                }

                ApplyVisualToAvatar(target.Avatar, appliedDuration, triggerId, source);
            }
        }

        public static void ApplyPresentationFromNetwork(
            string effectKey,
            float duration,
            string targetActorNumbersCsv,
            string user,
            string triggerId,
            string source)
        {
            // Any other effect key is ignored, so a caller can route every networked effect
            // through here.
            if (!IsCelerityEffect(effectKey))
            {
                return;
            }

            EnsureRuntime();

            List<int> actorNumbers = ParseActorNumberCsv(targetActorNumbersCsv);
            // With no usable actor numbers, the local avatar gets the outline right away in
            // single-player. In multiplayer the request is dropped.
            if (actorNumbers.Count == 0)
            {
                if (!IsMultiplayer() && PlayerAvatar.instance != null)
                {
                    ApplyVisualToAvatar(
                        PlayerAvatar.instance,
                        duration,
                        triggerId,
                        source);
                }

                return;
            }

            // Each actor gets its own coroutine, so one avatar that spawns late does not hold up
            // the others.
            foreach (int actorNumber in actorNumbers)
            {
                StartPresentationRetry(
                    actorNumber,
                    duration,
                    user,
                    triggerId,
                    source);
            }
        }

        public static Material GetCelerityOutlineMaterial()
        {
            if (cachedOverlayMaterial != null)
            {
                return cachedOverlayMaterial;
            }

            // The load runs once at most. Later calls return the cached material or, after a
            // failure, null.
            if (attemptedMaterialLoad)
            {
                return null;
            }

            attemptedMaterialLoad = true;

            // An exception thrown by the asset loader is handled the same way as a missing asset.
            try
            {
                cachedOverlayMaterial = RepoAssets.LoadAssetExact<Material>(MaterialAssetName);
            }
            catch
            {
                cachedOverlayMaterial = null;
            }

            if (cachedOverlayMaterial == null && !loggedMissingMaterial)
            {
                loggedMissingMaterial = true;
                Plugin.Log.LogWarning(
                    "RTI Celerity outline material could not be loaded from rti_assets: " +
                    MaterialAssetName);
            }

            // This returns the shared asset. Overlay controllers clone it before changing any of
            // its properties.
            return cachedOverlayMaterial;
        }

        private static void EnsureRuntime()
        {
            // Unity's == operator treats a destroyed object as null, so a host destroyed by
            // something else is built again here.
            if (runtimeObject != null)
            {
                return;
            }

            // StartCoroutine needs a MonoBehaviour, so this hidden object carries one.
            // DontDestroyOnLoad keeps it alive through scene changes.
            runtimeObject = new GameObject(RuntimeObjectName);
            runtimeObject.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(runtimeObject);
            runtimeObject.AddComponent<RtiCelerityOutlineRuntimeController>();
        }

        private static void StartPresentationRetry(
            int actorNumber,
            float duration,
            string user,
            string triggerId,
            string source)
        {
            EnsureRuntime();

            if (runtimeObject == null)
            {
                return;
            }

            // The host component is looked up again and added back if it is missing, so there is
            // always something to start the coroutine on.
            RtiCelerityOutlineRuntimeController controller =
                runtimeObject.GetComponent<RtiCelerityOutlineRuntimeController>();
            if (controller == null)
            {
                controller = runtimeObject.AddComponent<RtiCelerityOutlineRuntimeController>();
            }

            // The coroutine belongs to the host object's component and lives on that object, not
            // on any avatar.
            controller.StartCoroutine(
                ApplyPresentationForActorCoroutine(
                    actorNumber,
                    Mathf.Max(0.1f, duration),
                    user,
                    triggerId,
                    source));
        }

        private static IEnumerator ApplyPresentationForActorCoroutine(
            int actorNumber,
            float duration,
            string user,
            string triggerId,
            string source)
        {
            // The deadline is fixed when the coroutine starts. For example, a duration of 10
            // started at t=100 stops polling at t=110.
            float endTime = Time.time + Mathf.Max(0.1f, duration);

            bool loggedMissingAvatar = false;
            while (Time.time < endTime)
            {
                PlayerAvatar targetAvatar = FindPlayerAvatarByActorNumber(actorNumber);
                if (targetAvatar != null)
                {
                    // Only the time left is passed on. Found at t=102.5 with an end of 110, the
                    // avatar gets 7.5 s, which is clamped to at least 0.1 s.
                    ApplyVisualToAvatar(
                        targetAvatar,
                        Mathf.Max(0.1f, endTime - Time.time),
                        triggerId,
                        source);
                    // The coroutine stops after the first successful apply and does not follow
                    // later changes to the avatar.
                    yield break;
                }

                // The wait is logged once per coroutine, and only when extended logging is on.
                if (!loggedMissingAvatar && Plugin.ExtendedLogging.Value)
                {
                    loggedMissingAvatar = true;
                    Plugin.Log.LogInfo(
                        "RTI Celerity outline presentation is waiting for target player avatar." +
                        "\n  Actor: " + actorNumber +
                        "\n  User: " + user +
                               "\n  Trigger ID: " + triggerId +
                               "\n  Source: " + source);
                }

                // Polls every 0.25 s. If the avatar never appears, the loop ends quietly at the
                // deadline.
                yield return new WaitForSeconds(0.25f);
            }
        }

        private static void ApplyVisualToAvatar(
            PlayerAvatar avatar,
            float duration,
            string triggerId,
            string source)
        {
            if (avatar == null)
            {
                return;
            }

            // One controller per avatar, so repeated triggers refresh the existing overlay instead
            // of stacking new ones.
            RtiCelerityOutlineOverlayController controller =
                avatar.GetComponent<RtiCelerityOutlineOverlayController>();
            if (controller == null)
            {
                controller = avatar.gameObject.AddComponent<RtiCelerityOutlineOverlayController>();
            }

            controller.Refresh(
                Mathf.Max(0.1f, duration),
                triggerId,
                source);
        }

        private static PlayerAvatar FindPlayerAvatarByActorNumber(int actorNumber)
        {
            // A zero or negative number means the local avatar, but only outside multiplayer.
            if (actorNumber <= 0)
            {
                return IsMultiplayer() ? null : PlayerAvatar.instance;
            }

            // A linear scan that returns the first player with this actor number and a non-null
            // avatar.
            List<RtiTargetPlayerInfo> players = RtiTargetPlayerResolver.GetAllPlayers();
            foreach (RtiTargetPlayerInfo player in players)
            {
                if (player == null || player.Avatar == null)
                {
                    continue;
                }

                if (player.ActorNumber == actorNumber)
                {
                    return player.Avatar;
                }
            }

            return null;
        }

        private static List<int> ParseActorNumberCsv(string value)
        {
            var output = new List<int>();
            if (string.IsNullOrWhiteSpace(value))
            {
                return output;
            }

            // Commas, semicolons, pipes and spaces all act as separators. Empty pieces are
            // dropped.
            string[] parts = value.Split(
                new[] { ',', ';', '|', ' ' },
                StringSplitOptions.RemoveEmptyEntries);

            // For example, "3, 5;5|x 0" splits into 3, 5, 5, x and 0 and gives [3, 5].
            foreach (string text in parts)
            {
                if (!int.TryParse(text.Trim(), out int actorNumber))
                {
                    continue;
                }

                // Numbers that are not positive and duplicates are skipped. First-seen order is
                // kept, so one message starts at most one coroutine per actor.
                if (actorNumber > 0 && !output.Contains(actorNumber))
                {
                    output.Add(actorNumber);
                }
            }

            return output;
        }

        private static bool IsMultiplayer()
        {
            // SemiFunc.IsMultiplayer is tried first. If it throws, being in a Photon room counts
            // as multiplayer. If that also throws, the result is false.
            try
            {
                return SemiFunc.IsMultiplayer();
            }
            catch
            {
                try
                {
                    return Photon.Pun.PhotonNetwork.InRoom && Photon.Pun.PhotonNetwork.CurrentRoom != null;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// An empty component that exists only so StartCoroutine has a MonoBehaviour to run on.
        /// </summary>
        private sealed class RtiCelerityOutlineRuntimeController : MonoBehaviour
        {
        }
    }

    /// <summary>
    /// A per-avatar component that owns one material clone and one renderer collection. It stays
    /// until its fade-out after expiry finishes or the avatar becomes dead or invalid.
    /// </summary>
    internal sealed class RtiCelerityOutlineOverlayController : MonoBehaviour
    {
        /// <summary>
        /// Sets the minimum gap between renderer reconciles. The collection's Update still runs
        /// every frame.
        /// </summary>
        private const float RendererReconcileIntervalSeconds = 1f;

        private Material overlayMaterial;
        private RtiOutlineOverlayRendererCollection overlayCollection;
        /// <summary>
        /// An absolute Time.time deadline that starts at 0. Refresh only ever raises it.
        /// </summary>
        private float expireAtTime;
        private float nextRendererReconcileTime;
        private float animationStartedAtTime;
        /// <summary>
        /// Set only when it is 0 or less and never cleared, so the fade-in timing starts once for
        /// each component.
        /// </summary>
        private float presentationStartedAtTime;
        private float presentationOpacity;
        private string triggerId = "";
        private string source = "";
        private bool initialized;

        public void Refresh(float duration, string refreshedTriggerId, string refreshedSource)
        {
            // The expiry can only grow. At t=15 with an expiry of 20, a 3 s refresh keeps 20,
            // while an 8 s refresh moves it to 23.
            expireAtTime = Mathf.Max(expireAtTime, Time.time + Mathf.Max(0.1f, duration));
            triggerId = refreshedTriggerId ?? "";
            source = refreshedSource ?? "";
            // Every refresh restarts the animation clock that Update passes to the material.
            animationStartedAtTime = Time.time;

            if (presentationStartedAtTime <= 0f)
            {
                presentationStartedAtTime = Time.time;
                presentationOpacity = 0f;
            }

            // The first Refresh initializes the component. Later refreshes also reset the
            // animation time on the material itself.
            if (!initialized)
            {
                Initialize();
                return;
            }

            if (overlayMaterial != null)
            {
                RtiPlayerOutlineMaterialUtility.ResetRuntimeAnimationTime(overlayMaterial);
            }
        }

        private void Update()
        {
            // Covers a component added without a Refresh call. Initialize runs only once, even
            // when the material fails to load.
            if (!initialized)
            {
                Initialize();
            }

            PlayerAvatar avatar = GetComponent<PlayerAvatar>();
            // Removing the component here also runs OnDestroy, which frees the clone and the
            // renderer collection.
            if (RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(avatar))
            {
                Destroy(this);
                return;
            }

            // The utility works out the new opacity from the previous value and the start and
            // expiry times.
            presentationOpacity = RtiPlayerOutlineMaterialUtility.AdvancePresentationOpacity(
                presentationOpacity,
                presentationStartedAtTime,
                expireAtTime);

            if (overlayMaterial != null)
            {
                RtiPlayerOutlineMaterialUtility.UpdateRuntimeAnimationTime(overlayMaterial, animationStartedAtTime);
                RtiPlayerOutlineMaterialUtility.ApplyPresentationOpacity(overlayMaterial, presentationOpacity);
            }

            // Removal waits for both the expiry and an opacity of 0.001 or less, so the fade-out
            // plays to the end.
            if (Time.time >= expireAtTime && presentationOpacity <= 0.001f)
            {
                Destroy(this);
                return;
            }

            overlayCollection?.Update();

            // Reconcile is limited to once per RendererReconcileIntervalSeconds.
            if (Time.time >= nextRendererReconcileTime)
            {
                nextRendererReconcileTime = Time.time + RendererReconcileIntervalSeconds;
                overlayCollection?.Reconcile(this);
            }
        }

        private void OnDestroy()
        {
            // Frees only what this component created. The shared asset held by the manager is left
            // untouched.
            overlayCollection?.Dispose();
            overlayCollection = null;

            if (overlayMaterial != null)
            {
                Destroy(overlayMaterial);
                overlayMaterial = null;
            }
        }

        private void Initialize()
        {
            // The flag is set first, so a missing material is not reloaded every frame. The
            // controller then shows nothing but still expires as usual.
            initialized = true;

            Material materialAsset = RtiCelerityOutlineVisualManager.GetCelerityOutlineMaterial();
            if (materialAsset == null)
            {
                return;
            }

            // The material is cloned so that opacity and animation changes stay on this avatar and
            // never reach the shared asset.
            overlayMaterial = new Material(materialAsset);
            overlayMaterial.name = materialAsset.name + " RTI Runtime";
            overlayMaterial.hideFlags = HideFlags.HideAndDontSave;

            // A fallback for when Update initializes the component before any Refresh has set the
            // start time.
            if (animationStartedAtTime <= 0f)
            {
                animationStartedAtTime = Time.time;
            }

            RtiPlayerOutlineMaterialUtility.ConfigureRuntimeMaterial(overlayMaterial);
            // The overlay starts invisible, so it does not flash at full opacity before the
            // fade-in.
            RtiPlayerOutlineMaterialUtility.ApplyPresentationOpacity(overlayMaterial, 0f);

            overlayCollection = new RtiOutlineOverlayRendererCollection(
                overlayMaterial,
                "RTI Celerity Outline Overlay");
            // Reconciled once right away, then on the interval checked in Update.
            overlayCollection.Reconcile(this);
            nextRendererReconcileTime = Time.time + RendererReconcileIntervalSeconds;

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI Celerity outline overlay initialized." +
                    "\n  Object: " + gameObject.name +
                    "\n  Trigger ID: " + triggerId +
                    "\n  Source: " + source +
                    "\n  Renderer count: " + overlayCollection.Count);
            }
        }
    }
}
