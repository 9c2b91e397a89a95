using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace RennoRex.Video;

/// <summary>
/// Player controller around any <see cref="IFrameSource"/>. Owns a
/// background decode thread and a small frame ring, so the caller never
/// blocks on decode - <see cref="TryGetCurrentFrame"/> only takes a short
/// lock and a reference. Transport: play, pause, stop, seek, step, speed.
///
/// <para><b>Threading contract</b>: all public methods are safe from the main
/// thread; state is guarded by a lock held only for cheap snapshot copies.
/// Frame events fire from <see cref="Update"/> on the caller's thread for every
/// frame number in <c>(lastReported, currentFrame]</c> in order;
/// <see cref="LateFrames"/> counts accesses that found the presented frame
/// behind the clock with nothing decoded (falling behind), while
/// <see cref="SkippedFrames"/> counts pictures decoded but never presented
/// because the clock jumped over them.</para>
///
/// <para><b>Re-seek safety</b>: seek/stop bump a generation; a decode thread whose
/// read straddles one sees it changed and discards the frame, so no
/// buffered frame can be stale.</para>
/// </summary>
public sealed class DiscVideoPlayer : IDisposable
{
    private readonly IFrameSource _src;
    private readonly bool _ownsSource;
    private readonly IPlayerClock _clock;
    private readonly PlaybackClock _pc;
    private readonly int _lookAhead;
    private readonly int _frameCount;
    private readonly Thread _thread;

    // ---- everything below is guarded by _lock ----
    private readonly VideoFrame?[] _ring;          // decoded, not-yet-presented frames, index order
    private int _ringHead, _ringCount;
    private VideoFrame? _current;                  // held for renderers; ≤ 1 exists at a time
    private PlayerState _state;
    private bool _restart;                         // control thread asks decode thread to re-seek
    private int _restartFrame;
    private int _gen;                              // restart generation (stale-seek guard)
    private bool _sourceEnded;
    private bool _busy;                            // decode thread currently inside ReadNext
    private bool _disposed;

    private int _epoch;                            // presentation timeline epoch (seek/stop)
    private bool _endPending;
    private bool _atEnd;
    private readonly object _lock = new();
    private int _lastDecoded = -1;                 // last frame number put in the ring; -1 after clear/restart
    private long _reported = -1;

    public DiscVideoPlayer(IFrameSource source, IPlayerClock? clock = null,
        int lookAhead = 8, bool ownsSource = true)
    {
        // The ring has lookAhead slots and every ring index is taken modulo _lookAhead, so zero
        // would leave no slot and make that modulo divide by zero.
        if (lookAhead < 1) throw new ArgumentOutOfRangeException(nameof(lookAhead));
        _src = source;
        _ownsSource = ownsSource;
        _clock = clock ?? new StopwatchClock();
        Info = source.Info;
        _frameCount = Info.FrameCount;
        _lookAhead = lookAhead;
        _ring = new VideoFrame[lookAhead];
        _pc = new PlaybackClock(Info.FrameRate, _clock.Frequency);
        // The clock starts parked at frame 0, matching _state's default of Stopped.
        _pc.Reset(_clock.Ticks, 0, running: false);
        // Reserve the ring slots plus headroom for frames held outside the ring, such as the
        // presented frame and one in the decoder's hands.
        source.Pool.Reserve(lookAhead + 4);
        // A background thread does not keep the process alive if Dispose is never called.
        _thread = new Thread(DecodeLoop) { IsBackground = true, Name = "DiscVideoPlayer decode" };
        _thread.Start();
    }

    public VideoInfo Info { get; }
    public event Action<int>? FrameChanged;        // every frame number, in order
    public event Action? EndReached;
    public long FrameEventCount { get; private set; }
    public long LateFrames { get; private set; }   // decode couldn't keep up - presentation degraded
    public long SkippedFrames { get; private set; }// decoded but never presented (clock jumped)
    public Exception? DecoderError { get; private set; }   // degrade, never throw into the caller

    public PlayerState State { get { lock (_lock) return _state; } }
    public bool AtEnd { get { lock (_lock) return _atEnd; } }
    public int CurrentFrame { get { lock (_lock) return (int)ClampedFrameLocked(); } }
    public Rational Speed { get { lock (_lock) return _pc.Speed; } }

    public void Play(int? fromFrame = null)
    {
        lock (_lock)
        {
            if (_disposed) return;
            long now = _clock.Ticks;
            if (fromFrame is int f)
            {
                RepositionLocked(Math.Clamp(f, 0, _frameCount - 1), now, running: true);
            }
            else if (_state == PlayerState.Stopped)
            {
                RepositionLocked(0, now, running: true);
            }
            else if (_state == PlayerState.Paused)
            {
                // State stays Paused here, so Play is a no-op until a seek or step moves off the
                // end.
                if (_atEnd) return;   // parked on the last frame; needs a seek first
                // Start keeps the anchored frame and moves only the anchor tick, so time spent
                // paused does not count.
                _pc.Start(now);
            }
            _state = PlayerState.Playing;
            // Wakes the decode thread, which sits in Wait while there is nothing to do.
            Monitor.PulseAll(_lock);
        }
    }

    public void Pause()
    {
        lock (_lock)
        {
            if (_disposed || _state != PlayerState.Playing) return;
            // The clock can run past the end before Update parks it, so clamp onto the last real
            // frame.
            long f = Math.Min(_pc.Freeze(_clock.Ticks), _frameCount - 1);
            _pc.Reset(_clock.Ticks, f, running: false);
            _state = PlayerState.Paused;
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            if (_disposed) return;
            RepositionLocked(0, _clock.Ticks, running: false);
            _state = PlayerState.Stopped;
            // Cancels the restart RepositionLocked just queued, because the decoder stays idle
            // while Stopped; the _gen bump still discards any read in flight.
            _restart = false;
            ClearBufferLocked();
            _reported = -1;
            _atEnd = false;
            _endPending = false;
            Monitor.PulseAll(_lock);
        }
    }

    /// <summary>Seek to any frame (clamped); returns the frame actually targeted.</summary>
    public int Seek(int frame)
    {
        lock (_lock)
        {
            if (_disposed) return 0;
            int f = Math.Clamp(frame, 0, _frameCount - 1);
            bool run = _state == PlayerState.Playing;
            RepositionLocked(f, _clock.Ticks, running: run);
            // A seek from Stopped lands Paused, because AdvanceLocked and the decoder both do
            // nothing while Stopped.
            if (_state == PlayerState.Stopped) _state = PlayerState.Paused;
            Monitor.PulseAll(_lock);
            return f;
        }
    }

    /// <summary>Advance exactly one native frame (pauses first).</summary>
    public void StepForward()
    {
        lock (_lock)
        {
            if (_disposed) return;
            // Monitor is reentrant, so the nested Pause and Seek calls take the lock we already
            // hold.
            Pause();
            if (_state == PlayerState.Stopped) { Seek(0); return; }
            long now = _clock.Ticks;
            long f = _pc.FrameAt(now);
            // On the last frame a step does nothing and raises no end event.
            if (f + 1 >= _frameCount) return;
            // Only the clock moves; the buffered frames already run forward, and _epoch is
            // untouched, so Update reports f+1 normally.
            _pc.Reset(now, f + 1, running: false);
            _atEnd = false;
            Monitor.PulseAll(_lock);
        }
    }

    public void StepBackward()
    {
        lock (_lock)
        {
            if (_disposed) return;
            Pause();
            long f = _state == PlayerState.Stopped ? 0 : _pc.FrameAt(_clock.Ticks);
            // The decoder reads only forward, so stepping back needs a full reposition; from
            // Stopped this lands on 0.
            Seek((int)Math.Max(0, f - 1));
            _state = PlayerState.Paused;
        }
    }

    /// <summary>Reference rate; milli-resolution. 1.250 plays the disc 25% fast.</summary>
    public void SetSpeed(double speed)
    {
        // The negated test also rejects NaN, which fails every comparison.
        if (!(speed > 0) || double.IsInfinity(speed))
            throw new ArgumentOutOfRangeException(nameof(speed));
        // Rounds to thousandths, e.g. 1.2504 gives 1250/1000 (reduced to 5/4); Max(1) keeps tiny
        // speeds from rounding to the rejected 0.
        SetSpeed(Math.Max(1, (long)Math.Round(speed * 1000)), 1000);
    }

    /// <summary>Exact rational speed (e.g. 6000/1001).</summary>
    public void SetSpeed(long numerator, long denominator)
    {
        lock (_lock) _pc.SetSpeed(numerator, denominator, _clock.Ticks);
    }

    /// <summary>
    /// Snapshot of the frame to present right now, or false if nothing
    /// decoded yet. Dispose the returned frame when done; the player also
    /// releases its own reference the instant a newer frame is presented.
    /// </summary>
    public bool TryGetCurrentFrame([NotNullWhen(true)] out VideoFrame? frame)
    {
        lock (_lock)
        {
            AdvanceLocked();
            if (_current is null) { frame = null; return false; }
            // The caller gets its own reference, so the player disposing _current later does not
            // free the caller's frame.
            frame = _current.Retain();
            return true;
        }
    }

    /// <summary>
    /// Drive frame-done events: invokes <see cref="FrameChanged"/> for every
    /// frame number in <c>(lastReported, CurrentFrame]</c>, in order, on the
    /// CALLER's thread. Returns the number of events fired. Fires EndReached
    /// once when the clock passes the last frame.
    /// </summary>
    public int Update()
    {
        long from, to;
        int epoch;
        bool end;
        lock (_lock)
        {
            if (_disposed) return 0;
            // Capping at _frameCount makes target >= _frameCount mean exactly that the clock
            // passed the last frame.
            long target = Math.Min(_pc.FrameAt(_clock.Ticks), _frameCount);
            if (target >= _frameCount)   // reached/passed last frame: park on it
            {
                _pc.Reset(_clock.Ticks, _frameCount - 1, running: false);
                _state = PlayerState.Paused;
                _atEnd = true;
                _endPending = true;
                target = _frameCount - 1;
            }
            AdvanceLocked();
            from = _reported + 1;
            // to = -1 keeps the loop below from running.
            to = _state == PlayerState.Stopped ? -1 : target;   // Stopped reports nothing
            epoch = _epoch;
            // _reported moves before the events fire; a seek during the loop resets it itself.
            if (to >= from) _reported = to;
            // EndReached waits until the last frame's event has been reported.
            end = _endPending && _reported >= _frameCount - 1;
            if (end) _endPending = false;
        }
        int n = 0;
        // Listeners run without the lock, so they may call Seek or Stop; the local copy keeps
        // unsubscribing mid-loop from affecting this pass.
        var fc = FrameChanged;   // listeners fire WITHOUT the lock held
        for (long i = from; i <= to; i++)
        {
            // Re-check under the lock: a Seek()/Stop() may land between
            // sub-events and must cancel the rest.
            lock (_lock)
            {
                // A moved timeline also cancels the pending EndReached.
                if (_epoch != epoch) { end = false; break; }   // presentation timeline changed - stop
            }
            FrameEventCount++;
            n++;
            fc?.Invoke((int)i);
        }
        if (end) EndReached?.Invoke();
        return n;
    }

    /// <summary>Block (≤<paramref name="timeoutMs"/>) until the decoder is
    /// idle: buffer full, source ended, or stopped. For frame-accurate capture
    /// loops; never needed by a live UI.</summary>
    public bool WaitForBuffer(int timeoutMs)
    {
        long deadline = Environment.TickCount64 + timeoutMs;
        lock (_lock)
        {
            while (!_disposed)
            {
                // _busy or _restart mean a seek or read is in flight whose result may still change
                // the ring.
                if (!_busy && !_restart && (_state == PlayerState.Stopped ||
                    _sourceEnded || _ringCount >= _lookAhead)) return true;
                long remaining = deadline - Environment.TickCount64;
                if (remaining <= 0) return false;
                // Capped at 50 ms so the deadline and _disposed are rechecked even without a
                // pulse.
                Monitor.Wait(_lock, (int)Math.Min(remaining, 50));
            }
            return false;
        }
    }

    public int BufferedFrames { get { lock (_lock) return _ringCount; } }

    // ---------------------------------------------------------------- core

    /// <summary>Presented frame number: the clock, clamped onto decodable range.</summary>
    private long ClampedFrameLocked() => Math.Min(_pc.FrameAt(_clock.Ticks), _frameCount - 1);

    /// <summary>
    /// _gen makes the decode thread drop any in-flight read; _epoch makes Update stop firing
    /// old-timeline events.
    /// </summary>
    private void RepositionLocked(int frame, long now, bool running)
    {
        _pc.Reset(now, frame, running);
        ClearBufferLocked();
        _restart = true;
        _restartFrame = frame;
        _gen++;
        _epoch++;
        _sourceEnded = false;
        _atEnd = false;
        _endPending = false;
        // E.g. a seek to 100 sets 99, so the next Update fires 100.
        _reported = frame - 1;   // re-seek re-fires the frame-done event
        // not waking the decode thread here: callers pulse after their own
        // state change.
    }

    private void ClearBufferLocked()
    {
        while (_ringCount > 0)
        {
            // The _ringCount entries from _ringHead onward are always non-null.
            _ring[_ringHead]!.Dispose();
            _ring[_ringHead] = null;
            _ringHead = (_ringHead + 1) % _lookAhead;
            _ringCount--;
        }
        // With the ring empty, the head position no longer matters.
        _ringHead = 0;
        // This drops only the player's reference; frames callers retained stay valid.
        _current?.Dispose();
        _current = null;
        // -1 also blocks AdvanceLocked's auto-restart until a new frame is decoded.
        _lastDecoded = -1;
    }

    /// <summary>
    /// Called on every access: present the frame the clock says is on screen.
    /// Frames passed over in one advance are disposed unseen and counted as
    /// skipped.
    /// </summary>
    private void AdvanceLocked()
    {
        if (_state == PlayerState.Stopped) return;
        long target = ClampedFrameLocked();
        bool presented = false;
        // Frames sit in the ring in rising number order, so popping every frame <= target leaves
        // the newest as current.
        while (_ringCount > 0 && _ring[_ringHead]!.Number <= target)
        {
            VideoFrame f = _ring[_ringHead]!;
            _ring[_ringHead] = null;
            _ringHead = (_ringHead + 1) % _lookAhead;
            _ringCount--;
            if (_current is not null)
            {
                _current.Dispose();
                // The first pop replaces a frame that was shown; later pops count. E.g. current
                // 10, target 13, ring 11,12,13: 11 and 12 count as skipped.
                if (presented) SkippedFrames++;  // intermediate we never got to show
            }
            _current = f;
            presented = true;
        }
        // The decoder may be waiting on a full ring.
        if (presented) Monitor.PulseAll(_lock); // ring space freed → wake decoder
        // Behind the clock with nothing buffered: count it, and restart the
        // stream at the clock when the gap is too large to decode through.
        // Never cancel a restart that is still in flight.
        if (_current is null || _current.Number < target)
        {
            // Counted once per access, not once per missing frame.
            if (_ringCount == 0 && !_sourceEnded) LateFrames++;
            if (_ringCount == 0 && !_sourceEnded && !_restart && !NotWorthRestart(target))
            {
                _restart = true;
                _restartFrame = (int)target;
                _gen++;
                // Allows one restart per gap: NotWorthRestart stays true until a frame is decoded
                // at the new position.
                _lastDecoded = -1;   // only this one restart until a frame is decoded again
                Monitor.PulseAll(_lock);
            }
        }
    }

    // A restart pays only when the clock has run well past the last decoded
    // frame; a short gap is cheaper to decode through. No decoded frame (-1)
    // means a restart or clear is already in progress.
    private bool NotWorthRestart(long target) =>
        target - _lastDecoded <= 2 * _lookAhead || _lastDecoded < 0;

    // ---- decode thread: the only reader of _src, and the only fill writer ----

    private void DecodeLoop()
    {
        try
        {
            // The lock is held throughout except while inside the source calls, which run
            // unlocked.
            lock (_lock)
            {
                while (!_disposed)
                {
                    if (_restart)
                    {
                        // Cleared before unlocking, so a restart requested during the seek sets it
                        // again and is seen next pass.
                        _restart = false;
                        int frame = _restartFrame;
                        int gen = _gen;
                        _busy = true;
                        Monitor.Exit(_lock);
                        try { _src.SeekSequential(frame); }
                        finally { Monitor.Enter(_lock); _busy = false; }
                        if (_gen != gen) { Monitor.PulseAll(_lock); continue; } // re-seek raced ahead
                        // After a seek the source may have frames again.
                        _sourceEnded = false;
                        Monitor.PulseAll(_lock);
                    }
                    else if (_state != PlayerState.Stopped && !_sourceEnded && _ringCount < _lookAhead)
                    {
                        int gen = _gen;
                        _busy = true;
                        Monitor.Exit(_lock);
                        VideoFrame? f;
                        bool ok;
                        try { ok = _src.ReadNext(out f); }
                        finally { Monitor.Enter(_lock); _busy = false; }
                        if (_gen != gen || _restart || _disposed || _state == PlayerState.Stopped)
                        {
                            // f is null when ReadNext returned false.
                            f?.Dispose();   // straddled a seek/stop: can't be coherent - discard
                            Monitor.PulseAll(_lock);
                            continue;
                        }
                        // Reading stops until a restart clears _sourceEnded.
                        if (!ok) _sourceEnded = true;
                        else { _ring[(_ringHead + _ringCount) % _lookAhead] = f!; _ringCount++; _lastDecoded = f!.Number; }
                        Monitor.PulseAll(_lock);
                    }
                    else
                    {
                        Monitor.PulseAll(_lock);   // wake anyone parked on WaitForBuffer
                        // No timeout: only a pulse from a control call or a freed slot wakes this.
                        Monitor.Wait(_lock);
                    }
                }
            }
        }
        catch (Exception e)
        {
            // A decoder exception must not kill the process. Degrade
            // gracefully: park (no more decode), record the cause for the UI.
            lock (_lock) { DecoderError = e; _sourceEnded = true; Monitor.PulseAll(_lock); }
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            // Set and pulse under the lock so the decode loop sees it and exits.
            _disposed = true;
            Monitor.PulseAll(_lock);
        }
        // The join happens outside the lock because the decode thread must take the lock to
        // finish.
        if (Thread.CurrentThread != _thread) _thread.Join();  // never join the decode thread from itself
        // Cleared only after the thread has exited, so nothing writes the ring concurrently.
        lock (_lock) ClearBufferLocked();
        if (_ownsSource) _src.Dispose();
    }
}
