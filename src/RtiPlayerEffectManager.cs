/*
 * Routes incoming player effects to presentation helpers, applies them to the local player when it
 * is targeted, runs per-frame voice pitch sessions as coroutines, and cancels all of this on
 * request. ApplyLocalIfTargeted is the main entry: voice, outline and VFX presentation run for
 * every target, and ApplyLocalEffect runs only if the local player is targeted or the effect is
 * the tether. Voice sessions are keyed by effect, trigger and actors, and each captures a session
 * version, a level generation and per-actor generations under VoicePresentationLock. Advancing or
 * clearing that state is how the cancel methods stop sessions. Two reflection dumps each run once
 * under extended logging to list upgrade, stamina and movement members.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RepoTwitchIntegration;

public static partial class RtiPlayerEffectManager
{
    /// <summary>
    /// Every comparison against these keys in this file uses OrdinalIgnoreCase, so an incoming key
    /// of any casing selects the same branch.
    /// </summary>
    private const string EffectPlayerSpeed = "eventspeed";
    private const string EffectHourglass = "eventhourglass";
    private const string EffectMoshpit = "eventmoshpit";
    private const string EffectGrenadePoop = "eventgrenadepoop";
    private const string EffectHunted = "eventhunted";
    private const string EffectStatusGrenadePoop = "rtistatus_eventgrenadepoop";
    private const string EffectStatusMoshpit = "rtistatus_eventmoshpit";
    private const string EffectStatusHunted = "rtistatus_eventhunted";
    private const string EffectTeleport = "eventteleport";
    private const string EffectTether = "eventtether";
    private const string EffectTimezones = "eventchronoshifters";
    private const string EffectDiscombobulate = "eventdiscombobulate";
    private const string EffectProtein = "boonprotein";
    private const string EffectCelerity = "booncelerity";
    private const string EffectCloudstrider = "booncloudstrider";
    private const string EffectInvisibility = "booninvisibility";
    private const string EffectFairy = "boonfairy";
    private const string EffectLovePotionMessages = "lovepotionmessages";
    private const string EffectMimicRevealPopup = "rtimimicrevealpopup";

    private const float PlayerSpeedEffectiveBonus = 5f;

    /// <summary>
    /// Per-effect cancellation counters, each incremented under its own lock. Raising a counter
    /// makes any value captured earlier stale, which is how running effects learn they were
    /// cancelled.
    /// </summary>
    private static int hourglassEffectVersion;
    private static int moshpitEffectVersion;
    /// <summary>
    /// Reset to zero by both cancel paths without taking a lock.
    /// </summary>
    private static int activeLocalMoshpitStatusZoneCount;
    private static int discombobulateEffectVersion;
    private static int crouchRestRegenVersion;
    /// <summary>
    /// Once-only guards for the two diagnostic dumps. Each is set before its dump is built, so a
    /// later call returns early even if parts of the first dump failed.
    /// </summary>
    private static bool runtimeUpgradeDiagnosticsDumped;
    private static bool livePlayerRuntimeDiagnosticsDumped;

    /// <summary>
    /// Cancels effects for the local player only. It bumps the local effect counters and retires
    /// the local actor from running voice sessions, while sessions for other actors keep going. It
    /// then resets the local voice pitch, turns off discombobulate input and cursor handling,
    /// expires wall-tumble controllers and resets the speed override.
    /// </summary>
    public static void CancelLocalPlayerEffects(string reason)
    {
        CancelLocalPlayerEffectVersions();
        // An actor number of zero or less means no usable local actor, so no voice generation is
        // advanced.
        int localActor = GetLocalActorNumber();
        if (localActor > 0)
        {
            // Bumping the generation makes IsVoicePresentationActorGenerationCurrent fail for
            // every session that captured the old value, so each one retires this actor on its
            // next frame. For example, captured 2 against current 3 is a mismatch.
            AdvanceVoicePresentationActorGeneration(localActor);
        }

        // Voice sessions retired by the generation bump do not release pitch themselves, so the
        // local avatar's pitch is cancelled directly here.
        CancelVoicePitchForAvatar(PlayerAvatar.instance, reason);
        RtiDiscombobulateInputInverter.SetActive(false, "lifecycle-cleanup");
        RtiDiscombobulateCursorArrowsManager.SetActive(false, "lifecycle-cleanup");

        // FindObjectsInactive.Include also returns controllers on inactive objects, so disabled
        // ones are expired too.
        RtiAccelerateWallTumbleController[] accelerateBeforeSceneUnload =
            Object.FindObjectsByType<RtiAccelerateWallTumbleController>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);
        foreach (RtiAccelerateWallTumbleController accelerateController in accelerateBeforeSceneUnload)
        {
            // Unity's overloaded null check also skips controllers whose objects were destroyed
            // after the search.
            if (accelerateController != null)
            {
                accelerateController.ExpireNow();
            }
        }

        if (PlayerController.instance != null)
        {
            // Same speed override reset as in CancelAllPlayerEffects, applied only when a local
            // controller exists.
            PlayerController.instance.OverrideSpeed(1f, 0.1f, -1f);
        }

        // ExtendedLogging is null-checked here, so cancellation can run before the config entry
        // exists.
        if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
        {
            Plugin.Log.LogInfo($"RTI local player effects cancelled.\n  Reason: {reason}");
        }
    }

    /// <summary>
    /// Level-transition cancel. Instead of advancing one actor, it clears every voice session
    /// version and actor generation and drops all pitch overrides. Afterwards, any actor without an
    /// entry reads as generation 0 in the capture and compare helpers.
    /// </summary>
    public static void CancelAllPlayerEffects(string reason)
    {
        CancelLocalPlayerEffectVersions();

        // Both voice dictionaries are cleared under one lock, so a session capturing or comparing
        // never sees one cleared without the other.
        lock (VoicePresentationLock)
        {
            VoicePresentationVersions.Clear();
            VoicePresentationActorGenerations.Clear();
        }

        CancelAllVoicePitchOverrides(reason);
        activeLocalMoshpitStatusZoneCount = 0;
        RtiDiscombobulateInputInverter.SetActive(false, "lifecycle-cleanup");
        RtiDiscombobulateCursorArrowsManager.SetActive(false, "lifecycle-cleanup");

        if (PlayerController.instance != null)
        {
            PlayerController.instance.OverrideSpeed(1f, 0.1f, -1f);
        }

        if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
        {
            Plugin.Log.LogInfo($"RTI player effects cancelled for the level transition.\n  Reason: {reason}");
        }
    }

    /// <summary>
    /// Shared by both cancel paths. Each counter is bumped inside its own lock, so code reading
    /// that counter under the same lock sees either the old or the new value, never a torn update.
    /// </summary>
    private static void CancelLocalPlayerEffectVersions()
    {
        lock (HourglassEffectLock)
        {
            hourglassEffectVersion++;
        }

        lock (MoshpitEffectLock)
        {
            moshpitEffectVersion++;
        }

        lock (DiscombobulateEffectLock)
        {
            discombobulateEffectVersion++;
        }

        lock (CrouchRestRegenLock)
        {
            crouchRestRegenVersion++;
        }

        activeLocalMoshpitStatusZoneCount = 0;
    }

    /// <summary>
    /// Logs StatsManager methods whose names mention upgrade or player, and scene MonoBehaviours
    /// whose type names suggest upgrades, stamina, strength or tumbling. The logging check comes
    /// before the guard is set, so if logging is turned on later, the dump still runs once.
    /// </summary>
    private static void DumpRuntimeUpgradeDiagnosticsOnce()
    {
        if (!Plugin.ExtendedLogging.Value)
        {
            return;
        }

        if (runtimeUpgradeDiagnosticsDumped)
        {
            return;
        }

        runtimeUpgradeDiagnosticsDumped = true;

        StringBuilder sb = new();

        sb.AppendLine("RTI runtime upgrade diagnostics:");

        // Each section has its own try, so a reflection failure in the StatsManager section still
        // lets the MonoBehaviour section run, and both results reach the log.
        try
        {
            object? statsManager = StatsManager.instance;

            if (statsManager == null)
            {
                sb.AppendLine("StatsManager.instance: null");
            }
            else
            {
                Type statsType = statsManager.GetType();

                sb.AppendLine($"StatsManager type: {statsType.FullName}");
                sb.AppendLine("StatsManager upgrade-related methods:");

                MethodInfo[] methods = statsType.GetMethods(
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                foreach (MethodInfo method in methods)
                {
                    // IndexOf below zero means the substring is absent. A method is kept if its
                    // name contains either word in any case.
                    if (method.Name.IndexOf("upgrade", StringComparison.OrdinalIgnoreCase) < 0 &&
                        method.Name.IndexOf("player", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    sb.AppendLine("  - " + FormatMethodSignature(method));
                }
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine("StatsManager diagnostics failed: " + ex.Message);
        }

        try
        {
            sb.AppendLine("Upgrade-related MonoBehaviours:");

            // Includes inactive objects, so disabled upgrade components are listed as well.
            MonoBehaviour[] behaviours = Object.FindObjectsByType<MonoBehaviour>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);

            int count = 0;

            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour == null)
                {
                    continue;
                }

                Type type = behaviour.GetType();
                string typeName = type.FullName ?? type.Name;

                if (typeName.IndexOf("upgrade", StringComparison.OrdinalIgnoreCase) < 0 &&
                    typeName.IndexOf("stamina", StringComparison.OrdinalIgnoreCase) < 0 &&
                    typeName.IndexOf("strength", StringComparison.OrdinalIgnoreCase) < 0 &&
                    typeName.IndexOf("tumble", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                sb.AppendLine("  - " + typeName + " on " + behaviour.gameObject.name);

                MethodInfo[] methods = type.GetMethods(
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                foreach (MethodInfo method in methods)
                {
                    // Skips methods declared on Unity's base component classes. Object here is
                    // UnityEngine.Object through the using alias.
                    if (method.DeclaringType == typeof(MonoBehaviour) ||
                        method.DeclaringType == typeof(Behaviour) ||
                        method.DeclaringType == typeof(Component) ||
                        method.DeclaringType == typeof(Object))
                    {
                        continue;
                    }

                    // These are loose substring filters. For example, a method named "Reset" is
                    // kept because it contains "set".
                    if (method.Name.IndexOf("upgrade", StringComparison.OrdinalIgnoreCase) < 0 &&
                        method.Name.IndexOf("apply", StringComparison.OrdinalIgnoreCase) < 0 &&
                        method.Name.IndexOf("update", StringComparison.OrdinalIgnoreCase) < 0 &&
                        method.Name.IndexOf("set", StringComparison.OrdinalIgnoreCase) < 0 &&
                        method.Name.IndexOf("start", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    sb.AppendLine("      " + FormatMethodSignature(method));
                }

                // Counts listed behaviours, not methods. The 80th behaviour is still written
                // before the truncation note is added and the loop stops.
                count++;

                if (count >= 80)
                {
                    sb.AppendLine("  - ... truncated");
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine("MonoBehaviour diagnostics failed: " + ex.Message);
        }

        Plugin.Log.LogInfo(sb.ToString());
    }

    /// <summary>
    /// Logs filtered fields, properties and methods of the local controller and avatar, then of
    /// relevant avatar child components (capped at 40) and relevant scene MonoBehaviours (capped at
    /// 80). It shares the once-only and logging-first ordering of the upgrade dump.
    /// </summary>
    private static void DumpLivePlayerRuntimeDiagnosticsOnce()
    {
        if (!Plugin.ExtendedLogging.Value)
        {
            return;
        }

        if (livePlayerRuntimeDiagnosticsDumped)
        {
            return;
        }

        livePlayerRuntimeDiagnosticsDumped = true;

        StringBuilder sb = new();

        sb.AppendLine("RTI live player runtime diagnostics:");

        // Null instances are handled inside DumpRuntimeObjectMembers, which writes a single
        // "label: null" line for them.
        DumpRuntimeObjectMembers(sb, "PlayerController.instance", PlayerController.instance);
        DumpRuntimeObjectMembers(sb, "PlayerAvatar.instance", PlayerAvatar.instance);

        try
        {
            if (PlayerAvatar.instance != null)
            {
                // Passing true includes components on inactive children of the avatar.
                Component[] components = PlayerAvatar.instance.GetComponentsInChildren<Component>(true);

                sb.AppendLine("PlayerAvatar child components:");

                int count = 0;

                foreach (Component component in components)
                {
                    if (component == null)
                    {
                        continue;
                    }

                    Type type = component.GetType();
                    string typeName = type.FullName ?? type.Name;

                    if (!RuntimeTypeLooksRelevant(typeName))
                    {
                        continue;
                    }

                    sb.AppendLine("  - " + typeName + " on " + component.gameObject.name);
                    // The extra indent nests each component's member lines under its "on" line.
                    DumpRuntimeObjectMembers(sb, "    component " + typeName, component, "    ");

                    count++;

                    if (count >= 40)
                    {
                        sb.AppendLine("  - ... component diagnostics truncated");
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine("PlayerAvatar child component diagnostics failed: " + ex.Message);
        }

        try
        {
            MonoBehaviour[] behaviours = Object.FindObjectsByType<MonoBehaviour>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);

            sb.AppendLine("Relevant scene MonoBehaviours:");

            int count = 0;

            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour == null)
                {
                    continue;
                }

                Type type = behaviour.GetType();
                string typeName = type.FullName ?? type.Name;

                if (!RuntimeTypeLooksRelevant(typeName))
                {
                    continue;
                }

                sb.AppendLine("  - " + typeName + " on " + behaviour.gameObject.name);
                DumpRuntimeObjectMembers(sb, "    scene component " + typeName, behaviour, "    ");

                count++;

                if (count >= 80)
                {
                    sb.AppendLine("  - ... scene behaviour diagnostics truncated");
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine("Scene MonoBehaviour diagnostics failed: " + ex.Message);
        }

        Plugin.Log.LogInfo(sb.ToString());
    }

    /// <summary>
    /// Writes the type name, then three capped sections of fields, properties and methods filtered
    /// by RuntimeMemberLooksRelevant. Each section is wrapped separately, so one failing section
    /// does not hide the others. A null builder is ignored.
    /// </summary>
    private static void DumpRuntimeObjectMembers(
        StringBuilder sb,
        string label,
        object? target,
        string indent = "")
    {
        if (sb == null)
        {
            return;
        }

        if (target == null)
        {
            sb.AppendLine(indent + label + ": null");
            return;
        }

        Type type = target.GetType();

        sb.AppendLine(indent + label + " type: " + (type.FullName ?? type.Name));

        try
        {
            FieldInfo[] fields = type.GetFields(
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

            int count = 0;

            foreach (FieldInfo field in fields)
            {
                if (!RuntimeMemberLooksRelevant(field.Name))
                {
                    continue;
                }

                object? value = null;

                try
                {
                    // Static fields are read with a null target, as reflection requires.
                    value = field.GetValue(field.IsStatic ? null : target);
                }
                catch
                {
                }

                sb.AppendLine(indent + "  field " + field.FieldType.Name + " " + field.Name + " = " + FormatRuntimeDiagnosticValue(value));

                count++;

                if (count >= 80)
                {
                    sb.AppendLine(indent + "  ... fields truncated");
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine(indent + "  field diagnostics failed: " + ex.Message);
        }

        try
        {
            PropertyInfo[] properties = type.GetProperties(
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

            int count = 0;

            foreach (PropertyInfo property in properties)
            {
                // Write-only properties have no getter and are skipped.
                if (!property.CanRead)
                {
                    continue;
                }

                if (!RuntimeMemberLooksRelevant(property.Name))
                {
                    continue;
                }

                object? value = null;

                try
                {
                    // Passing true also finds non-public getters, which decide whether the
                    // property is read as static. Indexed properties throw without index
                    // arguments; that is caught below and prints as null.
                    MethodInfo? getter = property.GetGetMethod(true);
                    value = property.GetValue(getter != null && getter.IsStatic ? null : target);
                }
                catch
                {
                }

                sb.AppendLine(indent + "  property " + property.PropertyType.Name + " " + property.Name + " = " + FormatRuntimeDiagnosticValue(value));

                count++;

                if (count >= 80)
                {
                    sb.AppendLine(indent + "  ... properties truncated");
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine(indent + "  property diagnostics failed: " + ex.Message);
        }

        try
        {
            MethodInfo[] methods = type.GetMethods(
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

            int count = 0;

            foreach (MethodInfo method in methods)
            {
                // Only Unity base classes are filtered here. System.Object members such as
                // ToString pass this check but are usually removed by the name filter below.
                if (method.DeclaringType == typeof(MonoBehaviour) ||
                    method.DeclaringType == typeof(Behaviour) ||
                    method.DeclaringType == typeof(Component) ||
                    method.DeclaringType == typeof(Object))
                {
                    continue;
                }

                if (!RuntimeMemberLooksRelevant(method.Name))
                {
                    continue;
                }

                sb.AppendLine(indent + "  method " + FormatMethodSignature(method));

                count++;

                if (count >= 80)
                {
                    sb.AppendLine(indent + "  ... methods truncated");
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine(indent + "  method diagnostics failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Lowercases the name and matches substrings. For example, "PlayerAvatar" becomes
    /// "playeravatar", which contains "player". Blank names are treated as irrelevant.
    /// </summary>
    private static bool RuntimeTypeLooksRelevant(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string text = value.ToLowerInvariant();

        return text.Contains("player") ||
               text.Contains("upgrade") ||
               text.Contains("grab") ||
               text.Contains("phys") ||
               text.Contains("stamina") ||
               text.Contains("energy") ||
               text.Contains("battery") ||
               text.Contains("charge") ||
               text.Contains("sprint") ||
               text.Contains("speed") ||
               text.Contains("crouch") ||
               text.Contains("jump") ||
               text.Contains("tumble") ||
               text.Contains("wing") ||
               text.Contains("launch");
    }

    /// <summary>
    /// Matching is loose on purpose of substrings: "Restart" is kept because it contains "rest".
    /// Blank names are treated as irrelevant.
    /// </summary>
    private static bool RuntimeMemberLooksRelevant(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string text = value.ToLowerInvariant();

        return text.Contains("upgrade") ||
               text.Contains("strength") ||
               text.Contains("range") ||
               text.Contains("grab") ||
               text.Contains("stamina") ||
               text.Contains("energy") ||
               text.Contains("battery") ||
               text.Contains("charge") ||
               text.Contains("sprint") ||
               text.Contains("speed") ||
               text.Contains("move") ||
               text.Contains("crouch") ||
               text.Contains("rest") ||
               text.Contains("jump") ||
               text.Contains("extra") ||
               text.Contains("tumble") ||
               text.Contains("wing") ||
               text.Contains("launch") ||
               text.Contains("force") ||
               text.Contains("throw");
    }

    /// <summary>
    /// Turns a reflected value into one short log token. Strings are quoted, floats and doubles are
    /// trimmed to three decimals (1.23456 becomes "1.235", 2 becomes "2") and vectors are printed
    /// per axis. Live Unity objects print as type plus name, and enums print as their name. Any
    /// other type prints only its type name, such as "List`1" for a List&lt;int&gt;.
    /// </summary>
    private static string FormatRuntimeDiagnosticValue(object? value)
    {
        if (value == null)
        {
            return "null";
        }

        try
        {
            if (value is string s)
            {
                return "\"" + s + "\"";
            }

            if (value is float f)
            {
                return f.ToString("0.###");
            }

            if (value is double d)
            {
                return d.ToString("0.###");
            }

            if (value is int || value is bool || value is long || value is short || value is byte)
            {
                return value.ToString() ?? "";
            }

            if (value is Vector3 v)
            {
                return "(" + v.x.ToString("0.###") + ", " + v.y.ToString("0.###") + ", " + v.z.ToString("0.###") + ")";
            }

            // A destroyed Unity object fails Unity's null check here, so it falls through and
            // prints only its type name.
            UnityEngine.Object? unityObject = value as UnityEngine.Object;

            if (unityObject != null)
            {
                return unityObject.GetType().Name + " " + unityObject.name;
            }

            Type type = value.GetType();

            if (type.IsEnum)
            {
                return value.ToString() ?? "";
            }

            return type.Name;
        }
        catch
        {
            return "unreadable";
        }
    }

    /// <summary>
    /// Builds a short signature from CLR type names. For example, a float setter prints as "Void
    /// SetSpeed(Single value)". A null method gives an empty string.
    /// </summary>
    private static string FormatMethodSignature(MethodInfo? method)
    {
        if (method == null)
        {
            return "";
        }

        ParameterInfo[] parameters = method.GetParameters();
        List<string> parts = new();

        foreach (ParameterInfo parameter in parameters)
        {
            parts.Add(parameter.ParameterType.Name + " " + parameter.Name);
        }

        return method.ReturnType.Name + " " + method.Name + "(" + string.Join(", ", parts.ToArray()) + ")";
    }

    /// <summary>
    /// Runs every presentation step for all targets first, whether or not the local player is among
    /// them. After that, it applies the gameplay effect locally only when ShouldApplyToLocalPlayer
    /// agrees, or when the key is the tether. It returns false with that check's reason if the
    /// local player is not targeted, and true once ApplyLocalEffect has run.
    /// </summary>
    public static bool ApplyLocalIfTargeted(
        string effectKey,
        string effectName,
        float duration,
        float strength,
        List<RtiTargetPlayerInfo> targets,
        string user,
        string triggerId,
        out string reason,
        string effectData = "")
    {
        reason = "";

        // Only discombobulate, protein and fairy start a voice session; any other key returns
        // early inside the call.
        ApplyVoicePresentationForTargets(effectKey, duration, targets, user, triggerId, "host/local voice presentation");

        // Invisibility gets an authoritative pass and a presentation pass, both over the same
        // targets.
        if (string.Equals(effectKey, EffectInvisibility, StringComparison.OrdinalIgnoreCase))
        {
            RtiInvisibilityManager.ApplyAuthoritativeForTargets(
                duration,
                targets,
                user,
                triggerId,
                "host/local execution");

            RtiInvisibilityManager.ApplyPresentationForTargets(
                duration,
                targets,
                user,
                triggerId,
                "host/local execution");
        }

        if (string.Equals(effectKey, EffectProtein, StringComparison.OrdinalIgnoreCase))
        {
            RtiProteinVisualManager.ApplyPresentationForTargets(
                duration,
                targets,
                user,
                triggerId,
                "host/local execution");
        }

        if (string.Equals(effectKey, EffectCloudstrider, StringComparison.OrdinalIgnoreCase))
        {
            RtiCloudstriderOutlineVisualManager.ApplyPresentationForTargets(
                duration,
                targets,
                user,
                triggerId,
                "host/local execution");
        }

        if (string.Equals(effectKey, EffectCelerity, StringComparison.OrdinalIgnoreCase))
        {
            RtiCelerityOutlineVisualManager.ApplyPresentationForTargets(
                duration,
                targets,
                user,
                triggerId,
                "host/local execution");
        }

        // Called for every key; the outline manager receives the key and decides which effects it
        // handles.
        RtiEventPlayerOutlineVisualManager.ApplyPresentationForTargets(
            effectKey,
            duration,
            targets,
            user,
            triggerId,
            "host/local execution");

        if (ShouldPlayTargetedPlayerEffectVfx(effectKey))
        {
            PlayPlayerEffectVfxForTargets(effectName, user, triggerId, targets, "host/local execution");
        }

        // The tether skips the target check, so every client reaches ApplyLocalEffect and works
        // out its own part from the effect data.
        bool tetherCanApplyToAnyLocalLinkedActor = string.Equals(
            effectKey,
            EffectTether,
            StringComparison.OrdinalIgnoreCase);

        if (!tetherCanApplyToAnyLocalLinkedActor && !ShouldApplyToLocalPlayer(targets, out reason))
        {
            return false;
        }

        if (tetherCanApplyToAnyLocalLinkedActor)
        {
            // For the tether, the reason is informational only, because the method still returns
            // true.
            reason = "Tether local participation is resolved from the serialized link data so every actor in an odd-player chain can apply its own movement.";
        }

        ApplyLocalEffect(
            effectKey,
            effectName,
            duration,
            strength,
            user,
            triggerId,
            "host/local execution",
            false,
            effectData);

        return true;
    }

    /// <summary>
    /// Network entry point for voice presentation. Targets arrive as a CSV of actor numbers, and
    /// unlike the local path there is no fallback to the local actor when the list is empty.
    /// </summary>
    public static void ApplyVoicePresentationFromNetwork(
        string effectKey,
        float duration,
        string targetActorNumbersCsv,
        string user,
        string triggerId,
        string source)
    {
        if (!IsVoicePresentationEffect(effectKey))
        {
            return;
        }

        List<int> targetActorNumbers = ParseActorNumberCsv(targetActorNumbersCsv);

        if (targetActorNumbers.Count == 0)
        {
            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    $"RTI voice presentation ignored because no target actors were supplied.\n" +
                    $"  Effect: {effectKey}\n" +
                    $"  Trigger ID: {triggerId}\n" +
                    $"  Target actors: {targetActorNumbersCsv}");
            }

            return;
        }

        // The session runs as a coroutine through the dispatcher, because it yields once per frame
        // and touches Unity objects.
        MainThreadDispatcher.StartRoutine(ApplyVoicePresentationSession(
            effectKey,
            duration,
            targetActorNumbers,
            user,
            triggerId,
            source));
    }

    /// <summary>
    /// Local counterpart of the network entry. Target infos are turned into actor numbers, and only
    /// when offline does an empty list fall back to the local actor.
    /// </summary>
    private static void ApplyVoicePresentationForTargets(
        string effectKey,
        float duration,
        List<RtiTargetPlayerInfo>? targets,
        string user,
        string triggerId,
        string source)
    {
        if (!IsVoicePresentationEffect(effectKey))
        {
            return;
        }

        List<int> targetActorNumbers = BuildVoiceTargetActorList(targets);

        // In multiplayer, an empty list stays empty, so nothing is presented instead of pitching
        // the host's own avatar.
        if (targetActorNumbers.Count == 0 && !IsMultiplayer())
        {
            int localActorNumber = GetLocalActorNumber();

            if (localActorNumber > 0)
            {
                targetActorNumbers.Add(localActorNumber);
            }
        }

        if (targetActorNumbers.Count == 0)
        {
            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    $"RTI voice presentation ignored because no target actors could be resolved.\n" +
                    $"  Effect: {effectKey}\n" +
                    $"  Trigger ID: {triggerId}");
            }

            return;
        }

        MainThreadDispatcher.StartRoutine(ApplyVoicePresentationSession(
            effectKey,
            duration,
            targetActorNumbers,
            user,
            triggerId,
            source));
    }

    private static bool IsVoicePresentationEffect(string effectKey)
    {
        return string.Equals(effectKey, EffectDiscombobulate, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(effectKey, EffectProtein, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(effectKey, EffectFairy, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Collects distinct positive actor numbers. A local target with no actor number takes the
    /// local one, and numbers still zero or below are dropped. For example, targets 3, local (0
    /// becomes 5) and 3 give [3, 5].
    /// </summary>
    private static List<int> BuildVoiceTargetActorList(List<RtiTargetPlayerInfo>? targets)
    {
        List<int> actorNumbers = new();

        if (targets == null)
        {
            return actorNumbers;
        }

        foreach (RtiTargetPlayerInfo? target in targets)
        {
            if (target == null)
            {
                continue;
            }

            int actorNumber = target.ActorNumber;

            if (actorNumber <= 0 && target.IsLocal)
            {
                actorNumber = GetLocalActorNumber();
            }

            if (actorNumber > 0 && !actorNumbers.Contains(actorNumber))
            {
                actorNumbers.Add(actorNumber);
            }
        }

        return actorNumbers;
    }

    /// <summary>
    /// Re-applies voice pitch every frame until the duration runs out, the session is superseded,
    /// the level changes, or every target is retired. Per-actor retirement covers generation
    /// changes, avatar swaps and death. Only avatar swaps and death release pitch here; a
    /// generation change leaves release to whoever advanced it.
    /// </summary>
    private static IEnumerator ApplyVoicePresentationSession(
        string effectKey,
        float duration,
        List<int> targetActorNumbers,
        string user,
        string triggerId,
        string source)
    {
        // Clamps very short or negative durations. For example, a duration of 0 runs for 0.25
        // seconds.
        duration = Math.Max(0.25f, duration);

        if (targetActorNumbers == null || targetActorNumbers.Count == 0)
        {
            yield break;
        }

        string sessionKey = BuildVoicePresentationSessionKey(effectKey, triggerId, targetActorNumbers);
        // Starting a session with the same key returns a new version.
        // IsVoicePresentationSessionCurrent then fails for older runs with that key, so they stop.
        int version = BeginVoicePresentationSession(sessionKey);

        // Generations are captured before the first yield, so a cancel arriving during that frame
        // is still detected.
        int levelGeneration = RtiPlayerEffectLifecycle.CaptureLevelGeneration();
        Dictionary<int, int> actorGenerations = CaptureVoicePresentationActorGenerations(targetActorNumbers);
        HashSet<int> retiredActorNumbers = new();

        // Voice pitch is owned per target actor instead of per effect key. A retired
        // or superseded voice session must never force-release a newer pitch session
        // that is still running on the same player, and Photon actor numbers can be
        // reused after departures.
        Dictionary<int, int> resolvedAvatarInstanceIds = new();

        // Waits one frame before the loop starts. The end time is measured from after this wait.
        yield return null;

        if (Plugin.ExtendedLogging.Value)
        {
            Plugin.Log.LogInfo(
                $"RTI voice presentation started.\n" +
                $"  Effect: {effectKey}\n" +
                $"  Trigger ID: {triggerId}\n" +
                $"  User: {user}\n" +
                $"  Source: {source}\n" +
                $"  Duration: {duration:0.###}\n" +
                $"  Target actors: {FormatActorNumberList(targetActorNumbers)}");
        }

        float endTime = Time.time + duration;

        try
        {
            while (Time.time < endTime)
            {
                // Leaving with yield break still runs the finally block below, which ends the
                // session.
                if (!IsVoicePresentationSessionCurrent(sessionKey, version) ||
                    !RtiPlayerEffectLifecycle.IsLevelGenerationCurrent(levelGeneration))
                {
                    yield break;
                }

                List<RtiTargetPlayerInfo> runtimePlayers = RtiTargetPlayerResolver.GetAllPlayers();
                // Read once per frame, so the discombobulate pulse moves over time.
                float voicePitch = GetVoicePresentationPitch(effectKey);

                foreach (int actorNumber in targetActorNumbers)
                {
                    if (retiredActorNumbers.Contains(actorNumber))
                    {
                        continue;
                    }

                    if (!IsVoicePresentationActorGenerationCurrent(actorNumber, actorGenerations))
                    {
                        retiredActorNumbers.Add(actorNumber);
                        continue;
                    }

                    PlayerAvatar? targetAvatar = ResolveVoiceTargetAvatar(actorNumber, runtimePlayers);

                    // A missing avatar is not retired; it is looked up again next frame.
                    if (targetAvatar == null)
                    {
                        continue;
                    }

                    int avatarInstanceId = 0;

                    try
                    {
                        avatarInstanceId = targetAvatar.GetInstanceID();
                    }
                    catch
                    {
                        // The avatar cannot be identified this frame. Continue with the
                        // normal stale-object validation but do not change ownership.
                    }

                    // An instance id of 0 means the avatar could not be identified, so ownership
                    // tracking is left as it was.
                    if (avatarInstanceId != 0)
                    {
                        // A different avatar for the same actor number means the player was
                        // replaced, for example after an actor number was reused. The actor is
                        // retired, and the pitch is released on the avatar now found.
                        if (resolvedAvatarInstanceIds.TryGetValue(actorNumber, out int previousAvatarInstanceId) &&
                            previousAvatarInstanceId != 0 &&
                            previousAvatarInstanceId != avatarInstanceId)
                        {
                            retiredActorNumbers.Add(actorNumber);
                            CancelVoicePitchForAvatar(
                                targetAvatar,
                                "target player avatar changed during voice presentation");
                            continue;
                        }

                        resolvedAvatarInstanceIds[actorNumber] = avatarInstanceId;
                    }

                    if (RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(targetAvatar))
                    {
                        retiredActorNumbers.Add(actorNumber);
                        CancelVoicePitchForAvatar(
                            targetAvatar,
                            "target player died during voice presentation");
                        continue;
                    }

                    // Applied every frame, so pitch changes from other code are overwritten until
                    // the session stops.
                    ApplyVoicePitchPresentation(targetAvatar, voicePitch);
                }

                yield return null;
            }
        }
        finally
        {
            // Runs on timeout, on every yield break inside the loop, and when the coroutine is
            // disposed, so the session entry is always released at those points.
            EndVoicePresentationSession(sessionKey, version);

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    $"RTI voice presentation ended.\n" +
                    $"  Effect: {effectKey}\n" +
                    $"  Trigger ID: {triggerId}\n" +
                    $"  Target actors: {FormatActorNumberList(targetActorNumbers)}");
            }
        }
    }

    /// <summary>
    /// Maps the effect key to a pitch. For discombobulate, the sine is mapped from −1..1 to 0..1
    /// (sin −1 gives 0, 0 gives 0.5, 1 gives 1) before GetVoicePitch converts it. Protein and fairy
    /// use fixed options. Any other key gets 0.65.
    /// </summary>
    private static float GetVoicePresentationPitch(string effectKey)
    {
        if (string.Equals(effectKey, EffectDiscombobulate, StringComparison.OrdinalIgnoreCase))
        {
            float pulse = (Mathf.Sin(Time.time * RtiDiscombobulateEventOptions.VoicePitchPulseSpeed) + 1f) * 0.5f;
            return RtiDiscombobulateEventOptions.GetVoicePitch(pulse);
        }

        if (string.Equals(effectKey, EffectProtein, StringComparison.OrdinalIgnoreCase))
        {
            return RtiVoicePitchOptions.Protein;
        }

        if (string.Equals(effectKey, EffectFairy, StringComparison.OrdinalIgnoreCase))
        {
            return RtiVoicePitchOptions.Fairy;
        }

        return 0.65f;
    }

    /// <summary>
    /// Finds the avatar whose runtime info has this actor number. When the number is not positive
    /// or no match is found, it returns the local avatar offline and null in multiplayer, so
    /// another player's voice is never changed on a guess.
    /// </summary>
    private static PlayerAvatar? ResolveVoiceTargetAvatar(
        int actorNumber,
        List<RtiTargetPlayerInfo> runtimePlayers)
    {
        if (actorNumber <= 0)
        {
            return IsMultiplayer() ? null : PlayerAvatar.instance;
        }

        if (runtimePlayers != null)
        {
            foreach (RtiTargetPlayerInfo runtimePlayer in runtimePlayers)
            {
                if (runtimePlayer == null ||
                    runtimePlayer.Avatar == null)
                {
                    continue;
                }

                if (runtimePlayer.ActorNumber == actorNumber)
                {
                    return runtimePlayer.Avatar;
                }
            }
        }

        return IsMultiplayer() ? null : PlayerAvatar.instance;
    }

    /// <summary>
    /// Only the local avatar is paired with the local PlayerController; any other avatar gets a
    /// null controller.
    /// </summary>
    private static void ApplyVoicePitchPresentation(PlayerAvatar targetAvatar, float voicePitch)
    {
        if (targetAvatar == null)
        {
            return;
        }

        PlayerController? targetPlayer = null;

        if (PlayerAvatar.instance != null &&
            targetAvatar.GetInstanceID() == PlayerAvatar.instance.GetInstanceID())
        {
            targetPlayer = PlayerController.instance;
        }

        ApplyVoicePitchOverride(
            targetAvatar,
            targetPlayer,
            voicePitch,
            1.0f,
            2.0f,
            0.1f);
    }

    /// <summary>
    /// Key format is "effect|trigger|actors", with the effect trimmed and lowercased. A blank
    /// trigger is replaced with the current frame count, so untriggered sessions in different
    /// frames get different keys. Two in the same frame with the same effect and actors share a
    /// key, and the newer one supersedes the older.
    /// </summary>
    private static string BuildVoicePresentationSessionKey(
        string effectKey,
        string triggerId,
        List<int> targetActorNumbers)
    {
        string normalizedTriggerId = string.IsNullOrWhiteSpace(triggerId)
            ? "no-trigger-" + Time.frameCount
            : triggerId.Trim();

        return (effectKey ?? "").Trim().ToLowerInvariant() + "|" +
               normalizedTriggerId + "|" +
               FormatActorNumberList(targetActorNumbers);
    }

    /// <summary>
    /// Snapshots each positive, distinct actor's generation under the lock. An actor with no entry
    /// is recorded as 0.
    /// </summary>
    private static Dictionary<int, int> CaptureVoicePresentationActorGenerations(List<int> actorNumbers)
    {
        Dictionary<int, int> result = new();

        if (actorNumbers == null)
        {
            return result;
        }

        lock (VoicePresentationLock)
        {
            foreach (int actorNumber in actorNumbers)
            {
                if (actorNumber <= 0 ||
                    result.ContainsKey(actorNumber))
                {
                    continue;
                }

                if (!VoicePresentationActorGenerations.TryGetValue(actorNumber, out int generation))
                {
                    generation = 0;
                }

                result[actorNumber] = generation;
            }
        }

        return result;
    }

    /// <summary>
    /// Actor numbers that are not positive, or were never captured, always count as current.
    /// Otherwise the captured generation is compared with the live one under the lock, treating a
    /// missing live entry as 0.
    /// </summary>
    private static bool IsVoicePresentationActorGenerationCurrent(
        int actorNumber,
        Dictionary<int, int> capturedGenerations)
    {
        if (actorNumber <= 0 || capturedGenerations == null)
        {
            return true;
        }

        if (!capturedGenerations.TryGetValue(actorNumber, out int capturedGeneration))
        {
            return true;
        }

        lock (VoicePresentationLock)
        {
            if (!VoicePresentationActorGenerations.TryGetValue(actorNumber, out int currentGeneration))
            {
                currentGeneration = 0;
            }

            return currentGeneration == capturedGeneration;
        }
    }

    /// <summary>
    /// Adds one to the actor's generation, starting from 0 when absent: the first call stores 1.
    /// Every session holding the older value then retires that actor.
    /// </summary>
    private static void AdvanceVoicePresentationActorGeneration(int actorNumber)
    {
        if (actorNumber <= 0)
        {
            return;
        }

        lock (VoicePresentationLock)
        {
            if (!VoicePresentationActorGenerations.TryGetValue(actorNumber, out int generation))
            {
                generation = 0;
            }

            VoicePresentationActorGenerations[actorNumber] = generation + 1;
        }
    }
}
