/*
 * Decodes the variable-length codes of an MPEG-2 video bitstream. Each public reader takes the
 * caller's BitReader by ref, matches the next bits against a VlcTable built from one of the
 * bit-string tables declared below, and returns the decoded value or a sentinel. Static
 * initialization turns those tables into VlcTable instances and, for DCT coefficients, into
 * 1024-entry fast arrays. DctCoefficient looks in a fast array first and falls back to
 * DctCoefficientTable for long codes, escapes and unmatched bit patterns. Static readonly fields
 * initialize in declaration order, so the raw tables must stay above the fields that build from
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace RennoRex.Codecs.Mpeg2;

/// <summary>Variable-length code tables for ISO/IEC 13818-2 (clause 6.2.6, Annex B).</summary>
/// <remarks>
/// Every stream-facing entry point advances the bit reader past the decoded bits;
/// on running off the end of the buffer the outcome is implementation defined and
/// the bit reader's past-end flag should be consulted.
/// </remarks>
internal static class Vlc
{
    /// <summary>Returned by <see cref="MotionCode"/> when no motion code could be read.</summary>
    public const int InvalidMotionCode = int.MinValue;
    /// <summary>
    /// Sentinels stored in the packed coefficient tables. Every packed run &lt;&lt; 8 | level value
    /// has run of at least 0 and level of at least 1, so it is positive, and DctCoefficientTable
    /// can test for these two before unpacking.
    /// </summary>
    internal const int EndOfBlock = -1, Escape = -2;

    /// <summary>
    /// Sentinels in the address-increment table. They are negative so they cannot clash with the
    /// real increments 1 to 33, and MacroblockAddressIncrement keeps reading when it meets either
    /// one.
    /// </summary>
    private const int MacroblockStuffing = -2, MacroblockEscape = -3;

    /// <summary>Macroblock type flags as packed in the macroblock type tables.</summary>
    private const int

        Q = 1,

        F = 2,

        Bw = 4,

        Pt = 8,

        In = 16;

    /// <summary>
    /// Markers placed in the Run column of TableB14 and TableB15. BuildFast reads them there
    /// directly, while PackCoefficients maps them to EndOfBlock and Escape.
    /// </summary>
    private const int EobValue = -1, EscapeValue = -2;

    /// <summary>Number of bits looked up at once by the coefficient fast tables.</summary>
    private const int FastBits = 10;

    /// <summary>Run value marking end of block in a fast-table entry.</summary>
    private const int FastEob = 63;

    /// <summary>
    /// Builds a fast lookup table indexed by the next <see cref="FastBits"/> bits.
    /// Each entry packs level, run and code length (sign bit included); zero means
    /// the code is too long or is an escape and the full table must be used.
    /// </summary>
    private static int[] BuildFast(
        (string Code, int Run, int Level)[] table, bool firstNonIntra)
    {
        // Length takes bits 0–4, run takes bits 5–10 and level the rest, so a negative level
        // sign-extends back out under >> 11. For example, "0100" plus sign 0 gives (2 << 11) | 5 =
        // 4101, and sign 1 gives -4091, where -4091 >> 11 is -2 and (-4091 >> 5) & 63 is 0.
        static int Entry(int length, int run, int level) => (level << 11) | (run << 5) | length;

        static void Fill(int[] fast, string prefix, int entry)
        {
            // The prefix fills every index whose top bits equal it. For example, "0110" gives 6 <<
            // 6 = 384 and covers the 64 indices 384 to 447.
            int i = Convert.ToInt32(prefix, 2) << (FastBits - prefix.Length);
            for (int k = 0; k < 1 << (FastBits - prefix.Length); k++)
            {
                // Two codes may map to the same slot only if their entries are identical, so a
                // table with clashing prefixes fails during static initialization instead of
                // decoding wrongly.
                if (fast[i + k] != 0 && fast[i + k] != entry)
                {
                    throw new InvalidOperationException("coefficient codes overlap");
                }
                fast[i + k] = entry;
            }
        }

        // A zero slot has length 0, which DctCoefficient treats as "use the full table". Escape
        // codes, codes that do not fit in 10 bits and any unassigned patterns therefore stay zero.
        int[] fast = new int[1 << FastBits];
        foreach ((string code, int run, int level) in table)
        {
            string bits = code.Replace(" ", "");
            if (run == EobValue)
            {
                // End of block carries no sign bit, so it is stored with its own length and run
                // FastEob. For example, "10" in table zero becomes Entry(2, 63, 0) = 2018 across
                // 256 slots.
                if (bits.Length <= FastBits)
                {
                    Fill(fast, bits, Entry(bits.Length, FastEob, 0));
                }
            }
            else if (run != EscapeValue && bits.Length + 1 <= FastBits)
            {
                // The sign bit follows the code. 0 means positive and 1 means negative, which
                // matches the slow path, where ReadBit returning true negates the level.
                Fill(fast, bits + "0", Entry(bits.Length + 1, run, level));
                Fill(fast, bits + "1", Entry(bits.Length + 1, run, -level));
            }
        }

        // Only table zero has a separate form for the first coefficient of a non-intra block.
        // DctCoefficient picks that table through its first flag.
        if (firstNonIntra)
        {
            // The first coefficient of a non-intra block codes run 0, level 1 as "1s".
            Array.Clear(fast, 1 << FastBits - 1, 1 << FastBits - 1);
            // Just above, 1 << FastBits - 1 evaluates as 1 << 9 = 512, so Array.Clear wipes
            // indices 512 to 1023, every pattern starting with 1. This drops the EOB "10" and the
            // "11s" entries, which Fill would otherwise reject as overlaps, before "1s" is
            // refilled with length 2.
            Fill(fast, "10", Entry(2, 0, 1));
            Fill(fast, "11", Entry(2, 0, -1));
        }

        return fast;
    }

    /// <summary>Packs run and level into one value: run in the high bits, level in the low eight.</summary>
    private static IEnumerable<(string Code, int Value)> PackCoefficients((string Code, int Run, int Level)[] table) =>
        table.Select(e => (e.Code, e.Run switch
        {
            EscapeValue => Escape,
            EobValue => EndOfBlock,
            _ => e.Run << 8 | e.Level,
        }));

    /// <summary>Reads macroblock_address_increment, including stuffing and escapes; -1 on failure.</summary>
    public static int MacroblockAddressIncrement(ref BitReader r)
    {
        // Sum of all escape increments read so far, added to the final real code.
        int increment = 0;
        while (true)
        {
            // On a failed read the method returns -1 at once and discards any escapes already
            // counted.
            if (!AddressIncrement.TryRead(ref r, out int value))
            {
                return -1;
            }
            // Stuffing adds nothing, and the loop reads the next code.
            if (value == MacroblockStuffing)
            {
                continue;
            }
            if (value == MacroblockEscape)
            {
                // Each escape adds 33 before the real code. For example, escape, escape, then
                // "0011" (4) returns 33 + 33 + 4 = 70.
                increment += 33;
                continue;
            }
            return increment + value;
        }
    }

    public static MacroblockType ReadMacroblockType(ref BitReader r, PictureCodingType t)
    {
        // Only I, P and B pictures have a macroblock_type table. Any other picture type, or a
        // failed read, returns default.
        VlcTable? table = t switch
        {
            PictureCodingType.I => TypeI,
            PictureCodingType.P => TypeP,
            PictureCodingType.B => TypeB,
            _ => null,
        };
        if (table == null || !table.TryRead(ref r, out int flags))
        {
            return default;
        }
        // Every decoded result carries bit 32 on top of the table flags, which use bits 1 to 16.
        return new MacroblockType(flags | 32);
    }

    public static int MotionCode(ref BitReader r)
    {
        if (!Motion.TryRead(ref r, out int code))
        {
            // Motion codes span -16 to 16, so no small integer is free to mean failure, and
            // int.MinValue is used instead.
            return InvalidMotionCode;
        }
        return code;
    }

    public static int DmVector(ref BitReader r)
    {
        // For a matched code the value is -1, 0 or 1 from TableB11.
        DmVectorTable.TryRead(ref r, out int value);
        return value;
    }

    /// <summary>Reads coded_block_pattern_420; -1 on failure.</summary>
    public static int CodedBlockPattern(ref BitReader r)
    {
        // Patterns range from 0 to 63, so -1 cannot be mistaken for a real value.
        if (!Cbp.TryRead(ref r, out int pattern))
        {
            return -1;
        }
        return pattern;
    }

    public static int DctDcSizeLuminance(ref BitReader r)
    {
        // A matched code gives a size of 0 to 11, the number of differential DC bits that follow.
        DcLuma.TryRead(ref r, out int size);
        return size;
    }

    public static int DctDcSizeChrominance(ref BitReader r)
    {
        // Same as the luminance case but reads TableB13, whose longest codes are 10 bits rather
        // than 9.
        DcChroma.TryRead(ref r, out int size);
        return size;
    }

    /// <summary>Reads one DCT coefficient from table B.14 or B.15, trying the fast tables first.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool DctCoefficient(ref BitReader r, bool table1, bool first, out int run, out int level, out bool endOfBlock)
    {
        // The first flag matters only for table zero. For table one, both this lookup and the slow
        // path ignore it.
        int entry = (table1 ? FastOne : first ? FastZeroFirst : FastZero)[(int)r.PeekBits(FastBits)];
        // The low 5 bits hold the code length including any sign bit. Non-zero means the peeked
        // bits matched a complete short code.
        if ((entry & 31) != 0)
        {
            r.SkipBits(entry & 31);
            // Masking after the shift removes the sign-extended level bits. Run 63 never occurs in
            // the tables, so it can mark end of block.
            run = entry >> 5 & FastEob;
            level = entry >> 11;
            endOfBlock = run == FastEob;
            // EOB entries were built with level 0, so clearing run leaves both outputs at zero.
            if (endOfBlock)
            {
                run = 0;
            }
            // The peek may have run past the buffer end, so a hit still counts as failure if the
            // reader is past its end.
            return !r.IsPastEnd;
        }
        // Nothing has been skipped yet, so the full-table decode starts at the same bit position.
        return DctCoefficientTable(ref r, table1, first, out run, out level, out endOfBlock);
    }

    internal static bool DctCoefficientTable(ref BitReader r, bool table1, bool first, out int run, out int level, out bool endOfBlock)
    {
        // The out parameters are set here because the first failing return can happen before any
        // of them is decoded.
        run = 0;
        level = 0;
        endOfBlock = false;
        int value;
        // For the first non-intra coefficient in table zero, a leading 1 is run 0, level 1. The
        // packed value 1 (0 << 8 | 1) then flows to the shared path below, which reads the sign
        // bit.
        if (first && !table1 && r.PeekBits(1) == 1u)
        {
            r.SkipBits(1);
            value = 1;
        }
        else if (!(table1 ? CoefOne : CoefZero).TryRead(ref r, out value))
        {
            return false;
        }

        // End of block has no sign bit or payload, so it returns straight after the code.
        if (value == EndOfBlock)
        {
            endOfBlock = true;
            return !r.IsPastEnd;
        }

        if (value == Escape)
        {
            // The escape body is a 6-bit run followed by a 12-bit two's-complement level.
            run = (int)r.ReadBits(6);
            int raw = (int)r.ReadBits(12);
            // The XOR/subtract sign-extends 12 bits. For example, raw 4095 gives 2047 - 2048 = -1,
            // and raw 2049 gives 1 - 2048 = -2047.
            level = (raw ^ 2048) - 2048;
            // Levels 0 and -2048 are rejected as invalid escape values.
            if (level == 0 || level == -2048)
            {
                return false;
            }
            return !r.IsPastEnd;
        }

        // Packed entries keep run above bit 8 and the level magnitude, at most 40, in the low
        // byte. The sign comes from the bit that follows the code.
        run = value >> 8;
        level = value & 255;
        if (r.ReadBit())
        {
            level = -level;
        }
        return !r.IsPastEnd;
    }

    /// <summary>Table B.1, macroblock_address_increment.</summary>
    internal static readonly (string Code, int Value)[] TableB1 =
    {
        ("1", 1), ("011", 2), ("010", 3), ("0011", 4), ("0010", 5),
        ("0001 1", 6), ("0001 0", 7), ("0000 111", 8), ("0000 110", 9),
        ("0000 1011", 10), ("0000 1010", 11), ("0000 1001", 12), ("0000 1000", 13),
        ("0000 0111", 14), ("0000 0110", 15),
        ("0000 0101 11", 16), ("0000 0101 10", 17), ("0000 0101 01", 18), ("0000 0101 00", 19),
        ("0000 0100 11", 20), ("0000 0100 10", 21),
        ("0000 0100 011", 22), ("0000 0100 010", 23), ("0000 0100 001", 24), ("0000 0100 000", 25),
        ("0000 0011 111", 26), ("0000 0011 110", 27), ("0000 0011 101", 28), ("0000 0011 100", 29),
        ("0000 0011 011", 30), ("0000 0011 010", 31), ("0000 0011 001", 32), ("0000 0011 000", 33),
        ("0000 0001 111", MacroblockStuffing), ("0000 0001 000", MacroblockEscape),
    };

    /// <summary>Table B.2, macroblock_type in I pictures.</summary>
    internal static readonly (string Code, int Value)[] TableB2 =
    {
        ("1", In), ("01", Q | In),
    };

    /// <summary>Table B.3, macroblock_type in P pictures.</summary>
    internal static readonly (string Code, int Value)[] TableB3 =
    {
        ("1", F | Pt), ("01", Pt), ("001", F), ("0001 1", In),
        ("0001 0", Q | F | Pt), ("0000 1", Q | Pt), ("0000 01", Q | In),
    };

    /// <summary>Table B.4, macroblock_type in B pictures.</summary>
    internal static readonly (string Code, int Value)[] TableB4 =
    {
        ("10", F | Bw), ("11", F | Bw | Pt), ("010", Bw), ("011", Bw | Pt),
        ("0010", F), ("0011", F | Pt), ("0001 1", In), ("0001 0", Q | F | Bw | Pt),
        ("0000 11", Q | F | Pt), ("0000 10", Q | Bw | Pt), ("0000 01", Q | In),
    };

    /// <summary>Table B.9, coded_block_pattern.</summary>
    internal static readonly (string Code, int Value)[] TableB9 =
    {
        ("111", 60), ("1101", 4), ("1100", 8), ("1011", 16), ("1010", 32),
        ("1001 1", 12), ("1001 0", 48), ("1000 1", 20), ("1000 0", 40),
        ("0111 1", 28), ("0111 0", 44), ("0110 1", 52), ("0110 0", 56),
        ("0101 1", 1), ("0101 0", 61), ("0100 1", 2), ("0100 0", 62),
        ("0011 11", 24), ("0011 10", 36), ("0011 01", 3), ("0011 00", 63),
        ("0010 111", 5), ("0010 110", 9), ("0010 101", 17), ("0010 100", 33),
        ("0010 011", 6), ("0010 010", 10), ("0010 001", 18), ("0010 000", 34),
        ("0001 1111", 7), ("0001 1110", 11), ("0001 1101", 19), ("0001 1100", 35),
        ("0001 1011", 13), ("0001 1010", 49), ("0001 1001", 21), ("0001 1000", 41),
        ("0001 0111", 14), ("0001 0110", 50), ("0001 0101", 22), ("0001 0100", 42),
        ("0001 0011", 15), ("0001 0010", 51), ("0001 0001", 23), ("0001 0000", 43),
        ("0000 1111", 25), ("0000 1110", 37), ("0000 1101", 26), ("0000 1100", 38),
        ("0000 1011", 29), ("0000 1010", 45), ("0000 1001", 53), ("0000 1000", 57),
        ("0000 0111", 30), ("0000 0110", 46), ("0000 0101", 54), ("0000 0100", 58),
        ("0000 0011 1", 31), ("0000 0011 0", 47), ("0000 0010 1", 55), ("0000 0010 0", 59),
        ("0000 0001 1", 27), ("0000 0001 0", 39), ("0000 0000 1", 0),
    };

    /// <summary>Table B.10, motion_code.</summary>
    internal static readonly (string Code, int Value)[] TableB10 =
    {
        ("0000 0011 001", -16), ("0000 0011 011", -15), ("0000 0011 101", -14), ("0000 0011 111", -13),
        ("0000 0100 001", -12), ("0000 0100 011", -11), ("0000 0100 11", -10), ("0000 0101 01", -9),
        ("0000 0101 11", -8), ("0000 0111", -7), ("0000 1001", -6), ("0000 1011", -5),
        ("0000 111", -4), ("0001 1", -3), ("0011", -2), ("011", -1),
        ("1", 0),
        ("010", 1), ("0010", 2), ("0001 0", 3), ("0000 110", 4),
        ("0000 1010", 5), ("0000 1000", 6), ("0000 0110", 7), ("0000 0101 10", 8),
        ("0000 0101 00", 9), ("0000 0100 10", 10), ("0000 0100 010", 11), ("0000 0100 000", 12),
        ("0000 0011 110", 13), ("0000 0011 100", 14), ("0000 0011 010", 15), ("0000 0011 000", 16),
    };

    /// <summary>Table B.11, dmvector.</summary>
    internal static readonly (string Code, int Value)[] TableB11 =
    {
        ("11", -1), ("0", 0), ("10", 1),
    };

    /// <summary>Table B.12, dct_dc_size_luminance.</summary>
    internal static readonly (string Code, int Value)[] TableB12 =
    {
        ("100", 0), ("00", 1), ("01", 2), ("101", 3), ("110", 4), ("1110", 5),
        ("1111 0", 6), ("1111 10", 7), ("1111 110", 8), ("1111 1110", 9),
        ("1111 1111 0", 10), ("1111 1111 1", 11),
    };

    /// <summary>Table B.13, dct_dc_size_chrominance.</summary>
    internal static readonly (string Code, int Value)[] TableB13 =
    {
        ("00", 0), ("01", 1), ("10", 2), ("110", 3), ("1110", 4),
        ("1111 0", 5), ("1111 10", 6), ("1111 110", 7), ("1111 1110", 8),
        ("1111 1111 0", 9), ("1111 1111 10", 10), ("1111 1111 11", 11),
    };

    /// <summary>Table B.14, DCT coefficients table zero (code, run, level).</summary>
    internal static readonly (string Code, int Run, int Level)[] TableB14 =
    {
        ("10", EobValue, 0), ("11", 0, 1), ("011", 1, 1), ("0100", 0, 2), ("0101", 2, 1),
        ("0010 1", 0, 3), ("0011 1", 3, 1), ("0011 0", 4, 1),
        ("0001 10", 1, 2), ("0001 11", 5, 1), ("0001 01", 6, 1), ("0001 00", 7, 1),
        ("0000 110", 0, 4), ("0000 100", 2, 2), ("0000 111", 8, 1), ("0000 101", 9, 1),
        ("0000 01", EscapeValue, 0),
        ("0010 0110", 0, 5), ("0010 0001", 0, 6), ("0010 0101", 1, 3), ("0010 0100", 3, 2),
        ("0010 0111", 10, 1), ("0010 0011", 11, 1), ("0010 0010", 12, 1), ("0010 0000", 13, 1),
        ("0000 0010 10", 0, 7), ("0000 0011 00", 1, 4), ("0000 0010 11", 2, 3), ("0000 0011 11", 4, 2),
        ("0000 0010 01", 5, 2), ("0000 0011 10", 14, 1), ("0000 0011 01", 15, 1), ("0000 0010 00", 16, 1),
        ("0000 0001 1101", 0, 8), ("0000 0001 1000", 0, 9), ("0000 0001 0011", 0, 10), ("0000 0001 0000", 0, 11),
        ("0000 0001 1011", 1, 5), ("0000 0001 0100", 2, 4), ("0000 0001 1100", 3, 3), ("0000 0001 0010", 4, 3),
        ("0000 0001 1110", 6, 2), ("0000 0001 0101", 7, 2), ("0000 0001 0001", 8, 2),
        ("0000 0001 1111", 17, 1), ("0000 0001 1010", 18, 1), ("0000 0001 1001", 19, 1),
        ("0000 0001 0111", 20, 1), ("0000 0001 0110", 21, 1),
        ("0000 0000 1101 0", 0, 12), ("0000 0000 1100 1", 0, 13), ("0000 0000 1100 0", 0, 14), ("0000 0000 1011 1", 0, 15),
        ("0000 0000 1011 0", 1, 6), ("0000 0000 1010 1", 1, 7), ("0000 0000 1010 0", 2, 5), ("0000 0000 1001 1", 3, 4),
        ("0000 0000 1001 0", 5, 3), ("0000 0000 1000 1", 9, 2), ("0000 0000 1000 0", 10, 2),
        ("0000 0000 1111 1", 22, 1), ("0000 0000 1111 0", 23, 1), ("0000 0000 1110 1", 24, 1),
        ("0000 0000 1110 0", 25, 1), ("0000 0000 1101 1", 26, 1),
        ("0000 0000 0111 11", 0, 16), ("0000 0000 0111 10", 0, 17), ("0000 0000 0111 01", 0, 18), ("0000 0000 0111 00", 0, 19),
        ("0000 0000 0110 11", 0, 20), ("0000 0000 0110 10", 0, 21), ("0000 0000 0110 01", 0, 22), ("0000 0000 0110 00", 0, 23),
        ("0000 0000 0101 11", 0, 24), ("0000 0000 0101 10", 0, 25), ("0000 0000 0101 01", 0, 26), ("0000 0000 0101 00", 0, 27),
        ("0000 0000 0100 11", 0, 28), ("0000 0000 0100 10", 0, 29), ("0000 0000 0100 01", 0, 30), ("0000 0000 0100 00", 0, 31),
        ("0000 0000 0011 000", 0, 32), ("0000 0000 0010 111", 0, 33), ("0000 0000 0010 110", 0, 34), ("0000 0000 0010 101", 0, 35),
        ("0000 0000 0010 100", 0, 36), ("0000 0000 0010 011", 0, 37), ("0000 0000 0010 010", 0, 38), ("0000 0000 0010 001", 0, 39),
        ("0000 0000 0010 000", 0, 40),
        ("0000 0000 0011 111", 1, 8), ("0000 0000 0011 110", 1, 9), ("0000 0000 0011 101", 1, 10), ("0000 0000 0011 100", 1, 11),
        ("0000 0000 0011 011", 1, 12), ("0000 0000 0011 010", 1, 13), ("0000 0000 0011 001", 1, 14),
        ("0000 0000 0001 0011", 1, 15), ("0000 0000 0001 0010", 1, 16), ("0000 0000 0001 0001", 1, 17), ("0000 0000 0001 0000", 1, 18),
        ("0000 0000 0001 0100", 6, 3), ("0000 0000 0001 1010", 11, 2), ("0000 0000 0001 1001", 12, 2), ("0000 0000 0001 1000", 13, 2),
        ("0000 0000 0001 0111", 14, 2), ("0000 0000 0001 0110", 15, 2), ("0000 0000 0001 0101", 16, 2),
        ("0000 0000 0001 1111", 27, 1), ("0000 0000 0001 1110", 28, 1), ("0000 0000 0001 1101", 29, 1),
        ("0000 0000 0001 1100", 30, 1), ("0000 0000 0001 1011", 31, 1),
    };

    /// <summary>Table B.15, DCT coefficients table one (code, run, level).</summary>
    internal static readonly (string Code, int Run, int Level)[] TableB15 =
    {
        ("0110", EobValue, 0), ("10", 0, 1), ("010", 1, 1), ("110", 0, 2), ("0010 1", 2, 1),
        ("0111", 0, 3), ("0011 1", 3, 1), ("0001 10", 4, 1), ("0011 0", 1, 2),
        ("0001 11", 5, 1), ("0000 110", 6, 1), ("0000 100", 7, 1), ("1110 0", 0, 4),
        ("0000 111", 2, 2), ("0000 101", 8, 1), ("1111 000", 9, 1),
        ("0000 01", EscapeValue, 0),
        ("1110 1", 0, 5), ("0001 01", 0, 6), ("1111 001", 1, 3), ("0010 0110", 3, 2),
        ("1111 010", 10, 1), ("0010 0001", 11, 1), ("0010 0101", 12, 1), ("0010 0100", 13, 1),
        ("0001 00", 0, 7), ("0010 0111", 1, 4), ("1111 1100", 2, 3), ("1111 1101", 4, 2),
        ("0000 0010 0", 5, 2), ("0000 0010 1", 14, 1), ("0000 0011 1", 15, 1), ("0000 0011 01", 16, 1),
        ("1111 011", 0, 8), ("1111 100", 0, 9), ("0010 0011", 0, 10), ("0010 0010", 0, 11),
        ("0010 0000", 1, 5), ("0000 0011 00", 2, 4), ("0000 0001 1100", 3, 3), ("0000 0001 0010", 4, 3),
        ("0000 0001 1110", 6, 2), ("0000 0001 0101", 7, 2), ("0000 0001 0001", 8, 2),
        ("0000 0001 1111", 17, 1), ("0000 0001 1010", 18, 1), ("0000 0001 1001", 19, 1),
        ("0000 0001 0111", 20, 1), ("0000 0001 0110", 21, 1),
        ("1111 1010", 0, 12), ("1111 1011", 0, 13), ("1111 1110", 0, 14), ("1111 1111", 0, 15),
        ("0000 0000 1011 0", 1, 6), ("0000 0000 1010 1", 1, 7), ("0000 0000 1010 0", 2, 5), ("0000 0000 1001 1", 3, 4),
        ("0000 0000 1001 0", 5, 3), ("0000 0000 1000 1", 9, 2), ("0000 0000 1000 0", 10, 2),
        ("0000 0000 1111 1", 22, 1), ("0000 0000 1111 0", 23, 1), ("0000 0000 1110 1", 24, 1),
        ("0000 0000 1110 0", 25, 1), ("0000 0000 1101 1", 26, 1),
        ("0000 0000 0111 11", 0, 16), ("0000 0000 0111 10", 0, 17), ("0000 0000 0111 01", 0, 18), ("0000 0000 0111 00", 0, 19),
        ("0000 0000 0110 11", 0, 20), ("0000 0000 0110 10", 0, 21), ("0000 0000 0110 01", 0, 22), ("0000 0000 0110 00", 0, 23),
        ("0000 0000 0101 11", 0, 24), ("0000 0000 0101 10", 0, 25), ("0000 0000 0101 01", 0, 26), ("0000 0000 0101 00", 0, 27),
        ("0000 0000 0100 11", 0, 28), ("0000 0000 0100 10", 0, 29), ("0000 0000 0100 01", 0, 30), ("0000 0000 0100 00", 0, 31),
        ("0000 0000 0011 000", 0, 32), ("0000 0000 0010 111", 0, 33), ("0000 0000 0010 110", 0, 34), ("0000 0000 0010 101", 0, 35),
        ("0000 0000 0010 100", 0, 36), ("0000 0000 0010 011", 0, 37), ("0000 0000 0010 010", 0, 38), ("0000 0000 0010 001", 0, 39),
        ("0000 0000 0010 000", 0, 40),
        ("0000 0000 0011 111", 1, 8), ("0000 0000 0011 110", 1, 9), ("0000 0000 0011 101", 1, 10), ("0000 0000 0011 100", 1, 11),
        ("0000 0000 0011 011", 1, 12), ("0000 0000 0011 010", 1, 13), ("0000 0000 0011 001", 1, 14),
        ("0000 0000 0001 0011", 1, 15), ("0000 0000 0001 0010", 1, 16), ("0000 0000 0001 0001", 1, 17), ("0000 0000 0001 0000", 1, 18),
        ("0000 0000 0001 0100", 6, 3), ("0000 0000 0001 1010", 11, 2), ("0000 0000 0001 1001", 12, 2), ("0000 0000 0001 1000", 13, 2),
        ("0000 0000 0001 0111", 14, 2), ("0000 0000 0001 0110", 15, 2), ("0000 0000 0001 0101", 16, 2),
        ("0000 0000 0001 1111", 27, 1), ("0000 0000 0001 1110", 28, 1), ("0000 0000 0001 1101", 29, 1),
        ("0000 0000 0001 1100", 30, 1), ("0000 0000 0001 1011", 31, 1),
    };

    /// <summary>
    /// These depend on the tables above being assigned first. Moving a table below its consumer
    /// would hand a null array to the constructor or to PackCoefficients.
    /// </summary>
    private static readonly VlcTable AddressIncrement = new VlcTable(TableB1, 11);
    private static readonly VlcTable TypeI = new VlcTable(TableB2, 8);
    private static readonly VlcTable TypeP = new VlcTable(TableB3, 8);
    private static readonly VlcTable TypeB = new VlcTable(TableB4, 8);
    private static readonly VlcTable Cbp = new VlcTable(TableB9, 9);
    private static readonly VlcTable Motion = new VlcTable(TableB10, 11);
    private static readonly VlcTable DmVectorTable = new VlcTable(TableB11, 2);
    private static readonly VlcTable DcLuma = new VlcTable(TableB12, 9);
    private static readonly VlcTable DcChroma = new VlcTable(TableB13, 10);
    private static readonly VlcTable CoefZero = new VlcTable(PackCoefficients(TableB14), 8);
    private static readonly VlcTable CoefOne = new VlcTable(PackCoefficients(TableB15), 8);

    /// <summary>
    /// Table zero is used for all coefficients of a block except a non-intra first one.
    /// </summary>
    private static readonly int[] FastZero = BuildFast(TableB14, false);
    /// <summary>
    /// This variant differs from FastZero only in its 512–1023 half, where "1s" decodes as run 0,
    /// level ±1 in place of EOB and "11s".
    /// </summary>
    private static readonly int[] FastZeroFirst = BuildFast(TableB14, true);
    /// <summary>
    /// No first-coefficient variant exists because table one has no special first code.
    /// </summary>
    private static readonly int[] FastOne = BuildFast(TableB15, false);
}
