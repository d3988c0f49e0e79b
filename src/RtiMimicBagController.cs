/*
 * Runs on a bag object that secretly acts as a bomb. The host or single player ticks a fuse while
 * any player holds the bag, and detonates it when the fuse runs out, when the bag shows up in one
 * of the round's extraction haul lists, or when another caller asks for it. Detonation registers
 * the bag for attribution, shows a reveal popup to the players holding it (locally and through a
 * network sync), tries to break and hide the bag, spawns an explosion, then destroys the object.
 * Game state is mostly read by reflection through member names, with fallbacks when a member is
 * missing.
 */
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace RepoTwitchIntegration
{
    internal sealed class RtiMimicBagController : MonoBehaviour
    {
        /// <summary>
        /// The key and name identify the reveal popup effect in both the local apply and the
        /// network broadcast. The duration is also used for the plain single-player message.
        /// </summary>
        private const string MimicRevealEffectKey = "rtimimicrevealpopup";
        private const string MimicRevealEffectName = "Mimic Reveal";
        private const float MimicRevealDuration = 4.0f;

        /// <summary>
        /// Holds a property-by-property copy made in Initialize, so reassigning properties on the
        /// caller's instance later does not change the attribution used at detonation.
        /// </summary>
        private TriggerResult sourceResult;
        /// <summary>
        /// Refresh makes a drop discard the fuse so the next grab picks a new length. Any other
        /// value pauses the fuse and keeps the remaining time.
        /// </summary>
        private MimicFuseType fuseType;
        /// <summary>
        /// May still be null after Initialize; Update tries to resolve it again on each host frame
        /// until it is found.
        /// </summary>
        private PhysGrabObject physGrabObject;

        /// <summary>
        /// The remaining time counts down only on frames where the bag is held. The active value is
        /// the full picked length and is only used for logging.
        /// </summary>
        private float remainingFuseSeconds;
        private float activeFuseSeconds;
        /// <summary>
        /// fuseChosen records that a length has been picked, and only a Refresh drop clears it.
        /// fuseRunning records that the bag was held on the last host frame, so the drop branch
        /// runs once per release. detonated is a one-way latch checked by every entry point.
        /// </summary>
        private bool fuseChosen;
        private bool fuseRunning;
        private bool detonated;

        /// <summary>
        /// Filled by PickFuseSeconds and used only in the extended log.
        /// </summary>
        private string fuseReport = "";

        /// <summary>
        /// CloneTriggerResult turns a null result into an empty TriggerResult, so after this call
        /// sourceResult is never null. Detonate's fallback attribution therefore applies only if
        /// Initialize never ran.
        /// </summary>
        public void Initialize(TriggerResult result, MimicFuseType configuredFuseType)
        {
            sourceResult = CloneTriggerResult(result);
            fuseType = configuredFuseType;
            physGrabObject = ResolvePhysGrabObject(gameObject);

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Mimic bag controller initialized.\n" +
                    "  Object: " + gameObject.name + "\n" +
                    "  Fuse type: " + fuseType + "\n" +
                    "  PhysGrabObject: " + (physGrabObject == null ? "null" : physGrabObject.name) + "\n" +
                    "  User: " + (sourceResult == null ? "" : sourceResult.User) + "\n" +
                    "  Trigger ID: " + (sourceResult == null ? "" : sourceResult.TriggerId));
            }
        }

        /// <summary>
        /// Per-frame state machine, in order: latch check, host check, lazy PhysGrabObject lookup,
        /// extraction check, then fuse tick or drop handling.
        /// </summary>
        private void Update()
        {
            if (detonated)
            {
                return;
            }

            // Clients never tick the fuse or detonate; only the host or a single-player game does.
            // If the mode check throws, IsHostOrSingleplayer returns true and the bag runs anyway.
            if (!IsHostOrSingleplayer())
            {
                return;
            }

            if (physGrabObject == null)
            {
                physGrabObject = ResolvePhysGrabObject(gameObject);
            }

            // The extraction check comes before the held check, so a bag in a haul list detonates
            // whether or not it is held or a fuse was ever picked.
            string extractionReport;
            if (IsInsideExtractionHaulList(out extractionReport))
            {
                Detonate("entered extraction area. " + extractionReport);
                return;
            }

            // IsHeldByAnyPlayer reads the grab state by reflection. It returns false until
            // physGrabObject resolves, so no fuse can start before then.
            bool heldNow = IsHeldByAnyPlayer();

            if (heldNow)
            {
                // The length is picked on the first held frame, or on the first held frame after a
                // Refresh drop. For example, if PickFuseSeconds returns 5, then at 60 frames per
                // second with a deltaTime near 0.0167, about 300 held frames pass before it
                // expires.
                if (!fuseChosen)
                {
                    activeFuseSeconds = RtiMimicEventOptions.PickFuseSeconds(out fuseReport);
                    remainingFuseSeconds = activeFuseSeconds;
                    fuseChosen = true;

                    if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogInfo(
                            "Mimic fuse started.\n" +
                            "  Object: " + gameObject.name + "\n" +
                            "  Fuse type: " + fuseType + "\n" +
                            "  Fuse seconds: " + activeFuseSeconds.ToString("0.###") + "\n" +
                            "  Fuse report: " + fuseReport);
                    }
                }

                // Set on every held frame so the next frame without a holder takes the drop
                // branch.
                fuseRunning = true;
                remainingFuseSeconds -= Time.deltaTime;

                // Detonate sets the latch, so the next Update returns at the first check even
                // though the destroy step is delayed or networked.
                if (remainingFuseSeconds <= 0.0f)
                {
                    Detonate("fuse expired");
                }
            }
            else
            {
                // Not held and not running covers both the time before any grab and every frame
                // after the drop branch has already run.
                if (!fuseRunning)
                {
                    return;
                }

                fuseRunning = false;

                // Example: a 5 second fuse held for 3 seconds and then dropped. With Refresh, the
                // next grab picks a new length from scratch. Otherwise fuseChosen stays true and
                // the next grab resumes at 2 seconds.
                if (fuseType == MimicFuseType.Refresh)
                {
                    fuseChosen = false;
                    activeFuseSeconds = 0.0f;
                    remainingFuseSeconds = 0.0f;

                    if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogInfo(
                            "Mimic fuse reset because the bag was dropped.\n" +
                            "  Object: " + gameObject.name);
                    }
                }
                else
                {
                    if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogInfo(
                            "Mimic fuse paused because the bag was dropped.\n" +
                            "  Object: " + gameObject.name + "\n" +
                            "  Remaining seconds: " + remainingFuseSeconds.ToString("0.###"));
                    }
                }
            }
        }

        /// <summary>
        /// Entry point for other code that has some runtime object related to a bag. It turns the
        /// object into a GameObject, finds a controller on that object, its ancestors or its
        /// children, and forwards the request. It returns false as soon as a step finds nothing,
        /// otherwise whatever TryDetonateExternal returns.
        /// </summary>
        public static bool TryDetonateFromObject(object possibleObject, string reason)
        {
            if (possibleObject == null)
            {
                return false;
            }

            GameObject go = ResolveGameObjectFromRuntimeObject(possibleObject);
            if (go == null)
            {
                return false;
            }

            RtiMimicBagController controller = ResolveControllerFromGameObject(go);
            if (controller == null)
            {
                return false;
            }

            return controller.TryDetonateExternal(reason);
        }

        /// <summary>
        /// Returns false when the bag has already detonated or this peer is not host or single
        /// player. A null or whitespace reason is replaced by a default label for the log.
        /// </summary>
        public bool TryDetonateExternal(string reason)
        {
            if (detonated)
            {
                return false;
            }

            if (!IsHostOrSingleplayer())
            {
                return false;
            }

            Detonate(string.IsNullOrWhiteSpace(reason) ? "external trigger" : reason);
            return true;
        }

        /// <summary>
        /// The dollar list is checked first and the valuable box list only if the first has no
        /// match. On a match, entries are removed from both lists before reporting, so the bag is
        /// no longer counted in either. The report text only feeds the extended log.
        /// </summary>
        private bool IsInsideExtractionHaulList(out string report)
        {
            report = "";

            if (gameObject == null)
            {
                report = "Mimic object was null.";
                return false;
            }

            // The extraction point tracks RoundDirector.dollarHaulList for dollar/money items
            // and RoundDirector.valuableBoxHaulList for valuable boxes.
            object roundDirector = RoundDirector.instance;
            // RoundDirector.instance is held as an object because every later access goes through
            // reflection helpers that take object.
            if (roundDirector == null)
            {
                report = "RoundDirector.instance was null.";
                return false;
            }

            // A missing member or a null list comes back as null, and IsMimicPresentInRuntimeList
            // then reports "List object was null." and returns false.
            object dollarList = GetRuntimeMemberObject(roundDirector, "dollarHaulList");
            string dollarReport;
            if (IsMimicPresentInRuntimeList(dollarList, gameObject, out dollarReport))
            {
                // Both lists are cleaned here, even though only the dollar list matched.
                int removed = RemoveMimicFromExtractionRuntimeLists(roundDirector, gameObject);
                report = "Mimic was found in RoundDirector.dollarHaulList. " + dollarReport + " Removed matching extraction list entries: " + removed + ".";
                return true;
            }

            object valuableList = GetRuntimeMemberObject(roundDirector, "valuableBoxHaulList");
            string valuableReport;
            if (IsMimicPresentInRuntimeList(valuableList, gameObject, out valuableReport))
            {
                int removed = RemoveMimicFromExtractionRuntimeLists(roundDirector, gameObject);
                report = "Mimic was found in RoundDirector.valuableBoxHaulList. " + valuableReport + " Removed matching extraction list entries: " + removed + ".";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds up the removals from both lists, then invokes HaulCheck with default arguments
        /// whether or not anything was removed. A missing HaulCheck or an exception it throws is
        /// swallowed by the invoke helper.
        /// </summary>
        private static int RemoveMimicFromExtractionRuntimeLists(object roundDirector, GameObject mimicObject)
        {
            if (roundDirector == null || mimicObject == null)
            {
                return 0;
            }

            int removed = 0;
            removed += RemoveMimicFromRuntimeList(GetRuntimeMemberObject(roundDirector, "dollarHaulList"), mimicObject);
            removed += RemoveMimicFromRuntimeList(GetRuntimeMemberObject(roundDirector, "valuableBoxHaulList"), mimicObject);
            TryInvokeRuntimeMethodWithDefaultArguments(roundDirector, "HaulCheck");
            return removed;
        }

        /// <summary>
        /// Works only on values that implement IList; any other value removes nothing and returns
        /// 0. Each entry is resolved to a GameObject and compared by identity or hierarchy, so
        /// entries that are parts or parents of the bag are removed as well.
        /// </summary>
        private static int RemoveMimicFromRuntimeList(object possibleList, GameObject mimicObject)
        {
            if (mimicObject == null)
            {
                return 0;
            }

            IList list = possibleList as IList;
            if (list == null)
            {
                return 0;
            }

            int removed = 0;

            // The loop runs backwards so RemoveAt never shifts an index not yet visited. Example:
            // with 3 entries and matches at 0 and 2, index 2 is removed first, then index 0, and
            // the count returned is 2.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                object item = list[i];
                GameObject itemObject = ResolveGameObjectFromRuntimeObject(item);
                if (itemObject == null)
                {
                    continue;
                }

                if (!IsSameOrRelatedGameObject(itemObject, mimicObject))
                {
                    continue;
                }

                // An exception from RemoveAt, such as on a read-only or fixed-size list, is
                // swallowed and that entry is not counted.
                try
                {
                    list.RemoveAt(i);
                    removed++;
                }
                catch
                {
                }
            }

            return removed;
        }

        /// <summary>
        /// Stops at the first entry related to the bag. The count includes entries that do not
        /// resolve to a GameObject, so a match at the third entry reports "after scanning 3
        /// entries".
        /// </summary>
        private static bool IsMimicPresentInRuntimeList(object possibleList, GameObject mimicObject, out string report)
        {
            report = "";

            if (possibleList == null)
            {
                report = "List object was null.";
                return false;
            }

            IEnumerable enumerable = possibleList as IEnumerable;
            if (enumerable == null)
            {
                report = "List object was not enumerable. Type: " + possibleList.GetType().Name;
                return false;
            }

            int count = 0;
            foreach (object item in enumerable)
            {
                count++;

                GameObject itemObject = ResolveGameObjectFromRuntimeObject(item);
                if (itemObject == null)
                {
                    continue;
                }

                if (IsSameOrRelatedGameObject(itemObject, mimicObject))
                {
                    report = "Matched extraction list item " + itemObject.name + " after scanning " + count + " entries.";
                    return true;
                }
            }

            report = "Scanned " + count + " entries without matching the Mimic.";
            return false;
        }

        /// <summary>
        /// Looks on the object first, then among its ancestors, then among its children including
        /// inactive ones, so a list or caller holding a sub-object of the bag still reaches the
        /// controller.
        /// </summary>
        private static RtiMimicBagController ResolveControllerFromGameObject(GameObject rootObject)
        {
            if (rootObject == null)
            {
                return null;
            }

            RtiMimicBagController controller = rootObject.GetComponent<RtiMimicBagController>();
            if (controller != null)
            {
                return controller;
            }

            controller = rootObject.GetComponentInParent<RtiMimicBagController>();
            if (controller != null)
            {
                return controller;
            }

            return rootObject.GetComponentInChildren<RtiMimicBagController>(true);
        }

        /// <summary>
        /// Tries a direct GameObject, then a Component, then a reflected gameObject member, and
        /// returns null if none applies.
        /// </summary>
        private static GameObject ResolveGameObjectFromRuntimeObject(object value)
        {
            if (value == null)
            {
                return null;
            }

            GameObject directGameObject = value as GameObject;
            // The cast to object skips Unity's overloaded null check, so only a real null
            // reference fails this test.
            if ((object)directGameObject != null)
            {
                return directGameObject;
            }

            Component component = value as Component;
            if ((object)component != null)
            {
                // This comparison uses Unity's overloaded check, so a destroyed component gives
                // null instead of throwing on .gameObject.
                return component == null ? null : component.gameObject;
            }

            object gameObjectMember = GetRuntimeMemberObject(value, "gameObject");
            GameObject gameObjectFromMember = gameObjectMember as GameObject;
            if ((object)gameObjectFromMember != null)
            {
                return gameObjectFromMember;
            }

            return null;
        }

        /// <summary>
        /// Two objects are related when their instance IDs match or either one is an ancestor of
        /// the other. An entry that is a child of the bag, or a parent of it, therefore counts as
        /// the bag.
        /// </summary>
        private static bool IsSameOrRelatedGameObject(GameObject left, GameObject right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            if (left.GetInstanceID() == right.GetInstanceID())
            {
                return true;
            }

            return IsObjectInHierarchy(left, right) || IsObjectInHierarchy(right, left);
        }

        /// <summary>
        /// Walks from the child up through each parent to the scene root. It returns true if the
        /// root transform is met, including when both arguments are the same object.
        /// </summary>
        private static bool IsObjectInHierarchy(GameObject possibleChild, GameObject possibleRoot)
        {
            if (possibleChild == null || possibleRoot == null)
            {
                return false;
            }

            Transform child = possibleChild.transform;
            Transform root = possibleRoot.transform;

            while (child != null)
            {
                if (child == root)
                {
                    return true;
                }

                child = child.parent;
            }

            return false;
        }

        /// <summary>
        /// Checks three ways in order. If playerGrabbing is an ICollection, its count decides and
        /// the other checks never run. If it is some other enumerable, the first non-null entry
        /// means held. If neither gives a true result, named boolean flags are tried.
        /// </summary>
        private bool IsHeldByAnyPlayer()
        {
            if (physGrabObject == null)
            {
                return false;
            }

            // Important: playerGrabbing may be a collection even when empty.
            // Treat an empty collection as no-one holding it; otherwise the fuse starts immediately.
            object playerGrabbing = GetRuntimeMemberObject(physGrabObject, "playerGrabbing");
            ICollection playerCollection = playerGrabbing as ICollection;
            if (playerCollection != null)
            {
                return playerCollection.Count > 0;
            }

            IEnumerable playerEnumerable = playerGrabbing as IEnumerable;
            // A string is excluded because it enumerates characters, which would always count as
            // grabbers when non-empty.
            if (playerEnumerable != null && !(playerGrabbing is string))
            {
                foreach (object grabber in playerEnumerable)
                {
                    if (grabber != null)
                    {
                        return true;
                    }
                }
            }

            // Last-resort boolean fallback only. Do not use active/enabled, as those are true by default on lots of physics objects.
            string[] possibleBoolMembers = new string[]
            {
                "grabbed",
                "isGrabbed",
                "grabbedLocal",
                "grabbedRemote"
            };

            // The first member that exists and holds true wins. Missing members and non-bool
            // values come back as something other than a bool and are ignored.
            foreach (string memberName in possibleBoolMembers)
            {
                object value = GetRuntimeMemberObject(physGrabObject, memberName);
                if (value is bool && (bool)value)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The latch is set first, so a second call made while the steps below are running returns
        /// immediately. The position is captured before the bag is broken or hidden, and that
        /// captured value is what the explosion uses.
        /// </summary>
        private void Detonate(string reason)
        {
            if (detonated)
            {
                return;
            }

            detonated = true;

            Vector3 explosionPosition = transform.position;
            TriggerResult sourceForExplosion = sourceResult;

            // Builds a fixed attribution only when no source result exists, which happens only if
            // Initialize was never called.
            if (sourceForExplosion == null)
            {
                sourceForExplosion = new TriggerResult();
                sourceForExplosion.Status = "Success";
                sourceForExplosion.Effect = "eventmimic";
                sourceForExplosion.User = "TwitchViewer";
                sourceForExplosion.ResultType = "event";
                sourceForExplosion.SelectedName = "Mimic";
                sourceForExplosion.SelectedCommand = "eventmimic";
                sourceForExplosion.DisplayResultTypeOverride = "boon";
                sourceForExplosion.DisplaySelectedNameOverride = "Donation";
            }

            // Associates the bag object with the attribution, using the Mimic, eventmimic and
            // event labels, before the explosion is spawned from the same object.
            TriggerAttributionManager.RegisterSpawnedObject(
                gameObject,
                sourceForExplosion,
                "Mimic",
                "eventmimic",
                "event");

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Mimic detonating.\n" +
                    "  Object: " + gameObject.name + "\n" +
                    "  Position: " + explosionPosition + "\n" +
                    "  Reason: " + reason + "\n" +
                    "  Fuse type: " + fuseType + "\n" +
                    "  Fuse seconds: " + activeFuseSeconds.ToString("0.###") + "\n" +
                    "  User: " + sourceForExplosion.User + "\n" +
                    "  Trigger ID: " + sourceForExplosion.TriggerId);
            }

            // ResolveHoldingPlayerTargets reads playerGrabbing at this moment, so the popup step
            // runs before the bag is broken, hidden and destroyed.
            ShowRevealPopupToHolders(sourceForExplosion);

            TryBreakOrHideBag();

            // Do the visible boom before destroying the bag.
            RtiMimicExplosionHelper.SpawnHumanGrenadeExplosion(explosionPosition, sourceForExplosion, gameObject);

            // Destruction comes last, after the explosion helper has been given the bag object.
            DestroyBagObject();
        }

        /// <summary>
        /// Three cases. With no targets in single player, a plain message is shown. With no targets
        /// in multiplayer, nothing is shown and only a log line is written. Otherwise the popup
        /// effect is applied locally if the local player is among the targets, and it is broadcast
        /// to the other peers.
        /// </summary>
        private void ShowRevealPopupToHolders(TriggerResult result)
        {
            List<RtiTargetPlayerInfo> targets = ResolveHoldingPlayerTargets();

            if (targets.Count == 0 && !IsMultiplayer())
            {
                RepoMessageManager.ShowMessage("Oh no! It was a Mimic!", MimicRevealDuration, false);
                return;
            }

            if (targets.Count == 0)
            {
                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "Mimic reveal popup skipped because no holding player targets could be resolved.\n" +
                        "  Object: " + gameObject.name + "\n" +
                        "  Trigger ID: " + (result == null ? "" : result.TriggerId));
                }

                return;
            }

            bool appliedLocally;
            string localReason;

            // Strength 1.0 and an empty trailing argument are passed the same way in both the
            // local apply and the broadcast. The requester falls back to the same label used in
            // the fallback attribution.
            appliedLocally = RtiPlayerEffectManager.ApplyLocalIfTargeted(
                MimicRevealEffectKey,
                MimicRevealEffectName,
                MimicRevealDuration,
                1.0f,
                targets,
                result == null ? "TwitchViewer" : result.User,
                result == null ? "" : result.TriggerId,
                out localReason,
                "");

            // The && short-circuits, so with a null result nothing is broadcast and networkSent
            // stays false.
            bool networkSent = result != null && RtiNetworkManager.BroadcastPlayerEffectSync(
                result,
                MimicRevealEffectKey,
                MimicRevealEffectName,
                MimicRevealDuration,
                1.0f,
                targets,
                "");

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Mimic reveal popup dispatched.\n" +
                    "  Targets: " + FormatTargetsForLog(targets) + "\n" +
                    "  Applied locally: " + appliedLocally + "\n" +
                    "  Local apply reason: " + localReason + "\n" +
                    "  Network sync sent: " + networkSent);
            }
        }

        /// <summary>
        /// Maps each current grabber to an avatar and then to target info, and skips duplicates. If
        /// that yields nothing in single player, the local avatar is used, so the player still gets
        /// the popup when the grab state cannot be mapped.
        /// </summary>
        private List<RtiTargetPlayerInfo> ResolveHoldingPlayerTargets()
        {
            List<RtiTargetPlayerInfo> targets = new List<RtiTargetPlayerInfo>();
            List<RtiTargetPlayerInfo> allPlayers = RtiTargetPlayerResolver.GetAllPlayers();

            foreach (object grabber in EnumeratePlayerGrabbers())
            {
                PlayerAvatar avatar = TryResolvePlayerAvatarFromGrabber(grabber, allPlayers);
                if (avatar == null)
                {
                    continue;
                }

                RtiTargetPlayerInfo target = FindTargetForAvatar(allPlayers, avatar);
                if (target == null)
                {
                    continue;
                }

                AddUniqueTarget(targets, target);
            }

            if (targets.Count == 0 && !IsMultiplayer() && PlayerAvatar.instance != null)
            {
                RtiTargetPlayerInfo localTarget = FindTargetForAvatar(allPlayers, PlayerAvatar.instance);
                if (localTarget != null)
                {
                    AddUniqueTarget(targets, localTarget);
                }
            }

            return targets;
        }

        /// <summary>
        /// An iterator, so playerGrabbing is read when enumeration starts rather than when this
        /// method is called. Null entries are skipped, and a missing member or non-enumerable value
        /// yields nothing.
        /// </summary>
        private IEnumerable<object> EnumeratePlayerGrabbers()
        {
            if (physGrabObject == null)
            {
                yield break;
            }

            object playerGrabbing = GetRuntimeMemberObject(physGrabObject, "playerGrabbing");
            IEnumerable enumerable = playerGrabbing as IEnumerable;
            if (enumerable == null || playerGrabbing is string)
            {
                yield break;
            }

            foreach (object item in enumerable)
            {
                if (item != null)
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Resolution order: the grabber is itself an avatar; a named member holds an avatar or a
        /// component near one; the grabber is a component near an avatar; finally each known
        /// player's physGrabber is compared with the grabber, or the grabber is checked to see
        /// whether it lies inside that player's transform tree.
        /// </summary>
        private static PlayerAvatar TryResolvePlayerAvatarFromGrabber(object grabber, List<RtiTargetPlayerInfo> allPlayers)
        {
            if (grabber == null)
            {
                return null;
            }

            PlayerAvatar directAvatar = grabber as PlayerAvatar;
            if ((object)directAvatar != null)
            {
                return directAvatar;
            }

            // Tried in this order, and the first member that gives an avatar wins. Names that do
            // not exist on the grabber come back as null and are passed over.
            string[] avatarMemberNames = new string[]
            {
                "playerAvatar",
                "PlayerAvatar",
                "avatar",
                "ownerAvatar",
                "ownerPlayerAvatar",
                "player",
                "playerController"
            };

            foreach (string memberName in avatarMemberNames)
            {
                object value = GetRuntimeMemberObject(grabber, memberName);
                PlayerAvatar avatarFromValue = value as PlayerAvatar;
                if ((object)avatarFromValue != null)
                {
                    return avatarFromValue;
                }

                Component componentFromValue = value as Component;
                if ((object)componentFromValue != null)
                {
                    PlayerAvatar resolved = ResolveAvatarFromComponent(componentFromValue);
                    if (resolved != null)
                    {
                        return resolved;
                    }
                }
            }

            Component grabberComponent = grabber as Component;
            if ((object)grabberComponent != null)
            {
                PlayerAvatar resolved = ResolveAvatarFromComponent(grabberComponent);
                if (resolved != null)
                {
                    return resolved;
                }
            }

            if (allPlayers != null)
            {
                foreach (RtiTargetPlayerInfo target in allPlayers)
                {
                    if (target == null || target.Avatar == null)
                    {
                        continue;
                    }

                    object targetPhysGrabber = GetRuntimeMemberObject(target.Avatar, "physGrabber");
                    // Both sides are typed as object, so this is plain reference equality without
                    // Unity's overloaded operator.
                    if (targetPhysGrabber == grabber)
                    {
                        return target.Avatar;
                    }

                    Component grabberAsComponent = grabber as Component;
                    if ((object)grabberAsComponent != null && IsComponentWithinAvatar(grabberAsComponent, target.Avatar))
                    {
                        return target.Avatar;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Searches the component's object, then its ancestors, then its children including
        /// inactive ones. Any exception thrown during the lookup becomes null.
        /// </summary>
        private static PlayerAvatar ResolveAvatarFromComponent(Component component)
        {
            if (component == null)
            {
                return null;
            }

            try
            {
                PlayerAvatar avatar = component.GetComponent<PlayerAvatar>();
                if (avatar != null)
                {
                    return avatar;
                }

                avatar = component.GetComponentInParent<PlayerAvatar>();
                if (avatar != null)
                {
                    return avatar;
                }

                return component.GetComponentInChildren<PlayerAvatar>(true);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Walks up from the component's transform and returns true if the avatar's transform is
        /// one of its ancestors or the transform itself.
        /// </summary>
        private static bool IsComponentWithinAvatar(Component component, PlayerAvatar avatar)
        {
            if (component == null || avatar == null)
            {
                return false;
            }

            try
            {
                Transform transform = component.transform;
                Transform avatarTransform = avatar.transform;

                while (transform != null)
                {
                    if (transform == avatarTransform)
                    {
                        return true;
                    }

                    transform = transform.parent;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Matches by reference first, then by instance ID. If no listed player matches, it builds
        /// a fallback entry from the avatar's own PhotonView, so a non-null avatar always produces
        /// a target. The fallback is never marked as host or dead.
        /// </summary>
        private static RtiTargetPlayerInfo FindTargetForAvatar(List<RtiTargetPlayerInfo> allPlayers, PlayerAvatar avatar)
        {
            if (avatar == null)
            {
                return null;
            }

            if (allPlayers != null)
            {
                foreach (RtiTargetPlayerInfo target in allPlayers)
                {
                    if (target == null || target.Avatar == null)
                    {
                        continue;
                    }

                    if ((object)target.Avatar == (object)avatar)
                    {
                        return target;
                    }

                    if (target.Avatar.GetInstanceID() == avatar.GetInstanceID())
                    {
                        return target;
                    }
                }
            }

            RtiTargetPlayerInfo fallback = new RtiTargetPlayerInfo();
            fallback.Avatar = avatar;
            fallback.ActorNumber = GetActorNumberFromAvatar(avatar);
            fallback.ViewId = GetViewIdFromAvatar(avatar);
            fallback.PlayerName = avatar.name;
            fallback.Position = avatar.transform.position;
            fallback.IsLocal = (object)avatar == (object)PlayerAvatar.instance;
            fallback.IsHost = false;
            fallback.IsDead = false;
            return fallback;
        }

        /// <summary>
        /// A target counts as a duplicate when it shares a positive actor number, a positive view
        /// ID, or an avatar instance ID with an entry already in the list. Zero means unknown and
        /// is never used to merge. Example: two entries with actor 0 but view IDs 5 and 7 are both
        /// kept.
        /// </summary>
        private static void AddUniqueTarget(List<RtiTargetPlayerInfo> targets, RtiTargetPlayerInfo target)
        {
            if (targets == null || target == null)
            {
                return;
            }

            foreach (RtiTargetPlayerInfo existing in targets)
            {
                if (existing == null)
                {
                    continue;
                }

                if (target.ActorNumber > 0 && existing.ActorNumber == target.ActorNumber)
                {
                    return;
                }

                if (target.ViewId > 0 && existing.ViewId == target.ViewId)
                {
                    return;
                }

                if (target.Avatar != null && existing.Avatar != null && existing.Avatar.GetInstanceID() == target.Avatar.GetInstanceID())
                {
                    return;
                }
            }

            targets.Add(target);
        }

        /// <summary>
        /// Uses the owner actor number of a PhotonView on the avatar or its children when that
        /// number is positive. Otherwise, in single player, it asks the resolver for the local
        /// actor number. In all other cases, or if the mode check throws, it returns 0.
        /// </summary>
        private static int GetActorNumberFromAvatar(PlayerAvatar avatar)
        {
            if (avatar == null)
            {
                return 0;
            }

            PhotonView directPhotonView = avatar.GetComponent<PhotonView>();
            if (directPhotonView == null)
            {
                directPhotonView = avatar.GetComponentInChildren<PhotonView>(true);
            }

            if (directPhotonView != null && directPhotonView.OwnerActorNr > 0)
            {
                return directPhotonView.OwnerActorNr;
            }

            try
            {
                if (!SemiFunc.IsMultiplayer())
                {
                    return RtiTargetPlayerResolver.GetLocalActorNumberForDiagnostics();
                }
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Looks for a PhotonView on the avatar, then on its children including inactive ones. It
        /// returns 0 when none exists.
        /// </summary>
        private static int GetViewIdFromAvatar(PlayerAvatar avatar)
        {
            if (avatar == null)
            {
                return 0;
            }

            PhotonView photonView = avatar.GetComponent<PhotonView>();
            if (photonView == null)
            {
                photonView = avatar.GetComponentInChildren<PhotonView>(true);
            }

            return photonView == null ? 0 : photonView.ViewID;
        }

        /// <summary>
        /// Produces entries such as "Name (actor 3)" separated by commas, skips null targets, and
        /// returns "none" for an empty list or one that holds only nulls.
        /// </summary>
        private static string FormatTargetsForLog(List<RtiTargetPlayerInfo> targets)
        {
            if (targets == null || targets.Count == 0)
            {
                return "none";
            }

            StringBuilder sb = new StringBuilder();
            foreach (RtiTargetPlayerInfo target in targets)
            {
                if (target == null)
                {
                    continue;
                }

                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }

                sb.Append(target.PlayerName);
                sb.Append(" (actor ");
                sb.Append(target.ActorNumber);
                sb.Append(")");
            }

            return sb.Length == 0 ? "none" : sb.ToString();
        }

        /// <summary>
        /// Looks for a PhotonView on the bag, then its ancestors, then its children. If the view
        /// has a positive ID, the view's own object is network-destroyed, which may be a parent or
        /// child rather than this object. With no usable view, or if anything here throws, the bag
        /// is destroyed locally after a quarter second.
        /// </summary>
        private void DestroyBagObject()
        {
            try
            {
                PhotonView view = GetComponent<PhotonView>();
                if (view == null)
                {
                    view = GetComponentInParent<PhotonView>();
                }

                if (view == null)
                {
                    view = GetComponentInChildren<PhotonView>(true);
                }

                if (view != null && view.ViewID > 0)
                {
                    PhotonNetwork.Destroy(view.gameObject);
                    return;
                }
            }
            catch (Exception ex)
            {
                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo("Mimic PhotonNetwork.Destroy failed; falling back to local destroy: " + ex.Message);
                }
            }

            Destroy(gameObject, 0.25f);
        }

        /// <summary>
        /// Invokes each named method, with default arguments, on every component in the bag's
        /// hierarchy, including inactive ones; names that do not exist are passed over. Afterwards
        /// every renderer and collider in the hierarchy is disabled, so the bag disappears and
        /// stops colliding even if none of the methods exist.
        /// </summary>
        private void TryBreakOrHideBag()
        {
            TryInvokeMethodOnComponents(gameObject, "Break");
            TryInvokeMethodOnComponents(gameObject, "BreakRPC");
            TryInvokeMethodOnComponents(gameObject, "DestroyPhysGrabObject");
            TryInvokeMethodOnComponents(gameObject, "DestroyObject");

            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                if (renderer != null)
                {
                    renderer.enabled = false;
                }
            }

            Collider[] colliders = GetComponentsInChildren<Collider>(true);
            foreach (Collider collider in colliders)
            {
                if (collider != null)
                {
                    collider.enabled = false;
                }
            }
        }

        /// <summary>
        /// Searches the object, then its ancestors, then its children including inactive ones. It
        /// returns null when none is found, and Update will try again on later frames.
        /// </summary>
        private static PhysGrabObject ResolvePhysGrabObject(GameObject root)
        {
            if (root == null)
            {
                return null;
            }

            PhysGrabObject direct = root.GetComponent<PhysGrabObject>();
            if (direct != null)
            {
                return direct;
            }

            direct = root.GetComponentInParent<PhysGrabObject>();
            if (direct != null)
            {
                return direct;
            }

            return root.GetComponentInChildren<PhysGrabObject>(true);
        }

        /// <summary>
        /// If the game's mode check throws, this method returns true and IsMultiplayer returns
        /// false, so a failed check is treated as a single-player game.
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

        private static bool IsMultiplayer()
        {
            try
            {
                return SemiFunc.IsMultiplayer();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies each listed property into a new instance. A null source gives a default
        /// TriggerResult instead of null.
        /// </summary>
        private static TriggerResult CloneTriggerResult(TriggerResult source)
        {
            if (source == null)
            {
                return new TriggerResult();
            }

            return new TriggerResult
            {
                TriggerId = source.TriggerId,
                Status = source.Status,
                Effect = source.Effect,
                User = source.User,
                Message = source.Message,
                ResultType = source.ResultType,
                SelectedName = source.SelectedName,
                SelectedCommand = source.SelectedCommand,
                DisplayResultTypeOverride = source.DisplayResultTypeOverride,
                DisplaySelectedNameOverride = source.DisplaySelectedNameOverride,
                DangerLevel = source.DangerLevel,
                SpawnAttempts = source.SpawnAttempts,
                Source = source.Source,
                TriggerKind = source.TriggerKind,
                BitsAmount = source.BitsAmount,
                GiftCount = source.GiftCount,
                RaidViewers = source.RaidViewers,
                SubTier = source.SubTier,
                MessageOnlyText = source.MessageOnlyText,
                SuppressIndividualMessage = source.SuppressIndividualMessage,
                OriginActorNumber = source.OriginActorNumber,
                OriginPlayerName = source.OriginPlayerName,
                ReceivedFromNetwork = source.ReceivedFromNetwork
            };
        }

        /// <summary>
        /// Walks from the runtime type up through each base type, checking a field before a
        /// property at every level. This walk is needed because reflection on a derived type does
        /// not return private members declared on a base type. Static members are read with a null
        /// target. A read that throws moves on to the next check. It returns null both when no
        /// member is found and when the member's value is null.
        /// </summary>
        private static object GetRuntimeMemberObject(object target, string memberName)
        {
            if (target == null || string.IsNullOrWhiteSpace(memberName))
            {
                return null;
            }

            Type type = target.GetType();
            while (type != null)
            {
                FieldInfo field = type.GetField(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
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

                PropertyInfo property = type.GetProperty(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                if (property != null && property.CanRead)
                {
                    try
                    {
                        MethodInfo getter = property.GetGetMethod(true);
                        return property.GetValue(getter != null && getter.IsStatic ? null : target, null);
                    }
                    catch
                    {
                    }
                }

                type = type.BaseType;
            }

            return null;
        }

        /// <summary>
        /// Runs the invoke helper on every component of the root and its children, including
        /// inactive ones. Null component slots are skipped.
        /// </summary>
        private static void TryInvokeMethodOnComponents(GameObject root, string methodName)
        {
            if (root == null || string.IsNullOrWhiteSpace(methodName))
            {
                return;
            }

            Component[] components = root.GetComponentsInChildren<Component>(true);
            foreach (Component component in components)
            {
                if (component == null)
                {
                    continue;
                }

                TryInvokeRuntimeMethodWithDefaultArguments(component, methodName);
            }
        }

        /// <summary>
        /// Invokes the first method whose name matches case-insensitively, in the order GetMethods
        /// returns them, and returns true once that call completes. Any exception, including one
        /// thrown inside the invoked method, makes it return false. No match also returns false.
        /// </summary>
        private static bool TryInvokeRuntimeMethodWithDefaultArguments(object target, string methodName)
        {
            if (target == null || string.IsNullOrWhiteSpace(methodName))
            {
                return false;
            }

            try
            {
                MethodInfo[] methods = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);

                foreach (MethodInfo method in methods)
                {
                    if (!string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = method.GetParameters();
                    object[] args = new object[parameters.Length];

                    // Every parameter gets a default value. For example, a method taking (int,
                    // bool, Vector3) is called with (0, false, Vector3.zero), because
                    // Activator.CreateInstance gives a zeroed struct and reference types get null.
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        Type parameterType = parameters[i].ParameterType;

                        if (parameterType == typeof(int))
                        {
                            args[i] = 0;
                        }
                        else if (parameterType == typeof(float))
                        {
                            args[i] = 0.0f;
                        }
                        else if (parameterType == typeof(bool))
                        {
                            args[i] = false;
                        }
                        else if (parameterType.IsValueType)
                        {
                            args[i] = Activator.CreateInstance(parameterType);
                        }
                        else
                        {
                            args[i] = null;
                        }
                    }

                    method.Invoke(method.IsStatic ? null : target, args);
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
