/*
 * Postfixes the game's TruckScreenText.Start, looked up by name, and passes each started instance
 * to RtiVanPlaqueManager.EnsureSpawnedFromTruckScreenText. If the type or method is absent, no
 * patch is applied.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace RepoTwitchIntegration;

[HarmonyPatch]
internal static class RtiVanPlaqueTruckScreenTextStartPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        Type type = AccessTools.TypeByName("TruckScreenText");
        if (type == null)
        {
            yield break;
        }

        MethodInfo method = AccessTools.Method(type, "Start");
        if (method != null)
        {
            yield return method;
        }
    }

    private static void Postfix(object __instance)
    {
        RtiVanPlaqueManager.EnsureSpawnedFromTruckScreenText(__instance, "TruckScreenText.Start");
    }
}
