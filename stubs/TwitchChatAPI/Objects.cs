// Stand-in for TwitchChatAPI's event objects (TwitchChatAPI.Objects): plain, settable, hold values; not the real library.
using System.Collections.Generic;
using TwitchChatAPI.Enums;

namespace TwitchChatAPI.Objects
{
    public class TwitchUser
    {
        public string UserId { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string Color { get; set; }
        public bool IsVIP { get; set; }
        public bool IsSubscriber { get; set; }
        public bool IsModerator { get; set; }
        public bool IsBroadcaster { get; set; }
    }

    // What every chat event carries: the channel, the user, the text and the IRC tags (id, room-id, user-id, first-msg …).
    public class TwitchChatEvent
    {
        public string Channel { get; set; }
        public TwitchUser User { get; set; }
        public string Message { get; set; }
        public Dictionary<string, string> Tags { get; set; } = new Dictionary<string, string>();
    }

    public class TwitchMessage : TwitchChatEvent
    {
    }

    public class TwitchCheerEvent : TwitchChatEvent
    {
        public int CheerAmount { get; set; }
    }

    public class TwitchSubEvent : TwitchChatEvent
    {
        public SubType Type { get; set; }
        public SubTier Tier { get; set; }
        public int GiftCount { get; set; }
        public int CumulativeMonths { get; set; }
    }

    public class TwitchRaidEvent : TwitchChatEvent
    {
        public int ViewerCount { get; set; }
    }
}
