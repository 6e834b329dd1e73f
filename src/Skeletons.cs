/*
 * Runs a skeleton archer mob and the arrows it fires. On the host, HostTick drives a state machine
 * (Watch, Draw, Down, Rise, Gone) and HostHit applies damage. Every visible outcome goes out
 * through MobManager.SendAct and comes back on each client in OnAct, which plays clips, spawns
 * arrows through Arrow.Fire, or launches the bone pile with FlyOff. Each client's Update turns
 * touching a collapsed skeleton into a kick sent with MobManager.SendHit, and the host then
 * resolves it in HostHit. Arrows fly on every client, and each client checks them only against its
 * own player.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SkyfallIsles;

/// <summary>骷髅弓手 —— 站着看，看到你就拉弓射你。
/// 被打散架后，赶在它爬起来之前冲过去踢一下就能把骨头堆踢下岛。</summary>
public class SkeletonArcher : Mob
{
    enum St { Watch, Draw, Down, Rise, Gone }
    St _st;
    /// <summary>
    /// _t counts seconds since the current state was entered. _nextShot and _nextShove are
    /// Time.time deadlines that start at zero, so the first shove or shot can happen right away.
    /// </summary>
    float _t, _nextShot, _nextShove;
    Character _target;
    /// <summary>
    /// Range limits both target picking and keeping a target, in metres from Eye. DownTime is how
    /// many seconds the skeleton stays collapsed before rising.
    /// </summary>
    const float Range = 36f, DownTime = 12f;
    Vector3 _restFacing; // 散架前面朝的方向，爬起来后转回去
    /// <summary>
    /// Time.time of the last kick this client reported. Update waits one second after it before
    /// sending another.
    /// </summary>
    float _kickSent;

    protected override void Init()
    {
        maxHp = hp = 3; // 打散架 = 再挨 3 下
        float h = body.Height;
        // The capsule is as tall as the body and centred at half height, so its bottom sits at the
        // transform's origin.
        col.radius = 0.35f; col.height = h; col.center = new(0f, h * 0.5f, 0f);
        // The facing at spawn time, which the idle branch of HostTick turns back toward.
        _restFacing = transform.forward;
    }

    protected override string AnimName(int s, out bool loop)
    {
        // Only Idle and Running loop. The Attack, Death and Spawn clips play once.
        loop = s == AIdle || s == AMove;
        return s switch { AMove => "Running", AAttack => "Attack", ADeath => "Death", ASpawn => "Spawn", _ => "Idle" };
    }

    public override string HintText(Character c)
    {
        if (_st == St.Down) return "骷髅散架了！趁它爬起来之前冲过去把骨头堆踢下岛（走过去撞它）";
        return "骷髅弓手：会朝你射箭，爬墙时被射中很掉体力。打它 3 下会散架";
    }

    // -------------------------- 服务器：AI ------------------------------

    public override void HostTick(float dt)
    {
        if (_st == St.Gone) return;
        _t += dt;
        switch (_st)
        {
            // Down and Rise are handled before the freeze check and return early. A freeze
            // therefore never delays recovery, and a collapsed or rising skeleton never aims or
            // shoots.
            case St.Down:
                animState = ADeath;
                // After 12 s the host moves to Rise and broadcasts act 5, so every client plays
                // the Spawn clip.
                if (_t > DownTime) { _st = St.Rise; _t = 0; MobManager.SendAct(id, MobManager.ActRise, transform.position, Vector3.zero); }
                return;
            case St.Rise:
                animState = ASpawn;
                // Rising takes 2.6 s. Then hp refills to maxHp, so the skeleton needs three more
                // hits to collapse again.
                if (_t > 2.6f) { _st = St.Watch; _t = 0; hp = maxHp; }
                return;
        }
        if (Time.time < freezeUntil) return;

        // 贴身的人：别射箭，用骨手挥一下
        Character near = Nearest(2.2f, 2.2f, out _);
        // A player returned by Nearest takes priority over shooting. The skeleton turns fast (rate
        // 12 versus 6), shoves at most every 1.8 s, and returns without shooting on every such
        // frame.
        if (near != null)
        {
            Face(near.Center, dt, 12f);
            if (Time.time > _nextShove)
            {
                _nextShove = Time.time + 1.8f;
                animState = AAttack;
                Vector3 away = near.Center - transform.position; away.y = 0; away = away.normalized;
                // The push is the flat direction away from the skeleton times 70, plus 25 upward.
                // It is sent as act 1 together with the shoved player's actor number.
                MobManager.SendAct(id, MobManager.ActHurtPlayer, away * 70f + Vector3.up * 25f, new(0.04f, 0f, 0.15f),
                    MobManager.ActorOf(near));
            }
            return;
        }

        // The skeleton picks a new target when the current one is missing, dead, farther than 36 m
        // or out of sight.
        if (_target == null || _target.data.dead || Vector3.Distance(_target.Center, Eye) > Range || !Visible(_target))
            _target = FindTarget();

        if (_target == null)
        {
            animState = AIdle; _st = St.Watch;
            // Slerp factor 1 − e^(−2·dt) makes the turn frame-rate independent: at dt = 0.016 it
            // covers about 3.2% of the remaining angle per frame.
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(_restFacing), 1f - Mathf.Exp(-2f * dt));
            return;
        }
        Face(_target.Center, dt, 6f);

        switch (_st)
        {
            case St.Watch:
                animState = AIdle;
                // _t is reset on entering Draw, so the draw lasts 0.55 s before the arrow leaves.
                if (Time.time > _nextShot) { _st = St.Draw; _t = 0; animState = AAttack; }
                break;
            case St.Draw:
                animState = AAttack;
                if (_t > 0.55f)
                {
                    Shoot(_target);
                    // The next shot is 2.8–3.8 s after release, so one full cycle including the
                    // draw takes about 3.35–4.35 s.
                    _st = St.Watch; _nextShot = Time.time + Random.Range(2.8f, 3.8f);
                }
                break;
        }
    }

    // 看不到玩家就站着不动：从眼前 0.4m 的点到玩家之间没有地形遮挡才算看见。
    Vector3 Eye => transform.position + Vector3.up * (body != null ? body.Height * 0.8f : 1.4f); // 眼睛高度
    bool Visible(Character c)
    {
        // The ray starts 0.4 m ahead of the eye point, and only terrainMapMask colliders block it,
        // with triggers ignored.
        Vector3 e = Eye + transform.forward * 0.4f; // 眼前 0.4m 的点
        return !Physics.Linecast(e, c.Center, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
    }

    Character FindTarget()
    {
        // bestDist starts at Range, so only visible players closer than 36 m qualify. When two are
        // equally close, the earlier one in the list wins. The result is null when nobody
        // qualifies.
        Character best = null; float bestDist = Range;
        foreach (var p in MobManager.Players())
        {
            float d = Vector3.Distance(p.Center, Eye);
            if (d < bestDist && Visible(p)) { bestDist = d; best = p; }
        }
        return best;
    }

    void Shoot(Character c)
    {
        Vector3 from = Eye + transform.forward * 0.5f;
        const float spd = 26f;
        // 提前量 0.6：目标正在动也能打中
        Vector3 lead = c.Center + c.data.avarageVelocity * Mathf.Clamp(Vector3.Distance(from, c.Center) / spd, 0f, 1.2f) * 0.6f;
        Vector3 rel = lead - from;
        // 按箭的重力算出低弧线的仰角
        Vector3 flatR = new Vector3(rel.x, 0f, rel.z);
        float r = flatR.magnitude, dy = rel.y, speedSq = spd * spd;
        // This is the discriminant of the low-arc launch-angle solution for speed² = 676 and g =
        // 9.81. Example: r = 20 m and dy = 0 give disc ≈ 418482, sqrt ≈ 646.9, and tan θ ≈ 29.1 /
        // 196.2, so θ ≈ 8.5°.
        float disc = speedSq * speedSq - 9.81f * (9.81f * r * r + 2f * dy * speedSq);
        float pitch = disc >= 0f
            ? Mathf.Atan((speedSq - Mathf.Sqrt(disc)) / (9.81f * Mathf.Max(0.1f, r)))
            : Mathf.Atan2(dy, r) + 0.1f; // 打不到就直接枪指过去
        // Speed stays exactly 26, split between the horizontal direction and the vertical by the
        // chosen angle.
        Vector3 v = flatR.normalized * Mathf.Cos(pitch) * spd + Vector3.up * Mathf.Sin(pitch) * spd;
        MobManager.SendAct(id, MobManager.ActArrow, from, v);
    }

    public override void HostHit(int dmg, Vector3 dir, int kind, int actor)
    {
        if (_st == St.Gone) return;
        // While collapsed, ordinary damage is ignored and only a kick (kind 2) does anything.
        if (_st == St.Down)
        {
            // 散架状态下：踢一下 → 骨头飞下岛
            if (kind == 2)
            {
                // Switching to Gone first makes every later hit return at once, so the loot drops
                // only one time.
                _st = St.Gone;
                MobManager.SendAct(id, MobManager.ActKick, transform.position, dir, actor);
                MobManager.DropLoot(SpawnPool.SkullsOnSkalar, transform.position + Vector3.up * 0.5f, 1);
            }
            return;
        }
        // Hits that arrive while the skeleton is rising are dropped entirely, not queued.
        if (_st == St.Rise) return; // 起身途中无敌
        // hp may fall below zero. The log clamps the shown value, and any hp ≤ 0 collapses the
        // skeleton.
        hp -= dmg;
        Log.Info(Cat, $"骷髅 #{id} 被打（-{dmg}，剩 {Mathf.Max(0, hp)}）");
        if (hp <= 0)
        {
            _st = St.Down; _t = 0;
            // Act 4 makes every client switch to the collapsed state. A non-lethal hit sends act 8
            // instead.
            MobManager.SendAct(id, MobManager.ActCollapse, transform.position, dir, actor);
        }
        else
        {
            MobManager.SendAct(id, MobManager.ActFlinch, transform.position, dir, actor);
        }
    }

    // 散架状态下"碰到玩家 = 被踢一脚"也算一下（只由本地玩家判定并 RPC 回来）
    protected override void Update()
    {
        base.Update();
        // This runs on every client. ADeath is set by HostTick on the host and by OnAct ActCollapse
        // on clients, so each machine detects kicks from its own player.
        if (animState == ADeath && alive && active && Time.time > _kickSent + 1f)
        {
            var lc = Character.localCharacter;
            if (lc != null && !lc.data.dead)
            {
                Vector3 d = lc.Center - transform.position;
                // The kick zone is within 1.4 m horizontally and 2 m vertically of the skeleton's
                // origin.
                if (new Vector2(d.x, d.z).magnitude < 1.4f && Mathf.Abs(d.y) < 2f)
                {
                    _kickSent = Time.time;
                    // The kick direction is the player's flat look direction when it is
                    // meaningful. Otherwise it points from the player toward the skeleton.
                    Vector3 head = lc.data.lookDirection_Flat.sqrMagnitude > 0.1f ? lc.data.lookDirection_Flat : new Vector3(-d.x, 0f, -d.z).normalized;
                    // The damage is 0 because HostHit in the Down state checks only the kind.
                    MobManager.SendHit(id, 0, head, 2); // 2 = 踢一脚
                }
            }
        }
    }

    // -------------------------- 客户端：事件 ----------------------------

    public override void OnAct(int act, Vector3 a, Vector3 b, int actor)
    {
        switch (act)
        {
            case MobManager.ActArrow: // 发射
                Arrow.Fire(a, b, id);
                if (body != null) body.Play("Attack");
                break;
            case MobManager.ActCollapse:
                animState = ADeath;
                if (body != null) body.Play("Death");
                Log.Info(Cat, $"骷髅 #{id} 散架了，{DownTime:F0} 秒后会重新站起来");
                break;
            case MobManager.ActRise:
                animState = ASpawn;
                if (body != null) body.Play("Spawn");
                break;
            case MobManager.ActKick: // 被踢起飞（碎成骨头飞下岛）
                // Clearing alive stops further kick reports from Update, and disabling the
                // collider stops collisions while the bones fly.
                alive = false;
                animState = ADeath;
                if (col != null) col.enabled = false;
                StartCoroutine(FlyOff(b));
                Log.Info(Cat, $"骷髅 #{id} 的骨头被踢下岛了");
                break;
            case MobManager.ActFlinch: // 受击(非致命)
                // 没散架时重播 Idle
                if (body != null && animState != 4) body.Play("Idle", true);
                break;
        }
    }

    IEnumerator FlyOff(Vector3 dir)
    {
        // Only the horizontal part of the hit direction is used. A near-vertical or zero direction
        // falls back to the skeleton's own forward.
        dir.y = 0; dir = dir.sqrMagnitude > 0.01f ? dir.normalized : transform.forward;
        // Example: a kick along +x starts the bones at (9, 7, 0) m/s. Gravity then bends the path
        // over the 4-second flight.
        Vector3 v = dir * 9f + Vector3.up * 7f;
        Vector3 spin = new(Random.Range(-400f, 400f), Random.Range(-200f, 200f), Random.Range(-400f, 400f));
        float t = 0; while (t < 4f)
        {
            v += Physics.gravity * Time.deltaTime;
            transform.position += v * Time.deltaTime;
            transform.Rotate(spin * Time.deltaTime, Space.World);
            t += Time.deltaTime; yield return null;
        }
        // After 4 s the mob is deactivated rather than destroyed.
        SetActive(false);
    }
}

/// <summary>骷髅的箭：程序建模的直箭，飞到哪插到哪。
/// 本地玩家被擦到/射中会掉体力并被推一下。</summary>
public class Arrow : MonoBehaviour
{
    /// <summary>
    /// Created on the first Fire and then shared by every arrow.
    /// </summary>
    static Material _shaft, _head;
    Vector3 _v; float _life; bool _stuck, _hitDone;
    int _shooterId;

    public static void Fire(Vector3 from, Vector3 vel, int mobId)
    {
        if (_shaft == null) { _shaft = SkmLib.ColorMat(new(0.55f, 0.36f, 0.2f)); _head = SkmLib.ColorMat(new(0.75f, 0.75f, 0.78f)); }
        // LookRotation(vel) aligns local +z with the flight direction, which the parts below are
        // laid out along.
        var go = new GameObject("SKI_Arrow") { transform = { position = from, rotation = Quaternion.LookRotation(vel) } };
        Part(go.transform, new(0.05f, 0.05f, 0.9f), Vector3.zero, _shaft);          // 杆(+z 方向是飞行方向)
        Part(go.transform, new(0.11f, 0.11f, 0.16f), new(0, 0, 0.48f), _head);      // 箭头
        Part(go.transform, new(0.18f, 0.02f, 0.14f), new(0, 0, -0.4f), _head);      // 羽毛尾
        var arr = go.AddComponent<Arrow>();
        arr._v = vel; arr._shooterId = mobId;
    }

    static void Part(Transform parent, Vector3 size, Vector3 at, Material m)
    {
        var g = new GameObject("p"); g.transform.SetParent(parent, false);
        g.transform.localPosition = at;
        g.AddComponent<MeshFilter>().sharedMesh = MeshGen.Box(size);
        var mr = g.AddComponent<MeshRenderer>(); mr.sharedMaterial = m;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    void Update()
    {
        _life += Time.deltaTime;
        // A flying arrow is removed after 6 s. _life is reset when the arrow sticks, so a stuck
        // arrow stays for 8 s after impact.
        if (_life > (_stuck ? 8f : 6f)) { Destroy(gameObject); return; }
        if (_stuck) return;

        Vector3 from = transform.position;
        _v += Physics.gravity * Time.deltaTime;
        Vector3 to = from + _v * Time.deltaTime;

        // 擦到本地玩家
        var lc = Character.localCharacter;
        if (!_hitDone && lc != null && !lc.data.dead)
        {
            Vector3 seg = to - from;
            // Projects the player's centre onto this frame's movement segment and clamps it to the
            // segment. Fast arrows therefore cannot tunnel past between frames.
            float t = Mathf.Clamp01(Vector3.Dot(lc.Center - from, seg) / Mathf.Max(1e-5f, seg.sqrMagnitude));
            Vector3 closest = from + seg * t;
            // A hit counts when the segment passes within 0.6 m of the player's centre.
            if (Vector3.Distance(closest, lc.Center) < 0.6f)
            {
                _hitDone = true;
                // The arrow is destroyed after this block even if one of the effects throws.
                try
                {
                    lc.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.05f);
                    lc.UseStamina(lc.data.isClimbing ? 0.3f : 0.08f); // 爬墙中箭：掉体力
                    lc.AddForce(_v.normalized * 35f, 1f, 1f);
                    if (GamefeelHandler.instance != null) GamefeelHandler.instance.AddPerlinShake(6f, 0.25f, 15f);
                    Log.Info("怪物", $"被骷髅 #{_shooterId} 的箭射中{(lc.data.isClimbing ? "（正在爬，掉了很多体力）" : "")}");
                }
                catch (System.Exception e) { Log.Warn("怪物", "中箭效果失败: " + e.Message); }
                Destroy(gameObject); return;
            }
        }

        // 命中非怪物地形物体就插上不动
        RaycastHit hit;
        // Colliders that belong to any Mob do not stop the arrow, so it passes through the shooter
        // and other mobs.
        if (Physics.Linecast(from, to, out hit, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)
            && hit.collider.GetComponentInParent<Mob>() == null)
        {
            // The centre is pulled back 0.3 m. With the head tip at 0.56 m along +z, about 0.26 m
            // stays buried in the surface.
            transform.position = hit.point - _v.normalized * 0.3f;
            _stuck = true; _life = 0;
            return;
        }
        transform.position = to;
        // Guards LookRotation against a near-zero vector.
        if (_v.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(_v);
    }
}
