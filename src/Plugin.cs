/*
 * Sets the mod up at load. Awake binds the config entries, applies the Harmony patches declared in
 * Patches and checks that at least one method was patched, then creates one hidden object, kept
 * across scenes, that carries NetSync, Hud and Updater. Log wraps the BepInEx logger with a
 * bracketed category prefix. GenSettings holds the generation setup and round-trips through one
 * key=value string: Cfg.ToGen snapshots the local config into it, Serialize writes it out and
 * Parse rebuilds it, falling back to defaults for anything missing. Plugin.L must be set before
 * anything logs, and Cfg.Bind must run before ToGen.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace SkyfallIsles
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.skyfallisles.peak";
        public const string NAME = "Skyfall Isles";
        public const string VERSION = "0.1.21";

        /// <summary>
        /// Assigned in Awake, so it stays null until the plugin has loaded.
        /// </summary>
        public static Plugin Instance;
        /// <summary>
        /// Set at the start of Awake; until then every Log call does nothing because of the
        /// null-conditional calls.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource L;

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            L = Logger;

            // Binding comes first because Log.Debug reads Cfg.VerboseLog, and the final Describe
            // call reads every entry through Cfg.ToGen.
            Cfg.Bind(Config);
            Log.Info("启动", $"{NAME} {VERSION} 正在加载… (Unity {Application.unityVersion}, 平台 {Application.platform})");

            // 用 Harmony 挂接 MapHandler.InitializeMap。
            try
            {
                _harmony = new Harmony(GUID);
                // Applies only the patch attributes declared on the Patches class.
                _harmony.PatchAll(typeof(Patches));
                int patched = 0;
                // Counts the methods patched under this Harmony ID. A count of zero is logged as
                // an error rather than thrown, so loading carries on.
                foreach (var m in _harmony.GetPatchedMethods())
                {
                    patched++;
                    Log.Info("启动", $"已挂接: {m?.DeclaringType?.Name}.{m?.Name}");
                }
                if (patched == 0)
                {
                    Log.Error("启动", "没有挂接任何方法！游戏版本可能变了，mod 不会生效。");
                }
            }
            catch (Exception ex)
            {
                // A patching failure is logged and Awake continues, so the persistent components
                // below are still created.
                Log.Error("启动", "Harmony 挂接失败: " + ex);
            }

            // 持久化的辅助物体（房主判分发种子用，无角色的菜单阶段也在跑）
            var host = new GameObject("SkyfallIsles_Persistent");
            // DontDestroyOnLoad keeps the object through scene loads, and HideAndDontSave hides it
            // from the hierarchy and keeps it out of saved scenes.
            DontDestroyOnLoad(host);
            host.hideFlags = HideFlags.HideAndDontSave;
            host.AddComponent<NetSync>();
            host.AddComponent<Hud>();
            host.AddComponent<Updater>();

            Log.Info("启动", "初始化完成。配置文件: BepInEx/config/com.skyfallisles.peak.cfg");
            Log.Info("启动", "当前设置: " + Cfg.ToGen().Describe());
        }
    }

    // =========================================================================
    //  日志：所有运行时判断都落日志（格式：类别 + 内容）
    // =========================================================================
    internal static class Log
    {
        /// <summary>
        /// Each level prefixes the category in brackets: Info("Net", "ok") logs "[Net] ok".
        /// </summary>
        public static void Info(string cat, string msg) { Plugin.L?.LogInfo($"[{cat}] {msg}"); }
        public static void Warn(string cat, string msg) { Plugin.L?.LogWarning($"[{cat}] {msg}"); }
        public static void Error(string cat, string msg) { Plugin.L?.LogError($"[{cat}] {msg}"); }
        public static void Debug(string cat, string msg)
        {
            // Writes at Info level with "·详细" appended to the category, and only when VerboseLog
            // is bound and on; calls made before Cfg.Bind are dropped.
            if (Cfg.VerboseLog != null && Cfg.VerboseLog.Value) Plugin.L?.LogInfo($"[{cat}·详细] {msg}");
        }

        /// <summary>
        /// Prints one decimal per axis in the current culture: (1.26, 2, -3.04) becomes (1.3, 2.0,
        /// -3.0).
        /// </summary>
        public static string V(Vector3 v) => $"({v.x:F1}, {v.y:F1}, {v.z:F1})";
    }

    // =========================================================================
    //  设置（一行字符串，通过网络发给所有玩家，保证每个人生成的地图一致）
    // =========================================================================
    public class GenSettings
    {
        public float SizeScale = 1f;        // 整体缩放（高度/长度成比例，更高更长）
        public float Overshoot = 0.35f;     // 最高的天顶岛再往上顶多少，0 = 不冲顶
        public float ClimbHeight = 15f;     // 满体力一口气能往上爬多高；台阶都按它算
        public float NormalRatio = 0.55f;   // 普通台阶的概率
        public float Difficulty = 1f;      // 陷阱密度倍率
        public bool Bridges = true;
        public bool ShakyRocks = true;
        public bool Slippery = true;
        public bool Bees = true;
        public bool Spiders = true;
        public bool Spikes = true;
        public bool Poison = true;
        public bool RotVines = true;
        public bool Gusts = true;
        public bool Drift = true;
        public bool Mushrooms = true;
        public bool Supplies = true;
        public float GustStrength = 1f;
        public int BeehiveCount = 3;
        public int SupplyCount = 10;
        public float FallInjury = 0.15f;    // 掉进海里扣的伤
        public float DecorDensity = 1f;
        public float RespawnSeconds = 45f;
        public float LuggageDensity = 1.6f;   // 行李箱倍率，1 = 原版
        public float FoodDensity = 1f;        // 浆果/椰子/蘑菇密度，1 = 原版
        public int ExtraFood = 8;             // 额外个数，越往上越少，官方掉落表随机
        public int FixedSeed = 0;             // 0 = 每天自动换一张新地图（推荐）
        public int FallRespawn = 0;           // 0 = 到过的最高主岛的下一座（推荐），1 = 海滩，2 = 不处理

        /// <summary>
        /// Writes every field as key=value; in a fixed order. The invariant culture keeps a host in
        /// a comma-decimal locale sending 0.35 rather than 0,35. With default values the string
        /// begins "seed=0;size=1;over=0.35;climb=15;normal=0.55;diff=1;br=True;" and ends with a
        /// trailing ';'.
        /// </summary>
        public string Serialize()
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            var sb = new System.Text.StringBuilder();
            // Convert.ToString handles int, float and bool alike; bools come out as True or False.
            void A(string k, object v) { sb.Append(k).Append('=').Append(Convert.ToString(v, ci)).Append(';'); }
            A("seed", FixedSeed); A("size", SizeScale); A("over", Overshoot); A("climb", ClimbHeight); A("normal", NormalRatio); A("diff", Difficulty);
            A("br", Bridges); A("sh", ShakyRocks); A("sl", Slippery); A("be", Bees); A("sp", Spiders); A("sk", Spikes);
            A("po", Poison); A("rv", RotVines); A("gu", Gusts); A("dr", Drift); A("mu", Mushrooms); A("su", Supplies);
            A("gs", GustStrength); A("bh", BeehiveCount); A("sc", SupplyCount); A("fi", FallInjury); A("fr", FallRespawn);
            A("dd", DecorDensity); A("rs", RespawnSeconds);
            A("ld", LuggageDensity); A("fd", FoodDensity); A("ef", ExtraFood);
            return sb.ToString();
        }

        /// <summary>
        /// Null or empty input returns default settings. Keys that are absent or unknown do no
        /// harm, because every field falls back to the same default as its initializer.
        /// </summary>
        public static GenSettings Parse(string s)
        {
            var g = new GenSettings();
            if (string.IsNullOrEmpty(s)) return g;
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            var d = new Dictionary<string, string>();
            // The trailing ';' leaves an empty last piece. Pieces with no '=' or with an empty key
            // (i <= 0) are skipped, a repeated key keeps its last value, and the split happens at
            // the first '=' only.
            foreach (var kv in s.Split(';'))
            {
                int i = kv.IndexOf('=');
                if (i > 0) d[kv.Substring(0, i)] = kv.Substring(i + 1);
            }
            // Each reader returns the default when its key is missing or its text fails to parse.
            // No range checks are applied, so values arrive exactly as sent. bool.TryParse ignores
            // case, so it reads the True and False that Serialize writes.
            int I(string k, int def) { return d.TryGetValue(k, out var v) && int.TryParse(v, System.Globalization.NumberStyles.Integer, ci, out var r) ? r : def; }
            float F(string k, float def) { return d.TryGetValue(k, out var v) && float.TryParse(v, System.Globalization.NumberStyles.Float, ci, out var r) ? r : def; }
            bool B(string k, bool def) { return d.TryGetValue(k, out var v) && bool.TryParse(v, out var r) ? r : def; }
            // Key names and defaults here have to match Serialize and the field initializers. A
            // key renamed on only one side silently reverts that field to its default after a
            // round trip.
            g.FixedSeed = I("seed", 0); g.SizeScale = F("size", 1f); g.Overshoot = F("over", 0.35f); g.ClimbHeight = F("climb", 15f); g.NormalRatio = F("normal", 0.55f); g.Difficulty = F("diff", 1f);
            g.Bridges = B("br", true); g.ShakyRocks = B("sh", true); g.Slippery = B("sl", true); g.Bees = B("be", true); g.Spiders = B("sp", true); g.Spikes = B("sk", true);
            g.Poison = B("po", true); g.RotVines = B("rv", true); g.Gusts = B("gu", true); g.Drift = B("dr", true); g.Mushrooms = B("mu", true); g.Supplies = B("su", true);
            g.GustStrength = F("gs", 1f); g.BeehiveCount = I("bh", 3); g.SupplyCount = I("sc", 10); g.FallInjury = F("fi", 0.15f); g.FallRespawn = I("fr", 0);
            g.DecorDensity = F("dd", 1f); g.RespawnSeconds = F("rs", 45f);
            g.LuggageDensity = F("ld", 1.6f); g.FoodDensity = F("fd", 1f); g.ExtraFood = I("ef", 8);
            return g;
        }

        /// <summary>
        /// Returns exactly the network string, so the startup log shows what would be sent.
        /// </summary>
        public string Describe() => Serialize();
    }

    // =========================================================================
    //  配置（BepInEx Configuration Manager 里会自动出界面）
    // =========================================================================
    internal static class Cfg
    {
        public static BepInEx.Configuration.ConfigEntry<bool> Enabled;
        public static BepInEx.Configuration.ConfigEntry<int> FixedSeed;
        public static BepInEx.Configuration.ConfigEntry<float> SizeScale;
        public static BepInEx.Configuration.ConfigEntry<float> Overshoot;
        public static BepInEx.Configuration.ConfigEntry<float> ClimbHeight;
        public static BepInEx.Configuration.ConfigEntry<float> NormalRatio;
        public static BepInEx.Configuration.ConfigEntry<float> Difficulty;
        public static BepInEx.Configuration.ConfigEntry<float> GustStrength;
        public static BepInEx.Configuration.ConfigEntry<float> FallInjury;
        public static BepInEx.Configuration.ConfigEntry<float> DecorDensity;
        public static BepInEx.Configuration.ConfigEntry<float> RespawnSeconds;

        public static BepInEx.Configuration.ConfigEntry<bool> Bridges;
        public static BepInEx.Configuration.ConfigEntry<bool> ShakyRocks;
        public static BepInEx.Configuration.ConfigEntry<bool> Slippery;
        public static BepInEx.Configuration.ConfigEntry<bool> Bees;
        public static BepInEx.Configuration.ConfigEntry<bool> Spiders;
        public static BepInEx.Configuration.ConfigEntry<bool> Spikes;
        public static BepInEx.Configuration.ConfigEntry<bool> Poison;
        public static BepInEx.Configuration.ConfigEntry<bool> RotVines;
        public static BepInEx.Configuration.ConfigEntry<bool> Gusts;
        public static BepInEx.Configuration.ConfigEntry<bool> Drift;
        public static BepInEx.Configuration.ConfigEntry<bool> Mushrooms;
        public static BepInEx.Configuration.ConfigEntry<bool> Supplies;
        public static BepInEx.Configuration.ConfigEntry<int> BeehiveCount;
        public static BepInEx.Configuration.ConfigEntry<int> SupplyCount;

        public static BepInEx.Configuration.ConfigEntry<int> ExtraFood;
        public static BepInEx.Configuration.ConfigEntry<float> LuggageDensity;
        public static BepInEx.Configuration.ConfigEntry<float> FoodDensity;
        /// <summary>
        /// Stored as one of three names and turned into an int by ToGen.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<string> FallRespawn;
        /// <summary>
        /// GustVolume and everything bound after it in Bind are not copied by ToGen, and neither is
        /// Enabled, so these stay per-machine.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> GustVolume;
        public static BepInEx.Configuration.ConfigEntry<bool> CheckUpdates;
        public static BepInEx.Configuration.ConfigEntry<bool> LightPatch;
        public static BepInEx.Configuration.ConfigEntry<bool> ShowHud;
        public static BepInEx.Configuration.ConfigEntry<bool> VerboseLog;
        public static BepInEx.Configuration.ConfigEntry<bool> DumpHierarchy;

        /// <summary>
        /// Section and key names are what appear in the .cfg file. Some keys differ from the field
        /// names: FullStaminaClimb for ClimbHeight, EasyStepRatio for NormalRatio and LuggageAmount
        /// for LuggageDensity. Renaming a key makes BepInEx treat it as a new entry with its
        /// default value.
        /// </summary>
        public static void Bind(BepInEx.Configuration.ConfigFile c)
        {
            Enabled = c.Bind("General", "Enabled", true, "总开关（以房主为准）。关闭后第一关恢复原版。");
            FixedSeed = c.Bind("General", "FixedSeed", 0, "0 = 每天自动换一张新地图；填其他数字就固定生成那一张（以房主为准）。");

            // AcceptableValueRange makes BepInEx clamp the stored value into the range, so
            // SizeScale 2.0 in the file is read as 1.6.
            SizeScale = c.Bind("Layout", "SizeScale", 1f, new BepInEx.Configuration.ConfigDescription("高度/长度倍率：主岛数量、折返幅度、冲顶高度都会按它缩放（以房主为准）。", new BepInEx.Configuration.AcceptableValueRange<float>(0.6f, 1.6f)));
            Overshoot = c.Bind("Layout", "Overshoot", 0.35f, new BepInEx.Configuration.ConfigDescription("最高的天顶岛比营火高出多少（按营火高度的比例）。0 = 不冲顶（以房主为准）。", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 0.6f)));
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
            BeehiveCount = c.Bind("Hazards", "BeehiveCount", 3, new BepInEx.Configuration.ConfigDescription("蜂巢数量（以房主为准）", new BepInEx.Configuration.AcceptableValueRange<int>(0, 10)));
            SupplyCount = c.Bind("Hazards", "SupplyCount", 10, new BepInEx.Configuration.ConfigDescription("补给道具数量（以房主为准）", new BepInEx.Configuration.AcceptableValueRange<int>(0, 40)));
            RespawnSeconds = c.Bind("Hazards", "RespawnSeconds", 45f, new BepInEx.Configuration.ConfigDescription("塌掉的桥、掉下去的石头、断掉的藤蔓多少秒后恢复（以房主为准）", new BepInEx.Configuration.AcceptableValueRange<float>(10f, 600f)));

            LuggageDensity = c.Bind("Supplies", "LuggageAmount", 1.6f, new BepInEx.Configuration.ConfigDescription("行李箱数量倍率。1 = 和原版第一关一样多；1.6 = 多 60%（默认）；最多 3 倍。多出来的是复制的官方行李箱，开出来的东西也是官方随机（以房主为准）", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 3f)));
            FoodDensity = c.Bind("Supplies", "FoodDensity", 1f, new BepInEx.Configuration.ConfigDescription("浆果丛、椰子树、蘑菇丛密度。1 = 原版数量（以房主为准）", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f)));
            ExtraFood = c.Bind("Supplies", "ExtraFood", 8, new BepInEx.Configuration.ConfigDescription("额外散落在小岛上的食物个数，用官方浆果/椰子/蘑菇掉落表随机，越往上越少（以房主为准）", new BepInEx.Configuration.AcceptableValueRange<int>(0, 40)));

            FallInjury = c.Bind("Fall", "FallInjury", 0.15f, new BepInEx.Configuration.ConfigDescription("掉进海里扣多少伤（0~1，0.15 = 15%）（以房主为准）", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 0.8f)));
            // AcceptableValueList limits the entry to the three listed strings.
            FallRespawn = c.Bind("Fall", "FallRespawn", "PreviousIsland", new BepInEx.Configuration.ConfigDescription("掉海后在哪重来：PreviousIsland = 你到过的最高主岛的下一座；Shore = 海滩；Vanilla = 不处理（原版落水）（以房主为准）", new BepInEx.Configuration.AcceptableValueList<string>("PreviousIsland", "Shore", "Vanilla")));

            GustVolume = c.Bind("Sound", "GustVolume", 0.8f, new BepInEx.Configuration.ConfigDescription("阵风呼啸声音量（只影响自己）", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f)));

            CheckUpdates = c.Bind("General", "CheckUpdates", true, "启动时检查雷霆商店有没有新版本，有的话在主菜单提示（只影响自己）。");
            LightPatch = c.Bind("Advanced", "LightPatch", true, "修正浮岛区域的光照（原来山体内部是黑的）。如果画面异常可以关掉（只影响自己）。");
            ShowHud = c.Bind("Debug", "ShowHud", false, "屏幕左上角显示调试信息");
            VerboseLog = c.Bind("Debug", "VerboseLog", true, "输出更详细的日志（测试期建议开着）");
            DumpHierarchy = c.Bind("Debug", "DumpHierarchy", true, "进入关卡时把地图层级结构打印到日志（测试期建议开着）");
        }

        /// <summary>
        /// Copies the current entry values into a new GenSettings. It reads .Value on every entry,
        /// so it throws NullReferenceException if Bind has not run.
        /// </summary>
        public static GenSettings ToGen()
        {
            // FallRespawn maps "Shore" to 1, "Vanilla" to 2, and anything else, including
            // "PreviousIsland", to 0.
            return new GenSettings
            {
                FixedSeed = FixedSeed.Value, SizeScale = SizeScale.Value, Overshoot = Overshoot.Value, ClimbHeight = ClimbHeight.Value, NormalRatio = NormalRatio.Value, Difficulty = Difficulty.Value,
                Bridges = Bridges.Value, ShakyRocks = ShakyRocks.Value, Slippery = Slippery.Value, Bees = Bees.Value, Spiders = Spiders.Value, Spikes = Spikes.Value,
                Poison = Poison.Value, RotVines = RotVines.Value, Gusts = Gusts.Value, Drift = Drift.Value, Mushrooms = Mushrooms.Value, Supplies = Supplies.Value,
                GustStrength = GustStrength.Value, BeehiveCount = BeehiveCount.Value, SupplyCount = SupplyCount.Value, FallInjury = FallInjury.Value, DecorDensity = DecorDensity.Value, RespawnSeconds = RespawnSeconds.Value,
                LuggageDensity = LuggageDensity.Value, FoodDensity = FoodDensity.Value, ExtraFood = ExtraFood.Value,
                FallRespawn = FallRespawn.Value == "Shore" ? 1 : (FallRespawn.Value == "Vanilla" ? 2 : 0),
            };
        }
    }
}
