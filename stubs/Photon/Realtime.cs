/*
 * Stand-in for the networking library's realtime and client layers (Photon.Realtime and
 * ExitGames.Client.Photon), written for this project: players, the room, the client that raises
 * EventReceived, event options and data, and the property Hashtable. There is no server and only
 * one process: properties are merged and kept here as soon as they are set, and events reach
 * EventReceived only through PhotonNetwork.RaiseEvent or PhotonHost.Receive.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;

namespace ExitGames.Client.Photon
{
    /// <summary>Property table; a missing key reads as null.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object v) ? v : null;
            set => base[key] = value;
        }
    }

    public class EventData
    {
        public byte Code;
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
        public bool Reliability;
    }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    public enum ReceiverGroup { Others = 0, All = 1, MasterClient = 2 }
    public enum EventCaching { DoNotCache = 0, AddToRoomCache = 4, AddToRoomCacheGlobal = 5, RemoveFromRoomCache = 6 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public EventCaching CachingOption;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void Deliver(EventData e) => EventReceived?.Invoke(e);
        internal void ClearHandlers() => EventReceived = null;
    }

    public class Player
    {
        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }

        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        public string UserId { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool IsLocal => ReferenceEquals(this, PhotonNetwork.LocalPlayer);
        public bool IsMasterClient => IsLocal ? PhotonNetwork.IsMasterClient : ReferenceEquals(this, PhotonNetwork.MasterClient);

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            Room.Merge(CustomProperties, propertiesToSet);
            return true;
        }

        public override string ToString() => $"#{ActorNumber} '{NickName}'";
    }

    public class Room
    {
        public Room(string name) { Name = name; }

        public string Name { get; }
        public int MasterClientId { get; internal set; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;
        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            Merge(CustomProperties, propertiesToSet);
            return true;
        }

        internal Player GetPlayer(int actorNumber) => Players.TryGetValue(actorNumber, out Player p) ? p : null;

        /// <summary>Adds or replaces each key; a null value removes it. Arrays are copied, as if sent.</summary>
        internal static void Merge(Hashtable into, Hashtable props)
        {
            if (props == null) return;
            foreach (var kv in props)
            {
                if (kv.Value == null) into.Remove(kv.Key);
                else into[kv.Key] = kv.Value is Array a ? a.Clone() : kv.Value;
            }
        }
    }
}
