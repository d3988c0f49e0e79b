/*
 * Binds the Twitch TTS trigger section, which covers the chat command switch and prefix, the
 * redeem switch, a shared cooldown and multiplayer handling. It exposes these as static
 * properties. RepoTwitchTriggerOptions.BindConfigs calls BindConfigs; until it does, the
 * properties return fallbacks. Both enable flags also require
 * RepoTwitchTriggerOptions.TwitchIntegrationEnabled.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Channel-point and custom-power-up redeem activation for forced possessed-chat TTS.
    /// </summary>
    public static class RtiTwitchTtsTriggerOptions
    {
        private const string Section = "Twitch TTS Trigger";
        private static ConfigEntry<bool> ttsCommandEnabledConfig;
        private static ConfigEntry<string> ttsChatCommandNameConfig;
        private static ConfigEntry<bool> ttsRedeemEnabledConfig;
        private static ConfigEntry<float> cooldownSecondsConfig;
        private static RtiDropdownEnumConfig<MultiplayerHandlingOption> multiplayerHandlingConfig;

        public static void BindConfigs(ConfigFile config)
        {
            ttsCommandEnabledConfig = ConfigFileOrderManager.Bind(
                config,
                Section,
                "TTS Command",
                false,
                "If enabled, RTI listens for Twitch chat messages that begin with the configured TTS Chat Command Name. The remaining text is forced through the in-game possessed chat system.");

            ttsChatCommandNameConfig = ConfigFileOrderManager.Bind(
                config,
                Section,
                "TTS Chat Command Name",
                "!rti tts",
                "Twitch chat command prefix for RTI possessed-chat TTS. Anything written after this command is used as the forced in-game chat message.");

            ttsRedeemEnabledConfig = ConfigFileOrderManager.Bind(
                config,
                Section,
                "TTS Redeem",
                false,
                "If enabled, Channel point redeems and Custom power-up redeems with text input use that input as an RTI possessed-chat TTS message. Requires active Twitch OAuth/EventSub.");

            cooldownSecondsConfig = ConfigFileOrderManager.Bind(
                config,
                Section,
                "Cooldown Seconds",
                0f,
                "Cooldown in seconds shared by Twitch TTS chat commands, Channel Point TTS redeems, and Custom Power-Up TTS redeems. 0 disables this cooldown.");

            // Binds through RtiDropdownEnumConfig with the four listed values as the dropdown
            // options and Default as the default value.
            multiplayerHandlingConfig = RtiDropdownEnumConfig<MultiplayerHandlingOption>.Bind(
                config,
                Section,
                "Multiplayer Handling",
                MultiplayerHandlingOption.Default,
                "Default = use Default Boon Spawn Handling. TargetPlayer = use the player whose Twitch account received the trigger. RandomPlayer = choose one valid player. AllPlayers = apply to all valid players.",
                MultiplayerHandlingOption.Default,
                MultiplayerHandlingOption.TargetPlayer,
                MultiplayerHandlingOption.RandomPlayer,
                MultiplayerHandlingOption.AllPlayers);
        }

        public static bool CommandEnabled
        {
            // Both the master integration switch and this flag must be on. An unbound entry
            // compares null to true, so the command counts as disabled.
            get => RepoTwitchTriggerOptions.TwitchIntegrationEnabled && ttsCommandEnabledConfig?.Value == true;
        }

        public static string ChatCommandName
        {
            get
            {
                // An unbound entry, or one holding only whitespace, gives "!repotts", which
                // differs from the bound default "!rti tts". Other values are trimmed, so
                // surrounding spaces never become part of the prefix.
                var value = ttsChatCommandNameConfig?.Value ?? "!repotts";
                return string.IsNullOrWhiteSpace(value) ? "!repotts" : value.Trim();
            }
        }

        public static bool RedeemEnabled
        {
            // Gated in the same way as CommandEnabled: the master switch and an explicit true are
            // both needed.
            get => RepoTwitchTriggerOptions.TwitchIntegrationEnabled && ttsRedeemEnabledConfig?.Value == true;
        }

        public static float CooldownSeconds
        {
            // Clamped between 0 and 86400 seconds (24 hours); negative input becomes 0, which
            // means no cooldown.
            get => Mathf.Clamp(cooldownSecondsConfig?.Value ?? 0f, 0f, 86400f);
        }

        public static MultiplayerHandlingOption MultiplayerHandling
        {
            // Falls back to Default when the dropdown wrapper has not been bound.
            get => multiplayerHandlingConfig?.Value ?? MultiplayerHandlingOption.Default;
        }
    }
}
