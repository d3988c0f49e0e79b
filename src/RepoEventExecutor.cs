/*
 * Validates a trigger result, looks up its event definition by command and hands it to a handler
 * chosen by the definition's spawn kind, leaving crash breadcrumbs at each stage. Most of the file
 * is the hypnosis gumball machine path. It picks targets, tries ring positions around each one and
 * spawns one valuable per target in the air with a random rotation. It then uses reflection on
 * PhysGrabObject and GumballValuable to suspend gravity and drive the hypnosis behaviour. After
 * each spawn it broadcasts a sync message and starts two coroutines, one to keep the hold alive
 * for the event duration and one to clean up. The remaining helpers find components, methods,
 * transforms, bounds and camera focus points by name, walking base types so that non-public
 * members declared higher in the hierarchy are found too.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoTwitchIntegration
{
	public static partial class RepoEventExecutor
	{
		/// <summary>
		/// Returns true only when the chosen handler returns true. Only the Special spawn kind can
		/// fill resolvedBoonRecipients; every other path leaves it as the empty list created below.
		/// </summary>
		public static bool TryExecuteEvent(
			TriggerResult result,
			out string message,
			out List<RtiTargetPlayerInfo> resolvedBoonRecipients)
		{
			// Both outputs are assigned before any early return, so callers get a non-null message
			// and list on every rejection path.
			message = "";
			resolvedBoonRecipients = new List<RtiTargetPlayerInfo>();
			RtiCrashBreadcrumbs.MarkCurrent("EVENT_EXECUTOR_ENTRY", "", true);

			if (result == null)
			{
				message = "Trigger result was null.";
				RtiCrashBreadcrumbs.MarkCurrent("EVENT_EXECUTOR_REJECTED_NULL_RESULT", message, true);
				return false;
			}

			// An ordinal, case-sensitive comparison, so a value such as "Event" is rejected.
			if (result.ResultType != "event")
			{
				message = "Result type was not event.";
				RtiCrashBreadcrumbs.MarkResult("EVENT_EXECUTOR_REJECTED_RESULT_TYPE", result, message, true);
				return false;
			}

			if (string.IsNullOrWhiteSpace(result.SelectedCommand))
			{
				message = "No selected event command was provided.";
				RtiCrashBreadcrumbs.MarkResult("EVENT_EXECUTOR_REJECTED_NO_COMMAND", result, message, true);
				return false;
			}

			// This breadcrumb and the lookup below run only after the cheap input checks have
			// passed, so a missing definition is logged separately from malformed input.
			RtiCrashBreadcrumbs.MarkResult("EVENT_DEFINITION_LOOKUP_START", result, "", true);

			var eventDefinition = EventRegistry.GetEventByCommand(result.SelectedCommand);

			if (eventDefinition == null)
			{
				message =
					"Could not find enabled event definition for command: " +
					result.SelectedCommand;
				RtiCrashBreadcrumbs.MarkResult("EVENT_DEFINITION_LOOKUP_FAILED", result, message, true);
				return false;
			}

			// Records the resolved definition against this result before dispatch, so a crash
			// inside a handler can be traced to the event that caused it.
			RtiCrashBreadcrumbs.RecordEventDefinition(result, eventDefinition);

			try
			{
				RtiCrashBreadcrumbs.MarkResult(
					"EVENT_SPAWN_KIND_DISPATCH_START",
					result,
					"spawnKind=" + eventDefinition.SpawnKind);

				bool dispatchResult;

				// Each handler writes its own message through the out parameter, which replaces
				// the empty string set above.
				switch (eventDefinition.SpawnKind)
				{
					case EventSpawnKind.ValuableRing:
						dispatchResult = TryExecuteValuableRingEvent(
							eventDefinition,
							result,
							out message);
						break;

					case EventSpawnKind.ItemRing:
						dispatchResult = TryExecuteItemRingEvent(
							eventDefinition,
							result,
							out message);
						break;

					case EventSpawnKind.GridItem:
						dispatchResult = TryExecuteGridItemEvent(
							eventDefinition,
							result,
							out message);
						break;

					case EventSpawnKind.PlayerEffect:
						dispatchResult = TryExecutePlayerEffectEvent(
							eventDefinition,
							result,
							out message);
						break;

					case EventSpawnKind.Special:
						dispatchResult = TryExecuteSpecialEvent(
							eventDefinition,
							result,
							out message,
							out resolvedBoonRecipients);
						break;

					// Any enum value without a case, including values added later, ends up here
					// and fails without touching the game.
					default:
						message =
							"Event has no supported spawn kind: " +
							eventDefinition.SpawnKind;
						dispatchResult = false;
						break;
				}

				// Written after every handler returns, whether it succeeded or failed, so the
				// breadcrumb trail shows the outcome and message even if the caller fails next.
				RtiCrashBreadcrumbs.MarkResult(
					"EVENT_SPAWN_KIND_DISPATCH_RETURNED",
					result,
					"spawnKind=" + eventDefinition.SpawnKind +
					"; success=" + dispatchResult +
					"; message=" + message);

				return dispatchResult;
			}
			catch (Exception error)
			{
				RtiCrashBreadcrumbs.MarkResult(
					"EVENT_SPAWN_KIND_DISPATCH_EXCEPTION",
					result,
					"spawnKind=" + eventDefinition.SpawnKind +
					"; exception=" + error);
				// The bare throw keeps the original stack trace; the breadcrumb is written first
				// so the failing spawn kind is recorded before the exception propagates.
				throw;
			}
		}

		/// <summary>
		/// Spawns at most one gumball valuable per resolved target. A target is skipped if it is
		/// null, has no transform or has no safe ring position within the attempt budget. Returns
		/// true only if at least one object spawned, with a summary in message.
		/// </summary>
		private static bool TryExecuteGumballMachineEvent(
			EventDefinition eventDefinition,
			TriggerResult result,
			out string message)
		{
			message = "";

			// CanExecuteEvents supplies its own failure message, so it is returned unchanged.
			if (!CanExecuteEvents(out message))
			{
				return false;
			}

			PrefabRef valuablePrefab;

			if (!RepoEventAssetResolver.TryGetValuableByName(eventDefinition.AssetName, out valuablePrefab))
			{
				message = "Could not resolve Hypnosis valuable asset: " + eventDefinition.AssetName;
				return false;
			}

			List<RtiTargetPlayerInfo> targets;
			string targetSelectionReason;

			targets = ResolveEventTargets(
				eventDefinition,
				result,
				out targetSelectionReason);

			if (targets.Count == 0)
			{
				message = "Could not execute Hypnosis because no event targets were found.";
				return false;
			}

			// The exposure lasts five seconds longer than the event, so it outlives the cleanup
			// coroutine that is started with the plain Duration.
			RegisterSoftEventExposureForTargets(
				eventDefinition,
				result,
				targets,
				// Keep exposures alive for the full hypnosis lifetime
				// plus a small cleanup margin.
				eventDefinition.Duration + 5f,
				"hypnosis event");

			// The attempt count has two floors: SpawnAttempts of 0 or less becomes 1, and the
			// count is then raised to GumballMachineMinimumSafeSpawnAttempts if that is larger.
			int safeAttemptsPerTarget = Math.Max(1, eventDefinition.SpawnAttempts);
			int spawnAttemptsPerTarget = Math.Max(safeAttemptsPerTarget, GumballMachineMinimumSafeSpawnAttempts);
			// A radius of 0 or less falls back to the default, and the result is then clamped up
			// to GumballMachineMinimumRingRadius. With a radius of -2, for example, the default is
			// used and then clamped.
			float ringRadius = eventDefinition.Radius > 0f ? eventDefinition.Radius : GumballMachineDefaultRingRadius;
			ringRadius = Math.Max(GumballMachineMinimumRingRadius, ringRadius);

			int spawnedCount = 0;
			int skippedCount = 0;
			int rejectedSpawnCount = 0;
			Vector3 lastAirPosition = Vector3.zero;

			foreach (var target in targets)
			{
				if (target == null)
				{
					skippedCount++;
					continue;
				}

				Transform targetTransform = GetEventTargetTransform(target);

				if (targetTransform == null)
				{
					skippedCount++;
					continue;
				}

				bool hasSafeGroundSpawn = false;
				// The target's yaw plus a random offset gives each target a different starting
				// angle on the ring; the position helper also receives the attempt index and count
				// to step around it.
				float baseAngle = targetTransform.eulerAngles.y + UnityEngine.Random.Range(0f, 360f);

				for (int attempt = 0; attempt < spawnAttemptsPerTarget; attempt++)
				{
					Vector3 groundPosition;
					bool safe = TryGetGumballSafeRingSpawnPosition(
						targetTransform,
						attempt,
						spawnAttemptsPerTarget,
						ringRadius,
						baseAngle,
						out groundPosition,
						out string spawnReport);

					// Rejected candidates count toward the total rejected across all targets,
					// which also appears in the final message; they are logged only when extended
					// logging is on.
					if (!safe)
					{
						rejectedSpawnCount++;

						if (Plugin.ExtendedLogging.Value)
						{
							Plugin.Log.LogInfo(
								"Rejected Gumball Machine spawn candidate:\n" +
								"  User: " + result.User + "\n" +
								"  Target: " + FormatEventTargetForLog(target) + "\n" +
								"  Attempt: " + (attempt + 1) + "/" + spawnAttemptsPerTarget + "\n" +
								"  Report: " + spawnReport);
						}

						continue;
					}

					Vector3 airPosition = ApplyGumballMachineAirOffset(groundPosition);
					Quaternion spawnRotation = GetRandomGumballMachineSpawnRotation();
					var spawnedObject = REPOLib.Modules.Valuables.SpawnValuable(
						valuablePrefab,
						airPosition,
						spawnRotation);

					// A null spawn moves on to the next attempt but is not counted as rejected; if
					// every attempt ends this way, the target is counted as skipped below.
					if (spawnedObject == null)
					{
						continue;
					}

					// Orientation is set before the physics changes, and both happen before the
					// object is registered or broadcast, so other code sees it already rotated and
					// weightless.
					ApplyGumballMachineSpawnOrientation(spawnedObject, spawnRotation);
					ApplyGumballMachinePhysicsPolish(spawnedObject, eventDefinition.Duration);

					bool shouldBanana = RtiHypnosisEventOptions.BananaModeEnabled;
					bool bananaApplied = RtiHypnoBananaVisualReplacement.TryApplyToSpawnedGumball(
						spawnedObject,
						shouldBanana,
						out string bananaVisualReport);

					// A failed banana replacement is always logged; a successful one is logged
					// only with extended logging.
					if (!bananaApplied || Plugin.ExtendedLogging.Value)
					{
						Plugin.Log.LogInfo(
							"HypnoBanana replacement attempt for host-spawned Hypnosis valuable:\n" +
							"  User: " + result.User + "\n" +
							"  Object: " + spawnedObject.name + "\n" +
							"  Applied: " + bananaApplied + "\n" +
							"  Report: " + bananaVisualReport);
					}

					if (Plugin.ExtendedLogging.Value)
					{
						Plugin.Log.LogInfo(
							"Hypnosis spawned:\n" +
							"  User: " + result.User + "\n" +
							"  Object: " + spawnedObject.name + "\n" +
							"  Target: " + FormatEventTargetForLog(target) + "\n" +
							"  Ground position: " + groundPosition + "\n" +
							"  Air position: " + airPosition + "\n" +
							"  Spawn rotation: " + spawnRotation.eulerAngles + "\n" +
							"  Radius: " + ringRadius + "\n" +
							"  Spawn validation: " + spawnReport + "\n" +
							"  Rejected spawn positions: " + rejectedSpawnCount);
					}

					spawnedCount++;
					hasSafeGroundSpawn = true;
					lastAirPosition = airPosition;

					// Registered for attribution before the sync broadcast and before either
					// coroutine starts.
					TriggerAttributionManager.RegisterSpawnedObject(spawnedObject, result, eventDefinition.Name, eventDefinition.Command, "event");
					AttachEventValuableExtractionBreakController(spawnedObject, eventDefinition, result);

					// Sends the object's Photon view id plus the banana flag; the other slots are
					// passed as zero or empty values.
					RtiNetworkManager.BroadcastEventObjectActivationSync(
						result,
						eventDefinition,
						TryGetEventObjectPhotonViewId(spawnedObject),
						0,
						"",
						shouldBanana,
						"",
						0f,
						0f,
						0f);

					// When TryGetLocalNetworkEventTarget succeeds, the activation coroutine
					// follows the local player's target info; otherwise it keeps the target this
					// object was spawned for.
					RtiTargetPlayerInfo activationTarget = target;

					if (TryGetLocalNetworkEventTarget(0, "", out RtiTargetPlayerInfo localActivationTarget, out string localTargetReason))
					{
						activationTarget = localActivationTarget;
					}

					// The two coroutines run independently: one holds the hypnosis state for the
					// duration and the other removes the object after the same duration.
					MainThreadDispatcher.StartRoutine(
						ActivateGumballMachineAfterFrame(
							eventDefinition,
							spawnedObject,
							activationTarget,
							result));

					MainThreadDispatcher.StartRoutine(
						CleanupGumballMachineAfterDelay(
							spawnedObject,
							eventDefinition,
							eventDefinition.Duration,
							result));

					// Leaves the attempt loop after the first successful spawn, which caps the
					// count at one object per target.
					break;
				}

				if (!hasSafeGroundSpawn)
				{
					skippedCount++;
				}
			}

			// Reached when targets existed but every one was skipped; this counts as a failure
			// even though nothing threw.
			if (spawnedCount <= 0)
			{
				message = "Hypnosis event completed but no gumball machine was spawned.";
				return false;
			}

			message =
				"Started Hypnosis event:\n" +
				"  User: " + result.User + "\n" +
				"  Asset: " + eventDefinition.AssetName + "\n" +
				"  Duration: " + eventDefinition.Duration + "\n" +
				"  Spawned objects: " + spawnedCount + "\n" +
				"  Skipped targets: " + skippedCount + "\n" +
				"  Rejected spawn positions: " + rejectedSpawnCount + "\n" +
				"  Spawn attempts per target: " + spawnAttemptsPerTarget + "\n" +
				"  Radius: " + ringRadius + "\n" +
				"  Target count: " + targets.Count + "\n" +
				"  Targets: " + FormatEventTargetsForLog(targets) + "\n" +
				"  Target reason: " + targetSelectionReason + "\n" +
				"  Grabbable: " + eventDefinition.Grabbable + "\n" +
				"  Equippable: " + eventDefinition.Equippable + "\n" +
				"  Last position: " + lastAirPosition;

			return true;
		}

		/// <summary>
		/// Stops the object from falling or moving, using a zero-gravity window of max(1, duration
		/// + 0.5). A 10 second event gives 10.5, and a 0 second event still gives 1.
		/// </summary>
		private static void ApplyGumballMachinePhysicsPolish(GameObject spawnedObject, float duration)
		{
			if (spawnedObject == null)
			{
				return;
			}

			float zeroGravityDuration = Math.Max(1f, duration + 0.5f);

			Rigidbody[] rigidbodies = spawnedObject.GetComponentsInChildren<Rigidbody>(true);
			int dynamicBodies = 0;
			int kinematicBodies = 0;

			for (int i = 0; i < rigidbodies.Length; i++)
			{
				Rigidbody body = rigidbodies[i];

				if (body == null)
				{
					continue;
				}

				// Gravity is turned off on every rigidbody, but velocities are cleared only on
				// non-kinematic bodies; the kinematic and dynamic counts are used only in the log.
				body.useGravity = false;

				if (body.isKinematic)
				{
					kinematicBodies++;
					continue;
				}

				dynamicBodies++;
				body.linearVelocity = Vector3.zero;
				body.angularVelocity = Vector3.zero;
			}

			// The prefab spawns once, hangs under PhysGrabObject zero gravity
			// and does NOT receive an initial spin/launch impulse.
			SetComponentFieldValueIncludingBaseTypes(
				spawnedObject,
				"PhysGrabObject",
				"timerZeroGravity",
				zeroGravityDuration);

			// The same zero-gravity window is written into several PhysGrabObject fields and
			// passed to OverrideZeroGravity below. The return values are ignored, so a field or
			// method the component lacks just leaves that setting unchanged.
			SetComponentFieldValueIncludingBaseTypes(
				spawnedObject,
				"PhysGrabObject",
				"gravity",
				0f);

			SetComponentFieldValueIncludingBaseTypes(
				spawnedObject,
				"PhysGrabObject",
				"gravityScale",
				0f);

			SetComponentFieldValueIncludingBaseTypes(
				spawnedObject,
				"PhysGrabObject",
				"antiGravityTimer",
				zeroGravityDuration);

			InvokeComponentMethodWithFloatIncludingBaseTypes(
				spawnedObject,
				"PhysGrabObject",
				"OverrideZeroGravity",
				zeroGravityDuration);

			if (Plugin.ExtendedLogging.Value)
			{
				Plugin.Log.LogInfo(
					"Gumball Machine physics polish applied:\n" +
					"  Object: " + spawnedObject.name + "\n" +
					"  Rigidbody count: " + rigidbodies.Length + "\n" +
					"  Dynamic rigidbodies: " + dynamicBodies + "\n" +
					"  Kinematic rigidbodies: " + kinematicBodies + "\n" +
					"  Gravity disabled: true\n" +
					"  Linear velocity cleared: true\n" +
					"  Angular velocity cleared: true\n" +
					"  Added spin velocity: false");
			}
		}

		/// <summary>
		/// Finds the component by type name, then a method on it that takes exactly one float
		/// parameter, and calls it. Returns false when the object, component or method is missing;
		/// only a throwing call writes a warning to the log.
		/// </summary>
		private static bool InvokeComponentMethodWithFloatIncludingBaseTypes(
			GameObject spawnedObject,
			string componentName,
			string methodName,
			float value)
		{
			if (spawnedObject == null)
			{
				return false;
			}

			Component component = FindComponentByTypeNameIncludingBaseTypes(
				spawnedObject,
				componentName);

			if (component == null)
			{
				return false;
			}

			MethodInfo method = FindMethodIncludingBaseTypes(
				component.GetType(),
				methodName,
				new Type[] { typeof(float) });

			if (method == null)
			{
				return false;
			}

			try
			{
				method.Invoke(component, new object[] { value });
				return true;
			}
			catch (Exception error)
			{
				Plugin.Log.LogWarning(
					"Failed to invoke " +
					component.GetType().Name + "." +
					methodName + "(" + value + ") on " +
					spawnedObject.name + ": " + error.Message);

				return false;
			}
		}

		/// <summary>
		/// Combines the world bounds of every enabled collider under the avatar, including
		/// colliders on inactive children. Returns false and leaves bounds at its default value
		/// when no enabled collider is found.
		/// </summary>
		private static bool TryGetTargetAvatarBounds(PlayerAvatar targetAvatar, out Bounds bounds)
		{
			bounds = new Bounds();

			if (targetAvatar == null)
			{
				return false;
			}

			Collider[] colliders = targetAvatar.GetComponentsInChildren<Collider>(true);
			bool hasBounds = false;

			for (int i = 0; i < colliders.Length; i++)
			{
				Collider collider = colliders[i];

				if (collider == null || !collider.enabled)
				{
					continue;
				}

				if (!hasBounds)
				{
					bounds = collider.bounds;
					hasBounds = true;
				}
				else
				{
					bounds.Encapsulate(collider.bounds);
				}
			}

			return hasBounds;
		}

		/// <summary>
		/// Decides whether a collider hit on the way to targetPoint belongs to the target player.
		/// It checks, in order, for the target PlayerAvatar in the parent chain, then for a child
		/// transform of the avatar, then for a narrow name-based exception near the point. Only the
		/// exception case fills report; a false result leaves it empty.
		/// </summary>
		private static bool ColliderLooksLikeTargetPlayerCollision(
			Collider collider,
			PlayerAvatar targetAvatar,
			Vector3 targetPoint,
			float totalDistance,
			float hitDistance,
			out string report)
		{
			report = "";

			if (collider == null || targetAvatar == null)
			{
				return false;
			}

			PlayerAvatar parentAvatar = null;

			try
			{
				// Any exception from the lookup is swallowed and leaves parentAvatar null, so the
				// transform check below still runs.
				parentAvatar = collider.GetComponentInParent<PlayerAvatar>();
			}
			catch
			{
			}

			if (parentAvatar != null && ReferenceEquals(parentAvatar, targetAvatar))
			{
				report = "Collider had target PlayerAvatar in parent chain.";
				return true;
			}

			if (TransformIsSameOrChildOf(collider.transform, targetAvatar.transform))
			{
				report = "Collider transform was child of target avatar.";
				return true;
			}

			// This is the distance still left to the target point when the hit happened. For
			// example, with totalDistance 5 and hitDistance 4.8 it is 0.2, which must not exceed
			// GumballMachineSpawnPathSphereRadius.
			float remainingDistanceToTargetPoint = totalDistance - hitDistance;

			// This exception can only happen right around the target point.
			// It is meant for "Collision" / player body colliders that Unity did not attach to PlayerAvatar.
			// It must never become a general "ignore this collider" rule.
			if (remainingDistanceToTargetPoint > GumballMachineSpawnPathSphereRadius)
			{
				return false;
			}

			// The closest point on the collider must also be within the same radius of the target
			// point, so a large collider that only reaches the near zone at one edge is rejected.
			Vector3 closestPoint = collider.ClosestPoint(targetPoint);
			float closestDistance = Vector3.Distance(closestPoint, targetPoint);

			if (closestDistance > GumballMachineSpawnPathSphereRadius)
			{
				return false;
			}

			string colliderName = collider.name ?? "";
			string objectName = collider.gameObject == null ? "" : collider.gameObject.name ?? "";

			// The substring tests ignore case, so any collider or object whose name contains
			// "player", "avatar" or "body" qualifies, while "Collision" must match the whole name.
			bool nameSuggestsPlayer =
				colliderName.IndexOf("player", StringComparison.OrdinalIgnoreCase) >= 0 ||
				objectName.IndexOf("player", StringComparison.OrdinalIgnoreCase) >= 0 ||
				colliderName.IndexOf("avatar", StringComparison.OrdinalIgnoreCase) >= 0 ||
				objectName.IndexOf("avatar", StringComparison.OrdinalIgnoreCase) >= 0 ||
				colliderName.IndexOf("body", StringComparison.OrdinalIgnoreCase) >= 0 ||
				objectName.IndexOf("body", StringComparison.OrdinalIgnoreCase) >= 0 ||
				string.Equals(colliderName, "Collision", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(objectName, "Collision", StringComparison.OrdinalIgnoreCase);

			if (!nameSuggestsPlayer)
			{
				return false;
			}

			report =
				"Accepted very-near target collision.\n" +
				"      Collider: " + colliderName + "\n" +
				"      Object: " + objectName + "\n" +
				"      Remaining distance: " + remainingDistanceToTargetPoint.ToString("0.###") + "\n" +
				"      Closest point distance: " + closestDistance.ToString("0.###");

			return true;
		}

		/// <summary>
		/// A depth-first, case-insensitive search that tests the root first and then each child in
		/// index order, returning the first match. It returns null for a null root or a blank name.
		/// </summary>
		private static Transform FindChildTransformByName(Transform root, string childName)
		{
			if (root == null || string.IsNullOrWhiteSpace(childName))
			{
				return null;
			}

			if (string.Equals(root.name, childName, StringComparison.OrdinalIgnoreCase))
			{
				return root;
			}

			for (int i = 0; i < root.childCount; i++)
			{
				Transform result = FindChildTransformByName(root.GetChild(i), childName);

				if (result != null)
				{
					return result;
				}
			}

			return null;
		}

		/// <summary>
		/// Walks up the parent chain from candidate, so the same transform counts as a match;
		/// either argument being null gives false.
		/// </summary>
		private static bool TransformIsSameOrChildOf(Transform candidate, Transform possibleParent)
		{
			if (candidate == null || possibleParent == null)
			{
				return false;
			}

			Transform current = candidate;

			while (current != null)
			{
				if (current == possibleParent)
				{
					return true;
				}

				current = current.parent;
			}

			return false;
		}

		private static Vector3 ApplyGumballMachineAirOffset(Vector3 groundPosition)
		{
			return groundPosition + Vector3.up * GumballMachineUpOffset;
		}

		/// <summary>
		/// Each axis gets an independent random value from 0 to 360 degrees.
		/// </summary>
		private static Quaternion GetRandomGumballMachineSpawnRotation()
		{
			// Spawn in a fully random 3D orientation.
			return Quaternion.Euler(
				UnityEngine.Random.Range(0f, 360f),
				UnityEngine.Random.Range(0f, 360f),
				UnityEngine.Random.Range(0f, 360f));
		}

		/// <summary>
		/// Each step is wrapped in its own try/catch, so a failure while setting the root rotation
		/// does not stop the rigidbody pass. Velocities are cleared only on non-kinematic bodies,
		/// as in the physics polish.
		/// </summary>
		private static void ApplyGumballMachineSpawnOrientation(
			GameObject spawnedObject,
			Quaternion spawnRotation)
		{
			if (spawnedObject == null)
			{
				return;
			}

			// Force the spawned root and all child rigidbodies to the same rotation.
			try
			{
				spawnedObject.transform.rotation = spawnRotation;
			}
			catch
			{
				// Do not let orientation safety break spawning.
			}

			try
			{
				Rigidbody[] rigidbodies = spawnedObject.GetComponentsInChildren<Rigidbody>(true);

				foreach (Rigidbody rb in rigidbodies)
				{
					if (rb == null)
					{
						continue;
					}

					rb.rotation = spawnRotation;

					if (!rb.isKinematic)
					{
						rb.linearVelocity = Vector3.zero;
						rb.angularVelocity = Vector3.zero;
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Waits two frames and one check interval, then registers a native hold and opens the
		/// eyes. Each frame until the duration ends it forces a hold tick, and every check interval
		/// it refreshes GetAffectedPlayers. The loop stops early if the object is destroyed; the
		/// finally block only unregisters and closes the eyes when the object still exists.
		/// </summary>
		private static IEnumerator ActivateGumballMachineAfterFrame(
			EventDefinition eventDefinition,
			GameObject spawnedObject,
			RtiTargetPlayerInfo target,
			TriggerResult result)
		{
			// Give the spawned valuable one tiny moment to finish initializing.
			yield return null;
			yield return null;
			yield return new WaitForSeconds(GumballLineOfSightCheckInterval);

			// The Unity null check also catches an object destroyed during the initial wait.
			if (spawnedObject == null)
			{
				yield break;
			}

			PlayerAvatar targetAvatar = target == null
				? null
				: target.Avatar;

			// Ends here with only a warning, before anything is registered, so the finally block
			// below never runs on this path.
			if (targetAvatar == null)
			{
				Plugin.Log.LogWarning(
					"Gumball Machine activation failed because the target avatar was null.\n" +
					"  User: " + result.User + "\n" +
					"  Object: " + spawnedObject.name + "\n" +
					"  Target: " + FormatEventTargetForLog(target));

				yield break;
			}

			// The duration is clamped to at least 0.1 seconds. The first sight refresh is due at
			// once, and the first extended log follows one second later.
			float duration = Math.Max(0.1f, eventDefinition.Duration);
			float endTime = Time.time + duration;
			float nextNativeSightRefreshTime = Time.time;
			float nextExtendedLogTime = Time.time + 1f;

			string nativeHoldReport;
			bool nativeHoldRegistered = RtiNativeGumballHoldRegistry.Register(
				spawnedObject,
				duration,
				result.User,
				result.TriggerId,
				out nativeHoldReport);

			bool openEyesInvoked = InvokeComponentMethodIncludingBaseTypes(
				spawnedObject,
				"GumballValuable",
				"OpenEyes");

			Plugin.Log.LogInfo(
				"Gumball Machine native hypnosis hold simulation started:\n" +
				"  User: " + result.User + "\n" +
				"  Object: " + spawnedObject.name + "\n" +
				"  Target: " + FormatEventTargetForLog(target) + "\n" +
				"  Duration: " + duration.ToString("0.###") + "\n" +
				"  Native hold registered: " + nativeHoldRegistered + "\n" +
				"  Native hold report: " + nativeHoldReport + "\n" +
				"  OpenEyes invoked: " + openEyesInvoked);

			try
			{
				while (spawnedObject != null && Time.time < endTime)
				{
					// Used only for the extended log line.
					float remainingDuration = Math.Max(0.1f, endTime - Time.time);

					string forceHeldReport;
					bool forcedHeld = RtiNativeGumballHoldRegistry.ForceNativeHoldTick(
						spawnedObject,
						out forceHeldReport);

					if (Time.time >= nextNativeSightRefreshTime)
					{
						nextNativeSightRefreshTime = Time.time + GumballLineOfSightCheckInterval;
						InvokeComponentMethodIncludingBaseTypes(spawnedObject, "GumballValuable", "GetAffectedPlayers");
					}

					if (Plugin.ExtendedLogging.Value && Time.time >= nextExtendedLogTime)
					{
						// Extended logging is throttled to one line every two seconds, whereas the
						// hold tick runs every frame.
						nextExtendedLogTime = Time.time + 2f;
						Plugin.Log.LogInfo(
							"Gumball Machine native hypnosis hold simulation refreshed:\n" +
							"  User: " + result.User + "\n" +
							"  Object: " + spawnedObject.name + "\n" +
							"  Target: " + FormatEventTargetForLog(target) + "\n" +
							"  Remaining duration: " + remainingDuration.ToString("0.###") + "\n" +
							"  Forced held: " + forcedHeld + "\n" +
							"  Force held report: " + forceHeldReport);
					}

					yield return null;
				}
			}
			finally
			{
				if (spawnedObject != null)
				{
					RtiNativeGumballHoldRegistry.Unregister(spawnedObject);
					// Close the eyes again once the hypnosis lifetime ends.
					InvokeComponentMethodIncludingBaseTypes(spawnedObject, "GumballValuable", "CloseEyes");
				}
			}
		}

		/// <summary>
		/// Builds a target lock on the gumball by registering an override for the given duration,
		/// seeding its player lists and setting four trap/active flags. It then calls four
		/// GumballValuable methods with the target avatar or state. Returns true only when the
		/// override registered and at least one of the four calls succeeded; the flag writes and
		/// seeding feed only the report.
		/// </summary>
		private static bool RefreshGumballMachineTargetLock(
			GameObject spawnedObject,
			PlayerAvatar targetAvatar,
			TriggerResult result,
			float remainingDuration,
			out string report)
		{
			report = "";

			if (spawnedObject == null)
			{
				report = "Spawned object was null.";
				return false;
			}

			if (targetAvatar == null)
			{
				report = "Target avatar was null.";
				return false;
			}

			// The duration is clamped to at least 0.1 seconds before registration, the same floor
			// the activation coroutine uses.
			remainingDuration = Math.Max(0.1f, remainingDuration);

			bool overrideRegistered = RtiHypnosisOverrideRegistry.Register(
				spawnedObject,
				0,
				remainingDuration,
				result == null ? "" : result.User,
				result == null ? "" : result.TriggerId,
				out string overrideReport);

			bool seededPlayerLists = SeedGumballTargetPlayerLists(
				spawnedObject,
				targetAvatar,
				out string seedReport);

			bool trapStartSet = SetComponentFieldValueIncludingBaseTypes(
				spawnedObject,
				"GumballValuable",
				"trapStart",
				true);

			bool trapActiveSet = SetComponentFieldValueIncludingBaseTypes(
				spawnedObject,
				"GumballValuable",
				"trapActive",
				true);

			bool trapTriggeredSet = SetComponentFieldValueIncludingBaseTypes(
				spawnedObject,
				"GumballValuable",
				"trapTriggered",
				true);

			bool isActiveSet = SetComponentFieldValueIncludingBaseTypes(
				spawnedObject,
				"GumballValuable",
				"isActive",
				true);

			bool avatarOverrideInvoked = InvokeComponentMethodWithPlayerAvatarIncludingBaseTypes(
				spawnedObject,
				"GumballValuable",
				"PlayerAvatarOverride",
				targetAvatar);

			bool cameraAimInvoked = InvokeComponentMethodWithPlayerAvatarIncludingBaseTypes(
				spawnedObject,
				"GumballValuable",
				"CameraAimAndZoom",
				targetAvatar);

			bool playerStateChangedInvoked = InvokeComponentMethodWithBoolIntIncludingBaseTypes(
				spawnedObject,
				"GumballValuable",
				"PlayerStateChanged",
				true,
				0);

			bool screenSpiralInvoked = InvokeComponentMethodIncludingBaseTypes(
				spawnedObject,
				"GumballValuable",
				"ScreenSpiralOn");

			report =
				"Override registered: " + overrideRegistered + "; Override report: " + overrideReport + "; " +
				"Seeded player lists: " + seededPlayerLists + "; Seed report: " + seedReport + "; " +
				"set trapStart: " + trapStartSet + "; set trapActive: " + trapActiveSet + "; set trapTriggered: " + trapTriggeredSet + "; set isActive: " + isActiveSet + "; " +
				"PlayerAvatarOverride: " + avatarOverrideInvoked + "; CameraAimAndZoom: " + cameraAimInvoked + "; PlayerStateChanged(true): " + playerStateChangedInvoked + "; ScreenSpiralOn: " + screenSpiralInvoked;

			return overrideRegistered && (avatarOverrideInvoked || cameraAimInvoked || playerStateChangedInvoked || screenSpiralInvoked);
		}

		/// <summary>
		/// Line of sight is checked with one cast from the target player's camera to the gumball
		/// focus point. It returns false when the object, avatar or camera is missing, and
		/// otherwise returns the cast result with a multi-line report.
		/// </summary>
		private static bool HasGumballCameraLineOfSight(
			GameObject spawnedObject,
			PlayerAvatar targetAvatar,
			out string report)
		{
			report = "";

			if (spawnedObject == null)
			{
				report = "Spawned object was null.";
				return false;
			}

			if (targetAvatar == null)
			{
				report = "Target avatar was null.";
				return false;
			}

			if (!TryGetTargetPlayerCamera(
				targetAvatar,
				out Transform targetCamera,
				out Camera cameraComponent,
				out string cameraReport))
			{
				report = "Could not resolve target player camera. " + cameraReport;
				return false;
			}

			if (!TryGetGumballCameraFocusPoint(
				spawnedObject,
				out Vector3 focusPoint,
				out string focusReport))
			{
				report = "Could not resolve gumball focus point. " + focusReport;
				return false;
			}

			bool clear;
			string pathReport;

			// Cast from the target player's camera to the gumball focus point.
			clear = HasClearPathFromCameraToGumballPoint(
				spawnedObject,
				targetAvatar,
				targetCamera,
				focusPoint,
				out pathReport);
			report =
				"Camera-origin single-ray LOS.\n" +
				"    Camera: " + targetCamera.name + "\n" +
				"    Camera report: " + cameraReport + "\n" +
				"    Focus point: " + focusPoint + "\n" +
				"    Focus point report: " + focusReport + "\n" +
				"    Clear: " + clear + "\n" +
				"    Path report: " + pathReport;

			return clear;
		}

		/// <summary>
		/// Tries the eyeLockTransform, front, globe and bodyTransform fields in that order, with
		/// bodyTransform raised by 0.35 units. It then tries an "EyeLockLocation" child, and
		/// finally a point offset up and forward from the root. It therefore returns true for any
		/// non-null object.
		/// </summary>
		private static bool TryGetGumballCameraFocusPoint(
			GameObject spawnedObject,
			out Vector3 focusPoint,
			out string report)
		{
			focusPoint = Vector3.zero;
			report = "";

			if (spawnedObject == null)
			{
				report = "Spawned object was null.";
				return false;
			}

			if (TryGetGumballValuableTransformField(spawnedObject, "eyeLockTransform", out Transform eyeLockTransform))
			{
				focusPoint = eyeLockTransform.position;
				report = "Using GumballValuable.eyeLockTransform.";
				return true;
			}

			if (TryGetGumballValuableTransformField(spawnedObject, "front", out Transform frontTransform))
			{
				focusPoint = frontTransform.position;
				report = "Using GumballValuable.front.";
				return true;
			}

			if (TryGetGumballValuableTransformField(spawnedObject, "globe", out Transform globeTransform))
			{
				focusPoint = globeTransform.position;
				report = "Using GumballValuable.globe.";
				return true;
			}

			if (TryGetGumballValuableTransformField(spawnedObject, "bodyTransform", out Transform bodyTransform))
			{
				focusPoint = bodyTransform.position + Vector3.up * 0.35f;
				report = "Using GumballValuable.bodyTransform + 0.35 up.";
				return true;
			}

			Transform eyeByName = FindChildTransformByName(spawnedObject.transform, "EyeLockLocation");

			if (eyeByName != null)
			{
				focusPoint = eyeByName.position;
				report = "Using EyeLockLocation child transform.";
				return true;
			}

			focusPoint = spawnedObject.transform.position + spawnedObject.transform.up * 0.45f + spawnedObject.transform.forward * GumballLineOfSightCheckInterval;
			report =
				"Using stable local fallback point from spawned object transform.\n" +
				"      Spawned object position: " + spawnedObject.transform.position + "\n" +
				"      Focus point: " + focusPoint;
			return true;
		}

		/// <summary>
		/// Searches the GumballValuable component's type and then each base type for a
		/// Transform-typed field of this name. DeclaredOnly with NonPublic finds private fields
		/// declared on base classes. A null value moves the search on to the next base type, but a
		/// throwing read returns false at once.
		/// </summary>
		private static bool TryGetGumballValuableTransformField(GameObject spawnedObject, string fieldName, out Transform transform)
		{
			transform = null;

			if (spawnedObject == null || string.IsNullOrWhiteSpace(fieldName))
			{
				return false;
			}

			Component component = FindComponentByTypeNameIncludingBaseTypes(spawnedObject, "GumballValuable");

			if (component == null)
			{
				return false;
			}

			Type current = component.GetType();

			while (current != null)
			{
				FieldInfo field = current.GetField(
					fieldName,
					BindingFlags.Instance |
					BindingFlags.Public |
					BindingFlags.NonPublic |
					BindingFlags.DeclaredOnly);

				if (field != null && typeof(Transform).IsAssignableFrom(field.FieldType))
				{
					try
					{
						if (field.GetValue(component) is Transform value && value != null)
						{
							transform = value;
							return true;
						}
					}
					catch
					{
						return false;
					}
				}

				current = current.BaseType;
			}

			return false;
		}

	}
}
