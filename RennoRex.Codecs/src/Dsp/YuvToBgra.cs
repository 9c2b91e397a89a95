namespace RennoRex.Codecs.Dsp;

/// <summary>Converts a BT.601 video-range YUV 4:2:0 picture to padded 8 bit BGRA, with area averaged scaling.</summary>
/// <remarks>
/// The conversion is fixed point from BT.601 coefficients scaled by 2^16, applied to samples filtered to 1/256 precision,
/// with a 24 bit shift, so the video range ends, 16 and 235, convert to 0 and 255. Chroma is sampled at half resolution
/// on each axis; horizontally its footprint is offset by half a luma pixel.
///
/// An axis whose source is more than twice the destination is scaled by area: each source pixel is weighted by its overlap
/// with the destination pixel's footprint. Otherwise the axis is bilinear in 1/65536 pixel steps. A source area 32768 times
/// the destination area or more is rejected.
/// </remarks>
public static class YuvToBgra
{
    /// <summary>
    /// 2^16 times 255 / 219, the video-range luma gain. The chroma factors below use the same 2^16
    /// scale.
    /// </summary>
    private static readonly long FixY = (long)Math.Round(76309.04109589041); // 1.1643835616438356 * 2^16
    private static readonly long FixRv = (long)Math.Round(104597.21142857145); // 1.596026785714286 * 2^16
    private static readonly long FixBu = (long)Math.Round(132201.32571428572); // 2.017232142857143 * 2^16
    private static readonly long FixGu = (long)Math.Round(25674.533443660257); // 0.3917622900949136 * 2^16
    private static readonly long FixGv = (long)Math.Round(53278.64772937455); // 0.8129676472377708 * 2^16
    private const double Kr = 0.299, Kb = 0.114, Kg = 0.5870000000000001;
    private const double CY = 1.1643835616438356;
    private const double CRr = 1.596026785714286;
    private const double CBb = 2.017232142857143;
    private const double CBg = 0.3917622900949136;
    private const double CRg = 0.8129676472377708;

    /// <summary>Converts, scales and writes a padded 8 bit BGRA picture.</summary>
    public static void Convert(
        ReadOnlySpan<byte> y, int yStride,
        ReadOnlySpan<byte> u, int uStride,
        ReadOnlySpan<byte> v, int vStride,
        int srcWidth, int srcHeight,
        Span<byte> bgra, int dstStride, int dstWidth, int dstHeight)
    {
        if (srcWidth <= 0 || srcHeight <= 0)
        {
            throw new ArgumentException("Source size must be positive.");
        }

        if (dstWidth <= 0 || dstHeight <= 0)
        {
            throw new ArgumentException("Destination size must be positive.");
        }

        // Chroma sizes round up for odd sizes, so width 5 gives 3. The sum is taken in long so
        // int.MaxValue does not overflow.
        int cw = (int)((srcWidth + 1L) / 2), ch = (int)((srcHeight + 1L) / 2);
        Check(y.Length, yStride, srcWidth, srcHeight, "Y plane");
        Check(u.Length, uStride, cw, ch, "U plane");
        Check(v.Length, vStride, cw, ch, "V plane");
        Check(bgra.Length, dstStride, (long)dstWidth * 4, dstHeight, "BGRA output");
        // This keeps num << 8 in Sample, about 255 * 256 * den with den near the area ratio times
        // 2^32, within a long.
        if ((long)srcWidth * srcHeight >= 32768L * dstWidth * dstHeight)
        {
            throw new ArgumentException("Reduction ratio is too large (source area over 32768 times the destination area).");
        }

        // An axis is area averaged only when it is reduced more than 2 times; otherwise it is
        // bilinear.
        bool areaX = srcWidth > 2L * dstWidth, areaY = srcHeight > 2L * dstHeight;
        for (int dy = 0; dy < dstHeight; dy++)
        {
            // Footprint of the destination row in 16.16 source coordinates.
            long lo = (long)dy * srcHeight * 65536 / dstHeight, hi = (long)(dy + 1) * srcHeight * 65536 / dstHeight;
            var ay = new Axis(lo, hi, srcHeight, areaY);
            // Halving 16.16 luma coordinates gives chroma coordinates.
            var cay = new Axis(lo >> 1, hi >> 1, ch, areaY);
            int outRow = dy * dstStride;
            for (int dx = 0; dx < dstWidth; dx++)
            {
                long lox = (long)dx * srcWidth * 65536 / dstWidth, hix = (long)(dx + 1) * srcWidth * 65536 / dstWidth;
                var ax = new Axis(lox, hix, srcWidth, areaX);
                // The footprint shifts by half a luma pixel (32768) before halving into chroma
                // coordinates.
                var cax = new Axis((lox + 32768) >> 1, (hix + 32768) >> 1, cw, areaX);

                // Samples are in 1/256 units, so the offsets are 16 and 128 times 256.
                long ys = Sample(y, yStride, in ax, in ay) - 4096; // 16 * 256
                long us = Sample(u, uStride, in cax, in cay) - 32768; // 128 * 256
                long vs = Sample(v, vStride, in cax, in cay) - 32768;
                // Coefficients (2^16) times samples (2^8) scale by 2^24, and 2^23 rounds the
                // shift. For example, Y 235 gives 254.9999, which becomes 255.
                long t = FixY * ys + (1 << 23);
                int r = Clamp((t + (FixRv * vs)) >> 24);
                int g = Clamp((t - (FixGu * us) - (FixGv * vs)) >> 24);
                int blue = Clamp((t + (FixBu * us)) >> 24);

                int i = outRow + (dx * 4);
                bgra[i] = (byte)blue;
                bgra[i + 1] = (byte)g;
                bgra[i + 2] = (byte)r;
                bgra[i + 3] = 255;
            }
        }
    }

    private static void Check(int length, int stride, long width, int height, string what)
    {
        if (stride < width)
        {
            throw new ArgumentException(what + ": stride is smaller than the row.");
        }

        // The last row needs only width bytes, not a full stride.
        long need = ((long)(height - 1) * stride) + width;
        if (length < need)
        {
            throw new ArgumentException(what + ": span is too short for its size and stride.");
        }
    }

    private static int Clamp(long v)
    {
        return v < 0 ? 0 : (v > 255 ? 255 : (int)v);
    }

    /// <summary>Filters one component over the footprint of both axes and returns it in 1/256 units, rounded.</summary>
    private static long Sample(ReadOnlySpan<byte> p, int stride, in Axis ax, in Axis ay)
    {
        long num = 0;
        for (int r = 0; r < ay.Count; r++)
        {
            int row = ay.First + r;
            long wy = ay.Weight(row);
            // Clamped edge rows can have zero overlap.
            if (wy == 0)
            {
                continue;
            }

            int ri = row * stride;
            long sum = 0;
            for (int c = 0; c < ax.Count; c++)
            {
                int col = ax.First + c;
                sum += p[ri + col] * ax.Weight(col);
            }

            num += sum * wy;
        }

        long den = ax.Total * ay.Total;
        // The weights are never negative, so adding den / 2 rounds half up.
        return ((num << 8) + (den >> 1)) / den; // weighted mean * 256 with rounding
    }

    /// <summary>Weights of the source pixels under one destination pixel along one axis.</summary>
    /// <remarks>
    /// Area mode weights the source pixels of the footprint [Lo, Hi) (in 16.16 source coordinates, clamped to the source)
    /// by overlap length. Bilinear mode puts the destination pixel center at the middle of the footprint minus half a pixel,
    /// in 1/65536 units; it touches at most two source pixels.
    /// </remarks>
    private readonly struct Axis
    {
        public readonly int First, Count;
        public readonly bool Area;
        public readonly long Lo, Hi, Frac, Total;

        public Axis(long lo, long hi, int size, bool area)
        {
            Area = area;
            long unit = (long)size << 16;
            if (area)
            {
                // Clamping keeps the footprint inside the source and at least 1/65536 wide, so
                // Total is never 0. For example, [1.5, 3.25) pixels gives First 1, Count 3 and
                // weights 32768, 65536 and 16384.
                lo = Math.Clamp(lo, 0, unit - 1);
                hi = Math.Clamp(hi, lo + 1, unit);
                Lo = lo;
                Hi = hi;
                Frac = 0;
                First = (int)(lo >> 16);
                Count = (int)(((hi - 1) >> 16) - First + 1);
                Total = hi - lo;
            }
            else
            {
                // Half a pixel is subtracted so that the center maps onto pixel centers.
                long pos = ((lo + hi) >> 1) - 32768;
                long i = pos >> 16, f = pos & 65535;
                int a = (int)Math.Clamp(i, 0, size - 1), b = (int)Math.Clamp(i + 1, 0, size - 1);
                Lo = Hi = 0;
                First = a;
                // A center exactly on a pixel, or clamped at an edge, uses one pixel at full
                // weight.
                Count = (f == 0 || a == b) ? 1 : 2;
                Frac = Count == 1 ? 0 : f;
                Total = 65536;
            }
        }

        public long Weight(int i)
        {
            if (Area)
            {
                long a = Math.Max(Lo, (long)i << 16), b = Math.Min(Hi, (long)(i + 1) << 16);
                return b <= a ? 0 : b - a;
            }

            if (Count == 1)
            {
                return 65536;
            }

            // Frac goes to the second pixel, First + 1.
            return i == First ? 65536 - Frac : Frac;
        }
    }
}
