// The rules the jobs rest on: the codecs, gates, gesture, lease, layout, resources, save integer and request checks.
using System;
using System.Linq;
using PortableTerminal;
using StandIn;
using UnityEngine;
using Xunit;
using static PortableTerminal.Tests.Harness;

namespace PortableTerminal.Tests
{
    [Collection("World")]
    public sealed class RuleTests
    {
        [Fact]
        public void DeviceStateRoundTripsAndRejectsBadRecords()
        {
            var state = new DeviceState { Id = 7, Revision = 3, Deployed = true, InShip = true, X = 1, Y = 2, Z = 3, Pitch = 4, Yaw = 5, Roll = 6 };
            var bytes = state.Encode(); Assert.Equal(DeviceState.Size, bytes.Length);
            Assert.True(DeviceState.Decode(bytes, out var back));
            // Round trip keeps the id, revision, both flags and the floats.
            Assert.Equal((7ul, 3u, true, true, 1f, 5f, 6f), (back.Id, back.Revision, back.Deployed, back.InShip, back.X, back.Yaw, back.Roll));
            // A record cut to 37 bytes is refused.
            Assert.False(DeviceState.Decode(bytes.Take(37).ToArray(), out _));
            // Byte 12 follows the 8-byte Id and 4-byte Revision. A flag byte of 2 is neither false
            // nor true and is refused.
            var flag = (byte[])bytes.Clone(); flag[12] = 2; Assert.False(DeviceState.Decode(flag, out _));
            Assert.False(DeviceState.Decode(new DeviceState { Revision = 1, Z = float.NaN }.Encode(), out _));
            Assert.False(DeviceState.Decode(new DeviceState { Revision = 1, Roll = float.PositiveInfinity }.Encode(), out _));
            // Revision 0 is refused, so every accepted record has a revision of at least 1.
            Assert.False(DeviceState.Decode(new DeviceState { Revision = 0 }.Encode(), out _));
        }

        [Fact]
        public void RequestGateNeedsAGrowingSequenceAndTheCooldownPerClient()
        {
            var gate = new RequestGate();
            // Sequence 0 is refused; the first accepted sequence here is 5.
            Assert.False(gate.TryAccept(1, 0, 10, .5));
            Assert.True(gate.TryAccept(1, 5, 10, .5));
            // At 10.2 only 0.2 s has passed of the 0.5 s cooldown. At 11 the sequence 5 has not
            // grown.
            Assert.False(gate.TryAccept(1, 6, 10.2, .5)); Assert.False(gate.TryAccept(1, 5, 11, .5));
            // 10.6 is 0.6 s after 10, past the cooldown. Client 2 keeps its own count and time.
            Assert.True(gate.TryAccept(1, 6, 10.6, .5)); Assert.True(gate.TryAccept(2, 1, 10.6, .5));
            // A NaN time is refused even with no cooldown.
            Assert.False(gate.TryAccept(2, 2, double.NaN, 0));
            // Remove forgets client 1, so a small sequence is taken again.
            gate.Remove(1); Assert.True(gate.TryAccept(1, 1, 10.7, .5));
        }

        [Fact]
        public void TapHoldTellsATapFromASingleHoldAndCancelsOnLookingAway()
        {
            var g = new TapHold();
            Assert.Equal(GestureResult.None, g.Tick(1, true, true, false, 0));
            // Press at 0 and release at 0.3 on the same target give a Tap.
            Assert.Equal(GestureResult.Tap, g.Tick(1, false, false, true, .3));
            g.Tick(1, true, true, false, 1);
            // Still held 0.8 s after a press gives Hold, once. The following tick and the release
            // give nothing, not a Tap.
            Assert.Equal(GestureResult.Hold, g.Tick(1, false, true, false, 1.8));
            Assert.Equal(GestureResult.None, g.Tick(1, false, true, false, 2));
            Assert.Equal(GestureResult.None, g.Tick(1, false, false, true, 2.1));
            g.Tick(1, true, true, false, 3);
            // A tick on a different target cancels the press, so the later release gives nothing.
            Assert.Equal(GestureResult.None, g.Tick(2, false, true, false, 3.2));
            Assert.Equal(GestureResult.None, g.Tick(1, false, false, true, 3.3));
        }

        [Fact]
        public void TerminalLeaseIsHeldByOneTokenAndExpiresWithoutTouches()
        {
            var lease = new TerminalLease();
            // While one holder has the lease a second acquire fails.
            Assert.True(lease.Acquire(1, 9, 0)); Assert.False(lease.Acquire(2, 9, 0));
            uint token = lease.Token; Assert.NotEqual(0u, token);
            Assert.False(lease.Touch(1, token + 1, 5)); Assert.True(lease.Touch(1, token, 5));
            // Touched at 5, the lease is still live at 11 and expired at 11.1, so it lasts more
            // than 6 s without touches.
            Assert.False(lease.Expired(11)); Assert.True(lease.Expired(11.1));
            Assert.False(lease.Release(2, token)); Assert.True(lease.Release(1, token));
            // Release needs the holder and its token. The next acquire gets the next token.
            Assert.True(lease.Acquire(2, 9, 20)); Assert.Equal(token + 1, lease.Token);
        }

        [Fact]
        public void DisplayLayoutFitsTheGlassAndRefusesBadSizes()
        {
            // Both cases match the smaller of 0.39/w and 0.32/h. For 640×480, 0.39/640 beats
            // 0.32/480; for 400×800, 0.32/800 beats 0.39/400.
            Assert.Equal(.39f / 640, DisplayLayout.Fit(640, 480), 6);
            Assert.Equal(.32f / 800, DisplayLayout.Fit(400, 800), 6);
            foreach (var (w, h) in new[] { (0f, 1f), (1f, -1f), (float.NaN, 1f), (1f, float.PositiveInfinity) })
                Assert.Throws<ArgumentOutOfRangeException>(() => DisplayLayout.Fit(w, h));
        }

        [Fact]
        public void PcmSamplesDecodeSigned16BitAndRefuseHalfSamples()
        {
            // Little-endian signed pairs divided by 32768: 0x8000 is -32768, giving -1, and 0x7FFF
            // gives 32767/32768.
            Assert.Equal(new[] { -1f, 32767 / 32768f, 0f }, PcmSamples.Decode(new byte[] { 0x00, 0x80, 0xFF, 0x7F, 0, 0 }));
            Assert.Throws<ArgumentException>(() => PcmSamples.Decode(new byte[3]));
            Assert.Throws<ArgumentException>(() => PcmSamples.Decode(new byte[0]));
        }

        [Fact]
        public void ModelPartsReadTheShippedPartsAndNameAMissingResource()
        {
            var parts = ModelParts.Load("PortableTerminal.deployed.parts");
            Assert.Equal(26, parts.Count);
            // Every part's material is one of four names, and only one part uses red.
            Assert.All(parts, p => Assert.Contains(p.Material, new[] { "body", "dark", "metal", "red" }));
            Assert.Equal("Red power switch", Assert.Single(parts, p => p.Material == "red").Name);
            // The error names the missing resource.
            var missing = Assert.Throws<InvalidOperationException>(() => ModelParts.Load("PortableTerminal.none.parts"));
            Assert.Contains("PortableTerminal.none.parts", missing.Message);
        }

        [Fact]
        public void TheSaveIntegerPacksTheFlagAndWholeDegrees()
        {
            Host(); var marker = Deploy(); var item = marker.GetComponent<GrabbableObject>();
            // 359.7 rounds to 360, which wraps to 0, leaving just the flags 3.
            marker.Rotation = new Vector3(0, 359.7f, 0); Assert.Equal(3, item.GetItemDataToSave());
            // -89.6 rounds to -90, stored as 270: 3 | 1080.
            marker.Rotation = new Vector3(0, -89.6f, 0); Assert.Equal(3 | 270 << 2, item.GetItemDataToSave());
            // Loading 725 degrees gives 5, that is 725 - 720.
            item.LoadItemSaveData(3 | 725 << 2); Assert.True(marker.RestoreDeployed); Assert.Equal(5f, marker.RestoreYaw);
            // Bit 0 alone restores as deployed with no stored yaw.
            item.LoadItemSaveData(1); Assert.True(marker.RestoreDeployed); Assert.Null(marker.RestoreYaw);
            item.LoadItemSaveData(0); Assert.False(marker.RestoreDeployed);
            marker.Deployed = false; Assert.Equal(0, item.GetItemDataToSave());
        }

        [Fact]
        public void TheHostTakesOnlyWholeRequestsFromConnectedClients()
        {
            Host(); var marker = Deploy(); ulong id = marker.GetComponent<Unity.Netcode.NetworkObject>().NetworkObjectId;
            // Missing the fourth uint, this request is too short and is refused.
            Call("ReceiveRequest", 0ul, Payload((byte)Request.Pack, id, 100u)); World.Run(.2f);
            // Client 5 is not connected, so it is refused.
            Call("ReceiveRequest", 5ul, Payload((byte)Request.Pack, id, 101u, 0u)); World.Run(.2f);
            // An unknown request kind of 9 is refused.
            Call("ReceiveRequest", 0ul, Payload((byte)9, id, 102u, 0u)); World.Run(.2f);
            Assert.True(marker.Deployed);
            // Only the whole pack request from client 0 folds the device.
            Call("ReceiveRequest", 0ul, Payload((byte)Request.Pack, id, 103u, 0u)); World.Run(.2f);
            Assert.False(marker.Deployed);
        }
    }
}
