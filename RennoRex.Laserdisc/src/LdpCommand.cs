/*
 * Translates raw command bytes into LdpCommand values through a 256-entry lookup table. It also
 * models a port interface that latches data bytes, forwards them to a LaserdiscPlayer on a control
 * strobe, and reports two status lines. For a byte to reach the player, WriteData must come before
 * the WriteControl strobe. In the Handshake variant, each write and each finished search open a
 * time window in which a line reads low. In TimedStrobe, bit 6 stays high and bit 7 follows the
 * search state.
 */
namespace RennoRex.Laserdisc;

public enum LdpCommandKind
{
    None,
    Digit,
    Enter,
    Play,
    PreSeek,
    AudioChannel,
    Unknown
}

public readonly record struct LdpCommand(LdpCommandKind Kind, int Digit, byte Raw)
{
    /// <summary>
    /// Digits print as their value; other kinds print with the raw byte in hex, such as "Play
    /// (0xFD)".
    /// </summary>
    public override string ToString() =>
        Kind == LdpCommandKind.Digit ? $"DIGIT {Digit}" : $"{Kind} (0x{Raw:X2})";
}

public static class LdpCodes
{
    public const byte Enter = 0xF7;
    public const byte Play = 0xFD;
    public const byte Idle = 0xFF;
    public const byte PreSeekHandshake = 0xCD;
    public const byte PreSeekTimed = 0xE1;
    public const byte AudioH1 = 0xF4;
    public const byte AudioH2 = 0xFC;
    public const byte AudioT1 = 0xA3;
    public const byte AudioT2 = 0xA0;

    /// <summary>
    /// Indexed by digit: DigitBytes[d] is the byte that decodes to digit d.
    /// </summary>
    public static readonly byte[] DigitBytes =
        { 0x3F, 0x0F, 0x8F, 0x4F, 0x2F, 0xAF, 0x6F, 0x1F, 0x9F, 0x5F };

    private static readonly LdpCommand[] Table = BuildTable();

    /// <summary>
    /// Every byte starts as None with its raw value kept, then the known codes are written over it;
    /// a byte listed twice keeps the last assignment.
    /// </summary>
    private static LdpCommand[] BuildTable()
    {
        var table = new LdpCommand[256];
        for (int value = 0; value < 256; value++)
            table[value] = new LdpCommand(LdpCommandKind.None, 0, (byte)value);

        for (int digit = 0; digit < 10; digit++)
            table[DigitBytes[digit]] = new LdpCommand(
                LdpCommandKind.Digit, digit, DigitBytes[digit]);

        table[Enter] = new LdpCommand(LdpCommandKind.Enter, 0, Enter);
        table[Play] = new LdpCommand(LdpCommandKind.Play, 0, Play);
        table[PreSeekHandshake] = new LdpCommand(LdpCommandKind.PreSeek, 0, PreSeekHandshake);
        table[PreSeekTimed] = new LdpCommand(LdpCommandKind.PreSeek, 0, PreSeekTimed);
        foreach (byte audio in new[] { AudioH1, AudioH2, AudioT1, AudioT2 })
            table[audio] = new LdpCommand(LdpCommandKind.AudioChannel, 0, audio);
        foreach (byte unknown in new byte[] { 0xCE, 0xE0, 0xFA, 0xFB, 0xDF, 0xEF, 0xF1 })
            table[unknown] = new LdpCommand(LdpCommandKind.Unknown, 0, unknown);

        return table;
    }

    /// <summary>
    /// Every byte value is a valid index, so decoding cannot fail; unlisted bytes give kind None.
    /// </summary>
    public static LdpCommand Decode(byte b) => Table[b];
}

public enum LdpInterfaceVariant { TimedStrobe, Handshake }

public sealed class LdpInterfaceTiming
{
    /// <summary>
    /// Picoseconds: 0.5 ms ack delay, 1 ms ack pulse and 2 ms status pulse by default.
    /// </summary>
    public long AckDelayPs { get; set; } = 500000000;
    public long AckWidthPs { get; set; } = 1000000000;
    public long StatusWidthPs { get; set; } = 2000000000;
}

public sealed class LdpPortInterface
{
    private readonly LaserdiscPlayer _player;
    private readonly Func<long> _nowPs;
    private byte _data, _control = 0xFF;
    private bool _dataPending;
    /// <summary>
    /// Start and end of the low window on bit 6 and bit 7; -1 places both windows in the past, so
    /// the lines read high.
    /// </summary>
    private long _p6From = -1, _p6To = -1, _p7From = -1, _p7To = -1;

    public LdpPortInterface(
        LaserdiscPlayer player, Func<long> nowPs,
        LdpInterfaceVariant variant, LdpInterfaceTiming? timing = null)
    {
        _player = player ?? throw new ArgumentNullException(nameof(player));
        _nowPs = nowPs ?? throw new ArgumentNullException(nameof(nowPs));
        Variant = variant;
        Timing = timing ?? new LdpInterfaceTiming();
        _player.SearchFinished += OnSearchFinished;
    }

    public LdpInterfaceVariant Variant { get; set; }
    public LdpInterfaceTiming Timing { get; }
    public LaserdiscPlayer Player => _player;
    public long BytesSent { get; private set; }

    public void WriteData(byte value)
    {
        _data = value;
        _dataPending = true;
        long now = _nowPs();
        if (Variant == LdpInterfaceVariant.Handshake)
        {
            _p6From = now + Timing.AckDelayPs;
            _p6To = _p6From + Timing.AckWidthPs;
        }
    }

    public void WriteControl(byte value)
    {
        // Bit 0x20 low is the strobe; a write with it high only records the control value.
        bool latch = (value & 0x20) == 0;
        _control = value;
        if (!latch)
            return;
        long now = _nowPs();
        if (Variant == LdpInterfaceVariant.Handshake)
        {
            _p7From = now + Timing.AckDelayPs;
            _p7To = _p7From + Timing.AckWidthPs;
        }
        // A strobe without new data still opens the bit 7 window but sends nothing, so each data
        // byte reaches the player at most once.
        if (!_dataPending)
            return;
        _dataPending = false;
        BytesSent++;
        _player.Command(_data);
    }

    public byte ReadLines(byte inputBits)
    {
        long now = _nowPs();
        // Updating first keeps IsSearching current for bit 7.
        _player.Update();
        // Bits 0-5 pass through from the caller. With default timing, data written at time 0 makes
        // bit 6 read 0 from 0.5 ms to 1.5 ms.
        bool p6 = Variant == LdpInterfaceVariant.Handshake
            ? now < _p6From || now >= _p6To : true;
        bool p7 = Variant == LdpInterfaceVariant.Handshake
            ? now < _p7From || now >= _p7To : _player.IsSearching;
        return (byte)((inputBits & 0x3F) | (p6 ? 0x40 : 0) | (p7 ? 0x80 : 0));
    }

    public byte ReadStatus() => _player.StatusByte;

    /// <summary>
    /// Opens a bit 6 low window of StatusWidthPs that begins at the player's search end time.
    /// </summary>
    private void OnSearchFinished(SearchResult result)
    {
        if (Variant != LdpInterfaceVariant.Handshake)
            return;
        _p6From = _player.SearchEndPs;
        _p6To = _p6From + Timing.StatusWidthPs;
    }
}
