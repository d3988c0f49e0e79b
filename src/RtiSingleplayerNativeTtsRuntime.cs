/*
 * Plays queued text through an instance of the game's "TTS" resource prefab, parented to the
 * singleplayer avatar, instead of the game's own voice path. TryQueueSpeech checks the input,
 * creates the runtime if needed and enqueues the message. A hidden persistent controller then
 * calls UpdateRuntime every frame. That method drops stale entries and submits the queue head once
 * the audio source is idle and the start grace has passed. The other public methods keep the
 * voice's speaking flags, the ChatManager timers, the loudness readings, the lobby chat binding
 * and the spoken-word popup timing in step with this standalone voice. All state is static and
 * shared, including the runtime references, the queue and the two Time.time deadlines.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Owns an instance of the game's native TTS prefab for the singleplayer avatar and feeds it queued messages.
    /// </summary>
    internal static class RtiSingleplayerNativeTtsRuntime
    {
        /// <summary>
        /// Path passed to Resources.Load when the runtime is built or rebuilt.
        /// </summary>
        private const string NativeTtsResourcePath = "TTS";
        /// <summary>
        /// Measured in realtime against QueuedAtRealtime, and applied only while the runtime is not
        /// ready, so a queued message waits at most this long for the prefab to initialize.
        /// </summary>
        private const float PendingSpeechTimeoutSeconds = 5.0f;
        /// <summary>
        /// After each submission the next message is held back, and IsPendingOrSpeaking stays true,
        /// for this long, which covers the gap before the AudioSource reports isPlaying.
        /// </summary>
        private const float SpeechStartGraceSeconds = 0.5f;
        /// <summary>
        /// How far past the last activity continuationUntilTime is pushed, keeping
        /// TickInactiveChatManager running briefly after speech ends.
        /// </summary>
        private const float ChatManagerContinuationSeconds = 0.5f;
        /// <summary>
        /// Floor that RefreshChatManagerSpeakingTimer raises the ChatManager timer to; it never
        /// lowers it.
        /// </summary>
        private const float ChatManagerMinimumSpeakingTimerSeconds = 0.2f;
        /// <summary>
        /// Cap on queued messages; the oldest entries are dropped to make room for a new one.
        /// </summary>
        private const int MaximumPendingSpeechCount = 10;

        /// <summary>
        /// FIFO of messages not yet submitted; UpdateRuntime only ever inspects the head.
        /// </summary>
        private static readonly Queue<PendingSpeech> PendingSpeeches = new Queue<PendingSpeech>();
        /// <summary>
        /// Reflection handles are resolved once at type initialization; any of them may be null if
        /// the member is absent, and every helper below treats a null handle as a no-op or
        /// fallback.
        /// </summary>
        private static readonly FieldInfo TtsPlayerAvatarField = AccessTools.Field(typeof(TTSVoice), "playerAvatar");
        private static readonly FieldInfo PlayerAvatarIsDisabledField = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
        private static readonly FieldInfo PlayerAvatarIsCrouchingField = AccessTools.Field(typeof(PlayerAvatar), "isCrouching");
        private static readonly FieldInfo TtsIsPlayerAvatarDisabledPrevField = AccessTools.Field(typeof(TTSVoice), "isPlayerAvatarDisabledPrev");
        private static readonly FieldInfo TtsIsSpeakingField = AccessTools.Field(typeof(TTSVoice), "isSpeaking");
        private static readonly FieldInfo TtsAudioSourceField = AccessTools.Field(typeof(TTSVoice), "audioSource");
        private static readonly FieldInfo TtsActiveVoiceField = AccessTools.Field(typeof(TTSVoice), "activeVoice");
        private static readonly FieldInfo TtsNoClipLoudnessTimerField = AccessTools.Field(typeof(TTSVoice), "noClipLoudnessTimer");
        private static readonly FieldInfo LobbyChatUiTtsVoiceField = AccessTools.Field(typeof(LobbyChatUI), "ttsVoice");
        private static readonly MethodInfo TtsVoiceTextMethod = AccessTools.Method(typeof(TTSVoice), "VoiceText", new Type[] { typeof(string), typeof(float) });
        private static readonly FieldInfo PlayerVoiceChatClipLoudnessTtsField = AccessTools.Field(typeof(PlayerVoiceChat), "clipLoudnessTTS");
        /// <summary>
        /// Looked up by name, so it is null when the Klattersynth type is absent, and the loudness
        /// method below is then null too.
        /// </summary>
        private static readonly Type KlattersynthSpeechType = AccessTools.TypeByName("Strobotnik.Klattersynth.Speech");
        private static readonly MethodInfo KlattersynthGetCurrentLoudnessMethod = KlattersynthSpeechType == null ? null : AccessTools.Method(KlattersynthSpeechType, "getCurrentLoudness", Type.EmptyTypes);
        private static readonly FieldInfo ChatManagerIsSpeakingTimerField = AccessTools.Field(typeof(ChatManager), "isSpeakingTimer");
        private static readonly MethodInfo ChatManagerPossessChatCustomLogicMethod = AccessTools.Method(typeof(ChatManager), "PossessChatCustomLogic");

        /// <summary>
        /// Hidden persistent object whose component drives UpdateRuntime each frame.
        /// </summary>
        private static GameObject controllerObject;
        private static RtiSingleplayerNativeTtsRuntimeController controllerComponent;
        /// <summary>
        /// The runtime fields below are assigned together in TryEnsureRuntime and cleared together
        /// in CleanupVoiceRuntime.
        /// </summary>
        private static GameObject runtimeObject;
        private static TTSVoice runtimeVoice;
        private static AudioSource runtimeAudioSource;
        private static Component runtimeLowPassLogic;
        private static FieldInfo runtimeLowPassFetchField;
        private static FieldInfo runtimeLowPassVolumeField;
        /// <summary>
        /// Avatar the runtime object is parented under; a mismatch with PlayerAvatar.instance
        /// causes a full teardown.
        /// </summary>
        private static PlayerAvatar boundAvatar;
        /// <summary>
        /// Time.time deadline set at each submission; before it, no further message is submitted.
        /// </summary>
        private static float speechStartGraceUntilTime;
        /// <summary>
        /// Time.time deadline until which the ChatManager possession tick keeps running after
        /// activity.
        /// </summary>
        private static float continuationUntilTime;
        /// <summary>
        /// Previous frame's IsPendingOrSpeaking result, used to detect the moment speech stops.
        /// </summary>
        private static bool activeLastFrame;
        /// <summary>
        /// True only while TTSSpeakNow runs, which is the only window in which
        /// TryDeferKlattersynthVoiceText captures text.
        /// </summary>
        private static bool voiceTextSubmissionInProgress;
        /// <summary>
        /// Limits the bind log or warning to once per runtime lifetime; cleanup resets it.
        /// </summary>
        private static bool lobbyChatUiBindingLogged;
        /// <summary>
        /// Description of the playback path chosen when the runtime was built, shown in logs.
        /// </summary>
        private static string runtimeSpeechPlaybackReport = "";
        /// <summary>
        /// First popup text captured during a submission; empty means nothing is waiting to be
        /// replayed.
        /// </summary>
        private static string deferredFirstVoiceText = "";

        /// <summary>
        /// Any exception from the multiplayer check is treated as singleplayer.
        /// </summary>
        public static bool IsSingleplayer()
        {
            try
            {
                return !SemiFunc.IsMultiplayer();
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Sets report on every path and returns false without enqueueing for multiplayer, a null
        /// avatar, blank text or a failed runtime build.
        /// </summary>
        public static bool TryQueueSpeech(PlayerAvatar avatar, string message, bool crouching, out string report)
        {
            report = string.Empty;
            if (!IsSingleplayer())
            {
                report = "The standalone native TTS runtime is only used in singleplayer.";
                return false;
            }

            if (avatar == null)
            {
                report = "PlayerAvatar was null.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(message))
            {
                report = "The TTS message was blank.";
                return false;
            }

            // The controller is ensured before the runtime so the per-frame update exists to drain
            // whatever gets queued.
            EnsureController();
            // Builds the runtime now rather than on first playback, giving the prefab time to
            // become ready before the head is processed.
            if (!TryEnsureRuntime(avatar, out string runtimeReport))
            {
                report = runtimeReport;
                return false;
            }

            int discardedMessageCount = 0;
            // Drops the oldest entries until there is room; with 10 pending, one is dropped and
            // the new message becomes the 10th, giving "10/10" and "discarded 1".
            while (PendingSpeeches.Count >= MaximumPendingSpeechCount)
            {
                PendingSpeeches.Dequeue();
                discardedMessageCount++;
            }

            PendingSpeeches.Enqueue(new PendingSpeech
            {
                Avatar = avatar,
                Message = message,
                Crouching = crouching,
                QueuedAtRealtime = Time.realtimeSinceStartup
            });
            // Mathf.Max only ever extends the deadline, so a queue call never shortens a longer
            // continuation already in place.
            continuationUntilTime = Mathf.Max(continuationUntilTime, Time.time + ChatManagerContinuationSeconds);
            report = $"Queued the message for the native singleplayer TTS runtime. Pending queue: {PendingSpeeches.Count}/{MaximumPendingSpeechCount}; discarded oldest pending messages: {discardedMessageCount}. " + runtimeReport;
            return true;
        }

        /// <summary>
        /// Returns false and leaves the voice untouched when it is not the runtime voice. For the
        /// runtime voice it sets isSpeaking from the AudioSource playback state and returns true.
        /// </summary>
        public static bool TryUpdateManagedVoice(TTSVoice voice)
        {
            if (!IsManagedVoice(voice))
            {
                return false;
            }

            bool isSpeaking = IsAudioSourcePlaying();
            PlayerAvatar avatar = boundAvatar;
            if (avatar == null)
            {
                isSpeaking = false;
            }
            else
            {
                bool isDisabled = GetBoolFieldValue(PlayerAvatarIsDisabledField, avatar, false);
                // The previous state defaults to the current one, so a missing field never looks
                // like a change.
                bool previousDisabled = GetBoolFieldValue(TtsIsPlayerAvatarDisabledPrevField, voice, isDisabled);
                // When the avatar's disabled flag flips, the voice is stopped, reported as silent,
                // and the new state is recorded so the stop happens once per flip.
                if (isDisabled != previousDisabled)
                {
                    try { voice.StopAndClearVoice(); } catch { }
                    isSpeaking = false;
                    SetFieldValue(TtsIsPlayerAvatarDisabledPrevField, voice, isDisabled);
                }
            }

            SetFieldValue(TtsIsSpeakingField, voice, isSpeaking);
            if (!isSpeaking)
            {
                // Resets the no-clip loudness timer whenever the voice is silent.
                SetFieldValue(TtsNoClipLoudnessTimerField, voice, 0.0f);
            }

            if (isSpeaking)
            {
                // While audio plays, the ChatManager continuation keeps being extended each call.
                continuationUntilTime = Mathf.Max(continuationUntilTime, Time.time + ChatManagerContinuationSeconds);
            }

            return true;
        }

        /// <summary>
        /// Same identity check as IsManagedVoice.
        /// </summary>
        public static bool IsManagedVoiceForNativeUpdate(TTSVoice voice)
        {
            return IsManagedVoice(voice);
        }

        /// <summary>
        /// Acts only in singleplayer on a gameplay LobbyChatUI once a runtime voice exists. It then
        /// overwrites the UI's ttsVoice field on every call.
        /// </summary>
        public static void TryBindLobbyChatUi(LobbyChatUI lobbyChatUi)
        {
            if (!IsSingleplayer() || lobbyChatUi == null || !lobbyChatUi.isGameplay || runtimeVoice == null || LobbyChatUiTtsVoiceField == null)
            {
                return;
            }

            try
            {
                LobbyChatUiTtsVoiceField.SetValue(lobbyChatUi, runtimeVoice);
                if (!lobbyChatUiBindingLogged && Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                {
                    lobbyChatUiBindingLogged = true;
                    Plugin.Log.LogInfo("Singleplayer native TTS bound the existing gameplay LobbyChatUI to the standalone TTSVoice.");
                }
            }
            catch (Exception exception)
            {
                // A failed bind warns only once until the next cleanup resets the flag.
                if (!lobbyChatUiBindingLogged)
                {
                    lobbyChatUiBindingLogged = true;
                    Plugin.Log.LogWarning("Singleplayer native TTS could not bind the existing gameplay LobbyChatUI: " + GetInnermostExceptionMessage(exception));
                }
            }
        }

        /// <summary>
        /// Tries three sources in order: the voiceChat's clipLoudnessTTS field, then the active
        /// Klattersynth voice's current loudness, then a value derived from whether audio is
        /// playing.
        /// </summary>
        public static float GetSafeClipLoudnessTts(PlayerVoiceChat voiceChat)
        {
            if (voiceChat != null)
            {
                try
                {
                    // A boxed float is returned directly and other non-null values are converted;
                    // a null field handle, a conversion error or any other exception falls through
                    // to the next source.
                    object rawValue = PlayerVoiceChatClipLoudnessTtsField?.GetValue(voiceChat);
                    if (rawValue is float directValue)
                    {
                        return directValue;
                    }

                    if (rawValue != null)
                    {
                        return Convert.ToSingle(rawValue);
                    }
                }
                catch
                {
                }
            }

            // Without a runtime voice in singleplayer there is no other source, so the result is
            // 0.
            if (!IsSingleplayer() || runtimeVoice == null)
            {
                return 0.0f;
            }

            try
            {
                // Reads the loudness from the TTSVoice's activeVoice object, when both it and the
                // loudness method exist.
                object activeVoice = TtsActiveVoiceField?.GetValue(runtimeVoice);
                if (activeVoice != null && KlattersynthGetCurrentLoudnessMethod != null)
                {
                    object rawValue = KlattersynthGetCurrentLoudnessMethod.Invoke(activeVoice, null);
                    if (rawValue is float directValue)
                    {
                        return directValue;
                    }

                    if (rawValue != null)
                    {
                        return Convert.ToSingle(rawValue);
                    }
                }
            }
            catch
            {
            }

            // Last resort is a token 0.01 while the audio source plays and 0 otherwise, so
            // playback never reads as fully silent.
            return IsAudioSourcePlaying() ? 0.01f : 0.0f;
        }

        /// <summary>
        /// Captures the first spoken-word popup text raised while a queued message is being submitted, so that it can be
        /// shown again with the submission time once the message has been handed to the native voice.
        /// </summary>
        public static bool TryDeferKlattersynthVoiceText(object speechInstance, string text)
        {
            // Outside a submission, in multiplayer, or without the runtime voice or VoiceText
            // method, nothing is captured and false is returned.
            if (!voiceTextSubmissionInProgress || !IsSingleplayer() || runtimeVoice == null || TtsVoiceTextMethod == null)
            {
                return false;
            }

            Component speechComponent = speechInstance as Component;
            if (speechComponent == null)
            {
                return false;
            }

            // The owning TTSVoice is found by searching up from the speech component, so only
            // speech belonging to the runtime voice is captured.
            TTSVoice owner = speechComponent.GetComponentInParent<TTSVoice>();
            if (owner == null || !IsManagedVoice(owner))
            {
                return false;
            }

            // Only the first text is kept; later matching calls still return true but their text
            // is not stored.
            if (string.IsNullOrEmpty(deferredFirstVoiceText))
            {
                deferredFirstVoiceText = text ?? string.Empty;
            }

            return true;
        }

        /// <summary>
        /// Replays the captured popup text through VoiceText with the current Time.time as its
        /// start time.
        /// </summary>
        private static bool TryRebaseDeferredVoiceText()
        {
            string text = deferredFirstVoiceText;
            // The stored text is cleared before the checks, so it is consumed exactly once even
            // when the replay fails.
            deferredFirstVoiceText = string.Empty;

            if (string.IsNullOrEmpty(text) || runtimeVoice == null || TtsVoiceTextMethod == null)
            {
                return false;
            }

            try
            {
                // MethodInfo.Invoke wraps a thrown exception, which is why the warning unwraps it
                // to the innermost message.
                TtsVoiceTextMethod.Invoke(runtimeVoice, new object[] { text, Time.time });
                return true;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Singleplayer native TTS could not rebase the first spoken-word popup timing: " + GetInnermostExceptionMessage(exception));
                return false;
            }
        }

        /// <summary>
        /// True while anything is queued, while audio plays, or inside the post-submission grace
        /// window.
        /// </summary>
        public static bool IsPendingOrSpeaking()
        {
            return PendingSpeeches.Count > 0 || IsAudioSourcePlaying() || Time.time < speechStartGraceUntilTime;
        }

        /// <summary>
        /// Does nothing when idle. While busy it raises a lower isSpeakingTimer to the floor: 0.05
        /// becomes 0.2, while 0.7 is left as is.
        /// </summary>
        public static void RefreshChatManagerSpeakingTimer(ChatManager chatManager)
        {
            if (chatManager == null || !IsPendingOrSpeaking())
            {
                return;
            }

            try
            {
                float remainingSeconds = 0.0f;
                // A missing field or a non-float value counts as 0, so an attempt to set the floor
                // follows, which the null-conditional skips when the field is missing.
                object rawTimer = ChatManagerIsSpeakingTimerField?.GetValue(chatManager);
                if (rawTimer is float timerValue)
                {
                    remainingSeconds = timerValue;
                }

                if (remainingSeconds < ChatManagerMinimumSpeakingTimerSeconds)
                {
                    ChatManagerIsSpeakingTimerField?.SetValue(chatManager, ChatManagerMinimumSpeakingTimerSeconds);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs the ChatManager possession logic while speech is pending or playing, or within the
        /// continuation window afterwards.
        /// </summary>
        public static void TickInactiveChatManager(ChatManager chatManager)
        {
            if (chatManager == null || !ShouldContinueChatManagerTick())
            {
                return;
            }

            try
            {
                ChatManagerPossessChatCustomLogicMethod?.Invoke(chatManager, null);
            }
            catch (Exception exception)
            {
                // Failures are logged only with extended logging on, because this can run every
                // frame.
                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogWarning("Singleplayer native TTS could not continue the inactive ChatManager possession tick: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Recreates the controller if either reference is null, which includes a destroyed Unity
        /// object.
        /// </summary>
        private static void EnsureController()
        {
            if (controllerObject != null && controllerComponent != null)
            {
                return;
            }

            controllerObject = new GameObject("RTI Singleplayer Native TTS Runtime");
            // HideAndDontSave together with DontDestroyOnLoad keeps the driver alive across scene
            // loads and out of the hierarchy.
            controllerObject.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(controllerObject);
            controllerComponent = controllerObject.AddComponent<RtiSingleplayerNativeTtsRuntimeController>();
        }

        /// <summary>
        /// Called every frame by the controller. It tears down on state changes, submits at most
        /// one message per frame, then updates the continuation deadline.
        /// </summary>
        private static void UpdateRuntime()
        {
            if (!IsSingleplayer())
            {
                // Leaving singleplayer destroys the runtime and empties the queue.
                CleanupVoiceRuntime(clearPending: true);
                return;
            }

            PlayerAvatar activeAvatar = PlayerAvatar.instance;
            // A changed or missing active avatar invalidates the runtime parented under the old
            // one, and the queue is emptied with it.
            if (boundAvatar != null && (activeAvatar == null || boundAvatar != activeAvatar))
            {
                CleanupVoiceRuntime(clearPending: true);
            }

            // Refreshed every frame so the low-pass volume follows crouching.
            if (activeAvatar != null && runtimeLowPassLogic != null)
            {
                UpdateLowPassVolume(activeAvatar);
            }

            if (PendingSpeeches.Count > 0)
            {
                PendingSpeech pendingSpeech = PendingSpeeches.Peek();
                // A head message for another or missing avatar is dropped; with several such
                // entries, one goes per frame.
                if (pendingSpeech.Avatar == null || activeAvatar == null || pendingSpeech.Avatar != activeAvatar)
                {
                    PendingSpeeches.Dequeue();
                    continuationUntilTime = Time.time + ChatManagerContinuationSeconds;
                }
                else if (!IsRuntimeReady() && Time.realtimeSinceStartup - pendingSpeech.QueuedAtRealtime > PendingSpeechTimeoutSeconds)
                {
                    // Gives up on the head message only while the runtime is still not ready after
                    // the timeout; a ready runtime keeps the message waiting for audio to finish.
                    PendingSpeeches.Dequeue();
                    continuationUntilTime = Time.time + ChatManagerContinuationSeconds;
                    Plugin.Log.LogWarning($"Singleplayer native TTS discarded a queued message because the native TTS prefab did not become ready within {PendingSpeechTimeoutSeconds:0.###} seconds.");
                }
                else if (TryEnsureRuntime(activeAvatar, out _) && !IsAudioSourcePlaying() && Time.time >= speechStartGraceUntilTime && IsRuntimeReady())
                {
                    // Reached only when the runtime is ensured, which may rebuild it, audio is
                    // idle, the grace window has passed and the voice is ready. The message is
                    // dequeued before speaking, so a failing message is not retried.
                    PendingSpeeches.Dequeue();
                    try
                    {
                        // The flag opens the capture window for TryDeferKlattersynthVoiceText only
                        // around TTSSpeakNow; the finally block closes it even if speaking throws.
                        voiceTextSubmissionInProgress = true;
                        deferredFirstVoiceText = string.Empty;

                        try
                        {
                            string localizedMessage = pendingSpeech.Message;
                            // Falls back to "en-US" without a LocalizationManager. ResolveLocale
                            // may rewrite the message through ref and returns the locale actually
                            // used.
                            string locale = LocalizationManager.instance ? LocalizationManager.instance.TTSLocaleGetCode() : "en-US";
                            locale = TTSPronunciation.ResolveLocale(ref localizedMessage, locale);
                            runtimeVoice.TTSSpeakNow(localizedMessage, pendingSpeech.Crouching, locale);
                        }
                        finally
                        {
                            voiceTextSubmissionInProgress = false;
                        }

                        // The replay runs after the capture window is closed, so its own popup
                        // text is not captured again.
                        bool timingRebased = TryRebaseDeferredVoiceText();
                        speechStartGraceUntilTime = Time.time + SpeechStartGraceSeconds;
                        continuationUntilTime = Time.time + ChatManagerContinuationSeconds;
                        if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                        {
                            Plugin.Log.LogInfo("Singleplayer native TTS message submitted to the game TTS prefab.\n" +
                                $"  Message: {pendingSpeech.Message}\n" +
                                $"  Crouching: {pendingSpeech.Crouching}\n" +
                                $"  Playback path: {runtimeSpeechPlaybackReport}\n" +
                                $"  Spoken-word popup timing rebased: {timingRebased}\n" +
                                $"  Audio source playing immediately after submission: {IsAudioSourcePlaying()}");
                        }
                    }
                    catch (Exception exception)
                    {
                        // On failure the capture state is reset and the continuation restarts; the
                        // message is already gone from the queue.
                        voiceTextSubmissionInProgress = false;
                        deferredFirstVoiceText = string.Empty;
                        continuationUntilTime = Time.time + ChatManagerContinuationSeconds;
                        Plugin.Log.LogWarning("Singleplayer native TTS could not start the queued message: " + exception.Message);
                    }
                }
            }

            // While busy, the deadline is only extended. On the frame speech stops it is set to
            // now plus 0.5 s; for example, stopping at Time.time 100 keeps ticks going until
            // 100.5.
            bool speakingNow = IsPendingOrSpeaking();
            if (speakingNow)
            {
                continuationUntilTime = Mathf.Max(continuationUntilTime, Time.time + ChatManagerContinuationSeconds);
            }
            else if (activeLastFrame)
            {
                continuationUntilTime = Time.time + ChatManagerContinuationSeconds;
            }
            activeLastFrame = speakingNow;
        }

        /// <summary>
        /// Reuses the runtime when all references exist and it is bound to this avatar. Otherwise
        /// it tears down without touching the queue and builds a fresh one from the resource
        /// prefab.
        /// </summary>
        private static bool TryEnsureRuntime(PlayerAvatar avatar, out string report)
        {
            report = string.Empty;
            if (avatar == null)
            {
                report = "PlayerAvatar was null.";
                return false;
            }

            if (runtimeObject != null && runtimeVoice != null && runtimeAudioSource != null && boundAvatar == avatar)
            {
                report = "The native TTS runtime was already bound to the active player avatar.";
                return true;
            }

            CleanupVoiceRuntime(clearPending: false);
            GameObject sourcePrefab = Resources.Load<GameObject>(NativeTtsResourcePath);
            if (sourcePrefab == null)
            {
                report = $"Resources.Load<GameObject>(\"{NativeTtsResourcePath}\") returned null.";
                return false;
            }

            GameObject createdObject = null;
            try
            {
                createdObject = UnityEngine.Object.Instantiate(sourcePrefab);
                if (createdObject == null)
                {
                    report = $"Instantiating the native TTS prefab returned null.";
                    return false;
                }

                createdObject.name = "RTI Singleplayer TTS";
                createdObject.hideFlags = HideFlags.HideAndDontSave;
                // Parented to the avatar at local origin, so destroying the avatar takes the
                // runtime with it, and it is placed on the avatar itself.
                createdObject.transform.SetParent(avatar.transform, false);
                createdObject.transform.localPosition = Vector3.zero;
                createdObject.transform.localRotation = Quaternion.identity;

                TTSVoice voice = createdObject.GetComponent<TTSVoice>();
                AudioSource audioSource = createdObject.GetComponent<AudioSource>();
                // The partial object is destroyed when the prefab lacks either component, leaving
                // the statics untouched.
                if (voice == null || audioSource == null)
                {
                    report = "The native TTS prefab did not contain both TTSVoice and AudioSource components.";
                    UnityEngine.Object.Destroy(createdObject);
                    return false;
                }

                // Statics are assigned only after both components are verified; the catch below
                // clears them again if a later step throws.
                boundAvatar = avatar;
                runtimeObject = createdObject;
                runtimeVoice = voice;
                runtimeAudioSource = audioSource;

                SetFieldValue(TtsPlayerAvatarField, runtimeVoice, avatar);
                // The voice's previous disabled state is seeded from the avatar, so the first
                // update does not see a spurious flip.
                SetFieldValue(TtsIsPlayerAvatarDisabledPrevField, runtimeVoice, GetBoolFieldValue(PlayerAvatarIsDisabledField, avatar, false));
                SetFieldValue(TtsIsSpeakingField, runtimeVoice, false);

                if (!createdObject.activeSelf)
                {
                    createdObject.SetActive(true);
                }

                audioSource.enabled = true;
                audioSource.mute = false;
                // Fixed playback settings; a spatialBlend of 0 makes the sound fully 2D, so it is
                // not positioned in the scene.
                audioSource.volume = 0.8f;
                audioSource.pitch = 1.0f;
                audioSource.spatialBlend = 0.0f;

                // A failed non-streaming setup does not fail the build; the voice keeps its
                // original streaming setup and the report records the fallback.
                if (!TryConfigureNonStreamingSpeech(createdObject, audioSource, out runtimeSpeechPlaybackReport))
                {
                    runtimeSpeechPlaybackReport = "native streaming fallback; " + runtimeSpeechPlaybackReport;
                }

                ConfigureLowPassLogic(createdObject, avatar);

                report = $"Loaded and instantiated Resources/TTS for the active singleplayer avatar.";
                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo("Singleplayer native TTS runtime created.\n" +
                        $"  Resource path: {NativeTtsResourcePath}\n" +
                        $"  Player avatar: {avatar.name}\n" +
                        $"  Audio mixer group: {(audioSource.outputAudioMixerGroup == null ? "none" : audioSource.outputAudioMixerGroup.name)}\n" +
                        $"  Volume: {audioSource.volume.ToString("0.###")}\n" +
                        $"  Spatial blend: {audioSource.spatialBlend.ToString("0.###")}\n" +
                        $"  Speech playback: {runtimeSpeechPlaybackReport}");
                }

                return true;
            }
            catch (Exception exception)
            {
                // Any exception destroys the partly built object and clears every runtime field,
                // including those assigned before the throw.
                if (createdObject != null)
                {
                    UnityEngine.Object.Destroy(createdObject);
                }

                boundAvatar = null;
                runtimeObject = null;
                runtimeVoice = null;
                runtimeAudioSource = null;
                runtimeLowPassLogic = null;
                runtimeLowPassFetchField = null;
                runtimeLowPassVolumeField = null;
                runtimeSpeechPlaybackReport = string.Empty;
                report = "Creating the native TTS runtime failed: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Ready means the TTSVoice's own audioSource field holds an AudioSource and its
        /// activeVoice is set; until then submissions wait, up to the pending timeout.
        /// </summary>
        private static bool IsRuntimeReady()
        {
            if (runtimeVoice == null || runtimeAudioSource == null)
            {
                return false;
            }

            try
            {
                object rawAudioSource = TtsAudioSourceField?.GetValue(runtimeVoice);
                object activeVoice = TtsActiveVoiceField?.GetValue(runtimeVoice);
                return rawAudioSource is AudioSource && activeVoice != null;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsManagedVoice(TTSVoice voice)
        {
            if (voice == null || runtimeVoice == null)
            {
                return false;
            }

            try
            {
                // Compares Unity instance IDs; a null or destroyed argument returns false.
                return voice.GetInstanceID() == runtimeVoice.GetInstanceID();
            }
            catch
            {
                return false;
            }
        }

        private static bool IsAudioSourcePlaying()
        {
            try
            {
                // Returns false when no runtime exists or the check throws.
                return runtimeAudioSource != null && runtimeAudioSource.isPlaying;
            }
            catch
            {
                return false;
            }
        }

        private static bool ShouldContinueChatManagerTick()
        {
            // True in singleplayer while busy, or until the continuation deadline passes.
            return IsSingleplayer() && (IsPendingOrSpeaking() || Time.time < continuationUntilTime);
        }

        /// <summary>
        /// Stops the voice, destroys the object and resets all per-runtime state. The queue is
        /// emptied and the continuation restarted only when clearPending is true, because a rebuild
        /// keeps queued messages.
        /// </summary>
        private static void CleanupVoiceRuntime(bool clearPending)
        {
            if (runtimeVoice != null)
            {
                try { runtimeVoice.StopAndClearVoice(); } catch { }
            }

            if (runtimeObject != null)
            {
                try { UnityEngine.Object.Destroy(runtimeObject); } catch { }
            }

            runtimeObject = null;
            runtimeVoice = null;
            runtimeAudioSource = null;
            runtimeLowPassLogic = null;
            runtimeLowPassFetchField = null;
            runtimeLowPassVolumeField = null;
            runtimeSpeechPlaybackReport = string.Empty;
            boundAvatar = null;
            speechStartGraceUntilTime = 0.0f;
            activeLastFrame = false;
            voiceTextSubmissionInProgress = false;
            deferredFirstVoiceText = string.Empty;
            // Resetting the flag lets the next runtime log its binding again.
            lobbyChatUiBindingLogged = false;

            if (clearPending)
            {
                PendingSpeeches.Clear();
                continuationUntilTime = Time.time + ChatManagerContinuationSeconds;
            }
        }

        /// <summary>
        /// Switches each Klattersynth Speech component in the prefab, inactive ones included, to
        /// non-streaming playback by giving it a fresh SpeechSynth. Returns false with a reason
        /// when nothing could be switched.
        /// </summary>
        private static bool TryConfigureNonStreamingSpeech(GameObject createdObject, AudioSource audioSource, out string report)
        {
            report = string.Empty;
            try
            {
                Type speechType = AccessTools.TypeByName("Strobotnik.Klattersynth.Speech");
                Type speechSynthType = AccessTools.TypeByName("Strobotnik.Klattersynth.SpeechSynth");
                if (speechType == null || speechSynthType == null)
                {
                    report = "Klattersynth Speech or SpeechSynth was not found.";
                    return false;
                }

                Component[] speechComponents = createdObject.GetComponentsInChildren(speechType, true);
                if (speechComponents == null || speechComponents.Length == 0)
                {
                    report = "The native TTS prefab contained no Speech components.";
                    return false;
                }

                FieldInfo useStreamingModeField = AccessTools.Field(speechType, "useStreamingMode");
                FieldInfo msPerSpeechFrameField = AccessTools.Field(speechType, "msPerSpeechFrame");
                FieldInfo flutterField = AccessTools.Field(speechType, "flutter");
                FieldInfo flutterSpeedField = AccessTools.Field(speechType, "flutterSpeed");
                FieldInfo speechSynthField = AccessTools.Field(speechType, "speechSynth");
                FieldInfo talkingField = AccessTools.Field(speechType, "talking");
                MethodInfo stopMethod = AccessTools.Method(speechType, "stop", new Type[] { typeof(bool) });
                MethodInfo initMethod = AccessTools.Method(speechSynthType, "init", new Type[]
                {
                    typeof(AudioSource),
                    typeof(bool),
                    typeof(int),
                    typeof(int),
                    typeof(int),
                    typeof(float)
                });

                // talking is not required here; it is written with a null-conditional below.
                if (useStreamingModeField == null || msPerSpeechFrameField == null || flutterField == null || flutterSpeedField == null || speechSynthField == null || stopMethod == null || initMethod == null)
                {
                    report = "The required Klattersynth Speech fields or methods could not be resolved.";
                    return false;
                }

                int preparedSpeechCount = 0;
                foreach (Component speechComponent in speechComponents)
                {
                    if (speechComponent == null)
                    {
                        continue;
                    }

                    // Each component is stopped before its synth is replaced.
                    stopMethod.Invoke(speechComponent, new object[] { true });
                    object speechSynth = Activator.CreateInstance(speechSynthType);
                    if (speechSynth == null)
                    {
                        continue;
                    }

                    // The component's own frame and flutter settings are read and passed to the
                    // new synth, so only the streaming mode changes.
                    int msPerSpeechFrame = Convert.ToInt32(msPerSpeechFrameField.GetValue(speechComponent));
                    int flutter = Convert.ToInt32(flutterField.GetValue(speechComponent));
                    float flutterSpeed = Convert.ToSingle(flutterSpeedField.GetValue(speechComponent));

                    useStreamingModeField.SetValue(speechComponent, false);

                    // The new synth is initialized on the prefab's AudioSource, the same source
                    // whose isPlaying drives the queue.
                    initMethod.Invoke(speechSynth, new object[]
                    {
                        audioSource,
                        false,
                        11025,
                        msPerSpeechFrame,
                        flutter,
                        flutterSpeed
                    });
                    speechSynthField.SetValue(speechComponent, speechSynth);
                    talkingField?.SetValue(speechComponent, false);
                    preparedSpeechCount++;
                }

                // Components that are null, or whose synth could not be created, are skipped; if
                // every one is skipped the setup counts as failed.
                if (preparedSpeechCount == 0)
                {
                    report = "No native Speech component could be switched to non-streaming playback.";
                    return false;
                }

                report = $"native pregenerated AudioClip playback on {preparedSpeechCount} Speech component(s)";
                return true;
            }
            catch (Exception exception)
            {
                report = "Non-streaming Klattersynth setup failed: " + GetInnermostExceptionMessage(exception);
                return false;
            }
        }

        /// <summary>
        /// Unwraps nested exceptions, such as the wrapper that reflection Invoke adds, down to the
        /// root message.
        /// </summary>
        private static string GetInnermostExceptionMessage(Exception exception)
        {
            Exception current = exception;
            while (current.InnerException != null)
            {
                current = current.InnerException;
            }

            return current.Message;
        }

        /// <summary>
        /// Optional step: if the AudioLowPassLogic type or component is absent, or anything throws,
        /// the low-pass fields stay null and later updates do nothing.
        /// </summary>
        private static void ConfigureLowPassLogic(GameObject createdObject, PlayerAvatar avatar)
        {
            runtimeLowPassLogic = null;
            runtimeLowPassFetchField = null;
            runtimeLowPassVolumeField = null;

            try
            {
                Type lowPassLogicType = AccessTools.TypeByName("AudioLowPassLogic");
                if (lowPassLogicType == null)
                {
                    return;
                }

                Component lowPassLogic = createdObject.GetComponent(lowPassLogicType);
                if (lowPassLogic == null)
                {
                    return;
                }

                runtimeLowPassLogic = lowPassLogic;
                runtimeLowPassFetchField = AccessTools.Field(lowPassLogicType, "Fetch");
                runtimeLowPassVolumeField = AccessTools.Field(lowPassLogicType, "Volume");

                if (lowPassLogic is Behaviour lowPassBehaviour)
                {
                    lowPassBehaviour.enabled = true;
                }

                // Fetch is set before Setup runs, and the initial volume is applied right after
                // Setup.
                SetLowPassFieldValue(runtimeLowPassFetchField, true);
                MethodInfo setupMethod = AccessTools.Method(lowPassLogicType, "Setup", Type.EmptyTypes);
                setupMethod?.Invoke(lowPassLogic, null);
                UpdateLowPassVolume(avatar);
            }
            catch
            {
                runtimeLowPassLogic = null;
                runtimeLowPassFetchField = null;
                runtimeLowPassVolumeField = null;
            }
        }

        /// <summary>
        /// Volume is 0.8 while the avatar's isCrouching field reads true and 1.0 otherwise,
        /// including when that field is missing.
        /// </summary>
        private static void UpdateLowPassVolume(PlayerAvatar avatar)
        {
            if (runtimeLowPassLogic == null || avatar == null)
            {
                return;
            }

            bool isCrouching = GetBoolFieldValue(PlayerAvatarIsCrouchingField, avatar, false);
            float volume = isCrouching ? 0.8f : 1.0f;
            SetLowPassFieldValue(runtimeLowPassVolumeField, volume);
        }

        /// <summary>
        /// Silently ignores a missing component, a null field or a failed write.
        /// </summary>
        private static void SetLowPassFieldValue(FieldInfo field, object value)
        {
            if (runtimeLowPassLogic == null || field == null)
            {
                return;
            }

            try
            {
                field.SetValue(runtimeLowPassLogic, value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the fallback for a null field or target, a non-bool value, or a read that
        /// throws.
        /// </summary>
        private static bool GetBoolFieldValue(FieldInfo field, object target, bool fallback)
        {
            if (field == null || target == null)
            {
                return fallback;
            }

            try
            {
                object rawValue = field.GetValue(target);
                return rawValue is bool boolValue ? boolValue : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// A no-op for a null field or target; write failures are swallowed.
        /// </summary>
        private static void SetFieldValue(FieldInfo field, object target, object value)
        {
            if (field == null || target == null)
            {
                return;
            }

            try
            {
                field.SetValue(target, value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// One queued request, remembering the avatar it was queued for so UpdateRuntime can drop
        /// it if the avatar changes.
        /// </summary>
        private sealed class PendingSpeech
        {
            public PlayerAvatar Avatar { get; set; }
            public string Message { get; set; } = string.Empty;
            public bool Crouching { get; set; }
            /// <summary>
            /// Taken from realtimeSinceStartup, so the pending timeout is unaffected by time scale.
            /// </summary>
            public float QueuedAtRealtime { get; set; }
        }

        /// <summary>
        /// Unity calls Update once per frame while the object is active, which is what drains the
        /// queue.
        /// </summary>
        private sealed class RtiSingleplayerNativeTtsRuntimeController : MonoBehaviour
        {
            private void Update()
            {
                RtiSingleplayerNativeTtsRuntime.UpdateRuntime();
            }
        }
    }
}
