/*
 * Turns the plan into scene objects under one root transform. Build first makes the base and
 * per-kit materials, then builds every island body with its collider, then records keep-out
 * circles for plan features before dressing island tops, so scattered props, ruins and zone
 * features leave room for the hazards and mechanisms built afterwards. Islands is the lookup those
 * later builders use, and each one quietly skips a plan entry whose island failed. All top-side
 * placement draws from one seeded stream, so the order of calls fixes the layout. Afterwards
 * moving islands get their materials swapped and CheckColliders adds colliders to large models
 * that lack one; BuildClouds and ChainPad are called separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace SkyfallIsles
{
    /// <summary>场景构建器。挂在同一个根物体下，清晰易删。</summary>
    internal class Builder
    {
        /// <summary>
        /// Category tag passed first to every Log call in this class.
        /// </summary>
        private const string Cat = "建造";

        /// <summary>
        /// Base materials set up by MakeMaterials. The first kit uses them as they are and the
        /// other kits derive theirs from them, so they must exist before MakeKitMaterials runs.
        /// </summary>
        private Material _top;
        private Material _rock;
        private Material _slip;
        private Material _shaky;
        private Material _wood;
        private Material _poison;
        private Material _spike;
        private Material _mush;
        private Material _spore;
        private Material _ruin;
        private Material _spider;
        private Material _thorn;
        private Material _dark;
        /// <summary>
        /// Materials for the flat patches Stain lays on the ground around hazards and mechanisms.
        /// Each is DarkOf applied to the top material, falling back to a hazard or top material
        /// when the top has no color property.
        /// </summary>
        private Material _stainPoison;
        private Material _stainSpore;
        /// <summary>
        /// Public tallies. Within this class they are only incremented and then printed in Build's
        /// summary logs, so they steer nothing here.
        /// </summary>
        public int shelterCount;
        public int waterfallCount;
        public int bigRuinCount;
        public int giantCount;
        private Material _gold;
        private Material _stainGold;
        private Material _stainWind;
        public int undersideParts;
        public int landmarkCount;
        public int propsDropped;
        public int undersideSolid;
        public int decorCount;
        public int beamCount;
        public int ruinCount;
        public int noColliderFixed;
        public int darkFaceTotal;
        public int darkIslands;
        public int stainCount;
        public int ambientCount;
        public int decorWanted;
        public int treeMesh;
        public int treeCaps;
        public int pricklyMade;
        public int resat;
        /// <summary>
        /// Static, so the generated cloud texture is made once and shared by every Builder.
        /// </summary>
        private static Texture2D _cloudTex;
        private readonly SceneInfo _info;
        private readonly Plan _plan;
        private readonly Transform _root;
        private readonly int _layer;
        /// <summary>
        /// The one stream for all top-side placement, seeded from the plan seed in the constructor.
        /// Every draw advances it, so adding, removing or reordering a draw anywhere shifts
        /// everything placed after it. Underside and BuildClouds use separate streams, so their
        /// draws do not move this one.
        /// </summary>
        private readonly Rng _rng;

        /// <summary>
        /// Keyed by island id and filled by BuildIsland and BuildBeach. Dress, temples, pads,
        /// vents, fires, poison patches and spiders look islands up here and return without
        /// building when an island is absent, for example after its build threw.
        /// </summary>
        public readonly Dictionary<int, SkyIsland> Islands = new Dictionary<int, SkyIsland>();
        public readonly Dictionary<int, ShakyRock> Shaky = new Dictionary<int, ShakyRock>();
        public readonly Dictionary<int, SkyBridge> Bridges = new Dictionary<int, SkyBridge>();
        public readonly Dictionary<int, SpikeTrap> Spikes = new Dictionary<int, SpikeTrap>();
        public readonly Dictionary<int, SpiderAmbush> Spiders = new Dictionary<int, SpiderAmbush>();
        public readonly List<Vector4> SporeZones = new List<Vector4>();
        public readonly Dictionary<int, TempleMachine> Temples = new Dictionary<int, TempleMachine>();
        public readonly List<TornadoPad> Pads = new List<TornadoPad>();
        /// <summary>
        /// Keep-out circles per island id, stored as (x, y, z, radius). FreeSpot reads only x, z
        /// and the radius, so height plays no part. Circles are only ever added.
        /// </summary>
        public readonly Dictionary<int, List<Vector4>> Avoid = new Dictionary<int, List<Vector4>>();

        // 装饰风格选择
        private readonly List<Builder.KitMats> _kits = new List<Builder.KitMats>();

        /// <summary>
        /// Beach islands and levels with a single kit always get the first kit; otherwise ZoneOf's
        /// index is clamped into the list, so a zone past the last kit reuses the last one. Returns
        /// null only while _kits is still empty, that is before MakeKitMaterials has run.
        /// </summary>
        private Builder.KitMats KitFor(IslandSpec s)
        {
            if (_kits.Count <= 1 || s.kind == IslandKind.Shore) return _kits.Count > 0 ? _kits[0] : null;
            return _kits[Mathf.Clamp(ZoneOf(s), 0, _kits.Count - 1)];
        }

        /// <summary>主岛按所在的一级站；别的岛按最近的一级站。踏脚石和岩架在两级之间按高度过渡。</summary>
        private int ZoneOf(IslandSpec s)
        {
            // The result is cached per spec object, so each island's zone is worked out once and
            // every later KitFor call for it agrees.
            if (_zoneCache.TryGetValue(s, out var z)) return z;
            var route = _plan.route;
            int tier = s.tier;
            // Loose tier-0 pieces (debris, ledges, giants) and any other non-beach tier-0 island
            // more than 25 m above the spawn point S take the tier of the closest route station
            // instead. Closeness weights height difference by 2 and horizontal distance by 0.5: a
            // station 10 m higher and 20 m away scores 10 * 2 + 20 * 0.5 = 30.
            if (tier == 0 && s.kind != IslandKind.Shore && (s.kind == IslandKind.Debris || s.kind == IslandKind.Ledge
                                                            || s.kind == IslandKind.Giant || s.top.y > _plan.S.y + 25f) && route.Count > 0)
            {
                float best = float.MaxValue;
                for (int i = 0; i < route.Count; i++)
                {
                    var t = _plan.Get(route[i]);
                    float d = Mathf.Abs(t.top.y - s.top.y) * 2f + new Vector2(t.top.x - s.top.x, t.top.z - s.top.z).magnitude * 0.5f;
                    if (d < best) { best = d; tier = t.tier; }
                }
            }
            // The kit index of the island's own tier; it may be replaced just below.
            z = _plan.KitOfTier(tier);
            // Steps and ledges between two stations whose kits differ can switch to the upper
            // station's kit. f is the island's height as a fraction of the way from station tier
            // to station tier + 1, and j is a jitter of up to ±0.1 taken from the low 16 bits of
            // shapeSeed. Example: stations at 100 m and 140 m and an island at 130 m give f =
            // 0.75, so it switches unless j is below -0.05.
            bool tall = s.kind == IslandKind.Step || s.kind == IslandKind.Ledge;
            if (tall && tier + 1 < route.Count)
            {
                int up = _plan.KitOfTier(tier + 1);
                if (up != z)
                {
                    var a = _plan.Get(route[tier]); var b = _plan.Get(route[tier + 1]);
                    // When the two stations are less than 1 m apart in height f is 0, which avoids
                    // dividing by a near-zero gap; since j is at most 0.1, such islands always
                    // keep the lower kit.
                    float f = Mathf.Abs(b.top.y - a.top.y) < 1f ? 0f : (s.top.y - a.top.y) / (b.top.y - a.top.y);
                    // Low 16 bits of 0 give -0.1, 65535 gives +0.1, and 32768 gives about 0.
                    float j = ((s.shapeSeed & 0xFFFF) / 65535f - 0.5f) * 0.2f;
                    if (f + j > 0.7f) z = up;
                }
            }
            _zoneCache[s] = z;
            return z;
        }
        /// <summary>
        /// Keyed by the spec object itself.
        /// </summary>
        private readonly Dictionary<IslandSpec, int> _zoneCache = new Dictionary<IslandSpec, int>();
        /// <summary>
        /// Number of islands built with each kit name, read only by Build's style log.
        /// </summary>
        public readonly Dictionary<string, int> kitUse = new Dictionary<string, int>();
        /// <summary>
        /// Ordinal sorting keeps the logged order of feature names the same under every culture.
        /// </summary>
        public readonly SortedDictionary<string, int> featureCount = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public readonly List<SteamVent> Vents = new List<SteamVent>();
        public readonly List<FireJet> Fires = new List<FireJet>();
        /// <summary>
        /// Reasons scattered decor was not placed, counted by Rej and listed in Build's decor log.
        /// </summary>
        public readonly SortedDictionary<string, int> decorRejected = new SortedDictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Creates one KitMats per biome kit in kit order, so a zone index from ZoneOf maps
        /// straight to a list position. When SceneInfo lists no kits, a single fallback kit built
        /// from the scene-wide prototype lists is used, which guarantees at least one entry.
        /// </summary>
        private void MakeKitMaterials()
        {
            // 装饰目录
            var kits = _info.kits.Count > 0 ? _info.kits
                : new List<BiomeKit> { new BiomeKit { name = "Shore", trees = _info.protoTrees, rocks = _info.protoRocks, bushes = _info.protoBushes } };
            // Non-first kits get an Fx.Tint result for their top only when the top material has
            // one of these color properties; otherwise they share the base top material.
            bool coloredTop = _top != null && new[] { "_BaseColor", "_Color", "_Tint", "_MainColor", "_TintColor" }.Any(_top.HasProperty);
            // 存档地图的场景里带着前几版的箱子原型；留着会被诱饵抽到、盖在 CC_Crate_Closed 名下
            int junk = 0;
            // Prototypes that SceneScan.IsJunk flags are removed in place from the scene-wide
            // lists and from every kit before any kit is used, so scattering, landmarks and pad
            // stones never draw them. The fallback kit shares the scene-wide lists, so its entries
            // are already gone when the second loop reaches it.
            foreach (var l in new[] { _info.protoTrees, _info.protoRocks, _info.protoBushes })
                junk += l.RemoveAll(SceneScan.IsJunk);
            foreach (var k in kits)
                foreach (var l in new[] { k.trees, k.rocks, k.bushes })
                    junk += l.RemoveAll(SceneScan.IsJunk);
            if (junk > 0) Log.Info(Cat, $"去掉了 {junk} 种像箱子/箱盖的装饰原型");

            for (int i = 0; i < kits.Count; i++)
            {
                var kit = kits[i];
                var m = new KitMats { kit = kit };
                // 海滩顶上用复制的海滩网格，材质必须当白色来染；装饰色由顶点色提供，否则是双重染色
                var white = _info.topNeedsColor ? _info.topColor : Color.white;
                // The first kit reuses the base materials unchanged, including the falling-rock
                // material for both shaky slots.
                if (i == 0)
                {
                    m.top = _top; m.rock = _rock; m.slip = _slip; m.shaky = _shaky; m.dark = _dark; m.vtx = white;
                    m.shakyTop = _shaky;
                }
                else
                {
                    // When color comes from vertices, the kit tint is multiplied into the vertex
                    // color rather than into the material. Example: top color (0.8, 0.7, 0.6) and
                    // topTint (1, 0.5, 1) give vertex color (0.8, 0.35, 0.6) with the top color's
                    // alpha.
                    if (_info.topNeedsColor)
                    {
                        m.top = _top;
                        m.vtx = new Color(white.r * kit.topTint.r, white.g * kit.topTint.g, white.b * kit.topTint.b, white.a);
                    }
                    else
                    {
                        m.top = coloredTop ? Fx.Tint(_top, kit.topTint, -1f) : _top;
                        m.vtx = white;
                    }
                    // A kit's own rock material wins; otherwise the base rock goes through Fx.Tint
                    // with the kit's rockTint. The kit's slip and dark materials are then derived
                    // from this rock, not from the base one.
                    m.rock = kit.rockMat != null ? kit.rockMat : Fx.Tint(_rock, kit.rockTint, -1f);
                    m.slip = Fx.Tint(m.rock, new Color(0.55f, 0.62f, 0.75f), 0.85f);
                    m.shaky = _shaky;
                    m.shakyTop = _shaky; // 抖石的顶面也必须吃到自己的身份色
                    // Falls back to the base dark material when the kit rock has no color
                    // property.
                    m.dark = DarkOf(m.rock, new Color(0.30f, 0.29f, 0.30f), kit.name + " 岩石") ?? _dark;
                }
                // Hanging roots use the wood material, or the kit rock when there is no wood,
                // passed through Fx.Tint with the kit's rootTint; the kit rock is used if that
                // yields null.
                m.root = Fx.Tint(_wood ?? m.rock, kit.rootTint, -1f) ?? m.rock;
                _kits.Add(m);
            }
        }

        // ---------- 避让与高度查询 ----------
        public void Keep(int island, Vector3 p, float r)
        {
            // Creates the island's list on first use. Entries are appended and never removed, so
            // every later placement has to respect everything recorded earlier.
            if (!Avoid.TryGetValue(island, out var l)) Avoid[island] = l = new List<Vector4>();
            l.Add(new Vector4(p.x, p.y, p.z, r));
        }

        /// <summary>
        /// A point is free when its horizontal distance to every recorded centre is at least that
        /// circle's radius plus r; an island with no list is always free. Example: a circle of
        /// radius 2 at (0, 0) and a tree needing 2 m at (3, 0): 3 &lt; 2 + 2, so the spot is
        /// refused.
        /// </summary>
        private bool FreeSpot(int island, Vector3 p, float r)
        {
            if (!Avoid.TryGetValue(island, out var l)) return true;
            foreach (var c in l)
                if (new Vector2(c.x - p.x, c.z - p.z).magnitude < c.w + r) return false;
            return true;
        }

        // ---------- 建造 ----------
        public Builder(SceneInfo info, Plan plan, Transform root)
        {
            _info = info; _plan = plan; _root = root;
            _layer = info.terrainLayer;
            // The stream depends only on the plan seed, so the same plan gives the same placement
            // as long as the draw order is unchanged.
            _rng = new Rng(plan.seed ^ 0x51ED);
        }

        /// <summary>
        /// Order matters: materials first; every island body next, because later steps raycast
        /// against island colliders and look islands up by id; keep-out circles for plan features
        /// before Dress, so scattered decor leaves room for pads, vents and temples built
        /// afterwards; mechanism and hazard builders after that. Each step is wrapped so one
        /// failing entry is logged and the rest still build.
        /// </summary>
        public void Build(bool vinesAsBeams)
        {
            MakeMaterials();
            // An island whose build throws before registering is logged and skipped; it never
            // reaches Islands, so Dress and every feature planned on it are skipped as well.
            foreach (var s in _plan.islands)
                try { BuildIsland(s); } catch (Exception e) { Log.Error(Cat, $"岛 #{s.id} ({s.kind}) 建造失败: {e}"); }
            // The seabed is built once, after the islands, and is not entered in Islands.
            BuildSeabed();

            // Islands hosted on another island reserve a circle on the host's top of their own
            // radius plus 1.5 m, so decor does not grow into them.
            foreach (var s in _plan.islands)
                if (s.host >= 0) Keep(s.host, s.top, s.radius + 1.5f);
            // Temple plates reserve 3 m and each pillar 2.6 m around its x, y, z; the pillar's
            // fourth component is its height, used by BuildTemple.
            foreach (var t in _plan.temples) { Keep(t.island, t.plate, 3f); foreach (var p in t.pillars) Keep(t.island, new Vector3(p.x, p.y, p.z), 2.6f); }
            foreach (var pad in _plan.pads) Keep(pad.island, pad.pos, 3.5f);
            foreach (var v in _plan.vents) Keep(v.island, v.pos, 2.6f);
            // Only mobs without a parent reserve ground, with 1.6 m for skeletons and 1.2 m for
            // other types.
            foreach (var m in _plan.mobs) if (m.parent < 0) Keep(m.island, m.pos, m.type == MobType.Skeleton ? 1.6f : 1.2f);
            foreach (var f in _plan.fires) Keep(f.island, f.pos, 2f);
            // Dress runs only for islands that were actually built; if it throws, the island body
            // stays in place.
            foreach (var s in _plan.islands)
                if (Islands.TryGetValue(s.id, out var isl))
                    try { Dress(s, isl); } catch (Exception e) { Log.Error(Cat, $"岛 #{s.id} 装饰失败: {e}"); }
            foreach (var t in _plan.temples) try { BuildTemple(t); } catch (Exception e) { Log.Error(Cat, $"神殿 #{t.id} 失败: {e}"); }
            foreach (var p in _plan.pads) try { BuildPad(p); } catch (Exception e) { Log.Error(Cat, $"旋风跳台 #{p.id} 失败: {e}"); }

            foreach (var v in _plan.vents) try { BuildVent(v); } catch (Exception e) { Log.Error(Cat, $"喷气口 #{v.id} 失败: {e}"); }
            foreach (var f in _plan.fires) try { BuildFire(f); } catch (Exception e) { Log.Error(Cat, $"喷火柱 #{f.id} 失败: {e}"); }

            foreach (var g in _plan.giants) try { BuildGiant(g); } catch (Exception e) { Log.Error(Cat, $"远景巨岛失败: {e}"); }

            foreach (var b in _plan.bridges) try { BuildBridge(b); } catch (Exception e) { Log.Error(Cat, $"木桥 #{b.id} 失败: {e}"); }
            foreach (var p in _plan.patches) try { BuildPatch(p); } catch (Exception e) { Log.Error(Cat, $"毒菌 #{p.id} 失败: {e}"); }
            foreach (var sp in _plan.spiders) try { BuildSpider(sp); } catch (Exception e) { Log.Error(Cat, $"蜘蛛 #{sp.id} 失败: {e}"); }
            // With vinesAsBeams the planned vines become solid stone beams; otherwise nothing here
            // builds them.
            if (vinesAsBeams)
                foreach (var v in _plan.vines) try { BuildBeam(v); } catch (Exception e) { Log.Error(Cat, $"石梁 #{v.id} 失败: {e}"); }

            // 会动的岛由整座岛在代码里移动，它的模型用跟着岛一起动的贴图；
            // 其余岛全部不许带速度，否则脚下一空就立刻退出飞行状态
            int liveFix = 0;
            // Only drifting or shaky islands are visited. Every non-particle renderer under the
            // island's visual has each material replaced by what Fx.LocalUV returns when that
            // differs, and sharedMaterials is reassigned only when something changed, counting
            // once per renderer.
            foreach (var vp in Islands)
            {
                var sp = vp.Value.spec;
                if (!(sp.drift || sp.shaky) || vp.Value.visual == null) continue;
                foreach (var r in vp.Value.visual.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer) continue;
                    var mats = r.sharedMaterials; bool ch = false;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        var lv = Fx.LocalUV(mats[i]);
                        if (lv != mats[i]) { mats[i] = lv; ch = true; }
                    }
                    if (ch) { r.sharedMaterials = mats; liveFix++; }
                }
            }
            Log.Info(Cat, $"会动的岛: {liveFix} 个模型改用跟着岛走的贴图（新建材质 {Fx.localUVCount} 个）");
            // Pushes every transform set above into the physics scene so the collider bounds read
            // by CheckColliders match where objects were placed.
            UnityEngine.Physics.SyncTransforms();
            // Runs last so it sees every object built above; if it throws, the failure is logged
            // and nothing built is undone.
            try { CheckColliders(); } catch (Exception e) { Log.Error(Cat, $"碰撞检查出错: {e}"); }
            Log.Info(Cat, $"建造完成: 岛 {Islands.Count}，抖石 {Shaky.Count}，木桥 {Bridges.Count}，尖刺 {Spikes.Count}，蜘蛛 {Spiders.Count}，孢子区 {SporeZones.Count}，装饰 {decorCount}，遗迹 {ruinCount}，石梁(藤蔓替代) {beamCount}，悬崖上能站的深色地皮 {darkFaceTotal} 块（{darkIslands} 座岛），毒/孢子范围染色 {stainCount} 处，挡风石 {shelterCount}，瀑布 {waterfallCount}，巨型遗迹 {bigRuinCount}，远景巨岛 {giantCount}，神殿 {Temples.Count}，旋风跳台 {Pads.Count}，补碰撞的装饰 {noColliderFixed}（树: 按模型形状 {treeMesh}，按倾斜补柱 {treeCaps}）");
            Log.Info(Cat, $"浮岛风格: {string.Join("，", kitUse.Select(kv => kv.Key + " " + kv.Value + " 座"))}；岛底垂根/钟乳石/碎石 {undersideParts} 件（{undersideSolid} 座岛的岛底有碰撞），地标 {landmarkCount} 个，氛围特效 {ambientCount} 处，因为会戳进别的岛而放弃的装饰 {propsDropped} 个，补上扎刺效果的仙人掌碰撞体 {pricklyMade} 个，按模型底部重新放到地面的 {resat} 个");
            Log.Info(Cat, $"装饰: 想放 {decorWanted} 件，放了 {decorCount} 件；没放成的原因: {string.Join("，", decorRejected.Select(kv => kv.Key + " " + kv.Value))}");
            Log.Info(Cat, $"机关: 喷气口 {Vents.Count}（其中弹射 {Vents.Count(v => v.launcher)}），喷火柱 {Fires.Count}");
            Log.Info(Cat, $"区域景观: {string.Join("，", featureCount.Select(kv => kv.Key + " " + kv.Value))}");
        }

        /// <summary>
        /// Base materials come from SceneInfo where present and otherwise from Fx.Tint applied to
        /// the scene's rock or top material. The dark material tries the rock, then the top, then
        /// plain rock. MakeKitMaterials runs at the end because it reads these fields.
        /// </summary>
        private void MakeMaterials()
        {
            _top = _info.topMat;                       // 母岛原材质
            _rock = _info.rockMat;
            _slip = Fx.Tint(_rock, new Color(0.55f, 0.62f, 0.75f), 0.85f);
            // Made once and shared by every kit, so shaky islands look the same in every zone.
            _shaky = ShakyMaterial(_rock);
            _wood = _info.woodMat ?? Fx.Tint(_rock, new Color(0.8f, 0.58f, 0.36f));
            _poison = _info.poisonMat ?? Fx.Tint(_rock, new Color(0.65f, 0.35f, 0.85f), 0.6f);
            _spike = Fx.Tint(_rock, new Color(0.35f, 0.35f, 0.38f), 0.6f);
            _mush = _info.mushroomMat ?? Fx.Tint(_rock, new Color(1.35f, 0.5f, 0.42f));
            _spore = Fx.Tint(_top, new Color(1.25f, 1.2f, 0.95f));
            _ruin = Fx.Tint(_rock, new Color(1.15f, 1.12f, 1.05f));
            _spider = Fx.Tint(_rock, new Color(0.18f, 0.14f, 0.14f), 0.5f);
            _thorn = _info.thornMat ?? _spike;
            // DarkOf returns null when a material has no color property, so each ?? moves on to
            // the next source.
            _dark = DarkOf(_rock, new Color(0.30f, 0.29f, 0.30f), "岩石")
                 ?? DarkOf(_top, new Color(0.30f, 0.29f, 0.30f), "地面")
                 ?? _rock;
            _stainPoison = DarkOf(_top, new Color(0.62f, 0.28f, 0.78f), "地面") ?? _poison;
            _stainSpore = DarkOf(_top, new Color(1.15f, 0.95f, 0.38f), "地面") ?? _spore;
            // The gold used for temple plates is derived from the ruin material, so both follow
            // the scene's rock color.
            _gold = Fx.Tint(_ruin, new Color(1.35f, 1.12f, 0.55f), 0.7f);
            _stainGold = DarkOf(_top, new Color(1.3f, 1.05f, 0.45f), "地面") ?? _gold;
            _stainWind = DarkOf(_top, new Color(0.8f, 0.92f, 1.15f), "地面") ?? _top;
            MakeKitMaterials();
        }

        /// <summary>链条末端的落脚台：一块圆台，底下挂一块石疙瘩。</summary>
        public void ChainPad(Vector3 end)
        {
            // The pad sits 0.55 m below the chain end. Its yaw is taken from the end position, so
            // the same end always turns the same way: an end at x 10, z 20 gives (530 + 620) % 360
            // = 70 degrees.
            var p = end - Vector3.up * 0.55f;
            var root = NewGO("SKI_ChainPad", _root, p, Quaternion.Euler(0, ((end.x * 53 + end.z * 31) % 360), 0));
            var mesh = MeshGen.Cylinder(1.25f, 1.6f, 1.1f, 9, true);
            var go = NewGO("Pad", root.transform, p - Vector3.up * 1.1f, root.transform.rotation);
            AddMesh(go, mesh, _top, _rock);
            // Both the top and rock materials are given; when the renderer then holds more
            // materials than the cylinder mesh has submeshes, it is reset to rock alone.
            if (go.GetComponent<MeshRenderer>().sharedMaterials.Length > mesh.subMeshCount)
                go.GetComponent<MeshRenderer>().sharedMaterials = new[] { _rock };
            var mc = go.AddComponent<MeshCollider>(); mc.sharedMesh = mesh; mc.convex = true;
            // The blob seed is derived from the end position, so the same chain end always gets
            // the same knob shape.
            var bm = MeshGen.Blob(1.3f, (int)(end.x * 100 + end.z * 7), 0.3f, 0.8f);
            var bg = NewGO("Knob", root.transform, p - Vector3.up * 1.6f, root.transform.rotation);
            AddMesh(bg, bm, _rock);
            var bc = bg.AddComponent<MeshCollider>(); bc.sharedMesh = bm; bc.convex = true;
            // Counts pads made through this public method; Build's summary logs do not print it.
            chainPads++;
        }

        public int chainPads;

        /// <summary>抖石用的纯橙色发光材质；找不到通用着色器时退回强染色的岩石。</summary>
        private static Material ShakyMaterial(Material rock)
        {
            // Looks up the URP Lit shader, then Simple Lit, by name. If Shader.Find returns null
            // for both, loaded materials are scanned for one already using either shader, and the
            // first found is taken.
            var sh = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Universal Render Pipeline/Simple Lit");
            if (sh == null)
                foreach (var mat in Resources.FindObjectsOfTypeAll<Material>())
                    if (mat != null && mat.shader != null && (mat.shader.name == "Universal Render Pipeline/Lit"
                        || mat.shader.name == "Universal Render Pipeline/Simple Lit")) { sh = mat.shader; break; }
            // Without either shader the falling rocks get Fx.Tint of the rock material with a
            // strong orange multiplier instead.
            if (sh == null) { Log.Warn(Cat, "会掉落的石头: 没找到通用着色器，改用强染色的岩石"); return Fx.Tint(rock, new Color(1.9f, 0.6f, 0.15f)); }
            var m = new Material(sh) { name = "SKI_ShakyOrange" };
            // 亮橙发光，远处一眼能看见
            var orange = new Color(1.0f, 0.45f, 0.05f);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", orange);
            if (m.HasProperty("_Color")) m.SetColor("_Color", orange);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.2f);
            // Emission is set only when the shader has an emission color; URP needs the keyword
            // enabled for that color to show, and the realtime flag makes it count as emissive for
            // lighting.
            if (m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", new Color(0.45f, 0.12f, 0.0f));
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            Log.Info(Cat, "会掉落的石头: 纯橙色发光材质（" + sh.name + "）");
            return m;
        }

        /// <summary>
        /// Returns Fx.Tint(src, mul, -1) only when src exposes one of the usual color properties,
        /// and null for a null source or a material without one, so callers can chain ?? fallbacks.
        /// The property name found is used only in the log.
        /// </summary>
        private static Material DarkOf(Material src, Color mul, string label)
        {
            if (src == null) return null;
            var key = new[] { "_BaseColor", "_Color", "_Tint", "_MainColor", "_TintColor" }.FirstOrDefault(src.HasProperty);
            if (key == null) { Log.Warn(Cat, $"{label}材质 {src.name} 没有颜色属性，没法染色"); return null; }
            var m = Fx.Tint(src, mul, -1f);
            Log.Info(Cat, $"染色材质: {label} {src.name} 的 {key} × {mul}");
            return m;
        }

        /// <summary>
        /// Parents without keeping world position, then sets the world pose, so pos and rot are
        /// world values whatever the parent's transform. The layer defaults to the terrain layer;
        /// purely visual objects pass 0.
        /// </summary>
        private GameObject NewGO(string name, Transform parent, Vector3 pos, Quaternion rot, int layer = -1)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.SetPositionAndRotation(pos, rot);
            go.layer = layer >= 0 ? layer : _layer;
            return go;
        }

        /// <summary>
        /// Materials are applied in the order given, one per submesh index.
        /// </summary>
        private static void AddMesh(GameObject go, Mesh m, params Material[] mats)
        {
            go.AddComponent<MeshFilter>().sharedMesh = m;
            go.AddComponent<MeshRenderer>().sharedMaterials = mats;
        }

        // ---------------- 浮岛本体 ----------------

        private void BuildIsland(IslandSpec s)
        {
            // Beaches copy the scene's beach terrain and go this way only when SceneInfo has beach
            // heights; without them a beach island takes the normal island path.
            if (s.kind == IslandKind.Shore && _info.beachH != null) { BuildBeach(s); return; }
            // The root sits at the island top with its tilt and yaw, and the same rotation is
            // handed to MeshGen.Island.
            var root = NewGO($"SKI_{s.kind}_{s.id}", _root, s.top, Quaternion.Euler(s.tiltX, s.yaw, s.tiltZ));
            var km = KitFor(s);
            { kitUse.TryGetValue(km.kit.name, out int u0); kitUse[km.kit.name] = u0 + 1; }
            var vtx = km.vtx;
            // MeshGen.lastDarkFaces is read right after this call, before any other Island call
            // could overwrite it.
            Mesh mesh = MeshGen.Island(s, vtx, root.transform.rotation);
            if (MeshGen.lastDarkFaces > 0) { darkFaceTotal += MeshGen.lastDarkFaces; darkIslands++; }

            // Moving islands draw their mesh on a child named Visual, while collider, rigidbody
            // and behaviours stay on the root; static islands draw on the root itself. Decor later
            // parents to visual either way.
            bool moving = s.shaky || s.drift;
            Transform visual = root.transform;
            if (moving)
            {
                var vgo = NewGO("Visual", root.transform, s.top, root.transform.rotation);
                visual = vgo.transform;
            }
            // Three material slots: top, side and dark. Shaky islands use shakyTop on top, which
            // MakeKitMaterials always sets to the falling-rock material, and that material on the
            // side too; slippery ones use the kit's slip material on the side, and all others the
            // kit rock. Slippery wins over shaky for the side.
            AddMesh(visual.gameObject, mesh, s.shaky ? (km.shakyTop ?? km.top) : km.top,
                s.slippery ? km.slip : (s.shaky ? km.shaky : km.rock), km.dark);

            // 碰撞
            var col = root.AddComponent<MeshCollider>();
            // The collider uses the same mesh as the renderer; Underside raycasts against it right
            // below, so it has to be assigned first.
            col.sharedMesh = mesh;
            // A failed underside only warns; the island is still registered.
            try { Underside(s, col, visual, km); } catch (Exception e) { Log.Warn(Cat, $"岛 #{s.id} 底部装饰失败: {e.Message}"); }

            // Moving islands get a kinematic, gravity-free rigidbody with interpolation, which
            // DriftIsland and ShakyRock receive as rb. Static islands have no rigidbody.
            Rigidbody body = null;
            if (moving)
            {
                body = root.AddComponent<Rigidbody>();
                body.isKinematic = true;
                body.useGravity = false;
                body.interpolation = RigidbodyInterpolation.Interpolate;
            }

            // Registered before the surface modifiers are added, so the island is already in
            // Islands even if a later step here throws.
            var mb = root.AddComponent<SkyIsland>();
            mb.spec = s; mb.col = col; mb.visual = visual;
            Islands[s.id] = mb;

            ClimbModifierSurface surf = null;
            // Slippery and shaky islands share one ClimbModifierSurface; each branch below adds
            // its own handler to it.
            if (s.slippery || s.shaky)
            {
                surf = root.AddComponent<ClimbModifierSurface>();
            }
            if (s.slippery)
            {
                // Climbing a slippery island costs 1.5 times the stamina at 0.85 times the speed.
                surf.staminaUsageMultiplier = 1.5f;
                surf.speedMultiplier = 0.85f;
                // 同时维持本地玩家 0.6 秒的 slippy
                surf.onClimbAction += c => { if (c != null && c.IsLocal) c.data.slippy = Mathf.Max(c.data.slippy, 0.6f); };
            }
            // Shaky islands use the spec's respawn time, or the plan-wide RespawnSeconds when that
            // is zero or less; both climbing and any collision call Touch.
            if (s.shaky)
            {
                var shaky = root.AddComponent<ShakyRock>();
                shaky.id = s.id; shaky.visual = visual; shaky.col = col; shaky.rb = body;
                shaky.respawn = s.respawn > 0 ? s.respawn : _plan.g.RespawnSeconds;
                shaky.radius = s.radius; shaky.shakeTime = s.shakeTime;
                surf.onClimbAction += shaky.Touch;
                // 玩家碰到也会触发
                var cm = root.AddComponent<CollisionModifier>();
                // Effects, knockback and damage are off, so the modifier serves only as a contact
                // event that forwards to Touch.
                cm.applyEffects = false; cm.knockback = 0; cm.damage = 0;
                cm.onCollide += (c, _, __, ___) => shaky.Touch(c);
                Shaky[s.id] = shaky;
            }
            // Drift parameters are copied unchanged from the spec; the motion itself is not
            // computed here.
            if (s.drift)
            {
                var drift = root.AddComponent<DriftIsland>();
                drift.amp = s.driftAmp; drift.period = s.driftPeriod; drift.phase = s.driftPhase;
                drift.rb = body; drift.sway = s.driftH; drift.heading = s.driftHeading;
                drift.spin = s.spin; drift.fig = s.driftFig; drift.rockAmp = s.rockAmp;
                drift.rockPeriod = s.rockPeriod; drift.rockHeading = s.rockHeading; drift.tumble = s.tumble;
            }

        }

        // 海滩：复制原版海滩地形
        private void BuildBeach(IslandSpec s)
        {
            // The root stays at the world origin with no rotation, so the beach meshes are placed
            // with their own coordinates unchanged.
            var root = NewGO($"SKI_{s.kind}_{s.id}", _root, Vector3.zero, Quaternion.identity);
            var vtx = _info.topNeedsColor ? _info.topColor : Color.white;
            // 伸到海滩上方的岛：它们下面的沙地要压低
            float reach = _info.beachR + 10f + 16f;
            // Islands whose centre lies within the beach radius plus 26 m plus their own Reach of
            // the spawn centre count as reaching over the beach and are handed to MeshGen.Beach.
            var overBeach = _plan.islands.Where(o => o.kind != IslandKind.Shore
                && new Vector2(o.top.x - _info.spawnCenter.x, o.top.z - _info.spawnCenter.z).magnitude < reach + o.Reach).ToList();
            // The unraised mesh becomes both the collider and the height grid that BeachHeight
            // samples, so prop checks use the surface players stand on; only the drawn copy is
            // raised.
            var mesh = MeshGen.Beach(_info, _plan.seaY, vtx, 0f, overBeach); _beachMesh = mesh.vertices;
            var vmesh = MeshGen.Beach(_info, _plan.seaY, vtx, 0.12f, overBeach); // 显示用的网格抬高一点
            if (overBeach.Count > 0) Log.Info(Cat, $"海滩: 有 {overBeach.Count} 个岛伸到复制的海滩上方，岛下面的沙地会压低，不会把岛埋住");
            AddMesh(root, vmesh, _top);
            var col = root.AddComponent<MeshCollider>();
            col.sharedMesh = mesh;
            var mb = root.AddComponent<SkyIsland>();
            mb.spec = s; mb.col = col; mb.visual = root.transform;
            Islands[s.id] = mb;
            Log.Info(Cat, $"海滩: 按原版地形复制（{mesh.vertexCount} 个顶点）");
        }

        /// <summary>
        /// A flat plane 10 m below sea level with a box collider under it.
        /// </summary>
        private void BuildSeabed()
        {
            // 岛区范围内可见的海: 做一个足够大的平面
            var r = _plan.region;
            // The plane side is the larger horizontal extent of the plan region plus 500 m: an 800
            // m by 600 m region gives 1300 m.
            float size = Mathf.Max(r.size.x, r.size.z) + 500f;
            var root = NewGO("SKI_Seabed", _root, new Vector3(r.center.x, _plan.seaY - 10f, r.center.z), Quaternion.identity);
            var mesh = MeshGen.Plane(size, 0.1f);
            AddMesh(root, mesh, _top);
            var col = root.AddComponent<BoxCollider>();
            // The box is 1 m thick with its top face at the root's height, seaY - 10.
            col.size = new Vector3(size, 1f, size); col.center = new Vector3(0, -0.5f, 0);
            Log.Info(Cat, $"海床: Y={_plan.seaY - 9.5f:F1} 边长 {size:F0}m");
        }

        // ---------------- 小岛装饰 ----------------

        /// <summary>从岛上方垂直打到顶面上；太陡的坡不算。</summary>
        private bool RayTop(SkyIsland isl, Vector3 xz, out RaycastHit hit)
        {
            // Casts only against this island's collider, from 25 m above its top down 60 m, so
            // surfaces between top + 25 and top - 35 are found. A normal y above 0.7 rejects
            // slopes steeper than about 45.6 degrees; decor, hazards and mechanisms all place
            // through this.
            var ray = new Ray(new Vector3(xz.x, isl.spec.top.y + 25f, xz.z), Vector3.down);
            return isl.col.Raycast(ray, out hit, 60f) && hit.normal.y > 0.7f;
        }

        private Vector3 RandomTopPoint(IslandSpec s, float minFrac, float maxFrac)
        {
            // The distance is the radius times the square root of _rng.R called with the squared
            // fractions; while that returns a value between its arguments, the point lies between
            // minFrac and maxFrac of the radius from the top centre, and the root spreads evenly
            // drawn values evenly over the ring's area. Example: radius 20 with fractions 0.2 and
            // 0.72 keeps points between 4 m and 14.4 m out.
            float ang = _rng.R(0, Mathf.PI * 2);
            float dist = s.radius * Mathf.Sqrt(_rng.R(minFrac * minFrac, maxFrac * maxFrac));
            return s.top + new Vector3(Mathf.Sin(ang), 0, Mathf.Cos(ang)) * dist;
        }

        /// <summary>
        /// Placement order matters because each step records keep-out circles: wind shelters and
        /// big ruins first, then mushroom spots, the landmark and zone features, then scattered
        /// props, and finally ruins, hazards and waterfalls, which do not check FreeSpot.
        /// Everything is parented to the island's visual so it moves with drifting and shaky
        /// islands.
        /// </summary>
        private void Dress(IslandSpec s, SkyIsland isl)
        {
            var root = isl.visual;
            if (s.theme == Theme.Wind)
                // 风岛: 挡风石
                BuildShelters(s, isl);

            for (int i = 0; i < s.bigRuins; i++) BuildBigRuin(s, isl, solid: true);
            // 主岛类的岛在顶上撒几个聚集点，装饰优先围着它们放
            bool moundIsland = s.kind == IslandKind.Main || s.kind == IslandKind.Apex || s.kind == IslandKind.Throne;
            // Gathering points on main, apex and throne islands with enough decor; props drawn
            // near them come out denser, and trees there can grow larger.
            var chunks = new List<Vector3>();
            if (moundIsland && s.decor >= 8)
            {
                // One gathering point per 7 decor items, clamped to 2..5: decor 20 gives 2 and
                // decor 40 gives 5.
                int n = Mathf.Clamp(s.decor / 7, 2, 5);
                for (int i = 0; i < n; i++)
                    chunks.Add(RandomTopPoint(s, s.kind == IslandKind.Throne ? Mathf.Min(0.9f, (s.flat + 6f) / s.radius) : 0.2f, 0.72f));
            }

            var kit = KitFor(s).kit;
            // An empty kit list falls back to the scene-wide prototypes of that type.
            var trees = kit.trees.Count > 0 ? kit.trees : _info.protoTrees;
            var rocks = kit.rocks.Count > 0 ? kit.rocks : _info.protoRocks;
            var bushes = kit.bushes.Count > 0 ? kit.bushes : _info.protoBushes;

            if (s.mushroom)
            {
                // 给蘑菇的两个候选落点留出空地
                Vector3 md = s.mushroomDir.sqrMagnitude > 0.1f ? s.mushroomDir.normalized : Vector3.forward;
                Keep(s.id, s.top + md * s.radius * 0.55f, 4f);
                Keep(s.id, s.top + md * s.radius * 0.3f, 4f);
            }

            // 地标型岛: 放一棵官方大树
            if (s.kind == IslandKind.Main)
                try { Landmark(s, isl, trees, rocks); } catch (Exception e) { Log.Warn(Cat, $"岛 #{s.id} 地标失败: {e.Message}"); }

            // 区域风格: 一面坡上成片的冰柱、石柱、倒木
            try { ZoneFeatures(s, isl); } catch (Exception e) { Log.Warn(Cat, $"岛 #{s.id} 区域景观失败: {e.Message}"); }

            // 散布装饰。聚集点附近更容易放树
            int placed = 0, attempts = 0;
            // At most three attempts per wanted item, and every rejected attempt uses one up, so
            // crowded or steep islands end with fewer props than decor.
            while (placed < s.decor && attempts++ < s.decor * 3)
            {
                List<GameObject> list;
                // Type choice: with trees wanted, rr below 0.4 picks a tree (below 0.6 near a
                // gathering point); otherwise below 0.8 a rock, then a bush. Each empty list falls
                // through to the next, and with neither bushes nor rocks the loop stops.
                float rr = _rng.F();
                // Trees are only considered on main-type islands or islands of at least 7 m
                // radius.
                bool wantTree = moundIsland || s.radius >= 7f;
                bool onChunk = chunks.Count > 0 && _rng.P(0.7f);
                if (wantTree && rr < (onChunk ? 0.6f : 0.4f) && trees.Count > 0) list = trees;
                else if (rr < 0.8f && rocks.Count > 0) list = rocks;
                else if (bushes.Count > 0) list = bushes;
                else if (rocks.Count > 0) list = rocks;
                else break;

                var proto = list[_rng.I(0, list.Count)];
                Vector3 pos;
                if (onChunk)
                {
                    // Near a gathering point the offset is 1.5 to 8 m in some direction, refused
                    // when the point ends up beyond 0.85 of the radius from the centre.
                    var c = chunks[_rng.I(0, chunks.Count)];
                    float a = _rng.R(0, Mathf.PI * 2);
                    pos = c + new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)) * _rng.R(1.5f, 8f);
                    if ((pos - s.top).magnitude > s.radius * 0.85f) { Rej("出界"); continue; }
                }
                else
                {
                    // Throne islands keep scattered props outside flat + 3 m, with the fraction
                    // capped at 0.9.
                    float minF = Mathf.Min(s.kind == IslandKind.Throne ? (s.flat + 3f) / s.radius : 0.1f, 0.9f);
                    pos = RandomTopPoint(s, minF, 0.85f);
                }
                // 树周围要留更大的空间
                if (!FreeSpot(s.id, pos, list == trees ? 2f : 1.2f)) { Rej("太挤"); continue; }
                if (!RayTop(isl, pos, out var hit)) { Rej("不是平地"); continue; }
                // 树不能种在另一座岛的正下方（树冠会穿进别的岛的碰撞体）。
                if (list != bushes && Overhead(hit.point, 2f, list == trees ? 14f : 6f, s))
                {
                    // Trees were checked for islands up to 14 m overhead and rocks up to 6 m,
                    // within 2 m sideways; bushes skip the check. A tree blocked at 14 m is
                    // swapped for a random rock when 6 m of headroom is clear.
                    if (list == trees && rocks.Count > 0 && !Overhead(hit.point, 2f, 6f, s))
                    { list = rocks; proto = rocks[_rng.I(0, rocks.Count)]; }
                    else { Rej("头顶有岛"); continue; }
                }

                // Instantiated under the island visual with local space kept; rigidbodies in the
                // prefab are made kinematic so physics does not move the props.
                var clone = UnityEngine.Object.Instantiate(proto, root, false);
                clone.SetActive(true);
                foreach (var rb in clone.GetComponentsInChildren<Rigidbody>(true)) rb.isKinematic = true;
                // First placed 0.15 m into the ground; SitOnGround then corrects the height from
                // the model's real bottom.
                clone.transform.position = hit.point - Vector3.up * 0.15f;
                clone.transform.rotation = Quaternion.Euler(0, _rng.R(0, 360), 0);
                // The arguments allow 0.8 to 1.25 of the prefab scale, with an extra 1 to 1.35 for
                // trees at gathering points, so such trees can reach about 1.69 times.
                var k = _rng.R(0.8f, 1.25f) * (onChunk && list == trees ? _rng.R(1f, 1.35f) : 1f);
                clone.transform.localScale = proto.transform.localScale * k;
                clone.name = (list == bushes ? "SKI_Bush_" : list == trees ? "SKI_Tree_" : "SKI_Rock_") + proto.name;
                SitOnGround(clone, hit.point.y);
                // DestroyImmediate removes the clone at once, so it is already gone for the bounds
                // queries of later placements and for CheckColliders in the same frame.
                if (PropHits(clone, s)) { UnityEngine.Object.DestroyImmediate(clone); propsDropped++; Rej("戳到别的岛"); continue; }
                // 仙人掌要挂碰撞体才会扎人，不按树的方式补碰撞
                bool cactusProto = proto.name.ToLowerInvariant().Contains("cactus")
                                   || proto.GetComponentInChildren<StickyCactus>(true) != null;
                // Bushes never get colliders. Trees get mesh or trunk colliders, but cacti take
                // the non-tree path so every first-LOD mesh gets one to prick with.
                if (list != bushes) EnsureColliders(clone, list == trees && !cactusProto);
                if (cactusProto) MakePrickly(clone);
                var cb = SceneScan.MeshBounds(clone);
                // The keep-out radius is the larger horizontal half-extent times 0.35 for trees
                // (crown wider than trunk) or 0.75 for others, clamped to 0.4..4 m: a rock 4 m
                // across gives 1.5 m.
                Keep(s.id, hit.point, Mathf.Clamp(Mathf.Max(cb.extents.x, cb.extents.z) * (list == trees ? 0.35f : 0.75f), 0.4f, 4f));
                decorCount++;
                placed++;
            }
            // decorWanted adds the full wish even when the loop stopped early, so the log shows
            // wanted against placed.
            decorWanted += s.decor;

            // 遗迹
            if (s.ruins) BuildRuins(s, isl);
            if (s.mushroom) BuildMushroom(s, isl);
            if (s.spike) BuildSpike(s, isl);
            if (s.thorns) BuildThorns(s, isl);
            if (s.spores) BuildSpores(s, isl);
            for (int w = 0; w < s.waterfalls; w++) BuildWaterfall(s, isl, w);

            // 氛围特效: 雪花/灰烬/光点/沙尘（主岛及以上才有）
            if (s.kind == IslandKind.Main || s.kind == IslandKind.Throne || s.kind == IslandKind.Apex)
                try { BuildAmbient(s, KitFor(s).kit.name); } catch (Exception e) { Log.Warn(Cat, $"岛 #{s.id} 氛围特效失败: {e.Message}"); }
        }

        /// <summary>
        /// Counts one placed zone feature under its label for the zone log.
        /// </summary>
        private void Feat(string k) { featureCount.TryGetValue(k, out int n); featureCount[k] = n + 1; }

        /// <summary>按风格名字归类：1 高山，2 火山，3 雨林，4 台地，0 其它。</summary>
        private static int ZoneKind(string biome)
        {
            // Matches substrings of the lowercased kit name; earlier checks win, so a name
            // containing both snow and desert counts as alpine. A null name gives 0.
            string b = (biome ?? "").ToLowerInvariant();
            if (b.Contains("alpine") || b.Contains("snow") || b.Contains("tundra")) return 1;
            if (b.Contains("volcan") || b.Contains("caldera") || b.Contains("kiln")) return 2;
            if (b.Contains("tropic") || b.Contains("jungle") || b.Contains("roots") || b.Contains("swamp")) return 3;
            if (b.Contains("mesa") || b.Contains("desert")) return 4;
            return 0;
        }

        /// <summary>
        /// Only some island kinds get features: main, throne and apex get radius / 9 clamped to
        /// 2..6 (a 36 m radius gives 4); satellites and hubs of 6 m or more get at most one; static
        /// steps of 5 m or more get at most one. Throne islands are capped at 2.
        /// </summary>
        private void ZoneFeatures(IslandSpec s, SkyIsland isl)
        {
            bool main = s.kind == IslandKind.Main || s.kind == IslandKind.Throne || s.kind == IslandKind.Apex;
            int count;
            if (main) count = Mathf.Clamp(Mathf.RoundToInt(s.radius / 9f), 2, 6);
            else if (s.kind == IslandKind.Satellite || s.kind == IslandKind.Hub) { if (s.radius < 6f) return; count = _rng.P(0.6f) ? 1 : 0; }
            else if (s.kind == IslandKind.Step && s.radius >= 5f && !s.drift && !s.shaky) count = _rng.P(0.25f) ? 1 : 0;
            else return;
            // 御座岛最多两处
            if (s.kind == IslandKind.Throne) count = Mathf.Min(count, 2);

            var km = KitFor(s);
            int kind = ZoneKind(km.kit.name);

            for (int i = 0; i < count; i++)
            {
                // Each feature tries up to six spots and stops at the first that is free, flat and
                // has headroom.
                for (int attempt = 0; attempt < 6; attempt++)
                {
                    // Throne islands keep features beyond flat + 4 m, capped at fraction 0.9; main
                    // islands use 0.25..0.78 of the radius and smaller ones 0.1..0.55.
                    float minF = s.kind == IslandKind.Throne ? Mathf.Min(0.9f, (s.flat + 4f) / s.radius) : (main ? 0.25f : 0.1f);
                    var p = RandomTopPoint(s, minF, main ? 0.78f : 0.55f);
                    float keep = main ? 4.5f : 2.5f;
                    if (!FreeSpot(s.id, p, keep) || !RayTop(isl, p, out var hit)) continue;
                    // Headroom needed per kind, plus 2 m: jungle logs 4 m, volcanic basalt 8 m,
                    // alpine spires 14 m, others 9 m.
                    float hh = kind == 3 ? 4f : kind == 2 ? 8f : kind == 1 ? 14f : 9f;
                    if (Overhead(hit.point, keep, hh + 2f, s)) continue;
                    // Root parented to the visual with its own yaw; the builders below place their
                    // pieces relative to it.
                    var root = NewGO("SKI_Zone_" + km.kit.name, isl.visual, hit.point,
                        Quaternion.Euler(0, _rng.R(0, 360), 0));
                    // 主岛上的景观按原大小，别的岛缩小
                    float sc = main ? 1f : 0.65f;
                    // Mesa and desert reuse the basalt cluster at 1.2 times scale.
                    switch (kind)
                    {
                        case 1: IceSpires(root.transform, km, sc); Feat("冰柱群"); break;
                        case 2: BasaltCluster(root.transform, km, sc); Feat("玄武岩柱群"); break;
                        case 3: FallenLog(root.transform, km, sc); Feat("倒下的巨木"); break;
                        case 4: BasaltCluster(root.transform, km, sc * 1.2f); Feat("岩柱"); break;
                        default: SeaStack(root.transform, km, sc); Feat("海蚀石柱"); break;
                    }
                    // Recorded with the same radius it was checked with, so later zone features
                    // and scattered props keep clear of it.
                    Keep(s.id, hit.point, keep);
                    break;
                }
            }
            // 主岛上的点缀：雪堆或冒烟的地缝
            if (main && (kind == 1 || kind == 2))
                for (int i = 0; i < count + 1; i++)
                {
                    // Accents make count + 1 single attempts; a refused spot is not retried, and
                    // they do not check headroom.
                    var p = RandomTopPoint(s, 0.15f, 0.8f);
                    if (!FreeSpot(s.id, p, 2.5f) || !RayTop(isl, p, out var hit)) continue;
                    var root = NewGO("SKI_ZoneAccent", isl.visual, hit.point, Quaternion.Euler(0, _rng.R(0, 360), 0));
                    if (kind == 1) { SnowDrift(root.transform, km); Feat("雪堆"); }
                    else { Vent(root.transform, km); Feat("冒烟的地缝"); }
                    Keep(s.id, hit.point, 2.5f);
                }
        }

        /// <summary>带凸包 MeshCollider 的实心零件，位置和旋转相对 parent。</summary>
        private GameObject SolidPiece(Transform parent, string name, Mesh mesh, Material mat,
                                      Vector3 localPos, Quaternion localRot)
        {
            // localPos is turned into a world point through the parent and localRot is applied
            // after the parent's rotation, so pieces follow the group's yaw.
            var go = NewGO(name, parent, parent.TransformPoint(localPos), parent.rotation * localRot);
            AddMesh(go, mesh, mat);
            // Every piece is convex, so its collider is the hull of the mesh rather than the exact
            // shape.
            var mc = go.AddComponent<MeshCollider>(); mc.sharedMesh = mesh; mc.convex = true;
            return go;
        }

        /// <summary>玄武岩柱群：一簇六棱柱，中间高四周矮，纯岩体材质。</summary>
        private void BasaltCluster(UnityEngine.Transform root, KitMats km, float sc)
        {
            int n = _rng.I(6, 11);
            float sz = _rng.R(0.75f, 1.05f) * sc, top = _rng.R(5f, 8f) * sc;
            // 葵花序排开，越往外越矮
            for (int i = 0; i < n; i++)
            {
                // Sunflower layout: each column turns by the golden angle, about 137.5 degrees,
                // and moves out with the square root of its index, which packs the hexagonal
                // columns around the centre.
                float a = i * 2.39996f, rad = sz * 1.75f * Mathf.Sqrt(i);
                var p = new UnityEngine.Vector3(Mathf.Sin(a) * rad, -0.6f, Mathf.Cos(a) * rad);
                // Height falls off with distance from the centre and never drops below 1.2 * sc.
                // Example: sz 1, n 9, column 4 is 3.5 m out and the falloff denominator is 1.75 *
                // 3 + 0.5 = 5.75, so a top of 6 m gives 6 * (1 - 0.61) ≈ 2.35 m before jitter.
                float h = Mathf.Max(1.2f * sc, top * (1f - rad / (sz * 1.75f * Mathf.Sqrt(n) + 0.5f)) * _rng.R(0.7f, 1.1f));
                // 0.6 m is added to the height to make up for the 0.6 m each column is sunk below
                // ground.
                var mesh = MeshGen.Cylinder(sz, sz*0.97f, h + 0.6f, 6, true);
                // The 30 degree base yaw with a few degrees of jitter, plus a small tilt, keeps
                // the columns from lining up perfectly.
                SolidPiece(root, "Basalt", mesh, km.rock, p,
                    UnityEngine.Quaternion.Euler(_rng.R(-3f, 3f), 30 + _rng.R(-4f, 4f), _rng.R(-3f, 3f)));
            }
        }

        /// <summary>冰柱群：几根细长的尖柱，用打滑材质，爬起来费力。</summary>
        private void IceSpires(UnityEngine.Transform root, KitMats km, float sc)
        {
            int n = _rng.I(2, 5);
            for (int i = 0; i < n; i++)
            {
                // The first spire is full size at the centre; the others get a factor f, with
                // width scaled by the square root of f so they thin less than they shorten.
                float f = i == 0 ? 1f : _rng.R(0.4f, 0.7f);
                float h = _rng.R(8f, 13f) * sc * f, sz = _rng.R(1.1f, 1.6f) * sc * Mathf.Sqrt(f);
                float a = _rng.R(0, Mathf.PI * 2), rad = i == 0 ? 0f : _rng.R(1.8f, 3.4f) * sc;
                var p = new UnityEngine.Vector3(Mathf.Sin(a) * rad, -0.5f, Mathf.Cos(a) * rad);
                // The top radius is 12 percent of the base, making a near point.
                var mesh = MeshGen.Cylinder(sz, sz * 0.12f, h, 5, true);
                var go = SolidPiece(root, "IceSpire", mesh, km.slip, p,
                    UnityEngine.Quaternion.Euler(_rng.R(-9f, 9f), _rng.R(0, 360), _rng.R(-9f, 9f)));
                // Climbing a spire costs 1.4 times the stamina at 0.85 speed, on top of the slip
                // material.
                var surf = go.AddComponent<ClimbModifierSurface>();
                surf.staminaUsageMultiplier = 1.4f; surf.speedMultiplier = 0.85f;
            }
        }

        /// <summary>雪堆：用顶面材质的扁圆堆。</summary>
        private void SnowDrift(UnityEngine.Transform root, KitMats km)
        {
            float sz = _rng.R(1.6f, 3.0f);
            // The drift is sunk by 15 percent of its size so it sits in the ground rather than on
            // it.
            var mesh = MeshGen.Blob(sz, _rng.Int(), 0.18f, 0.35f);
            SolidPiece(root, "SnowDrift", mesh, km.top, new UnityEngine.Vector3(0f, -sz * 0.15f, 0f),
                UnityEngine.Quaternion.identity);
        }

        /// <summary>
        /// Builds the crack rock, an optional smoke column and the SteamVent behaviour, and returns
        /// that behaviour so the caller can set id, launcher and target. steam gives a fixed 1.2 m
        /// rock and white smoke; otherwise the size is drawn and the smoke is dark.
        /// </summary>
        private SteamVent Vent(Transform root, KitMats km, bool steam = false)
        {
            // 地缝状的火山口：底下一块暗色石头，上面冒一股烟（不喷火，喷火是 FireJet 的事）
            float sz = steam ? 1.2f : _rng.R(1.0f, 1.7f);
            var mesh = MeshGen.Blob(sz, _rng.Int(), 0.35f, 0.45f);
            // Dark material when the kit has one, else the kit rock.
            SolidPiece(root, "VentRock", mesh, km.dark ?? km.rock, new Vector3(0f, -sz * 0.1f, 0f), Quaternion.identity);

            var m = Fx.ParticleMaterial(out var _);
            // Without a particle material the vent keeps its rock and behaviour but has no smoke,
            // and period and phase stay at the component's own values.
            if (m == null)
            {
                // 没有粒子材质：只保留机关本身
                var fb = root.gameObject.AddComponent<SteamVent>();
                fb.radius = sz + 0.6f;
                return fb;
            }
            // 烟柱
            var smoke = NewGO("Smoke", root, root.position + Vector3.up * (sz * 0.5f), Quaternion.identity, 0);
            var ps = smoke.AddComponent<ParticleSystem>();
            // Stopped and cleared before configuring, because a freshly added particle system may
            // already be playing and some main-module settings cannot change while it plays; Play
            // is called once everything is set.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var mn = ps.main;
            mn.loop = true; mn.playOnAwake = true; mn.prewarm = true;
            // World simulation leaves already emitted smoke behind when the vent moves with its
            // island.
            mn.simulationSpace = ParticleSystemSimulationSpace.World;
            mn.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5f);
            mn.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
            mn.startSize = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
            mn.startColor = steam ? new Color(0.95f, 0.95f, 0.95f, 0.55f) : new Color(0.25f, 0.23f, 0.22f, 0.45f);
            // A small negative gravity makes the smoke drift upward slowly on top of its start
            // speed.
            mn.gravityModifier = -0.03f; mn.maxParticles = 160;
            var em = ps.emission; em.rateOverTime = 9f;
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = 12f; sh.radius = 0.3f;
            sh.rotation = new Vector3(-90, 0, 0);
            var sol = ps.sizeOverLifetime; sol.enabled = true;
            // Puffs grow from 0.6 to 2.8 times their start size over their life.
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2.8f));
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            // Fades in over the first 15 percent of life and out by the end, so puffs do not pop
            // in or out.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var pr = smoke.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = m; pr.shadowCastingMode = ShadowCastingMode.Off; pr.receiveShadows = false;
            ps.Play();

            // The behaviour gets the smoke system, a radius 0.6 m beyond the rock size, and a
            // drawn period and phase.
            var vent = root.gameObject.AddComponent<SteamVent>();
            vent.smoke = ps;
            vent.radius = sz + 0.6f;
            vent.period = _rng.R(4f, 6.5f);        // 间歇喷发的周期和相位
            vent.phase = _rng.R(0f, 4f);
            return vent;
        }

        /// <summary>喷气口：火山口石头 + 烟柱；有目标点的是弹射口。</summary>
        private void BuildVent(VentSpec v)
        {
            // Vents on islands that were not built are skipped.
            if (!Islands.TryGetValue(v.island, out var isl)) return;
            var pos = v.pos;
            // Snaps to the top surface at the planned spot, else halfway toward the island centre,
            // else keeps the planned position as it is.
            if (RayTop(isl, pos, out var hit)) pos = hit.point;
            else if (RayTop(isl, Vector3.Lerp(pos, isl.spec.top, 0.5f), out hit)) pos = hit.point;
            var root = NewGO("SKI_Vent_" + v.id, isl.visual, pos, Quaternion.identity);
            var km = KitFor(isl.spec);
            // A vent counts as a launcher when the plan gave it a non-zero target.
            var launcher = v.target.sqrMagnitude > 0.01f;
            var sv = Vent(root.transform, km, steam: launcher);  // 弹射口冒白汽
            sv.id = v.id;
            sv.launcher = launcher;
            sv.target = v.target;
            if (launcher)
            {
                // 弹射口固定 3.2 秒一个周期
                sv.period = 3.2f;
                // Launchers are staggered by id: id 10 gives phase 3.7 % 3.2 = 0.5 s.
                sv.phase = (v.id * 0.37f) % sv.period;
            }
            Stain(isl, pos, Vector3.up, 1.9f, _stainWind, "喷气口");
            // Vents lists every vent built, launcher or not; Build's log counts the launchers from
            // it.
            Vents.Add(sv);
        }

        /// <summary>喷火柱：一圈烧黑的石头 + 火焰/火星的粒子。</summary>
        private void BuildFire(FireSpec f)
        {
            // Fire jets on islands that were not built are skipped.
            if (!Islands.TryGetValue(f.island, out var isl)) return;
            var pos = f.pos;
            // Falls back to the surface below the island's top centre when the planned spot is not
            // flat top; if both miss, the planned position is kept.
            if (RayTop(isl, pos, out var hit)) pos = hit.point;
            else if (RayTop(isl, isl.spec.top, out hit)) pos = hit.point;
            var km = KitFor(isl.spec);
            var root = NewGO("SKI_FireJet_" + f.id, isl.visual, pos, Quaternion.identity);
            // The blackened ring uses the kit's dark material, or the spike material when there is
            // none.
            SolidPiece(root.transform, "FireRing", MeshGen.Cylinder(0.75f, 0.6f, 0.35f, 8, true),
                       km.dark ?? _spike, new Vector3(0f, -0.15f, 0f), Quaternion.identity);
            Stain(isl, pos, Vector3.up, 1.5f, _stainPoison, "喷火柱");
            var fj = root.AddComponent<FireJet>();
            fj.id = f.id; fj.period = f.period; fj.phase = f.phase;

            // Without a particle material the jet has no flame or sparks, but its behaviour, ring
            // and stain are still made and listed in Fires.
            var mat = Fx.ParticleMaterial(out _);
            if (mat != null)
            {
                fj.flame = Flame(root.transform, mat, false);
                fj.sparks = Flame(root.transform, mat, true);
            }
            Fires.Add(fj);
        }

        /// <summary>
        /// Makes one of the jet's two particle systems: a narrow, fast cone of large flame puffs or
        /// a wider, slower cone of small sparks.
        /// </summary>
        private ParticleSystem Flame(Transform parent, Material mat, bool sparks)
        {
            var go = NewGO(sparks ? "Sparks" : "Flame", parent, parent.position + Vector3.up * 0.2f, Quaternion.identity, 0);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var mn = ps.main;
            mn.loop = true; mn.playOnAwake = true;
            mn.simulationSpace = ParticleSystemSimulationSpace.World;
            mn.startLifetime = sparks ? new ParticleSystem.MinMaxCurve(0.5f, 0.9f) : new ParticleSystem.MinMaxCurve(0.35f, 0.6f);
            mn.startSpeed = sparks ? new ParticleSystem.MinMaxCurve(1.5f, 3f) : new ParticleSystem.MinMaxCurve(6f, 9f);
            mn.startSize = sparks ? new ParticleSystem.MinMaxCurve(0.05f, 0.1f) : new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
            mn.startColor = sparks ? new ParticleSystem.MinMaxGradient(new Color(1f, 0.85f, 0.3f, 1f), new Color(1f, 0.5f, 0.1f, 1f))
                                   : new ParticleSystem.MinMaxGradient(new Color(1f, 0.6f, 0.15f, 0.9f), new Color(1f, 0.3f, 0.05f, 0.9f));
            mn.maxParticles = sparks ? 60 : 260;
            // With a zero emission rate the system plays but emits nothing by itself; output has
            // to come from whatever drives the FireJet it is handed to.
            var em = ps.emission; em.rateOverTime = 0;  // 不持续发射
            // The cone is turned -90 degrees on x so it points up; it is 7 degrees wide for flame
            // and 25 for sparks.
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = sparks ? 25f : 7f; sh.radius = 0.35f;
            sh.rotation = new Vector3(-90, 0, 0);
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.95f, 0.6f), 0f), new GradientColorKey(new Color(0.9f, 0.2f, 0.05f), 1f) },
                      new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            if (!sparks)
            {
                var sol = ps.sizeOverLifetime; sol.enabled = true;
                // Flame puffs shrink to 0.3 of their size over their life; sparks keep theirs.
                sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f));
            }
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = mat; pr.shadowCastingMode = ShadowCastingMode.Off; pr.receiveShadows = false;
            ps.Play();
            return ps;
        }

        /// <summary>横躺的树干圆柱 + 侧面的截断树桩（作植被区的装饰木头）。</summary>
        private void FallenLog(Transform root, KitMats km, float sc)
        {
            // The trunk cylinder is rolled about -90 degrees on z so it lies flat, raised by 0.75
            // of its radius so it sits partly in the ground, and shifted half its length along -x.
            float r = _rng.R(0.9f, 1.4f) * sc, len = _rng.R(9f, 15f) * sc;
            // Uses the kit root material, or plain wood when there is none.
            var mat = km.root ?? _wood;
            var mesh = MeshGen.Cylinder(r, r*0.8f, len, 10, true);
            SolidPiece(root, "Log", mesh, mat, new Vector3(-len * 0.50f, r * 0.75f, 0),
                UnityEngine.Quaternion.Euler(_rng.R(-3f, 3f), 0, -90f + _rng.R(-4f, 4f)));
            // Some logs get a stump 1.25 times the trunk radius, placed past the trunk's end and
            // sunk 0.4 m.
            if (_rng.P(0.6f))
            {
                // 截断树桩
                float rs = r * 1.25f, hs = _rng.R(1.4f, 2.6f) * sc;
                var ms = MeshGen.Cylinder(rs, rs * 0.9f, hs, 10, true);
                SolidPiece(root, "Stump", ms, mat, new Vector3(-len * 0.50f - rs * 1.2f, -0.4f, 0),
                    UnityEngine.Quaternion.identity);
            }
        }

        /// <summary>海蚀石柱：几块越往上越小的叠石。</summary>
        private void SeaStack(Transform root, KitMats km, float sc)
        {
            // Blocks stack upward: each is centred at the running height y plus 0.6 of its size, y
            // then rises by 1.05 of the size, and the next block shrinks to 0.65..0.8 of it; each
            // block is also shifted sideways by up to 0.4 of its size.
            int blocks = _rng.I(3, 5);
            float y = -0.4f, sz = _rng.R(1.8f, 2.4f) * sc;
            for (int i = 0; i < blocks; i++)
            {
                var mesh = MeshGen.Blob(sz, _rng.Int(), 0.22f, 0.7f);
                SolidPiece(root, "StackRock", mesh, km.rock,
                    new UnityEngine.Vector3(_rng.R(-0.4f, 0.4f) * sz, y + sz * 0.6f, _rng.R(-0.4f, 0.4f) * sz),
                    UnityEngine.Quaternion.Euler(_rng.R(-15f, 15f), _rng.R(0f, 360f), _rng.R(-15f, 15f)));
                y += sz * 1.05f; sz *= _rng.R(0.65f, 0.8f);
            }
        }

        /// <summary>
        /// Null until BuildBeach runs; while null BeachHeight returns false and PropHits skips the
        /// beach test.
        /// </summary>
        private Vector3[] _beachMesh;  // 复制的海滩网格，岛下要按它压低地面

        /// <summary>
        /// Adds one to the count for a rejection reason shown in Build's decor log.
        /// </summary>
        private void Rej(string why) { decorRejected.TryGetValue(why, out int n); decorRejected[why] = n + 1; }

        /// <summary>大岛上空的成片环境特效。只按生态群落选型，不带任何游戏玩法。</summary>
        private void BuildAmbient(IslandSpec s, string biome)
        {
            // The same keyword table as ZoneKind, written inline; kind 0 gets no ambient effect.
            string b = (biome ?? "").ToLowerInvariant();
            int kind = b.Contains("alpine") || b.Contains("snow") || b.Contains("tundra") ? 1
                     : b.Contains("volcan") || b.Contains("caldera") || b.Contains("kiln") ? 2
                     : b.Contains("tropic") || b.Contains("jungle") || b.Contains("roots") || b.Contains("swamp") ? 3
                     : b.Contains("mesa") || b.Contains("desert") ? 4 : 0;
            if (kind == 0) return;
            var mat = Fx.ParticleMaterial(out _);
            if (mat == null) return;

            // The effect box spans 2.6 times the island radius: a 20 m island gives 52 m, and snow
            // then emits 52 * 52 * 0.035 ≈ 95 per second, inside its 40..110 clamp.
            float reach = s.radius * 2.6f;  // 盖住岛与周边的近景
            // Volcanic ash starts 2 m above the top and rises; snow, spores and dust start 16 m
            // up, and the spore and dust boxes are then shifted down by 9 m and 13 m.
            var go = NewGO("SKI_Ambient_" + biome, _root, s.top + Vector3.up * (kind == 2 ? 2f : 16f),
                           Quaternion.identity, 0);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped before setup for the same reason as the vent smoke; prewarm fills the air as
            // soon as it plays.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var mn = ps.main;
            mn.loop = true; mn.playOnAwake = true; mn.prewarm = true;
            mn.simulationSpace = ParticleSystemSimulationSpace.World;
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Box;
            var nz = ps.noise; nz.enabled = true;
            var em = ps.emission;
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            Color c0, c1;
            switch (kind)
            {
                case 1:  // 高山冰原: 细雪缓慢落下
                    mn.startLifetime = new ParticleSystem.MinMaxCurve(7f, 10f);
                    mn.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.6f);
                    mn.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.16f);
                    mn.gravityModifier = 0.03f; mn.maxParticles = 900;
                    // Emission scales with the box area, so density stays similar on islands of
                    // different sizes within the clamp.
                    em.rateOverTime = Mathf.Clamp(reach * reach * 0.035f, 40f, 110f);
                    sh.scale = new Vector3(reach, 3f, reach);
                    sh.rotation = new Vector3(0, 0, 0);
                    nz.strength = 0.8f; nz.frequency = 0.3f; nz.scrollSpeed = 0.2f;
                    c0 = new Color(1f, 1f, 1f, 0.95f); c1 = new Color(0.9f, 0.95f, 1f, 0.8f);
                    break;
                case 2:  // 火山: 灰烬与零星火星上浮
                    mn.startLifetime = new ParticleSystem.MinMaxCurve(3f, 6f);
                    mn.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.6f);
                    mn.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.13f);
                    mn.gravityModifier = -0.06f; mn.maxParticles = 500;
                    em.rateOverTime = Mathf.Clamp(reach * reach * 0.018f, 25f, 70f);
                    sh.scale = new Vector3(reach, reach, 1f);
                    sh.rotation = new Vector3(-90, 0, 0);
                    nz.strength = 1.2f; nz.frequency = 0.6f; nz.scrollSpeed = 0.5f;
                    c0 = new Color(1f, 0.55f, 0.15f, 1f); c1 = new Color(1f, 0.25f, 0.05f, 1f);
                    break;
                case 3:  // 热带雨林: 悬浮的孢子/萤光点
                    mn.startLifetime = new ParticleSystem.MinMaxCurve(6f, 9f);
                    mn.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.4f);
                    mn.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.11f);
                    mn.gravityModifier = 0.003f; mn.maxParticles = 400;
                    em.rateOverTime = Mathf.Clamp(reach * reach * 0.012f, 18f, 50f);
                    sh.scale = new Vector3(reach, 12f, reach);
                    sh.position = new Vector3(0, -9f, 0);
                    nz.strength = 0.6f; nz.frequency = 0.25f; nz.scrollSpeed = 0.15f;
                    c0 = new Color(1f, 0.97f, 0.7f, 0.9f); c1 = new Color(0.8f, 1f, 0.55f, 0.8f);
                    break;
                default:  // 台地/沙漠: 沙尘贴地飘过
                    mn.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5f);
                    mn.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 3f);
                    mn.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.2f);
                    mn.gravityModifier = 0.01f; mn.maxParticles = 400;
                    em.rateOverTime = Mathf.Clamp(reach * reach * 0.012f, 18f, 50f);
                    sh.scale = new Vector3(reach, 4f, reach);
                    sh.position = new Vector3(0, -13f, 0);
                    nz.strength = 1.5f; nz.frequency = 0.4f; nz.scrollSpeed = 0.4f;
                    c0 = new Color(0.95f, 0.82f, 0.6f, 0.6f); c1 = new Color(0.9f, 0.75f, 0.5f, 0.4f);
                    break;
            }
            mn.startColor = new ParticleSystem.MinMaxGradient(c0, c1);
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = mat; pr.shadowCastingMode = ShadowCastingMode.Off; pr.receiveShadows = false;
            // Billboards, so the small particles always face the camera.
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play();
            ambientCount++;
        }

        /// <summary>挡风石：在风岛顶上摆几块迎着风向的扁平大石，外加一块风口标记染色。</summary>
        private void BuildShelters(IslandSpec s, SkyIsland isl)
        {
            // Falls back to world forward when the spec's wind direction is near zero.
            Vector3 dir = s.windDir.sqrMagnitude > 0.1f ? s.windDir.normalized : Vector3.forward;
            // radius / 4 slabs clamped to 6..11, with up to six attempts each: a 30 m island wants
            // 8 slabs with 48 attempts.
            int n = Mathf.Clamp(Mathf.RoundToInt(s.radius / 4f), 6, 11);
            int placed = 0;
            for (int attempt = 0; attempt < n * 6 && placed < n; attempt++)
            {
                Vector3 p = RandomTopPoint(s, 0.12f, 0.8f);
                if (!FreeSpot(s.id, p, 3f) || !RayTop(isl, p, out var hit)) continue;
                float w = _rng.R(3.8f, 6f), h = _rng.R(2.6f, 4f), d = _rng.R(1.3f, 1.9f);
                // The slab's forward points along the wind and its depth lies on z, so its broad
                // face stands across the wind, turned by up to 15 degrees.
                var rot = Quaternion.LookRotation(dir) * Quaternion.Euler(_rng.R(-4f, 4f), _rng.R(-15f, 15f), _rng.R(-5f, 5f));
                // A radius-1 blob is scaled to half the width, height and depth, and raised so its
                // bottom sinks about 0.5 m into the ground.
                var go = NewGO("SKI_WindBreak", isl.visual, hit.point + Vector3.up * (h * 0.5f - 0.5f), rot);
                go.transform.localScale = new Vector3(w * 0.5f, h * 0.5f, d * 0.5f);
                var mesh = MeshGen.Blob(1f, _rng.Int(), 0.22f, 1f);
                AddMesh(go, mesh, _rock);
                var col = go.AddComponent<MeshCollider>(); col.sharedMesh = mesh; col.convex = true;
                // Keep-out is half the larger of width and depth plus 1 m.
                Keep(s.id, hit.point, Mathf.Max(w, d) * 0.5f + 1f);
                shelterCount++; placed++;
            }
            // The wind marker stain sits at the island top with a radius of 0.2 of the island
            // radius, at most 4.5 m.
            Stain(isl, s.top + dir * s.radius * 0f, Vector3.up, Mathf.Min(4.5f, s.radius * 0.2f), _stainWind, "风口标记");
        }

        /// <summary>神殿机关：压力板一踩，石柱从岛面底下升起，柱顶能踩能跳。</summary>
        private void BuildTemple(TempleSpec t)
        {
            // Temples on islands that were not built are skipped.
            if (!Islands.TryGetValue(t.island, out var isl)) return;
            // The temple root is on the island visual at the planned plate position, so plate and
            // columns move with the island.
            var root = NewGO("SKI_Temple_" + t.id, isl.visual, t.plate, Quaternion.identity);
            var tm = root.AddComponent<TempleMachine>();
            tm.id = t.id;

            // 压力板：贴岛面的浅金色圆盘，带碰撞
            var platePos = t.plate; if (RayTop(isl, t.plate, out var plateHit)) platePos = plateHit.point;
            // The plate sits 2 cm above the surface point to keep it clear of the ground faces.
            var plate = NewGO("Plate", root.transform, platePos + Vector3.up * 0.02f, Quaternion.identity);
            AddMesh(plate, MeshGen.Cylinder(1.5f, 1.38f, 0.22f, 20, true), _gold);
            // The plate collider is non-convex, built from a second cylinder mesh of the same
            // size.
            var plateCol = plate.AddComponent<MeshCollider>(); plateCol.sharedMesh = MeshGen.Cylinder(1.5f, 1.38f, 0.22f, 20, true);
            Stain(isl, platePos, Vector3.up, 2.4f, _stainGold, "神殿压力板");
            // TempleMachine gets the plate transform and its surface centre.
            tm.plate = plate.transform; tm.plateCenter = platePos;

            // 石柱：高圆柱，初始沉在岛面下隐藏
            foreach (var c in t.pillars)
            {
                // Each pillar is planned as x, y, z plus height in w; its base is snapped to the
                // surface when the ray hits.
                var cPos = new Vector3(c.x, c.y, c.z);
                if (RayTop(isl, cPos, out var chit)) cPos = chit.point;
                float h = c.w;
                // Placed 0.4 + h below the surface point so the whole column starts hidden under
                // the ground.
                var go = NewGO("TempleColumn", root.transform, cPos + Vector3.up * (-0.4f - h),
                               Quaternion.Euler(0, _rng.R(0, 360), 0));
                var mesh = MeshGen.Cylinder(1.3f, 1.2f, h, 12, true);
                AddMesh(go, mesh, _ruin);
                var mc = go.AddComponent<MeshCollider>(); mc.sharedMesh = mesh; mc.convex = true;
                var rb = go.AddComponent<Rigidbody>();   // Kinematic: 玩家站上去会被推着走
                rb.isKinematic = true; rb.useGravity = false; rb.interpolation = RigidbodyInterpolation.Interpolate;
                // Pillars, bases and heights are added in the same order, so index i in each list
                // refers to the same column.
                tm.pillars.Add(rb); tm.bases.Add(cPos); tm.heights.Add(h);
            }
            Temples[t.id] = tm;
            Log.Info(Cat, $"神殿 #{t.id}: 压力板 {Log.V(platePos)}，石柱 {tm.pillars.Count} 根（最高 {t.pillars[t.pillars.Count-1].w:F0}m）");
        }

        /// <summary>旋风跳台：TornadoPad 机关 + 一圈小石头 + 旋风粒子。</summary>
        private void BuildPad(PadSpec pd)
        {
            // Pads on islands that were not built are skipped.
            if (!Islands.TryGetValue(pd.island, out var isl)) return;
            Vector3 p = pd.pos;
            if (RayTop(isl, pd.pos, out var hit)) p = hit.point;
            // The pad root is on layer 0; the pad behaviour is added before any decoration, so the
            // pad is registered even without stones or particles.
            var root = NewGO("SKI_TornadoPad_" + pd.id, isl.visual, p, Quaternion.identity, 0);
            var tp = root.AddComponent<TornadoPad>();
            tp.id = pd.id; tp.aim = pd.aim;
            Pads.Add(tp);
            Stain(isl, p, Vector3.up, 2.3f, _stainWind, "旋风跳台");

            // 跳台周围一圈小石头
            if (_info.protoRocks.Count > 0)
            for (int i = 0; i < 6; i++)   // 贴身一圈
            {
                // Six stones about 60 degrees apart with some angle jitter, 2.8 m from the pad
                // centre; spots with no flat top are skipped. They get no colliders here, and
                // CheckColliders passes over them by name.
                float a = i / 6f * Mathf.PI * 2 + _rng.R(-0.2f, 0.2f);
                var q = p + new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)) * 2.8f;
                if (!RayTop(isl, q, out var stoneHit)) continue;
                var proto = _info.protoRocks[_rng.I(0, _info.protoRocks.Count)];
                var go = UnityEngine.Object.Instantiate(proto, root.transform, false);
                go.SetActive(true);
                go.transform.position = stoneHit.point - Vector3.up * 0.1f;
                // 按模型自身尺寸缩放到差不多大小
                const float padStoneH = 0.9f;
                const float padStoneR = 0.3f;
                var sb = SceneScan.MeshBounds(proto);
                // The scale factor is 0.9 divided by the model's bounds diagonal (at least 0.3),
                // clamped to 0.1..1.5: a 3 m diagonal gives 0.3.
                float target = Mathf.Clamp(padStoneH / Mathf.Max(padStoneR, sb.size.magnitude), 0.1f, 1.5f);
                go.transform.localScale = proto.transform.localScale * target;
                go.name = "SKI_PadStone";
            }

            var m = Fx.ParticleMaterial(out var _);
            if (m == null) return;

            // Played here because MakeSwirl only configures the system.
            MakeSwirl(root.transform, m).Play();
        }

        /// <summary>旋风粒子：绕中心公转、向里收、往上升。</summary>
        private static ParticleSystem MakeSwirl(Transform parent, Material mat)
        {
            // Made without NewGO, so the object keeps the default layer.
            var go = new GameObject("Swirl");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var mn = ps.main;
            mn.loop = true; mn.playOnAwake = true;
            // Local simulation, so the whole swirl, including particles in flight, moves with the
            // pad's island.
            mn.simulationSpace = ParticleSystemSimulationSpace.Local;
            mn.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.2f);
            mn.startSpeed = 0f;
            mn.startSize = new ParticleSystem.MinMaxCurve(0.2f, 0.6f);
            mn.startColor = new Color(0.95f, 0.95f, 0.9f, 0.55f);
            mn.maxParticles = 300;
            var em = ps.emission; em.rateOverTime = 90f;
            // Particles spawn on a 1.7 m circle laid flat by the -90 degree x turn and get zero
            // start speed; all motion comes from the velocity module.
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Circle; sh.radius = 1.7f;
            sh.rotation = new Vector3(-90, 0, 0);
            var vel = ps.velocityOverLifetime; vel.enabled = true; vel.space = ParticleSystemSimulationSpace.Local;
            vel.orbitalY = new ParticleSystem.MinMaxCurve(5f);                                // 切向公转
            vel.radial = new ParticleSystem.MinMaxCurve(-0.35f);                              // 向中心收拢
            vel.x = new ParticleSystem.MinMaxCurve(0, 0); vel.z = new ParticleSystem.MinMaxCurve(0, 0);   // 轴向速度归零
            // Together: orbit speed 5 around local y, a slight pull toward the centre and a climb
            // of 4.5 to 7 per second, which traces a rising spiral.
            vel.y = new ParticleSystem.MinMaxCurve(4.5f, 7f);                               // 上升
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0.6f, 0.7f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var sol = ps.sizeOverLifetime; sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.8f));
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = mat; pr.shadowCastingMode = ShadowCastingMode.Off; pr.receiveShadows = false;
            return ps;
        }

        /// <summary>巨型遗迹：拱门（两根柱 + 横梁）或高塔 + 几块碎块。isl 为空时放在远景巨岛上。</summary>
        private void BuildBigRuin(IslandSpec s, SkyIsland isl, bool solid = true, float scale = 1f)
        {
            // Up to eight tries; the first spot that passes builds one arch or tower and returns.
            // A null isl means a giant island, which has no collider, so the spot just takes the
            // top height.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                Vector3 p = RandomTopPoint(s, 0.3f, 0.72f);
                // Needs 7 m of free ground times scale.
                if (!FreeSpot(s.id, p, 7f * scale)) continue;
                if (isl != null)
                {
                    if (!RayTop(isl, p, out var hit)) continue;
                    p = hit.point;    // 头顶有别的岛就换个地方
                    // Needs 16 m of headroom times scale within a 7 m radius.
                    if (Overhead(p, 7f * scale, 16f * scale, s)) continue;
                }
                else p.y = s.top.y;

                // Arch or tower, chosen by one draw.
                if (_rng.P(0.55f))
                {
                    // tallHeight and shortHeight are the two column heights and gap the distance
                    // between the columns; rad is the column radius.
                    float tallHeight = _rng.R(9f, 14f) * scale, rad = _rng.R(1.2f, 1.6f) * scale, gap = _rng.R(7f, 10f) * scale;
                    var root = NewGO("SKI_BigArch", isl != null ? isl.visual : _root, p,
                        Quaternion.Euler(0, _rng.R(0, 360), 0));
                    // The columns stand half of gap to each side along the arch's right axis.
                    var halfGap = root.transform.right * (gap * 0.5f);
                    float shortHeight = tallHeight * _rng.R(0.75f, 1f);
                    // 两根柱子: 一高一矮
                    foreach (var (sp, H) in new[] { (halfGap, tallHeight), (-halfGap, shortHeight) })
                    {
                        var col = NewGO("Column", root.transform, p + sp + Vector3.down * 0.5f,
                            Quaternion.Euler(_rng.R(-2f, 2f), _rng.R(0, 360), _rng.R(-2f, 2f)));
                        AddMesh(col, MeshGen.Cylinder(rad, rad*0.9f, H, 12, true), _ruin);
                        if (solid)
                        {
                            // Capsule colliders centred halfway up, so they cover the column from
                            // its base to its top.
                            var cc = col.AddComponent<CapsuleCollider>(); cc.direction = 1;
                            cc.radius = rad; cc.height = H; cc.center = new Vector3(0, H * 0.5f, 0);
                        }
                    }
                    // 横梁: 两种情况，架在两根柱顶之间（门楣），或者掉在地上（瓦砾）
                    var lintel = new Vector3(gap + rad * 3, 1.4f * scale, rad * 2.2f);
                    bool fallen = _rng.P(0.35f);
                    // A fallen lintel lies beside the arch, tipped and turned; a standing one
                    // rests on top of the lower column, sunk 0.6 m, and is rolled by
                    // (tallHeight - shortHeight) / gap radians times 0.8 to follow the height
                    // difference: columns 12 m and 9.6 m tall, 8 m apart, give 0.3 rad, about 13.8
                    // degrees.
                    var lin = NewGO("Lintel", root.transform,
                        fallen ? p + root.transform.forward * (rad * 3) + Vector3.up * (lintel.y * 0.5f - 0.2f)
                               : p + Vector3.up * (Mathf.Min(tallHeight, shortHeight) + lintel.y * 0.5f - 0.6f),
                        root.transform.rotation * Quaternion.Euler(fallen ? _rng.R(-6f, 6f) : 0,
                            fallen ? _rng.R(-25f, 25f) : 0, fallen ? _rng.R(-8f, 8f) : (tallHeight - shortHeight) / gap * Mathf.Rad2Deg * 0.8f));
                    AddMesh(lin, MeshGen.Box(lintel), _ruin);
                    if (solid) lin.AddComponent<BoxCollider>().size = lintel;
                }
                else
                {
                    // 高塔，底部埋进地里
                    float H = _rng.R(12f, 20f) * scale, rad = _rng.R(2.2f, 3f) * scale;
                    // The tower tilts up to 8 degrees each way and is sunk 0.8 m.
                    var q = Quaternion.Euler(_rng.R(-8f, 8f), _rng.R(0, 360), _rng.R(-8f, 8f));
                    var main = NewGO("SKI_BigTower", isl != null ? isl.visual : _root,
                        p + Vector3.down * 0.8f, q);
                    AddMesh(main, MeshGen.Cylinder(rad, rad*0.82f, H, 14, true), _ruin);
                    if (solid)
                    {
                        var cc = main.AddComponent<CapsuleCollider>(); cc.direction = 1;
                        // The collider radius is 0.92 of the base radius, between the base and the
                        // 0.82 top radius.
                        cc.radius = rad * 0.92f; cc.height = H; cc.center = new Vector3(0, H * 0.5f, 0);
                    }
                    // 几块倒下的残骸作地面上的遮蔽物
                    for (int j = 0; j < 3; j++)
                    {
                        // Chunks lie 1.5 to 5 m beyond the tower's radius; on a real island they
                        // snap to the top surface and are dropped when there is none, while on a
                        // giant they keep the ground height.
                        float a = _rng.R(0, Mathf.PI * 2);
                        var rp = p + new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)) * _rng.R(rad + 1.5f, rad + 5f);
                        if (isl != null && RayTop(isl, rp, out var gh)) rp = gh.point;
                        else if (isl != null) continue;
                        var chunkSize = new Vector3(_rng.R(1.2f, 2.4f), _rng.R(0.8f, 1.4f), _rng.R(1.2f, 2.4f)) * scale;
                        // Chunks are parented to the tower's parent, not the tower, so they do not
                        // inherit its tilt.
                        var chunk = NewGO("Chunk", main.transform.parent, rp + Vector3.up * (chunkSize.y * 0.4f),
                            Quaternion.Euler(_rng.R(-20f, 20f), _rng.R(0, 360), _rng.R(-20f, 20f)));
                        AddMesh(chunk, MeshGen.Box(chunkSize), _ruin);
                        if (solid) chunk.AddComponent<BoxCollider>().size = chunkSize;
                    }
                }
                // Recorded so later ruins, landmarks and props keep clear; on a giant the circle
                // is stored under the giant's id.
                Keep(s.id, p, 7f * scale);
                bigRuinCount++;
                return;
            }
        }

        /// <summary>瀑布：从岛顶平地外缘往下落的粒子水帘。isl 为空时是远景巨岛。</summary>
        private void BuildWaterfall(IslandSpec s, SkyIsland isl, int index)
        {
            // Without a particle material no waterfall is made and the counter stays unchanged.
            var mat = Fx.ParticleMaterial(out _);
            if (mat == null) return;
            float ang = _rng.R(0, Mathf.PI * 2);
            var outward = new Vector3(Mathf.Sin(ang), 0, Mathf.Cos(ang));
            Vector3 edge;
            if (isl != null)
            {
                // 沿外向一路打射线，取最后一个还在顶面高度的点
                var drop = s.top;
                bool okEdge = false;
                // Marches outward from 0.3 to 1.6 of the radius in steps of 0.04, keeping the last
                // hit no more than 6 m below the top, and stops at the first miss after a hit. On
                // a 10 m island that samples from 3 m to 16 m every 0.4 m.
                for (float f = 0.3f; f < 1.6f; f += 0.04f)
                {
                    var pt = s.top + outward * s.radius * f;
                    if (isl.col.Raycast(new Ray(pt + Vector3.up * 20f, Vector3.down), out var rh, 40f) && rh.point.y > s.top.y - 6f)
                    { drop = rh.point; okEdge = true; }
                    else if (okEdge) break;
                }
                // No hit near top height in this direction means no waterfall; another direction
                // is not tried.
                if (!okEdge) return;
                edge = drop;
            }
            else edge = s.top + outward * s.radius * 0.97f + Vector3.down * 1f;  // 远景巨岛: 直接取边缘

            float width = isl != null ? _rng.R(2.5f, 4.5f) : _rng.R(8f, 16f);
            // The emitter sits 0.3 m past the edge and faces outward; its box is width wide along
            // the edge.
            var go = NewGO("SKI_Waterfall", isl != null ? isl.visual : _root, edge + outward * 0.3f,
                Quaternion.LookRotation(outward), 0);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var mn = ps.main;
            mn.loop = true; mn.playOnAwake = true; mn.prewarm = true;
            mn.simulationSpace = ParticleSystemSimulationSpace.World;
            // Giant waterfalls get longer lifetimes, larger particles and more of them.
            mn.startLifetime = new ParticleSystem.MinMaxCurve(isl != null ? 4f : 7f, isl != null ? 5.5f : 9f);
            mn.startSpeed = new ParticleSystem.MinMaxCurve(1.2f, 2.4f);
            mn.startSize = isl != null ? new ParticleSystem.MinMaxCurve(0.7f, 1.6f) : new ParticleSystem.MinMaxCurve(3f, 6f);
            mn.startColor = new Color(0.86f, 0.94f, 1f, 0.6f);
            // Gravity at 0.55 pulls the sheet down after the small forward push of the start
            // speed.
            mn.gravityModifier = 0.55f; mn.maxParticles = isl != null ? 700 : 900;
            var em = ps.emission; em.rateOverTime = isl != null ? 110f : 120f;
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Box;
            sh.scale = new Vector3(width, 0.2f, 0.4f);
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.9f, 0.95f, 1f), 1f) },
                new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0.7f, 0.5f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var sol = ps.sizeOverLifetime; sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 2.6f));
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = mat; pr.shadowCastingMode = ShadowCastingMode.Off; pr.receiveShadows = false;
            ps.Play();
            waterfallCount++;
        }

        /// <summary>远景巨岛：和主岛同款的几何与岛底装饰，放在默认层，本体不带碰撞；
        /// 顶上的巨型遗迹和瀑布也只是视觉。</summary>
        private void BuildGiant(IslandSpec g)
        {
            // Layer 0 and no collider on the body: giants are scenery only.
            var root = NewGO("SKI_Giant", _root, g.top, Quaternion.Euler(g.tiltX, g.yaw, g.tiltZ), 0);
            var km = KitFor(g);
            var mesh = MeshGen.Island(g, km.vtx, root.transform.rotation);
            AddMesh(root, mesh, km.top, km.rock, km.dark);
            // Underside gets a null collider, so it adds a temporary one from the body's mesh and
            // removes it afterwards.
            try { Underside(g, null, root.transform, km, root.transform.rotation); } catch (Exception e) { Log.Warn(Cat, "远景巨岛底部装饰失败: " + e.Message); }
            // Ruins on giants are non-solid and scaled by 2.2..3.5.
            for (int i = 0; i < g.bigRuins; i++) BuildBigRuin(g, null, solid: false, scale: _rng.R(2.2f, 3.5f));
            for (int w = 0; w < g.waterfalls; w++) BuildWaterfall(g, null, w);
            giantCount++;
        }

        // ---------------- 装饰模型的碰撞体 ----------------

        /// <summary>装饰多半没有碰撞体。有可读网格就按网格建，否则补包络。</summary>
        private void EnsureColliders(GameObject clone, bool tree)
        {
            // 已有可用的碰撞体就不补
            bool hasCol = clone.GetComponentsInChildren<Collider>(true).Any(c => c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy);
            // Any enabled, active, non-trigger collider already on the clone means nothing is
            // added and no counter changes.
            if (hasCol) return;

            // Trees prefer mesh colliders on readable first-LOD meshes; failing that they get two
            // capsules along the trunk.
            if (tree)
            {
                // 只取第一级 LOD 的渲染器，免得把远景替身也加上碰撞
                var lod = clone.GetComponentInChildren<LODGroup>(true);
                Renderer[] trunkRenderers = null;
                if (lod != null)
                {
                    var lods = lod.GetLODs();
                    if (lods.Length > 0) trunkRenderers = lods[0].renderers;
                }
                // 有可读网格的按网格建碰撞
                bool meshHandled = false;
                foreach (var mf in clone.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                    // Mesh filters whose renderer is not in LOD 0 are skipped.
                    if (trunkRenderers != null && trunkRenderers.Length > 0
                        && Array.IndexOf(trunkRenderers, mf.GetComponent<Renderer>()) < 0) continue;
                    mf.gameObject.AddComponent<MeshCollider>().sharedMesh = mf.sharedMesh;
                    mf.gameObject.layer = _layer;
                    meshHandled = true;
                }
                // The mesh-collider path returns before noColliderFixed, so those trees are
                // counted only in treeMesh.
                if (meshHandled) { treeMesh++; return; }
                // 没有可读网格时按包围盒补两段倾斜的胶囊当树干
                Bounds b = default; bool has = false;
                // Bounds come from the LOD 0 renderers, from all renderers when there is no LOD
                // data, and from SceneScan.MeshBounds when neither gives any.
                var trunkSample = trunkRenderers == null || trunkRenderers.Length == 0
                    ? clone.GetComponentsInChildren<Renderer>(true)
                    : trunkRenderers;
                foreach (var r in trunkSample)
                {
                    if (r == null) continue;
                    if (!has) { b = r.bounds; has = true; }
                    else b.Encapsulate(r.bounds);
                }
                if (!has)
                    b = SceneScan.MeshBounds(clone);
                // The trunk starts at the clone's pivot x and z at the bounds' bottom; both
                // capsule joints lean toward the bounds centre, the upper one about twice as far,
                // so leaning trees get leaning trunks. Example: bounds 6 by 12 by 6 m give radius
                // 0.54 m, a lower joint 5.4 m up and an upper one 10.2 m up.
                var bottom = new Vector3(clone.transform.position.x, b.min.y, clone.transform.position.z);
                var offset = new Vector3(b.center.x - bottom.x, 0f, b.center.z - bottom.z);
                var lower = bottom + Vector3.up * (b.size.y * 0.45f) + offset;
                var upper = bottom + Vector3.up * (b.size.y * 0.85f) + offset * 1.9f;
                float radius = Mathf.Clamp(Mathf.Min(b.size.x, b.size.z) * 0.09f, 0.3f, 0.8f);
                AddCapsule(clone.transform, bottom, lower, radius);
                AddCapsule(clone.transform, lower, upper, radius * 0.85f);
                treeCaps++;
            }
            else
            {
                // 石头、仙人掌: 第一级 LOD 的网格都补上碰撞
                var lod = clone.GetComponentInChildren<LODGroup>(true);
                Renderer[] r0 = null;
                if (lod != null)
                {
                    var lods = lod.GetLODs();
                    if (lods.Length > 0) r0 = lods[0].renderers;
                }
                // Rocks and cacti: every LOD 0 mesh gets a mesh collider when readable, otherwise
                // a convex hull from its bounds.
                foreach (var mf in clone.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh == null) continue;
                    if (r0 != null && r0.Length > 0 && Array.IndexOf(r0, mf.GetComponent<Renderer>()) < 0) continue;
                    if (mf.sharedMesh.isReadable)
                        mf.gameObject.AddComponent<MeshCollider>().sharedMesh = mf.sharedMesh;
                    else
                        AddShapeCollider(mf);  // 网格不可读时加简化包络
                    mf.gameObject.layer = _layer;
                }
            }
            // Counts clones given trunk capsules or handled by the non-tree path.
            noColliderFixed++;
        }

        /// <summary>按模型底部把装饰放回地面，稍微埋进去一点。</summary>
        private void SitOnGround(GameObject go, float groundY)
        {
            // Moves the model so its lowest point sinks slightly into the ground, by 6 percent of
            // its height clamped to 0.08..0.5 m; shifts under 0.15 m are left alone. Example: a 4
            // m rock whose bottom is 0.3 m above ground sinks 0.24 m, so it moves down 0.54 m.
            var b = SceneScan.MeshBounds(go);
            // Flat or empty bounds are left untouched.
            if (b.size.y < 0.05f) return;
            float embed = Mathf.Clamp(b.size.y * 0.06f, 0.08f, 0.5f);
            float dy = groundY - embed - b.min.y;
            if (Mathf.Abs(dy) < 0.15f) return;
            go.transform.position += Vector3.up * dy;
            resat++;
        }

        /// <summary>给仙人掌的碰撞体挂上扎人的效果。</summary>
        private void MakePrickly(GameObject clone)
        {
            // A clone whose prefab already has StickyCactus is left as is.
            if (clone.GetComponentInChildren<StickyCactus>(true) != null) return;
            // Each solid collider without a CollisionModifier gets one with its own effects off
            // and a 0.5 s cooldown, plus StickyCactus; colliders that already have a modifier are
            // not touched.
            foreach (var c in clone.GetComponentsInChildren<Collider>(true))
            {
                if (c.isTrigger) continue;
                if (c.GetComponent<CollisionModifier>() != null) continue;
                var cm = c.gameObject.AddComponent<CollisionModifier>();
                cm.applyEffects = false;  // 不走自带的伤害和击退
                cm.damage = 0f;
                cm.knockback = 0f;
                cm.ragdolledKnockback = 0f;
                cm.cooldown = 0.5f;
                c.gameObject.AddComponent<StickyCactus>();
                pricklyMade++;
            }
        }

        /// <summary>网格可读就直接当碰撞；否则按网格包围盒做一个凸包络碰撞体。</summary>
        private void AddShapeCollider(MeshFilter mf)
        {
            // When the mesh cannot be read, a radius-1 blob is squeezed to 92 percent of the
            // mesh's local bounds and used as a convex collider, so a box-like model gets a hull
            // slightly inside it.
            var m = mf.sharedMesh;
            // Readable meshes get an exact, non-convex mesh collider.
            if (m.isReadable) { mf.gameObject.AddComponent<MeshCollider>().sharedMesh = m; return; }
            var b = m.bounds;
            var blob = MeshGen.Blob(1f, 1, 0f, 1f);
            var v = blob.vertices;
            var e = b.extents * 0.92f;
            for (int i = 0; i < v.Length; i++) v[i] = b.center + Vector3.Scale(v[i], e);
            blob.vertices = v; blob.RecalculateBounds();
            var mc = mf.gameObject.AddComponent<MeshCollider>();
            mc.sharedMesh = blob; mc.convex = true;
        }

        private void AddCapsule(Transform parent, Vector3 a, Vector3 b, float radius)
        {
            // Segments shorter than 0.1 m get no capsule.
            var d = b - a;
            if (d.sqrMagnitude < 0.01f) return;
            var go = new GameObject("TrunkPart") { layer = _layer };
            go.transform.SetParent(parent, false);
            go.transform.position = (a + b) * 0.5f;
            // The capsule's local up points from a to b.
            go.transform.rotation = Quaternion.FromToRotation(Vector3.up, d.normalized);
            var parentScale = parent.lossyScale;
            // Dividing by the parent's lossy scale cancels the clone's scale, so radius and height
            // come out in world metres for an evenly scaled parent; the 0.01 floor avoids dividing
            // by zero.
            go.transform.localScale = new Vector3(1f / Mathf.Max(0.01f, parentScale.x),
                                                  1f / Mathf.Max(0.01f, parentScale.y),
                                                  1f / Mathf.Max(0.01f, parentScale.z));
            var c = go.AddComponent<CapsuleCollider>();
            // Height is the segment length plus both end caps, which puts the cap centres exactly
            // at a and b.
            c.direction = 1; c.radius = radius; c.height = d.magnitude + radius * 2f; c.center = Vector3.zero;
        }

        /// <summary>遗迹: 贴在岛面上的几根石柱 + 断墙。仅岛顶有可供放置的空间时建。</summary>
        private void BuildRuins(IslandSpec s, SkyIsland isl)
        {
            // Throne islands get 8 pieces, apex 6 and others 2, spaced evenly around near the rim;
            // treasure islands use 0.6 of the radius instead.
            int n = s.kind == IslandKind.Throne ? 8 : s.kind == IslandKind.Apex ? 6 : 2;
            for (int i = 0; i < n; i++)
            {
                float ang = (i + _rng.R(-0.3f, 0.3f)) / n * Mathf.PI * 2;
                float dist = s.radius * _rng.R(0.72f, 0.9f);
                if (s.kind == IslandKind.Treasure) dist = s.radius * 0.6f;
                var p = s.top + new Vector3(Mathf.Sin(ang), 0, Mathf.Cos(ang)) * dist;
                // Pieces need a flat top and 7 m of headroom within 2.5 m; they do not check
                // FreeSpot or record a keep-out circle.
                if (!RayTop(isl, p, out var hit) || Overhead(hit.point, 2.5f, 7f, s)) continue;

                GameObject go;
                // Column or wall, chosen by a draw; some columns lie fallen.
                if (_rng.P(0.65f))
                {
                    float h = _rng.R(2.2f, 6f), rad = _rng.R(0.5f, 0.8f);
                    bool fallen = _rng.P(0.3f);
                    // A fallen column is tipped 75 to 90 degrees and raised by its radius so it
                    // lies on the ground; a standing one is sunk 0.3 m.
                    var rot = fallen ? Quaternion.Euler(_rng.R(75f, 90f), _rng.R(0, 360), 0)
                                     : Quaternion.Euler(_rng.R(-4f, 4f), _rng.R(0, 360), _rng.R(-4f, 4f));
                    go = NewGO("SKI_RuinColumn", isl.visual,
                        hit.point + (fallen ? Vector3.up * rad : Vector3.down * 0.3f), rot);
                    var mesh = MeshGen.Cylinder(rad, rad*0.92f, h, 9, true);
                    AddMesh(go, mesh, _ruin);
                    var cc = go.AddComponent<CapsuleCollider>(); cc.direction = 1;
                    cc.radius = rad; cc.height = h; cc.center = new Vector3(0, h * 0.5f, 0);
                }
                else
                {
                    var size = new Vector3(_rng.R(2.2f, 4f), _rng.R(1.4f, 3f), _rng.R(0.6f, 0.9f));
                    // Walls are raised so their bottom sinks 0.3 m, and turned 90 degrees from the
                    // radial angle so they run along the rim.
                    go = NewGO("SKI_RuinWall", isl.visual,
                        hit.point + Vector3.up * (size.y * 0.5f - 0.3f),
                        Quaternion.Euler(_rng.R(-5f, 5f), ang * Mathf.Rad2Deg + 90f, _rng.R(-6f, 6f)));
                    AddMesh(go, MeshGen.Box(size), _ruin);
                    go.AddComponent<BoxCollider>().size = size;
                }
                ruinCount++;
            }
        }

        /// <summary>可弹跳的大蘑菇: 优先用游戏原版弹跳蘑菇模型，没有时退回自制模型。</summary>
        private void BuildMushroom(IslandSpec s, SkyIsland isl)
        {
            // 先试 0.55 半径处，投不到地面再试 0.3 处
            Vector3 dir = s.mushroomDir.sqrMagnitude > 0.1f ? s.mushroomDir.normalized : Vector3.forward;
            // Tries 0.55 of the radius along the planned direction, then 0.3; these are the two
            // spots Dress kept free.
            var pos = s.top + dir * s.radius * 0.55f;
            if (!RayTop(isl, pos, out var hit))
            {
                pos = s.top + dir * s.radius * 0.3f;
                if (!RayTop(isl, pos, out hit)) return;
            }
            var go = NewGO("SKI_Mushroom", isl.visual, hit.point, Quaternion.Euler(0, _rng.R(0, 360), 0));

            // 视觉模型
            Bounds mb;
            // A bounce-mushroom prefab is used with its own colliders and bounce, after fitting
            // scale and height.
            if (_info.mushroomIsPrefab)
            {
                var clone = UnityEngine.Object.Instantiate(_info.protoMushroom, go.transform, false);
                clone.transform.localPosition = Vector3.zero;
                clone.transform.localRotation = Quaternion.identity;
                // 先用模型自带的大小算一个比例，再按目标尺寸校正
                var mb0 = SceneScan.MeshBounds(clone);
                float r0 = Mathf.Max(mb0.size.x, mb0.size.z);
                // Scaled toward 3.2 m wide with a factor clamped to 1..4, so the model is never
                // shrunk: a 1.6 m wide model doubles.
                if (r0 > 0.1f) clone.transform.localScale = _info.protoMushroom.transform.localScale
                    * Mathf.Clamp(3.2f / r0, 1f, 4f);
                clone.SetActive(true);
                // Bounds are measured again after activation; the model is moved so its bottom
                // sits 0.1 m into the ground only when it floats more than 5 cm or sinks more than
                // 0.6 m.
                var mb1 = SceneScan.MeshBounds(clone);
                // 模型底部不贴地就挪到地面上
                if (mb1.min.y > hit.point.y + 0.05f || mb1.min.y < hit.point.y - 0.6f)
                    clone.transform.position += Vector3.up * (hit.point.y - 0.1f - mb1.min.y);
                // Plain colliders move to the terrain layer, while colliders carrying a
                // CollisionModifier keep their layer.
                foreach (var c in clone.GetComponentsInChildren<Collider>(true))
                    if (c.GetComponent<CollisionModifier>() == null && !c.isTrigger)
                        c.gameObject.layer = _layer;
                // Every bounce modifier gets a cooldown of at least 0.3 s.
                foreach (var secondaryBounce in clone.GetComponentsInChildren<CollisionModifier>(true))
                    secondaryBounce.cooldown = Mathf.Max(secondaryBounce.cooldown, 0.3f);
                Log.Debug(Cat, $"蘑菇 岛#{s.id}: 游戏原版弹跳蘑菇，宽 {Mathf.Max(mb1.size.x, mb1.size.z):F2}m 高 {mb1.size.y:F2}m");
                // Returns early: the prefab's own bounce is kept and none of the collider set-up
                // below is added.
                return;
            }
            else if (_info.protoMushroom != null)
            {
                var clone = UnityEngine.Object.Instantiate(_info.protoMushroom, go.transform, false);
                clone.SetActive(true);
                // Colliders on a non-bouncing prototype are destroyed so only the bounce collider
                // below can be hit; Destroy takes effect at the end of the frame.
                foreach (var c in clone.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
                mb = SceneScan.MeshBounds(clone);
            }
            else
            {
                // The home-made mushroom is a stem and a dome cap with no colliders of their own.
                var stem = NewGO("Stem", go.transform, hit.point, Quaternion.identity);
                AddMesh(stem, MeshGen.Cylinder(0.35f, 0.3f, 1.2f, 8, true), _spore);
                var cap = NewGO("Cap", go.transform, hit.point + Vector3.up * 1.1f, Quaternion.identity);
                AddMesh(cap, MeshGen.Dome(1.5f, 0.85f, 16, 6), _mush);
                mb = SceneScan.MeshBounds(go);
            }

            // 弹跳碰撞体：伞顶下面一层略朝外倾斜的穹顶，顶部与伞顶对齐
            float capTop = mb.max.y;
            // The bounce dome's radius is 1.02 times the cap's larger half-width, clamped 0.5..9
            // m, and its thickness 45 percent of the cap's height above ground, clamped 0.35..2.5
            // m; it is placed so its top meets the cap top. A cap 3 m above ground gives 1.35 m of
            // thickness starting 1.65 m up.
            float r = Mathf.Clamp(Mathf.Max(mb.extents.x, mb.extents.z) * 1.02f, 0.5f, 9f);
            float thick = Mathf.Clamp((mb.max.y - hit.point.y) * 0.45f, 0.35f, 2.5f);
            var bounceTopY = capTop - thick;
            // The dome leans toward the planned direction (up plus 0.45 of it), and that is also
            // its forward axis.
            var collider = NewGO("BounceCollider", go.transform,
                new Vector3(hit.point.x, bounceTopY, hit.point.z),
                Quaternion.LookRotation((Vector3.up + dir * 0.45f).normalized));
            var mc = collider.AddComponent<MeshCollider>();
            mc.sharedMesh = MeshGen.DomeIn(Quaternion.LookRotation((Vector3.up + dir * 0.45f).normalized),
                Vector3.zero, r, thick, 14, 4);
            mc.convex = true;
            Log.Debug(Cat, $"蘑菇 岛#{s.id}: 伞顶离地 {capTop - hit.point.y:F2}m（弹跳面顶部与伞顶对齐），伞半径 {r:F2}m，伞厚 {thick:F2}m（{(_info.protoMushroom!=null?"官方模型":"自制模型")}）");

            // 实心柄: 从弹跳面一直埋到岛里
            var bottomY = bounceTopY + 0.3f;
            float bodyH = bottomY - hit.point.y;
            // A solid stalk from 0.3 m below ground up to the dome is added only when it would be
            // taller than 0.4 m, so the space under the cap is solid.
            if (bodyH > 0.4f)
            {
                var body = NewGO("Body", go.transform, hit.point - Vector3.up * 0.3f, Quaternion.identity);
                var bc = body.AddComponent<MeshCollider>();
                bc.sharedMesh = MeshGen.Cylinder(r * 0.9f, r * 0.9f, bodyH, 14, true);
                bc.convex = true;
            }

            // 弹跳参数优先取游戏原版蘑菇
            var tuning = _info.mushroomTemplate;
            // Values come from the game's bounce-mushroom template when one was found, else fixed
            // defaults; damage is always 0 and the cooldown always 0.6 s.
            var cm = collider.AddComponent<CollisionModifier>();
            cm.applyEffects = true;
            cm.damage = 0;           // 无伤
            cm.statusType = CharacterAfflictions.STATUSTYPE.Injury;
            cm.knockback = tuning != null ? tuning.knockback : 25f;                  // 弹跳力度
            cm.superBouncePow = tuning != null ? tuning.superBouncePow : 2f;           // 保留超级弹跳倍率
            // A forward factor of 1 aims the knockback along the collider's forward, the tilted
            // direction set above.
            cm.knockbackTowardsFwdVector = 1f;
            cm.useBounceCoroutine = tuning != null && tuning.useBounceCoroutine;
            cm.bounceSFX = tuning != null ? tuning.bounceSFX : null;
            cm.staminaBackOnBounce = tuning != null ? tuning.staminaBackOnBounce : 0.1f;
            cm.ragdolledKnockback = tuning != null ? tuning.ragdolledKnockback : 100f;  // 被击中进入布娃娃状态也生效
            cm.cooldown = 0.6f;  // 冷却，防止一直弹
        }

        /// <summary>尖刺陷阱：岛中央一块底板 + 十二根朝上的尖刺。</summary>
        private void BuildSpike(IslandSpec s, SkyIsland isl)
        {
            // Needs the surface straight below the island's top centre; otherwise no trap is made.
            if (!RayTop(isl, s.top, out var hit)) return;

            // Plate and spikes have no colliders; SpikeTrap gets the spikes transform and a 1.8 m
            // radius.
            var go = NewGO("SKI_SpikeTrap", isl.visual, hit.point + Vector3.up * 0.02f, Quaternion.identity);
            AddMesh(NewGO("Plate", go.transform, go.transform.position, Quaternion.identity),
                MeshGen.Cylinder(1.7f, 1.6f, 0.1f, 18, true), _spike);
            var spikes = NewGO("Spikes", go.transform, go.transform.position, Quaternion.identity);
            // One cone mesh shared by all twelve spikes.
            var spike = MeshGen.Cylinder(0.13f, 0f, 1f, 6, false);
            for (int i = 0; i < 12; i++)
            {
                float ang = i / 12f * Mathf.PI * 2 + _rng.R(-0.2f, 0.2f);
                // The first four go on an inner 0.45 m ring, the rest on a 1.2 m ring. Multiplying
                // the inner angles by 3 spreads them round the circle: 0, 30, 60 and 90 degrees
                // become 0, 90, 180 and 270, with the jitter tripled too.
                float r = i < 4 ? 0.45f : 1.2f;  // 内圈 4 根
                if (i < 4) ang *= 3f;
                var pos = go.transform.position + new Vector3(Mathf.Sin(ang), 0, Mathf.Cos(ang)) * r;
                AddMesh(NewGO("Spike", spikes.transform, pos, Quaternion.identity), spike, _spike);
            }
            var trap = go.AddComponent<SpikeTrap>();
            trap.id = s.id; trap.spikes = spikes.transform; trap.radius = 1.8f;
            Spikes[s.id] = trap;
        }

        /// <summary>荆棘丛：一团带刺的球，球形碰撞体，撞上去交给 ThornBush 处理。</summary>
        private void BuildThorns(IslandSpec s, SkyIsland isl)
        {
            // 贴地到岛上真实的顶面
            var pos = RandomTopPoint(s, 0.1f, 0.6f);
            if (!RayTop(isl, pos, out var hit)) return;
            // The ball is raised 0.4 m above the surface, and its 0.75 m sphere collider is the
            // only solid part; the spine cones have none.
            var go = NewGO("SKI_Thorns", isl.visual, hit.point + Vector3.up * 0.4f, Quaternion.identity);
            AddMesh(go, MeshGen.Blob(0.7f, _rng.Int(), 0.45f, 0.8f), _thorn);
            var mesh = MeshGen.Cylinder(0.07f, 0f, 0.6f, 5, false);
            for (int i = 0; i < 12; i++)
            {
                // Spine directions use y bounds of -0.2 to 1, so few point downward; each sits
                // 0.55 m out along its direction.
                var dir = new Vector3(_rng.R(-1f,1f), _rng.R(-0.2f,1f), _rng.R(-1f,1f)).normalized;
                AddMesh(NewGO("Thorn", go.transform, go.transform.position + dir*0.55f,
                    Quaternion.FromToRotation(Vector3.up, dir)), mesh, _thorn);
            }
            go.AddComponent<SphereCollider>().radius = 0.75f;
            Stain(isl, hit.point, Vector3.up, 1.6f, _stainPoison, "荆棘");
            var bush = go.AddComponent<ThornBush>();
            // The modifier's own effects are off; every contact goes to ThornBush.OnHit.
            var cm = go.AddComponent<CollisionModifier>();
            cm.applyEffects = false; cm.knockback = 0; cm.damage = 0;   // 不走自带的角色碰撞分支
            cm.onCollide += bush.OnHit;
        }

        /// <summary>孢子区: 几簇白色的孢子团（无碰撞）+ 地面染色，位置记进 SporeZones。</summary>
        private void BuildSpores(IslandSpec s, SkyIsland isl)
        {
            // Each cluster needs flat ground; clusters have no colliders, and each records a 3.2 m
            // zone matching its stain radius.
            int n = _rng.I(2, 5);
            for (int i = 0; i < n; i++)
            {
                var p = RandomTopPoint(s, 0.2f, 0.8f);
                if (!RayTop(isl, p, out var hit)) continue;
                var go = NewGO("SKI_Spores", isl.visual, hit.point, Quaternion.identity);
                int puffs = _rng.I(3, 6);
                for (int j = 0; j < puffs; j++)
                {
                    float rad = _rng.R(0.35f, 0.8f);
                    AddMesh(NewGO("Puff", go.transform,
                        hit.point + new Vector3(_rng.R(-1f, 1f), rad * 0.6f, _rng.R(-1f, 1f)), Quaternion.identity),
                        MeshGen.Blob(rad, _rng.Int(), 0.2f, 0.85f), _spore);
                }
                // SporeZones is public and is not read back anywhere in this class.
                SporeZones.Add(new Vector4(hit.point.x, hit.point.y, hit.point.z, 3.2f));
                Stain(isl, hit.point, Vector3.up, 3.2f, _stainSpore, "孢子");
            }
        }

        /// <summary>在岛面上贴一块染色的薄片（不带碰撞）：一圈圈顶点沿法线投到岛面上，
        /// 投不到的顶点所在的三角形不要。</summary>
        private void Stain(SkyIsland isl, Vector3 center, Vector3 normal, float radius, Material mat, string label)
        {
            // A null material or a radius under 0.2 m makes no stain.
            if (mat == null || radius < 0.2f) return;
            normal = normal.sqrMagnitude > 0.01f ? normal.normalized : Vector3.up;
            // Any vector not parallel to the normal gives a tangent; forward is used when the
            // normal is near vertical so the cross product cannot vanish.
            var tangent = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.forward).normalized;
            var bitangent = Vector3.Cross(normal, tangent);
            // Rings about 45 cm apart, clamped to 3..9, and 6 sides per metre of radius, clamped
            // to 12..32: radius 2.4 gives 6 rings of 15 vertices.
            int rings = Mathf.Clamp(Mathf.CeilToInt(radius / 0.45f), 3, 9);   // 约 45cm 环距
            int sides = Mathf.Clamp(Mathf.CeilToInt(radius * 6f), 12, 32);

            const float inset = 0.045f;  // 顶点沿法线抬高一点，免得和地面打架
            var t = isl.visual;
            var lv = new List<Vector3>();
            var lc = new List<Color>();
            var lu = new List<Vector2>();
            var tri = new List<int>();
            var ok = new List<bool>();
            Color srcVtx = _info.topNeedsColor ? _info.topColor : Color.white;

            // 沿法线扫描到 2.5m 内的岛面，把顶点压到它上面
            bool Project(Vector3 p, out Vector3 at)
            {
                // Casts from 2.5 m out along the normal back 5 m against the island collider only,
                // accepting faces within about 69.5 degrees of the normal; a miss keeps the
                // unprojected point but marks it dead.
                var ray = new Ray(p + normal * 2.5f, -normal);
                if (isl.col.Raycast(ray, out var hit, 5f) && Vector3.Dot(hit.normal, normal) > 0.35f)
                { at = hit.point + hit.normal * inset; return true; }
                at = p; return false;
            }

            // The centre's hit result is ignored, so the centre vertex always counts as live.
            Project(center, out var top);
            // Vertices are stored in the visual's local space, so the stain moves with a drifting
            // or shaky island.
            lv.Add(t.InverseTransformPoint(top)); ok.Add(true); lc.Add(srcVtx); lu.Add(Vector2.zero);
            for (int k = 1; k <= rings;k++)
                for (int i = 0; i < sides; i++)
                {
                    // Odd rings are turned by half a step so neighbouring rings interleave.
                    float a = (i + (k % 2) * 0.5f) / sides * Mathf.PI * 2;
                    // The radius wobbles by 6 percent with three lobes, with a phase taken from
                    // the radius, so stains of different sizes differ in outline.
                    float rr = radius * k / rings * (1f + 0.06f * Mathf.Sin(a * 3f + radius));
                    bool live = Project(center + (tangent * Mathf.Cos(a) + bitangent * Mathf.Sin(a)) * rr,
                        out var w);
                    lv.Add(t.InverseTransformPoint(w)); ok.Add(live); lc.Add(srcVtx);
                    // UVs come from world x and z at a tenth scale.
                    lu.Add(new Vector2(w.x, w.z) * 0.1f);
                }

            // Ring 0 is the single centre vertex; the double modulo wraps i, negative values
            // included, back into 0..sides-1.
            int Idx(int k, int i)
            {
                if (k == 0) return 0;
                return 1 + (k - 1) * sides + ((i % sides) + sides) % sides;   // 第 0 个顶点是中心
            }
            // A triangle is kept only if all three corners projected, so holes appear where the
            // surface drops away or turns too steep.
            void Tri(int a, int b, int c) { if (ok[a] && ok[b] && ok[c]) { tri.Add(a); tri.Add(b); tri.Add(c); } }
            for (int i = 0; i < sides; i++)
                Tri(0, Idx(1, i + 1), Idx(1, i));
            for (int k = 1; k < rings; k++)
                for (int i = 0; i < sides; i++)
                {
                    int a = Idx(k, i), b = Idx(k, i + 1), c = Idx(k + 1, i), d = Idx(k + 1, i + 1);
                    // The diagonal of each quad alternates with ring parity, matching the
                    // half-step turn of odd rings.
                    if (k % 2 == 1) { Tri(a, b, d); Tri(a, d, c); } else { Tri(a, b, c); Tri(b, d, c); }
                }

            // When nothing projected no mesh is made and stainCount stays unchanged.
            if (tri.Count == 0) { Log.Debug(Cat, $"{label}范围染色: 岛#{isl.spec.id} 投不到地面，跳过"); return; }
            var ln = t.InverseTransformDirection(normal);
            // Each triangle is flipped if needed so its face normal points along the stain normal
            // in the visual's local space; the winding above is not relied on.
            for (int i3 = 0; i3 < tri.Count; i3 += 3)   // 三角形都翻成朝向法线一侧
                if (Vector3.Dot(Vector3.Cross(lv[tri[i3 + 1]] - lv[tri[i3]], lv[tri[i3 + 2]] - lv[tri[i3]]), ln) < 0)
                    (tri[i3 + 1], tri[i3 + 2]) = (tri[i3 + 2], tri[i3 + 1]);

            var mesh = new Mesh { name = "SKI_Stain" };
            mesh.SetVertices(lv);
            mesh.SetColors(lc);
            mesh.SetUVs(0, lu);
            mesh.SetTriangles(tri, 0);
            // Normals are recalculated after the flips, from the final winding.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            var go = new GameObject("SKI_Stain_" + label);
            go.layer = 0;                                    // 默认层: 不挡玩家
            go.transform.SetParent(t, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            AddMesh(go, mesh, mat);
            go.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            stainCount++;
        }

        /// <summary>毒菌：岛侧岩壁上的一片毒色染斑 + 几团攀爬或碰到都会中毒的菌块。</summary>
        private void BuildPatch(PatchSpec p)
        {
            if (!Islands.TryGetValue(p.island, out var isl)) return;
            var s = isl.spec;
            // Direction from the patch's yaw angle, at the planned depth below the top.
            var outDir = Quaternion.Euler(0, p.angle, 0) * Vector3.forward;
            var inner = s.top + Vector3.down * p.depth;
            // 从外面朝岛中心打射线找岩壁
            var ray = new Ray(inner + outDir * (s.radius * 1.8f + 6f), -outDir);
            // The ray starts 1.8 radii + 6 m outside the island and runs 2 radii + 10 m toward the
            // centre, so it reaches the near wall; a miss skips the patch.
            if (!isl.col.Raycast(ray, out var hit, s.radius * 2f + 10f))
            { Log.Debug(Cat, $"毒菌 #{p.id} 没找到岩壁，跳过"); return; }

            // The group faces out of the wall, so its right and up axes lie in the wall plane.
            var go = NewGO("SKI_Poison", isl.visual, hit.point, Quaternion.LookRotation(hit.normal));
            Stain(isl, hit.point, hit.normal, p.size * 1.25f, _stainPoison, "毒菌");
            int n = _rng.I(3, 6);
            for (int j = 0; j < n; j++)
            {
                float r = p.size * _rng.R(0.25f, 0.45f);
                // Fungus offsets stay within 0.6 of the patch size along those two axes, pushed
                // out by a quarter of their radius.
                var off = go.transform.right * _rng.R(-p.size, p.size) * 0.6f + go.transform.up * _rng.R(-p.size, p.size) * 0.6f;
                var fungus = NewGO("Fungus", go.transform, hit.point + off + hit.normal * r * 0.25f,
                    Quaternion.LookRotation(hit.normal));
                // Squashed to half along the wall normal.
                fungus.transform.localScale = new Vector3(1, 1, 0.5f);
                AddMesh(fungus, MeshGen.Blob(r, _rng.Int(), 0.3f, 1f), _poison);
                fungus.AddComponent<SphereCollider>().radius = r * 0.9f;
                // 攀爬和碰到都会中毒
                var surf = fungus.AddComponent<ClimbModifierSurface>();
                // Climbing applies 0.03 poison with a 0.6 s cooldown; a collision applies 0.035
                // with status type poison and a 1 s cooldown.
                surf.applyStatus = true; surf.statusType = CharacterAfflictions.STATUSTYPE.Poison; surf.statusAmount = 0.03f;
                surf.statusCooldown = 0.6f;
                var cm = fungus.AddComponent<CollisionModifier>();
                cm.applyEffects = true; cm.statusType = CharacterAfflictions.STATUSTYPE.Poison;
                cm.damage = 0.035f; cm.knockback = 0; cm.cooldown = 1f;
            }
        }

        /// <summary>蜘蛛：藏在岛边岩壁下，带一根丝线。有游戏自带的蜘蛛模型就用，否则拼一个。</summary>
        private void BuildSpider(SpiderSpec sp)
        {
            // Spiders on islands that were not built are skipped.
            if (!Islands.TryGetValue(sp.island, out var isl)) return;
            var s = isl.spec;
            var outDir = sp.outward.normalized;
            // Casts toward the island from outside, 0.8 m below the top, to find the wall; on a
            // hit the edge is moved back up 0.8 m and the wall normal is used, otherwise the
            // plan's edge and outward direction stand.
            var ray = new Ray(s.top + Vector3.down * 0.8f + outDir * (s.radius * 1.8f + 6f), -outDir);
            Vector3 edge = sp.edge, norm = outDir;
            if (isl.col.Raycast(ray, out var hit, s.radius * 2f + 10f)) { edge = hit.point + Vector3.up * 0.8f; norm = hit.normal; }

            // The spider hangs 0.4 m off the wall and 1.2 m below the edge, facing the wall.
            var go = NewGO("SKI_Spider", isl.visual, edge + norm * 0.4f + Vector3.down * 1.2f,
                Quaternion.LookRotation(-norm));
            Transform body;
            if (_info.protoSpider != null)
            {
                var clone = UnityEngine.Object.Instantiate(_info.protoSpider, go.transform, false);
                clone.SetActive(true);
                // Colliders on the prototype are destroyed, so nothing on the spider can be hit.
                foreach (var c in clone.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
                body = clone.transform;
            }
            else
            {
                var b = NewGO("Body", go.transform, go.transform.position, go.transform.rotation);
                AddMesh(b, MeshGen.Blob(0.45f, _rng.Int(), 0.15f, 0.8f), _spider);
                var legMesh = MeshGen.Box(new Vector3(0.06f, 0.06f, 0.9f));
                for (int i = 0; i < 8; i++)
                {
                    float side = i < 4 ? -1 : 1;
                    // Legs fan out at 35, 65, 95 and 125 degrees on each side; each is moved half
                    // its 0.9 m length along its own forward so one end sits at the body.
                    float along = (i % 4) * 30f + 35f;
                    var leg = NewGO("Leg", b.transform, go.transform.position,
                        go.transform.rotation * Quaternion.Euler(20, 90 + side * along, 0));
                    leg.transform.position += leg.transform.forward * 0.45f;
                    AddMesh(leg, legMesh, _spider);
                }
                body = b.transform;
            }

            // 丝线
            var line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = _spider;
            // A world-space line whose points are not set here; SpiderAmbush receives it as
            // thread.
            line.widthMultiplier = 0.03f; line.useWorldSpace = true;

            var amb = go.AddComponent<SpiderAmbush>();
            amb.id = sp.id; amb.body = body; amb.thread = line; amb.outward = norm;
            Spiders[sp.id] = amb;
        }

        /// <summary>木桥：一排微微下垂的木板 + 两侧护栏和立柱。踩上木板交给 SkyBridge 处理。</summary>
        private void BuildBridge(BridgeSpec b)
        {
            // Endpoints less than 1 m apart make no bridge.
            var axis = b.b - b.a;
            float len = axis.magnitude;
            if (len < 1f) return;
            // The bridge is parented to the level root, not to either island, so it does not
            // follow moving islands.
            var root = NewGO("SKI_Bridge_" + b.id, _root, b.a, Quaternion.identity);
            var br = root.AddComponent<SkyBridge>();
            br.id = b.id; br.breakChance = b.breakChance; br.respawn = _plan.g.RespawnSeconds;

            // About one plank per 0.72 m, at least 3; each plank centre sits at (i + 0.5) / planks
            // along the span and sags by a sine that peaks mid-span at 4 percent of the length, at
            // most 0.6 m. A 10 m bridge gets 14 planks and sags 0.4 m in the middle.
            int planks = Mathf.Max(3, Mathf.CeilToInt(len / 0.72f));
            var plankMesh = MeshGen.Box(new Vector3(b.width, 0.16f, 0.6f));
            Vector3 mid = (b.a + b.b) * 0.5f;
            var along = new Vector3(axis.x, 0f, axis.z).normalized;
            for (int i = 0; i < planks; i++)
            {
                float f = (i + 0.5f) / planks;
                var p = b.a + axis * f + Vector3.down * Mathf.Sin(f * Mathf.PI) * Mathf.Min(0.6f, len * 0.04f);
                var go = NewGO("Plank", root.transform, p,
                    Quaternion.LookRotation(axis.normalized) * Quaternion.Euler(0, 0, _rng.R(-3f, 3f)));
                AddMesh(go, plankMesh, _wood);
                go.AddComponent<BoxCollider>().size = new Vector3(b.width, 0.16f, 0.6f);
                // Each plank's modifier only forwards contacts to SkyBridge.Touch; the bridge
                // behaviour was given breakChance and RespawnSeconds above.
                var cm = go.AddComponent<CollisionModifier>();
                cm.applyEffects = false; cm.knockback = 0; cm.damage = 0;
                cm.onCollide += (c, _, __, ___) => br.Touch(c);
                // br.planks holds the plank transforms in order from a to b.
                br.planks.Add(go.transform);
            }

            // 护栏两侧
            var sideOffset = Vector3.Cross(Vector3.up, along).normalized * (b.width * 0.5f);
            // Rails run the full length at 0.8 m height on both sides, on layer 0 with no
            // collider; the posts at both ends have no collider either.
            var railMesh = MeshGen.Box(new Vector3(0.06f, 0.06f, len));
            foreach (float sd in new[] { -1f, 1f })
            {
                AddMesh(NewGO("Rail", root.transform, mid + sideOffset * sd + Vector3.up * 0.8f,
                    Quaternion.LookRotation(axis.normalized), 0), railMesh, _wood);
                foreach (var e in new[] { b.a, b.b })
                    AddMesh(NewGO("Post", root.transform, e + sideOffset * sd + Vector3.down * 0.3f, Quaternion.identity),
                        MeshGen.Cylinder(0.09f, 0.08f, 1.2f, 6, true), _wood);
            }
            Bridges[b.id] = br;
        }

        /// <summary>建完之后检查：够大的可见模型附近要有碰撞体，没有就补一个包络碰撞体。
        /// 名字含 hideSet 里关键字的是故意不带碰撞的。</summary>
        private void CheckColliders()
        {
            // Walks every active mesh renderer under the level root; disabled renderers, models
            // under 0.8 m, and any with an ancestor name containing a hideSet word
            // (case-insensitive substring) are skipped. checkedCount counts what remained to be
            // checked.
            int checkedCount = 0, addedCount = 0;
            var hideSet = new[] { "Underside", "Cloud", "Stain", "Waterfall", "Swirl", "SKI_Giant",
                                  "SKI_BigArch", "SKI_BigTower", "Chunk", "TempleColumn", "WindBreak",
                                  "SKI_PadStone", "SKI_Bush", "SKI_Tree", "Thorn", "Spore", "Spider",
                                  "Mushroom", "Patch", "Seabed", "Bounce", "Rail", "Plate", "Plank",
                                  "Spike", "Rope" };
            // Passing false leaves out renderers on inactive objects.
            foreach (var mr in _root.GetComponentsInChildren<MeshRenderer>(false))
            {
                if (!mr.enabled) continue;
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                var b = mr.bounds;
                if (Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) < 0.8f) continue;  // 小物件不管
                bool intentional = false;
                for (var t = mr.transform; t != null && t != _root && !intentional; t = t.parent)
                    foreach (var h in hideSet) if (t.name.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0) { intentional = true; break; }
                if (intentional) continue;
                checkedCount++;
                // 整座岛的视觉模型的碰撞体挂在父对象上，看自己挂的那个会误判为缺
                bool covered = false;
                // An island body counts as covered by its root collider when the renderer sits on
                // the island root or its visual.
                var parentIsl = mr.GetComponentInParent<SkyIsland>();
                if (parentIsl != null && (mr.transform == parentIsl.transform || mr.transform == parentIsl.visual))
                    covered = parentIsl.col != null && parentIsl.col.enabled;
                if (!covered)
                {
                    // Otherwise it climbs to the topmost ancestor that is not directly under the
                    // level root, an island root or an island's visual, which is the whole placed
                    // prop, and accepts any enabled solid collider in that subtree whose bounds
                    // overlap the renderer's.
                    var root = mr.transform;
                    while (root.parent != null && root.parent != _root
                        && root.parent.GetComponent<SkyIsland>() == null
                        && !(parentIsl != null && root.parent == parentIsl.visual)) root = root.parent;
                    foreach (var c in root.GetComponentsInChildren<Collider>(false))
                        if (c.enabled && !c.isTrigger && c.bounds.Intersects(b)) { covered = true; break; }
                }
                if (covered) continue;
                // The hull is sized from the mesh's local bounds, and the renderer's object moves
                // to the terrain layer.
                AddShapeCollider(mf);
                mr.gameObject.layer = _layer;
                addedCount++;
                // Only the first 40 added colliders are logged one by one.
                if (addedCount <= 40) Log.Info(Cat, $"补碰撞: {SceneScan.Path(mr.transform)} 尺寸 {Log.V(b.size)}");
            }
            Log.Info(Cat, $"碰撞检查: 检查了 {checkedCount} 个模型，补了 {addedCount} 个没有碰撞的");
        }

        /// <summary>代替游戏自带 Rope 物理藤的石梁。</summary>
        private void BuildBeam(VineSpec v)
        {
            // Endpoints under 1 m apart make no beam. The beam is a solid 0.9 by 0.6 m box centred
            // between the ends and lowered 0.4 m.
            var axis = v.to - v.from;
            float len = axis.magnitude;
            if (len < 1f) return;
            var go = NewGO("SKI_Beam_" + v.id, _root, (v.from + v.to) * 0.5f + Vector3.down * 0.4f,
                Quaternion.LookRotation(axis.normalized));
            var size = new Vector3(0.9f, 0.6f, len);
            AddMesh(go, MeshGen.Box(size), _rock);
            go.AddComponent<BoxCollider>().size = size;
            beamCount++;
        }

        // ---------------- 岛底装饰 ----------------

        /// <summary>岛底垂根、钟乳石、碎石。纯几何体，放在 Visual 下面共用岛的倾斜/抖动/漂移坐标。
        /// 海滩、岩架、碎裂岛、栖木和太小的岛不做。远景巨岛不带碰撞体，这里临时挂一个用来打射线。</summary>
        private void Underside(IslandSpec s, MeshCollider col, Transform parent, KitMats km,
                               Quaternion? rotOverride = null)
        {
            // Beaches, ledges, crumbling islands, perches and islands under 2.2 m radius get
            // nothing. A separate stream seeded from shapeSeed keeps an island's underside the
            // same regardless of what else draws from _rng.
            if (s.kind == IslandKind.Shore || s.kind == IslandKind.Ledge || s.kind == IslandKind.Crumble || s.kind == IslandKind.Perch || s.radius < 2.2f) return;
            var rng = new Rng(s.shapeSeed ^ 0x2C1B);
            bool ownCol = false;
            // Giants pass no collider, so one is added from the parent's mesh for the raycasts and
            // removed in finally; with no mesh there is nothing to cast against and the method
            // returns.
            if (col == null)
            {
                // 没有碰撞体时临时挂一个，用完删掉
                var mf = parent.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) return;
                col = parent.gameObject.AddComponent<MeshCollider>();
                col.sharedMesh = mf.sharedMesh;
                ownCol = true;
            }
            try
            {
            // bottom is 4 m below the island's lowest planned point, so upward rays start beneath
            // the whole body.
            var bottom = s.top.y - s.cliff - s.under - 4f;
            float R = s.radius;
            float under = s.top.y - s.cliff - s.under;
            bool giant = s.kind == IslandKind.Giant;

            // 从岛底下面朝上打射线，找朝下的岛底面
            bool RayUnder(float minF, float maxF, out RaycastHit hit)
            {
                // Up to six spots; a hit counts only on a downward-facing face (normal y below
                // -0.15). The ray length covers the cliff and under depths plus 12 m.
                for (int i = 0; i < 6; i++)
                {
                    float ang = rng.R(0, Mathf.PI * 2);
                    float f = Mathf.Sqrt(rng.R(minF * minF, maxF * maxF));
                    var xz = s.top + new Vector3(Mathf.Sin(ang), 0, Mathf.Cos(ang)) * R * f;
                    var ray = new Ray(new Vector3(xz.x, bottom, xz.z), Vector3.up);
                    if (col.Raycast(ray, out hit, s.cliff + s.under + 12f) && hit.normal.y < -0.15f) return true;
                }
                hit = default; return false;
            }

            // Scale and counts grow with the radius: a 12 m island gets scale 1.2, 9 roots, 7
            // hanging tapers when the kit has roots, and 2 lumps.
            float sc = Mathf.Clamp(R / 10f, 0.35f, giant ? 6f : 3.2f);
            int roots = Mathf.Clamp(Mathf.RoundToInt(R * (giant ? 0.35f : 0.75f)), 1, giant ? 30 : 24);
            int stalactiteCount = km.kit.roots ? Mathf.Clamp(Mathf.RoundToInt(R * (giant ? 0.3f : 0.6f)), 0, giant ? 26 : 18) : 0;
            // Drifting and shaky islands get no lumps; islands under 5 m get at most one.
            int lumpCount = s.drift || s.shaky ? 0
                : R >= 5f ? Mathf.Clamp(Mathf.RoundToInt(R * 0.18f), 1, giant ? 10 : 8)
                : rng.P(0.4f) ? 1 : 0;

            // All pieces are merged into one mesh in the parent's local space, submesh 0 for rock
            // and submesh 1 for roots.
            var parts = new MeshParts(parent);
            int made = 0;

            // 垂根: 从岛底往下垂的管体
            for (int i = 0; i < roots; i++)
            {
                if (!RayUnder(0.05f, 0.85f, out var hit)) continue;
                // 越靠中间垂得越长
                float edge = 1f - new Vector2(hit.point.x - s.top.x, hit.point.z - s.top.z).magnitude / R;
                // Roots nearer the centre hang longer: edge is 1 at the centre and 0 at the rim,
                // so the length factor runs 0.6 to 1.6, and the length is cut so the tip stays
                // above under - 1.
                float len = rng.R(1.2f, 3.5f) * sc * (0.6f + edge);
                len = Mathf.Min(len, hit.point.y - (under - 1f));   // 别太长
                if (len < 0.5f) continue;
                float r0 = rng.R(0.35f, 0.75f) * sc;
                var drop = new Vector3(rng.R(-0.25f, 0.25f), -1f, rng.R(-0.25f, 0.25f)).normalized;
                // Each root starts 0.4 * sc above the hit, so its top is buried in the rock.
                var a = hit.point + Vector3.up * 0.4f * sc;
                parts.Tube(a, a + drop * (len + 0.4f * sc), r0, 0f, 6, 0, rng.R(0f, 1f));
                // Some roots get a half-thick, shorter branch beside them.
                if (rng.P(0.4f))    // 分叉
                {
                    var off = new Vector3(rng.R(-1f, 1f), 0f, rng.R(-1f, 1f)) * r0 * 1.3f;
                    parts.Tube(a + off, a + off + drop * len * 0.45f, r0 * 0.5f, 0f, 5, 0, 0f);
                }
                made++;
            }

            // 钟乳石: 一节节往下收细的管体
            for (int i = 0; i < stalactiteCount; i++)
            {
                if (!RayUnder(0.55f, 0.97f, out var hit)) continue;
                // Each hanging taper is split into seg segments that bend by a shared lean plus
                // per-segment jitter, narrowing from r0 to nearly 0.
                int seg = rng.I(3, 6);
                float len = rng.R(2.5f, 7f) * Mathf.Clamp(sc, 0.6f, 2.5f);
                len = Mathf.Min(len, (hit.point.y - (under - 1f)) * 1.1f);
                if (len < 0.8f) continue;
                float r0 = rng.R(0.06f, 0.14f) * Mathf.Clamp(sc, 0.7f, 2.2f);
                var a = hit.point + Vector3.up * 0.3f;
                var lean = new Vector3(rng.R(-0.5f, 0.5f), 0f, rng.R(-0.5f, 0.5f));
                for (int k = 0; k < seg; k++)
                {
                    var segDir = (Vector3.down + lean * 0.6f + new Vector3(rng.R(-0.35f, 0.35f), 0, rng.R(-0.35f, 0.35f))).normalized;
                    var segEnd = a + segDir * (len / seg);
                    float ra = r0 * (1 - (float)k / seg);
                    // Submesh 1, so these take the kit's root material.
                    parts.Tube(a, segEnd, ra, r0 * (1 - (float)(k + 1) / seg) + 0.01f, 5, 1);
                    if (k == 1 && rng.P(0.5f))
                        parts.Tube(a, a + new Vector3(rng.R(-1f, 1f), -0.6f, rng.R(-1f, 1f)).normalized * len * 0.35f,
                                      ra * 0.6f, 0.01f, 4, 1);
                    a = segEnd;
                }
                made++;
            }

            // 碎石
            for (int i = 0; i < lumpCount; i++)
            {
                float ang = rng.R(0, Mathf.PI * 2);
                // Lumps float just outside the island, 1 to 1.5 radii plus 1.5 m from the centre
                // and below the cliff, and are dropped where another island's movement space is
                // within 2.5 m; giants skip that test.
                float dist = R * rng.R(1f, 1.5f) + 1.5f;
                float y = s.top.y - s.cliff - rng.R(0.2f, 0.8f) * Mathf.Max(3f, s.under) - rng.R(1f, 4f);
                var q = new Vector3(s.top.x + Mathf.Sin(ang) * dist, y, s.top.z + Mathf.Cos(ang) * dist);
                if (giant || !SpaceTaken(q, 2.5f, s))   // 巨岛不查空间
                { parts.Lump(q, rng.R(0.3f, 1.1f) * Mathf.Clamp(sc, 0.8f, giant ? 6f : 2.2f), rng, 0); made++; }
            }
            // Nothing made means no object; the temporary collider is still removed in finally.
            if (made == 0) return;

            var mesh = parts.Build("SKI_Underside_" + s.id);
            if (mesh == null) return;
            var underside = new GameObject("SKI_Underside");
            underside.layer = 0;                             // 垂根/钟乳石/碎石 =视觉 layer 0（默认层）
            underside.transform.SetParent(parent, false);
            underside.transform.localPosition = Vector3.zero;
            underside.transform.localRotation = Quaternion.identity;
            underside.transform.localScale = Vector3.one;
            underside.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mrd = underside.AddComponent<MeshRenderer>();
            mrd.sharedMaterials = new[] { km.rock, km.root ?? km.rock };
            mrd.shadowCastingMode = ShadowCastingMode.Off;   // 岛底悬挂物不投影到下层岛面上
            // Non-giant undersides switch to the terrain layer and get a non-convex collider from
            // the same mesh, so they are solid.
            if (!giant)        // 巨岛的岛底不带碰撞
            {
                underside.layer = _layer;                    // 岛底带碰撞，用地形层
                underside.AddComponent<MeshCollider>().sharedMesh = mesh;
                undersideSolid++;
            }
            undersideParts += made;
            }
            finally
            {
                // Runs on every exit, including early returns and exceptions, so a giant never
                // keeps the temporary collider.
                if (ownCol) UnityEngine.Object.DestroyImmediate(col);
            }
        }

        private bool SpaceTaken(Vector3 c, float r, IslandSpec self)
        {
            // True when another non-beach island lies within its Reach + r sideways and its
            // MoveLo..MoveHi span overlaps c.y ± r.
            foreach (var o in _plan.islands)
            {
                if (o == self || o.kind == IslandKind.Shore) continue;
                if (new Vector2(c.x - o.top.x, c.z - o.top.z).magnitude > o.Reach + r) continue;
                if (c.y + r < o.MoveLo || c.y - r > o.MoveHi) continue;
                return true;
            }
            return false;
        }

        /// <summary>装饰的包围盒（略收小）会不会戳进海滩或别的岛的活动范围。</summary>
        private bool PropHits(GameObject go, IslandSpec own)
        {
            // Shrinks the prop's bounds to 80 percent horizontally and 90 percent vertically, so
            // slight contact is allowed.
            var b = SceneScan.MeshBounds(go);
            if (b.size.sqrMagnitude < 0.01f) return false;
            var e = b.extents;
            b.extents = new Vector3(e.x * 0.8f, e.y * 0.9f, e.z * 0.8f);
            // On non-beach islands the beach height is sampled on a 3 by 3 grid over the shrunk
            // footprint; the prop hits when the sand is more than 0.6 m above its bottom at any
            // sample.
            if (own.kind != IslandKind.Shore && _info.beachH != null)
                for (int i = 0; i < 9; i++)
                {
                    float dx = (i % 3 - 1) * b.extents.x, dz = (i / 3 - 1) * b.extents.z;
                    if (BeachHeight(b.center.x + dx, b.center.z + dz, out var h) && h > b.min.y + 0.6f) return true;
                }
            foreach (var o in _plan.islands)
            {
                // Skips the own island, beaches, islands hosted by this one and this island's
                // host.
                if (o == own || o.kind == IslandKind.Shore || o.host == own.id || own.host == o.id) continue;
                // dx and dz measure from the other island's centre to the footprint rectangle,
                // zero inside it; the prop hits when that distance is within the other island's
                // Reach and the heights overlap its MoveLo..MoveHi span.
                float dx = Mathf.Max(0f, Mathf.Abs(o.top.x - b.center.x) - b.extents.x);
                float dz = Mathf.Max(0f, Mathf.Abs(o.top.z - b.center.z) - b.extents.z);
                if (dx * dx + dz * dz > o.Reach * o.Reach) continue;
                if (b.max.y < o.MoveLo || b.min.y > o.MoveHi) continue;
                return true;
            }
            return false;
        }

        /// <summary>在复制的海滩网格上按双线性插值取高度；不在海滩范围内返回 false。</summary>
        private bool BeachHeight(float x, float z, out float h)
        {
            h = 0f;
            int n = _info.beachN;
            float step = _info.beachStep;
            // Grid coordinates relative to the beach origin; points outside 0..n-1 on either axis,
            // or any point before the beach mesh exists, return false.
            float gx = (x - _info.beachOrigin.x) / step, gz = (z - _info.beachOrigin.z) / step;
            if (gx < 0f || gz < 0f || gx > n - 1 || gz > n - 1) return false;
            if (_beachMesh == null) return false;
            // Cell indices are clamped to n - 2 so the far edge still has a cell to interpolate.
            // Example: origin 0, step 2 and x 5 give gx 2.5, ix 2 and fx 0.5.
            int ix = Mathf.Clamp(Mathf.FloorToInt(gx), 0, n - 2), iz = Mathf.Clamp(Mathf.FloorToInt(gz), 0, n - 2);
            float fx = gx - ix, fz = gz - iz;
            // Vertices are read as an n by n row-major grid with x varying fastest.
            float h00 = _beachMesh[ix + iz * n].y, h10 = _beachMesh[ix + 1 + iz * n].y;
            float h01 = _beachMesh[ix + (iz + 1) * n].y, h11 = _beachMesh[ix + 1 + (iz + 1) * n].y;
            h = Mathf.Lerp(Mathf.Lerp(h00, h10, fx), Mathf.Lerp(h01, h11, fx), fz);
            return true;
        }

        /// <summary>地面上方 height 以内、半径 r 范围里有没有别的岛。</summary>
        private bool Overhead(Vector3 ground, float r, float height, IslandSpec self)
        {
            foreach (var o in _plan.islands)
            {
                // The own island, islands it hosts and beaches are ignored.
                if (o == self || o.host == self.id || o.kind == IslandKind.Shore) continue;
                if (new Vector2(ground.x - o.top.x, ground.z - o.top.z).magnitude > o.Reach + r) continue;
                // An island counts when its MoveLo..MoveHi span overlaps ground.y to ground.y +
                // height.
                if (o.MoveHi < ground.y || o.MoveLo > ground.y + height) continue;
                return true;
            }
            return false;
        }

        /// <summary>地标：把最高的树（没有树就用石头）放大成主岛上的一棵巨树。</summary>
        private void Landmark(IslandSpec s, SkyIsland isl, List<GameObject> trees, List<GameObject> rocks)
        {
            // Trees are preferred; rocks are used only when there are no trees.
            bool tree = trees.Count > 0;
            var list = tree ? trees : rocks;
            if (list.Count == 0) return;
            GameObject best = null;
            float bestH = 0f;
            // Picks the tallest prototype by mesh bounds; when the tallest is under 0.5 m there is
            // no landmark.
            foreach (var p in list)
            {
                float ph = SceneScan.MeshBounds(p).size.y;
                if (ph > bestH) { bestH = ph; best = p; }
            }
            if (best == null || bestH < 0.5f) return;
            float height = tree ? _rng.R(20f, 28f) : _rng.R(14f, 19f);
            // The scale aims at the drawn height but is clamped to 1.4..4.5 for trees and 1.4..6
            // for rocks: an 8 m tree aiming at 24 m is scaled by 3.
            float k = Mathf.Clamp(height / bestH, 1.4f, tree ? 4.5f : 6f);
            for (int attempt = 0; attempt < 10; attempt++)
            {
                var pos = RandomTopPoint(s, 0.15f, 0.55f);
                // Up to ten spots between 0.15 and 0.55 of the radius, each needing 4 m free, a
                // flat top, and headroom of the target height plus 2 m within 5 m.
                if (!FreeSpot(s.id, pos, 4f) || !RayTop(isl, pos, out var hit) || Overhead(hit.point, 5f, height + 2f, s)) continue;
                var clone = UnityEngine.Object.Instantiate(best, isl.visual, false);
                clone.SetActive(true);
                foreach (var rb in clone.GetComponentsInChildren<Rigidbody>(true)) rb.isKinematic = true;
                clone.transform.position = hit.point - Vector3.up * 0.4f;
                clone.transform.rotation = Quaternion.Euler(0, _rng.R(0, 360), 0);
                clone.transform.localScale = best.transform.localScale * k;
                clone.name = (tree ? "SKI_Tree_Landmark_" : "SKI_Rock_Landmark_") + best.name;
                SitOnGround(clone, hit.point.y);
                // A clone reaching into the beach or another island is destroyed and the next spot
                // tried.
                if (PropHits(clone, s)) { UnityEngine.Object.DestroyImmediate(clone); continue; }
                EnsureColliders(clone, tree);
                Keep(s.id, hit.point, 4f);
                landmarkCount++;
                return;
            }
        }

        // ---------------- 云海 ----------------

        /// <summary>程序生成的一张柔边云团贴图，只建一次。</summary>
        private static Texture2D CloudTexture()
        {
            // Generated once per process; later calls return the cached texture.
            if (_cloudTex != null) return _cloudTex;
            // Linear (the last constructor flag) and without mipmaps; Clamp keeps the soft edge
            // from wrapping.
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false, true) { name = "SKI_CloudPuff" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var px = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // u and v run from -1 to 1 across the texture, so d is the distance from the
                    // centre in those units.
                    float u = (x + 0.5f) / 128f * 2f - 1f, v = (y + 0.5f) / 128f * 2f - 1f;
                    float d = Mathf.Sqrt(u * u + v * v);
                    float n = 0.55f * Mathf.PerlinNoise(x * 0.06f, y * 0.06f)
                            + 0.3f * Mathf.PerlinNoise(x * 0.13f + 7f, y * 0.13f + 3f)
                            + 0.15f * Mathf.PerlinNoise(x * 0.27f + 1f, y * 0.27f + 9f);
                    // Alpha falls off smoothly between distances 0.35 and 1, with the edge pushed
                    // in or out by up to about 0.22 by three octaves of Perlin noise, and is
                    // scaled by 0.55..1 with the noise so the inside is patchy. Colour is near
                    // white, 222..255, with blue 6 higher.
                    float alpha = Mathf.Clamp01(1f - Mathf.SmoothStep(0.35f, 1f, d + (n - 0.5f) * 0.45f)) * Mathf.Lerp(0.55f, 1f, n);
                    byte w = (byte)Mathf.RoundToInt(Mathf.Lerp(222f, 255f, n));
                    px[x + y * 128] = new Color32(w, w, (byte)Mathf.Min(255, w + 6), (byte)Mathf.RoundToInt(alpha * 255f));
                }
            tex.SetPixels32(px);
            // Uploads the pixels and marks the texture non-readable, which frees its CPU-side
            // copy.
            tex.Apply(false, true);
            _cloudTex = tex;
            return tex;
        }

        /// <summary>云海材质：优先借场景里名字像云/雾/烟的粒子材质，换上自己的云团贴图。</summary>
        private static Material CloudMaterial(out string from)
        {
            // Takes the first scene particle material whose name contains cloud, then fog, mist or
            // smoke, trying keywords in that order and renderers in ordinal name order so the
            // choice repeats; the material must have a base map or main texture. Any exception
            // during the search falls through to Fx.ParticleMaterial.
            from = null;
            Material src = null;
            try
            {
                foreach (var key in new[] { "cloud", "fog", "mist", "smoke" })
                {
                    foreach (var pr in Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>().OrderBy(x => x.name, StringComparer.Ordinal))
                    {
                        var m = pr != null ? pr.sharedMaterial : null;
                        if (m == null || m.shader == null || !m.name.ToLowerInvariant().Contains(key)) continue;
                        if (!m.HasProperty("_BaseMap") && !m.HasProperty("_MainTex")) continue;
                        src = m;
                        from = m.name + "<" + m.shader.name + ">";
                        break;
                    }
                    if (src != null) break;
                }
            }
            catch { }
            if (src == null) src = Fx.ParticleMaterial(out from);
            if (src == null) return null;
            // Works on a copy, so the scene's own material is unchanged; the copy gets the cloud
            // texture and a white tint.
            var mat = new Material(src) { name = "SKI_CloudSea" };
            var tex = CloudTexture();
            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
            foreach (var c in new[] { "_BaseColor", "_Color", "_TintColor" })
                if (mat.HasProperty(c)) mat.SetColor(c, Color.white);
            return mat;
        }

        /// <summary>云海：海面和最低主岛之间铺一层静止的水平云团，避开出生点、前方和低处的岛。</summary>
        public void BuildClouds()
        {
            // No usable material means no cloud sea, only a warning.
            var mat = CloudMaterial(out var from);
            if (mat == null) { Log.Warn(Cat, "云海: 找不到能用的粒子材质，跳过"); return; }
            var mains = _plan.islands.Where(x => x.kind == IslandKind.Main).ToList();
            // Without main islands the lowest height defaults to 50 m above the spawn point.
            float lowest = mains.Count > 0 ? mains.Min(x => x.top.y) : _plan.S.y + 50f;
            // The deck sits halfway between the sea and the lowest main island, kept 14..36 m
            // above the sea: sea at 0 and lowest main at 100 m put it at 36 m.
            float deck = _plan.seaY + Mathf.Clamp((lowest - _plan.seaY) * 0.5f, 14f, 36f);
            var area = _plan.region;
            // Bounds.Expand adds to the total size, so the area grows by 210 m on each side.
            area.Expand(new Vector3(420f, 0f, 420f));
            var rng = new Rng(_plan.seed ^ 0x3C10D);
            // Non-beach islands lower than 6 m above the deck; clouds near them are skipped.
            var low = _plan.islands.Where(x => x.kind != IslandKind.Shore && x.top.y < deck + 6f).ToList();

            var go = new GameObject("SKI_Clouds") { layer = 0 };
            go.transform.SetParent(_root, false);
            go.transform.position = new Vector3(area.center.x, deck, area.center.z);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var mn = ps.main;
            // No looping, no emission, no shape and a huge lifetime: particles are placed one by
            // one with Emit below and then stay where they are.
            mn.loop = false; mn.playOnAwake = false; mn.duration = 1f;
            mn.simulationSpace = ParticleSystemSimulationSpace.World;
            mn.startSpeed = 0f; mn.gravityModifier = 0f;
            mn.startLifetime = 1e6f;
            // 900 slots leave room for the loop's cap of 880 clouds.
            mn.maxParticles = 900;
            mn.scalingMode = ParticleSystemScalingMode.Shape;
            var em = ps.emission; em.enabled = false;
            var sh = ps.shape; sh.enabled = false;
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = mat;
            // Horizontal billboards lie flat like a cloud layer; no sorting and a large maximum
            // size let huge particles draw at full size.
            pr.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            pr.shadowCastingMode = ShadowCastingMode.Off; pr.receiveShadows = false;
            pr.sortMode = ParticleSystemSortMode.None;
            pr.maxParticleSize = 100f; pr.minParticleSize = 0f;

            // A 52 m grid, with each cloud shifted by up to 45 percent of a cell.
            const float cell = 52f;
            int count = 0;
            for (float x = area.min.x; x <= area.max.x && count < 880; x += cell)
                for (float z = area.min.z; z <= area.max.z && count < 880; z += cell)
                {
                    var c = new Vector3(x + rng.R(-0.45f, 0.45f) * cell, deck + rng.R(-4f, 4f), z + rng.R(-0.45f, 0.45f) * cell);
                    float size = rng.R(60f, 105f);
                    // Clouds are skipped within 95 m plus 0.3 of their size from the spawn point,
                    // more than 40 m ahead of C along f, over low islands, and by a final draw.
                    if (new Vector2(c.x - _plan.S.x, c.z - _plan.S.z).magnitude < 95f + size * 0.3f) continue;
                    if (Vector3.Dot(new Vector3(c.x - _plan.C.x, 0f, c.z - _plan.C.z), _plan.f) > 40f) continue;
                    if (low.Any(o => new Vector2(c.x - o.top.x, c.z - o.top.z).magnitude < o.radius + size * 0.35f + 8f)) continue;
                    if (!rng.P(0.82f)) continue;
                    var ep = new ParticleSystem.EmitParams
                    {
                        position = c,
                        startSize = size,
                        startLifetime = 1e6f,
                        rotation = rng.R(0f, 360f),
                        startColor = new Color(rng.R(0.86f, 0.97f), rng.R(0.88f, 0.98f), 1f, rng.R(0.5f, 0.8f)),
                        velocity = Vector3.zero,
                        applyShapeToPosition = false
                    };
                    // Each cloud is emitted in place with zero velocity and no shape offset, with
                    // its own size, rotation and slightly blue-white tint.
                    ps.Emit(ep, 1);
                    count++;
                }
            // Play(false) starts the system without touching child systems.
            ps.Play(false);
            Log.Info(Cat, $"云海: 高度 {deck:F0}m（最低的主岛 {lowest:F0}m），云团 {count} 个，材质来自 {from}");
        }

        /// <summary>
        /// Collects tubes and lumps given in world space, storing vertices in the local space of
        /// the transform it was made with, in two submeshes; Build turns them into one mesh.
        /// </summary>
        private class MeshParts
        {
            private readonly Transform _space;
            public readonly List<Vector3> v = new List<Vector3>();
            public readonly List<Vector2> uv = new List<Vector2>();
            public readonly List<int>[] tri = new List<int>[] { new List<int>(), new List<int>() };

            public MeshParts(Transform space)
            {
                _space = space;
            }

            private int P(Vector3 world, Vector2 uv0)
            {
                // Converts into _space's local space as each vertex is added.
                v.Add(_space.InverseTransformPoint(world));
                uv.Add(uv0);
                return v.Count - 1;
            }

            /// <summary>world 空间的开口圆管（局部坐标由 _space.InverseTransformPoint 换算）。twist: 周向偏转角，让垂根的两段不对齐。</summary>
            public void Tube(Vector3 a, Vector3 b, float r0, float r1, int sides, int sub, float twist = 0f)
            {
                // Axes shorter than 1 cm give no tube.
                var axis = b - a;
                if (axis.sqrMagnitude < 1e-4f) return;
                var f = axis.normalized;
                // Any vector not parallel to the axis gives a ring basis; right is used when the
                // axis is near vertical.
                var right = Vector3.Cross(f, Mathf.Abs(f.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
                var up = Vector3.Cross(f, right);
                int start = v.Count;
                // sides + 1 vertex pairs, the last repeating the first position so the seam gets
                // its own u of 1; pairs alternate a-end and b-end, and v runs to a quarter of the
                // length.
                for (int j = 0; j <= sides; j++)
                {
                    float ang = (float)j / sides * Mathf.PI * 2 + twist;
                    var dir = right * Mathf.Cos(ang) + up * Mathf.Sin(ang);
                    P(a + dir * r0, new Vector2((float)j / sides, 0f));
                    // The far radius is floored at 0.001, so a pointed end still has a ring.
                    P(b + dir * Mathf.Max(r1, 0.001f), new Vector2((float)j / sides, axis.magnitude * 0.25f));
                }
                var t = tri[sub];
                for (int i = 0; i < sides; i++)
                {
                    int p0 = start + i * 2;
                    // Each side is a quad of two triangles over the interleaved vertices p0, p0 +
                    // 1, p0 + 2 and p0 + 3.
                    t.Add(p0); t.Add(p0 + 2); t.Add(p0 + 1);
                    t.Add(p0 + 1); t.Add(p0 + 2); t.Add(p0 + 3);
                }
            }

            /// <summary>world 空间的凹凸石块。</summary>
            public void Lump(Vector3 c, float r, Rng rng, int sub)
            {
                // A sphere of 4 latitude bands and 6 longitude slices; phaseX and phaseZ set the
                // bump phase and squashY squashes it vertically.
                int bands = 4, slices = 6;
                int start = v.Count;
                float phaseX = rng.R(0f, 6.3f), phaseZ = rng.R(0f, 6.3f), squashY = rng.R(0.6f, 1f);
                for (int y = 0; y <= bands; y++)
                {
                    float a = (float)y / bands * Mathf.PI;
                    for (int x = 0; x <= slices; x++)
                    {
                        float b = (float)x / slices * Mathf.PI * 2;
                        var dir = new Vector3(Mathf.Sin(a) * Mathf.Sin(b), Mathf.Cos(a), Mathf.Sin(a) * Mathf.Cos(b));
                        // The bump changes the radius by up to 25 percent.
                        float bump = 1f + 0.25f * Mathf.Sin(dir.x * 3.1f + phaseX) * Mathf.Sin(dir.z * 2.7f + phaseZ);
                        var p = dir * r * bump;
                        p.y *= squashY;
                        P(c + p, new Vector2((float)x / slices, (float)y / bands));
                    }
                }
                var t = tri[sub];
                int row = slices + 1;
                for (int y = 0; y < bands; y++)
                    for (int x = 0; x < slices; x++)
                    {
                        // Rows have slices + 1 vertices, so q is the same column one latitude band
                        // further on.
                        int p = start + y * row + x, q = start + (y + 1) * row + x;
                        t.Add(p); t.Add(q + 1); t.Add(p + 1);
                        t.Add(p); t.Add(q); t.Add(q + 1);
                    }
            }

            public Mesh Build(string name)
            {
                if (v.Count == 0) return null;
                var m = new Mesh { name = name };
                // 16-bit indices reach only 65535 vertices, so larger meshes switch to 32-bit.
                if (v.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                m.SetVertices(v); m.SetUVs(0, uv);
                m.subMeshCount = 2;
                // Both submeshes are always set, even when one is empty, so the two-material
                // renderers line up.
                m.SetTriangles(tri[0], 0); m.SetTriangles(tri[1], 1);
                m.RecalculateNormals(); m.RecalculateBounds();
                return m;
            }
        }


        /// <summary>
        /// The materials one biome kit uses for island bodies, zone features, vent and fire rocks
        /// and underside roots, plus the vertex color MeshGen.Island paints the island mesh with.
        /// </summary>
        private class KitMats
        {
            public BiomeKit kit;
            public Material top;
            public Material rock;
            public Material slip;
            public Material shaky;
            public Material shakyTop;
            public Material dark;
            public Material root;
            /// <summary>
            /// White unless MakeKitMaterials sets a scene or kit color.
            /// </summary>
            public Color vtx = Color.white;
        }
    }
}
