/*
 * Removes spawned event objects over the network and picks spawn positions around a player.
 * Removal runs in this order: ScheduleCleanup waits for the event's duration,
 * DestroyEventObjectNow resolves the object's network root and starts at most one teardown per
 * root, and DestroyEventObjectNetworkSafe releases grabbers, stops traps, waits a realtime grace
 * period, then tries PhotonNetwork.Destroy, then native PhysGrabObject cleanup, then a local
 * Object.Destroy. Placement helpers build grid or ring candidates, and TryGetGroundedSpawnPosition
 * snaps each one to an acceptable floor and checks clearance. Gumball placement adds distance,
 * hazard, path and air checks and collects rejection reasons into a capped report. The static hit
 * buffers are reused by every physics query here, so each caller reads its results before the next
 * query.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoTwitchIntegration
{
    public static partial class RepoEventExecutor
    {
        /// <summary>
        /// Queue of raid gnome batches waiting to be handled; each entry carries its remaining
        /// group count, an expiry time, a failure-reported flag and the TriggerResult to fill in.
        /// </summary>
        private static readonly Queue<PendingRaidGnomes> PendingRaidGroups = new Queue<PendingRaidGnomes>();
        private static readonly List<GameObject> LivingRaidGnomes = new List<GameObject>();
        /// <summary>
        /// Fixed definition for raid gnomes with the Special spawn kind and an 8 second default
        /// duration.
        /// </summary>
        private static readonly EventDefinition RaidGnomeDefinition = new EventDefinition
        {
            Name = "Raid Gnomes",
            Command = "raidgnomes",
            AssetName = "Gnome",
            SpawnKind = EventSpawnKind.Special,
            DefaultDuration = 8f
        };

        /// <summary>
        /// Returns null only for null input. Otherwise it prefers the GameObject that owns the
        /// PhysGrabObject found by GetEventPhysGrabObject, then the GameObject of the PhotonView
        /// found by GetEventPhotonView, and falls back to the passed object itself.
        /// </summary>
        private static GameObject GetBestEventObjectCleanupRoot(GameObject spawnedObject)
        {
            if (spawnedObject == null)
            {
                return null;
            }

            // RepoLib/native RTI spawns can expose grab/photon components on a child root.
            // Destroying the root that owns PhysGrabObject/PhotonView gives the network delete RPC
            // and ownership cleanup path the fuller object instead of only deleting a visual child.
            PhysGrabObject physGrabObject = GetEventPhysGrabObject(spawnedObject);
            if (physGrabObject != null)
            {
                return physGrabObject.gameObject;
            }

            PhotonView photonView = GetEventPhotonView(spawnedObject);
            if (photonView != null)
            {
                return photonView.gameObject;
            }

            return spawnedObject;
        }

        /// <summary>
        /// Searches the object, then its ancestors, then its descendants, and the first match wins.
        /// A view on a parent therefore beats one on a child, so a spawned visual child still
        /// resolves to its parent's network view.
        /// </summary>
        private static PhotonView GetEventPhotonView(GameObject spawnedObject)
        {
            if (spawnedObject == null)
            {
                return null;
            }

            PhotonView photonView = spawnedObject.GetComponent<PhotonView>();

            if (photonView == null)
            {
                photonView = spawnedObject.GetComponentInParent<PhotonView>();
            }

            if (photonView == null)
            {
                // Passing true includes inactive children, so a networked child that is currently
                // disabled is still found.
                photonView = spawnedObject.GetComponentInChildren<PhotonView>(true);
            }

            return photonView;
        }

        /// <summary>
        /// Uses Duration rather than DefaultDuration. A zero or negative duration schedules
        /// nothing, so the object stays until some other code removes it.
        /// </summary>
        private static void ScheduleCleanup(GameObject spawnedObject, EventDefinition eventDefinition)
        {
            if (spawnedObject == null)
            {
                return;
            }

            float duration = eventDefinition.Duration;

            if (duration <= 0f)
            {
                return;
            }

            // The coroutine checks the object again after the wait, because it may already have
            // been destroyed by then.
            MainThreadDispatcher.StartRoutine(DestroyEventObjectAfterDelay(spawnedObject, duration));
        }

        /// <summary>
        /// Null definitions get 2.5. Otherwise the configured spacing is raised to at least 0.25;
        /// for example 0.1 or 0 both become 0.25. This also keeps GenerateGridAroundPosition from
        /// dividing radius by zero.
        /// </summary>
        private static float GetGridItemSpacing(EventDefinition eventDefinition)
        {
            if (eventDefinition == null)
            {
                return 2.5f;
            }

            /*
             * Keep direct spacing conservative. These objects often have broad, flat, or invisible
             * interaction colliders, so tiny spacing can cause every grid cell to be rejected.
             */
            return Math.Max(0.25f, eventDefinition.Spacing);
        }

        private static Quaternion GetGridItemSpawnRotation(EventDefinition eventDefinition)
        {
            // Both paths return Quaternion.identity, so grid items spawn with no rotation whatever
            // the command.
            if (eventDefinition.Command == "eventminefield")
            {
                return Quaternion.identity;
            }

            return Quaternion.identity;
        }

        /// <summary>
        /// Builds a square lattice of (2*steps+1)^2 cells at the center's height and keeps only the
        /// cells whose flat distance from the center lies between minDistanceFromCenter and radius,
        /// inclusive. The result is ordered nearest first. Example: radius 5 and spacing 2.5 give
        /// steps 2 and 25 cells. A cell is kept when x*x+z*z is at most 4, and a minimum of 1 drops
        /// the center cell, which leaves 12 positions.
        /// </summary>
        private static List<Vector3> GenerateGridAroundPosition(
            Vector3 center,
            float radius,
            float spacing,
            float minDistanceFromCenter
        )
        {
            List<Vector3> positions = new List<Vector3>();

            // Flooring means the outermost ring never reaches beyond radius along an axis; radius
            // 4.9 with spacing 2.5 gives steps 1.
            int steps = Mathf.FloorToInt(radius / spacing);

            for (int x = -steps; x <= steps; x++)
            {
                for (int z = -steps; z <= steps; z++)
                {
                    Vector3 localOffset = new Vector3(x * spacing, 0f, z * spacing);

                    Vector3 candidate = new Vector3(
                        center.x + localOffset.x,
                        center.y,
                        center.z + localOffset.z
                    );

                    // The offset is measured in XZ only, so this equals the candidate's flat
                    // distance to the center and ignores height.
                    float distanceFromCenter = new Vector2(localOffset.x, localOffset.z).magnitude;

                    if (distanceFromCenter >= minDistanceFromCenter && distanceFromCenter <= radius)
                    {
                        positions.Add(candidate);
                    }
                }
            }

            // List.Sort is not stable, so cells at equal distance, such as the four axis
            // neighbours, come out in no fixed order.
            positions.Sort((a, b) =>
            {
                float aDistance = Vector2.Distance(
                    new Vector2(a.x, a.z),
                    new Vector2(center.x, center.z)
                );

                float bDistance = Vector2.Distance(
                    new Vector2(b.x, b.z),
                    new Vector2(center.x, center.z)
                );

                return aDistance.CompareTo(bDistance);
            });

            return positions;
        }

        private static bool HasObjectInsidePoint(
            Vector3 position,
            float radius
        )
        {
            // True when any non-trigger collider on the Default layer overlaps the sphere; trigger
            // volumes never count.
            return Physics.CheckSphere(
                position,
                radius,
                DefaultLayerMask,
                QueryTriggerInteraction.Ignore
            );
        }

        private static bool HasGroundBelowPoint(
            Vector3 position,
            float maxDistance
        )
        {
            // Any non-trigger hit on the Default layer within maxDistance counts as ground. Unlike
            // TryGetGroundedSpawnPosition, this does not check the surface normal or the height of
            // the hit.
            return Physics.Raycast(
                position,
                Vector3.down,
                maxDistance,
                DefaultLayerMask,
                QueryTriggerInteraction.Ignore
            );
        }

        private static bool HasHurtColliderBelowPoint(
            Vector3 position,
            float maxDistance
        )
        {
            // Only the nearest hit is examined. If solid floor lies above a HurtCollider, the
            // hazard is not seen, and if a HurtCollider's trigger is hit first, it is reported
            // even when floor lies below it.
            RaycastHit hit;

            /*
             * HurtColliders usually live on the Triggers layer, so include that layer just for
             * this hazard check. The single-hit Raycast keeps this cheap enough for per-cell checks.
             */
            bool hitSomething = Physics.Raycast(
                position,
                Vector3.down,
                out hit,
                maxDistance,
                DefaultAndTriggersLayerMask,
                QueryTriggerInteraction.Collide
            );

            if (!hitSomething)
            {
                return false;
            }

            // The component may sit on the hit collider's own object or on any parent, for example
            // a trigger child of a trap.
            return hit.collider.GetComponent<HurtCollider>() != null
                || hit.collider.GetComponentInParent<HurtCollider>() != null;
        }

        private static IEnumerator DestroyEventObjectAfterDelay(
            GameObject spawnedObject,
            float delay
        )
        {
            // WaitForSeconds runs on scaled time, so a lowered time scale stretches this delay,
            // unlike the realtime grace wait in DestroyEventObjectNetworkSafe.
            yield return new WaitForSeconds(delay);

            // Unity's overloaded null check also catches objects destroyed during the wait.
            if (spawnedObject == null)
            {
                yield break;
            }

            DestroyEventObjectNow(spawnedObject);
        }

        private static void DestroyEventObjectNow(GameObject spawnedObject)
        {
            if (spawnedObject == null)
            {
                return;
            }

            // Prefer the root that owns the PhysGrabObject/PhotonView. If Twitch spawned a child visual,
            // destroying that child directly can fail to unregister the whole network object and later
            // leave RPC errors when the syncer/parent cleanup tries to target it again.
            GameObject cleanupRoot = GetBestEventObjectCleanupRoot(spawnedObject);

            if (cleanupRoot == null)
            {
                return;
            }

            // The key is the resolved root, so calls made for different children of the same
            // network object share one pending entry.
            int cleanupInstanceId = cleanupRoot.GetInstanceID();

            // Add returns false while a teardown for this root is still running, so repeated
            // requests, such as the timer firing while another cleanup is in progress, start no
            // second coroutine. The entry is removed in the coroutine's finally block.
            if (!PendingEventObjectCleanupInstanceIds.Add(cleanupInstanceId))
            {
                return;
            }

            MainThreadDispatcher.StartRoutine(DestroyEventObjectNetworkSafe(cleanupRoot, cleanupInstanceId));
        }

        /*
         * Host-side grace before destroying RTI event objects.
         * Some mines and other physics props are still being processed by the syncer or
         * actively grabbed by a player right when Twitch event-end fires, so the destruction
         * lands mid-RPC and yields the "Base RPC Destroy Missing Object" spam. We:
         *   1) release any grabbers still holding the object,
         *   2) stop traps and wait a short grace period before PhotonNetwork.Destroy,
         *   3) re-resolve the PhotonView at destroy time so we don't call Destroy on a null /
         *      already-unregistered view,
         *   4) fall back to the native PhysGrabObject cleanup, then local destruction.
         */
        private static readonly MethodInfo PhysGrabObjectGrabEndedMethod = AccessTools.Method(
            typeof(PhysGrabObject),
            "GrabEnded",
            new[] { typeof(PhysGrabber) }
        );

        /// <summary>
        /// Shared between DestroyEventObjectNow, which adds IDs, and DestroyEventObjectNetworkSafe,
        /// which removes them when it finishes. An ID stays present from the request until that
        /// coroutine exits.
        /// </summary>
        private static readonly HashSet<int> PendingEventObjectCleanupInstanceIds = new HashSet<int>();
        private static readonly List<RtiRubberDuckEffectRecord> ActiveRubberDuckEffects = new List<RtiRubberDuckEffectRecord>();
        private static readonly object DirectedEnemyControllerLock = new object();
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so keys that differ only in letter case count as
        /// the same entry.
        /// </summary>
        private static readonly HashSet<string> ActiveDirectedEnemyControllerKeys =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object OneAndDoneDirectorSessionLock = new object();
        /// <summary>
        /// Counts are keyed case-insensitively, so keys that differ only in letter case share one
        /// count.
        /// </summary>
        private static readonly Dictionary<string, int> OneAndDoneDirectorSessionAliveCounts =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Mutable per-batch state kept in PendingRaidGroups.
        /// </summary>
        private sealed class PendingRaidGnomes
        {
            internal int RemainingGroups;
            internal float ExpiresAt;
            internal bool ReportedSpawnFailure;
            internal TriggerResult Result;
        }

        /// <summary>
        /// The try/finally removes the instance ID on every exit, whether by normal completion,
        /// yield break or exception, so the same root can be scheduled again later. Objects without
        /// a registered view skip the grace wait and go straight to the native and local fallbacks.
        /// </summary>
        private static IEnumerator DestroyEventObjectNetworkSafe(
            GameObject cleanupRoot,
            int cleanupInstanceId
        )
        {
            // The name is captured before any yield, because reading name from a destroyed object
            // afterwards would throw; the log messages use this copy.
            string objectName = cleanupRoot == null ? "destroyed event object" : cleanupRoot.name;

            try
            {
                if (cleanupRoot == null)
                {
                    yield break;
                }

                PhotonView photonView = GetEventPhotonView(cleanupRoot);

                // A positive ViewID while in a room marks a view Photon has assigned. Offline
                // sessions and unassigned views make this false.
                bool registeredNetworkObject =
                    PhotonNetwork.InRoom
                    && photonView != null
                    && photonView.ViewID > 0;

                PhysGrabObject cleanupPhysGrabObject = GetEventPhysGrabObject(cleanupRoot);

                // Grabbers are released before the wait in both the networked and the local path,
                // so no player is still holding the object when it disappears. The count is used
                // only in the log.
                int releasedGrabberCount = ReleaseEventObjectGrabbers(cleanupPhysGrabObject);

                bool trapStopInvoked = false;

                if (registeredNetworkObject)
                {
                    // The result only feeds the completion log; nothing here depends on whether a
                    // TrapStop method was found.
                    trapStopInvoked = InvokeComponentMethodIncludingBaseTypes(
                        cleanupRoot,
                        "Trap",
                        "TrapStop"
                    );

                    /*
                     * Grace period before destroying the network object. Without
                     * this the host would call Destroy while the syncer was still pushing
                     * an item-sync RPC for the same view id, which the receivers then
                     * complain about with "Base RPC Destroy Missing Object". 0.5s
                     * gives several syncer cycles to deliver every outstanding RPC.
                     */
                    yield return new WaitForSecondsRealtime(EventNetworkCleanupGraceSeconds);

                    // Other code, including syncer cleanup, may have destroyed the object during
                    // the grace period.
                    if (cleanupRoot == null)
                    {
                        yield break;
                    }

                    // The view is looked up again because the one found before the wait may have
                    // been removed or unregistered since then.
                    photonView = GetEventPhotonView(cleanupRoot);

                    if (PhotonNetwork.InRoom
                        && photonView != null
                        && photonView.ViewID > 0)
                    {
                        // Only the master client or the view's owner may network-destroy it. Any
                        // other client logs a warning and stops without destroying the object
                        // locally.
                        if (PhotonNetwork.IsMasterClient || photonView.IsMine)
                        {
                            int viewId = photonView.ViewID;
                            bool networkDestroyRequested = false;

                            try
                            {
                                PhotonNetwork.Destroy(photonView.gameObject);
                                networkDestroyRequested = true;
                            }
                            catch (Exception ex)
                            {
                                Plugin.Log.LogWarning(
                                    "RTI event object PhotonNetwork.Destroy failed. Falling back to native cleanup.\n" +
                                    "  Object: " + objectName + "\n" +
                                    "  Error: " + ex.Message
                                );
                            }

                            if (networkDestroyRequested)
                            {
                                // Waits one frame so the destroy can take effect before checking
                                // whether the view ID is still registered.
                                yield return null;

                                // Either the root is now Unity-null or Photon no longer knows the
                                // view ID; in both cases the network path succeeded and no
                                // fallback runs.
                                bool networkViewRemoved =
                                    cleanupRoot == null
                                    || PhotonView.Find(viewId) == null;

                                if (networkViewRemoved)
                                {
                                    if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                                    {
                                        Plugin.Log.LogInfo(
                                            "RTI event object network cleanup completed.\n" +
                                            "  Object: " + objectName + "\n" +
                                            "  PhotonView ID: " + viewId + "\n" +
                                            "  TrapStop invoked: " + trapStopInvoked + "\n" +
                                            "  Grabbers released: " + releasedGrabberCount + "\n" +
                                            "  Grace seconds: " + EventNetworkCleanupGraceSeconds.ToString("0.###")
                                        );
                                    }

                                    yield break;
                                }

                                // Execution then falls through to the native PhysGrabObject
                                // cleanup below.
                                Plugin.Log.LogWarning(
                                    "RTI event object PhotonNetwork.Destroy did not unregister the PhotonView. Falling back to native cleanup.\n" +
                                    "  Object: " + objectName + "\n" +
                                    "  PhotonView ID: " + viewId
                                );
                            }
                        }
                        else
                        {
                            // Ends here on purpose: a client that cannot network-destroy the
                            // object also leaves it alone locally.
                            Plugin.Log.LogWarning(
                                "RTI event object cleanup skipped because this client cannot destroy the registered PhotonView.\n" +
                                "  Object: " + objectName + "\n" +
                                "  PhotonView ID: " + photonView.ViewID + "\n" +
                                "  Owner actor: " + photonView.OwnerActorNr
                            );

                            yield break;
                        }
                    }
                }

                /*
                 * Photon/syncer operations above may already have destroyed the object,
                 * so check the root again before the native fallback.
                 */
                if (cleanupRoot == null)
                {
                    yield break;
                }

                // The != check uses Unity's null semantics, so a PhysGrabObject destroyed during
                // the wait triggers a fresh lookup on the root.
                PhysGrabObject physGrabObject = cleanupPhysGrabObject != null
                    ? cleanupPhysGrabObject
                    : GetEventPhysGrabObject(cleanupRoot);

                if (physGrabObject != null)
                {
                    bool nativeDestroySucceeded = false;

                    try
                    {
                        // Success only means this call threw no exception; the object is not
                        // checked again afterwards.
                        physGrabObject.DestroyPhysGrabObject();
                        nativeDestroySucceeded = true;
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning(
                            "RTI event object native PhysGrabObject cleanup failed. Falling back to local destruction.\n" +
                            "  Object: " + objectName + "\n" +
                            "  Error: " + ex.Message
                        );
                    }

                    if (nativeDestroySucceeded)
                    {
                        yield break;
                    }
                }

                if (cleanupRoot != null)
                {
                    // This last resort removes the object only on this client and sends nothing
                    // over the network.
                    UnityEngine.Object.Destroy(cleanupRoot);
                }
            }
            finally
            {
                PendingEventObjectCleanupInstanceIds.Remove(cleanupInstanceId);
            }
        }

        /// <summary>
        /// Collects grabbers from playerGrabbing and the local PhysGrabber.instance, removing
        /// duplicates by instance ID. Local grabbers are released with ReleaseObject and remote
        /// ones by calling GrabEnded through reflection. The count includes only calls that did not
        /// throw. Local grabbers no longer holding this object are skipped and not counted. If the
        /// GrabEnded lookup failed, every remote grabber is skipped.
        /// </summary>
        private static int ReleaseEventObjectGrabbers(PhysGrabObject physGrabObject)
        {
            if (physGrabObject == null)
            {
                return 0;
            }

            List<PhysGrabber> grabbers = new List<PhysGrabber>();
            HashSet<int> seenGrabberIds = new HashSet<int>();

            /*
             * Collect both the canonical grabber list and the local grabber. In multiplayer only the
             * grabber with isLocal == true owns PhysGrabber.ReleaseObject, but the host still needs to
             * clear stale host-side grabber state before destroying the network object.
             */
            try
            {
                if (physGrabObject.playerGrabbing != null)
                {
                    // If enumeration throws partway, for example because the list changes, the
                    // grabbers collected so far are kept and processed.
                    foreach (PhysGrabber grabber in physGrabObject.playerGrabbing)
                    {
                        if (grabber == null)
                        {
                            continue;
                        }

                        int grabberId = grabber.GetInstanceID();

                        if (seenGrabberIds.Add(grabberId))
                        {
                            grabbers.Add(grabber);
                        }
                    }
                }
            }
            catch
            {
                // Some RepoLib/custom prefabs may not expose ordinary PhysGrabObject grab state.
            }

            try
            {
                PhysGrabber localGrabber = PhysGrabber.instance;

                // The local grabber is added only if it really holds this object, because the
                // playerGrabbing list may not include it.
                if (localGrabber != null && IsGrabberHoldingEventObject(localGrabber, physGrabObject))
                {
                    int localGrabberId = localGrabber.GetInstanceID();

                    if (seenGrabberIds.Add(localGrabberId))
                    {
                        grabbers.Add(localGrabber);
                    }
                }
            }
            catch
            {
                // Non-fatal; cleanup below still releases the network object.
            }

            int releasedCount = 0;

            foreach (PhysGrabber grabber in grabbers)
            {
                if (grabber == null)
                {
                    continue;
                }

                try
                {
                    if (grabber.isLocal)
                    {
                        // Checked again right before releasing, since the hold can change between
                        // collection and release.
                        if (!IsGrabberHoldingEventObject(grabber, physGrabObject))
                        {
                            continue;
                        }

                        grabber.ReleaseObject(-1, 0.1f);
                    }
                    else
                    {
                        if (PhysGrabObjectGrabEndedMethod == null)
                        {
                            continue;
                        }

                        // Reflection wraps exceptions from GrabEnded in TargetInvocationException,
                        // so the logged message is the wrapper's, not the inner error's.
                        PhysGrabObjectGrabEndedMethod.Invoke(physGrabObject, new object[] { grabber });
                    }

                    releasedCount++;
                }
                catch (Exception ex)
                {
                    // Failures are silent unless extended logging is on, and the loop carries on
                    // with the next grabber.
                    if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogWarning(
                            "RTI could not release a grabber before event object cleanup.\n" +
                            "  Object: " + physGrabObject.name + "\n" +
                            "  Grabber: " + grabber.name + "\n" +
                            "  Error: " + ex.Message
                        );
                    }
                }
            }

            return releasedCount;
        }

        private static bool IsGrabberHoldingEventObject(PhysGrabber grabber, PhysGrabObject physGrabObject)
        {
            // True only when the grabber's grabbed flag is set and SemiFunc reports this very
            // object as its grabbed target. Null input or any exception gives false.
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

                PhysGrabObject grabbedObject = SemiFunc.PhysGrabberGetGrabbedPhysGrabObject(grabber);

                if (grabbedObject == null)
                {
                    return false;
                }

                return grabbedObject == physGrabObject
                    || grabbedObject.GetInstanceID() == physGrabObject.GetInstanceID();
            }
            catch
            {
                return false;
            }
        }

        /*
         * Gumball ring placement needs tighter validation than generic event ring placement:
         *
         * - Keep the machine near the player, but not directly on the player.
         * - Ignore ceilings/walls/objects that are not between the player and the floating gumball.
         * - Check the original ground point used for placement, not only the player-facing float point.
         * - If the path is blocked, try the next slot.
         */
        private static bool TryGetGumballSafeRingSpawnPosition(
            Transform targetTransform,
            int spawnIndex,
            int totalSpawnAttempts,
            float radius,
            float baseAngle,
            out Vector3 groundSpawnPosition,
            out string report
        )
        {
            // On failure groundSpawnPosition stays at the target's position, or Vector3.zero for a
            // null target, so callers must check the return value before using it.
            groundSpawnPosition = targetTransform == null
                ? Vector3.zero
                : targetTransform.position;

            report = "";

            if (targetTransform == null)
            {
                report = "Target transform was null.";
                return false;
            }

            // Clamping to 1 avoids dividing by zero; zero or negative totals give a 360 degree
            // step, which puts every slot at baseAngle.
            int safeTotalAttempts = Math.Max(1, totalSpawnAttempts);
            float angleStep = 360f / safeTotalAttempts;

            // Start with a ring layout, then shift outward, then nudge around the circle.
            // This avoids the old behavior where early blocked slots pushed all later spawns in
            // the same direction until the whole row members collided with each other.
            float[] angleJitters =
            {
                0f,
                18f,
                -18f,
                36f,
                -36f,
                60f,
                -60f
            };

            float[] radiusOffsets =
            {
                0f,
                -0.75f,
                0.75f,
                -1.25f,
                1.25f
            };

            StringBuilder rejectedReports = new StringBuilder();

            // 7 angle jitters times 5 radius offsets give 35 candidates. Every radius is tried at
            // one angle before the next jitter, and the first candidate that passes wins. Example:
            // baseAngle 0, index 1 of 4 gives a step of 90, so tries start at 90 degrees with
            // radius r, then r-0.75, r+0.75, r-1.25 and r+1.25, then move on to 108 degrees.
            foreach (float angleJitter in angleJitters)
            {
                foreach (float radiusOffset in radiusOffsets)
                {
                    // The jitter is applied to this slot's own angle each time and does not build
                    // up across slots, so one blocked slot does not shift the others.
                    float attemptAngle = baseAngle + spawnIndex * angleStep + angleJitter;
                    float radians = attemptAngle * Mathf.Deg2Rad;

                    // When radius plus offset falls below GumballMachineMinimumRingRadius, several
                    // offsets clamp to the same radius and the same point is tested more than
                    // once.
                    float candidateRadius = Mathf.Max(
                        GumballMachineMinimumRingRadius,
                        radius + radiusOffset
                    );

                    Vector3 desiredPosition =
                        targetTransform.position
                        + new Vector3(
                            Mathf.Sin(radians) * candidateRadius,
                            0f,
                            Mathf.Cos(radians) * candidateRadius
                        );

                    Vector3 candidateGroundSpawnPosition;

                    // The player's position is the height reference, so floors far above or below
                    // the player are rejected for this candidate.
                    if (!TryGetGroundedSpawnPosition(
                        targetTransform.position,
                        desiredPosition,
                        out candidateGroundSpawnPosition
                    ))
                    {
                        AppendLimitedSpawnRejection(
                            rejectedReports,
                            "No grounded position at " + desiredPosition +
                            " radius " + candidateRadius.ToString("0.###") +
                            " angle " + attemptAngle.ToString("0.###")
                        );

                        continue;
                    }

                    // The lifted position is checked for air clearance separately, while only the
                    // ground point is returned to the caller.
                    Vector3 candidateAirSpawnPosition =
                        ApplyGumballMachineAirOffset(candidateGroundSpawnPosition);

                    string candidateReport;

                    if (!IsGumballMachineSafeSpawnPosition(
                        targetTransform,
                        candidateGroundSpawnPosition,
                        candidateAirSpawnPosition,
                        out candidateReport
                    ))
                    {
                        AppendLimitedSpawnRejection(
                            rejectedReports,
                            candidateReport
                        );

                        continue;
                    }

                    groundSpawnPosition = candidateGroundSpawnPosition;

                    report =
                        "Accepted safe gumball spawn.\n" +
                        "    Ground position: " + candidateGroundSpawnPosition + "\n" +
                        "    Air position: " + candidateAirSpawnPosition + "\n" +
                        "    Candidate radius: " + candidateRadius.ToString("0.###") + "\n" +
                        "    Candidate angle: " + attemptAngle.ToString("0.###") + "\n" +
                        "    Validation: " + candidateReport;

                    return true;
                }
            }

            // Rejections appear in the order they were tried and are capped by
            // AppendLimitedSpawnRejection, so later candidates may be missing from the list.
            report =
                "No safe gumball ring spawn candidate was found.\n" +
                "    Target position: " + targetTransform.position + "\n" +
                "    Radius: " + radius + "\n" +
                "    Spawn index: " + spawnIndex + "\n" +
                "    Total attempts: " + totalSpawnAttempts + "\n" +
                "    Rejections:\n" + rejectedReports.ToString().TrimEnd();

            return false;
        }

        /*
         * This validates the actual gumball spawn transform:
         *
         * - spawn is far enough from player
         * - ground position is not on/over a HurtCollider such as a mine trigger
         * - player has a clear path to the spawn point
         * - floating machine position is not intersecting colliders
         *
         * It intentionally rejects before spawn instead of teleporting after spawn.
         */
        private static bool IsGumballMachineSafeSpawnPosition(
            Transform targetTransform,
            Vector3 groundSpawnPosition,
            Vector3 airSpawnPosition,
            out string report
        )
        {
            // Checks run in order of distance, hazard below, path and air clearance, and the first
            // failure returns with its reason in report. A null target fails at once.
            report = "";

            if (targetTransform == null)
            {
                report = "Target transform was null.";
                return false;
            }

            // Only horizontal distance counts, so a spot directly below the player on a lower
            // floor still fails as too close.
            float distanceFromPlayer = Vector2.Distance(
                new Vector2(targetTransform.position.x, targetTransform.position.z),
                new Vector2(groundSpawnPosition.x, groundSpawnPosition.z)
            );

            if (distanceFromPlayer < GumballMachineMinimumSafeDistanceFromPlayer)
            {
                report =
                    "Rejected because spawn was too close to player.\n" +
                    "      Distance: " + distanceFromPlayer.ToString("0.###") + "\n" +
                    "      Minimum: " + GumballMachineMinimumSafeDistanceFromPlayer;

                return false;
            }

            /*
             * This catches mine-trap-style hazards without accidentally invoking mine code
             * or broadly tagging Trap objects.
             */
            if (HasHurtColliderBelowPoint(
                groundSpawnPosition + Vector3.up * 0.25f,
                2f
            ))
            {
                // Reached when the 2 unit ray, starting 0.25 above the ground point and so
                // reaching 1.75 below it, first strikes a HurtCollider.
                report =
                    "Rejected because a HurtCollider was below the spawn point.\n" +
                    "      Ground position: " + groundSpawnPosition;

                return false;
            }

            string pathReport;

            if (IsGumballSpawnPathBlocked(
                targetTransform,
                groundSpawnPosition,
                out pathReport
            ))
            {
                report =
                    "Rejected because the path from player to spawn point was blocked.\n" +
                    "      " + pathReport;

                return false;
            }

            string airClearanceReport;

            if (IsGumballAirPositionBlocked(
                targetTransform,
                airSpawnPosition,
                out airClearanceReport
            ))
            {
                report =
                    "Rejected because the floating gumball position was obstructed.\n" +
                    "      " + airClearanceReport;

                return false;
            }

            report =
                "Safe spawn validation passed.\n" +
                "      Flat distance from player: " + distanceFromPlayer.ToString("0.###") + "\n" +
                "      Ground position: " + groundSpawnPosition + "\n" +
                "      Air position: " + airSpawnPosition;

            return true;
        }

        private static bool IsGumballSpawnPathBlocked(
            Transform targetTransform,
            Vector3 groundSpawnPosition,
            out string report
        )
        {
            // A null target counts as blocked, but a near-zero path counts as clear, because no
            // movement is needed.
            report = "";

            if (targetTransform == null)
            {
                report = "Target transform was null.";
                return true;
            }

            // Both ends are raised by the same height, so the cast runs parallel to the ground
            // segment between the player and the spawn point.
            Vector3 pathStart =
                targetTransform.position
                + Vector3.up * GumballMachineSpawnPathHeight;

            Vector3 pathEnd =
                groundSpawnPosition
                + Vector3.up * GumballMachineSpawnPathHeight;

            Vector3 direction = pathEnd - pathStart;
            float distance = direction.magnitude;

            if (distance <= 0.05f)
            {
                report = "Path distance was effectively zero.";
                return false;
            }

            // The direction must be a unit vector before the cast, because the sweep length comes
            // from the separate distance argument.
            direction /= distance;

            // SphereCastAll returns hits in no set order. Colliders already overlapping the sphere
            // at its start report distance 0, and the near-origin filter below skips them.
            RaycastHit[] hits = Physics.SphereCastAll(
                pathStart,
                GumballMachineSpawnPathSphereRadius,
                direction,
                distance,
                DefaultLayerMask,
                QueryTriggerInteraction.Ignore
            );

            // Sorting by distance makes the reported blocker the nearest one that is not ignored.
            Array.Sort(
                hits,
                (left, right) => left.distance.CompareTo(right.distance)
            );

            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null)
                {
                    continue;
                }

                // Ignore hits right at the start of the cast.
                // The sphere is cast from chest height, so it may hit body colliders that the
                // final floating machine does not hit.
                if (hit.distance <= GumballMachineSpawnPathNearOriginIgnoreDistance)
                {
                    continue;
                }

                // Ignore colliders very near the target floor point. This allows shallow ground
                // contact near the end of the path.
                if (hit.distance >= distance - GumballMachineSpawnPathNearTargetIgnoreDistance)
                {
                    continue;
                }

                // Hits anywhere in the target's own hierarchy, as decided by
                // TransformIsSameOrChildOf, are not obstacles.
                if (TransformIsSameOrChildOf(hit.collider.transform, targetTransform))
                {
                    continue;
                }

                report =
                    "Blocked by " + hit.collider.name +
                    " on " + hit.collider.gameObject.name +
                    " at distance " + hit.distance.ToString("0.###") + ".\n" +
                    "      Start: " + pathStart + "\n" +
                    "      End: " + pathEnd + "\n" +
                    "      Layer: " + hit.collider.gameObject.layer +
                    " / " + LayerMask.LayerToName(hit.collider.gameObject.layer);

                return true;
            }

            report =
                "Path clear.\n" +
                "      Start: " + pathStart + "\n" +
                "      End: " + pathEnd + "\n" +
                "      Distance: " + distance.ToString("0.###");

            return false;
        }

        private static bool IsGumballAirPositionBlocked(
            Transform targetTransform,
            Vector3 airSpawnPosition,
            out string report
        )
        {
            // Any non-trigger Default-layer collider inside the sphere blocks, except the target's
            // own colliders. With a null target nothing is exempt.
            report = "";

            /*
             * Slightly smaller than dodgeball/orb versions because the machine body is compact,
             * but still checks against solid objects.
             */
            Vector3 airClearanceCenter =
                airSpawnPosition
                + Vector3.up * 0.25f;

            // The shared 12-slot buffer drops any overlaps beyond 12. Since a single relevant hit
            // rejects the spot, a full buffer only passes if every entry belongs to the target.
            int hitCount = Physics.OverlapSphereNonAlloc(
                airClearanceCenter,
                GumballMachineAirClearanceRadius,
                SpawnClearanceHits,
                DefaultLayerMask,
                QueryTriggerInteraction.Ignore
            );

            for (int i = 0; i < hitCount; i++)
            {
                Collider hit = SpawnClearanceHits[i];

                if (hit == null)
                {
                    continue;
                }

                if (targetTransform != null && TransformIsSameOrChildOf(hit.transform, targetTransform))
                {
                    continue;
                }

                report =
                    "Air clearance blocked by " + hit.name +
                    " on " + hit.gameObject.name + ".\n" +
                    "      Clearance center: " + airClearanceCenter + "\n" +
                    "      Radius: " + GumballMachineAirClearanceRadius + "\n" +
                    "      Layer: " + hit.gameObject.layer +
                    " / " + LayerMask.LayerToName(hit.gameObject.layer);

                return true;
            }

            report =
                "Air clearance clear.\n" +
                "      Clearance center: " + airClearanceCenter + "\n" +
                "      Radius: " + GumballMachineAirClearanceRadius;

            return false;
        }

        private static void AppendLimitedSpawnRejection(
            StringBuilder builder,
            string reason
        )
        {
            // Silently ignores a null builder, so callers may pass one they do not track.
            if (builder == null)
            {
                return;
            }

            /*
             * Avoid huge logs for big grids. The first reasons are usually enough to explain
             * whether the target is walled off, on a mine, or has no ground nearby.
             */
            if (builder.Length > 2500)
            {
                return;
            }

            builder.AppendLine("    - " + reason);
        }

        private static bool TryGetRingSpawnPosition(
            Transform playerTransform,
            int spawnIndex,
            int totalSpawnAttempts,
            float radius,
            float baseAngle,
            out Vector3 spawnPosition
        )
        {
            // This value is overwritten by each TryGetGroundedSpawnPosition call. On failure it
            // holds the last attempt's desired point with no height offset, not the player's
            // position.
            spawnPosition = playerTransform.position;

            int safeTotalAttempts = Math.Max(1, totalSpawnAttempts);
            float angleStep = 360f / safeTotalAttempts;

            /*
             * Try the ideal ring slot first, then nearby angle offsets, then a slightly
             * wider ring. This keeps props off top of the player without changing their
             * intended spawn theme.
             */
            for (int attempt = 0; attempt < RingSpawnCandidateAttempts; attempt++)
            {
                float angleOffset = 0f;
                float radiusOffset = 0f;

                if (attempt == 1)
                {
                    angleOffset = 25f;
                }
                else if (attempt == 2)
                {
                    angleOffset = -25f;
                }
                else if (attempt == 3)
                {
                    radiusOffset = GumballMachineMinimumSafeDistanceFromPlayer;
                }

                float angle = baseAngle + spawnIndex * angleStep + angleOffset;
                float angleRadians = angle * Mathf.Deg2Rad;
                // The radius never drops below 0.75, even when the caller passes a smaller or
                // negative value.
                float attemptRadius = Mathf.Max(0.75f, radius + radiusOffset);

                // Sin goes to X and Cos goes to Z, so 0 degrees points along +Z and 90 along +X,
                // and angles turn clockwise seen from above.
                Vector3 desiredPosition = playerTransform.position + new Vector3(
                    Mathf.Sin(angleRadians) * attemptRadius,
                    0f,
                    Mathf.Cos(angleRadians) * attemptRadius
                );

                if (TryGetGroundedSpawnPosition(
                    playerTransform.position,
                    desiredPosition,
                    out spawnPosition
                ))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool TryGetGroundedSpawnPosition(
            Vector3 playerPosition,
            Vector3 desiredPosition,
            out Vector3 spawnPosition
        )
        {
            // Casts down from above the desired point and keeps the acceptable floor hit closest
            // to the ray start. It raises that point by RingSpawnHeightOffset and then requires an
            // empty clearance sphere. On any failure spawnPosition stays equal to desiredPosition.
            spawnPosition = desiredPosition;

            Vector3 rayStart = desiredPosition + Vector3.up * GroundRayStartHeight;

            // Only 8 hits fit in GroundCheckHits and any further ones are dropped; the returned
            // hits are in no guaranteed order, so the loop picks the best one itself.
            int hitCount = Physics.RaycastNonAlloc(
                rayStart,
                Vector3.down,
                GroundCheckHits,
                GroundRayDistance,
                DefaultLayerMask,
                QueryTriggerInteraction.Ignore
            );

            if (hitCount <= 0)
            {
                return false;
            }

            bool foundGround = false;
            RaycastHit bestHit = default(RaycastHit);
            float bestDistance = float.MaxValue;

            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = GroundCheckHits[i];

                if (hit.collider == null)
                {
                    continue;
                }

                /*
                 * Requiring an upward normal keeps this from choosing walls or steep slopes,
                 * which is where props tend to pop off their intended floor point.
                 *
                 * The floor must not be noticeably above the player's feet and must stay
                 * within a sane height range, which prevents bad spawns on ceilings,
                 * balconies, or tall siding.
                 */
                const float GridGroundMinUpDot = 0.5f;
                const float MaxGroundAbovePlayer = 0.35f;
                const float MaxGroundHeightDifference = 4f;

                // normal.y is the cosine of the slope angle, so 0.5 accepts surfaces up to 60
                // degrees from flat.
                if (hit.normal.y < GridGroundMinUpDot)
                {
                    continue;
                }

                // Example with the player at y 0: a balcony at y 3 fails this check, a floor at y
                // 0.2 passes, and a pit at y -5 fails the next check because it is more than 4
                // below.
                if (hit.point.y > playerPosition.y + MaxGroundAbovePlayer)
                {
                    continue;
                }

                if (Mathf.Abs(hit.point.y - playerPosition.y) > MaxGroundHeightDifference)
                {
                    continue;
                }

                // The smallest distance is the highest acceptable surface under the ray start, so
                // a table over a floor beats the floor if both pass the filters.
                if (hit.distance < bestDistance)
                {
                    bestDistance = hit.distance;
                    bestHit = hit;
                    foundGround = true;
                }
            }

            if (!foundGround)
            {
                return false;
            }

            Vector3 candidate = bestHit.point + Vector3.up * RingSpawnHeightOffset;

            // Reuses SpawnClearanceHits, the buffer the gumball air check also fills, so each call
            // reads its results before another query runs.
            int clearanceHitCount = Physics.OverlapSphereNonAlloc(
                candidate + Vector3.up * SpawnClearanceHeight,
                SpawnClearanceRadius,
                SpawnClearanceHits,
                DefaultLayerMask,
                QueryTriggerInteraction.Ignore
            );

            for (int i = 0; i < clearanceHitCount; i++)
            {
                Collider hit = SpawnClearanceHits[i];

                if (hit == null)
                {
                    continue;
                }

                /*
                 * Ignore the player avatar itself. A grid can pass within a few feet of the
                 * player, and we do not want RTI to reject spawns just because the local
                 * player's colliders overlap part of the clearance sphere.
                 */
                if (PlayerAvatar.instance != null
                    && hit.transform.IsChildOf(PlayerAvatar.instance.transform))
                {
                    continue;
                }

                return false;
            }

            spawnPosition = candidate;
            return true;
        }

        private static Vector3 GetFallbackRingSpawnPosition(
            Transform playerTransform,
            int spawnIndex,
            int totalSpawnAttempts,
            float radius,
            float baseAngle
        )
        {
            // Needs no physics and cannot fail: it returns the plain slot position with the radius
            // raised to at least 1 and lifted by RingSpawnHeightOffset. Example: radius 0.5 at 90
            // degrees gives one unit along +X. The point may lie inside geometry because nothing
            // here checks it.
            int safeTotalAttempts = Math.Max(1, totalSpawnAttempts);
            float angleStep = 360f / safeTotalAttempts;
            float angle = baseAngle + spawnIndex * angleStep;
            float radians = angle * Mathf.Deg2Rad;
            float safeRadius = Mathf.Max(1f, radius);

            Vector3 ringOffset = new Vector3(
                Mathf.Sin(radians) * safeRadius,
                0f,
                Mathf.Cos(radians) * safeRadius
            );

            return playerTransform.position + ringOffset + Vector3.up * RingSpawnHeightOffset;
        }

        private static bool CanExecuteEvents(out string message)
        {
            // Checks run in order and only the first failure's message is returned. A non-host
            // client fails before any level state is read.
            message = "";

            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                message = "Only the host/singleplayer instance can execute events.";
                return false;
            }

            if (RunManager.instance == null)
            {
                message = "RunManager.instance is null.";
                return false;
            }

            if (RunManager.instance.levelCurrent == null)
            {
                message = "Current level is null. You may not be inside a level.";
                return false;
            }

            if (PlayerAvatar.instance == null)
            {
                message = "PlayerAvatar.instance is null.";
                return false;
            }

            if (LevelGenerator.Instance == null)
            {
                message = "LevelGenerator.Instance is null.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shared hit buffer for the downward ground ray in TryGetGroundedSpawnPosition; allocated
        /// once and overwritten on every call.
        /// </summary>
        private static readonly RaycastHit[] GroundCheckHits =
            new RaycastHit[8];

        /// <summary>
        /// Shared overlap buffer used by both the grounded clearance check and the gumball air
        /// check; its contents are valid only until the next overlap query.
        /// </summary>
        private static readonly Collider[] SpawnClearanceHits =
            new Collider[12];

        private static readonly int DefaultLayerMask =
            LayerMask.GetMask("Default");

        /// <summary>
        /// Adds the Triggers layer so the HurtCollider probe can see hazard volumes that the
        /// Default-only queries skip.
        /// </summary>
        private static readonly int DefaultAndTriggersLayerMask =
            LayerMask.GetMask("Default", "Triggers");

        private sealed partial class RtiEventObjectHostInteractionEnforcer : MonoBehaviour
        {
            /// <summary>
            /// Frame in which Initialize ran; Update skips that frame entirely.
            /// </summary>
            private int initializedFrame;
            private bool grabbable;
            private bool equippable;
            private float expireAtTime;
            private float nextRefreshTime;

            /// <summary>
            /// Clamps the inputs so the component lives at least 1 second, refreshes at most every
            /// 0.1 seconds, and never waits a negative delay. Example: duration 0 and refresh 0
            /// give a 1 second life with a 0.1 second interval.
            /// </summary>
            public void Initialize(
                bool hostGrabbable,
                bool hostEquippable,
                float duration,
                float refreshSeconds,
                float initialDelaySeconds
            )
            {
                initializedFrame = Time.frameCount;
                grabbable = hostGrabbable;
                equippable = hostEquippable;

                expireAtTime = Time.time + Math.Max(1f, duration);
                refreshIntervalSeconds = Math.Max(0.1f, refreshSeconds);
                nextRefreshTime = Time.time + Math.Max(0f, initialDelaySeconds);
            }

            private void Update()
            {
                // Destroy(this) removes only this component, not the GameObject it is attached to.
                // Expiry follows scaled Time.time, so pausing time extends its life.
                if (Time.time > expireAtTime)
                {
                    Destroy(this);
                    return;
                }

                /*
                 * IMPORTANT:
                 * Never run the heavy host-physics hold on the same frame the object spawned.
                 * Let Photon/syncer/Rigidbody setup settle first.
                 */
                if (Time.frameCount <= initializedFrame)
                {
                    return;
                }

                if (Time.time < nextRefreshTime)
                {
                    return;
                }

                Refresh();
            }
        }
    }
}
