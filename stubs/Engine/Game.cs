// Stand-in for the game's own classes that the plugin reaches: players, items, triggers, the ship terminal, the round, HUD, settings, saving; and the game's own sync of them.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using StandIn;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId; public int playerClientId;
        public bool isPlayerControlled, isPlayerDead, inTerminalMenu, isTypingChat, inSpecialInteractAnimation;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4]; public GrabbableObject ItemOnlySlot, currentlyHeldObjectServer;
        public Camera gameplayCamera; public Transform localItemHolder; public CharacterController thisController; public Collider playerCollider;
        public QuickMenuManager quickMenuManager; public InteractTrigger currentTriggerInAnimationWith;
        public float grabDistance = 3f;
        Ray interactRay; Vector3 sentPosition; float sentYaw, sentPitch;
        static int Reach => LayerMask.GetMask("InteractableObject", "Props", "Room", "Colliders");
        /// <summary>The local player's input: Interact uses the trigger or grabs the item it points at; activate goes to the held item.</summary>
        void Update()
        {
            if (!isPlayerControlled || GameNetworkManager.Instance.localPlayerController != this) return;
            var actions = IngamePlayerSettings.Instance.playerInput.actions; var activate = actions.FindAction("ActivateItem");
            if (!inTerminalMenu && !isPlayerDead && !inSpecialInteractAnimation)
            {
                if (actions.FindAction("Interact").WasPressedThisFrame()) Interact();
                if (currentlyHeldObjectServer && (activate.WasPressedThisFrame() || activate.WasReleasedThisFrame())) currentlyHeldObjectServer.ItemActivate(true, activate.WasPressedThisFrame());
            }
            float yaw = transform.eulerAngles.y, pitch = gameplayCamera.transform.localEulerAngles.x;
            if (transform.position != sentPosition || yaw != sentYaw || pitch != sentPitch) { sentPosition = transform.position; sentYaw = yaw; sentPitch = pitch; GameSync.Pose(this); }
        }
        void Interact()
        {
            interactRay = new Ray(gameplayCamera.transform.position, gameplayCamera.transform.forward);
            if (Physics.Raycast(interactRay.origin, interactRay.direction, out var hit, grabDistance, Reach, QueryTriggerInteraction.Collide))
            {
                var trigger = hit.collider.GetComponent<InteractTrigger>();
                if (trigger && trigger.interactable) { trigger.Interact(transform); return; }
            }
            BeginGrabObject();
        }
        int FirstEmptyItemSlot(GrabbableObject item) => System.Array.FindIndex(ItemSlots, slot => !slot);
        void BeginGrabObject()
        {
            if (!Physics.Raycast(interactRay.origin, interactRay.direction, out var hit, grabDistance, Reach, QueryTriggerInteraction.Ignore)) return;
            var item = hit.collider.GetComponentInParent<GrabbableObject>(); int slot = FirstEmptyItemSlot(item);
            if (!item || !item.grabbable || item.isHeld || slot < 0) return;
            GameSync.Grab(this, item, slot); GameSync.Send(GameSync.Verb.Grab, GameSync.GrabBody(this, item, slot));
        }
        /// <summary>Drops the held item from the hand; it falls to the floor.</summary>
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            // placeObject, parentObjectTo, placePosition and matchRotationOfParent are ignored,
            // and the item always drops from the hand; the game places it at placePosition under
            // parentObjectTo when placeObject is true.
            var item = currentlyHeldObjectServer; if (!item) return;
            var at = localItemHolder.position; GameSync.Drop(this, item, at);
            GameSync.Send(GameSync.Verb.Drop, w => { w.Write(actualClientId); w.Write(item.NetworkObjectId); GameSync.Write(w, at); });
        }
    }
}
public class QuickMenuManager : MonoBehaviour { public bool isMenuOpen; }
public class Item : ScriptableObject
{
    public string itemName; public int itemId, creditsWorth, highestSalePercentage; public GameObject spawnPrefab; public float weight, grabAnimationTime, verticalOffset;
    public bool isScrap, twoHanded, twoHandedAnimation, canBeGrabbedBeforeGameStart, disallowUtilitySlot, saveItemVariable, requiresBattery, syncGrabFunction, syncDiscardFunction, allowDroppingAheadOfPlayer;
    public string throwAnim, pocketAnim, useAnim, grabAnim; public string[] toolTips; public List<ItemGroup> spawnPositionTypes;
    public Mesh[] meshVariants; public Material[] materialVariants; public AudioClip[] clinkAudios; public Sprite itemIcon;
    public Vector3 positionOffset, rotationOffset, restingRotation;
}
public class ItemGroup : ScriptableObject { }
public abstract class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties; public bool grabbable = true, grabbableToEnemies = true, isHeld, isPocketed, isInElevator, isInShipRoom, hasHitGround, reachedFloorTarget;
    public PlayerControllerB playerHeldBy; public Transform parentObject; public float fallTime, useCooldown; public Vector3 targetFloorPosition, startFallingPosition, originalScale;
    public MeshRenderer mainObjectRenderer; public Rigidbody propBody; public Collider[] propColliders;
    /// <summary>A held item follows the hand it is held in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void LateUpdate()
    {
        if (!isHeld || !parentObject) return;
        transform.rotation = parentObject.rotation * Quaternion.Euler(itemProperties.rotationOffset);
        transform.position = parentObject.position + parentObject.rotation * itemProperties.positionOffset;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void EnablePhysics(bool enable) { foreach (var c in propColliders ?? new Collider[0]) if (c) c.enabled = enable; }
    /// <summary>Lands the item on the floor below it at once.</summary>
    public void FallToGround(bool randomizePosition = false, bool snap = false, Vector3 target = default)
    {
        // Both landing flags are set at once; in the game the item only starts its fall here and
        // reaches targetFloorPosition over later frames.
        startFallingPosition = transform.position; fallTime = 1; hasHitGround = reachedFloorTarget = true;
        if (Physics.Raycast(transform.position + Vector3.up * .1f, Vector3.down, out var hit, 80, LayerMask.GetMask("Room", "Colliders", "Railing"), QueryTriggerInteraction.Ignore))
            transform.position = hit.point + Vector3.up * (itemProperties ? itemProperties.verticalOffset : 0);
        targetFloorPosition = transform.position;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual int GetItemDataToSave() => 0;
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void LoadItemSaveData(int saveData) { }
}
public class PhysicsProp : GrabbableObject { }
public class InteractEvent : UnityEvent<PlayerControllerB> { }
public class InteractEventFloat : UnityEvent<float> { }
public class InteractTrigger : MonoBehaviour
{
    public string hoverTip, disabledHoverTip, animationString; public Sprite hoverIcon, disabledHoverIcon;
    public bool oneHandedItemAllowed = true, twoHandedItemAllowed, interactable = true, holdInteraction, specialCharacterAnimation, stopAnimationManually, lockPlayerPosition, isPlayingSpecialAnimation;
    public Transform playerPositionNode; public PlayerControllerB lockedPlayer;
    public InteractEvent onInteract, onInteractEarly, onInteractEarlyOtherClients, onStopInteract, onCancelAnimation; public InteractEventFloat holdingInteractEvent;
    /// <summary>Starts the special animation (placing and locking the player at the node) and invokes onInteract.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Interact(Transform playerTransform)
    {
        if (!interactable) return;
        var player = playerTransform.GetComponent<PlayerControllerB>();
        onInteractEarly?.Invoke(player);
        if (specialCharacterAnimation)
        {
            isPlayingSpecialAnimation = true; lockedPlayer = player; player.inSpecialInteractAnimation = true; player.currentTriggerInAnimationWith = this;
            if (lockPlayerPosition && playerPositionNode) { playerTransform.position = playerPositionNode.position; playerTransform.rotation = Quaternion.Euler(0, playerPositionNode.eulerAngles.y, 0); }
        }
        onInteract?.Invoke(player);
    }
    public void StopSpecialAnimation()
    {
        if (!isPlayingSpecialAnimation) return;
        isPlayingSpecialAnimation = false;
        if (lockedPlayer) { lockedPlayer.inSpecialInteractAnimation = false; lockedPlayer.currentTriggerInAnimationWith = null; onStopInteract?.Invoke(lockedPlayer); }
        lockedPlayer = null;
    }
}
public class Terminal : NetworkBehaviour
{
    public bool terminalInUse; public Canvas terminalUIScreen; public TMP_InputField screenText; public Animator terminalUIAnimator; public InteractTrigger terminalTrigger;
    public void BeginUsingTerminal()
    {
        GameNetworkManager.Instance.localPlayerController.inTerminalMenu = true; screenText.ActivateInputField();
        SetTerminalInUseServerRpc(true); World.Report("[Game] terminal opened");
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void QuitTerminal()
    {
        GameNetworkManager.Instance.localPlayerController.inTerminalMenu = false; screenText.DeactivateInputField(); terminalTrigger.StopSpecialAnimation();
        SetTerminalInUseServerRpc(false); World.Report("[Game] terminal closed");
    }
    /// <summary>
    /// The name matches a server RPC, but this sets the flag on the calling peer and broadcasts a
    /// plain message; a Netcode ServerRpc runs on the host.
    /// </summary>
    void SetTerminalInUseServerRpc(bool inUse) { terminalInUse = inUse; GameSync.Send(GameSync.Verb.InUse, w => w.Write(inUse)); }
}
public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts; public Transform elevatorTransform, propsContainer; public Collider shipInnerRoomBounds; public bool shipIsLeaving;
    void Awake() => Instance = this;
    /// <summary>Host: replaces the items with those of the last save, each told its saved integer.</summary>
    public void LoadShipGrabbableItems()
    {
        foreach (var item in FindObjectsOfType<GrabbableObject>().Where(i => i.NetworkObject.IsSpawned && i.itemProperties)) item.NetworkObject.Despawn();
        // Reads the in-process list that SaveItemsInShip fills, not a save file, so a save lasts
        // only while the process runs and only on the peer that made it.
        foreach (var (prefab, position, data) in GameNetworkManager.saved)
        {
            var item = Instantiate(prefab, position, Quaternion.identity, propsContainer).GetComponent<GrabbableObject>();
            item.FallToGround(); item.NetworkObject.Spawn();
            if (item.itemProperties.saveItemVariable) item.LoadItemSaveData(data);
        }
    }
}
public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    internal static readonly List<(GameObject Prefab, Vector3 Position, int Data)> saved = new List<(GameObject, Vector3, int)>();
    void Awake() => Instance = this;
    /// <summary>Host: keeps every item's place and, where its item saves one, its integer.</summary>
    public void SaveItemsInShip()
    {
        saved.Clear();
        foreach (var item in FindObjectsOfType<GrabbableObject>().Where(i => i.NetworkObject.IsSpawned && i.itemProperties && !i.isHeld))
            saved.Add((item.itemProperties.spawnPrefab, item.transform.position, item.itemProperties.saveItemVariable ? item.GetItemDataToSave() : 0));
    }
}
public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }
    void Awake() => Instance = this;
    /// <summary>
    /// Only the header and body are reported; isWarning, useSave and prefsKey are ignored, so a tip
    /// that is meant to show only once per key shows every time.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") => World.Report($"[Tip] {headerText}: {bodyText}");
}
public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; private set; }
    public PlayerInput playerInput;
    void Awake() => Instance = this;
}
/// <summary>The game's own sync, in plain messages: player slots and poses, grabbing and dropping, the terminal in use, the ship leaving.</summary>
internal static class GameSync
{
    internal enum Verb : byte { Slot, Pose, Grab, Drop, InUse, Leaving }
    static NetworkManager Net => NetworkManager.Singleton;
    static StartOfRound Round => StartOfRound.Instance;
    internal static void Write(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
    static Vector3 Read(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    static byte[] Body(Verb verb, System.Action<BinaryWriter> write) { var s = new MemoryStream(); var w = new BinaryWriter(s); w.Write((byte)verb); write(w); return s.ToArray(); }
    internal static void Send(Verb verb, System.Action<BinaryWriter> write) { if (Net && Net.IsListening) Net.SendGame(Body(verb, write)); }
    static void SendTo(ulong client, Verb verb, System.Action<BinaryWriter> write) => Net.Send(client, NetworkManager.Frame.Game, Body(verb, write));
    static PlayerControllerB Player(ulong client) => Round.allPlayerScripts.FirstOrDefault(p => p.isPlayerControlled && p.actualClientId == client);
    static GrabbableObject Item(ulong id) => Net.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) && obj ? obj.GetComponent<GrabbableObject>() : null;
    internal static void Receive(ulong sender, BinaryReader r)
    {
        switch ((Verb)r.ReadByte())
        {
            case Verb.Slot: Slot(r.ReadInt32(), r.ReadUInt64(), r.ReadBoolean()); break;
            case Verb.Pose:
                {
                    var p = Player(r.ReadUInt64()); Vector3 at = Read(r); float yaw = r.ReadSingle(), pitch = r.ReadSingle();
                    if (p) { p.transform.position = at; p.transform.eulerAngles = new Vector3(0, yaw, 0); p.gameplayCamera.transform.localEulerAngles = new Vector3(pitch, 0, 0); }
                    break;
                }
            case Verb.Grab: { var p = Player(r.ReadUInt64()); var item = Item(r.ReadUInt64()); int slot = r.ReadInt32(); if (p && item) Grab(p, item, slot); break; }
            case Verb.Drop: { var p = Player(r.ReadUInt64()); var item = Item(r.ReadUInt64()); var at = Read(r); if (p && item) Drop(p, item, at); break; }
            case Verb.InUse: { var t = Object.FindObjectOfType<Terminal>(); bool inUse = r.ReadBoolean(); if (t) t.terminalInUse = inUse; break; }
            case Verb.Leaving: Round.shipIsLeaving = r.ReadBoolean(); break;
        }
    }
    internal static void Grab(PlayerControllerB p, GrabbableObject item, int slot)
    {
        if (p.currentlyHeldObjectServer) p.currentlyHeldObjectServer.isPocketed = true;
        p.ItemSlots[slot] = item; p.currentlyHeldObjectServer = item;
        item.isHeld = true; item.isPocketed = false; item.playerHeldBy = p; item.parentObject = p.localItemHolder; item.NetworkObject.OwnerClientId = p.actualClientId;
        item.EnablePhysics(false);
    }
    internal static void Drop(PlayerControllerB p, GrabbableObject item, Vector3 at)
    {
        int slot = System.Array.IndexOf(p.ItemSlots, item); if (slot >= 0) p.ItemSlots[slot] = null;
        if (p.currentlyHeldObjectServer == item) p.currentlyHeldObjectServer = p.ItemSlots.FirstOrDefault(i => i);
        if (p.currentlyHeldObjectServer) p.currentlyHeldObjectServer.isPocketed = false;
        item.isHeld = false; item.playerHeldBy = null; item.parentObject = null;
        bool inShip = Round.shipInnerRoomBounds.bounds.Contains(at); item.isInShipRoom = item.isInElevator = inShip;
        item.transform.SetParent(inShip ? Round.elevatorTransform : Round.propsContainer, true); item.transform.position = at;
        item.EnablePhysics(true); item.FallToGround();
    }
    static System.Action<BinaryWriter> SlotBody(int slot, ulong client, bool controlled) => w => { w.Write(slot); w.Write(client); w.Write(controlled); };
    static System.Action<BinaryWriter> PoseBody(PlayerControllerB p) => w => { w.Write(p.actualClientId); Write(w, p.transform.position); w.Write(p.transform.eulerAngles.y); w.Write(p.gameplayCamera.transform.localEulerAngles.x); };
    internal static System.Action<BinaryWriter> GrabBody(PlayerControllerB p, GrabbableObject item, int slot) => w => { w.Write(p.actualClientId); w.Write(item.NetworkObjectId); w.Write(slot); };
    internal static void Pose(PlayerControllerB p) => Send(Verb.Pose, PoseBody(p));
    internal static void Leaving(bool leaving) { Round.shipIsLeaving = leaving; Send(Verb.Leaving, w => w.Write(leaving)); }
    /// <summary>Host: tells a new client the game as it stands, then gives it the first free slot.</summary>
    internal static void Joined(ulong client)
    {
        if (!Round) return;
        if (client != NetworkManager.ServerClientId)
        {
            var players = Round.allPlayerScripts;
            for (int i = 0; i < players.Length; i++) if (players[i].isPlayerControlled) SendTo(client, Verb.Slot, SlotBody(i, players[i].actualClientId, true));
            foreach (var p in players.Where(p => p.isPlayerControlled)) SendTo(client, Verb.Pose, PoseBody(p));
            foreach (var p in players) for (int i = 0; i < p.ItemSlots.Length; i++) if (p.ItemSlots[i]) SendTo(client, Verb.Grab, GrabBody(p, p.ItemSlots[i], i));
            var terminal = Object.FindObjectOfType<Terminal>();
            SendTo(client, Verb.InUse, w => w.Write(terminal && terminal.terminalInUse)); SendTo(client, Verb.Leaving, w => w.Write(Round.shipIsLeaving));
        }
        int free = System.Array.FindIndex(Round.allPlayerScripts, p => !p.isPlayerControlled);
        if (free < 0) return;
        Slot(free, client, true); Send(Verb.Slot, SlotBody(free, client, true));
    }
    internal static void Left(ulong client)
    {
        int slot = System.Array.FindIndex(Round ? Round.allPlayerScripts : new PlayerControllerB[0], p => p.isPlayerControlled && p.actualClientId == client);
        if (slot < 0) return;
        Slot(slot, client, false); Send(Verb.Slot, SlotBody(slot, client, false));
    }
    internal static void Ended() { if (Round) for (int i = 0; i < Round.allPlayerScripts.Length; i++) Slot(i, 0, false); }
    static void Slot(int slot, ulong client, bool controlled)
    {
        var p = Round.allPlayerScripts[slot];
        p.actualClientId = client; p.isPlayerControlled = controlled; p.NetworkObject.OwnerClientId = client;
        if (controlled) { p.transform.position = Scene.SpawnPoint(slot); p.transform.rotation = Quaternion.identity; }
        var game = GameNetworkManager.Instance;
        if (controlled && client == Net.LocalClientId) game.localPlayerController = p;
        else if (game.localPlayerController == p) game.localPlayerController = null;
    }
}
