/*
 * Switches the shared occlusion apply material between the bounce shader and the captured original
 * shader, following user settings. The switch re-runs whenever the occlusion effect is enabled,
 * and the two temporal sampling globals are zeroed while the bounce shader is active.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaTro;

// The directional projection is supplied by our shader instead of two legacy directional floats.
internal static class AmbientOcclusion
{
    /// <summary>
    /// A null ModAO setting counts as enabled, so only UseShader decides.
    /// </summary>
    private static bool On => Plugin.UseShader.Value && (Plugin.ModAO == null || Plugin.ModAO.Value);
    internal static Shader BounceShader;
    private static Shader s_vanillaApply;
    private static readonly FieldInfo ApplyMat = AccessTools.Field(typeof(AmplifyOcclusionEffect), "m_applyOcclusionMat");
    private static readonly int DirectionsId = Shader.PropertyToID("_AO_TemporalDirections");
    private static readonly int OffsetsId = Shader.PropertyToID("_AO_TemporalOffsets");

    internal static void Apply()
    {
        // GetValue(null) reads the material as a static field shared by every effect instance.
        var apply = ApplyMat != null ? ApplyMat.GetValue(null) as Material : null;
        if (apply == null || BounceShader == null || !BounceShader.isSupported) return;
        // The original shader is captured once, and only while the material doesn't already hold
        // the bounce shader.
        if (s_vanillaApply == null && apply.shader != BounceShader) s_vanillaApply = apply.shader;
        // With no captured original, the bounce shader stays even when switched off.
        var target = On || s_vanillaApply == null ? BounceShader : s_vanillaApply;
        if (apply.shader != target) apply.shader = target;
    }

    [HarmonyPatch(typeof(AmplifyOcclusionEffect), "UpdateGlobalShaderConstants_AmbientOcclusion")]
    private static class FixedDirections
    {
        /// <summary>
        /// This runs after the original constants are set, so its zeros override them in the same
        /// command buffer.
        /// </summary>
        private static void Postfix(CommandBuffer cb)
        {
            if (!On || cb == null) return;
            cb.SetGlobalFloat(DirectionsId, 0f);
            cb.SetGlobalFloat(OffsetsId, 0f);
        }
    }

    [HarmonyPatch(typeof(AmplifyOcclusionEffect), "OnEnable")]
    private static class OnAmplify { private static void Postfix() => Apply(); }
}
