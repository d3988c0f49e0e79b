// Stand-in for Photon PUN (Photon.Pun): plain singleplayer; no server, not in a room, the local player owns everything.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others,
        MasterClient
    }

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
        public static bool OfflineMode { get; set; }
        public static Player LocalPlayer { get; } = new Player(1, "");
        public static string NickName
        {
            get => LocalPlayer.NickName;
            set => LocalPlayer.NickName = value;
        }
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsConnected => OfflineMode;
        public static bool IsConnectedAndReady => IsConnected;
        public static bool IsMasterClient => OfflineMode || (CurrentRoom != null && MasterClient == LocalPlayer);
        public static Player MasterClient => OfflineMode ? LocalPlayer : CurrentRoom?.GetPlayer(LocalPlayer.ActorNumber);
        public static Player[] PlayerList => CurrentRoom == null ? new Player[0] : CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray();

        public static int GetPing()
        {
            return 0;
        }

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            GameObject prefab = Resources.Load<GameObject>(prefabName);
            if (prefab == null)
            {
                Debug.LogError("PhotonNetwork.Instantiate: no Resources prefab named " + prefabName);
                return null;
            }
            return Object.Instantiate(prefab, position, rotation);
        }

        public static void Destroy(GameObject target)
        {
            if (target == null)
            {
                return;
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

        public Player Owner => PhotonNetwork.LocalPlayer;
        public int OwnerActorNr => Owner.ActorNumber;
        public bool IsMine => true;

        private void Awake()
        {
            if (viewId <= 0 || (Views.TryGetValue(viewId, out PhotonView other) && other != this && other != null))
            {
                viewId = 0;
                ViewID = ++lastViewId;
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

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.Others)
            {
                return;
            }
            parameters ??= new object[0];
            var info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer);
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

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnEnable()
        {
        }

        public virtual void OnDisable()
        {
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

        public virtual void OnMasterClientSwitched(Player newMasterClient)
        {
        }

        public virtual void OnDisconnected(DisconnectCause cause)
        {
        }
    }
}
