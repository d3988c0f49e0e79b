/*
 * Keeps one or more timed outline overlay effects running on the player avatar this component is
 * attached to. Refresh creates or extends a state for each effect key, copies the shared outline
 * material for it, and rebuilds its overlay renderer set. Each frame, Update moves presentation
 * opacity and animation time onto that copy, reconciles renderers about once per second, and drops
 * effects whose time is up and whose opacity has reached zero. The component destroys itself when
 * no effects remain or the avatar is dead or invalid, and OnDestroy disposes every remaining
 * overlay and material copy.
 */
using System;
using System.Collections.Generic;
using RepoTwitchIntegration;
using UnityEngine;

namespace RepoTwitchIntegration
{
    internal sealed class RtiEventPlayerOutlineOverlayController : MonoBehaviour
    {
        /// <summary>
        /// Seconds between renderer reconciles in Update. Refresh also resets the timer, so each
        /// refresh pushes the next periodic reconcile one second later.
        /// </summary>
        private const float RendererReconcileIntervalSeconds = 1f;

        /// <summary>
        /// The comparer ignores case, but Refresh also lower-cases keys, so RemoveEffect and
        /// lookups always see the lower-cased form.
        /// </summary>
        private readonly Dictionary<string, EffectState> effectStates = new Dictionary<string, EffectState>(StringComparer.OrdinalIgnoreCase);

        public void Refresh(string effectKey, string materialAssetName, string displayName, float duration, string refreshedTriggerId, string refreshedSource)
        {
            // Without a key or a material name, no state is created or extended.
            if (string.IsNullOrWhiteSpace(effectKey) || string.IsNullOrWhiteSpace(materialAssetName))
            {
                return;
            }

            // Trimmed and lower-cased so that " EventSpeed" and "eventspeed" share one state.
            string normalizedEffectKey = effectKey.Trim().ToLowerInvariant();
            if (!effectStates.TryGetValue(normalizedEffectKey, out EffectState state) || state == null)
            {
                Material sourceMaterial = RtiEventPlayerOutlineVisualManager.GetMaterial(materialAssetName);
                // GetMaterial remembers failed loads, so later refreshes for the same material
                // name also return here without loading again.
                if (sourceMaterial == null)
                {
                    return;
                }

                // This per-effect copy takes the opacity and animation changes without altering
                // the cached shared material. It is hidden and never saved, and RemoveEffect
                // destroys it.
                Material runtimeMaterial = new Material(sourceMaterial)
                {
                    name = sourceMaterial.name + " RTI Runtime",
                    hideFlags = HideFlags.HideAndDontSave,
                };
                RtiPlayerOutlineMaterialUtility.ConfigureRuntimeMaterial(runtimeMaterial);
                // Starts invisible; Update raises opacity from zero through
                // AdvancePresentationOpacity.
                RtiPlayerOutlineMaterialUtility.ApplyPresentationOpacity(runtimeMaterial, 0f);

                state = new EffectState
                {
                    EffectKey = normalizedEffectKey,
                    DisplayName = displayName ?? normalizedEffectKey,
                    RuntimeMaterial = runtimeMaterial,
                    OverlayCollection = new RtiOutlineOverlayRendererCollection(runtimeMaterial, "RTI Player Outline Overlay - " + (displayName ?? normalizedEffectKey)),
                    AnimationStartedAtTime = Time.time,
                    PresentationStartedAtTime = Time.time,
                    PresentationOpacity = 0f
                };
                effectStates[normalizedEffectKey] = state;
            }

            // Expiry only ever moves later. With 5 s left, a refresh with duration 2 keeps the old
            // expiry. A duration of zero or less counts as 0.1 s.
            state.ExpireAtTime = Mathf.Max(state.ExpireAtTime, Time.time + Mathf.Max(0.1f, duration));
            state.TriggerId = refreshedTriggerId ?? "";
            state.Source = refreshedSource ?? "";
            // Animation restarts on every refresh, but PresentationStartedAtTime stays at the
            // value set when the state was created.
            state.AnimationStartedAtTime = Time.time;
            RtiPlayerOutlineMaterialUtility.ResetRuntimeAnimationTime(state.RuntimeMaterial);

            // Reconciles immediately, so renderers present now pick up the overlay without waiting
            // for Update.
            state.OverlayCollection.Reconcile(this);
            state.NextRendererReconcileTime = Time.time + RendererReconcileIntervalSeconds;

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI event player outline refreshed.\n" +
                    "  Effect: " + state.DisplayName + "\n" +
                    "  Material: " + materialAssetName + "\n" +
                    "  Object: " + gameObject.name + "\n" +
                    "  Trigger ID: " + state.TriggerId + "\n" +
                    "  Source: " + state.Source + "\n" +
                    "  Renderer count: " + state.OverlayCollection.Count);
            }
        }

        private void Update()
        {
            // Looked up every frame rather than cached.
            PlayerAvatar avatar = GetComponent<PlayerAvatar>();
            if (RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(avatar))
            {
                // Destroying the component runs OnDestroy, which removes every effect.
                Destroy(this);
                return;
            }

            // Keys are gathered first and removed after the loop, because removing from the
            // dictionary while enumerating it throws.
            List<string> expired = new List<string>();
            foreach (KeyValuePair<string, EffectState> pair in effectStates)
            {
                EffectState state = pair.Value;
                if (state == null)
                {
                    expired.Add(pair.Key);
                    continue;
                }

                state.PresentationOpacity = RtiPlayerOutlineMaterialUtility.AdvancePresentationOpacity(state.PresentationOpacity, state.PresentationStartedAtTime, state.ExpireAtTime);
                RtiPlayerOutlineMaterialUtility.UpdateRuntimeAnimationTime(state.RuntimeMaterial, state.AnimationStartedAtTime);
                RtiPlayerOutlineMaterialUtility.ApplyPresentationOpacity(state.RuntimeMaterial, state.PresentationOpacity);

                // Both conditions must hold, so an effect past ExpireAtTime stays until its
                // opacity is at or below 0.001. Opacity is written to the material before this
                // check.
                if (Time.time >= state.ExpireAtTime && state.PresentationOpacity <= 0.001f)
                {
                    expired.Add(pair.Key);
                    continue;
                }

                // Skipped for effects removed in this frame.
                state.OverlayCollection.Update();

                if (Time.time >= state.NextRendererReconcileTime)
                {
                    state.NextRendererReconcileTime = Time.time + RendererReconcileIntervalSeconds;
                    state.OverlayCollection.Reconcile(this);
                }
            }

            foreach (string effectKey in expired)
            {
                RemoveEffect(effectKey);
            }

            if (effectStates.Count == 0)
            {
                // A later ApplyVisualToAvatar adds a new controller when another effect arrives.
                Destroy(this);
            }
        }

        private void OnDestroy()
        {
            // Copies the keys because RemoveEffect changes the dictionary.
            List<string> effectKeys = new List<string>(effectStates.Keys);
            foreach (string effectKey in effectKeys)
            {
                RemoveEffect(effectKey);
            }
        }

        private void RemoveEffect(string effectKey)
        {
            if (string.IsNullOrWhiteSpace(effectKey) || !effectStates.TryGetValue(effectKey, out EffectState state) || state == null)
            {
                return;
            }

            // Removed from the map before disposal, so a failure in Dispose or Destroy cannot
            // leave a stale entry.
            effectStates.Remove(effectKey);

            state.OverlayCollection.Dispose();
            if (state.RuntimeMaterial != null)
            {
                Destroy(state.RuntimeMaterial);
            }
        }

        /// <summary>
        /// Mutable record for one effect. EffectKey and DisplayName are set once at creation;
        /// Refresh and Update change the timing, opacity and trigger fields.
        /// </summary>
        private sealed class EffectState
        {
            public string EffectKey { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public float ExpireAtTime { get; set; }
            public float NextRendererReconcileTime { get; set; }
            public float AnimationStartedAtTime { get; set; }
            public float PresentationStartedAtTime { get; set; }
            public float PresentationOpacity { get; set; }
            public Material RuntimeMaterial { get; set; } = null;
            public RtiOutlineOverlayRendererCollection OverlayCollection { get; set; } = null;
            public string TriggerId { get; set; } = "";
            public string Source { get; set; } = "";
        }
    }
}
