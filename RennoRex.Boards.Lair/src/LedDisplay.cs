namespace RennoRex.Boards.Lair;

/// <summary>
/// The board's score/credits display: sixteen nibbles, each shown as one seven-segment digit.
/// A nibble in the blank set lights nothing, and a nibble equal to the lamp value reads as a
/// star.
/// </summary>
public sealed class LedDisplay
{
    public const int DigitCount = 16;

    /// <summary>The nibble value that shows as a blank digit.</summary>
    public const byte Blank = 15;

    /// <summary>What <see cref="Look"/> returns for a digit in the blank set.</summary>
    public const byte LookBlank = 15;

    /// <summary>What <see cref="Look"/> returns for a digit holding the lamp value.</summary>
    public const byte LookLamp = 16;

    private readonly ushort _blankMask;
    private readonly int _lampValue;
    private readonly byte[] _digits = new byte[DigitCount];

    /// <summary>
    /// Only nibble 15 blanks by default, and a lamp value of -1 matches no byte, so no digit reads
    /// as a star.
    /// </summary>
    public LedDisplay() : this(0x8000, -1) { }

    public LedDisplay(ushort blankMask, int lampValue)
    {
        // Bit 15 is forced on so the Blank fill left by Clear always reads as blank, whatever mask
        // is passed.
        _blankMask = (ushort)(blankMask | 0x8000);
        _lampValue = lampValue;
        Clear();
    }

    /// <summary>Bumped on every write that changes a nibble and on every clear, so the display
    /// can be polled cheaply.</summary>
    public int Version { get; private set; }

    /// <summary>Fires on every write that changes a nibble.</summary>
    public event Action? Changed;

    public byte this[int index] => _digits[index];

    /// <summary>All sixteen nibbles in order.</summary>
    public ReadOnlySpan<byte> Digits => _digits;

    /// <summary>
    /// Bit n of the mask blanks nibble n; a mask of 0x8400 blanks 10 and 15.
    /// </summary>
    public bool IsBlank(byte value) => (_blankMask >> (value & 0xf) & 1) != 0;

    /// <summary>The digit as a detector should see it: <see cref="LookBlank"/> for a blank
    /// digit, <see cref="LookLamp"/> for the lamp value, otherwise the nibble itself.</summary>
    public byte Look(int index)
    {
        byte value = _digits[index];
        // The blank test comes first, so a lamp value inside the blank set reads as blank.
        // LookLamp is 16, above any nibble, so it cannot pass for a digit.
        if (IsBlank(value))
        {
            return LookBlank;
        }
        return value == _lampValue ? LookLamp : value;
    }

    public void Write(int index, byte value)
    {
        // Only the low nibble is kept, so writing 0x1A stores 0xA. An unchanged nibble neither
        // bumps Version nor raises Changed.
        byte v = (byte)(value & 0xf);
        if (_digits[index] == v)
        {
            return;
        }
        _digits[index] = v;
        Version++;
        Changed?.Invoke();
    }

    public void Clear()
    {
        // Clear bumps Version but never raises Changed.
        Array.Fill(_digits, Blank);
        Version++;
    }

    /// <summary>What a value reads as on a seven-segment face: decimal figures, a space for
    /// <see cref="Blank"/>, letters from 'A' for the rest.</summary>
    public static char Glyph(byte v) => v switch
    {
        <= 9 => (char)('0' + v),
        Blank => ' ',
        _ => (char)('A' + (v - 10)),
    };

    public char GlyphOf(byte v) => IsBlank(v)
        ? ' '
        : v == _lampValue ? '*' : Glyph(v);

    /// <summary>The left score is drawn in nibbles 8-13 and the right one in 0-5, the first
    /// of each the most significant.</summary>
    public string LeftScore => Text(8, 6);

    public string RightScore => Text(0, 6);

    public string Credits => Text(6, 2);

    /// <summary>Nibbles 14 and 15, each on its own.</summary>
    public char LeftLives => GlyphOf(_digits[14]);

    public char RightLives => GlyphOf(_digits[15]);

    private string Text(int start, int digits)
    {
        var builder = new System.Text.StringBuilder(digits);
        for (int d = 0; d < digits; d++)
        {
            builder.Append(GlyphOf(_digits[start + d]));
        }
        return builder.ToString();
    }

    public override string ToString() => Text(0, DigitCount);
}
