/*
 * Runs two moving platforms. ShakyRock steps through Idle, Shaking, Falling, Gone, Growing and
 * back to Idle. A local touch only sends a network message; the state changes in OnNetTouch, and
 * after that each client times its own shake, fall, hide and regrow from _t. DriftIsland bobs up
 * and down on a sine driven by World.NetTime, so clients with the same time, period and phase put
 * it at the same height.
 */
using Photon.Pun;
using UnityEngine;

namespace SkyfallIsles
{
    /// <summary>
    /// 会抖、会掉的石头：本地玩家碰到后通过网络通知所有人，
    /// 大家一起看到它抖动、掉落，过一段时间再长回来。
    /// </summary>
    public class ShakyRock : MonoBehaviour
    {
        public int id;
        public Transform visual;
        public Collider col;
        public Rigidbody rb;
        public float respawn = 45f;
        public float radius = 3f;

        private enum St { Idle, Shaking, Falling, Gone, Growing }
        private St _st;
        private float _t;
        private float _vel;
        private float _lastSend;
        private Vector3 _home;

        private SFX_Instance _sfxShake, _sfxFall;

        private void Start()
        {
            _home = transform.position;
            // 抖动的嘎吱声 + 掉下去的碎裂声
            _sfxShake = Fx.Find("rockshake", "shake", "rumble", "crack");
            _sfxFall = Fx.Find("rockfall", "rock_break", "break", "crumble");
        }

        public void Touch(Character c)
        {
            // Only a touch by the local player while the rock is Idle sends, at most once per
            // second.
            if (_st != St.Idle || c == null || !c.IsLocal) return;
            if (Time.time < _lastSend + 1f) return;
            _lastSend = Time.time;
            NetSync.Send(NetSync.Kind.RockTouch, id, 0f);
        }

        public void OnNetTouch()
        {
            // Repeated messages are ignored while the rock is shaking, falling, gone or regrowing.
            if (_st != St.Idle) return;
            _st = St.Shaking;
            _t = 0f;
            Log.Debug("陷阱", $"石头 #{id} 开始抖动");
            Fx.Play(_sfxShake, transform.position);
        }

        private void Update()
        {
            _t += Time.deltaTime;
            switch (_st)
            {
                case St.Shaking:
                {
                    // k ramps from 0 to 1 over the 2.2 s shake, and the offset amplitude is 0.05 +
                    // 0.25k (0.175 at 1.1 s). The tenths check fires when _t crosses a 0.1
                    // boundary, for example 0.29 to 0.31.
                    float k = Mathf.Clamp01(_t / 2.2f);
                    visual.localPosition = new Vector3(
                        (Mathf.PerlinNoise(_t * 25f, 0f) - 0.5f),
                        (Mathf.PerlinNoise(0f, _t * 25f) - 0.5f) * 0.5f,
                        (Mathf.PerlinNoise(_t * 25f, 7f) - 0.5f)) * (0.05f + 0.25f * k);
                    // 抖动过程中每 0.1 秒震一下屏幕
                    if ((int)(_t * 10f) != (int)((_t - Time.deltaTime) * 10f))
                        Fx.Shake(transform.position, 1.5f + 3f * k, radius + 4f);
                    if (_t >= 2.2f)
                    {
                        _st = St.Falling;
                        _t = 0f;
                        _vel = 0f;
                        // Clears the shake offset, so the rock falls from its resting pose.
                        visual.localPosition = Vector3.zero;
                        // 碎裂声
                        Fx.Play(_sfxFall, transform.position);
                        Log.Debug("陷阱", $"石头 #{id} 掉落");
                    }
                    break;
                }
                case St.Falling:
                    // From rest at 9.81 m/s², the 2.5 s fall covers about 31 m before the rock
                    // hides.
                    if (_t > 2.5f)
                    {
                        _st = St.Gone;
                        _t = 0f;
                        visual.gameObject.SetActive(false);
                        col.enabled = false;
                        // The rock is moved home while hidden and with its collider off, so it
                        // reappears in place.
                        MoveTo(_home);
                    }
                    break;
                case St.Gone:
                    if (_t > respawn)
                    {
                        _st = St.Growing;
                        _t = 0f;
                        visual.localScale = Vector3.one * 0.05f;
                        visual.gameObject.SetActive(true);
                        col.enabled = true;
                        Log.Debug("陷阱", $"石头 #{id} 恢复");
                    }
                    break;
                case St.Growing:
                    // SmoothStep grows the rock from 0.05 to full size over one second.
                    visual.localScale = Vector3.one * Mathf.SmoothStep(0.05f, 1f, Mathf.Clamp01(_t));
                    if (_t >= 1f) { visual.localScale = Vector3.one; _st = St.Idle; }
                    break;
            }
        }

        private void FixedUpdate()
        {
            if (_st != St.Falling) return;
            // The drop is stepped by hand each physics step, starting from rb.position when there
            // is a Rigidbody.
            _vel += 9.81f * Time.fixedDeltaTime;
            MoveTo(rb != null ? rb.position + Vector3.down * _vel * Time.fixedDeltaTime
                              : transform.position + Vector3.down * _vel * Time.fixedDeltaTime);
        }

        private void MoveTo(Vector3 p)
        {
            if (rb != null) rb.MovePosition(p);
            else transform.position = p;
        }

    }

    /// <summary>
    /// 上下漂移的小岛。
    /// 位置按世界时间算，多人完全同步。
    /// </summary>
    public class DriftIsland : MonoBehaviour
    {
        public float amp;
        public float period;
        public float phase;
        public Rigidbody rb;

        private Vector3 _home;

        private void Start() { _home = transform.position; }

        private void FixedUpdate()
        {
            // 用世界时间加起始相位算出正弦相位，所有人一致
            double t = World.NetTime();
            // The cycle fraction is (t / period + phase) mod 1. With period 10, phase 0.25 and t 5
            // it is 0.75, so ang is 1.5π, sin is -1, and the island sits amp below home.
            float ang = (float)(((t / period) + phase) % 1.0) * Mathf.PI * 2f;
            Vector3 target = _home + Vector3.up * (amp * Mathf.Sin(ang));
            if (rb != null) rb.MovePosition(target);
            else transform.position = target;
        }
    }
}
