/*
 * Drives a gumball-style hypnosis valuable and a grenade event through reflection, and resolves a
 * player's camera to test line of sight to a point. SetGumballMachineEffectState turns the effect
 * on or off by writing GumballValuable fields and calling its methods by name through the small
 * Invoke and Set helpers, each of which reports success as a bool rather than throwing. Activation
 * registers the object with RtiHypnosisOverrideRegistry, and both the hard-stop path and
 * CleanupGumballMachineAfterDelay unregister it. TryExecuteGrenadePoopEvent applies a status
 * effect locally and over the network, then starts a tracked spawn routine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace RepoTwitchIntegration {
public static partial class RepoEventExecutor {

  /// <summary>
  /// Picks a camera for the target in order of preference: the first active Camera anywhere under
  /// the avatar, then the first Camera there even if inactive, then a child transform named "Local
  /// Camera", and last the scene-wide Camera.main, which is not tied to the target. Returns false
  /// only when all four fail. Any exception from the child search is swallowed and the later
  /// fallbacks still run.
  /// </summary>
  private static bool TryGetTargetPlayerCamera(PlayerAvatar targetAvatar, out Transform cameraTransform, out Camera cameraComponent, out string report) {
    cameraTransform = null;
    cameraComponent = null;
    report = "";

    if (targetAvatar == null) {
      report = "Target avatar was null.";
      return false;
    }

    try {
      Camera[] allCameras = targetAvatar.GetComponentsInChildren<Camera>(true);
      foreach (Camera cam in allCameras) {
        if (cam == null) {
          continue;
        }

        if (!cam.gameObject.activeInHierarchy) {
          continue;
        }

        cameraTransform = cam.transform;
        cameraComponent = cam;
        report = "Found active Camera under target avatar: " + cam.name;
        return true;
      }

      // Reached only when no Camera under the avatar is active, so any non-null one is taken as a
      // second choice.
      foreach (Camera cam in allCameras) {
        if (cam == null) {
          continue;
        }

        cameraTransform = cam.transform;
        cameraComponent = cam;
        report = "Found inactive Camera under target avatar: " + cam.name;
        return true;
      }
    }
    catch {
    }

    // The component here may be null when the named transform carries no Camera, yet the method
    // still returns true with only the transform set.
    Transform localCameraTransform = FindChildTransformByName(targetAvatar.transform, "Local Camera");
    if (localCameraTransform != null) {
      cameraTransform = localCameraTransform;
      cameraComponent = localCameraTransform.GetComponent<Camera>();
      report = "Found Local Camera transform under target avatar.";
      return true;
    }

    Camera unityMainCamera = Camera.main;
    if (unityMainCamera != null) {
      cameraTransform = unityMainCamera.transform;
      cameraComponent = unityMainCamera;
      report = "Using Camera.main fallback: " + unityMainCamera.name;
      return true;
    }

    report = "No target camera, Local Camera transform, or Camera.main was found.";
    return false;
  }

  /// <summary>
  /// Returns true when nothing but the target's own colliders, hits within
  /// GumballCameraNearOriginIgnoreDistance of the ray start, or the spawned object lies between the
  /// camera and gumballPoint. The report always carries the reason and, once a ray is cast, a
  /// per-hit diagnostic dump.
  /// </summary>
  private static bool HasClearPathFromCameraToGumballPoint(GameObject spawnedObject, PlayerAvatar targetAvatar, Transform cameraTransform, Vector3 gumballPoint, out string report) {
    report = "";

    if (spawnedObject == null) {
      report = "Spawned object was null.";
      return false;
    }

    if (targetAvatar == null) {
      report = "Target avatar was null.";
      return false;
    }

    if (cameraTransform == null) {
      report = "Camera transform was null.";
      return false;
    }

    Vector3 cameraPosition = cameraTransform.position;
    Vector3 rawDirection = gumballPoint - cameraPosition;
    float rawDistance = rawDirection.magnitude;

    // A point at or inside the forward offset counts as visible without casting, because the
    // adjusted ray would have zero or negative length.
    if (rawDistance <= GumballCameraRayOriginForwardOffset) {
      report = "Gumball point was too close to camera.";
      return true;
    }

    Vector3 direction = rawDirection / rawDistance;
    // Starts the ray a short way along the view direction. With the point 5 units away, the ray
    // begins offset units out and is 5 minus offset long. So this second check also passes
    // whenever the raw distance is no more than twice the offset.
    Vector3 rayOrigin = cameraPosition + direction * GumballCameraRayOriginForwardOffset;
    Vector3 adjustedDirection = gumballPoint - rayOrigin;
    float distance = adjustedDirection.magnitude;

    if (distance <= GumballCameraRayOriginForwardOffset) {
      report = "Gumball point was too close after origin adjustment.";
      return true;
    }

    adjustedDirection /= distance;

    // The layer mask excludes only layer 2, Unity's built-in Ignore Raycast layer, and trigger
    // colliders are skipped.
    RaycastHit[] hits = Physics.RaycastAll(
      rayOrigin,
      adjustedDirection,
      distance,
      ~(1 << 2),
      QueryTriggerInteraction.Ignore
    );

    // RaycastAll gives hits in no guaranteed order, so they are sorted nearest first. The loop
    // below depends on this, because the first hit that is not ignored decides the result.
    Array.Sort(hits, delegate(RaycastHit left, RaycastHit right) {
      return left.distance.CompareTo(right.distance);
    });

    StringBuilder hitReport = new StringBuilder();
    hitReport.AppendLine("Camera-to-gumball ray diagnostics:");
    hitReport.AppendLine("      Camera: " + cameraTransform.name);
    hitReport.AppendLine("      Raw origin: " + cameraPosition.ToString());
    hitReport.AppendLine("      Adjusted origin: " + rayOrigin.ToString());
    hitReport.AppendLine("      Focus point: " + gumballPoint.ToString());
    hitReport.AppendLine("      Distance: " + distance.ToString("0.###"));
    hitReport.AppendLine("      Hit count: " + (hits == null ? 0 : hits.Length).ToString());

    if (hits == null || hits.Length == 0) {
      report = "Clear. No raycast hits.\n" + hitReport.ToString().TrimEnd();
      return true;
    }

    foreach (RaycastHit hit in hits) {
      if (hit.collider == null) {
        continue;
      }

      Transform hitTransform = hit.collider.transform;

      // A hit can be both near the start and on the gumball. Because the near-start check runs
      // first, such a hit is skipped and does not count as clear.
      bool hitIsNearStart = hit.distance <= GumballCameraNearOriginIgnoreDistance;
      bool hitIsTargetAvatar = TransformIsSameOrChildOf(hitTransform, targetAvatar.transform);
      bool hitIsSpawnedGumball = TransformIsSameOrChildOf(hitTransform, spawnedObject.transform);

      hitReport.AppendLine("      Hit:\n        Collider: " + hit.collider.name + "\n        Object: " + hit.collider.gameObject.name + "\n        Layer: " + hit.collider.gameObject.layer.ToString() + " / " + LayerMask.LayerToName(hit.collider.gameObject.layer) + "\n        Distance: " + hit.distance.ToString("0.###") + "\n        Point: " + hit.point.ToString() + "\n        Ignored near origin: " + hitIsNearStart.ToString() + "\n        Ignored target avatar: " + hitIsTargetAvatar.ToString() + "\n        Is spawned gumball: " + hitIsSpawnedGumball.ToString() + "\n        Path: " + BuildTransformPathForLog(hitTransform));

      if (hitIsNearStart) {
        continue;
      }

      if (hitIsTargetAvatar) {
        continue;
      }

      if (hitIsSpawnedGumball) {
        report = "Clear. Ray hit gumball collider.\n" + hitReport.ToString().TrimEnd();
        return true;
      }

      report = "Blocked by first non-ignored collider.\n" + hitReport.ToString().TrimEnd();
      return false;
    }

    report = "Clear. All raycast hits were ignored.\n" + hitReport.ToString().TrimEnd();
    return true;
  }

  /// <summary>
  /// Walks parent links up to the root and joins the names root first, for example
  /// "Level/Gumball/Collider", for log output only.
  /// </summary>
  private static string BuildTransformPathForLog(Transform transform) {
    if (transform == null) {
      return "null";
    }

    List<string> parts = new List<string>();
    Transform current = transform;

    while (current != null) {
      parts.Add(current.name);
      current = current.parent;
    }

    parts.Reverse();
    return string.Join("/", parts.ToArray());
  }

  /// <summary>
  /// Gives false and a null value when the object is null, the named component or field is missing,
  /// or reading the field throws. On true the value itself may still be null.
  /// </summary>
  private static bool TryGetComponentFieldValueIncludingBaseTypes(GameObject spawnedObject, string componentName, string fieldName, out object value) {
    value = null;

    if (spawnedObject == null) {
      return false;
    }

    Component component = FindComponentByTypeNameIncludingBaseTypes(spawnedObject, componentName);
    if (component == null) {
      return false;
    }

    FieldInfo field = FindFieldIncludingBaseTypes(component.GetType(), fieldName);
    if (field == null) {
      return false;
    }

    try {
      value = field.GetValue(component);
      return true;
    } catch {
      value = null;
      return false;
    }
  }

  /// <summary>
  /// With active false, performs a hard stop that always returns true once both arguments are
  /// non-null, however many of its reflective steps fail. With active true, registers an override
  /// for at least 0.1 seconds, seeds the player lists for the single target, raises the trap flags,
  /// and then calls the component's methods. Because the fields are written first, those methods
  /// see the seeded lists and flags.
  /// </summary>
  private static bool SetGumballMachineEffectState(
    EventDefinition eventDefinition,
    GameObject spawnedObject,
    PlayerAvatar targetAvatar,
    TriggerResult result,
    bool active,
    float remainingDuration,
    out string report
  ) {
    report = "";

    if (spawnedObject == null) {
      report = "Spawned object was null.";
      return false;
    }

    if (targetAvatar == null) {
      report = "Target avatar was null.";
      return false;
    }

    if (!active) {
      // The override is removed before the component is reset, so the registry no longer covers
      // the object while its state is torn down.
      RtiHypnosisOverrideRegistry.Unregister(spawnedObject);

      string hardStopListCleanupReport = ClearGumballTargetPlayerLists(spawnedObject);
      string hardStopPlayerReferenceCleanupReport = ClearKnownGumballPlayerReferences(spawnedObject);

      bool hardStopPlayerStateChanged = InvokeComponentMethodWithBoolIntIncludingBaseTypes(spawnedObject, "GumballValuable", "PlayerStateChanged", false, 0);
      bool hardStopScreenSpiralOff = InvokeComponentMethodIncludingBaseTypes(spawnedObject, "GumballValuable", "ScreenSpiralOff");
      bool hardStopTurnOffHypnosisLines = InvokeComponentMethodIncludingBaseTypes(spawnedObject, "GumballValuable", "TurnOffHypnosisLines");
      bool hardStopCloseEyes = InvokeComponentMethodIncludingBaseTypes(spawnedObject, "GumballValuable", "CloseEyes");
      bool hardStopSetLightEnableState = InvokeComponentMethodWithBoolIncludingBaseTypes(spawnedObject, "GumballValuable", "SetLightEnableState", false);
      bool hardStopToggleParticles = InvokeComponentMethodWithBoolIncludingBaseTypes(spawnedObject, "GumballValuable", "ToggleParticles", false);
      bool hardStopPlayerAvatarOverride = InvokeComponentMethodWithNullablePlayerAvatarIncludingBaseTypes(spawnedObject, "GumballValuable", "PlayerAvatarOverride", null);
      bool hardStopCameraAimAndZoom = InvokeComponentMethodWithNullablePlayerAvatarIncludingBaseTypes(spawnedObject, "GumballValuable", "CameraAimAndZoom", null);
      // Spiral effect objects under the target are destroyed directly, in addition to the
      // ScreenSpiralOff call above.
      int hardStopScreenSpiralDestroyed = DestroyGumballScreenSpiralEffectsForTarget(targetAvatar);

      bool hardStopSetIsActiveFalse = SetComponentFieldValueIncludingBaseTypes(spawnedObject, "GumballValuable", "isActive", false);
      bool hardStopSetTrapActiveFalse = SetComponentFieldValueIncludingBaseTypes(spawnedObject, "GumballValuable", "trapActive", false);
      bool hardStopSetTrapTriggeredFalse = SetComponentFieldValueIncludingBaseTypes(spawnedObject, "GumballValuable", "trapTriggered", false);
      bool hardStopSetTrapStartFalse = SetComponentFieldValueIncludingBaseTypes(spawnedObject, "GumballValuable", "trapStart", false);

      report =
        "Deactivated gumball effect with hard stop." +
        "\n    PlayerStateChanged(false): " + hardStopPlayerStateChanged +
        "\n    ScreenSpiralOff: " + hardStopScreenSpiralOff +
        "\n    TurnOffHypnosisLines: " + hardStopTurnOffHypnosisLines +
        "\n    CloseEyes: " + hardStopCloseEyes +
        "\n    SetLightEnableState(false): " + hardStopSetLightEnableState +
        "\n    ToggleParticles(false): " + hardStopToggleParticles +
        "\n    PlayerAvatarOverride(null): " + hardStopPlayerAvatarOverride +
        "\n    CameraAimAndZoom(null): " + hardStopCameraAimAndZoom +
        "\n    Destroyed ScreenSpiralEffect objects: " + hardStopScreenSpiralDestroyed +
        "\n    Cleared player lists: " + hardStopListCleanupReport +
        "\n    Cleared player references: " + hardStopPlayerReferenceCleanupReport +
        "\n    set isActive false: " + hardStopSetIsActiveFalse +
        "\n    set trapActive false: " + hardStopSetTrapActiveFalse +
        "\n    set trapTriggered false: " + hardStopSetTrapTriggeredFalse +
        "\n    set trapStart false: " + hardStopSetTrapStartFalse;

      return true;
    }

    // The literal 0 and the user and trigger id are passed straight to the registry. A
    // remainingDuration of 0 or less is raised to 0.1 seconds.
    bool registered = RtiHypnosisOverrideRegistry.Register(
      spawnedObject,
      0,
      Math.Max(0.1f, remainingDuration),
      result.User,
      result.TriggerId,
      out string registryReport
    );

    bool listsSeeded = SeedGumballTargetPlayerLists(spawnedObject, targetAvatar, out string listSeedReport);

    bool setTrapStart = SetComponentFieldValueIncludingBaseTypes(spawnedObject, "GumballValuable", "trapStart", true);
    bool setTrapActive = SetComponentFieldValueIncludingBaseTypes(spawnedObject, "GumballValuable", "trapActive", true);
    bool setTrapTriggered = SetComponentFieldValueIncludingBaseTypes(spawnedObject, "GumballValuable", "trapTriggered", true);
    bool setIsActive = SetComponentFieldValueIncludingBaseTypes(spawnedObject, "GumballValuable", "isActive", true);

    bool trapStarted = InvokeComponentMethodIncludingBaseTypes(spawnedObject, "GumballValuable", "TrapStart");

    bool trapActivateSyncCalled = InvokeComponentMethodIncludingBaseTypes(spawnedObject, "GumballValuable", "TrapActivateSync");

    bool affectedPlayersCalled = InvokeComponentMethodIncludingBaseTypes(spawnedObject, "GumballValuable", "GetAffectedPlayers");

    bool redoSightCalled = InvokeComponentMethodIncludingBaseTypes(spawnedObject, "GumballValuable", "RedoPlayersInSightList");
    bool openEyesCalled = InvokeComponentMethodIncludingBaseTypes(spawnedObject, "GumballValuable", "OpenEyes");
    bool lightChanged = InvokeComponentMethodWithBoolIncludingBaseTypes(spawnedObject, "GumballValuable", "SetLightEnableState", true);
    bool particlesChanged = InvokeComponentMethodWithBoolIncludingBaseTypes(spawnedObject, "GumballValuable", "ToggleParticles", true);

    bool hypnosisLinesInstantiated = InvokeComponentMethodIncludingBaseTypes(spawnedObject, "GumballValuable", "InstantiateHypnosisLines");
    bool hypnosisLinesUpdated = InvokeComponentMethodIncludingBaseTypes(spawnedObject, "GumballValuable", "UpdateHypnosisLinesList");

    bool playerStateChanged = InvokeComponentMethodWithBoolIntIncludingBaseTypes(spawnedObject, "GumballValuable", "PlayerStateChanged", true, 0);
    bool playerAvatarOverride = InvokeComponentMethodWithPlayerAvatarIncludingBaseTypes(spawnedObject, "GumballValuable", "PlayerAvatarOverride", targetAvatar);
    bool cameraAimAndZoom = InvokeComponentMethodWithPlayerAvatarIncludingBaseTypes(spawnedObject, "GumballValuable", "CameraAimAndZoom", targetAvatar);

    bool screenSpiralOn = InvokeComponentMethodIncludingBaseTypes(spawnedObject, "GumballValuable", "ScreenSpiralOn");

    // For non-grabbable events, grabbing is blocked a little past the effect. A remaining duration
    // of 3 gives a timer of 3.5, and 0.2 gives 1 because of the floor.
    if (!eventDefinition.Grabbable) {
      SetComponentFieldValueIncludingBaseTypes(spawnedObject, "PhysGrabObject", "grabDisableTimer", Math.Max(1f, remainingDuration + 0.50f));
    }

    report =
      "Activated gumball effect." +
      "\n    Override registered: " + registered +
      "\n    Override report: " + registryReport +
      "\n    Seeded player lists: " + listsSeeded +
      "\n    Seed report: " + listSeedReport +
      "\n    set trapStart: " + setTrapStart +
      "\n    set trapActive: " + setTrapActive +
      "\n    set trapTriggered: " + setTrapTriggered +
      "\n    set isActive: " + setIsActive +
      "\n    TrapStart: " + trapStarted +
      "\n    TrapActivateSync: " + trapActivateSyncCalled +
      "\n    GetAffectedPlayers: " + affectedPlayersCalled +
      "\n    RedoPlayersInSightList: " + redoSightCalled +
      "\n    OpenEyes: " + openEyesCalled +
      "\n    SetLightEnableState(true): " + lightChanged +
      "\n    ToggleParticles(true): " + particlesChanged +
      "\n    InstantiateHypnosisLines: " + hypnosisLinesInstantiated +
      "\n    UpdateHypnosisLinesList: " + hypnosisLinesUpdated +
      "\n    PlayerStateChanged(true): " + playerStateChanged +
      "\n    PlayerAvatarOverride: " + playerAvatarOverride +
      "\n    CameraAimAndZoom: " + cameraAimAndZoom +
      "\n    ScreenSpiralOn: " + screenSpiralOn;

    // Success needs the registration plus at least one of the four player-facing calls. For
    // example, a registered override with only ScreenSpiralOn succeeding still returns true.
    return registered && (playerStateChanged || playerAvatarOverride || cameraAimAndZoom || screenSpiralOn);
  }

  /// <summary>
  /// Resets the player-tracking fields to an empty state. Both sight fields receive the same
  /// one-element list holding false, so they share one instance, while previousSeenList is left
  /// empty.
  /// </summary>
  private static string ClearGumballTargetPlayerLists(GameObject spawnedObject) {
    if (spawnedObject == null) {
      return "spawned object null";
    }

    List<PlayerAvatar> emptyAllPlayers = new List<PlayerAvatar>();
    List<bool> emptyPlayerFlags = new List<bool>();
    List<bool> emptyFalseFlags = new List<bool>() { false };

    bool clearedAllPlayers = SetComponentFieldValueIncludingBaseTypes(spawnedObject, "GumballValuable", "allPlayers", emptyAllPlayers);
    bool clearedPlayerCount = SetComponentFieldValueIncludingBaseTypes(spawnedObject, "GumballValuable", "playerCount", 0);
    bool clearedPlayerInSight = SetComponentFieldValueIncludingBaseTypes(spawnedObject, "GumballValuable", "playerInSight", emptyFalseFlags);
    bool clearedPlayerSight = SetComponentFieldValueIncludingBaseTypes(spawnedObject, "GumballValuable", "playerSight", emptyFalseFlags);
    bool clearedPreviousSeen = SetComponentFieldValueIncludingBaseTypes(spawnedObject, "GumballValuable", "previousSeenList", emptyPlayerFlags);

    return
      "allPlayers=" + clearedAllPlayers +
      ", playerCount=" + clearedPlayerCount +
      ", playerInSight=" + clearedPlayerInSight +
      ", playerSight=" + clearedPlayerSight +
      ", previousSeenList=" + clearedPreviousSeen;
  }

  /// <summary>
  /// Tries to null each name in the list on GumballValuable, so attempted is always 10. Only names
  /// that SetComponentFieldValueIncludingBaseTypes reports as set count toward cleared.
  /// </summary>
  private static string ClearKnownGumballPlayerReferences(GameObject spawnedObject) {
    if (spawnedObject == null) {
      return "spawned object null";
    }

    string[] possibleReferenceFieldNames = new string[] {
      "playerAvatar",
      "playerAvatarOverride",
      "targetPlayer",
      "targetPlayerAvatar",
      "currentPlayer",
      "currentPlayerAvatar",
      "cameraTarget",
      "cameraPlayer",
      "cameraAimTarget",
      "cameraAimPlayer"
    };

    int cleared = 0;
    int attempted = 0;

    foreach (string fieldName in possibleReferenceFieldNames) {
      attempted++;

      if (SetComponentFieldValueIncludingBaseTypes(spawnedObject, "GumballValuable", fieldName, null)) {
        cleared++;
      }
    }

    return "attempted=" + attempted + ", cleared=" + cleared;
  }

  /// <summary>
  /// Unlike the plain PlayerAvatar variant, a null avatar is allowed here, which the hard stop uses
  /// to clear overrides. An invoke failure returns false without logging.
  /// </summary>
  private static bool InvokeComponentMethodWithNullablePlayerAvatarIncludingBaseTypes(GameObject spawnedObject, string componentName, string methodName, PlayerAvatar playerAvatar) {
    if (spawnedObject == null) {
      return false;
    }

    Component component = FindComponentByTypeNameIncludingBaseTypes(spawnedObject, componentName);
    if (component == null) {
      return false;
    }

    MethodInfo method = FindMethodIncludingBaseTypes(component.GetType(), methodName, new Type[] { typeof(PlayerAvatar) });
    if (method == null) {
      return false;
    }

    try {
      method.Invoke(component, new object[] { playerAvatar });
      return true;
    } catch {
      return false;
    }
  }

  /// <summary>
  /// Searches the avatar and all of its descendants, inactive ones included, for objects whose name
  /// contains ScreenSpiralEffect, ignoring case. Unity's Destroy is deferred to the end of the
  /// frame, so the returned count is the number of destroy requests.
  /// </summary>
  private static int DestroyGumballScreenSpiralEffectsForTarget(PlayerAvatar targetAvatar) {
    if (targetAvatar == null) {
      return 0;
    }

    int destroyedCount = 0;

    Transform[] transforms = targetAvatar.GetComponentsInChildren<Transform>(true);
    foreach (Transform candidate in transforms) {
      if (candidate == null || candidate.gameObject == null) {
        continue;
      }

      string objectName = candidate.gameObject.name ?? "";
      if (objectName.IndexOf("ScreenSpiralEffect", StringComparison.OrdinalIgnoreCase) < 0) {
        continue;
      }

      UnityEngine.Object.Destroy(candidate.gameObject);
      destroyedCount++;
    }

    return destroyedCount;
  }

  /// <summary>
  /// Presents the target as the only player: a one-item player list, a count of 1, in sight true
  /// and previously seen false. The in-sight list instance is assigned to both sight fields.
  /// </summary>
  private static bool SeedGumballTargetPlayerLists(GameObject spawnedObject, PlayerAvatar targetAvatar, out string report) {
    report = "";

    if (spawnedObject == null) {
      report = "Spawned object was null.";
      return false;
    }

    if (targetAvatar == null) {
      report = "Target avatar was null.";
      return false;
    }

    List<PlayerAvatar> allPlayers = new List<PlayerAvatar>() {
      targetAvatar
    };

    List<bool> playerInSight = new List<bool>() {
      true
    };

    List<bool> previousSeenList = new List<bool>() {
      false
    };

    bool setAllPlayers = SetComponentFieldValueIncludingBaseTypes(spawnedObject, "GumballValuable", "allPlayers", allPlayers);
    bool setPlayerCount = SetComponentFieldValueIncludingBaseTypes(spawnedObject, "GumballValuable", "playerCount", 1);
    bool setPlayerInSight = SetComponentFieldValueIncludingBaseTypes(spawnedObject, "GumballValuable", "playerInSight", playerInSight);
    bool setPlayerSight = SetComponentFieldValueIncludingBaseTypes(spawnedObject, "GumballValuable", "playerSight", playerInSight);
    bool setPreviousSeenList = SetComponentFieldValueIncludingBaseTypes(spawnedObject, "GumballValuable", "previousSeenList", previousSeenList);

    report =
      "allPlayers=" + setAllPlayers +
      ", playerCount=" + setPlayerCount +
      ", playerInSight=" + setPlayerInSight +
      ", playerSight=" + setPlayerSight +
      ", previousSeenList=" + setPreviousSeenList;

    // Returns true if any single field write succeeded, so a partly seeded component still counts
    // as seeded. The report shows which writes failed.
    return setAllPlayers || setPlayerCount || setPlayerInSight || setPlayerSight || setPreviousSeenList;
  }

  /// <summary>
  /// All three object arguments must be non-null before lookup. A two-parameter overload of
  /// (PlayerAvatar, GameObject) is resolved through FindMethodIncludingBaseTypes, and any exception
  /// is logged as a warning.
  /// </summary>
  private static bool InvokeComponentMethodWithPlayerAvatarAndGameObjectIncludingBaseTypes(GameObject spawnedObject, string componentName, string methodName, PlayerAvatar playerAvatar, GameObject gameObjectArgument) {
    if (spawnedObject == null || playerAvatar == null || gameObjectArgument == null) {
      return false;
    }

    Component component = FindComponentByTypeNameIncludingBaseTypes(spawnedObject, componentName);
    if (component == null) {
      return false;
    }

    MethodInfo method = FindMethodIncludingBaseTypes(
      component.GetType(),
      methodName,
      new Type[] {
        typeof(PlayerAvatar),
        typeof(GameObject)
      }
    );

    if (method == null) {
      return false;
    }

    try {
      method.Invoke(component, new object[] { playerAvatar, gameObjectArgument });
      return true;
    }
    catch (Exception ex) {
      Plugin.Log.LogWarning("Failed to invoke " + component.GetType().Name + "." + methodName + "(PlayerAvatar, GameObject) on " + spawnedObject.name + ": " + ex.Message);
      return false;
    }
  }

  /// <summary>
  /// Waits at least 0.1 seconds, then ends silently if Unity has destroyed the object meanwhile.
  /// Otherwise it removes the object from both registries and switches the effect off. Only after
  /// that does it hand over to BreakValuableThenCleanupAfterDelay, which receives fixed labels when
  /// eventDefinition is null.
  /// </summary>
  private static System.Collections.IEnumerator CleanupGumballMachineAfterDelay(GameObject spawnedObject, EventDefinition eventDefinition, float delay, TriggerResult result) {
    yield return new UnityEngine.WaitForSeconds(Math.Max(0.1f, delay));

    if (spawnedObject == null) {
      yield break;
    }

    RtiHypnosisOverrideRegistry.Unregister(spawnedObject);
    RtiNativeGumballHoldRegistry.Unregister(spawnedObject);

    InvokeComponentMethodIncludingBaseTypes(spawnedObject, "GumballValuable", "TurnOffHypnosisLines");
    InvokeComponentMethodWithBoolIncludingBaseTypes(spawnedObject, "GumballValuable", "SetLightEnableState", false);
    InvokeComponentMethodWithBoolIncludingBaseTypes(spawnedObject, "GumballValuable", "ToggleParticles", false);
    SetComponentFieldValueIncludingBaseTypes(spawnedObject, "GumballValuable", "isActive", false);
    SetComponentFieldValueIncludingBaseTypes(spawnedObject, "GumballValuable", "trapActive", false);
    SetComponentFieldValueIncludingBaseTypes(spawnedObject, "GumballValuable", "trapTriggered", false);
    SetComponentFieldValueIncludingBaseTypes(spawnedObject, "GumballValuable", "trapStart", false);

    // The info log depends on the ExtendedLogging config value, while the cleanup itself always
    // runs.
    if (Plugin.ExtendedLogging.Value) {
      Plugin.Log.LogInfo(
        "Gumball Machine cleanup started:" +
        "\n  User: " + result.User +
        "\n  Object: " + spawnedObject.name
      );
    }

    yield return BreakValuableThenCleanupAfterDelay(
      spawnedObject,
      0.05f,
      EventBrokenValuableCleanupDelaySeconds,
      eventDefinition == null ? "Hypnosis" : eventDefinition.Name,
      eventDefinition == null ? "Valuable Museum Gumball" : eventDefinition.AssetName,
      result
    );
  }

  /// <summary>
  /// Stops with false at the first failed gate: event execution not allowed, the item not resolved
  /// by asset name, or no targets. Past those gates it returns true as soon as the spawn routine is
  /// queued, whether or not the local or network status effect succeeded.
  /// </summary>
  private static bool TryExecuteGrenadePoopEvent(EventDefinition eventDefinition, TriggerResult result, out string message) {
    message = "";

    if (!CanExecuteEvents(out message)) {
      return false;
    }

    if (!RepoEventAssetResolver.TryGetItemByName(eventDefinition.AssetName, out Item item)) {
      message = "Could not resolve Grenade-arrhea single grenade item.\n  Configured asset name: " + eventDefinition.AssetName;
      return false;
    }

    List<RtiTargetPlayerInfo> targets = ResolveEventTargets(eventDefinition, result, out string targetReason);
    if (targets.Count == 0) {
      message = "Could not execute Grenade-arrhea because no event targets were found.";
      return false;
    }

    // At least one grenade is spawned per target. The flash lasts 2 seconds per extra grenade plus
    // 0.75, with a floor of 1. For example, 3 grenades give 4.75 seconds and 1 grenade gives 1
    // second.
    int spawnCount = Math.Max(1, eventDefinition.SpawnAttempts);
    float flashDuration = Mathf.Max(1f, ((spawnCount - 1) * 2f) + 0.75f);
    // Mathf.Max(0.1f, 4f) always yields 4, so this reads "flashStart=4". The invariant culture
    // keeps a dot as the decimal separator for any fractional value.
    string flashArguments = "flashStart=" + Mathf.Max(0.1f, 4f).ToString("0.###", CultureInfo.InvariantCulture);

    // The same effect id, duration and arguments go to the local apply and the network broadcast,
    // so the local and remote views match.
    bool localStatus = RtiPlayerEffectManager.ApplyLocalIfTargeted("rtistatus_eventgrenadepoop", eventDefinition.Name, flashDuration, 1f, targets, result.User, result.TriggerId, out string localStatusReason, flashArguments);
    bool networkStatus = RtiNetworkManager.BroadcastPlayerEffectSync(result, "rtistatus_eventgrenadepoop", eventDefinition.Name, flashDuration, 1f, targets, flashArguments);

    MainThreadDispatcher.StartRoutine(SpawnGrenadePoopRoutine(eventDefinition, result, item, targets, spawnCount, targetReason));

    message =
      "Started Grenade-arrhea event:" +
      "\n  User: " + result.User +
      "\n  Grenade item: " + item.itemName +
      "\n  Grenades per target: " + spawnCount +
      "\n  Target count: " + targets.Count +
      "\n  Targets: " + FormatEventTargetsForLog(targets) +
      "\n  Target reason: " + targetReason +
      "\n  Grabbable: " + eventDefinition.Grabbable +
      "\n  Equippable: " + eventDefinition.Equippable +
      "\n  Status icon applied locally: " + localStatus +
      "\n  Status icon local reason: " + localStatusReason +
      "\n  Status icon network sync sent: " + networkStatus;

    return true;
  }

  /// <summary>
  /// Wraps the core routine in RtiConcurrentEventSlots.TrackOperation so the spawn work is
  /// accounted to this trigger's result.
  /// </summary>
  private static System.Collections.IEnumerator SpawnGrenadePoopRoutine(EventDefinition eventDefinition, TriggerResult result, Item item, List<RtiTargetPlayerInfo> targets, int grenadeCount, string targetReason) {
    return RtiConcurrentEventSlots.TrackOperation(result, SpawnGrenadePoopRoutineCore(eventDefinition, result, item, targets, grenadeCount, targetReason));
  }

  /// <summary>
  /// Resolves an overload with no parameters and invokes it with no arguments. Missing object,
  /// component or method give false without a log, and only an exception thrown during the invoke
  /// is logged.
  /// </summary>
  private static bool InvokeComponentMethodIncludingBaseTypes(GameObject spawnedObject, string componentName, string methodName) {
    if (spawnedObject == null) {
      return false;
    }

    Component component = FindComponentByTypeNameIncludingBaseTypes(spawnedObject, componentName);
    if (component == null) {
      return false;
    }

    MethodInfo method = FindMethodIncludingBaseTypes(component.GetType(), methodName, new Type[0]);
    if (method == null) {
      return false;
    }

    try {
      method.Invoke(component, null);
      return true;
    }
    catch (Exception ex) {
      Plugin.Log.LogWarning("Failed to invoke " + component.GetType().Name + "." + methodName + "() on " + spawnedObject.name + ": " + ex.Message);
      return false;
    }
  }

  private static bool InvokeComponentMethodWithBoolIncludingBaseTypes(GameObject spawnedObject, string componentName, string methodName, bool value) {
    if (spawnedObject == null) {
      return false;
    }

    Component component = FindComponentByTypeNameIncludingBaseTypes(spawnedObject, componentName);
    if (component == null) {
      return false;
    }

    MethodInfo method = FindMethodIncludingBaseTypes(component.GetType(), methodName, new Type[] { typeof(bool) });
    if (method == null) {
      return false;
    }

    try {
      method.Invoke(component, new object[] { value });
      return true;
    }
    catch (Exception ex) {
      // Logs GetBaseException rather than Message, so the inner exception that reflection wraps in
      // a TargetInvocationException is the one recorded.
      Plugin.Log.LogWarning("Failed to invoke " + component.GetType().Name + "." + methodName + "(" + value + ") on " + spawnedObject.name + ": " + ex.GetBaseException());
      return false;
    }
  }

  /// <summary>
  /// Used with (false, 0) by the hard stop and (true, 0) on activation. The method must take
  /// exactly a bool followed by an int.
  /// </summary>
  private static bool InvokeComponentMethodWithBoolIntIncludingBaseTypes(GameObject spawnedObject, string componentName, string methodName, bool boolValue, int intValue) {
    if (spawnedObject == null) {
      return false;
    }

    Component component = FindComponentByTypeNameIncludingBaseTypes(spawnedObject, componentName);
    if (component == null) {
      return false;
    }

    MethodInfo method = FindMethodIncludingBaseTypes(component.GetType(), methodName, new Type[] { typeof(bool), typeof(int) });
    if (method == null) {
      return false;
    }

    try {
      method.Invoke(component, new object[] { boolValue, intValue });
      return true;
    }
    catch (Exception ex) {
      Plugin.Log.LogWarning("Failed to invoke " + component.GetType().Name + "." + methodName + "(" + boolValue + ", " + intValue + ") on " + spawnedObject.name + ": " + ex.Message);
      return false;
    }
  }
 }
}
