// Stand-in for the game Valheim (its classes in the global namespace): only the members Safe Pouch and its start call, with the
// parameter names its patches bind to, each doing plain work on its own data. No world, renderer or network socket runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public struct Vector2i {
 public int x,y;
 public Vector2i(int x,int y){this.x=x;this.y=y;}
}
public static class Game {public static int m_worldLevel;}
public class MessageHud {public enum MessageType{Center}}
public class ItemDrop {
 public class ItemData {
  public enum ItemType{None,Material,Consumable,OneHandedWeapon,TwoHandedWeapon,Bow,Shield,Helmet,Chest,Legs,Shoulder,Utility,Tool,Torch,Trinket,Ammo,AmmoNonEquipable}
  public class SharedData {
   public string m_name="",m_ammoType="";public ItemType m_itemType=ItemType.Material;public int m_maxStackSize=1;public bool m_teleportable=true,m_useDurability;
   public float m_weight=1,m_maxDurability=100;public Sprite m_icon;
  }
  public SharedData m_shared=new();public int m_stack=1,m_quality=1,m_worldLevel;public bool m_equipped;public Vector2i m_gridPos;public float m_durability=100;
  public ItemData Clone()=>(ItemData)MemberwiseClone();
  public bool IsSameType(ItemData other)=>other!=null&&m_shared.m_name==other.m_shared.m_name&&m_quality==other.m_quality&&m_worldLevel==other.m_worldLevel;
  public bool IsEquipable()=>m_shared.m_itemType is not (ItemType.None or ItemType.Material or ItemType.Consumable or ItemType.AmmoNonEquipable);
  public float GetWeight(int stackOverride=-1)=>m_shared.m_weight*(stackOverride<0?m_stack:stackOverride);
  public float GetMaxDurability()=>m_shared.m_maxDurability;
  public Sprite GetIcon()=>m_shared.m_icon;
 }
}
public class Inventory {
 readonly int m_width,m_height;readonly List<ItemDrop.ItemData> m_inventory=new();
 public Action m_onChanged;
 public Inventory(string name,Sprite bkg,int w,int h){m_width=w;m_height=h;}
 public List<ItemDrop.ItemData> GetAllItems()=>m_inventory;
 public int GetWidth()=>m_width;
 public int GetHeight()=>m_height;
 public ItemDrop.ItemData GetItemAt(int x,int y)=>m_inventory.Find(i=>i.m_gridPos.x==x&&i.m_gridPos.y==y);
 public bool ContainsItem(ItemDrop.ItemData item)=>m_inventory.Contains(item);
 public void GetWornItems(List<ItemDrop.ItemData> worn)=>worn.AddRange(m_inventory.Where(i=>i.m_shared.m_useDurability&&i.m_durability<i.GetMaxDurability()));
 static bool Matches(ItemDrop.ItemData i,string name,int quality,bool matchWorldLevel)=>i.m_shared.m_name==name&&(quality<0||i.m_quality==quality)&&(!matchWorldLevel||i.m_worldLevel>=Game.m_worldLevel);
 public int CountItems(string name,int quality=-1,bool matchWorldLevel=true)=>m_inventory.Where(i=>Matches(i,name,quality,matchWorldLevel)).Sum(i=>i.m_stack);
 public int CountItemsByName(string[] names,int quality=-1,bool matchWorldLevel=true,bool stacksOnly=false)=>m_inventory.Where(i=>names.Any(n=>Matches(i,n,quality,matchWorldLevel))).Sum(i=>stacksOnly?1:i.m_stack);
 public bool HaveItem(string name,bool matchWorldLevel=true)=>m_inventory.Any(i=>Matches(i,name,-1,matchWorldLevel));
 public bool HaveItem(ItemDrop.ItemData.ItemType type,bool matchWorldLevel=true)=>m_inventory.Any(i=>i.m_shared.m_itemType==type&&(!matchWorldLevel||i.m_worldLevel>=Game.m_worldLevel));
 // The stand-in's items have one name, that of their prefab.
 public ItemDrop.ItemData GetItem(string name,int quality=-1,bool isPrefabName=false)=>m_inventory.Find(i=>Matches(i,name,quality,false));
 public ItemDrop.ItemData GetAmmoItem(string ammoName,string matchPrefabName=null)=>m_inventory.Find(i=>i.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.AmmoNonEquipable&&i.m_shared.m_ammoType==ammoName&&(matchPrefabName==null||i.m_shared.m_name==matchPrefabName));
 public void RemoveItem(string name,int amount,int itemQuality=-1,bool worldLevelBased=true){
  foreach(var item in m_inventory.Where(i=>Matches(i,name,itemQuality,worldLevelBased)).ToArray()){int n=Math.Min(amount,item.m_stack);item.m_stack-=n;amount-=n;if(item.m_stack==0)m_inventory.Remove(item);}
  Changed(true,true);
 }
 public bool RemoveItem(ItemDrop.ItemData item,int amount){
  if(!m_inventory.Contains(item))return false;
  if(amount<item.m_stack)item.m_stack-=amount;else m_inventory.Remove(item);Changed(true,true);return true;
 }
 public bool RemoveItem(ItemDrop.ItemData item){if(!m_inventory.Remove(item))return false;Changed(true,true);return true;}
 public bool RemoveOneItem(ItemDrop.ItemData item){
  if(!m_inventory.Contains(item))return false;
  if(item.m_stack>1)item.m_stack--;else m_inventory.Remove(item);Changed(true,true);return true;
 }
 public bool MoveItemToThis(Inventory fromInventory,ItemDrop.ItemData item,int amount,int x,int y){
  var target=GetItemAt(x,y);if(target==item)return false;
  amount=Math.Min(Math.Min(amount,item.m_stack),target==null?item.m_stack:target.IsSameType(item)?item.m_shared.m_maxStackSize-target.m_stack:0);
  if(amount<=0)return false;
  if(target!=null)target.m_stack+=amount;
  else{var copy=item.Clone();copy.m_stack=amount;copy.m_gridPos=new Vector2i(x,y);m_inventory.Add(copy);}
  item.m_stack-=amount;if(item.m_stack==0)fromInventory.m_inventory.Remove(item);fromInventory.Changed(true,true);Changed(true,true);return true;
 }
 public bool IsTeleportable(bool allowAllItems=false)=>allowAllItems||m_inventory.All(i=>i.m_shared.m_teleportable);
 public float GetTotalWeight()=>m_inventory.Sum(i=>i.GetWeight());
 void Changed(bool weightChanged,bool equipmentChanged)=>m_onChanged?.Invoke();
 /// <summary>
 /// Each item here saves its shared data too, and Load rebuilds that data from the package. Valheim
 /// saves per-item values with the prefab name and takes shared data from its object database on
 /// load.
 /// </summary>
 public void Save(ZPackage pkg){
  pkg.Write(m_inventory.Count);
  foreach(var i in m_inventory){
   var s=i.m_shared;pkg.Write(s.m_name);pkg.Write((int)s.m_itemType);pkg.Write(s.m_maxStackSize);pkg.Write(s.m_teleportable);pkg.Write(s.m_weight);pkg.Write(s.m_useDurability);pkg.Write(s.m_maxDurability);pkg.Write(s.m_ammoType);pkg.Write(s.m_icon?s.m_icon.name:"");
   pkg.Write(i.m_stack);pkg.Write(i.m_quality);pkg.Write(i.m_worldLevel);pkg.Write(i.m_equipped);pkg.Write(i.m_gridPos.x);pkg.Write(i.m_gridPos.y);pkg.Write(i.m_durability);
  }
 }
 public void Load(ZPackage pkg){
  m_inventory.Clear();
  for(int n=pkg.ReadInt();n>0;--n){
   var s=new ItemDrop.ItemData.SharedData{m_name=pkg.ReadString(),m_itemType=(ItemDrop.ItemData.ItemType)pkg.ReadInt(),m_maxStackSize=pkg.ReadInt(),m_teleportable=pkg.ReadBool(),m_weight=pkg.ReadSingle(),m_useDurability=pkg.ReadBool(),m_maxDurability=pkg.ReadSingle(),m_ammoType=pkg.ReadString()};
   var icon=pkg.ReadString();if(icon!="")s.m_icon=new Sprite{name=icon};
   m_inventory.Add(new ItemDrop.ItemData{m_shared=s,m_stack=pkg.ReadInt(),m_quality=pkg.ReadInt(),m_worldLevel=pkg.ReadInt(),m_equipped=pkg.ReadBool(),m_gridPos=new Vector2i(pkg.ReadInt(),pkg.ReadInt()),m_durability=pkg.ReadSingle()});
  }
  Changed(true,true);
 }
}
public class ZPackage {
 readonly MemoryStream m_stream=new();readonly BinaryWriter m_writer;readonly BinaryReader m_reader;
 public ZPackage(){m_writer=new BinaryWriter(m_stream);m_reader=new BinaryReader(m_stream);}
 public ZPackage(string data):this(){m_writer.Write(Convert.FromBase64String(data));m_stream.Position=0;}
 public void Write(int data)=>m_writer.Write(data);
 public void Write(float data)=>m_writer.Write(data);
 public void Write(bool data)=>m_writer.Write(data);
 public void Write(string data)=>m_writer.Write(data);
 public int ReadInt()=>m_reader.ReadInt32();
 public float ReadSingle()=>m_reader.ReadSingle();
 public bool ReadBool()=>m_reader.ReadBoolean();
 public string ReadString()=>m_reader.ReadString();
 public int Size()=>(int)m_stream.Length;
 public string GetBase64()=>Convert.ToBase64String(m_stream.ToArray());
}
public class Character:MonoBehaviour {
 public float m_health=100;
 public bool IsDead()=>m_health<=0;
 /// <summary>
 /// This prints to the console, whereas Valheim shows a player's messages on the HUD.
 /// </summary>
 public void Message(MessageHud.MessageType type,string msg)=>Console.WriteLine($"[{type}] {msg}");
}
public class Humanoid:Character {
 protected Inventory m_inventory=new("Inventory",null,8,4);
 public readonly Dictionary<ItemDrop.ItemData.ItemType,ItemDrop.ItemData> m_equipment=new();
 public readonly List<string> m_foods=new();
 public Inventory GetInventory()=>m_inventory;
 public ItemDrop.ItemData GetAmmoItem()=>m_equipment.TryGetValue(ItemDrop.ItemData.ItemType.Ammo,out var ammo)?ammo:null;
 /// <summary>
 /// Worn items are keyed by item type alone here, so equipping one type never takes off another.
 /// Valheim instead clears both hands when a two-handed weapon goes on.
 /// </summary>
 public bool EquipItem(ItemDrop.ItemData item,bool triggerEquipEffects=true){
  if(!m_inventory.ContainsItem(item)||!item.IsEquipable())return false;
  if(m_equipment.TryGetValue(item.m_shared.m_itemType,out var worn))UnequipItem(worn,false);
  m_equipment[item.m_shared.m_itemType]=item;item.m_equipped=true;return true;
 }
 public void UnequipItem(ItemDrop.ItemData item,bool triggerEquipEffects=true){
  if(item==null)return;item.m_equipped=false;
  if(IsItemEquiped(item))m_equipment.Remove(item.m_shared.m_itemType);
 }
 public bool IsItemEquiped(ItemDrop.ItemData item)=>m_equipment.TryGetValue(item.m_shared.m_itemType,out var worn)&&worn==item;
 /// <summary>
 /// Only consumables have an effect here, whereas Valheim's UseItem also toggles equipable items.
 /// </summary>
 public void UseItem(Inventory inventory,ItemDrop.ItemData item,bool fromInventoryGui){
  if(item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Consumable&&inventory.RemoveOneItem(item))m_foods.Add(item.m_shared.m_name);
 }
 // Worn items must be among the owned ones; worn items with durability wear down over time.
 public void UpdateEquipment(float dt){
  var items=m_inventory.GetAllItems();
  foreach(var worn in m_equipment.Values.ToArray())if(!items.Contains(worn))UnequipItem(worn);
  foreach(var item in items)if(item.m_equipped&&item.m_shared.m_useDurability)item.m_durability-=dt;
 }
}
public class Player:Humanoid {
 public static Player m_localPlayer;
 public Dictionary<string,string> m_customData=new();
 public bool m_teleporting;public float m_adrenaline;
 public bool IsTeleporting()=>m_teleporting;
 public void RemoveEquipAction(ItemDrop.ItemData item){} // the stand-in queues no equip actions
 public void AddAdrenaline(float v){foreach(var item in m_inventory.GetAllItems())if(item.m_equipped&&item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Trinket)m_adrenaline+=v;}
 public void Save(ZPackage pkg){pkg.Write(m_customData.Count);foreach(var pair in m_customData){pkg.Write(pair.Key);pkg.Write(pair.Value);}m_inventory.Save(pkg);}
 public void Load(ZPackage pkg){m_customData.Clear();for(int n=pkg.ReadInt();n>0;--n)m_customData[pkg.ReadString()]=pkg.ReadString();m_inventory.Load(pkg);}
}
public static class Attack {
 public static ItemDrop.ItemData FindAmmo(Humanoid character,ItemDrop.ItemData weapon){
  var ammo=character.GetAmmoItem();
  return ammo!=null&&character.GetInventory().ContainsItem(ammo)&&ammo.m_shared.m_ammoType==weapon.m_shared.m_ammoType?ammo:character.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType);
 }
 public static bool EquipAmmoItem(Humanoid character,ItemDrop.ItemData weapon){var ammo=FindAmmo(character,weapon);return ammo!=null&&character.GetInventory().ContainsItem(ammo)&&character.EquipItem(ammo);}
 public static bool HaveAmmo(Humanoid character,ItemDrop.ItemData weapon){var ammo=FindAmmo(character,weapon);return ammo!=null&&character.GetInventory().ContainsItem(ammo);}
 public static bool UseAmmo(Humanoid character,ItemDrop.ItemData weapon,out ItemDrop.ItemData ammoItem){
  ammoItem=FindAmmo(character,weapon);
  return ammoItem!=null&&character.GetInventory().ContainsItem(ammoItem)&&character.GetInventory().RemoveItem(ammoItem,1);
 }
}
public class ZRpc {
 readonly Dictionary<string,Action<ZRpc,object>> m_functions=new();ZRpc m_remote;
 public ZRpc(ZRpc remote=null){if(remote==null)return;m_remote=remote;remote.m_remote=this;}
 public void Register<T>(string name,Action<ZRpc,T> f)=>m_functions[name]=(rpc,parameter)=>f(rpc,(T)parameter);
 /// <summary>
 /// Invoke passes a single parameter and runs the remote handler at once on a copied package.
 /// Valheim's ZRpc.Invoke takes a parameter list and sends it over the socket, and the handler runs
 /// later when the other end processes it.
 /// </summary>
 public void Invoke(string method,object parameter){if(m_remote!=null&&m_remote.m_functions.TryGetValue(method,out var f))f(m_remote,parameter is ZPackage pkg?new ZPackage(pkg.GetBase64()):parameter);}
}
public class ZNetPeer {
 public ZRpc m_rpc;public bool m_server,m_ready;
 public ZNetPeer(ZRpc rpc,bool server){m_rpc=rpc;m_server=server;}
 public bool IsReady()=>m_ready;
}
public class ZNet:MonoBehaviour {
 public static ZNet instance;
 /// <summary>
 /// IsServer is true until a caller changes this field, so the stub runs as the host. Valheim sets
 /// it from how the session was started.
 /// </summary>
 public bool m_isServer=true;
 readonly List<ZNetPeer> m_peers=new();
 void Awake()=>instance=this;
 public bool IsServer()=>m_isServer;
 public List<ZNetPeer> GetPeers()=>m_peers;
 public ZRpc GetServerRPC()=>m_peers.Find(p=>p.m_server)?.m_rpc;
 public void OnNewConnection(ZNetPeer peer){m_peers.Add(peer);peer.m_rpc.Register<ZPackage>("PeerInfo",RPC_PeerInfo);}
 void RPC_PeerInfo(ZRpc rpc,ZPackage pkg){var peer=m_peers.Find(p=>p.m_rpc==rpc);if(peer!=null)peer.m_ready=true;}
 public void Disconnect(ZNetPeer peer)=>m_peers.Remove(peer);
 public void Shutdown()=>m_peers.Clear();
}
public class InventoryGrid:MonoBehaviour {
 public enum Modifier{Select,Split,Move}
 public Inventory m_inventory;
 public Inventory GetInventory()=>m_inventory;
}
// Takes the engine's pointer clicks on a UI element.
public class UIInputHandler:MonoBehaviour {public Action<UIInputHandler> m_onLeftClick,m_onRightClick;}
public class InventoryGui:MonoBehaviour {
 public static InventoryGui instance;
 public RectTransform m_player;public InventoryGrid m_playerGrid,m_containerGrid;
 ItemDrop.ItemData m_dragItem;Inventory m_dragInventory;int m_dragAmount=1;
 void Awake(){
  instance=this;m_player=(RectTransform)new GameObject("Player",typeof(RectTransform)).transform;m_player.SetParent(transform,false);
  m_player.anchoredPosition=new Vector2(0,-40);m_player.sizeDelta=new Vector2(590,320);
  m_playerGrid=m_player.gameObject.AddComponent<InventoryGrid>();m_containerGrid=gameObject.AddComponent<InventoryGrid>();
 }
 void Update(){var player=Player.m_localPlayer;if(!player)return;m_playerGrid.m_inventory=player.GetInventory();UpdateContainer(player);}
 void SetupDragItem(ItemDrop.ItemData item,Inventory inventory,int amount){m_dragItem=item;m_dragInventory=inventory;m_dragAmount=amount;}
 /// <summary>
 /// The modifier is ignored, and a drop onto a different item type fails and ends the drag.
 /// Valheim's handler also splits stacks and swaps items.
 /// </summary>
 public void OnSelectedItem(InventoryGrid grid,ItemDrop.ItemData item,Vector2i pos,InventoryGrid.Modifier mod){
  if(m_dragItem!=null){grid.GetInventory().MoveItemToThis(m_dragInventory,m_dragItem,m_dragAmount,pos.x,pos.y);SetupDragItem(null,null,1);}
  else if(item!=null)SetupDragItem(item,grid.GetInventory(),item.m_stack);
 }
 // A drag from an inventory that is neither the player's nor the open container's is cancelled.
 public void UpdateContainer(Player player){if(m_dragInventory!=null&&m_dragInventory!=player.GetInventory()&&m_dragInventory!=m_containerGrid.GetInventory())SetupDragItem(null,null,1);}
 // The dragged items fall to the ground.
 public void OnDropOutside(){m_dragInventory?.RemoveItem(m_dragItem,m_dragAmount);SetupDragItem(null,null,1);}
 public void RepairOneItem(){var worn=new List<ItemDrop.ItemData>();Player.m_localPlayer.GetInventory().GetWornItems(worn);if(worn.Count>0)worn[0].m_durability=worn[0].GetMaxDurability();}
}
public class FejdStartup:MonoBehaviour {
 Player m_playerInstance;
 public void SetupCharacterPreview(ZPackage playerData){m_playerInstance=new GameObject("PreviewPlayer").AddComponent<Player>();m_playerInstance.Load(playerData);}
 public Player GetPreviewPlayer()=>m_playerInstance;
}
