/*
 * Stand-in for the game engine's object model, written for this project: objects, game objects,
 * components and transforms with real hierarchy maths, behaviour messages and coroutines driven by
 * a frame loop (EngineLoop) that the host steps with simulated time, Instantiate as a deep copy
 * with references inside the copy remapped, deferred Destroy, find-by-type, scenes, layers, Time,
 * Application and Debug. It is not the engine: nothing is rendered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum Space { World, Self }
    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    /// <summary>
    /// RequireComponent keeps nothing in this stub, so AddComponent never adds the required
    /// components. Unity adds any that are missing when the component is added.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public RequireComponent(Type t) { } }

    public class Object
    {
        static int _nextId;
        internal static readonly List<Object> All = new List<Object>();
        int _id;
        internal bool destroyed;
        string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        public Object() { _id = ++_nextId; All.Add(this); }

        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object o) => ReferenceEquals(this, o) || (o == null && destroyed);
        public override int GetHashCode() => _id;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        /// <summary>Copy used by Instantiate for assets; types owning mutable arrays override it.</summary>
        internal virtual Object CloneForInstantiate() => (Object)MemberwiseClone();
        internal void Register() { _id = ++_nextId; destroyed = false; All.Add(this); }

        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            EngineLoop.DestroyLater(obj, Time.time + t);
        }
        /// <summary>
        /// allowAssets is ignored here, so any object, a prefab or an asset included, is destroyed
        /// at once. Unity refuses to destroy an asset unless allowAssets is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowAssets = false) => EngineLoop.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.MoveToScene(SceneManager.DontDestroyScene);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var go = Clone(original, out Object result);
            if (go != null && parent != null) go.transform.SetParent(parent, worldPositionStays);
            go?.Activate();
            return (T)result;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var go = Clone(original, out Object result);
            if (go != null)
            {
                if (parent != null) go.transform.SetParent(parent, false);
                go.transform.SetPositionAndRotation(position, rotation);
                go.Activate();
            }
            return (T)result;
        }
        public static Object Instantiate(Object original)
        {
            var go = Clone(original, out Object result);
            go?.Activate();
            return result;
        }

        static GameObject Clone(Object original, out Object result)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                result = original.CloneForInstantiate();
                result.Register();
                result.name = original.name + "(Clone)";
                return null;
            }
            var map = new Dictionary<Object, Object>();
            GameObject copy = src.CopyTree(null, map);
            copy.name = src.name + "(Clone)";
            foreach (var kv in map)
                if (kv.Value is Component c && !(c is Transform)) Remap(c, map);
            result = map[original];
            return copy;
        }

        // Points every reference into the copied tree (fields, arrays and lists) at the copy.
        static void Remap(object target, Dictionary<Object, Object> map)
        {
            for (Type t = target.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(target);
                    if (v == null) continue;
                    if (v is Object o) { if (map.TryGetValue(o, out var n)) f.SetValue(target, n); }
                    else if (v is Array arr && !f.FieldType.GetElementType().IsValueType)
                    {
                        var na = (Array)arr.Clone();
                        for (int i = 0; i < na.Length; i++)
                            if (na.GetValue(i) is Object e && map.TryGetValue(e, out var ne)) na.SetValue(ne, i);
                        f.SetValue(target, na);
                    }
                    else if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var nl = (IList)Activator.CreateInstance(v.GetType());
                        foreach (object e in list) nl.Add(e is Object eo && map.TryGetValue(eo, out var ne) ? ne : e);
                        f.SetValue(target, nl);
                    }
                }
            }
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
        {
            var res = new List<T>();
            foreach (GameObject go in GameObject.Live())
            {
                if (!go.scene.isLoaded) continue;
                if (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                if (go is T tg) res.Add(tg);
                foreach (Component c in go.components)
                    if (c is T tc && (inactive == FindObjectsInactive.Include || !(c is Behaviour b) || b.enabled)) res.Add(tc);
            }
            return res.ToArray();
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
    }

    public static class Resources
    {
        /// <summary>Every live object of the type: scene objects, prefabs and assets alike.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var res = new List<T>();
            foreach (Object o in Object.All.ToArray())
                if (!o.destroyed && o is T t) res.Add(t);
            return res.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Builds the object with new T() and sends it no messages. Unity's CreateInstance also
        /// calls Awake and OnEnable on the new ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool _activeSelf = true;
        internal Scene _scene;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (Type t in components) AddComponent(t);
        }
        GameObject(string name, bool _)
        {
            this.name = name;
            _scene = SceneManager.GetActiveScene();
            components.Add(new Transform { go = this });
            live.Add(this);
        }

        internal static readonly List<GameObject> live = new List<GameObject>();
        internal static GameObject[] Live() => live.ToArray();

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public Scene scene => transform.parent != null ? transform.root.gameObject._scene : _scene;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool Runs => activeInHierarchy && scene.isLoaded;

        internal void MoveToScene(Scene s) { _scene = s; }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = Runs;
            _activeSelf = value;
            if (was && !Runs) EngineLoop.Deactivated(this);
            else if (!was && Runs) EngineLoop.Activated(this);
        }
        internal void Activate() { if (Runs) EngineLoop.Activated(this); }

        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.go = this;
            components.Add(c);
            if (Runs) EngineLoop.Added(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t)
        {
            foreach (Component c in components) if (!c.destroyed && t.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type t, bool includeInactive = false) => GetComponentsInChildren<Component>(includeInactive).FirstOrDefault(t.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var res = new List<T>();
            Collect(transform, includeInactive, res);
            return res.ToArray();
        }
        static void Collect<T>(Transform t, bool inactive, List<T> res)
        {
            if (!inactive && !t.gameObject.activeInHierarchy) return;
            res.AddRange(t.gameObject.components.Where(c => !c.destroyed).OfType<T>());
            foreach (Transform ch in t.children.ToArray()) Collect(ch, inactive, res);
        }
        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var res = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    res.AddRange(t.gameObject.components.Where(c => !c.destroyed).OfType<T>());
            return res.ToArray();
        }

        /// <summary>
        /// Matches the whole name only, so a name containing '/' is never read as a path. Unity's
        /// Find walks the hierarchy when the name contains '/'.
        /// </summary>
        public static GameObject Find(string name) => Live().FirstOrDefault(g => g.name == name && g.activeInHierarchy && g.scene.isLoaded);

        static Material _defaultMaterial;
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Primitives.Get(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = _defaultMaterial ??= new Material(Shader.Find("Standard")) { name = "Default-Material" };
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                // Cylinder falls to this branch and gets a MeshCollider here, whereas Unity gives
                // its cylinder primitive a CapsuleCollider. Plane and Quad get a MeshCollider in
                // both.
                default: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; break;
            }
            return go;
        }

        // Copies this object and its children; map collects every original and its copy.
        internal GameObject CopyTree(Transform parent, Dictionary<Object, Object> map)
        {
            var g = new GameObject(name, true) { layer = layer, tag = tag, hideFlags = hideFlags, _activeSelf = _activeSelf };
            if (parent == null) g._scene = SceneManager.GetActiveScene();
            map[this] = g;
            Transform st = transform, gt = g.transform;
            gt.localPosition = st.localPosition; gt.localRotation = st.localRotation; gt.localScale = st.localScale;
            if (parent != null) { gt.parentT = parent; parent.children.Add(gt); }
            map[st] = gt;
            foreach (Component c in components)
            {
                if (c is Transform || c.destroyed) continue;
                // MemberwiseClone copies every field, private and unserialized ones included. The
                // copy also shares every other reference the original holds, apart from the arrays
                // and lists that Remap rebuilds. Unity's Instantiate copies only serialized fields
                // and makes fresh copies of serializable classes.
                var nc = (Component)c.CloneForInstantiate();
                nc.Register();
                nc.go = g;
                nc.ResetRuntimeState();
                g.components.Add(nc);
                map[c] = nc;
            }
            foreach (Transform ch in st.children.ToArray()) ch.gameObject.CopyTree(gt, map);
            return g;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public string tag { get => go.tag; set => go.tag = value; }
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        internal virtual void ResetRuntimeState() { }
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type t) => go.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => go.TryGetComponent(out c);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t, bool includeInactive = false) => go.GetComponentInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);
        public bool CompareTag(string t) => go.CompareTag(t);
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && go != null && go.Runs && mb.awoken) EngineLoop.Send(mb, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal override void ResetRuntimeState() { awoken = false; started = false; }

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartRoutine(this, routine);
        public void StopCoroutine(Coroutine c) { if (c != null) c.done = true; }
        public void StopAllCoroutines() => EngineLoop.StopRoutines(this);
        /// <summary>
        /// The delayed call runs as a coroutine here, so StopAllCoroutines cancels it. In Unity,
        /// Invoke is kept apart from coroutines, and StopAllCoroutines leaves it pending.
        /// </summary>
        public void Invoke(string method, float delay) => StartCoroutine(InvokeLater(method, delay));
        IEnumerator InvokeLater(string method, float delay)
        {
            yield return new WaitForSeconds(delay);
            EngineLoop.Send(this, method);
        }
        public static void print(object m) => Debug.Log(m);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 _lp, _ls = Vector3.one;
        Quaternion _lr = Quaternion.identity;

        public Vector3 localPosition { get => _lp; set { _lp = value; Dirty(); } }
        public Quaternion localRotation { get => _lr; set { _lr = value; Dirty(); } }
        public Vector3 localScale { get => _ls; set { _ls = value; Dirty(); } }
        public Vector3 localEulerAngles { get => _lr.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        // The world matrix is kept until this transform or one above it changes. A clean
        // transform has clean ancestors, so a dirty one has only dirty descendants.
        Matrix4x4 _l2w, _w2l;
        bool _dirty = true, _dirtyInverse = true;
        void Dirty()
        {
            if (_dirty) return;
            _dirty = _dirtyInverse = true;
            foreach (Transform c in children) c.Dirty();
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                if (_dirty)
                {
                    var m = Matrix4x4.TRS(_lp, _lr, _ls);
                    _l2w = parentT != null ? parentT.localToWorldMatrix * m : m;
                    _dirty = false;
                }
                return _l2w;
            }
        }
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                if (_dirty || _dirtyInverse) { _w2l = localToWorldMatrix.inverse; _dirtyInverse = false; }
                return _w2l;
            }
        }

        public Vector3 position
        {
            get => parentT != null ? parentT.TransformPoint(_lp) : _lp;
            set => localPosition = parentT != null ? parentT.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentT != null ? parentT.rotation * _lr : _lr;
            set => localRotation = parentT != null ? Quaternion.Inverse(parentT.rotation) * value : value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentT != null ? Vector3.Scale(parentT.lossyScale, _ls) : _ls;

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        /// <summary>
        /// Root objects have no order here: a root's index reads as 0, and SetSiblingIndex does
        /// nothing to it. Unity keeps, and lets code change, the order of a scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentT != null ? parentT.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int i) { if (parentT == null) return; parentT.children.Remove(this); parentT.children.Insert(Math.Min(i, parentT.children.Count), this); }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            bool was = go.Runs;
            Scene sc = go.scene;
            if (parentT != null) parentT.children.Remove(this);
            parentT = p;
            _dirty = false; Dirty();
            if (p == null) go._scene = sc;
            if (p != null) p.children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            if (was && !go.Runs) EngineLoop.Deactivated(go);
            else if (!was && go.Runs) EngineLoop.Activated(go);
        }
        static float Div(float a, float b) => b == 0f ? a : a / b;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public void Translate(Vector3 d, Space space = Space.Self) => position += space == Space.World ? d : TransformDirection(d);
        public void Rotate(Vector3 euler, Space space = Space.Self) => Rotate(Quaternion.Euler(euler), space);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle, Space space = Space.Self) => Rotate(Quaternion.AngleAxis(angle, axis), space);
        void Rotate(Quaternion q, Space space)
        {
            if (space == Space.Self) localRotation = _lr * q;
            else rotation = q * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);
        public void LookAt(Vector3 target, Vector3 up) { Vector3 d = target - position; if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, up); }
        public void LookAt(Transform target) => LookAt(target.position);

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentT) if (t == p) return true;
            return false;
        }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => !c.destroyed && c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public void DetachChildren() { foreach (Transform c in children.ToArray()) c.SetParent(null); }
    }

    // ---- scenes ----
    public struct Scene
    {
        internal int handle;
        internal string _name;
        public string name => _name;
        /// <summary>
        /// The index is the scene handle minus one, so it follows the order in which scenes were
        /// made in this process, and the DontDestroyOnLoad scene reads 1. Unity takes the index
        /// from the build settings and gives -1 to scenes outside them.
        /// </summary>
        public int buildIndex => handle - 1;
        public bool isLoaded => handle != 0 && SceneManager.loaded.Contains(handle);
        public bool IsValid() => handle != 0;
        public GameObject[] GetRootGameObjects()
        {
            int h = handle;
            return GameObject.Live().Where(g => g.transform.parent == null && g._scene.handle == h).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public enum LoadSceneMode { Single, Additive }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        static int _next = 1;
        static UnityEngine.Scene _active = New("Init");
        internal static readonly HashSet<int> loaded = new HashSet<int> { 1, 2 };
        internal static readonly UnityEngine.Scene DontDestroyScene = New("DontDestroyOnLoad");
        public static event Action<UnityEngine.Scene, UnityEngine.LoadSceneMode> sceneLoaded;

        static UnityEngine.Scene New(string name) => new UnityEngine.Scene { handle = _next++, _name = name };
        public static UnityEngine.Scene GetActiveScene() => _active;

        /// <summary>Unloads the active scene's objects and makes a new, empty active scene.</summary>
        public static void LoadScene(string name)
        {
            // Finishes inside the call: the old scene's roots are destroyed and sceneLoaded is
            // raised before it returns. Unity's LoadScene completes in the next frame.
            foreach (var g in _active.GetRootGameObjects()) UnityEngine.Object.Destroy(g);
            UnityEngine.EngineLoop.FlushDestroys();
            loaded.Remove(_active.handle);
            _active = New(name);
            loaded.Add(_active.handle);
            sceneLoaded?.Invoke(_active, UnityEngine.LoadSceneMode.Single);
        }

        /// <summary>Stand-in only: turns an object into a prefab, outside every scene.</summary>
        public static void MakePrefab(UnityEngine.GameObject go) => go.MoveToScene(default);
    }
}

namespace UnityEngine
{


    // ---- time, coroutines and the frame loop ----
    public static class Time
    {
        public static float time { get; internal set; }
        public static double timeAsDouble { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 30f;
        public static float unscaledDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float unscaledTime => time;
        /// <summary>
        /// Real-time readings follow simulated time, not the wall clock, so WaitForSecondsRealtime
        /// counts the seconds that Step adds, just as WaitForSeconds does.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static double realtimeSinceStartupAsDouble => time;
        /// <summary>
        /// timeScale is stored but never read: Step advances time and deltaTime by the full dt, and
        /// fixed steps keep their rate. In Unity, timeScale scales time, deltaTime and how often
        /// fixed steps run.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }
    public class WaitForSeconds : YieldInstruction
    {
        internal float seconds;
        public WaitForSeconds(float s) { seconds = s; }
    }
    public class WaitForEndOfFrame : YieldInstruction { }
    public class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float _until;
        public WaitForSecondsRealtime(float s) { _until = Time.realtimeSinceStartup + s; }
        public override bool keepWaiting => Time.realtimeSinceStartup < _until;
    }
    public class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> _p;
        public WaitUntil(Func<bool> p) { _p = p; }
        public override bool keepWaiting => !_p();
    }
    public class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> _p;
        public WaitWhile(Func<bool> p) { _p = p; }
        public override bool keepWaiting => _p();
    }
    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal Func<bool> wait;
        internal bool done;
        /// <summary>Waiting for the next physics step, which resumes it (WaitForFixedUpdate).</summary>
        internal bool onFixed;
    }

    /// <summary>
    /// Stand-in only: the host's frame loop. Step advances simulated time by one frame and runs
    /// Start, FixedUpdate (with the physics step), Update, coroutines, LateUpdate and OnGUI, then
    /// the destroys that fell due.
    /// </summary>
    public static class EngineLoop
    {
        static readonly List<Coroutine> _routines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> _destroys = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs frames of dt seconds until the given simulated seconds have passed.</summary>
        public static void Run(float seconds, float dt = 1f / 30f)
        {
            float end = Time.time + seconds - dt * 0.5f;
            while (Time.time < end) Step(dt);
        }

        public static void Step(float dt = 1f / 30f)
        {
            Time.deltaTime = dt;
            Time.timeAsDouble += dt;
            Time.time = (float)Time.timeAsDouble;
            Time.frameCount++;
            foreach (var mb in Behaviours()) if (!mb.started && mb.enabled) { mb.started = true; Send(mb, "Start"); }
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1e-5f)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                float keep = Time.deltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                foreach (var mb in Behaviours()) if (mb.enabled) Send(mb, "FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
                foreach (var c in _routines.ToArray()) if (!c.done && c.onFixed && !c.wait()) Advance(c);
                Time.deltaTime = keep;
            }
            foreach (var mb in Behaviours()) if (mb.enabled && mb.started) Send(mb, "Update");
            foreach (var c in _routines.ToArray()) if (!c.done && (c.wait == null || !c.wait())) Advance(c);
            _routines.RemoveAll(c => c.done);
            foreach (var mb in Behaviours()) if (mb.enabled && mb.started) Send(mb, "LateUpdate");
            GUI.BeginFrame();
            // OnGUI is sent once per frame here. Unity calls it several times per frame, once for
            // each GUI event, such as Layout and Repaint.
            foreach (var mb in Behaviours()) if (mb.enabled) Send(mb, "OnGUI");
            Input.EndFrame();
            FlushDestroys();
        }

        /// <summary>Destroys every object and clears time, so the next run starts from nothing.</summary>
        public static void Reset()
        {
            foreach (var g in GameObject.Live().Where(g => g.transform.parent == null).ToArray()) DestroyNow(g);
            Object.All.Clear();
            GameObject.live.Clear(); _awake.Clear();
            _routines.Clear(); _destroys.Clear();
            Time.time = 0f; Time.timeAsDouble = 0; Time.fixedTime = 0f; Time.frameCount = 0;
        }

        static readonly List<MonoBehaviour> _awake = new List<MonoBehaviour>();
        static List<MonoBehaviour> Behaviours()
        {
            var res = new List<MonoBehaviour>(_awake.Count);
            foreach (MonoBehaviour mb in _awake) if (!mb.destroyed && mb.go.Runs) res.Add(mb);
            return res;
        }

        internal static object Send(MonoBehaviour mb, string message)
        {
            if (mb.destroyed || mb.go == null) return null;
            var key = (mb.GetType(), message);
            if (!_methods.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = mb.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _methods[key] = m;
            }
            if (m == null) return null;
            object r;
            try { r = m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
            if (r is IEnumerator ie) mb.StartCoroutine(ie);
            return r;
        }

        internal static void Added(Component c)
        {
            if (c is MonoBehaviour mb) Wake(mb);
        }
        static void Wake(MonoBehaviour mb)
        {
            if (!mb.awoken) { mb.awoken = true; _awake.Add(mb); Send(mb, "Awake"); }
            if (mb.enabled && !mb.destroyed && mb.go.Runs) Send(mb, "OnEnable");
        }
        internal static void Activated(GameObject g)
        {
            foreach (Component c in g.GetComponentsInChildren<Component>(false)) if (c is MonoBehaviour mb) Wake(mb);
        }
        internal static void Deactivated(GameObject g)
        {
            foreach (Component c in g.GetComponentsInChildren<Component>(true))
                if (c is MonoBehaviour mb && mb.awoken)
                {
                    StopRoutines(mb);
                    if (mb.enabled) Send(mb, "OnDisable");
                }
        }

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner };
            if (routine == null) { c.done = true; return c; }
            c.stack.Push(routine);
            _routines.Add(c);
            Advance(c);
            return c;
        }
        internal static void StopRoutines(MonoBehaviour mb) { foreach (var c in _routines) if (c.owner == mb) c.done = true; }

        // Runs the coroutine up to its next wait.
        static void Advance(Coroutine c)
        {
            c.wait = null;
            c.onFixed = false;
            while (!c.done)
            {
                if (c.owner.destroyed || !c.owner.go.Runs) { c.done = true; return; }
                if (c.stack.Count == 0) { c.done = true; return; }
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.done = true; return; }
                if (!more) { c.stack.Pop(); continue; }
                object y = top.Current;
                switch (y)
                {
                    // WaitForEndOfFrame resumes like yield null, in the next frame's coroutine
                    // pass after Update. Unity resumes it at the end of the same frame, after
                    // rendering.
                    case null: case WaitForEndOfFrame _:
                        c.wait = NextFrame(); return;
                    case WaitForFixedUpdate _:
                        float step = Time.fixedTime; c.onFixed = true; c.wait = () => Time.fixedTime == step; return;
                    case WaitForSeconds w:
                        float until = Time.time + w.seconds; c.wait = () => Time.time < until - 1e-5f; return;
                    case Coroutine other:
                        c.wait = () => !other.done; return;
                    case AsyncOperation op:
                        c.wait = () => !op.isDone; return;
                    case CustomYieldInstruction cy:
                        if (cy.keepWaiting) { c.wait = () => cy.keepWaiting; return; }
                        continue;
                    case IEnumerator nested:
                        c.stack.Push(nested); continue;
                    default:
                        c.wait = NextFrame(); return;
                }
            }
        }
        static Func<bool> NextFrame() { int f = Time.frameCount; return () => Time.frameCount == f; }

        internal static void DestroyLater(Object o, float at) => _destroys.Add((o, at));
        internal static void FlushDestroys()
        {
            var due = _destroys.Where(d => d.at <= Time.time + 1e-5f).ToList();
            _destroys.RemoveAll(d => d.at <= Time.time + 1e-5f);
            foreach (var d in due) DestroyNow(d.obj);
        }
        internal static void DestroyNow(Object o)
        {
            if (ReferenceEquals(o, null) || o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (Transform ch in g.transform.children.ToArray()) DestroyNow(ch.gameObject);
                bool runs = g.Runs;
                foreach (Component c in g.components.ToArray()) Kill(c, runs);
                g.transform.parentT?.children.Remove(g.transform);
                g.destroyed = true;
                GameObject.live.Remove(g);
            }
            else if (o is Transform t) DestroyNow(t.gameObject);
            else if (o is Component c) { Kill(c, c.go != null && c.go.Runs); c.go?.components.Remove(c); }
            else o.destroyed = true;
        }
        static void Kill(Component c, bool runs)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb && mb.awoken)
            {
                StopRoutines(mb);
                if (runs && mb.enabled) Send(mb, "OnDisable");
                Send(mb, "OnDestroy");
                _awake.Remove(mb);
            }
            c.destroyed = true;
        }
    }

    public static class Application
    {
        /// <summary>
        /// These values are fixed: the engine version, the platform (always the Linux player), the
        /// application version, and a persistentDataPath that is the system temporary folder rather
        /// than a per-product folder as in Unity.
        /// </summary>
        public static string unityVersion => "6000.0-standin";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isPlaying => true;
        public static string version => "1.0";
        public static string persistentDataPath => System.IO.Path.GetTempPath();
        /// <summary>Stand-in only: every URL the program asked to open, in order.</summary>
        public static readonly List<string> OpenedUrls = new List<string>();
        /// <summary>
        /// Only records the URL; nothing is opened, unlike Unity, which opens it in the browser.
        /// </summary>
        public static void OpenURL(string url) => OpenedUrls.Add(url);
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine("Warning: " + m);
        public static void LogError(object m) => Console.Error.WriteLine("Error: " + m);
        public static void LogException(Exception e) => Console.Error.WriteLine("Exception: " + e);
        public static void DrawLine(Vector3 a, Vector3 b, Color c = default, float d = 0f) { }
        public static void DrawRay(Vector3 a, Vector3 b, Color c = default, float d = 0f) { }
    }

    public struct LayerMask
    {
        static readonly string[] _names = new string[32];
        static LayerMask() { _names[0] = "Default"; _names[1] = "TransparentFX"; _names[2] = "Ignore Raycast"; _names[4] = "Water"; _names[5] = "UI"; }
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string n) => Array.IndexOf(_names, n);
        public static string LayerToName(int l) => l >= 0 && l < 32 ? _names[l] ?? "" : "";
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | (1 << l));
        /// <summary>Stand-in only: names a layer, as the game's project settings do.</summary>
        public static void SetName(int layer, string name) => _names[layer] = name;
    }
}
