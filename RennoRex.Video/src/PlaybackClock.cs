using System;

namespace RennoRex.Video;

/// <summary>
/// Injectable time source: a stopwatch in production, a fake counter in tests
/// (so frame selection is deterministically testable).
/// </summary>
public interface IPlayerClock
{
    long Ticks { get; }
    long Frequency { get; }   // ticks per second
}

public sealed class StopwatchClock : IPlayerClock
{
    public long Ticks => System.Diagnostics.Stopwatch.GetTimestamp();
    public long Frequency => System.Diagnostics.Stopwatch.Frequency;
}

/// <summary>
/// Deterministic media clock: frame f is on screen exactly while
/// f/FrameRate ≤ elapsed &lt; (f+1)/FrameRate, by construction of FrameAt -
/// wall-clock quantization can't drop frames. Pure state machine, no threading;
/// the player serializes access. Rates are exact rationals (e.g. the NTSC
/// rationals 30000/1001, 24000/1001).
/// </summary>
public sealed class PlaybackClock
{
    private readonly long _fpsNum, _fpsDen, _freq;
    private long _anchorTicks;      // stopwatch ticks at the anchor instant
    private long _anchorFrame;      // frame index at the anchor instant
    private bool _running;
    private long _spNum = 1, _spDen = 1; // speed as exact rational of FrameRate

    /// <param name="frameRate">Reference rate.</param>
    /// <param name="ticksPerSecond">Clock frequency, e.g. Stopwatch.Frequency.</param>
    public PlaybackClock(Rational frameRate, long ticksPerSecond)
    {
        // Both parts must be positive, so no denominator below is ever zero.
        if (frameRate.Num <= 0 || frameRate.Den <= 0) throw new ArgumentOutOfRangeException(nameof(frameRate));
        if (ticksPerSecond <= 0) throw new ArgumentOutOfRangeException(nameof(ticksPerSecond));
        _fpsNum = frameRate.Num; _fpsDen = frameRate.Den; _freq = ticksPerSecond;
    }

    public bool Running => _running;
    public Rational Speed => new(_spNum, _spDen);

    /// <summary>Re-anchor the clock at frame `frame` (seek/stop/pause use this).</summary>
    public void Reset(long nowTicks, long frame, bool running)
    {
        // Speed is kept across a reset.
        _anchorTicks = nowTicks; _anchorFrame = frame; _running = running;
    }

    /// <summary>
    /// Frame on screen at <paramref name="nowTicks"/>:
    /// anchor + floor((now-anchor) * FrameRate * Speed). Non-decreasing in
    /// nowTicks while running; tick arithmetic in Int128 (overflow-free at any
    /// realistic uptime / tick resolution).
    /// </summary>
    public long FrameAt(long nowTicks)
    {
        if (!_running) return _anchorFrame;
        long elapsed = nowTicks - _anchorTicks;
        // Ticks at or before the anchor never yield a frame before _anchorFrame.
        if (elapsed <= 0) return _anchorFrame;
        // Products can exceed long. E.g. freq 10,000,000, rate 30000/1001, speed 1: 10,010,000
        // ticks give 300,300,000,000 / 10,010,000,000 = frame 30.
        Int128 num = (Int128)elapsed * _fpsNum * _spNum;
        Int128 den = (Int128)_fpsDen * _freq * _spDen;
        return _anchorFrame + (long)(num / den);
    }

    /// <summary>
    /// Smallest tick at which FrameAt(t) ≥ frame, anchored at the clock's
    /// current anchor (ceiling of the FrameAt formula). Returns the anchor for
    /// frames at or before it.
    /// </summary>
    public long TicksOf(long frame)
    {
        long df = frame - _anchorFrame;
        if (df <= 0) return _anchorTicks;
        Int128 d = (Int128)df * _fpsDen * _freq * _spDen;
        Int128 n = (Int128)_fpsNum * _spNum;
        // E.g. frame 1 at freq 10^7, 30000/1001: 10,010,000,000 / 30000 = 333,666.67, rounded up
        // to 333,667; FrameAt(333,667) is 1, FrameAt(333,666) is 0.
        Int128 ticks = (d + n - 1) / n;                         // ceil: inverse of FrameAt
        return _anchorTicks + (long)ticks;
    }

    /// <summary>Freeze at the current frame and return it.</summary>
    public long Freeze(long nowTicks)
    {
        // The frame must be computed before the anchor tick moves.
        _anchorFrame = FrameAt(nowTicks);
        _anchorTicks = nowTicks;
        _running = false;
        return _anchorFrame;
    }

    public void Start(long nowTicks)
    {
        // Re-anchoring a running clock would snap it back to _anchorFrame.
        if (_running) return;
        _anchorTicks = nowTicks;
        _running = true;
    }

    /// <summary>
    /// Exact rational speed (reference rate × speed). Takes effect without a
    /// visible jump: while running, the clock is re-anchored at the current
    /// instant so the presented frame is unchanged and the new rate applies
    /// from now on.
    /// </summary>
    public void SetSpeed(long num, long den, long nowTicks)
    {
        if (num <= 0 || den <= 0) throw new ArgumentOutOfRangeException(nameof(num), "speed must be positive");
        // Reducing keeps later Int128 products small and the stored speed canonical.
        var nr = new Rational(num, den).Reduced();
        if (_running)
        {
            // Keep the current frame and the part of it already shown; rescale
            // that elapsed part from the old speed to the new one.
            long f = FrameAt(nowTicks);
            long elapsed = nowTicks - TicksOf(f);   // ticks since frame f began (at the old rate)
            _anchorFrame = f;
            // The partial frame takes elapsed·old/new ticks at the new speed. E.g. 100 ticks in at
            // speed 1, new speed 2: the anchor goes 50 ticks back, still mid-frame.
            _anchorTicks = nowTicks - (long)((Int128)elapsed * _spNum * nr.Den / ((Int128)_spDen * nr.Num));
        }
        // While stopped the speed is only stored; the next Start runs at it.
        _spNum = nr.Num; _spDen = nr.Den;
    }
}
