/*
 * Brightens the baked volumetric lighting around generated islands by editing the CPU copy of the
 * game's light Texture3D in place, then copying only the changed depth layers to the GPU. Apply
 * finds the texture through reflection and takes the brightest of a few open-air samples as the
 * target colour. It indexes islands into 24 m grid cells and, for each voxel near an island,
 * raises it toward that colour, dimmed for each island above it. Upload waits eight seconds, then
 * copies the edited layers two per frame into LightLoader's RenderTexture when one exists, or else
 * into the texture itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace SkyfallIsles
{
    /// <summary>建图后的光照修正。
    ///
    /// 原理：游戏的体积光是预先算好、存在 Texture3D 里的，新加的岛所在的位置按烘焙时的样子照明。
    /// 这里只改新岛周围包围盒里的体素：以开阔处采样到的亮度为参考补光，岛下方按距离压暗。
    /// 改完后延迟一段时间，再把改过的那几层分批传到显卡。</summary>
    internal static class LightPatch
    {
        const string Cat = "光照";
        const int SlicesPerFrame = 2;
        const float UploadDelay = 8f;

        /// <summary>通过反射读取游戏当前的光照体积贴图（LightVolume.lightMapData.Uncompressed），取不到返回 null。</summary>
        public static Texture3D GameLightTexture()
        {
            try
            {
                var vol = LightVolume.Instance();
                if (vol == null) return null;
                // Any missing field, missing property or exception gives null, and callers treat
                // null as nothing loaded.
                var fi = typeof(LightVolume).GetField("lightMapData",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                var data = fi?.GetValue(vol);
                if (data == null) return null;
                var uncompressed = data.GetType().GetProperty("Uncompressed",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                return uncompressed?.GetValue(data) as Texture3D;
            }
            catch { return null; }
        }

        public static void Apply(Plan plan, SceneInfo info, MonoBehaviour host)
        {
            try
            {
                var vol = LightVolume.Instance();
                if (vol == null)
                {
                    Log.Warn(Cat, "找不到 LightVolume，跳过光照修正");
                    return;
                }

                Texture3D tex = GameLightTexture();
                if (tex == null)
                {
                    Log.Warn(Cat, "光照贴图还没加载（Uncompressed 为空），跳过");
                    return;
                }

                float sp = vol.raySpacing;
                Vector3 off = vol.gridOffset;
                int W = tex.width, H = tex.height, Dp = tex.depth;
                Log.Info(Cat, $"光照体积: 分辨率 {W}×{H}×{Dp}，格式 {tex.format}，间距 {sp}，原点 {Log.V(off)}，可读 {tex.isReadable}");
                // Only RGBAHalf is handled, because the loops below read and write four 16-bit
                // halves per voxel.
                if (tex.format != TextureFormat.RGBAHalf)
                {
                    Log.Warn(Cat, "贴图格式不是 RGBAHalf，不敢改，跳过");
                    return;
                }
                if (!tex.isReadable)
                {
                    Log.Warn(Cat, "贴图不可读，跳过");
                    return;
                }

                // The array points at the texture's own CPU data, so writes below change the
                // texture directly; the GPU sees them only after Upload.
                NativeArray<ushort> px = tex.GetPixelData<ushort>(0);

                 // 灌光比例：从游戏自己的开阔处采样，保证和背景同一个色调。
                 Color Sample(Vector3 wp)
                 {
                     // World position to voxel: subtract the grid origin, divide by the spacing
                     // and add 0.5 before truncating. With origin 0 and spacing 2, x = 5 gives
                     // 3.0, so voxel 3; results outside the grid, negatives included, are clamped
                     // to the edge.
                     Vector3 f = (wp - off) / sp + 0.5f * Vector3.one;
                     int x = Mathf.Clamp((int)f.x, 0, W - 1), y = Mathf.Clamp((int)f.y, 0, H - 1), z = Mathf.Clamp((int)f.z, 0, Dp - 1);
                     // For W = 10 and H = 5, voxel (2, 3, 1) starts at (2 + 10 × (3 + 5 × 1)) × 4
                     // = 328.
                     int i = (x + W * (y + H * z)) * 4;
                     return new Color(Mathf.HalfToFloat(px[i]), Mathf.HalfToFloat(px[i + 1]), Mathf.HalfToFloat(px[i + 2]), Mathf.HalfToFloat(px[i + 3]));
                 }
                 // This length check runs before the first Sample call, so Sample never reads past
                 // the buffer.
                 if (px.Length < W * H * Dp * 4) { Log.Warn(Cat, $"像素数量不对 ({px.Length})，跳过"); return; }

                 // 参考 = 开阔处最亮的采样。
                 Color refc = new Color(0, 0, 0, 0);
                 var probes = new List<Vector3>
                 {
                     plan.S + Vector3.up * 3f,
                     plan.S + Vector3.up * 8f,
                     plan.C + Vector3.up * 4f,
                     plan.C + Vector3.up * 10f,
                     info.spawnCenter + Vector3.up * 2f,
                 };
                 foreach (var p in probes)
                 {
                     var c = Sample(p);
                      Log.Debug(Cat, $"采样 {Log.V(p)} = {c}");
                     // Probes are compared by the sum of all four channels. A probe replaces the
                     // reference only when strictly brighter, so on a tie the earlier one wins.
                     if (c.r + c.g + c.b + c.a > refc.r + refc.g + refc.b + refc.a) refc = c;
                 }
                 if (refc.r + refc.g + refc.b < 0.05f)
                 {
                     Log.Warn(Cat, $"开阔处的采样也很暗 ({refc})，跳过修正");
                     return;
                 }
                 Log.Info(Cat, $"开阔天空参考值 = {refc}");

                // 按 24 m 方格登记每个岛覆盖到的格子，遍历体素时只看同格的岛。
                var cells = new Dictionary<long, List<IslandSpec>>();
                // gx fills the upper 32 bits and gz, read as unsigned, the lower 32, so negative
                // cells stay distinct: gx = 1, gz = -1 gives 0x1FFFFFFFF.
                long Key(int gx, int gz) { unchecked { return ((long)gx << 32) ^ (uint)gz; } }
                foreach (var isl in plan.islands)
                {
                    // The shore island is left out of the grid, so it neither triggers nor dims any
                    // voxel.
                    if (isl.kind == IslandKind.Shore) continue;
                    // Cells cover radius × 1.3 plus 4 m around the island top. For top.x = 50 and
                    // radius 10, R = 17 spans x 33 to 67, which is cells 1 and 2; only columns
                    // whose own cell lists an island are considered below.
                    float R = isl.radius * 1.3f + 4f;
                    int minCX = Mathf.FloorToInt((isl.top.x - R) / 24f), maxCX = Mathf.FloorToInt((isl.top.x + R) / 24f);
                    int minCZ = Mathf.FloorToInt((isl.top.z - R) / 24f), maxCZ = Mathf.FloorToInt((isl.top.z + R) / 24f);
                    for (int gx = minCX; gx <= maxCX; gx++)
                        for (int gz = minCZ; gz <= maxCZ; gz++)
                        {
                            if (!cells.TryGetValue(Key(gx, gz), out var l)) cells[Key(gx, gz)] = l = new List<IslandSpec>();
                            l.Add(isl);
                        }
                }

                // 修改只发生在这个包围盒(有余量)内，外面一行像素都不碰。
                Bounds box = plan.region;
                // Expand grows the size, so the box gains 15 m on each side in x and z, and 10 m
                // above and below.
                box.Expand(new Vector3(30f, 20f, 30f));
                Vector3Int lo = Vector3Int.FloorToInt((box.min - off) / sp);
                Vector3Int hi = Vector3Int.CeilToInt((box.max - off) / sp);
                lo = Vector3Int.Max(lo, Vector3Int.zero);
                // Clamped to the grid, so a region partly outside the volume edits only the part
                // inside.
                hi = Vector3Int.Min(hi, new Vector3Int(W - 1, H - 1, Dp - 1));

                 const float fade = 30f;                 // 离岛边多远以内要处理
                 const float maxShade = 0.55f;            // 岛下方最多压暗的比例
                 float nearR = 50f;                      // 出生点附近的水平半径
                 int checks = 0, writes = 0, litMinZ = int.MaxValue, litMaxZ = -1;
                 for (int iz = lo.z; iz <= hi.z; iz++)
                    for (int ix = lo.x; ix <= hi.x; ix++)
                    {
                        float wx = off.x + ix * sp, wz = off.z + iz * sp;
                        float dist = float.MaxValue;
                        // Distance is measured to the nearest candidate's edge: horizontal
                        // distance minus radius, negative inside. A column whose cell lists no
                        // island keeps float.MaxValue and is skipped, so cand is always set when
                        // the inner loop runs.
                        if (cells.TryGetValue(Key(Mathf.FloorToInt(wx / 24f), Mathf.FloorToInt(wz / 24f)), out var cand))
                            foreach (var isl in cand)
                                dist = Mathf.Min(dist, new Vector2(wx - isl.top.x, wz - isl.top.z).magnitude - isl.radius);
                        if (dist > fade) continue;

                        bool near = new Vector2(wx - plan.S.x, wz - plan.S.z).magnitude < nearR;
                        for (int iy = lo.y; iy <= hi.y; iy++)
                        {
                            float wy = off.y + iy * sp;
                            checks++;
                            // Within 50 m of plan.S horizontally, voxels lower than 25 m above S
                            // are left alone, and everywhere, voxels below seaY are too.
                            if (near && wy < plan.S.y + 25f) continue;
                            if (wy < plan.seaY) continue;
                            float k = 1f;    // 当前体素能挤多少光进来
                            // Each island whose 1.3 × radius disc covers the column, and whose top
                            // is at most 1 m below the voxel, scales k down by up to 55 %.
                            // Overlapping islands multiply.
                            foreach (var isl in cand)
                            {
                                float hd = new Vector2(wx - isl.top.x, wz - isl.top.z).magnitude;
                                if (hd > isl.radius * 1.3f) continue;
                                float depth = isl.top.y - wy;
                                if (depth < -1f) continue;      // 岛顶上方：不在岛的阴影里
                                float a = Mathf.InverseLerp(isl.radius * 1.3f, isl.radius * 0.5f, hd);   // 贴近圆心满强度
                                // a is 0 at 1.3 × radius and 1 inside 0.5 × radius. b is 1 at the
                                // island top and falls to 0 at 3 × radius + 30 m below it. For
                                // radius 10, hd = 5 and depth 30: a = 1, b = 0.5, so the factor is
                                // 1 − 0.55 × 0.5 = 0.725.
                                float b = Mathf.InverseLerp(isl.radius * 3f + fade, 0f, depth);
                                k *= 1f - maxShade * a * b;
                            }

                            int i = (ix + W * (iy + H * iz)) * 4;
                            Color cur = new Color(Mathf.HalfToFloat(px[i]), Mathf.HalfToFloat(px[i + 1]), Mathf.HalfToFloat(px[i + 2]), Mathf.HalfToFloat(px[i + 3]));
                            // The target is the reference colour scaled by k, with alpha between
                            // 60 % and the full reference alpha.
                            Color want = new Color(refc.r * k, refc.g * k, refc.b * k, Mathf.Lerp(refc.a * 0.6f, refc.a, k));
                            // Voxels are only ever raised: one already within 0.01 of the target
                            // brightness keeps its value.
                            if (cur.r + cur.g + cur.b >= want.r + want.g + want.b - 0.01f) continue;   // 本来就已经够亮，不动
                            px[i] = Mathf.FloatToHalf(want.r);
                            px[i + 1] = Mathf.FloatToHalf(want.g);
                            px[i + 2] = Mathf.FloatToHalf(want.b);
                            px[i + 3] = Mathf.FloatToHalf(want.a);
                            writes++;
                            // Tracking the z range lets the upload cover only the layers that
                            // changed.
                            if (iz < litMinZ) litMinZ = iz;
                            if (iz > litMaxZ) litMaxZ = iz;
                        }
                    }

                Log.Info(Cat, $"光照修正完成: 检查 {checks} 个体素，提亮 {writes} 个");
                if (writes == 0) return;

                // 上传：只覆盖刚被改过的那几层（不是整个体积）
                if ((SystemInfo.copyTextureSupport & CopyTextureSupport.DifferentTypes) == 0)
                {
                    Log.Warn(Cat, "显卡不支持 2D→3D 贴图拷贝，跳过光照上传（岛可能偏暗，但不会闪退）");
                    return;
                }
                if (host == null) host = Plugin.Instance;
                // The count is inclusive: with layers 10 to 14 changed, five layers are uploaded,
                // two per frame, over three frames.
                host.StartCoroutine(Upload(tex, W, H, litMinZ, litMaxZ - litMinZ + 1));
            }
            catch (Exception e) { Log.Warn(Cat, "光照修正失败（不影响玩法，只是岛可能偏暗）: " + e); }
        }

        /// <summary>等 UploadDelay 秒后，每帧把 SlicesPerFrame 层传到显卡。</summary>
        static IEnumerator Upload(Texture3D tex, int W, int H, int z0, int count)
        {
            // The wait uses real time, so time scale doesn't stretch it. The edits already sit in
            // the CPU data during the wait.
            float until = Time.realtimeSinceStartup + UploadDelay;
            while (Time.realtimeSinceStartup < until) yield return null;

            Texture2D slice = null;
            int done = 0;
            try
            {
                slice = new Texture2D(W, H, TextureFormat.RGBAHalf, false, true) { name = "SKI_LightSlice" };
                int sliceLen = W * H * 4;
                Log.Info(Cat, $"开始分批上传光照（第 {Time.frameCount} 帧）: {count} 层，每帧 {SlicesPerFrame} 层");
                for (int k = 0; k < count; k++)
                {
                    // Unity's null check also catches a texture the game has destroyed in the
                    // meantime.
                    if (tex == null)
                    {
                        Log.Warn(Cat, "光照贴图已被游戏释放，停止上传");
                        yield break;
                    }
                    try
                    {
                        // Uses the same layer arithmetic as LightLoader.Fill. UploadTarget sends
                        // the copy to LightLoader's RenderTexture when it exists, otherwise into
                        // the game texture itself.
                        slice.SetPixelData(tex.GetPixelData<ushort>(0), 0, (z0 + k) * sliceLen);
                        slice.Apply(false, false);
                        Graphics.CopyTexture(slice, 0, 0, LightLoader.UploadTarget(tex), z0 + k, 0);
                        done++;
                    }
                    catch (Exception e) { Log.Warn(Cat, "光照上传失败（不影响玩法，只是岛可能偏暗）: " + e.Message); yield break; }
                    if ((k + 1) % SlicesPerFrame == 0) yield return null;
                }
                Log.Info(Cat, $"光照上传完成: {done} 层（z {z0}~{z0 + count - 1}）");
            }
            finally
            {
                // Destroying the staging texture in finally frees it on a normal end, an early
                // stop and an error alike.
                if (slice != null) UnityEngine.Object.Destroy(slice);
            }
        }
    }
}
