// Stand-in for the game's chat and HUD classes: plain, holds values; not the real game.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ChatManager : MonoBehaviour
{
    public enum ChatState
    {
        Inactive,
        Active,
        Possessed,
        Send
    }

    public static ChatManager instance;
    public ChatState chatState;
    public string chatMessage = "";
    public PlayerAvatar playerAvatar;
    public float isSpeakingTimer;
    public string possessMessage = "";
    public float possessTimer;

    private void Awake()
    {
        instance = this;
    }

    public bool StateIsInactive() => chatState == ChatState.Inactive;
    public bool StateIsPossessed() => chatState == ChatState.Possessed;
    public bool StateIsSend() => chatState == ChatState.Send;

    // The player typed a line into the chat and pressed enter.
    public void ChatSend(string message)
    {
        chatMessage = message ?? "";
        chatState = ChatState.Send;
    }

    // Makes the local player say a message (the game's possessed chat, e.g. a potion).
    public void PossessChat(string message, float time)
    {
        possessMessage = message ?? "";
        possessTimer = time;
        chatState = ChatState.Possessed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ImportantFetches()
    {
        if (playerAvatar == null)
        {
            playerAvatar = PlayerAvatar.instance;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        ImportantFetches();
        if (isSpeakingTimer > 0f)
        {
            isSpeakingTimer -= Time.deltaTime;
        }
        if (chatState == ChatState.Send)
        {
            if (playerAvatar != null && chatMessage.Length > 0)
            {
                playerAvatar.ChatMessageSpeak(chatMessage, playerAvatar.isCrouching);
                isSpeakingTimer = 1f + chatMessage.Length * 0.06f;
            }
            chatMessage = "";
            chatState = ChatState.Inactive;
        }
        if (SemiFunc.IsMultiplayer() && chatState == ChatState.Possessed)
        {
            PossessChatCustomLogic();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PossessChatCustomLogic()
    {
        if (chatState != ChatState.Possessed)
        {
            return;
        }
        if (possessMessage.Length > 0 && playerAvatar != null)
        {
            playerAvatar.ChatMessageSpeak(possessMessage, playerAvatar.isCrouching);
            isSpeakingTimer = 1f + possessMessage.Length * 0.06f;
            possessMessage = "";
        }
        possessTimer -= Time.deltaTime;
        if (possessTimer <= 0f && isSpeakingTimer <= 0f)
        {
            PossessChatScheduleEnd();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PossessChatScheduleEnd()
    {
        possessMessage = "";
        possessTimer = 0f;
        chatState = ChatState.Inactive;
    }
}

public class LobbyChatUI : MonoBehaviour
{
    public bool isGameplay;
    public TTSVoice ttsVoice;
    public string text = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ttsVoice == null && PlayerAvatar.instance != null && PlayerAvatar.instance.voiceChat != null)
        {
            ttsVoice = PlayerAvatar.instance.voiceChat.ttsVoice;
        }
        text = ttsVoice != null && ttsVoice.isSpeaking ? ttsVoice.voiceText : "";
    }
}

public class HUDCanvas : MonoBehaviour
{
    public static HUDCanvas instance;

    private void Awake()
    {
        instance = this;
    }
}
