/*
 * Hooks every method on the game's StaticGrabObject type, found by name at runtime, whose name
 * suggests interaction. After each call it forwards the instance's GameObject and method name to
 * RtiVanPlaqueManager.TryOpenPlaqueLinkFromNativeInteraction. If the type is absent, nothing is
 * patched.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RepoTwitchIntegration;

[HarmonyPatch]
internal static class RtiVanPlaqueStaticGrabObjectInteractionPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        Type staticGrabObjectType = AccessTools.TypeByName("StaticGrabObject");
        if (staticGrabObjectType == null)
        {
            yield break;
        }

        MethodInfo[] methods = staticGrabObjectType.GetMethods(
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        foreach (MethodInfo method in methods)
        {
            // IsSpecialName drops property and event accessors such as get_ and set_ methods.
            if (method == null || method.IsSpecialName)
            {
                continue;
            }

            if (!ShouldPatchMethod(method.Name))
            {
                continue;
            }

            yield return method;
        }
    }

    private static bool ShouldPatchMethod(string methodName)
    {
        if (string.IsNullOrWhiteSpace(methodName))
        {
            return false;
        }

        string lower = methodName.ToLowerInvariant();

        // Unity lifecycle and physics callbacks are excluded even when their names would match
        // below.
        if (lower == "awake" ||
            lower == "start" ||
            lower == "update" ||
            lower == "fixedupdate" ||
            lower == "lateupdate" ||
            lower == "onenable" ||
            lower == "ondisable" ||
            lower == "ondestroy" ||
            lower.StartsWith("ontrigger", StringComparison.OrdinalIgnoreCase) ||
            lower.StartsWith("oncollision", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Substring matching: "GrabStart" or "UseItem" qualify, and so does any name containing
        // "use", such as "Pause".
        return lower.Contains("grab") ||
               lower.Contains("interact") ||
               lower.Contains("press") ||
               lower.Contains("click") ||
               lower.Contains("use") ||
               lower.Contains("activate");
    }

    private static void Postfix(object __instance, MethodBase __originalMethod)
    {
        // Non-Component instances and destroyed components stop here.
        Component component = __instance as Component;
        if (component == null || component.gameObject == null)
        {
            return;
        }

        string methodName = __originalMethod == null ? "unknown" : __originalMethod.Name;
        RtiVanPlaqueManager.TryOpenPlaqueLinkFromNativeInteraction(
            component.gameObject,
            "StaticGrabObject." + methodName);
    }
}
