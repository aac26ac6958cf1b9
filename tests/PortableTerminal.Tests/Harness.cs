// Loads the plugin once per run as the example does, and gives each test a fresh scene and session.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GameNetcodeStuff;
using PortableTerminal;
using StandIn;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace PortableTerminal.Tests
{
    /// <summary>
    /// Tests in the "World" collection share this definition, and the assembly attribute above
    /// turns off parallel runs. As a result, every test runs alone against the shared static World,
    /// Session and Plugin.Instance.
    /// </summary>
    [CollectionDefinition("World")] public sealed class WorldCollection { }

    internal static class Harness
    {
        /// <summary>
        /// Runs once, before the first use of any Harness member. It passes LethalLib's assembly
        /// ahead of the plugin's, and the load test later finds the plugin's item in LethalLib's
        /// shop list.
        /// </summary>
        static Harness() { Loader.Start(typeof(LethalLib.Plugin).Assembly, typeof(Plugin).Assembly); }
        /// <summary>
        /// Holds the World.Reports count taken at the last Fresh. Reports skips that many lines, so
        /// if 40 lines existed after setup, a test sees only the 41st line onward.
        /// </summary>
        static int mark;
        internal static PlayerControllerB Me => GameNetworkManager.Instance.localPlayerController;
        internal static Terminal Ship => Plugin.Instance.ShipTerminal;
        /// <summary>
        /// Binding loopback port 0 lets the operating system pick an unused port. The port is read
        /// back and the listener stopped so the session can bind it.
        /// </summary>
        internal static int FreePort() { var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port; }
        static void Fresh()
        {
            // Stops a host or client left listening by the previous test before the scene is
            // rebuilt. The first check copes with no NetworkManager existing yet.
            if (NetworkManager.Singleton && NetworkManager.Singleton.IsListening) Session.Stop();
            // The mark is taken after Scene.Setup, so lines written by setup itself are not
            // counted as the test's own.
            World.Step(); Scene.Setup(); mark = World.Reports.Count;
        }
        /// <summary>
        /// One frame is stepped after starting so the host has run a frame before the test acts.
        /// </summary>
        internal static void Host() { Fresh(); Session.StartHost(FreePort()); World.Step(); }
        /// <summary>Joins an example host on the port and waits until the plugin is synced.</summary>
        internal static void Client(int port) { Fresh(); Session.StartClient(port); Until(() => Synced, 10); }
        /// <summary>
        /// Reads the plugin's private instance field "synced" by reflection and unboxes it. If the
        /// field is renamed, GetField returns null and this throws.
        /// </summary>
        internal static bool Synced => (bool)typeof(Plugin).GetField("synced", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Plugin.Instance);
        /// <summary>Steps frames, in real time for a peer in another process, until the condition holds.</summary>
        internal static void Until(Func<bool> condition, double seconds)
        {
            var clock = Stopwatch.StartNew();
            // The deadline is asserted before each step, so a condition still false after the
            // given seconds fails with "timed out". The short sleep gives real time to a peer in
            // another process.
            while (!condition()) { Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out"); World.Step(); Thread.Sleep(2); }
        }
        /// <summary>The report lines since the test's scene was set up.</summary>
        internal static IEnumerable<string> Reports => World.Reports.Skip(mark);
        /// <summary>
        /// Substring match over this test's lines only.
        /// </summary>
        internal static bool Saw(string text) => Reports.Any(l => l.Contains(text));
        /// <summary>
        /// Holds the action for the given world time, releases it, then steps one more frame so the
        /// release is seen.
        /// </summary>
        internal static void Press(string action, float seconds) { Controls.Press(action); World.Run(seconds); Controls.Release(action); World.Step(); }
        internal static void Tap() => Press(Controls.Interact, .1f);
        internal static void Click() => Press(Controls.Activate, World.Step60);
        internal static void LookAt(Vector3 point) => Me.gameplayCamera.transform.LookAt(point);
        internal static void LookLevel() => Me.gameplayCamera.transform.localRotation = Quaternion.identity;
        /// <summary>
        /// Spawns the first shop entry, which the load test shows is the only one. A frame is
        /// stepped so the new item exists in the world before it is used.
        /// </summary>
        internal static GrabbableObject Buy() { var item = Session.Buy(LethalLib.Modules.Items.shopItems[0].item); World.Step(); return item; }
        internal static GrabbableObject Grab()
        {
            // Aims the camera at the centre of the item's box collider so the interact tap hits
            // it, then levels the view again.
            var item = Buy(); LookAt(item.GetComponent<BoxCollider>().bounds.center); Tap(); LookLevel();
            Assert.Same(Me, item.playerHeldBy); return item;
        }
        /// <summary>Buys, grabs and deploys a device ahead of the player, who then faces its screen.</summary>
        internal static PortableMarker Deploy()
        {
            // A click while holding the device deploys it. Then 0.3 s is run before Deployed is
            // checked.
            var item = Grab(); Click(); World.Run(.3f);
            var marker = item.GetComponent<PortableMarker>(); Assert.True(marker.Deployed); World.Step(); return marker;
        }
        /// <summary>
        /// A tap while facing the screen must put the lease on this device, checked by network
        /// object id.
        /// </summary>
        internal static void Use(PortableMarker marker) { Tap(); World.Run(.1f); Assert.Equal(marker.GetComponent<NetworkObject>().NetworkObjectId, Plugin.Instance.LeaseDevice); }
        /// <summary>
        /// Compares by straight-line distance; the default tolerance is one centimetre.
        /// </summary>
        internal static void Near(Vector3 expected, Vector3 actual, float tolerance = .01f) => Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");
        /// <summary>
        /// Invokes a private Plugin method by name, which lets tests hand raw messages to handlers
        /// such as ReceiveState.
        /// </summary>
        internal static void Call(string method, params object[] args) =>
            typeof(Plugin).GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(Plugin.Instance, args);
        internal static FastBufferReader Payload(params object[] values)
        {
            var stream = new MemoryStream(); var writer = new BinaryWriter(stream);
            // BinaryWriter writes little-endian; a bool takes one byte and a byte[] is written raw
            // with no length prefix. Values of any other type add nothing, so callers pass exact
            // types such as 100u or (byte)2.
            foreach (var value in values) switch (value) { case byte b: writer.Write(b); break; case ulong u: writer.Write(u); break; case uint u: writer.Write(u); break; case float f: writer.Write(f); break; case bool b: writer.Write(b); break; case byte[] a: writer.Write(a); break; }
            return new FastBufferReader(stream.ToArray(), Unity.Collections.Allocator.Temp);
        }
    }

    /// <summary>The example run in its own process as a host or client, fed commands and read line by line.</summary>
    internal sealed class Peer : IDisposable
    {
        /// <summary>
        /// Output lines arrive on a reader thread, so every access to this list takes its lock.
        /// </summary>
        readonly Process process; readonly List<string> lines = new List<string>();
        internal Peer(string role, int port)
        {
            // Swaps the tests/PortableTerminal.Tests part of the output folder for "example". For
            // instance, .../tests/PortableTerminal.Tests/bin/Debug maps to .../example/bin/Debug.
            var dll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "PortableTerminal.Tests"), "example"), "PortableTerminal.Example.dll");
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {role} {port}") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false });
            // A null Data marks the end of the stream and is skipped.
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
        }
        /// <summary>
        /// Flushing hands the commands over at once rather than leaving them buffered.
        /// </summary>
        internal void Send(params string[] commands) { foreach (var c in commands) process.StandardInput.WriteLine(c); process.StandardInput.Flush(); }
        internal bool Saw(string text) { lock (lines) return lines.Any(l => l.Contains(text)); }
        /// <summary>Waits for a line holding the text; a command given is sent again about once a second meanwhile.</summary>
        internal void WaitFor(string text, double seconds, string resend = null)
        {
            // Starting next at 0 sends any resend command on the first pass.
            var clock = Stopwatch.StartNew(); double next = 0;
            while (!Saw(text))
            {
                // The failure message lists every line seen so far, built under the lock.
                lock (lines) Assert.True(clock.Elapsed.TotalSeconds < seconds, $"no '{text}' in:\n{string.Join("\n", lines)}");
                // Resends at most once a second: next moves one second past the time of each send.
                if (resend != null && clock.Elapsed.TotalSeconds >= next) { Send(resend); next = clock.Elapsed.TotalSeconds + 1; }
                Thread.Sleep(20);
            }
        }
        /// <summary>
        /// Closes stdin, waits up to five seconds for the process to exit, then kills it. An
        /// InvalidOperationException from a process already gone is ignored.
        /// </summary>
        public void Dispose() { try { process.StandardInput.Close(); if (!process.WaitForExit(5000)) process.Kill(); } catch (InvalidOperationException) { } }
    }
}
