/*
 * Turns a seed, generator settings and scene facts into a Plan in one pass. Make lays out the
 * shore, a spiral of main islands rising towards the camp, the throne at the camp and an optional
 * apex. It then threads two Ladder step paths along each route leg, adds side routes, themed
 * features, satellites, debris and treasures, and finishes with decoration, giants, items and
 * mobs. Add makes every island's id its index in p.islands, and each later placement tests against
 * what is already there through Clear, MotionClear and Reach. The order of stages matters: themes
 * must exist before ladders read them, AnchorCheck and ResolveOverlaps run only once all vines and
 * islands exist, and mobs and items come last so they can avoid moving or shaky islands.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SkyfallIsles
{
    public static class Layout
    {
        /// <summary>
        /// Log category passed to every Log call in this class.
        /// </summary>
        const string Cat = "布局";

        /// <summary>
        /// Drops height so distances and headings are horizontal; most tests here compare
        /// horizontal distance and height separately.
        /// </summary>
        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        // ---------- 布局 ----------

        public static Plan Make(int seed, GenSettings g, SceneInfo info)
        {
            // Builds the whole plan from one seed. Every later random draw comes from this
            // generator or from a Fork of it taken at a fixed point in the sequence.
            var rng = new Rng(seed);
            var p = new Plan
            {
                seed = seed,
                g = g,
                seaY = info.seaY,
                S = new Vector3(info.spawnCenter.x, info.spawnGroundY, info.spawnCenter.z),
                C = new Vector3(info.campPos.x, info.campGroundY, info.campPos.z),
            };
            // Forward is the horizontal direction from spawn to camp; every "stay behind the camp"
            // test projects onto it.
            p.f = Flat(p.C - p.S).normalized;
            // When spawn and camp share x and z, the normalised vector is zero, so forward falls
            // back to world forward.
            if (p.f.sqrMagnitude < 0.5f) p.f = Vector3.forward;
            // Cross of up with forward points to the right of forward in Unity's left-handed axes.
            p.r = Vector3.Cross(Vector3.up, p.f).normalized; // 右向
            p.minX = info.edgeMinX;
            p.maxX = info.edgeMaxX;

            // ---- 高度预算 ----
            float totalClimb = p.C.y - p.S.y;
            // Difficulty is floored at 0.3 so the probabilities scaled by it never drop to zero.
            float D = Mathf.Max(0.3f, g.Difficulty);
            if (totalClimb < 40f)
                Log.Warn(Cat, $"营火只比出生点高 {totalClimb:F0}m，地图会很矮");
            // Overshoot is the extra height of the apex as a share of the climb, clamped to 0..0.6
            // and scaled by a clamped size. Example: Overshoot 0.25, SizeScale 1 and a 200 m climb
            // give an apex 50 m above the camp; the rise is capped at 180 m.
            float overshoot = Mathf.Clamp(g.Overshoot, 0f, 0.6f) * Mathf.Clamp(g.SizeScale, 0.6f, 1.6f);
            // A share at or below 2% means no apex, and apexY then equals the camp height.
            bool hasApex = overshoot > 0.02f;
            p.apexY = hasApex ? p.C.y + Mathf.Min(overshoot * Mathf.Max(totalClimb, 60f), 180f) : p.C.y;
            Log.Info(Cat, $"种子 {seed}，起点 {Log.V(p.S)}，营火 {Log.V(p.C)}，前进方向 {Log.V(p.f)}，营火高差 {totalClimb:F1}m，天顶岛高度 {p.apexY:F1}（冲顶 {overshoot * 100f:F0}%）");

            // ---- 海滩 ----
            var shore = Add(p, new IslandSpec
            {
                kind = IslandKind.Shore,
                shape = Shape.Beach,
                tier = 0,
                top = p.S,
                radius = 46f,
                cliff = Mathf.Max(4f, p.S.y - (p.seaY - 9f)),
                under = 0f,
                bump = 0.15f,
                flat = 46f,
                shapeSeed = rng.Int(),
            });
            // The shore, whose wall reaches at least 9 m below sea level and is never under 4 m,
            // is always route index 0 and tier 0.
            p.route.Add(shore.id);

            // ---- 主岛螺旋 ----
            int N = Mathf.Clamp(Mathf.RoundToInt(6f * g.SizeScale), 3, 10);
            // N is six main islands at SizeScale 1, clamped to 3..10. The last main sits one
            // (N+1)th of the climb below the camp, so with a 210 m climb and N 6 it is 30 m lower.
            float lastMainY = p.C.y - totalClimb / (N + 1f);
            // Each row is an angle in degrees and a radius around the camp, with angle 0 straight
            // behind the camp towards spawn. The radius shrinks from 300 to 110, so tiers wind
            // inwards as they rise.
            float[,] spiral =
            {
                { 18f, 300f }, { 62f, 235f }, { 95f, 185f }, { 35f, 145f }, { -35f, 130f }, { -95f, 110f }
            };
            // Random ±1 that mirrors the whole spiral to the left or right of the forward line.
            float mirror = rng.Sign();
            // Size enters the spiral radius only weakly: SizeScale 1.6 gives about 1.15.
            float sizeK = Mathf.Pow(Mathf.Clamp(g.SizeScale, 0.6f, 1.6f), 0.3f);
            float halfWidth = Mathf.Min(p.C.x - p.minX, p.maxX - p.C.x);
            // Squeezes the spiral sideways to fit the narrower half of the corridor. Example:
            // half-width 200 m at sizeK 1 gives (200 - 60) / 235 ≈ 0.6, clamped to 0.3..1.
            float squeeze = Mathf.Clamp((halfWidth - 60f) / (235f * sizeK), 0.3f, 1f);
            Log.Info(Cat, $"走廊半宽 {halfWidth:F0}m（营火到较近一侧的墙），螺旋横向压缩到 {squeeze * 100f:F0}%");

            // Point on the spiral at the camp's height; callers replace the y.
            Vector3 SpiralPoint(float phiDeg, float rad)
            {
                float a = phiDeg * Mathf.Deg2Rad;
                return p.C + (-p.f * Mathf.Cos(a) * rad + p.r * mirror * Mathf.Sin(a) * rad * squeeze);
            }

            // 海滩(0) → 按 kit 切换的 N 座主岛 → 王座(N+1)。
            var mains = new List<IslandSpec>();
            p.nMains = N;
            // One kit name per scene kit, in order; KitNameOfTier maps tiers onto these.
            p.kitNames = info.kits.Select(k => k.name).ToList();

            for (int t = 1; t <= N; t++)
            {
                // w runs from 1/N to 1 and sets the height share. seg spreads tiers over the
                // table's 0..5 span, and k stops at 4 so k + 1 is a valid row. Example: N 6, t 4
                // gives seg 3, k 3 and frac 0, so angle 35 and radius 145; t 6 gives k 4 and frac
                // 1, the last row.
                float w = (float)t / N;
                float seg = N == 1 ? 0f : (float)(t - 1) / (N - 1) * 5f;
                int k = Mathf.Min(4, Mathf.FloorToInt(seg));
                float frac = seg - k;
                float phi = Mathf.Lerp(spiral[k, 0], spiral[k + 1, 0], frac) + rng.R(-6f, 6f);
                float rad = Mathf.Lerp(spiral[k, 1], spiral[k + 1, 1], frac) * sizeK * rng.R(0.93f, 1.07f);
                Vector3 pos = SpiralPoint(phi, rad);
                // The 0.92 power lifts the low tiers slightly; the top tier lands on lastMainY ± 6
                // m.
                pos.y = p.S.y + (lastMainY - p.S.y) * Mathf.Pow(w, 0.92f) + rng.R(-6f, 6f);
                // Islands shrink from about 48 m radius at the first tier to 26 m at the last.
                float radius = Mathf.Lerp(48f, 26f, w) * rng.R(0.85f, 1.15f);
                var main = new IslandSpec
                {
                    kind = IslandKind.Main,
                    shape = Shape.Disc,
                    tier = t,
                    top = pos,
                    radius = radius,
                    cliff = rng.R(10f, 16f),
                    under = radius * rng.R(1f, 1.6f),
                    bump = rng.R(0.8f, 1.8f),
                    flat = radius * 0.3f,
                    yaw = rng.R(0f, 360f),
                    tiltX = rng.R(-3f, 3f),
                    tiltZ = rng.R(-3f, 3f),
                    shapeSeed = rng.Int(),
                    stretch = rng.R(0.85f, 1.2f),
                };
                var before = mains.Count > 0 ? mains[mains.Count - 1] : shore;
                // Keeps at least 35 m of air between the rims of consecutive islands. The push is
                // the shortfall plus 5 m, along the existing offset or to the right when the
                // centres coincide. Example: radii 48 and 40 give 123 m; a 100 m offset is pushed
                // 28 m. ClampToSegment runs after this and may move the island again.
                float minGap = before.radius + main.radius + 35f;
                Vector3 off = Flat(main.top - before.top);
                if (off.magnitude < minGap)
                {
                    main.top += (off.sqrMagnitude > 0.01f ? off.normalized : p.r) * (minGap - off.magnitude + 5f);
                    Log.Debug(Cat, $"主岛 {t} 离上一座太近，向侧面推开 {minGap - off.magnitude + 5f:F0}m");
                }
                ClampToSegment(main, info, p);
                // Caps the cone so its bottom stays at least 14 m above sea, but never below 4 m.
                main.under = Mathf.Max(4f, Mathf.Min(main.under, main.top.y - main.cliff - (p.seaY + 14f)));
                Add(p, main);
                mains.Add(main);
                p.route.Add(main.id);
            }

            // ---- 王座岛（营火）----
            var throne = Add(p, new IslandSpec
            {
                kind = IslandKind.Throne,
                shape = Shape.Disc,
                tier = N + 1,
                top = p.C,
                radius = 30f,
                cliff = 16f,
                under = 45f,
                bump = 0.6f,
                flat = 18f,
                yaw = rng.R(0f, 360f),
                shapeSeed = rng.Int(),
                ruins = true,
                stretch = 1f,
            });
            // Same sea clearance for the throne's cone, with a 6 m floor.
            throne.under = Mathf.Max(6f, Mathf.Min(throne.under, throne.top.y - throne.cliff - (p.seaY + 14f)));
            p.route.Add(throne.id);

            // ---- 天顶岛（支线）----
            IslandSpec apex = null;
            // The apex hangs behind the camp off the last main. It tries eight turns of the
            // camp-to-last-main direction and keeps the best score.
            if (hasApex)
            {
                var last = mains[mains.Count - 1];
                Vector3 back = Flat(last.top - p.C);
                if (back.sqrMagnitude < 1f) back = -p.f;
                back.Normalize();
                Vector3 best = Vector3.zero;
                float bestScore = -1e9f;
                foreach (float turn in new[] { 35f, -35f, 60f, -60f, 15f, -15f, 85f, -85f })
                {
                    Vector3 dir = Quaternion.Euler(0f, turn, 0f) * back;
                    // Candidates sit 30 + 17.5 m from the camp, are pushed at least 15 m behind
                    // the camp plane and are pulled inside the walls.
                    Vector3 c = p.C + dir * (throne.radius + 22f + 1.5f - 6f);
                    c.y = p.apexY;
                    float ahead = Vector3.Dot(Flat(c - p.C), p.f);
                    if (ahead > -15f) c -= p.f * (ahead + 15f);
                    c = p.InWalls(c, 22f);
                    // The score prefers points 47.5 m from the throne centre (weight 3) and about
                    // 70 m from the last main (weight 0.5). A strict comparison keeps the earlier
                    // turn on a tie.
                    float score = -Mathf.Abs(Flat(c - throne.top).magnitude - (throne.radius + 17.5f)) * 3f;
                    score -= Mathf.Abs(Flat(c - last.top).magnitude - 70f) * 0.5f;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = c;
                    }
                }
                apex = Add(p, new IslandSpec
                {
                    kind = IslandKind.Apex,
                    shape = Shape.Disc,
                    tier = N,
                    top = best,
                    radius = 22f,
                    cliff = rng.R(12f, 16f),
                    under = 22f * rng.R(1.2f, 1.6f),
                    bump = rng.R(0.6f, 1.2f),
                    flat = 7f,
                    yaw = rng.R(0f, 360f),
                    tiltX = rng.R(-2f, 2f),
                    tiltZ = rng.R(-2f, 2f),
                    shapeSeed = rng.Int(),
                    ruins = true,
                    stretch = rng.R(0.9f, 1.1f),
                    bigRuins = 2,
                    waterfalls = 1,
                });
                ClampToSegment(apex, info, p);
                // If the apex ends within its radius plus 12 m of the camp, it keeps its sideways
                // offset and slides back along forward until it is exactly that far. Example: side
                // 10 and along -20 give a target along of -sqrt(34² - 10²) ≈ -32.5.
                float minDist = apex.radius + 12f;
                Vector3 fromCamp = Flat(apex.top - p.C);
                if (fromCamp.magnitude < minDist)
                {
                    float along = Vector3.Dot(fromCamp, p.f);
                    Vector3 sideOff = fromCamp - p.f * along;
                    float behind = -Mathf.Sqrt(Mathf.Max(0f, minDist * minDist - sideOff.sqrMagnitude));
                    Vector3 old = apex.top;
                    apex.top = new Vector3(p.C.x, apex.top.y, p.C.z) + sideOff + p.f * Mathf.Min(behind, along);
                    Log.Info(Cat, $"天顶岛离营火太近（水平 {fromCamp.magnitude:F0}m），往后挪到 {Log.V(apex.top)}（原 {Log.V(old)}）");
                }
                apex.under = Mathf.Max(6f, Mathf.Min(apex.under, apex.top.y - apex.cliff - (p.seaY + 14f)));
                p.apexId = apex.id;
                Log.Info(Cat, $"天顶岛（可选，奖励）: 中心 {Log.V(apex.top)}，比营火高 {apex.top.y - p.C.y:F0}m，从第 {N} 座主岛走支线上去");
            }

            Log.Info(Cat, $"主路线: 海滩 → {N} 座主岛 → 王座岛（营火）{(hasApex ? "；天顶岛是支线" : "")}");
            for (int i = 0; i < p.route.Count; i++)
            {
                var node = p.Get(p.route[i]);
                Log.Info(Cat, $"  节点 {i}: {node.kind} 中心 {Log.V(node.top)} 半径 {node.radius:F1} 悬崖 {node.cliff:F1} 底锥 {node.under:F1}");
            }

            // ---- 最长的一段做漂流险路 ----
            int driftLeg = -1;
            // Picks the longest leg, measured as the rim-to-rim horizontal gap plus the height
            // difference, for the drifting variant. The loop skips the shore leg and the final leg
            // into the throne.
            float longest = -1f;
            for (int i = 1; i < p.route.Count - 2; i++)
            {
                var a = p.Get(p.route[i]);
                var b = p.Get(p.route[i + 1]);
                float len = Flat(b.top - a.top).magnitude - a.radius - b.radius + Mathf.Abs(b.top.y - a.top.y);
                if (len > longest)
                {
                    longest = len;
                    driftLeg = i;
                }
            }

            // Themes are assigned before any ladder, because Ladder reads each main's theme as the
            // mechanic of the leg leaving it.
            AssignThemes(p, rng.Fork(801), mains);

            for (int i = 0; i < p.route.Count - 1; i++)
            {
                float side = rng.Sign();
                var from = p.Get(p.route[i]);
                var to = p.Get(p.route[i + 1]);
                // The shore leg has no mechanic; every other leg uses the theme of the island it
                // leaves.
                Theme mech = i > 0 ? from.theme : Theme.None;
                // Each leg gets two ladders bulging to opposite sides: the main route, and a
                // harder one at 1.2× difficulty with 1.45× hard steps. On the drifting leg the
                // harder one is the moving route at 1.1×.
                Ladder(p, rng.Fork(100 + i), from, to, i, D, "主路线", side, 1f, false, mech);
                bool drifting = i == driftLeg && g.Drift;
                Ladder(p, rng.Fork(300 + i), from, to, i, D * 1.2f, drifting ? "漂流险路" : "险路", -side, drifting ? 1.1f : 1.45f, drifting, mech);
                if (drifting)
                    Log.Info(Cat, $"漂流段: 第 {i} 段的险路（{from.kind}#{p.route[i]} → {to.kind}#{p.route[i + 1]}），这一路上的岛全部快速大幅漂动");
            }

            if (apex != null)
            {
                var lastMain = mains[mains.Count - 1];
                // The summit branch climbs from the last main at 1.25× difficulty, and the rope
                // column then takes players from the apex down to the throne.
                Ladder(p, rng.Fork(700), lastMain, apex, N, D * 1.25f, "天顶支线", rng.Sign(), 1.3f, false, lastMain.theme);
                RopeColumn(p, rng.Fork(710), apex, throne);
            }

            // Side routes and theme features run after the main ladders, so their own placements
            // test against those steps; MakePads also picks its targets among existing steps.
            WildRoutes(p, rng.Fork(2000), info, D);
            Themes(p, rng.Fork(800), mains, D);

            if (p.kitNames.Count > 1)
            {
                // Groups route indices by kit name to log which zone each tier falls in; only
                // logged when there are several kits.
                string zones = string.Join("，", Enumerable.Range(0, p.route.Count)
                    .GroupBy(t => p.KitNameOfTier(t))
                    .Select(grp => grp.Key + " = " + string.Join("/", grp.Select(t => t == 0 ? "海滩" : t > N ? "营火" : "主岛" + t))));
                Log.Info(Cat, "分区: " + zones);
            }

            // ---- 卫星小岛 ----
            foreach (var host in mains.Concat(new[] { throne }))
            {
                // Satellites ring each main and the throne, 12–18 wanted for the throne and 8–14
                // for a main, with at most eight tries per wanted island.
                bool isThrone = host.kind == IslandKind.Throne;
                int want = isThrone ? rng.I(12, 18) : rng.I(8, 14);
                for (int placed = 0, tries = 0; placed < want && tries < want * 8; tries++)
                {
                    float ang = rng.R(0f, Mathf.PI * 2f);
                    bool far = rng.P(isThrone ? 0.7f : 0.4f);
                    // Radius grows with the square root of size. Far ones are 4–10 m, near ones
                    // 3–8 m.
                    float r = (far ? rng.R(4f, 10f) : rng.R(3f, 8f)) * Mathf.Sqrt(g.SizeScale);
                    Vector3 dir = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                    // Throne satellites sit 42–100 m from its centre whatever its radius. Others
                    // sit 12–40 m beyond the rims when far and 1.5–6 m when near.
                    float dist = isThrone ? rng.R(42f, 100f) : far ? host.radius + r + rng.R(12f, 40f) : host.radius + r + rng.R(1.5f, 6f);
                    float dy = isThrone ? rng.R(-55f, 45f) : far ? rng.R(-35f, 20f) : rng.R(-24f, -3f);
                    Vector3 pos = host.top + dir * dist + Vector3.up * dy;
                    // A candidate is dropped if it is less than 8 m behind the camp plane, outside
                    // the walls with a 13 m margin, or not clear down to r × 2.5 + 10 m below its
                    // top.
                    if (Vector3.Dot(Flat(pos - p.C), p.f) > -8f || !p.InsideWalls(pos, 13f) || !Clear(p, pos, r, null, null, null, r * 2.5f + 10f))
                        continue;

                    var sat = new IslandSpec
                    {
                        kind = IslandKind.Satellite,
                        shape = rng.P(0.7f) ? Shape.Pillar : Shape.Disc,
                        tier = host.tier,
                        top = pos,
                        radius = r,
                        cliff = rng.R(4f, 10f),
                        under = r * rng.R(1f, 2f),
                        bump = rng.R(0.3f, 1f),
                        flat = r * 0.3f,
                        yaw = rng.R(0f, 360f),
                        tiltX = rng.R(-6f, 6f),
                        tiltZ = rng.R(-6f, 6f),
                        shapeSeed = rng.Int(),
                        stretch = rng.R(0.8f, 1.25f),
                    };
                    sat.under = Mathf.Max(2f, Mathf.Min(sat.under, sat.top.y - sat.cliff - (p.seaY + 10f)));
                    // Decoration count follows area. Example: r 7 at density 1 gives 49 / 28 ≈ 2,
                    // clamped to 1..9.
                    sat.decor = Mathf.Clamp(Mathf.RoundToInt(r * r / 28f * g.DecorDensity), 1, 9);
                    Add(p, sat);
                    placed++;
                    p.Stat("卫星小岛", 1);
                    // Half the satellites drift when drifting is on. The 40% wide ones get larger
                    // amplitude, sway and period and usually spin.
                    if (g.Drift && rng.P(0.5f))
                    {
                        bool wide = rng.P(0.4f);
                        Drifter(p, rng, sat,
                            wide ? rng.R(6f, 12f) : rng.R(4f, 8f),
                            wide ? rng.R(12f, 22f) : rng.R(4f, 9f),
                            wide ? rng.R(24f, 38f) : rng.R(13f, 20f),
                            rng.P(wide ? 0.7f : 0.4f) ? rng.Sign() * rng.R(1.5f, 5f) : 0f,
                            wide ? "漂移小岛(卫星·大范围)" : "漂移小岛(卫星)",
                            wide ? rng.R(6f, 14f) : rng.R(4f, 10f));
                    }
                }
            }

            // ---- 漂浮碎岛 ----
            int debrisWant = Mathf.RoundToInt(110f * g.SizeScale);
            // About 110 debris pieces at SizeScale 1, with five tries per wanted piece.
            int debris = 0;
            for (int tries = 0; tries < debrisWant * 5 && debris < debrisWant; tries++)
            {
                float h = rng.F();
                // Debris spreads within ±100° of straight behind the camp. The square root of a
                // uniform draw pushes distances towards the 360 m end. Height is uniform between
                // 20 m above spawn and 50 m above the apex.
                float ang = rng.R(-100f, 100f) * Mathf.Deg2Rad;
                float dist = Mathf.Lerp(45f, 360f, Mathf.Sqrt(rng.F())) * Mathf.Sqrt(g.SizeScale);
                Vector3 pos = p.C + (-p.f * Mathf.Cos(ang) + p.r * Mathf.Sin(ang)) * dist;
                pos.y = Mathf.Lerp(p.S.y + 20f, p.apexY + 50f, h);
                float r = rng.F() < 0.75f ? rng.R(1.5f, 5f) : rng.R(5f, 11f);
                Vector3 rel = Flat(pos - p.C);
                // A piece is dropped when it is less than 8 m behind the camp plane, outside the
                // walls, more than 300 m sideways, or crowding another island.
                if (Vector3.Dot(rel, p.f) > -8f || !p.InsideWalls(pos, 13f) || Mathf.Abs(Vector3.Dot(rel, p.r)) > 300f
                    || !Clear(p, pos, r + 4f, null, null, null, r * 2.5f + 8f))
                    continue;

                // Shape odds: 40% arch, 30% pillar, 15% disc, 15% slab.
                float shapeRoll = rng.F();
                var bit = new IslandSpec
                {
                    kind = IslandKind.Debris,
                    shape = shapeRoll < 0.4f ? Shape.Arch : shapeRoll < 0.7f ? Shape.Pillar : shapeRoll < 0.85f ? Shape.Disc : Shape.Slab,
                    tier = 0,
                    top = pos,
                    radius = r,
                    cliff = rng.R(2f, 8f),
                    under = r * rng.R(0.8f, 2.2f),
                    bump = 0.4f,
                    flat = r * 0.3f,
                    yaw = rng.R(0f, 360f),
                    tiltX = rng.R(-10f, 10f),
                    tiltZ = rng.R(-10f, 10f),
                    shapeSeed = rng.Int(),
                    stretch = rng.R(0.75f, 1.3f),
                };
                bit.decor = r > 6f && rng.P(0.5f) ? 1 : 0;
                Add(p, bit);
                debris++;
                // 90% of debris drifts when drifting is on, and 35% of the pieces under 5 m radius
                // also tumble.
                if (g.Drift && rng.P(0.9f))
                {
                    bool tumbles = r < 5f && rng.P(0.35f);
                    Drifter(p, rng, bit, rng.R(5f, 14f), rng.R(6f, 20f), rng.R(14f, 32f), rng.Sign() * rng.R(3f, 10f), "漂移碎岛",
                        rng.R(10f, 25f), tumbles ? rng.Sign() * rng.R(10f, 24f) : 0f);
                }
            }
            p.Stat("漂浮碎岛", debris);

            // ---- 宝藏小岛 ----
            for (int i = 0; i < mains.Count - 1; i++)
            {
                // Every main except the last has an even chance of a treasure island, and it gets
                // its own harder ladder.
                if (!rng.P(0.5f)) continue;
                var m = mains[i];
                // Points mostly sideways, towards the side opposite the main's offset from spawn,
                // with a random forward lean. The island sits 35–55 m beyond the rim and 10–22 m
                // higher.
                Vector3 dir = (p.r * -Mathf.Sign(Vector3.Dot(m.top - p.S, p.r)) * 0.8f + p.f * rng.R(-0.5f, 0.5f)).normalized;
                if (dir.sqrMagnitude < 0.1f) dir = p.r;
                float dist = m.radius + rng.R(35f, 55f);
                Vector3 pos = m.top + dir * dist;
                pos.y = m.top.y + rng.R(10f, 22f);
                var treasure = new IslandSpec
                {
                    kind = IslandKind.Treasure,
                    shape = Shape.Disc,
                    tier = m.tier,
                    top = pos,
                    radius = rng.R(4f, 6f),
                    cliff = rng.R(5f, 8f),
                    under = rng.R(6f, 10f),
                    bump = 0.3f,
                    flat = 2f,
                    yaw = rng.R(0f, 360f),
                    shapeSeed = rng.Int(),
                    ruins = true,
                };
                ClampToSegment(treasure, info, p);
                Add(p, treasure);
                p.Stat("宝藏小岛", 1);
                Ladder(p, rng.Fork(500 + i), m, treasure, m.tier, D * 1.4f, "宝藏支线", 0f, 1f, false, Theme.None);
            }

            // AnchorCheck first stops drifting for islands tied to vines or bridges, and
            // ResolveOverlaps then sees their final, still state.
            AnchorCheck(p);
            ResolveOverlaps(p);
            // Decoration runs after themes because a temple theme suppresses big ruins.
            DecorateMains(p, rng.Fork(900), mains, throne, D);
            if (apex != null) apex.decor = Mathf.RoundToInt(18f * g.DecorDensity);
            Giants(p, rng.Fork(1500));
            PlaceItems(p, rng.Fork(1200), mains);
            PlaceMobs(p, rng.Fork(1300), mains, throne);

            // The region starts as a 1 m box at spawn and grows to each island's top plus radius
            // and 4 m, and down to the bottom of its cone. Giants and drift sway are not included.
            var region = new Bounds(p.S, Vector3.one);
            foreach (var s in p.islands)
            {
                region.Encapsulate(s.top + new Vector3(s.radius, 4f, s.radius));
                region.Encapsulate(s.top - new Vector3(s.radius, s.cliff + s.under, s.radius));
            }
            p.region = region;
            Log.Info(Cat, $"生成完成: 岛屿 {p.islands.Count} 个，藤蔓 {p.vines.Count} 条，木桥 {p.bridges.Count} 座，毒菌 {p.patches.Count} 处，蜘蛛 {p.spiders.Count} 只，道具 {p.items.Count} 个；整体范围 center={Log.V(region.center)} size={Log.V(region.size)}");
            Log.Info(Cat, "统计: " + string.Join("，", p.stats.Select(kv => kv.Key + " " + kv.Value)));
            return p;
        }

        // ---------- 野路 ----------

        static void WildRoutes(Plan p, Rng rng, SceneInfo info, float D)
        {
            // Adds hub islands beside long legs, each with a ladder in from the leg's start and
            // one out to its end. It then adds cross-links between neighbouring hubs and up to two
            // long routes that skip a main.
            var g = p.g;
            var hubs = new List<IslandSpec>();
            var hubLeg = new List<int>();
            int legs = p.route.Count - 1;
            // Hub cap is 10 × SizeScale, clamped to 4..14.
            int maxHubs = Mathf.Clamp(Mathf.RoundToInt(10f * g.SizeScale), 4, 14);

            for (int j = 0; j < legs && hubs.Count < maxHubs; j++)
            {
                var a = p.Get(p.route[j]);
                var b = p.Get(p.route[j + 1]);
                Vector3 span = Flat(b.top - a.top);
                float len = span.magnitude;
                // Legs under 40 m horizontally get no hub.
                if (len < 40f) continue;
                Vector3 fwd = span / len;
                Vector3 side = Vector3.Cross(Vector3.up, fwd);
                int want = rng.P(0.55f) ? 2 : 1;
                for (int made = 0, tries = 0; made < want && tries < 24 && hubs.Count < maxHubs; tries++)
                {
                    // A hub sits 40–105 m to either side of the leg midpoint, shifted up to a
                    // quarter of the leg along it. Its height lies between the endpoints with
                    // -6..+10 m jitter and at least 18 m above sea.
                    float off = rng.Sign() * rng.R(40f, 105f);
                    Vector3 c = Flat((a.top + b.top) * 0.5f) + side * off + fwd * rng.R(-0.25f, 0.25f) * len;
                    c.y = Mathf.Lerp(a.top.y, b.top.y, rng.R(0.25f, 0.75f)) + rng.R(-6f, 10f);
                    c.y = Mathf.Max(c.y, p.seaY + 18f);
                    float r = rng.R(7f, 12f) * Mathf.Sqrt(Mathf.Clamp(g.SizeScale, 0.6f, 1.6f));
                    // A hub is rejected if it is less than 18 m behind the camp plane, outside the
                    // walls, within 70 m of spawn, crowded, or closer to another hub than their
                    // radii plus 30 m.
                    if (Vector3.Dot(Flat(c - p.C), p.f) > -18f || !p.InsideWalls(c, r)) continue;
                    if (Flat(c - p.S).magnitude < 70f || !Clear(p, c, r + 8f, null, null, null, 8f)
                        || hubs.Any(o => Flat(o.top - c).magnitude < o.radius + r + 30f))
                        continue;

                    var hub = Add(p, new IslandSpec
                    {
                        kind = IslandKind.Hub,
                        shape = rng.P(0.75f) ? Shape.Pillar : Shape.Disc,
                        tier = a.tier,
                        top = c,
                        radius = r,
                        cliff = rng.R(6f, 12f),
                        under = r * rng.R(1.2f, 2.2f),
                        bump = rng.R(0.4f, 1.2f),
                        flat = r * 0.35f,
                        yaw = rng.R(0f, 360f),
                        tiltX = rng.R(-4f, 4f),
                        tiltZ = rng.R(-4f, 4f),
                        shapeSeed = rng.Int(),
                        stretch = rng.R(0.8f, 1.25f),
                        ruins = rng.P(0.35f),
                        waterfalls = rng.P(0.25f) ? 1 : 0,
                    });
                    hub.under = Mathf.Max(3f, Mathf.Min(hub.under, hub.top.y - hub.cliff - (p.seaY + 10f)));
                    hub.decor = Mathf.Clamp(Mathf.RoundToInt(r * r / 20f * g.DecorDensity), 2, 14);
                    hubs.Add(hub);
                    hubLeg.Add(j);
                    made++;
                    p.Stat("岔路岛", 1);
                    // Both ladders bulge towards the hub's side, so the detour curves outwards
                    // rather than back across the main route.
                    float bulge = Mathf.Sign(off);
                    Ladder(p, rng.Fork(100 + hubs.Count * 7), a, hub, a.tier, D * 1.1f, "野路·进", bulge, 1.2f, false, Theme.None);
                    Ladder(p, rng.Fork(400 + hubs.Count * 7), hub, b, a.tier, D * 1.1f, "野路·出", bulge, 1.2f, false, Theme.None);
                    p.Stat("野路", 2);
                }
            }

            int cross = 0;
            for (int i = 0; i < hubs.Count; i++)
            {
                for (int k = i + 1; k < hubs.Count; k++)
                {
                    // Only hubs from the same or adjacent legs are cross-linked, 35–170 m apart,
                    // with a 60% chance. The ladder always runs from the lower hub to the higher.
                    if (Mathf.Abs(hubLeg[i] - hubLeg[k]) > 1) continue;
                    float dist = Flat(hubs[i].top - hubs[k].top).magnitude;
                    if (dist < 35f || dist > 170f || !rng.P(0.6f)) continue;
                    var lo = hubs[i].top.y <= hubs[k].top.y ? hubs[i] : hubs[k];
                    var hi = lo == hubs[i] ? hubs[k] : hubs[i];
                    Ladder(p, rng.Fork(800 + i * 31 + k), lo, hi, lo.tier, D * 1.15f, "野路·横穿", rng.Sign(), 1.25f, false, Theme.None);
                    cross++;
                    p.Stat("野路·横穿", 1);
                }
            }

            int longRoutes = 0;
            // Long routes join route nodes two apart, at most two in all and 30% each. They are
            // skipped if they rise more than 130 m or span more than 260 m.
            for (int i = 0; i + 2 < p.route.Count && longRoutes < 2; i++)
            {
                if (!rng.P(0.3f)) continue;
                var a = p.Get(p.route[i]);
                var b = p.Get(p.route[i + 2]);
                if (b.top.y - a.top.y > 130f || Flat(b.top - a.top).magnitude > 260f) continue;
                Ladder(p, rng.Fork(1200 + i), a, b, a.tier + 1, D * 1.3f, "野路·长途", rng.Sign(), 1.35f, false, Theme.None);
                longRoutes++;
                p.Stat("野路·长途", 1);
            }

            Log.Info(Cat, $"野路: 岔路岛 {hubs.Count} 座（每座两条路进出），岔路岛之间横穿 {cross} 条，跳过主岛的长途路 {longRoutes} 条");
        }

        // ---------- 漂移 / 自转 ----------

        static void Drifter(Plan p, Rng rng, IslandSpec s, float amp, float sway, float period, float spin, string stat,
            float rock = 0f, float tumble = 0f, float heading = float.NaN)
        {
            // Phase, heading and rocking axis are drawn once and kept across all tries.
            float phase = rng.F();
            if (float.IsNaN(heading)) heading = rng.R(0f, 360f);
            float rockPeriod = rng.R(8f, 16f);
            float rockHeading = rng.R(0f, 360f);
            // Tries the motion at full scale, then 70%, 45%, 25% and 0%, keeping the first that
            // MotionClear accepts. Spin survives only down to 45%, tumble only at 100% and 70%,
            // and tumble replaces rocking. At 0% the island still bobs 0.8 m with no sway. If even
            // that fails, the island stops moving.
            foreach (float k in new[] { 1f, 0.7f, 0.45f, 0.25f, 0f })
            {
                s.drift = true;
                s.driftAmp = Mathf.Max(amp * k, 0.8f);
                s.driftH = sway * k;
                s.driftHeading = heading;
                s.driftPeriod = period;
                s.driftPhase = phase;
                s.spin = k > 0.3f ? spin : 0f;
                s.tumble = k >= 0.7f ? tumble : 0f;
                s.rockAmp = s.tumble != 0f ? 0f : rock * k;
                s.rockPeriod = rockPeriod;
                s.rockHeading = rockHeading;
                if (!MotionClear(p, s)) continue;

                p.Stat(stat, 1);
                if (k < 1f) p.Stat("漂移幅度被邻居限制", 1);
                if (s.tumble != 0f) p.Stat("翻滚碎岛", 1);
                else if (s.rockAmp > 0.5f) p.Stat("摇摆的岛", 1);
                return;
            }
            StopDrift(s);
            p.Stat("太挤不漂移", 1);
        }

        /// <summary>
        /// Zeroes amplitudes and flags but leaves period, phase and heading untouched.
        /// </summary>
        static void StopDrift(IslandSpec s)
        {
            s.drift = false;
            s.driftAmp = 0f;
            s.driftH = 0f;
            s.spin = 0f;
            s.rockAmp = 0f;
            s.tumble = 0f;
        }

        /// <summary>
        /// Tests whether an island's whole movement stays clear of every other island and blocker.
        /// Horizontally it uses the segment the centre sways along (±driftH on the heading axis)
        /// against each other island's Reach. Vertically the MoveLo..MoveHi bands must overlap
        /// within 0.5 m for a hit to count.
        /// </summary>
        static bool MotionClear(Plan p, IslandSpec s)
        {
            Vector3 axis = Quaternion.Euler(0f, s.driftHeading, 0f) * Vector3.forward;
            Vector3 a = Flat(s.top) - axis * s.driftH;
            Vector3 b = Flat(s.top) + axis * s.driftH;
            // A tumbling island turns its height sideways, so its reach is the larger of its
            // radius and its full depth. Steps get a 0.3 m margin and everything else 1.2 m.
            float reach = (s.tumble != 0f ? Mathf.Max(s.radius, s.cliff + s.under) : s.radius) + s.driftH * s.driftFig * 1.1f;
            float margin = s.kind == IslandKind.Step ? 0.3f : 1.2f;
            float lo = s.MoveLo;
            float hi = s.MoveHi;
            foreach (var o in p.islands)
            {
                if (o == s) continue;
                Vector3 c = Flat(o.top);
                Vector3 ab = b - a;
                // t is the closest point on the sway segment to the other centre; a zero-length
                // segment uses its start.
                float t = ab.sqrMagnitude < 0.0001f ? 0f : Mathf.Clamp01(Vector3.Dot(c - a, ab) / ab.sqrMagnitude);
                if ((c - (a + ab * t)).magnitude > reach + o.Reach + margin) continue;
                if (o.MoveHi < lo - 0.5f || o.MoveLo > hi + 0.5f) continue;
                return false;
            }
            foreach (var blocker in p.blockers)
            {
                // Blockers are tested against one box covering the full sway width and the full
                // vertical band.
                var box = new Bounds(new Vector3(s.top.x, (lo + hi) * 0.5f, s.top.z),
                    new Vector3(reach * 2f + s.driftH * 2f, hi - lo, reach * 2f + s.driftH * 2f));
                if (blocker.Intersects(box)) return false;
            }
            return true;
        }

        /// <summary>
        /// For every pair that overlaps horizontally, the higher island must have its MoveLo at
        /// least 1.5 m above the lower one's MoveHi. The shortfall is charged first against the
        /// higher island's cone down to 1.2 m, then against its cliff down to minCliff. Only then
        /// is drifting stopped on whichever island moves. Ledges and host pairs are exempt.
        /// Example: shortfall 3.5, cone 3, cliff 10 with minCliff 4 takes 1.8 from the cone and 1.7
        /// from the cliff.
        /// </summary>
        static void ResolveOverlaps(Plan p)
        {
            int shortened = 0;
            int stopped = 0;
            int still = 0;
            var list = p.islands.Where(x => x.kind != IslandKind.Shore).ToList();
            for (int a = 0; a < list.Count; a++)
            {
                for (int b = 0; b < list.Count; b++)
                {
                    if (a == b) continue;
                    var hi = list[a];
                    var lo = list[b];
                    if (hi.top.y <= lo.top.y || hi.kind == IslandKind.Ledge || lo.kind == IslandKind.Ledge
                        || hi.host == lo.id || lo.host == hi.id)
                        continue;
                    if (Flat(hi.top - lo.top).magnitude > hi.Reach + lo.Reach + 0.5f) continue;

                    float floor = lo.MoveHi + 1.5f;
                    if (hi.MoveLo >= floor) continue;
                    float need = floor - hi.MoveLo;

                    float cut = Mathf.Max(0f, hi.under - 1.2f);
                    if (cut > 0f)
                    {
                        float d = Mathf.Min(cut, need);
                        hi.under -= d;
                        need -= d;
                        shortened++;
                    }
                    if (need <= 0.01f) continue;

                    cut = Mathf.Max(0f, hi.cliff - hi.minCliff);
                    if (cut > 0f)
                    {
                        float d = Mathf.Min(cut, need);
                        hi.cliff -= d;
                        need -= d;
                        shortened++;
                    }
                    if (need <= 0.01f) continue;

                    if (hi.drift || lo.drift)
                    {
                        foreach (var t in new[] { hi, lo })
                            if (t.drift) StopDrift(t);
                        stopped++;
                        // After stopping drift, MoveLo and MoveHi lose the drift amplitude, so the
                        // gap is checked again before the pair counts as still overlapping.
                        if (hi.MoveLo >= lo.MoveHi + 1.5f) continue;
                    }
                    still++;
                }
            }
            if (shortened > 0) p.Stat("岛底缩短避免插进下面的岛", shortened);
            if (stopped > 0) p.Stat("为了不穿模停止漂移", stopped);
            if (still > 0) p.Stat("仍然重叠", still);
        }

        /// <summary>
        /// A drifting island stops if any vine or bridge end touches it, or if a ledge sits within
        /// its reach and height band. Vine and bridge ends are fixed points, so a moving island
        /// would leave them behind.
        /// </summary>
        static void AnchorCheck(Plan p)
        {
            int n = 0;
            foreach (var s in p.islands)
            {
                if (!s.drift) continue;
                bool anchored = p.vines.Any(v => Touches(s, v.from) || Touches(s, v.to))
                    || p.bridges.Any(b => Touches(s, b.a) || Touches(s, b.b))
                    || p.islands.Any(o => o.kind == IslandKind.Ledge
                        && Flat(o.top - s.top).magnitude < s.Reach + o.radius + 1f
                        && o.top.y > s.MoveLo - 1f
                        && o.top.y < s.MoveHi + 1f);
                if (!anchored) continue;
                StopDrift(s);
                n++;
            }
            if (n > 0)
            {
                p.Stat("挂着藤蔓/木桥所以不漂移", n);
                Log.Debug(Cat, $"{n} 座小岛挂着藤蔓或木桥，取消漂移");
            }
        }

        internal static bool Touches(IslandSpec s, Vector3 a)
        {
            // Counts a point as on the island when it is within radius plus 3 m horizontally and 5
            // m of the top height.
            return new Vector2(a.x - s.top.x, a.z - s.top.z).magnitude < s.radius + 3f && Mathf.Abs(a.y - s.top.y) < 5f;
        }

        // ---------- 主题岛 ----------

        static void Shuffle<T>(List<T> list, Rng rng)
        {
            // Fisher–Yates shuffle from the end, swapping each slot with a random earlier or equal
            // one.
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = rng.I(0, i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }

        /// <summary>
        /// Gives each main a theme, preferring an unused one that suits its kit, then any unused
        /// one from a shuffled pool of eight. Only when both are used up does it repeat, with the
        /// first fit or the pool entry at the main's index. That can happen with nine or ten mains.
        /// </summary>
        static void AssignThemes(Plan p, Rng rng, List<IslandSpec> mains)
        {
            var themePool = new List<Theme>
            {
                Theme.Wind, Theme.Tornado, Theme.Crumble, Theme.Temple,
                Theme.Feather, Theme.Vents, Theme.Fire, Theme.Bounce
            };
            Shuffle(themePool, rng);

            var used = new HashSet<Theme>();
            for (int i = 0; i < mains.Count; i++)
            {
                var m = mains[i];
                var fits = ThemesFor(p.KitNameOfTier(m.tier));
                Shuffle(fits, rng);
                // FirstOrDefault returns Theme.None, the enum default, when nothing matches, which
                // is what the next two checks test for.
                Theme pick = fits.FirstOrDefault(t => !used.Contains(t));
                if (pick == Theme.None) pick = themePool.FirstOrDefault(t => !used.Contains(t));
                if (pick == Theme.None) pick = fits.Count > 0 ? fits[0] : themePool[i % themePool.Count];
                m.theme = pick;
                used.Add(pick);
            }
        }

        /// <summary>
        /// Turns each main's theme into features. The path direction runs from the previous route
        /// node to the next, which every main has because the shore comes before and the throne
        /// after. featDir is a random side across that path.
        /// </summary>
        static void Themes(Plan p, Rng rng, List<IslandSpec> mains, float D)
        {
            foreach (var m in mains)
            {
                int at = p.route.IndexOf(m.id);
                Vector3 before = p.Get(p.route[at - 1]).top;
                Vector3 path = Flat(p.Get(p.route[at + 1]).top - before);
                if (path.sqrMagnitude < 1f) path = p.f;
                path.Normalize();
                Vector3 across = Vector3.Cross(Vector3.up, path);
                Vector3 featDir = across * rng.Sign();
                switch (m.theme)
                {
                    case Theme.Wind:
                        m.windDir = across * rng.Sign();
                        p.Stat("主题岛·风口", 1);
                        break;
                    case Theme.Tornado:
                        MakePads(p, rng, m);
                        p.Stat("主题岛·旋风", 1);
                        break;
                    case Theme.Crumble:
                        MakeCrumble(p, rng, m, featDir);
                        p.Stat("主题岛·崩塌", 1);
                        break;
                    case Theme.Temple:
                        MakeTemple(p, rng, m, featDir, path);
                        p.Stat("主题岛·神殿", 1);
                        break;
                    case Theme.Feather:
                        MakeFeather(p, rng, m, featDir);
                        p.Stat("主题岛·羽毛", 1);
                        break;
                    case Theme.Vents:
                        MakeVentIsland(p, rng, m, featDir);
                        p.Stat("主题岛·喷气", 1);
                        break;
                    case Theme.Fire:
                        MakeFireIsland(p, rng, m, featDir);
                        p.Stat("主题岛·喷火", 1);
                        break;
                    case Theme.Bounce:
                        if (p.g.Mushrooms)
                        {
                            m.mushroom = true;
                            m.mushroomDir = featDir;
                        }
                        p.Stat("主题岛·蘑菇", 1);
                        break;
                }
                Log.Info(Cat, $"主题岛: 第 {m.tier} 座主岛 #{m.id}（{p.KitNameOfTier(m.tier)} 区）= {ThemeName(m.theme)}");
            }
        }

        /// <summary>
        /// Matches kit names by case-insensitive substring; a null name or an unmatched one returns
        /// an empty list, so AssignThemes falls back to the pool.
        /// </summary>
        static List<Theme> ThemesFor(string biome)
        {
            string b = (biome ?? "").ToLowerInvariant();
            if (b.Contains("tropic") || b.Contains("jungle") || b.Contains("roots"))
                return new List<Theme> { Theme.Temple, Theme.Bounce };
            if (b.Contains("alpine") || b.Contains("snow") || b.Contains("tundra"))
                return new List<Theme> { Theme.Wind, Theme.Feather };
            if (b.Contains("volcan") || b.Contains("caldera") || b.Contains("kiln"))
                return new List<Theme> { Theme.Fire, Theme.Vents, Theme.Crumble };
            if (b.Contains("mesa") || b.Contains("desert"))
                return new List<Theme> { Theme.Tornado, Theme.Crumble };
            if (b.Contains("swamp") || b.Contains("gloom"))
                return new List<Theme> { Theme.Temple, Theme.Bounce };
            if (b.Contains("shore") || b.Contains("beach"))
                return new List<Theme> { Theme.Tornado, Theme.Bounce };
            return new List<Theme>();
        }

        /// <summary>
        /// Display text for each theme used in logs; anything else reads as plain.
        /// </summary>
        public static string ThemeName(Theme t)
        {
            switch (t)
            {
                case Theme.Wind: return "风口岛（定时横风，躲在挡风石后面）";
                case Theme.Tornado: return "旋风岛（旋风跳台）";
                case Theme.Crumble: return "崩塌岛（碎石板通往高处的箱子）";
                case Theme.Temple: return "神殿岛（压力板升起石柱）";
                case Theme.Feather: return "羽毛岛（这一段重力变小，跳得又高又远）";
                case Theme.Vents: return "喷气岛（站在喷气口上，喷气时会把你顶到下一块）";
                case Theme.Fire: return "喷火岛（定时喷火，看准火停的时候过去）";
                case Theme.Bounce: return "蘑菇岛（一路踩弹跳蘑菇往上弹）";
                default: return "普通";
            }
        }

        // ---------- 怪物 ----------

        static bool Solid(IslandSpec s) => !s.drift && !s.shaky && s.tumble == 0f;

        /// <summary>
        /// Walks the mains by index. Index 0 always gets slimes. Lush kits get slimes on two of
        /// every three mains, other kits on one of three. Mains without slimes get a skeleton
        /// archer watching them.
        /// </summary>
        static void PlaceMobs(Plan p, Rng rng, List<IslandSpec> mains, IslandSpec throne)
        {
            int slimes = 0;
            int archers = 0;
            for (int i = 0; i < mains.Count; i++)
            {
                var m = mains[i];
                string kit = p.KitNameOfTier(m.tier).ToLowerInvariant();
                bool lush = kit.Contains("shore") || kit.Contains("tropic") || kit.Contains("jungle") || kit.Contains("roots");
                // Example for a non-lush kit: indices 1, 4 and 7 are slime islands and 2, 3, 5 and
                // 6 get archers.
                bool slimeIsland = i == 0 || (lush ? i % 3 != 2 : i % 3 == 1);
                if (slimeIsland)
                    slimes += SlimeFamily(p, rng, m, i == 0 ? 2 : 2 + (i >= 3 ? 1 : 0));
                else if (ArcherNear(p, rng, m, m))
                    archers++;

                // Odd indices and the last main get a second encounter. A slime island adds an
                // archer on the leg ahead, and an archer island adds two slimes on a stable hub or
                // satellite of its tier.
                if (i % 2 == 1 || i == mains.Count - 1)
                {
                    int nextAt = p.route.IndexOf(m.id) + 1;
                    var next = nextAt < p.route.Count ? p.Get(p.route[nextAt]) : throne;
                    if (slimeIsland)
                    {
                        if (ArcherOnLeg(p, rng, m, next)) archers++;
                    }
                    else
                    {
                        var spots = p.islands
                            .Where(o => o.tier == m.tier
                                && (o.kind == IslandKind.Hub || o.kind == IslandKind.Satellite)
                                && o.radius >= 6f
                                && Solid(o))
                            .OrderBy(o => o.id)
                            .ToList();
                        if (spots.Count > 0)
                            slimes += SlimeFamily(p, rng, spots[rng.I(0, spots.Count)], 2);
                    }
                }
            }
            // Top-level mobs have parent -1; the small slimes are counted separately because they
            // only exist to appear when a big one splits.
            int total = p.mobs.Count(x => x.parent < 0);
            int small = p.mobs.Count(x => x.parent >= 0);
            Log.Info(Cat, $"怪物: 史莱姆 {slimes} 只（每只打死分裂成两只小的），骷髅弓手 {archers} 个；共 {total} 个（含预留的小史莱姆 {small} 个）");
        }

        /// <summary>
        /// Places n big slimes within 15–55% of the island radius, each followed by two small ones
        /// at the same spot that point back to it through parent. Ids are list indices.
        /// </summary>
        static int SlimeFamily(Plan p, Rng rng, IslandSpec isl, int n)
        {
            for (int i = 0; i < n; i++)
            {
                Vector3 pos = isl.top + Quaternion.Euler(0f, rng.R(0f, 360f), 0f) * Vector3.forward * isl.radius * rng.R(0.15f, 0.55f);
                var big = new MobSpec { id = p.mobs.Count, type = MobType.Slime, island = isl.id, pos = pos, homeR = isl.radius * 0.75f };
                p.mobs.Add(big);
                for (int k = 0; k < 2; k++)
                    p.mobs.Add(new MobSpec { id = p.mobs.Count, type = MobType.SlimeSmall, island = isl.id, pos = pos, homeR = big.homeR, parent = big.id });
            }
            p.Stat("史莱姆", n);
            return n;
        }

        static bool ArcherNear(Plan p, Rng rng, IslandSpec host, IslandSpec watch)
        {
            // A lookout is a stable satellite, hub, perch or step of the same tier with radius at
            // least 2.5, 2 m below to 22 m above the watched island, and within its radius plus 30
            // m horizontally.
            var spots = p.islands
                .Where(o => o.tier == host.tier && o != watch && Solid(o) && o.radius >= 2.5f
                    && (o.kind == IslandKind.Satellite || o.kind == IslandKind.Hub || o.kind == IslandKind.Perch || o.kind == IslandKind.Step)
                    && o.top.y > watch.top.y - 2f && o.top.y < watch.top.y + 22f
                    && Flat(o.top - watch.top).magnitude < watch.radius + 30f)
                .OrderBy(o => o.id)
                .ToList();
            // Without a lookout, the archer stands on the watched island itself at 60% radius
            // facing its centre; so this always places one and returns true.
            var spot = spots.Count > 0 ? spots[rng.I(0, spots.Count)] : watch;
            Vector3 pos = spot == watch
                ? watch.top + Quaternion.Euler(0f, rng.R(0f, 360f), 0f) * Vector3.forward * watch.radius * 0.6f
                : spot.top;
            p.mobs.Add(new MobSpec
            {
                id = p.mobs.Count,
                type = MobType.Skeleton,
                island = spot.id,
                pos = pos,
                homeR = Mathf.Min(spot.radius * 0.5f, 3f),
                face = Flat(watch.top - pos).normalized,
            });
            p.Stat("骷髅弓手", 1);
            return true;
        }

        static bool ArcherOnLeg(Plan p, Rng rng, IslandSpec a, IslandSpec b)
        {
            // Candidates are stable satellites, hubs or steps within 16 m of the leg's mid height.
            // The six closest to 6 m above mid height are kept and one is picked at random; none
            // found returns false.
            float midY = (a.top.y + b.top.y) * 0.5f;
            var spots = p.islands
                .Where(o => o.tier == a.tier && Solid(o) && o.radius >= 2.5f
                    && (o.kind == IslandKind.Satellite || o.kind == IslandKind.Hub || o.kind == IslandKind.Step)
                    && Mathf.Abs(o.top.y - midY) < 16f)
                .OrderBy(o => Mathf.Abs(o.top.y - (midY + 6f)))
                .ThenBy(o => o.id)
                .Take(6)
                .ToList();
            if (spots.Count == 0) return false;
            var spot = spots[rng.I(0, spots.Count)];
            p.mobs.Add(new MobSpec
            {
                id = p.mobs.Count,
                type = MobType.Skeleton,
                island = spot.id,
                pos = spot.top,
                homeR = Mathf.Min(spot.radius * 0.5f, 3f),
                face = Flat(a.top - spot.top).normalized,
            });
            p.Stat("骷髅弓手", 1);
            return true;
        }

        // ---------- 天顶绳索 ----------

        static void RopeColumn(Plan p, Rng rng, IslandSpec apex, IslandSpec throne)
        {
            // Builds a descending column of ropes from the apex rim towards the throne, with
            // alternating ledges between them.
            Vector3 dir = Flat(throne.top - apex.top);
            if (dir.sqrMagnitude < 0.01f) dir = p.f;
            dir.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // The column stands 1.8 m beyond the apex rim, towards the throne.
            Vector3 column = apex.top + dir * (apex.radius + 1.8f);
            float drop = apex.top.y - throne.top.y;
            // Stages are at most 8.5 m tall. Example: a 50 m drop gives 6 stages of 8.33 m and
            // five ledges.
            int stages = Mathf.Max(1, Mathf.CeilToInt(drop / 8.5f));
            float stageH = drop / stages;
            // The first rope hangs from just inside the apex rim. Each ledge then sits 1.6 m off
            // the column on alternating sides, and its rope anchor is pulled 1.2 m back towards
            // the column.
            var anchors = new List<Vector3> { apex.top + dir * (apex.radius - 1f) - side * 1.6f };
            for (int i = 1; i < stages; i++)
            {
                float s = i % 2 == 1 ? -1f : 1f;
                Vector3 ledge = column + side * (s * 1.6f);
                ledge.y = apex.top.y - i * stageH;
                Add(p, new IslandSpec
                {
                    kind = IslandKind.Ledge,
                    shape = Shape.Pillar,
                    tier = throne.tier,
                    top = ledge,
                    radius = 2.1f,
                    cliff = 1.2f,
                    under = 1.6f,
                    bump = 0.03f,
                    flat = 2.1f,
                    yaw = rng.R(0f, 360f),
                    shapeSeed = rng.Int(),
                });
                anchors.Add(ledge - side * (s * 1.2f));
            }

            // If the column already stands over the throne's top, with 2.5 m spare, the last rope
            // ends there. Otherwise a foot ledge is added at throne height with a vine to the
            // throne's rim.
            bool lands = Flat(column - throne.top).magnitude < throne.radius - 2.5f;
            if (!lands)
            {
                Vector3 foot = column;
                foot.y = throne.top.y + 0.4f;
                Add(p, new IslandSpec
                {
                    kind = IslandKind.Ledge,
                    shape = Shape.Pillar,
                    tier = throne.tier,
                    top = foot,
                    radius = 2.6f,
                    cliff = 1.6f,
                    under = 2.4f,
                    bump = 0.03f,
                    flat = 2.6f,
                    yaw = rng.R(0f, 360f),
                    shapeSeed = rng.Int(),
                });
                Vector3 edge = throne.top + Flat(foot - throne.top).normalized * (throne.radius - 1.5f);
                edge.y = throne.top.y + 0.6f;
                AddVine(p, rng, foot + Vector3.up * 0.6f - dir * 1.5f, edge, "天顶绳索→营火", 0f);
            }

            foreach (var anchor in anchors)
                p.ropes.Add(new RopeSpec { id = p.ropes.Count, anchor = anchor, outward = dir, segments = 40f });

            Log.Info(Cat, $"天顶岛: 营火旁边，从天顶边缘到营火岛 {anchors.Count} 根绳子（每根 10m），歇脚台间隔 {stageH:F1}m 共 {stages - 1} 个，左右交错{(lands ? "，最后一根落到营火岛上" : "，最后再用一条锁链接到营火岛")}");
        }

        // ---------- 主题岛的机关 ----------

        static void MakePads(Plan p, Rng rng, IslandSpec m)
        {
            // Targets are still, stable islands of the listed kinds with radius at least 2.2. They
            // are scanned from highest down and must be 12–38 m higher with 10–46 m of horizontal
            // reach past the pad and landing. At most two are kept, at least 50° apart.
            var candidates = p.islands
                .Where(o => o != m && !o.drift && !o.shaky
                    && (o.kind == IslandKind.Step || o.kind == IslandKind.Satellite || o.kind == IslandKind.Hub
                        || o.kind == IslandKind.Main || o.kind == IslandKind.Treasure || o.kind == IslandKind.Throne)
                    && o.radius >= 2.2f)
                .ToList();
            var picked = new List<IslandSpec>();
            foreach (var d in candidates.OrderByDescending(o => o.top.y))
            {
                float up = d.top.y - m.top.y;
                Vector3 toward = Flat(d.top - m.top);
                float reach = toward.magnitude - m.radius * 0.62f - d.radius * 0.5f;
                if (up < 12f || up > 38f || reach < 10f || reach > 46f) continue;
                if (picked.Any(c => Vector3.Angle(Flat(c.top - m.top), toward) < 50f)) continue;
                picked.Add(d);
                if (picked.Count >= 2) break;
            }
            foreach (var target in picked)
            {
                Vector3 dir = Flat(target.top - m.top).normalized;
                Vector3 pos = m.top + dir * m.radius * 0.6f;
                p.pads.Add(new PadSpec { id = p.pads.Count, island = m.id, target = target.id, pos = pos, aim = target.top + Vector3.up * 1.2f });
                p.Stat("旋风跳台", 1);
                Log.Info(Cat, $"  旋风跳台 #{p.pads.Count - 1}: 主岛 #{m.id} → {target.kind}#{target.id}（高 {target.top.y - m.top.y:F0}m，远 {Flat(target.top - pos).magnitude:F0}m）");
            }
            // With no target the island becomes a wind island blowing to the right of forward.
            if (picked.Count == 0)
            {
                m.theme = Theme.Wind;
                m.windDir = Vector3.Cross(Vector3.up, p.f);
                Log.Info(Cat, $"  主岛 #{m.id} 附近没有合适的落点，改成风口岛");
            }
        }

        /// <summary>
        /// Stands a pillar on the main at the given spot. Its wall is 3 m taller than its height,
        /// so its base sinks into the main. Host and perch link the two both ways so overlap checks
        /// leave them alone.
        /// </summary>
        static IslandSpec Perch(Plan p, Rng rng, IslandSpec m, Vector3 at, float radius, float height, bool temple)
        {
            var tower = Add(p, new IslandSpec
            {
                kind = IslandKind.Perch,
                shape = Shape.Pillar,
                tier = m.tier,
                top = new Vector3(at.x, m.top.y + height, at.z),
                radius = radius,
                cliff = height + 3f,
                under = 0f,
                bump = 0.08f,
                flat = radius,
                yaw = rng.R(0f, 360f),
                shapeSeed = rng.Int(),
                stretch = 1f,
                slippery = true,
                ruins = temple,
                host = m.id,
            });
            m.perch = tower.id;
            return tower;
        }

        /// <summary>
        /// Six shaky slabs spiral round a 9.2 m spire, 7.2 m from its centre, each 42° further
        /// round and 1.3 m higher. The last slab is at 8 m, leaving a 1.2 m climb onto the spire.
        /// Neighbouring slab edges are about 1.6 m apart.
        /// </summary>
        static void MakeCrumble(Plan p, Rng rng, IslandSpec m, Vector3 featDir)
        {
            Vector3 at = m.top + featDir * m.radius * 0.38f;
            var spire = Perch(p, rng, m, at, 3.6f, 9.2f, false);
            int count = 6;
            float ring = spire.radius + 3.6f;
            float start = rng.R(0f, 360f);
            float turn = rng.Sign();
            for (int i = 0; i < count; i++)
            {
                float a = (start + turn * i * 42f) * Mathf.Deg2Rad;
                Vector3 pos = at + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * ring;
                pos.y = m.top.y + 1.5f + i * 1.3f;
                Add(p, new IslandSpec
                {
                    kind = IslandKind.Crumble,
                    shape = Shape.Disc,
                    tier = m.tier,
                    top = pos,
                    radius = 1.8f,
                    cliff = 0.9f,
                    under = 1.4f,
                    bump = 0.04f,
                    flat = 1.8f,
                    yaw = rng.R(0f, 360f),
                    shapeSeed = rng.Int(),
                    shaky = true,
                    shakeTime = 1.2f,
                    respawn = 10f,
                    host = m.id,
                });
                p.Stat("碎石板", 1);
            }
            Log.Info(Cat, $"  崩塌岛 #{m.id}: 尖塔 #{spire.id}（顶高 {spire.top.y - m.top.y:F0}m，滑）+ {count} 块碎石板");
        }

        /// <summary>
        /// Six small ledges spiral round a 16 m spire, 8.4 m out, each 55° further round and 2.5 m
        /// higher. That leaves edge gaps of about 4.8 m, and the last ledge at 14.7 m.
        /// </summary>
        static void MakeFeather(Plan p, Rng rng, IslandSpec m, Vector3 featDir)
        {
            Vector3 at = m.top + featDir * m.radius * 0.38f;
            var spire = Perch(p, rng, m, at, 3.4f, 16f, false);
            int count = 6;
            float ring = spire.radius + 5f;
            float start = rng.R(0f, 360f);
            float turn = rng.Sign();
            for (int i = 0; i < count; i++)
            {
                float a = (start + turn * i * 55f) * Mathf.Deg2Rad;
                Vector3 pos = at + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * ring;
                pos.y = m.top.y + 2.2f + i * 2.5f;
                Add(p, new IslandSpec
                {
                    kind = IslandKind.Ledge,
                    shape = Shape.Disc,
                    tier = m.tier,
                    top = pos,
                    radius = 1.5f,
                    cliff = 0.8f,
                    under = 1.6f,
                    bump = 0.04f,
                    flat = 1.5f,
                    yaw = rng.R(0f, 360f),
                    shapeSeed = rng.Int(),
                    host = m.id,
                });
                p.Stat("羽毛浮石", 1);
            }
            Log.Info(Cat, $"  羽毛岛 #{m.id}: 尖塔 #{spire.id}（高 16m）+ {count} 块浮石（间距只有低重力才跳得过去）");
        }

        /// <summary>
        /// One vent stands between the island centre and the spire, up to 9 m back from it, and
        /// aims 1 m above the spire top. Three more vents are scattered over the island with a zero
        /// target.
        /// </summary>
        static void MakeVentIsland(Plan p, Rng rng, IslandSpec m, Vector3 featDir)
        {
            Vector3 at = m.top + featDir * m.radius * 0.4f;
            var spire = Perch(p, rng, m, at, 3.6f, 14f, false);
            Vector3 ventPos = at - featDir * Mathf.Min(9f, m.radius * 0.3f);
            ventPos.y = m.top.y;
            p.vents.Add(new VentSpec { id = p.vents.Count, island = m.id, pos = ventPos, target = spire.top + Vector3.up * 1f });
            for (int i = 0; i < 3; i++)
            {
                Vector3 pos = m.top + Quaternion.Euler(0f, rng.R(0f, 360f), 0f) * Vector3.forward * m.radius * rng.R(0.25f, 0.7f);
                p.vents.Add(new VentSpec { id = p.vents.Count, island = m.id, pos = pos, target = Vector3.zero });
            }
            Log.Info(Cat, $"  喷气岛 #{m.id}: 尖塔 #{spire.id}（高 14m），喷气口把人顶上去");
        }

        /// <summary>
        /// Same spiral as the crumble island, but the slabs are plain ledges, each with a fire.
        /// Periods are 3.2 and phases step by 0.5, so the fires run in sequence up the spiral. Four
        /// more fires with random timing go on the main itself.
        /// </summary>
        static void MakeFireIsland(Plan p, Rng rng, IslandSpec m, Vector3 featDir)
        {
            Vector3 at = m.top + featDir * m.radius * 0.38f;
            var spire = Perch(p, rng, m, at, 3.6f, 9.5f, false);
            spire.slippery = false;
            int count = 6;
            float ring = spire.radius + 3.6f;
            float start = rng.R(0f, 360f);
            float turn = rng.Sign();
            for (int i = 0; i < count; i++)
            {
                float a = (start + turn * i * 42f) * Mathf.Deg2Rad;
                Vector3 pos = at + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * ring;
                pos.y = m.top.y + 1.5f + i * 1.35f;
                var slab = Add(p, new IslandSpec
                {
                    kind = IslandKind.Ledge,
                    shape = Shape.Disc,
                    tier = m.tier,
                    top = pos,
                    radius = 1.9f,
                    cliff = 0.9f,
                    under = 1.4f,
                    bump = 0.04f,
                    flat = 1.9f,
                    yaw = rng.R(0f, 360f),
                    shapeSeed = rng.Int(),
                    host = m.id,
                });
                p.fires.Add(new FireSpec { id = p.fires.Count, island = slab.id, pos = pos, period = 3.2f, phase = i * 0.5f });
            }
            for (int i = 0; i < 4; i++)
            {
                Vector3 pos = m.top + Quaternion.Euler(0f, rng.R(0f, 360f), 0f) * Vector3.forward * m.radius * rng.R(0.3f, 0.7f);
                p.fires.Add(new FireSpec { id = p.fires.Count, island = m.id, pos = pos, period = rng.R(3f, 4.5f), phase = rng.R(0f, 3f) });
            }
            Log.Info(Cat, $"  喷火岛 #{m.id}: 尖塔 #{spire.id} + {count} 块带火柱的石板");
        }

        /// <summary>
        /// A 16 m temple tower with a pressure plate about 12.5 m away, on the side away from
        /// featDir, mixed with a random direction along the path. A plate beyond 80% of the radius
        /// is pulled in to 75%.
        /// </summary>
        static void MakeTemple(Plan p, Rng rng, IslandSpec m, Vector3 featDir, Vector3 path)
        {
            Vector3 at = m.top + featDir * m.radius * 0.3f;
            float height = 16f;
            var tower = Perch(p, rng, m, at, 4.5f, height, true);
            var temple = new TempleSpec { id = p.temples.Count, island = m.id, tower = tower.id };
            Vector3 toPlate = (-featDir * 0.6f + path * rng.Sign() * 0.8f).normalized;
            temple.plate = at + toPlate * 12.5f;
            temple.plate.y = m.top.y;
            if (Flat(temple.plate - m.top).magnitude > m.radius * 0.8f)
                temple.plate = m.top + Flat(temple.plate - m.top).normalized * m.radius * 0.75f;

            // Nine pillar feet ring the tower 7.1 m out, 36° apart, rising from 2.2 m to 15 m in
            // equal steps; each height is stored in w.
            int count = 9;
            float ring = tower.radius + 2.6f;
            float start = rng.R(0f, 360f);
            float turn = rng.Sign();
            for (int i = 0; i < count; i++)
            {
                float a = (start + turn * i * 36f) * Mathf.Deg2Rad;
                Vector3 pos = at + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * ring;
                pos.y = m.top.y;
                float h = Mathf.Lerp(2.2f, height - 1f, (float)i / (count - 1));
                temple.pillars.Add(new Vector4(pos.x, pos.y, pos.z, h));
            }
            p.temples.Add(temple);
            // The blocker box covers the tower, the pillar ring and 2 m extra on each side, so
            // ladders and drifters keep out of it.
            p.blockers.Add(new Bounds(new Vector3(at.x, m.top.y + height * 0.5f, at.z), new Vector3(ring * 2f + 4f, height + 4f, ring * 2f + 4f)));
            Log.Info(Cat, $"  神殿岛 #{m.id}: 神殿塔 #{tower.id} 高 {height:F0}m，压力板 {Log.V(temple.plate)}，石柱 {count} 根");
        }

        // ---------- 远景巨岛 ----------

        static void Giants(Plan p, Rng rng)
        {
            // Places 7–11 backdrop giants 330–620 m from the camp within ±150° of straight behind
            // it, with at most 80 tries.
            int want = rng.I(7, 11);
            for (int made = 0, tries = 0; made < want && tries < 80; tries++)
            {
                float ang = rng.R(-150f, 150f) * Mathf.Deg2Rad;
                Vector3 dir = -p.f * Mathf.Cos(ang) + p.r * Mathf.Sin(ang);
                float dist = rng.R(330f, 620f);
                Vector3 c = Flat(p.C) + dir * dist;
                // A giant is rejected if it is more than 40 m ahead of the camp, or inside the
                // corridor's world-x span plus 60 m while less than 120 m behind spawn.
                if (Vector3.Dot(c - Flat(p.C), p.f) > 40f) continue;
                if (Mathf.Abs(c.x) < Mathf.Max(Mathf.Abs(p.minX), Mathf.Abs(p.maxX)) + 60f
                    && Vector3.Dot(c - Flat(p.S), -p.f) < 120f)
                    continue;
                c.y = rng.R(p.seaY + 70f, p.apexY + 140f);
                float r = rng.R(55f, 115f);
                // Giants keep their radii plus 40 m apart from each other, and their negative ids
                // never match an index in islands.
                if (p.giants.Any(o => (Flat(o.top) - Flat(c)).magnitude < o.radius + r + 40f)) continue;
                p.giants.Add(new IslandSpec
                {
                    id = -100 - made,
                    kind = IslandKind.Giant,
                    shape = Shape.Disc,
                    top = c,
                    radius = r,
                    cliff = rng.R(25f, 45f),
                    under = r * rng.R(1.4f, 2.2f),
                    bump = rng.R(2f, 5f),
                    flat = r * 0.3f,
                    yaw = rng.R(0f, 360f),
                    tiltX = rng.R(-4f, 4f),
                    tiltZ = rng.R(-4f, 4f),
                    shapeSeed = rng.Int(),
                    stretch = rng.R(0.8f, 1.25f),
                    waterfalls = rng.I(1, 3),
                    bigRuins = rng.I(2, 5),
                    decor = 0,
                });
                made++;
            }
            p.Stat("远景巨岛", p.giants.Count);
        }

        // ---------- 工具 ----------

        static IslandSpec Add(Plan p, IslandSpec s)
        {
            // The id is the list index, so Get and islands[id] agree as long as nothing is
            // removed.
            s.id = p.islands.Count;
            p.islands.Add(s);
            return s;
        }

        /// <summary>
        /// Limits an island to 260 m × size sideways from the camp and to at least 15 m behind the
        /// camp plane, except the throne. It then pulls the island inside the walls, except the
        /// throne and shore. Example: 300 m sideways at size 1 moves it 40 m back in.
        /// </summary>
        static void ClampToSegment(IslandSpec s, SceneInfo info, Plan p)
        {
            Vector3 at = s.top;
            float side = Vector3.Dot(Flat(at - p.C), p.r);
            float maxSide = 260f * Mathf.Clamp(p.g.SizeScale, 0.6f, 1.6f);
            if (Mathf.Abs(side) > maxSide) at -= p.r * (side - Mathf.Sign(side) * maxSide);
            float ahead = Vector3.Dot(Flat(at - p.C), p.f);
            if (s.kind != IslandKind.Throne && ahead > -15f) at -= p.f * (ahead + 15f);
            if (s.kind != IslandKind.Throne && s.kind != IslandKind.Shore) at = p.InWalls(at, s.radius);
            if ((at - s.top).sqrMagnitude > 1f)
                Log.Debug(Cat, $"岛 {s.kind} 被限制在第一关范围内: {Log.V(s.top)} → {Log.V(at)}");
            s.top = at;
        }

        /// <summary>
        /// Quadratic Bézier from a to b with control point c.
        /// </summary>
        static Vector3 Bez(Vector3 a, Vector3 c, Vector3 b, float t)
        {
            return (1f - t) * (1f - t) * a + 2f * (1f - t) * t * c + t * t * b;
        }

        // ---------- 台阶路 ----------

        static void Ladder(Plan p, Rng rng, IslandSpec A, IslandSpec B, int tier, float D, string label,
            float bulgeSign = 0f, float hardScale = 1f, bool moving = false, Theme mech = Theme.None)
        {
            // Builds a chain of step stones from A's rim to B's rim along a quadratic curve. It
            // first plans each step's kind and rise, then spaces them by weight along the curve,
            // then adds helpers and hazards, and finally aids the last hop onto B.
            var gs = p.g;
            // Feather, vents and mushroom legs are switched off on moving legs, while fire stays;
            // assisted marks legs whose mechanic carries the player further.
            bool feather = mech == Theme.Feather && !moving;
            bool vents = mech == Theme.Vents && !moving;
            bool fire = mech == Theme.Fire;
            bool bounce = mech == Theme.Bounce && !moving && gs.Mushrooms;
            bool assisted = feather || vents;
            float climb = gs.ClimbHeight;

            Vector3 dir = Flat(B.top - A.top).normalized;
            // P and Q are the rim points of A and B facing each other, each at its own island's
            // top height.
            Vector3 P = A.top + dir * A.radius;
            P.y = A.top.y;
            Vector3 Q = B.top - dir * B.radius;
            Q.y = B.top.y;

            // Steps that need a helper get more of the curve, so bridges and vines are spaced
            // further apart than plain steps.
            float Weight(StepKind kd)
            {
                switch (kd)
                {
                    case StepKind.VineGap: return 2.2f;
                    case StepKind.BridgeGap: return 2.4f;
                    case StepKind.BigDrop: return 1.6f;
                    case StepKind.HardGap: return 1.5f;
                    default: return 1f;
                }
            }

            // Approximates the horizontal length of the curve with 40 chords.
            float Arc(Vector3 ctl)
            {
                float sum = 0f;
                Vector3 last = P;
                for (int i = 1; i <= 40; i++)
                {
                    Vector3 pt = Bez(P, ctl, Q, i / 40f);
                    sum += Flat(pt - last).magnitude;
                    last = pt;
                }
                return sum;
            }

            float len = Flat(Q - P).magnitude;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            Vector3 mid = Flat((P + Q) * 0.5f);
            // With no bulge the control point wanders ±30% of the length to either side; with a
            // bulge it goes 25–50% to that side.
            Vector3 ctrl = bulgeSign == 0f
                ? mid + side * rng.R(-0.3f, 0.3f) * len
                : mid + side * bulgeSign * rng.R(0.25f, 0.5f) * len;
            float rise = B.top.y - A.top.y;
            bool descending = rise < -3f;
            // Share of hard steps. Example: NormalRatio 0.7, hardScale 1.45 and D 1 give 0.3 ×
            // 1.45 × 0.95 ≈ 0.41. Mushroom legs raise it to at least 0.6 and assisted legs halve
            // it.
            float hard = Mathf.Clamp01((1f - gs.NormalRatio) * hardScale * Mathf.Lerp(0.85f, 1.15f, Mathf.InverseLerp(0.5f, 2f, D)));
            if (bounce) hard = Mathf.Max(hard, 0.6f);
            if (assisted) hard *= 0.5f;
            // Hazard odds scale from 0.6 at tier 0 to 1.4 at tier 7 and above.
            float tierK = 0.6f + 0.8f * Mathf.Clamp01(tier / 7f);

            var kinds = new List<StepKind>();
            var rises = new List<float>();
            float lastClimb = 0f;
            if (!descending)
            {
                // The final climb onto B is 85–100% of climb height when hard, else 35–70%. B's
                // wall is raised to at least that plus 4 m, and minCliff keeps ResolveOverlaps
                // from cutting it below that plus 1.5 m.
                lastClimb = rng.P(hard) ? rng.R(0.85f, 1f) * climb : rng.R(0.35f * climb, 0.7f * climb);
                B.cliff = Mathf.Max(B.cliff, lastClimb + 4f);
                B.minCliff = Mathf.Max(B.minCliff, lastClimb + 1.5f);
                // Steps cover the rest of the rise. It can be zero or negative when B is barely
                // higher, and then the loop plans nothing.
                float toRise = rise - lastClimb;
                float done = 0f;
                int guard = 0;
                while (done < toRise - 0.3f && guard++ < 200)
                {
                    StepKind kind;
                    float up;
                    if (rng.P(hard))
                    {
                        if (rng.P(0.6f))
                        {
                            kind = StepKind.HardRise;
                            up = rng.R(0.85f, 1.05f) * climb;
                        }
                        else
                        {
                            kind = StepKind.HardGap;
                            up = rng.R(0.3f * climb, 0.7f * climb);
                        }
                    }
                    else if (!moving && !assisted && gs.Bridges && rng.P(0.07f * D))
                    {
                        kind = StepKind.BridgeGap;
                        up = rng.R(0f, 0.8f);
                    }
                    else if (!moving && !assisted && rng.P(0.06f * D))
                    {
                        kind = StepKind.VineGap;
                        up = rng.R(0.2f * climb, 0.6f * climb);
                    }
                    else
                    {
                        kind = StepKind.Normal;
                        up = rng.R(0.35f * climb, 0.7f * climb);
                    }
                    // The last rise is clipped to what remains.
                    if (done + up > toRise) up = toRise - done;
                    // A clipped leftover under 1 m is added to the previous step if that stays
                    // within 105% of climb, and planning ends. Example: climb 8, previous 5 m,
                    // leftover 0.6 gives 5.6 m, under 8.4.
                    if (up < 1f && rises.Count > 0 && kind != StepKind.BridgeGap && rises[rises.Count - 1] + up <= 1.05f * climb)
                    {
                        rises[rises.Count - 1] += up;
                        done += up;
                        break;
                    }
                    kinds.Add(kind);
                    rises.Add(up);
                    done += up;
                }
                if (kinds.Count == 0 && toRise > 0.3f)
                {
                    kinds.Add(StepKind.Normal);
                    rises.Add(toRise);
                }
            }
            else
            {
                // The descent stops 2–4 m above B so the final hop is a short drop. Steps fall
                // 8–16 or 2–4.5 m, and BigDrop is only kept when the clipped fall is still over 6
                // m.
                float toDrop = -rise - rng.R(2f, 4f);
                float done = 0f;
                int guard = 0;
                while (done < toDrop - 0.5f && guard++ < 200)
                {
                    bool big = rng.P(0.5f);
                    float down = big ? rng.R(8f, 16f) : rng.R(2f, 4.5f);
                    if (done + down > toDrop) down = toDrop - done;
                    kinds.Add(big && down > 6f ? StepKind.BigDrop : StepKind.Drop);
                    rises.Add(-down);
                    done += down;
                }
            }

            // At least one step per 11 m of rim-to-rim length. Example: 60 m gives 5. Fillers go
            // in at random slots with near-zero rise, which shortens the final climb by the same
            // small amount.
            int wantSteps = Mathf.CeilToInt(len / 11f) - 1;
            int padGuard = 0;
            while (kinds.Count < wantSteps && padGuard++ < 100)
            {
                int slot = rng.I(0, kinds.Count + 1);
                kinds.Insert(slot, descending ? StepKind.Drop : StepKind.Normal);
                rises.Insert(slot, descending ? -rng.R(0f, 1.5f) : rng.R(0f, 0.4f));
                p.Stat("歇脚平台", 1);
            }

            // The extra 1 reserves a share of the curve for the final hop, so the last stone lands
            // short of Q.
            float totalW = 1f;
            foreach (var kd in kinds) totalW += Weight(kd);
            // Each weight unit needs 7 m of curve, or 11.5 m on assisted legs.
            float needArc = totalW * (assisted ? 11.5f : 7f);
            float arc = Arc(ctrl);
            if (arc < needArc)
            {
                // The curve is bent further out until long enough. The side is the bulge side, or
                // else away from the camp when the sideways axis leans along forward, or else the
                // side the control point already sits on. The offset grows by 15% per round for up
                // to 60 rounds.
                float bend = Vector3.Dot(ctrl - mid, side) >= 0f ? 1f : -1f;
                if (bulgeSign != 0f) bend = bulgeSign;
                else if (Mathf.Abs(Vector3.Dot(side, p.f)) > 0.2f) bend = Vector3.Dot(side, p.f) > 0f ? -1f : 1f;
                float offset = Mathf.Max(len * 0.3f, 4f);
                int guard = 0;
                while (arc < needArc && guard++ < 60)
                {
                    offset *= 1.15f;
                    ctrl = mid + side * bend * offset;
                    arc = Arc(ctrl);
                }
                p.Stat("路径加弯", 1);
                Log.Debug(Cat, $"{label} 第 {tier} 段太短（水平 {len:F0}m，需要 {needArc:F0}m），把路线弯成弧形，弧长 {arc:F0}m，侧偏 {offset:F0}m");
            }
            Log.Debug(Cat, $"{label} 第 {tier} 段: {A.kind}#{A.id} → {B.kind}#{B.id} 水平 {len:F0}m 高差 {rise:F0}m，台阶 {kinds.Count} 个，最后一爬 {lastClimb:F1}m");

            // The first hop starts on A's rim, so the previous radius starts at zero.
            Vector3 prevPos = P;
            float prevR = 0f;
            float prevY = A.top.y;
            IslandSpec prevIsl = A;
            float wAcc = 0f;
            for (int si = 0; si < kinds.Count; si++)
            {
                StepKind kind = kinds[si];
                wAcc += Weight(kind);
                // Each stone sits at its cumulative weight share of the curve.
                Vector3 pos = Bez(P, ctrl, Q, wAcc / totalW);
                float span = Flat(pos - prevPos).magnitude;
                float gap;
                // gap is the intended edge-to-edge jump for the step kind; plain gaps grow with
                // the square root of difficulty.
                switch (kind)
                {
                    case StepKind.HardGap: gap = moving ? rng.R(2.4f, 3.6f) : rng.R(3.2f, 5f); break;
                    case StepKind.BridgeGap: gap = rng.R(8f, 13f); break;
                    case StepKind.VineGap: gap = rng.R(8f, 14f); break;
                    case StepKind.BigDrop: gap = rng.R(5f, 9f); break;
                    case StepKind.HardRise: gap = rng.R(0.3f, 1.2f); break;
                    default: gap = rng.R(0.5f, 2f) * Mathf.Sqrt(D); break;
                }
                // Feather and vent legs use longer gaps that the mechanic is meant to carry.
                if (feather)
                    gap = kind == StepKind.HardGap ? rng.R(5.5f, 7.5f) : kind == StepKind.HardRise ? rng.R(2f, 3.5f) : rng.R(3.5f, 5.5f);
                else if (vents)
                    gap = kind == StepKind.HardRise ? rng.R(2f, 3.5f) : rng.R(5.5f, 8.5f);

                // The radius is what is left of the span after the gap and the previous radius,
                // clamped to 1.6 m up to the smaller of 6.5 m and 62% of the span. Example: span
                // 10, gap 1.5, previous 0 gives 8.5, capped to 6.2.
                float r = Mathf.Clamp(span - gap - prevR, 1.6f, Mathf.Max(1.6f, Mathf.Min(6.5f, span * 0.62f)));
                float topY = prevY + rises[si];
                pos.y = topY;
                float up = rises[si];
                // Steps stay at least 8 m behind the camp plane, except on legs into the throne,
                // where they may reach 5 m past it. The walls margin is the largest step radius.
                float ahead = Vector3.Dot(Flat(pos - p.C), p.f);
                if (ahead > -8f && B.kind != IslandKind.Throne) pos -= p.f * (ahead + 8f);
                else if (ahead > 5f) pos -= p.f * (ahead - 5f);
                pos = p.InWalls(pos, 6.5f);

                Vector3 heading = Flat(pos - prevPos).sqrMagnitude > 0.01f ? Flat(pos - prevPos).normalized : dir;
                Vector3 lateral = Vector3.Cross(Vector3.up, heading);
                Vector3 placed = pos;
                // The space below a stone must be free for its rise plus 14 m, so its wall and
                // cone do not pass through other islands.
                float depth = Mathf.Max(up, 0f) + 14f;
                bool clear = Clear(p, pos, r, A, B, prevIsl, depth);
                if (!clear)
                {
                    // A blocked stone is shifted sideways in growing alternating steps up to ±22
                    // m. If none fits, it stays where the curve put it.
                    foreach (float shift in new[] { 3f, -3f, 6f, -6f, 9f, -9f, 13f, -13f, 17f, -17f, 22f, -22f })
                    {
                        Vector3 alt = pos + lateral * shift;
                        if (p.InsideWalls(alt, r) && Clear(p, alt, r, A, B, prevIsl, depth))
                        {
                            placed = alt;
                            clear = true;
                            break;
                        }
                    }
                    p.Stat(clear ? "避让其他台阶" : "无法完全避让", 1);
                }
                pos = placed;

                // If the stone's height band meets A's or B's body and it sits within their radius
                // plus its own plus 0.4 m, it is pushed out to that distance. If it is centred on
                // the island, it goes back along the leg.
                foreach (var end in new[] { A, B })
                {
                    if (end.kind == IslandKind.Shore) continue;
                    Vector3 off = Flat(pos - end.top);
                    float keep = end.radius + r + 0.4f;
                    if (pos.y + 3f > end.top.y - end.cliff - end.under && pos.y - depth < end.top.y + 3f && off.magnitude < keep)
                        pos = new Vector3(end.top.x, pos.y, end.top.z) + (off.sqrMagnitude > 0.01f ? off.normalized : -dir) * keep;
                }

                span = Flat(pos - prevPos).magnitude;
                // Overlapping or touching stones first shrink towards 1.6 m. If that is not
                // enough, the stone moves away from the previous one to leave exactly 0.3 m.
                float jump = span - prevR - r;
                if (jump < 0.3f)
                {
                    r = Mathf.Max(1.6f, span - prevR - 0.3f);
                    jump = span - prevR - r;
                }
                if (jump < 0.3f)
                {
                    Vector3 away = Flat(pos - prevPos);
                    if (away.sqrMagnitude < 0.01f) away = dir;
                    away.Normalize();
                    pos = new Vector3(prevPos.x, pos.y, prevPos.z) + away * (prevR + r + 0.3f);
                    span = Flat(pos - prevPos).magnitude;
                    jump = span - prevR - r;
                    p.Stat("台阶推开避免重叠", 1);
                }

                // Bridges and vines need at least 5 m to span, and a plain step with more than 3 m
                // to jump becomes a hard gap unless the leg is assisted.
                if ((kind == StepKind.BridgeGap || kind == StepKind.VineGap) && jump < 5f)
                    kind = StepKind.Normal;
                if (kind == StepKind.Normal && jump > 3f && !assisted)
                {
                    kind = StepKind.HardGap;
                    p.Stat("自动变成远跳", 1);
                }

                var stone = new IslandSpec
                {
                    kind = IslandKind.Step,
                    step = kind,
                    tier = tier,
                    top = pos,
                    radius = r,
                    yaw = rng.R(0f, 360f),
                    shapeSeed = rng.Int(),
                    bump = rng.R(0.1f, 0.5f),
                    flat = r * 0.4f,
                    stretch = rng.R(0.8f, 1.25f),
                    prev = prevIsl.id,
                };
                float shapeRoll = rng.F();
                // Shape odds: 45% disc, 30% pillar, 15% slab, 10% arch. The wall is the rise plus
                // 3–8 m in every case.
                stone.shape = shapeRoll < 0.45f ? Shape.Disc : shapeRoll < 0.75f ? Shape.Pillar : shapeRoll < 0.9f ? Shape.Slab : Shape.Arch;
                float wall = Mathf.Max(up, 0f) + rng.R(3f, 8f);
                switch (stone.shape)
                {
                    case Shape.Pillar:
                        stone.cliff = wall + rng.R(2f, 8f);
                        stone.under = rng.R(2f, 5f) + r * 0.6f;
                        break;
                    case Shape.Disc:
                        stone.cliff = Mathf.Max(wall, rng.R(2f, 4f));
                        stone.under = rng.R(3f, 7f) + r;
                        break;
                    case Shape.Slab:
                        stone.cliff = Mathf.Max(wall * 0.7f, 1.5f);
                        stone.under = rng.R(2f, 4f);
                        stone.tiltX = rng.R(-6f, 6f);
                        stone.tiltZ = rng.R(-6f, 6f);
                        break;
                    default:
                        stone.cliff = wall + rng.R(1f, 5f);
                        stone.under = rng.R(4f, 9f);
                        stone.flat = r * 0.6f;
                        stone.radius = Mathf.Max(r, 2f);
                        break;
                }
                // Cone capped 6 m above sea with a 1.5 m floor. minCliff keeps the climbed wall at
                // least 1.5 m deeper than the rise when overlaps are trimmed.
                stone.under = Mathf.Max(1.5f, Mathf.Min(stone.under, stone.top.y - stone.cliff - (p.seaY + 6f)));
                stone.minCliff = Mathf.Max(1.5f, up + 1.5f);
                Add(p, stone);
                p.Stat("台阶", 1);
                p.Stat("台阶·" + kind, 1);
                if (up > 0.5f)
                {
                    p.Stat("上升台阶", 1);
                    if (up <= 0.7f * climb) p.Stat("上升·轻松(≤70%体力)", 1);
                    else if (up > climb) p.Stat("上升·超过满体力", 1);
                }
                if (up > 0.8f * climb)
                    Log.Info(Cat, $"高台阶: {label} 第 {tier} 段 岛 #{stone.id}（{kind}）要往上爬 {up:F1}m，岛顶高度 {stone.top.y:F0}m，位置 {Log.V(stone.top)}");

                Vector3 fwd = Flat(pos - prevPos).normalized;
                if (fwd.sqrMagnitude < 0.5f) fwd = dir;
                // Helper endpoints sit 80% of the way to each stone's edge, slightly above each
                // top. The first step's start is A's rim point.
                Vector3 vineFrom = prevPos + fwd * (prevR * 0.8f);
                vineFrom.y = prevY + 0.7f;
                Vector3 vineTo = pos - fwd * (r * 0.8f);
                vineTo.y = topY + 0.5f;

                // Only one helper per step. Moving, feather and vent legs, mushroom legs and then
                // per-kind helpers are tried in that order.
                if (moving)
                {
                    stone.helper = "漂流段（看准时机跳）";
                }
                else if (feather)
                {
                    stone.helper = "羽毛段（低重力远跳）";
                    p.Stat("羽毛段台阶", 1);
                }
                else if (vents)
                {
                    // The vent goes on the island being left, 75% out on A or near the previous
                    // stone's centre, and aims 1 m above the new stone.
                    Vector3 ventPos = prevIsl == A ? A.top + fwd * A.radius * 0.75f : prevPos + fwd * prevR * 0.3f;
                    ventPos.y = prevY;
                    p.vents.Add(new VentSpec { id = p.vents.Count, island = prevIsl.id, pos = ventPos, target = new Vector3(pos.x, topY + 1f, pos.z) });
                    stone.helper = "喷气口";
                    p.Stat("喷气口(台阶)", 1);
                }
                else if (bounce
                    && (kind == StepKind.HardRise || kind == StepKind.HardGap || up > 0.5f * climb)
                    && prevIsl.kind != IslandKind.Shore && !prevIsl.mushroom && jump <= 5.5f)
                {
                    // On mushroom legs, hard steps or rises over half of climb put a mushroom on
                    // the island being left. This needs that island not to be the shore, to have
                    // no mushroom yet, and a jump of at most 5.5 m.
                    prevIsl.mushroom = true;
                    prevIsl.mushroomDir = fwd;
                    stone.helper = "蘑菇";
                    p.Stat("弹跳蘑菇", 1);
                    p.Stat("蘑菇段蘑菇", 1);
                }
                else
                {
                    switch (kind)
                    {
                        case StepKind.HardRise:
                        case StepKind.HardGap:
                        {
                            // A hard rise gets a vine below 0.35, a mushroom below 0.6, a midway
                            // ledge below 0.75, else nothing. A hard gap gets a vine below 0.5, a
                            // mushroom below 0.65, else nothing. A mushroom that is not allowed
                            // falls through to the next branch.
                            float roll = rng.F();
                            bool canMushroom = gs.Mushrooms && prevIsl.kind != IslandKind.Shore && jump <= 4.5f && !prevIsl.mushroom;
                            if (roll < (kind == StepKind.HardRise ? 0.35f : 0.5f))
                            {
                                AddVine(p, rng, vineFrom, vineTo, "难点藤蔓", D * 0.9f);
                                stone.helper = "藤蔓";
                            }
                            else if (canMushroom && roll < (kind == StepKind.HardRise ? 0.6f : 0.65f))
                            {
                                prevIsl.mushroom = true;
                                prevIsl.mushroomDir = fwd;
                                stone.helper = "蘑菇";
                                p.Stat("弹跳蘑菇", 1);
                            }
                            else if (kind == StepKind.HardRise && roll < 0.75f)
                            {
                                // The midway ledge sits halfway along the jump and halfway up the
                                // rise.
                                Vector3 ledgePos = prevPos + fwd * (prevR + jump * 0.5f);
                                ledgePos.y = prevY + up * 0.5f;
                                Add(p, new IslandSpec
                                {
                                    kind = IslandKind.Ledge,
                                    shape = Shape.Slab,
                                    tier = tier,
                                    top = ledgePos,
                                    radius = rng.R(1.1f, 1.5f),
                                    cliff = 0.8f,
                                    under = 1.2f,
                                    bump = 0.05f,
                                    flat = 1f,
                                    shapeSeed = rng.Int(),
                                    yaw = rng.R(0f, 360f),
                                });
                                stone.helper = "中途小平台";
                                p.Stat("中途小平台", 1);
                            }
                            else
                            {
                                stone.helper = "无（靠技巧/道具/队友）";
                                p.Stat("无辅助难点", 1);
                            }
                            break;
                        }
                        case StepKind.BridgeGap:
                            // Bridge ends sit just below the vine points, and its break chance is
                            // 0.6 × difficulty, clamped to 1.
                            p.bridges.Add(new BridgeSpec
                            {
                                id = p.bridges.Count,
                                a = vineFrom + Vector3.down * 0.65f,
                                b = vineTo + Vector3.down * 0.45f,
                                width = rng.R(1.4f, 2f),
                                breakChance = Mathf.Clamp01(0.6f * D),
                            });
                            stone.helper = "木桥";
                            p.Stat("木桥", 1);
                            break;
                        case StepKind.VineGap:
                            AddVine(p, rng, vineFrom, vineTo, "长藤蔓", D);
                            stone.helper = "长藤蔓";
                            break;
                        case StepKind.BigDrop:
                            AddVine(p, rng, vineFrom, vineTo, "下降藤蔓", D * 0.5f);
                            stone.helper = "下降藤蔓";
                            break;
                    }
                }

                // Text starting with that character marks the no-helper case, so it counts as
                // bare.
                bool bare = string.IsNullOrEmpty(stone.helper) || stone.helper.StartsWith("无");
                if (assisted) bare = bare && jump > (feather ? 9.5f : 11f);
                // A bare step whose jump is over 4 m going down or 5.5 m otherwise gets a rescue
                // vine, except on moving legs.
                if (!moving && bare && jump > (descending ? 4f : 5.5f))
                {
                    AddVine(p, rng, vineFrom, vineTo, "补救藤蔓", D * 0.5f);
                    stone.helper = "补救藤蔓";
                    p.Stat("补救藤蔓", 1);
                }

                // Hazards apply only to plain and drop steps, and never on vent legs.
                bool hazards = (kind == StepKind.Normal || kind == StepKind.Drop) && !vents;
                if (moving)
                {
                    // Moving stones become flat discs with short walls and bob 5–8 m with a fast
                    // period and spin. Neighbours get opposite phases, 0 or 0.5 with small jitter,
                    // so alternate stones rise while the others fall.
                    stone.shape = Shape.Disc;
                    stone.cliff = Mathf.Max(2.5f, Mathf.Max(up, 0f) + 2f);
                    stone.under = rng.R(1.5f, 3f) + r * 0.5f;
                    stone.under = Mathf.Max(1.5f, Mathf.Min(stone.under, stone.top.y - stone.cliff - (p.seaY + 6f)));
                    stone.tiltX = 0f;
                    stone.tiltZ = 0f;
                    stone.driftFig = 0f;
                    Drifter(p, rng, stone, rng.R(5f, 8f), 0f, rng.R(5.5f, 8.5f), rng.Sign() * rng.R(6f, 14f), "漂流段的岛");
                    if (stone.drift) stone.driftPhase = si % 2 * 0.5f + rng.R(-0.08f, 0.08f);
                    hazards = false;
                }
                // On fire legs, 70% of stones of radius 2.2 m or more get a fire near their centre
                // and then no other hazard.
                if (fire && !moving && stone.radius >= 2.2f && rng.P(0.7f))
                {
                    Vector3 firePos = pos + Quaternion.Euler(0f, rng.R(0f, 360f), 0f) * Vector3.forward * stone.radius * rng.R(0f, 0.3f);
                    p.fires.Add(new FireSpec { id = p.fires.Count, island = stone.id, pos = firePos, period = rng.R(2.8f, 4f), phase = rng.R(0f, 3f) });
                    p.Stat("喷火柱(台阶)", 1);
                    hazards = false;
                }
                if (hazards)
                {
                    // A stone either shakes or drifts, never both. Example: D 1 at tier 7 makes
                    // shaking 15.4% likely.
                    if (gs.ShakyRocks && rng.P(0.11f * D * tierK))
                    {
                        stone.shaky = true;
                        p.Stat("会抖的石头", 1);
                    }
                    else if (gs.Drift && rng.P(0.26f * D * tierK))
                    {
                        stone.driftFig = 0f;
                        // Drifting steps sway across the direction of travel, at heading plus 90°,
                        // and rock 3–7°.
                        Drifter(p, rng, stone, rng.R(4f, 8f), rng.R(2f, 4.5f), rng.R(12f, 18f), 0f, "漂移小岛(台阶)",
                            rng.R(3f, 7f), 0f, Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg + 90f);
                    }
                    if (gs.Slippery && rng.P(0.14f * D * tierK))
                    {
                        stone.slippery = true;
                        p.Stat("滑溜岩壁", 1);
                    }
                    // Spikes need a 2.4 m radius and a steady stone; otherwise thorns may appear
                    // instead, at odds not scaled by tier.
                    if (gs.Spikes && stone.radius >= 2.4f && !stone.shaky && rng.P(0.08f * D * tierK))
                    {
                        stone.spike = true;
                        p.Stat("尖刺陷阱", 1);
                    }
                    else if (gs.Poison && !stone.shaky && rng.P(0.06f * D))
                    {
                        stone.thorns = true;
                        p.Stat("荆棘", 1);
                    }
                    // A poison patch goes on the wall facing back towards the previous stone,
                    // within 25°, at a depth within the rise.
                    if (gs.Poison && up > 2f && rng.P(0.12f * D * tierK))
                    {
                        p.patches.Add(new PatchSpec
                        {
                            id = p.patches.Count,
                            island = stone.id,
                            angle = Mathf.Atan2(-fwd.x, -fwd.z) * Mathf.Rad2Deg + rng.R(-25f, 25f),
                            depth = rng.R(0.8f, Mathf.Max(1f, up - 0.5f)),
                            size = rng.R(1.2f, 2.2f),
                        });
                        p.Stat("毒菌(台阶)", 1);
                    }
                }
                if (rng.P(0.6f * gs.DecorDensity) && stone.radius >= 3f && !stone.spike)
                    stone.decor = stone.radius >= 5f ? 2 : 1;

                prevPos = pos;
                prevR = r;
                prevY = topY;
                prevIsl = stone;
            }

            // After the loop the last stone, or A when there were none, is the starting point for
            // the hop onto B.
            Vector3 toEnd = Flat(Q - prevPos).normalized;
            if (toEnd.sqrMagnitude < 0.5f) toEnd = dir;
            // A vent leg that placed any stone and climbs gets a final vent aiming just inside B's
            // rim.
            if (vents && prevIsl != A && !descending)
            {
                Vector3 ventPos = prevPos + toEnd * prevR * 0.3f;
                ventPos.y = prevY;
                Vector3 target = Q + toEnd * Mathf.Min(4f, B.radius * 0.3f);
                target.y = B.top.y + 1f;
                p.vents.Add(new VentSpec { id = p.vents.Count, island = prevIsl.id, pos = ventPos, target = target });
                p.Stat("喷气口(登岛)", 1);
            }

            // The final hop gets a vine when going down more than 6 m or over a gap above 4 m.
            // When climbing, it gets a vine if B's wall is taller than climb height, or else when
            // the gap is over 4.5 m.
            float lastGap = Flat(Q - prevPos).magnitude - prevR;
            if (descending)
            {
                Vector3 from = prevPos + toEnd * prevR * 0.8f;
                from.y = prevY + 0.7f;
                Vector3 to = Q - toEnd * 1.5f;
                to.y = B.top.y + 0.6f;
                if (prevY - B.top.y > 6f || lastGap > 4f)
                    AddVine(p, rng, from, to, "下降藤蔓", D * 0.5f);
            }
            else if (B.top.y - prevY > climb)
            {
                // Climbing a wall taller than full climb height needs the vine whatever the gap.
                Vector3 from = prevPos + toEnd * prevR * 0.8f;
                from.y = prevY + 0.7f;
                Vector3 to = Q + toEnd * 0.5f;
                to.y = B.top.y + 0.6f;
                AddVine(p, rng, from, to, "登岛藤蔓(墙太高)", D * 0.4f);
                p.Stat("登岛藤蔓·墙太高", 1);
                Log.Info(Cat, $"高台阶: {label} 第 {tier} 段 登上 {B.kind}#{B.id} 要爬 {B.top.y - prevY:F1}m，超过满体力，加了一条藤蔓");
            }
            else if (lastGap > 4.5f)
            {
                // Reachable height but a wide gap; the vine's rot odds are scaled by 0.6.
                Vector3 from = prevPos + toEnd * prevR * 0.8f;
                from.y = prevY + 0.7f;
                Vector3 to = Q + toEnd * 0.5f;
                to.y = B.top.y + 0.6f;
                AddVine(p, rng, from, to, "登岛藤蔓", D * 0.6f);
                p.Stat("登岛藤蔓", 1);
            }
        }

        /// <summary>
        /// A spot is clear when no island, other than a, b, prev and ledges, lies within r + Reach
        /// + 1.5 m horizontally while its height band overlaps from depth below to 3 m above c.
        /// Blockers are tested with a 9 m box running from 6 m below c to 3 m above.
        /// </summary>
        static bool Clear(Plan p, Vector3 c, float r, IslandSpec a, IslandSpec b, IslandSpec prev, float depth = 8f)
        {
            foreach (var s in p.islands)
            {
                if (s == a || s == b || s == prev || s.kind == IslandKind.Ledge) continue;
                if (new Vector2(c.x - s.top.x, c.z - s.top.z).magnitude > r + s.Reach + 1.5f) continue;
                if (c.y + 3f > s.MoveLo && s.MoveHi > c.y - depth) return false;
            }
            foreach (var blocker in p.blockers)
            {
                var box = new Bounds(c + Vector3.down * 1.5f, new Vector3(r * 2f + 1.5f, 9f, r * 2f + 1.5f));
                if (blocker.Intersects(box)) return false;
            }
            return true;
        }

        /// <summary>
        /// A vine steeper than half its horizontal length plus 1 m becomes a line of footholds
        /// instead. Example: 6 m across and 5 m up exceeds 4 m.
        /// </summary>
        static void AddVine(Plan p, Rng rng, Vector3 a, Vector3 b, string note, float rotScale)
        {
            float flat = Flat(b - a).magnitude;
            if (Mathf.Abs(b.y - a.y) > 0.5f * flat + 1f)
            {
                Footholds(p, rng, a, b, note);
                return;
            }
            float len = (b - a).magnitude;
            // Sag is -0.6 to -2.4 m, scaled down for vines under 12 m; a vine whose height is more
            // than 1.2× its horizontal length hangs only 0.3 m. Rot odds are 0.38 × rotScale when
            // rotting vines are on.
            float hang = Mathf.Abs(b.y - a.y) / Mathf.Max(1f, flat) > 1.2f ? -0.3f : -rng.R(0.6f, 2.4f) * Mathf.Clamp01(len / 12f);
            var vine = new VineSpec
            {
                id = p.vines.Count,
                from = a,
                to = b,
                hang = hang,
                note = note,
                rot = p.g.RotVines && rng.P(Mathf.Clamp01(0.38f * rotScale)),
                rotTime = rng.R(5f, 8f),
            };
            p.vines.Add(vine);
            p.Stat(vine.rot ? "腐朽藤蔓" : "普通藤蔓", 1);
        }

        /// <summary>
        /// Spaces footholds evenly between the two points, 0.6 m under the straight line,
        /// alternating 1.4–2.2 m to either side. Count is one per 45% of climb height, minus one,
        /// clamped to 1..6. Example: climb 10 and 20 m up give 4 ledges 4 m apart.
        /// </summary>
        static void Footholds(Plan p, Rng rng, Vector3 a, Vector3 b, string note)
        {
            float climb = p.g.ClimbHeight;
            float dy = b.y - a.y;
            int count = Mathf.Clamp(Mathf.CeilToInt(Mathf.Abs(dy) / (0.45f * climb)) - 1, 1, 6);
            Vector3 dir = Flat(b - a);
            if (dir.sqrMagnitude < 0.01f) dir = p.f;
            dir.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            float s = rng.Sign();
            for (int i = 1; i <= count; i++)
            {
                float t = (float)i / (count + 1);
                Vector3 pos = Vector3.Lerp(a, b, t);
                pos.y = a.y + dy * t - 0.6f;
                pos += side * s * rng.R(1.4f, 2.2f);
                s = -s;
                Add(p, new IslandSpec
                {
                    kind = IslandKind.Ledge,
                    shape = Shape.Slab,
                    tier = 0,
                    top = pos,
                    radius = rng.R(1.3f, 1.7f),
                    cliff = 0.9f,
                    under = 1.2f,
                    bump = 0.05f,
                    flat = 1.2f,
                    shapeSeed = rng.Int(),
                    yaw = rng.R(0f, 360f),
                });
            }
            p.Stat("陡处改成落脚石(" + note + ")", 1);
            p.Stat("落脚石", count);
        }

        // ---------- 装饰与道具 ----------

        static void DecorateMains(Plan p, Rng rng, List<IslandSpec> mains, IslandSpec throne, float D)
        {
            // Sets decoration, waterfalls, ruins, spores, slippery walls, poison patches, spiders
            // and mushrooms on each main by its tier. It then sets the throne's and treasure
            // islands' decoration.
            var g = p.g;
            int n = mains.Count;
            foreach (var m in mains)
            {
                float t = (float)m.tier / Mathf.Max(1, n);
                // Decoration follows area, r² / 26 at the given density, clamped to 8..70.
                m.decor = Mathf.Clamp(Mathf.RoundToInt(m.radius * m.radius / 26f * g.DecorDensity), 8, 70);
                m.waterfalls = rng.P(0.75f) ? (m.radius > 36f && rng.P(0.4f) ? 2 : 1) : 0;
                m.bigRuins = m.theme != Theme.Temple && rng.P(0.7f) ? 1 : 0;
                // Spore odds rise from 0.35 at the first tier to 0.65 at the last.
                if (g.Poison && rng.P(0.35f + 0.3f * t))
                {
                    m.spores = true;
                    p.Stat("孢子", 1);
                }
                if (g.Slippery && m.tier >= 2 && rng.P(0.2f * D))
                {
                    m.slippery = true;
                    p.Stat("滑溜悬崖", 1);
                }
                if (g.Poison && m.tier >= 1)
                {
                    // Patch count is a random 0..(3 + tier/2) scaled by difficulty. The patches
                    // sit on the wall facing the previous route node within 45°, between 2 m and
                    // cliff minus 1.5 m down.
                    int count = Mathf.RoundToInt(rng.I(0, 3 + m.tier / 2) * D);
                    int idx = p.route.IndexOf(m.id);
                    Vector3 from = idx <= 0 ? p.S : p.Get(p.route[idx - 1]).top;
                    Vector3 toward = Flat(from - m.top).normalized;
                    float baseAngle = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
                    for (int i = 0; i < count; i++)
                    {
                        p.patches.Add(new PatchSpec
                        {
                            id = p.patches.Count,
                            island = m.id,
                            angle = baseAngle + rng.R(-45f, 45f),
                            depth = rng.R(2f, m.cliff - 1.5f),
                            size = rng.R(1.5f, 3f),
                        });
                        p.Stat("毒菌(主岛)", 1);
                    }
                }
                if (g.Spiders && m.tier >= 2 && rng.P(0.45f * D))
                {
                    int idx = p.route.IndexOf(m.id);
                    if (idx > 0)
                    {
                        // The spider sits at 95% of the radius on the edge facing the previous
                        // route node.
                        Vector3 outward = Flat(p.Get(p.route[idx - 1]).top - m.top).normalized;
                        p.spiders.Add(new SpiderSpec
                        {
                            id = p.spiders.Count,
                            island = m.id,
                            edge = m.top + outward * m.radius * 0.95f,
                            outward = outward,
                        });
                        p.Stat("蜘蛛", 1);
                    }
                }
                if (g.Mushrooms && rng.P(0.4f))
                {
                    // This may replace a mushroom direction already set by the theme stage or by a
                    // ladder.
                    m.mushroom = true;
                    m.mushroomDir = rng.Sign() > 0f ? p.r : -p.r;
                    p.Stat("弹跳蘑菇", 1);
                }
            }
            throne.decor = Mathf.RoundToInt(14f * g.DecorDensity);
            throne.waterfalls = 2;
            foreach (var s in p.islands)
            {
                if (s.kind != IslandKind.Treasure) continue;
                s.decor = 2;
                if (g.Spikes && rng.P(0.5f * D)) s.spike = true;
            }
        }

        /// <summary>
        /// Beehives go on still mains from tier 2 and on treasure islands, each island used at most
        /// once. Supplies go round-robin to treasure islands for two of every five, and otherwise
        /// to random steady steps of radius 2.2 m or more.
        /// </summary>
        static void PlaceItems(Plan p, Rng rng, List<IslandSpec> mains)
        {
            var g = p.g;
            if (g.Bees && g.BeehiveCount > 0)
            {
                var spots = mains.Where(m => m.tier >= 2 && !m.drift && !m.shaky).ToList();
                spots.AddRange(p.islands.Where(s => s.kind == IslandKind.Treasure && !s.drift && !s.shaky));
                for (int i = 0; i < g.BeehiveCount && spots.Count > 0; i++)
                {
                    var s = spots[rng.I(0, spots.Count)];
                    spots.Remove(s);
                    float ang = rng.R(0f, Mathf.PI * 2f);
                    Vector3 pos = s.top + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * s.radius * rng.R(0.35f, 0.65f) + Vector3.up * 1.5f;
                    p.items.Add(new ItemSpec { role = "beehive", pos = pos, island = s.id });
                }
            }
            if (g.Supplies && g.SupplyCount > 0)
            {
                var treasures = p.islands.Where(s => s.kind == IslandKind.Treasure).ToList();
                var steps = p.islands.Where(s => s.kind == IslandKind.Step && s.radius >= 2.2f && !s.spike && !s.shaky && !s.drift).ToList();
                for (int i = 0; i < g.SupplyCount; i++)
                {
                    IslandSpec s;
                    // With no treasure and no eligible step, supply placement stops early.
                    if (treasures.Count > 0 && i % 5 < 2) s = treasures[i % treasures.Count];
                    else if (steps.Count > 0) s = steps[rng.I(0, steps.Count)];
                    else break;
                    float roll = rng.F();
                    // Role odds: 35% piton, 35% rope, 15% vine shooter, 15% rope shooter, placed
                    // within 45% of the radius and 1.2 m up.
                    string role = roll < 0.35f ? "piton" : roll < 0.7f ? "rope" : roll < 0.85f ? "vineshooter" : "ropeshooter";
                    float ang = rng.R(0f, Mathf.PI * 2f);
                    Vector3 pos = s.top + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * s.radius * rng.R(0f, 0.45f) + Vector3.up * 1.2f;
                    p.items.Add(new ItemSpec { role = role, pos = pos, island = s.id });
                    p.Stat("补给·" + role, 1);
                }
            }
        }
    }
}
