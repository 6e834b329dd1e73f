/*
 * These xUnit tests drive the plug-in through a simulated engine loop and check light patching,
 * the layered GPU light upload, crash-flag safe mode, the update check and the debug tools. Tests
 * start runs with `Run.Start`, then advance time with `EngineLoop.Step` or `r.For`. They judge
 * results by log lines, texture pixels, items recorded by `GUI.Drawn` and files on disk.
 * `FreshLaunch` clears launch-wide static state around every test so one test's state cannot leak
 * into the next. `LightPatchRules` builds its own small light volume to check the brightening
 * maths directly; the other classes start full runs from config text, a root folder or a level
 * edit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Peak;
using Store;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Xunit;

namespace SkyfallIsles.Tests
{
    /// <summary>
    /// Each test starts as a fresh launch would: what the plug-in keeps for the whole launch (safe
    /// mode, the light loader's GPU texture, the update state, the global light map) is cleared
    /// before and after.
    /// </summary>
    public abstract class FreshLaunch : IDisposable
    {
        /// <summary>
        /// Turns on safe light load, so `LightLoader` builds its own RenderTexture; any test that
        /// reads `LightLoader.Gpu` starts with this config.
        /// </summary>
        protected const string SafeLight = "[Advanced]\nSafeLightLoad = true\n";
        /// <summary>
        /// Switches the plug-in's main feature off; the updater tests still expect a check to run
        /// under it.
        /// </summary>
        protected const string Vanilla = "[General]\nEnabled = false\n";

        /// <summary>
        /// Clearing in the constructor as well gives a clean start even if something before this
        /// test left state set; xUnit calls Dispose again after the test.
        /// </summary>
        protected FreshLaunch() => Dispose();

        public void Dispose()
        {
            // These three properties are written through reflection. `Done = true` is the idle
            // value, meaning no layered upload is pending.
            typeof(CrashGuard).GetProperty("SafeMode").SetValue(null, false);
            typeof(LightLoader).GetProperty("Gpu").SetValue(null, null);
            typeof(LightLoader).GetProperty("Done").SetValue(null, true);
            // Without this, a later check on `Shader.GetGlobalTexture("_LightMap")` could see a
            // texture bound by an earlier run.
            Shader.SetGlobalTexture("_LightMap", null);
            Updater.Status = Updater.State.Idle;
            Updater.Latest = "";
            // The climb meter keeps a running average, so it must start empty for the debug HUD
            // test.
            World.ClimbMeterText = "";
        }

        /// <summary>Steps frames until the log has the line, for at most the given simulated seconds.</summary>
        protected static void Until(Run r, string line, float seconds = 3f)
        {
            // The step budget assumes 30 frames per simulated second, so 3 s allows at most 90
            // steps. The loop stops on the first frame the line appears, so `Time.time` afterwards
            // is the time that line was logged.
            for (int i = 0; i < seconds * 30 && !r.Has(line); i++) EngineLoop.Step();
            Assert.True(r.Has(line), "no log line: " + line);
        }

        /// <summary>The check waits 3 s, then its request runs on this machine's clock, not the frame loop's.</summary>
        protected static void AwaitCheck(Run r)
        {
            // The first 3 s is simulated delay. After that, real time is given for up to 30 s,
            // sleeping 2 ms between steps until the status leaves Checking.
            r.For(3f);
            var sw = Stopwatch.StartNew();
            while (Updater.Status == Updater.State.Checking && sw.Elapsed.TotalSeconds < 30) { Thread.Sleep(2); EngineLoop.Step(); }
        }

        /// <summary>Sends the store's host name (the one the plug-in asks) to a store stand-in.</summary>
        protected static void Serve(PackageStore store) => UnityWebRequest.Redirect(new Uri(Updater.PageUrl).Host, store.BaseUrl);

        /// <summary>
        /// Flattens in the same order as `Texture3D.GetPixels`: x fastest, then y, then z. With
        /// width 32 and height 16, index 600 is x 24, y 2, z 1. This order lets the arrays be
        /// compared index for index.
        /// </summary>
        protected static Color[] Read(RenderTexture rt)
        {
            var c = new Color[rt.width * rt.height * rt.volumeDepth];
            for (int i = 0; i < c.Length; i++) c[i] = rt.ReadPixel(i % rt.width, i / rt.width % rt.height, i / (rt.width * rt.height));
            return c;
        }

        /// <summary>
        /// Returns the text of every recorded GUI item of the given kind, such as "Label" or
        /// "Button".
        /// </summary>
        protected static IEnumerable<string> Texts(string kind) => GUI.Drawn.Where(d => d.kind == kind).Select(d => d.text);
    }

    public class LightAndToolsTests : FreshLaunch
    {
        [Fact]
        public void LightPatchRaisesVoxelsNearIslandsAndUploadsTheChangedLayersEightSecondsLater()
        {
            // Safe light load is needed here so there is a GPU texture to compare against.
            var r = Run.Start(config: SafeLight);
            // Half a second in, the game's light is loaded but not yet patched, so the snapshots
            // below are the unpatched values.
            r.For(0.5f);
            Texture3D tex = LightPatch.GameLightTexture();
            RenderTexture gpu = LightLoader.Gpu;
            Color[] cpu0 = tex.GetPixels(), gpu0 = Read(gpu);
            Until(r, "光照修正完成");
            float applied = Time.time;
            Color[] cpu1 = tex.GetPixels();
            var changed = Enumerable.Range(0, cpu0.Length).Where(i => cpu1[i] != cpu0[i]).ToList();
            // The number of voxels that actually changed must equal the count the plug-in wrote in
            // its log line.
            Assert.Equal(int.Parse(Regex.Match(string.Join("\n", r.Lines), @"提亮 (\d+) 个").Groups[1].Value), changed.Count);
            Assert.NotEmpty(changed);

            // Raised toward the sky sample, less under islands, and only within 30 m of an island's edge.
            var plan = World.Instance.plan;
            var vol = r.Level.light;
            int W = tex.width, H = tex.height;
            foreach (int i in changed)
            {
                // Turns a flat index back into a world position: grid coordinates times
                // `raySpacing`, plus `gridOffset`.
                Vector3 p = vol.gridOffset + new Vector3(i % W, i / W % H, i / (W * H)) * vol.raySpacing;
                Assert.True(cpu1[i].r + cpu1[i].g + cpu1[i].b > cpu0[i].r + cpu0[i].g + cpu0[i].b);
                Assert.True(p.y >= plan.seaY);
                // Horizontal distance from the island's top, minus its radius, must be within 30
                // m; the extra 0.01 absorbs float error.
                Assert.Contains(plan.islands, s => s.kind != IslandKind.Shore && new Vector2(p.x - s.top.x, p.z - s.top.z).magnitude - s.radius <= 30.01f);
            }
            // The brightest red among the changed voxels stands for the sky target. At least one
            // voxel below 95 % of it shows that the island shading took effect.
            float sky = changed.Max(i => cpu1[i].r);
            Assert.Contains(changed, i => cpu1[i].r < sky * 0.95f);
            // Patching edits only the CPU texture; the card's copy is unchanged at this point.
            Assert.Equal(gpu0, Read(gpu));

            // Eight seconds later, two layers a frame; then the texture on the card matches the edits.
            var layers = changed.Select(i => i / (W * H)).Distinct().OrderBy(z => z).ToList();
            r.For(7.9f);
            // At 7.9 s after the patch the card still has the old light.
            Assert.Equal(gpu0, Read(gpu));
            Until(r, "开始分批上传光照", 0.5f);
            // The upload must begin between 8 and 8.1 s after the patch finished.
            Assert.InRange(Time.time - applied, 8f, 8.1f);
            // Counts how many changed layers have every pixel on the card equal to the CPU
            // texture.
            int Copied() => layers.Count(z => Enumerable.Range(0, W * H).All(k => gpu.ReadPixel(k % W, k / W, z) == cpu1[z * W * H + k]));
            // Two layers are copied on the frame the upload starts and two more on the next, so
            // this needs at least four changed layers.
            Assert.Equal(2, Copied());
            EngineLoop.Step();
            Assert.Equal(4, Copied());
            Until(r, "光照上传完成", 1f);
            Color[] gpu1 = Read(gpu);
            // Only the changed voxels differ on the card, and the whole card copy now equals the
            // CPU texture.
            Assert.Equal(changed, Enumerable.Range(0, gpu0.Length).Where(i => gpu1[i] != gpu0[i]));
            Assert.Equal(cpu1, gpu1);
        }

        [Fact]
        public void SafeLightLoadDecodesOnTheCpuAndFillsTheRenderTextureLayerByLayer()
        {
            var r = Run.Start(config: SafeLight);
            // One frame is enough for the loader's RenderTexture to be bound globally.
            EngineLoop.Step();
            var gpu = Assert.IsType<RenderTexture>(Shader.GetGlobalTexture("_LightMap"));
            Assert.Same(LightLoader.Gpu, gpu);
            Assert.Equal((TextureDimension.Tex3D, 32, 16, 80), (gpu.dimension, gpu.width, gpu.height, gpu.volumeDepth));
            Texture3D tex = LightPatch.GameLightTexture();
            Assert.Equal(TextureFormat.RGBAHalf, tex.format);
            // The host's slices: 0.2 + 0.05 y in red and green, 0.05 more in blue, alpha from the alpha slice's red.
            Color v = tex.GetPixel(3, 7, 50);
            Assert.Equal(0.55f, v.r, 0.002f);
            Assert.Equal(0.6f, v.b, 0.002f);
            Assert.Equal(0.55f, v.a, 0.005f);
            // After the first frame, layer 23 is already on the card and layer 24 is still empty;
            // three more frames finish all 80 layers.
            Assert.Equal(tex.GetPixel(5, 9, 23), gpu.ReadPixel(5, 9, 23));
            Assert.Equal(new Color(0, 0, 0, 0), gpu.ReadPixel(5, 9, 24));
            Assert.False(LightLoader.Done);
            for (int i = 0; i < 3; i++) EngineLoop.Step();
            Assert.True(LightLoader.Done);
            Assert.True(r.Has("光照已全部传到显卡: 80 层"));
            Assert.Equal(tex.GetPixels(), Read(gpu));
        }

        [Fact]
        public void AFlagLeftByAnEarlierBuildRunsTheStartInSafeModeAndTheBuildsFlagGoes40sAfter()
        {
            // A unique temporary root keeps this flag apart from other runs.
            string root = Path.Combine(Path.GetTempPath(), "skyfall-" + Guid.NewGuid().ToString("N"));
            string flag = Path.Combine(root, "BepInEx", "cache", "skyfallisles_building.flag");
            Directory.CreateDirectory(Path.GetDirectoryName(flag));
            // A flag that already exists at start marks an earlier build that never finished. The
            // start must switch to safe mode and remove the file.
            File.WriteAllText(flag, "earlier");
            var r = Run.Start(root: root);
            Assert.True(r.Has("本次启动用安全模式"));
            Assert.False(File.Exists(flag));
            r.For(0.5f);
            Color[] light = LightPatch.GameLightTexture().GetPixels();

            Until(r, "✓ 第一关已替换成浮空群岛");
            float built = Time.time;
            // The build writes its own flag, with contents different from the old one.
            Assert.NotEqual("earlier", File.ReadAllText(flag));
            Assert.True(r.Has("安全模式：上次建图时游戏闪退了，这次跳过光照修正"));
            Assert.False(r.Has("光照修正完成"));
            // In safe mode the light patch is skipped, so the light texture stays exactly as
            // loaded.
            Assert.Equal(light, LightPatch.GameLightTexture().GetPixels());
            r.For(7f);
            var far = GameObject.Find("SkyfallIsles_Root").transform.Cast<Transform>().Where(t => t.name.StartsWith("SKI_Giant")).ToList();
            Assert.NotEmpty(far);
            // Seven seconds after the build, every `SKI_Giant` child under the root is still
            // inactive in safe mode.
            Assert.All(far, t => Assert.False(t.gameObject.activeSelf));

            // Runs to 39.9 s after the build, when the flag must still exist; 0.2 s more passes 40
            // s, and the flag is then removed.
            r.For(built + 39.9f - Time.time);
            Assert.True(File.Exists(flag));
            r.For(0.2f);
            Assert.False(File.Exists(flag));
            Assert.True(r.Has("建图后 40 秒运行正常"));
        }

        [Fact]
        public void ANewerVersionInTheStoreGivesTheMenuBoxWhoseButtonsOpenThePageAndDismiss()
        {
            // The store offers three versions; the log line below shows the running version is
            // 0.1.49, so 0.1.50 is the newer one.
            using var store = new PackageStore(Updater.Team, Updater.Package, "0.1.48", "0.1.49", "0.1.50");
            Serve(store);
            var r = Run.Start(config: Vanilla);
            AwaitCheck(r);
            Assert.Equal(Updater.State.Available, Updater.Status);
            Assert.True(r.Has("发现新版本 0.1.50（当前 0.1.49）"));
            // Exactly one request, to the package path built from `Updater.Team` and
            // `Updater.Package`.
            Assert.Equal(new[] { $"/api/experimental/package/{Updater.Team}/{Updater.Package}/" }, store.Requests);

            // In the level: one line (drawn with its shadow), no buttons.
            EngineLoop.Step();
            // Two labels with the same text: the line itself and its shadow.
            Assert.Equal(2, Texts("Label").Count(t => t.StartsWith("浮空群岛有新版本 0.1.50，")));
            Assert.Empty(Texts("Button"));

            // Only the title scene draws the box with buttons.
            SceneManager.LoadScene("Title");
            EngineLoop.Step();
            Assert.Contains(Texts("Label"), t => t.Contains("有新版本 0.1.50（当前 0.1.49）"));
            Assert.Equal(new[] { "打开下载页", "知道了" }, Texts("Button"));
            GUI.Click("打开下载页");
            EngineLoop.Step();
            Assert.Equal(Updater.PageUrl, Application.OpenedUrls.Last());
            // Opening the page leaves the status Available; only the dismiss button changes it.
            Assert.Equal(Updater.State.Available, Updater.Status);
            GUI.Click("知道了");
            EngineLoop.Step();
            Assert.Equal(Updater.State.Dismissed, Updater.Status);
            // A frame after dismissing, neither the buttons nor any new-version text is drawn.
            EngineLoop.Step();
            Assert.Empty(Texts("Button"));
            Assert.DoesNotContain(GUI.Drawn, d => d.text.Contains("新版本"));
        }

        [Fact]
        public void F8LogsTheRaysHitsAndTheModelsNearTheAimAndSaysSoFor2point5s()
        {
            var r = Run.Start();
            Until(r, "✓ 第一关已替换成浮空群岛");
            // Look straight down from 3 m onto a small solid thing the build made, with nothing between.
            Collider target = GameObject.Find("SkyfallIsles_Root").GetComponentsInChildren<Collider>()
                .First(c => !c.isTrigger && c.GetComponent<Renderer>() != null && c.bounds.size.magnitude < 5f
                            && Physics.Raycast(c.bounds.center + Vector3.up * (c.bounds.extents.y + 3f), Vector3.down, out var h, 4f) && h.collider == c);
            // Escaped because the path is placed inside the regular expressions below.
            string path = Regex.Escape(SceneScan.Path(target.transform));
            r.Level.camera.transform.position = target.bounds.center + Vector3.up * (target.bounds.extents.y + 3f);
            r.Level.camera.transform.LookAt(target.bounds.center);
            Input.Press(KeyCode.F8);
            EngineLoop.Step();
            string report = r.Lines.Last(l => l.Contains("[F8检查]"));
            // The report must list a hit at 3.x m on the target's path, and also list the target
            // as a model that has its own collider.
            Assert.True(Regex.IsMatch(report, $@"碰到 3\.\dm: {path} \["), report);
            Assert.True(Regex.IsMatch(report, $@"模型 {path} 尺寸 \(.+\) 自带碰撞=有"), report);
            // The report's sequence number is read back to build the exact on-screen message.
            int n = int.Parse(Regex.Match(report, @"#(\d+) 相机").Groups[1].Value);
            string shown = $"F8 已记录第 {n} 处（写进日志了）";
            Assert.Contains(shown, Texts("Label"));
            // The message is still shown at 2.4 s and gone by 2.6 s.
            r.For(2.4f);
            Assert.Contains(shown, Texts("Label"));
            r.For(0.2f);
            Assert.DoesNotContain(shown, Texts("Label"));
        }

        [Fact]
        public void DebugHudShowsSeedNodeHeightGustsVinesAndTheClimbMeterMeasuresAFullStamina()
        {
            var r = Run.Start(config: "[Debug]\nShowDebugHud = true\n");
            Until(r, "✓ 第一关已替换成浮空群岛");
            var plan = World.Instance.plan;
            EngineLoop.Step();
            string line = Texts("Label").Last(t => t.StartsWith("Skyfall Isles"));
            // A fresh run is at route node 0 of `route.Count − 1`, and the line ends in " | "
            // because no climb has been measured yet.
            Assert.Matches($@"^Skyfall Isles 0\.1\.49 \| 种子 {plan.seed} \| 节点 0/{plan.route.Count - 1} \| 高度 \d+m \| 阵风#\d+ \S+ \| 藤蔓 \d+/{plan.vines.Count} \| $", line);

            // The game's part: a wall climb of 6 m that uses 30 % of the stamina, held a few frames
            // at either end.
            var ch = r.Level.local;
            // Ten steps of 0.6 m, each using 0.03 stamina, give 6 m for 30 %. That works out to 6
            // / 0.3 = 20 m on a full bar.
            ch.data.isClimbing = true;
            Vector3 start = ch.transform.position;
            r.For(0.1f);
            for (int i = 1; i <= 10; i++)
            {
                ch.transform.position = start + Vector3.up * 0.6f * i;
                ch.UseStamina(0.03f);
                EngineLoop.Step();
            }
            ch.data.isClimbing = false;
            r.For(0.1f);
            Assert.True(r.Has("攀爬实测: 这一段爬高 6.0m 用掉体力 30% → 累计平均『满体力可向上爬 20.0 米』"));
            EngineLoop.Step();
            Assert.EndsWith("| 实测满体力可爬 ≈20.0m", Texts("Label").Last(t => t.StartsWith("Skyfall Isles")));
        }
    }

    public class LightPatchRules : FreshLaunch
    {
        // A 64 × 32 × 64 volume at 2 m, corner (-64, 0, -64), dim everywhere but one bright open-sky voxel.
        static (Texture3D tex, Plan plan) Volume(params IslandSpec[] islands)
        {
            // Resets the loop because this volume is built outside any run.
            EngineLoop.Reset();
            var vol = new GameObject("LightVolume").AddComponent<LightVolume>();
            vol.raySpacing = 2f;
            vol.gridOffset = new Vector3(-64, 0, -64);
            var tex = new Texture3D(64, 32, 64, TextureFormat.RGBAHalf, false);
            var px = Enumerable.Repeat(new Color(0.1f, 0.1f, 0.1f, 1f), 64 * 32 * 64).ToArray();
            // Pixels are indexed as x + 64·(y + 32·z). Grid (52, 15, 52) is world (40, 30, 40) at
            // 0.8, and grid (22, 10, 22) is world (−20, 20, −20) at white; the second is the voxel
            // already brighter than its target.
            px[52 + 64 * (15 + 32 * 52)] = new Color(0.8f, 0.8f, 0.8f, 1f);
            px[22 + 64 * (10 + 32 * 22)] = Color.white;
            tex.SetPixels(px);
            vol.SetData(new CompressableLightMap { Uncompressed = tex });
            var plan = new Plan { S = new Vector3(50, 0, -50), C = new Vector3(40, 20, 40), seaY = 5f, region = new Bounds(new Vector3(0, 30, 0), new Vector3(100, 40, 100)) };
            plan.islands.AddRange(islands);
            // An empty `Runner` object serves as the host component passed to `Apply`.
            LightPatch.Apply(plan, new SceneInfo { spawnCenter = plan.S }, new GameObject("Host").AddComponent<Runner>());
            return (tex, plan);
        }

        static IslandSpec Island(IslandKind kind, float x, float y, float z, float radius) => new IslandSpec { kind = kind, top = new Vector3(x, y, z), radius = radius };

        /// <summary>
        /// Converts world to grid by (x + 64) / 2. For example, −10 maps to grid 27 and −26 maps to
        /// grid 19.
        /// </summary>
        static Color At(Texture3D t, float x, float y, float z) => t.GetPixel((int)(x + 64) / 2, (int)y / 2, (int)(z + 64) / 2);

        [Fact]
        public void CellsFindIslandsAtNegativeCoordinatesAcrossCellEdgesAndLeaveTheShoreOut()
        {
            var (tex, _) = Volume(Island(IslandKind.Main, -10, 30, -10, 8), Island(IslandKind.Shore, 30, 30, 30, 8));
            Assert.Equal(0.8f, At(tex, -10, 40, -10).r, 0.002f);
            // Cells -2 to 0 list the island (its centre is in -1): voxels in the cells on both sides are lit.
            Assert.Equal(0.8f, At(tex, 2, 40, 2).r, 0.002f);
            Assert.Equal(0.8f, At(tex, -26, 40, -26).r, 0.002f);
            // The shore island brightens nothing; below the sea and far from any island nothing changes.
            Assert.Equal(0.1f, At(tex, 30, 40, 30).r, 0.002f);
            // y = 2 lies below the sea level of 5, so it is left alone.
            Assert.Equal(0.1f, At(tex, -10, 2, -10).r, 0.002f);
            Assert.Equal(0.1f, At(tex, -60, 40, 40).r, 0.002f);
        }

        [Fact]
        public void UnderAnIslandTheLightIsDimmedByDepthAndDistanceAndStackedIslandsMultiply()
        {
            var (tex, _) = Volume(Island(IslandKind.Main, -20, 40, -20, 10), Island(IslandKind.Main, -20, 50, -20, 10));
            // Above both tops (more than 1 m): the full sky colour.
            Assert.Equal(0.8f, At(tex, -20, 52, -20).r, 0.002f);
            // Between the tops only the upper island shades: 8 m under it, b = 1 − 8 / (3 × 10 + 30).
            Assert.Equal(0.8f * (1 - 0.55f * (1 - 8f / 60f)), At(tex, -20, 42, -20).r, 0.002f);
            // 30 m under the lower top and 40 m under the upper one: both factors multiply.
            Assert.Equal(0.8f * (1 - 0.55f * 0.5f) * (1 - 0.55f / 3f), At(tex, -20, 10, -20).r, 0.002f);
            // 8 m off the centres, between 0.5 and 1.3 radii, the shade is weaker: a = (13 − 8) / 8.
            Assert.Equal(0.8f * (1 - 0.55f * 0.625f * 0.5f) * (1 - 0.55f * 0.625f / 3f), At(tex, -12, 10, -20).r, 0.002f);
            // A voxel already brighter than its target keeps its light.
            Assert.Equal(1f, At(tex, -20, 20, -20).r, 0.002f);
        }

        [Fact]
        public void LightPatchOffLeavesTheLightAsLoaded()
        {
            // With `LightPatch` off, the build still completes but no voxel is touched.
            var r = Run.Start(config: "[Advanced]\nLightPatch = false\n");
            r.For(0.5f);
            Color[] before = LightPatch.GameLightTexture().GetPixels();
            Until(r, "✓ 第一关已替换成浮空群岛");
            Assert.False(r.Has("光照修正完成"));
            Assert.Equal(before, LightPatch.GameLightTexture().GetPixels());
        }
    }

    public class Runner : MonoBehaviour { }

    public class LightLoaderRules : FreshLaunch
    {
        [Fact]
        public void IncompleteSliceDataFallsBackToTheGamesOwnLoad()
        {
            // The grid is two layers deep but only one slice of each kind is supplied, which makes
            // the data incomplete.
            var r = Run.Start(l => l.light.SetData(new CompressableLightMap
            {
                gridRes = new Vector3Int(4, 4, 2),
                rgbMapSlices = new[] { new Texture2D(4, 4) },
                alphaChannelSlices = new[] { new Texture2D(4, 4) },
            }), SafeLight);
            EngineLoop.Step();
            Assert.True(r.Has("光照数据不完整，使用游戏原来的加载方式"));
            Assert.Null(LightLoader.Gpu);
            // On fallback no loader texture exists, and the game's own texture is the one bound
            // globally.
            Assert.Same(LightPatch.GameLightTexture(), Shader.GetGlobalTexture("_LightMap"));
        }
    }

    public class CrashGuardRules : FreshLaunch
    {
        [Fact]
        public void ABuildThatFailsKeepsItsFlagSoTheNextStartIsSafe()
        {
            // Removing the first segment's campfire root makes the build give up partway.
            var r = Run.Start(l => l.map.segments[0].segmentCampfire = null);
            string flag = Path.Combine(r.Root, "BepInEx", "cache", "skyfallisles_building.flag");
            Until(r, "第一关没有营火根节点，放弃");
            Assert.True(File.Exists(flag));
            Assert.False(CrashGuard.SafeMode);
            // Waiting past the 40 s mark does not remove the flag, because the build never
            // completed.
            r.For(41f);
            Assert.True(File.Exists(flag));
            // A second start with the same root finds the kept flag.
            var next = Run.Start(root: r.Root);
            Assert.True(next.Has("本次启动用安全模式"));
            Assert.True(CrashGuard.SafeMode);
        }
    }

    public class UpdaterRules : FreshLaunch
    {
        /// <summary>
        /// 0.1.100 is newer than 0.1.49 by number, though a plain string comparison would rank it
        /// lower. 0.2-beta cannot be read and fails, but `Latest` still stores it.
        /// </summary>
        [Theory]
        [InlineData("0.1.100", Updater.State.Available)]
        [InlineData("0.1.49", Updater.State.UpToDate)]
        [InlineData("0.2-beta", Updater.State.Failed)]
        public void VersionsCompareByNumberAndUnreadableOnesFail(string latest, Updater.State state)
        {
            using var store = new PackageStore(Updater.Team, Updater.Package, "0.1.48", latest);
            Serve(store);
            AwaitCheck(Run.Start(config: Vanilla));
            Assert.Equal(state, Updater.Status);
            Assert.Equal(latest, Updater.Latest);
        }

        [Theory]
        [InlineData("{\"latest\":{\"name\":\"x\",\"version_number\" :\n \"1.2.3\"}}", "1.2.3")]
        [InlineData("{\"latest\":{\"name\":\"x\"}}", null)]
        [InlineData("{\"latest\":{\"version_number\":null}}", null)]
        public void TheJsonReadTakesTheQuotedValueAfterTheKey(string json, string value)
        {
            // `ReadString` is reached by reflection. It accepts spaces and a newline around the
            // colon, and returns null when the key is missing or its value is not quoted.
            var read = typeof(Updater).GetMethod("ReadString", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(value, read.Invoke(null, new object[] { json, "version_number" }));
        }

        [Fact]
        public void NoStoreReachableFailsSilently()
        {
            var store = new PackageStore(Updater.Team, Updater.Package, "0.1.50");
            Serve(store);
            // The store is disposed before the run starts, so the redirected host has nothing
            // behind it.
            store.Dispose();
            var r = Run.Start(config: Vanilla);
            AwaitCheck(r);
            Assert.Equal(Updater.State.Failed, Updater.Status);
            Assert.Contains(r.Lines, l => l.StartsWith("[Info") && l.Contains("检查更新失败"));
            // The failure is logged only at Info level; no other updater line appears.
            Assert.DoesNotContain(r.Lines, l => l.Contains("[更新]") && !l.StartsWith("[Info"));
            EngineLoop.Step();
            Assert.DoesNotContain(GUI.Drawn, d => d.text.Contains("新版本"));
        }

        [Fact]
        public void CheckUpdatesOffAsksNothing()
        {
            using var store = new PackageStore(Updater.Team, Updater.Package, "0.1.50");
            Serve(store);
            // `CheckUpdates = false` must stop the request before it is sent.
            var r = Run.Start(config: "[General]\nEnabled = false\nCheckUpdates = false\n");
            r.For(4f);
            Assert.True(r.Has("已关闭检查更新"));
            Assert.Empty(store.Requests);
            // With the check off, the status never leaves Idle.
            Assert.Equal(Updater.State.Idle, Updater.Status);
        }
    }
}
