/*
 * Turns a Twitch redemption into a queued RTI trigger, or explains in responseText why it was
 * refused. The public entry point runs the core logic inside an activity scope built from the
 * redeem, and the scope is disposed when the core returns. The core checks, in order, the master
 * switch, a text-to-speech hook that may consume the redeem, the per-kind toggle, and the reward
 * title. A title must be non-blank and free of semicolons, must normalize to something non-blank,
 * and must resolve through the alias registry. Every refusal returns false with a message; success
 * builds a TriggerRequest and passes it to Plugin.QueueTrigger.
 */
using System;

namespace RepoTwitchIntegration
{
    public static class TwitchRedeemHandler
    {
        public static bool TryQueueRedeem(TwitchRedeemEvent redeem, out string responseText)
        {
            if (redeem == null)
            {
                responseText = "Twitch Redeem was null.";
                return false;
            }

            // The using block disposes the scope whether the core returns normally or throws.
            using (RtiTwitchActivityScope activityScope = RtiTwitchActivityScope.FromRedeem(redeem))
                return TryQueueRedeemCore(redeem, out responseText);
        }

        private static bool TryQueueRedeemCore(TwitchRedeemEvent redeem, out string responseText)
        {
            responseText = "";

            if (redeem == null)
            {
                responseText = "Twitch Redeem was null.";
                Plugin.Log.LogWarning(responseText);
                return false;
            }

            string kindDisplayName = TwitchRedeemOptions.GetKindDisplayName(redeem.Kind);

            if (!TwitchRedeemOptions.Enabled)
            {
                responseText = "Twitch Integration is disabled in the RTI config.";
                Plugin.Log.LogInfo("Ignored " + kindDisplayName + " because Twitch Integration is disabled.");
                return false;
            }

            // The text-to-speech manager gets the redeem before the per-kind toggle is checked, so
            // a redeem it handles is accepted even when that redeem kind is switched off.
            if (RtiTwitchTtsTriggerManager.TryHandleRedeem(redeem, kindDisplayName, out responseText))
                return true;

            if (!TwitchRedeemOptions.IsKindEnabled(redeem.Kind))
            {
                responseText = kindDisplayName + " is disabled in the RTI config.";
                Plugin.Log.LogInfo("Ignored " + kindDisplayName + " because that redeem type is disabled.");
                return false;
            }

            string rewardTitle = (redeem.RewardTitle ?? "").Trim();
            if (string.IsNullOrWhiteSpace(rewardTitle))
            {
                responseText = kindDisplayName + " had no title.";
                Plugin.Log.LogWarning(responseText);
                return false;
            }

            // Semicolons are alias separators in the Trigger Aliases config, so a title containing
            // one could never be written there as a single alias.
            if (rewardTitle.Contains(";"))
            {
                responseText = kindDisplayName + " title contains a semicolon and was rejected. Semicolons are reserved for RTI alias config. Title: " + rewardTitle;
                Plugin.Log.LogWarning(responseText);
                return false;
            }

            string normalizedTitle = TriggerAliasRegistry.NormalizeKey(rewardTitle);
            if (string.IsNullOrWhiteSpace(normalizedTitle))
            {
                responseText = kindDisplayName + " title did not contain any usable letters or numbers. Title: " + rewardTitle;
                Plugin.Log.LogWarning(responseText);
                return false;
            }

            // The raw trimmed title is passed, not normalizedTitle, so the registry applies its
            // own normalization; normalizedTitle is used here only for the blank check and the log
            // message.
            if (!TriggerAliasRegistry.TryResolveKnownEffect(rewardTitle, out string resolvedEffect))
            {
                responseText = kindDisplayName + " title is not mapped to a known RTI effect. Add the title to Trigger Aliases or rename the Twitch redeem. Title: " + rewardTitle;
                Plugin.Log.LogInfo(
                    "Ignored " + kindDisplayName + " because the title did not match any known RTI alias or internal command:\n" +
                    "  User: " + GetSafeViewerName(redeem.UserName, redeem.UserLogin) + "\n" +
                    "  Title: " + rewardTitle + "\n" +
                    "  Normalized title: " + normalizedTitle);

                return false;
            }

            if (string.IsNullOrWhiteSpace(resolvedEffect))
            {
                responseText = kindDisplayName + " resolved to a blank RTI effect. Title: " + rewardTitle;
                Plugin.Log.LogWarning(responseText);
                return false;
            }

            // Display name first, then login, then a fixed placeholder, so the queued trigger
            // always has a user.
            string user = GetSafeViewerName(redeem.UserName, redeem.UserLogin);

            // Only custom power-ups carry their cost as BitsAmount, and negative costs are clamped
            // to 0; channel-point redeems always send 0 bits.
            TriggerRequest trigger = new TriggerRequest
            {
                Effect = resolvedEffect,
                User = user,
                Source = "twitch",
                QueueDisplayName = rewardTitle,
                TriggerKind = TwitchRedeemOptions.GetTriggerKind(redeem.Kind),
                BitsAmount = redeem.Kind == TwitchRedeemKind.CustomPowerUpRedeem ? Math.Max(0, redeem.Cost) : 0,
                ReceivedAt = DateTime.Now
            };

            // On both success and failure, responseText is taken from QueueTrigger's own message.
            bool queued = Plugin.QueueTrigger(trigger, out responseText);

            if (queued)
            {
                Plugin.Log.LogInfo(
                    "Accepted " + kindDisplayName + ":\n" +
                    "  User: " + user + "\n" +
                    "  Title: " + rewardTitle + "\n" +
                    "  Resolved effect: " + resolvedEffect + "\n" +
                    "  Cost: " + Math.Max(0, redeem.Cost));
            }

            return queued;
        }

        private static string GetSafeViewerName(string displayName, string login)
        {
            if (!string.IsNullOrWhiteSpace(displayName))
                return displayName.Trim();

            if (!string.IsNullOrWhiteSpace(login))
                return login.Trim();

            return "TwitchViewer";
        }
    }
}
