/*
 * Prefix on the flicker update that lets the original run only for lights near the player and
 * inside the camera frustum; for any other light it writes a steady intensity and skips the
 * original. The camera, observer position, squared distance limit and frustum planes are computed
 * once per frame and shared by every light's call in that frame.
 */
using HarmonyLib;
using UnityEngine;

namespace GaldaTro;

// =============================================================
// Distant flicker culling
// =============================================================

// The original flicker update runs only for lights that are both near the
// player and in view.  Every other light is held at its base intensity, and the
// original update is skipped.
[HarmonyPatch(typeof(LightFlicker), nameof(LightFlicker.CustomUpdate))]
internal static class DistantLightFlicker
{
    /// <summary>
    /// Accessors that read and write the flicker's private fields directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<LightFlicker, Light> SourceLight = AccessTools.FieldRefAccess<LightFlicker, Light>("m_light");
    private static readonly AccessTools.FieldRef<LightFlicker, float> Lifetime = AccessTools.FieldRefAccess<LightFlicker, float>("m_time");
    private static readonly AccessTools.FieldRef<LightFlicker, float> BaseIntensity = AccessTools.FieldRefAccess<LightFlicker, float>("m_baseIntensity");
    private static readonly AccessTools.FieldRef<LightFlicker, float> Multiplier = AccessTools.FieldRefAccess<LightFlicker, float>("m_multiplier");
    private static readonly AccessTools.FieldRef<LightFlicker, float> Smoothed = AccessTools.FieldRefAccess<LightFlicker, float>("m_smoothedIntensity");
    private static readonly Plane[] ViewPlanes = new Plane[6];
    /// <summary>
    /// Starts at -1, so the first call in any frame fills the per-frame cache.
    /// </summary>
    private static int _frame = -1;
    private static bool _view;
    private static Vector3 _observer;
    private static float _distanceSq;

    /// <summary>
    /// High priority places this ahead of normal-priority prefixes on the same method.
    /// </summary>
    [HarmonyPriority(Priority.High)]
    [HarmonyPrefix]
    private static bool SkipInvisibleOrDistantFlicker(LightFlicker __instance)
    {
        // Returning true runs the original update unchanged.
        if (Plugin.UseShader == null || !Plugin.UseShader.Value || Plugin.FlickerCulling == null || !Plugin.FlickerCulling.Value)
            return true;
        Light light = SourceLight(__instance);
        if (light == null || !light.isActiveAndEnabled)
            return true;
        // Fades settle their own intensity, so they run the original every frame.
        if (__instance.m_ttl > 0.0f ||
            __instance.m_fadeInDuration > 0.0f && Lifetime(__instance) <= __instance.m_fadeInDuration ||
            Settings.ReduceFlashingLights && __instance.m_flashingLightsSetting == LightFlicker.LightFlashSettings.OnIncludeFade)
            return true;
        int frame = Time.frameCount;
        if (_frame != frame)
        {
            _frame = frame;
            Camera view = Utils.GetMainCamera();
            _view = view != null;
            if (_view)
            {
                // The camera position is used when there is no local player.
                _observer = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : view.transform.position;
                // A negative setting counts as zero, so only a light at the observer's exact
                // position counts as near.
                float limit = Mathf.Max(0.0f, Plugin.FlickerDistance.Value);
                _distanceSq = limit * limit;
                GeometryUtility.CalculateFrustumPlanes(view, ViewPlanes);
            }
        }
        if (!_view)
            return true;
        Vector3 position = light.transform.position;
        bool near = (position - _observer).sqrMagnitude <= _distanceSq;
        if (near)
        {
            // Tests a cube with sides twice the light's range. The range is floored at 0.01, so
            // the box is never empty.
            float reach = Mathf.Max(0.01f, light.range);
            if (GeometryUtility.TestPlanesAABB(ViewPlanes, new Bounds(position, Vector3.one * (reach * 2.0f))))
                return true;
        }
        // Fixed flash settings are written straight through.
        float target;
        if (Settings.ReduceFlashingLights && __instance.m_flashingLightsSetting == LightFlicker.LightFlashSettings.Off)
            target = 0.0f;
        else if (Settings.ReduceFlashingLights && __instance.m_flashingLightsSetting == LightFlicker.LightFlashSettings.AlwaysOn)
            target = 1.0f;
        else
        {
            // The steady intensity is the base times the multiplier; a base of 2 and a multiplier
            // of 0.5 give 1.
            target = BaseIntensity(__instance) * Multiplier(__instance);
        }
        // Written only when the value differs.
        if (light.intensity != target)
            light.intensity = target;
        // Writing 1 on every frozen frame means the original resumes from 1 when the light comes
        // back into range and view.
        Smoothed(__instance) = 1.0f;
        return false;
    }
}
