/*
 * Four trap behaviours for the generated islands, each driven by a timer-based state machine
 * advanced in Update. The bridge, spike and spider triggers are detected for the local character
 * and broadcast through NetSync.Send with a distinct code (2, 3 or 6) plus the trap id; the public
 * OnNetTouch, OnNetTrigger and Trigger methods start each animation. Damage, poison and stamina
 * loss are applied only to the local character. The thorn bush needs no sync: it reacts to local
 * contact, throttled to once per 1.5 s.
 */
using System.Collections.Generic;
using UnityEngine;
using Zorro.Core;

namespace SkyfallIsles
{
    // ------------------------------------------------------------------
    //  SKY BRIDGE – plank rope bridge.  It creaks sometimes, and
    //  sometimes it decides to break.  The roll is a hash of the bridge id
    //  and its cycle, so the whole room sees the same coin flip.
    // ------------------------------------------------------------------
    public class SkyBridge : MonoBehaviour
    {
        /// <summary>
        /// Serves both as the network identifier and as the hash seed, so it must be the same on
        /// every client.
        /// </summary>
        public int id;
        /// <summary>
        /// Compared with Fx.Hash01 of id and cycle. At 0.6, a touch breaks the bridge whenever that
        /// roll is below 0.6.
        /// </summary>
        public float breakChance = 0.6f;
        public float respawn = 45f;
        public List<Transform> planks = new List<Transform>();
        /// <summary>
        /// Rest poses are captured in Start and are index-aligned with planks, so planks must be
        /// filled before Start runs.
        /// </summary>
        private readonly List<Vector3> _home = new List<Vector3>();
        private readonly List<Quaternion> _homeRot = new List<Quaternion>();
        /// <summary>
        /// Per-plank downward speed, integrated only while Falling.
        /// </summary>
        private readonly List<float> _vel = new List<float>();
        private enum St { Idle, Creak, Waiting, Shaking, Falling, Gone }
        private St _st;
        /// <summary>
        /// _t is the time spent in the current state, _wait is the delay before shaking, _lastSend
        /// throttles broadcasts, and _cool blocks new touches until that time.
        /// </summary>
        private float _t, _wait, _lastSend, _cool;
        /// <summary>
        /// Counts handled touches. Feeding it into the hash gives each touch a fresh roll that
        /// matches across clients, as long as every client handles the same touches in the same
        /// order.
        /// </summary>
        private int _cycle;
        private SFX_Instance _creak, _break;

        void Start()
        {
            foreach (Transform t in planks) { _home.Add(t.localPosition); _homeRot.Add(t.localRotation); _vel.Add(0f); }
            _creak = Fx.Find("bridgeshake", "creak", "wood");
            _break = Fx.Find("bridgebreak", "bridge", "break", "snap");
        }

        // called when a character touches the bridge
        public void Touch(Character c)
        {
            // Only the local character's touch sends, at most once per 1.5 s. No state changes
            // here; the bridge only reacts in OnNetTouch.
            if (_st != St.Idle || Time.time < _cool) return;
            if (c == null || !c.IsLocal) return;
            if (Time.time < _lastSend + 1.5f) return;
            _lastSend = Time.time;
            NetSync.Send(2, id, 0f);
        }

        public void OnNetTouch()
        {
            if (_st != St.Idle) return;
            // The break roll hashes id*31+7 with the cycle before it is incremented; for id 4 and
            // cycle 0 that is Hash01(131, 0).
            bool breaks = Fx.Hash01(id * 31 + 7, _cycle) < breakChance;
            _cycle++;
            _t = 0f;
            if (breaks)
            {
                _st = St.Waiting;
                // The delay uses a separate seed (id, cycle+100) after the increment. A hash of
                // 0.5 gives 1 + 2*0.5 = 2.0 s.
                _wait = 1.0f + 2.0f * Fx.Hash01(id, _cycle + 100);
                Log.Debug("陷阱", $"木桥 #{id} 被踩到，{_wait:F1} 秒后开始塌");
            }
            else
            {
                _st = St.Creak;
                Log.Debug("陷阱", $"木桥 #{id} 吱呀一声，这次撑住了");
            }
            // The creak plays in both outcomes, so holding and breaking sound the same at first.
            Fx.Play(_creak, transform.position);
        }

        void Update()
        {
            _t += Time.deltaTime;
            switch (_st)
            {
                case St.Idle:
                // Idle falls through into this body, which does nothing unless the state is Gone.
                // After respawn seconds the planks are reset and re-enabled with their colliders.
                // A 3 s cooldown then blocks an immediate new touch.
                case St.Gone: if (_st == St.Gone) { if (_t > respawn) { Reset(); foreach (Transform p in planks) { var t = (Component)p; t.gameObject.SetActive(true); var col = t.GetComponent<Collider>(); if (col != null) col.enabled = true; } _st = St.Idle; _cool = Time.time + 3f; Log.Debug("陷阱", $"木桥 #{id} 恢复"); } } break;
                case St.Creak:
                    Jitter(0.03f);
                    // A creak that holds lasts 0.8 s, then blocks touches for 6 s.
                    if (_t > 0.8f) { Reset(); _st = St.Idle; _cool = Time.time + 6f; }
                    break;
                case St.Waiting:
                    Jitter(0.015f);
                    // _t is reset so the Shaking phase's 1.6 s limit and growing amplitude start
                    // from zero.
                    if (_t > _wait) { _st = St.Shaking; _t = 0f; }
                    break;
                case St.Shaking:
                    // Amplitude grows from 0.06 at the start to 0.06 + 0.10*1.6 = 0.22 when the
                    // planks drop.
                    Jitter(0.06f + 0.10f * _t);
                    // a couple of visible shakes during the warning
                    if ((int)(_t * 5f) != (int)((_t - Time.deltaTime) * 5f)) Fx.Shake(transform.position, 3f, 10f);
                    // Velocities are zeroed so every plank falls from rest.
                    if (_t > 1.6f) { _st = St.Falling; _t = 0f; Fx.Play(_break, transform.position); for (int i = 0; i < _vel.Count; i++) _vel[i] = 0f; }
                    break;
                case St.Falling:
                    for (int i = 0; i < planks.Count; i++)
                    {
                        // stagger: ripple from one end to the other
                        float delay = i * 0.06f;
                        // Plank i starts falling 0.06*i s late; plank 10 starts at 0.6 s.
                        if (_t < delay) continue;
                        // Simple gravity integration: speed grows by 9.81 m/s each second.
                        _vel[i] += 9.81f * Time.deltaTime;
                        planks[i].localPosition += Vector3.down * _vel[i] * Time.deltaTime;
                        planks[i].localRotation *= Quaternion.Euler(60f * Time.deltaTime * (i % 2 == 0 ? 1 : -1), 0f, 40f * Time.deltaTime);
                        // Each collider stays solid for 0.35 s after its plank starts falling.
                        if (_t - delay > 0.35f) { var col = planks[i].GetComponent<Collider>(); if (col != null) col.enabled = false; }
                    }
                    // After 3 s every plank is hidden, and _t restarts so Gone can count toward
                    // respawn.
                    if (_t > 3f)
                    {
                        foreach (Transform p in planks) ((Component)p).gameObject.SetActive(false);
                        _st = St.Gone; _t = 0f;
                    }
                    break;
                // Idle handled with Gone above
            }
        }

        private void Jitter(float a)
        {
            // Moves each plank vertically around its home position by Perlin noise within ±a/2.
            // The plank index picks a separate noise row, so planks do not move in lockstep.
            for (int i = 0; i < planks.Count; i++) planks[i].localPosition = _home[i] + new Vector3(0f, (Mathf.PerlinNoise(_t * 20f, i) - 0.5f) * a, 0f);
        }

        private void Reset()
        {
            for (int i = 0; i < planks.Count; i++) { planks[i].localPosition = _home[i]; planks[i].localRotation = _homeRot[i]; }
        }
    }

    // ------------------------------------------------------------------
    //  SPIKE TRAP – the spikes stay hidden until somebody actually steps
    //  onto the trap; then spikes lift, pierce briefly, and retract with a cooldown.
    // ------------------------------------------------------------------
    public class SpikeTrap : MonoBehaviour
    {
        public int id;
        public float radius = 1.6f;
        /// <summary>
        /// Hidden in Start and active only during a cycle. Its local height runs from -0.9 (buried)
        /// up to 0 (fully out).
        /// </summary>
        public Transform spikes;
        private enum St { Idle, Arming, Out, Retract }
        private St _st;
        private float _t, _lastSend, _cool;
        /// <summary>
        /// Ensures at most one hit per Out phase.
        /// </summary>
        private bool _hitDone;
        private SFX_Instance _sfx;

        void Start()
        {
            _sfx = Fx.Find("spiketrap", "spike", "trap", "stab");
            spikes.gameObject.SetActive(false);
        }

        void Update()
        {
            _t += Time.deltaTime;
            var c = Character.localCharacter;
            // local detection → tell the room (grounded check only, so jumping over doesn't trigger)
            if (_st == St.Idle && c != null && Time.time > _cool && Time.time > _lastSend + 1.0f
                && Inside(c) && c.data.isGrounded)
            { _lastSend = Time.time; NetSync.Send(3, id, 0f); }

            switch (_st)
            {
                case St.Idle: break;
                case St.Arming:
                    // Arming raises the spikes slowly from -0.9 to -0.6 over 0.55 s as a visible
                    // tell.
                    spikes.localPosition = Vector3.up * Mathf.Lerp(-0.9f, -0.6f, _t / 0.55f);
                    if (_t > 0.55f) { _st = St.Out; _t = 0f; _hitDone = false; Fx.Play(_sfx, transform.position); }
                    break;
                case St.Out:
                    // The spikes then shoot up the last 0.6 m within 0.08 s.
                    spikes.localPosition = Vector3.up * Mathf.Lerp(-0.6f, 0f, Mathf.Clamp01(_t / 0.08f));
                    // The hit is checked once, 0.05 s into Out, against the local character only.
                    // It adds 0.2 injury and pushes the character up and away from the trap
                    // centre.
                    if (!_hitDone && _t > 0.05f)
                    {
                        _hitDone = true;
                        if (c != null && Inside(c) && !c.data.dead)
                        {
                            c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.2f);
                            c.AddForce(Vector3.up * 90f + (c.Center - transform.position).normalized * 40f, 1f, 1f);
                            Log.Info("陷阱", $"被尖刺陷阱 #{id} 扎到了（-20%）");
                        }
                    }
                    // The spikes stay out for 0.45 s.
                    if (_t > 0.45f) { _st = St.Retract; _t = 0f; }
                    break;
                case St.Retract:
                    spikes.localPosition = Vector3.up * Mathf.Lerp(0f, -0.9f, _t / 0.8f);
                    // Retracting takes 0.8 s, then the spikes are hidden and a 2 s cooldown
                    // starts.
                    if (_t > 0.8f) { _st = St.Idle; spikes.gameObject.SetActive(false); _cool = Time.time + 2f; }
                    break;
            }
        }

        private bool Inside(Character c)
        {
            // Cylinder test: a horizontal radius, plus a vertical band from -0.5 to 2.4 m relative
            // to the trap. With radius 1.6, a centre offset 1.0 by 1.2 m horizontally gives 1.56
            // and counts as inside.
            Vector3 d = c.Center - transform.position;
            return new Vector2(d.x, d.z).magnitude < radius && d.y > -0.5f && d.y < 2.4f;
        }

        public void OnNetTrigger()
        {
            // Triggers that arrive while a cycle is running are ignored, so duplicate broadcasts
            // never restart it.
            if (_st != St.Idle) return;
            _st = St.Arming; _t = 0f;
            spikes.gameObject.SetActive(true);
            spikes.localPosition = Vector3.up * -0.9f;
        }
    }

    // ------------------------------------------------------------------
    //  THORN BUSH – long collider box; vanilla thorn contact does the wounding.
    // ------------------------------------------------------------------
    public class ThornBush : MonoBehaviour
    {
        private float _last;

        public void OnHit(Character c, CollisionModifier m, Collision col, Bodypart b)
        {
            // Acts only for the local character, at most once per 1.5 s.
            if (c == null || !c.IsLocal || Time.time < _last + 1.5f) return;
            _last = Time.time;
            // The thorn goes at the first contact point, or at the character centre when there is
            // none. If AddThorn throws, a 0.05 injury is added instead.
            try { c.refs.afflictions.AddThorn(col != null && col.contactCount > 0 ? col.GetContact(0).point : c.Center); }
            catch { c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.05f); }
            Log.Debug("陷阱", "被荆棘扎到");
        }
    }

    // ------------------------------------------------------------------
    //  SPIDER AMBUSH – hidden near the point, does nothing until somebody climbs
    //  below it within 4.5 m; then it drops on a silk thread, bites the
    //  local climber, poisons + stamina-drains, and goes back up.
    // ------------------------------------------------------------------
    public class SpiderAmbush : MonoBehaviour
    {
        public int id;
        public Transform body;
        public LineRenderer thread;
        /// <summary>
        /// Direction in which the drop target is pushed away from the climber.
        /// </summary>
        public Vector3 outward;
        private Vector3 _lurk, _target;
        private enum St { Lurk, Drop, Bite, Up, Cool }
        private St _st;
        private float _t;
        /// <summary>
        /// Set by Trigger; only a drop started with local true can bite.
        /// </summary>
        private bool _local;

        void Start()
        {
            _lurk = body.position;
            if (thread != null) { thread.positionCount = 2; thread.enabled = false; }
        }

        void Update()
        {
            _t += Time.deltaTime;
            var c = Character.localCharacter;
            switch (_st)
            {
                case St.Lurk:
                    // Bobs ±0.05 m. Adding id to the phase keeps neighbouring spiders out of sync.
                    body.position = _lurk + Vector3.up * Mathf.Sin(Time.time * 1.3f + id) * 0.05f;
                    if (c != null && !c.data.dead && c.data.isClimbing)
                    {
                        Vector3 d = c.Center - transform.position;
                        // Triggers when the local climbing character is between 1 and 9 m below
                        // and within 4.5 m horizontally.
                        if (d.y < -1f && d.y > -9f && new Vector2(d.x, d.z).magnitude < 4.5f)
                        { NetSync.Send(6, id, 0f); Trigger(c.Center, true); }
                    }
                    break;
                case St.Drop:
                    body.position = Vector3.Lerp(_lurk, _target, Mathf.SmoothStep(0f, 1f, _t / 0.6f));
                    // Bite runs once, at the moment the drop ends.
                    if (_t > 0.6f) { _st = St.Bite; _t = 0f; Bite(c); }
                    break;
                case St.Bite:
                    // Jitters up to ±0.05 m per axis around the target for 1.2 s.
                    body.position = _target + new Vector3(Mathf.PerlinNoise(_t * 30f, 1f) - 0.5f, Mathf.PerlinNoise(_t * 30f, 2f) - 0.5f, Mathf.PerlinNoise(_t * 30f, 3f) - 0.5f) * 0.1f;
                    if (_t > 1.2f) { _st = St.Up; _t = 0f; }
                    break;
                case St.Up:
                    body.position = Vector3.Lerp(_target, _lurk, Mathf.SmoothStep(0f, 1f, _t / 1.0f));
                    if (_t > 1.0f) { _st = St.Cool; _t = 0f; if (thread != null) thread.enabled = false; }
                    break;
                // A full cycle takes 0.6 + 1.2 + 1.0 + 12 = 14.8 s before the spider can trigger
                // again.
                case St.Cool: if (_t > 12f) { _st = St.Lurk; _t = 0f; } break;
            }
            // While enabled, the thread runs from 0.4 m above the lurk point to the body.
            if (thread != null && thread.enabled) { thread.SetPosition(0, _lurk + Vector3.up * 0.4f); thread.SetPosition(1, body.position); }
        }

        public void Trigger(Vector3 target, bool local)
        {
            // Ignored unless lurking, so a second trigger mid-cycle changes nothing.
            if (_st != St.Lurk) return;
            _st = St.Drop; _t = 0f; _local = local;
            // The spider stops 0.5 m along outward and 0.6 m above the given point.
            _target = target + outward * 0.5f + Vector3.up * 0.6f;
            if (thread != null) thread.enabled = true;
            Log.Debug("陷阱", $"蜘蛛 #{id} 落下（{(local ? "冲着我" : "冲着别人")}）");
        }

        private void Bite(Character c)
        {
            if (!_local || c == null || c.data.dead) return;
            // No bite if the climber has moved more than 3.5 m from the target during the 0.6 s
            // drop.
            if (Vector3.Distance(c.Center, _target) > 3.5f) return;
            c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, 0.10f);
            c.UseStamina(0.4f);
            if (GamefeelHandler.instance != null) GamefeelHandler.instance.AddPerlinShake(8f, 0.4f, 15f);
            Log.Info("陷阱", "被蜘蛛咬了：中毒 +10%，体力 -40%");
        }

        /// <summary>
        /// Without a character, it falls back to 4 m below the spider's anchor.
        /// </summary>
        public Vector3 TargetFor(Character c) { return c != null ? c.Center : transform.position + Vector3.down * 4f; }
    }
}
