// The start: does the host's part of a single-player game, as Valheim and BepInEx would, and prints the inventory screen.
using System;
using SafePouch;
using UnityEngine;
using UnityEngine.UI;

// In the stub engine, AddComponent runs Awake at once, so ZNet.instance is set from here on.
new GameObject("ZNet").AddComponent<ZNet>();
// The local player must exist before the first frame, because InventoryGui.Update returns early
// while it is null.
var player = Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
// GetAllItems returns the live list, so items added to it skip MoveItemToThis and raise no change
// callback.
var inventory = player.GetInventory().GetAllItems();
// The wood is 30 of a 50 stack at grid (0, 0), and the sword and the raspberries take x 1 and x 2.
var wood = Item("$item_wood", ItemDrop.ItemData.ItemType.Material, 50, 30, 0);
var sword = Item("$item_sword_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 1, 1);
inventory.Add(wood); inventory.Add(sword); inventory.Add(Item("$item_raspberries", ItemDrop.ItemData.ItemType.Consumable, 50, 10, 2));
var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
var bepInEx = new GameObject("BepInEx_Manager");
bepInEx.AddComponent<Plugin>();
// The GUI's Update assigns the player grid's inventory, which Click reads through GetInventory, so
// this frame must come before any click.
Frame();

// The player drags the wood and the sword onto the first two pouch slots and right-clicks the sword to equip it.
Click(0, wood); Click(1, sword);
Slot(1).m_onRightClick(Slot(1));
Frame();
player.Save(new ZPackage());
// The indexer throws KeyNotFoundException if nothing was stored under this key.
Console.WriteLine($"Saved pouch: {player.m_customData["local.valheim.safepouch.inventory.v1"]}");
Print(gui.m_player, "");

void Frame() { gui.gameObject.SendMessage("Update"); bepInEx.SendMessage("Update"); bepInEx.SendMessage("LateUpdate"); }
UIInputHandler Slot(int i) => gui.m_player.GetChild(0).GetChild(i).gameObject.GetComponent<UIInputHandler>();
// Selecting with nothing dragged picks up the whole stack as the drag, and the left click on the
// pouch slot then hands that drag to the pouch.
void Click(int slot, ItemDrop.ItemData item)
{
    gui.OnSelectedItem(gui.m_playerGrid, item, item.m_gridPos, InventoryGrid.Modifier.Select);
    Slot(slot).m_onLeftClick(Slot(slot));
}
void Print(Transform t, string indent)
{
    var text = t.gameObject.GetComponent<Text>();
    var image = t.gameObject.GetComponent<Image>();
    Console.WriteLine($"{indent}{t.name} {(t as RectTransform)?.anchoredPosition}{(text is null ? "" : $" text \"{text.text}\"")}{(image is { enabled: true, sprite: not null } ? $" icon {image.sprite.name}" : "")}{(t.name == "Equipped" && image.enabled ? " equipped" : "")}");
    for (int i = 0; i < t.childCount; ++i) Print(t.GetChild(i), indent + "  ");
}
static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type, int maxStack, int stack, int x) => new()
{
    m_shared = new() { m_name = name, m_itemType = type, m_maxStackSize = maxStack, m_icon = new Sprite { name = name.Replace("$item_", "") } },
    m_stack = stack, m_gridPos = new Vector2i(x, 0),
};
