/*
 * Decides which pouch policy applies: the local config values, or a copy pushed by the server
 * while connected. On the server, each peer that finishes login receives the policy. Peers that
 * acknowledge with the matching protocol number are remembered, so later config edits can be
 * re-sent from Tick. On a client, a packet from the server peer is validated, then applied at once
 * if that peer is the ready server connection, or held until Tick sees it ready. The ZNet patches
 * at the end feed in connection, login, disconnect and shutdown events.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SafePouch {
internal sealed class PouchConfigSync {
 const string ConfigRpc="local.valheim.safepouch.Config.v1",AckRpc="local.valheim.safepouch.ConfigAck.v1";
 readonly Func<PouchPolicy> _localPolicy;readonly Action<string> _log;
 ZNet _session;ZRpc _authority;PouchPolicy? _remotePolicy;
 ZRpc _pendingServer;PouchPolicy? _pendingPolicy;
 /// <summary>
 /// Set from config change events, possibly outside Tick, and consumed in Tick.
 /// </summary>
 volatile bool _broadcastPending;readonly HashSet<ZRpc> _subscribers=new();
 internal PouchConfigSync(Func<PouchPolicy> localPolicy,Action<string> log){_localPolicy=localPolicy;_log=log;}
 /// <summary>
 /// Falls back to the local config whenever no server policy is held.
 /// </summary>
 internal PouchPolicy Effective=>_remotePolicy??_localPolicy();
 internal bool ServerControlled=>_remotePolicy!=null;
 internal void SettingsChanged()=>_broadcastPending=true;
 internal void RegisterPeer(ZNet net,ZNetPeer peer){
  // A peer from a different ZNet than the stored one means a new session, so all remote and
  // subscriber state is dropped first.
  if(_session!=net){Reset();_session=net;}
  if(net.IsServer()) peer.m_rpc.Register<int>(AckRpc,ReceiveAck);
  else{
   // A new connection to a server clears any earlier server policy before the new one arrives.
   if(peer.m_server)ClearRemote();
   peer.m_rpc.Register<ZPackage>(ConfigRpc,ReceiveConfig);
  }}
 internal void PeerReady(ZNet net,ZRpc rpc){
  if(net!=_session||!net.IsServer()||ReadyPeer(net,rpc)==null)return;
  _log("Offering server pouch settings: "+Describe(_localPolicy())+".");
  SendPolicy(rpc);
 }
 static ZNetPeer ReadyPeer(ZNet net,ZRpc rpc)=>net.GetPeers().Find(p=>p.m_rpc==rpc&&p.IsReady());
 void SendPolicy(ZRpc rpc){
  var policy=_localPolicy();var package=new ZPackage();
  package.Write(PouchPolicy.Protocol);package.Write(policy.Slots);package.Write(policy.WeightPercent);package.Write(policy.RegularStackLimit);package.Write(policy.PortalRestrictedStackLimit);package.Write(policy.BlockPortalWithRestrictedItems?1:0);
  rpc.Invoke(ConfigRpc,package);
 }
 void ReceiveAck(ZRpc rpc,int protocol){
  // Add returning false means a repeated ack, which is ignored without logging.
  if(!_session||!_session.IsServer()||protocol!=PouchPolicy.Protocol||ReadyPeer(_session,rpc)==null||!_subscribers.Add(rpc))return;
  _log("Client acknowledged server pouch settings.");
 }
 void ReceiveConfig(ZRpc rpc,ZPackage package){
  // Packets are accepted only on a client and only from a peer marked as the server.
  if(!_session||_session.IsServer()||_session.GetPeers().Find(p=>p.m_rpc==rpc&&p.m_server)==null)return;
  try{
   // Any size other than 24 bytes or a wrong protocol value is rejected and logged, and the
   // current policy stays unchanged.
   if(package.Size()!=24||package.ReadInt()!=PouchPolicy.Protocol)throw new FormatException("Unsupported pouch config packet.");
   int slots=package.ReadInt(),weight=package.ReadInt(),regularLimit=package.ReadInt(),restrictedLimit=package.ReadInt(),block=package.ReadInt();
   if(block!=0&&block!=1)throw new FormatException("Invalid portal restriction flag.");
   var policy=new PouchPolicy(slots,weight,regularLimit,restrictedLimit,block==1);
   // Applied at once only when the sender is the current server RPC and its peer is ready;
   // otherwise the policy waits in the pending fields for Tick.
   if(rpc==_session.GetServerRPC()&&ReadyPeer(_session,rpc)!=null)ApplyPolicy(rpc,policy);
   else{_pendingServer=rpc;_pendingPolicy=policy;_log("Received server pouch settings; waiting for login to complete.");}
  }catch(Exception error){_log("Ignored invalid server pouch settings: "+error.Message);}
 }
 void ApplyPolicy(ZRpc rpc,PouchPolicy policy){
  // The changed flag only controls logging; the policy is stored and acknowledged every time.
  bool changed=_remotePolicy==null||_remotePolicy.Value.Slots!=policy.Slots||_remotePolicy.Value.WeightPercent!=policy.WeightPercent||_remotePolicy.Value.RegularStackLimit!=policy.RegularStackLimit||_remotePolicy.Value.PortalRestrictedStackLimit!=policy.PortalRestrictedStackLimit||_remotePolicy.Value.BlockPortalWithRestrictedItems!=policy.BlockPortalWithRestrictedItems;
  _pendingServer=null;_pendingPolicy=null;_authority=rpc;_remotePolicy=policy;
  if(changed)_log("Server pouch settings applied: "+Describe(policy)+". Local config file preserved.");
  rpc.Invoke(AckRpc,PouchPolicy.Protocol);
 }
 static string Describe(PouchPolicy policy)=>$"{policy.Slots} slots, {policy.WeightPercent}% weight, regular stack limit {policy.RegularStackLimit}, portal-restricted stack limit {policy.PortalRestrictedStackLimit}, block portals with restricted items {policy.BlockPortalWithRestrictedItems}";
 internal void Tick(ZNet net){
  // A missing or different ZNet triggers a reset before the new one is stored.
  if(!net||net!=_session)Reset();
  _session=net;
  if(!net)return;
  // Drops the server policy once the connection that sent it is no longer the server RPC.
  if(_authority!=null&&_authority!=net.GetServerRPC())ClearRemote();
  if(_pendingServer!=null&&_pendingPolicy!=null){
   bool stillServer=net.GetPeers().Exists(p=>p.m_rpc==_pendingServer&&p.m_server);
   if(!stillServer){_pendingServer=null;_pendingPolicy=null;}
   else if(!net.IsServer()&&_pendingServer==net.GetServerRPC()&&ReadyPeer(net,_pendingServer)!=null)ApplyPolicy(_pendingServer,_pendingPolicy.Value);
  }
  // On a client the flag is still consumed, but nothing is sent because only the server pushes
  // policies.
  if(!_broadcastPending)return;
  _broadcastPending=false;
  if(!net.IsServer())return;
  // Only ready peers that acknowledged this protocol receive the updated policy.
  foreach(var peer in net.GetPeers())if(peer.IsReady()&&_subscribers.Contains(peer.m_rpc))SendPolicy(peer.m_rpc);
 }
 internal void Disconnect(ZNet net,ZNetPeer peer){
  if(net!=_session)return;
  _subscribers.Remove(peer.m_rpc);
  // Losing the server connection, whether its policy was applied or still pending, restores the
  // local policy.
  if(peer.m_rpc==_authority||peer.m_rpc==_pendingServer)ClearRemote();
 }
 internal void Shutdown(ZNet net){if(net==_session)Reset();}
 void ClearRemote(){
  if(_remotePolicy!=null)_log("Server pouch settings released; local settings restored.");
  _authority=null;_remotePolicy=null;_pendingServer=null;_pendingPolicy=null;
 }
 internal void Reset(){ClearRemote();_session=null;_subscribers.Clear();_broadcastPending=false;}
 [HarmonyPatch(typeof(ZNet),"OnNewConnection")]static class NewConnectionPatch{static void Prefix(ZNet __instance,ZNetPeer peer)=>Plugin.Instance.Sync.RegisterPeer(__instance,peer);}
 [HarmonyPatch(typeof(ZNet),"RPC_PeerInfo")]static class PeerReadyPatch{static void Postfix(ZNet __instance,ZRpc rpc)=>Plugin.Instance.Sync.PeerReady(__instance,rpc);}
 [HarmonyPatch(typeof(ZNet),"Disconnect")]static class DisconnectPatch{static void Prefix(ZNet __instance,ZNetPeer peer)=>Plugin.Instance.Sync.Disconnect(__instance,peer);}
 [HarmonyPatch(typeof(ZNet),"Shutdown")]static class ShutdownPatch{static void Prefix(ZNet __instance)=>Plugin.Instance.Sync.Shutdown(__instance);}
}}
