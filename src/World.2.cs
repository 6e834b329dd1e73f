/*
 * Replaces the first level with a seeded layout of floating islands and then runs that layout's
 * live mechanics: rotting vines, timed gusts, fall rescue, spore zones and a climb meter. Begin
 * creates the single World object, and Boot settles the seed and settings: the host makes and
 * publishes them, while a client waits for them. BuildNow then scans the scene, plans the layout,
 * moves props, builds islands under one root and sets built. Every per-frame and physics step
 * returns early until built is true. Shared state lives in the vine dictionaries keyed by
 * plan.vines index and in the public static status strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace SkyfallIsles
{
    /// <summary>
    /// Only one World should exist per scene: Begin refuses to create a second while Instance is
    /// set, and OnDestroy clears Instance only when it still points at this object.
    /// </summary>
    public class World : MonoBehaviour
    {
        /// <summary>
        /// Category tag passed with every log call in this class.
        /// </summary>
        private const string Cat = "世界";
        public static World Instance;
        /// <summary>
        /// Uses the Photon room clock when in a room, so every client computes the same gust
        /// schedule from the same time; outside a room it falls back to local game time.
        /// </summary>
        public static double NetTime()
        {
            if (!PhotonNetwork.InRoom) { return Time.timeAsDouble; }
            return PhotonNetwork.Time;
        }
        /// <summary>
        /// Status strings that the update methods rewrite; GustText and ChainText are reset to
        /// empty at the start of their update, so they hold a value only while the condition is
        /// current.
        /// </summary>
        public static string GustText = "";
        public static string RescueText = "";
        public static string ConflictText = "";
        public static string ChainText = "";
        public static string ClimbMeterText = "";

        /// <summary>
        /// Live vine instances keyed by their plan.vines index, filled by the one-second scan in
        /// UpdateVines from each vine's instantiation data.
        /// </summary>
        private readonly Dictionary<int, JungleVine> _vines = new Dictionary<int, JungleVine>();
        /// <summary>
        /// Time.time at which each rotting vine's break countdown started; an entry exists only
        /// while the countdown runs.
        /// </summary>
        private readonly Dictionary<int, float> _vineRotStart = new Dictionary<int, float>();
        /// <summary>
        /// Ids of vines that have broken and are waiting to be respawned or re-registered; a grab
        /// on a gone vine is ignored.
        /// </summary>
        private readonly HashSet<int> _vineGone = new HashSet<int>();
        /// <summary>
        /// Respawn deadlines, filled only on the master client, because only the master spawns room
        /// objects.
        /// </summary>
        private readonly Dictionary<int, float> _vineRespawnAt = new Dictionary<int, float>();
        private readonly HashSet<int> _vineTinted = new HashSet<int>();
        /// <summary>
        /// Gust index k whose warning sound has already played, so the sound plays once per gust
        /// rather than every frame.
        /// </summary>
        private int _lastGustWarned = -1;
        /// <summary>
        /// Starts far in the past so the four-second rescue cooldown does not block the first
        /// rescue.
        /// </summary>
        private float _lastRescue = -99f;

        // 额外行李箱的场景编号（房主挑、通过房间属性同步给所有人）
        private int[] _lugIds = new int[0];

        /// <summary>
        /// The scene scan, the layout plan and the builder are set in order by BuildNow; built
        /// turns true only after all three steps and the prop placement succeed.
        /// </summary>
        internal SceneInfo info;
        internal Plan plan;
        internal Builder builder;
        internal bool built;
        private string _scene;
        private string _vinePrefab;
        private float _nextVineScan;
        private bool _masterSpawned;
        private AudioSource _gustAudio;
        private AudioClip _gustClip;
        private float _nextGustShake;
        private int _reached;
        /// <summary>
        /// Highest body Y since the player last stood on ground, used to measure fall height when
        /// rescuing.
        /// </summary>
        private float _maxYSinceGround;
        private float _nextProgressCheck;
        private float _rescueTextUntil;
        /// <summary>
        /// Set once the group reaches the next map segment; gusts and rescue stop from then on, and
        /// the islands are hidden twenty seconds later.
        /// </summary>
        private bool _segmentLeft;
        private float _segmentLeftAt;
        private bool _islandsHidden;
        /// <summary>
        /// Instance ids of objects already lifted out of the ground, so no object is lifted twice.
        /// </summary>
        private readonly HashSet<int> _lifted = new HashSet<int>();
        private readonly HashSet<int> _vineCreaked = new HashSet<int>();
        private Transform _root;
        private bool _vineMatLogged;
        /// <summary>
        /// A gust cycle lasts 34 seconds: a 2.5-second warning, then a 5-second gust, placed inside
        /// each cycle by GustState.
        /// </summary>
        private const float GustPeriod = 34f;
        private const float GustWarn = 2.5f;
        private const float GustLen = 5f;
        // 攀爬体力表
        private bool _meterOn;
        /// <summary>
        /// Height and stamina at the start of the current wall climb, plus running sums over all
        /// finished climbs, used by UpdateClimbMeter.
        /// </summary>
        private float _meterY;
        private float _meterStam;
        private float _meterSumY;
        private float _meterSumStam;

        // ---------------- 冲突检查 ----------------
        private static string FindConflicts()
        {
            // Matches each loaded BepInEx plugin's name and GUID, lowercased, against a fixed list
            // of keyword substrings, and returns the matches as "name version" joined with a
            // Chinese enumeration comma. An empty result means nothing matched.
            var found = new List<string>();
            string[] bad = new string[] {
                "castle ascent", "castleascent", "level loader", "levelloader",
                "allbiomes", "all biomes", "truefinalascent", "terrainrandomiser",
                "terraincustomiser", "peakworkshop", "peak workshop" };
            try
            {
                foreach (var kv in BepInEx.Bootstrap.Chainloader.PluginInfos)
                {
                    var md = kv.Value?.Metadata;
                    if (md == null) { continue; }
                    // Skips this plugin's own GUID, so its own name can never match the list.
                    if (md.GUID == "com.skyfallisles.peak") { continue; }
                    string name = (md.Name + " " + md.GUID).ToLowerInvariant();
                    // Besides the substring keywords, a plugin whose GUID is exactly "pll" in any
                    // letter case is also reported.
                    if (bad.Any(k => name.Contains(k)) || md.GUID.ToLowerInvariant() == "pll")
                    {
                        found.Add(md.Name + " " + md.Version);
                    }
                }
            }
            catch (Exception e) { Log.Warn(Cat, "检查冲突 mod 失败: " + e.Message); }
            return string.Join("、", found);
        }

        // ---------------- 启动 ----------------
        public static void Begin()
        {
            // A repeated call while a World exists is ignored, so a second build never runs in the
            // same scene.
            if (Instance != null)
            {
                Log.Warn(Cat, "本场景已经有一个 World 了，忽略重复调用");
                return;
            }
            string bad = FindConflicts();
            // ConflictText is reset on each fresh Begin, so a warning from an earlier scene does
            // not linger.
            ConflictText = "";
            if (bad.Length > 0)
            {
                ConflictText = "可能冲突：" + bad + " 也会改第一关，地图可能会乱，建议二选一。";
                Log.Warn(Cat, ConflictText);
            }
            var go = new GameObject("SkyfallIsles_World");
            Instance = go.AddComponent<World>();
            // The scene name is read here, before Boot runs, because it is part of both the seed
            // and the key for the published level data.
            Instance._scene = SceneManager.GetActiveScene().name;
            Instance.StartCoroutine(Instance.Boot());
        }

        private void OnDestroy()
        {
            // Only the current instance clears the singleton, so destroying a stray World does not
            // disconnect the live one.
            if (Instance == this) { Instance = null; }
            GustText = ""; RescueText = "";
        }

        private IEnumerator Boot()
        {
            // Boot is a coroutine because a client may have to wait up to 25 real seconds for the
            // host's data; BuildNow runs only when a seed and settings are in hand.
            Log.Info(Cat, "场景 " + _scene + "：联机=" + NetSync.Online + " 房主=" + NetSync.IsHost +
                          " InRoom=" + PhotonNetwork.InRoom + " 离线模式=" + PhotonNetwork.OfflineMode);

            GenSettings gen;
            int seed;
            if (NetSync.IsHost)
            {
                // 房主/单人本地：生成本局的地图并广播
                if (!Cfg.Enabled.Value)
                {
                    Log.Info(Cat, "配置里关掉了 mod（Enabled=false），本局保持原版");
                    // 房主也要发布"关闭"，否则客户端会一直等
                    if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) { NetSync.PublishHostSettings(true); }
                    yield break;
                }
                gen = Cfg.ToGen();
                // A nonzero FixedSeed wins. Otherwise the seed is the FNV hash of the UTC date and
                // the scene name, so all hosts on the same UTC day and scene get the same map.
                seed = gen.FixedSeed != 0
                    ? gen.FixedSeed
                    : Hash.Fnv(System.DateTime.UtcNow.ToString("yyyy-MM-dd") + "|" + _scene);
                Log.Info(Cat, "我是房主（或单人）: 种子 = " + seed + "（" +
                         (gen.FixedSeed != 0 ? "固定种子" : "按日期 " + System.DateTime.UtcNow.ToString("yyyy-MM-dd") + " UTC 生成") + "）");
                // 决定额外行李箱的位置（场景编号），和地图一起同步
                _lugIds = gen.LuggageDensity > 1.001f ? NetSync.PickFreeSceneIds(80) : new int[0];
                NetSync.PublishLevel(_scene, seed, _lugIds);
            }
            else
            {
                // 客户端：必须用房主发来的种子和设置，否则两人看到的地图不一样
                Log.Info(Cat, "我是客人，等待房主发布本局地图…");
                // Real-time clock and WaitForSecondsRealtime keep the 25-second timeout working
                // even if the time scale is changed; the level data is polled every half second.
                float until = Time.realtimeSinceStartup + 25f;
                bool ok = false; bool on = false; string hv = null;
                gen = null; seed = 0;
                while (Time.realtimeSinceStartup < until)
                {
                    if (NetSync.TryReadLevel(_scene, out seed, out gen, out on, out hv)) { ok = true; break; }
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                if (!ok)
                {
                    Log.Warn(Cat, "25 秒内没收到房主的地图信息（房主版本: " + (hv ?? "没装 mod") + "）。本局保持原版。");
                    yield break;
                }
                if (!on)
                {
                    Log.Info(Cat, "房主关闭了 mod，本局保持原版");
                    yield break;
                }
                // A missing host version counts as "0.0.0", so a host without the mod never
                // matches and the client stays vanilla.
                if ((hv ?? "0.0.0") != Plugin.Version)
                {
                    Log.Warn(Cat, "房主版本 " + hv + " 和我 " + Plugin.Version +
                             " 不同，为了避免地图不一致，本局保持原版");
                    yield break;
                }
                // Clients read the luggage ids only after the version check passes, so clones
                // happen only with a host on the same version.
                _lugIds = NetSync.ReadLugIds();
                Log.Info(Cat, "收到房主的地图: 种子 " + seed + "，设置 " + gen.Serialize() +
                              "，额外行李箱编号 " + _lugIds.Length + " 个");
            }

            // Host and client reach the same BuildNow with the same seed and settings, which is
            // what keeps both maps identical.
            BuildNow(gen, seed);
        }

        private void BuildNow(GenSettings gen, int seed)
        {
            // The stopwatch is never reset, so each logged time is the total since the build
            // started, not the length of that step.
            var sw = Stopwatch.StartNew();
            try
            {
                info = SceneScan.Run();
                // A failed scan returns before built is set, so Update and FixedUpdate keep
                // returning early and the level stays vanilla.
                if (info == null) { Log.Error(Cat, "场景扫描失败，本局保持原版"); return; }
                Log.Info(Cat, "扫描用时 " + sw.ElapsedMilliseconds + " ms");

                plan = Layout.Make(seed, gen, info);
                Log.Info(Cat, "布局用时 " + sw.ElapsedMilliseconds + " ms");
                // The last route node is the goal; its radius is passed to HideOriginal below,
                // together with the 45 m value also used by Props.Collect.
                var goal = plan.Get(plan.route[plan.route.Count - 1]);

                // 先把原版行李箱/道具收集起来，用"重排"的方式放到新岛上
                var movers = Props.Collect(info, 45f);
                if (gen.LuggageDensity > 1.001f) { Props.CloneLuggage(movers, gen.LuggageDensity, _lugIds); }
                // Density is capped at 1 for Assign because anything above 1 has already been
                // added as clones by CloneLuggage; for example, a density of 2.5 clones extra
                // luggage and then assigns with 1.0.
                var assigned = Props.Assign(plan, movers,
                    Mathf.Min(1.0f, gen.LuggageDensity),          // 密度低于 1 就只移动原来那些
                    gen.FoodDensity);
                var movedRoots = new HashSet<GameObject>(assigned.Select(a => a.mover.root));

                SceneScan.HideOriginal(info, 45f, goal.radius, movedRoots);
                Log.Info(Cat, "隐藏原版用时 " + sw.ElapsedMilliseconds + " ms");
                _vinePrefab = FindVinePrefab();

                _root = new GameObject("SkyfallIsles_Root").transform;
                builder = new Builder(info, plan, _root);
                // Without an instantiable vine prefab, the builder is told to skip vines.
                builder.Build(skipVines: _vinePrefab == null);
                Log.Info(Cat, "建造用时 " + sw.ElapsedMilliseconds + " ms");

                // Props are applied after Build because their placement needs the built island
                // geometry held by the builder.
                Props.Apply(assigned, builder, info);
                if (Cfg.LightPatch.Value) { LightPatch.Apply(plan, info); }

                Validate();
                SetupGustAudio();
                // built is set only after everything above succeeded. Any exception is caught
                // below and leaves built false, so the runtime loops stay idle.
                built = true;
                StartCoroutine(UnburyLoop());
                Log.Info(Cat, "✓ 第一关已替换成浮空群岛（总用时 " + sw.ElapsedMilliseconds +
                         " ms）。主路线节点 " + plan.route.Count + " 个。");
            }
            catch (Exception e) { Log.Error(Cat, "替换过程中出错: " + e); }
        }

        // ---------------- 抬出埋地物品 ----------------
        // 地面只按本 mod 浮岛的顶面（不含海滩）来测；
        // 只抬 itemState==Spawned 的物品（背着的/握着的一律不碰），抬完强制同步几帧。
        internal static float bx(Vector3 p, float minY, float maxY)
        {
            // Casts down from 0.5 m above maxY over a length that ends exactly at minY, and keeps
            // only hits on an island's own main collider that is not a beach. It returns the
            // highest such hit Y, or NaN when none qualifies.
            var hits = Physics.RaycastAll(new Vector3(p.x, maxY + 0.5f, p.z), Vector3.down,
                maxY - minY + 0.5f,
                (int)HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
            float surface = float.NaN;
            foreach (var h in hits)
            {
                var isl = h.collider.GetComponent<SkyIsland>();
                if (isl == null || isl.col != h.collider
                    || isl.spec.kind == IslandKind.Beach) { continue; }
                if (float.IsNaN(surface) || h.point.y > surface) { surface = h.point.y; }
            }
            return surface;
        }

        /// <summary>
        /// 算物体底部要抬多高才能露出地面：测中心和底部四周 4 个点，取最高的地面。
        /// 中心的地面要高出底部 0.1m、四周的要高出 0.03m，有一点测不到或不够高就不抬。
        /// </summary>
        internal static bool bz(Bounds b, out float up)
        {
            // Example with bottom at Y 1.0: centre ground 1.3 passes the 1.1 check, corner grounds
            // up to 1.35 pass 1.03, so need is 1.35 and up is 1.35 − 1.0 + 0.03 = 0.38, which
            // exceeds 0.08 and triggers a lift. Centre ground at 1.04 returns false.
            up = 0f;
            float minY = b.min.y - 0.5f, maxY = b.max.y + 1.5f;
            float c = bx(b.center, minY, maxY);
            if (float.IsNaN(c) || c < b.min.y + 0.1f) { return false; }   // 没地 / 中心不到底
            float need = c;
            // Corners are sampled at 60 percent of the half-extents, so the probes stay inside the
            // footprint rather than on its edge.
            Vector3 e = new Vector3(b.extents.x * 0.6f, 0f, b.extents.z * 0.6f);
            var offs = new Vector3[] {
                new Vector3( e.x, 0f,  e.z), new Vector3(-e.x, 0f,  e.z),
                new Vector3( e.x, 0f, -e.z), new Vector3(-e.x, 0f, -e.z) };
            foreach (var o in offs)
            {
                float s = bx(b.center + o, minY, maxY);
                if (float.IsNaN(s) || s < b.min.y + 0.03f) { return false; }
                need = Mathf.Max(need, s);
            }
            up = need - b.min.y + 0.03f;
            return up > 0.08f;
        }

        private IEnumerator UnburyLoop()
        {
            // The spawn points are lifted first, before any wait, so players who spawn afterwards
            // land on the lifted points.
            try { LiftSpawnPoints(); }
            catch (Exception e) { Log.Warn(Cat, "检查出生点出错: " + e.Message); }
            // 出生点抬起来之后，如果某个玩家已经（或马上）落到地下，抬到地面上
            float t0 = Time.time;
            // Each wait counts from the previous check, not from the start, so the checks fall
            // about 1, 3, 6, 15 and 40 seconds in.
            float[] at = new float[] { 1f, 2f, 3f, 9f, 25f };
            foreach (float t in at)
            {
                yield return new WaitForSeconds(t);
                // Stops as soon as the build is undone or the root is gone, so no checks run
                // against destroyed islands.
                if (!built || _root == null) { yield break; }
                try { RescueLocalPlayer(); } catch (Exception e) { Log.Warn(Cat, "检查玩家是否卡在地下出错: " + e.Message); }
                try { Unbury(); } catch (Exception e) { Log.Warn(Cat, "抬出埋地物品出错: " + e.Message); }
            }
            // After the fixed checks, the local player is rechecked every 2 seconds until 120
            // seconds after the loop began; errors in this phase are swallowed without logging.
            while (Time.time - t0 < 120f && built && _root != null)
            {
                yield return new WaitForSeconds(2f);
                try { RescueLocalPlayer(); } catch { }
            }
        }

        /// <summary>只在本 mod 造的物体上取最高的地面 Y。</summary>
        private float OurSurface(Vector3 p, float minY, float maxY, bool shoreOnly = false)
        {
            // Unlike bx, this accepts any collider under this World's root; with shoreOnly it
            // narrows to beach islands, found through the parent chain. It returns the highest hit
            // Y in range, or NaN.
            var hits = Physics.RaycastAll(new Vector3(p.x, maxY + 0.5f, p.z), Vector3.down,
                maxY - minY + 0.5f, (int)HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
            float best = float.NaN;
            foreach (var h in hits)
            {
                if (!h.collider.transform.IsChildOf(_root)) { continue; }
                if (shoreOnly)
                {
                    var isl = h.collider.GetComponentInParent<SkyIsland>();
                    if (isl == null || isl.spec.kind != IslandKind.Beach) { continue; }
                }
                if (float.IsNaN(best) || h.point.y > best) { best = h.point.y; }
            }
            return best;
        }

        private void LiftSpawnPoints()
        {
            int fixedN = 0;
            // Only active spawn points are checked, searching for island ground from 0.3 m below
            // to 8 m above each point.
            foreach (var sp in UnityEngine.Object.FindObjectsByType<SpawnPoint>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                Vector3 p = sp.transform.position;
                float surface = OurSurface(p, p.y - 0.3f, p.y + 8f);
                // A point is moved only when island ground lies at or above it, within 5 cm. For
                // example, a point at Y 5 with ground at 6.2 moves to 6.6, a lift of 1.6 m.
                if (float.IsNaN(surface) || surface < p.y - 0.05f) { continue; }
                sp.transform.position = new Vector3(p.x, surface + 0.4f, p.z);
                fixedN++;
                Log.Info(Cat, "出生点 " + sp.index + " 在地面下面，抬高 " + (surface + 0.4f - p.y).ToString("F2") + "m");
            }
            Log.Info(Cat, "检查出生点: 抬高 " + fixedN + " 个");
        }

        /// <summary>如果本地玩家身体已经打进海滩地形，直接传到就近地面。</summary>
        private void RescueLocalPlayer()
        {
            var c = Character.localCharacter;
            // Dead or missing characters are skipped, because a warp there has no body to move.
            if (c == null || c.data == null || c.data.dead) { return; }
            var cp = c.Center;
            var flat = new Vector2(cp.x - info.spawnCenter.x, cp.z - info.spawnCenter.z);
            if (flat.magnitude > 70f) { return; }            // 只救新岛上，别把别处的人拉过来
            // The search starts 0.15 m above the body centre, so it finds only beach ground that
            // lies over the player, which means the body is under the surface.
            float surface = OurSurface(cp, cp.y + 0.15f, cp.y + 8f, shoreOnly: true);
            if (float.IsNaN(surface)) { return; }
            Vector3 to = new Vector3(cp.x, surface + 1.2f, cp.z);
            Log.Warn(Cat, "玩家在地面下面（身体 Y=" + cp.y.ToString("F2") + "，地面 Y=" +
                          surface.ToString("F2") + "），传送到地面上 " + Log.V(to));
            // The warp goes through the character's RPC to all clients, so every client sees the
            // same new position; the body lands 1.2 m above the found surface.
            c.photonView.RPC("WarpPlayerRPC", RpcTarget.All, to, false);
        }

        /// <summary>查场景里所有物品/行李箱，凡是卡在浮岛地面里的都抬出来。</summary>
        private void Unbury()
        {
            // bOk and iOk count lifts in this pass; only the first 20 of each are logged, to limit
            // log output.
            int bOk = 0, iOk = 0;

            // 行李箱
            foreach (var lug in UnityEngine.Object.FindObjectsByType<Luggage>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (lug == null) { continue; }
                var b = SceneScan.MeshBounds(lug.gameObject);
                // Objects with near-zero mesh bounds have nothing to measure, so they are skipped.
                if (b.size.sqrMagnitude < 0.01f) { continue; }
                if (!bz(b, out float up)) { continue; }
                // The id is recorded only after bz says a lift is needed, so an object that is not
                // buried now can still be lifted on a later pass.
                if (!_lifted.Add(lug.GetInstanceID())) { continue; }
                // Luggage is moved by its transform alone.
                lug.transform.position += Vector3.up * up;
                bOk++;
                if (bOk <= 20) { Log.Info(Cat, "箱子埋进地里，抬高 " + up.ToString("F2") + "m: " + SceneScan.Path(lug.transform)); }
            }

            // 物品：只抬 Spawned 的（背着/握着的绝对不动）
            foreach (var it in UnityEngine.Object.FindObjectsByType<Item>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (it == null || it.itemState != ItemState.Spawned) { continue; }

                // 只抬自己的
                var pvi = it.photonView;
                // In a room, an item is lifted only by its owner, or by the master when the item
                // is a room view, so a single client moves each networked item.
                if (pvi != null && PhotonNetwork.InRoom && !(pvi.IsMine))
                {
                    if (!(pvi.IsRoomView && PhotonNetwork.IsMasterClient)) { continue; }
                }
                var b = SceneScan.MeshBounds(it.gameObject);
                if (b.size.sqrMagnitude < 0.0001f) { continue; }

                if (!bz(b, out float up)) { continue; }
                if (!_lifted.Add(it.GetInstanceID())) { continue; }

                Vector3 to = it.transform.position + Vector3.up * up;
                it.transform.position = to;
                // The rigidbody position is set too, and velocity is cleared on non-kinematic
                // bodies, so physics does not carry the old position or motion forward.
                if (it.rig != null)
                {
                    it.rig.position = to;
                    if (!it.rig.isKinematic) { it.rig.linearVelocity = Vector3.zero; }
                }
                // Syncing is forced for 10 frames so other clients receive the new position even
                // though the item is at rest.
                try { it.ForceSyncForFrames(10); } catch { }
                iOk++;
                if (iOk <= 20) { Log.Info(Cat, "物品埋进地里，抬高 " + up.ToString("F2") + "m: " + it.gameObject.name); }
            }
            // Pushes all the transform changes to the physics scene at once, so later raycasts in
            // this frame see the lifted colliders.
            Physics.SyncTransforms();
            Log.Info(Cat, "检查埋地物品: 抬出箱子 " + bOk + " 个" +
                          "，物品 " + iOk + " 个");
        }
        private void Validate()
        {
            // Each probe casts from 6 m above the expected point down 40 m, so it finds any
            // terrain from 6 m above to 34 m below it. A hit is logged with the expected height
            // for comparison; a miss is logged as an error.
            void Probe(string label, Vector3 p)
            {
                if (Physics.Raycast(p + Vector3.up * 6f, Vector3.down, out var h, 40f,
                    (int)HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                {
                    Log.Info(Cat, "校验 " + label + ": 脚下是 " + SceneScan.Path(h.collider.transform) +
                                  "，地面 Y=" + h.point.y.ToString("F2") +
                                  "（期望 ≈ " + p.y.ToString("F2") + "）");
                }
                else
                {
                    Log.Error(Cat, "校验 " + label + ": 脚下什么都没有！玩家会掉下去。位置 " + Log.V(p));
                }
            }
            Probe("出生点", new Vector3(info.spawnCenter.x, info.spawnGroundY, info.spawnCenter.z));
            // Only the first four active spawn points are probed, in whatever order the unsorted
            // search returns them.
            foreach (var sp in UnityEngine.Object.FindObjectsByType<SpawnPoint>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Take(4))
            {
                Probe("出生点 " + sp.index, sp.transform.position);
            }
            Probe("营火", new Vector3(info.campPos.x, info.campGroundY, info.campPos.z));
            // Probes the main islands between the first and last route nodes; the beach start and
            // the goal are left out.
            for (int k = 1; k < plan.route.Count - 1; k++)
            {
                Probe("主岛 " + k, plan.Get(plan.route[k]).top);
            }
        }

        /// <summary>铁链用的预制体: 必须是"两人都会生成它"的东西 → 游戏里能放下藤蔓的道具(JungleVine 挂在道具上)。</summary>
        private string FindVinePrefab()
        {
            try
            {
                // Searches every loaded VineShooter, including inactive assets, and returns the
                // name of the first prefab that carries a JungleVine. The name is what Photon
                // instantiates by, so a prefab every client has loaded lets all of them create the
                // vine.
                foreach (var vs in Resources.FindObjectsOfTypeAll<VineShooter>())
                {
                    if (vs == null || vs.vinePrefab == null) { continue; }
                    if (vs.vinePrefab.GetComponent<JungleVine>() == null) { continue; }
                    Log.Info(Cat, "藤蔓预制体: " + vs.vinePrefab.name + "（来自道具 " + vs.gameObject.name + "）");
                    return vs.vinePrefab.name;
                }
            }
            catch (Exception e) { Log.Warn(Cat, "查找藤蔓预制体出错: " + e.Message); }
            Log.Warn(Cat, "找不到可联机生成的藤蔓预制体，所有藤蔓改成可攀爬的石梁");
            return null;
        }

        private Dictionary<string, string> FindItemPrefabs()
        {
            var map = new Dictionary<string, string>();
            var allNames = new List<string>();
            // Only assets outside any scene are counted, so the names are prefab names and not
            // placed instances.
            foreach (var it in Resources.FindObjectsOfTypeAll<Item>())
            {
                if (it == null) { continue; }
                if (it.gameObject.scene.IsValid()) { continue; }   // 跳过场景里的实例
                allNames.Add(it.gameObject.name);
                // Maps a role to the first prefab carrying the component; a name containing
                // "anti", in any letter case, holds the role only until a prefab without "anti" is
                // found for it.
                void Try(string role, Type t)
                {
                    if (it.GetComponent(t) == null) { return; }
                    string n = it.gameObject.name;
                    bool isAnti = n.IndexOf("anti", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!map.TryGetValue(role, out string cur) ||
                        (cur.IndexOf("anti", StringComparison.OrdinalIgnoreCase) >= 0 && !isAnti))
                    {
                        map[role] = n;
                    }
                }
                Try("rope", typeof(RopeSpool));
                Try("vineshooter", typeof(VineShooter));
                Try("piton", typeof(ClimbingSpikeComponent));
                Try("beehive", typeof(Beehive));
                // Looked up by name through reflection; Type.GetType returns null when the type is
                // absent, and the role is then simply left out.
                Type rs = Type.GetType("RopeShooter, Assembly-CSharp");
                if (rs != null) { Try("ropeshooter", rs); }
            }
            Log.Info(Cat, "道具预制体共 " + allNames.Count + " 个: " +
                          string.Join(", ", allNames.OrderBy(n => n).Take(200)));
            Log.Info(Cat, "补给对应: " + string.Join("，", map.Select(kv => kv.Key + "→" + kv.Value)));
            return map;
        }

        private IEnumerator MasterSpawn()
        {
            // Set first so Update does not start a second copy while this coroutine waits.
            _masterSpawned = true;
            float wait = 0f;
            // Waits up to 60 seconds, checking every half second, for a local character and room
            // membership, then 4 more seconds before spawning anything.
            while ((Character.localCharacter == null || !PhotonNetwork.InRoom) && wait < 60f)
            { wait += 0.5f; yield return new WaitForSeconds(0.5f); }
            yield return new WaitForSeconds(4f);   // 等大家的场景都加载好

            if (!PhotonNetwork.InRoom)
            {
                Log.Warn(Cat, "不在房间里，无法生成联机物体（藤蔓/蜂巢/补给）");
                yield break;
            }

            // 如果前一任房主已经把藤蔓/蜂巢/补给生成过了，就不再生成
            int existing = 0;
            // Counts vines already tagged with this map's seed. If a previous master spawned them,
            // nothing is spawned again: no vines, items or extra food.
            foreach (var jv in UnityEngine.Object.FindObjectsByType<JungleVine>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                var dd = jv.photonView != null ? jv.photonView.InstantiationData : null;
                if (dd != null && dd.Length >= 3 && (dd[0] as string) == "SKI" && dd[2] is int sd && sd == plan.seed) { existing++; }
            }
            if (existing > 0)
            {
                Log.Info(Cat, "场景里已经有 " + existing + " 条本局藤蔓（前任房主生成的），我接手后不再重复生成");
                yield break;
            }

            Log.Info(Cat, "开始生成联机物体（只有房主做）…");

            // 藤蔓
            int vOk = 0;
            if (_vinePrefab != null)
            {
                foreach (var v in plan.vines)
                {
                    if (SpawnVine(v)) { vOk++; }
                    // Yields a frame whenever the success count is a multiple of three, which also
                    // includes zero, spreading the network spawns across frames.
                    if (vOk % 3 == 0) { yield return null; }
                }
                Log.Info(Cat, "藤蔓生成 " + vOk + "/" + plan.vines.Count);
            }

            // 道具（只用"两人都会生成"的预制体）
            Dictionary<string, string> items = FindItemPrefabs();
            int iOk = 0;
            foreach (var it in plan.items)
            {
                string pick;
                if (!items.TryGetValue(it.role, out pick))
                {
                    // 第一关没有这种道具时用绳子凑数
                    string fb = (it.role == "beehive") ? null :
                        (items.ContainsKey("rope")) ? "rope" :
                        items.Keys.FirstOrDefault(k => k != "beehive");
                    if (fb == null || !items.TryGetValue(fb, out pick)) { Log.Warn(Cat, "没有 " + it.role + " 道具，跳过"); continue; }
                }
                try
                {
                    // Rotation is fixed by position, x times 37 degrees mod 360, so the spawn does
                    // not depend on a random value.
                    var go = PhotonNetwork.InstantiateItemRoom(pick, it.pos,
                        Quaternion.Euler(0f, (it.pos.x * 37f) % 360f, 0f));
                    if (go != null) { iOk++; Log.Debug(Cat, "生成 " + it.role + "(" + pick + ") 于 " + Log.V(it.pos)); }
                }
                catch (Exception e) { Log.Warn(Cat, "生成 " + pick + " 失败: " + e.Message); }
                yield return null;
            }
            Log.Info(Cat, "道具/蜂巢生成 " + iOk + "/" + plan.items.Count);

            // 额外补给（按密度加）
            yield return StartCoroutine(Props.SpawnExtraFood(plan, plan.g.ExtraFood));

            // 清理生成时掉到新岛外面/悬空的物品
            yield return new WaitForSeconds(4f);
            // Items are cleaned twice, 4 and then 15 seconds later, to catch items that fell or
            // drifted after spawning.
            CleanupFloatingItems("第一次");
            yield return new WaitForSeconds(15f);
            CleanupFloatingItems("第二次");
        }

        private bool SpawnVine(VineSpec v)
        {
            try
            {
                // Mid is the midpoint of the span lowered or raised by hang; it is sent with the
                // endpoints so every client builds the same curve.
                Vector3 mid = Vector3.Lerp(v.from, v.to, 0.5f);
                mid.y += v.hang;
                // The instantiation data of a "SKI" tag, the vine id and the seed is what
                // UpdateVines and MasterSpawn use to recognise this map's vines.
                var go = PhotonNetwork.InstantiateRoomObject(_vinePrefab, v.from, Quaternion.identity, 0,
                    new object[] { "SKI", v.id, plan.seed });
                if (go == null) { return false; }
                var jv = go.GetComponent<JungleVine>();
                // The build RPC is buffered, so players who join later also rebuild the vine.
                jv.photonView.RPC("ForceBuildVine_RPC", RpcTarget.AllBuffered, v.from, v.to, v.hang, mid);
                return true;
            }
            catch (Exception e)
            {
                Log.Warn(Cat, "藤蔓 #" + v.id + " 生成失败: " + e.Message);
                return false;
            }
        }

        /// <summary>房主定时清理"掉到新岛外面或悬在空中"的物品/行李箱。</summary>
        private void CleanupFloatingItems(string label)
        {
            // Only the master removes items, since it alone may destroy room objects.
            if (!PhotonNetwork.IsMasterClient) { return; }
            var b = plan.region;
            // Only items inside the plan region widened by 40 m on every side are considered.
            b.Expand(40f);
            int removed = 0;
            var all = Item.ALL_ITEMS.ToList();
            foreach (var it in all)
            {
                if (it == null || it.itemState != ItemState.Spawned) { continue; }
                if (it.rig != null && it.rig.isKinematic) { continue; }   // kinematic 的是物品自己设计好的（游泳浮标等），别删
                Vector3 p = it.transform.position;
                if (!b.Contains(p)) { continue; }
                // The beach area is exempt: items within 55 m across of S and less than 20 m above
                // it are never removed.
                if (new Vector2(p.x - plan.S.x, p.z - plan.S.z).magnitude < 55f && p.y < plan.S.y + 20f) { continue; }
                // An item with no terrain within 15 m below it counts as floating or fallen and is
                // destroyed over the network.
                if (!Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, 15f,
                    (int)HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                {
                    if (it.photonView == null) { continue; }   // 没有网络身份：不碰
                    try { PhotonNetwork.Destroy(it.gameObject); removed++; } catch { }
                }
            }
            Log.Info(Cat, "清理悬空物品（" + label + "）: " + removed + " 个");
        }

        public void HandleEvent(byte kind, int id, float f, bool fromMe)
        {
            // Events that arrive before the build finished are dropped, because the builder's
            // lookup tables do not exist yet.
            if (!built) { return; }
            switch (kind)
            {
                case 1:   // 碎石
                    if (builder.Shaky.TryGetValue(id, out var s)) { s.OnNetTouch(); }
                    break;
                case 2:   // 桥
                    if (builder.Bridges.TryGetValue(id, out var br)) { br.OnNetTouch(); }
                    break;
                case 3:   // 尖刺
                    if (builder.Spikes.TryGetValue(id, out var sp)) { sp.OnNetTrigger(); }
                    break;
                case 4:   // 有人抓住了腐朽藤蔓
                    OnVineGrab(id);
                    break;
                // Only event 6 checks fromMe, so the sender's own ambush is not triggered twice;
                // kinds not listed here are ignored.
                case 6:   // 蜘蛛伏击（自己发出的不再触发）
                    if (!fromMe && builder.Spiders.TryGetValue(id, out var spi))
                    { spi.Trigger(spi.transform.position + Vector3.down * 4f, false); }
                    break;
            }
        }

        // ---------------- 腐朽藤蔓 ----------------
        private void OnVineGrab(int id)
        {
            // Remote grabs start the same local countdown that UpdateVines starts for the climber;
            // ids out of range, vines that do not rot, running countdowns and broken vines are
            // ignored.
            if (id < 0 || id >= plan.vines.Count) { return; }
            var sp = plan.vines[id];
            if (!sp.rot) { return; }
            if (_vineRotStart.ContainsKey(id) || _vineGone.Contains(id)) { return; }
            _vineRotStart[id] = Time.time;
            Log.Debug(Cat, "腐朽藤蔓 #" + id + " 被抓住，" + sp.rotTime.ToString("F1") + " 秒后断");
        }

        private void UpdateVines()
        {
            // The scene search runs at most once per second rather than every frame.
            if (Time.time > _nextVineScan)
            {
                _nextVineScan = Time.time + 1f;
                foreach (var jv in UnityEngine.Object.FindObjectsByType<JungleVine>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    if (jv == null) { continue; }
                    object[] d = jv.photonView != null ? (object[])jv.photonView.InstantiationData : null;
                    if (d == null || d.Length < 3) { continue; }
                    if ((d[0] as string) != "SKI") { continue; }
                    if (!(d[2] is int seed) || seed != plan.seed) { continue; }   // 不是本局的（别的关卡/别的种子）
                    int id = (int)d[1];
                    // A new id, or a new instance for a known id such as a respawned vine, resets
                    // the vine's broken, countdown and tint records so it begins fresh.
                    if (!_vines.TryGetValue(id, out var old) || old != jv)
                    {
                        _vines[id] = jv;
                        _vineGone.Remove(id);
                        _vineRotStart.Remove(id);
                        _vineTinted.Remove(id);
                        // 腐朽藤蔓染成橙红色，和结实的铁链一眼区分开
                        if (id >= 0 && id < plan.vines.Count && plan.vines[id].rot)
                        {
                            Tint(jv, new Color(0.80f, 0.50f, 0.32f));
                        }
                        if (!_vineMatLogged)
                        {
                            _vineMatLogged = true;
                            var rr0 = jv.GetComponentInChildren<Renderer>();
                            var mt0 = rr0 != null ? rr0.sharedMaterial : null;
                            Log.Info(Cat, "铁链材质: " + (mt0 != null ? mt0.name : null) +
                                          " shader=" + (mt0 != null && mt0.shader != null ? mt0.shader.name : null) +
                                          " 溶解=" + (mt0 != null && mt0.HasProperty("_BreakAmount")) +
                                          " 抖动=" + (mt0 != null && mt0.HasProperty("_JitterAmount")) +
                                          " 颜色=" + (mt0 != null && (mt0.HasProperty("_BaseColor") || mt0.HasProperty("_Color"))) +
                                          "；组件: " + string.Join(",", jv.GetComponents<Component>().Select(x => x.GetType().Name).ToArray()));
                        }
                        Log.Debug(Cat, "登记藤蔓 #" + id + "（viewID " + jv.photonView.ViewID + "）");
                    }
                }
            }

            // 我在攀爬这条（腐朽）藤蔓 → 通知房主启动倒计时
            var me = Character.localCharacter;
            // The climber compares the held vine against the registered instances. On first hold
            // of a rotting vine, it starts its own countdown and sends event 4, so the other
            // clients start theirs through HandleEvent.
            if (me != null && me.data.isVineClimbing && me.data.heldVine != null)
            {
                foreach (var kv in _vines)
                {
                    if (kv.Value == me.data.heldVine)
                    {
                        if (!plan.vines[kv.Key].rot || _vineRotStart.ContainsKey(kv.Key) || _vineGone.Contains(kv.Key)) { break; }
                        _vineRotStart[kv.Key] = Time.time;
                        NetSync.Send(4, kv.Key, 0f);
                        break;
                    }
                }
            }

            // 腐朽藤蔓：视觉抖动 + 断裂动画
            ChainText = "";
            foreach (var id in _vineRotStart.Keys.ToList())
            {
                var sp = plan.vines[id];
                float dt = Time.time - _vineRotStart[id];
                _vines.TryGetValue(id, out var jv);
                if (jv != null)
                {
                    // p runs from 0 to 1 across the vine's rotTime. Jitter follows p squared, so
                    // at p = 0.5 it is 2 + 33 × 0.25 = 10.25, which keeps the shaking mild early
                    // and strong near the end.
                    float p = Mathf.Clamp01(dt / sp.rotTime);
                    foreach (var rr in jv.GetComponentsInChildren<Renderer>())
                    {
                        var m = rr.material;   // 实例化材质，只影响这一根腐朽藤蔓
                        // 抖动越来越强；溶解断裂在 Dissolve 协程里做
                        if (m.HasProperty("_JitterAmount")) { m.SetFloat("_JitterAmount", Mathf.Lerp(2f, 35f, p * p)); }
                        SetColor(m, Color.Lerp(new Color(0.75f, 0.45f, 0.30f), new Color(0.4f, 0.2f, 0.1f), p));
                        // 每个子模型随机晃动，越接近断裂晃得越厉害
                        if (rr.transform != jv.transform)
                        {
                            float tw = Mathf.Lerp(0.03f, 0.22f, p);
                            // Perlin noise over time gives each child renderer a smooth wobble
                            // whose size grows from 0.03 to 0.22 as p rises; the root renderer is
                            // not moved.
                            rr.transform.localPosition = new Vector3(
                                Mathf.PerlinNoise(dt * 9f, 1.3f) - 0.5f,
                                (Mathf.PerlinNoise(4.1f, dt * 9f) - 0.5f) * 0.6f,
                                Mathf.PerlinNoise(dt * 9f, 7.7f) - 0.5f) * 2f * tw;
                        }
                    }
                    // 开始晃时播一次吱嘎声
                    if (!_vineCreaked.Contains(id))
                    {
                        _vineCreaked.Add(id);
                        Fx.Play(Fx.Find("bridgeshake", "ropecreak", "creak", "stretch"), jv.transform.position);
                    }
                    // True when dt crosses a quarter-second mark this frame, so the camera shakes
                    // about four times a second; the 999 value is passed only when the local
                    // player holds this vine.
                    if ((int)(dt * 4f) != (int)((dt - Time.deltaTime) * 4f))
                    {
                        Fx.Shake(me != null ? me.Center : jv.transform.position, 1f + 3f * p,
                                 me != null && me.data.heldVine == jv ? 999f : 0f);
                    }
                    if (me != null && me.data.heldVine == jv)
                    {
                        ChainText = p < 0.6f ? "铁链在晃……" : "铁链要断了！快跳！";
                    }
                }

                // On break, the countdown ends, the collider root is turned off so nobody can keep
                // holding, and the dissolve plays. The master destroys the network object after
                // 2.8 seconds, which allows the animation to finish first.
                if (dt >= sp.rotTime)
                {
                    _vineRotStart.Remove(id);
                    _vineCreaked.Remove(id);
                    _vineGone.Add(id);
                    Log.Info(Cat, "腐朽藤蔓 #" + id + " 断了！");
                    if (jv != null)
                    {
                        if (me != null && me.data.heldVine == jv)
                        {
                            // The local player is dropped from the vine before its collider
                            // disappears.
                            try { me.refs.vineClimbing.Stop(); } catch { }
                        }
                        try { if (jv.colliderRoot != null) { jv.colliderRoot.gameObject.SetActive(false); } } catch { }
                        Fx.Play(Fx.Find("bridgebreak", "chainbreak", "ropebreak", "break"), jv.transform.position);
                        StartCoroutine(Dissolve(jv));
                        if (PhotonNetwork.IsMasterClient) { StartCoroutine(DestroyLater(jv, 2.8f)); }   // 等断裂动画
                    }

                    if (PhotonNetwork.IsMasterClient)
                    {
                        // Only the master schedules a respawn, RespawnSeconds after the break.
                        _vineRespawnAt[id] = Time.time + plan.g.RespawnSeconds;
                    }
                }
            }

            if (PhotonNetwork.IsMasterClient)
            {
                foreach (var id in _vineRespawnAt.Keys.ToList())
                {
                    if (Time.time < _vineRespawnAt[id]) { continue; }
                    _vineRespawnAt.Remove(id);
                    // The old entry is removed before spawning, so the next scan registers the new
                    // instance and clears its broken state.
                    _vines.Remove(id);
                    if (SpawnVine(plan.vines[id]))
                    {
                        Log.Debug(Cat, "腐朽藤蔓 #" + id + " 重新长出来了");
                    }
                }
            }
        }

        // ---------------- 腐朽藤蔓断裂动画 ----------------
        // 用材质的 _BreakAmount 溶解、_JitterAmount 抖动，同时让各段往下掉，最后隐藏
        private IEnumerator Dissolve(JungleVine jv)
        {
            if (jv == null) { yield break; }

            // Each renderer gets its own material instance, so only this vine's look changes.
            var rends = jv.GetComponentsInChildren<Renderer>().ToList();

            var mats = new List<Material>();
            foreach (var r in rends) { mats.Add(r.material); }   // 实例化材质

            foreach (var ps in jv.GetComponentsInChildren<ParticleSystem>(true)) { try { ps.Play(); } catch { } }

            // Dissolving is used only when at least one material has _BreakAmount; jitter is set
            // to 60 first and eases to 5 as the break advances.
            bool hasBreak = mats.Any(m => m.HasProperty("_BreakAmount"));
            foreach (var m in mats)
            {
                if (m.HasProperty("_AlphaClip")) { m.SetFloat("_AlphaClip", 0.010f); }
                if (m.HasProperty("_JitterAmount")) { m.SetFloat("_JitterAmount", 60f); }
            }
            Log.Info(Cat, "铁链断裂动画: 模型 " + rends.Count + " 个（" + string.Join(",", rends.Select(r => r.transform == jv.transform ? "根" : r.name).ToArray()) +
                          "），溶解效果=" + hasBreak);

            var starts = rends.Select(r => r.transform.position).ToList();
            float t = 0f;
            float dur = 2.0285716f;
            while (t < dur && jv != null)
            {
                t += Time.deltaTime;
                // The break amount reaches 1 well before the loop ends at dur, so the last part of
                // the animation shows the vine fully dissolved while it keeps falling.
                float a = Mathf.Clamp01(t / 1.4285715f);
                foreach (var m in mats)
                {
                    if (m == null) { continue; }
                    if (hasBreak && m.HasProperty("_BreakAmount")) { m.SetFloat("_BreakAmount", a); }
                    if (m.HasProperty("_JitterAmount")) { m.SetFloat("_JitterAmount", Mathf.Lerp(60f, 5f, a)); }
                }
                for (int i = 0; i < rends.Count; i++)
                {
                    if (rends[i] != null)
                    {
                        // Each piece drops from its start by 2.94 × t² metres; at t = 1 that is
                        // 2.94 m.
                        rends[i].transform.position = starts[i] + Vector3.down * (4.9f * t * t * 0.6f);
                    }
                }
                yield return null;
            }

            if (jv != null)
            {
                // Renderers are only hidden here; removing the network object is left to
                // DestroyLater on the master.
                foreach (var r in rends) { if (r != null) { r.enabled = false; } }
            }
        }

        private IEnumerator DestroyLater(JungleVine jv, float t)
        {
            yield return new WaitForSeconds(t);
            // Destroyed only if the vine still exists and has a network view, with a failure
            // logged rather than thrown.
            if (jv != null && jv.photonView != null)
            {
                try { PhotonNetwork.Destroy(jv.gameObject); }
                catch (Exception e) { Log.Warn(Cat, "删除藤蔓失败: " + e.Message); }
            }
        }

        private static void Tint(JungleVine jv, Color c)
        {
            foreach (var rr in jv.GetComponentsInChildren<Renderer>()) { SetColor(rr.material, c); }
        }

        private static void SetColor(Material m, Color c)
        {
            // Sets the first color property the material has, in the order _BaseColor, _Color,
            // _Tint; a material with none of them is left unchanged.
            foreach (string prop in new string[] { "_BaseColor", "_Color", "_Tint" })
            {
                if (m.HasProperty(prop)) { m.SetColor(prop, c); return; }
            }
        }

        // ---------------- 阵风 / 声音 ----------------
        private void SetupGustAudio()
        {
            // No audio source is created when gusts are off.
            if (!plan.g.Gusts) { return; }
            try // 找以风声/阵风命名的 AudioClip
            {
                AudioClip pick = null;
                int rank = 0;
                foreach (var c in Resources.FindObjectsOfTypeAll<AudioClip>())
                {
                    string n = c.name.ToLowerInvariant();
                    // Ranks clip names: "gust" 5, "wind" 3, "storm" 2; clips of 1.5 s or less are
                    // ignored. A clip replaces the pick only on a strictly higher rank, so the
                    // first found wins ties.
                    int r = n.Contains("gust") ? 5 : n.Contains("wind") ? 3 : n.Contains("storm") ? 2 : 0;
                    if (r > 0 && c.length > 1.5f && r > rank) { pick = c; rank = r; }
                }
                _gustClip = pick;
                _gustAudio = gameObject.AddComponent<AudioSource>();
                _gustAudio.spatialBlend = 0f;   // 2D，不随距离衰减
                _gustAudio.playOnAwake = false;
                Log.Info(Cat, "阵风声音: " + (pick != null ? pick.name + " (" + pick.length.ToString("F1") + "s)" : "没找到风声，只显示文字提示"));
            }
            catch (Exception e) { Log.Warn(Cat, "阵风声音初始化失败: " + e.Message); }
        }

        /// <summary>每 34 秒一次阵风，开始时间在周期内随机：先预警 2.5 秒，再吹 5 秒。方向每次随机。</summary>
        private bool GustState(double t, out int k, out bool warning, out bool active, out Vector3 dir)
        {
            // Example at t = 100: k = 2, the cycle starts at 68, and offset is 4 + 20.5h for hash
            // h. With h = 0.5 the start is 82.25, the warning runs 79.75 to 82.25 and the gust
            // 82.25 to 87.25. With h in 0..1, warning and gust stay inside their own cycle.
            k = (int)System.Math.Floor(t / GustPeriod);
            float offset = 4f + Fx.Hash01(plan.seed, k) * (GustPeriod - 5f - 8.5f);
            double start = k * (double)GustPeriod + offset;
            warning = t >= start - GustWarn && t < start;
            active = t >= start && t < start + GustLen;
            // A second hash, seeded with seed + 17, gives a horizontal direction; every client
            // gets the same value from the same seed and k.
            float ang = Fx.Hash01(plan.seed + 17, k) * Mathf.PI * 2f;
            dir = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
            return warning || active;
        }

        private float HeightFactor(Vector3 p)
        {
            // Maps height above S onto 0..1 across the span up to apexY, which is at least 30 m.
            // For example, S.y 10, apex 70 and body at 40 give 0.5.
            return Mathf.Clamp01((p.y - plan.S.y) / Mathf.Max(30f, plan.apexY - plan.S.y));
        }

        private bool InRegion(Vector3 p)
        {
            // Gusts apply only inside the plan region widened 60 m across and 40 m vertically, and
            // more than 12 m above S.
            var b = plan.region; b.Expand(new Vector3(60f, 40f, 60f));
            return b.Contains(p) && p.y > plan.S.y + 12f;   // 在"岛区上方"才有风
        }

        private void UpdateGusts()
        {
            GustText = "";
            if (!plan.g.Gusts || _segmentLeft) { return; }

            var me = Character.localCharacter;
            if (me == null || me.data.dead) { return; }
            if (!InRegion(me.Center)) { return; }

            if (GustState(NetTime(), out int k, out bool warn, out bool on, out _))
            {
                GustText = warn ? "!! 狂风将至！抓紧岩壁！ !!" : "!! 阵风 !!";
                // The sound plays once per gust index, louder with height: volume × (0.4 + 0.6 ×
                // height factor).
                if (warn && _lastGustWarned != k)
                {
                    _lastGustWarned = k;
                    if (_gustAudio != null && _gustClip != null)
                    {
                        _gustAudio.PlayOneShot(_gustClip, Cfg.GustVolume.Value * (0.4f + 0.6f * HeightFactor(me.Center)));
                    }
                    Log.Debug(Cat, "阵风 #" + k + " 预警");
                }
                else if (on && Time.time > _nextGustShake && GamefeelHandler.instance != null)
                {
                    _nextGustShake = Time.time + 0.3f;
                    GamefeelHandler.instance.AddPerlinShake(1.5f + 3f * HeightFactor(me.Center), 0.3f, 10f);
                }
            }
        }

        private void FixedUpdate()
        {
            if (!built || !plan.g.Gusts || _segmentLeft) { return; }
            var me = Character.localCharacter;
            if (me == null || me.data.dead) { return; }
            if (!InRegion(me.Center)) { return; }
            // Runs in FixedUpdate so the push is applied at the physics step; it needs the same
            // shared-time gust state as UpdateGusts.
            if (!GustState(NetTime(), out int k, out _, out bool on, out Vector3 dir)) { return; }
            if (!on) { return; }

            float hf = HeightFactor(me.Center);
            // 越高风越大
            float acc = 18f * plan.g.GustStrength * (0.25f + 0.75f * hf);
            if (me.data.fallSeconds > 0.01f) { acc *= 0.5f; }   // 已经在乱摔就少推一点
            // The check comes after the force is computed but before it is applied, so a player
            // gripping a climb handle feels no push at all.
            if (me.data.currentClimbHandle != null) { return; } // 正抠在岩点上，不推

            try
            {
                me.AddForceAtPosition(dir * acc, me.Center, 2f);
                if (me.data.isClimbing)
                {
                    // 风越大，维持手扒的体力消耗越高；越高越容易打滑
                    me.refs.climbing.climbingStamMinimumMultiplier =
                        Mathf.Max(me.refs.climbing.climbingStamMinimumMultiplier, 1.0f + 2.0f * hf * plan.g.GustStrength);
                    me.data.slippy = Mathf.Max(me.data.slippy, 0.35f * hf);
                }
            }
            catch (Exception e) { Log.Warn(Cat, "阵风施力失败: " + e.Message); }
        }

        // ---------------- 进度 / 坠海 / 闯关 ----------------
        private void UpdateProgressAndRescue()
        {
            var me = Character.localCharacter;
            if (me == null || me.data.dead || _segmentLeft) { return; }
            Vector3 p = me.Center;

            // Resetting to the current height on ground and taking the peak while airborne makes
            // the later fall height equal the peak minus the current Y.
            if (me.data.isGrounded) { _maxYSinceGround = p.y; }
            else { _maxYSinceGround = Mathf.Max(_maxYSinceGround, p.y); }

            // 踩到主路线节点 = 到达点
            if (Time.time > _nextProgressCheck && me.data.isGrounded)
            {
                _nextProgressCheck = Time.time + 0.3f;
                // Every 0.3 seconds while grounded, the island underfoot within 3.5 m is looked up
                // on the route. IndexOf returns −1 for islands off the route, so only main nodes
                // further along than any reached before advance _reached.
                if (Physics.Raycast(p, Vector3.down, out var h, 3.5f,
                    (int)HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                {
                    var isl = h.collider.GetComponentInParent<SkyIsland>();
                    if (isl != null)
                    {
                        int idx = plan.route.IndexOf(isl.spec.id);
                        if (idx > _reached)
                        {
                            _reached = idx;
                            Log.Info(Cat, "到达主路线节点 " + idx + "（" + isl.spec.kind + "），高度 " + p.y.ToString("F0") + "m");
                        }
                    }
                }
            }

            // FallRespawn 2 turns rescue off; 1 always returns to node 0; any other value returns
            // to the node before the furthest one reached.
            if (plan.g.FallRespawn == 2) { return; }
            if (Time.time < _lastRescue + 4f) { return; }

            bool inWater = p.y < plan.seaY - 0.6f;
            // Falling means within 5 m of sea level, dropping faster than 10 m/s, and more than 48
            // m across from S, so a fast drop near the beach is not treated as a fall.
            bool falling = p.y < plan.seaY + 5f &&
                           me.data.avarageVelocity.y < -10f &&
                           new Vector2(p.x - plan.S.x, p.z - plan.S.z).magnitude > 48f;
            if (!inWater && !falling) { return; }
            // 在海滩的水里：海滩有平坦的浅滩可以走，不用送回去
            if (new Vector2(p.x - plan.S.x, p.z - plan.S.z).magnitude < 40f && !falling && p.y > plan.seaY - 3f) { return; }

            _lastRescue = Time.time;
            int rb = plan.g.FallRespawn == 1 ? 0 : Mathf.Max(0, _reached - 1);
            IslandSpec target = plan.Get(plan.route[rb]);
            // Each player's actor number sets an angle, so rescued players land spread around the
            // island top. The offset is at most 35 percent of the radius, capped at 6 m; a 10 m
            // radius gives 3.5 m.
            float ang = (PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 1) * 1.7f;
            Vector3 to = target.top + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * Mathf.Min(target.radius * 0.35f, 6f);
            // Snaps the target to terrain found up to 40 m below the top, when there is any,
            // before adding 1.6 m of clearance.
            if (Physics.Raycast(to + Vector3.up * 20f, Vector3.down, out var h2, 60f,
                    (int)HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
            {
                to = h2.point;
            }
            to += Vector3.up * 1.6f;

            float dropped = _maxYSinceGround - p.y;
            // Falls of more than 20 m cost the configured injury; shorter ones cost a flat 3
            // percent.
            float injury = dropped > 20f ? plan.g.FallInjury : 0.03f;
            Log.Info(Cat, "落海！从 " + dropped.ToString("F0") + "m 高掉下来，扣伤 " + (injury * 100f).ToString("F0") +
                          "%，送回节点 " + rb + "（" + target.kind + "）" + Log.V(to));
            try
            {
                me.photonView.RPC("WarpPlayerRPC", RpcTarget.All, to, true);
                if (injury > 0f) { me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, injury); }
            }
            catch (Exception e) { Log.Warn(Cat, "落海传送失败: " + e.Message); }
            // The message stays for four seconds; Update clears RescueText once _rescueTextUntil
            // has passed.
            RescueText = "落海！-" + (injury * 100f).ToString("F0") + "% · 回到" + (rb == 0 ? "海滩" : "第 " + rb + " 座主岛");
            _rescueTextUntil = Time.time + 4f;
        }

        // ---------------- 闯关检测 ----------------
        private void UpdateSegmentWatcher()
        {
            var mh = Singleton<MapHandler>.Instance;
            if (mh == null) { return; }
            int seg = mh.currentSegment;
            // The switch happens once, the first time the map segment is 1 or higher.
            if (!_segmentLeft && seg >= 1)
            {
                _segmentLeft = true;
                _segmentLeftAt = Time.time;
                GustText = "";
                Log.Info(Cat, "大家进入第二关了：停止阵风和落海救援，20 秒后隐藏浮岛（王座岛保留）");
            }
            if (_segmentLeft && !_islandsHidden && Time.time > _segmentLeftAt + 20f)
            {
                _islandsHidden = true;
                int hidden = 0;
                foreach (var kv in builder.Islands)
                {
                    var spec = kv.Value.spec;
                    if (spec.kind == IslandKind.Throne) { continue; }
                    // Throne islands and islands whose top lies within 40 m across of C stay
                    // visible; all other islands and every bridge are deactivated.
                    if (new Vector2(spec.top.x - plan.C.x, spec.top.z - plan.C.z).magnitude < 40f) { continue; }  // 靠近 C 点的保留
                    kv.Value.gameObject.SetActive(false);
                    hidden++;
                }
                foreach (var kv in builder.Bridges) { kv.Value.gameObject.SetActive(false); }
                Log.Info(Cat, "已隐藏 " + hidden + " 座浮岛以节省性能");
            }
        }

        // ---------------- 主循环 ----------------
        private void Update()
        {
            if (!built) { return; }
            try
            {
                // Checked every frame, so a client that becomes master later also runs
                // MasterSpawn, which then skips spawning if this map's vines already exist.
                if (!_masterSpawned && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
                {
                    StartCoroutine(MasterSpawn());
                }
                if (_vinePrefab != null) { UpdateVines(); }   // 房主也要跑：给藤蔓上色、驱动断链动画
                UpdateGusts();
                UpdateProgressAndRescue();
                UpdateSegmentWatcher();
                UpdateSpores();
                UpdateClimbMeter();
                if (Time.time > _rescueTextUntil) { RescueText = ""; }
            }
            catch (Exception e) { Log.Warn(Cat, "运行时出错: " + e); }
        }

        private void UpdateClimbMeter()
        {
            var me = Character.localCharacter;
            if (me == null) { return; }
            // Counts only wall climbing with stamina left; rope and vine climbing are excluded.
            bool climbing = me.data.isClimbing && !me.data.isRopeClimbing && !me.data.isVineClimbing && !me.OutOfStamina();
            float stam = me.GetTotalStamina();
            float y = me.Center.y;
            if (climbing && !_meterOn)
            {
                _meterOn = true; _meterY = y; _meterStam = stam; return;
            }
            if (!_meterOn) { return; }
            float usedStam = _meterStam - stam;
            float gainY = y - _meterY;
            // A run of climbing ends when climbing stops or stamina rises by more than 0.02 since
            // the start.
            if (!climbing || stam > _meterStam + 0.02f)   // 这一段结束（体力涨回去了说明脱手了）
            {
                _meterOn = false;
                // Example: starting at Y 10 with stamina 0.9 and ending at Y 14 with 0.6 adds 4 m
                // and 0.3 stamina, giving about 13.3 m per unit of stamina. Runs that use 0.08 or
                // less, or gain 0.5 m or less, are left out.
                if (usedStam > 0.08f && gainY > 0.5f)
                {
                    _meterSumY += gainY; _meterSumStam += usedStam;
                    float perFull = _meterSumY / Mathf.Max(0.01f, _meterSumStam);
                    ClimbMeterText = "实测满体力可爬 ≈" + perFull.ToString("F1") + "m";
                    Log.Info("调试", "攀爬实测: 这一段爬高 " + gainY.ToString("F1") + "m 用掉体力 " +
                                   (usedStam * 100f).ToString("F0") + "% → 累计平均『满体力可向上爬 " +
                                   perFull.ToString("F1") + " 米』（配置 ClimbHeight=" + plan.g.ClimbHeight + "）");
                }
            }
        }

        // ---------------- 孢子区 ----------------
        private float _nextSpore;
        private void UpdateSpores()
        {
            // Checked twice a second; each check adds 0.02 spores for the first zone the player is
            // inside, so overlapping zones do not add more.
            if (Time.time < _nextSpore) { return; }
            _nextSpore = Time.time + 0.5f;
            var me = Character.localCharacter;
            if (me == null || me.data.dead) { return; }
            foreach (var z in builder.SporeZones)   // xyz=位置 w=半径
            {
                if (Vector3.Distance(me.Center, new Vector3(z.x, z.y, z.z)) < z.w)
                {
                    me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Spores, 0.02f);
                    return;
                }
            }
        }

        public string DebugLine()
        {
            if (!built) { return "Skyfall Isles: 未生成（看日志）"; }
            var me = Character.localCharacter;
            string myH = me != null ? me.Center.y.ToString("F0") + "m" : "-";
            // GustState is called here only for its out values, to report the current gust index
            // and phase.
            GustState(NetTime(), out int k, out bool warn, out bool on, out _);
            return "Skyfall Isles " + Plugin.Version + " | 种子 " + plan.seed + " | 节点 " + _reached + "/" + (plan.route.Count - 1) +
                   " | 高度 " + myH + " | 阵风#" + k + " " + (on ? "进行中" : warn ? "预警" : "-") +
                   " | 藤蔓 " + _vines.Count + "/" + plan.vines.Count +
                   " | " + ClimbMeterText;
        }
    }
}
