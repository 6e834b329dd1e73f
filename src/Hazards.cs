/*
 * Three hazard components act on the local player's character through forces and rigidbody
 * velocities. SteamVent and FireJet share a clock, which is PhotonNetwork.Time inside a room and
 * local time otherwise, so clients with the same period and phase see the same cycle. Each client
 * then acts only on its own Character.localCharacter. Vents puff once per cycle and either push
 * the player up or steer them along a ballistic arc to a target, and jets burn and knock back
 * during their on window. TornadoPad spins the player up before steering a flight to its aim
 * point, and each coroutine holds a _busy flag so only one launch runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace SkyfallIsles
{
    public class SteamVent : MonoBehaviour
    {
        public int id;
        public float radius = 1.7f, period = 5f, phase;
        public bool launcher;
        public Vector3 target;
        public ParticleSystem smoke;

        /// <summary>
        /// _busy stops a new Puff from starting while the previous one is still steering.
        /// _lastCycle starts at -1 so the first observed cycle can be told apart.
        /// </summary>
        bool _busy;
        int _lastCycle = -1;

        const float Warn = 0.9f;

        double Now => PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.timeAsDouble;

        void Update()
        {
            // Example with period 5 and phase 0: at Now 14.2, ci is 2 and the cycle position is
            // 4.2, past 5 - 0.9 = 4.1, so the smoke thickens for the last 0.9 s before the puff at
            // 15.0.
            double t = Now + phase;
            int ci = (int)Math.Floor(t / period);
            bool puffing = t - ci * period > period - Warn;
            if (smoke) { var em = smoke.emission; em.rateOverTime = puffing ? 32 : 8; }

            if (ci != _lastCycle)
            {
                // The first cycle seen after spawn only records its index, so a vent fires only on
                // a real cycle boundary and never the moment it appears.
                bool first = _lastCycle < 0;
                _lastCycle = ci;
                if (!first && !_busy)
                {
                    StartCoroutine(Puff());
                }
            }
        }

        public bool OnTop(Character c)
        {
            // Accepts a vertical band from 0.6 below to 3.2 above the vent, measured from the
            // character centre.
            var d = c.Center - transform.position;
            return new Vector2(d.x, d.z).magnitude < radius && d.y > -0.6f && d.y < 3.2f;
        }

        System.Collections.IEnumerator Puff()
        {
            _busy = true;
            if (smoke) smoke.Emit(launcher ? 60 : 40);

            var c = Character.localCharacter;
            // Only the local character is affected. Climbing, dead or off-vent players see the
            // smoke but get no push, and _busy is cleared before leaving.
            if (!c || c.data.dead || c.data.isClimbing || c.data.isRopeClimbing || c.data.isVineClimbing || !OnTop(c))
            {
                _busy = false;
                yield break;
            }

            if (!launcher)
            {
                // Plain vents push up on every fixed step for 0.45 s instead of giving one
                // impulse.
                float t = 0f;
                while (t < 0.45f && c)
                {
                    c.AddForce(Vector3.up * 26f, 1f, 1f);
                    c.ClampSinceGrounded(0.5f);
                    t += Time.fixedDeltaTime;
                    yield return new WaitForFixedUpdate();
                }
                _busy = false;
                yield break;
            }

            Log.Info("机关", $"喷气口 #{id}: 起飞，目标 {Log.V(target)}");
            Vector3 start = c.Center;
            // Flight time assumes a fixed gravity of 20 and adds the rise to 2.5 above the higher
            // end to the fall to the target. Example: start y 10 and target y 14 give apex 16.5,
            // vUp = sqrt(260) ≈ 16.1 and T ≈ 0.81 + 0.5 = 1.31 s.
            float apex = Mathf.Max(start.y, target.y) + 2.5f;
            float vUp = Mathf.Sqrt(2 * 20f * (apex - start.y));
            float T = vUp / 20f + Mathf.Sqrt(2 * Mathf.Max(0.1f, apex - target.y) / 20f);

            float time = 0;
            while (time < T + 1.2f && c && !c.data.dead)
            {
                c.ClampSinceGrounded(0.5f);
                Vector3 p = c.Center;
                Vector3 toT = target - p;
                toT.y = 0;
                // && binds tighter than ||. The flight stops on ground after a 0.25 s grace that
                // lets the player leave the vent, or when the player is within 1 m horizontally
                // and no more than 1.5 above the target.
                if (time > 0.25f && c.data.isGrounded || toT.magnitude < 1f && p.y < target.y + 1.5f) break;
                float rem = Mathf.Max(0.3f, T - time);
                // This is the velocity needed to close the remaining gap in rem seconds. The
                // vertical 10 * rem term is half the assumed gravity of 20, and rem is floored at
                // 0.3 so the division stays bounded once time passes T.
                Vector3 desired = toT / rem + Vector3.up * ((target.y - p.y) / rem + 10f * rem);
                desired.y = Mathf.Clamp(desired.y, -25f, 32f);
                // The first step sets the velocity outright, and later steps blend 20 percent
                // toward it each fixed step.
                float gain = time < 0.05f ? 1f : 0.2f;
                foreach (var bp in c.refs.ragdoll.partList)
                {
                    if (bp != null && bp.Rig != null && !bp.Rig.isKinematic)
                        bp.Rig.linearVelocity = Vector3.Lerp(bp.Rig.linearVelocity, desired, gain);
                }
                c.data.sinceGrounded = Mathf.Min(c.data.sinceGrounded, 0.2f);
                time += Time.fixedDeltaTime;
                yield return new WaitForFixedUpdate();
            }
            // After steering, ClampSinceGrounded keeps being called for 1.2 s more to cover the
            // landing before _busy clears.
            float land = 0f;
            while (land < 1.2f && c)
            {
                c.ClampSinceGrounded(0.5f);
                land += Time.fixedDeltaTime;
                yield return new WaitForFixedUpdate();
            }
            _busy = false;
        }
    }

    public class FireJet : MonoBehaviour
    {
        public int id;
        public float period = 3.5f, radius = 1.15f, onTime = 1.3f, phase;
        public ParticleSystem flame, sparks;

        float _nextHit;
        bool _wasOn;
        public bool On { get; private set; }

        const float Warn = 0.8f;

        double Now => PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.timeAsDouble;

        void Update()
        {
            double t = Now + phase;
            // Math.Floor keeps frac in [0, period) even for negative t. Example with period 3.5
            // and onTime 1.3: t 8.0 gives frac 1.0, so the jet is on; t 10.2 gives frac 3.2, above
            // 2.7, so the sparks warn.
            double frac = t - Math.Floor(t / period) * period;
            On = frac < onTime;
            bool warn = frac > period - Warn;

            if (sparks) { var em = sparks.emission; em.rateOverTime = warn ? 40 : 0f; }
            if (flame)
            {
                var em = flame.emission;
                em.rateOverTime = On ? 160 : 0f;
                // The extra burst of 30 particles fires only on the off-to-on edge, which _wasOn
                // tracks.
                if (On && !_wasOn) flame.Emit(30);
            }
            _wasOn = On;

            if (!On || Time.time < _nextHit) return;
            var c = Character.localCharacter;
            if (!c || c.data.dead) return;
            Vector3 d = c.Center - transform.position;
            if (new Vector2(d.x, d.z).magnitude > radius || d.y < -0.8f || d.y > 3.6f) return;

            // While the player stays in the flame, hits repeat at most every 0.6 s of local time.
            _nextHit = Time.time + 0.6f;
            try
            {
                c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hot, 0.07f, false, true, true, false, false);
                c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.05f, false, true, true, false, false);
                Vector3 outDir = new Vector3(d.x, 0f, d.z);
                // A player within 0.1 m of the jet axis has no usable outward direction, so
                // forward is used instead.
                if (outDir.sqrMagnitude < 0.01f) outDir = Vector3.forward;
                outDir.Normalize();
                c.AddForce(outDir * 45f + Vector3.up * 30f, 1f, 1f);
                Log.Info("陷阱", string.Format("被喷火柱 #{0} 烧到了", id));
            }
            catch (Exception e)
            {
                // Any exception from the afflictions or the force is logged and swallowed, and the
                // next Update runs as usual.
                Log.Warn("陷阱", "喷火伤害失败: " + e.Message);
            }
        }
    }

    public class TornadoPad : MonoBehaviour
    {
        public int id;
        public float radius = 1.9f;
        public Vector3 aim;

        /// <summary>
        /// _cool is set only after a full flight, so a launch cut short by death leaves no
        /// cooldown.
        /// </summary>
        float _cool;
        bool _busy;
        SFX_Instance _sfx;

        void Start()
        {
            _sfx = Fx.Find("tornado", "whoosh", "wind", "gust");
        }

        void Update()
        {
            var c = Character.localCharacter;
            if (!c || c.data.dead || _busy || Time.time < _cool) return;
            Vector3 d = c.Center - transform.position;
            if (new Vector2(d.x, d.z).magnitude > radius || d.y < -0.6f || d.y > 3.2f) return;
            if (c.data.isClimbing || c.data.isRopeClimbing || c.data.isVineClimbing) return;
            StartCoroutine(Launch(c));
        }

        System.Collections.IEnumerator Launch(Character c)
        {
            _busy = true;
            Log.Info("机关", string.Format("旋风跳台 #{0}: 起飞，目标 {1}", id, Log.V(aim)));
            Fx.Play(_sfx, transform.position);
            float t = 0f;
            while (t < 0.75f && c && !c.data.dead)
            {
                Vector3 toC = transform.position - c.Center;
                toC.y = 0;
                // Crossing up with the direction to the pad centre gives a horizontal tangent, so
                // the 7 term circles the player around the pad. The toC * 3 term pulls harder the
                // farther they drift.
                Vector3 side = Vector3.Cross(Vector3.up, toC.sqrMagnitude > 0.01f ? toC.normalized : Vector3.forward);
                c.AddForce(Vector3.up * 30f + side * 7f + toC * 3f, 1f, 1f);
                c.ClampSinceGrounded(0.5f);
                if (GamefeelHandler.instance != null)
                    GamefeelHandler.instance.AddPerlinShake(2.5f, 0.2f, 15f);
                t += Time.fixedDeltaTime;
                yield return new WaitForFixedUpdate();
            }
            if (!c || c.data.dead)
            {
                _busy = false;
                yield break;
            }

            // The RPC goes to all clients, and if it throws the flight still goes ahead.
            try { c.photonView.RPC("RPCA_Fall", RpcTarget.All, 2.4f, 0f); }
            catch (Exception e) { Log.Warn("机关", "旋风: 进入飞行状态失败 " + e.Message); }
            yield return new WaitForFixedUpdate();
            if (!c)
            {
                _busy = false;
                yield break;
            }

            Vector3 start = c.Center;
            // Unlike SteamVent, this uses the scene gravity, floored at 1 so the sqrt and division
            // stay finite.
            float g = Mathf.Max(1f, -Physics.gravity.y);
            float apex = Mathf.Max(start.y, aim.y) + 7f;
            float vUp = Mathf.Sqrt(2 * g * (apex - start.y));
            float T = vUp / g + Mathf.Sqrt(2 * Mathf.Max(0.1f, apex - aim.y) / g);
            t = 0f;
            float grounded = 0f;
            bool guiding = true;
            // The loop ends after 7 s, or once the character has been grounded for 0.4 s in a row.
            // Any airborne step resets that count.
            while (t < 7f && c && grounded < 0.4f)
            {
                c.ClampSinceGrounded(0.5f);
                Vector3 p = c.Center;
                Vector3 toT = aim - p;
                toT.y = 0;
                if (guiding)
                {
                    float rem = Mathf.Max(0.3f, T - t);
                    Vector3 desired;
                    // Near the aim point, horizontal steering drops to zero and only downward
                    // vertical speed is allowed. Guiding switches off once the player is within
                    // 0.3 above aim.y.
                    if (toT.magnitude < 1.2f && p.y < aim.y + 2.5f)
                    {
                        desired = new Vector3(0f, Mathf.Min(0f, (aim.y - p.y) / rem), 0f);
                        guiding = p.y > aim.y + 0.3f;
                    }
                    else
                    {
                        float up = (aim.y - p.y) / rem + 0.5f * g * rem;
                        desired = toT / rem + Vector3.up * up;
                        var hv = new Vector2(desired.x, desired.z);
                        // Example: a desired horizontal (60, 80) has magnitude 100, so both parts
                        // are scaled by 0.45 to give (27, 36). hv is a copy, so z gets the same
                        // factor as x.
                        if (hv.magnitude > 45f)
                        {
                            desired.x *= 45f / hv.magnitude;
                            desired.z *= 45f / hv.magnitude;
                        }
                        desired.y = Mathf.Clamp(desired.y, -30f, 40f);
                    }
                    float gain = t < 0.05f ? 1f : 0.35f;
                    foreach (var bp in c.refs.ragdoll.partList)
                    {
                        if (bp != null && bp.Rig != null && !bp.Rig.isKinematic)
                            bp.Rig.linearVelocity = Vector3.Lerp(bp.Rig.linearVelocity, desired, gain);
                    }
                    // Guiding also ends 1.5 s after the planned flight time, and physics carries
                    // the player from there.
                    if (t > T + 1.5f) guiding = false;
                }
                grounded = c.data.isGrounded ? grounded + Time.fixedDeltaTime : 0f;
                t += Time.fixedDeltaTime;
                yield return new WaitForFixedUpdate();
            }
            if (c) Log.Info("机关", string.Format("旋风跳台 #{0}: 落地 {1}，离目标 {2:F1}m", id, Log.V(c.Center), (c.Center - aim).magnitude));
            _cool = Time.time + 3f;
            _busy = false;
        }
    }
}
