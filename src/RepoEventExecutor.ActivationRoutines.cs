/*
 * Brings freshly spawned event objects to life once they exist in the scene. Each activation
 * coroutine waits one or more frames and checks that the object is still there. It then drives the
 * object's own trap or item behaviour through the shared InvokeComponentMethod and
 * SetComponentFieldValue style helpers, and walks down a chain of alternative methods whenever one
 * returns false. Several routines also override rigidbody physics so objects float, spin or tumble
 * without gravity, using AddUniqueRigidbody to gather each body once. Rubber duck records go into
 * the shared ActiveRubberDuckEffects list and are advanced in capped round-robin passes by
 * UpdateActiveRubberDuckEffects. Timed effects (player speed, fan, staff laser) undo their change
 * after waiting out the duration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RepoTwitchIntegration
{
    public static partial class RepoEventExecutor
    {
        /// <summary>
        /// Coroutine that gives crouch, walk and sprint the same speed for a duration, then resets
        /// through OverrideSpeed. The level is floored at 1 before the bonus is added, so levels 0
        /// and 0.5 and 1 all yield 1 + PlayerSpeedEffectiveBonus, while level 3 yields 3 +
        /// PlayerSpeedEffectiveBonus.
        /// </summary>
        private static IEnumerator ApplyPlayerSpeedEffect(float duration, float speedUpgradeLevel)
        {
            // Waits one frame so the effect starts on the frame after the coroutine is started
            // rather than inside the caller's frame.
            yield return null;

            if (PlayerController.instance == null)
            {
                Plugin.Log.LogWarning("Player Speed failed. PlayerController.instance is null.");
                yield break;
            }

            float speedValue = Math.Max(1f, speedUpgradeLevel) + PlayerSpeedEffectiveBonus;

            PlayerController.instance.CrouchSpeed = speedValue;
            PlayerController.instance.MoveSpeed = speedValue;
            PlayerController.instance.SprintSpeed = speedValue;

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Player Speed applied. Speed value: " + speedValue +
                    ", upgrade level: " + speedUpgradeLevel +
                    ", duration: " + duration
                );
            }

            // The controller is checked again after the wait because it can be gone by then; if
            // so, the reset is skipped but the reset log line is still written.
            yield return new WaitForSeconds(duration);

            if (PlayerController.instance != null)
            {
                // The reset goes through OverrideSpeed(1f, 0.1f, -1f) instead of writing the three
                // speed fields back to earlier values, which are never stored.
                PlayerController.instance.OverrideSpeed(1f, 0.1f, -1f);
            }

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo("Player Speed reset.");
            }
        }

        /// <summary>
        /// Keeps at most one tumble controller on the object by reusing an existing component. A
        /// repeated call re-initializes it with the newest event name instead of adding a second
        /// component. A null object is ignored.
        /// </summary>
        private static void AttachEventObjectPlayerCollisionTumbleController(
            GameObject spawnedObject,
            string eventName
        )
        {
            if (spawnedObject == null)
            {
                return;
            }

            RtiEventObjectPlayerCollisionTumbleController controller =
                spawnedObject.GetComponent<RtiEventObjectPlayerCollisionTumbleController>();

            if (controller == null)
            {
                controller = spawnedObject.AddComponent<RtiEventObjectPlayerCollisionTumbleController>();
            }

            controller.Initialize(eventName);
        }

        /// <summary>
        /// Generic trap activation one frame after spawn. InvokeAnyComponentMethod reports through
        /// its out parameter which component received TrapActivate, and that target appears only in
        /// the extended log. A missing method is always logged as a warning, even when extended
        /// logging is off.
        /// </summary>
        private static IEnumerator ActivateTrapAfterFrame(
            EventDefinition eventDefinition,
            GameObject spawnedObject
        )
        {
            yield return null;

            if (spawnedObject == null)
            {
                yield break;
            }

            string invokedTarget;

            if (InvokeAnyComponentMethod(spawnedObject, "TrapActivate", out invokedTarget))
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        eventDefinition.Name + " activation invoked: " + invokedTarget +
                        " on " + spawnedObject.name
                    );
                }

                yield break;
            }

            Plugin.Log.LogWarning(
                eventDefinition.Name + " activation failed. No TrapActivate method was found on: " +
                spawnedObject.name
            );
        }

        /// <summary>
        /// Clown activation waits one frame plus 0.25 seconds, then tries ClownTrap.TouchNose and
        /// falls back to ClownTrap.TrapActivate only when TouchNose returns false. With extended
        /// logging on, diagnostics are dumped before the attempt and again 0.5 seconds after it, so
        /// the two states can be compared.
        /// </summary>
        private static IEnumerator ActivateClownAfterFrame(
            EventDefinition eventDefinition,
            GameObject spawnedObject
        )
        {
            yield return null;
            yield return new WaitForSeconds(0.25f);

            if (spawnedObject == null)
            {
                yield break;
            }

            if (Plugin.ExtendedLogging.Value)
            {
                DumpClownSpecificDiagnostics(spawnedObject);
            }

            // The name is captured now so the log lines after later waits can still name the
            // object even if it has been destroyed.
            string spawnedObjectName = spawnedObject.name;

            // WarningCount is zeroed before TouchNose is called. Its result is only reported in
            // the log and does not decide which activation path runs.
            bool warningCountSet = SetComponentFieldValue(
                spawnedObject,
                "ClownTrap",
                "WarningCount",
                0
            );

            bool touchedNose = InvokeComponentMethod(
                spawnedObject,
                "ClownTrap",
                "TouchNose"
            );

            if (touchedNose)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "Clown activation attempted via ClownTrap.TouchNose after setting WarningCount to 0 on: " +
                        spawnedObjectName +
                        ", warning count set: " + warningCountSet
                    );
                }

                yield return new WaitForSeconds(0.50f);

                // The object is rechecked because it may have been destroyed during the
                // half-second wait.
                if (Plugin.ExtendedLogging.Value && spawnedObject != null)
                {
                    DumpClownSpecificDiagnostics(spawnedObject);
                }

                yield break;
            }

            // Reached only when TouchNose could not be invoked; a true result here ends the
            // routine just like the first path.
            bool trapActivated = InvokeComponentMethod(
                spawnedObject,
                "ClownTrap",
                "TrapActivate"
            );

            if (trapActivated)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "Clown activation attempted via fallback ClownTrap.TrapActivate on: " +
                        spawnedObjectName
                    );
                }

                yield return new WaitForSeconds(0.50f);

                if (Plugin.ExtendedLogging.Value && spawnedObject != null)
                {
                    DumpClownSpecificDiagnostics(spawnedObject);
                }

                yield break;
            }

            Plugin.Log.LogWarning(
                "Clown activation failed. ClownTrap.TouchNose and ClownTrap.TrapActivate were not found or " +
                "could not be invoked on: " +
                spawnedObjectName
            );
        }

        /// <summary>
        /// Fan activation waits three frames, makes the fan float and spin, and forces it into its
        /// active state for the event's duration before returning it to idle. The fan is registered
        /// in the shared FanTrapIdleBypassPatch.FansToBypassIdle collection only for the duration
        /// of the event.
        /// </summary>
        private static IEnumerator ActivateFanAfterFrame(
            EventDefinition eventDefinition,
            GameObject spawnedObject
        )
        {
            yield return null;
            yield return null;
            yield return null;

            if (spawnedObject == null)
            {
                yield break;
            }

            string spawnedObjectName = spawnedObject.name;

            // Keep the fan as a completely natural spawned fan object. Do not disable
            // renderers, colliders, audio, effects, meshes, or any other visual/audio
            // components.
            ApplyFloatingFanPhysics(spawnedObject);

            // Passing true makes the search include the object itself and inactive children; a
            // missing FanTrap aborts before any state change, although the floating physics has
            // already been applied.
            FanTrap fanTrap = spawnedObject.GetComponentInChildren<FanTrap>(true);

            if (fanTrap == null)
            {
                Plugin.Log.LogWarning(
                    "Fan activation failed. FanTrap was not found on: " +
                    spawnedObjectName
                );

                yield break;
            }

            // The Contains check keeps the same fan from being added twice to the shared
            // collection if two activations overlap.
            if (!FanTrapIdleBypassPatch.FansToBypassIdle.Contains(fanTrap))
            {
                FanTrapIdleBypassPatch.FansToBypassIdle.Add(fanTrap);
            }

            string stateTarget;

            // SetState with the enum name "Active" and TrapStart are both attempted regardless of
            // each other's outcome; neither result stops the routine, they are only logged.
            bool setActive = InvokeComponentEnumMethod(
                spawnedObject,
                "FanTrap",
                "SetState",
                new[] { "Active" },
                out stateTarget
            );

            bool trapStarted = InvokeComponentMethod(
                spawnedObject,
                "FanTrap",
                "TrapStart"
            );

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Fan activation started on: " +
                    spawnedObjectName +
                    ", set active: " + setActive +
                    ", trap started: " + trapStarted +
                    ", state target: " + stateTarget
                );
            }

            // Duration is floored at 1 second, so an event Duration of 0 or 0.4 still keeps the
            // fan active for 1 second.
            yield return new WaitForSeconds(Math.Max(1f, eventDefinition.Duration));

            // If the fan component was destroyed during the wait, Unity's overloaded null check
            // skips the removal.
            if (fanTrap != null)
            {
                // The fan leaves the bypass collection before SetState("Idle") is invoked below.
                FanTrapIdleBypassPatch.FansToBypassIdle.Remove(fanTrap);
            }

            if (spawnedObject != null)
            {
                string restoredStateTarget;

                // The restore result is ignored; only the end of the activation is logged.
                InvokeComponentEnumMethod(
                    spawnedObject,
                    "FanTrap",
                    "SetState",
                    new[] { "Idle" },
                    out restoredStateTarget
                );
            }

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Fan activation ended on: " +
                    spawnedObjectName
                );
            }
        }

        /// <summary>
        /// Turns off gravity on every rigidbody of the fan, stops its linear motion and gives it a
        /// slow random spin around the world Y axis. Bodies are gathered from the root and all
        /// children (inactive included) and deduplicated first.
        /// </summary>
        private static void ApplyFloatingFanPhysics(GameObject spawnedObject)
        {
            if (spawnedObject == null)
            {
                return;
            }

            // The list keeps the order in which bodies were found, and the set of instance IDs
            // prevents the same body from being processed twice.
            List<Rigidbody> rigidbodies = new List<Rigidbody>();
            HashSet<int> seenRigidbodies = new HashSet<int>();

            Rigidbody directRigidbody = spawnedObject.GetComponent<Rigidbody>();

            if (directRigidbody != null)
            {
                AddUniqueRigidbody(
                    rigidbodies,
                    seenRigidbodies,
                    directRigidbody
                );
            }

            // GetComponentsInChildren also returns the root's own Rigidbody, so the direct body
            // found above shows up again here and is dropped by AddUniqueRigidbody.
            Rigidbody[] childRigidbodies = spawnedObject.GetComponentsInChildren<Rigidbody>(true);

            foreach (Rigidbody rigidbody in childRigidbodies)
            {
                AddUniqueRigidbody(
                    rigidbodies,
                    seenRigidbodies,
                    rigidbody
                );
            }

            if (rigidbodies.Count == 0)
            {
                return;
            }

            int appliedCount = 0;

            foreach (Rigidbody rigidbody in rigidbodies)
            {
                if (rigidbody == null)
                {
                    continue;
                }

                // Each body is handled in its own try so one failing body does not stop the rest;
                // appliedCount counts only bodies that got through every step.
                try
                {
                    // Speed is drawn between 0.35 and 0.85 and the sign is a coin flip, so a draw
                    // of 0.6 with sign -1 spins the fan at -0.6 around Y.
                    float rotationSign = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                    float rotationSpeed = UnityEngine.Random.Range(0.35f, 0.85f) * rotationSign;

                    rigidbody.isKinematic = false;
                    rigidbody.useGravity = false;

                    // Clear the linear velocity so the fan floats in midair,
                    // turning only around the Y axis.
                    rigidbody.linearVelocity = Vector3.zero;

                    rigidbody.angularVelocity = new Vector3(
                        0f,
                        rotationSpeed,
                        0f
                    );

                    // This torque is applied on top of the angular velocity just assigned, along
                    // the same axis and direction.
                    rigidbody.AddTorque(
                        Vector3.up * rotationSpeed,
                        ForceMode.VelocityChange
                    );

                    appliedCount++;
                }
                catch
                {
                }
            }

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Applied floating fan physics.\n" +
                    "  Object: " + spawnedObject.name + "\n" +
                    "  Rigidbody count: " + rigidbodies.Count + "\n" +
                    "  Applied count: " + appliedCount
                );
            }
        }

        /// <summary>
        /// Flamethrower activation waits three frames, calls FlamethrowerValuable.GrabTrigger, and
        /// then sets the object floating with an extra rotational impulse.
        /// </summary>
        private static IEnumerator ActivateFlamethrowerAfterFrame(
            EventDefinition eventDefinition,
            GameObject spawnedObject
        )
        {
            yield return null;
            yield return null;
            yield return null;

            if (spawnedObject == null)
            {
                yield break;
            }

            bool activated = InvokeComponentMethod(
                spawnedObject,
                "FlamethrowerValuable",
                "GrabTrigger"
            );

            // Physics is applied whether or not GrabTrigger succeeded, so a failed activation
            // still leaves a floating, tumbling object.
            ApplyAirborneFloatingEventObjectPhysics(
                spawnedObject,
                "Flamethrower",
                true
            );

            if (activated)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "Flamethrower activation invoked on airborne object with random rotational impulse: " +
                        spawnedObject.name
                    );
                }

                yield break;
            }

            Plugin.Log.LogWarning(
                "Flamethrower activation failed. FlamethrowerValuable.GrabTrigger was not found on: " +
                spawnedObject.name
            );
        }

        /// <summary>
        /// Shared airborne setup used by the flamethrower and the staff. It gathers the object's
        /// rigidbodies the same way as the fan helper, disables gravity, and gives each body a
        /// random drift and tumble. The optional flag adds a one-time torque impulse. eventName
        /// only feeds the log text.
        /// </summary>
        private static void ApplyAirborneFloatingEventObjectPhysics(
            GameObject spawnedObject,
            string eventName,
            bool applyRandomRotationalImpulse = false
        )
        {
            if (spawnedObject == null)
            {
                return;
            }

            List<Rigidbody> rigidbodies = new List<Rigidbody>();
            HashSet<int> seenRigidbodies = new HashSet<int>();

            Rigidbody directRigidbody = spawnedObject.GetComponent<Rigidbody>();

            if (directRigidbody != null)
            {
                AddUniqueRigidbody(
                    rigidbodies,
                    seenRigidbodies,
                    directRigidbody
                );
            }

            Rigidbody[] childRigidbodies = spawnedObject.GetComponentsInChildren<Rigidbody>(true);

            foreach (Rigidbody rigidbody in childRigidbodies)
            {
                AddUniqueRigidbody(
                    rigidbodies,
                    seenRigidbodies,
                    rigidbody
                );
            }

            if (rigidbodies.Count == 0)
            {
                return;
            }

            int appliedCount = 0;

            foreach (Rigidbody rigidbody in rigidbodies)
            {
                if (rigidbody == null)
                {
                    continue;
                }

                try
                {
                    // Keep event objects hovering/tumbling in midair with no normal
                    // gravity. Players can still physically knock these objects around.
                    Vector3 tumbleVelocity = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(0.6f, 2.2f);

                    rigidbody.isKinematic = false;
                    rigidbody.useGravity = false;

                    // Horizontal drift is between -1.2 and 1.2 on X and Z, but the vertical
                    // component is always upward, 0.15 to 0.85, so bodies rise rather than sink at
                    // the start.
                    rigidbody.linearVelocity = new Vector3(
                        UnityEngine.Random.Range(-1.2f, 1.2f),
                        UnityEngine.Random.Range(0.15f, 0.85f),
                        UnityEngine.Random.Range(-1.2f, 1.2f)
                    );

                    // tumbleVelocity points in a random direction with length 0.6 to 2.2, and the
                    // same vector is reused as the torque impulse below when the flag is set.
                    rigidbody.angularVelocity = tumbleVelocity;

                    // Flamethrower needs a stronger one-time rotational impulse because
                    // its spawned object can otherwise settle into a mostly stable float.
                    if (applyRandomRotationalImpulse)
                    {
                        rigidbody.AddTorque(
                            tumbleVelocity,
                            ForceMode.VelocityChange
                        );
                    }

                    appliedCount++;
                }
                catch
                {
                }
            }

            if (Plugin.ExtendedLogging.Value)
            {
                // A null, empty or whitespace event name falls back to the generic wording "event
                // object" in the log.
                Plugin.Log.LogInfo(
                    "Applied airborne " + (string.IsNullOrWhiteSpace(eventName) ? "event object" : eventName) + " physics.\n" +
                    "  Object: " + spawnedObject.name + "\n" +
                    "  Rigidbody count: " + rigidbodies.Count + "\n" +
                    "  Applied count: " + appliedCount + "\n" +
                    "  Random rotational impulse: " + applyRandomRotationalImpulse
                );
            }
        }

        /// <summary>
        /// Appends a rigidbody only if its instance ID has not been seen yet, so the list stays
        /// free of duplicates in first-seen order. Any null argument makes the call do nothing.
        /// </summary>
        private static void AddUniqueRigidbody(
            List<Rigidbody> rigidbodies,
            HashSet<int> seenRigidbodies,
            Rigidbody rigidbody
        )
        {
            if (rigidbodies == null || seenRigidbodies == null || rigidbody == null)
            {
                return;
            }

            int id = rigidbody.GetInstanceID();

            if (seenRigidbodies.Contains(id))
            {
                return;
            }

            seenRigidbodies.Add(id);
            rigidbodies.Add(rigidbody);
        }

        /// <summary>
        /// Duct tape grenade activation one frame after spawn. It first tries ItemToggle.ToggleItem
        /// with true and the local player's Photon view ID, and falls back to ItemGrenade.TickStart
        /// only when the toggle path returns false.
        /// </summary>
        private static IEnumerator ActivateDuctTapeGrenadeAfterFrame(
            EventDefinition eventDefinition,
            GameObject spawnedObject
        )
        {
            yield return null;

            if (spawnedObject == null)
            {
                yield break;
            }

            string spawnedObjectName = spawnedObject.name;

            // GetLocalPlayerPhotonViewId supplies the int argument, so the toggle is attributed to
            // the local player's view.
            bool toggled = InvokeComponentMethodWithBoolInt(
                spawnedObject,
                "ItemToggle",
                "ToggleItem",
                true,
                GetLocalPlayerPhotonViewId()
            );

            if (toggled)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "Duct Tape Grenade toggled on via ItemToggle.ToggleItem on: " +
                        spawnedObjectName
                    );
                }

                yield break;
            }

            bool tickStarted = InvokeComponentMethod(
                spawnedObject,
                "ItemGrenade",
                "TickStart"
            );

            if (tickStarted)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "Duct Tape Grenade tick started via ItemGrenade.TickStart on: " +
                        spawnedObjectName
                    );
                }

                yield break;
            }

            Plugin.Log.LogWarning(
                "Duct Tape Grenade activation failed. ItemToggle.ToggleItem and ItemGrenade.TickStart were not " +
                "found on: " +
                spawnedObjectName
            );
        }

        /// <summary>
        /// Single grenade activation has no toggle path and no event definition; it only tries
        /// ItemGrenade.TickStart one frame after spawn.
        /// </summary>
        private static IEnumerator ActivateSingleGrenadeAfterFrame(GameObject spawnedObject)
        {
            yield return null;

            if (spawnedObject == null)
            {
                yield break;
            }

            string spawnedObjectName = spawnedObject.name;

            bool tickStarted = InvokeComponentMethod(
                spawnedObject,
                "ItemGrenade",
                "TickStart"
            );

            if (tickStarted)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "Single grenade tick started via ItemGrenade.TickStart on: " +
                        spawnedObjectName
                    );
                }

                yield break;
            }

            Plugin.Log.LogWarning(
                "Single grenade activation failed. ItemGrenade.TickStart was not found on: " +
                spawnedObjectName
            );
        }

        // Rubber Duck no longer uses one MonoBehaviour + one coroutine per duck.
        // A single hidden runtime helper applies the velocity floor and random
        // torque to the registered ducks in round-robin order, one duck per frame.
        private static IEnumerator ActivateRubberDuckAfterFrame(
            EventDefinition eventDefinition,
            GameObject spawnedObject
        )
        {
            // The duck is only looked at after one frame; a destroyed object ends the routine
            // silently.
            yield return null;

            if (spawnedObject == null)
            {
                yield break;
            }

            string spawnedObjectName = spawnedObject.name;
            // Only a Rigidbody on the root object is used, so a duck whose body sits on a child
            // fails here.
            Rigidbody rigidbody = spawnedObject.GetComponent<Rigidbody>();

            if (rigidbody == null)
            {
                Plugin.Log.LogWarning(
                    "Rubber Duck activation failed. Rigidbody was not found on: " +
                    spawnedObjectName
                );

                yield break;
            }

            // The battery is switched on and its life set to 100. Both results are ignored because
            // neither is needed for the launch.
            InvokeComponentMethodWithBool(
                spawnedObject,
                "ItemBattery",
                "BatteryToggle",
                true
            );

            SetComponentFieldValue(
                spawnedObject,
                "ItemBattery",
                "batteryLife",
                100f
            );

            // Waits with no timeout while the body is kinematic, because velocity written to a
            // kinematic rigidbody does not move it. The loop also ends if the object or body is
            // destroyed.
            while (spawnedObject != null && rigidbody != null && rigidbody.isKinematic)
            {
                yield return null;
            }

            if (spawnedObject == null || rigidbody == null)
            {
                yield break;
            }

            // Negative InitialForce or MinVelocity values are clamped to 0; a MinVelocity of 0
            // later turns the velocity floor off.
            float initialForce = Math.Max(0f, eventDefinition.InitialForce);
            float minVelocity = Math.Max(0f, eventDefinition.MinVelocity);
            Vector3 direction = GetRubberDuckLaunchDirection(spawnedObject);

            // The launch velocity is assigned directly instead of through AddForce, so the duck's
            // mass has no effect; InitialForce acts as a speed scale on the launch direction.
            rigidbody.linearVelocity = direction * initialForce;
            rigidbody.angularVelocity = UnityEngine.Random.insideUnitSphere * RubberDuckTorque;

            // Duration is floored at 1 here and again inside RegisterRubberDuckEffect, so a
            // Duration of 0 gives a 1-second effect.
            RegisterRubberDuckEffect(
                spawnedObject,
                rigidbody,
                Math.Max(1f, eventDefinition.Duration),
                minVelocity,
                spawnedObjectName
            );

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Rubber Duck launched on: " +
                    spawnedObjectName +
                    ", initial force: " + initialForce +
                    ", minimum velocity: " + minVelocity +
                    ", velocity: " + rigidbody.linearVelocity +
                    ", speed: " + rigidbody.linearVelocity.magnitude +
                    ", registered with single-duck-per-frame shared runtime: True"
                );
            }
        }

        /// <summary>
        /// Adds one record to ActiveRubberDuckEffects with an absolute end time and a first tick
        /// time, after making sure the runtime object exists. Null objects or bodies are ignored
        /// and nothing is registered.
        /// </summary>
        private static void RegisterRubberDuckEffect(
            GameObject spawnedObject,
            Rigidbody rigidbody,
            float duration,
            float minimumVelocity,
            string objectName
        )
        {
            if (spawnedObject == null || rigidbody == null)
            {
                return;
            }

            EnsureRubberDuckEffectRuntime();

            float clampedDuration = Math.Max(1f, duration);
            // The stagger slot cycles through 8 values: the eleventh registration (index 10) gets
            // 10 % 8 = 2, so its first tick is 2 × RubberDuckEffectTickStaggerSeconds after
            // registration, spreading ducks spawned together over different frames.
            float stagger = RubberDuckEffectTickStaggerSeconds * (rubberDuckEffectStaggerIndex % 8);
            rubberDuckEffectStaggerIndex++;

            ActiveRubberDuckEffects.Add(
                new RtiRubberDuckEffectRecord(
                    spawnedObject,
                    rigidbody,
                    Time.time + clampedDuration,
                    Math.Max(0f, minimumVelocity),
                    Time.time + stagger,
                    objectName
                )
            );
        }

        /// <summary>
        /// Lazily creates the persistent, hidden runtime object that the duck effect relies on. It
        /// is created once and recreated only when either reference has become null, which Unity
        /// also reports for destroyed objects.
        /// </summary>
        private static void EnsureRubberDuckEffectRuntime()
        {
            if (rubberDuckEffectRuntimeObject != null && rubberDuckEffectRuntime != null)
            {
                return;
            }

            rubberDuckEffectRuntimeObject = new GameObject("RTI Rubber Duck Effect Runtime");
            // HideAndDontSave together with DontDestroyOnLoad keeps the runtime out of the
            // hierarchy and alive across scene loads, so registered ducks keep getting ticks.
            rubberDuckEffectRuntimeObject.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(rubberDuckEffectRuntimeObject);

            rubberDuckEffectRuntime = rubberDuckEffectRuntimeObject.AddComponent<RtiRubberDuckEffectRuntime>();
        }

        /// <summary>
        /// Advances the registered duck records in round-robin order. Each call examines at most as
        /// many records as were present when it started, and applies at most
        /// RubberDuckEffectMaximumUpdatesPerFrame movement ticks. Expired or destroyed records are
        /// dropped along the way, and the index carries over between calls so later calls continue
        /// where this one stopped.
        /// </summary>
        private static void UpdateActiveRubberDuckEffects()
        {
            // With an empty list the cursor is reset so the next registered duck starts at index
            // 0.
            if (ActiveRubberDuckEffects.Count == 0)
            {
                rubberDuckEffectRoundRobinIndex = 0;
                return;
            }

            int checkedCount = 0;
            int processedCount = 0;
            int initialCount = ActiveRubberDuckEffects.Count;

            // checkedCount counts removals and skips too. For example, with 5 records and a cap of
            // 2, a call can remove one expired record, skip one that is not yet due and tick two,
            // then stop.
            while (ActiveRubberDuckEffects.Count > 0 && checkedCount < initialCount && processedCount < RubberDuckEffectMaximumUpdatesPerFrame)
            {
                // The cursor can point past the end after removals or after the last record; it
                // wraps to the start.
                if (rubberDuckEffectRoundRobinIndex >= ActiveRubberDuckEffects.Count)
                {
                    rubberDuckEffectRoundRobinIndex = 0;
                }

                RtiRubberDuckEffectRecord record = ActiveRubberDuckEffects[rubberDuckEffectRoundRobinIndex];
                checkedCount++;

                if (
                    record == null ||
                    record.SpawnedObject == null ||
                    record.Rigidbody == null ||
                    Time.time >= record.EndTime
                )
                {
                    // The index is not advanced after RemoveAt because the next record shifts into
                    // this slot and is examined on the next pass.
                    ActiveRubberDuckEffects.RemoveAt(rubberDuckEffectRoundRobinIndex);
                    continue;
                }

                // Records whose next tick time has not arrived are passed over without counting
                // toward the per-call tick cap.
                if (Time.time < record.NextTickTime)
                {
                    rubberDuckEffectRoundRobinIndex++;
                    continue;
                }

                ApplyRubberDuckMovementTick(record);
                // The next tick is scheduled from the current time, so a record that waited for
                // its turn does not receive catch-up ticks.
                record.NextTickTime = Time.time + RubberDuckEffectTickSeconds;
                processedCount++;
                rubberDuckEffectRoundRobinIndex++;
            }
        }

        /// <summary>
        /// One movement tick for a duck. It raises the speed to the record's minimum when the duck
        /// has slowed below it, then adds a random torque. Kinematic bodies are skipped for this
        /// tick but keep their record.
        /// </summary>
        private static void ApplyRubberDuckMovementTick(RtiRubberDuckEffectRecord record)
        {
            if (record == null || record.SpawnedObject == null || record.Rigidbody == null)
            {
                return;
            }

            Rigidbody rigidbody = record.Rigidbody;

            if (rigidbody.isKinematic)
            {
                return;
            }

            float currentVelocity = rigidbody.linearVelocity.magnitude;

            // Example: with MinimumVelocity 3 and a current velocity of (1, 0, 0), the velocity
            // becomes (3, 0, 0). The direction is kept and only the speed is raised.
            if (record.MinimumVelocity > 0f && currentVelocity < record.MinimumVelocity)
            {
                // When the squared speed is 0.01 or less (speed up to 0.1), the current direction
                // is too unreliable to normalize, so the launch direction is used instead.
                Vector3 fallbackDirection = rigidbody.linearVelocity.sqrMagnitude > 0.01f
                    ? rigidbody.linearVelocity.normalized
                    : GetRubberDuckLaunchDirection(record.SpawnedObject);

                rigidbody.linearVelocity = fallbackDirection * record.MinimumVelocity;
            }

            // ForceMode.Acceleration ignores mass, so ducks of different weights receive the same
            // random spin-up each tick.
            rigidbody.AddTorque(
                UnityEngine.Random.insideUnitSphere * RubberDuckTorque,
                ForceMode.Acceleration
            );
        }

        /// <summary>
        /// Staff activation floats the staff and waits StaffActivationDelaySeconds. It then writes
        /// the event duration into ValuableWizardStaff.laserTimer and sets it back to 0 after that
        /// duration. Runtime state dumps bracket the delay when extended logging is on.
        /// </summary>
        private static IEnumerator ActivateStaffAfterFrame(
            EventDefinition eventDefinition,
            GameObject spawnedObject
        )
        {
            yield return null;

            if (spawnedObject == null)
            {
                yield break;
            }

            string spawnedObjectName = spawnedObject.name;

            // Keep the freshly spawned Staff off the ground before activating its laser.
            ApplyAirborneFloatingEventObjectPhysics(
                spawnedObject,
                "Dumgolf's Staff"
            );

            if (Plugin.ExtendedLogging.Value)
            {
                DumpStaffRuntimeState(spawnedObject, "before staff activation delay");
            }

            yield return new WaitForSeconds(StaffActivationDelaySeconds);

            // The object can be destroyed during the delay, in which case the routine ends without
            // touching the timer.
            if (spawnedObject == null)
            {
                yield break;
            }

            if (Plugin.ExtendedLogging.Value)
            {
                DumpStaffRuntimeState(spawnedObject, "after staff activation delay");
            }

            float duration = Math.Max(1f, eventDefinition.Duration);

            // Duration is floored at 1, so an event Duration of 0.3 gives a 1-second laser. If the
            // field cannot be set, the routine stops and no reset is attempted.
            bool timerSet = SetComponentFieldValue(
                spawnedObject,
                "ValuableWizardStaff",
                "laserTimer",
                duration
            );

            if (!timerSet)
            {
                Plugin.Log.LogWarning(
                    "Dumgolf's Staff activation failed. ValuableWizardStaff.laserTimer was not found on: " +
                    spawnedObjectName
                );

                yield break;
            }

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Dumgolf's Staff laserTimer set to " + duration +
                    " on: " + spawnedObjectName
                );
            }

            yield return new WaitForSeconds(duration);

            // Zeroing laserTimer after the wait ends the laser even if the staff's own countdown
            // has not reached zero.
            if (spawnedObject != null)
            {
                SetComponentFieldValue(
                    spawnedObject,
                    "ValuableWizardStaff",
                    "laserTimer",
                    0f
                );
            }

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Dumgolf's Staff laserTimer reset on: " +
                    spawnedObjectName
                );
            }
        }

        /// <summary>
        /// Mine activation waits one frame, records the name, then waits another 0.75 seconds
        /// before arming. It tries ItemToggle.ToggleItem first and then the ItemMine methods
        /// StateActiveStart, Activate and ButtonToggle in turn.
        /// </summary>
        private static IEnumerator ActivateMineAfterFrame(
            EventDefinition eventDefinition,
            GameObject spawnedObject
        )
        {
            yield return null;

            if (spawnedObject == null)
            {
                yield break;
            }

            string spawnedObjectName = spawnedObject.name;

            yield return new WaitForSeconds(0.75f);

            if (spawnedObject == null)
            {
                yield break;
            }

            bool toggled = InvokeComponentMethodWithBoolInt(
                spawnedObject,
                "ItemToggle",
                "ToggleItem",
                true,
                GetLocalPlayerPhotonViewId()
            );

            if (toggled)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "Minefield mine toggled on via ItemToggle.ToggleItem on: " +
                        spawnedObjectName
                    );
                }

                yield break;
            }

            // Each fallback runs only while every earlier attempt has returned false; the first
            // success ends the chain and the log does not say which method it was.
            bool activated = InvokeComponentMethod(
                spawnedObject,
                "ItemMine",
                "StateActiveStart"
            );

            if (!activated)
            {
                activated = InvokeComponentMethod(
                    spawnedObject,
                    "ItemMine",
                    "Activate"
                );
            }

            if (!activated)
            {
                activated = InvokeComponentMethod(
                    spawnedObject,
                    "ItemMine",
                    "ButtonToggle"
                );
            }

            if (activated)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "Minefield mine activation attempted via ItemMine method on: " +
                        spawnedObjectName
                    );
                }

                yield break;
            }

            Plugin.Log.LogWarning(
                "Minefield activation failed. ItemToggle.ToggleItem and ItemMine activation methods were not found on: " +
                spawnedObjectName
            );
        }

        /// <summary>
        /// Finds the ItemOrb related to a spawned object, returning the first match or null. It
        /// searches in this order: the object itself, its children including inactive ones, its
        /// parents, the whole hierarchy under the root, and finally the children of each ancestor
        /// walking upward.
        /// </summary>
        private static ItemOrb ResolveZeroGravityOrbItemOrb(GameObject spawnedObject)
        {
            if (spawnedObject == null)
            {
                return null;
            }

            ItemOrb orb = spawnedObject.GetComponent<ItemOrb>();

            if (orb != null)
            {
                return orb;
            }

            orb = spawnedObject.GetComponentInChildren<ItemOrb>(true);

            if (orb != null)
            {
                return orb;
            }

            orb = spawnedObject.GetComponentInParent<ItemOrb>();

            if (orb != null)
            {
                return orb;
            }

            // Searching from the root covers sibling branches, so an ItemOrb sitting beside the
            // spawned object under a shared root is also found.
            Transform root = spawnedObject.transform.root;

            if (root != null)
            {
                orb = root.GetComponentInChildren<ItemOrb>(true);

                if (orb != null)
                {
                    return orb;
                }
            }

            Transform parent = spawnedObject.transform.parent;

            while (parent != null)
            {
                orb = parent.GetComponentInChildren<ItemOrb>(true);

                if (orb != null)
                {
                    return orb;
                }

                parent = parent.parent;
            }

            return null;
        }

        /// <summary>
        /// Applies a Zero Gravity Orb event's settings to a spawned orb. The radius is written
        /// straight onto the resolved ItemOrb and a radius sync controller is attached. When the
        /// event enables levitation, a levitation controller is configured. Nothing happens if
        /// either argument is null.
        /// </summary>
        private static void ApplyNetworkedZeroGravityOrbSettings(
            EventDefinition eventDefinition,
            GameObject spawnedObject
        )
        {
            if (eventDefinition == null || spawnedObject == null)
            {
                return;
            }

            // A Radius of 0 or below means unset and is replaced by ZeroGravityOrbDefaultRadius.
            float radius = eventDefinition.Radius > 0f ? eventDefinition.Radius : ZeroGravityOrbDefaultRadius;
            ItemOrb orb = ResolveZeroGravityOrbItemOrb(spawnedObject);

            if (orb != null)
            {
                orb.orbRadius = radius;

                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "Applied networked Zero Gravity Orb radius.\n" +
                        "  Object: " + orb.gameObject.name + "\n" +
                        "  Radius: " + radius + "\n" +
                        "  Source object: " + spawnedObject.name
                    );
                }
            }
            else if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogWarning(
                    "Networked Zero Gravity Orb radius could not be applied because ItemOrb was not resolved.\n" +
                    "  Source object: " + spawnedObject.name + "\n" +
                    "  Radius: " + radius
                );
            }

            // Sync lasts one second longer than the event, so an event Duration of 10 keeps the
            // radius synced for 11 seconds. The empty user and trigger ID mark this as a network
            // activation.
            AttachZeroGravityOrbRadiusSyncController(
                spawnedObject,
                radius,
                eventDefinition.Duration + 1f,
                "",
                "",
                "network activation"
            );

            if (eventDefinition.Levitation)
            {
                // Levitation goes on the orb's own object when it was resolved and on the spawned
                // object otherwise; an existing controller is reused and only its settings are
                // overwritten.
                GameObject levitationObject = orb == null ? spawnedObject : orb.gameObject;
                ZeroGravityOrbLevitationController levitation =
                    levitationObject.GetComponent<ZeroGravityOrbLevitationController>();

                if (levitation == null)
                {
                    levitation = levitationObject.AddComponent<ZeroGravityOrbLevitationController>();
                }

                levitation.Duration = eventDefinition.LevitationDuration;
                levitation.Force = eventDefinition.LevitationForce;
                levitation.TumblePlayer = eventDefinition.LevitationTumblePlayer;
                levitation.TumbleTime = ZeroGravityOrbTumbleTime;
            }
        }

        /// <summary>
        /// Attaches or reuses a radius sync controller and initializes it with clamped values. When
        /// an ItemOrb can be resolved, the controller goes on the orb's object and the radius is
        /// also recorded in RtiZeroGravityOrbAuthoritativeRadiusRegistry. Otherwise the controller
        /// stays on the spawned object and no registry entry is made.
        /// </summary>
        private static void AttachZeroGravityOrbRadiusSyncController(
            GameObject spawnedObject,
            float radius,
            float duration,
            string user,
            string triggerId,
            string source
        )
        {
            if (spawnedObject == null)
            {
                return;
            }

            // Radius is floored at 0.01 and duration at 1, so inputs of 0 radius and 0.5 duration
            // become 0.01 and 1.
            radius = Mathf.Max(0.01f, radius);
            duration = Math.Max(1f, duration);

            GameObject targetObject = spawnedObject;
            ItemOrb orb = ResolveZeroGravityOrbItemOrb(spawnedObject);

            if (orb != null)
            {
                targetObject = orb.gameObject;
                RtiZeroGravityOrbAuthoritativeRadiusRegistry.RegisterObjectRadius(
                    spawnedObject,
                    orb,
                    radius,
                    duration,
                    user,
                    triggerId,
                    source
                );
            }

            ZeroGravityOrbRadiusSyncController controller =
                targetObject.GetComponent<ZeroGravityOrbRadiusSyncController>();

            if (controller == null)
            {
                controller = targetObject.AddComponent<ZeroGravityOrbRadiusSyncController>();
            }

            // The controller also receives the current ProtectValuables option, read at this
            // moment rather than later.
            controller.Initialize(
                radius,
                duration,
                RtiZeroGravityEventOptions.ProtectValuables,
                user,
                triggerId,
                source
            );
        }

        /// <summary>
        /// Zero Gravity Orb activation one frame after spawn. It tries ItemToggle.ToggleItem with
        /// the local player's view ID, then ItemOrb.ToggleItem(true), and finally sets
        /// ItemOrb.itemActive to true. Each step runs only if the previous ones returned false.
        /// </summary>
        private static IEnumerator ActivateZeroGravityOrbAfterFrame(
            EventDefinition eventDefinition,
            GameObject spawnedObject
        )
        {
            yield return null;

            if (spawnedObject == null)
            {
                yield break;
            }

            string spawnedObjectName = spawnedObject.name;

            bool toggled = InvokeComponentMethodWithBoolInt(
                spawnedObject,
                "ItemToggle",
                "ToggleItem",
                true,
                GetLocalPlayerPhotonViewId()
            );

            if (!toggled)
            {
                toggled = InvokeComponentMethodWithBool(
                    spawnedObject,
                    "ItemOrb",
                    "ToggleItem",
                    true
                );
            }

            if (!toggled)
            {
                toggled = SetComponentFieldValue(
                    spawnedObject,
                    "ItemOrb",
                    "itemActive",
                    true
                );
            }

            // The interaction lock is applied before the result is checked, so it happens even
            // when every activation path failed.
            ApplyZeroGravityOrbHardInteractionLock(spawnedObject, eventDefinition);

            if (toggled)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "Zero Gravity Orb activated on: " +
                        spawnedObjectName +
                        "; grabbable hard locked: false" +
                        "; equippable hard locked: false"
                    );
                }

                yield break;
            }

            Plugin.Log.LogWarning(
                "Zero Gravity Orb activation failed. ItemToggle/ItemOrb activation path was not found on: " +
                spawnedObjectName
            );
        }

        /// <summary>
        /// Locks interaction with the spawned orb for slightly longer than the event by calling
        /// EnforceEventItemInteractionOptions. A null object is ignored.
        /// </summary>
        private static void ApplyZeroGravityOrbHardInteractionLock(
            GameObject spawnedObject,
            EventDefinition eventDefinition
        )
        {
            if (spawnedObject == null)
            {
                return;
            }

            // A null definition gives 30 seconds; otherwise the duration is Duration + 0.5 floored
            // at 1, so Duration 5 gives 5.5 and Duration 0.2 gives 1.
            float lockDuration = eventDefinition == null
                ? 30f
                : Math.Max(1f, eventDefinition.Duration + 0.5f);

            EnforceEventItemInteractionOptions(
                spawnedObject,
                false,
                false,
                lockDuration,
                true
            );
        }
    }
}
