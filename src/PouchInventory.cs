/*
 * Folds the local player's pouch into vanilla Inventory queries and removals through Harmony
 * patches. For returns a pouch state only for the local player's own inventory, and only when a
 * state exists and is not Locked. The patches rely on it and leave vanilla behavior unchanged
 * otherwise. Count patches add pouch totals, and lookup patches consult the pouch only when the
 * main inventory found nothing. Removal patches either take pouch items out directly or consume
 * from the pouch whatever the main inventory could not supply.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;

namespace SafePouch;

// Exposes the local player's pouch to vanilla inventory queries and removals.
internal static class PouchInventory
{
    /// <summary>
    /// Returns null for any other inventory, when there is no local player, when Plugin.Current is
    /// null, or when the state is Locked after a failed load. This keeps every patch away from a
    /// pouch whose data did not restore.
    /// </summary>
    internal static PouchState? For(Inventory inventory)
    {
        var player = Player.m_localPlayer;
        // The `!player` test uses Unity's object truthiness, so a destroyed player counts as
        // absent.
        if (!player || inventory != player.GetInventory()) return null;
        var state = Plugin.Current;
        return state is null || state.Locked ? null : state;
    }

    /// <summary>
    /// An item counts as usable if it is in the given inventory or, for the local player's
    /// inventory, in the pouch.
    /// </summary>
    internal static bool ContainsForUse(Inventory inventory, ItemDrop.ItemData item) =>
        inventory.ContainsItem(item) || For(inventory)?.Inventory.ContainsItem(item) == true;

    /// <summary>
    /// Applies the same filters ConsumeByName uses on the pouch: name, quality (negative means any)
    /// and minimum world level. Example: 10 requested with 7 matching units in the main inventory
    /// gives 3; 5 requested gives 0.
    /// </summary>
    internal static int RemainingAfterMain(Inventory inventory, string name, int amount, int quality, bool worldLevelBased)
    {
        var available = inventory.GetAllItems().Where(i => i.m_shared.m_name == name &&
            (quality < 0 || i.m_quality == quality) && (!worldLevelBased || i.m_worldLevel >= Game.m_worldLevel)).Sum(i => i.m_stack);
        return System.Math.Max(0, amount - available);
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetWornItems))]
    internal static class WornItemsPatch
    {
        internal static void Postfix(Inventory __instance, List<ItemDrop.ItemData> worn)
        {
            var state = For(__instance); if (state is null) return;
            var pouch = new List<ItemDrop.ItemData>(); state.Inventory.GetWornItems(pouch);
            // The Contains check keeps an item from being listed twice if vanilla already reported
            // it.
            foreach (var item in pouch) if (!worn.Contains(item)) worn.Add(item);
        }
    }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
    internal static class CountPatch
    {
        internal static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
        {
            // Totals are summed, so callers see main inventory plus pouch as one count.
            var state = For(__instance); if (state is not null) __result += state.Inventory.CountItems(name, quality, matchWorldLevel);
        }
    }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItemsByName))]
    internal static class CountNamesPatch
    {
        internal static void Postfix(Inventory __instance, string[] names, int quality, bool matchWorldLevel, bool stacksOnly, ref int __result)
        {
            var state = For(__instance); if (state is not null) __result += state.Inventory.CountItemsByName(names, quality, matchWorldLevel, stacksOnly);
        }
    }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem), new[] { typeof(string), typeof(bool) })]
    internal static class HaveNamePatch
    {
        internal static void Postfix(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
        {
            // The pouch is consulted only when vanilla returned false, so a true result is never
            // overridden.
            if (!__result) { var state = For(__instance); if (state is not null) __result = state.Inventory.HaveItem(name, matchWorldLevel); }
        }
    }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem), new[] { typeof(ItemDrop.ItemData.ItemType), typeof(bool) })]
    internal static class HaveTypePatch
    {
        internal static void Postfix(Inventory __instance, ItemDrop.ItemData.ItemType type, bool matchWorldLevel, ref bool __result)
        {
            if (!__result) { var state = For(__instance); if (state is not null) __result = state.Inventory.HaveItem(type, matchWorldLevel); }
        }
    }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetItem), new[] { typeof(string), typeof(int), typeof(bool) })]
    internal static class ItemPatch
    {
        internal static void Postfix(Inventory __instance, string name, int quality, bool isPrefabName, ref ItemDrop.ItemData? __result)
        {
            // A main-inventory match wins. A pouch item is returned only when vanilla found none,
            // and removing it later goes through RemoveAmountPatch.
            if (__result is null) { var state = For(__instance); if (state is not null) __result = state.Inventory.GetItem(name, quality, isPrefabName); }
        }
    }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetAmmoItem))]
    internal static class AmmoPatch
    {
        internal static void Postfix(Inventory __instance, string ammoName, string matchPrefabName, ref ItemDrop.ItemData? __result)
        {
            if (__result is null) { var state = For(__instance); if (state is not null) __result = state.Inventory.GetAmmoItem(ammoName, matchPrefabName); }
        }
    }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
    internal static class RemoveNamePatch
    {
        // The shortfall must be measured before vanilla removal runs, because afterwards the
        // main-inventory units are gone. Harmony hands __state to the postfix.
        internal static void Prefix(Inventory __instance, string name, int amount, int itemQuality, bool worldLevelBased, out (PouchState? State, int Remaining) __state)
        {
            var state = For(__instance);
            __state = (state, state is null ? 0 : RemainingAfterMain(__instance, name, amount, itemQuality, worldLevelBased));
        }
        internal static void Postfix(string name, int itemQuality, bool worldLevelBased, (PouchState? State, int Remaining) __state)
        {
            // Remaining is 0 when no pouch state applies, so nothing further is consumed. Example:
            // request 10, main holds 7, so the pouch supplies 3.
            if (__state.Remaining > 0) __state.State?.ConsumeByName(name, __state.Remaining, itemQuality, worldLevelBased);
        }
    }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
    internal static class RemoveAmountPatch
    {
        internal static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int amount, ref bool __result)
        {
            var state = For(__instance);
            // Items not in the pouch fall through to vanilla removal.
            if (state is null || !state.Inventory.ContainsItem(item)) return true;
            // Returning false skips the vanilla method, so the pouch item is removed only by
            // Consume and __result reports its outcome.
            __result = state.Consume(item, amount); return false;
        }
    }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(ItemDrop.ItemData) })]
    internal static class RemoveItemPatch
    {
        // Removes the whole stack. A null item is passed with amount 0.
        internal static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result) =>
            RemoveAmountPatch.Prefix(__instance, item, item?.m_stack ?? 0, ref __result);
    }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveOneItem))]
    internal static class RemoveOnePatch
    {
        /// <summary>
        /// Removes a single unit through the same pouch-aware path.
        /// </summary>
        internal static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result) =>
            RemoveAmountPatch.Prefix(__instance, item, 1, ref __result);
    }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.IsTeleportable))]
    internal static class PortalPatch
    {
        internal static void Postfix(Inventory __instance, bool allowAllItems, ref bool __result)
        {
            // This patch can only turn a true result into false, and only when the effective
            // synced settings enable portal blocking.
            if (!__result || !Plugin.Instance.Sync.Effective.BlockPortalWithRestrictedItems) return;
            var state = For(__instance); if (state is not null) __result = state.Inventory.IsTeleportable(allowAllItems);
        }
    }
}
