/*
 * Watches for the plaque being used and asks RtiVanPlaqueManager to open its link when a native
 * grab component on the plaque turns active, or when click, E or F is pressed while the camera ray
 * hits a plaque collider. Configure or Awake sets the link and root. The collider and
 * grab-component lists are rebuilt from the root's children at that point and again every 15
 * seconds. Each frame both triggers are edge-detected against the previous frame, and requests are
 * throttled by a 3-second real-time cooldown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RepoTwitchIntegration;

internal sealed class RtiVanPlaqueOpenLinkOnGrab : MonoBehaviour
{
    /// <summary>
    /// Minimum real-time gap between two open requests from this watcher; a trigger within 3 s of
    /// the last accepted one is dropped, not queued.
    /// </summary>
    private const float OpenCooldownSeconds = 3f;
    /// <summary>
    /// Raycast length in world units from the camera, so a plaque farther than 4 units is never
    /// counted as aimed at.
    /// </summary>
    private const float MaxInteractionDistance = 4f;
    /// <summary>
    /// Rescan interval, so colliders or grab components enabled after Configure are picked up
    /// within 15 s.
    /// </summary>
    private const float RuntimeReferenceRefreshIntervalSeconds = 15f;

    /// <summary>
    /// Colliders the camera ray is matched against; ones named Button or Semi Grab Area are kept at
    /// the front.
    /// </summary>
    private readonly List<Collider> targetColliders = new List<Collider>();
    private readonly List<Component> nativeGrabComponents = new List<Component>();
    private RtiVanPlaqueBrowserLink browserLink;
    private GameObject plaqueRoot;
    /// <summary>
    /// Previous-frame states for rising-edge detection, so holding input or staying grabbed
    /// requests only once.
    /// </summary>
    private bool wasPressedWhileAimed;
    private bool wasNativeInteractionActive;
    /// <summary>
    /// Starts at 0, so the first request passes; both timers use unscaled real time and ignore
    /// pauses or time scaling.
    /// </summary>
    private float nextAllowedOpenTime;
    private float nextRefreshTime;

    public void Configure(RtiVanPlaqueBrowserLink link)
    {
        Configure(link, gameObject);
    }

    public void Configure(RtiVanPlaqueBrowserLink link, GameObject root)
    {
        browserLink = link;
        // A null root falls back to this object, so later child scans always have a root.
        plaqueRoot = root == null ? gameObject : root;
        RefreshRuntimeReferences();
    }

    private void Awake()
    {
        // Awake can run before Configure, so it takes a link from the same object; a later
        // Configure replaces it.
        if (browserLink == null)
        {
            browserLink = GetComponent<RtiVanPlaqueBrowserLink>();
        }

        if (plaqueRoot == null)
        {
            plaqueRoot = gameObject;
        }

        RefreshRuntimeReferences();
    }

    private void Update()
    {
        // Rechecked every frame because Unity's null check treats a destroyed component as null.
        if (browserLink == null)
        {
            browserLink = GetComponent<RtiVanPlaqueBrowserLink>();
        }

        if (plaqueRoot == null)
        {
            plaqueRoot = gameObject;
        }

        if (Time.realtimeSinceStartup >= nextRefreshTime)
        {
            nextRefreshTime = Time.realtimeSinceStartup + RuntimeReferenceRefreshIntervalSeconds;
            RefreshRuntimeReferences();
        }

        bool openRequested = false;

        // Only the frame where some native component turns active counts; the state is saved every
        // frame, even when the other trigger already fired.
        bool nativeInteractionActive = IsAnyNativeInteractionActive();
        if (nativeInteractionActive && !wasNativeInteractionActive)
        {
            openRequested = true;
        }
        wasNativeInteractionActive = nativeInteractionActive;

        // True only on the frame a click, E or F goes down while the ray is on the plaque.
        bool pressedNow = IsGrabInputPressed() && IsAimingAtPlaque();
        if (pressedNow && !wasPressedWhileAimed)
        {
            openRequested = true;
        }
        wasPressedWhileAimed = pressedNow;

        // The cooldown is set before the call, so it applies even if opening fails.
        if (openRequested && Time.realtimeSinceStartup >= nextAllowedOpenTime)
        {
            nextAllowedOpenTime = Time.realtimeSinceStartup + OpenCooldownSeconds;
            RtiVanPlaqueManager.TryOpenPlaqueLink(browserLink, gameObject, "fallback aim/input watcher");
        }
    }

    private void RefreshRuntimeReferences()
    {
        RefreshTargetColliders();
        RefreshNativeGrabComponents();
    }

    private void RefreshTargetColliders()
    {
        targetColliders.Clear();

        GameObject root = plaqueRoot == null ? gameObject : plaqueRoot;
        // includeInactive scans inactive children too, but disabled colliders are skipped until a
        // later refresh re-adds them.
        Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
        foreach (Collider collider in colliders)
        {
            if (collider == null || !collider.enabled)
            {
                continue;
            }

            if (collider.transform != null &&
                (string.Equals(collider.transform.name, "Button", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(collider.transform.name, "Semi Grab Area", StringComparison.OrdinalIgnoreCase)))
            {
                // Prefer the reusable native interaction target when present, but
                // keep the rest of the custom mesh fallback-clickable too.
                targetColliders.Insert(0, collider);
            }
            else
            {
                targetColliders.Add(collider);
            }
        }
    }

    private void RefreshNativeGrabComponents()
    {
        nativeGrabComponents.Clear();

        GameObject root = plaqueRoot == null ? gameObject : plaqueRoot;
        // Every component under the root, inactive ones included, is checked by type name because
        // the game types are not referenced directly.
        Component[] components = root.GetComponentsInChildren<Component>(true);
        foreach (Component component in components)
        {
            if (component == null)
            {
                continue;
            }

            Type type = component.GetType();
            if (IsNativeGrabComponentType(type))
            {
                nativeGrabComponents.Add(component);
            }
        }
    }

    private static bool IsNativeGrabComponentType(Type type)
    {
        if (type == null)
        {
            return false;
        }

        // Walks base types so subclasses also match; the FullName checks only match types declared
        // without a namespace.
        while (type != null)
        {
            if (string.Equals(type.Name, "StaticGrabObject", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(type.Name, "PhysGrabObjectGrabArea", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(type.FullName, "StaticGrabObject", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(type.FullName, "PhysGrabObjectGrabArea", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            type = type.BaseType;
        }

        return false;
    }

    private bool IsAnyNativeInteractionActive()
    {
        // One active component is enough; components destroyed since the last refresh compare
        // equal to null and are skipped.
        foreach (Component component in nativeGrabComponents)
        {
            if (component == null)
            {
                continue;
            }

            // A component with none of the candidate members counts as inactive.
            if (TryReadAnyBoolMember(component, out bool active) && active)
            {
                return true;
            }
        }

        return false;
    }

    private static bool TryReadAnyBoolMember(Component component, out bool active)
    {
        active = false;

        // The first name that exists as a readable bool decides. For example, grabbed=false with
        // isPressed=true reports inactive because "grabbed" comes first.
        string[] candidateNames = new[]
        {
            "grabbed",
            "isGrabbed",
            "beingGrabbed",
            "grabActive",
            "interacted",
            "isInteracted",
            "interacting",
            "isInteracting",
            "pressed",
            "isPressed",
            "buttonPressed",
            "buttonDown",
            "activated",
            "isActivated",
            "used",
            "isUsed"
        };

        foreach (string name in candidateNames)
        {
            if (TryReadBoolMember(component, name, out bool value))
            {
                active = value;
                return true;
            }
        }

        return false;
    }

    private bool IsAimingAtPlaque()
    {
        // With no colliders the plaque cannot be aimed at, so no raycast is made.
        if (targetColliders.Count == 0)
        {
            return false;
        }

        Camera cam = Camera.main;
        if (cam == null)
        {
            // When no camera is tagged main, the first enabled camera in an active hierarchy is
            // used.
            Camera[] cameras = Camera.allCameras;
            foreach (Camera candidate in cameras)
            {
                if (candidate != null && candidate.enabled && candidate.gameObject.activeInHierarchy)
                {
                    cam = candidate;
                    break;
                }
            }
        }

        if (cam == null)
        {
            return false;
        }

        Ray ray = new Ray(cam.transform.position, cam.transform.forward);
        // ~0 hits every layer and triggers count, so any nearer collider in front of the plaque
        // takes the hit and blocks it.
        if (!Physics.Raycast(ray, out RaycastHit hit, MaxInteractionDistance, ~0, QueryTriggerInteraction.Collide))
        {
            return false;
        }

        if (hit.collider == null)
        {
            return false;
        }

        foreach (Collider target in targetColliders)
        {
            if (target == null)
            {
                continue;
            }

            if (hit.collider == target)
            {
                return true;
            }

            // A hit also counts when its transform is a descendant or ancestor of a target, such
            // as a child mesh under the Button collider.
            if (hit.collider.transform != null &&
                target.transform != null &&
                (hit.collider.transform.IsChildOf(target.transform) ||
                 target.transform.IsChildOf(hit.collider.transform)))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsGrabInputPressed()
    {
        // The legacy Input API throws when only the new Input System is active; that is swallowed,
        // so input reads as not pressed.
        try
        {
            if (Input.GetMouseButtonDown(0))
            {
                return true;
            }

            if (Input.GetKeyDown(KeyCode.E) ||
                Input.GetKeyDown(KeyCode.F))
            {
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    private static bool TryReadBoolMember(object target, string memberName, out bool value)
    {
        value = false;
        if (target == null || string.IsNullOrWhiteSpace(memberName))
        {
            return false;
        }

        Type type = target.GetType();
        // Base types are walked because GetField and GetProperty do not return private members
        // declared on base classes; on each level a field is tried before a property.
        while (type != null)
        {
            FieldInfo field = type.GetField(
                memberName,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);

            if (field != null && field.FieldType == typeof(bool))
            {
                try
                {
                    // Static fields are read with a null target; a read that throws falls through
                    // to the property check and then to the base type.
                    object raw = field.GetValue(field.IsStatic ? null : target);
                    if (raw is bool typedField)
                    {
                        value = typedField;
                        return true;
                    }
                }
                catch
                {
                }
            }

            PropertyInfo property = type.GetProperty(
                memberName,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);

            if (property != null && property.CanRead && property.PropertyType == typeof(bool))
            {
                try
                {
                    MethodInfo getMethod = property.GetGetMethod(true);
                    // Static getters take a null target; a non-bool or failed read moves on to the
                    // base type.
                    object raw = property.GetValue(getMethod != null && getMethod.IsStatic ? null : target);
                    if (raw is bool typedProperty)
                    {
                        value = typedProperty;
                        return true;
                    }
                }
                catch
                {
                }
            }

            type = type.BaseType;
        }

        return false;
    }
}
