using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SafePouch;

// Saves the local pouch after a vanilla repair.
[HarmonyPatch(typeof(InventoryGui), "RepairOneItem")]
internal static class PouchRepair
{
    internal static void Postfix()
    {
        // A repair may change pouch items, so the pouch is saved again. Nothing happens when no
        // pouch is loaded.
        Plugin.Current?.Store();
    }
}
