/*
 * Builds a seeded map plan that climbs from the spawn point to the campfire. It fixes the two
 * anchors and a forward/right frame, then places a beach, a spiral of main islands and a throne
 * island on the campfire, recording them in order in plan.route. Ladder fills each consecutive
 * route pair with step islands sized from the height difference, adding vines, bridges, mushrooms
 * and ledges where steps are hard. Satellites, debris and side treasure islands are then
 * scattered, with Clear rejecting spots that overlap islands already added. Decoration and item
 * placement run last because they read islands that the earlier passes created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SkyfallIsles
{
// ════════════════════════════════════════════════════════════════════
//  L A Y O U T
//  Designs the map from two anchors:
//
//        base camp ───── summit bonfire
//
//  Both are part of the map — a campfire is just another landmark
//  you can walk toward.
//
//  Everything is a ladder between consecutive landmarks, so the path
//  always goes somewhere visible. Hard rungs may get a helper (a vine,
//  a bridge, a mushroom or a small ledge).
// ════════════════════════════════════════════════════════════════════
/// <summary>布局：把必须出现的东西（营火、出生点）按顺序连起来。</summary>
public static class Layout
    {
        /// <summary>
        /// Category tag passed to every Log call in this class.
        /// </summary>
        private const string Cat = "布局";

        /// <summary>
        /// Drops the vertical component, so the "along f" and "along r" tests below measure in the
        /// horizontal plane only.
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);

        /// <summary>
        /// Passes run in a fixed order: anchors, main route, ladders, satellites, debris, treasure
        /// branches, decoration, items, bounds. Clear only tests against islands already in
        /// plan.islands, so earlier passes claim space and later ones must fit around them.
        /// </summary>
        public static Plan Make(int seed, GenSettings g, SceneInfo info)
        {
            var rng  = new Rng(seed);
            var plan = new Plan { seed = seed, g = g, seaY = info.seaY };

            // 出生点与营火都在这张图里；先把锚点确定下来。
            plan.S = new Vector3(info.spawnCenter.x, info.spawnGroundY, info.spawnCenter.z);
            // The campfire anchor sits at its ground height and later becomes the exact top of the
            // throne island.
            plan.C = new Vector3(info.campPos.x,     info.campGroundY,  info.campPos.z);

            // f is the horizontal unit direction from spawn to campfire. Every "behind the
            // campfire" test below is a dot product with it.
            plan.f = Flat(plan.C - plan.S).normalized;
            // When spawn and campfire share x and z, normalizing gives a zero vector, so the
            // squared-length test falls back to world forward rather than leaving the frame empty.
            if (plan.f.sqrMagnitude < 0.5f) plan.f = Vector3.forward;

            // r is f turned about the up axis and serves as the lateral axis; with f = (0,0,1), r
            // = (1,0,0).
            plan.r = Vector3.Cross(Vector3.up, plan.f).normalized;

            // 安全走廊：场景给出的左右边界
            plan.minX = info.edgeMinX;
            // The corridor walls from the scene also set halfW below, and through it how far the
            // spiral may swing sideways.
            plan.maxX = info.edgeMaxX;

            // Positive when the campfire is above the spawn. Every main-island height is
            // interpolated across this difference.
            float drop       = plan.C.y - plan.S.y;
            // Flooring difficulty at 0.3 keeps every D-scaled chance in Ladder and DecorateMains
            // from dropping to zero.
            float difficulty = Mathf.Max(0.3f, g.Difficulty);
            // Only a warning; generation continues with a shallow map.
            if (drop < 40f) Log.Warn(Cat, $"营火只比出生点高 {drop:F0}m，地图会很矮");

            // Overshoot is clamped to 0..0.6 and size to 0.6..1.6, so the product lies in 0..0.96;
            // for example, 0.3 × 1.0 = 0.3.
            float  overshoot = Mathf.Clamp(g.Overshoot, 0f, 0.6f) * Mathf.Clamp(g.SizeScale, 0.6f, 1.6f);
            // When true, the last main island becomes an apex above the campfire, and the route
            // then descends to the throne.
            bool   atTop     = overshoot > 0.02f;
            // With drop 100 and overshoot 0.3 the apex is 30m above the campfire. With drop 40 the
            // 60m floor applies, giving 18m. The rise is capped at 180m.
            plan.apexY       = atTop ? plan.C.y + Mathf.Min(overshoot * Mathf.Max(drop, 60f), 180f) : plan.C.y;
            Log.Info(Cat, $"种子 {seed}，起点 {Log.V(plan.S)}，营火 {Log.V(plan.C)}，前进方向 {Log.V(plan.f)}，" +
                          $"营火高差 {drop:F1}m，天顶岛高度 {plan.apexY:F1}（冲顶 {overshoot * 100:F0}%）");

            // ── 出生点脚下的海滩（第 1 级） ──
            var beach = Add(plan, new IslandSpec {
                kind = IslandKind.Shore, shape = Shape.Beach, tier = 0,
                top  = plan.S, radius = 46f,
                cliff = Mathf.Max(4f, plan.S.y - (plan.seaY - 9f)), under = 0f,
                bump = 0.15f, flat = 46f, shapeSeed = rng.Int(),
            });
            // route holds only the beach, the mains and the throne. Ladders are built between
            // consecutive entries, so this order is the walking order.
            plan.route.Add(beach.id);

            // ── 主岛序列用螺旋布局 ──
            //
            // 以营火为中心，按极坐标表从出生点一侧绕向营火，
            // 横向按走廊宽度压缩，高度一路升到最后一座主岛。
            int    mains = Mathf.Clamp(Mathf.RoundToInt(6f * g.SizeScale), 3, 10);
            // Without an apex, the highest main sits one share below the campfire; for drop 100
            // and 6 mains it is about 14.3m below, leaving a final climb to the throne.
            float  peakY = atTop ? plan.apexY : plan.C.y - drop / (mains + 1f);
            // A random ±1 that mirrors which side the spiral swings to.
            float mirror = rng.Sign();
            // Holds the main islands in placement order for spacing checks, satellites, treasure
            // hosts and decoration.
            var   ground = new List<IslandSpec>();

            // 走廊半宽（从营火到较近一侧的墙）
            float halfW = Mathf.Min(plan.C.x - plan.minX, plan.maxX - plan.C.x);
            // With halfW 200 and size 1, (200−60)/235 ≈ 0.6, so the sideways part of each polar
            // position shrinks to 60%. The result is clamped to 0.3..1.
            float squeeze = Mathf.Clamp((halfW - 60f) / (235f * Mathf.Pow(Mathf.Clamp(g.SizeScale, 0.6f, 1.6f), 0.3f)), 0.3f, 1f);
            Log.Info(Cat, $"走廊半宽 {halfW:F0}m（营火到较近一侧的墙），螺旋横向压缩到 {squeeze * 100:F0}%");

            // 主岛的极坐标表：偏航角（度）与离营火的距离
            float[,] strideTable = {
                {  18f, 300f }, {  62f, 235f }, {  95f, 185f },
                {  35f, 145f }, { -35f, 130f }, { -95f, 110f },
            };
            // Size enters as a 0.3 power, so size 1.6 scales distances by only about 1.15.
            float radScale = Mathf.Pow(Mathf.Clamp(g.SizeScale, 0.6f, 1.6f), 0.3f);

            // φ = 0 points from the campfire toward the spawn (−f), and positive φ swings toward r
            // × mirror. The returned point is not exactly range away when squeeze < 1, because
            // only the sine term is shrunk.
            Vector3 Polar(float phiDeg, float range) {
                float p = phiDeg * Mathf.Deg2Rad;
                Vector3 dir = -plan.f * Mathf.Cos(p) + plan.r * mirror * Mathf.Sin(p) * squeeze;
                return plan.C + dir * range;
            }

            // Tiers run 1..mains, leaving tier 0 for the beach and mains + 1 for the throne.
            for (int i = 1; i <= mains; i++) {
                // t reaches exactly 1 on the last main, so that island gets the full rise to
                // peakY.
                float t = (float)i / mains;
                // The apex takes no jitter on yaw, distance, height or radius, so it lands exactly
                // on the table's last row.
                bool  last = atTop && i == mains;
                // 偏航角 φ（度）相对 -f（从营火指向出生点）
                float u = mains == 1 ? 0f : (float)(i - 1) / (mains - 1) * (strideTable.GetLength(0) - 1);
                // Capping k at 4 keeps k + 1 inside the table. At u = 5 this gives k = 4 and fk =
                // 1, which is exactly the last row.
                int   k = Mathf.Min(strideTable.GetLength(0) - 2, Mathf.FloorToInt(u));
                float fk = u - k;
                // Yaw is interpolated between rows, then jittered by ±6° except on the apex.
                float phi  = Mathf.Lerp(strideTable[k, 0], strideTable[k + 1, 0], fk) + (last ? 0f : rng.R(-6f, 6f));
                // Distance is interpolated and scaled by size, then jittered by ±7% except on the
                // apex.
                float rad  = Mathf.Lerp(strideTable[k, 1], strideTable[k + 1, 1], fk) * radScale * (last ? 1f : rng.R(0.93f, 1.07f));

                var top = Polar(phi, rad);
                // The 0.92 exponent front-loads the climb slightly: at t = 0.5 the island is at
                // about 52.8% of the rise. Heights also get ±6m jitter.
                top.y = plan.S.y + (peakY - plan.S.y) * Mathf.Pow(t, 0.92f) + (last ? 0f : rng.R(-6f, 6f));

                // Radius shrinks from 48 toward 26 as the route climbs, with ±15% spread. The apex
                // is fixed at 22.
                float radius = last ? 22f : Mathf.Lerp(48f, 26f, t) * rng.R(0.85f, 1.15f);

                var ms = new IslandSpec {
                    kind = last ? IslandKind.Apex : IslandKind.Main, shape = Shape.Disc, tier = i,
                    top  = top, radius = radius,
                    cliff = rng.R(10f, 16f), under = radius * rng.R(1.0f, 1.6f),
                    bump = rng.R(0.8f, 1.8f), flat = radius * 0.3f,
                    yaw  = rng.R(0f, 360f), tiltX = rng.R(-3f, 3f), tiltZ = rng.R(-3f, 3f),
                    shapeSeed = rng.Int(), ruins = last,
                    stretch = rng.R(0.85f, 1.2f),
                };

                // The first main is spaced from the beach and each later one from the previous
                // main.
                var prev = ground.Count > 0 ? ground[ground.Count - 1] : beach;
                // Required horizontal centre distance is both radii plus a 35m gap; for example,
                // 48 + 40 + 35 = 123m.
                float sep = prev.radius + ms.radius + 35f;
                var away = Flat(ms.top - prev.top);
                if (away.magnitude < sep) {
                    // Pushes straight away from the previous island by the shortfall plus 5m. If
                    // the centres almost coincide, it pushes along r instead.
                    ms.top += (away.sqrMagnitude > 0.01f ? away.normalized : plan.r)
                              * (sep - away.magnitude + 5f);
                    Log.Debug(Cat, $"主岛 {i} 离上一座太近，向侧面推开 {sep - away.magnitude + 5f:F0}m");
                }
                // This runs after the push, so the corridor limits win and can pull an island back
                // closer than sep.
                ClampToSegment(ms, info, plan);
                // Keeps the underside cone 14m above the sea, with at least 4m. For a top at 80,
                // cliff 12 and sea 0, the cap is 54.
                ms.under = Mathf.Max(4f, Mathf.Min(ms.under, ms.top.y - ms.cliff - (plan.seaY + 14f)));
                // Add assigns the id, and the route entry below depends on it.
                Add(plan, ms);
                ground.Add(ms);
                plan.route.Add(ms.id);
            }

            // ── 营火岛（最后一级），岛顶 = 营火 ──
            var throne = Add(plan, new IslandSpec {
                kind = IslandKind.Throne, shape = Shape.Disc, tier = mains + 1,
                top = plan.C, radius = 30f,
                cliff = 16f, under = 45f, bump = 0.6f, flat = 18f,
                yaw = rng.R(0f, 360f), shapeSeed = rng.Int(), ruins = true, stretch = 1f,
            });
            // Applies the same sea clearance to the throne, with a 6m minimum.
            throne.under = Mathf.Max(6f, Mathf.Min(throne.under, throne.top.y - throne.cliff - (plan.seaY + 14f)));
            plan.route.Add(throne.id);

            Log.Info(Cat, $"主路线: 海滩 → {mains} 座主岛{(atTop ? "（最后一座是天顶岛）" : "")} → 王座岛（营火）");
            for (int i = 0; i < plan.route.Count; i++) {
                var n = plan.Get(plan.route[i]);
                Log.Info(Cat, $"  节点 {i}: {n.kind} 中心 {Log.V(n.top)} 半径 {n.radius:F1} 悬崖 {n.cliff:F1} 底锥 {n.under:F1}");
            }

            // Every consecutive route pair gets two ladders. The main path bulges to one random
            // side; the risky path bulges to the other side with difficulty ×1.2 and hard chance
            // ×1.45. Fork keys 100 + i and 300 + i separate their draws.
            for (int i = 0; i < plan.route.Count - 1; i++) {
                float side = rng.Sign();
                Ladder(plan, rng.Fork(100 + i), plan.Get(plan.route[i]), plan.Get(plan.route[i + 1]), i, difficulty, "主路线", side, 1.0f);
                Ladder(plan, rng.Fork(300 + i), plan.Get(plan.route[i]), plan.Get(plan.route[i + 1]), i, difficulty * 1.2f, "险路", -side, 1.45f);
            }

            // Satellites ring every main island and the throne, but not the beach.
            foreach (var s in ground.Concat(new[] { throne })) {
                bool   endpoint = s.kind == IslandKind.Throne;
                int    want = endpoint ? rng.I(12, 18) : rng.I(8, 14);
                // Attempts are capped at eight times the wanted count, so crowded hosts end with
                // fewer satellites instead of looping. n counts only accepted islands.
                for (int n = 0, tries = 0; n < want && tries < want * 8; tries++) {
                    float  a = rng.R(0f, Mathf.PI * 2f);
                    var    dir  = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a));
                    // Stepping stones sit further from the host and may rise above it; the rest
                    // hug the rim below the top.
                    bool   stepping = rng.P(endpoint ? 0.7f : 0.4f);
                    float  rad  = (stepping ? rng.R(4f, 10f) : rng.R(3f, 8f)) * Mathf.Sqrt(g.SizeScale);
                    // Throne satellites are placed 42–100m from the centre regardless of radius;
                    // the others are offset from the host's rim.
                    float  dist = endpoint ? rng.R(42f, 100f)
                                         : stepping ? s.radius + rng.R(14f, 45f) : s.radius + rad * rng.R(0.4f, 1.2f);
                    var    pos  = s.top + dir * dist + Vector3.up * (endpoint ? rng.R(-55f, 45f)
                                                                        : stepping ? rng.R(-35f, 20f) : rng.R(-24f, -3f));
                    // Rejects any point less than 8m on the spawn side of the campfire along f, so
                    // nothing is placed beyond the campfire.
                    if (Vector3.Dot(Flat(pos - plan.C), plan.f) > -8f) continue;
                    if (!plan.InsideWalls(pos, 13f)) continue;
                    // Passing the host three times exempts only the host from the overlap test.
                    if (!Clear(plan, pos, rad, s, s, s)) continue;

                    var island = new IslandSpec {
                        kind = IslandKind.Satellite, shape = rng.P(0.7f) ? Shape.Disc : Shape.Pillar,
                        tier = s.tier, top = pos, radius = rad,
                        cliff = rng.R(4f, 10f), under = rad * rng.R(1f, 2f), bump = rng.R(0.3f, 1f),
                        flat = rad * 0.3f, yaw = rng.R(0f, 360f),
                        tiltX = rng.R(-6f, 6f), tiltZ = rng.R(-6f, 6f),
                        shapeSeed = rng.Int(), stretch = rng.R(0.8f, 1.25f),
                    };
                    // Satellites keep their underside 10m above the sea, with at least 2m.
                    island.under = Mathf.Max(2f, Mathf.Min(island.under, island.top.y - island.cliff - (plan.seaY + 10f)));
                    // A 6m satellite at density 1 gets round(36 / 45) = 1 decor item. The count is
                    // capped at 5.
                    island.decor = Mathf.Clamp(Mathf.RoundToInt((rad * rad) / 45f * g.DecorDensity), 0, 5);
                    Add(plan, island); n++;
                    plan.Stat("卫星小岛", 1);
                }
            }

            // 漂浮碎岛
            {
                // Debris count scales with map size: 110 at size 1.
                int want = Mathf.RoundToInt(110f * g.SizeScale), made = 0;
                // Capped at five attempts per wanted shard; the loop stops at the first limit
                // reached.
                for (int tries = 0; tries < want * 5 && made < want; tries++) {
                    float  along = rng.F();
                    float  side  = rng.R(-100f, 100f) * Mathf.Deg2Rad;
                    // Distance from the campfire spans 45–360m before the size factor.
                    float  rad   = Mathf.Lerp(45f, 360f, Mathf.Sqrt(rng.F())) * Mathf.Sqrt(g.SizeScale);
                    // Directions fan ±100° around −f. Those past 90° fall beyond the campfire and
                    // are mostly removed by the test below.
                    var    pos   = plan.C + (-plan.f * Mathf.Cos(side) + plan.r * Mathf.Sin(side)) * rad;
                    // along spreads shard heights from 20m above the spawn to 50m above the apex,
                    // independent of distance.
                    pos.y = Mathf.Lerp(plan.S.y + 20f, plan.apexY + 50f, along);
                    // About three shards in four are small (1.5–5m); the rest are 5–11m.
                    float shard = rng.F() < 0.75f ? rng.R(1.5f, 5f) : rng.R(5f, 11f);
                    if (Vector3.Dot(Flat(pos - plan.C), plan.f) > -8f) continue;
                    if (!plan.InsideWalls(pos, 13f)) continue;
                    // Also limits the sideways offset from the campfire to 300m.
                    if (Mathf.Abs(Vector3.Dot(Flat(pos - plan.C), plan.r)) > 300f) continue;
                    // With nulls nothing is exempt, so shards test against every non-ledge island
                    // with 4m of padding.
                    if (!Clear(plan, pos, shard + 4f, null, null, null)) continue;
                    float rock = rng.F();
                    var d = new IslandSpec {
                        kind = IslandKind.Debris, shape = rock < 0.4f ? Shape.Spire : rock < 0.7f ? Shape.Disc : rock < 0.85f ? Shape.Pillar : Shape.Slab,
                        tier = 0, top = pos, radius = shard, cliff = rng.R(2f, 8f), under = shard * rng.R(0.8f, 2.2f),
                        bump = 0.4f, flat = shard * 0.3f, yaw = rng.R(0f, 360f), tiltX = rng.R(-25f, 25f), tiltZ = rng.R(-25f, 25f),
                        shapeSeed = rng.Int(), stretch = rng.R(0.7f, 1.4f),
                    };
                    // Only shards wider than 6m can carry a single decor item.
                    d.decor = shard > 6f && rng.P(0.5f) ? 1 : 0;
                    Add(plan, d); made++;
                }
                plan.Stat("漂浮碎岛", made);
            }

            // ── 藏着物资/宝藏的岛，靠在主路的一侧（需要绕一下才能拿到）──
            for (int i = 0; i < ground.Count - 1; i++) {
                // Each main except the last has a half chance of a treasure branch.
                if (!rng.P(0.5f)) continue;
                var host = ground[i];
                // The sideways part points across to the opposite side from where the host sits
                // relative to the spawn along r (Mathf.Sign gives 1 at zero), mixed with up to
                // ±0.5 of forward or backward.
                var dir  = (plan.r * -Mathf.Sign(Vector3.Dot(host.top - plan.S, plan.r)) * 0.8f + plan.f * rng.R(-0.5f, 0.5f))
                            .normalized;
                // Guards the normalize against a near-zero mix by falling back to r.
                if (dir.sqrMagnitude < 0.1f) dir = plan.r;
                // For a host of radius 40 the treasure centre lands 75–95m out.
                float dist = host.radius + rng.R(35f, 55f);   // 必须绕一下，不然就是送
                var top = host.top + dir * dist;
                top.y = host.top.y + rng.R(10f, 22f);           // 比主岛高一点，好看见
                var isle = new IslandSpec {
                    kind = IslandKind.Treasure, shape = Shape.Disc, tier = host.tier,
                    top = top, radius = rng.R(4f, 6f),
                    cliff = rng.R(5f, 8f), under = rng.R(6f, 10f), bump = 0.3f, flat = 2f,
                    yaw = rng.R(0f, 360f), shapeSeed = rng.Int(), ruins = true,
                };
                // Corridor clamping can move the treasure back toward the route after the offset.
                ClampToSegment(isle, info, plan);
                Add(plan, isle);
                plan.Stat("宝藏小岛", 1);
                // The branch ladder uses no forced bulge (only a small random sideways offset) and
                // difficulty ×1.4. Fork keys start at 500 so they stay apart from the route
                // ladders.
                Ladder(plan, rng.Fork(500 + i), host, isle, host.tier, difficulty * 1.4f, "宝藏支线", 0f);
            }

            // Runs after every island exists, so the treasure islands are present for their decor
            // and spike rolls.
            DecorateMains(plan, rng.Fork(900), ground, throne, difficulty);
            // Runs after decoration and the ladders, whose spike, shaky and drift flags filter the
            // supply spots.
            PlaceItems(plan, rng.Fork(1200), ground);

            // 整体范围
            var region = new Bounds(plan.S, Vector3.one);
            // Starts as a 1m box at the spawn and grows to include each island's top plus 4m and
            // its bottom at cliff plus under.
            foreach (var s in plan.islands) {
                region.Encapsulate(s.top + new Vector3(s.radius, 4f, s.radius));
                region.Encapsulate(s.top - new Vector3(s.radius, s.cliff + s.under, s.radius));
            }
            plan.region = region;

            Log.Info(Cat, $"生成完成: 岛屿 {plan.islands.Count} 个，藤蔓 {plan.vines.Count} 条，木桥 {plan.bridges.Count} 座，" +
                          $"毒菌 {plan.patches.Count} 处，蜘蛛 {plan.spiders.Count} 只，道具 {plan.items.Count} 个；" +
                          $"整体范围 center={Log.V(region.center)} size={Log.V(region.size)}");
            // Lists every counter that Stat accumulated during generation.
            Log.Info(Cat, "统计: " + string.Join("，", plan.stats.Select(kv => kv.Key + " " + kv.Value)));
            return plan;
        }

        // ── Plan 里常用的小工具 ─────────────────────────────────────

        private static IslandSpec Add(Plan p, IslandSpec s) { s.id = p.islands.Count; p.islands.Add(s); return s; }

        /// <summary>岛留在走廊里：横向限制在 ±260m（随尺寸缩放），除王座岛外都留在营火之前至少 15m，
        /// 除王座岛和海滩外都收进墙内。</summary>
        private static void ClampToSegment(IslandSpec s, SceneInfo info, Plan p)
        {
            // Applies the lateral, forward and wall limits in that order to a copy, then writes it
            // back once.
            var top = s.top;
            // Sideways offset of the island from the campfire along r.
            float lateral = Vector3.Dot(Flat(top - p.C), p.r);
            // The limit ranges from 156m to 416m with size.
            float maxLat  = 260f * Mathf.Clamp(p.g.SizeScale, 0.6f, 1.6f);
            // Pulls the island back to exactly ±maxLat; a lateral of 300 against a limit of 260
            // moves it 40m along −r.
            if (Mathf.Abs(lateral) > maxLat) top -= p.r * (lateral - Mathf.Sign(lateral) * maxLat);

            float along = Vector3.Dot(Flat(top - p.C), p.f);
            // Every kind except the throne is kept at least 15m on the spawn side. An island at
            // along −5 moves 10m along −f.
            if (s.kind != IslandKind.Throne && along > -15f) top -= p.f * (along + 15f);

            // Throne and shore kinds skip the wall fit.
            if (s.kind != IslandKind.Throne && s.kind != IslandKind.Shore) top = p.InWalls(top, s.radius);

            // Logs only moves longer than 1m.
            if ((top - s.top).sqrMagnitude > 1f)
                Log.Debug(Cat, $"岛 {s.kind} 被限制在第一关范围内: {Log.V(s.top)} → {Log.V(top)}");
            s.top = top;
        }

        // ════════════════════════════════════════════════════════════
        //  主路线的一级（梯子）
        // ════════════════════════════════════════════════════════════
        private static Vector3 Bez(Vector3 a, Vector3 c, Vector3 b, float t) =>
            (1f - t) * (1f - t) * a + 2f * (1f - t) * t * c + t * t * b;

        // 台阶类型 → 沿路线的相对跨度权重
        private static float W(StepKind k)
        {
            // Ladder spaces steps along its curve by these weights, so a bridge or vine gap claims
            // more than twice the arc of a normal step.
            switch (k) {
                case StepKind.VineGap: return 2.2f;
                case StepKind.BridgeGap: return 2.4f;
                case StepKind.BigDrop: return 1.6f;
                case StepKind.HardGap: return 1.5f;
                default: return 1.0f;
            }
        }

        /// <summary>
        /// Fills one route segment from A to B. It splits the height difference into lifts, pads
        /// the step count, bends a quadratic Bézier until its arc fits, then places a step island
        /// at each weighted point with helpers and hazards. It ends with an optional vine onto B.
        /// It mutates B.cliff, and marks mushrooms on earlier islands.
        /// </summary>
        private static void Ladder(Plan p, Rng rng, IslandSpec A, IslandSpec B, int tier, float D,
                                   string label, float bulgeSign = 0f, float hardScale = 1f)
        {
            var c = p.g;
            // climb is the reference for a full climb; lifts and helper thresholds are fractions
            // of it.
            float climb = c.ClimbHeight;

            var dir = Flat(B.top - A.top).normalized;
            // P sits on A's rim (0.9 of its radius) facing B, at A's top height; Q sits just
            // inside B's rim at B's height.
            var P = A.top + dir * (A.radius * 0.9f); P.y = A.top.y;
            var Q = B.top - dir * (B.radius * 0.92f); Q.y = B.top.y;

            // 贝塞尔曲线 P → ctrl → Q 的水平弧长（40 段折线近似）
            float Arc(Vector3 ctrl) {
                // Sums 40 straight horizontal pieces of the curve; the vertical change is ignored.
                float arc = 0f;
                var   prevPt = P;
                for (int j = 1; j <= 40; j++) {
                    var pt = Bez(P, ctrl, Q, j / 40f);
                    arc += Flat(pt - prevPt).magnitude;
                    prevPt = pt;
                }
                return arc;
            }

            // Horizontal distance between the two rim points; it sets the curve offset and the
            // minimum step count.
            var f2 = Flat(Q - P); float horiz = f2.magnitude;
            var perp = Vector3.Cross(Vector3.up, dir);

            // bulgeSign 非零 = 整条路线往那一侧偏（主路线与险路各偏一侧）
            var K = bulgeSign == 0f
                       ? Flat((P + Q) * 0.5f) + perp * rng.R(-.3f, .3f) * horiz
                       : Flat((P + Q) * 0.5f) + perp * bulgeSign * rng.R(0.25f, 0.5f) * horiz;

            // rise0 is B's top height minus A's.
            float rise0 = B.top.y - A.top.y;
            // Only descents of more than 3m use the downhill branch.
            bool  down0 = rise0 < -3f;
            // With NormalRatio 0.7, hardScale 1 and D 1.25, the middle factor is 1.0, so hard =
            // 0.3. The risky path's ×1.45 raises it to 0.435.
            float hard  = Mathf.Clamp01((1f - c.NormalRatio) * hardScale * Mathf.Lerp(0.85f, 1.15f, Mathf.InverseLerp(0.5f, 2f, D)));
            // Grows from 0.6 at tier 0 to 1.4 from tier 7 on, making hazards likelier later in the
            // route.
            float ttail = 0.6f + 0.8f * Mathf.Clamp01(tier / 7f);

            // ── 抬脚高度：把高差拆成一级一级 ──
            var kind = new List<StepKind>(); var lifts = new List<float>();
            float tail = 0f;
            if (!down0) {
                // 最后一级：岛顶若有墙挡着，这一级就是下一座岛的一爬/一跳
                tail = rng.P(hard) ? rng.R(0.85f, 1.0f) * climb : rng.R(0.35f * climb, 0.70f * climb);
                // B's wall is raised to at least the final climb plus 4m, so there is a face to
                // climb.
                B.cliff = Mathf.Max(B.cliff, tail + 4f);
                // Height the intermediate steps must cover, after reserving the final climb onto
                // B.
                float left = rise0 - tail;
                float acc = 0f; int guard = 0;
                // Stops within 0.3m of the target. The guard caps the loop at 200 steps.
                while (acc < left - 0.3f && guard++ < 200) {
                    StepKind k; float lift;
                    // A hard roll splits 60/40 between a near-full climb and a shorter lift over a
                    // wide gap. Bridge and vine chances grow with D.
                    if (rng.P(hard)) { if (rng.P(0.6f)) { k = StepKind.HardRise; lift = rng.R(.85f, 1.05f) * climb; } else { k = StepKind.HardGap; lift = rng.R(.30f * climb, .70f * climb); } }
                    else if (c.Bridges && rng.P(0.07f * D)) { k = StepKind.BridgeGap; lift = rng.R(0f, .8f); }
                    else if (rng.P(0.06f * D)) { k = StepKind.VineGap; lift = rng.R(.2f * climb, .6f * climb); }
                    else { k = StepKind.Normal; lift = rng.R(.35f * climb, .70f * climb); }
                    // Trims the last lift so the total never exceeds left.
                    if (acc + lift > left) lift = left - acc;
                    // A remainder under 1m merges into the previous lift when the sum stays within
                    // 1.05 × climb; for example, 2.0 + 0.6 with climb 4. The loop then ends.
                    // Bridge steps never merge.
                    if (lift < 1f && kind.Count > 0 && k != StepKind.BridgeGap && lifts[lifts.Count - 1] + lift <= 1.05f * climb) {
                        lifts[lifts.Count - 1] += lift; acc += lift; break;        // 太矮就合并进上一级
                    }
                    kind.Add(k); lifts.Add(lift); acc += lift;
                }
                // If nothing was generated but height remains, a single normal step covers it.
                if (kind.Count == 0 && left > .3f) { kind.Add(StepKind.Normal); lifts.Add(left); }
            } else {
                // 下行
                float drop = -rise0 - rng.R(2f, 4f); float acc = 0f; int guard = 0;
                // The descent target stops 2–4m short of B, leaving the final drop to the end
                // section.
                while (acc < drop - 0.5f && guard++ < 200) {
                    bool big = rng.P(0.5f);
                    // Half the drops are big, 8–16m. A big drop trimmed below 6m is recorded as a
                    // plain Drop.
                    float d = big ? rng.R(8f, 16f) : rng.R(2f, 4.5f);
                    if (acc + d > drop) d = drop - acc;
                    kind.Add(big && d > 6f ? StepKind.BigDrop : StepKind.Drop);
                    lifts.Add(-d); acc += d;
                }
            }

            // ── 台阶太少就插歇脚平台（每 11m 水平至少一级） ──
            int minSteps = Mathf.CeilToInt(horiz / 11f) - 1;
            int guard2 = 0;
            // Requires ceil(horiz / 11) − 1 steps; 60m needs 5. Padded steps go in at random
            // positions with tiny lifts, which add slightly to the total height.
            while (kind.Count < minSteps && guard2++ < 100) {
                int at = rng.I(0, kind.Count + 1);
                kind.Insert(at, down0 ? StepKind.Drop : StepKind.Normal);
                lifts.Insert(at, down0 ? -rng.R(0f, 1.5f) : rng.R(0f, .4f));
                p.Stat("歇脚平台", 1);
            }

            // Starts at 1 so a final weighted slot remains between the last step and Q.
            float effective = 1f; foreach (var k in kind) effective += W(k);
            // Each weight unit needs 7m of arc; five normal steps need 6 × 7 = 42m.
            float minimal = effective * 7f;

            // 弧长不够放下这些台阶时，把控制点往侧面推，直到够长。
            float arcLen = Arc(K);
            if (arcLen < minimal) {
                // Keeps the current bulge side, or the forced side. Otherwise, when perp runs
                // mostly along f, it bends toward −f, away from the campfire.
                float perpSign = Vector3.Dot(K - Flat((P + Q) * 0.5f), perp) >= 0f ? 1f : -1f;
                if (bulgeSign != 0f) perpSign = bulgeSign;
                else if (Mathf.Abs(Vector3.Dot(perp, p.f)) > .2f) perpSign = Vector3.Dot(perp, p.f) > 0f ? -1f : 1f;
                // Starts the sideways offset at 30% of horiz (at least 4m) and grows it 15% per
                // pass, for up to 60 passes, until the arc is long enough.
                float rad = Mathf.Max(horiz * 0.3f, 4f);
                int g2 = 0;
                while (arcLen < minimal && g2++ < 60) {
                    rad *= 1.15f;
                    K = Flat((P + Q) * 0.5f) + perp * perpSign * rad; arcLen = Arc(K);
                }
                p.Stat("路径加弯", 1);
                Log.Debug(Cat, $"{label} 第 {tier} 段太短（水平 {horiz:F0}m，需要 {minimal:F0}m），把路线弯成弧形，弧长 {arcLen:F0}m，侧偏 {rad:F0}m");
            }

            Log.Debug(Cat, $"{label} 第 {tier} 段: {A.kind}#{A.id} → {B.kind}#{B.id} 水平 {horiz:F0}m 高差 {rise0:F0}m，台阶 {kind.Count} 个，最后一爬 {tail:F1}m");

            // ── 沿路线放台阶岛 ──
            var prevPos = P; float prevW = 0f; float prevTop = A.top.y; var prev = A; float passed = 0f;
            // Each step takes its position, size, height, helpers and hazards from the running
            // state of the step before it.
            for (int si = 0; si < kind.Count; si++) {
                var k = kind[si];
                passed += W(k);
                // passed / effective is the Bézier parameter, not an arc fraction. Weights 1, 2.2,
                // 1 with effective 5.2 give t ≈ 0.19, 0.62, 0.81.
                var here = Bez(P, K, Q, passed / effective);
                var f = Flat(here - prevPos); float gap = f.magnitude;

                // ── 半径（水平面上的直径） ──
                float wantDepth;
                // wantDepth is the empty horizontal gap wanted before this step. HardRise keeps it
                // tiny because the difficulty is vertical.
                switch (k) {
                    case StepKind.HardGap: wantDepth = rng.R(3.2f, 5f); break;
                    case StepKind.BridgeGap: wantDepth = rng.R(8f, 13f); break;
                    case StepKind.VineGap: wantDepth = rng.R(8f, 14f); break;
                    case StepKind.BigDrop: wantDepth = rng.R(5f, 9f); break;
                    case StepKind.HardRise: wantDepth = rng.R(0.3f, 1.2f); break;
                    default: wantDepth = rng.R(0.5f, 2f) * Mathf.Sqrt(D); break;
                }
                // Fills the gap minus wantDepth minus the previous radius, clamped to
                // 1.6..min(6.5, 0.62 × gap). With gap 12, want 1 and prevW 3 the result is 6.5.
                float radius = Mathf.Clamp(gap - wantDepth - prevW, 1.6f, Mathf.Max(1.6f, Mathf.Min(6.5f, gap * 0.62f)));

                // ── 高度 ──
                float top = prevTop + lifts[si];
                // Heights accumulate from A's top through every lift.
                here.y = top;
                // The unmodified lift, used later for wall height and ledge placement.
                float wantLift = lifts[si];

                // 台阶留在营火之前（通往王座岛的一段最多越过 5m）
                var alongS = Vector3.Dot(Flat(here - p.C), p.f);
                // Ordinary steps stay 8m on the spawn side of the campfire. Steps leading to the
                // throne may pass it by up to 5m.
                if (alongS > -8f && B.kind != IslandKind.Throne) here -= p.f * (alongS + 8f);
                else if (alongS > 5f) here -= p.f * (alongS - 5f);
                // The 6.5m margin matches the largest radius allowed above.
                here = p.InWalls(here, 6.5f);

                // ── 避让：别和路上已有的岛撞在一起 ──
                var up = Vector3.up;
                // Sideways axis relative to the actual step direction, used for dodge offsets.
                var dirK = Flat(here - prevPos);
                var ahead = dirK.sqrMagnitude > .01f ? dirK.normalized : dir;
                var side = Vector3.Cross(up, ahead);
                var pos = here;
                // Tests overlap while ignoring both ends of the segment and the previous step.
                bool tightSpot = Clear(p, here, radius, A, B, prev);
                if (!tightSpot) {
                    // Tries alternating side offsets out to 22m and takes the first clear spot
                    // inside the walls. If none works, the original spot stays and is counted as
                    // unresolved.
                    foreach (float off in new[] { 3f, -3f, 6f, -6f, 9f, -9f, 13f, -13f, 17f, -17f, 22f, -22f }) {
                        var cand = here + side * off;
                        if (!p.InsideWalls(cand, radius)) continue;
                        if (!Clear(p, cand, radius, A, B, prev)) continue;
                        pos = cand; tightSpot = true; break;
                    }
                    p.Stat(tightSpot ? "避让其他台阶" : "无法完全避让", 1);
                }
                here = pos;

                // Recomputed because dodging may have moved the step.
                gap = Flat(here - prevPos).magnitude;
                // left2 is the empty horizontal gap between the previous rim and this rim.
                float left2 = gap - prevW - radius;
                // When the rims nearly touch, the radius shrinks to leave 0.3m, but not below 1.6.
                // HardRise is exempt.
                if (left2 < 0.3f && k != StepKind.HardRise) { radius = Mathf.Max(1.6f, gap - prevW - 0.3f); left2 = gap - prevW - radius; }
                // Bridges and vines need at least 5m of open gap; otherwise the step becomes a
                // normal one.
                if (k == StepKind.BridgeGap || k == StepKind.VineGap) { if (left2 < 5f) k = StepKind.Normal; }
                // A normal step left with more than 3m of gap becomes a far jump, so it gets a
                // hard-step helper roll below.
                if (k == StepKind.Normal && left2 > 3f) { k = StepKind.HardGap; p.Stat("自动变成远跳", 1); }

                // prev links each step to the island it is reached from.
                var cur = new IslandSpec {
                    kind = IslandKind.Step, step = k, tier = tier,
                    top = here, radius = radius, yaw = rng.R(0f, 360f), shapeSeed = rng.Int(),
                    bump = rng.R(0.1f, 0.5f), flat = radius * 0.4f, stretch = rng.R(0.8f, 1.25f), prev = prev.id,
                };
                var rock = rng.F();
                // Roughly 45% pillars, 30% discs, 15% slabs and 10% spires.
                cur.shape = rock < 0.45f ? Shape.Pillar : rock < 0.75f ? Shape.Disc : rock < 0.9f ? Shape.Slab : Shape.Spire;

                // ── 悬崖/底部 ──
                float rise = Mathf.Max(wantLift, 0);
                // The wall is at least the lift plus 3–8m, so the face covers the whole climb.
                float cliffH = rise + rng.R(3f, 8f);
                // Pillars get the tallest walls, slabs short tilted walls, and spires a minimum
                // radius of 2m.
                switch (cur.shape) {
                case Shape.Pillar:
                    cur.cliff = cliffH + rng.R(2f, 8f); cur.under = rng.R(2f, 5f) + radius * 0.6f; break;
                case Shape.Disc:
                    cur.cliff = Mathf.Max(cliffH, rng.R(2f, 4f)); cur.under = rng.R(3f, 7f) + radius; break;
                case Shape.Slab:
                    cur.cliff = Mathf.Max(cliffH * 0.7f, 1.5f); cur.under = rng.R(2f, 4f);
                    cur.tiltX = rng.R(-16f, 16f); cur.tiltZ = rng.R(-16f, 16f); break;
                default:
                    cur.cliff = cliffH + rng.R(1f, 5f); cur.under = rng.R(4f, 9f); cur.flat = radius * 0.6f; cur.radius = Mathf.Max(radius, 2f); break;
                }
                // Keeps the underside 6m above the sea, with at least 1.5m.
                cur.under = Mathf.Max(1.5f, Mathf.Min(cur.under, cur.top.y - cur.cliff - (p.seaY + 6f)));
                Add(p, cur);
                p.Stat("台阶", 1);
                p.Stat($"台阶·{k}", 1);
                if (rise > 0.5f) {
                    p.Stat("上升台阶", 1);
                    if (rise <= 0.7f * climb) p.Stat("上升·轻松(≤70%体力)", 1);
                    else if (rise > climb) p.Stat("上升·超过满体力", 1);
                }
                // Flags steps that need more than 80% of a full climb.
                if (rise > 0.8f * climb)
                    Log.Info(Cat, $"高台阶: {label} 第 {tier} 段 岛 #{cur.id}（{k}）要往上爬 {rise:F1}m，岛顶高度 {cur.top.y:F0}m，位置 {Log.V(cur.top)}");

                // ── 辅助物：藤蔓 / 蘑菇 / 中途小平台 / 木桥 ──
                var dirAhead = Flat(here - prevPos); var ahead2 = dirAhead.normalized; if (ahead2.sqrMagnitude < .5f) ahead2 = dir;
                // Helper anchors: a1 on the previous island near its rim, 0.7m above its top; a2
                // on this step's near side, 0.5m above.
                var a1 = prevPos + ahead2 * (prevW * 0.8f); a1.y = prevTop + 0.7f;
                var a2 = here - ahead2 * (radius * 0.8f); a2.y = top + 0.5f;
                switch (k) {
                case StepKind.HardRise:
                case StepKind.HardGap: {
                    // One roll picks a single helper. HardRise: below 0.35 a vine, below 0.6 a
                    // mushroom if allowed, below 0.75 a ledge, else none. HardGap: below 0.5 a
                    // vine, below 0.65 a mushroom, else none.
                    float roll = rng.F();
                    // The mushroom goes on the previous island, so it must not be the shore, must
                    // not already have one, and the gap must be at most 4.5m.
                    bool  canMush = c.Mushrooms && prev.kind != IslandKind.Shore && left2 <= 4.5f && !prev.mushroom;
                    if (roll < (k == StepKind.HardRise ? 0.35f : 0.5f)) {
                        AddVine(p, rng, a1, a2, "难点藤蔓", D * 0.9f);
                        cur.helper = "藤蔓";
                    } else if (canMush && roll < (k == StepKind.HardRise ? 0.6f : 0.65f)) {
                        prev.mushroom = true; prev.mushroomDir = ahead2; cur.helper = "蘑菇";
                        p.Stat("弹跳蘑菇", 1);
                    } else if (k == StepKind.HardRise && roll < 0.75f) {
                        // 一块小平台当「中途站」，别的都不要
                        var mp = prevPos + ahead2 * (prevW + left2 * 0.5f);
                        // The ledge sits halfway across the gap at half the lift. Clear ignores
                        // ledges, so later islands may crowd it.
                        mp.y = prevTop + wantLift * 0.5f;
                        Add(p, new IslandSpec {
                            kind = IslandKind.Ledge, shape = Shape.Slab, tier = tier,
                            top = mp, radius = rng.R(1.1f, 1.5f), cliff = .8f, under = 1.2f, bump = .05f, flat = 1f,
                            shapeSeed = rng.Int(), yaw = rng.R(0f, 360f),
                        });
                        cur.helper = "中途小平台";
                        p.Stat("中途小平台", 1);
                    } else {
                        cur.helper = "无（靠技巧/道具/队友）";
                        p.Stat("无辅助难点", 1);
                    }
                } break;
                case StepKind.BridgeGap:
                    // Deck ends sit just below the anchors. The break chance reaches 1 at D ≈
                    // 1.67.
                    p.bridges.Add(new BridgeSpec { id = p.bridges.Count, a = a1 + Vector3.down * 0.65f, b = a2 + Vector3.down * 0.45f, width = rng.R(1.4f, 2f), breakChance = Mathf.Clamp01(0.6f * D) });
                    cur.helper = "木桥"; p.Stat("木桥", 1);
                    break;
                case StepKind.VineGap:
                    AddVine(p, rng, a1, a2, "长藤蔓", D); cur.helper = "长藤蔓";
                    break;
                case StepKind.BigDrop:
                    AddVine(p, rng, a1, a2, "下降藤蔓", D * 0.5f); cur.helper = "下降藤蔓";
                    break;
                }

                // ── 难点没给辅助时，如果这一级实在太远，补一条藤蔓（不让路线变成死局） ──
                if (string.IsNullOrEmpty(cur.helper) || cur.helper.StartsWith("无")) {
                    // Any step left without a helper gets a vine once its gap exceeds 5.5m uphill
                    // or 4m downhill.
                    if (left2 > (down0 ? 4f : 5.5f)) {
                        AddVine(p, rng, a1, a2, "补救藤蔓", D * 0.5f);
                        cur.helper = "补救藤蔓"; p.Stat("补救藤蔓", 1);
                    }
                }

                // ── 常见障碍物：会抖的石头 / 漂移 / 滑溜 / 尖刺 / 荆棘 / 毒菌 ──
                if (k == StepKind.Normal || k == StepKind.Drop) {
                    // Only normal and drop steps get hazards. Shaky and drift exclude each other,
                    // and spikes skip shaky steps and need a radius of at least 2.4m.
                    if (c.ShakyRocks && rng.P(0.11f * D * ttail)) { cur.shaky = true; p.Stat("会抖的石头", 1); }
                    else if (c.Drift && rng.P(0.09f * D * ttail)) { cur.drift = true; cur.driftAmp = rng.R(0.8f, 1.6f); cur.driftPeriod = rng.R(8f, 13f); cur.driftPhase = rng.F(); p.Stat("漂移小岛", 1); }
                    if (c.Slippery && rng.P(0.14f * D * ttail))     { cur.slippery = true; p.Stat("滑溜岩壁", 1); }
                    if (c.Spikes && cur.radius >= 2.4f && !cur.shaky && rng.P(0.08f * D * ttail)) { cur.spike = true; p.Stat("尖刺陷阱", 1); }
                    else if (c.Poison && !cur.shaky && rng.P(0.06f * D))         { cur.thorns = true; p.Stat("荆棘", 1); }
                    // The patch angle faces back toward the previous step, where the climb
                    // happens, and its depth stays within the risen wall.
                    if (c.Poison && rise > 2f && rng.P(0.12f * D * ttail)) {
                        p.patches.Add(new PatchSpec { id = p.patches.Count, island = cur.id, angle = Mathf.Atan2(-ahead2.x, -ahead2.z) * Mathf.Rad2Deg + rng.R(-25f, 25f), depth = rng.R(0.8f, Mathf.Max(1f, rise - 0.5f)), size = rng.R(1.2f, 2.2f) });
                        p.Stat("毒菌(台阶)", 1);
                    }
                }

                // ── 小装饰 ──
                if (rng.P(0.3f * c.DecorDensity) && cur.radius >= 3f && !cur.spike) cur.decor = 1;

                // Hands this step's position, radius, height and island to the next iteration.
                prevPos = here; prevW = radius; prevTop = top; prev = cur;
            }

            // ── 收尾：通向下一座岛 ──
            var f3 = Flat(Q - prevPos); var last = f3.normalized; if (last.sqrMagnitude < .5f) last = dir;
            // Open gap from the last step's rim to Q.
            var f4 = Flat(Q - prevPos); var gap2 = f4.magnitude - prevW;
            // A downhill end gets a vine when the last step is more than 6m above B or the gap
            // exceeds 4m.
            if (down0) {
                var d1 = prevPos + last * prevW * 0.8f; d1.y = prevTop + 0.7f;
                var d2 = Q - last * 1.5f; d2.y = B.top.y + 0.6f;
                if (prevTop - B.top.y > 6f || gap2 > 4f) AddVine(p, rng, d1, d2, "下降藤蔓", D * 0.5f);
            } else {
                // Uphill, a remaining wall taller than one full climb gets a vine; otherwise only
                // a gap over 4.5m does.
                if (B.top.y - prevTop > 1.0f * climb) {
                    var d1 = prevPos + last * prevW * 0.8f; d1.y = prevTop + 0.7f;
                    var d2 = Q + last * 0.5f; d2.y = B.top.y + 0.6f;
                    AddVine(p, rng, d1, d2, "登岛藤蔓(墙太高)", D * 0.4f);
                    p.Stat("登岛藤蔓·墙太高", 1);
                    Log.Info(Cat, $"高台阶: {label} 第 {tier} 段 登上 {B.kind}#{B.id} 要爬 {B.top.y - prevTop:F1}m，超过满体力，加了一条藤蔓");
                } else if (gap2 > 4.5f) {
                    var d1 = prevPos + last * prevW * 0.8f; d1.y = prevTop + 0.7f;
                    var d2 = Q + last * 0.5f; d2.y = B.top.y + 0.6f;
                    AddVine(p, rng, d1, d2, "登岛藤蔓", D * 0.6f);
                    p.Stat("登岛藤蔓", 1);
                }
            }
        }

        /// <summary>
        /// Returns false when any island overlaps both horizontally (radii plus 1.5m) and
        /// vertically. The other island's band runs from its top + 3 down to its top − cliff − half
        /// of under; the candidate's band runs from 6m below to 3m above its top.
        /// </summary>
        private static bool Clear(Plan p, Vector3 c, float r, IslandSpec a, IslandSpec b, IslandSpec prev)
        {
            // 和已有的岛（两端、上一级和中途小平台除外）在水平和高度上都不重叠才算空
            foreach (var isl in p.islands) {
                // Both segment ends, the previous step and every ledge are exempt; with null
                // arguments only ledges are exempt.
                if (isl == a || isl == b || isl == prev || isl.kind == IslandKind.Ledge) continue;
                var other = isl.top;
                if (new Vector2(c.x - other.x, c.z - other.z).magnitude > r + isl.radius + 1.5f) continue;
                float a1 = other.y - isl.cliff - isl.under * 0.5f, a2 = other.y + 3f;
                float b1 = c.y - 6f, b2 = c.y + 3f;
                // An island with top 50, cliff 10 and under 20 spans 30..53; a candidate at 58
                // spans 52..61, so they overlap.
                if (b2 > a1 && a2 > b1) return false;
            }
            return true;
        }

        // ════════════════════════════════════════════════════════════
        //  藤蔓
        // ════════════════════════════════════════════════════════════

        private static void AddVine(Plan p, Rng rng, Vector3 a, Vector3 b, string note, float rotScale)
        {
            float len   = (b - a).magnitude;
            float horiz = Flat(b - a).magnitude;
            // 很陡（几乎直上直下）的藤蔓只稍微垂一点
            float slack = Mathf.Abs(b.y - a.y) / Mathf.Max(1f, horiz) > 1.2f ? -0.3f : -rng.R(0.6f, 2.4f) * Mathf.Clamp01(len / 12f);
            // Rot needs RotVines on, and then occurs with chance 0.38 × rotScale, capped at 1.
            var v = new VineSpec {
                id = p.vines.Count, from = a, to = b,
                hang = slack, note = note,
                rot = p.g.RotVines && rng.P(Mathf.Clamp01(0.38f * rotScale)), rotTime = rng.R(5f, 8f),
            };
            p.vines.Add(v);
            p.Stat(v.rot ? "腐朽藤蔓" : "普通藤蔓", 1);
        }

        // ════════════════════════════════════════════════════════════
        //  岛上的装饰（主岛、宝藏岛）
        // ════════════════════════════════════════════════════════════

        private static void DecorateMains(Plan p, Rng rng, List<IslandSpec> mains, IslandSpec throne, float D)
        {
            var c = p.g;
            int n = mains.Count;
            foreach (var m in mains) {
                // Mains carry tiers 1..n, so t reaches 1 on the last main.
                float t = (float)m.tier / Mathf.Max(1, n);
                // A radius-30 main at density 1 gets round(900 / 90) = 10 decor items, capped at
                // 18.
                m.decor = Mathf.Clamp(Mathf.RoundToInt((m.radius * m.radius) / 90f * c.DecorDensity), 0, 18);
                if (c.Poison && rng.P(0.35f + 0.3f * t)) { m.spores = true; p.Stat("孢子", 1); }
                if (c.Slippery && m.tier >= 2 && rng.P(0.2f * D)) { m.slippery = true; p.Stat("滑溜悬崖", 1); }

                if (c.Poison && m.tier >= 1) {
                    // Clump count is drawn, scaled by D and rounded; tier / 2 is integer division.
                    int clumps = Mathf.RoundToInt(rng.I(0, 3 + m.tier / 2) * D);
                    // Patches face back toward the previous route island, where players arrive.
                    var prevSeg = p.route.IndexOf(m.id); var prev = prevSeg > 0 ? p.Get(p.route[prevSeg - 1]).top : p.S;
                    var toward = Flat(prev - m.top).normalized;
                    float a0 = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
                    for (int k = 0; k < clumps; k++) {
                        p.patches.Add(new PatchSpec {
                            id = p.patches.Count, island = m.id,
                            angle = a0 + rng.R(-45f, 45f), depth = rng.R(2f, m.cliff - 1.5f), size = rng.R(1.5f, 3f),
                        });
                        p.Stat("毒菌(主岛)", 1);
                    }
                }
                if (c.Spiders && m.tier >= 2 && rng.P(0.45f * D)) {
                    // 蜘蛛放在「来路」那一侧的岛边，等你经过。
                    int prevSeg = p.route.IndexOf(m.id);
                    if (prevSeg > 0) {
                        var prevTop = p.Get(p.route[prevSeg - 1]).top;
                        var toward = Flat(prevTop - m.top).normalized;
                        var edge = m.top + toward * m.radius * 0.95f;
                        p.spiders.Add(new SpiderSpec { id = p.spiders.Count, island = m.id, edge = edge, outward = toward });
                        p.Stat("蜘蛛", 1);
                    }
                }
                // Mushrooms on mains launch sideways along ±r.
                if (c.Mushrooms && rng.P(0.4f)) { m.mushroom = true; m.mushroomDir = rng.Sign() > 0f ? p.r : -p.r; p.Stat("弹跳蘑菇", 1); }
            }
            throne.decor = Mathf.RoundToInt(6f * c.DecorDensity);
            // Every treasure island gets 2 decor items and may get spikes. Spiked treasure islands
            // still receive supplies.
            foreach (var isl in p.islands)
                if (isl.kind == IslandKind.Treasure) { isl.decor = 2; if (c.Spikes && rng.P(0.5f * D)) isl.spike = true; }
        }

        // ════════════════════════════════════════════════════════════
        //  可拾取的东西
        // ════════════════════════════════════════════════════════════

        private static void PlaceItems(Plan p, Rng rng, List<IslandSpec> mains)
        {
            var c = p.g;

            // Hives go on mains of tier 2 or higher and on treasure islands. Each pick is removed,
            // so no island gets two.
            if (c.Bees && c.BeehiveCount > 0) {
                var spots = mains.Where(m => m.tier >= 2).ToList();
                spots.AddRange(p.islands.Where(s => s.kind == IslandKind.Treasure));
                for (int i = 0; i < c.BeehiveCount && spots.Count > 0; i++) {
                    var isl = spots[rng.I(0, spots.Count)]; spots.Remove(isl);
                    float a = rng.R(0f, Mathf.PI * 2f);
                    // Hives sit 35–65% of the radius from the centre, 1.5m above the top.
                    var pos = isl.top + new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)) * isl.radius * rng.R(0.35f, 0.65f) + Vector3.up * 1.5f;
                    p.items.Add(new ItemSpec { role = "beehive", pos = pos, island = isl.id });
                }
            }

            // 补给：每 5 个里前 2 个放在宝藏岛上，其余放在平整的台阶上。
            if (c.Supplies && c.SupplyCount > 0) {
                var treasure = p.islands.Where(s => s.kind == IslandKind.Treasure).ToList();
                // Supplies avoid steps narrower than 2.2m and any spiked, shaky or drifting step.
                var staple   = p.islands.Where(s => s.kind == IslandKind.Step
                                                 && s.radius >= 2.2f && !s.spike && !s.shaky && !s.drift).ToList();
                for (int i = 0; i < c.SupplyCount; i++) {
                    IslandSpec isl;
                    // Indices 0, 1, 5, 6, … go to treasure islands in rotation. If no staple step
                    // exists, the loop ends, skipping any later treasure slots as well.
                    if (treasure.Count > 0 && i % 5 < 2) isl = treasure[i % treasure.Count];
                    else { if (staple.Count == 0) break; isl = staple[rng.I(0, staple.Count)]; }    // 没有可用台阶就停
                    float pick = rng.F();
                    // Roughly 35% pitons, 35% ropes, 15% vine shooters and 15% rope shooters.
                    string role = pick < 0.35f ? "piton" : pick < 0.7f ? "rope" : pick < 0.85f ? "vineshooter" : "ropeshooter";
                    float a = rng.R(0f, Mathf.PI * 2f);
                    // Supplies land within 45% of the radius from the centre, 1.2m above the top.
                    var pos = isl.top + new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)) * isl.radius * rng.R(0f, 0.45f) + Vector3.up * 1.2f;
                    p.items.Add(new ItemSpec { role = role, pos = pos, island = isl.id });
                    p.Stat($"补给·{role}", 1);
                }
            }
        }
    }
}
