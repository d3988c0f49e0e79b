/*
 * Drives one Vortex effect on a spawned object that carries a native SlowWalkerAttack. Initialize
 * stores clamped settings and an expiry time, and Start launches a coroutine that waits two
 * frames, writes pull and surge settings into the native attack by reflection, starts it, and from
 * then on Update keeps its stateTimer aligned with the expiry. On the master client or in single
 * player, FixedUpdate refreshes valuable-protection leases, pulls non-kinematic rigidbodies toward
 * the centre with distance falloff, registers nearby players for death attribution, and gives each
 * player one tumble per vortex. At expiry Update destroys the object, and OnDestroy releases the
 * native player suppression and every protection lease held under this instance's source key.
 */
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace RepoTwitchIntegration
{
    internal sealed class RtiVortexController : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance as the non-allocating overlap buffer, so at most 256 colliders
        /// are seen per physics step and any extra hits are dropped. Its contents are only
        /// meaningful inside the FixedUpdate call that filled them.
        /// </summary>
        private static readonly Collider[] VortexOverlapHits = new Collider[256];
        /// <summary>
        /// Resolved once by name through AccessTools, and ProtectNativeTargets checks it for null,
        /// so if the field cannot be found, that path returns early instead of throwing.
        /// </summary>
        private static readonly FieldInfo NativeTargetsField = AccessTools.Field(typeof(SlowWalkerAttack), "physGrabObjects");

        private float duration;
        private float radius;
        private float pullStrength;
        private float surgeForce;
        private bool protectValuables;
        /// <summary>
        /// Lease length passed on every refresh and on release. Initialize floors it at 0.05.
        /// </summary>
        private float valuableProtectionTimer;
        private string user = "";
        private string triggerId = "";
        /// <summary>
        /// Null until SetAttributionRecord is called. Exposure registration does nothing while it
        /// is null.
        /// </summary>
        private TriggerAttributionRecord attributionRecord;
        /// <summary>
        /// Both scan times start at 0, so the first FixedUpdate after spawn scans at once.
        /// </summary>
        private float nextVortexAttributionScanTime;
        private float nextPlayerAffectScanTime;
        /// <summary>
        /// Cleared every FixedUpdate so that a rigidbody with several colliders inside the sphere
        /// gets the pull force once per step rather than once per collider.
        /// </summary>
        private readonly HashSet<Rigidbody> processedRigidbodies = new HashSet<Rigidbody>();
        /// <summary>
        /// Holds avatar instance IDs for this vortex's whole life, which makes the tumble one-shot:
        /// a player who leaves the radius and comes back is not tumbled again.
        /// </summary>
        private readonly HashSet<int> playersTumbledByThisVortex = new HashSet<int>();
        private const float VortexDeathAttributionWindowSeconds = 5f;
        private const float VortexAttributionScanInterval = 0.10f;
        private const float VortexPlayerAffectScanInterval = 0.05f;
        /// <summary>
        /// Used both as the intro length handed to the suppression registry and as the delay before
        /// the native player lists are cleared.
        /// </summary>
        private const float VortexNativePlayerIntroSeconds = 0.15f;
        private const float VortexOneShotTumbleSeconds = 0.55f;
        private const float VortexOneShotPullImpulse = 8f;
        private const float ValuableProtectionReleaseActiveWindowSeconds = 0.15f;

        /// <summary>
        /// Absolute Time.time deadline set in Initialize. Protection refreshes, the native timer
        /// sync and the destroy check all compare against it.
        /// </summary>
        private float expireAtTime;
        /// <summary>
        /// Set only after the native attack has been started and its stateTimer written, so Update
        /// does not touch the timer while configuration is still in progress.
        /// </summary>
        private bool configuredNative;
        /// <summary>
        /// Latches once the expiry is reached and also stops further protection refreshes. On
        /// clients that are not master, it is set but they never destroy the object themselves.
        /// </summary>
        private bool destroyStarted;
        private bool nativePlayerAffectSuppressed;

        /// <summary>
        /// Held as object because it comes from FindComponentByTypeName and is mostly accessed by
        /// reflection.
        /// </summary>
        private object slowWalkerAttack;
        private Transform vacuumSphere;

        /// <summary>
        /// Must be called right after spawning, before the configuration coroutine reads these
        /// values. For example, an effectPullStrength of -2 becomes 0, which turns off the manual
        /// pull in FixedUpdate, and an effectValuableProtectionTimer of 0 becomes 0.05. Null user
        /// or trigger IDs become empty strings, so logs and registry calls never receive null.
        /// </summary>
        public void Initialize(float effectDuration, float pullRadius, float effectPullStrength, float effectSurgeForce, bool shouldProtectValuables, float effectValuableProtectionTimer, string effectUser, string effectTriggerId)
        {
            // A zero or negative duration or radius becomes 0.1, so the effect always lives and
            // reaches at least that far.
            duration = Math.Max(0.10f, effectDuration);
            radius = Math.Max(0.10f, pullRadius);
            pullStrength = Math.Max(0f, effectPullStrength);
            surgeForce = Math.Max(0f, effectSurgeForce);
            protectValuables = shouldProtectValuables;
            valuableProtectionTimer = Math.Max(0.05f, effectValuableProtectionTimer);
            user = effectUser ?? "";
            triggerId = effectTriggerId ?? "";
            // The expiry is fixed here from the clamped duration. Nothing later extends it.
            expireAtTime = Time.time + duration;

            // Valuable protection is now a native-safe source lease instead of
            // destructive native impact settings. Hinge snapping is disabled while
            // protection is active so the spring target remains enough to return the
            // object after it leaves the effect. The native damage, stun, velocity,
            // terrain, and player detection remain untouched.
            if (protectValuables)
            {
                // Passing true includes inactive children, so colliders that are switched on later
                // are also changed.
                HurtCollider[] hurtColliders = GetComponentsInChildren<HurtCollider>(true);
                foreach (HurtCollider hurtCollider in hurtColliders)
                {
                    hurtCollider.physImpact = HurtCollider.BreakImpact.None;
                    hurtCollider.physDestroy = false;
                    hurtCollider.physHingeBreak = false;
                    hurtCollider.physHingeDestroy = false;
                }
            }
        }

        /// <summary>
        /// Reads the native attack's private target list and refreshes a lease for each entry. It
        /// returns quietly when protection is off, the vortex has expired or is being destroyed, or
        /// the component or field cannot be found. It falls back to GetComponent when the coroutine
        /// has not yet stored the attack.
        /// </summary>
        internal void ProtectNativeTargets()
        {
            if (!protectValuables || destroyStarted || Time.time >= expireAtTime)
            {
                return;
            }

            SlowWalkerAttack typedAttack = slowWalkerAttack as SlowWalkerAttack;
            if (typedAttack == null)
            {
                typedAttack = GetComponent<SlowWalkerAttack>();
            }

            if (typedAttack == null || NativeTargetsField == null)
            {
                return;
            }

            object rawTargets = NativeTargetsField.GetValue(typedAttack);
            // If the field holds any other list type, the cast gives null and nothing is
            // protected.
            List<PhysGrabObject> nativeTargets = rawTargets as List<PhysGrabObject>;
            if (nativeTargets == null)
            {
                return;
            }

            foreach (PhysGrabObject nativeTarget in nativeTargets)
            {
                ProtectValuableTarget(nativeTarget);
            }
        }

        /// <summary>
        /// Common gate for single-target refreshes, and non-valuable objects are ignored. The
        /// per-instance source key is what lets OnDestroy release every lease this vortex refreshed
        /// in one call.
        /// </summary>
        internal void ProtectValuableTarget(PhysGrabObject target)
        {
            if (!protectValuables || destroyStarted || Time.time >= expireAtTime || target == null)
            {
                return;
            }

            if (!IsValuablePhysGrabObject(target))
            {
                return;
            }

            // The report is not used, so a failed refresh is silent here.
            string report;
            RtiValuableProtectionLeaseRegistry.TryRefreshProtection(
                target,
                GetValuableProtectionSourceKey(),
                valuableProtectionTimer,
                "Vortex",
                user,
                triggerId,
                out report);
        }

        public void SetAttributionRecord(TriggerAttributionRecord record)
        {
            attributionRecord = record;
        }

        private void Start()
        {
            // The configuration coroutine is started through MainThreadDispatcher instead of this
            // component's own StartCoroutine.
            MainThreadDispatcher.StartRoutine(ConfigureNativeAfterSpawn());
        }

        /// <summary>
        /// The two empty frames let the spawned object's own Awake and Start run before its fields
        /// are overwritten. A member that cannot be found only makes its TrySetRuntimeMemberValue
        /// return false, and the remaining steps still run.
        /// </summary>
        private IEnumerator ConfigureNativeAfterSpawn()
        {
            yield return null;
            yield return null;

            slowWalkerAttack = FindComponentByTypeName(gameObject, "SlowWalkerAttack");
            if (slowWalkerAttack == null)
            {
                Plugin.Log.LogWarning("RTI Vortex could not find SlowWalkerAttack on spawned object.\n  Object: " + gameObject.name + "\n  User: " + user + "\n  Trigger ID: " + triggerId);
                yield break;
            }

            string report;
            TrySetRuntimeMemberValue(slowWalkerAttack, "targetEnemies", true, out report);
            // The native force is scaled by 80, so with a pullStrength of 2 it gets 160. A
            // negative result cannot occur because pullStrength is already clamped.
            TrySetRuntimeMemberValue(slowWalkerAttack, "vacuumForce", Math.Max(0f, pullStrength * 80f), out report);
            TrySetRuntimeMemberValue(slowWalkerAttack, "surgeForce", surgeForce, out report);
            // The surge radius is half the pull radius: a radius of 4 gives 2, and the 0.1 floor
            // applies only to very small radii.
            TrySetRuntimeMemberValue(slowWalkerAttack, "surgeRadius", Math.Max(0.10f, radius * 0.5f), out report);

            object vacuumSphereObject = GetRuntimeMemberObject(slowWalkerAttack, "vacuumSphere");
            Transform foundVacuumSphere = vacuumSphereObject as Transform;
            if (foundVacuumSphere != null)
            {
                vacuumSphere = foundVacuumSphere;
                // Scaled to twice the radius, so a radius of 4 gives a uniform scale of 8. The
                // found sphere also becomes the centre point used by GetVortexCenter.
                vacuumSphere.localScale = Vector3.one * Math.Max(0.10f, radius * 2f);
            }

            string nativePlayerSuppressionReport;
            // Registered before SlowWalkerAttackStart is invoked, with the intro length and the
            // full duration. The result and report only feed the log below.
            bool registeredNativePlayerSuppression = RtiVortexNativePlayerAffectRegistry.Register(
                slowWalkerAttack,
                VortexNativePlayerIntroSeconds,
                duration,
                user,
                triggerId,
                out nativePlayerSuppressionReport);

            // stateTimer is written two frames after the start call, and from then on Update
            // rewrites it every frame.
            TryInvokeRuntimeMethod(slowWalkerAttack, "SlowWalkerAttackStart");
            yield return null;
            yield return null;

            TrySetRuntimeMemberValue(slowWalkerAttack, "stateTimer", duration, out report);

            configuredNative = true;
            // The intro delay counts from here, after the two frames that follow the start call,
            // not from spawn.
            MainThreadDispatcher.StartRoutine(SuppressNativePlayerAffectAfterIntro());

            Plugin.Log.LogInfo("RTI Vortex native object configured:\n  Object: " + gameObject.name + "\n  Duration: " + duration + "\n  Radius: " + radius + "\n  Pull Strength: " + pullStrength + "\n  Surge Force: " + surgeForce + "\n  Affect Physics Objects: true\n  Native Player Affect Mode: intro-only Harmony suppression\n  Native player suppression registered: " + registeredNativePlayerSuppression + "\n  Native player suppression report: " + nativePlayerSuppressionReport + "\n  Native Target Enemies: true\n  SlowWalkerAttack found: " + (slowWalkerAttack != null) + "\n  VacuumSphere found: " + (vacuumSphere != null) + "\n  User: " + user + "\n  Trigger ID: " + triggerId);
        }

        private IEnumerator SuppressNativePlayerAffectAfterIntro()
        {
            yield return new WaitForSeconds(VortexNativePlayerIntroSeconds);
            SuppressNativePlayerAffect();
        }

        /// <summary>
        /// The flag makes this run once even if it is called again.
        /// </summary>
        private void SuppressNativePlayerAffect()
        {
            if (nativePlayerAffectSuppressed)
            {
                return;
            }

            nativePlayerAffectSuppressed = true;

            // After the fraction-second native intro we clear the native SlowWalker
            // player lists so players do not continue receiving native player-tumble
            // refreshes.
            RtiVortexNativePlayerAffectRegistry.ClearNativePlayerLists(slowWalkerAttack);

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo("RTI Vortex cleared native SlowWalkerAttack player lists after the intro window. Ongoing native player tumble refresh is blocked by the Harmony prefix.\n  Object: " + gameObject.name + "\n  Native intro seconds: " + VortexNativePlayerIntroSeconds.ToString("0.###") + "\n  One-shot tumble seconds: " + VortexOneShotTumbleSeconds.ToString("0.###") + "\n  User: " + user + "\n  Trigger ID: " + triggerId);
            }
        }

        /// <summary>
        /// At expiry, only the master client or single player removes the object. In multiplayer
        /// with a PhotonView it uses PhotonNetwork.Destroy so the removal is networked, and
        /// otherwise it calls a local Destroy. Other clients only latch destroyStarted and stop
        /// their own updates.
        /// </summary>
        private void Update()
        {
            if (destroyStarted)
            {
                return;
            }

            if (Time.time >= expireAtTime)
            {
                destroyStarted = true;

                if (!SemiFunc.IsMasterClientOrSingleplayer())
                {
                    return;
                }

                if (SemiFunc.IsMultiplayer())
                {
                    PhotonView photonView = GetComponent<PhotonView>();
                    if (photonView != null)
                    {
                        PhotonNetwork.Destroy(gameObject);
                        return;
                    }
                }

                Destroy(gameObject);
                return;
            }

            if (configuredNative && slowWalkerAttack != null)
            {
                string report;
                // Each frame the native timer is set to the time remaining, floored at 0.1 so it
                // never reaches zero before this controller removes the object. Example: with the
                // expiry at t=20, at t=17.5 it writes 2.5, and at t=19.95 it writes 0.1.
                TrySetRuntimeMemberValue(slowWalkerAttack, "stateTimer", Math.Max(0.10f, expireAtTime - Time.time), out report);
            }
        }

        /// <summary>
        /// Runs however the object is removed, including networked removal on clients. If it is
        /// destroyed before configuration finishes, slowWalkerAttack is still null when passed to
        /// Unregister.
        /// </summary>
        private void OnDestroy()
        {
            RtiVortexNativePlayerAffectRegistry.Unregister(slowWalkerAttack);
            RtiValuableProtectionLeaseRegistry.ReleaseSource(
                GetValuableProtectionSourceKey(),
                valuableProtectionTimer,
                ValuableProtectionReleaseActiveWindowSeconds);
        }

        /// <summary>
        /// All pull, protection, exposure and tumble work runs only on the master client or in
        /// single player, and other clients skip the whole step.
        /// </summary>
        private void FixedUpdate()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            // Initialize floors the radius at 0.1, so this stops only a component whose Initialize
            // was never called.
            if (radius <= 0f)
            {
                return;
            }

            // The Vortex only needs PhysGrabObject logic when either native pull is
            // active or valuable protection needs to protect native targets. Player
            // affect is handled by the native intro window plus compatibility tumble
            // handling below, so we do not spend effect time manually applying player
            // pull/drag forces every FixedUpdate.
            if (pullStrength <= 0f && !protectValuables)
            {
                return;
            }

            // Both player scans run before the overlap query and throttle themselves by time, so
            // they do not do full work on every physics step. Because of the early return above,
            // they are also skipped when there is no pull and no protection.
            Vector3 vortexCenter = GetVortexCenter();
            RegisterVortexExposureForPlayers(vortexCenter);
            ApplyOneShotTumbleForAffectedPlayers(vortexCenter);

            // Passing ~0 queries every layer, and trigger colliders are ignored.
            int hitCount = Physics.OverlapSphereNonAlloc(
                vortexCenter,
                radius,
                VortexOverlapHits,
                ~0,
                QueryTriggerInteraction.Ignore);

            processedRigidbodies.Clear();

            for (int i = 0; i < hitCount; i++)
            {
                Collider hitCollider = VortexOverlapHits[i];
                if (hitCollider == null)
                {
                    continue;
                }

                // Skips the vortex's own colliders so it never acts on its own hierarchy.
                if (hitCollider.transform.IsChildOf(transform))
                {
                    continue;
                }

                Rigidbody hitRigidbody = hitCollider.attachedRigidbody;
                if (hitRigidbody == null)
                {
                    continue;
                }

                if (processedRigidbodies.Contains(hitRigidbody))
                {
                    continue;
                }

                processedRigidbodies.Add(hitRigidbody);

                // Protection is refreshed before the kinematic and pull checks, so kinematic
                // valuables and zero-pull vortices still keep their leases.
                PhysGrabObject physGrabObject = hitCollider.GetComponentInParent<PhysGrabObject>();

                // Valuable protection is source-lease based. Vortex does not force
                // enemy visual mode, call native repair methods, timer-lock shakes, or
                // rewrite health. The central registry owns local native value
                // restoration through SetColorDefaultRPC and conservative forwarding.
                if (protectValuables && physGrabObject != null && IsValuablePhysGrabObject(physGrabObject))
                {
                    string refreshReport;
                    RtiValuableProtectionLeaseRegistry.TryRefreshProtection(
                        physGrabObject,
                        GetValuableProtectionSourceKey(),
                        valuableProtectionTimer,
                        "Vortex",
                        user,
                        triggerId,
                        out refreshReport);
                }

                if (hitRigidbody.isKinematic)
                {
                    continue;
                }

                if (pullStrength <= 0f)
                {
                    continue;
                }

                // Distance is measured to the rigidbody's world centre of mass. Anything within
                // 0.05 of the centre is left alone, which avoids normalising a near-zero vector.
                Vector3 toCenter = vortexCenter - hitRigidbody.worldCenterOfMass;
                float distance = toCenter.magnitude;

                if (distance <= 0.05f)
                {
                    continue;
                }

                // Linear falloff with a 10 percent floor. With a radius of 4 and a pullStrength of
                // 2, a distance of 3 gives a falloff of 0.25 and an acceleration of 0.5. At a
                // distance of 3.9 the falloff of 0.025 is raised to 0.1, giving 0.2. Acceleration
                // mode ignores mass, so every body gets the same acceleration.
                float falloff = 1f - Mathf.Clamp01(distance / radius);
                float strength = pullStrength * Math.Max(0.10f, falloff);

                hitRigidbody.AddForce(toCenter.normalized * strength, ForceMode.Acceleration);
            }
        }

        /// <summary>
        /// Scans at most once every 0.05 s. A player qualifies when their avatar exists, is active,
        /// is not dead and is inside the radius test. The first qualifying scan records the ID and
        /// tumbles them, and later scans skip them.
        /// </summary>
        private void ApplyOneShotTumbleForAffectedPlayers(Vector3 center)
        {
            if (Time.time < nextPlayerAffectScanTime)
            {
                return;
            }

            nextPlayerAffectScanTime = Time.time + VortexPlayerAffectScanInterval;

            List<RtiTargetPlayerInfo> players = RtiTargetPlayerResolver.GetAllPlayers();
            if (players.Count == 0)
            {
                return;
            }

            foreach (RtiTargetPlayerInfo player in players)
            {
                PlayerAvatar playerAvatar = player.Avatar;
                if (playerAvatar == null)
                {
                    continue;
                }

                if (!playerAvatar.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (IsPlayerAvatarDead(playerAvatar))
                {
                    continue;
                }

                if (!IsPlayerInsideVortexRadius(playerAvatar, center))
                {
                    continue;
                }

                int playerId = playerAvatar.GetInstanceID();
                if (playersTumbledByThisVortex.Contains(playerId))
                {
                    continue;
                }

                playersTumbledByThisVortex.Add(playerId);

                Vector3 playerPosition = GetPlayerVortexAttributionPosition(playerAvatar);
                // If the player is effectively at the centre, the direction falls back to the
                // vortex's forward, then to straight up, so normalising never works on a zero
                // vector.
                Vector3 pullDirection = center - playerPosition;
                if (pullDirection.sqrMagnitude < 0.001f)
                {
                    pullDirection = transform.forward;
                }
                if (pullDirection.sqrMagnitude < 0.001f)
                {
                    pullDirection = Vector3.up;
                }
                pullDirection.Normalize();

                // The log says applied when at least one native tumble method ran and attempted
                // otherwise. The pull impulse is applied in both cases.
                bool invokedNativeTumble = TryApplyOneShotPlayerTumble(playerAvatar, pullDirection);

                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo("RTI Vortex one-shot player tumble " + (invokedNativeTumble ? "applied" : "attempted") + ".\n  Player: " + playerAvatar.name + "\n  Position: " + playerPosition.ToString() + "\n  Vortex centre: " + center.ToString() + "\n  Tumble seconds: " + VortexOneShotTumbleSeconds.ToString("0.###") + "\n  Native invoked: " + invokedNativeTumble + "\n  User: " + user + "\n  Trigger ID: " + triggerId);
                }
            }
        }

        /// <summary>
        /// A cylinder test around the centre, using the point 1 unit above the avatar's origin: the
        /// horizontal distance must be within the radius and the vertical distance within the
        /// radius plus 3. Example with a radius of 4: a player 3 across and 6 below passes, and one
        /// 5 across fails.
        /// </summary>
        private bool IsPlayerInsideVortexRadius(PlayerAvatar playerAvatar, Vector3 center)
        {
            if (playerAvatar == null)
            {
                return false;
            }

            Vector3 playerPosition = GetPlayerVortexAttributionPosition(playerAvatar);
            Vector3 offset = playerPosition - center;
            float horizontalDistance = new Vector2(offset.x, offset.z).magnitude;
            float verticalDistance = Math.Abs(offset.y);

            return horizontalDistance <= radius && verticalDistance <= radius + 3f;
        }

        /// <summary>
        /// Probes three member names in order and trusts the first that reads as a bool, even if it
        /// is false. If none exists the player counts as alive, and a missing avatar counts as
        /// dead.
        /// </summary>
        private static bool IsPlayerAvatarDead(PlayerAvatar playerAvatar)
        {
            if (playerAvatar == null)
            {
                return true;
            }

            bool isDead;
            if (TryGetRuntimeBool(playerAvatar, "isDead", out isDead))
            {
                return isDead;
            }

            bool dead;
            if (TryGetRuntimeBool(playerAvatar, "dead", out dead))
            {
                return dead;
            }

            bool isDisabled;
            if (TryGetRuntimeBool(playerAvatar, "isDisabled", out isDisabled))
            {
                return isDisabled;
            }

            return false;
        }

        /// <summary>
        /// Tries three method names on the tumble component and the same three on the avatar. Each
        /// call is independent, so a missing method just adds false. The result reports whether any
        /// native call succeeded, while the pull impulse is applied in every case.
        /// </summary>
        private bool TryApplyOneShotPlayerTumble(PlayerAvatar playerAvatar, Vector3 pullDirection)
        {
            if (playerAvatar == null)
            {
                return false;
            }

            bool anyInvoked = false;

            // The native tumble system is invoked once per player, on the player's
            // tumble component and on the avatar itself, followed by a single pull
            // impulse towards the vortex centre.
            object tumble = GetRuntimeMemberObject(playerAvatar, "tumble");
            if (tumble != null)
            {
                anyInvoked |= TryInvokeRuntimeMethod(tumble, "TumbleSet", true, VortexOneShotTumbleSeconds);
                anyInvoked |= TryInvokeRuntimeMethod(tumble, "TumbleStart");
                anyInvoked |= TryInvokeRuntimeMethod(tumble, "Tumble");
            }

            anyInvoked |= TryInvokeRuntimeMethod(playerAvatar, "TumbleSet", true, VortexOneShotTumbleSeconds);
            anyInvoked |= TryInvokeRuntimeMethod(playerAvatar, "TumbleStart");
            anyInvoked |= TryInvokeRuntimeMethod(playerAvatar, "Tumble");

            ApplyOneShotPlayerPullImpulse(playerAvatar, pullDirection);

            return anyInvoked;
        }

        /// <summary>
        /// VelocityChange adds 8 units per second toward the centre to every non-kinematic
        /// rigidbody in the avatar hierarchy, regardless of mass. Exceptions are swallowed per
        /// body, so one failing body does not stop the rest.
        /// </summary>
        private static void ApplyOneShotPlayerPullImpulse(PlayerAvatar playerAvatar, Vector3 pullDirection)
        {
            if (playerAvatar == null)
            {
                return;
            }

            if (pullDirection.sqrMagnitude < 0.001f)
            {
                return;
            }

            Vector3 velocityChange = pullDirection.normalized * VortexOneShotPullImpulse;
            Rigidbody[] rigidbodies;

            try
            {
                rigidbodies = playerAvatar.GetComponentsInChildren<Rigidbody>(true);
            }
            catch
            {
                return;
            }

            foreach (Rigidbody rigidbody in rigidbodies)
            {
                if (rigidbody == null || rigidbody.isKinematic)
                {
                    continue;
                }

                try
                {
                    rigidbody.AddForce(velocityChange, ForceMode.VelocityChange);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// First looks for a ValuableObject on the object or its parents, then falls back to a name
        /// search among the object's children, including base types. An exception in the first
        /// check falls through to the second, and one in the second gives false.
        /// </summary>
        private bool IsValuablePhysGrabObject(PhysGrabObject physGrabObject)
        {
            if (physGrabObject == null)
            {
                return false;
            }

            try
            {
                ValuableObject valuableObject = physGrabObject.GetComponentInParent<ValuableObject>();
                if (valuableObject != null)
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                Component found = FindComponentByTypeName(physGrabObject.gameObject, "ValuableObject");
                return found != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The key is unique per controller instance, and the invariant culture keeps its format
        /// the same on every locale. The same key is used for every refresh and for the release in
        /// OnDestroy.
        /// </summary>
        private string GetValuableProtectionSourceKey()
        {
            return "Vortex:" + GetInstanceID().ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads an isPlayer member first. Only when that cannot be read as a bool does it look for
        /// a PlayerAvatar on the object or its parents.
        /// </summary>
        private static bool IsPhysGrabObjectPlayer(PhysGrabObject physGrabObject)
        {
            if (physGrabObject == null)
            {
                return false;
            }

            bool isPlayer;
            if (TryGetRuntimeBool(physGrabObject, "isPlayer", out isPlayer))
            {
                return isPlayer;
            }

            try
            {
                PlayerAvatar playerAvatar = physGrabObject.GetComponentInParent<PlayerAvatar>();
                if (playerAvatar != null)
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Accepts a real bool, or any value whose text parses as True or False ignoring case. A
        /// missing member or null value returns false and leaves the value false.
        /// </summary>
        private static bool TryGetRuntimeBool(object target, string memberName, out bool value)
        {
            value = false;

            object memberValue = GetRuntimeMemberObject(target, memberName);
            if (memberValue == null)
            {
                return false;
            }

            if (memberValue is bool)
            {
                value = (bool)memberValue;
                return true;
            }

            return bool.TryParse(memberValue.ToString(), out value);
        }

        /// <summary>
        /// Throttled to once every 0.1 s and skipped entirely without an attribution record. It
        /// uses the same cylinder test as IsPlayerInsideVortexRadius but does not check for death.
        /// Each registration carries a 5 s window and repeats on every scan while the player stays
        /// inside.
        /// </summary>
        private void RegisterVortexExposureForPlayers(Vector3 center)
        {
            if (attributionRecord == null)
            {
                return;
            }

            if (Time.time < nextVortexAttributionScanTime)
            {
                return;
            }

            nextVortexAttributionScanTime = Time.time + VortexAttributionScanInterval;

            List<RtiTargetPlayerInfo> players = RtiTargetPlayerResolver.GetAllPlayers();
            if (players.Count == 0)
            {
                return;
            }

            foreach (RtiTargetPlayerInfo player in players)
            {
                PlayerAvatar playerAvatar = player.Avatar;
                if (playerAvatar == null)
                {
                    continue;
                }

                if (!playerAvatar.gameObject.activeInHierarchy)
                {
                    continue;
                }

                Vector3 playerPosition = GetPlayerVortexAttributionPosition(playerAvatar);
                Vector3 offset = playerPosition - center;

                float horizontalDistance = new Vector2(offset.x, offset.z).magnitude;
                float verticalDistance = Math.Abs(offset.y);

                if (horizontalDistance > radius)
                {
                    continue;
                }

                if (verticalDistance > radius + 3f)
                {
                    continue;
                }

                RtiDeathTracker.RegisterVortexExposure(
                    playerAvatar,
                    attributionRecord,
                    VortexDeathAttributionWindowSeconds);
            }
        }

        /// <summary>
        /// One unit above the avatar's origin. Both radius tests and the tumble direction use this
        /// point, so they agree on who is inside.
        /// </summary>
        private static Vector3 GetPlayerVortexAttributionPosition(PlayerAvatar playerAvatar)
        {
            if (playerAvatar == null)
            {
                return Vector3.zero;
            }

            return playerAvatar.transform.position + Vector3.up;
        }

        /// <summary>
        /// Prefers the native sphere's position once configuration has found it. Before that, or if
        /// it is missing, it uses a point half a unit above this object.
        /// </summary>
        private Vector3 GetVortexCenter()
        {
            if (vacuumSphere != null)
            {
                return vacuumSphere.position;
            }

            return transform.position + Vector3.up * 0.5f;
        }

        /// <summary>
        /// Walks every component in the hierarchy, inactive ones included, and each component's
        /// base type chain, matching the short or full name while ignoring case. It returns the
        /// first hit in GetComponentsInChildren order, so subclasses of the named type also match.
        /// </summary>
        private static Component FindComponentByTypeName(GameObject root, string typeName)
        {
            if (root == null || string.IsNullOrWhiteSpace(typeName))
            {
                return null;
            }

            Component[] components = root.GetComponentsInChildren<Component>(true);

            foreach (Component component in components)
            {
                if (component == null)
                {
                    continue;
                }

                Type type = component.GetType();
                while (type != null)
                {
                    if (string.Equals(type.Name, typeName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(type.FullName, typeName, StringComparison.OrdinalIgnoreCase))
                    {
                        return component;
                    }

                    type = type.BaseType;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks for a field first, then a readable property, public or not, instance or static, on
        /// the runtime type. Static members are read with a null target. Private members declared
        /// on base classes are not found by these lookups. A lookup or read failure gives null,
        /// which callers cannot tell apart from a stored null.
        /// </summary>
        private static object GetRuntimeMemberObject(object target, string memberName)
        {
            if (target == null || string.IsNullOrWhiteSpace(memberName))
            {
                return null;
            }

            Type type = target.GetType();

            FieldInfo field = type.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (field != null)
            {
                try
                {
                    return field.GetValue(field.IsStatic ? null : target);
                }
                catch
                {
                }
            }

            PropertyInfo property = type.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (property != null && property.CanRead)
            {
                try
                {
                    MethodInfo getter = property.GetGetMethod(true);
                    return property.GetValue(getter != null && getter.IsStatic ? null : target);
                }
                catch
                {
                }
            }

            return null;
        }

        private static bool TrySetRuntimeMemberValue(object target, string memberName, object value, out string report)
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

            FieldInfo field = type.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (field != null)
            {
                try
                {
                    object convertedValue = ConvertRuntimeValue(value, field.FieldType);
                    field.SetValue(field.IsStatic ? null : target, convertedValue);
                    return true;
                }
                catch (Exception exception)
                {
                    report = exception.Message;
                    return false;
                }
            }

            PropertyInfo property = type.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (property != null && property.CanWrite)
            {
                try
                {
                    object convertedValue = ConvertRuntimeValue(value, property.PropertyType);
                    MethodInfo setter = property.GetSetMethod(true);
                    property.SetValue(setter != null && setter.IsStatic ? null : target, convertedValue);
                    return true;
                }
                catch (Exception exception)
                {
                    report = exception.Message;
                    return false;
                }
            }

            report = "Member was not found or was not writable.";
            return false;
        }

        /// <summary>
        /// Invokes the first method in reflection order whose name matches ignoring case and whose
        /// parameter count equals the argument count. Overloads with the same count are not
        /// compared by type. Any conversion failure, or an exception thrown inside the invoked
        /// method, is swallowed and returns false.
        /// </summary>
        private static bool TryInvokeRuntimeMethod(object target, string methodName, params object[] args)
        {
            if (target == null || string.IsNullOrWhiteSpace(methodName))
            {
                return false;
            }

            try
            {
                MethodInfo[] methods = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

                foreach (MethodInfo method in methods)
                {
                    if (!string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = method.GetParameters();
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
        /// Null becomes the default of a value type, such as 0 or false, or stays null for
        /// reference types. Assignable values pass through unchanged. Numeric and bool targets use
        /// Convert, so 1.65 written into an int becomes 2. Any other target goes through
        /// Convert.ChangeType, which throws for unsupported pairs, and the callers catch that.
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

            Type valueType = value.GetType();

            if (targetType.IsAssignableFrom(valueType))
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
                return Convert.ToInt32(value);
            }

            if (targetType == typeof(bool))
            {
                return Convert.ToBoolean(value);
            }

            return Convert.ChangeType(value, targetType);
        }
    }
}
