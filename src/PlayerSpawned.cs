/*
 * Tells the shadow cache when the local player spawns; other players' spawns are ignored.
 */
using HarmonyLib;

namespace GaldaTro;

[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
internal static class PlayerSpawned
{
    private static void Postfix(Player __instance)
    {
        if (__instance == Player.m_localPlayer)
            ShadowCache.Spawned();
    }
}
