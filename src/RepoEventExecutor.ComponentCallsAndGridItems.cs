/*
 * Provides reflection helpers that find components by type name on a spawned object and every
 * descendant, including inactive ones, and then call a method, set a field or write a diagnostic
 * dump to Plugin.Log. It also runs two event kinds. A player effect event resolves its targets,
 * applies the effect locally and broadcasts it over the network. A grid item event spawns an item
 * on free grid cells around each target. Both event paths first pass CanExecuteEvents, then
 * resolve targets, and then report the outcome through the out message. The invoke and set helpers
 * return false for a null object, when nothing matches, or when the reflected call throws; a throw
 * is also logged as a warning.
 */
using BepInEx.Logging;
using REPOLib.Modules;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using MenuLib;
using UnityEngine;
using UnityEngine.AI;

namespace RepoTwitchIntegration;

public static partial class RepoEventExecutor {
    /// <summary>
    /// Builds a launch direction pointing away from the local player along the ground, tilted up by
    /// a fixed 0.35 and jittered by a random vector inside a sphere of radius
    /// 0.2. With no spawned object or no local avatar
    /// the base is Vector3.forward. Example: an offset of (3, 0, 4) normalizes to (0.6, 0, 0.8),
    /// then becomes (0.6, 0.35, 0.8) before the jitter and the final normalize.
    /// </summary>
    private static Vector3 GetRubberDuckLaunchDirection(GameObject spawnedObject) {
        // Used unchanged when either the spawned object or the local avatar is missing.
        Vector3 direction = Vector3.forward;

        if (spawnedObject != null && PlayerAvatar.instance != null) {
            direction = spawnedObject.transform.position - PlayerAvatar.instance.transform.position;
            // Flattening the offset keeps the upward tilt fixed at 0.35, whatever the height
            // difference between the object and the player.
            direction.y = 0f;

            // A squared length under 0.01 means the two are less than 0.1 units apart
            // horizontally, so the offset gives no usable direction and the player's facing is
            // used instead.
            if (direction.sqrMagnitude < 0.01f)
                direction = PlayerAvatar.instance.transform.forward;
        }

        // Normalizing before the lift is added makes the 0.35 tilt and the 0.2 jitter relative to
        // a unit-length base, whatever the original distance.
        direction.Normalize();
        direction += Vector3.up * 0.35f;
        direction += UnityEngine.Random.insideUnitSphere * 0.20f;

        return direction.normalized;
    }

    /// <summary>
    /// Returns -1 when there is no local avatar or it has no photon view; otherwise returns that
    /// view's Photon ID.
    /// </summary>
    private static int GetLocalPlayerPhotonViewId() {
        if (PlayerAvatar.instance == null || PlayerAvatar.instance.photonView == null)
            return -1;

        return PlayerAvatar.instance.photonView.ViewID;
    }

    /// <summary>
    /// Walks the object's components in the order GetComponentsInChildren returns them. The first
    /// component whose short or full type name equals componentName and which has an instance
    /// method methodName(PlayerAvatar) receives the call. A component with the right name but no
    /// such method is passed over, so a later component of that name can still match. Once a method
    /// is found, the result is final: true if the call returns, false if it throws, with no further
    /// search.
    /// </summary>
    private static bool InvokeComponentMethodWithPlayerAvatar(GameObject spawnedObject, string componentName, string methodName, PlayerAvatar playerAvatar) {
        // A null avatar fails here, before any reflection runs.
        if (spawnedObject == null || playerAvatar == null)
            return false;

        // The true argument includes components on inactive children, so targets on disabled parts
        // of a prefab are found as well.
        Component[] components = spawnedObject.GetComponentsInChildren<Component>(true);

        foreach (Component component in components) {
            // Null entries in the returned array are skipped so that GetType is never called on
            // them.
            if (component == null)
                continue;

            Type componentType = component.GetType();

            // Accepting either name lets callers pass "Foo" or "Namespace.Foo".
            if (componentType.Name != componentName && componentType.FullName != componentName)
                continue;

            // The exact parameter list picks out the single-PlayerAvatar overload; an overload
            // with other parameters under the same name is not chosen.
            MethodInfo method = componentType.GetMethod(
                methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                new Type[] { typeof(PlayerAvatar) },
                null
            );

            if (method == null)
                continue;

            try {
                // An exception thrown inside the target method reaches the catch wrapped in a
                // TargetInvocationException, so the logged Message is the wrapper's text and not
                // the inner error's.
                method.Invoke(component, new object[] { playerAvatar });
                return true;
            } catch (Exception exception) {
                Plugin.Log.LogWarning(
                    $"Failed to invoke {componentName}.{methodName}(PlayerAvatar) on {spawnedObject.name}: {exception.Message}"
                );
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Works like the PlayerAvatar variant, but the target must have exactly a (bool, int)
    /// signature, and the arguments are passed in that order. The call succeeds even when no
    /// PlayerAvatar is available, since only the object is required.
    /// </summary>
    private static bool InvokeComponentMethodWithBoolInt(GameObject spawnedObject, string componentName, string methodName, bool boolValue, int intValue) {
        if (spawnedObject == null)
            return false;

        Component[] components = spawnedObject.GetComponentsInChildren<Component>(true);

        foreach (Component component in components) {
            if (component == null)
                continue;

            Type componentType = component.GetType();

            if (componentType.Name != componentName && componentType.FullName != componentName)
                continue;

            MethodInfo method = componentType.GetMethod(
                methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                new Type[] { typeof(bool), typeof(int) },
                null
            );

            if (method == null)
                continue;

            try {
                method.Invoke(component, new object[] { boolValue, intValue });
                return true;
            }
            catch (Exception exception) {
                Plugin.Log.LogWarning(
                    $"Failed to invoke {componentName}.{methodName}({boolValue}, {intValue}) on {spawnedObject.name}: {exception.Message}"
                );
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Writes a single info log entry for a spawned object. It holds the root transform, then the
    /// transform and every readable instance field of components whose short type name is exactly
    /// one of four names, then each descendant transform whose lowercased name contains one of six
    /// fragments. The stage text only labels the dump. Because the whole body sits in a try, a
    /// failure anywhere produces one warning instead of an exception.
    /// </summary>
    private static void DumpStaffRuntimeState(GameObject spawnedObject, string stage) {
        if (spawnedObject == null)
            return;

        try {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine("Dumgolf staff diagnostic dump:");
            builder.AppendLine("  Stage: " + stage);
            builder.AppendLine("  Object: " + spawnedObject.name);
            builder.AppendLine("  Root position: " + spawnedObject.transform.position);
            builder.AppendLine("  Root rotation: " + spawnedObject.transform.eulerAngles);
            builder.AppendLine("  Root forward: " + spawnedObject.transform.forward);
            builder.AppendLine("  Root up: " + spawnedObject.transform.up);
            builder.AppendLine("  Root right: " + spawnedObject.transform.right);

            Component[] components = spawnedObject.GetComponentsInChildren<Component>(true);

            foreach (Component component in components) {
                if (component == null)
                    continue;

                Type type = component.GetType();

                // The comparison is exact and case-sensitive on the short type name, so a subclass
                // with a different name is not dumped.
                if (type.Name != "SemiLaser" &&
                    type.Name != "ValuableWizardStaff" &&
                    type.Name != "HurtCollider" &&
                    type.Name != "LineRenderer")
                    continue;

                builder.AppendLine("  Component: " + type.FullName);
                builder.AppendLine("    Transform name: " + component.transform.name);
                builder.AppendLine("    Position: " + component.transform.position);
                builder.AppendLine("    Rotation: " + component.transform.eulerAngles);
                builder.AppendLine("    Forward: " + component.transform.forward);
                builder.AppendLine("    Up: " + component.transform.up);
                builder.AppendLine("    Right: " + component.transform.right);

                // Without DeclaredOnly, this list also includes public and protected fields
                // inherited from base classes, not just the fields the type itself declares.
                FieldInfo[] fields = type.GetFields(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                );

                foreach (FieldInfo field in fields) {
                    object value = null;

                    // A getter failure on one field is replaced by a placeholder, so the rest of
                    // the dump still gets written.
                    try {
                        value = field.GetValue(component);
                    } catch {
                        value = "<unreadable>";
                    }

                    builder.AppendLine("    Field: " + field.Name + " : " + field.FieldType.Name + " = " + FormatDiagnosticValue(value));
                }
            }

            builder.AppendLine("  Relevant child transforms:");

            // This list includes the root's own transform as well as those of its descendants.
            Transform[] transforms = spawnedObject.GetComponentsInChildren<Transform>(true);

            foreach (Transform transform in transforms) {
                // Lowercasing makes the match case-insensitive; for example, "LaserBeam" becomes
                // "laserbeam" and matches both "laser" and "beam".
                string name = transform.name.ToLowerInvariant();

                if (!name.Contains("laser") &&
                    !name.Contains("beam") &&
                    !name.Contains("hurt") &&
                    !name.Contains("staff") &&
                    !name.Contains("particle") &&
                    !name.Contains("line"))
                    continue;

                builder.AppendLine("    " + transform.name + " | pos: " + transform.position + " | rot: " + transform.eulerAngles + " | forward: " + transform.forward + " | up: " + transform.up + " | right: " + transform.right);
            }

            Plugin.Log.LogInfo(builder.ToString());
        } catch (Exception exception) {
            Plugin.Log.LogWarning("Failed to dump staff runtime state: " + exception.Message);
        }
    }

    /// <summary>
    /// Dumps broader diagnostics than the staff dump. A component is included when its lowercased
    /// type name contains any of five fragments, for example "ClownTrap" through "clown" or "trap".
    /// For each such component the dump lists its declared methods with their signatures and its
    /// declared fields with their current values. No transform data is written, and any failure
    /// becomes one warning.
    /// </summary>
    private static void DumpClownSpecificDiagnostics(GameObject spawnedObject) {
        if (spawnedObject == null)
            return;

        try {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine("Clown diagnostic dump:");
            builder.AppendLine("  Object: " + spawnedObject.name);

            Component[] components = spawnedObject.GetComponentsInChildren<Component>(true);

            foreach (Component component in components) {
                if (component == null)
                    continue;

                Type type = component.GetType();
                string typeName = type.Name.ToLowerInvariant();

                if (!typeName.Contains("clown") &&
                    !typeName.Contains("trap") &&
                    !typeName.Contains("valuable") &&
                    !typeName.Contains("explod") &&
                    !typeName.Contains("hurt"))
                    continue;

                builder.AppendLine("  Component: " + type.FullName);

                // DeclaredOnly limits the list to members the component type declares itself,
                // which leaves out inherited members such as those from MonoBehaviour.
                MethodInfo[] methods = type.GetMethods(
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic |
                    BindingFlags.DeclaredOnly
                );

                foreach (MethodInfo method in methods) {
                    ParameterInfo[] parameters = method.GetParameters();
                    StringBuilder parameterText = new StringBuilder();

                    // Builds text such as "Int32 amount, Boolean force", using the CLR type names
                    // from ParameterType.Name instead of C# keywords.
                    for (int i = 0; i < parameters.Length; i++) {
                        if (i > 0)
                            parameterText.Append(", ");

                        parameterText.Append(parameters[i].ParameterType.Name);
                        parameterText.Append(" ");
                        parameterText.Append(parameters[i].Name);
                    }

                    builder.AppendLine(
                        "    Method: "
                        + method.ReturnType.Name
                        + " "
                        + method.Name
                        + "("
                        + parameterText
                        + ")"
                    );
                }

                FieldInfo[] fields = type.GetFields(
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic |
                    BindingFlags.DeclaredOnly
                );

                foreach (FieldInfo field in fields) {
                    object value = null;

                    try {
                        value = field.GetValue(component);
                    } catch {
                        value = "<unreadable>";
                    }

                    builder.AppendLine(
                        "    Field: "
                        + field.Name
                        + " : "
                        + field.FieldType.Name
                        + " = "
                        + FormatDiagnosticValue(value)
                    );
                }
            }

            Plugin.Log.LogInfo(builder.ToString());
        } catch (Exception exception) {
            Plugin.Log.LogWarning("Failed to dump clown diagnostics: " + exception.Message);
        }
    }

    /// <summary>
    /// Turns a field value into one line of log text. Transform is checked before the general
    /// Component case because a Transform is itself a Component and would otherwise print only as
    /// "Transform on name". Any other value, including the "&lt;unreadable&gt;" placeholder string,
    /// falls through to ToString.
    /// </summary>
    private static string FormatDiagnosticValue(object value) {
        if (value == null)
            return "null";

        if (value is Transform transform)
            return transform.name + " | pos: " + transform.position + " | rot: " + transform.eulerAngles;

        if (value is GameObject gameObject)
            return gameObject.name;

        if (value is Component component)
            return component.GetType().Name + " on " + component.gameObject.name;

        return value.ToString() ?? "";
    }

    /// <summary>
    /// Unlike the other invokers, this one has no component-name filter. The first component
    /// anywhere in the hierarchy whose type has an instance method called methodName is invoked
    /// with no arguments. invokedTarget holds "TypeName.methodName" on success and stays empty
    /// otherwise, and callers can log it.
    /// </summary>
    private static bool InvokeAnyComponentMethod(GameObject spawnedObject, string methodName, out string invokedTarget) {
        invokedTarget = "";

        if (spawnedObject == null)
            return false;

        Component[] components = spawnedObject.GetComponentsInChildren<Component>(true);

        foreach (Component component in components) {
            if (component == null)
                continue;

            Type componentType = component.GetType();

            MethodInfo method = componentType.GetMethod(
                methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
            );

            if (method == null)
                continue;

            try {
                // A null argument array suits parameterless methods. The first found method
                // decides the result, whether the call returns or throws.
                method.Invoke(component, null);
                invokedTarget = componentType.Name + "." + methodName;
                return true;
            } catch (Exception exception) {
                Plugin.Log.LogWarning(
                    $"Failed to invoke {componentType.Name}.{methodName} on {spawnedObject.name}: {exception.Message}"
                );
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Works the same as the other name-filtered invokers, for a method that takes exactly one
    /// bool. The value is passed through unchanged and appears in the warning if the call throws.
    /// </summary>
    private static bool InvokeComponentMethodWithBool(GameObject spawnedObject, string componentName, string methodName, bool value) {
        if (spawnedObject == null)
            return false;

        Component[] components = spawnedObject.GetComponentsInChildren<Component>(true);

        foreach (Component component in components) {
            if (component == null)
                continue;

            Type componentType = component.GetType();

            if (componentType.Name != componentName && componentType.FullName != componentName)
                continue;

            MethodInfo method = componentType.GetMethod(
                methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                new Type[] { typeof(bool) },
                null
            );

            if (method == null)
                continue;

            try {
                method.Invoke(component, new object[] { value });
                return true;
            } catch (Exception exception) {
                Plugin.Log.LogWarning(
                    $"Failed to invoke {componentName}.{methodName}({value}) on {spawnedObject.name}: {exception.Message}"
                );
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Matches the method by name alone, with no signature filter, and invokes it with no arguments
    /// on the first component of the named type that has it.
    /// </summary>
    private static bool InvokeComponentMethod(GameObject spawnedObject, string componentName, string methodName) {
        if (spawnedObject == null)
            return false;

        Component[] components = spawnedObject.GetComponentsInChildren<Component>(true);

        foreach (Component component in components) {
            if (component == null)
                continue;

            Type componentType = component.GetType();

            if (componentType.Name != componentName && componentType.FullName != componentName)
                continue;

            MethodInfo method = componentType.GetMethod(
                methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
            );

            if (method == null)
                continue;

            try {
                method.Invoke(component, null);
                return true;
            } catch (Exception exception) {
                Plugin.Log.LogWarning(
                    $"Failed to invoke {componentName}.{methodName} on {spawnedObject.name}: {exception.Message}"
                );
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// For each component of the named type, tries every method called methodName that takes
    /// exactly one enum parameter. It first looks for a value whose name matches a preferred name.
    /// Example: with preferred {"Attack", "Active"} and an enum {Idle, Active, Attack}, Attack is
    /// invoked. If none of the preferred names exist, the first value in declaration order other
    /// than Idle is used, which here would be Active. invokedTarget records
    /// "Type.Method(ValueName)". The first attempted call decides the result; if it throws, the
    /// method returns false.
    /// </summary>
    private static bool InvokeComponentEnumMethod(
        GameObject spawnedObject,
        string componentName,
        string methodName,
        string[] preferredEnumNames,
        out string invokedTarget
    ) {
        invokedTarget = "";

        if (spawnedObject == null)
            return false;

        Component[] components = spawnedObject.GetComponentsInChildren<Component>(true);

        foreach (Component component in components) {
            if (component == null)
                continue;

            Type componentType = component.GetType();

            if (componentType.Name != componentName && componentType.FullName != componentName)
                continue;

            MethodInfo[] methods = componentType.GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
            );

            foreach (MethodInfo method in methods) {
                if (method.Name != methodName)
                    continue;

                ParameterInfo[] parameters = method.GetParameters();

                if (parameters.Length != 1)
                    continue;

                Type parameterType = parameters[0].ParameterType;

                // Overloads with a non-enum parameter are skipped, so a same-named method taking
                // an int or a string is never called here.
                if (!parameterType.IsEnum)
                    continue;

                Array enumValues = Enum.GetValues(parameterType);

                // The preferred names form the outer loop, so the caller's order sets the
                // priority, not the enum's declaration order.
                foreach (string preferredName in preferredEnumNames) {
                    foreach (object enumValue in enumValues) {
                        // Converting an enum value to a string gives its member name, which is
                        // then compared with the preferred name, ignoring case.
                        string enumName = Convert.ToString(enumValue) ?? "";

                        if (!string.Equals(enumName, preferredName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        try {
                            method.Invoke(component, new object[] { enumValue });
                            invokedTarget = componentType.Name + "." + methodName + "(" + enumName + ")";
                            return true;
                        } catch (Exception exception) {
                            Plugin.Log.LogWarning(
                                $"Failed to invoke {componentType.Name}.{methodName}({enumName}) on {spawnedObject.name}: {exception.Message}"
                            );
                            return false;
                        }
                    }
                }

                // This fallback runs only when no preferred name matched on this method, and it
                // runs straight away when the preferred list is empty. An enum whose only member
                // is Idle produces no call, and the search moves on to the next method or
                // component.
                foreach (object enumValue in enumValues) {
                    string enumName = Convert.ToString(enumValue) ?? "";

                    if (string.Equals(enumName, "Idle", StringComparison.OrdinalIgnoreCase))
                        continue;

                    try {
                        method.Invoke(component, new object[] { enumValue });
                        invokedTarget = componentType.Name + "." + methodName + "(" + enumName + ")";
                        return true;
                    } catch (Exception exception) {
                        Plugin.Log.LogWarning(
                            $"Failed to invoke fallback enum state {componentType.Name}.{methodName}({enumName}) on {spawnedObject.name}: {exception.Message}"
                        );
                        return false;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Assigns value to the instance field fieldName on the first component of the named type that
    /// declares or inherits such a field. The value must be assignable to the field's type; if
    /// SetValue rejects it, the exception is logged and false is returned without trying further
    /// components.
    /// </summary>
    private static bool SetComponentFieldValue(GameObject spawnedObject, string componentName, string fieldName, object value) {
        if (spawnedObject == null)
            return false;

        Component[] components = spawnedObject.GetComponentsInChildren<Component>(true);

        foreach (Component component in components) {
            if (component == null)
                continue;

            Type componentType = component.GetType();

            if (componentType.Name != componentName && componentType.FullName != componentName)
                continue;

            FieldInfo field = componentType.GetField(
                fieldName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
            );

            if (field == null)
                continue;

            try {
                field.SetValue(component, value);
                return true;
            } catch (Exception exception) {
                Plugin.Log.LogWarning(
                    $"Failed to set field {componentName}.{fieldName} on {spawnedObject.name}: {exception.Message}"
                );
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Writes a single info log entry for an event's spawned object, headed by the event's Name and
    /// Command. It lists every component's full type name. For each component it adds the declared
    /// methods whose names contain one of twelve fragments, with their signatures, and the declared
    /// fields whose names contain one of ten fragments, with their types only and no values.
    /// </summary>
    private static void DumpEventObjectComponents(EventDefinition eventDefinition, GameObject spawnedObject) {
        try {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine("Spawned event object component dump:");
            builder.AppendLine("  Event: " + eventDefinition.Name);
            builder.AppendLine("  Command: " + eventDefinition.Command);
            builder.AppendLine("  Object: " + spawnedObject.name);

            Component[] components = spawnedObject.GetComponentsInChildren<Component>(true);

            foreach (Component component in components) {
                if (component == null)
                    continue;

                Type componentType = component.GetType();

                builder.AppendLine("  Component: " + componentType.FullName);

                MethodInfo[] methods = componentType.GetMethods(
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic |
                    BindingFlags.DeclaredOnly
                );

                foreach (MethodInfo method in methods) {
                    string methodName = method.Name;

                    // These checks are case-sensitive, so "OnEnable" matches "On" while a method
                    // named "ontick" would not.
                    if (!methodName.Contains("Activate") &&
                        !methodName.Contains("Start") &&
                        !methodName.Contains("Use") &&
                        !methodName.Contains("Fire") &&
                        !methodName.Contains("Explode") &&
                        !methodName.Contains("On") &&
                        !methodName.Contains("Toggle") &&
                        !methodName.Contains("Shoot") &&
                        !methodName.Contains("Ignite") &&
                        !methodName.Contains("Cook") &&
                        !methodName.Contains("Wind") &&
                        !methodName.Contains("Trigger"))
                        continue;

                    ParameterInfo[] parameters = method.GetParameters();
                    StringBuilder parameterText = new StringBuilder();

                    for (int i = 0; i < parameters.Length; i++) {
                        if (i > 0)
                            parameterText.Append(", ");

                        parameterText.Append(parameters[i].ParameterType.Name);
                        parameterText.Append(" ");
                        parameterText.Append(parameters[i].Name);
                    }

                    builder.AppendLine(
                        "    Method: "
                        + method.ReturnType.Name
                        + " "
                        + methodName
                        + "("
                        + parameterText
                        + ")"
                    );
                }

                FieldInfo[] fields = componentType.GetFields(
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic |
                    BindingFlags.DeclaredOnly
                );

                foreach (FieldInfo field in fields) {
                    string fieldName = field.Name;

                    // These fragments are lowercase and case-sensitive, so a field "batteryLife"
                    // matches "battery" but "BatteryLife" does not, and "isActivated" matches none
                    // of the fragments.
                    if (!fieldName.Contains("active") &&
                        !fieldName.Contains("activated") &&
                        !fieldName.Contains("on") &&
                        !fieldName.Contains("fuse") &&
                        !fieldName.Contains("timer") &&
                        !fieldName.Contains("ignite") &&
                        !fieldName.Contains("fire") &&
                        !fieldName.Contains("battery") &&
                        !fieldName.Contains("grab") &&
                        fieldName.Contains("equip") == false)
                        continue;

                    builder.AppendLine("    Field: " + fieldName + " : " + field.FieldType.Name);
                }
            }

            Plugin.Log.LogInfo(builder.ToString());
        } catch (Exception exception) {
            Plugin.Log.LogWarning("Failed to dump spawned event object components: " + exception.Message);
        }
    }

    /// <summary>
    /// Runs an effect on players instead of spawning anything. The steps are: pass the execution
    /// gate, compute duration and strength, resolve player targets, register soft exposure for
    /// them, apply the effect locally when the local player is a target, and broadcast the same
    /// parameters to the network. It succeeds if either the local apply or the broadcast happens,
    /// and the message records both outcomes along with the reasons.
    /// </summary>
    private static bool TryExecutePlayerEffectEvent(
        EventDefinition eventDefinition,
        TriggerResult result,
        out string message
    ) {
        message = "";

        if (!CanExecuteEvents(out message))
            return false;

        // Duration is floored at one second; for example, 0 or a negative value becomes 1.
        float duration = Math.Max(1f, eventDefinition.Duration);

        // Only the "eventspeed" command, matched without regard to case, takes its strength from
        // SpeedUpgradeLevel, floored at 1. For example, level 3 gives 3 and level 0 gives 1. Every
        // other command uses 1.
        float strength =
            string.Equals(eventDefinition.Command, "eventspeed", StringComparison.OrdinalIgnoreCase)
                ? Math.Max(1f, eventDefinition.SpeedUpgradeLevel)
                : 1f;

        List<RtiTargetPlayerInfo> targets = ResolvePlayerEffectTargets(
            eventDefinition,
            result,
            out string targetReason
        );

        if (targets.Count == 0) {
            message = "Could not execute player effect event because no player targets were found.";
            return false;
        }

        // Exposure is registered for five seconds longer than the effect, so a 10 second effect
        // gives a 15 second window. This happens before the effect is applied or sent.
        RegisterSoftEventExposureForTargets(
            eventDefinition,
            result,
            targets,
            duration + 5f,
            "player effect event"
        );

        bool appliedLocally = RtiPlayerEffectManager.ApplyLocalIfTargeted(
            eventDefinition.Command,
            eventDefinition.Name,
            duration,
            strength,
            targets,
            result.User,
            result.TriggerId,
            out string localReason
        );

        // The broadcast is attempted whatever happened locally, so remote targets still get the
        // effect when the local player is not among them.
        bool networkSyncSent = RtiNetworkManager.BroadcastPlayerEffectSync(
            result,
            eventDefinition.Command,
            eventDefinition.Name,
            duration,
            strength,
            targets
        );

        // Failure needs both paths to be false. A broadcast alone, or a local apply alone, still
        // counts as success below.
        if (!appliedLocally && !networkSyncSent) {
            message =
                "Player effect event resolved targets, but was not applied locally and was not synced. Event: "
                + eventDefinition.Name
                + ", targets: "
                + FormatEventTargetsForLog(targets)
                + ", local apply reason: "
                + localReason
                + ", target reason: "
                + targetReason;

            return false;
        }

        message =
            "Applied targeted player effect event: "
            + eventDefinition.Name
            + ", duration: "
            + duration.ToString()
            + " seconds, strength: "
            + strength.ToString()
            + ", target count: "
            + targets.Count.ToString()
            + ", targets: "
            + FormatEventTargetsForLog(targets)
            + ", target reason: "
            + targetReason
            + ", applied locally: "
            + appliedLocally.ToString()
            + ", local apply reason: "
            + localReason
            + ", network sync sent: "
            + networkSyncSent.ToString()
            + ", user: "
            + result.User;

        return true;
    }

    /// <summary>
    /// Spawns copies of a grid item around each resolved target. It resolves the item asset, then
    /// the targets, then lays a grid of candidate points around each target. Points are taken in
    /// order until that target's quota is met or the points run out. A point is used only if it has
    /// free space, ground below it and no hurt collider below it. Each spawned object is activated
    /// and then scheduled for cleanup. The call succeeds only if at least one object spawned across
    /// all targets.
    /// </summary>
    private static bool TryExecuteGridItemEvent(EventDefinition eventDefinition, TriggerResult result, out string message) {
        message = "";

        if (!CanExecuteEvents(out message))
            return false;

        // The asset is resolved before any targets, so an unknown asset name fails without any
        // target work.
        if (!RepoEventAssetResolver.TryGetItemByName(eventDefinition.AssetName, out Item item)) {
            message = "Could not resolve grid item asset: " + eventDefinition.AssetName;
            return false;
        }

        List<RtiTargetPlayerInfo> targets = ResolveEventTargets(eventDefinition, result, out string targetReason);

        if (targets.Count == 0) {
            message = "Could not execute grid item event because no event targets were found.";
            return false;
        }

        // SpawnAttempts caps spawns per target, not the total; for example, 3 attempts with two
        // targets can spawn up to 6 objects. A radius of zero or less falls back to
        // GridItemSearchRadius.
        int maxSpawnCount = Math.Max(1, eventDefinition.SpawnAttempts);
        float searchRadius = eventDefinition.Radius > 0f ? eventDefinition.Radius : GridItemSearchRadius;
        float spacing = GetGridItemSpacing(eventDefinition);
        float gridHeightOffset = 2f;

        int spawnedCount = 0;
        int skippedCount = 0;
        Vector3 lastPosition = Vector3.zero;

        foreach (RtiTargetPlayerInfo target in targets) {
            Transform eventTargetTransform = GetEventTargetTransform(target);
            // The grid is centred one unit above the target's transform, and
            // GenerateGridAroundPosition receives a further height offset of 2.
            Vector3 centerPosition = eventTargetTransform.position + Vector3.up;

            List<Vector3> candidatePositions = GenerateGridAroundPosition(centerPosition, searchRadius, spacing, gridHeightOffset);

            // A target with no candidate points adds one skip and gives no spawns.
            if (candidatePositions.Count == 0) {
                skippedCount++;
                continue;
            }

            int spawnedForThisTarget = 0;

            // Every candidate is removed from the list when taken, whether or not it spawns, so
            // each point is tried once and the loop always ends.
            while (spawnedForThisTarget < maxSpawnCount && candidatePositions.Count > 0) {
                Vector3 targetPosition = candidatePositions[0];
                candidatePositions.RemoveAt(0);

                bool lineOfSightBlocked = true;

                // Up to seven overlap checks run at +0, +0.5 and so on up to +3.0 units above the
                // point. The first free height is used; if all seven are occupied, the candidate
                // is skipped.
                for (int attempt = 0; attempt <= 6; attempt++) {

                    if (!HasObjectInsidePoint(targetPosition, 0.15f)) {
                        lineOfSightBlocked = false;
                        break;
                    }

                    targetPosition += Vector3.up * 0.5f;
                }

                if (lineOfSightBlocked) {
                    skippedCount++;
                    continue;
                }

                // The ground and hurt-collider checks use the fixed GridItemSearchRadius, not the
                // event's searchRadius.
                if (!HasGroundBelowPoint(targetPosition, GridItemSearchRadius)) {
                    skippedCount++;
                    continue;
                }

                if (HasHurtColliderBelowPoint(targetPosition, GridItemSearchRadius)) {
                    skippedCount++;
                    continue;
                }

                Quaternion rotation = GetGridItemSpawnRotation(eventDefinition);

                Vector3 originalTargetPosition = targetPosition;

                // The resolver may move the point. The returned position is the one spawned at and
                // reported, while safePlacementReason is logged only when extended logging is on.
                Vector3 safeSpawnPosition = RtiSpawnPlacementResolver.ResolveNearTransform(
                    eventTargetTransform,
                    originalTargetPosition,
                    RtiSafeSpawnPlacementSize.SmallItem,
                    eventDefinition.Name + " grid item event",
                    out string safePlacementReason
                );

                GameObject spawnedObject = Items.SpawnItem(item, safeSpawnPosition, rotation);
                RtiSpawnPlacementResolver.StabilizeSpawnedObject(spawnedObject);

                if (Plugin.ExtendedLogging.Value) {
                    Plugin.Log.LogInfo(
                        "RTI safe spawn placement used for grid item event.\n"
                        + "  Event: " + eventDefinition.Name + "\n"
                        + "  " + safePlacementReason
                    );
                }

                // A null spawn counts as a skip and does not use up any of the target's quota, so
                // the next candidate can still fill it.
                if (spawnedObject == null) {
                    skippedCount++;
                    continue;
                }

                spawnedCount++;
                spawnedForThisTarget++;
                // The last successful position across all targets is kept for the summary message.
                lastPosition = safeSpawnPosition;

                // Activation comes before cleanup scheduling, and both are done for each spawned
                // object.
                ActivateSpawnedEventObject(eventDefinition, spawnedObject, result);
                ScheduleEventObjectCleanup(spawnedObject, eventDefinition, result);
            }
        }

        // skippedCount includes targets with no candidates as well as rejected or failed
        // candidates, so it can be non-zero even when everything requested was spawned.
        if (spawnedCount <= 0) {
            message = "Grid item event completed but no objects were spawned.";
            return false;
        }

        message =
            "Spawned targeted grid item event: "
            + eventDefinition.Name
            + ", asset: " + eventDefinition.AssetName
            + ", max spawn count per target: " + maxSpawnCount.ToString()
            + ", spawned objects: " + spawnedCount.ToString()
            + ", skipped spawns: " + skippedCount.ToString()
            + ", target count: " + targets.Count.ToString()
            + ", targets: " + FormatEventTargetsForLog(targets)
            + ", target reason: " + targetReason
            + ", radius: " + searchRadius.ToString()
            + ", spacing: " + spacing.ToString()
            + ", user: " + result.User
            + ", last position: " + lastPosition.ToString();

        return true;
    }

}
