namespace RennoRex.Codecs.Vorbis;

/// <summary>
/// Reads a Vorbis packet least significant bit first. Past the end, reads return zeros while the position keeps counting, so callers parse on
/// and test <see cref="IsPastEnd" /> afterwards.
/// </summary>
internal ref struct LsbBitReader
{
    private readonly ReadOnlySpan<byte> _data;
    private long _bitPos;

    public LsbBitReader(ReadOnlySpan<byte> data)
    {
        _data = data;
        _bitPos = 0;
    }

    /// <summary>Whether a read went beyond the last bit; reading exactly to the last bit is not past the end.</summary>
    public readonly bool IsPastEnd => _bitPos > (long)_data.Length * 8;

    /// <summary>Reads n bits, 0 to 32, the first bit read landing in bit 0.</summary>
    public uint ReadBits(int n)
    {
        uint v = PeekBits(n);
        _bitPos += n;
        return v;
    }

    /// <summary>The next n bits, 0 to 32, without consuming them.</summary>
    public readonly uint PeekBits(int n)
    {
        if (n == 0)
        {
            return 0;
        }

        long at = _bitPos >> 3;
        int shift = (int)(_bitPos & 7);
        ulong word = 0;
        // Five bytes cover 32 bits at any bit offset.
        for (int i = 0; i < 5; i++)
        {
            long index = at + i;
            if (index < _data.Length)
            {
                word |= (ulong)_data[(int)index] << (8 * i);
            }
        }

        return (uint)((word >> shift) & ((1UL << n) - 1));
    }

    public void SkipBits(int n) => _bitPos += n;

    public bool ReadBit() => ReadBits(1) != 0;

    /// <summary>The number of bits needed to hold x: ilog(0) is 0, ilog(1) is 1, ilog(7) is 3.</summary>
    public static int Ilog(uint x) => 32 - System.Numerics.BitOperations.LeadingZeroCount(x);
}
