/*
 * Reads and writes game members by name through reflection, and reads or sets per-player upgrade
 * levels. The Apply helpers read a member with TryGetReflectedMemberValue and check whether a
 * change is needed. If so, they write it with TrySetReflectedMemberValue, record the raw original
 * in a caller-supplied TemporaryRuntimeValueChange list, and append a "; "-terminated note to a
 * shared StringBuilder. Upgrade levels go through the REPOLib Upgrades registry first, then fall
 * back to per-player dictionaries found inside StatsManager, keyed by a player identifier taken
 * from several sources. Most lookups report failure through a bool and a text report, and the
 * reflection exceptions they hit are caught.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = System.Random;

namespace RepoTwitchIntegration;

public static partial class RtiPlayerEffectManager
{

        /// <summary>
        /// Raises a float member to at least appliedValue and records the change so it can be
        /// tracked alongside other temporary edits. Example: a current value of 2.5 with
        /// appliedValue 4 is written as 4 and reported as "Label.member 2.5 -&gt; 4; ". A current
        /// value of 6 is left alone and reported as "already &gt;= 4". Each outcome appends exactly
        /// one note to the report.
        /// </summary>
        private static void ApplyFloatMinimum(
        object target,
        string targetLabel,
        string memberName,
        float appliedValue,
        List<TemporaryRuntimeValueChange> runtimeChanges,
        StringBuilder report)
    {
        // A member that exists but holds null still passes this step; TryConvertToFloat then
        // rejects it as not numeric.
        if (!TryGetReflectedMemberValue(target, memberName, out object originalObject))
        {
            report.Append(targetLabel + "." + memberName + " not found; ");
            return;
        }

        if (!TryConvertToFloat(originalObject, out float originalValue))
        {
            report.Append(targetLabel + "." + memberName + " was not numeric; ");
            return;
        }

        // Never lower a stat below its current value.
        if (originalValue >= appliedValue)
        {
            report.Append(targetLabel + "." + memberName + " already >= " + appliedValue.ToString("0.###") + "; ");
            return;
        }

        if (TrySetReflectedMemberValue(target, memberName, appliedValue, out string setReport))
        {
            // OriginalValue keeps the raw object as read, not the converted float, so its original
            // runtime type (for example an int) is preserved in the record.
            runtimeChanges.Add(new TemporaryRuntimeValueChange
            {
                Target = target,
                TargetLabel = targetLabel,
                MemberName = memberName,
                OriginalValue = originalObject,
                AppliedValue = appliedValue
            });

            // The "0.###" format keeps at most three decimals, so 1.23456 prints as 1.235 and 4.0
            // prints as 4.
            report.Append(
                targetLabel + "." + memberName + " " +
                originalValue.ToString("0.###") + " -> " +
                appliedValue.ToString("0.###") + "; ");
        }
        else
        {
            report.Append(targetLabel + "." + memberName + " set failed: " + setReport + "; ");
        }
    }

    /// <summary>
    /// Mirror of ApplyFloatMinimum that caps a float member at appliedValue instead. Example: a
    /// current value of 8 with appliedValue 3 becomes 3. A current value of 3 or less is untouched
    /// and reported as "already &lt;=". Changes are recorded in runtimeChanges only when the write
    /// succeeds.
    /// </summary>
    private static void ApplyFloatMaximumReduction(
        object target,
        string targetLabel,
        string memberName,
        float appliedValue,
        List<TemporaryRuntimeValueChange> runtimeChanges,
        StringBuilder report)
    {
        if (!TryGetReflectedMemberValue(target, memberName, out object originalObject))
        {
            report.Append(targetLabel + "." + memberName + " not found; ");
            return;
        }

        if (!TryConvertToFloat(originalObject, out float originalValue))
        {
            report.Append(targetLabel + "." + memberName + " was not numeric; ");
            return;
        }

        // Only reduce; never raise a stat above its current value.
        if (originalValue <= appliedValue)
        {
            report.Append(targetLabel + "." + memberName + " already <= " + appliedValue.ToString("0.###") + "; ");
            return;
        }

        if (TrySetReflectedMemberValue(target, memberName, appliedValue, out string setReport))
        {
            runtimeChanges.Add(new TemporaryRuntimeValueChange
            {
                Target = target,
                TargetLabel = targetLabel,
                MemberName = memberName,
                OriginalValue = originalObject,
                AppliedValue = appliedValue
            });

            report.Append(
                targetLabel + "." + memberName + " " +
                originalValue.ToString("0.###") + " -> " +
                appliedValue.ToString("0.###") + "; ");
        }
        else
        {
            report.Append(targetLabel + "." + memberName + " set failed: " + setReport + "; ");
        }
    }

    /// <summary>
    /// Integer form of the minimum rule. The current value is read through TryConvertToInt, so a
    /// float member holding 2.6 counts as 3 for the comparison. The write still goes through
    /// ConvertRuntimeValue, which converts the int to the member's declared type.
    /// </summary>
    private static void ApplyIntMinimum(
        object target,
        string targetLabel,
        string memberName,
        int appliedValue,
        List<TemporaryRuntimeValueChange> runtimeChanges,
        StringBuilder report)
    {
        if (!TryGetReflectedMemberValue(target, memberName, out object originalObject))
        {
            report.Append(targetLabel + "." + memberName + " not found; ");
            return;
        }

        if (!TryConvertToInt(originalObject, out int originalValue))
        {
            report.Append(targetLabel + "." + memberName + " was not an integer; ");
            return;
        }

        // Never reduce the value.
        if (originalValue >= appliedValue)
        {
            report.Append(targetLabel + "." + memberName + " already >= " + appliedValue.ToString() + "; ");
            return;
        }

        if (TrySetReflectedMemberValue(target, memberName, appliedValue, out string setReport))
        {
            runtimeChanges.Add(new TemporaryRuntimeValueChange
            {
                Target = target,
                TargetLabel = targetLabel,
                MemberName = memberName,
                OriginalValue = originalObject,
                AppliedValue = appliedValue
            });

            report.Append(
                targetLabel + "." + memberName + " " +
                originalValue.ToString() + " -> " +
                appliedValue.ToString() + "; ");
        }
        else
        {
            report.Append(targetLabel + "." + memberName + " set failed: " + setReport + "; ");
        }
    }

    /// <summary>
    /// Sets a bool member to appliedValue unless it already has that value. A null current value is
    /// treated as false: no parse is attempted and it is not rejected. Non-bool objects are
    /// accepted when their ToString parses as "True" or "False" in any letter case.
    /// </summary>
    private static void ApplyBoolValue(
        object target,
        string targetLabel,
        string memberName,
        bool appliedValue,
        List<TemporaryRuntimeValueChange> runtimeChanges,
        StringBuilder report)
    {
        if (!TryGetReflectedMemberValue(target, memberName, out object originalObject))
        {
            report.Append(targetLabel + "." + memberName + " not found; ");
            return;
        }

        bool originalValue = false;
        if (originalObject is bool b)
        {
            originalValue = b;
        }
        else if (originalObject != null && !bool.TryParse(originalObject.ToString(), out originalValue))
        {
            report.Append(targetLabel + "." + memberName + " was not boolean; ");
            return;
        }

        if (originalValue == appliedValue)
        {
            report.Append(targetLabel + "." + memberName + " already " + appliedValue.ToString() + "; ");
            return;
        }

        if (TrySetReflectedMemberValue(target, memberName, appliedValue, out string setReport))
        {
            runtimeChanges.Add(new TemporaryRuntimeValueChange
            {
                Target = target,
                TargetLabel = targetLabel,
                MemberName = memberName,
                OriginalValue = originalObject,
                AppliedValue = appliedValue
            });

            report.Append(
                targetLabel + "." + memberName + " " +
                originalValue.ToString() + " -> " +
                appliedValue.ToString() + "; ");
        }
        else
        {
            report.Append(targetLabel + "." + memberName + " set failed: " + setReport + "; ");
        }
    }

    /// <summary>
    /// Looks up a field first and then a property with the same name, public or not, instance or
    /// static. A field whose read throws falls through to the property lookup. A successful read
    /// returns true even when the value is null, so callers must handle a null value separately.
    /// Private members declared only on base classes are not found with these binding flags.
    /// </summary>
    private static bool TryGetReflectedMemberValue(object target, string memberName, out object value)
    {
        value = null;

        if (target == null || string.IsNullOrWhiteSpace(memberName))
        {
            return false;
        }

        Type type = target.GetType();

        FieldInfo field = type.GetField(
            memberName,
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

        if (field != null)
        {
            try
            {
                // Static members are read with a null instance, as FieldInfo.GetValue requires.
                value = field.GetValue(field.IsStatic ? null : target);
                return true;
            }
            catch
            {
            }
        }

        PropertyInfo property = type.GetProperty(
            memberName,
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

        if (property != null && property.CanRead)
        {
            try
            {
                MethodInfo getter = property.GetGetMethod(true);
                // A property with no getter that still reports CanRead is not expected; the null
                // check keeps the static test from throwing and defaults to the instance.
                value = property.GetValue(getter != null && getter.IsStatic ? null : target);
                return true;
            }
            catch
            {
            }
        }

        return false;
    }

    /// <summary>
    /// Writes a member by name, converting the value to the member's declared type first. Any
    /// conversion or write exception is turned into a false result, with its message placed in
    /// report. A field with the name takes priority: if converting or writing the field fails, no
    /// property is tried.
    /// </summary>
    private static bool TrySetReflectedMemberValue(object target, string memberName, object value, out string report)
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

        Type type = target.GetType();

        FieldInfo field = type.GetField(
            memberName,
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

        if (field != null)
        {
            try
            {
                // Conversion happens here, so callers can pass an int for a float field or a bool
                // for a bool property without knowing the exact declared type.
                object converted = ConvertRuntimeValue(value, field.FieldType);
                field.SetValue(field.IsStatic ? null : target, converted);
                return true;
            }
            catch (Exception ex)
            {
                report = ex.Message;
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
                object converted = ConvertRuntimeValue(value, property.PropertyType);
                MethodInfo setter = property.GetSetMethod(true);
                property.SetValue(setter != null && setter.IsStatic ? null : target, converted);
                return true;
            }
            catch (Exception ex)
            {
                report = ex.Message;
                return false;
            }
        }

        // Reached when there is no field and either no property or a read-only one.
        report = "Member was not found or was not writable.";
        return false;
    }

    /// <summary>
    /// Turns a value into targetType for reflection writes and method arguments. A null targetType
    /// returns the value unchanged. A null value becomes the default for value types (0f for float,
    /// false for bool) and null otherwise. Values already assignable are returned as is.
    /// Unsupported conversions throw from Convert.ChangeType, and TrySetReflectedMemberValue and
    /// TryInvokeRuntimeMethod catch that exception.
    /// </summary>
    private static object ConvertRuntimeValue(object value, Type targetType)
    {
        if (targetType == null)
        {
            return value;
        }

        if (value == null)
        {
            return targetType.IsValueType ? Activator.CreateInstance(targetType) : null;
        }

        Type sourceType = value.GetType();

        if (targetType.IsAssignableFrom(sourceType))
        {
            return value;
        }

        if (targetType == typeof(float))
        {
            return Convert.ToSingle(value);
        }

        if (targetType == typeof(double))
        {
            return Convert.ToDouble(value);
        }

        if (targetType == typeof(int))
        {
            // Convert.ToInt32 rounds to the nearest integer with ties to even, so 3.6f becomes 4
            // and 2.5f becomes 2.
            return Convert.ToInt32(value);
        }

        if (targetType == typeof(bool))
        {
            return Convert.ToBoolean(value);
        }

        return Convert.ChangeType(value, targetType);
    }

    /// <summary>
    /// Accepts float, double and int directly. A double is narrowed to float, which can lose
    /// precision. Any other non-null value is parsed from its ToString text with float.TryParse,
    /// which follows the current culture's number format. Null returns false with result 0.
    /// </summary>
    private static bool TryConvertToFloat(object value, out float result)
    {
        result = 0f;

        if (value is float f)
        {
            result = f;
            return true;
        }

        if (value is double d)
        {
            result = (float)d;
            return true;
        }

        if (value is int i)
        {
            result = i;
            return true;
        }

        return value != null && float.TryParse(value.ToString(), out result);
    }

    /// <summary>
    /// Accepts int directly and rounds floats with Mathf.RoundToInt. Other types fall back to
    /// parsing their text as an integer, so a double 3.0 (text "3") succeeds while 3.5 (text "3.5")
    /// fails.
    /// </summary>
    private static bool TryConvertToInt(object value, out int result)
    {
        result = 0;

        if (value is int i)
        {
            result = i;
            return true;
        }

        if (value is float f)
        {
            result = Mathf.RoundToInt(f);
            return true;
        }

        return value != null && int.TryParse(value.ToString(), out result);
    }

    /// <summary>
    /// Returns fallback both when the member is missing and when its value cannot be converted to
    /// float, so callers cannot tell the two cases apart.
    /// </summary>
    private static float GetRuntimeFloat(object target, string memberName, float fallback)
    {
        if (TryGetReflectedMemberValue(target, memberName, out object value) &&
            TryConvertToFloat(value, out float result))
        {
            return result;
        }

        return fallback;
    }

    /// <summary>
    /// Uses the same bool rules as ApplyBoolValue, except that a null value returns fallback
    /// instead of being treated as false.
    /// </summary>
    private static bool GetRuntimeBool(object target, string memberName, bool fallback)
    {
        if (!TryGetReflectedMemberValue(target, memberName, out object value))
        {
            return fallback;
        }

        if (value is bool b)
        {
            return b;
        }

        if (value != null && bool.TryParse(value.ToString(), out bool result))
        {
            return result;
        }

        return fallback;
    }

    /// <summary>
    /// Calls the first method whose name matches case-insensitively and whose parameter count
    /// equals args.Length. Arguments are converted with ConvertRuntimeValue. Overloads with the
    /// same count are tried in GetMethods order, and only the first one is called. Any exception
    /// during conversion or invocation ends the search and returns false. A true result means the
    /// call completed, not that it had any particular effect.
    /// </summary>
    private static bool TryInvokeRuntimeMethod(object target, string methodName, params object[] args)
    {
        if (target == null || string.IsNullOrWhiteSpace(methodName))
        {
            return false;
        }

        try
        {
            MethodInfo[] methods = target.GetType().GetMethods(
                BindingFlags.Public |
                BindingFlags.NonPublic |
                BindingFlags.Instance |
                BindingFlags.Static);

            foreach (MethodInfo method in methods)
            {
                if (!string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();

                // Matching uses the parameter count only, so an overload is chosen even when its
                // parameter types need conversion.
                if (parameters.Length != args.Length)
                {
                    continue;
                }

                object[] convertedArgs = new object[args.Length];

                for (int i = 0; i < args.Length; i++)
                {
                    convertedArgs[i] = ConvertRuntimeValue(args[i], parameters[i].ParameterType);
                }

                method.Invoke(method.IsStatic ? null : target, convertedArgs);
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Makes the local player's avatar tumble by calling a set of tumble-related methods, both on
    /// the object held in its "tumble" member and on the avatar itself. Each call is attempted
    /// independently: a method that does not exist, or does not take that number of arguments,
    /// simply returns false and the next call still runs. Does nothing when there is no local
    /// PlayerAvatar instance.
    /// </summary>
    public static void ForceLocalPlayerTumbleFromExternal(
        Vector3 direction,
        float duration,
        string reason)
    {
        PlayerAvatar playerAvatar = PlayerAvatar.instance;

        if (playerAvatar == null)
        {
            return;
        }

        // A squared length below 0.001 means a length under about 0.032, too short to give a
        // usable direction after normalization, so the avatar's facing is used instead.
        if (direction.sqrMagnitude < 0.001f)
        {
            direction = playerAvatar.transform.forward;
        }

        direction.Normalize();
        // Example: a requested duration of 10 becomes 5, and 0 becomes 0.1.
        duration = Mathf.Clamp(duration, 0.1f, 5f);

        object tumble = GetReflectedMemberObject(playerAvatar, "tumble");

        if (tumble != null)
        {
            // TumbleSet is tried with two arguments and then with one, so whichever arity the
            // method has is matched by one of the two calls.
            TryInvokeRuntimeMethod(tumble, "TumbleSet", true, duration);
            TryInvokeRuntimeMethod(tumble, "TumbleSet", true);
            TryInvokeRuntimeMethod(tumble, "TumbleOverride", duration);
            TryInvokeRuntimeMethod(tumble, "TumbleOverrideTime", duration);
            TryInvokeRuntimeMethod(tumble, "TumbleStart");
            TryInvokeRuntimeMethod(tumble, "Tumble");

            // The direction is a unit vector at this point, so the impulse and force arguments
            // always have magnitude 35.
            TryInvokeRuntimeMethod(tumble, "TumbleImpulse", direction * 35f);
            TryInvokeRuntimeMethod(tumble, "TumbleForce", direction * 35f);
        }

        TryInvokeRuntimeMethod(playerAvatar, "TumbleSet", true, duration);
        TryInvokeRuntimeMethod(playerAvatar, "TumbleStart");
        TryInvokeRuntimeMethod(playerAvatar, "Tumble");

        // The reason text is only used in this log line, so it has no effect unless extended
        // logging is enabled.
        if (Plugin.ExtendedLogging.Value)
        {
            Plugin.Log.LogInfo(
                "Forced local player tumble.\n" +
                "  Reason: " + reason + "\n" +
                "  Duration: " + duration.ToString("0.###"));
        }
    }

    /// <summary>
    /// Folds newChanges into existingChanges. An entry that matches an existing one by the same
    /// target reference and case-insensitive member name only updates that entry's AppliedValue.
    /// The existing entry's OriginalValue and TargetLabel are kept, so the first recorded original
    /// survives repeated applies to the same member. Null lists make this a no-op, and null entries
    /// in either list are skipped.
    /// </summary>
    private static void MergeRuntimeValueChanges(
        List<TemporaryRuntimeValueChange> existingChanges,
        List<TemporaryRuntimeValueChange> newChanges)
    {
        if (existingChanges == null || newChanges == null)
        {
            return;
        }

        foreach (TemporaryRuntimeValueChange change in newChanges)
        {
            if (change == null)
            {
                continue;
            }

            TemporaryRuntimeValueChange existing = null;

            foreach (TemporaryRuntimeValueChange candidate in existingChanges)
            {
                if (candidate == null)
                {
                    continue;
                }

                // Target is compared with == on object, which is reference equality, so two
                // distinct objects with equal contents are tracked separately.
                if (candidate.Target == change.Target &&
                    string.Equals(candidate.MemberName, change.MemberName, StringComparison.OrdinalIgnoreCase))
                {
                    existing = candidate;
                    break;
                }
            }

            if (existing == null)
            {
                existingChanges.Add(change);
            }
            else
            {
                existing.AppliedValue = change.AppliedValue;
            }
        }
    }

    /// <summary>
    /// Parses text such as "a=3;b:2" into settings. Entries are separated by ';' and each id is
    /// separated from its value by the first '=' or ':'. Example: an entry "x=3:4" splits into "x"
    /// and "3:4", the value fails integer parsing, and the entry is dropped. Entries with an id
    /// that NormalizeTemporaryUpgradeId does not recognise, or a non-integer value, are skipped
    /// silently. Blank input yields an empty list.
    /// </summary>
    private static List<TemporaryUpgradeSetting> ParseTemporaryUpgradeSettings(string effectData)
    {
        List<TemporaryUpgradeSetting> settings = new List<TemporaryUpgradeSetting>();

        if (string.IsNullOrWhiteSpace(effectData))
        {
            return settings;
        }

        string[] entries = effectData.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

        foreach (string rawEntry in entries)
        {
            string entry = rawEntry.Trim();

            if (string.IsNullOrWhiteSpace(entry))
            {
                continue;
            }

            string[] split = entry.Split(new[] { '=', ':' }, 2, StringSplitOptions.RemoveEmptyEntries);

            if (split.Length != 2)
            {
                continue;
            }

            string upgradeId = NormalizeTemporaryUpgradeId(split[0]);

            if (string.IsNullOrWhiteSpace(upgradeId))
            {
                continue;
            }

            if (!int.TryParse(split[1].Trim(), out int threshold))
            {
                continue;
            }

            // Negative thresholds are clamped, so "...=-2" is stored as 0.
            threshold = Math.Max(0, threshold);

            settings.Add(new TemporaryUpgradeSetting
            {
                UpgradeId = upgradeId,
                DisplayName = GetTemporaryUpgradeDisplayName(upgradeId),
                Threshold = threshold
            });
        }

        return settings;
    }

    /// <summary>
    /// Maps a key, after NormalizeUpgradeLookupKey, to one of eight canonical upgrade ids. Singular
    /// and plural spellings of the jump and wing upgrades map to the same id. Anything else returns
    /// an empty string, which callers treat as "not an upgrade".
    /// </summary>
    private static string NormalizeTemporaryUpgradeId(string value)
    {
        string normalized = NormalizeUpgradeLookupKey(value);

        switch (normalized)
        {
            case "strength":
                return "Strength";

            case "range":
                return "Range";

            case "crouchrest":
                return "CrouchRest";

            case "sprintspeed":
                return "SprintSpeed";

            case "stamina":
                return "Stamina";

            case "extrajump":
            case "extrajumps":
                return "ExtraJump";

            case "tumblewing":
            case "tumblewings":
                return "TumbleWings";

            case "tumblelaunch":
                return "TumbleLaunch";

            default:
                return "";
        }
    }

    /// <summary>
    /// Normalizes again, so both raw input and canonical ids map to the same label. An unrecognised
    /// non-blank id is returned unchanged as its own label, and a blank id becomes "Unknown
    /// Upgrade".
    /// </summary>
    private static string GetTemporaryUpgradeDisplayName(string upgradeId)
    {
        switch (NormalizeTemporaryUpgradeId(upgradeId))
        {
            case "Strength":
                return "Strength";

            case "Range":
                return "Range";

            case "CrouchRest":
                return "Crouch Rest";

            case "SprintSpeed":
                return "Sprint Speed";

            case "Stamina":
                return "Stamina";

            case "ExtraJump":
                return "Extra Jumps";

            case "TumbleWings":
                return "Tumble Wings";

            case "TumbleLaunch":
                return "Tumble Launch";

            default:
                return string.IsNullOrWhiteSpace(upgradeId) ? "Unknown Upgrade" : upgradeId;
        }
    }

    /// <summary>
    /// Reads a player's upgrade level, trying the REPOLib registry before StatsManager. On success,
    /// resolvedUpgradeId holds the candidate id that actually matched, which may differ from the
    /// requested spelling. On failure, the report includes BuildUpgradeDiagnostics output to help
    /// identify the available ids.
    /// </summary>
    private static bool TryGetPlayerUpgradeLevel(
        PlayerAvatar playerAvatar,
        string upgradeId,
        out int level,
        out string resolvedUpgradeId,
        out string report)
    {
        level = 0;
        resolvedUpgradeId = "";
        report = "";

        if (playerAvatar == null)
        {
            report = "PlayerAvatar was null.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(upgradeId))
        {
            report = "Upgrade ID was blank.";
            return false;
        }

        // Preferred path: REPOLib Upgrades registry.
        if (TryResolveRepolibUpgrade(upgradeId, out PlayerUpgrade repolibUpgrade, out resolvedUpgradeId))
        {
            level = repolibUpgrade.GetLevel(playerAvatar);
            report = "Read via REPOLib Upgrades ID '" + resolvedUpgradeId + "'.";
            return true;
        }

        // Fallback path: StatsManager upgrade dictionaries.
        if (TryGetStatsManagerUpgradeLevel(playerAvatar, upgradeId, out level, out resolvedUpgradeId, out report))
        {
            return true;
        }

        report =
            "Could not resolve upgrade through REPOLib Upgrades or StatsManager.\n" +
            "    Requested Upgrade ID: " + upgradeId + "\n" +
            "    Available upgrade diagnostics: " + BuildUpgradeDiagnostics();
        return false;
    }

    /// <summary>
    /// Sets a player's upgrade level through the same two paths as TryGetPlayerUpgradeLevel. The
    /// level is clamped to at least 0 before either path, so a request for -1 writes 0.
    /// </summary>
    private static bool TrySetPlayerUpgradeLevel(
        PlayerAvatar playerAvatar,
        string upgradeId,
        int level,
        out string report)
    {
        report = "";

        if (playerAvatar == null)
        {
            report = "PlayerAvatar was null.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(upgradeId))
        {
            report = "Upgrade ID was blank.";
            return false;
        }

        level = Math.Max(0, level);

        // Preferred path: REPOLib Upgrades registry.
        if (TryResolveRepolibUpgrade(upgradeId, out PlayerUpgrade repolibUpgrade, out string resolvedUpgradeId))
        {
            repolibUpgrade.SetLevel(playerAvatar, level);
            report = "Set via REPOLib Upgrades ID '" + resolvedUpgradeId + "'.";
            return true;
        }

        // Fallback path for versions/setups where REPOLib Upgrades is unavailable.
        if (TrySetStatsManagerUpgradeLevel(playerAvatar, upgradeId, level, out string statsReport))
        {
            report = statsReport;
            return true;
        }

        report =
            "Could not set upgrade through REPOLib Upgrades or StatsManager.\n" +
            "    Requested Upgrade ID: " + upgradeId + "\n" +
            "    Available upgrade diagnostics: " + BuildUpgradeDiagnostics();
        return false;
    }

    /// <summary>
    /// Tries each id produced by BuildUpgradeIdCandidates in order and returns the first one the
    /// REPOLib Upgrades registry recognises with a non-null upgrade. Candidate order therefore
    /// decides which upgrade wins if more than one would match.
    /// </summary>
    private static bool TryResolveRepolibUpgrade(
        string upgradeId,
        out PlayerUpgrade playerUpgrade,
        out string resolvedUpgradeId)
    {
        playerUpgrade = null;
        resolvedUpgradeId = "";

        foreach (string candidate in BuildUpgradeIdCandidates(upgradeId))
        {
            PlayerUpgrade candidateUpgrade = null;

            if (Upgrades.TryGetUpgrade(candidate, out candidateUpgrade) && candidateUpgrade != null)
            {
                playerUpgrade = candidateUpgrade;
                resolvedUpgradeId = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reads the level from a StatsManager per-upgrade dictionary keyed by player. Returns false
    /// only when no upgrade dictionary or no player key can be found. A missing player entry or a
    /// non-integer stored value both succeed with level 0, and the report says so. Stored negative
    /// values are clamped to 0.
    /// </summary>
    private static bool TryGetStatsManagerUpgradeLevel(
        PlayerAvatar playerAvatar,
        string upgradeId,
        out int level,
        out string resolvedUpgradeId,
        out string report)
    {
        level = 0;
        resolvedUpgradeId = "";
        report = "";

        if (!TryResolveStatsManagerUpgradeDictionary(upgradeId, out IDictionary upgradeDictionary, out resolvedUpgradeId, out string dictionaryKey))
        {
            report = "No StatsManager upgrade dictionary was found for " + upgradeId + ".";
            return false;
        }

        if (!TryGetPlayerStatsKey(playerAvatar, out string statsKey, out string statsKeyReport))
        {
            report = "Could not resolve a StatsManager player key.\n    Player key report: " + statsKeyReport;
            return false;
        }

        if (!upgradeDictionary.Contains(statsKey))
        {
            level = 0;
            report =
                "Read via StatsManager dictionary '" + dictionaryKey + "', " +
                "but no entry existed yet for player key '" + statsKey + "'. Treating as level 0.";
            return true;
        }

        object rawValue = upgradeDictionary[statsKey];

        if (rawValue is int intValue)
        {
            level = Math.Max(0, intValue);
            report = "Read via StatsManager dictionary '" + dictionaryKey + "'.";
            return true;
        }

        if (rawValue != null && int.TryParse(rawValue.ToString(), out int parsedValue))
        {
            level = Math.Max(0, parsedValue);
            report = "Read via StatsManager dictionary '" + dictionaryKey + "'.";
            return true;
        }

        level = 0;
        report =
            "StatsManager dictionary '" + dictionaryKey + "' " +
            "contained a non-integer value for player key '" + statsKey + "'. Treating as level 0.";
        return true;
    }

    /// <summary>
    /// Writes the clamped level into the StatsManager dictionary for this player. The indexer adds
    /// a new entry or replaces an existing one.
    /// </summary>
    private static bool TrySetStatsManagerUpgradeLevel(
        PlayerAvatar playerAvatar,
        string upgradeId,
        int level,
        out string report)
    {
        report = "";

        if (!TryResolveStatsManagerUpgradeDictionary(upgradeId, out IDictionary upgradeDictionary, out string resolvedUpgradeId, out string dictionaryKey))
        {
            report = "No StatsManager upgrade dictionary was found for " + upgradeId + ".";
            return false;
        }

        if (!TryGetPlayerStatsKey(playerAvatar, out string statsKey, out string statsKeyReport))
        {
            report = "Could not resolve a StatsManager player key.\n    Player key report: " + statsKeyReport;
            return false;
        }

        upgradeDictionary[statsKey] = Math.Max(0, level);

        report =
            "Set via StatsManager dictionary '" + dictionaryKey + "' as upgrade ID '" + resolvedUpgradeId + "' " +
            "for player key '" + statsKey + "'.";
        return true;
    }

    /// <summary>
    /// Finds the inner dictionary for one upgrade in two passes. The first pass looks up the exact
    /// key "playerUpgrade" + each candidate id. The second compares every root key with the request
    /// after both pass through NormalizeUpgradeLookupKey. A key that matches but does not hold an
    /// IDictionary is skipped, and the search continues.
    /// </summary>
    private static bool TryResolveStatsManagerUpgradeDictionary(
        string upgradeId,
        out IDictionary upgradeDictionary,
        out string resolvedUpgradeId,
        out string dictionaryKey)
    {
        upgradeDictionary = null;
        resolvedUpgradeId = "";
        dictionaryKey = "";

        if (!TryGetStatsManagerDictionaryRoot(out IDictionary dictionaryRoot, out string rootReport))
        {
            return false;
        }

        foreach (string candidate in BuildUpgradeIdCandidates(upgradeId))
        {
            string expectedDictionaryKey = "playerUpgrade" + candidate;

            if (!dictionaryRoot.Contains(expectedDictionaryKey))
            {
                continue;
            }

            object rawDictionary = dictionaryRoot[expectedDictionaryKey];

            if (rawDictionary is IDictionary candidateDictionary)
            {
                upgradeDictionary = candidateDictionary;
                resolvedUpgradeId = candidate;
                dictionaryKey = expectedDictionaryKey;
                return true;
            }
        }

        // Fallback pass: here resolvedUpgradeId comes from the matched key with its prefix removed
        // by StripPlayerUpgradePrefix, rather than from a candidate.
        string normalizedRequest = NormalizeUpgradeLookupKey("playerUpgrade" + upgradeId);

        foreach (object key in dictionaryRoot.Keys)
        {
            if (key == null)
            {
                continue;
            }

            string keyString = key.ToString() ?? "";
            string normalizedKey = NormalizeUpgradeLookupKey(keyString);

            if (!string.Equals(normalizedKey, normalizedRequest, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            object rawDictionary = dictionaryRoot[key];

            if (rawDictionary is IDictionary candidateDictionary)
            {
                upgradeDictionary = candidateDictionary;
                dictionaryKey = keyString;
                resolvedUpgradeId = StripPlayerUpgradePrefix(keyString);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Locates the StatsManager dictionary that holds the per-upgrade dictionaries. It checks five
    /// named members first, then every field, then every readable property. The first value that is
    /// an IDictionary and passes DictionaryLooksLikeStatsUpgradeRoot wins, so the order of these
    /// scans decides the result when several dictionaries qualify.
    /// </summary>
    private static bool TryGetStatsManagerDictionaryRoot(out IDictionary dictionaryRoot, out string report)
    {
        dictionaryRoot = null;
        report = "";

        object statsManager = StatsManager.instance;

        if (statsManager == null)
        {
            report = "StatsManager.instance was null.";
            return false;
        }

        string[] preferredMemberNames =
        {
            "dictionaryOfDictionaries",
            "dictionaryOfDictionariesInt",
            "playerUpgradeDictionaries",
            "playerUpgrades",
            "upgradeDictionaries"
        };

        foreach (string memberName in preferredMemberNames)
        {
            object value = GetReflectedMemberObject(statsManager, memberName);

            if (value is IDictionary dictionary && DictionaryLooksLikeStatsUpgradeRoot(dictionary))
            {
                dictionaryRoot = dictionary;
                report = "Found StatsManager dictionary root member: " + memberName;
                return true;
            }
        }

        Type type = statsManager.GetType();

        FieldInfo[] fields = type.GetFields(
            BindingFlags.Public |
            BindingFlags.NonPublic |
            BindingFlags.Instance |
            BindingFlags.Static);

        foreach (FieldInfo field in fields)
        {
            object value = null;

            try
            {
                // A field whose read throws leaves value null and is skipped by the type test
                // below.
                value = field.GetValue(field.IsStatic ? null : statsManager);
            }
            catch
            {
            }

            if (value is IDictionary dictionary && DictionaryLooksLikeStatsUpgradeRoot(dictionary))
            {
                dictionaryRoot = dictionary;
                report = "Found StatsManager dictionary root field: " + field.Name;
                return true;
            }
        }

        PropertyInfo[] properties = type.GetProperties(
            BindingFlags.Public |
            BindingFlags.NonPublic |
            BindingFlags.Instance |
            BindingFlags.Static);

        foreach (PropertyInfo property in properties)
        {
            if (!property.CanRead)
            {
                continue;
            }

            object value = null;

            try
            {
                // The ?? binds before ?:, so a missing getter counts as non-static and the
                // StatsManager instance is passed.
                value = property.GetValue(property.GetGetMethod(true)?.IsStatic ?? false ? null : statsManager);
            }
            catch
            {
            }

            if (value is IDictionary dictionary && DictionaryLooksLikeStatsUpgradeRoot(dictionary))
            {
                dictionaryRoot = dictionary;
                report = "Found StatsManager dictionary root property: " + property.Name;
                return true;
            }
        }

        report = "No StatsManager dictionary root was found.";
        return false;
    }

    /// <summary>
    /// Accepts a dictionary when any key contains "playerUpgrade" in any letter case, or when any
    /// value is itself an IDictionary. An empty dictionary returns false. The second test means any
    /// dictionary of dictionaries qualifies, even without upgrade-named keys.
    /// </summary>
    private static bool DictionaryLooksLikeStatsUpgradeRoot(IDictionary dictionary)
    {
        if (dictionary == null)
        {
            return false;
        }

        foreach (object key in dictionary.Keys)
        {
            string keyString = key?.ToString() ?? "";

            if (keyString.IndexOf("playerUpgrade", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            object value = null;

            try
            {
                value = dictionary[key];
            }
            catch
            {
            }

            if (value is IDictionary)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Finds the string key used for this player in StatsManager dictionaries. It tries, in order:
    /// identifier-like members on the avatar, its PhotonView owner's UserId then NickName,
    /// identifier members on StatsManager, and the local Photon player's UserId then NickName. The
    /// first non-blank value wins and is trimmed, and the report names the source used.
    /// </summary>
    private static bool TryGetPlayerStatsKey(PlayerAvatar playerAvatar, out string statsKey, out string report)
    {
        statsKey = "";
        report = "";

        if (playerAvatar == null)
        {
            report = "PlayerAvatar was null.";
            return false;
        }

        // Preferred: PlayerAvatar-level SteamID string.
        string[] candidateMemberNames =
        {
            "steamID",
            "steamId",
            "SteamID",
            "SteamId",
            "steamID64",
            "steamId64",
            "SteamID64",
            "SteamId64",
            "playerSteamID",
            "playerSteamId",
            "playerSteamID64",
            "playerSteamId64",
            "playerID",
            "playerId",
            "PlayerID",
            "PlayerId"
        };

        foreach (string memberName in candidateMemberNames)
        {
            string memberValue = GetReflectedStringMember(playerAvatar, memberName);

            if (!string.IsNullOrWhiteSpace(memberValue))
            {
                statsKey = memberValue.Trim();
                report = "Resolved from PlayerAvatar member: " + memberName;
                return true;
            }
        }

        PhotonView photonView = null;

        try
        {
            photonView = playerAvatar.GetComponent<PhotonView>();

            if (photonView == null)
            {
                // The child search passes true, so PhotonViews on inactive child objects are
                // included; a lookup that throws is swallowed, leaving photonView null.
                photonView = playerAvatar.GetComponentInChildren<PhotonView>(true);
            }
        }
        catch
        {
        }

        if (photonView != null && photonView.Owner != null)
        {
            if (!string.IsNullOrWhiteSpace(photonView.Owner.UserId))
            {
                statsKey = photonView.Owner.UserId.Trim();
                report = "Resolved from PhotonView.Owner.UserId.";
                return true;
            }

            if (!string.IsNullOrWhiteSpace(photonView.Owner.NickName))
            {
                statsKey = photonView.Owner.NickName.Trim();
                report = "Resolved from PhotonView.Owner.NickName.";
                return true;
            }
        }

        // These last two sources are read from StatsManager and the local Photon player,
        // independent of which avatar was passed in.
        object statsManager = StatsManager.instance;

        if (statsManager != null)
        {
            string[] statsManagerMemberNames =
            {
                "steamID",
                "steamId",
                "SteamID",
                "SteamId",
                "localSteamID",
                "localSteamId",
                "localPlayerSteamID",
                "localPlayerSteamId",
                "playerSteamID",
                "playerSteamId"
            };

            foreach (string memberName in statsManagerMemberNames)
            {
                string memberValue = GetReflectedStringMember(statsManager, memberName);

                if (!string.IsNullOrWhiteSpace(memberValue))
                {
                    statsKey = memberValue.Trim();
                    report = "Resolved from StatsManager member: " + memberName;
                    return true;
                }
            }
        }

        if (PhotonNetwork.LocalPlayer != null)
        {
            if (!string.IsNullOrWhiteSpace(PhotonNetwork.LocalPlayer.UserId))
            {
                statsKey = PhotonNetwork.LocalPlayer.UserId.Trim();
                report = "Resolved from PhotonNetwork.LocalPlayer.UserId.";
                return true;
            }

            if (!string.IsNullOrWhiteSpace(PhotonNetwork.LocalPlayer.NickName))
            {
                statsKey = PhotonNetwork.LocalPlayer.NickName.Trim();
                report = "Resolved from PhotonNetwork.LocalPlayer.NickName.";
                return true;
            }
        }

        report =
            "No Steam/User/player key member was found on PlayerAvatar, PhotonView owner, StatsManager, or PhotonNetwork.LocalPlayer.";
        return false;
    }

}
