/*
 * Gives a player avatar a timed green protein outline by cloning the protein overlay material and
 * handing it to an outline renderer collection. Refresh sets or extends the expiry and restarts
 * the animation clock, and the first Refresh or Update builds the material and collection. Each
 * frame Update advances the presentation opacity, drives the collection and reconciles renderers
 * once a second. The component destroys itself when the avatar is dead or invalid, or when it has
 * expired and its opacity has reached about zero; OnDestroy then disposes the collection before
 * destroying the material it uses.
 */
using UnityEngine;

namespace RepoTwitchIntegration;

internal sealed class RtiProteinMeshOverlayController : MonoBehaviour
{
    private const float RendererReconcileIntervalSeconds = 1.0f;

    private Material overlayMaterial = null!;
    private RtiOutlineOverlayRendererCollection overlayCollection = null!;
    private float expireAtTime;
    private float nextRendererReconcileTime;
    private float animationStartedAtTime;
    private float presentationStartedAtTime;
    private float presentationOpacity;
    private bool initialized;
    private string triggerId = "";
    private string source = "";

    public void Refresh(float duration, string refreshedTriggerId, string refreshedSource)
    {
        // Expiry only moves later, and a duration below 0.1 counts as 0.1; with expiry at 10 and
        // Time.time 5, a duration of 3 keeps 10 while 8 would give 13.
        this.expireAtTime = Mathf.Max(this.expireAtTime, Time.time + Mathf.Max(0.1f, duration));
        this.triggerId = refreshedTriggerId ?? "";
        this.source = refreshedSource ?? "";
        this.animationStartedAtTime = Time.time;
        // The presentation start is set only on the first Refresh, so a refresh during an active
        // effect does not restart the opacity from zero.
        if (this.presentationStartedAtTime <= 0.0f)
        {
            this.presentationStartedAtTime = Time.time;
            this.presentationOpacity = 0.0f;
        }

        if (!this.initialized)
        {
            this.Initialize();
            return;
        }

        if (this.overlayMaterial != null)
            RtiPlayerOutlineMaterialUtility.ResetRuntimeAnimationTime(this.overlayMaterial);
    }

    private void Update()
    {
        if (!this.initialized)
            this.Initialize();

        var avatar = this.GetComponent<PlayerAvatar>();
        if (RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(avatar))
        {
            UnityEngine.Object.Destroy(this);
            return;
        }

        this.presentationOpacity = RtiPlayerOutlineMaterialUtility.AdvancePresentationOpacity(
            this.presentationOpacity,
            this.presentationStartedAtTime,
            this.expireAtTime);
        if (this.overlayMaterial != null)
        {
            RtiPlayerOutlineMaterialUtility.UpdateRuntimeAnimationTime(this.overlayMaterial, this.animationStartedAtTime);
            RtiPlayerOutlineMaterialUtility.ApplyPresentationOpacity(this.overlayMaterial, this.presentationOpacity);
        }
        // Both conditions are needed: after expiry the component stays until the opacity value has
        // dropped to 0.001 or lower.
        if (Time.time >= this.expireAtTime && this.presentationOpacity <= 0.001f)
        {
            UnityEngine.Object.Destroy(this);
            return;
        }

        // The collection is null when no source material was found, so both calls are skipped
        // then.
        this.overlayCollection?.Update();
        if (Time.time >= this.nextRendererReconcileTime)
        {
            this.nextRendererReconcileTime = Time.time + RendererReconcileIntervalSeconds;
            this.overlayCollection?.Reconcile(this);
        }
    }

    private void OnDestroy()
    {
        // The collection is disposed first because Dispose still writes properties into
        // overlayMaterial.
        this.overlayCollection?.Dispose();
        this.overlayCollection = null!;
        if (this.overlayMaterial != null)
        {
            UnityEngine.Object.Destroy(this.overlayMaterial);
            this.overlayMaterial = null!;
        }
    }

    private void Initialize()
    {
        // Set before the material lookup, so a missing source material is not looked up again each
        // frame and the component keeps running with no outline.
        this.initialized = true;
        var sourceMaterial = RtiProteinVisualManager.GetProteinOverlayMaterial();
        if (sourceMaterial == null)
            return;

        this.overlayMaterial = new Material(sourceMaterial)
        {
            name = sourceMaterial.name + " RTI Runtime",
            hideFlags = HideFlags.HideAndDontSave
        };

        if (this.animationStartedAtTime <= 0.0f)
            this.animationStartedAtTime = Time.time;

        RtiPlayerOutlineMaterialUtility.ConfigureRuntimeMaterial(this.overlayMaterial);
        RtiPlayerOutlineMaterialUtility.SetColorIfPresent(this.overlayMaterial, "_OutlineColor", new Color(0.0f, 1.0f, 0.0f, 1.0f));
        // Starts fully transparent; Update then raises the opacity.
        RtiPlayerOutlineMaterialUtility.ApplyPresentationOpacity(this.overlayMaterial, 0.0f);
        this.overlayCollection = new RtiOutlineOverlayRendererCollection(this.overlayMaterial, "RTI Protein Outline Overlay");
        this.overlayCollection.Reconcile(this);
        // The first Reconcile runs here, so the timed reconcile in Update starts one second later.
        this.nextRendererReconcileTime = Time.time + RendererReconcileIntervalSeconds;

        if (Plugin.ExtendedLogging.Value)
        {
            Plugin.Log.LogInfo(
                $"RTI Protein outline overlay initialized.\n" +
                $"  Object: {this.gameObject.name}\n" +
                $"  Trigger ID: {this.triggerId}\n" +
                $"  Source: {this.source}\n" +
                $"  Renderer count: {this.overlayCollection.Count}");
        }
    }
}
