/*
 * Supplies helper behaviours and utilities for the event executor: per-object MonoBehaviours that
 * keep event items interactable, break event valuables once they reach extraction, and tumble the
 * local player on contact, plus a per-frame driver for rubber duck effects. A Harmony prefix swaps
 * the gnome director's setup coroutine for one that waits for level generation, copies the
 * spawned-enemy list and registers each gnome individually, and the same class can register a
 * single gnome after the fact. A reflection cache resolves fields or properties by name once per
 * type and member, then reads or writes them with value conversion.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoTwitchIntegration
{
    public static partial class RepoEventExecutor
    {
        private sealed partial class RtiEventObjectHostInteractionEnforcer : MonoBehaviour
        {
            /// <summary>
            /// Schedules the next refresh first, then re-applies the options for the time left plus
            /// half a second, never less than one second; with expireAtTime 20 and Time.time 10
            /// that is 10.5, with expireAtTime 10 and Time.time 9.8 the 0.7 is raised to 1.
            /// </summary>
            private void Refresh()
            {
                nextRefreshTime = Time.time + refreshIntervalSeconds;
                EnforceEventItemInteractionOptions(gameObject, grabbable, equippable, Math.Max(1f, expireAtTime - Time.time + 0.5f), nativeToggleReady: true);
            }
            /// <summary>
            /// Each instance starts from the shared interval constant.
            /// </summary>
            private float refreshIntervalSeconds = EventObjectInteractionEnforcerRefreshSeconds;
        }
        /// <summary>
        /// Polls every frame on the host or in singleplayer until the event valuable shows up in
        /// the extraction haul list, then starts the break routine once, passing along the
        /// colliding extraction name.
        /// </summary>
        private sealed class RtiEventValuableExtractionBreakController : MonoBehaviour
        {
            /// <summary>
            /// Latch that keeps the break routine from starting more than once for this component.
            /// </summary>
            private bool breakTriggered;
            private EventDefinition eventDefinition;
            private TriggerResult result;
            private string eventName = "";
            private string assetName = "";
            private string user = "";
            private string triggerId = "";
            /// <summary>
            /// Copies identifying strings up front, falling back to "Event" or empty text when the
            /// source objects are null, so the routine gets values even after the sources change or
            /// go away.
            /// </summary>
            public void Initialize(EventDefinition sourceEventDefinition, TriggerResult sourceResult)
            {
                eventDefinition = sourceEventDefinition;
                result = sourceResult;
                eventName = sourceEventDefinition == null ? "Event" : sourceEventDefinition.Name;
                assetName = sourceEventDefinition == null ? "" : sourceEventDefinition.AssetName;
                user = sourceResult == null ? "" : sourceResult.User;
                triggerId = sourceResult == null ? "" : sourceResult.TriggerId;
            }
            /// <summary>
            /// A throwing check counts as host, so detection keeps running instead of stopping for
            /// good.
            /// </summary>
            private static bool IsHostOrSingleplayer()
            {
                try { return SemiFunc.IsMasterClientOrSingleplayer(); } catch { return true; }
            }
            private void Update()
            {
                if (breakTriggered || !IsHostOrSingleplayer() || gameObject == null)
                    return;
                string extractionCollider;
                if (!RepoEventExecutor.IsEventValuableInsideExtractionHaulList(gameObject, out extractionCollider))
                    return;
                // Set before the routine starts so the next frame's Update returns at once even
                // while the routine is still running.
                breakTriggered = true;
                MainThreadDispatcher.StartRoutine(RepoEventExecutor.BreakEventValuableFromExtractionRoutine(gameObject, eventDefinition, result, eventName, assetName, user, triggerId, extractionCollider));
            }
        }
        /// <summary>
        /// Tumbles the local player when their own avatar touches this object, through either a
        /// physical collision or a trigger, at most once per cooldown window.
        /// </summary>
        private sealed class RtiEventObjectPlayerCollisionTumbleController : MonoBehaviour
        {
            /// <summary>
            /// A tumble at Time.time 5.0 blocks further tumbles until 5.75.
            /// </summary>
            private const float CollisionCooldownSeconds = 0.75f;
            private string eventName = "event object";
            private float nextAllowedTumbleTime;
            public void Initialize(string sourceEventName)
            {
                eventName = string.IsNullOrWhiteSpace(sourceEventName) ? "event object" : sourceEventName;
            }
            private void OnCollisionEnter(Collision collision)
            {
                if (collision == null)
                    return;
                TryTumbleFromCollider(collision.collider);
            }
            private void OnTriggerEnter(Collider other)
            {
                TryTumbleFromCollider(other);
            }
            /// <summary>
            /// Only the avatar matching PlayerAvatar.instance counts, compared by instance ID, so
            /// each client reacts only to its own player touching the object.
            /// </summary>
            private void TryTumbleFromCollider(Collider other)
            {
                if (other == null || Time.time < nextAllowedTumbleTime)
                    return;
                PlayerAvatar localAvatar = PlayerAvatar.instance;
                if (localAvatar == null)
                    return;
                PlayerAvatar touchedAvatar = other.GetComponentInParent<PlayerAvatar>();
                if (touchedAvatar == null || touchedAvatar.GetInstanceID() != localAvatar.GetInstanceID())
                    return;
                // Push direction points from the object to the player.
                Vector3 direction = localAvatar.transform.position - transform.position;
                // Below 0.01 squared (0.1 units apart) normalizing would give a near-zero or
                // unstable vector, so the player's facing is used instead.
                if (direction.sqrMagnitude < 0.01f)
                    direction = localAvatar.transform.forward;
                nextAllowedTumbleTime = Time.time + CollisionCooldownSeconds;
                RtiPlayerEffectManager.ForceLocalPlayerTumbleFromExternal(direction.normalized, 0.9f, eventName + " collision");
            }
        }

        /// <summary>
        /// Holds the state of one active rubber duck effect; only NextTickTime can change after
        /// construction, and a blank name becomes "Rubber Duck".
        /// </summary>
        private sealed class RtiRubberDuckEffectRecord
        {
            public RtiRubberDuckEffectRecord(GameObject spawnedObject, Rigidbody rigidbody, float endTime, float minimumVelocity, float nextTickTime, string objectName)
            {
                SpawnedObject = spawnedObject;
                Rigidbody = rigidbody;
                EndTime = endTime;
                MinimumVelocity = minimumVelocity;
                NextTickTime = nextTickTime;
                ObjectName = string.IsNullOrWhiteSpace(objectName) ? "Rubber Duck" : objectName;
            }

            public GameObject SpawnedObject { get; private set; }
            public Rigidbody Rigidbody { get; private set; }
            public float EndTime { get; private set; }
            public float MinimumVelocity { get; private set; }
            public float NextTickTime { get; set; }
            public string ObjectName { get; private set; }
        }

        /// <summary>
        /// Calls the shared rubber duck update once per frame while this component is active.
        /// </summary>
        private sealed class RtiRubberDuckEffectRuntime : MonoBehaviour
        {
            private void Update()
            {
                RepoEventExecutor.UpdateActiveRubberDuckEffects();
            }
        }
    }

    /// <summary>
    /// Replaces EnemyGnomeDirector.Setup with a coroutine that registers gnomes one at a time and
    /// skips entries it cannot resolve; the reflected members are looked up once when the class is
    /// initialized.
    /// </summary>
    [HarmonyPatch(typeof(EnemyGnomeDirector), "Setup")]
    internal static class RtiEnemyGnomeDirectorSafeSetupPatch
    {
        private static readonly MethodInfo SetupSingleMethod = AccessTools.Method(
            typeof(EnemyGnomeDirector),
            "SetupSingle",
            new[] { typeof(EnemyGnome) });

        private static readonly FieldInfo SetupField = AccessTools.Field(typeof(EnemyGnomeDirector), "setup");
        private static readonly FieldInfo EnemiesSpawnedField = AccessTools.Field(typeof(EnemyDirector), "enemiesSpawned");
        private static readonly FieldInfo EnemyParentEnemyField = AccessTools.Field(typeof(EnemyParent), "Enemy");
        private static readonly FieldInfo DestinationsField = AccessTools.Field(typeof(EnemyGnomeDirector), "destinations");
        private static readonly FieldInfo DirectorIndexField = AccessTools.Field(typeof(EnemyGnome), "directorIndex");

        /// <summary>
        /// Returning false skips the native Setup and hands Unity the replacement coroutine through
        /// __result; if SetupSingle or the setup field did not resolve it returns true and the
        /// native coroutine runs.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(EnemyGnomeDirector __instance, ref IEnumerator __result)
        {
            MethodInfo setupSingleMethod = SetupSingleMethod;
            FieldInfo setupField = SetupField;

            if (__instance == null || setupSingleMethod == null || setupField == null)
            {
                Plugin.Log.LogWarning(
                    "RTI could not install the null-safe EnemyGnomeDirector setup coroutine because SetupSingle or setup could not be resolved. The native setup coroutine will run unchanged.");
                return true;
            }

            __result = SafeSetup(__instance, setupSingleMethod, setupField);
            return false;
        }

        /// <summary>
        /// Makes sure a gnome is in director.gnomes, calling SetupSingle only when it is absent,
        /// then gives it a matching destination slot and stores its list index in directorIndex;
        /// returns false on a null unit, missing director or members, or any reflection failure.
        /// </summary>
        internal static bool TryEnsureRegistered(EnemyGnome unit)
        {
            if (unit == null)
                return false;

            EnemyGnomeDirector director = EnemyGnomeDirector.instance;
            MethodInfo setupSingleMethod = SetupSingleMethod;
            FieldInfo destinationsField = DestinationsField;
            FieldInfo directorIndexField = DirectorIndexField;
            if (director == null || setupSingleMethod == null || destinationsField == null || directorIndexField == null)
                return false;

            try
            {
                List<EnemyGnome> gnomes = director.gnomes;
                int index = gnomes.IndexOf(unit);
                if (index < 0)
                {
                    setupSingleMethod.Invoke(director, new object[] { unit });
                    index = gnomes.IndexOf(unit);
                }

                if (index < 0)
                    return false;

                object destinations = destinationsField.GetValue(director);
                IList destinationList = destinations as IList;
                if (destinationList == null)
                    return false;

                // Pads destinations with Vector3.zero up to the index; a gnome at index 3 with two
                // destinations adds two entries, bringing the count to four.
                while (destinationList.Count <= index)
                    destinationList.Add(Vector3.zero);

                directorIndexField.SetValue(unit, index);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Polls every 0.1 seconds until the level is generated and EnemyDirector exists, stopping
        /// quietly if the director is destroyed during the wait.
        /// </summary>
        private static IEnumerator SafeSetup(EnemyGnomeDirector director, MethodInfo setupSingleMethod, FieldInfo setupField)
        {
            while (director != null && (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated || EnemyDirector.instance == null))
                yield return new WaitForSeconds(0.1f);

            if (director == null)
                yield break;

            // Waits one more frame after the level is ready before reading the spawned enemies.
            yield return null;

            // Enemies are copied into this local list first, so the registration loop walks the
            // copy and not the live collection.
            List<EnemyParent> spawnedEnemies = new List<EnemyParent>();
            EnemyDirector enemyDirector = EnemyDirector.instance;
            if (enemyDirector != null && EnemiesSpawnedField != null)
            {
                try
                {
                    object value = EnemiesSpawnedField.GetValue(enemyDirector);
                    IEnumerable enumerable = value as IEnumerable;
                    if (enumerable != null)
                    {
                        foreach (object item in enumerable)
                        {
                            EnemyParent enemyParent = item as EnemyParent;
                            if (enemyParent != null && enemyParent != null)
                                spawnedEnemies.Add(enemyParent);
                        }
                    }
                }
                catch (Exception collectionException)
                {
                    Plugin.Log.LogWarning("RTI null-safe EnemyGnomeDirector setup could not snapshot EnemyDirector.enemiesSpawned: " + GetInnermostExceptionMessage(collectionException));
                }
            }

            // Every snapshot entry ends up counted exactly once, as registered or skipped.
            int registeredCount = 0;
            int skippedCount = 0;
            // A gnome that fails SetupSingle is skipped without stopping the rest of the loop.
            foreach (EnemyParent enemyParent in spawnedEnemies)
            {
                EnemyGnome gnome = TryResolveGnome(enemyParent);
                if (gnome == null)
                {
                    skippedCount++;
                    continue;
                }

                try
                {
                    setupSingleMethod.Invoke(director, new object[] { gnome });
                    registeredCount++;
                }
                catch (Exception setupException)
                {
                    skippedCount++;
                    if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                        Plugin.Log.LogWarning("RTI null-safe EnemyGnomeDirector setup could not register one Gnome: " + GetInnermostExceptionMessage(setupException));
                }
            }

            // The director is marked ready even if some gnomes were skipped; if that write fails,
            // the coroutine ends before the summary log.
            try
            {
                setupField.SetValue(director, true);
            }
            catch (Exception setupFieldException)
            {
                Plugin.Log.LogWarning("RTI null-safe EnemyGnomeDirector setup could not mark the director as ready: " + GetInnermostExceptionMessage(setupFieldException));
                yield break;
            }

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI null-safe EnemyGnomeDirector setup completed:\n" +
                    "  Snapshot entries: " + spawnedEnemies.Count + "\n" +
                    "  Registered Gnomes: " + registeredCount + "\n" +
                    "  Skipped invalid entries: " + skippedCount);
            }
        }

        /// <summary>
        /// The Enemy field is read by reflection and may hold a GameObject or a Component; either
        /// way the EnemyGnome is looked up on that object, and anything else, including a read
        /// failure, yields null.
        /// </summary>
        private static EnemyGnome TryResolveGnome(EnemyParent enemyParent)
        {
            if (enemyParent == null)
                return null;

            object enemyValue = null;
            try
            {
                if (EnemyParentEnemyField != null)
                    enemyValue = EnemyParentEnemyField.GetValue(enemyParent);
            }
            catch
            {
                return null;
            }

            GameObject enemyObject = enemyValue as GameObject;
            if (enemyObject != null)
                return enemyObject.GetComponent<EnemyGnome>();

            Component enemyComponent = enemyValue as Component;
            if (enemyComponent != null)
                return enemyComponent.GetComponent<EnemyGnome>();

            return null;
        }

        /// <summary>
        /// MethodInfo.Invoke wraps thrown errors in TargetInvocationException, so the chain is
        /// walked to log the message of the error that actually occurred.
        /// </summary>
        private static string GetInnermostExceptionMessage(Exception exception)
        {
            Exception current = exception;
            while (current.InnerException != null)
                current = current.InnerException;
            return current.Message;
        }
    }
}

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Reads and writes members by name through reflection, resolving each type and name pair once
    /// and caching the result, including misses.
    /// </summary>
    internal static class RtiRuntimeMemberAccessorCache
    {
        /// <summary>
        /// Exactly one of Field, Property or Missing is set by ResolveAccessor.
        /// </summary>
        private sealed class RuntimeMemberAccessor
        {
            public FieldInfo Field { get; set; }
            public PropertyInfo Property { get; set; }
            public bool Missing { get; set; }
        }

        /// <summary>
        /// Ordinal keys make member names case-sensitive; GetOrAdd on the concurrent dictionary may
        /// run the resolver more than once under contention, but only one accessor is stored per
        /// key.
        /// </summary>
        private static readonly ConcurrentDictionary<string, RuntimeMemberAccessor> Accessors =
            new ConcurrentDictionary<string, RuntimeMemberAccessor>(StringComparer.Ordinal);

        /// <summary>
        /// Returns null for a null target, blank name, missing or unreadable member, or any
        /// exception during the read, so callers cannot tell a null value apart from a failure;
        /// static members are read with a null target.
        /// </summary>
        public static object GetValue(object target, string memberName)
        {
            if (target == null || string.IsNullOrWhiteSpace(memberName))
                return null;

            RuntimeMemberAccessor accessor = GetAccessor(target.GetType(), memberName);
            if (accessor.Missing)
                return null;

            try
            {
                if (accessor.Field != null)
                    return accessor.Field.GetValue(accessor.Field.IsStatic ? null : target);

                if (accessor.Property != null && accessor.Property.CanRead)
                {
                    MethodInfo getMethod = accessor.Property.GetGetMethod(true);
                    return accessor.Property.GetValue(getMethod != null && getMethod.IsStatic ? null : target, null);
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// On failure report holds a short reason or the exception message; on success it stays
        /// empty.
        /// </summary>
        public static bool TrySetValue(object target, string memberName, object value, out string report)
        {
            report = "";
            if (target == null)
            {
                report = "Target was null.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(memberName))
            {
                report = "Member name was blank.";
                return false;
            }

            RuntimeMemberAccessor accessor = GetAccessor(target.GetType(), memberName);
            if (accessor.Missing)
            {
                report = "Member was not found.";
                return false;
            }

            try
            {
                if (accessor.Field != null)
                {
                    accessor.Field.SetValue(accessor.Field.IsStatic ? null : target, ConvertValue(value, accessor.Field.FieldType));
                    return true;
                }

                // A property without a setter falls through to the "not writable" report.
                if (accessor.Property != null && accessor.Property.CanWrite)
                {
                    MethodInfo setMethod = accessor.Property.GetSetMethod(true);
                    accessor.Property.SetValue(setMethod != null && setMethod.IsStatic ? null : target, ConvertValue(value, accessor.Property.PropertyType), null);
                    return true;
                }
            }
            catch (Exception ex)
            {
                report = ex.Message;
                return false;
            }

            report = "Member was not writable.";
            return false;
        }

        /// <summary>
        /// The key leads with the assembly-qualified type name, so same-named types from different
        /// assemblies get separate cache entries.
        /// </summary>
        private static RuntimeMemberAccessor GetAccessor(Type type, string memberName)
        {
            string key = (type.AssemblyQualifiedName ?? type.FullName ?? type.Name) + "|" + memberName;
            return Accessors.GetOrAdd(key, _ => ResolveAccessor(type, memberName));
        }

        /// <summary>
        /// Walks from the most derived type to its bases, checking for a field before a property at
        /// each level; the first match wins, and a miss is cached as Missing so later calls skip
        /// the scan.
        /// </summary>
        private static RuntimeMemberAccessor ResolveAccessor(Type type, string memberName)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type current = type; current != null; current = current.BaseType)
            {
                FieldInfo field = current.GetField(memberName, flags);
                if (field != null)
                    return new RuntimeMemberAccessor { Field = field };

                PropertyInfo property = current.GetProperty(memberName, flags);
                if (property != null)
                    return new RuntimeMemberAccessor { Property = property };
            }

            return new RuntimeMemberAccessor { Missing = true };
        }

        /// <summary>
        /// Null becomes the type's default, so null written to an int stores 0; enum targets parse
        /// strings case-insensitively ("red" matches Red) or convert numbers through Int32; other
        /// values go through Convert.ChangeType with invariant culture, so "1.5" becomes 1.5f on
        /// any system locale.
        /// </summary>
        private static object ConvertValue(object value, Type targetType)
        {
            if (value == null)
                return targetType.IsValueType ? Activator.CreateInstance(targetType) : null;
            if (targetType.IsAssignableFrom(value.GetType()))
                return value;
            if (targetType.IsEnum)
            {
                string text = value as string;
                if (text != null)
                    return Enum.Parse(targetType, text, true);
                return Enum.ToObject(targetType, Convert.ToInt32(value));
            }

            return Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
        }
    }
}
