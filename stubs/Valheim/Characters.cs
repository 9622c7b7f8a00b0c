/*
 * Stand-in for the game (Valheim): its characters and movers (characters, humanoids, the local
 * player, ships, carts) and the equipment visuals, with plain bodies that do the game's visible
 * part. Not the game.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Something the game updates from its own loop (ships among others).</summary>
public interface IMonoUpdater { }

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new();

    protected virtual void Awake() { s_characters.Add(this); }
    protected virtual void OnDestroy() { s_characters.Remove(this); }

    public static List<Character> GetAllCharacters() => s_characters;
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    /// <summary>The player this client plays: the first Player made while there is none.</summary>
    public static Player m_localPlayer;
    /// <summary>Set by OnSpawned.</summary>
    public bool m_spawned;
    /// <summary>Set while the player is being moved to a far place.</summary>
    public bool m_teleporting;

    protected override void Awake()
    {
        base.Awake();
        if (m_localPlayer == null) m_localPlayer = this;
    }

    protected override void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
        base.OnDestroy();
    }

    public void OnSpawned(bool spawnValkyrie) { m_spawned = true; }

    public bool IsTeleporting() => m_teleporting;

    /// <summary>Builds a copy of the piece at the given place.</summary>
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        if (piece == null) return false;
        Object.Instantiate(piece.gameObject, pos, rot);
        return true;
    }
}

public class Ship : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new();

    private void OnEnable() { Instances.Add(this); }
    private void OnDisable() { Instances.Remove(this); }
}

public class Vagon : MonoBehaviour
{
    private static readonly List<Vagon> m_instances = new();

    private void Awake() { m_instances.Add(this); }
    private void OnDestroy() { m_instances.Remove(this); }
}

/// <summary>A character's worn items; UpdateLodgroup puts every renderer under it into its LOD group.</summary>
public class VisEquipment : MonoBehaviour
{
    public void UpdateLodgroup()
    {
        LODGroup group = GetComponent<LODGroup>();
        if (group == null) group = gameObject.AddComponent<LODGroup>();
        group.SetLODs(new[] { new LOD(0.1f, GetComponentsInChildren<Renderer>()) });
    }
}
