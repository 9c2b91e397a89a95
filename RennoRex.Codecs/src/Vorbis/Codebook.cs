namespace RennoRex.Codecs.Vorbis;

/// <summary>
/// A Vorbis codebook: the entry lengths, the Huffman code words assigned from them, and for lookup types 1 and 2 the value vector of every
/// entry, unpacked once at parse.
/// </summary>
internal sealed class Codebook
{
    /// <summary>Code words up to this length are found with one table look-up.</summary>
    private const int FastBits = 10;

    private int[] _lengths = [];
    /// <summary>Each entry's code word bit-reversed, so it compares directly with bits read least significant first.</summary>
    private uint[] _codes = [];
    /// <summary>Entry + 1 by the next <see cref="FastBits" /> bits, 0 for a longer code.</summary>
    private int[] _fast = [];
    /// <summary>Entries whose code words are longer than <see cref="FastBits" />.</summary>
    private int[] _long = [];
    private float[] _values = [];

    public int Dimensions { get; private set; }
    public int Entries { get; private set; }
    public int LookupType { get; private set; }

    /// <summary>Parses a codebook; <paramref name="memory" /> is the byte budget left for the value tables, drawn down by this one.</summary>
    public static Codebook Parse(ref LsbBitReader r, ref int memory)
    {
        if (r.ReadBits(24) != 0x564342)
            throw new InvalidDataException("Vorbis: codebook sync pattern missing");

        var c = new Codebook { Dimensions = (int)r.ReadBits(16), Entries = (int)r.ReadBits(24) };
        int entries = c.Entries;
        if (entries == 0)
            throw new InvalidDataException("Vorbis: codebook without entries");
        memory -= entries * 4;
        if (memory < 0)
            throw new InvalidDataException("Vorbis: codebooks too large");

        var lengths = new int[entries];
        if (!r.ReadBit())
        {
            bool sparse = r.ReadBit();
            for (int i = 0; i < entries; i++)
                lengths[i] = !sparse || r.ReadBit() ? (int)r.ReadBits(5) + 1 : 0;
        }
        else
        {
            // Ordered: runs of entries of rising length.
            int length = (int)r.ReadBits(5) + 1;
            for (int entry = 0; entry < entries; length++)
            {
                int count = (int)r.ReadBits(LsbBitReader.Ilog((uint)(entries - entry)));
                if (entry + count > entries || length > 32)
                    throw new InvalidDataException("Vorbis: codebook lengths overrun");
                lengths.AsSpan(entry, count).Fill(length);
                entry += count;
                if (r.IsPastEnd)
                    throw new InvalidDataException("Vorbis: setup header truncated");
            }
        }

        c._lengths = lengths;
        c.AssignCodes();

        c.LookupType = (int)r.ReadBits(4);
        if (c.LookupType is 1 or 2)
        {
            float minimum = Float32Unpack(r.ReadBits(32));
            float delta = Float32Unpack(r.ReadBits(32));
            int valueBits = (int)r.ReadBits(4) + 1;
            bool sequence = r.ReadBit();
            long count = c.LookupType == 1 ? Lookup1Values(entries, c.Dimensions) : (long)entries * c.Dimensions;
            long bytes = (long)entries * c.Dimensions * 4 + count * 4;
            if (bytes > memory)
                throw new InvalidDataException("Vorbis: codebooks too large");
            memory -= (int)bytes;

            var multiplicands = new int[count];
            for (int i = 0; i < count; i++)
                multiplicands[i] = (int)r.ReadBits(valueBits);
            if (r.IsPastEnd)
                throw new InvalidDataException("Vorbis: setup header truncated");

            c._values = new float[entries * c.Dimensions];
            for (int entry = 0; entry < entries; entry++)
            {
                float last = 0;
                int divisor = 1;
                for (int i = 0; i < c.Dimensions; i++)
                {
                    int offset = c.LookupType == 1 ? entry / divisor % (int)count : entry * c.Dimensions + i;
                    float value = multiplicands[offset] * delta + minimum + last;
                    c._values[entry * c.Dimensions + i] = value;
                    if (sequence)
                        last = value;
                    if (c.LookupType == 1)
                        divisor *= (int)count;
                }
            }
        }
        else if (c.LookupType != 0)
        {
            throw new InvalidDataException($"Vorbis: codebook lookup type {c.LookupType}");
        }

        return c;
    }

    /// <summary>Reads one code word; returns its entry, or -1 when the bits are no code word or the packet ended.</summary>
    public int DecodeScalar(ref LsbBitReader r)
    {
        uint peek = r.PeekBits(32);
        int entry = _fast[peek & ((1 << FastBits) - 1)] - 1;
        if (entry < 0)
        {
            entry = -1;
            foreach (int candidate in _long)
            {
                int length = _lengths[candidate];
                if ((peek & (uint)((1UL << length) - 1)) == _codes[candidate])
                {
                    entry = candidate;
                    break;
                }
            }

            if (entry < 0)
                return -1;
        }

        r.SkipBits(_lengths[entry]);
        return r.IsPastEnd ? -1 : entry;
    }

    /// <summary>Reads one code word into its vector of <see cref="Dimensions" /> values; false on a bad code word or the packet's end.</summary>
    public bool DecodeVector(ref LsbBitReader r, Span<float> vector)
    {
        int entry = DecodeScalar(ref r);
        if (entry < 0 || _values.Length == 0)
            return false;
        _values.AsSpan(entry * Dimensions, Dimensions).CopyTo(vector);
        return true;
    }

    /// <summary>
    /// Assigns the code words in entry order, each the lowest free one of its length (the specification's tree); over-specified trees are
    /// rejected. A book of one used entry gets the one-bit word 0, and either bit decodes it.
    /// </summary>
    private void AssignCodes()
    {
        int entries = _lengths.Length;
        _codes = new uint[entries];
        _fast = new int[1 << FastBits];
        var longEntries = new List<int>();
        // available[l] holds the next free code word of length l, MSB first; 0 where none is free.
        var available = new uint[33];
        int used = 0;
        for (int i = 0; i < entries; i++)
        {
            int length = _lengths[i];
            if (length == 0)
                continue;
            uint code;
            if (used++ == 0)
            {
                code = 0;
                for (int k = 1; k <= length; k++)
                    available[k] = 1u << (32 - k);
            }
            else
            {
                // The longest free word no longer than this length; the rest of its branch stays free.
                int z = length;
                while (z > 0 && available[z] == 0)
                    z--;
                if (z == 0)
                    throw new InvalidDataException("Vorbis: codebook tree over-specified");
                uint word = available[z];
                available[z] = 0;
                for (int y = length; y > z; y--)
                    available[y] = word + (1u << (32 - y));
                code = word >> (32 - length);
            }

            uint reversed = Reverse(code, length);
            _codes[i] = reversed;
            if (length <= FastBits)
            {
                for (uint suffix = 0; suffix < 1u << (FastBits - length); suffix++)
                    _fast[reversed | suffix << length] = i + 1;
            }
            else
            {
                longEntries.Add(i);
            }
        }

        if (used == 1)
        {
            Array.Fill(_fast, Array.FindIndex(_lengths, l => l > 0) + 1);
        }

        _long = longEntries.ToArray();
    }

    private static uint Reverse(uint code, int length)
    {
        uint reversed = 0;
        for (int i = 0; i < length; i++)
            reversed |= (code >> i & 1) << (length - 1 - i);
        return reversed;
    }

    /// <summary>The specification's float32_unpack: a 21-bit mantissa, a sign and a 10-bit exponent biased by 788.</summary>
    private static float Float32Unpack(uint x)
    {
        double mantissa = x & 0x1fffff;
        int exponent = (int)((x & 0x7fe00000) >> 21);
        if ((x & 0x80000000) != 0)
            mantissa = -mantissa;
        return (float)(mantissa * Math.Pow(2, exponent - 788));
    }

    /// <summary>The greatest r with r to the power dimensions no more than entries.</summary>
    private static int Lookup1Values(int entries, int dimensions)
    {
        int r = (int)Math.Floor(Math.Pow(entries, 1.0 / dimensions));
        while (Math.Pow(r + 1, dimensions) <= entries)
            r++;
        while (r > 0 && Math.Pow(r, dimensions) > entries)
            r--;
        return r;
    }
}
