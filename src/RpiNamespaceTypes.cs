/*
 * Shared enums: buff or debuff status icons, target categories, teleport distance modes, safe
 * spawn placement sizes and widget anchor edges.
 */
namespace RepoTwitchIntegration
{
	public enum RtiStatusEffectIconKind
	{
		Buff,
		Debuff,
	}

	public enum RtiTargetCategory
	{
		Enemy,
		Event,
		Boon,
	}

	public enum RtiTeleportDistanceMode
	{
		Fixed,
		PlayerReachableDistancePercentage,
	}

	internal enum RtiSafeSpawnPlacementSize
	{
		SmallItem,
		MediumItem,
		Valuable,
		LargeValuable,
	}

	internal enum RtiWidgetAnchor
	{
		Top,
		Bottom,
		Left,
		Right,
	}
}
