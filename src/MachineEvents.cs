/*
 * Tells the shadow cache when smelters and turrets wake, when a smelter switches animation and
 * when a container's open visual flips. The container patch compares the open object's active
 * state before and after the update and reports only on a change.
 */
using HarmonyLib;
using UnityEngine;

namespace GaldaTro;

// =============================================================
// Machines
// =============================================================

[HarmonyPatch(typeof(Smelter), nameof(Smelter.Awake))]
internal static class MachineAwake
{
    private static void Postfix(Smelter __instance)
    {
        ShadowCache.RegisterMachine(__instance);
    }
}

[HarmonyPatch(typeof(Turret), nameof(Turret.Awake))]
internal static class TurretAwake
{
    private static void Postfix(Turret __instance)
    {
        ShadowCache.RegisterTurret(__instance);
    }
}

// A container whose open visual toggles is reported as a changed piece.
[HarmonyPatch(typeof(Container), nameof(Container.UpdateUseVisual))]
internal static class ContainerVisual
{
    private static void Prefix(Container __instance, out bool __state)
    {
        // A container without an open visual records false and never reports.
        __state = __instance.m_open != null && __instance.m_open.activeSelf;
    }
    
    private static void Postfix(Container __instance, bool __state)
    {
        if (__instance.m_open != null && __instance.m_open.activeSelf != __state)
        {
            // Each toggle is also counted for timing.
            Timing.Count(Timing.Part.ContainerToggled);
            // Reported as a changed piece at the container's position with radius 0.
            ShadowCache.PieceChanged(__instance.transform.position, 0.0f, __instance);
        }
    }
}

[HarmonyPatch(typeof(Smelter), nameof(Smelter.SetAnimation))]
internal static class MachineAnim
{
    private static void Postfix(Smelter __instance, bool active)
    {
        // Forwarded on every call, whether or not the animation state changed.
        ShadowCache.MachineAnimation(__instance, active);
    }
}
