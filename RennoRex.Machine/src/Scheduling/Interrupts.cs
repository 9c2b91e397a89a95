using System;
using System.Collections.Generic;

namespace RennoRex.Machine.Scheduling;

/// <summary>How a <see cref="InterruptLine"/> source behaves on assert/clear.
/// <see cref="Level"/> matches a typical pin that stays at its asserted level until the device
/// drops it. <see cref="Edge"/> models a pulsed interrupt: asserting raises the pin, the next
/// acknowledge clears it and signals completion, so reasserting after that point is what
/// triggers the next interrupt.</summary>
public enum InterruptMode { Level, Edge }

/// <summary>One interrupt source, multiplexed with others onto a CPU line.</summary>
public sealed class InterruptLine
{
    private readonly MachineCpu _cpu;

    internal InterruptLine(MachineCpu cpu, string name, CpuLine line, InterruptMode mode)
    {
        _cpu = cpu;
        Name = name;
        Line = line;
        Mode = mode;
    }

    public string Name { get; }
    public CpuLine Line { get; }
    public InterruptMode Mode { get; }
    /// <summary>True while this particular source is asserted (not the combined line).</summary>
    public bool IsAsserted { get; internal set; }

    /// <summary>
    /// Returns the byte this source puts on the data bus for an acknowledge on its <see
    /// cref="Line"/>. Null leaves that acknowledge to the CPU adapter's fallback.
    /// </summary>
    public Func<byte>? Vector { get; set; }

    /// <summary>Called with this source after the CPU actually acknowledges the combined line
    /// while this source is asserted. For an <see cref="InterruptMode.Edge"/> source that's a
    /// completion signal.</summary>
    public Action? Acknowledged { get; set; }

    public void Assert() => _cpu.AssertSource(this);
    public void Clear() => _cpu.ClearSource(this);
    public void Set(bool asserted) { if (asserted) Assert(); else Clear(); }
}

/// <summary>
/// Adapts a single <see cref="ICpuCore"/> to the scheduler and multiplexes an arbitrary number of
/// <see cref="InterruptLine"/> sources onto its three hardware lines. A level-held device and a
/// pulsed device therefore can't starve or lose each other, regardless of arrival order.
/// </summary>
public sealed class MachineCpu
{
    /// <summary>
    /// _sources and _assertedCount are indexed by (int)CpuLine, so every line value used must be
    /// below 3.
    /// </summary>
    private const int LineCount = 3;
    private readonly MachineScheduler _machine;
    private long _targetCycles;
    private readonly List<InterruptLine>[] _sources = new List<InterruptLine>[LineCount] { new(), new(), new() };
    /// <summary>
    /// Per line, the number of sources with IsAsserted set. The core's pin changes only when this
    /// moves between 0 and 1.
    /// </summary>
    private readonly int[] _assertedCount = new int[LineCount];

    /// <summary>
    /// When false the core is not stepped at all; its cycle count simply advances to the
    /// scheduler's target.
    /// </summary>
    public bool Enabled { get; set; } = true;

    internal MachineCpu(MachineScheduler machine, string name, ICpuCore core, long clockHz)
    {
        _machine = machine;
        Name = name;
        Core = core;
        ClockHz = clockHz;
        core.VectorSource = ResolveVector;
    }

    public string Name { get; }
    public ICpuCore Core { get; }
    public long ClockHz { get; }

    /// <summary>Cumulative cycles this CPU has executed. Never reset except by <see cref="MachineScheduler.Reset"/>.</summary>
    public long Cycles { get; internal set; }
    /// <summary>Cumulative device time for <see cref="Cycles"/>, in picoseconds.</summary>
    public long TimePs => MachineTime.CyclesToPs(Cycles, ClockHz);

    /// <summary>Register an interrupt source. The returned handle's <see cref="InterruptLine.Assert"/>
    /// and <see cref="InterruptLine.Clear"/> may be called any time, from any device callback.</summary>
    public InterruptLine AddInterrupt(string name, CpuLine line = CpuLine.Irq, InterruptMode mode = InterruptMode.Level)
    {
        var src = new InterruptLine(this, name, line, mode);
        // List order sets priority in FirstAsserted: an earlier registration wins both the vector
        // and the acknowledge.
        _sources[(int)line].Add(src);
        return src;
    }

    /// <summary>
    /// Charges cycles to this CPU without executing instructions, e.g. to model it being held
    /// off the bus. Nothing else about this CPU's timing changes.
    /// </summary>
    public void StealCycles(int cycles) => Cycles += cycles;

    /// <summary>True if anything's currently asserting <paramref name="line"/>.</summary>
    public bool IsLineAsserted(CpuLine line) => _assertedCount[(int)line] > 0;

    internal void ResetState()
    {
        Cycles = 0;
        for (int i = 0; i < LineCount; i++)
        {
            foreach (var s in _sources[i]) s.IsAsserted = false;
            _assertedCount[i] = 0;
            // Lines are dropped before Core.Reset, so the core restarts with no pins held.
            Core.SetLine((CpuLine)i, false);
        }
        Core.Reset();
    }

    internal void SetTarget(long cycles) => _targetCycles = cycles;
    internal void LimitTarget(long cycles) { if (cycles < _targetCycles) _targetCycles = cycles; }

    internal void Run()
    {
        // A disabled CPU jumps straight to its target, so the other CPUs and the event heap keep
        // moving.
        if (!Enabled) { if (Cycles < _targetCycles) Cycles = _targetCycles; return; }
        ICpuCore core = Core;
        while (Cycles < _targetCycles)
        {
            int cycles = core.Step();
            // A step that reports zero or negative cycles is charged one cycle, so the loop always
            // reaches its target.
            Cycles += cycles > 0 ? cycles : 1;
            int accepted = core.AcceptedInterrupts;
            if (accepted != 0) Acknowledge(accepted);
        }
    }

    internal void RunOne()
    {
        // A disabled CPU still advances one cycle, so callers that step it in a loop make
        // progress.
        if (!Enabled) { Cycles++; return; }
        int cycles = Core.Step();
        Cycles += cycles > 0 ? cycles : 1;
        int accepted = Core.AcceptedInterrupts;
        if (accepted != 0) Acknowledge(accepted);
    }

    internal void AssertSource(InterruptLine s)
    {
        int li = (int)s.Line;
        // An edge NMI never touches IsAsserted or the count. It cannot hold the line or be
        // returned by FirstAsserted; the raise-then-drop is the edge the core sees.
        if (s.Mode == InterruptMode.Edge && s.Line == CpuLine.Nmi)
        {
            // Edge-triggered NMI: pulse the line, leaving it high only if a level source
            // still holds it, and report completion right away.
            Core.SetLine(CpuLine.Nmi, true);
            if (_assertedCount[li] == 0)
                Core.SetLine(CpuLine.Nmi, false);
            s.Acknowledged?.Invoke();
            return;
        }

        // Duplicate asserts are ignored, so the count always equals the number of asserted
        // sources.
        if (s.IsAsserted) return;                 // already asserted; nothing to do
        s.IsAsserted = true;
        if (_assertedCount[li]++ == 0)
            Core.SetLine(s.Line, true);
    }

    internal void ClearSource(InterruptLine s)
    {
        // Clearing an unasserted source does nothing, which keeps the count from going negative.
        if (!s.IsAsserted) return;
        s.IsAsserted = false;
        int li = (int)s.Line;
        if (--_assertedCount[li] == 0)
            Core.SetLine(s.Line, false);
    }

    /// <remarks>
    /// Lowest index in the list wins -- a source added later than a currently-held one never
    /// takes a live interrupt away from it.
    /// </remarks>
    private InterruptLine? FirstAsserted(CpuLine line)
    {
        List<InterruptLine> list = _sources[(int)line];
        for (int i = 0; i < list.Count; i++)
            if (list[i].IsAsserted) return list[i];
        return null;
    }

    /// <remarks>
    /// Uses the IRQ source <see cref="FirstAsserted"/> picks; with no asserted source or no
    /// declared vector the answer is 0xFF.
    /// </remarks>
    private byte ResolveVector() =>
        FirstAsserted(CpuLine.Irq)?.Vector?.Invoke() ?? 0xFF;

    private void Acknowledge(int accepted)
    {
        for (int i = 0; i < LineCount; i++)
        {
            if ((accepted & (1 << i)) == 0) continue;
            // Only the highest-priority asserted source is acknowledged. Other sources on the same
            // line stay asserted and hold the line for a later acknowledge.
            InterruptLine? s = FirstAsserted((CpuLine)i);
            if (s is null) continue;
            // A pulsed interrupt self-clears on the acknowledge cycle, so a later re-assert
            // gives a fresh edge.
            if (s.Mode == InterruptMode.Edge) ClearSource(s);
            // Level sources are not cleared here. The device must call Clear, or the line stays
            // asserted.
            s.Acknowledged?.Invoke();
        }
    }
}
