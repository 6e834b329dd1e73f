/*
 * Turns a Plan into scene objects under one root transform: islands or a copied beach, a seabed
 * slab, decoration, ruins, hazards, bridges and optional stone beams, all on the terrain layer
 * unless a layer is passed. Build fixes the order: materials first, then every island, then the
 * seabed, then per-island dressing, then bridges, poison patches, spiders and beams, and last a
 * collider sweep. Later steps find islands through the Islands dictionary and raycast against each
 * island's own collider, so an island whose build threw is absent there and gets no dressing,
 * patches or spiders. Shaky rocks, bridges, spike traps and spiders go into public dictionaries
 * keyed by spec id, and spore spots into a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SkyfallIsles
{
    /// <summary>
    /// 建造器：
    ///   海滩整块按原版地形复制（真实高度图 + 原版的颜色和碰撞），没有原版数据就用简化货真。
    ///   岛的货真压到海滩里面（海滩是靠地形顶点的形状做的，不是一块水平的板）。
    ///   抖石 / 孢子区 / 毒菌 / 木桥 / 石梁 / 蜘蛛伏击。
    /// </summary>
    internal class Builder
    {
        /// <summary>
        /// Log category used by every message this class writes.
        /// </summary>
        private const string Cat = "建造";

        private readonly SceneInfo _info;
        private readonly Plan _plan;
        private readonly Transform _root;
        /// <summary>
        /// Default layer that NewGO applies when no layer is passed.
        /// </summary>
        private readonly int _layer;
        private readonly Rng _rng;

        /// <summary>
        /// Filled by MakeMaterials, which Build calls first; every builder below reads these, so
        /// they are null before that call.
        /// </summary>
        private Material _top, _rock, _slip, _shaky, _wood, _poison, _spike, _mush, _spore, _ruin, _spider, _thorn;

        /// <summary>
        /// Keyed by IslandSpec.id; BuildIsland and BuildBeach write it, and Dress, BuildPatch and
        /// BuildSpider look islands up here, so it must be filled before they run.
        /// </summary>
        public readonly Dictionary<int, SkyIsland> Islands = new Dictionary<int, SkyIsland>();
        public readonly Dictionary<int, ShakyRock> Shaky = new Dictionary<int, ShakyRock>();
        public readonly Dictionary<int, SkyBridge> Bridges = new Dictionary<int, SkyBridge>();
        public readonly Dictionary<int, SpikeTrap> Spikes = new Dictionary<int, SpikeTrap>();
        public readonly Dictionary<int, SpiderAmbush> Spiders = new Dictionary<int, SpiderAmbush>();
        /// <summary>
        /// Each entry holds a spore spot's world position in xyz and the fixed value 3.2 in w,
        /// added by BuildSpores.
        /// </summary>
        public readonly List<Vector4> SporeZones = new List<Vector4>();

        /// <summary>
        /// Tallies for Build's final log line; noColliderFixed counts clones that EnsureColliders
        /// had to give colliders, not individual colliders.
        /// </summary>
        public int decorCount, beamCount, ruinCount, noColliderFixed;

        public Builder(SceneInfo info, Plan plan, Transform root)
        {
            _info = info; _plan = plan; _root = root;
            _layer = info.terrainLayer;
            _rng = new Rng(plan.seed ^ 0x51ED);
        }

        public void Build(bool vinesAsBeams)
        {
            // Must come first: every builder assigns these materials, and _thorn falls back to
            // _spike.
            MakeMaterials();

            // The per-item try/catch keeps one bad spec from stopping the build; the failure is
            // logged and the loop moves on.
            foreach (IslandSpec s in _plan.islands)
            {
                try { BuildIsland(s); }
                catch (Exception e) { Log.Error(Cat, $"岛 #{s.id} ({s.kind}) 建造失败: {e}"); }
            }
            // Not wrapped in try/catch, so an exception here propagates out of Build and none of
            // the later steps run.
            BuildSeabed();

            foreach (var isl in _plan.islands)
            {
                // Islands that failed to build are not in the dictionary, so they get no
                // decoration.
                if (!Islands.TryGetValue(isl.id, out var go)) continue;
                try { Dress(isl, go); }
                catch (Exception e) { Log.Error(Cat, $"岛 #{isl.id} 装饰失败: {e}"); }
            }

            // Bridges, patches, spiders and beams come after dressing; patches and spiders need
            // their island's collider and attach to its visual.
            foreach (var b in _plan.bridges)
                try { BuildBridge(b); } catch (Exception e) { Log.Error(Cat, $"木桥 #{b.id} 失败: {e}"); }

            foreach (var p in _plan.patches)
                try { BuildPatch(p); } catch (Exception e) { Log.Error(Cat, $"毒菌 #{p.id} 失败: {e}"); }

            foreach (var sp in _plan.spiders)
                try { BuildSpider(sp); } catch (Exception e) { Log.Error(Cat, $"蜘蛛 #{sp.id} 失败: {e}"); }

            if (vinesAsBeams)
                foreach (var v in _plan.vines)
                    try { BuildBeam(v); } catch (Exception e) { Log.Error(Cat, $"石梁 #{v.id} 失败: {e}"); }

            // Pushes this build's transform changes to physics so the collider bounds compared in
            // CheckColliders match the positions just set.
            Physics.SyncTransforms();
            try { CheckColliders(); } catch (Exception e) { Log.Error(Cat, "碰撞检查出错: " + e); }

            Log.Info(Cat, $"建造完成: 岛 {Islands.Count}，抖石 {Shaky.Count}，木桥 {Bridges.Count}，尖刺 {Spikes.Count}，蜘蛛 {Spiders.Count}，孢子区 {SporeZones.Count}，装饰 {decorCount}，遗迹 {ruinCount}，石梁(藤蔓替代) {beamCount}，补碰撞的装饰 {noColliderFixed}");
        }

        private void MakeMaterials()
        {
            _top    = _info.topMat;
            _rock   = _info.rockMat;
            // Materials taken from _info win through ?? when present; the others are derived from
            // _rock or _top.
            _slip   = Fx.Tint(_rock, new Color(0.55f, 0.62f, 0.75f), 0.85f);
            _shaky  = Fx.Tint(_rock, new Color(1.12f, 1.05f, 0.92f), -1f);
            _wood   = _info.woodMat    ?? Fx.Tint(_rock, new Color(0.80f, 0.58f, 0.36f), -1f);
            _poison = _info.poisonMat  ?? Fx.Tint(_rock, new Color(0.65f, 0.35f, 0.85f), 0.6f);
            _spike  = Fx.Tint(_rock, new Color(0.35f, 0.35f, 0.38f), 0.6f);
            _mush   = _info.mushroomMat ?? Fx.Tint(_rock, new Color(1.35f, 0.50f, 0.42f), -1f);
            _spore  = Fx.Tint(_top,  new Color(1.25f, 1.20f, 0.95f), -1f);
            _ruin   = Fx.Tint(_rock, new Color(1.15f, 1.12f, 1.05f), -1f);
            _spider = Fx.Tint(_rock, new Color(0.18f, 0.14f, 0.14f), 0.5f);
            // _spike is assigned above, so the thorn fallback is already set.
            _thorn  = _info.thornMat ?? _spike;
        }

        // ------------- 通用 -------------

        private GameObject NewGO(string name, Transform parent, Vector3 pos, Quaternion rot, int layer = -1)
        {
            // pos and rot are world-space: the parent is set first, then the world pose overwrites
            // the position. A negative layer, the default, means the terrain layer.
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.SetPositionAndRotation(pos, rot);
            go.layer = layer >= 0 ? layer : _layer;
            return go;
        }

        /// <summary>
        /// Shared mesh and materials; the materials pair with the mesh's submeshes by index, so
        /// islands pass the top material first and the side material second.
        /// </summary>
        private static void AddMesh(GameObject go, Mesh m, params Material[] mats)
        {
            go.AddComponent<MeshFilter>().sharedMesh = m;
            go.AddComponent<MeshRenderer>().sharedMaterials = mats;
        }

        // ------------- 岛 -------------

        private void BuildIsland(IslandSpec s)
        {
            // Main islands become the copied beach when beach height data exists; otherwise they
            // fall through to a generated mesh like any other kind.
            if (s.kind == IslandKind.Main && _info.beachH != null) { BuildBeach(s); return; }

            // The root sits at the island top, tilted by tiltX and tiltZ and turned by yaw.
            var go = NewGO($"SKI_{s.kind}_{s.id}", _root, s.top, Quaternion.Euler(s.tiltX, s.yaw, s.tiltZ));
            // Vertex colour is topColor only when topNeedsColor is set, else white.
            Mesh mesh = MeshGen.Island(s, _info.topNeedsColor ? _info.topColor : Color.white);

            // Shaky and drifting islands split into a root holding the collider and kinematic
            // Rigidbody and a child Visual holding the renderer; decoration is parented to visual,
            // so it stays with that child.
            bool movable = s.shaky || s.drift;
            Transform visual = go.transform;
            if (movable)
            {
                // Given the root's own world pose, so the child starts with no local offset or
                // rotation.
                var v = NewGO("Visual", go.transform, s.top, go.transform.rotation);
                visual = v.transform;
            }

            // The side material prefers slippery over shaky over plain rock.
            AddMesh(visual.gameObject, mesh, _top, s.slippery ? _slip : (s.shaky ? _shaky : _rock));

            // The same mesh is the collider, so RayTop hits match the drawn shape at build time.
            var col = go.AddComponent<MeshCollider>();
            col.sharedMesh = mesh;

            Rigidbody rb = null;
            if (movable)
            {
                // Kinematic and without gravity, so physics alone never moves it; interpolation
                // smooths any movement given to it.
                rb = go.AddComponent<Rigidbody>();
                rb.isKinematic = true;
                rb.useGravity = false;
                rb.interpolation = RigidbodyInterpolation.Interpolate;
            }

            var isl = go.AddComponent<SkyIsland>();
            isl.spec = s; isl.col = col; isl.visual = visual;
            Islands[s.id] = isl;

            // Created only for slippery or shaky islands; both blocks below use it and run only
            // under those same conditions, so it is never null there.
            ClimbModifierSurface climbMod = null;
            if (s.slippery || s.shaky)
            {
                climbMod = go.AddComponent<ClimbModifierSurface>();
            }

            if (s.slippery)
            {
                // Climbing costs 1.5× stamina at 0.85× speed, and each climb action raises the
                // local climber's slippy value to at least 0.6 without lowering a higher one.
                climbMod.staminaUsageMultiplier = 1.5f;
                climbMod.speedMultiplier = 0.85f;
                climbMod.onClimbAction += c =>
                {
                    if (c != null && c.IsLocal) c.data.slippy = Mathf.Max(c.data.slippy, 0.6f);
                };
            }

            if (s.shaky)
            {
                // ShakyRock receives the visual, collider and body built above, plus the plan's
                // respawn time and the island radius.
                var sr = go.AddComponent<ShakyRock>();
                sr.id = s.id; sr.visual = visual; sr.col = col; sr.rb = rb;
                sr.respawn = _plan.g.RespawnSeconds; sr.radius = s.radius;
                // Touch is reached both by climbing and by collision.
                climbMod.onClimbAction += sr.Touch;
                var cm = go.AddComponent<CollisionModifier>();
                // Effects, knockback and damage are off; the onCollide handler forwards the
                // character to sr.Touch.
                cm.applyEffects = false; cm.knockback = 0f; cm.damage = 0f;
                cm.onCollide += (c, _, __, ___) => sr.Touch(c);
                Shaky[s.id] = sr;
            }

            if (s.drift)
            {
                // If an island is both shaky and drifting, ShakyRock and DriftIsland hold the same
                // Rigidbody.
                var df = go.AddComponent<DriftIsland>();
                df.amp = s.driftAmp; df.period = s.driftPeriod; df.phase = s.driftPhase;
                df.rb = rb;
            }
        }

        /// <summary>
        /// 海滩：按海滩的真实高度采样做一张新网格，碰撞用一张、显示用另一张。
        /// 伸到海滩上方的岛会传进去，岛下面的沙地会压低。
        /// </summary>
        private void BuildBeach(IslandSpec s)
        {
            // Placed at the world origin with identity rotation, unlike other islands, which sit
            // at s.top.
            var go = NewGO($"SKI_{s.kind}_{s.id}", _root, Vector3.zero, Quaternion.identity);

            Color uniform = _info.topNeedsColor ? _info.topColor : Color.white;

            // An island counts as nearby when its horizontal distance from spawnCenter is under
            // beachR + 10 + its radius; e.g. beachR 40 and radius 8: a centre 55 m away counts (55
            // < 58), one 60 m away does not.
            float reach = _info.beachR + 10f;
            List<IslandSpec> nearby = _plan.islands
                .Where(o => o.kind != IslandKind.Main &&
                            new Vector2(o.top.x - _info.spawnCenter.x, o.top.z - _info.spawnCenter.z).magnitude < reach + o.radius)
                .ToList();

            // Both meshes come from the same samples and differ only in the fourth argument; the
            // 0f one becomes the collider and the 0.12f one is drawn.
            Mesh plain = MeshGen.Beach(_info, _plan.seaY, uniform, 0f, nearby);
            Mesh mesh = MeshGen.Beach(_info, _plan.seaY, uniform, 0.12f, nearby);

            if (nearby.Count > 0)
                Log.Info(Cat, $"海滩: 有 {nearby.Count} 个岛伸到复制的海滩上方，岛下面的沙地会压低，不会把岛埋住");

            AddMesh(go, mesh, _top);
            var col = go.AddComponent<MeshCollider>();
            col.sharedMesh = plain;
            // The beach's visual is its root, so decoration goes directly under the root.
            var isl = go.AddComponent<SkyIsland>();
            isl.spec = s; isl.col = col; isl.visual = go.transform;
            Islands[s.id] = isl;
            Log.Info(Cat, $"海滩: 按原版地形复制（{plain.vertexCount} 个顶点）");
        }

        private void BuildSeabed()
        {
            Bounds b = _plan.region;
            // Square side is the larger of the region's x and z plus 500; e.g. an 800 × 600 region
            // gives 1300.
            float size = Mathf.Max(b.size.x, b.size.z) + 500f;
            var go = NewGO("SKI_Seabed", _root, new Vector3(b.center.x, _plan.seaY - 10f, b.center.z), Quaternion.identity);
            AddMesh(go, MeshGen.Plane(size, 0.1f), _top);
            // The box is 1 thick and centred at −0.5, so its top face lies at the object's y (seaY
            // − 10) and the slab extends downward.
            var col = go.AddComponent<BoxCollider>();
            col.size = new Vector3(size, 1f, size);
            col.center = new Vector3(0f, -0.5f, 0f);
            Log.Info(Cat, $"海床: Y={_plan.seaY - 9.5f:F1} 边长 {size:F0}m");
        }

        private bool RayTop(SkyIsland isl, Vector3 xz, out RaycastHit hit)
        {
            // The ray starts 25 above the island's top height and runs 60, so it finds surfaces
            // from 25 above to 35 below s.top.y; only this island's collider is tested, so props
            // placed earlier never block it.
            var ray = new Ray(new Vector3(xz.x, isl.spec.top.y + 25f, xz.z), Vector3.down);
            // Hits with normal.y of 0.7 or less, slopes steeper than about 45.6°, are rejected.
            return isl.col.Raycast(ray, out hit, 60f) && hit.normal.y > 0.7f;
        }

        private Vector3 RandomTopPoint(IslandSpec s, float minFrac, float maxFrac)
        {
            float a = _rng.R(0f, Mathf.PI * 2f);
            // The square root of a value drawn between minFrac² and maxFrac² keeps rr between
            // minFrac·radius and maxFrac·radius; e.g. radius 10 with 0.1 and 0.85 gives 1 to 8.5.
            float rr = s.radius * Mathf.Sqrt(_rng.R(minFrac * minFrac, maxFrac * maxFrac));
            // Angle 0 points along +Z, since sin feeds x and cos feeds z.
            return s.top + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * rr;
        }

        private void Dress(IslandSpec s, SkyIsland isl)
        {
            Transform parent = isl.visual;

            // s.decor counts attempts; an attempt whose ray misses is dropped without retry, so
            // fewer props can appear.
            for (int i = 0; i < s.decor; i++)
            {
                List<GameObject> pool;
                // One draw picks the pool: on tree islands below 0.45 gives trees, below 0.80
                // rocks, otherwise bushes, with empty pools falling through to rocks; when trees
                // are not picked and neither bushes nor rocks exist, break ends all remaining
                // attempts.
                float r = _rng.F();
                // Main, Apex and Throne islands, and any island with radius at least 7, can get
                // trees.
                bool treeIsland = s.kind == IslandKind.Main || s.kind == IslandKind.Apex || s.kind == IslandKind.Throne || s.radius >= 7f;
                if (treeIsland && r < 0.45f && _info.protoTrees.Count > 0) pool = _info.protoTrees;
                else if (r < 0.80f && _info.protoRocks.Count > 0) pool = _info.protoRocks;
                else if (_info.protoBushes.Count > 0) pool = _info.protoBushes;
                else if (_info.protoRocks.Count > 0) pool = _info.protoRocks;
                else break;

                GameObject proto = pool[_rng.I(0, pool.Count)];
                // On a Throne the ring starts (flat + 3) / radius out; e.g. flat 5 and radius 16
                // give 0.5, and Min caps it at 0.9.
                float minFrac = s.kind == IslandKind.Throne ? (s.flat + 3f) / s.radius : 0.1f;
                Vector3 p = RandomTopPoint(s, Mathf.Min(minFrac, 0.9f), 0.85f);
                if (!RayTop(isl, p, out RaycastHit hit)) continue;

                var c = UnityEngine.Object.Instantiate(proto, parent, false);
                c.SetActive(true);
                // Sunk 0.15 below the hit so the base does not float on uneven ground.
                c.transform.position = hit.point - Vector3.up * 0.15f;
                c.transform.rotation = Quaternion.Euler(0f, _rng.R(0f, 360f), 0f);
                // Scale multiplies the prototype's own scale.
                c.transform.localScale = proto.transform.localScale * _rng.R(0.8f, 1.25f);
                // The SKI_Bush_ and SKI_Tree_ prefixes match CheckColliders' skip list, so trees
                // and bushes stay out of that sweep while SKI_Rock_ clones are checked.
                c.name = (pool == _info.protoBushes ? "SKI_Bush_" : pool == _info.protoTrees ? "SKI_Tree_" : "SKI_Rock_") + proto.name;

                // Bushes get no collider here.
                if (pool != _info.protoBushes)
                {
                    EnsureColliders(c, pool == _info.protoTrees);
                }
                decorCount++;
            }

            // These features run after decoration, and each raycasts only the island collider, so
            // props do not affect where they land.
            if (s.ruins) BuildRuins(s, isl);
            if (s.mushroom) BuildMushroom(s, isl);
            if (s.spike) BuildSpike(s, isl);
            if (s.thorns) BuildThorns(s, isl);
            if (s.spores) BuildSpores(s, isl);
        }

        /// <summary>克隆出来的光景树只带视觉模型，给它补一个胶囊树干碰撞。</summary>
        private void EnsureColliders(GameObject clone, bool tree)
        {
            // Leaves the clone as is if anything under it has an enabled, non-trigger collider on
            // an active object.
            if (clone.GetComponentsInChildren<Collider>(true).Any(c => c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy)) return;
            if (tree)
            {
                Bounds b = SceneScan.MeshBounds(clone);
                // Trunk radius is 8% of the smaller horizontal bounds size, clamped to 0.2–0.7;
                // e.g. bounds 5 × 10 × 6 give 0.4, and a 1 m wide sapling gets 0.2.
                float r = Mathf.Clamp(Mathf.Min(b.size.x, b.size.z) * 0.08f, 0.2f, 0.7f);
                // Placed at the clone's pivot x/z and the bottom of its mesh bounds; the capsule
                // centre sits half its height up, so it stands on that base and covers 65% of the
                // bounds height.
                var go = NewGO("Trunk", clone.transform, new Vector3(clone.transform.position.x, b.min.y, clone.transform.position.z), Quaternion.identity);
                var cap = go.AddComponent<CapsuleCollider>();
                cap.direction = 1; cap.height = b.size.y * 0.65f; cap.radius = r; cap.center = new Vector3(0f, cap.height * 0.5f, 0f);
                Vector3 sc = clone.transform.lossyScale;
                // The inverse of the clone's world scale, floored at 0.01 per axis, keeps radius
                // and height in world metres; e.g. a clone scaled 1.2 gives 0.833.
                go.transform.localScale = new Vector3(1f / Mathf.Max(0.01f, sc.x), 1f / Mathf.Max(0.01f, sc.y), 1f / Mathf.Max(0.01f, sc.z));
            }
            else
            {
                // With an LOD group, only meshes drawn by its first LOD get colliders, so
                // lower-detail copies add no duplicates.
                LODGroup lod = clone.GetComponentInChildren<LODGroup>(true);
                Renderer[] lod0 = null;
                if (lod != null) { var l = lod.GetLODs(); if (l.Length > 0) lod0 = l[0].renderers; }
                foreach (MeshFilter mf in clone.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh == null) continue;
                    if (lod0 != null && lod0.Length > 0 && Array.IndexOf(lod0, mf.GetComponent<Renderer>()) < 0) continue;
                    // Readable meshes get a MeshCollider; others get a box at 85% of the mesh's
                    // local bounds, centred on them.
                    if (mf.sharedMesh.isReadable) mf.gameObject.AddComponent<MeshCollider>().sharedMesh = mf.sharedMesh;
                    else
                    {
                        var bc = mf.gameObject.AddComponent<BoxCollider>();
                        bc.center = mf.sharedMesh.bounds.center;
                        bc.size = mf.sharedMesh.bounds.size * 0.85f;
                    }
                    // Moved to the terrain layer like the rest of the build.
                    mf.gameObject.layer = _layer;
                }
            }
            noColliderFixed++;
        }

        // ------------- 遗迹 -------------

        private void BuildRuins(IslandSpec s, SkyIsland isl)
        {
            // Throne gets 8 pieces, Apex 6, every other kind 2.
            int n = s.kind == IslandKind.Throne ? 8 : s.kind == IslandKind.Apex ? 6 : 2;
            for (int i = 0; i < n; i++)
            {
                // Each piece takes its own angular slot of 360°/n, shifted by up to ±0.3 of a
                // slot; e.g. n = 8 gives 45° slots shifted by up to 13.5°.
                float fr = (i + _rng.R(-0.3f, 0.3f)) / n;
                float ang = fr * Mathf.PI * 2f;
                float d = s.radius * _rng.R(0.72f, 0.90f);
                // Treasure islands put ruins at a fixed 0.6 radius instead of 0.72–0.90.
                if (s.kind == IslandKind.Treasure) d = s.radius * 0.6f;
                Vector3 p = s.top + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * d;
                if (!RayTop(isl, p, out RaycastHit hit)) continue;

                GameObject go;
                // One draw chooses column or wall; columns can then be fallen or standing.
                if (_rng.P(0.65f))
                {
                    // 横倒的/立着的柱子
                    float len = _rng.R(2.2f, 6.0f), rad = _rng.R(0.5f, 0.8f);
                    bool fallen = _rng.P(0.3f);
                    // A fallen column is pitched 75–90°, laying its Y-axis length near the ground,
                    // and is lifted by its radius; a standing one tilts at most 4° and is sunk
                    // 0.3.
                    Quaternion rot = fallen
                        ? Quaternion.Euler(_rng.R(75f, 90f), _rng.R(0f, 360f), 0f)
                        : Quaternion.Euler(_rng.R(-4f, 4f), _rng.R(0f, 360f), _rng.R(-4f, 4f));
                    go = NewGO("SKI_RuinColumn", isl.visual, hit.point + (fallen ? Vector3.up * rad : Vector3.down * 0.3f), rot);
                    AddMesh(go, MeshGen.Cylinder(rad, rad * 0.92f, len, 9, true), _ruin);
                    var cap = go.AddComponent<CapsuleCollider>();
                    // Capsule runs along local Y from 0 to len with the column's radius.
                    cap.direction = 1; cap.radius = rad; cap.height = len; cap.center = new Vector3(0f, len * 0.5f, 0f);
                }
                else
                {
                    var sz = new Vector3(_rng.R(2.2f, 4.0f), _rng.R(1.4f, 3.0f), _rng.R(0.6f, 0.9f));
                    // Raised half its height minus 0.3, so the bottom sits 0.3 below the hit; yaw
                    // ang + 90° turns the thin z axis tangent to the ring, so the long x side
                    // points at the island centre.
                    go = NewGO("SKI_RuinWall", isl.visual, hit.point + Vector3.up * (sz.y * 0.5f - 0.3f), Quaternion.Euler(_rng.R(-5f, 5f), ang * Mathf.Rad2Deg + 90f, _rng.R(-6f, 6f)));
                    AddMesh(go, MeshGen.Box(sz), _ruin);
                    go.AddComponent<BoxCollider>().size = sz;
                }
                ruinCount++;
            }
        }

        // ------------- 蘑菇 -------------

        private void BuildMushroom(IslandSpec s, SkyIsland isl)
        {
            // A mushroomDir with squared length 0.1 or less counts as unset, and +Z is used.
            Vector3 dir = s.mushroomDir.sqrMagnitude > 0.1f ? s.mushroomDir.normalized : Vector3.forward;
            Vector3 p = s.top + dir * s.radius * 0.55f;
            // Tries 0.55 radius out along dir, then 0.30; if both miss, no mushroom is built.
            if (!RayTop(isl, p, out RaycastHit hit))
            {
                p = s.top + dir * s.radius * 0.30f;
                if (!RayTop(isl, p, out hit)) return;
            }

            var go = NewGO("SKI_Mushroom", isl.visual, hit.point, Quaternion.Euler(0f, _rng.R(0f, 360f), 0f));
            float capH = 1.2f;
            if (_info.protoMushroom != null)
            {
                var m = UnityEngine.Object.Instantiate(_info.protoMushroom, go.transform, false);
                m.SetActive(true);
                // The prototype's colliders are destroyed so only the bounce sphere collides;
                // Destroy takes effect at the end of the frame.
                foreach (var c in m.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
                Bounds b = SceneScan.CombinedBounds(m, true);
                // Bounce height is the clone's top above the hit point minus 0.3, at least 0.6;
                // the generated fallback keeps 1.2, just above its cap base at 1.1.
                capH = Mathf.Max(0.6f, b.max.y - hit.point.y - 0.3f);
            }
            else
            {
                AddMesh(NewGO("Stem", go.transform, hit.point, Quaternion.identity), MeshGen.Cylinder(0.35f, 0.3f, 1.2f, 8, true), _spore);
                AddMesh(NewGO("Cap", go.transform, hit.point + Vector3.up * 1.1f, Quaternion.identity), MeshGen.Dome(1.5f, 0.85f, 16, 6), _mush);
            }

            // 菌盖上的弹跳碰撞
            var bounce = NewGO("BounceCollider", go.transform, hit.point + Vector3.up * capH, Quaternion.LookRotation((Vector3.up + dir * 0.45f).normalized));
            // The sphere's rotation looks along up plus 0.45 of dir, tilting its forward axis
            // outward from the island.
            bounce.AddComponent<SphereCollider>().radius = 1.35f;
            var cm = bounce.AddComponent<CollisionModifier>();
            // Bounce settings copy the scene's mushroom template when it exists, otherwise
            // knockback 25, super bounce 2, stamina back 0.1, ragdolled knockback 100, no
            // coroutine and no sound; damage and cooldown are set here either way.
            CollisionModifier tpl = _info.mushroomTemplate;
            cm.applyEffects = true;
            cm.damage = 0f;
            cm.statusType = CharacterAfflictions.STATUSTYPE.Injury;
            cm.knockback = tpl != null ? tpl.knockback : 25f;
            cm.superBouncePow = tpl != null ? tpl.superBouncePow : 2f;
            cm.knockbackTowardsFwdVector = 1f;
            cm.useBounceCoroutine = tpl != null && tpl.useBounceCoroutine;
            cm.bounceSFX = tpl != null ? tpl.bounceSFX : null;
            cm.staminaBackOnBounce = tpl != null ? tpl.staminaBackOnBounce : 0.1f;
            cm.ragdolledKnockback = tpl != null ? tpl.ragdolledKnockback : 100f;
            cm.cooldown = 0.6f;
        }

        // ------------- 尖刺陷阱 / 荆棘 / 孢子区 -------------

        private void BuildSpike(IslandSpec s, SkyIsland isl)
        {
            // The trap centres where the island's top axis meets the surface; with no hit there is
            // no trap.
            if (!RayTop(isl, s.top, out RaycastHit hit)) return;
            var go = NewGO("SKI_SpikeTrap", isl.visual, hit.point + Vector3.up * 0.02f, Quaternion.identity);
            AddMesh(NewGO("Plate", go.transform, go.transform.position, Quaternion.identity), MeshGen.Cylinder(1.7f, 1.6f, 0.1f, 18, true), _spike);

            var sp = NewGO("Spikes", go.transform, go.transform.position, Quaternion.identity);
            // One cone mesh is shared by all 12 spikes.
            var cone = MeshGen.Cylinder(0.13f, 0f, 1f, 6, false);
            for (int i = 0; i < 12; i++)
            {
                // Outer spikes (i 4–11) sit at 30° steps from 120° to 330° on radius 1.2; for i <
                // 4 the angle is tripled, giving 0°, 90°, 180° and 270° on radius 0.45, with the
                // ±0.2 jitter tripled too.
                float a = i / 12f * Mathf.PI * 2f + _rng.R(-0.2f, 0.2f);
                float rr = i < 4 ? 0.45f : 1.2f;   // 内外各一圈
                if (i < 4) a *= 3f;               // 错开
                var t = NewGO("Spike", sp.transform, go.transform.position + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * rr, Quaternion.identity);
                AddMesh(t, cone, _spike);
            }
            var trap = go.AddComponent<SpikeTrap>();
            // radius 1.8 reaches past the outer spike ring at 1.2 and the 1.7 plate.
            trap.id = s.id; trap.spikes = sp.transform; trap.radius = 1.8f;
            Spikes[s.id] = trap;
        }

        private void BuildThorns(IslandSpec s, SkyIsland isl)
        {
            // Placed between 0.1 and 0.6 radius out and raised 0.4.
            Vector3 p = RandomTopPoint(s, 0.1f, 0.6f);
            if (!RayTop(isl, p, out RaycastHit hit)) return;
            var go = NewGO("SKI_Thorns", isl.visual, hit.point + Vector3.up * 0.4f, Quaternion.identity);
            AddMesh(go, MeshGen.Blob(0.7f, _rng.Int(), 0.45f, 0.8f), _thorn);
            var cone = MeshGen.Cylinder(0.07f, 0f, 0.6f, 5, false);
            for (int i = 0; i < 12; i++)
            {
                // y is drawn from −0.2 to 1 while x and z span −1 to 1, so thorns lean upward;
                // each sits 0.55 out along its direction with its Y axis turned to point that way.
                Vector3 d = new Vector3(_rng.R(-1f, 1f), _rng.R(-0.2f, 1f), _rng.R(-1f, 1f)).normalized;
                var t = NewGO("Thorn", go.transform, go.transform.position + d * 0.55f, Quaternion.FromToRotation(Vector3.up, d));
                AddMesh(t, cone, _thorn);
            }
            // One 0.75 sphere covers the bush; contact goes through a CollisionModifier with
            // effects off to ThornBush.OnHit.
            go.AddComponent<SphereCollider>().radius = 0.75f;
            var th = go.AddComponent<ThornBush>();
            var cm = go.AddComponent<CollisionModifier>();
            cm.applyEffects = false; cm.knockback = 0f; cm.damage = 0f;
            cm.onCollide += th.OnHit;
        }

        private void BuildSpores(IslandSpec s, SkyIsland isl)
        {
            int n = _rng.I(2, 5);
            for (int i = 0; i < n; i++)
            {
                Vector3 p = RandomTopPoint(s, 0.2f, 0.8f);
                if (!RayTop(isl, p, out RaycastHit hit)) continue;
                // Puffs have no collider, and CheckColliders skips names containing Spore.
                var go = NewGO("SKI_Spores", isl.visual, hit.point, Quaternion.identity);
                int puffs = _rng.I(3, 6);
                for (int j = 0; j < puffs; j++)
                {
                    float r = _rng.R(0.35f, 0.8f);
                    // Each puff sits within ±1 horizontally of the hit and is lifted 0.6 of its
                    // radius.
                    var t = NewGO("Puff", go.transform, hit.point + new Vector3(_rng.R(-1f, 1f), r * 0.6f, _rng.R(-1f, 1f)), Quaternion.identity);
                    AddMesh(t, MeshGen.Blob(r, _rng.Int(), 0.2f, 0.85f), _spore);
                }
                SporeZones.Add(new Vector4(hit.point.x, hit.point.y, hit.point.z, 3.2f));
            }
        }

        // ------------- 毒菌斑 / 蜘蛛 / 木桥 / 石梁 -------------

        private void BuildPatch(PatchSpec p)
        {
            // Patches whose island is missing are dropped without logging.
            if (!Islands.TryGetValue(p.island, out SkyIsland isl)) return;
            IslandSpec s = isl.spec;
            // The ray starts outside the island along the patch angle, depth below the top, and
            // points back at its axis; e.g. radius 10 starts 24 out and runs 30, reaching 6 past
            // the axis, so it meets the outer wall first.
            Vector3 dir = Quaternion.Euler(0, p.angle, 0) * Vector3.forward;
            Vector3 from = s.top + Vector3.down * p.depth;
            var ray = new Ray(from + dir * (s.radius * 1.8f + 6f), -dir);
            if (!isl.col.Raycast(ray, out RaycastHit hit, s.radius * 2f + 10f))
            {
                Log.Debug(Cat, $"毒菌 #{p.id} 没找到岩壁，跳过");
                return;
            }

            // LookRotation(hit.normal) points local z out of the wall, so right and up span the
            // wall for the offsets below.
            var go = NewGO("SKI_Poison", isl.visual, hit.point, Quaternion.LookRotation(hit.normal));
            int n = _rng.I(3, 6);
            for (int i = 0; i < n; i++)
            {
                float r = p.size * _rng.R(0.25f, 0.45f);
                // Offsets stay within 0.6 × size along both wall axes.
                Vector3 off = go.transform.right * _rng.R(-p.size, p.size) * 0.6f + go.transform.up * _rng.R(-p.size, p.size) * 0.6f;
                var t = NewGO("Fungus", go.transform, hit.point + off + hit.normal * (r * 0.25f), Quaternion.LookRotation(hit.normal));
                // Z scale 0.5 flattens each blob against the wall.
                t.transform.localScale = new Vector3(1f, 1f, 0.5f);
                AddMesh(t, MeshGen.Blob(r, _rng.Int(), 0.3f, 1.0f), _poison);
                t.AddComponent<SphereCollider>().radius = r * 0.9f;
                // Poison comes both from climbing (0.03 with a 0.6 s cooldown) and from collision
                // (0.035 with a 1 s cooldown).
                var climb = t.AddComponent<ClimbModifierSurface>();
                climb.applyStatus = true;
                climb.statusType = CharacterAfflictions.STATUSTYPE.Poison;
                climb.statusAmount = 0.03f;
                climb.statusCooldown = 0.6f;
                var cm = t.AddComponent<CollisionModifier>();
                cm.applyEffects = true;
                cm.statusType = CharacterAfflictions.STATUSTYPE.Poison;
                cm.damage = 0.035f;
                cm.knockback = 0f;
                cm.cooldown = 1.0f;
            }
        }

        private void BuildSpider(SpiderSpec sp)
        {
            if (!Islands.TryGetValue(sp.island, out SkyIsland isl)) return;
            IslandSpec s = isl.spec;
            // Same outside-in ray as BuildPatch, cast 0.8 below the top; on a miss, sp.edge and
            // the normalized outward direction are used instead.
            Vector3 outw = sp.outward.normalized;
            Vector3 top = s.top + Vector3.down * 0.8f;
            var ray = new Ray(top + outw * (s.radius * 1.8f + 6f), -outw);
            Vector3 p = sp.edge;
            Vector3 n = outw;
            if (isl.col.Raycast(ray, out RaycastHit hit, s.radius * 2f + 10f))
            {
                // A hit moves the anchor 0.8 above the wall point and takes the wall's normal.
                p = hit.point + Vector3.up * 0.8f;
                n = hit.normal;
            }

            // Final spot is 0.4 out along the normal and 1.2 down, facing into the wall.
            var go = NewGO("SKI_Spider", isl.visual, p + n * 0.4f + Vector3.down * 1.2f, Quaternion.LookRotation(-n));
            Transform body;
            if (_info.protoSpider != null)
            {
                var m = UnityEngine.Object.Instantiate(_info.protoSpider, go.transform, false);
                m.SetActive(true);
                // Prototype colliders are destroyed, so the spider has no collider of its own, and
                // CheckColliders skips names containing Spider.
                foreach (var c in m.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
                body = m.transform;
            }
            else
            {
                var b = NewGO("Body", go.transform, go.transform.position, go.transform.rotation);
                AddMesh(b, MeshGen.Blob(0.45f, _rng.Int(), 0.15f, 0.8f), _spider);
                var legMesh = MeshGen.Box(new Vector3(0.06f, 0.06f, 0.9f));
                for (int i = 0; i < 8; i++)
                {
                    // Legs 0–3 get yaw −35, −65, −95 and −125, legs 4–7 the same on the other
                    // side; each is pitched 20° and pushed forward half its 0.9 length.
                    float yaw = (i < 4 ? -1 : 1) * (35f + i % 4 * 30f);
                    var leg = NewGO("Leg", b.transform, go.transform.position, go.transform.rotation * Quaternion.Euler(20f, 90f + yaw, 0f));
                    leg.transform.position += leg.transform.forward * 0.45f;
                    AddMesh(leg, legMesh, _spider);
                }
                body = b.transform;
            }

            // No points are set here; the LineRenderer is handed to SpiderAmbush as its thread.
            var li = go.AddComponent<LineRenderer>();
            li.sharedMaterial = _spider;
            li.widthMultiplier = 0.03f;
            li.useWorldSpace = true;
            var amb = go.AddComponent<SpiderAmbush>();
            // outward is the wall normal on a hit, or the normalized plan direction on a miss.
            amb.id = sp.id; amb.body = body; amb.thread = li; amb.outward = n;
            Spiders[sp.id] = amb;
        }

        private void BuildBridge(BridgeSpec b)
        {
            Vector3 v = b.b - b.a;
            float len = v.magnitude;
            // Ends closer than 1 m give no bridge.
            if (len < 1f) return;

            var go = NewGO("SKI_Bridge_" + b.id, _root, b.a, Quaternion.identity);
            var br = go.AddComponent<SkyBridge>();
            br.id = b.id; br.breakChance = b.breakChance; br.respawn = _plan.g.RespawnSeconds;

            // Planks fall about 0.72 apart, at least 3; e.g. len 10 gives ceil(13.9) = 14 planks
            // spaced 0.71 with 0.6-deep boards.
            int n = Mathf.Max(3, Mathf.CeilToInt(len / 0.72f));
            Mesh plankMesh = MeshGen.Box(new Vector3(b.width, 0.16f, 0.6f));
            for (int i = 0; i < n; i++)
            {
                float f = (i + 0.5f) / n;
                // Planks sit at slot centres and sag by sin(fπ) × min(0.6, 4% of length); a 10 m
                // bridge dips 0.4 at mid-span, and bridges 15 m or longer dip 0.6.
                var pos = b.a + v * f + Vector3.down * Mathf.Sin(f * Mathf.PI) * Mathf.Min(0.6f, len * 0.04f);
                // Each plank faces along the span with up to ±3° roll.
                var plank = NewGO("Plank", go.transform, pos, Quaternion.LookRotation(v.normalized) * Quaternion.Euler(0f, 0f, _rng.R(-3f, 3f)));
                AddMesh(plank, plankMesh, _wood);
                plank.AddComponent<BoxCollider>().size = new Vector3(b.width, 0.16f, 0.6f);
                var tr = plank.AddComponent<CollisionModifier>();
                tr.applyEffects = false; tr.knockback = 0f; tr.damage = 0f;
                // Every plank reports collisions to the one SkyBridge, which also collects each
                // plank transform in planks.
                tr.onCollide += (c, _, __, ___) => br.Touch(c);
                br.planks.Add(plank.transform);
            }
            // Half the width across the span on the horizontal plane, used once per side.
            Vector3 right = Vector3.Cross(Vector3.up, (b.b - b.a).normalized).normalized * (b.width * 0.5f);
            var pole = MeshGen.Box(new Vector3(0.06f, 0.06f, len));
            foreach (float s in new[] { -1f, 1f })
            {
                // Rails sit 0.8 above the midpoint on each side on layer 0 and get no collider;
                // CheckColliders skips Rail names. Posts are not on that list, so the sweep may
                // box them if no plank collider overlaps.
                var rail = NewGO("Rail", go.transform, (b.a + b.b) * 0.5f + right * s + Vector3.up * 0.8f, Quaternion.LookRotation(v.normalized), 0);
                AddMesh(rail, pole, _wood);
                foreach (Vector3 end in new[] { b.a, b.b })
                {
                    var post = NewGO("Post", go.transform, end + right * s + Vector3.down * 0.3f, Quaternion.identity);
                    AddMesh(post, MeshGen.Cylinder(0.09f, 0.08f, 1.2f, 6, true), _wood);
                }
            }
            Bridges[b.id] = br;
        }

        // ------------- 碰撞检查 -------------

        private void CheckColliders()
        {
            // Only active, enabled renderers under the root are considered.
            int read = 0, fixed_ = 0;
            // 名字里带这些词的物体不补碰撞
            string[] skip = { "SKI_Bush", "SKI_Tree", "Thorn", "Spore", "Spider", "Mushroom", "Patch", "Seabed", "Bounce", "Rail", "Plate", "Plank", "Spike", "Rope" };
            foreach (var r in _root.GetComponentsInChildren<MeshRenderer>(false))
            {
                if (!r.enabled) continue;
                var mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                Bounds b = r.bounds;
                // Meshes under 0.8 on every axis are ignored.
                if (Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) < 0.8f) continue;

                bool skipped = false;
                // The name test runs from the renderer up to, but not including, the root,
                // case-insensitively, so a match on any ancestor skips the object; e.g. every
                // plank under a bridge matches Plank.
                for (Transform p = r.transform; p != null && p != _root && !skipped; p = p.parent)
                    foreach (string s in skip)
                        if (p.name.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0) { skipped = true; break; }
                if (skipped) continue;
                read++;

                bool has = false;
                var isl = r.GetComponentInParent<SkyIsland>();
                // An island's own mesh, on its root or its Visual child, counts as covered when
                // the island collider is enabled.
                if (isl != null && (r.transform == isl.transform || r.transform == isl.visual))
                    has = isl.col != null && isl.col.enabled;
                if (!has)
                {
                    // Otherwise climb to the highest ancestor below the root, the island, or the
                    // island's Visual, and look for an enabled solid collider in that subtree
                    // whose world bounds overlap the renderer's.
                    Transform owner = r.transform;
                    while (owner.parent != null && owner.parent != _root && owner.parent.GetComponent<SkyIsland>() == null
                           && !(isl != null && owner.parent == isl.visual)) owner = owner.parent;
                    foreach (var c in owner.GetComponentsInChildren<Collider>(false))
                        if (c.enabled && !c.isTrigger && c.bounds.Intersects(b)) { has = true; break; }
                }

                if (!has)
                {
                    // The fallback box uses the mesh's full local bounds, unlike the 85% box in
                    // EnsureColliders, and the object moves to the terrain layer.
                    var bc = r.gameObject.AddComponent<BoxCollider>();
                    bc.center = mf.sharedMesh.bounds.center;
                    bc.size = mf.sharedMesh.bounds.size;
                    r.gameObject.layer = _layer;
                    fixed_++;
                    // Only the first 40 are logged one by one; the total is in the summary line.
                    if (fixed_ <= 40) Log.Info(Cat, "补碰撞: " + SceneScan.Path(r.transform) + " 尺寸 " + Log.V(b.size));
                }
            }
            Log.Info(Cat, $"碰撞检查: 检查了 {read} 个模型，补了 {fixed_} 个没有碰撞的");
        }

        private void BuildBeam(VineSpec v)
        {
            // Runs only when Build gets vinesAsBeams; spans under 1 m are skipped.
            Vector3 d = v.to - v.from;
            float len = d.magnitude;
            if (len < 1f) return;
            // The box centres on the midpoint, lowered 0.4, with its length along local z from
            // from toward to.
            var go = NewGO("SKI_Beam_" + v.id, _root, (v.from + v.to) * 0.5f + Vector3.down * 0.4f, Quaternion.LookRotation(d.normalized));
            var sz = new Vector3(0.9f, 0.6f, len);
            AddMesh(go, MeshGen.Box(sz), _rock);
            go.AddComponent<BoxCollider>().size = sz;
            beamCount++;
        }
    }
}
