/*
 * Stand-in for the host game's player character, written for this project from the plug-in's
 * calls: the character with its data and references, afflictions (statuses by type), stamina,
 * movement multipliers, balloons, ragdoll body parts, vine climbing and the warp and fall RPCs.
 * It holds values only: what the plug-in does to a character (forces, statuses, stamina, warps,
 * falls) is applied to these fields and recorded, so a run can read it back. There is no
 * animation and no player controller; the host moves the character and sets its state.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public enum BodypartType { Hip = 0, Torso = 10 }

public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
    public Rigidbody Rig => GetComponent<Rigidbody>();
}

public class CharacterData
{
    public bool isGrounded = true, isClimbing, isRopeClimbing, isVineClimbing;
    public bool dead, passedOut, fullyPassedOut;
    public float sinceGrounded, slippy, fallSeconds;
    public float currentStamina = 1f;
    public Vector3 lookDirection = Vector3.forward, lookDirection_Flat = Vector3.forward, avarageVelocity;
    public object currentClimbHandle;
    public Item currentItem;
    public JungleVine heldVine;
}

public class CharacterMovement : MonoBehaviour
{
    public float balloonFloatMultiplier = 1f, balloonJumpMultiplier = 1f;
}

public class CharacterClimbing : MonoBehaviour
{
    public float climbingStamMinimumMultiplier = 1f;
}

public class CharacterVineClimbing : MonoBehaviour
{
    public void Stop()
    {
        var c = GetComponent<Character>();
        c.data.isVineClimbing = false;
        c.data.heldVine = null;
    }
}

public class CharacterRagdoll : MonoBehaviour
{
    public List<Bodypart> partList = new List<Bodypart>();
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury = 0, Hunger = 1, Cold = 2, Poison = 3, Crab = 4, Curse = 5, Drowsy = 6, Weight = 7, Hot = 8, Thorns = 9, Spores = 10 }

    public float[] currentStatuses = new float[11];
    /// <summary>Stand-in only: each thorn stuck in the character, where it hit.</summary>
    public readonly List<Vector3> thorns = new List<Vector3>();

    public float GetCurrentStatus(STATUSTYPE t) => currentStatuses[(int)t];

    public bool AddStatus(STATUSTYPE t, float amount, bool fromRPC = false, bool playEffects = true, bool notify = true, bool a = false, bool b = false)
    {
        if (amount <= 0f) return false;
        currentStatuses[(int)t] = Mathf.Clamp01(currentStatuses[(int)t] + amount);
        return true;
    }

    public void AddThorn(Vector3 at, int kind)
    {
        thorns.Add(at);
        AddStatus(STATUSTYPE.Thorns, 0.025f);
    }
}

public class CharacterInput
{
    public bool usePrimaryWasPressed;
}

public class CharacterRefs
{
    public CharacterAfflictions afflictions;
    public CharacterMovement movement;
    public CharacterClimbing climbing;
    public CharacterRagdoll ragdoll;
    public CharacterVineClimbing vineClimbing;
    public CharacterBalloons balloons;
}

public class Character : MonoBehaviourPun
{
    public static readonly List<Character> AllCharacters = new List<Character>();
    public static Character localCharacter;
    public static Character observedCharacter;

    public bool isBot;
    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public CharacterInput input = new CharacterInput();
    /// <summary>Stand-in only: every force, warp and fall the plug-in applied, in order.</summary>
    public readonly List<Vector3> forces = new List<Vector3>();
    public readonly List<Vector3> warps = new List<Vector3>();
    public readonly List<float> falls = new List<float>();

    public bool IsLocal => photonView == null || photonView.IsMine;
    public Vector3 Center => refs.ragdoll != null && refs.ragdoll.partList.Count > 0 ? refs.ragdoll.partList[0].transform.position : transform.position;

    /// <summary>
    /// Stand-in only: makes a character with a torso, as the game's prefab has; a local one is
    /// owned by the local player, another by an actor that is not in this room.
    /// </summary>
    public static Character Create(string name, Vector3 at, bool local)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = at;
        go.AddComponent<PhotonView>().OwnerActorNr = local ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
        var c = go.AddComponent<Character>();
        var torso = new GameObject("Torso");
        torso.transform.SetParent(go.transform, false);
        torso.transform.localPosition = Vector3.up;
        var bp = torso.AddComponent<Bodypart>();
        bp.partType = BodypartType.Torso;
        var rb = torso.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        torso.AddComponent<CapsuleCollider>();
        c.refs.afflictions = go.AddComponent<CharacterAfflictions>();
        c.refs.movement = go.AddComponent<CharacterMovement>();
        c.refs.climbing = go.AddComponent<CharacterClimbing>();
        c.refs.ragdoll = go.AddComponent<CharacterRagdoll>();
        c.refs.ragdoll.partList.Add(bp);
        c.refs.vineClimbing = go.AddComponent<CharacterVineClimbing>();
        c.refs.balloons = go.AddComponent<CharacterBalloons>();
        c.refs.balloons.character = c;
        c.isLocalPlayer = local;
        go.SetActive(true);
        return c;
    }

    bool isLocalPlayer;

    void OnEnable()
    {
        if (!AllCharacters.Contains(this)) AllCharacters.Add(this);
        if (isLocalPlayer) localCharacter = this;
    }

    void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
    }

    public Bodypart GetBodypart(BodypartType t) => refs.ragdoll.partList.Find(p => p.partType == t);

    public void AddForce(Vector3 force, float minRandom = 1f, float maxRandom = 1f)
    {
        forces.Add(force * Random.Range(minRandom, maxRandom));
    }

    public void UseStamina(float amount, bool useBonusStamina = true, bool a = false)
    {
        data.currentStamina = Mathf.Max(0f, data.currentStamina - amount);
    }

    public float GetTotalStamina() => data.currentStamina;
    public bool OutOfStamina() => data.currentStamina <= 0.005f;

    public void ClampSinceGrounded(float max) => data.sinceGrounded = Mathf.Min(data.sinceGrounded, max);

    [PunRPC]
    public void WarpPlayerRPC(Vector3 to, bool poof)
    {
        transform.position += to - Center;
        warps.Add(to);
    }

    [PunRPC]
    public void RPCA_Fall(float seconds, float a)
    {
        data.fallSeconds = seconds;
        falls.Add(seconds);
    }
}

public class CharacterBalloons : MonoBehaviour
{
    public Character character;

    // The game works the balloon lift out anew every physics step.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        if (character == null) return;
        character.refs.movement.balloonFloatMultiplier = 1f;
        character.refs.movement.balloonJumpMultiplier = 1f;
    }
}
