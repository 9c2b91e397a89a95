using System;
using System.Collections.Generic;

namespace RennoRex.Machine.Scheduling;

/// <summary>
/// Time-interleaved scheduler. Every CPU runs until it reaches a shared picosecond deadline,
/// after which all due device callbacks fire in time order and execution resumes.
///
/// <list type="bullet">
/// <item><description>Device callbacks run at their own time, not once per frame, so they land
/// between CPU instructions at the right moment.</description></item>
/// <item><description>An event scheduled while a CPU is running cuts that CPU's slice short so
/// it fires on time.</description></item>
/// <item><description>Events can be scheduled from inside event callbacks, and
/// <see cref="MachineScheduler.StepCpu"/> single-steps one CPU within the time model.</description></item>
/// </list>
/// </summary>
public sealed class MachineScheduler : IMachine
{
    private readonly List<MachineCpu> _cpus = new();
    private readonly List<IDevice> _devices = new();
    private TimedEvent[] _heap = new TimedEvent[16];
    private int _heapCount;
    private long _sequence;
    private long _nowPs;
    private MachineCpu? _running;
    /// <summary>
    /// Deadline of the slice in progress. It is long.MaxValue when no slice is active, so Insert
    /// shortens nothing then.
    /// </summary>
    private long _sliceEndPs = long.MaxValue;
    private long _frameRateNum = 60, _frameRateDen = 1;

    public MachineScheduler(string name) => Name = name;

    public string Name { get; }
    public IReadOnlyList<MachineCpu> Cpus => _cpus;
    public IReadOnlyList<IDevice> Devices => _devices;
    public long NowPs => _nowPs;
    /// <summary>
    /// While a CPU runs, the current time is that CPU's own clock. An event scheduled from code
    /// called during its step is therefore relative to that instruction, not to the slice start.
    /// </summary>
    public long CurrentTimePs => _running?.TimePs ?? _nowPs;
    public long FrameCount { get; private set; }
    /// <summary>
    /// Coarse slice length in picoseconds; 0 means run straight to the next event or frame
    /// boundary. Tighten it for cross-CPU sequences that poll each other and would
    /// otherwise starve.
    /// </summary>
    public long QuantumPs { get; set; }

    public void SetFrameRate(long numerator, long denominator)
    {
        if (numerator <= 0 || denominator <= 0) throw new ArgumentOutOfRangeException(nameof(numerator));
        _frameRateNum = numerator; _frameRateDen = denominator;
    }
    public double FrameRate => _frameRateNum / (double)_frameRateDen;

    /// <summary>Add a CPU that runs at the given clock. Returns the scheduler's handle to it.</summary>
    public MachineCpu AddCpu(string name, ICpuCore core, long clockHz)
    {
        if (clockHz <= 0) throw new ArgumentOutOfRangeException(nameof(clockHz));
        var cpu = new MachineCpu(this, name, core ?? throw new ArgumentNullException(nameof(core)), clockHz);
        _cpus.Add(cpu);
        return cpu;
    }

    public T AddDevice<T>(T device) where T : IDevice
    {
        _devices.Add(device);
        device.Attach(this);
        return device;
    }

    /// <summary>Reset all CPUs and all devices and drop every scheduled event; devices re-arm
    /// their own events in their reset. Cycle and frame counters return to zero.</summary>
    public void Reset()
    {
        // HeapIndex is reset so that dropped events report IsScheduled false and can be re-armed.
        for (int i = 0; i < _heapCount; i++) { _heap[i].HeapIndex = -1; _heap[i] = null!; }
        _heapCount = 0;
        _nowPs = 0; FrameCount = 0;
        _sliceEndPs = long.MaxValue; _running = null;
        // Devices are reset after the heap is cleared, because their Reset re-arms events that
        // must not be dropped.
        foreach (MachineCpu cpu in _cpus) cpu.ResetState();
        foreach (IDevice dev in _devices) dev.Reset();
    }

    /// <summary>
    /// Run exactly one display frame (driven by the frame-rate numerator/denominator), using the
    /// exact frame boundary so a fractional frame period doesn't drift over thousands of frames.
    /// </summary>
    public void RunFrame()
    {
        // Computed from the frame rate and an absolute frame count (not by accumulating a
        // rounded period), so rounding never compounds.
        FrameCount++;
        // Frame n ends at n * den / num seconds. At 60/1, frame 1 ends at 16,666,666,666 ps and
        // frame 3 at exactly 50,000,000,000 ps.
        RunUntil(MachineTime.NthPeriodPs(FrameCount, _frameRateDen, _frameRateNum));
    }

    /// <summary>Run <paramref name="ps"/> picoseconds of device time.</summary>
    public void RunFor(long ps) => RunUntil(_nowPs + ps);

    /// <summary>
    /// Run until the device clock reaches <paramref name="targetPs"/>. Events at or before the
    /// deadline fire in time order.
    /// </summary>
    public void RunUntil(long targetPs)
    {
        do
        {
            long sliceEnd = targetPs;
            if (_heapCount > 0 && _heap[0].TimePs < sliceEnd) sliceEnd = _heap[0].TimePs;
            if (QuantumPs > 0 && _nowPs + QuantumPs < sliceEnd) sliceEnd = _nowPs + QuantumPs;
            // Keeps time monotonic when the target or an event lies in the past. The CPUs then run
            // nothing new and the due events fire.
            if (sliceEnd < _nowPs) sliceEnd = _nowPs;  // overdue target
            _sliceEndPs = sliceEnd;

            foreach (MachineCpu cpu in _cpus)
            {
                // Reads _sliceEndPs rather than the local, because an event armed by an earlier
                // CPU in this pass may already have shortened it. Later CPUs then stop at the same
                // point.
                cpu.SetTarget(MachineTime.PsToCycles(_sliceEndPs, cpu.ClockHz));
                _running = cpu;
                cpu.Run();
            }
            _running = null;

            // Every CPU has now reached _sliceEndPs, so events due by then may fire. Callbacks can
            // schedule more, and the loop also drains those if they are already due.
            _nowPs = _sliceEndPs;
            _sliceEndPs = long.MaxValue;
            while (_heapCount > 0 && _heap[0].TimePs <= _nowPs)
                Fire(PopMin());
        // Keep going while the target isn't reached or events are still due at or before it.
        } while (_nowPs < targetPs || (_heapCount > 0 && _heap[0].TimePs <= targetPs));
    }

    /// <summary>
    /// Run the whole machine until <paramref name="cpu"/>'s clock has advanced by
    /// <paramref name="cycles"/>. Prefer <see cref="MachineCpu.StealCycles"/> to charge cycles
    /// without executing anything.
    /// </summary>
    public void RunCycles(MachineCpu cpu, long cycles) =>
        RunUntil(MachineTime.CyclesToPs(cpu.Cycles + cycles, cpu.ClockHz));

    /// <summary>
    /// Bring the scheduler's clock up to <paramref name="cpu"/>'s time, fire any events due by
    /// then, then run one instruction of that CPU and return the cycles it took.
    /// </summary>
    public int StepCpu(MachineCpu cpu)
    {
        long targetPs = cpu.TimePs;
        while (targetPs > _nowPs) _nowPs = targetPs;
        while (_heapCount > 0 && _heap[0].TimePs <= _nowPs) Fire(PopMin());
        long before = cpu.Cycles;
        _running = cpu;
        _sliceEndPs = long.MaxValue;   // allow the core to advance its own clock
        cpu.RunOne();
        _running = null;
        // RunOne ignores the target, so an event armed during the step does not limit it. The
        // result is the cycles charged, which is at least 1.
        return (int)(cpu.Cycles - before);
    }

    // -- event heap ------------------------------------------------------------------------

    public void Schedule(TimedEvent e, long delayPs)
    {
        e.Periodic = false;
        // Negative delays are clamped to zero, so an event is never placed before the current
        // time.
        Insert(e, CurrentTimePs + Math.Max(0L, delayPs));
    }

    public void ScheduleCycles(TimedEvent e, MachineCpu cpu, long cycles) =>
        Schedule(e, MachineTime.CyclesToPs(cycles, cpu.ClockHz));

    public void SchedulePeriodic(TimedEvent e, long periodNum, long periodDen, long firstDelayPs = 0)
    {
        if (periodNum <= 0 || periodDen <= 0) throw new ArgumentOutOfRangeException(nameof(periodNum));
        // Count restarts at 0, so rescheduling a periodic event restarts its phase from the new
        // StartPs.
        e.Periodic = true; e.PeriodNum = periodNum; e.PeriodDen = periodDen; e.Count = 0;
        e.StartPs = CurrentTimePs + Math.Max(0L, firstDelayPs);
        Insert(e, e.StartPs);
    }

    /// <summary>
    /// The period is periodCycles / clockHz seconds. For example, 50,000 cycles at 3 MHz is 1/60 s,
    /// and each boundary is computed exactly from its count.
    /// </summary>
    public void SchedulePeriodicCycles(TimedEvent e, MachineCpu cpu, long periodCycles, long firstDelayCycles = 0) =>
        SchedulePeriodic(e, periodCycles, cpu.ClockHz,
            MachineTime.CyclesToPs(firstDelayCycles, cpu.ClockHz));

    public void Cancel(TimedEvent e)
    {
        e.Periodic = false;
        // Clearing Periodic first also stops Fire from re-arming an event cancelled inside its own
        // callback.
        if (e.HeapIndex >= 0) RemoveAt(e.HeapIndex);
    }

    private void Insert(TimedEvent e, long timePs)
    {
        // Rescheduling a pending event moves it, so an event is never in the heap twice.
        if (e.HeapIndex >= 0) RemoveAt(e.HeapIndex);
        e.TimePs = timePs;
        // Sequence breaks ties in Before, so events due at the same time fire in the order they
        // were scheduled.
        e.Sequence = _sequence++;
        if (_heapCount == _heap.Length) System.Array.Resize(ref _heap, _heap.Length * 2);
        e.HeapIndex = _heapCount;
        _heap[_heapCount++] = e;
        SiftUp(e.HeapIndex);
        // An event armed inside a CPU slice has to cut the active slice short, or it would
        // fire late -- at the next slice boundary, not at "now".
        if (_running != null && timePs < _sliceEndPs)
        {
            _sliceEndPs = timePs;
            // PsToCycles rounds up, so the CPU stops at the first instruction boundary at or after
            // the event time.
            _running.LimitTarget(MachineTime.PsToCycles(timePs, _running.ClockHz));
        }
    }

    private void Fire(TimedEvent e)
    {
        e.Callback();
        // Re-arms only if the callback did not reschedule or cancel the event. The next time comes
        // from StartPs and the count, so rounding never accumulates across periods.
        if (e.Periodic && e.HeapIndex < 0)
        {
            e.Count++;
            Insert(e, e.StartPs + MachineTime.NthPeriodPs(e.Count, e.PeriodNum, e.PeriodDen));
        }
    }

    private static bool Before(TimedEvent a, TimedEvent b) =>
        a.TimePs < b.TimePs || (a.TimePs == b.TimePs && a.Sequence < b.Sequence);

    private TimedEvent PopMin()
    {
        TimedEvent top = _heap[0];
        RemoveAt(0);
        return top;
    }

    private void RemoveAt(int i)
    {
        _heap[i].HeapIndex = -1;
        int last = --_heapCount;
        if (i == last) { _heap[last] = null!; return; }
        TimedEvent moved = _heap[last];
        _heap[last] = null!;
        _heap[i] = moved;
        moved.HeapIndex = i;
        SiftDown(i);
        // The element moved in from the end may belong above or below slot i. One of the two sifts
        // does nothing.
        SiftUp(moved.HeapIndex);
    }

    private void SiftUp(int i)
    {
        TimedEvent e = _heap[i];
        while (i > 0)
        {
            int parent = (i - 1) >> 1;
            TimedEvent p = _heap[parent];
            if (!Before(e, p)) break;
            _heap[i] = p;
            _heap[i].HeapIndex = i;
            i = parent;
        }
        _heap[i] = e;
        e.HeapIndex = i;
    }

    private void SiftDown(int i)
    {
        TimedEvent e = _heap[i];
        while (true)
        {
            int left = 2 * i + 1;
            if (left >= _heapCount) break;
            int child = left;
            if (left + 1 < _heapCount && Before(_heap[left + 1], _heap[left])) child = left + 1;
            if (!Before(_heap[child], e)) break;
            _heap[i] = _heap[child];
            _heap[i].HeapIndex = i;
            i = child;
        }
        _heap[i] = e;
        e.HeapIndex = i;
    }
}
