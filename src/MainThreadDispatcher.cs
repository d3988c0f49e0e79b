/*
 * Runs work handed in from any thread on Unity's main thread, through a bounded queue. Spawn
 * creates one hidden GameObject that persists across scene loads, and Awake records the main
 * thread id and the singleton. Each Update runs a fixed series of per-frame ticks, then drains
 * queued actions within a count and time budget. TryEnqueue reserves a slot on a shared counter
 * before adding to the queue, so the counter can briefly run ahead of the queue's real length.
 * Coalesce keys fold repeat requests into one pending action, and rejections are tallied and
 * reported at most once per second.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace RepoTwitchIntegration
{
    public class MainThreadDispatcher : MonoBehaviour
    {
        private const int MaximumActionsPerFrame = 8;
        private const int QueuedActionWarningThreshold = 512;
        private const int MaximumQueuedActions = 1024;
        /// <summary>
        /// Non-critical callers are capped at 1024 - 128 = 896 queued actions, so critical work
        /// always has 128 slots that ordinary traffic cannot fill.
        /// </summary>
        private const int ReservedCriticalActions = 128;
        private const double MaximumActionMillisecondsPerFrame = 4;
        private static readonly ConcurrentQueue<QueuedMainThreadAction> ActionQueue =
            new ConcurrentQueue<QueuedMainThreadAction>();
        /// <summary>
        /// Used as a concurrent set of keys whose actions are still pending; the byte value is
        /// always 0 and only the keys matter.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> CoalescedActionKeys =
            new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        private sealed class QueuedMainThreadAction
        {
            public Action Action { get; set; } = null;
            public string CoalesceKey { get; set; } = "";
        }
        private static MainThreadDispatcher instance;
        /// <summary>
        /// Counts reserved slots: incremented before the action reaches the queue and decremented
        /// when Update dequeues it.
        /// </summary>
        private static int queuedActionCount;
        private static int mainThreadId;
        /// <summary>
        /// Rejections since the last Update; Update reads and resets it atomically.
        /// </summary>
        private static int rejectedActionCount;
        private float nextQueueWarningTime;
        private float nextQueueRejectionWarningTime;

        public static bool IsMainThread
        {
            // mainThreadId stays 0 until Awake runs, so this is false on every thread before the
            // dispatcher is awake.
            get { return mainThreadId > 0 && Thread.CurrentThread.ManagedThreadId == mainThreadId; }
        }

        public static int QueuedActionCount
        {
            // Clamped so callers never see a negative count.
            get { return Math.Max(0, Volatile.Read(ref queuedActionCount)); }
        }

        public static void Spawn()
        {
            // instance is assigned in Awake, so this guard relies on Awake having run for the
            // earlier spawn.
            if (instance != null)
            {
                return;
            }

            var go = new GameObject("RepoTwitchIntegration MainThreadDispatcher", typeof(MainThreadDispatcher));
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            Plugin.Log.LogInfo("MainThreadDispatcher spawned.");
        }

        public static void Enqueue(Action action)
        {
            TryEnqueue(action, false, "");
        }

        public static bool EnqueueCritical(Action action)
        {
            return TryEnqueue(action, true, "");
        }

        public static bool EnqueueCoalesced(string coalesceKey, Action action, bool critical = false)
        {
            return TryEnqueue(action, critical, coalesceKey);
        }

        public static bool TryEnqueue(Action action, bool critical, string coalesceKey)
        {
            if (action == null)
            {
                return false;
            }

            string key = coalesceKey ?? "";
            bool hasCoalesceKey = !string.IsNullOrWhiteSpace(key);
            // TryAdd fails when the key is already pending; the call still reports success because
            // the queued action covers this request.
            if (hasCoalesceKey && !CoalescedActionKeys.TryAdd(key, 0))
            {
                // An action with the same key is already queued; keep the pending one.
                return true;
            }

            // Example: with 896 slots taken, a non-critical call is rejected while a critical one
            // succeeds until the count reaches 1024.
            int capacity = critical ? MaximumQueuedActions : (MaximumQueuedActions - ReservedCriticalActions);
            while (true)
            {
                int observed = Volatile.Read(ref queuedActionCount);
                if (observed >= capacity)
                {
                    // The key was claimed above; release it so a later request with the same key
                    // can queue once space frees up.
                    if (hasCoalesceKey)
                    {
                        byte removed;
                        CoalescedActionKeys.TryRemove(key, out removed);
                    }
                    Interlocked.Increment(ref rejectedActionCount);
                    return false;
                }
                // Compare-exchange keeps two threads from both taking the last slot; if another
                // thread changed the count first, the loop re-reads and checks capacity again.
                if (Interlocked.CompareExchange(ref queuedActionCount, observed + 1, observed) == observed)
                {
                    break;
                }
            }

            ActionQueue.Enqueue(new QueuedMainThreadAction
            {
                Action = action,
                CoalesceKey = key
            });
            return true;
        }

        public static void StartRoutine(IEnumerator routine)
        {
            if (routine == null)
            {
                return;
            }
            // Calls from other threads are marshalled as critical actions, so this method re-runs
            // itself on the main thread.
            if (!IsMainThread)
            {
                EnqueueCritical(() => StartRoutine(routine));
                return;
            }

            if (instance == null)
            {
                Plugin.Log.LogWarning("Cannot start coroutine because MainThreadDispatcher is not ready.");
                return;
            }

            instance.StartCoroutine(routine);
        }

        private void Awake()
        {
            // Only the first dispatcher survives; extra copies destroy their own GameObject.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }
            instance = this;
            // Awake runs on the main thread, which makes this the id IsMainThread compares
            // against.
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            gameObject.AddComponent<RtiPausedQueueCallbacks>();
            RtiNetworkManager.RefreshRuntimeSnapshotOnMainThread();
            RtiTargetPlayerResolver.RefreshCacheOnMainThread(true);
            Plugin.Log.LogInfo("MainThreadDispatcher awake.");
        }

        private void Update()
        {
            RtiPlayableLevelGate.RefreshOnMainThread();
            RtiPlayerEffectLifecycle.TickOnMainThread();
            RtiNetworkManager.RefreshRuntimeSnapshotOnMainThread();
            RtiTargetPlayerResolver.RefreshCacheOnMainThread(false);
            Plugin.PollConfigFileChangesOnMainThread();
            ConfigFileOrderManager.TickPendingSave();
            RtiPausedTriggerQueue.TickOnMainThread();
            RtiConcurrentEventSlots.Tick();
            Plugin.FlushHttpTriggerQueueOnMainThread();

            // The time check comes before each action, so one slow action can overrun the budget.
            // Example: actions of 1.5 ms each stop after the third, at 4.5 ms elapsed.
            Stopwatch frameWork = Stopwatch.StartNew();
            int processed = 0;
            while (processed < MaximumActionsPerFrame &&
                   frameWork.Elapsed.TotalMilliseconds < MaximumActionMillisecondsPerFrame &&
                   ActionQueue.TryDequeue(out var queuedAction))
            {
                // The counter and key are released before the action runs, so the action can queue
                // a follow-up under the same key.
                Interlocked.Decrement(ref queuedActionCount);
                if (!string.IsNullOrWhiteSpace(queuedAction.CoalesceKey))
                {
                    byte removed;
                    CoalescedActionKeys.TryRemove(queuedAction.CoalesceKey, out removed);
                }
                // A throwing action is logged and counted, and the loop goes on to the next one.
                try
                {
                    queuedAction.Action();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("MainThreadDispatcher action failed: " + ex);
                }
                processed++;
            }

            int pending = Volatile.Read(ref queuedActionCount);
            // Unscaled time keeps the one-second throttle working while the game's time scale is
            // zero.
            if (pending >= QueuedActionWarningThreshold && Time.unscaledTime >= nextQueueWarningTime)
            {
                nextQueueWarningTime = Time.unscaledTime + 1f;
                Plugin.Log.LogWarning("MainThreadDispatcher queue high-water mark reached: " + pending +
                    " pending action(s). Processing remains limited to " + MaximumActionsPerFrame +
                    " actions and " + MaximumActionMillisecondsPerFrame.ToString("0.###") +
                    "ms per frame.");
                RtiCrashBreadcrumbs.MarkSessionEvent("MAIN_THREAD_ACTION_QUEUE_HIGH_WATERMARK",
                    "queued=" + pending,
                    true);
            }

            // The count is reset every frame even when the warning is throttled, so a logged
            // number covers only the current frame's rejections.
            int rejected = Interlocked.Exchange(ref rejectedActionCount, 0);
            if (rejected > 0 && Time.unscaledTime >= nextQueueRejectionWarningTime)
            {
                nextQueueRejectionWarningTime = Time.unscaledTime + 1f;
                Plugin.Log.LogWarning("MainThreadDispatcher rejected " + rejected +
                    " action(s) because the bounded queue was full. Maximum queued actions: " +
                    MaximumQueuedActions + "; reserved critical capacity: " +
                    ReservedCriticalActions + ".");
                RtiCrashBreadcrumbs.MarkSessionEvent("MAIN_THREAD_ACTION_QUEUE_REJECTED",
                    "rejected=" + rejected + "; queued=" + pending + "; maximum=" + MaximumQueuedActions + "; reservedCritical=" + ReservedCriticalActions,
                    true);
            }
        }
    }
}
