/*
 * Makes a spawned Loom enemy (an object carrying an "EnemyShadow" component) hunt one chosen
 * player for a set time, then hands it back to its own despawn. MaintainHuntedLoomTarget is the
 * coroutine that drives this: every 0.25 s it calls TryApplyHuntedLoomTarget, which reads the
 * enemy's current state by reflection and rewrites its target, timers and, in idle-like states,
 * its state through the shared reflection helpers. When the time is up or the target is lost,
 * TryReleaseHuntedLoom switches it to Despawn, and a forced destroy follows if it still exists 8 s
 * later. Beside this, a lock-guarded count per controller key tracks live directed-enemy sessions,
 * and the director's targets are cleared when the last session for a key ends. Smaller helpers
 * pick a spawn point from level points and get a GameObject out of an arbitrary value.
 */
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using REPOLib.Modules;
using RepoTwitchIntegration;

namespace RepoTwitchIntegration
{
    public static partial class RepoEventExecutor
    {
        /// <summary>
        /// Unity coroutine: it loops once per frame until the duration runs out, the Loom
        /// disappears or the target is lost, then releases the Loom and writes one summary log. The
        /// reports collected along the way are used only in that final log.
        /// </summary>
        private static IEnumerator MaintainHuntedLoomTarget(GameObject spawnedObject, RtiTargetPlayerInfo target, float duration, TriggerResult result, bool tellTargetPlayerOnce)
        {
            // Two empty frames pass before any timing starts, so the first target write comes
            // after the new object has had frames of its own to set up.
            yield return null;
            yield return null;

            // A zero or negative duration becomes 1 second, so the controller always runs for at
            // least a second.
            duration = Math.Max(1f, duration);
            float endTime = Time.time + duration;
            // Zero is already in the past, so the first pass through the loop applies the target
            // at once.
            float nextApplyTime = 0f;
            int applyAttempts = 0;
            int applySuccesses = 0;
            string lastReport = "";
            string targetTellReport = "";
            bool targetTellSent = false;
            bool targetEndedEarly = false;
            string targetEndReason = "";

            // Each pass yields exactly one frame, either through the throttle branch or at the
            // bottom of the loop.
            while (Time.time < endTime)
            {
                // A destroyed Unity object compares equal to null, so if the Loom despawns or is
                // destroyed elsewhere the loop stops without setting targetEndedEarly, and the
                // release block below is skipped as well.
                if (spawnedObject == null)
                    break;

                // Losing the target or its avatar ends the hunt early; the reason is kept for the
                // fallback destroy and the final log.
                if (target == null || target.Avatar == null)
                {
                    targetEndedEarly = true;
                    targetEndReason = "Hunted target avatar became unavailable";
                    break;
                }

                // A dead or invalid avatar also ends the hunt early, checked both through the
                // target's own flag and the avatar state helper.
                if (target.IsDead || RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(target.Avatar))
                {
                    targetEndedEarly = true;
                    targetEndReason = "Hunted target died or became invalid";
                    break;
                }

                // Between applies the loop only waits a frame, so the reflection writes run about
                // four times per second rather than every frame.
                if (Time.time < nextApplyTime)
                {
                    yield return null;
                    continue;
                }

                // The next apply is scheduled 0.25 s ahead; with the cadence below, attempts 1, 4,
                // 8, 12 and so on also call UpdatePlayerTarget, which is about once per second
                // after the first.
                nextApplyTime = Time.time + 0.25f;
                applyAttempts++;

                // UpdatePlayerTarget is only invoked periodically; the direct member writes
                // do the frequent maintenance.
                bool shouldInvokeUpdatePlayerTarget = applyAttempts == 1 || applyAttempts % 4 == 0;

                // The 5 s follow timer passed here is clamped to 1..5 inside, and because this
                // call repeats every 0.25 s the timers it writes are kept close to that value for
                // as long as the hunt lasts.
                if (TryApplyHuntedLoomTarget(spawnedObject, target.Avatar, 5f, shouldInvokeUpdatePlayerTarget, out lastReport))
                {
                    // Success means at least one of the individual writes or calls worked, not
                    // that every write landed.
                    applySuccesses++;

                    // The tell is attempted once, on the first successful apply; the flag is set
                    // before the call, so a failed tell is not tried again, and the flag also
                    // makes the release call PlayerTargetStopTell.
                    if (tellTargetPlayerOnce && !targetTellSent)
                    {
                        targetTellSent = true;
                        TryTellHuntedTargetPlayer(spawnedObject, out targetTellReport);
                    }
                }

                yield return null;
            }

            string releaseReport = "";
            string fallbackDestroyReport = "";

            // Cleanup runs only while the Loom still exists; a Loom that vanished during the loop
            // goes straight to the log.
            if (spawnedObject != null)
            {
                // The local status effect is hidden here only when the hunt ended early and the
                // target is the local player.
                if (targetEndedEarly && target != null && target.IsLocal)
                {
                    RtiStatusEffectsManager.HideEffect("rtistatus_eventhunted", result.TriggerId);
                }

                // The release puts the Loom into its Despawn state rather than destroying it, so
                // the game's own despawn can play out first.
                TryReleaseHuntedLoom(spawnedObject, targetTellSent, out releaseReport);

                // Up to 8 s are given for that despawn to remove the object, checked once per
                // frame.
                float fallbackDestroyAt = Time.time + 8f;
                while (spawnedObject != null && Time.time < fallbackDestroyAt)
                    yield return null;

                // Give the native despawn a short grace period before forcing the object offline.
                if (spawnedObject != null)
                {
                    // The reason handed to the forced destroy records whether the hunt ended early
                    // and, if so, why.
                    string fallbackReason = targetEndedEarly
                        ? targetEndReason + "; native despawn grace period ended"
                        : "Hunted despawn grace period ended";

                    // Whether the forced destroy happened or was skipped, its report is kept for
                    // the summary log.
                    if (DestroyOneAndDoneEventEnemyNow(spawnedObject, "Hunted", "eventhunted", fallbackReason, out string huntedDestroyReport))
                        fallbackDestroyReport = "Fallback one-and-done destroy after native despawn grace: " + huntedDestroyReport;
                    else
                        fallbackDestroyReport = "Fallback one-and-done destroy skipped after native despawn grace: " + huntedDestroyReport;
                }
                else
                {
                    fallbackDestroyReport = "Loom was destroyed by native despawn before fallback cleanup.";
                }
            }

            // The summary is logged without any logging setting check; the object line reads
            // "destroyed/despawned" when the Loom is already gone.
            Plugin.Log.LogInfo(
                "Hunted Loom controller finished:\n" +
                "  Object: " + (spawnedObject == null ? "destroyed/despawned" : spawnedObject.name) + "\n" +
                "  Target: " + FormatEventTargetForLog(target) + "\n" +
                "  Duration: " + duration + "\n" +
                "  Target maintain interval seconds: " + 0.25f + "\n" +
                "  Apply attempts: " + applyAttempts + "\n" +
                "  Apply successes: " + applySuccesses + "\n" +
                "  Target tell sent: " + targetTellSent + "\n" +
                "  Target tell report: " + targetTellReport + "\n" +
                "  Target ended early: " + targetEndedEarly + "\n" +
                "  Target end reason: " + targetEndReason + "\n" +
                "  Last target-lock report: " + lastReport + "\n" +
                "  Release report: " + releaseReport + "\n" +
                "  Fallback destroy report: " + fallbackDestroyReport + "\n" +
                "  User: " + (result == null ? "" : result.User) + "\n" +
                "  Trigger ID: " + (result == null ? "" : result.TriggerId));
        }

        /// <summary>
        /// Adds one live session for a controller key; blank keys are ignored. It shares its
        /// dictionary and lock with the decrement and active-check methods below, so each started
        /// session should be matched by one decrement.
        /// </summary>
        private static void IncrementOneAndDoneDirectorSessionCount(string directorControllerKey)
        {
            if (string.IsNullOrWhiteSpace(directorControllerKey))
                return;

            lock (OneAndDoneDirectorSessionLock)
            {
                int count;
                // A key not yet in the dictionary starts from 0, so the first session stores 1.
                if (!OneAndDoneDirectorSessionAliveCounts.TryGetValue(directorControllerKey, out count))
                    count = 0;

                OneAndDoneDirectorSessionAliveCounts[directorControllerKey] = count + 1;
            }
        }

        /// <summary>
        /// Removes one live session for a key. An unknown or blank key returns without logging or
        /// clearing; when the count reaches zero the entry is removed and the director named in the
        /// key has its targets cleared.
        /// </summary>
        private static void DecrementOneAndDoneDirectorSessionCount(string directorControllerKey, string eventName, string command, TriggerResult result, string reason)
        {
            if (string.IsNullOrWhiteSpace(directorControllerKey))
                return;

            int remaining;
            bool shouldClear = false;

            lock (OneAndDoneDirectorSessionLock)
            {
                int count;
                if (!OneAndDoneDirectorSessionAliveCounts.TryGetValue(directorControllerKey, out count))
                    return;

                // Example: a stored 2 becomes 1 and stays in the dictionary; a stored 1 becomes 0,
                // and the key is removed. Math.Max keeps the result from going below zero.
                remaining = Math.Max(0, count - 1);
                if (remaining > 0)
                {
                    OneAndDoneDirectorSessionAliveCounts[directorControllerKey] = remaining;
                }
                else
                {
                    OneAndDoneDirectorSessionAliveCounts.Remove(directorControllerKey);
                    shouldClear = true;
                }
            }

            // Logging happens after the lock is released, using the count captured inside it.
            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo("RTI one-and-done director session count changed:\n" +
                    "  Event: " + eventName + "\n" +
                    "  Command: " + command + "\n" +
                    "  Controller Key: " + directorControllerKey + "\n" +
                    "  Alive Count: " + remaining + "\n" +
                    "  Reason: " + reason + "\n" +
                    "  User: " + (result == null ? "" : result.User) + "\n" +
                    "  Trigger ID: " + (result == null ? "" : result.TriggerId));
            }

            // Clearing the director also happens outside the lock, so the reflection work there
            // never holds OneAndDoneDirectorSessionLock.
            if (shouldClear)
                ClearDirectedEnemyDirectorTarget(GetDirectedEnemyDirectorTypeNameFromControllerKey(directorControllerKey), eventName, command, result, reason);
        }

        /// <summary>
        /// The key is split on '|', and the fourth field (index 3) is taken as the director type
        /// name, trimmed; a key like "a|b|c| EnemyGnomeDirector " gives "EnemyGnomeDirector". Keys
        /// with fewer than four fields give "".
        /// </summary>
        private static string GetDirectedEnemyDirectorTypeNameFromControllerKey(string directorControllerKey)
        {
            if (string.IsNullOrWhiteSpace(directorControllerKey))
                return "";

            // StringSplitOptions.None keeps empty fields, so the director name stays at index 3
            // even when earlier fields are blank.
            string[] parts = directorControllerKey.Split(new[] { '|' }, StringSplitOptions.None);
            if (parts.Length < 4)
                return "";

            return parts[3] == null ? "" : parts[3].Trim();
        }

        /// <summary>
        /// Resets every scene component whose type has the given name: target fields become null,
        /// stateTimer becomes 0, stateImpulse becomes true and the state is forced to Idle. The
        /// Gnome director is left untouched while a Gnomestorm target lock is still active.
        /// </summary>
        private static void ClearDirectedEnemyDirectorTarget(string directorTypeName, string eventName, string command, TriggerResult result, string reason)
        {
            if (string.IsNullOrWhiteSpace(directorTypeName))
                return;

            if (string.Equals(directorTypeName, "EnemyGnomeDirector", StringComparison.OrdinalIgnoreCase)
                && RtiGnomestormGnomeDirectorTargetLock.HasActiveTargetLock())
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo("RTI EnemyGnomeDirector clear skipped because another Gnomestorm native target lock is still active:\n" +
                        "  Event: " + eventName + "\n" +
                        "  Command: " + command + "\n" +
                        "  Reason: " + reason + "\n" +
                        "  User: " + (result == null ? "" : result.User) + "\n" +
                        "  Trigger ID: " + (result == null ? "" : result.TriggerId));
                }

                return;
            }

            // With no matching component in the scene there is nothing to reset and nothing is
            // logged.
            List<Component> directors = FindSceneComponentsByTypeName(directorTypeName);
            if (directors.Count == 0)
                return;

            foreach (Component director in directors)
            {
                if (director == null)
                    continue;

                // Each write is tried on its own; one failing member does not stop the others, and
                // every outcome goes into this report.
                StringBuilder report = new StringBuilder();

                string playerTargetReport;
                TrySetEventMemberValue(director, "playerTarget", null, out playerTargetReport);

                string valuableTargetReport;
                TrySetEventMemberValue(director, "valuableTarget", null, out valuableTargetReport);

                string valuableTargetPreviousReport;
                TrySetEventMemberValue(director, "valuableTargetPrevious", null, out valuableTargetPreviousReport);

                string attackTargetReport;
                TrySetEventMemberValue(director, "attackTarget", null, out attackTargetReport);

                string stateTimerReport;
                // The timer and impulse are set before the state is forced to Idle, so all three
                // are in place together after this pass.
                TrySetEventFloatMember(director, "stateTimer", 0f, out stateTimerReport);

                string stateImpulseReport;
                TrySetEventMemberValue(director, "stateImpulse", true, out stateImpulseReport);

                string stateReport;
                TryForceEventStateMember(director, "currentState", "Idle", out stateReport);

                report.Append("playerTarget: ");
                report.Append(playerTargetReport);
                report.Append("; valuableTarget: ");
                report.Append(valuableTargetReport);
                report.Append("; valuableTargetPrevious: ");
                report.Append(valuableTargetPreviousReport);
                report.Append("; attackTarget: ");
                report.Append(attackTargetReport);
                report.Append("; stateTimer: ");
                report.Append(stateTimerReport);
                report.Append("; stateImpulse: ");
                report.Append(stateImpulseReport);
                report.Append("; Idle state: ");
                report.Append(stateReport);

                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo("RTI directed enemy director target cleared:\n" +
                        "  Event: " + eventName + "\n" +
                        "  Command: " + command + "\n" +
                        "  Director: " + directorTypeName + "\n" +
                        "  Reason: " + reason + "\n" +
                        "  Report: " + report.ToString() + "\n" +
                        "  User: " + (result == null ? "" : result.User) + "\n" +
                        "  Trigger ID: " + (result == null ? "" : result.TriggerId));
                }
            }
        }

        /// <summary>
        /// A blank key counts as active, so a caller without a controller key is never told its
        /// session has ended; otherwise the key must be present with a count above zero.
        /// </summary>
        private static bool IsOneAndDoneDirectorSessionStillActive(string directorControllerKey)
        {
            if (string.IsNullOrWhiteSpace(directorControllerKey))
                return true;

            lock (OneAndDoneDirectorSessionLock)
            {
                int count;
                return OneAndDoneDirectorSessionAliveCounts.TryGetValue(directorControllerKey, out count) && count > 0;
            }
        }

        /// <summary>
        /// One maintenance pass on the Loom: it records the current state, sets both target fields
        /// to the avatar, forces idle-like states back to Follow, refreshes follow timers and
        /// applies the speed override. It returns true if any single step worked, and the report
        /// lists each step's outcome.
        /// </summary>
        private static bool TryApplyHuntedLoomTarget(GameObject spawnedObject, PlayerAvatar targetAvatar, float followTimerSeconds, bool invokeUpdatePlayerTarget, out string report)
        {
            report = "";

            if (spawnedObject == null)
            {
                report = "Spawned object was null.";
                return false;
            }

            if (targetAvatar == null)
            {
                report = "Target PlayerAvatar was null.";
                return false;
            }

            // Every later step writes to this EnemyShadow component, so without it nothing is
            // attempted.
            Component enemyShadow = FindComponentByTypeName(spawnedObject, "EnemyShadow");
            if (enemyShadow == null)
            {
                report = "EnemyShadow component was not found.";
                return false;
            }

            // The state is classified once here; attack and stun states are checked first and
            // suppress both the state force and the timer refresh.
            string stateName = GetHuntedEnemyShadowStateName(enemyShadow);
            bool stateIsAttackOrStun = IsHuntedLoomAttackOrStunState(stateName);
            bool shouldForceState = ShouldForceHuntedLoomBackToFollow(stateName);
            bool shouldMaintainFollowTimers = ShouldMaintainHuntedLoomFollowTimers(stateName);

            // Example: the caller's 5 stays 5, a 10 would become 5 and a 0.2 would become 1.
            followTimerSeconds = Mathf.Clamp(followTimerSeconds, 1f, 5f);

            StringBuilder sb = new StringBuilder();
            bool anyApplied = false;

            sb.Append("currentState=");
            sb.Append(string.IsNullOrWhiteSpace(stateName) ? "unknown" : stateName);
            sb.Append(". ");

            // UpdatePlayerTarget is the heavier, method-based path and runs only when the caller
            // asks; the direct field writes below run on every pass.
            if (invokeUpdatePlayerTarget)
            {
                string updatePlayerTargetReport;
                if (TryInvokeEventMethod(enemyShadow, "UpdatePlayerTarget", out updatePlayerTargetReport, targetAvatar))
                {
                    anyApplied = true;
                    sb.Append("UpdatePlayerTarget invoked. ");
                }
                else
                {
                    sb.Append("UpdatePlayerTarget failed: ");
                    sb.Append(updatePlayerTargetReport);
                    sb.Append(" ");
                }
            }

            string targetReport;
            // Both the current and previous target fields get the same avatar, so nothing in the
            // component points at another player.
            if (TrySetEventMemberValue(enemyShadow, "playerTarget", targetAvatar, out targetReport))
            {
                anyApplied = true;
                sb.Append("playerTarget set. ");
            }
            else
            {
                sb.Append("playerTarget failed: ");
                sb.Append(targetReport);
                sb.Append(" ");
            }

            string targetPreviousReport;
            if (TrySetEventMemberValue(enemyShadow, "playerTargetPrevious", targetAvatar, out targetPreviousReport))
            {
                anyApplied = true;
                sb.Append("playerTargetPrevious set. ");
            }
            else
            {
                sb.Append("playerTargetPrevious failed: ");
                sb.Append(targetPreviousReport);
                sb.Append(" ");
            }

            // While attacking or stunned, keep feeding the fresh target but leave the state alone.
            if (stateIsAttackOrStun)
            {
                sb.Append("attack/stun state left alone. ");
            }
            else if (shouldForceState)
            {
                string stateReport;
                // Follow is set through TryForceEnemyShadowState, which calls UpdateState and also
                // writes the state fields directly.
                if (TryForceEnemyShadowState(enemyShadow, "Follow", out stateReport))
                {
                    anyApplied = true;
                    sb.Append("state forced to Follow. ");
                }
                else
                {
                    sb.Append("state force failed: ");
                    sb.Append(stateReport);
                    sb.Append(" ");
                }
            }
            else
            {
                sb.Append("state not forced. ");
            }

            // Timers are refreshed for Follow-like states and for every state that would be forced
            // back to Follow, including an unreadable state name.
            if (shouldMaintainFollowTimers && !stateIsAttackOrStun)
            {
                string stateTimerReport;
                // stateTimer and stateTimerClient both get the clamped follow time, 5 s from the
                // caller.
                if (TrySetEventFloatMember(enemyShadow, "stateTimer", followTimerSeconds, out stateTimerReport))
                {
                    anyApplied = true;
                    sb.Append("stateTimer refreshed. ");
                }
                else
                {
                    sb.Append("stateTimer failed: ");
                    sb.Append(stateTimerReport);
                    sb.Append(" ");
                }

                string stateTimerClientReport;
                if (TrySetEventFloatMember(enemyShadow, "stateTimerClient", followTimerSeconds, out stateTimerClientReport))
                {
                    anyApplied = true;
                    sb.Append("stateTimerClient refreshed. ");
                }
                else
                {
                    sb.Append("stateTimerClient failed: ");
                    sb.Append(stateTimerClientReport);
                    sb.Append(" ");
                }

                string noSeeTimerReport;
                // noSeeTimer is held at 1 while visionBlocked and the annoyed values below are
                // cleared to false and 0.
                if (TrySetEventFloatMember(enemyShadow, "noSeeTimer", 1f, out noSeeTimerReport))
                {
                    anyApplied = true;
                    sb.Append("noSeeTimer refreshed. ");
                }
                else
                {
                    sb.Append("noSeeTimer failed: ");
                    sb.Append(noSeeTimerReport);
                    sb.Append(" ");
                }

                string visionBlockedReport;
                if (TrySetEventMemberValue(enemyShadow, "visionBlocked", false, out visionBlockedReport))
                {
                    anyApplied = true;
                    sb.Append("visionBlocked cleared. ");
                }
                else
                {
                    sb.Append("visionBlocked failed: ");
                    sb.Append(visionBlockedReport);
                    sb.Append(" ");
                }

                string annoyedReport;
                if (TrySetEventMemberValue(enemyShadow, "annoyed", false, out annoyedReport))
                {
                    anyApplied = true;
                    sb.Append("annoyed cleared. ");
                }
                else
                {
                    sb.Append("annoyed failed: ");
                    sb.Append(annoyedReport);
                    sb.Append(" ");
                }

                string annoyedTimerReport;
                if (TrySetEventFloatMember(enemyShadow, "annoyedTimer", 0f, out annoyedTimerReport))
                {
                    anyApplied = true;
                    sb.Append("annoyedTimer cleared. ");
                }
                else
                {
                    sb.Append("annoyedTimer failed: ");
                    sb.Append(annoyedTimerReport);
                    sb.Append(" ");
                }

                string annoyedFollowTimerReport;
                if (TrySetEventFloatMember(enemyShadow, "annoyedFollowTimer", 0f, out annoyedFollowTimerReport))
                {
                    anyApplied = true;
                    sb.Append("annoyedFollowTimer cleared. ");
                }
                else
                {
                    sb.Append("annoyedFollowTimer failed: ");
                    sb.Append(annoyedFollowTimerReport);
                    sb.Append(" ");
                }
            }
            else
            {
                sb.Append("follow timers not refreshed for this state. ");
            }

            string speedReport;
            // The override lasts 1.25 s and is renewed every 0.25 s, so consecutive windows
            // overlap. A skipped override is reported only with extended logging and does not
            // count as a failure.
            if (TryApplyHuntedLoomSpeedOverride(spawnedObject, 1.25f, out speedReport))
            {
                anyApplied = true;
                sb.Append("speed override applied. ");
            }
            else if (Plugin.ExtendedLogging.Value)
            {
                sb.Append("speed override skipped: ");
                sb.Append(speedReport);
                sb.Append(" ");
            }

            // Trim removes the trailing space left by the last appended segment.
            report = sb.ToString().Trim();
            return anyApplied;
        }

        /// <summary>
        /// Calls the Loom's PlayerTargetTell method with no arguments; the return value says
        /// whether that call worked, and the report carries its details.
        /// </summary>
        private static bool TryTellHuntedTargetPlayer(GameObject spawnedObject, out string report)
        {
            report = "";

            if (spawnedObject == null)
            {
                report = "Spawned object was null.";
                return false;
            }

            Component enemyShadow = FindComponentByTypeName(spawnedObject, "EnemyShadow");
            if (enemyShadow == null)
            {
                report = "EnemyShadow component was not found.";
                return false;
            }

            string tellReport;
            if (TryInvokeEventMethod(enemyShadow, "PlayerTargetTell", out tellReport))
            {
                report = "PlayerTargetTell invoked. " + tellReport;
                return true;
            }

            report = "PlayerTargetTell failed: " + tellReport;
            return false;
        }

        /// <summary>
        /// Returns the current state as text, e.g. an enum value's name, or "" when the member
        /// can't be read or holds null; callers treat "" as an unknown state.
        /// </summary>
        private static string GetHuntedEnemyShadowStateName(object enemyShadow)
        {
            if (enemyShadow == null)
                return "";

            object currentState;
            if (!TryReadHuntedEventMemberValue(enemyShadow, "currentState", out currentState))
                return "";

            if (currentState == null)
                return "";

            return currentState.ToString() ?? "";
        }

        /// <summary>
        /// Matching is by case-insensitive substring, so any state name containing attack, grab,
        /// kill, stun or hurt counts; a blank name never does.
        /// </summary>
        private static bool IsHuntedLoomAttackOrStunState(string stateName)
        {
            if (string.IsNullOrWhiteSpace(stateName))
                return false;

            string lower = stateName.ToLowerInvariant();
            return lower.Contains("attack") || lower.Contains("grab") || lower.Contains("kill") || lower.Contains("stun") || lower.Contains("hurt");
        }

        /// <summary>
        /// A blank name returns true, so an unreadable state is forced to Follow. Attack and stun
        /// states are excluded first, so a name like "AttackTarget" returns false even though it
        /// contains "target".
        /// </summary>
        private static bool ShouldForceHuntedLoomBackToFollow(string stateName)
        {
            if (string.IsNullOrWhiteSpace(stateName))
                return true;

            string lower = stateName.ToLowerInvariant();

            if (IsHuntedLoomAttackOrStunState(stateName))
                return false;

            return lower.Contains("idle") || lower.Contains("leave") || lower.Contains("despawn") || lower.Contains("choose") || lower.Contains("target") || lower.Contains("roam");
        }

        /// <summary>
        /// Any name containing "follow" qualifies, plus every name the function above would force
        /// back to Follow; attack and stun names are excluded first.
        /// </summary>
        private static bool ShouldMaintainHuntedLoomFollowTimers(string stateName)
        {
            if (string.IsNullOrWhiteSpace(stateName))
                return true;

            string lower = stateName.ToLowerInvariant();

            if (IsHuntedLoomAttackOrStunState(stateName))
                return false;

            return lower.Contains("follow") || ShouldForceHuntedLoomBackToFollow(stateName);
        }

        /// <summary>
        /// Looks for a field first, then a property, with any visibility, on the instance or the
        /// type. Exceptions from the read are swallowed and lead to the next lookup, and a
        /// successful read returns true even when the value is null.
        /// </summary>
        private static bool TryReadHuntedEventMemberValue(object target, string memberName, out object value)
        {
            value = null;

            if (target == null || string.IsNullOrWhiteSpace(memberName))
                return false;

            Type targetType = target.GetType();

            // Without DeclaredOnly these flags still don't return private fields declared on a
            // base type, since reflection doesn't hand back inherited private members.
            FieldInfo fieldInfo = targetType.GetField(memberName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (fieldInfo != null)
            {
                try
                {
                    // Static fields are read with a null instance, as reflection expects.
                    value = fieldInfo.GetValue(fieldInfo.IsStatic ? null : target);
                    return true;
                }
                catch
                {
                }
            }

            // Properties are tried only when no field was found or the field read threw, and only
            // if they have a getter.
            PropertyInfo propertyInfo = targetType.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (propertyInfo != null && propertyInfo.CanRead)
            {
                try
                {
                    MethodInfo getMethod = propertyInfo.GetGetMethod(true);
                    // The getter is fetched even when non-public, so the static check works for
                    // private properties too.
                    value = propertyInfo.GetValue(getMethod != null && getMethod.IsStatic ? null : target, null);
                    return true;
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Asks EnemyNavMeshAgent.OverrideAgent for the configured speed, an acceleration of 80 and
        /// the given time. A configured speed of zero or less turns the override off and returns
        /// false.
        /// </summary>
        private static bool TryApplyHuntedLoomSpeedOverride(GameObject spawnedObject, float overrideTime, out string report)
        {
            report = "";

            if (spawnedObject == null)
            {
                report = "Spawned object was null.";
                return false;
            }

            float loomSpeedOverride = RtiHuntedEventOptions.LoomSpeedOverride;

            if (loomSpeedOverride <= 0f)
            {
                report = "Speed override is disabled.";
                return false;
            }

            Component enemyNavMeshAgent = FindComponentByTypeName(spawnedObject, "EnemyNavMeshAgent");
            if (enemyNavMeshAgent == null)
            {
                report = "EnemyNavMeshAgent component was not found.";
                return false;
            }

            float speed = loomSpeedOverride;
            float acceleration = 80f;
            // The time is at least 0.1 s, so a zero or negative value from a caller still gives a
            // short window.
            float time = Math.Max(0.1f, overrideTime);

            string overrideReport;
            if (TryInvokeEventMethod(enemyNavMeshAgent, "OverrideAgent", out overrideReport, speed, acceleration, time))
            {
                report = "EnemyNavMeshAgent.OverrideAgent invoked. Speed: " + speed + ", acceleration: " + acceleration + ", time: " + time + ". " + overrideReport;
                return true;
            }

            report = "EnemyNavMeshAgent.OverrideAgent failed: " + overrideReport;
            return false;
        }

        /// <summary>
        /// Starts the Loom's exit without destroying it: it registers a retirement guard, stops the
        /// target tell if one was sent, sets Despawn and clears both target fields. Only the
        /// stop-tell and Despawn steps count toward the return value.
        /// </summary>
        private static bool TryReleaseHuntedLoom(GameObject spawnedObject, bool stopTargetTell, out string report)
        {
            report = "";

            if (spawnedObject == null)
            {
                report = "Spawned object was null.";
                return false;
            }

            StringBuilder sb = new StringBuilder();
            bool anyReleaseApplied = false;

            string registryReport;
            // The guard is registered before the EnemyShadow lookup, so it is registered even when
            // the component is missing; its result appears only in the report.
            bool registryApplied = RtiHuntedLoomRetirementRegistry.Register(spawnedObject, out registryReport);
            sb.Append("Retirement guard registered: ");
            sb.Append(registryApplied);
            sb.Append(". ");
            sb.Append(registryReport);
            sb.Append(" ");

            Component enemyShadow = FindComponentByTypeName(spawnedObject, "EnemyShadow");
            if (enemyShadow != null)
            {
                if (stopTargetTell)
                {
                    string stopTellReport;
                    if (TryInvokeEventMethod(enemyShadow, "PlayerTargetStopTell", out stopTellReport))
                    {
                        anyReleaseApplied = true;
                        sb.Append("PlayerTargetStopTell invoked. ");
                    }
                    else
                    {
                        sb.Append("PlayerTargetStopTell failed: ");
                        sb.Append(stopTellReport);
                        sb.Append(" ");
                    }
                }

                string stateReport;
                // Despawn is set before the targets are cleared, using the same path as the Follow
                // force.
                if (TryForceEnemyShadowState(enemyShadow, "Despawn", out stateReport))
                {
                    anyReleaseApplied = true;
                    sb.Append("EnemyShadow state set to Despawn. ");
                }
                else
                {
                    sb.Append("Despawn state failed: ");
                    sb.Append(stateReport);
                    sb.Append(" ");
                }

                // Clear targets without forcing Idle, so the despawn state stays in effect.
                string clearTargetReport;
                // The clear results go into the report but don't change the return value.
                TrySetEventMemberValue(enemyShadow, "playerTarget", null, out clearTargetReport);

                string clearPreviousTargetReport;
                TrySetEventMemberValue(enemyShadow, "playerTargetPrevious", null, out clearPreviousTargetReport);

                sb.Append("Target clear: ");
                sb.Append(clearTargetReport);
                sb.Append(" / ");
                sb.Append(clearPreviousTargetReport);
                sb.Append(" ");
            }
            else
            {
                sb.Append("EnemyShadow not found. ");
            }

            // The root is not destroyed here so the native despawn sequence can play.
            sb.Append("Immediate hard destroy skipped so the native despawn animation can play. ");

            // The report always ends by noting that no hard destroy happened; the caller handles
            // any forced destroy after its grace period.
            report = sb.ToString().Trim();
            return anyReleaseApplied;
        }

        /// <summary>
        /// Turns a state name into a value of the currentState member's enum type, then applies it
        /// three ways: through UpdateState, by writing currentState, and by writing previousState.
        /// Any one success returns true; a name that doesn't resolve fails before anything is
        /// written.
        /// </summary>
        private static bool TryForceEnemyShadowState(object enemyShadow, string stateName, out string report)
        {
            report = "";

            if (enemyShadow == null)
            {
                report = "EnemyShadow target was null.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(stateName))
            {
                report = "State name was blank.";
                return false;
            }

            object enumValue;
            string enumReport;
            // The enum value is resolved from the member itself, so the name must match a value of
            // whatever type currentState holds.
            if (!TryGetEventEnumValueFromMember(enemyShadow, "currentState", stateName, out enumValue, out enumReport))
            {
                report = enumReport;
                return false;
            }

            bool anyApplied = false;
            StringBuilder sb = new StringBuilder();

            string updateReport;
            // UpdateState runs first so the component's own state-change handling gets a chance;
            // the direct writes that follow set the value whether or not that call worked.
            if (TryInvokeEventMethod(enemyShadow, "UpdateState", out updateReport, enumValue))
            {
                anyApplied = true;
                sb.Append("UpdateState invoked. ");
            }
            else
            {
                sb.Append("UpdateState failed: ");
                sb.Append(updateReport);
                sb.Append(" ");
            }

            string stateMemberReport;
            if (TrySetEventMemberValue(enemyShadow, "currentState", enumValue, out stateMemberReport))
            {
                anyApplied = true;
                sb.Append("currentState set. ");
            }
            else
            {
                sb.Append("currentState failed: ");
                sb.Append(stateMemberReport);
                sb.Append(" ");
            }

            string previousReport;
            if (TrySetEventMemberValue(enemyShadow, "previousState", enumValue, out previousReport))
            {
                anyApplied = true;
                sb.Append("previousState set. ");
            }
            else
            {
                sb.Append("previousState failed: ");
                sb.Append(previousReport);
                sb.Append(" ");
            }

            report = sb.ToString().Trim();
            return anyApplied;
        }

        /// <summary>
        /// Sets EnemyParent's spawned-time minimum, maximum and timer to the duration and calls
        /// SpawnedTimerSet with it. The results are logged only with extended logging, but a
        /// missing EnemyParent is always logged as a warning.
        /// </summary>
        private static void ApplyHuntedLoomNativeDuration(GameObject spawnedObject, float duration, TriggerResult result)
        {
            if (spawnedObject == null)
                return;

            // As in the controller coroutine, any duration under 1 second is raised to 1.
            duration = Math.Max(1f, duration);

            Component enemyParent = FindComponentByTypeName(spawnedObject, "EnemyParent");

            if (enemyParent == null)
            {
                Plugin.Log.LogWarning(
                    "Could not apply Hunted Loom native duration because EnemyParent was not found.\n" +
                    "  Object: " + spawnedObject.name + "\n" +
                    "  Duration: " + duration + "\n" +
                    "  User: " + (result == null ? "" : result.User) + "\n" +
                    "  Trigger ID: " + (result == null ? "" : result.TriggerId));

                return;
            }

            string spawnedTimeMinReport;
            // Each of these writes is tried on its own, and a failure only shows up in the
            // detailed log.
            TrySetEventFloatMember(enemyParent, "SpawnedTimeMin", duration, out spawnedTimeMinReport);

            string spawnedTimeMaxReport;
            TrySetEventFloatMember(enemyParent, "SpawnedTimeMax", duration, out spawnedTimeMaxReport);

            string spawnedTimerReport;
            TrySetEventFloatMember(enemyParent, "SpawnedTimer", duration, out spawnedTimerReport);

            string timerSetReport;
            TryInvokeEventMethod(enemyParent, "SpawnedTimerSet", out timerSetReport, duration);

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "Applied Hunted Loom native duration:\n" +
                    "  Object: " + spawnedObject.name + "\n" +
                    "  Duration: " + duration + "\n" +
                    "  SpawnedTimeMin: " + spawnedTimeMinReport + "\n" +
                    "  SpawnedTimeMax: " + spawnedTimeMaxReport + "\n" +
                    "  SpawnedTimerSet: " + timerSetReport + "\n" +
                    "  SpawnedTimer: " + spawnedTimerReport + "\n" +
                    "  User: " + (result == null ? "" : result.User) + "\n" +
                    "  Trigger ID: " + (result == null ? "" : result.TriggerId));
            }
        }

        /// <summary>
        /// Picks a level point between the two distances from origin. Negative distances become 0,
        /// and reversed bounds are swapped, so (30, 10) is searched as 10..30.
        /// </summary>
        private static Vector3 GetDirectedEnemySpawnPosition(Vector3 origin, float minimumSpawnDistance, float maximumSpawnDistance)
        {
            minimumSpawnDistance = Mathf.Max(0f, minimumSpawnDistance);
            maximumSpawnDistance = Mathf.Max(0f, maximumSpawnDistance);

            if (maximumSpawnDistance < minimumSpawnDistance)
            {
                float swap = minimumSpawnDistance;
                minimumSpawnDistance = maximumSpawnDistance;
                maximumSpawnDistance = swap;
            }

            LevelPoint levelPoint = SemiFunc.LevelPointGet(origin, minimumSpawnDistance, maximumSpawnDistance);

            // Example: with bounds 40..60 and no point found, the second search starts at 25 and
            // has no upper limit; with bounds 10..20 it starts at 10.
            if (levelPoint == null)
            {
                // Fallback to a larger search in case no level point exists in the requested ring.
                levelPoint = SemiFunc.LevelPointGet(origin, Mathf.Min(minimumSpawnDistance, 25f), float.MaxValue);
            }

            // If neither search finds a point, the origin itself is returned, so callers always
            // get a position.
            if (levelPoint == null)
                return origin;

            return levelPoint.transform.position;
        }

        /// <summary>
        /// Returns a GameObject for a value that is a GameObject or Component, or that has a
        /// readable "gameObject" or "transform" property; reflection errors are swallowed and
        /// anything else gives null. Unity's null check makes a destroyed object fail the first two
        /// tests and fall through to the reflection paths.
        /// </summary>
        private static GameObject TryExtractEventGameObject(object value)
        {
            if (value == null)
                return null;

            GameObject go = value as GameObject;
            if (go != null)
                return go;

            Component component = value as Component;
            if (component != null)
                return component.gameObject;

            Type type = value.GetType();

            // The gameObject property is tried before transform, and a value of the wrong type
            // from it falls through to the transform path.
            PropertyInfo gameObjectProp = type.GetProperty("gameObject", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (gameObjectProp != null)
            {
                try
                {
                    object goValue = gameObjectProp.GetValue(value, null);
                    GameObject extracted = goValue as GameObject;
                    if (extracted != null)
                        return extracted;
                }
                catch
                {
                }
            }

            // A readable transform leads to its owning GameObject; null is returned when this
            // fails too.
            PropertyInfo transformProp = type.GetProperty("transform", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (transformProp != null)
            {
                try
                {
                    object transformValue = transformProp.GetValue(value, null);
                    Transform transform = transformValue as Transform;
                    if (transform != null)
                        return transform.gameObject;
                }
                catch
                {
                }
            }

            return null;
        }
    }
}
