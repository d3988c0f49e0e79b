/*
 * Maps a TriggerRequest's Effect to a TriggerResult that describes what was selected: status,
 * result type, name, command and enemy details. Execute first requires a playable level, then
 * tests effects in a fixed order. The random variants ("enemyrandom", the tier commands,
 * "boonrandom", "eventrandom") must come before their StartsWith prefix checks, or they would be
 * looked up as specific commands. Enemy, boon and event choices come from
 * RtiTriggerSelectionSnapshotManager, BoonRegistry and EventRegistry, while TTS and love potion
 * requests are handed to their own managers.
 */
using System;
using ExitGames.Client.Photon;

namespace RepoTwitchIntegration
{
	public static class TriggerRouter
	{
		/// <summary>
		/// Every result produced here copies Effect and User from the request and has Status
		/// "Success" or "Ignored".
		/// </summary>
		public static TriggerResult Execute(TriggerRequest request)
		{
			// The level gate runs before any effect matching, so even unknown effects are Ignored
			// outside a playable level, with the gate's reason appended.
			if (!RtiPlayableLevelGate.TryGetSnapshot(out string levelName, out string reason))
			{
				return new TriggerResult
				{
					Status = "Ignored",
					Effect = request.Effect,
					User = request.User,
					Message = "Triggers are only accepted during a fully generated playable level. " + reason,
				};
			}
			// Compared case-insensitively. The later "==" checks such as "test" and "eventrandom"
			// are case-sensitive.
			if (string.Equals(request.Effect, "raidgnomes", StringComparison.OrdinalIgnoreCase))
			{
				// Succeeds only for a "raid" trigger with raids enabled and at least 4 viewers; 3
				// viewers gives Ignored. ResultType is "raidGnomes" either way.
				bool success = string.Equals(request.TriggerKind, "raid", StringComparison.OrdinalIgnoreCase) && RepoTwitchTriggerOptions.RaidEnabled && request.RaidViewers >= 4;
				return new TriggerResult { Status = success ? "Success" : "Ignored", Effect = request.Effect, User = request.User, ResultType = "raidGnomes", SelectedName = "Raid Gnomes", SelectedCommand = "raidgnomes", Message = success ? "Raid reinforcements ready for host admission." : "Raid reinforcements disabled or invalid." };
			}
			if (string.Equals(request.Effect, "twitchtts", StringComparison.OrdinalIgnoreCase))
			{
				return RtiTwitchTtsTriggerManager.BuildTriggerResult(request);
			}
			// Any request that carries MessageOnlyText becomes a message result whatever its
			// Effect, as long as it was not raidgnomes or twitchtts.
			if (!string.IsNullOrWhiteSpace(request.MessageOnlyText) || request.Effect == "message")
			{
				// With no MessageOnlyText, the default text fills both Message and
				// MessageOnlyText.
				string messageText = !string.IsNullOrWhiteSpace(request.MessageOnlyText) ? request.MessageOnlyText : "Message trigger executed.";
				return new TriggerResult
				{
					Status = "Success",
					Effect = request.Effect,
					User = request.User,
					Message = messageText,
					MessageOnlyText = messageText,
					ResultType = "message",
				};
			}
			if (request.Effect == "test")
			{
				return new TriggerResult
				{
					Status = "Success",
					Effect = request.Effect,
					User = request.User,
					Message = "Test trigger executed.",
				};
			}
			if (request.Effect == "testmessage")
			{
				// The message text is also copied into MessageOnlyText, which is what
				// RepoMessageManager shows for message results.
				string messageText = $"Test message triggered by {request.User}.";
				return new TriggerResult
				{
					Status = "Success",
					Effect = request.Effect,
					User = request.User,
					Message = messageText,
					MessageOnlyText = messageText,
					ResultType = "message",
				};
			}
			if (request.Effect == "lovepotionmessages")
			{
				return RtiLoveManager.BuildDirectTriggerResult(request);
			}
			if (request.Effect == "enemyrandom")
			{
				// Passes 0 where the tier commands below pass 1, 2 or 3.
				RtiEnemySelectionCandidate? enemy = RtiTriggerSelectionSnapshotManager.GetRandomEnemyCandidate(0);

				if (enemy == null)
				{
					return new TriggerResult
					{
						Status = "Ignored",
						Effect = request.Effect,
						User = request.User,
						Message = "No enabled enemies available.",
					};
				}

				return new TriggerResult
				{
					Status = "Success",
					Effect = request.Effect,
					User = request.User,
					Message = $"Random enemy selected: {enemy.Name} danger level {enemy.DangerLevel}.",
					ResultType = "enemy",
					SelectedName = enemy.Name,
					SelectedCommand = enemy.Command,
					DangerLevel = enemy.DangerLevel,
					SpawnAttempts = enemy.SpawnAttempts,
				};
			}

			// The tier commands must be matched before the general "enemy" prefix below.
			if (request.Effect == "enemytier1random")
			{
				return ExecuteRandomEnemyByTier(request, 1);
			}

			if (request.Effect == "enemytier2random")
			{
				return ExecuteRandomEnemyByTier(request, 2);
			}

			if (request.Effect == "enemytier3random")
			{
				return ExecuteRandomEnemyByTier(request, 3);
			}

			// Any remaining effect starting with "enemy" is looked up as a specific command. A
			// miss reports "Unknown or disabled enemy command."
			if (request.Effect.StartsWith("enemy"))
			{
				RtiEnemySelectionCandidate? enemy =
					RtiTriggerSelectionSnapshotManager.GetEnemyCandidateByCommand(request.Effect);

				if (enemy == null)
				{
					return new TriggerResult
					{
						Status = "Ignored",
						Effect = request.Effect,
						User = request.User,
						Message = "Unknown or disabled enemy command.",
					};
				}

				return new TriggerResult
				{
					Status = "Success",
					Effect = request.Effect,
					User = request.User,
					Message = $"Specific enemy selected: {enemy.Name} danger level {enemy.DangerLevel}.",
					ResultType = "enemy",
					SelectedName = enemy.Name,
					SelectedCommand = enemy.Command,
					DangerLevel = enemy.DangerLevel,
					SpawnAttempts = enemy.SpawnAttempts,
				};
			}
			// Tested before the "boon" prefix so "boonrandom" is not treated as a specific
			// command.
			if (request.Effect == "boonrandom")
			{
				BoonDefinition? boon = BoonRegistry.GetRandomBoon();
				if (boon == null)
				{
					return new TriggerResult { Status = "Ignored", Effect = request.Effect, User = request.User, Message = "No enabled boons available." };
				}
				return new TriggerResult { Status = "Success", Effect = request.Effect, User = request.User, Message = $"Random boon selected: {boon.Name}.", ResultType = "boon", SelectedName = boon.Name, SelectedCommand = boon.Command };
			}
			if (request.Effect.StartsWith("boon"))
			{
				BoonDefinition? boon = BoonRegistry.GetBoonByCommand(request.Effect);
				if (boon == null)
				{
					return new TriggerResult { Status = "Ignored", Effect = request.Effect, User = request.User, Message = "Unknown or disabled boon command." };
				}
				return new TriggerResult { Status = "Success", Effect = request.Effect, User = request.User, Message = $"Specific boon selected: {boon.Name}.", ResultType = "boon", SelectedName = boon.Name, SelectedCommand = boon.Command };
			}
			// Tested before the "event" prefix for the same reason.
			if (request.Effect == "eventrandom")
			{
				// Breadcrumbs before and after the selection record either the chosen name,
				// command and spawn kind, or "selected=null".
				RtiCrashBreadcrumbs.MarkRequest("RANDOM_EVENT_SELECTION_START", request, "", includeSnapshot: true);
				EventDefinition? randomEventDefinition = EventRegistry.GetRandomEvent(request);
				RtiCrashBreadcrumbs.MarkRequest("RANDOM_EVENT_SELECTION_RETURNED", request, randomEventDefinition == null ? "selected=null" : $"selectedName={randomEventDefinition.Name}; selectedCommand={randomEventDefinition.Command}; spawnKind={randomEventDefinition.SpawnKind}", includeSnapshot: true);
				if (randomEventDefinition == null)
				{
					return new TriggerResult { Status = "Ignored", Effect = request.Effect, User = request.User, Message = "No enabled events available." };
				}
				return BuildEventTriggerResult(request, randomEventDefinition, $"Random event selected: {randomEventDefinition.Name}.");
			}
			if (request.Effect.StartsWith("event"))
			{
				EventDefinition? specificEventDefinition = EventRegistry.GetEventByCommand(request.Effect);
				if (specificEventDefinition == null)
				{
					return new TriggerResult { Status = "Ignored", Effect = request.Effect, User = request.User, Message = "Unknown or disabled event command." };
				}
				return BuildEventTriggerResult(request, specificEventDefinition, $"Specific event selected: {specificEventDefinition.Name}.");
			}

			// Reached only by effects that match none of the commands or prefixes above.
			return new TriggerResult { Status = "Ignored", Effect = request.Effect, User = request.User, Message = "Unknown effect." };
		}



		/// <summary>
		/// Shared by random and specific events. "eventmimic" keeps ResultType "event" but displays
		/// through the overrides as the green "Donation" boon.
		/// </summary>
		private static TriggerResult BuildEventTriggerResult(TriggerRequest request, EventDefinition eventDefinition, string message)
		{
			TriggerResult result = new TriggerResult { Status = "Success", Effect = request.Effect, User = request.User, Message = message, ResultType = "event", SelectedName = eventDefinition.Name, SelectedCommand = eventDefinition.Command };
			if (string.Equals(eventDefinition.Command, "eventmimic", StringComparison.OrdinalIgnoreCase))
			{
				result.DisplayResultTypeOverride = "boon";
				result.DisplaySelectedNameOverride = "Donation";
			}
			return result;
		}

		/// <summary>
		/// Handles one danger tier. The message names the requested tier, while DangerLevel in the
		/// result is copied from the chosen candidate.
		/// </summary>
		private static TriggerResult ExecuteRandomEnemyByTier(TriggerRequest request, int dangerLevel)
		{
			RtiEnemySelectionCandidate? enemy =
				RtiTriggerSelectionSnapshotManager.GetRandomEnemyCandidate(dangerLevel);

			if (enemy == null)
			{
				return new TriggerResult
				{
					Status = "Ignored",
					Effect = request.Effect,
					User = request.User,
					Message = $"No enabled danger level {dangerLevel} enemies available.",
				};
			}

			return new TriggerResult
			{
				Status = "Success",
				Effect = request.Effect,
				User = request.User,
				Message = $"Random danger level {dangerLevel} enemy selected: {enemy.Name}.",
				ResultType = "enemy",
				SelectedName = enemy.Name,
				SelectedCommand = enemy.Command,
				DangerLevel = enemy.DangerLevel,
				SpawnAttempts = enemy.SpawnAttempts,
			};
		}
	}
}
