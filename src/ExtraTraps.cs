/*
 * Two island behaviours: a rock that shakes, drops, disappears and regrows, and an island that
 * floats, sways and rotates. The rock only broadcasts a local touch; its state machine starts in
 * OnNetTouch, Update advances the timed states, and FixedUpdate performs the fall. The island
 * keeps no running state: each physics step computes its pose from World.NetTime() and its fields,
 * and applies it through the Rigidbody when one is set.
 */
using Photon.Pun;
using UnityEngine;

namespace SkyfallIsles;

/// <summary>震动的石头：站上去就开始抖，抖一会儿自己掉下去，一阵子以后长回来。</summary>
public class ShakyRock : MonoBehaviour
{
    public int id;
    public Transform visual;
    public Collider col;
    public Rigidbody rb;
    public float respawn = 45f, radius = 3f, shakeTime = 2.2f;

    private enum St { Idle, Shaking, Falling, Gone, Growing }
    private St _st;
    private float _t, _vel, _lastSend;
    private Vector3 _home;
    private SFX_Instance _sfxShake, _sfxFall;

    void Start()
    {
        _home = transform.position;
        _sfxShake = Fx.Find("rockshake", "shake", "rumble", "crack");
        _sfxFall = Fx.Find("rockfall", "rock_break", "break", "crumble");
    }

    public void Touch(Character c)
    {
        if (_st != St.Idle || c == null || !c.IsLocal || Time.time < _lastSend + 1f) return;
        _lastSend = Time.time;
        // Touching does not start the shake here; the state changes only when OnNetTouch runs.
        NetSync.Send(EventKind.ShakyTouch, id, 0f);
    }

    public void OnNetTouch()
    {
        if (_st != St.Idle) return;
        _st = St.Shaking; _t = 0f;
        Log.Debug("陷阱", $"石头 #{id} 开始抖动");
        Fx.Play(_sfxShake, transform.position);
    }

    void Update()
    {
        _t += Time.deltaTime;
        switch (_st)
        {
            case St.Shaking:
            {
                // k ramps from 0 to 1 over shakeTime, which grows the wobble amplitude from 0.05
                // to 0.30 and the camera shake from 1.5 to 4.5.
                float k = Mathf.Clamp01(_t / shakeTime);
                visual.localPosition = new Vector3(
                    (Mathf.PerlinNoise(_t * 25f, 0f) - 0.5f),
                    (Mathf.PerlinNoise(0f, _t * 25f) - 0.5f) * 0.5f,
                    (Mathf.PerlinNoise(_t * 25f, 7f) - 0.5f)) * (0.05f + 0.25f * k);
                // True only on frames that cross a tenth-of-a-second boundary, so camera shake is
                // added about ten times per second whatever the frame rate.
                if ((int)(_t * 10) != (int)((_t - Time.deltaTime) * 10))
                    Fx.Shake(transform.position, 1.5f + 3f * k, radius + 4f);
                if (_t >= shakeTime) { _st = St.Falling; _t = 0f; _vel = 0f; visual.localPosition = Vector3.zero; Fx.Play(_sfxFall, transform.position); Log.Debug("陷阱", $"石头 #{id} 掉落"); }
                break;
            }
            case St.Falling:
                // After 2.5 s of falling (roughly 31 m at 9.81 m/s²) the rock is hidden, its
                // collider is disabled, and it is moved home so that it regrows in place.
                if (_t > 2.5f) { _st = St.Gone; _t = 0f; visual.gameObject.SetActive(false); col.enabled = false; MoveTo(_home); }
                break;
            case St.Gone:
                if (_t > respawn) { _st = St.Growing; _t = 0f; visual.localScale = Vector3.one * 0.05f; visual.gameObject.SetActive(true); col.enabled = true; Log.Debug("陷阱", $"石头 #{id} 恢复"); }
                break;
            case St.Growing:
                visual.localScale = Vector3.one * Mathf.SmoothStep(0.05f, 1f, Mathf.Clamp01(_t));
                if (_t >= 1f) { visual.localScale = Vector3.one; _st = St.Idle; }
                break;
        }
    }

    void FixedUpdate()
    {
        if (_st != St.Falling) return;
        _vel += 9.81f * Time.fixedDeltaTime;
        // Velocity gains 9.81 per second and is integrated every physics step, starting from the
        // Rigidbody position when there is one.
        MoveTo(rb != null ? rb.position + Vector3.down * _vel * Time.fixedDeltaTime : transform.position + Vector3.down * _vel * Time.fixedDeltaTime);
    }

    private void MoveTo(Vector3 p) { if (rb != null) rb.MovePosition(p); else transform.position = p; }
}

/// <summary>飘着的岛：上下小幅浮动，人站上去一起动。碰撞体是挂在岛子物体上的，动起来就会带着人走。</summary>
public class DriftIsland : MonoBehaviour
{
    public float amp, period, phase;
    /// <summary>位置还会左右/前后微微晃动（0 不开）。</summary>
    public float sway;
    public float heading;
    /// <summary>低速旋转（度/秒）；0 就不转。碰撞体是挂在岛子物体上的，一起转，人还站得住。</summary>
    public float spin;
    /// <summary>摆动（度）：绕一根水平轴小幅度来回摆，像被风吹着晃；0 不开。</summary>
    public float rockAmp, rockPeriod, rockHeading;
    /// <summary>快速翻滚（度/秒，绕水平轴）：飘远了有些会翻个跟头。和慢晃不一样，这个是真转圈。</summary>
    public float tumble;
    public Rigidbody rb;
    /// <summary>侧向晃动幅度相对 sway 的比例。</summary>
    public float fig = 0.4f;

    private Vector3 _home;
    private Quaternion _homeRot;

    void Start() { _home = transform.position; _homeRot = transform.rotation; }

    void FixedUpdate()
    {
        double t = World.NetTime();
        // phase is measured in cycles and added to t/period before wrapping; e.g. period 8 and
        // phase 0.25 at t = 2 give half a cycle, so k = π and the island sits at home height.
        float k = (float)(((t / period) + phase) % 1.0) * Mathf.PI * 2f;
        Vector3 p = _home + Vector3.up * (amp * Mathf.Sin(k));
        if (sway > 0.01f)
        {
            // 水平方向微微左右摆（和上下浮动不同步，看起来不机械）
            Vector3 fwd = Quaternion.Euler(0f, heading, 0f) * Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            // The sway uses a period 1.7 times longer with its own phase offset, and the side term
            // uses twice the angle, so the horizontal path traces a figure eight whose width is
            // set by fig.
            float j = (float)(((t / (period * 1.7)) + phase * 0.37) % 1.0) * Mathf.PI * 2f;
            p += fwd * (sway * Mathf.Sin(j)) + side * (sway * fig * Mathf.Sin(2f * j));
        }
        Quaternion rot = _homeRot;
        Vector3 axis = Quaternion.Euler(0f, rockHeading, 0f) * Vector3.right;
        // tumble overrides rocking; spin is then applied about world up on top of either one, and
        // a rockPeriod below 1 s is treated as 1 s.
        if (tumble != 0f) rot = Quaternion.AngleAxis((float)((t * tumble) % 360.0), axis) * rot;
        else if (rockAmp > 0.01f) { float s = (float)(((t / Mathf.Max(1f, rockPeriod)) + phase * 0.61) % 1.0) * Mathf.PI * 2f; rot = Quaternion.AngleAxis(rockAmp * Mathf.Sin(s), axis) * rot; }
        if (spin != 0f) rot = Quaternion.AngleAxis((float)((t * spin) % 360.0), Vector3.up) * rot;
        bool doRot = spin != 0f || tumble != 0f || rockAmp > 0.01f;
        if (rb != null)
        {
            rb.MovePosition(p);
            if (doRot) rb.MoveRotation(rot);
        }
        else
        {
            transform.position = p;
            if (doRot) transform.rotation = rot;
        }
    }
}
