/*
 * Reports terrain edits and ground mesh rebuilds and unloads to the shadow cache.
 */
using HarmonyLib;
using UnityEngine;

namespace GaldaTro;

// Level, raise and smooth operations report the changed circle to the shadow
// cache, widened by one meter beyond the modifier's radius.
[HarmonyPatch(typeof(TerrainComp), nameof(TerrainComp.DoOperation))]
internal static class TerrainEdited
{
    private static void Postfix(Vector3 pos, TerrainOp.Settings modifier)
    {
        // Null settings, and operations with none of the three flags set, report nothing.
        if (modifier == null || !modifier.m_level && !modifier.m_raise && !modifier.m_smooth)
            return;
        // A modifier radius of 4 is reported as 5.
        ShadowCache.TerrainChanged(pos, modifier.GetRadius() + 1.0f);
    }
}

[HarmonyPatch(typeof(Heightmap), nameof(Heightmap.RebuildRenderMesh))]
internal static class GroundRebuilt
{
    private static void Postfix(Heightmap __instance)
    {
        // Heightmaps without a MeshFilter are skipped; the shared mesh is what gets passed.
        if (__instance.TryGetComponent<MeshFilter>(out MeshFilter mf))
            ShadowCache.GroundChanged(mf.sharedMesh);
    }
}

[HarmonyPatch(typeof(Heightmap), nameof(Heightmap.OnDestroy))]
internal static class GroundUnloaded
{
    /// <summary>
    /// A prefix, so the heightmap is reported before its own teardown.
    /// </summary>
    private static void Prefix(Heightmap __instance)
    {
        ShadowCache.GroundGone(__instance);
    }
}
