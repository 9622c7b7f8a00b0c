/*
 * Stand-in for the game (Valheim): its built pieces and world objects (pieces and their wear,
 * doors, containers, item and armor stands, item drops, tree logs, mineable rocks, timed debris,
 * effect lists, wisp demisters, dungeons and locations), with plain bodies that do the game's
 * visible part. Not the game.
 */
using System.Collections.Generic;
using UnityEngine;

public class StaticTarget : MonoBehaviour { }

public class Piece : StaticTarget
{
    private static readonly List<Piece> s_allPieces = new();

    public void Awake() { s_allPieces.Add(this); }
    public void OnDestroy() { s_allPieces.Remove(this); }
}

/// <summary>Shows the new, worn or broken model from its health (a fraction of the full health).</summary>
public class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    /// <summary>Health as a fraction of full (for the host); shown every frame.</summary>
    public float m_healthPercentage = 1f;

    /// <summary>The first showing only sets the piece up: no effects.</summary>
    private void Awake() { SetHealthVisual(m_healthPercentage, false); }
    private void Update() { SetHealthVisual(m_healthPercentage, true); }

    public void SetHealthVisual(float health, bool triggerEffects)
    {
        bool isNew = health > 0.75f, isWorn = !isNew && health > 0.25f;
        if (m_new != null) m_new.SetActive(isNew);
        if (m_worn != null) m_worn.SetActive(isWorn);
        if (m_broken != null) m_broken.SetActive(!isNew && !isWorn);
    }
}

/// <summary>Opens and closes through its animator's "state" (0 closed, 1 and -1 open either way).</summary>
public class Door : MonoBehaviour
{
    private Animator m_animator;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>(true);
    }

    public void SetState(int state)
    {
        if (m_animator != null) m_animator.SetInteger("state", state);
    }
}

/// <summary>Shows its open lid while someone uses it.</summary>
public class Container : MonoBehaviour
{
    public GameObject m_open;
    /// <summary>Someone has the container open (for the host); shown every frame.</summary>
    public bool m_inUse;

    private void Update() { UpdateUseVisual(); }

    public void UpdateUseVisual()
    {
        if (m_open != null) m_open.SetActive(m_inUse);
    }
}

/// <summary>Shows the item put on it as a child object.</summary>
public class ItemStand : MonoBehaviour
{
    private int m_visualHash;
    private int m_visualVariant;
    private int m_orientation;
    private GameObject m_visualItem;

    /// <summary>Takes the item off the stand.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_visualHash == 0) return false;
        SetVisualItem(0, 0, 0, 0);
        return true;
    }

    /// <summary>Puts the item on the stand.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || m_visualHash != 0) return false;
        SetVisualItem(item.GetHash(), item.m_variant, item.m_quality, 0);
        return true;
    }

    public void SetVisualItem(int itemHash, int variant, int quality, int orientation)
    {
        if (m_visualHash == itemHash && m_visualVariant == variant && m_orientation == orientation) return;
        if (m_visualHash != itemHash)
        {
            if (m_visualItem != null) Object.Destroy(m_visualItem);
            m_visualItem = null;
            if (itemHash != 0)
            {
                m_visualItem = GameObject.CreatePrimitive(PrimitiveType.Cube);
                m_visualItem.name = "item " + itemHash;
                m_visualItem.transform.SetParent(transform, false);
                m_visualItem.transform.localScale = Vector3.one * 0.5f;
            }
        }
        m_visualHash = itemHash;
        m_visualVariant = variant;
        m_orientation = orientation;
        if (m_visualItem != null)
            m_visualItem.transform.localRotation = Quaternion.Euler(0f, 0f, orientation == 0 ? 0f : 90f);
    }
}

public class ArmorStand : MonoBehaviour { }

/// <summary>An item lying in the world; placed food becomes a piece.</summary>
public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        /// <summary>The item's prefab name.</summary>
        public string m_name = "";
        public int m_variant;
        public int m_quality = 1;
        internal int GetHash() => Utils.StableHash(m_name);
    }

    public ItemData m_itemData = new();
    private bool m_piece;

    public void Awake() { }

    public bool IsPiece() => m_piece;

    public void MakePiece(bool destroyOnDetach = false) { m_piece = true; }
}

public class TreeLog : MonoBehaviour
{
    public void Awake() { }
}

/// <summary>A rock whose areas (colliders) go one by one as they are mined.</summary>
public class MineRock : MonoBehaviour
{
    public Collider[] m_hitAreas = new Collider[0];

    public void RPC_Hide(long sender, int index)
    {
        if (index < 0 || index >= m_hitAreas.Length || m_hitAreas[index] == null) return;
        m_hitAreas[index].gameObject.SetActive(false);
    }
}

/// <summary>A deposit of areas (its child colliders), each with health; an area at no health goes.</summary>
public class MineRock5 : MonoBehaviour
{
    private class HitArea
    {
        public Collider m_collider;
        public float m_health = 100f;
    }

    private List<HitArea> m_hitAreas = new();

    private void Awake()
    {
        m_hitAreas = new List<HitArea>();
        foreach (Collider c in GetComponentsInChildren<Collider>(true))
            m_hitAreas.Add(new HitArea { m_collider = c });
    }

    public void RPC_SetAreaHealth(long sender, int index, float health)
    {
        if (index < 0 || index >= m_hitAreas.Count) return;
        HitArea area = m_hitAreas[index];
        area.m_health = health;
        if (health <= 0f && area.m_collider != null) area.m_collider.gameObject.SetActive(false);
    }
}

/// <summary>Destroys its object after a time.</summary>
public class TimedDestruction : MonoBehaviour
{
    public void Trigger(float timeout) { Object.Destroy(gameObject, timeout); }
}

/// <summary>The effects (particles, sounds, debris) that one event makes.</summary>
public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            GameObject go = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (baseParent != null) go.transform.SetParent(baseParent, true);
            go.transform.localScale = go.transform.localScale * scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}

/// <summary>The wisp's mist-clearing field.</summary>
public class Demister : MonoBehaviour
{
    public void Awake() { }
}

public class DungeonGenerator : MonoBehaviour { }
public class Location : MonoBehaviour { }
