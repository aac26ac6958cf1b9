/*
 * Filters client requests on the server and turns raw press, hold and release input into tap or
 * hold gestures. RequestGate keeps the last accepted sequence and time per client id; TapHold
 * follows one target across frames.
 */
using System.Collections.Generic;
namespace PortableTerminal
{
    // Player actions sent to the host, one byte on the wire.
    internal enum Request : byte { Deploy, Pack, Use, Release, Ping }
    // Per-client server freshness and cooldown decision. Sequence zero is always rejected.
    internal sealed class RequestGate
    {
        private readonly Dictionary<ulong, (uint Sequence, double Time)> accepted = new Dictionary<ulong, (uint, double)>();
        internal bool TryAccept(ulong client, uint sequence, double now, double cooldown)
        {
            if (sequence == 0 || double.IsNaN(now) || double.IsInfinity(now)) return false;
            (uint Sequence, double Time) previous;
            // A request passes only if its sequence exceeds the last accepted one and the cooldown
            // has elapsed; rejections are not recorded. Example with cooldown 0.5: sequence 5 at
            // t=10 passes, 6 at t=10.2 fails, and 6 at t=10.6 passes.
            if (accepted.TryGetValue(client, out previous) && (sequence <= previous.Sequence || now - previous.Time < cooldown)) return false;
            accepted[client] = (sequence, now); return true;
        }
        internal void Remove(ulong client) { accepted.Remove(client); }
        internal void Clear() { accepted.Clear(); }
    }
    internal sealed class TapHold
    {
        private ulong? target; private double started; private bool fired;
        /// <summary>
        /// Call once per frame. A press while looking at something starts timing, and looking
        /// elsewhere or a NaN time cancels it. Holding 0.8 s fires Hold once; releasing earlier
        /// gives Tap, and releasing after 0.8 s without a fired hold gives Hold.
        /// </summary>
        internal GestureResult Tick(ulong? lookingAt, bool pressed, bool held, bool released, double now)
        {
            if (pressed && lookingAt.HasValue) { target = lookingAt; started = now; fired = false; }
            if (!target.HasValue) return GestureResult.None;
            if (lookingAt != target || double.IsNaN(now)) { Cancel(); return GestureResult.None; }
            if (!fired && held && now - started >= .8) { fired = true; return GestureResult.Hold; }
            if (released) { var result = fired ? GestureResult.None : now - started >= .8 ? GestureResult.Hold : GestureResult.Tap; Cancel(); return result; }
            return GestureResult.None;
        }
        internal void Cancel() { target = null; fired = false; }
    }
}
