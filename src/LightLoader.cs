/*
 * Replaces the game's light-map decompression with a decode on the CPU only, into a half-float
 * Texture3D. That data is then streamed layer by layer into a 3D RenderTexture of the same size,
 * and the global _LightMap points to it from the start. The Harmony prefix calls Decompress, which
 * checks hardware support and input data, frees the previous textures, decodes, creates the
 * RenderTexture and starts the Fill coroutine on a hidden runner object that outlives scene loads.
 * A generation counter shared by Decompress and Fill lets a newer load cancel an older coroutine.
 * The postfix on LoadLightMapData re-points _LightMap at the RenderTexture, and LightPatch sends
 * its edits there through UploadTarget.
 */
using System;
using System.Collections;
using System.Diagnostics;
using BepInEx;
using HarmonyLib;
using Peak;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace SkyfallIsles
{
    /// <summary>
    /// 接管游戏的光照加载。
    ///
    /// 游戏原来在 Peak.CompressableLightMap.Decompress 里解压出整张 3D 贴图，再一次性 Apply() 整张上传到显卡，
    /// 会把显卡的上传通道堵很久。
    ///
    /// 接管后的加载：
    ///   1. Decompress 里只做 CPU 解压（切片 → 按需乘 hdrDecompressScalar → half），填进 Texture3D，不整张上传。
    ///   2. 建一张同尺寸的 3D RenderTexture，马上让全局 _LightMap 指向它。
    ///   3. 协程每帧传 SlicesPerFrame 层（切片 SetPixelData + Apply + Graphics.CopyTexture）。
    ///
    /// AfterLoad：游戏加载完光照数据后，把全局 _LightMap 重新指向这张显卡贴图。
    /// </summary>
    internal static class LightLoader
    {
        const string Cat = "光照加载";
        static readonly int LightMapId = Shader.PropertyToID("_LightMap");

        /// <summary>每帧传几层。</summary>
        const int SlicesPerFrame = 24;

        public static RenderTexture Gpu { get; private set; }          // 全局 _LightMap 指向它
        /// <summary>
        /// Done starts true, so it reports finished when nothing is loading. Decompress sets it
        /// false, and only the coroutine of the latest generation sets it back.
        /// </summary>
        public static bool Done { get; private set; } = true;          // 这一次分批上传是不是已经做完

        class Runner : MonoBehaviour { }
        static Runner _runner;
        /// <summary>跑上传协程的对象，不随场景卸载：用 DontDestroyOnLoad + HideAndDontSave。</summary>
        static Runner GetRunner()
        {
            // Unity's null check is also true once the runner object has been destroyed, so a
            // fresh one is built then.
            if (_runner == null)
            {
                var go = new GameObject("SkyfallIsles_LightLoader");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.hideFlags = HideFlags.HideAndDontSave;
                _runner = go.AddComponent<Runner>();
            }
            return _runner;
        }

        /// <summary>
        /// Each takeover increments this counter. Fill captures the value and stops when it no
        /// longer matches, so only the newest load keeps copying into Gpu and sets Done.
        /// </summary>
        static int _generation;

        /// <summary>显卡是否具备接管光照加载所需的拷贝和格式能力。</summary>
        static bool Supported(out string why)
        {
            why = null;
            var s = SystemInfo.copyTextureSupport;
            // Fill copies a 2D slice into one layer of a 3D RenderTexture, which needs both copies
            // into render textures and copies between texture types. ARGBHalf is required because
            // the decoded data is 16-bit float RGBA.
            if ((s & CopyTextureSupport.TextureToRT) == 0 || (s & CopyTextureSupport.DifferentTypes) == 0)
            {
                why = $"显卡不支持所需的贴图拷贝 ({s})";
                return false;
            }
            if (!SystemInfo.supports3DRenderTextures)
            {
                why = "显卡不支持 3D RenderTexture";
                return false;
            }
            if (!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf))
            {
                why = "显卡不支持 ARGBHalf";
                return false;
            }
            return true;
        }

        /// <summary>主入口：接管这一次的光照加载。</summary>
        public static bool Decompress(ref CompressableLightMap map)
        {
            // Returning false makes the prefix let the game's own Decompress run.
            if (!Supported(out var why))
            {
                Log.Warn(Cat, why + "，使用游戏原来的加载方式");
                return false;
            }

            // 数据校验要在动贴图之前做。
            var rgbSlices = map.rgbMapSlices;
            var alphaSlices = map.alphaChannelSlices;
            var res = map.gridRes;
            int W = res.x, H = res.y, D = res.z;
            // Each depth layer needs one RGB and one alpha slice. Fewer slices than gridRes.z, or
            // a zero or negative size, falls back before any texture is destroyed.
            if (rgbSlices == null || alphaSlices == null || rgbSlices.Length < D || alphaSlices.Length < D
                || W <= 0 || H <= 0 || D <= 0)
            {
                Log.Warn(Cat, "光照数据不完整，使用游戏原来的加载方式");
                return false;
            }

            var sw = Stopwatch.StartNew();
            map.DestroyLastLightMap();
            // The RenderTexture from a previous takeover is released and destroyed before a new
            // one is made. Its coroutine stops at its next layer, because the generation changes
            // below and rt no longer exists.
            if (Gpu != null)
            {
                if (Gpu)
                {
                    Gpu.Release();
                    UnityEngine.Object.Destroy(Gpu);
                }
                Gpu = null;
            }

            // ---- CPU 解压（切片 → 乘缩放 → half → pixels[]） ----
            var tex = new Texture3D(W, H, D, GraphicsFormat.R16G16B16A16_SFloat, TextureCreationFlags.DontInitializePixels | TextureCreationFlags.IgnoreMipmapLimit)
            {
                name = "LightVolumeBakeTexture",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            // pixels is the texture's own pixel buffer, so writing into it fills the Texture3D's
            // CPU copy; Apply is never called, so the volume is never uploaded whole.
            var pixels = tex.GetPixelData<ushort>(0);
            // scaleRgb is true when the first slice is not BC6H, and only then are RGB values
            // multiplied by hdrDecompressScalar. The first slice's format decides this for every
            // layer.
            bool scaleRgb = rgbSlices[0].format != TextureFormat.BC6H;
            float scale = map.hdrDecompressScalar;
            int layerLen = W * H;
            for (int z = 0; z < D; z++)
            {
                var rgb = rgbSlices[z].GetPixels();
                var alp = alphaSlices[z].GetPixels();
                // The layout is four ushorts per voxel, x fastest, then y, then z. For W = H = 32
                // a layer holds 1024 voxels, so layer 2 starts at 2 × 1024 × 4 = 8192 and its
                // pixel 5 at 8212. Alpha comes from the red channel of the matching alpha slice.
                int zo = z * layerLen * 4;
                for (int i = 0; i < layerLen; i++)
                {
                    var c = rgb[i];
                    if (scaleRgb) { c.r *= scale; c.g *= scale; c.b *= scale; }
                    int o = zo + i * 4;
                    pixels[o] = (ushort)math.f32tof16(c.r);
                    pixels[o + 1] = (ushort)math.f32tof16(c.g);
                    pixels[o + 2] = (ushort)math.f32tof16(c.b);
                    pixels[o + 3] = (ushort)math.f32tof16(alp[i].r);
                }
            }
            if (scaleRgb) Log.Warn(Cat, "光照切片不是 BC6H 格式，按游戏的做法乘了 hdrDecompressScalar");
            map.Uncompressed = tex;

            // ---- 显卡端贴图：同尺寸的 RGBA16F 3D RenderTexture ----
            var rt = new RenderTexture(W, H, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
            {
                name = "SKI_LightMapGPU",
                dimension = TextureDimension.Tex3D,
                volumeDepth = D,
                useMipMap = false,
                autoGenerateMips = false,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            // Create allocates GPU memory now, so Fill's IsCreated check passes and CopyTexture
            // has a target. Each layer stays undefined until it is copied.
            rt.Create();
            Gpu = rt;

            Done = false;
            var gen = _generation = _generation + 1;
            // 马上让全局 _LightMap 指向显卡端贴图，内容由协程分批填。
            Shader.SetGlobalTexture(LightMapId, rt);
            GetRunner().StartCoroutine(Fill(tex, rt, W, H, D, gen));
            Log.Info(Cat, $"接管光照加载: {W}×{H}×{D}（CPU 解压 {sw.ElapsedMilliseconds} ms），显卡端每帧传 {SlicesPerFrame} 层，不再整张上传");
            return true;
        }

        /// <summary>游戏加载完光照数据后调用：把全局 _LightMap 重新指向显卡端贴图。</summary>
        public static void AfterLoad()
        {
            if (Gpu != null && Gpu)
                Shader.SetGlobalTexture(LightMapId, Gpu);
        }

        /// <summary>分批搬运：每层从 CPU 贴图取一片，拷到显卡端贴图的对应层。</summary>
        static IEnumerator Fill(Texture3D tex, RenderTexture rt, int W, int H, int D, int gen)
        {
            Texture2D slice = null;
            int done = 0;
            float t0 = Time.realtimeSinceStartup;
            try
            {
                // One reusable staging texture holds a single layer. It is linear (last argument
                // true), so the half values are copied unchanged.
                slice = new Texture2D(W, H, TextureFormat.RGBAHalf, false, true) { name = "SKI_LightLoadSlice" };
                int len = W * H * 4;
                for (int z = 0; z < D; z++)
                {
                    // Stops when a newer takeover has started or either texture is gone or
                    // released; the finally block still runs.
                    if (gen != _generation || tex == null || rt == null || !rt.IsCreated()) yield break;
                    try
                    {
                        // SetPixelData's start index counts ushorts, so layer z begins at z × W ×
                        // H × 4; for a 64×64 grid, layer 3 starts at 49152. Apply uploads only
                        // this slice, and CopyTexture writes it into layer z of rt on the GPU.
                        slice.SetPixelData(tex.GetPixelData<ushort>(0), 0, z * len);
                        slice.Apply(false, false);
                        Graphics.CopyTexture(slice, 0, 0, rt, z, 0);
                        done++;
                    }
                    catch (Exception e) { Log.Warn(Cat, $"第 {z} 层上传失败: {e.Message}"); yield break; }
                    // Yields after every 24 layers, so a volume 96 deep takes four frames. The
                    // first batch runs inside the StartCoroutine call in Decompress.
                    if ((z + 1) % SlicesPerFrame == 0) yield return null;
                }
                Log.Info(Cat, $"光照已全部传到显卡: {done} 层，用时 {Time.realtimeSinceStartup - t0:F1} 秒");
            }
            finally
            {
                if (slice != null) UnityEngine.Object.Destroy(slice);
                // Only the current generation marks the load finished, so a cancelled older
                // coroutine can't flag a newer load as done.
                if (gen == _generation) Done = true;
            }
        }

        /// <summary>光照上传的目标：有显卡端贴图就用它，否则用传入的 CPU 贴图。</summary>
        public static Texture UploadTarget(Texture3D cpuTex) => Gpu != null && Gpu ? (Texture)Gpu : cpuTex;
    }

    [HarmonyPatch]
    internal static class LightLoaderPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CompressableLightMap), "Decompress")]
        static bool Decompress_Prefix(ref CompressableLightMap __instance)
        {
            // When the SafeLightLoad setting exists and is off, the game's own loading runs
            // unchanged.
            if (Cfg.SafeLightLoad != null && !Cfg.SafeLightLoad.Value) return true;
            try
            {
                // A Harmony prefix that returns false skips the original method, so the result is
                // inverted: true from Decompress means it took over.
                return !LightLoader.Decompress(ref __instance);
            }
            catch (Exception e)
            {
                Log.Error("光照加载", "接管光照加载出错，改用游戏原来的方式: " + e);
                return true;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(LightVolume), "LoadLightMapData")]
        static void LoadLightMapData_Postfix()
        {
            // Errors here are swallowed so they never break the game's own load.
            try { LightLoader.AfterLoad(); } catch { }
        }
    }
}
