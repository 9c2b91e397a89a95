using RennoRex.Laserdisc;

namespace RennoRex.Boards.Sdq;

/// <summary>Everything settable on the board: the clock, the disc timing, the DIP switches.</summary>
public sealed class SdqOptions
{
    /// <summary>The Z80 clock; the SN76489 runs from the same clock.</summary>
    public long CpuClockHz { get; set; } = 2_500_000;

    /// <summary>
    /// The field period as a fraction of a second: 1001/60000 s by default.
    /// </summary>
    public long FieldPeriodNum { get; set; } = 1001;
    public long FieldPeriodDen { get; set; } = 60_000;

    /// <summary>How long the player's searches take. Default <see cref="PlayerTiming.Fixed"/> at 0.9 s.</summary>
    public PlayerTiming Timing { get; set; } = PlayerTiming.Fixed(0.9);

    /// <summary>The two DIP-switch bytes as the program reads them: DipA on port 2, DipB on
    /// port 3. An open switch reads 1, so 0xFF is the factory setting.</summary>
    public byte DipA { get; set; } = 0xFF;
    public byte DipB { get; set; } = 0xFF;
}
