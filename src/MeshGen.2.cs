/*
 * Builds procedural Unity meshes: a layered island from a seeded spec, a spawn beach from a
 * sampled height field, and simple primitives. Island stacks vertex rings: concentric top rings, a
 * duplicated rim, cliff layers, and underside layers that shrink toward an offset point. Top
 * triangles go into submesh 0 and side triangles into submesh 1. Island and Beach set vertex
 * colours and switch to 32-bit indices past 65000 vertices. The primitives share Finish, which
 * sets vertices, triangles and UVs and then recomputes normals, tangents and bounds.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SkyfallIsles
{
    /// <summary>程序化网格。岛 = 起伏的顶面 + 波浪状的崖壁 + 收尖的底部。</summary>
    internal static class MeshGen
    {
        public static Mesh Island(IslandSpec s, Color topColor)
        {
            Rng r = new Rng(s.shapeSeed);
            // The radius is floored at 0.8. Non-shard islands get round(R × 2.2) sides clamped to
            // 14–64, so R = 10 gives 22 sides.
            float R = Mathf.Max(0.8f, s.radius);
            int sides = s.shape == Shape.Shard ? r.I(6, 10)
                      : Mathf.Clamp(Mathf.RoundToInt(R * 2.2f), 14, 64);
            // 顶面环数随半径，崖壁与底部的层数随高度
            int rings = Mathf.Clamp(Mathf.RoundToInt(R / 3f), 2, 10);
            int cliffN = Mathf.Clamp(Mathf.RoundToInt(s.cliff / 2.5f), 2, 10);
            int underN = s.under > 0.1f ? Mathf.Clamp(Mathf.RoundToInt(s.under / 4f), 2, 10) : 0;

            // 轮廓：2–6 阶正弦叠加的起伏
            float[] amp = new float[7], ph = new float[7];
            float k = s.shape == Shape.Shard ? .16f : s.shape == Shape.Beach ? .05f : .09f;
            // Harmonics 2–6 get amplitudes up to k, divided by k2/2 so higher ones are weaker.
            // Slots 0 and 1 stay unused. Outline's result scales the radius and is clamped to
            // 0.7–1.3.
            for (int k2 = 2; k2 <= 6; k2++) { amp[k2] = r.R(0, k) / (k2 * .5f); ph[k2] = r.R(0, 6.283f); }
            float Outline(float th)
            {
                float o = 1f;
                for (int k2 = 2; k2 <= 6; k2++) o += amp[k2] * Mathf.Sin(k2 * th + ph[k2]);
                return Mathf.Clamp(o, .7f, 1.3f);
            }

            // —— 顶面：多频起伏，锥形 → 平坦出生区 ——
            float ph1 = r.R(0, 6.3f), ph2 = r.R(0, 6.3f), ph3 = r.R(0, 6.3f);
            float TopH(float x, float z, float rr)
            {
                float n = .55f * Mathf.Sin(x * .21f + ph1) * Mathf.Sin(z * .17f + ph2)
                        + .45f * Mathf.Sin((x * .6f + z * .8f) * .35f + ph3);
                // rr is the ring fraction, not a distance. The blend t is 0 up to flat/R and eases
                // to 1 at the rim, so the middle stays at height 0.
                float t = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(s.flat / R, 1f, rr));
                return s.bump * n * t;
            }

            // 悬岩
            float p1 = r.R(0, 6.3f), p2 = r.R(0, 6.3f), p3 = r.R(0, 6.3f);
            float[] lumpA = new float[cliffN + 1];
            // r.P(.25) decides per cliff layer whether it gets an extra outward bulge of r.R(.04,
            // .10). Slot 0 is unused.
            for (int k2 = 1; k2 <= cliffN; k2++) lumpA[k2] = r.P(.25f) ? r.R(.04f, .10f) : 0f;
            // This sets the underside point's offset, up to ±15% of R per axis. It is applied in
            // proportion to depth.
            Vector2 under = new Vector2(r.R(-.15f, .15f), r.R(-.15f, .15f)) * R;
            // X and Z are scaled inversely to stretch. The 0.3 floor bounds the Z factor at 3.33.
            float sx = s.stretch, sz = 1f / Mathf.Max(.3f, s.stretch);

            var v = new List<Vector3>(); var t = new List<int>(); var uv = new List<Vector2>(); var c = new List<Color>();
            var side = new List<int>();
            // Each ring repeats its first vertex at 2π, so there are sides + 1 vertices per ring
            // and UVs do not wrap across the seam.
            int NS = sides + 1;
            v.Add(new Vector3(0, TopH(0, 0, 0), 0)); uv.Add(Vector2.zero); c.Add(topColor);
            // 顶面：从中心向外的同心环
            for (int i = 1; i <= rings; i++)
            {
                float u = (float)i / rings;
                for (int j = 0; j <= sides; j++)
                {
                    float th = (float)j / sides * Mathf.PI * 2;
                    float rad = R * Outline(th) * u;
                    float X = Mathf.Sin(th) * rad * sx, Z = Mathf.Cos(th) * rad * sz;
                    float Y = TopH(X, Z, u);
                    v.Add(new Vector3(X, Y, Z)); uv.Add(new Vector2(X, Z) * .1f); c.Add(topColor);
                }
            }
            // This fan joins the centre vertex to the first ring, which occupies indices 1..NS.
            for (int j = 0; j < sides; j++) { t.Add(0); t.Add(1 + j); t.Add(1 + j + 1); }
            for (int i = 1; i < rings; i++)
            {
                int a = 1 + (i - 1) * NS, b = 1 + i * NS;
                for (int j = 0; j < sides; j++)
                {
                    t.Add(a + j); t.Add(b + j); t.Add(b + j + 1);
                    t.Add(a + j); t.Add(b + j + 1); t.Add(a + j + 1);
                }
            }

            // 外沿：复制最外一环作为侧面的起点（侧面用自己的 UV 和颜色）
            int innerRing = 1 + (rings - 1) * NS;
            float peR = 2f * Mathf.PI * R;
            int skirt = v.Count;
            for (int j = 0; j <= sides; j++)
            {
                Vector3 q = v[innerRing + j];
                v.Add(q); uv.Add(new Vector2(j / (float)sides * peR * .1f, q.y * .1f)); c.Add(Color.white);
            }

            // 崖壁各层：轮廓上再叠几条低频扰动，各自相位独立
            var ring = new List<int> { skirt };
            for (int li = 1; li <= cliffN; li++)
            {
                int start = v.Count;
                // BaseY descends linearly, so the last cliff layer sits exactly at -cliff.
                float f = (float)li / cliffN, baseY = -s.cliff * f;
                for (int j = 0; j <= sides; j++)
                {
                    float th = (float)j / sides * Mathf.PI * 2;
                    // Beach outlines flare out to 1.3× at the bottom. Other shapes wobble with two
                    // sines whose phase shifts per layer, add the layer's bulge and taper by up to
                    // 3%.
                    float jitter = s.shape == Shape.Beach
                        ? Outline(th) * (1f + .3f * f)                    // 沙滩：越往下越往外铺
                        : Outline(th)
                          * (1f + .07f * Mathf.Sin(5 * th + li * 1.3f + p1)
                                 + .05f * Mathf.Sin(9 * th + li * .7f + p2)
                                 + lumpA[li] - .03f * li / cliffN);         // 越往下略收
                    float rad = R * jitter;
                    float X = Mathf.Sin(th) * rad * sx, Z = Mathf.Cos(th) * rad * sz;
                    v.Add(new Vector3(X, baseY, Z)); uv.Add(new Vector2(j / (float)sides * peR * .1f, baseY * .1f)); c.Add(Color.white);
                }
                ring.Add(start);
            }
            // 底部各层：逐层收向一个偏移的尖
            for (int li = 1; li <= underN; li++)
            {
                int start = v.Count;
                // Depth follows f^1.15 and radius shrinks by (1 − f)^0.85, reaching 0 at the last
                // layer. That last ring collapses onto the point at offset under. At f = 0.5, the
                // radius factor is about 0.555.
                float f = (float)li / underN, baseY = -s.cliff - s.under * Mathf.Pow(f, 1.15f);
                for (int j = 0; j <= sides; j++)
                {
                    float th = (float)j / sides * Mathf.PI * 2;
                    float jitter = Outline(th) * Mathf.Pow(1f - f, .85f) * (1f + .12f * Mathf.Sin(4 * th + li * 1.1f + p3));
                    float X = Mathf.Sin(th) * R * jitter * sx + under.x * f, Z = Mathf.Cos(th) * R * jitter * sz + under.y * f;
                    v.Add(new Vector3(X, baseY, Z)); uv.Add(new Vector2(j / (float)sides * peR * .1f, baseY * .1f)); c.Add(Color.white);
                }
                ring.Add(start);
            }
            // 相邻两环之间连成侧面；没有底部时闭合到尖端
            for (int li = 0; li < ring.Count - 1; li++)
            {
                int a = ring[li], b = ring[li + 1];
                for (int j = 0; j < sides; j++)
                {
                    // Each pair of ring segments becomes a quad split into two triangles in the
                    // side submesh.
                    side.Add(a + j + 1); side.Add(a + j); side.Add(b + j);
                    side.Add(a + j + 1); side.Add(b + j); side.Add(b + j + 1);
                }
            }
            // With no underside, the last cliff ring is also at -cliff, so the fan to this tip
            // makes a flat bottom cap.
            if (underN == 0)
            {
                int a = ring[ring.Count - 1], tip = v.Count;
                v.Add(new Vector3(0, -s.cliff, 0)); uv.Add(Vector2.zero); c.Add(Color.white);
                for (int j = 0; j < sides; j++) { side.Add(tip); side.Add(a + j + 1); side.Add(a + j); }
            }

            var m = new Mesh { name = "SKI_Island_" + s.id };
            // 16-bit indices cannot address more than 65535 vertices.
            if (v.Count > 65000) m.indexFormat = IndexFormat.UInt32;
            m.SetVertices(v); m.SetUVs(0, uv); m.SetColors(c); m.subMeshCount = 2;
            m.SetTriangles(t, 0); m.SetTriangles(side, 1);
            m.RecalculateNormals(); m.RecalculateTangents(); m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// 出生点沙滩：沿场景探测到的高度场铺一张网格，没找到地表的格子放到海面下 6m。
        /// sink 把出生点附近整体压低；离中心 R−12 起往外收口到海面下 6m。
        /// islands 是出生点附近的岛：顶面不能高过它们。
        /// </summary>
        public static Mesh Beach(SceneInfo info, float seaY, Color col, float sink = 0f,
                                 List<IslandSpec> islands = null)
        {
            // The heights are an n × n grid stored at x + z × n, starting at beachOrigin with
            // beachStep spacing. Cells with no detected ground (NaN) fall to seaY − 6.
            int n = info.beachN;
            float step = info.beachStep, R0 = info.beachR;
            Vector3 center = info.spawnCenter;
            var v = new List<Vector3>(n * n); var uv = new List<Vector2>(n * n);
            var c = new List<Color>(n * n); var t = new List<int>();
            for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
            {
                float wx = info.beachOrigin.x + x * step, wz = info.beachOrigin.z + z * step;
                float h = info.beachH[x + z * n];
                if (float.IsNaN(h)) h = seaY - 6f;
                float rr = new Vector2(wx - center.x, wz - center.z).magnitude;
                // K ramps from 0 at R0 − 12 to 1 at R0 and is squared for the blend toward seaY −
                // 6. With R0 = 60 and rr = 54, k = 0.5 and the weight is 0.25.
                float k = Mathf.Clamp01((rr - (R0 - 12f)) / 12f);
                // Sink applies fully within 40 units of the centre and fades to nothing by 46.
                h -= sink * (1f - Mathf.Clamp01((rr - 40f) / 6f));
                h = Mathf.Lerp(h, seaY - 6f, k * k);
                if (islands != null)
                    foreach (IslandSpec o in islands)
                    {
                        float ddx = wx - o.top.x, ddz = wz - o.top.z, rad2 = o.radius + 2f;
                        // Points within radius + 2 of an island are capped 1.2 below its top. This
                        // runs after sink and the edge blend, so the cap wins.
                        if (ddx * ddx + ddz * ddz <= rad2 * rad2) h = Mathf.Min(h, o.top.y - 1.2f);
                    }
                v.Add(new Vector3(wx, h, wz));
                uv.Add(new Vector2(wx, wz) * .1f); c.Add(col);
            }
            for (int z = 0; z < n - 1; z++)
                for (int x = 0; x < n - 1; x++)
                {
                    // Corner a is joined with its +x neighbour b, its +z neighbour cc and the
                    // diagonal d to form two triangles per cell.
                    int a = x + z * n, b = a + 1, cc = a + n, d = cc + 1;
                    t.Add(a); t.Add(cc); t.Add(d); t.Add(a); t.Add(d); t.Add(b);
                }
            var m = new Mesh { name = "SKI_Beach" };
            if (v.Count > 65000) m.indexFormat = IndexFormat.UInt32;
            m.SetVertices(v); m.SetUVs(0, uv); m.SetColors(c); m.SetTriangles(t, 0);
            m.RecalculateNormals(); m.RecalculateTangents(); m.RecalculateBounds();
            return m;
        }

        /// <summary>平放的正方形，UV 按世界尺寸缩放。</summary>
        public static Mesh Plane(float size, float uvScale)
        {
            // The four corners sit at y = 0, and UVs are world x/z times uvScale.
            float h = size * .5f;
            var v = new List<Vector3> { new Vector3(-h, 0, -h), new Vector3(-h, 0, h),
                                        new Vector3(h, 0, h), new Vector3(h, 0, -h) };
            var uv = new List<Vector2>();
            foreach (Vector3 p in v) uv.Add(new Vector2(p.x, p.z) * uvScale);
            return Finish("SKI_Plane", v, new List<int> { 0, 1, 2, 0, 2, 3 }, uv);
        }

        public static Mesh Box(Vector3 size)
        {
            Vector3 h = size * .5f;
            var v = new List<Vector3>(); var t = new List<int>(); var uv = new List<Vector2>();
            // Face builds a quad centred at c and spanned by ±u and ±w. Every face has its own
            // four vertices, so the edges stay hard after normal recalculation.
            void Face(Vector3 c, Vector3 u, Vector3 w)
            {
                int i = v.Count;
                v.Add(c - u - w); v.Add(c - u + w); v.Add(c + u + w); v.Add(c + u - w);
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(0, 1)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(1, 0));
                t.Add(i); t.Add(i + 1); t.Add(i + 2); t.Add(i); t.Add(i + 2); t.Add(i + 3);
            }
            Vector3 x = new Vector3(h.x, 0, 0), y = new Vector3(0, h.y, 0), z = new Vector3(0, 0, h.z);
            Face(y, x, z); Face(-y, -x, z); Face(x, -y, z); Face(-x, y, z); Face(z, x, -y); Face(-z, -x, -y);
            return Finish("SKI_Box", v, t, uv);
        }

        public static Mesh Cylinder(float r0, float r1, float height, int sides, bool caps = true)
        {
            var v = new List<Vector3>(); var t = new List<int>(); var uv = new List<Vector2>();
            // Vertex 2i is the bottom point at radius r0 and 2i + 1 is the top point at radius r1.
            // The seam column repeats at i = sides.
            for (int i = 0; i <= sides; i++)
            {
                float th = (float)i / sides * Mathf.PI * 2;
                Vector3 dir = new Vector3(Mathf.Sin(th), 0, Mathf.Cos(th));
                v.Add(dir * r0); v.Add(dir * r1 + Vector3.up * height);
                uv.Add(new Vector2((float)i / sides, 0)); uv.Add(new Vector2((float)i / sides, height * .2f));
            }
            for (int i = 0; i < sides; i++)
            {
                int a = i * 2;
                t.Add(a + 3); t.Add(a + 1); t.Add(a); t.Add(a + 3); t.Add(a); t.Add(a + 2);
            }
            if (caps)
            {
                // The cap centres are appended after the side vertices and fanned to the bottom
                // and top rings.
                int c0 = v.Count; v.Add(Vector3.zero); uv.Add(Vector2.zero);
                int c1 = v.Count; v.Add(Vector3.up * height); uv.Add(Vector2.zero);
                for (int i = 0; i < sides; i++)
                {
                    t.Add(c1); t.Add(i * 2 + 1); t.Add(i * 2 + 3);
                    t.Add(c0); t.Add(i * 2 + 2); t.Add(i * 2);
                }
            }
            return Finish("SKI_Cyl", v, t, uv);
        }

        public static Mesh Dome(float radius, float height, int sides = 16, int rings = 6)
        {
            var v = new List<Vector3>(); var t = new List<int>(); var uv = new List<Vector2>();
            v.Add(Vector3.up * height); uv.Add(new Vector2(.5f, .5f));
            int NS = sides + 1;
            for (int i = 1; i <= rings; i++)
            {
                // The polar angle runs from the apex to 90°, so the last ring lies at y = 0 with
                // the full radius.
                float a = (float)i / rings * Mathf.PI * .5f;
                float rad = Mathf.Sin(a) * radius, Y = Mathf.Cos(a) * height;
                for (int j = 0; j <= sides; j++)
                {
                    float th = (float)j / sides * Mathf.PI * 2;
                    v.Add(new Vector3(Mathf.Sin(th) * rad, Y, Mathf.Cos(th) * rad));
                    uv.Add(new Vector2((float)j / sides, (float)i / rings));
                }
            }
            for (int j = 0; j < sides; j++) { t.Add(0); t.Add(1 + j); t.Add(2 + j); }
            for (int i = 1; i < rings; i++)
            {
                int a = 1 + (i - 1) * NS, b = 1 + i * NS;
                for (int j = 0; j < sides; j++)
                {
                    t.Add(a + j); t.Add(b + j); t.Add(b + j + 1);
                    t.Add(a + j); t.Add(b + j + 1); t.Add(a + j + 1);
                }
            }
            // An extra vertex at the origin fans the last ring shut as the base.
            int rim = v.Count; v.Add(Vector3.zero); uv.Add(new Vector2(.5f, .5f));
            int last = 1 + (rings - 1) * NS;
            for (int j = 0; j < sides; j++) { t.Add(rim); t.Add(last + j + 1); t.Add(last + j); }
            return Finish("SKI_Dome", v, t, uv);
        }

        /// <summary>
        /// 团块：球面加低频正弦起伏，flatten 压扁 y 方向。
        /// </summary>
        public static Mesh Blob(float radius, int seed, float lump = .25f, float flatten = 1f)
        {
            Rng r = new Rng(seed);
            float ph1 = r.R(0, 6.3f), ph2 = r.R(0, 6.3f), ph3 = r.R(0, 6.3f);
            int LAT = 8, LON = 12;
            var v = new List<Vector3>(); var t = new List<int>(); var uv = new List<Vector2>();
            for (int i = 0; i <= LAT; i++)
            {
                float la = (float)i / LAT * Mathf.PI;
                for (int j = 0; j <= LON; j++)
                {
                    float th = (float)j / LON * Mathf.PI * 2;
                    Vector3 dir = new Vector3(Mathf.Sin(la) * Mathf.Sin(th), Mathf.Cos(la), Mathf.Sin(la) * Mathf.Cos(th));
                    // Each half-term is at most 0.5, so the radius varies within ±lump. Flatten
                    // then scales y after the lump is applied.
                    float rr = 1f + lump * (.5f * Mathf.Sin(dir.x * 3.1f + ph1) * Mathf.Sin(dir.y * 2.7f + ph2) + .5f * Mathf.Sin(dir.z * 3.7f + ph3));
                    Vector3 p = dir * radius * rr; p.y *= flatten;
                    v.Add(p); uv.Add(new Vector2((float)j / LON, (float)i / LAT));
                }
            }
            int NS = LON + 1;
            for (int i = 0; i < LAT; i++)
                for (int j = 0; j < LON; j++)
                {
                    int a = i * NS + j, b = (i + 1) * NS + j;
                    t.Add(a); t.Add(b + 1); t.Add(a + 1);
                    t.Add(a); t.Add(b); t.Add(b + 1);
                }
            return Finish("SKI_Blob", v, t, uv);
        }

        /// <summary>
        /// Finish sets no vertex colours and keeps the default index format.
        /// </summary>
        static Mesh Finish(string name, List<Vector3> v, List<int> t, List<Vector2> uv)
        {
            var m = new Mesh { name = name };
            m.SetVertices(v); m.SetTriangles(t, 0); m.SetUVs(0, uv);
            m.RecalculateNormals(); m.RecalculateTangents(); m.RecalculateBounds();
            return m;
        }
    }
}
