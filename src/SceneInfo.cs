/*
 * Holds plain data with no behavior of its own. SceneInfo gathers one scene's references (map,
 * segment, camp root, campfire), measured heights and positions, material templates, prototype
 * lists and beach values, and lists its BiomeKit entries in kits. Each BiomeKit groups prop lists,
 * tints and an optional rock material. Every collection is created by a field initializer, so it
 * is empty rather than null on a new instance, while beachH and the object references start null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SkyfallIsles
{
    // ---------------------------------------------------------------
    // Per-level segment data.
    // ---------------------------------------------------------------
    public class SceneInfo
    {
        public string sceneName;
        public MapHandler map;
        public GameObject segment;
        public GameObject campRoot;
        public Campfire campfire;
        public Vector3 spawnCenter;
        public float spawnGroundY;
        public Vector3 campPos;
        public float campGroundY;
        public float seaY;
        public bool waterFound;
        public int terrainLayer;
        /// <summary>
        /// A HashSet, so adding the same renderer twice stores it once; hidden below behaves the
        /// same way for components.
        /// </summary>
        public HashSet<Renderer> water = new HashSet<Renderer>();
        public HashSet<UnityEngine.Component> hidden = new HashSet<UnityEngine.Component>();
        public Material rockMat, topMat, woodMat, poisonMat, thornMat, mushroomMat;   // templates
        public Color topColor = Color.white;
        public bool topNeedsColor;
        public Transform protoRoot;
        public List<GameObject> protoTrees = new List<GameObject>();
        public List<GameObject> protoRocks = new List<GameObject>();
        public List<GameObject> protoBushes = new List<GameObject>();
        public List<BiomeKit> kits = new List<BiomeKit>();           // shore kit first, at most 4
        public GameObject protoMushroom, protoSpider;
        public bool mushroomIsPrefab;
        public CollisionModifier mushroomTemplate;
        public List<Renderer> campHidden = new List<Renderer>();
        public Bounds segmentBounds;
        public float[] beachH;
        public int beachN;
        public float beachStep, beachR;
        public Vector3 beachOrigin;
        /// <summary>
        /// Defaults of minus and plus one million leave the x range effectively open until both
        /// values are assigned.
        /// </summary>
        public float edgeMinX = -1e6f;
        public float edgeMaxX = 1e6f;
    }

    // ---------------------------------------------------------------
    // One terrain kit: the props and tints of a height tier.
    // ---------------------------------------------------------------
    public class BiomeKit
    {
        public string name;
        public List<GameObject> trees = new List<GameObject>();
        public List<GameObject> rocks = new List<GameObject>();
        public List<GameObject> bushes = new List<GameObject>();
        /// <summary>
        /// All three tints start white and roots starts true, so a kit that sets none of them keeps
        /// those values.
        /// </summary>
        public Color topTint = Color.white, rockTint = Color.white, rootTint = Color.white;
        public bool roots = true;
        public Material rockMat;                                   // null = tint the base rock
    }
}
