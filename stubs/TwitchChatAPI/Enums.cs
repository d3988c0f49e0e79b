// Stand-in for TwitchChatAPI's enums (TwitchChatAPI.Enums): the members the RTI bridge names; not the real library.
namespace TwitchChatAPI.Enums
{
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected
    }

    public enum SubType
    {
        Sub,
        SubMysteryGift
    }

    public enum SubTier
    {
        One,
        Two,
        Three,
        Prime
    }
}
