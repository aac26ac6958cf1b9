namespace PortableTerminal;

internal enum GestureResult { None, Single, Hold }

internal sealed class TapHold
{
    private ulong? target;
    private double started;
    private bool fired;

    internal GestureResult Tick(ulong? lookingAt, bool pressed, bool held,
        bool released, double now)
    {
        if (pressed && lookingAt != null)
        {
            target = lookingAt;
            started = now;
            fired = false;
        }
        if (target == null) return GestureResult.None;
        if (lookingAt != target || double.IsNaN(now))
        {
            Cancel();
            return GestureResult.None;
        }
        if (!fired && held && now - started >= .8d)
        {
            fired = true;
            return GestureResult.Hold;
        }
        if (released)
        {
            var stroke = fired ? GestureResult.None : now - started >= .8d
                ? GestureResult.Hold : GestureResult.Single;
            Cancel();
            return stroke;
        }
        return GestureResult.None;
    }

    internal void Cancel()
    {
        target = null;
        fired = false;
    }
}
