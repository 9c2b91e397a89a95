/*
 * Decodes one 8x8 block of DCT coefficients into sample values. The intra path rebuilds the DC
 * from a per-component predictor. Both paths read run/level pairs through Vlc and dequantise each
 * one into its raster position through the scan table. They then apply mismatch control and one of
 * three inverse transforms. The add and put helpers write the 64 samples into a plane, clamped to
 * 0..255, either with SSE2 rows or with a scalar loop.
 */
using System;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using RennoRex.Codecs.Dsp;

namespace RennoRex.Codecs.Mpeg2;

// Block layer: DC differential plus run/level loop into a cleared block, dequantised
// per coefficient, then mismatch control and inverse transform.
internal static class BlockDecoder
{
    public static bool DecodeIntra(ref BitReader r, in PictureHeader p,
                                   ReadOnlySpan<byte> intraMatrix, int quantiserScale,
                                   Span<int> dcPredictor, int component, Span<short> block,
                                   bool exactIdct = false, bool simd = false)
    {
        // Cleared first because only coded positions are written below, so every skipped position
        // must read as zero.
        block.Clear();

        int size = component == 0 ? Vlc.DctDcSizeLuminance(ref r) : Vlc.DctDcSizeChrominance(ref r);
        int diff = 0;
        if (size != 0)
        {
            // The top bit of the size-bit value gives the sign. Example for size 3: half is 4,
            // value 5 gives +5, and value 2 gives 2 + 1 - 8 = -5.
            int half = 1 << (size - 1);
            int val = (int)r.ReadBits(size);
            diff = val >= half ? val : val + 1 - 2 * half;
        }

        int quantizedDc = dcPredictor[component] + diff;
        int dcBits = p.IntraDcPrecision + 8;
        // Rejected before the predictor is updated, so a failed block leaves the component's
        // predictor as it was. The allowed range is 0 to 2^(8 + precision) - 1.
        if (quantizedDc < 0 || quantizedDc >= (1 << dcBits))
            return false;
        dcPredictor[component] = quantizedDc;
        int sum = Dequant.IntraDc(quantizedDc, dcBits);
        block[0] = (short)sum;

        // The arrays hold zigzag scan order: zigzag[k] is the raster index of the k-th coefficient.
        var scan = p.AlternateScan ? Tables.AlternateScan : Tables.ZigzagScan;

        // Index 0 already holds the DC, so the first run counts from position 1.
        int index = 1;
        while (true)
        {
            if (!Vlc.DctCoefficient(ref r, p.IntraVlcFormat, first: false, out int run, out int level, out bool end))
                return false;
            if (end) break;
            index += run;
            // A run can push the index past the last coefficient; that fails the block instead of
            // indexing outside the scan table.
            if (index > 63) return false;

            // The weight belongs to the position being filled.
            int zz = scan[index];
            int coeff = Dequant.Coefficient(level, intraMatrix[zz], quantiserScale, intra: true);
            block[zz] = (short)coeff;
            sum += coeff;
            index++;
        }

        Dequant.MismatchControl(block, sum);
        Inverse(block, exactIdct, simd);
        return true;
    }

    public static bool DecodeNonIntra(ref BitReader r, in PictureHeader p,
                                      ReadOnlySpan<byte> nonIntraMatrix, int quantiserScale,
                                      Span<short> block, bool exactIdct = false, bool simd = false)
    {
        block.Clear();
        var scan = p.AlternateScan ? Tables.AlternateScan : Tables.ZigzagScan;
        int index = 0;
        int sum = 0;

        while (true)
        {
            // Only the block's first coefficient is read with first set, which lets the VLC layer
            // treat its start differently. Non-intra blocks never use the alternate intra table.
            if (!Vlc.DctCoefficient(ref r, table1: false, first: index == 0,
                                    out int run, out int level, out bool end))
                return false;
            if (end) break;
            index += run;
            if (index > 63) return false;
            int zz = scan[index];
            int coeff = Dequant.Coefficient(level, nonIntraMatrix[zz], quantiserScale, intra: false);
            block[zz] = (short)coeff;
            sum += coeff;
            index++;
        }

        Dequant.MismatchControl(block, sum);
        Inverse(block, exactIdct, simd);
        return true;
    }

    private static void Inverse(Span<short> block, bool exactIdct, bool simd)
    {
        // The exact transform takes priority over the SIMD one when both flags are set.
        if (exactIdct)
            Idct.InverseExact(block);
        else if (simd)
            IdctAvx2.Inverse(block);
        else
            Idct.Inverse(block);
    }

    public static void AddResidual(ReadOnlySpan<short> samples, byte[] plane, int offset,
                                   int stride, bool simd)
    {
        if (simd)
        {
            // The vector loop touches rows from offset to offset + 7*stride, 8 bytes each, so the
            // whole span is checked up front. The uint cast also turns a negative offset into a
            // failing value.
            if ((uint)offset > (uint)plane.Length || (uint)(offset + 7 * stride + 8) > (uint)plane.Length ||
                samples.Length < 64)
                throw new ArgumentOutOfRangeException(nameof(offset));
            for (int y = 0; y < 8; y++)
            {
                int dst = offset + y * stride;
                // Widens the 8 predicted bytes to 16 bits and adds the residual row.
                // PackUnsignedSaturate clamps the sums to 0..255, matching the scalar path, and
                // only the low 8 bytes are stored.
                var sum = Sse2.UnpackLow(Simd.Load8(plane, dst), Vector128<byte>.Zero)
                          .AsInt16() + Vector128.Create(samples.Slice(y * 8, 8));
                Simd.Store8(plane, dst, Sse2.PackUnsignedSaturate(sum, sum));
            }
            return;
        }
        AddResidual(samples, plane, offset, stride);
    }

    public static void AddResidual(ReadOnlySpan<short> samples, Span<byte> plane, int offset, int stride)
    {
        for (int y = 0; y < 8; y++)
        {
            var row = plane.Slice(offset + y * stride, 8);
            var res = samples.Slice(y * 8, 8);
            for (int x = 0; x < 8; x++)
            {
                int v = row[x] + res[x];
                // Example: 250 + 10 becomes 255, and 3 - 7 becomes 0.
                row[x] = (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
            }
        }
    }

    public static void PutIntra(ReadOnlySpan<short> samples, byte[] plane, int offset, int stride, bool simd)
    {
        if (simd)
        {
            if ((uint)offset > (uint)plane.Length || (uint)(offset + 7 * stride + 8) > (uint)plane.Length ||
                samples.Length < 64)
                throw new ArgumentOutOfRangeException(nameof(offset));
            for (int y = 0; y < 8; y++)
            {
                var v = Vector128.Create(samples.Slice(y * 8, 8));
                // Intra samples have no prediction, so they are saturated straight into the plane.
                Simd.Store8(plane, offset + y * stride, Sse2.PackUnsignedSaturate(v, v));
            }
            return;
        }
        PutIntra(samples, plane, offset, stride);
    }

    public static void PutIntra(ReadOnlySpan<short> samples, Span<byte> plane, int offset, int stride)
    {
        for (int y = 0; y < 8; y++)
        {
            var row = plane.Slice(offset + y * stride, 8);
            var res = samples.Slice(y * 8, 8);
            for (int x = 0; x < 8; x++)
            {
                int v = res[x];
                row[x] = (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
            }
        }
    }
}
