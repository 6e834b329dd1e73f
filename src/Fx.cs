/*
 * Shared effect helpers for the traps: sound lookup by lowercase keyword, camera shake limited by
 * distance to the local player, material copies that are tinted or have triplanar mapping switched
 * off, a wind particle material, and a deterministic hash. Lookups keep their results in static
 * caches, so only the first call scans the loaded assets. Hash01 lets separate clients reach the
 * same random choice from the same integers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SkyfallIsles;

/// <summary>特效小工具：按关键字找游戏自带音效、就近震屏、复制材质改颜色、找粒子材质。</summary>
internal static class Fx
{
    /// <summary>
    /// Keyed by the keywords joined with '|', so the same words in another order make a separate
    /// entry; misses are stored as null, so a failed search is not repeated.
    /// </summary>
    private static readonly Dictionary<string, SFX_Instance> Cache = new();
    /// <summary>
    /// Maps each source material to what LocalUV returned for it: the source itself when it has no
    /// triplanar keyword, otherwise the modified copy.
    /// </summary>
    private static readonly Dictionary<Material, Material> _localUV = new();
    private static SFX_Instance[] _all;
    public static int localUVCount;
    private static Material _pMat;
    private static string _pFrom;

    /// <summary>按关键字依次找音效（名字小写包含关键字即可），结果会缓存；找不到就返回 null（静音）。</summary>
    public static SFX_Instance Find(params string[] keys)
    {
        string key = string.Join("|", keys);
        if (Cache.TryGetValue(key, out SFX_Instance hit)) return hit;
        if (_all == null)
        {
            _all = Resources.FindObjectsOfTypeAll<SFX_Instance>();
            Log.Info("音效", $"游戏里共有 {_all.Length} 个音效资源");
        }
        SFX_Instance found = null;
        // Keys are tried in the given order, and the first key with any match wins. Only the sound
        // name is lowercased, so a key containing capitals never matches.
        foreach (string k in keys)
        {
            foreach (SFX_Instance s in _all)
            {
                if (s != null && s.name.ToLowerInvariant().Contains(k)) { found = s; break; }
            }
            if (found != null) break;
        }
        Cache[key] = found;
        Log.Info("音效", "查找音效 [" + key + "] → " + (found != null ? found.name : "没找到（静音）"));
        return found;
    }

    public static void Play(SFX_Instance s, Vector3 pos)
    {
        if (s == null) return;
        try { s.Play(pos); } catch { }
    }

    /// <summary>本地角色离 pos 在 radius 以内才震屏。</summary>
    public static void Shake(Vector3 pos, float amount, float radius)
    {
        Character me = Character.localCharacter;
        if (me == null || GamefeelHandler.instance == null) return;
        // Distance is measured from the local character's center; a player farther away than
        // radius gets no shake at all rather than a weaker one.
        if (Vector3.Distance(me.Center, pos) > radius) return;
        GamefeelHandler.instance.AddPerlinShake(amount, 0.2f, 15f);
    }

    /// <summary>复制一份材质，颜色乘上 mul；smooth >= 0 时顺便改光滑度。</summary>
    public static Material Tint(Material src, Color mul, float smooth = -1f)
    {
        if (src == null) return null;
        Material m = new Material(src) { name = src.name + "_SKI" };
        // Every listed colour property that the shader has is scaled channel by channel and keeps
        // its alpha, e.g. _BaseColor (0.8, 0.6, 0.4) times mul (0.5, 1, 1) becomes (0.4, 0.6,
        // 0.4).
        foreach (string prop in new[] { "_BaseColor", "_Color", "_Tint", "_MainColor", "_TintColor" })
        {
            if (!m.HasProperty(prop)) continue;
            Color c = m.GetColor(prop);
            m.SetColor(prop, new Color(c.r * mul.r, c.g * mul.g, c.b * mul.b, c.a));
        }
        if (smooth >= 0f)
        {
            foreach (string prop in new[] { "_Smoothness", "_Glossiness" })
                if (m.HasProperty(prop)) m.SetFloat(prop, smooth);
        }
        return m;
    }

    /// <summary>三向投影的材质换成一份关掉三向投影的副本（按物体自己的 UV 贴图），结果缓存。</summary>
    public static Material LocalUV(Material src)
    {
        if (src == null) return null;
        if (_localUV.TryGetValue(src, out Material cached)) return cached;
        bool triplanar = false;
        foreach (string kw in src.shaderKeywords)
        {
            if (kw.IndexOf("TRIPLANAR", StringComparison.OrdinalIgnoreCase) >= 0) { triplanar = true; break; }
        }
        // Non-triplanar materials are cached as themselves, so callers get the shared source back,
        // not a copy.
        if (!triplanar) { _localUV[src] = src; return src; }

        Material m = new Material(src) { name = src.name + "_LocalUV" };
        foreach (string kw in src.shaderKeywords)
            if (kw.IndexOf("TRIPLANAR", StringComparison.OrdinalIgnoreCase) >= 0) m.DisableKeyword(kw);
        // Float or Range properties whose name contains Triplanar and ends in On are set to zero;
        // if enumerating the shader properties throws, the copy is still cached with only its
        // keywords changed.
        try
        {
            int count = m.shader.GetPropertyCount();
            for (int i = 0; i < count; i++)
            {
                string name = m.shader.GetPropertyName(i);
                ShaderPropertyType type = m.shader.GetPropertyType(i);
                if (name.IndexOf("Triplanar", StringComparison.OrdinalIgnoreCase) >= 0
                    && (type == ShaderPropertyType.Float || type == ShaderPropertyType.Range)
                    && name.EndsWith("On", StringComparison.OrdinalIgnoreCase))
                    m.SetFloat(name, 0f);
            }
        }
        catch { }
        _localUV[src] = m;
        localUVCount++;
        return m;
    }

    /// <summary>风粒子用的材质（只找一次），from 说明是从哪来的。</summary>
    public static Material ParticleMaterial(out string from)
    {
        // A null result is not remembered, so when nothing was found the whole search runs again
        // on the next call.
        if (_pMat != null) { from = _pFrom; return _pMat; }
        _pMat = FindParticleMaterial(out _pFrom);
        from = _pFrom;
        return _pMat;
    }

    private static Material FindParticleMaterial(out string from)
    {
        try
        {
            // 先借官方风暴的粒子材质
            foreach (StormVisual storm in Resources.FindObjectsOfTypeAll<StormVisual>())
            {
                if (storm == null || storm.stormType != StormVisual.StormType.Wind || storm.part == null) continue;
                foreach (ParticleSystem ps in storm.part)
                {
                    ParticleSystemRenderer r = ps != null ? ps.GetComponent<ParticleSystemRenderer>() : null;
                    if (r != null && r.sharedMaterial != null)
                    {
                        from = "官方风暴粒子 " + r.sharedMaterial.name;
                        return r.sharedMaterial;
                    }
                }
            }
            // 再按名字找游戏里现成的粒子材质
            foreach (string word in new[] { "wind", "streak", "dust", "sand", "smoke", "cloud", "mist" })
            {
                foreach (ParticleSystemRenderer r in Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>())
                {
                    Material m = r != null ? r.sharedMaterial : null;
                    if (m == null || m.shader == null) continue;
                    if (m.name.ToLowerInvariant().Contains(word) && m.shader.name.ToLowerInvariant().Contains("particle"))
                    {
                        from = "游戏粒子材质 " + m.name + "<" + m.shader.name + ">";
                        return m;
                    }
                }
            }
        }
        catch (Exception e)
        {
            Log.Warn("特效", "查找粒子材质出错: " + e.Message);
        }

        // Used when no existing material was found or the search threw: a new transparent material
        // on the URP unlit particle shader, then Sprites/Default, and finally null with from set
        // to 无.
        Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (shader != null)
        {
            Material m = new Material(shader) { name = "SKI_WindParticle" };
            if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
            if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 0f);
            if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", 5f);
            if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", 10f);
            if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.renderQueue = 3000;
            from = "URP 粒子着色器";
            return m;
        }
        shader = Shader.Find("Sprites/Default");
        if (shader != null)
        {
            from = "Sprites/Default";
            return new Material(shader) { name = "SKI_WindParticle" };
        }
        from = "无";
        return null;
    }

    /// <summary>两个整数混成一个 [0,1) 的确定性随机数，各端算出来一样。</summary>
    public static float Hash01(int a, int b)
    {
        // Integer overflow wraps in C#'s default unchecked context, so every client gets the same
        // bits for the same pair.
        int h = a * 73856093 ^ b * 19349663 ^ -1640531527;
        h = (h ^ (int)((uint)h >> 16)) * 2146121005;
        h = (h ^ (int)((uint)h >> 15)) * -2073254261;
        // Only the low 24 bits are kept and divided by 16777216, which gives a value in [0,1) that
        // a float holds exactly.
        return (float)(uint)((h ^ (int)((uint)h >> 16)) & 16777215) / 16777216f;
    }
}
