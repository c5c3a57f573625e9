/*
 * Drives the plug-in through World, from loading and its settings through the pouch panel, click
 * moves, saving, weight, costs, equipment, food, portals, server sync and live setting changes.
 * Each test builds a fresh World in a using block, so Dispose destroys the host and clears the
 * local player before the next one. Settings are changed through Plugin.Instance, and world.Frame
 * runs the GUI and host Update and LateUpdate handlers that apply them. The pouch is saved in the
 * player's custom data under Key.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static SafePouch.Tests.World;
using ItemType = ItemDrop.ItemData.ItemType;

namespace SafePouch.Tests;

public class JobTests
{
    /// <summary>
    /// Custom-data entry that holds the saved pouch; tests read it raw to check the encoded form
    /// and write older or broken payloads into it.
    /// </summary>
    private const string Key = "local.valheim.safepouch.inventory.v1";

    [Fact]
    public void LoadBindsTheSettingsAndAppliesEveryPatch()
    {
        using var world = new World();
        // World deletes the BepInEx folder first, so this file is the one the plug-in just wrote,
        // and each "Name = " line proves that setting was bound.
        var config = File.ReadAllText(Plugin.Instance.Config.ConfigFilePath);
        foreach (var key in new[] { "SlotCount", "WeightPercent", "RegularStackLimit", "PortalRestrictedStackLimit", "BlockPortalWithRestrictedItems", "Gap", "VerticalOffset" })
            Assert.Contains(key + " = ", config);
        Assert.Contains("Safe Pouch 0.7.2 loaded", world.Log.ToString());
        Assert.Contains("Pouch config: " + Plugin.Instance.Config.ConfigFilePath, world.Log.ToString());
        // Counts every method Harmony patched under the plug-in's id; adding or removing a patch
        // must change this number.
        Assert.Equal(31, new Harmony(Plugin.Id).GetPatchedMethods().Count());
    }

    [Fact]
    public void PanelHoldsTheSlotsInRowsOfSevenBelowThePlayerPanel()
    {
        using var world = new World();
        // With nine slots in rows of seven, slot index 8 is the second slot of the second row, so
        // it sits at column 1, row 1: (70, -70) with a 70-unit pitch.
        Plugin.Instance.SlotCount.Value = 9;
        Put(world.Pouch, "$item_wood", 30, x: 1);
        world.Frame();
        var panel = Gui.m_player; var root = (RectTransform)panel.GetChild(0);
        Assert.Equal(9, root.childCount);
        // The slot root sits 8 units below the bottom of the player panel.
        Assert.Equal(-(panel.sizeDelta.y + 8f), root.anchoredPosition.y);
        var eighth = (RectTransform)root.GetChild(8);
        Assert.Equal((70f, -70f), (eighth.anchoredPosition.x, eighth.anchoredPosition.y));
        // Slot 1 holds 30 wood, so its label child shows "30"; the empty slot 0 shows an empty
        // label.
        Assert.Equal("30", root.GetChild(1).GetChild(1).gameObject.GetComponent<Text>().text);
        Assert.Equal("", root.GetChild(0).GetChild(1).gameObject.GetComponent<Text>().text);

        Plugin.Instance.SlotCount.Value = 3;
        world.Frame();
        // Shrinking to three slots rebuilds the root in place instead of adding a second one
        // beside it.
        Assert.Equal(1, panel.childCount);
        Assert.Equal(3, panel.GetChild(0).childCount);

        // A destroyed and recreated inventory GUI gets its panel back on the next frame.
        Object.Destroy(Gui.gameObject);
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        world.Frame();
        Assert.Equal(3, Gui.m_player.GetChild(0).childCount);
    }

    [Fact]
    public void ClicksMoveItemsInAndOutOfThePouchButNotIntoAContainer()
    {
        using var world = new World();
        // With a limit of 20, TransferAmount gives min(30, 20 - 0) = 20 for the empty slot, so 10
        // wood stay behind.
        Plugin.Instance.RegularStackLimit.Value = 20;
        var wood = Put(world.Inventory, "$item_wood", 30);
        world.Frame();
        Drop(Gui.m_playerGrid, 0, 0);
        Click(0);
        Assert.Equal(20, world.Pouch.GetItemAt(0, 0).m_stack);
        Assert.Equal(10, wood.m_stack);

        // Once a container is open, a stack taken from the pouch is refused by the container grid,
        // and dropping it outside puts it back in slot 0.
        Gui.m_containerGrid.m_inventory = new Inventory("Chest", null, 5, 2);
        Click(0);
        world.Frame();
        Drop(Gui.m_containerGrid, 0, 0);
        Assert.Contains("Move pouch items into your inventory first.", world.Log.ToString());
        Gui.OnDropOutside();
        Assert.Equal(20, world.Pouch.GetItemAt(0, 0).m_stack);

        Click(0);
        world.Frame();
        // Dropping on an empty inventory cell moves the whole 20 out, leaving the pouch slot
        // empty.
        Drop(Gui.m_playerGrid, 5, 2);
        Assert.Null(world.Pouch.GetItemAt(0, 0));
        Assert.Equal(20, world.Inventory.GetItemAt(5, 2).m_stack);
    }

    [Fact]
    public void PouchIsSavedWithTheCharacterAndLoadedAgain()
    {
        using var world = new World();
        Put(world.Pouch, "$item_wood", 30); Put(world.Pouch, "$item_stone", 12, x: 2);
        var saved = new ZPackage(); world.Player.Save(saved);
        // Clearing the list and loading from a base64 copy shows the items come from the save,
        // back at their own grid positions.
        world.Pouch.GetAllItems().Clear();
        world.Player.Load(new ZPackage(saved.GetBase64()));
        Assert.Equal(30, world.Pouch.GetItemAt(0, 0).m_stack);
        Assert.Equal(12, world.Pouch.GetItemAt(2, 0).m_stack);
    }

    [Fact]
    public void OlderSavesLoadAndBadDataLocksThePouchAndIsKept()
    {
        using var world = new World();
        // Builds only the inventory part of a save: a 28-by-1 inventory with wood at x = 1, saved
        // and base64-encoded.
        static string Payload(int stack)
        {
            var inventory = new Inventory("save", null, 28, 1); Put(inventory, "$item_wood", stack, x: 1);
            var package = new ZPackage(); inventory.Save(package); return package.GetBase64();
        }
        // Two older formats, one with a "v2" header of four numbers and one with no version; both
        // load unlocked, and both read back 25 even though the v2 payload holds a stack of 1.
        foreach (var data in new[] { "v2|0,25,0,0|" + Payload(1), "1,25:" + Payload(25) })
        {
            var player = new GameObject("Player").AddComponent<Player>(); player.m_customData[Key] = data;
            var state = Plugin.Instance.State(player);
            Assert.False(state.Locked);
            Assert.Equal(25, state.Inventory.GetItemAt(1, 0).m_stack);
        }
        // A "v3" header with only two numbers is rejected: the state is locked and an error is
        // logged.
        var broken = new GameObject("Player").AddComponent<Player>(); broken.m_customData[Key] = "v3|0,25|" + Payload(2);
        Assert.True(Plugin.Instance.State(broken).Locked);
        Assert.Contains("[Error", world.Log.ToString());
        // Saving a locked player leaves the unreadable text in custom data exactly as it was.
        broken.Save(new ZPackage());
        Assert.Equal("v3|0,25|" + Payload(2), broken.m_customData[Key]);
    }

    [Fact]
    public void PouchWeightCountsAtWeightPercent()
    {
        using var world = new World();
        Put(world.Inventory, "$item_stone", 10); Put(world.Pouch, "$item_wood", 20);
        // Before any change the pouch counts in full: 10 stone plus 20 wood gives 30.
        Assert.Equal(30f, world.Inventory.GetTotalWeight());
        Plugin.Instance.WeightPercent.Value = 50;
        // At 50 percent: 10 + 20 × 0.5 = 20; at 0 only the inventory's 10 is left.
        Assert.Equal(20f, world.Inventory.GetTotalWeight());
        Plugin.Instance.WeightPercent.Value = 0;
        Assert.Equal(10f, world.Inventory.GetTotalWeight());
    }

    [Fact]
    public void CostsSeeAndTakePouchItemsAfterTheInventorys()
    {
        using var world = new World();
        var own = Put(world.Inventory, "$item_wood", 5);
        Put(world.Pouch, "$item_wood", 20); var honey = Put(world.Pouch, "$item_honey", 3, x: 1, type: ItemType.Consumable);
        // Counts add the pouch to the inventory: 5 + 20 = 25 wood, and 25 + 3 honey = 28.
        Assert.Equal(25, world.Inventory.CountItems("$item_wood"));
        Assert.Equal(28, world.Inventory.CountItemsByName(new[] { "$item_wood", "$item_honey" }));
        Assert.True(world.Inventory.HaveItem("$item_honey"));
        Assert.True(world.Inventory.HaveItem(ItemType.Consumable));
        Assert.Same(honey, world.Inventory.GetItem("$item_honey"));
        // Removal empties the inventory first: the own 5 go, then 7 come from the pouch, leaving
        // 20 - 7 = 13.
        world.Inventory.RemoveItem("$item_wood", 12);
        Assert.False(world.Inventory.ContainsItem(own));
        Assert.Equal(13, world.Pouch.CountItems("$item_wood"));
    }

    [Fact]
    public void PouchGearAndAmmoAreEquippedUsedRepairedAndRestored()
    {
        using var world = new World();
        var sword = Put(world.Pouch, "$item_sword", type: ItemType.OneHandedWeapon, maxStack: 1);
        var arrows = Put(world.Pouch, "$item_arrow", 20, x: 1, type: ItemType.Ammo);
        var bow = Put(world.Inventory, "$item_bow", type: ItemType.Bow, maxStack: 1);
        arrows.m_shared.m_ammoType = bow.m_shared.m_ammoType = "arrow";
        world.Frame();
        // Right-clicking pouch slot 0 equips the sword from the pouch; ten seconds of use leave 90
        // durability.
        RightClick(0);
        world.Player.UpdateEquipment(10f);
        Assert.True(world.Player.IsItemEquiped(sword));
        Assert.Equal(90f, sword.m_durability);
        // The arrows share the bow's ammo type, so they are equipped and used from the pouch, 20
        // down to 19.
        Assert.True(Attack.EquipAmmoItem(world.Player, bow));
        Assert.True(Attack.UseAmmo(world.Player, bow, out _));
        Assert.Equal(19, arrows.m_stack);

        Gui.RepairOneItem();
        // A new PouchState for the same player sees the repaired sword, so repair reached the
        // pouch's own inventory.
        Assert.Equal(100f, new PouchState(world.Player).Inventory.GetItemAt(0, 0).m_durability);

        var saved = new ZPackage(); world.Player.Save(saved);
        var startup = new GameObject("FejdStartup").AddComponent<FejdStartup>();
        // The character preview built from the save shows the pouch sword in the one-handed slot.
        startup.SetupCharacterPreview(new ZPackage(saved.GetBase64()));
        Assert.Equal("$item_sword", startup.GetPreviewPlayer().m_equipment[ItemType.OneHandedWeapon].m_shared.m_name);
        world.Player.Load(new ZPackage(saved.GetBase64()));
        world.Frame();
        // After reloading and one frame, the item now in pouch slot 0 is equipped again.
        Assert.True(world.Player.IsItemEquiped(world.Pouch.GetItemAt(0, 0)));
    }

    [Fact]
    public void ConsumablesAreEatenFromThePouchAndRemovalsComeOutOfIt()
    {
        using var world = new World();
        var berries = Put(world.Pouch, "$item_raspberry", 10, type: ItemType.Consumable);
        world.Frame();
        RightClick(0);
        Assert.Equal(new[] { "$item_raspberry" }, world.Player.m_foods);
        // Eating one of ten berries is saved at once: the custom data now starts with a v3 header
        // whose first number is 9.
        Assert.StartsWith("v3|9,", world.Player.m_customData[Key]);
        // Each removal call works on the pouch item: 9 - 1 = 8, 8 - 3 = 5, then the rest.
        world.Inventory.RemoveOneItem(berries);
        Assert.Equal(8, berries.m_stack);
        world.Inventory.RemoveItem(berries, 3);
        Assert.Equal(5, berries.m_stack);
        world.Inventory.RemoveItem(berries);
        Assert.Empty(world.Pouch.GetAllItems());
    }

    [Fact]
    public void RestrictedPouchItemsBlockPortalsOnlyWhenSet()
    {
        using var world = new World();
        Put(world.Pouch, "$item_copperore", teleportable: false);
        // A non-teleportable item in the pouch does not block portals until
        // BlockPortalWithRestrictedItems is on, and the call with true passes even then.
        Assert.True(world.Inventory.IsTeleportable(false));
        Plugin.Instance.BlockPortalWithRestrictedItems.Value = true;
        Assert.False(world.Inventory.IsTeleportable(false));
        Assert.True(world.Inventory.IsTeleportable(true));
    }

    [Fact]
    public void ClientTakesTheServerSettingsAndItsChangesUntilDisconnect()
    {
        using var world = new World();
        var server = Plugin.Instance.Sync; var serverNet = ZNet.instance;
        // The client's own policy has 2 slots, so a value other than 2 can only have come from the
        // server.
        var client = new PouchConfigSync(() => new PouchPolicy(2, 100), System.Console.WriteLine);
        // Creating the client ZNet replaces ZNet.instance, so it is set back to the server.
        var clientNet = new GameObject("ClientZNet").AddComponent<ZNet>(); clientNet.m_isServer = false; ZNet.instance = serverNet;
        var toServer = new ZRpc(); var toClient = new ZRpc(toServer); var serverPeer = new ZNetPeer(toServer, true);
        // Swaps Plugin.Instance.Sync so that handlers run inside act see the client's sync object,
        // then restores the server's.
        void OnClient(System.Action act) { Plugin.Instance.Sync = client; act(); Plugin.Instance.Sync = server; }
        serverNet.OnNewConnection(new ZNetPeer(toClient, false));
        OnClient(() => clientNet.OnNewConnection(serverPeer));
        // Peer info from the client reaches the server before login completes, which is only
        // logged.
        toServer.Invoke("PeerInfo", new ZPackage());
        Assert.Contains("waiting for login", world.Log.ToString());
        OnClient(() => toClient.Invoke("PeerInfo", new ZPackage()));
        client.Tick(clientNet);
        // After the handshake and a tick the client holds the server's 4 slots and the server logs
        // the acknowledgement.
        Assert.Equal(4, client.Effective.Slots);
        Assert.Contains("Client acknowledged", world.Log.ToString());

        // A setting changed on the server reaches the client on the next frame.
        Plugin.Instance.SlotCount.Value = 12;
        world.Frame();
        Assert.Equal(12, client.Effective.Slots);

        // One packet holds a single number and the other six numbers ending in 7; each is logged
        // with its reason and leaves the client at 12 slots.
        var wrongSize = new ZPackage(); wrongSize.Write(3);
        var badFlag = new ZPackage(); foreach (var value in new[] { 3, 4, 100, 99999, 1, 7 }) badFlag.Write(value);
        toClient.Invoke("local.valheim.safepouch.Config.v1", wrongSize);
        toClient.Invoke("local.valheim.safepouch.Config.v1", badFlag);
        Assert.Contains("Ignored invalid server pouch settings: Unsupported pouch config packet.", world.Log.ToString());
        Assert.Contains("Ignored invalid server pouch settings: Invalid portal restriction flag.", world.Log.ToString());
        Assert.Equal(12, client.Effective.Slots);

        OnClient(() => clientNet.Disconnect(serverPeer));
        // Disconnecting drops the server settings and the client falls back to its own 2 slots.
        Assert.Equal(2, client.Effective.Slots);
    }

    [Fact]
    public void ChangedSettingsReachThePouch()
    {
        using var world = new World();
        // New setting values are read by the existing pouch state without a new World.
        Plugin.Instance.SlotCount.Value = 6;
        Plugin.Instance.RegularStackLimit.Value = 40;
        Plugin.Instance.PortalRestrictedStackLimit.Value = 3;
        Assert.Equal((6, 40, 3), (world.State.ConfiguredSlots, world.State.RegularStackLimit, world.State.PortalRestrictedStackLimit));
    }
}
