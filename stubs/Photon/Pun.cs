/*
 * Stand-in for the networking library's high-level layer (Photon.Pun), written for this project:
 * PhotonNetwork, PhotonView, MonoBehaviourPun, [PunRPC], RpcTarget and the prefab pool. It runs in
 * one process with no server. Room state is whatever PhotonHost sets. An RPC runs at once on this
 * client's components when its target includes this client, and a raised event goes straight to
 * the local EventReceived under the same rule. Both are recorded for the host. Network
 * instantiation clones a prefab taken from a pool that the game or the host fills.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    /// <summary>Prefabs by name. Returns the copy inactive so that PhotonNetwork can set up its views before Awake.</summary>
    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            if (prefabId == null || !ResourceCache.TryGetValue(prefabId, out GameObject prefab) || prefab == null)
            {
                Debug.LogError($"DefaultPool failed to load \"{prefabId}\": not in ResourceCache.");
                return null;
            }
            bool was = prefab.activeSelf;
            if (was) prefab.SetActive(false);
            GameObject go = Object.Instantiate(prefab, position, rotation);
            if (was) prefab.SetActive(true);
            return go;
        }

        public void Destroy(GameObject gameObject) => Object.Destroy(gameObject);
    }

    public static class PhotonNetwork
    {
        public const int MAX_VIEW_IDS = 1000;

        static bool _offline;
        public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();
        public static LoadBalancingClient NetworkingClient { get; internal set; } = new LoadBalancingClient();
        public static Player LocalPlayer { get; internal set; } = new Player(-1, "Player");
        public static Room CurrentRoom { get; internal set; }
        public static bool InRoom => CurrentRoom != null;

        /// <summary>Setting it true enters a one-player offline room as master; false leaves it.</summary>
        public static bool OfflineMode
        {
            get => _offline;
            set
            {
                if (value == _offline) return;
                if (value) PhotonHost.Enter("OfflineRoom", 1, Array.Empty<Player>());
                else CurrentRoom = null;
                _offline = value;
                if (!value) LocalPlayer.ActorNumber = -1;
            }
        }

        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        /// <summary>True outside a room: offline play always acts as master.</summary>
        public static bool IsMasterClient => !InRoom || CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static Player[] PlayerList
        {
            get
            {
                if (!InRoom) return Array.Empty<Player>();
                var list = new List<Player>(CurrentRoom.Players.Values);
                list.Sort((a, b) => a.ActorNumber.CompareTo(b.ActorNumber));
                return list.ToArray();
            }
        }

        public static double Time => UnityEngine.Time.timeAsDouble + PhotonHost.TimeOffset;

        public static PhotonView GetPhotonView(int viewID) => PhotonView.Find(viewID);

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            ReceiverGroup to = raiseEventOptions?.Receivers ?? ReceiverGroup.Others;
            PhotonHost.Events.Add(new SentEvent(eventCode, eventContent, to, sendOptions.Reliability));
            if (to == ReceiverGroup.All || (to == ReceiverGroup.MasterClient && IsMasterClient))
                NetworkingClient.Deliver(new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber });
            return true;
        }

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
            => Spawn(prefabName, position, rotation, data, LocalPlayer.ActorNumber);

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (InRoom && !IsMasterClient)
            {
                Debug.LogError($"Failed to InstantiateRoomObject \"{prefabName}\": only the master client can.");
                return null;
            }
            return Spawn(prefabName, position, rotation, data, 0);
        }

        /// <summary>Item spawn as a room object, by prefab name; the flag is kept only for the call's shape.</summary>
        public static GameObject InstantiateItemRoom(string prefabName, Vector3 position, Quaternion rotation, bool flag)
            => InstantiateRoomObject(prefabName, position, rotation);

        static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, object[] data, int owner)
        {
            if (!InRoom)
            {
                Debug.LogError($"Failed to instantiate \"{prefabName}\": not in a room.");
                return null;
            }
            GameObject go = PrefabPool.Instantiate(prefabName, position, rotation);
            if (go == null) return null;
            foreach (PhotonView v in go.GetComponentsInChildren<PhotonView>(true))
            {
                v.ViewID = PhotonView.NextId();
                v.OwnerActorNr = owner;
                v.InstantiationData = data;
            }
            go.SetActive(true);
            return go;
        }

        public static void Destroy(GameObject targetGo)
        {
            if (targetGo == null) return;
            PhotonView view = targetGo.GetComponent<PhotonView>();
            if (view == null || !view.IsMine)
            {
                Debug.LogError($"Failed to network-destroy {targetGo.name}: " + (view == null ? "no PhotonView." : "not mine."));
                return;
            }
            PrefabPool.Destroy(targetGo);
        }
    }

    public class PhotonView : MonoBehaviour
    {
        static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        static int _next = PhotonNetwork.MAX_VIEW_IDS;

        public int sceneViewId;
        int _viewId;

        /// <summary>Owner actor; 0 marks a room view (scene object or room object), owned by the master.</summary>
        public int OwnerActorNr { get; set; }
        public object[] InstantiationData { get; set; }
        public bool IsRoomView => OwnerActorNr == 0;
        public bool IsMine => !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode
            || (IsRoomView ? PhotonNetwork.IsMasterClient : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber);
        public Player Owner => IsRoomView ? PhotonNetwork.MasterClient : PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr);

        /// <summary>
        /// Given on first read: sceneViewId when set and free, else the next free id above
        /// MAX_VIEW_IDS. A copy that still carries its source's id gets a new one.
        /// </summary>
        public int ViewID
        {
            get
            {
                if (_viewId == 0 || Taken(_viewId, this))
                    _viewId = sceneViewId > 0 && !Taken(sceneViewId, this) ? sceneViewId : NextId();
                Views[_viewId] = this;
                return _viewId;
            }
            set
            {
                if (_viewId != 0 && Views.TryGetValue(_viewId, out PhotonView old) && ReferenceEquals(old, this)) Views.Remove(_viewId);
                _viewId = value;
                if (value > 0) Views[value] = this;
            }
        }

        static bool Taken(int id, PhotonView except) => Views.TryGetValue(id, out PhotonView v) && !ReferenceEquals(v, except) && v != null;

        internal static int NextId()
        {
            do _next++; while (Taken(_next, null));
            return _next;
        }

        internal static PhotonView Find(int id)
        {
            if (id <= 0) return null;
            if (Taken(id, null)) return Views[id];
            foreach (PhotonView v in FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (v.ViewID == id) return v;
            return null;
        }

        internal static void ResetIds()
        {
            Views.Clear();
            _next = PhotonNetwork.MAX_VIEW_IDS;
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonHost.Rpcs.Add(new RpcCall(this, ViewID, methodName, target, parameters));
            bool self = target != RpcTarget.Others && target != RpcTarget.OthersBuffered
                && (target != RpcTarget.MasterClient || PhotonNetwork.IsMasterClient);
            if (self) Invoke(methodName, parameters);
        }

        /// <summary>Runs every [PunRPC] method with this name and argument count on this object's components.</summary>
        internal void Invoke(string methodName, object[] args)
        {
            args ??= Array.Empty<object>();
            int found = 0;
            foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
            {
                var seen = new HashSet<MethodInfo>();
                for (Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name != methodName || !m.IsDefined(typeof(PunRPC), true) || m.GetParameters().Length != args.Length) continue;
                        if (!seen.Add(m.GetBaseDefinition())) continue;
                        found++;
                        try { m.Invoke(mb, args); }
                        catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    }
            }
            if (found == 0) Debug.LogError($"RPC method '{methodName}' with {args.Length} argument(s) not found on {name} (view {_viewId}).");
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }
}
