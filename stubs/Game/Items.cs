/*
 * Stand-in for the host game's items and spawners, written for this project from the plug-in's
 * calls: items, the spawners that drop them (luggage, chests, single-item spawners), spawn pools
 * and the loot table, prop spawners, berry bushes and the other food spawners. Spawners spawn once,
 * on the master, when the map handler's start routine has finished, each item through the room's
 * prefab pool, so a run can count what came out and where. The host fills the loot table.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum ItemState { Ground, Held, InBackpack }

public interface ISpawner { }
public interface IInteractible { }

[Flags]
public enum SpawnPool
{
    None = 0, Luggage = 1, Bush = 2, Cactus = 4, Coconut = 8, Mushroom = 16, SlimeLoot = 32, SkullsOnSkalar = 64, Berry = 128,
}

public class Item : MonoBehaviourPun, IInteractible
{
    public static readonly List<Item> ALL_ITEMS = new List<Item>();
    public ItemState itemState = ItemState.Ground;
    public int syncFrames;
    public Rigidbody rig => GetComponent<Rigidbody>();

    void Awake() { ALL_ITEMS.Add(this); }
    void OnDestroy() { ALL_ITEMS.Remove(this); }

    public void ForceSyncForFrames(int frames) => syncFrames = frames;
}

public class FakeItem : MonoBehaviour
{
    public string itemName;
}

public static class LootData
{
    /// <summary>Item prefab names by pool; the host fills it as the game's loot tables are.</summary>
    public static readonly Dictionary<SpawnPool, List<string>> Pools = new Dictionary<SpawnPool, List<string>>();

    public static GameObject GetRandomItem(SpawnPool pool, bool a)
    {
        if (!Pools.TryGetValue(pool, out var names) || names.Count == 0) return null;
        string n = names[UnityEngine.Random.Range(0, names.Count)];
        return ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache.TryGetValue(n, out var go) ? go : null;
    }
}

public class Spawner : MonoBehaviour, ISpawner
{
    public SpawnPool spawnPool;
    public List<Transform> spawnSpots = new List<Transform>();
    public bool spawned;

    protected virtual void Update()
    {
        var mh = MapHandler.Instance;
        if (spawned || mh == null || !mh.hasFinishedStartRoutine || !PhotonNetwork.IsMasterClient) return;
        spawned = true;
        SpawnItems(spawnSpots.Count > 0 ? spawnSpots : new List<Transform> { transform });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<PhotonView> SpawnItems(List<Transform> spawnSpots)
    {
        var views = new List<PhotonView>();
        foreach (Transform t in spawnSpots)
        {
            GameObject prefab = LootData.GetRandomItem(spawnPool, false);
            if (prefab == null || t == null) continue;
            GameObject go = PhotonNetwork.InstantiateItemRoom(prefab.name, t.position, t.rotation, true);
            if (go != null) views.Add(go.GetComponent<PhotonView>());
        }
        return views;
    }
}

public class Luggage : Spawner
{
    // Luggage spawns its items when a player opens it, not when the map is ready.
    protected override void Update() { }

    public List<PhotonView> Open()
    {
        spawned = true;
        return SpawnItems(spawnSpots.Count > 0 ? spawnSpots : new List<Transform> { transform });
    }
}

public class LuggageCursed : Luggage { }

public class RespawnChest : Luggage { }

public class SingleItemSpawner : MonoBehaviour, ISpawner
{
    public GameObject prefab;
    public bool spawned;

    void Update()
    {
        var mh = MapHandler.Instance;
        if (spawned || mh == null || !mh.hasFinishedStartRoutine || !PhotonNetwork.IsMasterClient) return;
        spawned = true;
        TrySpawnItems();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<PhotonView> TrySpawnItems()
    {
        var views = new List<PhotonView>();
        if (prefab == null) return views;
        GameObject go = PhotonNetwork.InstantiateItemRoom(prefab.name, transform.position, transform.rotation, true);
        if (go != null) views.Add(go.GetComponent<PhotonView>());
        return views;
    }
}

public class GroundPlaceSpawner : Spawner { }
public class BerryBush : Spawner { }
public class BerryVine : Spawner { }

public class PropSpawner : MonoBehaviour
{
    [Serializable]
    public class PropsList
    {
        public List<GameObject> gameObjects = new List<GameObject>();
    }

    public GameObject[] props;
    public PropsList overridePropsList;
}

public class PropGrouper : MonoBehaviour { }

namespace Peak
{
    public class PropSpawner_AmuletStatues : MonoBehaviour { }
}
