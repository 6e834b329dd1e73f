/*
 * Plain data records for the generated islands and for the pads, vents, mobs, ropes, fire jets and
 * temples placed on them. Ids and island indices tie the records together, and prev, host, perch
 * and parent default to -1. Only IslandSpec derives anything, its reach and vertical bounds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SkyfallIsles
{
    public class IslandSpec
    {
        public int id;
        public IslandKind kind;
        public Shape shape;
        public StepKind step;
        public int tier;
        public Vector3 top;
        public float radius, stretch = 1f, cliff, under, bump, flat;
        public float yaw, tiltX, tiltZ;
        public int shapeSeed;
        public bool shaky, drift, slippery, spike, thorns, spores, ruins;
        public float driftAmp, driftPeriod, driftPhase, driftFig = 0.4f;
        public int decor;
        public bool mushroom;
        public Vector3 mushroomDir;
        public Theme theme;
        public Vector3 windDir;
        public int waterfalls, bigRuins;

        public float driftH, driftHeading, spin, rockAmp, rockPeriod, rockHeading, tumble;
        public float minCliff = 1.5f;
        public string helper = "";
        public int prev = -1;
        public int host = -1;
        public int perch = -1;

        public float shakeTime = 2.2f;
        public float respawn = -1f;

        /// <summary>
        /// For a non-tumbling island, horizontal reach adds drift and the rim swing from rocking,
        /// (cliff * 0.6 + 1) * sin(rockAmp). A tumbling island can turn any side outward, so it
        /// uses the larger of radius and total height instead.
        /// </summary>
        public float Reach =>
            tumble == 0f
                ? radius + driftH * 1.1f + (cliff * 0.6f + 1f) * Mathf.Sin(rockAmp * Mathf.Deg2Rad)
                : Mathf.Max(radius, cliff + under) + driftH * 1.1f;

        public float Lift => tumble == 0f ? radius * Mathf.Sin(rockAmp * Mathf.Deg2Rad) : Mathf.Max(radius, cliff + under);

        /// <summary>
        /// Vertical band the island can occupy. Example with top.y 50, cliff 4, under 6, radius 5,
        /// rockAmp 10 and no drift or tumble: Lift ≈ 0.87, so MoveLo ≈ 39.13 and MoveHi ≈ 53.87.
        /// With tumble, the band centres on 45 and spans ±10, from 35 to 55.
        /// </summary>
        public float MoveLo =>
            (tumble == 0f ? top.y - cliff - under : top.y - (cliff + under) * 0.5f - Mathf.Max(radius, cliff + under))
            - (drift ? driftAmp : 0f) - (tumble == 0f ? Lift : 0f);

        public float MoveHi =>
            (tumble == 0f ? top.y + 3f : top.y - (cliff + under) * 0.5f + Mathf.Max(radius, cliff + under))
            + (drift ? driftAmp : 0f) + (tumble == 0f ? Lift : 0f);
    }

    public class PadSpec
    {
        public int id;
        public int island;
        public int target;
        public Vector3 pos;
        public Vector3 aim;
    }

    public class VentSpec
    {
        public int id;
        public int island;
        public Vector3 pos, target;
    }

    public class MobSpec
    {
        public int id;
        public MobType type;
        public int island;
        public Vector3 pos;
        public float homeR;
        public Vector3 face;
        public int parent = -1;
    }

    public class RopeSpec
    {
        public int id;
        public Vector3 anchor, outward;
        public float segments;
    }

    public class FireSpec
    {
        public int id;
        public int island;
        public Vector3 pos;
        public float period, phase;
    }

    public class TempleSpec
    {
        public int id;
        public int island, tower;
        public Vector3 plate;
        public List<Vector4> pillars = new List<Vector4>();
    }
}
