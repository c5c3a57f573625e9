/*
 * Builds a grid of pouch slots under the inventory screen's player panel and turns clicks on them
 * into calls on a PouchState. The constructor lays out every element once. Refresh stores the
 * state and repaints each slot from row 0 of that state's inventory. Refresh must run before any
 * click, because both click handlers read the stored state. A left click either starts dragging a
 * pouch stack or drops the GUI's current drag into the slot, and a right click consumes, toggles
 * equipment or withdraws. Destroy and Alive let the owner remove the panel and notice when it is
 * gone.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SafePouch;

// Pouch panel below the inventory's player panel: slot i shows pouch position (i, 0), seven slots a row.
internal sealed class PouchUi
{
    private const float Space = 70f, Size = 64f;
    private static readonly Color Usable = new(0f, 0f, 0f, 0.6f), WithdrawalOnly = new(0.5f, 0.1f, 0.1f, 0.6f);
    private readonly InventoryGui _gui;
    private readonly GameObject _root;
    private readonly Image[] _backgrounds, _icons, _equipped;
    private readonly Text[] _amounts;
    private PouchState _state;
    internal int SlotCount { get; }
    internal bool Alive => _root;

    internal PouchUi(InventoryGui gui, int slotCount)
    {
        _gui = gui; SlotCount = slotCount;
        _backgrounds = new Image[slotCount]; _icons = new Image[slotCount]; _equipped = new Image[slotCount]; _amounts = new Text[slotCount];
        var panel = gui.m_player;
        // The root sits below the panel by the panel's height plus the gap and the offset. For
        // example, 9 slots give a width of 70 * 7 = 490 and a height of 70 * ((9 + 6) / 7) = 140,
        // which is two rows.
        var root = Element("SafePouch", panel, 0f, -(panel.sizeDelta.y + Plugin.Instance.PouchGap.Value + Plugin.Instance.VerticalOffset.Value),
            Space * System.Math.Min(7, slotCount), Space * ((slotCount + 6) / 7));
        _root = root.gameObject;
        for (int i = 0; i < slotCount; ++i)
        {
            // Slot 8 lands at x = 8 % 7 * 70 = 70 and y = -(8 / 7) * 70 = -70, the second spot of
            // the second row.
            var slot = Element("Slot" + i, root, i % 7 * Space, -(i / 7) * Space, Size, Size);
            _backgrounds[i] = slot.gameObject.AddComponent<Image>();
            _icons[i] = Element("Icon", slot, 0f, 0f, Size, Size).gameObject.AddComponent<Image>();
            _amounts[i] = Element("Amount", slot, 0f, -Size / 2, Size, Size / 2).gameObject.AddComponent<Text>();
            _equipped[i] = Element("Equipped", slot, 0f, 0f, Size / 4, Size / 4).gameObject.AddComponent<Image>();
            // index copies i so that each handler keeps its own slot number instead of the loop's
            // final value.
            int index = i; var input = slot.gameObject.AddComponent<UIInputHandler>();
            input.m_onLeftClick = _ => LeftClick(index);
            input.m_onRightClick = _ => RightClick(index);
        }
    }

    private static RectTransform Element(string name, Transform parent, float x, float y, float width, float height)
    {
        var element = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        element.SetParent(parent, false);
        element.anchoredPosition = new Vector2(x, y); element.sizeDelta = new Vector2(width, height);
        return element;
    }

    internal void Destroy() => Object.Destroy(_root);

    internal void Refresh(PouchState state)
    {
        _state = state;
        for (int i = 0; i < SlotCount; ++i)
        {
            var item = state.Inventory.GetItemAt(i, 0);
            // Slots at or past ConfiguredSlots are tinted red as withdrawal-only.
            _backgrounds[i].color = i < state.ConfiguredSlots ? Usable : WithdrawalOnly;
            _icons[i].sprite = item?.GetIcon(); _icons[i].enabled = item is not null;
            _amounts[i].text = item is not null && item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
            _equipped[i].enabled = item is not null && item.m_equipped;
        }
    }

    private void LeftClick(int slot)
    {
        var dragged = Drag.Item(_gui); var from = Drag.Inventory(_gui);
        // With nothing dragged, clicking a filled slot starts dragging that slot's whole stack out
        // of the pouch.
        if (dragged is null)
        {
            var item = _state.Inventory.GetItemAt(slot, 0);
            if (item is not null) Drag.Set(_gui, item, _state.Inventory, item.m_stack);
            return;
        }
        // A drag from any other inventory, such as a container, is left as it was and nothing
        // moves.
        if (from != Player.m_localPlayer.GetInventory() && from != _state.Inventory) return;
        _state.Transfer(from, _state.Inventory, dragged, Drag.Amount(_gui), slot, 0);
        Drag.Clear(_gui);
    }

    private void RightClick(int slot)
    {
        var item = _state.Inventory.GetItemAt(slot, 0);
        if (item is null) return;
        // Consumables are checked first, so a consumable is never toggled or withdrawn here.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) _state.UseConsumable(item);
        else if (PouchState.CanSelectEquipment(item)) _state.ToggleEquipment(item);
        else _state.Withdraw(item);
    }
}
