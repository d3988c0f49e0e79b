/*
 * Holds an OAuth token with its owner and client details, and decides whether it needs refreshing
 * from its UTC expiry time.
 */
using System;

namespace RepoTwitchIntegration
{
    public class RepoTwitchOAuthTokenData
    {
        public string AccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public string TokenType { get; set; } = "bearer";
        public string Scope { get; set; } = "";
        public string ClientId { get; set; } = "";
        public string UserLogin { get; set; } = "";
        public string UserId { get; set; } = "";
        /// <summary>
        /// The MinValue default means no expiry is known, and such a token always counts as
        /// expired.
        /// </summary>
        public DateTime ExpiresAtUtc { get; set; } = DateTime.MinValue;
        internal long StoreGeneration { get; set; }

        public bool IsExpiredOrNearlyExpired
        {
            get
            {
                if (ExpiresAtUtc == DateTime.MinValue)
                {
                    return true;
                }

                // DateTime.MaxValue is treated as a token that never expires.
                if (ExpiresAtUtc == DateTime.MaxValue)
                {
                    return false;
                }

                // A five-minute margin applies: a token expiring four minutes from now already
                // counts as nearly expired.
                return ExpiresAtUtc <= DateTime.UtcNow.AddMinutes(5);
            }
        }
    }
}
