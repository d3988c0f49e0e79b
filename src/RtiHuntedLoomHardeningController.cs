/*
 * Turns a spawned enemy whose trigger record matches the hunted event into a tougher, visibly
 * marked target, by attaching this component and changing the enemy's own members through
 * reflection. Attach adds or reuses the component, and Initialize waits three frames before
 * running the one-shot steps: a red shader overlay and the grab-force requirement on every peer,
 * plus the health multiplier and stun clamp on the host. Each frame, Update animates overlay
 * opacity, runs an overcharge meter for a local grabber holding the enemy, and on the host
 * re-clamps stun timers twice a second. Static fields cache shared materials and sprites across
 * instances, while the overlay objects and runtime materials each instance creates are destroyed
 * in OnDestroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// One instance lives on each hardened enemy object. Its per-instance flags make every apply
    /// step run at most once, even when Attach is called again for the same object.
    /// </summary>
    internal sealed class RtiHuntedLoomHardeningController : MonoBehaviour
    {
        /// <summary>
        /// Kept only to fill the User and Trigger ID lines of log output. Each Initialize call
        /// replaces it, including calls after the coroutine has already started.
        /// </summary>
        private TriggerAttributionRecord sourceRecord;

        /// <summary>
        /// Set before the coroutine starts, so repeated Initialize calls cannot start a second
        /// DelayedInitialize.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Guards against compounding: running the multiplier twice would scale health by the
        /// multiplier squared.
        /// </summary>
        private bool healthApplied;
        /// <summary>
        /// Set before the material load is attempted, so a failed load is not retried on this
        /// instance.
        /// </summary>
        private bool visualsApplied;
        private bool grabForceApplied;

        /// <summary>
        /// Starts at zero, so the first host Update after spawn clamps at once and then waits 0.5
        /// seconds between passes.
        /// </summary>
        private float nextStunClampTime;

        /// <summary>
        /// The point light from CreateGlowLight. OnDestroy destroys it and clears the reference.
        /// </summary>
        private GameObject glowLightObject;

        /// <summary>
        /// Scales outline copies 4.5 percent larger than their source mesh.
        /// </summary>
        private const float OutlineScaleMultiplier = 1.045f;
        /// <summary>
        /// A ring gets 41 points, one more than the segment count, so the last point lands back on
        /// the first and closes the circle.
        /// </summary>
        private const int AuraRingSegments = 40;
        private const int MaximumOutlineRenderers = 5;
        /// <summary>
        /// The four static caches are built once and shared by all instances. They use
        /// HideAndDontSave, and OnDestroy does not destroy them.
        /// </summary>
        private static Material sharedAuraMaterial;
        private static Material sharedSoftGlowMaterial;
        private static Texture2D sharedSoftGlowTexture;
        private static Sprite sharedSoftGlowSprite;

        /// <summary>
        /// Owned child objects (shader overlays and glow sprites) that OnDestroy destroys
        /// explicitly. This also covers the case where only this component is removed and the enemy
        /// object remains.
        /// </summary>
        private readonly List<GameObject> outlineObjects = new List<GameObject>();
        /// <summary>
        /// Per-instance material copies. UpdateLoomShaderOpacity drives their opacity, and
        /// OnDestroy destroys them.
        /// </summary>
        private readonly List<LoomShaderMaterialState> createdMaterials = new List<LoomShaderMaterialState>();
        /// <summary>
        /// Template loaded once from the asset bundle and then copied per renderer. The copies are
        /// modified; this template never is.
        /// </summary>
        private static Material sharedLoomShaderMaterial;
        private const string LoomShaderMaterialAssetName = "RTI_RedOutline";
        private const string LoomShaderOpacityPropertyName = "_OutlineOpacity";
        /// <summary>
        /// Opacity rises from 0 to 1 over the fade-in time. After the fade-out start, it falls from
        /// 1 to the fade-out opacity over the fade-out time, then holds there.
        /// </summary>
        private const float LoomShaderFadeInSeconds = 0.50f;
        private const float LoomShaderFadeOutSeconds = 2.00f;
        private const float LoomShaderFadeOutOpacity = 0.10f;
        /// <summary>
        /// The value -1 means "not started": UpdateLoomShaderOpacity does nothing until
        /// ApplyRedGlow sets a real time.
        /// </summary>
        private float loomShaderStartedAtTime = -1.0f;
        /// <summary>
        /// A value of zero or less means no fade-out has been scheduled, and
        /// GetCurrentLoomShaderOpacity then returns the fade-in value only.
        /// </summary>
        private float loomShaderFadeOutStartsAtTime = -1.0f;
        /// <summary>
        /// The -1 initial value differs from any clamped opacity, so the first unforced update
        /// always writes.
        /// </summary>
        private float lastAppliedLoomShaderOpacity = -1.0f;

        /// <summary>
        /// One session per local grabber, keyed by Unity instance ID. It holds when the hold began,
        /// when the grabber was last seen holding, and whether the impact has already fired.
        /// </summary>
        private readonly Dictionary<int, GrabberOverchargeSession> overchargeSessions = new Dictionary<int, GrabberOverchargeSession>();
        /// <summary>
        /// Resolved lazily. Unity's null check means a destroyed PhysGrabObject is looked up again.
        /// </summary>
        private PhysGrabObject cachedPhysGrabObject;

        /// <summary>
        /// The record must name the hunted event in either Command or Effect, case-insensitively.
        /// For example, Command "EventHunted" with DisplayName "Hunted Loom" passes. A matching
        /// Effect with DisplayName "Huntsman" and ObjectName "Bowtie" fails.
        /// </summary>
        public static bool IsHuntedLoomRecord(TriggerAttributionRecord record)
        {
            if (record == null)
            {
                return false;
            }

            bool event_matches =
                string.Equals(record.Command, "eventhunted", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(record.Effect, "eventhunted", StringComparison.OrdinalIgnoreCase);

            if (!event_matches)
            {
                return false;
            }

            // A display name containing "Hunted" passes even without "Loom". ContainsIgnoreCase
            // treats null or blank names as no match.
            bool object_matches =
                ContainsIgnoreCase(record.DisplayName, "Loom") ||
                ContainsIgnoreCase(record.ObjectName, "Loom") ||
                ContainsIgnoreCase(record.DisplayName, "Hunted");

            return object_matches;
        }

        /// <summary>
        /// Does nothing on null input or on a record that fails IsHuntedLoomRecord.
        /// </summary>
        public static void Attach(GameObject spawnedObject, TriggerAttributionRecord record)
        {
            if (spawnedObject == null || record == null)
            {
                return;
            }

            if (!IsHuntedLoomRecord(record))
            {
                return;
            }

            // An existing controller is reused, so a second Attach updates the record instead of
            // stacking a second component.
            RtiHuntedLoomHardeningController controller = spawnedObject.GetComponent<RtiHuntedLoomHardeningController>();

            if (controller == null)
            {
                controller = spawnedObject.AddComponent<RtiHuntedLoomHardeningController>();
            }

            controller.Initialize(record);
        }

        /// <summary>
        /// Does nothing unless Attach has already added a controller, so callers must attach first.
        /// </summary>
        public static void ConfigureVisualLifetime(GameObject spawnedObject, float duration)
        {
            if (spawnedObject == null)
            {
                return;
            }

            RtiHuntedLoomHardeningController controller = spawnedObject.GetComponent<RtiHuntedLoomHardeningController>();

            if (controller == null)
            {
                return;
            }

            controller.ConfigureVisualLifetime(duration);
        }

        /// <summary>
        /// The fade-out is scheduled relative to this call. For example, a duration of 10 starts
        /// the fade 8 seconds from now, and it reaches the floor opacity at 10. A duration of 1
        /// gives max(0.5, -1) = 0.5. A duration of 0 is first raised to 0.1 and also gives 0.5. The
        /// 0.5 floor equals the fade-in length.
        /// </summary>
        private void ConfigureVisualLifetime(float duration)
        {
            float readableDuration = Math.Max(0.10f, duration);
            float fade_out_start_seconds = Math.Max(LoomShaderFadeInSeconds, readableDuration - LoomShaderFadeOutSeconds);
            loomShaderFadeOutStartsAtTime = UnityEngine.Time.time + fade_out_start_seconds;
        }

        /// <summary>
        /// The record is stored before the guard, so later calls still refresh the logged user and
        /// trigger ID.
        /// </summary>
        public void Initialize(TriggerAttributionRecord record)
        {
            sourceRecord = record;

            if (initialized)
            {
                return;
            }

            initialized = true;
            StartCoroutine(DelayedInitialize());
        }

        /// <summary>
        /// The three yields defer the apply steps by three frames. By then, values set by the
        /// object's own Awake and Start are in place before they are read and overwritten.
        /// </summary>
        private IEnumerator DelayedInitialize()
        {
            yield return null;
            yield return null;
            yield return null;

            // The visual and grab-force steps run on every peer. Health and stun changes are
            // limited to the host or singleplayer, so only that side writes them.
            ApplyRedGlow();
            ApplyGrabForceRequirement();

            if (IsHostOrSingleplayer())
            {
                ApplyHealthMultiplier();
                ClampStunDuration();
            }
        }

        /// <summary>
        /// Opacity and overcharge are updated every frame on every peer. The stun clamp is
        /// host-only and throttled to one pass per 0.5 seconds.
        /// </summary>
        private void Update()
        {
            UpdateLoomShaderOpacity();
            ApplyGrabberOvercharge();

            if (!IsHostOrSingleplayer())
            {
                return;
            }

            if (Time.time < nextStunClampTime)
            {
                return;
            }

            nextStunClampTime = Time.time + 0.50f;
            ClampStunDuration();
        }

        /// <summary>
        /// Destroys only what this instance created: overlay and glow objects, the glow light, and
        /// runtime material copies. The static shared assets stay alive for other instances.
        /// </summary>
        private void OnDestroy()
        {
            foreach (GameObject outline_object in outlineObjects)
            {
                if (outline_object != null)
                {
                    UnityEngine.Object.Destroy(outline_object);
                }
            }

            outlineObjects.Clear();

            if (glowLightObject != null)
            {
                UnityEngine.Object.Destroy(glowLightObject);
                glowLightObject = null;
            }

            foreach (LoomShaderMaterialState material_state in createdMaterials)
            {
                if (material_state != null && material_state.Material != null)
                {
                    UnityEngine.Object.Destroy(material_state.Material);
                }
            }

            createdMaterials.Clear();
        }

        /// <summary>
        /// Sets the required grab strength on components whose concrete type name is exactly
        /// EnemyRigidbody. Subclasses with other names do not match. The flag limits this to a
        /// single pass per instance.
        /// </summary>
        private void ApplyGrabForceRequirement()
        {
            if (grabForceApplied)
            {
                return;
            }

            grabForceApplied = true;

            float requiredGrabForce = RtiHuntedEventOptions.LoomGrabForceRequired;
            int changed_member_count = 0;
            StringBuilder changed_member_builder = new StringBuilder();

            // Passing true includes inactive children, so disabled parts of the enemy are changed
            // as well.
            Component[] components = GetComponentsInChildren<Component>(true);

            foreach (Component component in components)
            {
                if (component == null)
                {
                    continue;
                }

                bool is_enemy_rigidbody = string.Equals(
                    component.GetType().Name,
                    "EnemyRigidbody",
                    StringComparison.OrdinalIgnoreCase);

                if (!is_enemy_rigidbody)
                {
                    continue;
                }

                // grabForceNeeded is read first, and its amount member is then set. If
                // grabForceNeeded is a struct, the nested helper writes the modified copy back.
                if (TrySetNestedRuntimeFloatMember(
                        component,
                        "grabForceNeeded",
                        "amount",
                        requiredGrabForce))
                {
                    changed_member_count++;

                    AppendLimitedReport(
                        changed_member_builder,
                        component.GetType().Name + ".grabForceNeeded.amount");
                }
            }

            // Only reports the pass. Changed members are gathered through AppendLimitedReport, so
            // a long list is cut off.
            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Applied Hunted Loom grab strength requirement:\n" +
                    "  Object: " + gameObject.name + "\n" +
                    "  Required strength: " + requiredGrabForce.ToString("0.###") + "\n" +
                    "  Changed members: " + changed_member_count + "\n" +
                    "  Members: " + (changed_member_builder.Length == 0 ? "none" : changed_member_builder.ToString()) + "\n" +
                    "  User: " + (sourceRecord == null ? "" : sourceRecord.User) + "\n" +
                    "  Trigger ID: " + (sourceRecord == null ? "" : sourceRecord.TriggerId)
                );
            }
        }

        /// <summary>
        /// Gathers local grabbers holding this enemy from two sources, the object's playerGrabbing
        /// list and the static local PhysGrabber. The shared seen set and the keyed session
        /// dictionary mean a grabber found by both paths still has a single session.
        /// </summary>
        private void ApplyGrabberOvercharge()
        {
            PhysGrabObject physGrabObject = ResolveHuntedPhysGrabObject();

            // With no PhysGrabObject there is nothing to hold, so all sessions are dropped and any
            // progress is lost.
            if (physGrabObject == null)
            {
                overchargeSessions.Clear();
                return;
            }

            // Rebuilt every frame. Only grabbers added here are exempt from the staleness check in
            // RemoveStaleOverchargeSessions.
            HashSet<int> seen_grabber_ids = new HashSet<int>();

            // Each source is wrapped separately and its exceptions are swallowed, so a failure in
            // the list path still lets the local-instance path run.
            try
            {
                if (physGrabObject.playerGrabbing != null)
                {
                    foreach (PhysGrabber grabber in physGrabObject.playerGrabbing)
                    {
                        ApplyGrabberOverchargeIfLocal(grabber, physGrabObject, seen_grabber_ids);
                    }
                }
            }
            catch
            {
            }

            try
            {
                PhysGrabber local_grabber = PhysGrabber.instance;

                if (local_grabber != null && IsGrabberHoldingPhysGrabObject(local_grabber, physGrabObject))
                {
                    ApplyGrabberOverchargeIfLocal(local_grabber, physGrabObject, seen_grabber_ids);
                }
            }
            catch
            {
            }

            // Runs even after a swallowed exception, so sessions for grabbers that let go still
            // age out.
            RemoveStaleOverchargeSessions(seen_grabber_ids);
        }

        /// <summary>
        /// Advances the overcharge meter for one grabber. It acts only on local grabbers that are
        /// still holding this enemy, so each peer drives its own player's meter.
        /// </summary>
        private void ApplyGrabberOverchargeIfLocal(
            PhysGrabber grabber,
            PhysGrabObject physGrabObject,
            HashSet<int> seenGrabbers
        )
        {
            if (grabber == null || physGrabObject == null)
            {
                return;
            }

            if (!grabber.isLocal)
            {
                return;
            }

            if (!IsGrabberHoldingPhysGrabObject(grabber, physGrabObject))
            {
                return;
            }

            int grabber_id = grabber.GetInstanceID();
            seenGrabbers.Add(grabber_id);

            // A new session starts at the current time with the meter at zero. Each fresh grab
            // therefore fills from empty.
            if (!overchargeSessions.TryGetValue(grabber_id, out GrabberOverchargeSession session))
            {
                session = new GrabberOverchargeSession
                {
                    StartedAtTime = UnityEngine.Time.time,
                    LastSeenTime = UnityEngine.Time.time,
                    ImpactTriggered = false
                };

                overchargeSessions[grabber_id] = session;

                SetGrabberOverchargeMeter(grabber, 0.0f);

                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "Hunted Loom grabber overcharge started:\n" +
                        "  Loom: " + gameObject.name + "\n" +
                        "  Grabber: " + grabber.name + "\n" +
                        "  Fill seconds: " + RtiHuntedEventOptions.GrabberOverchargeSeconds.ToString("0.###") + "\n" +
                        "  User: " + (sourceRecord == null ? "" : sourceRecord.User) + "\n" +
                        "  Trigger ID: " + (sourceRecord == null ? "" : sourceRecord.TriggerId));
                }
            }

            // Updated before the ImpactTriggered check, so a session that has already fired stays
            // alive while the hold continues. This stops the impact from repeating on a continued
            // hold.
            session.LastSeenTime = UnityEngine.Time.time;

            if (session.ImpactTriggered)
            {
                return;
            }

            // Progress is elapsed hold time divided by the fill time, with the fill time floored
            // at 0.05 to avoid dividing by zero or a negative value. For example, with 4 fill
            // seconds, 3 seconds of holding gives 0.75, and 4 or more gives 1.
            float effective_fill_seconds = Mathf.Max(0.05f, RtiHuntedEventOptions.GrabberOverchargeSeconds);
            float progress = Mathf.Clamp01(
                (UnityEngine.Time.time - session.StartedAtTime) / effective_fill_seconds
            );

            SetGrabberOverchargeMeter(grabber, progress);

            // Below a full meter, only the display is updated.
            if (progress < 1.0f)
            {
                return;
            }

            // The flag is set before the impact call, so an exception during the impact cannot
            // make it fire again on the next frame.
            session.ImpactTriggered = true;
            SetGrabberOverchargeMeter(grabber, 1.0f);
            TriggerNativeGrabberOverchargeImpact(grabber);
        }

        /// <summary>
        /// Checks the grabbed flag first, then the grabbed PhysGrabObject member, then the grabbed
        /// transform. The member read alone decides when it yields a PhysGrabObject. The transform
        /// search runs only when that member is missing or null.
        /// </summary>
        private static bool IsGrabberHoldingPhysGrabObject(
            PhysGrabber grabber,
            PhysGrabObject physGrabObject
        )
        {
            if (grabber == null || physGrabObject == null)
            {
                return false;
            }

            try
            {
                if (!grabber.grabbed)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            object grabbed_physgrabobject_value = GetRuntimeMemberValue(grabber, "grabbedPhysGrabObject");

            if (grabbed_physgrabobject_value is PhysGrabObject grabbed_physgrabobject)
            {
                // Instance IDs are compared as well as references, so two wrappers for the same
                // Unity object still match.
                return grabbed_physgrabobject == physGrabObject ||
                       grabbed_physgrabobject.GetInstanceID() == physGrabObject.GetInstanceID();
            }

            object grabbed_transform_value = GetRuntimeMemberValue(grabber, "grabbedObjectTransform");

            if (grabbed_transform_value is Transform grabbed_transform)
            {
                // The transform may be a child, the object itself or a parent of the
                // PhysGrabObject, so the search tries the object itself, then its parents, then
                // its children (including inactive ones).
                PhysGrabObject from_transform = grabbed_transform.GetComponent<PhysGrabObject>();

                if (from_transform == null)
                {
                    from_transform = grabbed_transform.GetComponentInParent<PhysGrabObject>();
                }

                if (from_transform == null)
                {
                    from_transform = grabbed_transform.GetComponentInChildren<PhysGrabObject>(true);
                }

                if (from_transform != null)
                {
                    return from_transform == physGrabObject ||
                           from_transform.GetInstanceID() == physGrabObject.GetInstanceID();
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps sessions seen this frame. Unseen sessions are kept for up to 0.25 seconds after
        /// they were last seen, so a brief dropout keeps its progress. For example, after a release
        /// at t=10.0, the session is still present at t=10.2 and removed at t=10.3. Stale IDs are
        /// gathered first and removed afterwards, because a dictionary cannot be changed while it
        /// is being enumerated.
        /// </summary>
        private void RemoveStaleOverchargeSessions(HashSet<int> seenGrabbers)
        {
            if (overchargeSessions.Count == 0)
            {
                return;
            }

            List<int> stale_ids = new List<int>();

            foreach (KeyValuePair<int, GrabberOverchargeSession> pair in overchargeSessions)
            {
                if (seenGrabbers != null && seenGrabbers.Contains(pair.Key))
                {
                    continue;
                }

                if (pair.Value == null || UnityEngine.Time.time - pair.Value.LastSeenTime > 0.25f)
                {
                    stale_ids.Add(pair.Key);
                }
            }

            foreach (int stale_id in stale_ids)
            {
                overchargeSessions.Remove(stale_id);
            }
        }

        /// <summary>
        /// If no PhysGrabObject exists, the cache stays null and the child search repeats on the
        /// next frame.
        /// </summary>
        private PhysGrabObject ResolveHuntedPhysGrabObject()
        {
            if (cachedPhysGrabObject != null)
            {
                return cachedPhysGrabObject;
            }

            try
            {
                cachedPhysGrabObject = GetComponentInChildren<PhysGrabObject>(true);
            }
            catch
            {
                cachedPhysGrabObject = null;
            }

            return cachedPhysGrabObject;
        }

        /// <summary>
        /// Writes the meter by member name; members that are not found are skipped silently. The
        /// byte form is scaled to 0 to 200, so a progress of 0.5 becomes 100. The timer and amount
        /// are reset to zero and the decrease cooldown to 1.5 seconds on each call, and the call
        /// repeats every frame during a hold.
        /// </summary>
        private static void SetGrabberOverchargeMeter(PhysGrabber grabber, float progress)
        {
            if (grabber == null)
            {
                return;
            }

            float clamped_progress = Mathf.Clamp01(progress);

            TrySetRuntimeMember(grabber, "physGrabBeamOverChargeFloat", clamped_progress);
            TrySetRuntimeMember(grabber, "physGrabBeamOverCharge", (byte)Mathf.Clamp(
                Mathf.RoundToInt(clamped_progress * 200.0f),
                0,
                200
            ));
            TrySetRuntimeMember(grabber, "physGrabBeamOverChargeTimer", 0.0f);
            TrySetRuntimeMember(grabber, "physGrabBeamOverChargeAmount", 0.0f);
            TrySetRuntimeMember(grabber, "physGrabBeamOverchargeDecreaseCooldown", 1.50f);
        }

        /// <summary>
        /// First tries a method named PhysGrabOverChargeImpact with no arguments on the grabber.
        /// Failing that, it looks for a PhysGrabBeam on the GameObject held in the grabber's
        /// physGrabBeam member and calls OverChargeLaunchPlayer. The log records whether either
        /// path ran.
        /// </summary>
        private void TriggerNativeGrabberOverchargeImpact(PhysGrabber grabber)
        {
            if (grabber == null)
            {
                return;
            }

            bool was_invoked = TryInvokeRuntimeMethod(grabber, "PhysGrabOverChargeImpact");

            if (!was_invoked)
            {
                try
                {
                    object physgrabbeam_value = GetRuntimeMemberValue(grabber, "physGrabBeam");

                    if (physgrabbeam_value is GameObject physgrabbeam_object)
                    {
                        PhysGrabBeam physgrabbeam_component = physgrabbeam_object.GetComponent<PhysGrabBeam>();

                        if (physgrabbeam_component != null)
                        {
                            physgrabbeam_component.OverChargeLaunchPlayer();
                            was_invoked = true;
                        }
                    }
                }
                catch
                {
                }
            }

            // Runs whether or not an impact was invoked.
            TrySetRuntimeMember(grabber, "physGrabBeamOverChargeTimer", 0.0f);

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Hunted Loom grabber overcharge impact triggered:\n" +
                    "  Loom: " + gameObject.name + "\n" +
                    "  Grabber: " + grabber.name + "\n" +
                    "  Native impact invoked: " + was_invoked + "\n" +
                    "  User: " + (sourceRecord == null ? "" : sourceRecord.User) + "\n" +
                    "  Trigger ID: " + (sourceRecord == null ? "" : sourceRecord.TriggerId)
                );
            }
        }

        /// <summary>
        /// Scales every writable member whose name passes IsLikelyHealthMember, on every component
        /// in the hierarchy. For example, a health field of 100 with a multiplier of 2.5 becomes
        /// 250. Host only, and guarded by healthApplied so the scaling never compounds.
        /// </summary>
        private void ApplyHealthMultiplier()
        {
            if (healthApplied)
            {
                return;
            }

            healthApplied = true;

            int changed_member_count = 0;
            StringBuilder changed_member_builder = new StringBuilder();

            Component[] components = GetComponentsInChildren<Component>(true);

            foreach (Component component in components)
            {
                if (component == null)
                {
                    continue;
                }

                Type component_type = component.GetType();

                // Walks up the type chain and stops before Component or MonoBehaviour, so Unity's
                // own base members are not scanned. DeclaredOnly makes each level contribute just
                // its own members, so no member is visited twice through inheritance.
                for (
                    Type current_type = component_type;
                    current_type != null &&
                    current_type != typeof(Component) &&
                    current_type != typeof(MonoBehaviour);
                    current_type = current_type.BaseType)
                {
                    FieldInfo[] fields = current_type.GetFields(
                        BindingFlags.Instance |
                        BindingFlags.Public |
                        BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly
                    );

                    foreach (FieldInfo field in fields)
                    {
                        // readonly fields are skipped, since they are not meant to change after
                        // construction.
                        if (field == null || field.IsInitOnly)
                        {
                            continue;
                        }

                        if (!IsLikelyHealthMember(field.Name))
                        {
                            continue;
                        }

                        if (TryMultiplyNumericField(
                                component,
                                field,
                                RtiHuntedEventOptions.LoomHealthMultiplier))
                        {
                            changed_member_count++;
                            AppendLimitedReport(
                                changed_member_builder,
                                component.GetType().Name + "." + field.Name
                            );
                        }
                    }

                    PropertyInfo[] properties = current_type.GetProperties(
                        BindingFlags.Instance |
                        BindingFlags.Public |
                        BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly
                    );

                    foreach (PropertyInfo property in properties)
                    {
                        // Properties need both a getter and a setter, because the value is read,
                        // multiplied and written back.
                        if (property == null || !property.CanRead || !property.CanWrite)
                        {
                            continue;
                        }

                        if (!IsLikelyHealthMember(property.Name))
                        {
                            continue;
                        }

                        if (TryMultiplyNumericProperty(
                                component,
                                property,
                                RtiHuntedEventOptions.LoomHealthMultiplier))
                        {
                            changed_member_count++;
                            AppendLimitedReport(
                                changed_member_builder,
                                component.GetType().Name + "." + property.Name
                            );
                        }
                    }
                }
            }

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Applied Hunted Loom hardening:\n" +
                    "  Object: " + gameObject.name + "\n" +
                    "  Health multiplier: " + RtiHuntedEventOptions.LoomHealthMultiplier + "\n" +
                    "  Changed health members: " + changed_member_count + "\n" +
                    "  Members: " + (changed_member_builder.Length == 0 ? "none" : changed_member_builder.ToString()) + "\n" +
                    "  User: " + (sourceRecord == null ? "" : sourceRecord.User) + "\n" +
                    "  Trigger ID: " + (sourceRecord == null ? "" : sourceRecord.TriggerId)
                );
            }
        }

        /// <summary>
        /// Caps stun-related timers on components whose type name contains EnemyShadow or Loom.
        /// Timers are only lowered, never raised. For example, with a maximum of 2, a stunTimer of
        /// 5 becomes 2 and one of 1.5 is left alone. A maximum of zero or less turns the clamp off.
        /// </summary>
        private void ClampStunDuration()
        {
            float maximum_stun_seconds = RtiHuntedEventOptions.LoomMaximumStunSeconds;

            if (maximum_stun_seconds <= 0.0f)
            {
                return;
            }

            Component[] components = GetComponentsInChildren<Component>(true);
            int changed_timer_count = 0;

            foreach (Component component in components)
            {
                if (component == null)
                {
                    continue;
                }

                string type_name = component.GetType().Name;

                // This controller's own type name contains "Loom", so it passes this filter too,
                // but it declares none of the listed timer names.
                if (!ContainsIgnoreCase(type_name, "EnemyShadow") &&
                    !ContainsIgnoreCase(type_name, "Loom"))
                {
                    continue;
                }

                bool is_stun_state = false;
                object state_value;

                // currentState is turned into text, typically an enum name, to decide whether the
                // general state timers currently measure a stun or hurt state.
                if (TryReadRuntimeMember(component, "currentState", out state_value))
                {
                    is_stun_state = IsStunState(state_value == null ? "" : state_value.ToString());
                }

                string[] timer_names =
                {
                    "stateTimer",
                    "stateTimerClient",
                    "stunTimer",
                    "stunnedTimer",
                    "stunTime",
                    "stunnedTime",
                    "hurtTimer",
                    "hurtTimerClient"
                };

                foreach (string timer_name in timer_names)
                {
                    // stateTimer and stateTimerClient time whatever state is active, so they are
                    // clamped only while the state name contains stun or hurt. For example, a
                    // stateTimer of 8 in an "Idle" state is left alone. The dedicated stun and
                    // hurt timers are clamped in any state.
                    if (string.Equals(timer_name, "stateTimer", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(timer_name, "stateTimerClient", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!is_stun_state)
                        {
                            continue;
                        }
                    }

                    if (TryClampFloatMember(component, timer_name, maximum_stun_seconds))
                    {
                        changed_timer_count++;
                    }
                }
            }

            if (changed_timer_count > 0 && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Clamped Hunted Loom stun duration.\n" +
                    "  Object: " + gameObject.name + "\n" +
                    "  Maximum seconds: " + maximum_stun_seconds + "\n" +
                    "  Changed timer members: " + changed_timer_count
                );
            }
        }

        /// <summary>
        /// Gives each eligible renderer a child overlay object with its own copy of the shader
        /// material. Each copy starts at zero opacity and then fades in. If the material cannot be
        /// loaded, nothing is created, and visualsApplied is already set, so this instance does not
        /// retry.
        /// </summary>
        private void ApplyRedGlow()
        {
            if (visualsApplied)
            {
                return;
            }

            visualsApplied = true;
            // The fade-in clock starts here, three frames after Initialize, not when the enemy
            // spawned.
            loomShaderStartedAtTime = UnityEngine.Time.time;

            Material shader_material = GetOrLoadLoomShaderMaterial();

            if (shader_material == null)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogWarning(
                        "Hunted Loom shader material could not be loaded from rti_assets: " +
                        LoomShaderMaterialAssetName +
                        ". Legacy Hunted red VFX were not applied.");
                }

                return;
            }

            int overlay_count = 0;
            int runtime_material_count = 0;
            // The renderer array is taken before any overlay exists, so the new overlays are never
            // overlaid themselves.
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);

            foreach (Renderer renderer in renderers)
            {
                if (renderer == null || ShouldSkipRenderer(renderer))
                {
                    continue;
                }

                // Each renderer gets its own copy, and each copy is destroyed in OnDestroy. The
                // shared template is never changed.
                Material runtime_material = new Material(shader_material);
                runtime_material.name = LoomShaderMaterialAssetName + " RTI Overlay Runtime " + overlay_count;
                runtime_material.hideFlags = HideFlags.HideAndDontSave;
                ConfigureLoomShaderMaterial(runtime_material);

                LoomShaderMaterialState material_state = new LoomShaderMaterialState(runtime_material);
                // Starting at zero keeps the overlay invisible until UpdateLoomShaderOpacity ramps
                // it up.
                material_state.ApplyStrength(0.0f);

                GameObject overlay_object = CreateLoomShaderOverlayObject(renderer, runtime_material);

                // Renderers that are neither skinned nor mesh renderers, or that have no mesh, get
                // no overlay. Their unused material copy is destroyed here instead of being
                // tracked.
                if (overlay_object == null)
                {
                    UnityEngine.Object.Destroy(runtime_material);
                    continue;
                }

                outlineObjects.Add(overlay_object);
                createdMaterials.Add(material_state);
                overlay_count++;
                runtime_material_count++;
            }

            // A forced update writes the current opacity even if it is within 0.005 of the last
            // value written.
            UpdateLoomShaderOpacity(true);

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Applied Hunted Loom shader overlay visual: " +
                    " Object: " + gameObject.name +
                    "  Material asset: " + LoomShaderMaterialAssetName +
                    "  Renderers overlaid: " + overlay_count +
                    "  Runtime materials: " + runtime_material_count +
                    "  Fade in seconds: " + LoomShaderFadeInSeconds.ToString("0.###") +
                    "  Fade out seconds: " + LoomShaderFadeOutSeconds.ToString("0.###") +
                    "  Fade out opacity: " + LoomShaderFadeOutOpacity.ToString("0.###") +
                    "  User: " + (sourceRecord == null ? "" : sourceRecord.User) +
                    "  Trigger ID: " + (sourceRecord == null ? "" : sourceRecord.TriggerId)
                );
            }
        }

        /// <summary>
        /// Builds a second renderer that draws the same mesh with the overlay material. Skinned
        /// renderers share the source's bones and root bone, so the overlay deforms with the same
        /// skeleton. Any other renderer type returns null.
        /// </summary>
        private static GameObject CreateLoomShaderOverlayObject(Renderer sourceRenderer, Material runtimeMaterial)
        {
            if (sourceRenderer == null || runtimeMaterial == null)
            {
                return null;
            }

            if (sourceRenderer is SkinnedMeshRenderer skinned_source)
            {
                if (skinned_source.sharedMesh == null)
                {
                    return null;
                }

                GameObject overlay_object_skinned = CreateLoomShaderOverlayRoot(sourceRenderer);
                SkinnedMeshRenderer overlay_skinned = overlay_object_skinned.AddComponent<SkinnedMeshRenderer>();

                overlay_skinned.sharedMesh = skinned_source.sharedMesh;
                overlay_skinned.rootBone = skinned_source.rootBone;
                overlay_skinned.bones = skinned_source.bones;
                overlay_skinned.localBounds = skinned_source.localBounds;
                // Bounds are recomputed every frame, so the animated overlay is not culled by
                // stale bounds.
                overlay_skinned.updateWhenOffscreen = true;
                overlay_skinned.quality = skinned_source.quality;

                ConfigureLoomShaderOverlayRenderer(sourceRenderer, overlay_skinned, runtimeMaterial);

                return overlay_object_skinned;
            }

            if (sourceRenderer is MeshRenderer mesh_source)
            {
                MeshFilter source_mesh_filter = mesh_source.GetComponent<MeshFilter>();

                if (source_mesh_filter == null || source_mesh_filter.sharedMesh == null)
                {
                    return null;
                }

                GameObject overlay_object_mesh = CreateLoomShaderOverlayRoot(sourceRenderer);
                MeshFilter overlay_mesh_filter = overlay_object_mesh.AddComponent<MeshFilter>();
                overlay_mesh_filter.sharedMesh = source_mesh_filter.sharedMesh;

                MeshRenderer overlay_mesh = overlay_object_mesh.AddComponent<MeshRenderer>();
                ConfigureLoomShaderOverlayRenderer(sourceRenderer, overlay_mesh, runtimeMaterial);

                return overlay_object_mesh;
            }

            return null;
        }

        /// <summary>
        /// The overlay is a child of the source renderer with an identity local transform, so it
        /// sits exactly on top of it. It shares the source's layer, so the same cameras render it.
        /// </summary>
        private static GameObject CreateLoomShaderOverlayRoot(Renderer sourceRenderer)
        {
            GameObject overlay_root = new GameObject("RTI Hunted Loom Shader Overlay");
            overlay_root.hideFlags = HideFlags.HideAndDontSave;
            overlay_root.layer = sourceRenderer.gameObject.layer;
            overlay_root.transform.SetParent(sourceRenderer.transform, false);
            overlay_root.transform.localPosition = Vector3.zero;
            overlay_root.transform.localRotation = Quaternion.identity;
            overlay_root.transform.localScale = Vector3.one;

            return overlay_root;
        }

        /// <summary>
        /// Fills one material slot per source slot, so every submesh is covered. For example, a
        /// source with three materials gets an array of three references to the same runtime
        /// material. The source's enabled state is copied once, when the overlay is created.
        /// </summary>
        private static void ConfigureLoomShaderOverlayRenderer(
            Renderer sourceRenderer,
            Renderer overlayRenderer,
            Material runtimeMaterial
        )
        {
            if (sourceRenderer == null || overlayRenderer == null || runtimeMaterial == null)
            {
                return;
            }

            int material_slot_count = 1;

            try
            {
                Material[] source_materials = sourceRenderer.sharedMaterials;

                if (source_materials != null && source_materials.Length > 0)
                {
                    material_slot_count = source_materials.Length;
                }
            }
            catch
            {
                material_slot_count = 1;
            }

            Material[] overlay_materials = new Material[Math.Max(1, material_slot_count)];

            for (int i = 0; i < overlay_materials.Length; i++)
            {
                overlay_materials[i] = runtimeMaterial;
            }

            overlayRenderer.sharedMaterials = overlay_materials;
            overlayRenderer.enabled = sourceRenderer.enabled;
            // Shadows and probes are switched off so the overlay only tints the view and does not
            // change lighting.
            overlayRenderer.shadowCastingMode = ShadowCastingMode.Off;
            overlayRenderer.receiveShadows = false;
            overlayRenderer.lightProbeUsage = LightProbeUsage.Off;
            overlayRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        /// <summary>
        /// A successful load is cached for all instances. A null result leaves the cache empty, so
        /// the next call tries again, and an exception also yields null.
        /// </summary>
        private static Material GetOrLoadLoomShaderMaterial()
        {
            if (sharedLoomShaderMaterial != null)
            {
                return sharedLoomShaderMaterial;
            }

            try
            {
                sharedLoomShaderMaterial =
                    RepoAssets.LoadAssetExact<Material>(LoomShaderMaterialAssetName);

                return sharedLoomShaderMaterial;
            }
            catch
            {
                sharedLoomShaderMaterial = null;
                return null;
            }
        }

        private void UpdateLoomShaderOpacity()
        {
            UpdateLoomShaderOpacity(false);
        }

        /// <summary>
        /// Applies the current opacity to every tracked material, but skips the write when it has
        /// changed by less than 0.005 since the last one, unless forced.
        /// </summary>
        private void UpdateLoomShaderOpacity(bool force)
        {
            if (!visualsApplied || createdMaterials.Count == 0)
            {
                return;
            }

            // Before ApplyRedGlow runs, the start time is still the -1 sentinel, and no opacity is
            // computed.
            if (loomShaderStartedAtTime < 0.0f)
            {
                return;
            }

            float current_strength = GetCurrentLoomShaderOpacity();

            if (!force && Mathf.Abs(current_strength - lastAppliedLoomShaderOpacity) < 0.005f)
            {
                return;
            }

            lastAppliedLoomShaderOpacity = current_strength;

            foreach (LoomShaderMaterialState material_state in createdMaterials)
            {
                if (material_state == null)
                {
                    continue;
                }

                material_state.ApplyStrength(current_strength);
            }
        }

        /// <summary>
        /// Fade-in progress is elapsed time over 0.5 seconds. For example, a start at t=5 gives 0.5
        /// at t=5.25. Once the fade-out time is reached, the fade-in value is ignored and opacity
        /// goes from 1 toward 0.1 over 2 seconds. For example, with a fade start at t=20, opacity
        /// is 0.55 at t=21 and holds at 0.1 from t=22.
        /// </summary>
        private float GetCurrentLoomShaderOpacity()
        {
            float fade_in_progress = Mathf.Clamp01(
                (UnityEngine.Time.time - loomShaderStartedAtTime) /
                Mathf.Max(0.01f, LoomShaderFadeInSeconds)
            );

            // The positive check keeps the -1 sentinel from counting as a time that has already
            // passed.
            if (loomShaderFadeOutStartsAtTime > 0.0f &&
                UnityEngine.Time.time >= loomShaderFadeOutStartsAtTime)
            {
                float fade_out_progress = Mathf.Clamp01(
                    (UnityEngine.Time.time - loomShaderFadeOutStartsAtTime) /
                    Mathf.Max(0.01f, LoomShaderFadeOutSeconds)
                );

                return Mathf.Lerp(
                    1.0f,
                    LoomShaderFadeOutOpacity,
                    fade_out_progress
                );
            }

            return fade_in_progress;
        }

        /// <summary>
        /// Prepares a copy through the shared outline utility, turns off the built-in animated
        /// opacity so this code alone controls it, and sets opacity to 0 to start.
        /// </summary>
        private static void ConfigureLoomShaderMaterial(Material material)
        {
            if (material == null)
            {
                return;
            }

            RtiPlayerOutlineMaterialUtility.ConfigureRuntimeMaterial(material);
            RtiPlayerOutlineMaterialUtility.SetFloatIfPresent(material, "_AnimateOpacity", 0.0f);
            RtiPlayerOutlineMaterialUtility.SetFloatIfPresent(
                material,
                LoomShaderOpacityPropertyName,
                0.0f
            );

            try
            {
                // Raises the render queue to at least 3050, past the default transparent queue of
                // 3000, so the overlay draws after the mesh beneath it. A queue of 2000 becomes
                // 3050, while 3100 stays as it is.
                material.renderQueue = Math.Max(material.renderQueue, 3050);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Places three red billboard sprites on the anchor at heights 0.45, 1.12 and 1.86, with
        /// falling strength (alpha 0.48, 0.78 and 0.70). Each sprite that gets created is tracked
        /// for OnDestroy, and the return value counts them, from 0 to 3.
        /// </summary>
        private int CreateCheapRedAura()
        {
            Material soft_material = GetOrCreateSoftGlowMaterial();
            Sprite soft_sprite = GetOrCreateSoftGlowSprite();

            if (soft_material == null || soft_sprite == null)
            {
                return 0;
            }

            Transform aura_anchor = ResolveAuraAnchor();
            int count = 0;

            GameObject body_glow = CreateSoftGlowSprite(
                aura_anchor,
                "RTI Hunted Loom Strong Red Body Glow",
                Vector3.up * 1.12f,
                new Vector3(2.65f, 3.35f, 1.0f),
                0.78f,
                soft_sprite,
                soft_material
            );

            if (body_glow != null)
            {
                outlineObjects.Add(body_glow);
                count++;
            }

            GameObject head_glow = CreateSoftGlowSprite(
                aura_anchor,
                "RTI Hunted Loom Strong Red Head Glow",
                Vector3.up * 1.86f,
                new Vector3(1.75f, 1.75f, 1.0f),
                0.70f,
                soft_sprite,
                soft_material
            );

            if (head_glow != null)
            {
                outlineObjects.Add(head_glow);
                count++;
            }

            GameObject ground_glow = CreateSoftGlowSprite(
                aura_anchor,
                "RTI Hunted Loom Low Red Ground Glow",
                Vector3.up * 0.45f,
                new Vector3(2.15f, 1.35f, 1.0f),
                0.48f,
                soft_sprite,
                soft_material
            );

            if (ground_glow != null)
            {
                outlineObjects.Add(ground_glow);
                count++;
            }

            return count;
        }

        /// <summary>
        /// Creates a sprite child at a fixed local offset and scale, tinted pure red with the given
        /// alpha, clamped to 0 to 1. It adds a billboard component that keeps the sprite at that
        /// offset and turned toward the camera. Any exception yields null.
        /// </summary>
        private static GameObject CreateSoftGlowSprite(
            Transform anchor,
            string objectName,
            Vector3 localPosition,
            Vector3 localScale,
            float alpha,
            Sprite sprite,
            Material material
        )
        {
            if (anchor == null || sprite == null || material == null)
            {
                return null;
            }

            try
            {
                GameObject sprite_object = new GameObject(objectName);
                sprite_object.hideFlags = HideFlags.HideAndDontSave;
                sprite_object.transform.SetParent(anchor, false);
                sprite_object.transform.localPosition = localPosition;
                sprite_object.transform.localRotation = Quaternion.identity;
                sprite_object.transform.localScale = localScale;

                SpriteRenderer sprite_renderer = sprite_object.AddComponent<SpriteRenderer>();
                sprite_renderer.sprite = sprite;
                sprite_renderer.sharedMaterial = material;
                sprite_renderer.color = new Color(
                    1.0f,
                    0.0f,
                    0.0f,
                    Mathf.Clamp01(alpha)
                );
                sprite_renderer.shadowCastingMode = ShadowCastingMode.Off;
                sprite_renderer.receiveShadows = false;
                // A sorting order of 50 puts these sprites after other sprites that share their
                // sorting layer and have lower orders.
                sprite_renderer.sortingOrder = 50;

                RtiHuntedLoomSoftGlowBillboard billboard =
                    sprite_object.AddComponent<RtiHuntedLoomSoftGlowBillboard>();

                billboard.Anchor = anchor;
                billboard.LocalPosition = localPosition;

                return sprite_object;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a 96 by 96 red texture whose alpha is highest at the center and fades to zero at
        /// the edge, then wraps it in a sprite that is cached for all instances.
        /// </summary>
        private static Sprite GetOrCreateSoftGlowSprite()
        {
            if (sharedSoftGlowSprite != null)
            {
                return sharedSoftGlowSprite;
            }

            try
            {
                Texture2D texture = new Texture2D(
                    96,
                    96,
                    TextureFormat.RGBA32,
                    false
                );

                texture.hideFlags = HideFlags.HideAndDontSave;
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;

                int size = texture.width;
                // The center is 47.5, so dx and dy run from -1 to 1 across the texture, and the
                // corners lie outside the unit circle with zero alpha.
                float center = (size - 1) * 0.5f;

                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        float dx = (x - center) / center;
                        float dy = (y - center) / center;

                        float distance = Mathf.Sqrt((dx * dx) + (dy * dy));
                        // Alpha is (1 - distance) cubed. At distance 0.5 this is 0.125, and at
                        // distance 1 or more it is 0.
                        float alpha_float = Mathf.Clamp01(1.0f - distance);

                        // Smooth radial falloff without hard rings.
                        alpha_float =
                            alpha_float *
                            alpha_float *
                            alpha_float;

                        Color pixel = new Color(
                            1.0f,
                            0.0f,
                            0.0f,
                            alpha_float
                        );

                        texture.SetPixel(x, y, pixel);
                    }
                }

                // Uploads the pixels without mipmaps. The second argument frees the CPU-side copy,
                // so the texture cannot be read or changed afterwards.
                texture.Apply(false, true);

                sharedSoftGlowTexture = texture;

                // At 64 pixels per unit, the 96-pixel sprite is 1.5 world units wide at scale 1,
                // before the glow's own scale applies.
                Sprite sprite = Sprite.Create(
                    texture,
                    new Rect(0.0f, 0.0f, size, size),
                    new Vector2(0.5f, 0.5f),
                    64.0f
                );

                sprite.hideFlags = HideFlags.HideAndDontSave;

                sharedSoftGlowSprite = sprite;
                return sharedSoftGlowSprite;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the first shader that Shader.Find returns. The tint is white so the sprite's red
        /// texture and renderer color decide the result. Where the shader exposes blend properties,
        /// SrcAlpha with One gives additive blending, with depth writes off so the glows do not
        /// hide each other.
        /// </summary>
        private static Material GetOrCreateSoftGlowMaterial()
        {
            if (sharedSoftGlowMaterial != null)
            {
                return sharedSoftGlowMaterial;
            }

            try
            {
                Shader shader =
                    Shader.Find("Sprites/Default") ??
                    Shader.Find("Unlit/Transparent") ??
                    Shader.Find("Legacy Shaders/Particles/Alpha Blended");

                if (shader == null)
                {
                    return null;
                }

                Material material = new Material(shader);
                material.hideFlags = HideFlags.HideAndDontSave;

                if (material.HasProperty("_Color"))
                {
                    material.SetColor(
                        "_Color",
                        Color.white
                    );
                }

                if (material.HasProperty("_BaseColor"))
                {
                    material.SetColor(
                        "_BaseColor",
                        Color.white
                    );
                }

                if (material.HasProperty("_SrcBlend"))
                {
                    material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                }

                if (material.HasProperty("_DstBlend"))
                {
                    material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
                }

                if (material.HasProperty("_ZWrite"))
                {
                    material.SetInt("_ZWrite", 0);
                }

                material.renderQueue = 3000;

                sharedSoftGlowMaterial = material;
                return sharedSoftGlowMaterial;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first component (including inactive ones) whose type or a base type is named
        /// EnemyShadow, or this object's transform if there is none.
        /// </summary>
        private Transform ResolveAuraAnchor()
        {
            Component enemy_shadow = FindComponentByTypeName(gameObject, "EnemyShadow");

            if (enemy_shadow != null && enemy_shadow.transform != null)
            {
                return enemy_shadow.transform;
            }

            return transform;
        }

        /// <summary>
        /// Draws a circle of the given radius in the anchor's local XY plane with a LineRenderer in
        /// local space, so the ring moves with its anchor. For example, point 10 of 40 lies at
        /// angle pi/2, which is (0, radius).
        /// </summary>
        private static GameObject CreateAuraRing(
            Transform anchor,
            string objectName,
            Vector3 localPosition,
            Quaternion localRotation,
            float radius,
            float width,
            Material material
        )
        {
            if (anchor == null || material == null)
            {
                return null;
            }

            try
            {
                GameObject ring_object = new GameObject(objectName);
                ring_object.hideFlags = HideFlags.HideAndDontSave;
                ring_object.transform.SetParent(anchor, false);
                ring_object.transform.localPosition = localPosition;
                ring_object.transform.localRotation = localRotation;
                ring_object.transform.localScale = Vector3.one;

                LineRenderer ring = ring_object.AddComponent<LineRenderer>();
                ring.useWorldSpace = false;
                ring.positionCount = AuraRingSegments + 1;
                ring.widthMultiplier = width;
                ring.numCapVertices = 4;
                ring.numCornerVertices = 4;
                ring.textureMode = LineTextureMode.Stretch;
                ring.shadowCastingMode = ShadowCastingMode.Off;
                ring.receiveShadows = false;
                ring.material = material;

                Color start_color = new Color(1.0f, 0.0f, 0.0f, 0.92f);
                Color end_color = new Color(1.0f, 0.0f, 0.0f, 0.92f);

                ring.startColor = start_color;
                ring.endColor = end_color;

                for (int i = 0; i <= AuraRingSegments; i++)
                {
                    float segment_fraction = i / (float)AuraRingSegments;
                    float angle = segment_fraction * Mathf.PI * 2.0f;

                    Vector3 point = new Vector3(
                        Mathf.Cos(angle) * radius,
                        Mathf.Sin(angle) * radius,
                        0.0f
                    );

                    ring.SetPosition(i, point);
                }

                return ring_object;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Built the same way as the soft glow material, except the tint itself is red at 0.92
        /// alpha, with Unlit/Color as the second fallback shader.
        /// </summary>
        private static Material GetOrCreateAuraMaterial()
        {
            if (sharedAuraMaterial != null)
            {
                return sharedAuraMaterial;
            }

            try
            {
                Shader shader =
                    Shader.Find("Sprites/Default") ??
                    Shader.Find("Unlit/Color") ??
                    Shader.Find("Legacy Shaders/Particles/Alpha Blended");

                if (shader == null)
                {
                    return null;
                }

                Material material = new Material(shader);
                material.hideFlags = HideFlags.HideAndDontSave;

                Color aura_color = new Color(1.0f, 0.0f, 0.0f, 0.92f);

                if (material.HasProperty("_Color"))
                {
                    material.SetColor("_Color", aura_color);
                }

                if (material.HasProperty("_BaseColor"))
                {
                    material.SetColor("_BaseColor", aura_color);
                }

                if (material.HasProperty("_SrcBlend"))
                {
                    material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                }

                if (material.HasProperty("_DstBlend"))
                {
                    material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
                }

                if (material.HasProperty("_ZWrite"))
                {
                    material.SetInt("_ZWrite", 0);
                }

                material.renderQueue = 3000;

                sharedAuraMaterial = material;
                return sharedAuraMaterial;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Creates an opaque-looking red hull material. Front faces are culled, so on a slightly
        /// enlarged copy only the back faces show around the mesh's silhouette. The material is
        /// added to createdMaterials, so OnDestroy destroys it. Opacity updates change it only if
        /// it has the opacity property.
        /// </summary>
        private Material CreateOutlineMaterial()
        {
            Shader shader =
                Shader.Find("Hidden/Internal-Colored") ??
                Shader.Find("Unlit/Color") ??
                Shader.Find("Sprites/Default");

            if (shader == null)
            {
                return null;
            }

            Material material = new Material(shader);
            material.hideFlags = HideFlags.HideAndDontSave;

            Color red = new Color(1.0f, 0.0f, 0.0f, 0.82f);

            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", red);
            }

            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", red);
            }

            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                // The emission color above 1 makes the red brighter than a plain 0 to 1 color can.
                material.SetColor("_EmissionColor", new Color(3.20f, 0.0f, 0.0f, 1.0f));
            }

            if (material.HasProperty("_Cull"))
            {
                material.SetInt("_Cull", (int)CullMode.Front);
            }

            if (material.HasProperty("_ZWrite"))
            {
                material.SetInt("_ZWrite", 0);
            }

            if (material.HasProperty("_SrcBlend"))
            {
                material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            }

            if (material.HasProperty("_DstBlend"))
            {
                material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            }

            material.renderQueue = 3000;
            createdMaterials.Add(new LoomShaderMaterialState(material));
            return material;
        }

        /// <summary>
        /// Treats a renderer as part of an eye if its name, the name of any ancestor up to the
        /// scene root, or the name of any of its materials contains eye, pupil or iris, ignoring
        /// case. Because this is a substring match, a name like Eyelid counts.
        /// </summary>
        private static bool IsLikelyEyeRenderer(Renderer renderer)
        {
            if (renderer == null)
            {
                return false;
            }

            if (ContainsIgnoreCase(renderer.name, "eye") ||
                ContainsIgnoreCase(renderer.name, "pupil") ||
                ContainsIgnoreCase(renderer.name, "iris"))
            {
                return true;
            }

            for (Transform current = renderer.transform; current != null; current = current.parent)
            {
                if (ContainsIgnoreCase(current.name, "eye") ||
                    ContainsIgnoreCase(current.name, "pupil") ||
                    ContainsIgnoreCase(current.name, "iris"))
                {
                    return true;
                }
            }

            try
            {
                Material[] materials = renderer.sharedMaterials;

                foreach (Material material in materials)
                {
                    if (material == null)
                    {
                        continue;
                    }

                    if (ContainsIgnoreCase(material.name, "eye") ||
                        ContainsIgnoreCase(material.name, "pupil") ||
                        ContainsIgnoreCase(material.name, "iris"))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Uses a MaterialPropertyBlock, so the shared eye materials are not changed. The existing
        /// block is read first to keep other overrides. The emission of 6 is stronger than the body
        /// tint's 3.5.
        /// </summary>
        private static void TintEyeRendererRed(Renderer renderer)
        {
            if (renderer == null)
            {
                return;
            }

            try
            {
                MaterialPropertyBlock properties = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(properties);

                Color red = new Color(1.0f, 0.0f, 0.0f, 1.0f);
                Color emission = new Color(6.0f, 0.0f, 0.0f, 1.0f);

                properties.SetColor("_Color", red);
                properties.SetColor("_BaseColor", red);
                properties.SetColor("_EmissionColor", emission);
                properties.SetFloat("_Metallic", 0.0f);
                properties.SetFloat("_Smoothness", 1.0f);

                renderer.SetPropertyBlock(properties);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Skips renderers that this code or related code created, recognized by marker words in
        /// the renderer's own name or its direct parent's name. The overlays created here are named
        /// "RTI Hunted Loom ..." and so are always excluded. Particle renderers are skipped as
        /// well.
        /// </summary>
        private static bool ShouldSkipRenderer(Renderer renderer)
        {
            if (renderer == null)
            {
                return true;
            }

            string renderer_name = renderer.name ?? "";
            string parent_name = renderer.transform.parent == null ? "" : renderer.transform.parent.name ?? "";

            bool is_rti_generated =
                ContainsIgnoreCase(renderer_name, "RTI") ||
                ContainsIgnoreCase(parent_name, "RTI") ||
                ContainsIgnoreCase(renderer_name, "Purple Outline") ||
                ContainsIgnoreCase(parent_name, "Purple Outline") ||
                ContainsIgnoreCase(renderer_name, "Red Outline") ||
                ContainsIgnoreCase(parent_name, "Red Outline") ||
                ContainsIgnoreCase(renderer_name, "Nameplate") ||
                ContainsIgnoreCase(parent_name, "Nameplate");

            if (is_rti_generated)
            {
                return true;
            }

            if (renderer is ParticleSystemRenderer)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same property-block approach as the eye tint, with a weaker emission and lower
        /// smoothness. A shader that lacks one of these properties ignores that value.
        /// </summary>
        private static void TintRendererRed(Renderer renderer)
        {
            if (renderer == null)
            {
                return;
            }

            try
            {
                MaterialPropertyBlock properties = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(properties);

                Color red = new Color(1.0f, 0.0f, 0.0f, 1.0f);
                Color emission = new Color(3.50f, 0.0f, 0.0f, 1.0f);

                properties.SetColor("_Color", red);
                properties.SetColor("_BaseColor", red);
                properties.SetColor("_EmissionColor", emission);
                properties.SetFloat("_Metallic", 0.0f);
                properties.SetFloat("_Smoothness", 0.85f);

                renderer.SetPropertyBlock(properties);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates the enlarged hull copy for the outline. Unlike the shader overlay, it sets only
        /// one shared material, so just the first submesh slot gets the outline material. Renderer
        /// types other than skinned or mesh renderers return null.
        /// </summary>
        private GameObject CreateOutlineObject(Renderer renderer, Material outlineMaterial)
        {
            if (renderer == null || outlineMaterial == null)
            {
                return null;
            }

            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;

            if (skinned != null)
            {
                if (skinned.sharedMesh == null)
                {
                    return null;
                }

                GameObject outline_object_skinned = new GameObject("RTI Hunted Loom Red Outline");
                outline_object_skinned.hideFlags = HideFlags.HideAndDontSave;
                outline_object_skinned.transform.SetParent(skinned.transform, false);
                outline_object_skinned.transform.localPosition = Vector3.zero;
                outline_object_skinned.transform.localRotation = Quaternion.identity;
                outline_object_skinned.transform.localScale = Vector3.one * OutlineScaleMultiplier;

                SkinnedMeshRenderer outline_renderer = outline_object_skinned.AddComponent<SkinnedMeshRenderer>();
                outline_renderer.sharedMesh = skinned.sharedMesh;
                outline_renderer.rootBone = skinned.rootBone;
                outline_renderer.bones = skinned.bones;
                outline_renderer.localBounds = skinned.localBounds;
                outline_renderer.updateWhenOffscreen = true;
                outline_renderer.sharedMaterial = outlineMaterial;
                outline_renderer.shadowCastingMode = ShadowCastingMode.Off;
                outline_renderer.receiveShadows = false;

                return outline_object_skinned;
            }

            MeshRenderer mesh_renderer = renderer as MeshRenderer;

            if (mesh_renderer != null)
            {
                MeshFilter mesh_filter = mesh_renderer.GetComponent<MeshFilter>();

                if (mesh_filter == null || mesh_filter.sharedMesh == null)
                {
                    return null;
                }

                GameObject outline_object_mesh = new GameObject("RTI Hunted Loom Red Outline");
                outline_object_mesh.hideFlags = HideFlags.HideAndDontSave;
                outline_object_mesh.transform.SetParent(mesh_renderer.transform, false);
                outline_object_mesh.transform.localPosition = Vector3.zero;
                outline_object_mesh.transform.localRotation = Quaternion.identity;
                outline_object_mesh.transform.localScale = Vector3.one * OutlineScaleMultiplier;

                MeshFilter outline_filter = outline_object_mesh.AddComponent<MeshFilter>();
                outline_filter.sharedMesh = mesh_filter.sharedMesh;

                MeshRenderer outline_renderer = outline_object_mesh.AddComponent<MeshRenderer>();
                outline_renderer.sharedMaterial = outlineMaterial;
                outline_renderer.shadowCastingMode = ShadowCastingMode.Off;
                outline_renderer.receiveShadows = false;

                return outline_object_mesh;
            }

            return null;
        }

        /// <summary>
        /// Adds a red point light without shadows as a child of this object, at most one per
        /// instance. If setup throws, the half-built object is destroyed so the field does not
        /// point to a broken light.
        /// </summary>
        private void CreateGlowLight()
        {
            if (glowLightObject != null)
            {
                return;
            }

            try
            {
                glowLightObject = new GameObject("RTI Hunted Loom Red Glow Light");
                glowLightObject.hideFlags = HideFlags.HideAndDontSave;
                glowLightObject.transform.SetParent(transform, false);

                Light light = glowLightObject.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1.0f, 0.0f, 0.0f, 1.0f);
                light.intensity = 1.65f;
                light.range = 5.00f;
                light.shadows = LightShadows.None;

                UpdateGlowLightPosition();
            }
            catch
            {
                if (glowLightObject != null)
                {
                    UnityEngine.Object.Destroy(glowLightObject);
                    glowLightObject = null;
                }
            }
        }

        /// <summary>
        /// Moves the light to the world-space center of the combined renderer bounds. With no
        /// usable renderer, it sits 1.2 units above this object's origin.
        /// </summary>
        private void UpdateGlowLightPosition()
        {
            if (glowLightObject == null)
            {
                return;
            }

            if (!TryGetRendererBounds(out Bounds bounds))
            {
                glowLightObject.transform.localPosition = Vector3.up * 1.20f;
                return;
            }

            glowLightObject.transform.position = bounds.center;
        }

        /// <summary>
        /// The first usable renderer seeds the bounds, and each later one enlarges them. When none
        /// qualify, the out value is a one-unit box at this object's position and the method
        /// returns false.
        /// </summary>
        private bool TryGetRendererBounds(out Bounds bounds)
        {
            bounds = new Bounds(transform.position, Vector3.one);

            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            bool found = false;

            foreach (Renderer renderer in renderers)
            {
                if (renderer == null || ShouldSkipRenderer(renderer))
                {
                    continue;
                }

                if (!found)
                {
                    bounds = renderer.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }

            return found;
        }

        /// <summary>
        /// Multiplies positive int, float or double values below one million. Zero, negatives, very
        /// large values and other numeric types are left alone and report false. Ints are rounded
        /// with RoundToInt, so 75 times 1.5 gives 112.5, which rounds to the even 112.
        /// </summary>
        private static bool TryMultiplyNumericField(object target, FieldInfo field, float multiplier)
        {
            if (target == null || field == null || multiplier <= 0.0f)
            {
                return false;
            }

            try
            {
                object value = field.GetValue(target);

                if (value is int int_value && int_value > 0 && int_value < 1000000)
                {
                    field.SetValue(target, Mathf.RoundToInt(int_value * multiplier));
                    return true;
                }

                if (value is float float_value && float_value > 0.0f && float_value < 1000000.0f)
                {
                    field.SetValue(target, float_value * multiplier);
                    return true;
                }

                if (value is double double_value && double_value > 0.0 && double_value < 1000000.0)
                {
                    field.SetValue(target, double_value * multiplier);
                    return true;
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Same rules as the field version, applied through the property's getter and setter.
        /// </summary>
        private static bool TryMultiplyNumericProperty(object target, PropertyInfo property, float multiplier)
        {
            if (target == null || property == null || multiplier <= 0.0f)
            {
                return false;
            }

            try
            {
                object value = property.GetValue(target, null);

                if (value is int int_value && int_value > 0 && int_value < 1000000)
                {
                    property.SetValue(target, Mathf.RoundToInt(int_value * multiplier), null);
                    return true;
                }

                if (value is float float_value && float_value > 0.0f && float_value < 1000000.0f)
                {
                    property.SetValue(target, float_value * multiplier, null);
                    return true;
                }

                if (value is double double_value && double_value > 0.0 && double_value < 1000000.0)
                {
                    property.SetValue(target, double_value * multiplier, null);
                    return true;
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Looks for the named member on each level of the type chain, tries a field before a
        /// property, and lowers a float or int that is above the maximum. It returns true on the
        /// first change. For example, an int of 5 with a maximum of 2.5 becomes RoundToInt(2.5) =
        /// 2.
        /// </summary>
        private static bool TryClampFloatMember(object target, string memberName, float maximumValue)
        {
            if (target == null || string.IsNullOrWhiteSpace(memberName))
            {
                return false;
            }

            Type type = target.GetType();

            for (Type current_type = type; current_type != null; current_type = current_type.BaseType)
            {
                FieldInfo field = current_type.GetField(
                    memberName,
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic
                );

                if (field != null)
                {
                    try
                    {
                        object value = field.GetValue(target);

                        if (value is float float_value && float_value > maximumValue)
                        {
                            field.SetValue(target, maximumValue);
                            return true;
                        }

                        if (value is int int_value && int_value > maximumValue)
                        {
                            field.SetValue(target, Mathf.RoundToInt(maximumValue));
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }

                PropertyInfo property = current_type.GetProperty(
                    memberName,
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic
                );

                if (property != null && property.CanRead && property.CanWrite)
                {
                    try
                    {
                        object value = property.GetValue(target, null);

                        if (value is float float_value && float_value > maximumValue)
                        {
                            property.SetValue(target, maximumValue, null);
                            return true;
                        }

                        if (value is int int_value && int_value > maximumValue)
                        {
                            property.SetValue(target, Mathf.RoundToInt(maximumValue), null);
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true once a field or property of that name is read, even when the value read is
        /// null. It returns false only when no member of that name could be read.
        /// </summary>
        private static bool TryReadRuntimeMember(object target, string memberName, out object value)
        {
            value = null;

            if (target == null || string.IsNullOrWhiteSpace(memberName))
            {
                return false;
            }

            Type type = target.GetType();

            for (Type current_type = type; current_type != null; current_type = current_type.BaseType)
            {
                FieldInfo field = current_type.GetField(
                    memberName,
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic |
                    BindingFlags.Static
                );

                if (field != null)
                {
                    try
                    {
                        value = field.GetValue(field.IsStatic ? null : target);
                        return true;
                    }
                    catch
                    {
                    }
                }

                PropertyInfo property = current_type.GetProperty(
                    memberName,
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic |
                    BindingFlags.Static
                );

                if (property != null && property.CanRead)
                {
                    try
                    {
                        MethodInfo getter = property.GetGetMethod(true);
                        value = property.GetValue(
                            getter != null && getter.IsStatic ? null : target,
                            null
                        );
                        return true;
                    }
                    catch
                    {
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Sets a member nested inside another member. When the parent is a struct, GetValue
        /// returns a boxed copy: the nested write changes the box, and the box is then written back
        /// to the parent. For a property parent, the write-back happens only when the property has
        /// a setter.
        /// </summary>
        private static bool TrySetNestedRuntimeFloatMember(
            object target,
            string parentMemberName,
            string nestedMemberName,
            float value
        )
        {
            if (target == null ||
                string.IsNullOrWhiteSpace(parentMemberName) ||
                string.IsNullOrWhiteSpace(nestedMemberName))
            {
                return false;
            }

            Type type = target.GetType();

            for (Type current_type = type; current_type != null; current_type = current_type.BaseType)
            {
                FieldInfo parent_field = current_type.GetField(
                    parentMemberName,
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic
                );

                if (parent_field != null)
                {
                    try
                    {
                        object parent_value = parent_field.GetValue(target);

                        if (TrySetRuntimeFloatMember(
                                parent_value,
                                nestedMemberName,
                                value))
                        {
                            if (parent_value != null && parent_value.GetType().IsValueType)
                            {
                                parent_field.SetValue(target, parent_value);
                            }

                            return true;
                        }
                    }
                    catch
                    {
                    }
                }

                PropertyInfo parent_property = current_type.GetProperty(
                    parentMemberName,
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic
                );

                if (parent_property != null && parent_property.CanRead)
                {
                    try
                    {
                        object parent_value = parent_property.GetValue(target, null);

                        if (TrySetRuntimeFloatMember(
                                parent_value,
                                nestedMemberName,
                                value))
                        {
                            if (parent_property.CanWrite &&
                                parent_value != null &&
                                parent_value.GetType().IsValueType)
                            {
                                parent_property.SetValue(target, parent_value, null);
                            }

                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Converts the float to the member's declared type before writing. For example, an int
        /// member receives Convert.ToInt32(2.5f), which rounds to even and gives 2. If a write
        /// throws, the search moves on to a property of the same name and then to base types.
        /// </summary>
        private static bool TrySetRuntimeFloatMember(
            object target,
            string memberName,
            float value
        )
        {
            if (target == null || string.IsNullOrWhiteSpace(memberName))
            {
                return false;
            }

            Type type = target.GetType();

            for (Type current_type = type; current_type != null; current_type = current_type.BaseType)
            {
                FieldInfo field = current_type.GetField(
                    memberName,
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic
                );

                if (field != null)
                {
                    try
                    {
                        field.SetValue(
                            target,
                            ConvertRuntimeValueForHuntedController(value, field.FieldType)
                        );
                        return true;
                    }
                    catch
                    {
                    }
                }

                PropertyInfo property = current_type.GetProperty(
                    memberName,
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic
                );

                if (property != null && property.CanWrite)
                {
                    try
                    {
                        property.SetValue(
                            target,
                            ConvertRuntimeValueForHuntedController(
                                value,
                                property.PropertyType
                            ),
                            null
                        );
                        return true;
                    }
                    catch
                    {
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Like the float setter, but it also reaches static members and takes any value,
        /// converting it to the member's type. This lets the overcharge meter write float and byte
        /// members through one helper.
        /// </summary>
        private static bool TrySetRuntimeMember(object target, string memberName, object value)
        {
            if (target == null || string.IsNullOrWhiteSpace(memberName))
            {
                return false;
            }

            Type type = target.GetType();

            for (Type current_type = type; current_type != null; current_type = current_type.BaseType)
            {
                FieldInfo field = current_type.GetField(
                    memberName,
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic |
                    BindingFlags.Static
                );

                if (field != null)
                {
                    try
                    {
                        field.SetValue(
                            field.IsStatic ? null : target,
                            ConvertRuntimeValueForHuntedController(value, field.FieldType)
                        );
                        return true;
                    }
                    catch
                    {
                    }
                }

                PropertyInfo property = current_type.GetProperty(
                    memberName,
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic |
                    BindingFlags.Static
                );

                if (property != null && property.CanWrite)
                {
                    try
                    {
                        MethodInfo setter = property.GetSetMethod(true);
                        property.SetValue(
                            setter != null && setter.IsStatic ? null : target,
                            ConvertRuntimeValueForHuntedController(value, property.PropertyType),
                            null
                        );
                        return true;
                    }
                    catch
                    {
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A null result means either that no member was found or that the member holds null, and
        /// callers cannot tell these apart.
        /// </summary>
        private static object GetRuntimeMemberValue(object target, string memberName)
        {
            if (target == null || string.IsNullOrWhiteSpace(memberName))
            {
                return null;
            }

            Type type = target.GetType();

            for (Type current_type = type; current_type != null; current_type = current_type.BaseType)
            {
                FieldInfo field = current_type.GetField(
                    memberName,
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic |
                    BindingFlags.Static
                );

                if (field != null)
                {
                    try
                    {
                        return field.GetValue(field.IsStatic ? null : target);
                    }
                    catch
                    {
                    }
                }

                PropertyInfo property = current_type.GetProperty(
                    memberName,
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic |
                    BindingFlags.Static
                );

                if (property != null && property.CanRead)
                {
                    try
                    {
                        MethodInfo getter = property.GetGetMethod(true);
                        return property.GetValue(
                            getter != null && getter.IsStatic ? null : target,
                            null
                        );
                    }
                    catch
                    {
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Calls the first method whose name matches case-insensitively and whose parameter count
        /// matches, converting each argument to its parameter type. If that method throws, the
        /// search moves on to the next candidate, so a method that fails partway may have run some
        /// of its effects already.
        /// </summary>
        private static bool TryInvokeRuntimeMethod(
            object target,
            string methodName,
            params object[] args
        )
        {
            if (target == null || string.IsNullOrWhiteSpace(methodName))
            {
                return false;
            }

            Type type = target.GetType();

            for (Type current_type = type; current_type != null; current_type = current_type.BaseType)
            {
                MethodInfo[] methods = current_type.GetMethods(
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic |
                    BindingFlags.Static
                );

                foreach (MethodInfo method in methods)
                {
                    if (method == null)
                    {
                        continue;
                    }

                    if (!string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = method.GetParameters();

                    if (parameters.Length != args.Length)
                    {
                        continue;
                    }

                    try
                    {
                        object[] converted_args = new object[args.Length];

                        for (int i = 0; i < args.Length; i++)
                        {
                            converted_args[i] =
                                ConvertRuntimeValueForHuntedController(
                                    args[i],
                                    parameters[i].ParameterType
                                );
                        }

                        method.Invoke(
                            method.IsStatic ? null : target,
                            converted_args
                        );

                        return true;
                    }
                    catch
                    {
                        continue;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A null value becomes the default of a value type (0 for int) or null for a reference
        /// type. Assignable values pass through unchanged. Numeric targets use Convert, which
        /// throws on overflow; for example, 300 to byte throws. The callers catch these exceptions.
        /// </summary>
        private static object ConvertRuntimeValueForHuntedController(object value, Type targetType)
        {
            if (targetType == null)
            {
                return value;
            }

            if (value == null)
            {
                return targetType.IsValueType ? Activator.CreateInstance(targetType) : null;
            }

            Type source_type = value.GetType();

            if (targetType.IsAssignableFrom(source_type))
            {
                return value;
            }

            if (targetType == typeof(float))
            {
                return Convert.ToSingle(value);
            }

            if (targetType == typeof(double))
            {
                return Convert.ToDouble(value);
            }

            if (targetType == typeof(int))
            {
                return Convert.ToInt32(value);
            }

            if (targetType == typeof(byte))
            {
                return Convert.ToByte(value);
            }

            if (targetType == typeof(bool))
            {
                return Convert.ToBoolean(value);
            }

            return Convert.ChangeType(value, targetType);
        }

        /// <summary>
        /// Lowercases the name, then rejects names that suggest display members. For example,
        /// "healthMax" matches, "healthBar" does not, and "quickHealth" is rejected because it
        /// contains "ui". "hp" must be the whole name, so "hpMax" does not match.
        /// </summary>
        private static bool IsLikelyHealthMember(string memberName)
        {
            if (string.IsNullOrWhiteSpace(memberName))
            {
                return false;
            }

            string normalized = memberName.ToLowerInvariant();

            if (normalized.Contains("bar") ||
                normalized.Contains("ui") ||
                normalized.Contains("text") ||
                normalized.Contains("display"))
            {
                return false;
            }

            return
                normalized == "hp" ||
                normalized.Contains("health") ||
                normalized.Contains("hitpoint");
        }

        /// <summary>
        /// The state name is matched as text, so enum values such as Stun, StunEnd or Hurt all
        /// count.
        /// </summary>
        private static bool IsStunState(string stateName)
        {
            if (string.IsNullOrWhiteSpace(stateName))
            {
                return false;
            }

            string normalized = stateName.ToLowerInvariant();

            return normalized.Contains("stun") || normalized.Contains("hurt");
        }

        /// <summary>
        /// If the check throws, the code acts as the host, and the host-only changes still run.
        /// </summary>
        private static bool IsHostOrSingleplayer()
        {
            try
            {
                return SemiFunc.IsMasterClientOrSingleplayer();
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Matches a component whose own type, or any base type, has the given simple or full name.
        /// It returns the first match in GetComponentsInChildren order, including inactive objects.
        /// </summary>
        private static Component FindComponentByTypeName(GameObject root, string typeName)
        {
            if (root == null || string.IsNullOrWhiteSpace(typeName))
            {
                return null;
            }

            Component[] components = root.GetComponentsInChildren<Component>(true);

            foreach (Component component in components)
            {
                if (component == null)
                {
                    continue;
                }

                for (Type current_type = component.GetType(); current_type != null; current_type = current_type.BaseType)
                {
                    if (string.Equals(current_type.Name, typeName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(current_type.FullName, typeName, StringComparison.OrdinalIgnoreCase))
                    {
                        return component;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A null or blank value or pattern always gives false.
        /// </summary>
        private static bool ContainsIgnoreCase(string value, string pattern)
        {
            if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(pattern))
            {
                return false;
            }

            return value.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Once the text passes 1500 characters, later values are dropped. Each call still appends
        /// its separator first, so the report may end with trailing commas.
        /// </summary>
        private static void AppendLimitedReport(StringBuilder builder, string value)
        {
            if (builder == null || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            if (builder.Length > 0)
            {
                builder.Append(", ");
            }

            if (builder.Length > 1500)
            {
                return;
            }

            builder.Append(value);
        }

        /// <summary>
        /// Wraps one runtime material so the opacity writes can skip null or destroyed materials
        /// and shaders without the opacity property.
        /// </summary>
        private sealed class LoomShaderMaterialState
        {
            public Material Material { get; private set; }

            public LoomShaderMaterialState(Material material)
            {
                Material = material;
            }

            /// <summary>
            /// Clamps strength to 0 to 1 and writes it only if the shader exposes the opacity
            /// property. Materials without it keep their look.
            /// </summary>
            public void ApplyStrength(float strength)
            {
                if (Material == null)
                {
                    return;
                }

                try
                {
                    if (Material.HasProperty(LoomShaderOpacityPropertyName))
                    {
                        Material.SetFloat(
                            LoomShaderOpacityPropertyName,
                            Mathf.Clamp01(strength)
                        );
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// This is a class, not a struct, so the session returned by TryGetValue is updated in
        /// place without being stored back into the dictionary.
        /// </summary>
        private sealed class GrabberOverchargeSession
        {
            public float StartedAtTime { get; set; }
            public float LastSeenTime { get; set; }
            public bool ImpactTriggered { get; set; }
        }

        /// <summary>
        /// Keeps a glow sprite at its fixed offset from the anchor and turns it to face the main
        /// camera after other movement for the frame.
        /// </summary>
        private sealed class RtiHuntedLoomSoftGlowBillboard : MonoBehaviour
        {
            public Transform Anchor;
            public Vector3 LocalPosition;

            private void LateUpdate()
            {
                if (Anchor == null)
                {
                    return;
                }

                // Local position is reset every frame, so the sprite keeps its intended offset
                // even if something else moved it.
                transform.localPosition = LocalPosition;

                Camera camera = Camera.main;

                if (camera == null)
                {
                    return;
                }

                Vector3 view_direction = transform.position - camera.transform.position;

                // Below about 0.03 units from the camera, the direction is too short to normalize
                // reliably, so the rotation is left as it is.
                if (view_direction.sqrMagnitude < 0.001f)
                {
                    return;
                }

                // The forward axis points from the camera toward the sprite, and the up axis
                // follows the camera's up, so the sprite stays level with the view.
                transform.rotation = Quaternion.LookRotation(
                    view_direction.normalized,
                    camera.transform.up
                );
            }
        }
    }
}
