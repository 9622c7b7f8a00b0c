/*
 * After the game rebuilds an equipment's LOD group, passes that equipment to the shadow cache so
 * its changed visuals are known.
 */
using HarmonyLib;
using UnityEngine;

namespace GaldaTro;

// =============================================================
// Equipment appearance changes
// =============================================================

[HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateLodgroup))]
internal static class EquipmentShadowRefresh
{
    private static void Postfix(VisEquipment __instance)
    {
        ShadowCache.EquipmentVisualChanged(__instance);
    }
}
