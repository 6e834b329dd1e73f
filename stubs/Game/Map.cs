/*
 * Stand-in for the host game's level classes, written for this project from the plug-in's calls:
 * the map handler with its segments, the campfire, spawn points, the terrain layer mask, the
 * camera shake, sound instances, storm visuals and the baked light volume with its compressed
 * light map. Plain: fields hold values, and a shake, a sound or a light load is recorded or done
 * in the simplest way that lets a run read it back. The host program builds the level in code.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peak;
using UnityEngine;

public enum Biome { Shore, Tropics, Alpine, Mesa, Roots, Volcano, Peak }

public class MapHandler : MonoBehaviour
{
    [System.Serializable]
    public class MapSegment
    {
        public Biome biome;
        public GameObject segmentParent;
        public GameObject segmentCampfire;
        public GameObject wallNext;
        public GameObject wallPrevious;
    }

    public static MapHandler Instance;
    public MapSegment[] segments = new MapSegment[0];
    public int currentSegment;
    public bool hasFinishedStartRoutine;

    void Awake() { Instance = this; }

    // The game readies the first segment here; the spawners start once the routine has finished.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeMap()
    {
        currentSegment = 0;
        for (int i = 0; i < segments.Length; i++)
            if (segments[i].segmentParent != null) segments[i].segmentParent.SetActive(i <= 1);
        hasFinishedStartRoutine = true;
    }
}

public class Campfire : MonoBehaviour
{
    public bool Lit;
}

public class SpawnPoint : MonoBehaviour
{
    public int index;
}

public static class HelperFunctions
{
    /// <summary>The game's terrain and map layers; the host names them "Terrain" and "Map".</summary>
    public static int terrainMapMask => LayerMask.GetMask("Terrain", "Map", "Default");
}

public class GamefeelHandler : MonoBehaviour
{
    public static GamefeelHandler instance;
    /// <summary>Stand-in only: each shake asked for (amount, duration, scale).</summary>
    public readonly List<Vector3> shakes = new List<Vector3>();

    void Awake() { instance = this; }

    public void AddPerlinShake(float amount, float duration, float scale) => shakes.Add(new Vector3(amount, duration, scale));
}

public class SFX_Instance : ScriptableObject
{
    /// <summary>Stand-in only: where this sound was played, in order.</summary>
    public readonly List<Vector3> played = new List<Vector3>();

    public void Play(Vector3 at) => played.Add(at);
}

public class StormVisual : MonoBehaviour
{
    public enum StormType { Snow, Rain, Wind }
    public StormType stormType;
    public ParticleSystem[] part;
}

public class LightVolume : MonoBehaviour
{
    static LightVolume _instance;
    CompressableLightMap lightMapData;
    public float raySpacing = 2f;
    public Vector3 gridOffset;

    public static LightVolume Instance() => _instance;

    /// <summary>Stand-in only: what the level hands the volume before it loads.</summary>
    public void SetData(CompressableLightMap data) { lightMapData = data; }

    void Awake() { _instance = this; }
    void Start() { LoadLightMapData(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadLightMapData()
    {
        if (lightMapData == null) return;
        lightMapData.Decompress();
        if (lightMapData.Uncompressed != null) Shader.SetGlobalTexture("_LightMap", lightMapData.Uncompressed);
    }
}

namespace Peak
{
    [System.Serializable]
    public class CompressableLightMap
    {
        public Texture2D[] rgbMapSlices;
        public Texture2D[] alphaChannelSlices;
        public Vector3Int gridRes;
        public float hdrDecompressScalar = 1f;
        public Texture3D Uncompressed { get; set; }

        public void DestroyLastLightMap()
        {
            if (Uncompressed != null) Object.Destroy(Uncompressed);
            Uncompressed = null;
        }

        // The game's own load: decodes every slice into one half-float volume and uploads it whole.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Decompress()
        {
            DestroyLastLightMap();
            int w = gridRes.x, h = gridRes.y, d = gridRes.z;
            var tex = new Texture3D(w, h, d, TextureFormat.RGBAHalf, false);
            var px = new Color[w * h * d];
            for (int z = 0; z < d && rgbMapSlices != null && z < rgbMapSlices.Length; z++)
            {
                Color[] rgb = rgbMapSlices[z].GetPixels();
                Color[] a = alphaChannelSlices != null && z < alphaChannelSlices.Length ? alphaChannelSlices[z].GetPixels() : null;
                for (int i = 0; i < w * h; i++)
                {
                    Color c = rgb[i];
                    if (rgbMapSlices[z].format != TextureFormat.BC6H) { c.r *= hdrDecompressScalar; c.g *= hdrDecompressScalar; c.b *= hdrDecompressScalar; }
                    c.a = a != null ? a[i].r : 1f;
                    px[z * w * h + i] = c;
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            Uncompressed = tex;
        }
    }
}
