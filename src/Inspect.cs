/*
 * When the debug key is pressed, casts a ray from the main camera and logs what it hits and which
 * renderers sit near the aimed point. It then sets a short on-screen confirmation that Hud reads
 * from Text and TextUntil, and _count numbers each report.
 */
using System;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace SkyfallIsles
{
    internal static class Inspect
    {
        const string Cat = "F8检查";
        static int _count;
        public static string Text = "";
        public static float TextUntil;

        public static bool Pressed()
        {
            // Tries the newer Input System first and falls back to the legacy Input manager. Each
            // call is wrapped, so a backend that throws or is missing just moves on and ends in
            // false.
            try { var k = Keyboard.current; if (k != null) return k.f8Key.wasPressedThisFrame; } catch { }
            try { return Input.GetKeyDown(KeyCode.F8); } catch { return false; }
        }

        public static void Run()
        {
            var cam = Camera.main;
            if (cam == null) return;
            _count++;
            var ray = new Ray(cam.transform.position, cam.transform.forward);
            var sb = new StringBuilder();
            sb.AppendLine($"#{_count} 相机 {Log.V(ray.origin)} 朝向 {Log.V(ray.direction)}");

            // Queries every layer, triggers included, up to 60 m and keeps the 8 nearest hits.
            var hits = Physics.RaycastAll(ray, 60f, ~0, QueryTriggerInteraction.Collide)
                .OrderBy(h => h.distance).Take(8).ToArray();
            // Character colliders are skipped entirely. aim starts 8 m ahead and moves to the
            // first remaining hit that is not a trigger.
            var aim = ray.origin + ray.direction * 8f;
            bool first = true;
            foreach (var h in hits)
            {
                var col = h.collider;
                if (col.GetComponentInParent<Character>() != null) continue;
                if (first && !col.isTrigger) { aim = h.point; first = false; }
                string comps = string.Join(",", col.GetComponents<MonoBehaviour>().Where(m => m != null).Select(m => m.GetType().Name));
                sb.AppendLine($"  碰到 {h.distance:F1}m: {SceneScan.Path(col.transform)} [{col.GetType().Name}{(col.isTrigger ? " 触发器" : "")}"
                             + ((col is MeshCollider mc) ? (mc.convex ? " 凸包" : " 网格") + (mc.sharedMesh != null ? " " + mc.sharedMesh.name : "") : "")
                             + $"] 层 {LayerMask.LayerToName(col.gameObject.layer)} 范围 {Log.V(col.bounds.size)} 点 {Log.V(h.point)}"
                             + (comps.Length > 0 ? " 脚本=" + comps : ""));
            }
            if (hits.Length == 0) sb.AppendLine("  60m 内什么碰撞都没碰到");

            int shown = 0;
            foreach (var r in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (!r.enabled || r is ParticleSystemRenderer) continue;
                var b = r.bounds;
                // Renderers with bounds over 40 m across or more than 2.5 m from aim are skipped.
                // For the rest, the log shows the solid colliders overlapping their bounds and
                // whether they or their parents or children carry an enabled collider, stopping
                // after 12 entries.
                if (b.size.magnitude > 40f || b.SqrDistance(aim) > 2.5f * 2.5f) continue;
                var inBox = Physics.OverlapBox(b.center, b.extents, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
                bool own = r.GetComponentsInParent<Collider>(true).Concat(r.GetComponentsInChildren<Collider>(true)).Any(c => c.enabled);
                sb.AppendLine($"  模型 {SceneScan.Path(r.transform)} 尺寸 {Log.V(b.size)} 自带碰撞={(own ? "有" : "无")} 范围内实体碰撞 {inBox.Length} 个");
                if (++shown >= 12) break;
            }
            Log.Info(Cat, sb.ToString());
            Text = $"F8 已记录第 {_count} 处（写进日志了）";
            TextUntil = Time.time + 2.5f;
        }
    }
}
