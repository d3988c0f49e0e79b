// Stand-in for the game's start and level flow: builds a plain world; not the real game.
using System.Collections.Generic;
using Photon.Pun;
using Strobotnik.Klattersynth;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameStandIn
{
    private static bool started;
    private static bool levelContentStarted;

    // Starts the game at its main menu: the managers, the content, then the menu.
    public static void Start()
    {
        if (started)
        {
            return;
        }
        started = true;
        PhotonNetwork.OfflineMode = true;
        // The player's name, as the game takes it from the platform account: GAME_PLAYER_NAME, else "Player".
        PhotonNetwork.NickName = System.Environment.GetEnvironmentVariable("GAME_PLAYER_NAME") ?? "Player";
        Manager<GameManager>("Game Manager");
        Manager<StatsManager>("Stats Manager");
        Manager<PunManager>("Pun Manager");
        Manager<NetworkManager>("Network Manager");
        Manager<RunManager>("Run Manager");
        Manager<RoundDirector>("Round Director");
        Manager<LocalizationManager>("Localization Manager");
        Manager<ChatManager>("Chat Manager");
        Manager<DebugCommandHandler>("Debug Command Handler");
        Manager<PostProcessing>("Post Processing");
        HudLayer(HudLayer(Canvas<HUDCanvas>("HUD Canvas").transform, "HUD"), "Game Hud");
        Canvas<MenuManager>("Menu Canvas");
        CreateTtsPrefab();
        GameContent.Register();
        REPOLib.BundleLoader.RaiseAllBundlesLoaded();
        RunManager.instance.SetLevel(RunManager.instance.levelMainMenu);
    }

    // Presses the visible menu button with this label (the newest page first); then MenuLib's buttons.
    public static bool Click(string label)
    {
        string wanted = (label ?? "").Trim();
        MenuButton best = null;
        int bestPage = -1;
        foreach (MenuButton button in Object.FindObjectsByType<MenuButton>(FindObjectsSortMode.None))
        {
            if (!string.Equals(button.Label, wanted, System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            MenuPage page = button.GetComponentInParent<MenuPage>();
            int pageIndex = page != null && MenuManager.instance != null ? MenuManager.instance.allPages.IndexOf(page) : -1;
            if (best == null || pageIndex > bestPage)
            {
                best = button;
                bestPage = pageIndex;
            }
        }
        if (best != null)
        {
            best.OnSelect();
            return true;
        }
        return MenuLib.MonoBehaviors.REPOButton.TryClickVisible(wanted);
    }

    // A line typed into the game's command console.
    public static void Type(string line)
    {
        if (DebugCommandHandler.instance != null)
        {
            DebugCommandHandler.instance.ParseAndRunCommand(line);
        }
    }

    private static T Manager<T>(string name) where T : Component
    {
        GameObject managerObject = new GameObject(name);
        Object.DontDestroyOnLoad(managerObject);
        return managerObject.AddComponent<T>();
    }

    // A full-size UI layer under the HUD; "HUD/Game Hud" holds the game's HUD elements.
    private static Transform HudLayer(Transform parent, string name)
    {
        RectTransform layer = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        layer.SetParent(parent, false);
        layer.anchorMin = Vector2.zero;
        layer.anchorMax = Vector2.one;
        return layer;
    }

    private static T Canvas<T>(string name) where T : Component
    {
        GameObject canvasObject = new GameObject(name, typeof(RectTransform));
        ((RectTransform)canvasObject.transform).sizeDelta = new Vector2(1280f, 720f);
        canvasObject.AddComponent<Canvas>();
        Object.DontDestroyOnLoad(canvasObject);
        return canvasObject.AddComponent<T>();
    }

    // The game's "TTS" resource: a voice with its audio source, low-pass logic and two Klattersynth voices.
    private static void CreateTtsPrefab()
    {
        GameObject prefab = new GameObject("TTS");
        // Unity's Resources class has no Register call and loads only assets found in Resources
        // folders; this registration depends on the stubbed Resources.
        Resources.Register("TTS", prefab);
        AddVoice(prefab);
    }

    private static TTSVoice AddVoice(GameObject voiceObject)
    {
        AudioSource audioSource = voiceObject.AddComponent<AudioSource>();
        voiceObject.AddComponent<AudioLowPassLogic>().audioSource = audioSource;
        TTSVoice voice = voiceObject.AddComponent<TTSVoice>();
        voice.audioSource = audioSource;
        voice.voiceDefault = Child(voiceObject.transform, "Voice Default").AddComponent<Speech>();
        voice.voiceCrouch = Child(voiceObject.transform, "Voice Crouch").AddComponent<Speech>();
        voice.activeVoice = voice.voiceDefault;
        return voice;
    }

    private static GameObject Child(Transform parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent, false);
        return child;
    }

    // Changes the scene to the level and builds its world (or opens its menu page).
    public static void BuildWorld(Level level)
    {
        if (levelContentStarted)
        {
            levelContentStarted = false;
            GameContent.OnLevelEnd();
        }
        MenuManager.instance.PageCloseAll();
        // Unity's SceneManager.SetActiveScene takes a loaded Scene, not a name, and loads nothing;
        // here a level name goes to the stubbed SceneManager.
        SceneManager.SetActiveScene(level.name);
        RunManager run = RunManager.instance;
        if (level == run.levelMainMenu)
        {
            MenuManager.instance.PageOpen(MenuPageIndex.Main);
            return;
        }
        if (level == run.levelLobbyMenu)
        {
            MenuManager.instance.PageOpen(MenuPageIndex.Lobby);
            return;
        }
        if (SemiFunc.MenuLevel())
        {
            return;
        }

        LevelGenerator generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        generator.Level = level;
        BoxCollider floor = new GameObject("Floor").AddComponent<BoxCollider>();
        floor.size = new Vector3(200f, 1f, 200f);
        floor.center = new Vector3(0f, -0.5f, 0f);

        // Level points on rings of 8 to 40 metres around the start, one in the truck.
        generator.LevelPathPoints.Add(Point("Level Point Truck", new Vector3(0f, 0f, -6f), true));
        for (int i = 0; i < 10; i++)
        {
            float angle = i * 72f * Mathf.Deg2Rad;
            float distance = 8f + (i / 5) * 8f + (i % 5) * 6f;
            generator.LevelPathPoints.Add(Point("Level Point " + i, new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * distance, false));
        }

        GameObject truck = new GameObject("Truck");
        truck.transform.position = new Vector3(0f, 0f, -6f);
        Child(truck.transform, "Truck Screen").AddComponent<TruckScreenText>();
        Child(truck.transform, "Charging Station").AddComponent<ChargingStation>();
        Child(truck.transform, "Truck Interior Back");
        if (SemiFunc.RunIsLevel())
        {
            new GameObject("Extraction Point").AddComponent<ExtractionPoint>().transform.position = new Vector3(0f, 0f, 30f);
            RoundDirector.instance.haulGoal = 10000 + 2500 * run.levelsCompleted;
        }

        BuildPlayer(new Vector3(0f, 0f, -3f));
        generator.Generated = true;
        levelContentStarted = true;
        GameContent.OnLevelStart();
    }

    private static LevelPoint Point(string name, Vector3 position, bool truck)
    {
        LevelPoint point = new GameObject(name).AddComponent<LevelPoint>();
        point.transform.position = position;
        point.Truck = truck;
        return point;
    }

    // The local player: avatar, controller, health, grabber, voice, camera and death head. In a room, another
    // actor's player (remoteActor) has its avatar and parts without the camera, under the view id its owner gave it.
    internal static PlayerAvatar BuildPlayer(Vector3 position, int remoteActor = 0, int remoteViewId = 0)
    {
        PlayerAvatar localAvatar = PlayerAvatar.instance;
        PlayerController localController = PlayerController.instance;
        PhysGrabber localGrabber = PhysGrabber.instance;
        GameObject playerObject = new GameObject("Player");
        playerObject.transform.position = position;
        PhotonView view = playerObject.AddComponent<PhotonView>();
        if (remoteActor > 0)
        {
            view.ViewID = remoteViewId;
            view.ownerActor = remoteActor;
        }
        else
        {
            PhotonNetwork.AllocateViewID(view);
        }
        PlayerAvatar avatar = playerObject.AddComponent<PlayerAvatar>();
        avatar.photonView = view;
        avatar.isLocal = remoteActor == 0;
        avatar.playerName = view.Owner?.NickName;
        if (string.IsNullOrEmpty(avatar.playerName))
        {
            avatar.playerName = "Player";
        }
        avatar.steamID = (76561190000000000L + view.OwnerActorNr).ToString();
        Rigidbody rb = playerObject.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        CapsuleCollider capsule = playerObject.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 1f, 0f);
        PlayerController controller = playerObject.AddComponent<PlayerController>();
        controller.playerAvatarScript = avatar;
        controller.playerSteamID = avatar.steamID;
        controller.rb = rb;
        controller.col = capsule;
        avatar.playerHealth = playerObject.AddComponent<PlayerHealth>();
        avatar.playerHealth.playerAvatar = avatar;
        avatar.tumble = playerObject.AddComponent<PlayerTumble>();
        avatar.tumble.playerAvatar = avatar;
        avatar.playerExpression = playerObject.AddComponent<PlayerExpression>();
        avatar.physGrabber = playerObject.AddComponent<PhysGrabber>();
        avatar.physGrabber.playerAvatar = avatar;
        avatar.physGrabber.isLocal = remoteActor == 0;
        GameObject beam = Child(playerObject.transform, "Phys Grab Beam");
        beam.AddComponent<PhysGrabBeam>().playerAvatar = avatar;
        avatar.physGrabber.physGrabBeam = beam;
        avatar.playerAvatarVisuals = Child(playerObject.transform, "Player Visuals").AddComponent<PlayerAvatarVisuals>();
        avatar.playerAvatarVisuals.playerAvatar = avatar;
        GameObject body = Child(avatar.playerAvatarVisuals.transform, "Player Body");
        body.AddComponent<MeshRenderer>();
        body.AddComponent<PlayerMaterial>();
        avatar.playerCosmetics = Child(playerObject.transform, "Player Cosmetics").AddComponent<PlayerCosmetics>();
        avatar.playerCosmetics.playerAvatar = avatar;

        GameObject voiceObject = Child(playerObject.transform, "Player Voice");
        avatar.voiceChat = voiceObject.AddComponent<PlayerVoiceChat>();
        avatar.voiceChat.playerAvatar = avatar;
        avatar.voiceChat.ttsVoice = AddVoice(voiceObject);
        avatar.voiceChat.ttsVoice.playerAvatar = avatar;

        PlayerDeathHead head = new GameObject("Player Death Head").AddComponent<PlayerDeathHead>();
        head.playerAvatar = avatar;
        head.gameObject.SetActive(false);
        avatar.playerDeathHead = head;
        if (remoteActor > 0)
        {
            PlayerAvatar.instance = localAvatar;
            PlayerController.instance = localController;
            PhysGrabber.instance = localGrabber;
            return avatar;
        }

        GameObject rig = new GameObject("Camera Rig");
        CameraPosition cameraPosition = rig.AddComponent<CameraPosition>();
        cameraPosition.playerTransform = playerObject.transform;
        rig.transform.position = position + cameraPosition.playerOffset;
        GameObject aim = Child(rig.transform, "Camera Aim");
        aim.AddComponent<CameraAim>();
        GameObject cameraObject = Child(aim.transform, "Main Camera");
        cameraObject.tag = "MainCamera";
        cameraObject.AddComponent<Camera>();
        cameraObject.AddComponent<CameraZoom>();
        cameraObject.AddComponent<CameraGlitch>();

        PlayerExpressionsUI expressions = new GameObject("Player Expressions UI").AddComponent<PlayerExpressionsUI>();
        expressions.playerAvatarVisuals = avatar.playerAvatarVisuals;
        expressions.playerExpression = expressions.gameObject.AddComponent<PlayerExpression>();
        new GameObject("Lobby Chat UI").AddComponent<LobbyChatUI>().isGameplay = true;
        return avatar;
    }
}
