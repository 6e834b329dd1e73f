/*
 * The host's part, in code: what the loader and the game would do. Start loads the plug-in the way
 * the loader does (its object, the Plugin component, the plug-in list), then builds a small first
 * level of the game from the game stand-in's classes and initialises the map. Tests and other
 * programs start the plug-in through Start exactly as the example does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Peak;
using Photon.Pun;
using SkyfallIsles;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example
{
    /// <summary>The first level the host built, for a caller that wants to look at it or change it.</summary>
    public class Level
    {
        public MapHandler map;
        public GameObject segment0, segment1, campRoot, ground;
        public Character local;
        public Camera camera;
        public LightVolume light;
        public readonly List<Luggage> luggage = new List<Luggage>();
        public readonly List<SpawnPoint> spawns = new List<SpawnPoint>();
        public readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
    }

    public static class Host
    {
        public const int TerrainLayer = 20, MapLayer = 21;
        public const int ItemLayer = 22; // items are neither terrain nor map: ground probes pass through them
        static ConsoleLogListener _console;
        static DiskLogListener _disk;

        /// <summary>
        /// Loads the plug-in from the folder root (its BepInEx/ lives there), builds the first
        /// level, lets edit change it (room, options), then makes the player's own character
        /// (level.local is null until then) and calls MapHandler.InitializeMap.
        /// </summary>
        public static Level Start(string root, bool console = true, Action<Level> edit = null)
        {
            EngineLoop.Reset();
            PhotonHost.ResetAll();
            // A fresh game process: no patches left from an earlier start in this one.
            new HarmonyLib.Harmony(Plugin.GUID).UnpatchAll(Plugin.GUID);
            Chainloader.PluginInfos.Clear();
            Paths.SetGameRoot(root);
            Directory.CreateDirectory(Paths.BepInExRootPath);
            if (console && _console == null) Logger.Listeners.Add(_console = new ConsoleLogListener());
            _disk?.Dispose();
            if (_disk != null) Logger.Listeners.Remove(_disk);
            Logger.Listeners.Add(_disk = new DiskLogListener("LogOutput.log"));
            LayerMask.SetName(TerrainLayer, "Terrain");
            LayerMask.SetName(MapLayer, "Map");

            // The loader: one manager object that outlives scenes, the plug-in listed, then added.
            SceneManager.LoadScene("Title");
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(typeof(Plugin), typeof(BepInPlugin));
            Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
            manager.AddComponent<Plugin>();
            EngineLoop.Step();

            // The game: solo play is an offline room; then the first level loads.
            PhotonNetwork.OfflineMode = true;
            SceneManager.LoadScene("Level_0");
            var level = BuildLevel();
            edit?.Invoke(level);
            // The player's own character comes once the game is in its room.
            level.local = Character.Create("Player", new Vector3(0, 0, 2), true);
            level.map.InitializeMap();
            return level;
        }

        static GameObject Box(string name, Transform parent, Vector3 pos, Vector3 size, int layer, bool collider = true)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.layer = layer;
            if (!collider) UnityEngine.Object.DestroyImmediate(go.GetComponent<BoxCollider>());
            go.transform.SetParent(parent, false);
            go.transform.position = pos;
            go.transform.localScale = size;
            return go;
        }

        static GameObject Node(string name, Transform parent, Vector3 pos)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = pos;
            return go;
        }

        // A prop the way the game's are: a model with levels of detail and a collider.
        static GameObject Prop(string name, Transform parent, Vector3 pos, Vector3 size)
        {
            var go = Node(name, parent, pos);
            var model = Box(name + "_LOD0", go.transform, pos + Vector3.up * size.y * 0.5f, size, TerrainLayer);
            go.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.1f, new Renderer[] { model.GetComponent<Renderer>() }) });
            return go;
        }

        static GameObject Prefab(Level level, string name, params Type[] components)
        {
            var go = new GameObject(name);
            SceneManager.MakePrefab(go);
            go.AddComponent<PhotonView>();
            foreach (var t in components) go.AddComponent(t);
            var model = Box(name + "_Model", go.transform, Vector3.zero, Vector3.one * 0.4f, go.GetComponent<Item>() != null ? ItemLayer : 0);
            model.transform.SetParent(go.transform, false);
            level.prefabs[name] = go;
            ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache[name] = go;
            return go;
        }

        static Level BuildLevel()
        {
            var level = new Level();
            var mat = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "M_Rock", color = new Color(0.5f, 0.48f, 0.45f) };

            // Items and the things the plug-in spawns from the game's prefabs.
            foreach (string n in new[] { "Berry", "Coconut", "Mushroom", "Cactus" }) Prefab(level, n, typeof(Item), typeof(Rigidbody));
            Prefab(level, "RopeSpool", typeof(Item), typeof(RopeSpool));
            Prefab(level, "ClimbingSpike", typeof(Item), typeof(ClimbingSpikeComponent));
            Prefab(level, "Beehive", typeof(Item), typeof(Beehive));
            Prefab(level, "ChainVine", typeof(JungleVine));
            Prefab(level, "RopeAnchorWithRope", typeof(RopeAnchorProjectile));
            Prefab(level, "VineShooter", typeof(Item), typeof(VineShooter)).GetComponent<VineShooter>().vinePrefab = level.prefabs["ChainVine"];
            Prefab(level, "RopeShooter", typeof(Item), typeof(RopeShooter)).GetComponent<RopeShooter>().ropeAnchorWithRopePref = level.prefabs["RopeAnchorWithRope"];
            LootData.Pools[SpawnPool.Luggage] = new List<string> { "RopeSpool", "ClimbingSpike", "Berry" };
            LootData.Pools[SpawnPool.Berry] = LootData.Pools[SpawnPool.Bush] = new List<string> { "Berry" };
            LootData.Pools[SpawnPool.Coconut] = new List<string> { "Coconut" };
            LootData.Pools[SpawnPool.Mushroom] = new List<string> { "Mushroom" };
            LootData.Pools[SpawnPool.Cactus] = new List<string> { "Cactus" };
            foreach (string s in new[] { "rockshake", "rockfall", "bridgeshake", "bridgebreak", "spiketrap", "wind", "stoneslide" })
                ScriptableObject.CreateInstance<SFX_Instance>().name = s;

            // The map: segment 0 is the beach with the camp, segment 1 lies beyond it.
            var mapGo = new GameObject("Map");
            level.map = mapGo.AddComponent<MapHandler>();
            new GameObject("GamefeelHandler").AddComponent<GamefeelHandler>();
            level.segment0 = Node("Beach", mapGo.transform, Vector3.zero);
            level.segment1 = Node("Jungle", mapGo.transform, new Vector3(0, 0, 290));
            // The beach rises to a cliff that carries the camp, 60 m above the sand.
            level.ground = Node("Ground", level.segment0.transform, Vector3.zero);
            Box("Sand", level.ground.transform, new Vector3(0, -1, 60), new Vector3(160, 2, 240), TerrainLayer).GetComponent<Renderer>().sharedMaterial = mat;
            Box("Cliff", level.ground.transform, new Vector3(0, 30, 155), new Vector3(160, 60, 50), TerrainLayer).GetComponent<Renderer>().sharedMaterial = mat;
            Box("Ground", level.segment1.transform, new Vector3(0, 69, 290), new Vector3(160, 20, 200), TerrainLayer);
            Box("Ocean", mapGo.transform, new Vector3(0, -3, 100), new Vector3(1200, 0.1f, 1200), 4, false);
            Box("EdgeWall_L", level.segment0.transform, new Vector3(-80, 20, 60), new Vector3(2, 60, 240), MapLayer);
            Box("EdgeWall_R", level.segment0.transform, new Vector3(80, 20, 60), new Vector3(2, 60, 240), MapLayer);
            var wallNext = Box("WallNext", level.segment0.transform, new Vector3(0, 20, 182), new Vector3(160, 60, 2), MapLayer);

            level.campRoot = Node("Campfire_Root", level.segment0.transform, new Vector3(0, 60, 150));
            var fire = Node("Campfire", level.campRoot.transform, new Vector3(0, 60, 150));
            fire.AddComponent<Campfire>();
            Box("CampStone", fire.transform, new Vector3(0, 60.2f, 150), new Vector3(1.2f, 0.4f, 1.2f), TerrainLayer);
            var camp1 = Node("Campfire_Root", level.segment1.transform, new Vector3(0, 79, 340));
            Node("Campfire", camp1.transform, new Vector3(0, 79, 340)).AddComponent<Campfire>();

            for (int i = 0; i < 4; i++)
            {
                var sp = Node("SpawnPoint_" + i, level.segment0.transform, new Vector3(-3 + 2 * i, 0.5f, 2));
                level.spawns.Add(sp.AddComponent<SpawnPoint>());
                level.spawns[i].index = i;
            }
            for (int i = 0; i < 3; i++)
            {
                var lug = Node("Luggage_" + i, level.segment0.transform, new Vector3(-20 + 20 * i, 0, 40 + 10 * i));
                Box("Case", lug.transform, lug.transform.position + Vector3.up * 0.4f, new Vector3(1, 0.8f, 0.6f), 0);
                var l = lug.AddComponent<Luggage>();
                l.spawnPool = SpawnPool.Luggage;
                lug.AddComponent<PhotonView>();
                level.luggage.Add(l);
            }
            string[] decor = { "PalmTree", "Rock_A", "BerryBush", "PalmTree", "Rock_B", "Rock_A" };
            for (int i = 0; i < 12; i++)
            {
                var p = Prop(decor[i % decor.Length] + "_" + i, level.segment0.transform, new Vector3(-50 + 9 * i, i == 11 ? 60 : 0, 20 + 9 * i),
                             decor[i % decor.Length].StartsWith("Palm") ? new Vector3(0.8f, 7, 0.8f) : new Vector3(2, 1.5f, 2));
                if (p.name.StartsWith("BerryBush"))
                {
                    var bush = p.AddComponent<BerryBush>();
                    bush.spawnPool = SpawnPool.Berry;
                    bush.spawnSpots.Add(Node("Spot", p.transform, p.transform.position + Vector3.up).transform);
                }
            }
            var coco = Node("CoconutSpawner", level.segment0.transform, new Vector3(30, 0, 90));
            coco.AddComponent<Spawner>().spawnPool = SpawnPool.Coconut;
            var single = Node("SingleSpawner", level.segment0.transform, new Vector3(-30, 0.3f, 100));
            single.AddComponent<SingleItemSpawner>().prefab = level.prefabs["Mushroom"];
            var props = Node("PropSpawner", level.segment1.transform, new Vector3(0, 79, 320));
            props.AddComponent<PropSpawner>().props = new GameObject[0];
            Prop("JunglePalmTree", level.segment1.transform, new Vector3(20, 79, 320), new Vector3(0.8f, 9, 0.8f));

            level.map.segments = new[]
            {
                new MapHandler.MapSegment { biome = Biome.Shore, segmentParent = level.segment0, segmentCampfire = level.campRoot, wallNext = wallNext },
                new MapHandler.MapSegment { biome = Biome.Tropics, segmentParent = level.segment1, segmentCampfire = camp1 },
            };

            // A baked light volume over the whole first level.
            var lightGo = new GameObject("LightVolume");
            level.light = lightGo.AddComponent<LightVolume>();
            level.light.gridOffset = new Vector3(-128, -24, -64);
            level.light.raySpacing = 8f;
            var lm = new CompressableLightMap { gridRes = new Vector3Int(32, 16, 80), hdrDecompressScalar = 1f };
            lm.rgbMapSlices = new Texture2D[80];
            lm.alphaChannelSlices = new Texture2D[80];
            for (int z = 0; z < 80; z++)
            {
                var rgb = new Texture2D(32, 16, TextureFormat.BC6H, false);
                var a = new Texture2D(32, 16, TextureFormat.RGBA32, false);
                var px = new Color[32 * 16];
                // Brighter higher up: open sky above, darker low down.
                for (int y = 0; y < 16; y++) for (int x = 0; x < 32; x++) px[y * 32 + x] = new Color(0.2f + 0.05f * y, 0.2f + 0.05f * y, 0.25f + 0.05f * y, 1f);
                rgb.SetPixels(px); a.SetPixels(px);
                lm.rgbMapSlices[z] = rgb; lm.alphaChannelSlices[z] = a;
            }
            level.light.SetData(lm);

            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            level.camera = cam.AddComponent<Camera>();
            cam.transform.position = new Vector3(0, 2, -4);
            return level;
        }
    }
}
