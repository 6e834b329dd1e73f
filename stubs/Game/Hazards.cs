/*
 * Stand-in for the host game's climbing and hazard classes, written for this project from the
 * plug-in's calls: collision modifiers (bounce, damage, knockback) and climb modifier surfaces with
 * the callbacks the plug-in hooks, jungle vines and the vine shooter, the rope shooter with its
 * anchor and rope, pitons, beehives and bees, spiders, sticky cacti and shelf mushrooms. The game
 * raises the callbacks from its physics and climbing code; here the host calls Collide and Climb.
 */
using System;
using Photon.Pun;
using UnityEngine;

public class CollisionModifier : MonoBehaviour
{
    public bool applyEffects = true;
    public float knockback, damage, cooldown = 0.5f, ragdolledKnockback, staminaBackOnBounce, superBouncePow, knockbackTowardsFwdVector;
    public bool useBounceCoroutine;
    public CharacterAfflictions.STATUSTYPE statusType = CharacterAfflictions.STATUSTYPE.Injury;
    public SFX_Instance bounceSFX;
    public Animator bounceAnimator;
    public Action<Character, CollisionModifier, Collision, Bodypart> onCollide;
    float _last = -99f;

    /// <summary>What the game does when a character's body part hits this collider.</summary>
    public void Collide(Character c, Collision col, Bodypart part)
    {
        if (Time.time < _last + cooldown) return;
        _last = Time.time;
        if (applyEffects)
        {
            if (damage > 0f) c.refs.afflictions.AddStatus(statusType, damage);
            if (knockback > 0f)
            {
                Vector3 away = (c.Center - transform.position).normalized;
                c.AddForce(Vector3.Lerp(away, transform.forward, knockbackTowardsFwdVector).normalized * knockback);
            }
            if (staminaBackOnBounce > 0f) c.data.currentStamina = Mathf.Min(1f, c.data.currentStamina + staminaBackOnBounce);
            bounceSFX?.Play(transform.position);
        }
        onCollide?.Invoke(c, this, col, part);
    }
}

public class ClimbModifierSurface : MonoBehaviour
{
    public bool applyStatus;
    public CharacterAfflictions.STATUSTYPE statusType;
    public float statusAmount, statusCooldown = 1f;
    public float speedMultiplier = 1f, staminaUsageMultiplier = 1f;
    public Action<Character> onClimbAction;
    float _lastStatus = -99f;

    /// <summary>
    /// What the game does for one climbing step of dt seconds on this surface: stamina at the
    /// surface's rate, the status, the callback. Returns the climbing speed factor.
    /// </summary>
    public float Climb(Character c, float dt)
    {
        c.UseStamina(0.1f * dt * staminaUsageMultiplier);
        if (applyStatus && Time.time >= _lastStatus + statusCooldown)
        {
            _lastStatus = Time.time;
            c.refs.afflictions.AddStatus(statusType, statusAmount);
        }
        onClimbAction?.Invoke(c);
        return speedMultiplier;
    }
}

public class JungleVine : MonoBehaviourPun
{
    public Transform colliderRoot;
    public Vector3 from, to, mid;
    public float hang;
    public bool built;

    [PunRPC]
    public void ForceBuildVine_RPC(Vector3 from, Vector3 to, float hang, Vector3 mid)
    {
        this.from = from; this.to = to; this.hang = hang; this.mid = mid;
        transform.position = from;
        if (colliderRoot == null)
        {
            colliderRoot = new GameObject("Colliders").transform;
            colliderRoot.SetParent(transform, false);
        }
        var seg = colliderRoot.gameObject.AddComponent<CapsuleCollider>();
        seg.direction = 2;
        seg.radius = 0.15f;
        seg.height = Vector3.Distance(from, to);
        colliderRoot.position = (from + to) * 0.5f + Vector3.down * hang * 0.5f;
        colliderRoot.rotation = Quaternion.LookRotation(to - from);
        built = true;
    }
}

public class VinePlane : MonoBehaviour
{
    public Material vineMatPoison, vineMatThorns;
}

public class VineShooter : MonoBehaviour
{
    public GameObject vinePrefab;
}

public class RopeShooter : MonoBehaviour
{
    public GameObject ropeAnchorWithRopePref;
}

public class Rope : MonoBehaviour
{
    public float segments;
    public static float GetLengthInMeters(float segments) => segments * 0.25f;
}

public class RopeAnchorProjectile : MonoBehaviourPun
{
    public Vector3 shotAt;
    public float segments;

    [PunRPC]
    public void GetShot(Vector3 at, float travel, float segments, Vector3 outward)
    {
        shotAt = at;
        this.segments = segments;
        transform.position = at;
        var rope = GetComponent<Rope>() ?? gameObject.AddComponent<Rope>();
        rope.segments = segments;
    }
}

public class RopeSpool : MonoBehaviour { }
public class ClimbingSpikeComponent : MonoBehaviour { }
public class Beehive : MonoBehaviour { }
public class BeeSwarm : MonoBehaviour { }

public class Spider : MonoBehaviour
{
    public GameObject spider;
}

public class StickyCactus : MonoBehaviour { }

public class ShelfShroom : MonoBehaviour
{
    public GameObject instantiateOnBreak;
}

public static class ExtQuaternion
{
    /// <summary>A rotation whose up is exactly up and whose right is as near right as it can be.</summary>
    public static Quaternion FromUpAndRightPrioUp(Vector3 up, Vector3 right)
    {
        Vector3 fwd = Vector3.Cross(right, up);
        if (fwd.sqrMagnitude < 1e-6f) fwd = Vector3.Cross(Vector3.right, up);
        return Quaternion.LookRotation(fwd.normalized, up);
    }
}
