namespace RennoRex.Machine.Scheduling;

/// <summary>Named CPU execution lines.</summary>
public enum CpuLine { Irq, Nmi, Firq }

/// <summary>
/// Abstract CPU core: a single-stepping instruction executor the scheduler time-slices.
/// </summary>
public interface ICpuCore
{
    /// <summary>Executes one instruction and returns the cycles it took.</summary>
    int Step();

    /// <summary>Asserts the hardware reset line.</summary>
    void Reset();

    /// <summary>Drives an interrupt line. Interrupt semantics live in the core, not on
    /// the board.</summary>
    void SetLine(CpuLine line, bool asserted);

    /// <summary>Interrupt vector source: supplies the data byte on the bus during an
    /// acceptance cycle. <c>null</c> means "no callback".</summary>
    Func<byte>? VectorSource { get; set; }

    /// <summary>Interrupts accepted by the core — an instrumentation counter.</summary>
    int AcceptedInterrupts { get; }
}

/// <summary>A device is a CPU or a peripheral that attaches to a machine.</summary>
public interface IDevice
{
    string Name { get; }

    /// <summary>Attaches the device to the scheduler.</summary>
    void Attach(MachineScheduler machine);

    /// <summary>
    /// This is separate from Attach, so the interface allows a reset without attaching again.
    /// </summary>
    void Reset();
}

/// <summary>A complete system: an owner of devices plus a frame loop.</summary>
public interface IMachine
{
    string Name { get; }

    /// <summary>Machine clock in picoseconds.</summary>
    long NowPs { get; }

    /// <summary>
    /// A long of picoseconds, as in NowPs, covers about 2^63 ps, roughly 106 days of simulated
    /// time.
    /// </summary>
    long FrameCount { get; }

    void Reset();

    /// <summary>Advances simulated time by one video frame.</summary>
    void RunFrame();
}
