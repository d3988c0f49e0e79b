/*
 * Builds and publishes one shared snapshot of the enabled enemies, boons and events, so selection
 * calls read a consistent set without scanning the registries each time. TickMainThread rebuilds
 * only on the Unity main thread. It runs at most once per half second unless
 * RequestImmediateRefresh has set a flag. It replaces the published object only when a signature
 * string changes or the refresh was forced. Readers take the reference with Volatile.Read and use
 * its arrays, and random picks share one System.Random under a lock. Initialize has to run on the
 * main thread for its first tick to build anything.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace RepoTwitchIntegration
{
    internal static class RtiTriggerSelectionSnapshotManager
    {
        private static readonly object RandomLock = new object();
        private static readonly System.Random Random = new System.Random();

        /// <summary>
        /// Published before the first build, with Generation 0 and no arrays. This is why every
        /// reader falls back to Array.Empty when a field is null.
        /// </summary>
        private static RtiTriggerSelectionSnapshot currentSnapshot = new RtiTriggerSelectionSnapshot
        {
            Generation = 0,
            Signature = "uninitialized"
        };

        /// <summary>
        /// Starts at 1 so the first main-thread tick builds regardless of the timer. It is an int
        /// so that Interlocked can set and clear it from any thread.
        /// </summary>
        private static int immediateRefreshRequested = 1;
        private const float RefreshIntervalSeconds = 0.5f;
        private static float nextRefreshRealtime;

        public static void Initialize()
        {
            RequestImmediateRefresh();
            TickMainThread();
        }

        public static void RequestImmediateRefresh()
        {
            Interlocked.Exchange(ref immediateRefreshRequested, 1);
        }

        public static void TickMainThread()
        {
            if (!MainThreadDispatcher.IsMainThread)
            {
                return;
            }

            float now = Time.realtimeSinceStartup;
            // Reads and clears the flag in one atomic step. A request made after this point stays
            // set and is served on a later tick instead of being lost.
            bool immediate = Interlocked.Exchange(ref immediateRefreshRequested, 0) != 0;
            // This is the throttle. With nextRefreshRealtime at 10.5, a tick at 10.2 returns,
            // while a tick at 10.6 rebuilds and moves the deadline to 11.1.
            if (!immediate && now < nextRefreshRealtime)
            {
                return;
            }

            // The deadline moves even when the signature turns out unchanged, so registry scans
            // stay at two per second at most.
            nextRefreshRealtime = now + RefreshIntervalSeconds;

            List<EnemyDefinition> enemies = EnemyRegistry.GetEnabledEnemiesForWarmupSnapshot(includeModdedEnemies: true);
            List<RtiEnemySelectionCandidate> enemyCandidates = new List<RtiEnemySelectionCandidate>();
            foreach (EnemyDefinition enemy in enemies)
            {
                if (enemy == null)
                {
                    continue;
                }

                enemyCandidates.Add(new RtiEnemySelectionCandidate
                {
                    Name = enemy.Name ?? "",
                    Command = enemy.Command ?? "",
                    DangerLevel = enemy.DangerLevel,
                    SpawnAttempts = enemy.SpawnAttempts,
                    Definition = enemy
                });
            }

            List<BoonDefinition> boons = BoonRegistry.GetEnabledBoonsForSelectionSnapshot();
            List<EventDefinition> events = new List<EventDefinition>();
            foreach (EventDefinition eventDefinition in EventRegistry.Events)
            {
                if (eventDefinition != null && eventDefinition.Enabled)
                {
                    events.Add(eventDefinition);
                }
            }

            // The signature covers only each enemy's command plus danger level, the boon commands
            // and the event commands, in registry order, with the three parts split by '|'. A
            // change to any other property, such as SpawnAttempts, does not republish unless a
            // refresh is forced.
            string signature =
                string.Join(",", enemyCandidates.ConvertAll(candidate => candidate.Command + ":" + candidate.DangerLevel)) +
                "|" +
                string.Join(",", boons.ConvertAll(boon => boon != null ? boon.Command ?? "" : "")) +
                "|" +
                string.Join(",", events.ConvertAll(eventDefinition => eventDefinition != null ? eventDefinition.Command ?? "" : ""));

            RtiTriggerSelectionSnapshot previous = Volatile.Read(ref currentSnapshot);
            // A forced refresh skips this check, so it always publishes and increments Generation,
            // even when nothing changed.
            if (!immediate && string.Equals(previous.Signature, signature, StringComparison.Ordinal))
            {
                return;
            }

            // The snapshot is filled completely before it is published, so no reader sees it
            // half-built. ToArray copies the lists, so the arrays don't share storage with the
            // local lists.
            RtiTriggerSelectionSnapshot next = new RtiTriggerSelectionSnapshot
            {
                Generation = previous.Generation + 1,
                Signature = signature,
                EnabledEnemies = enemies.ToArray(),
                EnemyCandidates = enemyCandidates.ToArray(),
                EnabledBoons = boons.ToArray(),
                EnabledEvents = events.ToArray()
            };

            // Interlocked.Exchange publishes with a full fence, which pairs with the Volatile.Read
            // in each reader.
            Interlocked.Exchange(ref currentSnapshot, next);
            RtiCrashBreadcrumbs.MarkSessionEvent(
                "TRIGGER_SELECTION_SNAPSHOT_PUBLISHED",
                "generation=" + next.Generation +
                "; enemies=" + next.EnemyCandidates.Length +
                "; boons=" + next.EnabledBoons.Length +
                "; events=" + next.EnabledEvents.Length);
        }

        public static EnemyDefinition GetRandomEnemyDefinition(int dangerLevel = 0)
        {
            RtiEnemySelectionCandidate candidate = GetRandomEnemyCandidate(dangerLevel);
            return candidate?.Definition;
        }

        public static RtiEnemySelectionCandidate GetRandomEnemyCandidate(int dangerLevel = 0)
        {
            RtiEnemySelectionCandidate[] enemies = Volatile.Read(ref currentSnapshot).EnemyCandidates ??
                                                   Array.Empty<RtiEnemySelectionCandidate>();
            List<RtiEnemySelectionCandidate> filteredEnemies = new List<RtiEnemySelectionCandidate>();
            foreach (RtiEnemySelectionCandidate enemy in enemies)
            {
                if (enemy == null)
                {
                    continue;
                }

                // A dangerLevel of 0 or less means any level; otherwise only exact matches count.
                // For example, 2 over levels [1, 2, 2, 3] chooses between the two level-2
                // candidates.
                if (dangerLevel > 0 && enemy.DangerLevel != dangerLevel)
                {
                    continue;
                }

                filteredEnemies.Add(enemy);
            }

            if (filteredEnemies.Count == 0)
            {
                return null;
            }

            // System.Random is not thread-safe, and these calls are not restricted to the main
            // thread, so every draw takes RandomLock.
            lock (RandomLock)
            {
                return filteredEnemies[Random.Next(filteredEnemies.Count)];
            }
        }

        public static RtiEnemySelectionCandidate GetEnemyCandidateByCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return null;

            // The request and each candidate's command both pass through NormalizeKey and are then
            // compared ignoring case. The first match in snapshot order wins.
            string normalizedCommand = TriggerAliasRegistry.NormalizeKey(command);
            RtiEnemySelectionCandidate[] enemies = Volatile.Read(ref currentSnapshot).EnemyCandidates ??
                                                   Array.Empty<RtiEnemySelectionCandidate>();
            foreach (RtiEnemySelectionCandidate enemy in enemies)
            {
                if (enemy == null)
                {
                    continue;
                }
                if (string.Equals(TriggerAliasRegistry.NormalizeKey(enemy.Command), normalizedCommand, StringComparison.OrdinalIgnoreCase))
                {
                    return enemy;
                }
            }

            return null;
        }

        public static EnemyDefinition GetEnemyDefinitionByCommand(string command)
        {
            RtiEnemySelectionCandidate candidate = GetEnemyCandidateByCommand(command);
            return candidate?.Definition;
        }

        public static BoonDefinition GetRandomBoonDefinition()
        {
            BoonDefinition[] boons = Volatile.Read(ref currentSnapshot).EnabledBoons ?? Array.Empty<BoonDefinition>();
            if (boons.Length == 0)
            {
                return null;
            }

            lock (RandomLock)
            {
                return boons[Random.Next(boons.Length)];
            }
        }

        /// <summary>
        /// Unlike the enemy lookup, boon commands are not normalized; only case is ignored.
        /// </summary>
        public static BoonDefinition GetBoonDefinitionByCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return null;
            BoonDefinition[] boons = Volatile.Read(ref currentSnapshot).EnabledBoons ?? Array.Empty<BoonDefinition>();
            foreach (BoonDefinition boon in boons)
            {
                if (boon != null && string.Equals(boon.Command, command, StringComparison.OrdinalIgnoreCase))
                {
                    return boon;
                }
            }

            return null;
        }

        public static bool HasAnyEnabledEnemy()
        {
            return (Volatile.Read(ref currentSnapshot).EnemyCandidates ?? Array.Empty<RtiEnemySelectionCandidate>()).Length > 0;
        }

        /// <summary>
        /// Here 0 is a real level, matched exactly, unlike GetRandomEnemyCandidate where 0 means
        /// any level.
        /// </summary>
        public static bool HasAnyEnabledEnemyByDangerLevel(int dangerLevel)
        {
            RtiEnemySelectionCandidate[] enemies = Volatile.Read(ref currentSnapshot).EnemyCandidates ??
                                                   Array.Empty<RtiEnemySelectionCandidate>();
            foreach (RtiEnemySelectionCandidate enemy in enemies)
            {
                if (enemy != null && enemy.DangerLevel == dangerLevel)
                {
                    return true;
                }
            }

            return false;
        }

        public static bool HasAnyEnabledBoon()
        {
            return (Volatile.Read(ref currentSnapshot).EnabledBoons ?? Array.Empty<BoonDefinition>()).Length > 0;
        }

        /// <summary>
        /// Reads RtiEventSelectionSnapshotManager's SelectableEvents, not this class's
        /// EnabledEvents, so its answer comes from a different snapshot than
        /// GetEventDefinitionByCommand uses.
        /// </summary>
        public static bool HasAnyEnabledEvent()
        {
            RtiEventSelectionSnapshot snapshot = RtiEventSelectionSnapshotManager.GetCurrentSnapshot();
            return (snapshot.SelectableEvents ?? Array.Empty<EventDefinition>()).Length > 0;
        }

        /// <summary>
        /// Matches the command case-insensitively, without normalization, against the events whose
        /// Enabled was true at the last rebuild.
        /// </summary>
        public static EventDefinition GetEventDefinitionByCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return null;
            EventDefinition[] events = Volatile.Read(ref currentSnapshot).EnabledEvents ?? Array.Empty<EventDefinition>();
            foreach (EventDefinition eventDefinition in events)
            {
                if (eventDefinition != null && string.Equals(eventDefinition.Command, command, StringComparison.OrdinalIgnoreCase))
                {
                    return eventDefinition;
                }
            }

            return null;
        }
    }
}
