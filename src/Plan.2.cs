/*
 * Plain data records for one generated level: specs for islands, vines, bridges, ground patches,
 * spiders and items, collected in Plan along with the seed, the settings, the height values, the x
 * wall limits, the ordered route and named counters. Plan has only small helpers: clamping to the
 * walls, a containment test, counting, and lookup by island id.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SkyfallIsles
{
    // ------------------------------------------------------------------
    //  Plan  –  the deterministic blueprint.  Everything is derived from
    //  (seed, settings) so every client builds the same mountain.
    // ------------------------------------------------------------------

    public class IslandSpec
    {
        public int id;
        public IslandKind kind;
        public Shape shape;
        public StepKind step;
        public int tier;
        public Vector3 top;
        public float radius;
        public float stretch = 1f;       // elongation along `yaw`
        public float cliff;              // outward drop of the rim skirt, metres
        public float under;              // how far the far flank stretches down
        public float bump;
        public float flat;               // 0 cone … 1 mesa
        public float yaw, tiltX, tiltZ;  // silhouette orientation
        public int shapeSeed;
        public bool shaky, drift, slippery, spike, thorns, spores, ruins;
        public float driftAmp, driftPeriod, driftPhase;
        public int decor;
        public bool mushroom;
        public Vector3 mushroomDir;
        /// <summary>
        /// Empty rather than null by default.
        /// </summary>
        public string helper = "";
        /// <summary>
        /// -1 means no previous island.
        /// </summary>
        public int prev = -1;
    }

    public class VineSpec
    {
        public int id;
        public Vector3 from, to;
        public float hang;     // slack as a multiple of the span
        public bool rot;
        public float rotTime;
        public string note;
    }

    public class BridgeSpec
    {
        public int id;
        public Vector3 a, b;
        public float width;
        public float breakChance;
    }

    public class PatchSpec
    {
        public int id;
        public int island;
        public float angle, depth, size;
        public int type;
    }

    public class SpiderSpec
    {
        public int id;
        public int island;
        public Vector3 edge;
        public Vector3 outward;
    }

    public class ItemSpec
    {
        public string role;
        public Vector3 pos;
        public int island;
    }

    public class Plan
    {
        public int seed;
        public GenSettings g;
        public Vector3 S, C, f, r;
        public float seaY;
        public float apexY;        // true highest peak in the chain
        /// <summary>
        /// The default limits are so wide that InWalls and InsideWalls have no effect until real
        /// walls are set.
        /// </summary>
        public float minX = -1000000f, maxX = 1000000f;   // x limits of the walls
        /// <summary>
        /// Clamps x to keep the radius plus a 10 m margin inside the walls. Each bound is pulled to
        /// 0 when the walls are too close: with walls at ±50 and r 45, the pad is 55, so both
        /// bounds become 0 and x is forced to 0.
        /// </summary>
        public Vector3 InWalls(Vector3 c, float r) { float pad = r + 10f; c.x = Mathf.Clamp(c.x, Mathf.Min(minX + pad, 0f), Mathf.Max(maxX - pad, 0f)); return c; }
        /// <summary>
        /// Uses the same 10 m margin as InWalls, but only tests and never moves.
        /// </summary>
        public bool InsideWalls(Vector3 c, float r) { return c.x - r - 10f >= minX && c.x + r + 10f <= maxX; }
        public Bounds region;

        public List<IslandSpec> islands = new List<IslandSpec>();
        public List<VineSpec> vines = new List<VineSpec>();
        public List<BridgeSpec> bridges = new List<BridgeSpec>();
        public List<PatchSpec> patches = new List<PatchSpec>();
        public List<SpiderSpec> spiders = new List<SpiderSpec>();
        public List<ItemSpec> items = new List<ItemSpec>();

        public List<int> route = new List<int>();   // ordered island ids
        public Dictionary<string, int> stats = new Dictionary<string, int>();

        /// <summary>
        /// TryGetValue yields 0 for a missing key, so the first call stores add.
        /// </summary>
        public void Stat(string k, int add = 1) { int v; stats.TryGetValue(k, out v); stats[k] = v + add; }
        /// <summary>
        /// Indexes the list directly, so each island's id must equal its position in islands.
        /// </summary>
        public IslandSpec Get(int id) { return islands[id]; }
    }
}
