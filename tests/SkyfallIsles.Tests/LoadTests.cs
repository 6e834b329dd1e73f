using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SkyfallIsles.Tests
{
    public class LoadTests
    {
        [Fact]
        public void J1_PluginLoadsBindsConfigPatchesAndKeepsItsObject()
        {
            var r = Run.Start();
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
    }
}
