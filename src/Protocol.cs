/*
 * RequestGate admits per-client requests only in rising sequence order and no faster than a
 * cooldown. DeviceState packs a device's id, revision, flags and pose into a fixed 38-byte record
 * and validates that record on decode.
 */
using System.Collections.Generic;
using System.IO;

namespace PortableTerminal;

internal sealed class RequestGate
{
    private readonly Dictionary<ulong, (uint Sequence, double Time)> accepted = new();

    internal bool TryAccept(ulong client, uint sequence, double now, double cooldown)
    {
        if (sequence == 0 || double.IsNaN(now) || double.IsInfinity(now)) return false;
        // A client's first request passes regardless of cooldown. Later ones need a strictly
        // higher sequence and at least the cooldown since the last accepted one. With a previous
        // (5, 10.0) and a cooldown of 0.25, (6, 10.1) is rejected and (6, 10.3) is accepted.
        // Rejected requests leave the record unchanged.
        if (accepted.TryGetValue(client, out var previous) && (sequence <= previous.Sequence
                || now - previous.Time < cooldown)) return false;
        accepted[client] = (sequence, now);
        return true;
    }

    internal void Remove(ulong client) => accepted.Remove(client);
    internal void Clear() => accepted.Clear();
}

internal sealed class DeviceState
{
    /// <summary>
    /// 8 bytes for Id, 4 for Revision, 1 each for the two flags and 4 for each of six floats gives
    /// 38.
    /// </summary>
    internal const int Size = 38;
    internal ulong Id;
    internal uint Revision;
    internal bool Deployed, InShip;
    internal float X, Y, Z, Pitch, Yaw, Roll;

    internal byte[] Encode()
    {
        using var stream = new MemoryStream(Size);
        using (var w = new BinaryWriter(stream))
        {
            // BinaryWriter writes little-endian values and one byte per bool. This field order
            // must match Decode exactly.
            w.Write(Id); w.Write(Revision); w.Write(Deployed); w.Write(InShip);
            w.Write(X); w.Write(Y); w.Write(Z); w.Write(Pitch); w.Write(Yaw); w.Write(Roll);
            return stream.ToArray();
        }
    }

    internal static bool Decode(byte[] bytes, out DeviceState state)
    {
        state = new DeviceState();
        // Even on failure, state is a fresh, partly filled object, so callers must check the
        // return value.
        if (bytes.Length != Size) return false;
        using var r = new BinaryReader(new MemoryStream(bytes));
        state.Id = r.ReadUInt64();
        state.Revision = r.ReadUInt32();
        var deployed = r.ReadByte();
        var inShip = r.ReadByte();
        // Flag bytes other than 0 or 1 are rejected rather than coerced to true.
        if (deployed > 1 || inShip > 1) return false;
        state.Deployed = deployed == 1;
        state.InShip = inShip == 1;
        state.X = r.ReadSingle(); state.Y = r.ReadSingle(); state.Z = r.ReadSingle();
        state.Pitch = r.ReadSingle(); state.Yaw = r.ReadSingle(); state.Roll = r.ReadSingle();
        foreach (var value in new[] { state.X, state.Y, state.Z, state.Pitch, state.Yaw, state.Roll })
            if (float.IsNaN(value) || float.IsInfinity(value)) return false;
        // Revision 0 is rejected, so a decoded state never equals a fresh PortableMarker's
        // Revision of 0 and is always applied the first time.
        return state.Revision != 0;
    }
}
