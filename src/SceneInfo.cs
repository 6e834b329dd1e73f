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
        public HashSet<Renderer> water = new HashSet<Renderer>();
        public HashSet<UnityEngine.Component> hidden = new HashSet<UnityEngine.Component>();
        public Material rockMat, topMat, woodMat, poisonMat, thornMat, mushroomMat;   // templates
        public Color topColor = Color.white;
        public bool topNeedsColor;
        public Transform protoRoot;
        public List<GameObject> protoTrees = new List<GameObject>();
        public List<GameObject> protoRocks = new List<GameObject>();
        public List<GameObject> protoBushes = new List<GameObject>();
        public GameObject protoMushroom, protoSpider;
        public CollisionModifier mushroomTemplate;
        public Bounds segmentBounds;
        public float[] beachH;
        public int beachN;
        public float beachStep, beachR;
        public Vector3 beachOrigin;
        public float edgeMinX = -1e6f;
        public float edgeMaxX = 1e6f;
    }
}
