/*
 * Owns the local player's pouch, a one-row inventory 28 cells wide whose contents persist in the
 * player's custom data. The constructor restores saved data and sets Locked if anything fails
 * validation. While Locked, the item-changing methods return early and Store never writes, so the
 * saved entry stays as it was. Transfer, Consume, ToggleEquipment and UseConsumable change
 * contents and then call Store. Store records per-slot stack counts plus a one-unit copy of each
 * item. Withdraw moves an item into the main inventory by repeated Transfer calls.
 */
using HarmonyLib;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace SafePouch;

// Player-owned pouch.
internal sealed class PouchState
{
    /// <summary>
    /// Custom-data key the pouch is saved under and loaded from; data stored under any other key is
    /// not found.
    /// </summary>
    private const string Key = "local.valheim.safepouch.inventory.v1";
    private readonly Player _player;
    /// <summary>
    /// Every item sits at row 0, and its column x is its slot. ConfiguredSlots limits which columns
    /// accept new items.
    /// </summary>
    internal readonly Inventory Inventory = new("Safe Pouch", null, 28, 1);
    internal int ConfiguredSlots { get; private set; }
    /// <summary>
    /// Clamps to 1–28. Items already in higher columns stay, and VisibleSlots keeps them shown.
    /// </summary>
    internal void SetSlotCount(int slots) => ConfiguredSlots = System.Math.Max(1, System.Math.Min(28, slots));
    internal int RegularStackLimit { get; private set; }
    internal int PortalRestrictedStackLimit { get; private set; }
    internal void SetStackLimits(int regularLimit, int restrictedLimit)
    {
        RegularStackLimit = System.Math.Max(1, System.Math.Min(99999, regularLimit));
        PortalRestrictedStackLimit = System.Math.Max(1, System.Math.Min(99999, restrictedLimit));
    }
    internal int Capacity(ItemDrop.ItemData item) =>
        SlotRules.PouchCapacity(item.m_shared.m_teleportable, item.m_shared.m_maxStackSize, RegularStackLimit, PortalRestrictedStackLimit);
    /// <summary>
    /// Example: with 4 configured slots and an item at x=6, this gives 7. An empty pouch gives the
    /// configured count, because DefaultIfEmpty yields 0.
    /// </summary>
    internal int VisibleSlots => System.Math.Min(28, System.Math.Max(ConfiguredSlots,
        Inventory.GetAllItems().Select(i => i.m_gridPos.x + 1).DefaultIfEmpty(0).Max()));
    internal bool Locked { get; private set; }
    /// <summary>
    /// Only single-stack equipables are equipped in place; CanSelectEquipment also admits both ammo
    /// types.
    /// </summary>
    internal static bool CanEquip(ItemDrop.ItemData item) => item.IsEquipable() && item.m_shared.m_maxStackSize == 1;
    internal static bool CanSelectEquipment(ItemDrop.ItemData item) => CanEquip(item) ||
        item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ||
        item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable;

    internal PouchState(Player player, int slotCount = 4, int regularLimit = 99999, int restrictedLimit = 1)
    {
        ConfiguredSlots = System.Math.Max(1, System.Math.Min(28, slotCount));
        SetStackLimits(regularLimit, restrictedLimit);
        _player = player;
        // Without saved data the pouch starts empty and unlocked.
        if (!player.m_customData.TryGetValue(Key, out var data)) return;
        // Any exception below, parse errors included, sets Locked and reports the error. Store
        // then refuses to write, leaving the custom-data entry untouched.
        try
        {
            int saved, total; int[] layout = null;
            if (data.StartsWith("v2|", System.StringComparison.Ordinal) || data.StartsWith("v3|", System.StringComparison.Ordinal))
            {
                // In this format the payload holds one-unit representatives, and real stack sizes
                // come from the per-slot counts. Example: counts 5,0,12 give saved=2 and total=17.
                var decoded = PouchSave.Decode(data); layout = decoded.Counts; saved = layout.Count(c => c > 0); total = layout.Sum();
                Inventory.Load(new ZPackage(decoded.Payload));
            }
            else
            {
            // Unversioned format "saved,total:payload". Layout stays null, so stacks come from the
            // payload and four saved slots are assumed.
            int split = data.IndexOf(':'); var counts = data[..split].Split(',');
            saved = int.Parse(counts[0]); total = int.Parse(counts[1]);
            Inventory.Load(new ZPackage(data[(split + 1)..]));
            }
            var loaded = Inventory.GetAllItems();
            int savedSlots = layout is null ? 4 : layout.Length;
            // Rejects a load where items went missing (for example, when their prefabs are no
            // longer known), share a column, or sit outside the saved columns or off row 0.
            if (loaded.Count != saved || loaded.Count > savedSlots ||
                loaded.Select(i => i.m_gridPos.x).Distinct().Count() != loaded.Count ||
                loaded.Any(i => i.m_gridPos.x < 0 || i.m_gridPos.x >= savedSlots || i.m_gridPos.y != 0))
                throw new System.InvalidOperationException("Pouch data could not be restored completely. Original data retained; restore missing item mods before using this pouch.");
            if (layout is not null)
                foreach (var item in loaded)
                {
                    // Each representative must be a single unit in a column with a positive count.
                    // Its stack is then set to that count.
                    if (item.m_stack != 1 || layout[item.m_gridPos.x] < 1)
                        throw new System.FormatException("Invalid pouch representative item.");
                    item.m_stack = layout[item.m_gridPos.x];
                }
            // The capacity check uses 99999 for both limits, so stacks above the currently
            // configured limits still load instead of locking the pouch.
            if (loaded.Sum(i => i.m_stack) != total || loaded.Any(i => i.m_stack < 1 ||
                i.m_stack > SlotRules.PouchCapacity(i.m_shared.m_teleportable, i.m_shared.m_maxStackSize, 99999, 99999)))
                throw new System.FormatException("Invalid pouch item counts. Original data retained.");
        }
        catch (System.Exception e) { Locked = true; Plugin.Instance.Report(e); }
    }
    internal void RestoreEquipment()
    {
        // When Locked or dead, the flag is not set, so a later call can retry. Once it is set, the
        // method never runs again.
        if (_equipmentRestored || Locked || _player.IsDead()) return;
        _equipmentRestored = true;
        foreach (var item in Inventory.GetAllItems().Where(i => i.m_equipped).ToArray())
        {
            // The saved flag is cleared first, so the equipped state afterwards comes only from
            // EquipItem. Items that cannot be selected stay unequipped.
            item.m_equipped = false;
            if (CanSelectEquipment(item)) _player.EquipItem(item, false);
        }
    }
    private bool _equipmentRestored;
    internal void ToggleEquipment(ItemDrop.ItemData item)
    {
        if (Locked || _player.IsDead() || _player.IsTeleporting() || !Inventory.ContainsItem(item) || !CanSelectEquipment(item)) return;
        _player.RemoveEquipAction(item);
        if (_player.IsItemEquiped(item)) _player.UnequipItem(item);
        else _player.EquipItem(item);
        // Saving here persists the changed equipped flag.
        Store();
    }
    internal bool Consume(ItemDrop.ItemData item, int amount)
    {
        if (Locked || amount <= 0 || !Inventory.ContainsItem(item)) return false;
        // Example: amount 10 on a stack of 4 removes 4, and the item is unequipped first because
        // the whole stack goes.
        amount = System.Math.Min(amount, item.m_stack);
        if (amount == item.m_stack) _player.UnequipItem(item, false);
        bool removed = Inventory.RemoveItem(item, amount);
        if (removed) Store();
        return removed;
    }
    internal void UseConsumable(ItemDrop.ItemData item)
    {
        if (Locked || _player.IsDead() || _player.IsTeleporting() || !Inventory.ContainsItem(item) ||
            item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return;
        // The pouch inventory is passed as the source, so the consumable is taken from the pouch.
        _player.UseItem(Inventory, item, true);
        Store();
    }
    internal void ConsumeByName(string name, int amount, int quality, bool matchWorldLevel)
    {
        // Iterates a snapshot because Consume removes emptied items from the list. Example:
        // needing 7 from stacks of 4 and 5 takes 4, then 3. Amount drops only when a removal
        // succeeds.
        foreach (var item in Inventory.GetAllItems().ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || quality >= 0 && item.m_quality != quality ||
                matchWorldLevel && item.m_worldLevel < Game.m_worldLevel) continue;
            int used = System.Math.Min(amount, item.m_stack);
            if (Consume(item, used)) amount -= used;
        }
    }
    internal void Store()
    {
        if (Locked) return;
        // VisibleSlots is at least the highest occupied column plus one, so every item's x indexes
        // inside the array.
        int[] layout = new int[VisibleSlots];
        foreach (var item in Inventory.GetAllItems()) layout[item.m_gridPos.x] = item.m_stack;
        Inventory representatives = new("Safe Pouch save", null, 28, 1);
        foreach (var item in Inventory.GetAllItems())
        {
            // Added straight to the item list, skipping the inventory's own placement and
            // stacking.
            var copy = item.Clone(); copy.m_stack = 1; representatives.GetAllItems().Add(copy);
        }
        ZPackage p = new(); representatives.Save(p);
        _player.m_customData[Key] = PouchSave.Encode(layout, p.GetBase64());
    }
    /// <summary>
    /// Returns how many units moved; 0 means the move was rejected or nothing moved.
    /// </summary>
    internal int Transfer(Inventory source, Inventory target, ItemDrop.ItemData item, int requested, int x, int y)
    {
        if (Locked || _player.IsDead() || _player.IsTeleporting() || !source.ContainsItem(item) ||
            x < 0 || y < 0 || x >= target.GetWidth() || y >= target.GetHeight()) return 0;
        // Columns past ConfiguredSlots exist in the 28-wide grid but never accept items.
        if (target == Inventory && x >= ConfiguredSlots) return 0;
        var occupied = target.GetItemAt(x, y);
        if (occupied == item) return 0;
        // Inside the pouch, dropping onto a different item or onto a full matching stack swaps the
        // two positions.
        if (source == Inventory && target == Inventory && occupied is not null &&
            (!occupied.IsSameType(item) || occupied.m_stack >= Capacity(item)))
        {
            var from = item.m_gridPos;
            // A swap needs a whole-stack move from a valid pouch column, and both stacks must fit
            // their slot capacity.
            if (requested < item.m_stack || item.m_stack <= 0 || occupied.m_stack <= 0 || from.x < 0 ||
                from.x >= ConfiguredSlots || from.y != 0 || Inventory.GetItemAt(from.x, from.y) != item ||
                item.m_stack > Capacity(item) || occupied.m_stack > Capacity(occupied)) return 0;
            item.m_gridPos = new Vector2i(x, y); occupied.m_gridPos = from;
            Plugin.InventoryChanged(Inventory);
            Store(); return item.m_stack;
        }
        // The pouch applies its own cap; other inventories use the item's normal max stack.
        int capacity = target == Inventory ? Capacity(item) : item.m_shared.m_maxStackSize;
        int amount = SlotRules.TransferAmount(false, capacity, occupied?.m_stack ?? 0,
            occupied is null || occupied.IsSameType(item), item.m_stack, requested);
        if (amount == 0) return 0;
        // Moving a whole stack to an empty pouch column only repositions it.
        if (source == Inventory && target == Inventory && occupied is null && amount == item.m_stack)
        {
            item.m_gridPos = new Vector2i(x, y); Plugin.InventoryChanged(Inventory); Store(); return amount;
        }
        _player.RemoveEquipAction(item);
        // The same object moves without UnequipItem, so a worn item stays equipped across this
        // move.
        if (CanEquip(item) && occupied is null && amount == item.m_stack)
        {
            source.RemoveItem(item, amount); item.m_gridPos = new Vector2i(x, y);
            target.GetAllItems().Add(item);
            Plugin.InventoryChanged(target); Store(); return amount;
        }
        _player.UnequipItem(item, false);
        if (target == Inventory)
        {
            // Pouch placement is done by hand: a clone fills an empty cell, or the units are added
            // to the matching stack.
            if (occupied is null)
            {
                var copy = item.Clone(); copy.m_stack = amount; copy.m_equipped = false;
                copy.m_gridPos = new Vector2i(x, y); target.GetAllItems().Add(copy);
            }
            else occupied.m_stack += amount;
            source.RemoveItem(item, amount); Store(); return amount;
        }
        int before = item.m_stack; target.MoveItemToThis(source, item, amount, x, y);
        // The moved count comes from the stack change. Example: a stack of 10 that drops to 6
        // reports 4.
        int moved = before - item.m_stack; Store(); return moved;
    }
    internal void Withdraw(ItemDrop.ItemData item)
    {
        Inventory inventory = _player.GetInventory();
        // The first pass tries occupied cells, so units can join existing stacks. The second pass
        // uses empty cells. All loops stop once the item has left the pouch.
        for (int pass = 0; pass < 2 && Inventory.ContainsItem(item); ++pass)
        for (int y = 0; y < inventory.GetHeight() && Inventory.ContainsItem(item); ++y)
        for (int x = 0; x < inventory.GetWidth() && Inventory.ContainsItem(item); ++x)
            if ((inventory.GetItemAt(x, y) is null) == (pass == 1)) Transfer(Inventory, inventory, item, item.m_stack, x, y);
    }
}
