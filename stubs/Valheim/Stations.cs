/*
 * Stand-in for the game (Valheim): its stations and growing things that switch between part
 * objects by their state (fireplaces, fermenters, cooking stations, plants, pickables, traps,
 * feasts) and its machines (smelters, windmills, turrets), with plain bodies that do the game's
 * visible part. The state fields are for the host; each object shows its state every frame. Not
 * the game.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Shows its fire while it has fuel, and full, half or empty logs by how much.</summary>
public class Fireplace : MonoBehaviour
{
    public GameObject m_enabledObject;
    public GameObject m_fullObject;
    public GameObject m_halfObject;
    public GameObject m_emptyObject;
    public float m_maxFuel = 10f;
    public float m_fuel;

    private void Update() { UpdateState(); }

    public void UpdateState()
    {
        bool burning = m_fuel > 0f, full = m_fuel > m_maxFuel * 0.5f;
        if (m_enabledObject != null) m_enabledObject.SetActive(burning);
        if (m_fullObject != null) m_fullObject.SetActive(full);
        if (m_halfObject != null) m_halfObject.SetActive(burning && !full);
        if (m_emptyObject != null) m_emptyObject.SetActive(!burning);
    }
}

/// <summary>Shows its contents fermenting under the lid, then ready with the lid off.</summary>
public class Fermenter : MonoBehaviour
{
    public GameObject m_fermentingObject;
    public GameObject m_readyObject;
    public GameObject m_topObject;
    public bool m_filled;
    public bool m_ready;

    private void Update() { SlowUpdate(); }

    public void SlowUpdate()
    {
        bool fermenting = m_filled && !m_ready;
        if (m_fermentingObject != null) m_fermentingObject.SetActive(fermenting);
        if (m_readyObject != null) m_readyObject.SetActive(m_filled && m_ready);
        if (m_topObject != null) m_topObject.SetActive(fermenting);
    }
}

/// <summary>Shows its fuel, its fire while fuelled and cooking, and the food while cooking.</summary>
public class CookingStation : MonoBehaviour
{
    public GameObject m_cookingObject;
    public GameObject m_haveFireObject;
    public GameObject m_haveFuelObject;
    public bool m_cooking;
    public float m_fuel;

    private void Update() { UpdateVisual(); }

    public void UpdateVisual()
    {
        bool fuel = m_fuel > 0f;
        if (m_cookingObject != null) m_cookingObject.SetActive(m_cooking);
        if (m_haveFireObject != null) m_haveFireObject.SetActive(fuel && m_cooking);
        if (m_haveFuelObject != null) m_haveFuelObject.SetActive(fuel);
    }
}

/// <summary>Shows the healthy or unhealthy look, young or grown.</summary>
public class Plant : MonoBehaviour
{
    public GameObject m_healthy;
    public GameObject m_unhealthy;
    public GameObject m_healthyGrown;
    public GameObject m_unhealthyGrown;
    public bool m_grown;
    public bool m_isHealthy = true;

    private void Update() { SUpdate(); }

    private void SUpdate()
    {
        if (m_healthy != null) m_healthy.SetActive(!m_grown && m_isHealthy);
        if (m_unhealthy != null) m_unhealthy.SetActive(!m_grown && !m_isHealthy);
        if (m_healthyGrown != null) m_healthyGrown.SetActive(m_grown && m_isHealthy);
        if (m_unhealthyGrown != null) m_unhealthyGrown.SetActive(m_grown && !m_isHealthy);
    }
}

/// <summary>Hides its fruit while picked.</summary>
public class Pickable : MonoBehaviour
{
    public GameObject m_hideWhenPicked;
    public bool m_picked;

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
    }
}

/// <summary>Shows its armed or unarmed model.</summary>
public class Trap : MonoBehaviour
{
    public GameObject m_visualArmed;
    public GameObject m_visualUnarmed;
    public bool m_armed;

    public void UpdateState(bool armed)
    {
        m_armed = armed;
        if (m_visualArmed != null) m_visualArmed.SetActive(armed);
        if (m_visualUnarmed != null) m_visualUnarmed.SetActive(!armed);
    }
}

/// <summary>A meal of servings; each level shows one object while enough servings are left, another below.</summary>
public class Feast : MonoBehaviour
{
    public class FeastLevel
    {
        /// <summary>Servings left from which m_onAboveEquals shows.</summary>
        public int m_threshold;
        public GameObject m_onAboveEquals;
        public GameObject m_onBelow;
    }

    public List<FeastLevel> m_feastParts = new();
    public int m_servings = 10;
    public int m_eaten;

    private void Update() { UpdateVisual(); }

    public void UpdateVisual()
    {
        int left = m_servings - m_eaten;
        foreach (FeastLevel level in m_feastParts)
        {
            bool above = left >= level.m_threshold;
            if (level.m_onAboveEquals != null) level.m_onAboveEquals.SetActive(above);
            if (level.m_onBelow != null) level.m_onBelow.SetActive(!above);
        }
    }
}

/// <summary>Runs its animators ("active" 1/0) while processing and, with a windmill, while the wind turns it.</summary>
public class Smelter : MonoBehaviour
{
    public Animator[] m_animators = new Animator[0];
    public Windmill m_windmill;
    public bool m_processing;

    /// <summary>Takes the animators under it and a windmill on it when none are set.</summary>
    public void Awake()
    {
        if (m_animators == null || m_animators.Length == 0) m_animators = GetComponentsInChildren<Animator>(true);
        if (m_windmill == null) m_windmill = GetComponent<Windmill>();
    }

    private void Update()
    {
        SetAnimation(m_processing && (m_windmill == null || m_windmill.GetPowerOutput() > 0f));
    }

    public void SetAnimation(bool active)
    {
        foreach (Animator animator in m_animators)
            if (animator != null) animator.SetInteger("active", active ? 1 : 0);
    }
}

/// <summary>Its power follows how fast its propeller turns (one turn a second or more is full power).</summary>
public class Windmill : MonoBehaviour
{
    public Transform m_propeller;
    public Transform m_bom;
    public Transform m_grindstone;

    private Quaternion? m_lastRotation;
    private float m_power;

    private void Update()
    {
        if (m_propeller == null) { m_power = 0f; return; }
        Quaternion now = m_propeller.localRotation;
        float degreesPerSecond = m_lastRotation is Quaternion last ? Quaternion.Angle(last, now) / Mathf.Max(Time.deltaTime, 1e-4f) : 0f;
        m_lastRotation = now;
        m_power = Mathf.Clamp01(degreesPerSecond / 360f);
    }

    public float GetPowerOutput() => m_power;
}

public class Turret : MonoBehaviour
{
    public GameObject m_turretBody;
    public GameObject m_turretBodyArmed;
    public GameObject m_turretBodyUnarmed;
    public GameObject m_turretNeck;

    public void Awake() { }
}
