/*
 * Plain data for one Twitch channel-point or power-up redemption passed to TwitchRedeemHandler;
 * strings default to empty rather than null, and the timestamp defaults to creation time in UTC.
 */
using System;

namespace RepoTwitchIntegration
{
    public class TwitchRedeemEvent
    {
        public string BroadcasterId { get; set; } = "";
        public string RedeemId { get; set; } = "";
        public TwitchRedeemKind Kind { get; set; } = TwitchRedeemKind.ChannelPointRedeem;
        public string RewardTitle { get; set; } = "";
        public int Cost { get; set; } = 0;
        public string UserName { get; set; } = "";
        public string UserLogin { get; set; } = "";
        public string UserInput { get; set; } = "";
        public DateTime RedeemedAtUtc { get; set; } = DateTime.UtcNow;
    }
}
