/*
 * Gates trigger execution with a kill switch, a queue size limit and a global cooldown measured
 * from the last successful trigger. Callers check CanQueue before enqueueing, wait
 * GetGlobalCooldownDelayMilliseconds before running, and report each outcome to MarkTriggerResult.
 * The last-success time is shared under a lock. When the enable toggle is off, the queue cap
 * becomes 1024 and the cooldown delay is zero, while the kill switch still applies.
 */
using System;
using BepInEx.Configuration;

namespace RepoTwitchIntegration
{
    public static class TriggerSafetyManager
    {
        private static readonly object CooldownLock = new object();
        /// <summary>
        /// MinValue means no success has been recorded yet, so the first trigger waits for nothing.
        /// </summary>
        private static DateTime lastSuccessfulTriggerUtc = DateTime.MinValue;

        private static ConfigEntry<bool> enabledConfig;
        private static ConfigEntry<bool> globalTriggerKillSwitchConfig;
        private static ConfigEntry<float> globalCooldownSecondsConfig;
        private static ConfigEntry<int> maximumQueueSizeConfig;

        public static void BindConfigs(ConfigFile config)
        {
            enabledConfig = ConfigFileOrderManager.Bind(
                config,
                "Global Options",
                "Queue and Global Cooldown",
                true,
                "If enabled, the below trigger queue limits and global cooldown are enforced."
            );

            globalCooldownSecondsConfig = ConfigFileOrderManager.Bind(
                config,
                "Global Options",
                "Global Cooldown (Seconds)",
                0.5f,
                "Minimum number of seconds between successful trigger executions. (This is for performance purposes)"
            );

            maximumQueueSizeConfig = ConfigFileOrderManager.Bind(
                config,
                "Global Options",
                "Maximum Queue Size",
                50,
                "Maximum number of triggers that can wait in the queue before new triggers are rejected."
            );

            globalTriggerKillSwitchConfig = ConfigFileOrderManager.Bind(
                config,
                "Global Options",
                "Global Trigger Kill Switch",
                false,
                "If enabled, enemy and event triggers are blocked before execution. Leave this disabled."
            );
        }

        /// <summary>
        /// Reads false until BindConfigs has run.
        /// </summary>
        public static bool IsGlobalTriggerKillSwitchActive()
        {
            return globalTriggerKillSwitchConfig != null && globalTriggerKillSwitchConfig.Value;
        }

        public static bool CanQueue(int currentQueueCount, out string reason)
        {
            reason = "";

            // Example: a configured 0 becomes 1, 5000 becomes 1024, and with the toggle off the
            // cap is 1024.
            int maxQueueSize = IsEnabled() ? Math.Min(1024, Math.Max(1, maximumQueueSizeConfig != null ? maximumQueueSizeConfig.Value : 50)) : 1024;

            // A count equal to the cap is already full: with a cap of 50, the 51st entry is
            // rejected.
            if (currentQueueCount >= maxQueueSize)
            {
                reason =
                    "Trigger queue is full. " +
                    "Current queue size: " + currentQueueCount + "/" + maxQueueSize + ".";
                return false;
            }

            return true;
        }

        public static int GetGlobalCooldownDelayMilliseconds()
        {
            if (!IsEnabled())
            {
                return 0;
            }

            // Negative values count as no cooldown, and so does an unbound entry.
            float cooldownSeconds = Math.Max(
                0f,
                globalCooldownSecondsConfig != null
                    ? globalCooldownSecondsConfig.Value
                    : 0f
            );

            if (cooldownSeconds <= 0f)
            {
                return 0;
            }

            lock (CooldownLock)
            {
                if (lastSuccessfulTriggerUtc == DateTime.MinValue)
                {
                    return 0;
                }

                // Example: last success at t, cooldown 0.5 and now t+0.2 seconds gives 300 ms; the
                // value is rounded up so the wait never ends early.
                DateTime nextAllowedUtc = lastSuccessfulTriggerUtc.AddSeconds(cooldownSeconds);
                TimeSpan remaining = nextAllowedUtc - DateTime.UtcNow;

                if (remaining.TotalMilliseconds <= 0)
                {
                    return 0;
                }

                return Math.Max(
                    0,
                    (int)Math.Ceiling(remaining.TotalMilliseconds)
                );
            }
        }

        /// <summary>
        /// Only a status of Success, compared ignoring case, restarts the cooldown, so failed
        /// triggers do not delay the next one.
        /// </summary>
        public static void MarkTriggerResult(TriggerResult result)
        {
            if (result == null)
            {
                return;
            }

            if (!IsEnabled())
            {
                return;
            }

            if (!string.Equals(
                    result.Status,
                    "Success",
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            lock (CooldownLock)
            {
                lastSuccessfulTriggerUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Treated as enabled before BindConfigs has run.
        /// </summary>
        private static bool IsEnabled()
        {
            return enabledConfig == null || enabledConfig.Value;
        }
    }
}
