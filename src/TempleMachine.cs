/*
 * Runs a temple whose pressure plate raises pillars. Each client reports its own grounded
 * character on the plate through NetSync, and OnNetHold records each report as a hold time.
 * FixedUpdate turns the recent holds into a shared _progress and moves the pillar rigidbodies from
 * it.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace SkyfallIsles
{
    public class TempleMachine : MonoBehaviour
    {
        public int id;
        /// <summary>
        /// pillars, bases and heights are parallel lists indexed together, and bases holds each
        /// pillar's fully raised position.
        /// </summary>
        public readonly System.Collections.Generic.List<Rigidbody> pillars = new System.Collections.Generic.List<Rigidbody>();
        public readonly System.Collections.Generic.List<Vector3> bases = new System.Collections.Generic.List<Vector3>();
        public readonly System.Collections.Generic.List<float> heights = new System.Collections.Generic.List<float>();
        public Transform plate;
        public Vector3 plateCenter;
        public float plateRadius = 1.6f, riseTime = 6f, sinkTime = 25f;
        float _progress;
        float _lastHeld = -99f;
        float _nextSend;

        float _plateY;
        bool _wasMoving;
        SFX_Instance _sfxRise;

        void Start()
        {
            _plateY = plate != null ? plate.localPosition.y : 0f;
            _sfxRise = Fx.Find("stoneslide", "rumble", "rockshake", "shake");
        }

        public void OnNetHold() { _lastHeld = Time.time; }

        void Update()
        {
            var c = Character.localCharacter;
            if (c && !c.data.dead)
            {
                var d = c.Center - plateCenter;
                if (new Vector2(d.x, d.z).magnitude < plateRadius && d.y > -0.5f && d.y < 2.2f
                    && c.data.isGrounded && Time.time > _nextSend)
                {
                    _nextSend = Time.time + 0.4f;
                    // Reports are throttled to one every 0.4 s. Held stays true for 0.9 s after
                    // the last one, so a player standing still keeps it unbroken.
                    NetSync.Send(EventKind.TempleHold, id, 0f);
                }
            }
        }

        public bool Held => Time.time - _lastHeld < 0.9f;

        void FixedUpdate()
        {
            float before = _progress;
            // Progress fills in riseTime seconds while held and drains over sinkTime, which is 6 s
            // up and 25 s down with the defaults.
            _progress = Mathf.Clamp01(_progress + (Held ? Time.fixedDeltaTime / riseTime : -Time.fixedDeltaTime / sinkTime));
            bool moving = Mathf.Abs(_progress - before) > 1e-5f;
            if (moving && !_wasMoving && Held) Fx.Play(_sfxRise, plateCenter);
            _wasMoving = moving;

            if (plate != null)
                plate.localPosition = new Vector3(plate.localPosition.x, _plateY - (Held ? 0.1f : 0f), plate.localPosition.z);

            // Pillars move only while _progress is changing, and also in the first frames so their
            // starting positions get set.
            if (!moving && Time.frameCount > 5) return;
            ApplyOffset();
        }

        void ApplyOffset()
        {
            for (int i = 0; i < pillars.Count; i++)
            {
                if (pillars[i] == null) continue;
                // Pillars start in sequence: pillar i begins at k = i * 0.35 / (n - 1) / 1.35.
                // With 3 pillars, pillar 0 is fully raised at k ≈ 0.74, while the last starts at k
                // ≈ 0.26 and finishes at k = 1. Max(1, …) keeps a single pillar from dividing by
                // zero.
                float tAct = Mathf.Clamp01(_progress * 1.35f - i * 0.35f / Mathf.Max(1, pillars.Count - 1));
                float e = Mathf.SmoothStep(0f, 1f, tAct);
                // At k = 0 a pillar sits heights[i] + 0.4 below its base.
                float y = Mathf.Lerp(-0.4f, heights[i], e);
                pillars[i].MovePosition(bases[i] + Vector3.up * (y - heights[i]));
            }
        }
    }
}
