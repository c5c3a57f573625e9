/*
 * Lets equipped items that sit in the pouch count as carried gear. Transpilers replace Inventory
 * calls inside the game's equip, equipment-update, adrenaline and ammo methods with static helpers
 * that also look in the matching pouch. For maps an inventory to a pouch state: the
 * character-preview inventory while the preview patch runs, otherwise the local player's
 * inventory. It returns null for a Locked state.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace SafePouch {
internal static class PouchEquipment {
 static Inventory _previewInventory;static PouchState _previewState;
 static PouchState For(Inventory inventory){
  if(inventory==_previewInventory)return _previewState==null||_previewState.Locked?null:_previewState;
  var player=Player.m_localPlayer;if(!player||inventory!=player.GetInventory())return null;
  var state=Plugin.Current;return state==null||state.Locked?null:state;
 }
 /// <summary>
 /// Replaces Inventory.ContainsItem in Humanoid.EquipItem. An item outside the inventory still
 /// counts if CanSelectEquipment allows it and it is in the matching pouch.
 /// </summary>
 static bool OwnsEquipment(Inventory inventory,ItemDrop.ItemData item){
  if(inventory.ContainsItem(item))return true;
  if(!PouchState.CanSelectEquipment(item))return false;
  var state=For(inventory);
  return state!=null&&state.Inventory.ContainsItem(item);
 }
 /// <summary>
 /// Copies the inventory's items and appends pouch items that are equipped and pass CanEquip, so
 /// the patched methods also iterate pouch gear.
 /// </summary>
 static List<ItemDrop.ItemData> EquipmentItems(Inventory inventory){
  var items=new List<ItemDrop.ItemData>(inventory.GetAllItems());var state=For(inventory);
  if(state!=null)items.AddRange(state.Inventory.GetAllItems().FindAll(i=>i.m_equipped&&PouchState.CanEquip(i)));
  return items;
 }
 [HarmonyPatch(typeof(FejdStartup),"SetupCharacterPreview")]static class PreviewEquipmentPatch{
  static void Postfix(FejdStartup __instance){
   var player=__instance.GetPreviewPlayer();if(!player)return;
   // The preview fields are set only while RestoreEquipment runs and are restored in finally, so
   // later lookups on other inventories fall back to the local-player path.
   var previousInventory=_previewInventory;var previousState=_previewState;
   try{_previewInventory=player.GetInventory();_previewState=new PouchState(player,Plugin.Instance.SlotCount.Value,99999,1);_previewState.RestoreEquipment();}
   catch(Exception error){Plugin.Instance.Report(error);}
   finally{_previewInventory=previousInventory;_previewState=previousState;}
  }}
 [HarmonyPatch(typeof(Humanoid),"EquipItem")]static class EquipOwnershipPatch{
  static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions){
   var original=AccessTools.Method(typeof(Inventory),"ContainsItem");
   foreach(var instruction in instructions){
    // Each helper takes the inventory as its first parameter, so swapping the instance call for a
    // static call leaves the IL stack unchanged.
    if(instruction.Calls(original)){
     instruction.opcode=OpCodes.Call;
     instruction.operand=AccessTools.Method(typeof(PouchEquipment),"OwnsEquipment");
    }
    yield return instruction;
   }
  }}
 [HarmonyPatch]static class EquipmentEffectsPatch{
  static IEnumerable<System.Reflection.MethodBase> TargetMethods(){
   yield return AccessTools.Method(typeof(Humanoid),"UpdateEquipment");
   yield return AccessTools.Method(typeof(Player),"AddAdrenaline");
  }
  static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions){
   var original=AccessTools.Method(typeof(Inventory),"GetAllItems");
   foreach(var instruction in instructions){
    if(instruction.Calls(original)){
     instruction.opcode=OpCodes.Call;
     instruction.operand=AccessTools.Method(typeof(PouchEquipment),"EquipmentItems");
    }
    yield return instruction;
   }
  }}
 [HarmonyPatch]static class AttackAmmoOwnershipPatch{
  static IEnumerable<System.Reflection.MethodBase> TargetMethods(){
   // The same call swap is applied to these Attack ammo methods, redirecting ContainsItem to
   // PouchInventory.ContainsForUse.
   foreach(var name in new[]{"FindAmmo","EquipAmmoItem","HaveAmmo","UseAmmo"})
    yield return AccessTools.Method(typeof(Attack),name);
  }
  static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions){
   var original=AccessTools.Method(typeof(Inventory),"ContainsItem");
   foreach(var instruction in instructions){
    if(instruction.Calls(original)){
     instruction.opcode=OpCodes.Call;
     instruction.operand=AccessTools.Method(typeof(PouchInventory),"ContainsForUse");
    }
    yield return instruction;
   }
  }}
}}
