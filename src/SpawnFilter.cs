/*
 * Harmony prefixes on the item spawners that, on the master client only and only for spawners
 * under the first level's segment, drop spawn points with nothing solid around or below them.
 * Spawner_Prefix replaces the list of points passed into SpawnItems with a filtered copy, and
 * Single_Prefix skips a one-point spawner entirely. Both need World.Instance to be built, and both
 * catch every exception so the game's own method still runs. Dropped counts removed points across
 * all calls.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SkyfallIsles
{
    /// <summary>
    /// 把摆件隐藏了，可道具刷新点还是照刷，会悬在半空。
    /// 只在第一关、只有房主做：把悬空的刷新点去掉。
    /// </summary>
    internal static class SpawnFilter
    {
        const string Cat = "道具";

        /// <summary>被去掉的刷新点个数</summary>
        public static int Dropped;

        /// <summary>
        /// InFirstLevel dereferences World.Instance.info, so it must only run after this returns
        /// true.
        /// </summary>
        static bool Active()
        {
            World w = World.Instance;
            return w != null && w.built && w.info != null;
        }

        static bool InFirstLevel(Component c) =>
            World.Instance.info.segment != null && c.transform.IsChildOf(World.Instance.info.segment.transform);

        /// <summary>这一处还站得住吗——挂着游戏的环境碰撞体（隐藏只关掉了渲染）就站得住。</summary>
        public static bool Supported(Vector3 p)
        {
            // Any enabled solid collider within 3 units counts as ground on all layers, except
            // non-kinematic rigidbodies and characters; the shared buffer holds 32, so only the
            // first 32 hits are checked.
            int n = Physics.OverlapSphereNonAlloc(p, 3f, _buf, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = _buf[i];
                if (c == null || !c.enabled) continue;
                if (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic) continue;   // 摆件自己的刚体，不算地面
                if (c.GetComponentInParent<Character>() != null) continue;
                return true;
            }
            // 球里没有站得住的碰撞体，再往下打一条射线
            return Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, 4f, ~0, QueryTriggerInteraction.Ignore);
        }

        static readonly Collider[] _buf = new Collider[32];

        [HarmonyPatch(typeof(Spawner), nameof(Spawner.SpawnItems))]
        [HarmonyPrefix]
        static void Spawner_Prefix(Spawner __instance, ref System.Collections.Generic.List<Transform> spawnSpots)
        {
            try
            {
                // Non-host clients return here and spawn from the unchanged list.
                if (!PhotonNetwork.IsMasterClient || !Active() || spawnSpots == null) return;
                if (!InFirstLevel(__instance)) return;
                // 行李箱、复活宝箱不管
                if (__instance is Luggage || __instance is RespawnChest) return;

                System.Collections.Generic.List<Transform> keep = new System.Collections.Generic.List<Transform>(spawnSpots.Count);
                foreach (Transform t in spawnSpots)
                {
                    // Null entries are kept and not counted.
                    if (t != null && !Supported(t.position)) { Dropped++; continue; }
                    keep.Add(t);
                }
                if (keep.Count != spawnSpots.Count)
                {
                    Log.Info(Cat, $"{__instance.name}: 去掉 {spawnSpots.Count - keep.Count} 个悬空的刷新点（原来挂在被隐藏的树/石头上）");
                    // Assigning the ref parameter makes the original method receive the filtered
                    // copy; the caller's own list is not modified.
                    spawnSpots = keep;
                }
            }
            catch (System.Exception e) { Log.Warn(Cat, "检查刷新点出错: " + e.Message); }
        }

        // 单点生成器直接看自己所在的位置
        [HarmonyPatch(typeof(SingleItemSpawner), nameof(SingleItemSpawner.TrySpawnItems))]
        [HarmonyPrefix]
        static bool Single_Prefix(SingleItemSpawner __instance, ref System.Collections.Generic.List<Photon.Pun.PhotonView> __result)
        {
            try
            {
                // Returning true lets the original method run; returning false with an empty
                // result skips spawning and reports nothing spawned.
                if (!PhotonNetwork.IsMasterClient || !Active() || !InFirstLevel(__instance)) return true;
                if (Supported(__instance.transform.position)) return true;
                Dropped++;
                Log.Info(Cat, __instance.name + ": 悬空了（原来挂在被隐藏的东西上），不刷");
                __result = new System.Collections.Generic.List<Photon.Pun.PhotonView>();
                return false;
            }
            catch (System.Exception e) { Log.Warn(Cat, "检查刷新点出错: " + e.Message); return true; }
        }
    }
}
