using RennoRex.Laserdisc;

namespace RennoRex.Boards.Cliff;

public enum CliffInput
{
    Coin1, Coin2,
    Player1, Player2,
    Hand1, Hand2,
    Tilt,
    Up, Right, Down, Left,
}

public sealed class CliffOptions
{
    public long CpuClockHz { get; set; } = 4_000_000;

    /// <summary>
    /// The period is 1001/60000 s, about 16.683 ms per field.
    /// </summary>
    public long FieldPeriodNum { get; set; } = 1001;
    public long FieldPeriodDen { get; set; } = 60000;

    public CliffPlayerTiming Timing { get; set; } = new();

    // What the switch banks read, indexed by matrix row; banks 0..3 sit at rows 4..1.
    public byte[] DipRaw { get; } = [0xFF, 0xFF, 0xFF, 0xFF, 0xFF];

    // Sets one bank (0..3) from its switch string, left to right.
    public void SetBank(int bank, string switches)
    {
        if (bank is < 0 or > 3) throw new ArgumentOutOfRangeException(nameof(bank), "a bank is 0 to 3");
        // Bank 0 lands in row 4 and bank 3 in row 1.
        DipRaw[4 - bank] = RawFromSwitchString(switches);
    }

    // The launcher's default bank settings.
    public void UseLauncherBanks()
    {
        SetBank(0, "00000000");
        SetBank(1, "01000000");
        SetBank(2, "00000000");
        SetBank(3, "01111000");
    }

    // A switch string, top bit first; a switch set to '1' reads as 0.
    public static byte RawFromSwitchString(string s)
    {
        // Null, a wrong length or any other character raises FormatException.
        if (s is null || s.Length != 8 || s.Any(c => c is not '0' and not '1'))
            throw new FormatException("a DIP string is eight characters, each 0 or 1");
        // "01111000" parses to 0x78 and is stored as 0x87.
        return (byte)~Convert.ToByte(s, 2);
    }

    public static CliffOptions WithLauncherDefaults()
    {
        var o = new CliffOptions();
        o.UseLauncherBanks();
        return o;
    }
}
