/*
 * Runs a host-authoritative sync layer for portable terminal devices on top of named network
 * messages. A per-frame Tick attaches to the current NetworkManager and registers the handlers. On
 * the host it then scans spawned devices, finishes pending deployments and expires the terminal
 * lease; clients instead send hellos until the host answers with a full state dump and a synced
 * flag. Player input becomes Deploy, Pack, Use, Release and Ping requests through Submit, which
 * the host handles in place and clients send as messages; the host then pushes DeviceState and
 * lease updates to every other client. Shared state lives in States, pendingDeployment and the
 * lease fields, and Detach wipes all of it whenever the network session changes.
 */
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace PortableTerminal
{
    [BepInPlugin(Id, "Portable Terminal", Version)]
    [BepInDependency("evaisa.lethallib", "1.2.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "fenvalio.portableterminal";
        public const string Version = "0.2.2";
        /// <summary>
        /// Every message name starts with Id and ends with a version suffix, so a peer registered
        /// under a different suffix never receives these payloads.
        /// </summary>
        const string Hello = Id + ".hello.v1", RequestName = Id + ".request.v1", StateName = Id + ".state.v1", LeaseName = Id + ".lease.v1", PickupName = Id + ".pickup.v1";
        const string SoundName = Id + ".sound.v2", SyncedName = Id + ".synced.v1";
        internal static Plugin Instance;
        internal TerminalBridge Bridge;
        NetworkManager network; Harmony harmony; Runner runner;
        /// <summary>
        /// Throttle deadlines compared against Time.unscaledTime, where zero means due now. synced
        /// turns true once the host confirms the initial state dump, and that ends the hello
        /// retries.
        /// </summary>
        float nextHello, nextHeartbeat, nextHostScan, nextErrorLog; bool synced;
        /// <summary>
        /// The last lease token a release was sent for, and when it may be sent again, so
        /// ReleaseLocal sends at most one release per half second per token.
        /// </summary>
        uint releasedToken; float releaseRetryAt;
        /// <summary>
        /// sequence grows by one per Submit and is checked by the host's RequestGate; hoverDevice,
        /// holdStarted and holding are rebuilt each InputTick and only feed DrawGUI.
        /// </summary>
        uint sequence; ulong? hoverDevice; float holdStarted; bool holding; GUIStyle promptStyle;
        /// <summary>
        /// Local copy of the host's lease: who holds the ship terminal, through which device, and
        /// under which token. BroadcastLease writes these on the host and ReceiveLease writes them
        /// on clients.
        /// </summary>
        internal ulong? LeaseOwner, LeaseDevice; internal uint LeaseToken; internal bool AllowProxyInteraction;
        /// <summary>
        /// Latest DeviceState per network object id. The host's copy is authoritative; clients
        /// overwrite entries from state messages, and ApplyStates pushes them onto markers.
        /// </summary>
        internal readonly Dictionary<ulong, DeviceState> States = new Dictionary<ulong, DeviceState>();
        /// <summary>
        /// Host only: deploy requests waiting for the item to leave the requester's hands and
        /// inventory, keyed by device id and holding the requester and a deadline two seconds after
        /// the request.
        /// </summary>
        readonly Dictionary<ulong, (ulong Player, float Expires)> pendingDeployment = new Dictionary<ulong, (ulong Player, float Expires)>();
        readonly RequestGate requests = new RequestGate();
        readonly TapHold gesture = new TapHold();
        readonly TerminalLease lease = new TerminalLease();
        /// <summary>
        /// Private game method reached by reflection; callers treat a negative result from
        /// EmptySlot as a full inventory.
        /// </summary>
        static readonly MethodInfo EmptySlotMethod = AccessTools.Method(typeof(PlayerControllerB), "FirstEmptyItemSlot");
        internal bool Server => network && network.IsServer;
        internal PlayerControllerB Local => GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
        /// <summary>
        /// Found by a scene search on every access.
        /// </summary>
        internal Terminal ShipTerminal => Object.FindObjectOfType<Terminal>();
        static int EmptySlot(PlayerControllerB player, GrabbableObject item) => (int)EmptySlotMethod.Invoke(player, new object[] { item });
        void Awake()
        {
            Instance = this; Bridge = new TerminalBridge(this); TerminalAudio.Load(); PortableItem.Register();
            harmony = new Harmony(Id); harmony.PatchAll();
            // The runner object is hidden and kept across scene loads, and AutoPickup coroutines
            // are started on it.
            var runnerObject = new GameObject("PortableTerminal.Runner"); runnerObject.hideFlags = HideFlags.HideAndDontSave; Object.DontDestroyOnLoad(runnerObject);
            runner = runnerObject.AddComponent<Runner>();
            Logger.LogInfo($"Portable Terminal {Version} loaded. Price: 250 credits. Host and all clients must install it.");
        }
        internal void LogInfo(string text) => Logger.LogInfo(text);
        internal void Error(string text, System.Exception ex) => Logger.LogError(text + ": " + ex);
        /// <summary>
        /// First detaches from a NetworkManager that was replaced or stopped, then attaches to the
        /// current one and registers all handlers once. Hosts rescan every 0.15 s, and unsynced
        /// clients send a one-byte hello every 2 s until ReceiveSynced arrives. Each stage runs
        /// inside Guard, so one stage throwing does not stop the others.
        /// </summary>
        internal void Tick()
        {
            var current = NetworkManager.Singleton;
            // Detaching first keeps handlers and state from an earlier session out of a new one;
            // afterwards network is null, so the block below registers again.
            if (network && (network != current || !network.IsListening)) Detach();
            if (!current || !current.IsListening || current.CustomMessagingManager is null) return;
            if (!network)
            {
                network = current;
                var messages = current.CustomMessagingManager;
                messages.RegisterNamedMessageHandler(SoundName, ReceiveSound);
                messages.RegisterNamedMessageHandler(Hello, ReceiveHello);
                messages.RegisterNamedMessageHandler(RequestName, ReceiveRequest);
                messages.RegisterNamedMessageHandler(StateName, ReceiveState);
                messages.RegisterNamedMessageHandler(LeaseName, ReceiveLease);
                messages.RegisterNamedMessageHandler(PickupName, ReceivePickup);
                messages.RegisterNamedMessageHandler(SyncedName, ReceiveSynced);
                // Zeroing the timers makes the first host scan or hello happen on this same frame.
                nextHello = nextHostScan = 0;
                LogInfo(Server ? "Connected as host." : "Connected as client.");
            }
            if (Server && Time.unscaledTime >= nextHostScan)
            {
                nextHostScan = Time.unscaledTime + 0.15f;
                Guard("Host update", HostTick);
            }
            else if (!Server && !synced && current.IsConnectedClient && Time.unscaledTime >= nextHello)
            {
                nextHello = Time.unscaledTime + 2;
                using var writer = new FastBufferWriter(1, Allocator.Temp);
                // The payload is the protocol byte that ReceiveHello requires to be 1.
                byte version = 1; writer.WriteValueSafe(version); Send(Hello, NetworkManager.ServerClientId, writer);
            }
            Guard("Applying device state", ApplyStates);
            Guard("Terminal session update", Bridge.Tick);
            // The lease owner pings once per second with its token, and the host passes each ping
            // to lease.Touch.
            if (LeaseOwner == network.LocalClientId && LeaseDevice is ulong device && Time.unscaledTime >= nextHeartbeat)
            {
                nextHeartbeat = Time.unscaledTime + 1;
                Submit(Request.Ping, device, LeaseToken);
            }
            Guard("Input update", InputTick);
        }

        /// <summary>
        /// Iterates over a snapshot of States. A marker is updated only when its Revision differs
        /// from the stored one, so each state is applied once; a state whose object is not spawned
        /// yet waits until Find succeeds.
        /// </summary>
        void ApplyStates()
        {
            foreach (var state in States.Values.ToArray())
            {
                var marker = Find(state.Id);
                if (marker && marker.Revision != state.Revision) marker.Apply(state);
            }
        }

        void Guard(string what, System.Action action)
        {
            // Exceptions are swallowed, and at most one is logged every 5 seconds across all
            // guarded stages, so a failure repeating every frame does not flood the log.
            try { action(); } catch (System.Exception ex) { if (Time.unscaledTime >= nextErrorLog) { nextErrorLog = Time.unscaledTime + 5; Error(what, ex); } }
        }

        internal PortableMarker Find(ulong id)
        {
            // Returns null when not attached, when the id is not spawned, or when the object has
            // no PortableMarker.
            return network && network.SpawnManager != null && network.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) && obj ? obj.GetComponent<PortableMarker>() : null;
        }

        /// <summary>
        /// Every spawned network object that carries a PortableMarker; it needs network to be set,
        /// which holds whenever HostTick runs from Tick.
        /// </summary>
        IEnumerable<PortableMarker> Devices() => network.SpawnManager.SpawnedObjects.Values.Where(obj => obj && obj.IsSpawned).Select(obj => obj.GetComponent<PortableMarker>()).Where(marker => marker);

        PlayerControllerB Player(ulong client)
        {
            // Matches on actualClientId and skips slots that are not player controlled, so an
            // unused or disconnected slot gives null.
            return StartOfRound.Instance ? StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p => p && p.actualClientId == client && p.isPlayerControlled) : null;
        }

        /// <summary>
        /// Host upkeep in four passes: record new devices and re-deploy restored ones, finish
        /// pending deployments, drop states for despawned objects, and end the lease. The lease
        /// ends if its holder died or moved more than 4 units from the device, if the device is
        /// gone or packed, or if the lease expired.
        /// </summary>
        void HostTick()
        {
            var round = StartOfRound.Instance; if (!round) return;
            foreach (var marker in Devices().ToArray())
            {
                var grab = marker.GetComponent<GrabbableObject>(); var networkObject = marker.GetComponent<NetworkObject>();
                // The first time the host sees a device, it records it as packed at its current
                // pose, one revision above the marker's.
                if (!States.ContainsKey(networkObject.NetworkObjectId))
                {
                    var state = MakeState(marker, false, marker.transform.position, marker.transform.eulerAngles);
                    States[networkObject.NetworkObjectId] = state; marker.Apply(state);
                }
                // A device flagged to come back deployed waits until it is not held and 0.75 s
                // have passed since Created. RestoreYaw is relative to the ship, so it is added to
                // the elevator's current yaw, and the re-deploy plays no sound.
                if (marker.RestoreDeployed && !grab.isHeld && Time.unscaledTime > marker.Created + 0.75f)
                {
                    marker.RestoreDeployed = false;
                    var rotation = marker.RestoreYaw.HasValue ? new Vector3(0, round.elevatorTransform.eulerAngles.y + marker.RestoreYaw.Value, 0) : marker.transform.eulerAngles;
                    marker.RestoreYaw = null; Change(marker, true, marker.transform.position, rotation, false);
                }
            }
            foreach (var pending in pendingDeployment.ToArray())
            {
                var marker = Find(pending.Key); var player = Player(pending.Value.Player);
                // The entry is dropped when the device or player is gone, the player died, or the
                // two-second window has passed.
                if (!marker || !player || player.isPlayerDead || Time.unscaledTime > pending.Value.Expires) { pendingDeployment.Remove(pending.Key); continue; }
                // Keeps waiting while the item is still held or still in the requester's
                // inventory, that is, until the drop from DeployHeld has reached the host.
                if (marker.GetComponent<GrabbableObject>().isHeld || InventoryContains(player, pending.Key)) continue;
                // Places it on the floor 1.45 units in front of the player, facing the player's
                // yaw.
                Change(marker, true, FloorPoint(player, 1.45f), new Vector3(0, player.transform.eulerAngles.y, 0));
                pendingDeployment.Remove(pending.Key);
            }
            // Forget states of objects that no longer exist, so a later hello is not answered with
            // them.
            foreach (var id in States.Keys.ToArray()) if (!Find(id)) States.Remove(id);
            if (lease.Owner != null)
            {
                var player = Player(lease.Owner.Value); var marker = Find(lease.Device.Value);
                if (!player || player.isPlayerDead || !marker || !marker.Deployed || Vector3.Distance(player.transform.position, marker.transform.position) > 4f || lease.Expired(Time.unscaledTime)) EndLease();
            }
        }

        static bool InventoryContains(PlayerControllerB player, ulong id) =>
            (player.ItemSlots != null && player.ItemSlots.Any(item => item && item.NetworkObjectId == id)) || (player.ItemOnlySlot && player.ItemOnlySlot.NetworkObjectId == id);

        /// <summary>
        /// Starts 0.8 units above the spot that lies ahead units forward. If a wall blocks the line
        /// from waist height to that spot, the start moves back 0.55 from the hit and up 0.6. It
        /// then casts down up to 3 units and lifts the hit by 0.08. For example, ahead 1.45 with
        /// open floor at y 0 gives a point 1.45 forward at y 0.08. With no floor hit it falls back
        /// to 0.65 forward at the player's height plus 0.08.
        /// </summary>
        static Vector3 FloorPoint(PlayerControllerB player, float ahead)
        {
            Vector3 origin = player.transform.position + player.transform.forward * ahead + Vector3.up * 0.8f;
            if (Physics.Linecast(player.transform.position + Vector3.up * 0.5f, origin, out var forward, LayerMask.GetMask("Room", "Colliders"), QueryTriggerInteraction.Ignore))
                origin = forward.point - player.transform.forward * 0.55f + Vector3.up * 0.6f;
            if (Physics.Raycast(origin, Vector3.down, out var hit, 3, LayerMask.GetMask("Room", "Colliders", "Railing"), QueryTriggerInteraction.Ignore))
                return hit.point + Vector3.up * 0.08f;
            return player.transform.position + player.transform.forward * 0.65f + Vector3.up * 0.08f;
        }

        /// <summary>
        /// Inside the ship bounds the position is stored relative to the elevator and the
        /// elevator's Euler angles are subtracted from the rotation; outside the ship both stay in
        /// world space. Revision is always marker.Revision + 1, so ApplyStates sees the difference
        /// and applies the new state.
        /// </summary>
        DeviceState MakeState(PortableMarker marker, bool deployed, Vector3 world, Vector3 rotation)
        {
            var round = StartOfRound.Instance;
            bool inShip = round.shipInnerRoomBounds.bounds.Contains(world);
            Vector3 local = inShip ? round.elevatorTransform.InverseTransformPoint(world) : world;
            if (inShip) rotation -= round.elevatorTransform.eulerAngles;
            return new DeviceState
            {
                Id = marker.GetComponent<NetworkObject>().NetworkObjectId, Revision = marker.Revision + 1, Deployed = deployed,
                InShip = inShip, X = local.x, Y = local.y, Z = local.z, Pitch = rotation.x, Yaw = rotation.y, Roll = rotation.z
            };
        }

        /// <summary>
        /// Host only. Builds the next state, stores it, applies it locally, sends it to every other
        /// client, and may play the deploy or pack sound 1.6 units above the position.
        /// TransitionSound is given the marker's Deployed flag as it was before Apply, together
        /// with the new flag and audible.
        /// </summary>
        void Change(PortableMarker marker, bool deployed, Vector3 position, Vector3 rotation, bool audible = true)
        {
            bool transition = TransitionSound.ShouldPlay(marker.Deployed, deployed, audible);
            var state = MakeState(marker, deployed, position, rotation);
            States[state.Id] = state; marker.Apply(state);
            foreach (var client in network.ConnectedClientsIds) if (client != network.LocalClientId) SendState(client, state);
            if (transition) PlayTransition(position + Vector3.up * 1.6f, deployed);
            Logger.LogInfo($"Portable terminal {state.Id}: {(deployed ? "deployed" : "packed")}.");
        }

        /// <summary>
        /// Plays the sound locally, then sends each other client 13 bytes: a mode byte (1 for
        /// deploy, 0 for pack) and the three position floats.
        /// </summary>
        void PlayTransition(Vector3 position, bool deploying)
        {
            TerminalAudio.Play(position, deploying);
            foreach (var client in network.ConnectedClientsIds)
            {
                if (client == network.LocalClientId) continue;
                using var writer = new FastBufferWriter(13, Allocator.Temp);
                byte mode = (byte)(deploying ? 1 : 0);
                writer.WriteValueSafe(mode); writer.WriteValueSafe(position.x); writer.WriteValueSafe(position.y); writer.WriteValueSafe(position.z);
                Send(SoundName, client, writer);
            }
        }

        void ReceiveSound(ulong sender, FastBufferReader reader)
        {
            // Accepted only on clients, only from the host, and only with exactly 13 unread bytes;
            // a mode above 1 or a coordinate that is NaN or infinite is ignored.
            if (Server || sender != NetworkManager.ServerClientId || reader.Length - reader.Position != 13 ||
                !reader.TryBeginRead(13)) return;
            reader.ReadValueSafe(out byte mode); reader.ReadValueSafe(out float x); reader.ReadValueSafe(out float y); reader.ReadValueSafe(out float z);
            if (mode <= 1 && !float.IsNaN(x) && !float.IsInfinity(x) && !float.IsNaN(y) && !float.IsInfinity(y) && !float.IsNaN(z) && !float.IsInfinity(z))
                TerminalAudio.Play(new Vector3(x, y, z), mode == 1);
        }

        /// <summary>
        /// Client side of setting the item down: only an owning, living local player who holds the
        /// item in inventory and is not in the terminal menu may deploy. It sends Deploy first and
        /// then drops the item; HostTick places the item once the host sees that drop.
        /// </summary>
        internal void DeployHeld(GrabbableObject grab)
        {
            var player = Local;
            if (!network || !player || !player.IsOwner || player.isPlayerDead || !grab.isHeld || !InventoryContains(player, grab.NetworkObjectId) || player.inTerminalMenu) return;
            if (!StartOfRound.Instance || StartOfRound.Instance.shipIsLeaving) { HUDManager.Instance.DisplayTip("Cannot deploy", "The terminal cannot be deployed while the ship is leaving."); return; }
            Submit(Request.Deploy, grab.NetworkObjectId); player.DiscardHeldObject(false);
        }

        /// <summary>
        /// Raycasts 3.5 units from the camera for a deployed device and feeds the Interact action
        /// into the TapHold gesture. A Tap becomes a Use request and a Hold becomes a Pack request,
        /// after local checks that match the host's own. Any blocking menu or chat cancels the
        /// gesture.
        /// </summary>
        void InputTick()
        {
            // Reset each frame, so the prompt goes away as soon as the player looks off the device
            // or input is blocked.
            hoverDevice = null; holding = false;
            var player = Local; if (!player || player.isPlayerDead || !player.isPlayerControlled || player.inTerminalMenu || player.isTypingChat || player.quickMenuManager.isMenuOpen) { gesture.Cancel(); return; }
            var action = IngamePlayerSettings.Instance ? IngamePlayerSettings.Instance.playerInput.actions.FindAction("Interact", false) : null;
            if (action is null) return;
            PortableMarker hovered = null;
            if (Physics.Raycast(player.gameplayCamera.transform.position, player.gameplayCamera.transform.forward, out var hit, 3.5f,
                LayerMask.GetMask("InteractableObject", "Props", "Room", "Colliders"), QueryTriggerInteraction.Collide))
                hovered = hit.collider.GetComponentInParent<PortableMarker>();
            // A packed device counts as nothing hovered.
            ulong? device = hovered && hovered.Deployed ? hovered.GetComponent<NetworkObject>().NetworkObjectId : null;
            hoverDevice = device;
            // holdStarted and holding only drive the progress bar; the gesture is given its own
            // time and button states.
            if (device != null) { if (action.WasPressedThisFrame()) holdStarted = Time.unscaledTime; holding = action.IsPressed(); }
            var result = gesture.Tick(device, action.WasPressedThisFrame(), action.IsPressed(), action.WasReleasedThisFrame(), Time.unscaledTime);
            if (result != GestureResult.None && device is ulong id)
            {
                // The device tied to the lease cannot be packed; Handle refuses the same case with
                // LeaseDevice != id.
                if (result == GestureResult.Hold && LeaseDevice == id) { HUDManager.Instance.DisplayTip("Terminal in use", "Someone is using this portable terminal."); return; }
                // Use is refused while any lease exists or the ship terminal is in use, matching
                // the host's checks.
                if (result == GestureResult.Tap && (LeaseOwner != null || ShipTerminal && ShipTerminal.terminalInUse)) { HUDManager.Instance.DisplayTip("Terminal busy", "Someone is already using the shared ship terminal."); return; }
                if (result == GestureResult.Hold && hovered && EmptySlot(player, hovered.GetComponent<GrabbableObject>()) < 0)
                { HUDManager.Instance.DisplayTip("Inventory full", "Free an inventory slot before packing up the terminal."); return; }
                Submit(result == GestureResult.Hold ? Request.Pack : Request.Use, id);
            }
        }

        internal void LateTick() => Bridge?.LateTick();


        /// <summary>
        /// Draws the prompt while a deployed device is hovered. The box sits at 73% of screen
        /// height and scales with screen height over 1080, clamped to 0.7–2. Example: at 1440 high
        /// the scale is 1.33, the box is about 587 by 128, and the font is 23. The hold bar fills
        /// over 0.8 s.
        /// </summary>
        internal void DrawGUI()
        {
            if (hoverDevice is null || !network) return;
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2), width = Mathf.Min(440 * scale, Screen.width - 24);
            var rect = new Rect((Screen.width - width) * .5f, Screen.height * .73f, width, 96 * scale);
            GUI.Box(rect, "");
            // Created on first use because GUI.skin is only valid during OnGUI; the font size is
            // reset on every call so it follows the resolution.
            promptStyle ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = true };
            promptStyle.fontSize = Mathf.RoundToInt(17 * scale);
            // True when the hovered device is the leased one, whoever holds the lease.
            bool mine = LeaseDevice == hoverDevice;
            GUI.Label(rect, mine ? "PORTABLE TERMINAL\nTerminal in use" : LeaseOwner != null ? "Ship terminal busy. Hold to pick up" : "Tap interact to use the terminal. Hold to pick up", promptStyle);
            if (holding && !mine)
            {
                var color = GUI.color; GUI.color = new Color(.45f, .95f, .65f);
                GUI.DrawTexture(new Rect(rect.x + 8, rect.yMax - 6 * scale, (rect.width - 16) * Mathf.Clamp01((Time.unscaledTime - holdStarted) / .8f), 3 * scale), Texture2D.whiteTexture);
                GUI.color = color;
            }
        }

        /// <summary>
        /// Asks the host to end the local player's lease. Calls within half a second for the same
        /// token are dropped, and after that the same release is sent again.
        /// </summary>
        internal void ReleaseLocal()
        {
            if (network && LeaseOwner == network.LocalClientId && LeaseDevice is ulong device)
            {
                // Retry transient local release packets; the host independently clears
                // an orphaned lease when its owner disappears or leaves the area.
                if (releasedToken == LeaseToken && Time.unscaledTime < releaseRetryAt) return;
                releasedToken = LeaseToken; releaseRetryAt = Time.unscaledTime + .5f;
                Submit(Request.Release, device, LeaseToken);
            }
        }

        /// <summary>
        /// Each request gets a new sequence number for RequestGate. The host handles it in place
        /// under its own client id; clients send 17 bytes: action byte, 8-byte id, 4-byte sequence
        /// and 4-byte token. The token is 0 except for Ping and Release.
        /// </summary>
        void Submit(Request action, ulong id, uint token = 0)
        {
            if (!network) return;
            uint seq = ++sequence;
            if (Server) { Handle(network.LocalClientId, action, id, seq, token); return; }
            using var writer = new FastBufferWriter(17, Allocator.Temp);
            byte value = (byte)action;
            writer.WriteValueSafe(value); writer.WriteValueSafe(id); writer.WriteValueSafe(seq); writer.WriteValueSafe(token);
            Send(RequestName, NetworkManager.ServerClientId, writer);
        }

        void ReceiveRequest(ulong sender, FastBufferReader reader)
        {
            if (!Server) return;
            // Shorter payloads are dropped. Any byte is cast to Request, and an unknown action
            // matches no case in Handle's switch.
            if (reader.TryBeginRead(17))
            {
                reader.ReadValueSafe(out byte action); reader.ReadValueSafe(out ulong id); reader.ReadValueSafe(out uint seq); reader.ReadValueSafe(out uint token);
                Handle(sender, (Request)action, id, seq, token);
            }
        }

        /// <summary>
        /// The sender must be connected and pass RequestGate, with a minimum interval of 0.05 for
        /// most actions and 0 for Release and Ping. Release and Ping then need only the matching
        /// lease. The other actions need a living player within 3.5 units of the device while the
        /// ship is not leaving.
        /// </summary>
        void Handle(ulong sender, Request action, ulong id, uint seq, uint token)
        {
            double minimum = action is Request.Release or Request.Ping ? 0 : 0.05;
            if (!network || !Server || !network.ConnectedClients.ContainsKey(sender) || !requests.TryAccept(sender, seq, Time.unscaledTime, minimum)) return;
            // A release from someone else or with an old token is ignored, so it cannot end a
            // newer lease.
            if (action == Request.Release && lease.Owner == sender && lease.Token == token) { EndLease(); return; }
            if (action == Request.Ping) { lease.Touch(sender, token, Time.unscaledTime); return; }
            var player = Player(sender); var marker = Find(id);
            if (!player || player.isPlayerDead || !marker || !StartOfRound.Instance || StartOfRound.Instance.shipIsLeaving || Vector3.Distance(player.transform.position, marker.transform.position) > 3.5f) return;
            var grab = marker.GetComponent<GrabbableObject>();
            switch (action)
            {
                case Request.Deploy:
                    // The requester must own the network object or carry it. Placement happens
                    // later in HostTick once the item is dropped, and the entry is abandoned after
                    // 2 s.
                    if (!marker.Deployed && (grab.NetworkObject.OwnerClientId == sender || InventoryContains(player, id)))
                        pendingDeployment[id] = (sender, Time.unscaledTime + 2);
                    break;
                case Request.Pack:
                    // Needs the device deployed, not tied to the lease, and a free slot in the
                    // requester's inventory. The device is set down 0.7 ahead of the player, and
                    // the requester is then told to pick it up.
                    if (marker.Deployed && LeaseDevice != id && EmptySlot(player, grab) >= 0)
                    {
                        Change(marker, false, FloorPoint(player, .7f), new Vector3(0, player.transform.eulerAngles.y, 0));
                        if (sender == network.LocalClientId) runner.StartCoroutine(AutoPickup(id, marker.Revision));
                        else
                        {
                            using var writer = new FastBufferWriter(12, Allocator.Temp);
                            // 12 bytes: the device id and the marker's revision after Change, so
                            // AutoPickup waits until the client has that state.
                            writer.WriteValueSafe(id); writer.WriteValueSafe(marker.Revision); Send(PickupName, sender, writer);
                        }
                    }
                    break;
                case Request.Use:
                    var ship = ShipTerminal;
                    // Succeeds only when no lease exists, the ship terminal and its trigger are
                    // free, and lease.Acquire accepts; the lease then goes to every client, the
                    // host included.
                    if (marker.Deployed && ship && !ship.terminalInUse && !lease.Owner.HasValue && !Bridge.ShipTriggerBusy(ship) && lease.Acquire(sender, id, Time.unscaledTime))
                        BroadcastLease();
                    break;
            }
        }

        /// <summary>
        /// Waits up to 2 s for the device to show as packed at or past the given revision, then
        /// waits one more frame. It then aims the camera and the private interact ray at the
        /// collider's center and calls the game's grab method. The finally block restores the
        /// camera rotation and the ray even if the grab throws.
        /// </summary>
        IEnumerator AutoPickup(ulong id, uint revision)
        {
            float timeout = Time.unscaledTime + 2;
            PortableMarker marker;
            while (true)
            {
                marker = Find(id);
                if (marker && !marker.Deployed && marker.Revision >= revision) break;
                if (Time.unscaledTime > timeout) yield break;
                yield return null;
            }
            yield return null;
            var player = Local; if (!player || player.isPlayerDead || EmptySlot(player, marker.GetComponent<GrabbableObject>()) < 0) yield break;
            var camera = player.gameplayCamera.transform;
            var rotation = camera.rotation;
            var ray = RayField.GetValue(player);
            try
            {
                // Pushes the transform changes just applied into physics, so the collider bounds
                // used for aiming match the packed position.
                Physics.SyncTransforms();
                Vector3 target = marker.GetComponent<BoxCollider>().bounds.center;
                camera.LookAt(target);
                RayField.SetValue(player, new Ray(camera.position, (target - camera.position).normalized));
                GrabMethod.Invoke(player, null);
            }
            finally
            {
                camera.rotation = rotation;
                RayField.SetValue(player, ray);
            }
        }

        static readonly MethodInfo GrabMethod = AccessTools.Method(typeof(PlayerControllerB), "BeginGrabObject");
        static readonly FieldInfo RayField = AccessTools.Field(typeof(PlayerControllerB), "interactRay");

        void ReceivePickup(ulong sender, FastBufferReader reader)
        {
            // Clients accept pickup orders only from the host.
            if (Server || sender != NetworkManager.ServerClientId || !reader.TryBeginRead(12)) return;
            reader.ReadValueSafe(out ulong id); reader.ReadValueSafe(out uint revision);
            runner.StartCoroutine(AutoPickup(id, revision));
        }

        /// <summary>
        /// Sends the encoded bytes unchanged; ReceiveState accepts only exactly DeviceState.Size.
        /// </summary>
        void SendState(ulong client, DeviceState state)
        {
            var bytes = state.Encode(); using var writer = new FastBufferWriter(bytes.Length, Allocator.Temp);
            writer.WriteBytesSafe(bytes); Send(StateName, client, writer);
        }

        void ReceiveState(ulong sender, FastBufferReader reader)
        {
            // Anything other than exactly DeviceState.Size unread bytes from the host is dropped,
            // and Decode can still reject the content.
            if (Server || sender != NetworkManager.ServerClientId || reader.Length - reader.Position != DeviceState.Size ||
                !reader.TryBeginRead(DeviceState.Size)) return;
            var bytes = new byte[DeviceState.Size]; reader.ReadBytesSafe(ref bytes, bytes.Length);
            if (DeviceState.Decode(bytes, out var state)) States[state.Id] = state;
        }

        /// <summary>
        /// Answers a hello with every known state, the current lease, and then a synced message. A
        /// hello with a version other than 1 gets no reply, so that client keeps retrying every 2
        /// s.
        /// </summary>
        void ReceiveHello(ulong sender, FastBufferReader reader)
        {
            if (!Server || !network.ConnectedClients.ContainsKey(sender) || !reader.TryBeginRead(1)) return;
            reader.ReadValueSafe(out byte version); if (version != 1) return;
            foreach (var state in States.Values) SendState(sender, state); SendLease(sender);
            using var ready = new FastBufferWriter(1, Allocator.Temp); byte one = 1; ready.WriteValueSafe(one); Send(SyncedName, sender, ready);
        }

        /// <summary>
        /// Ends the client's hello loop; only the host can set it.
        /// </summary>
        void ReceiveSynced(ulong sender, FastBufferReader reader) { if (!Server && sender == NetworkManager.ServerClientId) synced = true; }

        /// <summary>
        /// Clears the lease and broadcasts it empty, then calls the ship terminal's private server
        /// RPC to mark it not in use. A failure in that reflective call is logged, not thrown.
        /// </summary>
        void EndLease()
        {
            lease.Clear(); BroadcastLease();
            var ship = ShipTerminal; if (!ship) return;
            try { AccessTools.Method(typeof(Terminal), "SetTerminalInUseServerRpc").Invoke(ship, new object[] { false }); }
            catch (System.Exception ex) { Error("Clearing shared terminal busy state", ex); }
        }

        void BroadcastLease()
        {
            // Applied locally first, so the host's own Bridge closes on a change just as the
            // clients' do.
            ApplyLease(lease.Owner, lease.Device, lease.Token);
            foreach (var client in network.ConnectedClientsIds) if (client != network.LocalClientId) SendLease(client);
        }

        void SendLease(ulong client)
        {
            using var writer = new FastBufferWriter(21, Allocator.Temp);
            // 21 bytes: a has-owner flag, the owner id, the device id (0 when absent) and the
            // token.
            writer.WriteValueSafe(lease.Owner.HasValue); writer.WriteValueSafe(lease.Owner ?? 0); writer.WriteValueSafe(lease.Device ?? 0); writer.WriteValueSafe(lease.Token);
            Send(LeaseName, client, writer);
        }

        void ReceiveLease(ulong sender, FastBufferReader reader)
        {
            if (Server || sender != NetworkManager.ServerClientId || !reader.TryBeginRead(21)) return;
            reader.ReadValueSafe(out bool held); reader.ReadValueSafe(out ulong owner); reader.ReadValueSafe(out ulong device); reader.ReadValueSafe(out uint token);
            // The flag, not a zero id, decides whether a lease exists, since 0 is the host's own
            // client id.
            ApplyLease(held ? owner : null, held ? device : null, token);
        }

        void ApplyLease(ulong? owner, ulong? device, uint token)
        {
            // Any change, even just a new token, closes the local terminal session before the new
            // values are stored.
            if (LeaseOwner != owner || LeaseDevice != device || LeaseToken != token) Bridge.Close();
            LeaseOwner = owner; LeaseDevice = device; LeaseToken = token;
        }

        void Send(string name, ulong target, FastBufferWriter writer) => network.CustomMessagingManager.SendNamedMessage(name, target, writer);

        /// <summary>
        /// Returns to the unattached state. It closes the session, unregisters every handler, and
        /// clears all lease, device, request, gesture and timer state, so nothing carries into the
        /// next connection. The next Tick attaches again.
        /// </summary>
        void Detach()
        {
            Bridge?.Close();
            if (network && network.CustomMessagingManager != null) foreach (var name in new[] { Hello, RequestName, StateName, LeaseName, PickupName, SoundName, SyncedName }) network.CustomMessagingManager.UnregisterNamedMessageHandler(name);
            network = null; lease.Clear(); synced = false; nextHello = nextHostScan = nextHeartbeat = 0; releasedToken = 0; LeaseDevice = LeaseOwner = null; LeaseToken = 0; States.Clear(); pendingDeployment.Clear(); requests.Clear(); gesture.Cancel(); hoverDevice = null; sequence = 0; runner.StopAllCoroutines();
        }


    }
}
