/*
 * Shows a timed outline overlay on player avatars for the "booncloudstrider" effect, matched
 * without regard to case. Requests come for the local player, for a list of resolved targets, or
 * from the network as a separated list of actor numbers. A network target without a found avatar
 * is polled by a coroutine on a hidden, scene-persistent host object until the duration runs out.
 * Every path ends in ApplyVisualToAvatar, which adds or reuses one
 * RtiCloudstriderOutlineOverlayController per avatar and refreshes it. Each controller clones the
 * shared material, which is loaded at most once, fades its opacity in and out, and removes itself
 * after expiry or when the avatar is dead or invalid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// The static fields are shared by all requests: one host object, one material load attempt and
    /// one missing-material warning for the whole process.
    /// </summary>
    internal static class RtiCloudstriderOutlineVisualManager
    {
        private const string EffectKey = "booncloudstrider";
        private const string MaterialAssetName = "RTI_WhiteOutline";
        private const string RuntimeObjectName = "RTI Cloudstrider Outline Runtime";

        /// <summary>
        /// Built lazily by EnsureRuntime, hidden from the hierarchy, and kept across scene loads so
        /// that pending retries survive them.
        /// </summary>
        private static GameObject runtimeObject;
        private static Material cachedOverlayMaterial;
        /// <summary>
        /// Set before the first load, so a failed load is not attempted again. Nothing here clears
        /// it, so later calls return null.
        /// </summary>
        private static bool attemptedMaterialLoad;
        /// <summary>
        /// Keeps the missing-material warning to one log entry.
        /// </summary>
        private static bool loggedMissingMaterial;

        public static bool IsCloudstriderEffect(string effectKey)
        {
            // An ordinal comparison that ignores case, so "BoonCloudstrider" matches too. A null
            // key gives false.
            return string.Equals(effectKey, EffectKey, StringComparison.OrdinalIgnoreCase);
        }

        public static void ApplyPresentationForLocalPlayer(
            float duration,
            string user,
            string triggerId,
            string source)
        {
            // Touches only the local avatar. The duration is clamped to at least 0.1 s inside
            // ApplyVisualToAvatar.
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
            // A null or empty target list is a no-op and does not create the host object.
            if (targets == null || targets.Count == 0)
            {
                return;
            }

            EnsureRuntime();

            // The clamp means zero or negative durations still show briefly. For example, 0
            // becomes 0.1 s.
            float appliedDuration = Mathf.Max(0.1f, duration);
            foreach (RtiTargetPlayerInfo target in targets)
            {
                // Targets without an avatar are skipped, not retried. Only the network path waits
                // for avatars.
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
            // Any other effect key is ignored here, so a caller can pass every networked effect to
            // this method.
            if (!IsCloudstriderEffect(effectKey))
            {
                return;
            }

            EnsureRuntime();

            List<int> actorNumbers = ParseActorNumberCsv(targetActorNumbersCsv);
            // With no usable actor numbers, single-player outlines the local avatar right away,
            // and multiplayer drops the request.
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

            // One coroutine per actor, so an avatar that spawns late does not delay the rest.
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

        public static Material GetCloudstriderOutlineMaterial()
        {
            if (cachedOverlayMaterial != null)
            {
                return cachedOverlayMaterial;
            }

            // The load is attempted once at most. Afterwards callers get the cached material or,
            // after a failure, null.
            if (attemptedMaterialLoad)
            {
                return null;
            }

            attemptedMaterialLoad = true;

            // An exception from the asset loader is handled like a missing asset.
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
                    "RTI Cloudstrider outline material could not be loaded from rti_assets: " +
                    MaterialAssetName);
            }

            // This returns the shared asset. Each overlay controller clones it before editing any
            // of its properties.
            return cachedOverlayMaterial;
        }

        private static void EnsureRuntime()
        {
            // Unity's == operator treats a destroyed object as null, so a destroyed host is
            // created again here.
            if (runtimeObject != null)
            {
                return;
            }

            // Coroutines need a MonoBehaviour, so this hidden object carries one.
            // DontDestroyOnLoad keeps it across scene changes.
            runtimeObject = new GameObject(RuntimeObjectName);
            runtimeObject.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(runtimeObject);
            runtimeObject.AddComponent<RtiCloudstriderOutlineRuntimeController>();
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

            // The host component is found again and added back if it is missing, so the coroutine
            // always has a host.
            RtiCloudstriderOutlineRuntimeController controller =
                runtimeObject.GetComponent<RtiCloudstriderOutlineRuntimeController>();
            if (controller == null)
            {
                controller = runtimeObject.AddComponent<RtiCloudstriderOutlineRuntimeController>();
            }

            // The coroutine runs on the persistent host object, independent of any avatar object.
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
            // The deadline is fixed at the start. For example, a duration of 6 started at t=40
            // stops polling at t=46.
            float endTime = Time.time + Mathf.Max(0.1f, duration);

            bool loggedMissingAvatar = false;
            while (Time.time < endTime)
            {
                PlayerAvatar targetAvatar = FindPlayerAvatarByActorNumber(actorNumber);
                if (targetAvatar != null)
                {
                    // Passes on only the time left. Found at t=41.5 with an end of 46, the avatar
                    // gets 4.5 s, which is clamped to at least 0.1 s.
                    ApplyVisualToAvatar(
                        targetAvatar,
                        Mathf.Max(0.1f, endTime - Time.time),
                        triggerId,
                        source);
                    // The coroutine ends after the first successful apply and does not track the
                    // avatar afterwards.
                    yield break;
                }

                // The wait is logged once per coroutine, and only when extended logging is
                // enabled.
                if (!loggedMissingAvatar && Plugin.ExtendedLogging.Value)
                {
                    loggedMissingAvatar = true;
                    Plugin.Log.LogInfo(
                        "RTI Cloudstrider outline presentation is waiting for target player avatar." +
                        "\n  Actor: " + actorNumber +
                        "\n  User: " + user +
                               "\n  Trigger ID: " + triggerId +
                               "\n  Source: " + source);
                }

                // Polls four times a second. If the avatar never shows up, the loop ends quietly
                // at the deadline.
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
            // of adding another.
            RtiCloudstriderOutlineOverlayController controller =
                avatar.GetComponent<RtiCloudstriderOutlineOverlayController>();
            if (controller == null)
            {
                controller = avatar.gameObject.AddComponent<RtiCloudstriderOutlineOverlayController>();
            }

            controller.Refresh(
                Mathf.Max(0.1f, duration),
                triggerId,
                source);
        }

        private static PlayerAvatar FindPlayerAvatarByActorNumber(int actorNumber)
        {
            // A zero or negative number means the local avatar, but only when not in multiplayer.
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

            // Commas, semicolons, pipes and spaces all separate numbers. Empty pieces are removed.
            string[] parts = value.Split(
                new[] { ',', ';', '|', ' ' },
                StringSplitOptions.RemoveEmptyEntries);

            // For example, "7|7, -2;9" splits into 7, 7, -2 and 9 and gives [7, 9].
            foreach (string text in parts)
            {
                if (!int.TryParse(text.Trim(), out int actorNumber))
                {
                    continue;
                }

                // Numbers that are not positive and repeats are skipped. First-seen order is kept,
                // so each actor gets at most one coroutine per message.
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
            // as multiplayer, and if that also throws the result is false.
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
        /// An empty component that exists only to give StartCoroutine a MonoBehaviour to run on.
        /// </summary>
        private sealed class RtiCloudstriderOutlineRuntimeController : MonoBehaviour
        {
        }
    }

    /// <summary>
    /// A per-avatar component that owns one material clone and one renderer collection. It stays
    /// until the fade-out after expiry ends or the avatar becomes dead or invalid.
    /// </summary>
    internal sealed class RtiCloudstriderOutlineOverlayController : MonoBehaviour
    {
        /// <summary>
        /// Sets the minimum gap between renderer reconciles. The collection's Update still runs
        /// every frame.
        /// </summary>
        private const float RendererReconcileIntervalSeconds = 1f;

        private Material overlayMaterial;
        private RtiOutlineOverlayRendererCollection overlayCollection;
        /// <summary>
        /// An absolute Time.time deadline that starts at 0. Refresh can only push it later.
        /// </summary>
        private float expireAtTime;
        private float nextRendererReconcileTime;
        private float animationStartedAtTime;
        /// <summary>
        /// Set only when it is 0 or less and never cleared, so the fade-in timing starts once per
        /// component.
        /// </summary>
        private float presentationStartedAtTime;
        private float presentationOpacity;
        private string triggerId = "";
        private string source = "";
        private bool initialized;

        public void Refresh(float duration, string refreshedTriggerId, string refreshedSource)
        {
            // The expiry never shrinks. At t=30 with an expiry of 35, a 2 s refresh keeps 35,
            // while a 10 s refresh moves it to 40.
            expireAtTime = Mathf.Max(expireAtTime, Time.time + Mathf.Max(0.1f, duration));
            triggerId = refreshedTriggerId ?? "";
            source = refreshedSource ?? "";
            // Each refresh restarts the animation clock that Update passes to the material.
            animationStartedAtTime = Time.time;

            if (presentationStartedAtTime <= 0f)
            {
                presentationStartedAtTime = Time.time;
                presentationOpacity = 0f;
            }

            // The first Refresh initializes the component. Later refreshes also reset the
            // animation time on the material.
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
            // Handles a component added without a Refresh call. Initialize runs once, even if the
            // material load fails.
            if (!initialized)
            {
                Initialize();
            }

            PlayerAvatar avatar = GetComponent<PlayerAvatar>();
            // Removing the component here also triggers OnDestroy, which frees the clone and the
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

            // Removal needs both the expiry and an opacity of 0.001 or less, so the fade-out plays
            // to the end before the component goes.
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
            // alone.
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
            // controller then draws nothing but still expires normally.
            initialized = true;

            Material materialAsset = RtiCloudstriderOutlineVisualManager.GetCloudstriderOutlineMaterial();
            if (materialAsset == null)
            {
                return;
            }

            // The material is cloned so this avatar's opacity and animation changes never alter
            // the shared asset or other avatars.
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
            // The overlay starts invisible, so nothing flashes at full opacity before the fade-in.
            RtiPlayerOutlineMaterialUtility.ApplyPresentationOpacity(overlayMaterial, 0f);

            overlayCollection = new RtiOutlineOverlayRendererCollection(
                overlayMaterial,
                "RTI Cloudstrider Outline Overlay");
            // Reconciled once right away, then on the interval checked in Update.
            overlayCollection.Reconcile(this);
            nextRendererReconcileTime = Time.time + RendererReconcileIntervalSeconds;

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI Cloudstrider outline overlay initialized." +
                    "\n  Object: " + gameObject.name +
                    "\n  Trigger ID: " + triggerId +
                    "\n  Source: " + source +
                    "\n  Renderer count: " + overlayCollection.Count);
            }
        }
    }
}
