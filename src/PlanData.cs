/*
 * Holds one generated island chain as plain spec records, plus a Plan that owns their lists. Plan
 * also keeps running build counts, picks a terrain kit for each height tier and clamps positions
 * to the walkable east-west strip. Builders fill the lists and call Stat, and readers look up
 * islands by id.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using BepInEx;

namespace SkyfallIsles
{
    public class VineSpec { public int id; public Vector3 from, to; public float hang; public bool rot; public float rotTime; public string note; }
    public class BridgeSpec { public int id; public Vector3 a, b; public float width, breakChance; }
    public class PatchSpec { public int id, island; public float angle, depth, size; public int type; }
    public class SpiderSpec { public int id, island; public Vector3 edge, outward; }
    public class ItemSpec { public string role; public Vector3 pos; public int island; }

    public class Plan
    {
        public int seed;
        public GenSettings g;
        public Vector3 S, C, f, r;        // system position + basis axes
        public List<IslandSpec> islands = new List<IslandSpec>();
        public int apexId = -1;
        public float seaY;
        public float apexY;                // highest peak y
        public Bounds region;
        public List<VineSpec> vines = new List<VineSpec>();
        public List<BridgeSpec> bridges = new List<BridgeSpec>();
        public List<PatchSpec> patches = new List<PatchSpec>();
        public List<SpiderSpec> spiders = new List<SpiderSpec>();
        public List<ItemSpec> items = new List<ItemSpec>();
        public List<int> route = new List<int>();
        public List<PadSpec> pads = new List<PadSpec>();
        public List<TempleSpec> temples = new List<TempleSpec>();
        public List<VentSpec> vents = new List<VentSpec>();
        public List<FireSpec> fires = new List<FireSpec>();
        public List<MobSpec> mobs = new List<MobSpec>();
        public List<RopeSpec> ropes = new List<RopeSpec>();
        public List<IslandSpec> giants = new List<IslandSpec>();
        public List<Bounds> blockers = new List<Bounds>();
        public float minX = -1e6f, maxX = 1e6f; // walkable west..east bound
        // Kit names, base-first.
        public List<string> kitNames = new List<string>();
        public int nMains = 1;

        public Dictionary<string, int> stats = new Dictionary<string, int>();
        /// <summary>
        /// A missing key leaves c at 0, so the first Stat("vines") stores 1 and each later call
        /// adds add.
        /// </summary>
        public void Stat(string k, int add = 1) { int c; stats.TryGetValue(k, out c); stats[k] = c + add; }
        public int KitOfTier(int t)
        {
            // Tiers 0 and 1 always use the base kit; higher tiers spread across the remaining kits.
            int n = kitNames.Count; if (n <= 1 || t <= 1) return 0;
            // Integer math, e.g. with 4 kits and nMains 3: tier 4 gives 1 + 2*3/3 = 3, and tier 5
            // gives 4, which is clamped to 3.
            return Mathf.Clamp(1 + (t - 2) * (n - 1) / Mathf.Max(1, nMains), 1, n - 1);
        }
        /// <summary>
        /// Returns "Shore" when no kit names are listed.
        /// </summary>
        public string KitNameOfTier(int t) { return kitNames.Count > 0 ? kitNames[Mathf.Clamp(KitOfTier(t), 0, kitNames.Count - 1)] : "Shore"; }

        /// <summary>
        /// The id is used directly as an index into islands, so an id outside the list throws.
        /// </summary>
        public IslandSpec Get(int id) { return islands[id]; }
        /// <summary>
        /// Needs a 10-unit margin beyond r on both sides, e.g. minX -100, c.x -85, r 5 gives -100,
        /// which passes.
        /// </summary>
        public bool InsideWalls(Vector3 c, float r) { return c.x - r - 10f >= minX && c.x + r + 10f <= maxX; }
        /// <summary>
        /// The Min and Max against 0 stop the limits from crossing: with minX -10, maxX 10 and r 5,
        /// m is 15, both limits become 0 and x becomes 0.
        /// </summary>
        public Vector3 InWalls(Vector3 c, float r) { float m = r + 10f; c.x = Mathf.Clamp(c.x, Mathf.Min(minX + m, 0f), Mathf.Max(maxX - m, 0f)); return c; }
    }
}
