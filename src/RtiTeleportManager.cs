/*
 * Packs a teleport's origin, destination and sound volume into a semicolon-separated key=value
 * string, then unpacks it again so the same event data can drive both the visual presentation and
 * the local player move. BuildEffectData writes the string. PlayPresentationFromEffectData and the
 * ApplyLocalFromEffectData coroutine each parse it with TryParseEffectData, and each stops with a
 * logged warning if any coordinate is missing. The move first tries a reflected native teleport
 * method. It then writes the transform directly, with character controllers disabled and rigidbody
 * velocities zeroed on both sides of the write.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace RepoTwitchIntegration
{
    internal static class RtiTeleportManager
    {
        /// <summary>
        /// BuildEffectData and both parsers must use this same key set, and parsing matches the
        /// keys ignoring case.
        /// </summary>
        private const string OriginXKey = "ox";
        private const string OriginYKey = "oy";
        private const string OriginZKey = "oz";
        private const string DestinationXKey = "dx";
        private const string DestinationYKey = "dy";
        private const string DestinationZKey = "dz";
        private const string SfxVolumeKey = "sfx";

        /// <summary>
        /// Floats are written with invariant culture and at most three decimals, and the volume is
        /// clamped to 0–100. Origin (1.23456, 2, -0.5), destination (10, 0, 3) and volume 150 give
        /// "ox=1.235;oy=2;oz=-0.5;dx=10;dy=0;dz=3;sfx=100".
        /// </summary>
        public static string BuildEffectData(Vector3 origin, Vector3 destination, int sfxVolume)
        {
            return OriginXKey + "=" + FormatFloat(origin.x) + ";" +
                   OriginYKey + "=" + FormatFloat(origin.y) + ";" +
                   OriginZKey + "=" + FormatFloat(origin.z) + ";" +
                   DestinationXKey + "=" + FormatFloat(destination.x) + ";" +
                   DestinationYKey + "=" + FormatFloat(destination.y) + ";" +
                   DestinationZKey + "=" + FormatFloat(destination.z) + ";" +
                   SfxVolumeKey + "=" + Mathf.Clamp(sfxVolume, 0, 100).ToString();
        }

        /// <summary>
        /// Only parsing is checked here. The parsed vectors and volume go straight to
        /// RtiTeleportPresentation, and bad data instead logs the raw string along with the parse
        /// reason.
        /// </summary>
        public static void PlayPresentationFromEffectData(string effectData, string user, string triggerId, string source)
        {
            if (!TryParseEffectData(effectData, out Vector3 origin, out Vector3 destination, out int sfxVolume, out string parseReport))
            {
                Plugin.Log.LogWarning(
                    $"Teleport presentation skipped because effect data could not be parsed.\n  User: {user}\n  Trigger ID: {triggerId}\n  Source: {source}\n  Effect Data: {effectData}\n  Reason: {parseReport}");
                return;
            }

            RtiTeleportPresentation.PlayTeleportPresentation(origin, destination, sfxVolume, user, triggerId, source);
        }

        /// <summary>
        /// Runs as a coroutine. A parse failure ends it before any frame passes; otherwise it waits
        /// one frame and then moves the player once, so the move never happens during the starting
        /// call itself.
        /// </summary>
        public static IEnumerator ApplyLocalFromEffectData(float duration, string user, string triggerId, string source, string effectData)
        {
            if (!TryParseEffectData(effectData, out Vector3 origin, out Vector3 destination, out int sfxVolume, out string parseReport))
            {
                Plugin.Log.LogWarning(
                    $"Teleport could not start because effect data could not be parsed.\n  User: {user}\n  Trigger ID: {triggerId}\n  Source: {source}\n  Effect Data: {effectData}\n  Reason: {parseReport}");
                yield break;
            }

            yield return null;

            string moveReport;
            if (!TryMoveLocalPlayer(destination, out moveReport))
            {
                Plugin.Log.LogWarning(
                    $"Teleport local movement failed.\n  User: {user}\n  Trigger ID: {triggerId}\n  Source: {source}\n  Origin: {origin}\n  Destination: {destination}\n  Reason: {moveReport}");
                yield break;
            }

            // Success is logged even when no native teleport method was found, because the direct
            // position write still counts as a move.
            Plugin.Log.LogInfo(
                $"Teleport local movement applied.\n  User: {user}\n  Trigger ID: {triggerId}\n  Source: {source}\n  Origin: {origin}\n  Destination: {destination}\n  SFX Volume: {sfxVolume}\n  Move report: {moveReport}");
        }

        /// <summary>
        /// Returns false only when there is no local PlayerAvatar. Every other path returns true,
        /// and the report records whether a native method ran.
        /// </summary>
        private static bool TryMoveLocalPlayer(Vector3 destination, out string report)
        {
            report = string.Empty;

            PlayerAvatar playerAvatar = PlayerAvatar.instance;
            if (playerAvatar == null)
            {
                report = "PlayerAvatar.instance was null.";
                return false;
            }

            // Lifts the target by a quarter unit, so a destination at y = 0 becomes y = 0.25.
            Vector3 adjustedDestination = destination + Vector3.up * 0.25f;

            // Only the avatar's reflection result goes into the report. The PlayerController call
            // below is attempted too, but its outcome is dropped.
            bool invokedNativeTeleport = TryInvokeVector3Method(playerAvatar, adjustedDestination, out string nativeReport);

            if (PlayerController.instance != null)
            {
                TryInvokeVector3Method(PlayerController.instance, adjustedDestination, out string controllerReport);
            }

            // Inactive children are included. Controllers are turned off before the transform
            // write so that an enabled CharacterController does not hold the body at its old
            // position. Each toggle has its own try, so one failure does not skip the rest.
            CharacterController[] characterControllers = playerAvatar.GetComponentsInChildren<CharacterController>(true);
            foreach (CharacterController characterController in characterControllers)
            {
                if (characterController == null)
                {
                    continue;
                }

                try
                {
                    characterController.enabled = false;
                }
                catch
                {
                }
            }

            // Velocities are cleared both before and after the move, so momentum from the old spot
            // is not carried to the new one.
            StopLocalPlayerRigidbodies(playerAvatar);
            playerAvatar.transform.position = adjustedDestination;

            // Skipped when the controller sits on the same transform as the avatar, because that
            // position was just written.
            if (PlayerController.instance != null && PlayerController.instance.transform != playerAvatar.transform)
            {
                PlayerController.instance.transform.position = adjustedDestination;
            }

            // Turns back on every controller in the earlier array, including any that were already
            // disabled before this method ran.
            foreach (CharacterController characterController in characterControllers)
            {
                if (characterController == null)
                {
                    continue;
                }

                try
                {
                    characterController.enabled = true;
                }
                catch
                {
                }
            }

            StopLocalPlayerRigidbodies(playerAvatar);

            report = "Set local PlayerAvatar position to " + adjustedDestination +
                     ". Native teleport method invoked: " + invokedNativeTeleport +
                     ". Native method report: " + nativeReport;
            return true;
        }

        /// <summary>
        /// Zeroes linear and angular velocity on every non-kinematic Rigidbody under the avatar,
        /// inactive ones included. Kinematic bodies are skipped because velocity does not drive
        /// their motion. Any exception is swallowed so the teleport carries on.
        /// </summary>
        private static void StopLocalPlayerRigidbodies(PlayerAvatar playerAvatar)
        {
            if (playerAvatar == null)
            {
                return;
            }

            try
            {
                Rigidbody[] rigidbodies = playerAvatar.GetComponentsInChildren<Rigidbody>(true);
                foreach (Rigidbody rigidbody in rigidbodies)
                {
                    if (rigidbody == null || rigidbody.isKinematic)
                    {
                        continue;
                    }

                    rigidbody.linearVelocity = Vector3.zero;
                    rigidbody.angularVelocity = Vector3.zero;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks for an instance method, public or not, that takes a single Vector3 and whose name
        /// matches one of the listed names ignoring case, then invokes the first one found. The
        /// order comes from GetMethods and not from this list, so the list is not a priority
        /// ranking.
        /// </summary>
        private static bool TryInvokeVector3Method(object target, Vector3 destination, out string report)
        {
            report = "No matching method was found.";
            if (target == null)
            {
                report = "Target was null.";
                return false;
            }

            string[] preferredMethodNames =
            {
                "Teleport",
                "TeleportTo",
                "PlayerTeleport",
                "Warp",
                "WarpTo",
                "MoveToPosition",
                "SetPosition"
            };

            try
            {
                MethodInfo[] methods = target.GetType().GetMethods(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                foreach (MethodInfo method in methods)
                {
                    if (method == null)
                    {
                        continue;
                    }

                    bool nameMatches = false;
                    foreach (string preferredMethodName in preferredMethodNames)
                    {
                        if (string.Equals(method.Name, preferredMethodName, StringComparison.OrdinalIgnoreCase))
                        {
                            nameMatches = true;
                            break;
                        }
                    }

                    if (!nameMatches)
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length != 1 || parameters[0].ParameterType != typeof(Vector3))
                    {
                        continue;
                    }

                    // An exception thrown by the invoked method is caught below. The result then
                    // becomes false, and the exception message becomes the report.
                    method.Invoke(target, new object[] { destination });
                    report = "Invoked " + method.Name + "(Vector3).";
                    return true;
                }
            }
            catch (Exception exception)
            {
                report = exception.Message;
                return false;
            }

            return false;
        }

        /// <summary>
        /// All six coordinates are required. Each one defaults to NaN when absent or unparsable, so
        /// the NaN check finds any gap, and an explicit "NaN" value is rejected the same way. The
        /// volume is optional: it falls back to RtiTeleportEventOptions.SfxVolume and is then
        /// clamped to 0–100.
        /// </summary>
        private static bool TryParseEffectData(string effectData, out Vector3 origin, out Vector3 destination, out int sfxVolume, out string report)
        {
            origin = Vector3.zero;
            destination = Vector3.zero;
            sfxVolume = RtiTeleportEventOptions.SfxVolume;
            report = string.Empty;

            if (string.IsNullOrWhiteSpace(effectData))
            {
                report = "Effect data was blank.";
                return false;
            }

            float originX = ParseFloatEffectData(effectData, OriginXKey, float.NaN);
            float originY = ParseFloatEffectData(effectData, OriginYKey, float.NaN);
            float originZ = ParseFloatEffectData(effectData, OriginZKey, float.NaN);
            float destinationX = ParseFloatEffectData(effectData, DestinationXKey, float.NaN);
            float destinationY = ParseFloatEffectData(effectData, DestinationYKey, float.NaN);
            float destinationZ = ParseFloatEffectData(effectData, DestinationZKey, float.NaN);

            if (float.IsNaN(originX) || float.IsNaN(originY) || float.IsNaN(originZ) ||
                float.IsNaN(destinationX) || float.IsNaN(destinationY) || float.IsNaN(destinationZ))
            {
                report = "One or more required vector fields were missing.";
                return false;
            }

            origin = new Vector3(originX, originY, originZ);
            destination = new Vector3(destinationX, destinationY, destinationZ);
            sfxVolume = Mathf.Clamp(ParseIntEffectData(effectData, SfxVolumeKey, RtiTeleportEventOptions.SfxVolume), 0, 100);
            return true;
        }

        /// <summary>
        /// Splits on ';', then on the first '=', trims both sides and matches the key ignoring
        /// case. A pair with an empty key or value yields one part and is skipped. The first
        /// matching pair that parses wins, so "sfx=x;sfx=40" gives 40. Parsing uses the current
        /// culture's integer rules, so "80.5" fails and the fallback is returned.
        /// </summary>
        private static int ParseIntEffectData(string effectData, string key, int fallback)
        {
            if (string.IsNullOrWhiteSpace(effectData) || string.IsNullOrWhiteSpace(key))
            {
                return fallback;
            }

            string[] pairs = effectData.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string pair in pairs)
            {
                string trimmedPair = pair.Trim();
                if (string.IsNullOrWhiteSpace(trimmedPair))
                {
                    continue;
                }

                string[] keyValue = trimmedPair.Split(new[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (keyValue.Length != 2)
                {
                    continue;
                }

                if (!string.Equals(keyValue[0].Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (int.TryParse(keyValue[1].Trim(), out int parsedValue))
                {
                    return parsedValue;
                }
            }

            return fallback;
        }

        /// <summary>
        /// Uses the same pair scan as ParseIntEffectData. Each value is tried with invariant
        /// culture first and then with the current culture. So "1,5" fails the invariant parse and
        /// reads as 1.5 where the culture uses a comma as its decimal separator.
        /// </summary>
        private static float ParseFloatEffectData(string effectData, string key, float fallback)
        {
            if (string.IsNullOrWhiteSpace(effectData) || string.IsNullOrWhiteSpace(key))
            {
                return fallback;
            }

            string[] pairs = effectData.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string pair in pairs)
            {
                string trimmedPair = pair.Trim();
                if (string.IsNullOrWhiteSpace(trimmedPair))
                {
                    continue;
                }

                string[] keyValue = trimmedPair.Split(new[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (keyValue.Length != 2)
                {
                    continue;
                }

                if (!string.Equals(keyValue[0].Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (float.TryParse(keyValue[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float invariantParsedValue))
                {
                    return invariantParsedValue;
                }

                if (float.TryParse(keyValue[1].Trim(), out float parsedValue))
                {
                    return parsedValue;
                }
            }

            return fallback;
        }

        private static string FormatFloat(float value)
        {
            // The "0.###" pattern rounds to three decimals and drops trailing zeros, so 2.5
            // becomes "2.5" and 0.0004 becomes "0". Positions therefore lose any detail finer than
            // a thousandth.
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
