/*
 * Finds sound effects among loaded SFX_Instance resources by name substring, plays them with
 * errors swallowed, shakes the local camera near a point, clones and tints materials, and hashes
 * grid points to stable 0..1 values. Find captures the resource array on its first call and caches
 * every result per key list, misses included, so each distinct key list is scanned at most once.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace SkyfallIsles
{
    /// <summary>
    /// 音效 / 震动 / 材质 的小工具。
    ///
    /// 音效：游戏里的 SFX_Instance 资源按名字关键词找到就能播。
    /// 找不到任何音效就静音——绝不崩。
    ///
    /// 震动：屏幕震动只对 radius 范围内的本地玩家起效（GamefeelHandler.AddPerlinShake）。
    /// </summary>
    internal static class Fx
    {
        /// <summary>
        /// Keyed by the keys joined with '|', so ("a","b") and ("b","a") are separate entries; a
        /// stored null records a lookup that found nothing.
        /// </summary>
        private static readonly Dictionary<string, SFX_Instance> Cache = new Dictionary<string, SFX_Instance>();
        private static SFX_Instance[] _all;

        /// <summary>按名字关键词找一个音效资源（名字转小写后匹配）；没有就返回 null</summary>
        public static SFX_Instance Find(params string[] keys)
        {
            string cacheKey = string.Join("|", keys);
            if (Cache.TryGetValue(cacheKey, out var hit)) return hit;

            if (_all == null)
            {
                _all = Resources.FindObjectsOfTypeAll<SFX_Instance>();
                Log.Info("音效", $"游戏里共有 {_all.Length} 个音效资源");
            }

            SFX_Instance found = null;
            // Keys are tried in order and the first key with any match wins; only the resource
            // name is lowercased, while the key is matched as given.
            foreach (var key in keys)
            {
                foreach (var s in _all)
                {
                    if (s != null && s.name.ToLowerInvariant().Contains(key)) { found = s; break; }
                }
                if (found != null) break;
            }

            Cache[cacheKey] = found;
            Log.Info("音效", $"查找音效 [{cacheKey}] → " + (found != null ? found.name : "没找到（静音）"));
            return found;
        }

        public static void Play(SFX_Instance s, Vector3 pos)
        {
            if (s == null) return;
            try { s.Play(pos); } catch { /* 静音，不影响玩法 */ }
        }

        /// <summary>震屏：只有靠近的本地玩家才有感觉</summary>
        public static void Shake(Vector3 pos, float amount, float radius)
        {
            var me = Character.localCharacter;
            if (me == null || GamefeelHandler.instance == null) return;
            if (Vector3.Distance(me.Center, pos) > radius) return;
            GamefeelHandler.instance.AddPerlinShake(amount, 0.2f, 15f);
        }

        /// <summary>克隆一份材质并染色</summary>
        public static Material Tint(Material src, Color mul, float smooth = -1f)
        {
            if (src == null) return null;
            // Works on a copy, so the source material keeps its colours.
            var m = new Material(src) { name = src.name + "_SKI" };
            foreach (var p in new[] { "_BaseColor", "_Color", "_Tint", "_MainColor", "_TintColor" })
            {
                if (!m.HasProperty(p)) continue;
                var c = m.GetColor(p);
                // RGB is multiplied channel by channel and alpha is kept: (0.8, 0.6, 0.4, 1) with
                // mul (0.5, 1, 1) gives (0.4, 0.6, 0.4, 1). Every listed property the shader has
                // is tinted, not just the first.
                m.SetColor(p, new Color(c.r * mul.r, c.g * mul.g, c.b * mul.b, c.a));
            }
            if (smooth >= 0f)
                foreach (var p in new[] { "_Smoothness", "_Glossiness" })
                    if (m.HasProperty(p)) m.SetFloat(p, smooth);
            return m;
        }

        /// <summary>按坐标网格点哈希成 0..1 的稳定噪声</summary>
        public static float Hash01(int a, int b)
        {
            unchecked
            {
                uint h = (uint)(a * 73856093) ^ (uint)(b * 19349663) ^ 0x9E3779B9u;
                h ^= h >> 16; h *= 0x7FEB352Du; h ^= h >> 15; h *= 0x846CA68Bu; h ^= h >> 16;
                // The low 24 bits divided by 2^24 give a value in [0, 1), and the same (a, b)
                // gives the same value on every machine.
                return (h & 0xFFFFFFu) / 16777216f;
            }
        }
    }
}
