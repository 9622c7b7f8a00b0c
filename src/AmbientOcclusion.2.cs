using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace GaldaTro
{
    // Puts our bounce shader on the game's ambient occlusion apply material, or the game's
    // own shader back when the setting is off. Runs after every enable of the effect.
    internal static class AmbientOcclusion
    {
        internal static Shader BounceShader;
        private static Shader s_vanillaApply;
        internal static void Apply()
        {
            var mat = ApplyMat?.GetValue(null) as Material;
            // Without a usable bounce shader, the material keeps whatever shader it already has.
            if (mat == null || BounceShader == null || !BounceShader.isSupported) return;
            // Whatever shader happens to be there is the game's own apply pass; remember
            // the first one so the setting can switch back to it.
            if (s_vanillaApply == null && mat.shader != BounceShader)
                s_vanillaApply = mat.shader;
            // Until a game shader has been seen, the bounce shader is used even with the setting
            // off.
            var want = Plugin.UseShader.Value || s_vanillaApply == null
                ? BounceShader : s_vanillaApply;
            if (mat.shader != want) mat.shader = want;
        }

        /// <summary>
        /// Static private field read by reflection; if it is missing, Apply does nothing.
        /// </summary>
        private static readonly FieldInfo ApplyMat =
            AccessTools.Field(typeof(AmplifyOcclusionEffect), "m_applyOcclusionMat");

        [HarmonyPatch(typeof(AmplifyOcclusionEffect), "OnEnable")]
        private static class OnAmplify
        {
            private static void Postfix() => Apply();
        }
    }
}
