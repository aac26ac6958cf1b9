// One test a job of the plugin, each through the plugin's own entry points: input, frames and messages.
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using PortableTerminal;
using StandIn;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static PortableTerminal.Tests.Harness;

namespace PortableTerminal.Tests
{
    /// <summary>
    /// Shares the "World" collection so it never runs alongside the other classes touching the same
    /// static state.
    /// </summary>
    [Collection("World")]
    public sealed class JobTests
    {
        [Fact]
        public void LoadRegistersTheItemAppliesPatchesAndLogs()
        {
            Host();
            // Checked against all of World.Reports, not Reports, because the plugin loads once in
            // Harness's static constructor, before any test's mark is set.
            Assert.Contains("[Info   :Portable Terminal] Portable Terminal 0.2.2 loaded. Price: 250 credits. Host and all clients must install it.", World.Reports);
            // The static shop list is never cleared, so exactly one entry means the item was
            // registered once for the whole run.
            var shop = Assert.Single(LethalLib.Modules.Items.shopItems);
            Assert.Equal(250, shop.price); Assert.Equal("Portable terminal", shop.item.itemName); Assert.Equal(64, shop.item.itemIcon.texture.width);
            var prefab = shop.item.spawnPrefab; var network = prefab.GetComponent<NetworkObject>();
            // GlobalObjectIdHash is non-public, hence AccessTools.all. Netcode matches network
            // prefabs across peers by this hash, and it must equal this fixed value.
            Assert.Equal(1843450335u, (uint)typeof(NetworkObject).GetField("GlobalObjectIdHash", AccessTools.all).GetValue(network));
            Assert.Contains(prefab, Session.Prefabs);
            var marker = prefab.GetComponent<PortableMarker>();
            // Totals the vertices of every mesh under the folded model, inactive ones included by
            // the true argument, and expects 88.
            Assert.Equal(11 * 8, marker.Folded.GetComponentsInChildren<MeshFilter>(true).Sum(f => f.sharedMesh.vertices.Length));
            // At least one renderer on the deployed model must carry a 640×256 base colour
            // texture.
            Assert.Contains(marker.DeployedModel.GetComponentsInChildren<MeshRenderer>(true), r => r.sharedMaterial.GetTexture("_BaseColorMap") is Texture { width: 640, height: 256 });
            Assert.True(marker.Screen && marker.Standing && marker.Trigger && marker.BodyCollider && marker.InteractionCollider);
            // Some Harmony prefix on InteractTrigger.Interact must be owned by the plugin's id.
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(InteractTrigger), "Interact")).Prefixes, p => p.owner == Plugin.Id);
            // The plugin's Runner object is hidden and not saved with the scene.
            var runner = Object.FindObjectOfType<Runner>(); Assert.Equal(HideFlags.HideAndDontSave, runner.gameObject.hideFlags);
        }

        [Fact]
        public void DeployStandsTheDeviceAheadOnTheFloorUnlessTheShipIsLeaving()
        {
            // A 30-degree yaw makes the placement checks use a forward that lies on no axis.
            Host(); Me.transform.eulerAngles = new Vector3(0, 30, 0);
            var item = Grab(); var marker = item.GetComponent<PortableMarker>();
            Session.SetShipLeaving(true); Click(); World.Run(.3f);
            Assert.True(Saw("[Tip] Cannot deploy: The terminal cannot be deployed while the ship is leaving.")); Assert.True(item.isHeld); Assert.False(marker.Deployed);
            Session.SetShipLeaving(false); Click(); World.Run(.3f);
            Assert.True(marker.Deployed); Assert.False(item.isHeld);
            // At yaw 30 forward is about (0.5, 0, 0.866). The device must stand about (0.725,
            // 0.08, 1.256) from the player.
            Near(Me.transform.position + Me.transform.forward * 1.45f + Vector3.up * .08f, marker.transform.position);
            // The device takes the player's yaw, compared to two decimal places.
            Assert.Equal(30, marker.transform.eulerAngles.y, 2);
            Assert.True(Saw($"Portable terminal {item.NetworkObjectId}: deployed."));
        }

        [Fact]
        public void HoldingInteractPacksAndPicksUpUnlessInUseOrInventoryFull()
        {
            Host(); var marker = Deploy(); var item = marker.GetComponent<GrabbableObject>();
            // Swaps in a full four-slot inventory and keeps the real slots for restoring later.
            var slots = Me.ItemSlots; Me.ItemSlots = new[] { Buy(), Buy(), Buy(), Buy() };
            // A one-second hold is past the 0.8 s that TapHold needs for Hold (see the gesture
            // rule test).
            Press(Controls.Interact, 1f);
            Assert.True(Saw("[Tip] Inventory full: Free an inventory slot before packing up the terminal.")); Assert.True(marker.Deployed);
            // The lease stays with the local player while the menu flag is cleared, so the next
            // hold meets a device in use.
            Me.ItemSlots = slots; Use(marker); Me.inTerminalMenu = false;
            Press(Controls.Interact, 1f);
            Assert.True(Saw("[Tip] Terminal in use: Someone is using this portable terminal.")); Assert.True(marker.Deployed);
            Ship.QuitTerminal(); World.Run(.1f); Assert.Null(Plugin.Instance.LeaseOwner);
            // Recorded before packing; the device's Anchor must end up 0.7 m ahead in the
            // horizontal plane.
            var at = Me.transform.position + Me.transform.forward * .7f;
            Press(Controls.Interact, 1f); World.Run(.1f);
            Assert.False(marker.Deployed); Assert.Same(Me, item.playerHeldBy); Assert.Contains(item, Me.ItemSlots);
            Assert.True(Saw($"Portable terminal {item.NetworkObjectId}: packed."));
            Near(new Vector3(at.x, 0, at.z), new Vector3(marker.Anchor.x, 0, marker.Anchor.z));
        }

        [Fact]
        public void TappingUsesTheShipTerminalThroughTheDeviceUnlessBusy()
        {
            Host(); var marker = Deploy();
            // Marks the ship terminal as used by someone else, so the tap must be refused and no
            // lease taken.
            Ship.terminalInUse = true; Tap(); World.Run(.1f);
            Assert.True(Saw("[Tip] Terminal busy: Someone is already using the shared ship terminal.")); Assert.Null(Plugin.Instance.LeaseOwner);
            Ship.terminalInUse = false; Use(marker);
            // Client id 0 is the host in Netcode, so the host now holds the lease.
            Assert.Equal(0ul, Plugin.Instance.LeaseOwner);
            // The ship terminal's screen canvas is moved under the device's mount, at its screen
            // position, in world space.
            Assert.Equal("Portable terminal display mount", Ship.terminalUIScreen.transform.parent.name);
            Near(marker.Screen.position, Ship.terminalUIScreen.transform.position);
            Assert.Equal(RenderMode.WorldSpace, Ship.terminalUIScreen.renderMode);
            Assert.True(Me.inTerminalMenu && Ship.terminalInUse && Ship.screenText.isFocused);
            Near(marker.Standing.position, Me.transform.position);
            Assert.True(Saw("session opened."));
        }

        [Fact]
        public void TheLeaseEndsOnQuitDistanceOrDeathAndPingsKeepIt()
        {
            Host(); var marker = Deploy();
            // Eight seconds of use without quitting outlasts the lease timeout shown in the rule
            // test (expired after more than 6 s untouched). So something must keep touching the
            // lease while the player stays.
            Use(marker); World.Run(8);
            Assert.Equal(0ul, Plugin.Instance.LeaseOwner);
            Ship.QuitTerminal(); World.Run(.1f);
            Assert.Null(Plugin.Instance.LeaseOwner); Assert.False(Me.inTerminalMenu || Ship.terminalInUse);
            // Quitting puts the canvas back under the ship's "Terminal" object.
            Assert.Equal("Terminal", Ship.terminalUIScreen.transform.parent.name); Assert.Equal(RenderMode.WorldSpace, Ship.terminalUIScreen.renderMode);
            var place = Me.transform.position;
            // Stepping 5 m back from the device ends the lease within 0.3 s.
            Use(marker); Me.transform.position += Vector3.forward * -5; World.Run(.3f);
            Assert.Null(Plugin.Instance.LeaseOwner); Assert.False(Me.inTerminalMenu || Ship.terminalInUse);
            Me.transform.position = place; Use(marker); Me.isPlayerDead = true; World.Run(.3f);
            Assert.Null(Plugin.Instance.LeaseOwner);
        }

        [Fact]
        public void WhileLeasedTheShipTriggerIsLockedAndTheDeviceTriggerAnswersOnlyTheBridge()
        {
            Host(); var marker = Deploy(); Use(marker); Ship.QuitTerminal(); World.Run(.1f);
            // Once the lease is gone, calling the device's own trigger directly neither animates
            // nor opens the menu.
            marker.Trigger.Interact(Me.transform);
            Assert.False(marker.Trigger.isPlayingSpecialAnimation || Me.inTerminalMenu);
            // terminalInUse is cleared so that only the lease can block the other player at the
            // ship terminal.
            Use(marker); Ship.terminalInUse = false;
            // Counts "terminal opened" lines now so a new one from the other player's interact
            // would show.
            var other = StartOfRound.Instance.allPlayerScripts[1]; int opened = Reports.Count(l => l == "[Game] terminal opened");
            Ship.terminalTrigger.Interact(other.transform);
            Assert.False(Ship.terminalTrigger.isPlayingSpecialAnimation || Ship.terminalInUse);
            Assert.Equal(opened, Reports.Count(l => l == "[Game] terminal opened"));
        }

        [Fact]
        public void ASavedDeviceStandsUpAgainAtItsYawSilently()
        {
            Host(); Me.transform.eulerAngles = new Vector3(0, 90, 0);
            var marker = Deploy(); var place = marker.transform.position;
            // Bit 0 marks deployed, bit 1 marks a stored yaw, and whole degrees sit from bit 2 up:
            // 3 | 90 << 2 = 3 + 360 = 363.
            Assert.Equal(3 | 90 << 2, marker.GetComponent<GrabbableObject>().GetItemDataToSave());
            // Sounds are counted before reloading, so any clip played by the restore would raise
            // the count.
            GameNetworkManager.Instance.SaveItemsInShip(); int sounds = Reports.Count(l => l.StartsWith("[Sound]"));
            StartOfRound.Instance.LoadShipGrabbableItems(); World.Run(.5f);
            // The reloaded device is the only marker whose NetworkObject is spawned.
            var loaded = Object.FindObjectsOfType<PortableMarker>().Single(m => m.GetComponent<NetworkObject>().IsSpawned);
            // Right after loading it is still folded; it stands only after a further half second.
            Assert.NotSame(marker, loaded); Assert.False(loaded.Deployed);
            World.Run(.5f);
            Assert.True(loaded.Deployed); Assert.Equal(90, loaded.transform.eulerAngles.y, 2);
            Near(new Vector3(place.x, 0, place.z), new Vector3(loaded.transform.position.x, 0, loaded.transform.position.z));
            // No sound line is added, so restoring stands the device up silently.
            Assert.Equal(sounds, Reports.Count(l => l.StartsWith("[Sound]")));
        }

        [Fact]
        public void AHeldFoldedDeviceHangsFromItsHandleLevelWithTheBody()
        {
            Host(); Me.transform.eulerAngles = new Vector3(0, 40, 0); var item = Grab();
            Me.gameplayCamera.transform.localEulerAngles = new Vector3(35, 0, 0); World.Step();
            // Euler(90,0,0) turns forward to straight down and up to (0,0,1). Yaw 130 then swings
            // that up to a horizontal direction 90° right of the player's 40. The 35° camera pitch
            // does not enter, so the device hangs level with the body.
            var expected = Quaternion.Euler(0, 130, 0) * Quaternion.Euler(90, 0, 0);
            Near(expected * Vector3.forward, item.transform.forward); Near(expected * Vector3.up, item.transform.rotation * Vector3.up);
            // The handle's local point (0, 0.12, -0.43) must sit on the player's hand.
            Near(Me.localItemHolder.position, item.transform.TransformPoint(new Vector3(0, .12f, -.43f)));
            // A standing device whose grab arrives before its fold state is applied stays in the hand.
            var marker = Deploy(); var held = marker.GetComponent<GrabbableObject>(); held.isHeld = true; held.playerHeldBy = Me; held.parentObject = Me.localItemHolder;
            // A newer revision that says folded, with X and Z of 9, arrives while the device is
            // held. The device must stay at the hand rather than move to (9, 9).
            Plugin.Instance.States[held.NetworkObjectId] = new DeviceState { Id = held.NetworkObjectId, Revision = marker.Revision + 1, X = 9, Z = 9 }; World.Step();
            Near(Me.localItemHolder.position, held.transform.TransformPoint(new Vector3(0, .12f, -.43f)));
        }

        [Fact]
        public void LookingAtAStandingDeviceDrawsThePromptAndTheHoldBar()
        {
            Host(); var marker = Deploy();
            Assert.Contains(GUI.Drawn, d => d.Kind == "box");
            Assert.Contains(GUI.Drawn, d => d.Text == "Tap interact to use the terminal. Hold to pick up");
            // No hold bar is drawn until interact is held.
            Assert.DoesNotContain(GUI.Drawn, d => d.Kind == "texture");
            Controls.Press(Controls.Interact); World.Run(.4f);
            // After 0.4 s of holding, one bar between 150 and 250 pixels wide is drawn.
            var bar = Assert.Single(GUI.Drawn, d => d.Kind == "texture"); Assert.InRange(bar.Rect.width, 150, 250);
            // Turning around mid-hold cancels it; the release then neither packs nor leaves
            // anything drawn.
            Me.transform.eulerAngles = new Vector3(0, 180, 0); World.Step(); Controls.Release(Controls.Interact); World.Step();
            Assert.Empty(GUI.Drawn); Assert.True(marker.Deployed);
            Me.transform.eulerAngles = Vector3.zero; Use(marker); Me.inTerminalMenu = false; World.Step();
            Assert.Contains(GUI.Drawn, d => d.Text == "PORTABLE TERMINAL\nTerminal in use");
        }

        [Fact]
        public void DeployAndFoldPlayTheirClipsAtTheDevice()
        {
            // The open clip plays 1.6 m above the device's position.
            Host(); var marker = Deploy(); var at = marker.transform.position + Vector3.up * 1.6f;
            Assert.True(Saw($"[Sound] Portable terminal open at {at}"));
            Press(Controls.Interact, 1f);
            Assert.True(Saw("[Sound] Portable terminal close at"));
        }

        [Fact]
        public void AfterEnablePhysicsTheCollidersFollowThePostureAndSkipPlayers()
        {
            Host(); var marker = Deploy(); var item = marker.GetComponent<GrabbableObject>(); var pickup = marker.GetComponent<BoxCollider>();
            item.EnablePhysics(true);
            // On a standing device the pickup box is off and the body and interaction colliders
            // are on.
            Assert.False(pickup.enabled); Assert.True(marker.BodyCollider.enabled && marker.InteractionCollider.enabled);
            // Packs the device, then drops it so it lies folded.
            Press(Controls.Interact, 1f); World.Run(.1f); Me.DiscardHeldObject();
            Assert.True(pickup.enabled); Assert.False(marker.BodyCollider.enabled || marker.InteractionCollider.enabled);
            // The pickup box ignores collisions with every player's controller.
            Assert.All(StartOfRound.Instance.allPlayerScripts, p => Assert.True(Physics.GetIgnoreCollision(pickup, p.thisController)));
        }
    }
}
