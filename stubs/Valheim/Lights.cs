/*
 * Stand-in for the game (Valheim): its light scripts (the flicker of fires and torches, and the
 * light LOD that switches a light's shadows and range by its distance to the camera), with plain
 * bodies that do the game's visible part. Not the game.
 */
using System.Collections;
using UnityEngine;

/// <summary>Flickers a light's intensity by noise over time and jitters its position by m_movement.</summary>
public class LightFlicker : MonoBehaviour
{
    public enum LightFlashSettings { Off, AlwaysOn, OnIncludeFade }

    private const float FlickerSpeed = 10f;
    private const float FlickerAmount = 0.15f;

    /// <summary>Scales the base intensity.</summary>
    public float m_multiplier = 1f;
    /// <summary>How far (m) the light wanders from its base position.</summary>
    public float m_movement = 0.1f;
    /// <summary>Seconds to fade in from dark after waking; 0 = none.</summary>
    public float m_fadeInDuration;
    /// <summary>Seconds the light lives, fading out over the last one; 0 = for ever.</summary>
    public float m_ttl;
    /// <summary>What the light does when the player asked for fewer flashing lights.</summary>
    public LightFlashSettings m_flashingLightsSetting = LightFlashSettings.OnIncludeFade;

    private Light m_light;
    private float m_time;
    private float m_baseIntensity;
    private float m_smoothedIntensity = 1f;
    private Vector3 m_basePosition;

    private void Awake()
    {
        m_light = GetComponent<Light>();
        m_baseIntensity = m_light != null ? m_light.intensity : 1f;
        m_basePosition = transform.localPosition;
    }

    /// <summary>As the game's update loop: every frame for each enabled flicker.</summary>
    private void Update() { CustomUpdate(); }

    public void CustomUpdate()
    {
        if (m_light == null) return;
        m_time += Time.deltaTime;

        float fade = 1f;
        if (m_fadeInDuration > 0f) fade = Mathf.Clamp01(m_time / m_fadeInDuration);
        if (m_ttl > 0f) fade *= Mathf.Clamp01(m_ttl - m_time);

        float flicker = 1f;
        if (Settings.ReduceFlashingLights)
        {
            if (m_flashingLightsSetting == LightFlashSettings.Off) { m_light.intensity = 0f; return; }
            if (m_flashingLightsSetting == LightFlashSettings.AlwaysOn) { m_light.intensity = 1f; return; }
        }
        else flicker = 1f + (Mathf.PerlinNoise(m_time * FlickerSpeed, 0.5f) - 0.5f) * 2f * FlickerAmount;

        m_smoothedIntensity = Mathf.Lerp(m_smoothedIntensity, flicker, Time.deltaTime * 10f);
        m_light.intensity = m_baseIntensity * m_multiplier * m_smoothedIntensity * fade;

        Vector3 offset = new Vector3(
            Mathf.PerlinNoise(m_time * FlickerSpeed, 10.5f) - 0.5f,
            Mathf.PerlinNoise(m_time * FlickerSpeed, 20.5f) - 0.5f,
            Mathf.PerlinNoise(m_time * FlickerSpeed, 30.5f) - 0.5f);
        // the one read of m_movement
        transform.localPosition = m_basePosition + offset * m_movement;
    }
}

/// <summary>
/// Every second, turns the light's shadows off (strength 0) beyond m_shadowDistance and back on at
/// full strength within it (when m_shadowLod), and
/// fades its range out towards m_lightDistance, switching it off beyond (when m_lightLod).
/// </summary>
public class LightLod : MonoBehaviour
{
    public bool m_lightLod = true;
    public float m_lightDistance = 40f;
    public bool m_shadowLod = true;
    public float m_shadowDistance = 20f;

    private Light m_light;
    private float m_baseRange;
    private LightShadows m_baseShadows;

    public void Awake()
    {
        m_light = GetComponent<Light>();
        if (m_light == null) return;
        m_baseRange = m_light.range;
        m_baseShadows = m_light.shadows;
    }

    public void OnEnable()
    {
        StopCoroutine("UpdateLoop");
        StartCoroutine("UpdateLoop");
    }

    public void OnDestroy() { }

    private IEnumerator UpdateLoop()
    {
        while (true)
        {
            Camera cam = Utils.GetMainCamera();
            if (m_light != null && cam != null)
            {
                float distance = Vector3.Distance(cam.transform.position, transform.position);
                if (m_lightLod)
                {
                    bool on = distance < m_lightDistance;
                    m_light.enabled = on;
                    if (on) m_light.range = m_baseRange * Mathf.Clamp01((m_lightDistance - distance) / (0.2f * m_lightDistance));
                }
                if (m_shadowLod)
                {
                    bool shadowed = distance < m_shadowDistance;
                    m_light.shadows = shadowed ? m_baseShadows : LightShadows.None;
                    m_light.shadowStrength = shadowed ? 1f : 0f;
                }
            }
            yield return new WaitForSeconds(1f);
        }
    }
}
