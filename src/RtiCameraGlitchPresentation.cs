/*
 * Finds the game's CameraGlitch type by name at runtime and invokes PlayUpgrade on its static
 * Instance, at most once per 0.2 seconds of game time. A missing type, instance or method makes
 * the call quietly do nothing, and errors are only logged when extended logging is on.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RepoTwitchIntegration
{
    internal static class RtiCameraGlitchPresentation
    {
        private const float UpgradeBurstCooldownSeconds = 0.2f;
        /// <summary>
        /// Static and shared by all callers; it starts at zero, so the first call is never
        /// throttled.
        /// </summary>
        private static float nextUpgradeBurstTime;

        /// <summary>
        /// The three string arguments only feed the log message.
        /// </summary>
        public static void PlayUpgradeBurst(string effectKey, string triggerId, string source)
        {
            try
            {
                Type cameraGlitchType = AccessTools.TypeByName("CameraGlitch");
                if (cameraGlitchType == null)
                {
                    return;
                }

                FieldInfo instanceField = AccessTools.Field(cameraGlitchType, "Instance");
                object instance = instanceField == null ? null : instanceField.GetValue(null);

                if (instance == null)
                {
                    return;
                }

                MethodInfo playUpgradeMethod = AccessTools.Method(cameraGlitchType, "PlayUpgrade");
                if (playUpgradeMethod == null)
                {
                    return;
                }

                // Checked after the lookups, so a failed lookup does not use up the cooldown; a
                // call at 5.0 blocks calls before 5.2.
                if (Time.time < nextUpgradeBurstTime)
                {
                    return;
                }

                // Set before Invoke, so a PlayUpgrade that throws still holds the cooldown.
                nextUpgradeBurstTime = Time.time + UpgradeBurstCooldownSeconds;
                playUpgradeMethod.Invoke(instance, null);

                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo("RTI native camera upgrade glitch played." + "\n" + "  Effect: " + effectKey + "\n" + "  Trigger ID: " + triggerId + "\n" + "  Source: " + source);
                }
            }
            catch (Exception ex)
            {
                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogWarning("RTI native camera upgrade glitch could not be played: " + ex.Message);
                }
            }
        }

    }
}
