/*
 * Harmony patches that tell the shadow cache when an item stand shows a different item, when a
 * door actually changes state and when a demister wakes. Each prefix records whether the call will
 * change anything, and the matching postfix reports only in that case.
 */
using HarmonyLib;
using UnityEngine;

namespace GaldaTro;

// =============================================================
// Placement
// =============================================================

[HarmonyPatch(typeof(ItemStand), nameof(ItemStand.SetVisualItem))]
internal static class ItemStandVisual
{
    private static readonly AccessTools.FieldRef<ItemStand, int> Hash = AccessTools.FieldRefAccess<ItemStand, int>("m_visualHash");
    private static readonly AccessTools.FieldRef<ItemStand, int> Variant = AccessTools.FieldRefAccess<ItemStand, int>("m_visualVariant");
    private static readonly AccessTools.FieldRef<ItemStand, int> Orientation = AccessTools.FieldRefAccess<ItemStand, int>("m_orientation");
    private static readonly AccessTools.FieldRef<ItemStand, GameObject> VisualItem = AccessTools.FieldRefAccess<ItemStand, GameObject>("m_visualItem");

    /// <summary>
    /// Compares hash, variant and orientation before the original stores the new values; any
    /// difference marks a change.
    /// </summary>
    private static void Prefix(ItemStand __instance, int itemHash, int variant, int orientation, out bool __state)
    {
        __state = Hash(__instance) != itemHash || Variant(__instance) != variant || Orientation(__instance) != orientation;
    }
    
    private static void Postfix(ItemStand __instance, bool __state)
    {
        if (!__state)
            return;
        // The stand is registered as a piece before its refresh, so the cache knows it when the
        // refresh arrives.
        ShadowCache.RegisterPiece(__instance);
        ShadowCache.RefreshStand(__instance);
    }
    
    /// <summary>
    /// Gives other code the stand's current visual object.
    /// </summary>
    internal static GameObject CurrentItem(ItemStand stand)
    {
        return VisualItem(stand);
    }
}

[HarmonyPatch(typeof(Door), nameof(Door.SetState))]
internal static class DoorState
{
    private static readonly AccessTools.FieldRef<Door, Animator> AnimatorOf = AccessTools.FieldRefAccess<Door, Animator>("m_animator");

    private static void Prefix(Door __instance, int state, out bool __state)
    {
        Animator anim = AnimatorOf(__instance);
        // Reads the animator's state parameter before the call. A door without an animator never
        // reports.
        __state = anim != null && anim.GetInteger("state") != state;
    }
    
    private static void Postfix(Door __instance, bool __state)
    {
        if (__state)
            ShadowCache.DoorMoved(__instance);
    }
}

[HarmonyPatch(typeof(Demister), nameof(Demister.Awake))]
internal static class WispOrbAwake
{
    private static void Postfix(Demister __instance)
    {
        ShadowCache.WispDemisterAwake(__instance);
    }
}
