/*
 * Component tying a generated island to its spec, collider and visual.
 */
using UnityEngine;

namespace SkyfallIsles
{
    public class SkyIsland : MonoBehaviour
    {
        public IslandSpec spec;
        public MeshCollider col;
        public Transform visual;
    }
}
