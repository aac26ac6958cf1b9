// The start: loads LethalLib's stand-in and the plugin through the stand-in loader, sets up the scene, starts a
// session (host PORT or client PORT) and runs the frame loop in real time, one player input per line of standard input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using GameNetcodeStuff;
using PortableTerminal;
using StandIn;
using Unity.Netcode;
using UnityEngine;

// Exactly two arguments are accepted, a mode of host or client and an integer port; anything else
// prints the usage line and exits with code 2 before anything is loaded.
if (args.Length != 2 || (args[0] != "host" && args[0] != "client") || !int.TryParse(args[1], out int port))
{
    Console.Error.WriteLine("usage: PortableTerminal.Example host|client PORT"); return 2;
}
Loader.Start(typeof(LethalLib.Plugin).Assembly, typeof(Plugin).Assembly);
Scene.Setup();
if (args[0] == "host") Session.StartHost(port); else Session.StartClient(port);
var lines = new BlockingCollection<string>();
// Console.ReadLine blocks, so this background thread feeds the queue and the frame loop keeps
// stepping while no input arrives; CompleteAdding at end of input is what lets the loop finish.
new Thread(() => { string line; while ((line = Console.ReadLine()) != null) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();
// resume is the game time before which no new line is taken, as set by wait; clickHeld marks an
// Activate press that must be released on the next frame.
var clock = Stopwatch.StartNew(); long frames = 0; double resume = 0; bool clickHeld = false;
float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
PlayerControllerB Me() => GameNetworkManager.Instance.localPlayerController;
while (true)
{
    // A click lasts one frame: the press is seen in the Step after the command, and this release,
    // taken instead of a new line, is seen in the following Step.
    if (clickHeld) { Controls.Release(Controls.Activate); clickHeld = false; }
    else if (Time.time >= resume && lines.TryTake(out var line))
    {
        var word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A missing word or an unparsable number throws inside Run; the message is printed and the
        // loop goes on with the next line.
        try { if (word.Length > 0) Run(word); } catch (Exception ex) { Console.WriteLine($"[Example] {line}: {ex.Message}"); }
    }
    else if (Time.time >= resume && lines.IsCompleted) break;
    World.Step();
    // Frame n is due n*1000/60 ms after start, so frame 60 is due at 1000 ms; when behind, no
    // sleep happens and frames run back to back until caught up.
    frames++; var due = frames * 1000 / 60 - clock.ElapsedMilliseconds; if (due > 0) Thread.Sleep((int)due);
}
Session.Stop(); World.Step();
return 0;

void Run(string[] word)
{
    var me = Me(); var plugin = Plugin.Instance;
    switch (word[0])
    {
        case "buy":
            // This is always the first registered shop item; with none registered the index throws
            // and the loop's catch reports it.
            var shop = LethalLib.Modules.Items.shopItems[0];
            Console.WriteLine($"[Example] bought {shop.item.itemName} for {shop.price} credits: id {Session.Buy(shop.item).NetworkObjectId}"); break;
        case "move": me.transform.position = new Vector3(Number(word[1]), 0, Number(word[2])); break;
        case "turn": me.transform.eulerAngles = new Vector3(0, Number(word[1]), 0); break;
        case "tilt": me.gameplayCamera.transform.localEulerAngles = new Vector3(Number(word[1]), 0, 0); break;
        case "press": Controls.Press(Controls.Interact); break;
        case "release": Controls.Release(Controls.Interact); break;
        case "click": Controls.Press(Controls.Activate); clickHeld = true; break;
        // Quits only when a local player exists and is in the terminal menu.
        case "quit": if (me && me.inTerminalMenu) plugin.ShipTerminal.QuitTerminal(); break;
        // The delay counts game time, which World.Step advances by 1/60 s per frame, and the loop
        // paces those frames to real time.
        case "wait": resume = Time.time + Number(word[1]); break;
        case "save": GameNetworkManager.Instance.SaveItemsInShip(); Console.WriteLine("[Example] saved"); break;
        case "load": StartOfRound.Instance.LoadShipGrabbableItems(); Console.WriteLine("[Example] loaded"); break;
        // Only the exact word on turns leaving on; any other word turns it off.
        case "leaving": Session.SetShipLeaving(word[1] == "on"); break;
        case "leave": Session.Stop(); break;
        case "show": Show(); break;
        default: Console.WriteLine($"[Example] unknown command {word[0]}"); break;
    }
}

void Show()
{
    var me = Me(); var net = NetworkManager.Singleton; var plugin = Plugin.Instance;
    Console.WriteLine(me ? $"[Show] player client {me.actualClientId} at {me.transform.position} yaw {me.transform.eulerAngles.y:0} holding {(me.currentlyHeldObjectServer ? me.currentlyHeldObjectServer.NetworkObjectId.ToString() : "nothing")}, in terminal {me.inTerminalMenu}" : "[Show] no local player");
    // Devices are the spawned network objects that carry a PortableMarker; destroyed entries test
    // false and are skipped.
    foreach (var obj in net.SpawnManager.SpawnedObjects.Values.Where(o => o && o.GetComponent<PortableMarker>()))
    {
        var marker = obj.GetComponent<PortableMarker>(); var item = obj.GetComponent<GrabbableObject>();
        Console.WriteLine($"[Show] device {obj.NetworkObjectId}: {(marker.Deployed ? "standing" : "folded")} at {obj.transform.position} yaw {obj.transform.eulerAngles.y:0}, held by {(item.playerHeldBy ? "client " + item.playerHeldBy.actualClientId : "nobody")}");
    }
    var ship = plugin.ShipTerminal; var canvas = ship.terminalUIScreen.transform;
    Console.WriteLine($"[Show] ship terminal in use {ship.terminalInUse}, canvas under {canvas.parent.name} at {canvas.position}");
    Console.WriteLine(plugin.LeaseOwner.HasValue ? $"[Show] lease: client {plugin.LeaseOwner} on device {plugin.LeaseDevice}, token {plugin.LeaseToken}" : "[Show] lease: none");
    // GUI.Drawn holds what OnGUI drew in the last Step; line breaks are replaced so that each
    // label stays on one output line.
    foreach (var drawn in GUI.Drawn.Where(d => d.Kind == "label")) Console.WriteLine($"[Show] label: {drawn.Text.Replace("\n", " / ")}");
}
