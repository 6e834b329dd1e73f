/*
 * Stand-in for the game engine's meshes, shaders, materials, renderers, camera, audio holders and
 * particle systems, written for this project. Mesh, material and global shader data are kept so
 * a run can read them back; nothing is drawn or heard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        // Arrays are replaced on every set and copied on every get, so clones may share them.
        Vector3[] _v = new Vector3[0], _n = new Vector3[0];
        Color[] _c = new Color[0];
        Vector2[][] _uv = new Vector2[8][];
        BoneWeight[] _bw = new BoneWeight[0];
        Matrix4x4[] _bind = new Matrix4x4[0];
        List<int[]> _sub = new List<int[]> { new int[0] };
        bool _readable = true;

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public bool isReadable => _readable;
        public int vertexCount => _v.Length;
        /// <summary>
        /// These getters return the data even after UploadMeshData(true) has cleared the readable
        /// flag, unlike Unity, which logs an error and gives no data for a non-readable mesh.
        /// </summary>
        public Vector3[] vertices { get => (Vector3[])_v.Clone(); set => _v = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])_n.Clone(); set => _n = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])(_uv[0] ?? new Vector2[0]).Clone(); set => _uv[0] = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])_c.Clone(); set => _c = (Color[])value.Clone(); }
        public Color32[] colors32 { get => Array.ConvertAll(_c, Texture.To32); set => _c = Array.ConvertAll(value, Texture.From32); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])_bw.Clone(); set => _bw = (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])_bind.Clone(); set => _bind = (Matrix4x4[])value.Clone(); }

        /// <summary>All submeshes' indices in order; setting it leaves a single submesh.</summary>
        public int[] triangles
        {
            get => _sub.SelectMany(t => t).ToArray();
            set { _sub = new List<int[]> { new int[0] }; SetTriangles(value, 0); }
        }
        public int subMeshCount
        {
            get => _sub.Count;
            set
            {
                while (_sub.Count < value) _sub.Add(new int[0]);
                if (_sub.Count > value) _sub.RemoveRange(value, _sub.Count - value);
            }
        }

        public void SetVertices(List<Vector3> v) => _v = v.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => _uv[channel] = uvs.ToArray();
        public void SetColors(List<Color> c) => _c = c.ToArray();
        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t.ToArray(), submesh);
        public void SetTriangles(int[] t, int submesh)
        {
            if (submesh < 0 || submesh >= _sub.Count) throw new IndexOutOfRangeException($"Mesh.SetTriangles: submesh {submesh} of {_sub.Count}");
            if (t.Length % 3 != 0 || t.Any(i => i < 0 || i >= _v.Length))
            {
                Debug.LogError($"Mesh.SetTriangles on {name}: {t.Length} indices do not form triangles of the {_v.Length} vertices");
                return;
            }
            _sub[submesh] = (int[])t.Clone();
            RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => (int[])_sub[submesh].Clone();

        public bool HasVertexAttribute(VertexAttribute a)
        {
            if (a >= VertexAttribute.TexCoord0 && a <= VertexAttribute.TexCoord7) return _uv[a - VertexAttribute.TexCoord0]?.Length > 0;
            switch (a)
            {
                case VertexAttribute.Position: return _v.Length > 0;
                case VertexAttribute.Normal: return _n.Length > 0;
                case VertexAttribute.Color: return _c.Length > 0;
                case VertexAttribute.BlendWeight: case VertexAttribute.BlendIndices: return _bw.Length > 0;
                default: return false;
            }
        }

        /// <summary>Per-vertex sum of the face normals of its triangles, weighted by face area.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_v.Length];
            foreach (int[] t in _sub)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = _v[t[i]], f = Vector3.Cross(_v[t[i + 1]] - a, _v[t[i + 2]] - a);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _n = n;
        }

        public void RecalculateBounds()
        {
            if (_v.Length == 0) { bounds = default; return; }
            Vector3 lo = _v[0], hi = _v[0];
            foreach (Vector3 p in _v) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        /// <summary>
        /// Empty body: tangents are never computed or stored, so HasVertexAttribute(Tangent) stays
        /// false, unlike Unity, which builds tangents from the mesh's normals and UVs.
        /// </summary>
        public void RecalculateTangents() { }
        /// <summary>With true, later reads count as non-readable, as after the engine frees the CPU copy.</summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) _readable = false; }

        internal override Object CloneForInstantiate()
        {
            var m = (Mesh)base.CloneForInstantiate();
            m._uv = (Vector2[][])_uv.Clone();
            m._sub = new List<int[]>(_sub);
            return m;
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> _found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        static readonly Dictionary<int, object> _globals = new Dictionary<int, object>();
        readonly List<(string name, ShaderPropertyType type)> _props = new List<(string, ShaderPropertyType)>();

        Shader(string name)
        {
            this.name = name;
            // Every shader gets this same fixed list of properties whatever its name, unlike
            // Unity, where the properties come from the shader's own source.
            foreach (string p in new[] { "_BaseColor", "_Color", "_EmissionColor" }) _props.Add((p, ShaderPropertyType.Color));
            foreach (string p in new[] { "_BaseMap", "_MainTex" }) _props.Add((p, ShaderPropertyType.Texture));
            foreach (string p in new[] { "_Smoothness", "_Metallic", "_Cutoff", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite" })
                _props.Add((p, ShaderPropertyType.Float));
        }

        /// <summary>Stand-in: every name is found, one shared shader per name, with common lit properties.</summary>
        public static Shader Find(string name)
        {
            // Unlike Unity, where Find gives null for a shader name it cannot find, any non-null
            // name here yields a shader.
            if (name == null) return null;
            if (!_found.TryGetValue(name, out Shader s) || s == null) _found[name] = s = new Shader(name);
            return s;
        }
        /// <summary>
        /// Fixed at true, unlike Unity, which reports false for a shader that cannot run on the
        /// current hardware.
        /// </summary>
        public bool isSupported => true;

        public static int PropertyToID(string name)
        {
            if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1;
            return id;
        }

        public int GetPropertyCount() => _props.Count;
        public string GetPropertyName(int index) => _props[index].name;
        public ShaderPropertyType GetPropertyType(int index) => _props[index].type;
        internal bool Declares(int id) => _props.Any(p => PropertyToID(p.name) == id);
        /// <summary>Stand-in only: declares one more property on this shader.</summary>
        public void AddProperty(string name, ShaderPropertyType type) { if (!_props.Any(p => p.name == name)) _props.Add((name, type)); }

        public static void SetGlobalFloat(int id, float value) => _globals[id] = value;
        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
        public static float GetGlobalFloat(int id) => _globals.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static void SetGlobalTexture(int id, Texture value) => _globals[id] = value;
        public static void SetGlobalTexture(string name, Texture value) => SetGlobalTexture(PropertyToID(name), value);
        public static Texture GetGlobalTexture(int id) => _globals.TryGetValue(id, out object v) ? v as Texture : null;
        public static Texture GetGlobalTexture(string name) => GetGlobalTexture(PropertyToID(name));
    }

    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }

    public class Material : Object
    {
        Dictionary<int, object> _values = new Dictionary<int, object>();
        List<string> _keywords = new List<string>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            _values = new Dictionary<int, object>(source._values);
            _keywords = new List<string>(source._keywords);
        }

        public Shader shader { get; set; }
        /// <summary>The shader's main colour: _BaseColor where declared, else _Color.</summary>
        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }
        string MainColor => shader != null && shader.Declares(Shader.PropertyToID("_BaseColor")) ? "_BaseColor" : "_Color";
        public int renderQueue { get; set; } = 2000;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        /// <summary>True for a property the shader declares or one set on this material.</summary>
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int id) => _values.ContainsKey(id) || (shader != null && shader.Declares(id));

        T Get<T>(int id, T unset) => _values.TryGetValue(id, out object v) && v is T t ? t : unset;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => Get(id, HasProperty(id) ? Color.white : default);
        public void SetColor(string name, Color value) => _values[Shader.PropertyToID(name)] = value;
        public float GetFloat(string name) => Get(Shader.PropertyToID(name), 0f);
        public void SetFloat(string name, float value) => _values[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name), null);
        public void SetTexture(string name, Texture value) => _values[Shader.PropertyToID(name)] = value;

        public string[] shaderKeywords { get => _keywords.ToArray(); set => _keywords = value.Distinct().ToList(); }
        public void EnableKeyword(string keyword) { if (!_keywords.Contains(keyword)) _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        internal override Object CloneForInstantiate()
        {
            var m = (Material)base.CloneForInstantiate();
            m._values = new Dictionary<int, object>(_values);
            m._keywords = new List<string>(_keywords);
            return m;
        }
    }

    // ---- renderers ----
    public class Renderer : Component
    {
        Material[] _mats = new Material[0];
        HashSet<Material> _owned = new HashSet<Material>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>
        /// Fixed at true, unlike Unity, where a renderer counts as visible only while some camera
        /// sees it.
        /// </summary>
        public bool isVisible => true;

        public Material sharedMaterial
        {
            get => _mats.Length > 0 ? _mats[0] : null;
            set { _mats = _mats.Length > 0 ? (Material[])_mats.Clone() : new Material[1]; _mats[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])_mats.Clone(); set => _mats = (Material[])(value ?? new Material[0]).Clone(); }

        /// <summary>This renderer's own copy of its first material, made on first use as the engine does.</summary>
        public Material material { get => Own(0); set => sharedMaterial = value; }
        public Material[] materials
        {
            get { for (int i = 0; i < _mats.Length; i++) Own(i); return sharedMaterials; }
            set => sharedMaterials = value;
        }
        Material Own(int i)
        {
            if (i >= _mats.Length || _mats[i] == null) return null;
            if (!_owned.Contains(_mats[i]))
            {
                _mats[i] = new Material(_mats[i]) { name = _mats[i].name + " (Instance)" };
                _owned.Add(_mats[i]);
            }
            return _mats[i];
        }

        /// <summary>World-space box around what the renderer draws.</summary>
        public Bounds bounds => WorldBounds();
        internal virtual Bounds WorldBounds()
        {
            Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
            return m != null ? ToWorld(m.bounds, transform.localToWorldMatrix) : new Bounds(transform.position, Vector3.zero);
        }
        internal static Bounds ToWorld(Bounds b, Matrix4x4 m)
        {
            Vector3 e = b.extents;
            var r = new Bounds(m.MultiplyPoint3x4(b.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                r.Encapsulate(m.MultiplyPoint3x4(b.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return r;
        }

        internal override Object CloneForInstantiate()
        {
            var r = (Renderer)base.CloneForInstantiate();
            r._owned = new HashSet<Material>();
            return r;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        Bounds? _local;
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Bounds localBounds { get => _local ?? sharedMesh?.bounds ?? default; set => _local = value; }
        internal override Bounds WorldBounds() => ToWorld(localBounds, (rootBone != null ? rootBone : transform).localToWorldMatrix);
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        Mesh _own;
        /// <summary>This filter's own copy of its mesh, made on first use as the engine does.</summary>
        public Mesh mesh
        {
            get
            {
                if (sharedMesh != null && sharedMesh != _own)
                {
                    _own = Object.Instantiate(sharedMesh);
                    _own.name = sharedMesh.name + " Instance";
                    sharedMesh = _own;
                }
                return sharedMesh;
            }
            set => sharedMesh = value;
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        // Kept flat, so Instantiate points the copy's levels at the copy's own renderers.
        Renderer[] _renderers = new Renderer[0];
        int[] _counts = new int[0];
        float[] _heights = new float[0];

        public int lodCount => _counts.Length;
        public LOD[] GetLODs()
        {
            var res = new LOD[_counts.Length];
            for (int i = 0, k = 0; i < res.Length; k += _counts[i], i++)
                res[i] = new LOD(_heights[i], _renderers.Skip(k).Take(_counts[i]).ToArray());
            return res;
        }
        public void SetLODs(LOD[] lods)
        {
            _heights = lods.Select(l => l.screenRelativeTransitionHeight).ToArray();
            _counts = lods.Select(l => l.renderers?.Length ?? 0).ToArray();
            _renderers = lods.SelectMany(l => l.renderers ?? new Renderer[0]).ToArray();
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] _pts = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public int positionCount { get => _pts.Length; set => Array.Resize(ref _pts, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => _pts[index] = position;
        public Vector3 GetPosition(int index) => _pts[index];

        /// <summary>
        /// The box covers only the line's points, with no room for its width, unlike Unity, whose
        /// line bounds also take in the line's thickness.
        /// </summary>
        internal override Bounds WorldBounds()
        {
            if (_pts.Length == 0) return new Bounds(transform.position, Vector3.zero);
            Vector3 P(Vector3 p) => useWorldSpace ? p : transform.TransformPoint(p);
            var b = new Bounds(P(_pts[0]), Vector3.zero);
            foreach (Vector3 p in _pts) b.Encapsulate(P(p));
            return b;
        }
        internal override Object CloneForInstantiate()
        {
            var l = (LineRenderer)base.CloneForInstantiate();
            l._pts = (Vector3[])_pts.Clone();
            return l;
        }
    }

    public class Camera : Behaviour
    {
        static readonly List<Camera> _all = new List<Camera>();

        public Camera() { _all.Add(this); }

        /// <summary>The first live, enabled camera whose object is tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                _all.RemoveAll(c => c == null);
                return _all.FirstOrDefault(c => c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera");
            }
        }

        internal override Object CloneForInstantiate()
        {
            var c = base.CloneForInstantiate();
            _all.Add((Camera)c);
            return c;
        }
    }

    // ---- audio ----
    public sealed class AudioClip : Object
    {
        public float length { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, length = frequency > 0 ? (float)lengthSamples / frequency : 0f };
    }

    public class AudioSource : Behaviour
    {
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        /// <summary>Stand-in only: every PlayOneShot call, in order.</summary>
        public List<(AudioClip clip, float volume)> oneShots = new List<(AudioClip, float)>();
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { if (clip != null) oneShots.Add((clip, volumeScale)); }
        internal override void ResetRuntimeState() => oneShots = new List<(AudioClip, float)>();
    }

    // ---- particles: plain holders whose settings read back ----
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box, Circle }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; set; } = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }
    public class AnimationCurve
    {
        float _t0, _v0, _t1, _v1;
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve { _t0 = timeStart, _v0 = valueStart, _t1 = timeEnd, _v1 = valueEnd };
        public float Evaluate(float time) => Mathf.Lerp(_v0, _v1, Mathf.InverseLerp(_t0, _t1, time));
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        Dictionary<string, object> _settings = new Dictionary<string, object>();
        List<EmitParams> _particles = new List<EmitParams>();
        bool _playing;

        // Module properties store under "module.property"; unset ones read as the engine's defaults.
        internal T Get<T>(string module, T unset, [CallerMemberName] string prop = null)
            => _settings.TryGetValue(module + "." + prop, out object v) ? (T)v : unset;
        internal void Set<T>(string module, T value, [CallerMemberName] string prop = null) => _settings[module + "." + prop] = value;

        // The engine adds the renderer together with the system; here it comes on first use.
        ParticleSystem Ready()
        {
            if (gameObject != null && GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            return this;
        }

        public MainModule main => new MainModule(Ready());
        public EmissionModule emission => new EmissionModule(Ready());
        public ShapeModule shape => new ShapeModule(Ready());
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(Ready());
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(Ready());
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(Ready());
        public NoiseModule noise => new NoiseModule(Ready());

        public bool isPlaying => _playing;
        public int particleCount => _particles.Count;
        /// <summary>Stand-in only: the particles emitted and not cleared, in order.</summary>
        public IReadOnlyList<EmitParams> particles => _particles;

        /// <summary>
        /// withChildren is ignored, so child particle systems are not started, unlike Unity, which
        /// by default plays the children too.
        /// </summary>
        public void Play(bool withChildren = true) { Ready(); _playing = true; }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            Ready();
            _playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) Clear();
        }
        public void Clear(bool withChildren = true) => _particles.Clear();
        /// <summary>
        /// Each particle starts at the object's position with the largest start size, lifetime and
        /// colour. Unity instead places particles by the shape module and picks values between the
        /// min and max.
        /// </summary>
        public void Emit(int count) => Emit(new EmitParams { position = transform.position, startSize = main.startSize.constantMax, startLifetime = main.startLifetime.constantMax, startColor = main.startColor.colorMax }, count);
        public void Emit(EmitParams emitParams, int count)
        {
            Ready();
            // Particles are stored copies and are never simulated, so they neither move nor
            // expire. particleCount falls only through Clear, whereas in Unity particles die after
            // their lifetime.
            for (int i = 0; i < count && _particles.Count < main.maxParticles; i++) _particles.Add(emitParams);
        }

        internal override Object CloneForInstantiate()
        {
            var p = (ParticleSystem)base.CloneForInstantiate();
            p._settings = new Dictionary<string, object>(_settings);
            p._particles = new List<EmitParams>();
            return p;
        }

        public struct EmitParams
        {
            public Vector3 position, velocity;
            public float startSize, startLifetime, rotation;
            public Color startColor;
            public bool applyShapeToPosition;
        }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this(0f, 0f) { curveMultiplier = multiplier; this.curve = curve; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color color) : this(color, color) { }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) : this(Color.white, Color.white) { this.gradient = gradient; }
            public Color color { get => colorMax; set => colorMin = colorMax = value; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            readonly ParticleSystem _s;
            internal MainModule(ParticleSystem s) { _s = s; }
            const string M = "main";
            public bool loop { get => _s.Get(M, true); set => _s.Set(M, value); }
            public bool playOnAwake { get => _s.Get(M, true); set => _s.Set(M, value); }
            public bool prewarm { get => _s.Get(M, false); set => _s.Set(M, value); }
            public float duration { get => _s.Get(M, 5f); set => _s.Set(M, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => _s.Get(M, ParticleSystemSimulationSpace.Local); set => _s.Set(M, value); }
            public ParticleSystemScalingMode scalingMode { get => _s.Get(M, ParticleSystemScalingMode.Local); set => _s.Set(M, value); }
            public MinMaxCurve startLifetime { get => _s.Get(M, new MinMaxCurve(5f)); set => _s.Set(M, value); }
            public MinMaxCurve startSpeed { get => _s.Get(M, new MinMaxCurve(5f)); set => _s.Set(M, value); }
            public MinMaxCurve startSize { get => _s.Get(M, new MinMaxCurve(1f)); set => _s.Set(M, value); }
            public MinMaxGradient startColor { get => _s.Get(M, new MinMaxGradient(Color.white)); set => _s.Set(M, value); }
            public MinMaxCurve gravityModifier { get => _s.Get(M, new MinMaxCurve(0f)); set => _s.Set(M, value); }
            public int maxParticles { get => _s.Get(M, 1000); set => _s.Set(M, value); }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem _s;
            internal EmissionModule(ParticleSystem s) { _s = s; }
            const string M = "emission";
            public bool enabled { get => _s.Get(M, true); set => _s.Set(M, value); }
            public MinMaxCurve rateOverTime { get => _s.Get(M, new MinMaxCurve(10f)); set => _s.Set(M, value); }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem _s;
            internal ShapeModule(ParticleSystem s) { _s = s; }
            const string M = "shape";
            public bool enabled { get => _s.Get(M, true); set => _s.Set(M, value); }
            public ParticleSystemShapeType shapeType { get => _s.Get(M, ParticleSystemShapeType.Cone); set => _s.Set(M, value); }
            public float angle { get => _s.Get(M, 25f); set => _s.Set(M, value); }
            public float radius { get => _s.Get(M, 1f); set => _s.Set(M, value); }
            public Vector3 position { get => _s.Get(M, Vector3.zero); set => _s.Set(M, value); }
            public Vector3 rotation { get => _s.Get(M, Vector3.zero); set => _s.Set(M, value); }
            public Vector3 scale { get => _s.Get(M, Vector3.one); set => _s.Set(M, value); }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem _s;
            internal VelocityOverLifetimeModule(ParticleSystem s) { _s = s; }
            const string M = "velocityOverLifetime";
            public bool enabled { get => _s.Get(M, false); set => _s.Set(M, value); }
            public ParticleSystemSimulationSpace space { get => _s.Get(M, ParticleSystemSimulationSpace.Local); set => _s.Set(M, value); }
            public MinMaxCurve x { get => _s.Get(M, new MinMaxCurve(0f)); set => _s.Set(M, value); }
            public MinMaxCurve y { get => _s.Get(M, new MinMaxCurve(0f)); set => _s.Set(M, value); }
            public MinMaxCurve z { get => _s.Get(M, new MinMaxCurve(0f)); set => _s.Set(M, value); }
            public MinMaxCurve orbitalY { get => _s.Get(M, new MinMaxCurve(0f)); set => _s.Set(M, value); }
            public MinMaxCurve radial { get => _s.Get(M, new MinMaxCurve(0f)); set => _s.Set(M, value); }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem _s;
            internal ColorOverLifetimeModule(ParticleSystem s) { _s = s; }
            const string M = "colorOverLifetime";
            public bool enabled { get => _s.Get(M, false); set => _s.Set(M, value); }
            public MinMaxGradient color { get => _s.Get(M, new MinMaxGradient(Color.white)); set => _s.Set(M, value); }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem _s;
            internal SizeOverLifetimeModule(ParticleSystem s) { _s = s; }
            const string M = "sizeOverLifetime";
            public bool enabled { get => _s.Get(M, false); set => _s.Set(M, value); }
            public MinMaxCurve size { get => _s.Get(M, new MinMaxCurve(1f)); set => _s.Set(M, value); }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem _s;
            internal NoiseModule(ParticleSystem s) { _s = s; }
            const string M = "noise";
            public bool enabled { get => _s.Get(M, false); set => _s.Set(M, value); }
            public MinMaxCurve strength { get => _s.Get(M, new MinMaxCurve(1f)); set => _s.Set(M, value); }
            public float frequency { get => _s.Get(M, 0.5f); set => _s.Set(M, value); }
            public MinMaxCurve scrollSpeed { get => _s.Get(M, new MinMaxCurve(0f)); set => _s.Set(M, value); }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        /// <summary>
        /// A zero-size box at the object's position, unlike Unity, whose particle renderer bounds
        /// enclose the live particles.
        /// </summary>
        internal override Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
    }
}

namespace UnityEngine
{
    /// <summary>
    /// No members at all, unlike Unity's Animator: it can only be added, found and enabled, and
    /// plays nothing.
    /// </summary>
    public class Animator : Behaviour { }
}
