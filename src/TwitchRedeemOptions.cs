/*
 * Holds the two Twitch redeem toggles and maps each TwitchRedeemKind to a display name and a
 * trigger-kind string. Both toggles also require the master Twitch Integration switch. A toggle
 * whose entry was never bound counts as enabled, so redeems work before BindConfigs runs as long
 * as the master switch is on. Kinds outside the two known values are always treated as disabled
 * and get generic names.
 */
using BepInEx.Configuration;

namespace RepoTwitchIntegration
{
    public static class TwitchRedeemOptions
    {
        private static ConfigEntry<bool> channelPointRedeemsConfig;
        private static ConfigEntry<bool> customPowerUpRedeemsConfig;

        public static void BindConfigs(ConfigFile config)
        {
            channelPointRedeemsConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch Redeem Triggers",
                "Channel Point Redeems",
                true,
                "If enabled, Channel point redeems will trigger RTI effects (Requires active OAuth). The Twitch reward title is resolved through Trigger Aliases. ");

            customPowerUpRedeemsConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch Redeem Triggers",
                "Custom Power-Up Redeems",
                true,
                "If enabled, Custom power-up redeems will trigger RTI effects (Requires active OAuth). The Twitch power-up title is resolved through Trigger Aliases.");
        }

        public static bool Enabled => RepoTwitchTriggerOptions.TwitchIntegrationEnabled;

        /// <summary>
        /// A null entry means BindConfigs has not run yet, and the kind is then treated as on; the
        /// master switch still has to be on.
        /// </summary>
        public static bool ChannelPointRedeemsEnabled => Enabled && (channelPointRedeemsConfig == null || channelPointRedeemsConfig.Value);

        public static bool CustomPowerUpRedeemsEnabled => Enabled && (customPowerUpRedeemsConfig == null || customPowerUpRedeemsConfig.Value);

        public static bool IsKindEnabled(TwitchRedeemKind kind)
        {
            switch (kind)
            {
                case TwitchRedeemKind.ChannelPointRedeem:
                    return ChannelPointRedeemsEnabled;

                case TwitchRedeemKind.CustomPowerUpRedeem:
                    return CustomPowerUpRedeemsEnabled;

                // Any other enum value is refused, so TwitchRedeemHandler rejects it with a
                // "disabled" message.
                default:
                    return false;
            }
        }

        public static string GetKindDisplayName(TwitchRedeemKind kind)
        {
            switch (kind)
            {
                case TwitchRedeemKind.ChannelPointRedeem:
                    return "Channel point redeem";

                case TwitchRedeemKind.CustomPowerUpRedeem:
                    return "Custom power-up redeem";

                default:
                    return "Twitch Redeem";
            }
        }

        /// <summary>
        /// Gives the machine-readable kind string stored in TriggerRequest.TriggerKind, as opposed
        /// to the human-readable name above.
        /// </summary>
        public static string GetTriggerKind(TwitchRedeemKind kind)
        {
            switch (kind)
            {
                case TwitchRedeemKind.ChannelPointRedeem:
                    return "channelpointredeem";

                case TwitchRedeemKind.CustomPowerUpRedeem:
                    return "custompowerupredeem";

                default:
                    return "twitchredeem";
            }
        }
    }
}
