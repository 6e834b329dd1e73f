/*
 * Sets up the mod at load by binding config, patching game methods and spawning a persistent
 * object that carries the networking, HUD and update components. Settings flow from config entries
 * through Cfg.ToGen into a GenSettings. Its Serialize string round-trips through Parse, so every
 * peer can rebuild the same values. Rng and Hash turn a seed or a string into the same numbers on
 * each machine. Log prefixes each message with a category and pushes warnings and errors straight
 * to the disk log.
 */
using System;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace SkyfallIsles
{
    /// <summary>
    /// Entry point whose GUID also names the Harmony instance and the config file logged at
    /// startup.
    /// </summary>
    [BepInEx.BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BepInEx.BaseUnityPlugin
    {
        public const string GUID = "com.skyfallisles.peak";
        public const string NAME = "Skyfall Isles";
        public const string VERSION = "0.1.49";
        /// <summary>
        /// Instance is set first thing in Awake, so static code can reach the plugin. L stays null
        /// until then, which every Log method tolerates through the null-conditional call.
        /// </summary>
        public static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource L;
        Harmony _harmony;

        void Awake()
        {
            Instance = this; L = Logger;
            // Bind must come before CrashGuard and before any Log.Debug or Cfg.ToGen call, because
            // every entry is null until it is bound.
            Cfg.Bind(Config);
            CrashGuard.CheckAtStartup();
            Log.Info("启动", $"{NAME} {VERSION} 正在加载… (Unity {Application.unityVersion}, 平台 {Application.platform})");

            try
            {
                // 可选补丁单独挂接，哪个失败就跳过哪个，不影响主流程。
                _harmony = new Harmony(GUID);
                // The two core patch classes share this one try. If either throws, the optional
                // patches below are skipped as well, and the outer catch logs the error.
                _harmony.PatchAll(typeof(Patches));
                _harmony.PatchAll(typeof(LightLoaderPatches));
                try { _harmony.PatchAll(typeof(FeatherPatch)); }
                catch (Exception e) { Log.Warn("流程", "羽毛段低重力没装上: " + e.Message); }
                try { _harmony.PatchAll(typeof(SpawnFilter)); }
                catch (Exception e) { Log.Warn("流程", "悬空道具过滤没装上: " + e.Message); }
                // Counts the methods actually patched across all classes. Zero means no target
                // method was found, so the mod would have no effect.
                int n = 0;
                foreach (var m in _harmony.GetPatchedMethods())
                {
                    n++;
                    Log.Info("启动", $"已挂接: {m.DeclaringType?.Name}.{m.Name}");
                }
                if (n == 0) Log.Error("启动", "没有挂接任何方法！游戏版本可能变了，mod 不会生效。");
            }
            catch (Exception e) { Log.Error("启动", "Harmony 挂接失败: " + e); }

            // This one hidden object survives scene loads, so the components attached to it keep
            // running from level to level.
            var go = new GameObject("SkyfallIsles_Persistent");
            DontDestroyOnLoad(go); go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<NetSync>();
            go.AddComponent<Hud>();
            go.AddComponent<Updater>();
            Log.Info("启动", "初始化完成。配置文件: BepInEx/config/com.skyfallisles.peak.cfg");
            // Logs the settings as the same key=value string that Parse reads back.
            Log.Info("启动", "当前设置: " + Cfg.ToGen().Describe());
        }
    }

    /// <summary>
    /// Wraps the plugin logger with a category prefix. Info flushes only when FlushAll is set,
    /// while Warn and Error always flush, so they reach the file even if the process dies right
    /// after.
    /// </summary>
    static class Log
    {
        /// <summary>
        /// Defaults to false; setting it makes every Info call flush as well.
        /// </summary>
        public static bool FlushAll;

        public static void Info(string cat, string msg) { Plugin.L?.LogInfo("[" + cat + "] " + msg); if (FlushAll) Flush(); }
        public static void Warn(string cat, string msg)
        {
            Plugin.L?.LogWarning("[" + cat + "] " + msg);
            // 警告是用户最需要看到的线索，立刻落盘。
            Flush();
        }
        public static void Error(string cat, string msg) { Plugin.L?.LogError("[" + cat + "] " + msg); Flush(); }

        // 立刻落盘。
        public static void Flush()
        {
            try
            {
                foreach (var l in BepInEx.Logging.Logger.Listeners)
                    if (l is BepInEx.Logging.DiskLogListener d)
                        d.LogWriter?.Flush();
            }
            catch { }
        }
        /// <summary>
        /// Stays silent until Cfg.Bind has created VerboseLog and whenever the option is off. When
        /// on, it writes at info level with a detail tag and never flushes.
        /// </summary>
        public static void Debug(string cat, string msg)
        {
            if (Cfg.VerboseLog != null && Cfg.VerboseLog.Value) Plugin.L?.LogInfo("[" + cat + "·详细] " + msg);
        }
        /// <summary>
        /// Prints one decimal per axis, for example (1.26, 0, -3.4) becomes (1.3, 0.0, -3.4).
        /// </summary>
        public static string V(Vector3 v) => $"({v.x:F1}, {v.y:F1}, {v.z:F1})";
    }

    /// <summary>
    /// Plain value bag for one generation run. The field defaults match the fallbacks in Parse, so
    /// a missing key gives the same value as an untouched instance.
    /// </summary>
    public class GenSettings
    {
        public int FixedSeed;
        public int FallRespawn;                    // 0 = 上一座主岛；1 = 海滩；2 = 原版
        public float SizeScale = 1f, Overshoot = 0.35f, ClimbHeight = 15f, NormalRatio = 0.55f, Difficulty = 1f;
        public bool Bridges = true, ShakyRocks = true, Slippery = true, Bees = true, Spiders = true, Spikes = true, Poison = true, RotVines = true, Gusts = true, Drift = true, Mushrooms = true, Supplies = true;
        public float GustStrength = 1f;
        public float GustInterval = 150f; // 阵风间隔（秒）。
        public int BeehiveCount = 3, SupplyCount = 10;
        public float FallInjury = 0.15f;            // 掉海扣伤（0~1）。
        public float DecorDensity = 1f;            // 岛上装饰物（树木/石头）的密度，0~2。
        public float RespawnSeconds = 45f;          // 塌桥/掉落石头/断藤 恢复时间。
        public float LuggageDensity = 1.6f;        // 行李箱数量倍率（默认 +60%）
        public float FoodDensity = 1f;             // 浆果丛 / 椰子树 / 蘑菇丛密度
        public int ExtraFood = 8;                  // 额外散落在小岛上的食物个数（用官方掉落表）

        /// <summary>
        /// Writes key=value; pairs with short keys, using the invariant culture, so 0.35 always
        /// gets a dot and booleans come out as True or False. For example the output starts
        /// seed=0;size=1;over=0.35;. Parse does not depend on key order.
        /// </summary>
        public string Serialize()
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            var sb = new System.Text.StringBuilder();
            void A(string k, object v) { sb.Append(k).Append('=').Append(Convert.ToString(v, ci)).Append(';'); }
            A("seed", FixedSeed); A("size", SizeScale); A("over", Overshoot); A("climb", ClimbHeight); A("normal", NormalRatio); A("diff", Difficulty);
            A("br", Bridges); A("sh", ShakyRocks); A("sl", Slippery); A("be", Bees); A("sp", Spiders); A("sk", Spikes); A("po", Poison); A("rv", RotVines); A("gu", Gusts); A("dr", Drift); A("mu", Mushrooms); A("su", Supplies);
            A("gs", GustStrength); A("gi", GustInterval); A("bh", BeehiveCount); A("sc", SupplyCount); A("fi", FallInjury); A("fr", FallRespawn); A("dd", DecorDensity); A("rs", RespawnSeconds);
            A("ld", LuggageDensity); A("fd", FoodDensity); A("ef", ExtraFood);
            return sb.ToString();
        }
        /// <summary>
        /// Rebuilds settings from a Serialize string. Null or empty input gives all defaults. Parts
        /// with no '=', or with '=' first, are dropped, and a repeated key keeps its last value.
        /// </summary>
        public static GenSettings Parse(string s)
        {
            var g = new GenSettings();
            if (string.IsNullOrEmpty(s)) return g;
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            var d = new System.Collections.Generic.Dictionary<string, string>();
            foreach (var part in s.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0) d[part.Substring(0, eq)] = part.Substring(eq + 1);
            }
            // Each helper returns def unless the key is present and its text parses under the
            // invariant culture. bool.TryParse accepts the True/False text that Serialize writes,
            // ignoring case.
            int I(string k, int def) { return d.TryGetValue(k, out var v) && int.TryParse(v, System.Globalization.NumberStyles.Integer, ci, out var r) ? r : def; }
            float F(string k, float def) { return d.TryGetValue(k, out var v) && float.TryParse(v, System.Globalization.NumberStyles.Float, ci, out var r) ? r : def; }
            bool B(string k, bool def) { return d.TryGetValue(k, out var v) && bool.TryParse(v, out var r) ? r : def; }
            g.FixedSeed = I("seed", 0); g.SizeScale = F("size", 1f); g.Overshoot = F("over", 0.35f); g.ClimbHeight = F("climb", 15f); g.NormalRatio = F("normal", 0.55f); g.Difficulty = F("diff", 1f);
            g.Bridges = B("br", true); g.ShakyRocks = B("sh", true); g.Slippery = B("sl", true); g.Bees = B("be", true); g.Spiders = B("sp", true); g.Spikes = B("sk", true); g.Poison = B("po", true); g.RotVines = B("rv", true); g.Gusts = B("gu", true); g.Drift = B("dr", true); g.Mushrooms = B("mu", true); g.Supplies = B("su", true);
            // Within Parse, only the gust interval is clamped, to the same 20 to 900 range as its
            // config entry, so gi=5 becomes 20.
            g.GustStrength = F("gs", 1f); g.GustInterval = Mathf.Clamp(F("gi", 150f), 20f, 900f);
            g.BeehiveCount = I("bh", 3); g.SupplyCount = I("sc", 10); g.FallInjury = F("fi", 0.15f); g.FallRespawn = I("fr", 0);
            g.DecorDensity = F("dd", 1f); g.RespawnSeconds = F("rs", 45f);
            g.LuggageDensity = F("ld", 1.6f); g.FoodDensity = F("fd", 1f); g.ExtraFood = I("ef", 8);
            return g;
        }
        /// <summary>
        /// Returns the same text as Serialize; the startup log uses it.
        /// </summary>
        public string Describe() => Serialize();
    }

    /// <summary>
    /// Holds every BepInEx config entry, and each one stays null until Bind runs.
    /// </summary>
    static class Cfg
    {
        // 房主的设置才生效：客机生成时强制使用房主同步过来的那组，所以每个人的
        // 配置文件里就算不一样也不会造成错位。
        public static BepInEx.Configuration.ConfigEntry<bool> Enabled;
        public static BepInEx.Configuration.ConfigEntry<int> FixedSeed;
        public static BepInEx.Configuration.ConfigEntry<float> SizeScale, Overshoot, ClimbHeight, NormalRatio, Difficulty;
        public static BepInEx.Configuration.ConfigEntry<bool> Bridges, ShakyRocks, Slippery, Bees, Spiders, Spikes, Poison, RotVines, Gusts, Drift, Mushrooms, Supplies;
        public static BepInEx.Configuration.ConfigEntry<float> GustStrength;
        public static BepInEx.Configuration.ConfigEntry<float> GustInterval;
        public static BepInEx.Configuration.ConfigEntry<int> BeehiveCount, SupplyCount;
        public static BepInEx.Configuration.ConfigEntry<int> ExtraFood;
        public static BepInEx.Configuration.ConfigEntry<float> LuggageDensity, FoodDensity;
        public static BepInEx.Configuration.ConfigEntry<string> FallRespawn;
        public static BepInEx.Configuration.ConfigEntry<float> FallInjury;
        public static BepInEx.Configuration.ConfigEntry<float> DecorDensity;
        public static BepInEx.Configuration.ConfigEntry<float> RespawnSeconds;
        public static BepInEx.Configuration.ConfigEntry<float> GustVolume;
        public static BepInEx.Configuration.ConfigEntry<bool> SafeLightLoad;
        public static BepInEx.Configuration.ConfigEntry<bool> CheckUpdates;
        public static BepInEx.Configuration.ConfigEntry<bool> LightPatch, ShowHud, VerboseLog, DumpHierarchy;

        /// <summary>
        /// Creates or loads each entry. The acceptable-value ranges and lists keep stored values
        /// within the shown limits, so those limits are what ToGen can read.
        /// </summary>
        public static void Bind(BepInEx.Configuration.ConfigFile c)
        {
            Enabled = c.Bind("General", "Enabled", true, "总开关（以房主为准）。关闭后第一关恢复原版。");
            FixedSeed = c.Bind("General", "FixedSeed", 0, "0 = 每天自动换一张新地图；填其他数字就固定生成那一张（以房主为准）。");

            SizeScale = c.Bind("Layout", "SizeScale", 1f, new BepInEx.Configuration.ConfigDescription("高度/长度倍率：主岛数量、折返幅度、冲顶高度都会按它缩放（以房主为准）。", new BepInEx.Configuration.AcceptableValueRange<float>(0.6f, 1.6f)));
            Overshoot = c.Bind("Layout", "Overshoot", 0.35f, new BepInEx.Configuration.ConfigDescription("最高的天顶岛比营火高出多少（按营火高度的比例）。0 = 不冲顶（以房主为准）。", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 0.6f)));
            // The file key FullStaminaClimb differs from the field name, as do EasyStepRatio,
            // LuggageAmount and ShowDebugHud. Renaming a key would make existing config files fall
            // back to the default.
            ClimbHeight = c.Bind("Layout", "FullStaminaClimb", 15f, new BepInEx.Configuration.ConfigDescription("满体力一口气能往上爬多高（米）。所有台阶高度、难点都按它来算：数值越大，台阶越高、越难（以房主为准）。", new BepInEx.Configuration.AcceptableValueRange<float>(6f, 30f)));
            NormalRatio = c.Bind("Layout", "EasyStepRatio", 0.55f, new BepInEx.Configuration.ConfigDescription("普通台阶的概率。实际『用 70% 左右体力就能爬上去』的比例会落在 60%~80%（以房主为准）。", new BepInEx.Configuration.AcceptableValueRange<float>(0.4f, 0.95f)));
            Difficulty = c.Bind("Layout", "Difficulty", 1f, new BepInEx.Configuration.ConfigDescription("陷阱密度和间隙大小的倍率（以房主为准）。", new BepInEx.Configuration.AcceptableValueRange<float>(0.3f, 2f)));
            DecorDensity = c.Bind("Layout", "DecorDensity", 1f, new BepInEx.Configuration.ConfigDescription("岛上树木、石头等装饰的密度（以房主为准）。", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 2f)));

            Bridges = c.Bind("Hazards", "Bridges", true, "会塌的木板桥（以房主为准）");
            ShakyRocks = c.Bind("Hazards", "ShakyRocks", true, "会抖、会掉的石头（以房主为准）");
            Slippery = c.Bind("Hazards", "Slippery", true, "滑溜岩壁（以房主为准）");
            Bees = c.Bind("Hazards", "Bees", true, "蜂巢和蜂群（以房主为准）");
            Spiders = c.Bind("Hazards", "Spiders", true, "躲在悬崖边的蜘蛛（以房主为准）");
            Spikes = c.Bind("Hazards", "Spikes", true, "尖刺陷阱（以房主为准）");
            Poison = c.Bind("Hazards", "Poison", true, "毒菌、孢子、荆棘（以房主为准）");
            RotVines = c.Bind("Hazards", "RotVines", true, "腐朽藤蔓：抓上去几秒后断掉（以房主为准）");
            Gusts = c.Bind("Hazards", "Gusts", true, "阵风（以房主为准）");
            Drift = c.Bind("Hazards", "Drift", true, "上下漂移的小岛（以房主为准）");
            Mushrooms = c.Bind("Hazards", "Mushrooms", true, "弹跳蘑菇（以房主为准）");
            Supplies = c.Bind("Hazards", "Supplies", true, "藏在险处的补给道具（以房主为准）");
            GustStrength = c.Bind("Hazards", "GustStrength", 1f, new BepInEx.Configuration.ConfigDescription("阵风力度倍率（以房主为准）", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 3f)));
            GustInterval = c.Bind("Hazards", "GustInterval", 150f, new BepInEx.Configuration.ConfigDescription("多少秒来一阵风（以房主为准）。测试风特效时可以调小，比如 30。", new BepInEx.Configuration.AcceptableValueRange<float>(20f, 900f)));
            BeehiveCount = c.Bind("Hazards", "BeehiveCount", 3, new BepInEx.Configuration.ConfigDescription("蜂巢数量（以房主为准）", new BepInEx.Configuration.AcceptableValueRange<int>(0, 10)));
            SupplyCount = c.Bind("Hazards", "SupplyCount", 10, new BepInEx.Configuration.ConfigDescription("补给道具数量（以房主为准）", new BepInEx.Configuration.AcceptableValueRange<int>(0, 40)));

            RespawnSeconds = c.Bind("Hazards", "RespawnSeconds", 45f, new BepInEx.Configuration.ConfigDescription("塌掉的桥、掉下去的石头、断掉的藤蔓多少秒后恢复（以房主为准）", new BepInEx.Configuration.AcceptableValueRange<float>(10f, 600f)));

            LuggageDensity = c.Bind("Supplies", "LuggageAmount", 1.6f, new BepInEx.Configuration.ConfigDescription("行李箱数量倍率。1 = 和原版第一关一样多；1.6 = 多 60%（默认）；最多 3 倍。多出来的是复制的官方行李箱，开出来的东西也是官方随机（以房主为准）", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 3f)));
            FoodDensity = c.Bind("Supplies", "FoodDensity", 1f, new BepInEx.Configuration.ConfigDescription("浆果丛、椰子树、蘑菇丛密度。1 = 原版数量（以房主为准）", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f)));
            ExtraFood = c.Bind("Supplies", "ExtraFood", 8, new BepInEx.Configuration.ConfigDescription("额外散落在小岛上的食物个数，用官方浆果/椰子/蘑菇掉落表随机，越往上越少（以房主为准）", new BepInEx.Configuration.AcceptableValueRange<int>(0, 40)));

            FallInjury = c.Bind("Fall", "FallInjury", 0.15f, new BepInEx.Configuration.ConfigDescription("掉进海里扣多少伤（0~1，0.15 = 15%）（以房主为准）", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 0.8f)));
            // Stored as a string so the file shows readable choices; ToGen turns it into the
            // integer code that GenSettings uses.
            FallRespawn = c.Bind("Fall", "FallRespawn", "PreviousIsland", new BepInEx.Configuration.ConfigDescription("掉海后在哪重来：PreviousIsland = 你到过的最高主岛的下一座；Shore = 海滩；Vanilla = 不处理（原版落水）（以房主为准）", new BepInEx.Configuration.AcceptableValueList<string>("PreviousIsland", "Shore", "Vanilla")));
            GustVolume = c.Bind("Sound", "GustVolume", 0.8f, new BepInEx.Configuration.ConfigDescription("阵风呼啸声音量（只影响自己）", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f)));

            // This entry and the sound, lighting, HUD and logging entries below are never copied
            // by ToGen, so they stay per-machine and out of the serialized string.
            CheckUpdates = c.Bind("General", "CheckUpdates", true, "启动时检查雷霆商店有没有新版本，有的话在主菜单提示（只影响自己）。");
            SafeLightLoad = c.Bind("Advanced", "SafeLightLoad", false, "实验功能：由 mod 接管游戏光照贴图的加载，分批传给显卡（进关卡会多花几秒解压）。只有进关卡时显卡报错闪退才需要打开（只影响自己）。");
            LightPatch = c.Bind("Advanced", "LightPatch", true, "修正浮岛区域的光照（原来山体内部是黑的）。如果画面异常可以关掉（只影响自己）。");
            ShowHud = c.Bind("Debug", "ShowDebugHud", false, "屏幕左上角显示调试信息（种子、高度、阵风等），正常游玩不需要");
            VerboseLog = c.Bind("Debug", "VerboseLog", true, "输出更详细的日志（测试期建议开着）");
            DumpHierarchy = c.Bind("Debug", "DumpHierarchy", true, "进入关卡时把地图层级结构打印到日志（测试期建议开着）");
        }

        /// <summary>
        /// Snapshots the current entry values into a fresh GenSettings. FallRespawn maps Shore to
        /// 1, Vanilla to 2 and any other text to 0.
        /// </summary>
        public static GenSettings ToGen() => new GenSettings
        {
            FixedSeed = FixedSeed.Value,
            SizeScale = SizeScale.Value, Overshoot = Overshoot.Value, ClimbHeight = ClimbHeight.Value, NormalRatio = NormalRatio.Value, Difficulty = Difficulty.Value,
            Bridges = Bridges.Value, ShakyRocks = ShakyRocks.Value, Slippery = Slippery.Value, Bees = Bees.Value, Spiders = Spiders.Value, Spikes = Spikes.Value, Poison = Poison.Value, RotVines = RotVines.Value, Gusts = Gusts.Value, Drift = Drift.Value, Mushrooms = Mushrooms.Value, Supplies = Supplies.Value,
            GustStrength = GustStrength.Value, GustInterval = GustInterval.Value, BeehiveCount = BeehiveCount.Value, SupplyCount = SupplyCount.Value,
            FallInjury = FallInjury.Value, DecorDensity = DecorDensity.Value, RespawnSeconds = RespawnSeconds.Value,
            LuggageDensity = LuggageDensity.Value, FoodDensity = FoodDensity.Value, ExtraFood = ExtraFood.Value,
            FallRespawn = FallRespawn.Value == "Shore" ? 1 : (FallRespawn.Value == "Vanilla" ? 2 : 0),
        };
    }

    // 确定性 RNG（xorshift64）：同一个种子 → 同一张地图，主机和客机都生成出来就是同一份。
    public class Rng
    {
        /// <summary>
        /// The whole generator state. Every call advances it, so two peers stay in step only if
        /// they make the same calls in the same order.
        /// </summary>
        ulong _s;
        /// <summary>
        /// Mixes the seed into a 64-bit state and replaces a zero state, which xorshift could never
        /// leave. It then discards four outputs before first use.
        /// </summary>
        public Rng(int seed)
        {
            _s = ((uint)seed + 0x9E3779B97F4A7C15UL) * 0xBF58476D1CE4E5B9UL;
            if (_s == 0) _s = 0x1234567UL;
            for (int i = 0; i < 4; i++) NextU();
        }
        public ulong NextU() { _s ^= _s << 13; _s ^= _s >> 7; _s ^= _s << 17; return _s; }
        /// <summary>
        /// Takes the top 24 bits over 2^24, giving a value in [0, 1). For example a shifted value
        /// of 2^23 gives 0.5.
        /// </summary>
        public float F() => (NextU() >> 40) / 16777216f;
        public float R(float a, float b) => a + (b - a) * F();
        /// <summary>
        /// An empty or inverted range returns a. Otherwise the result is a plus the draw modulo the
        /// span, so I(2, 5) yields 2, 3 or 4.
        /// </summary>
        public int I(int a, int bExclusive) => bExclusive <= a ? a : a + (int)(NextU() % (ulong)(bExclusive - a));
        /// <summary>
        /// Since F lies in [0, 1), p &lt;= 0 is never true and p &gt;= 1 is always true.
        /// </summary>
        public bool P(float p) => F() < p;
        public float Sign() => P(0.5f) ? 1f : -1f;
        /// <summary>
        /// Keeps the top 31 bits, so the result is never negative.
        /// </summary>
        public int Int() => (int)(NextU() >> 33);
        /// <summary>
        /// Draws one value from this generator, so forking also advances the parent. The salt
        /// separates children forked at the same point; for example, salt 2 XORs in 15838.
        /// </summary>
        public Rng Fork(int salt) => new Rng(Int() ^ (salt * 7919));
    }

    static class Hash
    {
        // FNV-1a；和平台无关，保证主机/客机结果一致。
        public static int Fnv(string s)
        {
            // The multiply must wrap modulo 2^32; unchecked keeps it from throwing when overflow
            // checking is enabled.
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in s) { h ^= c; h *= 16777619; }
                return (int)h;
            }
        }
    }
}
