using System;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// The one setting for a Twitch replacement: the environment variable RTI_TWITCH_BASE_URL
    /// (e.g. http://127.0.0.1:7780), read once at start. Unset, every Twitch address stays as
    /// written; set, the address keeps its path on that base, and wss:// becomes ws(s):// of it.
    /// </summary>
    internal static class RtiTwitchEndpoints
    {
        private static readonly string BaseUrl = (Environment.GetEnvironmentVariable("RTI_TWITCH_BASE_URL") ?? "").Trim().TrimEnd('/');

        internal static string Map(string twitchUrl)
        {
            if (BaseUrl.Length == 0)
                return twitchUrl;

            string mapped = BaseUrl + new Uri(twitchUrl).AbsolutePath;
            if (!twitchUrl.StartsWith("wss:", StringComparison.OrdinalIgnoreCase))
                return mapped;

            return (mapped.StartsWith("https:", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws") + mapped.Substring(mapped.IndexOf(':'));
        }
    }
}
