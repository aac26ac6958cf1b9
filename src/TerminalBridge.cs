/*
 * Runs the local player's session on a portable terminal. While the local client holds the lease,
 * the ship terminal's canvas is shown on the leased device's screen and the player enters the ship
 * terminal through the device's own trigger; when the lease moves on or the terminal is quit, both
 * are undone.
 */
using System;
using Unity.Netcode;
namespace PortableTerminal
{
    internal sealed class TerminalBridge
    {
        private readonly Plugin plugin;
        /// <summary>
        /// The open session's device, or null when none is open; ended is the token of a lease of
        /// the local client whose session failed or was quit here, so it is not opened again while
        /// its release travels to the host.
        /// </summary>
        private ulong? device; private PortableMarker marker; private DisplayBinding binding; private uint? ended;
        internal TerminalBridge(Plugin plugin) { this.plugin = plugin; }
        private bool Mine => NetworkManager.Singleton && plugin.LeaseOwner == NetworkManager.Singleton.LocalClientId && plugin.LeaseDevice.HasValue;
        internal void Tick()
        {
            if (device != null && (!Mine || plugin.LeaseDevice != device)) Close();
            if (!Mine) ended = null;
            else if (device == null && plugin.LeaseToken != ended) Open(plugin.LeaseDevice.Value);
        }
        /// <summary>
        /// Waits for the device, the ship terminal and the local player, then borrows the canvas and
        /// interacts with the device's trigger as a proxy of the ship terminal's trigger.
        /// </summary>
        private void Open(ulong id)
        {
            var found = plugin.Find(id); var ship = plugin.ShipTerminal; var player = plugin.Local;
            if (!found || !ship || !player) return;
            device = id; marker = found;
            try
            {
                binding = new DisplayBinding(ship, marker.Screen, player.gameplayCamera); binding.Attach();
                var trigger = marker.Trigger; var source = ship.terminalTrigger;
                trigger.specialCharacterAnimation = source.specialCharacterAnimation; trigger.animationString = source.animationString;
                trigger.stopAnimationManually = source.stopAnimationManually; trigger.lockPlayerPosition = source.lockPlayerPosition;
                trigger.playerPositionNode = marker.Standing; trigger.onInteract = source.onInteract;
                // The interaction patch lets the device trigger through for this one call only.
                plugin.AllowProxyInteraction = true;
                try { trigger.Interact(player.transform); } finally { plugin.AllowProxyInteraction = false; }
                plugin.LogInfo($"Portable terminal {id}: session opened.");
            }
            catch (Exception ex)
            {
                plugin.Error("Opening portable terminal session", ex);
                ended = plugin.LeaseToken; Close(); plugin.ReleaseLocal();
            }
        }
        internal void LateTick() { if (device != null) binding?.LateTick(); }
        /// <summary>
        /// Returns the canvas, frees the player from the device trigger and quits the ship terminal
        /// if the player is still in it. The session is marked closed first, so OnQuit ignores that
        /// quit.
        /// </summary>
        internal void Close()
        {
            if (device == null) return;
            device = null;
            binding?.Dispose(); binding = null;
            if (marker && marker.Trigger) marker.Trigger.StopSpecialAnimation();
            marker = null;
            var player = plugin.Local; var ship = plugin.ShipTerminal;
            if (player && player.inTerminalMenu && ship) ship.QuitTerminal();
            plugin.LogInfo("Portable terminal session closed.");
        }
        internal void OnQuit() { if (device != null) { ended = plugin.LeaseToken; plugin.ReleaseLocal(); Close(); } }
        internal bool ShipTriggerBusy(Terminal ship) => ship.terminalTrigger && ship.terminalTrigger.isPlayingSpecialAnimation;
        internal bool IsLockedShipTrigger(InteractTrigger trigger)
        {
            var ship = plugin.ShipTerminal;
            return ship && trigger == ship.terminalTrigger && plugin.LeaseOwner.HasValue;
        }
    }
}
