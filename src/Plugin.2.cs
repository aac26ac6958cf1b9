/*
 * Host-authoritative networking and input for portable terminal devices, running as a BepInEx
 * plugin over Unity Netcode named messages. The server keeps one DeviceState per spawned
 * PortableMarker. It validates client requests to deploy, pack, use, release or ping, places
 * devices and sends each state change to every other client. One lease at a time ties a client and
 * a device to the ship terminal, and ApplyLease mirrors it into LeaseOwner, LeaseDevice and
 * LeaseToken on every peer. Update registers the handlers once a listening NetworkManager appears
 * and calls Detach whenever that manager changes or stops, which drops all per-session state.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace PortableTerminal;

[BepInPlugin(Id, "Portable Terminal", Version)][BepInDependency("evaisa.lethallib", "1.2.0")]
public sealed class Plugin : BaseUnityPlugin
{
 public const string Id = "fenvalio.portableterminal"; public const string Version="0.1.9";
 /// <summary>
 /// Every name here is registered in Update and unregistered in Detach, so host and clients must
 /// use identical strings.
 /// </summary>
 const string Hello="fenvalio.portableterminal.hello.v1", RequestName="fenvalio.portableterminal.request.v1", StateName="fenvalio.portableterminal.state.v1", LeaseName="fenvalio.portableterminal.lease.v1", PickupName="fenvalio.portableterminal.pickup.v1";
 internal static Plugin Instance=null; internal TerminalBridge Bridge; NetworkManager network; Harmony harmony;
 /// <summary>
 /// Reflection handles for non-public PlayerControllerB members: EmptySlot uses the slot lookup,
 /// and AutoPickup uses the grab method and the interact ray field.
 /// </summary>
 static readonly System.Reflection.MethodInfo EmptySlotMethod=AccessTools.Method(typeof(PlayerControllerB),"FirstEmptyItemSlot");
 static readonly System.Reflection.MethodInfo GrabMethod=AccessTools.Method(typeof(PlayerControllerB),"BeginGrabObject"); static readonly System.Reflection.FieldInfo RayField=AccessTools.Field(typeof(PlayerControllerB),"interactRay");
 /// <summary>
 /// States is keyed by NetworkObjectId; the host writes it in Change and HostTick, and clients fill
 /// it from ReceiveState. pendingDeployment maps a device id to the requesting client and an expiry
 /// 2 seconds after the request.
 /// </summary>
 internal readonly Dictionary<ulong,DeviceState> States=new(); readonly Dictionary<ulong,(ulong player,float expires)> pendingDeployment=new();
 readonly RequestGate requests=new(); readonly TapHold gesture=new();
 /// <summary>
 /// Timers hold Time.unscaledTime deadlines. sequence numbers outgoing requests and restarts at 0
 /// in Detach. holdStarted and holding only drive the progress bar in OnGUI.
 /// </summary>
 readonly TerminalLease lease=new(); float nextHello, nextHeartbeat, nextHostScan; uint sequence; ulong? hoverDevice; float holdStarted; bool holding; GUIStyle promptStyle;
 /// <summary>
 /// Local mirror of the lease, changed only through ApplyLease.
 /// </summary>
 internal ulong? LeaseOwner,LeaseDevice; internal uint LeaseToken; internal bool AllowProxyInteraction;
 const string SoundName="fenvalio.portableterminal.sound.v2";
 internal bool Server => network && network.IsServer;
 /// <summary>
 /// Callers treat a negative result as a full inventory.
 /// </summary>
 static int EmptySlot(PlayerControllerB player,GrabbableObject item)=>(int)EmptySlotMethod.Invoke(player,new object[]{item});
 void Awake(){
  Instance=this;
  Bridge=new(this); TerminalAudio.Load(); PortableItem.Register(); harmony=new(Id); harmony.PatchAll();
  Logger.LogInfo($"Portable Terminal {Version} loaded. Price: 250 credits. Host and all clients must install it.");
 }
 internal void Info(string text)=>Logger.LogInfo(text);
 internal void Error(string text,System.Exception ex)=>Logger.LogError(text+": "+ex);
 internal PlayerControllerB Local=>GameNetworkManager.Instance?GameNetworkManager.Instance.localPlayerController:null;
 internal Terminal ShipTerminal=>Object.FindObjectOfType<Terminal>();
 void Update(){
  // Also runs when no manager exists, so leaving a session detaches before the early return below.
  NetworkManager current=NetworkManager.Singleton; if(network!=current||(network&&!network.IsListening))Detach();
  if(current==null||!current.IsListening||current.CustomMessagingManager==null)return;
  // Runs once per NetworkManager; zeroing the timers makes the first hello or host scan happen on
  // this frame.
  if(!network){
   network=current; var messages=current.CustomMessagingManager;
   messages.RegisterNamedMessageHandler(SoundName,ReceiveSound);
   messages.RegisterNamedMessageHandler(Hello,ReceiveHello); messages.RegisterNamedMessageHandler(RequestName,ReceiveRequest); messages.RegisterNamedMessageHandler(StateName,ReceiveState); messages.RegisterNamedMessageHandler(LeaseName,ReceiveLease); messages.RegisterNamedMessageHandler(PickupName,ReceivePickup); nextHello=nextHostScan=0;
  }
  // The host scans every 0.15 s. Clients resend a one-byte hello with value 1 every 2 s, and the
  // server answers it with every state and the current lease.
  if(Server&&Time.unscaledTime>=nextHostScan){nextHostScan=Time.unscaledTime+.15f;HostTick();}
  else if(!Server&&Time.unscaledTime>=nextHello){nextHello=Time.unscaledTime+2;using var w=new FastBufferWriter(1,Allocator.Temp);byte version=1;w.WriteValueSafe(ref version);Send(Hello,NetworkManager.ServerClientId,w);}
  // Applies only states whose Revision differs from the marker's, over a snapshot of the values.
  foreach(var state in States.Values.ToArray()){var marker=Find(state.Id);if(marker&&marker.Revision!=state.Revision)marker.Apply(state);}
  Bridge.Tick();
  // The lease owner pings once per second with its token, and the server's lease.Touch keeps the
  // lease alive; without pings, HostTick ends the lease once lease.Expired reports true.
  if(LeaseOwner==network.LocalClientId){if(Time.unscaledTime>=nextHeartbeat){nextHeartbeat=Time.unscaledTime+1;Submit(Request.Ping,LeaseDevice!.Value,LeaseToken);}}
  InputTick();
 }
 internal PortableMarker Find(ulong id){
  // Returns null for a missing network, an unknown id, a destroyed object, or an object without a
  // PortableMarker.
  if(!network||network.SpawnManager==null||!network.SpawnManager.SpawnedObjects.TryGetValue(id,out var obj)||!obj)return null;
  return obj.GetComponent<PortableMarker>();
 }
 IEnumerable<PortableMarker> Devices()=>network.SpawnManager.SpawnedObjects.Values.Where(obj=>obj&&obj.IsSpawned).Select(obj=>obj.GetComponent<PortableMarker>()).Where(marker=>marker);
 /// <summary>
 /// First player script that is controlled and has the given client id, or null.
 /// </summary>
 PlayerControllerB Player(ulong client)=>StartOfRound.Instance?StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p=>p&&p.actualClientId==client&&p.isPlayerControlled):null;
 void HostTick(){
  if(!StartOfRound.Instance)return;
  foreach(var marker in Devices().ToArray()){
   var grab=marker.GetComponent<GrabbableObject>(); var networkObject=marker.GetComponent<NetworkObject>();
   // A device seen for the first time gets a packed state at its current pose.
   if(!States.ContainsKey(networkObject.NetworkObjectId)){var state=MakeState(marker,false,marker.transform.position,marker.transform.eulerAngles);States[networkObject.NetworkObjectId]=state;marker.Apply(state);}
   // Markers flagged RestoreDeployed are redeployed in place, silently, once they are not held and
   // 0.75 s have passed since Created.
   if(marker.RestoreDeployed&&!grab.isHeld&&Time.unscaledTime>marker.Created+.75f){marker.RestoreDeployed=false;Change(marker,true,marker.transform.position,marker.transform.eulerAngles,false);}
  }
  foreach(var pending in pendingDeployment.ToArray()){
   // Pending entries are dropped when the device or player is gone, the player is dead, or the 2 s
   // window has passed.
   var marker=Find(pending.Key);var player=Player(pending.Value.player);if(!marker||!player||player.isPlayerDead||Time.unscaledTime>pending.Value.expires){pendingDeployment.Remove(pending.Key);continue;}
   // Waits while the discard has not yet left the item held or in an inventory slot.
   if(marker.GetComponent<GrabbableObject>().isHeld||InventoryContains(player,pending.Key))continue;
   // Deploys 1.45 units ahead of the player, turned to the player's yaw, with sound.
   Change(marker,true,FloorPoint(player,1.45f),new Vector3(0,player.transform.eulerAngles.y,0),true);pendingDeployment.Remove(pending.Key);
  }
  foreach(var id in States.Keys.ToArray())if(!Find(id))States.Remove(id);
  // The lease ends when its owner is missing or dead, its device is missing or packed, the owner
  // is more than 4 units away, or lease.Expired is true.
  if(lease.Owner!=null){var player=Player(lease.Owner.Value);var marker=Find(lease.Device!.Value);if(!player||player.isPlayerDead||!marker||!marker.Deployed||Vector3.Distance(player.transform.position,marker.transform.position)>4||lease.Expired(Time.unscaledTime))EndLease();}
 }
 /// <summary>
 /// &amp;&amp; binds tighter than ||, so this reads as (any item slot matches) or (ItemOnlySlot
 /// matches).
 /// </summary>
 static bool InventoryContains(PlayerControllerB player,ulong id)=>player.ItemSlots!=null&&player.ItemSlots.Any(item=>item&&item.NetworkObjectId==id)||player.ItemOnlySlot&&player.ItemOnlySlot.NetworkObjectId==id;
 /// <summary>
 /// Aims 0.8 up and ahead of the player, pulls back 0.4 and lifts 0.6 if a wall blocks the line
 /// from waist height, then drops a 3-unit ray onto the floor. Example: player at the origin facing
 /// +z with ahead 1.45 and a floor at y 0 gives (0, 0.08, 1.45). With no floor hit, it falls back
 /// to 0.65 ahead.
 /// </summary>
 static Vector3 FloorPoint(PlayerControllerB player,float ahead){
  var point=player.transform.position+player.transform.forward*ahead+Vector3.up*.8f;
  if(Physics.Linecast(player.transform.position+Vector3.up*.5f,point,out var hit,LayerMask.GetMask("Room","Colliders"),QueryTriggerInteraction.Ignore))point=hit.point-player.transform.forward*.4f+Vector3.up*.6f;
  if(Physics.Raycast(point,Vector3.down,out var floor,3,LayerMask.GetMask("Room","Colliders","Railing"),QueryTriggerInteraction.Ignore))return floor.point+Vector3.up*.08f;
  return player.transform.position+player.transform.forward*.65f+Vector3.up*.08f;
 }
 DeviceState MakeState(PortableMarker marker,bool deployed,Vector3 world,Vector3 rotation){
  // Points inside the ship bounds are stored relative to the elevator transform, with its euler
  // angles subtracted from the rotation, so the stored pose is in ship-local space.
  StartOfRound round=StartOfRound.Instance;var inShip=round.shipInnerRoomBounds.bounds.Contains(world);
  var local=inShip?round.elevatorTransform.InverseTransformPoint(world):world;if(inShip)rotation-=round.elevatorTransform.eulerAngles;
  // Revision one above the marker's, so the revision check in Update and AutoPickup sees the
  // change.
  return new DeviceState{Id=marker.GetComponent<NetworkObject>().NetworkObjectId,Revision=marker.Revision+1,Deployed=deployed,InShip=inShip,X=local.x,Y=local.y,Z=local.z,Pitch=rotation.x,Yaw=rotation.y,Roll=rotation.z};
 }
 void Change(PortableMarker marker,bool deployed,Vector3 position,Vector3 rotation,bool audible=true){
  // Decided before Apply, because it compares the marker's current Deployed value with the target.
  bool plays=TransitionSound.ShouldPlay(marker.Deployed,deployed,audible);
  var state=MakeState(marker,deployed,position,rotation);States[state.Id]=state;marker.Apply(state);
  foreach(var client in network.ConnectedClientsIds)if(client!=network.LocalClientId)SendState(client,state);
  // The sound plays 1.6 units above the placement point.
  if(plays)PlayTransition(position+Vector3.up*1.6f,deployed);Logger.LogInfo($"Portable terminal {state.Id}: {(deployed?"deployed":"packed")}.");
 }
 void PlayTransition(Vector3 position,bool deploying){
  TerminalAudio.Play(position,deploying);
  foreach(var client in network.ConnectedClientsIds){
   if(client==network.LocalClientId)continue;
   // 13 bytes: one action byte plus three 4-byte floats.
   using var w=new FastBufferWriter(13,Allocator.Temp);byte action=deploying?(byte)1:(byte)0;
   w.WriteValueSafe(ref action);w.WriteValueSafe(ref position.x);w.WriteValueSafe(ref position.y);w.WriteValueSafe(ref position.z);Send(SoundName,client,w);
  }
 }
 void ReceiveSound(ulong sender,FastBufferReader reader){
  // Clients accept this only from the server and only with exactly 13 unread bytes.
  if(Server||sender!=NetworkManager.ServerClientId||reader.Length-reader.Position!=13||!reader.TryBeginRead(13))return;
  // Action must be 0 or 1, and every coordinate must be finite.
  reader.ReadValueSafe(out byte action);if(action>1)return;reader.ReadValueSafe(out float x);reader.ReadValueSafe(out float y);reader.ReadValueSafe(out float z);
  if(float.IsNaN(x)||float.IsInfinity(x)||float.IsNaN(y)||float.IsInfinity(y)||float.IsNaN(z)||float.IsInfinity(z))return;
  TerminalAudio.Play(new Vector3(x,y,z),action==1);
 }
 internal void DeployHeld(GrabbableObject grab){
  // Only the owning, living local player, holding this item outside the terminal menu, may deploy
  // it.
  var player=Local;if(!network||!player||!player.IsOwner||player.isPlayerDead||!grab.isHeld||!InventoryContains(player,grab.NetworkObjectId)||player.inTerminalMenu)return;
  // The item is dropped right after the request; the server defers the deployment through
  // pendingDeployment until the item has left the player's hands and inventory.
  Submit(Request.Deploy,grab.NetworkObjectId);player.DiscardHeldObject(false,null,default,true);
 }
 void InputTick(){
  // Hover state resets every frame, and the gesture is cancelled while the player is unavailable
  // or in a menu or chat.
  hoverDevice=null;holding=false;var player=Local;if(!player||player.isPlayerDead||!player.isPlayerControlled||player.inTerminalMenu||player.isTypingChat||player.quickMenuManager.isMenuOpen){gesture.Cancel();return;}
  var action=IngamePlayerSettings.Instance?IngamePlayerSettings.Instance.playerInput.actions.FindAction("Interact",false):null;if(action==null)return;
  // Looks 3.5 units from the camera; only a deployed marker counts as hovered.
  PortableMarker marker=null;if(Physics.Raycast(player.gameplayCamera.transform.position,player.gameplayCamera.transform.forward,out var hit,3.5f,LayerMask.GetMask("InteractableObject","Props","Room","Colliders"),QueryTriggerInteraction.Collide))marker=hit.collider.GetComponentInParent<PortableMarker>();
  ulong? id=marker&&marker.Deployed?marker.GetComponent<NetworkObject>().NetworkObjectId:null;hoverDevice=id;
  if(id!=null){if(action.WasPressedThisFrame())holdStarted=Time.unscaledTime;holding=action.IsPressed();}
  // The gesture also sees frames with no hovered device, so it can track or cancel a press that
  // left the device.
  var result=gesture.Tick(id,action.WasPressedThisFrame(),action.IsPressed(),action.WasReleasedThisFrame(),Time.unscaledTime);
  if(result==GestureResult.None||id==null)return;
  // Any active lease blocks both gestures; a tap is also blocked while the ship terminal is in
  // use.
  if(LeaseOwner!=null||result==GestureResult.Tap&&ShipTerminal&&ShipTerminal.terminalInUse){HUDManager.Instance.DisplayTip("Terminal busy","Someone is already using the shared ship terminal.",false,false,"LC_Tip1");return;}
  // The same free-slot check runs again on the server before packing.
  if(result==GestureResult.Hold&&marker&&EmptySlot(player,marker.GetComponent<GrabbableObject>())<0){HUDManager.Instance.DisplayTip("Inventory full","Free an inventory slot before packing up the terminal.",false,false,"LC_Tip1");return;}
  Submit(result==GestureResult.Hold?Request.Pack:Request.Use,id.Value);
 }
 void LateUpdate()=>Bridge?.LateTick();
 void OnGUI(){
  if(hoverDevice==null||!network)return;
  // Scales against 1080 p, clamped to 0.7–2; at 1440 p the scale is 1.333 and the panel is 586.7
  // px wide.
  float scale=Mathf.Clamp(Screen.height/1080f,.7f,2.0f),width=Mathf.Min(440f*scale,Screen.width-24);
  var panel=new Rect((Screen.width-width)/2,Screen.height*.73f,width,96*scale);GUI.Box(panel,"");
  promptStyle??=new GUIStyle(GUI.skin.label){alignment=TextAnchor.MiddleCenter,fontStyle=FontStyle.Bold,wordWrap=true};
  promptStyle.fontSize=Mathf.RoundToInt(17*scale);bool occupied=LeaseOwner!=null;
  string text=occupied?"PORTABLE TERMINAL\nTerminal in use":"Tap interact to use the terminal. Hold to pick up";
  GUI.Label(panel,text,promptStyle);
  // The bar fills over 0.8 s of holding; for example, 0.4 s fills half the width.
  if(holding&&!occupied){var old=GUI.color;GUI.color=new Color(.45f,.95f,.65f);GUI.DrawTexture(new Rect(panel.x+8,panel.yMax-6*scale,(panel.width-16)*Mathf.Clamp01((Time.unscaledTime-holdStarted)/.8f),3*scale),Texture2D.whiteTexture);GUI.color=old;}
 }
 internal void ReleaseLocal(){if(network&&LeaseOwner==network.LocalClientId&&LeaseDevice!=null)Submit(Request.Release,LeaseDevice.Value,LeaseToken);}
 /// <summary>
 /// Each call takes a new sequence number. The host handles its own request directly, and a client
 /// sends 17 bytes: action byte, 8-byte id, 4-byte sequence and 4-byte token.
 /// </summary>
 void Submit(Request action,ulong id,uint token=0){
  if(!network)return;uint seq=++sequence;if(Server){Handle(network.LocalClientId,action,id,seq,token);return;}
  using var w=new FastBufferWriter(17,Allocator.Temp);byte value=(byte)action;w.WriteValueSafe(ref value);w.WriteValueSafe(ref id);w.WriteValueSafe(ref seq);w.WriteValueSafe(ref token);Send(RequestName,NetworkManager.ServerClientId,w);
 }
 /// <summary>
 /// Needs at least 17 unread bytes; longer payloads are read up to 17 bytes.
 /// </summary>
 void ReceiveRequest(ulong sender,FastBufferReader reader){if(!Server||!reader.TryBeginRead(17))return;reader.ReadValueSafe(out byte action);reader.ReadValueSafe(out ulong id);reader.ReadValueSafe(out uint seq);reader.ReadValueSafe(out uint token);Handle(sender,(Request)action,id,seq,token);}
 void Handle(ulong sender,Request action,ulong id,uint seq,uint token){
  // Requests from unknown clients, or requests that requests.TryAccept rejects for that sender and
  // sequence, are ignored silently.
  if(!network||!Server||!network.ConnectedClients.ContainsKey(sender)||!requests.TryAccept(sender,seq,Time.unscaledTime))return;
  // Release needs both the owner and the token to match; Ping is passed to lease.Touch.
  if(action==Request.Release){if(lease.Owner==sender&&lease.Token==token)EndLease();return;}if(action==Request.Ping){lease.Touch(sender,token,Time.unscaledTime);return;}
  // The remaining actions need a living player within 3.5 units of the device, a running round,
  // and a ship that is not leaving.
  var player=Player(sender);var marker=Find(id);if(!player||player.isPlayerDead||!marker||!StartOfRound.Instance||StartOfRound.Instance.shipIsLeaving||Vector3.Distance(player.transform.position,marker.transform.position)>3.5f)return;
  var grab=marker.GetComponent<GrabbableObject>();
  // A deploy is queued only for a packed device that the sender owns or carries.
  if(action==Request.Deploy){if(!marker.Deployed&&(grab.NetworkObject.OwnerClientId==sender||InventoryContains(player,id)))pendingDeployment[id]=(sender,Time.unscaledTime+2);return;}
  // Packing is refused for the leased device or when the player has no free slot; the device is
  // placed 0.7 units ahead.
  if(action==Request.Pack){if(!marker.Deployed||LeaseDevice==id||EmptySlot(player,grab)<0)return;Change(marker,false,FloorPoint(player,.7f),new Vector3(0,player.transform.eulerAngles.y,0));
   if(sender==network.LocalClientId){StartCoroutine(AutoPickup(id,marker.Revision));return;}
   // 12 bytes: 8-byte device id and 4-byte revision, so the client waits for this exact state.
   using var writer=new FastBufferWriter(12,Allocator.Temp);writer.WriteValueSafe(ref id);writer.WriteValueSafe(ref marker.Revision);Send(PickupName,sender,writer);return;}
  // Only one lease exists at a time; it also needs a deployed device, a free ship terminal, and no
  // busy trigger reported by Bridge.
  if(action==Request.Use){var ship=ShipTerminal;if(!marker.Deployed||!ship||ship.terminalInUse||lease.Owner!=null||Bridge.ShipTriggerBusy(ship))return;if(lease.Acquire(sender,id,Time.unscaledTime))BroadcastLease();}
 }
 IEnumerator AutoPickup(ulong id,uint revision){
  float timeout=Time.unscaledTime+2f;PortableMarker marker;
  // Waits up to 2 s for the device to exist, be packed, and reach the requested revision, then
  // waits one more frame.
  while((marker=Find(id)) is not {Deployed:false}||marker.Revision<revision){if(Time.unscaledTime>timeout)yield break;yield return null;}
  yield return null;var player=Local;if(!player||player.isPlayerDead||EmptySlot(player,marker.GetComponent<GrabbableObject>())<0)yield break;
  var cameraTransform=player.gameplayCamera.transform;var rotation=cameraTransform.rotation;var oldRay=RayField.GetValue(player);
  try{
   // SyncTransforms makes the collider bounds match the newly applied pose before aiming at their
   // center.
   Physics.SyncTransforms();var center=marker.GetComponent<BoxCollider>().bounds.center;cameraTransform.LookAt(center);
   RayField.SetValue(player,new Ray(cameraTransform.position,(center-cameraTransform.position).normalized));GrabMethod.Invoke(player,null);
  }finally{cameraTransform.rotation=rotation;RayField.SetValue(player,oldRay);}
 }
 void ReceivePickup(ulong sender,FastBufferReader reader){
  // Clients only, only from the server, with at least 12 unread bytes.
  if(Server||sender!=NetworkManager.ServerClientId||!reader.TryBeginRead(12))return;
  reader.ReadValueSafe(out ulong id);reader.ReadValueSafe(out uint revision);StartCoroutine(AutoPickup(id,revision));
 }
 void SendState(ulong client,DeviceState state){byte[] b=state.Encode();using var w=new FastBufferWriter(b.Length,Allocator.Temp);w.WriteBytesSafe(b,b.Length);Send(StateName,client,w);}
 /// <summary>
 /// Requires exactly DeviceState.Size unread bytes; a failed Decode drops the message, and Update
 /// applies stored states.
 /// </summary>
 void ReceiveState(ulong sender,FastBufferReader reader){if(Server||sender!=NetworkManager.ServerClientId||reader.Length-reader.Position!=DeviceState.Size||!reader.TryBeginRead(DeviceState.Size))return;var b=new byte[DeviceState.Size];reader.ReadBytesSafe(ref b,b.Length);if(DeviceState.Decode(b,out var state))States[state.Id]=state;}
 /// <summary>
 /// Only hello value 1 gets the full state list and the current lease.
 /// </summary>
 void ReceiveHello(ulong sender,FastBufferReader reader){if(!Server||!network.ConnectedClients.ContainsKey(sender)||!reader.TryBeginRead(1))return;reader.ReadValueSafe(out byte value);if(value!=1)return;foreach(var state in States.Values)SendState(sender,state);SendLease(sender);}
 /// <summary>
 /// After the lease is broadcast as empty, the ship terminal's in-use flag is cleared through
 /// reflection; failures are logged, not rethrown.
 /// </summary>
 void EndLease(){lease.Clear();BroadcastLease();var terminal=ShipTerminal;if(!terminal)return;try{AccessTools.Method(typeof(Terminal),"SetTerminalInUseServerRpc").Invoke(terminal,new object[]{false});}catch(System.Exception ex){Error("Clearing shared terminal busy state",ex);}}
 /// <summary>
 /// Applies locally first, then sends to every other client.
 /// </summary>
 void BroadcastLease(){ApplyLease(lease.Owner,lease.Device,lease.Token);foreach(var client in network.ConnectedClientsIds)if(client!=network.LocalClientId)SendLease(client);}
 /// <summary>
 /// 21 bytes: presence flag, owner, device and token; a missing owner or device is written as 0
 /// with the flag false.
 /// </summary>
 void SendLease(ulong client){using var w=new FastBufferWriter(21,Allocator.Temp);bool value=lease.Owner!=null;w.WriteValueSafe(ref value);ulong owner=lease.Owner??0,device=lease.Device??0;w.WriteValueSafe(ref owner);w.WriteValueSafe(ref device);w.WriteValueSafe(ref lease.Token);Send(LeaseName,client,w);}
 /// <summary>
 /// With the flag false, owner and device become null whatever was sent.
 /// </summary>
 void ReceiveLease(ulong sender,FastBufferReader reader){if(Server||sender!=NetworkManager.ServerClientId||!reader.TryBeginRead(21))return;reader.ReadValueSafe(out bool has);reader.ReadValueSafe(out ulong owner);reader.ReadValueSafe(out ulong device);reader.ReadValueSafe(out uint token);ApplyLease(has?owner:null,has?device:null,token);}
 /// <summary>
 /// An unchanged lease returns early; any change closes the Bridge before the new values are
 /// stored.
 /// </summary>
 void ApplyLease(ulong? owner,ulong? device,uint token){if(LeaseOwner==owner&&LeaseDevice==device&&LeaseToken==token)return;Bridge.Close();LeaseOwner=owner;LeaseDevice=device;LeaseToken=token;}
 void Send(string name,ulong target,FastBufferWriter writer)=>network.CustomMessagingManager.SendNamedMessage(name,target,writer);
 /// <summary>
 /// Unregisters all six handlers, resets every per-session field and stops coroutines, which
 /// cancels any AutoPickup still waiting.
 /// </summary>
 void Detach(){Bridge?.Close();if(network&&network.CustomMessagingManager!=null){foreach(string name in new[]{Hello,RequestName,StateName,LeaseName,PickupName,SoundName})network.CustomMessagingManager.UnregisterNamedMessageHandler(name);}network=null;LeaseOwner=LeaseDevice=null;LeaseToken=0;States.Clear();pendingDeployment.Clear();requests.Clear();gesture.Cancel();hoverDevice=null;sequence=0;StopAllCoroutines();}
}
