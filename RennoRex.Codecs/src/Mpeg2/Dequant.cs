using System;
using System.Runtime.CompilerServices;

namespace RennoRex.Codecs.Mpeg2;

// Saturation bounds are asymmetric, and each coefficient is saturated before it enters
// the mismatch-control sum.
internal static class Dequant
{
    /// <summary>
    /// Expects quantised levels in raster order to match the matrix. intraDcPrecision is given in
    /// bits, 8 to 11.
    /// </summary>
    public static void Apply(Span<short> block, ReadOnlySpan<byte> matrix, int quantiserScale,
                             bool intra, int intraDcPrecision)
    {
        int sum = 0;
        int start = 0;
        if (intra)
        {
            int dc = IntraDc(block[0], intraDcPrecision);
            block[0] = (short)dc;
            sum = dc;
            start = 1;
        }
        for (int i = start; i < 64; i++)
        {
            int qf = block[i];
            // Zero levels stay zero and add nothing to the sum.
            if (qf == 0) continue;
            int f = Coefficient(qf, matrix[i], quantiserScale, intra);
            block[i] = (short)f;
            sum += f;
        }
        MismatchControl(block, sum);
    }

    // The DC multiplier is 8 >> (bits - 8): 8, 4, 2 or 1 for 8 to 11 bits of precision.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int IntraDc(int qf, int intraDcPrecision)
        => Saturate(qf * (8 >> (intraDcPrecision - 8)));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Coefficient(int qf, int weight, int quantiserScale, bool intra)
    {
        // Non-intra levels move half a step toward their sign before weighting, and the division
        // truncates toward zero. For example, qf -7 with weight 16 and scale 3 gives -15*48/32 =
        // -22, truncated from -22.5.
        int sign = intra ? 0 : qf > 0 ? 1 : -1;
        return Saturate((2 * qf + sign) * weight * quantiserScale / 32);
    }

    // Toggle bit 0 of the last coefficient when the sum is even; (sum & 1) also holds
    // for negative sums in two's complement.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void MismatchControl(Span<short> block, int sum)
    {
        if ((sum & 1) == 0)
            block[63] = (short)((block[63] & 1) != 0 ? block[63] - 1 : block[63] + 1);
    }

    private static int Saturate(int f) => f > 2047 ? 2047 : f < -2048 ? -2048 : f;
}
