/*
 * Runs a timed boon that raises chosen player upgrades to threshold levels and later puts them
 * back. Threshold settings are parsed from the effect data, and each upgrade below its threshold
 * is raised, with its original level and any runtime value changes recorded. The run then starts
 * or extends a session under sessionKey and waits frame by frame until the duration ends, the
 * avatar dies or becomes invalid, the local player generation changes, or a newer revision of the
 * session takes over. In that last case this run exits and leaves restoring to the newer run.
 * Otherwise it completes the session, restores the recorded changes and hides the effect's overlay
 * and status entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using UnityEngine;
using Random = System.Random;

namespace RepoTwitchIntegration;
public static partial class RtiPlayerEffectManager
{
    private static IEnumerator StartTemporaryUpgradeEffect(
        PlayerAvatar playerAvatar,
        string sessionKey,
        string effectKey,
        string effectName,
        float duration,
        string effectData,
        string user,
        string triggerId,
        string source
    )
    {
        // Durations below one second become one, so a zero or negative duration still lasts a
        // second.
        duration = Math.Max(1f, duration);
        // Everything below runs no earlier than the frame after the coroutine starts.
        yield return null;

        DumpRuntimeUpgradeDiagnosticsOnce();
        DumpLivePlayerRuntimeDiagnosticsOnce();

        if (playerAvatar == null)
        {
            Plugin.Log.LogWarning($"Temporary upgrade boon failed because the target PlayerAvatar is null.\n  Effect: {effectName}\n  User: {user}\n  Trigger ID: {triggerId}\n  Source: {source}");
            yield break;
        }

        if (string.IsNullOrWhiteSpace(sessionKey))
        {
            // Without a caller key, the key combines effect and player, so repeats of one effect
            // on one player share a session.
            sessionKey = GetTemporaryUpgradeSessionKey(effectKey) + ":" + GetTemporaryUpgradePlayerKey(playerAvatar);
        }

        var settings = ParseTemporaryUpgradeSettings(effectData);

        // With no parsed settings, the run ends before any session is touched.
        if (settings.Count == 0)
        {
            Plugin.Log.LogWarning($"Temporary upgrade boon had no upgrade thresholds to apply.\n  Effect: {effectName}\n  User: {user}\n  Trigger ID: {triggerId}\n  Source: {source}\n  Target: {FormatTemporaryUpgradeTarget(playerAvatar)}\n  Effect Data: {effectData}");
            yield break;
        }

        var changes = new List<TemporaryUpgradeChange>();
        var report = new StringBuilder();

        foreach (var setting in settings)
        {
            // Null entries and thresholds of zero or below are ignored.
            if (setting == null || setting.Threshold <= 0)
                continue;

            // TumbleLaunch is never applied; it only appears in the report.
            if (string.Equals(NormalizeTemporaryUpgradeId(setting.UpgradeId), "TumbleLaunch", StringComparison.OrdinalIgnoreCase))
            {
                report.AppendLine($"  - {setting.DisplayName}: skipped; no verified live runtime implementation has been found yet.");
                continue;
            }

            if (!TryGetPlayerUpgradeLevel(playerAvatar, setting.UpgradeId, out int originalLevel, out string resolvedUpgradeId, out string originalLevelReport))
            {
                report.AppendLine($"  - {setting.DisplayName}: skipped; could not read current level. {originalLevelReport}");
                continue;
            }

            // Levels are only raised: an upgrade at level 3 with threshold 2 is left as is and not
            // recorded, so nothing is restored for it.
            if (originalLevel >= setting.Threshold)
            {
                report.AppendLine($"  - {setting.DisplayName}: already level {originalLevel}, threshold {setting.Threshold}. No change.");
                continue;
            }

            // The write uses the id resolved by the read, not the raw setting id.
            if (!TrySetPlayerUpgradeLevel(playerAvatar, resolvedUpgradeId, setting.Threshold, out string applyReport))
            {
                report.AppendLine($"  - {setting.DisplayName}: failed to set level {setting.Threshold}. {applyReport}");
                continue;
            }

            // Runtime value changes are kept per upgrade so they can be undone together with its
            // level.
            var runtimeChanges = new List<TemporaryRuntimeValueChange>();
            string runtimeReport = ApplyRuntimeUpgradeThreshold(
                playerAvatar,
                setting,
                setting.Threshold,
                duration,
                runtimeChanges
            );

            // Only upgrades whose level was actually set are recorded for restoring.
            changes.Add(new TemporaryUpgradeChange
            {
                UpgradeId = setting.UpgradeId,
                ResolvedUpgradeId = resolvedUpgradeId,
                BaselineKey = GetTemporaryUpgradeBaselineKey(playerAvatar, resolvedUpgradeId),
                DisplayName = setting.DisplayName,
                OriginalLevel = originalLevel,
                AppliedLevel = setting.Threshold,
                ApplyReport = applyReport,
                RuntimeChanges = runtimeChanges
            });

            report.AppendLine($"  - {setting.DisplayName}: {originalLevel} -> {setting.Threshold}. {applyReport}{runtimeReport}");
        }

        Plugin.Log.LogInfo(
            $"RTI temporary upgrade boon applied:\n" +
            $"  Effect: {effectName}\n" +
            $"  User: {user}\n" +
            $"  Trigger ID: {triggerId}\n" +
            $"  Source: {source}\n" +
            $"  Target: {FormatTemporaryUpgradeTarget(playerAvatar)}\n" +
            $"  Duration: {duration}\n" +
            $"  Applied changes: {changes.Count}\n" +
            $"{report.ToString().TrimEnd()}"
        );

        int sessionRevision;
        List<TemporaryUpgradeChange> changesToRestore;

        if (changes.Count > 0)
        {
            // Returns the revision this run must still hold when it ends and the changes it is to
            // restore.
            sessionRevision = BeginOrExtendTemporaryUpgradeSession(
                sessionKey,
                changes,
                out changesToRestore
            );
        }
        else
        {
            // With nothing newly applied, this run can only extend an existing session; if there
            // is none it ends.
            if (!TryExtendTemporaryUpgradeSession(
                    sessionKey,
                    out sessionRevision,
                    out changesToRestore))
            {
                yield break;
            }

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    $"Temporary upgrade boon duration extended without applying new changes:\n" +
                    $"  Effect: {effectName}\n" +
                    $"  Trigger ID: {triggerId}\n" +
                    $"  Target: {FormatTemporaryUpgradeTarget(playerAvatar)}\n" +
                    $"  Active restore changes: {changesToRestore.Count}"
                );
            }
        }

        // With nothing to restore there is nothing to wait for.
        if (changesToRestore.Count == 0)
            yield break;

        // Measured in Time.time seconds: starting at 100 with a duration of 30, the restore
        // happens at 130.
        float endTime = Time.time + duration;
        // Every change of the session carries its end, so a restore that re-applies a remaining
        // boon can run that boon's timed runtime effects for the time it has left.
        lock (TemporaryUpgradeLock)
        {
            foreach (TemporaryUpgradeChange change in changesToRestore)
                change.EndTime = endTime;
        }
        bool endedEarly = false;
        bool lifecycleReset = false;
        // A later mismatch of this generation means the player-effect lifecycle was reset while
        // the boon ran.
        int localPlayerGenerationAtStart = RtiPlayerEffectLifecycle.CaptureLocalPlayerGeneration();

        // Death and lifecycle reset break out to an early restore, while losing the session
        // revision ends the run without restoring.
        while (Time.time < endTime)
        {
            if (RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(playerAvatar))
            {
                endedEarly = true;
                break;
            }

            if (!RtiPlayerEffectLifecycle.IsLocalPlayerGenerationCurrent(
                    localPlayerGenerationAtStart))
            {
                lifecycleReset = true;
                break;
            }

            // A newer revision means another run now owns the restore of this session.
            if (!IsTemporaryUpgradeSessionCurrent(sessionKey, sessionRevision))
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        $"Temporary upgrade restore skipped because a newer matching effect is active.\n" +
                        $"  Effect: {effectName}\n" +
                        $"  Trigger ID: {triggerId}\n" +
                        $"  Target: {FormatTemporaryUpgradeTarget(playerAvatar)}"
                    );
                }

                yield break;
            }

            yield return null;
        }

        // Checked again after the loop, including after early breaks, so only the run holding the
        // current revision restores.
        if (!IsTemporaryUpgradeSessionCurrent(sessionKey, sessionRevision))
        {
            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    $"Temporary upgrade restore skipped because a newer matching effect is active.\n" +
                    $"  Effect: {effectName}\n" +
                    $"  Trigger ID: {triggerId}\n" +
                    $"  Target: {FormatTemporaryUpgradeTarget(playerAvatar)}"
                );
            }

            yield break;
        }

        var restoreReport = new StringBuilder();
        if (endedEarly)
        {
            restoreReport.AppendLine("  - Effect ended early because the target player died.");
        }
        if (lifecycleReset)
        {
            restoreReport.AppendLine("  - Effect ended early because the player-effect lifecycle was reset.");
        }
        // The session is marked complete for this revision, then the recorded changes are restored
        // and noted in the report.
        CompleteTemporaryUpgradeSession(sessionKey, sessionRevision);
        RestoreTemporaryUpgradeStack(playerAvatar, changesToRestore, restoreReport);

        // The overlay end and status entry removal are keyed by effect key and trigger id.
        ShowTemporaryUpgradeStatusOverlayEnd(effectKey);
        RtiStatusEffectsManager.HideEffect(effectKey, triggerId);

        Plugin.Log.LogInfo(
            $"RTI temporary upgrade boon restore completed:\n" +
            $"  Effect: {effectName}\n" +
            $"  User: {user}\n" +
            $"  Trigger ID: {triggerId}\n" +
            $"  Target: {FormatTemporaryUpgradeTarget(playerAvatar)}\n" +
            $"{restoreReport.ToString().TrimEnd()}"
        );
    }
}
