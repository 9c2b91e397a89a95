using RennoRex.Laserdisc;
using RennoRex.Machine.Roms;
using RennoRex.Sound;
using RennoRex.Z80;

namespace RennoRex.Boards.Lair;

/// <summary>Where a joystick's four direction lines land, which differs between boards and games.</summary>
public readonly record struct JoystickWiring(int UpBit, int DownBit, int LeftBit, int RightBit)
{
    /// <summary>Up, down, left and right on bits 0 to 3.</summary>
    public static JoystickWiring Default { get; } = new(0, 1, 2, 3);

    /// <summary>Up,down,left,right, as they appear on the connector.</summary>
    public static JoystickWiring Parse(string text)
    {
        // Empty entries are dropped, so "0,,1,2,3" still parses as four bits.
        var p = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (p.Length != 4) throw new FormatException("joystick wiring needs four bit numbers: up,down,left,right");

        var b = new int[4];
        for (int i = 0; i < 4; i++)
            if (!int.TryParse(p[i], out b[i]) || b[i] is < 0 or > 3)
                throw new FormatException("joystick bit numbers are 0 to 3");

        var w = new JoystickWiring(b[0], b[1], b[2], b[3]);
        // The four bits must form a permutation of 0-3. For example, "0,0,2,3" gives 0b1101 = 0xd
        // and is rejected.
        if ((1 << w.UpBit | 1 << w.DownBit | 1 << w.LeftBit | 1 << w.RightBit) != 0xf)
            throw new FormatException("each of the four bits 0-3 must be used exactly once");

        return w;
    }

    public override string ToString() => $"{UpBit},{DownBit},{LeftBit},{RightBit}";
}

/// <summary>
/// Everything you might want to try changing in a session, with the answer
/// defaulted on a per-game basis.
/// </summary>
public sealed class LairOptions
{
    /// <summary>The Z80's clock; the game profile's unless set.</summary>
    public long CpuClockHz { get => _cpuClockHz ?? Profile.DefaultCpuClockHz; set => _cpuClockHz = value; }
    /// <summary>
    /// Which game this is. <see cref="LairBoard"/> and <see cref="AceBoard"/> set it
    /// and it decides every other default here.
    /// </summary>
    public GameProfile Profile { get; set; } = GameProfile.Lair;
    /// <summary>The tick interrupt's period in seconds, as a fraction: 1001/30000 by default, one NTSC frame.</summary>
    public long InterruptPeriodNum { get; set; } = 1001;
    public long InterruptPeriodDen { get; set; } = 30_000;
    /// <summary>The AY-3-8910's clock.</summary>
    public int AyClockHz { get; set; } = 2_000_000;

    /// <summary>
    /// Sets the rate that the tick interrupt is asserted at, in Hz
    /// (see <see cref="InterruptPeriodNum"/>).
    /// </summary>
    public void SetInterruptHz(double hz)
    {
        // The period is 1,000,000 / round(hz × 1,000,000) seconds, so 59.94 Hz gives
        // 1,000,000/59,940,000. hz must be positive.
        InterruptPeriodNum = 1_000_000;
        InterruptPeriodDen = (long)Math.Round(hz * 1_000_000);
    }

    public JoystickWiring Joystick { get; set; } = JoystickWiring.Default;

    public PlayerTiming Timing { get; set; } = new();
    public LdpInterfaceTiming InterfaceTiming { get; set; } = new();

    public byte DipA { get => _dipA ?? Profile.DefaultDipA; set => _dipA = value; }
    public byte DipB { get => _dipB ?? Profile.DefaultDipB; set => _dipB = value; }

    /// <summary>Creates the options for a game, with its power-up DIP settings.</summary>
    public static LairOptions For(GameProfile profile) => new() { Profile = profile };

    /// <summary>Builds a byte from an eight-character switch string, 1 for a switch on.</summary>
    public static byte DipFromSwitchString(string s)
    {
        if (s.Length != 8 || s.Any(c => c != '0' && c != '1'))
            throw new FormatException("a DIP string is eight characters, each 0 or 1");
        // The first character is bit 7. An on switch reads as 0, so "10000000" gives ~0x80 = 0x7f.
        return (byte)~Convert.ToByte(s, 2);
    }

    private long? _cpuClockHz;
    private byte? _dipA, _dipB;
}
