/*
 * Patches item drops so the shadow cache hears when an item becomes a piece, when a drop wakes,
 * and when a drop is disabled or destroyed.
 */
using HarmonyLib;
using UnityEngine;

namespace GaldaTro;

// An item that turns into a piece is reported to the shadow cache.
[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.MakePiece))]
internal static class FoodBecomesPiece
{
    private static void Postfix(ItemDrop __instance)
    {
        ShadowCache.FoodMadePiece(__instance);
    }
}

// Every item drop is registered as it wakes, unless network init is disabled,
// and gets a watcher that reports its removal.
[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
internal static class ItemDropAwake
{
    private static void Postfix(ItemDrop __instance)
    {
        // Drops created with network init disabled are neither registered nor watched.
        if (ZNetView.m_forceDisableInit)
            return;
        ShadowCache.RegisterPiece(__instance);
        ShadowCache.Items.Add(__instance);
        
        // An existing watcher is reused, so a drop that wakes again keeps a single watcher
        // pointing at it.
        DropLifecycle life = __instance.GetComponent<DropLifecycle>();
        if (life == null)
            life = __instance.gameObject.AddComponent<DropLifecycle>();
        life.Item = __instance;
    }
}

/// <summary>
/// Reports on both disable and destroy, so a drop destroyed while enabled is reported twice.
/// </summary>
internal sealed class DropLifecycle : MonoBehaviour
{
    internal ItemDrop Item;

    private void OnDisable()
    {
        // The is null test checks the plain reference. The Unity comparison below also treats a
        // destroyed item as null, in which case no ZNetView is read and the drop goes to
        // DropRemoved.
        if (Item is null)
            return;
        ZNetView net = Item != null ? Item.GetComponent<ZNetView>() : null;
        // A view with no ZDO is reported as removed by the player.
        if (net != null && net.GetZDO() == null)
            ShadowCache.RemovedByPlayer(Item);
        else
            ShadowCache.DropRemoved(Item);
    }
    
    private void OnDestroy()
    {
        if (Item is null)
            return;
        ZNetView net = Item != null ? Item.GetComponent<ZNetView>() : null;
        if (net != null && net.GetZDO() == null)
            ShadowCache.RemovedByPlayer(Item);
        else
            ShadowCache.DropRemoved(Item);
    }
}
