/*
 * Finishes removing enemies that carry RtiEnemyDeathOnlyMarker, through two Harmony postfixes.
 * After a Banger's ExplodeRPC, one postfix flags the marker on the enclosing EnemyParent as
 * Detonated. After EnemyParent.Despawn on the host or in singleplayer, the other treats the enemy
 * as dead if it detonated or its reflected private healthCurrent is zero or below, and then hands
 * it to RepoEventExecutor.DestroyOneAndDoneEventEnemyNow. A despawn of a marked enemy that is
 * still alive leaves it in place.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Per-enemy state shared by both patches. Health must be assigned for the despawn postfix to
    /// act. DisplayName and Command are passed to the destroy call, and RemovalStarted stops a
    /// second removal from starting while one is in progress.
    /// </summary>
    internal sealed class RtiEnemyDeathOnlyMarker : MonoBehaviour
    {
        internal EnemyHealth Health;
        internal bool RemovalStarted;
        internal bool Detonated;
        internal string DisplayName = "Enemy";
        internal string Command = "enemy";
    }

    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.Despawn))]
    internal static class RtiEnemyDeathOnlyCleanupPatch
    {
        private static readonly FieldInfo HealthCurrentField = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        /// <summary>
        /// True only when the private field exists and is an int. The postfix does not consult
        /// this: if the field is missing, the ?. read yields null and only a detonation counts as
        /// death.
        /// </summary>
        internal static bool IsAvailable => HealthCurrentField != null && HealthCurrentField.FieldType == typeof(int);

        private static void Postfix(EnemyParent __instance)
        {
            if (__instance == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            var marker = __instance.GetComponent<RtiEnemyDeathOnlyMarker>();
            if (marker == null || marker.RemovalStarted || marker.Health == null) return;
            try
            {
                object currentValue = HealthCurrentField?.GetValue(marker.Health);
                // Example: after a detonation the enemy counts as dead even with health left.
                // Without one, a healthCurrent of 0 counts and 5 does not. A non-int value counts
                // only through Detonated.
                bool enemyIsDead = marker.Detonated || (currentValue is int current && current <= 0);
                if (!enemyIsDead) return;
                marker.RemovalStarted = true;
                // If the destroy call reports failure, RemovalStarted is cleared so a later
                // despawn can retry. The marker != null test uses Unity's null check, because the
                // component may already be destroyed.
                if (!RepoEventExecutor.DestroyOneAndDoneEventEnemyNow(
                        __instance.gameObject,
                        marker.DisplayName,
                        marker.Command,
                        marker.Detonated ? "RTI Banger detonated; native despawn completed" : "RTI enemy killed; native despawn and loot processing completed",
                        out string status) && marker != null) marker.RemovalStarted = false;
                if (Plugin.ExtendedLogging.Value) Plugin.Log.LogInfo("RTI death-only enemy cleanup: " + status);
            }
            catch (Exception error)
            {
                if (marker != null) marker.RemovalStarted = false;
                Plugin.Log.LogError("RTI death-only enemy cleanup failed: " + error);
            }
        }
    }

    [HarmonyPatch(typeof(EnemyBang), nameof(EnemyBang.ExplodeRPC))]
    internal static class RtiBangerDetonationCleanupPatch
    {
        /// <summary>
        /// __0 is the RPC's PhotonMessageInfo, and SemiFunc.MasterOnlyRPC must accept it along with
        /// the host check. The marker is looked up on the parent EnemyParent, not on the EnemyBang
        /// object. Detonated is not set once removal has started.
        /// </summary>
        private static void Postfix(EnemyBang __instance, global::Photon.Pun.PhotonMessageInfo __0)
        {
            if (__instance == null || !SemiFunc.IsMasterClientOrSingleplayer()
                || !SemiFunc.MasterOnlyRPC(__0)) return;
            EnemyParent parent = __instance.GetComponentInParent<EnemyParent>();
            if (parent == null) return;
            var marker = parent.GetComponent<RtiEnemyDeathOnlyMarker>();
            if (marker != null && !marker.RemovalStarted) marker.Detonated = true;
        }
    }

}
