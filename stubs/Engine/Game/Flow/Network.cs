// Stand-in for the game's network manager: in its multiplayer mode (a Photon room) it keeps the level, each player's
// avatar and chat in step between the players, and goes back to the main menu when the room ends; not the real game.
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public class NetworkManager : MonoBehaviourPunCallbacks
{
    private const byte LevelMessage = 21, AvatarMessage = 22, ChatMessage = 23;
    private float avatarTimer;

    private void Awake()
    {
        PhotonNetwork.MessageReceived += Receive;
    }

    // RunManager.SetLevel: the host takes the others along; going to the main menu leaves the room.
    public static void LevelSet(Level level)
    {
        if (!PhotonNetwork.InRoom)
        {
            return;
        }
        if (level == RunManager.instance.levelMainMenu)
        {
            PhotonNetwork.LeaveRoom();
        }
        else if (PhotonNetwork.IsMasterClient)
        {
            PhotonNetwork.Send(LevelMessage, PhotonLoopback.ToOthers, level.name, RunManager.instance.levelsCompleted);
        }
    }

    // The local avatar's chat line, spoken by its copies in the other worlds.
    public static void ChatSent(string message, bool crouching)
    {
        PhotonNetwork.Send(ChatMessage, PhotonLoopback.ToOthers, message, crouching);
    }

    public override void OnPlayerEnteredRoom(Player newPlayer)
    {
        if (PhotonNetwork.IsMasterClient)
        {
            PhotonNetwork.Send(LevelMessage, newPlayer.ActorNumber, RunManager.instance.levelCurrent.name, RunManager.instance.levelsCompleted);
        }
    }

    public override void OnPlayerLeftRoom(Player otherPlayer)
    {
        RemoveAvatar(otherPlayer.ActorNumber);
    }

    // An actor's copy goes when the actor leaves, or when its avatar of a newer level load arrives.
    private static void RemoveAvatar(int actor)
    {
        PlayerAvatar avatar = Avatar(actor);
        if (avatar != null)
        {
            Destroy(avatar.playerDeathHead.gameObject);
            Destroy(avatar.gameObject);
        }
    }

    public override void OnLeftRoom()
    {
        GameManager.instance.SetGameMode(0);
        PhotonNetwork.OfflineMode = true;
        if (!SemiFunc.IsMainMenu())
        {
            Debug.Log("The room has ended: back to the main menu.");
            RunManager.instance.SetLevel(RunManager.instance.levelMainMenu);
        }
    }

    // A few times a second, and at once when it dies: the local avatar's state to the others.
    private void Update()
    {
        PlayerAvatar local = PlayerAvatar.instance;
        if (!PhotonNetwork.InRoom || local == null || (avatarTimer -= Time.deltaTime) > 0f)
        {
            return;
        }
        avatarTimer = 0.2f;
        AvatarSent(local);
    }

    public static void AvatarSent(PlayerAvatar local)
    {
        PhotonNetwork.Send(AvatarMessage, PhotonLoopback.ToOthers, local.photonView.ViewID, RunManager.instance.levelCurrent.name,
            local.transform.position, local.playerName, local.playerHealth.health, local.deadSet);
    }

    private static PlayerAvatar Avatar(int actor)
    {
        return FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None).FirstOrDefault(a => !a.isLocal && a.photonView.OwnerActorNr == actor);
    }

    private static void Receive(byte kind, int sender, object[] values)
    {
        RunManager run = RunManager.instance;
        switch (kind)
        {
            case LevelMessage:
                Level level = new[] { run.levelMainMenu, run.levelLobbyMenu, run.levelLobby, run.levelShop, run.levelArena, run.levelTutorial }
                    .Concat(run.levels).FirstOrDefault(l => l.name == (string)values[0]);
                if (level != null)
                {
                    Debug.Log("The host moves the game to " + level.NarrativeName + ".");
                    run.levelsCompleted = (int)values[1];
                    run.SetLevel(level);
                }
                return;
            case AvatarMessage:
                if ((string)values[1] != run.levelCurrent.name || LevelGenerator.Instance == null || LevelGenerator.Instance.Level != run.levelCurrent)
                {
                    return;
                }
                PlayerAvatar avatar = PhotonView.Find((int)values[0])?.GetComponent<PlayerAvatar>();
                if (avatar == null)
                {
                    RemoveAvatar(sender);
                    avatar = GameStandIn.BuildPlayer((Vector3)values[2], sender, (int)values[0]);
                }
                avatar.transform.position = (Vector3)values[2];
                avatar.playerName = (string)values[3];
                avatar.playerHealth.health = (int)values[4];
                if ((bool)values[5] && !avatar.deadSet)
                {
                    avatar.PlayerDeath(-1);
                }
                else if (!(bool)values[5] && avatar.deadSet)
                {
                    avatar.deadSet = false;
                    avatar.isDisabled = false;
                    avatar.playerDeathHead.gameObject.SetActive(false);
                }
                return;
            case ChatMessage:
                Avatar(sender)?.ChatMessageSpeak((string)values[0], (bool)values[1]);
                return;
        }
    }
}
