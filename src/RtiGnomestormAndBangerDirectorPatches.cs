/*
 * Keeps the native Gnome director attacking the newest registered player and makes Banger director
 * setup skip entries that are not Bangers. Callers Register and Unregister target records by
 * controller key, and each record gets a rising sequence number. Harmony prefixes on
 * EnemyGnomeDirector.Update and EnemyGnome.Update pick the newest record whose player is still
 * alive, then use reflection to write the director's target fields, switch it to AttackPlayer and
 * refill its state timer. On the Banger side, a prefix swaps the native Setup coroutine for
 * SafeSetup. An EnemyBang.Update prefix calls SafeSetup's registration helper and skips the native
 * update while registration keeps failing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Net.WebSockets;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Unity.Collections;
using Photon.Pun;
using ExitGames.Client.Photon;

namespace RepoTwitchIntegration;

// -------------------------
// Gnomestorm native director target ownership
// -------------------------
internal static class RtiGnomestormGnomeDirectorTargetLock
{
    /// <summary>
    /// Holds one target plus the strings used in log lines; Sequence alone decides which record
    /// wins when several are active.
    /// </summary>
    private sealed class TargetLockRecord { internal PlayerAvatar Target; internal string EventName = ""; internal string User = ""; internal string TriggerId = ""; internal long Sequence; }

    /// <summary>
    /// Guards Records and nextSequence, so registrations from other threads and the prefixes' reads
    /// never see a half-updated dictionary.
    /// </summary>
    private static readonly object LockObject = new object();
    /// <summary>
    /// Keys compare case-insensitively and each key holds one record; registering an existing key
    /// replaces its record and gives it a newer sequence.
    /// </summary>
    private static readonly Dictionary<string, TargetLockRecord> Records = new Dictionary<string, TargetLockRecord>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Incremented only under LockObject, so the first registration gets sequence 1 and later ones
    /// rank strictly higher.
    /// </summary>
    private static long nextSequence;

    /// <summary>
    /// Resolved once by name; a missing member leaves null here, and every method that uses one
    /// checks for null and returns false.
    /// </summary>
    private static readonly FieldInfo PlayerTargetField = AccessTools.Field(typeof(EnemyGnomeDirector), "playerTarget");
    private static readonly FieldInfo ValuableTargetField = AccessTools.Field(typeof(EnemyGnomeDirector), "valuableTarget");
    private static readonly FieldInfo AttackPositionField = AccessTools.Field(typeof(EnemyGnomeDirector), "attackPosition");
    private static readonly FieldInfo AttackVisionPositionField = AccessTools.Field(typeof(EnemyGnomeDirector), "attackVisionPosition");
    private static readonly FieldInfo StateTimerField = AccessTools.Field(typeof(EnemyGnomeDirector), "stateTimer");
    private static readonly FieldInfo SetupField = AccessTools.Field(typeof(EnemyGnomeDirector), "setup");
    /// <summary>
    /// Looks up the UpdateState overload that takes a single State argument.
    /// </summary>
    private static readonly MethodInfo UpdateStateMethod = AccessTools.Method(typeof(EnemyGnomeDirector), "UpdateState", new Type[] { typeof(EnemyGnomeDirector.State) });
    /// <summary>
    /// Together with lastGlobalApplyFrame, records the director and frame of the last full apply,
    /// so TryApply does its work at most once per director per frame even though both Update
    /// prefixes call it.
    /// </summary>
    private static int lastGlobalDirectorInstanceId;
    private static int lastGlobalApplyFrame = -1;

    /// <summary>
    /// Ignores a blank key or null target and stores null strings as empty. Example: key "a"
    /// registered twice gets sequence 1 and then 2, and only the second target remains.
    /// </summary>
    internal static void Register(string controllerKey, PlayerAvatar target, string eventName, string user, string triggerId)
    {
        if (string.IsNullOrWhiteSpace(controllerKey) || target == null) return;
        long sequence;
        lock (LockObject)
        {
            sequence = ++nextSequence;
            Records[controllerKey] = new TargetLockRecord { Target = target, EventName = eventName ?? "", User = user ?? "", TriggerId = triggerId ?? "", Sequence = sequence };
        }
        if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value) Plugin.Log.LogInfo("RTI Gnomestorm native Gnome Director target lock registered:\n  Controller Key: " + controllerKey + "\n  Target: " + SemiFunc.PlayerGetName(target) + "\n  Sequence: " + sequence + "\n  Event: " + eventName + "\n  User: " + user + "\n  Trigger ID: " + triggerId);
    }

    /// <summary>
    /// Removes the record for the key if present and logs only when something was actually removed;
    /// a blank key is ignored.
    /// </summary>
    internal static void Unregister(string controllerKey, string reason)
    {
        if (string.IsNullOrWhiteSpace(controllerKey)) return;
        TargetLockRecord removed = null;
        lock (LockObject)
        {
            TargetLockRecord record;
            if (Records.TryGetValue(controllerKey, out record) && record != null)
            {
                removed = record;
                Records.Remove(controllerKey);
            }
        }
        if (removed != null && Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value) Plugin.Log.LogInfo("RTI Gnomestorm native Gnome Director target lock removed:\n  Controller Key: " + controllerKey + "\n  Target: " + (removed.Target == null ? "unavailable" : SemiFunc.PlayerGetName(removed.Target)) + "\n  Event: " + removed.EventName + "\n  Reason: " + reason + "\n  User: " + removed.User + "\n  Trigger ID: " + removed.TriggerId);
    }

    /// <summary>
    /// Prunes dead or invalid targets first, so a key whose player has died reports false even
    /// though Unregister was never called.
    /// </summary>
    internal static bool IsRegistered(string controllerKey)
    {
        if (string.IsNullOrWhiteSpace(controllerKey)) return false;
        lock (LockObject)
        {
            RemoveInvalidRecordsLocked();
            return Records.ContainsKey(controllerKey);
        }
    }

    internal static bool HasActiveTargetLock()
    {
        lock (LockObject)
        {
            RemoveInvalidRecordsLocked();
            return Records.Count > 0;
        }
    }

    /// <summary>
    /// Runs only on the master client or in singleplayer. Example: the director prefix applies in
    /// frame 100, and every gnome prefix in frame 100 then gets true at once. A failed step returns
    /// before the frame is recorded, so the next call tries again.
    /// </summary>
    internal static bool TryApply(EnemyGnomeDirector director)
    {
        if (director == null || !SemiFunc.IsMasterClientOrSingleplayer()) return false;
        int frame = Time.frameCount;
        int instanceId = director.GetInstanceID();
        if (lastGlobalApplyFrame == frame && lastGlobalDirectorInstanceId == instanceId) return true;

        PlayerAvatar target = GetMostRecentValidTarget();
        if (target == null || !IsDirectorReady(director)) return false;
        if (!TrySetDirectorTargetFields(director, target)) return false;
        // Calls UpdateState only when the director is not already in AttackPlayer.
        if (director.currentState != EnemyGnomeDirector.State.AttackPlayer && !TryUpdateDirectorState(director, EnemyGnomeDirector.State.AttackPlayer)) return false;
        // The timer refill runs on every successful apply, so while a lock is active it keeps
        // getting refilled each frame.
        if (!TryRefreshAttackTimer(director)) return false;

        lastGlobalApplyFrame = frame;
        lastGlobalDirectorInstanceId = instanceId;
        return true;
    }

    // Called immediately before native EnemyGnome.Update. Missing setup or
    // target fields fail closed.
    internal static bool TryApplyToUnit(EnemyGnome unit)
    {
        // Calls TryApply but ignores its result. TryApply returns early once it has run this
        // frame, so the target fields are written again here for each unit. The return value
        // reflects only that final field write.
        if (unit == null || !SemiFunc.IsMasterClientOrSingleplayer()) return false;
        EnemyGnomeDirector director = EnemyGnomeDirector.instance;
        PlayerAvatar target = GetMostRecentValidTarget();
        if (director == null || target == null || !IsDirectorReady(director)) return false;
        TryApply(director);
        return TrySetDirectorTargetFields(director, target);
    }

    /// <summary>
    /// Treats the director as ready only when its setup field holds a boxed true; an unresolved
    /// field or a read exception counts as not ready.
    /// </summary>
    private static bool IsDirectorReady(EnemyGnomeDirector director)
    {
        if (director == null || SetupField == null) return false;
        try { object value = SetupField.GetValue(director); return value is bool && (bool)value; }
        catch { return false; }
    }

    /// <summary>
    /// Aims at the player's transform position. The vision position uses
    /// PlayerVisionTarget.VisionTransform when that resolves to a Transform and otherwise falls
    /// back to the same point. Clearing valuableTarget leaves the player as the only target. An
    /// exception partway through can leave some fields written while still returning false.
    /// </summary>
    private static bool TrySetDirectorTargetFields(EnemyGnomeDirector director, PlayerAvatar target)
    {
        if (director == null || target == null || PlayerTargetField == null || ValuableTargetField == null || AttackPositionField == null || AttackVisionPositionField == null) return false;
        try
        {
            Vector3 attackPosition = target.transform.position;
            Vector3 attackVisionPosition = attackPosition;
            object visionTarget = GetRuntimeMemberValue(target, "PlayerVisionTarget");
            object visionTransform = visionTarget == null ? null : GetRuntimeMemberValue(visionTarget, "VisionTransform");
            Transform visionTransformNative = visionTransform as Transform;
            if (visionTransformNative != null) attackVisionPosition = visionTransformNative.position;

            PlayerTargetField.SetValue(director, target);
            ValuableTargetField.SetValue(director, null);
            AttackPositionField.SetValue(director, attackPosition);
            AttackVisionPositionField.SetValue(director, attackVisionPosition);
            return true;
        }
        catch { return false; }
    }

    private static object GetRuntimeMemberValue(object target, string memberName) => RtiRuntimeMemberAccessorCache.GetValue(target, memberName);

    /// <summary>
    /// Writes 2 into stateTimer and returns false if the field is unresolved or the write throws.
    /// </summary>
    private static bool TryRefreshAttackTimer(EnemyGnomeDirector director)
    {
        if (director == null || StateTimerField == null) return false;
        try { StateTimerField.SetValue(director, 2f); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Invokes UpdateState through reflection; any exception from the call comes back as false.
    /// </summary>
    private static bool TryUpdateDirectorState(EnemyGnomeDirector director, EnemyGnomeDirector.State state)
    {
        if (director == null || UpdateStateMethod == null) return false;
        try { UpdateStateMethod.Invoke(director, new object[] { state }); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Example: key A with sequence 3 and key B with sequence 5 yield B's player. If that player
    /// dies, pruning drops B and A's player becomes the target again.
    /// </summary>
    private static PlayerAvatar GetMostRecentValidTarget()
    {
        lock (LockObject)
        {
            RemoveInvalidRecordsLocked();
            TargetLockRecord newest = null;
            foreach (TargetLockRecord record in Records.Values)
            {
                if (record == null || record.Target == null) continue;
                if (newest == null || record.Sequence > newest.Sequence) newest = record;
            }
            return newest != null ? newest.Target : null;
        }
    }

    /// <summary>
    /// Collects invalid keys first and removes them after the loop, because a Dictionary cannot be
    /// changed while it is being enumerated. A null record, a null target or a dead or invalid
    /// avatar all count as invalid. Callers must already hold LockObject.
    /// </summary>
    private static void RemoveInvalidRecordsLocked()
    {
        if (Records.Count == 0) return;
        List<string> invalidKeys = null;
        foreach (KeyValuePair<string, TargetLockRecord> pair in Records)
        {
            TargetLockRecord record = pair.Value;
            PlayerAvatar target = record != null ? record.Target : null;
            if (target != null && !RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(target)) continue;
            if (invalidKeys == null) invalidKeys = new List<string>();
            invalidKeys.Add(pair.Key);
        }
        if (invalidKeys == null) return;
        foreach (string key in invalidKeys) Records.Remove(key);
    }
}

[HarmonyPatch(typeof(EnemyGnomeDirector), "Update")]
internal static class RtiGnomestormEnemyGnomeDirectorUpdatePatch
{
    /// <summary>
    /// Runs before every native director update, so the locked target overrides whatever the
    /// director chose in its last frame.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(EnemyGnomeDirector __instance)
    {
        RtiGnomestormGnomeDirectorTargetLock.TryApply(__instance);
    }
}

[HarmonyPatch(typeof(EnemyGnome), "Update")]
internal static class RtiGnomestormEnemyGnomeUpdatePatch
{
    [HarmonyPrefix]
    private static void Prefix(EnemyGnome __instance)
    {
        // Ensure the unit is registered with the native director, then
        // re-apply the newest valid target before native EnemyGnome.Update
        // reads director state.
        RtiEnemyGnomeDirectorSafeSetupPatch.TryEnsureRegistered(__instance);
        RtiGnomestormGnomeDirectorTargetLock.TryApplyToUnit(__instance);
    }
}

// -------------------------
// Null-safe Banger director setup
// -------------------------
//
// Replaces the native EnemyBangDirector setup coroutine with one that snapshots
// EnemyDirector.enemiesSpawned, skips entries that are not Bangers, and
// registers each Banger through native EnemyBangDirector.SetupSingle.
//
[HarmonyPatch(typeof(EnemyBangDirector), "Setup")]
internal static class RtiEnemyBangDirectorSafeSetupPatch
{
    /// <summary>
    /// These members are resolved by name once. Setup needs SetupSingle and setup; registration
    /// checks need SetupSingle, destinations and directorIndex.
    /// </summary>
    private static readonly MethodInfo SetupSingleMethod = AccessTools.Method(typeof(EnemyBangDirector), "SetupSingle", new Type[] { typeof(EnemyBang) });
    private static readonly FieldInfo SetupField = AccessTools.Field(typeof(EnemyBangDirector), "setup");
    private static readonly FieldInfo EnemiesSpawnedField = AccessTools.Field(typeof(EnemyDirector), "enemiesSpawned");
    private static readonly FieldInfo EnemyParentEnemyField = AccessTools.Field(typeof(EnemyParent), "Enemy");
    private static readonly FieldInfo DestinationsField = AccessTools.Field(typeof(EnemyBangDirector), "destinations");
    private static readonly FieldInfo DirectorIndexField = AccessTools.Field(typeof(EnemyBang), "directorIndex");
    private static readonly object FailureLogLock = new object();
    /// <summary>
    /// Stores the instance IDs that have already produced a registration warning, so a Banger that
    /// fails every frame logs only once.
    /// </summary>
    private static readonly HashSet<int> LoggedRegistrationFailures = new HashSet<int>();
    private static bool missingSetupMembersLogged;

    /// <summary>
    /// True only when every member that TryEnsureRegistered needs was resolved; the
    /// EnemyBang.Update prefix pauses a Banger only in that case.
    /// </summary>
    internal static bool CanValidateRegistration
    {
        get { return SetupSingleMethod != null && DestinationsField != null && DirectorIndexField != null; }
    }

    [HarmonyPrefix]
    private static bool Prefix(EnemyBangDirector __instance, ref IEnumerator __result)
    {
        MethodInfo setupSingle = SetupSingleMethod;
        FieldInfo setupField = SetupField;
        if (__instance == null || setupSingle == null || setupField == null)
        {
            if (!missingSetupMembersLogged)
            {
                missingSetupMembersLogged = true;
                Plugin.Log.LogWarning("RTI could not install the null-safe EnemyBangDirector setup coroutine because SetupSingle or setup could not be resolved. The native setup coroutine will run unchanged.");
            }
            return true;
        }

        __result = SafeSetup(__instance, setupSingle, setupField);
        return false;
    }

    /// <summary>
    /// Looks for the unit in director.units and calls SetupSingle only when it is absent, then
    /// checks the list again. Success writes the unit's list position into directorIndex and clears
    /// any logged failure, so a later failure warns again.
    /// </summary>
    internal static bool TryEnsureRegistered(EnemyBang unit)
    {
        if (unit == null) return false;
        EnemyBangDirector director = EnemyBangDirector.instance;
        MethodInfo setupSingle = SetupSingleMethod;
        FieldInfo destinationsField = DestinationsField;
        FieldInfo directorIndexField = DirectorIndexField;
        if (director == null || setupSingle == null || destinationsField == null || directorIndexField == null)
        {
            LogRegistrationFailureOnce(unit, "EnemyBangDirector or required native registration members were unavailable.");
            return false;
        }

        try
        {
            // Ask the native director once when the unit is not yet listed.
            List<EnemyBang> units = director.units;
            int index = units.IndexOf(unit);
            if (index < 0)
            {
                setupSingle.Invoke(director, new object[] { unit });
                index = units.IndexOf(unit);
            }

            if (index < 0)
            {
                LogRegistrationFailureOnce(unit, "EnemyBangDirector.SetupSingle did not add the Banger to the native units list.");
                return false;
            }

            // Pad the destination list so the unit's index is valid.
            object destinationObject = destinationsField.GetValue(director);
            IList destinations = destinationObject as IList;
            if (destinations == null)
            {
                LogRegistrationFailureOnce(unit, "EnemyBangDirector.destinations could not be resolved as a list.");
                return false;
            }

            // Example: index 4 with two destinations adds three Vector3.zero entries, bringing the
            // count to 5 so index 4 is valid.
            while (destinations.Count <= index)
            {
                destinations.Add(Vector3.zero);
            }

            directorIndexField.SetValue(unit, index);
            ClearRegistrationFailure(unit);
            return true;
        }
        catch (Exception exception)
        {
            LogRegistrationFailureOnce(unit, GetInnermostExceptionMessage(exception));
            return false;
        }
    }

    /// <summary>
    /// Polls every 0.1 seconds until the level is generated and an EnemyDirector exists, stops if
    /// the director is destroyed, then waits one more frame before registering.
    /// </summary>
    private static IEnumerator SafeSetup(EnemyBangDirector director, MethodInfo setupSingleMethod, FieldInfo setupField)
    {
        while (director != null && (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated || EnemyDirector.instance == null))
        {
            yield return new WaitForSeconds(0.1f);
        }
        if (director == null) yield break;
        yield return null;

        // Snapshot the spawned enemies before registering any of them.
        List<EnemyParent> spawnedSnapshot = new List<EnemyParent>();
        EnemyDirector enemyDirector = EnemyDirector.instance;
        // If reading the spawned list fails, the warning is logged and setup goes on with whatever
        // was collected, possibly nothing.
        if (enemyDirector != null && EnemiesSpawnedField != null)
        {
            try
            {
                object value = EnemiesSpawnedField.GetValue(enemyDirector);
                IEnumerable enumerable = value as IEnumerable;
                if (enumerable != null)
                {
                    foreach (object entry in enumerable)
                    {
                        EnemyParent enemyParent = entry as EnemyParent;
                        if (enemyParent != null && enemyParent != null) spawnedSnapshot.Add(enemyParent);
                    }
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("RTI null-safe EnemyBangDirector setup could not snapshot EnemyDirector.enemiesSpawned: " + GetInnermostExceptionMessage(exception));
            }
        }

        int registered = 0;
        int skipped = 0;
        // Entries without an EnemyBang and entries whose SetupSingle throws both count as skipped;
        // a throw also logs once for that Banger.
        foreach (EnemyParent spawnedParent in spawnedSnapshot)
        {
            EnemyBang bang = TryResolveBang(spawnedParent);
            if (bang == null)
            {
                skipped++;
                continue;
            }

            try
            {
                setupSingleMethod.Invoke(director, new object[] { bang });
                ClearRegistrationFailure(bang);
                registered++;
            }
            catch (Exception exception)
            {
                skipped++;
                LogRegistrationFailureOnce(bang, GetInnermostExceptionMessage(exception));
            }
        }

        // The director is marked ready even when no Banger was registered. If this write fails,
        // the coroutine ends without the completion log.
        try
        {
            // Mark the director as set up, as native Setup does.
            setupField.SetValue(director, true);
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("RTI null-safe EnemyBangDirector setup could not mark the director as ready: " + GetInnermostExceptionMessage(exception));
            yield break;
        }

        if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
        {
            Plugin.Log.LogInfo("RTI null-safe EnemyBangDirector setup completed:\n  Snapshot entries: " + spawnedSnapshot.Count + "\n  Registered Bangers: " + registered + "\n  Skipped non-Banger or unready entries: " + skipped);
        }

        yield break;
    }

    /// <summary>
    /// The parent's Enemy field may hold a GameObject or a Component, and the EnemyBang is looked
    /// up on that object. Any other value, an unresolved field or a read exception gives null.
    /// </summary>
    private static EnemyBang TryResolveBang(EnemyParent enemyParent)
    {
        if (enemyParent == null) return null;
        object enemyValue = null;
        try
        {
            if (EnemyParentEnemyField != null) enemyValue = EnemyParentEnemyField.GetValue(enemyParent);
        }
        catch
        {
            return null;
        }

        GameObject enemyObject = enemyValue as GameObject;
        if (enemyObject != null) return enemyObject.GetComponent<EnemyBang>();

        Component enemyComponent = enemyValue as Component;
        if (enemyComponent != null) return enemyComponent.GetComponent<EnemyBang>();

        return null;
    }

    /// <summary>
    /// Warns only the first time for each instance ID. The set is emptied once it reaches 256
    /// entries, so an ID can be warned again after that.
    /// </summary>
    private static void LogRegistrationFailureOnce(EnemyBang unit, string reason)
    {
        if (unit == null) return;
        int instanceId;
        try { instanceId = unit.GetInstanceID(); }
        catch { return; }

        bool firstForInstance;
        lock (FailureLogLock)
        {
            if (LoggedRegistrationFailures.Count >= 256) LoggedRegistrationFailures.Clear();
            firstForInstance = LoggedRegistrationFailures.Add(instanceId);
        }

        if (!firstForInstance) return;
        Plugin.Log.LogWarning("RTI could not complete native Banger director registration. The Banger update will remain paused until registration succeeds.\n  Banger instance ID: " + instanceId + "\n  Reason: " + reason);
    }

    /// <summary>
    /// Forgets the instance ID so that a later failure of the same Banger is logged again.
    /// </summary>
    private static void ClearRegistrationFailure(EnemyBang unit)
    {
        if (unit == null) return;
        int instanceId;
        try { instanceId = unit.GetInstanceID(); }
        catch { return; }

        lock (FailureLogLock)
        {
            LoggedRegistrationFailures.Remove(instanceId);
        }
    }

    /// <summary>
    /// Reflection Invoke wraps a thrown exception in TargetInvocationException, so this walks down
    /// to the innermost exception to log the real cause.
    /// </summary>
    private static string GetInnermostExceptionMessage(Exception exception)
    {
        Exception current = exception;
        while (current.InnerException != null) current = current.InnerException;
        return current.Message;
    }
}

// This prefix pauses native EnemyBang.Update while the unit cannot be
// registered with the native director.
[HarmonyPatch(typeof(EnemyBang), "Update")]
internal static class RtiEnemyBangRegistrationUpdatePatch
{
    [HarmonyPrefix]
    private static bool Prefix(EnemyBang __instance)
    {
        if (!RtiEnemyBangDirectorSafeSetupPatch.TryEnsureRegistered(__instance))
        {
            if (RtiEnemyBangDirectorSafeSetupPatch.CanValidateRegistration) return false;
        }
        return true;
    }
}
