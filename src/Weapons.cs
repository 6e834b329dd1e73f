/*
 * Keeps one sword model per non-bot character, shows it only while that character is alive,
 * conscious, not climbing and holding no item, and poses it at the torso each frame. A local press
 * of the use key starts a swing: it records the start time that drives the pose, plays a sound and
 * broadcasts the swing through MobManager. Partway through a local swing, a single cone test sends
 * hits to nearby mobs. Remote swings write to the same start-time table, so teammates' swords
 * animate and make sound but never run a hit test here.
 */
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using Zorro.Core;

namespace SkyfallIsles
{
    // 剑：手上空着时挂在背着的位置（原版背上没有摆设，拿了道具才换手），左键（使用键）挥砍，
    // 判定打中身前扇形范围内的怪。
    public class Weapons : MonoBehaviour
    {
        private const string Cat = "武器";
        public static Weapons Instance;

        /// <summary>
        /// Sword instances are created lazily in LateUpdate and destroyed once their character
        /// leaves Character.AllCharacters.
        /// </summary>
        private readonly Dictionary<Character, SkmBody> _swords = new Dictionary<Character, SkmBody>();
        /// <summary>
        /// Holds the Time.time when each character's latest swing began; Place reads it for the
        /// animation, and the entry remains after the swing ends.
        /// </summary>
        private readonly Dictionary<Character, float> _swingStart = new Dictionary<Character, float>();
        /// <summary>
        /// Cooldown for the local player only, since only the local character swings from this
        /// component.
        /// </summary>
        private float _nextSwing;
        private const float SwingTime = 0.32f;
        private const float Reach = 2.9f;
        private const float Cone = 75f;
        private SFX_Instance _sfx, _hitSfx;
        private bool _announced;

        public static bool HasSword { get { return Instance != null; } }

        /// <summary>
        /// Must run before any swing is sent or received, because HasSword and OnRemoteSwing both
        /// depend on Instance.
        /// </summary>
        public static void Setup(Transform parent)
        {
            var go = new GameObject("SKI_Weapons");
            go.transform.SetParent(parent, false);
            Instance = go.AddComponent<Weapons>();
        }

        void Start()
        {
            _sfx = Fx.Find("swing", "whoosh", "swoosh", "throw");
            _hitSfx = Fx.Find("hit", "impact", "punch", "slap");
        }

        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// Used both for visibility and to gate local input, so a player holding an item or
        /// climbing cannot swing.
        /// </summary>
        static bool Shows(Character c)
        {
            if (c == null || c.data.dead || c.data.passedOut || c.data.fullyPassedOut) return false;
            if (c.data.currentItem != null) return false;                  // 拿着道具就不佩剑
            if (c.data.isClimbing || c.data.isRopeClimbing || c.data.isVineClimbing) return false;
            return true;
        }

        void LateUpdate()
        {
            var chars = Character.AllCharacters;
            int seen = 0;
            for (int n = 0; n < chars.Count; n++)
            {
                var c = chars[n];
                if (c == null || c.isBot) continue;
                SkmBody sw;
                if (!_swords.TryGetValue(c, out sw) || sw == null)
                {
                    sw = SkmBody.Create("W_Sword", transform, 1.05f, false);
                    // One failed load disables the whole component, so from then on there are no
                    // swords and no input for anyone.
                    if (sw == null) { enabled = false; Log.Warn(Cat, "剑的模型没载入，武器关闭"); return; }
                    _swords[c] = sw;
                    if (!_announced && c.IsLocal) { _announced = true; Log.Info(Cat, "开局武器：剑（手上空着时显示，左键挥砍）"); }
                }

                seen++;
                bool show = Shows(c);
                if (sw.gameObject.activeSelf != show) sw.gameObject.SetActive(show);
                if (show) Place(c, sw);
            }
            // Stale entries are swept only when the table holds more swords than the players
            // served this frame (bots get none).
            if (_swords.Count > seen)
            {
                // 走完的会掉线，把字典里空掉的清掉
                var stale = new List<Character>();
                foreach (var kv in _swords) if (kv.Key == null || !Character.AllCharacters.Contains(kv.Key)) stale.Add(kv.Key);
                foreach (var c in stale) { if (_swords[c] != null) Destroy(_swords[c].gameObject); _swords.Remove(c); }
            }

            LocalInput();
        }

        void Place(Character c, SkmBody sw)
        {
            // 插在背带和脊背之间，正握，弯刃朝上，刀柄在后肩
            Transform torso;
            // If the body part can't be fetched, the sword keeps its last pose.
            try { torso = c.GetBodypart((BodypartType)10).transform; }
            catch { return; }
            Vector3 fwd = c.data.lookDirection_Flat.sqrMagnitude > 0.1f ? c.data.lookDirection_Flat.normalized : c.transform.forward;
            Vector3 side = Vector3.Cross(Vector3.up, fwd).normalized;

            float k = 0f;
            float start;
            // k is swing progress, from 0 at the start to 1 after SwingTime (0.32 s); with no
            // entry it stays 0, which gives the resting pose.
            if (_swingStart.TryGetValue(c, out start)) k = Mathf.Clamp01((Time.time - start) / SwingTime);

            // While 0 < k < 1, each axis eases out by 1-(1-k)^2. At k = 0.5 that factor is 0.75,
            // so the x angle is -20 + 90*0.75 = 47.5 degrees.
            Quaternion baseRot = Quaternion.LookRotation(fwd, Vector3.up);
            // 挥砍：下压（自身 x）→ 侧摆（自身 y）→ 扭腕（自身 z）
            Quaternion add = k > 0f && k < 1f
                ? Quaternion.Euler(Mathf.Lerp(-20f, 70f, 1f - (1f - k) * (1f - k)), Mathf.Lerp(30f, -40f, 1f - (1f - k) * (1f - k)), Mathf.Lerp(-60f, 100f, 1f - (1f - k) * (1f - k)))
                : Quaternion.Euler(-35f, 0f, -12f);

            sw.transform.rotation = baseRot * add * Quaternion.Euler(90f, 0f, 0f);      // 自身 +x（衣板方向）转到朝前、+z（刃）转朝上
            // The offset follows the sword's new up axis, so the position has to be set after the
            // rotation.
            sw.transform.position = torso.position + side * 0.05f - sw.transform.up * 0.12f;
        }

        void LocalInput()
        {
            var c = Character.localCharacter;
            if (c == null || !Shows(c) || c.input == null) return;

            // The hit lands once, at 40% of SwingTime (0.128 s) after the press; _hitDone starts
            // true, so this check is skipped until the first swing sets a start time.
            if (!_hitDone && Time.time > _swingStart[c] + SwingTime * 0.4f) { _hitDone = true; HitCheck(c); }

            if (!c.input.usePrimaryWasPressed || Time.time < _nextSwing) return;
            // Swings can repeat every 0.5 s, which is longer than the 0.32 s animation.
            _nextSwing = Time.time + 0.5f;
            _swingStart[c] = Time.time;
            _hitDone = false;
            Fx.Play(_sfx, c.Center);
            // Teammates receive this broadcast and run OnRemoteSwing.
            MobManager.SendSwing(MobManager.LocalActor);
        }

        bool _hitDone = true;

        void HitCheck(Character c)
        {
            var m = MobManager.Instance;
            if (m == null) return;
            Vector3 fwd = c.data.lookDirection.sqrMagnitude > 0.1f ? c.data.lookDirection.normalized : c.transform.forward;
            Vector3 flat = new Vector3(fwd.x, 0f, fwd.z).normalized;
            int hits = 0;
            foreach (var mob in m.mobs.Values)
            {
                if (!mob.alive || !mob.active) continue;
                // The aim point is raised by half the mob's height, capped at 1; a mob without a
                // body counts as height 1.
                Vector3 to = mob.transform.position + Vector3.up * Mathf.Min(1f, (mob.body != null ? mob.body.Height : 1f) * 0.5f) - c.Center;
                // Reach grows with height: a mob 2 units tall can be hit up to 2.9 + 0.6 = 3.5
                // away.
                if (to.magnitude > Reach + (mob.body != null ? mob.body.Height * 0.3f : 0f)) continue;
                Vector3 f = new Vector3(to.x, 0f, to.z);
                // Inside 0.5 horizontal distance the cone test is skipped, so a mob at the
                // player's feet is still hit.
                if (f.sqrMagnitude > 0.25f && Vector3.Angle(flat, f) > Cone) continue;
                if (Mathf.Abs(to.y) > 2.6f) continue;
                // Each qualifying mob gets one hit request carrying the flat direction; no damage
                // is applied locally here.
                MobManager.SendHit(mob.id, 1, flat, 0);
                hits++;
            }
            if (hits > 0)
            {
                Fx.Play(_hitSfx, c.Center + flat);
                if (GamefeelHandler.instance != null) GamefeelHandler.instance.AddPerlinShake(3f, 0.15f, 20f);
            }
        }

        // 队友挥剑：本地重播挥砍动作和音效
        public static void OnRemoteSwing(int actor)
        {
            if (Instance == null) return;
            var chars = Character.AllCharacters;
            for (int n = 0; n < chars.Count; n++)
            {
                var c = chars[n];
                if (c != null && MobManager.ActorOf(c) == actor)
                {
                    // Only the start time changes, so Place animates the teammate's sword while no
                    // hit test runs.
                    Instance._swingStart[c] = Time.time;
                    Fx.Play(Instance._sfx, c.Center);
                    return;
                }
            }
        }
    }
}
