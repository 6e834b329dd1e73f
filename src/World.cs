/*
 * Replaces the first level with floating islands that every client builds locally from one seed
 * and one set of settings, then runs the live gameplay on top of them. Begin makes a single World,
 * holds MapHandler's start flag so vanilla supply spawning waits, and starts Boot, which runs
 * BootInner step by step. In BootInner the host picks and publishes the seed while a guest polls
 * for it and checks versions; then BuildNow scans the scene, lays out islands, moves props,
 * builds, clears clutter and lays the road to the next segment. Once built is true, Update drives
 * the master-only networked spawns (vines, ropes, items, food), rotting-vine sync, gusts, fall
 * rescue, hints, spores, trail retries and the segment-two cleanup. All of these share info, plan,
 * builder and _root.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using pworld.Scripts.Extensions;

namespace SkyfallIsles;

/// <summary>
/// 核心：在第一关建好浮空群岛，并把本局地图广播给所有人。
///
/// 为什么中途生成浮岛，其他人还能碰到：浮岛是 Unity 场景里普通的物体（静态碰撞体 + 材质），
/// 每个玩家电脑上都各自生成一份，碰撞是各自本地算的，不走网络。所以只要房主生成，房客
/// 慢一两秒生成也一样能站上去；真正要联机的是"哪些补给/藤蔓出现在哪里"，那部分是
/// 房主生成 photonView 对象，大家通过网络同步看到。
/// </summary>
public class World : MonoBehaviour
{
    /// <summary>
    /// Category string passed as the first argument to every Log call in this class.
    /// </summary>
    private const string Cat = "世界";
    /// <summary>
    /// Set by Begin and cleared in OnDestroy; while it is non-null, Begin refuses to make a second
    /// World.
    /// </summary>
    public static World Instance;

    /// <summary>
    /// Scene scan result from BuildNow; the later steps read spawn, campfire, material and layer
    /// data from it.
    /// </summary>
    internal SceneInfo info;
    /// <summary>
    /// Seeded layout shared by all clients; route, islands, vines, ropes and items are all indexed
    /// from it.
    /// </summary>
    internal Plan plan;
    internal Builder builder;
    /// <summary>
    /// Set true only at the very end of BuildNow's try block. Update, FixedUpdate, HandleEvent and
    /// InFeather do nothing until then, so a failed build leaves the vanilla level untouched.
    /// </summary>
    internal bool built;

    /// <summary>
    /// Active scene name taken at Begin; it keys the published level and feeds the daily seed hash.
    /// </summary>
    private string _scene;
    private string _vinePrefab;  //联机生成藤蔓用的预制体名（ForceBuildVine_RPC）；找不到就全用石梁
    /// <summary>
    /// Maps a plan vine id to the networked JungleVine that currently stands for it. UpdateVines
    /// rebuilds the entries from each vine's instantiation data, so a respawned vine replaces the
    /// old entry.
    /// </summary>
    private readonly Dictionary<int, JungleVine> _vines = new();
    /// <summary>
    /// Rot start time per vine id; having a key means that vine is counting down to snapping.
    /// </summary>
    private readonly Dictionary<int, float> _vineRotStart = new();
    /// <summary>
    /// Ids of vines that have snapped; they cannot start rotting again until a new object for the
    /// id is registered.
    /// </summary>
    private readonly HashSet<int> _vineGone = new();
    /// <summary>
    /// Master only: the Time.time at which each snapped vine is spawned again.
    /// </summary>
    private readonly Dictionary<int, float> _vineRespawnAt = new();
    private float _nextVineScan;
    private readonly HashSet<int> _vineTinted = new();
    /// <summary>
    /// Marks vines whose creak sound has already played during the current rot, so it plays once
    /// per rot.
    /// </summary>
    private readonly HashSet<int> _vineCreaked = new();
    /// <summary>
    /// Set at the start of MasterSpawn so Update starts that coroutine at most once per World, even
    /// if it bails out early.
    /// </summary>
    private bool _masterSpawned;
    private bool _vineMatLogged;
    public static int VinesSnapped;
    public static int VinesLoose;
    public static string ChainText = "";

    //----- 刮风 -----
    private int _lastGustWarned = -1;
    /// <summary>
    /// Warn cycle of the wind island that last played a sound; same one-sound-per-cycle rule as
    /// above.
    /// </summary>
    private int _lastIsleWarnCycle = -1;
    private AudioSource _gustAudio;
    private AudioClip _gustClip;
    /// <summary>
    /// Time before which no further camera shake is added during a gust (0.3 s spacing).
    /// </summary>
    private float _nextGustShake;
    private List<IslandSpec> _windIslands = new();       //风口岛（横风方向固定的岛）
    private List<IslandSpec> _featherIslands = new();    //羽毛段（重力变小）
    /// <summary>
    /// Next time InFeather may recompute; _inFeather holds the cached answer until then.
    /// </summary>
    private float _featherCheck;
    private bool _inFeather;
    private GameObject _gustVis;
    private ParticleSystem _gustStreaks;
    private ParticleSystem _gustDust;
    /// <summary>
    /// Eased 0..1 wind-effect intensity; it scales particle rates and the GlobalWind shader value.
    /// </summary>
    private float _gustVisK;
    private bool _gustVisWarned;
    /// <summary>
    /// True while this World has written a non-zero GlobalWind value, so it can be reset to zero
    /// later.
    /// </summary>
    private bool _gustGlobalSet;
    private static readonly int GlobalWindId = Shader.PropertyToID("GlobalWind");
    /// <summary>
    /// Global gust timing: a 2.5 s warning, then 5 s of wind.
    /// </summary>
    private const float GustWarn = 2.5f;
    private const float GustLen = 5f;
    /// <summary>
    /// Wind-island cycle: 14 s per round, 2.5 s warning, 4.5 s of blowing, then 7 s calm.
    /// </summary>
    private const float WindIslePeriod = 14f;
    private const float WindIsleWarn = 2.5f;
    private const float WindIsleBlow = 4.5f;

    public static string GustText = "";
    public static string HintText = "";
    private int _lastThemeHint = -1;
    private string _themeHint = "";
    private float _themeHintUntil;

    //主路线节点进度
    private int _reached;
    /// <summary>
    /// Peak height since the player last stood on ground; it feeds the fall-distance estimate.
    /// </summary>
    private float _maxYSinceGround;
    /// <summary>
    /// Last grounded height more than 2 m above the sea; it stays at negative infinity until the
    /// player first stands there.
    /// </summary>
    private float _lastSolidY = float.NegativeInfinity;
    private float _nextProgressCheck;
    /// <summary>
    /// Starts at -99 so the 4 s rescue cooldown cannot block the first rescue.
    /// </summary>
    private float _lastRescue = -99f;
    public static string RescueText = "";         //落海后的提示（4 秒消失）
    private float _rescueTextUntil;
    private int[] _lugIds = new int[0];                //本局用到的额外行李箱 Id（房主发布）
    private readonly HashSet<int> _lifted = new();     //已经抬出地面上的箱子/物品 InstanceID

    //进入第二关之后
    private bool _segmentLeft;
    private float _segmentLeftAt;
    private bool _islandsHidden;

    /// <summary>
    /// True only while this World holds MapHandler.hasFinishedStartRoutine at false; ReleaseMap
    /// reads it so the flag is restored exactly once.
    /// </summary>
    private bool _holding;
    /// <summary>
    /// Parent of everything Builder makes; ownership checks all use IsChildOf against it.
    /// </summary>
    private Transform _root;

    //通往第二关的路
    private bool _trailDone;
    private float _trailNextTry;
    private int _trailTries;

    //攀爬实测
    private bool _meterOn;
    private float _meterY;
    private float _meterStam;
    private float _meterSumY;
    private float _meterSumStam;
    public static string ClimbMeterText = "";

    private float _nextSpore;

    //冲突 mod 检测：和其他也改第一关的 mod 一起开，地图会打架
    public static string ConflictText = "";
    /// <summary>
    /// Name prefixes that mark a decoration group built under _root. IsDecorName and DecorRoot use
    /// them to find whole groups to delete near campfires, props and the trail.
    /// </summary>
    private static readonly string[] DecorPrefixes =
    {
        "SKI_Tree_", "SKI_Rock_", "SKI_Bush_", "SKI_Zone_", "SKI_ZoneAccent", "SKI_RuinColumn", "SKI_RuinWall",
        "SKI_BigArch", "SKI_BigTower", "SKI_Thorns"
    };

    /// <summary>玩家是否在羽毛段（重力变小）范围内；每 0.2 秒重新判断一次。</summary>
    public bool InFeather(Vector3 p)
    {
        // Off before the build, with no feather islands, and after leaving the first segment.
        if (!built || _featherIslands.Count == 0 || _segmentLeft) return false;
        // Answers from the cache for 0.2 s, so the island loop runs at most five times a second.
        if (Time.time < _featherCheck) return _inFeather;
        _featherCheck = Time.time + 0.2f;
        _inFeather = false;
        foreach (var s in _featherIslands)
        {
            // Example: an island with its top at y=100 and radius 10 counts when the player is
            // within 22 m horizontally and between y=70 and y=122.
            if (new Vector2(p.x - s.top.x, p.z - s.top.z).magnitude < s.radius + 12f && p.y > s.top.y - 30f && p.y < s.top.y + 22f)
            {
                _inFeather = true;
                break;
            }
        }
        return _inFeather;
    }

    /// <summary>联机时用 Photon 的共同时钟，单人用本地时间。</summary>
    public static double NetTime()
    {
        // Outside a room, local time is used, which is enough because gust timing only has to
        // agree across clients in a room.
        if (!PhotonNetwork.InRoom) return Time.timeAsDouble;
        return PhotonNetwork.Time;
    }

    /// <summary>
    /// Finds other loaded BepInEx plugins that change the first level, by lowercase substring match
    /// on name plus GUID, or an exact GUID of "pll". Returns their names and versions joined with
    /// the ideographic comma, or an empty string when none match or the scan fails.
    /// </summary>
    private static string FindConflicts()
    {
        var hits = new List<string>();
        string[] keys = { "castle ascent", "castleascent", "level loader", "levelloader", "allbiomes", "all biomes",
                          "truefinalascent", "terrainrandomiser", "terraincustomiser", "peakworkshop", "peak workshop" };
        try
        {
            foreach (var kv in BepInEx.Bootstrap.Chainloader.PluginInfos)
            {
                var md = kv.Value?.Metadata;
                // Skips entries without metadata and this plugin itself.
                if (md == null || md.GUID == Plugin.GUID) continue;
                string s = (md.Name + " " + md.GUID).ToLowerInvariant();
                if (keys.Any(k => s.Contains(k)) || md.GUID.ToLowerInvariant() == "pll")
                    hits.Add($"{md.Name} {md.Version}");
            }
        }
        catch (Exception ex) { Log.Warn(Cat, $"检查冲突 mod 失败: {ex.Message}"); }
        return string.Join("、", hits);
    }

    /// <summary>由 Plugin 在每个场景加载时调用。</summary>
    public static void Begin()
    {
        // Only one World per scene; a second call is logged and ignored.
        if (Instance != null)
        {
            Log.Warn(Cat, "本场景已经有一个 World 了，忽略重复调用");
            return;
        }
        string conflict = FindConflicts();
        ConflictText = "";
        if (conflict.Length > 0)
        {
            ConflictText = "可能冲突：" + conflict + " 也会改第一关，地图可能会乱，建议二选一。";
            Log.Warn(Cat, ConflictText);
        }
        // The World lives on its own GameObject; OnDestroy undoes its global side effects.
        var go = new GameObject("SkyfallIsles_World");
        Instance = go.AddComponent<World>();
        Instance._scene = SceneManager.GetActiveScene().name;
        // The hold goes in before Boot starts, so the vanilla start routine is already paused when
        // the build begins.
        Instance.HoldMap();
        Instance.StartCoroutine(Instance.Boot());
    }

    private void OnDestroy()
    {
        // Releases a hold that is still active, so vanilla spawning cannot stay paused after the
        // World is gone.
        ReleaseMap("World 被销毁");
        if (Instance == this) Instance = null;
        GustText = "";
        RescueText = "";
        HintText = "";
        // Zeroes the global shader wind only if this World had set it.
        if (_gustGlobalSet) Shader.SetGlobalFloat(GlobalWindId, 0f);
    }

    /// <summary>FlushAll 只在建图那段打开；90 秒后关掉。</summary>
    private IEnumerator StopFlushLater()
    {
        // Realtime wait, so it counts the same while time is scaled.
        yield return new WaitForSecondsRealtime(90f);
        Log.FlushAll = false;
    }

    /// <summary>
    /// 让原版 MapHandler 暂时装作"还没初始化完"，等浮岛建好（或超时）再放开，
    /// 这样原版刷补给的时候浮岛已经在了。
    /// </summary>
    private void HoldMap()
    {
        try
        {
            // Guests in a room never touch map state; only the master or an offline player holds
            // it.
            if (!PhotonNetwork.IsMasterClient && PhotonNetwork.InRoom) return; //客人不碰地图状态
            var mh = MapHandler.Instance;
            // Holds only when the start routine has already finished; otherwise the flag is left
            // alone and _holding stays false.
            if (mh == null || !mh.hasFinishedStartRoutine) return;
            mh.hasFinishedStartRoutine = false;
            _holding = true;
        }
        catch (Exception ex) { Log.Warn(Cat, $"暂停刷物品失败: {ex.Message}"); }
    }

    private void ReleaseMap(string why)
    {
        // No-op unless this World holds the flag, so repeat calls from Boot, the timeout and
        // OnDestroy are harmless.
        if (!_holding) return;
        _holding = false;
        try
        {
            var mh = MapHandler.Instance;
            if (mh != null) mh.hasFinishedStartRoutine = true;
        }
        catch { }
        Log.Info(Cat, $"恢复地图初始化（{why}），游戏开始刷物品");
    }

    /// <summary>
    /// Drives BootInner by hand, because C# forbids yield inside a try with a catch. Any exception
    /// from a build step ends the build instead of leaving the map held.
    /// </summary>
    private IEnumerator Boot()
    {
        float t0 = Time.realtimeSinceStartup;
        var inner = BootInner();
        for (;;)
        {
            bool more;
            try
            {
                // One step of BootInner runs inside the try; an exception counts as the end of the
                // sequence.
                more = inner.MoveNext();
            }
            catch (Exception ex)
            {
                Log.Error(Cat, "建图流程出错: " + ex);
                more = false;
            }
            if (!more) break;
            // After 30 s of realtime the hold is lifted even though building goes on, so supplies
            // are not blocked forever.
            if (_holding && Time.realtimeSinceStartup - t0 > 30f) ReleaseMap("等太久了");
            // Passes BootInner's yield values to Unity unchanged, including the nested SettleGpu
            // enumerator, so waits behave as if BootInner were the coroutine.
            yield return inner.Current;
        }
        // Always ends by releasing the hold, whether or not the islands were built.
        ReleaseMap(built ? "浮岛已建好" : "保持原版");
    }

    private IEnumerator BootInner()
    {
        // 建图阶段如果闪退，要把日志刷到盘里（否则尾巴丢光）；90 秒后恢复省磁盘模式
        Log.FlushAll = true;
        // Turns FlushAll back off 90 s later, in its own coroutine.
        StartCoroutine(StopFlushLater());
        Log.Info(Cat, $"场景 {_scene}：联机={NetSync.Online} 房主={NetSync.IsHost} InRoom={PhotonNetwork.InRoom} 离线模式={PhotonNetwork.OfflineMode}");

        GenSettings gen;
        int seed;

        // Host or single player: pick the seed and settings, then publish them for guests.
        if (NetSync.IsHost)
        {
            if (!Cfg.Enabled.Value)
            {
                Log.Info(Cat, "配置里关掉了 mod（Enabled=false），本局保持原版");
                if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) NetSync.PublishHostSettings(log: true);
                yield break;
            }
            gen = Cfg.ToGen();
            // A fixed seed wins when set. Otherwise the FNV hash of the UTC date plus "|" plus the
            // scene name is used, so every host on the same day and scene builds the same layout.
            seed = gen.FixedSeed != 0 ? gen.FixedSeed : Hash.Fnv(DateTime.UtcNow.ToString("yyyy-MM-dd") + "|" + _scene);
            Log.Info(Cat, $"我是房主（或单人）: 种子 = {seed}（{(gen.FixedSeed != 0 ? "固定种子" : "按日期 " + DateTime.UtcNow.ToString("yyyy-MM-dd") + " UTC 生成")}）");
            // 额外行李箱要用的场景编号由房主挑好，和地图一起发布
            _lugIds = gen.LuggageDensity > 0.01f ? NetSync.PickFreeSceneIds(120) : new int[0];
            // Publishes scene, seed and the chosen luggage ids so guests build the same map and
            // clone onto the same ids.
            NetSync.PublishLevel(_scene, seed, _lugIds);
        }
        else
        {
            //客人：没装 mod 的房主永远不会写 LEVEL，这里等 25 秒；过了就保持原版（已经放出去的原版物品不会消失）
            Log.Info(Cat, "我是客人，等待房主发布本局地图…");
            // About fifty polls at 0.5 s before the guest gives up.
            float until = Time.realtimeSinceStartup + 25f;
            bool ok = false;
            bool on = false; string hv = null;
            gen = null; seed = 0;
            while (Time.realtimeSinceStartup < until)
            {
                // TryReadLevel fills seed, settings, the host's enabled flag and host version in
                // one read; success ends the wait at once.
                if (NetSync.TryReadLevel(_scene, out seed, out gen, out on, out hv)) { ok = true; break; }
                yield return new WaitForSecondsRealtime(0.5f);
            }
            if (!ok)
            {
                Log.Warn(Cat, $"25 秒内没收到房主的地图信息（房主版本: {hv ?? "没装 mod"}）。本局保持原版。");
                yield break;
            }
            if (!on)
            {
                Log.Info(Cat, "房主关闭了 mod，本局保持原版");
                yield break;
            }
            // Layouts are only guaranteed equal when both sides run the same version, so any
            // mismatch keeps the vanilla level.
            if (hv != Plugin.VERSION)
            {
                Log.Warn(Cat, $"房主版本 {hv} 和我 {Plugin.VERSION} 不同，为了避免地图不一致，本局保持原版");
                yield break;
            }
            _lugIds = NetSync.ReadLugIds();
            Log.Info(Cat, $"收到房主的地图: 种子 {seed}，设置 {gen.Serialize()}，额外行李箱编号 {_lugIds.Length} 个");
        }

        // 等光照贴图就绪、场景稳定几帧再建图
        yield return SettleGpu();

        // Runs synchronously in one frame; everything after the settle wait happens in that frame.
        BuildNow(gen, seed);
    }

    /// <summary>最多等 8 秒光照贴图，再至少等 12 帧 / 1 秒（总共不超过 10 秒），然后回收一次内存。</summary>
    private IEnumerator SettleGpu()
    {
        // Phase one waits up to 8 s for the light texture and LightLoader; phase two waits for at
        // least 12 frames and 1 s from the start, capped at 10 s.
        float t0 = Time.realtimeSinceStartup;
        int f0 = Time.frameCount;
        bool haveLight = false;
        while (Time.realtimeSinceStartup - t0 < 8f)
        {
            if (LightPatch.GameLightTexture() != null && LightLoader.Done)
            {
                haveLight = true;
                break;
            }
            yield return null;
        }
        int f1 = Time.frameCount;
        // Example: lighting ready after 0.3 s and 5 frames, so the loop goes on until 12 more
        // frames pass and the clock reaches 1 s.
        while ((Time.frameCount - f1 < 12 || Time.realtimeSinceStartup - t0 < 1f) && Time.realtimeSinceStartup - t0 < 10f)
            yield return null;
        // Forces a garbage collection before the heavy build, then yields one frame.
        GC.Collect();
        yield return null;
        Log.Info(Cat, $"等显卡上传完光照再建图: 光照贴图{(haveLight ? "已就绪" : "没找到")}，等了 {Time.frameCount - f0} 帧 / {Time.realtimeSinceStartup - t0:F1} 秒");
    }

    private void BuildNow(GenSettings gen, int seed)
    {
        // The stopwatch is never reset, so each logged time is cumulative from the start of
        // BuildNow.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Mark runs before any risky work and ClearLater is only started after success; SafeMode,
        // read later, skips the light patch and keeps the distant scenery hidden.
        CrashGuard.Mark();
        Log.Info(Cat, $"开始建图（第 {Time.frameCount} 帧）");
        try
        {
            info = SceneScan.Run();
            // A null scan stops the build with built still false, so the level stays vanilla.
            if (info == null) { Log.Error(Cat, "场景扫描失败，本局保持原版"); return; }
            Log.Info(Cat, $"扫描用时 {sw.ElapsedMilliseconds} ms");

            plan = Layout.Make(seed, gen, info);
            Log.Info(Cat, $"布局用时 {sw.ElapsedMilliseconds} ms");

            // The last route node is the throne island; its radius sets how far HideOriginal
            // reaches.
            var final = plan.Get(plan.route[plan.route.Count - 1]);
            // Props within 45 m that may be relocated onto islands.
            var movers = Props.Collect(info, 45f);

            // ---------------- 复制行李箱 ----------------
            Log.Info(Cat, "步骤: 复制行李箱");
            // Cloning happens before Assign so cloned luggage can be handed out too; it uses the
            // ids picked by the host or read by the guest.
            if (gen.LuggageDensity > 0.01f) Props.CloneLuggage(movers, gen.LuggageDensity, _lugIds, Props.LuggageNeeded(plan));

            // ---------------- 给岛岛指定所带的物品，然后把原物挪走 ----------------
            var assigns = Props.Assign(plan, movers, luggageDensity: Mathf.Min(1f, gen.LuggageDensity), foodDensity: gen.FoodDensity);
            var movedRoot = new HashSet<GameObject>();
            // Relocated roots are passed to HideOriginal so they stay visible. Its predicate
            // measures from an island top to the object's bounds shrunk to 80% and hides an object
            // within Reach whose height overlaps MoveLo..MoveHi, or within Reach+16 m whose base
            // lies from 30 m below to 1 m above the top.
            foreach (var a in assigns) movedRoot.Add(a.mover.root);

            //隐藏原版物件：在任一座浮岛（海滩除外）的范围内且高度落在岛的活动段内，
            //或者在岛附近 16m 内、出生时就在岛顶面下方不远处的
            SceneScan.HideOriginal(info, 45f, final.radius, movedRoot,
                bb => plan.islands.Any(o => o.kind != IslandKind.Shore &&
                    new Vector2(Mathf.Max(0f, Mathf.Abs(o.top.x - bb.center.x) - bb.extents.x * 0.8f),
                                Mathf.Max(0f, Mathf.Abs(o.top.z - bb.center.z) - bb.extents.z * 0.8f)).magnitude < o.Reach &&
                    bb.max.y > o.MoveLo && bb.min.y < o.MoveHi) ||
                    plan.islands.Any(o => o.kind != IslandKind.Shore &&
                    new Vector2(Mathf.Max(0f, Mathf.Abs(o.top.x - bb.center.x) - bb.extents.x * 0.8f),
                                Mathf.Max(0f, Mathf.Abs(o.top.z - bb.center.z) - bb.extents.z * 0.8f)).magnitude < o.Reach + 16f &&
                    bb.min.y > o.top.y - 30f && bb.min.y < o.top.y + 1f));
            Log.Info(Cat, $"隐藏原版用时 {sw.ElapsedMilliseconds} ms");

            // ---------------- 建造 ----------------
            _vinePrefab = FindVinePrefab(); //先于建图：找不到预制体时 Builder 改建石梁
            var root = new GameObject("SkyfallIsles_Root").transform;
            // Kept for DecorRoot, ownership checks and the cleanup after the player leaves the
            // segment.
            _root = root;
            builder = new Builder(info, plan, root);
            // Each assigned spot is registered with the builder before Build, with radius 2.2 for
            // luggage and 1.4 for other props.
            foreach (var a in assigns) builder.Keep(a.island, new Vector3(a.xz.x, 0, a.xz.z), a.mover.kind == "luggage" ? 2.2f : 1.4f);
            builder.Build(vinesAsBeams: _vinePrefab == null);
            // 让新建的碰撞体先生效，后面要按地面找锁链端点
            Physics.SyncTransforms();
            //锁链端点挪到地面上；实在找不到地面的一头，给它底下垫一块石台
            try { GroundVines(); }
            catch (Exception ex) { Log.Warn(Cat, $"锁链端点检查出错: {ex.Message}"); }
            //风口岛列表：主题=风口 的岛（横风方向固定）
            _windIslands = plan.islands.Where(x => x.theme == Theme.Wind).ToList();
            //羽毛段：某一层上有羽毛主岛，这一层的岛（海滩/王座/碎石除外）范围内重力变小
            var featherTiers = plan.islands.Where(x => x.theme == Theme.Feather && x.kind == IslandKind.Main).Select(x => x.tier).ToHashSet();
            // Every island on a tier with a feather main island counts, except beach, throne and
            // debris islands.
            _featherIslands = plan.islands.Where(x => featherTiers.Contains(x.tier) && x.kind != IslandKind.Shore &&
                x.kind != IslandKind.Throne && x.kind != IslandKind.Debris).ToList();
            if (_featherIslands.Count > 0) Log.Info(Cat, $"羽毛段: {_featherIslands.Count} 座岛范围内重力变小");
            Log.Info(Cat, $"建造用时 {sw.ElapsedMilliseconds} ms");

            // ---------------- 物品搬家 ----------------
            Log.Info(Cat, "步骤: 搬补给到浮岛");
            // Moves the props after Build, because their spots are on surfaces that exist only
            // now.
            Props.Apply(assigns, builder, info);
            Log.Info(Cat, "步骤: 清空营火/宝石/箱子周围的装饰");
            // Errors here are logged and the build goes on; leftover clutter does not block play.
            try { ClearAroundInteractables(assigns); }
            catch (Exception ex) { Log.Warn(Cat, $"清理营火/宝石周围装饰出错: {ex.Message}"); }

            // ---------------- 营火通往第二关的路 ----------------
            // 第一选择：把原版地形恢复回来
            Log.Info(Cat, "步骤: 恢复营火通往第二关的原版地形");
            // Restoring vanilla terrain comes first; the stair trail is only the second choice.
            int restored = 0;
            try { restored = RestoreCampRoad(); } catch (Exception ex) { Log.Warn(Cat, "恢复营火地形出错: " + ex); }
            if (restored > 0)
            {
                // Restored terrain already links the camp to the next segment, so no trail is
                // tried.
                _trailDone = true;
            }
            else
            {
                // 第二选择：修一条石阶（原版地形没法恢复的时候）
                Log.Info(Cat, "步骤: 原版地形没法恢复，改修石阶");
                // A false result leaves the trail to Update's retry loop; an exception marks it
                // done so it is never retried.
                try { _trailDone = TryBuildTrail(); }
                catch (Exception ex) { _trailDone = true; Log.Warn(Cat, "修第二关的路出错: " + ex); }
            }

            Log.Info(Cat, "步骤: 光照修正");
            // The light patch is skipped in SafeMode and when disabled in config.
            if (Cfg.LightPatch.Value && !CrashGuard.SafeMode) LightPatch.Apply(plan, info, this);
            else if (CrashGuard.SafeMode) Log.Warn(Cat, "安全模式：上次建图时游戏闪退了，这次跳过光照修正");

            Log.Info(Cat, "步骤: 校验");
            // Only logs what lies under key points; it changes nothing.
            Validate();
            SetupGustAudio();
            SetupGustVisual();

            // Gameplay updates begin from the next frame.
            built = true;
            StartCoroutine(UnburyLoop());
            StartCoroutine(CrashGuard.ClearLater());
            // 远景巨岛/瀑布先藏起来，过几秒再逐个显示
            StageScenery();
            Log.Info(Cat, $"✓ 第一关已替换成浮空群岛（总用时 {sw.ElapsedMilliseconds} ms）。主路线节点 {plan.route.Count} 个。");
        }
        catch (Exception ex)
        {
            // On failure built stays false, Update stays idle, and Boot logs the hold release as a
            // vanilla outcome.
            Log.Error(Cat, "替换过程中出错: " + ex);
        }
    }

    /// <summary>是不是我们自己建的装饰（按名字判）。</summary>
    private static bool IsDecorName(string n)
    {
        // "Chunk" must match exactly; the others match by prefix, case-sensitively.
        if (n == "Chunk") return true;
        foreach (var p in DecorPrefixes) if (n.StartsWith(p, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// 从一个物体往上找到最上面那个名字是装饰的祖先（到我们的根为止），也就是整个装饰组的根。
    /// </summary>
    private Transform DecorRoot(Transform t)
    {
        // Walks up to _root (not including it) and keeps the highest decor-named ancestor.
        // Example: Root/SKI_Tree_3/SKI_Rock_1/Mesh gives SKI_Tree_3. Returns null when no ancestor
        // has a decor name, and for objects outside _root it stops at the scene root.
        Transform top = null;
        for (var q = t; q != null && q != _root; q = q.parent)
            if (IsDecorName(q.name)) top = q;
        return top;
    }

    /// <summary>
    /// 营火周围 5m、宝石周围 4m、行李箱周围 2.2m、其他物品周围 1.6m 内挡着的装饰组整组删掉；
    /// 挡在营火/宝石上的灌木/椰子/蘑菇直接停用。
    /// </summary>
    private void ClearAroundInteractables(List<Props.Assignment> assigns)
    {
        // Syncs transforms so colliders placed this frame are visible to the overlap queries
        // below.
        Physics.SyncTransforms();

        // 保护圈 = (站立处, 半径, 高度, 标签)
        var zones = new List<(Vector3 at, float r, float hy, string tag)>();
        // Campfire zone: 5 m radius, 12 m tall.
        if (info.campfire != null)
            zones.Add((info.campfire.transform.position, 5f, 12f, "营火"));
        // Only active relocated props get zones; kinds not listed below, such as bushes, get none.
        foreach (var a in assigns)
        {
            if (a.mover == null || a.mover.root == null || !a.mover.root.activeInHierarchy) continue;
            Vector3 c = a.mover.root.transform.position;
            switch (a.mover.kind)
            {
                case "amulet":   zones.Add((c, 4f, 10f, "宝石")); break;
                case "luggage":  zones.Add((c, 2.2f, 7f, "箱子")); break;
                case "fake":
                case "ground":
                case "other":    zones.Add((c, 1.6f, 5f, "物品")); break;
            }
        }

        // 我们树下的所有装饰组：网格包围盒再并上启用的碰撞体
        var decor = new List<(Transform t, Bounds b)>();
        var measured = new HashSet<Transform>();
        // Includes inactive children so hidden decor groups are measured too.
        foreach (var tr in _root.GetComponentsInChildren<Transform>(true))
        {
            if (!IsDecorName(tr.name)) continue;
            var dr = DecorRoot(tr);
            // Each group is measured once, however many decor-named children it holds.
            if (dr == null || !measured.Add(dr)) continue; //每个装饰组只算一次
            var b = SceneScan.MeshBounds(dr.gameObject);
            // Mesh bounds grow to include enabled colliders, so invisible blockers count.
            foreach (var col in dr.GetComponentsInChildren<Collider>()) if (col.enabled) b.Encapsulate(col.bounds);
            decor.Add((dr, b));
        }

        // 第一遍：保护圈里的碰撞体所属装饰组 + 包围盒落进保护圈的装饰组，按标签计数
        var toRemove = new HashSet<Transform>();
        var byType = new SortedDictionary<string, int>(StringComparer.Ordinal);
        foreach (var (at, r, hy, tag) in zones)
        {
            int before = toRemove.Count;
            // The capsule runs from r+0.2 to max(r+0.3, hy-r) above the point with radius r, so it
            // covers 0.2 m up to about hy. Campfire: centres at +5.2 and +7, so +0.2 to +12.
            foreach (var c in Physics.OverlapCapsule(at + Vector3.up * (r + 0.2f), at + Vector3.up * Mathf.Max(r + 0.3f, hy - r), r, ~0, QueryTriggerInteraction.Ignore))
            {
                // Only our own objects are collected; game terrain and props are never removed.
                if (c == null || !c.transform.IsChildOf(_root)) continue;
                var dr = DecorRoot(c.transform);
                if (dr != null) toRemove.Add(dr);
            }
            foreach (var d in decor)
            {
                if (toRemove.Contains(d.t)) continue;
                Bounds b = d.b;
                // Horizontal distance from the zone centre to the group's footprint, zero when the
                // centre is inside it.
                float dx = Mathf.Max(0f, Mathf.Abs(at.x - b.center.x) - b.extents.x);
                float dz = Mathf.Max(0f, Mathf.Abs(at.z - b.center.z) - b.extents.z);
                // A group is kept if it lies outside the radius, ends below 0.4 m above the zone
                // base, or starts above its height.
                if (dx * dx + dz * dz > r * r || b.max.y < at.y + 0.4f || b.min.y > at.y + hy) continue;
                toRemove.Add(d.t);
            }
            // Counts only groups newly added by this zone, so a group claimed earlier counts under
            // the first zone's tag.
            int n = toRemove.Count - before;
            if (n > 0)
            {
                byType.TryGetValue(tag, out int cur); byType[tag] = cur + n;
            }
        }
        // Destroyed at once, so the physics sync and queries that follow no longer see them.
        foreach (var t in toRemove) if (t != null) UnityEngine.Object.DestroyImmediate(t.gameObject);

        // 第二遍：挡在营火/宝石上的灌木/椰子/蘑菇停用
        int kills = 0;
        // Game plants are switched off, not destroyed, and only when they overlap campfire or
        // amulet zones.
        foreach (var a in assigns)
        {
            if (a.mover == null || a.mover.root == null || !a.mover.root.activeInHierarchy) continue;
            if (a.mover.kind is not ("bush" or "coconut" or "mushroom")) continue;
            var br = SceneScan.MeshBounds(a.mover.root);
            foreach (var (at, r, hy, tag) in zones)
            {
                if (tag is not ("营火" or "宝石")) continue;
                float dx = Mathf.Max(0f, Mathf.Abs(at.x - br.center.x) - br.extents.x);
                float dz = Mathf.Max(0f, Mathf.Abs(at.z - br.center.z) - br.extents.z);
                if (dx * dx + dz * dz > r * r || br.max.y < at.y + 0.4f || br.min.y > at.y + hy) continue;
                a.mover.root.SetActive(false);
                kills++;
                Log.Info(Cat, $"{a.mover.root.name} 挡在{tag}上，停用");
                break;
            }
        }
        // Plant count logged under its own label, next to the decor counts.
        if (kills > 0) byType["游戏自带植物"] = kills;

        Physics.SyncTransforms();
        Log.Info(Cat, $"营火/宝石/箱子周围清掉装饰 {toRemove.Count} 件（检查 {zones.Count} 处，装饰共 {decor.Count} 件）"
            + (byType.Count > 0 ? "：" + string.Join("，", byType.Select(kv => kv.Key + " " + kv.Value)) : ""));
    }

    /// <summary>
    /// 把营火前方被隐藏的大块原版地形重新显示并加上碰撞体；会穿过浮岛的不恢复，
    /// 营火背后（海滩一侧）的继续隐藏，模型不可读的没法加碰撞，也继续隐藏。返回恢复的块数。
    /// </summary>
    private int RestoreCampRoad()
    {
        // Shows vanilla camp terrain again only where it leads forward and does not pass through
        // an island; returns how many pieces were restored.
        var camp = info.campRoot.transform;
        var C = plan.C; var f = plan.f;
        var throne = plan.Get(plan.route[plan.route.Count - 1]);

        // Distance along forward f from C to the far face of the bounds. Example: f=(1,0,0),
        // centre 10 m behind C and half-width 8 gives -2, which is under 4, so the piece stays
        // hidden.
        float Along(Bounds p) => (p.center.x - C.x) * f.x + (p.center.z - C.z) * f.z +
            Mathf.Abs(f.x) * p.extents.x + Mathf.Abs(f.z) * p.extents.z;

        // 在每座浮岛（海滩和王座岛除外）顶面上方打一格竖直射线，打到这块地形且落在岛的高度段内 = 会穿过浮岛
        bool CutsIsland(Collider col, Bounds q)
        {
            foreach (var s in plan.islands)
            {
                // Beach and throne islands are allowed to touch restored terrain.
                if (s.kind == IslandKind.Shore || s.id == throne.id) continue;
                var reach = Mathf.Max(s.radius, 2f) + 1f;
                // Cheap rejection when the island's disc plus 1 m does not overlap the piece's
                // footprint.
                if (s.top.x + reach < q.min.x || s.top.x - reach > q.max.x ||
                    s.top.z + reach < q.min.z || s.top.z - reach > q.max.z) continue;
                float bandLo = s.MoveLo - 1f, bandHi = s.MoveHi + 2.5f;
                if (bandHi < q.min.y || bandLo > q.max.y) continue;
                // A 7×7 grid spaced radius/3 apart; points outside the disc are skipped.
                for (int a = -3; a <= 3; a++)
                    for (int b = -3; b <= 3; b++)
                    {
                        var o = new Vector3(s.top.x + a / 3f * s.radius, bandHi + 1f, s.top.z + b / 3f * s.radius);
                        if (new Vector2(o.x - s.top.x, o.z - s.top.z).magnitude > s.radius) continue;
                        // The ray starts 1 m above the band top and is just long enough to reach
                        // the band bottom, so any hit at or above bandLo means the terrain cuts the
                        // island.
                        if (col.Raycast(new Ray(o, Vector3.down), out var rh, bandHi - bandLo + 1f) && rh.point.y >= bandLo) return true;
                    }
            }
            return false;
        }

        int ok = 0, cut = 0, unreadable = 0, skipped = 0;
        var unreadableList = new List<Renderer>();
        foreach (var renderer in info.campHidden)
        {
            // Only renderers hidden by HideOriginal (disabled), not particles, and in active
            // objects.
            if (renderer == null || renderer.enabled || renderer is ParticleSystemRenderer || !renderer.gameObject.activeInHierarchy) continue;
            var mf = renderer.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) continue;
            var b = SceneScan.MeshBounds(renderer.gameObject);
            // Pieces with a bounds diagonal under 30 m stay hidden.
            if (b.size.magnitude < 30f) continue;          // 太小的不管
            if (Along(b) < 4f) { skipped++; continue; }    // 在营火背后的海滩一侧

            // A MeshCollider cannot be built from an unreadable mesh, so these stay hidden and are
            // only logged.
            if (!mf.sharedMesh.isReadable)
            {
                unreadable++;
                unreadableList.Add(renderer);
                continue;
            }

            // Collider and terrain layer are added first so CutsIsland can raycast against this
            // piece.
            var col = renderer.gameObject.AddComponent<MeshCollider>();
            col.sharedMesh = mf.sharedMesh;
            int prevLayer = renderer.gameObject.layer;
            renderer.gameObject.layer = info.terrainLayer;
            // The new collider must be synced before Raycast can hit it.
            Physics.SyncTransforms();

            // A piece that cuts an island loses its collider and gets its old layer back, so it is
            // left exactly as before.
            if (CutsIsland(col, b))
            {
                UnityEngine.Object.DestroyImmediate(col);
                renderer.gameObject.layer = prevLayer;
                cut++;
                continue;
            }
            // Re-enabling the renderer is what makes the piece visible again; its collider stays.
            renderer.enabled = true;
            ok++;
        }

        foreach (var r in unreadableList)
            Log.Info(Cat, $"营火地形 {SceneScan.Path(r.transform)} 模型不可读，没法单独加碰撞，继续隐藏");
        Physics.SyncTransforms();
        Log.Info(Cat, $"营火通往第二关的原版地形: 恢复 {ok} 块（会穿过浮岛的 {cut} 块不恢复，在海滩一侧的 {skipped} 块继续隐藏，模型不可读 {unreadable} 块）");
        return ok;
    }

    /// <summary>
    /// 从王座岛边缘修一条石阶下到第二关的地面。第二关还没加载或暂时找不到落脚点时返回 false（稍后再试），
    /// 修好或者根本没法修时返回 true。
    /// </summary>
    private bool TryBuildTrail()
    {
        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        // Without a second segment there is nothing to connect to, so this returns true and stops
        // the retries.
        var segs = info.map != null ? info.map.segments : null;
        if (segs == null || segs.Length < 2 || segs[1].segmentParent == null)
        {
            Log.Warn(Cat, "找不到第二关的分段，不修路");
            return true;
        }
        var nextGo = segs[1].segmentParent;
        // An inactive second segment means it has not loaded; false asks Update to try again.
        if (!nextGo.activeInHierarchy)
        {
            if (_trailTries == 0) Log.Info(Cat, "第二关还没加载，稍后再修路");
            return false;
        }
        var nextT = nextGo.transform;
        var throne = plan.Get(plan.route[plan.route.Count - 1]);
        // Without the throne's collider no edge can be found; true stops the retries.
        if (!builder.Islands.TryGetValue(throne.id, out var tIsl) || tIsl == null || tIsl.col == null)
        {
            Log.Warn(Cat, "找不到王座岛，不修路");
            return true;
        }
        Physics.SyncTransforms();
        var C = plan.C;
        var dir = plan.f;
        var nextBounds = SceneScan.CombinedBounds(nextGo, false);
        // Horizontal vector from C to the centre of the second segment.
        var toNext = Flat(nextBounds.center - C);
        if (toNext.sqrMagnitude > 1f)
        {
            // Blends the direction to the next segment with forward. Example: f=(0,0,1) and next
            // segment due +x give a heading at 45°. If the two nearly cancel, f is used as is.
            var mixed = toNext.normalized + plan.f;
            if (mixed.sqrMagnitude > 0.05f) dir = mixed.normalized;
        }

        // 第二关里最高的、朝上的、看得见的地面，头顶还要有空
        bool NextGround(Vector3 xz, out Vector3 at)
        {
            at = Vector3.zero;
            var hits = Physics.RaycastAll(new Vector3(xz.x, C.y + 45f, xz.z), Vector3.down, 170f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
            float topY = float.NegativeInfinity;
            Collider top = null;
            Vector3 normal = Vector3.up;
            foreach (var h in hits)
            {
                if (h.collider == null || h.collider.transform.IsChildOf(_root) || !(h.point.y > topY)) continue;
                topY = h.point.y;
                top = h.collider;
                normal = h.normal;
                at = h.point;
            }
            // If the highest surface is not part of the next segment, such as something floating
            // above it, the spot is rejected.
            if (top == null || !top.transform.IsChildOf(nextT) || normal.y < 0.65f) return false;
            bool visible = top is TerrainCollider || top.GetComponent<Renderer>() != null || top.GetComponentInParent<LODGroup>() != null ||
                           (top.transform.parent != null && top.transform.parent.GetComponent<Renderer>() != null);
            if (!visible) return false;
            // Headroom: nothing between 0.65 m and 2.35 m above the spot.
            return !Physics.CheckCapsule(at + Vector3.up * 1f, at + Vector3.up * 2f, 0.35f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
        }

        // 王座岛顶面上平坦的一点
        bool ThroneEdge(Vector3 xz, out Vector3 at)
        {
            at = Vector3.zero;
            var ray = new Ray(new Vector3(xz.x, throne.top.y + 25f, xz.z), Vector3.down);
            // Raycasts only the throne's own collider and needs a normal with y of at least 0.7.
            if (!tIsl.col.Raycast(ray, out var hit, 60f) || hit.normal.y < 0.7f) return false;
            at = hit.point;
            return true;
        }

        // 路上除了王座岛和装饰，不能有我们建的别的东西
        bool PathClear(Vector3 a, Vector3 b)
        {
            foreach (var c in Physics.OverlapCapsule(a + Vector3.up * 1.6f, b + Vector3.up * 1.6f, 1.4f, ~0, QueryTriggerInteraction.Ignore))
            {
                // Our own objects block the path, except the throne and decor; BuildStairs removes
                // the decor afterwards.
                if (c == null || !c.transform.IsChildOf(_root) || c.transform.IsChildOf(tIsl.transform) || DecorRoot(c.transform) != null) continue;
                return false;
            }
            return true;
        }

        bool found = false;
        float best = float.MaxValue;
        Vector3 bestFrom = Vector3.zero, bestTo = Vector3.zero;
        float bestAng = 0f;
        // 21 headings, from -80° to +80° in 8° steps around dir.
        for (float ang = -80f; ang <= 80.1f; ang += 8f)
        {
            var d = Quaternion.Euler(0f, ang, 0f) * dir;
            var from = Vector3.zero;
            bool edge = false;
            // Walks inward 1 m at a time from 2 m past the radius, so the first hit is the
            // outermost flat point on that heading; it is then pulled 0.5 m inward.
            for (float r = throne.radius + 2f; r >= 8f; r--)
            {
                if (ThroneEdge(C + d * r, out from))
                {
                    edge = true;
                    from -= d * 0.5f;
                    break;
                }
            }
            if (!edge) continue;

            float r0 = Flat(from - C).magnitude;
            // Looks outward every 3 m up to 110 m for the nearest ground that beats the best cost
            // with a clear path.
            for (float r = r0 + 3f; r <= r0 + 110f; r += 3f)
            {
                if (!NextGround(C + d * r, out var to)) continue;
                float horiz = Flat(to - from).magnitude;
                float drop = Mathf.Abs(from.y - to.y);
                if (horiz < 1f) continue;
                // Cost is horizontal length, plus a penalty when 1.3×drop exceeds it, plus 0.12
                // per degree. Example: horiz 20, drop 30, angle 16 gives 20+(39-20)×3+1.92 =
                // 78.92.
                float cost = horiz + Mathf.Max(0f, drop * 1.3f - horiz) * 3f + Mathf.Abs(ang) * 0.12f;
                // Drops steeper than 1.6 times the run cost 200 more, so they win only when
                // nothing better exists.
                if (drop > horiz * 1.6f) cost += 200f;
                if (cost >= best || !PathClear(from, to)) continue;
                best = cost;
                bestFrom = from;
                bestTo = to;
                bestAng = ang;
                found = true;
                // On a heading, the first accepted point ends the search; farther points on it are
                // not tried.
                break;
            }
        }

        if (!found)
        {
            // Logs every 20th failed try; the retries themselves keep going.
            if (_trailTries % 20 == 0) Log.Warn(Cat, "王座岛前方找不到第二关能落脚的地面，稍后再试");
            return false;
        }
        BuildStairs(bestFrom, bestTo);
        Log.Info(Cat, $"通往第二关的路: 从王座岛边 {Log.V(bestFrom)} 到第二关地面 {Log.V(bestTo)}，水平 {Flat(bestTo - bestFrom).magnitude:F1}m，高差 {bestFrom.y - bestTo.y:F1}m，方向偏 {bestAng:F0}°");
        return true;
    }

    /// <summary>从 from 到 to 摆一串方块台阶（顶台 + 台阶 + 落脚台），再清掉路上挡着的装饰。</summary>
    private void BuildStairs(Vector3 from, Vector3 to)
    {
        var root = new GameObject("SKI_TrailToNext").transform;
        root.SetParent(_root, false);
        var flat = new Vector3(to.x - from.x, 0f, to.z - from.z);
        float len = flat.magnitude;
        // len is at least 1 m, because the search rejects runs under 1 m, so the division is
        // defined.
        var dir = flat / len;
        float drop = from.y - to.y;
        // Enough steps that none rises more than 0.3 m or runs more than 1.4 m, at least two.
        // Example: drop 6, length 10 gives max(20, 8) = 20 steps, each 0.5 m long and 0.3 m down.
        int steps = Mathf.Max(2, Mathf.Max(Mathf.CeilToInt(Mathf.Abs(drop) / 0.3f), Mathf.CeilToInt(len / 1.4f)));
        float run = len / steps;
        float rise = drop / steps;
        var rot = Quaternion.LookRotation(dir, Vector3.up);
        var mat = info.rockMat != null ? info.rockMat : info.topMat;
        int layer = info.terrainLayer;

        // Blocks are placed by their top centre, so the walking surface lies exactly on the
        // planned heights.
        GameObject Block(string name, Vector3 topCenter, Vector3 size)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.layer = layer;
            go.transform.SetParent(root, false);
            go.transform.SetPositionAndRotation(topCenter - Vector3.up * (size.y * 0.5f), rot);
            go.transform.localScale = size;
            var mr = go.GetComponent<MeshRenderer>();
            if (mr != null && mat != null) mr.sharedMaterial = mat;
            return go;
        }

        // Top platform set 1.2 m back onto the throne, so the stairs start on solid ground.
        Block("Top", from + Vector3.up * 0.02f - dir * 1.2f, new Vector3(3.8f, 1.2f, 3f));
        // Each block is about twice the rise plus 0.6 m tall, clamped to 0.7..2.5 m, so it reaches
        // below the next step and leaves no gaps. A 0.3 m rise gives 1.2 m.
        float stepH = Mathf.Clamp(Mathf.Abs(rise) * 2f + 0.6f, 0.7f, 2.5f);
        for (int n = 0; n < steps; n++)
        {
            var p = from + dir * (run * (n + 0.5f));
            // Step n's top lies n+1 rises below the start, so the last step ends level with the
            // target ground.
            p.y = from.y - rise * (n + 1);
            Block("Step", p, new Vector3(3.4f, stepH, run + 0.3f));
        }
        // Landing platform reaches 1.2 m past the target onto the next segment.
        Block("Landing", to + Vector3.up * 0.05f + dir * 1.2f, new Vector3(4.5f, 1.2f, 3.4f));
        Physics.SyncTransforms();

        var blocking = new HashSet<Transform>();
        // A 2.2 m capsule from 3 m behind the start to the landing; decor groups inside it are
        // destroyed.
        foreach (var c in Physics.OverlapCapsule(from - dir * 3f + Vector3.up * 1.6f, to + Vector3.up * 1.6f, 2.2f, ~0, QueryTriggerInteraction.Ignore))
        {
            if (c == null || !c.transform.IsChildOf(_root)) continue;
            var dr = DecorRoot(c.transform);
            if (dr != null) blocking.Add(dr);
        }
        foreach (var t in blocking) if (t != null) UnityEngine.Object.DestroyImmediate(t.gameObject);
        if (blocking.Count > 0)
        {
            Physics.SyncTransforms();
            Log.Info(Cat, $"路上挡着的装饰清掉 {blocking.Count} 件");
        }
    }

    /// <summary>远景巨岛/瀑布/巨型拱门/高塔先隐藏，过 6 秒再一帧一个地显示（安全模式下一直隐藏）。</summary>
    private void StageScenery()
    {
        var list = new List<GameObject>();
        try
        {
            // Only direct children of the root are hidden here; waterfall particles are gathered
            // from the whole tree next.
            foreach (Transform c in _root)
            {
                string n = c.name;
                if (n.StartsWith("SKI_Giant") || n.StartsWith("SKI_Waterfall") || n.StartsWith("SKI_BigArch") || n.StartsWith("SKI_BigTower") || n == "Chunk")
                    list.Add(c.gameObject);
            }
            foreach (var ps in _root.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps.gameObject.name.StartsWith("SKI_Waterfall") && !list.Contains(ps.gameObject))
                    list.Add(ps.gameObject);
            }
            foreach (var go in list) go.SetActive(false);
        }
        catch (Exception ex) { Log.Warn(Cat, $"隐藏远景出错: {ex.Message}"); }

        // In SafeMode the scenery never reappears.
        if (CrashGuard.SafeMode)
        {
            Log.Warn(Cat, $"安全模式：远景巨岛/瀑布 {list.Count} 个保持隐藏");
            return;
        }
        StartCoroutine(ShowSceneryLater(list));
    }

    private IEnumerator ShowSceneryLater(List<GameObject> list)
    {
        // Realtime wait, then one object per frame to spread the activation cost.
        yield return new WaitForSecondsRealtime(6f);
        int n = 0;
        foreach (var go in list)
        {
            if (go == null) continue;
            // Stops when the player has moved on and the islands were hidden, so nothing reappears
            // after the segment cleanup.
            if (_islandsHidden) break;
            go.SetActive(true);
            n++;
            yield return null;
        }
        Log.Info(Cat, $"远景巨岛/瀑布已逐个显示: {n} 个");
        if (!_islandsHidden)
        {
            // Clouds are built only after the scenery is shown, and never once the islands are
            // hidden.
            try { builder.BuildClouds(); }
            catch (Exception ex) { Log.Warn(Cat, $"云海失败（不影响玩法）: {ex.Message}"); }
        }
    }

    /// <summary>建图后几次检查：出生点、卡在地下的玩家、埋进地里的箱子/物品；之后两分钟内每 2 秒再查玩家。</summary>
    private IEnumerator UnburyLoop()
    {
        // Spawn points are checked once, right away.
        try { LiftSpawnPoints(); }
        catch (Exception ex) { Log.Warn(Cat, $"检查出生点出错: {ex.Message}"); }

        float t0 = Time.time;
        // The delays add up, so checks run about 1, 3, 6, 15 and 40 s after start.
        foreach (float delay in new[] { 1f, 2f, 3f, 9f, 25f })
        {
            yield return new WaitForSeconds(delay);
            // Stops if the build was undone or the root destroyed meanwhile.
            if (!built || _root == null) yield break;
            try { RescueLocalPlayer(); }
            catch (Exception ex) { Log.Warn(Cat, $"检查玩家是否卡在地下出错: {ex.Message}"); }
            try { Unbury(); }
            catch (Exception ex) { Log.Warn(Cat, $"抬出埋地物品出错: {ex.Message}"); }
        }
        // After those, only the player check repeats every 2 s until 120 s after the start.
        while (Time.time - t0 < 120f && built && _root != null)
        {
            yield return new WaitForSeconds(2f);
            try { RescueLocalPlayer(); } catch { }
        }
    }

    /// <summary>p 正下方（minY..maxY 之间）我们建的最高地面；shoreOnly 时只认海滩。找不到返回 NaN。</summary>
    private float OurSurface(Vector3 p, float minY, float maxY, bool shoreOnly = false)
    {
        // Casts down from 0.5 m above maxY far enough to reach minY and keeps the highest hit on
        // our own colliders.
        var hits = Physics.RaycastAll(new Vector3(p.x, maxY + 0.5f, p.z), Vector3.down, maxY - minY + 0.5f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
        float best = float.NaN;
        foreach (var h in hits)
        {
            if (!h.collider.transform.IsChildOf(_root)) continue;
            if (shoreOnly)
            {
                var isl = h.collider.GetComponentInParent<SkyIsland>();
                if (isl == null || isl.spec.kind != IslandKind.Shore) continue;
            }
            if (float.IsNaN(best) || h.point.y > best) best = h.point.y;
        }
        return best;
    }

    private void LiftSpawnPoints()
    {
        int lifted = 0;
        foreach (var sp in FindObjectsByType<SpawnPoint>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            var p = sp.transform.position;
            // Looks for our ground from 0.3 m below to 8 m above the spawn point.
            float y = OurSurface(p, p.y - 0.3f, p.y + 8f);
            // A point is moved only if our surface is at or above it; then it goes to 0.4 m above
            // that surface. Example: spawn at y=10 under ground at 11.5 ends at 11.9.
            if (float.IsNaN(y) || y < p.y - 0.05f) continue;
            sp.transform.position = new Vector3(p.x, y + 0.4f, p.z);
            lifted++;
            Log.Info(Cat, $"出生点 {sp.index} 在地面下面，抬高 {y + 0.4f - p.y:F2}m");
        }
        Log.Info(Cat, $"检查出生点: 抬高 {lifted} 个");
    }

    private void RescueLocalPlayer()
    {
        var ch = Character.localCharacter;
        if (ch == null || ch.data == null || ch.data.dead) return;
        var c = ch.Center;
        // Only near the beach spawn (70 m), where the player may start inside beach geometry.
        if (new Vector2(c.x - info.spawnCenter.x, c.z - info.spawnCenter.z).magnitude > 70f) return;
        // Any beach surface found from 0.15 m to 8 m above the body centre means the player is
        // buried under it.
        float y = OurSurface(c, c.y + 0.15f, c.y + 8f, true);
        if (float.IsNaN(y)) return;
        var to = new Vector3(c.x, y + 1.2f, c.z);
        Log.Warn(Cat, $"玩家在地面下面（身体 Y={c.y:F2}，地面 Y={y:F2}），传送到地面上 {Log.V(to)}");
        // Warp goes through an RPC to all clients so everyone sees the same position.
        ch.photonView.RPC("WarpPlayerRPC", RpcTarget.All, to, false);
    }

    private void Unbury()
    {
        int bags = 0, items = 0;
        foreach (var lug in FindObjectsByType<Luggage>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (lug == null) continue;
            var b = SceneScan.MeshBounds(lug.gameObject);
            // _lifted.Add comes last, so an object is recorded only once it is found buried, and
            // each one is lifted at most once.
            if (b.size.sqrMagnitude < 0.01f || !BuriedDepth(b, out float up) || !_lifted.Add(lug.GetInstanceID())) continue;
            lug.transform.position += Vector3.up * up;
            bags++;
            if (bags <= 20) Log.Info(Cat, $"箱子埋进地里，抬高 {up:F2}m: {SceneScan.Path(lug.transform)}");
        }
        foreach (var item in FindObjectsByType<Item>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            // Only items lying on the ground; held or stored items are skipped.
            if (item == null || item.itemState != ItemState.Ground) continue;
            var view = item.photonView;
            // In a room, items are moved only by their owner, or by the master for room objects,
            // to avoid fighting over network state.
            if (view != null && PhotonNetwork.InRoom && !view.IsMine && !(view.IsRoomView && PhotonNetwork.IsMasterClient)) continue;
            var b = SceneScan.MeshBounds(item.gameObject);
            if (b.size.sqrMagnitude < 0.0001f || !BuriedDepth(b, out float up) || !_lifted.Add(item.GetInstanceID())) continue;
            var pos = item.transform.position + Vector3.up * up;
            item.transform.position = pos;
            // The rigidbody is moved too and a non-kinematic one stopped, so physics does not pull
            // the item back.
            if (item.rig != null)
            {
                item.rig.position = pos;
                if (!item.rig.isKinematic) item.rig.linearVelocity = Vector3.zero;
            }
            // Asks for extra sync frames so other clients take the new position.
            try { item.ForceSyncForFrames(10); } catch { }
            items++;
            if (items <= 20) Log.Info(Cat, $"物品埋进地里，抬高 {up:F2}m: {item.gameObject.name}");
        }
        Physics.SyncTransforms();
        Log.Info(Cat, $"检查埋地物品: 抬出箱子 {bags} 个，物品 {items} 个");
    }

    /// <summary>p 正下方浮岛（海滩除外）自身碰撞体的最高点；找不到返回 NaN。</summary>
    internal static float IslandTopAt(Vector3 p, float minY, float maxY)
    {
        var hits = Physics.RaycastAll(new Vector3(p.x, maxY + 0.5f, p.z), Vector3.down, maxY - minY + 0.5f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
        float best = float.NaN;
        foreach (var h in hits)
        {
            // Uses the SkyIsland on the collider's own object and requires that collider to be the
            // island's main one, so only island bodies count, never child decor or the beach.
            var isl = h.collider.GetComponent<SkyIsland>();
            if (isl == null || isl.col != h.collider || isl.spec.kind == IslandKind.Shore) continue;
            if (float.IsNaN(best) || h.point.y > best) best = h.point.y;
        }
        return best;
    }

    /// <summary>包围盒中心和四角都被浮岛地面盖住时，算出要抬高多少才能露出来。</summary>
    internal static bool BuriedDepth(Bounds b, out float up)
    {
        up = 0f;
        // Search window from 0.5 m below the bounds to 1.5 m above them.
        float lo = b.min.y - 0.5f;
        float hi = b.max.y + 1.5f;
        float top = IslandTopAt(b.center, lo, hi);
        // Buried only if an island surface at the centre is at least 0.1 m above the bottom of the
        // bounds.
        if (float.IsNaN(top) || top < b.min.y + 0.1f) return false;
        // The four corners, at 60% of the extents, must also be covered; one open corner means not
        // buried.
        var e = new Vector3(b.extents.x * 0.6f, 0f, b.extents.z * 0.6f);
        foreach (var o in new[] { new Vector3(e.x, 0f, e.z), new Vector3(-e.x, 0f, e.z), new Vector3(e.x, 0f, -e.z), new Vector3(-e.x, 0f, -e.z) })
        {
            float y = IslandTopAt(b.center + o, lo, hi);
            if (float.IsNaN(y) || y < b.min.y + 0.03f) return false;
            top = Mathf.Max(top, y);
        }
        // Lift so the bottom sits 0.03 m above the highest sampled top. Example: bottom 5.0 with
        // tops 5.4 and 5.6 gives 0.63 m.
        up = top - b.min.y + 0.03f;
        return up > 0.08f;
    }

    private void Validate()
    {
        // Casts from 6 m above each point down 40 m against terrain and logs what is hit or that
        // nothing is.
        void Probe(string label, Vector3 p)
        {
            if (Physics.Raycast(p + Vector3.up * 6f, Vector3.down, out var hit, 40f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
            {
                Log.Info(Cat, $"校验 {label}: 脚下是 {SceneScan.Path(hit.collider.transform)}，地面 Y={hit.point.y:F2}（期望 ≈ {p.y:F2}）");
                return;
            }
            Log.Error(Cat, $"校验 {label}: 脚下什么都没有！玩家会掉下去。位置 {Log.V(p)}");
        }

        Probe("出生点", new Vector3(info.spawnCenter.x, info.spawnGroundY, info.spawnCenter.z));
        // Only the first four spawn points are checked.
        foreach (var sp in FindObjectsByType<SpawnPoint>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Take(4))
            Probe("出生点 " + sp.index, sp.transform.position);
        Probe("营火", new Vector3(info.campPos.x, info.campGroundY, info.campPos.z));
        // Skips route index 0 and the last index (the beach and the throne).
        for (int i = 1; i < plan.route.Count - 1; i++)
            Probe("主岛 " + i, plan.Get(plan.route[i]).top);
    }

    private string FindVinePrefab()
    {
        try
        {
            // Includes loaded assets, so the prefab is found even when no vine shooter is in the
            // scene.
            foreach (var vs in Resources.FindObjectsOfTypeAll<VineShooter>())
            {
                if (vs == null || vs.vinePrefab == null || vs.vinePrefab.GetComponent<JungleVine>() == null) continue;
                Log.Info(Cat, $"藤蔓预制体: {vs.vinePrefab.name}（来自道具 {vs.gameObject.name}）");
                // The prefab name is returned because PhotonNetwork instantiates by name.
                return vs.vinePrefab.name;
            }
        }
        catch (Exception ex) { Log.Warn(Cat, $"查找藤蔓预制体出错: {ex.Message}"); }
        Log.Warn(Cat, "找不到可联机生成的藤蔓预制体，所有藤蔓改成可攀爬的石梁");
        return null;
    }

    /// <summary>补给角色 → 道具预制体名；同一角色优先用名字里不带 "anti" 的。</summary>
    private Dictionary<string, string> FindItemPrefabs()
    {
        var map = new Dictionary<string, string>();
        var names = new List<string>();
        foreach (var it in Resources.FindObjectsOfTypeAll<Item>())
        {
            // Scene instances are skipped; only prefab assets (whose scene is not valid) are kept.
            if (it == null || it.gameObject.scene.IsValid()) continue;

            void Try(string role, Type t)
            {
                if (it.GetComponent(t) == null) return;
                string name = it.gameObject.name;
                bool anti = name.IndexOf("anti", StringComparison.OrdinalIgnoreCase) >= 0;
                // The first match sets the role; a later match replaces it only when the current
                // name contains "anti" and the new one does not.
                if (!map.TryGetValue(role, out var cur) || (cur.IndexOf("anti", StringComparison.OrdinalIgnoreCase) >= 0 && !anti))
                    map[role] = name;
            }

            names.Add(it.gameObject.name);
            Try("rope", typeof(RopeSpool));
            Try("vineshooter", typeof(VineShooter));
            Try("piton", typeof(ClimbingSpikeComponent));
            Try("beehive", typeof(Beehive));
            // The type is looked up by name at runtime; the "ropeshooter" role is only added when
            // the lookup succeeds.
            var ropeShooter = Type.GetType("RopeShooter, Assembly-CSharp");
            if (ropeShooter != null) Try("ropeshooter", ropeShooter);
        }
        Log.Info(Cat, $"道具预制体共 {names.Count} 个: {string.Join(", ", names.OrderBy(n => n).Take(200))}");
        Log.Info(Cat, "补给对应: " + string.Join("，", map.Select(kv => kv.Key + "→" + kv.Value)));
        return map;
    }

    /// <summary>房主生成联机物体：藤蔓、绳子、道具/蜂巢、额外食物，然后清理两次悬空物品。</summary>
    private IEnumerator MasterSpawn()
    {
        // Flagged at once so Update does not start another copy while this one waits.
        _masterSpawned = true;
        VinesSnapped = 0;
        VinesLoose = 0;
        float wait = 0f;
        // Waits up to 60 s for a local character in a room, then 4 s more.
        while ((Character.localCharacter == null || !PhotonNetwork.InRoom) && wait < 60f)
        {
            wait += 0.5f;
            yield return new WaitForSeconds(0.5f);
        }
        yield return new WaitForSeconds(4f);
        if (!PhotonNetwork.InRoom)
        {
            Log.Warn(Cat, "不在房间里，无法生成联机物体（藤蔓/蜂巢/补给）");
            yield break;
        }

        // 前任房主已经生成过本局藤蔓的话就不再重复
        int existing = 0;
        // Vines tagged {"SKI", id, seed} by SpawnVine with this seed show that a former master
        // already spawned them, so a new master after migration skips everything.
        foreach (var jv in FindObjectsByType<JungleVine>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            var data = jv.photonView != null ? jv.photonView.InstantiationData : null;
            if (data != null && data.Length >= 3 && data[0] as string == "SKI" && data[2] is int s && s == plan.seed)
                existing++;
        }
        if (existing > 0)
        {
            Log.Info(Cat, $"场景里已经有 {existing} 条本局藤蔓（前任房主生成的），我接手后不再重复生成");
            yield break;
        }

        Log.Info(Cat, "开始生成联机物体（只有房主做）…");
        int vOk = 0;
        if (_vinePrefab != null)
        {
            foreach (var v in plan.vines)
            {
                if (SpawnVine(v)) vOk++;
                // Yields a frame on every third success to spread the cost.
                if (vOk % 3 == 0) yield return null;
            }
            Log.Info(Cat, $"藤蔓生成 {vOk}/{plan.vines.Count}");
        }

        yield return StartCoroutine(SpawnRopes());

        var prefabByRole = FindItemPrefabs();
        int iOk = 0;
        foreach (var spec in plan.items)
        {
            string role = spec.role;
            if (!prefabByRole.TryGetValue(role, out var prefab))
            {
                // A missing beehive is skipped. Any other missing role falls back to the rope
                // prefab, or else to the first role that is not beehive.
                string alt = role == "beehive" ? null : prefabByRole.ContainsKey("rope") ? "rope" : prefabByRole.Keys.FirstOrDefault(k => k != "beehive");
                if (alt == null || !prefabByRole.TryGetValue(alt, out prefab))
                {
                    Log.Warn(Cat, $"没有 {role} 道具，跳过");
                    continue;
                }
            }
            try
            {
                var pos = spec.pos;
                // Snaps to the first hit from 4 m above down 30 m, then lifts 0.2 m (0.35 for
                // hives).
                if (Physics.Raycast(spec.pos + Vector3.up * 4f, Vector3.down, out var hit, 30f, ~0, QueryTriggerInteraction.Ignore))
                    pos = hit.point + Vector3.up * (role == "beehive" ? 0.35f : 0.2f);
                // The rotation comes from the spawn x, so it is the same on every run of this
                // seed.
                if (PhotonNetwork.InstantiateItemRoom(prefab, pos, Quaternion.Euler(0f, spec.pos.x * 37f % 360f, 0f), true) != null)
                {
                    iOk++;
                    Log.Debug(Cat, $"生成 {role}({prefab}) 于 {Log.V(pos)}");
                }
            }
            catch (Exception ex) { Log.Warn(Cat, $"生成 {prefab} 失败: {ex.Message}"); }
            yield return null;
        }
        Log.Info(Cat, $"道具/蜂巢生成 {iOk}/{plan.items.Count}");

        yield return StartCoroutine(Props.SpawnExtraFood(plan, plan.g.ExtraFood));
        yield return new WaitForSeconds(4f);
        // Floating items are cleared 4 s and again 19 s after spawning, to catch items that settle
        // late.
        CleanupFloatingItems("第一次");
        yield return new WaitForSeconds(15f);
        CleanupFloatingItems("第二次");
    }

    /// <summary>把锁链两头挪到地面上；附近实在没有地面的一头垫一块石台。</summary>
    private void GroundVines()
    {
        VinesSnapped = 0;
        VinesLoose = 0;
        int pads = 0;
        foreach (var v in plan.vines)
        {
            // from is snapped first and to is snapped against the new from, so each end searches
            // away from the other's final spot.
            v.from = SnapVineEnd(v.from, v.to, out bool movedFrom, out bool okFrom);
            v.to = SnapVineEnd(v.to, v.from, out bool movedTo, out bool okTo);
            if (movedFrom || movedTo) VinesSnapped++;
            // An end with no ground within the search gets a stone pad from builder.ChainPad.
            if (!okFrom) { builder.ChainPad(v.from); pads++; }
            if (!okTo) { builder.ChainPad(v.to); pads++; }
            if (!okFrom || !okTo)
            {
                VinesLoose++;
                Log.Info(Cat, $"锁链 #{v.id}（{v.note}）有一头附近没有地面，垫了一块石台: {Log.V(!okFrom ? v.from : v.to)}");
            }
        }
        Physics.SyncTransforms();
        Log.Info(Cat, $"锁链端点: {plan.vines.Count} 条里挪到地面上的 {VinesSnapped} 条，垫石台的 {VinesLoose} 条（石台 {pads} 块）");
    }

    /// <summary>用绳索枪的锚点预制体把天顶的绳子挂好（只有房主做）。</summary>
    private IEnumerator SpawnRopes()
    {
        if (plan.ropes.Count == 0) yield break;

        string prefab = null;
        // The first loaded RopeShooter with an anchor-with-rope prefab gives the prefab name.
        foreach (var rs in Resources.FindObjectsOfTypeAll<RopeShooter>())
        {
            if (rs != null && rs.ropeAnchorWithRopePref != null)
            {
                prefab = rs.ropeAnchorWithRopePref.name;
                break;
            }
        }
        if (prefab == null)
        {
            Log.Warn(Cat, "绳子: 找不到绳索枪的锚点预制体，天顶绳子没法放");
            yield break;
        }

        int ok = 0;
        foreach (var rope in plan.ropes)
        {
            try
            {
                var at = rope.anchor;
                // Searches from 4 m above to 5 m below the planned anchor; if nothing is found,
                // the planned point is kept.
                if (GroundUnder(at, 4f, 5f, out var ground)) at = ground;
                else Log.Info(Cat, $"绳子 #{rope.id}: 锚点下面没找到地面 {Log.V(at)}");
                // The anchor faces down, tilted outward by 0.3, so the rope hangs away from the
                // wall.
                var rot = ExtQuaternion.FromUpAndRightPrioUp((Vector3.down + rope.outward * 0.3f).normalized, Vector3.up);
                var go = PhotonNetwork.InstantiateRoomObject(prefab, at + Vector3.up * 0.5f, rot, 0, null);
                var proj = go != null ? go.GetComponent<RopeAnchorProjectile>() : null;
                if (proj == null)
                {
                    Log.Warn(Cat, $"绳子 #{rope.id}: 锚点预制体不对");
                    continue;
                }
                // Buffered to all clients, so late joiners also receive the shot that lays out the
                // rope.
                proj.photonView.RPC("GetShot", RpcTarget.AllBuffered, at, 0.05f, rope.segments, rope.outward);
                ok++;
                Log.Info(Cat, $"绳子 #{rope.id}: 挂在 {Log.V(at)}，{rope.segments:F0} 段（约 {Rope.GetLengthInMeters(rope.segments):F0}m）");
            }
            catch (Exception ex) { Log.Warn(Cat, $"绳子 #{rope.id} 失败: {ex.Message}"); }
            // Ropes are 0.4 s apart to spread the network load.
            yield return new WaitForSeconds(0.4f);
        }
        Log.Info(Cat, $"天顶↔营火 绳子放好 {ok}/{plan.ropes.Count} 根");
    }

    /// <summary>p 附近（上 up、下 down 范围内）最接近 p 下方 0.6m 的朝上静态地面。</summary>
    private static bool GroundUnder(Vector3 p, float up, float down, out Vector3 at)
    {
        at = p;
        // Casts from up+4 m above p far enough to reach down m below it.
        var hits = Physics.RaycastAll(p + Vector3.up * (up + 4f), Vector3.down, up + 4f + down, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
        float best = float.PositiveInfinity;
        foreach (var h in hits)
        {
            // Skips steep faces (normal y under 0.35) and moving non-kinematic bodies.
            if (h.normal.y < 0.35f) continue;
            var rb = h.collider.attachedRigidbody;
            if (rb != null && !rb.isKinematic) continue;
            if (h.point.y > p.y + up) continue;
            // Picks the hit closest to 0.6 m below p. Example: p.y=10 with hits at 13 and 8 gives
            // distances 3.6 and 1.4, so 8 wins.
            float d = Mathf.Abs(h.point.y - (p.y - 0.6f));
            if (d < best)
            {
                best = d;
                at = h.point;
            }
        }
        return !float.IsPositiveInfinity(best);
    }

    /// <summary>锁链端点先找正下方的地面，找不到就向外（背离另一头）扇形搜 6m。</summary>
    private static Vector3 SnapVineEnd(Vector3 p, Vector3 other, out bool moved, out bool ok)
    {
        moved = false;
        ok = true;
        // Direct ground first; the end then sits 0.55 m above it and counts as moved only if it
        // shifted over 0.3 m in height.
        if (GroundUnder(p, 1.5f, 2.2f, out var g))
        {
            var snapped = g + Vector3.up * 0.55f;
            moved = Mathf.Abs(snapped.y - p.y) > 0.3f;
            return snapped;
        }
        // Horizontal direction away from the other end; forward if the two ends stack.
        var away = p - other;
        away.y = 0f;
        away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
        for (float dist = 0.5f; dist <= 6.01f; dist += 0.5f)
        {
            for (int i = 0; i < 12; i++)
            {
                // The sequence is 0, -30, +30, -60, +60 … -180 degrees, fanning out from straight
                // away until it points back at the other end.
                float ang = (i % 2 == 0 ? 1 : -1) * ((i + 1) / 2) * 30f;
                var d = Quaternion.Euler(0f, ang, 0f) * away;
                // Tries 0.5 to 6 m in 0.5 m steps, at most 144 probes; the ground must be within 3
                // m of 0.6 m below the old end.
                if (GroundUnder(p + d * dist, 2.5f, 3f, out var at) && Mathf.Abs(at.y - (p.y - 0.6f)) < 3f)
                {
                    moved = true;
                    return at + Vector3.up * 0.55f;
                }
            }
        }
        ok = false;
        return p;
    }

    private bool SpawnVine(VineSpec v)
    {
        try
        {
            // The midpoint is moved by hang; it goes to the build RPC together with both ends.
            var mid = Vector3.Lerp(v.from, v.to, 0.5f);
            mid.y += v.hang;
            // Instantiation data {"SKI", id, seed} is what UpdateVines and MasterSpawn read to
            // match vines to plan entries.
            var go = PhotonNetwork.InstantiateRoomObject(_vinePrefab, v.from, Quaternion.identity, 0, new object[] { "SKI", v.id, plan.seed });
            if (go == null) return false;
            // Buffered RPC, so clients that join later also build the vine shape.
            go.GetComponent<JungleVine>().photonView.RPC("ForceBuildVine_RPC", RpcTarget.AllBuffered, v.from, v.to, v.hang, mid);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn(Cat, $"藤蔓 #{v.id} 生成失败: {ex.Message}");
            return false;
        }
    }

    /// <summary>房主删掉群岛范围内下方 15m 没有地面的悬空物品（海滩出生点附近的不管）。</summary>
    private void CleanupFloatingItems(string label)
    {
        // Only the master destroys network items.
        if (!PhotonNetwork.IsMasterClient) return;
        var area = plan.region;
        area.Expand(40f);
        int removed = 0;
        foreach (var item in Item.ALL_ITEMS.ToList())
        {
            if (item == null || item.itemState != ItemState.Ground) continue;
            // Kinematic items are skipped, since they are held in place on purpose.
            if (item.rig != null && item.rig.isKinematic) continue;
            var p = item.transform.position;
            if (!area.Contains(p)) continue;
            // Items within 55 m horizontally of the beach point and below 20 m above it are never
            // removed.
            if (new Vector2(p.x - plan.S.x, p.z - plan.S.z).magnitude < 55f && p.y < plan.S.y + 20f) continue;
            // An item counts as floating only if nothing is within 15 m below it.
            if (Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, 15f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)) continue;
            if (item.photonView == null) continue;
            try
            {
                PhotonNetwork.Destroy(item.gameObject);
                removed++;
            }
            catch { }
        }
        Log.Info(Cat, $"清理悬空物品（{label}）: {removed} 个");
    }

    /// <summary>收到联机事件（晃动石、吊桥、地刺、抓住藤蔓、蜘蛛、神殿机关）。</summary>
    public void HandleEvent(byte kind, int id, float f, bool fromMe)
    {
        // Events before the build are dropped, since builder is not ready yet.
        if (!built) return;
        switch (kind)
        {
            case EventKind.ShakyTouch:
                if (builder.Shaky.TryGetValue(id, out var shaky)) shaky.OnNetTouch();
                break;
            case EventKind.BridgeTouch:
                if (builder.Bridges.TryGetValue(id, out var bridge)) bridge.OnNetTouch();
                break;
            case EventKind.SpikeTrigger:
                if (builder.Spikes.TryGetValue(id, out var spike)) spike.OnNetTrigger();
                break;
            case EventKind.VineGrab:
                OnVineGrab(id);
                break;
            case EventKind.SpiderDrop:
                // Spider events from this client are ignored; only remote ones trigger the drop
                // here.
                if (!fromMe && builder.Spiders.TryGetValue(id, out var spider))
                    spider.Trigger(spider.transform.position + Vector3.down * 4f, false);
                break;
            case EventKind.TempleHold:
                if (builder.Temples.TryGetValue(id, out var temple)) temple.OnNetHold();
                break;
        }
    }

    private void OnVineGrab(int id)
    {
        // Out-of-range ids are ignored.
        if (id < 0 || id >= plan.vines.Count) return;
        var v = plan.vines[id];
        // Only rot vines start rotting, and only if not already rotting or snapped.
        if (!v.rot || _vineRotStart.ContainsKey(id) || _vineGone.Contains(id)) return;
        _vineRotStart[id] = Time.time;
        Log.Debug(Cat, $"腐朽藤蔓 #{id} 被抓住，{v.rotTime:F1} 秒后断");
    }

    /// <summary>登记本局藤蔓、腐朽藤蔓被抓后晃动并断掉、房主按时重新生成。</summary>
    private void UpdateVines()
    {
        // Rescans at most once a second.
        if (Time.time > _nextVineScan)
        {
            _nextVineScan = Time.time + 1f;
            foreach (var jv in FindObjectsByType<JungleVine>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                var data = jv.photonView != null ? jv.photonView.InstantiationData : null;
                // Only vines tagged by SpawnVine with this seed are tracked.
                if (data == null || data.Length < 3 || data[0] as string != "SKI" || !(data[2] is int s) || s != plan.seed) continue;
                int id = (int)data[1];
                // The same object already registered for this id is skipped.
                if (_vines.TryGetValue(id, out var known) && known == jv) continue;
                // A new object for an id (such as a respawn) clears that id's rot state, so it can
                // rot again.
                _vines[id] = jv;
                _vineGone.Remove(id);
                _vineRotStart.Remove(id);
                _vineTinted.Remove(id);
                // Rot vines get a brown tint as soon as they are registered.
                if (id >= 0 && id < plan.vines.Count && plan.vines[id].rot) Tint(jv, new Color(0.8f, 0.5f, 0.32f));
                if (!_vineMatLogged)
                {
                    _vineMatLogged = true;
                    var rend = jv.GetComponentInChildren<Renderer>();
                    var m = rend != null ? rend.sharedMaterial : null;
                    Log.Info(Cat, $"铁链材质: {m?.name} shader={m?.shader?.name} 溶解={m != null && m.HasProperty("_BreakAmount")} " +
                        $"抖动={m != null && m.HasProperty("_JitterAmount")} 颜色={m != null && (m.HasProperty("_BaseColor") || m.HasProperty("_Color"))}；" +
                        $"组件: {string.Join(",", jv.GetComponents<Component>().Select(x => x.GetType().Name))}");
                }
                Log.Debug(Cat, $"登记藤蔓 #{id}（viewID {jv.photonView.ViewID}）");
            }
        }

        var ch = Character.localCharacter;
        // When the local player grabs a rot vine, rotting starts here and event 4 tells others to
        // run OnVineGrab.
        if (ch != null && ch.data.isVineClimbing && ch.data.heldVine != null)
        {
            foreach (var kv in _vines)
            {
                if (kv.Value != ch.data.heldVine) continue;
                if (plan.vines[kv.Key].rot && !_vineRotStart.ContainsKey(kv.Key) && !_vineGone.Contains(kv.Key))
                {
                    _vineRotStart[kv.Key] = Time.time;
                    NetSync.Send(EventKind.VineGrab, kv.Key, 0f);
                }
                break;
            }
        }

        // Rebuilt every frame; it stays empty unless the local player holds a rotting vine.
        ChainText = "";
        foreach (int id in _vineRotStart.Keys.ToList())
        {
            var spec = plan.vines[id];
            float age = Time.time - _vineRotStart[id];
            _vines.TryGetValue(id, out var jv);
            bool held = ch != null && jv != null && ch.data.heldVine == jv;
            if (jv != null)
            {
                // k goes from 0 to 1 over rotTime. Jitter follows k squared, so at k=0.5 it is
                // 2+33×0.25 = 10.25.
                float k = Mathf.Clamp01(age / spec.rotTime);
                foreach (var r in jv.GetComponentsInChildren<Renderer>())
                {
                    // Renderer.material gives a per-renderer instance, so tint and jitter do not
                    // leak to other vines.
                    var mat = r.material;
                    if (mat.HasProperty("_JitterAmount")) mat.SetFloat("_JitterAmount", Mathf.Lerp(2f, 35f, k * k));
                    SetColor(mat, Color.Lerp(new Color(0.75f, 0.45f, 0.3f), new Color(0.4f, 0.2f, 0.1f), k));
                    // Only child renderers wobble; the root transform stays put. The sway
                    // amplitude grows from 0.03 to 0.22 m.
                    if (r.transform != jv.transform)
                    {
                        float amp = Mathf.Lerp(0.03f, 0.22f, k);
                        r.transform.localPosition = new Vector3(
                            Mathf.PerlinNoise(age * 9f, 1.3f) - 0.5f,
                            (Mathf.PerlinNoise(4.1f, age * 9f) - 0.5f) * 0.6f,
                            Mathf.PerlinNoise(age * 9f, 7.7f) - 0.5f) * 2f * amp;
                    }
                }
                if (_vineCreaked.Add(id))
                    Fx.Play(Fx.Find(new[] { "bridgeshake", "ropecreak", "creak", "stretch" }), jv.transform.position);
                // Shakes when age×4 crosses a whole number, about four times a second, harder as k
                // grows.
                if ((int)(age * 4f) != (int)((age - Time.deltaTime) * 4f))
                    Fx.Shake(ch != null ? ch.Center : jv.transform.position, 1f + 3f * k, held ? 999f : 0f);
                if (held) ChainText = k < 0.6f ? "铁链在晃……" : "铁链要断了！快跳！";
            }

            // Still rotting; the snap steps below run only once rotTime has passed.
            if (age < spec.rotTime) continue;
            _vineRotStart.Remove(id);
            _vineCreaked.Remove(id);
            _vineGone.Add(id);
            Log.Info(Cat, $"腐朽藤蔓 #{id} 断了！");
            if (jv != null)
            {
                // A player still holding on is made to let go before the collider is disabled.
                if (held)
                {
                    try { ch.refs.vineClimbing.Stop(); } catch { }
                }
                try
                {
                    // Colliders off at once, so the vine cannot be grabbed again during the
                    // dissolve.
                    if (jv.colliderRoot != null) jv.colliderRoot.gameObject.SetActive(false);
                }
                catch { }
                Fx.Play(Fx.Find(new[] { "bridgebreak", "chainbreak", "ropebreak", "break" }), jv.transform.position);
                StartCoroutine(Dissolve(jv));
                // The master destroys the network object after 2.8 s, once the roughly 2 s
                // dissolve has finished.
                if (PhotonNetwork.IsMasterClient) StartCoroutine(DestroyLater(jv, 2.8f));
            }
            // Only the master schedules the respawn.
            if (PhotonNetwork.IsMasterClient) _vineRespawnAt[id] = Time.time + plan.g.RespawnSeconds;
        }

        if (PhotonNetwork.IsMasterClient)
        {
            foreach (int id in _vineRespawnAt.Keys.ToList())
            {
                if (Time.time < _vineRespawnAt[id]) continue;
                _vineRespawnAt.Remove(id);
                // The old entry is removed so the next scan registers the fresh object.
                _vines.Remove(id);
                if (SpawnVine(plan.vines[id])) Log.Debug(Cat, $"腐朽藤蔓 #{id} 重新长出来了");
            }
        }
    }

    /// <summary>铁链断裂动画：溶解 + 往下掉，最后隐藏。</summary>
    private IEnumerator Dissolve(JungleVine jv)
    {
        if (jv == null) yield break;
        var rends = jv.GetComponentsInChildren<Renderer>().ToList();
        var mats = new List<Material>();
        foreach (var r in rends) mats.Add(r.material);
        foreach (var ps in jv.GetComponentsInChildren<ParticleSystem>(true))
        {
            try { ps.Play(); } catch { }
        }
        bool hasBreak = mats.Any(m => m.HasProperty("_BreakAmount"));
        foreach (var m in mats)
        {
            // Alpha clip on, and jitter starting at 60, before the fade.
            if (m.HasProperty("_AlphaClip")) m.SetFloat("_AlphaClip", 0.01f);
            if (m.HasProperty("_JitterAmount")) m.SetFloat("_JitterAmount", 60f);
        }
        Log.Info(Cat, $"铁链断裂动画: 模型 {rends.Count} 个（{string.Join(",", rends.Select(r => r.transform == jv.transform ? "根" : r.name))}），溶解效果={hasBreak}");

        var starts = rends.Select(r => r.transform.position).ToList();
        // Dissolve finishes at about 1.43 s; the drop continues until about 2.03 s.
        const float fade = 1.4285715f;
        const float dur = 2.0285716f;
        float t = 0f;
        while (t < dur && jv != null)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / fade);
            foreach (var m in mats)
            {
                if (m == null) continue;
                if (hasBreak && m.HasProperty("_BreakAmount")) m.SetFloat("_BreakAmount", k);
                if (m.HasProperty("_JitterAmount")) m.SetFloat("_JitterAmount", Mathf.Lerp(60f, 5f, k));
            }
            for (int i = 0; i < rends.Count; i++)
                if (rends[i] != null) rends[i].transform.position = starts[i] + Vector3.down * (4.9f * t * t * 0.6f);
            yield return null;
        }
        // Renderers are hidden at the end; destroying the object is left to the master.
        if (jv != null)
            foreach (var r in rends)
                if (r != null) r.enabled = false;
    }

    private IEnumerator DestroyLater(JungleVine jv, float t)
    {
        yield return new WaitForSeconds(t);
        if (jv == null || jv.photonView == null) yield break;
        try { PhotonNetwork.Destroy(jv.gameObject); }
        catch (Exception ex) { Log.Warn(Cat, $"删除藤蔓失败: {ex.Message}"); }
    }

    private static void Tint(JungleVine jv, Color c)
    {
        foreach (var r in jv.GetComponentsInChildren<Renderer>()) SetColor(r.material, c);
    }

    private static void SetColor(Material m, Color c)
    {
        // Only the first colour property the material has is set.
        foreach (var prop in new[] { "_BaseColor", "_Color", "_Tint" })
        {
            if (m.HasProperty(prop))
            {
                m.SetColor(prop, c);
                return;
            }
        }
    }

    /// <summary>挑游戏里最像阵风的音效（gust &gt; wind &gt; storm，至少 1.5 秒）。</summary>
    private void SetupGustAudio()
    {
        if (!plan.g.Gusts) return;
        try
        {
            AudioClip best = null;
            int bestScore = 0;
            foreach (var clip in Resources.FindObjectsOfTypeAll<AudioClip>())
            {
                string n = clip.name.ToLowerInvariant();
                // Name scores: gust 5, wind 3, storm 2; the clip must be over 1.5 s long. Ties
                // keep the first clip found.
                int score = n.Contains("gust") ? 5 : n.Contains("wind") ? 3 : n.Contains("storm") ? 2 : 0;
                if (score > 0 && clip.length > 1.5f && score > bestScore)
                {
                    best = clip;
                    bestScore = score;
                }
            }
            _gustClip = best;
            // A 2D source, so the gust sound is equally loud wherever the camera is.
            _gustAudio = gameObject.AddComponent<AudioSource>();
            _gustAudio.spatialBlend = 0f;
            _gustAudio.playOnAwake = false;
            Log.Info(Cat, "阵风声音: " + (best != null ? best.name + $" ({best.length:F1}s)" : "没找到风声，只显示文字提示"));
        }
        catch (Exception ex) { Log.Warn(Cat, $"阵风声音初始化失败: {ex.Message}"); }
    }

    /// <summary>风线（streak=true，拉长的快粒子）或沙尘（慢、带噪声）粒子。</summary>
    private ParticleSystem MakeWindParticles(string name, Transform parent, Material mat, bool streak)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var ps = go.AddComponent<ParticleSystem>();
        // Stopped and cleared right away, so the system only runs when Drive starts it.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = streak ? 600 : 400;
        main.startLifetime = streak ? new ParticleSystem.MinMaxCurve(0.7f, 1.3f) : new ParticleSystem.MinMaxCurve(1.6f, 2.6f);
        main.startSpeed = streak ? new ParticleSystem.MinMaxCurve(32f, 46f) : new ParticleSystem.MinMaxCurve(12f, 20f);
        main.startSize = streak ? new ParticleSystem.MinMaxCurve(0.05f, 0.11f) : new ParticleSystem.MinMaxCurve(0.12f, 0.35f);
        main.startColor = streak ? new Color(1f, 1f, 1f, 0.55f) : new Color(0.92f, 0.84f, 0.68f, 0.5f);
        main.gravityModifier = streak ? 0f : 0.05f;

        var emission = ps.emission;
        // Emission starts at zero; Drive sets the rate every frame.
        emission.rateOverTime = 0f;

        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = streak ? new Vector3(46f, 22f, 26f) : new Vector3(34f, 10f, 22f);
        shape.position = streak ? new Vector3(0f, 3f, 0f) : new Vector3(0f, -2f, 0f);

        var col = ps.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        // Alpha fades in over the first 20% of a particle's life and out over the last 30%.
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
        col.color = grad;

        if (!streak)
        {
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 2.5f;
            noise.frequency = 0.4f;
            noise.scrollSpeed = 0.6f;
        }

        var psr = go.GetComponent<ParticleSystemRenderer>();
        psr.sharedMaterial = mat;
        psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        psr.receiveShadows = false;
        if (streak)
        {
            psr.renderMode = ParticleSystemRenderMode.Stretch;
            psr.velocityScale = 0.06f;
            psr.lengthScale = 2.5f;
        }
        else
        {
            psr.renderMode = ParticleSystemRenderMode.Billboard;
        }
        return ps;
    }

    private void SetupGustVisual()
    {
        if (!plan.g.Gusts) return;
        try
        {
            var mat = Fx.ParticleMaterial(out string src);
            if (mat == null)
            {
                Log.Warn(Cat, "刮风特效: 找不到能用的粒子材质，只有声音和震屏");
                return;
            }
            _gustVis = new GameObject("SKI_GustVisual");
            // Parented to the World object, so it is destroyed with it.
            _gustVis.transform.SetParent(transform, false);
            _gustStreaks = MakeWindParticles("Streaks", _gustVis.transform, mat, true);
            _gustDust = MakeWindParticles("Dust", _gustVis.transform, mat, false);
            Log.Info(Cat, "刮风特效: 自制风线 + 沙尘，材质来自 " + src);
        }
        catch (Exception ex) { Log.Warn(Cat, "刮风特效初始化失败: " + ex); }
    }

    /// <summary>风线/沙尘跟着镜头、朝风向，强度渐变；同时更新全局 shader 风力。</summary>
    private void UpdateGustVisual()
    {
        void Drive(ParticleSystem ps, float rate)
        {
            if (ps == null) return;
            var emission = ps.emission;
            // Rate is the base rate times _gustVisK; the system starts above 0.01 and stops
            // emitting at or below it.
            emission.rateOverTime = rate * _gustVisK;
            if (_gustVisK > 0.01f && !ps.isPlaying) ps.Play(true);
            else if (_gustVisK <= 0.01f && ps.isPlaying) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        if (_gustVis == null) return;
        var ch = Character.observedCharacter ?? Character.localCharacter;
        var cam = Camera.main;
        bool windy = false, blowing = false;
        Vector3 dir = Vector3.forward;
        float h = 0f;
        // Uses the observed character when spectating, else the local one.
        if (ch != null && CurrentWind(ch.Center, out _, out bool active, out dir, out _, out var isle, out _))
        {
            // Wind islands use a fixed 0.8; global gusts scale with height.
            h = isle != null ? 0.8f : HeightFactor(ch.Center);
            windy = true;
            blowing = active;
            var eye = cam != null ? cam.transform.position : ch.Center;
            // The emitter sits 14 m upwind of the camera and faces downwind, so particles stream
            // past the view.
            _gustVis.transform.SetPositionAndRotation(eye - dir * 14f, Quaternion.LookRotation(dir));
        }
        // Target is 0.3 during a warning and 0.65..1 by height while blowing. Example: h=0.5
        // blowing gives 0.825.
        float target = windy ? (blowing ? Mathf.Lerp(0.65f, 1f, h) : 0.3f) : 0f;
        // Moves toward the target at 1.2 per second in wind, 0.6 per second when there is none, so
        // 0 to 0.825 takes about 0.7 s.
        _gustVisK = Mathf.MoveTowards(_gustVisK, target, Time.deltaTime * (windy ? 1.2f : 0.6f));
        Drive(_gustStreaks, 320f);
        Drive(_gustDust, 140f);
        // Writes the value while any wind is left and writes zero once when it ends.
        if (_gustVisK > 0.001f || windy)
        {
            Shader.SetGlobalFloat(GlobalWindId, _gustVisK);
            _gustGlobalSet = true;
        }
        else if (_gustGlobalSet)
        {
            Shader.SetGlobalFloat(GlobalWindId, 0f);
            _gustGlobalSet = false;
        }
    }

    /// <summary>
    /// Gust period is never under 20 s, so a warning, blow and margins always fit.
    /// </summary>
    private float GustPeriod => Mathf.Max(20f, plan.g.GustInterval);

    /// <summary>按联机时间算第 k 阵风：每个周期里随机的起点，先预警 2.5 秒，再刮 5 秒，方向随机。</summary>
    private bool GustState(double t, out int k, out bool warning, out bool active, out Vector3 dir)
    {
        // Every client gets the same k and start from the shared clock and seed, so gusts line up
        // across the room.
        k = (int)Math.Floor(t / GustPeriod);
        // The start offset stays clear of both period edges. Example: period 20 gives a start from
        // 4 to 10.5 s into the cycle, so the gust ends by 15.5 s.
        float offset = 4f + Fx.Hash01(plan.seed, k) * (GustPeriod - GustLen - GustWarn - 6f);
        double start = (double)k * GustPeriod + offset;
        warning = t >= start - GustWarn && t < start;
        active = t >= start && t < start + GustLen;
        // Direction is hashed per gust index, so each gust comes from its own direction.
        float ang = Fx.Hash01(plan.seed + 17, k) * Mathf.PI * 2f;
        dir = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
        return warning || active;
    }

    /// <summary>0 = 海滩高度，1 = 顶点高度。</summary>
    private float HeightFactor(Vector3 p)
    {
        // Divides by at least 30 m. Example: beach at 0 and apex at 100 put a player at y=50 at
        // 0.5.
        return Mathf.Clamp01((p.y - plan.S.y) / Mathf.Max(30f, plan.apexY - plan.S.y));
    }

    private bool InRegion(Vector3 p)
    {
        var area = plan.region;
        // The layout bounds grow by 60 m sideways and 40 m up and down; points within 12 m above
        // the beach stay out.
        area.Expand(new Vector3(60f, 40f, 60f));
        return area.Contains(p) && p.y > plan.S.y + 12f;
    }

    /// <summary>风口岛每 14 秒一轮：先预警 2.5 秒，再刮 4.5 秒；每座岛的相位不同。</summary>
    private void WindIslandState(IslandSpec s, double t, out bool warning, out bool active)
    {
        // Each island gets its own phase from the seed and its id.
        double phase = Fx.Hash01(plan.seed + s.id, 3) * WindIslePeriod;
        // Example: phase 3 at t=100 gives 103 mod 14 = 5, which lies in 2.5..7, so it is blowing.
        double cyc = (t + phase) % WindIslePeriod;
        active = cyc >= WindIsleWarn && cyc < WindIsleWarn + WindIsleBlow;
        warning = cyc < WindIsleWarn;
    }

    private static bool OnIsland(IslandSpec s, Vector3 p)
    {
        // The zone reaches 1.2 times the radius plus 6 m across, and from 12 m below to 20 m above
        // the top.
        return new Vector2(p.x - s.top.x, p.z - s.top.z).magnitude < s.radius * 1.2f + 6f && p.y > s.top.y - 12f && p.y < s.top.y + 20f;
    }

    /// <summary>p 处现在的风：全局阵风优先，没有阵风时再看风口岛。</summary>
    private bool CurrentWind(Vector3 p, out bool warning, out bool active, out Vector3 dir, out float strength, out IslandSpec isle, out int gustIndex)
    {
        warning = active = false;
        dir = Vector3.forward;
        strength = 0f;
        isle = null;
        gustIndex = -1;
        // No wind when gusts are off, after leaving the segment, or outside the island region.
        if (!plan.g.Gusts || _segmentLeft || !InRegion(p)) return false;

        GustState(NetTime(), out gustIndex, out warning, out active, out dir);
        if (warning || active)
        {
            // With strength 1, the push ranges from 12.15 at beach height to 48.6 at the apex.
            strength = 48.6f * plan.g.GustStrength * (0.25f + 0.75f * HeightFactor(p));
            return true;
        }
        // Index reset so callers can tell island wind from a global gust.
        gustIndex = -1;
        foreach (var s in _windIslands)
        {
            if (!OnIsland(s, p)) continue;
            WindIslandState(s, NetTime(), out warning, out active);
            dir = s.windDir.sqrMagnitude > 0.1f ? s.windDir.normalized : Vector3.forward;
            strength = 56f * plan.g.GustStrength;
            isle = s;
            // Returns at the first island the player is on, even when it is calm, so overlapping
            // islands behind it are never checked.
            return warning || active;
        }
        return false;
    }

    /// <summary>迎风方向 6m 内、身体和头顶两条射线都有遮挡才算背风。</summary>
    private static bool Sheltered(Character c, Vector3 dir)
    {
        var p = c.Center;
        // Both rays, from the body centre and 0.6 m higher, must hit terrain within 6 m upwind.
        return Physics.Raycast(p, -dir, 6f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore) &&
               Physics.Raycast(p + Vector3.up * 0.6f, -dir, 6f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
    }

    private void UpdateGusts()
    {
        // Cleared each frame, so the text disappears as soon as the wind stops.
        GustText = "";
        var ch = Character.localCharacter;
        if (ch == null || ch.data.dead) return;
        if (!CurrentWind(ch.Center, out bool warning, out bool active, out var dir, out _, out var isle, out int gust)) return;
        bool sheltered = Sheltered(ch, dir);

        if (isle == null)
        {
            if (warning)
            {
                GustText = "!! 狂风将至！抓紧岩壁，或者躲到石头后面！ !!";
                // The sound plays once per gust index, louder higher up.
                if (_lastGustWarned != gust)
                {
                    _lastGustWarned = gust;
                    if (_gustAudio != null && _gustClip != null)
                        _gustAudio.PlayOneShot(_gustClip, Cfg.GustVolume.Value * (0.4f + 0.6f * HeightFactor(ch.Center)));
                    Log.Debug(Cat, $"阵风 #{gust} 预警");
                }
            }
            else if (active)
            {
                GustText = sheltered ? "阵风（你在背风处）" : "!! 阵风 !!";
            }
        }
        else if (warning)
        {
            GustText = "风口岛：横风要来了！躲到挡风石后面！";
            // The cycle number is recomputed with the same phase as WindIslandState, so each
            // island warn cycle sounds once.
            int cycle = (int)((NetTime() + Fx.Hash01(plan.seed + isle.id, 3) * WindIslePeriod) / WindIslePeriod);
            if (cycle != _lastIsleWarnCycle)
            {
                _lastIsleWarnCycle = cycle;
                if (_gustAudio != null && _gustClip != null)
                    _gustAudio.PlayOneShot(_gustClip, Cfg.GustVolume.Value * 0.6f);
            }
        }
        else if (active)
        {
            GustText = sheltered ? "横风（你在背风处，安全）" : "!! 横风 !!";
        }

        // Shakes only during active, unsheltered wind, at most every 0.3 s, harder with height.
        if (active && !sheltered && Time.time > _nextGustShake && GamefeelHandler.instance != null)
        {
            _nextGustShake = Time.time + 0.3f;
            GamefeelHandler.instance.AddPerlinShake(1.5f + 3f * HeightFactor(ch.Center), 0.3f, 10f);
        }
    }

    /// <summary>刮风时推玩家；攀爬中体力消耗变大、手更滑。抓着攀爬点时不推。</summary>
    private void FixedUpdate()
    {
        if (!built) return;
        var ch = Character.localCharacter;
        if (ch == null || ch.data.dead) return;
        if (!CurrentWind(ch.Center, out _, out bool active, out var dir, out float strength, out var isle, out _)) return;
        if (!active || Sheltered(ch, dir)) return;
        // h is taken before the climb-handle check; it scales the climbing penalties below.
        float h = isle != null ? 0.8f : HeightFactor(ch.Center);
        // Push is halved while falling.
        if (ch.data.fallSeconds > 0.01f) strength *= 0.5f;
        // No push while holding a climb handle.
        if (ch.data.currentClimbHandle != null) return;
        try
        {
            ch.AddForce(dir * strength * 0.55f, 1f, 1f);
            if (ch.data.isClimbing)
            {
                // Max keeps larger values set elsewhere. At h=1 and strength 1, the stamina
                // multiplier reaches 3.7 and slipperiness 0.47.
                ch.refs.climbing.climbingStamMinimumMultiplier = Mathf.Max(ch.refs.climbing.climbingStamMinimumMultiplier, 1f + 2.7f * h * plan.g.GustStrength);
                ch.data.slippy = Mathf.Max(ch.data.slippy, 0.47f * h);
            }
        }
        catch (Exception ex) { Log.Warn(Cat, $"阵风施力失败: {ex.Message}"); }
    }

    /// <summary>附近机关的提示；都没有时显示羽毛段、刚到达的主岛主题、怪物提示。</summary>
    private void UpdateHints()
    {
        var ch = Character.localCharacter;
        HintText = "";
        if (ch == null || ch.data.dead) return;

        // Reaching a new route node with a theme shows the theme name for 6 s.
        if (_reached != _lastThemeHint && _reached > 0 && _reached < plan.route.Count)
        {
            _lastThemeHint = _reached;
            var s = plan.Get(plan.route[_reached]);
            if (s.theme != Theme.None)
            {
                _themeHint = Layout.ThemeName(s.theme);
                _themeHintUntil = Time.time + 6f;
            }
        }

        // Priority: temple, whirlwind pad, vent, fire column, feather (airborne only), theme, mob
        // hint; the first match wins.
        foreach (var tm in builder.Temples.Values)
        {
            if (tm == null) continue;
            var d = ch.Center - tm.plateCenter;
            if (new Vector2(d.x, d.z).magnitude < 7f && Mathf.Abs(d.y) < 6f)
            {
                HintText = tm.Held ? "神殿机关：石柱正在升起！快往上爬！" : "神殿机关：站在金色石板上，神殿旁的石柱会升起来";
                break;
            }
        }
        if (HintText == "")
        {
            foreach (var pad in builder.Pads)
            {
                if (pad != null && Vector3.Distance(pad.transform.position, ch.Center) < 6f)
                {
                    HintText = "旋风跳台：走进去会被卷上天，甩到上面的岛（落地不扣血）";
                    break;
                }
            }
        }
        if (HintText == "")
        {
            foreach (var vent in builder.Vents)
            {
                if (vent != null && vent.launcher && Vector3.Distance(vent.transform.position, ch.Center) < 4f)
                {
                    HintText = vent.OnTop(ch) ? "喷气口：站稳别动，喷气时会把你顶过去" : "喷气口：站到冒白汽的石头上，等它喷气";
                    break;
                }
            }
        }
        if (HintText == "")
        {
            foreach (var fire in builder.Fires)
            {
                if (fire != null && Vector3.Distance(fire.transform.position, ch.Center) < 4.5f)
                {
                    HintText = fire.On ? "!! 喷火中 !!" : "喷火柱：冒火星的时候马上要喷了，等火停再过";
                    break;
                }
            }
        }
        if (HintText == "" && InFeather(ch.Center) && !ch.data.isGrounded)
            HintText = "羽毛段：重力变小了，大胆往远处跳";
        if (HintText == "" && Time.time < _themeHintUntil)
            HintText = _themeHint;
        if (HintText == "" && MobManager.Hint != "")
            HintText = MobManager.Hint;
    }

    /// <summary>记录走到的主路线节点；落海时扣伤并传回海滩或上一座主岛。</summary>
    private void UpdateProgressAndRescue()
    {
        var ch = Character.localCharacter;
        if (ch == null || ch.data.dead || _segmentLeft) return;
        var p = ch.Center;
        // Grounded frames reset the peak; airborne frames raise it.
        if (ch.data.isGrounded) _maxYSinceGround = p.y;
        else _maxYSinceGround = Mathf.Max(_maxYSinceGround, p.y);
        if (ch.data.isGrounded && p.y > plan.seaY + 2f) _lastSolidY = p.y;

        // Progress is checked every 0.3 s while grounded, from a 3.5 m downward ray.
        if (Time.time > _nextProgressCheck && ch.data.isGrounded)
        {
            _nextProgressCheck = Time.time + 0.3f;
            if (Physics.Raycast(p, Vector3.down, out var hit, 3.5f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
            {
                var isl = hit.collider.GetComponentInParent<SkyIsland>();
                if (isl != null)
                {
                    // IndexOf gives -1 for islands off the route, which never beats _reached.
                    int idx = plan.route.IndexOf(isl.spec.id);
                    if (idx > _reached)
                    {
                        _reached = idx;
                        Log.Info(Cat, $"到达主路线节点 {idx}（{isl.spec.kind}），高度 {p.y:F0}m");
                    }
                }
            }
        }

        // FallRespawn 2 turns rescue off; otherwise it fires at most every 4 s.
        if (plan.g.FallRespawn == 2 || Time.time < _lastRescue + 4f) return;
        bool inSea = p.y < plan.seaY - 0.6f;
        // Diving: fast descent near sea level more than 48 m from the beach centre, so the rescue
        // fires before the player lands.
        bool diving = p.y < plan.seaY + 5f && ch.data.avarageVelocity.y < -10f && new Vector2(p.x - plan.S.x, p.z - plan.S.z).magnitude > 48f;
        if (!inSea && !diving) return;
        // Shallow water within 40 m of the beach point is left alone unless diving.
        if (new Vector2(p.x - plan.S.x, p.z - plan.S.z).magnitude < 40f && !diving && p.y > plan.seaY - 3f) return;

        _lastRescue = Time.time;
        // FallRespawn 1 always returns to the beach; otherwise the player goes to the node before
        // the furthest reached. Example: _reached 3 gives node 2.
        int node = plan.g.FallRespawn == 1 ? 0 : Mathf.Max(0, _reached - 1);
        var target = plan.Get(plan.route[node]);
        // Angle from the actor number, so players rescued together land at different spots up to
        // min(0.35×radius, 6) m from the top.
        float ang = (PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 1) * 1.7f;
        var to = target.top + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * Mathf.Min(target.radius * 0.35f, 6f);
        if (Physics.Raycast(to + Vector3.up * 20f, Vector3.down, out var ground, 60f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
            to = ground.point;
        to += Vector3.up * 1.6f;
        // Fall height is measured from the higher of the last peak and last solid ground; over 8 m
        // takes full injury, otherwise half.
        float fell = Mathf.Max(_maxYSinceGround, _lastSolidY) - p.y;
        float injury = fell > 8f ? plan.g.FallInjury : plan.g.FallInjury * 0.5f;
        Log.Info(Cat, $"落海！从 {fell:F0}m 高掉下来，扣伤 {injury * 100f:F0}%，送回节点 {node}（{target.kind}）{Log.V(to)}");
        try
        {
            bool applied = injury > 0f && ch.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, injury, false, true, true, true, false);
            if (injury > 0f && !applied) Log.Warn(Cat, "落海扣血没生效（可能是其他 mod 或状态挡掉了）");
            // Warp goes through an RPC to all clients.
            ch.photonView.RPC("WarpPlayerRPC", RpcTarget.All, to, true);
        }
        catch (Exception ex) { Log.Warn(Cat, $"落海传送失败: {ex.Message}"); }
        RescueText = $"落海！-{injury * 100f:F0}% · 回到{(node == 0 ? "海滩" : "第 " + node + " 座主岛")}";
        _rescueTextUntil = Time.time + 4f;
    }

    /// <summary>进入第二关后停掉阵风/救援，20 秒后隐藏远处的浮岛、吊桥和远景（王座岛和营火附近的保留）。</summary>
    private void UpdateSegmentWatcher()
    {
        var mh = MapHandler.Instance;
        if (mh == null) return;
        int seg = mh.currentSegment;
        // Runs once, on the first frame with segment 1 or later.
        if (!_segmentLeft && seg >= 1)
        {
            _segmentLeft = true;
            _segmentLeftAt = Time.time;
            GustText = "";
            Log.Info(Cat, "大家进入第二关了：停止阵风和落海救援，20 秒后隐藏浮岛（王座岛保留）");
        }
        // Islands are hidden 20 s later, and only once.
        if (!_segmentLeft || _islandsHidden || Time.time <= _segmentLeftAt + 20f) return;

        _islandsHidden = true;
        int hidden = 0;
        foreach (var kv in builder.Islands)
        {
            var s = kv.Value.spec;
            if (s.kind == IslandKind.Throne) continue;
            // The throne and islands within 40 m of C stay, keeping the path to the next segment.
            if (new Vector2(s.top.x - plan.C.x, s.top.z - plan.C.z).magnitude < 40f) continue;
            kv.Value.gameObject.SetActive(false);
            hidden++;
        }
        foreach (var br in builder.Bridges.Values) br.gameObject.SetActive(false);
        int far = 0;
        foreach (Transform t in _root)
        {
            string n = t.name;
            if (n.StartsWith("SKI_Giant") || n.StartsWith("SKI_Waterfall") || n.StartsWith("SKI_BigArch") || n.StartsWith("SKI_BigTower") || n == "Chunk" || n == "SKI_Clouds")
            {
                t.gameObject.SetActive(false);
                far++;
            }
        }
        Log.Info(Cat, $"已隐藏远景 {far} 个");
        Log.Info(Cat, $"已隐藏 {hidden} 座浮岛以节省性能");
    }

    private void Update()
    {
        // Nothing runs until the build finished.
        if (!built) return;
        try
        {
            if (Inspect.Pressed()) Inspect.Run();
        }
        catch (Exception ex) { Log.Warn("F8检查", ex.Message); }

        try
        {
            // Also starts on a client that becomes master later; MasterSpawn then finds the
            // existing vines and stops.
            if (!_masterSpawned && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) StartCoroutine(MasterSpawn());
            if (_vinePrefab != null) UpdateVines();
            UpdateGusts();
            try { UpdateGustVisual(); }
            catch (Exception ex)
            {
                if (!_gustVisWarned)
                {
                    _gustVisWarned = true;
                    Log.Warn(Cat, "刮风特效出错: " + ex.Message);
                }
            }
            UpdateProgressAndRescue();
            UpdateSegmentWatcher();
            // Retries every 3 s, at most 200 times, about ten minutes, then gives up.
            if (!_trailDone && Time.time > _trailNextTry)
            {
                _trailNextTry = Time.time + 3f;
                _trailTries++;
                try { _trailDone = TryBuildTrail(); }
                catch (Exception ex) { _trailDone = true; Log.Warn(Cat, "修第二关的路出错: " + ex); }
                if (!_trailDone && _trailTries >= 200)
                {
                    _trailDone = true;
                    Log.Warn(Cat, "第二关一直没加载出来，放弃修路");
                }
            }
            UpdateSpores();
            UpdateClimbMeter();
            UpdateHints();
            // Rescue text clears 4 s after it was set.
            if (Time.time > _rescueTextUntil) RescueText = "";
        }
        catch (Exception ex) { Log.Warn(Cat, "运行时出错: " + ex); }
    }

    /// <summary>实测一段攀爬爬高多少、用掉多少体力，累计出"满体力能爬多高"。</summary>
    private void UpdateClimbMeter()
    {
        var ch = Character.localCharacter;
        if (ch == null) return;
        // Only wall climbing with stamina counts; rope and vine climbs are excluded.
        bool climbing = ch.data.isClimbing && !ch.data.isRopeClimbing && !ch.data.isVineClimbing && !ch.OutOfStamina();
        float stam = ch.GetTotalStamina();
        float y = ch.Center.y;
        // The first climbing frame records the start height and stamina, then returns.
        if (climbing && !_meterOn)
        {
            _meterOn = true;
            _meterY = y;
            _meterStam = stam;
            return;
        }
        if (!_meterOn) return;
        float used = _meterStam - stam;
        float gained = y - _meterY;
        // A stretch ends when climbing stops or stamina rises more than 0.02.
        if (!climbing || stam > _meterStam + 0.02f)
        {
            _meterOn = false;
            // Only stretches with over 0.08 stamina used and 0.5 m gained count.
            if (used > 0.08f && gained > 0.5f)
            {
                _meterSumY += gained;
                _meterSumStam += used;
                // Average height per unit of stamina over all stretches. Example: 6 m for 0.3
                // stamina gives 20 m.
                float perFull = _meterSumY / Mathf.Max(0.01f, _meterSumStam);
                ClimbMeterText = $"实测满体力可爬 ≈{perFull:F1}m";
                Log.Info("调试", $"攀爬实测: 这一段爬高 {gained:F1}m 用掉体力 {used * 100f:F0}% → 累计平均『满体力可向上爬 {perFull:F1} 米』（配置 ClimbHeight={plan.g.ClimbHeight}）");
            }
        }
    }

    /// <summary>每 0.5 秒检查一次：站在孢子区里就加一点孢子状态。</summary>
    private void UpdateSpores()
    {
        if (Time.time < _nextSpore) return;
        _nextSpore = Time.time + 0.5f;
        var ch = Character.localCharacter;
        if (ch == null || ch.data.dead) return;
        foreach (var z in builder.SporeZones)
        {
            // Each zone's xyz is its centre and w its radius.
            if (Vector3.Distance(ch.Center, new Vector3(z.x, z.y, z.z)) < z.w)
            {
                ch.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Spores, 0.02f, false, true, true, false, false);
                // At most one zone per tick, so 0.02 every 0.5 s is 0.04 per second however many
                // zones overlap.
                return;
            }
        }
    }

    public string DebugLine()
    {
        // Before the build only a notice is returned.
        if (!built) return "Skyfall Isles: 未生成（看日志）";
        var ch = Character.localCharacter;
        string height = ch != null ? $"{ch.Center.y:F0}m" : "-";
        GustState(NetTime(), out int gust, out bool warning, out bool active, out _);
        return $"Skyfall Isles {Plugin.VERSION} | 种子 {plan.seed} | 节点 {_reached}/{plan.route.Count - 1} | 高度 {height} | " +
               $"阵风#{gust} {(active ? "进行中" : warning ? "预警" : "-")} | 藤蔓 {_vines.Count}/{plan.vines.Count} | {ClimbMeterText}";
    }
}
