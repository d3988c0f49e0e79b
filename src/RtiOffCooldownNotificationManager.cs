/*
 * Schedules a one-shot notice for when a keyed cooldown expires. A per-key version number, held in
 * a locked dictionary, lets a later Schedule or Cancel supersede a waiting one. Each Schedule call
 * stores a new version and starts a coroutine holding that number. The coroutine polls real time
 * about once a second and stops when the stored version no longer matches. At expiry it claims the
 * key by removing it, runs the optional callback, and shows the trimmed message if messages are
 * enabled and shouldNotify allows it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RepoTwitchIntegration
{
    internal static class RtiOffCooldownNotificationManager
    {
        /// <summary>
        /// Guards ScheduleVersions, because Schedule and Cancel may run on other threads while the
        /// coroutines read the dictionary.
        /// </summary>
        private static readonly object ScheduleLock = new object();
        private static readonly Dictionary<string, int> ScheduleVersions =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public static void Schedule(
            string key,
            DateTime availableAtUtc,
            string message,
            Func<bool> shouldNotify = null,
            Action onAvailable = null)
        {
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            int scheduleVersion;
            lock (ScheduleLock)
            {
                // A key never seen, or already completed and removed, restarts counting from 0, so
                // its first schedule gets version 1.
                if (!ScheduleVersions.TryGetValue(key, out scheduleVersion))
                {
                    scheduleVersion = 0;
                }

                scheduleVersion++;
                ScheduleVersions[key] = scheduleVersion;
            }

            // The version is captured under the lock before the coroutine is queued, so the
            // coroutine compares against exactly the number this call stored.
            MainThreadDispatcher.Enqueue(() =>
                MainThreadDispatcher.StartRoutine(WaitForAvailability(
                    key,
                    scheduleVersion,
                    availableAtUtc,
                    message,
                    shouldNotify,
                    onAvailable)));
        }

        public static void Cancel(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            lock (ScheduleLock)
            {
                if (!ScheduleVersions.TryGetValue(key, out var version))
                {
                    version = 0;
                }

                // Cancel only raises the stored number. A coroutine holding the previous version
                // stops at its next check, within about a second.
                ScheduleVersions[key] = version + 1;
            }
        }

        private static IEnumerator WaitForAvailability(
            string key,
            int scheduleVersion,
            DateTime availableAtUtc,
            string message,
            Func<bool> shouldNotify,
            Action onAvailable)
        {
            while (true)
            {
                if (!IsCurrentSchedule(key, scheduleVersion))
                {
                    yield break;
                }

                // Compares absolute UTC times, so the countdown is not affected by how long each
                // wait actually lasted.
                var remainingSeconds = (availableAtUtc - DateTime.UtcNow).TotalSeconds;
                if (remainingSeconds <= 0d)
                {
                    break;
                }

                // The wait is capped at 1 second so cancellation is noticed promptly. For example,
                // 2.5 seconds remaining waits 1, then 1, then 0.5. WaitForSecondsRealtime ignores
                // Time.timeScale.
                yield return new WaitForSecondsRealtime((float)Math.Min(remainingSeconds, 1d));
            }

            // The version is re-checked and the key removed under one lock, so only the coroutine
            // holding the current version proceeds past this point.
            if (!TryCompleteSchedule(key, scheduleVersion))
            {
                yield break;
            }

            // The callback runs before the message checks, so it still fires when messages are
            // disabled or shouldNotify declines. Its exceptions are logged only with extended
            // logging on.
            if (onAvailable != null)
            {
                try
                {
                    onAvailable();
                }
                catch (Exception ex)
                {
                    if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogWarning("Chat command cooldown expiry callback failed: " + ex.Message);
                    }
                }
            }

            if (Plugin.MessageEnabled == null || !Plugin.MessageEnabled.Value)
            {
                yield break;
            }

            if (shouldNotify != null)
            {
                bool notify;
                try
                {
                    // A throwing shouldNotify is treated as false, so the message is skipped
                    // instead of the coroutine failing.
                    notify = shouldNotify();
                }
                catch
                {
                    notify = false;
                }

                if (!notify)
                {
                    yield break;
                }
            }

            // Uses 6 seconds when the duration setting is unbound, and at least 1 second
            // otherwise.
            var duration = Plugin.MessageDuration == null ? 6f : Mathf.Max(1f, Plugin.MessageDuration.Value);
            RepoMessageManager.ShowMessage(message.Trim(), duration, false);

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo("Displayed chat command off-cooldown notification: " + message.Trim());
            }
        }

        private static bool IsCurrentSchedule(string key, int scheduleVersion)
        {
            lock (ScheduleLock)
            {
                return ScheduleVersions.TryGetValue(key, out var version) && version == scheduleVersion;
            }
        }

        private static bool TryCompleteSchedule(string key, int scheduleVersion)
        {
            lock (ScheduleLock)
            {
                if (!ScheduleVersions.TryGetValue(key, out var version) || version != scheduleVersion)
                {
                    return false;
                }

                ScheduleVersions.Remove(key);
                return true;
            }
        }
    }
}
