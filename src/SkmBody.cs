/*
 * Builds and animates one model instance from SkmLib data. Create makes a root holding this
 * component, a "Model" child that is rotated and scaled to the requested size, one flat child
 * transform per bone placed at its rest pose, and a skinned or plain renderer; the first clip then
 * starts looping. Play chooses a clip through SkmData.Find, and LateUpdate advances the clock and
 * writes the interpolated local pose onto every bone each frame. Bone transforms are all direct
 * children of Model, so their local values are model-space values.
 */
using UnityEngine;

namespace SkyfallIsles
{
    /// <summary>
    /// 拿 schema 直接存的局部姿态一帧一帧写骨骼。
    /// </summary>
    public class SkmBody : MonoBehaviour
    {
        public SkmData data;                       // 动画数据
        public Transform model;                    // 模型根（转向 + 缩放）
        Transform[] _bones;
        SkmAnim _cur, _next;
        float _t, _blend = 0f;
        bool _done;
        public Renderer rend;

        /// <summary>按名字挂一个会动的模型。byLongest: 塌陷蜈蚣的包围盒是「长×矮」，按高度缩会小得离谱。</summary>
        public static SkmBody Create(string name, Transform parent, float height, bool byLongest = false)
        {
            SkmData d = SkmLib.Get(name);
            if (d == null) return null;

            GameObject root = new GameObject("SKM_" + name);
            root.transform.SetParent(parent, false);
            SkmBody body = root.AddComponent<SkmBody>();
            body.data = d;

            Transform model = new GameObject("Model").transform;
            model.SetParent(root.transform, false);
            // Example: mesh 2 units tall and height 1 gives scale 0.5; with byLongest and bounds 4
            // × 0.5 × 1 the divisor is 4 and scale becomes 0.25; the 0.01 floor keeps a flat mesh
            // from dividing by zero.
            float denom = byLongest ? Mathf.Max(d.bounds.size.x, Mathf.Max(d.bounds.size.y, d.bounds.size.z)) : d.bounds.size.y;
            float scale = height / Mathf.Max(0.01f, denom);
            model.localScale = Vector3.one * scale;
            // 模型绕 Y 转 180° 面朝 +Z
            model.localRotation = Quaternion.Euler(0f, 180f, 0f);
            body.model = model;
            // Always the scaled mesh height, even when the scale came from the longest side.
            body.Height = d.bounds.size.y * scale;

            Material mat = SkmLib.MaterialFor(d);
            if (d.bones.Length > 0)
            {
                // 骨骼按 binds 的逆摆好，直接从矩阵拿平移、旋转、缩放
                body._bones = new Transform[d.bones.Length];
                for (int i = 0; i < d.bones.Length; i++)
                {
                    GameObject g = new GameObject(d.bones[i]);
                    g.transform.SetParent(model, false);
                    // Binds are inverses of the rest-pose model-space matrices, so inverting one
                    // gives the rest pose, which works as a local pose because each bone is a
                    // direct child of Model.
                    Matrix4x4 iw = d.binds[i].inverse;
                    g.transform.localPosition = iw.GetColumn(3);
                    g.transform.localRotation = iw.rotation;
                    g.transform.localScale = iw.lossyScale;
                    body._bones[i] = g.transform;
                }
                GameObject meshGo = new GameObject("Mesh");
                meshGo.transform.SetParent(model, false);
                SkinnedMeshRenderer smr = meshGo.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = d.mesh;
                smr.bones = body._bones;
                smr.rootBone = model;
                smr.sharedMaterial = mat;
                smr.updateWhenOffscreen = true;
                // 蒙皮包围盒照搬网格包围盒放大一倍，免得胳膊甩幅大时剔掉
                smr.localBounds = new Bounds(d.bounds.center, d.bounds.size * 2f);
                body.rend = smr;

                // The key is the text after the last underscore, e.g. "skeleton|Minion_Flop" gives
                // "Flop", which Find's first pass matches back to the same clip.
                if (d.anims.Count > 0) body.Play(d.anims[0].name.Substring(d.anims[0].name.LastIndexOf('_') + 1), true);
            }
            else
            {
                // 没骨骼的直接 MeshRenderer
                GameObject meshGo = new GameObject("Mesh");
                meshGo.transform.SetParent(model, false);
                meshGo.AddComponent<MeshFilter>().sharedMesh = d.mesh;
                MeshRenderer mr = meshGo.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                body.rend = mr;
            }

            return body;
        }

        /// <summary>
        /// Unknown names are ignored and the current clip keeps playing; asking for the running
        /// clip with the same loop mode and no restart only updates speed, so calling this every
        /// frame does not rewind.
        /// </summary>
        public void Play(string anim, bool loop = false, float speed = 1f, bool restart = false)
        {
            if (data == null || data.anims.Count == 0) return;
            SkmAnim a = data.Find(anim);
            if (a == null) return;
            if (a == _cur && !restart && _loop == loop) { _speed = speed; return; }
            _cur = a; _t = 0f; _loop = loop; _speed = speed; _done = false;
        }

        /// <summary>直接把归一化时间摆在某一帧（尸体定格在爆开那一瞬用的）。</summary>
        public void SetTime01(float f) { if (_cur != null) _t = Mathf.Clamp01(f) * _cur.Length; }

        bool _loop = true;
        float _speed = 1f;
        public float Height;
        public string Current => _cur != null ? _cur.name : "";
        public bool Done => _done;

        /// <summary>
        /// Example: a 2-second clip at 2.1 s wraps to 0.1 s when looping; otherwise time stops at 2
        /// s and Done becomes true.
        /// </summary>
        void LateUpdate()
        {
            if (_cur == null || _bones == null) return;
            _t += Time.deltaTime * _speed;
            float len = _cur.Length;
            if (_t >= len)
            {
                if (_loop) _t %= len;
                else { _t = len; _done = true; }
            }
            // Example: fps 10 and time 0.25 give f = 2.5, blending frames 2 and 3 halfway; a
            // looping clip blends its last frame into frame 0, while a one-shot clip holds its
            // last frame.
            float f = _t * _cur.fps;
            int n = _cur.Frames;
            int a = Mathf.Clamp(Mathf.FloorToInt(f), 0, n - 1);
            int b = _loop ? (a + 1) % n : Mathf.Min(a + 1, n - 1);
            float k = Mathf.Clamp01(f - a);

            Vector3[] pa = _cur.pos[a], pb = _cur.pos[b];
            Quaternion[] ra = _cur.rot[a], rb = _cur.rot[b];
            Vector3[] sa = _cur.scl[a], sb = _cur.scl[b];
            for (int i = 0; i < _bones.Length; i++)
            {
                Transform t = _bones[i];
                // Unclamped variants are fine here because k is already kept between 0 and 1.
                t.localPosition = Vector3.LerpUnclamped(pa[i], pb[i], k);
                t.localRotation = Quaternion.SlerpUnclamped(ra[i], rb[i], k);
                t.localScale = Vector3.LerpUnclamped(sa[i], sb[i], k);
            }
        }
    }
}
