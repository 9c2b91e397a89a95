using System.Runtime.CompilerServices;

namespace RennoRex.Codecs.Mpeg2;

/// <summary>
/// A table for decoding prefix codes of arbitrary length (the MPEG 1/2 variable
/// length code tables share one shape: code words are given as binary strings).
/// </summary>
/// <remarks>
/// First-level index is <c>rootBits</c> peeked bits. A slot is either a leaf:
/// <c>value &lt;&lt; 8 | codeLength</c> (codeLength in bits, other than 255), a link:
/// <c>subTableOffset &lt;&lt; 8 | 255</c>, or 0 for a bit pattern that is not a code.
/// Sub-tables are indexed by the bits after the root bits.
/// </remarks>
internal sealed class VlcTable
{
    private const int LinkMark = 255;
    private readonly int[] _slots;
    private readonly int _maxLength;
    private readonly int _subBits;

    /// <summary>Builds the table at load time from bit-string code words.</summary>
    /// <exception cref="ArgumentException">An input in the codes is not a bit string, a code is too long or a value is out of range.</exception>
    /// <exception cref="InvalidOperationException">The codes are not prefix-free: this is a table bug, not bad input.</exception>
    public VlcTable(IEnumerable<(string Code, int Value)> codes, int rootBits)
    {
        var parsed = codes.Select(c => (Word: Parse(c.Code), c.Value)).ToList();
        _maxLength = parsed.Max(c => c.Word.Length);
        // The length also bounds every sub-table at 1 << _subBits slots.
        if (_maxLength > 24)
        {
            throw new ArgumentException("codes longer than 24 bits are not supported");
        }

        // Root plus sub-table bits always add up to _maxLength, so TryRead peeks one fixed width.
        // For example, longest code 11 bits with rootBits 8 gives sub-tables of 8 slots.
        int rootLength = Math.Min(rootBits, _maxLength);
        _subBits = _maxLength - rootLength;

        var temp = new List<int>(1 << rootLength);
        for (int v = 0; v < 1 << rootLength; v++)
        {
            temp.Add(0);
        }

        foreach ((var word, int value) in parsed)
        {
            // Values must fit 24 signed bits, so value << 8 keeps the sign and the arithmetic >> 8
            // in TryRead gets it back.
            if (value is < -0x800000 or >= 0x800000)
            {
                throw new ArgumentException("value out of range");
            }

            int leaf = value << 8 | word.Length;
            if (word.Length <= rootLength)
            {
                // A short code fills every root slot that starts with its bits. For example, root
                // 8 and code "01" fill 64 slots from 0x40.
                Fill(temp, (int)word.Code << rootLength - word.Length, 1 << (rootLength - word.Length), leaf);
            }
            else
            {
                uint index = word.Code >>> (word.Length - rootLength);
                int link = temp[(int)index];
                // The first long code with this root prefix appends a zeroed sub-table at the end
                // of the list. A leaf already in the slot is a shorter code that is a prefix of
                // this one.
                if (link == 0)
                {
                    link = temp.Count << 8 | LinkMark;
                    temp[(int)index] = link;
                    for (int v = 0; v < 1 << _subBits; v++)
                    {
                        temp.Add(0);
                    }
                }
                else if ((link & LinkMark) != LinkMark)
                {
                    throw new InvalidOperationException("code table is not prefix-free");
                }

                int length = word.Length - rootLength;
                uint bits = word.Code & (1u << length) - 1;
                // The same fill as for short codes, inside the sub-table on the bits after the
                // root. Fill throws on any slot that is already set, so a clash is caught in
                // either input order.
                Fill(temp, (link >> 8) + ((int)bits << _subBits - length), 1 << (_subBits - length), leaf);
            }
        }

        _slots = temp.ToArray();
    }

    public int MaxLength => _maxLength;

    /// <summary>Decodes one code word from the reader. Returns false, reading nothing, if the bits are not a code.</summary>
    public bool TryRead(ref BitReader r, out int value)
    {
        uint peek = r.PeekBits(_maxLength);
        int slot = _slots[(int)(peek >>> _subBits)];
        // Leaf lengths never exceed 24, so a low byte of 255 can only be a link.
        if ((slot & LinkMark) == LinkMark)
        {
            slot = _slots[(slot >> 8) + (int)(peek & ((1 << _subBits) - 1))];
        }

        int length = slot & 0xFF;
        // An empty slot, in the root or in a sub-table, has length 0. No bits are skipped, so the
        // caller can resync.
        if (length == 0)
        {
            value = 0;
            return false;
        }

        r.SkipBits(length);
        value = slot >> 8;
        return true;
    }

    private static void Fill(List<int> slots, int start, int count, int entry)
    {
        for (int i = start; i < start + count; i++)
        {
            if (slots[i] != 0)
            {
                throw new InvalidOperationException("code table is not prefix-free");
            }

            slots[i] = entry;
        }
    }

    private static (uint Code, int Length) Parse(string code)
    {
        uint value = 0;
        int length = 0;
        foreach (char c in code)
        {
            switch (c)
            {
                case '0':
                    value <<= 1;
                    break;
                case '1':
                    value = value << 1 | 1;
                    break;
                // Spaces only group the digits and do not count toward the length.
                case ' ':
                    continue;
                default:
                    throw new ArgumentException("bad code word: " + code);
            }

            length++;
        }

        if (length == 0)
        {
            throw new ArgumentException("empty code word");
        }

        return (value, length);
    }
}
