// Stand-in for Photon Realtime (Photon.Realtime) and ExitGames.Client.Photon: plain players, room and event types; not the real Photon.
using System.Collections.Generic;
using Photon.Pun;

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }

        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        public string UserId { get; set; }
        public bool IsMasterClient => PhotonNetwork.MasterClient != null && PhotonNetwork.MasterClient.ActorNumber == ActorNumber;
    }

    public class Room
    {
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;

        /// <summary>
        /// findMaster is ignored in this stub; in Photon Realtime, findMaster with an id of 0
        /// returns the master client.
        /// </summary>
        public Player GetPlayer(int id, bool findMaster = false)
        {
            return Players.TryGetValue(id, out Player player) ? player : null;
        }
    }

    public enum DisconnectCause
    {
        None,
        DisconnectByServerLogic
    }

    public enum ReceiverGroup : byte
    {
        Others = 0,
        All = 1,
        MasterClient = 2
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }
}

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }
    }

    public class EventData
    {
        public int Sender { get; set; }
        public object CustomData { get; set; }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public bool Reliability;
    }
}
