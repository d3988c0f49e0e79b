/*
 * Keeps a published snapshot of which events can currently be picked, rebuilt on the main thread
 * by TickMainThread and read from any thread through GetCurrentSnapshot. Callers request rebuilds
 * by setting integer flags with Interlocked; TickMainThread clears and acts on them, and otherwise
 * rebuilds at most every 0.5 s of real time. Mimic availability, which also carries the cached
 * donation calculation base, is re-evaluated at most every 10 s unless a request, a level change
 * or an asset refresh forces it. Each rebuild filters EventRegistry.Events, then PublishSnapshot
 * compares a signature string and swaps in a new object only when something changed or the caller
 * forces a record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using UnityEngine;

namespace RepoTwitchIntegration;

/// <summary>
/// Result of the mimic evaluation carried inside each event snapshot; it also holds the donation
/// calculation base that TryGetCachedDonationCalculationBase hands out.
/// </summary>
internal sealed class RtiMimicSelectionAvailabilitySnapshot
{
    public bool Available { get; set; }
    public DonationValueMethod DonationMethod { get; set; }
    public bool HasDynamicCalculationBase { get; set; }
    public float CalculationBaseValue { get; set; }
    public string CalculationBaseLabel { get; set; } = "";
    public bool UsedStaticFallback { get; set; }
    public bool SmallSurplusAvailable { get; set; }
    public bool MediumSurplusAvailable { get; set; }
    public bool LargeSurplusAvailable { get; set; }
    public string Report { get; set; } = "";

    /// <summary>
    /// Builds the "not available" state with every flag false and the Static donation method; a
    /// null report becomes an empty string.
    /// </summary>
    public static RtiMimicSelectionAvailabilitySnapshot Unavailable(string report)
    {
        return new RtiMimicSelectionAvailabilitySnapshot
        {
            Available = false,
            DonationMethod = DonationValueMethod.Static,
            HasDynamicCalculationBase = false,
            CalculationBaseValue = 0f,
            CalculationBaseLabel = "",
            UsedStaticFallback = false,
            SmallSurplusAvailable = false,
            MediumSurplusAvailable = false,
            LargeSurplusAvailable = false,
            Report = report ?? ""
        };
    }
}

internal sealed class RtiEventSelectionSnapshot
{
    public int Generation { get; set; }
    public string LevelKey { get; set; } = "";
    public bool Playable { get; set; }
    public EventDefinition[] SelectableEvents { get; set; } = Array.Empty<EventDefinition>();
    public string[] SelectableCommands { get; set; } = Array.Empty<string>();
    public bool TetherAvailable { get; set; }
    public RtiMimicSelectionAvailabilitySnapshot MimicAvailability { get; set; } =
        RtiMimicSelectionAvailabilitySnapshot.Unavailable("Mimic availability has not been evaluated.");
    public string CandidateChecks { get; set; } = "";
    /// <summary>
    /// Pipe-joined key that PublishSnapshot compares to decide whether a rebuild changed anything.
    /// </summary>
    public string Signature { get; set; } = "";

    /// <summary>
    /// Matches by reference first, then by command ignoring case, so a different EventDefinition
    /// object with the same command also counts; null candidates are skipped.
    /// </summary>
    public bool IsSelectable(EventDefinition? eventDefinition)
    {
        if (eventDefinition == null || SelectableEvents == null)
            return false;

        foreach (EventDefinition candidate in SelectableEvents)
        {
            if (ReferenceEquals(candidate, eventDefinition))
                return true;

            if (candidate != null && string.Equals(candidate.Command, eventDefinition.Command, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    public string BuildLogDetails()
    {
        // A null mimic snapshot is replaced by a placeholder so the log line can always be built;
        // surplus flags print as small/medium/large.
        RtiMimicSelectionAvailabilitySnapshot mimic = MimicAvailability ?? RtiMimicSelectionAvailabilitySnapshot.Unavailable("Mimic availability snapshot was null.");
        return "generation=" + Generation
            + "; playable=" + Playable
            + "; levelKey=" + LevelKey
            + "; selectableCount=" + (SelectableEvents?.Length ?? 0)
            + "; selectableCommands=" + string.Join(",", SelectableCommands ?? Array.Empty<string>())
            + "; tetherAvailable=" + TetherAvailable
            + "; mimicAvailable=" + mimic.Available
            + "; donationMethod=" + mimic.DonationMethod
            + "; dynamicCalculationBase=" + mimic.HasDynamicCalculationBase
            + "; calculationBaseLabel=" + mimic.CalculationBaseLabel
            + "; calculationBaseValue=" + mimic.CalculationBaseValue.ToString("0.###", CultureInfo.InvariantCulture)
            + "; staticFallback=" + mimic.UsedStaticFallback
            + "; surplusAssets=" + mimic.SmallSurplusAvailable + "/" + mimic.MediumSurplusAvailable + "/" + mimic.LargeSurplusAvailable
            + "; candidateChecks=" + CandidateChecks
            + "; mimicReport=" + mimic.Report;
    }
}

internal static class RtiEventSelectionSnapshotManager
{
    /// <summary>
    /// Both intervals are measured against Time.realtimeSinceStartup, so they keep running while
    /// game time is paused or scaled.
    /// </summary>
    private const float SelectionRefreshIntervalSeconds = 0.5f;
    private const float DonationRefreshIntervalSeconds = 10f;

    /// <summary>
    /// Starts at generation 0 with signature "uninitialized", which no built signature can equal
    /// because those begin with True or False, so the first publication always goes through.
    /// </summary>
    private static RtiEventSelectionSnapshot currentSnapshot = new RtiEventSelectionSnapshot
    {
        Generation = 0,
        Playable = false,
        LevelKey = "",
        SelectableEvents = Array.Empty<EventDefinition>(),
        SelectableCommands = Array.Empty<string>(),
        TetherAvailable = false,
        MimicAvailability = RtiMimicSelectionAvailabilitySnapshot.Unavailable("Event selection snapshot has not been initialized."),
        CandidateChecks = "",
        Signature = "uninitialized"
    };

    /// <summary>
    /// Ints rather than bools because Interlocked.Exchange has no bool overload; both start at 1 so
    /// the first tick rebuilds and refreshes mimic assets.
    /// </summary>
    private static int immediateRefreshRequested = 1;
    private static int mimicAssetRefreshRequested = 1;
    /// <summary>
    /// These timers, lastLevelKey and the mimic cache are touched only inside TickMainThread.
    /// </summary>
    private static float nextSelectionRefreshAtRealtime;
    private static float nextDonationRefreshAtRealtime;
    private static string lastLevelKey = "";
    private static RtiMimicSelectionAvailabilitySnapshot cachedMimicAvailability =
        RtiMimicSelectionAvailabilitySnapshot.Unavailable("Mimic availability has not been refreshed.");

    /// <summary>
    /// Forces a full rebuild, including the mimic asset refresh, before the first regular tick.
    /// </summary>
    public static void Initialize()
    {
        RequestImmediateRefresh(true);
        TickMainThread();
    }

    /// <summary>
    /// Only records the request; the rebuild happens in the next TickMainThread call.
    /// </summary>
    public static void RequestImmediateRefresh(bool refreshMimicAssets)
    {
        Interlocked.Exchange(ref immediateRefreshRequested, 1);
        if (refreshMimicAssets)
            Interlocked.Exchange(ref mimicAssetRefreshRequested, 1);
    }

    public static void NotifyEventAssetWarmupCompleted()
    {
        RequestImmediateRefresh(true);
    }

    /// <summary>
    /// Rebuilds immediately but leaves the mimic asset refresh flag as it was; like TickMainThread
    /// it must run on the main thread because it reads Unity time.
    /// </summary>
    public static void RefreshNowForExecution()
    {
        RequestImmediateRefresh(false);
        TickMainThread();
    }

    public static void TickMainThread()
    {
        float now = Time.realtimeSinceStartup;
        // Reading and clearing the flag in one step means a request that arrives while this tick
        // runs is kept for the next tick.
        bool immediate = Interlocked.Exchange(ref immediateRefreshRequested, 0) != 0;
        // For example, after a rebuild at 10.0 s the next is due at 10.5 s, so a tick at 10.3 s
        // without a request returns here.
        if (!immediate && now < nextSelectionRefreshAtRealtime)
            return;

        nextSelectionRefreshAtRealtime = now + SelectionRefreshIntervalSeconds;

        string levelKey;
        string report;
        // When no playable level exists, clearing lastLevelKey makes the next playable level count
        // as changed, and an empty, non-playable snapshot is published.
        if (!RtiPlayableLevelGate.TryEvaluateCurrentStateOnMainThread(out levelKey, out report))
        {
            lastLevelKey = "";
            cachedMimicAvailability = RtiMimicSelectionAvailabilitySnapshot.Unavailable(
                "No playable generated level was available. " + report);
            PublishSnapshot(
                false,
                "",
                Array.Empty<EventDefinition>(),
                false,
                cachedMimicAvailability,
                "playable=False:" + report,
                immediate);
            return;
        }

        // A new level resets the donation timer and forces a mimic asset refresh, which the
        // Exchange below then consumes.
        bool levelChanged = !string.Equals(levelKey, lastLevelKey, StringComparison.OrdinalIgnoreCase);
        if (levelChanged)
        {
            lastLevelKey = levelKey;
            nextDonationRefreshAtRealtime = 0f;
            Interlocked.Exchange(ref mimicAssetRefreshRequested, 1);
        }

        bool refreshMimicAssets = Interlocked.Exchange(ref mimicAssetRefreshRequested, 0) != 0;
        // Otherwise the cached mimic result is reused; with a steady level and 0.5 s rebuilds,
        // mimic is re-evaluated only about every 10 s.
        if (immediate || levelChanged || refreshMimicAssets || now >= nextDonationRefreshAtRealtime)
        {
            cachedMimicAvailability = RepoBoonExecutor.EvaluateMimicSelectionAvailabilityOnMainThread(
                levelKey,
                refreshMimicAssets || levelChanged);
            nextDonationRefreshAtRealtime = now + DonationRefreshIntervalSeconds;
        }

        bool tetherAvailable = RtiTetherManager.HasAtLeastTwoAlivePlayersCached();
        List<EventDefinition> selectable = new List<EventDefinition>();
        StringBuilder checks = new StringBuilder();

        // Every non-null definition is recorded in checks as "command=True(reason)", whether or
        // not it ends up selectable.
        foreach (EventDefinition definition in EventRegistry.Events)
        {
            if (definition == null)
                continue;

            bool available;
            string reason;
            if (!definition.Enabled)
            {
                available = false;
                reason = "disabled";
            }
            else if (string.Equals(definition.Command, "eventmimic", StringComparison.OrdinalIgnoreCase))
            {
                available = cachedMimicAvailability.Available;
                reason = available ? "mimic-cache-available" : "mimic-cache-unavailable";
            }
            else if (string.Equals(definition.Command, "eventtether", StringComparison.OrdinalIgnoreCase))
            {
                available = tetherAvailable;
                reason = available ? "two-or-more-alive-players" : "fewer-than-two-alive-players";
            }
            else
            {
                available = true;
                reason = "enabled";
            }

            if (checks.Length > 0)
                checks.Append(",");
            checks.Append(definition.Command);
            checks.Append("=");
            checks.Append(available);
            checks.Append("(");
            checks.Append(reason);
            checks.Append(")");

            if (available)
                selectable.Add(definition);
        }

        // A request, a level change or an asset refresh forces publication even if the signature
        // is unchanged.
        PublishSnapshot(
            true,
            levelKey,
            selectable.ToArray(),
            tetherAvailable,
            cachedMimicAvailability,
            checks.ToString(),
            immediate || levelChanged || refreshMimicAssets);
    }

    public static RtiEventSelectionSnapshot GetCurrentSnapshot()
    {
        // Pairs with the Interlocked.Exchange in PublishSnapshot so readers on other threads see a
        // fully built snapshot object.
        return Volatile.Read(ref currentSnapshot);
    }

    public static bool IsEventSelectable(EventDefinition? eventDefinition)
    {
        return GetCurrentSnapshot().IsSelectable(eventDefinition);
    }

    /// <summary>
    /// Reads the published snapshot, not the main-thread cache, so it can lag by up to one rebuild.
    /// </summary>
    public static bool IsMimicAvailable(out string report)
    {
        RtiMimicSelectionAvailabilitySnapshot mimic = GetCurrentSnapshot().MimicAvailability ?? RtiMimicSelectionAvailabilitySnapshot.Unavailable("Mimic availability snapshot was null.");
        report = mimic.Report ?? "";
        return mimic.Available;
    }

    /// <summary>
    /// Succeeds only when the cached base is dynamic, was computed for the same method and exceeds
    /// 0.001; for example a cache built for another method returns false with the mimic report
    /// attached.
    /// </summary>
    public static bool TryGetCachedDonationCalculationBase(DonationValueMethod method, out float calculationBaseValue, out string report)
    {
        calculationBaseValue = 0f;
        report = "";

        RtiMimicSelectionAvailabilitySnapshot mimic = GetCurrentSnapshot().MimicAvailability ?? RtiMimicSelectionAvailabilitySnapshot.Unavailable("Mimic availability snapshot was null.");
        if (!mimic.HasDynamicCalculationBase || mimic.DonationMethod != method || mimic.CalculationBaseValue <= 0.001f)
        {
            report = "No matching dynamic Donation calculation base was cached. " + mimic.Report;
            return false;
        }

        calculationBaseValue = mimic.CalculationBaseValue;
        report = "Used main-thread event selection snapshot generation " + GetCurrentSnapshot().Generation
            + ". Base label: " + mimic.CalculationBaseLabel
            + "; value: " + calculationBaseValue.ToString("0.###", CultureInfo.InvariantCulture) + ".";
        return true;
    }

    private static void PublishSnapshot(
        bool playable,
        string levelKey,
        EventDefinition[] selectableEvents,
        bool tetherAvailable,
        RtiMimicSelectionAvailabilitySnapshot mimicAvailability,
        string candidateChecks,
        bool forceRecord)
    {
        RtiEventSelectionSnapshot oldSnapshot = GetCurrentSnapshot();
        EventDefinition[] safeEvents = selectableEvents ?? Array.Empty<EventDefinition>();
        // Parallel to the event array; a null entry yields an empty command string.
        string[] commands = new string[safeEvents.Length];
        for (int i = 0; i < safeEvents.Length; i++)
            commands[i] = safeEvents[i]?.Command ?? "";

        RtiMimicSelectionAvailabilitySnapshot mimic = mimicAvailability ?? RtiMimicSelectionAvailabilitySnapshot.Unavailable("Mimic availability snapshot was null during publication.");
        // Leaves out Generation, CandidateChecks and the mimic Report, so changes only to those
        // texts do not publish unless forced; the base value is rounded, so 12.3451 and 12.3454
        // both sign as 12.345.
        string signature = playable
            + "|" + levelKey
            + "|" + string.Join(",", commands)
            + "|" + tetherAvailable
            + "|" + mimic.Available
            + "|" + mimic.DonationMethod
            + "|" + mimic.HasDynamicCalculationBase
            + "|" + mimic.CalculationBaseValue.ToString("0.###", CultureInfo.InvariantCulture)
            + "|" + mimic.UsedStaticFallback
            + "|" + mimic.SmallSurplusAvailable
            + "|" + mimic.MediumSurplusAvailable
            + "|" + mimic.LargeSurplusAvailable;

        if (!forceRecord && string.Equals(oldSnapshot.Signature, signature, StringComparison.Ordinal))
            return;

        // Generation increases by one only when a snapshot is actually published.
        RtiEventSelectionSnapshot newSnapshot = new RtiEventSelectionSnapshot
        {
            Generation = oldSnapshot.Generation + 1,
            Playable = playable,
            LevelKey = levelKey ?? "",
            SelectableEvents = safeEvents,
            SelectableCommands = commands,
            TetherAvailable = tetherAvailable,
            MimicAvailability = mimic,
            CandidateChecks = candidateChecks ?? "",
            Signature = signature
        };

        // The reference swap makes the whole snapshot visible at once; the breadcrumb is recorded
        // afterwards with the new details.
        Interlocked.Exchange(ref currentSnapshot, newSnapshot);
        RtiCrashBreadcrumbs.MarkSessionEvent("EVENT_SELECTION_SNAPSHOT_PUBLISHED", newSnapshot.BuildLogDetails(), true);
    }
}
