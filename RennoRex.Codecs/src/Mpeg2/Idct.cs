/*
 * Turns an 8x8 block of MPEG-2 coefficients, stored row-major in a span of shorts, back into
 * sample values in place. Inverse works in 64-bit fixed point, using cosine constants H1–H7 that
 * are built once. InverseExact runs the double-precision InverseReference over the cached Basis
 * table. Both transform each row, then each column of the row results, round halves upward and
 * clamp to [-256, 255], so their outputs can be compared value for value.
 */
using System;

namespace RennoRex.Codecs.Mpeg2;

internal static class Idct
{
    internal const int ConstBits = 26;
    internal const int RowBits = 20;
    internal const int RowShift = 6;
    /// <summary>
    /// Row results keep 2^20 scale (26 - 6) and column products add another 2^26, so shifting by 46
    /// returns to whole sample units.
    /// </summary>
    internal const int ColumnShift = 46;

    internal static readonly long H1 = Constant(1);
    internal static readonly long H2 = Constant(2);
    internal static readonly long H3 = Constant(3);
    internal static readonly long H4 = Constant(4);
    internal static readonly long H5 = Constant(5);
    internal static readonly long H6 = Constant(6);
    internal static readonly long H7 = Constant(7);

    /// <summary>
    /// Each Hk is at most 2^25, since the cosine is at most 1 and is halved; H4 is cos(π/4)/2,
    /// about 0.354.
    /// </summary>
    private static long Constant(int k) =>
        (long)Math.Round(Math.Cos(k * Math.PI / 16.0) / 2.0 * (1L << ConstBits));

    // MPEG-2 IDCT: an 8x8 transform as two passes (rows, then columns) computed in
    // 64-bit fixed point. The constants are derived as round-to-nearest half-scaled cosines.
    public static void Inverse(Span<short> block)
    {
        // The row pass writes only to this workspace, and block changes only in the column pass; a
        // block shorter than 64 makes a row Slice throw before anything in it is modified.
        Span<long> workspace = stackalloc long[64];

        for (int i = 0; i < 8; i++)
        {
            Span<short> row = block.Slice(i * 8, 8);
            Span<long> destination = workspace.Slice(i * 8, 8);

            long c0 = row[0], c1 = row[1], c2 = row[2], c3 = row[3];
            long c4 = row[4], c5 = row[5], c6 = row[6], c7 = row[7];

            // With c1..c7 all zero, the full butterfly below reduces to H4·c0 at every position,
            // so filling gives the identical result with fewer multiplies.
            if ((c1 | c2 | c3 | c4 | c5 | c6 | c7) == 0)
            {
                // Only the DC coefficient is non-zero.
                long dc = (H4 * c0 + (1 << (RowShift - 1))) >> RowShift;
                destination.Fill(dc);
                continue;
            }

            // The even half combines c0, c4, c2 and c6, and the odd half combines c1, c3, c5 and
            // c7; outputs j and 7-j share one even sum and differ only in the sign of the odd sum.
            long a1 = H4 * (c0 + c4);
            long a2 = H4 * (c0 - c4);
            long a3 = H2 * c2 + H6 * c6;
            long a4 = H6 * c2 - H2 * c6;

            long evenPart1 = a1 + a3;
            long evenPart2 = a1 - a3;
            long evenPart3 = a2 + a4;
            long evenPart4 = a2 - a4;

            long oddPart1 = H1 * c1 + H3 * c3 + H5 * c5 + H7 * c7;
            long oddPart2 = H3 * c1 - H7 * c3 - H1 * c5 - H5 * c7;
            long oddPart3 = H5 * c1 - H1 * c3 + H7 * c5 + H3 * c7;
            long oddPart4 = H7 * c1 - H5 * c3 + H3 * c5 - H1 * c7;

            // Adding 2^(RowShift-1) before the arithmetic shift rounds to nearest, with halves
            // going upward.
            destination[0] = (evenPart1 + oddPart1 + (1 << (RowShift - 1))) >> RowShift;
            destination[7] = (evenPart1 - oddPart1 + (1 << (RowShift - 1))) >> RowShift;
            destination[1] = (evenPart3 + oddPart2 + (1 << (RowShift - 1))) >> RowShift;
            destination[6] = (evenPart3 - oddPart2 + (1 << (RowShift - 1))) >> RowShift;
            destination[2] = (evenPart4 + oddPart3 + (1 << (RowShift - 1))) >> RowShift;
            destination[5] = (evenPart4 - oddPart3 + (1 << (RowShift - 1))) >> RowShift;
            destination[3] = (evenPart2 + oddPart4 + (1 << (RowShift - 1))) >> RowShift;
            destination[4] = (evenPart2 - oddPart4 + (1 << (RowShift - 1))) >> RowShift;
        }

        // The column pass reads each workspace column, has no DC shortcut, and writes final
        // samples into block in the same mirrored order.
        for (int i = 0; i < 8; i++)
        {
            long d0 = workspace[i];
            long d1 = workspace[8 + i];
            long d2 = workspace[16 + i];
            long d3 = workspace[24 + i];
            long d4 = workspace[32 + i];
            long d5 = workspace[40 + i];
            long d6 = workspace[48 + i];
            long d7 = workspace[56 + i];

            long a1 = H4 * (d0 + d4);
            long a2 = H4 * (d0 - d4);
            long a3 = H2 * d2 + H6 * d6;
            long a4 = H6 * d2 - H2 * d6;

            long evenPart1 = a1 + a3;
            long evenPart2 = a1 - a3;
            long evenPart3 = a2 + a4;
            long evenPart4 = a2 - a4;

            long oddPart1 = H1 * d1 + H3 * d3 + H5 * d5 + H7 * d7;
            long oddPart2 = H3 * d1 - H7 * d3 - H1 * d5 - H5 * d7;
            long oddPart3 = H5 * d1 - H1 * d3 + H7 * d5 + H3 * d7;
            long oddPart4 = H7 * d1 - H5 * d3 + H3 * d5 - H1 * d7;

            // Worked case: a block holding only a DC of 80 gives row values near 80·0.354·2^20,
            // and the column pass multiplies by about 0.354·2^26 again, so every sample comes out
            // as 80/8 = 10.
            block[i] = Output(evenPart1 + oddPart1);
            block[56 + i] = Output(evenPart1 - oddPart1);
            block[8 + i] = Output(evenPart3 + oddPart2);
            block[48 + i] = Output(evenPart3 - oddPart2);
            block[16 + i] = Output(evenPart4 + oddPart3);
            block[40 + i] = Output(evenPart4 - oddPart3);
            block[24 + i] = Output(evenPart2 + oddPart4);
            block[32 + i] = Output(evenPart2 - oddPart4);
        }
    }

    // Floating-point reference transform, rounded to nearest and clamped to [-256, 255].
    public static void InverseExact(Span<short> block)
    {
        Span<double> output = stackalloc double[64];
        InverseReference(block, output);
        for (int i = 0; i < 64; i++)
        {
            // Flooring value + 0.5 rounds halves upward, matching the offset added before the
            // shift in Output.
            double value = Math.Floor(output[i] + 0.5);
            block[i] = (short)(value > 255 ? 255 : value < -256 ? -256 : value);
        }
    }

    private static short Output(long acc)
    {
        // 35184372088832 is 2^45, half of 2^ColumnShift, so the shift rounds to nearest.
        long value = (acc + (35184372088832L)) >> ColumnShift;
        return (short)(value > 255 ? 255 : value < -256 ? -256 : value);
    }

    // cos((2n+1) k π/16) orthonormal basis, indexed [n*8+k].
    private static readonly double[] Basis = BuildBasis();

    private static double[] BuildBasis()
    {
        var basis = new double[64];
        for (int n = 0; n < 8; n++)
        {
            for (int k = 0; k < 8; k++)
            {
                // Only k = 0 gets the 1/√2 factor; with the /2 this gives a DC weight of 1/√8,
                // equal to H4's cos(π/4)/2.
                basis[n * 8 + k] = (k == 0 ? 1.0 / Math.Sqrt(2) : 1.0) / 2.0
                    * Math.Cos((2 * n + 1) * k * Math.PI / 16.0);
            }
        }

        return basis;
    }

    public static void InverseReference(ReadOnlySpan<short> block, Span<double> output)
    {
        Span<double> temp = stackalloc double[64];
        // Row u of temp is the 1-D inverse of block row u, summing over frequency k for each
        // position n.
        for (int u = 0; u < 8; u++)
        {
            for (int n = 0; n < 8; n++)
            {
                double sum = 0;
                for (int k = 0; k < 8; k++)
                {
                    sum += Basis[n * 8 + k] * block[u * 8 + k];
                }

                temp[u * 8 + n] = sum;
            }
        }

        // Each column n of temp is transformed over frequency u into position x, so rows come
        // first, as in Inverse.
        for (int n = 0; n < 8; n++)
        {
            for (int x = 0; x < 8; x++)
            {
                double sum = 0;
                for (int u = 0; u < 8; u++)
                {
                    sum += Basis[x * 8 + u] * temp[u * 8 + n];
                }

                output[x * 8 + n] = sum;
            }
        }
    }
}
