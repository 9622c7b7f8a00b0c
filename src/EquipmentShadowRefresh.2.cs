using HarmonyLib;

namespace GaldaTro
{
    // Tells the shadow cache whenever a character's equipment visuals change.
    [HarmonyPatch(typeof(VisEquipment), "UpdateLodgroup")]
    internal static class EquipmentShadowRefresh
    {
        /// <summary>
        /// Postfix, so the cache is told after UpdateLodgroup has finished.
        /// </summary>
        private static void Postfix(VisEquipment __instance)
            => ShadowCache.EquipmentVisualChanged(__instance);
    }
}
