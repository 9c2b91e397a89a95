using RennoRex.Laserdisc;

namespace RennoRex.Boards.Mach3;

/// <summary>
/// Options for a M.A.C.H. 3 machine.
/// </summary>
public sealed class Mach3Options
{
    /// <summary>The main CPU clock.</summary>
    public long   CpuClockHz     { get; set; } = 5_000_000;

    /// <summary>The field period in seconds, as numerator over denominator (59.94 Hz).</summary>
    public long   FieldPeriodNum { get; set; } = 1001;
    /// <summary>
    /// 1001/60000 s is about 16.68 ms per field; at the default 5 MHz clock that is about 83,417
    /// CPU cycles per field.
    /// </summary>
    public long   FieldPeriodDen { get; set; } = 60000;

    /// <summary>The laserdisc player's timing.</summary>
    public PlayerTiming Timing { get; set; } = PlayerTiming.Fixed(0.9);

    /// <summary>
    /// The eight-way switch block at port zero, bit set to switch on.
    /// </summary>
    public byte   Dip            { get; set; } = DefaultDip;
    /// <summary>The default switch block setting.</summary>
    public const byte DefaultDip = 0x49;

    /// <summary>
    /// Data block lead and gap, in frames.
    /// </summary>
    public int    DataLeadFrames { get; set; } = 4;
    public int    DataGapFrames  { get; set; } = 3;

    /// <summary>The sound output gain.</summary>
    public double SoundVolume { get; set; } = 1.0;

    /// <summary>The sound board's options; see <see cref="Mach3SoundOptions"/>.</summary>
    public Mach3SoundOptions SoundBoard { get; set; } = new();
}
