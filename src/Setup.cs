/*
 * Harmony patches that tell ShadowCache when shadow-casting scenery changes: networked objects
 * waking or being destroyed, whether locally or from a ZDO removed elsewhere, rock areas mined
 * away, tree logs made, and objects switching between alternative part sets. Each swapper patch
 * records in its Prefix, through __state, which parts are active. Its Postfix compares that with
 * the state after the original ran and reports only a change. Swapped packs up to four parts into
 * bits and ignores switched parts that have no shadow-casting mesh. The LightFlicker transpiler
 * swaps the movement field load for a constant zero, and it throws unless it found exactly one
 * such load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using static HarmonyLib.AccessTools;

namespace GaldaTro;

// forget cached information about a scenery piece the moment it is gone
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Destroy))]
internal static class SceneryDestroyed
{
    /// <summary>
    /// A Prefix runs before the object is destroyed, while its ZNetView can still be read.
    /// </summary>
    private static void Prefix(GameObject go)
    { if (go != null) ShadowCache.SceneryGone(go.GetComponent<ZNetView>()); }
}

// the same for sceneries destroyed elsewhere
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnZDODestroyed))]
internal static class SceneryDestroyedElsewhere
{
    /// <summary>
    /// Runs before the original, so the instance for this ZDO can still be found.
    /// </summary>
    private static void Prefix(ZNetScene __instance, ZDO zdo)
    { ShadowCache.SceneryGone(__instance.FindInstance(zdo)); }
}

// mined rocks and copper: a collider going is a separate piece
[HarmonyPatch(typeof(MineRock5), nameof(MineRock5.RPC_SetAreaHealth))]
internal static class DepositMined
{
    /// <summary>
    /// A private list read through a non-generic IList, because its element type isn't referenced
    /// by name here.
    /// </summary>
    private static readonly FieldInfo Areas =
        AccessTools.Field(typeof(MineRock5), "m_hitAreas");
    /// <summary>
    /// Resolved from the first area's runtime type and reused on every later call.
    /// </summary>
    private static FieldInfo s_collider;

    private static void Prefix(MineRock5 __instance, int index, float health)
    {
        // only an area whose health drops to nothing is mined away
        if (health > 0f) return;
        // Leaves when the field is missing or the index falls outside the list.
        if (!(Areas?.GetValue(__instance) is System.Collections.IList areas) ||
            index < 0 || index >= areas.Count) return;
        var area = areas[index];
        if (area == null) return;
        if (s_collider == null) s_collider = AccessTools.Field(area.GetType(), "m_collider");
        ShadowCache.ScenerySplit(s_collider?.GetValue(area) as Collider);
    }
}

// a hidden area of a rock is a piece going as well
[HarmonyPatch(typeof(MineRock), nameof(MineRock.RPC_Hide))]
internal static class OreMined
{
    /// <summary>
    /// A typed accessor for the private collider array, with no boxing or casts on each call.
    /// </summary>
    private static readonly AccessTools.FieldRef<MineRock, Collider[]> Areas =
        AccessTools.FieldRefAccess<MineRock, Collider[]>("m_hitAreas");

    private static void Prefix(MineRock __instance, int index)
    {
        var areas = Areas(__instance);
        if (areas != null && index >= 0 && index < areas.Length)
            ShadowCache.ScenerySplit(areas[index]);
    }
}

// every networked scenery piece as it wakes
[HarmonyPatch(typeof(ZNetView), nameof(ZNetView.Awake))]
internal static class SceneSpawned
{
    /// <summary>
    /// A Postfix, so the view's own Awake has finished first.
    /// </summary>
    private static void Postfix(ZNetView __instance) => ShadowCache.Spawned(__instance);
}

// a log item on a trunk is not a piece of its own: if it exists, the tree exists
[HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Awake))]
internal static class LogMade
{
    private static void Postfix(TreeLog __instance) => ShadowCache.LogMade(__instance);
}

// Fire lights keep still: every load of LightFlicker.m_movement is replaced by 0,
// so the positional jitter is gone while the brightness flicker stays.
[HarmonyPatch(typeof(LightFlicker), "CustomUpdate")]
internal static class StationaryFireFlicker
{
    /// <summary>
    /// Each ldfld of m_movement becomes pop followed by ldc.r4 0. The pop discards the instance
    /// pushed for the field load and the zero takes the field's place, so the stack keeps its
    /// shape. For example, ldarg.0 then ldfld m_movement becomes ldarg.0, pop, ldc.r4 0.
    /// </summary>
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> RemovePositionalFlicker(
        IEnumerable<CodeInstruction> instructions)
    {
        var movement = AccessTools.Field(typeof(LightFlicker), "m_movement");
        // A throw here fails this patch, and Plugin's patch loop logs it.
        if (movement == null)
            throw new InvalidOperationException("LightFlicker.m_movement was not found.");

        var replaced = 0;
        foreach (var instruction in instructions)
            if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, movement))
            {
                // The same instruction object is changed in place, so any labels or blocks
                // attached to it stay in place.
                instruction.opcode = OpCodes.Pop;
                instruction.operand = null;
                yield return instruction;
                yield return new CodeInstruction(OpCodes.Ldc_R4, 0f);
                ++replaced;
            }
            else yield return instruction;

        // The method is a lazy iterator, so this check runs once Harmony has read the whole
        // sequence. Zero matches or more than one throws.
        if (replaced != 1)
            throw new InvalidOperationException(
                $"Unexpected LightFlicker.CustomUpdate IL: expected one m_movement load, found {replaced}.");
    }
}

// Scenery swappers: several parts exist at once and switch between looks.
// ShadowCache.PartsSwapped is told when a switch brings parts that cast shadows.
internal static class Swapped
{
    // which of up to four objects is on, as one value
    internal static int On(GameObject a, GameObject b = null, GameObject c = null,
        GameObject d = null) =>
        Bit(a, 1) | Bit(b, 2) | Bit(c, 4) | Bit(d, 8);
    /// <summary>
    /// Uses activeSelf, so a part counts as on even when its parent is inactive. For example, with
    /// only a and c on, On returns 1|4 = 5.
    /// </summary>
    private static int Bit(GameObject part, int bit) =>
        part != null && part.activeSelf ? bit : 0;

    /// <summary>
    /// changed is the XOR of the states before and after. Going from 5 (a, c) to 6 (b, c) gives 3,
    /// so a and b are checked.
    /// </summary>
    internal static void Tell(Component who, int changed, GameObject a, GameObject b = null,
        GameObject c = null, GameObject d = null)
    {
        if (changed == 0) return;
        // only a switched part with shadow-casting meshes matters
        if (((changed & 1) != 0 && Models(a)) || ((changed & 2) != 0 && Models(b)) ||
            ((changed & 4) != 0 && Models(c)) || ((changed & 8) != 0 && Models(d)))
            ShadowCache.PartsSwapped(who);
    }
    /// <summary>
    /// One list shared by every call and cleared after each use, which avoids a new allocation per
    /// check.
    /// </summary>
    private static readonly List<MeshRenderer> Found = new();
    private static bool Models(GameObject part)
    {
        if (part == null) return false;
        // Includes inactive children, because a part that has just switched off is inactive and
        // must still be checked.
        part.GetComponentsInChildren(true, Found);
        var casting = false;
        foreach (var r in Found)
            if (r.shadowCastingMode != ShadowCastingMode.Off) casting = true;
        Found.Clear();
        return casting;
    }
}

// a feast's servings switch off as it is eaten
[HarmonyPatch(typeof(Feast), nameof(Feast.UpdateVisual))]
internal static class FeastEaten
{
    /// <summary>
    /// Two bits per feast part: the above-or-equal object on the even bit and the below object on
    /// the odd one. With part 0's above object on and part 1's below object on, the state is 1 | 8
    /// = 9.
    /// </summary>
    private static int Look(Feast feast)
    {
        int state = 0, bit = 1;
        foreach (var part in feast.m_feastParts)
        {
            if (part.m_onAboveEquals != null && part.m_onAboveEquals.activeSelf) state |= bit;
            if (part.m_onBelow != null && part.m_onBelow.activeSelf) state |= bit << 1;
            bit <<= 2;
        }
        return state;
    }
    private static void Prefix(Feast __instance, out int __state) => __state = Look(__instance);
    /// <summary>
    /// Reports any change without the shadow-casting filter that Swapped.Tell applies.
    /// </summary>
    private static void Postfix(Feast __instance, int __state)
    { if (Look(__instance) != __state) ShadowCache.PartsSwapped(__instance); }
}

// a fireplace's fuel level switches its log models
[HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UpdateState))]
internal static class FireLogs
{
    /// <summary>
    /// Records four objects: enabled, full, half and empty.
    /// </summary>
    private static void Prefix(Fireplace __instance, out int __state) =>
        __state = Swapped.On(__instance.m_enabledObject, __instance.m_fullObject,
            __instance.m_halfObject, __instance.m_emptyObject);
    private static void Postfix(Fireplace __instance, int __state) =>
        Swapped.Tell(__instance, __state ^ Swapped.On(__instance.m_enabledObject,
                __instance.m_fullObject, __instance.m_halfObject, __instance.m_emptyObject),
            __instance.m_enabledObject, __instance.m_fullObject, __instance.m_halfObject,
            __instance.m_emptyObject);
}

[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.SetHealthVisual))]
internal static class WornLook
{
    private static void Prefix(WearNTear __instance, out int __state) =>
        __state = Swapped.On(__instance.m_new, __instance.m_worn, __instance.m_broken);
    /// <summary>
    /// Compares the before and after states directly and reports any change, with no mesh check.
    /// </summary>
    private static void Postfix(WearNTear __instance, bool triggerEffects, int __state)
    {
        // without effects the piece is only being set up
        if (!triggerEffects) return;
        if (__state != Swapped.On(__instance.m_new, __instance.m_worn, __instance.m_broken))
            ShadowCache.PartsSwapped(__instance);
    }
}

[HarmonyPatch(typeof(Fermenter), nameof(Fermenter.SlowUpdate))]
internal static class FermenterLook
{
    private static void Prefix(Fermenter __instance, out int __state) =>
        __state = Swapped.On(__instance.m_fermentingObject, __instance.m_readyObject,
            __instance.m_topObject);
    private static void Postfix(Fermenter __instance, int __state) =>
        Swapped.Tell(__instance, __state ^ Swapped.On(__instance.m_fermentingObject,
            __instance.m_readyObject, __instance.m_topObject),
            __instance.m_fermentingObject, __instance.m_readyObject, __instance.m_topObject);
}

[HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateVisual))]
internal static class CookingFuel
{
    private static void Prefix(CookingStation __instance, out int __state) =>
        __state = Swapped.On(__instance.m_cookingObject, __instance.m_haveFireObject,
            __instance.m_haveFuelObject);
    private static void Postfix(CookingStation __instance, int __state) =>
        Swapped.Tell(__instance, __state ^ Swapped.On(__instance.m_cookingObject,
            __instance.m_haveFireObject, __instance.m_haveFuelObject),
            __instance.m_cookingObject, __instance.m_haveFireObject, __instance.m_haveFuelObject);
}

// the plant's looks are private fields, injected by name
[HarmonyPatch(typeof(Plant), "SUpdate")]
internal static class PlantLook
{
    /// <summary>
    /// Triple-underscore parameters are Harmony's injection of private fields by name.
    /// </summary>
    private static void Prefix(GameObject ___m_healthy, GameObject ___m_unhealthy,
        GameObject ___m_healthyGrown, GameObject ___m_unhealthyGrown, out int __state) =>
        __state = Swapped.On(___m_healthy, ___m_unhealthy, ___m_healthyGrown, ___m_unhealthyGrown);
    private static void Postfix(Plant __instance, GameObject ___m_healthy,
        GameObject ___m_unhealthy, GameObject ___m_healthyGrown, GameObject ___m_unhealthyGrown,
        int __state) =>
        Swapped.Tell(__instance, __state ^
            Swapped.On(___m_healthy, ___m_unhealthy, ___m_healthyGrown, ___m_unhealthyGrown),
            ___m_healthy, ___m_unhealthy, ___m_healthyGrown, ___m_unhealthyGrown);
}

[HarmonyPatch(typeof(Pickable), nameof(Pickable.SetPicked))]
internal static class PickedLook
{
    /// <summary>
    /// Records a single object, so only bit 1 can change.
    /// </summary>
    private static void Prefix(Pickable __instance, out int __state) =>
        __state = Swapped.On(__instance.m_hideWhenPicked);
    private static void Postfix(Pickable __instance, int __state) =>
        Swapped.Tell(__instance, __state ^ Swapped.On(__instance.m_hideWhenPicked),
            __instance.m_hideWhenPicked);
}

/// <summary>
/// No target is given in the attribute; TargetMethod supplies it. First throws if there is no
/// one-parameter UpdateState, and that fails this patch alone.
/// </summary>
[HarmonyPatch]
internal static class TrapLook
{
    // UpdateState is overloaded: the one with a single parameter
    private static MethodBase TargetMethod() =>
        AccessTools.GetDeclaredMethods(typeof(Trap))
            .First(m => m.Name == nameof(Trap.UpdateState) && m.GetParameters().Length == 1);
    private static void Prefix(Trap __instance, out int __state) =>
        __state = Swapped.On(__instance.m_visualArmed, __instance.m_visualUnarmed);
    /// <summary>
    /// XORs the armed and unarmed visuals before and after, so Tell sees which of the two was
    /// switched.
    /// </summary>
    private static void Postfix(Trap __instance, int __state) =>
        Swapped.Tell(__instance, __state ^ Swapped.On(__instance.m_visualArmed, __instance.m_visualUnarmed),
            __instance.m_visualArmed, __instance.m_visualUnarmed);
}
