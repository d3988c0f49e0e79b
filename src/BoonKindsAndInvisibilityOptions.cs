/*
 * Enums describing boons: how items they spawn are cleaned up, how a boon executes and what kind
 * of asset it uses. Also holds the asset names of the invisibility boon's left and right
 * fullscreen overlays.
 */
namespace RepoTwitchIntegration
{
	public enum BoonSpawnedItemCleanupMode
	{
		Timer,
		Level,
		Permanent,
	}

	public enum BoonExecutionKind
	{
		Placeholder = 0,
		SpawnItem = 1,
		PlayerEffect = 2,
		VanEnergy = 3,
		Valuable = 4,
	}

	public enum BoonAssetKind
	{
		None = 0,
		Item = 1,
		Valuable = 2,
		PlayerEffect = 3,
		VanEnergy = 4,
	}
	internal static class RtiInvisibilityBoonOptions
	{
		public const string OverlayBaseLeftAssetName = "RTI_FullscreenOverlay_Invisibility_BaseLeft";
		public const string OverlayBaseRightAssetName = "RTI_FullscreenOverlay_Invisibility_BaseRight";
	}
}
