/*
 * Keeps players in one Photon room on the same island. The master client writes the scene, seed,
 * generation config, mod switch and version into the room's custom properties, and other clients
 * read them back through TryReadLevel and ReadLugIds. Gameplay events go out as a three-value
 * object array through RaiseEvent and come back to every client, including the sender, through
 * OnEvent, which passes them to World.HandleEvent; with no online session, Send calls that handler
 * directly. Every two seconds of unscaled time, Update announces the local version, republishes
 * host settings and reruns the version comparison that fills the shared VersionWarning.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace SkyfallIsles
{
    /// <summary>
    /// 多人联机同步
    /// ==============
    /// 让同一房间里装了本 Mod 的玩家看到同一座岛：
    ///   · 房主把「场景名 + 种子 + 主机配置 + Mod 开关 + Mod 版本」写进 Photon 的 CustomRoomProperties；
    ///   · 非房主读这些属性，用它重摆自己的世界；
    ///   · 玩法事件用 RaiseEvent（目标 = 房间全员，含自己）广播，由 World.HandleEvent 执行。
    ///
    /// 版本要对齐：进房间后每 2 秒把自己的版本写进自己的玩家属性里，和房间里其他人比对；
    /// 有变化时记一条日志。
    ///
    /// 没联机时事件直接在本地执行，所以单机体验不变。
    /// </summary>
    public class NetSync : MonoBehaviour
    {
        /// <summary>我们自己的 PUN 事件码（RaiseEvent 的 eventCode）。</summary>
        public const byte EventCode = 187;

        // ---- 存进房间自定义属性的键 ----
        public const string KeyVersion = "SKI.v"; // 这个键的值就是 Mod 版本字符串
        public const string KeyOn   = "SKI.on";    // bool：房主是否开着 Mod
        public const string KeyCfg  = "SKI.cfg";    // string：房主的生成配置序列化
        public const string KeySeed = "SKI.seed";   // int：本局统一种子
        public const string KeyLugIds = "SKI.lug";  // int[]：本局场景里全部 Lug 的 viewID
        public const string KeyScene = "SKI.scene";  // string：本局使用的场景名
        public const string KeyStamp = "SKI.stamp";  // int：发布时刻

        /// <summary>
        /// Assigned in Awake with no check, so if more than one NetSync wakes, the last one is
        /// kept.
        /// </summary>
        public static NetSync Instance;

        /// <summary>在房间里且没开离线模式 —— 「这局是联机局」。</summary>
        public static bool Online => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;

        /// <summary>没联机，或者自己是房主。</summary>
        public static bool IsHost => !Online || PhotonNetwork.IsMasterClient;

        /// <summary>版本检查的结果（有内容就表示有人没装或版本不同）。</summary>
        public static string VersionWarning = "";

        /// <summary>上一次已知的房间名 —— 进入 / 换了一个房间时打一条日志，不刷屏。</summary>
        private string _lastRoom;

        /// <summary>版本检查节流：每 2 秒一次。</summary>
        private float _nextCheck;

        /// <summary>
        /// Becomes true once OnEvent is attached, so the handler is added only once even though
        /// Update runs every frame.
        /// </summary>
        private bool _subscribed;

        private void Awake() { Instance = this; }

        private void Update()
        {
            // 事件订阅延后到 NetworkingClient 出现之后。
            if (!_subscribed && PhotonNetwork.NetworkingClient != null)
            {
                // This handler is registered on the whole client, so OnEvent sees every event code
                // and has to filter them itself.
                PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
                _subscribed = true;
                Log.Info("联机", "已注册事件通道 (code " + EventCode + ")");
            }

            // Leaving the room clears the remembered room name and the warning, so rejoining even
            // the same room logs the entry again.
            if (!PhotonNetwork.InRoom) { _lastRoom = null; VersionWarning = ""; return; }
            // Unscaled time keeps the two-second poll running while the game's time scale is zero.
            // For example, a check at 10.0 s schedules the next one for 12.0 s, and frames in
            // between return here.
            if (Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 2f;

            try
            {
                var roomName = PhotonNetwork.CurrentRoom?.Name;
                var me = PhotonNetwork.LocalPlayer;
                if (me != null)
                {
                    var v = me.CustomProperties[KeyVersion] as string;
                    // The property is written only when it is absent or differs, so once it holds
                    // this version, later polls send nothing.
                    if (v == null || v != "0.1.21")
                    {
                        me.SetCustomProperties(new Hashtable { { KeyVersion, "0.1.21" } });
                        Log.Info("联机", "已向房间声明自己的版本 0.1.21");
                    }
                }
                // _lastRoom starts as null, so the first poll inside a room always logs.
                if (roomName != _lastRoom)
                {
                    _lastRoom = roomName;
                    Log.Info("联机", $"进入房间 {roomName}，房主={(PhotonNetwork.IsMasterClient ? "我" : PhotonNetwork.MasterClient?.NickName)}，人数={PhotonNetwork.PlayerList.Length}");
                }
                // 房主的配置可能在设置菜单里改了：有变化就补发。
                if (PhotonNetwork.IsMasterClient) PublishHostSettings(log: false);
                // Runs on every client, not only the master, because each player compares itself
                // against all the others.
                CheckVersions();
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed. _nextCheck was already advanced, so the
                // next attempt comes two seconds later.
                Log.Warn("联机", "同步检查出错: " + e.Message);
            }
        }

        /// <summary>
        /// 从高往低挑出 count 个还没被任何现存 PhotonView 占用的视图 ID。
        /// </summary>
        public static int[] PickFreeSceneIds(int count)
        {
            // Collects both sceneViewId and ViewID from every view, including inactive ones, so no
            // kind of ID is picked twice.
            var taken = new HashSet<int>();
            // 全部现存视图：记下已占的场景视图编号和视图编号
            foreach (var v in UnityEngine.Object.FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (v.sceneViewId   > 0) taken.Add(v.sceneViewId);
                if (v.ViewID        > 0) taken.Add(v.ViewID);
            }
            // 从 MAX_VIEW_IDS - 1 往下挑空闲编号
            var ids = new List<int>();
            // Counts down from MAX_VIEW_IDS - 1, and each candidate must also not resolve through
            // GetPhotonView. The loop stops at count or at 1, so the result can be shorter than
            // count, and a count of zero or less gives an empty array.
            for (int id = PhotonNetwork.MAX_VIEW_IDS - 1; id > 0 && ids.Count < count; id--)
                if (!taken.Contains(id) && PhotonNetwork.GetPhotonView(id) == null) ids.Add(id);
            return ids.ToArray();
        }

        /// <summary>（房主）发布本局地图。</summary>
        /// <param name="lugIds">本局场景里全部 Lug 的 viewID。</param>
        public static void PublishLevel(string scene, int seed, int[] lugIds)
        {
            // Anyone other than the master client in a room returns silently.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            // log true forces the config, switch and version to be written even when they are
            // unchanged.
            PublishHostSettings(log: true);
            var stamp = Environment.TickCount;
            var room = PhotonNetwork.CurrentRoom;
            // A null lugIds is stored as an empty array, so readers always find an int array.
            room.SetCustomProperties(new Hashtable
            {
                { KeyScene, scene },
                { KeySeed,  seed },
                { KeyStamp, stamp },
                { KeyLugIds, lugIds ?? new int[0] },
            });
            Log.Info("联机", $"房主已发布本局地图: 场景={scene} 种子={seed}");
        }

        /// <summary>房主发布的 Lug viewID 列表（没发布 / 没在房间里 ⇒ 空数组）。</summary>
        public static int[] ReadLugIds()
        {
            if (!PhotonNetwork.InRoom) return new int[0];
            // A missing key or a value of another type reads as an empty array.
            return PhotonNetwork.CurrentRoom.CustomProperties[KeyLugIds] as int[] ?? new int[0];
        }

        /// <summary>
        /// 读房主发布的 (scene, seed, 配置, Mod 开关)。
        /// 返回 false：没在房间里 / 房主没发布 / 发布的是另一个场景。
        /// hostVersion 是房主写进房间属性的 Mod 版本（键 SKI.v）。
        /// </summary>
        public static bool TryReadLevel(string scene, out int seed, out GenSettings gen, out bool on, out string hostVersion)
        {
            // Defaults are set first, so every false return leaves the outputs at 0, null, false,
            // except hostVersion once the player is in a room.
            seed = 0; gen = null; on = false; hostVersion = null;
            if (!PhotonNetwork.InRoom) return false;
            var props = PhotonNetwork.CurrentRoom.CustomProperties;
            // Read before the scene check, so callers get the host version even when the scene
            // differs or was never published.
            hostVersion = props[KeyVersion] as string;
            var sc = props[KeyScene] as string;
            // The comparison is exact, so a null scene argument always returns false.
            if (sc == null || sc != scene) return false;
            // Only a boxed int counts as a seed; any other type is treated as not yet published.
            if (!(props[KeySeed] is int s)) return false;   // 没发过种子
            seed = s;
            on   = props[KeyOn] is bool b && b;             // 字段缺失 = 关着
            gen  = GenSettings.Parse(props[KeyCfg] as string);
            return true;
        }

        /// <summary>
        /// （房主）把本机的整局配置、Mod 开关和 Mod 版本写进房间属性。
        /// log 为 false 时没变化就不发；为 true 时总是发布。
        /// </summary>
        public static void PublishHostSettings(bool log)
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            var room = PhotonNetwork.CurrentRoom;
            var cfg = Cfg.ToGen().Serialize();
            var on  = Cfg.Enabled.Value;
            var cur = room.CustomProperties;
            // With log false, the properties are written only if something differs. For example,
            // if the room holds the same cfg and on=true while Enabled is now false, b == on fails
            // and the write happens. A missing on key also counts as a change.
            if (cur[KeyCfg] as string == cfg && cur[KeyOn] is bool b && b == on
                && cur[KeyVersion] as string == "0.1.21" && !log) return;   // 没变就别刷包
            room.SetCustomProperties(new Hashtable { { KeyCfg, cfg }, { KeyOn, on }, { KeyVersion, "0.1.21" } });
            Log.Info("联机", $"房主设置已发布: on={on} cfg={cfg}");
        }

        // ------------------------------------------------------------
        // 事件（RaiseEvent）
        //
        // 事件内容为 (kind, id, f)，由 World.HandleEvent 执行。
        // ------------------------------------------------------------

        /// <summary>广播一条玩法事件。没联机时直接在本地执行；联机里走 PUN RaiseEvent（全员含自己）。</summary>
        public static void Send(byte kind, int id, float f = 0f)
        {
            Log.Debug("事件", $"发送 kind={kind} id={id} f={f:F2}");
            // Offline, the event runs once here with local set to true.
            if (!Online) { World.Instance?.HandleEvent(kind, id, f, local: true); return; }
            try
            {
                // Receivers = All echoes the event back through OnEvent, so the online path does
                // not call HandleEvent directly. kind is widened to int inside the payload.
                PhotonNetwork.RaiseEvent(EventCode,
                    new object[] { (int)kind, id, f },
                    new RaiseEventOptions { Receivers = ReceiverGroup.All },
                    SendOptions.SendReliable);
            }
            catch (Exception e)
            {
                Log.Warn("事件", "发送失败，改为只在本地执行: " + e.Message);
                // When sending fails, the event takes effect only on this client.
                World.Instance?.HandleEvent(kind, id, f, local: true);
            }
        }

        private void OnEvent(EventData ev)
        {
            // Events with other codes are ignored.
            if (ev.Code != EventCode) return;
            try
            {
                // 内容体是 object[] { int kind, int id, float f }。
                if (!(ev.CustomData is object[] data) || data.Length < 3) return;
                // The payload holds a boxed int, so it is unboxed as int before narrowing to byte;
                // unboxing straight to byte would throw.
                var kind = (byte)(int)data[0];
                var id = (int)data[1];
                var f = (float)data[2];
                Log.Debug("事件", $"收到 kind={kind} id={id} f={f:F2} 来自 actor {ev.Sender}");
                // local is true when the sender's actor number is ours, which lets HandleEvent
                // tell its own echoed events apart from everyone else's.
                World.Instance?.HandleEvent(kind, id, f, local: ev.Sender == PhotonNetwork.LocalPlayer?.ActorNumber);
            }
            catch (Exception e)
            {
                Log.Warn("事件", "处理事件出错: " + e);
            }
        }

        // ------------------------------------------------------------
        // 全局版本检查
        //
        // 比对本机和房间里每一位别人的版本。没写版本的人记为「没装」，
        // 版本不同的记为「版本不同」；结果有变化时才记日志。
        // ------------------------------------------------------------
        private static void CheckVersions()
        {
            var missing = new List<string>();
            var mismatch = new List<string>();
            foreach (var p in PhotonNetwork.PlayerList)
            {
                // The local player is skipped because Update writes its version.
                if (p.IsLocal) continue;
                var v = p.CustomProperties[KeyVersion] as string;
                if (v == null) missing.Add(p.NickName);
                else if (v != "0.1.21") mismatch.Add($"{p.NickName}({v})");
            }
            // 只在「变化时」说话：2 秒一次的轮询不该让日志变成流水账。
            var msg = "";
            if (missing.Count > 0) msg += "没装 Skyfall Isles: " + string.Join(", ", missing) + "  ";
            if (mismatch.Count > 0) msg += "版本不同: " + string.Join(", ", mismatch) + $"（你是 0.1.21）";
            // The comparison is against the previous text. For example, if one player is listed as
            // missing on two polls in a row, the message stays the same and nothing is logged the
            // second time.
            if (msg != VersionWarning)
            {
                VersionWarning = msg;
                if (msg.Length > 0) Log.Warn("联机", "版本检查: " + msg);
                else Log.Info("联机", "版本检查: 房间里所有人都装了同一版本 ✓");
            }
        }
    }
}
