/*
 * Stand-in for the game (Valheim): its networked-object layer (ZDO records, the ZDO manager, the
 * views and the scene that maps records to live objects, the reference position and the 64 m
 * zones), with plain bodies that do the game's visible part. Not the game.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Integer 2D coordinate (a zone or sector), compared by value.</summary>
public struct Vector2s : System.IEquatable<Vector2s>
{
    public int x;
    public int y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => x * 397 ^ y;
    public override string ToString() => $"({x}, {y})";
}

/// <summary>How far around a sector to look: m_area sectors of ring around it.</summary>
public struct SimulationDistance
{
    public int m_area;
    public int m_distantArea;
    public bool m_includeDistant;
    public SimulationDistance(int area, int distantArea, bool includeDistant)
    {
        m_area = area;
        m_distantArea = distantArea;
        m_includeDistant = includeDistant;
    }
}

/// <summary>The network record of one object: an id, its prefab (hash of the prefab's name) and its position.</summary>
public class ZDO
{
    private static uint s_nextId;
    public readonly uint m_uid = ++s_nextId;
    public int m_prefab;
    public Vector3 m_position;

    public ZDO(int prefab, Vector3 position)
    {
        m_prefab = prefab;
        m_position = position;
    }

    public int GetPrefab() => m_prefab;
    public override string ToString() => $"ZDO {m_uid} (prefab {m_prefab})";
}

/// <summary>Holds every ZDO of the world. Made on first use or by ZNetScene.Awake.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    private readonly List<ZDO> m_objects = new();

    public ZDOMan() { instance = this; }

    internal static ZDOMan GetOrCreate() => instance ?? new ZDOMan();

    internal void AddZDO(ZDO zdo) { if (!m_objects.Contains(zdo)) m_objects.Add(zdo); }
    internal void RemoveZDO(ZDO zdo) => m_objects.Remove(zdo);

    /// <summary>The ZDOs whose position lies in the sector or in the ring of area.m_area sectors around it.</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance area, List<ZDO> sectorObjects)
    {
        int ring = Mathf.Max(0, area.m_area);
        foreach (ZDO zdo in m_objects)
        {
            Vector2s zone = ZoneSystem.GetZone(zdo.m_position);
            if (Mathf.Abs(zone.x - sector.x) <= ring && Mathf.Abs(zone.y - sector.y) <= ring)
                sectorObjects.Add(zdo);
        }
    }
}

/// <summary>The network view of an object: gets its ZDO on Awake and registers with the scene.</summary>
public class ZNetView : MonoBehaviour
{
    /// <summary>Set while making objects that must not join the network (ghosts, previews).</summary>
    public static bool m_forceDisableInit;
    public bool m_persistent = true;
    private ZDO m_zdo;

    public void Awake()
    {
        m_zdo = null;
        if (m_forceDisableInit) return;
        m_zdo = new ZDO(Utils.StableHash(Utils.GetPrefabName(gameObject)), transform.position);
        ZDOMan.GetOrCreate().AddZDO(m_zdo);
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    internal void ResetZDO() => m_zdo = null;
}

/// <summary>Maps ZDOs to their live views; destroys networked objects.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    /// <summary>Prefabs the scene knows besides those of the objects it has seen (for the host).</summary>
    public List<GameObject> m_prefabs = new();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new();
    private readonly HashSet<int> m_seenPrefabs = new();

    private void Awake()
    {
        instance = this;
        ZDOMan.GetOrCreate();
    }

    /// <summary>The world goes with the scene: its ZDOs too.</summary>
    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view)
    {
        m_instances[zdo] = view;
        m_seenPrefabs.Add(zdo.m_prefab);
    }

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView v) && ReferenceEquals(v, view)) m_instances.Remove(zdo);
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) ? v : null;

    /// <summary>Removes the object's ZDO from the world and destroys the object.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance?.RemoveZDO(zdo);
            view.ResetZDO();
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>A ZDO went away elsewhere: its instance here is destroyed.</summary>
    public void OnZDODestroyed(ZDO zdo)
    {
        if (zdo == null || !m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        if (view == null) return;
        view.ResetZDO();
        UnityEngine.Object.Destroy(view.gameObject);
    }

    /// <summary>True when the ZDO's prefab is one the scene knows.</summary>
    private bool IsPrefabZDOValid(ZDO zdo)
    {
        if (zdo == null) return false;
        if (m_seenPrefabs.Contains(zdo.m_prefab)) return true;
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null && Utils.StableHash(Utils.GetPrefabName(prefab)) == zdo.m_prefab) return true;
        return false;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The local player's position, else the main camera's, else zero.</summary>
    public Vector3 GetReferencePosition() => ReferencePoint();

    internal static Vector3 ReferencePoint()
    {
        if (Player.m_localPlayer != null) return Player.m_localPlayer.transform.position;
        Camera cam = Utils.GetMainCamera();
        return cam != null ? cam.transform.position : Vector3.zero;
    }
}

/// <summary>The world in 64 m zones; zones within two of the reference position are loaded.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private const float ZoneSize = 64f;
    private const int LoadedArea = 2;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static Vector2s GetZone(Vector3 point) =>
        new(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));

    public bool IsZoneLoaded(Vector2s zone)
    {
        Vector3 reference = ZNet.instance != null ? ZNet.instance.GetReferencePosition() : ZNet.ReferencePoint();
        Vector2s center = GetZone(reference);
        return Mathf.Abs(zone.x - center.x) <= LoadedArea && Mathf.Abs(zone.y - center.y) <= LoadedArea;
    }
}
