/*
 * Hooks the game at two points. After the map handler initializes, it starts the island
 * replacement through World.Begin. After each balloon physics tick, it lightens the local player
 * inside the feather zone. Both hooks swallow their exceptions.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace SkyfallIsles
{
    [HarmonyPatch]
    static class Patches
    {
        [HarmonyPatch(typeof(MapHandler), "InitializeMap")]
        [HarmonyPostfix]
        static void InitializeMap_Postfix()
        {
            try { Log.Info("流程", "MapHandler.InitializeMap 已执行 → 准备替换第一关"); World.Begin(); }
            catch (Exception e) { Log.Error("流程", "启动替换时出错（这一局会保持原版）: " + e); }
        }
    }

    // 羽毛段低重力（只作用于本地角色）
    [HarmonyPatch]
    static class FeatherPatch
    {
        [HarmonyPatch(typeof(CharacterBalloons), "FixedUpdate")]
        [HarmonyPostfix]
        static void Postfix(CharacterBalloons __instance)
        {
            try
            {
                var cc = __instance.character;
                if (cc == null || !cc.IsLocal) return;
                var world = World.Instance;
                if (world == null || !world.InFeather(cc.Center)) return;
                var mv = cc.refs.movement;
                // Float is scaled only when it is already positive, and sinceGrounded is capped at
                // 1.2 while the player is inside the zone.
                if (mv.balloonFloatMultiplier > 0f) mv.balloonFloatMultiplier *= 0.42f;
                mv.balloonJumpMultiplier *= 1.3f;
                cc.data.sinceGrounded = Mathf.Min(cc.data.sinceGrounded, 1.2f);
            }
            catch { }
        }
    }
}
