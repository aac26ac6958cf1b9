/*
 * Grants one holder at a time an owner-and-token lease. Acquire fails while the lease is held, and
 * Touch and Release take effect only with the matching owner and token. Expired reports a held
 * lease that has not been touched for more than 6 seconds.
 */
namespace PortableTerminal;

internal sealed class TerminalLease
{
    internal ulong? Owner, Device;
    internal uint Token;
    private double touched;

    internal bool Acquire(ulong owner, ulong device, double now)
    {
        if (Owner != null) return false;
        Owner = owner;
        Device = device;
        // Clear never resets Token, so each acquisition gets a new token and a stale token cannot
        // match the next holder. On wraparound, uint.MaxValue becomes 0 and then skips to 1.
        ++Token;
        if (Token == 0) ++Token;
        touched = now;
        return true;
    }

    internal bool Touch(ulong owner, uint token, double now)
    {
        if (Owner != owner || Token != token) return false;
        touched = now;
        return true;
    }

    internal bool Release(ulong owner, uint token)
    {
        if (Owner != owner || Token != token) return false;
        Clear();
        return true;
    }

    internal bool Expired(double now) => Owner != null && now - touched > 6d;
    internal void Clear() => Owner = Device = null;
}
