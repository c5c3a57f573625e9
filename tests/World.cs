/*
 * Sets up the host of a single-player game for one test and tears it down again. Tests run one at
 * a time because they share static state: Console output, Player.m_localPlayer,
 * InventoryGui.instance and Plugin.Instance. The ZNet, the player and the inventory GUI are
 * created before Plugin is added, so the plug-in finds them when it starts. Frame and the click
 * helpers then drive the GUI, and Dispose destroys the host.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SafePouch.Tests;

// The host's part of a single-player game, as the start does it: the stand-in world, with the plug-in loaded through BepInEx.
internal sealed class World : IDisposable
{
    /// <summary>
    /// Console output, and with it the plug-in's log lines, is written here so tests can search it.
    /// </summary>
    internal readonly StringWriter Log = new();
    internal readonly Player Player;
    internal readonly GameObject Host = new("BepInEx_Manager");

    internal World()
    {
        // Removing the folder makes the plug-in write a fresh config file.
        if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
        Console.SetOut(Log);
        new GameObject("ZNet").AddComponent<ZNet>();
        Player = Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        // Added last, after the objects the plug-in looks up at start.
        Host.AddComponent<Plugin>();
    }

    internal static InventoryGui Gui => InventoryGui.instance;
    internal PouchState State => Plugin.Instance.State(Player);
    internal Inventory Pouch => State.Inventory;
    internal Inventory Inventory => Player.GetInventory();

    internal void Frame()
    {
        // One frame: the GUI updates first, then the plug-in host's Update and LateUpdate.
        Gui.gameObject.SendMessage("Update"); Host.SendMessage("Update"); Host.SendMessage("LateUpdate");
    }

    internal static UIInputHandler Slot(int i) => Gui.m_player.GetChild(0).GetChild(i).gameObject.GetComponent<UIInputHandler>();
    internal static void Click(int i) => Slot(i).m_onLeftClick(Slot(i));
    internal static void RightClick(int i) => Slot(i).m_onRightClick(Slot(i));
    /// <summary>
    /// Selects the cell at (x, y) as a left click would: it picks up the item there, or places the
    /// held item on an empty cell.
    /// </summary>
    internal static void Drop(InventoryGrid grid, int x, int y) => Gui.OnSelectedItem(grid, grid.GetInventory().GetItemAt(x, y), new Vector2i(x, y), InventoryGrid.Modifier.Select);

    /// <summary>
    /// Adds the item straight to the list, so no stacking or pouch rule is applied; only
    /// single-stack items use durability.
    /// </summary>
    internal static ItemDrop.ItemData Put(Inventory inventory, string name, int stack = 1, int x = 0,
        ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material, int maxStack = 50, bool teleportable = true)
    {
        var item = new ItemDrop.ItemData
        {
            m_shared = new() { m_name = name, m_itemType = type, m_maxStackSize = maxStack, m_teleportable = teleportable, m_useDurability = maxStack == 1 },
            m_stack = stack, m_gridPos = new Vector2i(x, 0),
        };
        inventory.GetAllItems().Add(item);
        return item;
    }

    public void Dispose()
    {
        // Destroying the host ends the plug-in, and clearing the local player keeps the next test
        // from seeing this one's.
        UnityEngine.Object.Destroy(Host);
        Player.m_localPlayer = null;
    }
}
