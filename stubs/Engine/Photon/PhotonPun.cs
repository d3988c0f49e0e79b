// Stand-in for Photon PUN (Photon.Pun): offline (singleplayer, not in a room, the local player owns everything), or in
// the game's multiplayer mode a room over loopback between processes of this machine (PhotonLoopback.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others,
        MasterClient
    }

    /// <summary>
    /// Carries only the sender; PUN's PhotonMessageInfo also gives the photonView and the time the
    /// message was sent.
    /// </summary>
    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player sender)
        {
            Sender = sender;
        }

        public readonly Player Sender;
    }

    public static class PhotonNetwork
    {
        // Views of objects made by PhotonNetwork.Instantiate take ids actor * NetworkIdRange + n; local ones stay below.
        internal const int NetworkIdRange = 1000000;
        private static readonly List<MonoBehaviourPunCallbacks> CallbackTargets = new List<MonoBehaviourPunCallbacks>();
        private static int lastNetworkViewId;

        public static bool OfflineMode { get; set; }
        public static Player LocalPlayer { get; } = new Player(1, "");
        public static string NickName
        {
            get => LocalPlayer.NickName;
            set => LocalPlayer.NickName = value;
        }
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsConnected => OfflineMode || InRoom;
        public static bool IsConnectedAndReady => IsConnected;
        public static bool IsMasterClient => OfflineMode || (CurrentRoom != null && MasterClient == LocalPlayer);
        // The host, actor 1, is the master client for the life of the room.
        public static Player MasterClient => OfflineMode ? LocalPlayer : CurrentRoom?.GetPlayer(1);
        public static Player[] PlayerList => CurrentRoom == null ? new Player[0] : CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray();

        // Game and REPOLib messages (kinds other than Photon's own) with the sending actor.
        internal static event Action<byte, int, object[]> MessageReceived;

        /// <summary>
        /// Always 0 in this stub; PUN returns the current round-trip time to the server in
        /// milliseconds.
        /// </summary>
        public static int GetPing()
        {
            return 0;
        }

        internal static void AddCallbackTarget(MonoBehaviourPunCallbacks target)
        {
            if (!CallbackTargets.Contains(target))
            {
                CallbackTargets.Add(target);
            }
        }

        internal static void RemoveCallbackTarget(MonoBehaviourPunCallbacks target)
        {
            CallbackTargets.Remove(target);
        }

        private static void Callbacks(Action<MonoBehaviourPunCallbacks> callback)
        {
            foreach (MonoBehaviourPunCallbacks target in CallbackTargets.ToArray())
            {
                if (target == null)
                {
                    continue;
                }
                try
                {
                    callback(target);
                }
                catch (Exception e)
                {
                    Debug.LogError("Photon callback failed on " + target.GetType().Name + ": " + e);
                }
            }
        }

        // Opens the room on this machine; this process becomes its master client, actor 1.
        internal static bool CreateRoom()
        {
            if (InRoom || !PhotonLoopback.Open())
            {
                return false;
            }
            OfflineMode = false;
            LocalPlayer.ActorNumber = 1;
            CurrentRoom = new Room();
            CurrentRoom.Players[1] = LocalPlayer;
            Listen();
            Debug.Log("Photon: room open on 127.0.0.1:" + PhotonLoopback.Port + " as " + LocalPlayer.NickName + " (actor 1).");
            return true;
        }

        // Joins the room open on this machine; in it once the host's welcome arrives.
        internal static bool JoinRandomRoom()
        {
            if (InRoom || !PhotonLoopback.Connect())
            {
                return false;
            }
            OfflineMode = false;
            Listen();
            PhotonLoopback.SendHello(LocalPlayer.NickName);
            return true;
        }

        internal static void LeaveRoom()
        {
            PhotonLoopback.Close();
            if (CurrentRoom == null)
            {
                return;
            }
            CurrentRoom = null;
            LocalPlayer.ActorNumber = 1;
            Debug.Log("Photon: left the room.");
            Callbacks(c => c.OnLeftRoom());
        }

        private static void Listen()
        {
            EngineLoop.FrameStarted = PhotonLoopback.Pump;
            PhotonLoopback.Received = Receive;
            PhotonLoopback.PeerLost = PeerLost;
        }

        private static void Receive(byte kind, int sender, object[] values)
        {
            Player player;
            switch (kind)
            {
                case PhotonLoopback.Hello:
                    player = new Player(sender, (string)values[0]);
                    CurrentRoom.Players[sender] = player;
                    PhotonLoopback.Send(PhotonLoopback.Welcome, sender, sender, PlayerList.Select(p => p.ActorNumber).ToArray(), PlayerList.Select(p => p.NickName).ToArray());
                    PhotonLoopback.Send(PhotonLoopback.Joined, PhotonLoopback.ToOthers, sender, player.NickName);
                    Debug.Log("Photon: " + player.NickName + " joined the room (actor " + sender + ").");
                    Callbacks(c => c.OnPlayerEnteredRoom(player));
                    return;
                case PhotonLoopback.Welcome:
                    LocalPlayer.ActorNumber = (int)values[0];
                    CurrentRoom = new Room();
                    int[] actors = (int[])values[1];
                    string[] names = (string[])values[2];
                    for (int i = 0; i < actors.Length; i++)
                    {
                        CurrentRoom.Players[actors[i]] = actors[i] == LocalPlayer.ActorNumber ? LocalPlayer : new Player(actors[i], names[i]);
                    }
                    Debug.Log("Photon: joined the room on 127.0.0.1:" + PhotonLoopback.Port + " as " + LocalPlayer.NickName + " (actor " + LocalPlayer.ActorNumber + ").");
                    return;
                case PhotonLoopback.Joined:
                    if (CurrentRoom != null && !CurrentRoom.Players.ContainsKey((int)values[0]))
                    {
                        player = new Player((int)values[0], (string)values[1]);
                        CurrentRoom.Players[player.ActorNumber] = player;
                        Callbacks(c => c.OnPlayerEnteredRoom(player));
                    }
                    return;
                case PhotonLoopback.Left:
                    PlayerLeft((int)values[0]);
                    return;
                case PhotonLoopback.Rpc:
                    PhotonView view = PhotonView.Find((int)values[0]);
                    if (view == null)
                    {
                        Debug.LogWarning("Photon: RPC " + values[1] + " for view " + values[0] + ", which does not exist here.");
                        return;
                    }
                    view.RunRpc((string)values[1], (object[])values[2], CurrentRoom?.GetPlayer(sender));
                    return;
                case PhotonLoopback.Instantiated:
                    GameObject prefab = LoadPrefab((string)values[0]);
                    if (prefab != null)
                    {
                        AssignViews(Object.Instantiate(prefab, (Vector3)values[2], (Quaternion)values[3]), (int)values[1], sender);
                    }
                    return;
                case PhotonLoopback.Destroyed:
                    view = PhotonView.Find((int)values[0]);
                    if (view != null)
                    {
                        view.Unregister();
                        Object.Destroy(view.gameObject);
                    }
                    return;
                default:
                    MessageReceived?.Invoke(kind, sender, values);
                    return;
            }
        }

        private static void PlayerLeft(int actor)
        {
            Player player = CurrentRoom?.GetPlayer(actor);
            if (player == null)
            {
                return;
            }
            CurrentRoom.Players.Remove(actor);
            Debug.Log("Photon: " + player.NickName + " left the room (actor " + actor + ").");
            Callbacks(c => c.OnPlayerLeftRoom(player));
        }

        // A connection ended: on the host, a guest left; on a guest, the host (and with it the room) is gone.
        private static void PeerLost(int actor)
        {
            if (CurrentRoom == null)
            {
                return;
            }
            if (IsMasterClient)
            {
                PhotonLoopback.Send(PhotonLoopback.Left, PhotonLoopback.ToOthers, actor);
                PlayerLeft(actor);
                return;
            }
            LeaveRoom();
            Callbacks(c => c.OnDisconnected(DisconnectCause.DisconnectByServerLogic));
        }

        // Ids for the views of an object made by PhotonNetwork.Instantiate, the same in every process.
        private static void AssignViews(GameObject target, int firstId, int owner)
        {
            foreach (PhotonView view in target.GetComponentsInChildren<PhotonView>(true))
            {
                view.ViewID = firstId++;
                view.ownerActor = owner;
            }
        }

        internal static bool AllocateViewID(PhotonView view)
        {
            if (!InRoom)
            {
                return false;
            }
            view.ViewID = LocalPlayer.ActorNumber * NetworkIdRange + ++lastNetworkViewId;
            view.ownerActor = LocalPlayer.ActorNumber;
            return true;
        }

        // A Resources prefab, or one REPOLib registered with Photon's prefab pool.
        private static GameObject LoadPrefab(string prefabName)
        {
            GameObject prefab = Resources.Load<GameObject>(prefabName);
            return prefab != null || !REPOLib.Modules.NetworkPrefabs.TryGetNetworkPrefabRef(prefabName, out PrefabRef prefabRef) ? prefab : prefabRef.Prefab;
        }

        internal static void Send(byte kind, int to, params object[] values)
        {
            if (InRoom)
            {
                PhotonLoopback.Send(kind, to, values);
            }
        }

        // An event's or RPC's receivers: in a room it goes to the others (or only the master client); true where the
        // local player receives it too (every receiver offline but "others").
        internal static bool SendToReceivers(bool all, bool masterOnly, byte kind, params object[] values)
        {
            if (!masterOnly || !IsMasterClient)
            {
                Send(kind, masterOnly ? PhotonLoopback.ToMaster : PhotonLoopback.ToOthers, values);
            }
            return all || masterOnly && IsMasterClient;
        }

        /// <summary>
        /// Unlike PUN, this clones the prefab even when not in a room and not in offline mode; PUN
        /// logs an error there and returns null. group and data are ignored, so the clones get no
        /// instantiation data.
        /// </summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            GameObject prefab = LoadPrefab(prefabName);
            if (prefab == null)
            {
                Debug.LogError("PhotonNetwork.Instantiate: no Resources prefab named " + prefabName);
                return null;
            }
            GameObject clone = Object.Instantiate(prefab, position, rotation);
            if (InRoom)
            {
                // Consecutive ids from the first, as AssignViews gives them in the other worlds.
                PhotonView[] views = clone.GetComponentsInChildren<PhotonView>(true);
                foreach (PhotonView view in views)
                {
                    AllocateViewID(view);
                }
                PhotonLoopback.Send(PhotonLoopback.Instantiated, PhotonLoopback.ToOthers, prefabName, views.Length > 0 ? views[0].ViewID : 0, position, rotation);
            }
            return clone;
        }

        /// <summary>
        /// No ownership check in this stub; PUN lets only the owner or the master client
        /// network-destroy an object and logs an error for anyone else.
        /// </summary>
        public static void Destroy(GameObject target)
        {
            if (target == null)
            {
                return;
            }
            PhotonView root = target.GetComponent<PhotonView>();
            if (root != null && root.ViewID > 0)
            {
                Send(PhotonLoopback.Destroyed, PhotonLoopback.ToOthers, root.ViewID);
            }
            foreach (PhotonView view in target.GetComponentsInChildren<PhotonView>(true))
            {
                view.Unregister();
            }
            Object.Destroy(target);
        }

        public static void Destroy(PhotonView targetView)
        {
            if (targetView != null)
            {
                Destroy(targetView.gameObject);
            }
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private static int lastViewId;
        private int viewId;

        public int ViewID
        {
            get => viewId;
            set
            {
                Unregister();
                viewId = value;
                if (value > 0)
                {
                    Views[value] = this;
                }
            }
        }

        // 0: the local player's (a purely local view, or any view offline); else the owning actor.
        internal int ownerActor;

        public Player Owner => ownerActor == 0 ? PhotonNetwork.LocalPlayer : PhotonNetwork.CurrentRoom?.GetPlayer(ownerActor);
        public int OwnerActorNr => Owner?.ActorNumber ?? ownerActor;
        public bool IsMine => Owner == PhotonNetwork.LocalPlayer;

        private void Awake()
        {
            if (viewId <= 0 || (Views.TryGetValue(viewId, out PhotonView other) && other != this && other != null))
            {
                viewId = 0;
                do
                {
                    lastViewId = lastViewId % (PhotonNetwork.NetworkIdRange - 1) + 1;
                }
                while (Find(lastViewId) != null);
                ViewID = lastViewId;
            }
            else
            {
                Views[viewId] = this;
            }
        }

        private void OnDestroy()
        {
            Unregister();
        }

        internal void Unregister()
        {
            if (viewId > 0 && Views.TryGetValue(viewId, out PhotonView registered) && ReferenceEquals(registered, this))
            {
                Views.Remove(viewId);
            }
        }

        public static PhotonView Find(int viewID)
        {
            return Views.TryGetValue(viewID, out PhotonView view) && view != null ? view : null;
        }

        // In a room the other processes run it too (the master client only for MasterClient).
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            parameters ??= new object[0];
            if (PhotonNetwork.SendToReceivers(target == RpcTarget.All, target == RpcTarget.MasterClient, PhotonLoopback.Rpc, ViewID, methodName, parameters))
            {
                RunRpc(methodName, parameters, PhotonNetwork.LocalPlayer);
            }
        }

        /// <summary>
        /// Any method with the name and parameter count is run, public or not and without a
        /// [PunRPC] mark, and argument types are not checked first; PUN only looks at methods
        /// marked [PunRPC].
        /// </summary>
        internal void RunRpc(string methodName, object[] parameters, Player sender)
        {
            var info = new PhotonMessageInfo(sender);
            bool found = false;
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                foreach (MethodInfo method in behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name != methodName)
                    {
                        continue;
                    }
                    ParameterInfo[] declared = method.GetParameters();
                    if (declared.Length == parameters.Length)
                    {
                        method.Invoke(behaviour, parameters);
                    }
                    else if (declared.Length == parameters.Length + 1 && declared[declared.Length - 1].ParameterType == typeof(PhotonMessageInfo))
                    {
                        method.Invoke(behaviour, parameters.Append(info).ToArray());
                    }
                    else
                    {
                        continue;
                    }
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                Debug.LogError("PhotonView.RPC: no method " + methodName + " on " + gameObject.name);
            }
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView cachedView;

        public PhotonView photonView
        {
            get
            {
                if (cachedView == null)
                {
                    cachedView = GetComponent<PhotonView>();
                }
                return cachedView;
            }
        }
    }

    /// <summary>
    /// Only five of PUN's callbacks exist in this stub; OnJoinedRoom, OnCreatedRoom,
    /// OnConnectedToMaster and the rest are neither defined nor raised.
    /// </summary>
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnEnable()
        {
            PhotonNetwork.AddCallbackTarget(this);
        }

        public virtual void OnDisable()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
        }

        public virtual void OnLeftRoom()
        {
        }

        public virtual void OnPlayerEnteredRoom(Player newPlayer)
        {
        }

        public virtual void OnPlayerLeftRoom(Player otherPlayer)
        {
        }

        /// <summary>
        /// Never raised in this stub, since the master client stays actor 1 for the whole room; PUN
        /// calls it when the master client leaves and another player takes over.
        /// </summary>
        public virtual void OnMasterClientSwitched(Player newMasterClient)
        {
        }

        public virtual void OnDisconnected(DisconnectCause cause)
        {
        }
    }
}
