/*
 * Runs the plugin's startup and shutdown and the path each trigger takes from arrival to
 * execution. Awake binds every config entry, applies Harmony patches, and starts a background
 * worker thread and an HTTP listener bound to 127.0.0.1. Triggers arrive through QueueTrigger or
 * over HTTP. HTTP requests are first parked in a second queue, then re-admitted through
 * QueueTrigger on the main thread. QueueTrigger either forwards a trigger to the host or admits it
 * into TriggerQueue after level, kill-switch, deduplication and capacity checks. The worker thread
 * dequeues each trigger, checks it again, runs TriggerRouter off the main thread, then hands the
 * result to the main thread to apply in the game.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Net;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Threading;
using UnityEngine;
using REPOLib.Modules;
using Photon.Pun;
using Photon.Realtime;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// BepInEx reads this attribute to identify and load the plugin. The two hard dependencies must
    /// be loaded first, while TwitchChatAPI is optional and only affects load order if it is
    /// present.
    /// </summary>
    [BepInPlugin(
        "dalvino.repo.twitchintegration",
        "REPO Twitch Integration",
        "1.3.15"
    )]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("nickklmao.menulib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("TwitchChatAPI", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned at the top of Awake. Static helpers that log before Awake has run would find it
        /// null.
        /// </summary>
        internal static ManualLogSource Log = null!;
        internal static ConfigFile ModConfig = null!;

        /// <summary>
        /// Every ConfigEntry field below starts as null! and is bound in Awake. Code that reads one
        /// before Awake finishes, or from a background thread racing startup, would see null. That
        /// is why some callers check ExtendedLogging for null first.
        /// </summary>
        internal static ConfigEntry<string> WebRequestKey = null!;
        internal static ConfigEntry<int> WebRequestPort = null!;
        internal static ConfigEntry<bool> ExtendedLogging = null!;
        internal static ConfigEntry<bool> CrashBreadcrumbFileEnabled = null!;
        internal static ConfigEntry<bool> EasyMode = null!;
        internal static ConfigEntry<bool> DebugTestCommandsEnabled = null!;
        internal static ConfigEntry<bool> MainMenuTwitchConnectionWarning = null!;

        internal static ConfigEntry<bool> EnemySpawnDespawned = null!;
        internal static ConfigEntry<bool> EnemiesRespawn = null!;
        internal static ConfigEntry<float> EnemyMinSpawnDistance = null!;
        internal static ConfigEntry<float> EnemyMaxSpawnDistance = null!;

        internal static ConfigEntry<bool> MessageEnabled = null!;
        internal static ConfigEntry<bool> RedeemsInactiveWarningEnabled = null!;
        internal static ConfigEntry<float> MessageDuration = null!;
        internal static ConfigEntry<int> MessageMaximumActive = null!;
        internal static ConfigEntry<float> MessageGroupedDuration = null!;
        internal static ConfigEntry<int> MessageFontSize = null!;
        internal static ConfigEntry<float> MessageTransparency = null!;
        internal static ConfigEntry<bool> MessageDetailedEnemySpawns = null!;
        /// <summary>
        /// Both message and status-icon placement use the same MessageLocationOption enum, so one
        /// dropdown vocabulary serves both HUD elements.
        /// </summary>
        internal static ConfigEntry<MessageLocationOption> MessageLocation = null!;
        internal static ConfigEntry<float> MessageMaxWidthPercent = null!;
        internal static ConfigEntry<float> MessagePadding = null!;

        internal static ConfigEntry<bool> DeathMessageEnabled = null!;
        internal static ConfigEntry<float> DeathMessageDuration = null!;
        internal static ConfigEntry<float> DeathMessageDelay = null!;
        internal static ConfigEntry<int> DeathMessageFontSize = null!;
        internal static ConfigEntry<float> DeathMessageAllyNotificationRange = null!;

        internal static ConfigEntry<bool> StatusEffectIconsEnabled = null!;
        internal static ConfigEntry<MessageLocationOption> StatusEffectIconsLocation = null!;
        internal static ConfigEntry<float> StatusEffectIconsPadding = null!;
        internal static ConfigEntry<int> StatusEffectIconsSize = null!;
        internal static ConfigEntry<float> StatusEffectIconsSpacing = null!;
        internal static ConfigEntry<int> StatusEffectIconsOpacity = null!;
        internal static ConfigEntry<float> StatusEffectIconsFlashStartSeconds = null!;

        internal static ConfigEntry<bool> EnemyNameplatesEnabled = null!;
        internal static ConfigEntry<bool> EnemyNameplateShowTwitchIcon = null!;
        internal static ConfigEntry<float> EnemyNameplateScaleMultiplier = null!;
        internal static ConfigEntry<float> EnemyNameplateVerticalOffset = null!;
        internal static ConfigEntry<float> EnemyNameplateBackgroundOpacity = null!;
        internal static ConfigEntry<float> EnemyNameplateViewRange = null!;
        internal static ConfigEntry<float> EnemyNameplateFadeRange = null!;
        internal static ConfigEntry<bool> EnemyNameplateGroupingEnabled = null!;
        internal static ConfigEntry<float> EnemyNameplateGroupingRange = null!;
        internal static ConfigEntry<float> EnemyNameplateGroupingSwitchCooldown = null!;
        internal static ConfigEntry<float> EnemyNameplateVisibilityFadeDuration = null!;

        internal static ConfigEntry<bool> MultipleStreamerMode = null!;
        /// <summary>
        /// These three use the dropdown wrapper rather than a plain ConfigEntry. Each is bound with
        /// an explicit list of allowed options: Enemy Spawn Handling omits AllPlayers, while the
        /// two default handling settings allow all three values.
        /// </summary>
        internal static RtiDropdownEnumConfig<EnemySpawnHandlingOption> EnemySpawnHandling = null!;
        internal static RtiDropdownEnumConfig<MultiplayerDefaultHandlingOption> DefaultEventSpawnHandling = null!;
        internal static RtiDropdownEnumConfig<MultiplayerDefaultHandlingOption> DefaultBoonSpawnHandling = null!;
        internal static ConfigEntry<float> ProtectedAllPlayersDistance = null!;

        internal static ConfigEntry<bool> DeadAllyScanMessageEnabled = null!;
        internal static ConfigEntry<float> DeadAllyScanMessageVerticalOffset = null!;
        internal static ConfigEntry<float> DeadAllyScanMessageScale = null!;

        /// <summary>
        /// Holds triggers that have passed local admission and are waiting for the worker thread.
        /// It is written by any thread that calls QueueTriggerLocallyCore and drained only by
        /// TriggerWorkerLoop.
        /// </summary>
        private static readonly ConcurrentQueue<TriggerRequest> TriggerQueue = new ConcurrentQueue<TriggerRequest>();
        /// <summary>
        /// Holds HTTP triggers accepted on thread-pool threads. FlushHttpTriggerQueueOnMainThread
        /// drains it on the main thread and re-submits each entry through QueueTrigger.
        /// </summary>
        private static readonly ConcurrentQueue<TriggerRequest> IncomingHttpTriggerQueue = new ConcurrentQueue<TriggerRequest>();
        /// <summary>
        /// Serialises the final check-then-enqueue steps against DiscardPendingLevelTriggers.
        /// Without it, a request could pass level validation, the queues could be cleared for a new
        /// level, and the stale request would then be enqueued after the clear.
        /// </summary>
        private static readonly object TriggerAdmissionLock = new object();
        /// <summary>
        /// Signalled by StopRuntime so a worker blocked in a global-cooldown wait wakes at once
        /// instead of sleeping out the full delay. StartTriggerWorker resets it before starting a
        /// new worker.
        /// </summary>
        private static readonly ManualResetEvent WorkerStop = new ManualResetEvent(false);
        private static Harmony harmony = null!;
        private static System.Net.HttpListener listener = null!;
        private static System.Threading.Thread listenerThread = null!;
        private static System.Threading.Thread workerThread = null!;
        /// <summary>
        /// Both flags are volatile because background threads poll them. The worker loop reads
        /// isRunning and ListenLoop reads listenerRunning. StopRuntime clears them from the main
        /// thread.
        /// </summary>
        private static volatile bool isRunning = false;
        private static volatile bool listenerRunning = false;
        /// <summary>
        /// Caps how many HTTP requests can be in HandleHttpRequest at once. TryAdmitHttpHandler
        /// also allows at most 64 admissions per one-second window.
        /// </summary>
        private const int MaximumHttpHandlers = 8;
        /// <summary>
        /// Incremented under HttpRateLock on admission but decremented with Interlocked outside the
        /// lock when a handler finishes. Reads inside the lock therefore use Volatile.Read.
        /// </summary>
        private static int activeHttpHandlers;
        /// <summary>
        /// Stopwatch timestamp marking the start of the current one-second admission window. Its
        /// initial zero means the first call always opens a fresh window.
        /// </summary>
        private static long httpWindowStarted;
        private static int httpWindowCount;
        private static readonly object HttpRateLock = new object();
        /// <summary>
        /// DateTime ticks before which further ingress warnings are suppressed. LogIngressRejection
        /// advances it with compare-and-swap.
        /// </summary>
        private static long nextIngressWarningTicks;

        /// <summary>
        /// Fixed-window rate limiter plus concurrency cap for the listener. A window lasts
        /// Stopwatch.Frequency ticks, which is one second. Example: the 64 requests admitted in a
        /// window all pass, and the 65th in the same second is refused even if handlers are free.
        /// Likewise, a ninth request is refused while eight handlers are still active, whatever the
        /// window count. Only admitted requests count toward the window, and every true return must
        /// be paired with exactly one decrement of activeHttpHandlers.
        /// </summary>
        private static bool TryAdmitHttpHandler()
        {
            lock (HttpRateLock)
            {
                long now = Stopwatch.GetTimestamp();
                // Once a full second has passed since the window opened, the count restarts from
                // zero at the current time rather than sliding.
                if (now - httpWindowStarted >= Stopwatch.Frequency)
                {
                    httpWindowStarted = now; httpWindowCount = 0;
                }
                if (httpWindowCount >= 64 || Volatile.Read(ref activeHttpHandlers) >= MaximumHttpHandlers)
                    return false;
                httpWindowCount++;
                Interlocked.Increment(ref activeHttpHandlers);
                return true;
            }
        }

        /// <summary>
        /// Throttles rejection warnings to at most one every five seconds, so a flood of bad
        /// requests cannot flood the log. Rejections within the quiet period are dropped, not
        /// counted.
        /// </summary>
        internal static void LogIngressRejection(string reason)
        {
            long now = DateTime.UtcNow.Ticks;
            long next = Interlocked.Read(ref nextIngressWarningTicks);
            // The compare-and-swap lets only the one thread that still sees the old deadline log
            // and move it five seconds ahead. Concurrent callers in the same instant lose the
            // exchange and stay silent.
            if (now < next || Interlocked.CompareExchange(ref nextIngressWarningTicks, now + TimeSpan.TicksPerSecond * 5, next) != next)
                return;
            Log.LogWarning(reason);
        }

        /// <summary>
        /// Shared gate run at every admission step and twice more in the worker. It fails when the
        /// runtime is stopped or quitting, when any text field exceeds its size cap, or when the
        /// request belongs to another level or authority. As a side effect it stamps an unstamped
        /// request with the current level generation and authority. reason is empty on success.
        /// </summary>
        private static bool ValidateTriggerAdmission(TriggerRequest request, out string reason)
        {
            reason = "";
            // Checked first so nothing is admitted while StopRuntime tears things down or after
            // quit begins. applicationIsQuitting is set before StopRuntime runs.
            if (!isRunning || applicationIsQuitting)
            {
                reason = "RTI trigger processing is stopped.";
                return false;
            }
            // The deduplicator's own validation is combined with the length caps. Identifier-like
            // fields are capped at 128 characters, effect and display name at 256, and the two
            // free-text fields at 8192. A null field counts as length 0.
            if (!RtiTwitchActivityDeduplicator.Validate(request) ||
                (request.QueueActivityId?.Length ?? 0) > 128 ||
                (request.QueueDisplayName?.Length ?? 0) > 256 ||
                (request.Effect?.Length ?? 0) > 256 ||
                (request.User?.Length ?? 0) > 128 ||
                (request.Source?.Length ?? 0) > 128 ||
                (request.TriggerKind?.Length ?? 0) > 128 ||
                (request.TriggerId?.Length ?? 0) > 128 ||
                (request.ChatUserId?.Length ?? 0) > 128 ||
                (request.MessageOnlyText?.Length ?? 0) > 8192 ||
                (request.TtsMessage?.Length ?? 0) > 8192)
            {
                reason = "RTI trigger fields exceeded the safety size limit.";
                return false;
            }
            // A generation of 0 marks a request not yet stamped. The first admission captures the
            // current level generation and authority actor, and every later check compares against
            // those captured values. For example, a request stamped at generation 5 fails once the
            // level changes to generation 6.
            if (request.LevelGeneration == 0)
            {
                request.LevelGeneration = RtiPlayerEffectLifecycle.CaptureLevelGeneration();
                request.AuthorityActorNumber = RtiNetworkManager.GetAuthorityActorNumber();
            }
            // A request stamped in an earlier level, or under a different authority actor after a
            // host change, is rejected here. This happens at admission and again when the worker
            // dequeues it.
            if (!RtiPlayerEffectLifecycle.IsLevelGenerationCurrent(request.LevelGeneration) ||
                request.AuthorityActorNumber != RtiNetworkManager.GetAuthorityActorNumber())
            {
                reason = "RTI trigger belongs to a previous level or authority.";
                return false;
            }
            return true;
        }
        /// <summary>
        /// Set only by OnApplicationQuit. It makes admission fail and lets OnDestroy tell a real
        /// quit apart from other destruction.
        /// </summary>
        private static bool applicationIsQuitting = false;
        /// <summary>
        /// Last config file write time already accounted for. Zero means no baseline yet, and the
        /// first poll seeds it without reloading.
        /// </summary>
        private static long lastObservedConfigWriteUtcTicks = 0L;
        private static float nextConfigFileCheckRealtime = 0f;
        private static readonly object ConfigReloadLock = new object();
        /// <summary>
        /// Guards against re-entrant reloads on the main thread. configReloadQueued is a separate
        /// 0/1 flag, changed with Interlocked, that keeps background threads from queueing more
        /// than one pending reload.
        /// </summary>
        private static bool configReloadInProgress = false;
        private static int configReloadQueued = 0;

        /// <summary>
        /// Reports whether a trigger with this activity key is waiting in the local TriggerQueue,
        /// using ordinal comparison, or is held by the concurrent event slots. Enumerating a
        /// ConcurrentQueue works on a snapshot, so concurrent enqueues do not break the loop.
        /// </summary>
        internal static bool HasPendingTwitchActivity(string key)
        {
            foreach (var request in TriggerQueue)
                if (string.Equals(request.TwitchActivityKey, key, StringComparison.Ordinal)) return true;
            return RtiConcurrentEventSlots.ContainsTwitchActivity(key);
        }

        /// <summary>
        /// Empties both pending queues under the admission lock. Because the enqueue paths also
        /// check and enqueue under this lock, no request validated before the discard can be added
        /// after it.
        /// </summary>
        internal static void DiscardPendingLevelTriggers()
        {
            lock (TriggerAdmissionLock)
            {
                while (TriggerQueue.TryDequeue(out _)) { }
                while (IncomingHttpTriggerQueue.TryDequeue(out _)) { }
            }
        }

        /// <summary>
        /// Diagnostic total of locally queued, paused-queue and concurrent-slot triggers. Each
        /// count is read separately, so the sum is approximate while other threads are active.
        /// </summary>
        internal static int TriggerQueueCountForDiagnostics => TriggerQueue.Count + RtiPausedTriggerQueue.Count + RtiConcurrentEventSlots.Count;
        internal static int IncomingHttpTriggerQueueCountForDiagnostics => IncomingHttpTriggerQueue.Count;

        /// <summary>
        /// Convenience overload for callers that do not need the response text.
        /// </summary>
        internal static bool QueueTrigger(TriggerRequest request)
        {
            return QueueTrigger(request, out _);
        }

        /// <summary>
        /// Main entry point for triggers from any thread. It attaches the activity scope,
        /// validates, assigns an ID if missing, and fills in local origin details. It then either
        /// forwards to the host or admits locally. On false, responseText holds the reason. On
        /// true, it holds whatever the forwarding or local path reported.
        /// </summary>
        internal static bool QueueTrigger(TriggerRequest request, out string responseText)
        {
            responseText = "";
            // The scope is attached before validation so the deduplicator's check inside
            // ValidateTriggerAdmission sees the attached activity data.
            if (request != null) RtiTwitchActivityScope.Attach(request);

            // Validation runs before the null check but is skipped for null, so a null request
            // falls through to the explicit null rejection below.
            if (request != null && !ValidateTriggerAdmission(request, out responseText))
            {
                LogIngressRejection(responseText);
                return false;
            }

            if (request == null)
            {
                responseText = "Trigger request was null.";
                return false;
            }

            // A blank TriggerId gets a 32-character hex GUID ("N" format, no dashes), so logs,
            // breadcrumbs and results can always correlate on an ID.
            if (string.IsNullOrWhiteSpace(request.TriggerId))
            {
                request.TriggerId = Guid.NewGuid().ToString("N");
            }

            RtiNetworkManager.PopulateMissingLocalOrigin(request);

            // Triggers that came from the network are never forwarded again, which prevents
            // ping-ponging between peers. For locally received triggers, the network manager
            // decides whether the host should run them.
            if (ShouldForwardTriggerRequestToHost(request))
            {
                return RtiNetworkManager.QueueTriggerRequestToHostOnMainThread(request, out responseText);
            }

            return QueueTriggerLocally(request, out responseText);
        }

        /// <summary>
        /// Local admission path, also usable directly for network-received requests. After
        /// validation, the deduplicator decides whether to run QueueTriggerLocallyCore, which it
        /// receives as a callback, and its answer is returned as-is.
        /// </summary>
        internal static bool QueueTriggerLocally(TriggerRequest request, out string responseText)
        {
            if (request == null)
            {
                responseText = "Trigger request was null.";
                return false;
            }

            if (!ValidateTriggerAdmission(request, out responseText)) return false;
            return RtiTwitchActivityDeduplicator.TryAdmit(request, QueueTriggerLocallyCore, out responseText);
        }

        /// <summary>
        /// Performs the actual local enqueue. Checks run in order: validation, paused-queue
        /// takeover, playable-level gate, kill switch, then validation and capacity under the
        /// admission lock. Each rejection leaves a breadcrumb or warning, and only the last step
        /// touches TriggerQueue.
        /// </summary>
        private static bool QueueTriggerLocallyCore(TriggerRequest request, out string responseText)
        {
            responseText = "";

            if (request != null && !ValidateTriggerAdmission(request, out responseText))
            {
                LogIngressRejection(responseText);
                return false;
            }

            if (request == null)
            {
                responseText = "Trigger request was null.";
                RtiCrashBreadcrumbs.MarkSessionEvent("QUEUE_REJECTED_NULL_REQUEST", responseText, true);
                return false;
            }

            if (string.IsNullOrWhiteSpace(request.TriggerId))
            {
                request.TriggerId = Guid.NewGuid().ToString("N");
            }

            // When the paused queue takes ownership of the request, its handled flag becomes the
            // result and the request never enters TriggerQueue. The worker later receives it
            // through RtiPausedTriggerQueue.TryTake.
            if (RtiPausedTriggerQueue.TryAdmit(request, out var handled, out responseText)) return handled;
            RtiCrashBreadcrumbs.MarkRequest(
                "QUEUE_LOCAL_VALIDATION_START",
                request,
                "triggerQueue=" + TriggerQueue.Count + "; incomingHttpQueue=" + IncomingHttpTriggerQueue.Count,
                true
            );

            // Triggers are refused unless the level gate reports a fully generated playable level.
            // The gate's reason text is appended to both the response and the warning so the
            // blocking state is visible.
            if (!RtiPlayableLevelGate.TryGetSnapshot(out _, out string playableLevelReason))
            {
                responseText = "Triggers are only accepted during a fully generated playable level. " + playableLevelReason;
                Log.LogWarning(
                    "Rejected trigger request outside a playable level:\n" +
                    "  User: " + request.User + "\n" +
                    "  Trigger ID: " + request.TriggerId + "\n" +
                    "  Effect: " + request.Effect + "\n" +
                    "  State: " + playableLevelReason
                );
                RtiCrashBreadcrumbs.RejectRequest("QUEUE_REJECTED_PLAYABLE_LEVEL", request, responseText);
                return false;
            }

            // The kill switch blocks every request except message-only ones, which can still show
            // text while effects are disabled.
            if (TriggerSafetyManager.IsGlobalTriggerKillSwitchActive() && !request.IsMessageOnlyRequest())
            {
                responseText = "Global trigger kill switch is enabled. Effect was not queued.";
                Log.LogWarning("Rejected trigger request because the global trigger kill switch is enabled: " + request.Effect);
                RtiCrashBreadcrumbs.RejectRequest("QUEUE_REJECTED_KILL_SWITCH", request, responseText);
                return false;
            }

            // Validation and the capacity check are repeated under the lock. The level or runtime
            // state may have changed since the earlier checks, and the count passed to CanQueue
            // must not move between the check and the enqueue.
            lock (TriggerAdmissionLock)
            {
                // The capacity limit counts both queues plus the occupied concurrent event slots.
                // Local and HTTP triggers therefore share one budget.
                if (!ValidateTriggerAdmission(request, out responseText) ||
                    !TriggerSafetyManager.CanQueue(TriggerQueue.Count + IncomingHttpTriggerQueue.Count + RtiConcurrentEventSlots.Count, out responseText))
                {
                    LogIngressRejection(responseText);
                    return false;
                }
                TriggerQueue.Enqueue(request);
            }
            Log.LogInfo(request.ToLogString());
            RtiCrashBreadcrumbs.MarkRequest(
                "QUEUED_LOCAL",
                request,
                "triggerQueueAfter=" + TriggerQueue.Count + "; incomingHttpQueue=" + IncomingHttpTriggerQueue.Count,
                true
            );
            responseText = "Queued effect: " + request.Effect;
            return true;
        }

        /// <summary>
        /// Admission path used by HandleHttpRequest on a thread-pool thread. It repeats the local
        /// checks but parks the request in IncomingHttpTriggerQueue instead of TriggerQueue. The
        /// main-thread flush later re-runs the whole QueueTrigger path, including forwarding and
        /// deduplication, so an accepted HTTP request can still be dropped at that point.
        /// </summary>
        internal static bool QueueHttpTrigger(TriggerRequest request, out string responseText)
        {
            // While the paused queue is enabled, HTTP triggers skip the main-thread hand-off and
            // go straight through QueueTrigger on the calling thread.
            if (RtiPausedTriggerQueue.Enabled)
                return QueueTrigger(request, out responseText);
            responseText = "";

            if (request != null && !ValidateTriggerAdmission(request, out responseText))
            {
                LogIngressRejection(responseText);
                return false;
            }

            if (request == null)
            {
                responseText = "Trigger request was null.";
                RtiCrashBreadcrumbs.MarkSessionEvent("HTTP_REJECTED_NULL_REQUEST", responseText, true);
                return false;
            }

            if (string.IsNullOrWhiteSpace(request.TriggerId))
            {
                request.TriggerId = Guid.NewGuid().ToString("N");
            }

            RtiCrashBreadcrumbs.MarkRequest(
                "HTTP_REQUEST_VALIDATION_START",
                request,
                "triggerQueue=" + TriggerQueue.Count + "; incomingHttpQueue=" + IncomingHttpTriggerQueue.Count,
                true
            );

            if (!RtiPlayableLevelGate.TryGetSnapshot(out _, out string playableLevelReason))
            {
                responseText = "Triggers are only accepted during a fully generated playable level. " + playableLevelReason;
                Log.LogWarning(
                    "Rejected HTTP trigger request outside a playable level:\n" +
                    "  User: " + request.User + "\n" +
                    "  Trigger ID: " + request.TriggerId + "\n" +
                    "  Effect: " + request.Effect + "\n" +
                    "  State: " + playableLevelReason
                );
                RtiCrashBreadcrumbs.RejectRequest("HTTP_REJECTED_PLAYABLE_LEVEL", request, responseText);
                return false;
            }

            // As on the local path, message-only requests pass the kill switch. Its wording says
            // not accepted rather than not queued because this step only parks the request for the
            // main thread.
            if (TriggerSafetyManager.IsGlobalTriggerKillSwitchActive() && !request.IsMessageOnlyRequest())
            {
                responseText = "Global trigger kill switch is enabled. Effect was not accepted.";
                Log.LogWarning(
                    "Rejected HTTP trigger request because the global trigger kill switch is enabled:\n" +
                    "  User: " + request.User + "\n" +
                    "  Trigger ID: " + request.TriggerId + "\n" +
                    "  Effect: " + request.Effect
                );
                RtiCrashBreadcrumbs.RejectRequest("HTTP_REJECTED_KILL_SWITCH", request, responseText);
                return false;
            }

            // Same locked recheck as the local path. The capacity check counts this request's own
            // queue, so parked HTTP triggers use the shared budget before they reach TriggerQueue.
            lock (TriggerAdmissionLock)
            {
                if (!ValidateTriggerAdmission(request, out responseText) ||
                    !TriggerSafetyManager.CanQueue(TriggerQueue.Count + IncomingHttpTriggerQueue.Count + RtiConcurrentEventSlots.Count, out responseText))
                {
                    LogIngressRejection(responseText);
                    return false;
                }
                IncomingHttpTriggerQueue.Enqueue(request);
            }

            Log.LogInfo(
                "Accepted HTTP trigger for main-thread queueing:\n" +
                "  User: " + request.User + "\n" +
                "  Trigger ID: " + request.TriggerId + "\n" +
                "  Effect: " + request.Effect + "\n" +
                "  Source: " + request.Source + "\n" +
                "  Trigger Kind: " + request.TriggerKind
            );
            RtiCrashBreadcrumbs.MarkRequest(
                "HTTP_ACCEPTED_FOR_MAIN_THREAD",
                request,
                "triggerQueue=" + TriggerQueue.Count + "; incomingHttpQueueAfter=" + IncomingHttpTriggerQueue.Count,
                true
            );
            responseText = "Accepted effect: " + request.Effect;
            return true;
        }

        /// <summary>
        /// Drains at most 20 parked HTTP triggers per call to bound main-thread work. Null entries
        /// still use up part of that budget. Each request goes through QueueTrigger, and a failure
        /// at that stage is only logged because the HTTP caller has already received its 202.
        /// </summary>
        internal static void FlushHttpTriggerQueueOnMainThread()
        {
            const int maxRequestsPerFrame = 20;
            int processed = 0;

            // The counter is checked before TryDequeue, so once 20 entries have been taken nothing
            // more is removed in this call and the rest waits for the next one.
            while (processed < maxRequestsPerFrame && IncomingHttpTriggerQueue.TryDequeue(out TriggerRequest request))
            {
                processed++;

                if (request == null)
                {
                    continue;
                }

                if (ExtendedLogging != null && ExtendedLogging.Value)
                {
                    Log.LogInfo(
                        "Processing HTTP trigger on main thread:\n" +
                        "  User: " + request.User + "\n" +
                        "  Trigger ID: " + request.TriggerId + "\n" +
                        "  Effect: " + request.Effect
                    );
                }

                if (!QueueTrigger(request, out string queueResponse))
                {
                    Log.LogWarning(
                        "HTTP trigger was accepted but could not be queued on main thread:\n" +
                        "  User: " + request.User + "\n" +
                        "  Trigger ID: " + request.TriggerId + "\n" +
                        "  Effect: " + request.Effect + "\n" +
                        "  Reason: " + queueResponse
                    );
                }
            }

            // The backlog notice appears only when the whole budget was used and entries remain,
            // and only with extended logging on.
            if (processed == maxRequestsPerFrame && IncomingHttpTriggerQueue.Count > 0 && ExtendedLogging != null && ExtendedLogging.Value)
            {
                Log.LogInfo(
                    "HTTP trigger queue still has pending requests after per-frame flush:\n" +
                    "  Remaining: " + IncomingHttpTriggerQueue.Count
                );
            }
        }

        /// <summary>
        /// Forwarding is considered only for non-null requests that arrived locally. The network
        /// manager decides the rest, for example whether this peer is a client of some host.
        /// </summary>
        private static bool ShouldForwardTriggerRequestToHost(TriggerRequest request)
        {
            if (request == null || request.ReceivedFromNetwork)
            {
                return false;
            }

            return RtiNetworkManager.ShouldForwardLocalTriggerToHost();
        }

        /// <summary>
        /// Startup order matters. The logger and config are captured first, and ordered saving is
        /// installed before any bind. The breadcrumb setting is bound and crash logging started
        /// before Harmony patches are applied. Legacy sections are migrated before the remaining
        /// binds. Config is saved and snapshotted before any thread or manager starts, and the HTTP
        /// listener starts last, once every setting it reads is bound.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            ModConfig = Config;
            // Installed before the first Bind so every entry bound afterwards is covered by the
            // ordered saving.
            ConfigFileOrderManager.InstallOrderedSaving(Config);

            CrashBreadcrumbFileEnabled = ConfigFileOrderManager.Bind(Config,
                "Global Options",
                "Crash Breadcrumb File",
                true,
                "If enabled, generates a durable RTI-CrashBreadcrumbs.log diagnostic file used for open-beta crash and bug reports. " +
                "Restart required."
            );

            // Read once at startup, which is why the setting's description says a restart is
            // required to change it.
            if (CrashBreadcrumbFileEnabled.Value)
            {
                RtiCrashBreadcrumbs.Initialize("1.3.15");
                RtiCrashBreadcrumbs.MarkSessionEvent("PLUGIN_AWAKE_START", "Plugin.Awake entered.", true);
                Log.LogInfo("RTI durable crash breadcrumb logging enabled: " + RtiCrashBreadcrumbs.FilePath);
            }
            else
            {
                Log.LogInfo("RTI durable crash breadcrumb logging disabled by Global Options > Crash Breadcrumb File.");
            }

            // PatchAll applies this assembly's attribute-based patches. The separate patcher then
            // adds its own patches on the same Harmony instance.
            harmony = new Harmony("dalvino.repo.twitchintegration");
            harmony.PatchAll();
            RtiHurtOtherCallerPatcher.PatchAll(harmony);
            Log.LogInfo("Harmony patches applied.");
            // After a migration rewrites legacy sections, Reload re-reads the file so the binds
            // that follow see the migrated values.
            if (ConfigFileOrderManager.MigrateLegacySections(Config)) Config.Reload();
            ExtendedLogging = ConfigFileOrderManager.Bind(Config,
                "Global Options",
                "Extended Logging",
                false,
                "Enables extra logging for debugging. Leave disabled unless you know what you're doing."
            );

            EasyMode = ConfigFileOrderManager.Bind(Config,
                "Global Options",
                "Easy Mode",
                false,
                "Host-authoritative. If enabled, spawns one random weapon that the party does not persistently own from the 'Soldier' boon's configured weapon list at the start of each level. Despawns when the level ends."
            );

            DebugTestCommandsEnabled = ConfigFileOrderManager.Bind(Config,
                "Global Options",
                "Debug Test Commands Enabled",
                false,
                "If enabled, debug console commands can be used. Only enable if testing events and triggers. Requires Restart."
            );

            MainMenuTwitchConnectionWarning = ConfigFileOrderManager.Bind(Config,
                "Global Options",
                "Main Menu Twitch Connection Warning",
                true,
                "If enabled, selecting Public Game, Private Game, or Singleplayer shows a Twitch API and RTI OAuth configuration confirmation before continuing."
            );

            // These managers bind their own config sections here, between the global options and
            // the web request options, so the sections are created in this order.
            RtiConcurrentEventSlots.BindConfigs(Config);
            RtiVanPlaqueManager.BindConfigs(Config);
            TriggerSafetyManager.BindConfigs(Config);

            // The port is read once when the listener starts, so changing it needs a restart. 7777
            // is the default when the file has no value.
            WebRequestPort = ConfigFileOrderManager.Bind(Config,
                "Web Request Config",
                "Web Request Port",
                7777,
                "The local port used for web request triggers. Restart is required after changing this setting."
            );

            // An empty key turns key checking off. HandleHttpRequest compares it against the key
            // query parameter with exact, case-sensitive string equality.
            WebRequestKey = ConfigFileOrderManager.Bind(Config,
                "Web Request Config",
                "Web Request Key",
                "",
                "Optional shared key for web requests. If blank, no key is required."
            );

            RepoTwitchTriggerOptions.BindTwitchIntegrationConfigs(Config);

            MultipleStreamerMode = ConfigFileOrderManager.Bind(Config,
                "Multiplayer Options",
                "Multiple Streamer Mode",
                true,
                "Host-authoritative. If enabled, any player recieving a trigger can affect the game. If disabled, only a host's trigger will affect the game."
            );

            EnemySpawnHandling = RtiDropdownEnumConfig<EnemySpawnHandlingOption>.Bind(Config,
                "Multiplayer Options",
                "Enemy Spawn Handling",
                EnemySpawnHandlingOption.RandomPlayer,
                "TargetPlayer = enemy spawns use the player who received the trigger.\n" +
                "RandomPlayer = enemy spawns use a random valid player.",
                EnemySpawnHandlingOption.TargetPlayer,
                EnemySpawnHandlingOption.RandomPlayer
            );

            DefaultEventSpawnHandling = RtiDropdownEnumConfig<MultiplayerDefaultHandlingOption>.Bind(Config,
                "Multiplayer Options",
                "Default Event Spawn Handling",
                MultiplayerDefaultHandlingOption.AllPlayers,
                "TargetPlayer = Events spawn on the player who received the trigger.\n" +
                "RandomPlayer = Events spawns on a random player.\n" +
                "AllPlayers = Events spawn on all players.",
                MultiplayerDefaultHandlingOption.TargetPlayer,
                MultiplayerDefaultHandlingOption.RandomPlayer,
                MultiplayerDefaultHandlingOption.AllPlayers
            );

            DefaultBoonSpawnHandling = RtiDropdownEnumConfig<MultiplayerDefaultHandlingOption>.Bind(Config,
                "Multiplayer Options",
                "Default Boon Spawn Handling",
                MultiplayerDefaultHandlingOption.RandomPlayer,
                "TargetPlayer = Boons target the player who received the trigger.\n" +
                "RandomPlayer = boons target a random valid player.\n" +
                "AllPlayers = Boons target all players.",
                MultiplayerDefaultHandlingOption.TargetPlayer,
                MultiplayerDefaultHandlingOption.RandomPlayer,
                MultiplayerDefaultHandlingOption.AllPlayers
            );

            ProtectedAllPlayersDistance = ConfigFileOrderManager.Bind(Config,
                "Multiplayer Options",
                "Protected AllPlayers Distance",
                10f,
                new ConfigDescription(
                    "Minimum distance between selected players when an event or boon uses AllPlayers and Protected AllPlayers Handling is enabled. (10 is about the size of a room)",
                    null
                )
            );

            DeadAllyScanMessageEnabled = ConfigFileOrderManager.Bind(Config,
                "Multiplayer Options",
                "Dead ally scan message",
                true,
                "If enabled, the first-time dead ally scan can briefly show who caused the scanned player's viewer-attributed death."
            );

            DeadAllyScanMessageVerticalOffset = ConfigFileOrderManager.Bind(Config,
                "Multiplayer Options",
                "Dead ally scan message vertical offset",
                0.85f,
                new ConfigDescription(
                    "Vertical world-space offset for the first-time dead ally scan message. Positive values place the message higher above the scanned death head.",
                    null
                )
            );

            DeadAllyScanMessageScale = ConfigFileOrderManager.Bind(Config,
                "Multiplayer Options",
                "Dead ally scan message scale",
                1.0f,
                new ConfigDescription(
                    "Visual scale multiplier for the first-time dead ally scan message.",
                    null
                )
            );

            // Trigger, redeem, alias and per-trigger-type configs are bound in a fixed sequence,
            // and the alias count is logged once alias definitions are loaded.
            RtiPausedTriggerQueue.BindConfigs(Config);
            TwitchRedeemOptions.BindConfigs(Config);
            RtiChatCommandTriggerOptions.BindConfigs(Config);
            TriggerAliasRegistry.BindConfigs(Config);
            Log.LogInfo("RTI trigger alias configs bound. Definitions: " + TriggerAliasRegistry.DefinitionCount);
            RepoTwitchTriggerOptions.BindSubTriggerConfigs(Config);
            RepoTwitchTriggerOptions.BindGiftSubTriggerConfigs(Config);
            RepoTwitchTriggerOptions.BindCheerTriggerConfigs(Config);
            RepoTwitchTriggerOptions.BindRaidTriggerConfigs(Config);
            RepoTwitchTriggerOptions.BindFirstTimeChatTriggerConfigs(Config);
            RtiTwitchTtsTriggerOptions.BindConfigs(Config);
            RtiLoveManager.BindConfigs(Config);
            RtiTriggerSfxManager.BindConfigs(Config);

            MessageEnabled = ConfigFileOrderManager.Bind(Config,
                "Trigger Message Options",
                "Enabled",
                true,
                "If enabled, in-game messages are shown when effects are triggered."
            );

            RedeemsInactiveWarningEnabled = ConfigFileOrderManager.Bind(Config,
                "Trigger Message Options",
                "Redeems Inactive Warning",
                true,
                "If enabled, a persistent centred warning is shown while the players are in the shop, van, or pre-level van transition because redeems do not activate in those states."
            );

            MessageDuration = ConfigFileOrderManager.Bind(Config,
                "Trigger Message Options",
                "Single Message Duration",
                12f,
                "How long each in-game trigger message should stay visible when there is a single trigger."
            );

            MessageMaximumActive = ConfigFileOrderManager.Bind(Config,
                "Trigger Message Options",
                "Maximum Active Messages",
                3,
                new ConfigDescription(
                    "Maximum number of in-game trigger notification popups that can be visible at the same time. Older messages are removed first when this limit is reached.",
                    null
                )
            );

            MessageGroupedDuration = ConfigFileOrderManager.Bind(Config,
                "Trigger Message Options",
                "Grouped Message Duration",
                16f,
                "How long grouped in-game trigger messages should stay visible when there are multiple triggers."
            );

            MessageFontSize = ConfigFileOrderManager.Bind(Config,
                "Trigger Message Options",
                "Font Size",
                13,
                "Font size for in-game trigger messages."
            );

            MessageTransparency = ConfigFileOrderManager.Bind(Config,
                "Trigger Message Options",
                "Transparency",
                0.55f,
                "Popup transparency/opacity. 0 is invisible, 1 is fully opaque."
            );

            MessageDetailedEnemySpawns = ConfigFileOrderManager.Bind(Config,
                "Trigger Message Options",
                "Detailed Enemy Spawn Messages",
                false,
                "If enabled, enemy spawn messages show the specific enemy names when they are spawned. If disabled, they only show the number spawned and danger level where applicable."
            );

            MessageLocation = ConfigFileOrderManager.Bind(Config,
                "Trigger Message Options",
                "Location",
                MessageLocationOption.CentreTop,
                "Where in-game trigger messages appear."
            );

            MessageMaxWidthPercent = ConfigFileOrderManager.Bind(Config,
                "Trigger Message Options",
                "Maximum Width Percent",
                40f,
                new ConfigDescription(
                    "Maximum message box width as a percentage of the HUD width.",
                    null
                )
            );

            MessagePadding = ConfigFileOrderManager.Bind(Config,
                "Trigger Message Options",
                "Padding",
                45f,
                "Distance in pixels that notifications appear relative to the edge of the screen."
            );

            DeathMessageEnabled = ConfigFileOrderManager.Bind(Config,
                "Death Message Options",
                "Enabled",
                true,
                "If enabled, shows you an in-game message when a viewer-triggered enemy or event causes your death."
            );

            DeathMessageDuration = ConfigFileOrderManager.Bind(Config,
                "Death Message Options",
                "Duration",
                5f,
                "How long death attribution messages stay visible."
            );

            DeathMessageDelay = ConfigFileOrderManager.Bind(Config,
                "Death Message Options",
                "Delay After Death",
                0.75f,
                "Delay before showing a death message."
            );

            DeathMessageFontSize = ConfigFileOrderManager.Bind(Config,
                "Death Message Options",
                "Font Size",
                16,
                "Font size for centred self-death attribution messages."
            );

            DeathMessageAllyNotificationRange = ConfigFileOrderManager.Bind(Config,
                "Death Message Options",
                "Ally Notification Range",
                6f,
                new ConfigDescription(
                    "Maximum distance from the player who died for ally death notifications to appear. The dead player always sees their own death message. Set to 0 to disable ally death notifications.",
                    null
                )
            );

            StatusEffectIconsEnabled = ConfigFileOrderManager.Bind(Config,
                "Status Effect Overlay",
                "Icons Enabled",
                true,
                "If enabled, RTI shows temporary buff/debuff icons for local timed player effects."
            );

            StatusEffectIconsLocation = ConfigFileOrderManager.Bind(Config,
                "Status Effect Overlay",
                "Icon Location",
                MessageLocationOption.CentreTop,
                "Where the StatusEffects icon row appears on the HUD."
            );

            StatusEffectIconsPadding = ConfigFileOrderManager.Bind(Config,
                "Status Effect Overlay",
                "Padding",
                54f,
                "Distance in pixels that the StatusEffects icon row appears relative to the edge of the screen."
            );

            StatusEffectIconsSize = ConfigFileOrderManager.Bind(Config,
                "Status Effect Overlay",
                "Icon Size",
                120,
                new ConfigDescription(
                    "Final on-screen size in pixels for each StatusEffects icon. StatusEffects uses its own pixel-sized overlay canvas, so this value is no longer multiplied by the game HUD scale.",
                    null
                )
            );

            StatusEffectIconsSpacing = ConfigFileOrderManager.Bind(Config,
                "Status Effect Overlay",
                "Icon Spacing",
                20f,
                new ConfigDescription(
                    "Spacing in pixels between StatusEffects icons.",
                    null
                )
            );

            StatusEffectIconsOpacity = ConfigFileOrderManager.Bind(Config,
                "Status Effect Overlay",
                "Icon Opacity",
                40,
                new ConfigDescription(
                    "Opacity percentage for StatusEffects icons. 0 is fully transparent, 100 is fully opaque. Grow, flash, and shrink animations are multiplied by this value.",
                    null
                )
            );

            StatusEffectIconsFlashStartSeconds = ConfigFileOrderManager.Bind(Config,
                "Status Effect Overlay",
                "Flash Start Seconds",
                5f,
                new ConfigDescription(
                    "Seconds before expiry when a StatusEffects icon begins flashing. Grenade-arrhea can override this so it starts flashing when two grenades remain.",
                    null
                )
            );

            RtiWidget.BindConfigs(Config);

            EnemyNameplatesEnabled = ConfigFileOrderManager.Bind(Config,
                "Enemy Nameplate Options",
                "Enabled",
                true,
                "If enabled, spawned enemies show a viewer nameplate above them."
            );

            EnemyNameplateShowTwitchIcon = ConfigFileOrderManager.Bind(Config,
                "Enemy Nameplate Options",
                "Show Twitch Icon",
                true,
                "Shows the twitch icon before the viewer name on the nameplate."
            );

            EnemyNameplateScaleMultiplier = ConfigFileOrderManager.Bind(Config,
                "Enemy Nameplate Options",
                "Scale Multiplier",
                0.85f,
                new ConfigDescription("Visual scale multiplier for enemy nameplates.", null)
            );

            EnemyNameplateVerticalOffset = ConfigFileOrderManager.Bind(Config,
                "Enemy Nameplate Options",
                "Vertical Offset",
                0.65f,
                new ConfigDescription(
                    "Vertical world-space offset for enemy nameplates. Positive values move ordinary enemy nameplates higher. " +
                    "For Peeper/Ceiling Eye-style enemies, the same positive value is applied downward because their nameplate is intentionally placed below the enemy.",
                    null
                )
            );

            EnemyNameplateBackgroundOpacity = ConfigFileOrderManager.Bind(Config,
                "Enemy Nameplate Options",
                "Background Opacity",
                1.0f,
                new ConfigDescription(
                    "Opacity of the enemy nameplate background.\n" +
                    "0 is invisible, 1 is fully opaque.",
                    null
                )
            );

            EnemyNameplateViewRange = ConfigFileOrderManager.Bind(Config,
                "Enemy Nameplate Options",
                "View Range",
                15f,
                new ConfigDescription(
                    "Maximum distance from the local player at which enemy nameplates are visible. Set to 0 to disable the range limit.",
                    null
                )
            );

            EnemyNameplateFadeRange = ConfigFileOrderManager.Bind(Config,
                "Enemy Nameplate Options",
                "Fade Range",
                14.75f,
                new ConfigDescription(
                    "Distance before the View Range where enemy nameplates begin fading and shrinking. Set to 0 for a hard cutoff.",
                    null
                )
            );

            EnemyNameplateGroupingEnabled = ConfigFileOrderManager.Bind(Config,
                "Enemy Nameplate Options",
                "Grouping Enabled",
                true,
                "If enabled, nearby nameplates for the same viewer and same enemy collapse into one visible nameplate. (ie. gnome groups)"
            );

            EnemyNameplateGroupingRange = ConfigFileOrderManager.Bind(Config,
                "Enemy Nameplate Options",
                "Grouping Range",
                5f,
                new ConfigDescription(
                    "Maximum distance between matching nameplates before they are grouped together. Set to 0 to disable grouping by range.",
                    null
                )
            );

            EnemyNameplateGroupingSwitchCooldown = ConfigFileOrderManager.Bind(Config,
                "Enemy Nameplate Options",
                "Grouping Switch Cooldown",
                2f,
                new ConfigDescription(
                    "Minimum number of seconds before a grouped nameplate can move to a different enemy. This prevents flickering when enemies move around.",
                    null
                )
            );

            EnemyNameplateVisibilityFadeDuration = ConfigFileOrderManager.Bind(Config,
                "Enemy Nameplate Options",
                "Visibility Fade Duration",
                0.25f,
                new ConfigDescription(
                    "How long nameplates take to fade and shrink in or out when visibility changes. Set to 0 for instant visibility changes.",
                    null
                )
            );

            EnemySpawnDespawned = ConfigFileOrderManager.Bind(Config,
                "Enemy Spawn Trigger Options",
                "Spawn as Despawned",
                false,
                "If enabled, spawned enemies will spawn in their despawned state."
            );

            EnemiesRespawn = ConfigFileOrderManager.Bind(Config,
                "Enemy Spawn Trigger Options",
                "RTI Enemies Respawn",
                false,
                "If enabled, spawned enemies follow normal game respawn logic. If Disabled, enemies will not respawn once they are killed."
            );

            EnemyMinSpawnDistance = ConfigFileOrderManager.Bind(Config,
                "Enemy Spawn Trigger Options",
                "Minimum Spawn Distance",
                25f,
                "Minimum distance from the player for spawned enemies."
            );

            EnemyMaxSpawnDistance = ConfigFileOrderManager.Bind(Config,
                "Enemy Spawn Trigger Options",
                "Maximum Spawn Distance",
                250f,
                "Maximum distance from the player for spawned enemies."
            );

            EnemyRegistry.BindConfigs(Config);
            EventRegistry.BindConfigs(Config);
            RtiHypnosisEventOptions.BindConfigs(Config);
            RtiVoicePitchOptions.BindConfigs(Config);
            RtiMimicEventOptions.BindConfigs(Config);
            RtiTeleportEventOptions.BindConfigs(Config);
            RtiTetherEventOptions.BindConfigs(Config);
            RtiTimezonesEventOptions.BindConfigs(Config);
            RtiMoshpitEventOptions.BindConfigs(Config);
            RtiDiscombobulateEventOptions.BindConfigs(Config);
            RtiHuntedEventOptions.BindConfigs(Config);
            RtiDirectedEnemyEventOptions.BindConfigs(Config);
            RtiVortexEventOptions.BindConfigs(Config);
            RtiZeroGravityEventOptions.BindConfigs(Config);
            BoonRegistry.BindConfigs(Config);
            RtiEventSelectionSnapshotManager.Initialize();
            RtiTriggerSelectionSnapshotManager.Initialize();
            RtiGoldBoonOptions.BindConfigs(Config);
            RtiStatusEffectOverlayOptions.BindConfigs(Config);
            // Saving after every bind writes the full set of entries, including newly added
            // defaults, in the managed order. The breadcrumb configuration snapshot is then taken
            // from those final values.
            ConfigFileOrderManager.SaveOrdered(Config);
            RtiCrashBreadcrumbs.RecordConfigurationSnapshot();

            Log.LogInfo("R.E.P.O. Twitch Integration loaded successfully.");

            // The worker starts before the main-thread dispatcher is spawned. Results it produces
            // before the dispatcher exists depend on how EnqueueCritical handles that case, and a
            // false return there is raised as an error in the worker.
            StartTriggerWorker();
            MainThreadDispatcher.Spawn();
            EnemyRegistry.InitializeModdedEnemyDiscovery();
            RtiEnemySpawnWarmupManager.StartWatcher();
            RtiEventAssetWarmupManager.StartWatcher();
            RtiVanPlaqueManager.StartAutoSpawnWatcher("RTI startup");
            RtiGoldVisualReplacement.StartPrewarmIfBananaModeEnabled();
            RtiTetherManager.EnsureRuntime();
            RtiTeleportLocationCache.EnsureRuntime();
            RepoGlobalPopupManager.Spawn();
            RtiNetworkManager.Initialize();
            OptionalTwitchChatApiBridge.Initialize();
            RepoTwitchOAuthManager.Initialize();
            RepoTwitchRedeemEventSubManager.Initialize();
            RtiMenuManager.Register();
            // OAuth console commands are always registered. The wider debug command set is
            // registered only when the setting is enabled at startup.
            RepoTestCommands.RegisterOAuthCommands();

            if (DebugTestCommandsEnabled.Value)
            {
                RepoTestCommands.Register();
            }
            else
            {
                Log.LogInfo("RTI debug test commands are disabled.");
            }

            // Started last, so incoming HTTP requests can rely on WebRequestKey, the queues and
            // the worker already being ready.
            StartLocalCommandListener();
            RtiCrashBreadcrumbs.MarkSessionEvent("PLUGIN_AWAKE_COMPLETED", "Plugin startup completed.", true);
        }

        /// <summary>
        /// Per-frame main-thread work. Nothing here drains the trigger queues directly.
        /// </summary>
        private void Update()
        {
            RtiWidget.Tick();
            RepoMessageManager.Tick();
            RtiEventSelectionSnapshotManager.TickMainThread();
            RtiTriggerSelectionSnapshotManager.TickMainThread();
            RtiCrashBreadcrumbs.Tick();
        }

        /// <summary>
        /// Sets the quitting flag before StopRuntime so admission fails during teardown and the
        /// following OnDestroy knows the quit is real.
        /// </summary>
        private void OnApplicationQuit()
        {
            applicationIsQuitting = true;
            RtiCrashBreadcrumbs.MarkSessionEvent("APPLICATION_QUIT_RECEIVED", "Plugin.OnApplicationQuit entered.", true);
            StopRuntime("application quit");
        }

        /// <summary>
        /// Destruction of this component while the application is still running is logged and
        /// ignored, so the worker, listener and managers keep running. Runtime shutdown happens
        /// here only during a real quit.
        /// </summary>
        private void OnDestroy()
        {
            if (!applicationIsQuitting)
            {
                RtiCrashBreadcrumbs.MarkSessionEvent("PLUGIN_DESTROY_IGNORED", "Plugin.OnDestroy entered while applicationIsQuitting was false.", true);

                if (ExtendedLogging != null && ExtendedLogging.Value)
                {
                    Log.LogInfo(
                        "RTI Plugin.OnDestroy ignored because the application is not quitting.\n" +
                        "  Stack: " + Environment.StackTrace
                    );
                }

                return;
            }

            StopRuntime("plugin destroy during application quit");
        }

        /// <summary>
        /// Tears down the runtime in a set order. Flags are cleared first so admission fails, then
        /// the worker is woken, managers and queues are cleared, and external work is cancelled.
        /// The listener is closed, pending config saves are flushed and breadcrumbs are shut down.
        /// Each risky step has its own try so one failure does not skip the rest. It can run twice
        /// during quit, and the second pass is quieter because wasRunning is false.
        /// </summary>
        private static void StopRuntime(string reason)
        {
            RtiCrashBreadcrumbs.MarkSessionEvent("RUNTIME_STOP_START", "reason=" + reason, true);

            // Recorded before clearing so warnings and the final log line appear only for the
            // first stop, not for the repeat call from OnDestroy.
            bool wasRunning = isRunning;
            isRunning = false;
            listenerRunning = false;

            // Wakes a worker blocked in WorkerStop.WaitOne during a cooldown, which then returns.
            // A worker in its 50 ms idle sleep exits when it next checks isRunning.
            WorkerStop.Set();
            RtiWidget.Shutdown();
            RtiConcurrentEventSlots.Clear("runtime stopped");
            RtiPausedTriggerQueue.Clear("runtime stopped");
            RtiAdmissionReceipts.Clear();
            // Runs after the flags are cleared, so the admission lock inside this call keeps any
            // in-flight enqueue from landing after the queues are emptied.
            DiscardPendingLevelTriggers();
            RtiTwitchActivityDeduplicator.Clear();
            RepoTwitchOAuthManager.Shutdown();

            try
            {
                RepoTwitchRedeemEventSubManager.Stop();
            }
            catch (Exception ex)
            {
                if (wasRunning)
                {
                    Log.LogWarning("RTI EventSub stop failed during shutdown: " + ex.Message);
                }
            }

            try
            {
                RtiVanPlaqueManager.Despawn("RTI runtime stop: " + reason);
            }
            catch
            {
            }

            try
            {
                RepoEventExecutor.CancelRaidGnomes();
                RtiValuableProtectionLeaseRegistry.ReleaseAll("RTI runtime stop: " + reason);
            }
            catch { }

            // Stop and Close are in separate try blocks so a failure in Stop still lets Close run.
            // Stopping makes the blocked GetContext in ListenLoop throw, which ends that thread.
            try
            {
                if (listener != null)
                {
                    listener.Stop();
                }
            }
            catch
            {
            }

            try
            {
                if (listener != null)
                {
                    listener.Close();
                }
            }
            catch
            {
            }

            // The static is cleared, but ListenLoop keeps its own local reference, so it is not
            // affected by this null.
            listener = null!;

            if (wasRunning && ExtendedLogging != null && ExtendedLogging.Value)
            {
                Log.LogInfo("RTI runtime stopped. Reason: " + reason);
            }

            // Pending config writes are flushed before breadcrumbs shut down, so any failure while
            // saving can still be recorded.
            ConfigFileOrderManager.FlushPendingSave();
            RtiCrashBreadcrumbs.Shutdown(reason);
        }

        private static void StartLocalCommandListener()
        {
            try
            {
                if (listenerRunning)
                {
                    Log.LogInfo("Listener already running.");
                    return;
                }

                // Set before the thread starts so ListenLoop's loop condition is already true when
                // it first runs.
                listenerRunning = true;

                listener = new System.Net.HttpListener();
                // The prefix uses the loopback address, so only processes on this machine can
                // reach the endpoints.
                listener.Prefixes.Add("http://127.0.0.1:" + WebRequestPort.Value + "/");
                listener.Start();

                listenerThread = new System.Threading.Thread(ListenLoop)
                {
                    IsBackground = true,
                    Name = "RepoTwitchIntegrations_Listener"
                };

                listenerThread.Start();

                Log.LogInfo("Local command listener started on http://127.0.0.1:" + WebRequestPort.Value + "/");
            }
            catch (System.Exception ex)
            {
                // Resetting the flag lets a later call try again instead of reporting that the
                // listener is already running.
                listenerRunning = false;

                try
                {
                    listener?.Close();
                }
                catch
                {
                }

                listener = null!;
                Log.LogError("Failed to start local command listener: " + ex);
            }
        }

        /// <summary>
        /// Starts the single background worker unless one is still alive. IsBackground lets the
        /// process exit without waiting on it.
        /// </summary>
        private static void StartTriggerWorker()
        {
            if (workerThread != null && workerThread.IsAlive)
            {
                Log.LogInfo("Trigger worker already running.");
                return;
            }

            // Reset comes before isRunning is set so a Set left over from an earlier stop does not
            // end the new worker's first cooldown wait at once.
            WorkerStop.Reset();
            isRunning = true;

            workerThread = new Thread(TriggerWorkerLoop)
            {
                IsBackground = true,
                Name = "RepoTwitchIntegration_Worker"
            };

            workerThread.Start();
            Log.LogInfo("Trigger worker started.");
        }

        /// <summary>
        /// Re-reads the config file and asks the selection snapshot managers to refresh. Calls from
        /// background threads are handed to the main thread, and only one such hand-off can be
        /// pending at a time. On the main thread a call made while a reload is already in progress
        /// returns at once, so Reload cannot nest. Failures are logged as warnings and do not
        /// propagate.
        /// </summary>
        internal static void ReloadConfigFromDisk(string reason)
        {
            if (!MainThreadDispatcher.IsMainThread)
            {
                // Exchange returns the old value, so only the caller that flips the flag from 0 to
                // 1 enqueues. Other background calls before the reload runs are dropped, and their
                // reason text is lost.
                if (Interlocked.Exchange(ref configReloadQueued, 1) == 0)
                {
                    string queuedReason = reason ?? "background request";
                    bool queued = MainThreadDispatcher.EnqueueCoalesced(
                        "config-reload",
                        () =>
                        {
                            // The flag is cleared before reloading so a background change that
                            // arrives during this reload can queue one more reload.
                            Interlocked.Exchange(ref configReloadQueued, 0);
                            ReloadConfigFromDisk(queuedReason);
                        });
                    // If the dispatcher refused the work item, the flag is cleared so a later call
                    // can try again instead of being blocked forever.
                    if (!queued)
                    {
                        Interlocked.Exchange(ref configReloadQueued, 0);
                    }
                }

                return;
            }

            // Only main-thread callers reach this point, so the flag catches re-entrant calls made
            // from inside Reload's own processing on the same thread.
            lock (ConfigReloadLock)
            {
                if (configReloadInProgress)
                {
                    return;
                }

                configReloadInProgress = true;
            }

            try
            {
                ModConfig.Reload();
                // Records the file's current write time so the poller does not reload again for a
                // write that was just read.
                UpdateObservedConfigWriteTime();
                RtiEventSelectionSnapshotManager.RequestImmediateRefresh(true);
                RtiTriggerSelectionSnapshotManager.RequestImmediateRefresh();

                if (ExtendedLogging.Value)
                {
                    Log.LogInfo("Config reloaded from disk. Reason: " + reason);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Failed to reload config from disk: " + ex.Message);
            }
            finally
            {
                lock (ConfigReloadLock)
                {
                    configReloadInProgress = false;
                }
            }
        }


        /// <summary>
        /// Checks the config file's last-write time at most once per real-time second. The first
        /// successful check only records a baseline. After that, a strictly newer timestamp
        /// triggers one reload. For example, with a baseline of T, an external save stamped later
        /// than T reloads once, and equal or older stamps are ignored.
        /// </summary>
        internal static void PollConfigFileChangesOnMainThread()
        {
            if (!MainThreadDispatcher.IsMainThread || ModConfig == null)
            {
                return;
            }

            float now = UnityEngine.Time.realtimeSinceStartup;
            if (now < nextConfigFileCheckRealtime)
            {
                return;
            }

            // The next-check time moves forward before the file checks, so a missing file or a
            // failing timestamp read is retried at most once a second too.
            nextConfigFileCheckRealtime = now + 1.0f;

            string path = ModConfig.ConfigFilePath;
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
            {
                return;
            }

            long writeTicks;
            try
            {
                writeTicks = System.IO.File.GetLastWriteTimeUtc(path).Ticks;
            }
            catch
            {
                return;
            }

            // With no baseline yet, the current timestamp is taken as already seen, so startup
            // does not cause a reload.
            if (lastObservedConfigWriteUtcTicks <= 0L)
            {
                lastObservedConfigWriteUtcTicks = writeTicks;
                return;
            }

            // Equal timestamps are ignored, so a file whose write time did not change is never
            // reloaded twice.
            if (writeTicks <= lastObservedConfigWriteUtcTicks)
            {
                return;
            }

            lastObservedConfigWriteUtcTicks = writeTicks;
            ReloadConfigFromDisk("external config file change");
        }

        /// <summary>
        /// Moves the observed baseline up to the file's current write time. A caller that reports
        /// its own write here keeps the next poll from treating that write as an external change.
        /// Read failures are swallowed and leave the baseline unchanged.
        /// </summary>
        internal static void NotifyConfigFileWritten(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
            {
                return;
            }

            try
            {
                lastObservedConfigWriteUtcTicks = System.IO.File.GetLastWriteTimeUtc(path).Ticks;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Refreshes the baseline from the bound config file path. It does nothing before Awake has
        /// assigned ModConfig.
        /// </summary>
        private static void UpdateObservedConfigWriteTime()
        {
            if (ModConfig == null)
            {
                return;
            }

            NotifyConfigFileWritten(ModConfig.ConfigFilePath);
        }

        /// <summary>
        /// Sends only a status code with an empty body. It is used where no handler thread was
        /// admitted, so the listener thread must not block or throw.
        /// </summary>
        private static void CloseRejectedHttpRequest(HttpListenerContext context, int statusCode)
        {
            try
            {
                context.Response.StatusCode = statusCode;
                context.Response.Close();
            }
            catch (Exception)
            {
                // The request may already be closed by its client during shutdown.
            }
        }

        /// <summary>
        /// Accept loop on the listener thread. Each incoming request is checked against the URL
        /// length limit and the rate and concurrency limits. Rejected requests get a 503, and
        /// admitted ones go to a thread-pool handler. Every admitted request is decremented exactly
        /// once: by the handler's finally, or by this thread if queueing fails or throws. The loop
        /// ends when the listener stops, and the finally clears listenerRunning.
        /// </summary>
        private static void ListenLoop()
        {
            // The listener is captured locally because StopRuntime nulls the static field. The
            // loop then keeps working on the same instance until GetContext throws.
            HttpListener activeListener = listener;
            if (activeListener == null) return;

            try
            {
                while (listenerRunning && activeListener.IsListening)
                {
                    HttpListenerContext context = activeListener.GetContext();
                    // Raw URLs longer than 8192 characters are refused before any parsing. The
                    // length check comes first, so an oversized request never uses up part of the
                    // rate window.
                    if ((context.Request.RawUrl?.Length ?? 0) > 8192 || !TryAdmitHttpHandler())
                    {
                        CloseRejectedHttpRequest(context, 503);
                        LogIngressRejection("RTI rejected HTTP traffic exceeding request or concurrency limits.");
                        continue;
                    }

                    try
                    {
                        // The decrement in the work item's finally releases the slot taken by
                        // TryAdmitHttpHandler even if HandleHttpRequest throws.
                        if (!ThreadPool.QueueUserWorkItem(_ =>
                            {
                                try { HandleHttpRequest(context); }
                                finally { Interlocked.Decrement(ref activeHttpHandlers); }
                            }))
                        {
                            Interlocked.Decrement(ref activeHttpHandlers);
                            CloseRejectedHttpRequest(context, 503);
                        }
                    }
                    catch
                    {
                        // Releases the slot and answers 503 before rethrowing, so the counter
                        // stays balanced when the loop ends.
                        Interlocked.Decrement(ref activeHttpHandlers);
                        CloseRejectedHttpRequest(context, 503);
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // During shutdown listenerRunning is already false, so the exception caused by
                // stopping the listener is not logged.
                if (listenerRunning) Log.LogWarning("RTI HTTP listener stopped: " + ex.Message);
            }
            finally
            {
                listenerRunning = false;
            }
        }

        /// <summary>
        /// Serves the two loopback endpoints. /status answers 200. /redeem checks the key, reads
        /// the query parameters, checks their sizes and resolves the effect alias. It then builds a
        /// TriggerRequest and answers 202 on acceptance or 429 on any refusal. Unexpected
        /// exceptions are logged and turned into a 500 where the response is still writable.
        /// </summary>
        private static void HandleHttpRequest(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url?.AbsolutePath ?? "";

                if (path == "/status")
                {
                    WriteResponse(context, 200, "RTI listener online");
                    return;
                }

                // Paths are matched exactly against Url.AbsolutePath, which leaves out the query
                // string, so /redeem/ with a trailing slash or a different case gets a 404.
                if (path != "/redeem")
                {
                    WriteResponse(context, 404, "Unknown endpoint");
                    return;
                }

                string key = context.Request.QueryString["key"] ?? "";

                // The key check comes before the other parameters are inspected. A wrong key is
                // rejected with a 403 no matter what else the request contains.
                if (!string.IsNullOrWhiteSpace(WebRequestKey.Value) && key != WebRequestKey.Value)
                {
                    WriteResponse(context, 403, "Invalid or missing web request key");
                    LogIngressRejection("Rejected web request because the key was invalid or missing.");
                    return;
                }

                string effect = context.Request.QueryString["effect"] ?? "";
                string user = context.Request.QueryString["user"] ?? "unknown";
                string source = context.Request.QueryString["source"] ?? "web";
                string triggerKind = context.Request.QueryString["trigger"] ?? "";
                string bits = context.Request.QueryString["bits"] ?? "0";
                string giftCount = context.Request.QueryString["giftcount"] ?? "0";
                string raidViewers = context.Request.QueryString["raidviewers"] ?? "0";

                // With no explicit trigger kind, plain web calls count as redeems, and any other
                // source name is used as the kind. For example, source=cheer becomes kind cheer.
                if (string.IsNullOrWhiteSpace(triggerKind))
                {
                    triggerKind = source == "web" ? "redeem" : source;
                }

                // Parse results are ignored. Non-numeric or out-of-range text leaves the value at
                // 0, so bits=abc is treated as zero bits.
                int.TryParse(bits, out int parsedBitsAmount);
                int.TryParse(giftCount, out int parsedGiftCount);
                int.TryParse(raidViewers, out int parsedRaidViewers);

                if (string.IsNullOrWhiteSpace(effect))
                {
                    WriteResponse(context, 400, "Missing required parameter: effect");
                    return;
                }
                // These caps match the ones in ValidateTriggerAdmission, so oversized input gets a
                // clear 400 here before any request object is built.
                if (effect.Length > 256 || user.Length > 128 || source.Length > 128 || triggerKind.Length > 128)
                {
                    WriteResponse(context, 400, "Trigger fields exceeded the safety size limit.");
                    return;
                }

                string rawEffect = effect.Trim();
                // The raw trimmed text is kept as the queue display name, while the normalized or
                // canonical form becomes the effect that is routed.
                string resolvedEffect = ResolveHttpTriggerEffectAlias(rawEffect, out string aliasReport);

                if (string.IsNullOrWhiteSpace(resolvedEffect))
                {
                    WriteResponse(context, 400, "Effect parameter did not contain any usable letters or numbers");
                    return;
                }

                if (!string.IsNullOrWhiteSpace(aliasReport))
                {
                    Log.LogInfo(aliasReport);
                }

                TriggerRequest request = new TriggerRequest
                {
                    Effect = resolvedEffect,
                    QueueDisplayName = rawEffect,
                    User = user.Trim(),
                    Source = source.Trim(),
                    TriggerKind = triggerKind.Trim().ToLowerInvariant(),
                    BitsAmount = parsedBitsAmount,
                    GiftCount = parsedGiftCount,
                    RaidViewers = parsedRaidViewers,
                    ReceivedAt = DateTime.Now
                };

                // Every refusal from QueueHttpTrigger becomes a 429, whether it came from
                // capacity, the level gate, the kill switch or a stopped runtime. The reason text
                // tells them apart.
                if (!QueueHttpTrigger(request, out string responseText))
                {
                    WriteResponse(context, 429, responseText);
                    return;
                }

                WriteResponse(context, 202, responseText);
            }
            catch (Exception ex)
            {
                Log.LogError("HTTP request handler error: " + ex);

                try
                {
                    WriteResponse(context, 500, "RTI request failed");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Maps HTTP effect text to a routable name. It returns an empty string when normalization
        /// leaves nothing usable. Otherwise it returns the canonical effect's normalized form when
        /// the alias registry knows the text, and the normalized input when it does not. report is
        /// filled only when the alias really changed the name.
        /// </summary>
        private static string ResolveHttpTriggerEffectAlias(string rawEffect, out string report)
        {
            report = "";

            string normalizedIncomingAlias = TriggerAliasRegistry.NormalizeKey(rawEffect);
            if (string.IsNullOrWhiteSpace(normalizedIncomingAlias))
            {
                return "";
            }

            // Unknown text is still returned in normalized form, so the worker's later
            // ResolveEffect call and the router decide what happens to it.
            if (!TriggerAliasRegistry.TryResolveKnownEffect(rawEffect, out string canonicalEffect))
            {
                return normalizedIncomingAlias;
            }

            string normalizedCanonicalEffect = TriggerAliasRegistry.NormalizeKey(canonicalEffect);
            if (string.IsNullOrWhiteSpace(normalizedCanonicalEffect))
            {
                return normalizedIncomingAlias;
            }

            // Comparison ignores case, so an alias that differs from its canonical effect only in
            // letter case is not logged as a rewrite.
            if (!string.Equals(normalizedIncomingAlias, normalizedCanonicalEffect, StringComparison.OrdinalIgnoreCase))
            {
                report =
                    "Resolved HTTP trigger alias:\n" +
                    "  Alias: " + rawEffect + "\n" +
                    "  Normalized alias: " + normalizedIncomingAlias + "\n" +
                    "  Resolved effect: " + normalizedCanonicalEffect;
            }

            return normalizedCanonicalEffect;
        }

        /// <summary>
        /// Single consumer of TriggerQueue and the paused queue. Each pass dequeues one request and
        /// checks it again. It resolves aliases and waits out any global cooldown. It checks
        /// validity, execution authority and the kill switch again before running TriggerRouter on
        /// this thread. It then copies request metadata into the result and hands it to the main
        /// thread. Paused-queue requests are released exactly once: inside the main-thread delegate
        /// when the hand-off succeeds, or in the finally below otherwise.
        /// </summary>
        private static void TriggerWorkerLoop()
        {
            while (isRunning)
            {
                // Declared inside the loop, so each pass has its own variable and the main-thread
                // closure captures this pass's request, not a later one.
                TriggerRequest request = null!;
                TriggerResult rawResult = null!;
                bool mainThreadTransferCommitted = false;

                try
                {
                    // TriggerQueue is drained before the paused queue. The 50 ms sleep keeps the
                    // idle loop from spinning while both are empty.
                    if (!TriggerQueue.TryDequeue(out request) && !RtiPausedTriggerQueue.TryTake(out request))
                    {
                        Thread.Sleep(50);
                        continue;
                    }

                    RtiCrashBreadcrumbs.MarkRequest(
                        "WORKER_DEQUEUED",
                        request,
                        "triggerQueueAfterDequeue=" + TriggerQueue.Count + "; incomingHttpQueue=" + IncomingHttpTriggerQueue.Count,
                        true
                    );

                    RtiCrashBreadcrumbs.MarkRequest("WORKER_CONFIG_SNAPSHOT_USED", request, "Config values were read from the current in-memory snapshot.", false);

                    // Catches requests that went stale while queued, for example after a level
                    // change, because their stamped generation no longer matches. continue still
                    // runs the finally block.
                    if (!ValidateTriggerAdmission(request, out string cancelReason))
                    {
                        RtiCrashBreadcrumbs.RejectRequest("WORKER_STALE_REQUEST", request, cancelReason);
                        continue;
                    }

                    string originalEffect = request.Effect;
                    string resolvedEffect = TriggerAliasRegistry.ResolveEffect(request.Effect);

                    if (!string.Equals(originalEffect, resolvedEffect, StringComparison.OrdinalIgnoreCase))
                    {
                        Log.LogInfo(
                            "Resolved trigger alias: " +
                            originalEffect + " -> " + resolvedEffect
                        );

                        request.Effect = resolvedEffect;
                    }

                    RtiCrashBreadcrumbs.MarkRequest(
                        "WORKER_ALIAS_RESOLVED",
                        request,
                        "originalEffect=" + originalEffect + "; resolvedEffect=" + resolvedEffect,
                        false
                    );

                    // Paused-queue requests skip the global cooldown and, further down, are not
                    // reported to the safety manager, so they are paced only by the paused queue.
                    int globalCooldownDelayMs = request.PausedQueueOwned ? 0 : TriggerSafetyManager.GetGlobalCooldownDelayMilliseconds();

                    if (globalCooldownDelayMs > 0)
                    {
                        Log.LogInfo(
                            "Global trigger cooldown active. Waiting " + globalCooldownDelayMs +
                            "ms before executing: " + request.Effect
                        );

                        RtiCrashBreadcrumbs.MarkRequest(
                            "GLOBAL_COOLDOWN_WAIT_START",
                            request,
                            "delayMs=" + globalCooldownDelayMs,
                            true
                        );

                        // WaitOne returns true only when StopRuntime signals, and the worker then
                        // exits straight away instead of running the effect.
                        if (WorkerStop.WaitOne(globalCooldownDelayMs))
                            return;

                        RtiCrashBreadcrumbs.MarkRequest(
                            "GLOBAL_COOLDOWN_WAIT_END",
                            request,
                            "delayMs=" + globalCooldownDelayMs,
                            true
                        );
                    }

                    RtiCrashBreadcrumbs.MarkRequest(
                        "ROUTER_EXECUTION_START",
                        request,
                        "",
                        true
                    );

                    // A final check before execution covers level, authority and kill-switch
                    // changes that happened during the cooldown. For an authority or kill-switch
                    // rejection cancelReason stays empty, because only validation fills it.
                    if (!ValidateTriggerAdmission(request, out cancelReason) ||
                        !RtiNetworkManager.HasExecutionAuthority(request.AuthorityActorNumber) ||
                        (TriggerSafetyManager.IsGlobalTriggerKillSwitchActive() && !request.IsMessageOnlyRequest()))
                    {
                        RtiCrashBreadcrumbs.RejectRequest("WORKER_CANCELLED_REQUEST", request, cancelReason);
                        continue;
                    }
                    // The router runs on the worker thread. Game-state changes are applied later
                    // on the main thread through the dispatcher.
                    TriggerResult result = TriggerRouter.Execute(request);
                    result.LevelGeneration = request.LevelGeneration;
                    result.AuthorityActorNumber = request.AuthorityActorNumber;
                    result.EventSlotRequest = request;

                    rawResult = result;

                    RtiCrashBreadcrumbs.MarkRequest(
                        "ROUTER_EXECUTION_RETURNED_RAW",
                        request,
                        "status=" + result.Status +
                            "; resultType=" + result.ResultType +
                            "; selectedName=" + result.SelectedName +
                            "; selectedCommand=" + result.SelectedCommand +
                            "; message=" + result.Message,
                        true
                    );

                    // These fields are copied from the request after the router returns, so any
                    // values the router set for them are replaced.
                    result.TriggerId = request.TriggerId;
                    result.Source = request.Source;
                    result.TriggerKind = request.TriggerKind;
                    result.BitsAmount = request.BitsAmount;
                    result.GiftCount = request.GiftCount;
                    result.RaidViewers = request.RaidViewers;
                    result.SubTier = request.SubTier;
                    result.MessageOnlyText = request.MessageOnlyText;
                    result.TtsMessage = request.TtsMessage;
                    result.SuppressIndividualMessage = request.SuppressIndividualMessage;
                    result.OriginActorNumber = request.OriginActorNumber;
                    result.OriginPlayerName = request.OriginPlayerName;
                    result.ReceivedFromNetwork = request.ReceivedFromNetwork;

                    RtiCrashBreadcrumbs.MarkResult("RESULT_METADATA_COPIED", result, "", false);

                    // Message results and paused-queue requests are not reported to the safety
                    // manager, so they do not affect its cooldown or rate tracking.
                    if (!request.PausedQueueOwned && result.ResultType != "message")
                    {
                        TriggerSafetyManager.MarkTriggerResult(result);
                    }

                    RtiCrashBreadcrumbs.MarkResult("TRIGGER_SAFETY_MARK_COMPLETED", result, "", false);

                    Log.LogInfo(result.ToLogString());

                    RtiCrashBreadcrumbs.MarkResult("BEPINEX_RESULT_LOGGED", result, "", false);

                    RtiCrashBreadcrumbs.MarkResult(
                        "MAIN_THREAD_ENQUEUE_START",
                        result,
                        "",
                        true
                    );

                    var capturedResult = result;

                    // Uses the dispatcher's critical queue. A paused-queue request runs through
                    // the paused queue's executor and is released in a finally, so it is freed
                    // even if execution throws. Every other result goes to EffectExecutor.
                    bool enqueued = MainThreadDispatcher.EnqueueCritical(() =>
                    {
                        RtiCrashBreadcrumbs.MarkResult(
                            "MAIN_THREAD_DELEGATE_ENTER",
                            capturedResult,
                            "",
                            true
                        );

                        if (request.PausedQueueOwned)
                        {
                            try
                            {
                                RtiPausedTriggerQueue.ExecuteOnMainThread(request, capturedResult);
                            }
                            finally
                            {
                                RtiPausedTriggerQueue.Release(request);
                            }
                        }
                        else
                            EffectExecutor.ExecuteOnGameThread(capturedResult);
                    });
                    // Set from the enqueue result before the throw, so the catch and finally know
                    // whether the main-thread delegate now owns releasing the paused request.
                    mainThreadTransferCommitted = enqueued;
                    if (!enqueued)
                    {
                        throw new InvalidOperationException("The bounded main-thread dispatcher queue was full.");
                    }

                    RtiCrashBreadcrumbs.MarkResult(
                        "MAIN_THREAD_ENQUEUE_RETURNED",
                        result,
                        "",
                        true
                    );
                }
                catch (ThreadAbortException abortEx)
                {
                    // An aborted thread records the most specific breadcrumb it has and then
                    // exits. The finally still runs and releases an untransferred paused request.
                    if (rawResult != null)
                    {
                        RtiCrashBreadcrumbs.FailResult("WORKER_THREAD_ABORT", rawResult, abortEx, "");
                    }
                    else if (request != null)
                    {
                        RtiCrashBreadcrumbs.RejectRequest("WORKER_THREAD_ABORT", request, "Trigger worker thread aborted.");
                    }

                    return;
                }
                catch (Exception ex)
                {
                    // A paused-queue request that failed before the router produced a result and
                    // before any hand-off is discarded as faulted here. The finally then still
                    // calls Release on it.
                    if (request != null && request.PausedQueueOwned && !mainThreadTransferCommitted && rawResult == null)
                        RtiPausedTriggerQueue.DiscardFaulted(request);
                    if (rawResult != null)
                    {
                        RtiCrashBreadcrumbs.FailResult("WORKER_EXCEPTION", rawResult, ex, "");
                    }
                    else if (request != null)
                    {
                        RtiCrashBreadcrumbs.RejectRequest("WORKER_EXCEPTION", request, ex.ToString());
                    }
                    else
                    {
                        RtiCrashBreadcrumbs.MarkSessionEvent(
                            "WORKER_LOOP_EXCEPTION",
                            ex.ToString(),
                            true
                        );
                    }

                    // The error is logged only while the runtime is running, so exceptions caused
                    // by shutdown stay out of the log. The loop then moves on to the next request.
                    if (isRunning)
                    {
                        Log.LogError("Trigger worker error: " + ex);
                    }
                }
                finally
                {
                    // Releases paused-queue ownership whenever the delegate did not take it. That
                    // covers stale or cancelled requests left by continue, exceptions, and a full
                    // dispatcher queue.
                    if (request != null && request.PausedQueueOwned && !mainThreadTransferCommitted)
                        RtiPausedTriggerQueue.Release(request);
                }
            }
        }

        /// <summary>
        /// Writes a plain-text body with the given status, then closes the output stream and the
        /// response in separate guarded steps. Both close even if the write throws, and that
        /// exception still reaches the caller.
        /// </summary>
        private static void WriteResponse(HttpListenerContext context, int statusCode, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);

            try
            {
                context.Response.StatusCode = statusCode;
                context.Response.ContentType = "text/plain";
                // The content length is the UTF-8 byte count, not the character count. For
                // example, "é" is one character but two bytes.
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            finally
            {
                try
                {
                    context.Response
                        .OutputStream
                        .Close();
                }
                catch
                {
                }

                try
                {
                    context.Response.Close();
                }
                catch
                {
                }
            }
        }
    }
}
