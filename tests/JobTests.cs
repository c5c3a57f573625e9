using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static SafePouch.Tests.World;

namespace SafePouch.Tests;

public class JobTests
{
    [Fact]
    public void J1_LoadBindsTheSettingsAndAppliesEveryPatch()
    {
        using var world = new World();
        var config = File.ReadAllText(Plugin.Instance.Config.ConfigFilePath);
        foreach (var key in new[] { "SlotCount", "WeightPercent", "RegularStackLimit", "PortalRestrictedStackLimit", "BlockPortalWithRestrictedItems", "Gap", "VerticalOffset" })
            Assert.Contains(key + " = ", config);
        Assert.Contains("Safe Pouch 0.7.2 loaded", world.Log.ToString());
        Assert.Contains("Pouch config: " + Plugin.Instance.Config.ConfigFilePath, world.Log.ToString());
        Assert.Equal(31, new Harmony(Plugin.Id).GetPatchedMethods().Count());
    }

    [Fact]
    public void J2_PanelHoldsTheSlotsInRowsOfSevenBelowThePlayerPanel()
    {
        using var world = new World();
        Plugin.Instance.SlotCount.Value = 9;
        Put(world.Pouch, "$item_wood", 30, x: 1);
        world.Frame();
        var panel = Gui.m_player; var root = (RectTransform)panel.GetChild(0);
        Assert.Equal(9, root.childCount);
        Assert.Equal(-(panel.sizeDelta.y + 8f), root.anchoredPosition.y);
        var eighth = (RectTransform)root.GetChild(8);
        Assert.Equal((70f, -70f), (eighth.anchoredPosition.x, eighth.anchoredPosition.y));
        Assert.Equal("30", root.GetChild(1).GetChild(1).gameObject.GetComponent<Text>().text);
        Assert.Equal("", root.GetChild(0).GetChild(1).gameObject.GetComponent<Text>().text);

        Plugin.Instance.SlotCount.Value = 3;
        world.Frame();
        Assert.Equal(1, panel.childCount);
        Assert.Equal(3, panel.GetChild(0).childCount);

        Object.Destroy(Gui.gameObject);
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        world.Frame();
        Assert.Equal(3, Gui.m_player.GetChild(0).childCount);
    }

    [Fact]
    public void J3_ClicksMoveItemsInAndOutOfThePouchButNotIntoAContainer()
    {
        using var world = new World();
        Plugin.Instance.RegularStackLimit.Value = 20;
        var wood = Put(world.Inventory, "$item_wood", 30);
        world.Frame();
        Drop(Gui.m_playerGrid, 0, 0);
        Click(0);
        Assert.Equal(20, world.Pouch.GetItemAt(0, 0).m_stack);
        Assert.Equal(10, wood.m_stack);

        Gui.m_containerGrid.m_inventory = new Inventory("Chest", null, 5, 2);
        Click(0);
        world.Frame();
        Drop(Gui.m_containerGrid, 0, 0);
        Assert.Contains("Move pouch items into your inventory first.", world.Log.ToString());
        Gui.OnDropOutside();
        Assert.Equal(20, world.Pouch.GetItemAt(0, 0).m_stack);

        Click(0);
        world.Frame();
        Drop(Gui.m_playerGrid, 5, 2);
        Assert.Null(world.Pouch.GetItemAt(0, 0));
        Assert.Equal(20, world.Inventory.GetItemAt(5, 2).m_stack);
    }
}
