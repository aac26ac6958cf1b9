// Stand-in only (no engine API): the loader's start, the scene the game would build, and starting a session; the host program's part.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;
namespace StandIn
{
    public static class Loader
    {
        /// <summary>Starts every plugin in the assemblies on one kept manager object, each after the plugins it depends on.</summary>
        public static void Start(params Assembly[] assemblies)
        {
            var manager = new GameObject("BepInEx_Manager"); Object.DontDestroyOnLoad(manager);
            var pending = assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin))).ToList();
            while (pending.Count > 0)
            {
                // A dependency counts as met only once a plugin with that GUID has loaded at the
                // minimum version or later. BepInEx orders plugins the same way, but it still
                // loads a plugin whose soft dependency is absent, which this loop never does.
                var ready = pending.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>().All(d => Chainloader.PluginInfos.TryGetValue(d.DependencyGUID, out var p) && p.Metadata.Version >= d.MinimumVersion));
                if (ready == null) { foreach (var t in pending) World.Report($"[Error  :BepInEx] {t.Name} is missing a dependency and was not loaded."); return; }
                pending.Remove(ready);
                var info = new PluginInfo { Metadata = ready.GetCustomAttribute<BepInPlugin>() }; Chainloader.PluginInfos[info.Metadata.GUID] = info;
                World.Report($"[Info   :BepInEx] Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                info.Instance = (BaseUnityPlugin)manager.AddComponent(ready);
            }
        }
    }
    public static class Scene
    {
        public static Vector3 SpawnPoint(int slot) => new Vector3(-3f + slot * 1.5f, 0, -2f);
        static GameObject Make(string name, Transform parent, Vector3 at, string layer = "Default")
        {
            var go = new GameObject(name); go.transform.SetParent(parent, false); go.transform.localPosition = at; go.layer = LayerMask.NameToLayer(layer); return go;
        }
        static BoxCollider Box(GameObject go, Vector3 center, Vector3 size) { var b = go.AddComponent<BoxCollider>(); b.center = center; b.size = size; return b; }
        /// <summary>Loads a fresh scene with the least world the plugin looks up: floor, ship, ship terminal, four player slots, HUD, settings, event system.</summary>
        public static void Setup()
        {
            World.LoadScene(); Controls.ReleaseAll();
            if (!GameNetworkManager.Instance) Object.DontDestroyOnLoad(new GameObject("GameNetworkManager", typeof(GameNetworkManager), typeof(NetworkManager)));
            Box(Make("Floor", null, Vector3.zero, "Room"), new Vector3(0, -.5f, 0), new Vector3(200, 1, 200));
            var ship = Make("HangarShip", null, Vector3.zero);
            var bounds = Box(Make("ShipInnerRoomBounds", ship.transform, Vector3.zero, "Ignore Raycast"), new Vector3(0, 2, 0), new Vector3(16, 4, 10)); bounds.isTrigger = true;
            var props = Make("PropsContainer", null, Vector3.zero);
            var terminalObject = Make("Terminal", ship.transform, new Vector3(5, 0, 4));
            var terminal = terminalObject.AddComponent<Terminal>(); terminalObject.AddComponent<NetworkObject>(); terminal.terminalUIAnimator = terminalObject.AddComponent<Animator>();
            var canvasObject = new GameObject("TerminalCanvas", typeof(RectTransform)); canvasObject.transform.SetParent(terminalObject.transform, false);
            canvasObject.transform.localPosition = new Vector3(0, 2.2f, -.3f); canvasObject.transform.localScale = Vector3.one * .001f; ((RectTransform)canvasObject.transform).sizeDelta = new Vector2(640, 480);
            terminal.terminalUIScreen = canvasObject.AddComponent<Canvas>(); terminal.terminalUIScreen.renderMode = RenderMode.WorldSpace; canvasObject.AddComponent<CanvasGroup>();
            var inputObject = new GameObject("InputField", typeof(RectTransform)); inputObject.transform.SetParent(canvasObject.transform, false);
            terminal.screenText = inputObject.AddComponent<TMP_InputField>(); terminal.screenText.text = "Welcome to the ship terminal.";
            var triggerObject = Make("TerminalTrigger", terminalObject.transform, Vector3.zero, "InteractableObject"); Box(triggerObject, new Vector3(0, 2, 0), new Vector3(1, 1, 1));
            var trigger = terminal.terminalTrigger = triggerObject.AddComponent<InteractTrigger>();
            trigger.specialCharacterAnimation = trigger.lockPlayerPosition = trigger.stopAnimationManually = true; trigger.animationString = "Typing";
            trigger.playerPositionNode = Make("TerminalStandingNode", terminalObject.transform, new Vector3(0, 0, -1.2f)).transform;
            trigger.onInteract = new InteractEvent(); trigger.onInteract.AddListener(player => terminal.BeginUsingTerminal());
            var menu = Make("QuickMenu", null, Vector3.zero).AddComponent<QuickMenuManager>();
            var players = new PlayerControllerB[4];
            for (int i = 0; i < players.Length; i++)
            {
                var body = Make($"Player ({i})", null, SpawnPoint(i), "Player"); body.AddComponent<NetworkObject>();
                var player = players[i] = body.AddComponent<PlayerControllerB>(); player.playerClientId = i; player.quickMenuManager = menu;
                player.thisController = body.AddComponent<CharacterController>(); player.playerCollider = player.thisController;
                var camera = Make("PlayerCamera", body.transform, new Vector3(0, 2.25f, 0)); player.gameplayCamera = camera.AddComponent<Camera>();
                player.localItemHolder = Make("ItemHolder", camera.transform, new Vector3(.3f, -.7f, .5f)).transform;
            }
            var round = Make("StartOfRound", null, Vector3.zero).AddComponent<StartOfRound>();
            round.allPlayerScripts = players; round.elevatorTransform = ship.transform; round.propsContainer = props.transform; round.shipInnerRoomBounds = bounds;
            Make("HUDManager", null, Vector3.zero).AddComponent<HUDManager>();
            Make("IngamePlayerSettings", null, Vector3.zero).AddComponent<IngamePlayerSettings>().playerInput = new GameObject("PlayerInput").AddComponent<PlayerInput>();
            IngamePlayerSettings.Instance.playerInput.actions = Controls.Actions;
            Make("EventSystem", null, Vector3.zero).AddComponent<EventSystem>();
        }
    }
    public static class Session
    {
        /// <summary>The prefabs registered for network spawning; a spawn is matched to one by its GlobalObjectIdHash.</summary>
        public static readonly List<GameObject> Prefabs = new List<GameObject>();
        /// <summary>Hosts on 127.0.0.1 at the port.</summary>
        public static void StartHost(int port) => NetworkManager.Singleton.StartHost(port);
        /// <summary>Joins the host on 127.0.0.1 at the port.</summary>
        public static void StartClient(int port) => NetworkManager.Singleton.StartClient(port);
        public static void Stop() => NetworkManager.Singleton.Shutdown();
        /// <summary>Host: the bought item appears on the floor ahead of the local player.</summary>
        public static GrabbableObject Buy(Item item)
        {
            var player = GameNetworkManager.Instance.localPlayerController;
            var spawned = Object.Instantiate(item.spawnPrefab, player.transform.position + player.transform.forward * 1.2f + Vector3.up * .5f, Quaternion.identity, StartOfRound.Instance.propsContainer).GetComponent<GrabbableObject>();
            spawned.FallToGround(); spawned.NetworkObject.Spawn(); return spawned;
        }
        /// <summary>Host: the ship starts or stops leaving.</summary>
        public static void SetShipLeaving(bool leaving) => GameSync.Leaving(leaving);
    }
}
