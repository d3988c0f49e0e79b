// Stand-in for TwitchChatAPI's entry point (TwitchChatAPI.API); not the real library. When first
// used it connects to the chat side of the Twitch stand-in (stubs/TwitchServer) at the address in
// RTI_TWITCH_BASE_URL, joins the channel in RTI_TWITCH_CHANNEL (else the server's broadcaster
// channel), and raises OnMessage, OnCheer, OnSub and OnRaid on its receive thread for each chat
// message. It reconnects 5 s after the connection drops. Unset RTI_TWITCH_BASE_URL: no connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TwitchChatAPI.Enums;
using TwitchChatAPI.Objects;

namespace TwitchChatAPI
{
    public static class API
    {
        private static volatile string channel = (Environment.GetEnvironmentVariable("RTI_TWITCH_CHANNEL") ?? "").Trim().TrimStart('#').ToLowerInvariant();
        private static volatile ConnectionState connectionState = ConnectionState.Disconnected;

        public static event Action<TwitchMessage> OnMessage;
        public static event Action<TwitchCheerEvent> OnCheer;
        public static event Action<TwitchSubEvent> OnSub;
        public static event Action<TwitchRaidEvent> OnRaid;

        public static string Channel => channel;
        public static ConnectionState ConnectionState => connectionState;

        static API()
        {
            string baseUrl = (Environment.GetEnvironmentVariable("RTI_TWITCH_BASE_URL") ?? "").Trim().TrimEnd('/');
            if (baseUrl.Length > 0)
                Task.Run(() => RunAsync(baseUrl));
        }

        private static async Task RunAsync(string baseUrl)
        {
            string scheme = baseUrl.StartsWith("https:", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws";
            Uri uri = new Uri(scheme + baseUrl.Substring(baseUrl.IndexOf(':')) + "/chat" + (channel.Length > 0 ? "?channel=" + Uri.EscapeDataString(channel) : ""));
            byte[] buffer = new byte[8192];
            while (true)
            {
                connectionState = ConnectionState.Connecting;
                try
                {
                    using (ClientWebSocket socket = new ClientWebSocket())
                    using (MemoryStream message = new MemoryStream())
                    {
                        await socket.ConnectAsync(uri, CancellationToken.None);
                        while (true)
                        {
                            WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                            if (result.MessageType == WebSocketMessageType.Close)
                                break;
                            message.Write(buffer, 0, result.Count);
                            if (!result.EndOfMessage)
                                continue;
                            Handle(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                            message.SetLength(0);
                        }
                    }
                }
                catch (Exception)
                {
                    // A refused or broken connection (or a message it cannot read) ends this attempt.
                }
                connectionState = ConnectionState.Disconnected;
                await Task.Delay(5000);
            }
        }

        // One message: {"command": "JOIN" | "PRIVMSG" | "USERNOTICE", "channel", "tags": {…}, "message"}.
        private static void Handle(string json)
        {
            using (JsonDocument document = JsonDocument.Parse(json))
            {
                JsonElement root = document.RootElement;
                string command = root.GetProperty("command").GetString();
                string room = root.GetProperty("channel").GetString();
                if (command == "JOIN")
                {
                    channel = room;
                    connectionState = ConnectionState.Connected;
                    return;
                }

                Dictionary<string, string> tags = new Dictionary<string, string>();
                if (root.TryGetProperty("tags", out JsonElement tagObject))
                {
                    foreach (JsonProperty tag in tagObject.EnumerateObject())
                        tags[tag.Name] = tag.Value.GetString() ?? "";
                }
                string Tag(string name) => tags.TryGetValue(name, out string value) ? value : "";
                int Number(string name) => int.TryParse(Tag(name), out int value) ? value : 0;
                TwitchUser user = new TwitchUser
                {
                    UserId = Tag("user-id"),
                    Username = Tag("login"),
                    DisplayName = Tag("display-name"),
                    Color = Tag("color"),
                    IsVIP = Tag("vip") == "1",
                    IsSubscriber = Tag("subscriber") == "1",
                    IsModerator = Tag("mod") == "1",
                    IsBroadcaster = Tag("badges").Contains("broadcaster/")
                };
                string text = root.TryGetProperty("message", out JsonElement messageText) ? messageText.GetString() ?? "" : "";
                T Fill<T>(T chatEvent) where T : TwitchChatEvent
                {
                    chatEvent.Channel = room;
                    chatEvent.User = user;
                    chatEvent.Message = text;
                    chatEvent.Tags = tags;
                    return chatEvent;
                }

                string noticeId = Tag("msg-id");
                if (command == "PRIVMSG" && Number("bits") > 0)
                {
                    Raise(OnCheer, Fill(new TwitchCheerEvent { CheerAmount = Number("bits") }));
                }
                else if (command == "PRIVMSG")
                {
                    Raise(OnMessage, Fill(new TwitchMessage()));
                }
                else if (noticeId == "sub" || noticeId == "resub" || noticeId == "submysterygift")
                {
                    bool gift = noticeId == "submysterygift";
                    string plan = Tag("msg-param-sub-plan");
                    Raise(OnSub, Fill(new TwitchSubEvent
                    {
                        Type = gift ? SubType.SubMysteryGift : SubType.Sub,
                        Tier = plan == "Prime" ? SubTier.Prime : plan == "3000" ? SubTier.Three : plan == "2000" ? SubTier.Two : SubTier.One,
                        GiftCount = gift ? Number("msg-param-mass-gift-count") : 1,
                        CumulativeMonths = Number("msg-param-cumulative-months")
                    }));
                }
                else if (noticeId == "raid")
                {
                    Raise(OnRaid, Fill(new TwitchRaidEvent { ViewerCount = Number("msg-param-viewerCount") }));
                }
            }
        }

        private static void Raise<T>(Action<T> handlers, T chatEvent)
        {
            try
            {
                handlers?.Invoke(chatEvent);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("TwitchChatAPI: a handler of " + typeof(T).Name + " threw: " + e);
            }
        }
    }
}
