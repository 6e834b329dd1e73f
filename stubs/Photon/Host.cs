/*
 * Stand-in for the networking library, host side, written for this project. There is one process
 * and no server, so the host calls PhotonHost in their place: it puts this client in a room as
 * master or guest with other players, changes the master, hands it events from other clients,
 * shifts network time, saves and loads room properties so that a guest run can read what a master
 * run published, reads the record of raised events and RPCs, and resets everything between runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace Photon.Pun
{
    public sealed record SentEvent(byte Code, object Content, ReceiverGroup Receivers, bool Reliable);
    public sealed record RpcCall(PhotonView View, int ViewID, string Method, RpcTarget Target, object[] Args);

    public static class PhotonHost
    {
        public static readonly List<SentEvent> Events = new List<SentEvent>();
        public static readonly List<RpcCall> Rpcs = new List<RpcCall>();
        /// <summary>Added to Time.timeAsDouble to give PhotonNetwork.Time.</summary>
        public static double TimeOffset;

        /// <summary>Enters room `name`: the local player is actor 1 and master, or actor 2 with actor 1 (made if not given) as master.</summary>
        public static void JoinRoom(string name, bool asMaster, params Player[] others)
        {
            LeaveRoom();
            Enter(name, asMaster ? 1 : 2, others ?? Array.Empty<Player>());
            if (!asMaster && PhotonNetwork.CurrentRoom.GetPlayer(1) == null) PhotonNetwork.CurrentRoom.Players[1] = new Player(1, "Master");
        }

        internal static void Enter(string name, int localActor, Player[] others)
        {
            var room = new Room(name) { MasterClientId = 1 };
            PhotonNetwork.LocalPlayer.ActorNumber = localActor;
            room.Players[localActor] = PhotonNetwork.LocalPlayer;
            foreach (Player p in others)
            {
                if (room.Players.ContainsKey(p.ActorNumber)) throw new ArgumentException($"actor {p.ActorNumber} is already in the room");
                room.Players[p.ActorNumber] = p;
            }
            PhotonNetwork.CurrentRoom = room;
        }

        public static void LeaveRoom()
        {
            PhotonNetwork.OfflineMode = false;
            PhotonNetwork.CurrentRoom = null;
            PhotonNetwork.LocalPlayer.ActorNumber = -1;
        }

        /// <summary>Makes the player with this actor number the master (as after the old one left).</summary>
        public static void SetMaster(int actorNumber)
        {
            if (PhotonNetwork.CurrentRoom?.GetPlayer(actorNumber) == null) throw new ArgumentException($"actor {actorNumber} is not in the room");
            PhotonNetwork.CurrentRoom.MasterClientId = actorNumber;
        }

        /// <summary>An event from another client, handed to EventReceived.</summary>
        public static void Receive(byte code, object content, int senderActor)
            => Deliver(new EventData { Code = code, CustomData = content, Sender = senderActor });

        public static void Deliver(EventData e) => PhotonNetwork.NetworkingClient.Deliver(e);

        /// <summary>Back offline with a new local player, no handlers, records, offset, view ids or pooled prefabs.</summary>
        public static void ResetAll()
        {
            LeaveRoom();
            PhotonNetwork.LocalPlayer = new Player(-1, "Player");
            PhotonNetwork.NetworkingClient.ClearHandlers();
            PhotonNetwork.PrefabPool = new DefaultPool();
            PhotonView.ResetIds();
            Events.Clear();
            Rpcs.Clear();
            TimeOffset = 0;
        }

        // ---- room properties to and from a file: one "type<TAB>key<TAB>value[<TAB>value...]" line each ----

        public static void SaveRoom(string path)
        {
            if (!PhotonNetwork.InRoom) throw new InvalidOperationException("not in a room");
            var sb = new StringBuilder();
            foreach (var kv in PhotonNetwork.CurrentRoom.CustomProperties)
            {
                if (kv.Key is not string key) throw new NotSupportedException("room property key " + kv.Key);
                sb.Append(Tag(kv.Value)).Append('\t').Append(Esc(key));
                foreach (string v in Values(kv.Value)) sb.Append('\t').Append(Esc(v));
                sb.Append('\n');
            }
            File.WriteAllText(path, sb.ToString());
        }

        /// <summary>Merges the saved properties into the current room's.</summary>
        public static void LoadRoom(string path)
        {
            if (!PhotonNetwork.InRoom) throw new InvalidOperationException("not in a room");
            var props = new Hashtable();
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Length == 0) continue;
                string[] f = line.Split('\t').Select(Unesc).ToArray();
                string[] v = f.Skip(2).ToArray();
                props[f[1]] = f[0] switch
                {
                    "s" => v[0],
                    "i" => int.Parse(v[0], CultureInfo.InvariantCulture),
                    "l" => long.Parse(v[0], CultureInfo.InvariantCulture),
                    "b" => bool.Parse(v[0]),
                    "f" => float.Parse(v[0], CultureInfo.InvariantCulture),
                    "d" => double.Parse(v[0], CultureInfo.InvariantCulture),
                    "s[]" => v,
                    "i[]" => v.Select(x => int.Parse(x, CultureInfo.InvariantCulture)).ToArray(),
                    _ => throw new FormatException("unknown type " + f[0])
                };
            }
            PhotonNetwork.CurrentRoom.SetCustomProperties(props);
        }

        static string Tag(object v) => v switch
        {
            string => "s", int => "i", long => "l", bool => "b", float => "f", double => "d", string[] => "s[]", int[] => "i[]",
            _ => throw new NotSupportedException("room property type " + v?.GetType())
        };

        static IEnumerable<string> Values(object v) => v switch
        {
            string[] a => a,
            int[] a => a.Select(x => x.ToString(CultureInfo.InvariantCulture)),
            float f => new[] { f.ToString("R", CultureInfo.InvariantCulture) },
            double d => new[] { d.ToString("R", CultureInfo.InvariantCulture) },
            IFormattable x => new[] { x.ToString(null, CultureInfo.InvariantCulture) },
            _ => new[] { v.ToString() }
        };

        static string Esc(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

        static string Unesc(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    c = s[++i];
                    c = c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
