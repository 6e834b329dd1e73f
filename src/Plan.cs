/*
 * Holds the data a level plan is made of: kind enums, one small spec class per placed thing, and
 * Plan, which owns every list. Layout fills a Plan in one pass and keeps reading back what it has
 * already placed. IslandSpec's derived MoveLo, MoveHi and Reach are the shared terms for every
 * spacing and overlap test. Specs refer to each other only by integer id (host, perch, prev,
 * route, apexId, island), and Plan.Get resolves those ids.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SkyfallIsles
{
    /// <summary>
    /// Shore, Main, Throne and Apex form the route, Step is a ladder stone, Ledge a small foothold,
    /// Perch a theme tower and Giant a backdrop island. Several spacing tests skip Ledge islands.
    /// </summary>
    public enum IslandKind { Shore, Main, Satellite, Ledge, Step, Crumble, Perch, Apex, Throne, Giant, Debris, Hub, Treasure }
    /// <summary>
    /// Ladder picks a kind while planning a step and may downgrade it after placement: BridgeGap
    /// and VineGap become Normal under a 5 m jump, and Normal becomes HardGap over 3 m.
    /// </summary>
    public enum StepKind { Normal, HardRise, HardGap, BridgeGap, VineGap, Drop, BigDrop }
    public enum Theme { None, Wind, Tornado, Crumble, Temple, Feather, Vents, Fire, Bounce }
    public enum Shape { Pillar, Disc, Slab, Arch, Beach }  // 同 IslandShape 的顺序
    public enum MobType { Slime, SlimeSmall, Skeleton }

    /// <summary>
    /// One island of any kind. top is the centre of the walkable top surface, cliff the wall height
    /// below it and under the cone below the wall, so the body spans top.y - cliff - under up to
    /// top.y.
    /// </summary>
    public sealed class IslandSpec
    {
        public int id;
        public IslandKind kind;
        public StepKind step;
        public int tier;
        public Shape shape;
        public Vector3 top;
        public float radius;
        public float cliff;
        /// <summary>
        /// Floor for cliff when ResolveOverlaps trims it; Ladder sets it so the wall a player
        /// climbs still reaches down past the stone they climb from.
        /// </summary>
        public float minCliff;
        public float under;
        public float bump;
        public float flat;
        public float yaw;
        public float tiltX;
        public float tiltZ;
        public int shapeSeed;
        public string helper;
        public bool ruins;
        public int bigRuins;       // 视图「大废墟」数量（远景岛与蘑菇岛）
        public float stretch = 1f; // 特色纵向/横向比
        public bool slippery;
        public bool shaky;
        public float shakeTime;
        public float respawn;
        public bool spores;
        public bool thorns;
        public bool spike;
        public bool mushroom;
        public Vector3 mushroomDir;
        public Theme theme;
        public Vector3 windDir;
        public int waterfalls;
        public int decor;
        /// <summary>
        /// Id of the main island a perch or theme piece stands on; ResolveOverlaps never separates
        /// an island from its host.
        /// </summary>
        public int host = -1;
        /// <summary>
        /// Id of the tower that Perch stood on this island, or -1.
        /// </summary>
        public int perch = -1;
        /// <summary>
        /// Id of the island the previous hop of a ladder started from, so steps can be walked back
        /// along a path.
        /// </summary>
        public int prev = -1;
        public bool drift;         // 整座岛漂移（支持 Shape.Arch）
        public float driftAmp;     // 沿航向的漂移幅度（m）
        public float driftH;      // 横向摆幅（±driftH，0 = 一维往返）
        public float driftHeading = float.NaN; // 横向方向；NaN = 用震荡轴构造（一维往返也用它定向）
        public float driftPeriod;  // 往返周期（s）
        public float driftPhase;   // 0..1
        public float spin;         // 自转速度（度/秒，正=逆时针）
        public float rockAmp;      // 摇摆角幅度（度），绕震荡轴往复晃动
        public float rockPeriod;   // 摇摆周期（s）
        public float rockHeading;  // 摇摆轴方向（度，0=世界前方，气呼号 1=右方）
        public float tumble;       // 翻滚（度/秒）：一条水平轴上整圈自转，碎石岛被风卷着翻
        public float tumbleHeading; // 翻滚轴方向：与 rockHeading 同一轴，反号 = 反向翻
        public bool isCenterPiece; // 路径中轴段（落点 / 毒菌 / 药水的中心钥匙）
        /// <summary>
        /// True while the island moves in any way; StopDrift clears both drift and tumble, so it
        /// then reads false.
        /// </summary>
        public bool isDrifting => drift || tumble != 0f;
        public float driftFig;     // 漂移碎岛的「漂得有多散」(米)，见 DriftFigure
        public string shapeRot;    // 挂载件显形结果（SkyfallIsles.Mount.Resolve 写入）；null = 还没走过
        public float shapeH;       // 挂载件显形上沿（米）；信标挺出岛顶多高
        public float shapeR;       // 挂载件半径（米）；给阶段 ③ 的黏连墙用
        /// <summary>
        /// Vertical band the island can occupy: the bottom of the wall lowered by driftAmp up to
        /// the top raised by driftAmp. The cone below the wall is not part of it. Example: top.y
        /// 50, cliff 10, driftAmp 3 gives MoveLo 37 and MoveHi 53.
        /// </summary>
        public float MoveLo => top.y - cliff - driftAmp;
        public float MoveHi => top.y + driftAmp;
        public float MidY => (MoveLo + MoveHi) * 0.5f;
        /// <summary>
        /// Horizontal radius the island may sweep, used as its spacing radius. Example: radius 4,
        /// driftAmp 6, driftH 0 and a nonzero spin give 4 + 6 + 5.68 = 15.68.
        /// </summary>
        public float Reach => radius
            + (driftAmp > 0f ? driftAmp : 0f)
            + (driftH   > 0f ? driftH   : 0f)
            + (spin != 0f ? 2f * radius * 0.71f : 0f)
            + (tumble != 0f ? 2f * radius * 0.71f : 0f);  // 翻滚时竖直尺寸也扫过水平面
    }

    /// <summary>
    /// One vine between two world points; hang is a downward sag, and rot marks a vine that gives
    /// way after rotTime.
    /// </summary>
    public sealed class VineSpec { public int id; public Vector3 from, to; public float hang; public string note; public bool rot; public float rotTime; public string rotShape; public float rotLen; public float rotWidth; public float rotBranch; public float lenngarnScale = 1f; public int lenngarnLayers; public float lenngarnDrop; }
    /// <summary>
    /// Plank bridge between fixed points a and b; breakChance is clamped to 0..1 when it is made.
    /// </summary>
    public sealed class BridgeSpec { public int id; public Vector3 a, b; public float width; public float breakChance; }
    /// <summary>
    /// Each pillar stores x, y, z of its foot in the vector and its height in w.
    /// </summary>
    public sealed class TempleSpec { public int id; public int island; public int tower; public List<Vector4> pillars = new List<Vector4>(); public Vector3 plate; }
    public sealed class PadSpec { public int id; public int island; public int target; public Vector3 pos; public Vector3 aim; public float liftRise; }  // 0 = PadGen.AutoLift
    public sealed class VentSpec { public int id; public int island; public Vector3 pos; public Vector3 target; public float liftRise; }
    public sealed class FireSpec { public int id; public int island; public Vector3 pos; public float period; public float phase; }
    public sealed class PatchSpec { public int id; public int island; public float angle; public float depth; public float size; }
    /// <summary>
    /// Monster to spawn. Ids equal the index in Plan.mobs.
    /// </summary>
    public sealed class MobSpec
    {
        public int id;
        public MobType type;
        public int island;
        public Vector3 pos;
        public float homeR = 3f;
        public int hp = 1;
        /// <summary>
        /// Id of the big slime this small one belongs to; -1 for a top-level mob.
        /// </summary>
        public int parent = -1;
        public Vector3 face;
        public Vector3 outward;  // 章鱼的驻点法线
    }
    public sealed class TentacleSpec
    {
        public int id;
        public int island;        // spore layer 的 id（PatchGen 用来找父物体）
        public float angle;       // 沿宿主密度环带的方位（度）
        public float depth;       // 从顶面往下的深度（0 = 贴着顶面）
        public string shape = "tentacles";
    }
    // 蜗牛：一棵普通藤蔓移植的树塑形，桥墩撑起放射状管桥，齿轮壳容器，玩家按防守方式开壳。
    public sealed class SnailSpec
    {
        public int id;
        public int island;        // 管桥分叉岛（藤蔓宿主）的 id
        public Vector3 pos;       // 管桥前端（branchPoint）
        public Vector3 outward;   // 藤方向（从 branchPoint 到 tip）
        public Vector3 gardenPos; // 蜗牛花园桥落点（vine.to）
        public float segments;
        public float tail;        // 管道下垂量
        public float lift = 1.6f; // 蜗牛本体离管桥顶面多高
        public int bread;         // 面包数量
        public int sticks;        // 棍子数量
        public int flint;         // 打火石数量
    }
    public sealed class RopeSpec { public int id; public Vector3 anchor, outward; public float segments; }
    public sealed class ItemSpec { public string role; public Vector3 pos; public int island; }

    // 鞋带（Shoestring）：从主路线侧翼突出的细条路段，一条。
    public sealed class ShoelaceSpec
    {
        public int id;
        public string note;
        public Vector3 from;      // 出发主岛边缘
        public Vector3 outward;   // 出发方向（已经铺平）
        public Vector3 to;        // 最后一座岛
        public Vector3 liftOut;   // 出发边察起来方向（木纹 / 线框用）
        public Vector3 liftIn;    // 落点端察起来方向
        public float hang;        // 藤蔓下垂
        public bool rot;
        public float rotTime;
    }

    // 漩涡（Whirlpool）：海面静水独立按一条 RT 积攒的流速场，后端推体的 DragForce 加进去就能推球和漂浮岛。
    public sealed class WhirlpoolSpec
    {
        public int id;
        public bool bridge;       // true = 拱在一条岔路两端的岛之间的水面上（挂在前一座岛上）
        public Vector3 center;
        public float radius;      // 吸力 0 的圆心半径
        public float thrust;      // 中心处的吸力加速度（米/秒²）
        public float spin;        // 漩涡转速（度/秒，正 = 顺时针）
        public bool globalForce;  // true = 范围无限大（踩上就被带走，T3 的补偿）
    }

    public sealed class ColumnSpec
    {
        public int id;
        public Vector3 pos;
        public GridKit kit = GridKit.SandMid; // 方块类型
        public int height = 2;    // 高度（米）
        public string from;
        public string role;
    }

    public sealed partial class Plan
    {
        /// <summary>
        /// seed and g are kept so later stages can read the settings the plan was made with.
        /// </summary>
        public int seed;
        public GenSettings g;
        public float seaY;
        /// <summary>
        /// S is the spawn ground point and C the campfire ground point; f is the horizontal unit
        /// direction from S to C and r points to its right.
        /// </summary>
        public Vector3 S, C, f, r;
        /// <summary>
        /// World x limits of the playable corridor, copied from the scene edges.
        /// </summary>
        public float minX, maxX;
        public float apexY;
        public int nMains;
        public List<IslandSpec> islands = new List<IslandSpec>();
        /// <summary>
        /// Island ids in walking order: shore, each main island by tier, then the throne. The apex
        /// is kept out of it.
        /// </summary>
        public List<int> route = new List<int>();
        /// <summary>
        /// Id of the optional summit island, or -1 when the plan has none.
        /// </summary>
        public int apexId = -1;
        public string sandbox = "";
        public Bounds region;
        public List<VineSpec> vines = new List<VineSpec>();
        public List<BridgeSpec> bridges = new List<BridgeSpec>();
        public List<TempleSpec> temples = new List<TempleSpec>();
        public List<PadSpec> pads = new List<PadSpec>();
        public List<VentSpec> vents = new List<VentSpec>();
        public List<FireSpec> fires = new List<FireSpec>();
        public List<PatchSpec> patches = new List<PatchSpec>();
        public List<SpiderSpec> spiders = new List<SpiderSpec>();
        public List<MobSpec> mobs = new List<MobSpec>();
        public List<TentacleSpec> tentacles = new List<TentacleSpec>();
        public List<SnailSpec> snails = new List<SnailSpec>();
        public List<RopeSpec> ropes = new List<RopeSpec>();
        public List<ItemSpec> items = new List<ItemSpec>();
        public List<ShoelaceSpec> shoelaces = new List<ShoelaceSpec>();
        public List<WhirlpoolSpec> whirlpools = new List<WhirlpoolSpec>();
        /// <summary>
        /// Boxes that Clear and MotionClear treat as occupied even though they are not islands,
        /// such as the space round a temple tower.
        /// </summary>
        public List<Bounds> blockers = new List<Bounds>();
        /// <summary>
        /// Backdrop islands kept apart from islands, so no spacing test and no region bound sees
        /// them; their ids are negative.
        /// </summary>
        public List<IslandSpec> giants = new List<IslandSpec>();
        public List<string> kitNames = new List<string>();
        // 大关卡（参见 config/biome-schema.md）：开放海区 / 高度搭积木 / 积木本身
        public OceanPlatformSpec oceanPlatform;
        public List<ColumnSpec> columns = new List<ColumnSpec>();
        public List<BlockSpec> blocks = new List<BlockSpec>();
        public Dictionary<string, int> stats = new Dictionary<string, int>();

        /// <summary>
        /// Adds n to a named counter, creating it on first use; the counters are only logged.
        /// </summary>
        public void Stat(string k, int n) => stats[k] = stats.TryGetValue(k, out var v) ? v + n : n;
        /// <summary>
        /// Linear search by id; returns null when no island has that id.
        /// </summary>
        public IslandSpec Get(int id) => islands.Find(i => i.id == id);
        /// <summary>
        /// Tier 0 is the shore and tiers past the last main are the throne; tiers 1..nMains index
        /// kitNames, which needs at least nMains entries or the indexer throws.
        /// </summary>
        public string KitNameOfTier(int t) => t <= 0 ? "shore" : t > nMains ? "throne" : kitNames[t - 1];
    }
}
