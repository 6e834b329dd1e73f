/*
 * Spawns roaming mobs from a plan and keeps them in step across a Photon room. Only the host runs
 * each mob's HostTick, and it streams every mob's position, yaw, animation and active flag as one
 * unreliable event about eight times a second; other clients ease toward those values. A hit
 * travels from the client that owns the thrown item to the host through SendHit, and HostHit
 * decides the outcome. The host then announces the outcome through SendAct, which runs OnAct
 * locally and then on every other client, so all peers apply the same die, split, flinch or hurt
 * step. All traffic shares one event code, with a sub-code in the first array slot. The static
 * senders reach the dictionary through MobManager.Instance, so Spawn must have run first or they
 * return without doing anything.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using ExitGames.Client.Photon;
using Zorro.Core;

namespace SkyfallIsles;

// 会动会攻击的怪物（Slime / Skeleton）。
// AI 在房主一端算，状态和击中都走 RaiseEvent，事件码用本模块专属的 188。
// 挨打只认扔出去 / 砸出去的东西（速度够快的 Item 撞上怪物）。
internal class MobManager : MonoBehaviour
{
    const string Cat = "怪物";

    /// <summary>
    /// Every event from this module uses this code. OnEvent drops any other code, and the first
    /// data element picks the sub-message.
    /// </summary>
    public const byte EventCode = 188;

    /// <summary>
    /// Each state event carries six floats per id in the same order. Two mobs give 2 ids and 12
    /// floats, and mob i reads fs[i*6] through fs[i*6+5].
    /// </summary>
    public const byte EvState = 1;   // [int[] ids, float[] {x,y,z,yaw,anim,act} per id]
    public const byte EvHit = 2;     // 房主收：[int id, int dmg, float dx, float dy, float dz, int kind]
    public const byte EvAct = 3;     // 广播：   [int id, int act, floats a..., floats b..., actor]
    public const byte EvSwing = 4;   // [int actor]

    // EvAct 的 act 取值。
    public const int ActHurtPlayer = 1; // a = 推力，b = 伤 / 毒 / 体力
    public const int ActArrow = 2;
    public const int ActDie = 3;
    public const int ActCollapse = 4;
    public const int ActRise = 5;
    public const int ActKick = 6;
    public const int ActSplit = 7;      // a = 重新长出来的位置
    public const int ActFlinch = 8;

    public const bool MobsEnabled = false;

    public static MobManager Instance;
    public Plan plan;
    public Builder builder;
    public readonly Dictionary<int, Mob> mobs = new Dictionary<int, Mob>();

    bool _subscribed;
    float _nextState;

    /// <summary>
    /// Creates the manager object under root and publishes it as Instance before any mob is built.
    /// A spec whose type has no case in the switch, or whose body fails to load (Create returns
    /// null), is counted as a failure and skipped. The other specs still spawn.
    /// </summary>
    public static void Spawn(Plan plan, Builder builder, Transform root)
    {
        var go = new GameObject("SKI_Mobs");
        go.transform.SetParent(root, false);
        var mm = go.AddComponent<MobManager>();
        Instance = mm;
        mm.plan = plan;
        mm.builder = builder;

        int ok = 0, fail = 0;
        foreach (MobSpec s in plan.mobs)
        {
            try
            {
                Mob m = s.type switch
                {
                    MobType.Slime => Mob.Create<Slime>(s, go.transform, "Slime", 1.15f),
                    MobType.SlimeSmall => Mob.Create<Slime>(s, go.transform, "Slime", 0.60f),
                    MobType.Skeleton => Mob.Create<SkeletonArcher>(s, go.transform, "Skeleton", 1.75f),
                    _ => null,
                };
                if (m == null) { fail++; continue; }
                // The key is the spec id, so a repeated id silently replaces the earlier mob in
                // the dictionary.
                mm.mobs[s.id] = m;
                ok++;
            }
            catch (System.Exception ex) { fail++; Log.Warn(Cat, $"怪物 #{s.id} ({s.type}) 生成失败: {ex.Message}"); }
        }
        Log.Info(Cat, $"怪物生成: {ok} 个{(fail > 0 ? $"，失败 {fail} 个" : "")}；着色器 {SkmLib.ShaderName}");

        Weapons.Setup(go.transform);
    }

    /// <summary>
    /// Unhooks the event handler only if Update hooked it, and clears Instance only when it still
    /// points here. Without that check, a newer manager could be nulled by an older one being
    /// destroyed.
    /// </summary>
    void OnDestroy()
    {
        if (_subscribed && PhotonNetwork.NetworkingClient != null)
            PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
        if (Instance == this) Instance = null;
        Hint = "";
    }

    public static string Hint = "";

    /// <summary>
    /// Subscribes lazily, because the networking client may not exist yet when the component is
    /// created. The flag keeps the handler from being added twice.
    /// </summary>
    void Update()
    {
        if (!_subscribed && PhotonNetwork.NetworkingClient != null)
        {
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            _subscribed = true;
        }

        if (NetSync.IsHost)
        {
            float dt = Time.deltaTime;
            foreach (Mob m in mobs.Values)
            {
                if (!m.active) continue;
                // One mob throwing no longer stops the rest of the loop for that frame.
                try { m.HostTick(dt); }
                catch (System.Exception ex) { Log.Warn(Cat, $"怪物 #{m.id} 出错: {ex.Message}"); }
            }
            if (NetSync.Online && Time.time > _nextState)
            {
                // An interval of 0.12 s gives about 8.3 state packets per second. Offline nothing
                // is sent, because there are no peers.
                _nextState = Time.time + 0.12f;   // ~8Hz
                SendState();
            }
        }
        UpdateHint();
    }

    // 对准最近怪物的提示——所有人本地算，不走网络。
    void UpdateHint()
    {
        Hint = "";
        Character me = Character.localCharacter;
        if (me == null || me.data.dead) return;
        foreach (Mob m in mobs.Values)
        {
            if (!m.active || !m.alive) continue;
            if (Vector3.Distance(m.transform.position, me.Center) > 14f) continue;
            var t = m.HintText(me);
            if (t != "") { Hint = t; return; }
        }
    }

    void SendState()
    {
        var ids = new List<int>();
        var fs = new List<float>();
        foreach (Mob m in mobs.Values)
        {
            // A mob that has just been turned off is sent once with act = 0 so that clients hide
            // it too. After that it is left out until SetActive(true) clears sentInactive.
            if (!m.active && !m.sentInactive) { m.sentInactive = true; }  // 关掉的那一帧也发一次
            else if (!m.active) continue;
            ids.Add(m.id);
            Vector3 p = m.transform.position;
            fs.Add(p.x); fs.Add(p.y); fs.Add(p.z);
            fs.Add(m.transform.eulerAngles.y);
            fs.Add(m.animState);
            fs.Add(m.active ? 1f : 0f);
        }
        // Skips sending when every mob is inactive and has already been reported.
        if (ids.Count == 0) return;
        Raise(new object[] { EvState, ids.ToArray(), fs.ToArray() }, reliable: false, ReceiverGroup.Others);
    }

    /// <summary>
    /// Send errors are logged rather than thrown, so a failed send never breaks the caller's tick.
    /// </summary>
    static void Raise(object[] data, bool reliable, ReceiverGroup to)
    {
        try
        {
            PhotonNetwork.RaiseEvent(EventCode, data, new RaiseEventOptions { Receivers = to },
                reliable ? SendOptions.SendReliable : SendOptions.SendUnreliable);
        }
        catch (System.Exception ex) { Log.Warn(Cat, "发送失败: " + ex.Message); }
    }

    /// <summary>
    /// Returns -1 when not in a room. A hit handled offline therefore carries actor -1.
    /// </summary>
    public static int LocalActor =>
        PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;

    public static int ActorOf(Character c) =>
        c != null && c.photonView != null && c.photonView.Owner != null ? c.photonView.Owner.ActorNumber : -1;

    /// <summary>
    /// Offline, or on the master, the hit is applied right away. Otherwise it goes reliably to the
    /// master only, and that client applies it in OnEvent.
    /// </summary>
    public static void SendHit(int id, int dmg, Vector3 dir, int kind = 0)
    {
        if (Instance == null) return;
        if (!NetSync.Online || PhotonNetwork.IsMasterClient)
        {
            Instance.OnHit(id, dmg, dir, kind, LocalActor);
            return;
        }
        Raise(new object[] { EvHit, id, dmg, dir.x, dir.y, dir.z, kind }, reliable: true, ReceiverGroup.MasterClient);
    }

    /// <summary>
    /// Applies the action on this client first. ReceiverGroup.Others does not echo it back, so each
    /// peer runs OnAct exactly once. The actor defaults to -1 when no player is involved.
    /// </summary>
    public static void SendAct(int id, int act, Vector3 a, Vector3 b, int actor = -1)
    {
        if (Instance == null) return;
        Instance.OnAct(id, act, a, b, actor);
        if (NetSync.Online)
            Raise(new object[] { EvAct, id, act, a.x, a.y, a.z, b.x, b.y, b.z, actor }, reliable: true, ReceiverGroup.Others);
    }

    public static void SendSwing(int actor)
    {
        if (NetSync.Online) Raise(new object[] { EvSwing, actor }, reliable: false, ReceiverGroup.Others);
    }

    void OnEvent(EventData ev)
    {
        // Any cast that doesn't match the expected layout throws and is caught below, so a
        // malformed packet is logged and dropped.
        if (ev.Code != EventCode) return;
        try
        {
            var d = ev.CustomData as object[];
            if (d == null || d.Length < 2) return;
            byte sub = (byte)d[0];
            switch (sub)
            {
                case EvState:
                {
                    // Only state from the current master is accepted. A stale host's packets
                    // cannot move mobs.
                    if (!FromMaster(ev)) break;
                    var ids = (int[])d[1];
                    var fs = (float[])d[2];
                    for (int i = 0; i < ids.Length; i++)
                    {
                        // Ids this client doesn't know are skipped, but their six floats are still
                        // stepped over by the i*6 indexing.
                        if (!mobs.TryGetValue(ids[i], out Mob m)) continue;
                        m.NetState(new Vector3(fs[i * 6], fs[i * 6 + 1], fs[i * 6 + 2]),
                                   fs[i * 6 + 3], (int)fs[i * 6 + 4], fs[i * 6 + 5] > 0.5f);
                    }
                    break;
                }
                case EvHit:
                    // Hits are resolved only on the host. A non-host that receives one ignores it.
                    if (!NetSync.IsHost) break;
                    // ev.Sender becomes the actor, so the host knows which player landed the hit.
                    OnHit((int)d[1], (int)d[2], new Vector3((float)d[3], (float)d[4], (float)d[5]), (int)d[6], ev.Sender);
                    break;
                case EvAct:
                    if (!FromMaster(ev)) break;
                    OnAct((int)d[1], (int)d[2], new Vector3((float)d[3], (float)d[4], (float)d[5]),
                          new Vector3((float)d[6], (float)d[7], (float)d[8]), (int)d[9]);
                    break;
                case EvSwing:
                    Weapons.OnRemoteSwing((int)d[1]);
                    break;
            }
        }
        catch (System.Exception ex) { Log.Warn(Cat, "处理怪物事件出错: " + ex.Message); }
    }

    /// <summary>
    /// Returns false when there is no master client. That blocks state and act events until one
    /// exists.
    /// </summary>
    static bool FromMaster(EventData ev) =>
        PhotonNetwork.MasterClient != null && ev.Sender == PhotonNetwork.MasterClient.ActorNumber;

    void OnHit(int id, int dmg, Vector3 dir, int kind, int actor)
    {
        // Hits on unknown or inactive mobs are ignored. Dead mobs are filtered again in HostHit.
        if (!mobs.TryGetValue(id, out Mob m) || !m.active) return;
        m.HostHit(dmg, dir, kind, actor);
    }

    void OnAct(int id, int act, Vector3 a, Vector3 b, int actor)
    {
        // A hurt act is not tied to a mob's own state. Only the targeted player's client applies
        // it, and offline the single local player always does.
        if (act == ActHurtPlayer)
        {
            if (actor == LocalActor || !NetSync.Online) HurtLocal(a, b, id);
            return;
        }
        if (!mobs.TryGetValue(id, out Mob m)) return;
        m.OnAct(act, a, b, actor);
    }

    // 受击推力只落在"被打的那个人"自己身上。伤害走游戏自己的管线。
    static void HurtLocal(Vector3 push, Vector3 amounts, int from)
    {
        Character c = Character.localCharacter;
        if (c == null || c.data.dead) return;
        try
        {
            if (amounts.x > 0f)
                c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, amounts.x, false, true, true, false, false);
            if (amounts.y > 0f)
                c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, amounts.y, false, true, true, false, false);
            if (amounts.z > 0f)
                c.UseStamina(amounts.z, true, false);
            c.AddForce(push, 1f, 1f);
            if (GamefeelHandler.instance != null)
                GamefeelHandler.instance.AddPerlinShake(5f, 0.25f, 15f);
        }
        catch (System.Exception ex) { Log.Warn(Cat, "受击效果失败: " + ex.Message); }
    }

    // 掉落：走 LootData.GetRandomItem（游戏方掉落路径）。只房主调。
    public static void DropLoot(SpawnPool pool, Vector3 at, int count)
    {
        // Only the host spawns loot, and only inside a room, so each item is created once as a
        // room object.
        if (!NetSync.IsHost || !PhotonNetwork.InRoom) return;
        for (int i = 0; i < count; i++)
        {
            try
            {
                GameObject prefab = LootData.GetRandomItem(pool, false);
                if (prefab == null) continue;
                // Item i appears at 0.6 + 0.3·i m above the point with up to ±0.6 m of horizontal
                // scatter. Two items rise to 0.6 m and 0.9 m so they don't overlap. A count of
                // zero drops nothing.
                Vector3 p = at + new Vector3(Random.Range(-0.6f, 0.6f), 0.6f + i * 0.3f, Random.Range(-0.6f, 0.6f));
                PhotonNetwork.InstantiateItemRoom(prefab.name, p, Quaternion.identity, true);
                Log.Info(Cat, "掉落 " + prefab.name);
            }
            catch (System.Exception ex) { Log.Warn(Cat, "掉落失败: " + ex.Message); }
        }
    }

    // 本地活玩家们（跳过机器人、死了的和昏过去的）。
    public static IEnumerable<Character> Players()
    {
        // Used both for targeting and for the hint, so bots and downed players are never chased.
        foreach (Character c in Character.AllCharacters)
        {
            if (c == null || c.isBot || c.data.dead || c.data.fullyPassedOut) continue;
            yield return c;
        }
    }
}

public abstract class Mob : MonoBehaviour
{
    protected const string Cat = "怪物";

    /// <summary>
    /// Matches the spec id and is the key used in MobManager.mobs and in every network message.
    /// </summary>
    public int id;
    public MobSpec spec;
    public SkmBody body;
    /// <summary>
    /// Only the host changes hp, inside HostHit. Clients never change it, except when a split
    /// resets it to maxHp.
    /// </summary>
    public int hp;
    public int maxHp;
    public bool alive = true;
    public bool active = true;
    /// <summary>
    /// Cleared by SetActive(true), so the next deactivation is reported again.
    /// </summary>
    public bool sentInactive;       // 关掉那一帧是否已经发过一次状态
    /// <summary>
    /// Holds one of the A* states below. It is written by HostTick on the host and copied from
    /// state packets on clients. Update restarts the animation whenever it changes.
    /// </summary>
    public int animState;

    public const int AIdle = 0;
    public const int AMove = 1;
    public const int AAttack = 2;
    public const int AHit = 3;
    public const int ADeath = 4;
    public const int ASpawn = 5;

    protected Vector3 home;
    protected CapsuleCollider col;
    protected Rigidbody rb;
    /// <summary>
    /// Last network target. Only clients use it, to ease the transform toward it in Update.
    /// </summary>
    Vector3 _netPos;
    float _netYaw;
    bool _hasNet;
    int _lastAnim = -1;
    /// <summary>
    /// Time of the last accepted thrown-item hit. It enforces a 0.5 s gap so one bounce isn't
    /// counted twice.
    /// </summary>
    float _lastThrownHit;
    protected float freezeUntil;     // 到这个时刻前动作冻住、AI 不动

    protected Mob() { }

    protected abstract string AnimName(int state, out bool loop);
    public abstract void HostHit(int dmg, Vector3 dir, int kind, int actor);

    /// <summary>
    /// Order matters here. The collider and rigidbody are added before Init because subclass Init
    /// sizes the collider and may call SetActive, which touches both. Grounding runs last so the
    /// final pose is known. A spec face vector with squared length of 0.1 or less leaves the
    /// default rotation.
    /// </summary>
    public static T Create<T>(MobSpec spec, Transform parent, string model, float height) where T : Mob
    {
        var go = new GameObject($"SKI_Mob_{spec.type}_{spec.id}");
        go.transform.SetParent(parent, false);
        go.transform.position = spec.pos;
        if (spec.face.sqrMagnitude > 0.1f) go.transform.rotation = Quaternion.LookRotation(spec.face);
        T m = go.AddComponent<T>();
        m.id = spec.id;
        m.spec = spec;
        m.home = spec.pos;
        m.body = SkmBody.Create(model, go.transform, height, false);
        if (m.body == null) { Destroy(go); return null; }
        // 运动学刚体 + 碰撞体：让扔过来的东西撞上它时进 OnCollisionEnter。
        m.rb = go.AddComponent<Rigidbody>();
        // The rigidbody is kinematic so physics never moves the mob and only code sets its
        // position. Collisions with dynamic thrown items still raise OnCollisionEnter.
        m.rb.isKinematic = true;
        m.rb.useGravity = false;
        m.col = go.AddComponent<CapsuleCollider>();
        // A direction of 1 makes the capsule stand along the local Y axis.
        m.col.direction = 1;
        m.Init();
        m.SnapToGround();
        return m;
    }

    protected virtual void Init() { }
    public virtual void HostTick(float dt) { }
    public virtual void OnAct(int act, Vector3 a, Vector3 b, int actor) { }
    public virtual string HintText(Character c) => "";

    protected virtual void Update()
    {
        if (!NetSync.IsHost && _hasNet && active)
        {
            // The blend factor 1 - exp(-10·dt) is the same per second at any frame rate. At 60 fps
            // it moves about 15% of the remaining gap each frame.
            transform.position = Vector3.Lerp(transform.position, _netPos, 1f - Mathf.Exp(-10f * Time.deltaTime));
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(0, _netYaw, 0), 1f - Mathf.Exp(-10f * Time.deltaTime));
        }
        string clip = AnimName(animState, out bool loop);
        bool restart = animState != _lastAnim;
        _lastAnim = animState;
        // A one-shot animation restarts only when the state changes. While frozen, the animation
        // is played at speed 0.
        if (body != null && clip != null) body.Play(clip, loop, Time.time < freezeUntil ? 0f : 1f, restart && !loop);
    }

    public void NetState(Vector3 p, float yaw, int anim, bool act)
    {
        // The host is the source of truth, so a late packet is ignored.
        if (NetSync.IsHost) return;     // 房主自己算，别让旧包把自己弄回去
        if (!_hasNet)
            transform.position = p;      // 第一包直接就位，不从远处飘过来
        _netPos = p;
        _netYaw = yaw;
        _hasNet = true;
        // Changing animState here makes Update restart one-shot animations the same way they
        // restart on the host.
        if (anim != animState) animState = anim;
        if (active != act) SetActive(act);
    }

    public virtual void SetActive(bool on)
    {
        active = on;
        if (on) sentInactive = false;
        if (body != null) body.gameObject.SetActive(on);
        // A dead mob stays non-collidable even when shown, so it can't be hit again.
        if (col != null) col.enabled = on && alive;
    }

    // —— 落地 ——
    protected static readonly RaycastHit[] _hits = new RaycastHit[16];

    // 在 [p.y+up, p.y-down] 里取所有地面命中点的**最高**，跳过怪物自己和会动的刚体。
    public static bool Ground(Vector3 p, float up, float down, out float y)
    {
        y = p.y;
        int n = Physics.RaycastNonAlloc(p + Vector3.up * up, Vector3.down, _hits, up + down,
                                        HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
        float best = float.NegativeInfinity;
        for (int i = 0; i < n; i++)
        {
            RaycastHit h = _hits[i];
            if (h.collider.GetComponentInParent<Mob>() != null) continue;
            Rigidbody hb = h.collider.attachedRigidbody;
            // Loose physics objects such as dropped items are not treated as floor, but kinematic
            // platforms are.
            if (hb != null && !hb.isKinematic) continue;
            if (h.point.y > best) best = h.point.y;
        }
        if (float.IsNegativeInfinity(best)) return false;
        y = best;
        return true;
    }

    public void SnapToGround()
    {
        // When no ground is found within 3 m above or 8 m below, the mob stays where it is.
        if (Ground(transform.position, 3f, 8f, out float y))
            transform.position = new Vector3(transform.position.x, y, transform.position.z);
    }

    // 仇恨半径内最近的活玩家。
    protected Character Nearest(float range, float maxDy, out float dist)
    {
        Character best = null;
        dist = range;
        foreach (Character c in MobManager.Players())
        {
            Vector3 d = c.Center - transform.position;
            if (Mathf.Abs(d.y) > maxDy) continue;
            float len = d.magnitude;
            if (len >= dist) continue;
            dist = len;
            best = c;
        }
        return best;
    }

    /// <summary>
    /// Turns only around Y, because the height difference is zeroed. Targets within 0.1 m are
    /// ignored to avoid LookRotation on a near-zero vector.
    /// </summary>
    protected void Face(Vector3 target, float dt, float speed = 8f)
    {
        Vector3 d = target - transform.position;
        d.y = 0f;
        if (d.sqrMagnitude < 0.01f) return;
        transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(d),
                                              1f - Mathf.Exp(-speed * dt));
    }

    // —— 扔出去 / 砸出去的东西砸到怪物 ——
    // 只认自己拥有的、落在地上状态的 Item；走 SendHit(kind=1)，房主计伤并广播。
    void OnCollisionEnter(Collision c)
    {
        if (!alive || !active || c.rigidbody == null) return;
        Item it = c.rigidbody.GetComponentInParent<Item>();
        if (it == null) return;
        // Online, only the client that owns the item reports the hit, so one throw produces one
        // hit message instead of one per peer.
        if (NetSync.Online && (it.photonView == null || !it.photonView.IsMine)) return;
        // Items still held in a hand don't count. Only free items, in the Ground state, do.
        if (it.itemState != ItemState.Ground) return;
        float v = c.relativeVelocity.magnitude;
        // Slower contacts are ignored. For example, an item landing at 3 m/s does no damage.
        if (v < 4.5f || Time.time < _lastThrownHit + 0.5f) return;
        _lastThrownHit = Time.time;
        // Example: an item of mass 1 at 6 m/s deals 1 damage, while the same item at 12 m/s, or a
        // heavier one at any speed of 4.5 m/s or more, deals 2.
        int dmg = v > 11f || c.rigidbody.mass > 2f ? 2 : 1;
        Log.Info(Cat, $"用 {it.name} 砸中了 #{id}（速度 {v:F1}，伤害 {dmg}）");
        // The reversed relative velocity becomes the hit direction. The host passes it on as the
        // flinch knockback direction.
        MobManager.SendHit(id, dmg, c.relativeVelocity.normalized * -1f, kind: 1);
    }
}

// —— 史莱姆（Slime / Slime_small）——
// 游走软泥团；近了就贴近、每 1.6s 弹一下（房主判定）。
// 大的挨打 2 下死、小的 1 下；大的死了会掉落并让它的小史莱姆长出来。
public class Slime : Mob
{
    Vector3 _wander;
    float _nextWander, _nextBump, _hurtUntil;
    float _deadAt;
    Character _target;

    bool Small => spec.type == MobType.SlimeSmall;

    protected override void Init()
    {
        // A large slime starts with 2 hp and a small one with 1.
        maxHp = hp = Small ? 1 : 2;
        float h = body.Height;
        col.radius = h * 0.55f;
        col.height = h;
        // The capsule is centered at half its height so its bottom sits at the pivot, which
        // SnapToGround places on the floor.
        col.center = new Vector3(0, h * 0.5f, 0);
        _wander = home;
        // Small slimes start hidden. On the host, SetActive(false) also makes the first SendState
        // report them as inactive to clients.
        if (Small) SetActive(false);   // 小史莱姆等本体死了再长出来
    }

    protected override string AnimName(int s, out bool loop)
    {
        loop = s == AIdle || s == AMove;
        // Hit (3) reuses the Attack animation, and Spawn (5) falls back to Idle. Only Idle and
        // Walk loop.
        return s switch { AMove => "Walk", AAttack => "Attack", ADeath => "Death", AHit => "Attack", _ => "Idle" };
    }

    public override string HintText(Character c)
    {
        if (!Weapons.HasSword) return "史莱姆：扔东西砸它";
        return "史莱姆：手上空着时按左键挥剑砍它，也可以扔东西砸";
    }

    protected override void Update()
    {
        base.Update();
        // This runs on every client, because ActDie is broadcast. The corpse stays visible 1.2 s
        // for the death animation and is then hidden.
        if (!alive && active && Time.time > _deadAt + 1.2f) SetActive(false);
    }

    public override void HostTick(float dt)
    {
        // Checks run in priority order: dead, frozen, then flinching. While flinching the mob only
        // holds its hit pose and doesn't chase.
        if (!alive) return;
        if (Time.time < freezeUntil) return;
        if (Time.time < _hurtUntil) { animState = AHit; return; }

        // The slime chases the nearest player within 11 m who is no more than 4 m above or below
        // it.
        _target = Nearest(11f, 4f, out float d);
        Vector3 goal;
        float speed;
        if (_target != null)
        {
            goal = _target.Center;
            speed = Small ? 3.4f : 2.6f;
            // It bumps at 1.6 m (large) or 1.1 m (small) at most every 1.6 s.
            if (d < (Small ? 1.1f : 1.6f) && Time.time > _nextBump)
            {
                _nextBump = Time.time + 1.6f;
                animState = AAttack;
                Vector3 dir = _target.Center - transform.position; dir.y = 0;
                dir = dir.sqrMagnitude > 0.01f ? dir.normalized : transform.forward;
                float push = Small ? 0.6f : 1f;
                // For a large slime (push 1) the force is 55 horizontally plus 22 up, with 0.03
                // injury, 0.04 poison and 0.10 stamina. A small slime scales all of these by 0.6.
                MobManager.SendAct(id, MobManager.ActHurtPlayer,
                                   dir * 55f * push + Vector3.up * 22f * push,
                                   new Vector3(0.03f * push, 0.04f * push, 0.10f * push),
                                   MobManager.ActorOf(_target));
                return;
            }
        }
        else
        {
            if (Time.time > _nextWander)
            {
                _nextWander = Time.time + UnityEngine.Random.Range(3f, 6f);
                // Picks a new wander point every 3–6 s, in a random direction from home, no
                // farther than 60% of homeR.
                _wander = home + Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0) *
                          Vector3.forward * UnityEngine.Random.Range(0f, spec.homeR * 0.6f);
            }
            goal = _wander;
            speed = 1.1f;
        }

        // For the first 0.6 s after a bump (the cooldown is 1.6 s, minus 1) the slime holds still
        // in its attack pose.
        if (Time.time < _nextBump - 1f) { animState = AAttack; return; }   // 刚弹完定一下

        Vector3 to = goal - transform.position;
        to.y = 0;
        if (to.magnitude < 0.4f) { animState = AIdle; return; }
        // The step is clamped so it never overshoots the goal. For example, at speed 2.6 and dt
        // 0.02 it moves 0.052 m.
        Vector3 step = to.normalized * Mathf.Min(speed * dt, to.magnitude);
        Vector3 p = transform.position + step;
        Vector3 off = p - home; off.y = 0;
        // The leash stops the slime at homeR while keeping the new height. A player just outside
        // the range is followed only to the edge.
        if (off.magnitude > spec.homeR) p = home + off.normalized * spec.homeR + Vector3.up * (p.y - home.y);
        // The slime moves only when ground exists under the new point within 1.6 m of its current
        // height. Otherwise it stands idle instead of stepping off a ledge.
        if (Ground(p, 2.5f, 4f, out float gy) && Mathf.Abs(gy - transform.position.y) < 1.6f)
        {
            p.y = gy;
            transform.position = p;
            Face(goal, dt);
            animState = AMove;
        }
        else animState = AIdle;
    }

    public override void HostHit(int dmg, Vector3 dir, int kind, int actor)
    {
        if (!alive) return;
        // Example: a large slime takes a 1-damage hit, drops to hp 1 and flinches. A second hit
        // kills it, and a single 2-damage throw kills it at once.
        hp -= dmg;
        Log.Info(Cat, $"史莱姆 #{id} 被打（-{dmg}，剩 {Mathf.Max(0, hp)}）");
        if (hp <= 0)
        {
            MobManager.SendAct(id, MobManager.ActDie, transform.position, dir, actor);
            if (!Small)
                foreach (Mob m in MobManager.Instance.mobs.Values.Where(x => x.spec.parent == id).ToList())
                    MobManager.SendAct(m.id, MobManager.ActSplit, transform.position, dir);
            // A large slime drops one loot item and a small one drops none.
            MobManager.DropLoot(SpawnPool.SlimeLoot, transform.position, Small ? 0 : 1);
            return;
        }
        MobManager.SendAct(id, MobManager.ActFlinch, transform.position, dir, actor);
    }

    public override void OnAct(int act, Vector3 a, Vector3 b, int actor)
    {
        switch (act)
        {
            case MobManager.ActDie:
                alive = false; _deadAt = Time.time; animState = ADeath;
                // The collider is turned off immediately, so the corpse ignores further thrown
                // items while it fades.
                col.enabled = false;
                if (body != null) body.Play("Death", false, 1f, true);
                Log.Info(Cat, $"史莱姆 #{id} 被打死");
                break;
            case MobManager.ActSplit:    // 从本体里长出来
                alive = true; hp = maxHp;
                // Even ids appear 90° and odd ids 270° around the death point, 0.8 m out. Two
                // children with ids of different parity therefore land on opposite sides.
                transform.position = a + Quaternion.Euler(0, id % 2 * 180 + 90, 0) * Vector3.forward * 0.8f;
                // The leash is re-centered on the death point, so the children roam there instead
                // of around their spawn positions.
                home = a;
                SnapToGround();
                SetActive(true);
                animState = AIdle;
                // Holds the children still for 0.5 s after they appear.
                _hurtUntil = Time.time + 0.5f;
                break;
            case MobManager.ActFlinch:
                _hurtUntil = Time.time + 0.4f;
                animState = AHit;
                // Only the host moves the slime back. Clients receive the new position through
                // state packets.
                if (NetSync.IsHost) KnockBack(b, 1.2f);
                break;
        }
    }

    // 受击后沿击打方向退一小段，不出活动范围、不跳崖。
    void KnockBack(Vector3 dir, float dist)
    {
        dir.y = 0;
        if (dir.sqrMagnitude < 0.01f) return;
        Vector3 p = transform.position + dir.normalized * dist;
        Vector3 off = p - home; off.y = 0;
        if (off.magnitude > spec.homeR) return;
        if (Ground(p, 2f, 4f, out float gy) && Mathf.Abs(gy - transform.position.y) < 1.6f)
            transform.position = new Vector3(p.x, gy, p.z);
    }
}
