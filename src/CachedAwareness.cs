/*
 * Forwards lifecycle events of light LOD components, pieces, timed destruction and spawned effects
 * to the shadow cache. Destroy hooks are prefixes, so the cache hears of the object while it is
 * still intact.
 */
using HarmonyLib;
using UnityEngine;

namespace GaldaTro;

// =============================================================
// Light enumeration
// =============================================================

// Every light's LOD component is registered with the shadow cache as it wakes.
[HarmonyPatch(typeof(LightLod), nameof(LightLod.Awake))]
internal static class LightLodAwake
{
    private static void Postfix(LightLod __instance)
    {
        ShadowCache.Register(__instance);
    }
}

[HarmonyPatch(typeof(LightLod), nameof(LightLod.OnEnable))]
internal static class LightLodEnable
{
    /// <summary>
    /// Runs on every enable, not only the first, so a light that is switched back on is reported
    /// again.
    /// </summary>
    private static void Postfix(LightLod __instance)
    {
        // The Light is looked up on the same object and passed on even when there is none.
        ShadowCache.LightEnabled(__instance.GetComponent<Light>());
    }
}

[HarmonyPatch(typeof(LightLod), nameof(LightLod.OnDestroy))]
internal static class LightLodDestroy
{
    private static void Prefix(LightLod __instance)
    {
        ShadowCache.Unregister(__instance);
    }
}

// =============================================================
// Piece awareness
// =============================================================

[HarmonyPatch(typeof(Piece), nameof(Piece.Awake))]
internal static class PieceAwake
{
    private static void Postfix(Piece __instance)
    {
        ShadowCache.PieceAwake(__instance);
    }
}

[HarmonyPatch(typeof(Piece), nameof(Piece.OnDestroy))]
internal static class PieceDestroy
{
    private static void Prefix(Piece __instance)
    {
        ShadowCache.PieceGone(__instance);
    }
}

/// <summary>
/// Only the overload that takes a float is patched.
/// </summary>
[HarmonyPatch(typeof(TimedDestruction), nameof(TimedDestruction.Trigger), new[] { typeof(float) })]
internal static class FragmentMade
{
    private static void Postfix(TimedDestruction __instance)
    {
        ShadowCache.Timed(__instance);
    }
}

[HarmonyPatch(typeof(EffectList), nameof(EffectList.Create))]
internal static class EffectsMade
{
    /// <summary>
    /// The array the original returned is passed on as it is.
    /// </summary>
    private static void Postfix(GameObject[] __result)
    {
        ShadowCache.EffectsCreated(__result);
    }
}
