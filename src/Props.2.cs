/*
 * Moves item spawn points from the stock level segment onto generated floating islands. Collect
 * walks the segment for spawner components, amulet statue children and loose FakeItem props
 * outside a kept area around the spawn, and wraps each one in a Mover; the list is sorted by a
 * hierarchy path. CloneLuggage can add networked copies of luggage to that same list, so it has to
 * run before Assign for the copies to be placed. Assign draws weighted islands for each kind and
 * picks spaced points on them, and Apply ray-casts each point onto the island collider, places the
 * object and re-enables the components recorded in info.hidden. SpawnExtraFood is a separate
 * coroutine that spawns extra food over the network, and only on the master client.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SkyfallIsles
{
    /// <summary>
    /// 刷新点搬迁：把原版场景里的刷新点搬到浮岛上。
    /// </summary>
    internal static class Props
    {
        /// <summary>
        /// Log category used by every message in this class.
        /// </summary>
        private const string Cat = "补给";

        /// <summary>刷新点的种类名。</summary>
        public static readonly string[] KindNames = new[] {"amulet", "luggage", "bush", "coconut", "mushroom", "ground", "fake", "vine", "other"};

        /// <summary>
        /// Display name for a kind in log lines; "other" and any unlisted string fall to the
        /// default.
        /// </summary>
        public static string Zh(string k) => k switch
        {
            "luggage" => "行李箱", "bush" => "浆果丛", "coconut" => "椰子树", "mushroom" => "蘑菇丛",
            "ground" => "地面散落物", "vine" => "浆果藤", "amulet" => "护身符雕像(每日宝石)",
            "fake" => "散落的可拾取物", _ => "其他刷新点"
        };

        /// <summary>从根往上的同级序号路径——唯一标识一个刷新点对象。</summary>
        private static string IndexedPath(Transform t)
        {
            // Builds a path from the object up to the root, capped at 30 levels, and each part
            // carries the sibling index as well as the name. Padding the index to four digits
            // makes ordinal sorting follow sibling order, for example "0002:A/0010:B" sorts before
            // "0002:A/0011:B". Without the padding, "10" would sort before "9".
            var parts = new List<string>();
            for (int guard = 0; (bool)t && guard < 30; guard++, t = t.parent)
                parts.Add(t.GetSiblingIndex().ToString("D4") + ":" + t.name);
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// One object to be relocated: root is the transform that moves, groundOffset is its
        /// original height above the ground, and rot is its original world rotation.
        /// </summary>
        public class Mover
        {
            public GameObject root;
            public string kind;
            public string path;
            public float groundOffset;
            public Quaternion rot;
        }

        /// <summary>
        /// 收集原版场景（保留区以外）里的刷新点。每个刷新点组件只放一个——沿父链取到最外层，
        /// 否则大理石羽毛这类「组件在子物体上、模型在父物体上」的会被搬两次。
        /// </summary>
        public static List<Mover> Collect(SceneInfo info, float keepRadius)
        {
            // done holds every root already taken, so that no object is moved twice by the
            // spawner, amulet or FakeItem passes.
            var list = new List<Mover>();
            var done = new HashSet<GameObject>();
            foreach (var mb in info.segment.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!mb || mb is not ISpawner) continue;
                var t = mb.transform;
                // Climbs toward the segment root while the parent's subtree still holds exactly
                // one spawner and its mesh bounds stay within 30. The outermost object that owns
                // only this spawner then moves, model included. The climb never goes up to the
                // segment root itself.
                while (t.parent && t.parent != info.segment.transform)
                {
                    var up = t.parent;
                    if (up.GetComponentsInChildren<MonoBehaviour>(true).Count(x => x is ISpawner) != 1) break;
                    if (SceneScan.MeshBounds(up.gameObject).size.magnitude > 30f) break;   // 已经是场景大物体（教堂/大理石棚）就别再往上了
                    t = up;
                }
                if (!done.Add(t.gameObject)) continue;
                var p = t.position;
                // Spawn points whose horizontal distance from spawnCenter is within keepRadius,
                // and which sit less than 25 above spawnGroundY, are left where they are. Anything
                // higher than that is moved even if it lies inside the radius.
                if (new Vector2(p.x - info.spawnCenter.x, p.z - info.spawnCenter.z).magnitude <= keepRadius && p.y < info.spawnGroundY + 25) continue;
                // The kind comes from the spawner component, not from the climbed root. Luggage is
                // checked first, and coconut and mushroom come from flags in the spawn pool.
                string kind = mb is Luggage ? "luggage" :
                              mb is BerryBush ? "bush" :
                              mb is BerryVine ? "vine" :
                              mb is GroundPlaceSpawner ? "ground" :
                              (mb is Spawner s && s.spawnPool.HasFlag(SpawnPool.ScoutCoconut)) ? "coconut" :
                              (mb is Spawner s2 && s2.spawnPool.HasFlag(SpawnPool.ScoutMushroom)) ? "mushroom" : "other";

                float ground = SceneScan.GroundY(p + Vector3.up * 0.5f, 2f, t, info.segment.transform, out var how);
                // When GroundY reports "无", the offset is 0. Otherwise the height above the found
                // ground is kept, clamped to 0..1.2; for example, 1.5 above the ground becomes
                // 1.2.
                float groundOffset = how == "无" ? 0f : Mathf.Clamp(p.y - ground, 0f, 1.2f);
                list.Add(new Mover { root = t.gameObject, kind = kind, path = IndexedPath(t), groundOffset = groundOffset, rot = t.rotation });
            }
            // 护身符雕像里的纪念品是运行时才 Instantiate 的，只能直接搬纪念品。
            foreach (var spawner in info.segment.GetComponentsInChildren<Peak.PropSpawner_AmuletStatues>(true))
            {
                // Takes only the direct children of each amulet statue spawner. Their offset limit
                // is 2 instead of 1.2.
                for (int i = 0; i < spawner.transform.childCount; i++)
                {
                    var ch = spawner.transform.GetChild(i);
                    if (!done.Add(ch.gameObject)) continue;
                    float go;
                    go = SceneScan.GroundY(ch.position + Vector3.up * 0.5f, 2f, ch, info.segment.transform, out var how);
                    float groundOffset = how == "无" ? 0f : Mathf.Clamp(ch.position.y - go, 0f, 2f);
                    list.Add(new Mover { root = ch.gameObject, kind = "amulet", path = IndexedPath(ch), groundOffset = groundOffset, rot = ch.rotation });
                    Log.Info(Cat, $"找到护身符雕像: {SceneScan.Path(ch)} 位置 {Log.V(ch.position)}，上面的物品: {string.Join(", ", ch.GetComponentsInChildren<FakeItem>(true).Select(f => f.itemName))}");
                }
            }
            // 其余散落的 FakeItem 摆件；已经随上层物体一起搬的跳过
            foreach (var fi in info.segment.GetComponentsInChildren<FakeItem>(true))
            {
                var t = fi.transform;
                bool already = false;
                // Skips a prop when it, or any ancestor below the segment root, was already taken,
                // because it will move along with that object.
                for (var u = t; u && u != info.segment.transform; u = u.parent)
                    if (done.Contains(u.gameObject)) { already = true; break; }
                if (already) continue;
                var p = t.position;
                if (new Vector2(p.x - info.spawnCenter.x, p.z - info.spawnCenter.z).magnitude <= keepRadius && p.y < info.spawnGroundY + 25) continue;
                done.Add(t.gameObject);
                // Loose props use a fixed offset of 0.15 instead of a ground probe.
                list.Add(new Mover { root = t.gameObject, kind = "fake", path = IndexedPath(t), groundOffset = 0.15f, rot = t.rotation });
            }
            // Ordinal sort on path gives a hierarchy-based order that does not depend on component
            // enumeration. Assign later takes movers of each kind in this order.
            list.Sort((a, b) => string.CompareOrdinal(a.path, b.path));
            var counts = list.GroupBy(m => m.kind).Select(g => $"{Zh(g.Key)} {g.Count()}");
            Log.Info(Cat, $"原版第一关（海滩保留区以外）的刷新点: {string.Join("，", counts)}");
            foreach (var m in list.Take(60))
                Log.Debug(Cat, $"  {Zh(m.kind)}: {m.root.name} 原位置 {Log.V(m.root.transform.position)} 离地 {m.groundOffset:F2}");
            return list;
        }

        /// <summary>按倍率复制原版行李箱（诅咒行李箱除外），复制品的每个 PhotonView 从 idPool 里取一个场景联机编号。</summary>
        public static int CloneLuggage(List<Mover> movers, float amount, int[] idPool)
        {
            // Cursed luggage is never used as a clone source.
            var orig = movers.Where(m => m.kind == "luggage" && !m.root.GetComponentInChildren<LuggageCursed>(true)).ToList();
            // For example, 6 originals at amount 1.5 give round(6 × 0.5) = 3 clones. An amount of
            // 1 or less gives none.
            int extra = Mathf.RoundToInt(orig.Count * (amount - 1f));
            if (orig.Count == 0 || extra <= 0) return 0;
            if (idPool == null || idPool.Length == 0) { Log.Warn(Cat, "没有拿到额外行李箱的联机编号，不复制行李箱"); return 0; }
            int next = 0;
            // Hands out pool ids in order, and returns 0 once the pool is used up; 0 then counts
            // as "no id left".
            int NextFree() => next < idPool.Length ? idPool[next++] : 0;
            var hold = new GameObject("SKI_LuggageCloneHold"); hold.SetActive(false);
            int made = 0;
            for (int i = 0; i < extra; i++)
            {
                var o = orig[i % orig.Count];
                var views = o.root.GetComponentsInChildren<PhotonView>(true);
                var ids = new int[views.Length];
                bool ok = true;
                // Every PhotonView in the source needs its own id. If any slot gets 0, cloning
                // stops here, and the ids already drawn for this copy stay consumed.
                for (int v = 0; v < ids.Length; v++) { ids[v] = NextFree(); if (ids[v] == 0) ok = false; }
                if (!ok) { Log.Warn(Cat, $"可用的场景联机编号不够了，只复制了 {made} 个行李箱"); break; }
                try
                {
                    // Instantiating under the inactive holder keeps the copy inactive, so its
                    // components do not wake up before the scene view ids are assigned.
                    var clone = UnityEngine.Object.Instantiate(o.root, hold.transform);
                    clone.name = o.root.name + "_SKI" + i;
                    var cv = clone.GetComponentsInChildren<PhotonView>(true);
                    // Ids are matched to views by their index in GetComponentsInChildren order,
                    // which is the same order used when the ids were drawn from the source.
                    for (int v = 0; v < cv.Length && v < ids.Length; v++) cv[v].sceneViewId = ids[v];
                    // Reparenting with worldPositionStays false, then copying the local transform,
                    // places the copy exactly over its source under the same parent.
                    clone.transform.SetParent(o.root.transform.parent, false);
                    clone.transform.localPosition = o.root.transform.localPosition;
                    clone.transform.localRotation = o.root.transform.localRotation;
                    clone.transform.localScale = o.root.transform.localScale;
                    // The "#SKI" suffix makes the copy's path sort just after its source's path.
                    // The copy reuses the source's ground offset and rotation.
                    movers.Add(new Mover { root = clone, kind = "luggage", path = o.path + "#SKI" + i.ToString("D3"), groundOffset = o.groundOffset, rot = o.rot });
                    made++;
                    Log.Debug(Cat, $"复制行李箱 {o.root.name} → {clone.name}，联机编号 {string.Join(",", ids)}");
                }
                catch (Exception e) { Log.Warn(Cat, $"复制行李箱 {o.root.name} 失败: {e.Message}"); }
            }
            // The holder is empty by now, because every successful copy was reparented away from
            // it.
            UnityEngine.Object.Destroy(hold);
            movers.Sort((a, b) => string.CompareOrdinal(a.path, b.path));
            Log.Info(Cat, $"行李箱: 原版 {orig.Count} 个，额外复制 {made} 个（倍率 {amount:F2}，联机编号用了 {next}/{idPool.Length} 个）");
            return made;
        }

        /// <summary>
        /// One placement: the chosen island id, a target point whose x and z are used by Apply, and
        /// a random yaw in degrees added to the original yaw.
        /// </summary>
        public class Assignment
        {
            public Mover mover;
            public int island;
            public Vector3 xz;
            public float yaw;
        }

        /// <summary>为每种刷新点列出候选岛和权重（同一座岛可以出现多次）。</summary>
        private static List<(IslandSpec island, float w)> Candidates(string kind, ref AssignState state)
        {
            // Each entry is a single slot, because Assign removes an entry once it is drawn.
            // Repeating an island therefore raises both its chance of being picked and how many
            // items it can receive.
            var c = new List<(IslandSpec, float)>();
            switch (kind)
            {
                case "luggage":
                    foreach (var m in state.mains) { c.Add((m, 1.0f)); c.Add((m, 0.8f)); c.Add((m, 0.4f)); }
                    foreach (var t in state.treasures) c.Add((t, 1.2f));
                    foreach (var s in state.steps) c.Add((s, 0.15f));
                    break;
                case "bush": case "mushroom":
                    // 按面积摊。
                    foreach (var s in state.mains)
                    {
                        // Lower tiers weigh more. At tier 0 the weight is 1.2, and at maxTier it
                        // is 0.6.
                        float w = 1.2f - 0.6f * s.tier / state.maxTier;
                        // Slot count grows with island area. For example, radius 20 gives
                        // round(400 / 55) = 7, and the result is kept between 4 and 40.
                        int n = Mathf.Clamp(Mathf.RoundToInt(s.radius * s.radius / 55f), 4, 40);
                        for (int i = 0; i < n; i++) c.Add((s, w));
                    }
                    c.Add((state.throne, 0.5f));
                    foreach (var s in state.steps) c.Add((s, kind == "bush" ? 0.12f : 0.06f));
                    break;
                case "coconut":
                    // 越往上权重越低。
                    foreach (var m in state.mains)
                    {
                        // Weight falls from 1.4 at tier 0 to 0.4 at maxTier.
                        float w = 1.4f - 1.0f * m.tier / state.maxTier;
                        for (int i = 0; i < 3; i++) c.Add((m, w));
                    }
                    foreach (var s in state.steps) if (s.radius >= 4.5f) c.Add((s, 0.08f));
                    break;
                case "amulet":
                    // 宝藏岛优先，其次是上半截的主岛。
                    foreach (var t in state.treasures) c.Add((t, 3f));
                    // Only main islands at or above half of maxTier can hold amulets.
                    foreach (var m in state.mains) if (m.tier >= state.maxTier / 2) c.Add((m, 1f));
                    break;
                case "fake":
                    foreach (var s in state.mains) for (int i = 0; i < 4; i++) c.Add((s, 1f));
                    foreach (var s in state.steps) c.Add((s, 0.3f));
                    foreach (var t in state.treasures) c.Add((t, 1f));
                    break;
                default:
                    foreach (var m in state.mains) { c.Add((m, 1f)); c.Add((m, 0.6f)); }
                    foreach (var t in state.treasures) c.Add((t, 0.6f));
                    break;
            }
            return c;
        }

        /// <summary>
        /// Islands grouped by role for Candidates. maxTier is the number of main islands, and never
        /// less than 1.
        /// </summary>
        private struct AssignState
        {
            public List<IslandSpec> mains;
            public List<IslandSpec> treasures;
            public List<IslandSpec> steps;         // 只要 radius ≥ 3、非颤抖/漂移/尖刺的
            public int maxTier;
            public IslandSpec throne;
        }

        /// <summary>
        /// 为每件刷新点按权重挑一座岛，再在岛顶上找一个和已有落点隔开的位置。
        /// 按密度只搬一部分，其余（以及全部浆果藤）停用。
        /// </summary>
        public static List<Assignment> Assign(Plan plan, List<Mover> movers, float luggageDensity, float foodDensity)
        {
            // A generator seeded from the plan seed mixed with a constant.
            var rng = new Rng(plan.seed ^ 0x7A11);
            var list = new List<Assignment>();
            var s = new AssignState
            {
                mains = plan.islands.Where(x => x.kind == IslandKind.Main || x.kind == IslandKind.Apex).ToList(),
                throne = plan.islands.First(x => x.kind == IslandKind.Throne),
                treasures = plan.islands.Where(x => x.kind == IslandKind.Treasure).ToList(),
                steps = plan.islands.Where(x => x.kind == IslandKind.Step || x.kind == IslandKind.Satellite).Where(x => !x.shaky && !x.drift && !x.spike && x.radius >= 3f).ToList(),
            };
            s.maxTier = Mathf.Max(1, s.mains.Count);

            // 同一座岛上的落点不要挨在一起
            var taken = new Dictionary<int, List<Vector3>>();

            // 没搬上去的就剩下来
            int leftover = 0;

            foreach (var kind in KindNames)
            {
                var here = movers.Where(m => m.kind == kind).ToList();
                if (here.Count == 0) continue;
                // Vines are never placed; all of them are counted as left over.
                if (kind == "vine") { leftover += here.Count; continue; }   // 浆果藤不搬

                float density = kind == "luggage" ? luggageDensity :
                                (kind == "bush" || kind == "coconut" || kind == "mushroom") ? foodDensity : 1f;
                // The share moved: for example, 10 bushes at food density 0.6 become 6 targets.
                // Kinds without their own density use 1, so all of them are attempted.
                int target = Mathf.Clamp(Mathf.RoundToInt(here.Count * density), 0, here.Count);

                var cand = Candidates(kind, ref s);
                int placed = 0;

                for (int i = 0; i < target && cand.Count > 0; i++)
                {
                    float total = cand.Sum(x => x.w);
                    float r = rng.R(0f, total);
                    // Weighted draw. With weights 1.0, 0.8 and 0.4, the total is 2.2; r = 1.5
                    // minus 1.0 leaves 0.5, and minus 0.8 goes below zero, so k = 1. If r is never
                    // used up, the last slot is taken.
                    int k = 0; for (; k < cand.Count - 1; k++) { r -= cand[k].w; if (r <= 0) break; }
                    var (isl, _) = cand[k];
                    // The drawn slot is removed even if no spot is found below, so each failed try
                    // still uses up one slot and one of the target count.
                    cand.RemoveAt(k);

                    if (!taken.TryGetValue(isl.id, out var spots)) taken[isl.id] = spots = new List<Vector3>();
                    // On the throne, points start at least flat + 4 out from the centre, up to 0.9
                    // of the radius. Other islands start at 0.15 of the radius.
                    float from = isl.kind == IslandKind.Throne ? Mathf.Min(0.9f, (isl.flat + 4f) / isl.radius) : 0.15f;
                    float to = kind == "coconut" ? 0.7f : 0.78f;
                    Vector3 xz = isl.top;
                    bool ok = false;
                    for (int attempt = 0; attempt < 12 && !ok; attempt++)
                    {
                        // 按面积均匀投点
                        float a = rng.R(0, Mathf.PI * 2);
                        // Drawing the squared fraction, then taking its square root, spreads
                        // points evenly over the ring's area. For radius 10 with a range of 0.15
                        // to 0.78, d lies between 1.5 and 7.8.
                        float d = isl.radius * Mathf.Sqrt(rng.R(from * from, to * to));
                        xz = isl.top + new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)) * d;
                        ok = spots.All(q => (q - xz).sqrMagnitude > 3.2f * 3.2f);   // 落点间距 > 3.2 米
                    }
                    if (!ok) continue;
                    spots.Add(xz);
                    // Movers of a kind are used in their sorted order. Those past the last placed
                    // index are the ones counted as left over.
                    list.Add(new Assignment { mover = here[placed], island = isl.id, xz = xz, yaw = rng.R(0, 360) });
                    placed++;
                }

                leftover += here.Count - placed;
                Log.Info(Cat, $"{Zh(kind)}: 原版 {here.Count} 个 × 密度 {density:F2} → 搬到浮岛上 {placed} 个");
            }

            Log.Info(Cat, $"刷新点搬迁计划: 搬 {list.Count} 个，停用 {leftover} 个");
            return list;
        }

        /// <summary>
        /// 摆上去：从落点正上方向岛的碰撞体打射线，让刷新点贴上地面；
        /// 行李箱、摆件之类只保留朝向，其余保留最多 12° 的原始倾斜。
        /// 被藏起来的组件恢复显示；已经激活的对象别再 SetActive(true)——那会重放 Awake/光照/音效。
        /// </summary>
        public static void Apply(List<Assignment> list, Builder builder, SceneInfo info)
        {
            int ok = 0, fail = 0;
            foreach (var a in list)
            {
                try
                {
                    if (!builder.Islands.TryGetValue(a.island, out var isl)) { fail++; continue; }
                    // 没打中或坡太陡就退回岛顶中心
                    var ray = new Ray(new Vector3(a.xz.x, isl.spec.top.y + 25, a.xz.z), Vector3.down);
                    // If the ray misses, or the surface is steeper than a normal y of 0.6, the
                    // point falls back to a ray down the island's top centre. If that ray also
                    // misses, the placement counts as failed.
                    if (!isl.col.Raycast(ray, out var hit, 60f) || hit.normal.y < 0.6f)
                    {
                        ray = new Ray(isl.spec.top + Vector3.up * 25, Vector3.down);
                        if (!isl.col.Raycast(ray, out hit, 60f)) { fail++; continue; }
                    }
                    var t = a.mover.root.transform;
                    var ea = a.mover.rot.eulerAngles;
                    // Upright kinds keep only their yaw. The others keep their tilt, limited by
                    // the clamps below.
                    bool upright = a.mover.kind == "luggage" || a.mover.kind == "amulet" || a.mover.kind == "fake" || a.mover.kind == "ground" || a.mover.kind == "other";
                    // DeltaAngle maps an Euler angle into -180..180 before clamping. For example,
                    // 350° becomes -10°, and 30° is clamped to 12°.
                    float dx = upright ? 0f : Mathf.Clamp(Mathf.DeltaAngle(0, ea.x), -12f, 12f);
                    float dz = upright ? 0f : Mathf.Clamp(Mathf.DeltaAngle(0, ea.z), -12f, 12f);
                    t.SetPositionAndRotation(hit.point + Vector3.up * a.mover.groundOffset,
                        Quaternion.Euler(dx, ea.y + a.yaw, dz));
                    int shown = 0;
                    // 恢复被藏起来的子组件
                    foreach (var c in t.GetComponentsInChildren<Component>(true))
                    {
                        // Only components recorded in info.hidden are re-enabled. Removing them
                        // from the set means each one is restored only once.
                        if (!info.hidden.Remove(c)) continue;
                        if (c is Renderer r) r.enabled = true;
                        else if (c is Collider cl) cl.enabled = true;
                        else if (c is AudioSource au) au.enabled = true;
                        shown++;
                    }
                    // 对象本身的激活状态，只改需要的（已经是激活的再 SetActive(true) 会重放 Awake/光照/音效）。
                    if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
                    // If nothing under the object renders even after the restore, all non-particle
                    // renderers and all colliders are turned on.
                    bool visible = t.GetComponentsInChildren<Renderer>(true).Any(r => r.enabled);
                    if (!visible)
                    {
                        foreach (var r in t.GetComponentsInChildren<Renderer>(true)) if (!(r is ParticleSystemRenderer)) { r.enabled = true; shown++; }
                        foreach (var cl in t.GetComponentsInChildren<Collider>(true)) { cl.enabled = true; shown++; }
                    }
                    ok++;
                    Log.Debug(Cat, $"{Zh(a.mover.kind)} {t.name} → 岛 #{a.island}（{isl.spec.kind}）{Log.V(t.position)}，恢复显示 {shown} 个组件");
                }
                catch (Exception e) { fail++; Log.Warn(Cat, $"搬 {a.mover.root.name} 失败: {e.Message}"); }
            }
            // Pushes the moved transforms into the physics scene, so later raycasts and overlaps
            // see the new positions.
            Physics.SyncTransforms();
            Log.Info(Cat, $"刷新点已搬到浮岛: 成功 {ok}，失败 {fail}");
        }

        /// <summary>
        /// 额外散落的食物（只在主机上）：每次从步步高/宝藏岛里随机挑两座、取较低的那座，
        /// 在岛顶附近随机一点贴地，走 Photon 的 InstantiateItemRoom 生成一件随机食物，每件之间等一帧。
        /// </summary>
        public static System.Collections.Generic.IEnumerator<object> SpawnExtraFood(Plan plan, int count)
        {
            // Returns an enumerator for a coroutine. It does nothing unless count is positive and
            // this client is the master.
            if (count <= 0 || !PhotonNetwork.IsMasterClient) yield break;
            var rng = new Rng(plan.seed ^ 0xF00D);
            // Hosts are step islands with radius at least 2.2 that are not shaky, drifting or
            // spiked, plus all treasure islands.
            var hosts = plan.islands.Where(s => (s.kind == IslandKind.Step && s.radius >= 2.2f && !s.shaky && !s.drift && !s.spike) || s.kind == IslandKind.Treasure).ToList();
            if (hosts.Count == 0) yield break;
            var pools = new[] { SpawnPool.BerryBush, SpawnPool.BerryVine, SpawnPool.ScoutCoconut, SpawnPool.ScoutMushroom };
            int got = 0;
            var names = new List<string>();
            for (int i = 0; i < count; i++)
            {
                var host = hosts[rng.I(0, hosts.Count)];
                var other = hosts[rng.I(0, hosts.Count)];
                // Of two random picks, the one with the lower top is kept, which favours lower
                // islands.
                if (other.top.y < host.top.y) host = other;
                GameObject prefab = null;
                try { prefab = LootData.GetRandomItem(pools[rng.I(0, pools.Length)], false); }
                catch { }
                // A missing prefab skips this item without waiting a frame.
                if (!prefab) continue;
                float ang = rng.R(0f, Mathf.PI * 2);
                // The point lies within half the host radius of the island's top.
                var pos = host.top + new Vector3(Mathf.Sin(ang), 0, Mathf.Cos(ang)) * host.radius * rng.R(0f, 0.5f);
                // Terrain-only ray that ignores triggers. If it hits, the item goes 0.4 above the
                // hit; if it misses, the point stays at the island top's height.
                if (Physics.Raycast(pos + Vector3.up * 15f, Vector3.down, out var hit, 40f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                    pos = hit.point + Vector3.up * 0.4f;
                try
                {
                    if (PhotonNetwork.InstantiateItemRoom(prefab.name, pos, Quaternion.Euler(0, rng.R(0, 360), 0), true) != null)
                    {
                        got++;
                        names.Add(prefab.name);
                    }
                }
                catch (Exception e) { Log.Warn(Cat, $"生成食物 {prefab.name} 失败: {e.Message}"); }
                // Waits one frame between spawns.
                yield return null;
            }
            Log.Info(Cat, $"额外散落食物: {got}/{count}（{string.Join(", ", names.GroupBy(n => n).Select(g => g.Key + "×" + g.Count()))}）");
        }
    }
}
