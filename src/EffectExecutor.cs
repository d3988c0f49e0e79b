/*
 * Runs one trigger result on the game thread. A null result is rejected first, and a
 * concurrent-event interceptor may then claim the result outright. Otherwise the result is checked
 * for status, level generation, authority, kill switch and playable level, then routed by
 * ResultType to its executor. Each outcome ends with a CompleteResult or FailResult breadcrumb,
 * and the current-trigger breadcrumb opened before the try is always cleared in the finally.
 * Exceptions are recorded and then rethrown to the caller.
 */
using System;
using System.Text;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Stateless static entry point: all shared state lives in the breadcrumb, network, love and
    /// message managers it calls.
    /// </summary>
    public static class EffectExecutor
    {
        public static void ExecuteOnGameThread(TriggerResult result)
        {
            // Set to true just before each return inside the try and in the catch. The finally
            // logs the exit-without-final-stage marker only when control leaves by some other
            // route.
            bool finishedByExplicitPath = false;

            // A null result is rejected before BeginCurrentTrigger and outside the try, so there
            // is no current trigger to clear and the finally never runs.
            if (result == null)
            {
                RtiCrashBreadcrumbs.MarkSessionEvent("MAIN_THREAD_EXECUTION_REJECTED_NULL_RESULT", "EffectExecutor received a null TriggerResult.", force: true);
                return;
            }

            // When the concurrent-slot manager intercepts the result, the method returns before
            // any breadcrumb is opened. This leaves nothing for the finally block to close.
            if (RtiConcurrentEventSlots.Intercept(result)) return;

            // Opened before the try so that ClearCurrentTrigger in the finally always pairs with
            // it, whichever branch returns or throws.
            RtiCrashBreadcrumbs.BeginCurrentTrigger(result);
            RtiCrashBreadcrumbs.RefreshMainThreadSnapshot();

            try
            {
                RtiCrashBreadcrumbs.MarkResult(
                    "MAIN_THREAD_EXECUTION_START",
                    result,
                    force: true
                );

                // The comparison is an exact, case-sensitive string match. "success" or "Failed"
                // both take this skip path and mark a terminal breadcrumb.
                if (result.Status != "Success")
                {
                    RtiCrashBreadcrumbs.CompleteResult("MAIN_THREAD_EXECUTION_SKIPPED_STATUS", result, "status=" + result.Status);
                    finishedByExplicitPath = true;
                    return;
                }

                // These conditions are checked again here because they may have changed before
                // execution, as the breadcrumb text says. The conditions short-circuit in order: a
                // stale level generation, then missing authority, then the kill switch. The kill
                // switch is ignored for plain "message" results, so messages still show while
                // other effects are blocked.
                if (!RtiPlayerEffectLifecycle.IsLevelGenerationCurrent(result.LevelGeneration)
                    || !RtiNetworkManager.HasExecutionAuthority(result.AuthorityActorNumber)
                    || (result.ResultType != "message" && TriggerSafetyManager.IsGlobalTriggerKillSwitchActive()))
                {
                    RtiCrashBreadcrumbs.CompleteResult("MAIN_THREAD_EXECUTION_CANCELLED", result, "Level, authority, or kill-switch state changed before execution.");
                    finishedByExplicitPath = true;
                    return;
                }

                RtiCrashBreadcrumbs.MarkResult(
                    "MAIN_THREAD_PLAYABLE_LEVEL_CHECK_START",
                    result,
                    force: true
                );

                // The stage out-value is not used here. The reason string feeds both the skip log
                // and the breadcrumbs on the failing and passing paths.
                if (!RtiPlayableLevelGate.TryEvaluateCurrentStateOnMainThread(out string robeLevelGateStage, out string robeLevelGateReason))
                {
                    Plugin.Log.LogInfo(
                        "RTI trigger execution skipped because the game left the playable level before main-thread execution.\n"
                        + "  Effect: " + result.Effect + "\n"
                        + "  User: " + result.User + "\n"
                        + "  Trigger ID: " + result.TriggerId + "\n"
                        + "  State: " + robeLevelGateReason
                    );

                    RtiCrashBreadcrumbs.CompleteResult("MAIN_THREAD_EXECUTION_SKIPPED_PLAYABLE_LEVEL", result, robeLevelGateReason);
                    finishedByExplicitPath = true;
                    return;
                }

                RtiCrashBreadcrumbs.MarkResult(
                    "MAIN_THREAD_PLAYABLE_LEVEL_CHECK_RETURNED",
                    result,
                    robeLevelGateReason,
                    force: true
                );

                // Raid gnomes are handled before the general broadcast and executor log below.
                // They are broadcast and announced only when the queue admits them, but they
                // always get a terminal breadcrumb. The detail text is logged either way.
                if (result.ResultType == "raidGnomes")
                {
                    bool admitted = RepoEventExecutor.TryQueueRaidGnomes(result, out string detail);
                    Plugin.Log.LogInfo(detail);

                    if (admitted)
                    {
                        // Cleared before the broadcast and the trigger message, so both the sync
                        // payload and the local message see empty message-only text.
                        result.MessageOnlyText = "";
                        RtiNetworkManager.BroadcastTriggerResultSync(result);
                        RepoMessageManager.ShowTriggerMessage(result);
                    }

                    RtiCrashBreadcrumbs.CompleteResult("RAID_GNOMES_ADMISSION", result, detail);
                    finishedByExplicitPath = true;
                    return;
                }

                // Every result that reaches this point is broadcast before its executor runs. This
                // includes results that later fail or have an unknown ResultType.
                RtiCrashBreadcrumbs.MarkResult(
                    "TRIGGER_RESULT_BROADCAST_START",
                    result,
                    force: true
                );

                // Keep remote players in sync before applying local side effects.
                RtiNetworkManager.BroadcastTriggerResultSync(result);

                RtiCrashBreadcrumbs.MarkResult(
                    "TRIGGER_RESULT_BROADCAST_RETURNED",
                    result,
                    force: true
                );

                // The executor log lists type, selected name and command. It adds Spawn Attempts
                // only when the count is positive. The user line uses Append, so the logged text
                // has no trailing newline.
                StringBuilder builder = new StringBuilder();
                builder.AppendLine("Effect executor running on game thread:");
                builder.AppendLine("  Type: " + result.ResultType);
                builder.AppendLine("  Selected: " + result.SelectedName);
                builder.AppendLine("  Command: " + result.SelectedCommand);

                if (result.SpawnAttempts > 0)
                {
                    builder.AppendLine("  Spawn Attempts: " + result.SpawnAttempts);
                }

                builder.Append("  User: " + result.User);

                Plugin.Log.LogInfo(builder.ToString());

                RtiCrashBreadcrumbs.MarkResult(
                    "MAIN_THREAD_EXECUTOR_LOGGED",
                    result
                );

                // A plain message needs no executor; it is shown locally and finishes here.
                if (result.ResultType == "message")
                {
                    // Prefers MessageOnlyText unless it is null, empty or whitespace. For example,
                    // MessageOnlyText "   " falls back to Message.
                    string messageOnlyText = !String.IsNullOrWhiteSpace(result.MessageOnlyText)
                        ? result.MessageOnlyText
                        : result.Message;

                    RtiCrashBreadcrumbs.MarkResult(
                        "MESSAGE_PRESENTATION_START",
                        result,
                        "message=" + messageOnlyText
                    );

                    // The duration is clamped to at least one second. A configured 0.5 becomes
                    // 1.0, while 4.0 stays 4.0.
                    RepoMessageManager.ShowMessage(
                        messageOnlyText,
                        UnityEngine.Mathf.Max(1.0f, Plugin.MessageGroupedDuration.Value),
                        false
                    );

                    RtiCrashBreadcrumbs.CompleteResult("MAIN_THREAD_MESSAGE_COMPLETED", result, "message=" + messageOnlyText);
                    finishedByExplicitPath = true;
                    return;
                }

                // The TTS and love-potion-message branches share one shape: call the executor, log
                // success or warning, and show the trigger message only on success when not
                // suppressed. Both mark a completed or failed breadcrumb.
                if (result.ResultType == "twitchTts")
                {
                    RtiCrashBreadcrumbs.MarkResult("TWITCH_TTS_EXECUTION_CALL_START", result, force: true);
                    // The details text is used for the returned breadcrumb, the log line and the
                    // terminal breadcrumb, whether or not the call succeeded.
                    bool success = RtiTwitchTtsTriggerManager.TryExecute(result, out string details);
                    RtiCrashBreadcrumbs.MarkResult("TWITCH_TTS_EXECUTION_CALL_RETURNED", result, "success=" + success + "; message=" + details, force: true);

                    if (success)
                    {
                        Plugin.Log.LogInfo("Twitch TTS execution success:\n  " + details);

                        if (!result.SuppressIndividualMessage)
                        {
                            RepoMessageManager.ShowTriggerMessage(result);
                        }
                    }
                    else
                    {
                        Plugin.Log.LogWarning("Twitch TTS execution failed:\n  " + details);
                    }

                    RtiCrashBreadcrumbs.CompleteResult(success ? "MAIN_THREAD_TWITCH_TTS_COMPLETED" : "MAIN_THREAD_TWITCH_TTS_FAILED", result, details);
                    finishedByExplicitPath = true;
                    return;
                }

                if (result.ResultType == "lovePotionMessages")
                {
                    RtiCrashBreadcrumbs.MarkResult("LOVE_POTION_MESSAGES_CALL_START", result, force: true);
                    bool success = RtiLoveManager.TryExecuteDirect(result, out string details);
                    RtiCrashBreadcrumbs.MarkResult("LOVE_POTION_MESSAGES_CALL_RETURNED", result, "success=" + success + "; message=" + details, force: true);

                    if (success)
                    {
                        Plugin.Log.LogInfo("Love Potion Messages execution success:\n  " + details);

                        if (!result.SuppressIndividualMessage)
                        {
                            RepoMessageManager.ShowTriggerMessage(result);
                        }
                    }
                    else
                    {
                        Plugin.Log.LogWarning("Love Potion Messages execution failed:\n  " + details);
                    }

                    RtiCrashBreadcrumbs.CompleteResult(success ? "MAIN_THREAD_LOVE_POTION_MESSAGES_COMPLETED" : "MAIN_THREAD_LOVE_POTION_MESSAGES_FAILED", result, details);
                    finishedByExplicitPath = true;
                    return;
                }

                // On success, the enemy branch runs sound effects, then the love-potion layer,
                // then the trigger message, each in that order.
                if (result.ResultType == "enemy")
                {
                    RtiCrashBreadcrumbs.MarkResult(
                        "ENEMY_EXECUTION_CALL_START",
                        result,
                        force: true
                    );

                    bool success = RepoEnemySpawner.TrySpawnEnemy(
                        result,
                        out string details
                    );

                    RtiCrashBreadcrumbs.MarkResult(
                        "ENEMY_EXECUTION_CALL_RETURNED",
                        result,
                        "success=" + success + "; message=" + details,
                        force: true
                    );

                    if (success)
                    {
                        Plugin.Log.LogInfo("Enemy spawn success:\n  " + details);

                        RtiCrashBreadcrumbs.MarkResult(
                            "ENEMY_TRIGGER_SFX_START",
                            result
                        );

                        RtiTriggerSfxManager.PlayForTriggerResult(result);

                        RtiCrashBreadcrumbs.MarkResult(
                            "ENEMY_TRIGGER_SFX_RETURNED",
                            result
                        );

                        // TryExecuteLayered always runs on success. Its details are logged only
                        // when it returns true and extended logging is on. The Enemy category is
                        // passed without an affected-player list.
                        if (RtiLoveManager.TryExecuteLayered(result, RtiTargetCategory.Enemy, out string enemyLoveDetails) && Plugin.ExtendedLogging.Value)
                        {
                            Plugin.Log.LogInfo(enemyLoveDetails);
                        }

                        if (!result.SuppressIndividualMessage)
                        {
                            RepoMessageManager.ShowTriggerMessage(result);
                        }
                    }
                    else
                    {
                        Plugin.Log.LogWarning("Enemy spawn failed:\n  " + details);
                    }

                    RtiCrashBreadcrumbs.CompleteResult(success ? "MAIN_THREAD_ENEMY_COMPLETED" : "MAIN_THREAD_ENEMY_FAILED", result, details);
                    finishedByExplicitPath = true;
                    return;
                }

                // Events collect the players they affected, so the love-potion layer can target
                // them.
                if (result.ResultType == "event")
                {
                    RtiCrashBreadcrumbs.MarkResult(
                        "EVENT_EXECUTION_CALL_START",
                        result,
                        force: true
                    );

                    bool success = RepoEventExecutor.TryExecuteEvent(
                        result,
                        out string details,
                        out System.Collections.Generic.List<RtiTargetPlayerInfo> affectedEventPlayers
                    );

                    RtiCrashBreadcrumbs.MarkResult(
                        "EVENT_EXECUTION_CALL_RETURNED",
                        result,
                        "success=" + success + "; message=" + details,
                        force: true
                    );

                    if (success)
                    {
                        // A command with no registered definition still counts as success. It is
                        // simply not registered as an active event.
                        EventDefinition eventDefinition = EventRegistry.GetEventByCommand(result.SelectedCommand);
                        if (eventDefinition != null) RtiCrashBreadcrumbs.RegisterActiveEvent(result, eventDefinition);
                        Plugin.Log.LogInfo("Event execution success:\n  " + details);

                        RtiCrashBreadcrumbs.MarkResult(
                            "EVENT_TRIGGER_SFX_START",
                            result
                        );

                        // The "eventstaff" command is matched case-insensitively, so "EventStaff"
                        // is excluded too. It gets no sound effect, no love layer and no trigger
                        // message, though it is still logged and completed.
                        if (!String.Equals(result.SelectedCommand, "eventstaff", StringComparison.OrdinalIgnoreCase))
                            RtiTriggerSfxManager.PlayForTriggerResult(result);

                        RtiCrashBreadcrumbs.MarkResult(
                            "EVENT_TRIGGER_SFX_RETURNED",
                            result
                        );

                        RtiCrashBreadcrumbs.MarkResult(
                            "EVENT_LOVE_LAYER_START",
                            result
                        );

                        // Because the "eventstaff" test comes first, TryExecuteLayered is never
                        // called for that command. The category comes from
                        // GetLovePotionLayerCategoryForEventResult.
                        if (!String.Equals(result.SelectedCommand, "eventstaff", StringComparison.OrdinalIgnoreCase)
                            &&
                            RtiLoveManager.TryExecuteLayered(
                            result,
                            GetLovePotionLayerCategoryForEventResult(result),
                            affectedEventPlayers,
                            out string eventLoveDetails
                        ) && Plugin.ExtendedLogging.Value)
                        {
                            Plugin.Log.LogInfo(eventLoveDetails);
                        }

                        RtiCrashBreadcrumbs.MarkResult(
                            "EVENT_LOVE_LAYER_RETURNED",
                            result
                        );

                        if (!result.SuppressIndividualMessage && !String.Equals(result.SelectedCommand, "eventstaff", StringComparison.OrdinalIgnoreCase))
                        {
                            RtiCrashBreadcrumbs.MarkResult(
                                "EVENT_TRIGGER_MESSAGE_START",
                                result
                            );

                            RepoMessageManager.ShowTriggerMessage(result);

                            RtiCrashBreadcrumbs.MarkResult(
                                "EVENT_TRIGGER_MESSAGE_RETURNED",
                                result
                            );
                        }
                    }
                    else
                    {
                        Plugin.Log.LogWarning("Event execution failed:\n  " + details);
                    }

                    RtiCrashBreadcrumbs.CompleteResult(success ? "MAIN_THREAD_EVENT_COMPLETED" : "MAIN_THREAD_EVENT_FAILED", result, details);
                    finishedByExplicitPath = true;
                    return;
                }

                // Boons follow the event pattern without exclusions. Sound effects, the Boon love
                // layer over the affected players, and the trigger message all run on success.
                if (result.ResultType == "boon")
                {
                    RtiCrashBreadcrumbs.MarkResult(
                        "BOON_EXECUTION_CALL_START",
                        result,
                        force: true
                    );

                    bool success = RepoBoonExecutor.TryExecuteBoon(
                        result,
                        out string details,
                        out System.Collections.Generic.List<RtiTargetPlayerInfo> affectedPlayers
                    );

                    RtiCrashBreadcrumbs.MarkResult(
                        "BOON_EXECUTION_CALL_RETURNED",
                        result,
                        "success=" + success + "; message=" + details,
                        force: true
                    );

                    if (success)
                    {
                        Plugin.Log.LogInfo("Boon execution success:\n  " + details);

                        RtiTriggerSfxManager.PlayForTriggerResult(result);

                        if (RtiLoveManager.TryExecuteLayered(
                            result,
                            RtiTargetCategory.Boon,
                            affectedPlayers,
                            out string boonLoveDetails
                        ) && Plugin.ExtendedLogging.Value)
                        {
                            Plugin.Log.LogInfo(boonLoveDetails);
                        }

                        if (!result.SuppressIndividualMessage)
                        {
                            RepoMessageManager.ShowTriggerMessage(result);
                        }
                    }
                    else
                    {
                        Plugin.Log.LogWarning("Boon execution failed:\n  " + details);
                    }

                    RtiCrashBreadcrumbs.CompleteResult(success ? "MAIN_THREAD_BOON_COMPLETED" : "MAIN_THREAD_BOON_FAILED", result, details);
                    finishedByExplicitPath = true;
                    return;
                }

                // Reached only after the broadcast and executor log for a ResultType that none of
                // the branches above matched. It is recorded as a failure instead of throwing.
                RtiCrashBreadcrumbs.CompleteResult("MAIN_THREAD_EXECUTION_FAILED_UNKNOWN_RESULT_TYPE", result, "resultType=" + result.ResultType);
                finishedByExplicitPath = true;
            }
            catch (Exception exception)
            {
                // The exception is recorded against the result, then rethrown with a bare throw.
                // This keeps the original stack trace for the caller.
                RtiCrashBreadcrumbs.FailResult("MAIN_THREAD_EXECUTION_EXCEPTION", result, exception);
                finishedByExplicitPath = true;
                throw;
            }
            finally
            {
                if (!finishedByExplicitPath)
                {
                    RtiCrashBreadcrumbs.MarkResult(
                        "MAIN_THREAD_EXECUTION_EXIT_WITHOUT_FINAL_STAGE",
                        result,
                        force: true
                    );
                }

                // Runs on every exit from the try, including the rethrow, closing the trigger
                // opened by BeginCurrentTrigger.
                RtiCrashBreadcrumbs.ClearCurrentTrigger();
            }
        }

        /// <summary>
        /// "eventmimic" is matched case-insensitively and layered as a boon; every other command,
        /// and a null result, layers as an event.
        /// </summary>
        private static RtiTargetCategory GetLovePotionLayerCategoryForEventResult(TriggerResult result)
        {
            if (result != null && String.Equals(result.SelectedCommand, "eventmimic", StringComparison.OrdinalIgnoreCase))
            {
                return RtiTargetCategory.Boon;
            }

            return RtiTargetCategory.Event;
        }
    }
}
