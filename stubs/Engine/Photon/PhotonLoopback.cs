// Stand-in for the Photon server and its wire protocol: a small room between processes of this machine over TCP on
// 127.0.0.1. The host process listens (port: environment variable PHOTON_ROOM_PORT, default 5055), is the master client
// and relays every message; frames are typed binary values. Not the real Photon protocol or server.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using UnityEngine;

namespace Photon.Pun
{
    internal static class PhotonLoopback
    {
        // Message kinds; the game stand-in adds its own (Level, Avatar, Chat) above 20.
        internal const byte Hello = 1, Welcome = 2, Joined = 3, Left = 4, Event = 5, Rpc = 6, Instantiated = 7, Destroyed = 8;
        // Receivers of a frame: everyone but the sender, the master client only, or one actor (> 0).
        internal const int ToOthers = 0, ToMaster = -1;

        private sealed class Peer
        {
            public TcpClient Client;
            public BinaryWriter Writer;
            public int Actor;
        }

        private static readonly ConcurrentQueue<(Peer From, byte[] Frame)> Inbox = new ConcurrentQueue<(Peer, byte[])>();
        private static readonly List<Peer> Peers = new List<Peer>();
        private static TcpListener listener;
        private static int nextActor;

        // Hands each applied message to the Photon stand-in: kind, sender actor, values.
        internal static Action<byte, int, object[]> Received;
        internal static Action<int> PeerLost;

        internal static int Port => int.TryParse(Environment.GetEnvironmentVariable("PHOTON_ROOM_PORT"), out int port) ? port : 5055;

        internal static bool Open()
        {
            try
            {
                listener = new TcpListener(IPAddress.Loopback, Port);
                listener.Start();
            }
            catch (SocketException e)
            {
                Debug.LogError("Photon: could not open a room on 127.0.0.1:" + Port + ": " + e.Message);
                listener = null;
                return false;
            }
            nextActor = 2;
            TcpListener accepting = listener;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Peer peer = Attach(accepting.AcceptTcpClient());
                        lock (Peers) Peers.Add(peer);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true, Name = "Photon room listener" }.Start();
            return true;
        }

        internal static bool Connect()
        {
            try
            {
                var client = new TcpClient();
                client.Connect(IPAddress.Loopback, Port);
                Peer host = Attach(client);
                host.Actor = 1;
                lock (Peers) Peers.Add(host);
                return true;
            }
            catch (SocketException e)
            {
                Debug.LogError("Photon: no room to join on 127.0.0.1:" + Port + ": " + e.Message);
                return false;
            }
        }

        internal static void Close()
        {
            listener?.Stop();
            listener = null;
            lock (Peers)
            {
                foreach (Peer peer in Peers) peer.Client.Close();
                Peers.Clear();
            }
            while (Inbox.TryDequeue(out _)) { }
        }

        private static Peer Attach(TcpClient client)
        {
            client.NoDelay = true;
            var peer = new Peer { Client = client, Writer = new BinaryWriter(client.GetStream()) };
            new Thread(() =>
            {
                try
                {
                    var reader = new BinaryReader(client.GetStream());
                    while (true) Inbox.Enqueue((peer, reader.ReadBytes(reader.ReadInt32())));
                }
                catch (Exception) { }
                Inbox.Enqueue((peer, null));
            }) { IsBackground = true, Name = "Photon room reader" }.Start();
            return peer;
        }

        // Sends a message from the local player (the host sends to the guests, a guest to the host, who relays it).
        internal static void Send(byte kind, int to, params object[] values)
        {
            byte[] frame = Encode(kind, to, PhotonNetwork.LocalPlayer.ActorNumber, values);
            lock (Peers)
            {
                foreach (Peer peer in Peers)
                {
                    if (peer.Actor > 0 && (!PhotonNetwork.IsMasterClient || to == ToOthers || to == peer.Actor)) Write(peer, frame);
                }
            }
        }

        private static void Write(Peer peer, byte[] frame)
        {
            try
            {
                lock (peer)
                {
                    peer.Writer.Write(frame.Length);
                    peer.Writer.Write(frame);
                    peer.Writer.Flush();
                }
            }
            catch (Exception) { peer.Client.Close(); }
        }

        // Main thread, at the start of a frame: applies what arrived; the host relays guests' frames on.
        internal static void Pump()
        {
            while (Inbox.TryDequeue(out (Peer From, byte[] Frame) item))
            {
                Peer from = item.From;
                if (item.Frame == null)
                {
                    bool current;
                    lock (Peers) current = Peers.Remove(from);
                    if (current && from.Actor > 0) PeerLost?.Invoke(from.Actor);
                    continue;
                }
                var reader = new BinaryReader(new MemoryStream(item.Frame));
                byte kind = reader.ReadByte();
                int to = reader.ReadInt32();
                int sender = reader.ReadInt32();
                object[] values = (object[])Read(reader);
                if (listener != null)
                {
                    if (kind == Hello)
                    {
                        from.Actor = nextActor++;
                        Received?.Invoke(Hello, from.Actor, values);
                        continue;
                    }
                    sender = from.Actor;
                    byte[] relayed = Encode(kind, to, sender, values);
                    lock (Peers)
                    {
                        foreach (Peer peer in Peers)
                        {
                            if (peer != from && peer.Actor > 0 && (to == ToOthers || to == peer.Actor)) Write(peer, relayed);
                        }
                    }
                    if (to != ToOthers && to != ToMaster && to != 1) continue;
                }
                try
                {
                    Received?.Invoke(kind, sender, values);
                }
                catch (Exception e)
                {
                    Debug.LogError("Photon: message " + kind + " from actor " + sender + " failed: " + e);
                }
            }
        }

        // A guest's first frame, before it has an actor number.
        internal static void SendHello(string nickName)
        {
            byte[] frame = Encode(Hello, ToMaster, 0, new object[] { nickName });
            lock (Peers) foreach (Peer peer in Peers) Write(peer, frame);
        }

        private static byte[] Encode(byte kind, int to, int sender, object[] values)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(kind);
            writer.Write(to);
            writer.Write(sender);
            WriteValue(writer, values);
            writer.Flush();
            return stream.ToArray();
        }

        // Typed values: null, bool, byte, int, long, float, double, string, Vector3, Quaternion, arrays, Hashtable, Dictionary.
        private static readonly Type[] Types = { null, typeof(bool), typeof(byte), typeof(int), typeof(long), typeof(float), typeof(double), typeof(string), typeof(Vector3), typeof(Quaternion), typeof(object) };
        private const byte ArrayTag = 20, HashtableTag = 21, DictionaryTag = 22;

        private static void WriteValue(BinaryWriter writer, object value)
        {
            switch (value)
            {
                case null: writer.Write((byte)0); return;
                case bool b: writer.Write((byte)1); writer.Write(b); return;
                case byte b: writer.Write((byte)2); writer.Write(b); return;
                case int i: writer.Write((byte)3); writer.Write(i); return;
                case long l: writer.Write((byte)4); writer.Write(l); return;
                case float f: writer.Write((byte)5); writer.Write(f); return;
                case double d: writer.Write((byte)6); writer.Write(d); return;
                case string s: writer.Write((byte)7); writer.Write(s); return;
                case Vector3 v: writer.Write((byte)8); writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); return;
                case Quaternion q: writer.Write((byte)9); writer.Write(q.x); writer.Write(q.y); writer.Write(q.z); writer.Write(q.w); return;
                case Array array:
                    writer.Write(ArrayTag);
                    writer.Write((byte)Math.Max(0, Array.IndexOf(Types, array.GetType().GetElementType())));
                    writer.Write(array.Length);
                    foreach (object item in array) WriteValue(writer, item);
                    return;
                case IDictionary map:
                    writer.Write(map is Hashtable ? HashtableTag : DictionaryTag);
                    writer.Write(map.Count);
                    foreach (DictionaryEntry entry in map)
                    {
                        WriteValue(writer, entry.Key);
                        WriteValue(writer, entry.Value);
                    }
                    return;
                default: throw new NotSupportedException("Photon cannot send a value of type " + value.GetType());
            }
        }

        private static object Read(BinaryReader reader)
        {
            byte tag = reader.ReadByte();
            switch (tag)
            {
                case 0: return null;
                case 1: return reader.ReadBoolean();
                case 2: return reader.ReadByte();
                case 3: return reader.ReadInt32();
                case 4: return reader.ReadInt64();
                case 5: return reader.ReadSingle();
                case 6: return reader.ReadDouble();
                case 7: return reader.ReadString();
                case 8: return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                case 9: return new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                case ArrayTag:
                    Type element = Types[reader.ReadByte()] ?? typeof(object);
                    Array array = Array.CreateInstance(element, reader.ReadInt32());
                    for (int i = 0; i < array.Length; i++) array.SetValue(Read(reader), i);
                    return array;
                default:
                    // Every dictionary that is not a Photon Hashtable is rebuilt here as
                    // Dictionary<string, object>, whatever its key and value types were. Photon's
                    // own serializer keeps a typed dictionary's types.
                    IDictionary map = tag == HashtableTag ? new Hashtable() : new Dictionary<string, object>();
                    int count = reader.ReadInt32();
                    for (int i = 0; i < count; i++) map[Read(reader)] = Read(reader);
                    return map;
            }
        }
    }
}
