using System;

namespace RennoRex.Machine.Scheduling;

/// <summary>A callback the scheduler has been asked to fire at a specific device time.</summary>
public sealed class TimedEvent
{
    internal long Sequence;
    internal bool Periodic;
    /// <summary>
    /// Periodic bookkeeping: boundary n is StartPs + NthPeriodPs(n, PeriodNum, PeriodDen).
    /// </summary>
    internal long StartPs, Count, PeriodNum, PeriodDen;
    // -1 = not in the heap. Kept on the event so heap moves and removals need no extra
    // bookkeeping.
    internal int HeapIndex = -1;

    public TimedEvent(string name, Action callback)
    {
        Name = name;
        Callback = callback ?? throw new ArgumentNullException(nameof(callback));
    }

    public string Name { get; }
    public Action Callback { get; set; }
    /// <summary>Device time the event is scheduled for (picoseconds), or the last one if cancelled.</summary>
    public long TimePs { get; internal set; }
    public bool IsScheduled => HeapIndex >= 0;
}

/// <summary>VBlank modelled as a periodic device: it starts at each exact period boundary
/// (the same numerator/denominator math the scheduler uses for frame timing), optionally
/// asserts an interrupt, stays in blank for the given blank length, then ends. With no blank
/// length the start and end happen in the same callback.</summary>
public sealed class VBlankDevice : IDevice
{
    private readonly long _periodNum, _periodDen, _blankLengthPs;
    private readonly TimedEvent _start, _end;
    private MachineScheduler? _machine;

    public VBlankDevice(string name, long periodNum, long periodDen, long blankLengthPs = 0)
    {
        Name = name;
        _periodNum = periodNum; _periodDen = periodDen; _blankLengthPs = blankLengthPs;
        _start = new TimedEvent(name + ".start", OnStart);
        _end = new TimedEvent(name + ".end", OnEnd);
    }
    public string Name { get; }
    public InterruptLine? Interrupt { get; set; }
    public Action? VBlankStarted { get; set; }
    public Action? VBlankEnded { get; set; }
    public bool InVBlank { get; private set; }
    public long Count { get; private set; }

    public void Attach(MachineScheduler machine) => _machine = machine;

    public void Reset()
    {
        // Attach must have been called first. StartPs is set to now plus one period, so the k-th
        // VBlank starts k periods after reset.
        InVBlank = false; Count = 0;
        // First VBlank lands at the end of the first period.
        _machine!.SchedulePeriodic(_start, _periodNum, _periodDen,
            MachineTime.NthPeriodPs(1, _periodNum, _periodDen));
    }

    private void OnStart()
    {
        InVBlank = true; Count++;
        // The interrupt is only asserted here and this device never clears it. An Edge source is
        // cleared by the acknowledge; a Level source stays asserted until something calls Clear.
        Interrupt?.Assert();
        VBlankStarted?.Invoke();
        if (_blankLengthPs > 0)
            _machine!.Schedule(_end, _blankLengthPs);
        else
            OnEnd();    // no modelled blank -- start and end in one callback
    }
    private void OnEnd()
    {
        InVBlank = false;
        VBlankEnded?.Invoke();
    }
}
