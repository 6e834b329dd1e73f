/*
 * Surveys the active Unity scene to fill a SceneInfo with the first map segment, its campfire, the
 * spawn ground height, a beach height grid, the edge walls, the sea level, materials and static
 * decoration clones, and later switches off the original first-segment content. Run is the entry
 * point and calls the scanning helpers in a fixed order, because later steps read fields set by
 * earlier ones: the ground heights need the spawn center, the beach grid and the water search need
 * the spawn ground height, and prototype collection needs the sea level. HideOriginal is called
 * separately with a filled SceneInfo and records the segment renderers, colliders and audio
 * sources it disables in info.hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace SkyfallIsles
{
    /// <summary>
    /// 场景侦察。把第一关的地形、出生点、营火、材质和装饰原型都摸清楚，存进 <see cref="SceneInfo"/>。
    /// 隐藏原版内容那一步在 <see cref="HideOriginal"/>。
    /// </summary>
    internal static class SceneScan
    {
        /// <summary>
        /// Log category passed to every Log call in this class.
        /// </summary>
        private const string Cat = "场景";
        /// <summary>
        /// Component types that disqualify a decoration prototype when any of them appears anywhere
        /// in its subtree, inactive children included; HasNetworked also rejects any ISpawner
        /// implementation.
        /// </summary>
        private static readonly Type[] NetworkedTypes = new Type[]
        {
            typeof(PhotonView), typeof(Item), typeof(Luggage), typeof(Campfire), typeof(Character),
            typeof(RespawnChest), typeof(JungleVine), typeof(Spawner), typeof(SpawnPoint),
        };

        /// <summary>
        /// Builds a slash-separated hierarchy path for logging, and also serves as the ordinal sort
        /// key that makes scene searches pick the same object on every run.
        /// </summary>
        public static string Path(Transform t)
        {
            if (t == null) return "<null>";
            StringBuilder sb = new StringBuilder(t.name);
            Transform p = t.parent;
            // Caps the walk at 30 ancestors, so a deeper object's path loses its outermost names
            // instead of looping without end.
            int guard = 0;
            while (p != null && guard++ < 30)
            {
                // Prepending each parent puts the root first, so a child "B" under "A" becomes
                // "A/B".
                sb.Insert(0, p.name + "/");
                p = p.parent;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns null when a required anchor is missing: no MapHandler, no first segment, no
        /// campfire root, no Campfire component, or no spawn point. Otherwise it returns a fully
        /// populated SceneInfo.
        /// </summary>
        public static SceneInfo Run()
        {
            SceneInfo info = new SceneInfo();
            info.sceneName = SceneManager.GetActiveScene().name;
            // NameToLayer returns -1 for an unknown layer name, which is what the check below
            // relies on.
            info.terrainLayer = LayerMask.NameToLayer("Terrain");
            if (info.terrainLayer < 0)
            {
                // 没有 Terrain 层时退回 Map 层。
                info.terrainLayer = LayerMask.NameToLayer("Map");
                Log.Warn(Cat, "没有 Terrain 层，改用 Map 层");
            }
            Log.Info(Cat, "当前场景 = " + info.sceneName + "，Terrain 层 = " + info.terrainLayer + "，Map 层 = " + LayerMask.NameToLayer("Map"));

            info.map = MapHandler.Instance;
            if (info.map == null)
            {
                Log.Error(Cat, "找不到 MapHandler，放弃");
                return null;
            }
            MapHandler.MapSegment[] segs = info.map.segments;
            // A null segment array is logged as zero segments rather than throwing.
            Log.Info(Cat, "MapHandler 分段数 = " + (segs != null ? segs.Length : 0));
            if (segs != null)
            {
                for (int i = 0; i < segs.Length; i++)
                {
                    MapHandler.MapSegment s = segs[i];
                    // Each segment is logged inside its own try, so one unreadable segment only
                    // costs its own log line.
                    try
                    {
                        Log.Info(Cat, "  分段[" + i + "] biome=" + s.biome + " parent=" + Path(s.segmentParent != null ? s.segmentParent.transform : null) + " campfire=" + Path(s.segmentCampfire != null ? s.segmentCampfire.transform : null) + " wallNext=" + Path(s.wallNext != null ? s.wallNext.transform : null) + " wallPrev=" + Path(s.wallPrevious != null ? s.wallPrevious.transform : null));
                    }
                    catch (Exception e) { Log.Warn(Cat, "  分段[" + i + "] 读取出错: " + e.Message); }
                }
            }
            // 第一关 = 顺序表里的第一段。
            if (segs == null || segs.Length == 0 || segs[0].segmentParent == null)
            {
                Log.Error(Cat, "第一关分段不存在，放弃");
                return null;
            }
            // segmentParent is the root that the bounds, beach sampling, material search,
            // prototype scan and HideOriginal all work under.
            info.segment = segs[0].segmentParent;
            info.campRoot = segs[0].segmentCampfire;
            if (info.campRoot == null)
            {
                Log.Error(Cat, "第一关没有营火根节点，放弃");
                return null;
            }
            // The true argument lets the search include inactive children, so a campfire that is
            // currently switched off is still found.
            info.campfire = info.campRoot.GetComponentInChildren<Campfire>(true);
            if (info.campfire == null)
            {
                Log.Error(Cat, "营火根节点下找不到 Campfire 组件，放弃");
                return null;
            }
            // Only used for logging; the wall's first collider bounds are shown when it has any.
            if (segs[0].wallNext != null)
            {
                Collider[] cols = segs[0].wallNext.GetComponentsInChildren<Collider>(true);
                Log.Info(Cat, "第一关 wallNext 位置 " + Log.V(segs[0].wallNext.transform.position) + " 碰撞体 " + cols.Length + " 个" + (cols.Length > 0 ? "，范围 " + cols[0].bounds : ""));
            }

            // Inactive renderers are left out, so the logged extent covers only what is currently
            // enabled in the hierarchy.
            info.segmentBounds = CombinedBounds(info.segment, false);
            Log.Info(Cat, "第一关分段: " + Path(info.segment.transform) + " 范围 center=" + Log.V(info.segmentBounds.center) + " size=" + Log.V(info.segmentBounds.size));

            // ---------- 出生点 ----------
            SpawnPoint[] all = UnityEngine.Object.FindObjectsByType<SpawnPoint>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            // Sorting by path with an ordinal comparer fixes the order, so active[0] in the log
            // names the same point on every run.
            SpawnPoint[] active = all.Where(delegate(SpawnPoint x) { return x.gameObject.activeInHierarchy; })
                                     .OrderBy(delegate(SpawnPoint x) { return Path(x.transform); }, StringComparer.Ordinal).ToArray();
            if (active.Length == 0)
            {
                // In this fallback the list holds every spawn point, inactive ones included, and
                // keeps the unsorted order of the search.
                active = all;
                Log.Warn(Cat, "没有激活的出生点，只能用全部出生点");
            }
            if (active.Length == 0)
            {
                Log.Error(Cat, "找不到出生点 SpawnPoint，放弃");
                return null;
            }
            Log.Info(Cat, "出生点: 激活 " + active.Length + " 个 / 总共 " + all.Length + " 个");
            Vector3 sum = Vector3.zero;
            foreach (SpawnPoint sp in active) sum += sp.transform.position;
            // The center is the plain mean of the positions; points at x=0 and x=4 give a center x
            // of 2.
            info.spawnCenter = sum / active.Length;
            Log.Info(Cat, "出生点 " + active.Length + " 个，中心 " + Log.V(info.spawnCenter) + "，例: " + Path(active[0].transform) + " " + Log.V(active[0].transform.position));

            // 地面高度：从中心上方往下打射线，取第一关分段下第一个地形碰撞体的交点。
            // 没命中时用最低的出生点往下 1m 当作地面。
            info.spawnGroundY = GroundY(info.spawnCenter, 30f, null, info.segment.transform, out string gname);
            // GroundY leaves hitName at "无" and returns the input height when nothing qualifies,
            // so the string check is what tells a miss from a real hit.
            if (gname == "无")
            {
                // Example: spawn points at y=12.3 and y=12.8 give a fallback ground of 11.3.
                info.spawnGroundY = active.Min(delegate(SpawnPoint x) { return x.transform.position.y; }) - 1f;
            }
            Log.Info(Cat, "出生点地面 Y = " + info.spawnGroundY.ToString("F2") + "（命中 " + gname + "）");

            // ---------- 海滩的地形高度图 ----------
            SampleBeach(info);

            // ---------- 营火 ----------
            info.campPos = info.campfire.transform.position;
            // The ray starts 3.5m above the campfire, skips the campfire's own colliders, and may
            // land on ground under either the segment or the campfire root.
            info.campGroundY = GroundY(info.campPos + Vector3.up * 0.5f, 3f, info.campfire.transform, null, out string cname, info.segment.transform, info.campRoot.transform);
            Log.Info(Cat, "营火 " + Path(info.campfire.transform) + " 位置 " + Log.V(info.campPos) + "，地面 Y = " + info.campGroundY.ToString("F2") + "（命中 " + cname + "）");
            // Horizontal distance ignores y; vertical difference is taken from the two ground
            // heights rather than from the raw positions.
            Vector3 dv = info.campPos - info.spawnCenter;
            Log.Info(Cat, "出生点→营火: 水平距离 " + new Vector2(dv.x, dv.z).magnitude.ToString("F1") + "m，高度差 " + (info.campGroundY - info.spawnGroundY).ToString("F1") + "m");

            // ---------- 边界墙 ----------
            FindEdgeWalls(info);

            // ---------- 水面 ----------
            FindWater(info);

            // ---------- 材质 ----------
            FindMaterials(info);

            // ---------- 场景层级 ----------
            if (Cfg.DumpHierarchy.Value) DumpHierarchy(info);

            // ---------- 装饰原型 ----------
            CollectPrototypes(info);

            return info;
        }

        /// <summary>海滩地形：Ground 下的碰撞体的高度图。
        /// 在出生点中心周围 145×145 的网格上（1m 一个点，半径 72m）从上往下打射线，每个点取最高的命中，没命中记 NaN。
        /// 用碰撞体的命中而不是渲染器的网格顶点，免得把树冠和草算进去。</summary>
        private static void SampleBeach(SceneInfo info)
        {
            try
            {
                List<Collider> cols = new List<Collider>();
                // Only a direct child named exactly "Ground" is searched; Find is case-sensitive
                // here.
                Transform gtr = info.segment.transform.Find("Ground");
                if (gtr != null)
                {
                    // Disabled and trigger colliders are excluded, so only solid, live surfaces
                    // shape the height grid.
                    cols.AddRange(((Component)gtr).GetComponentsInChildren<Collider>(true).Where(delegate(Collider c) { return c.enabled && !c.isTrigger; }));
                }
                if (cols.Count == 0)
                {
                    Log.Warn(Cat, "没找到 Ground 的碰撞体，海滩会用平地");
                    return;
                }
                float res = 1f;            // 1m 一个点，145×145 = 21025 条射线
                float R = 72f;             // 采样半径
                int n = Mathf.RoundToInt(2 * R / res) + 1;
                float[] h = new float[n * n];
                // The origin is the grid's minimum corner, so sample (i, j) sits at x =
                // spawnCenter.x - 72 + i and z = spawnCenter.z - 72 + j.
                Vector3 o = new Vector3(info.spawnCenter.x - R, 0, info.spawnCenter.z - R);
                // Rays begin 80m above spawn ground and run 200m, so heights between spawn ground
                // +80 and spawn ground -120 can be hit.
                float top = info.spawnGroundY + 80f;
                float maxY = info.spawnGroundY + 45f;           // 更高的命中一律压到这个高度
                int hit = 0;
                for (int j = 0; j < n; j++)
                {
                    for (int i = 0; i < n; i++)
                    {
                        Ray ray = new Ray(new Vector3(o.x + i * res, top, o.z + j * res), Vector3.down);
                        float best = float.NaN;
                        foreach (Collider c in cols)
                        {
                            // Collider.Raycast tests one collider at a time and ignores layers and
                            // other colliders, so every Ground collider gets its own chance at the
                            // point.
                            if (c.Raycast(ray, out RaycastHit rh, 200f))
                            {
                                // Keeping the highest hit makes the top surface win where
                                // colliders overlap.
                                if (float.IsNaN(best) || rh.point.y > best) best = rh.point.y;
                            }
                        }
                        if (!float.IsNaN(best))
                        {
                            hit++;
                            // Example: with spawn ground at 10, a hit at 70 is stored as 55, while
                            // a hit at 30 is stored unchanged.
                            best = Mathf.Min(best, maxY);
                        }
                        // Row-major layout: index = j * 145 + i, and misses stay NaN for the
                        // reader to handle.
                        h[j * n + i] = best;
                    }
                }
                info.beachH = h;
                info.beachN = n;
                info.beachStep = res;
                info.beachR = R;
                info.beachOrigin = o;
                Log.Info(Cat, "复制原版海滩地形: " + n + "×" + n + " 个采样点，命中 " + hit + " 个（碰撞体 " + cols.Count + " 个，最高限制在 " + maxY.ToString("F1") + "m）");
            }
            catch (Exception e)
            {
                Log.Warn(Cat, "复制海滩地形失败，改用平地: " + e.Message);
                info.beachH = null;
            }
        }

        /// <summary>在 from 的正上方 up 米处往下打穿一条射线，返回第一个地形碰撞体（跳过道具和带网络脚本的物体）的交点高度。
        /// ignoreRoot 下的碰撞体整棵跳过——例如营火根节点下有带 PhotonView 的 Campfire；
        /// 给了 mustBeUnder 或 orUnder 时，只采纳它们下面的碰撞体。都没命中时返回 from.y。</summary>
        public static float GroundY(Vector3 from, float up, Transform ignoreRoot, Transform mustBeUnder, out string hitName, params Transform[] orUnder)
        {
            hitName = "无";
            // The ray starts `up` metres above `from` and reaches 400m below it.
            RaycastHit[] hits = Physics.RaycastAll(from + Vector3.up * up, Vector3.down, up + 400f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
            // RaycastAll gives no guaranteed order, so the hits are sorted by distance to make the
            // first accepted hit the topmost one.
            Array.Sort(hits, delegate(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });
            foreach (RaycastHit rh in hits)
            {
                Transform t = rh.collider.transform;
                if (ignoreRoot != null && t.IsChildOf(ignoreRoot)) continue;
                // Anything under a PhotonView or an Item is treated as a prop rather than ground,
                // even when it is on a terrain layer.
                if (rh.collider.GetComponentInParent<PhotonView>() != null) continue;
                if (rh.collider.GetComponentInParent<Item>() != null) continue;
                // With no filter given, every remaining hit is acceptable; once either filter is
                // given, a hit must fall under at least one of the listed roots.
                bool ok = mustBeUnder == null && orUnder.Length == 0;
                if (mustBeUnder != null && t.IsChildOf(mustBeUnder)) ok = true;
                foreach (Transform u in orUnder) { if (u != null && t.IsChildOf(u)) ok = true; }
                if (!ok) continue;
                hitName = Path(rh.collider.transform);
                return rh.point.y;
            }
            return from.y;
        }

        /// <summary>用网格算包围盒：把每个网格包围盒的 8 个角变换到世界坐标后合并。</summary>
        public static Bounds MeshBounds(GameObject root)
        {
            bool has = false;
            Bounds b = new Bounds(root.transform.position, Vector3.zero);
            MeshFilter[] mfs = root.GetComponentsInChildren<MeshFilter>(true);
            foreach (MeshFilter mf in mfs)
            {
                if (mf.sharedMesh == null) continue;
                Bounds mb = mf.sharedMesh.bounds;
                Matrix4x4 m = mf.transform.localToWorldMatrix;
                // 取包围盒的 8 个角
                for (int ix = 0; ix < 8; ix++)
                {
                    // Each bit of ix picks a sign for one axis: bit 0 for x, bit 1 for y, bit 2
                    // for z; ix=5 gives (+x, -y, +z).
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents, new Vector3((ix & 1) == 0 ? -1 : 1, (ix & 2) == 0 ? -1 : 1, (ix & 4) == 0 ? -1 : 1));
                    // Transforming all eight corners keeps the box correct under rotation and
                    // non-uniform scale, at the cost of being axis-aligned in world space and so
                    // sometimes larger than the mesh.
                    Vector3 w = m.MultiplyPoint3x4(corner);
                    // The first corner replaces the placeholder box so the root position is not
                    // folded into the result.
                    if (!has) { b = new Bounds(w, Vector3.zero); has = true; }
                    else b.Encapsulate(w);
                }
            }
            return b;
        }

        /// <summary>用渲染器的包围盒算整体范围。</summary>
        public static Bounds CombinedBounds(GameObject root, bool includeInactive)
        {
            bool has = false;
            Bounds b = new Bounds(root.transform.position, Vector3.zero);
            Renderer[] rs = root.GetComponentsInChildren<Renderer>(includeInactive);
            foreach (Renderer r in rs)
            {
                // The first renderer's bounds replace the placeholder, so an empty pivot does not
                // stretch the result.
                if (!has) { b = r.bounds; has = true; }
                else b.Encapsulate(r.bounds);
            }
            return b;
        }

        /// <summary>
        /// Matches on the object's own name and on at most its parent and grandparent,
        /// case-insensitively.
        /// </summary>
        private static bool NameIsWater(Transform t)
        {
            for (int up = 0; up < 3 && t != null; up++, t = t.parent)
            {
                string nm = t.name.ToLowerInvariant();
                // "sea" counts only when the name does not also contain "seat".
                if (nm.Contains("water") || nm.Contains("ocean") || (nm.Contains("sea") && !nm.Contains("seat"))) return true;
            }
            return false;
        }

        /// <summary>地图两侧的边界墙：名字以 EdgeWall 开头、沿 z 方向细长的碰撞体。
        /// 结果是可用宽度；认不出来时按 x=±176 处理。</summary>
        private static void FindEdgeWalls(SceneInfo info)
        {
            List<float> xs = new List<float>();
            // Only active objects are searched, so walls that are switched off are ignored.
            Transform[] all = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (Transform t in all)
            {
                if (!t.name.StartsWith("EdgeWall", StringComparison.OrdinalIgnoreCase)) continue;
                Collider[] cols = t.GetComponents<Collider>();
                foreach (Collider c in cols)
                {
                    Bounds b = c.bounds;
                    Log.Info(Cat, "地图边界墙 " + Path(t) + ": center=" + Log.V(b.center) + " size=" + Log.V(b.size));
                    // A wall qualifies when it is long in z and thin in x: a collider of size (10,
                    // 50, 400) passes, while (150, 50, 400) fails the three-times rule.
                    if (b.size.z > b.size.x * 3f && b.size.z > 200f) xs.Add(b.center.x);
                }
            }
            if (xs.Count >= 2)
            {
                info.edgeMinX = xs.Min();
                info.edgeMaxX = xs.Max();
                // Two walls less than 100m apart are not trusted; the huge values set here make
                // the check below replace them with ±176.
                if (info.edgeMaxX - info.edgeMinX < 100f) { info.edgeMinX = -1000000f; info.edgeMaxX = 1000000f; }
            }
            // With fewer than two qualifying walls, the fallback applies only if edgeMaxX already
            // exceeds 100000.
            if (info.edgeMaxX > 100000f) { info.edgeMinX = -176f; info.edgeMaxX = 176f; Log.Warn(Cat, "没认出地图两侧的边界墙，按常见的 x=±176 处理"); }
            Log.Info(Cat, "可用宽度: x 从 " + info.edgeMinX.ToString("F0") + " 到 " + info.edgeMaxX.ToString("F0"));
        }

        /// <summary>地图的水：名字像水、水平范围很大的渲染器。海平面取出生点附近那块的顶面高度。</summary>
        private static void FindWater(SceneInfo info)
        {
            float seaY = float.NegativeInfinity;
            Renderer[] rs = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (Renderer r in rs)
            {
                if (!NameIsWater(r.transform)) continue;
                Bounds b = r.bounds;
                // A renderer is kept when either horizontal side reaches 60m; a 200×10 strip
                // passes.
                if (b.size.x < 60f && b.size.z < 60f) continue; // 砂堆、浪花不算
                info.water.Add(r);
                Log.Info(Cat, "水面候选: " + Path(r.transform) + " 范围 center=" + Log.V(b.center) + " size=" + Log.V(b.size) + " 材质=" + (r.sharedMaterial != null ? r.sharedMaterial.name : null));
                // Only surfaces centered within 30m of spawn ground count. A thin box of height
                // under 5 uses its center, a thicker one its top; for example, a box 2m tall
                // centered at 8.0 gives a sea level of 8.0.
                if (Mathf.Abs(b.center.y - info.spawnGroundY) < 30f && b.max.y > seaY) seaY = (b.size.y < 5f) ? b.center.y : b.max.y;
            }
            if (float.IsNegativeInfinity(seaY))
            {
                // 没找到水面时按出生点地面往下 1m 估算。
                seaY = info.spawnGroundY - 1f;
                // waterFound lets later code tell a real surface from this estimate.
                info.waterFound = false;
            }
            else
            {
                info.waterFound = true;
            }
            Log.Info(Cat, "海平面 Y = " + seaY.ToString("F2") + "（" + (info.waterFound ? "找到水面" : "没找到水面，按出生点地面估算") + "）");
            info.seaY = seaY;
        }

        /// <summary>
        /// Picks the ground material (topMat), a rock material (rockMat), an optional ground vertex
        /// color, and wood, mushroom, poison-vine and thorn-vine materials. Each one either falls
        /// back to another material or stays null.
        /// </summary>
        private static void FindMaterials(SceneInfo info)
        {
            Renderer best = null; float bestArea = 0f;
            Dictionary<Material, int> rockCandidates = new Dictionary<Material, int>();
            // The false argument keeps inactive renderers out, so hidden variants do not win the
            // ground or rock vote.
            Renderer[] rs = info.segment.GetComponentsInChildren<Renderer>(false);
            foreach (Renderer r in rs)
            {
                if (!(r is MeshRenderer)) continue;
                Bounds b = r.bounds;
                // Ranking is by horizontal footprint only; height does not matter.
                float area = b.size.x * b.size.z;
                if (r.name.Equals("Ground", StringComparison.OrdinalIgnoreCase)
                    || ((r.transform.parent != null) && r.transform.parent.name == "Ground")) area *= 100f;
                if (area > bestArea) { bestArea = area; best = r; }

                Material m = r.sharedMaterial;
                if (m == null || m.shader == null) continue;
                // Matching "rock" against the shader name and the material name together means
                // either one can qualify the material.
                string score = (m.shader.name.ToLowerInvariant() + " " + m.name.ToLowerInvariant());
                if (!score.Contains("rock")) continue;
                // Small pieces with a bounds diagonal of 4m or less do not vote, so pebbles do not
                // decide the rock material.
                if (b.size.magnitude <= 4f) continue;
                // TryGetValue leaves c at 0 for a new material, so this counts uses per material.
                int c; rockCandidates.TryGetValue(m, out c); rockCandidates[m] = c + 1;
            }
            if (best != null)
            {
                info.topMat = best.sharedMaterial;
                Log.Info(Cat, "地面渲染器: " + Path(best.transform) + " 材质 " + string.Join(", ", best.sharedMaterials.Select(delegate(Material m) { return m != null ? m.name + "<" + (m.shader != null ? m.shader.name : null) + ">" : "null"; })));
                LogMaterial("地面材质", info.topMat);
                MeshFilter mf = best.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                {
                    Mesh mesh = mf.sharedMesh;
                    Log.Info(Cat, "地面网格 " + mesh.name + ": 顶点 " + mesh.vertexCount + "，可读=" + mesh.isReadable + "，有顶点色=" + mesh.HasVertexAttribute(VertexAttribute.Color) + "，UV2=" + mesh.HasVertexAttribute(VertexAttribute.TexCoord1));
                    // Mesh.colors can only be read from a readable mesh, hence both checks before
                    // sampling.
                    if (mesh.isReadable && mesh.HasVertexAttribute(VertexAttribute.Color))
                    {
                        // 高处、朝上的顶点：取它们顶点色的平均值。
                        try
                        {
                            Color[] cs = mesh.colors;
                            Vector3[] ns = mesh.normals;
                            Vector3[] vs = mesh.vertices;
                            Color sum = Color.clear; int picked = 0;
                            Transform gt = best.transform;
                            // Every seventh vertex is sampled to keep the cost down on large
                            // terrain meshes.
                            for (int i = 0; i < cs.Length; i += 7)
                            {
                                // The upward test is applied only when the normal and color arrays
                                // line up one to one; otherwise slope is not checked.
                                if (ns.Length == cs.Length && gt.TransformDirection(ns[i]).y < 0.85f) continue;
                                // Only vertices at least 20m above spawn ground count, so
                                // beach-level coloring is left out of the average.
                                if (gt.TransformPoint(vs[i]).y < info.spawnGroundY + 20f) continue;
                                sum += cs[i]; picked++;
                            }
                            // topNeedsColor is set only when at least one vertex passed; with
                            // none, topColor keeps its existing value and the log shows that
                            // value.
                            if (picked > 0) { info.topColor = sum / picked; info.topNeedsColor = true; }
                            Log.Info(Cat, "地面高处平地的平均顶点色 = " + info.topColor + "（样本 " + picked + "）");
                        }
                        catch (Exception e) { Log.Warn(Cat, "读取地面顶点色失败: " + e.Message); }
                    }
                }
            }
            if (rockCandidates.Count > 0)
            {
                // The most frequently used rock material wins; ties go to whichever
                // OrderByDescending keeps first, since it is a stable sort.
                info.rockMat = rockCandidates.OrderByDescending(delegate(KeyValuePair<Material, int> kv) { return kv.Value; }).First().Key;
                Log.Info(Cat, "岩石材质候选: " + string.Join(", ", rockCandidates.OrderByDescending(delegate(KeyValuePair<Material, int> kv) { return kv.Value; }).Take(6).Select(delegate(KeyValuePair<Material, int> kv) { return kv.Key.name + "<" + kv.Key.shader.name + ">×" + kv.Value; })));
            }
            // Each fallback fills the gap from the other, so both end up null only when neither
            // was found.
            if (info.rockMat == null) { info.rockMat = info.topMat; Log.Warn(Cat, "没找到岩石材质，岛体改用地面材质"); }
            if (info.topMat == null) info.topMat = info.rockMat;
            if (info.rockMat == null)
            {
                // The fallback needs the URP Lit shader by name; the color is a fixed neutral
                // grey-brown.
                info.rockMat = new Material(Shader.Find("Universal Render Pipeline/Lit")) { color = new Color(0.45f, 0.42f, 0.38f) };
                info.topMat = info.rockMat;
                Log.Error(Cat, "场景里一个可用材质都没找到，使用纯色备用材质（画面会很丑）");
            }
            LogMaterial("岩石材质", info.rockMat);

            // 木头和蘑菇材质：按材质名找。
            foreach (Renderer r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None).OrderBy(delegate(Renderer x) { return Path(x.transform); }, StringComparer.Ordinal))
            {
                Material m = r.sharedMaterial;
                if (m == null) continue;
                string score = (m.name.ToLowerInvariant());
                // Plain substring tests: a material named "Catalog" would also match "log".
                if (info.woodMat == null && (score.Contains("wood") || score.Contains("plank") || score.Contains("bridge") || score.Contains("log"))) info.woodMat = m;
                if (info.mushroomMat == null && (score.Contains("shroom") || score.Contains("mushroom"))) info.mushroomMat = m;
            }
            foreach (VinePlane v in UnityEngine.Object.FindObjectsByType<VinePlane>(FindObjectsInactive.Include, FindObjectsSortMode.None).OrderBy(delegate(VinePlane x) { return Path(x.transform); }, StringComparer.Ordinal))
            {
                // Both vine materials come from the first VinePlane in path order that has each
                // one set; they may come from different vines.
                if (info.poisonMat == null && v.vineMatPoison != null) info.poisonMat = v.vineMatPoison;
                if (info.thornMat == null && v.vineMatThorns != null) info.thornMat = v.vineMatThorns;
            }
            Log.Info(Cat, "其他材质: 木头=" + (info.woodMat != null ? info.woodMat.name : "无") + " 蘑菇=" + (info.mushroomMat != null ? info.mushroomMat.name : "无") + " 毒藤=" + (info.poisonMat != null ? info.poisonMat.name : "无") + " 荆棘=" + (info.thornMat != null ? info.thornMat.name : "无"));
        }

        /// <summary>
        /// Logs a material's shader, its keywords and at most 40 shader property names; a failure
        /// while reading only changes the log text.
        /// </summary>
        private static void LogMaterial(string label, Material m)
        {
            if (m == null) { Log.Info(Cat, label + ": 无"); return; }
            try
            {
                List<string> names = new List<string>();
                int n = m.shader.GetPropertyCount();
                for (int i = 0; i < n && i < 40; i++) names.Add(m.shader.GetPropertyName(i));
                Log.Info(Cat, label + ": " + m.name + " shader=" + m.shader.name + " 关键字=[" + string.Join(",", m.shaderKeywords) + "] 属性=[" + string.Join(",", names) + "]");
            }
            catch (Exception e) { Log.Info(Cat, label + ": " + m.name + "（读取属性失败 " + e.Message + "）"); }
        }

        /// <summary>把场景的层级和关键组件写进日志。</summary>
        private static void DumpHierarchy(SceneInfo info)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("========== 场景层级（前 3 层） ==========");
            // Each root object and the two anchors are dumped from depth 0 to depth 3 inclusive,
            // so four levels are shown.
            foreach (GameObject g in SceneManager.GetActiveScene().GetRootGameObjects()) Dump(g.transform, 0, 3, sb);
            sb.AppendLine("========== 第一关分段（前 3 层） ==========");
            Dump(info.segment.transform, 0, 3, sb);
            sb.AppendLine("========== 第一关营火（前 3 层） ==========");
            Dump(info.campRoot.transform, 0, 3, sb);
            Log.Info(Cat, sb.ToString());
        }

        private static void Dump(Transform t, int depth, int maxDepth, StringBuilder sb)
        {
            if (depth > maxDepth) return;
            // Renderer and collider counts cover the whole subtree, inactive children included,
            // not just this object.
            int rc = t.GetComponentsInChildren<Renderer>(true).Length;
            int cc = t.GetComponentsInChildren<Collider>(true).Length;
            sb.Append(new string(' ', depth * 2)).Append(t.name).Append(t.gameObject.activeInHierarchy ? "" : " [未激活]")
              .Append("  子物体=" + t.childCount + " 渲染器=" + rc + " 碰撞体=" + cc + " 位置=" + Log.V(t.position));
            MonoBehaviour[] mbs = t.GetComponents<MonoBehaviour>();
            // Missing scripts show up as null entries in GetComponents, so they are filtered out
            // before reading type names.
            IEnumerable<MonoBehaviour> valid = mbs.Where(delegate(MonoBehaviour c) { return c != null; });
            IEnumerable<string> typed = valid.Select(delegate(MonoBehaviour c) { return c.GetType().Name; });
            // At most five script names are listed per object.
            string[] typeNames = typed.Take(5).ToArray();
            if (typeNames.Length > 0) sb.Append(" 脚本=[" + string.Join(",", typeNames) + "]");
            sb.AppendLine();
            // Only objects below the top level are cut short when they have over 40 children;
            // roots at depth 0 always list every child.
            if (t.childCount > 40 && depth >= 1)
            {
                sb.Append(new string(' ', (depth + 1) * 2)).AppendLine("…（" + t.childCount + " 个子物体，省略）");
                return;
            }
            for (int i = 0; i < t.childCount; i++) Dump(t.GetChild(i), depth + 1, maxDepth, sb);
        }

        // ---------------------------------------------------------------- 装饰原型

        /// <summary>原版装饰里带这些组件的都不要：抄走会在联机里出问题或刷出重复物品。</summary>
        private static bool HasNetworked(GameObject go)
        {
            // Any of the types on any child, active or not, disqualifies the whole object.
            foreach (Type t in NetworkedTypes) if (go.GetComponentInChildren(t, true) != null) return true;
            foreach (MonoBehaviour m in go.GetComponentsInChildren<MonoBehaviour>(true)) if (m is ISpawner) return true;
            return false;
        }

        /// <summary>在第一关分段里扫描装饰原型（以每个 LODGroup 为一个候选），按名字和尺寸分成树、石头、灌木，
        /// 每类最多 14 个，复制成静态克隆放在一个停用的节点下。另外找弹跳蘑菇和蜘蛛模型。</summary>
        private static void CollectPrototypes(SceneInfo info)
        {
            // The holder is made inactive before any clone is parented to it, so the clones never
            // render, collide or run as live scene objects.
            GameObject holder = new GameObject("SKI_Prototypes");
            holder.SetActive(false);
            info.protoRoot = holder.transform;

            // 去重用的指纹集合
            HashSet<string> seen = new HashSet<string>();

            List<GameObject> roots = new List<GameObject>();
            // Each LODGroup in the segment, including inactive ones, becomes one candidate.
            foreach (LODGroup lg in info.segment.GetComponentsInChildren<LODGroup>(true)) roots.Add(lg.gameObject);
            int examined = 0, adopted = 0;
            Dictionary<string, int> rejected = new Dictionary<string, int>();
            // Counts skip reasons by name so the summary log can show how many candidates each
            // rule dropped.
            var rej = (Action<string>)(delegate(string why) { int c; rejected.TryGetValue(why, out c); rejected[why] = c + 1; });

            foreach (GameObject root in roots)
            {
                examined++;
                // A candidate nested under another LODGroup is skipped, so only the outermost
                // group of a nested set is used.
                if (root.transform.parent != null && root.transform.parent.GetComponentInParent<LODGroup>() != null) { rej("嵌套LOD"); continue; }
                Bounds mb = MeshBounds(root);
                float h = mb.size.y;
                float flat = Mathf.Max(mb.size.x, mb.size.z);
                // A bounds diagonal between 0.6m and 30m passes the size checks.
                if (mb.size.magnitude < 0.6f) { rej("太小"); continue; }
                if (mb.size.magnitude > 30f) { rej("太大"); continue; }
                // A candidate centered less than 0.5m above sea level counts as underwater.
                if (mb.center.y < info.seaY + 0.5f) { rej("水下"); continue; }
                if (HasNetworked(root)) { rej("带联机/刷物品脚本"); continue; }

                MeshFilter mf = root.GetComponentInChildren<MeshFilter>();
                string meshName = mf != null && mf.sharedMesh != null ? mf.sharedMesh.name : root.name;
                // The fingerprint is mesh name plus height rounded to whole metres, so two copies
                // of one mesh at 3.2m and 2.9m count as duplicates. Because it is added before the
                // bucket check, a candidate rejected for a full bucket still blocks later copies.
                string key = meshName + "_" + Mathf.RoundToInt(h);
                if (!seen.Add(key)) { rej("重复"); continue; }

                string lower = root.name.ToLowerInvariant();
                // 注意顺序：名字里带 leaf/leaves 的是树冠的一部分，单独摆出来不像样，先跳过。
                if (lower.Contains("leaves") || lower.Contains("leaf") || lower.Contains("foliage") || lower.Contains("canopy") || lower.Contains("crown")) { rej("树冠"); continue; }
                List<GameObject> bucket;
                string kind;
                // Name keywords are tested before shape, so a "grass" object 6m tall still goes to
                // the bushes.
                if (lower.Contains("weed") || lower.Contains("grass") || lower.Contains("fern")) { bucket = info.protoBushes; kind = "灌木"; }
                else if (lower.Contains("rock") || lower.Contains("stone") || lower.Contains("boulder") || lower.Contains("cliff") || lower.Contains("basalt") || lower.Contains("column") || lower.Contains("pillar")) { bucket = info.protoRocks; kind = "石头"; }
                else if (lower.Contains("palm") || lower.Contains("tree") || lower.Contains("trunk")) { bucket = info.protoTrees; kind = "树"; }
                else if (h > 4.5f && h > flat * 0.8f) { bucket = info.protoRocks; kind = "石头"; }
                else if (h < 2.6f) { bucket = info.protoBushes; kind = "灌木"; }
                else if (flat > h) { bucket = info.protoRocks; kind = "石头"; }
                else { bucket = info.protoTrees; kind = "树"; }
                // Each bucket stops accepting at 14 clones.
                if (bucket.Count >= 14) { rej("该类已满"); continue; }
                GameObject clone = MakeStaticClone(root, info.protoRoot);
                // MakeStaticClone returns null on failure, which is counted as its own skip
                // reason.
                if (clone == null) { rej("复制失败"); continue; }
                bucket.Add(clone);
                adopted++;
                Log.Debug(Cat, "装饰原型[" + kind + "] " + root.name + " 尺寸 " + Log.V(mb.size));
            }
            Log.Info(Cat, "装饰原型: 检查 " + examined + " 个，采用 " + adopted + " 个（树 " + info.protoTrees.Count + "，石头 " + info.protoRocks.Count + "，灌木 " + info.protoBushes.Count + "）；跳过原因: " + string.Join(", ", rejected.Select(delegate(KeyValuePair<string, int> kv) { return kv.Key + "×" + kv.Value; })));

            // ---------- 弹跳蘑菇 ----------
            foreach (CollisionModifier cm in UnityEngine.Object.FindObjectsByType<CollisionModifier>(FindObjectsInactive.Include, FindObjectsSortMode.None).OrderBy(delegate(CollisionModifier x) { return Path(x.transform); }, StringComparer.Ordinal))
            {
                string p = Path(cm.transform).ToLowerInvariant();
                // A modifier without positive knockback cannot bounce, so it is never chosen.
                if (cm.knockback <= 0f) continue;
                // The mushroom name test uses the full lowercased path, so a name on any ancestor
                // counts; a modifier with a bounceAnimator qualifies whatever its name.
                if (!p.Contains("shroom") && !p.Contains("mushroom") && cm.bounceAnimator == null) continue;
                // The template is kept even when the clone below fails, and the loop still stops
                // after this first match.
                info.mushroomTemplate = cm;
                // Cloning the enclosing LODGroup's object takes the whole model rather than only
                // the collider object.
                GameObject host = cm.GetComponentInParent<LODGroup>(true)?.gameObject ?? cm.gameObject;
                info.protoMushroom = MakeStaticClone(host, info.protoRoot);
                Log.Info(Cat, "弹跳蘑菇模板: " + Path(cm.transform) + " knockback=" + cm.knockback + " superBouncePow=" + cm.superBouncePow + " towardsFwd=" + cm.knockbackTowardsFwdVector + " coroutine=" + cm.useBounceCoroutine + " sfx=" + (cm.bounceSFX != null ? cm.bounceSFX.name : "无") + " 模型=" + (info.protoMushroom != null));
                break;
            }
            if (info.mushroomTemplate == null) Log.Warn(Cat, "场景里没找到弹跳蘑菇，改用自制蘑菇（参数是估计值）");

            // ---------- 蜘蛛模型（只拿模型） ----------
            foreach (Spider sp in UnityEngine.Object.FindObjectsByType<Spider>(FindObjectsInactive.Include, FindObjectsSortMode.None).OrderBy(delegate(Spider x) { return Path(x.transform); }, StringComparer.Ordinal))
            {
                // Only the model object that the Spider component points to is cloned, never the
                // Spider itself.
                if (sp.spider == null) continue;
                info.protoSpider = MakeStaticClone(sp.spider, info.protoRoot);
                // A failed clone moves on to the next spider; the first success ends the search.
                if (info.protoSpider != null) { Log.Info(Cat, "蜘蛛模型: 复制自 " + Path(sp.spider.transform)); break; }
            }
            if (info.protoSpider == null) Log.Warn(Cat, "场景里没找到蜘蛛模型，改用自制的");
        }

        /// <summary>克隆一个装饰物的视觉部分：只留 Transform、网格、渲染器、碰撞体和 LODGroup，其余组件摘掉，
        /// 再把渲染器和碰撞体都打开。</summary>
        public static GameObject MakeStaticClone(GameObject src, Transform parentInactive)
        {
            try
            {
                // false for worldPositionStays means the position, rotation and scale set below
                // are local to the parent.
                GameObject g = UnityEngine.Object.Instantiate(src, parentInactive, false);
                g.name = src.name;
                g.transform.localPosition = Vector3.zero;
                g.transform.localRotation = Quaternion.identity;
                // Copying the source's world scale as local scale keeps the clone's world size
                // under a parent with unit scale.
                g.transform.localScale = src.transform.lossyScale;
                // Passes 0 and 1 remove only Behaviour components; passes 2 and 3 also remove
                // other leftovers such as rigidbodies, audio or particle renderers. Later passes
                // retry whatever an earlier pass left in place.
                for (int pass = 0; pass < 4; pass++)
                {
                    bool any = false;
                    foreach (Component c in g.GetComponentsInChildren<Component>(true))
                    {
                        if (c == null) continue;                                   // 摘到一半的引用会变成 null
                        if (c is Transform || c is MeshFilter || c is Collider || c is LODGroup) continue;
                        if (c is Renderer && !(c is ParticleSystemRenderer)) continue; // 必须留着渲染器，不然摆出来是空物体
                        if (pass < 2 && !(c is Behaviour)) continue;               // 前两趟只摘脚本，之后再摘其余组件
                        try { UnityEngine.Object.DestroyImmediate(c); any = true; } catch { }
                    }
                    // Passes 0 and 1 always run; from pass 2 on, a pass that removes nothing ends
                    // the loop.
                    if (!any && pass >= 2) break;
                }
                // Renderers and colliders are switched on because the source may have had them
                // off.
                foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
                foreach (Collider c in g.GetComponentsInChildren<Collider>(true)) c.enabled = true;
                return g;
            }
            catch (Exception e) { Log.Warn(Cat, "复制 " + src.name + " 失败: " + e.Message); return null; }
        }

        // ---------------------------------------------------------------- 隐藏原版内容

        /// <summary>把原版第一关的渲染器、碰撞体和音源关掉（记进 info.hidden），并停用刷新点、物品、藤蔓这些玩法对象；
        /// 营火区同样处理，营火本身和王座半径内的东西保留。</summary>
        /// <param name="keepRadius">离出生点中心水平距离不超过它的海滩物件保留。</param>
        public static void HideOriginal(SceneInfo info, float keepRadius, float throneRadius, HashSet<GameObject> relocate)
        {
            Vector3 S = info.spawnCenter, C = info.campPos;

            // ---------- 第一关（海滩）的渲染器和碰撞体 ----------
            int vis = 0, visKeep = 0, col = 0, colKeep = 0, aud = 0, gameplayOff = 0;
            Transform segT = info.segment.transform;
            // Keeps an object when its center lies within keepRadius of the spawn center
            // horizontally, its bounds diagonal is under 70m, and its center is under spawn ground
            // + 25m. With keepRadius 50, a 20m rock 40m away at spawn ground + 5 is kept.
            var keepIsland = new System.Func<Bounds, bool>(delegate(Bounds b)
            {
                Vector2 d = new Vector2(b.center.x - S.x, b.center.z - S.z);
                return d.magnitude <= keepRadius
                    && b.size.magnitude < 70f
                    && b.center.y < info.spawnGroundY + 25f;
            });
            Dictionary<Transform, bool> decided = new Dictionary<Transform, bool>();
            // True when the object or any ancestor is in relocate; this only protects gameplay
            // objects and plays no part in the renderer or collider decisions.
            System.Func<Transform, bool> keepGroupHere = delegate(Transform t)
            {
                if (relocate.Contains(t.gameObject)) return true;
                for (Transform a = t.parent; a != null; a = a.parent) { if (relocate.Contains(a.gameObject)) return true; }
                return false;
            };
            // Climbs to the outermost-reached LODGroup inside the segment, then keeps climbing
            // while the parent has at most 12 children and is neither the segment root nor a
            // PropSpawner or PropGrouper. A small cluster is therefore kept or hidden as a whole.
            var topGroup = new System.Func<Transform, Transform>(delegate(Transform t)
            {
                LODGroup lg = t.GetComponentInParent<LODGroup>(true);
                if (lg != null && lg.transform != segT && lg.transform.IsChildOf(segT)) t = lg.transform;
                while (t.parent != null && t.parent != segT && t.parent.childCount <= 12
                       && t.parent.GetComponent<PropSpawner>() == null && t.parent.GetComponent<PropGrouper>() == null)
                    t = t.parent;
                return t;
            });
            // 整组的去留按组的包围盒决定，结果缓存。
            var keepGroup = new System.Func<Transform, bool>(delegate(Transform root)
            {
                bool r;
                // The decision is cached per group root, so sibling renderers and colliders of one
                // group always agree.
                if (decided.TryGetValue(root, out r)) return r;
                Bounds b = MeshBounds(root.gameObject);
                // When the mesh bounds are nearly empty (each axis under about 0.1m), the group's
                // collider bounds are used instead.
                if (b.size.sqrMagnitude < 0.01f) { bool any = false; foreach (Collider c in root.GetComponentsInChildren<Collider>(true)) { if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds); } }
                r = NameIsWater(root) || keepIsland(b);
                decided[root] = r;
                return r;
            });

            foreach (Renderer r in info.segment.GetComponentsInChildren<Renderer>(true))
            {
                // Water is counted as kept before the enabled check, so disabled water renderers
                // also add to visKeep.
                if (info.water.Contains(r) || NameIsWater(r.transform))
                {
                    visKeep++;
                    continue;
                }
                // Renderers that were already off are neither touched nor recorded, so info.hidden
                // holds only what this pass switched off.
                if (!r.enabled) continue;
                if (keepGroup(topGroup(r.transform))) { visKeep++; continue; }
                r.enabled = false; vis++;
                info.hidden.Add(r);
            }
            foreach (Collider c in info.segment.GetComponentsInChildren<Collider>(true))
            {
                if (!c.enabled) continue;
                // info.water holds renderers only, so colliders rely on the name test alone.
                if (NameIsWater(c.transform)) { colKeep++; continue; }
                if (keepGroup(topGroup(c.transform))) { colKeep++; continue; }
                c.enabled = false; col++;
                info.hidden.Add(c);
            }

            // ---------- 保留范围外的声音 ----------
            foreach (AudioSource a in info.segment.GetComponentsInChildren<AudioSource>(true))
            {
                Vector3 wp = a.transform.position;
                // An audio source is judged as a 1m box at its own position, so only the distance
                // and height rules really decide.
                if (keepIsland(new Bounds(wp, Vector3.one))) continue;
                a.enabled = false; aud++;
                info.hidden.Add(a);
            }

            // ---------- 刷新点 / 原版物品 / 藤蔓 / 蜘蛛 ----------
            gameplayOff = DeactivateGameplay(info.segment.transform, delegate(Transform t)
            {
                return keepGroupHere(t)
                    || keepIsland(new Bounds(t.position, Vector3.one));
            });

            Log.Info(Cat, "隐藏原版第一关: 渲染器 隐藏 " + vis + " / 保留 " + visKeep
                        + "，碰撞体 隐藏 " + col + " / 保留 " + colKeep + "，音源 " + aud + "，刷新点/物品/藤蔓 停用 " + gameplayOff
                        + "（海滩保留半径 " + keepRadius + "m）");

            // ---------- 营火区 ----------
            // 营火本身和王座半径内的东西保留，其余的几何、碰撞和刷新逻辑都关掉。
            int camViz = 0, camCol = 0, camKeep = 0, campGameOff = 0;
            Transform campTf = info.campfire.transform;
            Transform campRootT = info.campRoot.transform;
            Dictionary<Transform, bool> campDecided = new Dictionary<Transform, bool>();
            // With throneRadius 10, a group is kept when its center is within 9m of the campfire
            // horizontally and within 25m of the camp ground height, and its bounds diagonal is
            // under 22m.
            var keepCampRoot = new System.Func<Bounds, bool>(delegate(Bounds b)
            {
                Vector2 d = new Vector2(b.center.x - C.x, b.center.z - C.z);
                return d.magnitude <= throneRadius - 1f
                    && Mathf.Abs(b.center.y - info.campGroundY) < 25f
                    && b.size.magnitude < throneRadius * 2.2f;
            });

            var topCampGroup = new System.Func<Transform, Transform>(delegate(Transform t)
            {
                LODGroup lg = t.GetComponentInParent<LODGroup>(true);
                if (lg != null && lg.transform != campRootT && lg.transform.IsChildOf(campRootT)) t = lg.transform;
                while (t.parent != null && t.parent != campRootT && t.parent.childCount <= 12
                       && t.parent.GetComponent<PropSpawner>() == null && t.parent.GetComponent<PropGrouper>() == null)
                    t = t.parent;
                return t;
            });
            var keepCampGroup = new System.Func<Transform, bool>(delegate(Transform t)
            {
                // Anything under the campfire is always kept, whatever its size or position.
                if (t.IsChildOf(campTf)) return true;
                Transform root = topCampGroup(t);
                // A group that contains the campfire, or sits under it, is kept whole, so the
                // campfire's own surroundings are never hidden through its group.
                if (root.IsChildOf(campTf) || campTf.IsChildOf(root)) return true;
                bool r;
                if (campDecided.TryGetValue(root, out r)) return r;
                Bounds b = MeshBounds(root.gameObject);
                if (b.size.sqrMagnitude < 0.01f) { bool any = false; foreach (Collider c in root.GetComponentsInChildren<Collider>(true)) { if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds); } }
                r = keepCampRoot(b);
                campDecided[root] = r;
                return r;
            });

            foreach (Renderer r in info.campRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (!r.enabled) continue;
                // camKeep counts kept renderers only; kept colliders are not counted.
                if (keepCampGroup(r.transform)) { camKeep++; continue; }
                r.enabled = false; camViz++;
            }
            foreach (Collider c in info.campRoot.GetComponentsInChildren<Collider>(true))
            {
                if (!c.enabled) continue;
                if (keepCampGroup(c.transform)) continue;
                c.enabled = false; camCol++;
            }
            // Gameplay objects under the campfire, or within the camp keep area judged by their
            // position alone, stay active.
            campGameOff = DeactivateGameplay(info.campRoot.transform, delegate(Transform t)
            {
                return t.IsChildOf(campTf)
                    || keepCampRoot(new Bounds(t.position, Vector3.one));
            });
            Log.Info(Cat, "营火区: 保留 " + camKeep + " 个渲染器，隐藏渲染器 " + camViz + "、碰撞体 " + camCol
                        + "、刷新点 " + campGameOff
                        + "（王座岛半径 " + throneRadius + "m）");
        }

        /// <summary>停用 root 下刷新点、物品、藤蔓、蜘蛛、蜂群和行李所在的物体；营火、复活宝箱和 keep 为真的跳过。</summary>
        private static int DeactivateGameplay(Transform root, System.Func<Transform, bool> keep)
        {
            int off = 0;
            List<GameObject> targets = new List<GameObject>();
            foreach (MonoBehaviour b in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (b == null) continue;
                // Only these kinds of behaviour mark an object for shutdown; any other script is
                // left running.
                bool risky = (b is ISpawner) || (b is Item) || (b is JungleVine) || (b is Spider) || (b is BeeSwarm) || (b is Luggage);
                if (!risky) continue;
                if (b is Campfire) continue;
                // Anything inside a Campfire hierarchy is spared, as is an object that carries a
                // RespawnChest itself.
                if (b.GetComponentInParent<Campfire>() != null) continue;
                if (b.GetComponent<RespawnChest>() != null) continue;
                if (keep(b.transform)) continue; // 保留区里的不停
                targets.Add(b.gameObject);
            }
            // Distinct stops an object that holds several risky behaviours from being counted
            // twice.
            foreach (GameObject g in targets.Distinct())
            {
                // The root itself is never switched off, since that would take every kept child
                // down with it.
                if (g == root.gameObject) continue;
                // Objects that are already inactive are skipped, so off counts only real changes.
                if (!g.activeSelf) continue;
                g.SetActive(false);
                off++;
            }
            return off;
        }
    }
}
