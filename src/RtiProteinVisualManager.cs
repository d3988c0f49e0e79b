/*
 * Starts the protein visual on player avatars by adding or refreshing two per-avatar components,
 * an overlay controller and a scale controller, with the same duration, trigger ID and source.
 * Callers can target the local player, a list of resolved targets, or actor numbers received over
 * the network. For actor numbers, a coroutine on a hidden runtime object that persists across
 * scene loads polls every quarter second until the avatar appears or the duration runs out. The
 * overlay material is loaded once through RepoAssets and cached; a failed load is warned about
 * once and never retried.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace RepoTwitchIntegration;

internal static class RtiProteinVisualManager
{
    /// <summary>
    /// Compared case-insensitively by IsProteinEffect.
    /// </summary>
    private const string EffectKey = "boonprotein";
    private const string MaterialAssetName = "RTI_GreenOutline";
    private const string RuntimeObjectName = "RTI Protein Visual Runtime";

    /// <summary>
    /// Created lazily by EnsureRuntime, it survives scene loads and hosts the retry coroutines,
    /// since a static class cannot start coroutines itself.
    /// </summary>
    private static GameObject? runtimeObject;
    private static Material? cachedOverlayMaterial;
    /// <summary>
    /// Set on the first load attempt, so a failed load is not retried. loggedMissingMaterial limits
    /// the warning to a single message.
    /// </summary>
    private static bool attemptedMaterialLoad;
    private static bool loggedMissingMaterial;

    public static bool IsProteinEffect(string? effectKey)
    {
        return string.Equals(effectKey, EffectKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Does nothing when there is no local avatar.
    /// </summary>
    public static void ApplyPresentationForLocalPlayer(float duration, string user, string triggerId, string source)
    {
        var avatar = PlayerAvatar.instance;
        if (avatar == null)
        {
            return;
        }

        ApplyVisualToAvatar(avatar, duration, triggerId, source);
    }

    public static void ApplyPresentationForTargets(
        float duration,
        List<RtiTargetPlayerInfo>? targets,
        string user,
        string triggerId,
        string source)
    {
        // A null or empty list is a no-op. Otherwise each valid target gets the duration clamped
        // to at least 0.1 s.
        if (targets == null || targets.Count == 0)
        {
            return;
        }

        EnsureRuntime();
        var safeDuration = Mathf.Max(0.1f, duration);
        foreach (var target in targets)
        {
            if (target == null || target.Avatar == null)
            {
                continue;
            }

            ApplyVisualToAvatar(target.Avatar, safeDuration, triggerId, source);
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
        // Other effect keys are ignored.
        if (!IsProteinEffect(effectKey))
        {
            return;
        }

        EnsureRuntime();
        var actorNumbers = ParseActorNumberCsv(targetActorNumbersCsv);
        // With no usable actor numbers, single-player falls back to the local avatar and
        // multiplayer does nothing.
        if (actorNumbers.Count == 0)
        {
            if (!IsMultiplayer() && PlayerAvatar.instance != null)
            {
                ApplyVisualToAvatar(PlayerAvatar.instance, duration, triggerId, source);
            }

            return;
        }

        foreach (var actorNumber in actorNumbers)
        {
            // Each actor gets its own coroutine, so a missing avatar does not delay the others.
            StartPresentationRetry(actorNumber, duration, user, triggerId, source);
        }
    }

    /// <summary>
    /// Returns the cached material. After a failed attempt it returns null without trying again,
    /// and an exception from the loader counts as not found.
    /// </summary>
    public static Material? GetProteinOverlayMaterial()
    {
        if (cachedOverlayMaterial != null)
        {
            return cachedOverlayMaterial;
        }

        if (attemptedMaterialLoad)
        {
            return null;
        }

        attemptedMaterialLoad = true;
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
            Plugin.Log.LogWarning("RTI Protein visual material could not be loaded from rti_assets: " + MaterialAssetName);
        }

        return cachedOverlayMaterial;
    }

    private static void EnsureRuntime()
    {
        // Unity's null check also catches a runtime object that was destroyed, so it is recreated
        // then.
        if (runtimeObject != null)
        {
            return;
        }

        runtimeObject = new GameObject(RuntimeObjectName);
        runtimeObject.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(runtimeObject);
        runtimeObject.AddComponent<RtiProteinVisualRuntimeController>();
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

        // Re-adds the host component if it is missing before starting the coroutine on it.
        var runtimeController = runtimeObject.GetComponent<RtiProteinVisualRuntimeController>();
        if (runtimeController == null)
        {
            runtimeController = runtimeObject.AddComponent<RtiProteinVisualRuntimeController>();
        }

        runtimeController.StartCoroutine(ApplyPresentationForActorCoroutine(
            actorNumber,
            Mathf.Max(0.1f, duration),
            user,
            triggerId,
            source));
    }

    /// <summary>
    /// The deadline is fixed at the start, and the avatar only gets the time that is left. With
    /// duration 10 and the avatar found after 2.5 s, the visual runs for 7.5 s. If the avatar never
    /// appears before the deadline, the coroutine ends quietly. The wait is logged once, and only
    /// with extended logging.
    /// </summary>
    private static IEnumerator ApplyPresentationForActorCoroutine(
        int actorNumber,
        float duration,
        string user,
        string triggerId,
        string source)
    {
        var endTime = Time.time + Mathf.Max(0.1f, duration);
        var loggedMissingAvatar = false;

        while (Time.time < endTime)
        {
            var targetAvatar = FindPlayerAvatarByActorNumber(actorNumber);
            if (targetAvatar != null)
            {
                ApplyVisualToAvatar(targetAvatar, Mathf.Max(0.1f, endTime - Time.time), triggerId, source);
                yield break;
            }

            if (!loggedMissingAvatar && Plugin.ExtendedLogging.Value)
            {
                loggedMissingAvatar = true;
                Plugin.Log.LogInfo(
                    "RTI Protein visual presentation is waiting for target player avatar.\n" +
                    "  Actor: " + actorNumber + "\n" +
                    "  User: " + user + "\n" +
                    "  Trigger ID: " + triggerId + "\n" +
                    "  Source: " + source);
            }

            yield return new WaitForSeconds(0.25f);
        }
    }

    /// <summary>
    /// Reuses existing components, so repeated applications refresh the effect instead of stacking
    /// components.
    /// </summary>
    private static void ApplyVisualToAvatar(PlayerAvatar avatar, float duration, string triggerId, string source)
    {
        if (avatar == null)
        {
            return;
        }

        var overlayController = avatar.GetComponent<RtiProteinMeshOverlayController>();
        if (overlayController == null)
        {
            overlayController = avatar.gameObject.AddComponent<RtiProteinMeshOverlayController>();
        }

        var safeDuration = Mathf.Max(0.1f, duration);
        overlayController.Refresh(safeDuration, triggerId, source);

        var scaleController = avatar.GetComponent<RtiProteinPlayerScaleController>();
        if (scaleController == null)
        {
            scaleController = avatar.gameObject.AddComponent<RtiProteinPlayerScaleController>();
        }

        scaleController.Refresh(safeDuration, triggerId, source);
    }

    private static PlayerAvatar? FindPlayerAvatarByActorNumber(int actorNumber)
    {
        if (actorNumber <= 0)
        {
            // A non-positive actor number means the local avatar in single-player and no avatar in
            // multiplayer.
            return IsMultiplayer() ? null : PlayerAvatar.instance;
        }

        var players = RtiTargetPlayerResolver.GetAllPlayers();
        foreach (var player in players)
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

    private static List<int> ParseActorNumberCsv(string? value)
    {
        var result = new List<int>();
        if (string.IsNullOrWhiteSpace(value))
        {
            return result;
        }

        // Accepts commas, semicolons, pipes or spaces as separators. It skips non-numbers,
        // non-positive values and repeats, and keeps first-seen order: "3, 5;x|3 -1" yields [3,
        // 5].
        var parts = value.Split(new[] { ',', ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            if (!int.TryParse(part.Trim(), out var actorNumber))
            {
                continue;
            }

            if (actorNumber > 0 && !result.Contains(actorNumber))
            {
                result.Add(actorNumber);
            }
        }

        return result;
    }

    private static bool IsMultiplayer()
    {
        // Falls back to Photon's room state if the game's check throws, and to false if that
        // throws too.
        try
        {
            return SemiFunc.IsMultiplayer();
        }
        catch
        {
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

    /// <summary>
    /// Has no behaviour of its own; it only serves as the host for StartCoroutine.
    /// </summary>
    private sealed class RtiProteinVisualRuntimeController : MonoBehaviour
    {
    }
}
