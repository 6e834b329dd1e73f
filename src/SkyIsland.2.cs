/*
 * Holds a generated island's spec, mesh collider and visual transform.
 */
using UnityEngine;

namespace SkyfallIsles
{
    /// <summary>
    /// 生成出来的一座浮岛：规格、碰撞体和外观。
    /// </summary>
    public class SkyIsland : MonoBehaviour
    {
        public IslandSpec spec;
        public MeshCollider col;
        public Transform visual;
    }
}
