/*
 * Scans the running first level once and fills a SceneInfo with what floating-island building
 * needs: spawn and campfire ground heights, a beach height grid, usable map width, sea level,
 * materials, and decoration templates for the shore and up to three further biomes. Run is the
 * only entry point for the scan and returns null when the first segment, its campfire root or its
 * Campfire component is missing. Templates are stripped clones kept under one inactive root.
 * CloneLayer, CloneStats, the borrowed counters and the per-segment collider cache are static and
 * reset by Run, so Run must come before any cloning. HideOriginal is called later with the same
 * SceneInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SkyfallIsles;

/// <summary>
/// 扫描第一关的地图，记下做新地图要用到的东西。
/// 每一块都在日志里写出名字，方便排查。
/// </summary>
internal static class SceneScan
{
    /// <summary>
    /// Category tag passed to every Log call in this class, so all scan messages can be filtered
    /// together.
    /// </summary>
    private const string Cat = "场景";

    // 采用的道具预制体个数，以及从关卡里借到碰撞体的装饰物个数和碰撞体个数，日志用。
    public static int PrefabProps, BorrowedProps, BorrowedColliders;

    /// <summary>
    /// Builds a slash-separated hierarchy path by prepending each parent's name. Besides logging,
    /// the result serves as an ordinal sort key, so that unsorted FindObjectsByType results pick
    /// the same object on every run.
    /// </summary>
    public static string Path(Transform t)
    {
        if (t == null)
        {
            return "<null>";
        }
        StringBuilder sb = new(t.name);
        Transform p = t.parent;
        // Caps the walk at 30 ancestors; objects nested deeper get a path that starts partway down
        // the hierarchy.
        int guard = 0;
        while (p != null && guard++ < 30)
        {
            sb.Insert(0, p.name + "/");
            p = p.parent;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Steps run in a fixed order because later ones read earlier results. spawnGroundY feeds
    /// SampleBeach, FindWater and FindMaterials, and seaY from FindWater feeds CollectPrototypes,
    /// which rejects models below the sea.
    /// </summary>
    public static SceneInfo Run()
    {
        // terrainLayer holds the index from LayerMask.NameToLayer, which is -1 when no layer has
        // that name.
        SceneInfo info = new()
        {
            sceneName = SceneManager.GetActiveScene().name,
            terrainLayer = LayerMask.NameToLayer("Terrain")
        };
        // Falls back to the Map layer. If that is also missing the index stays negative,
        // CloneLayer becomes negative, and cloned colliders keep the layers they came with.
        if (info.terrainLayer < 0)
        {
            info.terrainLayer = LayerMask.NameToLayer("Map");
            Log.Warn(Cat, "没有 Terrain 层，改用 Map 层");
        }
        // Resets all shared static state from any earlier scan, so counters and cached segment
        // colliders never carry over into this scene's results.
        CloneLayer = info.terrainLayer;
        CloneStats = new int[4];
        _segColliders.Clear();
        BorrowedProps = 0; BorrowedColliders = 0;
        Log.Info(Cat, $"当前场景 = {info.sceneName}，Terrain 层 = {info.terrainLayer}，Map 层 = {LayerMask.NameToLayer("Map")}");

        info.map = MapHandler.Instance;
        if (info.map == null)
        {
            Log.Error(Cat, "找不到 MapHandler，放弃");
            return null;
        }

        // Every segment is logged first, which helps when a later check gives up.
        MapHandler.MapSegment[] segs = info.map.segments;
        Log.Info(Cat, $"MapHandler 分段数 = {segs?.Length ?? 0}");
        if (segs != null)
        {
            for (int i = 0; i < segs.Length; i++)
            {
                MapHandler.MapSegment s = segs[i];
                // Each segment is read inside its own try, so a segment whose fields throw only
                // produces a warning and the remaining segments are still logged.
                try
                {
                    Log.Info(Cat, $"  分段[{i}] biome={s.biome} parent={Path(s.segmentParent?.transform)} campfire={Path(s.segmentCampfire?.transform)} wallNext={Path(s.wallNext?.transform)} wallPrev={Path(s.wallPrevious?.transform)}");
                }
                catch (Exception e)
                {
                    Log.Warn(Cat, $"  分段[{i}] 读取出错: {e.Message}");
                }
            }
        }

        // Only segment 0 is required here; later segments matter only to CollectBiomes, which
        // skips missing ones.
        if (segs == null || segs.Length == 0 || segs[0].segmentParent == null)
        {
            Log.Error(Cat, "第一关分段不存在，放弃");
            return null;
        }
        info.segment = segs[0].segmentParent;
        info.campRoot = segs[0].segmentCampfire;
        if (info.campRoot == null)
        {
            Log.Error(Cat, "第一关没有营火根节点，放弃");
            return null;
        }
        // includeInactive is true, so a campfire whose object is currently inactive is still
        // found.
        info.campfire = info.campRoot.GetComponentInChildren<Campfire>(true);
        if (info.campfire == null)
        {
            Log.Error(Cat, "营火根节点下找不到 Campfire 组件，放弃");
            return null;
        }

        // 第一关通往下一关的墙，只写日志
        if (segs[0].wallNext != null)
        {
            // Only logged; the next-level wall is not stored in info.
            Collider[] cs = segs[0].wallNext.GetComponentsInChildren<Collider>(true);
            Log.Info(Cat, $"第一关 wallNext 位置 {Log.V(segs[0].wallNext.transform.position)} 碰撞体 {cs.Length} 个" + (cs.Length > 0 ? $"，范围 {cs[0].bounds}" : ""));
        }

        // Passing false means only active renderers count; with none, the result is a zero-size
        // box at the segment's position.
        info.segmentBounds = CombinedBounds(info.segment, false);
        Log.Info(Cat, $"第一关分段: {Path(info.segment.transform)} 范围 center={Log.V(info.segmentBounds.center)} size={Log.V(info.segmentBounds.size)}");

        // 出生点
        SpawnPoint[] all = UnityEngine.Object.FindObjectsByType<SpawnPoint>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        // Inactive spawn points are filtered out first. Sorting by path makes the example point
        // printed in the log stable, and the average below does not depend on order.
        SpawnPoint[] active = all.Where(x => x.gameObject.activeInHierarchy).OrderBy(x => Path(x.transform), StringComparer.Ordinal).ToArray();
        // When every spawn point is inactive, all of them are used instead; only a scene with no
        // SpawnPoint at all aborts the scan.
        if (active.Length == 0)
        {
            active = all;
            Log.Warn(Cat, "没有激活的出生点，只能用全部出生点");
        }
        if (active.Length == 0)
        {
            Log.Error(Cat, "找不到出生点 SpawnPoint，放弃");
            return null;
        }
        Log.Info(Cat, $"出生点: 激活 {active.Length} 个 / 总共 {all.Length} 个");
        Vector3 center = Vector3.zero;
        foreach (SpawnPoint sp in active)
        {
            center += sp.transform.position;
        }
        // Plain average of positions. For example, points at (0,10,0) and (4,12,2) give a center
        // of (2,11,1).
        info.spawnCenter = center / active.Length;
        Log.Info(Cat, $"出生点 {active.Length} 个，中心 {Log.V(info.spawnCenter)}，例: {Path(active[0].transform)} {Log.V(active[0].transform.position)}");

        string hit;
        // Casts down from 30 m above the spawn center and accepts only hits under the first
        // segment; nothing is ignored by root.
        info.spawnGroundY = GroundY(info.spawnCenter, 30f, null, info.segment.transform, out hit);
        // GroundY reports a miss by setting the hit name to its "无" marker. The fallback uses the
        // lowest spawn point minus 1 m; points at y 10.5 and 12 give 9.5.
        if (hit == "无")
        {
            info.spawnGroundY = active.Min(x => x.transform.position.y) - 1f;
        }
        Log.Info(Cat, $"出生点地面 Y = {info.spawnGroundY:F2}（命中 {hit}）");
        // Must run after spawnGroundY is set, because the beach grid's ray start and height cap
        // are both measured from it.
        SampleBeach(info);

        // 营火
        info.campPos = info.campfire.transform.position;
        // Starts 0.5 m above the campfire and casts from 3 m above that. Hits on the campfire's
        // own colliders are skipped, and hits under either the segment or the campfire root are
        // accepted.
        info.campGroundY = GroundY(info.campPos + Vector3.up * 0.5f, 3f, info.campfire.transform, null, out hit, info.segment.transform, info.campRoot.transform);
        Log.Info(Cat, $"营火 {Path(info.campfire.transform)} 位置 {Log.V(info.campPos)}，地面 Y = {info.campGroundY:F2}（命中 {hit}）");
        // This vector is only used to log horizontal distance and height difference.
        Vector3 toCamp = info.campPos - info.spawnCenter;
        Log.Info(Cat, $"出生点→营火: 水平距离 {new Vector2(toCamp.x, toCamp.z).magnitude:F1}m，高度差 {info.campGroundY - info.spawnGroundY:F1}m");

        // These three steps fill edgeMinX/edgeMaxX, seaY/water and the materials;
        // CollectPrototypes below depends on seaY being set already.
        FindEdgeWalls(info);
        FindWater(info);
        FindMaterials(info);

        if (Cfg.DumpHierarchy.Value)
        {
            DumpHierarchy(info);
        }

        // Not wrapped in a try, so an exception while collecting the shore templates ends Run with
        // that exception.
        CollectPrototypes(info);

        // 其他生态
        try
        {
            // CollectBiomes adds the shore kit first, so after a failure info.kits still holds the
            // shore kit plus any biome kits added before the throw.
            CollectBiomes(info);
        }
        catch (Exception e)
        {
            Log.Warn(Cat, "读取其他生态失败，所有岛都用海滩风格: " + e.Message);
        }
        return info;
    }

    // ===== 海滩地形：盖岛时复制原版出生海滩的形状 ==============================

    /// <summary>
    /// 在第一关的 Ground 上面扫一块小网格，记下地面高度作为新岛海滩的形状。
    /// Ground 的碰撞体只在地图本身的范围里，网格超出的地方没有碰撞体就会漏掉。
    /// </summary>
    private static void SampleBeach(SceneInfo info)
    {
        try
        {
            // Only enabled, non-trigger colliders under the child named Ground are tested. Rays go
            // through Collider.Raycast on each one, so no other object in the scene can block a
            // sample.
            List<Collider> cols = [];
            Transform ground = info.segment.transform.Find("Ground");
            if (ground != null)
            {
                cols.AddRange(ground.GetComponentsInChildren<Collider>(true).Where(c => c.enabled && !c.isTrigger));
            }
            if (cols.Count == 0)
            {
                Log.Warn(Cat, "没找到 Ground 的碰撞体，海滩会用平地");
                return;
            }
            const float step = 1f;
            const float half = 72f;
            // With a half-width of 72 and a 1 m step, n = round(144/1)+1 = 145. That gives a
            // 145×145 grid of 21025 samples, with both edges included.
            int n = Mathf.RoundToInt(half * 2f / step) + 1;
            float[] h = new float[n * n];
            // The grid's minimum corner; y is zero because each sample sets its own ray height.
            Vector3 o = new(info.spawnCenter.x - half, 0f, info.spawnCenter.z - half);
            // Rays start 80 m above spawn ground and reach 200 m down, so ground from 80 m above
            // to 120 m below spawn ground can be hit.
            float topY = info.spawnGroundY + 80f;
            // 地面高度最多只取到出生点地面往上 45m
            float maxY = info.spawnGroundY + 45f;
            int hits = 0;
            for (int j = 0; j < n; j++)
            {
                for (int i = 0; i < n; i++)
                {
                    // Sample (i, j) lies i metres along x and j metres along z from the origin.
                    Ray ray = new(new Vector3(o.x + i * step, topY, o.z + j * step), Vector3.down);
                    float y = float.NaN;
                    foreach (Collider c in cols)
                    {
                        // Each Collider.Raycast returns only that collider's own hit, so the
                        // highest y across all colliders is kept as the ground surface.
                        if (c.Raycast(ray, out RaycastHit hit, 200f) && (float.IsNaN(y) || hit.point.y > y))
                        {
                            y = hit.point.y;
                        }
                    }
                    // Row-major storage: the sample at column i and row j goes to index i + j*n.
                    // Misses stay NaN so consumers can tell "no ground" from a real height.
                    if (!float.IsNaN(y))
                    {
                        hits++;
                        // Clamps hills. With spawnGroundY 10 the cap is 55, so a hit at y 70 is
                        // stored as 55.
                        y = Mathf.Min(y, maxY);
                    }
                    // 没碰到地面的记 NaN
                    h[i + j * n] = y;
                }
            }
            // The beach fields are set only after the whole grid succeeds; an exception instead
            // leaves beachH null, which is the flat-ground signal.
            info.beachH = h;
            info.beachN = n;
            info.beachStep = step;
            info.beachR = half;
            info.beachOrigin = o;
            Log.Info(Cat, $"复制原版海滩地形: {n}×{n} 个采样点，命中 {hits} 个（碰撞体 {cols.Count} 个，最高限制在 {maxY:F1}m）");
        }
        catch (Exception e)
        {
            Log.Warn(Cat, "复制海滩地形失败，改用平地: " + e.Message);
            info.beachH = null;
        }
    }

    /// <summary>
    /// 从 from 上方 up 米往下找地形层的地面高度。
    /// 跳过 ignoreRoot 下的和带 PhotonView 或 Item 的碰撞体；只认 mustBeUnder 或 orUnder 下的（都没给就都认）。
    /// 没找到时返回 from.y，hitName 为“无”。
    /// </summary>
    public static float GroundY(Vector3 from, float up, Transform ignoreRoot, Transform mustBeUnder, out string hitName, params Transform[] orUnder)
    {
        hitName = "无";
        // The ray length is up + 400, so it reaches 400 m below from. Only layers in
        // HelperFunctions.terrainMapMask are hit, and triggers are ignored.
        RaycastHit[] hits = Physics.RaycastAll(from + Vector3.up * up, Vector3.down, up + 400f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
        // Physics.RaycastAll returns hits in no set order. Sorting by distance makes the first
        // accepted hit the highest surface under the start point.
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            Transform t = hit.collider.transform;
            if (ignoreRoot != null && t.IsChildOf(ignoreRoot))
            {
                continue;
            }
            // Skips anything belonging to a networked object or an item, so loose items and synced
            // props lying on the ground are never taken as ground.
            if (hit.collider.GetComponentInParent<Photon.Pun.PhotonView>() != null || hit.collider.GetComponentInParent<Item>() != null)
            {
                continue;
            }
            // With no filter at all every remaining hit is accepted; once any filter is given, the
            // hit must lie under mustBeUnder or one of the non-null orUnder roots.
            bool ok = mustBeUnder == null && orUnder.Length == 0;
            if (mustBeUnder != null && t.IsChildOf(mustBeUnder))
            {
                ok = true;
            }
            foreach (Transform r in orUnder)
            {
                if (r != null && t.IsChildOf(r))
                {
                    ok = true;
                }
            }
            if (ok)
            {
                hitName = Path(hit.collider.transform);
                return hit.point.y;
            }
        }
        // Returns from.y, not the raised start point, when no hit passes the filters.
        return from.y;
    }

    /// <summary>按所有 MeshFilter（包括未激活的）的网格算世界空间包围盒。</summary>
    public static Bounds MeshBounds(GameObject root)
    {
        // The box is replaced by the first corner found. If no MeshFilter has a mesh, the result
        // is a zero-size box at the root's position.
        bool first = false;
        Bounds b = new(root.transform.position, Vector3.zero);
        foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mf.sharedMesh == null)
            {
                continue;
            }
            Bounds lb = mf.sharedMesh.bounds;
            Matrix4x4 m = mf.transform.localToWorldMatrix;
            // Transforms all 8 corners of each local mesh box into world space, with bits 0, 1 and
            // 2 of i choosing the x, y and z signs. For a rotated mesh the result encloses the
            // rotated box, so it can be larger than the mesh itself.
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 wp = m.MultiplyPoint3x4(p);
                if (!first)
                {
                    b = new Bounds(wp, Vector3.zero);
                    first = true;
                }
                else
                {
                    b.Encapsulate(wp);
                }
            }
        }
        return b;
    }

    /// <summary>
    /// Union of the world bounds of the renderers found. With none, it is a zero-size box at the
    /// root's position.
    /// </summary>
    public static Bounds CombinedBounds(GameObject root, bool includeInactive)
    {
        bool first = false;
        Bounds b = new(root.transform.position, Vector3.zero);
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(includeInactive))
        {
            if (!first)
            {
                b = r.bounds;
                first = true;
            }
            else
            {
                b.Encapsulate(r.bounds);
            }
        }
        return b;
    }

    // ===== 水面和边界墙 =======================================================

    private static bool NameIsWater(Transform t)
    {
        // Checks the object and up to two parents (three names in all), so children of a water
        // object also count as water.
        for (int i = 0; i < 3 && t != null; i++, t = t.parent)
        {
            string n = t.name.ToLowerInvariant();
            // The "seat" exclusion keeps names such as "Seat_01" out, while "Ocean_Plane" or
            // "SeaSurface" match.
            if (n.Contains("water") || n.Contains("ocean") || (n.Contains("sea") && !n.Contains("seat")))
            {
                return true;
            }
        }
        return false;
    }

    private static void FindEdgeWalls(SceneInfo info)
    {
        // 地图左右两侧的边界墙（名字以 EdgeWall 开头）。
        List<float> xs = [];
        // Only active transforms are searched, so inactive edge walls are never used.
        foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (!t.name.StartsWith("EdgeWall", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // 只看碰撞体
            foreach (Collider c in t.GetComponents<Collider>())
            {
                // World bounds of each collider on the wall object itself; colliders on its
                // children are not read.
                Bounds b = c.bounds;
                Log.Info(Cat, $"地图边界墙 {Path(t)}: center={Log.V(b.center)} size={Log.V(b.size)}");
                // 沿 z 方向的长条墙才算
                if (b.size.z > b.size.x * 3f && b.size.z > 200f)
                {
                    xs.Add(b.center.x);
                }
            }
        }
        // Needs at least two qualifying walls; the leftmost and rightmost wall centers become the
        // usable x range.
        if (xs.Count >= 2)
        {
            info.edgeMinX = xs.Min();
            info.edgeMaxX = xs.Max();
            // 两面墙离得太近就当没找到
            if (info.edgeMaxX - info.edgeMinX < 100f)
            {
                info.edgeMinX = -1e6f;
                info.edgeMaxX = 1e6f;
            }
        }
        // 没认出边界墙就按 x=±176 来
        if (info.edgeMaxX > 1e5f)
        {
            info.edgeMinX = -176f;
            info.edgeMaxX = 176f;
            Log.Warn(Cat, "没认出地图两侧的边界墙，按常见的 x=±176 处理");
        }
        Log.Info(Cat, $"可用宽度: x 从 {info.edgeMinX:F0} 到 {info.edgeMaxX:F0}");
    }

    /// <summary>海平面高度。没水面对象就按出生点地面往下估一点。</summary>
    private static void FindWater(SceneInfo info)
    {
        // Negative infinity marks "no sea surface chosen yet".
        float maxY = float.NegativeInfinity;
        foreach (Renderer r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (!NameIsWater(r.transform))
            {
                continue;
            }
            Bounds b = r.bounds;
            // Skipped only when both horizontal sizes are under 60 m, so a 100×10 strip still
            // counts.
            if (b.size.x < 60f && b.size.z < 60f)
            {
                continue; // 太小的不是海面
            }
            // Every large water renderer is recorded, even ones far from spawn height;
            // HideOriginal leaves all of these visible.
            info.water.Add(r);
            Log.Info(Cat, $"水面候选: {Path(r.transform)} 范围 center={Log.V(b.center)} size={Log.V(b.size)} 材质={r.sharedMaterial?.name}");
            // Only surfaces whose center is within 30 m of spawn ground can set sea level, and a
            // higher top replaces a lower one.
            if (Mathf.Abs(b.center.y - info.spawnGroundY) < 30f && b.max.y > maxY)
            {
                // 很薄的水面取中心，厚的取顶部
                maxY = b.size.y < 5f ? b.center.y : b.max.y;
            }
        }
        if (!float.IsNegativeInfinity(maxY))
        {
            info.seaY = maxY;
            info.waterFound = true;
        }
        else
        {
            // With no water found, sea level is set 1 m below spawn ground.
            info.seaY = info.spawnGroundY - 1f;
            info.waterFound = false;
        }
        Log.Info(Cat, $"海平面 Y = {info.seaY:F2}（{(info.waterFound ? "找到水面" : "没找到水面，按出生点地面估算")}）");
    }

    // ===== 材质：地面、岩石、木头、蘑菇、藤蔓 ==================================

    private static void FindMaterials(SceneInfo info)
    {
        // 原版地面
        Renderer best = null;
        float bestArea = 0f;
        Dictionary<Material, int> rockish = new();
        // Only active renderers in the first segment count, for both the ground pick and the rock
        // count.
        foreach (Renderer r in info.segment.GetComponentsInChildren<Renderer>(false))
        {
            // Only MeshRenderers count, so skinned and particle renderers can never be chosen as
            // the ground.
            if (r is not MeshRenderer)
            {
                continue;
            }
            Bounds b = r.bounds;
            // Footprint area of the world bounds. A renderer named Ground or under Ground gets
            // ×100, so a 300×300 ground (9e6) beats any unnamed renderer with a footprint below
            // 9e6.
            float area = b.size.x * b.size.z;
            // 水平面积最大的当地面，名叫 Ground 的优先
            if (r.name.Equals("Ground", StringComparison.OrdinalIgnoreCase) || r.transform.parent?.name == "Ground")
            {
                area *= 100f;
            }
            if (area > bestArea)
            {
                bestArea = area;
                best = r;
            }
            Material m = r.sharedMaterial;
            if (m == null || m.shader == null)
            {
                continue;
            }
            string key = (m.shader.name + " " + m.name).ToLowerInvariant();
            // Rock materials are counted once per renderer whose bounds diagonal exceeds 4 m, so
            // the material used on the most large objects wins later.
            if (key.Contains("rock"))
            {
                if (b.size.magnitude > 4f)
                {
                    rockish[m] = rockish.TryGetValue(m, out int c) ? c + 1 : 1;
                }
            }
        }

        if (best != null)
        {
            info.topMat = best.sharedMaterial;
            Log.Info(Cat, $"地面渲染器: {Path(best.transform)} 材质 {string.Join(", ", best.sharedMaterials.Select(m => m == null ? "null" : $"{m.name}<{m.shader?.name}>"))}");
            LogMaterial("地面材质", info.topMat);
            MeshFilter mf = best.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
            {
                Mesh m = mf.sharedMesh;
                Log.Info(Cat, $"地面网格 {m.name}: 顶点 {m.vertexCount}，可读={m.isReadable}，有顶点色={m.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Color)}，UV2={m.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.TexCoord1)}");
                // Vertex colors are read only when the mesh is CPU-readable and has a color
                // stream; otherwise the ground colour is left as it was.
                if (m.isReadable && m.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Color))
                {
                    try
                    {
                        Color[] cols = m.colors;
                        Vector3[] norms = m.normals;
                        Vector3[] verts = m.vertices;
                        Color sum = Color.clear;
                        int n = 0;
                        Transform tr = best.transform;
                        // 每 7 个顶点取 1 个：世界空间里朝上、且比出生点地面高 20m 以上的顶点的平均颜色
                        for (int i = 0; i < cols.Length; i += 7)
                        {
                            // The normal check runs only when normals line up with colors. A
                            // world-space normal y of at least 0.85 keeps faces within about 32
                            // degrees of straight up.
                            if (norms.Length == cols.Length && tr.TransformDirection(norms[i]).y < 0.85f)
                            {
                                continue;
                            }
                            // Only vertices at least 20 m above spawn ground are sampled, so the
                            // color comes from high flat ground rather than the beach.
                            if (tr.TransformPoint(verts[i]).y < info.spawnGroundY + 20f)
                            {
                                continue;
                            }
                            sum += cols[i];
                            n++;
                        }
                        if (n > 0)
                        {
                            // The average is stored, and topNeedsColor is set, only when at least
                            // one sampled vertex passed both checks.
                            info.topColor = sum / n;
                            info.topNeedsColor = true;
                        }
                        Log.Info(Cat, $"地面高处平地的平均顶点色 = {info.topColor}（样本 {n}）");
                    }
                    catch (Exception e)
                    {
                        Log.Warn(Cat, "读取地面顶点色失败: " + e.Message);
                    }
                }
            }
        }

        // 岩石材质：用得最多的那个
        if (rockish.Count > 0)
        {
            // OrderByDescending is stable, so materials with equal counts keep the dictionary's
            // enumeration order.
            info.rockMat = rockish.OrderByDescending(kv => kv.Value).First().Key;
            Log.Info(Cat, "岩石材质候选: " + string.Join(", ", rockish.OrderByDescending(kv => kv.Value).Take(6).Select(kv => $"{kv.Key.name}<{kv.Key.shader.name}>×{kv.Value}")));
        }
        // Fallback chain: rock falls back to ground, ground falls back to rock, and when both are
        // missing a solid URP Lit material is created and used for both.
        if (info.rockMat == null)
        {
            info.rockMat = info.topMat;
            Log.Warn(Cat, "没找到岩石材质，岛体改用地面材质");
        }
        if (info.topMat == null)
        {
            info.topMat = info.rockMat;
        }
        if (info.rockMat == null)
        {
            info.rockMat = new Material(Shader.Find("Universal Render Pipeline/Lit")) { color = new Color(0.45f, 0.42f, 0.38f) };
            info.topMat = info.rockMat;
            Log.Error(Cat, "场景里一个可用材质都没找到，使用纯色备用材质（画面会很丑）");
        }
        LogMaterial("岩石材质", info.rockMat);

        // 木头和蘑菇材质：整个场景按路径排序，取第一个名字对得上的
        foreach (Renderer r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None).OrderBy(x => Path(x.transform), StringComparer.Ordinal))
        {
            // Renderers come from the whole scene, inactive ones included, sorted by path so the
            // first name match is the same on every run.
            Material m = r.sharedMaterial;
            if (m == null)
            {
                continue;
            }
            string n = m.name.ToLowerInvariant();
            // Wood and mushroom materials are matched independently, each keeping its first match;
            // either can stay null.
            if (info.woodMat == null && (n.Contains("wood") || n.Contains("plank") || n.Contains("bridge") || n.Contains("log")))
            {
                info.woodMat = m;
            }
            if (info.mushroomMat == null && (n.Contains("shroom") || n.Contains("mushroom")))
            {
                info.mushroomMat = m;
            }
        }

        // First vine plane, in path order, with a non-null material supplies each of the poison
        // and thorn materials independently.
        foreach (VinePlane vp in UnityEngine.Object.FindObjectsByType<VinePlane>(FindObjectsInactive.Include, FindObjectsSortMode.None).OrderBy(x => Path(x.transform), StringComparer.Ordinal))
        {
            if (info.poisonMat == null && vp.vineMatPoison != null)
            {
                info.poisonMat = vp.vineMatPoison;
            }
            if (info.thornMat == null && vp.vineMatThorns != null)
            {
                info.thornMat = vp.vineMatThorns;
            }
        }

        Log.Info(Cat, $"其他材质: 木头={info.woodMat?.name ?? "无"} 蘑菇={info.mushroomMat?.name ?? "无"} 毒藤={info.poisonMat?.name ?? "无"} 荆棘={info.thornMat?.name ?? "无"}");
    }

    private static void LogMaterial(string label, Material m)
    {
        if (m == null)
        {
            Log.Info(Cat, label + ": 无");
            return;
        }
        // Reading shader properties is wrapped so a shader that cannot be queried still logs the
        // material name.
        try
        {
            // 把这个 shader 能接收的属性名列出来，将来知道哪些参数名可以用
            List<string> props = [];
            // At most the first 40 property names are listed, which keeps one log line per
            // material bounded.
            int n = m.shader.GetPropertyCount();
            for (int i = 0; i < n && i < 40; i++)
            {
                props.Add(m.shader.GetPropertyName(i));
            }
            Log.Info(Cat, $"{label}: {m.name} shader={m.shader.name} 关键字=[{string.Join(",", m.shaderKeywords)}] 属性=[{string.Join(",", props)}]");
        }
        catch (Exception e)
        {
            Log.Info(Cat, $"{label}: {m.name}（读取属性失败 {e.Message}）");
        }
    }

    // ===== 整棵层级 =============================================================

    private static void DumpHierarchy(SceneInfo info)
    {
        // All three dumps are built into one string and written as a single log entry.
        StringBuilder sb = new();
        sb.AppendLine("========== 场景层级（前 3 层） ==========");
        foreach (GameObject r in SceneManager.GetActiveScene().GetRootGameObjects())
        {
            // Dump prints depths 0 through 3 inclusive, so each root shows four levels.
            Dump(r.transform, 0, 3, sb);
        }
        sb.AppendLine("========== 第一关分段（前 3 层） ==========");
        Dump(info.segment.transform, 0, 3, sb);
        sb.AppendLine("========== 第一关营火（前 3 层） ==========");
        Dump(info.campRoot.transform, 0, 3, sb);
        Log.Info(Cat, sb.ToString());
    }

    /// <summary>
    /// Recursive depth-first print of one transform per line, indented two spaces per level.
    /// </summary>
    private static void Dump(Transform t, int depth, int maxDepth, StringBuilder sb)
    {
        if (depth > maxDepth)
        {
            return;
        }
        // Counts cover all descendants, inactive ones included, not just the object itself.
        int renderers = t.GetComponentsInChildren<Renderer>(true).Length;
        int cols = t.GetComponentsInChildren<Collider>(true).Length;
        sb.Append(new string(' ', depth * 2)).Append(t.name).Append(t.gameObject.activeInHierarchy ? "" : " [未激活]")
          .Append($"  子物体={t.childCount} 渲染器={renderers} 碰撞体={cols} 位置={Log.V(t.position)}");
        // Missing-script slots show up as null components and are skipped; at most five script
        // type names are shown.
        string[] types = t.GetComponents<MonoBehaviour>().Where(c => c != null).Select(c => c.GetType().Name).Take(5).ToArray();
        if (types.Length > 0)
        {
            sb.Append(" 脚本=[").Append(string.Join(",", types)).Append(']');
        }
        sb.AppendLine();
        // 子物体太多的地方不再往下展开，免得文件太大
        if (t.childCount > 40 && depth >= 1)
        {
            sb.Append(new string(' ', (depth + 1) * 2)).AppendLine($"…（{t.childCount} 个子物体，省略）");
            return;
        }
        for (int i = 0; i < t.childCount; i++)
        {
            Dump(t.GetChild(i), depth + 1, maxDepth, sb);
        }
    }

    // ===== 装饰物原型：盖岛时复制的树、石头、灌木 ================================

    /// <summary>带联机同步、刷物品或出生点的组件：带这些的东西不复制成装饰。</summary>
    private static readonly Type[] NetworkedTypes =
    [
        typeof(Photon.Pun.PhotonView), typeof(Item), typeof(Luggage), typeof(Campfire), typeof(Character),
        typeof(RespawnChest), typeof(JungleVine), typeof(Spawner), typeof(SpawnPoint)
    ];

    /// <summary>联机同步用的那几种组件。</summary>
    private static readonly Type[] NetObjectTypes =
    [
        typeof(Photon.Pun.PhotonView), typeof(Item), typeof(Luggage), typeof(Campfire),
        typeof(Character), typeof(RespawnChest), typeof(JungleVine)
    ];

    // 道具生成器里可采摘、会刷物品的预制体，不能当装饰复制，名字记下来写日志
    public static readonly SortedSet<string> PickableSkipped = new(StringComparer.Ordinal);

    /// <summary>每个分段里可用的碰撞体和它们的世界包围盒，借碰撞体时缓存。</summary>
    private static readonly Dictionary<Transform, List<(Collider c, Bounds world)>> _segColliders = new();

    // 复制出来的碰撞体放到这一层（地形层）
    public static int CloneLayer = -1;

    // 0 碰撞体保留 1 关着的或触发器去掉 2 比模型大的去掉 3 复制的个数
    public static int[] CloneStats = new int[4];

    /// <summary>
    /// Searches the object and all its descendants, inactive ones included, for any synced
    /// component type; CollectPrefabs uses it to drop prefabs.
    /// </summary>
    private static bool IsNetObject(GameObject go)
    {
        foreach (Type t in NetObjectTypes)
        {
            if (go.GetComponentInChildren(t, true) != null)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Stricter than IsNetObject: it also rejects spawners, spawn points and any MonoBehaviour
    /// implementing ISpawner anywhere in the hierarchy.
    /// </summary>
    private static bool HasNetworked(GameObject go)
    {
        foreach (Type t in NetworkedTypes)
        {
            if (go.GetComponentInChildren(t, true) != null)
            {
                return true;
            }
        }
        foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (mb is ISpawner)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 收集海滩的装饰原型：先用第一关的道具预制体，没有就复制分段里的 LOD 模型；
    /// 再找弹跳蘑菇和蜘蛛的模型。原型都放在一个未激活的根物体下。
    /// </summary>
    private static void CollectPrototypes(SceneInfo info)
    {
        // The root is inactive, so every clone placed under it stays inactive in the hierarchy and
        // neither renders nor collides where it is.
        GameObject protoRoot = new("SKI_Prototypes");
        protoRoot.SetActive(false);
        info.protoRoot = protoRoot.transform;
        // PrefabProps is reset here and accumulates across every CollectPrefabs call;
        // CollectBiomes later reads it to learn whether any prefab was adopted so far.
        PrefabProps = 0;
        PickableSkipped.Clear();
        // Shore lists are filled from prefab assets first; the scene-model path below runs only
        // when this returns zero.
        int fromPrefabs = CollectPrefabs(info.segment, info.protoTrees, info.protoRocks, info.protoBushes);
        if (fromPrefabs > 0)
        {
            Log.Info(Cat, $"海滩: 直接用游戏的道具预制体 {fromPrefabs} 种（树 {info.protoTrees.Count}，石头 {info.protoRocks.Count}，灌木 {info.protoBushes.Count}）：" + string.Join(", ", info.protoTrees.Concat(info.protoRocks).Concat(info.protoBushes).Take(10).Select(x => x.name)));
        }

        HashSet<string> names = [];
        List<GameObject> cands = [];
        // Every LOD group in the first segment, inactive ones included, is a candidate scene
        // model.
        foreach (LODGroup lod in info.segment.GetComponentsInChildren<LODGroup>(true))
        {
            cands.Add(lod.gameObject);
        }
        int checkedCount = 0, taken = 0;
        Dictionary<string, int> rejected = new();
        // Counts each rejection reason for the summary log line.
        void Reject(string why) => rejected[why] = rejected.TryGetValue(why, out int n) ? n + 1 : 1;

        // 有道具预制体就不再复制场景里的模型
        if (fromPrefabs > 0)
        {
            cands.Clear();
        }
        foreach (GameObject go in cands)
        {
            checkedCount++;
            // Nested LOD groups are skipped because the outer LOD is its own candidate and already
            // contains them.
            if (go.transform.parent != null && go.transform.parent.GetComponentInParent<LODGroup>() != null)
            {
                Reject("嵌套LOD");
                continue;
            }
            Bounds b = MeshBounds(go);
            // Size is the diagonal of the mesh bounds; models between 0.6 m and 30 m pass.
            if (b.size.magnitude < 0.6f)
            {
                Reject("太小");
                continue;
            }
            if (b.size.magnitude > 30f)
            {
                Reject("太大");
                continue;
            }
            // A model whose center sits less than 0.5 m above sea level is rejected as underwater.
            if (b.center.y < info.seaY + 0.5f)
            {
                Reject("水下");
                continue;
            }
            if (HasNetworked(go))
            {
                Reject("带联机/刷物品脚本");
                continue;
            }
            MeshFilter mf = go.GetComponentInChildren<MeshFilter>();
            // The dedupe key is the mesh name plus the rounded height. Instances of "Rock_A" 3.4 m
            // and 3.6 m tall give keys Rock_A_3 and Rock_A_4, so both are kept.
            string key = (mf != null && mf.sharedMesh != null ? mf.sharedMesh.name : go.name) + "_" + Mathf.RoundToInt(b.size.y);
            if (!names.Add(key))
            {
                Reject("重复");
                continue;
            }
            List<GameObject> list = Classify(go, b, info.protoTrees, info.protoRocks, info.protoBushes, out string cls);
            if (list == null)
            {
                Reject("树冠");
                continue;
            }
            // Each class keeps at most 14 scene-model templates.
            if (list.Count >= 14)
            {
                Reject("该类已满");
                continue;
            }
            // The copy source may be a parent that carries the colliders, not the LOD object
            // itself.
            GameObject src = WithCollision(go, info.segment.transform);
            GameObject clone = MakeStaticClone(src, info.protoRoot);
            if (clone != null)
            {
                // Borrowing runs only when the clone ended up with no enabled solid collider; it
                // copies nearby segment colliders onto the clone.
                BorrowColliders(src, clone, info.segment.transform);
            }
            if (clone == null)
            {
                Reject("复制失败");
                continue;
            }
            list.Add(clone);
            taken++;
            Log.Debug(Cat, "装饰原型[" + cls + "] " + go.name + " 尺寸 " + Log.V(b.size));
        }
        Log.Info(Cat, $"装饰原型: 检查 {checkedCount} 个，采用 {taken} 个（树 {info.protoTrees.Count}，石头 {info.protoRocks.Count}，灌木 {info.protoBushes.Count}）；跳过原因: {string.Join(", ", rejected.Select(kv => kv.Key + "×" + kv.Value))}");

        // 弹跳蘑菇：场景里带弹力的 CollisionModifier
        foreach (CollisionModifier cm in UnityEngine.Object.FindObjectsByType<CollisionModifier>(FindObjectsInactive.Include, FindObjectsSortMode.None).OrderBy(x => Path(x.transform), StringComparer.Ordinal))
        {
            // The lowercased path lets a mushroom be recognized from the name of any ancestor.
            string path = Path(cm.transform).ToLowerInvariant();
            // A knockback of zero or less means no bounce, so such modifiers are never used as the
            // template.
            if (cm.knockback <= 0f)
            {
                continue;
            }
            if (path.Contains("shroom") || path.Contains("mushroom") || cm.bounceAnimator != null)
            {
                info.mushroomTemplate = cm;
                // The whole LOD group is cloned when the modifier has one above it; otherwise only
                // the modifier's object is cloned.
                GameObject model = cm.GetComponentInParent<LODGroup>(true)?.gameObject ?? cm.gameObject;
                info.protoMushroom = MakeStaticClone(model, info.protoRoot);
                Log.Info(Cat, $"弹跳蘑菇模板: {Path(cm.transform)} knockback={cm.knockback} superBouncePow={cm.superBouncePow} towardsFwd={cm.knockbackTowardsFwdVector} coroutine={cm.useBounceCoroutine} sfx={(cm.bounceSFX != null ? cm.bounceSFX.name : "无")} 模型={info.protoMushroom != null}");
                break;
            }
        }
        // 场景里没有的话，用架子蘑菇被打碎后生成的预制体
        if (info.mushroomTemplate == null)
        {
            // Resources.FindObjectsOfTypeAll also returns loaded assets. An invalid scene marks a
            // prefab asset, so scene instances are skipped here.
            foreach (ShelfShroom shelf in Resources.FindObjectsOfTypeAll<ShelfShroom>().OrderBy(x => x.name, StringComparer.Ordinal))
            {
                if (shelf == null || shelf.gameObject.scene.IsValid() || shelf.instantiateOnBreak == null)
                {
                    continue;
                }
                GameObject pf = shelf.instantiateOnBreak;
                CollisionModifier cm = pf.GetComponentInChildren<CollisionModifier>(true);
                if (cm == null || cm.knockback <= 0f)
                {
                    continue;
                }
                info.mushroomTemplate = cm;
                info.protoMushroom = MakeStaticClone(pf, info.protoRoot);
                // mushroomIsPrefab becomes true only when the clone of the break prefab succeeded,
                // even though the template is set either way.
                info.mushroomIsPrefab = info.protoMushroom != null;
                Log.Info(Cat, $"弹跳蘑菇: 用游戏自带的 {pf.name}（来自道具 {shelf.name}）knockback={cm.knockback} 碰撞体 {pf.GetComponentsInChildren<Collider>(true).Length} 个");
                break;
            }
        }
        if (info.mushroomTemplate == null)
        {
            Log.Warn(Cat, "场景里没找到弹跳蘑菇，改用自制蘑菇（参数是估计值）");
        }

        // The first spider in path order whose model field is set and clones without error becomes
        // the template.
        foreach (Spider sp in UnityEngine.Object.FindObjectsByType<Spider>(FindObjectsInactive.Include, FindObjectsSortMode.None).OrderBy(x => Path(x.transform), StringComparer.Ordinal))
        {
            if (sp.spider == null)
            {
                continue;
            }
            info.protoSpider = MakeStaticClone(sp.spider, info.protoRoot);
            if (info.protoSpider != null)
            {
                Log.Info(Cat, "蜘蛛模型: 复制自 " + Path(sp.spider.transform));
                break;
            }
        }
        if (info.protoSpider == null)
        {
            Log.Warn(Cat, "场景里没找到蜘蛛模型，改用自制的");
        }
    }

    /// <summary>
    /// 自己、往上 3 层父物体或任何子物体的名字里带行李箱、宝箱、雕像这类词的算杂物。
    /// </summary>
    public static bool IsJunk(GameObject go)
    {
        // Null input counts as not junk.
        if (go == null)
        {
            return false;
        }
        Transform t = go.transform;
        // Checks the object and up to three ancestors, four names in all.
        for (int i = 0; i < 4 && t != null; i++, t = t.parent)
        {
            if (IsJunkWord(t.name))
            {
                return true;
            }
        }
        // Then every descendant, inactive ones included, so a junk part anywhere inside marks the
        // whole object.
        foreach (Transform c in go.GetComponentsInChildren<Transform>(true))
        {
            if (IsJunkWord(c.name))
            {
                return true;
            }
        }
        return false;
    }

    // 整词匹配：前后不是字母才算，这样 AltarLidRock 这种名字不会因为 lid 被当成杂物
    private static bool Word(string n, string w) => Regex.IsMatch(n, "(^|[^a-z])" + w + "([^a-z]|$)");

    private static bool IsJunkWord(string name)
    {
        // Most words match anywhere in the name; only "lid" needs a whole word, so "box_lid_02"
        // matches.
        string n = name.ToLowerInvariant();
        return n.Contains("luggage") || n.Contains("suitcase") || n.Contains("chest") || n.Contains("clasp") || n.Contains("coffin") || n.Contains("statue")
            || n.Contains("amulet") || n.Contains("balloon") || Word(n, "lid")
            || n.Contains("brackets");
    }

    /// <summary>名字像熔岩、火焰、蒸汽、水这类危险或不该当装饰的东西。</summary>
    private static bool IsHazardName(string name)
    {
        // Lava counts as a hazard only without "rock" or "stone" in the name, so "LavaPool" is a
        // hazard and "LavaRock" is not.
        string n = name.ToLowerInvariant();
        if (n.Contains("lava") && !n.Contains("rock") && !n.Contains("stone"))
        {
            return true;
        }
        // Junk names count as hazards too, so callers that check hazards also drop luggage, chests
        // and statues.
        if (IsJunkWord(n))
        {
            return true;
        }
        return n.Contains("fire") || n.Contains("flame") || n.Contains("vent") || n.Contains("steam") || n.Contains("smoke")
            || n.Contains("eruption") || n.Contains("ember") || n.Contains("water") || n.Contains("ice_wall") || n.Contains("icicle_fall");
    }

    /// <summary>有一个碰撞体至少有模型大小的 35%，又不比模型大很多（空气墙）。</summary>
    private static bool HasRealCollision(GameObject go, Bounds vis)
    {
        // Needs one enabled solid collider between 35% and 180% + 2 m of the visual diagonal. For
        // a 10 m model that is 3.5 m to 20 m; only the four shapes TryWorldBounds reads can pass.
        float need = vis.size.magnitude * 0.35f;
        foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
        {
            if (c == null || !c.enabled || c.isTrigger)
            {
                continue;
            }
            if (TryWorldBounds(c, out Bounds cb) && cb.size.magnitude >= need && cb.size.magnitude <= vis.size.magnitude * 1.8f + 2f)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>可采摘或会刷东西的道具：名字对得上，或有生成器、出生点或交互组件。</summary>
    private static bool IsPickable(GameObject pf)
    {
        // Checks names first, then only components on the root object itself; children are not
        // searched.
        string n = pf.name.ToLowerInvariant();
        if (n.Contains("spawn") || n.Contains("napberr") || n.Contains("snowpile") || n.Contains("snow pile"))
        {
            return true;
        }
        foreach (MonoBehaviour mb in pf.GetComponents<MonoBehaviour>())
        {
            if (mb is ISpawner || mb is SpawnPoint || mb is IInteractible)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 分段里的 PropSpawner 列着一批道具预制体，都带碰撞体和好的材质，
    /// 直接用它们当装饰。返回采用的个数。
    /// </summary>
    private static int CollectPrefabs(GameObject segmentRoot, List<GameObject> trees, List<GameObject> rocks, List<GameObject> bushes)
    {
        // done prevents the same prefab listed by several spawners from being examined twice
        // within one call.
        int taken = 0;
        HashSet<GameObject> done = [];
        // Inactive spawners are included; both the props array and the override list are read.
        foreach (PropSpawner sp in segmentRoot.GetComponentsInChildren<PropSpawner>(true))
        {
            List<GameObject> props = [];
            if (sp.props != null)
            {
                props.AddRange(sp.props);
            }
            if (sp.overridePropsList != null && sp.overridePropsList.gameObjects != null)
            {
                props.AddRange(sp.overridePropsList.gameObjects);
            }
            foreach (GameObject pf in props)
            {
                // A valid scene means a scene instance rather than a prefab asset, so only assets
                // pass; synced prefabs are also dropped.
                if (pf == null || !done.Add(pf) || pf.scene.IsValid() || IsNetObject(pf))
                {
                    continue; // 场景里的不是预制体
                }
                if (IsPickable(pf))
                {
                    PickableSkipped.Add(pf.name);
                    continue;
                }
                if (pf.GetComponentInChildren<MeshFilter>(true) == null)
                {
                    continue;
                }
                Bounds b = MeshBounds(pf);
                // Prefabs must have a mesh diagonal between 0.6 m and 26 m.
                if (b.size.magnitude < 0.6f || b.size.magnitude > 26f)
                {
                    continue;
                }
                string lower = pf.name.ToLowerInvariant();
                if (lower.Contains("spawner") || lower.Contains("luggage") || lower.Contains("item") || IsHazardName(pf.name) || IsJunk(pf))
                {
                    continue;
                }
                List<GameObject> list = Classify(pf, b, trees, rocks, bushes, out string cls);
                // Each class takes at most 16 prefabs.
                if (list == null || list.Count >= 16)
                {
                    continue;
                }
                // The prefab asset itself is stored, not a clone, so these entries are neither
                // placed under protoRoot nor passed through SanitizeColliders.
                list.Add(pf);
                taken++;
            }
        }
        // Adds to the static running total that CollectBiomes checks.
        PrefabProps += taken;
        return taken;
    }

    /// <summary>按生态名字给地面、岩石和树根上色；沙漠、雪原和火山不长树根。</summary>
    private static void Tints(BiomeKit k)
    {
        // The first matching name branch wins; a biome matching none keeps whatever tints and
        // roots setting the kit already had. Channel values above 1 brighten the base colour.
        string n = k.name.ToLowerInvariant();
        if (n.Contains("tropic") || n.Contains("jungle"))
        {
            k.topTint = new Color(0.72f, 1.08f, 0.66f);
            k.rockTint = new Color(0.86f, 0.95f, 0.84f);
            k.rootTint = new Color(0.30f, 0.24f, 0.14f);
        }
        else if (n.Contains("mesa") || n.Contains("desert"))
        {
            k.topTint = new Color(1.30f, 0.98f, 0.66f);
            k.rockTint = new Color(1.22f, 0.92f, 0.70f);
            k.rootTint = new Color(0.45f, 0.32f, 0.20f);
            k.roots = false;
        }
        else if (n.Contains("alpine") || n.Contains("snow") || n.Contains("tundra"))
        {
            k.topTint = new Color(1.45f, 1.5f, 1.6f);
            k.rockTint = new Color(0.9f, 0.95f, 1.08f);
            k.rootTint = new Color(0.62f, 0.68f, 0.76f);
            k.roots = false;
        }
        else if (n.Contains("swamp") || n.Contains("gloom"))
        {
            k.topTint = new Color(0.55f, 0.72f, 0.66f);
            k.rockTint = new Color(0.62f, 0.68f, 0.70f);
            k.rootTint = new Color(0.18f, 0.20f, 0.16f);
        }
        else if (n.Contains("caldera") || n.Contains("volcan") || n.Contains("kiln"))
        {
            k.topTint = new Color(0.55f, 0.46f, 0.42f);
            k.rockTint = new Color(0.42f, 0.36f, 0.34f);
            k.rootTint = new Color(0.20f, 0.12f, 0.08f);
            k.roots = false;
        }
        else if (n.Contains("roots"))
        {
            k.topTint = new Color(0.80f, 0.95f, 0.72f);
            k.rockTint = new Color(0.80f, 0.82f, 0.75f);
            k.rootTint = new Color(0.28f, 0.20f, 0.12f);
        }
    }

    /// <summary>
    /// 后面各分段的生态（跳过 void 和重复的，连海滩最多 4 种）：
    /// 每种记下岩石材质，收集树、石头、灌木的装饰原型，仙人掌尽量带上扎刺组件。
    /// </summary>
    private static void CollectBiomes(SceneInfo info)
    {
        // The shore kit shares the same list objects as info.protoTrees/Rocks/Bushes, so it always
        // mirrors the shore templates.
        BiomeKit shore = new() { name = "Shore", trees = info.protoTrees, rocks = info.protoRocks, bushes = info.protoBushes };
        info.kits.Add(shore);

        MapHandler.MapSegment[] segs = info.map.segments;
        HashSet<string> seen = [];
        // Seeded with the first segment so a later segment that reuses its parent object is
        // skipped.
        HashSet<GameObject> roots = [info.segment];
        // At most four kits in all, shore included, so at most three biome kits are added.
        for (int i = 1; i < segs.Length && info.kits.Count < 4; i++)
        {
            MapHandler.MapSegment s = segs[i];
            if (s == null || s.segmentParent == null || !roots.Add(s.segmentParent))
            {
                continue;
            }
            // Biome names are deduplicated, so two segments of the same biome give one kit; any
            // biome whose name contains "void" is skipped.
            string biome = s.biome.ToString();
            if (biome.ToLowerInvariant().Contains("void") || !seen.Add(biome))
            {
                continue; // 不认识的和重复的都不要
            }

            BiomeKit k = new() { name = biome };
            Tints(k);
            Transform segRoot = s.segmentParent.transform;
            // 岩石材质：这个生态的分段里用得最多的
            Dictionary<Material, int> rockish = new();
            foreach (MeshRenderer r in s.segmentParent.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material m = r.sharedMaterial;
                if (m == null || m.shader == null)
                {
                    continue;
                }
                string key = (m.shader.name + " " + m.name).ToLowerInvariant();
                // Terrain materials are left out before counting rock, stone and cliff materials
                // across all mesh renderers, inactive ones included.
                if (key.Contains("terrain"))
                {
                    continue;
                }
                if (key.Contains("rock") || key.Contains("stone") || key.Contains("cliff"))
                {
                    rockish[m] = rockish.TryGetValue(m, out int c) ? c + 1 : 1;
                }
            }
            if (rockish.Count > 0)
            {
                // Most-used rock material wins, with ties broken by ordinal material name so the
                // choice is repeatable.
                k.rockMat = rockish.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key.name, StringComparer.Ordinal).First().Key;
            }

            HashSet<string> names = [];
            // This call also adds to PrefabProps, so havePrefabs below leaves this segment's
            // prefabs out and counts only those adopted before it.
            int count = CollectPrefabs(s.segmentParent, k.trees, k.rocks, k.bushes);
            bool havePrefabs = PrefabProps > count;
            // 预制体够多（或者海滩也没有预制体）时只用预制体
            bool prefabsOnly = count > 0 && (count >= 10 || !havePrefabs);
            int fromPrefabs = count;
            int fromScene = 0;
            int noCollision = 0;
            int cactusCount = 0;

            // 分段里带扎刺组件的仙人掌：往上找到带 LOD 的那一层整个复制
            if (!prefabsOnly)
            {
                // Sticky cacti already in the segment are cloned first so they keep their sticking
                // component.
                foreach (StickyCactus sc in s.segmentParent.GetComponentsInChildren<StickyCactus>(true))
                {
                    Transform tr = sc.transform;
                    // Climbs at most four parents until the object or its children contain an LOD
                    // group, never stepping onto the segment root.
                    for (int up = 0; up < 4 && tr.parent != null && tr.parent != segRoot && tr.GetComponentInChildren<LODGroup>(true) == null; tr = tr.parent, up++)
                    {
                    }
                    if (tr.GetComponentInChildren<MeshFilter>(true) == null)
                    {
                        continue;
                    }
                    Bounds b = MeshBounds(tr.gameObject);
                    if (b.size.magnitude < 0.6f || b.size.magnitude > 26f || HasNetworked(tr.gameObject))
                    {
                        continue;
                    }
                    MeshFilter mf = tr.GetComponentInChildren<MeshFilter>(true);
                    // The "cactus_" prefix keeps these keys apart from the LOD model keys built
                    // later in the same names set.
                    if (!names.Add("cactus_" + (mf.sharedMesh != null ? mf.sharedMesh.name : tr.name) + "_" + Mathf.RoundToInt(b.size.y)))
                    {
                        continue;
                    }
                    // Breaks once the tree list holds 12 entries, counting prefabs already there.
                    if (k.trees.Count >= 12)
                    {
                        break;
                    }
                    GameObject clone = MakeStaticClone(tr.gameObject, info.protoRoot);
                    if (clone == null)
                    {
                        continue;
                    }
                    // Activated on its own, but still inactive in the hierarchy under the inactive
                    // prototype root.
                    clone.SetActive(true);
                    k.trees.Add(clone);
                    count++;
                    cactusCount++;
                }
            }

            // 分段里有仙人掌模型却没带扎刺组件：用游戏自带的仙人掌预制体
            bool hasCactus = s.segmentParent.GetComponentsInChildren<LODGroup>(true).Any(l => l.name.ToLowerInvariant().Contains("cactus"));
            // Runs only when the segment shows cactus LOD models but none of them carried a sticky
            // component.
            if (!prefabsOnly && cactusCount == 0 && hasCactus)
            {
                // Uses loaded cactus prefab assets, taking each asset's root object, sorted by
                // root name for a repeatable pick.
                foreach (StickyCactus sc in Resources.FindObjectsOfTypeAll<StickyCactus>().Where(x => x != null && !x.gameObject.scene.IsValid()).OrderBy(x => x.transform.root.name, StringComparer.Ordinal))
                {
                    GameObject root = sc.transform.root.gameObject;
                    if (root.GetComponentInChildren<MeshFilter>(true) == null || HasNetworked(root))
                    {
                        continue;
                    }
                    Bounds rb = MeshBounds(root);
                    if (rb.size.magnitude < 0.6f || rb.size.magnitude > 26f || !names.Add("cactusprefab_" + root.name))
                    {
                        continue;
                    }
                    if (k.trees.Count >= 12)
                    {
                        break;
                    }
                    GameObject clone = MakeStaticClone(root, info.protoRoot);
                    if (clone == null)
                    {
                        continue;
                    }
                    clone.SetActive(true);
                    k.trees.Add(clone);
                    count++;
                    cactusCount++;
                }
            }
            if (cactusCount > 0)
            {
                Log.Info(Cat, $"生态 {k.name}: 带扎刺效果的仙人掌 {cactusCount} 种");
            }
            else if (hasCactus && !prefabsOnly)
            {
                Log.Warn(Cat, $"生态 {k.name}: 没找到带扎刺组件的仙人掌，仙人掌只有碰撞没有扎刺");
            }

            // 分段里的 LOD 模型
            foreach (LODGroup lod in prefabsOnly ? new LODGroup[0] : s.segmentParent.GetComponentsInChildren<LODGroup>(true))
            {
                // Scene LOD models are skipped entirely when prefabsOnly is set, because the loop
                // then runs over an empty array.
                GameObject go = lod.gameObject;
                // 嵌在别的 LOD 里的归父级算
                if (go.transform.parent != null && go.transform.parent.GetComponentInParent<LODGroup>(true) != null)
                {
                    // Nested LODs are counted with their outer LOD.
                    continue;
                }
                Bounds b = MeshBounds(go);
                if (b.size.magnitude < 0.6f || b.size.magnitude > 26f || HasNetworked(go))
                {
                    continue;
                }
                MeshFilter mf = go.GetComponentInChildren<MeshFilter>(true);
                string key = (mf != null && mf.sharedMesh != null ? mf.sharedMesh.name : go.name) + "_" + Mathf.RoundToInt(b.size.y);
                if (!names.Add(key))
                {
                    continue;
                }
                // Cactus models are skipped once a sticky cactus exists, so plain copies do not
                // crowd out the ones with the component.
                if (cactusCount > 0 && go.name.ToLowerInvariant().Contains("cactus"))
                {
                    continue; // 已经有带扎刺的仙人掌了
                }
                // Pickable and hazard filtering applies only when prefabs exist; without prefabs
                // every LOD model may be used.
                if (havePrefabs && (IsPickable(go) || IsHazardName(go.name)))
                {
                    continue;
                }
                List<GameObject> list = Classify(go, b, k.trees, k.rocks, k.bushes, out _);
                // Scene models are capped at 12 per class, counting entries already in the list.
                if (list == null || list.Count >= 12)
                {
                    continue;
                }
                GameObject src = WithCollision(go, segRoot);
                if (IsJunk(go) || IsJunk(src))
                {
                    continue;
                }
                // When prefabs exist, trees and rocks must already have solid collision of
                // matching size; bushes are exempt.
                if (havePrefabs && list != k.bushes && !HasRealCollision(src, b))
                {
                    noCollision++;
                    continue;
                }
                GameObject clone = MakeStaticClone(src, info.protoRoot);
                // Colliders are borrowed only in the no-prefab case; with prefabs, models without
                // their own collision are dropped instead.
                if (clone != null && !havePrefabs)
                {
                    BorrowColliders(src, clone, segRoot);
                }
                if (clone == null)
                {
                    continue;
                }
                // Checked again on the clone because SanitizeColliders may have removed oversized
                // colliders the source still had.
                if (havePrefabs && list != k.bushes && !HasRealCollision(clone, b))
                {
                    UnityEngine.Object.DestroyImmediate(clone);
                    noCollision++;
                    continue;
                }
                if (havePrefabs)
                {
                    fromScene++;
                }
                clone.SetActive(true);
                list.Add(clone);
                count++;
            }

            // 预制体太少时，再从分段里找自带碰撞的模型补树和石头
            if (havePrefabs && !prefabsOnly && k.trees.Count + k.rocks.Count < 10)
            {
                // Walks every transform in the segment, stopping after 20000 visits or once trees
                // and rocks together reach 16.
                int visited = 0;
                HashSet<Transform> taken = [];
                foreach (Transform tr in s.segmentParent.GetComponentsInChildren<Transform>(true))
                {
                    if (++visited > 20000 || k.trees.Count + k.rocks.Count >= 16)
                    {
                        break;
                    }
                    // Objects whose parent has fewer than three children are skipped, as are the
                    // segment root and roots without a parent.
                    if (tr == segRoot || tr.parent == null || tr.parent.childCount < 3)
                    {
                        continue;
                    }
                    if (tr.GetComponent<MeshFilter>() == null && tr.GetComponent<LODGroup>() == null)
                    {
                        continue;
                    }
                    // 已经复制过的物体下面的不再要
                    bool under = false;
                    // Anything inside an object already cloned in this pass is skipped, so one
                    // model is not added twice through its parts.
                    for (Transform p = tr.parent; p != null && p != segRoot; p = p.parent)
                    {
                        if (taken.Contains(p))
                        {
                            under = true;
                            break;
                        }
                    }
                    if (under)
                    {
                        continue;
                    }
                    GameObject go = tr.gameObject;
                    string lower = go.name.ToLowerInvariant();
                    // Drops decals, volumes, terrain and ground by name, and any object with more
                    // than 12 renderers, treating it as a group.
                    if (lower.Contains("decal") || lower.Contains("fog") || lower.Contains("collider") || lower.Contains("trigger") || lower.Contains("volume") || lower.Contains("terrain") || lower.Contains("ground") || go.GetComponentsInChildren<Renderer>(true).Length > 12)
                    {
                        continue;
                    }
                    Bounds b = MeshBounds(go);
                    // This pass requires a larger minimum diagonal of 1.2 m, and also rejects
                    // networked, pickable and hazard objects.
                    if (b.size.magnitude < 1.2f || b.size.magnitude > 26f || HasNetworked(go) || IsPickable(go) || IsHazardName(go.name))
                    {
                        continue;
                    }
                    MeshFilter mf = go.GetComponentInChildren<MeshFilter>(true);
                    string key = (mf != null && mf.sharedMesh != null ? mf.sharedMesh.name : go.name) + "_" + Mathf.RoundToInt(b.size.y);
                    if (!names.Add(key))
                    {
                        continue;
                    }
                    List<GameObject> list = Classify(go, b, k.trees, k.rocks, k.bushes, out _);
                    // Bushes are never added here, and each list accepts at most 10 entries from
                    // this pass.
                    if (list == null || list == k.bushes || list.Count >= 10)
                    {
                        continue;
                    }
                    GameObject src = WithCollision(go, segRoot);
                    if (IsJunk(go) || IsJunk(src))
                    {
                        continue;
                    }
                    if (!HasRealCollision(src, b))
                    {
                        noCollision++;
                        continue;
                    }
                    GameObject clone = MakeStaticClone(src, info.protoRoot);
                    if (clone == null)
                    {
                        continue;
                    }
                    if (!HasRealCollision(clone, b))
                    {
                        UnityEngine.Object.DestroyImmediate(clone);
                        noCollision++;
                        continue;
                    }
                    clone.SetActive(true);
                    list.Add(clone);
                    taken.Add(tr);
                    count++;
                    fromScene++;
                }
            }

            // The kit is added even when it ended up with no decorations.
            info.kits.Add(k);
            if (havePrefabs && !prefabsOnly)
            {
                Log.Info(Cat, $"生态 {k.name}: 预制体只有 {fromPrefabs} 种，从场景里补了 {fromScene} 种自带碰撞的模型（没有自己碰撞、不要的 {noCollision} 个）");
            }
            Log.Info(Cat, $"生态 {k.name}: {(prefabsOnly ? "直接用游戏预制体" : havePrefabs ? "预制体 + 场景模型" : "复制场景里的模型")}，岩石材质 {(k.rockMat != null ? k.rockMat.name : "无（用海滩岩石染色）")}，装饰 树 {k.trees.Count} 石头 {k.rocks.Count} 灌木 {k.bushes.Count}（共 {count}）"
                + (count > 0 ? "，例: " + string.Join(", ", k.trees.Concat(k.rocks).Concat(k.bushes).Take(6).Select(x => x.name)) : ""));
        }
        Log.Info(Cat, "浮岛分层: " + string.Join(" → ", info.kits.Select(k => k.name)));
        if (PickableSkipped.Count > 0)
        {
            Log.Info(Cat, "不当装饰用的可采摘/刷物品预制体: " + string.Join(", ", PickableSkipped));
        }
        Log.Info(Cat, $"复制装饰的碰撞: 复制 {CloneStats[3]} 个，保留碰撞体 {CloneStats[0]}，去掉关闭/触发器 {CloneStats[1]}，去掉比模型大的(空气墙) {CloneStats[2]}；从关卡里找到并带上原版碰撞的 {BorrowedProps} 个（碰撞体 {BorrowedColliders} 个）");
    }

    /// <summary>
    /// 复制品自己没有可用的碰撞体时，从分段里找完全落在模型包围盒（再放大 8%+0.6m）里的碰撞体，
    /// 按原来的相对位置复制到复制品上。
    /// </summary>
    private static void BorrowColliders(GameObject src, GameObject clone, Transform segment)
    {
        // 自己已经带碰撞体了就不要再借
        if (clone.GetComponentsInChildren<Collider>(true).Any(c => c.enabled && !c.isTrigger))
        {
            // A clone that already has an enabled solid collider needs nothing borrowed.
            return;
        }
        // Segment colliders and their shape bounds are gathered once per segment per Run and
        // reused for every clone from that segment.
        if (!_segColliders.TryGetValue(segment, out List<(Collider c, Bounds world)> list))
        {
            list = [];
            foreach (Collider c in segment.GetComponentsInChildren<Collider>(true))
            {
                if (c == null || !c.enabled || c.isTrigger || !TryWorldBounds(c, out Bounds b))
                {
                    continue;
                }
                list.Add((c, b));
            }
            _segColliders[segment] = list;
        }
        Bounds visual = MeshBounds(src);
        // A model with almost no visual size cannot frame any collider, so nothing is borrowed.
        if (visual.size.sqrMagnitude < 0.01f)
        {
            return;
        }
        Bounds box = visual;
        // Bounds.Expand grows the total size, so a 10 m model grows by 0.6 + 0.8 = 1.4 m, that is
        // 0.7 m on each side.
        box.Expand(0.6f + visual.size.magnitude * 0.08f);
        // Later placements are expressed relative to src, so copies land at the same offset
        // relative to the clone's root.
        Matrix4x4 toLocal = src.transform.worldToLocalMatrix;
        int added = 0;
        foreach ((Collider col, Bounds cb) in list)
        {
            // Colliders inside src itself are skipped.
            if (col.transform.IsChildOf(src.transform))
            {
                continue;
            }
            // Only colliders lying completely inside the widened box are borrowed; one sticking
            // out is ignored.
            if (box.Contains(cb.min) && box.Contains(cb.max))
            {
                // Tiny colliders are skipped; for a 10 m model anything under 1.2 m diagonal is
                // ignored.
                if (cb.size.magnitude < visual.size.magnitude * 0.12f)
                {
                    continue;
                }
                // Maps the collider's local space into src's local space, so the copy keeps its
                // placement relative to the model.
                Matrix4x4 m = toLocal * col.transform.localToWorldMatrix;
                GameObject go;
                // A leaf object holding only colliders is duplicated whole, which also carries
                // over any extra collider components on it.
                if (col.GetComponent<Renderer>() == null && col.transform.childCount == 0)
                {
                    // 只有碰撞体的物体整个复制过来，去掉脚本和刚体
                    go = UnityEngine.Object.Instantiate(col.gameObject, clone.transform, false);
                    foreach (Component comp in go.GetComponents<Component>())
                    {
                        // Keeps bounce and cactus behaviours and colliders on the copy, removing
                        // every other behaviour.
                        if (comp is Behaviour && comp is not CollisionModifier && comp is not StickyCactus && comp is not Collider)
                        {
                            UnityEngine.Object.DestroyImmediate(comp);
                        }
                    }
                    // Rigidbodies are removed so the borrowed collision stays static.
                    foreach (Rigidbody rb in go.GetComponents<Rigidbody>())
                    {
                        UnityEngine.Object.DestroyImmediate(rb);
                    }
                }
                else if (col is BoxCollider bc)
                {
                    // Objects that also render or have children get a fresh collider of the same
                    // shape instead, so no visuals are copied.
                    go = new GameObject("Col_" + col.name);
                    go.transform.SetParent(clone.transform, false);
                    BoxCollider nc = go.AddComponent<BoxCollider>();
                    nc.center = bc.center; nc.size = bc.size;
                }
                else if (col is SphereCollider sc)
                {
                    go = new GameObject("Col_" + col.name);
                    go.transform.SetParent(clone.transform, false);
                    SphereCollider nc = go.AddComponent<SphereCollider>();
                    nc.center = sc.center; nc.radius = sc.radius;
                }
                else if (col is CapsuleCollider cc)
                {
                    go = new GameObject("Col_" + col.name);
                    go.transform.SetParent(clone.transform, false);
                    CapsuleCollider nc = go.AddComponent<CapsuleCollider>();
                    nc.center = cc.center; nc.radius = cc.radius; nc.height = cc.height; nc.direction = cc.direction;
                }
                else if (col is MeshCollider mc)
                {
                    go = new GameObject("Col_" + col.name);
                    go.transform.SetParent(clone.transform, false);
                    MeshCollider nc = go.AddComponent<MeshCollider>();
                    // Mesh colliders share the source mesh and keep its convex flag.
                    nc.sharedMesh = mc.sharedMesh; nc.convex = mc.convex;
                }
                else
                {
                    // Collider types other than these four are not copied.
                    continue;
                }
                go.name = "Col_" + col.name;
                // Position comes from the matrix's translation column; rotation and scale are
                // decomposed from it, so any skew in the source chain is lost.
                go.transform.localPosition = m.GetColumn(3);
                go.transform.localRotation = m.rotation;
                go.transform.localScale = m.lossyScale;
                go.SetActive(true);
                // Borrowed colliders join the clone layer, like the clone's own sanitized
                // colliders.
                if (CloneLayer >= 0)
                    go.layer = CloneLayer;
                added++;
            }
        }
        // BorrowedProps counts clones that received at least one collider; BorrowedColliders
        // counts the colliders themselves.
        if (added > 0)
        {
            BorrowedProps++;
            BorrowedColliders += added;
        }
    }

    /// <summary>
    /// 自己没有可用碰撞体时，往上最多找两层带碰撞体的父物体（有的道具碰撞体在父物体上）。
    /// 到了 stopAt、子物体太多、太大或带联机组件就停，返回自己。
    /// </summary>
    private static GameObject WithCollision(GameObject go, Transform stopAt)
    {
        // An object that already has an enabled solid collider is returned unchanged.
        if (go.GetComponentsInChildren<Collider>(true).Any(c => c.enabled && !c.isTrigger))
        {
            return go;
        }
        Transform t = go.transform;
        // Climbs at most two parents.
        for (int i = 0; i < 2; i++)
        {
            if (t.parent == null || t.parent == stopAt)
            {
                break;
            }
            t = t.parent;
            // A parent with more than four children is taken to be a whole group, and the search
            // stops.
            if (t.childCount > 4)
            {
                break; // 子物体太多的是一整组，不要
            }
            if (t.GetComponentsInChildren<Collider>(true).Any(c => c.enabled && !c.isTrigger))
            {
                // 太大或带联机组件的不要
                Bounds wb = MeshBounds(t.gameObject);
                // A parent wider than 30 m or holding networked components ends the search, and
                // the original object is returned.
                if (wb.size.magnitude > 30f || HasNetworked(t.gameObject))
                {
                    break;
                }
                return t.gameObject;
            }
        }
        return go;
    }

    /// <summary>分段里的装饰物按名字和形状归到灌木/树/石头里；蘑菇、发光的、树冠等不要。cls 返回归去了哪一类。</summary>
    private static List<GameObject> Classify(GameObject go, Bounds b, List<GameObject> trees, List<GameObject> rocks, List<GameObject> bushes, out string cls)
    {
        // Rules run in order and the first match wins: "PalmTreeLog" becomes a tree because the
        // tree check comes before the log check.
        float h = b.size.y;
        float wide = Mathf.Max(b.size.x, b.size.z);
        string name = go.name.ToLowerInvariant();
        cls = null;
        if (name.Contains("shroom") || name.Contains("bounce") || name.Contains("geyser") || name.Contains("jelly"))
        {
            return null; // 有专门做好的装饰用，不要重复
        }
        if (name.Contains("light") || name.Contains("glow") || name.Contains("fake") || name.Contains("poison") || name.Contains("ivy"))
        {
            return null;
        }
        if (name.Contains("crown") || name.Contains("canopy") || name.Contains("leaves") || name.Contains("foliage"))
        {
            return null; // 树冠
        }
        // Reeds, cattails and berry bushes go to bushes before any tree word is checked.
        if (name.Contains("cattail") || name.Contains("reed") || name.Contains("berrybush"))
        {
            cls = "灌木";
            return bushes;
        }
        if (name.Contains("willow") || name.Contains("palm") || name.Contains("tree") || name.Contains("pine") || name.Contains("bamboo"))
        {
            cls = "树";
            return trees;
        }
        if (name.Contains("leaves") || name.Contains("leaf") || name.Contains("foliage") || name.Contains("canopy") || name.Contains("crown"))
        {
            return null; // 树冠或树叶
        }
        if (name.Contains("weed") || name.Contains("grass") || name.Contains("fern") || name.Contains("flower"))
        {
            cls = "灌木";
            return bushes;
        }
        // Fallen wood is grouped with rocks, so it is placed as ground clutter.
        if (name.Contains("driftwood") || name.Contains("log") || name.Contains("wood") || name.Contains("branch"))
        {
            cls = "石头";
            return rocks;
        }
        if (name.Contains("rock") || name.Contains("stone") || name.Contains("boulder") || name.Contains("cliff") || name.Contains("basalt") || name.Contains("column") || name.Contains("pillar"))
        {
            cls = "石头";
            return rocks;
        }
        if (name.Contains("palm") || name.Contains("tree") || name.Contains("trunk") || name.Contains("cactus") || name.Contains("pine"))
        {
            cls = "树";
            return trees;
        }
        // Shape fallback for unknown names: a model 6 m tall and 5 m wide goes to rocks because 6
        // > 4.5 and 6 > 4.
        if (h > 4.5f && h > wide * 0.8f)
        {
            cls = "石头";
            return rocks;
        }
        // A model 2 m tall and 3 m wide also goes to rocks; one 4 m tall and 2 m wide reaches the
        // tree default.
        if (wide > h)
        {
            cls = "石头";
            return rocks; // 宽比高大的归石头
        }
        cls = "树";
        return trees;
    }

    /// <summary>
    /// 复制一个装饰物当原型：去掉脚本和其他组件，只留网格、渲染器、碰撞体、LOD
    /// 以及弹跳（CollisionModifier）和扎刺（StickyCactus）组件，再整理碰撞体。
    /// </summary>
    public static GameObject MakeStaticClone(GameObject src, Transform parentInactive)
    {
        try
        {
            // Instantiated under the inactive prototype root with worldPositionStays false, so the
            // clone is inactive and gets reset below.
            GameObject clone = UnityEngine.Object.Instantiate(src, parentInactive, false);
            clone.name = src.name;
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            // Local scale is set to the source's world scale, so under an unscaled root the clone
            // has the same world size as the original.
            clone.transform.localScale = src.transform.lossyScale;

            // 组件之间有依赖，一次删不干净就再来一轮；前两轮只删脚本
            for (int pass = 0; pass < 4; pass++)
            {
                // Passes 0 and 1 remove only Behaviours, such as scripts and audio sources. Passes
                // 2 and 3 also remove other components, such as rigidbodies, that may have
                // depended on a removed script.
                bool any = false;
                foreach (Component c in clone.GetComponentsInChildren<Component>(true))
                {
                    // Meshes, colliders, LOD groups and non-particle renderers always stay.
                    if (c == null || c is Transform or MeshFilter or Collider or LODGroup)
                    {
                        continue;
                    }
                    if (c is Renderer && c is not ParticleSystemRenderer)
                    {
                        continue;
                    }
                    if (c is CollisionModifier or StickyCactus)
                    {
                        continue;
                    }
                    if (pass < 2 && c is not Behaviour)
                    {
                        continue;
                    }
                    // A component that cannot be removed yet does not abort the clone; a later
                    // pass tries again.
                    try
                    {
                        UnityEngine.Object.DestroyImmediate(c);
                        any = true;
                    }
                    catch
                    {
                    }
                }
                // Passes 0 and 1 always run; from pass 2 on, the loop stops as soon as a pass
                // removes nothing.
                if (!any && pass >= 2)
                {
                    break;
                }
            }

            // Any renderer disabled in the source is turned back on in the clone.
            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = true;
            }

            // The whole clone is inside a try, so any failure gives null and a warning instead of
            // an exception.
            SanitizeColliders(clone);
            return clone;
        }
        catch (Exception e)
        {
            Log.Warn(Cat, "复制 " + src.name + " 失败: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// 关着的和触发器碰撞体删掉；比模型包围盒（放大 10%+1.5m）还大的删掉（空气墙），
    /// 带 CollisionModifier 的不查大小。留下的放到 CloneLayer 层。
    /// </summary>
    private static void SanitizeColliders(GameObject clone)
    {
        // Counts every clone passed through here, prototypes and mushroom or spider models alike.
        CloneStats[3]++; // 复制的装饰物个数，日志用
        Bounds visual = MeshBounds(clone);
        Bounds limit = visual;
        // Each axis grows by 1.5 m plus 10% of its size. A 10×4×10 mesh gets a limit of
        // 12.5×5.9×12.5.
        limit.Expand(new Vector3(1.5f, 1.5f, 1.5f) + visual.size * 0.1f);
        Collider[] cols = clone.GetComponentsInChildren<Collider>(true);
        foreach (Collider col in cols)
        {
            if (col == null)
            {
                continue;
            }
            // Disabled and trigger colliders are destroyed outright, since a static decoration
            // keeps only solid collision.
            if (!col.enabled || col.isTrigger)
            {
                UnityEngine.Object.DestroyImmediate(col);
                CloneStats[1]++;
                continue;
            }
            // Colliders on bounce objects keep any size; others whose shape bounds reach outside
            // the limit box are removed as invisible walls.
            if (col.GetComponent<CollisionModifier>() == null && TryWorldBounds(col, out Bounds cb) && (!limit.Contains(cb.min) || !limit.Contains(cb.max)))
            {
                UnityEngine.Object.DestroyImmediate(col);
                CloneStats[2]++;
                continue;
            }
            // Kept colliders go to CloneLayer when it is valid, so decorations collide like
            // terrain.
            if (CloneLayer >= 0)
            {
                col.gameObject.layer = CloneLayer;
            }
            CloneStats[0]++;
        }
    }

    /// <summary>按碰撞体自己的形状参数算世界空间包围盒（不管有没有启用）：Box、Sphere、Capsule、Mesh 四种。</summary>
    private static bool TryWorldBounds(Collider col, out Bounds b)
    {
        // Builds world bounds from the collider's own shape fields, so it works on disabled
        // colliders and in prefabs too.
        b = default;
        Matrix4x4 m = col.transform.localToWorldMatrix;
        Vector3 c, e;
        if (col is BoxCollider bc)
        {
            c = bc.center;
            e = bc.size * 0.5f;
        }
        else if (col is SphereCollider sc)
        {
            c = sc.center;
            e = Vector3.one * sc.radius;
        }
        else if (col is CapsuleCollider cc)
        {
            c = cc.center;
            e = Vector3.one * cc.radius;
            // A capsule's long axis extent is the larger of radius and half height. Radius 0.5,
            // height 3, direction 1 give extents (0.5, 1.5, 0.5).
            if (cc.direction == 0)
            {
                e.x = Mathf.Max(cc.radius, cc.height * 0.5f);
            }
            else if (cc.direction == 1)
            {
                e.y = Mathf.Max(cc.radius, cc.height * 0.5f);
            }
            else
            {
                e.z = Mathf.Max(cc.radius, cc.height * 0.5f);
            }
        }
        else if (col is MeshCollider mc)
        {
            // A mesh collider without a mesh has no shape, so it reports failure.
            if (mc.sharedMesh == null)
            {
                return false;
            }
            c = mc.sharedMesh.bounds.center;
            e = mc.sharedMesh.bounds.extents;
        }
        else
        {
            return false;
        }
        bool first = false;
        // The same 8-corner transform as MeshBounds, with the result enclosing the rotated box.
        for (int i = 0; i < 8; i++)
        {
            Vector3 p = m.MultiplyPoint3x4(c + Vector3.Scale(e, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            if (!first)
            {
                b = new Bounds(p, Vector3.zero);
                first = true;
            }
            else
            {
                b.Encapsulate(p);
            }
        }
        return true;
    }

    // ===== 隐藏原版第一关 =======================================================

    /// <summary>
    /// 隐藏原版第一关：出生点 keepRadius 以内、不太大也不太高的东西留着，
    /// 其余的渲染器、碰撞体和音源关掉，刷新点、物品、藤蔓等停用。
    /// 营火区只留营火周围 throneRadius 以内的东西。
    /// relocate 里的物体不停用；blocked 对海滩范围内的东西返回 true 时也隐藏。
    /// </summary>
    public static void HideOriginal(SceneInfo info, float keepRadius, float throneRadius, HashSet<GameObject> relocate, System.Func<Bounds, bool> blocked = null)
    {
        Vector3 S = info.spawnCenter;
        Vector3 C = info.campPos;
        int rHidden = 0, rKeep = 0, cHidden = 0, cKeep = 0, gHidden = 0, asHidden = 0;

        // Keeps beach objects within keepRadius of spawn horizontally, with a diagonal under 70 m
        // and a center below spawn ground + 25 m. blocked can still hide those up to 60 m.
        bool KeepSpot(Bounds b)
        {
            Vector2 dSp = new(b.center.x - S.x, b.center.z - S.z);
            if (dSp.magnitude <= keepRadius && b.size.magnitude < 70f && b.center.y < info.spawnGroundY + 25f)
            {
                if (blocked != null && b.size.magnitude <= 60f && blocked(b))
                    return false;
                return true;
            }
            return false;
        }
        // With throneRadius 10, an object is kept when its center lies within 9 m of the campfire,
        // within 25 m of campfire ground in height, and its diagonal is under 22 m.
        bool KeepSpotCamp(Bounds b)
        {
            Vector2 dC = new(b.center.x - C.x, b.center.z - C.z);
            if (dC.magnitude <= throneRadius - 1f && Mathf.Abs(b.center.y - info.campGroundY) < 25f)
            {
                return b.size.magnitude < throneRadius * 2.2f;
            }
            return false;
        }

        // 按 LOD 组或小的父物体成组判断，一组要么全留要么全藏
        Transform segT = info.segment.transform;
        // Climbs to the outermost LOD group inside the segment, then up through small parents (12
        // children or fewer, not spawners or groupers), so an object's parts are decided together.
        Transform Cluster(Transform t)
        {
            LODGroup lg = t.GetComponentInParent<LODGroup>(true);
            if (lg != null && lg.transform != segT && lg.transform.IsChildOf(segT))
                t = lg.transform;
            while (t.parent != null && t.parent != segT && t.parent.childCount <= 12 && t.parent.GetComponent<PropSpawner>() == null && t.parent.GetComponent<PropGrouper>() == null)
                t = t.parent;
            return t;
        }
        Dictionary<Transform, bool> decided = [];
        // Returns true to keep. Each cluster root is decided once and cached, so every renderer
        // and collider of a cluster gets the same answer.
        bool KeepCluster(Transform root)
        {
            if (decided.TryGetValue(root, out bool v))
            {
                return v;
            }
            Bounds b = MeshBounds(root.gameObject);
            // Objects with no mesh, such as collider-only ones, are measured from their collider
            // bounds instead.
            if (b.size.sqrMagnitude < 0.01f)
            {
                bool first = false;
                foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
                {
                    if (!first) { b = c.bounds; first = true; }
                    else b.Encapsulate(c.bounds);
                }
            }
            v = NameIsWater(root) || KeepSpot(b);
            decided[root] = v;
            return v;
        }
        // relocate 里的物体之后要搬走，不停用
        bool Keeps(Transform t)
        {
            // Anything inside a relocate object is kept regardless of position.
            for (Transform q = t; q != null; q = q.parent)
            {
                if (relocate.Contains(q.gameObject))
                {
                    return true;
                }
            }
            // Otherwise kept only when its position falls in the beach keep spot, tested as a 1 m
            // box.
            return KeepSpot(new Bounds(t.position, Vector3.one));
        }

        // Water renderers are kept first, before the enabled check, so they are counted as kept
        // even if already off.
        foreach (Renderer r in info.segment.GetComponentsInChildren<Renderer>(true))
        {
            // 水面一律留着
            if (info.water.Contains(r) || NameIsWater(r.transform)) { rKeep++; continue; }
            // Renderers that were already off are left alone and not recorded, so info.hidden
            // lists only what this call switched off.
            if (!r.enabled) continue;
            if (KeepCluster(Cluster(r.transform))) { rKeep++; continue; }
            r.enabled = false;
            rHidden++;
            info.hidden.Add(r);
        }
        foreach (Collider c in info.segment.GetComponentsInChildren<Collider>(true))
        {
            if (!c.enabled) continue;
            // Colliders are tested for water by name only, not against info.water.
            if (NameIsWater(c.transform)) { cKeep++; continue; }
            if (KeepCluster(Cluster(c.transform))) { cKeep++; continue; }
            c.enabled = false;
            cHidden++;
            info.hidden.Add(c);
        }
        // Audio sources are judged by their own position only, without clustering; every one
        // outside the keep spot is disabled and recorded.
        foreach (AudioSource a in info.segment.GetComponentsInChildren<AudioSource>(true))
        {
            Vector3 p = a.transform.position;
            if (KeepSpot(new Bounds(p, Vector3.one)))
                continue;
            a.enabled = false;
            asHidden++;
            info.hidden.Add(a);
        }
        // Gameplay objects go through the same relocate and keep-spot test as positions, not
        // through the cluster cache.
        gHidden += DeactivateGameplay(info.segment.transform, Keeps);
        Log.Info(Cat, $"隐藏原版第一关: 渲染器 隐藏 {rHidden} / 保留 {rKeep}，碰撞体 隐藏 {cHidden} / 保留 {cKeep}，音源 {asHidden}，刷新点/物品/藤蔓 停用 {gHidden}（海滩保留半径 {keepRadius}m）");

        // 营火区
        int campRHidden = 0, campCHidden = 0, campRKeep = 0, campGHidden = 0;
        // The camp area is judged separately, against the campfire position and throneRadius.
        Transform campTf = info.campfire.transform;
        Transform campRootT = info.campRoot.transform;
        Dictionary<Transform, bool> campDecided = [];

        // Same clustering rule as Cluster, but bounded by the campfire root instead of the
        // segment.
        Transform CampCluster(Transform t)
        {
            LODGroup lg = t.GetComponentInParent<LODGroup>(true);
            if (lg != null && lg.transform != campRootT && lg.transform.IsChildOf(campRootT))
                t = lg.transform;
            while (t.parent != null && t.parent != campRootT && t.parent.childCount <= 12 && t.parent.GetComponent<PropSpawner>() == null && t.parent.GetComponent<PropGrouper>() == null)
                t = t.parent;
            return t;
        }

        // Anything under the campfire, or whose cluster contains or sits inside it, is always
        // kept; other clusters are decided once by KeepSpotCamp and cached.
        bool InCamp(Transform t)
        {
            if (t.IsChildOf(campTf))
                return true;
            Transform root = CampCluster(t);
            if (root.IsChildOf(campTf) || campTf.IsChildOf(root))
                return true;
            if (campDecided.TryGetValue(root, out bool v))
                return v;
            Bounds b = MeshBounds(root.gameObject);
            if (b.size.sqrMagnitude < 0.01f)
            {
                bool first = false;
                foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
                {
                    if (!first)
                    {
                        b = c.bounds;
                        first = true;
                    }
                    else
                    {
                        b.Encapsulate(c.bounds);
                    }
                }
            }
            v = KeepSpotCamp(b);
            campDecided[root] = v;
            return v;
        }

        // Renderers already off are skipped; hidden ones are recorded in campHidden.
        foreach (Renderer r in info.campRoot.GetComponentsInChildren<Renderer>(true))
        {
            if (!r.enabled)
                continue;
            if (InCamp(r.transform))
            {
                campRKeep++;
                continue;
            }
            r.enabled = false;
            campRHidden++;
            info.campHidden.Add(r);
        }
        foreach (Collider c in info.campRoot.GetComponentsInChildren<Collider>(true))
        {
            if (!c.enabled || InCamp(c.transform))
                continue;
            c.enabled = false;
            campCHidden++;
        }
        // Camp gameplay objects under the campfire or near it by position stay active; the rest
        // are deactivated.
        campGHidden = DeactivateGameplay(info.campRoot.transform, t => t.IsChildOf(campTf) || KeepSpotCamp(new Bounds(t.position, Vector3.one)));
        Log.Info(Cat, $"营火区: 保留 {campRKeep} 个渲染器，隐藏渲染器 {campRHidden}、碰撞体 {campCHidden}、刷新点 {campGHidden}（王座岛半径 {throneRadius}m）");
    }

    /// <summary>
    /// 停用刷新点、物品、藤蔓、蜘蛛、蜂群和行李箱所在的物体（营火和复活箱除外）。
    /// 只隐藏渲染器不会停掉它们的逻辑。keep 返回 true 的留着。返回停用的个数。
    /// </summary>
    private static int DeactivateGameplay(Transform root, Func<Transform, bool> keep)
    {
        // Objects are collected first and deactivated afterwards, so the component scan sees the
        // whole hierarchy unchanged.
        int n = 0;
        List<GameObject> bad = [];
        foreach (MonoBehaviour mb in root.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (mb == null)
            {
                continue;
            }
            // These component types mark live gameplay that hiding renderers alone would leave
            // running.
            bool gameplay = mb is ISpawner or Item or JungleVine or Spider or BeeSwarm or Luggage;
            // Campfires, anything under a campfire, and objects with a respawn chest are never
            // deactivated.
            if (!gameplay || mb is Campfire || mb.GetComponentInParent<Campfire>() != null || mb.GetComponent<RespawnChest>() != null)
            {
                continue;
            }
            if (keep(mb.transform))
            {
                continue;
            }
            bad.Add(mb.gameObject);
        }
        // Distinct removes duplicates, since several gameplay components can sit on one object.
        foreach (GameObject g in bad.Distinct())
        {
            // The root itself is never deactivated. Objects already inactive are skipped, so the
            // count covers only objects this call turned off.
            if (g == root.gameObject || !g.activeSelf)
            {
                continue;
            }
            g.SetActive(false);
            n++;
        }
        return n;
    }
}
