/*
 * Marks a spawned EnemyShadow as retiring and keeps it passive through Harmony patches that
 * resolve the type by name. Register finds the component, records it by instance ID in a
 * lock-guarded dictionary, attaches a marker that removes the entry when destroyed, and clears its
 * target fields. While an instance is retiring, its target update and tell methods are skipped,
 * UpdateState runs only for arguments naming Despawn, and Update/LateUpdate postfixes clear the
 * targets again. IsRetiring also drops stale entries whose stored component was destroyed or no
 * longer matches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RepoTwitchIntegration
{
    internal static class RtiHuntedLoomRetirementRegistry
    {
        /// <summary>
        /// Every read and write of RetiringEnemyShadows happens inside a lock on this object.
        /// </summary>
        private static readonly object LockObject = new object();
        /// <summary>
        /// Stores the component as well as its ID, so IsRetiring can spot an entry whose object was
        /// destroyed or differs from the queried one.
        /// </summary>
        private static readonly Dictionary<int, Component> RetiringEnemyShadows = new Dictionary<int, Component>();

        /// <summary>
        /// Lives on the shadow's GameObject and ties the dictionary entry's lifetime to that
        /// object.
        /// </summary>
        private sealed class RtiHuntedLoomRetirementMarker : MonoBehaviour
        {
            public int EnemyShadowInstanceId { get; set; }

            private void OnDestroy()
            {
                Unregister(EnemyShadowInstanceId);
            }
        }

        /// <summary>
        /// Returns false with a reason in report when the object is null or holds no EnemyShadow.
        /// Registering again overwrites the entry and reuses the existing marker.
        /// </summary>
        public static bool Register(GameObject spawnedObject, out string report)
        {
            report = "";

            if (spawnedObject == null)
            {
                report = "Spawned object was null.";
                return false;
            }

            Component enemyShadow = FindEnemyShadow(spawnedObject);
            if (enemyShadow == null)
            {
                report = "EnemyShadow component was not found.";
                return false;
            }

            int instanceId = enemyShadow.GetInstanceID();

            lock (LockObject)
            {
                // Indexer assignment, so a duplicate registration replaces the entry instead of
                // throwing.
                RetiringEnemyShadows[instanceId] = enemyShadow;
            }

            // Reusing an existing marker keeps one marker per shadow, so only one OnDestroy
            // unregisters the ID.
            RtiHuntedLoomRetirementMarker marker = enemyShadow.gameObject.GetComponent<RtiHuntedLoomRetirementMarker>();
            if (marker == null)
            {
                marker = enemyShadow.gameObject.AddComponent<RtiHuntedLoomRetirementMarker>();
            }

            marker.EnemyShadowInstanceId = instanceId;

            // Clears targets now rather than waiting for the next Update or LateUpdate postfix.
            ClearTargets(enemyShadow);

            report = "Registered EnemyShadow instance " + instanceId + " as a retiring Hunted Loom.";
            return true;
        }

        public static bool IsRetiring(object instance)
        {
            Component component = instance as Component;
            // The object cast catches non-Component or null input; Unity's overloaded comparison
            // then catches destroyed components.
            if ((object)component == null || component == null)
            {
                return false;
            }

            int instanceId = component.GetInstanceID();

            lock (LockObject)
            {
                if (!RetiringEnemyShadows.TryGetValue(instanceId, out Component stored))
                {
                    return false;
                }

                // Stale entries are removed lazily here, so a destroyed or mismatched shadow stops
                // counting as retiring.
                if (stored == null || stored != component)
                {
                    RetiringEnemyShadows.Remove(instanceId);
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Instances that are not retiring pass through unchanged. For retiring ones, the call is
        /// allowed if any argument's ToString contains "despawn" in any letter case.
        /// </summary>
        public static bool ShouldAllowStateTransition(object instance, object[] args)
        {
            if (!IsRetiring(instance))
            {
                return true;
            }

            // Keep only a "Despawn" state alive and suppress every other state.
            if (args == null || args.Length == 0)
            {
                return false;
            }

            foreach (object argument in args)
            {
                // A null argument becomes an empty string and can never match.
                string stateName = argument == null ? "" : argument.ToString() ?? "";
                if (stateName.IndexOf("Despawn", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        public static void MaintainRetirement(object instance)
        {
            if (!IsRetiring(instance))
            {
                return;
            }

            // Reapplied on every call, so targets written by the original method do not survive
            // it.
            ClearTargets(instance);
        }

        private static void Unregister(int enemyShadowInstanceId)
        {
            // Zero is the property's default, so a marker destroyed before its ID was set removes
            // nothing.
            if (enemyShadowInstanceId == 0)
            {
                return;
            }

            lock (LockObject)
            {
                RetiringEnemyShadows.Remove(enemyShadowInstanceId);
            }
        }

        /// <summary>
        /// Searches children first, then parents, including inactive objects, and returns the first
        /// match. It matches on the type's Name or FullName ignoring case, so only a type named
        /// EnemyShadow qualifies.
        /// </summary>
        private static Component FindEnemyShadow(GameObject spawnedObject)
        {
            if (spawnedObject == null)
            {
                return null;
            }

            Component[] components = spawnedObject.GetComponentsInChildren<Component>(true);
            foreach (Component component in components)
            {
                if (component == null)
                {
                    continue;
                }

                Type type = component.GetType();

                if (string.Equals(type.Name, "EnemyShadow", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(type.FullName, "EnemyShadow", StringComparison.OrdinalIgnoreCase))
                {
                    return component;
                }
            }

            components = spawnedObject.GetComponentsInParent<Component>(true);
            foreach (Component component in components)
            {
                if (component == null)
                {
                    continue;
                }

                Type type = component.GetType();

                if (string.Equals(type.Name, "EnemyShadow", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(type.FullName, "EnemyShadow", StringComparison.OrdinalIgnoreCase))
                {
                    return component;
                }
            }

            return null;
        }

        /// <summary>
        /// The boolean results are discarded; a missing or unwritable member leaves that target
        /// unchanged.
        /// </summary>
        private static void ClearTargets(object enemyShadow)
        {
            TrySetMemberValue(enemyShadow, "playerTarget", null);
            TrySetMemberValue(enemyShadow, "playerTargetPrevious", null);
        }

        /// <summary>
        /// Starts at the runtime type. At each level it checks the field first, then a writable
        /// property, and the first member found decides the outcome. A throwing setter returns
        /// false without trying base types, and static members are set with a null target.
        /// </summary>
        private static bool TrySetMemberValue(object target, string memberName, object value)
        {
            if (target == null || string.IsNullOrWhiteSpace(memberName))
            {
                return false;
            }

            Type type = target.GetType();
            while (type != null)
            {
                FieldInfo field = type.GetField(
                    memberName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

                if (field != null)
                {
                    try
                    {
                        field.SetValue(field.IsStatic ? null : target, value);
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }

                PropertyInfo property = type.GetProperty(
                    memberName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

                if (property != null && property.CanWrite)
                {
                    try
                    {
                        MethodInfo setter = property.GetSetMethod(true);
                        property.SetValue(setter != null && setter.IsStatic ? null : target, value);
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }

                // GetField and GetProperty do not return private members declared on base classes,
                // so each base type is searched in turn.
                type = type.BaseType;
            }

            return false;
        }
    }

    [HarmonyPatch]
    internal static class RtiHuntedLoomRetirementTargetPatch
    {
        /// <summary>
        /// Yields nothing when EnemyShadow cannot be resolved. Otherwise yields every instance
        /// method, including each overload, named UpdatePlayerTarget or PlayerTargetTell, ignoring
        /// case.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            Type enemyShadowType = AccessTools.TypeByName("EnemyShadow");
            if (enemyShadowType == null)
            {
                yield break;
            }

            MethodInfo[] methods = enemyShadowType.GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            foreach (MethodInfo method in methods)
            {
                if (method == null)
                {
                    continue;
                }

                if (string.Equals(method.Name, "UpdatePlayerTarget", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(method.Name, "PlayerTargetTell", StringComparison.OrdinalIgnoreCase))
                {
                    yield return method;
                }
            }
        }

        /// <summary>
        /// Returning false skips the original, so a retiring shadow never picks or signals a
        /// target.
        /// </summary>
        private static bool Prefix(object __instance)
        {
            return !RtiHuntedLoomRetirementRegistry.IsRetiring(__instance);
        }
    }

    [HarmonyPatch]
    internal static class RtiHuntedLoomRetirementStatePatch
    {
        /// <summary>
        /// Every overload named UpdateState is patched, so all state-change entry points go through
        /// the Despawn filter.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            Type enemyShadowType = AccessTools.TypeByName("EnemyShadow");
            if (enemyShadowType == null)
            {
                yield break;
            }

            MethodInfo[] methods = enemyShadowType.GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            foreach (MethodInfo method in methods)
            {
                if (method != null && string.Equals(method.Name, "UpdateState", StringComparison.OrdinalIgnoreCase))
                {
                    yield return method;
                }
            }
        }

        /// <summary>
        /// __args holds the original call's arguments, which the registry inspects for a Despawn
        /// state.
        /// </summary>
        private static bool Prefix(object __instance, object[] __args)
        {
            return RtiHuntedLoomRetirementRegistry.ShouldAllowStateTransition(__instance, __args);
        }
    }

    [HarmonyPatch]
    internal static class RtiHuntedLoomRetirementMaintenancePatch
    {
        /// <summary>
        /// Each name is looked up through AccessTools.Method; a name it cannot find is skipped, so
        /// anywhere from zero to two methods are patched.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            Type enemyShadowType = AccessTools.TypeByName("EnemyShadow");
            if (enemyShadowType == null)
            {
                yield break;
            }

            System.Collections.Generic.List<MethodInfo> methods = new List<MethodInfo>();

            string[] methodNames = new[]
            {
                "Update",
                "LateUpdate"
            };

            foreach (string methodName in methodNames)
            {
                MethodInfo directMethod = AccessTools.Method(enemyShadowType, methodName);
                if (directMethod != null)
                {
                    methods.Add(directMethod);
                }
            }

            foreach (MethodInfo method in methods)
            {
                yield return method;
            }
        }

        /// <summary>
        /// Runs after the original each frame, clearing any target it set during that update.
        /// </summary>
        private static void Postfix(object __instance)
        {
            RtiHuntedLoomRetirementRegistry.MaintainRetirement(__instance);
        }
    }
}
