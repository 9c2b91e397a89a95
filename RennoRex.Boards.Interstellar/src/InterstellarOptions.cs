/*
 * Holds the board's CPU and sound clock rates, the video field period as a fraction, the laserdisc
 * player timing, two Dsw bytes and the sound volume.
 */
using RennoRex.Laserdisc;

namespace RennoRex.Boards.Interstellar;

/// <summary>
/// Construction-time configuration for the Interstellar board.
/// </summary>
public sealed class InterstellarOptions
{
    public long CpuClockHz { get; set; } = 3072000;

    /// <summary>
    /// The field period is FieldPeriodNum / FieldPeriodDen seconds: 1001 / 60000 is about 16.68 ms,
    /// or roughly 59.94 fields per second.
    /// </summary>
    public long FieldPeriodNum { get; set; } = 1001;

    public long FieldPeriodDen { get; set; } = 60000;

    public PlayerTiming Timing { get; set; } = PlayerTiming.Fixed(0.9);

    public const byte DefaultDsw1 = 0x21;

    public byte Dsw1 { get; set; } = DefaultDsw1;

    public const byte DefaultDsw2 = 0x00;

    public byte Dsw2 { get; set; } = DefaultDsw2;

    public int PsgClockHz { get; set; } = 3072000;

    public double PsgVolume { get; set; } = 1.0;
}
