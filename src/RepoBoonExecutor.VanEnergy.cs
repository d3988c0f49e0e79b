using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Photon.Pun;
using UnityEngine;

namespace RepoTwitchIntegration;

public static partial class RepoBoonExecutor
{
    /// <summary>
    /// Calls the named parameterless method on the first component under root that has one. The
    /// search includes root itself and inactive children, and stops at the first call that does not
    /// throw. A throwing call is logged, and the search moves on to the next component.
    /// </summary>
    private static bool TryInvokeNoArgumentMethodOnAnyComponent(
        GameObject root,
        string methodName,
        out string methodOwner)
    {
        methodOwner = "";

        if (root == null || string.IsNullOrWhiteSpace(methodName))
        {
            return false;
        }

        // Entries can be null because Unity reports missing scripts that way, which is why the
        // loop skips nulls.
        Component[] components = root.GetComponentsInChildren<Component>(true);

        foreach (Component component in components)
        {
            if (component == null)
            {
                continue;
            }

            // Passing Type.EmptyTypes matches only a zero-parameter overload, so overloads that
            // take arguments are never called here.
            MethodInfo method = component.GetType().GetMethod(
                methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                Type.EmptyTypes,
                null);

            if (method == null)
            {
                continue;
            }

            try
            {
                method.Invoke(component, null);
                methodOwner = component.GetType().Name;
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(
                    "Failed to invoke configured item cleanup method.\n" +
                    "  Component: " + component.GetType().Name + "\n" +
                    "  Method: " + methodName + "\n" +
                    "  Error: " + ex.Message);
            }
        }

        return false;
    }
    
    /// <summary>
    /// Prefers a network destroy so every client removes the object. A local Unity destroy is used
    /// when no registered PhotonView is found, when the client is not in a room, or when the
    /// network destroy throws.
    /// </summary>
    private static void DestroyConfiguredItemObject(GameObject cleanupRoot)
    {
        if (cleanupRoot == null)
        {
            return;
        }

        try
        {
            PhotonView view = cleanupRoot.GetComponent<PhotonView>();

            if (view == null)
            {
                // If the view is found on a parent, the whole parent object is network-destroyed,
                // not just cleanupRoot.
                view = cleanupRoot.GetComponentInParent<PhotonView>();
            }

            if (view == null)
            {
                view = cleanupRoot.GetComponentInChildren<PhotonView>(true);
            }

            // A ViewID of 0 or less means the view has no network identity, so a network destroy
            // would not apply.
            if (view != null && view.ViewID > 0 && PhotonNetwork.InRoom)
            {
                PhotonNetwork.Destroy(view.gameObject);
                return;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning(
                "PhotonNetwork.Destroy failed for configured item cleanup. Falling back to Unity destroy.\n" +
                "  Object: " + cleanupRoot.name + "\n" +
                "  Error: " + ex.Message);
        }

        UnityEngine.Object.Destroy(cleanupRoot);
    }

    /// <summary>
    /// targetReason is only used in the log message and does not affect which object receives
    /// energy.
    /// </summary>
    private static bool TryExecuteVanEnergyBoon(
    BoonDefinition boonDefinition,
    TriggerResult result,
    string targetReason,
    out string message)
    {
        message = "";

        if (!CanExecuteBoons(out message))
        {
            return false;
        }

        if (boonDefinition == null)
        {
            message = "Boon definition was null.";
            return false;
        }

        // Zero or negative configured amounts still add 1, so the boon always does something. For
        // example, Amount = 0 gives energyAmount = 1.
        int energyAmount = Math.Max(1, boonDefinition.Amount);

        bool applied = TryApplyVanEnergy(
            energyAmount,
            out Vector3 vfxPosition,
            out bool hasVfxPosition,
            out string report);

        if (!applied)
        {
            message =
                "Could not execute Energize the Van boon.\n" +
                "  User: " + result.User + "\n" +
                "  Energy amount: " + energyAmount + "\n" +
                "  Apply report: " + report + "\n" +
                "  Config:" + boonDefinition.BuildConfigSummaryForLog();

            return false;
        }

        // VFX is skipped when no target position is known. In that case the logged position is
        // Vector3.zero.
        if (hasVfxPosition)
        {
            PlayAndSyncBoonObjectVfx(
                boonDefinition,
                result,
                vfxPosition,
                "Energize the Van boon");
        }

        message =
            "Executed Energize the Van boon:\n" +
            "  User: " + result.User + "\n" +
            "  Energy amount: " + energyAmount + "\n" +
            "  Target reason: " + targetReason + "\n" +
            "  VFX position available: " + hasVfxPosition + "\n" +
            "  VFX position: " + vfxPosition + "\n" +
            "  Apply report: " + report + "\n" +
            "  Config:" + boonDefinition.BuildConfigSummaryForLog();

        return true;
    }

    /// <summary>
    /// Tries the object cached for the current level first, then scans every MonoBehaviour in the
    /// scene. The first candidate that accepts energy is cached for the next call.
    /// </summary>
    private static bool TryApplyVanEnergy(
        int energyAmount,
        out Vector3 vfxPosition,
        out bool hasVfxPosition,
        out string report)
    {
        vfxPosition = Vector3.zero;
        hasVfxPosition = false;
        report = "";

        // Repeated here and in each helper so that every entry point enforces the minimum of 1 on
        // its own.
        energyAmount = Math.Max(1, energyAmount);

        // The return value is ignored, so levelKey may be null. A stored key of "" never equals
        // null, so a null levelKey always forces a fresh scan.
        RtiPlayableLevelGate.TryGetSnapshot(out string levelKey, out string _);

        // The cache is reused only within the same level, and the key is compared
        // case-insensitively.
        if (cachedVanEnergyBehaviour != null &&
            string.Equals(cachedVanEnergyLevelKey, levelKey, StringComparison.OrdinalIgnoreCase))
        {
            if (TryApplyVanEnergyToObject(
                    cachedVanEnergyBehaviour,
                    energyAmount,
                    out float cachedBefore,
                    out float cachedAfter,
                    out string cachedMember,
                    out string cachedReport))
            {
                vfxPosition = cachedVanEnergyBehaviour.transform.position;
                hasVfxPosition = true;
                report =
                    "Applied van energy to cached candidate object.\n" +
                    "    Object: " + GetHierarchyPath(cachedVanEnergyBehaviour.transform) + "\n" +
                    "    Type: " + (cachedVanEnergyBehaviour.GetType().FullName ?? cachedVanEnergyBehaviour.GetType().Name) + "\n" +
                    "    Energy amount: " + energyAmount + "\n" +
                    "    Applied member/method: " + cachedMember + "\n" +
                    "    Before: " + cachedBefore.ToString("0.###") + "\n" +
                    "    After: " + cachedAfter.ToString("0.###") + "\n" +
                    "    Object report: " + cachedReport;

                return true;
            }

            // A cached object that no longer accepts energy is dropped, and the code falls through
            // to a full scan in the same call.
            cachedVanEnergyBehaviour = null;
            cachedVanEnergyLevelKey = "";
        }

        StringBuilder diagnostics = new StringBuilder();
        int candidateCount = 0;

        try
        {
            // Includes inactive objects. Sorting by InstanceID keeps the scan order stable, so the
            // same first match wins each time within a session.
            MonoBehaviour[] behaviours = UnityEngine.Object.FindObjectsByType<MonoBehaviour>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.InstanceID);

            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour == null)
                {
                    continue;
                }

                // The name filter runs before any reflection, so only objects whose type or path
                // mentions the van, truck, extraction or charging station get inspected.
                if (!IsLikelyVanEnergyCandidate(behaviour))
                {
                    continue;
                }

                candidateCount++;

                if (TryApplyVanEnergyToObject(
                        behaviour,
                        energyAmount,
                        out float before,
                        out float after,
                        out string appliedMember,
                        out string objectReport))
                {
                    cachedVanEnergyBehaviour = behaviour;
                    cachedVanEnergyLevelKey = levelKey ?? "";

                    vfxPosition = behaviour.transform.position;
                    hasVfxPosition = true;

                    report =
                        "Applied van energy to candidate object.\n" +
                        "    Object: " + GetHierarchyPath(behaviour.transform) + "\n" +
                        "    Type: " + (behaviour.GetType().FullName ?? behaviour.GetType().Name) + "\n" +
                        "    Energy amount: " + energyAmount + "\n" +
                        "    Applied member/method: " + appliedMember + "\n" +
                        "    Before: " + before.ToString("0.###") + "\n" +
                        "    After: " + after.ToString("0.###") + "\n" +
                        "    Object report: " + objectReport + "\n" +
                        "    Candidates inspected: " + candidateCount;

                    return true;
                }

                // Caps the failure log at roughly 4000 characters. The check runs before
                // appending, so the final length can exceed the cap by one line.
                if (diagnostics.Length < 4000)
                {
                    diagnostics.AppendLine("- " + GetHierarchyPath(behaviour.transform) + " [" + (behaviour.GetType().FullName ?? behaviour.GetType().Name) + "]: " + objectReport);
                }
            }
        }
        catch (Exception ex)
        {
            // Uses the full exception text, including the stack trace, not just the message.
            report = "Van energy search failed: " + ex;
            return false;
        }

        report =
            "No suitable van/truck/extraction energy target was found.\n" +
            "    Energy amount: " + energyAmount + "\n" +
            "    Candidates inspected: " + candidateCount + "\n" +
            "    Diagnostics:\n" + diagnostics.ToString().TrimEnd();

        return false;
    }

    /// <summary>
    /// Strategies run in a fixed order: ChargingStation first, then a writable numeric member, then
    /// an add-energy method. The first one that succeeds wins, and reordering them changes which
    /// value gets raised.
    /// </summary>
    private static bool TryApplyVanEnergyToObject(
        object target,
        int energyAmount,
        out float beforeValue,
        out float afterValue,
        out string appliedMemberName,
        out string report)
    {
        beforeValue = 0f;
        afterValue = 0f;
        appliedMemberName = "";
        report = "";

        if (target == null)
        {
            report = "Target was null.";
            return false;
        }

        energyAmount = Math.Max(1, energyAmount);

        if (TryApplyChargingStationEnergy(
                target,
                energyAmount,
                out beforeValue,
                out afterValue,
                out appliedMemberName,
                out report))
        {
            return true;
        }

        if (TryApplyVanEnergyByPreferredNumericMember(
                target,
                energyAmount,
                out beforeValue,
                out afterValue,
                out appliedMemberName,
                out report))
        {
            // Refresh runs only after a direct member write. The ChargingStation path refreshes on
            // its own.
            TryInvokeVanEnergyRefreshMethods(target, out string refreshReport);

            if (!string.IsNullOrWhiteSpace(refreshReport))
            {
                report += "\n    Refresh report: " + refreshReport;
            }

            return true;
        }

        if (TryInvokeVanEnergyAddMethod(
                target,
                energyAmount,
                out appliedMemberName,
                out report))
        {
            // Both reads happen after the add method has already run. Only the refresh separates
            // them.
            TryReadBestVanEnergyNumericMember(
                target,
                out beforeValue,
                out string memberName);

            TryInvokeVanEnergyRefreshMethods(target, out string refreshReport);

            TryReadBestVanEnergyNumericMember(
                target,
                out afterValue,
                out string memberNameAfterRefresh);

            report +=
                "\n    Read member before method: " + memberName +
                "\n    Read member after method: " + memberNameAfterRefresh;

            if (!string.IsNullOrWhiteSpace(refreshReport))
            {
                report += "\n    Refresh report: " + refreshReport;
            }

            return true;
        }

        report = "No writable van energy member or suitable add-energy method found.";
        return false;
    }

    private static bool TryApplyChargingStationEnergy(
    object target,
    int energyAmount,
    out float beforeValue,
    out float afterValue,
    out string appliedMemberName,
    out string report)
    {
        beforeValue = 0f;
        afterValue = 0f;
        appliedMemberName = "";
        report = "";

        if (target == null)
        {
            report = "Target was null.";
            return false;
        }

        Type type = target.GetType();
        string typeName = type.FullName ?? type.Name ?? "";

        // Matches either the short or the full type name, case-insensitively. Because of the
        // short-name check, a ChargingStation type inside a namespace still matches.
        if (!string.Equals(type.Name, "ChargingStation", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(typeName, "ChargingStation", StringComparison.OrdinalIgnoreCase))
        {
            report = "Target was not ChargingStation.";
            return false;
        }

        // chargeFloat is the only required member. The chargeTotal and segment updates below are
        // best-effort, and their results are ignored.
        if (!TryGetVanEnergyNumericMemberValue(target, "chargeFloat", out beforeValue))
        {
            report = "ChargingStation.chargeFloat was not found or was not numeric.";
            return false;
        }

        // chargeFloat is treated as a 0 to 1 fraction, with energyAmount read as percent. For
        // example, before 0.35 plus amount 20 gives 0.35 + 0.2 = 0.55. Amount 150 clamps the
        // addition to 1, and the result is capped at 1.
        float addedPercent = Mathf.Clamp01(energyAmount / 100f);
        afterValue = Mathf.Clamp01(beforeValue + addedPercent);

        if (!TrySetVanEnergyNumericMemberValue(target, "chargeFloat", afterValue))
        {
            report = "Failed to set ChargingStation.chargeFloat.";
            return false;
        }

        // Keeps the integer total in step with the fraction, e.g. 0.55 becomes 55.
        int chargeTotal = Mathf.RoundToInt(afterValue * 100f);
        TrySetVanEnergyNumericMemberValue(target, "chargeTotal", chargeTotal);

        // A failed read resets segments to 0, overwriting this 40. The check below then restores
        // 40, so a missing or non-positive value always falls back to 40.
        float segments = 40f;
        TryGetVanEnergyNumericMemberValue(target, "chargeSegments", out segments);
        if (segments <= 0f)
        {
            segments = 40f;
        }

        // For example, 0.55 × 40 segments = 22 segments lit.
        int chargeSegmentCurrent = Mathf.RoundToInt(afterValue * segments);
        TrySetVanEnergyNumericMemberValue(target, "chargeSegmentCurrent", chargeSegmentCurrent);

        TryInvokeVanEnergyRefreshMethods(target, out string refreshReport);

        appliedMemberName = "ChargingStation.chargeFloat";
        report =
            "Applied energy to ChargingStation.chargeFloat.\n" +
            "    Before chargeFloat: " + beforeValue.ToString("0.###") + "\n" +
            "    Added chargeFloat: " + addedPercent.ToString("0.###") + "\n" +
            "    After chargeFloat: " + afterValue.ToString("0.###") + "\n" +
            "    Energy amount: " + energyAmount + "\n" +
            "    chargeTotal set to: " + chargeTotal + "\n" +
            "    chargeSegments: " + segments.ToString("0.###") + "\n" +
            "    chargeSegmentCurrent set to: " + chargeSegmentCurrent + "\n" +
            "    Refresh report: " + refreshReport;

        return true;
    }

    /// <summary>
    /// Unlike the ChargingStation path, this adds the raw amount with no clamp to any maximum. For
    /// example, 80 + 25 gives 105.
    /// </summary>
    private static bool TryApplyVanEnergyByPreferredNumericMember(
    object target,
    int energyAmount,
    out float beforeValue,
    out float afterValue,
    out string appliedMemberName,
    out string report)
    {
        beforeValue = 0f;
        afterValue = 0f;
        appliedMemberName = "";
        report = "";

        // The list is ordered from most to least specific, and the first name that can be both
        // read and written wins. Putting the generic names earlier would let them shadow the
        // truck, van and extraction names.
        string[] exactNames = new[]
        {
            "truckEnergy",
            "truckEnergyCurrent",
            "truckEnergyAmount",
            "truckCharge",
            "truckChargeCurrent",
            "vanEnergy",
            "vanEnergyCurrent",
            "vanCharge",
            "vanChargeCurrent",
            "extractionEnergy",
            "extractionEnergyCurrent",
            "extractionCharge",
            "extractionChargeCurrent",
            "energy",
            "energyCurrent",
            "energyAmount",
            "charge",
            "chargeCurrent",
            "chargeAmount",
            "battery",
            "batteryCurrent",
            "batteryLife",
            "power",
            "powerCurrent",
            "fuel",
            "fuelCurrent"
        };

        foreach (string exactName in exactNames)
        {
            if (!TryGetVanEnergyNumericMemberValue(
                    target,
                    exactName,
                    out beforeValue))
            {
                continue;
            }

            // A value that reads but fails to write is skipped, and the next name is tried.
            afterValue = beforeValue + energyAmount;

            if (!TrySetVanEnergyNumericMemberValue(
                    target,
                    exactName,
                    afterValue))
            {
                continue;
            }

            appliedMemberName = exactName;
            report =
                "Applied energy by preferred numeric member.\n" +
                "    Member: " + exactName + "\n" +
                "    Before: " + beforeValue.ToString("0.###") + "\n" +
                "    Added: " + energyAmount + "\n" +
                "    After: " + afterValue.ToString("0.###");

            return true;
        }

        Type type = target.GetType();

        // Fields and properties are visited in reflection order. For any member found here, the
        // name filter is the only guard against raising an unrelated value.
        FieldInfo[] fields = type.GetFields(
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic);

        foreach (FieldInfo field in fields)
        {
            if (!IsLikelyVanEnergyMemberName(field.Name))
            {
                continue;
            }

            if (!TryGetVanEnergyFieldValue(target, field, out beforeValue))
            {
                continue;
            }

            afterValue = beforeValue + energyAmount;

            if (!TrySetVanEnergyFieldValue(target, field, afterValue))
            {
                continue;
            }

            appliedMemberName = field.Name;
            report =
                "Applied energy by matching numeric field.\n" +
                "    Field: " + field.Name + "\n" +
                "    Before: " + beforeValue.ToString("0.###") + "\n" +
                "    Added: " + energyAmount + "\n" +
                "    After: " + afterValue.ToString("0.###");

            return true;
        }

        PropertyInfo[] properties = type.GetProperties(
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic);

        foreach (PropertyInfo property in properties)
        {
            // Requires both get and set, since the value is read and then written back.
            if (!property.CanRead || !property.CanWrite)
            {
                continue;
            }

            if (property.GetIndexParameters().Length != 0)
            {
                continue;
            }

            if (!IsLikelyVanEnergyMemberName(property.Name))
            {
                continue;
            }

            if (!TryGetVanEnergyPropertyValue(target, property, out beforeValue))
            {
                continue;
            }

            afterValue = beforeValue + energyAmount;

            if (!TrySetVanEnergyPropertyValue(target, property, afterValue))
            {
                continue;
            }

            appliedMemberName = property.Name;
            report =
                "Applied energy by matching numeric property.\n" +
                "    Property: " + property.Name + "\n" +
                "    Before: " + beforeValue.ToString("0.###") + "\n" +
                "    Added: " + energyAmount + "\n" +
                "    After: " + afterValue.ToString("0.###");

            return true;
        }

        report = "No preferred or matching writable numeric member was found.";
        return false;
    }

    /// <summary>
    /// Accepts either (number) or (number, PhotonMessageInfo). The call is made directly on this
    /// client, not sent as an RPC. The first matching method that does not throw wins.
    /// </summary>
    private static bool TryInvokeVanEnergyAddMethod(
        object target,
        int energyAmount,
        out string invokedMethodName,
        out string report)
    {
        invokedMethodName = "";
        report = "";

        if (target == null)
        {
            report = "Target was null.";
            return false;
        }

        Type type = target.GetType();

        MethodInfo[] methods = type.GetMethods(
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic);

        foreach (MethodInfo method in methods)
        {
            if (!IsLikelyVanEnergyAddMethodName(method.Name))
            {
                continue;
            }

            ParameterInfo[] parameters = method.GetParameters();

            try
            {
                if (parameters.Length == 1 &&
                    IsNumericVanEnergyType(parameters[0].ParameterType))
                {
                    object convertedAmount = ConvertDonationRuntimeValue(
                        energyAmount,
                        parameters[0].ParameterType);

                    method.Invoke(target, new[] { convertedAmount });

                    invokedMethodName = method.Name;
                    report =
                        "Invoked van energy add method.\n" +
                        "    Method: " + FormatMethodSignatureForVanEnergy(method) + "\n" +
                        "    Amount: " + energyAmount;

                    return true;
                }

                if (parameters.Length == 2 &&
                    IsNumericVanEnergyType(parameters[0].ParameterType) &&
                    parameters[1].ParameterType.Name.IndexOf("PhotonMessageInfo", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    object convertedAmount = ConvertDonationRuntimeValue(
                        energyAmount,
                        parameters[0].ParameterType);

                    // A value-type info is passed as a default instance with no real sender data.
                    // A reference type gets null.
                    object info = parameters[1].ParameterType.IsValueType
                        ? Activator.CreateInstance(parameters[1].ParameterType)
                        : null;

                    method.Invoke(target, new[] { convertedAmount, info });

                    invokedMethodName = method.Name;
                    report =
                        "Invoked van energy add RPC-style method directly.\n" +
                        "    Method: " + FormatMethodSignatureForVanEnergy(method) + "\n" +
                        "    Amount: " + energyAmount;

                    return true;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged only with extended logging on, and the loop moves on to the
                // next method.
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "RTI van energy method invoke failed:\n" +
                        "  Method: " + FormatMethodSignatureForVanEnergy(method) + "\n" +
                        "  Error: " + ex.Message);
                }
            }
        }

        report = "No suitable add-energy method was invoked.";
        return false;
    }

    /// <summary>
    /// Calls up to five parameterless methods whose names look like display or state refreshes.
    /// Calls that throw are swallowed and do not count toward the five.
    /// </summary>
    private static bool TryInvokeVanEnergyRefreshMethods(
    object target,
    out string report)
    {
        report = "";

        if (target == null)
        {
            return false;
        }

        int invoked = 0;
        StringBuilder sb = new StringBuilder();

        MethodInfo[] methods = target.GetType().GetMethods(
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic);

        foreach (MethodInfo method in methods)
        {
            // Only parameterless methods are called, since there are no arguments to supply.
            if (method.GetParameters().Length != 0)
            {
                continue;
            }

            if (!IsLikelyVanEnergyRefreshMethodName(method.Name))
            {
                continue;
            }

            try
            {
                method.Invoke(target, null);
                invoked++;

                if (sb.Length > 0)
                {
                    sb.Append("; ");
                }

                sb.Append(method.Name);
            }
            catch
            {
            }

            if (invoked >= 5)
            {
                break;
            }
        }

        if (invoked <= 0)
        {
            report = "No refresh methods invoked.";
            return false;
        }

        report = "Invoked refresh methods: " + sb.ToString();
        return true;
    }

    /// <summary>
    /// Returns the first field whose name looks like an energy value, and falls back to properties
    /// only if no field qualifies. Writability is not required here.
    /// </summary>
    private static bool TryReadBestVanEnergyNumericMember(
        object target,
        out float value,
        out string memberName)
    {
        value = 0f;
        memberName = "";

        if (target == null)
        {
            return false;
        }

        Type type = target.GetType();

        FieldInfo[] fields = type.GetFields(
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic);

        foreach (FieldInfo field in fields)
        {
            if (!IsLikelyVanEnergyMemberName(field.Name))
            {
                continue;
            }

            if (TryGetVanEnergyFieldValue(target, field, out value))
            {
                memberName = field.Name;
                return true;
            }
        }

        PropertyInfo[] properties = type.GetProperties(
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic);

        foreach (PropertyInfo property in properties)
        {
            if (!property.CanRead)
            {
                continue;
            }

            if (property.GetIndexParameters().Length != 0)
            {
                continue;
            }

            if (!IsLikelyVanEnergyMemberName(property.Name))
            {
                continue;
            }

            if (TryGetVanEnergyPropertyValue(target, property, out value))
            {
                memberName = property.Name;
                return true;
            }
        }

        return false;
    }

    private static bool TryGetVanEnergyNumericMemberValue(
        object target,
        string memberName,
        out float value)
    {
        value = 0f;

        if (target == null || string.IsNullOrWhiteSpace(memberName))
        {
            return false;
        }

        Type type = target.GetType();

        FieldInfo field = type.GetField(
            memberName,
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic);

        if (field != null)
        {
            return TryGetVanEnergyFieldValue(target, field, out value);
        }

        PropertyInfo property = type.GetProperty(
            memberName,
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic);

        if (property != null && property.CanRead && property.GetIndexParameters().Length == 0)
        {
            return TryGetVanEnergyPropertyValue(target, property, out value);
        }

        return false;
    }

    private static bool TrySetVanEnergyNumericMemberValue(
        object target,
        string memberName,
        float value)
    {
        if (target == null || string.IsNullOrWhiteSpace(memberName))
        {
            return false;
        }

        Type type = target.GetType();

        FieldInfo field = type.GetField(
            memberName,
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic);

        if (field != null)
        {
            return TrySetVanEnergyFieldValue(target, field, value);
        }

        PropertyInfo property = type.GetProperty(
            memberName,
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic);

        if (property != null && property.CanWrite && property.GetIndexParameters().Length == 0)
        {
            return TrySetVanEnergyPropertyValue(target, property, value);
        }

        return false;
    }

    private static bool TryGetVanEnergyFieldValue(
        object target,
        FieldInfo field,
        out float value)
    {
        value = 0f;

        if (target == null || field == null)
        {
            return false;
        }

        if (!IsNumericVanEnergyType(field.FieldType))
        {
            return false;
        }

        try
        {
            object raw = field.GetValue(target);

            if (raw == null)
            {
                return false;
            }

            // Goes through the string form so that int, long, float and double all come back as
            // float. Large long or double values lose precision in the process.
            return float.TryParse(raw.ToString(), out value);
        }
        catch
        {
            return false;
        }
    }

    private static bool TrySetVanEnergyFieldValue(
        object target,
        FieldInfo field,
        float value)
    {
        if (target == null || field == null)
        {
            return false;
        }

        try
        {
            // Only these four types can be written. Integer members receive a rounded value, e.g.
            // 12.6 becomes 13.
            if (field.FieldType == typeof(float))
            {
                field.SetValue(target, value);
                return true;
            }

            if (field.FieldType == typeof(double))
            {
                field.SetValue(target, (double)value);
                return true;
            }

            if (field.FieldType == typeof(int))
            {
                field.SetValue(target, Mathf.RoundToInt(value));
                return true;
            }

            if (field.FieldType == typeof(long))
            {
                field.SetValue(target, (long)Mathf.RoundToInt(value));
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    private static bool TryGetVanEnergyPropertyValue(
        object target,
        PropertyInfo property,
        out float value)
    {
        value = 0f;

        if (target == null || property == null)
        {
            return false;
        }

        if (!IsNumericVanEnergyType(property.PropertyType))
        {
            return false;
        }

        try
        {
            object raw = property.GetValue(target, null);

            if (raw == null)
            {
                return false;
            }

            return float.TryParse(raw.ToString(), out value);
        }
        catch
        {
            return false;
        }
    }

    private static bool TrySetVanEnergyPropertyValue(
        object target,
        PropertyInfo property,
        float value)
    {
        if (target == null || property == null)
        {
            return false;
        }

        if (!property.CanWrite || property.GetIndexParameters().Length != 0)
        {
            return false;
        }

        try
        {
            if (property.PropertyType == typeof(float))
            {
                property.SetValue(target, value, null);
                return true;
            }

            if (property.PropertyType == typeof(double))
            {
                property.SetValue(target, (double)value, null);
                return true;
            }

            if (property.PropertyType == typeof(int))
            {
                property.SetValue(target, Mathf.RoundToInt(value), null);
                return true;
            }

            if (property.PropertyType == typeof(long))
            {
                property.SetValue(target, (long)Mathf.RoundToInt(value), null);
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    private static bool IsLikelyVanEnergyCandidate(Component component)
    {
        if (component == null)
        {
            return false;
        }

        string typeName = component.GetType().FullName ?? component.GetType().Name;
        string path = GetHierarchyPath(component.transform);
        string combined = (typeName + " " + path).ToLowerInvariant();

        // Exclusions win over matches, so a type or path containing "player" is rejected even if
        // it also contains "truck".
        if (combined.Contains("player") ||
            combined.Contains("enemy") ||
            combined.Contains("valuable") ||
            combined.Contains("itembattery") ||
            combined.Contains("item battery"))
        {
            return false;
        }

        // These are plain substring checks, so any type or path containing "van" qualifies, for
        // example a name containing "advance".
        return
            combined.Contains("truck") ||
            combined.Contains("van") ||
            combined.Contains("extract") ||
            combined.Contains("chargingstation") ||
            combined.Contains("charging station");
    }

    private static bool IsLikelyVanEnergyMemberName(string memberName)
    {
        if (string.IsNullOrWhiteSpace(memberName))
        {
            return false;
        }

        string lower = memberName.ToLowerInvariant();

        // Excludes capacity, threshold and config values so that a maximum or cost is never
        // raised. The check is a substring match, so a name like "chargeRate" is rejected too.
        if (lower.Contains("max") ||
            lower.Contains("minimum") ||
            lower.Contains("required") ||
            lower.Contains("requirement") ||
            lower.Contains("target") ||
            lower.Contains("cost") ||
            lower.Contains("drain") ||
            lower.Contains("rate") ||
            lower.Contains("start") ||
            lower.Contains("original") ||
            lower.Contains("preset"))
        {
            return false;
        }

        bool energyLike =
            lower.Contains("energy") ||
            lower.Contains("charge") ||
            lower.Contains("battery") ||
            lower.Contains("power") ||
            lower.Contains("fuel");

        // A name needs both an energy word and a current or amount word, or it must be exactly one
        // energy word. For example, "chargeValue" and "charge" pass, but "chargeTimer" does not.
        bool currentOrAmountLike =
            lower.Contains("current") ||
            lower.Contains("value") ||
            lower.Contains("amount") ||
            lower.Contains("level") ||
            lower.Contains("percent") ||
            lower.Contains("remaining") ||
            lower.Contains("stored") ||
            string.Equals(lower, "energy", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(lower, "charge", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(lower, "battery", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(lower, "power", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(lower, "fuel", StringComparison.OrdinalIgnoreCase);

        return energyLike && currentOrAmountLike;
    }

    private static bool IsLikelyVanEnergyAddMethodName(string methodName)
    {
        if (string.IsNullOrWhiteSpace(methodName))
        {
            return false;
        }

        string lower = methodName.ToLowerInvariant();

        bool energyLike =
            lower.Contains("energy") ||
            lower.Contains("charge") ||
            lower.Contains("battery") ||
            lower.Contains("power") ||
            lower.Contains("fuel");

        // "recharge" also contains "charge", so a name like "Recharge" satisfies both checks on
        // its own.
        bool actionLike =
            lower.Contains("add") ||
            lower.Contains("increase") ||
            lower.Contains("gain") ||
            lower.Contains("fill") ||
            lower.Contains("recharge");

        return energyLike && actionLike;
    }

    private static bool IsLikelyVanEnergyRefreshMethodName(string methodName)
    {
        if (string.IsNullOrWhiteSpace(methodName))
        {
            return false;
        }

        string lower = methodName.ToLowerInvariant();

        // Passes names such as "UpdateChargeDisplay", which have both a refresh word and a subject
        // word.
        bool refreshLike =
            lower.Contains("refresh") ||
            lower.Contains("update") ||
            lower.Contains("display") ||
            lower.Contains("screen") ||
            lower.Contains("text");

        bool relevant =
            lower.Contains("energy") ||
            lower.Contains("charge") ||
            lower.Contains("battery") ||
            lower.Contains("power") ||
            lower.Contains("fuel") ||
            lower.Contains("truck") ||
            lower.Contains("van") ||
            lower.Contains("extract");

        return refreshLike && relevant;
    }

    /// <summary>
    /// Only these four types count as numeric. Fields of type short, byte or decimal are ignored.
    /// </summary>
    private static bool IsNumericVanEnergyType(Type type)
    {
        if (type == null)
        {
            return false;
        }

        return
            type == typeof(float) ||
            type == typeof(double) ||
            type == typeof(int) ||
            type == typeof(long);
    }

    private static string FormatMethodSignatureForVanEnergy(MethodInfo method)
    {
        if (method == null)
        {
            return "";
        }

        ParameterInfo[] parameters = method.GetParameters();

        List<string> parameterParts = new List<string>();

        foreach (ParameterInfo parameter in parameters)
        {
            parameterParts.Add(parameter.ParameterType.Name + " " + parameter.Name);
        }

        return
            method.ReturnType.Name + " " +
            method.Name + "(" +
            string.Join(", ", parameterParts.ToArray()) +
            ")";
    }

    /// <summary>
    /// Builds a root-first path such as "Level/Truck/Screen" for logs and for the candidate name
    /// filter.
    /// </summary>
    private static string GetHierarchyPath(Transform transform)
    {
        if (transform == null)
        {
            return "";
        }

        List<string> parts = new List<string>();

        Transform current = transform;

        while (current != null)
        {
            parts.Add(current.name);
            current = current.parent;
        }

        parts.Reverse();

        return string.Join("/", parts.ToArray());
    }
    
    public static bool IsDonationAvailableForMimicSelection()
    {
        return RtiEventSelectionSnapshotManager.IsMimicAvailable(out _);
    }
}
