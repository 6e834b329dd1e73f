/*
 * The BuiltLevel fixture makes one start with seed 77 and a second plug-in registered that also
 * edits the first level. It records the luggage count and whether the map start routine had
 * already finished, then runs the level for 3 s. SceneTests inspect that shared build: islands,
 * supplies, hidden vanilla parts, spawn filtering, decor clearing, the trail, warping, scenery
 * staging and logs. SceneRunTests make their own starts to check that a seed repeats, the vanilla
 * fallbacks, hiding of far islands, and stone beams when the vine prefab is gone.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace SkyfallIsles.Tests
{
    /// <summary>One start with a fixed seed and a plug-in in the list that also changes the first level, built.</summary>
    public class BuiltLevel
    {
        public const string Seed77 = "[General]\nFixedSeed = 77\n";
        public readonly Run R;
        public readonly bool HeldAtStart;
        public readonly int Luggage0;

        public BuiltLevel()
        {
            // The edit hook runs before the plug-in starts, so the registered "pll" plug-in is
            // seen by the conflict check and shows up in the banner.
            R = Run.Start(l => Chainloader.PluginInfos["pll"] = new PluginInfo { Metadata = new BepInPlugin("pll", "Level Loader", "1.2.0") }, Seed77);
            Luggage0 = R.Level.luggage.Count;
            // Read before any frames run, so it shows whether the game's map start was held back
            // while the isles were built.
            HeldAtStart = MapHandler.Instance.hasFinishedStartRoutine;
            R.For(3f);
        }

        /// <summary>
        /// Looked up afresh on each use, since a later start replaces the root.
        /// </summary>
        public static Transform Root => GameObject.Find("SkyfallIsles_Root").transform;

        // Whether one of our colliders stands under the thing: a ray down from 2 m above it meets one.
        public static bool OnIsland(Component c) =>
            Physics.RaycastAll(c.transform.position + Vector3.up * 2f, Vector3.down, 6f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)
                .Any(h => !h.collider.transform.IsChildOf(c.transform) && h.collider.transform.IsChildOf(Root));
    }

    public class SceneTests : IClassFixture<BuiltLevel>
    {
        readonly BuiltLevel _f;
        public SceneTests(BuiltLevel f) { _f = f; }

        static List<Vector3> Tops() => World.Instance.plan.islands.Select(s => s.top).ToList();

        [Fact]
        public void MapInitReplacesTheFirstLevelWithEveryPlannedIsland()
        {
            var r = _f.R;
            foreach (string step in new[] { "出生点地面 Y", "复制原版海滩地形", "地图边界墙", "海平面 Y", "岩石材质", "主路线: 海滩", "建造完成: 岛", "✓ 第一关已替换成浮空群岛" })
                Assert.True(r.Has(step), step);
            var islands = BuiltLevel.Root.GetComponentsInChildren<SkyIsland>(true);
            Assert.Equal(World.Instance.plan.islands.Count, islands.Length);
            Assert.All(islands, i => Assert.True(i.col != null && i.col.sharedMesh.vertexCount > 0 && i.GetComponentInChildren<MeshFilter>(true).sharedMesh.vertexCount > 0));
        }

        [Fact]
        public void SuppliesStandOnIslandTopsAndExtraLuggageIsCloned()
        {
            var movers = Object.FindObjectsByType<Luggage>(FindObjectsSortMode.None).Cast<Component>()
                .Concat(Object.FindObjectsByType<BerryBush>(FindObjectsSortMode.None))
                .Concat(Object.FindObjectsByType<SingleItemSpawner>(FindObjectsSortMode.None)).ToList();
            // More than three movers beyond the original luggage means extra luggage was cloned,
            // and every mover must stand on an island collider.
            Assert.True(movers.Count > _f.Luggage0 + 3);
            Assert.All(movers, m => Assert.True(BuiltLevel.OnIsland(m), m.name));
            Assert.Contains(movers, m => m.name.Contains("_SKI"));
            Assert.True(_f.R.Has("浆果丛: 原版 2 个 × 密度 1.00 → 搬到浮岛上 2 个"));
        }

        [Fact]
        public void VanillaSegmentHiddenAndSpawningHeldUntilBuilt()
        {
            Assert.False(_f.HeldAtStart);
            Assert.True(MapHandler.Instance.hasFinishedStartRoutine);
            Assert.True(_f.R.Has("恢复地图初始化（浮岛已建好）"));
            // A vanilla rock in the first segment must have its renderer and collider turned off,
            // not just be hidden.
            var rock = _f.R.Level.segment0.transform.Find("Rock_A_5/Rock_A_5_LOD0");
            Assert.False(rock.GetComponent<Renderer>().enabled);
            Assert.False(rock.GetComponent<Collider>().enabled);
        }

        [Fact]
        public void SpawnFilterDropsFloatingSpotsWhenTheGameSpawns()
        {
            var go = new GameObject("LateSpawner");
            go.transform.SetParent(_f.R.Level.segment0.transform, false);
            var sp = go.AddComponent<Spawner>();
            sp.spawnPool = SpawnPool.Berry;
            var floating = new GameObject("Floating").transform;
            // One spot floats at y 400 and one sits 0.5 m above the top of the second island on
            // the route, so the filter should drop exactly one spot.
            floating.position = new Vector3(0f, 400f, 60f);
            var main = World.Instance.plan.Get(World.Instance.plan.route[1]);
            var onIsland = new GameObject("OnIsland").transform;
            onIsland.position = main.top + Vector3.up * 0.5f;
            int dropped = SpawnFilter.Dropped;
            var views = sp.SpawnItems(new List<Transform> { floating, onIsland });
            Assert.Single(views);
            Assert.Equal(dropped + 1, SpawnFilter.Dropped);
        }

        [Fact]
        public void DecorIsClearedAroundCampfireAndLuggage()
        {
            Assert.Matches("营火/宝石/箱子周围清掉装饰 [1-9]", string.Join("\n", _f.R.Lines));
            foreach (var lug in Object.FindObjectsByType<Luggage>(FindObjectsSortMode.None))
            {
                var p = lug.transform.position;
                // A capsule 2.2 m wide, spanning 2.4 m to 4.8 m above each piece of luggage, must
                // touch no built tree, rock or bush.
                var near = Physics.OverlapCapsule(p + Vector3.up * 2.4f, p + Vector3.up * 4.8f, 2.2f, ~0, QueryTriggerInteraction.Ignore);
                Assert.DoesNotContain(near, c => c.transform.IsChildOf(BuiltLevel.Root) && (c.name.StartsWith("SKI_Tree") || c.name.StartsWith("SKI_Rock") || c.name.StartsWith("SKI_Bush")));
            }
        }

        [Fact]
        public void StairsLeadFromTheThroneToTheNextSegment()
        {
            Assert.True(_f.R.Has("通往第二关的路: 从王座岛边"));
            var trail = GameObject.Find("SKI_TrailToNext").transform;
            Assert.NotNull(trail);
            Assert.NotEmpty(trail.GetComponentsInChildren<Collider>());
        }

        [Fact]
        public void APlayerUnderTheBeachIsWarpedOnTop()
        {
            var ch = _f.R.Level.local;
            var spawn = World.Instance.info.spawnCenter;
            var shore = BuiltLevel.Root.GetComponentsInChildren<SkyIsland>().First(i => i.spec.kind == IslandKind.Shore).col;
            // The shore surface is found by casting down from 5 m above its bounds at the spawn
            // centre; the character is then put 3 m below that surface.
            Assert.True(shore.Raycast(new Ray(new Vector3(spawn.x, shore.bounds.max.y + 5f, spawn.z), Vector3.down), out var hit, 200f));
            ch.transform.position = hit.point + Vector3.down * 3f;
            int warps = ch.warps.Count;
            // Up to 90 steps of half a second (45 s) are waited for a new warp, and the character
            // must end above the surface.
            for (int i = 0; i < 90 && ch.warps.Count == warps; i++) _f.R.For(0.5f);
            Assert.True(ch.warps.Count > warps);
            Assert.True(ch.Center.y > hit.point.y);
            Assert.True(_f.R.Has("检查出生点: 抬高"));
            foreach (var sp in Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None))
            {
                var p = sp.transform.position;
                // For each spawn point, a ray cast down from 8 m above it must not hit shore above
                // the point itself.
                if (shore.Raycast(new Ray(p + Vector3.up * 8f, Vector3.down), out var over, 8f)) Assert.True(over.point.y < p.y, sp.name);
            }
        }

        [Fact]
        public void SceneryIsStagedThenShownWithCloudsAndSeabed()
        {
            Assert.NotNull(BuiltLevel.Root.Find("SKI_Seabed"));
            var giants = BuiltLevel.Root.Cast<Transform>().Where(t => t.name.StartsWith("SKI_Giant") || t.name.StartsWith("SKI_BigTower") || t.name.StartsWith("SKI_BigArch")).ToList();
            Assert.NotEmpty(giants);
            // If the reveal line has not been logged yet, every giant must still be inactive;
            // after 9 s more, all must be shown.
            if (!_f.R.Has("远景巨岛/瀑布已逐个显示")) Assert.All(giants, g => Assert.False(g.gameObject.activeSelf));
            _f.R.For(9f);
            Assert.True(_f.R.Has("远景巨岛/瀑布已逐个显示"));
            Assert.All(giants, g => Assert.True(g.gameObject.activeSelf));
            Assert.NotNull(BuiltLevel.Root.Find("SKI_Clouds"));
        }

        [Fact]
        public void LogsDumpProbesAndTheConflictBanner()
        {
            var r = _f.R;
            Assert.True(r.Has("·详细]"));
            Assert.True(r.Has("场景层级"));
            Assert.True(r.Has("校验 出生点:") && r.Has("校验 营火:") && r.Has("校验 主岛 1:"));
            Assert.True(r.Has("可能冲突：Level Loader 1.2.0 也会改第一关"));
            // One frame is stepped so the GUI draws the conflict banner.
            EngineLoop.Step();
            Assert.Contains(GUI.Drawn, d => d.text != null && d.text.Contains("可能冲突：Level Loader"));
        }
    }

    public class SceneRunTests
    {
        static List<Vector3> Tops() => World.Instance.plan.islands.Select(s => s.top).ToList();

        [Fact]
        public void TheSameSeedGivesTheSameIslandsOnTheNextStart()
        {
            Run.Start(config: BuiltLevel.Seed77).For(2f);
            var tops = Tops();
            var info = World.Instance.info;
            // A plan made from seed 78 with the same settings must differ in its first ten tops,
            // and the next seed 77 start must repeat every top.
            var other = Layout.Make(78, Cfg.ToGen(), info).islands.Select(s => s.top).ToList();
            Assert.NotEqual(tops.Take(10), other.Take(10));
            Run.Start(config: BuiltLevel.Seed77).For(2f);
            Assert.Equal(tops, Tops());
        }

        [Fact]
        public void EnabledOffKeepsTheVanillaLevel()
        {
            var r = Run.Start(config: "[General]\nEnabled = false\n").For(2f);
            Assert.True(r.Has("配置里关掉了 mod（Enabled=false），本局保持原版"));
            Assert.Null(GameObject.Find("SkyfallIsles_Root"));
            Assert.True(r.Level.ground.GetComponentInChildren<Renderer>().enabled);
        }

        [Fact]
        public void AFirstLevelWithoutACampfireStaysVanilla()
        {
            // Without a Campfire, the scan gives up and the level stays vanilla, but the map start
            // routine must still finish.
            var r = Run.Start(l => Object.DestroyImmediate(l.campRoot.GetComponentInChildren<Campfire>())).For(2f);
            Assert.True(r.Has("营火根节点下找不到 Campfire 组件，放弃"));
            Assert.True(r.Has("场景扫描失败，本局保持原版"));
            Assert.Null(GameObject.Find("SkyfallIsles_Root"));
            Assert.True(MapHandler.Instance.hasFinishedStartRoutine);
        }

        [Fact]
        public void ScanFallsBackWithoutActiveSpawnPointsOrWater()
        {
            var r = Run.Start(l =>
            {
                // With every spawn point inactive and no ocean, the scan falls back to all spawn
                // points and estimates the water level from the spawn ground, and the build still
                // completes.
                foreach (var sp in l.spawns) sp.gameObject.SetActive(false);
                Object.DestroyImmediate(GameObject.Find("Ocean"));
            }).For(2f);
            Assert.True(r.Has("没有激活的出生点，只能用全部出生点"));
            Assert.True(r.Has("没找到水面，按出生点地面估算"));
            Assert.True(World.Instance.built);
        }

        [Fact]
        public void FarIslandsHideTwentySecondsAfterEveryoneReachesSegmentTwo()
        {
            var r = Run.Start().For(2f);
            var throne = World.Instance.plan.Get(World.Instance.plan.route[^1]);
            var islands = World.Instance.builder.Islands.Values.ToList();
            // After entering segment two, islands stay active for 19 s; by 21 s the main islands
            // are hidden, while the throne island stays shown.
            MapHandler.Instance.currentSegment = 1;
            r.For(19f);
            Assert.All(islands, i => Assert.True(i.gameObject.activeSelf));
            r.For(2f);
            Assert.False(islands.First(i => i.spec.kind == IslandKind.Main).gameObject.activeSelf);
            Assert.True(World.Instance.builder.Islands[throne.id].gameObject.activeSelf);
        }

        [Fact]
        public void WithoutAVinePrefabEveryVineBecomesAStoneBeam()
        {
            // With the VineShooter prefab gone, every planned vine becomes a stone beam and no
            // JungleVine exists 2 s later.
            var r = Run.Start(l => Object.DestroyImmediate(l.prefabs["VineShooter"])).For(2f);
            Assert.True(r.Has("找不到可联机生成的藤蔓预制体，所有藤蔓改成可攀爬的石梁"));
            Assert.True(r.Has($"石梁(藤蔓替代) {World.Instance.plan.vines.Count}，"));
            r.For(2f);
            Assert.Empty(Object.FindObjectsByType<JungleVine>(FindObjectsSortMode.None));
        }
    }
}
