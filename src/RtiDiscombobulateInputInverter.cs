/*
 * Inverts and optionally smooths mouse look by rewriting CameraAim.Update with Harmony.
 * RtiDiscombobulateInputInverter holds a lock-guarded on/off flag that SetActive changes. The
 * transpiler inserts a call right after the first SemiFunc.InputMouseX read and the first
 * InputMouseY read, so each raw value passes through MaybeModifyMouseX or MaybeModifyMouseY before
 * the game uses it. Those methods negate X while the flag is on and send both axes through
 * ApplyCameraLookSmoothing, which carries each axis's leftover input between frames in
 * pendingMouseX and pendingMouseY. When neither the flag nor the timezones smoothing state is
 * active, the leftovers are cleared and input passes through unchanged.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Tracks whether horizontal look input is currently inverted, and by which trigger.
    /// </summary>
    internal static class RtiDiscombobulateInputInverter
    {
        /// <summary>
        /// Guards both active and activeTriggerId together, so a reader never sees the flag from
        /// one SetActive call paired with the owner from another.
        /// </summary>
        private static readonly object StateLock = new object();

        private static bool active;
        /// <summary>
        /// An empty string means no owner. SetActive stores "" in place of a null id.
        /// </summary>
        private static string activeTriggerId = "";

        public static bool IsActive
        {
            get
            {
                lock (StateLock) {
                    return active;
                }
            }
        }

        /// <summary>
        /// Enabling always succeeds and makes triggerId the owner, replacing any earlier owner.
        /// Disabling only clears the state when the id is blank or matches the current owner,
        /// ignoring case. For example, with owner "A", SetActive(false, "B") leaves inversion on,
        /// while SetActive(false, "a") turns it off.
        /// </summary>
        public static void SetActive(bool enabled, string triggerId)
        {
            lock (StateLock) {
                if (enabled) {
                    active = true;
                    activeTriggerId = triggerId ?? "";
                    return;
                }

                if (string.IsNullOrWhiteSpace(triggerId) || string.Equals(activeTriggerId, triggerId, StringComparison.OrdinalIgnoreCase)) {
                    active = false;
                    activeTriggerId = "";
                }
            }
        }
    }

    /// <summary>
    /// Hooks the mouse input read in CameraAim.Update so horizontal look can be inverted
    /// and delayed look smoothing applied before native aim processing.
    /// </summary>
    [HarmonyPatch]
    internal static class RtiDiscombobulateCameraAimHorizontalPatch
    {
        private static bool loggedTranspilerFailure;
        private static bool loggedTranspilerSuccess;

        private static float pendingMouseX;
        private static float pendingMouseY;

        /// <summary>
        /// Resolves CameraAim.Update by name at patch time and returns null when no type named
        /// CameraAim can be found.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            Type cameraAimType = AccessTools.TypeByName("CameraAim");

            if (cameraAimType == null) {
                return null;
            }

            return AccessTools.Method(cameraAimType, "Update");
        }

        /// <summary>
        /// The inserted call consumes the float that the input call left on the stack and pushes a
        /// float back, so the stack shape seen by the following instructions is unchanged. Only the
        /// first occurrence of each input call is wrapped.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> codes = new List<CodeInstruction>(instructions);

            MethodInfo inputMouseXMethod = AccessTools.Method(
                typeof(SemiFunc),
                nameof(SemiFunc.InputMouseX)
            );

            MethodInfo inputMouseYMethod = AccessTools.Method(
                typeof(SemiFunc),
                nameof(SemiFunc.InputMouseY)
            );

            MethodInfo maybeModifyMouseXMethod = AccessTools.Method(
                typeof(RtiDiscombobulateCameraAimHorizontalPatch),
                nameof(MaybeModifyMouseX)
            );

            MethodInfo maybeModifyMouseYMethod = AccessTools.Method(
                typeof(RtiDiscombobulateCameraAimHorizontalPatch),
                nameof(MaybeModifyMouseY)
            );

            // If any of the four methods cannot be resolved, the IL is returned untouched, so the
            // game keeps its native input handling.
            if (inputMouseXMethod == null || inputMouseYMethod == null || maybeModifyMouseXMethod == null || maybeModifyMouseYMethod == null) {
                LogTranspilerFailureOnce(
                    "Required method resolution failed. " +
                    "InputMouseX: " + (inputMouseXMethod != null) + "; " +
                    "InputMouseY: " + (inputMouseYMethod != null) + "; " +
                    "MaybeModifyMouseX: " + (maybeModifyMouseXMethod != null) + "; " +
                    "MaybeModifyMouseY: " + (maybeModifyMouseYMethod != null)
                );

                return codes;
            }

            bool patchedMouseX = false;
            bool patchedMouseY = false;

            for (int i = 0; i < codes.Count; i++) {
                CodeInstruction instruction = codes[i];

                if (!patchedMouseX && instruction.Calls(inputMouseXMethod)) {
                    codes.Insert(i + 1, new CodeInstruction(OpCodes.Call, maybeModifyMouseXMethod));
                    patchedMouseX = true;
                    // Steps past the newly inserted call so the loop does not examine it on the
                    // next iteration.
                    i++;
                    continue;
                }

                if (!patchedMouseY && instruction.Calls(inputMouseYMethod)) {
                    codes.Insert(i + 1, new CodeInstruction(OpCodes.Call, maybeModifyMouseYMethod));
                    patchedMouseY = true;
                    i++;
                    continue;
                }
            }

            // A partial patch is kept. Whichever axis was found stays wrapped even if the other
            // axis was not.
            if (!patchedMouseX || !patchedMouseY) {
                LogTranspilerFailureOnce(
                    "CameraAim.Update input transpiler did not find all expected input calls. " +
                    "Patched mouse X: " + patchedMouseX + "; patched mouse Y: " + patchedMouseY
                );
            }
            else if (!loggedTranspilerSuccess && Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value) {
                loggedTranspilerSuccess = true;
                Plugin.Log.LogInfo(
                    "Discombobulate CameraAim input transpiler applied. Horizontal input is inverted before native CameraAim smoothing, " +
                    "and delayed look smoothing is applied before native aim processing."
                );
            }

            return codes;
        }

        /// <summary>
        /// The cursor-arrow recorder gets the raw X only while inversion is on, and 0 otherwise.
        /// Negation happens before smoothing, so the value held in pendingMouseX is already
        /// inverted. Discombobulate smoothing takes priority over timezones smoothing.
        /// </summary>
        private static float MaybeModifyMouseX(float value)
        {
            if (RtiDiscombobulateInputInverter.IsActive) {
                RtiDiscombobulateCursorArrowsManager.RecordMouseX(value);

                return ApplyCameraLookSmoothing(
                    -value,
                    ref pendingMouseX,
                    RtiDiscombobulateEventOptions.CameraLookSmoothing
                );
            }

            RtiDiscombobulateCursorArrowsManager.RecordMouseX(0f);

            if (RtiTimezonesCameraSmoothingState.IsActive) {
                return ApplyCameraLookSmoothing(
                    value,
                    ref pendingMouseX,
                    RtiTimezonesEventOptions.TimezonesCameraSmoothing
                );
            }

            // Dropping the leftover stops stale input from being released later when smoothing is
            // switched on again.
            pendingMouseX = 0f;
            return value;
        }

        /// <summary>
        /// Y is never inverted. It only gets the same smoothing choice as X, in the same priority
        /// order.
        /// </summary>
        private static float MaybeModifyMouseY(float value)
        {
            if (RtiDiscombobulateInputInverter.IsActive) {
                return ApplyCameraLookSmoothing(
                    value,
                    ref pendingMouseY,
                    RtiDiscombobulateEventOptions.CameraLookSmoothing
                );
            }

            if (RtiTimezonesCameraSmoothingState.IsActive) {
                return ApplyCameraLookSmoothing(
                    value,
                    ref pendingMouseY,
                    RtiTimezonesEventOptions.TimezonesCameraSmoothing
                );
            }

            pendingMouseY = 0f;
            return value;
        }

        /// <summary>
        /// Each frame's input is added to a carried total, and only a fraction of that total is
        /// emitted, so motion trails off over later frames. For example, smoothing 0.5 gives a
        /// smooth time of lerp(0.008, 0.30, 0.5) = 0.154 s. At a deltaTime of 0.0167 the fraction
        /// is 1 - exp(-0.108) ≈ 0.103, so a single 10-unit flick emits about 1.03 now and leaves
        /// about 8.97 pending.
        /// </summary>
        private static float ApplyCameraLookSmoothing(
            float value,
            ref float pendingValue,
            float smoothing)
        {
            smoothing = Mathf.Clamp01(smoothing);

            // Near-zero smoothing passes input straight through and discards any leftover.
            if (smoothing <= 0.0001f) {
                pendingValue = 0f;
                return value;
            }

            pendingValue += value;

            // Easing-style look response.
            float smoothTimeSeconds = Mathf.Lerp(
                0.008f,
                0.30f,
                Mathf.Clamp01(smoothing)
            );

            // The floor keeps the response fraction above zero on a frame with zero deltaTime.
            float deltaTime = Mathf.Max(
                Time.deltaTime,
                0.001f
            );

            float responseFraction = 1f - Mathf.Exp(
                -deltaTime / smoothTimeSeconds
            );

            // Avoid deadlocking tiny remaining input values.
            responseFraction = Mathf.Clamp(
                responseFraction,
                0.02f,
                1f
            );

            // The fraction never exceeds 1, so at most everything pending is emitted and the sign
            // of the pending value never flips.
            float emittedValue = pendingValue * responseFraction;

            pendingValue -= emittedValue;

            // Snapping tiny residue to zero ends the tail instead of emitting ever-smaller values.
            if (Mathf.Abs(pendingValue) < 0.0001f) {
                pendingValue = 0f;
            }

            return emittedValue;
        }

        /// <summary>
        /// The flag is static and never reset, so only the first failure report in a session is
        /// logged.
        /// </summary>
        private static void LogTranspilerFailureOnce(string report)
        {
            if (loggedTranspilerFailure) {
                return;
            }

            loggedTranspilerFailure = true;

            Plugin.Log.LogWarning(
                "Discombobulate CameraAim input transpiler could not be fully applied.\n" +
                "  Reason: " + report
            );
        }
    }
}
