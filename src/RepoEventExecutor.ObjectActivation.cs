/*
 * Activates event objects spawned for chat triggers and mirrors that activation on other clients
 * through Photon. On the local side, ActivateSpawnedEventObject registers attribution, attaches
 * the extraction-break controller to valuables, applies interaction options, broadcasts a sync
 * message carrying the object's PhotonView ID, and then starts a command-specific activation
 * routine. On the receiving side, ApplyNetworkedEventObjectActivation polls for that PhotonView
 * for up to three seconds. It rebuilds an EventDefinition and TriggerResult from the synced
 * values, then runs either the Hypnosis gumball path or the shared activation path. Reflection
 * helpers read and write game members by name, walking up base types. The extraction helpers find
 * the valuable in RoundDirector's haul lists, remove it, and break or destroy it.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using REPOLib.Modules;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RepoTwitchIntegration
{
    public static partial class RepoEventExecutor
    {
        /// <summary>
        /// Scans the root and every descendant, including inactive ones because of the true
        /// argument. A component matches when its short type name or full type name equals
        /// componentName, ignoring case, so both "Light" and "UnityEngine.Light" match a Light.
        /// Only Behaviour subclasses are toggled. The result is true when at least one assignment
        /// did not throw. A null root or a blank name returns false without scanning.
        /// </summary>
        private static bool SetComponentEnabledByTypeName(GameObject root, string componentName, bool enabled)
        {
            if (root == null || string.IsNullOrWhiteSpace(componentName))
            {
                return false;
            }

            bool changed = false;
            Component[] components = root.GetComponentsInChildren<Component>(true);

            foreach (Component component in components)
            {
                // Unity's overloaded equality reports missing or destroyed components as null, so
                // they are skipped before GetType is called on them.
                if (component == null)
                {
                    continue;
                }

                Type type = component.GetType();

                if (!string.Equals(type.Name, componentName, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(type.FullName, componentName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Renderer and Collider have their own enabled flag but are not Behaviour
                // subclasses, so a name match on them is skipped here.
                Behaviour behaviour = component as Behaviour;

                if (behaviour == null)
                {
                    continue;
                }

                try
                {
                    behaviour.enabled = enabled;
                    // changed records that the assignment ran, not that the state differed;
                    // setting an already-enabled Behaviour to true still counts.
                    changed = true;
                }
                catch
                {
                    // Ignore component/reflection failures.
                }
            }

            return changed;
        }

        /// <summary>
        /// Every component under the root, inactive ones included, is tried against every listed
        /// name. All matching names are set, not just the first one found. For example, a component
        /// with bool members "a" and "b" called with names "a","b" gets both set. The return value
        /// is true when any single set succeeded anywhere in the hierarchy.
        /// </summary>
        private static bool TrySetAnyBoolMemberOnComponents(GameObject root, bool value, params string[] memberNames)
        {
            if (root == null || memberNames == null || memberNames.Length == 0)
            {
                return false;
            }

            bool changed = false;
            Component[] components = root.GetComponentsInChildren<Component>(true);

            foreach (Component component in components)
            {
                if (component == null)
                {
                    continue;
                }

                foreach (string memberName in memberNames)
                {
                    if (string.IsNullOrWhiteSpace(memberName))
                    {
                        continue;
                    }

                    // The non-short-circuit |= keeps an earlier success from being cleared by a
                    // later miss, and still attempts every remaining name.
                    changed |= TrySetBoolRuntimeMember(component, memberName, value);
                }
            }

            return changed;
        }

        /// <summary>
        /// Looks at the runtime type, then each base type in turn. At each level it tries a field
        /// first, then a property, with the member's type exactly bool, so bool? and int flags are
        /// ignored. It walks the hierarchy by hand because GetField and GetProperty on a derived
        /// type do not return private members declared on a base class. It returns true on the
        /// first successful write.
        /// </summary>
        private static bool TrySetBoolRuntimeMember(object target, string memberName, bool value)
        {
            if (target == null || string.IsNullOrWhiteSpace(memberName))
            {
                return false;
            }

            Type type = target.GetType();

            while (type != null)
            {
                // Only instance members are searched here; a static bool with this name is not
                // found.
                FieldInfo field = type.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (field != null && field.FieldType == typeof(bool))
                {
                    try
                    {
                        field.SetValue(target, value);
                        return true;
                    }
                    catch
                    {
                        // Ignore and keep searching.
                    }
                }

                PropertyInfo property = type.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                // Indexers are excluded because SetValue would need index arguments. Read-only
                // properties are excluded because they have no setter to call.
                if (property != null &&
                    property.CanWrite &&
                    property.GetIndexParameters().Length == 0 &&
                    property.PropertyType == typeof(bool))
                {
                    try
                    {
                        property.SetValue(target, value, null);
                        return true;
                    }
                    catch
                    {
                        // Ignore and keep searching.
                    }
                }

                // Moving to BaseType lets a private field declared on a base class still be
                // reached when the runtime type is a subclass.
                type = type.BaseType;
            }

            return false;
        }

        /// <summary>
        /// Only objects that have a ValuableObject on themselves, an ancestor or a descendant get
        /// the controller. An existing controller is reused and re-initialized, so activating the
        /// same object twice does not stack two controllers.
        /// </summary>
        private static void AttachEventValuableExtractionBreakController(GameObject spawnedObject, EventDefinition eventDefinition, TriggerResult result)
        {
            if (spawnedObject == null || eventDefinition == null)
            {
                return;
            }

            if (!HasEventValuableObject(spawnedObject))
            {
                return;
            }

            RtiEventValuableExtractionBreakController controller = spawnedObject.GetComponent<RtiEventValuableExtractionBreakController>();

            if (controller == null)
            {
                controller = spawnedObject.AddComponent<RtiEventValuableExtractionBreakController>();
            }

            controller.Initialize(eventDefinition, result);
        }

        /// <summary>
        /// Checks the object, then its parent chain, then its descendants including inactive ones.
        /// A ValuableObject anywhere in that chain or subtree counts.
        /// </summary>
        private static bool HasEventValuableObject(GameObject spawnedObject)
        {
            if (spawnedObject == null)
            {
                return false;
            }

            return spawnedObject.GetComponent<ValuableObject>() != null ||
                spawnedObject.GetComponentInParent<ValuableObject>() != null ||
                spawnedObject.GetComponentInChildren<ValuableObject>(true) != null;
        }

        /// <summary>
        /// Breaks or removes an event valuable that reached extraction. It waits one frame, then
        /// resolves the object that cleanup should act on. If TryBreakEventValuable fails, that
        /// object is destroyed immediately. If the break succeeds, the object stays for a delay and
        /// is then destroyed if it still exists. The extraction report is passed in only so it can
        /// be logged together with the break report.
        /// </summary>
        private static IEnumerator BreakEventValuableFromExtractionRoutine(
            GameObject spawnedObject,
            EventDefinition eventDefinition,
            TriggerResult result,
            string eventName,
            string assetName,
            string user,
            string triggerId,
            string extractionReport)
        {
            // After this one-frame wait the object may already be gone; Unity's overloaded null
            // check below treats a destroyed object as null.
            yield return null;

            if (spawnedObject == null)
            {
                yield break;
            }

            // Breaking and destroying act on the root chosen by GetBestEventObjectCleanupRoot, not
            // necessarily on the object that was passed in.
            GameObject cleanupRoot = GetBestEventObjectCleanupRoot(spawnedObject);

            if (cleanupRoot == null)
            {
                yield break;
            }

            string objectName = cleanupRoot.name;

            string breakReport;

            bool brokeValuable = TryBreakEventValuable(cleanupRoot, out breakReport);

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI event valuable broke because it entered extraction:\n" +
                    "  Event: " + eventName + "\n" +
                    "  Asset: " + assetName + "\n" +
                    "  Object: " + objectName + "\n" +
                    "  Broke valuable: " + brokeValuable + "\n" +
                    "  Extraction report: " + extractionReport + "\n" +
                    "  Break report: " + breakReport + "\n" +
                    "  User: " + user + "\n" +
                    "  Trigger ID: " + triggerId);
            }

            // A failed break falls back to immediate destruction, so the valuable does not stay in
            // the level either way.
            if (!brokeValuable)
            {
                DestroyEventObjectNow(cleanupRoot);
                yield break;
            }

            // Math.Max(0.1f, 10f) evaluates to 10, so a broken valuable stays for 10 seconds.
            // WaitForSeconds follows Time.timeScale, so the real wait stretches if time is slowed.
            yield return new WaitForSeconds(Math.Max(0.1f, 10f));

            // The object may have been destroyed by other code during the wait, and the overloaded
            // null check catches that.
            if (cleanupRoot != null)
            {
                DestroyEventObjectNow(cleanupRoot);
            }
        }

        /// <summary>
        /// Checks RoundDirector.instance's dollarHaulList first, then its valuableBoxHaulList,
        /// reading both by name through reflection. The check has side effects: on a match in
        /// either list, matching entries are removed from both lists and HaulCheck is invoked. An
        /// entry matches when it is the same object, an ancestor or a descendant.
        /// </summary>
        private static bool IsEventValuableInsideExtractionHaulList(GameObject spawnedObject, out string report)
        {
            report = "";

            if (spawnedObject == null)
            {
                report = "Spawned object was null.";
                return false;
            }

            // Held as object so its haul-list members can be read by name through the reflection
            // helper.
            object director = RoundDirector.instance;

            if (director == null)
            {
                report = "RoundDirector.instance was null.";
                return false;
            }

            object dollarHaulList = GetEventRuntimeMemberObject(director, "dollarHaulList");

            string dollarReport;

            if (IsEventGameObjectPresentInRuntimeList(dollarHaulList, spawnedObject, out dollarReport))
            {
                // A match in one list still removes related entries from both lists, so the
                // valuable cannot remain counted through the other one.
                int removedCount = RemoveEventGameObjectFromExtractionRuntimeLists(director, spawnedObject);

                report =
                    "Event valuable was found in RoundDirector.dollarHaulList. " +
                    dollarReport +
                    " Removed matching extraction list entries: " +
                    removedCount + ".";

                return true;
            }

            object valuableBoxHaulList = GetEventRuntimeMemberObject(director, "valuableBoxHaulList");

            string valuableBoxReport;

            if (IsEventGameObjectPresentInRuntimeList(valuableBoxHaulList, spawnedObject, out valuableBoxReport))
            {
                int removedCount = RemoveEventGameObjectFromExtractionRuntimeLists(director, spawnedObject);

                report =
                    "Event valuable was found in RoundDirector.valuableBoxHaulList. " +
                    valuableBoxReport +
                    " Removed matching extraction list entries: " +
                    removedCount + ".";

                return true;
            }

            // When neither list matches, report stays empty; the per-list scan reports are
            // discarded.
            return false;
        }

        /// <summary>
        /// Removes related entries from both haul lists, then invokes HaulCheck with no arguments
        /// through reflection, ignoring its outcome. HaulCheck runs even when nothing was removed.
        /// The return value is the total count removed, for example 1 from dollarHaulList plus 0
        /// from valuableBoxHaulList gives 1.
        /// </summary>
        private static int RemoveEventGameObjectFromExtractionRuntimeLists(object roundDirector, GameObject spawnedObject)
        {
            if (roundDirector == null || spawnedObject == null)
            {
                return 0;
            }

            int removed = 0;

            removed += RemoveEventGameObjectFromRuntimeList(
                GetEventRuntimeMemberObject(roundDirector, "dollarHaulList"),
                spawnedObject);

            removed += RemoveEventGameObjectFromRuntimeList(
                GetEventRuntimeMemberObject(roundDirector, "valuableBoxHaulList"),
                spawnedObject);

            string haulCheckReport;
            // Both the success flag and the report from this invocation are unused; removal counts
            // do not depend on it.
            TryInvokeEventMethod(roundDirector, "HaulCheck", out haulCheckReport, Array.Empty<object>());

            return removed;
        }

        /// <summary>
        /// Anything that is not an IList, including null, removes nothing. The loop runs from the
        /// end so that RemoveAt does not shift entries that are still unvisited. For example, with
        /// matches at indices 0 and 2 of a three-entry list, index 2 is removed first and then
        /// index 0. A forward loop would skip the entry that moves into a removed slot.
        /// </summary>
        private static int RemoveEventGameObjectFromRuntimeList(object possibleList, GameObject spawnedObject)
        {
            if (spawnedObject == null || !(possibleList is System.Collections.IList list))
            {
                return 0;
            }

            int removed = 0;

            for (int index = list.Count - 1; index >= 0; index--)
            {
                object entry = list[index];
                GameObject entryObject = ResolveEventGameObjectFromRuntimeObject(entry);

                if (entryObject == null)
                {
                    continue;
                }

                if (!IsSameOrRelatedEventGameObject(entryObject, spawnedObject))
                {
                    continue;
                }

                try
                {
                    list.RemoveAt(index);
                    removed++;
                }
                catch
                {
                    // Ignore list access failures.
                }
            }

            return removed;
        }

        /// <summary>
        /// Accepts any IEnumerable and stops at the first related entry. The count includes null
        /// and unresolvable entries, so a match at the third entry reports "after scanning 3
        /// entries" even if the first two were null.
        /// </summary>
        private static bool IsEventGameObjectPresentInRuntimeList(object possibleList, GameObject spawnedObject, out string report)
        {
            report = "";

            if (possibleList == null)
            {
                report = "List object was null.";
                return false;
            }

            if (!(possibleList is System.Collections.IEnumerable enumerable))
            {
                report = "List object was not enumerable. Type: " + possibleList.GetType().Name;
                return false;
            }

            int count = 0;

            foreach (object entry in enumerable)
            {
                count++;

                GameObject entryObject = ResolveEventGameObjectFromRuntimeObject(entry);

                if (entryObject == null)
                {
                    continue;
                }

                if (IsSameOrRelatedEventGameObject(entryObject, spawnedObject))
                {
                    report = "Matched extraction list item " + entryObject.name + " after scanning " + count + " entries.";
                    return true;
                }
            }

            report = "Scanned " + count + " entries without matching the event valuable.";
            return false;
        }

        /// <summary>
        /// Turns a list entry into a GameObject. The entry may be a GameObject itself, a Component,
        /// or any object exposing a gameObject field or property found through reflection. Anything
        /// else yields null.
        /// </summary>
        private static GameObject ResolveEventGameObjectFromRuntimeObject(object value)
        {
            if (value == null)
            {
                return null;
            }

            GameObject directGameObject = value as GameObject;

            // The cast to object bypasses Unity's overloaded equality, so a destroyed GameObject
            // that is still referenced is returned. The caller's IsSameOrRelatedEventGameObject
            // then rejects it with the overloaded check.
            if ((object)directGameObject != null)
            {
                return directGameObject;
            }

            Component component = value as Component;

            if ((object)component != null)
            {
                // Here the overloaded comparison turns a destroyed component into null instead of
                // reading gameObject from it, which Unity would reject with an exception.
                return component == null ? null : component.gameObject;
            }

            // This fallback covers wrapper types whose gameObject member holds the object. The
            // lookup includes static and non-public members on every base type.
            object gameObjectMember = GetEventRuntimeMemberObject(value, "gameObject");

            GameObject memberGameObject = gameObjectMember as GameObject;

            if ((object)memberGameObject != null)
            {
                return memberGameObject;
            }

            return null;
        }

        /// <summary>
        /// Walks from the runtime type through its base types. At each level it tries a field, then
        /// a readable property, with static and non-public members included. A getter that throws
        /// does not stop the search; it continues with the base type. A null result means either
        /// the member was not found or it held null, and callers cannot tell these apart.
        /// </summary>
        private static object GetEventRuntimeMemberObject(object target, string memberName)
        {
            if (target == null || string.IsNullOrWhiteSpace(memberName))
            {
                return null;
            }

            Type type = target.GetType();

            while (type != null)
            {
                FieldInfo field = type.GetField(
                    memberName,
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                if (field != null)
                {
                    try
                    {
                        // Static fields are read with a null target, since the instance argument
                        // is ignored for them.
                        return field.GetValue(field.IsStatic ? null : target);
                    }
                    catch
                    {
                        // Keep searching.
                    }
                }

                PropertyInfo property = type.GetProperty(
                    memberName,
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                if (property != null && property.CanRead)
                {
                    try
                    {
                        // The non-public getter is fetched too, so that private static properties
                        // are also read with a null target.
                        MethodInfo getter = property.GetGetMethod(true);

                        return property.GetValue(
                            getter != null && getter.IsStatic ? null : target,
                            null);
                    }
                    catch
                    {
                        // Keep searching.
                    }
                }

                type = type.BaseType;
            }

            return null;
        }

        /// <summary>
        /// Two objects count as related when they share an instance ID or when either one lies on
        /// the other's parent chain. For example, a child collider object listed in a haul list
        /// matches its spawned root. Two siblings under the same parent do not match. A destroyed
        /// or null side always gives false.
        /// </summary>
        private static bool IsSameOrRelatedEventGameObject(GameObject left, GameObject right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            if (left.GetInstanceID() == right.GetInstanceID())
            {
                return true;
            }

            return IsEventObjectInHierarchy(left, right) || IsEventObjectInHierarchy(right, left);
        }

        /// <summary>
        /// Walks up from possibleChild through each parent. possibleChild equal to possibleRoot
        /// returns true on the first step.
        /// </summary>
        private static bool IsEventObjectInHierarchy(GameObject possibleChild, GameObject possibleRoot)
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
        /// Receives an activation sync for an object identified by its PhotonView ID. Photon view
        /// IDs are positive, so zero or negative values are rejected with a warning. Otherwise the
        /// work is handed to a coroutine on the main-thread dispatcher, and this method returns
        /// before the object is found or activated.
        /// </summary>
        public static void ApplyNetworkedEventObjectActivation(
            int networkViewId,
            string eventCommand,
            string eventName,
            float duration,
            string user,
            string triggerId,
            bool grabbable,
            bool equippable,
            float radius,
            bool levitation,
            float levitationDuration,
            float levitationForce,
            bool levitationTumblePlayer,
            float initialForce,
            float minVelocity,
            int targetActorNumber,
            string targetPlayerName,
            bool bananaModeEnabled)
        {
            if (networkViewId <= 0)
            {
                Plugin.Log.LogWarning(
                    "RTI event object activation sync ignored because networkViewId was invalid.\n" +
                    "  Event: " + eventCommand + "\n" +
                    "  Trigger ID: " + triggerId);

                return;
            }

            MainThreadDispatcher.StartRoutine(
                ApplyNetworkedEventObjectActivationWhenReady(
                    networkViewId,
                    eventCommand,
                    eventName,
                    duration,
                    user,
                    triggerId,
                    grabbable,
                    equippable,
                    radius,
                    levitation,
                    levitationDuration,
                    levitationForce,
                    levitationTumblePlayer,
                    initialForce,
                    minVelocity,
                    targetActorNumber,
                    targetPlayerName,
                    bananaModeEnabled));
        }

        private static IEnumerator ApplyNetworkedEventObjectActivationWhenReady(
            int networkViewId,
            string eventCommand,
            string eventName,
            float duration,
            string user,
            string triggerId,
            bool grabbable,
            bool equippable,
            float radius,
            bool levitation,
            float levitationDuration,
            float levitationForce,
            bool levitationTumblePlayer,
            float initialForce,
            float minVelocity,
            int targetActorNumber,
            string targetPlayerName,
            bool bananaModeEnabled)
        {
            // Polls for up to 3 seconds of real time, sleeping 0.1 seconds between attempts, which
            // gives about 30 lookups. This lets a sync that arrives before the networked object
            // exists on this client still be applied once it appears.
            float timeoutAt = Time.realtimeSinceStartup + 3f;

            while (Time.realtimeSinceStartup < timeoutAt)
            {
                PhotonView photonView;

                try
                {
                    // An exception from the lookup ends the routine at once with a warning; there
                    // is no retry in that case.
                    photonView = PhotonView.Find(networkViewId);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning(
                        "RTI event object activation sync failed while looking up PhotonView.\n" +
                        "  Network View ID: " + networkViewId + "\n" +
                        "  Event: " + eventCommand + "\n" +
                        "  Trigger ID: " + triggerId + "\n" +
                        "  Error: " + ex.Message);

                    yield break;
                }

                // As soon as the view and its GameObject are found, activation runs exactly once
                // and the routine ends through one of the yield breaks below.
                if (photonView != null && photonView.gameObject != null)
                {
                    // The definition is rebuilt from the synced values, with registry defaults
                    // filling gaps; see CreateNetworkActivationEventDefinition.
                    EventDefinition activationDefinition =
                        CreateNetworkActivationEventDefinition(
                            eventCommand,
                            eventName,
                            duration,
                            grabbable,
                            equippable,
                            radius,
                            levitation,
                            levitationDuration,
                            levitationForce,
                            levitationTumblePlayer,
                            initialForce,
                            minVelocity);

                    TriggerResult activationResult = CreateNetworkActivationTriggerResult(
                        activationDefinition,
                        user,
                        triggerId);

                    if (Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogInfo(
                            "RTI event object activation sync applying locally.\n" +
                            "  Event: " + activationDefinition.Command + "\n" +
                            "  Name: " + activationDefinition.Name + "\n" +
                            "  Trigger ID: " + triggerId + "\n" +
                            "  User: " + user + "\n" +
                            "  Network View ID: " + networkViewId + "\n" +
                            "  Object: " + photonView.gameObject.name + "\n" +
                            "  Duration: " + duration + "\n" +
                            "  Grabbable: " + grabbable + "\n" +
                            "  Equippable: " + equippable + "\n" +
                            "  Target actor: " + targetActorNumber);
                    }

                    // Hypnosis takes its own path: visual replacement, local target resolution,
                    // attribution, extraction controller, interaction options and physics polish,
                    // then the gumball activation routine. It does not go through
                    // ActivateSpawnedEventObject, so this branch sends no sync broadcast of its
                    // own.
                    if (string.Equals(activationDefinition.Command, "eventhypnosis", StringComparison.OrdinalIgnoreCase))
                    {
                        string hypnoBananaReplacementReport;
                        bool hypnoBananaReplacementApplied = RtiHypnoBananaVisualReplacement.TryApplyToSpawnedGumball(
                            photonView.gameObject,
                            bananaModeEnabled,
                            out hypnoBananaReplacementReport);

                        // A failed replacement is logged even when extended logging is off; a
                        // successful one is logged only with extended logging.
                        if (!hypnoBananaReplacementApplied || Plugin.ExtendedLogging.Value)
                        {
                            Plugin.Log.LogInfo(
                                "HypnoBanana replacement attempt for networked Hypnosis valuable:\n" +
                                "  User: " + user + "\n" +
                                "  Object: " + photonView.gameObject.name + "\n" +
                                "  Network View ID: " + networkViewId + "\n" +
                                "  Applied: " + hypnoBananaReplacementApplied + "\n" +
                                "  Report: " + hypnoBananaReplacementReport);
                        }

                        RtiTargetPlayerInfo localTarget;
                        string targetReport;

                        // With 0 and "" passed in, the actor-mismatch check inside never fires,
                        // because 0 is not above 0. Each receiving client therefore resolves its
                        // own local player. If none can be found, activation is abandoned on this
                        // client.
                        if (!TryGetLocalNetworkEventTarget(0, "", out localTarget, out targetReport))
                        {
                            if (Plugin.ExtendedLogging.Value)
                            {
                                Plugin.Log.LogInfo(
                                    "RTI Gumball Machine activation sync ignored by this client.\n" +
                                    "  Network View ID: " + networkViewId + "\n" +
                                    "  Trigger ID: " + triggerId + "\n" +
                                    "  Target actor: " + targetActorNumber + "\n" +
                                    "  Target player: " + targetPlayerName + "\n" +
                                    "  Reason: " + targetReport);
                            }

                            yield break;
                        }

                        TriggerAttributionManager.RegisterSpawnedObject(
                            photonView.gameObject,
                            activationResult,
                            activationDefinition.Name,
                            activationDefinition.Command,
                            "event");
                        AttachEventValuableExtractionBreakController(photonView.gameObject, activationDefinition, activationResult);
                        ApplyEventItemInteractionOptions(photonView.gameObject, activationDefinition);
                        ApplyGumballMachinePhysicsPolish(photonView.gameObject, activationDefinition.Duration);

                        MainThreadDispatcher.StartRoutine(
                            ActivateGumballMachineAfterFrame(
                                activationDefinition,
                                photonView.gameObject,
                                localTarget,
                                activationResult));

                        yield break;
                    }

                    // Every command other than Hypnosis runs the shared activation path, which
                    // also starts the command's after-frame routine.
                    ActivateSpawnedEventObject(activationDefinition, photonView.gameObject, activationResult);

                    yield break;
                }

                // The unscaled wait keeps the 0.1-second poll interval independent of
                // Time.timeScale.
                yield return new WaitForSecondsRealtime(0.1f);
            }

            // Reached only when the 3-second window passes without the PhotonView appearing.
            Plugin.Log.LogWarning(
                "RTI event object activation sync timed out waiting for PhotonView.\n" +
                "  Network View ID: " + networkViewId + "\n" +
                "  Event: " + eventCommand + "\n" +
                "  Trigger ID: " + triggerId);
        }

        /// <summary>
        /// Resolves the local player as a target. The diagnostic actor number is replaced by
        /// Photon's local actor number in multiplayer. A positive target actor that differs from a
        /// positive local actor is rejected. For example, local 2 and target 3 returns false with a
        /// report. Otherwise the player list is searched, and PlayerAvatar.instance is the last
        /// fallback.
        /// </summary>
        private static bool TryGetLocalNetworkEventTarget(
            int targetActorNumber,
            string targetPlayerName,
            out RtiTargetPlayerInfo target,
            out string report)
        {
            target = null;
            report = "";

            int localActorNumber = RtiTargetPlayerResolver.GetLocalActorNumberForDiagnostics();

            try
            {
                if (SemiFunc.IsMultiplayer() && PhotonNetwork.LocalPlayer != null)
                {
                    localActorNumber = PhotonNetwork.LocalPlayer.ActorNumber;
                }
            }
            catch
            {
                // Keep diagnostic actor.
            }

            // Both numbers must be positive for the mismatch test to apply; zero or negative on
            // either side means no actor constraint.
            if (targetActorNumber > 0 &&
                localActorNumber > 0 &&
                targetActorNumber != localActorNumber)
            {
                report = "Local actor " + localActorNumber + " does not match target actor " + targetActorNumber + ".";
                return false;
            }

            List<RtiTargetPlayerInfo> players = RtiTargetPlayerResolver.GetAllPlayers();

            // Both tests run per candidate in list order. A candidate earlier in the list that
            // passes the IsLocal test is chosen before a later candidate that matches the actor
            // number exactly. Candidates without an avatar are skipped.
            foreach (RtiTargetPlayerInfo candidate in players)
            {
                if (candidate == null || candidate.Avatar == null)
                {
                    continue;
                }

                if (localActorNumber > 0 && candidate.ActorNumber == localActorNumber)
                {
                    target = candidate;
                    report = "Resolved local target by actor number " + localActorNumber + ".";
                    return true;
                }

                if (candidate.IsLocal &&
                    (candidate.ActorNumber <= 0 ||
                     localActorNumber <= 0 ||
                     candidate.ActorNumber == localActorNumber))
                {
                    target = candidate;
                    report = "Resolved local target by IsLocal flag.";
                    return true;
                }
            }

            // The fallback builds a synthetic entry with ViewId 0, IsHost false and the actor
            // number clamped to at least 0. The name comes from targetPlayerName when given,
            // otherwise from the avatar's object name.
            if (PlayerAvatar.instance != null)
            {
                target = new RtiTargetPlayerInfo
                {
                    Avatar = PlayerAvatar.instance,
                    ActorNumber = Math.Max(0, localActorNumber),
                    ViewId = 0,
                    PlayerName = string.IsNullOrWhiteSpace(targetPlayerName)
                        ? PlayerAvatar.instance.name
                        : targetPlayerName,
                    Position = PlayerAvatar.instance.transform.position,
                    IsLocal = true,
                    IsHost = false,
                    IsDead = false
                };

                report = "Resolved local target from PlayerAvatar.instance fallback.";
                return true;
            }

            report = "No local PlayerAvatar was available.";
            return false;
        }

        /// <summary>
        /// Builds a definition from synced values. For a registered command, identity fields come
        /// from the registry. Positive synced numbers override the registry values, and zero or
        /// negative ones fall back to them. For example, radius 0 with a registered radius of 5
        /// gives 5. Booleans always come from the sync. Duration is floored at 0.1, so 0 becomes
        /// 0.1. Unknown commands become Special events with all numbers clamped to at least 0.
        /// </summary>
        private static EventDefinition CreateNetworkActivationEventDefinition(
            string eventCommand,
            string eventName,
            float duration,
            bool grabbable,
            bool equippable,
            float radius,
            bool levitation,
            float levitationDuration,
            float levitationForce,
            bool levitationTumblePlayer,
            float initialForce,
            float minVelocity)
        {
            string cleanCommand = string.IsNullOrWhiteSpace(eventCommand) ? "" : eventCommand.Trim();
            // A blank name falls back to the trimmed command. For example, name " " with command
            // "eventfan" gives "eventfan". So registered.Name below is used only when both name
            // and command are blank.
            string cleanName = string.IsNullOrWhiteSpace(eventName) ? cleanCommand : eventName.Trim();
            EventDefinition registered = EventRegistry.GetEventByCommand(cleanCommand);

            if (registered != null)
            {
                return new EventDefinition
                {
                    Name = string.IsNullOrWhiteSpace(cleanName) ? registered.Name : cleanName,
                    Command = registered.Command,
                    SpawnKind = registered.SpawnKind,
                    AssetName = registered.AssetName,
                    DefaultDuration = Math.Max(0.1f, duration),
                    DefaultGrabbable = grabbable,
                    DefaultEquippable = equippable,
                    DefaultRadius = radius > 0f ? radius : registered.Radius,
                    DefaultInitialForce = initialForce > 0f ? initialForce : registered.InitialForce,
                    DefaultMinVelocity = minVelocity > 0f ? minVelocity : registered.MinVelocity,
                    DefaultLevitation = levitation,
                    DefaultLevitationDuration = levitationDuration > 0f ? levitationDuration : registered.LevitationDuration,
                    DefaultLevitationForce = levitationForce > 0f ? levitationForce : registered.LevitationForce,
                    DefaultLevitationTumblePlayer = levitationTumblePlayer
                };
            }

            return new EventDefinition
            {
                Name = string.IsNullOrWhiteSpace(cleanName) ? "Networked Event" : cleanName,
                Command = cleanCommand,
                SpawnKind = EventSpawnKind.Special,
                DefaultDuration = Math.Max(0.1f, duration),
                DefaultGrabbable = grabbable,
                DefaultEquippable = equippable,
                DefaultRadius = Math.Max(0f, radius),
                DefaultInitialForce = Math.Max(0f, initialForce),
                DefaultMinVelocity = Math.Max(0f, minVelocity),
                DefaultLevitation = levitation,
                DefaultLevitationDuration = Math.Max(0f, levitationDuration),
                DefaultLevitationForce = Math.Max(0f, levitationForce),
                DefaultLevitationTumblePlayer = levitationTumblePlayer
            };
        }

        /// <summary>
        /// Marks the result as a successful network-sync activation with ReceivedFromNetwork set. A
        /// blank trigger ID becomes a fresh GUID in "N" format, which is 32 hex digits without
        /// hyphens. A blank user becomes "TwitchViewer". A null definition is tolerated and gives
        /// an empty command and the "Networked Event" name.
        /// </summary>
        private static TriggerResult CreateNetworkActivationTriggerResult(
            EventDefinition eventDefinition,
            string user,
            string triggerId)
        {
            string command = eventDefinition == null ? "" : eventDefinition.Command;
            string name = eventDefinition == null ? "Networked Event" : eventDefinition.Name;

            return new TriggerResult
            {
                TriggerId = string.IsNullOrWhiteSpace(triggerId) ? Guid.NewGuid().ToString("N") : triggerId,
                Status = "Success",
                Effect = command,
                User = string.IsNullOrWhiteSpace(user) ? "TwitchViewer" : user,
                Message = "Networked event object activation.",
                ResultType = "event",
                SelectedName = name,
                SelectedCommand = command,
                DisplayResultTypeOverride = "event",
                DisplaySelectedNameOverride = name,
                Source = "network-sync",
                TriggerKind = "network-sync",
                ReceivedFromNetwork = true
            };
        }

        /// <summary>
        /// Sends an activation sync for a spawned object. Receivers locate the object by PhotonView
        /// ID, so without one nothing is sent. Moshpit asks RtiBananaModeEventAssetRegistry for the
        /// Banana Mode song settings, and Hypnosis reads its Banana Mode option. All other commands
        /// send Banana Mode off with an empty song, start time 0 and BPM 0.
        /// </summary>
        private static void BroadcastSpawnedEventObjectActivation(
            EventDefinition eventDefinition,
            GameObject spawnedObject,
            TriggerResult result)
        {
            if (eventDefinition == null || spawnedObject == null || result == null)
            {
                return;
            }

            int networkViewId = TryGetEventObjectPhotonViewId(spawnedObject);

            // Without a positive ID there is no way to resolve the object with PhotonView.Find on
            // the other side. The skip is only logged when extended logging is on.
            if (networkViewId <= 0)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogWarning(
                        "RTI event object activation sync skipped because no PhotonView ID was available.\n" +
                        "  Event: " + eventDefinition.Command + "\n" +
                        "  Object: " + spawnedObject.name + "\n" +
                        "  Trigger ID: " + result.TriggerId);
                }

                return;
            }

            // These defaults are what get broadcast for commands other than Moshpit and Hypnosis.
            bool moshpitBananaModeEnabled = false;
            string moshpitBananaSongAssetName = "";
            float moshpitBananaSongStartTime = 0f;
            float moshpitBananaSongBpm = 0f;
            string moshpitBananaModeReport = "";

            if (string.Equals(eventDefinition.Command, "eventmoshpit", StringComparison.OrdinalIgnoreCase))
            {
                RtiBananaModeEventAssetRegistry.EnsureHostSettingsForSpawnedEventObject(
                    spawnedObject,
                    eventDefinition,
                    out moshpitBananaModeEnabled,
                    out moshpitBananaSongAssetName,
                    out moshpitBananaSongStartTime,
                    out moshpitBananaSongBpm,
                    out moshpitBananaModeReport);
            }
            else if (string.Equals(eventDefinition.Command, "eventhypnosis", StringComparison.OrdinalIgnoreCase))
            {
                moshpitBananaModeEnabled = RtiHypnosisEventOptions.BananaModeEnabled;
                moshpitBananaModeReport = moshpitBananaModeEnabled
                    ? "Event - Hypnosis Banana Mode is enabled. HypnoBanana visual replacement may be applied by clients."
                    : "Event - Hypnosis Banana Mode is disabled. Native Hypnosis gumball visual should remain visible.";
            }

            RtiNetworkManager.BroadcastEventObjectActivationSync(
                result,
                eventDefinition,
                networkViewId,
                0,
                "",
                moshpitBananaModeEnabled,
                moshpitBananaSongAssetName,
                moshpitBananaSongStartTime,
                moshpitBananaSongBpm,
                0f);

            if (Plugin.ExtendedLogging.Value &&
                (string.Equals(eventDefinition.Command, "eventmoshpit", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(eventDefinition.Command, "eventhypnosis", StringComparison.OrdinalIgnoreCase)))
            {
                Plugin.Log.LogInfo(
                    "Host-authoritative Banana Mode event asset settings:\n" +
                    "  Banana Mode: " + moshpitBananaModeEnabled + "\n" +
                    "  Moshpit banana song asset: " + (string.IsNullOrWhiteSpace(moshpitBananaSongAssetName) ? "none" : moshpitBananaSongAssetName) + "\n" +
                    "  Moshpit banana song start time: " + moshpitBananaSongStartTime.ToString("0.###") + "\n" +
                    "  Moshpit banana song BPM: " + RtiMoshpitEventOptions.FormatBpmForLog(moshpitBananaSongBpm) + "\n" +
                    "  Report: " + moshpitBananaModeReport);
            }
        }

        /// <summary>
        /// Looks for a PhotonView on the object, then its descendants including inactive ones, then
        /// its ancestors; the first one found supplies the ID. A missing view or any exception
        /// gives 0, which callers treat as "no ID".
        /// </summary>
        private static int TryGetEventObjectPhotonViewId(GameObject gameObject)
        {
            if (gameObject == null)
            {
                return 0;
            }

            try
            {
                PhotonView photonView = gameObject.GetComponent<PhotonView>();

                if (photonView == null)
                {
                    photonView = gameObject.GetComponentInChildren<PhotonView>(true);
                }

                if (photonView == null)
                {
                    photonView = gameObject.GetComponentInParent<PhotonView>();
                }

                return photonView == null ? 0 : photonView.ViewID;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Runs the shared activation steps in a fixed order: attribution, extraction controller,
        /// interaction options, an optional component dump, and the sync broadcast. Only then does
        /// it start command-specific activation. So the broadcast goes out before the after-frame
        /// routines run locally. Commands not listed in the switch get only the shared steps.
        /// </summary>
        private static void ActivateSpawnedEventObject(
            EventDefinition eventDefinition,
            GameObject spawnedObject,
            TriggerResult result)
        {
            if (spawnedObject == null)
            {
                return;
            }

            TriggerAttributionManager.RegisterSpawnedObject(
                spawnedObject,
                result,
                eventDefinition.Name,
                eventDefinition.Command,
                "event");

            AttachEventValuableExtractionBreakController(
                spawnedObject,
                eventDefinition,
                result);

            ApplyEventItemInteractionOptions(spawnedObject, eventDefinition);

            if (Plugin.ExtendedLogging.Value)
            {
                DumpEventObjectComponents(eventDefinition, spawnedObject);
            }

            BroadcastSpawnedEventObjectActivation(eventDefinition, spawnedObject, result);

            // The switch compares strings exactly and is case-sensitive, unlike the
            // case-insensitive checks elsewhere in this method. A command that differs only in
            // case gets no activation routine.
            switch (eventDefinition.Command)
            {
                case "eventcelebrate":
                case "eventcrate":
                case "eventbook":
                case "eventfrog":
                case "eventpropane":
                    // All five commands in this group start the trap routine, but only Celebrate
                    // and Frog also get the player-collision tumble controller.
                    if (string.Equals(eventDefinition.Command, "eventcelebrate", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(eventDefinition.Command, "eventfrog", StringComparison.OrdinalIgnoreCase))
                    {
                        AttachEventObjectPlayerCollisionTumbleController(spawnedObject, eventDefinition.Name);
                    }

                    MainThreadDispatcher.StartRoutine(
                        ActivateTrapAfterFrame(
                            eventDefinition,
                            spawnedObject));
                    break;

                case "eventclown":
                    MainThreadDispatcher.StartRoutine(
                        ActivateClownAfterFrame(
                            eventDefinition,
                            spawnedObject));
                    break;

                case "eventfan":
                    MainThreadDispatcher.StartRoutine(
                        ActivateFanAfterFrame(
                            eventDefinition,
                            spawnedObject));
                    break;

                case "eventpyromania":
                    MainThreadDispatcher.StartRoutine(
                        ActivateFlamethrowerAfterFrame(
                            eventDefinition,
                            spawnedObject));
                    break;

                // Moshpit's routine is the only after-frame routine here that also receives the
                // trigger result.
                case "eventmoshpit":
                    MainThreadDispatcher.StartRoutine(
                        ActivateMoshpitBoomboxAfterFrame(
                            eventDefinition,
                            spawnedObject,
                            result));
                    break;

                case "eventstaff":
                    MainThreadDispatcher.StartRoutine(
                        ActivateStaffAfterFrame(
                            eventDefinition,
                            spawnedObject));
                    break;

                case "eventspiderjar":
                    // The spider jar radius is applied immediately rather than after a frame,
                    // using the SpiderPotionActivationRadius value.
                    ApplySpiderPotionActivationRadius(spawnedObject, SpiderPotionActivationRadius, result);
                    break;

                case "eventzerogravity":
                    // The zero-gravity settings are applied right away, before the after-frame
                    // activation routine starts.
                    ApplyNetworkedZeroGravityOrbSettings(eventDefinition, spawnedObject);

                    MainThreadDispatcher.StartRoutine(
                        ActivateZeroGravityOrbAfterFrame(
                            eventDefinition,
                            spawnedObject));
                    break;

                case "eventgrenade":
                    MainThreadDispatcher.StartRoutine(
                        ActivateDuctTapeGrenadeAfterFrame(
                            eventDefinition,
                            spawnedObject));
                    break;

                case "eventrubberduck":
                    MainThreadDispatcher.StartRoutine(
                        ActivateRubberDuckAfterFrame(
                            eventDefinition,
                            spawnedObject));
                    break;

                case "eventminefield":
                    MainThreadDispatcher.StartRoutine(
                        ActivateMineAfterFrame(
                            eventDefinition,
                            spawnedObject));
                    break;
            }
        }
    }
}
