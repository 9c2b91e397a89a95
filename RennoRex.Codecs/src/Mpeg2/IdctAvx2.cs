namespace RennoRex.Codecs.Mpeg2;

using System;
using System.Runtime.Intrinsics;

/// <summary>
/// The separable IDCT of <see cref="Idct.Inverse" /> on 256-bit vectors, four lines of a pass at a time in double precision: the row pass
/// rounds to the same 2^20 scale, the column pass to whole samples clamped to [-256, 255].
/// </summary>
internal static class IdctAvx2
{
    private static readonly double H1 = Idct.H1, H2 = Idct.H2, H3 = Idct.H3, H4 = Idct.H4, H5 = Idct.H5, H6 = Idct.H6, H7 = Idct.H7;

    public static void Inverse(Span<short> block)
    {
        if (!Vector256.IsHardwareAccelerated)
        {
            Idct.Inverse(block);
            return;
        }

        // Each pass reads line i's coefficient k at [k * 8 + i], so the lines run across the vector lanes.
        Span<double> input = stackalloc double[64];
        Span<double> output = stackalloc double[64];

        for (var i = 0; i < 8; i++)
        {
            for (var k = 0; k < 8; k++)
            {
                input[(k * 8) + i] = block[(i * 8) + k];
            }
        }

        Pass(input, output, 1 << (Idct.RowShift - 1), 1.0 / (1 << Idct.RowShift));

        // The rows' outputs become the columns' coefficients.
        for (var i = 0; i < 8; i++)
        {
            for (var k = 0; k < 8; k++)
            {
                input[(k * 8) + i] = output[(i * 8) + k];
            }
        }

        Pass(input, output, 1L << (Idct.ColumnShift - 1), 1.0 / (1L << Idct.ColumnShift));

        for (var i = 0; i < 64; i++)
        {
            var value = output[i];
            block[i] = (short)(value > 255 ? 255 : value < -256 ? -256 : value);
        }
    }

    /// <summary>One 1-D pass over eight lines - output n of line i goes to [n * 8 + i], rounded down after adding <paramref name="half" />.</summary>
    private static void Pass(ReadOnlySpan<double> c, Span<double> d, double half, double scale)
    {
        for (var lane = 0; lane < 8; lane += 4)
        {
            var c0 = Vector256.Create(c.Slice(lane, 4));
            var c1 = Vector256.Create(c.Slice(8 + lane, 4));
            var c2 = Vector256.Create(c.Slice(16 + lane, 4));
            var c3 = Vector256.Create(c.Slice(24 + lane, 4));
            var c4 = Vector256.Create(c.Slice(32 + lane, 4));
            var c5 = Vector256.Create(c.Slice(40 + lane, 4));
            var c6 = Vector256.Create(c.Slice(48 + lane, 4));
            var c7 = Vector256.Create(c.Slice(56 + lane, 4));

            var a1 = H4 * (c0 + c4);
            var a2 = H4 * (c0 - c4);
            var a3 = (H2 * c2) + (H6 * c6);
            var a4 = (H6 * c2) - (H2 * c6);

            var e1 = a1 + a3;
            var e2 = a1 - a3;
            var e3 = a2 + a4;
            var e4 = a2 - a4;

            var o1 = (H1 * c1) + (H3 * c3) + (H5 * c5) + (H7 * c7);
            var o2 = (H3 * c1) - (H7 * c3) - (H1 * c5) - (H5 * c7);
            var o3 = (H5 * c1) - (H1 * c3) + (H7 * c5) + (H3 * c7);
            var o4 = (H7 * c1) - (H5 * c3) + (H3 * c5) - (H1 * c7);

            Store(e1 + o1, d, 0, lane, half, scale);
            Store(e1 - o1, d, 7, lane, half, scale);
            Store(e3 + o2, d, 1, lane, half, scale);
            Store(e3 - o2, d, 6, lane, half, scale);
            Store(e4 + o3, d, 2, lane, half, scale);
            Store(e4 - o3, d, 5, lane, half, scale);
            Store(e2 + o4, d, 3, lane, half, scale);
            Store(e2 - o4, d, 4, lane, half, scale);
        }
    }

    private static void Store(Vector256<double> value, Span<double> d, int n, int lane, double half, double scale)
        => Vector256.Floor((value + Vector256.Create(half)) * scale).CopyTo(d.Slice((n * 8) + lane, 4));
}
