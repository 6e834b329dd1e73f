/*
 * Lifts the stock map's item spawners off the ground segment and replants them on the generated
 * sky islands. Collect gathers each spawner's largest single-spawner ancestor, the amulet statue
 * pieces and the loose pickups into Mover records sorted by hierarchy path. CloneLuggage may
 * append copies that get fresh scene view ids from a pool. Assign turns the movers into per-island
 * target spots using a random stream seeded from the plan, and Apply raycasts each spot onto the
 * built island collider, then moves, tilts and unhides the object. SpawnExtraFood runs separately
 * on the master and creates new room items.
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
    /// The map's physical items: the Luggage boxes, everything else that sits on a spawner, the amulet statues and the
    /// loose world pickups are collected from the stock map and moved onto the plan's islands by kind. The master can
    /// clone extra luggage boxes and scatter extra food.
    /// </summary>
    internal static class Props
    {
        /// <summary>
        /// Log category used for every message below.
        /// </summary>
        private const string Cat = "补给";

		/// <summary>
		/// Chinese display name of a mover kind, used only in log lines; unknown kinds, including
		/// "other", fall through to the generic spawn-point name.
		/// </summary>
		public static string Zh(string k)
		{
			switch (k)
			{
				case "luggage": return "行李箱";
				case "bush": return "浆果丛";
				case "coconut": return "椰子树";
				case "mushroom": return "蘑菇丛";
				case "ground": return "地面散落物";
				case "vine": return "浆果藤";
				case "amulet": return "护身符雕像(每日宝石)";
				case "fake": return "散落的可拾取物";
				default: return "其他刷新点";
			}
		}

        // ======================================================= physical items

        private static string IndexedPath(Transform t)
        {
            // Walks up at most 30 levels, so for a deeper object the path starts at an ancestor
            // partway up the hierarchy.
            var parts = new List<string>();
            for (int depth = 0; t != null && depth < 30; depth++, t = t.parent)
            {
                // The sibling index padded to four digits makes an ordinal sort follow hierarchy
                // order, e.g. "0002:Box" sorts before "0010:Box", and it keeps same-named siblings
                // apart.
                parts.Add(t.GetSiblingIndex().ToString("D4") + ":" + t.name);
            }

            // Entries were gathered leaf first; reversing gives a root-to-leaf path.
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>What spawns on the stock map within `keepRadius` of the survival spot (and not far above it) is left alone;
        /// everything else is collected to be moved onto the islands.</summary>
        public static List<Mover> Collect(SceneInfo info, float keepRadius)
        {
            var list = new List<Mover>();
            // Holds every root already collected, so an object is never turned into two movers.
            var taken = new HashSet<GameObject>();
            var segT = info.segment.transform;
            Vector3 keepCenter = info.spawnCenter;

            // Includes inactive objects; only components implementing ISpawner start a mover here.
            foreach (var m in info.segment.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (m == null || !(m is ISpawner))
                    continue;

                Transform t = m.transform;
                // Climbs to the largest ancestor that still holds exactly this one spawner and
                // whose mesh bounds stay within 30 units, never past the segment itself, so a
                // spawner's base moves with it but a shared cluster or a large terrain piece does
                // not.
                while (t.parent != null && t.parent != segT)
                {
                    Transform up = t.parent;
                    if (up.GetComponentsInChildren<MonoBehaviour>(true).Count(x => x is ISpawner) != 1)
                        break;
                    if (SceneScan.MeshBounds(up.gameObject).size.magnitude > 30f)
                        break;
                    t = up;
                }

                // Add returns false when this root was already collected, e.g. by a second spawner
                // component on the same object.
                if (!taken.Add(t.gameObject))
                    continue;

                Vector3 p = t.position;
                // Items within keepRadius horizontally of the spawn centre and less than 25 units
                // above its ground stay put; with keepRadius 40, a box 30 units away at ground
                // height is kept, one 30 away and 30 up is collected.
                if (new Vector2(p.x - keepCenter.x, p.z - keepCenter.z).magnitude <= keepRadius && p.y < info.spawnGroundY + 25f)
                    continue;

                // Tests run in this order, so a Spawner whose pool has both the Coconut and
                // Mushroom flags counts as "coconut".
                string kind;
                if (m is Luggage)
                    kind = "luggage";
                else if (m is BerryBush)
                    kind = "bush";
                else if (m is BerryVine)
                    kind = "vine";
                else if (m is GroundPlaceSpawner)
                    kind = "ground";
                else if (m is Spawner sp && sp.spawnPool.HasFlag(SpawnPool.Coconut))
                    kind = "coconut";
                else if (m is Spawner sp2 && sp2.spawnPool.HasFlag(SpawnPool.Mushroom))
                    kind = "mushroom";
                else
                    kind = "other";

                // Measures how far the root sits above the ground beneath it; when GroundY reports
                // the ground name "无" the offset is 0, otherwise it is clamped to 0–1.2 so Apply
                // can lift the item by the same amount.
                float ground = SceneScan.GroundY(p + Vector3.up * 0.5f, 2f, t, segT, out string gname);
                float off = gname == "无" ? 0f : Mathf.Clamp(p.y - ground, 0f, 1.2f);
                list.Add(new Mover { root = t.gameObject, kind = kind, path = IndexedPath(t), groundOffset = off, rot = t.rotation });
            }

            // each child of an amulet statue spawner moves as one piece together with what sits on it
            foreach (var s in info.segment.GetComponentsInChildren<Peak.PropSpawner_AmuletStatues>(true))
            {
                // Each child of a statue spawner becomes its own amulet mover; the offset clamp
                // here is 2 rather than 1.2.
                for (int i = 0; i < s.transform.childCount; i++)
                {
                    Transform t = s.transform.GetChild(i);
                    if (!taken.Add(t.gameObject))
                        continue;
                    float ground = SceneScan.GroundY(t.position + Vector3.up * 0.5f, 2f, t, segT, out string gname);
                    float off = gname == "无" ? 0f : Mathf.Clamp(t.position.y - ground, 0f, 2f);
                    list.Add(new Mover { root = t.gameObject, kind = "amulet", path = IndexedPath(t), groundOffset = off, rot = t.rotation });
                    // Logs the FakeItem names found under the statue, i.e. what rides along with
                    // it.
                    Log.Info(Cat, "找到护身符雕像: " + SceneScan.Path(t) + " 位置 " + Log.V(t.position)
                        + "，上面的物品: " + string.Join(", ", t.GetComponentsInChildren<FakeItem>(true).Select(f => f.itemName)));
                }
            }

            // the loose world pickups that are not under anything collected above
            foreach (var f in info.segment.GetComponentsInChildren<FakeItem>(true))
            {
                Transform t = f.transform;
                bool underTaken = false;
                // Walks from the pickup up to the segment; any collected ancestor means the pickup
                // already moves with that root.
                for (Transform u = t; u != null && u != segT; u = u.parent)
                    if (taken.Contains(u.gameObject)) { underTaken = true; break; }
                if (underTaken)
                    continue;
                Vector3 p = t.position;
                // Same keep-area test as for the spawners above.
                if (new Vector2(p.x - keepCenter.x, p.z - keepCenter.z).magnitude <= keepRadius && p.y < info.spawnGroundY + 25f)
                    continue;
                taken.Add(t.gameObject);
                // Pickups get a fixed 0.15 lift instead of a measured ground offset.
                list.Add(new Mover { root = t.gameObject, kind = "fake", path = IndexedPath(t), groundOffset = 0.15f, rot = t.rotation });
            }

            // The ordinal path sort gives an order that does not depend on how
            // GetComponentsInChildren enumerated the scene; Assign hands movers to slots in this
            // order.
            list.Sort((a, b) => string.CompareOrdinal(a.path, b.path));
            string summary = string.Join("，", list.GroupBy(m => m.kind).Select(g => $"{Zh(g.Key)} {g.Count()}"));
            Log.Info(Cat, "原版第一关（海滩保留区以外）的刷新点: " + summary);
            // Only the first 60 movers are logged in detail.
            foreach (var m in list.Take(60))
                Log.Debug(Cat, $"  {Zh(m.kind)}: {m.root.name} 原位置 {Log.V(m.root.transform.position)} 离地 {m.groundOffset:F2}");

            return list;
        }

        // ======================================================= relocation plan

        /// <summary>How many luggage boxes one main or apex island wants: scales with the island (a target, not a cap).</summary>
        public static int PerMain(IslandSpec m)
        {
            // Radius 30 gives round(3) + 1 = 4; radius 10 gives 2, raised to 3; radius 60 gives 7,
            // cut to 5.
            return Mathf.Clamp(Mathf.RoundToInt(m.radius / 10f) + 1, 3, 5);
        }

        /// <summary>Luggage boxes the plan wants in the sky — main/apex islands plus one per treasure island — and a small surplus.</summary>
        public static int LuggageNeeded(Plan plan)
        {
            // Example: two main islands of radius 30 (4 each) and three treasure islands give 8 +
            // 3 + 4 surplus = 15; other kinds add nothing.
            int n = 0;
            foreach (var m in plan.islands)
            {
                if (m.kind == IslandKind.Main || m.kind == IslandKind.Apex)
                    n += PerMain(m);
                else if (m.kind == IslandKind.Treasure)
                    n += 1;
            }

            return n + 4;
        }

        /// <summary>Clones non-cursed luggage boxes until the configured multiplier or the plan's need is met. Each clone's
        /// PhotonViews get scene view ids taken in order from `idPool`; cloning stops when the pool runs out.</summary>
        public static int CloneLuggage(List<Mover> movers, float amount, int[] idPool, int needTotal)
        {
            // Boxes with a LuggageCursed component anywhere below are never cloned, while original
            // below counts every luggage mover.
            var luggage = movers.Where(m => m.kind == "luggage" && m.root.GetComponentInChildren<LuggageCursed>(true) == null).ToList();
            int original = movers.Count(m => m.kind == "luggage");
            // The larger of the multiplier surplus and the plan's shortfall; 10 plain boxes, 12 in
            // all, amount 1.5 and need 20 give max(5, 8) = 8 clones.
            int want = Mathf.Max(Mathf.RoundToInt(luggage.Count * (amount - 1f)), needTotal - original);
            if (luggage.Count == 0 || want <= 0)
                return 0;
            if (idPool == null || idPool.Length == 0)
            {
                Log.Warn(Cat, "没有拿到额外行李箱的联机编号，不复制行李箱");
                return 0;
            }

            int cursor = 0;
            // Hands out pool ids in order and returns 0 once the pool is spent; the loop below
            // reads 0 as exhaustion.
            int NextFree()
            {
                if (cursor >= idPool.Length)
                    return 0;
                return idPool[cursor++];
            }

            // inactive hold parent so the clone's Awake/Start can never run before its ids are assigned
            var parent = new GameObject("SKI_LuggageCloneHold");
            parent.SetActive(false);

            int done = 0;
            for (int i = 0; i < want; i++)
            {
                // Sources are taken round-robin, so with 3 plain boxes the fourth clone copies the
                // first box again.
                Mover src = luggage[i % luggage.Count];
                // Every PhotonView in the source needs its own id; one missing id stops all
                // further cloning.
                int n = src.root.GetComponentsInChildren<PhotonView>(true).Length;
                var ids = new int[n];
                bool ok = true;
                for (int k = 0; k < n; k++)
                {
                    ids[k] = NextFree();
                    if (ids[k] == 0)
                        ok = false;
                }

                if (!ok)
                {
                    Log.Warn(Cat, $"可用的场景联机编号不够了，只复制了 {done} 个行李箱");
                    break;
                }

                try
                {
                    var c = UnityEngine.Object.Instantiate(src.root, parent.transform, false);
                    c.name = src.root.name + "_SKI" + i;
                    PhotonView[] views = c.GetComponentsInChildren<PhotonView>(true);
                    // Views are paired with ids by their order in GetComponentsInChildren, and the
                    // clone's hierarchy matches its source's.
                    for (int k = 0; k < views.Length && k < ids.Length; k++)
                        views[k].sceneViewId = ids[k];
                    // Reparenting with worldPositionStays false and copying local position,
                    // rotation and scale puts the clone exactly on its source, and moves it out of
                    // the inactive hold.
                    c.transform.SetParent(src.root.transform.parent, false);
                    c.transform.localPosition = src.root.transform.localPosition;
                    c.transform.localRotation = src.root.transform.localRotation;
                    c.transform.localScale = src.root.transform.localScale;

                    // The source's path plus a three-digit index, so after sorting each clone
                    // follows its source.
                    movers.Add(new Mover { root = c, kind = "luggage", path = src.path + "#SKI" + i.ToString("D3"), groundOffset = src.groundOffset, rot = src.rot });
                    done++;
                    Log.Debug(Cat, "复制行李箱 " + src.root.name + " → " + c.name + "，联机编号 " + string.Join(",", ids));
                }
                catch (Exception e)
                {
                    // A failed clone keeps the ids it already took from the pool.
                    Log.Warn(Cat, "复制行李箱 " + src.root.name + " 失败: " + e.Message);
                }
            }

            UnityEngine.Object.Destroy(parent);
            // Re-sorting slots the clones among the originals so Assign sees a fixed order.
            movers.Sort((a, b) => string.CompareOrdinal(a.path, b.path));
            Log.Info(Cat, $"行李箱: 原版 {original} 个，岛上需要 {needTotal} 个，额外复制 {done} 个（配置倍率 {amount:F2}，联机编号用了 {cursor}/{idPool.Length} 个）");
            return done;
        }

        /// <summary>Spread the physical items over the plan's islands by kind, weighted per island class.
        /// `luggageDensity`/`foodDensity` scale how many of each group are moved.</summary>
        public static List<Assignment> Assign(Plan plan, List<Mover> movers, float luggageDensity, float foodDensity)
        {
            // Its own stream, seeded from the plan seed mixed with a constant, so the layout
            // follows the plan.
            var rng = new Rng(plan.seed ^ 0x7A11);
            var picks = new List<Assignment>();

            // Apex islands count as mains in everything below.
            var mains = plan.islands.Where(s => s.kind == IslandKind.Main || s.kind == IslandKind.Apex).ToList();
            // The plan must contain a throne island; First throws otherwise.
            var throne = plan.islands.First(s => s.kind == IslandKind.Throne);
            var treasures = plan.islands.Where(s => s.kind == IslandKind.Treasure).ToList();
            var hubs = plan.islands.Where(s => s.kind == IslandKind.Hub).ToList();
            // Step and satellite islands qualify only when not shaky, drifting or spiked and at
            // least 3 units in radius.
            var steps = plan.islands.Where(s => (s.kind == IslandKind.Step || s.kind == IslandKind.Satellite) && !s.shaky && !s.drift && !s.spike && s.radius >= 3f).ToList();
            // At least 1, so the tier divisions in Habitat never divide by zero.
            int maxTier = Mathf.Max(1, mains.Count);

            // Spots already used, per island id, shared across all kinds; since KindNames lists
            // amulets first, later kinds keep clear of earlier ones.
            var taken = new Dictionary<int, List<Vector3>>();
            // Luggage cluster centre of each unstacked main island; bushes and mushrooms may later
            // gather around it.
            var center = new Dictionary<int, Vector3>();
            int leftover = 0;

            foreach (string kind in KindNames)
            {
                var group = movers.Where(m => m.kind == kind).ToList();
                if (group.Count == 0)
                    continue;

                // luggage boxes: up to PerMain of them clustered around a random centre on each main or apex island;
                // an island perched on another stacks its boxes on that island's top instead
                int mi = 0;
                if (kind == "luggage" && luggageDensity > 0.01f)
                {
                    foreach (var main in mains)
                    {
                        if (mi >= group.Count)
                            break;
                        // A non-negative perch is the id of the island this one rests on; its
                        // boxes go on that island instead.
                        var host = main.perch >= 0 ? plan.Get(main.perch) : main;
                        bool stacked = host != main;
                        float ang = rng.R(0f, Mathf.PI * 2f);
                        Vector3 c = stacked
                            ? host.top
                            : main.top + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * main.radius * rng.R(0.3f, 0.55f);
                        if (!stacked)
                            center[main.id] = c;
                        if (!taken.TryGetValue(host.id, out var pts))
                            taken[host.id] = pts = new List<Vector3>();
                        int want = PerMain(main);
                        int placed = 0;
                        // Boxes on a perch host pack tighter (1.7 apart) than in a main island
                        // cluster (3.2).
                        float minGap = stacked ? 1.7f : 3.2f;
                        // Up to 20 tries per wanted box, e.g. 80 for PerMain 4; the island simply
                        // gets fewer boxes if spacing keeps failing.
                        for (int attempt = 0; attempt < want * 20 && placed < want && mi < group.Count; attempt++)
                        {
                            float a = rng.R(0f, Mathf.PI * 2f);
                            float rr = stacked ? rng.R(0f, host.radius * 0.62f) : rng.R(1.8f, 6.5f);
                            Vector3 q = c + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * rr;
                            // Spots more than 80% of the radius from the island top are discarded
                            // so clusters stay off the rim.
                            if (!stacked && (q - main.top).magnitude > main.radius * 0.8f)
                                continue;
                            if (pts.All(o => (o - q).sqrMagnitude > minGap * minGap))
                            {
                                pts.Add(q);
                                picks.Add(new Assignment { mover = group[mi], island = host.id, xz = q, yaw = rng.R(0f, 360f) });
                                mi++;
                                placed++;
                            }
                        }

                        Log.Debug(Cat, $"主岛 #{main.id} 资源点: 行李箱 {placed} 个，{(stacked ? "放在高处 #" + host.id : "中心 " + Log.V(c))}");
                    }

                    Log.Info(Cat, $"行李箱资源点: {mains.Count} 座大岛，共放 {mi} 个");
                }

                // vines are not moved
                if (kind == "vine")
                {
                    // Vines are counted as left over and never assigned.
                    leftover += group.Count;
                    continue;
                }

                // Luggage uses luggageDensity, the three food kinds foodDensity, every other kind
                // 1.
                float density = kind == "luggage" ? luggageDensity : kind == "bush" || kind == "coconut" || kind == "mushroom" ? foodDensity : 1f;
                int need = Mathf.Clamp(Mathf.RoundToInt(group.Count * density), 0, group.Count);
                // Luggage ignores the ratio: above the threshold every box is placed, otherwise
                // none.
                if (kind == "luggage")
                    need = luggageDensity > 0.01f ? group.Count : 0;
                var slots = Habitat(kind, plan, mains, treasures, hubs, steps, throne, maxTier);
                // Main and apex slots are dropped for luggage because the cluster pass already
                // served them; the rest go to treasures, hubs and steps.
                if (kind == "luggage")
                    slots.RemoveAll(x => x.Item1.kind == IslandKind.Main || x.Item1.kind == IslandKind.Apex);
                // Picks up after the movers the cluster pass used; for other kinds mi is 0.
                int made = mi;
                while (made < need && slots.Count > 0)
                {
                    // Roulette pick: weights 1.0, 0.8, 0.4 and a roll of 1.5 leave 0.5 after the
                    // first and −0.3 after the second, so slot 1 wins; the last slot catches any
                    // rounding remainder.
                    float total = slots.Sum(x => x.Item2);
                    float pick = rng.R(0f, total);
                    int si = 0;
                    for (; si < slots.Count - 1; si++)
                    {
                        pick -= slots[si].Item2;
                        if (pick <= 0f)
                            break;
                    }

                    IslandSpec host = slots[si].Item1;
                    // Each slot serves once, so an island listed n times takes at most n items of
                    // this kind.
                    slots.RemoveAt(si);

                    if (!taken.TryGetValue(host.id, out var pts))
                        taken[host.id] = pts = new List<Vector3>();

                    // On the throne the inner limit keeps items off the flat centre, e.g. flat 6
                    // and radius 20 give 0.5; elsewhere only the innermost 15% is avoided.
                    float innerR01 = host.kind == IslandKind.Throne ? Mathf.Min(0.9f, (host.flat + 4f) / host.radius) : 0.15f;

                    // slots stay inside the rim; coconuts a little further in
                    float rimR01 = kind == "coconut" ? 0.7f : 0.78f;
                    Vector3 c = host.top;
                    bool ok = false;
                    // About 30% of bushes and mushrooms on islands with a luggage centre are
                    // grouped 4–9 units around it, pulled back to the rim if they land outside.
                    bool staged = (kind == "bush" || kind == "mushroom") && center.ContainsKey(host.id) && rng.P(0.3f);
                    for (int attempt = 0; attempt < 12 && !ok; attempt++)
                    {
                        float a = rng.R(0f, Mathf.PI * 2f);
                        if (staged)
                        {
                            c = center[host.id] + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * rng.R(4f, 9f);
                            if ((c - host.top).magnitude > host.radius * rimR01)
                                c = host.top + (c - host.top).normalized * host.radius * rimR01;
                        }
                        else
                        {
                            // Drawing the squared radius and taking its root spreads spots evenly
                            // over the ring's area instead of crowding the middle; a roll of 0.25
                            // gives half the radius.
                            float rr = host.radius * Mathf.Sqrt(rng.R(innerR01 * innerR01, rimR01 * rimR01));
                            c = host.top + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * rr;
                        }

                        ok = pts.All(q => (q - c).sqrMagnitude > 3.2f * 3.2f);
                    }

                    // The slot was already removed, so after 12 failed tries it is lost and the
                    // loop draws another.
                    if (!ok)
                        continue;

                    pts.Add(c);
                    picks.Add(new Assignment { mover = group[made], island = host.id, xz = c, yaw = rng.R(0f, 360f) });
                    made++;
                }

                // Everything not placed counts as left over, e.g. 10 bushes with 6 placed leave 4.
                leftover += group.Count - made;
                Log.Info(Cat, $"{Zh(kind)}: 原版 {group.Count} 个 × 密度 {density:F2} → 搬到浮岛上 {made} 个");
            }

            Log.Info(Cat, $"刷新点搬迁计划: 搬 {picks.Count} 个，停用 {leftover} 个");
            return picks;
        }

        /// <summary>
        /// This order decides which kind claims spots first in Assign.
        /// </summary>
        public static readonly string[] KindNames = new[] { "amulet", "luggage", "bush", "coconut", "mushroom", "ground", "fake", "vine", "other" };

        /// <summary>
        /// Builds the weighted slot list for one kind: an island appears once per slot, and each
        /// weight is its chance of being drawn relative to the others.
        /// </summary>
        private static List<(IslandSpec, float)> Habitat(string kind, Plan plan, List<IslandSpec> mains, List<IslandSpec> treasures, List<IslandSpec> hubs, List<IslandSpec> steps, IslandSpec throne, int maxTier)
        {
            var w = new List<(IslandSpec, float)>();
            switch (kind)
            {
                case "luggage":
                    foreach (var m in mains)
                    {
                        // Three luggage slots per main island; Assign removes these main and apex
                        // entries for luggage.
                        w.Add((m, 1.0f));
                        w.Add((m, 0.8f));
                        w.Add((m, 0.4f));
                    }

                    foreach (var t in treasures)
                        w.Add((t, 1.2f));
                    foreach (var h in hubs)
                        w.Add((h, 0.7f));
                    foreach (var s in steps)
                        w.Add((s, 0.15f));
                    break;
                case "bush":
                case "mushroom":
                    foreach (var m in mains)
                    {
                        // Lower tiers weigh more: with maxTier 4, tier 0 gets 1.2 and tier 4 gets
                        // 0.6; slot count grows with area, radius 30 giving 16, clamped to 4–40.
                        float tierW = 1.2f - 0.6f * m.tier / maxTier;
                        int n = Mathf.Clamp(Mathf.RoundToInt(m.radius * m.radius / 55f), 4, 40);
                        for (int i = 0; i < n; i++)
                            w.Add((m, tierW));
                    }

                    w.Add((throne, 0.5f));
                    foreach (var s in steps)
                        w.Add((s, kind == "bush" ? 0.12f : 0.06f));
                    break;
                case "coconut":
                    // main islands, plus only the larger steps
                    foreach (var m in mains)
                    {
                        // Coconuts favour low tiers more steeply, from 1.4 at tier 0 to 0.4 at
                        // maxTier, with three slots per island.
                        float tierW = 1.4f - 1.0f * m.tier / maxTier;
                        for (int i = 0; i < 3; i++)
                            w.Add((m, tierW));
                    }

                    foreach (var s in steps)
                        if (s.radius >= 4.5f)
                            w.Add((s, 0.08f));
                    break;
                case "amulet":
                    // the apex island if there is one, otherwise the treasures and the upper main islands
                    if (mains.Any(m => m.kind == IslandKind.Apex))
                    {
                        foreach (var m in mains)
                            if (m.kind == IslandKind.Apex)
                                w.Add((m, 1.0f));
                    }
                    else
                    {
                        foreach (var t in treasures)
                            w.Add((t, 3.0f));
                        foreach (var m in mains)
                            if (m.tier >= maxTier / 2)
                                w.Add((m, 1.0f));
                    }

                    break;
                case "fake":
                    // Four slots per main island; steps and treasures get one each.
                    foreach (var m in mains)
                        for (int i = 0; i < 4; i++)
                            w.Add((m, 1f));
                    foreach (var s in steps)
                        w.Add((s, 0.3f));
                    foreach (var t in treasures)
                        w.Add((t, 1.0f));
                    break;
                default:
                    foreach (var m in mains)
                    {
                        // Other spawners get two slots per main island and one per treasure, none
                        // on steps, hubs or the throne.
                        w.Add((m, 1.0f));
                        w.Add((m, 0.6f));
                    }

                    foreach (var t in treasures)
                        w.Add((t, 0.6f));
                    break;
            }

            return w;
        }

        /// <summary>Drop each mover on its island top, keep its yaw and the static tilt of its prefab, show its hidden parts.</summary>
        public static void Apply(List<Assignment> list, Builder builder, SceneInfo info)
        {
            int ok = 0;
            int fail = 0;
            var placedAt = new List<Vector3>();
            // Two placements closer than 1.6 units horizontally (1.6² = 2.56) clash, across all
            // islands in this call.
            bool TakenNear(Vector3 cz, Assignment self) { foreach (var o in placedAt) { if (new Vector2(o.x - cz.x, o.z - cz.z).sqrMagnitude < 2.56f) return true; } return false; }

            foreach (var a in list)
            {
                try
                {
                    // Assignments whose island was not built count as failures and leave the item
                    // where it is.
                    if (!builder.Islands.TryGetValue(a.island, out var isl))
                    {
                        fail++;
                        continue;
                    }

                    IslandSpec s = isl.spec;
                    bool throne = s.kind == IslandKind.Throne;
                    // Throne spots stay at least min(60% of radius, flat + 3) from the top's
                    // centre.
                    float inner = throne ? Mathf.Min(s.radius * 0.6f, s.flat + 3f) : 0f;

                    // find flat ground near the planned spot, off the throne's centre and clear of items already placed
                    RaycastHit hit = default;
                    bool got = false;
                    for (int attempt = 0; attempt < 40 && !got; attempt++)
                    {
                        // Tries follow a golden-angle spiral: attempt 0 is the planned spot,
                        // attempt n sits 0.6 + 0.45n away at n × 137.5°, e.g. attempt 10 is 5.1
                        // units out.
                        float ang = attempt * 137.5f * Mathf.Deg2Rad;
                        float r = attempt == 0 ? 0f : 0.6f + attempt * 0.45f;
                        var q = new Vector3(a.xz.x + Mathf.Sin(ang) * r, 0f, a.xz.z + Mathf.Cos(ang) * r);
                        var d = new Vector3(q.x - s.top.x, 0f, q.z - s.top.z);
                        float cap = s.radius * 0.85f;
                        // Spots past 85% of the radius are pulled back onto that circle; the
                        // throne test uses the distance before this pull.
                        if (d.magnitude > cap)
                            q = new Vector3(s.top.x, 0f, s.top.z) + d.normalized * cap;
                        if (throne && d.magnitude < inner)
                            continue;
                        if (TakenNear(q, a))
                            continue;
                        // Casts down from 25 above the island top against this island's own
                        // collider only, and rejects ground whose normal has y below 0.6.
                        if (!isl.col.Raycast(new Ray(new Vector3(q.x, s.top.y + 25f, q.z), Vector3.down), out hit, 60f) || hit.normal.y < 0.6f)
                            continue;
                        got = true;
                    }

                    if (!got)
                    {
                        // An item with no usable spot is switched off rather than left on the old
                        // map.
                        a.mover.root.SetActive(false);
                        fail++;
                        Log.Debug(Cat, $"{Zh(a.mover.kind)} {a.mover.root.name} 在岛 #{a.island} 上找不到平地，不放了");
                        continue;
                    }

                    placedAt.Add(hit.point);
                    Transform t = a.mover.root.transform;
                    Vector3 prefabEuler = a.mover.rot.eulerAngles;
                    // These kinds stand upright; plants keep their prefab tilt clamped to ±12°,
                    // DeltaAngle turning e.g. 350° into −10°.
                    bool noTilt = a.mover.kind == "luggage" || a.mover.kind == "amulet" || a.mover.kind == "fake" || a.mover.kind == "ground" || a.mover.kind == "other";
                    float tiltX = noTilt ? 0f : Mathf.Clamp(Mathf.DeltaAngle(0f, prefabEuler.x), -12f, 12f);
                    float tiltZ = noTilt ? 0f : Mathf.Clamp(Mathf.DeltaAngle(0f, prefabEuler.z), -12f, 12f);
                    // The planned yaw is added to the prefab's own yaw, and the ground offset from
                    // Collect restores its height above ground.
                    t.SetPositionAndRotation(hit.point + Vector3.up * a.mover.groundOffset, Quaternion.Euler(tiltX, prefabEuler.y + a.yaw, tiltZ));

                    int shown = 0;
                    foreach (var c in t.GetComponentsInChildren<Component>(true))
                    {
                        // Only components listed in info.hidden are re-enabled, each being removed
                        // from that set.
                        if (info.hidden.Remove(c))
                        {
                            switch (c)
                            {
                                case Renderer r:
                                    r.enabled = true;
                                    break;
                                case Collider cl:
                                    cl.enabled = true;
                                    break;
                                case AudioSource au:
                                    au.enabled = true;
                                    break;
                            }

                            shown++;
                        }
                    }

                    if (!t.gameObject.activeSelf)
                        t.gameObject.SetActive(true);
                    // If still nothing renders, every renderer except particle renderers and every
                    // collider is turned on.
                    if (!t.GetComponentsInChildren<Renderer>(true).Any(r => r.enabled))
                    {
                        foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                            if (!(r is ParticleSystemRenderer))
                            {
                                r.enabled = true;
                                shown++;
                            }

                        foreach (var cl in t.GetComponentsInChildren<Collider>(true))
                        {
                            cl.enabled = true;
                            shown++;
                        }
                    }

                    ok++;
                    Log.Debug(Cat, $"{Zh(a.mover.kind)} {t.name} → 岛 #{a.island}（{isl.spec.kind}）{Log.V(t.position)}，恢复显示 {shown} 个组件");
                }
                catch (Exception e)
                {
                    fail++;
                    Log.Warn(Cat, "搬 " + a.mover.root.name + " 失败: " + e.Message);
                }
            }

            // Pushes the moved transforms into the physics scene so raycasts made next see the
            // items at their new places.
            Physics.SyncTransforms();
            Log.Info(Cat, $"刷新点已搬到浮岛: 成功 {ok}，失败 {fail}");
        }

        // ------------------------------------------------------ extra loot

        /// <summary>Master only: scatter `count` random food items (bush, cactus, coconut and mushroom pools) onto the plan's
        /// step and treasure islands as room objects, taking the lower of two randomly picked islands each time.</summary>
        public static IEnumerator<object> SpawnExtraFood(Plan plan, int count)
        {
            // Non-masters and a zero or negative count end at once.
            if (count <= 0 || !PhotonNetwork.IsMasterClient)
                yield break;

            // Seeded from the plan seed mixed with its own constant, so its stream differs from
            // Assign's.
            var rng = new Rng(plan.seed ^ 0xF00D);
            // Steps of radius at least 2.2 that are not shaky, drifting or spiked qualify, and
            // every treasure island.
            var hosts = plan.islands.Where(s => (s.kind == IslandKind.Step && s.radius >= 2.2f && !s.shaky && !s.drift && !s.spike) || s.kind == IslandKind.Treasure).ToList();
            if (hosts.Count == 0)
                yield break;

            var pools = new[] { SpawnPool.Bush, SpawnPool.Cactus, SpawnPool.Coconut, SpawnPool.Mushroom };
            int ok = 0;
            var names = new List<string>();
            for (int i = 0; i < count; i++)
            {
                // Of two random picks the lower one is kept, biasing food toward lower islands.
                var host = hosts[rng.I(0, hosts.Count)];
                var other = hosts[rng.I(0, hosts.Count)];
                if (other.top.y < host.top.y)
                    host = other;

                GameObject prefab = null;
                // An exception from the loot lookup is treated like a missing prefab, and the item
                // is skipped.
                try { prefab = LootData.GetRandomItem(pools[rng.I(0, pools.Length)], false); } catch { }
                if (prefab == null)
                    continue;

                float ang = rng.R(0f, Mathf.PI * 2f);
                // Up to half the radius out from the top centre.
                Vector3 pos = host.top + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * host.radius * rng.R(0f, 0.5f);
                // Snaps to terrain-mask ground found within 40 units down from 15 above, ignoring
                // triggers, and lifts 0.4; with no hit the item spawns at the top's height.
                if (Physics.Raycast(pos + Vector3.up * 15f, Vector3.down, out RaycastHit hit, 40f, (int)HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                    pos = hit.point + Vector3.up * 0.4f;

                try
                {
                    // Counted only when a non-null object comes back.
                    if (PhotonNetwork.InstantiateItemRoom(prefab.name, pos, Quaternion.Euler(0f, rng.R(0f, 360f), 0f), true) != null)
                    {
                        ok++;
                        names.Add(prefab.name);
                    }
                }
                catch (Exception e)
                {
                    Log.Warn(Cat, "生成食物 " + prefab.name + " 失败: " + e.Message);
                }

                // One spawn per step when run as a coroutine; skipped items reach no yield.
                yield return null;
            }

            Log.Info(Cat, $"额外散落食物: {ok}/{count}（{string.Join(", ", names.GroupBy(n => n).Select(g => g.Key + "×" + g.Count()))}）");
        }

        /// <summary>
        /// One movable root: its kind from KindNames, its hierarchy path used as sort key, its lift
        /// above ground and its world rotation at collection time.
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
        /// One planned placement: island id, the planned spot (Apply uses only its x and z) and an
        /// extra yaw in degrees.
        /// </summary>
        public class Assignment
        {
            public Mover mover;
            public int island;
            public Vector3 xz;
            public float yaw;
        }
    }
}
