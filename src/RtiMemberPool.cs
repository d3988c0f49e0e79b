/*
 * Enums for multiplayer targeting and trigger message display. RepoMessageManager turns
 * MessageLocationOption into a popup anchor and picks a RepoMessageEntryAnimation from it.
 * TriggerRouter writes EventSpawnKind values into its event-selection breadcrumbs.
 */
namespace RepoTwitchIntegration
{
	public enum EnemySpawnHandlingOption
	{
		TargetPlayer,
		RandomPlayer,
	}

	public enum MultiplayerDefaultHandlingOption
	{
		TargetPlayer,
		RandomPlayer,
		AllPlayers,
	}

	public enum MultiplayerHandlingOption
	{
		Default,
		TargetPlayer,
		RandomPlayer,
		AllPlayers,
	}

	public enum MessageLocationOption
	{
		CentreLeft,
		LowerLeft,
		LowerCentre,
		LowerRight,
		CentreRight,
		CentreTop,
	}

	public enum RepoMessageEntryAnimation
	{
		GrowOnly,
		SlideFromLeft,
		SlideFromRight,
	}

	public enum EventSpawnKind
	{
		None = 0,
		ValuableRing = 1,
		ItemRing = 2,
		GridItem = 3,
		PlayerEffect = 4,
		Special = 5,
	}
}
