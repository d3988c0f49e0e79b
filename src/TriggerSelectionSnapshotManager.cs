/*
 * Declares plain data holders for a trigger selection snapshot: an enemy candidate with its
 * definition, danger level and spawn attempts, and a snapshot holding a generation number,
 * signature and arrays of enabled enemies, candidates, boons and events.
 */
using System;
using UnityEngine;

namespace RepoTwitchIntegration;

internal sealed class RtiEnemySelectionCandidate
{
    public string Name { get; set; } = "";
    public string Command { get; set; } = "";
    public EnemyDefinition? Definition { get; set; }
    public int DangerLevel { get; set; }
    public int SpawnAttempts { get; set; }
}

internal sealed class RtiTriggerSelectionSnapshot
{
    public int Generation { get; set; }
    public string Signature { get; set; } = "";
    public EnemyDefinition[] EnabledEnemies { get; set; } = Array.Empty<EnemyDefinition>();
    public RtiEnemySelectionCandidate[] EnemyCandidates { get; set; } = Array.Empty<RtiEnemySelectionCandidate>();
    public BoonDefinition[] EnabledBoons { get; set; } = Array.Empty<BoonDefinition>();
    public EventDefinition[] EnabledEvents { get; set; } = Array.Empty<EventDefinition>();
}
