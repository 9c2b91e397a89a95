/*
 * Turns an 8x8 block of DCT coefficients, stored row-major, back into sample values in place.
 * Inverse works in 64-bit fixed point. Its row pass writes rows scaled by 2^20 into a stack
 * buffer, and its column pass then rescales, rounds and clamps the result into the block.
 * InverseReference runs the same separable transform in doubles with no rounding, and InverseExact
 * rounds and clamps that with Output's rule.
 */
using System;
using System.Runtime.Intrinsics;

namespace RennoRex.Codecs.Mpeg2;

/// <summary>
/// 8x8 inverse DCT using fixed-point integer arithmetic (Chen-Wang decomposition),
/// plus a floating point reference transform.
/// </summary>
internal static class Idct
{
    /// <summary>
    /// Each H constant carries a scale of 2^26, and row results keep 2^20 of it after the shift of
    /// 6, so every column product carries 2^46, which ColumnShift removes.
    /// </summary>
    internal const int ConstBits = 26;
    internal const int RowBits = 20;
    internal const int RowShift = 6;
    internal const int ColumnShift = RowBits + ConstBits;

    internal static readonly long H1 = Constant(1);
    internal static readonly long H2 = Constant(2);
    internal static readonly long H3 = Constant(3);
    internal static readonly long H4 = Constant(4);
    internal static readonly long H5 = Constant(5);
    internal static readonly long H6 = Constant(6);
    internal static readonly long H7 = Constant(7);

    /// <summary>
    /// This is cos(kπ/16) halved, which folds the transform's 1/2 factor into each multiplier; H4
    /// equals the u = 0 basis weight 1/(2√2).
    /// </summary>
    private static long Constant(int k) =>
        (long)Math.Round(Math.Cos(k * Math.PI / 16) / 2 * (1L << ConstBits));

    /// <summary>
    /// The block needs at least 64 coefficients; the row pass reads all of it before the column
    /// pass overwrites it.
    /// </summary>
    public static void Inverse(Span<short> block)
    {
        const long rounder = 1L << (RowShift - 1);
        Span<long> temp = stackalloc long[64];

        for (int row = 0; row < 8; row++)
        {
            var source = block.Slice(row * 8, 8);
            var target = temp.Slice(row * 8, 8);
            long b0 = source[0], b1 = source[1], b2 = source[2], b3 = source[3];
            long b4 = source[4], b5 = source[5], b6 = source[6], b7 = source[7];

            // When only the DC term is set, every even sum reduces to H4·b0 and every odd sum to
            // zero, so this shortcut gives the same eight values as the full path.
            if ((b1 | b2 | b3 | b4 | b5 | b6 | b7) == 0)
            {
                long dc = (H4 * b0 + rounder >> RowShift);
                target.Fill(dc);
                continue;
            }

            // The even sums m0, m2, m3 and m1 serve outputs 0 to 3 and their mirrors 7 to 4; o0 to
            // o3 are added for 0 to 3 and subtracted for the mirrors, because odd cosines change
            // sign from x to 7-x.
            long x0 = H4 * (b0 + b4), x1 = H4 * (b0 - b4);
            long a0 = H2 * b2 + H6 * b6, a1 = H6 * b2 - H2 * b6;
            long m0 = x0 + a0, m1 = x0 - a0, m2 = x1 + a1, m3 = x1 - a1;
            long o0 = H1 * b1 + H3 * b3 + H5 * b5 + H7 * b7;
            long o1 = H3 * b1 - H7 * b3 - H1 * b5 - H5 * b7;
            long o2 = H5 * b1 - H1 * b3 + H7 * b5 + H3 * b7;
            long o3 = H7 * b1 - H5 * b3 + H3 * b5 - H1 * b7;

            // The shift binds looser than the addition, so the whole rounded sum is shifted.
            target[0] = m0 + o0 + rounder >> RowShift;
            target[7] = m0 - o0 + rounder >> RowShift;
            target[1] = m2 + o1 + rounder >> RowShift;
            target[6] = m2 - o1 + rounder >> RowShift;
            target[2] = m3 + o2 + rounder >> RowShift;
            target[5] = m3 - o2 + rounder >> RowShift;
            target[3] = m1 + o3 + rounder >> RowShift;
            target[4] = m1 - o3 + rounder >> RowShift;
        }

        // For example, a lone DC of 8 leaves row 0 near 2.83·2^20 and the other rows zero, so each
        // output here is about 2^46, which Output turns into 1.
        for (int column = 0; column < 8; column++)
        {
            long c0 = temp[column], c1 = temp[8 + column], c2 = temp[16 + column], c3 = temp[24 + column];
            long c4 = temp[32 + column], c5 = temp[40 + column], c6 = temp[48 + column], c7 = temp[56 + column];

            long x0 = H4 * (c0 + c4), x1 = H4 * (c0 - c4);
            long a0 = H2 * c2 + H6 * c6, a1 = H6 * c2 - H2 * c6;
            long m0 = x0 + a0, m1 = x0 - a0, m2 = x1 + a1, m3 = x1 - a1;
            long o0 = H1 * c1 + H3 * c3 + H5 * c5 + H7 * c7;
            long o1 = H3 * c1 - H7 * c3 - H1 * c5 - H5 * c7;
            long o2 = H5 * c1 - H1 * c3 + H7 * c5 + H3 * c7;
            long o3 = H7 * c1 - H5 * c3 + H3 * c5 - H1 * c7;

            block[column] = Output(m0 + o0);
            block[56 + column] = Output(m0 - o0);
            block[8 + column] = Output(m2 + o1);
            block[48 + column] = Output(m2 - o1);
            block[16 + column] = Output(m3 + o2);
            block[40 + column] = Output(m3 - o2);
            block[24 + column] = Output(m1 + o3);
            block[32 + column] = Output(m1 - o3);
        }
    }

    /// <summary>
    /// The exact transform rounded to nearest (halves upward)
    /// and clamped to [-256, 255].
    /// </summary>
    public static void InverseExact(Span<short> block)
    {
        Span<double> output = stackalloc double[64];
        InverseReference(block, output);
        for (int i = 0; i < 64; i++)
        {
            double value = Math.Floor(output[i] + 0.5);
            block[i] = (short)(value > 255 ? 255 : value < -256 ? -256 : value);
        }
    }

    private static short Output(long acc)
    {
        // Adding 2^45, half the scale, before the arithmetic shift rounds to nearest with halves
        // going up, negative sums included.
        long value = (acc + (1L << 45)) >> ColumnShift;
        return (short)(value > 255 ? 255 : value < -256 ? -256 : value);
    }

    private static readonly double[] Basis = BuildBasis();

    /// <summary>
    /// Entry [x*8+u] holds cos((2x+1)uπ/16)/2 for sample x and frequency u, and u = 0 is also
    /// scaled by 1/√2.
    /// </summary>
    private static double[] BuildBasis()
    {
        var basis = new double[64];
        for (int x = 0; x < 8; x++)
        {
            for (int u = 0; u < 8; u++)
            {
                basis[x * 8 + u] = (u == 0 ? 1 / Math.Sqrt(2) : 1) / 2 *
                                   Math.Cos((2 * x + 1) * u * Math.PI / 16);
            }
        }
        return basis;
    }

    /// <summary>Floating point reference inverse DCT.</summary>
    public static void InverseReference(ReadOnlySpan<short> block, Span<double> output)
    {
        Span<double> tmp = stackalloc double[64];
        // In this loop u indexes the output sample and v the frequency, which matches the table's
        // layout.
        for (int r = 0; r < 8; r++)
        {
            for (int u = 0; u < 8; u++)
            {
                double sum = 0;
                for (int v = 0; v < 8; v++)
                {
                    sum += Basis[u * 8 + v] * block[r * 8 + v];
                }
                tmp[r * 8 + u] = sum;
            }
        }
        for (int c = 0; c < 8; c++)
        {
            for (int x = 0; x < 8; x++)
            {
                double sum = 0;
                for (int u = 0; u < 8; u++)
                {
                    sum += Basis[x * 8 + u] * tmp[u * 8 + c];
                }
                output[x * 8 + c] = sum;
            }
        }
    }
}
