/*
 * Trap behaviours for jungle islands: a collapsing bridge, pop-up spikes, thorn bushes and a
 * dropping spider. The bridge, spikes and spider each detect the local player, send NetSync a trap
 * code and id, and run a per-frame state machine timed by _t. Bridge and spikes change state only
 * in their OnNet methods, while the spider also starts its own drop at once. Damage is applied
 * only to the local character.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace SkyfallIsles;

/// <summary>木桥：踩上去吱呀一声。有时候撑住，有时候咔嚓一下整段塌掉，一阵子以后恢复。</summary>
public class SkyBridge : MonoBehaviour
{
    public int id;
    public List<Transform> planks = new();
    public float breakChance = 0.6f, respawn = 45f;

    private enum St { Idle, Creak, Waiting, Shaking, Falling, Gone }
    private St _st;
    private float _t, _wait, _lastSend, _cool;
    private int _cycle;
    private readonly List<Vector3> _home = new();
    private readonly List<Quaternion> _homeRot = new();
    private readonly List<float> _vel = new();
    private SFX_Instance _creak, _break;

    void Start()
    {
        // Home pose and fall speed are recorded per plank in plank order, so all these lists share
        // indices with planks.
        foreach (Transform p in planks) { _home.Add(p.localPosition); _homeRot.Add(p.localRotation); _vel.Add(0f); }
        _creak = Fx.Find("bridgeshake", "creak", "wood"); _break = Fx.Find("bridgebreak", "bridge", "break", "snap");
    }

    public void Touch(Character c)
    {
        // A touch is ignored while the bridge is busy, during the cooldown after a creak or a
        // respawn, and within 1.5 s of the last send.
        if (_st != St.Idle || Time.time < _cool || c == null || !c.IsLocal || Time.time < _lastSend + 1.5f) return;
        _lastSend = Time.time;
        NetSync.Send(EventKind.BridgeTouch, id, 0f);
    }

    public void OnNetTouch()
    {
        if (_st != St.Idle) return;
        // The break roll and the delay depend only on id and _cycle, so clients that see the same
        // sequence of touches make the same choice. _cycle grows before the delay is drawn, and
        // the delay lies between 1 and 3 s.
        bool crash = Fx.Hash01(id * 31 + 7, _cycle) < breakChance;
        _cycle++;
        _t = 0f;
        if (crash)
        {
            _st = St.Waiting;
            _wait = 1f + 2f * Fx.Hash01(id, _cycle + 100);
            Log.Debug("陷阱", $"木桥 #{id} 被踩到，{_wait:F1} 秒后开始塌");
        }
        else { _st = St.Creak; Log.Debug("陷阱", $"木桥 #{id} 吱呀一声，这次撑住了"); }
        Fx.Play(_creak, transform.position);
    }

    void Update()
    {
        _t += Time.deltaTime;
        switch (_st)
        {
            case St.Creak:
                Jitter(0.03f);
                // A creak that holds lasts 0.8 s, then restores the planks and blocks new touches
                // for 6 s.
                if (_t > 0.8f) { Reset(); _st = St.Idle; _cool = Time.time + 6f; }
                break;
            case St.Waiting:
                Jitter(0.015f);
                if (_t > _wait) { _st = St.Shaking; _t = 0f; }
                break;
            case St.Shaking:
                // The jitter grows with time, from 0.06 to 0.22 by the end of shaking at 1.6 s;
                // camera shake fires about five times per second.
                Jitter(0.06f + 0.1f * _t);
                if ((int)(_t * 5f) != (int)((_t - Time.deltaTime) * 5f)) Fx.Shake(transform.position, 3f, 10f);
                if (_t > 1.6f)
                {
                    _st = St.Falling; _t = 0f;
                    Fx.Play(_break, transform.position);
                    for (int i = 0; i < _vel.Count; i++) _vel[i] = 0f;
                }
                break;
            case St.Falling:
                for (int i = 0; i < planks.Count; i++)
                {
                    // Each plank starts 0.06 s after the previous one and loses its collider 0.35
                    // s after starting; e.g. plank 5 begins at 0.30 s and stops being solid at
                    // 0.65 s.
                    float startDelay = i * 0.06f;          // 一块接一块依次塌
                    if (_t < startDelay) continue;
                    _vel[i] += 9.81f * Time.deltaTime;
                    planks[i].localPosition += Vector3.down * _vel[i] * Time.deltaTime;
                    planks[i].localRotation *= Quaternion.Euler(60f * Time.deltaTime * (i % 2 == 0 ? 1 : -1), 0f, 40f * Time.deltaTime);
                    if (_t - startDelay > 0.35f)
                    {
                        Collider c = planks[i].GetComponent<Collider>();
                        if (c != null) c.enabled = false;
                    }
                }
                if (_t > 3f)
                {
                    // At 3 s every plank is hidden whatever its progress; the planks stay where
                    // they fell until Reset moves them home on respawn.
                    foreach (Transform p in planks) p.gameObject.SetActive(false);
                    _st = St.Gone; _t = 0f;
                }
                break;
            case St.Gone:
                if (_t > respawn)
                {
                    Reset();
                    foreach (Transform p in planks)
                    {
                        p.gameObject.SetActive(true);
                        Collider c = p.GetComponent<Collider>();
                        if (c != null) c.enabled = true;
                    }
                    _st = St.Idle; _cool = Time.time + 3f;
                    Log.Debug("陷阱", $"木桥 #{id} 恢复");
                }
                break;
        }
    }

    private void Jitter(float a)
    {
        for (int i = 0; i < planks.Count; i++)
            planks[i].localPosition = _home[i] + new Vector3(0f, (Mathf.PerlinNoise(_t * 20f, i) - 0.5f) * a, 0f);
    }
    private void Reset()
    {
        for (int i = 0; i < planks.Count; i++) { planks[i].localPosition = _home[i]; planks[i].localRotation = _homeRot[i]; }
    }
}

/// <summary>挨得近就会弹出来的尖刺（不用蹲在上面等）。扎到就掉血。</summary>
public class SpikeTrap : MonoBehaviour
{
    public int id;
    public Transform spikes;
    public float radius = 1.6f;
    private enum St { Idle, Arming, Out, Retract }
    private St _st;
    private float _t, _lastSend, _cool;
    private bool _hitDone;
    private SFX_Instance _sfx;

    void Start() { _sfx = Fx.Find("spiketrap", "spike", "trap", "stab"); spikes.gameObject.SetActive(false); }

    void Update()
    {
        _t += Time.deltaTime;
        Character me = Character.localCharacter;
        // Each client checks only its own character: a grounded player inside the zone sends code
        // 3 at most once per second, and only after the 2 s cooldown.
        if (_st == St.Idle && me != null && Time.time > _cool && Time.time > _lastSend + 1f && Inside(me) && me.data.isGrounded)
        {
            _lastSend = Time.time;
            NetSync.Send(EventKind.SpikeTrigger, id, 0f);
        }

        switch (_st)
        {
            case St.Arming:
                // Arming raises the spikes from -0.9 to -0.6 over 0.55 s as a warning, then Out
                // snaps them to 0 within 0.08 s.
                spikes.localPosition = Vector3.up * Mathf.Lerp(-0.9f, -0.6f, _t / 0.55f);
                if (_t > 0.55f) { _st = St.Out; _t = 0f; _hitDone = false; Fx.Play(_sfx, transform.position); }
                break;
            case St.Out:
                spikes.localPosition = Vector3.up * Mathf.Lerp(-0.6f, 0f, Mathf.Clamp01(_t / 0.08f));
                // The hit is checked once per pop, 0.05 s in, against the local character if it is
                // still inside and alive; it gets an injury of 0.2 plus knockback.
                if (!_hitDone && _t > 0.05f)
                {
                    _hitDone = true;
                    if (me != null && Inside(me) && !me.data.dead)
                    {
                        // 本地角色自己掉血
                        me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.05f * 4f, false, true, true, false, false);
                        me.AddForce(Vector3.up * 90f + (me.Center - transform.position).normalized * 40f, 1f, 1f);
                        Log.Info("陷阱", $"被尖刺陷阱 #{id} 扎到了（-20%）");
                    }
                }
                if (_t > 0.45f) { _st = St.Retract; _t = 0f; }
                break;
            case St.Retract:
                spikes.localPosition = Vector3.up * Mathf.Lerp(0f, -0.9f, _t / 0.8f);
                if (_t > 0.8f) { _st = St.Idle; spikes.gameObject.SetActive(false); _cool = Time.time + 2f; }
                break;
        }
    }

    private bool Inside(Character c)
    {
        Vector3 d = c.Center - transform.position;
        // The zone is an upright cylinder around the trap; e.g. an offset of (1, 1, 1) is 1.41
        // across and 1 high, so it lies inside the default 1.6 radius.
        return new Vector2(d.x, d.z).magnitude < radius && d.y > -0.5f && d.y < 2.4f;
    }

    public void OnNetTrigger()
    {
        if (_st != St.Idle) return;
        _st = St.Arming; _t = 0f;
        spikes.gameObject.SetActive(true);
        spikes.localPosition = Vector3.up * -0.9f;
    }
}

/// <summary>荆棘：碰到会扎一下，掉点血。</summary>
public class ThornBush : MonoBehaviour
{
    private float _last;

    public void OnHit(Character c, CollisionModifier m, Collision col, Bodypart b)
    {
        // Only the local character is pricked, at most once every 1.5 s per bush.
        if (c == null || !c.IsLocal || Time.time < _last + 1.5f) return;     // 每这么久最多扎一次
        _last = Time.time;
        // The thorn is placed at the first contact point, or at the character center when there is
        // none; if AddThorn throws, a 0.05 injury is applied instead.
        try { c.refs.afflictions.AddThorn(col != null && col.contactCount > 0 ? col.GetContact(0).point : c.Center, 0); }
        catch { c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.05f, false, true, true, false, false); }
        Log.Debug("陷阱", "被荆棘扎到");
    }
}

/// <summary>毒蜘蛛伏击：平时藏在上面，有人在下方攀爬时就滑着丝猛地落下去，咬一口就缩回去。用 LineRenderer 画丝线。</summary>
public class SpiderAmbush : MonoBehaviour
{
    public int id;
    public Transform body;
    public LineRenderer thread;
    public Vector3 outward = Vector3.zero;

    private enum St { Lurk, Drop, Bite, Up, Cool }
    private St _st;
    private float _t;
    private Vector3 _lurk, _target;
    private bool _local;

    void Start()
    {
        _lurk = body.position;
        if (thread != null) { thread.positionCount = 2; thread.enabled = false; }
    }

    void Update()
    {
        _t += Time.deltaTime;
        Character me = Character.localCharacter;
        switch (_st)
        {
            case St.Lurk:
                body.position = _lurk + Vector3.up * Mathf.Sin(Time.time * 1.3f + id) * 0.05f;   // 细微的呼吸感
                // Only a living, climbing local player triggers the drop, and only from 1 to 9
                // units below the spider and within 4.5 units horizontally.
                if (me != null && !me.data.dead && me.data.isClimbing)
                {
                    Vector3 d = me.Center - transform.position;
                    if (d.y < -1f && d.y > -9f && new Vector2(d.x, d.z).magnitude < 4.5f)
                    {
                        NetSync.Send(EventKind.SpiderDrop, id, 0f);
                        // The drop starts here right after code 6 is sent, and local = true marks
                        // this client as the one allowed to bite.
                        Trigger(me.Center, true);
                    }
                }
                break;
            case St.Drop:
                body.position = Vector3.Lerp(_lurk, _target, Mathf.SmoothStep(0f, 1f, _t / 0.6f));
                if (_t > 0.6f) { _st = St.Bite; _t = 0f; Bite(me); }
                break;
            case St.Bite:
                body.position = _target + new Vector3(Mathf.PerlinNoise(_t * 30f, 1f) - 0.5f,
                                                      Mathf.PerlinNoise(_t * 30f, 2f) - 0.5f,
                                                      Mathf.PerlinNoise(_t * 30f, 3f) - 0.5f) * 0.1f;
                if (_t > 1.2f) { _st = St.Up; _t = 0f; }
                break;
            case St.Up:
                body.position = Vector3.Lerp(_target, _lurk, Mathf.SmoothStep(0f, 1f, _t / 1f));
                if (_t > 1f) { _st = St.Cool; _t = 0f; if (thread != null) thread.enabled = false; }
                break;
            case St.Cool:
                // One full cycle is a 0.6 s drop, a 1.2 s bite, a 1 s climb back and a 12 s
                // cooldown before the spider can trigger again.
                if (_t > 12f) { _st = St.Lurk; _t = 0f; }
                break;
        }

        if (thread != null && thread.enabled)
        {
            thread.SetPosition(0, _lurk + Vector3.up * 0.4f);
            thread.SetPosition(1, body.position);
        }
    }

    public void Trigger(Vector3 target, bool local)
    {
        if (_st != St.Lurk) return;
        _st = St.Drop; _t = 0f; _local = local;
        _target = target + outward * 0.5f + Vector3.up * 0.6f;
        if (thread != null) thread.enabled = true;
        Log.Debug("陷阱", $"蜘蛛 #{id} 落下（{(local ? "冲着我" : "冲着别人")}）");
    }

    private void Bite(Character c)
    {
        // Nothing happens unless this client started the drop and its character is alive and
        // within 3.5 of the landing point; then it gets poison 0.1 and uses 0.4 stamina.
        if (!_local || c == null || c.data.dead) return;
        if (Vector3.Distance(c.Center, _target) > 3.5f) return;    // 没扑中人
        c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, 0.1f, false, true, true, false, false);
        c.UseStamina(0.4f, true, false);
        if (GamefeelHandler.instance != null) GamefeelHandler.instance.AddPerlinShake(8f, 0.4f, 15f);
        Log.Info("陷阱", "被蜘蛛咬了：中毒 +10%，体力 -40%");
    }

    public Vector3 TargetFor(Character c) => c != null ? c.Center : transform.position + Vector3.down * 4f;
}
