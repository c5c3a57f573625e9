/*
 * Runs a per-player item pouch for the game. Awake binds the pouch and interface settings, routes
 * their change events to PouchConfigSync, and applies every Harmony patch in the assembly. Each
 * PouchState is cached per Player in a weak table, and every State call refreshes it from the
 * effective policy: the server copy when one is held, otherwise the local config. Patches on load,
 * save, weight and the inventory GUI send pouch data through that cache. Each frame, LateUpdate
 * restores equipment and then rebuilds or refreshes the pouch UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SafePouch {
[BepInPlugin(Id, "Safe Pouch", "0.7.2")]
public sealed class Plugin : BaseUnityPlugin {
 public const string Id="local.valheim.safepouch";
 /// <summary>
 /// _states keys on Player without keeping it alive, so a destroyed player's pouch state can be
 /// collected; LoadPatch also removes entries explicitly.
 /// </summary>
 internal static Plugin Instance;readonly ConditionalWeakTable<Player,PouchState> _states=new();
 /// <summary>
 /// _uiFailed latches after the first UI exception and stops LateUpdate's work for the rest of the
 /// session.
 /// </summary>
 Harmony _harmony;PouchUi _ui;bool _uiFailed;
 internal ConfigEntry<float> PouchGap,VerticalOffset;
 internal ConfigEntry<int> WeightPercent,SlotCount,RegularStackLimit,PortalRestrictedStackLimit;
 internal ConfigEntry<bool> BlockPortalWithRestrictedItems;
 internal PouchConfigSync Sync;
 internal int EffectiveSlotCount=>Sync.Effective.Slots;
 internal int EffectiveWeightPercent=>Sync.Effective.WeightPercent;
 /// <summary>
 /// Null when there is no local player; otherwise it goes through State, so the returned state
 /// already carries the current policy.
 /// </summary>
 internal static PouchState Current=>Player.m_localPlayer? Instance.State(Player.m_localPlayer):null;
 void Awake(){Instance=this;
  SlotCount=Config.Bind("Pouch","SlotCount",4,new ConfigDescription("Number of pouch slots (1-28), wrapping after seven per row. Servers with this mod override this setting while connected. Occupied slots beyond a reduced count remain withdrawal-only until emptied.",new AcceptableValueRange<int>(1,28)));
  WeightPercent=Config.Bind("Pouch","WeightPercent",100,new ConfigDescription("Percentage of normal item weight counted while inside the pouch: 0 = weightless, 50 = half weight, 100 = normal weight. Servers with this mod override this setting while connected. Withdrawn items always use normal weight.",new AcceptableValueRange<int>(0,100)));
  RegularStackLimit=Config.Bind("Pouch","RegularStackLimit",99999,new ConfigDescription("Maximum items per pouch slot for teleportable items that normally stack (1-99999). Non-stackable gear stays one per slot. Servers override this setting while connected. Existing larger stacks are preserved for withdrawal.",new AcceptableValueRange<int>(1,99999)));
  PortalRestrictedStackLimit=Config.Bind("Pouch","PortalRestrictedStackLimit",1,new ConfigDescription("Maximum items per pouch slot for portal-restricted items that normally stack (1-99999). Non-stackable gear stays one per slot. Servers override this setting while connected. Existing larger stacks are preserved for withdrawal.",new AcceptableValueRange<int>(1,99999)));
  BlockPortalWithRestrictedItems=Config.Bind("Pouch","BlockPortalWithRestrictedItems",false,"Apply normal portal restrictions to pouch contents. False lets pouch items pass through portals; true blocks ordinary portals when restricted items are in the pouch. Portals and world settings that allow all items still work. Servers override this setting while connected.");
  PouchGap=Config.Bind("Interface","Gap",8f,new ConfigDescription("Space below the visible inventory panel in UI units.",new AcceptableValueRange<float>(0,200)));
  VerticalOffset=Config.Bind("Interface","VerticalOffset",0f,new ConfigDescription("Additional pouch offset in UI units. Positive moves down; negative moves up.",new AcceptableValueRange<float>(-500,500)));

  // The local policy is rebuilt from the five config values every time it is read, so edits are
  // seen without any caching; the second delegate sends sync messages to the plugin log.
  Sync=new PouchConfigSync(
   ()=>new PouchPolicy(SlotCount.Value,WeightPercent.Value,RegularStackLimit.Value,PortalRestrictedStackLimit.Value,BlockPortalWithRestrictedItems.Value),
   message=>Logger.LogInfo(message));
  // A change to any of these five settings only sets a pending flag; the resend to clients happens
  // in the next Update via Sync.Tick.
  SlotCount.SettingChanged+=OnPouchSettingsChanged;
  WeightPercent.SettingChanged+=OnPouchSettingsChanged;
  RegularStackLimit.SettingChanged+=OnPouchSettingsChanged;
  PortalRestrictedStackLimit.SettingChanged+=OnPouchSettingsChanged;
  BlockPortalWithRestrictedItems.SettingChanged+=OnPouchSettingsChanged;

  _harmony=new Harmony(Id);_harmony.PatchAll();
  Logger.LogInfo("Safe Pouch 0.7.2 loaded: personal pouch with optional server-authoritative settings.");
  Logger.LogInfo($"Pouch config: {Config.ConfigFilePath} ({SlotCount.Value} slots, {WeightPercent.Value}% weight, regular stack limit {RegularStackLimit.Value}, portal-restricted stack limit {PortalRestrictedStackLimit.Value}, block portals with restricted items {BlockPortalWithRestrictedItems.Value}).");}
 /// <summary>
 /// Creates the state on first use with the current policy, then reapplies slot count and stack
 /// limits on every call. A policy change, such as slots going from 4 to 8, therefore reaches an
 /// existing state the next time anyone asks for it.
 /// </summary>
 internal PouchState State(Player player){
  PouchPolicy policy=Sync.Effective;
  var s=_states.GetValue(player,p=>new PouchState(p,policy.Slots,policy.RegularStackLimit,policy.PortalRestrictedStackLimit));
  s.SetSlotCount(policy.Slots);
  s.SetStackLimits(policy.RegularStackLimit,policy.PortalRestrictedStackLimit);
  return s;}
 void OnPouchSettingsChanged(object sender,EventArgs args)=>Sync.SettingsChanged();
 void Update()=>Sync.Tick(ZNet.instance);
 /// <summary>
 /// Dropping the cache after Load forces the next State call to build a fresh PouchState from the
 /// just-loaded player.
 /// </summary>
 [HarmonyPatch(typeof(Player),"Load")]static class LoadPatch{static void Postfix(Player __instance)=>Instance._states.Remove(__instance);}
 /// <summary>
 /// TryGetValue stores only a state that already exists, without creating one just to save it.
 /// </summary>
 [HarmonyPatch(typeof(Player),"Save")]static class SavePatch{static void Prefix(Player __instance){if(Instance._states.TryGetValue(__instance,out var s))s.Store();}}
 /// <summary>
 /// Only the local player's own inventory gets the extra weight. Example: pouch items weighing 30
 /// in total at 50 percent add 30 * 0.5 = 15; at 0 percent they add nothing.
 /// </summary>
 [HarmonyPatch(typeof(Inventory),"GetTotalWeight")]static class WeightPatch{static void Postfix(Inventory __instance,ref float __result){var p=Player.m_localPlayer;if(p && __instance==p.GetInventory())__result+=Instance.State(p).Inventory.GetAllItems().Sum(i=>i.GetWeight(-1))*(Instance.EffectiveWeightPercent/100f);}}
 /// <summary>
 /// Handles a click on a grid while the drag came from the pouch. Any target other than the
 /// player's inventory is refused with a message; otherwise the dragged amount moves to the clicked
 /// cell. Returning false skips the game's handler, and the drag is cleared either way.
 /// </summary>
 [HarmonyPatch(typeof(InventoryGui),"OnSelectedItem")]static class SelectedPatch{static bool Prefix(InventoryGui __instance,InventoryGrid grid,Vector2i pos){
  var s=Current;if(s==null||Drag.Inventory(__instance)!=s.Inventory)return true;var target=grid.GetInventory();
  if(target!=Player.m_localPlayer.GetInventory()){Player.m_localPlayer.Message(MessageHud.MessageType.Center,"Move pouch items into your inventory first.");return false;}
  var item=Drag.Item(__instance);if(item!=null)s.Transfer(s.Inventory,target,item,Drag.Amount(__instance),pos.x,pos.y);
  Drag.Clear(__instance);return false;}}
 [HarmonyPatch(typeof(InventoryGui),"UpdateContainer")]static class ContainerUpdatePatch{
  /// <summary>
  /// While the drag comes from the pouch, the drag inventory is hidden from UpdateContainer and
  /// kept in __state.
  /// </summary>
  static void Prefix(ref Inventory ___m_dragInventory,out Inventory __state){__state=null;var s=Current;if(s!=null&&___m_dragInventory==s.Inventory){__state=___m_dragInventory;___m_dragInventory=null;}}
  /// <summary>
  /// The stashed inventory is put back only if an item is still being dragged and nothing else has
  /// set a drag inventory in the meantime.
  /// </summary>
  static void Postfix(ref Inventory ___m_dragInventory,ItemDrop.ItemData ___m_dragItem,Inventory __state){if(__state!=null&&___m_dragItem!=null&&___m_dragInventory==null)___m_dragInventory=__state;}}
 [HarmonyPatch(typeof(InventoryGui),"OnDropOutside")]static class OutsidePatch{
  /// <summary>
  /// Harmony skips this patch when OnDropOutside does not exist.
  /// </summary>
  static bool Prepare()=>AccessTools.Method(typeof(InventoryGui),"OnDropOutside")!=null;
  /// <summary>
  /// A pouch item dropped outside the panel only cancels the drag, and the game's handler does not
  /// run.
  /// </summary>
  static bool Prefix(InventoryGui __instance){var s=Current;if(s==null||Drag.Inventory(__instance)!=s.Inventory)return true;Drag.Clear(__instance);return false;}}
 void LateUpdate(){
  if(_uiFailed||!Player.m_localPlayer||!InventoryGui.instance)return;
  // Any exception from the state or the UI sets _uiFailed and tears the UI down; pouch contents
  // are not touched.
  try{var s=State(Player.m_localPlayer);s.RestoreEquipment();
   // The UI is rebuilt when it is missing, no longer alive, or built for a different VisibleSlots
   // count; otherwise the existing UI is only refreshed.
   if(_ui==null||!_ui.Alive||_ui.SlotCount!=s.VisibleSlots){_ui?.Destroy();_ui=new PouchUi(InventoryGui.instance,s.VisibleSlots);}_ui.Refresh(s);}
  catch(Exception e){_uiFailed=true;_ui?.Destroy();Report(e);Logger.LogError("Pouch UI disabled for this session. Saved contents are retained.");}}
 internal void Report(Exception error)=>Logger.LogError(error);
 /// <summary>
 /// Calls the non-public Inventory.Changed through reflection with both flags false.
 /// </summary>
 internal static void InventoryChanged(Inventory inventory)=>AccessTools.Method(typeof(Inventory),"Changed").Invoke(inventory,new object[]{false,false});
 /// <summary>
 /// Unsubscribes the five handlers added in Awake, resets sync state, and removes only the patches
 /// registered under this plugin's Id.
 /// </summary>
 void OnDestroy(){SlotCount.SettingChanged-=OnPouchSettingsChanged;WeightPercent.SettingChanged-=OnPouchSettingsChanged;RegularStackLimit.SettingChanged-=OnPouchSettingsChanged;PortalRestrictedStackLimit.SettingChanged-=OnPouchSettingsChanged;BlockPortalWithRestrictedItems.SettingChanged-=OnPouchSettingsChanged;Sync?.Reset();_ui?.Destroy();_harmony?.UnpatchAll(Id);}}
/// <summary>
/// Reads and writes InventoryGui's private drag fields by name; Clear resets the drag through
/// SetupDragItem with no item, no inventory and an amount of 1.
/// </summary>
static class Drag{
 internal static ItemDrop.ItemData Item(InventoryGui gui)=>Traverse.Create(gui).Field("m_dragItem").GetValue<ItemDrop.ItemData>();
 internal static Inventory Inventory(InventoryGui gui)=>Traverse.Create(gui).Field("m_dragInventory").GetValue<Inventory>();
 internal static int Amount(InventoryGui gui)=>Traverse.Create(gui).Field("m_dragAmount").GetValue<int>();
 internal static void Set(InventoryGui gui,ItemDrop.ItemData item,Inventory inventory,int amount)=>AccessTools.Method(typeof(InventoryGui),"SetupDragItem").Invoke(gui,new object[]{item,inventory,amount});
 internal static void Clear(InventoryGui gui)=>Set(gui,null,null,1);
}}
