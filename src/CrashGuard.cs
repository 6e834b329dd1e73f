/*
 * Detects a crash during level building with a flag file in the BepInEx cache folder. Mark writes
 * it, ClearLater removes it 40 real seconds later, and CheckAtStartup turns a leftover flag into
 * SafeMode for one launch; all file errors are swallowed.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;

namespace SkyfallIsles
{
    /// <summary>启动恢复保险丝：建图期间写旗标文件，建图后运行正常 40 秒再删掉。
    /// 启动时看到上次留下的旗标 → 本次进安全模式（跳过光照修正）。</summary>
    internal static class CrashGuard
    {
        static string FlagPath => Path.Combine(Paths.CachePath, "skyfallisles_building.flag");

        /// <summary>启动时调一次：若上次留下了旗标，进入安全模式。</summary>
        public static bool SafeMode { get; private set; }

        public static void CheckAtStartup()
        {
            try
            {
                if (File.Exists(FlagPath))
                {
                    SafeMode = true;
                    // Deleting the flag here limits safe mode to this launch, unless building
                    // marks it again.
                    File.Delete(FlagPath);
                    Log.Warn("启动", "上次进第一关时游戏闪退了，本次启动用安全模式（跳过光照修正）。正常退出一次后恢复。");
                }
            }
            catch { }
        }

        public static void Mark()
        {
            try
            {
                Directory.CreateDirectory(Paths.CachePath);
                // Only the file's existence matters; the timestamp inside is never read.
                File.WriteAllText(FlagPath, DateTime.Now.ToString("s"));
            }
            catch { }
        }

        /// <summary>建图后启动计时，40 秒后删掉旗标。</summary>
        public static System.Collections.IEnumerator ClearLater()
        {
            yield return new WaitForSecondsRealtime(40f);
            try { if (File.Exists(FlagPath)) File.Delete(FlagPath); } catch { }
            Log.Info("世界", "建图后 40 秒运行正常");
        }
    }
}
