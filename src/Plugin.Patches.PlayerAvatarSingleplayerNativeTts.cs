/*
 * Harmony patches that let the game's native text-to-speech and possessed-chat paths work in
 * singleplayer, plus patches through which a hypnosis override registry can suppress parts of the
 * gumball valuable's behavior. Speech requests, Klattersynth voicing, lobby chat binding and TTS
 * voice updates go through RtiSingleplayerNativeTtsRuntime, which decides per call whether to take
 * over or let the game's method run. Two transpilers rewrite the single SemiFunc.IsMultiplayer
 * check in ChatManager.Update and ValuableLovePotion.Update so those branches can also run in
 * singleplayer. The gumball patches find their targets by name and skip the original whenever
 * RtiHypnosisOverrideRegistry says to block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;
using Strobotnik.Klattersynth;

namespace RepoTwitchIntegration
{
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.ChatMessageSpeak))]
    internal static class RtiPlayerAvatarSingleplayerNativeTtsPatch
    {
        /// <summary>
        /// Multiplayer calls pass straight to the game. In singleplayer, a successfully queued
        /// speech skips the original; if queuing fails, a warning is logged and the original runs
        /// instead. __0 and __1 are the method's string and bool arguments.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(PlayerAvatar __instance, string __0, bool __1)
        {
            if (!RtiSingleplayerNativeTtsRuntime.IsSingleplayer())
            {
                return true;
            }
            string report;
            if (RtiSingleplayerNativeTtsRuntime.TryQueueSpeech(__instance, __0, __1, out report))
            {
                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo("PlayerAvatar.ChatMessageSpeak routed to the singleplayer native TTS runtime. " + report);
                }
                return false;
            }
            Plugin.Log.LogWarning("PlayerAvatar.ChatMessageSpeak could not use the singleplayer native TTS runtime. " + report);
            return true;
        }
    }

    [HarmonyPatch]
    internal static class RtiSingleplayerKlattersynthVoiceTextTimingPatch
    {
        /// <summary>
        /// Resolves Speech.VoiceText(string, float) by name, so nothing is targeted when
        /// Klattersynth or that overload is absent.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            Type speechType = AccessTools.TypeByName("Strobotnik.Klattersynth.Speech");
            if (speechType == null)
            {
                yield break;
            }
            MethodInfo voiceTextMethod = AccessTools.Method(speechType, "VoiceText", new[] { typeof(string), typeof(float) });
            if (voiceTextMethod != null)
            {
                yield return voiceTextMethod;
            }
        }

        [HarmonyPrefix]
        private static bool Prefix(object __instance, string __0)
        {
            return !RtiSingleplayerNativeTtsRuntime.TryDeferKlattersynthVoiceText(__instance, __0);
        }
    }

    [HarmonyPatch(typeof(LobbyChatUI), "Update")]
    internal static class RtiSingleplayerLobbyChatUiPatch
    {
        [HarmonyPrefix]
        private static void Prefix(LobbyChatUI __instance)
        {
            RtiSingleplayerNativeTtsRuntime.TryBindLobbyChatUi(__instance);
        }
    }

    [HarmonyPatch(typeof(TTSVoice), "Update")]
    internal static class RtiSingleplayerNativeTtsVoiceUpdatePatch
    {
        /// <summary>
        /// Set by the transpiler at patch time, which comes before any Update call. The prefix
        /// reads it to choose between the native and managed update paths.
        /// </summary>
        private static bool safeLoudnessPatchApplied;
        /// <summary>
        /// Limits the finalizer's warning to the first exception in a session.
        /// </summary>
        private static bool nativeUpdateExceptionLogged;
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> result = new List<CodeInstruction>(instructions);
            FieldInfo clipLoudnessField = AccessTools.Field(typeof(PlayerVoiceChat), "clipLoudnessTTS");
            MethodInfo safeLoudnessMethod = AccessTools.Method(
                typeof(RtiSingleplayerNativeTtsRuntime),
                nameof(RtiSingleplayerNativeTtsRuntime.GetSafeClipLoudnessTts),
                new[] { typeof(PlayerVoiceChat) });

            // If either side cannot be resolved, Update is returned untouched and the flag stays
            // false, leaving the prefix's managed path active.
            if (clipLoudnessField == null || safeLoudnessMethod == null)
            {
                Plugin.Log.LogWarning("Singleplayer native TTS subtitle patch could not resolve PlayerVoiceChat.clipLoudnessTTS or its safe replacement method.");
                return result;
            }

            int replaced = 0;
            for (int i = 0; i < result.Count; i += 1)
            {
                if (result[i].opcode != OpCodes.Ldfld || !Equals(result[i].operand, clipLoudnessField))
                {
                    continue;
                }

                result[i].opcode = OpCodes.Call;
                result[i].operand = safeLoudnessMethod;
                replaced += 1;
            }

            safeLoudnessPatchApplied = replaced > 0;
            if (!safeLoudnessPatchApplied)
            {
                Plugin.Log.LogWarning("Singleplayer native TTS subtitle patch found no PlayerVoiceChat.clipLoudnessTTS access in TTSVoice.Update. The previous safe managed update fallback will remain active.");
            }
            else if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo($"Singleplayer native TTS subtitle patch preserved the native TTSVoice.Update and replaced {replaced} clip-loudness access(es) with the null-safe singleplayer source.");
            }

            return result;
        }

        [HarmonyPrefix]
        private static bool Prefix(TTSVoice __instance)
        {
            // With the transpiler in place, the native Update always runs. Otherwise the managed
            // update replaces it whenever TryUpdateManagedVoice reports that it handled the voice.
            if (safeLoudnessPatchApplied)
            {
                return true;
            }
            return !RtiSingleplayerNativeTtsRuntime.TryUpdateManagedVoice(__instance);
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(TTSVoice __instance, Exception __exception)
        {
            if (__exception == null || !RtiSingleplayerNativeTtsRuntime.IsManagedVoiceForNativeUpdate(__instance))
            {
                return __exception;
            }

            RtiSingleplayerNativeTtsRuntime.TryUpdateManagedVoice(__instance);
            if (!nativeUpdateExceptionLogged)
            {
                nativeUpdateExceptionLogged = true;
                Plugin.Log.LogWarning("Singleplayer native TTS native update encountered an exception and used the safe managed fallback for this frame: " + __exception.Message);
            }
            return null;
        }
    }

    [HarmonyPatch(typeof(ChatManager), "PossessChatCustomLogic")]
    internal static class RtiChatManagerSingleplayerNativeTtsSpeakingPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ChatManager __instance)
        {
            RtiSingleplayerNativeTtsRuntime.RefreshChatManagerSpeakingTimer(__instance);
        }
    }

    [HarmonyPatch(typeof(ChatManager), "Update")]
    internal static class RtiChatManagerSingleplayerNativeTtsContinuationPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ChatManager __instance)
        {
            if (__instance == null || !__instance.StateIsInactive())
            {
                return;
            }
            RtiSingleplayerNativeTtsRuntime.TickInactiveChatManager(__instance);
        }
    }

    [HarmonyPatch(typeof(ChatManager), "PossessChatScheduleEnd")]
    internal static class RtiChatManagerSingleplayerSchedulePreparationPatch
    {
        /// <summary>
        /// Resolved once when the class loads; null if ChatManager has no ImportantFetches method.
        /// </summary>
        private static readonly MethodInfo ImportantFetchesMethod = AccessTools.Method(typeof(ChatManager), "ImportantFetches");
        private static bool missingMethodLogged;

        [HarmonyPrefix]
        private static void Prefix(ChatManager __instance)
        {
            if (__instance == null || !RtiSingleplayerNativeTtsRuntime.IsSingleplayer())
            {
                return;
            }
            if (ImportantFetchesMethod == null)
            {
                if (!missingMethodLogged)
                {
                    missingMethodLogged = true;
                    Plugin.Log.LogWarning("Singleplayer possessed-chat preparation could not resolve ChatManager.ImportantFetches.");
                }
                return;
            }

            try
            {
                ImportantFetchesMethod.Invoke(__instance, null);
            }
            catch (TargetInvocationException exception)
            {
                Exception inner = exception.InnerException;
                Plugin.Log.LogWarning("Singleplayer possessed-chat preparation failed before PossessChatScheduleEnd: " + (inner == null ? exception.Message : inner.Message));
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Singleplayer possessed-chat preparation failed before PossessChatScheduleEnd: " + exception.Message);
            }
        }
    }

    [HarmonyPatch(typeof(ChatManager), "Update")]
    internal static class RtiChatManagerSingleplayerPossessedUpdatePatch
    {
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> result = new List<CodeInstruction>(instructions);
            MethodInfo isMultiplayerMethod = AccessTools.Method(typeof(SemiFunc), "IsMultiplayer", Type.EmptyTypes);
            MethodInfo possessedGuardMethod = AccessTools.Method(
                typeof(RtiChatManagerSingleplayerPossessedUpdatePatch),
                nameof(IsMultiplayerOrPossessedChatActive),
                new[] { typeof(ChatManager) });

            if (isMultiplayerMethod == null || possessedGuardMethod == null)
            {
                Plugin.Log.LogWarning("Singleplayer possessed-chat patch could not resolve its required methods.");
                return result;
            }

            List<int> guardIndices = new List<int>();
            for (int i = 0; i < result.Count; i += 1)
            {
                if (result[i].Calls(isMultiplayerMethod))
                {
                    guardIndices.Add(i);
                }
            }

            // Zero or several matches mean the method differs from what the rewrite expects, so it
            // is left unchanged.
            if (guardIndices.Count != 1)
            {
                Plugin.Log.LogWarning($"Singleplayer possessed-chat patch expected one SemiFunc.IsMultiplayer call in ChatManager.Update, but found {guardIndices.Count}. The method was left unchanged.");
                return result;
            }

            int inserted = 0;
            foreach (int guardIndex in guardIndices)
            {
                // inserted shifts later indices past instructions added earlier; with exactly one
                // match, it is always 0 here.
                int targetIndex = guardIndex + inserted;
                CodeInstruction guardInstruction = result[targetIndex];
                guardInstruction.opcode = OpCodes.Ldarg_0;
                guardInstruction.operand = null;
                result.Insert(targetIndex + 1, new CodeInstruction(OpCodes.Call, possessedGuardMethod));
                inserted += 1;
            }
            return result;
        }

        /// <summary>
        /// True in multiplayer, which keeps the game's behavior. In singleplayer it is true only
        /// while the chat is possessed or sending, and false for a null manager.
        /// </summary>
        private static bool IsMultiplayerOrPossessedChatActive(ChatManager chatManager)
        {
            if (SemiFunc.IsMultiplayer())
            {
                return true;
            }
            if (chatManager == null)
            {
                return false;
            }
            return chatManager.StateIsPossessed() || chatManager.StateIsSend();
        }
    }

    [HarmonyPatch(typeof(ValuableLovePotion), "Update")]
    internal static class RtiValuableLovePotionSingleplayerUpdatePatch
    {
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> result = new List<CodeInstruction>(instructions);
            MethodInfo isMultiplayerMethod = AccessTools.Method(typeof(SemiFunc), "IsMultiplayer", Type.EmptyTypes);
            MethodInfo nativeUpdateMethod = AccessTools.Method(
                typeof(RtiValuableLovePotionSingleplayerUpdatePatch),
                nameof(ShouldRunNativeLovePotionUpdate),
                Type.EmptyTypes);

            if (isMultiplayerMethod == null || nativeUpdateMethod == null)
            {
                Plugin.Log.LogWarning("Singleplayer native Love Potion patch could not resolve its required methods.");
                return result;
            }

            List<int> guardIndices = new List<int>();
            for (int i = 0; i < result.Count; i += 1)
            {
                if (result[i].Calls(isMultiplayerMethod))
                {
                    guardIndices.Add(i);
                }
            }
            if (guardIndices.Count != 1)
            {
                Plugin.Log.LogWarning($"Singleplayer native Love Potion patch expected one SemiFunc.IsMultiplayer call in ValuableLovePotion.Update, but found {guardIndices.Count}. The method was left unchanged.");
                return result;
            }

            CodeInstruction guard = result[guardIndices[0]];
            guard.opcode = OpCodes.Call;
            guard.operand = nativeUpdateMethod;
            return result;
        }

        private static bool ShouldRunNativeLovePotionUpdate()
        {
            return true;
        }
    }

    [HarmonyPatch]
    internal static class RtiGumballValuablePlayerStatePatch
    {
        /// <summary>
        /// Matches every instance method named PlayerStateChanged or PlayerStateChangedRPC,
        /// ignoring case and including all overloads. Yields no targets if GumballValuable is not
        /// found.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            Type gumballType = AccessTools.TypeByName("GumballValuable");
            if (gumballType == null)
            {
                yield break;
            }

            MethodInfo[] methods = gumballType.GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            foreach (MethodInfo method in methods)
            {
                if (method == null)
                {
                    continue;
                }
                if (string.Equals(method.Name, "PlayerStateChanged", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(method.Name, "PlayerStateChangedRPC", StringComparison.OrdinalIgnoreCase))
                {
                    yield return method;
                }
            }
        }

        /// <summary>
        /// __args carries the original arguments as an array, so one prefix serves both methods
        /// whatever their signatures. A true answer from the registry skips the original.
        /// </summary>
        private static bool Prefix(object __instance, object[] __args)
        {
            string report;
            if (RtiHypnosisOverrideRegistry.ShouldBlockPlayerStateChanged(__instance, __args, out report))
            {
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch]
    internal static class RtiGumballValuableOffMethodPatch
    {
        /// <summary>
        /// Collects every method named ScreenSpiralOff, CloseEyes or TurnOffHypnosisLines, ignoring
        /// case; the inner break ends the name search once a method matches.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            Type gumballType = AccessTools.TypeByName("GumballValuable");
            if (gumballType == null)
            {
                yield break;
            }

            string[] methodNames = new[]
            {
                "ScreenSpiralOff",
                "CloseEyes",
                "TurnOffHypnosisLines"
            };

            MethodInfo[] methods = gumballType.GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            foreach (MethodInfo method in methods)
            {
                if (method == null)
                {
                    continue;
                }

                foreach (string methodName in methodNames)
                {
                    if (string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase))
                    {
                        yield return method;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// One prefix serves all three methods. The name from __originalMethod tells the registry
        /// which one is running, with "unknown" used if it is null.
        /// </summary>
        private static bool Prefix(MethodBase __originalMethod, object __instance)
        {
            string methodName = __originalMethod == null ? "unknown" : __originalMethod.Name;
            string report;
            if (RtiHypnosisOverrideRegistry.ShouldBlockOffMethod(__instance, methodName, out report))
            {
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch]
    internal static class RtiGumballValuableBoolFalsePatch
    {
        /// <summary>
        /// The same name-based lookup, here for SetLightEnableState and ToggleParticles, matching
        /// every overload.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            Type gumballType = AccessTools.TypeByName("GumballValuable");
            if (gumballType == null)
            {
                yield break;
            }

            string[] methodNames = new[]
            {
                "SetLightEnableState",
                "ToggleParticles"
            };

            MethodInfo[] methods = gumballType.GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            foreach (MethodInfo method in methods)
            {
                if (method == null)
                {
                    continue;
                }

                foreach (string methodName in methodNames)
                {
                    if (string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase))
                    {
                        yield return method;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Forwards the method name and argument array so the registry can decide per call;
        /// blocking skips the original.
        /// </summary>
        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            string methodName = __originalMethod == null ? "unknown" : __originalMethod.Name;
            string report;
            if (RtiHypnosisOverrideRegistry.ShouldBlockBoolFalseMethod(__instance, methodName, __args, out report))
            {
                return false;
            }

            return true;
        }
    }
}
