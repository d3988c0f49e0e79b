/*
 * Scales a player avatar's visual roots to 1.3 times their recorded size with an overshoot bounce
 * for a limited time, then bounces them back to their original scales and removes itself; for the
 * local player it also raises the first-person camera. Each frame, Update prunes destroyed targets
 * and periodically rediscovers visual roots (the visuals and cosmetics transforms, or a
 * renderer-based fallback), checks expiry, advances the Growing → Active → Shrinking scale state,
 * and animates a camera offset. The camera work only adds and removes its own delta on
 * CameraPosition.playerOffset, tracked in currentFirstPersonCameraOffset, so other contributions
 * to that offset are kept. The desired delta is 0.6, lowered by an upward ceiling raycast with
 * hysteresis and a clearance hold, and forced to 0 while shrinking or in a low stance. Refresh
 * extends the expiry, and OnDestroy restores both the scales and the camera.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RepoTwitchIntegration;

/// <summary>
/// Client-local player visual scale controller for protein chat effects.
///
/// Ownership boundary:
/// - RtiChatEffectCoordinator owns trigger duration, refreshes, and final cleanup requests.
/// - This controller owns the actual visual localScale writes plus the temporary first-person
///   camera-offset changes applied only while this protein effect is active.
///
/// - On capture: the local camera's current playerOffset.y is the baseline.
/// - While active: the camera is raised by up to +0.6f, limited by overhead clearance and
///   dropped to 0 immediately while the local player is crouching, crawling or sliding.
/// - On protein end: the added offset is removed again.
/// </summary>
internal sealed class RtiProteinPlayerScaleController : MonoBehaviour
{
    /// <summary>
    /// Active target scale is OriginalScale times this, e.g. an original of (1,1,1) is held at
    /// (1.3,1.3,1.3).
    /// </summary>
    private const float ProteinScaleMultiplier = 1.3f;
    /// <summary>
    /// Peak of the grow bounce, reached at 72% of GrowBounceSeconds before settling back to 1.3
    /// times.
    /// </summary>
    private const float ProteinScaleOvershootMultiplier = 1.38f;
    /// <summary>
    /// Dip of the shrink bounce, reached at 58% of ShrinkBounceSeconds before settling on
    /// OriginalScale.
    /// </summary>
    private const float ProteinScaleUndershootMultiplier = 0.96f;
    private const float GrowBounceSeconds = 0.35f;
    private const float ShrinkBounceSeconds = 0.25f;

    /// <summary>
    /// Largest delta this component adds to playerOffset.y; every offset it computes or applies is
    /// clamped to the range 0 to 0.6.
    /// </summary>
    private const float FirstPersonHeightOffset = 0.6f;
    /// <summary>
    /// Normal raise and lower duration; ceiling-limited retractions use the much shorter 0.05 s
    /// below, so the camera drops quickly under an obstruction.
    /// </summary>
    private const float FirstPersonHeightTransitionSeconds = 0.3f;
    private const float FirstPersonCeilingRetractionSeconds = 0.05f;
    /// <summary>
    /// Probe origin sits this far above the collider top; hit distances get it added back, and the
    /// probe length is shortened by it.
    /// </summary>
    private const float FirstPersonCeilingProbeOriginLift = 0.01f;
    /// <summary>
    /// Probe length is 0.6 + 0.05 − 0.01 = 0.64, and the allowed offset is clearance minus 0.05,
    /// e.g. a hit at distance 0.34 gives clearance 0.35 and an allowed offset of 0.30.
    /// </summary>
    private const float FirstPersonCeilingSafetyMargin = 0.05f;
    /// <summary>
    /// A raw limit of 0.57 or more snaps to the full 0.6, and the stable limit only moves when the
    /// raw limit differs from it by more than 0.03.
    /// </summary>
    private const float FirstPersonCeilingOffsetHysteresis = 0.03f;
    /// <summary>
    /// A higher ceiling limit must stay steady for this long before the camera may rise to it.
    /// </summary>
    private const float FirstPersonCeilingClearanceHoldSeconds = 0.10f;
    /// <summary>
    /// Two offsets within 0.005 of each other count as the same target, so tiny probe changes do
    /// not restart animations.
    /// </summary>
    private const float FirstPersonCeilingAnimationTargetTolerance = 0.005f;
    /// <summary>
    /// RaycastNonAlloc reports at most this many hits per query.
    /// </summary>
    private const int FirstPersonCeilingHitCapacity = 16;
    /// <summary>
    /// Non-forced rediscovery of visual roots runs at most once every half second.
    /// </summary>
    private const float ScaleTargetReconcileIntervalSeconds = 0.5f;

    /// <summary>
    /// Shared result buffer for the overhead RaycastNonAlloc query, with the "Default" layer and
    /// layer mask resolved once.
    /// </summary>
    private static readonly int FirstPersonCeilingLayer = LayerMask.NameToLayer("Default");
    private static readonly int FirstPersonCeilingLayerMask = LayerMask.GetMask("Default");
    /// <summary>
    /// The buffer is static and shared by all instances, so its contents are only meaningful right
    /// after the RaycastNonAlloc call that filled it.
    /// </summary>
    private static readonly RaycastHit[] FirstPersonCeilingHits = new RaycastHit[FirstPersonCeilingHitCapacity];

    /// <summary>
    /// Growing plays the grow bounce and then becomes Active; Shrinking plays the shrink bounce,
    /// restores the original scales and destroys the component.
    /// </summary>
    private enum ScaleState
    {
        Growing,
        Active,
        Shrinking
    }

    /// <summary>
    /// OriginalScale is captured when the transform is first tracked and is the base for every
    /// multiplier; AnimationStartScale is the scale at the start of the current bounce, so an
    /// interrupted bounce continues from wherever it was.
    /// </summary>
    private sealed class ScaleTarget
    {
        public Transform Transform { get; set; }
        public int InstanceId { get; set; }
        public Vector3 OriginalScale { get; set; } = Vector3.one;
        public Vector3 AnimationStartScale { get; set; } = Vector3.one;
    }

    /// <summary>
    /// The list and the id set are kept in step: the set blocks duplicate transforms, and
    /// PruneScaleTargets removes from both.
    /// </summary>
    private readonly List<ScaleTarget> scaleTargets = new List<ScaleTarget>();
    private readonly HashSet<int> scaleTargetInstanceIds = new HashSet<int>();

    /// <summary>
    /// Growing together with animationStartTime at 0 means the grow bounce is still pending because
    /// no target has been found yet.
    /// </summary>
    private ScaleState state = ScaleState.Growing;
    private string triggerId = "";
    private string source = "";
    /// <summary>
    /// Written only by Refresh, which only ever moves it later.
    /// </summary>
    private float expireAtTime;
    private float animationStartTime;
    private float nextScaleTargetReconcileTime;
    /// <summary>
    /// Set once the local camera has been found; it gates every camera write and the restore in
    /// OnDestroy.
    /// </summary>
    private bool capturedCameraPlayerOffset;
    private bool firstPersonCameraAnimationActive;
    private float firstPersonCameraAnimationDuration = FirstPersonHeightTransitionSeconds;
    private bool loggedScaleTargets;
    /// <summary>
    /// Makes RestoreOriginalScales run once per bounce; each Begin*Bounce clears it.
    /// </summary>
    private bool scalesRestored;

    private float firstPersonCameraAnimationStartTime;
    private float firstPersonCameraAnimationStartOffset;
    private float firstPersonCameraAnimationTargetOffset;
    /// <summary>
    /// The delta this component has currently added to playerOffset.y; subtracting it gives back
    /// the offset without this effect.
    /// </summary>
    private float currentFirstPersonCameraOffset;
    /// <summary>
    /// Ceiling limit after hysteresis, returned by StabilizeFirstPersonCeilingOffset.
    /// </summary>
    private float stableFirstPersonCeilingOffset = FirstPersonHeightOffset;
    private float firstPersonCeilingClearanceCandidateOffset = FirstPersonHeightOffset;
    /// <summary>
    /// Start time of a pending higher limit; −1 means there is no candidate.
    /// </summary>
    private float firstPersonCeilingClearanceCandidateStartTime = -1f;

    /// <summary>
    /// Refresh live controller state for a same-player/same-effect protein event.
    /// Extends the expiry and re-enforces the first-person offset state immediately.
    /// </summary>
    public void Refresh(float duration, string refreshedTriggerId, string refreshedSource)
    {
        // A forced reconcile picks up visuals spawned since the last pass before deciding whether
        // a bounce has to start.
        ReconcileScaleTargets(force: true);
        EnsureFirstPersonCameraOffsetCaptured();

        // Expiry is only extended, with a minimum duration of 0.1 s; e.g. expiry 12, time 10,
        // duration 5 gives 15, while duration 0 keeps max(12, 10.1) = 12.
        expireAtTime = Mathf.Max(expireAtTime, Time.time + Mathf.Max(0.10f, duration));
        triggerId = refreshedTriggerId ?? "";
        source = refreshedSource ?? "";

        // Shrinking is the only other state; the grow bounce restarts from the current shrinking
        // scale because BeginGrowBounce re-captures AnimationStartScale.
        if (state != ScaleState.Growing && state != ScaleState.Active)
        {
            BeginGrowBounce();
            return;
        }

        // If the grow bounce has not started yet, start it now.
        if (animationStartTime <= 0f && state == ScaleState.Growing)
        {
            BeginGrowBounce();
            return;
        }

        // Re-enforce the first-person rule, covering the camera taking a tick to become valid
        // and the player crouching/ducking again during the same visual.
        if (capturedCameraPlayerOffset)
        {
            float desiredOffset = GetDesiredFirstPersonHeightOffset();
            // Only starts a transition when none is running; a running animation is retargeted
            // each frame by UpdateFirstPersonCameraOffsetState.
            if (!firstPersonCameraAnimationActive && Mathf.Abs(currentFirstPersonCameraOffset - desiredOffset) > 0.0001f)
            {
                BeginFirstPersonHeightTransition(desiredOffset, false);
            }
        }
    }

    /// <summary>
    /// Throttled target reconciliation, expiry handling, scale animation and camera offset animation.
    /// </summary>
    private void Update()
    {
        // Pruning happens every frame, while rediscovery is throttled to the reconcile interval.
        ReconcileScaleTargets(force: false);
        EnsureFirstPersonCameraOffsetCaptured();

        PlayerAvatar avatar = GetComponent<PlayerAvatar>();
        if (RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(avatar))
        {
            // Destroying the component runs OnDestroy, which undoes both the scale and the camera
            // delta.
            Destroy(this);
            return;
        }

        // Skipped once shrinking, so the shrink bounce is not restarted on every frame after
        // expiry.
        if (state != ScaleState.Shrinking && Time.time >= expireAtTime)
        {
            BeginShrinkBounce();
        }

        // Scale runs before camera; a Destroy issued inside UpdateScaleState only takes effect
        // after this Update, so the camera update still runs this frame.
        UpdateScaleState();
        UpdateFirstPersonCameraOffsetState();
    }

    private void OnDestroy()
    {
        // RestoreOriginalScales is guarded by scalesRestored, so it does not write again if the
        // shrink bounce already restored.
        RestoreFirstPersonCameraOffset();
        RestoreOriginalScales();
    }

    private void ReconcileScaleTargets(bool force)
    {
        // Pruning runs before the throttle check, so destroyed transforms are dropped at once.
        PruneScaleTargets();

        if (!force && Time.time < nextScaleTargetReconcileTime)
        {
            return;
        }

        // The next time is scheduled before the avatar lookup, so a missing avatar also waits a
        // full interval before the next try.
        nextScaleTargetReconcileTime = Time.time + ScaleTargetReconcileIntervalSeconds;

        PlayerAvatar avatar = GetComponent<PlayerAvatar>();
        if (avatar == null) return;

        var visualCandidates = new List<Transform>();

        // TryAddScaleCandidate keeps only non-nested roots; if cosmetics sat under visuals,
        // scaling both would compound to 1.3 × 1.3 = 1.69, so only the outer one is kept.
        TryAddScaleCandidate(visualCandidates, avatar.playerAvatarVisuals != null ? avatar.playerAvatarVisuals.transform : null, transform);
        TryAddScaleCandidate(visualCandidates, avatar.playerCosmetics != null ? avatar.playerCosmetics.transform : null, transform);

        // The renderer-based fallback is used only when neither root transform is available.
        if (visualCandidates.Count == 0)
        {
            AddFallbackScaleCandidates(avatar, visualCandidates);
        }

        int beforeCount = scaleTargets.Count;
        foreach (Transform candidate in visualCandidates)
        {
            AddScaleTarget(candidate);
        }

        // True whenever any target is tracked, not only when this pass added one.
        bool addedAnyTarget = scaleTargets.Count > 0;

        // If visuals were discovered later, start bouncing them if not already bouncing.
        if (addedAnyTarget && animationStartTime <= 0f)
        {
            // animationStartTime is at or below 0 only before the first bounce; every bounce
            // stores Time.time in it.
            BeginGrowBounce();
        }

        // The logging pass returns early, skipping the Active normalization below; AddScaleTarget
        // already scales new targets when the state is Active.
        if (!loggedScaleTargets && addedAnyTarget)
        {
            loggedScaleTargets = true;

            if (Plugin.ExtendedLogging.Value)
            {
                StringBuilder sb = new StringBuilder();
                foreach (ScaleTarget target in scaleTargets)
                {
                    if (target == null || target.Transform == null) continue;
                    if (sb.Length > 0) sb.Append("; ");
                    sb.Append(RtiPlayerOutlineMaterialUtility.BuildTransformPath(target.Transform));
                    sb.Append(" scale=");
                    sb.Append(target.OriginalScale);
                }

                Plugin.Log.LogInfo(
                    "RTI Protein visual scale targets resolved.\n" +
                    "  Object: " + gameObject.name + "\n" +
                    "  Target count: " + scaleTargets.Count + "\n" +
                    "  Targets: " + sb);
            }

            return;
        }

        // If new targets appeared after the active scale was already applied, normalize them once.
        if (scaleTargets.Count > beforeCount && state == ScaleState.Active)
        {
            // ApplyProteinScale only writes targets whose scale has drifted from 1.3 times the
            // original.
            ApplyProteinScale();
        }
    }

    /// <summary>
    /// Keeps the list free of nested transforms: a candidate inside an existing entry is dropped,
    /// and entries inside the candidate are replaced by it, e.g. existing [A/B] plus candidate A
    /// leaves [A]. The avatar's own transform is never added.
    /// </summary>
    private static void TryAddScaleCandidate(List<Transform> candidates, Transform candidate, Transform avatarTransform)
    {
        if (candidates == null || candidate == null || candidate == avatarTransform)
        {
            return;
        }

        // Iterating backwards lets RemoveAt drop null and nested entries without skipping any.
        for (int i = candidates.Count - 1; i >= 0; i--)
        {
            Transform existing = candidates[i];
            if (existing == null)
            {
                candidates.RemoveAt(i);
                continue;
            }

            if (existing == candidate || candidate.IsChildOf(existing))
            {
                return;
            }

            if (existing.IsChildOf(candidate))
            {
                candidates.RemoveAt(i);
            }
        }

        candidates.Add(candidate);
    }

    /// <summary>
    /// Fallback used only when the avatar exposes no visuals or cosmetics root: walks resolved renderers
    /// up to their direct child of the avatar's scene parent.
    /// </summary>
    private void AddFallbackScaleCandidates(PlayerAvatar avatar, List<Transform> candidates)
    {
        if (avatar == null || candidates == null)
        {
            return;
        }

        Transform sceneParent = avatar.transform.parent;
        if (sceneParent == null)
        {
            return;
        }

        List<Renderer> rendererShortlist = RtiPlayerVisualRendererResolver.Resolve(this);

        foreach (Renderer renderer in rendererShortlist)
        {
            if (renderer == null || renderer.transform == null)
            {
                continue;
            }

            Transform directChild = renderer.transform;
            // Climbs until the parent is the scene parent, the avatar, or nothing; a renderer
            // outside the scene parent therefore ends at its top-level root.
            while (directChild.parent != null && directChild.parent != sceneParent && directChild.parent != avatar.transform)
            {
                directChild = directChild.parent;
            }

            // Anything inside the avatar's own hierarchy is skipped, so only siblings of the
            // avatar under the scene parent become targets.
            if (directChild == avatar.transform || directChild.IsChildOf(avatar.transform))
            {
                continue;
            }

            TryAddScaleCandidate(candidates, directChild, avatar.transform);
        }
    }

    private void AddScaleTarget(Transform targetTransform)
    {
        if (targetTransform == null)
        {
            return;
        }

        int instanceId;
        try
        {
            // If the instance id cannot be read, the transform is not tracked.
            instanceId = targetTransform.GetInstanceID();
        }
        catch
        {
            return;
        }

        // A transform already tracked keeps its first OriginalScale, so rediscovery never takes an
        // already scaled value as the original.
        if (!scaleTargetInstanceIds.Add(instanceId))
        {
            return;
        }

        // The original is whatever localScale the transform has when it is first tracked.
        ScaleTarget target = new ScaleTarget
        {
            Transform = targetTransform,
            InstanceId = instanceId,
            OriginalScale = targetTransform.localScale,
            AnimationStartScale = targetTransform.localScale
        };

        scaleTargets.Add(target);

        // Normalize any newly discovered target if the visual is already active.
        if (state == ScaleState.Active)
        {
            // A target found while Active jumps straight to 1.3 times its original instead of
            // bouncing.
            targetTransform.localScale = GetProteinTargetScale(target);
        }
    }

    /// <summary>
    /// Removes entries whose Transform has been destroyed, together with their ids, so a later
    /// object can be tracked again.
    /// </summary>
    private void PruneScaleTargets()
    {
        for (int i = scaleTargets.Count - 1; i >= 0; i--)
        {
            ScaleTarget target = scaleTargets[i];
            if (target != null && target.Transform != null)
            {
                continue;
            }

            if (target != null)
            {
                scaleTargetInstanceIds.Remove(target.InstanceId);
            }

            scaleTargets.RemoveAt(i);
        }
    }

    private void BeginGrowBounce()
    {
        // With no targets nothing starts and animationStartTime stays unset, so
        // ReconcileScaleTargets starts the bounce once targets appear.
        if (scaleTargets.Count == 0)
        {
            return;
        }

        foreach (ScaleTarget target in scaleTargets)
        {
            if (target == null || target.Transform == null)
            {
                continue;
            }

            // Starting from the current scale makes a grow after an interrupted shrink continue
            // without a jump.
            target.AnimationStartScale = target.Transform.localScale;
        }

        scalesRestored = false;
        animationStartTime = Time.time;
        state = ScaleState.Growing;
        // Also starts raising the camera toward the current ceiling-limited offset with the normal
        // duration.
        BeginFirstPersonHeightTransition(GetDesiredFirstPersonHeightOffset());
    }

    private void BeginShrinkBounce()
    {
        if (scaleTargets.Count == 0)
        {
            // Nothing to animate, so the component is removed at once; OnDestroy still clears the
            // camera delta.
            Destroy(this);
            return;
        }

        foreach (ScaleTarget target in scaleTargets)
        {
            if (target == null || target.Transform == null)
            {
                continue;
            }

            target.AnimationStartScale = target.Transform.localScale;
        }

        scalesRestored = false;
        animationStartTime = Time.time;
        state = ScaleState.Shrinking;
        // The camera drops back to zero over the normal 0.3 s.
        BeginFirstPersonHeightTransition(0f);
    }

    private void UpdateScaleState()
    {
        if (scaleTargets.Count == 0)
        {
            return;
        }

        if (state == ScaleState.Growing)
        {
            float elapsed = Time.time - animationStartTime;
            // e.g. 0.175 s elapsed out of 0.35 s gives progress 0.5.
            float progress = Mathf.Clamp01(elapsed / GrowBounceSeconds);

            foreach (ScaleTarget target in scaleTargets)
            {
                if (target == null || target.Transform == null)
                {
                    continue;
                }

                target.Transform.localScale = EvaluateGrowBounce(target, progress);
            }

            if (progress >= 1f)
            {
                // Snaps to the exact 1.3 times scale before switching to Active.
                ApplyProteinScale();
                state = ScaleState.Active;
            }
        }
        else if (state == ScaleState.Shrinking)
        {
            float elapsed = Time.time - animationStartTime;
            float progress = Mathf.Clamp01(elapsed / ShrinkBounceSeconds);

            foreach (ScaleTarget target in scaleTargets)
            {
                if (target == null || target.Transform == null)
                {
                    continue;
                }

                target.Transform.localScale = EvaluateShrinkBounce(target, progress);
            }

            if (progress >= 1f)
            {
                RestoreOriginalScales();
                // Destruction waits for a running camera animation; later frames stay here,
                // RestoreOriginalScales returns early, and Destroy follows once the camera has
                // finished.
                if (!firstPersonCameraAnimationActive)
                {
                    Destroy(this);
                }
            }
        }
        else
        {
            // Keep the active scale applied; only writes when it has drifted.
            ApplyProteinScale();
        }
    }

    private Vector3 EvaluateGrowBounce(ScaleTarget target, float progress)
    {
        Vector3 targetScale = GetProteinTargetScale(target);
        Vector3 overshoot = target.OriginalScale * ProteinScaleOvershootMultiplier;

        // From the start scale to the overshoot over the first 72%, then from the overshoot to the
        // target. For an original and start of 1: progress 0.36 gives localT 0.5 and scale 1.19,
        // progress 0.72 gives 1.38, and progress 1 gives 1.3.
        if (progress < 0.72f)
        {
            float localT = ApplySmoothEasing(progress / 0.72f);
            return Vector3.LerpUnclamped(target.AnimationStartScale, overshoot, localT);
        }

        float settleT = ApplySmoothEasing((progress - 0.72f) / 0.28f);
        return Vector3.LerpUnclamped(overshoot, targetScale, settleT);
    }

    private Vector3 EvaluateShrinkBounce(ScaleTarget target, float progress)
    {
        Vector3 undershoot = target.OriginalScale * ProteinScaleUndershootMultiplier;

        // From the start scale to the undershoot over the first 58%, then back to the original;
        // from 1.3 this passes 0.96 at progress 0.58 and ends at 1.0.
        if (progress < 0.58f)
        {
            float localT = ApplySmoothEasing(progress / 0.58f);
            return Vector3.LerpUnclamped(target.AnimationStartScale, undershoot, localT);
        }

        float settleT = ApplySmoothEasing((progress - 0.58f) / 0.42f);
        return Vector3.LerpUnclamped(undershoot, target.OriginalScale, settleT);
    }

    /// <summary>
    /// Smoothstep 3v² − 2v³: 0.25 gives 0.15625, 0.5 gives 0.5, and the result changes slowly at
    /// both ends.
    /// </summary>
    private float ApplySmoothEasing(float value)
    {
        value = Mathf.Clamp01(value);
        return value * value * (3f - 2f * value);
    }

    /// <summary>
    /// Ease-out 1 − (1 − v)²: 0.5 gives 0.75, so camera moves start fast and settle gently.
    /// </summary>
    private float ApplyEaseOut(float value)
    {
        value = Mathf.Clamp01(value);
        return 1f - ((1f - value) * (1f - value));
    }

    private static Vector3 GetProteinTargetScale(ScaleTarget target)
    {
        return target.OriginalScale * ProteinScaleMultiplier;
    }

    private void ApplyProteinScale()
    {
        foreach (ScaleTarget target in scaleTargets)
        {
            if (target == null || target.Transform == null)
            {
                continue;
            }

            Vector3 currentScale = GetProteinTargetScale(target);

            // The squared-distance threshold of 1e-6 is about 0.001 in length and avoids rewriting
            // the scale every frame.
            if ((target.Transform.localScale - currentScale).sqrMagnitude > 0.000001f)
            {
                target.Transform.localScale = currentScale;
            }
        }
    }

    // ------------------------------------------------------------
    // First-person height offset
    // ------------------------------------------------------------

    /// <summary>
    /// Capture the local CameraPosition offset once it is available for the local avatar.
    /// </summary>
    private bool EnsureFirstPersonCameraOffsetCaptured()
    {
        if (capturedCameraPlayerOffset)
        {
            return true;
        }

        // Only the local player's avatar changes the camera; for others this keeps returning
        // false, and every camera method does nothing.
        if (!IsLocalAvatar())
        {
            return false;
        }

        CameraPosition cameraPosition = GetCameraPosition();
        if (cameraPosition == null)
        {
            return false;
        }

        // The current playerOffset.y is the baseline; this effect starts with no added offset of its own.
        currentFirstPersonCameraOffset = 0f;

        // Ceiling tracking starts unrestricted at full height with no pending candidate.
        stableFirstPersonCeilingOffset = FirstPersonHeightOffset;
        firstPersonCeilingClearanceCandidateOffset = FirstPersonHeightOffset;
        firstPersonCeilingClearanceCandidateStartTime = -1f;
        firstPersonCameraAnimationStartOffset = 0f;
        firstPersonCameraAnimationTargetOffset = 0f;
        firstPersonCameraAnimationDuration = FirstPersonHeightTransitionSeconds;

        firstPersonCameraAnimationActive = false;
        // The flag is set before the transition below, which calls back into this method; setting
        // it first makes that nested call return true at once.
        capturedCameraPlayerOffset = true;

        // While shrinking no raise is started, so the delta stays at 0.
        if (state != ScaleState.Shrinking)
        {
            BeginFirstPersonHeightTransition(GetDesiredFirstPersonHeightOffset());
        }

        return true;
    }

    private void BeginFirstPersonHeightTransition(float targetOffset, bool ceilingLimitedRetraction = false)
    {
        if (!EnsureFirstPersonCameraOffsetCaptured())
        {
            return;
        }

        targetOffset = Mathf.Clamp(targetOffset, 0f, FirstPersonHeightOffset);

        // A running animation already heading to the same target within 0.005 is left alone rather
        // than restarted.
        if (firstPersonCameraAnimationActive &&
            Mathf.Abs(firstPersonCameraAnimationTargetOffset - targetOffset) <= FirstPersonCeilingAnimationTargetTolerance)
        {
            return;
        }

        // A retraction is only ceiling-limited when it lowers the camera below its current offset.
        bool targetRetraction = ceilingLimitedRetraction && targetOffset < currentFirstPersonCameraOffset;
        if (firstPersonCameraAnimationActive &&
            targetRetraction &&
            targetOffset < firstPersonCameraAnimationTargetOffset)
        {
            // Lowers the running animation's target in place, keeping its start offset and start
            // time and capping its duration at 0.05 s.
            firstPersonCameraAnimationTargetOffset = targetOffset;
            firstPersonCameraAnimationDuration = Mathf.Min(
                firstPersonCameraAnimationDuration,
                FirstPersonCeilingRetractionSeconds);
            return;
        }

        // Otherwise restarts from the applied offset; e.g. at 0.6 a ceiling limit of 0.3 retracts
        // over 0.05 s, while rising back to 0.6 takes 0.3 s.
        firstPersonCameraAnimationStartOffset = currentFirstPersonCameraOffset;
        firstPersonCameraAnimationTargetOffset = targetOffset;
        firstPersonCameraAnimationDuration = targetRetraction
            ? FirstPersonCeilingRetractionSeconds
            : FirstPersonHeightTransitionSeconds;
        firstPersonCameraAnimationStartTime = Time.time;
        firstPersonCameraAnimationActive = true;
    }

    /// <summary>
    /// Per-frame update of the owned camera playerOffset delta toward the desired offset.
    /// </summary>
    private void UpdateFirstPersonCameraOffsetState()
    {
        if (!capturedCameraPlayerOffset)
        {
            return;
        }

        // A low stance is ignored while shrinking, since the desired offset is already 0.
        bool localPlayerIsLowCameraLevel = state != ScaleState.Shrinking && IsLocalPlayerInLowCameraState();

        if (localPlayerIsLowCameraLevel)
        {
            // This is intentionally not an animation. Crouching/ducking cancels the first-person
            // protein height raise immediately and leaves no outstanding offset to reverse later.
            firstPersonCameraAnimationActive = false;
            firstPersonCameraAnimationTargetOffset = 0f;
            firstPersonCameraAnimationStartOffset = 0f;
            firstPersonCameraAnimationDuration = FirstPersonHeightTransitionSeconds;
            firstPersonCeilingClearanceCandidateStartTime = -1f;
            ApplyFirstPersonCameraOffset(0f);
            return;
        }

        float desiredOffset = GetDesiredFirstPersonHeightOffset();
        // Any ceiling-limited offset below 0.595 counts as a retraction and gets the short
        // duration.
        bool desiredIsRetraction = state != ScaleState.Shrinking && desiredOffset < FirstPersonHeightOffset - FirstPersonCeilingAnimationTargetTolerance;

        // Retargets whenever the animation's target has moved from the desired offset, whether or
        // not that animation is still running.
        if (Mathf.Abs(firstPersonCameraAnimationTargetOffset - desiredOffset) > FirstPersonCeilingAnimationTargetTolerance)
        {
            BeginFirstPersonHeightTransition(desiredOffset, desiredIsRetraction);
        }

        if (firstPersonCameraAnimationActive)
        {
            float elapsed = Time.time - firstPersonCameraAnimationStartTime;
            float transitionDuration = Mathf.Max(0.0001f, firstPersonCameraAnimationDuration);
            // e.g. 0.15 s into a 0.3 s rise gives raw progress 0.5, eased 0.75, so the offset goes
            // from 0 to 0.45.
            float rawProgress = Mathf.Clamp01(elapsed / transitionDuration);
            float easedProgress = ApplyEaseOut(rawProgress);
            float newOffset = Mathf.Lerp(
                firstPersonCameraAnimationStartOffset,
                firstPersonCameraAnimationTargetOffset,
                easedProgress);

            ApplyFirstPersonCameraOffset(newOffset);

            if (rawProgress >= 1f)
            {
                firstPersonCameraAnimationActive = false;
                // Writes the exact target so easing round-off leaves no residue.
                ApplyFirstPersonCameraOffset(firstPersonCameraAnimationTargetOffset);
            }
        }
        else if (Mathf.Abs(currentFirstPersonCameraOffset - desiredOffset) > FirstPersonCeilingAnimationTargetTolerance)
        {
            BeginFirstPersonHeightTransition(desiredOffset, desiredIsRetraction);
        }
    }

    /// <summary>
    /// The protein camera offset is a fixed +0.6 baseline, lowered when the player stands under a low
    /// ceiling and dropped to zero while shrinking or in a low stance.
    /// </summary>
    private float GetDesiredFirstPersonHeightOffset()
    {
        if (state == ScaleState.Shrinking)
        {
            return 0f;
        }

        // Crouching/crawling/sliding is authoritative: no ceiling check applies in a low stance.
        if (IsLocalPlayerInLowCameraState())
        {
            return 0f;
        }

        return GetCeilingLimitedFirstPersonHeightOffset();
    }

    /// <summary>
    /// Overhead clearance: one upward physics ray from the top of the local player collider against the
    /// "Default" layer. Hits on ignored colliders are skipped; the nearest accepted hit limits the offset.
    /// </summary>
    private float GetCeilingLimitedFirstPersonHeightOffset()
    {
        float allowedOffset = FirstPersonHeightOffset;

        if (TryGetFirstPersonCeilingProbe(out Vector3 probeOrigin, out Collider playerCollider, out Transform localPlayerRoot))
        {
            int hitCount = 0;
            // 0.6 + 0.05 − 0.01 = 0.64 above the lifted origin.
            float probeDistance = Mathf.Max(0f, FirstPersonHeightOffset + FirstPersonCeilingSafetyMargin - FirstPersonCeilingProbeOriginLift);
            try
            {
                hitCount = Physics.RaycastNonAlloc(
                    probeOrigin,
                    Vector3.up,
                    FirstPersonCeilingHits,
                    probeDistance,
                    FirstPersonCeilingLayerMask,
                    QueryTriggerInteraction.Ignore);
            }
            catch
            {
                // If the physics query itself fails, keep the full-height baseline rather than applying
                // a false clamp.
                hitCount = 0;
            }

            if (hitCount > 0)
            {
                float nearestVisualCeilingClearance = FirstPersonHeightOffset + FirstPersonCeilingSafetyMargin;
                bool foundOverheadCollider = false;

                for (int i = 0; i < hitCount; i++)
                {
                    RaycastHit hit = FirstPersonCeilingHits[i];
                    Collider hitCollider = hit.collider;
                    if (hitCollider == null || IsIgnoredFirstPersonCeilingCollider(hitCollider, playerCollider, localPlayerRoot))
                    {
                        continue;
                    }

                    // Hit distance is measured from the lifted probe origin; add the lift back.
                    float colliderDistanceFromCurrentEyeHeight = Mathf.Max(0f, hit.distance + FirstPersonCeilingProbeOriginLift);
                    if (!foundOverheadCollider || colliderDistanceFromCurrentEyeHeight < nearestVisualCeilingClearance)
                    {
                        nearestVisualCeilingClearance = colliderDistanceFromCurrentEyeHeight;
                        foundOverheadCollider = true;
                    }
                }

                if (foundOverheadCollider)
                {
                    // e.g. a hit at distance 0.29 gives clearance 0.30 and an allowed offset of
                    // 0.25.
                    allowedOffset = Mathf.Clamp(nearestVisualCeilingClearance - FirstPersonCeilingSafetyMargin, 0f, FirstPersonHeightOffset);
                }
            }
        }

        // e.g. 0.58 is at least 0.57, so the full 0.6 is used and near-misses do not cause small
        // dips.
        if (allowedOffset >= FirstPersonHeightOffset - FirstPersonCeilingOffsetHysteresis)
        {
            allowedOffset = FirstPersonHeightOffset;
        }

        return StabilizeFirstPersonCeilingOffset(allowedOffset);
    }

    /// <summary>
    /// Retract immediately to the measured ceiling limit, but wait for a clear point to rise back up.
    /// This suppresses jitter while still restoring normal first-person height later.
    /// </summary>
    private float StabilizeFirstPersonCeilingOffset(float rawAllowedOffset)
    {
        rawAllowedOffset = Mathf.Clamp(rawAllowedOffset, 0f, FirstPersonHeightOffset);
        stableFirstPersonCeilingOffset = Mathf.Clamp(stableFirstPersonCeilingOffset, 0f, FirstPersonHeightOffset);

        // A drop of more than 0.03 is taken at once, e.g. stable 0.6 with raw 0.3 returns 0.3
        // immediately.
        if (rawAllowedOffset < stableFirstPersonCeilingOffset - FirstPersonCeilingOffsetHysteresis)
        {
            stableFirstPersonCeilingOffset = rawAllowedOffset;
            firstPersonCeilingClearanceCandidateOffset = rawAllowedOffset;
            firstPersonCeilingClearanceCandidateStartTime = -1f;
            return stableFirstPersonCeilingOffset;
        }

        // A rise must stay within 0.03 of one candidate for 0.1 s, e.g. raw 0.6 seen at t=5 and
        // again at t=5.1 becomes the stable limit; a different candidate restarts the timer.
        if (rawAllowedOffset > stableFirstPersonCeilingOffset + FirstPersonCeilingOffsetHysteresis)
        {
            if (firstPersonCeilingClearanceCandidateStartTime < 0f ||
                Mathf.Abs(firstPersonCeilingClearanceCandidateOffset - rawAllowedOffset) > FirstPersonCeilingOffsetHysteresis)
            {
                firstPersonCeilingClearanceCandidateOffset = rawAllowedOffset;
                firstPersonCeilingClearanceCandidateStartTime = Time.time;
            }
            else if (Time.time - firstPersonCeilingClearanceCandidateStartTime >= FirstPersonCeilingClearanceHoldSeconds)
            {
                stableFirstPersonCeilingOffset = rawAllowedOffset;
                firstPersonCeilingClearanceCandidateOffset = rawAllowedOffset;
                firstPersonCeilingClearanceCandidateStartTime = -1f;
            }

            return stableFirstPersonCeilingOffset;
        }

        // A raw value within the band clears any pending rise.
        firstPersonCeilingClearanceCandidateOffset = stableFirstPersonCeilingOffset;
        firstPersonCeilingClearanceCandidateStartTime = -1f;
        return stableFirstPersonCeilingOffset;
    }

    private bool TryGetFirstPersonCeilingProbe(out Vector3 origin, out Collider playerCollider, out Transform localPlayerRoot)
    {
        origin = Vector3.zero;
        playerCollider = null;
        localPlayerRoot = null;

        try
        {
            PlayerController controller = PlayerController.instance;
            if (controller == null)
            {
                return false;
            }

            Collider candidate = controller.col;
            if (candidate == null || !candidate.enabled || !candidate.gameObject.activeInHierarchy)
            {
                return false;
            }

            Bounds bounds = candidate.bounds;
            // A collider with near-zero bounds gives no probe, leaving the full 0.6 in place.
            if (bounds.size.sqrMagnitude <= 0.0001f)
            {
                return false;
            }

            Transform controllerTransform = controller.transform;
            Transform root = controllerTransform.parent;
            // Origin is the horizontal centre of the collider bounds, 0.01 above their top.
            origin = new Vector3(bounds.center.x, bounds.max.y + FirstPersonCeilingProbeOriginLift, bounds.center.z);
            playerCollider = candidate;
            // The controller's parent, or the controller itself if it has none, is the hierarchy
            // whose colliders the probe skips.
            localPlayerRoot = root != null ? root : controllerTransform;
            return true;
        }
        catch
        {
            playerCollider = null;
            localPlayerRoot = null;
            return false;
        }
    }

    /// <summary>
    /// Checks run in order; an exception in a hierarchy or component check just moves to the next
    /// one, while failure to read the layer or rigidbody ignores the hit. A hit counts only on a
    /// Default-layer collider without an attached rigidbody that belongs to no player, this host,
    /// grabbable object or enemy.
    /// </summary>
    private bool IsIgnoredFirstPersonCeilingCollider(Collider collider, Collider playerCollider, Transform localPlayerRoot)
    {
        if (collider == null)
        {
            return true;
        }

        if (playerCollider != null && collider == playerCollider)
        {
            return true;
        }

        try
        {
            Transform colliderTransform = collider.transform;
            if (localPlayerRoot != null && (colliderTransform == localPlayerRoot || colliderTransform.IsChildOf(localPlayerRoot)))
            {
                return true;
            }
        }
        catch
        {
        }

        try
        {
            Transform chatEffectHost = transform;
            Transform colliderHost = collider.transform;
            if (colliderHost == chatEffectHost || colliderHost.IsChildOf(chatEffectHost))
            {
                return true;
            }
        }
        catch
        {
        }

        try
        {
            if (collider.GetComponentInParent<PhysGrabObject>() != null)
            {
                return true;
            }
        }
        catch
        {
        }

        try
        {
            if (collider.GetComponentInParent<PlayerAvatar>() != null)
            {
                return true;
            }
        }
        catch
        {
        }

        try
        {
            if (collider.GetComponentInParent<EnemyParent>() != null || collider.GetComponentInParent<Enemy>() != null)
            {
                return true;
            }
        }
        catch
        {
        }

        try
        {
            // Rechecks the layer of each hit even though the query mask already selects Default.
            if (collider.gameObject.layer != FirstPersonCeilingLayer)
            {
                return true;
            }
        }
        catch
        {
            return true;
        }

        try
        {
            if (collider.attachedRigidbody != null)
            {
                return true;
            }
        }
        catch
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Crouching, crawling and sliding are low camera modes. Treat any of them as a first-person low stance so a
    /// protein effect never raises the camera while the local avatar is intentionally low.
    /// </summary>
    private bool IsLocalPlayerInLowCameraState()
    {
        try
        {
            PlayerController controller = PlayerController.instance;
            if (controller == null)
            {
                return false;
            }

            // Any exception counts as not low, leaving the raise allowed.
            return controller.Crouching || controller.Crawling || controller.Sliding;
        }
        catch
        {
            return false;
        }
    }

    private void ApplyFirstPersonCameraOffset(float yOffset)
    {
        if (!capturedCameraPlayerOffset)
        {
            return;
        }

        CameraPosition cameraPosition = GetCameraPosition();
        if (cameraPosition == null)
        {
            return;
        }

        yOffset = Mathf.Clamp(yOffset, 0f, FirstPersonHeightOffset);

        // Keep any outside/default playerOffset and only touch this effect's delta.
        Vector3 currentOffset = cameraPosition.playerOffset;
        // e.g. y is 2.1 from a baseline of 1.5 plus a delta of 0.6; applying 0.3 gives 2.1 − 0.6 +
        // 0.3 = 1.8, and changes made by others in between are kept.
        currentOffset.y -= currentFirstPersonCameraOffset;
        currentFirstPersonCameraOffset = yOffset;
        currentOffset.y += currentFirstPersonCameraOffset;
        cameraPosition.playerOffset = currentOffset;
    }

    private void RestoreFirstPersonCameraOffset()
    {
        if (!capturedCameraPlayerOffset)
        {
            return;
        }

        try
        {
            CameraPosition cameraPosition = GetCameraPosition();
            if (cameraPosition != null)
            {
                Vector3 offset = cameraPosition.playerOffset;
                // Only this effect's delta is removed, leaving the rest of playerOffset as it is.
                offset.y -= currentFirstPersonCameraOffset;
                cameraPosition.playerOffset = offset;
            }
        }
        catch
        {
            // Best effort during teardown.
        }

        // The tracked state is cleared even when no camera was found; capturedCameraPlayerOffset
        // stays set.
        currentFirstPersonCameraOffset = 0f;
        firstPersonCameraAnimationActive = false;
        stableFirstPersonCeilingOffset = FirstPersonHeightOffset;
        firstPersonCeilingClearanceCandidateOffset = FirstPersonHeightOffset;
        firstPersonCeilingClearanceCandidateStartTime = -1f;
    }

    private CameraPosition GetCameraPosition()
    {
        try
        {
            return CameraPosition.instance;
        }
        catch
        {
            return null;
        }
    }

    private bool IsLocalAvatar()
    {
        try
        {
            PlayerAvatar localAvatar = PlayerAvatar.instance;
            PlayerAvatar myAvatar = GetComponent<PlayerAvatar>();

            // True only when this object's avatar is the same instance as PlayerAvatar.instance.
            return localAvatar != null && myAvatar != null && localAvatar.GetInstanceID() == myAvatar.GetInstanceID();
        }
        catch
        {
            return false;
        }
    }

    private void RestoreOriginalScales()
    {
        if (scalesRestored)
        {
            return;
        }

        // Set before the loop, so a failed write is not retried and OnDestroy does not restore a
        // second time.
        scalesRestored = true;
        int restoredRoots = 0;

        foreach (ScaleTarget target in scaleTargets)
        {
            if (target == null || target.Transform == null)
            {
                continue;
            }

            try
            {
                target.Transform.localScale = target.OriginalScale;
                restoredRoots++;
            }
            catch
            {
                // Best effort cleanup path.
            }
        }

        if (Plugin.ExtendedLogging.Value)
        {
            Plugin.Log.LogInfo(
                "RTI Protein visual scale restored.\n" +
                "  Object: " + gameObject.name + "\n" +
                "  Trigger ID: " + triggerId + "\n" +
                "  Source: " + source + "\n" +
                "  Restored roots: " + restoredRoots);
        }
    }
}
