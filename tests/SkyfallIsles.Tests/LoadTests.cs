/*
 * Checks one plug-in start and the start after it. The first start must hook six game methods
 * exactly once, write the config file with its default values, and hang the NetSync, Hud and
 * Updater components on one persistent object. The second start reads a hand-edited file from the
 * same folder, takes the edits, and clamps an out-of-range size both in the settings line and in
 * the file.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SkyfallIsles.Tests
{
    public class LoadTests
    {
        [Fact]
        public void PluginLoadsBindsConfigPatchesAndKeepsItsObject()
        {
            var r = Run.Start();
            // Each hook must be logged exactly once, so a hook applied twice fails this test just
            // as a missing one does.
            foreach (var m in new[] { "MapHandler.InitializeMap", "CharacterBalloons.FixedUpdate", "Spawner.SpawnItems", "SingleItemSpawner.TrySpawnItems", "CompressableLightMap.Decompress", "LightVolume.LoadLightMapData" })
                Assert.Equal(1, r.Count("已挂接: " + m));
            string cfg = File.ReadAllText(Path.Combine(r.Root, "BepInEx", "config", Plugin.GUID + ".cfg"));
            Assert.Contains("FixedSeed = 0", cfg);
            Assert.Contains("FullStaminaClimb = 15", cfg);
            var keep = GameObject.Find("SkyfallIsles_Persistent");
            Assert.NotNull(keep.GetComponent<NetSync>());
            Assert.NotNull(keep.GetComponent<Hud>());
            Assert.NotNull(keep.GetComponent<Updater>());
            Assert.True(r.Has("MapHandler.InitializeMap 已执行"));
        }

        [Fact]
        public void ConfigEditsShowInTheNextStartHeldToTheirRanges()
        {
            var first = Run.Start();
            string path = Path.Combine(first.Root, "BepInEx", "config", Plugin.GUID + ".cfg");
            // SizeScale 9 is out of range and the assertions expect 1.6 back, while FallRespawn
            // gets a name that is not one of its choices and is expected to read as 0.
            string cfg = File.ReadAllText(path).Replace("FixedSeed = 0", "FixedSeed = 1234").Replace("SizeScale = 1", "SizeScale = 9").Replace("FallRespawn = PreviousIsland", "FallRespawn = Nowhere");
            File.WriteAllText(path, cfg);
            // Passing the first root and no config keeps the edited file in place, so this start
            // reads the edits instead of a fresh default.
            var second = Run.Start(root: first.Root);
            Assert.True(second.Has("当前设置: seed=1234;size=1.6;"));
            Assert.True(second.Has(";fr=0;"));
            Assert.Contains("SizeScale = 1.6", File.ReadAllText(path));
        }
    }
}
