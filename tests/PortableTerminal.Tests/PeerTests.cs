// The client side with real peers: the example in other processes as host (and client), this process joining as a client.
using System.Linq;
using PortableTerminal;
using StandIn;
using Xunit;
using static PortableTerminal.Tests.Harness;

namespace PortableTerminal.Tests
{
    [Collection("World")]
    public sealed class PeerTests
    {
        /// <summary>
        /// The host buys, tilts down 60 to face the item, taps to grab it, levels the view and
        /// clicks to deploy. It then waits for network id 1 to report deployed.
        /// </summary>
        static Peer HostWithStandingDevice(int port)
        {
            var host = new Peer("host", port);
            host.Send("buy", "wait 0.2", "tilt 60", "press", "wait 0.1", "release", "wait 0.1", "tilt 0", "click");
            host.WaitFor("Portable terminal 1: deployed.", 30); return host;
        }

        [Fact]
        public void AClientSyncsEveryStateAndClearsAllWhenTheSessionEnds()
        {
            // Disposing the peer at the end of the test closes the host process.
            int port = FreePort(); using var host = HostWithStandingDevice(port);
            Client(port);
            Assert.True(Saw("Connected as client."));
            // Waits until the device with id 1 exists on this client and is standing.
            Until(() => Plugin.Instance.Find(1) && Plugin.Instance.Find(1).Deployed, 5);
            Assert.Equal(1ul, Assert.Single(Plugin.Instance.States).Key); Assert.Null(Plugin.Instance.LeaseOwner);
            // Stopping the session must empty the synced states and reset the synced flag.
            Session.Stop(); World.Step();
            Assert.Empty(Plugin.Instance.States); Assert.False(Synced);
        }

        [Fact]
        public void AClientTakesOnlyWholeMessagesFromTheHost()
        {
            int port = FreePort(); using var host = HostWithStandingDevice(port);
            Client(port);
            var state = new DeviceState { Id = 1, Revision = 99, Deployed = true, X = 1 }.Encode();
            // Three copies are dropped: one from client 1 rather than host 0, one cut to 37 bytes,
            // and one with an extra trailing byte. Only the exact record from 0 is taken.
            Call("ReceiveState", 1ul, Payload(state)); Call("ReceiveState", 0ul, Payload(state.Take(37).ToArray())); Call("ReceiveState", 0ul, Payload(state, (byte)0));
            Assert.NotEqual(99u, Plugin.Instance.States[1].Revision);
            Call("ReceiveState", 0ul, Payload(state)); Assert.Equal(99u, Plugin.Instance.States[1].Revision);
            int sounds = Reports.Count(l => l.StartsWith("[Sound]"));
            // A kind byte of 2, a sender of 1 and a NaN position are each refused. Only the next
            // call, kind 1 from 0 at the origin, plays.
            Call("ReceiveSound", 0ul, Payload((byte)2, 0f, 0f, 0f)); Call("ReceiveSound", 1ul, Payload((byte)1, 0f, 0f, 0f)); Call("ReceiveSound", 0ul, Payload((byte)1, float.NaN, 0f, 0f));
            Assert.Equal(sounds, Reports.Count(l => l.StartsWith("[Sound]")));
            Call("ReceiveSound", 0ul, Payload((byte)1, 0f, 0f, 0f)); Assert.Equal(sounds + 1, Reports.Count(l => l.StartsWith("[Sound]")));
            // A lease message is a bool, two ulongs and a uint. One from client 1 is ignored and
            // the same from 0 sets the owner.
            Call("ReceiveLease", 1ul, Payload(true, 1ul, 1ul, 7u)); Assert.Null(Plugin.Instance.LeaseOwner);
            Call("ReceiveLease", 0ul, Payload(true, 1ul, 1ul, 7u)); Assert.Equal(1ul, Plugin.Instance.LeaseOwner);
            Session.Stop(); World.Step();
        }

        [Fact]
        public void TwoExamplesBuyDeployUseAndQuitFromTheClient()
        {
            int port = FreePort();
            using var host = new Peer("host", port); host.Send("buy"); host.WaitFor("[Example] bought", 30);
            // The host sends a new client the spawned device before its player slot, so a shown player means the device is there.
            using var client = new Peer("client", port); client.WaitFor("[Show] player client 1 at", 30, "show");
            // The client moves, tilts to grab the device, levels off, steps to (-3, -2) and clicks
            // to deploy.
            client.Send("move -3 -1.5", "tilt 70", "wait 0.3", "press", "wait 0.1", "release", "wait 0.3", "tilt 10", "move -3 -2", "click");
            client.WaitFor("[Sound] Portable terminal open at", 10);
            client.Send("press", "wait 0.2", "release"); client.WaitFor("Portable terminal 1: session opened.", 10);
            // "show" is sent before "quit", so the lease line printed still names client 1.
            client.Send("show", "quit"); client.WaitFor("[Show] lease: client 1 on device 1", 10);
            // The open clip sounds 1.6 m above the standing device: 0.08 + 1.6 gives the 1.68
            // height.
            Assert.True(client.Saw("[Sound] Portable terminal open at (-3.00, 1.68, -0.55)")); Assert.True(client.Saw("[Show] device 1: standing at (-3.00, 0.08, -0.55)"));
            Assert.True(host.Saw("Portable terminal 1: deployed."));
            client.WaitFor("Portable terminal session closed.", 10);
            // Keeps asking the host to show until its lease is reported as none.
            host.WaitFor("[Show] lease: none", 10, "show");
        }
    }
}
