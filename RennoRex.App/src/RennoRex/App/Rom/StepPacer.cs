using System;
using System.Collections.Generic;
using RennoRex.Boards.Lair;
using RennoRex.Video;

namespace RennoRex.App.Rom;

/// <summary>
/// Drives the host tick so each seek step from the calibration ends on its measured number
/// of displayed pictures. A step is identified from the player's resident seek records once
/// a search has finished. Every end is logged for checking against the calibration, and a
/// search that no calibrated record answers is reported with the frame the player played.
/// </summary>
public sealed class StepPacer
{
    /// <summary>Resident seek records: head byte, timeout, frame LE16 at 3, picture counter LE16 at 14.</summary>
    public const int RecordBase = 0xA0E0, RecordSize = 16, MaxEntries = 15;
    const int FrameOffset = 3;      // frame LE16
    const int CounterOffset = 14;   // picture counter

    readonly LairFamilyBoard _board;
    readonly FrameMap _map;
    readonly double _fps;
    readonly double _baseHz;
    readonly double _skip;         // frames advanced per tick in the step region

    /// <summary>
    /// Sized MaxEntries + 1 because slot loops include MaxEntries.
    /// </summary>
    readonly int[] _prevCounter = new int[MaxEntries + 1], _prevFrame = new int[MaxEntries + 1];
    StepCalibEntry _cur;
    int _curN = -1;
    int _hdr;
    int _prefer = -1;
    int _lastCounter, _endFile;
    double _lastClockAt;
    long _searchesSeen;
    double _identifyUntil;
    int _lastClock = int.MinValue, _lastShown = -1;
    double _prepUntil;
    int _prepHold = int.MaxValue;
    double _lastScale = 1, _identifiedAt = double.NegativeInfinity, _nowSeen;

    /// <summary>
    /// The frame the previous player search asked for; -1 once the picture has been
    /// identified or the search has been reported.
    /// </summary>
    int _expectFrame = -1;

    /// <summary>At or after this frame a landed search is a resume point the calibration was meant to cover.</summary>
    const int FirstSceneFrame = 1000;

    public int Hold { get; private set; } = int.MaxValue;
    public bool Apply { get; set; } = true;
    /// <summary>Drive speed as a fraction of base; tick-clock timing arithmetic still uses _baseHz.</summary>
    public double Scale { get; private set; } = 1;
    // pending defers a step-end until the next step's record loads, so the log keeps per-step
    // records; settled at the first search or after PendingSeconds of clock time.
    StepEnd? _pending; double _pendingAt;
    const double PendingSeconds = 0.2;
    public const double MaxScale = 2.0, MinScale = 0.5;
    /// <summary>End this far early so a kept rate under the measured one is still caught up with.</summary>
    public const double AimEarly = 1.4;

    public List<StepEnd> Ended { get; } = new();
    public List<int> UnknownFrames { get; } = new();

    public StepPacer(LairFamilyBoard board, FrameMap map, double pictureRate, double baseTickHz, double tickSkip)
    {
        _board = board; _map = map; _fps = pictureRate; _baseHz = baseTickHz; _skip = tickSkip;
        // The current count is the baseline, so searches made before construction are never
        // treated as new.
        _searchesSeen = board.Player.SearchCount;
    }

    public StepCalibration Calibration { get; set; }
    public StepCalibEntry Current => _cur;
    public event Action<StepCalibEntry, int> StepStarted;
    public event Action<StepEnd> StepEnded;
    public long Unknown { get; private set; }
    public event Action<int, int> StepUnknown;   // (frame the player played, port counter) at the unknown step-end
    public long Serial { get; private set; }
    public int Counter => _lastCounter;

    /// <param name="shownPicture">the displayer's last accepted output picture; -1 when the frame happened on no accepted picture.</param>
    public void Update(double now, int clockPicture, int shownPicture)
    {
        UpdateCore(now, clockPicture, shownPicture);
        if (Calibration == null || _board.Player.IsSearching)
        {
            Hold = int.MaxValue;
            _prepHold = int.MaxValue;
        }
        else if (_cur != null)
        {
            // During the prep window, the pending step's hold applies. Prior-sourced entries never
            // hold.
            Hold = now < _prepUntil ? _prepHold : _cur.Source == EndSource.Prior ? int.MaxValue : _endFile - 1;
        }
        else if (_pending != null)
        {
            Hold = _pending.Value.Entry.Source == EndSource.Prior ? int.MaxValue : _pending.Value.EndFile - 1;
        }
        else Hold = int.MaxValue;
    }

    void UpdateCore(double now, int clockPicture, int shownPicture)
    {
        _nowSeen = now;
        if (shownPicture >= 0) _lastShown = shownPicture;   // searches may not carry a picture
        // This is when the clock picture last changed; SetScale interpolates from it.
        if (clockPicture != _lastClock) { _lastClock = clockPicture; _lastClockAt = now; }
        var cal = Calibration;
        if (cal == null) { Scale = 1; return; }

        // A pending end is settled at the next search or after PendingSeconds, whichever comes
        // first.
        if (_pending != null && (_board.Player.IsSearching || now - _pendingAt > PendingSeconds))
        {
            var e = _pending.Value; _pending = null;
            // BySearch records whether a search was running when the deferred end settled.
            Finish(new(e.Entry, e.EndFile, e.ShownFile, _board.Player.IsSearching, e.Counter, e.Scale));
        }
        if (_board.Player.IsSearching)
        {
            if (_cur != null)
            {
                // A step identified less than 0.2 s ago is dropped unlogged rather than ended.
                if (now - _identifiedAt < 0.2) _cur = null;     // identified on a stale record, never on a picture
                else End(bySearch: true);
            }
            Scale = 1; return;
        }

        var ram = _board.Ram;
        int changed = ScanLoaded(ram, cal);

        if (_cur != null)
        {
            bool same = SameRecord(ram, _cur, _hdr, out int counter);
            bool replaced = changed >= 0 && changed != _curN;
            // A counter that jumps by more than 3 ticks means the record was reloaded, even if its
            // fields still match.
            if (!same || counter > _lastCounter + 3 || replaced)
            {
                // Within 0.2 s of identification, the step is dropped without logging; otherwise
                // its end waits for the successor.
                if (now - _identifiedAt < 0.2) _cur = null; else Defer(now);
                _identifyUntil = now + 0.25; _prefer = changed;
            }
            else { _lastCounter = counter; SetScale(now, clockPicture, counter); return; }
        }

        long searches = _board.Player.SearchCount;
        // Counting only new searches opens a 0.5 s identify window. The target is taken only when
        // no step end is pending.
        if (searches != _searchesSeen) { _searchesSeen = searches; _identifyUntil = now + 0.5; if (_pending == null) _expectFrame = _board.Player.TargetFrame; }
        if (now <= _identifyUntil && Identify(ram, cal, _prefer)) { _prefer = -1; Scale = 1; SetScale(now, clockPicture, _lastCounter); return; }
        Scale = 1;
        // A search that no calibrated record answered within the identify window is reported,
        // and the run goes unscaled until a calibrated record is identified.
        if (_cur == null && _expectFrame >= FirstSceneFrame && now > _identifyUntil) ReportUnknown(ram);
    }

    /// <summary>Consumes the last search either way, so a step without a stored record is reported once.</summary>
    void ReportUnknown(ReadOnlySpan<byte> ram)
    {
        int frame = _expectFrame;
        _expectFrame = -1;
        for (int i = 0; i <= MaxEntries; i++)
        {
            // The loop is inclusive, so it covers 16 slots. It stops where a slot would run past
            // the end of ram.
            int hdr = 0xE0 + i * RecordSize;
            if (hdr + CounterOffset + 1 >= ram.Length) break;
            // Shift binds tighter than |, so this reads ram[lo] | (ram[hi] << 8).
            if ((ram[hdr + FrameOffset] | ram[hdr + FrameOffset + 1] << 8) != frame) continue;
            Unknown++; UnknownFrames.Add(frame);
            StepUnknown?.Invoke(frame, ram[hdr + CounterOffset] | ram[hdr + CounterOffset + 1] << 8);
            return;
        }
    }

    bool SameRecord(ReadOnlySpan<byte> ram, StepCalibEntry e, int hdr, out int counter)
    {
        counter = 0;
        if (hdr + CounterOffset + 1 >= ram.Length) return false;
        if (ram[hdr] != e.Head0 || ram[hdr + 1] != e.Timeout) return false;
        if ((ram[hdr + FrameOffset] | ram[hdr + FrameOffset + 1] << 8) != e.Frame) return false;
        counter = ram[hdr + CounterOffset] | ram[hdr + CounterOffset + 1] << 8;
        return true;
    }

    int ScanLoaded(ReadOnlySpan<byte> ram, StepCalibration cal)
    {
        int changed = -1;
        for (int i = 0; i <= MaxEntries; i++)
        {
            int hdr = 0xE0 + i * RecordSize;
            if (hdr + CounterOffset + 1 >= ram.Length) break;
            int frame = ram[hdr + FrameOffset] | ram[hdr + FrameOffset + 1] << 8;
            int counter = ram[hdr + CounterOffset] | ram[hdr + CounterOffset + 1] << 8;
            // Only the first changed slot is taken, but every slot's previous values are still
            // refreshed below.
            if (frame != 0 && (counter > _prevCounter[i] + 3 || (frame != _prevFrame[i] && _prevFrame[i] != 0)) && changed < 0)
            {
                var e = cal.Find(frame, i, ram[hdr], ram[hdr + 1], counter);
                // Only on the last few measured ticks: the previous frame's record can still
                // be the one resident, its counter already near the end.
                if (e != null && counter >= e.Length - 12) changed = i;
            }
            _prevCounter[i] = counter; _prevFrame[i] = frame;
        }
        return changed;
    }

    bool Identify(ReadOnlySpan<byte> ram, StepCalibration cal, int prefer = -1)
    {
        // With a preferred slot, the loop runs one extra pass: the preferred slot first, then
        // every other slot once.
        for (int k = 0; k <= MaxEntries + (prefer >= 0 ? 1 : 0); k++)
        {
            int i = prefer >= 0 ? (k == 0 ? prefer : k - 1) : k;
            if (prefer >= 0 && k > 0 && i == prefer) continue;
            int hdr = 0xE0 + i * RecordSize;
            if (hdr + CounterOffset + 1 >= ram.Length) break;
            int frame = ram[hdr + FrameOffset] | ram[hdr + FrameOffset + 1] << 8;
            if (frame == 0) continue;
            // While a search's target is expected and no step-end is pending, only a record
            // holding that frame can stand for the step.
            if (_expectFrame >= 0 && _pending == null && frame != _expectFrame) continue;
            int counter = ram[hdr + CounterOffset] | ram[hdr + CounterOffset + 1] << 8;
            var e = cal.Find(frame, i, ram[hdr], ram[hdr + 1], counter);
            // A resident record settles only when its measured end is not far off.
            if (e == null || counter < e.Length - 12) continue;
            _cur = e; _hdr = hdr;
            _curN = i;
            _lastCounter = counter;
            // The end is the file index of the record's frame plus the measured picture count.
            _endFile = _map.ToFile(e.Frame) + e.Pictures;
            _identifiedAt = _nowSeen;
            _expectFrame = -1;
            // Hold at the pending step's end for a moment when this record's frame is more
            // than four pictures off it, in either direction.
            _prepHold = int.MaxValue;
            if (_pending != null && _pending.Value.Entry.Source != EndSource.Prior
                && Math.Abs(_map.ToFile(e.Frame) - _pending.Value.EndFile) > 4)
            {
                _prepHold = _pending.Value.EndFile - 1;
                _prepUntil = _nowSeen + 0.3;
            }
            Serial++; StepStarted?.Invoke(e, _endFile);
            return true;
        }
        return false;
    }

    void SetScale(double now, int clockPicture, int counter)
    {
        if (!Apply) { Scale = 1; return; }
        // Adds the fraction of the current clock picture already elapsed, capped below 1 so it
        // never counts the next picture as played.
        double played = clockPicture + Math.Clamp((now - _lastClockAt) * _fps, 0, 0.999);
        // AimEarly lets the step end 1.4 pictures before the measured end.
        double left = _endFile - AimEarly - played;
        // A zero counter would give a zero rate, so the run stays unscaled.
        if (counter <= 0) { Scale = 1; return; }
        double hz;
        // Ticks needed over the time left. For example, counter 20 with _skip 1.5 over 12 pictures
        // at 30 fps is 30 ticks in 0.4 s, so 75 Hz, and with a 50 Hz base the scale is 1.5. Within
        // a quarter picture of the aim, it drives at full speed.
        if (left <= 0.25) hz = _baseHz * MaxScale; else hz = counter * _skip / (left / _fps);
        Scale = Math.Clamp(hz / _baseHz, MinScale, MaxScale);
        _lastScale = Scale;
    }

    void End(bool bySearch)
    {
        if (_cur == null) return;
        Finish(new StepEnd(_cur, _endFile, _lastShown, bySearch, _lastCounter, _lastScale));
        _cur = null;
    }

    /// <summary>
    /// The step ended but its successor has not loaded yet. Tolerates a 200 ms pause so a
    /// slow record load still logs every step with its own end.
    /// </summary>
    void Defer(double now)
    {
        if (_cur == null) return;
        // The earlier pending end is logged first, so no step end is lost.
        if (_pending != null) Finish(_pending.Value);           // the previous step-end is still pending
        _pending = new StepEnd(_cur, _endFile, _lastShown, false, _lastCounter, _lastScale);
        _pendingAt = now;
        _cur = null;
    }

    void Finish(StepEnd end)
    {
        Ended.Add(end);
        StepEnded?.Invoke(end);
    }

    /// <summary>Ends within a picture of what the calibration measured; search-driven ends only when asked.</summary>
    public (int Within, int Total) Within(int tolerance, bool searchEndsOnly = false)
    {
        int within = 0, total = 0;
        foreach (var e in Ended)
        {
            if (searchEndsOnly && !e.BySearch) continue;
            total++;
            // An end counts only if its error is within the tolerance in either direction.
            if (Math.Abs(e.Error) <= tolerance) within++;
        }
        return (within, total);
    }
}
