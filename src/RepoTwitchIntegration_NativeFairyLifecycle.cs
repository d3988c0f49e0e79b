/*
 * Counts down a lifetime for a fairy's zero-gravity effect object, then removes its
 * presentation-only zero-gravity registration and destroys it. Destruction from any cause also
 * clears the active fairy session entry, and a Harmony prefix skips SemiAffectZeroGravity.Update
 * for components that RtiFairyManager marks as skippable.
 */
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Photon.Pun;

namespace RepoTwitchIntegration
{
    internal sealed class RtiNativeFairyLifetimeController : MonoBehaviour
    {
        /// <summary>
        /// Absolute deadline on the Time.time clock, not a remaining duration.
        /// </summary>
        private float destroyAtTime;
        private string user = "";
        private string triggerId = "";
        private string source = "";
        private string activeSessionKey = "";

        public void Initialize(float cleanupDelaySeconds, string viewerName, string triggerIdentifier, string triggerSource, string sessionKey = "")
        {
            // The delay is clamped to at least one second, so a delay of 0.2 gives a deadline of
            // Time.time + 1.
            destroyAtTime = Time.time + Math.Max(1.0f, cleanupDelaySeconds);
            user = viewerName ?? "";
            triggerId = triggerIdentifier ?? "";
            source = triggerSource ?? "";
            activeSessionKey = sessionKey ?? "";
        }

        /// <summary>
        /// Restarts the deadline and replaces the log labels but keeps the session key set by
        /// Initialize.
        /// </summary>
        public void Refresh(float cleanupDelaySeconds, string viewerName, string triggerIdentifier, string triggerSource)
        {
            destroyAtTime = Time.time + Math.Max(1.0f, cleanupDelaySeconds);
            user = viewerName ?? "";
            triggerId = triggerIdentifier ?? "";
            source = triggerSource ?? "";
        }

        private void Update()
        {
            if (Time.time < destroyAtTime)
            {
                return;
            }

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Fairy native Zero Gravity Staff affect cleanup timer elapsed.\n" +
                    "  User: " + user + "\n" +
                    "  Trigger ID: " + triggerId + "\n" +
                    "  Source: " + source);
            }

            RtiFairyManager.UnregisterPresentationOnlyZeroGravityComponents(gameObject);
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Unregistering here too covers destruction that doesn't come from the timer in
            // Update.
            RtiFairyManager.UnregisterPresentationOnlyZeroGravityComponents(gameObject);
            RtiFairyManager.UnregisterActiveFairySession(activeSessionKey, gameObject);
        }
    }

    [HarmonyPatch(typeof(SemiAffectZeroGravity), "Update")]
    internal static class RtiFairyPresentationOnlyZeroGravityUpdatePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(SemiAffectZeroGravity __instance)
        {
            // A false result from a Harmony prefix skips the original Update.
            return !RtiFairyManager.ShouldSkipPresentationOnlyZeroGravityUpdate(__instance);
        }
    }
}
