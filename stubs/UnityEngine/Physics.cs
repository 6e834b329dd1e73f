/*
 * Stand-in for the game engine's physics (colliders, rigidbodies, queries), written for this
 * project. Box, sphere, capsule and mesh colliders answer rays and overlap tests with their exact
 * shapes under the transform's position, rotation and scale. Physics runs the scene queries over
 * every enabled collider on an active object in a loaded scene, and Simulate moves free
 * rigidbodies by gravity and forces, stopping each on the first collider in its way and sending
 * OnCollisionEnter. There is no friction, bounce, spin from contacts or pushing between bodies.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Each scene query first refreshes a static list of colliders and rigidbodies from Object.All,
    /// reading only objects added since the last look. It then drops any collider whose state,
    /// layer or trigger flag rules it out, checks the collider's cached world box against the
    /// query, and only then tests its exact shape. Each collider keeps its world frame and box
    /// until a transform in its parent chain or one of its shape fields changes. Simulate steps
    /// every live body and collects the contacts that its sweeps report. For each pair that was not
    /// touching in the previous step, it sends OnCollisionEnter to both sides, finding the handler
    /// by reflection and caching it per type.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform
        {
            get
            {
                Rigidbody rb = rigidbody;
                return rb != null ? rb.transform : collider != null ? collider.transform : null;
            }
        }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    /// <summary>What OnCollisionEnter receives: the other collider and body, seen from the receiver.</summary>
    public class Collision
    {
        internal Collider other;
        internal Rigidbody otherBody;
        internal Vector3 relative;
        internal ContactPoint[] points = new ContactPoint[0];

        public Collider collider => other;
        public Rigidbody rigidbody => otherBody;
        public GameObject gameObject => other != null ? other.gameObject : otherBody != null ? otherBody.gameObject : null;
        public Transform transform => otherBody != null ? otherBody.transform : other != null ? other.transform : null;
        /// <summary>The receiver's velocity minus the other's.</summary>
        public Vector3 relativeVelocity => relative;
        public int contactCount => points.Length;
        public ContactPoint GetContact(int index) => points[index];
    }

    public class Collider : Component
    {
        internal bool fitted;
        internal int version;   // bumped whenever a shape field changes
        // The transform chain as last seen, so the frame and world box are reused while nothing moved.
        Transform[] _chain;
        Vector3[] _pos, _scale;
        Quaternion[] _rot;
        int _seenVersion;
        Frame _frame;
        Vector3 _lo, _hi;

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The nearest rigidbody on this object or a parent.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody rb = t.gameObject.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        /// <summary>World axis-aligned box around the shape.</summary>
        public Bounds bounds
        {
            get
            {
                Aabb(out Vector3 lo, out Vector3 hi);
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }

        /// <summary>The point of the shape nearest to position; position itself when inside.</summary>
        public Vector3 ClosestPoint(Vector3 position) => Closest(position);

        /// <summary>Casts against this collider alone, whatever its layer or trigger flag.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (destroyed || !enabled || go == null || !go.activeInHierarchy || !go.scene.isLoaded) return false;
            float len = ray.direction.magnitude;
            return len > 0f && Physics.Hit(this, ray.origin, ray.direction / len, maxDistance, out hitInfo);
        }

        internal override void ResetRuntimeState() { _chain = null; }
        internal Frame Place() { Update(); return _frame; }
        internal void Aabb(out Vector3 lo, out Vector3 hi) { Update(); lo = _lo; hi = _hi; }

        void Update()
        {
            if (_chain != null && _seenVersion == version && Same()) return;
            int n = 0;
            for (Transform t = transform; t != null; t = t.parent) n++;
            var chain = new Transform[n];
            var pos = new Vector3[n];
            var rot = new Quaternion[n];
            var scale = new Vector3[n];
            n = 0;
            for (Transform t = transform; t != null; t = t.parent, n++)
            {
                chain[n] = t; pos[n] = t.localPosition; rot[n] = t.localRotation; scale[n] = t.localScale;
            }
            _chain = chain; _pos = pos; _rot = rot; _scale = scale;
            _seenVersion = version;
            _frame = new Frame(transform);
            Extent(_frame, out _lo, out _hi);
        }
        bool Same()
        {
            int i = 0;
            for (Transform t = _chain[0]; t != null; t = t.parent, i++)
            {
                if (i >= _chain.Length || !ReferenceEquals(_chain[i], t)) return false;
                Vector3 p = t.localPosition, s = t.localScale, p0 = _pos[i], s0 = _scale[i];
                Quaternion r = t.localRotation, r0 = _rot[i];
                if (p.x != p0.x || p.y != p0.y || p.z != p0.z || s.x != s0.x || s.y != s0.y || s.z != s0.z
                    || r.x != r0.x || r.y != r0.y || r.z != r0.z || r.w != r0.w) return false;
            }
            return i == _chain.Length;
        }

        internal virtual void Extent(Frame f, out Vector3 lo, out Vector3 hi) { lo = hi = f.o; }
        internal virtual bool Cast(Vector3 o, Vector3 d, float max, out float t, out Vector3 n) { t = 0f; n = default; return false; }
        internal virtual Vector3 Closest(Vector3 p) => Place().o;
        internal virtual bool TouchesSphere(Vector3 c, float r) => false;
        internal virtual bool TouchesCapsule(Vector3 a, Vector3 b, float r) => false;
        internal virtual bool TouchesBox(Obb q) => false;
        /// <summary>The largest dot of a shape point with d.</summary>
        internal virtual float Support(Vector3 d) => Vector3.Dot(Place().o, d);

        // Like the engine, a shape added to an object that already has a mesh takes the mesh's
        // bounds; the first read or write of a shape field does it.
        internal bool FitMesh(out Bounds b)
        {
            b = default;
            if (fitted || go == null) return false;
            fitted = true;
            MeshFilter mf = go.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return false;
            b = mf.sharedMesh.bounds;
            version++;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        Vector3 _center, _size = Vector3.one;

        public Vector3 center { get { Fit(); return _center; } set { Fit(); _center = value; version++; } }
        public Vector3 size { get { Fit(); return _size; } set { Fit(); _size = value; version++; } }

        void Fit() { if (FitMesh(out Bounds b)) { _center = b.center; _size = b.size; } }
        Obb World(Frame f)
        {
            Fit();
            return Obb.Of(f.Point(_center), f.x, f.y, f.z, _size * 0.5f);
        }
        Obb World() => World(Place());

        internal override void Extent(Frame f, out Vector3 lo, out Vector3 hi) => World(f).Aabb(out lo, out hi);
        internal override bool Cast(Vector3 o, Vector3 d, float max, out float t, out Vector3 n) => World().Cast(o, d, max, out t, out n);
        internal override Vector3 Closest(Vector3 p) => World().Closest(p);
        internal override bool TouchesSphere(Vector3 c, float r) => (World().Closest(c) - c).sqrMagnitude <= r * r;
        internal override bool TouchesCapsule(Vector3 a, Vector3 b, float r) => Geo.SegConvex(a, b, World().Closest) <= r;
        internal override bool TouchesBox(Obb q) => World().Overlaps(q);
        internal override float Support(Vector3 d) { Obb b = World(); return Vector3.Dot(b.c, d) + b.Radius(d); }
    }

    public class SphereCollider : Collider
    {
        Vector3 _center;
        float _radius = 0.5f;

        public Vector3 center { get { Fit(); return _center; } set { Fit(); _center = value; version++; } }
        public float radius { get { Fit(); return _radius; } set { Fit(); _radius = value; version++; } }

        void Fit()
        {
            if (FitMesh(out Bounds b))
            {
                Vector3 e = b.extents;
                _center = b.center;
                _radius = Math.Max(e.x, Math.Max(e.y, e.z));
            }
        }
        void World(Frame f, out Vector3 c, out float r)
        {
            Fit();
            c = f.Point(_center);
            r = Math.Abs(_radius) * Math.Max(f.x.magnitude, Math.Max(f.y.magnitude, f.z.magnitude));
        }
        void World(out Vector3 c, out float r) => World(Place(), out c, out r);

        internal override void Extent(Frame f, out Vector3 lo, out Vector3 hi)
        {
            World(f, out Vector3 c, out float r);
            var e = new Vector3(r, r, r);
            lo = c - e; hi = c + e;
        }
        internal override bool Cast(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            World(out Vector3 c, out float r);
            return Geo.RaySphere(o, d, c, r, out t, out n) && t <= max;
        }
        internal override Vector3 Closest(Vector3 p)
        {
            World(out Vector3 c, out float r);
            Vector3 v = p - c;
            float m = v.magnitude;
            return m <= r ? p : c + v * (r / m);
        }
        internal override bool TouchesSphere(Vector3 q, float qr)
        {
            World(out Vector3 c, out float r);
            return (q - c).sqrMagnitude <= (r + qr) * (r + qr);
        }
        internal override bool TouchesCapsule(Vector3 a, Vector3 b, float qr)
        {
            World(out Vector3 c, out float r);
            return Geo.PointSeg2(c, a, b) <= (r + qr) * (r + qr);
        }
        internal override bool TouchesBox(Obb q)
        {
            World(out Vector3 c, out float r);
            return (q.Closest(c) - c).sqrMagnitude <= r * r;
        }
        internal override float Support(Vector3 d)
        {
            World(out Vector3 c, out float r);
            return Vector3.Dot(c, d) + r;
        }
    }

    public class CapsuleCollider : Collider
    {
        Vector3 _center;
        float _radius = 0.5f, _height = 2f;
        int _direction = 1;

        public Vector3 center { get { Fit(); return _center; } set { Fit(); _center = value; version++; } }
        public float radius { get { Fit(); return _radius; } set { Fit(); _radius = value; version++; } }
        public float height { get { Fit(); return _height; } set { Fit(); _height = value; version++; } }
        /// <summary>The long axis: 0 x, 1 y, 2 z.</summary>
        public int direction { get { Fit(); return _direction; } set { Fit(); _direction = value; version++; } }

        void Fit()
        {
            if (!FitMesh(out Bounds b)) return;
            Vector3 s = b.size;
            _center = b.center;
            _direction = s.x >= s.y && s.x >= s.z ? 0 : s.y >= s.z ? 1 : 2;
            _height = _direction == 0 ? s.x : _direction == 1 ? s.y : s.z;
            _radius = 0.5f * (_direction == 0 ? Math.Max(s.y, s.z) : _direction == 1 ? Math.Max(s.x, s.z) : Math.Max(s.x, s.y));
        }
        // The world segment between the two cap centres, and the radius.
        void World(Frame f, out Vector3 a, out Vector3 b, out float r)
        {
            Fit();
            Vector3 c = f.Point(_center);
            Vector3 axis = _direction == 0 ? f.x : _direction == 2 ? f.z : f.y;
            float s0 = _direction == 0 ? f.y.magnitude : f.x.magnitude;
            float s1 = _direction == 2 ? f.y.magnitude : f.z.magnitude;
            float len = axis.magnitude;
            r = Math.Abs(_radius) * Math.Max(s0, s1);
            float half = Math.Max(0f, Math.Abs(_height) * len * 0.5f - r);
            Vector3 u = len > 0f ? axis / len : Vector3.up;
            a = c - u * half;
            b = c + u * half;
        }
        void World(out Vector3 a, out Vector3 b, out float r) => World(Place(), out a, out b, out r);

        internal override void Extent(Frame f, out Vector3 lo, out Vector3 hi)
        {
            World(f, out Vector3 a, out Vector3 b, out float r);
            var e = new Vector3(r, r, r);
            lo = Geo.Min(a, b) - e; hi = Geo.Max(a, b) + e;
        }
        internal override bool Cast(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            return Geo.RayCapsule(o, d, a, b, r, out t, out n) && t <= max;
        }
        internal override Vector3 Closest(Vector3 p)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            Vector3 q = Geo.ClosestOnSeg(p, a, b), v = p - q;
            float m = v.magnitude;
            return m <= r ? p : q + v * (r / m);
        }
        internal override bool TouchesSphere(Vector3 c, float qr)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            return Geo.PointSeg2(c, a, b) <= (r + qr) * (r + qr);
        }
        internal override bool TouchesCapsule(Vector3 qa, Vector3 qb, float qr)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            return Geo.SegSeg2(a, b, qa, qb) <= (r + qr) * (r + qr);
        }
        internal override bool TouchesBox(Obb q)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            return Geo.SegConvex(a, b, q.Closest) <= r;
        }
        internal override float Support(Vector3 d)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            return Math.Max(Vector3.Dot(a, d), Vector3.Dot(b, d)) + r;
        }
    }

    public class MeshCollider : Collider
    {
        Mesh _mesh;
        bool _meshSet;
        MeshBake _bake;

        /// <summary>Taken from the object's MeshFilter when never set, as the engine does on adding.</summary>
        public Mesh sharedMesh
        {
            get { Fit(); return _mesh; }
            set { _meshSet = true; _mesh = value; _bake = null; version++; }
        }
        /// <summary>A convex collider also counts a query shape whose centre is inside the mesh.</summary>
        public bool convex { get; set; }

        void Fit()
        {
            if (_meshSet || go == null) return;
            _meshSet = true;
            MeshFilter mf = go.GetComponent<MeshFilter>();
            if (mf != null) { _mesh = mf.sharedMesh; version++; }
        }

        // The mesh's triangles and tree, read once per assigned mesh; null without triangles.
        MeshBake Bake()
        {
            Fit();
            if (_mesh == null) return null;
            if (_bake == null || !ReferenceEquals(_bake.mesh, _mesh)) _bake = MeshBake.Of(_mesh);
            return _bake.count > 0 ? _bake : null;
        }

        internal override void Extent(Frame f, out Vector3 lo, out Vector3 hi)
        {
            lo = hi = f.o;
            MeshBake b = Bake();
            if (b == null) return;
            lo = hi = f.Point(b.v[b.t[0]]);
            foreach (int i in b.t)
            {
                Vector3 p = f.Point(b.v[i]);
                lo = Geo.Min(lo, p); hi = Geo.Max(hi, p);
            }
        }

        // Runs test on the world corners of each triangle near the world box lo..hi.
        bool AnyTriangle(Vector3 lo, Vector3 hi, Func<Vector3, Vector3, Vector3, bool> test)
        {
            MeshBake b = Bake();
            Frame f = Place();
            Aabb(out Vector3 wlo, out Vector3 whi);
            if (b == null || !Geo.Overlap(lo, hi, wlo, whi) || !f.Inverse(out Frame inv)) return false;
            Vector3 llo = inv.Point(lo), lhi = llo;
            for (int k = 1; k < 8; k++)
            {
                Vector3 p = inv.Point(new Vector3((k & 1) != 0 ? hi.x : lo.x, (k & 2) != 0 ? hi.y : lo.y, (k & 4) != 0 ? hi.z : lo.z));
                llo = Geo.Min(llo, p); lhi = Geo.Max(lhi, p);
            }
            return b.Query(llo, lhi, i =>
            {
                b.Corners(i, out Vector3 p0, out Vector3 p1, out Vector3 p2);
                return test(f.Point(p0), f.Point(p1), f.Point(p2));
            });
        }

        // Whether a world point is inside a convex collider's mesh: an odd number of crossings on a ray.
        bool Inside(Vector3 p)
        {
            // The engine replaces a convex mesh collider with the convex hull of its mesh. Here,
            // convex only turns on this inside test: rays, the triangle tests and the box still
            // use the mesh's own triangles, so a concave mesh keeps its hollows.
            if (!convex) return false;
            MeshBake b = Bake();
            Aabb(out Vector3 lo, out Vector3 hi);
            if (b == null || !Geo.Overlap(p, p, lo, hi) || !Place().Inverse(out Frame inv)) return false;
            return (b.Crossings(inv.Point(p), inv.Vector(new Vector3(0.31f, 0.83f, 0.46f))) & 1) == 1;
        }

        internal override bool Cast(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            t = 0f; n = default;
            MeshBake b = Bake();
            Frame f = Place();
            Aabb(out Vector3 lo, out Vector3 hi);
            if (b == null || !Geo.RayBox(o, d, max, lo, hi) || !f.Inverse(out Frame inv)) return false;
            // The local ray keeps the world parameter, since its direction is mapped unnormalised.
            int tri = b.Ray(inv.Point(o), inv.Vector(d), max, out t);
            // Triangles count here whichever way they face. With queriesHitBackfaces left off, the
            // engine skips back faces, so a ray cast from inside a closed mesh finds the far wall
            // here but nothing in the engine.
            if (tri < 0) return false;
            b.Corners(tri, out Vector3 p0, out Vector3 p1, out Vector3 p2);
            n = Geo.Norm(Vector3.Cross(f.Vector(p1 - p0), f.Vector(p2 - p0)));
            if (Vector3.Dot(n, d) > 0f) n = -n;
            return true;
        }
        internal override Vector3 Closest(Vector3 p)
        {
            if (Inside(p)) return p;
            Vector3 best = p;
            float bd = float.PositiveInfinity;
            Aabb(out Vector3 lo, out Vector3 hi);
            AnyTriangle(lo, hi, (a, b, c) =>
            {
                Vector3 q = Geo.ClosestOnTri(p, a, b, c);
                float dd = (q - p).sqrMagnitude;
                if (dd < bd) { bd = dd; best = q; }
                return false;
            });
            return best;
        }
        internal override bool TouchesSphere(Vector3 c, float r)
        {
            var e = new Vector3(r, r, r);
            return AnyTriangle(c - e, c + e, (a, b, k) => (Geo.ClosestOnTri(c, a, b, k) - c).sqrMagnitude <= r * r) || Inside(c);
        }
        internal override bool TouchesCapsule(Vector3 p, Vector3 q, float r)
        {
            var e = new Vector3(r, r, r);
            return AnyTriangle(Geo.Min(p, q) - e, Geo.Max(p, q) + e, (a, b, c) => Geo.SegTri2(p, q, a, b, c) <= r * r) || Inside(p);
        }
        internal override bool TouchesBox(Obb q)
        {
            q.Aabb(out Vector3 lo, out Vector3 hi);
            return AnyTriangle(lo, hi, q.TouchesTri) || Inside(q.c);
        }
        internal override float Support(Vector3 d)
        {
            MeshBake b = Bake();
            Frame f = Place();
            if (b == null) return Vector3.Dot(f.o, d);
            Vector3 c = (b.lo + b.hi) * 0.5f, e = (b.hi - b.lo) * 0.5f;
            return Vector3.Dot(f.Point(c), d) + Math.Abs(Vector3.Dot(f.x, d)) * e.x + Math.Abs(Vector3.Dot(f.y, d)) * e.y + Math.Abs(Vector3.Dot(f.z, d)) * e.z;
        }
    }

    /// <summary>Stand-in only: terrain has no shape here, so it is never hit.</summary>
    public class TerrainCollider : Collider { }

    public class Rigidbody : Component
    {
        Vector3 _velocity, _spin, _force, _accel, _moved, _movePos, _last;
        Quaternion _turnTo;
        bool _moveSet, _turnSet, _placed;
        int _rest;

        public Vector3 linearVelocity { get => _velocity; set { _velocity = value; _rest = 0; } }
        /// <summary>Radians per second about the world axes.</summary>
        public Vector3 angularVelocity { get => _spin; set { _spin = value; _rest = 0; } }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        /// <summary>
        /// In this stub, interpolation and collisionDetectionMode are only stored, and Step never
        /// reads them. In the engine, interpolation smooths the drawn transform between steps, and
        /// the continuous modes sweep fast bodies so that they do not pass through thin colliders.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: _force += force; break;
                case ForceMode.Acceleration: _accel += force; break;
                case ForceMode.Impulse: _velocity += force / (mass > 0f ? mass : 1f); break;
                case ForceMode.VelocityChange: _velocity += force; break;
            }
            _rest = 0;
        }
        /// <summary>Moves the body to position at the next physics step.</summary>
        public void MovePosition(Vector3 position) { _movePos = position; _moveSet = true; _rest = 0; }
        public void MoveRotation(Quaternion rot) { _turnTo = rot; _turnSet = true; _rest = 0; }
        /// <summary>True once a free body has rested on something for a few steps.</summary>
        public bool IsSleeping() => !isKinematic && _rest > 10;

        internal override void ResetRuntimeState() { _force = _accel = _moved = Vector3.zero; _moveSet = _turnSet = _placed = false; _rest = 0; }
        internal Vector3 Motion => isKinematic ? _moved : _velocity;

        internal void Step(float dt, List<Physics.Contact> contacts)
        {
            Transform t = transform;
            if (_moveSet) { t.position = _movePos; _moveSet = false; }
            if (_turnSet) { t.rotation = _turnTo; _turnSet = false; }
            if (isKinematic)
            {
                // A kinematic body's velocity, for contacts, is how far it went since the last step.
                _moved = _placed ? (t.position - _last) / dt : Vector3.zero;
                _last = t.position;
                _placed = true;
                _force = _accel = Vector3.zero;
                return;
            }
            _placed = false;
            // A body at rest stays put until a force, a velocity or a move wakes it.
            if (_rest > 10 && _force == Vector3.zero && _accel == Vector3.zero) return;

            Vector3 v = _velocity;
            if (useGravity) v += Physics.gravity * dt;
            v += (_force / (mass > 0f ? mass : 1f) + _accel) * dt;
            _force = _accel = Vector3.zero;
            v *= 1f / (1f + dt * Math.Max(0f, linearDamping));
            v = Freeze(v, RigidbodyConstraints.FreezePositionX);
            Vector3 w = Freeze(_spin * (1f / (1f + dt * Math.Max(0f, angularDamping))), RigidbodyConstraints.FreezeRotationX);
            _spin = w;
            float turn = w.magnitude;
            if (turn * dt > 0f) t.rotation = Quaternion.AngleAxis(turn * dt * 57.29578f, w / turn) * t.rotation;

            var own = new List<Collider>();
            foreach (Collider c in GetComponentsInChildren<Collider>())
                if (c.enabled && !c.isTrigger && c.attachedRigidbody == this) own.Add(c);

            // One sweep per world axis, up first: a ray from the position as far as the step plus
            // the shape's reach that way, so a body resting on the ground stays on it while it
            // slides sideways.
            bool resting = false;
            Vector3 disp = v * dt;
            for (int i = 0; i < 3; i++)
            {
                float s = i == 0 ? disp.y : i == 1 ? disp.x : disp.z;
                if (s == 0f) continue;
                Vector3 dir = (i == 0 ? Vector3.up : i == 1 ? Vector3.right : Vector3.forward) * Math.Sign(s);
                Vector3 p = t.position;
                float len = Math.Abs(s), reach = 0f;
                foreach (Collider c in own) reach = Math.Max(reach, c.Support(dir) - Vector3.Dot(p, dir));
                if (!Physics.Sweep(this, p, dir, len + reach, out RaycastHit hit))
                {
                    t.position = p + dir * len;
                    continue;
                }
                t.position = p + dir * Math.Max(0f, Math.Min(len, hit.distance - reach));
                Vector3 n = hit.normal;
                Rigidbody other = hit.collider.attachedRigidbody;
                contacts.Add(new Physics.Contact
                {
                    body = this, own = own.Count > 0 ? own[0] : null, other = hit.collider,
                    relative = v - (other != null ? other.Motion : Vector3.zero), point = hit.point, normal = n
                });
                float vn = Vector3.Dot(v, n);
                if (vn < 0f) v -= n * vn;
                if (n.y > 0.5f) resting = true;
            }
            if (resting)
            {
                // Friction on what it rests on slows the sliding, about 6 m/s each second.
                Vector3 slide = new Vector3(v.x, 0f, v.z);
                float speed = slide.magnitude, slow = 6f * dt;
                v -= speed > slow ? slide * (slow / speed) : slide;
            }
            _velocity = v;
            _rest = resting && v.sqrMagnitude < 0.01f && w.sqrMagnitude < 0.01f ? _rest + 1 : 0;
        }

        // Zeroes the components whose freeze flags (first is the x flag; y and z follow) are set.
        Vector3 Freeze(Vector3 v, RigidbodyConstraints x)
        {
            int f = (int)constraints, b = (int)x;
            return new Vector3((f & b) != 0 ? 0f : v.x, (f & (b << 1)) != 0 ? 0f : v.y, (f & (b << 2)) != 0 ? 0f : v.z);
        }
    }

    public static class Physics
    {
        const int AllLayers = ~0;
        const int DefaultRaycastLayers = ~(1 << 2);
        const float Far = float.PositiveInfinity;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        /// <summary>What QueryTriggerInteraction.UseGlobal means.</summary>
        public static bool queriesHitTriggers { get; set; } = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Far, int layerMask = DefaultRaycastLayers,
                                   QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Far, int layerMask = DefaultRaycastLayers,
                                   QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool any = false;
            foreach (RaycastHit h in Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }
        public static bool Raycast(Ray ray, float maxDistance = Far, int layerMask = DefaultRaycastLayers,
                                   QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Far, int layerMask = DefaultRaycastLayers,
                                   QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>Every hit along the ray, in no set order.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Far, int layerMask = DefaultRaycastLayers,
                                              QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Far, int layerMask = DefaultRaycastLayers,
                                              QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>Fills results with up to its length of hits, in no set order, and returns how many.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Far, int layerMask = DefaultRaycastLayers,
                                          QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
                                    QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
                                    QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            float len = (end - start).magnitude;
            return len > 0f && Raycast(start, end - start, out hitInfo, len, layerMask, queryTriggerInteraction);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
                                               QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereHits(position, radius, layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
                                                QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(SphereHits(position, radius, layerMask, queryTriggerInteraction), results);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
                                            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f) orientation = Quaternion.identity;
            Obb q = Obb.Of(center, orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward, halfExtents);
            q.Aabb(out Vector3 lo, out Vector3 hi);
            return Overlap(lo, hi, layerMask, queryTriggerInteraction, c => c.TouchesBox(q)).ToArray();
        }
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
                                                QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CapsuleHits(point0, point1, radius, layerMask, queryTriggerInteraction).ToArray();
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = AllLayers,
                                        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CapsuleHits(start, end, radius, layerMask, queryTriggerInteraction).Count > 0;

        /// <summary>Does nothing: queries always read the transforms as they are.</summary>
        public static void SyncTransforms() { }

        /// <summary>Moves every free rigidbody one step and sends OnCollisionEnter for new contacts.</summary>
        public static void Simulate(float step)
        {
            if (!(step > 0f)) return;
            Refresh();
            var contacts = new List<Contact>();
            foreach (Rigidbody rb in _bodies.ToArray())
                if (!rb.destroyed && rb.go != null && rb.go.activeInHierarchy && rb.go.scene.isLoaded) rb.Step(step, contacts);
            // Only entering is reported. Pairs that stay in contact get no OnCollisionStay, pairs
            // that part get no OnCollisionExit, and triggers get no OnTrigger messages, all of
            // which the engine sends.
            var now = new HashSet<(Rigidbody, Collider)>();
            var fresh = new List<Contact>();
            foreach (Contact c in contacts)
                if (now.Add((c.body, c.other)) && !_touching.Contains((c.body, c.other))) fresh.Add(c);
            // A sleeping body returns from Step before it sweeps, so it adds no contacts and its
            // pairs drop out of this set. When it wakes against the same collider,
            // OnCollisionEnter is sent again, whereas the engine keeps a sleeping body's contacts.
            _touching = now;
            foreach (Contact c in fresh)
            {
                Rigidbody ob = c.other.attachedRigidbody;
                // Each Collision carries exactly one contact point, the sweep hit. The engine may
                // report several points for one touch.
                var point = new[] { new ContactPoint { point = c.point, normal = c.normal } };
                var toBody = new Collision { other = c.other, otherBody = ob, relative = c.relative, points = point };
                var toOther = new Collision { other = c.own, otherBody = c.body, relative = -c.relative, points = point };
                Notify(c.body.gameObject, c.own != null ? c.own.gameObject : null, toBody);
                Notify(c.other.gameObject, ob != null ? ob.gameObject : null, toOther);
            }
        }

        internal struct Contact
        {
            internal Rigidbody body;
            internal Collider own, other;
            internal Vector3 relative, point, normal;
        }

        // ---- collider bookkeeping ----
        // Colliders and rigidbodies among all objects, kept up to date by reading only what was
        // added since the last look (the object list only grows, except when cleared).
        static readonly List<Collider> _colliders = new List<Collider>();
        static readonly List<Rigidbody> _bodies = new List<Rigidbody>();
        static int _seen;
        static Object _lastSeen;
        static HashSet<(Rigidbody, Collider)> _touching = new HashSet<(Rigidbody, Collider)>();
        static readonly Dictionary<Type, MethodInfo> _enter = new Dictionary<Type, MethodInfo>();

        static void Refresh()
        {
            List<Object> all = Object.All;
            int n = all.Count;
            if (n == _seen && (n == 0 || ReferenceEquals(all[n - 1], _lastSeen))) return;
            int from = _seen;
            if (n < _seen || (_seen > 0 && !ReferenceEquals(all[_seen - 1], _lastSeen)))
            {
                from = 0;
                _colliders.Clear();
                _bodies.Clear();
            }
            for (int i = from; i < n; i++)
            {
                if (all[i] is Collider c) _colliders.Add(c);
                else if (all[i] is Rigidbody rb) _bodies.Add(rb);
            }
            _colliders.RemoveAll(c => c.destroyed);
            _bodies.RemoveAll(b => b.destroyed);
            _seen = n;
            _lastSeen = n > 0 ? all[n - 1] : null;
        }

        // A query wants a collider that is enabled, on a layer in the mask, not a trigger unless asked
        // for, and (checked last, being the dearest) on an active object in a loaded scene.
        static bool Wanted(Collider c, int mask, QueryTriggerInteraction q)
        {
            if (c.destroyed || !c.enabled || c.go == null) return false;
            if (((1 << c.go.layer) & mask) == 0) return false;
            return !c.isTrigger || q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        }
        static bool Live(Collider c) => c.go.activeInHierarchy && c.go.scene.isLoaded;

        // Whether the ray may hit the collider: its world box is on the ray and it is live.
        static bool Near(Collider c, Vector3 o, Vector3 d, float max)
        {
            c.Aabb(out Vector3 lo, out Vector3 hi);
            return Geo.RayBox(o, d, max, lo, hi) && Live(c);
        }

        internal static bool Hit(Collider c, Vector3 o, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default;
            if (!(max >= 0f) || !c.Cast(o, d, max, out float t, out Vector3 n) || t > max) return false;
            hit = new RaycastHit { point = o + d * t, normal = n, distance = t, collider = c };
            return true;
        }

        static List<RaycastHit> Hits(Vector3 origin, Vector3 direction, float max, int mask, QueryTriggerInteraction q)
        {
            var res = new List<RaycastHit>();
            float len = direction.magnitude;
            if (!(len > 0f)) return res;
            Vector3 d = direction / len;
            Refresh();
            foreach (Collider c in _colliders)
                if (Wanted(c, mask, q) && Near(c, origin, d, max) && Hit(c, origin, d, max, out RaycastHit h)) res.Add(h);
            return res;
        }

        // The nearest solid collider outside the body's own hierarchy along the ray.
        internal static bool Sweep(Rigidbody body, Vector3 o, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default;
            bool any = false;
            Transform own = body.transform;
            foreach (Collider c in _colliders)
            {
                if (!Wanted(c, AllLayers, QueryTriggerInteraction.Ignore) || !Near(c, o, d, max) || c.transform.IsChildOf(own)) continue;
                if (Hit(c, o, d, max, out RaycastHit h) && (!any || h.distance < hit.distance)) { hit = h; any = true; }
            }
            return any;
        }

        static List<Collider> Overlap(Vector3 lo, Vector3 hi, int mask, QueryTriggerInteraction q, Func<Collider, bool> test)
        {
            var res = new List<Collider>();
            Refresh();
            foreach (Collider c in _colliders)
            {
                if (!Wanted(c, mask, q)) continue;
                c.Aabb(out Vector3 clo, out Vector3 chi);
                if (Geo.Overlap(lo, hi, clo, chi) && Live(c) && test(c)) res.Add(c);
            }
            return res;
        }
        static List<Collider> SphereHits(Vector3 c, float r, int mask, QueryTriggerInteraction q)
        {
            var e = new Vector3(r, r, r);
            return Overlap(c - e, c + e, mask, q, col => col.TouchesSphere(c, r));
        }
        static List<Collider> CapsuleHits(Vector3 a, Vector3 b, float r, int mask, QueryTriggerInteraction q)
        {
            var e = new Vector3(r, r, r);
            return Overlap(Geo.Min(a, b) - e, Geo.Max(a, b) + e, mask, q, col => col.TouchesCapsule(a, b, r));
        }

        static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        // Calls OnCollisionEnter(Collision), or OnCollisionEnter(), on the behaviours of the given objects.
        static void Notify(GameObject a, GameObject b, Collision c)
        {
            foreach (GameObject g in new[] { a, b != a ? b : null })
            {
                if (g == null) continue;
                foreach (MonoBehaviour mb in g.GetComponents<MonoBehaviour>())
                {
                    MethodInfo m = EnterMethod(mb.GetType());
                    if (m == null) continue;
                    try { m.Invoke(mb, m.GetParameters().Length == 1 ? new object[] { c } : null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                }
            }
        }
        static MethodInfo EnterMethod(Type type)
        {
            if (_enter.TryGetValue(type, out MethodInfo m)) return m;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod("OnCollisionEnter", flags, null, new[] { typeof(Collision) }, null)
                    ?? t.GetMethod("OnCollisionEnter", flags, null, Type.EmptyTypes, null);
            return _enter[type] = m;
        }
    }

    /// <summary>A transform's local-to-world map: the origin and the images of the three unit axes.</summary>
    internal struct Frame
    {
        internal Vector3 o, x, y, z;

        internal Frame(Transform t)
        {
            Matrix4x4 m = t.localToWorldMatrix;
            o = m.MultiplyPoint3x4(Vector3.zero);
            x = m.MultiplyVector(Vector3.right);
            y = m.MultiplyVector(Vector3.up);
            z = m.MultiplyVector(Vector3.forward);
        }

        internal Vector3 Point(Vector3 p) => o + x * p.x + y * p.y + z * p.z;
        internal Vector3 Vector(Vector3 v) => x * v.x + y * v.y + z * v.z;

        internal bool Inverse(out Frame inv)
        {
            Vector3 r0 = Vector3.Cross(y, z), r1 = Vector3.Cross(z, x), r2 = Vector3.Cross(x, y);
            float det = Vector3.Dot(x, r0);
            inv = default;
            if (det == 0f || float.IsNaN(det)) return false;
            r0 /= det; r1 /= det; r2 /= det;
            // Columns of the inverse are the components of the rows r0, r1, r2.
            inv.x = new Vector3(r0.x, r1.x, r2.x);
            inv.y = new Vector3(r0.y, r1.y, r2.y);
            inv.z = new Vector3(r0.z, r1.z, r2.z);
            inv.o = -inv.Vector(o);
            return true;
        }
    }

    /// <summary>An oriented box: centre, unit axes and half extents.</summary>
    internal struct Obb
    {
        internal Vector3 c, u0, u1, u2;
        internal float h0, h1, h2;

        /// <summary>From a centre, three scaled axes and local half extents.</summary>
        internal static Obb Of(Vector3 c, Vector3 x, Vector3 y, Vector3 z, Vector3 half)
        {
            float lx = x.magnitude, ly = y.magnitude, lz = z.magnitude;
            return new Obb
            {
                c = c,
                u0 = lx > 0f ? x / lx : Vector3.right, u1 = ly > 0f ? y / ly : Vector3.up, u2 = lz > 0f ? z / lz : Vector3.forward,
                h0 = Math.Abs(half.x) * lx, h1 = Math.Abs(half.y) * ly, h2 = Math.Abs(half.z) * lz
            };
        }

        Vector3 U(int i) => i == 0 ? u0 : i == 1 ? u1 : u2;
        float H(int i) => i == 0 ? h0 : i == 1 ? h1 : h2;

        internal float Radius(Vector3 a) => h0 * Math.Abs(Vector3.Dot(u0, a)) + h1 * Math.Abs(Vector3.Dot(u1, a)) + h2 * Math.Abs(Vector3.Dot(u2, a));
        internal void Aabb(out Vector3 lo, out Vector3 hi)
        {
            var e = new Vector3(Radius(Vector3.right), Radius(Vector3.up), Radius(Vector3.forward));
            lo = c - e; hi = c + e;
        }
        internal Vector3 Closest(Vector3 p)
        {
            Vector3 d = p - c;
            return c + u0 * Geo.Clamp(Vector3.Dot(d, u0), h0) + u1 * Geo.Clamp(Vector3.Dot(d, u1), h1) + u2 * Geo.Clamp(Vector3.Dot(d, u2), h2);
        }
        // Slab test in the box's frame; a ray starting inside does not hit, one on the surface hits at 0.
        internal bool Cast(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            t = 0f; n = default;
            Vector3 r = o - c;
            float t0 = float.NegativeInfinity, t1 = max;
            for (int i = 0; i < 3; i++)
            {
                Vector3 u = U(i);
                float h = H(i), ro = Vector3.Dot(r, u), rd = Vector3.Dot(d, u);
                if (Math.Abs(rd) < 1e-12f)
                {
                    if (Math.Abs(ro) > h) return false;
                    continue;
                }
                float near = (rd > 0f ? -h - ro : h - ro) / rd, far = (rd > 0f ? h - ro : -h - ro) / rd;
                if (near > t0) { t0 = near; n = rd > 0f ? -u : u; }
                if (far < t1) t1 = far;
            }
            t = t0;
            return t0 >= 0f && t0 <= t1;
        }

        // Separating axis test between two boxes.
        internal bool Overlaps(Obb b)
        {
            Vector3 d = b.c - c;
            for (int i = 0; i < 3; i++)
            {
                if (Apart(b, d, U(i)) || Apart(b, d, b.U(i))) return false;
                for (int j = 0; j < 3; j++) if (Apart(b, d, Vector3.Cross(U(i), b.U(j)))) return false;
            }
            return true;
        }
        bool Apart(Obb b, Vector3 d, Vector3 axis) => Math.Abs(Vector3.Dot(d, axis)) > Radius(axis) + b.Radius(axis) + 1e-6f * axis.magnitude;

        // Separating axis test between the box and a triangle.
        internal bool TouchesTri(Vector3 a, Vector3 b, Vector3 k)
        {
            Vector3 e0 = b - a, e1 = k - b, e2 = a - k;
            if (Apart(a, b, k, u0) || Apart(a, b, k, u1) || Apart(a, b, k, u2) || Apart(a, b, k, Vector3.Cross(e0, e1))) return false;
            for (int i = 0; i < 3; i++)
            {
                Vector3 u = U(i);
                if (Apart(a, b, k, Vector3.Cross(u, e0)) || Apart(a, b, k, Vector3.Cross(u, e1)) || Apart(a, b, k, Vector3.Cross(u, e2))) return false;
            }
            return true;
        }
        bool Apart(Vector3 a, Vector3 b, Vector3 k, Vector3 axis)
        {
            float pa = Vector3.Dot(a, axis), pb = Vector3.Dot(b, axis), pk = Vector3.Dot(k, axis);
            float cc = Vector3.Dot(c, axis), r = Radius(axis);
            return Math.Min(pa, Math.Min(pb, pk)) > cc + r || Math.Max(pa, Math.Max(pb, pk)) < cc - r;
        }
    }

    /// <summary>A mesh's triangles in its own space with a bounding volume tree over them.</summary>
    internal sealed class MeshBake
    {
        struct Node
        {
            internal Vector3 lo, hi;
            internal int a, b, n;   // a leaf holds triangles a..a+n-1; an inner node (n 0) has children a and b
        }

        internal Mesh mesh;
        internal Vector3[] v;
        internal int[] t;   // three vertex indices per triangle, in tree order
        internal int count;
        internal Vector3 lo, hi;
        Node[] _nodes;

        internal static MeshBake Of(Mesh m)
        {
            var k = new MeshBake { mesh = m, v = m.vertices ?? new Vector3[0] };
            int[] src = m.triangles ?? new int[0];
            var tris = new List<int>();
            for (int i = 0; i + 2 < src.Length; i += 3)
                if (In(src[i], k.v) && In(src[i + 1], k.v) && In(src[i + 2], k.v)) { tris.Add(src[i]); tris.Add(src[i + 1]); tris.Add(src[i + 2]); }
            k.count = tris.Count / 3;
            var order = new int[k.count];
            var cen = new Vector3[k.count];
            for (int i = 0; i < k.count; i++)
            {
                order[i] = i;
                cen[i] = (k.v[tris[3 * i]] + k.v[tris[3 * i + 1]] + k.v[tris[3 * i + 2]]) / 3f;
            }
            var nodes = new List<Node>();
            if (k.count > 0) k.Build(nodes, tris, order, cen, new float[k.count], 0, k.count);
            k._nodes = nodes.ToArray();
            k.t = new int[k.count * 3];
            for (int i = 0; i < k.count; i++)
                for (int j = 0; j < 3; j++) k.t[3 * i + j] = tris[3 * order[i] + j];
            if (k.count > 0) { k.lo = k._nodes[0].lo; k.hi = k._nodes[0].hi; }
            return k;
        }
        static bool In(int i, Vector3[] v) => i >= 0 && i < v.Length;

        // Splits triangles s..e-1 at the median centroid along the widest axis.
        int Build(List<Node> nodes, List<int> tris, int[] order, Vector3[] cen, float[] keys, int s, int e)
        {
            Vector3 lo = v[tris[3 * order[s]]], hi = lo, clo = cen[order[s]], chi = clo;
            for (int i = s; i < e; i++)
            {
                for (int j = 0; j < 3; j++) { Vector3 p = v[tris[3 * order[i] + j]]; lo = Geo.Min(lo, p); hi = Geo.Max(hi, p); }
                clo = Geo.Min(clo, cen[order[i]]); chi = Geo.Max(chi, cen[order[i]]);
            }
            int id = nodes.Count;
            nodes.Add(new Node { lo = lo, hi = hi, a = s, n = e - s });
            if (e - s <= 4) return id;
            Vector3 w = chi - clo;
            int axis = w.x >= w.y && w.x >= w.z ? 0 : w.y >= w.z ? 1 : 2;
            for (int i = s; i < e; i++) { Vector3 p = cen[order[i]]; keys[i] = axis == 0 ? p.x : axis == 1 ? p.y : p.z; }
            Array.Sort(keys, order, s, e - s);
            int mid = (s + e) / 2;
            int a = Build(nodes, tris, order, cen, keys, s, mid);
            int b = Build(nodes, tris, order, cen, keys, mid, e);
            nodes[id] = new Node { lo = lo, hi = hi, a = a, b = b, n = 0 };
            return id;
        }

        internal void Corners(int i, out Vector3 a, out Vector3 b, out Vector3 c)
        {
            a = v[t[3 * i]]; b = v[t[3 * i + 1]]; c = v[t[3 * i + 2]];
        }

        /// <summary>The nearest triangle hit (either side) within max, or -1.</summary>
        internal int Ray(Vector3 o, Vector3 d, float max, out float best)
        {
            best = max;
            int hit = -1;
            var stack = new Stack<int>();
            stack.Push(0);
            while (stack.Count > 0)
            {
                Node nd = _nodes[stack.Pop()];
                if (!Geo.RayBox(o, d, best, nd.lo, nd.hi)) continue;
                if (nd.n == 0) { stack.Push(nd.a); stack.Push(nd.b); continue; }
                for (int i = nd.a; i < nd.a + nd.n; i++)
                {
                    Corners(i, out Vector3 a, out Vector3 b, out Vector3 c);
                    if (Geo.RayTri(o, d, a, b, c, out float tt) && tt <= best) { best = tt; hit = i; }
                }
            }
            return hit;
        }

        /// <summary>How many triangles the endless ray crosses.</summary>
        internal int Crossings(Vector3 o, Vector3 d)
        {
            int n = 0;
            var stack = new Stack<int>();
            stack.Push(0);
            while (stack.Count > 0)
            {
                Node nd = _nodes[stack.Pop()];
                if (!Geo.RayBox(o, d, float.PositiveInfinity, nd.lo, nd.hi)) continue;
                if (nd.n == 0) { stack.Push(nd.a); stack.Push(nd.b); continue; }
                for (int i = nd.a; i < nd.a + nd.n; i++)
                {
                    Corners(i, out Vector3 a, out Vector3 b, out Vector3 c);
                    if (Geo.RayTri(o, d, a, b, c, out float tt) && tt > 0f) n++;
                }
            }
            return n;
        }

        /// <summary>Whether test holds for any triangle whose box meets lo..hi.</summary>
        internal bool Query(Vector3 lo, Vector3 hi, Func<int, bool> test)
        {
            var stack = new Stack<int>();
            stack.Push(0);
            while (stack.Count > 0)
            {
                Node nd = _nodes[stack.Pop()];
                if (!Geo.Overlap(lo, hi, nd.lo, nd.hi)) continue;
                if (nd.n == 0) { stack.Push(nd.a); stack.Push(nd.b); continue; }
                for (int i = nd.a; i < nd.a + nd.n; i++) if (test(i)) return true;
            }
            return false;
        }
    }

    /// <summary>Shape maths shared by the colliders.</summary>
    internal static class Geo
    {
        internal static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        internal static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        internal static float Clamp(float v, float h) => v < -h ? -h : v > h ? h : v;
        static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        internal static Vector3 Norm(Vector3 v)
        {
            float m = v.magnitude;
            return m > 0f ? v / m : Vector3.zero;
        }
        internal static bool Overlap(Vector3 alo, Vector3 ahi, Vector3 blo, Vector3 bhi)
            => alo.x <= bhi.x && ahi.x >= blo.x && alo.y <= bhi.y && ahi.y >= blo.y && alo.z <= bhi.z && ahi.z >= blo.z;

        internal static bool RayBox(Vector3 o, Vector3 d, float max, Vector3 lo, Vector3 hi)
        {
            float t0 = 0f, t1 = max;
            return Slab(o.x, d.x, lo.x, hi.x, ref t0, ref t1) && Slab(o.y, d.y, lo.y, hi.y, ref t0, ref t1) && Slab(o.z, d.z, lo.z, hi.z, ref t0, ref t1);
        }
        static bool Slab(float o, float d, float lo, float hi, ref float t0, ref float t1)
        {
            if (Math.Abs(d) < 1e-12f) return o >= lo && o <= hi;
            float a = (lo - o) / d, b = (hi - o) / d;
            if (a > b) (a, b) = (b, a);
            if (a > t0) t0 = a;
            if (b < t1) t1 = b;
            return t0 <= t1;
        }

        /// <summary>Ray against a triangle from either side (Möller–Trumbore); t in units of d.</summary>
        internal static bool RayTri(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (det == 0f) return false;
            float inv = 1f / det;
            Vector3 s = o - a;
            float u = Vector3.Dot(s, p) * inv;
            if (!(u >= -1e-6f && u <= 1f + 1e-6f)) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (!(v >= -1e-6f && u + v <= 1f + 1e-6f)) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f;
        }

        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t, out Vector3 n)
        {
            t = 0f; n = default;
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - r * r;
            if (cc <= 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            if (t < 0f) return false;
            n = Norm(o + d * t - c);
            return true;
        }

        // The nearest entry into the cylinder between a and b or either end sphere.
        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity; n = default;
            if (PointSeg2(o, a, b) <= r * r) return false;
            Vector3 ba = b - a;
            float len = ba.magnitude;
            if (len > 0f)
            {
                Vector3 u = ba / len, oa = o - a;
                Vector3 dp = d - u * Vector3.Dot(d, u), op = oa - u * Vector3.Dot(oa, u);
                float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(dp, op), qc = Vector3.Dot(op, op) - r * r;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float tt = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
                    float s = Vector3.Dot(oa + d * tt, u);
                    if (tt >= 0f && s >= 0f && s <= len) { t = tt; n = Norm(oa + d * tt - u * s); }
                }
            }
            if (RaySphere(o, d, a, r, out float ta, out Vector3 na) && ta < t) { t = ta; n = na; }
            if (RaySphere(o, d, b, r, out float tb, out Vector3 nb) && tb < t) { t = tb; n = nb; }
            return t < float.PositiveInfinity;
        }

        internal static Vector3 ClosestOnSeg(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float l = Vector3.Dot(ab, ab);
            return l > 0f ? a + ab * Clamp01(Vector3.Dot(p - a, ab) / l) : a;
        }
        internal static float PointSeg2(Vector3 p, Vector3 a, Vector3 b) => (ClosestOnSeg(p, a, b) - p).sqrMagnitude;

        /// <summary>Squared distance between two segments.</summary>
        internal static float SegSeg2(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a <= 1e-12f && e <= 1e-12f) return Vector3.Dot(r, r);
            if (a <= 1e-12f) { s = 0f; t = Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f) { t = 0f; s = Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                    s = den > 0f ? Clamp01((b * f - c * e) / den) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Clamp01((b - c) / a); }
                }
            }
            return (p1 + d1 * s - (p2 + d2 * t)).sqrMagnitude;
        }

        /// <summary>The point of triangle abc nearest to p, by the region p projects into.</summary>
        internal static Vector3 ClosestOnTri(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float sum = va + vb + vc;
            if (!(sum > 0f)) return ClosestOnSeg(p, a, b);
            return a + ab * (vb / sum) + ac * (vc / sum);
        }

        /// <summary>Squared distance between segment pq and triangle abc.</summary>
        internal static float SegTri2(Vector3 p, Vector3 q, Vector3 a, Vector3 b, Vector3 c)
        {
            if (RayTri(p, q - p, a, b, c, out float t) && t <= 1f) return 0f;
            float d = Math.Min((ClosestOnTri(p, a, b, c) - p).sqrMagnitude, (ClosestOnTri(q, a, b, c) - q).sqrMagnitude);
            d = Math.Min(d, SegSeg2(p, q, a, b));
            d = Math.Min(d, SegSeg2(p, q, b, c));
            return Math.Min(d, SegSeg2(p, q, c, a));
        }

        /// <summary>
        /// Distance from segment ab to a convex solid given by its closest-point map: the distance
        /// along the segment is convex, so a ternary search finds its least value.
        /// </summary>
        internal static float SegConvex(Vector3 a, Vector3 b, Func<Vector3, Vector3> closest)
        {
            float D(float s) { Vector3 p = a + (b - a) * s; return (closest(p) - p).sqrMagnitude; }
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (D(m1) <= D(m2)) hi = m2; else lo = m1;
            }
            return (float)Math.Sqrt(Math.Min(D((lo + hi) * 0.5f), Math.Min(D(0f), D(1f))));
        }
    }

    /// <summary>The meshes GameObject.CreatePrimitive uses, made once: a unit cube and coarse others.</summary>
    internal static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> _cache = new Dictionary<PrimitiveType, Mesh>();

        internal static Mesh Get(PrimitiveType type)
        {
            if (_cache.TryGetValue(type, out Mesh mesh) && mesh != null) return mesh;
            var v = new List<Vector3>();
            var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        Vector3 a = n.y != 0f ? Vector3.right : Vector3.up, b = Vector3.Cross(n, a);
                        int s = v.Count;
                        v.Add((n - a - b) * 0.5f); v.Add((n + a - b) * 0.5f); v.Add((n + a + b) * 0.5f); v.Add((n - a + b) * 0.5f);
                        Tri(v, t, s, s + 1, s + 2, n); Tri(v, t, s, s + 2, s + 3, n);
                    }
                    break;
                case PrimitiveType.Sphere:
                    Lathe(v, t, Arc(0f, 8, -90f, 90f));
                    break;
                case PrimitiveType.Capsule:
                    var prof = new List<(float, float)>(Arc(-0.5f, 4, -90f, 0f));
                    prof.AddRange(Arc(0.5f, 4, 0f, 90f));
                    Lathe(v, t, prof);
                    break;
                case PrimitiveType.Cylinder:
                    Lathe(v, t, new List<(float, float)> { (0f, -1f), (0.5f, -1f), (0.5f, 1f), (0f, 1f) });
                    break;
                case PrimitiveType.Plane:
                    v.Add(new Vector3(-5f, 0f, -5f)); v.Add(new Vector3(5f, 0f, -5f)); v.Add(new Vector3(5f, 0f, 5f)); v.Add(new Vector3(-5f, 0f, 5f));
                    Tri(v, t, 0, 1, 2, Vector3.up); Tri(v, t, 0, 2, 3, Vector3.up);
                    break;
                default:
                    v.Add(new Vector3(-0.5f, -0.5f, 0f)); v.Add(new Vector3(0.5f, -0.5f, 0f)); v.Add(new Vector3(0.5f, 0.5f, 0f)); v.Add(new Vector3(-0.5f, 0.5f, 0f));
                    Tri(v, t, 0, 1, 2, Vector3.back); Tri(v, t, 0, 2, 3, Vector3.back);
                    break;
            }
            mesh = new Mesh { name = type.ToString() };
            mesh.vertices = v.ToArray();
            mesh.triangles = t.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return _cache[type] = mesh;
        }

        // Profile points (radius, height) on a half-size arc centred at height y0, from angle a0 to a1.
        static List<(float, float)> Arc(float y0, int steps, float a0, float a1)
        {
            var res = new List<(float, float)>();
            for (int i = 0; i <= steps; i++)
            {
                double a = (a0 + (a1 - a0) * i / steps) * Math.PI / 180.0;
                res.Add(((float)(0.5 * Math.Cos(a)), y0 + (float)(0.5 * Math.Sin(a))));
            }
            return res;
        }

        // Turns the profile about the y axis in 12 steps; faces point away from the centre.
        static void Lathe(List<Vector3> v, List<int> t, List<(float r, float y)> prof)
        {
            const int seg = 12;
            foreach (var (r, y) in prof)
                for (int j = 0; j < seg; j++)
                {
                    double a = j * 2.0 * Math.PI / seg;
                    v.Add(new Vector3(r * (float)Math.Cos(a), y, r * (float)Math.Sin(a)));
                }
            for (int i = 0; i + 1 < prof.Count; i++)
                for (int j = 0; j < seg; j++)
                {
                    int a = i * seg + j, b = i * seg + (j + 1) % seg, c = b + seg, d = a + seg;
                    Tri(v, t, a, b, c, v[a] + v[b] + v[c]);
                    Tri(v, t, a, c, d, v[a] + v[c] + v[d]);
                }
        }

        // Adds a triangle wound so that its normal (b - a) x (c - a) points along outward; skips slivers.
        static void Tri(List<Vector3> v, List<int> t, int a, int b, int c, Vector3 outward)
        {
            Vector3 n = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
            if (n.sqrMagnitude < 1e-12f) return;
            if (Vector3.Dot(n, outward) < 0f) (b, c) = (c, b);
            t.Add(a); t.Add(b); t.Add(c);
        }
    }
}
