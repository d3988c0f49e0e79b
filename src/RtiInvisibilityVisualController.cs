/*
 * Swaps the mesh and skinned-mesh renderers of a player avatar onto copies of an invisibility
 * material, turns their shadows off, animates those copies every frame, and writes the original
 * materials and shadow settings back when the component is destroyed. Refresh extends the expiry
 * and restarts the animation clock. Update advances the presentation opacity through
 * RtiPlayerOutlineMaterialUtility, rescans once per second for renderers that appeared later, and
 * destroys the component once it has expired and faded out. rendererStates and rendererInstanceIds
 * change together, so a tracked renderer is never swapped twice. On the local viewer's own avatar
 * the component restores everything and removes itself.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

#pragma warning disable CA1416, CA2102, CS0618, CS4014

namespace RepoTwitchIntegration;

internal sealed class RtiInvisibilityVisualController : MonoBehaviour
{
    /// <summary>
    /// One entry per swapped renderer, holding what is needed to undo the swap.
    /// </summary>
    private readonly List<RendererState> rendererStates = new();
    /// <summary>
    /// Instance IDs of the renderers in rendererStates; ReconcileRenderers checks this set to skip
    /// renderers it has already swapped.
    /// </summary>
    private readonly HashSet<int> rendererInstanceIds = new();
    /// <summary>
    /// Time.time at which the effect ends. Refresh only moves it later, and the component stays
    /// past it until opacity has faded out.
    /// </summary>
    private float expireAtTime;
    private float nextRendererReconcileTime;
    private float animationStartedAtTime;
    /// <summary>
    /// Zero means the fade-in has not started. Only the first Refresh sets it, so later refreshes
    /// do not restart the fade-in.
    /// </summary>
    private float presentationStartedAtTime;
    private float presentationOpacity;
    private bool initialized;
    private string triggerId = "";
    private string source = "";

    /// <summary>
    /// Seconds between rescans for renderers added after initialization.
    /// </summary>
    private const float RendererReconcileIntervalSeconds = 1.0f;
    /// <summary>
    /// Runtime materials get at least this render queue, which is past Unity's Transparent queue of
    /// 3000.
    /// </summary>
    private const int MinimumRenderQueue = 3050;

    /// <summary>
    /// Max keeps the later of the current expiry and now + duration, so a short refresh never cuts
    /// an active effect short. With expiry at 20 and a call at t=12, duration 5 leaves 20 and
    /// duration 10 gives 22. A duration below 0.1 counts as 0.1.
    /// </summary>
    public void Refresh(float duration, string refreshedTriggerId, string refreshedSource)
    {
        expireAtTime = Mathf.Max(expireAtTime, Time.time + Mathf.Max(0.1f, duration));
        triggerId = refreshedTriggerId ?? "";
        source = refreshedSource ?? "";
        animationStartedAtTime = Time.time;

        // The local viewer's own avatar never keeps this visual. Anything already swapped is put
        // back before the component removes itself.
        if (RtiPlayerVisualRendererResolver.IsLocalViewerAvatar(this))
        {
            RestoreRenderers();
            Destroy(this);
            return;
        }

        if (presentationStartedAtTime <= 0f)
        {
            presentationStartedAtTime = Time.time;
            presentationOpacity = 0f;
        }

        // Later refreshes only restart the material animation; the periodic rescan in Update picks
        // up any new renderers.
        if (initialized)
        {
            ResetRuntimeMaterialAnimationTimes();
            return;
        }

        Initialize();
    }

    private void Update()
    {
        if (RtiPlayerVisualRendererResolver.IsLocalViewerAvatar(this))
        {
            RestoreRenderers();
            Destroy(this);
            return;
        }

        if (!initialized)
        {
            // Covers the case where Update runs before any Refresh has initialized the component.
            Initialize();
        }

        var avatar = GetComponent<PlayerAvatar>();
        // A dead or invalid avatar ends the effect; OnDestroy then restores the renderers.
        if (RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(avatar))
        {
            Destroy(this);
            return;
        }

        presentationOpacity = RtiPlayerOutlineMaterialUtility.AdvancePresentationOpacity(
            presentationOpacity,
            presentationStartedAtTime,
            expireAtTime);

        // Ending needs both conditions, expiry reached and opacity at or below 0.001, so the
        // component stays alive while the opacity is still above zero after expiry.
        if (Time.time >= expireAtTime && presentationOpacity <= 0.001f)
        {
            Destroy(this);
            return;
        }

        // Runs before the rescan and the frame update, so neither touches entries whose renderer
        // has been destroyed.
        UpdateRendererStates();

        if (Time.time >= nextRendererReconcileTime)
        {
            nextRendererReconcileTime = Time.time + RendererReconcileIntervalSeconds;
            ReconcileRenderers();
        }

        ApplyVisualFrame();
    }

    /// <summary>
    /// Every way the component goes away passes through here, including the Destroy calls above, so
    /// swapped renderers always get their originals back.
    /// </summary>
    private void OnDestroy()
    {
        RestoreRenderers();
    }

    private void Initialize()
    {
        initialized = true;
        // Initialize does a scan itself, so the next one is scheduled a full interval later.
        nextRendererReconcileTime = Time.time + RendererReconcileIntervalSeconds;
        ReconcileRenderers();
        ApplyVisualFrame();

        if (Plugin.ExtendedLogging.Value)
        {
            Plugin.Log.LogInfo(
                "RTI Invisibility visual controller initialized.\n" +
                "  Object: " + gameObject.name + "\n" +
                "  Trigger ID: " + triggerId + "\n" +
                "  Source: " + source + "\n" +
                "  Renderer count: " + rendererStates.Count);
        }
    }

    /// <summary>
    /// For each resolved renderer that is not skipped and not yet tracked, this builds one runtime
    /// copy of the invisibility material per slot. It records the original materials and shadow
    /// settings, then swaps them. If there is no source material, it does nothing and the next
    /// rescan tries again.
    /// </summary>
    private void ReconcileRenderers()
    {
        var sourceMaterial = RtiInvisibilityManager.GetInvisibilityVisualMaterial();
        if (sourceMaterial == null)
        {
            return;
        }

        var renderers = RtiPlayerVisualRendererResolver.ResolveForInvisibility(this);

        foreach (var renderer in renderers)
        {
            if (renderer == null || ShouldSkipRenderer(renderer))
            {
                continue;
            }

            var rendererId = renderer.GetInstanceID();
            if (rendererInstanceIds.Contains(rendererId))
            {
                continue;
            }

            var originalMaterials = renderer.sharedMaterials ?? Array.Empty<Material>();
            // Skipped because a renderer without slots would get no runtime materials.
            if (originalMaterials.Length == 0)
            {
                continue;
            }

            // One copy per original slot keeps the slot count unchanged, so every submesh draws
            // with the invisibility material.
            var runtimeMaterials = new Material[originalMaterials.Length];
            for (var i = 0; i < originalMaterials.Length; i++)
            {
                var runtimeMaterial = new Material(sourceMaterial);
                runtimeMaterial.name = sourceMaterial.name + " RTI Invisibility Runtime";
                // HideAndDontSave keeps the copies out of the hierarchy and out of scene saves, so
                // RemoveRendererStateAt destroys them explicitly.
                runtimeMaterial.hideFlags = HideFlags.HideAndDontSave;
                ConfigureRuntimeMaterial(runtimeMaterial);
                runtimeMaterials[i] = runtimeMaterial;
            }

            var state = new RendererState
            {
                Renderer = renderer,
                RendererInstanceId = rendererId,
                OriginalSharedMaterials = originalMaterials,
                RuntimeMaterials = runtimeMaterials,
                OriginalShadowCastingMode = renderer.shadowCastingMode,
                OriginalReceiveShadows = renderer.receiveShadows
            };

            rendererStates.Add(state);
            rendererInstanceIds.Add(rendererId);

            renderer.sharedMaterials = runtimeMaterials;
            // Shadow casting and receiving stay off while the renderer is swapped. The values
            // saved in the state above are written back on restore.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }
    }

    /// <summary>
    /// True for anything that is not a mesh or skinned mesh renderer. Also true when the lowercased
    /// transform path names one of the RTI outline overlays, the climb stick, or a nameplate, UI,
    /// canvas or status part. The substring checks match anywhere in the path; token matching is
    /// left to PathContainsToken.
    /// </summary>
    private static bool ShouldSkipRenderer(Renderer? renderer)
    {
        if (renderer == null || renderer.gameObject == null)
        {
            return true;
        }

        if (renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer)
        {
            return true;
        }

        var path = RtiPlayerOutlineMaterialUtility.BuildTransformPath(renderer.transform).ToLowerInvariant();
        if (path.IndexOf("rti protein outline overlay", StringComparison.OrdinalIgnoreCase) >= 0 ||
            path.IndexOf("rti cloudstrider outline overlay", StringComparison.OrdinalIgnoreCase) >= 0 ||
            path.IndexOf("rti celerity outline overlay", StringComparison.OrdinalIgnoreCase) >= 0 ||
            path.IndexOf("rti player outline overlay", StringComparison.OrdinalIgnoreCase) >= 0 ||
            path.IndexOf("climb stick", StringComparison.OrdinalIgnoreCase) >= 0 ||
            RtiPlayerOutlineMaterialUtility.PathContainsToken(path, "nameplate") ||
            RtiPlayerOutlineMaterialUtility.PathContainsToken(path, "ui") ||
            RtiPlayerOutlineMaterialUtility.PathContainsToken(path, "canvas"))
        {
            return true;
        }

        return RtiPlayerOutlineMaterialUtility.PathContainsToken(path, "status");
    }

    private void UpdateRendererStates()
    {
        // Iterates backwards so RemoveAt does not shift entries that have not been visited yet.
        for (var index = rendererStates.Count - 1; index >= 0; index--)
        {
            var state = rendererStates[index];
            if (state == null || state.Renderer == null)
            {
                // Nothing is restored on a destroyed renderer, but its runtime materials are still
                // destroyed.
                RemoveRendererStateAt(index, restoreRenderer: false);
            }
        }
    }

    /// <summary>
    /// Pushes the animation start time and the current opacity into every runtime material each
    /// frame.
    /// </summary>
    private void ApplyVisualFrame()
    {
        foreach (var state in rendererStates)
        {
            if (state == null || state.RuntimeMaterials == null)
            {
                continue;
            }

            foreach (var runtimeMaterial in state.RuntimeMaterials)
            {
                RtiPlayerOutlineMaterialUtility.UpdateRuntimeAnimationTime(runtimeMaterial, animationStartedAtTime);
                RtiPlayerOutlineMaterialUtility.ApplyPresentationOpacity(runtimeMaterial, presentationOpacity);
            }
        }
    }

    private static void ConfigureRuntimeMaterial(Material? runtimeMaterial)
    {
        if (runtimeMaterial == null)
        {
            return;
        }

        RtiPlayerOutlineMaterialUtility.ConfigureRuntimeMaterial(runtimeMaterial);
        // Only raises the queue: a material at 2000 becomes 3050, and one at 3100 stays at 3100.
        runtimeMaterial.renderQueue = Mathf.Max(MinimumRenderQueue, runtimeMaterial.renderQueue);
        runtimeMaterial.enableInstancing = true;
    }

    private void ResetRuntimeMaterialAnimationTimes()
    {
        foreach (var state in rendererStates)
        {
            if (state == null || state.RuntimeMaterials == null)
            {
                continue;
            }

            foreach (var runtimeMaterial in state.RuntimeMaterials)
            {
                RtiPlayerOutlineMaterialUtility.ResetRuntimeAnimationTime(runtimeMaterial);
            }
        }
    }

    /// <summary>
    /// Removes the entry and its ID, optionally writes back the original materials and shadow
    /// settings, and then destroys the runtime materials. An out-of-range index is ignored.
    /// </summary>
    private void RemoveRendererStateAt(int index, bool restoreRenderer)
    {
        if (index < 0 || index >= rendererStates.Count)
        {
            return;
        }

        var state = rendererStates[index];
        rendererStates.RemoveAt(index);

        if (state == null)
        {
            return;
        }

        rendererInstanceIds.Remove(state.RendererInstanceId);

        if (state.Renderer != null)
        {
            if (restoreRenderer)
            {
                try
                {
                    state.Renderer.sharedMaterials = state.OriginalSharedMaterials ?? Array.Empty<Material>();
                    state.Renderer.shadowCastingMode = state.OriginalShadowCastingMode;
                    state.Renderer.receiveShadows = state.OriginalReceiveShadows;
                }
                catch
                {
                }
            }
        }

        foreach (var runtimeMaterial in state.RuntimeMaterials ?? Array.Empty<Material>())
        {
            if (runtimeMaterial != null)
            {
                Destroy(runtimeMaterial);
            }
        }
    }

    private void RestoreRenderers()
    {
        // Iterates backwards so each removal leaves the remaining indexes valid.
        for (var index = rendererStates.Count - 1; index >= 0; index--)
        {
            RemoveRendererStateAt(index, restoreRenderer: true);
        }

        // Also clears any IDs whose state entry was null and so was skipped by
        // RemoveRendererStateAt.
        rendererInstanceIds.Clear();
    }

    /// <summary>
    /// Snapshot of one renderer's original materials and shadow settings, paired with the runtime
    /// copies that replaced them.
    /// </summary>
    private sealed class RendererState
    {
        public int RendererInstanceId { get; set; }
        public Renderer Renderer { get; set; } = null!;
        public Material[] OriginalSharedMaterials { get; set; } = Array.Empty<Material>();
        public Material[] RuntimeMaterials { get; set; } = Array.Empty<Material>();
        public ShadowCastingMode OriginalShadowCastingMode { get; set; }
        public bool OriginalReceiveShadows { get; set; }
    }
}
