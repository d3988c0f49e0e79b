/*
 * Maps an effect key to an outline material and display name, then adds or refreshes the overlay
 * controller on the targeted player avatars. There are three entry points: the local player, an
 * explicit target list, and a network message that carries actor numbers as text. When a network
 * target's avatar is not found yet, a coroutine polls for it every 0.25 s until the effect's
 * duration runs out. These coroutines run on a hidden runtime object that survives scene loads.
 * Each material name is loaded once and cached, and a failed load is remembered so it is not
 * attempted again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using RepoTwitchIntegration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RepoTwitchIntegration
{
    internal static class RtiEventPlayerOutlineVisualManager
    {
        private const string RuntimeObjectName = "RTI Event Player Outline Runtime";

        /// <summary>
        /// Holds the loaded materials shared by all effects; the overlay controller works on its
        /// own copies.
        /// </summary>
        private static readonly Dictionary<string, Material> CachedMaterials = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds every name whose load was tried, whether it worked or not. A name in this set
        /// whose cached material has become null is also not loaded again.
        /// </summary>
        private static readonly HashSet<string> AttemptedMaterialLoads = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Created lazily by EnsureRuntime and kept across scene loads.
        /// </summary>
        private static GameObject runtimeObject;

        /// <summary>
        /// Empty behaviour that exists only so static code has something to run coroutines on.
        /// </summary>
        private sealed class RtiEventPlayerOutlineRuntimeController : MonoBehaviour
        {
        }

        /// <summary>
        /// Returns without effect for an unknown key or when there is no local avatar instance.
        /// </summary>
        public static void ApplyPresentationForLocalPlayer(string effectKey, float duration, string user, string triggerId, string source)
        {
            if (!TryResolveEffect(effectKey, out string normalizedEffectKey, out string materialAssetName, out string displayName))
            {
                return;
            }

            PlayerAvatar avatar = PlayerAvatar.instance;
            if (avatar == null)
            {
                return;
            }

            ApplyVisualToAvatar(avatar, normalizedEffectKey, materialAssetName, displayName, duration, triggerId, source);
        }

        public static void ApplyPresentationForTargets(string effectKey, float duration, List<RtiTargetPlayerInfo> targets, string user, string triggerId, string source)
        {
            // A null or empty target list does nothing. Entries with no info or no avatar are
            // skipped individually.
            if (!TryResolveEffect(effectKey, out string normalizedEffectKey, out string materialAssetName, out string displayName) || targets == null || targets.Count == 0)
            {
                return;
            }

            foreach (RtiTargetPlayerInfo target in targets)
            {
                if (target == null || target.Avatar == null)
                {
                    continue;
                }

                ApplyVisualToAvatar(target.Avatar, normalizedEffectKey, materialAssetName, displayName, duration, triggerId, source);
            }
        }

        public static void ApplyPresentationFromNetwork(string effectKey, float duration, string targetActorNumbersCsv, string user, string triggerId, string source)
        {
            if (!TryResolveEffect(effectKey, out string normalizedEffectKey, out string materialAssetName, out string displayName))
            {
                return;
            }

            // Creates the runtime here even on paths that start no retry coroutine.
            EnsureRuntime();

            List<int> actorNumbers = ParseActorNumberCsv(targetActorNumbersCsv);
            // With no valid actor numbers, the local avatar is used only in single-player. In
            // multiplayer, nothing is applied.
            if (actorNumbers.Count == 0)
            {
                if (!IsMultiplayer() && PlayerAvatar.instance != null)
                {
                    ApplyVisualToAvatar(PlayerAvatar.instance, normalizedEffectKey, materialAssetName, displayName, duration, triggerId, source);
                }

                return;
            }

            // One coroutine starts per actor even if the avatar already exists. In that case its
            // first pass applies the effect at once.
            foreach (int actorNumber in actorNumbers)
            {
                StartPresentationRetry(actorNumber, normalizedEffectKey, materialAssetName, displayName, duration, user, triggerId, source);
            }
        }

        public static Material GetMaterial(string materialAssetName)
        {
            if (string.IsNullOrWhiteSpace(materialAssetName))
            {
                return null;
            }

            // Trimmed here; the cache and attempt set compare names without regard to case.
            string normalized = materialAssetName.Trim();
            if (CachedMaterials.TryGetValue(normalized, out Material cached) && cached != null)
            {
                return cached;
            }

            if (AttemptedMaterialLoads.Contains(normalized))
            {
                return null;
            }

            // Marked before loading, so a failed load is also recorded and later calls return null
            // at the check above.
            AttemptedMaterialLoads.Add(normalized);
            Material loaded = RepoAssets.LoadAssetExact<Material>(normalized);
            if (loaded == null)
            {
                Plugin.Log.LogWarning($"RTI event player outline material could not be loaded from rti_assets: {normalized}");
                return null;
            }

            CachedMaterials[normalized] = loaded;
            return loaded;
        }

        private static bool TryResolveEffect(string effectKey, out string normalizedEffectKey, out string materialAssetName, out string displayName)
        {
            // Unknown keys return false with empty material and display name.
            normalizedEffectKey = (effectKey ?? "").Trim().ToLowerInvariant();
            materialAssetName = "";
            displayName = "";

            switch (normalizedEffectKey)
            {
                case "eventdiscombobulate":
                    materialAssetName = "RTI_RedOutlineTop";
                    displayName = "Discombobulate";
                    return true;

                case "eventgrenadepoop":
                // The prefixed key is rewritten to "eventgrenadepoop", so both spellings share one
                // state in the overlay controller.
                case "rtistatus_eventgrenadepoop":
                    normalizedEffectKey = "eventgrenadepoop";
                    materialAssetName = "RTI_RedOutlineBottomFast";
                    displayName = "Grenadepoop";
                    return true;

                case "eventspeed":
                    materialAssetName = "RTI_RedOutlineTopFast";
                    displayName = "PlayerSpeed";
                    return true;

                default:
                    return false;
            }
        }

        private static void EnsureRuntime()
        {
            // Returns at once when the object already exists. If Unity has destroyed the object,
            // it compares null and is created again.
            if (runtimeObject != null)
            {
                return;
            }

            runtimeObject = new GameObject(RuntimeObjectName);
            runtimeObject.hideFlags = HideFlags.HideAndDontSave;
            // Keeps the object, and its coroutines, alive across scene loads.
            Object.DontDestroyOnLoad(runtimeObject);
            runtimeObject.AddComponent<RtiEventPlayerOutlineRuntimeController>();
        }

        private static void StartPresentationRetry(int actorNumber, string normalizedEffectKey, string materialAssetName, string displayName, float duration, string user, string triggerId, string source)
        {
            EnsureRuntime();
            if (runtimeObject == null)
            {
                return;
            }

            RtiEventPlayerOutlineRuntimeController runtime = runtimeObject.GetComponent<RtiEventPlayerOutlineRuntimeController>();
            // Adds the host component again if it has gone missing.
            if (runtime == null)
            {
                runtime = runtimeObject.AddComponent<RtiEventPlayerOutlineRuntimeController>();
            }

            runtime.StartCoroutine(ApplyPresentationForActorCoroutine(actorNumber, normalizedEffectKey, materialAssetName, displayName, Mathf.Max(0.1f, duration), user, triggerId, source));
        }

        private static IEnumerator ApplyPresentationForActorCoroutine(int actorNumber, string normalizedEffectKey, string materialAssetName, string displayName, float duration, string user, string triggerId, string source)
        {
            // The retry window equals the effect duration. For example, a 3 s effect allows about
            // 12 polls at 0.25 s intervals.
            float endTime = Time.time + Mathf.Max(0.1f, duration);
            bool loggedMissingAvatar = false;

            while (Time.time < endTime)
            {
                PlayerAvatar targetAvatar = FindPlayerAvatarByActorNumber(actorNumber);
                if (targetAvatar != null)
                {
                    // Passes only the time left in the window. An avatar found after 1 s of a 3 s
                    // effect gets about 2 s, and never less than 0.1 s.
                    ApplyVisualToAvatar(targetAvatar, normalizedEffectKey, materialAssetName, displayName, Mathf.Max(0.1f, endTime - Time.time), triggerId, source);
                    yield break;
                }

                // Logged at most once per coroutine, only when extended logging is on.
                if (!loggedMissingAvatar && Plugin.ExtendedLogging.Value)
                {
                    loggedMissingAvatar = true;
                    Plugin.Log.LogInfo(
                        "RTI event player outline presentation is waiting for target player avatar.\n" +
                        "  Effect: " + displayName + "\n" +
                        "  Actor: " + actorNumber + "\n" +
                        "  User: " + user + "\n" +
                        "  Trigger ID: " + triggerId + "\n" +
                        "  Source: " + source);
                }

                // If the window ends without finding an avatar, the coroutine ends without
                // applying anything or logging.
                yield return new WaitForSeconds(0.25f);
            }
        }

        private static void ApplyVisualToAvatar(PlayerAvatar avatar, string normalizedEffectKey, string materialAssetName, string displayName, float duration, string triggerId, string source)
        {
            if (avatar == null)
            {
                return;
            }

            // One controller per avatar holds every active effect key, so different outlines can
            // run at the same time.
            RtiEventPlayerOutlineOverlayController overlay = avatar.GetComponent<RtiEventPlayerOutlineOverlayController>();
            if (overlay == null)
            {
                overlay = avatar.gameObject.AddComponent<RtiEventPlayerOutlineOverlayController>();
            }

            overlay.Refresh(normalizedEffectKey, materialAssetName, displayName, Mathf.Max(0.1f, duration), triggerId, source);
        }

        private static PlayerAvatar FindPlayerAvatarByActorNumber(int actorNumber)
        {
            if (actorNumber <= 0)
            {
                // Non-positive actor numbers mean the local avatar, and only in single-player.
                return IsMultiplayer() ? null : PlayerAvatar.instance;
            }

            // Linear search of all resolved players; the first player with a live avatar and a
            // matching actor number wins.
            List<RtiTargetPlayerInfo> players = RtiTargetPlayerResolver.GetAllPlayers();
            foreach (RtiTargetPlayerInfo player in players)
            {
                if (player != null && player.Avatar != null && player.ActorNumber == actorNumber)
                {
                    return player.Avatar;
                }
            }

            return null;
        }

        /// <summary>
        /// Splits on commas, semicolons, pipes and spaces, then drops entries that are not numbers,
        /// are zero or less, or repeat, keeping first-seen order. For example, "3, 5;3|x|-1"
        /// becomes [3, 5].
        /// </summary>
        private static List<int> ParseActorNumberCsv(string value)
        {
            List<int> actorNumbers = new List<int>();
            if (string.IsNullOrWhiteSpace(value))
            {
                return actorNumbers;
            }

            string[] parts = value.Split(new[] { ',', ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                if (int.TryParse(part.Trim(), out int actorNumber) && actorNumber > 0 && !actorNumbers.Contains(actorNumber))
                {
                    actorNumbers.Add(actorNumber);
                }
            }

            return actorNumbers;
        }

        private static bool IsMultiplayer()
        {
            // Asks the game first. If that throws, it falls back to Photon room state, and if that
            // also throws, it reports single-player.
            try
            {
                return SemiFunc.IsMultiplayer();
            }
            catch
            {
            }

            try
            {
                return PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null;
            }
            catch
            {
                return false;
            }
        }
    }
}
