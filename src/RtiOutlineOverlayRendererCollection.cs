/*
 * Keeps, for one avatar, a pair of hidden renderer copies per source mesh: one drawn with the
 * caller's overlay material and one with a cloned stencil material, both sharing a stencil
 * reference taken from a pool. Reconcile discovers source renderers, adds copies for ones not yet
 * tracked, recomputes a shared bounding box in the avatar's coordinate root and pushes it and the
 * stencil settings into the materials. Update runs every frame between reconciles: it drops
 * records whose objects are gone, mirrors each source's visibility onto its copies and copies
 * blend-shape weights. Dispose must be called once at the end to destroy the copies, return the
 * stencil reference and destroy the stencil clone; the overlay material stays owned by the caller.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoTwitchIntegration;

internal sealed class RtiOutlineOverlayRendererCollection
{
    public int Count => this.overlayRenderers.Count;

    private readonly Material overlayMaterial;

    private readonly Material stencilMaterial;

    private readonly string overlayObjectName;

    /// <summary>
    /// One record per tracked source renderer; records leave only through RemoveAt, called by
    /// Update when an object is gone and by ClearRendererCopies.
    /// </summary>
    private readonly List<OverlayRendererRecord> overlayRenderers = [];

    /// <summary>
    /// Instance ids of sources already in overlayRenderers, so repeated Reconcile calls never build
    /// a second pair for the same source.
    /// </summary>
    private readonly HashSet<int> sourceRendererInstanceIds = [];

    /// <summary>
    /// Taken from the pool in the constructor and given back in Dispose; both materials get this
    /// same value.
    /// </summary>
    private readonly int stencilReference;

    /// <summary>
    /// Null until Reconcile resolves a root, and reset to null when copies are cleared, which turns
    /// the shared mask space off in ApplySharedMaskProperties.
    /// </summary>
    private Transform? sharedCoordinateRoot;
    /// <summary>
    /// Default box is a unit cube centred on the root's origin, also restored when no source yields
    /// bounds.
    /// </summary>
    private Vector3 sharedBoundsMin = new(-0.5f, -0.5f, -0.5f);
    private Vector3 sharedBoundsMax = new(0.5f, 0.5f, 0.5f);
    private bool disposed;

    public RtiOutlineOverlayRendererCollection(Material runtimeMaterial, string runtimeOverlayObjectName)
    {
        this.overlayMaterial = runtimeMaterial;
        this.overlayObjectName = string.IsNullOrWhiteSpace(runtimeOverlayObjectName)
            ? "RTI Player Outline Overlay"
            : runtimeOverlayObjectName;
        // The reference is held for the collection's lifetime, so a collection that is never
        // disposed keeps its value out of the pool.
        this.stencilReference = RtiPlayerOutlineStencilReferencePool.Acquire();
        // The stencil material starts as a clone of the overlay material and is then switched to
        // write-only settings by ConfigureStencilMaterials.
        this.stencilMaterial = new Material(runtimeMaterial)
        {
            name = runtimeMaterial.name + " RTI Combined Silhouette Stencil",
            hideFlags = HideFlags.HideAndDontSave
        };
        this.ConfigureStencilMaterials();
    }

    public void Reconcile(Component owner)
    {
        if (this.disposed || owner == null || this.overlayMaterial == null || this.stencilMaterial == null)
            return;

        // When the owner is the local viewer's own avatar, every copy is removed and nothing is
        // rebuilt, so no outline is drawn on it.
        if (RtiPlayerVisualRendererResolver.IsLocalViewerAvatar(owner))
        {
            this.ClearRendererCopies();
            return;
        }

        this.sharedCoordinateRoot = RtiPlayerVisualRendererResolver.ResolveSharedCoordinateRoot(owner);
        var sourceRenderers = RtiPlayerVisualRendererResolver.Resolve(owner);
        foreach (var sourceRenderer in sourceRenderers)
        {
            if (ShouldSkipSourceRenderer(sourceRenderer))
                continue;

            var sourceRendererInstanceId = sourceRenderer.GetInstanceID();
            if (this.sourceRendererInstanceIds.Contains(sourceRendererInstanceId))
                continue;

            // Overlay and stencil copies are made as a pair; if the stencil copy fails, the
            // overlay copy is destroyed again so that a record is never half built.
            var overlayRenderer = CreateRendererCopy(sourceRenderer, this.overlayMaterial, this.overlayObjectName);
            if (overlayRenderer == null)
                continue;

            var stencilRenderer = CreateRendererCopy(sourceRenderer, this.stencilMaterial, this.overlayObjectName + " Stencil Mask");
            if (stencilRenderer == null)
            {
                try
                {
                    UnityEngine.Object.Destroy(overlayRenderer.gameObject);
                }
                catch
                {
                }

                continue;
            }

            // The id is recorded only after both copies exist, so a source whose copy failed is
            // tried again on the next Reconcile.
            this.sourceRendererInstanceIds.Add(sourceRendererInstanceId);
            this.overlayRenderers.Add(new OverlayRendererRecord
            {
                SourceRenderer = sourceRenderer,
                SourceRendererInstanceId = sourceRendererInstanceId,
                OverlayRenderer = overlayRenderer,
                StencilRenderer = stencilRenderer
            });
        }

        // Bounds are rebuilt from the full resolved list, including sources tracked before, and
        // the material properties are written after, so the shader always sees the box just
        // computed.
        this.RefreshSharedMaskBounds(sourceRenderers);
        this.ApplySharedMaskProperties();
        this.ConfigureStencilMaterials();
    }

    /// <summary>
    /// Call once per frame; only the world-to-local matrix and per-record state are refreshed here,
    /// while bounds change only on Reconcile.
    /// </summary>
    public void Update()
    {
        if (this.disposed)
            return;

        this.ApplySharedMaskMatrix();

        // Walks backwards so that RemoveAt shifts only entries already visited.
        for (var i = this.overlayRenderers.Count - 1; i >= 0; i--)
        {
            var record = this.overlayRenderers[i];
            if (record == null || record.SourceRenderer == null || record.OverlayRenderer == null || record.StencilRenderer == null)
            {
                this.RemoveAt(i);
                continue;
            }
            // A copy is shown only while its source renderer is enabled and its object active in
            // the hierarchy, so hiding a body part also hides its outline.
            var shouldBeEnabled = record.SourceRenderer.enabled && record.SourceRenderer.gameObject.activeInHierarchy;
            record.OverlayRenderer.enabled = shouldBeEnabled;
            record.StencilRenderer.enabled = shouldBeEnabled;

            SyncSkinnedMeshBlendShapes(record.SourceRenderer, record.OverlayRenderer);
            SyncSkinnedMeshBlendShapes(record.SourceRenderer, record.StencilRenderer);
        }
    }

    /// <summary>
    /// Safe to call twice; the disposed flag also makes later Reconcile and Update calls do
    /// nothing.
    /// </summary>
    public void Dispose()
    {
        if (this.disposed)
            return;

        this.disposed = true;
        this.ClearRendererCopies();
        // Turns the shared mask off and puts the overlay's stencil reference and comparison back
        // to 0 and 8.0, the comparison value the stencil material uses, since the overlay material
        // outlives this collection.
        RtiPlayerOutlineMaterialUtility.SetFloatIfPresent(this.overlayMaterial, "_RTISharedMaskSpaceEnabled", 0.0f);
        RtiPlayerOutlineMaterialUtility.SetFloatIfPresent(this.overlayMaterial, "_RTIStencilRef", 0.0f);
        RtiPlayerOutlineMaterialUtility.SetFloatIfPresent(this.overlayMaterial, "_RTIStencilComp", 8.0f);
        RtiPlayerOutlineStencilReferencePool.Release(this.stencilReference);

        if (this.stencilMaterial != null)
        {
            try
            {
                UnityEngine.Object.Destroy(this.stencilMaterial);
            }
            catch
            {
            }
        }
    }

    private void ClearRendererCopies()
    {
        for (var i = this.overlayRenderers.Count - 1; i >= 0; i--)
            this.RemoveAt(i);

        this.sourceRendererInstanceIds.Clear();
        this.sharedCoordinateRoot = null;
    }

    /// <summary>
    /// Both materials get the same stencil reference; the stencil copy writes it without drawing an
    /// outline, and the overlay draws the outline with a different comparison value (6.0 against
    /// 8.0).
    /// </summary>
    private void ConfigureStencilMaterials()
    {
        if (this.overlayMaterial == null || this.stencilMaterial == null)
            return;

        RtiPlayerOutlineMaterialUtility.SetFloatIfPresent(this.overlayMaterial, "_RTIStencilWriteEnabled", 0.0f);
        RtiPlayerOutlineMaterialUtility.SetFloatIfPresent(this.overlayMaterial, "_RTIOutlineRenderEnabled", 1.0f);
        RtiPlayerOutlineMaterialUtility.SetFloatIfPresent(this.overlayMaterial, "_RTIStencilRef", this.stencilReference);
        RtiPlayerOutlineMaterialUtility.SetFloatIfPresent(this.overlayMaterial, "_RTIStencilComp", 6.0f);

        RtiPlayerOutlineMaterialUtility.SetFloatIfPresent(this.stencilMaterial, "_RTIStencilWriteEnabled", 1.0f);
        RtiPlayerOutlineMaterialUtility.SetFloatIfPresent(this.stencilMaterial, "_RTIOutlineRenderEnabled", 0.0f);
        RtiPlayerOutlineMaterialUtility.SetFloatIfPresent(this.stencilMaterial, "_RTIStencilRef", this.stencilReference);
        RtiPlayerOutlineMaterialUtility.SetFloatIfPresent(this.stencilMaterial, "_RTIStencilComp", 8.0f);
        RtiPlayerOutlineMaterialUtility.SetFloatIfPresent(this.stencilMaterial, "_RTIStencilInflation", 0.0f);

        try
        {
            // The overlay queue is raised to at least 3050 and the stencil one sits one step below
            // it, so the mask is drawn first; for example 2000 becomes 3050 and 3049, while 4000
            // stays 4000 and gives 3999.
            var queue = Mathf.Max(3050, this.overlayMaterial.renderQueue);
            this.overlayMaterial.renderQueue = queue;
            this.stencilMaterial.renderQueue = Mathf.Max(2500, queue - 1);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds one box that encloses every visible source in the local space of
    /// sharedCoordinateRoot, by transforming the eight corners of each world-space bounds and
    /// taking the per-axis min and max.
    /// </summary>
    private void RefreshSharedMaskBounds(List<Renderer> sourceRenderers)
    {
        if (this.sharedCoordinateRoot == null || sourceRenderers == null)
            return;

        var hasBounds = false;
        var min = Vector3.zero;
        var max = Vector3.zero;

        foreach (var sourceRenderer in sourceRenderers)
        {
            // Hidden or inactive sources and ones the skip filter rejects do not widen the box.
            if (sourceRenderer == null || ShouldSkipSourceRenderer(sourceRenderer) || !sourceRenderer.enabled || !sourceRenderer.gameObject.activeInHierarchy)
                continue;

            Bounds worldBounds;
            try
            {
                worldBounds = sourceRenderer.bounds;
            }
            catch
            {
                continue;
            }

            var center = worldBounds.center;
            var extents = worldBounds.extents;
            // x, y and z each take only -1 and 1, giving the eight corners of the axis-aligned
            // world box.
            for (var x = -1; x <= 1; x += 2)
            {
                for (var y = -1; y <= 1; y += 2)
                {
                    for (var z = -1; z <= 1; z += 2)
                    {
                        var worldPoint = center + Vector3.Scale(extents, new Vector3(x, y, z));
                        Vector3 localPoint;
                        try
                        {
                            localPoint = this.sharedCoordinateRoot.InverseTransformPoint(worldPoint);
                        }
                        catch
                        {
                            continue;
                        }

                        if (!hasBounds)
                        {
                            min = localPoint;
                            max = localPoint;
                            hasBounds = true;
                        }
                        else
                        {
                            min = Vector3.Min(min, localPoint);
                            max = Vector3.Max(max, localPoint);
                        }
                    }
                }
            }
        }

        // With no usable corner the box falls back to the default unit cube.
        if (!hasBounds)
        {
            this.sharedBoundsMin = new Vector3(-0.5f, -0.5f, -0.5f);
            this.sharedBoundsMax = new Vector3(0.5f, 0.5f, 0.5f);
            return;
        }

        // Any axis thinner than 0.0001 is widened by 0.00005 on each side; for example a flat x
        // range of 0.2 to 0.2 becomes 0.19995 to 0.20005, so the box never has zero size on an
        // axis.
        var size = max - min;
        if (size.x < 0.0001f)
        {
            min.x -= 0.00005f;
            max.x += 0.00005f;
        }

        if (size.y < 0.0001f)
        {
            min.y -= 0.00005f;
            max.y += 0.00005f;
        }

        if (size.z < 0.0001f)
        {
            min.z -= 0.00005f;
            max.z += 0.00005f;
        }

        this.sharedBoundsMin = min;
        this.sharedBoundsMax = max;
    }

    private void ApplySharedMaskProperties()
    {
        if (this.overlayMaterial == null)
            return;

        if (this.sharedCoordinateRoot == null)
        {
            RtiPlayerOutlineMaterialUtility.SetFloatIfPresent(this.overlayMaterial, "_RTISharedMaskSpaceEnabled", 0.0f);
            return;
        }

        RtiPlayerOutlineMaterialUtility.SetFloatIfPresent(this.overlayMaterial, "_RTISharedMaskSpaceEnabled", 1.0f);
        RtiPlayerOutlineMaterialUtility.SetVectorIfPresent(this.overlayMaterial, "_RTIMaskBoundsMin", new Vector4(this.sharedBoundsMin.x, this.sharedBoundsMin.y, this.sharedBoundsMin.z, 0.0f));
        RtiPlayerOutlineMaterialUtility.SetVectorIfPresent(this.overlayMaterial, "_RTIMaskBoundsMax", new Vector4(this.sharedBoundsMax.x, this.sharedBoundsMax.y, this.sharedBoundsMax.z, 0.0f));
        this.ApplySharedMaskMatrix();
    }

    /// <summary>
    /// Run from Update each frame as well as after Reconcile, so the matrix follows the root as the
    /// avatar moves while the box itself stays in local space.
    /// </summary>
    private void ApplySharedMaskMatrix()
    {
        if (this.overlayMaterial == null || this.sharedCoordinateRoot == null)
            return;

        try
        {
            this.overlayMaterial.SetMatrix("_RTIPlayerWorldToLocal", this.sharedCoordinateRoot.worldToLocalMatrix);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns null for renderers that are neither skinned nor plain mesh renderers, or that have
    /// no mesh; the caller treats null as a skipped source.
    /// </summary>
    private Renderer? CreateRendererCopy(Renderer sourceRenderer, Material material, string objectName)
    {
        if (sourceRenderer == null || material == null)
            return null;

        if (sourceRenderer is SkinnedMeshRenderer sourceSkinnedMeshRenderer)
        {
            if (sourceSkinnedMeshRenderer.sharedMesh == null)
                return null;

            var skinnedOverlayObject = CreateOverlayObject(sourceRenderer, objectName);

            var skinnedOverlayRenderer = skinnedOverlayObject.AddComponent<SkinnedMeshRenderer>();
            // The copy shares the source's mesh, root bone and bone array, so it is deformed by
            // the same skeleton and follows the animated pose.
            skinnedOverlayRenderer.sharedMesh = sourceSkinnedMeshRenderer.sharedMesh;
            skinnedOverlayRenderer.rootBone = sourceSkinnedMeshRenderer.rootBone;
            skinnedOverlayRenderer.bones = sourceSkinnedMeshRenderer.bones;
            skinnedOverlayRenderer.localBounds = sourceSkinnedMeshRenderer.localBounds;
            // Keeps skinning active even when the copy's own bounds are judged offscreen.
            skinnedOverlayRenderer.updateWhenOffscreen = true;
            skinnedOverlayRenderer.quality = sourceSkinnedMeshRenderer.quality;

            ConfigureRendererCopy(sourceRenderer, skinnedOverlayRenderer, material);
            SyncSkinnedMeshBlendShapes(sourceRenderer, skinnedOverlayRenderer);
            return skinnedOverlayRenderer;
        }

        if (sourceRenderer is MeshRenderer)
        {
            var sourceMeshFilter = sourceRenderer.GetComponent<MeshFilter>();
            if (sourceMeshFilter == null || sourceMeshFilter.sharedMesh == null)
                return null;

            var meshOverlayObject = CreateOverlayObject(sourceRenderer, objectName);

            var meshFilter = meshOverlayObject.AddComponent<MeshFilter>();
            meshFilter.sharedMesh = sourceMeshFilter.sharedMesh;

            var meshOverlayRenderer = meshOverlayObject.AddComponent<MeshRenderer>();

            ConfigureRendererCopy(sourceRenderer, meshOverlayRenderer, material);
            return meshOverlayRenderer;
        }

        return null;
    }

    /// <summary>
    /// Places the new object as a sibling of the source with the same local position, rotation and
    /// scale, so it lines up with the source; a source without a parent gets the copy as its own
    /// child at identity instead.
    /// </summary>
    private static GameObject CreateOverlayObject(Renderer sourceRenderer, string objectName)
    {
        var overlayObject = new GameObject(string.IsNullOrWhiteSpace(objectName) ? "RTI Player Outline Renderer" : objectName)
        {
            hideFlags = HideFlags.HideAndDontSave,
            layer = sourceRenderer.gameObject.layer
        };

        var sourceTransform = sourceRenderer.transform;
        var sourceParent = sourceTransform.parent;
        if (sourceParent != null)
        {
            overlayObject.transform.SetParent(sourceParent, false);
            overlayObject.transform.localPosition = sourceTransform.localPosition;
            overlayObject.transform.localRotation = sourceTransform.localRotation;
            overlayObject.transform.localScale = sourceTransform.localScale;
        }
        else
        {
            overlayObject.transform.SetParent(sourceTransform, false);
            overlayObject.transform.localPosition = Vector3.zero;
            overlayObject.transform.localRotation = Quaternion.identity;
            overlayObject.transform.localScale = Vector3.one;
        }

        return overlayObject;
    }

    private static void ConfigureRendererCopy(Renderer sourceRenderer, Renderer copyRenderer, Material material)
    {
        if (sourceRenderer == null || copyRenderer == null || material == null)
            return;

        // One slot per source material, at least one, so every submesh of the shared mesh is drawn
        // with the given material.
        var sourceMaterialCount = 1;
        try
        {
            var sourceMaterials = sourceRenderer.sharedMaterials;
            if (sourceMaterials is { Length: > 0 })
                sourceMaterialCount = sourceMaterials.Length;
        }
        catch
        {
            sourceMaterialCount = 1;
        }

        var sharedMaterials = new Material[Math.Max(1, sourceMaterialCount)];
        for (var i = 0; i < sharedMaterials.Length; i++)
            sharedMaterials[i] = material;

        copyRenderer.sharedMaterials = sharedMaterials;
        copyRenderer.enabled = sourceRenderer.enabled;
        // Shadows and probes are turned off on the copy.
        copyRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        copyRenderer.receiveShadows = false;
        copyRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        copyRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
    }

    /// <summary>
    /// Rejects non-mesh renderers and any object whose transform path names an effect overlay, a
    /// stencil mask, a climb stick or a UI-like part; this also stops the copies made here, which
    /// sit beside their sources and carry such names, from being copied again.
    /// </summary>
    private static bool ShouldSkipSourceRenderer(Renderer renderer)
    {
        if (renderer == null || renderer.gameObject == null)
            return true;

        if (renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer)
            return true;

        var path = RtiPlayerOutlineMaterialUtility.BuildTransformPath(renderer.transform).ToLowerInvariant();
        return path.Contains("rti protein mesh overlay", StringComparison.OrdinalIgnoreCase)
               || path.Contains("rti protein outline overlay", StringComparison.OrdinalIgnoreCase)
               || path.Contains("rti cloudstrider outline overlay", StringComparison.OrdinalIgnoreCase)
               || path.Contains("rti celerity outline overlay", StringComparison.OrdinalIgnoreCase)
               || path.Contains("rti player outline overlay", StringComparison.OrdinalIgnoreCase)
               || path.Contains("stencil mask", StringComparison.OrdinalIgnoreCase)
               || path.Contains("climb stick", StringComparison.OrdinalIgnoreCase)
               || RtiPlayerOutlineMaterialUtility.PathContainsToken(path, "nameplate")
               || RtiPlayerOutlineMaterialUtility.PathContainsToken(path, "ui")
               || RtiPlayerOutlineMaterialUtility.PathContainsToken(path, "canvas")
               || RtiPlayerOutlineMaterialUtility.PathContainsToken(path, "status");
    }

    private static void SyncSkinnedMeshBlendShapes(Renderer sourceRenderer, Renderer copyRenderer)
    {
        if (sourceRenderer is not SkinnedMeshRenderer sourceSkinnedMeshRenderer
            || copyRenderer is not SkinnedMeshRenderer copySkinnedMeshRenderer
            || sourceSkinnedMeshRenderer.sharedMesh == null
            || copySkinnedMeshRenderer.sharedMesh == null)
        {
            return;
        }

        // Only indices both meshes have are copied; each is in its own try so one failing index
        // does not stop the rest.
        var count = Math.Min(sourceSkinnedMeshRenderer.sharedMesh.blendShapeCount, copySkinnedMeshRenderer.sharedMesh.blendShapeCount);
        for (var i = 0; i < count; i++)
        {
            try
            {
                copySkinnedMeshRenderer.SetBlendShapeWeight(i, sourceSkinnedMeshRenderer.GetBlendShapeWeight(i));
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// An index out of range is ignored; removing the id lets the next Reconcile make a new pair
    /// for that source if it still resolves.
    /// </summary>
    private void RemoveAt(int index)
    {
        if (index < 0 || index >= this.overlayRenderers.Count)
            return;

        var record = this.overlayRenderers[index];
        this.overlayRenderers.RemoveAt(index);
        if (record == null)
            return;

        this.sourceRendererInstanceIds.Remove(record.SourceRendererInstanceId);
        DestroyRendererObject(record.OverlayRenderer);
        DestroyRendererObject(record.StencilRenderer);
    }

    private static void DestroyRendererObject(Renderer renderer)
    {
        if (renderer == null)
            return;

        try
        {
            UnityEngine.Object.Destroy(renderer.gameObject);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Ties one source renderer to its overlay and stencil copies and keeps the source id even
    /// after the source object is destroyed, so its entry in the id set can still be removed.
    /// </summary>
    private sealed class OverlayRendererRecord
    {
        public int SourceRendererInstanceId { get; set; }

        public Renderer SourceRenderer { get; set; } = null!;

        public Renderer OverlayRenderer { get; set; } = null!;

        public Renderer StencilRenderer { get; set; } = null!;
    }
}
