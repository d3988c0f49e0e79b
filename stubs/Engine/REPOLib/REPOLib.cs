// Stand-in for REPOLib (REPOLib, REPOLib.Modules): a small working replacement over the game stand-in; not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace REPOLib
{
    public static class BundleLoader
    {
        private static bool raised;

        public static event Action OnAllBundlesLoaded;

        // Called once by the game stand-in when its content has loaded.
        public static void RaiseAllBundlesLoaded()
        {
            if (raised)
            {
                return;
            }
            raised = true;
            OnAllBundlesLoaded?.Invoke();
        }
    }
}

namespace REPOLib.Modules
{
    public static class Enemies
    {
        private static readonly List<EnemySetup> Registered = new List<EnemySetup>();

        public static IReadOnlyList<EnemySetup> RegisteredEnemies => Registered;

        public static IReadOnlyList<EnemySetup> AllEnemies
        {
            get
            {
                EnemyDirector director = EnemyDirector.instance;
                if (director == null)
                {
                    return new List<EnemySetup>();
                }
                return director.enemiesDifficulty1.Concat(director.enemiesDifficulty2).Concat(director.enemiesDifficulty3).Concat(Registered).Distinct().ToList();
            }
        }

        public static void RegisterEnemy(EnemySetup enemySetup)
        {
            if (enemySetup != null && !Registered.Contains(enemySetup))
            {
                Registered.Add(enemySetup);
            }
        }

        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned = true)
        {
            var spawned = new List<EnemyParent>();
            if (enemySetup == null || enemySetup.spawnObjects == null)
            {
                return spawned;
            }
            foreach (PrefabRef spawnObject in enemySetup.spawnObjects)
            {
                GameObject clone = Valuables.Spawn(spawnObject, position, rotation);
                EnemyParent enemyParent = clone?.GetComponent<EnemyParent>();
                if (enemyParent == null)
                {
                    continue;
                }
                enemyParent.SetupDone = true;
                if (!spawnDespawned)
                {
                    enemyParent.Spawn();
                }
                spawned.Add(enemyParent);
            }
            return spawned;
        }
    }

    public static class Items
    {
        public static IReadOnlyList<Item> AllItems => StatsManager.instance == null ? new List<Item>() : StatsManager.instance.itemDictionary.Values.ToList();

        public static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation)
        {
            return Valuables.Spawn(item?.prefab, position, rotation);
        }
    }

    public static class Valuables
    {
        private static readonly List<PrefabRef> Registered = new List<PrefabRef>();

        public static IReadOnlyList<PrefabRef> AllValuables => Registered;

        public static void RegisterValuable(PrefabRef valuable)
        {
            if (valuable != null && !Registered.Contains(valuable))
            {
                Registered.Add(valuable);
            }
        }

        public static GameObject SpawnValuable(PrefabRef valuable, Vector3 position, Quaternion rotation)
        {
            return Spawn(valuable, position, rotation);
        }

        // In a room the object is made through Photon, so it exists in every player's world.
        internal static GameObject Spawn(PrefabRef prefabRef, Vector3 position, Quaternion rotation)
        {
            GameObject prefab = prefabRef?.Prefab;
            if (prefab == null)
            {
                return null;
            }
            return PhotonNetwork.InRoom ? PhotonNetwork.Instantiate(prefabRef.ResourcePath, position, rotation) : UnityEngine.Object.Instantiate(prefab, position, rotation);
        }
    }

    public static class NetworkPrefabs
    {
        private static readonly Dictionary<string, PrefabRef> Registered = new Dictionary<string, PrefabRef>();

        public static bool TryGetNetworkPrefabRef(string prefabId, out PrefabRef prefabRef)
        {
            prefabRef = null;
            return prefabId != null && Registered.TryGetValue(prefabId, out prefabRef);
        }

        public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            if (string.IsNullOrEmpty(prefabId) || prefab == null)
            {
                return null;
            }
            if (Registered.TryGetValue(prefabId, out PrefabRef existing))
            {
                return existing;
            }
            var prefabRef = new PrefabRef { PrefabName = prefabId.Substring(prefabId.LastIndexOf('/') + 1), ResourcePath = prefabId, heldPrefab = prefab };
            Registered[prefabId] = prefabRef;
            return prefabRef;
        }
    }

    public static class NetworkingEvents
    {
        public static readonly RaiseEventOptions RaiseAll = new RaiseEventOptions { Receivers = ReceiverGroup.All };
        public static readonly RaiseEventOptions RaiseOthers = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
        public static readonly RaiseEventOptions RaiseMasterClient = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
    }

    public class NetworkedEvent
    {
        private static readonly Dictionary<string, NetworkedEvent> Events = new Dictionary<string, NetworkedEvent>();
        private readonly string name;
        private readonly Action<EventData> eventAction;

        static NetworkedEvent()
        {
            PhotonNetwork.MessageReceived += (kind, sender, values) =>
            {
                if (kind == PhotonLoopback.Event && Events.TryGetValue((string)values[0], out NetworkedEvent networkedEvent))
                {
                    networkedEvent.eventAction?.Invoke(new EventData { Sender = sender, CustomData = values[1] });
                }
            };
        }

        public NetworkedEvent(string name, Action<EventData> eventAction)
        {
            this.name = name;
            this.eventAction = eventAction;
            Events[name] = this;
        }

        // Offline the local player is every receiver except "others"; in a room the event also goes to the others.
        public void RaiseEvent(object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendingOptions)
        {
            ReceiverGroup receivers = raiseEventOptions.Receivers;
            if (PhotonNetwork.SendToReceivers(receivers == ReceiverGroup.All, receivers == ReceiverGroup.MasterClient, PhotonLoopback.Event, name, eventContent))
            {
                eventAction?.Invoke(new EventData { Sender = PhotonNetwork.LocalPlayer.ActorNumber, CustomData = eventContent });
            }
        }
    }

    public static class Commands
    {
        public static void RegisterCommand(DebugCommandHandler.ChatCommand command)
        {
            DebugCommandHandler.Register(command);
        }
    }

    public class PlayerUpgrade
    {
        public PlayerUpgrade(string upgradeId)
        {
            UpgradeId = upgradeId;
        }

        public string UpgradeId { get; }

        private Dictionary<string, int> Levels => StatsManager.instance?.dictionaryOfDictionaries.GetValueOrDefault("playerUpgrade" + UpgradeId);

        public int GetLevel(PlayerAvatar playerAvatar)
        {
            Dictionary<string, int> levels = Levels;
            return levels != null && playerAvatar != null && playerAvatar.steamID != null ? levels.GetValueOrDefault(playerAvatar.steamID) : 0;
        }

        public void SetLevel(PlayerAvatar playerAvatar, int level)
        {
            Dictionary<string, int> levels = Levels;
            if (levels != null && playerAvatar != null && playerAvatar.steamID != null)
            {
                levels[playerAvatar.steamID] = level;
            }
        }
    }

    public static class Upgrades
    {
        // The game's per-player upgrade levels: each "playerUpgrade<Id>" dictionary of StatsManager.
        public static IReadOnlyList<PlayerUpgrade> PlayerUpgrades
        {
            get
            {
                var upgrades = new List<PlayerUpgrade>();
                if (StatsManager.instance == null)
                {
                    return upgrades;
                }
                foreach (string key in StatsManager.instance.dictionaryOfDictionaries.Keys)
                {
                    if (key.StartsWith("playerUpgrade", StringComparison.Ordinal) && key.Length > "playerUpgrade".Length)
                    {
                        upgrades.Add(new PlayerUpgrade(key.Substring("playerUpgrade".Length)));
                    }
                }
                return upgrades;
            }
        }

        public static bool TryGetUpgrade(string upgradeId, out PlayerUpgrade playerUpgrade)
        {
            playerUpgrade = PlayerUpgrades.FirstOrDefault(u => string.Equals(u.UpgradeId, upgradeId, StringComparison.OrdinalIgnoreCase));
            return playerUpgrade != null;
        }
    }

    public static class Utilities
    {
        // The stand-in world has no audio mixer to re-link, so there is nothing to fix.
        public static void FixAudioMixerGroups(GameObject prefab)
        {
        }
    }
}
