/*
 * Brightens dark voxels of the scene's light volume around generated islands. It reaches the
 * uncompressed RGBAHalf Texture3D through reflection, samples a few open-air points and keeps the
 * brightest as a sky reference, then buckets non-spawn islands into 24-unit horizontal cells. Next
 * it scans every voxel column in the plan's widened region and builds a target colour that is
 * dimmed near and below island tops. It writes that target only where the stored value is darker.
 * Each missing or unexpected piece ends the pass with a warning, and any exception is logged and
 * swallowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SkyfallIsles
{
    internal static class LightPatch
    {
        const string Cat = "光照";

        /// <summary>
        /// 补画原版没有光照贴图的区域：取开阔处的光照作参考值，按“离岛有多近”衰减。
        /// 只提亮、不超过参考值；已经亮的格子不动。
        /// </summary>
        public static void Apply(Plan plan, SceneInfo info)
        {
            // Packs two cell indices into one dictionary key: i goes in the high 32 bits, and j is
            // cast to uint so a negative j fills only the low bits. For example, Key(1, -1) is
            // 0x1FFFFFFFF.
            long Key(int i, int j) => ((long)i << 32) ^ (uint)j;
            try
            {
                LightVolume lv = LightVolume.Instance();
                if (lv == null) { Log.Warn(Cat, "找不到 LightVolume，跳过光照修正"); return; }

                // Both reflection steps search public and non-public instance members. If the
                // field or the property is absent, tex stays null and the method returns at the
                // next check.
                System.Reflection.FieldInfo lmd = typeof(LightVolume).GetField("lightMapData",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic);
                object d1 = lmd?.GetValue(lv);
                System.Reflection.PropertyInfo up = d1?.GetType().GetProperty("Uncompressed",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic);
                Texture3D tex = up?.GetValue(d1) as Texture3D;
                if (tex == null) { Log.Warn(Cat, "光照贴图还没加载（Uncompressed 为空），跳过"); return; }
                Log.Info(Cat, $"光照体积: 分辨率 {tex.width}×{tex.height}×{tex.depth}，格式 {tex.format}，" +
                              $"间距 {lv.raySpacing}，原点 {Log.V(lv.gridOffset)}，可读 {tex.isReadable}");
                // The raw ushort indexing below assumes four half floats per texel, and
                // GetPixelData needs a CPU-readable texture, so either mismatch ends the pass.
                if (tex.format != TextureFormat.RGBAHalf)
                    { Log.Warn(Cat, "贴图格式不是 RGBAHalf，不敢改，跳过"); return; }
                if (!tex.isReadable) { Log.Warn(Cat, "贴图不可读，跳过"); return; }

                float sp = lv.raySpacing; Vector3 off = lv.gridOffset;
                int W = tex.width, H = tex.height, Dp = tex.depth;
                // Writes to this mip-0 pixel array reach the GPU only when tex.Apply runs at the
                // end.
                Unity.Collections.NativeArray<ushort> px = tex.GetPixelData<ushort>(0);

                Color Sample(Vector3 wp)
                {
                    // Converts a world position to a voxel index. It subtracts the grid origin,
                    // divides by spacing and adds half a voxel before truncating, then clamps to
                    // the texture. With spacing 4 and origin 0, x = 6 gives 1.5 + 0.5 = 2, so
                    // voxel 2.
                    Vector3 uvw = (wp - off) / sp + .5f * Vector3.one;
                    int x = Mathf.Clamp((int)uvw.x, 0, W - 1), y = Mathf.Clamp((int)uvw.y, 0, H - 1),
                        q = Mathf.Clamp((int)uvw.z, 0, Dp - 1);
                    // Layout is x fastest, then y, then z, with four channels per voxel.
                    int o = (x + W * (y + H * q)) * 4;
                    return new Color(Mathf.HalfToFloat(px[o]), Mathf.HalfToFloat(px[o + 1]),
                                     Mathf.HalfToFloat(px[o + 2]), Mathf.HalfToFloat(px[o + 3]));
                }

                // This length check protects both Sample and the scan's direct indexing.
                if (px.Length < W * H * Dp * 4)
                    { Log.Warn(Cat, $"像素数量不对 ({px.Length})，跳过"); return; }

                // —— 参考值：原版开阔处的光照。找几个点，取最亮的那个作天空参考值 ——
                Color refSky = new Color(0, 0, 0, 0);
                var refPts = new List<Vector3>
                {
                    plan.S + Vector3.up * 3f, plan.S + Vector3.up * 8f,
                    plan.C + Vector3.up * 4f, plan.C + Vector3.up * 10f,
                    info.spawnCenter + Vector3.up * 2f,
                };
                foreach (Vector3 pt in refPts)
                {
                    Color c = Sample(pt);
                    Log.Debug(Cat, $"采样 {Log.V(pt)} = {c}");
                    // The brightest candidate is chosen by the sum of all four channels, alpha
                    // included.
                    if (c.r + c.g + c.b + c.a > refSky.r + refSky.g + refSky.b + refSky.a) refSky = c;
                }
                if (refSky.r + refSky.g + refSky.b < .05f)
                    { Log.Warn(Cat, $"开阔处的采样也很暗 ({refSky})，跳过修正"); return; }
                Log.Info(Cat, $"开阔天空参考值 = {refSky}");

                // 岛的索引：按 24m 的格子记下每个格子附近有哪些岛（出生岛除外）
                var span = new Dictionary<long, List<IslandSpec>>();
                foreach (IslandSpec o in plan.islands)
                    if (o.kind != Kind.Spawn)
                    {
                        // Each island's reach is 1.3 × radius + 4, and the island is listed in
                        // every 24-unit cell its square footprint touches. For example, top.x = 50
                        // and radius 10 give rr = 17, so cells floor(33/24) = 1 through
                        // floor(67/24) = 2.
                        float rr = o.radius * 1.3f + 4;
                        int bx = Mathf.FloorToInt((o.top.x - rr) / 24), ex = Mathf.FloorToInt((o.top.x + rr) / 24);
                        int bz = Mathf.FloorToInt((o.top.z - rr) / 24), ez = Mathf.FloorToInt((o.top.z + rr) / 24);
                        for (int ix = bx; ix <= ex; ix++)
                            for (int iz = bz; iz <= ez; iz++)
                            {
                                if (!span.TryGetValue(Key(ix, iz), out List<IslandSpec> L))
                                    span[Key(ix, iz)] = L = new List<IslandSpec>();
                                L.Add(o);
                            }
                    }

                // —— 缺口扫描 ——
                Bounds bnd = plan.region; bnd.Expand(new Vector3(30, 20, 30));
                // Expand grows the size by 30/20/30, which is half that on each side. The result
                // becomes a voxel index range clamped to the texture.
                Vector3Int a0 = Vector3Int.FloorToInt((bnd.min - off) / sp), a1 = Vector3Int.CeilToInt((bnd.max - off) / sp);
                a0 = Vector3Int.Max(a0, Vector3Int.zero);
                a1 = Vector3Int.Min(a1, new Vector3Int(W - 1, H - 1, Dp - 1));
                float patch = 50f; int fixes = 0, scanned = 0;
                for (int z = a0.z; z <= a1.z; z++)
                    for (int x = a0.x; x <= a1.x; x++)
                    {
                        float wx = off.x + x * sp, wz = off.z + z * sp;
                        // 到最近那块岛边缘的水平距离
                        float gap = float.MaxValue;
                        List<IslandSpec> here;
                        // Only islands listed in this column's own cell count. Gap is centre
                        // distance minus radius, so it is negative inside an island.
                        span.TryGetValue(Key(Mathf.FloorToInt(wx / 24), Mathf.FloorToInt(wz / 24)), out here);
                        if (here != null)
                            foreach (IslandSpec o in here)
                                gap = Mathf.Min(gap, new Vector2(wx - o.top.x, wz - o.top.z).magnitude - o.radius);
                        // A column with no listed islands keeps gap at MaxValue and is skipped
                        // here, which keeps here non-null for the loop below.
                        if (gap > 30) continue;                                    // 离岛太远，不用补
                        bool nearSpawn = new Vector2(wx - plan.S.x, wz - plan.S.z).magnitude < patch;
                        for (int y = a0.y; y <= a1.y; y++)
                        {
                            float wy = off.y + y * sp;
                            // This counts voxels before the spawn and sea filters.
                            scanned++;
                            if (nearSpawn && wy < plan.S.y + 25) continue;          // 出生点附近不动
                            if (wy < plan.seaY) continue;                            // 海下不补
                            // 衰减：越靠近岛、越在岛顶下方，目标值越低
                            float f = 1f;
                            foreach (IslandSpec o in here)
                            {
                                float d = new Vector2(wx - o.top.x, wz - o.top.z).magnitude;
                                if (d > o.radius * 1.3f) continue;
                                float dh = o.top.y - wy;
                                // Voxels more than 1 unit above an island's top are left
                                // unaffected by that island.
                                if (dh < -1) continue;
                                // Near rises from 0 at 1.3 × radius to 1 at 0.5 × radius. GapFall
                                // falls from 1 at the top to 0 at 3 × radius + 30 below it. Each
                                // island cuts f by up to 55%, and the cuts multiply. For radius
                                // 10, d 5 and dh 30: near = 1, gapFall = 0.5, so f *= 0.725.
                                float near = Mathf.InverseLerp(o.radius * 1.3f, o.radius * .5f, d);
                                float gapFall = Mathf.InverseLerp(o.radius * 3 + 30, 0, dh);      // 离岛顶越远影响越小
                                f *= 1f - 0.55f * near * gapFall;
                            }
                            int i = (x + W * (y + H * z)) * 4;
                            Color cur = new Color(Mathf.HalfToFloat(px[i]), Mathf.HalfToFloat(px[i + 1]),
                                                  Mathf.HalfToFloat(px[i + 2]), Mathf.HalfToFloat(px[i + 3]));
                            // RGB scales with f, while alpha blends from 60% of the reference
                            // alpha at f = 0 up to the full reference at f = 1.
                            Color want = new Color(refSky.r * f, refSky.g * f, refSky.b * f,
                                                   Mathf.Lerp(refSky.a * .6f, refSky.a, f));
                            // Only brightens: voxels whose RGB sum is within 0.01 of the target or
                            // above it are kept.
                            if (cur.r + cur.g + cur.b >= want.r + want.g + want.b - .01f) continue;
                            px[i] = Mathf.FloatToHalf(want.r); px[i + 1] = Mathf.FloatToHalf(want.g);
                            px[i + 2] = Mathf.FloatToHalf(want.b); px[i + 3] = Mathf.FloatToHalf(want.a);
                            fixes++;
                        }
                    }
                // Uploads without regenerating mipmaps and leaves the texture readable.
                tex.Apply(false, false);
                Log.Info(Cat, $"光照修正完成: 检查 {scanned} 个体素，提亮 {fixes} 个");
            }
            catch (System.Exception e) { Log.Warn(Cat, "光照修正失败（不影响玩法，只是岛可能偏暗）: " + e); }
        }
    }
}
