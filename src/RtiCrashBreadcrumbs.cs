/*
 * Keeps a line-per-record log of sessions, trigger requests and results, heartbeats, Unity errors
 * and unhandled exceptions in a file under the BepInEx root. Any thread formats a sanitized line
 * and queues it. One background thread drains the bounded queue in batches, flushing to the OS
 * every 200 ms and to disk at once for critical stages. Initialize must run first and Shutdown
 * last. Tick, called regularly, writes heartbeats, refreshes the cached snapshot and closes quiet
 * Unity log groups. Trigger and event progress is shared under StateLock and appears in heartbeats
 * and SESSION_END.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// High-resolution crash-survivable breadcrumbs. A previous-write, append-only channel flushes entries
    /// independently of successful trigger completion, and a bounded heartbeat ties the last known stage and
    /// configuration to hang/native-like failures after process death.
    /// </summary>
    internal static class RtiCrashBreadcrumbs
    {
        /// <summary>
        /// The live log and its single rotated predecessor both sit in the BepInEx root folder.
        /// RotateIfNeeded moves the live file onto the previous name and deletes any older previous
        /// file, so at most two of these files exist.
        /// </summary>
        private const string CurrentFileName = "RTI-CrashBreadcrumbs.log";
        private const string PreviousFileName = "RTI-CrashBreadcrumbs.previous.log";
        /// <summary>
        /// Rotation threshold of 5 × 1024 × 1024 = 5,242,880 bytes. Only RotateIfNeeded compares
        /// against it, during Initialize, so a long session keeps appending past this size until
        /// the next start.
        /// </summary>
        private const long MaximumFileBytes = 5L * 1024L * 1024L;
        /// <summary>
        /// Minimum spacing between HEARTBEAT records, measured in Time.realtimeSinceStartup, so it
        /// keeps counting while the game's timeScale is zero.
        /// </summary>
        private const float HeartbeatIntervalSeconds = 5.0f;
        /// <summary>
        /// How many retired triggers RemoveActiveTrigger keeps in RecentTriggers; adding a
        /// seventeenth dequeues the oldest.
        /// </summary>
        private const int MaximumRecentTriggers = 16;
        /// <summary>
        /// Character caps passed to Sanitize. The main-thread snapshot is cut at 12000 characters,
        /// and the details field and environment summary at 5000, each followed by a truncation
        /// marker when cut.
        /// </summary>
        private const int MaximumSnapshotLength = 12000;
        private const int MaximumDetailLength = 5000;
        /// <summary>
        /// Unity log deduplication timing. A still-repeating error gets a summary at most every 5
        /// seconds. A group that has been silent for 5 seconds is closed by Tick and forgotten, so
        /// its next occurrence is logged in full again.
        /// </summary>
        private const double UnityLogRepeatSummaryIntervalSeconds = 5.0;
        private const double UnityLogQuietPeriodSeconds = 5.0;
        /// <summary>
        /// Caps on the condition and stack copied into repeat-summary records;
        /// LimitUnityLogSummaryValue applies them before Sanitize sees the text.
        /// </summary>
        private const int MaximumUnityLogSummaryConditionLength = 1200;
        private const int MaximumUnityLogSummaryStackLength = 1800;
        /// <summary>
        /// Queue admission limits used by EnqueueWrite. Ordinary records are refused once 2048 are
        /// pending. Records whose stage ShouldForcePhysicalFlush marks as critical may use 256 more
        /// slots, up to 2304, so session boundaries and crash records still get in while routine
        /// traffic is being dropped.
        /// </summary>
        private const int MaximumPendingWriteRecords = 2048;
        private const int ReservedCriticalWriteRecords = 256;
        /// <summary>
        /// The writer thread writes at most 256 records per hold of FileLock before it re-checks
        /// its flush rules, so the lock is not held for a whole backlog.
        /// </summary>
        private const int MaximumWriterBatchRecords = 256;
        /// <summary>
        /// Longest time an ordinary record may sit in the StreamWriter buffer before the writer
        /// thread hands it to the OS. The next constant is how long StopWriterThread waits for the
        /// thread to finish draining.
        /// </summary>
        private const int WriterFlushIntervalMilliseconds = 200;
        private const int WriterShutdownJoinMilliseconds = 3000;

        /// <summary>
        /// The append stream and the UTF-8 writer on top of it. OpenWriter creates them and
        /// CloseWriter tears them down together. They are used under FileLock, except for the
        /// OpenWriter call in Initialize, which runs before the writer thread starts.
        /// </summary>
        private static FileStream fileStream;
        private static StreamWriter writer;
        /// <summary>
        /// Background thread running WriterLoop. writerRunning is volatile because StopWriterThread
        /// clears it from another thread while the loop re-reads it on every pass.
        /// </summary>
        private static Thread writerThread;
        private static volatile bool writerRunning;
        /// <summary>
        /// Records admitted by EnqueueWrite but not yet dequeued by the writer, changed only
        /// through Interlocked calls, so producers on several threads and the writer agree on the
        /// count.
        /// </summary>
        private static int pendingWriteCount;
        /// <summary>
        /// Records refused by EnqueueWrite since the writer last reported drops. The writer swaps
        /// this back to zero and writes one BREADCRUMB_QUEUE_DROPPED line with the count.
        /// </summary>
        private static long droppedWriteCount;
        /// <summary>
        /// initialized gates every public entry point; shutdownRecorded lets Shutdown write
        /// SESSION_END only once per session.
        /// </summary>
        private static bool initialized;
        private static bool shutdownRecorded;
        /// <summary>
        /// Heartbeat schedule in realtimeSinceStartup seconds. Both are zero after Initialize, so
        /// the first Tick writes a heartbeat at once and reports a gap of 0.
        /// </summary>
        private static float nextHeartbeatRealtime;
        private static float lastHeartbeatRealtime;
        /// <summary>
        /// Record counter shared by all threads, raised with Interlocked.Increment in
        /// BuildRecordLine and reset by Initialize, so SESSION_START is always seq=1 in a new
        /// session.
        /// </summary>
        private static long sequence;

        /// <summary>
        /// Path of the live log; it is empty until Initialize has run.
        /// </summary>
        public static string FilePath
        {
            get
            {
                return currentFilePath;
            }
        }

        /// <summary>
        /// Starts a session, or does nothing while one is active. It resets counters and queues,
        /// takes a fresh session id, checks whether the last session in the live file ended
        /// cleanly, rotates and opens the file, starts the writer, hooks the exception and Unity
        /// log events, and writes SESSION_START. Calling it again after Shutdown starts a new
        /// session in the same file.
        /// </summary>
        public static void Initialize(string version)
        {
            if (initialized)
            {
                return;
            }

            pluginVersion = string.IsNullOrWhiteSpace(version) ? "unknown" : version.Trim();
            sessionId = Guid.NewGuid().ToString("N");
            shutdownRecorded = false;
            nextHeartbeatRealtime = 0.0f;
            lastHeartbeatRealtime = 0.0f;
            sequence = 0L;
            // Leftovers from an earlier session are discarded so that the counter and the queue
            // both start from zero and agree.
            Interlocked.Exchange(ref pendingWriteCount, 0);
            Interlocked.Exchange(ref droppedWriteCount, 0L);
            BreadcrumbWriteItem ignored;
            while (PendingWrites.TryDequeue(out ignored))
            {
            }
            lock (UnityLogLock)
            {
                ActiveUnityLogSuppressions.Clear();
            }

            currentFilePath = Path.Combine(Paths.BepInExRootPath, CurrentFileName);
            previousFilePath = Path.Combine(Paths.BepInExRootPath, PreviousFileName);
            bool previousSessionClean = true;
            string previousTail = "";

            try
            {
                // The clean-session check reads the live file before RotateIfNeeded can move it
                // away, so it looks at the file the last session wrote to.
                previousSessionClean = WasPreviousSessionClean(currentFilePath, out previousTail);
                RotateIfNeeded();
                OpenWriter();
                // initialized must be true before RefreshMainThreadSnapshot and the first
                // WriteRecord, because both return at once otherwise; moving this line below them
                // would lose SESSION_START.
                initialized = true;
                StartWriterThread();
                // The elapsedMs field of every record counts from here.
                SessionStopwatch.Restart();
                RefreshMainThreadSnapshot();

                // The handlers are attached only after the writer is running, so a crash reported
                // from here on has a file and a thread to go to. logMessageReceivedThreaded fires
                // on whichever thread logged, so its handler works under UnityLogLock.
                AppDomain.CurrentDomain.UnhandledException += HandleUnhandledException;
                TaskScheduler.UnobservedTaskException += HandleUnobservedTaskException;
                Application.logMessageReceivedThreaded += HandleUnityLogMessage;

                // SESSION_START carries the verdict on the previous session together with its last
                // line, the main clue after a crash or hang. Its stage name forces a disk flush.
                WriteRecord(
                    "SESSION_START",
                    "",
                    "",
                    "",
                    "",
                    "previousSessionClean=" + previousSessionClean
                    + "; previousTail=" + previousTail
                    + "; environment=" + BuildSessionEnvironmentSummary(),
                    true);
            }
            catch
            {
                // A failure anywhere in setup leaves the class disabled. The writer thread is
                // stopped without a disk flush and the file is closed, so later calls return
                // early.
                initialized = false;
                StopWriterThread(false);
                CloseWriter();
            }
        }

        /// <summary>
        /// Writes the current configuration: mode flags, spawn handling choices, the protected
        /// distance with up to three decimals in invariant culture, the kill switch state and the
        /// enabled event commands sorted case-insensitively. If reading any setting throws, a
        /// CONFIGURATION_SNAPSHOT_FAILED record with the exception text is written instead.
        /// </summary>
        public static void RecordConfigurationSnapshot()
        {
            if (!initialized)
            {
                return;
            }

            try
            {
                List<string> enabledCommands = new List<string>();
                foreach (EventDefinition definition in EventRegistry.Events)
                {
                    if (definition == null || !definition.Enabled)
                    {
                        continue;
                    }

                    enabledCommands.Add(definition.Command);
                }
                enabledCommands.Sort(StringComparer.OrdinalIgnoreCase);

                string details =
                    "multipleStreamerMode=" + GetConfigValue(Plugin.MultipleStreamerMode, false)
                    + "; easyMode=" + GetConfigValue(Plugin.EasyMode, false)
                    + "; enemyHandling=" + GetDropdownValue(Plugin.EnemySpawnHandling)
                    + "; defaultEventHandling=" + GetDropdownValue(Plugin.DefaultEventSpawnHandling)
                    + "; defaultBoonHandling=" + GetDropdownValue(Plugin.DefaultBoonSpawnHandling)
                    + "; protectedAllPlayersDistance=" + GetConfigValue(Plugin.ProtectedAllPlayersDistance, 0.0f).ToString("0.###", CultureInfo.InvariantCulture)
                    + "; globalKillSwitch=" + TriggerSafetyManager.IsGlobalTriggerKillSwitchActive()
                    + "; enabledEvents=" + string.Join(",", enabledCommands.ToArray());

                WriteRecord("CONFIGURATION_SNAPSHOT", "", "", "", "", details, true);
            }
            catch (Exception exception)
            {
                WriteRecord("CONFIGURATION_SNAPSHOT_FAILED", "", "", "", "", exception.ToString(), true);
            }
        }

        /// <summary>
        /// Periodic hook. It first closes Unity log groups that have gone quiet, then, at most once
        /// per heartbeat interval, refreshes the cached snapshot and writes a HEARTBEAT with the
        /// gap since the last one and the tracked state. Example: a last heartbeat at 100.0 s and
        /// now at 105.2 s gives heartbeatGapSeconds=5.200 and the next one due at 110.2 s; a gap
        /// far above 5 points to a stalled caller.
        /// </summary>
        public static void Tick()
        {
            if (!initialized)
            {
                return;
            }

            FlushUnityLogSuppressionIfQuiet();

            float now;
            try
            {
                // If reading the clock throws, this call ends without a heartbeat and the schedule
                // is left unchanged.
                now = Time.realtimeSinceStartup;
            }
            catch
            {
                return;
            }

            if (now < nextHeartbeatRealtime)
            {
                return;
            }

            float gapSeconds = lastHeartbeatRealtime <= 0.0f ? 0.0f : now - lastHeartbeatRealtime;
            lastHeartbeatRealtime = now;
            nextHeartbeatRealtime = now + HeartbeatIntervalSeconds;
            RefreshMainThreadSnapshot();
            WriteRecord(
                "HEARTBEAT",
                "",
                "",
                "",
                "",
                "heartbeatGapSeconds=" + gapSeconds.ToString("0.000", CultureInfo.InvariantCulture)
                + "; " + BuildTrackedStateSummary(),
                true);
        }

        /// <summary>
        /// Writes a record with no trigger identity. The force argument only decides whether the
        /// cached snapshot is appended; admission priority and the disk flush still come from the
        /// stage name in ShouldForcePhysicalFlush.
        /// </summary>
        public static void MarkSessionEvent(string stage, string details, bool force = false)
        {
            WriteRecord(stage, "", "", "", "", details, force);
        }

        /// <summary>
        /// Records a stage for an incoming request and updates the request's tracked state, so
        /// heartbeats show the last stage it reached. A null request is still logged, with
        /// request=null in the details, but changes no tracking.
        /// </summary>
        public static void MarkRequest(string stage, TriggerRequest request, string details = "", bool includeSnapshot = false)
        {
            if (!initialized)
            {
                return;
            }

            if (request == null)
            {
                WriteRecord(stage, "", "", "", "", "request=null; " + details, includeSnapshot);
                return;
            }

            TrackRequestStage(request.TriggerId, request.Effect, "", "", stage);
            WriteRecord(
                stage,
                request.TriggerId,
                request.Effect,
                "",
                "",
                BuildRequestDetails(request, details),
                includeSnapshot);
        }

        /// <summary>
        /// Logs the rejection with a snapshot, then moves the trigger from the active set to the
        /// recent list with outcome rejected. For a null request the id is empty, so
        /// RemoveActiveTrigger returns without recording anything.
        /// </summary>
        public static void RejectRequest(string stage, TriggerRequest request, string details)
        {
            if (!initialized)
            {
                return;
            }

            MarkRequest(stage, request, details, true);
            RemoveActiveTrigger(
                request == null ? "" : request.TriggerId,
                request == null ? "" : request.Effect,
                "",
                "rejected");
        }

        /// <summary>
        /// Works like MarkRequest for a result, which also carries the selected name and command.
        /// Non-blank values overwrite what tracking held; blank ones leave earlier values in place.
        /// </summary>
        public static void MarkResult(string stage, TriggerResult result, string details = "", bool force = false)
        {
            if (!initialized)
            {
                return;
            }

            if (result == null)
            {
                WriteRecord(stage, "", "", "", "", "result=null; " + details, force);
                return;
            }

            TrackRequestStage(result.TriggerId, result.Effect, result.SelectedName, result.SelectedCommand, stage);
            WriteRecord(
                stage,
                result.TriggerId,
                result.Effect,
                result.SelectedName,
                result.SelectedCommand,
                BuildResultDetails(result, details),
                force);
        }

        /// <summary>
        /// Logs the final stage with a snapshot and retires the trigger. The outcome comes from the
        /// stage name first: a stage containing FAILED, in any case, gives failed, one containing
        /// SKIPPED gives skipped, and anything else uses result.Status. Example:
        /// MAIN_THREAD_EVENT_SKIPPED yields skipped whatever the status says. With a null result
        /// the outcome stays completed, but the empty id means nothing is retired.
        /// </summary>
        public static void CompleteResult(string stage, TriggerResult result, string details)
        {
            if (!initialized)
            {
                return;
            }

            MarkResult(stage, result, details, true);
            string outcome = "completed";
            if (result != null)
            {
                if (stage.IndexOf("FAILED", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    outcome = "failed";
                }
                else if (stage.IndexOf("SKIPPED", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    outcome = "skipped";
                }
                else
                {
                    outcome = result.Status;
                }
            }

            RemoveActiveTrigger(
                result == null ? "" : result.TriggerId,
                result == null ? "" : result.Effect,
                result == null ? "" : result.SelectedCommand,
                outcome);
        }

        /// <summary>
        /// Appends the exception text, or exception=null, after the details, logs it with a
        /// snapshot and retires the trigger as failed. A null result only produces the record.
        /// </summary>
        public static void FailResult(string stage, TriggerResult result, Exception exception, string details = "")
        {
            if (!initialized)
            {
                return;
            }

            string exceptionText = exception == null ? "exception=null" : exception.ToString();
            if (result == null)
            {
                WriteRecord(stage, "", "", "", "", details + "; " + exceptionText, true);
                return;
            }

            MarkResult(stage, result, details + "; " + exceptionText, true);
            RemoveActiveTrigger(result.TriggerId, result.Effect, result.SelectedCommand, "failed");
        }

        /// <summary>
        /// Sets the trigger for the calling thread only, because currentTrigger is thread-static.
        /// MarkCurrent, the Unity log handler and the exception handlers running on that thread
        /// attribute their records to it until ClearCurrentTrigger runs on the same thread.
        /// </summary>
        public static void BeginCurrentTrigger(TriggerResult result)
        {
            if (!initialized)
            {
                return;
            }

            currentTrigger = result;
            MarkResult("MAIN_THREAD_CONTEXT_SET", result, "managedThread=" + Thread.CurrentThread.ManagedThreadId, true);
        }

        public static void ClearCurrentTrigger()
        {
            currentTrigger = null;
        }

        /// <summary>
        /// Records a stage against the calling thread's current trigger, or with
        /// currentTrigger=null in the details when none is set on this thread.
        /// </summary>
        public static void MarkCurrent(string stage, string details = "", bool includeSnapshot = false)
        {
            if (!initialized)
            {
                return;
            }

            TriggerResult result = currentTrigger;
            if (result == null)
            {
                WriteRecord(stage, "", "", "", "", "currentTrigger=null; " + details, includeSnapshot);
                return;
            }
            MarkResult(stage, result, details, includeSnapshot);
        }

        /// <summary>
        /// Logs the resolved event's spawn settings next to the global event handling and protected
        /// distance in force, with numbers to three decimals in invariant culture and a snapshot
        /// attached. Nothing is written if either argument is null.
        /// </summary>
        public static void RecordEventDefinition(TriggerResult result, EventDefinition eventDefinition)
        {
            if (!initialized)
            {
                return;
            }

            if (result == null || eventDefinition == null)
            {
                return;
            }

            string details =
                "spawnKind=" + eventDefinition.SpawnKind
                + "; enabled=" + eventDefinition.Enabled
                + "; asset=" + eventDefinition.AssetName
                + "; spawnAttempts=" + eventDefinition.SpawnAttempts
                + "; radius=" + eventDefinition.Radius.ToString("0.###", CultureInfo.InvariantCulture)
                + "; duration=" + eventDefinition.Duration.ToString("0.###", CultureInfo.InvariantCulture)
                + "; grabbable=" + eventDefinition.Grabbable
                + "; equippable=" + eventDefinition.Equippable
                + "; handling=" + eventDefinition.MultiplayerHandling
                + "; protectedAllPlayers=" + eventDefinition.ProtectedAllPlayersHandling
                + "; globalDefaultEventHandling=" + GetDropdownValue(Plugin.DefaultEventSpawnHandling)
                + "; protectedDistance=" + GetConfigValue(Plugin.ProtectedAllPlayersDistance, 0.0f).ToString("0.###", CultureInfo.InvariantCulture);
            MarkResult("EVENT_DEFINITION_RESOLVED", result, details, true);
        }

        /// <summary>
        /// Tracks a running event keyed by trigger id and replaces any earlier entry for that id. A
        /// negative duration counts as 0, and the expiry is at least one second after now: a 0 s
        /// event is listed for 1 s, a 12.5 s event for 12.5 s. Expired entries are pruned by
        /// BuildTrackedStateSummary, not here.
        /// </summary>
        public static void RegisterActiveEvent(TriggerResult result, EventDefinition eventDefinition)
        {
            if (!initialized)
            {
                return;
            }

            if (result == null || eventDefinition == null || string.IsNullOrWhiteSpace(result.TriggerId))
            {
                return;
            }

            float duration = Mathf.Max(0.0f, eventDefinition.Duration);
            DateTime now = DateTime.UtcNow;
            lock (StateLock)
            {
                ActiveEvents[result.TriggerId] = new ActiveEventState
                {
                    TriggerId = result.TriggerId,
                    Name = eventDefinition.Name,
                    Command = eventDefinition.Command,
                    StartedUtc = now,
                    ExpiresUtc = now.AddSeconds(Math.Max(1.0f, duration))
                };
            }

            MarkResult(
                "ACTIVE_EVENT_REGISTERED",
                result,
                "duration=" + duration.ToString("0.###", CultureInfo.InvariantCulture)
                + "; expectedExpiryUtc=" + now.AddSeconds(Math.Max(1.0f, duration)).ToString("o"),
                false);
        }

        /// <summary>
        /// Writes a network-stage record with the given identity, with nulls turned into empty
        /// fields. Unlike MarkResult it leaves trigger tracking untouched.
        /// </summary>
        public static void RecordNetwork(string stage, string triggerId, string effect, string selectedCommand, string details, bool includeSnapshot = false)
        {
            WriteRecord(stage, triggerId ?? "", effect ?? "", "", selectedCommand ?? "", details, includeSnapshot);
        }

        /// <summary>
        /// Rebuilds the cached snapshot that records with includeSnapshot attach. Records written
        /// between refreshes reuse the last cached text instead of reading game state themselves.
        /// If building it throws, a short snapshotFailed text is stored instead.
        /// </summary>
        public static void RefreshMainThreadSnapshot()
        {
            if (!initialized)
            {
                return;
            }

            try
            {
                cachedMainThreadSnapshot = BuildMainThreadSnapshot();
            }
            catch (Exception exception)
            {
                cachedMainThreadSnapshot = "snapshotFailed=" + Sanitize(exception.Message, 500);
            }
        }

        /// <summary>
        /// Ends the session once. Pending Unity log repeat counts are written first so they land
        /// before SESSION_END, which is forced to disk. The writer is then stopped and drained, the
        /// handlers detached and the file closed. Afterwards initialized is false and every entry
        /// point returns early until Initialize runs again.
        /// </summary>
        public static void Shutdown(string reason)
        {
            if (!initialized || shutdownRecorded)
            {
                return;
            }

            FlushPendingUnityLogSuppression("session_shutdown");
            shutdownRecorded = true;
            WriteRecord(
                "SESSION_END",
                "",
                "",
                "",
                "",
                "reason=" + reason + "; " + BuildTrackedStateSummary(),
                true);
            StopWriterThread(true);
            try
            {
                AppDomain.CurrentDomain.UnhandledException -= HandleUnhandledException;
                TaskScheduler.UnobservedTaskException -= HandleUnobservedTaskException;
                Application.logMessageReceivedThreaded -= HandleUnityLogMessage;
            }
            catch
            {
            }
            CloseWriter();
            initialized = false;
            SessionStopwatch.Stop();
        }

        /// <summary>
        /// Creates the tracked entry the first time a trigger id is seen, with StartedUtc as the
        /// origin for its age, and overwrites stage and update time on every call. Blank ids are
        /// ignored. Keys compare case-insensitively, so ids differing only in case share one entry.
        /// </summary>
        private static void TrackRequestStage(string triggerId, string effect, string selectedName, string selectedCommand, string stage)
        {
            if (string.IsNullOrWhiteSpace(triggerId))
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            lock (StateLock)
            {
                TriggerState state;
                if (!ActiveTriggers.TryGetValue(triggerId, out state))
                {
                    state = new TriggerState
                    {
                        TriggerId = triggerId,
                        Effect = effect ?? "",
                        StartedUtc = now
                    };
                    ActiveTriggers[triggerId] = state;
                }

                if (!string.IsNullOrWhiteSpace(effect))
                {
                    state.Effect = effect;
                }
                if (!string.IsNullOrWhiteSpace(selectedName))
                {
                    state.SelectedName = selectedName;
                }
                if (!string.IsNullOrWhiteSpace(selectedCommand))
                {
                    state.SelectedCommand = selectedCommand;
                }
                state.Stage = stage ?? "";
                state.UpdatedUtc = now;
            }
        }

        /// <summary>
        /// Moves a trigger to the recent list. Blank effect or command arguments fall back to what
        /// tracking held. A recent entry is added even when the id was never tracked. The queue is
        /// trimmed to 16, oldest first.
        /// </summary>
        private static void RemoveActiveTrigger(string triggerId, string effect, string selectedCommand, string outcome)
        {
            if (string.IsNullOrWhiteSpace(triggerId))
            {
                return;
            }

            lock (StateLock)
            {
                TriggerState state;
                if (ActiveTriggers.TryGetValue(triggerId, out state))
                {
                    if (string.IsNullOrWhiteSpace(effect))
                    {
                        effect = state.Effect;
                    }
                    if (string.IsNullOrWhiteSpace(selectedCommand))
                    {
                        selectedCommand = state.SelectedCommand;
                    }
                }

                ActiveTriggers.Remove(triggerId);
                RecentTriggers.Enqueue(new RecentTriggerState
                {
                    TriggerId = triggerId,
                    Effect = effect ?? "",
                    SelectedCommand = selectedCommand ?? "",
                    Outcome = outcome ?? "",
                    CompletedUtc = DateTime.UtcNow
                });
                while (RecentTriggers.Count > MaximumRecentTriggers)
                {
                    RecentTriggers.Dequeue();
                }
            }
        }

        /// <summary>
        /// Builds the state text used by heartbeats, snapshots and SESSION_END. It looks like
        /// activeTriggers=1[id:effect:command:stage:age=2.5]; activeEvents=0[]; recent=..., with
        /// recent completion times as HH:mm:ss.fff taken from UTC values. As a side effect it drops
        /// expired events.
        /// </summary>
        private static string BuildTrackedStateSummary()
        {
            DateTime now = DateTime.UtcNow;
            List<string> active = new List<string>();
            List<string> events = new List<string>();
            List<string> recent = new List<string>();

            lock (StateLock)
            {
                List<string> expiredEventIds = new List<string>();
                foreach (KeyValuePair<string, ActiveEventState> pair in ActiveEvents)
                {
                    ActiveEventState state = pair.Value;
                    if (state == null || state.ExpiresUtc <= now)
                    {
                        expiredEventIds.Add(pair.Key);
                        continue;
                    }
                    events.Add(state.TriggerId + ":" + state.Command + ":remaining=" + Math.Max(0.0, (state.ExpiresUtc - now).TotalSeconds).ToString("0.0", CultureInfo.InvariantCulture));
                }
                // Expired ids are collected during the loop and removed afterwards, because a
                // Dictionary cannot be changed while it is being enumerated.
                foreach (string expiredId in expiredEventIds)
                {
                    ActiveEvents.Remove(expiredId);
                }

                foreach (KeyValuePair<string, TriggerState> pair in ActiveTriggers)
                {
                    TriggerState state = pair.Value;
                    if (state == null)
                    {
                        continue;
                    }
                    active.Add(state.TriggerId + ":" + state.Effect + ":" + state.SelectedCommand + ":" + state.Stage + ":age=" + Math.Max(0.0, (now - state.StartedUtc).TotalSeconds).ToString("0.0", CultureInfo.InvariantCulture));
                }

                foreach (RecentTriggerState state in RecentTriggers)
                {
                    if (state == null)
                    {
                        continue;
                    }
                    recent.Add(state.TriggerId + ":" + state.Effect + ":" + state.SelectedCommand + ":" + state.Outcome + ":" + state.CompletedUtc.ToString("HH:mm:ss.fff"));
                }
            }

            return "activeTriggers=" + active.Count.ToString() + "[" + string.Join(",", active.ToArray()) + "]"
                + "; activeEvents=" + events.Count.ToString() + "[" + string.Join(",", events.ToArray()) + "]"
                + "; recent=" + recent.Count.ToString() + "[" + string.Join(",", recent.ToArray()) + "]";
        }

        /// <summary>
        /// Collects frame and time, scene, playability, Photon state, queue sizes, players, memory
        /// and tracked state into one line. Each source sits in its own try, so a throw in one
        /// section appends an error field while the rest still appears. The whole text is capped at
        /// 12000 characters.
        /// </summary>
        private static string BuildMainThreadSnapshot()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("frame=");
            builder.Append(Time.frameCount);
            builder.Append("; realtime=");
            builder.Append(Time.realtimeSinceStartup.ToString("0.000", CultureInfo.InvariantCulture));
            builder.Append("; timeScale=");
            builder.Append(Time.timeScale.ToString("0.###", CultureInfo.InvariantCulture));

            try
            {
                Scene scene = SceneManager.GetActiveScene();
                builder.Append("; scene=");
                builder.Append(scene.name);
                builder.Append("#");
                builder.Append(scene.buildIndex);
                builder.Append("; sceneLoaded=");
                builder.Append(scene.isLoaded);
            }
            catch (Exception exception)
            {
                builder.Append("; sceneError=");
                builder.Append(exception.Message);
            }

            try
            {
                string playableReport;
                string playabilityState;
                bool playable = RtiPlayableLevelGate.TryGetSnapshot(out playabilityState, out playableReport);
                builder.Append("; playable=");
                builder.Append(playable);
                builder.Append("; playableReport=");
                builder.Append(Sanitize(playableReport, 800));
            }
            catch (Exception exception)
            {
                builder.Append("; playableError=");
                builder.Append(exception.Message);
            }

            try
            {
                builder.Append("; multiplayer=");
                builder.Append(SemiFunc.IsMultiplayer());
                builder.Append("; hostOrSingleplayer=");
                builder.Append(SemiFunc.IsMasterClientOrSingleplayer());
                builder.Append("; photonConnected=");
                builder.Append(PhotonNetwork.IsConnected);
                builder.Append("; photonReady=");
                builder.Append(PhotonNetwork.IsConnectedAndReady);
                builder.Append("; photonInRoom=");
                builder.Append(PhotonNetwork.InRoom);
                builder.Append("; localActor=");
                // Zero stands in for a missing local player, master or room, so the line keeps its
                // shape outside a room.
                builder.Append(PhotonNetwork.LocalPlayer == null ? 0 : PhotonNetwork.LocalPlayer.ActorNumber);
                builder.Append("; masterActor=");
                builder.Append(PhotonNetwork.MasterClient == null ? 0 : PhotonNetwork.MasterClient.ActorNumber);
                builder.Append("; roomPlayers=");
                builder.Append(PhotonNetwork.CurrentRoom == null ? 0 : PhotonNetwork.CurrentRoom.PlayerCount);
                builder.Append("; ping=");
                // The ping is only asked for while connected; otherwise 0 is written.
                builder.Append(PhotonNetwork.IsConnected ? PhotonNetwork.GetPing() : 0);
            }
            catch (Exception exception)
            {
                builder.Append("; photonError=");
                builder.Append(exception.Message);
            }

            builder.Append("; triggerQueue=");
            builder.Append(Plugin.TriggerQueueCountForDiagnostics);
            builder.Append("; incomingHttpQueue=");
            builder.Append(Plugin.IncomingHttpTriggerQueueCountForDiagnostics);

            try
            {
                List<RtiTargetPlayerInfo> players = RtiTargetPlayerResolver.GetAllPlayers();
                List<string> summaries = new List<string>();
                foreach (RtiTargetPlayerInfo player in players)
                {
                    if (player == null)
                    {
                        continue;
                    }
                    summaries.Add(player.ActorNumber.ToString() + ":" + player.PlayerName + ":view=" + player.ViewId + ":dead=" + player.IsDead + ":local=" + player.IsLocal + ":host=" + player.IsHost + ":pos=" + FormatVector(player.Position));
                    // At most 12 players are described, while the count printed before the
                    // brackets is the full list size, e.g. players=14[ followed by 12 entries.
                    if (summaries.Count >= 12)
                    {
                        break;
                    }
                }
                builder.Append("; players=");
                builder.Append(players.Count);
                builder.Append("[");
                builder.Append(string.Join(",", summaries.ToArray()));
                builder.Append("]");
            }
            catch (Exception exception)
            {
                builder.Append("; playersError=");
                builder.Append(exception.Message);
            }

            try
            {
                // The Process object is disposed after use. Memory figures are bytes divided by
                // 1048576.0, so 536870912 bytes prints as 512.0. gcCollections lists the counts
                // for generations 0, 1 and 2 in that order.
                using (Process process = Process.GetCurrentProcess())
                {
                    builder.Append("; gcMB=");
                    builder.Append((GC.GetTotalMemory(false) / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture));
                    builder.Append("; workingSetMB=");
                    builder.Append((process.WorkingSet64 / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture));
                    builder.Append("; privateMB=");
                    builder.Append((process.PrivateMemorySize64 / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture));
                    builder.Append("; processThreads=");
                    builder.Append(process.Threads.Count);
                    builder.Append("; gcCollections=");
                    builder.Append(GC.CollectionCount(0));
                    builder.Append(",");
                    builder.Append(GC.CollectionCount(1));
                    builder.Append(",");
                    builder.Append(GC.CollectionCount(2));
                }
            }
            catch (Exception exception)
            {
                builder.Append("; memoryError=");
                builder.Append(exception.Message);
            }

            builder.Append("; ");
            builder.Append(BuildTrackedStateSummary());
            return Sanitize(builder.ToString(), MaximumSnapshotLength);
        }

        /// <summary>
        /// Facts about the run that are written once in SESSION_START. processId is 0 when the
        /// process cannot be queried, and the text is capped at 5000 characters.
        /// </summary>
        private static string BuildSessionEnvironmentSummary()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("pluginVersion=");
            builder.Append(pluginVersion);
            builder.Append("; gameVersion=");
            builder.Append(Application.version);
            builder.Append("; unityVersion=");
            builder.Append(Application.unityVersion);
            builder.Append("; os=");
            builder.Append(SystemInfo.operatingSystem);
            builder.Append("; systemMemoryMB=");
            builder.Append(SystemInfo.systemMemorySize);
            builder.Append("; graphics=");
            builder.Append(SystemInfo.graphicsDeviceName);
            builder.Append("; graphicsMemoryMB=");
            builder.Append(SystemInfo.graphicsMemorySize);
            builder.Append("; processor=");
            builder.Append(SystemInfo.processorType);
            builder.Append("; processorCount=");
            builder.Append(SystemInfo.processorCount);
            builder.Append("; runtime=");
            builder.Append(Environment.Version);
            builder.Append("; processId=");
            try
            {
                using (Process process = Process.GetCurrentProcess())
                {
                    builder.Append(process.Id);
                }
            }
            catch
            {
                builder.Append(0);
            }
            builder.Append("; loadedPlugins=");
            builder.Append(BuildLoadedPluginSummary());
            return Sanitize(builder.ToString(), MaximumDetailLength);
        }

        /// <summary>
        /// Lists every loaded BepInEx plugin as GUID@version, sorted case-insensitively. A missing
        /// version leaves GUID@ with nothing after it, and any failure returns unavailable:
        /// followed by the message.
        /// </summary>
        private static string BuildLoadedPluginSummary()
        {
            try
            {
                List<string> pluginIds = new List<string>();
                foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                {
                    if (info == null || info.Metadata == null)
                    {
                        continue;
                    }
                    pluginIds.Add(info.Metadata.GUID + "@" + info.Metadata.Version?.ToString());
                }
                pluginIds.Sort(StringComparer.OrdinalIgnoreCase);
                return string.Join(",", pluginIds.ToArray());
            }
            catch (Exception exception)
            {
                return "unavailable:" + exception.Message;
            }
        }

        /// <summary>
        /// Callers have already ruled out a null request. The caller's extra text goes last, after
        /// the fixed fields, and ReceivedAt uses round-trip format.
        /// </summary>
        private static string BuildRequestDetails(TriggerRequest request, string extra)
        {
            return "user=" + request.User
                + "; source=" + request.Source
                + "; kind=" + request.TriggerKind
                + "; chatUserId=" + request.ChatUserId
                + "; bits=" + request.BitsAmount
                + "; gifts=" + request.GiftCount
                + "; raidViewers=" + request.RaidViewers
                + "; subTier=" + request.SubTier
                + "; originActor=" + request.OriginActorNumber
                + "; originPlayer=" + request.OriginPlayerName
                + "; receivedFromNetwork=" + request.ReceivedFromNetwork
                + "; receivedAtLocal=" + request.ReceivedAt.ToString("o")
                + "; " + extra;
        }

        /// <summary>
        /// Same layout as BuildRequestDetails for a result. Callers have already ruled out null,
        /// and extra text goes last.
        /// </summary>
        private static string BuildResultDetails(TriggerResult result, string extra)
        {
            return "status=" + result.Status
                + "; resultType=" + result.ResultType
                + "; user=" + result.User
                + "; source=" + result.Source
                + "; kind=" + result.TriggerKind
                + "; originActor=" + result.OriginActorNumber
                + "; originPlayer=" + result.OriginPlayerName
                + "; receivedFromNetwork=" + result.ReceivedFromNetwork
                + "; spawnAttempts=" + result.SpawnAttempts
                + "; dangerLevel=" + result.DangerLevel
                + "; suppressMessage=" + result.SuppressIndividualMessage
                + "; message=" + result.Message
                + "; " + extra;
        }

        /// <summary>
        /// Every record passes through here. includeSnapshot only adds the cached snapshot field;
        /// whether the record gets priority admission and a disk flush is decided separately from
        /// the stage name.
        /// </summary>
        private static void WriteRecord(
            string stage,
            string triggerId,
            string effect,
            string selectedName,
            string selectedCommand,
            string details,
            bool includeSnapshot)
        {
            if (!initialized)
            {
                return;
            }

            string line = BuildRecordLine(stage, triggerId, effect, selectedName, selectedCommand, details, includeSnapshot);
            EnqueueWrite(line, ShouldForcePhysicalFlush(stage));
        }

        /// <summary>
        /// Formats one pipe-separated line of key=value fields. Every variable field goes through
        /// Sanitize, which turns '|' into '/' and line breaks into a literal \n, so each record
        /// stays on one line and a search for |stage=SESSION_START| can only match a real stage
        /// field. Sequence numbers are taken when the line is built, so lines from different
        /// threads can reach the file slightly out of seq order.
        /// </summary>
        private static string BuildRecordLine(
            string stage,
            string triggerId,
            string effect,
            string selectedName,
            string selectedCommand,
            string details,
            bool includeSnapshot)
        {
            long recordSequence = Interlocked.Increment(ref sequence);
            Thread currentThread = Thread.CurrentThread;
            return "utc=" + DateTime.UtcNow.ToString("o")
                + "|local=" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz")
                + "|seq=" + recordSequence
                + "|session=" + sessionId
                + "|elapsedMs=" + SessionStopwatch.ElapsedMilliseconds
                + "|stage=" + Sanitize(stage, 120)
                + "|trigger=" + Sanitize(triggerId, 160)
                + "|effect=" + Sanitize(effect, 160)
                + "|selectedName=" + Sanitize(selectedName, 200)
                + "|selectedCommand=" + Sanitize(selectedCommand, 200)
                + "|threadId=" + currentThread.ManagedThreadId
                + "|threadName=" + Sanitize(currentThread.Name ?? "", 120)
                + "|details=" + Sanitize(details, MaximumDetailLength)
                + (includeSnapshot ? "|snapshot=" + Sanitize(cachedMainThreadSnapshot, MaximumSnapshotLength) : "");
        }

        /// <summary>
        /// Admits a line to the writer queue within the size limits. The counter is raised first
        /// and lowered again on refusal, so checking and reserving a slot is one atomic step with
        /// no lock. Example: with 2048 pending, a HEARTBEAT is refused and counted as dropped,
        /// while a SESSION_END is still accepted until 2304 are pending. The signal wakes the
        /// writer if it is waiting.
        /// </summary>
        private static void EnqueueWrite(string line, bool forcePhysicalFlush)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            int queuedCount = Interlocked.Increment(ref pendingWriteCount);
            int maximum = forcePhysicalFlush
                ? MaximumPendingWriteRecords + ReservedCriticalWriteRecords
                : MaximumPendingWriteRecords;
            if (queuedCount > maximum)
            {
                Interlocked.Decrement(ref pendingWriteCount);
                Interlocked.Increment(ref droppedWriteCount);
                return;
            }

            PendingWrites.Enqueue(new BreadcrumbWriteItem
            {
                Line = line,
                ForcePhysicalFlush = forcePhysicalFlush
            });
            WriterSignal.Set();
        }

        /// <summary>
        /// Marks the stages that matter most after a crash: exact matches for session start and
        /// end, and case-insensitive substring matches for exception and main-thread execution
        /// milestones. These stages get the reserved queue slots and make the writer flush to disk
        /// as soon as it has written them.
        /// </summary>
        private static bool ShouldForcePhysicalFlush(string stage)
        {
            if (string.IsNullOrWhiteSpace(stage))
            {
                return false;
            }

            return string.Equals(stage, "SESSION_START", StringComparison.OrdinalIgnoreCase)
                || string.Equals(stage, "SESSION_END", StringComparison.OrdinalIgnoreCase)
                || stage.IndexOf("UNHANDLED_EXCEPTION", StringComparison.OrdinalIgnoreCase) >= 0
                || stage.IndexOf("WORKER_EXCEPTION", StringComparison.OrdinalIgnoreCase) >= 0
                || stage.IndexOf("MAIN_THREAD_EXECUTION_START", StringComparison.OrdinalIgnoreCase) >= 0
                || stage.IndexOf("EVENT_EXECUTION_CALL_START", StringComparison.OrdinalIgnoreCase) >= 0
                || stage.IndexOf("MAIN_THREAD_EVENT_COMPLETED", StringComparison.OrdinalIgnoreCase) >= 0
                || stage.IndexOf("MAIN_THREAD_BOON_COMPLETED", StringComparison.OrdinalIgnoreCase) >= 0
                || stage.IndexOf("MIMIC_CONFIGURED_EXPLOSION", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Does nothing if a writer thread is still alive. The thread is a background thread, so on
        /// its own it does not keep the process running at exit.
        /// </summary>
        private static void StartWriterThread()
        {
            if (writerThread != null && writerThread.IsAlive)
            {
                return;
            }

            writerRunning = true;
            writerThread = new Thread(WriterLoop)
            {
                IsBackground = true,
                Name = "RepoTwitchIntegration_BreadcrumbWriter"
            };
            writerThread.Start();
        }

        /// <summary>
        /// Clears the run flag and wakes the writer so it can drain and exit, then waits up to 3000
        /// ms. The join is skipped on the writer thread itself, which cannot wait for itself.
        /// Anything still queued afterwards, for example after a timed-out join, is written
        /// synchronously under FileLock.
        /// </summary>
        private static void StopWriterThread(bool forcePhysicalFlush)
        {
            writerRunning = false;
            WriterSignal.Set();

            Thread thread = writerThread;
            if (thread != null && thread.IsAlive && thread.ManagedThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                try
                {
                    thread.Join(WriterShutdownJoinMilliseconds);
                }
                catch
                {
                }
            }

            FlushPendingWritesSynchronously(forcePhysicalFlush);
            writerThread = null;
        }

        /// <summary>
        /// Runs until it has been told to stop and has nothing queued or unflushed, so a stop
        /// request does not leave admitted records behind. With nothing pending it waits up to 100
        /// ms for the signal, which also lets the 200 ms flush timer fire for buffered lines. Each
        /// pass holds FileLock, reopens the file if it is closed and writes up to 256 records.
        /// </summary>
        private static void WriterLoop()
        {
            DateTime lastFlushUtc = DateTime.UtcNow;
            bool hasUnflushedWrite = false;

            while (writerRunning || Volatile.Read(ref pendingWriteCount) > 0 || hasUnflushedWrite)
            {
                if (Volatile.Read(ref pendingWriteCount) <= 0)
                {
                    WriterSignal.WaitOne(100);
                }

                bool forcePhysicalFlush = false;
                int drainedRecords = 0;

                lock (FileLock)
                {
                    try
                    {
                        if (writer == null || fileStream == null)
                        {
                            OpenWriter();
                        }

                        BreadcrumbWriteItem item;
                        while (drainedRecords < MaximumWriterBatchRecords && PendingWrites.TryDequeue(out item))
                        {
                            Interlocked.Decrement(ref pendingWriteCount);
                            if (item == null || string.IsNullOrWhiteSpace(item.Line))
                            {
                                continue;
                            }

                            if (writer != null)
                            {
                                writer.WriteLine(item.Line);
                            }
                            forcePhysicalFlush = forcePhysicalFlush || item.ForcePhysicalFlush;
                            hasUnflushedWrite = true;
                            drainedRecords++;
                        }

                        // A drop report goes straight to the file, not through the queue, so it
                        // cannot itself be refused; it still takes a sequence number.
                        long dropped = Interlocked.Exchange(ref droppedWriteCount, 0L);
                        if (dropped > 0 && writer != null)
                        {
                            writer.WriteLine(BuildRecordLine(
                                "BREADCRUMB_QUEUE_DROPPED",
                                "",
                                "",
                                "",
                                "",
                                "droppedLowPriorityRecords=" + dropped,
                                false));
                            hasUnflushedWrite = true;
                        }

                        DateTime now = DateTime.UtcNow;
                        // StreamWriter.Flush hands buffered text to the OS, and
                        // fileStream.Flush(true) also asks the OS to write it to disk. The first
                        // happens after a critical record, after 200 ms or when stopping; the
                        // second only after a critical record or when stopping. Example: three
                        // ordinary records written at 0 ms stay buffered until a pass at or after
                        // 200 ms.
                        bool flushInterval = (now - lastFlushUtc).TotalMilliseconds >= WriterFlushIntervalMilliseconds;
                        if (hasUnflushedWrite && (forcePhysicalFlush || flushInterval || !writerRunning))
                        {
                            if (writer != null)
                            {
                                writer.Flush();
                            }
                            if (forcePhysicalFlush || !writerRunning)
                            {
                                if (fileStream != null)
                                {
                                    fileStream.Flush(true);
                                }
                            }
                            hasUnflushedWrite = false;
                            lastFlushUtc = now;
                        }
                    }
                    catch
                    {
                        try
                        {
                            CloseWriter();
                            OpenWriter();
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // A final synchronous pass picks up anything queued between the last drain and the end
            // of the loop.
            FlushPendingWritesSynchronously(true);
        }

        /// <summary>
        /// Drains the whole queue on the calling thread under FileLock, with no batch limit, then
        /// reports drops and flushes. The disk flush happens when the caller asks for it or when
        /// any drained record was critical. Errors are swallowed, because this runs from shutdown
        /// and crash handlers.
        /// </summary>
        private static void FlushPendingWritesSynchronously(bool forcePhysicalFlush)
        {
            lock (FileLock)
            {
                try
                {
                    if (writer == null || fileStream == null)
                    {
                        OpenWriter();
                    }

                    BreadcrumbWriteItem item;
                    while (PendingWrites.TryDequeue(out item))
                    {
                        Interlocked.Decrement(ref pendingWriteCount);
                        if (item == null || string.IsNullOrWhiteSpace(item.Line))
                        {
                            continue;
                        }

                        if (writer != null)
                        {
                            writer.WriteLine(item.Line);
                        }
                        forcePhysicalFlush = forcePhysicalFlush || item.ForcePhysicalFlush;
                    }

                    long dropped = Interlocked.Exchange(ref droppedWriteCount, 0L);
                    if (dropped > 0 && writer != null)
                    {
                        writer.WriteLine(BuildRecordLine(
                            "BREADCRUMB_QUEUE_DROPPED",
                            "",
                            "",
                            "",
                            "",
                            "droppedLowPriorityRecords=" + dropped,
                            false));
                    }

                    if (writer != null)
                    {
                        writer.Flush();
                    }
                    if (forcePhysicalFlush && fileStream != null)
                    {
                        fileStream.Flush(true);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Deduplicates Unity errors, exceptions and asserts and ignores other log types. The first
        /// occurrence of a distinct message is written in full with a snapshot; repeats only raise
        /// counters. Example: the same error at 0, 1, 2, 3, 4 and 6 s writes one record at 0 s and,
        /// at 6 s, a repeat summary with suppressedSinceLastSummary=5. Attribution comes from the
        /// logging thread's current trigger, so messages from other threads carry an empty
        /// identity.
        /// </summary>
        private static void HandleUnityLogMessage(string condition, string stackTrace, LogType type)
        {
            if (!initialized)
            {
                return;
            }

            if (type != LogType.Error
                && type != LogType.Exception
                && type != LogType.Assert)
            {
                return;
            }

            string safeCondition = condition ?? "";
            string safeStack = stackTrace ?? "";
            string baseSignature = BuildUnityLogSignature(type, safeCondition, safeStack);
            TriggerResult result = currentTrigger;
            string triggerId = result == null ? "" : result.TriggerId;
            string effect = result == null ? "" : result.Effect;
            string selectedName = result == null ? "" : result.SelectedName;
            string selectedCommand = result == null ? "" : result.SelectedCommand;
            DateTime now = DateTime.UtcNow;
            UnityLogSuppressionState summaryState = null;
            string stateKey = baseSignature;
            bool emitWarning = false;

            lock (UnityLogLock)
            {
                UnityLogSuppressionState existingState;
                string resolvedStateKey = ResolveUnityLogStateKey(baseSignature, type, safeCondition, safeStack, out existingState);
                stateKey = resolvedStateKey;
                if (existingState == null)
                {
                    ActiveUnityLogSuppressions[resolvedStateKey] = CreateUnityLogSuppressionState(
                        resolvedStateKey,
                        type,
                        safeCondition,
                        safeStack,
                        triggerId,
                        effect,
                        selectedName,
                        selectedCommand,
                        now);
                    emitWarning = true;
                }
                else
                {
                    existingState.LastUtc = now;
                    existingState.TotalOccurrences += 1;
                    existingState.TotalSuppressed += 1;
                    existingState.SuppressedSinceLastSummary += 1;
                    UpdateUnityLogAttribution(existingState, triggerId, effect, selectedName, selectedCommand);

                    // Summary timing counts from the creation of the group or its last summary,
                    // not from the last occurrence.
                    if ((now - existingState.LastSummaryUtc).TotalSeconds >= UnityLogRepeatSummaryIntervalSeconds)
                    {
                        // The state is copied under the lock and written after the lock is
                        // released, so WriteRecord works on a consistent copy without holding
                        // UnityLogLock.
                        summaryState = CloneUnityLogSuppressionState(existingState);
                        existingState.SuppressedSinceLastSummary = 0L;
                        existingState.LastSummaryUtc = now;
                    }
                }
            }

            if (summaryState != null)
            {
                WriteUnityLogSuppressionSummary(summaryState, "repeat_interval", now);
            }

            if (!emitWarning)
            {
                return;
            }

            WriteRecord(
                "UNITY_" + type.ToString().ToUpperInvariant(),
                triggerId,
                effect,
                selectedName,
                selectedCommand,
                "signature=" + stateKey + "; condition=" + safeCondition + "; stack=" + safeStack,
                true);
        }

        /// <summary>
        /// The caller must hold UnityLogLock. This finds the group for this exact message. If the
        /// signature key belongs to a different type, condition or stack, it tries
        /// base-collision-2, base-collision-3 and so on until it reaches a matching group or a free
        /// key. A free key comes back with a null state.
        /// </summary>
        private static string ResolveUnityLogStateKey(
            string baseSignature,
            LogType type,
            string condition,
            string stackTrace,
            out UnityLogSuppressionState state)
        {
            string candidateKey = baseSignature ?? "";
            int collisionNumber = 1;
            while (ActiveUnityLogSuppressions.TryGetValue(candidateKey, out state))
            {
                if (IsSameUnityLog(state, candidateKey, type, condition, stackTrace))
                {
                    return candidateKey;
                }

                collisionNumber += 1;
                candidateKey = baseSignature + "-collision-" + collisionNumber.ToString(CultureInfo.InvariantCulture);
            }

            state = null;
            return candidateKey;
        }

        /// <summary>
        /// A new group starts with one occurrence, nothing suppressed and LastSummaryUtc at
        /// creation time; its first and last attribution start out equal.
        /// </summary>
        private static UnityLogSuppressionState CreateUnityLogSuppressionState(
            string signature,
            LogType type,
            string condition,
            string stackTrace,
            string triggerId,
            string effect,
            string selectedName,
            string selectedCommand,
            DateTime now)
        {
            return new UnityLogSuppressionState
            {
                Signature = signature ?? "",
                Type = type,
                Condition = condition ?? "",
                StackTrace = stackTrace ?? "",
                FirstTriggerId = triggerId ?? "",
                FirstEffect = effect ?? "",
                FirstSelectedName = selectedName ?? "",
                FirstSelectedCommand = selectedCommand ?? "",
                LastTriggerId = triggerId ?? "",
                LastEffect = effect ?? "",
                LastSelectedName = selectedName ?? "",
                LastSelectedCommand = selectedCommand ?? "",
                FirstUtc = now,
                LastUtc = now,
                LastSummaryUtc = now,
                TotalOccurrences = 1L,
                TotalSuppressed = 0L,
                SuppressedSinceLastSummary = 0L
            };
        }

        /// <summary>
        /// Ordinal comparison of every identifying field. The stored signature equals the
        /// dictionary key the group is kept under.
        /// </summary>
        private static bool IsSameUnityLog(UnityLogSuppressionState state, string signature, LogType type, string condition, string stackTrace)
        {
            return state != null
                && state.Type == type
                && string.Equals(state.Signature, signature, StringComparison.Ordinal)
                && string.Equals(state.Condition, condition, StringComparison.Ordinal)
                && string.Equals(state.StackTrace, stackTrace, StringComparison.Ordinal);
        }

        /// <summary>
        /// Only non-blank values overwrite the last attribution, so a repeat from a thread with no
        /// current trigger keeps the previous identity.
        /// </summary>
        private static void UpdateUnityLogAttribution(
            UnityLogSuppressionState state,
            string triggerId,
            string effect,
            string selectedName,
            string selectedCommand)
        {
            if (state == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(triggerId))
            {
                state.LastTriggerId = triggerId;
            }
            if (!string.IsNullOrWhiteSpace(effect))
            {
                state.LastEffect = effect;
            }
            if (!string.IsNullOrWhiteSpace(selectedName))
            {
                state.LastSelectedName = selectedName;
            }
            if (!string.IsNullOrWhiteSpace(selectedCommand))
            {
                state.LastSelectedCommand = selectedCommand;
            }
        }

        /// <summary>
        /// Field-by-field copy that lets summaries be written outside UnityLogLock.
        /// </summary>
        private static UnityLogSuppressionState CloneUnityLogSuppressionState(UnityLogSuppressionState state)
        {
            return new UnityLogSuppressionState
            {
                Signature = state.Signature,
                Type = state.Type,
                Condition = state.Condition,
                StackTrace = state.StackTrace,
                FirstTriggerId = state.FirstTriggerId,
                FirstEffect = state.FirstEffect,
                FirstSelectedName = state.FirstSelectedName,
                FirstSelectedCommand = state.FirstSelectedCommand,
                LastTriggerId = state.LastTriggerId,
                LastEffect = state.LastEffect,
                LastSelectedName = state.LastSelectedName,
                LastSelectedCommand = state.LastSelectedCommand,
                FirstUtc = state.FirstUtc,
                LastUtc = state.LastUtc,
                LastSummaryUtc = state.LastSummaryUtc,
                TotalOccurrences = state.TotalOccurrences,
                TotalSuppressed = state.TotalSuppressed,
                SuppressedSinceLastSummary = state.SuppressedSinceLastSummary
            };
        }

        /// <summary>
        /// Called from Tick. Every group with no occurrence for at least 5 s is removed, and a
        /// summary is written only if the group has repeats not yet reported. A removed group
        /// leaves no trace, so the same message arriving later is written in full again. Keys are
        /// gathered first and removed after the loop.
        /// </summary>
        private static void FlushUnityLogSuppressionIfQuiet()
        {
            DateTime now = DateTime.UtcNow;
            List<UnityLogSuppressionState> summaries = new List<UnityLogSuppressionState>();
            List<string> keysToRemove = new List<string>();

            lock (UnityLogLock)
            {
                foreach (KeyValuePair<string, UnityLogSuppressionState> pair in ActiveUnityLogSuppressions)
                {
                    UnityLogSuppressionState state = pair.Value;
                    if ((now - state.LastUtc).TotalSeconds < UnityLogQuietPeriodSeconds)
                    {
                        continue;
                    }

                    if (state.SuppressedSinceLastSummary > 0)
                    {
                        summaries.Add(CloneUnityLogSuppressionState(state));
                    }
                    keysToRemove.Add(pair.Key);
                }

                foreach (string key in keysToRemove)
                {
                    ActiveUnityLogSuppressions.Remove(key);
                }
            }

            foreach (UnityLogSuppressionState state in summaries)
            {
                WriteUnityLogSuppressionSummary(state, "quiet_period", now);
            }
        }

        /// <summary>
        /// Writes summaries for every group with unreported repeats and then clears all groups,
        /// whatever their age. It runs before SESSION_END and on an unhandled exception. A blank
        /// reason becomes forced_flush.
        /// </summary>
        private static void FlushPendingUnityLogSuppression(string reason)
        {
            DateTime now = DateTime.UtcNow;
            List<UnityLogSuppressionState> summaries = new List<UnityLogSuppressionState>();

            lock (UnityLogLock)
            {
                foreach (UnityLogSuppressionState state in ActiveUnityLogSuppressions.Values)
                {
                    if (state.SuppressedSinceLastSummary <= 0)
                    {
                        continue;
                    }
                    summaries.Add(CloneUnityLogSuppressionState(state));
                }

                ActiveUnityLogSuppressions.Clear();
            }

            string flushReason = string.IsNullOrWhiteSpace(reason) ? "forced_flush" : reason;
            foreach (UnityLogSuppressionState state in summaries)
            {
                WriteUnityLogSuppressionSummary(state, flushReason, now);
            }
        }

        /// <summary>
        /// Writes a repeat summary only when there are repeats since the last one. The record's
        /// identity prefers the most recent attribution and falls back to the first when that is
        /// blank. quietSeconds is the time since the last occurrence, never negative. The stage
        /// reads, for example, UNITY_ERROR_REPEAT_SUMMARY.
        /// </summary>
        private static void WriteUnityLogSuppressionSummary(UnityLogSuppressionState state, string reason, DateTime summaryUtc)
        {
            if (state == null || state.SuppressedSinceLastSummary <= 0)
            {
                return;
            }

            string triggerId = !string.IsNullOrWhiteSpace(state.LastTriggerId) ? state.LastTriggerId : state.FirstTriggerId;
            string effect = !string.IsNullOrWhiteSpace(state.LastEffect) ? state.LastEffect : state.FirstEffect;
            string selectedName = !string.IsNullOrWhiteSpace(state.LastSelectedName) ? state.LastSelectedName : state.FirstSelectedName;
            string selectedCommand = !string.IsNullOrWhiteSpace(state.LastSelectedCommand) ? state.LastSelectedCommand : state.FirstSelectedCommand;
            double quietSeconds = Math.Max(0.0, (summaryUtc - state.LastUtc).TotalSeconds);
            string details =
                "signature=" + state.Signature
                + "; reason=" + reason
                + "; suppressedSinceLastSummary=" + state.SuppressedSinceLastSummary
                + "; totalOccurrences=" + state.TotalOccurrences
                + "; totalSuppressed=" + state.TotalSuppressed
                + "; firstUtc=" + state.FirstUtc.ToString("o")
                + "; lastUtc=" + state.LastUtc.ToString("o")
                + "; quietSeconds=" + quietSeconds.ToString("0.000", CultureInfo.InvariantCulture)
                + "; firstTrigger=" + state.FirstTriggerId
                + "; firstEffect=" + state.FirstEffect
                + "; firstSelectedName=" + state.FirstSelectedName
                + "; firstSelectedCommand=" + state.FirstSelectedCommand
                + "; lastTrigger=" + state.LastTriggerId
                + "; lastEffect=" + state.LastEffect
                + "; lastSelectedName=" + state.LastSelectedName
                + "; lastSelectedCommand=" + state.LastSelectedCommand
                + "; condition=" + LimitUnityLogSummaryValue(state.Condition, MaximumUnityLogSummaryConditionLength)
                + "; stack=" + LimitUnityLogSummaryValue(state.StackTrace, MaximumUnityLogSummaryStackLength);

            WriteRecord(
                "UNITY_" + state.Type.ToString().ToUpperInvariant() + "_REPEAT_SUMMARY",
                triggerId,
                effect,
                selectedName,
                selectedCommand,
                details,
                true);
        }

        /// <summary>
        /// Example: a 1500-character condition with a limit of 1200 becomes its first 1200
        /// characters plus ...truncated; null becomes an empty string.
        /// </summary>
        private static string LimitUnityLogSummaryValue(string value, int maximumLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maximumLength)
            {
                return value ?? "";
            }

            return value.Substring(0, maximumLength) + "...truncated";
        }

        /// <summary>
        /// Builds the deduplication key from the type number, the condition length, the stack
        /// length and a 64-bit FNV-1a hash in 16 hex digits. For a 23-character condition and a
        /// 512-character stack this gives &lt;type&gt;-23-512-&lt;16 hex digits&gt;. Texts whose
        /// hashes still collide are told apart in ResolveUnityLogStateKey.
        /// </summary>
        private static string BuildUnityLogSignature(LogType type, string condition, string stackTrace)
        {
            ulong hash = 14695981039346656037UL;
            hash ^= (ulong)(int)type;
            hash *= 1099511628211UL;

            AddUnityLogSignatureValue(ref hash, condition);
            AddUnityLogSignatureValue(ref hash, stackTrace);

            int conditionLength = condition == null ? 0 : condition.Length;
            int stackLength = stackTrace == null ? 0 : stackTrace.Length;

            return ((int)type).ToString(CultureInfo.InvariantCulture)
                + "-"
                + conditionLength.ToString()
                + "-"
                + stackLength.ToString()
                + "-"
                + hash.ToString("X16", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Mixes each UTF-16 code unit into the hash, then one 0xFF terminator step. Because of the
        /// terminator, splitting the same characters differently between condition and stack, such
        /// as ab plus c versus a plus bc, gives different hashes. An empty or null value adds a
        /// single zero step.
        /// </summary>
        private static void AddUnityLogSignatureValue(ref ulong hash, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                hash ^= 0UL;
                hash *= 1099511628211UL;
                return;
            }

            for (int index = 0; index < value.Length; index += 1)
            {
                hash ^= (ulong)value[index];
                hash *= 1099511628211UL;
            }

            hash ^= 0xFFUL;
            hash *= 1099511628211UL;
        }

        /// <summary>
        /// Runs on the thread that threw, possibly just before the process ends. After writing the
        /// record it drains the queue on this thread with a disk flush instead of waiting for the
        /// writer thread. Pending Unity log counts are written first so they come before the
        /// exception record.
        /// </summary>
        private static void HandleUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            FlushPendingUnityLogSuppression("appdomain_unhandled_exception");
            WriteRecord(
                "APPDOMAIN_UNHANDLED_EXCEPTION",
                currentTrigger == null ? "" : currentTrigger.TriggerId,
                currentTrigger == null ? "" : currentTrigger.Effect,
                currentTrigger == null ? "" : currentTrigger.SelectedName,
                currentTrigger == null ? "" : currentTrigger.SelectedCommand,
                "isTerminating=" + args.IsTerminating + "; exception=" + (args.ExceptionObject == null ? "null" : args.ExceptionObject.ToString()),
                true);
            FlushPendingWritesSynchronously(true);
        }

        /// <summary>
        /// The stage name TASK_UNOBSERVED_EXCEPTION is not in the critical list, so this record
        /// uses ordinary admission and is left to the writer thread's 200 ms flush. The
        /// thread-static current trigger is read on whichever thread raises the event.
        /// </summary>
        private static void HandleUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs args)
        {
            WriteRecord(
                "TASK_UNOBSERVED_EXCEPTION",
                currentTrigger == null ? "" : currentTrigger.TriggerId,
                currentTrigger == null ? "" : currentTrigger.Effect,
                currentTrigger == null ? "" : currentTrigger.SelectedName,
                currentTrigger == null ? "" : currentTrigger.SelectedCommand,
                args.Exception == null ? "exception=null" : args.Exception.ToString(),
                true);
        }

        /// <summary>
        /// Judges the last session by the last SESSION_START and SESSION_END markers in the file.
        /// It is clean when there is no start at all or when the last end comes after the last
        /// start. Example: START, END, START with no later END means the previous run died or hung.
        /// A missing file counts as clean; a read failure counts as unclean, with the error as
        /// tail.
        /// </summary>
        private static bool WasPreviousSessionClean(string path, out string tail)
        {
            tail = "";
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return true;
            }

            try
            {
                string content = File.ReadAllText(path);
                int lastStart = content.LastIndexOf("|stage=SESSION_START|", StringComparison.Ordinal);
                int lastEnd = content.LastIndexOf("|stage=SESSION_END|", StringComparison.Ordinal);
                // The tail is the last non-empty line, capped at 1000 characters; it shows the
                // final stage reached before the previous run stopped.
                string[] lines = content.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length > 0)
                {
                    tail = Sanitize(lines[lines.Length - 1], 1000);
                }
                return lastStart < 0 || lastEnd > lastStart;
            }
            catch (Exception exception)
            {
                tail = "previousSessionCheckFailed=" + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// At or above the size limit the live file becomes the previous file, replacing any older
        /// one, and the next OpenWriter starts a fresh file. I/O errors are ignored, and logging
        /// then appends to whatever file is at the live path.
        /// </summary>
        private static void RotateIfNeeded()
        {
            try
            {
                if (!File.Exists(currentFilePath))
                {
                    return;
                }

                FileInfo info = new FileInfo(currentFilePath);
                if (info.Length < MaximumFileBytes)
                {
                    return;
                }

                CloseWriter();
                if (File.Exists(previousFilePath))
                {
                    File.Delete(previousFilePath);
                }
                File.Move(currentFilePath, previousFilePath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing while both objects exist. Otherwise it opens for append with
        /// FileShare.ReadWrite so the log can be read while the game runs, writes UTF-8 without a
        /// byte order mark and with \n line ends, and leaves the stream open when the writer is
        /// disposed, so CloseWriter can flush the stream to disk and dispose it separately.
        /// </summary>
        private static void OpenWriter()
        {
            if (writer != null && fileStream != null)
            {
                return;
            }

            string directory = Path.GetDirectoryName(currentFilePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
            FileStream stream = new FileStream(currentFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 4096, FileOptions.SequentialScan);
            StreamWriter streamWriter = new StreamWriter(stream, new UTF8Encoding(false), 4096, true);
            streamWriter.NewLine = "\n";
            fileStream = stream;
            writer = streamWriter;
        }

        /// <summary>
        /// Flushes to disk and disposes both objects, each step in its own try so one failure does
        /// not skip the rest, then nulls both so OpenWriter will recreate them. It takes FileLock
        /// itself; code that already holds it, such as WriterLoop's error path, re-enters the same
        /// monitor.
        /// </summary>
        private static void CloseWriter()
        {
            lock (FileLock)
            {
                try
                {
                    if (writer != null)
                    {
                        writer.Flush();
                    }
                }
                catch
                {
                }
                try
                {
                    if (fileStream != null)
                    {
                        fileStream.Flush(true);
                    }
                }
                catch
                {
                }
                try
                {
                    if (writer != null)
                    {
                        writer.Dispose();
                    }
                }
                catch
                {
                }
                try
                {
                    if (fileStream != null)
                    {
                        fileStream.Dispose();
                    }
                }
                catch
                {
                }
                writer = null;
                fileStream = null;
            }
        }

        /// <summary>
        /// Fits text onto one pipe-separated line. CR and LF each become a literal \n, so a CRLF
        /// pair gives two; '|' becomes '/'; other control characters except tab are dropped.
        /// Copying stops once the output reaches maximumLength, and ...truncated is added when the
        /// input was longer than the limit. Example: a|b followed by LF and c, with a limit of 100,
        /// becomes a/b\nc; null or empty gives an empty string.
        /// </summary>
        private static string Sanitize(string value, int maximumLength)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }

            StringBuilder builder = new StringBuilder(Math.Min(value.Length, maximumLength));
            foreach (char character in value)
            {
                if (builder.Length >= maximumLength)
                {
                    break;
                }
                if (character == '\r' || character == '\n')
                {
                    builder.Append("\\n");
                    continue;
                }
                if (character == '|')
                {
                    builder.Append('/');
                    continue;
                }
                if (char.IsControl(character) && character != '\t')
                {
                    continue;
                }
                builder.Append(character);
            }

            if (value.Length > maximumLength)
            {
                builder.Append("...truncated");
            }
            return builder.ToString();
        }

        /// <summary>
        /// Two decimals per axis in invariant culture, e.g. (1.50,0.00,-3.25), so no locale decimal
        /// comma mixes with the separators.
        /// </summary>
        private static string FormatVector(Vector3 value)
        {
            return "("
                + value.x.ToString("0.00", CultureInfo.InvariantCulture)
                + ","
                + value.y.ToString("0.00", CultureInfo.InvariantCulture)
                + ","
                + value.z.ToString("0.00", CultureInfo.InvariantCulture)
                + ")";
        }

        /// <summary>
        /// Returns the fallback when the entry was never bound, so snapshots can be built before
        /// configuration exists.
        /// </summary>
        private static T GetConfigValue<T>(ConfigEntry<T> entry, T fallback)
        {
            return entry == null ? fallback : entry.Value;
        }

        /// <summary>
        /// Gives unbound when no entry exists, and otherwise the enum value's name.
        /// </summary>
        private static string GetDropdownValue<TEnum>(RtiDropdownEnumConfig<TEnum> entry) where TEnum : struct, Enum
        {
            return entry == null ? "unbound" : entry.Value.ToString();
        }

        /// <summary>
        /// FileLock guards the writer and stream, StateLock the trigger and event collections, and
        /// UnityLogLock the log groups. No method here holds two different ones at once.
        /// </summary>
        private static readonly object FileLock = new object();
        private static readonly object StateLock = new object();
        private static readonly object UnityLogLock = new object();
        /// <summary>
        /// Keyed case-insensitively by trigger id. RecentTriggers is a plain Queue and is only
        /// touched under StateLock.
        /// </summary>
        private static readonly Dictionary<string, TriggerState> ActiveTriggers = new Dictionary<string, TriggerState>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, ActiveEventState> ActiveEvents = new Dictionary<string, ActiveEventState>(StringComparer.OrdinalIgnoreCase);
        private static readonly Queue<RecentTriggerState> RecentTriggers = new Queue<RecentTriggerState>();
        private static readonly ConcurrentQueue<BreadcrumbWriteItem> PendingWrites = new ConcurrentQueue<BreadcrumbWriteItem>();
        /// <summary>
        /// Each Set wakes one wait, and several Sets before a wait collapse into one wake-up. That
        /// is enough because the writer keeps draining without waiting while anything is pending.
        /// </summary>
        private static readonly AutoResetEvent WriterSignal = new AutoResetEvent(false);
        /// <summary>
        /// Unity log groups keyed by signature and compared ordinally, because keys are exact
        /// hashes.
        /// </summary>
        private static readonly Dictionary<string, UnityLogSuppressionState> ActiveUnityLogSuppressions = new Dictionary<string, UnityLogSuppressionState>(StringComparer.Ordinal);
        private static string sessionId = "";
        private static string pluginVersion = "";
        private static string currentFilePath = "";
        private static string previousFilePath = "";
        /// <summary>
        /// Placeholder text attached to records until the first successful
        /// RefreshMainThreadSnapshot.
        /// </summary>
        private static string cachedMainThreadSnapshot = "main-thread snapshot unavailable";
        /// <summary>
        /// Thread-static, so each thread sees its own value, which is null until
        /// BeginCurrentTrigger runs on that thread.
        /// </summary>
        [ThreadStatic]
        private static TriggerResult currentTrigger;

        /// <summary>
        /// Tracked progress of one trigger from its first recorded stage until RemoveActiveTrigger
        /// retires it.
        /// </summary>
        private sealed class TriggerState
        {
            public string TriggerId { get; set; } = "";
            public string Effect { get; set; } = "";
            public string SelectedName { get; set; } = "";
            public string SelectedCommand { get; set; } = "";
            public string Stage { get; set; } = "";
            public DateTime StartedUtc { get; set; }
            public DateTime UpdatedUtc { get; set; }
        }

        /// <summary>
        /// A running event, dropped from tracking once a state summary finds ExpiresUtc has passed.
        /// </summary>
        private sealed class ActiveEventState
        {
            public string TriggerId { get; set; } = "";
            public string Name { get; set; } = "";
            public string Command { get; set; } = "";
            public DateTime StartedUtc { get; set; }
            public DateTime ExpiresUtc { get; set; }
        }

        /// <summary>
        /// Outcome of a retired trigger, kept among the last 16.
        /// </summary>
        private sealed class RecentTriggerState
        {
            public string TriggerId { get; set; } = "";
            public string Effect { get; set; } = "";
            public string SelectedCommand { get; set; } = "";
            public string Outcome { get; set; } = "";
            public DateTime CompletedUtc { get; set; }
        }

        /// <summary>
        /// One deduplication group: identity fields, the first and latest trigger it was seen
        /// under, and three counters. TotalOccurrences counts every message including the first,
        /// TotalSuppressed counts the repeats, and SuppressedSinceLastSummary counts repeats not
        /// yet reported.
        /// </summary>
        private sealed class UnityLogSuppressionState
        {
            public string Signature { get; set; } = "";
            public LogType Type { get; set; }
            public string Condition { get; set; } = "";
            public string StackTrace { get; set; } = "";
            public string FirstTriggerId { get; set; } = "";
            public string FirstEffect { get; set; } = "";
            public string FirstSelectedName { get; set; } = "";
            public string FirstSelectedCommand { get; set; } = "";
            public string LastTriggerId { get; set; } = "";
            public string LastEffect { get; set; } = "";
            public string LastSelectedName { get; set; } = "";
            public string LastSelectedCommand { get; set; } = "";
            public DateTime FirstUtc { get; set; }
            public DateTime LastUtc { get; set; }
            public DateTime LastSummaryUtc { get; set; }
            public long TotalOccurrences { get; set; }
            public long TotalSuppressed { get; set; }
            public long SuppressedSinceLastSummary { get; set; }
        }

        /// <summary>
        /// A formatted line queued for the writer, plus the flag asking for a disk flush once it
        /// has been written.
        /// </summary>
        private sealed class BreadcrumbWriteItem
        {
            public string Line { get; set; } = "";
            public bool ForcePhysicalFlush { get; set; }
        }

        /// <summary>
        /// Measures elapsedMs since the last Initialize; Shutdown stops it.
        /// </summary>
        private static readonly Stopwatch SessionStopwatch = new Stopwatch();
    }
}
