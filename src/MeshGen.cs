/*
 * Generates procedural Unity meshes: a seeded, faceted floating island split into three submeshes
 * by slope, a beach heightfield sampled from cached ground heights and carved down beneath
 * islands, and small helper shapes. Island() lays out concentric vertex rings (dish, cornice
 * skirt, cliff wall, underside), then stitches each neighbouring ring pair into a band and sorts
 * every triangle by its rotated normal. The primitives share Finish(), which does the normal,
 * tangent and bounds recalculation. Island() also writes the static face counters, so they
 * describe only the latest island build.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SkyfallIsles;

/// <summary>
/// Stateless except for lastDarkFaces and lastShoulderFaces, which every Island() call overwrites;
/// read them straight after the build they should describe.
/// </summary>
internal static class MeshGen
{
    /// <summary>Normal.y above which a facet counts as standable.</summary>
    public const float StandableNormalY = 0.68f;

    /// <summary>The darkened / shoulder face counts from the last Island() build.</summary>
    public static int lastDarkFaces, lastShoulderFaces;

    /// <summary>A faceted airborne island: seeded outline dish, cornice shoulder, faceted sheared sides and an optional
    /// tapered underside. Beach-shaped islands keep a flat rim and a plain coast; Shard keeps a spikier outline.</summary>
    public static Mesh Island(IslandSpec s, Color topColor, Quaternion rot)
    {
        // Every random draw below comes from this seeded stream in a fixed order, so reordering or
        // adding draws changes every island made from an existing seed.
        var rng = new Rng(s.shapeSeed);
        // The 0.8 floor keeps the grid formulas and the flat/R division in TopH away from a zero
        // or tiny radius.
        float R = Mathf.Max(0.8f, s.radius), H = s.cliff;
        bool beached = s.shape == Shape.Beach;                                // white sandy surface, full coast treatment
        // shape grids scale with size: a small islet doesn't spend a 72-gon on a 3m disc
        int grid = Mathf.Clamp(Mathf.RoundToInt(R * 2.6f), 24, 72);           // sides around the outline
        int rings = Mathf.Clamp(Mathf.RoundToInt(R / 3f), 2, 10);             // top fan rings: small dish
        int wgrid = Mathf.Clamp(Mathf.RoundToInt(H / 2.5f), 2, 10);           // wall vertical faces: ~2.5m facets
        int rows = s.under > 0.1f ? Mathf.Clamp(Mathf.RoundToInt(s.under / 4f), 3, 10) : 0;
        float[] amp = new float[7], ph = new float[7];
        float ampMax = s.shape == Shape.Shard ? 0.08f : beached ? 0.05f : 0.065f;   // silhouette amplitude, with the seeded outline (k=2-6 sines)
        // Dividing by k*0.5 damps higher lobes, so k=2 keeps the full draw and k=6 a third of it;
        // Outline still clamps the sum to 0.7–1.3.
        for (int k = 2; k <= 6; k++) { amp[k] = rng.R(0f, ampMax) / (k * 0.5f); ph[k] = rng.R(0f, 6.283f); }
        float pTop1 = rng.R(0f, 6.3f), pTop2 = rng.R(0f, 6.3f), pTop3 = rng.R(0f, 6.3f);   // top surface relief
        float pP = rng.R(0f, 6.3f), pW = rng.R(0f, 6.3f), pL = rng.R(0f, 6.3f);             // wall crinkle phases, underside wobble
        float[] rip = new float[wgrid + 1];                                   // per-ring wall ripple — faceted faces, never a clean mirror
        // Index 0 is never written and stays zero; only wall rings 1..wgrid pick up a ripple.
        for (int i = 1; i <= wgrid; i++) rip[i] = rng.P(0.2f) ? rng.R(0.02f, 0.05f) : 0f;
        Vector2 lean = new Vector2(rng.R(-0.15f, 0.15f), rng.R(-0.15f, 0.15f)) * R;   // underside lean vector (meters)
        // With stretch 2, X doubles and Z halves, so the ellipse keeps the circle's area; the 0.3
        // floor caps Z at about 3.3x.
        float sx = s.stretch, sz = 1f / Mathf.Max(0.3f, s.stretch);           // elliptical island: stretch in X, squash in Z (area-preserve)

        // top dish + cornice shoulder: the rim sweeps DOWN; the center sits on the base plane y=0,
        // relief ("bump") only plays outside the flat center
        float flip = beached ? 0f : Mathf.Min(R * 0.3f, 8f);                  // cornice SHOULDER only on non-beach islands
        // Example: R=10, cliff=12 gives flip 3 and dip min(6, 6, 4.2)=4.2; beach islands get
        // neither, so skirt is 0 and the wall starts right at the dish rim.
        float dip = beached ? 0f : Mathf.Min(Mathf.Min(s.cliff * 0.5f, 6f), flip * 1.4f);
        int skirt = flip > 0.05f ? (flip > 2f ? 7 : 5) : 0;               // cornice arc rings, under the dish
        float sideAmp = s.shape == Shape.Shard ? 0.07f : 0.11f;               // lateral bulge amplitude of the faceted cliff sides

        var verts = new List<Vector3>();
        var uv = new List<Vector2>();
        var tint = new List<Color>();
        var top = new List<int>();   // submesh 0: fan + skirt top ring, plus standable shoulder facets
        var body = new List<int>();  // submesh 1: cliff bands, under-rows, underside
        var dark = new List<int>();  // submesh 2: standable facets on the sides and underside
        int darkFaces = 0, shoulderFaces = 0;
        // silhouette outline: k is "petals/lobes"
        float Outline(float a)
        {
            // Sums the seeded k=2..6 sine lobes around a base radius of 1; the clamp bounds any
            // silhouette to 70–130% of R.
            float f = 1f;
            for (int k = 2; k <= 6; k++) f += amp[k] * Mathf.Sin(k * a + ph[k]);
            return Mathf.Clamp(f, 0.7f, 1.3f);
        }
        // top height, faded in past the flat center, deterministic at the seam (depends on position only)
        float TopH(float x, float z, float rn)
        {
            float wob = 0.55f * Mathf.Sin(x * 0.21f + pTop1) * Mathf.Sin(z * 0.17f + pTop2) + 0.45f * Mathf.Sin((x * 0.6f + z * 0.8f) * 0.35f + pTop3);
            // Relief weight is 0 out to rn=flat/R and eases to 1 at the rim; e.g. flat=4, R=10
            // keeps the inner 40% level. It depends only on x, z and rn, so the duplicated seam
            // vertex at 2π gets the same height as the one at 0.
            float amt = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(s.flat / R, 1f, rn));
            return s.bump * wob * amt;
        }
        void Tri(int i0, int i1, int i2, bool topBand)
        {
            // The cross product follows the vertex order given, so callers must pass triangles in
            // the winding used below or the slope test reads a flipped normal.
            Vector3 n = Vector3.Cross(verts[i1] - verts[i0], verts[i2] - verts[i0]);
            // The normal is turned by rot before the test, so standability is judged in the
            // island's placed orientation; degenerate (near zero-area) triangles always fall to
            // the body submesh.
            if (n.sqrMagnitude > 1e-8f && (rot * n.normalized).y > StandableNormalY) { if (topBand) { top.Add(i0); top.Add(i1); top.Add(i2); shoulderFaces++; } else { dark.Add(i0); dark.Add(i1); dark.Add(i2); darkFaces++; } }
            else { body.Add(i0); body.Add(i1); body.Add(i2); }
        }
        // Each ring stores grid+1 vertices: the last repeats angle 2π so texture U can run to the
        // seam without wrapping back.
        int ring = grid + 1;
        // Vertex 0 is the dish centre that the first ring's fan triangles share.
        verts.Add(new Vector3(0f, TopH(0f, 0f, 0f), 0f)); uv.Add(Vector2.zero); tint.Add(topColor);
        for (int r = 1; r <= rings; r++)
        {
            float t = (float)r / rings;
            for (int i = 0; i <= grid; i++)
            {
                float a = (float)i / grid * Mathf.PI * 2f;
                // Dish rings stop flip short of the outline so the cornice skirt can sweep the
                // remaining distance out to the full edge.
                float rr = (R * Outline(a) - flip) * t;
                float x = Mathf.Sin(a) * rr * sx, z = Mathf.Cos(a) * rr * sz;
                float yy = TopH(x, z, t);                       // baked relief, deterministic at the seam (rn = t)
                verts.Add(new Vector3(x, yy, z));
                uv.Add(new Vector2(x, z) * 0.1f);
                tint.Add(topColor);
            }
        }
        for (int i = 0; i < grid; i++) { top.Add(0); top.Add(1 + i); top.Add(1 + i + 1); }
        for (int r = 1; r < rings; r++)
        {
            int a0 = 1 + (r - 1) * ring, a1 = 1 + r * ring;
            for (int i = 0; i < grid; i++) { top.Add(a0 + i); top.Add(a1 + i); top.Add(a1 + i + 1); top.Add(a0 + i); top.Add(a1 + i + 1); top.Add(a0 + i + 1); }
        }
        // Index of the outermost dish ring; its positions are copied below as the start of the
        // side bands.
        int lastTopRing = 1 + (rings - 1) * ring;
        float seamL = 2f * Mathf.PI * R;                          // circumference: side strips use arc length for U, so the texture doesn't stretch

        int topRingStart = verts.Count;                            // index of the duplicated top ring that starts the side bands
        var tH = new float[grid + 1];
        // The rim is duplicated, not shared, so the side bands get their own arc-length UVs and
        // RecalculateNormals leaves a crease at the dish edge; tH keeps the rim heights that skirt
        // and wall rows hang from.
        for (int i = 0; i <= grid; i++) { var p = verts[lastTopRing + i]; tH[i] = p.y; verts.Add(p); uv.Add(new Vector2(i / (float)grid * seamL * 0.1f, p.y * 0.1f)); tint.Add(topColor); }
        var ringStarts = new List<int> { topRingStart };
        // A band counts as top only when both of its rings are flagged true; this decides whether
        // standable facets go to the top or the dark submesh.
        var ringTop = new List<bool> { true };                   // true for the top ring and skirt rings, false for wall and under rows
        for (int s2 = 1; s2 <= skirt; s2++)
        {
            int start = verts.Count; float a2 = (float)s2 / skirt * Mathf.PI * 0.5f;
            for (int i = 0; i <= grid; i++)
            {
                float a = (float)i / grid * Mathf.PI * 2f;
                // a2 runs 0..π/2, so the radius grows from R*Outline-flip to the full R*Outline
                // while the height drops by dip*(1-cos a2); with dip 4.2 the last skirt ring ends
                // 4.2 below the rim.
                float rr = R * Outline(a) - flip + flip * Mathf.Sin(a2);       // flat, then sweep back out
                float x = Mathf.Sin(a) * rr * sx, z = Mathf.Cos(a) * rr * sz;
                float yy = tH[i] - dip * (1f - Mathf.Cos(a2));                 // then bend DOWN
                verts.Add(new Vector3(x, yy, z)); uv.Add(new Vector2(i / (float)grid * seamL * 0.1f, yy * 0.1f));
                tint.Add(s2 <= 1 ? topColor : Color.white);      // innermost cornice ring tops the dish color
            }
            ringStarts.Add(start); ringTop.Add(true);
        }
        for (int k = 1; k <= wgrid; k++)
        {
            int start = verts.Count; float t = (float)k / wgrid;
            for (int i = 0; i <= grid; i++)
            {
                float a = (float)i / grid * Mathf.PI * 2f;
                float r;
                // Beach coasts just flare linearly to 1.3x the outline at the cliff bottom, with
                // no crinkle or ripple.
                if (beached) r = Outline(a) * (1f + 0.3f * t);    // plain coast
                else r = Outline(a) * (1f + sideAmp * Mathf.Sin(t * Mathf.PI) + 0.025f * Mathf.Sin(5f * a + k * 1.3f + pP) + 0.012f * Mathf.Sin(9f * a + k * 0.7f + pW) + rip[k] - 0.03f * t);   // finer crinkle, still faceted
                float x = Mathf.Sin(a) * R * r * sx, z = Mathf.Cos(a) * R * r * sz;
                // Subtracting dip starts the wall at the height the last skirt ring reached, so
                // the two layers meet without a step.
                float rim = tH[i] - dip;                          // cliff starts under the shoulder
                float yy = Mathf.Lerp(rim, -H, t);                // ...and drops to the cliff bottom
                // On a very shallow cliff or a high rim the lerp could stay level with the rim;
                // the clamp forces each row at least 0.3*t below it.
                if (yy > rim - 0.3f * t) yy = rim - 0.3f * t;     // always at least a little below the rim
                verts.Add(new Vector3(x, yy, z)); uv.Add(new Vector2(i / (float)grid * seamL * 0.1f, yy * 0.1f));
                tint.Add(Color.white);
            }
            ringStarts.Add(start); ringTop.Add(false);
        }
        float underR = beached ? 1.3f : 0.97f;                    // underside width factor
        for (int k2 = 1; k2 <= rows; k2++)
        {
            int start = verts.Count; float q = (float)k2 / rows;
            // At q=1 the row sits exactly s.under below the cliff bottom; the 1.15 power spaces
            // upper rows a little closer together.
            float yu = -H - s.under * Mathf.Pow(q, 1.15f);       // row height below the cliff bottom
            // Example q=0.5: the pillar term is 0.555, the bowl term 0.758, and the 0.8 blend
            // gives rn≈0.717; at q=1 both terms are 0, so the last row collapses onto the lean
            // point.
            float e = Mathf.Sqrt(Mathf.Max(0f, 1f - q * q)), rn = Mathf.Lerp(Mathf.Pow(1f - q, 0.85f), e * (1f - 0.25f * q), 0.8f);   // pillar vs bowl: stay wider *and* pinch less
            for (int i = 0; i <= grid; i++)
            {
                float a = (float)i / grid * Mathf.PI * 2f;
                float r = Outline(a) * underR * rn * (1f + 0.12f * Mathf.Sin(4f * a + k2 * 1.1f + pL) * q);
                // The lean offset grows with q, so the underside tip drifts up to lean (±15% of R
                // per axis) sideways from the island axis.
                float x = Mathf.Sin(a) * R * r * sx + lean.x * q, z = Mathf.Cos(a) * R * r * sz + lean.y * q;
                verts.Add(new Vector3(x, yu, z)); uv.Add(new Vector2(i / (float)grid * seamL * 0.1f, yu * 0.1f));
                tint.Add(Color.white);
            }
            ringStarts.Add(start); ringTop.Add(false);
        }

        // Scales all vertices horizontally so the widest one sits exactly at R; e.g. maxR 12.5
        // with R 10 shrinks X and Z by 0.8, leaving heights untouched.
        if (!beached && s.kind != IslandKind.Giant)
        {
            float maxR = 0f;
            foreach (var v in verts) maxR = Mathf.Max(maxR, new Vector2(v.x, v.z).magnitude);
            if (maxR > R) { float f = R / maxR; for (int i = 0; i < verts.Count; i++) verts[i] = new Vector3(verts[i].x * f, verts[i].y, verts[i].z * f); }
        }
        darkFaces = 0; shoulderFaces = 0;
        // Stitches each consecutive ring pair into a band of two triangles per step; ring order is
        // top copy, skirt, wall, underside, so the shell stays continuous.
        for (int bnd = 0; bnd < ringStarts.Count - 1; bnd++)
        {
            int ra = ringStarts[bnd], rb = ringStarts[bnd + 1];
            bool bandTop = ringTop[bnd] && ringTop[bnd + 1];
            for (int i = 0; i < grid; i++) { Tri(ra + i + 1, ra + i, rb + i, bandTop); Tri(ra + i + 1, rb + i, rb + i + 1, bandTop); }
        }
        // With no underside rows the shell is closed by a fan to one apex at the bottom ring's
        // average height; these triangles always go to body, however flat they are.
        if (rows == 0)
        {
            int lastShell = ringStarts[ringStarts.Count - 1];
            int apex = verts.Count;
            float avg = 0f; for (int i = 0; i < grid; i++) avg += verts[lastShell + i].y; avg /= grid;
            verts.Add(new Vector3(0f, avg, 0f)); uv.Add(Vector2.zero); tint.Add(Color.white);
            for (int i = 0; i < grid; i++) { body.Add(apex); body.Add(lastShell + i + 1); body.Add(lastShell + i); }
        }
        lastDarkFaces = darkFaces;
        lastShoulderFaces = shoulderFaces;

        var mesh = new Mesh { name = "SKI_Island_" + s.id };
        // Above 65000 vertices the 16-bit index limit of 65535 would be exceeded, so 32-bit
        // indices are chosen.
        if (verts.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uv);
        // The second UV channel reuses the same coordinates as the first.
        mesh.SetUVs(1, uv);
        mesh.SetColors(tint);
        mesh.subMeshCount = 3;   // 0 = dish+skirt top, 1 = cliffs/underside, 2 = standable side facets
        mesh.SetTriangles(top, 0); mesh.SetTriangles(body, 1); mesh.SetTriangles(dark, 2);
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>A dome mesh moved by baseCenter and then brought into the local frame of rotation rot.</summary>
    public static Mesh DomeIn(Quaternion rot, Vector3 baseCenter, float radius, float height, int sides = 14, int rings = 4)
    {
        var m = Dome(radius, height, sides, rings);
        var inv = Quaternion.Inverse(rot);
        var vs = m.vertices;
        // Each vertex is offset by baseCenter and then un-rotated, so rot applied to the result
        // gives back the offset point.
        for (int i = 0; i < vs.Length; i++) vs[i] = inv * (vs[i] + baseCenter);
        m.vertices = vs; m.RecalculateNormals(); m.RecalculateBounds(); m.name = "SKI_DomeCollider";
        return m;
    }

    /// <summary>Beach heightfield from the scene's cached ground heights: drowned toward seaY - 6 near the edge of the
    /// beach radius, optionally sunk near the spawn, and cut down under nearby islands so they keep headroom.</summary>
    public static Mesh Beach(SceneInfo info, float seaY, Color col, float sink = 0f, List<IslandSpec> islands = null)
    {
        int N = info.beachN;
        var verts = new List<Vector3>(N * N);
        var uv = new List<Vector2>(N * N);
        var tint = new List<Color>(N * N);
        var tris = new List<int>();
        for (int j = 0; j < N; j++)
        {
            for (int i = 0; i < N; i++)
            {
                float x = info.beachOrigin.x + i * info.beachStep;
                float z = info.beachOrigin.z + j * info.beachStep;
                // Heights are row-major with i along X and j along Z; a NaN height becomes the
                // drowned level seaY-6.
                float th = info.beachH[i + j * N];
                if (float.IsNaN(th)) th = seaY - 6f;
                float off = new Vector2(x - info.spawnCenter.x, z - info.spawnCenter.z).magnitude;
                // Drowning starts 12 units inside beachR and is total at beachR; squaring the
                // weight softens the start, e.g. beachR 100 and off 94 gives drown 0.5 but only a
                // 0.25 pull toward the sea floor.
                float drown = Mathf.Clamp01((off - (info.beachR - 12f)) / 12f);
                // The sink applies fully within 40 units of the spawn and fades to nothing by 46.
                th -= sink * (1f - Mathf.Clamp01((off - 40f) / 6f));            // optional sink around the spawn
                th = Mathf.Lerp(th, seaY - 6f, drown * drown);
                if (islands != null)                                             // keep the ground below each nearby island
                    foreach (var isl in islands)
                    {
                        float dx = x - isl.top.x, dz = z - isl.top.z;
                        float rr = isl.Reach + 2f, fr = 14f;                    // full cut inside rr, faded out over fr
                        float d = Mathf.Sqrt(dx * dx + dz * dz);
                        if (d > rr + fr) continue;
                        // headroom below the island's top, or below its lowest point of travel
                        float sy = isl.MoveLo > isl.top.y - 3f ? isl.top.y - 1.2f : Mathf.Min(isl.top.y - 1.2f, isl.MoveLo - 1f);
                        if (isl.kind == IslandKind.Step || isl.kind == IslandKind.Ledge)
                            sy = isl.top.y - 1.2f - (isl.drift ? isl.driftAmp + isl.Lift : 0f);
                        float t = Mathf.Clamp01((d - rr) / fr);
                        // Inside rr the ground drops to sy, beyond rr+fr it is skipped, and
                        // between them the cut fades with t²; taking the minimum means islands
                        // only ever lower the ground, never raise it.
                        th = Mathf.Min(th, Mathf.Lerp(sy, Mathf.Max(th, sy), t * t));
                    }
                verts.Add(new Vector3(x, th, z));
                uv.Add(new Vector2(x, z) * 0.1f);
                tint.Add(col);
            }
        }
        for (int j = 0; j < N - 1; j++)
            for (int i = 0; i < N - 1; i++)
            {
                // Each grid cell splits along the diagonal from id to ur.
                int id = i + j * N, r = id + 1, u = id + N, ur = u + 1;
                tris.Add(id); tris.Add(u); tris.Add(ur);
                tris.Add(id); tris.Add(ur); tris.Add(r);
            }
        var mesh = new Mesh { name = "SKI_Beach" };
        if (verts.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uv);
        mesh.SetColors(tint);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }

    public static Mesh Plane(float size, float uvScale)
    {
        float h = size * 0.5f;
        // A square of side size centred on the origin at y=0, with UVs in world units times
        // uvScale.
        var v = new List<Vector3> { new Vector3(-h, 0, -h), new Vector3(-h, 0, h), new Vector3(h, 0, h), new Vector3(h, 0, -h) };
        var uv = new List<Vector2>();
        foreach (var p in v) uv.Add(new Vector2(p.x, p.z) * uvScale);
        return Finish("SKI_Plane", v, new List<int> { 0, 1, 2, 0, 2, 3 }, uv);
    }

    public static Mesh Box(Vector3 size)
    {
        var v = new List<Vector3>(); var t = new List<int>(); var uv = new List<Vector2>();
        // Each face gets its own four vertices, so RecalculateNormals gives flat-shaded sides
        // instead of smoothing across corners.
        void Face(Vector3 c, Vector3 u, Vector3 w)
        {
            int b = v.Count;
            v.Add(c - u - w); v.Add(c - u + w); v.Add(c + u + w); v.Add(c + u - w);
            uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(0, 1)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(1, 0));
            t.Add(b); t.Add(b + 1); t.Add(b + 2); t.Add(b); t.Add(b + 2); t.Add(b + 3);
        }
        var h = size * 0.5f;
        Face(new Vector3(0, h.y, 0), new Vector3(h.x, 0, 0), new Vector3(0, 0, h.z));
        Face(new Vector3(0, -h.y, 0), new Vector3(-h.x, 0, 0), new Vector3(0, 0, h.z));
        Face(new Vector3(h.x, 0, 0), new Vector3(0, -h.y, 0), new Vector3(0, 0, h.z));
        Face(new Vector3(-h.x, 0, 0), new Vector3(0, h.y, 0), new Vector3(0, 0, h.z));
        Face(new Vector3(0, 0, h.z), new Vector3(h.x, 0, 0), new Vector3(0, -h.y, 0));
        Face(new Vector3(0, 0, -h.z), new Vector3(-h.x, 0, 0), new Vector3(0, -h.y, 0));
        return Finish("SKI_Box", v, t, uv);
    }

    public static Mesh Cylinder(float r0, float r1, float height, int sides, bool caps = true)
    {
        var v = new List<Vector3>(); var t = new List<int>(); var uv = new List<Vector2>();
        for (int i = 0; i <= sides; i++)
        {
            float a = (float)i / sides * Mathf.PI * 2f;
            var dir = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a));
            // Vertices are interleaved: even indices on the bottom ring of radius r0, odd ones on
            // the top ring of radius r1, so r1=0 gives a cone.
            v.Add(dir * r0); v.Add(dir * r1 + Vector3.up * height);
            // V grows as height*0.2, so texture repeats along the height instead of stretching to
            // fit it.
            uv.Add(new Vector2((float)i / sides, 0)); uv.Add(new Vector2((float)i / sides, height * 0.2f));
        }
        for (int i = 0; i < sides; i++)
        {
            int b = i * 2;
            t.Add(b + 3); t.Add(b + 1); t.Add(b); t.Add(b + 3); t.Add(b); t.Add(b + 2);
        }
        if (caps)
        {
            // Cap centre vertices are added after the side vertices and share the bottom and top
            // ring vertices, so cap and side normals blend at the rim edges.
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

    /// <summary>Hemisphere dome: base on the ground plane (y=0), apex at y=height.</summary>
    public static Mesh Dome(float radius, float height, int sides = 16, int rings = 6)
    {
        var v = new List<Vector3>(); var t = new List<int>(); var uv = new List<Vector2>();
        v.Add(Vector3.up * height); uv.Add(new Vector2(0.5f, 0.5f));
        for (int r = 1; r <= rings; r++)
        {
            float phi = (float)r / rings * Mathf.PI * 0.5f;
            // radius and height scale separately, so the dome is a half ellipsoid; the last ring
            // at phi=π/2 lands at y≈0 with the full radius.
            float rr = Mathf.Sin(phi) * radius, yy = Mathf.Cos(phi) * height;
            for (int i = 0; i <= sides; i++)
            {
                float a = (float)i / sides * Mathf.PI * 2f;
                v.Add(new Vector3(Mathf.Sin(a) * rr, yy, Mathf.Cos(a) * rr));
                uv.Add(new Vector2((float)i / sides, (float)r / rings));
            }
        }
        int ring = sides + 1;
        // Fan from the apex to the first ring; rings must be at least 1 or the fan indexes
        // vertices that were never added.
        for (int i = 0; i < sides; i++) { t.Add(0); t.Add(1 + i); t.Add(2 + i); }
        for (int r = 1; r < rings; r++)
        {
            int a0 = 1 + (r - 1) * ring, a1 = 1 + r * ring;
            for (int i = 0; i < sides; i++) { t.Add(a0 + i); t.Add(a1 + i); t.Add(a1 + i + 1); t.Add(a0 + i); t.Add(a1 + i + 1); t.Add(a0 + i + 1); }
        }
        // The base cap closes the dome with a fan to a centre at the origin, using the outermost
        // ring as its edge.
        int baseC = v.Count; v.Add(Vector3.zero); uv.Add(new Vector2(0.5f, 0.5f));
        int baseR = 1 + (rings - 1) * ring;
        for (int i = 0; i < sides; i++) { t.Add(baseC); t.Add(baseR + i + 1); t.Add(baseR + i); }
        return Finish("SKI_Dome", v, t, uv);
    }

    /// <summary>Lumpy ellipsoid (seeded) for boulders and ore chunks.</summary>
    public static Mesh Blob(float radius, int seed, float lump = 0.25f, float flatten = 1f)
    {
        var rng = new Rng(seed);
        float p1 = rng.R(0f, 6.3f), p2 = rng.R(0f, 6.3f), p3 = rng.R(0f, 6.3f);
        int lat = 8, lon = 12;
        var v = new List<Vector3>(); var t = new List<int>(); var uv = new List<Vector2>();
        for (int i = 0; i <= lat; i++)
        {
            float th = (float)i / lat * Mathf.PI;
            for (int j = 0; j <= lon; j++)
            {
                float ph = (float)j / lon * Mathf.PI * 2f;
                var d = new Vector3(Mathf.Sin(th) * Mathf.Sin(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Cos(ph));
                // The lump term stays within ±lump, so the default 0.25 keeps the radius between
                // 0.75 and 1.25 of radius.
                float k = 1f + lump * (0.5f * Mathf.Sin(d.x * 3.1f + p1) * Mathf.Sin(d.y * 2.7f + p2) + 0.5f * Mathf.Sin(d.z * 3.7f + p3));
                var p = d * radius * k;
                // Flattening after lumping squashes the whole shape vertically, so 0.5 halves its
                // height but keeps its footprint.
                p.y *= flatten;
                v.Add(p); uv.Add(new Vector2((float)j / lon, (float)i / lat));
            }
        }
        int w = lon + 1;
        for (int i = 0; i < lat; i++)
            for (int j = 0; j < lon; j++)
            {
                // Grid of 9 latitude by 13 longitude vertices; the poles and the longitude seam
                // are duplicated points, so their triangles collapse or meet without shared
                // vertices.
                int a = i * w + j, b = (i + 1) * w + j;
                t.Add(a); t.Add(b + 1); t.Add(a + 1);
                t.Add(a); t.Add(b); t.Add(b + 1);
            }
        return Finish("SKI_Blob", v, t, uv);
    }

    private static Mesh Finish(string name, List<Vector3> v, List<int> t, List<Vector2> uv)
    {
        // Shared ending for the primitives: a single submesh, no vertex colours, and default
        // 16-bit indices, which their small fixed vertex counts fit.
        var m = new Mesh { name = name };
        m.SetVertices(v);
        m.SetTriangles(t, 0);
        m.SetUVs(0, uv);
        m.RecalculateNormals();
        m.RecalculateTangents();
        m.RecalculateBounds();
        return m;
    }
}
