using RennoRex.Laserdisc;

namespace RennoRex.Boards.Badlands;

/// <summary>Everything settable on the board: the clock, the disc protocol, the DIP switches, the sound.</summary>
public sealed class BadlandsOptions
{
    /// <summary>The CPU clock.</summary>
    public long CpuClockHz { get; set; } = 1_500_000;

    /// <summary>The level of each of the three PSG tone channels in the mix.</summary>
    public double[] ToneLevels { get; set; } = [1.0, 0.0, 1.0];

    /// <summary>The PSG's output gain.</summary>
    public double PsgVolume { get; set; } = 2.0;

    /// <summary>The PSG's input clock.</summary>
    public int PsgClockHz { get; set; } = 1_789_773;

    /// <summary>One FIRQ per this many scan lines (525 lines per two fields).</summary>
    public int FirqLines { get; set; } = 32;

    /// <summary>
    /// The field period as a fraction of a second: 1001/60000 s by default.
    /// </summary>
    public long FieldPeriodNum { get; set; } = 1001;
    public long FieldPeriodDen { get; set; } = 60_000;

    /// <summary>How the disc's replies are delayed. Default <see cref="PlayerTiming.Fixed"/> at 0.9 s.</summary>
    public PlayerTiming Timing { get; set; } = PlayerTiming.Fixed(0.9);

    /// <summary>The two DIP-switch bytes: DipA is read at $0800, DipB at $0000.</summary>
    public byte DipA { get; set; } = 0xFF;
    /// <summary>
    /// The defaults are raw port values, as RawFromSwitchString produces.
    /// </summary>
    public byte DipB { get; set; } = 0x7E;

    /// <summary>
    /// Passed on to <see cref="BadlandsPlayerPort.HitReplay"/>.
    /// </summary>
    public bool HitReplay { get; set; }

    public static byte RawFromSwitchString(string s)
    {
        if (s == null || s.Length != 8 || s.Any(c => c != '0' && c != '1'))
        {
            throw new FormatException("a DIP string is eight characters, each 0 or 1");
        }
        // The leftmost character is bit 7 and '1' means on. An on switch reads as 0, so "00000001"
        // gives 0x01, inverted to 0xFE.
        return (byte)~Convert.ToByte(s, 2);
    }
}
