/*
 * Shares host settings, the chosen level and every player's mod version through Photon room and
 * player custom properties, and relays gameplay events with RaiseEvent. Update runs a check every
 * two seconds while in a room: it declares this client's version, republishes the host's settings
 * when they differ, and refreshes VersionWarning. The host calls PublishLevel when the map
 * changes, and joiners read it back with TryReadLevel and ReadLugIds. Send and OnEvent carry the
 * (kind, id, f) triples to World.HandleEvent.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace SkyfallIsles;

/// <summary>联机同步：房间自定义属性 + RaiseEvent 事件。
/// 玩法逻辑都在 World.HandleEvent 里，本类只负责收发。</summary>
public class NetSync : MonoBehaviour
{
    public const byte EventCode = 187;
    public const string KeyVersion = "SKI.v";
    public const string KeyOn = "SKI.on";
    public const string KeyCfg = "SKI.cfg";
    public const string KeySeed = "SKI.seed";
    public const string KeyLugIds = "SKI.lug"; // int[]：本局地图上的恶魔球树，全房一致
    public const string KeyScene = "SKI.scene";
    public const string KeyStamp = "SKI.stamp";
    /// <summary>
    /// Compared with the version key of every other player and of the room.
    /// </summary>
    internal const string ThisVersion = Plugin.VERSION;

    public static NetSync Instance;
    bool _subscribed;
    float _nextCheck;
    string _lastRoom;
    public static string VersionWarning = ""; // 非空时表示房间里有人没装或版本不同

    public static bool Online => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
    /// <summary>
    /// True when not online, so offline play always acts as host.
    /// </summary>
    public static bool IsHost => !Online || PhotonNetwork.IsMasterClient;

    void Awake() { Instance = this; }

    void Update()
    {
        // The handler is attached only once, as soon as a networking client exists.
        if (!_subscribed && PhotonNetwork.NetworkingClient != null)
        {
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            _subscribed = true;
            Log.Info("联机", $"已注册事件通道 (code {EventCode})");
        }
        // Leaving the room clears the warning and the room name, so the next join logs again.
        if (!PhotonNetwork.InRoom)
        {
            _lastRoom = null;
            VersionWarning = "";
            return;
        }
        // Uses unscaled time so that a paused or slowed time scale does not stop the checks.
        if (Time.unscaledTime < _nextCheck) return;
        _nextCheck = Time.unscaledTime + 2f; // 2s 检查一次
        try
        {
            string room = PhotonNetwork.CurrentRoom?.Name;
            // 1. 向房间声明自己的版本
            var me = PhotonNetwork.LocalPlayer;
            if (me != null)
            {
                string mine = me.CustomProperties[KeyVersion] as string;
                if (mine == null || mine != ThisVersion)
                {
                    me.SetCustomProperties(new Hashtable { { KeyVersion, ThisVersion } });
                    Log.Info("联机", $"已向房间声明自己的版本 {ThisVersion}");
                }
            }
            // 2. 进入新房间时记一条
            if (room != _lastRoom)
            {
                _lastRoom = room;
                Log.Info("联机", $"进入房间 {room}，房主={(PhotonNetwork.IsMasterClient ? "我" : PhotonNetwork.MasterClient?.NickName)}，人数={PhotonNetwork.PlayerList.Length}");
            }
            // 3. 房主：每次发现房间设置和自己的不一致就重发(后进玩家/断线重连都能收到)
            if (PhotonNetwork.IsMasterClient) PublishHostSettings(false);
            // 4. 版本互查
            CheckVersions();
        }
        catch (System.Exception e) { Log.Warn("联机", "同步检查出错: " + e.Message); }
    }

    public static void PublishHostSettings(bool log)
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        var room = PhotonNetwork.CurrentRoom;
        string cfg = Cfg.ToGen().Serialize();
        bool on = Cfg.Enabled.Value;
        var props = room.CustomProperties;
        // 属性缓存里读不到也算不一致；log 为 true 时无论如何都重发。
        if (!log && (props[KeyCfg] as string) == cfg && props[KeyOn] is bool b && b == on && (props[KeyVersion] as string) == ThisVersion) return;
        // SetCustomProperties merges keys, so the level keys published by PublishLevel stay
        // untouched.
        room.SetCustomProperties(new Hashtable { { KeyCfg, cfg }, { KeyOn, on }, { KeyVersion, ThisVersion } });
        Log.Info("联机", $"房主设置已发布: on={on} cfg={cfg}");
    }

    /// <summary>从 ViewID 段顶端挑几个当前场景里没被占用的 ID(给房主现场生成的恶魔球树登记联机用)。</summary>
    public static int[] PickFreeSceneIds(int count)
    {
        // 只记正数 ID
        System.Collections.Generic.HashSet<int> used = new();
        // Inactive views are included, so IDs held by disabled objects are never handed out.
        foreach (var v in FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (v.sceneViewId > 0) used.Add(v.sceneViewId);
            if (v.ViewID > 0) used.Add(v.ViewID);
        }
        var free = new System.Collections.Generic.List<int>();
        // Searches downward from the top of the range and never returns 0. Example: with nothing
        // in use, count 2 gives MAX_VIEW_IDS−1 and MAX_VIEW_IDS−2. Fewer than count come back if
        // free IDs run out.
        for (int i = PhotonNetwork.MAX_VIEW_IDS - 1; i > 0 && free.Count < count; i--)
            if (!used.Contains(i) && PhotonNetwork.GetPhotonView(i) == null) free.Add(i);
        return free.ToArray();
    }

    /// <summary>房主重新决定本局地图并发布(换图时调用；加入玩家据此读取，全房一致)。</summary>
    public static void PublishLevel(string scene, int seed, int[] lugIds)
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        // 先把房主设置(含 SKI.v)一起发一遍
        PublishHostSettings(true);
        // The stamp changes with each publish, and TryReadLevel treats the level as ready only
        // once it is present.
        int stamp = System.Environment.TickCount;
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable {
            { KeyScene, scene }, { KeySeed, seed }, { KeyStamp, stamp }, { KeyLugIds, lugIds ?? System.Array.Empty<int>() } });
        Log.Info("联机", $"房主已发布本局地图: 场景={scene} 种子={seed}");
    }

    /// <summary>房间里当前这局锁定的恶魔球树 PhotonView.ViewID(没有则空数组)。</summary>
    public static int[] ReadLugIds() => PhotonNetwork.InRoom
        ? (PhotonNetwork.CurrentRoom.CustomProperties[KeyLugIds] as int[] ?? System.Array.Empty<int>())
        : System.Array.Empty<int>();

    /// <summary>读取本局地图属性。返回 false = 还没到位或场景对不上。</summary>
    public static bool TryReadLevel(string scene, out int seed, out GenSettings gen, out bool on, out string hostVersion)
    {
        bool ok = false; seed = 0; gen = null; on = false; hostVersion = null;
        if (PhotonNetwork.InRoom)
        {
            var p = PhotonNetwork.CurrentRoom.CustomProperties;
            hostVersion = p[KeyVersion] as string;
            // The level counts as ready only when the scene matches and both seed and stamp are
            // ints. Otherwise seed is 0, gen is null and on is false, but hostVersion is still
            // filled in.
            if (p[KeyScene] is string sc && sc == scene
                && p[KeySeed] is int iv
                && p[KeyStamp] is int)   // stamp 必须到位
            {
                ok = true; seed = iv; on = p[KeyOn] is bool ob && ob; gen = GenSettings.Parse(p[KeyCfg] as string);
            }
        }
        return ok;
    }

    /// <summary>在房间里扫描所有玩家的模组版本(做成软提示，不是弹窗)。</summary>
    static void CheckVersions()
    {
        var missing = new System.Collections.Generic.List<string>();
        var diff = new System.Collections.Generic.List<string>();
        foreach (var p in PhotonNetwork.PlayerList)
        {
            if (p.IsLocal) continue;
            // A player with no version string is counted as not having the mod.
            if (p.CustomProperties[KeyVersion] is not string v) missing.Add(p.NickName);
            else if (v != ThisVersion) diff.Add(p.NickName + "(" + v + ")");
        }
        string warning = "";
        if (missing.Count > 0) warning += $"没装 Skyfall Isles: {string.Join(", ", missing)}  ";
        if (diff.Count > 0) warning += $"版本不同: {string.Join(", ", diff)}（你是 {ThisVersion}）";
        // Logs only when the warning changes. A room with no other players leaves it empty and
        // logs nothing.
        if (warning != VersionWarning)
        {
            VersionWarning = warning;
            if (warning.Length > 0) Log.Warn("联机", $"版本检查: {warning}");
            else Log.Info("联机", $"版本检查: 房间里所有人都装了同一版本 ✓");
        }
    }

    /// <summary>发送一条玩法事件。没联机就直接在本机执行。</summary>
    public static void Send(byte kind, int id, float f = 0f)
    {
        Log.Debug("事件", $"发送 kind={kind} id={id} f={f:F2}");
        // Offline, the event runs here at once with the local flag set to true.
        if (!Online) { World.Instance?.HandleEvent(kind, id, f, true); return; }
        try
        {
            // ReceiverGroup.All includes the sender, so online the sender handles its own event
            // through OnEvent, just as everyone else does.
            PhotonNetwork.RaiseEvent(EventCode, new object[] { (int)kind, id, f },
                new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
        }
        catch (System.Exception e) { Log.Warn("事件", "发送失败，改为只在本地执行: " + e.Message); World.Instance?.HandleEvent(kind, id, f, true); }
    }

    void OnEvent(EventData ev)
    {
        if (ev.Code != EventCode) return;
        try
        {
            if (ev.CustomData is not object[] d || d.Length < 3) return;
            // Send boxes kind as an int, so it must be unboxed as int before narrowing. Unboxing
            // it directly to byte would throw InvalidCastException.
            byte kind = (byte)(int)d[0];
            int id = (int)d[1];
            float f = (float)d[2];
            Log.Debug("事件", $"收到 kind={kind} id={id} f={f:F2} 来自 actor {ev.Sender}");
            // The final argument is true only when the event came from this client.
            World.Instance?.HandleEvent(kind, id, f, ev.Sender == PhotonNetwork.LocalPlayer?.ActorNumber);
        }
        catch (System.Exception e) { Log.Warn("事件", "处理事件出错: " + e); }
    }
}
