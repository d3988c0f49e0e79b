// Stand-in for Twitch's servers on 127.0.0.1: the id server (OAuth authorize and validate), helix
// (EventSub subscriptions), the EventSub WebSocket (/ws) and chat (/chat: JSON messages carrying
// IRC-style tags), plus a viewer side (/viewer/...) that makes a viewer redeem, chat, cheer, sub,
// gift subs or raid, like Twitch's CLI event trigger. Tokens, sessions and subscriptions live in
// memory only, so a restart revokes every token. Not the real Twitch.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TwitchServer
{
    public static class Program
    {
        private sealed class Token
        {
            public string ClientId;
            public string[] Scopes;
            public DateTime ExpiresUtc;
        }

        // An EventSub session (Id) or a chat client (Channel).
        private sealed class Client
        {
            public string Id;
            public string Channel;
            public WebSocket Socket;
            public DateTime ConnectedUtc = DateTime.UtcNow;
            public DateTime LastSentUtc = DateTime.UtcNow;
            public readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
        }

        private sealed class Subscription
        {
            public string Id;
            public string Type;
            public string Version;
            public string ClientId;
            public string CreatedAt;
            public JsonElement Condition;
            public Client Session;
        }

        /// <summary>
        /// Real EventSub also accepts channel:manage:redemptions for the channel-points type;
        /// RequiredScopes here admits only channel:read:redemptions.
        /// </summary>
        private const string ChannelPointType = "channel.channel_points_custom_reward_redemption.add";
        private const string PowerUpType = "channel.custom_power_up_redemption.add";
        // Subscription type (version 1) and the scope its token must hold.
        private static readonly Dictionary<string, string> RequiredScopes = new Dictionary<string, string>
        {
            [ChannelPointType] = "channel:read:redemptions",
            [PowerUpType] = "channel:read:redemptions"
        };
        private static readonly object Lock = new object();
        private static readonly Dictionary<string, Token> Tokens = new Dictionary<string, Token>();
        private static readonly Dictionary<string, Client> Sessions = new Dictionary<string, Client>();
        private static readonly List<Client> ChatClients = new List<Client>();
        private static readonly List<Subscription> Subscriptions = new List<Subscription>();
        private static string broadcasterLogin = "streamer";
        private static string broadcasterId = "1001";
        private static int tokenSeconds = 14400;

        public static void Main(string[] args)
        {
            int port = 7780;
            for (int i = 0; i < args.Length; i += 2)
            {
                string value = i + 1 < args.Length ? args[i + 1].Trim() : "";
                if (args[i] == "--port" && int.TryParse(value, out port)) continue;
                if (args[i] == "--login" && value.Length > 0) { broadcasterLogin = value.ToLowerInvariant(); continue; }
                if (args[i] == "--user-id" && value.Length > 0) { broadcasterId = value; continue; }
                if (args[i] == "--token-seconds" && int.TryParse(value, out tokenSeconds) && tokenSeconds > 0) continue;
                Console.Error.WriteLine("Usage: TwitchServer [--port 7780] [--login streamer] [--user-id 1001] [--token-seconds 14400]");
                Environment.Exit(2);
            }

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("Twitch stand-in listening on http://127.0.0.1:" + port + "/ (broadcaster " + broadcasterLogin + ", user id " + broadcasterId + ")");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Task.Run(() => HandleAsync(context));
            }
        }

        private static async Task HandleAsync(HttpListenerContext context)
        {
            NameValueCollection q = context.Request.QueryString;
            try
            {
                switch (context.Request.Url.AbsolutePath)
                {
                    case "/oauth2/authorize": Authorize(context, q); break;
                    case "/oauth2/validate": Validate(context); break;
                    case "/helix/eventsub/subscriptions": Subscribe(context); break;
                    case "/ws": await EventSubSocketAsync(context, q); break;
                    case "/chat": await ChatSocketAsync(context, q); break;
                    case "/viewer/redeem": await RedeemAsync(context, q, false); break;
                    case "/viewer/powerup": await RedeemAsync(context, q, true); break;
                    case "/viewer/chat":
                    case "/viewer/cheer":
                    case "/viewer/sub":
                    case "/viewer/giftsub":
                    case "/viewer/raid": await ChatEventAsync(context, q); break;
                    default: Reply(context, 404, Error(404, "Not Found", "No such path.")); break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Request " + context.Request.RawUrl + " failed: " + e.Message);
                try { Reply(context, 500, Error(500, "Internal Server Error", e.Message)); } catch { }
            }
        }

        // GET /oauth2/authorize?response_type=token&client_id=…&redirect_uri=…&scope=…&state=…
        private static void Authorize(HttpListenerContext context, NameValueCollection q)
        {
            // Real Twitch signs the user in, asks for consent and only redirects to a redirect_uri
            // registered for the client; here any absolute URI is accepted (its fragment cut off)
            // and the token is issued at once, always for the broadcaster.
            string clientId = (q["client_id"] ?? "").Trim();
            string redirect = (q["redirect_uri"] ?? "").Split('#')[0];
            string scope = q["scope"] ?? "";
            if (q["response_type"] != "token" || clientId.Length == 0 || !Uri.IsWellFormedUriString(redirect, UriKind.Absolute))
            {
                Reply(context, 400, Error(400, "Bad Request", "Needs response_type=token, client_id and an absolute redirect_uri."));
                return;
            }
            string token = RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyz0123456789", 30);
            lock (Lock)
            {
                Tokens[token] = new Token { ClientId = clientId, Scopes = scope.Split(' ', StringSplitOptions.RemoveEmptyEntries), ExpiresUtc = DateTime.UtcNow.AddSeconds(tokenSeconds) };
            }
            Console.WriteLine("Authorized " + broadcasterLogin + " for client " + clientId + ", scopes: " + scope);
            context.Response.Redirect(redirect + "#access_token=" + token + "&scope=" + Uri.EscapeDataString(scope) +
                (q["state"] != null ? "&state=" + Uri.EscapeDataString(q["state"]) : "") + "&token_type=bearer");
            context.Response.Close();
        }

        // GET /oauth2/validate with "Authorization: OAuth <token>"
        private static void Validate(HttpListenerContext context)
        {
            Token token = LiveToken(context.Request.Headers["Authorization"], "OAuth ");
            if (token == null)
            {
                Reply(context, 401, new { status = 401, message = "invalid access token" });
                return;
            }
            int expiresIn = (int)Math.Ceiling((token.ExpiresUtc - DateTime.UtcNow).TotalSeconds);
            Reply(context, 200, new { client_id = token.ClientId, login = broadcasterLogin, scopes = token.Scopes, user_id = broadcasterId, expires_in = expiresIn });
        }

        private static Token LiveToken(string header, string prefix)
        {
            if (header == null || !header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
            lock (Lock)
            {
                return Tokens.TryGetValue(header.Substring(prefix.Length).Trim(), out Token token) && token.ExpiresUtc > DateTime.UtcNow ? token : null;
            }
        }

        // POST /helix/eventsub/subscriptions with Bearer token, Client-Id and {type, version, condition, transport}
        private static void Subscribe(HttpListenerContext context)
        {
            Token token = LiveToken(context.Request.Headers["Authorization"], "Bearer ");
            // Real Helix also answers GET and DELETE on this path to list and remove
            // subscriptions; here only POST is served.
            if (context.Request.HttpMethod != "POST")
            {
                Reply(context, 405, Error(405, "Method Not Allowed", "Use POST."));
                return;
            }
            if (token == null || context.Request.Headers["Client-Id"] != token.ClientId)
            {
                Reply(context, 401, Error(401, "Unauthorized", token == null ? "Invalid OAuth token" : "Client-Id header does not match the token's client"));
                return;
            }
            JsonElement body;
            try
            {
                using (StreamReader reader = new StreamReader(context.Request.InputStream))
                {
                    body = JsonDocument.Parse(reader.ReadToEnd()).RootElement.Clone();
                }
            }
            catch (JsonException)
            {
                Reply(context, 400, Error(400, "Bad Request", "The body is not JSON."));
                return;
            }
            string type = Text(body, "type");
            string version = Text(body, "version");
            // Real EventSub supports many more types, plus webhook and conduit transports; here
            // anything but the two RequiredScopes types at version 1 over websocket gets a 400.
            if (!RequiredScopes.TryGetValue(type, out string scope) || version != "1" || Text(body, "transport", "method") != "websocket")
            {
                Reply(context, 400, Error(400, "Bad Request", "Unsupported type, version or transport."));
                return;
            }
            if (Text(body, "condition", "broadcaster_user_id") != broadcasterId || !token.Scopes.Contains(scope))
            {
                Reply(context, 403, Error(403, "Forbidden", "subscription missing proper authorization"));
                return;
            }
            Subscription subscription;
            int total;
            lock (Lock)
            {
                if (!Sessions.TryGetValue(Text(body, "transport", "session_id"), out Client session))
                {
                    Reply(context, 400, Error(400, "Bad Request", "websocket transport session does not exist or has already disconnected"));
                    return;
                }
                string condition = body.GetProperty("condition").GetRawText();
                if (Subscriptions.Any(s => s.Session == session && s.Type == type && s.Condition.GetRawText() == condition))
                {
                    Reply(context, 409, Error(409, "Conflict", "subscription already exists"));
                    return;
                }
                subscription = new Subscription
                {
                    Id = Guid.NewGuid().ToString(), Type = type, Version = version, ClientId = token.ClientId,
                    CreatedAt = DateTime.UtcNow.ToString("o"), Condition = body.GetProperty("condition"), Session = session
                };
                Subscriptions.Add(subscription);
                total = Subscriptions.Count(s => s.ClientId == token.ClientId);
            }
            Console.WriteLine("Subscribed session " + subscription.Session.Id + " to " + type);
            Reply(context, 202, new { data = new[] { SubscriptionJson(subscription) }, total, total_cost = 0, max_total_cost = 10 });
        }

        private static object SubscriptionJson(Subscription s)
        {
            return new
            {
                id = s.Id, status = "enabled", type = s.Type, version = s.Version, condition = s.Condition, created_at = s.CreatedAt,
                transport = new { method = "websocket", session_id = s.Session.Id, connected_at = s.Session.ConnectedUtc.ToString("o") },
                cost = 0
            };
        }

        // WebSocket /ws?keepalive_timeout_seconds=10..600 (default 10)
        private static async Task EventSubSocketAsync(HttpListenerContext context, NameValueCollection q)
        {
            int keepalive = 10;
            string asked = q["keepalive_timeout_seconds"];
            if (!context.Request.IsWebSocketRequest || (asked != null && (!int.TryParse(asked, out keepalive) || keepalive < 10 || keepalive > 600)))
            {
                Reply(context, 400, Error(400, "Bad Request", "Needs a WebSocket upgrade; keepalive_timeout_seconds is 10 to 600."));
                return;
            }
            Client session = new Client { Id = RandomNumberGenerator.GetHexString(32, true), Socket = (await context.AcceptWebSocketAsync(null)).WebSocket };
            lock (Lock)
            {
                Sessions[session.Id] = session;
            }
            Console.WriteLine("EventSub session " + session.Id + " connected");
            using (CancellationTokenSource closed = new CancellationTokenSource())
            {
                try
                {
                    await SendAsync(session, Envelope("session_welcome", null, new
                    {
                        session = new { id = session.Id, status = "connected", connected_at = session.ConnectedUtc.ToString("o"), keepalive_timeout_seconds = keepalive, reconnect_url = (string)null, recovery_url = (string)null }
                    }));
                    // Real Twitch closes a session that has no subscription within 10 seconds of
                    // the welcome and now and then sends session_reconnect; neither happens here,
                    // so a session lives until the client leaves.
                    _ = KeepaliveAsync(session, keepalive, closed.Token);
                    await DrainAsync(session);
                }
                finally
                {
                    closed.Cancel();
                    lock (Lock)
                    {
                        Sessions.Remove(session.Id);
                        // Real Twitch keeps a dropped session's subscriptions listed with a
                        // websocket-disconnected status for a while; here they are deleted at
                        // once.
                        Subscriptions.RemoveAll(s => s.Session == session);
                    }
                    Console.WriteLine("EventSub session " + session.Id + " closed");
                }
            }
        }

        // A keepalive goes out whenever the session has been sent nothing for the keepalive time.
        private static async Task KeepaliveAsync(Client session, int seconds, CancellationToken closed)
        {
            try
            {
                while (!closed.IsCancellationRequested)
                {
                    TimeSpan wait = session.LastSentUtc.AddSeconds(seconds) - DateTime.UtcNow;
                    if (wait > TimeSpan.Zero) await Task.Delay(wait, closed);
                    else if (!await SendAsync(session, Envelope("session_keepalive", null, new { }))) return;
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private static string Envelope(string messageType, Subscription subscription, object payload)
        {
            string id = Guid.NewGuid().ToString();
            string timestamp = DateTime.UtcNow.ToString("o");
            object metadata = subscription == null
                ? new { message_id = id, message_type = messageType, message_timestamp = timestamp }
                : new { message_id = id, message_type = messageType, message_timestamp = timestamp, subscription_type = subscription.Type, subscription_version = subscription.Version };
            return JsonSerializer.Serialize(new { metadata, payload });
        }

        // /viewer/redeem?title=…&user=…&input=…&cost=…  and  /viewer/powerup?title=…&user=…&bits=…&input=…
        private static async Task RedeemAsync(HttpListenerContext context, NameValueCollection q, bool powerUp)
        {
            string title = (q["title"] ?? "").Trim();
            string amountKey = powerUp ? "bits" : "cost";
            if (title.Length == 0 || !TryViewer(q, out string name, out string login, out string userId) || !int.TryParse(q[amountKey] ?? "0", out int amount) || amount < 0)
            {
                Reply(context, 400, Error(400, "Bad Request", "Needs title, user and a whole " + amountKey + " of 0 or more."));
                return;
            }
            string type = powerUp ? PowerUpType : ChannelPointType;
            // Real redemption events also carry the reward's prompt and use the display name for
            // broadcaster_user_name; here the prompt is absent and the login fills that field.
            Dictionary<string, object> redemption = new Dictionary<string, object>
            {
                ["id"] = Guid.NewGuid().ToString(),
                ["broadcaster_user_id"] = broadcasterId,
                ["broadcaster_user_login"] = broadcasterLogin,
                ["broadcaster_user_name"] = broadcasterLogin,
                ["user_id"] = userId,
                ["user_login"] = login,
                ["user_name"] = name,
                ["user_input"] = q["input"] ?? "",
                ["status"] = "unfulfilled",
                [powerUp ? "custom_power_up" : "reward"] = new Dictionary<string, object> { ["id"] = StableId(title), ["title"] = title, [amountKey] = amount },
                ["redeemed_at"] = DateTime.UtcNow.ToString("o")
            };
            List<Subscription> targets;
            lock (Lock)
            {
                // Real EventSub also honours an optional reward_id in the condition; here every
                // subscription of the type gets every redemption, whatever else its condition
                // holds.
                targets = Subscriptions.Where(s => s.Type == type).ToList();
            }
            int sent = 0;
            foreach (Subscription subscription in targets)
            {
                if (await SendAsync(subscription.Session, Envelope("notification", subscription, new { subscription = SubscriptionJson(subscription), @event = redemption }))) sent++;
            }
            Console.WriteLine(name + " redeemed '" + title + "' (" + type + "): sent to " + sent + " session(s)");
            Reply(context, 200, new { type, sessions = sent });
        }

        // /viewer/chat?user=…&message=…&first=true, /viewer/cheer?user=…&bits=…&message=…,
        // /viewer/sub?user=…&tier=1|2|3|prime&months=…, /viewer/giftsub?user=…&count=…&tier=…,
        // /viewer/raid?user=…&viewers=…: sent to the chat clients in the broadcaster's channel.
        private static async Task ChatEventAsync(HttpListenerContext context, NameValueCollection q)
        {
            string kind = context.Request.Url.AbsolutePath.Substring("/viewer/".Length);
            string message = q["message"] ?? "";
            string command = kind == "chat" || kind == "cheer" ? "PRIVMSG" : "USERNOTICE";
            string plan = (q["tier"] ?? "1").Trim().ToLowerInvariant() switch { "1" => "1000", "2" => "2000", "3" => "3000", "prime" => "Prime", _ => null };
            bool Positive(string key, string fallback, out int value) => int.TryParse(q[key] ?? fallback, out value) && value > 0;
            if (!TryViewer(q, out string name, out string login, out string userId))
            {
                Reply(context, 400, Error(400, "Bad Request", "Needs user."));
                return;
            }
            Dictionary<string, string> tags = new Dictionary<string, string>
            {
                ["id"] = Guid.NewGuid().ToString(),
                ["room-id"] = broadcasterId,
                ["user-id"] = userId,
                ["login"] = login,
                ["display-name"] = name,
                ["color"] = "",
                ["badges"] = login == broadcasterLogin ? "broadcaster/1" : "",
                ["mod"] = "0",
                ["subscriber"] = "0",
                ["first-msg"] = q["first"] == "true" || q["first"] == "1" ? "1" : "0",
                ["tmi-sent-ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString()
            };
            string problem = null;
            int number;
            switch (kind)
            {
                case "chat":
                    if (message.Trim().Length == 0) problem = "Needs message.";
                    break;
                case "cheer":
                    if (!Positive("bits", "", out number)) { problem = "Needs bits of 1 or more."; break; }
                    tags["bits"] = number.ToString();
                    if (q["message"] == null) message = "Cheer" + number;
                    break;
                case "sub":
                    if (plan == null || !Positive("months", "1", out number)) { problem = "Needs tier 1, 2, 3 or prime and months of 1 or more."; break; }
                    tags["msg-id"] = number > 1 ? "resub" : "sub";
                    tags["msg-param-sub-plan"] = plan;
                    tags["msg-param-cumulative-months"] = number.ToString();
                    break;
                case "giftsub":
                    if (plan == null || plan == "Prime" || !Positive("count", "1", out number)) { problem = "Needs tier 1, 2 or 3 and count of 1 or more."; break; }
                    // Real chat follows a submysterygift notice with one subgift notice per gifted
                    // sub; here only the single submysterygift notice goes out.
                    tags["msg-id"] = "submysterygift";
                    tags["msg-param-sub-plan"] = plan;
                    tags["msg-param-mass-gift-count"] = number.ToString();
                    break;
                case "raid":
                    if (!Positive("viewers", "", out number)) { problem = "Needs viewers of 1 or more."; break; }
                    tags["msg-id"] = "raid";
                    tags["msg-param-viewerCount"] = number.ToString();
                    break;
            }
            if (problem != null)
            {
                Reply(context, 400, Error(400, "Bad Request", problem));
                return;
            }
            string json = JsonSerializer.Serialize(new { command, channel = broadcasterLogin, tags, message });
            List<Client> targets;
            lock (Lock)
            {
                targets = ChatClients.Where(c => c.Channel == broadcasterLogin).ToList();
            }
            int sent = 0;
            foreach (Client client in targets)
            {
                if (await SendAsync(client, json)) sent++;
            }
            Console.WriteLine("Chat " + kind + " from " + name + ": sent to " + sent + " chat client(s)");
            Reply(context, 200, new { kind, clients = sent });
        }

        // WebSocket /chat?channel=… (default: the broadcaster's): answers JOIN, then sends the channel's chat.
        private static async Task ChatSocketAsync(HttpListenerContext context, NameValueCollection q)
        {
            // Real Twitch chat is IRC text: the client sends PASS, NICK and JOIN and must answer
            // PING; here the channel comes from the query string, a JSON JOIN goes out at once and
            // no ping is ever sent.
            if (!context.Request.IsWebSocketRequest)
            {
                Reply(context, 400, Error(400, "Bad Request", "Needs a WebSocket upgrade."));
                return;
            }
            string channel = (q["channel"] ?? "").Trim().TrimStart('#').ToLowerInvariant();
            Client client = new Client { Channel = channel.Length > 0 ? channel : broadcasterLogin, Socket = (await context.AcceptWebSocketAsync(null)).WebSocket };
            await SendAsync(client, JsonSerializer.Serialize(new { command = "JOIN", channel = client.Channel }));
            lock (Lock)
            {
                ChatClients.Add(client);
            }
            Console.WriteLine("Chat client joined #" + client.Channel);
            try
            {
                await DrainAsync(client);
            }
            finally
            {
                lock (Lock)
                {
                    ChatClients.Remove(client);
                }
                Console.WriteLine("Chat client left #" + client.Channel);
            }
        }

        // Reads (and drops) what the client sends until it closes or the connection breaks.
        private static async Task DrainAsync(Client client)
        {
            // Real EventSub closes the connection with code 4001 when a client sends anything but
            // pongs; here inbound messages are read and dropped, and only a close frame gets an
            // answer.
            byte[] buffer = new byte[4096];
            try
            {
                while (client.Socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = await client.Socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType != WebSocketMessageType.Close) continue;
                    await client.SendLock.WaitAsync();
                    try
                    {
                        await client.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    }
                    finally
                    {
                        client.SendLock.Release();
                    }
                }
            }
            catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException)
            {
            }
        }

        private static async Task<bool> SendAsync(Client client, string json)
        {
            await client.SendLock.WaitAsync();
            try
            {
                await client.Socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
                client.LastSentUtc = DateTime.UtcNow;
                return true;
            }
            catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                return false;
            }
            finally
            {
                client.SendLock.Release();
            }
        }

        // A viewer's login is the display name in lower case without other characters; the id is
        // derived from the login (the broadcaster's own login gets the broadcaster's id).
        private static bool TryViewer(NameValueCollection q, out string name, out string login, out string userId)
        {
            name = (q["user"] ?? "").Trim();
            login = new string(name.ToLowerInvariant().Where(c => char.IsAsciiLetterOrDigit(c) || c == '_').ToArray());
            // Real Twitch assigns user ids and limits logins to 4 to 25 characters; here any
            // non-empty login passes, and its id is the first four bytes of its SHA-256 hash read
            // as an unsigned integer, modulo 900000000, plus 100000000, so each viewer gets a
            // fixed id from 100000000 to 999999999.
            userId = login == broadcasterLogin
                ? broadcasterId
                : (BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(login)), 0) % 900000000u + 100000000u).ToString();
            return login.Length > 0;
        }

        private static string StableId(string text)
        {
            // Real reward ids are assigned when a reward is created; here the title's MD5 hash
            // forms the GUID, so one title always maps to the same id.
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToString();
        }

        private static string Text(JsonElement element, params string[] path)
        {
            foreach (string key in path)
            {
                if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(key, out element)) return "";
            }
            return element.ValueKind == JsonValueKind.String ? element.GetString() : "";
        }

        private static object Error(int status, string error, string message)
        {
            return new { error, status, message };
        }

        private static void Reply(HttpListenerContext context, int status, object body)
        {
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
