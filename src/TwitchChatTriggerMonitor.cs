/*
 * Option enums for Twitch triggers: first-time chatter, cheer and paired trigger modes, donation
 * value methods, mimic fuse types, redeem kinds and trigger output modes.
 */
namespace RepoTwitchIntegration
{
	public enum TwitchFirstTimeChatterTriggerMode
	{
		RandomEnemy,
		RandomDangerLevel1Enemy,
	}

	public enum DonationValueMethod
	{
		Static,
		ScalingTotal,
		ScalingExtract,
	}

	public enum MimicFuseType
	{
		Refresh,
		Continuous,
	}
	public enum TwitchCheerTriggerMode
	{
		Event,
		Enemy,
		Random,
	}

	public enum TwitchPairTriggerMode
	{
		Event,
		Enemy,
		Random,
		Both,
	}

	public enum TwitchRedeemKind
	{
		ChannelPointRedeem,
		CustomPowerUpRedeem,
	}

	public enum TwitchTriggerOutputMode
	{
		Random,
		All,
		RandomPerTrigger,
	}
}
