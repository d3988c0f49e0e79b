/*
 * Points spawned enemies at one chosen player by writing target and destination values, by member
 * name, onto enemy components and scene-wide director objects. It also runs the Hunted event,
 * which spawns one Loom near a single randomly chosen player. Each Loom is then handed to a
 * coroutine that keeps it on that player for the event's duration. Small predicates sort enemy
 * state names by case-insensitive substring. The steering helpers share a StringBuilder for their
 * text reports and a ref flag that is only ever raised to true, so the caller learns whether any
 * single write or call worked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace RepoTwitchIntegration
{
    public static partial class RepoEventExecutor
    {
        /// <summary>
        /// Tries each candidate state in the fixed order below through TryForceEnemyShadowState and
        /// stops at the first success, so later names are never attempted. For example, if "Follow"
        /// fails and "Chase" succeeds, the report starts "Forced EnemyShadow state to Chase." and
        /// Move, Target, Investigate and Roam are skipped. Only when every candidate fails is the
        /// collected per-candidate text returned, with false.
        /// </summary>
        private static bool TryForceDirectedEnemyAggroState(object enemyShadow, out string report)
        {
            report = "";

            if (enemyShadow == null)
            {
                report = "EnemyShadow target was null.";
                return false;
            }

            // The order is the order of preference: pursuit states come first, and Investigate and
            // Roam are fallbacks tried only after all pursuit states fail.
            string[] candidates =
            {
                "Follow",
                "Chase",
                "Move",
                "Target",
                "Investigate",
                "Roam"
            };

            StringBuilder builder = new StringBuilder();

            foreach (string candidate in candidates)
            {
                if (TryForceEnemyShadowState(enemyShadow, candidate, out string stateReport))
                {
                    report = "Forced EnemyShadow state to " + candidate + ". " + stateReport;
                    return true;
                }

                // Failure reasons are kept as "Name: report " pairs so that one final message can
                // explain why every candidate was rejected.
                builder.Append(candidate);
                builder.Append(": ");
                builder.Append(stateReport);
                builder.Append(" ");
            }

            // Trim removes the trailing space left by the last appended pair.
            report = "No candidate aggro state succeeded. " + builder.ToString().Trim();
            return false;
        }

        /// <summary>
        /// Flags states that steering must not interrupt, matching case-insensitive fragments
        /// anywhere in the name. "StunEnd" matches through "stun", and "explod" or "detonat" catch
        /// Explode, Exploding and Detonate alike. A blank name returns false, so an unknown state
        /// is never protected.
        /// </summary>
        private static bool ShouldLeaveDirectedEnemyStateAlone(string stateName)
        {
            if (string.IsNullOrWhiteSpace(stateName))
            {
                return false;
            }

            string normalized = stateName.ToLowerInvariant();

            return
                normalized.Contains("attack") ||
                normalized.Contains("grab") ||
                normalized.Contains("kill") ||
                normalized.Contains("stun") ||
                normalized.Contains("hurt") ||
                normalized.Contains("bang") ||
                normalized.Contains("explod") ||
                normalized.Contains("detonat") ||
                normalized.Contains("death") ||
                normalized.Contains("dead");
        }

        /// <summary>
        /// Decides whether a state is passive enough to be overwritten with an aggro state. A blank
        /// name returns true, because an unreadable state is treated as safe to force. The
        /// leave-alone check runs first and wins: "AttackTarget" contains "target" but returns
        /// false because it also contains "attack".
        /// </summary>
        private static bool ShouldForceDirectedEnemyAggroState(string stateName)
        {
            if (string.IsNullOrWhiteSpace(stateName))
            {
                return true;
            }

            if (ShouldLeaveDirectedEnemyStateAlone(stateName))
            {
                return false;
            }

            string normalized = stateName.ToLowerInvariant();

            // Substring matching is broad: "Spawn" also matches "Despawn" and "Respawn", and
            // "look" matches any name containing it.
            return
                normalized.Contains("idle") ||
                normalized.Contains("roam") ||
                normalized.Contains("patrol") ||
                normalized.Contains("wander") ||
                normalized.Contains("leave") ||
                normalized.Contains("despawn") ||
                normalized.Contains("choose") ||
                normalized.Contains("target") ||
                normalized.Contains("look") ||
                normalized.Contains("investigate") ||
                normalized.Contains("spawn");
        }

        /// <summary>
        /// Decides whether pursuit timers should be topped up. It is true for a blank name, false
        /// for protected states, and true for pursuit-like names or for anything the aggro check
        /// would force. For example, "ChasePlayer" gives true, "Stunned" gives false, and "Sleep"
        /// gives false because it matches no list.
        /// </summary>
        private static bool ShouldRefreshDirectedEnemyPursuitTimers(string stateName)
        {
            if (string.IsNullOrWhiteSpace(stateName))
            {
                return true;
            }

            if (ShouldLeaveDirectedEnemyStateAlone(stateName))
            {
                return false;
            }

            string normalized = stateName.ToLowerInvariant();

            // By the time this runs the leave-alone test has already returned false, so the final
            // call effectively adds only the idle, roam and search fragments to the pursuit ones.
            return
                normalized.Contains("follow") ||
                normalized.Contains("chase") ||
                normalized.Contains("move") ||
                normalized.Contains("target") ||
                ShouldForceDirectedEnemyAggroState(stateName);
        }

        /// <summary>
        /// Writes a target onto the object's component found by type name "Enemy": the player
        /// avatar, then the Photon view id, then a position, then a target-method call. Each step
        /// is independent, so a failed step is recorded in the builder and the next one still runs.
        /// changedAnything is never reset here, so a true set by an earlier caller survives. A null
        /// argument or a missing avatar returns silently, without appending anything.
        /// </summary>
        private static void TrySetDirectedEnemyGenericTargetFields(GameObject spawnedObject, RtiTargetPlayerInfo target, Vector3 destination, ref bool changedAnything, StringBuilder builder)
        {
            if (spawnedObject == null || target == null || target.Avatar == null || builder == null)
            {
                return;
            }

            Component enemyComponent = FindComponentByTypeName(spawnedObject, "Enemy");

            if (enemyComponent == null)
            {
                builder.Append("Enemy component not found. ");
                return;
            }

            object enemy = enemyComponent;
            // The view id is resolved once and reused. Zero or a negative value means none was
            // found.
            int targetViewId = ResolveDirectedEnemyTargetViewId(target);

            if (TrySetEventMemberValue(enemy, "TargetPlayerAvatar", target.Avatar, out string avatarReport))
            {
                changedAnything = true;
                builder.Append("Enemy.TargetPlayerAvatar set. ");
            }
            else
            {
                builder.Append("Enemy.TargetPlayerAvatar skipped: ");
                builder.Append(avatarReport);
                builder.Append(" ");
            }

            // With no positive id the write is not attempted at all, and the "skipped" text then
            // carries no report, unlike the other branches.
            if (targetViewId > 0 && TrySetEventMemberValue(enemy, "TargetPlayerViewID", targetViewId, out string viewIdReport))
            {
                changedAnything = true;
                builder.Append("Enemy.TargetPlayerViewID set. ");
            }
            else
            {
                builder.Append("Enemy.TargetPlayerViewID skipped. ");
            }

            if (TrySetEventMemberValue(enemy, "PositionTarget", destination, out string positionReport))
            {
                changedAnything = true;
                builder.Append("Enemy.PositionTarget set. ");
            }
            else
            {
                builder.Append("Enemy.PositionTarget skipped: ");
                builder.Append(positionReport);
                builder.Append(" ");
            }

            // The method call runs after the field writes, so a setter method can recompute
            // anything that the plain writes above left stale.
            if (TryInvokeDirectedEnemyTargetMethod(enemy, target, destination, out string methodReport))
            {
                changedAnything = true;
                builder.Append("Enemy target method applied. ");
            }
            else
            {
                builder.Append("Enemy target method skipped: ");
                builder.Append(methodReport);
                builder.Append(" ");
            }
        }

        /// <summary>
        /// Returns the player's Photon view id, or 0. A positive ViewId already stored on the
        /// target wins. Otherwise the lookup checks the avatar root, then its children, including
        /// inactive ones. Any exception during the lookup also yields 0, so callers only need to
        /// test for a value greater than 0.
        /// </summary>
        private static int ResolveDirectedEnemyTargetViewId(RtiTargetPlayerInfo target)
        {
            if (target == null)
            {
                return 0;
            }

            if (target.ViewId > 0)
            {
                return target.ViewId;
            }

            if (target.Avatar == null)
            {
                return 0;
            }

            try
            {
                PhotonView photonView = target.Avatar.GetComponent<PhotonView>();

                if (photonView == null)
                {
                    photonView = target.Avatar.GetComponentInChildren<PhotonView>(true);
                }

                return photonView != null ? photonView.ViewID : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Probes a list of method names on the target object. For each name it tries three
        /// argument shapes in a fixed order, the avatar, then the int view id, then the Vector3
        /// destination, and the first call that succeeds ends the search. For example, if only
        /// SetTarget(Vector3) exists, every shape of the seven names before it fails first, and the
        /// report reads "SetTarget(Vector3) succeeded.".
        /// </summary>
        private static bool TryInvokeDirectedEnemyTargetMethod(object targetObject, RtiTargetPlayerInfo target, Vector3 destination, out string report)
        {
            report = "";

            if (targetObject == null)
            {
                report = "Target object was null.";
                return false;
            }

            if (target == null || target.Avatar == null)
            {
                report = "Target player was null.";
                return false;
            }

            int targetViewId = ResolveDirectedEnemyTargetViewId(target);

            // Player-specific setters come before the generic and position-only ones, so a method
            // that takes the player is preferred whenever one exists.
            string[] candidateNames =
            {
                "SetTargetPlayer",
                "SetTargetPlayerAvatar",
                "UpdatePlayerTarget",
                "TargetPlayerSet",
                "PlayerTargetSet",
                "SetPlayerTarget",
                "UpdateTarget",
                "SetTarget",
                "SetTargetPosition",
                "SetPositionTarget"
            };

            foreach (string candidateName in candidateNames)
            {
                if (TryInvokeEventMethod(targetObject, candidateName, out string avatarReport, new object[] { target.Avatar }))
                {
                    report = candidateName + "(PlayerAvatar) succeeded. " + avatarReport;
                    return true;
                }

                // The int shape is skipped when no positive view id is known, so a method is never
                // called with 0 as a player id.
                if (targetViewId > 0 && TryInvokeEventMethod(targetObject, candidateName, out string viewIdReport, new object[] { targetViewId }))
                {
                    report = candidateName + "(int) succeeded. " + viewIdReport;
                    return true;
                }

                if (TryInvokeEventMethod(targetObject, candidateName, out string positionReport, new object[] { destination }))
                {
                    report = candidateName + "(Vector3) succeeded. " + positionReport;
                    return true;
                }
            }

            report = "No known target method succeeded.";
            return false;
        }

        /// <summary>
        /// Handles enemy types that need extra steering beyond the generic Enemy fields. All
        /// components under the spawn, including inactive children, are gathered once and used to
        /// classify it. Gnome is checked before Bang, so a spawn matching both goes down the Gnome
        /// director path only. If component gathering throws, the method returns without adding a
        /// report.
        /// </summary>
        private static void TrySetDirectedEnemySpecificComponentFields(GameObject spawnedObject, RtiTargetPlayerInfo target, Vector3 destination, ref bool changedAnything, StringBuilder builder)
        {
            if (spawnedObject == null || target == null || target.Avatar == null || builder == null)
            {
                return;
            }

            Component[] components;

            try
            {
                components = spawnedObject.GetComponentsInChildren<Component>(true);
            }
            catch
            {
                return;
            }

            // Classification uses the object name or any component type name, so a name such as
            // "Gnome(Clone)" is enough on its own to choose the Gnome director path.
            bool looksLikeGnome = DirectedSpawnLooksLikeEnemy(spawnedObject, components, "Gnome");
            bool looksLikeBang = DirectedSpawnLooksLikeEnemy(spawnedObject, components, "Bang") || DirectedSpawnLooksLikeEnemy(spawnedObject, components, "Banger");

            if (looksLikeGnome)
            {
                if (TryApplyDirectedEnemyDirectorTarget("EnemyGnomeDirector", "Gnome", target, destination, builder))
                {
                    changedAnything = true;
                }
            }
            else if (looksLikeBang)
            {
                if (TryApplyDirectedEnemyDirectorTarget("EnemyBangDirector", "Bang", target, destination, builder))
                {
                    changedAnything = true;
                }
            }
            else
            {
                // Generic fallback for other enemy-like spawns.
                foreach (Component component in components)
                {
                    if (component == null)
                    {
                        continue;
                    }

                    Type type = component.GetType();
                    string typeName = type.Name ?? "";

                    // Only components whose type name contains one of these fragments are written
                    // to. All other components on the spawn are left untouched.
                    if (typeName.IndexOf("EnemyGnome", StringComparison.OrdinalIgnoreCase) < 0 &&
                        typeName.IndexOf("EnemyBang", StringComparison.OrdinalIgnoreCase) < 0 &&
                        typeName.IndexOf("EnemyBanger", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    // `|=` on bool does not short-circuit, so every member write below is
                    // attempted even after an earlier one has succeeded.
                    bool changedThisComponent = false;

                    // The first four names receive the avatar, and the rest receive the
                    // destination vector. A member that does not exist simply yields false.
                    changedThisComponent |= TrySetDirectedEnemySpecificMember(component, "playerTarget", target.Avatar, builder);
                    changedThisComponent |= TrySetDirectedEnemySpecificMember(component, "targetPlayer", target.Avatar, builder);
                    changedThisComponent |= TrySetDirectedEnemySpecificMember(component, "targetPlayerAvatar", target.Avatar, builder);
                    changedThisComponent |= TrySetDirectedEnemySpecificMember(component, "playerTargetPrevious", target.Avatar, builder);
                    changedThisComponent |= TrySetDirectedEnemySpecificMember(component, "targetPosition", destination, builder);
                    changedThisComponent |= TrySetDirectedEnemySpecificMember(component, "targetPlayerPosition", destination, builder);
                    changedThisComponent |= TrySetDirectedEnemySpecificMember(component, "moveTarget", destination, builder);
                    changedThisComponent |= TrySetDirectedEnemySpecificMember(component, "movePosition", destination, builder);
                    changedThisComponent |= TrySetDirectedEnemySpecificMember(component, "destinationPosition", destination, builder);

                    if (TryInvokeDirectedEnemyTargetMethod(component, target, destination, out string methodReport))
                    {
                        changedThisComponent = true;
                        builder.Append(typeName);
                        builder.Append(" target method applied: ");
                        builder.Append(methodReport);
                        builder.Append(" ");
                    }

                    if (changedThisComponent)
                    {
                        changedAnything = true;
                    }
                }
            }
        }

        /// <summary>
        /// Tests whether a spawn belongs to an enemy family, by a case-insensitive substring of the
        /// GameObject name or of any component's short type name. The object name is checked first,
        /// so the component scan is only a fallback. A null components array after a name miss
        /// returns false.
        /// </summary>
        private static bool DirectedSpawnLooksLikeEnemy(GameObject spawnedObject, Component[] components, string enemyNameFragment)
        {
            if (spawnedObject == null || string.IsNullOrWhiteSpace(enemyNameFragment))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(spawnedObject.name) &&
                spawnedObject.name.IndexOf(enemyNameFragment, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (components == null)
            {
                return false;
            }

            foreach (Component component in components)
            {
                if (component == null)
                {
                    continue;
                }

                Type type = component.GetType();
                string typeName = type.Name ?? "";

                if (typeName.IndexOf(enemyNameFragment, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Retargets the shared director objects that control the Gnome or Bang enemies as a group.
        /// The Bang director goes through its native singleton, and only on the master client or in
        /// singleplayer. Every other director type is found by scene scan and driven by reflection.
        /// The method returns true when at least one director accepted at least one change. Report
        /// text is appended only when ExtendedLogging is on, so the builder can come back empty
        /// even on success.
        /// </summary>
        private static bool TryApplyDirectedEnemyDirectorTarget(string directorTypeName, string directorLabel, RtiTargetPlayerInfo target, Vector3 destination, StringBuilder builder)
        {
            if (string.IsNullOrWhiteSpace(directorTypeName))
            {
                return false;
            }

            if (target == null || target.Avatar == null || builder == null)
            {
                return false;
            }

            // The type name decides the path with a case-insensitive comparison. directorLabel is
            // only used in the reflection path's "not found" message.
            if (string.Equals(directorTypeName, "EnemyBangDirector", StringComparison.OrdinalIgnoreCase))
            {
                // Non-authoritative clients return false here, so the Bang director is never
                // driven locally on a non-master client.
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                {
                    if (Plugin.ExtendedLogging.Value)
                    {
                        builder.Append("EnemyBangDirector native SetTarget skipped because this client is not authoritative. ");
                    }

                    return false;
                }

                EnemyBangDirector bangDirector = EnemyBangDirector.instance;

                if (bangDirector == null)
                {
                    if (Plugin.ExtendedLogging.Value)
                    {
                        builder.Append("EnemyBangDirector singleton was not available. ");
                    }

                    return false;
                }

                // After this direct SetTarget call the method returns true with no state forcing,
                // timers or position writes, which differs from the reflection path below.
                bangDirector.SetTarget(target.Avatar);

                if (Plugin.ExtendedLogging.Value)
                {
                    builder.Append("EnemyBangDirector.SetTarget(PlayerAvatar) invoked through the native singleton. ");
                }

                return true;
            }

            // Every matching director in the scene is found, inactive ones included, and each one
            // is processed independently.
            var directors = FindSceneComponentsByTypeName(directorTypeName);

            if (directors.Count == 0)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    builder.Append(directorLabel);
                    builder.Append(" director not found. ");
                }

                return false;
            }

            bool directorChangedAnything = false;

            foreach (Component director in directors)
            {
                if (director == null)
                {
                    continue;
                }

                bool changedDirector = false;

                // The state is read before any change is made, so the logging, the attack check
                // and the force decision all see the state the director had on entry.
                string currentState = ReadDirectedEnemyStateName(director, "currentState");

                if (Plugin.ExtendedLogging.Value)
                {
                    builder.Append(directorTypeName);
                    builder.Append(".currentState=");
                    builder.Append(string.IsNullOrWhiteSpace(currentState) ? "unknown" : currentState);
                    builder.Append(". ");
                }

                // Native methods first.
                if (TryInvokeEventMethod(director, "SetTarget", out string setTargetReport, new object[] { target.Avatar }))
                {
                    changedDirector = true;

                    if (Plugin.ExtendedLogging.Value)
                    {
                        builder.Append(directorTypeName);
                        builder.Append(".SetTarget(PlayerAvatar) invoked. ");
                    }
                }
                else
                {
                    if (Plugin.ExtendedLogging.Value)
                    {
                        builder.Append(directorTypeName);
                        builder.Append(".SetTarget(PlayerAvatar) failed: ");
                        builder.Append(setTargetReport);
                        builder.Append(" ");
                    }
                }

                // Real director fields.
                if (TrySetEventMemberValue(director, "playerTarget", target.Avatar, out string playerTargetReport))
                {
                    changedDirector = true;

                    if (Plugin.ExtendedLogging.Value)
                    {
                        builder.Append(directorTypeName);
                        builder.Append(".playerTarget set. ");
                    }
                }
                else
                {
                    if (Plugin.ExtendedLogging.Value)
                    {
                        builder.Append(directorTypeName);
                        builder.Append(".playerTarget skipped: ");
                        builder.Append(playerTargetReport);
                        builder.Append(" ");
                    }
                }

                if (TrySetEventMemberValue(director, "attackPosition", destination, out string gnomeAttackPositionReport))
                {
                    changedDirector = true;

                    if (Plugin.ExtendedLogging.Value)
                    {
                        builder.Append(directorTypeName);
                        builder.Append(".attackPosition set. ");
                    }
                }
                else
                {
                    if (Plugin.ExtendedLogging.Value)
                    {
                        builder.Append(directorTypeName);
                        builder.Append(".attackPosition skipped: ");
                        builder.Append(gnomeAttackPositionReport);
                        builder.Append(" ");
                    }
                }

                if (TrySetEventMemberValue(director, "attackVisionPosition", destination, out string gnomeAttackVisionReport))
                {
                    changedDirector = true;

                    if (Plugin.ExtendedLogging.Value)
                    {
                        builder.Append(directorTypeName);
                        builder.Append(".attackVisionPosition set. ");
                    }
                }
                else
                {
                    if (Plugin.ExtendedLogging.Value)
                    {
                        builder.Append(directorTypeName);
                        builder.Append(".attackVisionPosition skipped: ");
                        builder.Append(gnomeAttackVisionReport);
                        builder.Append(" ");
                    }
                }

                // This result only adds a log line. Target and position writes, and possibly a
                // forced state, still follow.
                bool currentStateBlocksRtiControl = IsDirectedEnemyDirectorAttackState(currentState);

                if (currentStateBlocksRtiControl && Plugin.ExtendedLogging.Value)
                {
                    builder.Append(directorTypeName);
                    builder.Append(" native attack state detected; refreshing RTI target and destination anyway. ");
                }

                // SetPosition runs on every director regardless of state. The state forcing below
                // is decided separately.
                if (TryInvokeEventMethod(director, "SetPosition", out string genericPositionReport, new object[] { destination }))
                {
                    changedDirector = true;

                    if (Plugin.ExtendedLogging.Value)
                    {
                        builder.Append(directorTypeName);
                        builder.Append(".SetPosition(Vector3) invoked. ");
                    }
                }
                else
                {
                    if (Plugin.ExtendedLogging.Value)
                    {
                        builder.Append(directorTypeName);
                        builder.Append(".SetPosition(Vector3) skipped: ");
                        builder.Append(genericPositionReport);
                        builder.Append(" ");
                    }
                }

                // Exact, case-insensitive names, unlike the substring helpers. AttackPlayer and
                // AttackValuable are pulled off into a search, but AttackSet is not in the list
                // and is left running. For example, a director already in "Investigate" takes the
                // else branch and keeps its current timer.
                bool shouldForceAggroState =
                    string.IsNullOrWhiteSpace(currentState) ||
                    currentState.Equals("Idle", StringComparison.OrdinalIgnoreCase) ||
                    currentState.Equals("Leave", StringComparison.OrdinalIgnoreCase) ||
                    currentState.Equals("AttackPlayer", StringComparison.OrdinalIgnoreCase) ||
                    currentState.Equals("AttackValuable", StringComparison.OrdinalIgnoreCase);

                if (shouldForceAggroState)
                {
                    bool forcedState = false;

                    // Fallback chain: the Investigate(Vector3) method first, then the currentState
                    // enum set to Investigate, then to ChangeDestination. Each later step runs
                    // only if every earlier step failed.
                    if (TryInvokeEventMethod(director, "Investigate", out string investigateReport, new object[] { destination }))
                    {
                        forcedState = true;
                        changedDirector = true;

                        if (Plugin.ExtendedLogging.Value)
                        {
                            builder.Append(directorTypeName);
                            builder.Append(".Investigate(Vector3) invoked. ");
                        }
                    }
                    else
                    {
                        if (Plugin.ExtendedLogging.Value)
                        {
                            builder.Append(directorTypeName);
                            builder.Append(".Investigate(Vector3) skipped: ");
                            builder.Append(investigateReport);
                            builder.Append(" ");
                        }
                    }

                    if (!forcedState && TryForceEventStateMember(director, "currentState", "Investigate", out string directorInvestigateReport))
                    {
                        forcedState = true;
                        changedDirector = true;

                        if (Plugin.ExtendedLogging.Value)
                        {
                            builder.Append(directorTypeName);
                            builder.Append(".currentState forced to Investigate. ");
                        }
                    }

                    if (!forcedState && TryForceEventStateMember(director, "currentState", "ChangeDestination", out string directorSearchReport))
                    {
                        forcedState = true;
                        changedDirector = true;

                        if (Plugin.ExtendedLogging.Value)
                        {
                            builder.Append(directorTypeName);
                            builder.Append(".currentState forced to ChangeDestination. ");
                        }
                    }

                    // The 2-second stateTimer and the stateImpulse flag are only written after a
                    // state change has taken hold. If forcing failed, the director's existing
                    // timing is left alone.
                    if (forcedState)
                    {
                        if (TrySetEventFloatMember(director, "stateTimer", 2f, out string stateTimerReport))
                        {
                            changedDirector = true;

                            if (Plugin.ExtendedLogging.Value)
                            {
                                builder.Append(directorTypeName);
                                builder.Append(".stateTimer started for search. ");
                            }
                        }
                        else
                        {
                            if (Plugin.ExtendedLogging.Value)
                            {
                                builder.Append(directorTypeName);
                                builder.Append(".stateTimer skipped: ");
                                builder.Append(stateTimerReport);
                                builder.Append(" ");
                            }
                        }

                        if (TrySetEventMemberValue(director, "stateImpulse", true, out string impulseReport))
                        {
                            changedDirector = true;

                            if (Plugin.ExtendedLogging.Value)
                            {
                                builder.Append(directorTypeName);
                                builder.Append(".stateImpulse set for search. ");
                            }
                        }
                        else
                        {
                            if (Plugin.ExtendedLogging.Value)
                            {
                                builder.Append(directorTypeName);
                                builder.Append(".stateImpulse skipped: ");
                                builder.Append(impulseReport);
                                builder.Append(" ");
                            }
                        }
                    }
                }
                else
                {
                    if (Plugin.ExtendedLogging.Value)
                    {
                        builder.Append(directorTypeName);
                        builder.Append(" already in search/navigation state; timer not refreshed. ");
                    }
                }

                if (changedDirector)
                {
                    directorChangedAnything = true;
                }
            }

            return directorChangedAnything;
        }

        /// <summary>
        /// Exact, case-insensitive match against the three attack state names. A blank name is
        /// never an attack state.
        /// </summary>
        private static bool IsDirectedEnemyDirectorAttackState(string stateName)
        {
            if (string.IsNullOrWhiteSpace(stateName))
            {
                return false;
            }

            return stateName.Equals("AttackSet", StringComparison.OrdinalIgnoreCase) ||
                   stateName.Equals("AttackPlayer", StringComparison.OrdinalIgnoreCase) ||
                   stateName.Equals("AttackValuable", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads a field, or failing that a readable property, by name. Public, non-public,
        /// instance and static members are all found, and a static member is read with a null
        /// instance. For an enum state, ToString yields the state name, for example "Idle". A
        /// missing member, a null value or any reflection exception gives "".
        /// </summary>
        private static string ReadDirectedEnemyStateName(object targetObject, string memberName)
        {
            if (targetObject == null || string.IsNullOrWhiteSpace(memberName))
            {
                return "";
            }

            try
            {
                Type type = targetObject.GetType();

                FieldInfo field = type.GetField(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);

                if (field != null)
                {
                    object value = field.GetValue(field.IsStatic ? null : targetObject);
                    return value != null ? (value.ToString() ?? "") : "";
                }

                PropertyInfo property = type.GetProperty(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);

                if (property != null && property.CanRead)
                {
                    MethodInfo getter = property.GetGetMethod(true);
                    object value = property.GetValue(getter != null && getter.IsStatic ? null : targetObject);
                    return value != null ? (value.ToString() ?? "") : "";
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Scans every MonoBehaviour in the loaded scenes, inactive ones included, and keeps those
        /// whose short or full type name equals typeName, ignoring case. Results come in InstanceID
        /// order. A blank name or a failed search returns an empty list rather than null, so
        /// callers can rely on Count. Every call repeats the full scan.
        /// </summary>
        private static List<Component> FindSceneComponentsByTypeName(string typeName)
        {
            List<Component> components = new List<Component>();

            if (string.IsNullOrWhiteSpace(typeName))
            {
                return components;
            }

            MonoBehaviour[] allBehaviours;

            try
            {
                allBehaviours = UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID);
            }
            catch
            {
                return components;
            }

            foreach (MonoBehaviour behaviour in allBehaviours)
            {
                if (behaviour == null)
                {
                    continue;
                }

                Type type = behaviour.GetType();

                if (string.Equals(type.Name, typeName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(type.FullName, typeName, StringComparison.OrdinalIgnoreCase))
                {
                    components.Add(behaviour);
                }
            }

            return components;
        }

        /// <summary>
        /// Sets an enum-typed member to the value named by stateName. The enum value is resolved
        /// from the member's own type before it is written, so the write only happens if that name
        /// exists. On failure, the report from whichever step failed is passed through unchanged.
        /// </summary>
        private static bool TryForceEventStateMember(object targetObject, string memberName, string stateName, out string report)
        {
            report = "";

            if (targetObject == null)
            {
                report = "Target object was null.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(memberName))
            {
                report = "Member name was blank.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(stateName))
            {
                report = "State name was blank.";
                return false;
            }

            if (!TryGetEventEnumValueFromMember(targetObject, memberName, stateName, out object enumValue, out string enumReport))
            {
                report = enumReport;
                return false;
            }

            if (!TrySetEventMemberValue(targetObject, memberName, enumValue, out string setReport))
            {
                report = setReport;
                return false;
            }

            report = memberName + " set to " + stateName + ".";
            return true;
        }

        /// <summary>
        /// Returns whether the write succeeded. Success is logged only when ExtendedLogging is on
        /// and a builder is present, and failure text is discarded so that misses on absent members
        /// add nothing to the report.
        /// </summary>
        private static bool TrySetDirectedEnemySpecificMember(object targetObject, string memberName, object value, StringBuilder builder)
        {
            if (targetObject == null || string.IsNullOrWhiteSpace(memberName))
            {
                return false;
            }

            if (TrySetEventMemberValue(targetObject, memberName, value, out string report))
            {
                if (Plugin.ExtendedLogging.Value && builder != null)
                {
                    builder.Append(targetObject.GetType().Name);
                    builder.Append(".");
                    builder.Append(memberName);
                    builder.Append(" set. ");
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Probes destination-style method names, trying each with (Vector3) and then with
        /// (Vector3, true), and stops at the first success. The names ending in RPC are tried right
        /// after their plain counterparts.
        /// </summary>
        private static bool TryInvokeDirectedEnemyDestinationMethod(object target, Vector3 destination, out string report)
        {
            report = "";

            if (target == null)
            {
                report = "Target was null.";
                return false;
            }

            string[] candidateNames =
            {
                "SetDestination",
                "SetAgentDestination",
                "SetAgentDestinationRPC",
                "SetPositionTarget",
                "SetPositionTargetRPC",
                "MoveTo",
                "MoveToPosition",
                "MoveToPositionRPC",
                "PathSet",
                "PathSetRPC",
                "DestinationSet",
                "DestinationSetRPC"
            };

            foreach (string candidateName in candidateNames)
            {
                if (TryInvokeEventMethod(target, candidateName, out string vector3Report, new object[] { destination }))
                {
                    report = candidateName + "(Vector3) succeeded. " + vector3Report;
                    return true;
                }

                if (TryInvokeEventMethod(target, candidateName, out string vector3WithBoolReport, new object[] { destination, true }))
                {
                    report = candidateName + "(Vector3, bool) succeeded. " + vector3WithBoolReport;
                    return true;
                }
            }

            report = "No known destination method succeeded.";
            return false;
        }
        /// <summary>
        /// Runs the Hunted event. It checks that events may run and that the level allows enemies,
        /// resolves the Loom setup, and picks one live target. It then spawns the Loom near that
        /// player and starts a coroutine per spawned object. The status icon is applied locally and
        /// broadcast only after at least one object has spawned. Each early return leaves a reason
        /// in message and returns false.
        /// </summary>
        private static bool TryExecuteHuntedEvent(EventDefinition eventDefinition, TriggerResult result, out string message)
        {
            message = "";

            if (!CanExecuteEvents(out message))
            {
                return false;
            }

            // A level that reports no enemies is rejected before any target work, so nothing is
            // spawned in such levels.
            if (RunManager.instance == null ||
                RunManager.instance.levelCurrent == null ||
                !RunManager.instance.levelCurrent.HasEnemies)
            {
                message = "Current level does not support enemy spawns.";
                return false;
            }

            if (!RepoEnemyResolver.TryGetEnemySetupByName("Loom", out EnemySetup enemySetup, out string resolvedEnemyName))
            {
                message = "Could not resolve EnemySetup for Hunted Loom.";
                return false;
            }

            List<RtiTargetPlayerInfo> targets = ResolveEventTargets(
                eventDefinition,
                result,
                out string targetReason);

            if (targets.Count == 0)
            {
                message = "Could not execute Hunted because no event targets were found.";
                return false;
            }

            // A duration of zero or less falls back to 60 seconds, and the result is never below
            // 5. For example, 0 becomes 60, 3 becomes 5, and 90 stays 90.
            float duration = Math.Max(
                5f,
                eventDefinition.Duration <= 0 ? 60f : eventDefinition.Duration);

            float minimumDistance = RtiHuntedEventOptions.MinimumSpawnDistance;

            float maximumDistance = RtiHuntedEventOptions.MaximumSpawnDistance;

            // Reversed config bounds are swapped rather than rejected, so a minimum of 20 and a
            // maximum of 10 become a range of 10 to 20.
            if (maximumDistance < minimumDistance)
            {
                float swap = minimumDistance;
                minimumDistance = maximumDistance;
                maximumDistance = swap;
            }

            int spawnedObjects = 0;
            int controlledLooms = 0;
            int skippedTargets = 0;

            Vector3 lastSpawnPosition = Vector3.zero;
            string lastTargetLogged = "unknown";

            List<RtiTargetPlayerInfo> spawnTargets =
                new List<RtiTargetPlayerInfo>();

            // Targets with no avatar cannot be positioned, so they are dropped and counted for the
            // failure report.
            foreach (RtiTargetPlayerInfo eventTarget in targets)
            {
                if (eventTarget == null || eventTarget.Avatar == null)
                {
                    skippedTargets++;
                    continue;
                }

                spawnTargets.Add(eventTarget);
            }

            if (spawnTargets.Count == 0)
            {
                message = "Could not execute Hunted because no valid live event targets were found.\n" +
                          "  Target count: " + targets.Count + "\n" +
                          "  Targets: " + FormatEventTargetsForLog(targets) + "\n" +
                          "  Target reason: " + targetReason + "\n" +
                          "  Skipped targets: " + skippedTargets + "\n" +
                          "  User: " + result.User;

                return false;
            }

            // Keep the selected batch all on one player instead of fanning Loom control out across the lobby.
            RtiTargetPlayerInfo selectedSpawnTarget = spawnTargets.Count == 1
                ? spawnTargets[0]
                : spawnTargets[UnityEngine.Random.Range(0, spawnTargets.Count)];

            // The list is narrowed to the single chosen player so that the local status effect and
            // the network sync below mark only that player.
            spawnTargets = new List<RtiTargetPlayerInfo>
            {
                selectedSpawnTarget
            };
            // The loop body runs exactly once. On that single pass, continue simply ends the loop,
            // which then leads to the zero-spawn report.
            for (int spawnIndex = 0; spawnIndex < 1; spawnIndex++)
            {
                RtiTargetPlayerInfo eventTarget = selectedSpawnTarget;

                // The spawn point is derived from the player's current position and the ordered
                // distance bounds.
                Vector3 targetPosition = eventTarget.Avatar.transform.position;

                Vector3 spawnPosition = GetDirectedEnemySpawnPosition(
                    targetPosition,
                    minimumDistance,
                    maximumDistance);

                lastSpawnPosition = spawnPosition;
                lastTargetLogged = FormatEventTargetForLog(eventTarget);

                List<EnemyParent> spawnedEnemies =
                    REPOLib.Modules.Enemies.SpawnEnemy(
                        enemySetup,
                        spawnPosition,
                        Quaternion.identity,
                        false);

                if (spawnedEnemies == null)
                {
                    continue;
                }

                // Every returned entry that yields a GameObject gets attribution, one-and-done
                // registration, a native duration, a visual lifetime and its own target coroutine.
                // Entries that do not convert are skipped and not counted.
                foreach (object spawnedObject in spawnedEnemies)
                {
                    GameObject spawnedGameObject =
                        TryExtractEventGameObject(spawnedObject);

                    if (spawnedGameObject == null)
                    {
                        continue;
                    }

                    spawnedObjects++;

                    TriggerAttributionManager.RegisterSpawnedObject(
                        spawnedGameObject,
                        result,
                        resolvedEnemyName,
                        eventDefinition.Command,
                        "enemy");

                    RegisterOneAndDoneEventEnemy(
                        spawnedGameObject,
                        eventDefinition,
                        result,
                        "hunted event enemy");

                    ApplyHuntedLoomNativeDuration(
                        spawnedGameObject,
                        duration,
                        result);

                    RtiHuntedLoomHardeningController.ConfigureVisualLifetime(
                        spawnedGameObject,
                        duration);

                    // controlledLooms is incremented only after the coroutine starts, so only the
                    // first Loom logs its initial spawn.
                    bool shouldLogLoomInitialSpawn = controlledLooms == 0;
                    MainThreadDispatcher.StartRoutine(
                        MaintainHuntedLoomTarget(
                            spawnedGameObject,
                            eventTarget,
                            duration,
                            result,
                            shouldLogLoomInitialSpawn));

                    controlledLooms++;
                }
            }

            // If nothing spawned, the event fails before any status effect is applied or
            // broadcast.
            if (spawnedObjects <= 0)
            {
                message = "Hunted completed but no Loom objects were spawned.\n" +
                          "  Target count: " + targets.Count + "\n" +
                          "  Targets: " + FormatEventTargetsForLog(targets) + "\n" +
                          "  Target reason: " + targetReason + "\n" +
                          "  Loom spawn count: " + 1 + "\n" +
                          "  Extraction count report: Hunted Loom spawn count is fixed at 1. ExtractionPoint scanning is disabled.\n" +
                          "  Minimum spawn distance: " + minimumDistance + "\n" +
                          "  Maximum spawn distance: " + maximumDistance + "\n" +
                          "  User: " + result.User;

                return false;
            }

            // The local and network results are only reported in the message and do not change the
            // return value. The event counts as started once any object has spawned.
            bool localEffectApplied =
                RtiPlayerEffectManager.ApplyLocalIfTargeted(
                    "rtistatus_eventhunted",
                    eventDefinition.Name,
                    duration,
                    1f,
                    spawnTargets,
                    result.User,
                    result.TriggerId,
                    out string localEffectReport,
                    "");

            bool networkEffectSent =
                RtiNetworkManager.BroadcastPlayerEffectSync(
                    result,
                    "rtistatus_eventhunted",
                    eventDefinition.Name,
                    duration,
                    1f,
                    spawnTargets,
                    "");

            // Most lines of the summary echo config values read from RtiHuntedEventOptions at this
            // moment, next to the counts gathered during the spawn.
            message = "Started Hunted event:\n" +
                      "  Enemy: " + resolvedEnemyName + "\n" +
                      "  Spawned objects: " + spawnedObjects + "\n" +
                      "  Controlled Looms: " + controlledLooms + "\n" +
                      "  Loom spawn count: " + 1 + "\n" +
                      "  Extraction count report: Hunted Loom spawn count is fixed at 1. ExtractionPoint scanning is disabled.\n" +
                      "  Duration: " + duration + "\n" +
                      "  Minimum spawn distance: " + minimumDistance + "\n" +
                      "  Maximum spawn distance: " + maximumDistance + "\n" +
                      "  Health multiplier: " + RtiHuntedEventOptions.LoomHealthMultiplier + "\n" +
                      "  Maximum stun seconds: " + RtiHuntedEventOptions.LoomMaximumStunSeconds + "\n" +
                      "  Loom shader material: RTI_RedOutline\n" +
                      "  Invincible Looms config: " + RtiHuntedEventOptions.InvincibleLooms + " (legacy config retained; health multiplier is now used instead)\n" +
                      "  Grabber overcharge: hard-coded enabled\n" +
                      "  Grabber overcharge fill seconds: " + RtiHuntedEventOptions.GrabberOverchargeSeconds + "\n" +
                      "  Loom grab force required: " + RtiHuntedEventOptions.LoomGrabForceRequired + "\n" +
                      "  Target count: " + targets.Count + "\n" +
                      "  Targets: " + FormatEventTargetsForLog(targets) + "\n" +
                      "  Target reason: " + targetReason + "\n" +
                      "  Skipped targets: " + skippedTargets + "\n" +
                      "  Last target: " + lastTargetLogged + "\n" +
                      "  Last spawn position: " + lastSpawnPosition + "\n" +
                      "  User: " + result.User + "\n" +
                      "  Status icon applied locally: " + localEffectApplied + "\n" +
                      "  Status icon local reason: " + localEffectReport + "\n" +
                      "  Status icon network sync sent: " + networkEffectSent;

            return true;
        }
    }
}
