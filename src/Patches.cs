/*
 * Adds a Harmony postfix to MapHandler.InitializeMap that calls World.Begin once the base map is
 * initialized; any exception is logged and swallowed, so the original call still completes.
 */
using HarmonyLib;
using UnityEngine;

namespace SkyfallIsles
{
    /// <summary>
    /// Harmony 挂接点。
    /// 基础地图入口是 MapHandler.InitializeMap，
    /// 所以这里也只盯它一个方法，不碰其他地方。
    /// </summary>
    [HarmonyPatch]
    internal static class Patches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(MapHandler), "InitializeMap")]
        private static void InitializeMap_Postfix()
        {
            try
            {
                Log.Info("流程", "MapHandler.InitializeMap 已执行 → 准备替换第一关");
                World.Begin();
            }
            catch (System.Exception ex)
            {
                Log.Error("流程", "启动替换时出错（这一局会保持原版）: " + ex);
            }
        }
    }
}
