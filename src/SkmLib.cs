/*
 * Reads custom binary model files from a "models" folder and turns each into a Unity mesh with
 * optional skinning data, per-frame bone poses and a one-row colour palette texture. Get is the
 * entry point: it caches each name's result, including null for a missing or broken file, so the
 * disk is read at most once per name. Load parses the sections in a fixed order (header, vertices,
 * bones, clips) and then builds the palette UVs and the mesh. MaterialFor and ColorMat share one
 * lazily searched lit shader, so the first material request decides the shader for the rest of the
 * session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SkyfallIsles
{
    /// <summary>
    /// One clip: local position, rotation and scale for every bone in every frame, indexed
    /// [frame][bone] in the same bone order as SkmData.bones.
    /// </summary>
    public class SkmAnim
    {
        public string name;            // 完整名字（含 skeleton|）
        public float fps;
        public Vector3[][] pos, scl;   // [帧][骨骼]
        public Quaternion[][] rot;
        public int Frames => pos.Length;
        /// <summary>
        /// Length divides frames by fps with fps floored at 1, so a zero fps cannot divide by zero:
        /// 24 frames at 12 fps gives 2 seconds, at 0 fps gives 24.
        /// </summary>
        public float Length => Frames / Mathf.Max(1f, fps);
    }

    public class SkmData
    {
        public string name;
        public Mesh mesh;
        public Bounds bounds;

        public string[] bones = new string[0];
        public Matrix4x4[] binds = new Matrix4x4[0];        // 从层级转来的世界矩阵的逆（已是 Unity 坐标）
        public readonly List<SkmAnim> anims = new List<SkmAnim>();
        public Texture2D palette;

        /// <summary>
        /// Case-insensitive, two passes: first a name ending in underscore plus the key, then any
        /// name containing the key, so "flop" prefers "skeleton|Minion_Flop" over a clip that
        /// merely contains "flop" elsewhere; the first match in file order wins.
        /// </summary>
        public SkmAnim Find(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            string k = key.ToLowerInvariant();
            foreach (SkmAnim a in anims)
                if (a.name.ToLowerInvariant().EndsWith("_" + k)) return a;      // skeleton|Minion_Flop
            foreach (SkmAnim a in anims)
                if (a.name.ToLowerInvariant().Contains(k)) return a;
            return null;
        }
    }

    internal static class SkmLib
    {
        const string Cat = "模型";
        /// <summary>
        /// Keyed by the exact name passed to Get, and holds null entries for loads that failed.
        /// </summary>
        static readonly Dictionary<string, SkmData> _cache = new Dictionary<string, SkmData>();
        /// <summary>
        /// Overwritten by LitShader with the chosen shader's name, only for logging.
        /// </summary>
        public static string ShaderName = "无";
        static Material _mat;

        /// <summary>
        /// The plugin's own directory plus "models", falling back to this assembly's location when
        /// Plugin.Instance is not set yet, and to the current directory if the directory name comes
        /// back null.
        /// </summary>
        public static string Folder =>
            Path.Combine(Path.GetDirectoryName(Plugin.Instance != null ? Plugin.Instance.Info.Location : typeof(SkmLib).Assembly.Location) ?? ".", "models");

        public static SkmData Get(string name)
        {
            // A cached null also returns here, so a model dropped into the folder later is not
            // seen until the game restarts.
            if (_cache.TryGetValue(name, out SkmData d)) return d;
            d = null;
            try
            {
                string path = Path.Combine(Folder, name + ".skm");
                if (!File.Exists(path)) { Log.Warn(Cat, "找不到模型文件 " + path); }
                else
                {
                    d = Load(File.ReadAllBytes(path));
                    // Clip names are logged after the last '|', so "skeleton|Minion_Flop" appears
                    // as "Minion_Flop".
                    Log.Info(Cat, $"载入模型 {name}: 顶点 {d.mesh.vertexCount}，骨骼 {d.bones.Length}，动画 {d.anims.Count} 个（{string.Join(", ", d.anims.ConvertAll(a => a.name.Substring(a.name.LastIndexOf('|') + 1)))}），尺寸 {Log.V(d.bounds.size)}");
                }
            }
            catch (Exception e) { Log.Warn(Cat, $"载入模型 {name} 失败: {e}"); }
            _cache[name] = d;           // 失败也记下，免得反复读文件
            return d;
        }

        // ===================== 读 .skm =====================

        static string RStr(BinaryReader r) { int n = r.ReadInt32(); return System.Text.Encoding.UTF8.GetString(r.ReadBytes(n)); }

        /// <summary>
        /// Twelve floats are read row by row into the top three rows, so column 3 of rows 0 to 2
        /// carries the translation.
        /// </summary>
        static Matrix4x4 RMat(BinaryReader r)
        {
            Matrix4x4 m = Matrix4x4.identity;           // [3,*] 是 (0,0,0,1)，上面那 3×4 由此填好
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 4; col++)
                    m[row, col] = r.ReadSingle();
            return m;
        }

        static SkmData Load(byte[] bytes)
        {
            using (BinaryReader br = new BinaryReader(new MemoryStream(bytes)))
            {
                // A wrong magic throws; Get catches it and caches null for that name.
                if (System.Text.Encoding.ASCII.GetString(br.ReadBytes(4)) != "SKM1") throw new Exception("不是 SKM1 文件");
                SkmData d = new SkmData { name = RStr(br) };

                // Vertex data is stored as whole arrays, each nv long: positions, normals, RGBA
                // byte colours, then four int bone indices followed by four float weights per
                // vertex; this order must match the file writer exactly.
                int nv = br.ReadInt32();
                Vector3[] verts = new Vector3[nv], nrms = new Vector3[nv];
                Color32[] cols = new Color32[nv];
                BoneWeight[] bws = new BoneWeight[nv];
                for (int i = 0; i < nv; i++) verts[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                for (int i = 0; i < nv; i++) nrms[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                for (int i = 0; i < nv; i++) cols[i] = new Color32(br.ReadByte(), br.ReadByte(), br.ReadByte(), br.ReadByte());
                for (int i = 0; i < nv; i++)
                {
                    int b0 = br.ReadInt32(), b1 = br.ReadInt32(), b2 = br.ReadInt32(), b3 = br.ReadInt32();
                    float w0 = br.ReadSingle(), w1 = br.ReadSingle(), w2 = br.ReadSingle(), w3 = br.ReadSingle();
                    bws[i] = new BoneWeight { boneIndex0 = b0, boneIndex1 = b1, boneIndex2 = b2, boneIndex3 = b3, weight0 = w0, weight1 = w1, weight2 = w2, weight3 = w3 };
                }

                // Bone names and bind matrices are interleaved, one name then one matrix per bone.
                int nb = br.ReadInt32();
                d.bones = new string[nb];
                d.binds = new Matrix4x4[nb];
                for (int i = 0; i < nb; i++) { d.bones[i] = RStr(br); d.binds[i] = RMat(br); }

                int na = br.ReadInt32();
                for (int a = 0; a < na; a++)
                {
                    // Each clip is name, fps, frame count, then nb matrices per frame; every
                    // matrix is split into translation (column 3), rotation and lossy scale, so
                    // shear in the file is lost.
                    SkmAnim an = new SkmAnim { name = RStr(br), fps = br.ReadSingle() };
                    int fr = br.ReadInt32();
                    an.pos = new Vector3[fr][]; an.rot = new Quaternion[fr][]; an.scl = new Vector3[fr][];
                    for (int f = 0; f < fr; f++)
                    {
                        // Every frame holds exactly nb entries, which lets SkmBody index pose
                        // arrays by bone number.
                        an.pos[f] = new Vector3[nb]; an.rot[f] = new Quaternion[nb]; an.scl[f] = new Vector3[nb];
                        for (int i = 0; i < nb; i++)
                        {
                            Matrix4x4 mx = RMat(br);
                            an.pos[f][i] = mx.GetColumn(3);
                            an.rot[f][i] = mx.rotation;
                            an.scl[f][i] = mx.lossyScale;
                        }
                    }
                    d.anims.Add(an);
                }

                // 颜色做成 1 像素高的调色板，uv 的 x 指向对应那一格
                List<Color32> pal = new List<Color32>();
                // Key packs RGB into 24 bits and ignores alpha, e.g. (255,128,0) becomes 0xFF8000,
                // so colours that differ only in alpha share one palette cell.
                Dictionary<int, int> index = new Dictionary<int, int>();
                Vector2[] uvs = new Vector2[nv];
                for (int i = 0; i < nv; i++)
                {
                    int key = cols[i].r << 16 | cols[i].g << 8 | cols[i].b;
                    // The first vertex with a given key decides the cell, and the stored colour is
                    // the brightened one, while the mesh's vertex colours keep the raw value.
                    if (!index.TryGetValue(key, out int p)) { p = pal.Count; index[key] = p; pal.Add(Brighten(cols[i])); }
                    uvs[i] = new Vector2(p, 0.5f);
                }
                // Turns the cell index into the centre of its texel: with 4 colours, index 2
                // becomes (2 + 0.5) / 4 = 0.625.
                for (int i = 0; i < nv; i++) uvs[i].x = (uvs[i].x + 0.5f) / pal.Count;

                Mesh m = new Mesh { name = "SKM_" + d.name };
                // A 16-bit index buffer cannot address more vertices than that, so larger meshes
                // switch to 32-bit indices.
                if (nv > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                m.vertices = verts; m.normals = nrms; m.colors32 = cols; m.uv = uvs;
                // Vertices are never shared: every three consecutive vertices form one triangle in
                // file order.
                int[] tris = new int[nv];
                for (int i = 0; i < nv; i++) tris[i] = i;
                m.triangles = tris;
                // Skin data is only attached when bones exist; the weights' bone indices point
                // into the bones and binds arrays.
                if (nb > 0)
                {
                    m.boneWeights = bws;
                    m.bindposes = d.binds;
                }
                // Bounds come from the rest-pose vertices; SkmBody uses them for scaling and
                // culling.
                m.RecalculateBounds();
                d.bounds = m.bounds;
                d.mesh = m;
                d.palette = MakePalette(pal);
                return d;
            }
        }

        /// <summary>schema 的颜色是磨成暗的，搬到游戏里离远了会糊成一团；只亮一点、不改色相。</summary>
        static Color32 Brighten(Color32 c)
        {
            // Only saturation and value change, e.g. s 0.5 becomes 0.6 and v 0.4 becomes 0.4 ×
            // 1.35 + 0.06 = 0.6; both are clamped to 1.
            Color.RGBToHSV(c, out float h, out float s, out float v);
            return (Color32)Color.HSVToRGB(h, Mathf.Clamp01(s * 1.2f), Mathf.Clamp01(v * 1.35f + 0.06f));
        }

        static Texture2D MakePalette(List<Color32> pal)
        {
            // One texel per distinct colour; width is at least 1.
            Texture2D t = new Texture2D(Mathf.Max(1, pal.Count), 1, TextureFormat.RGBA32, false);
            // Point filtering and clamping keep neighbouring palette cells from blending, so each
            // UV samples exactly its own colour.
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            t.name = "SKM_Palette";
            t.SetPixels32(pal.ToArray());
            t.Apply(false, false);
            return t;
        }

        // ===================== 着色器 =====================

        static Shader _shader;
        static bool _shaderSearched;

        static Shader LitShader()
        {
            // The search runs once per session; a null result is remembered too, so every later
            // call goes straight to the fallbacks.
            if (_shaderSearched) return _shader;
            _shaderSearched = true;
            // Names are tried in preference order, and a shader the platform reports as
            // unsupported is skipped.
            string[] names = { "Universal Render Pipeline/Lit", "Universal Render Pipeline/Simple Lit", "Universal Render Pipeline/Complex Lit", "Universal Render Pipeline/Unlit" };
            foreach (string n in names)
            {
                Shader s = Shader.Find(n);
                if (s != null && s.isSupported) { _shader = s; ShaderName = n; break; }
            }
            // 按名字可能找不到（有的内容包把着色器重命名了），那就从游戏自己的材质里借一个 URP 材质，保证跟其它物件统一渲染链
            if (_shader == null)
            {
                // Otherwise the first loaded material whose shader name starts with a URP Lit or
                // Simple Lit name lends its shader.
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (m == null || m.shader == null) continue;
                    string n = m.shader.name;
                    if (n.StartsWith("Universal Render Pipeline/Lit") || n.StartsWith("Universal Render Pipeline/Simple Lit"))
                    { _shader = m.shader; ShaderName = n + "（从材质 " + m.name + " 借来）"; break; }
                }
            }
            Log.Info(Cat, "怪物/武器使用的着色器: " + ShaderName);
            return _shader;
        }

        /// <summary>
        /// A new material is made on every call, with the palette on both common texture property
        /// names, a white tint so palette colours show unchanged, low smoothness and no metalness.
        /// </summary>
        public static Material MaterialFor(SkmData d)
        {
            Shader sh = LitShader();
            Material m;
            if (sh != null) m = new Material(sh);
            else
            {
                // 真走到这里画面只会全白，先尽量留痕
                m = null;
                // With no lit shader, a copy of any material exposing _BaseMap is used; failing
                // that, the sprite shader.
                foreach (Material any in Resources.FindObjectsOfTypeAll<Material>())
                    if (any != null && any.HasProperty("_BaseMap")) { m = new Material(any); break; }
                if (m == null) m = new Material(Shader.Find("Sprites/Default"));
                Log.Warn(Cat, "没找到通用着色器，用替代材质 " + m.shader.name);
            }
            m.name = "SKM_" + d.name;
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", d.palette);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", d.palette);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.15f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            return m;
        }

        /// <summary>
        /// A new solid-colour material on every call, with no texture assigned, built on the same
        /// shared shader search.
        /// </summary>
        public static Material ColorMat(Color c)
        {
            Shader sh = LitShader();
            Material m = sh != null ? new Material(sh) : new Material(Shader.Find("Sprites/Default"));
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.1f);
            return m;
        }

    }
}
