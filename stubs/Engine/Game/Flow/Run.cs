// Stand-in for the game's run, level and stats classes: plain, holds values; not the real game.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Level : Object
{
    public string NarrativeName = "";
    public string ResourcePath = "";
    public bool HasEnemies;

    public Level(string levelName, string narrativeName, bool hasEnemies)
    {
        name = levelName;
        NarrativeName = narrativeName;
        ResourcePath = levelName;
        HasEnemies = hasEnemies;
    }
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    public Level levelPrevious;
    public Level levelSplashScreen;
    public Level levelMainMenu;
    public Level levelLobbyMenu;
    public Level levelLobby;
    public Level levelShop;
    public Level levelArena;
    public Level levelTutorial;
    public List<Level> levels = new List<Level>();
    public int levelsCompleted;

    private void Awake()
    {
        instance = this;
        levelSplashScreen = new Level("Level - Splash Screen", "Splash Screen", false);
        levelMainMenu = new Level("Level - Main Menu", "Main Menu", false);
        levelLobbyMenu = new Level("Level - Lobby Menu", "Lobby Menu", false);
        levelLobby = new Level("Level - Lobby", "Truck", false);
        levelShop = new Level("Level - Shop", "Service Station", false);
        levelArena = new Level("Level - Arena", "Arena", false);
        levelTutorial = new Level("Level - Tutorial", "Tutorial", false);
        levels.Add(new Level("Level - Manor", "Manor", true));
        levels.Add(new Level("Level - Station", "Station", true));
        levelCurrent = levelSplashScreen;
    }

    // The next level of the run: a level leads to the shop, the shop to the truck lobby,
    // the lobby (and everything else) to the next normal level.
    public void ChangeLevel(bool completedLevel, bool levelFailed)
    {
        Level next;
        if (levelFailed)
        {
            next = levelArena;
        }
        else if (levelCurrent != null && levels.Contains(levelCurrent))
        {
            if (completedLevel)
            {
                levelsCompleted++;
            }
            next = levelShop;
        }
        else if (levelCurrent == levelShop)
        {
            next = levelLobby;
        }
        else
        {
            next = levels[levelsCompleted % levels.Count];
        }
        SetLevel(next);
    }

    // As a scene load does, a loaded level's objects stay for a frame after levelCurrent changes;
    // the newest level set is then built. With no level loaded (a menu) it is built now.
    public void SetLevel(Level level)
    {
        levelPrevious = levelCurrent;
        levelCurrent = level;
        NetworkManager.LevelSet(level);
        if (LevelGenerator.Instance == null)
        {
            GameStandIn.BuildWorld(level);
            return;
        }
        StartCoroutine(BuildAfterFrame(level));
    }

    private IEnumerator BuildAfterFrame(Level level)
    {
        yield return null;
        if (level == levelCurrent)
        {
            GameStandIn.BuildWorld(level);
        }
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public Level Level;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
}

public class ExtractionPoint : MonoBehaviour
{
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public int gameMode;

    private void Awake()
    {
        instance = this;
    }

    public static bool Multiplayer()
    {
        return instance != null && instance.gameMode == 1;
    }

    public void SetGameMode(int mode)
    {
        gameMode = mode;
    }
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public List<GameObject> dollarHaulList = new List<GameObject>();
    public List<GameObject> valuableBoxHaulList = new List<GameObject>();
    // The level's extraction goal, set when a level starts.
    public int haulGoal;

    private void Awake()
    {
        instance = this;
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new Dictionary<string, Dictionary<string, int>>();
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    public Dictionary<string, string> item = new Dictionary<string, string>();

    private void Awake()
    {
        instance = this;
        dictionaryOfDictionaries["itemsPurchased"] = itemsPurchased;
        foreach (string upgrade in new[] { "Health", "Stamina", "ExtraJump", "Launch", "MapPlayerCount", "Speed", "Strength", "Range", "Throw", "CrouchRest", "TumbleWings", "TumbleLaunch" })
        {
            dictionaryOfDictionaries["playerUpgrade" + upgrade] = new Dictionary<string, int>();
        }
    }

    public void DictionaryUpdateValue(string dictionaryName, string key, int value)
    {
        if (dictionaryOfDictionaries.TryGetValue(dictionaryName, out Dictionary<string, int> dictionary))
        {
            dictionary[key] = value;
        }
    }

    public void ItemRemove(string instanceName)
    {
        if (instanceName != null && item.TryGetValue(instanceName, out string itemName))
        {
            item.Remove(instanceName);
            if (itemsPurchased.TryGetValue(itemName, out int count) && count > 0)
            {
                itemsPurchased[itemName] = count - 1;
            }
        }
    }
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;

    private void Awake()
    {
        instance = this;
    }

    public void UpdateStat(string dictionaryName, string key, int value)
    {
        if (StatsManager.instance != null)
        {
            StatsManager.instance.DictionaryUpdateValue(dictionaryName, key, value);
        }
    }
}
