namespace Ace.Core.Play;

/// <summary>The "every controller reads centred for 250 ms" debounce that stops a spurious gamepad event binding a bare direction.</summary>
public sealed class PadGate
{
    /// <summary>How long every controller must read as released before pad bindings open.</summary>
    private const double QuietSeconds = 0.25;
    private bool _open;
    private double? _quietSince;

    public void Reset() { _open = false; _quietSince = null; }

    /// <summary>False while a binding action must stay closed; <paramref name="anyDown"/> restarts the quiet period.</summary>
    public bool Allow(bool anyDown, double nowSeconds)
    {
        // Once open it stays open until Reset.
        if (_open) return true;
        if (anyDown) { _quietSince = null; return false; }
        // The quiet period starts at the first released reading. Released at 1.00 s, the gate
        // opens on a reading at or after 1.25 s.
        _quietSince ??= nowSeconds;
        _open = nowSeconds - _quietSince.Value >= QuietSeconds;
        return _open;
    }
}
