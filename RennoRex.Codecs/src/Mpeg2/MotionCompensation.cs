/*
 * Builds inter-macroblock predictions by copying or half-pixel averaging blocks from a
 * border-replicated reference picture into a destination picture. PredictFrame and PredictField
 * work out the luma block position and destination index, derive the chroma vectors with
 * MotionVectors.ChromaVector, and call Block once for each of the Y, U and V planes. Block hands
 * each plane either to the portable loop or to the SSE2/AVX2 loops, and both clamp the source
 * column into the border and the source lines through Row. When average is set, the new prediction
 * is averaged with rounding into what dst already holds, so that pass relies on an earlier
 * prediction being there.
 */
namespace RennoRex.Codecs.Mpeg2;

using System;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using RennoRex.Codecs.Dsp;

/// <summary>
/// Half-pixel motion-compensated prediction of inter macroblocks from a reference picture whose borders are replicated, see
/// <see cref="Picture.ReplicateEdges" />: 16 x 16 luma over 8 x 8 chroma blocks in frame prediction, 16 x 8 over 8 x 4 blocks on alternate lines in
/// field prediction.
/// </summary>
internal static class MotionCompensation
{
    public static void PredictFrame(Picture dst, int mbX, int mbY, Picture reference, int mvx, int mvy, bool average, bool simd)
    {
        var x = mbX * 16;
        var y = mbY * 16;

        // Field -1 reads frame lines, and the destination steps one full stride per row.
        Block(reference.Y, reference.Stride, reference.YOffset, reference.Width, reference.Height, Picture.Border, x, y, mvx, mvy, 16, 16, -1,
            dst.Y, dst.YOffset + (y * dst.Stride) + x, dst.Stride, average, simd);

        // Truncating division toward zero, e.g. a luma mvx of -3 gives a chroma mvx of -1, and 5
        // gives 2.
        var cmvx = MotionVectors.ChromaVector(mvx);
        var cmvy = MotionVectors.ChromaVector(mvy);
        var cx = mbX * 8;
        var cy = mbY * 8;
        // 4:2:0 chroma planes are half the luma width and height, with half the border.
        var cw = reference.Width / 2;
        var ch = reference.Height / 2;
        // U and V share COffset and ChromaStride, so one destination index serves both planes.
        var cd = dst.COffset + (cy * dst.ChromaStride) + cx;

        Block(reference.U, reference.ChromaStride, reference.COffset, cw, ch, Picture.Border / 2, cx, cy, cmvx, cmvy, 8, 8, -1,
            dst.U, cd, dst.ChromaStride, average, simd);
        Block(reference.V, reference.ChromaStride, reference.COffset, cw, ch, Picture.Border / 2, cx, cy, cmvx, cmvy, 8, 8, -1,
            dst.V, cd, dst.ChromaStride, average, simd);
    }

    public static void PredictField(Picture dst, int mbX, int mbY, Picture reference, int mvx, int mvy, int fieldSelect, int parity, bool average, bool simd)
    {
        var x = mbX * 16;
        // Source rows are counted in field lines, and a macroblock spans 8 lines of one field.
        var y = mbY * 8;

        // The destination starts at frame row mbY * 16 + parity and steps two strides, so the 16 x
        // 8 field block fills alternate lines. For example, mbY 2 with parity 1 writes rows 33, 35
        // and so on up to 47.
        Block(reference.Y, reference.Stride, reference.YOffset, reference.Width, reference.Height, Picture.Border, x, y, mvx, mvy, 16, 8, fieldSelect,
            dst.Y, dst.YOffset + (((mbY * 16) + parity) * dst.Stride) + x, 2 * dst.Stride, average, simd);

        var cmvx = MotionVectors.ChromaVector(mvx);
        var cmvy = MotionVectors.ChromaVector(mvy);
        var cx = mbX * 8;
        // A macroblock spans 4 chroma lines of one field.
        var cy = mbY * 4;
        var cw = reference.Width / 2;
        var ch = reference.Height / 2;
        // Chroma rows interleave the same way: frame chroma row mbY * 8 + parity, stepping two
        // chroma strides.
        var cd = dst.COffset + (((mbY * 8) + parity) * dst.ChromaStride) + cx;

        Block(reference.U, reference.ChromaStride, reference.COffset, cw, ch, Picture.Border / 2, cx, cy, cmvx, cmvy, 8, 4, fieldSelect,
            dst.U, cd, 2 * dst.ChromaStride, average, simd);
        Block(reference.V, reference.ChromaStride, reference.COffset, cw, ch, Picture.Border / 2, cx, cy, cmvx, cmvy, 8, 4, fieldSelect,
            dst.V, cd, 2 * dst.ChromaStride, average, simd);
    }

    /// <summary>
    /// Predicts one w x h block at block position <paramref name="x" />, <paramref name="y" /> displaced by the half-pixel vector. <paramref name="border" />
    /// is the reference picture's replicated border - 16 on luma, 8 on chroma; <paramref name="field" /> is <c>-1</c> for frame lines, else the field read.
    /// </summary>
    private static void Block(byte[] src, int stride, int origin, int width, int height, int border, int x, int y, int mvx, int mvy, int w, int h, int field, byte[] dst, int dstIndex, int dstStride, bool average, bool simd)
    {
        // Both paths give the same bytes. The vector path also throws when the planes are smaller
        // than the geometry implies.
        if (simd)
        {
            MotionCompensationAvx2.Block(src, stride, origin, width, height, border, x, y, mvx, mvy, w, h, field, dst, dstIndex, dstStride, average);
        }
        else
        {
            BlockScalar(src, stride, origin, width, height, border, x, y, mvx, mvy, w, h, field, dst, dstIndex, dstStride, average);
        }
    }

    /// <summary>
    /// The portable predictor - the source column clamped into the border, the source lines clamped by <see cref="Row" />, half-pixel positions averaged
    /// with rounding and, when <paramref name="average" /> is set, the result averaged into the prediction already in <paramref name="dst" />.
    /// </summary>
    private static void BlockScalar(byte[] src, int stride, int origin, int width, int height, int border, int x, int y, int mvx, int mvy, int w, int h, int field, byte[] dst, int dstIndex, int dstStride, bool average)
    {
        // Vectors are in half-pixel units: the low bit marks a half position, and the arithmetic
        // shift gives the whole-pixel part rounded down. For example, mvx -3 gives an offset of -2
        // with halfX set, a position 1.5 pixels to the left.
        var halfX = (mvx & 1) != 0;
        var halfY = (mvy & 1) != 0;
        var sx = x + (mvx >> 1);
        var sy = y + (mvy >> 1);
        // The upper bound leaves room for the w + 1 columns a horizontal half-pixel average reads.
        // With width 720, border 16 and w 16, sx is at most 719, and column sx + 16 = 735 is the
        // last border column.
        sx = Math.Clamp(sx, -border, width + border - w - 1);
        // In field mode each field holds half the plane's lines.
        var lines = field < 0 ? height : height / 2;
        var s = Row(sy, lines, field, stride, origin) + sx;

        for (var row = 0; row < h; row++)
        {
            // With a vertical half position, the line below is clamped by Row as well, so reads
            // past the last line repeat that line.
            var below = halfY ? Row(sy + row + 1, lines, field, stride, origin) + sx : s;
            var d = dstIndex + (row * dstStride);

            for (var col = 0; col < w; col++)
            {
                int a;

                // Four cases by half-pixel flags. Two samples round half up, e.g. 10 and 13 give
                // (24) >> 1 = 12. Four samples add 2 before the shift, e.g. 10, 11, 12 and 14 give
                // 49 >> 2 = 12.
                if (!halfX && !halfY)
                {
                    a = src[s + col];
                }
                else if (!halfX)
                {
                    a = (src[s + col] + src[below + col] + 1) >> 1;
                }
                else if (!halfY)
                {
                    a = (src[s + col] + src[s + col + 1] + 1) >> 1;
                }
                else
                {
                    a = (src[s + col] + src[s + col + 1] + src[below + col] + src[below + col + 1] + 2) >> 2;
                }

                // The averaging pass uses the same rounding, e.g. a dst byte of 100 and a
                // prediction of 103 give 102.
                dst[d + col] = (byte)(average ? ((dst[d + col] + a + 1) >> 1) : a);
            }

            // With a vertical half position, this row's lower line becomes the next row's upper
            // line, so no line offset is computed twice.
            s = halfY ? below : Row(sy + row + 1, lines, field, stride, origin) + sx;
        }
    }

    /// <summary>
    /// The byte offset of <paramref name="line" />, clamped to the <paramref name="lines" /> of its set - a frame line when <paramref name="field" /> is
    /// negative, else a line of the given field.
    /// </summary>
    internal static int Row(int line, int lines, int field, int stride, int origin)
    {
        line = Math.Clamp(line, 0, lines - 1);
        var frameLine = field < 0 ? line : (2 * line) + field;
        return origin + (frameLine * stride);
    }
}

/// <summary>
/// The half-pixel predictor on SSE2 and AVX2, one block row per step, with the rounding of the portable predictor; a block whose planes are smaller
/// than its geometry implies is refused with an exception.
/// </summary>
internal static class MotionCompensationAvx2
{
    public static void Block(byte[] src, int stride, int origin, int width, int height, int border, int x, int y, int mvx, int mvy, int w, int h, int field, byte[] dst, int dstIndex, int dstStride, bool average)
    {
        var halfX = (mvx & 1) != 0;
        var halfY = (mvy & 1) != 0;
        var sx = x + (mvx >> 1);
        var sy = y + (mvy >> 1);
        sx = Math.Clamp(sx, -border, width + border - w - 1);
        var lines = field < 0 ? height : height / 2;

        // Rejects geometry that would let loads or stores leave the arrays. It checks that the
        // first and last source lines of the set fit in src with their borders, that all h
        // destination rows fit in dst, and that the stride spans the width plus both borders.
        if (MotionCompensation.Row(0, lines, field, stride, origin) - border < 0
            || MotionCompensation.Row(lines - 1, lines, field, stride, origin) + width + border > src.Length
            || dstIndex < 0 || dstIndex + ((h - 1) * dstStride) + w > dst.Length
            || stride < width + (2 * border))
        {
            throw new ArgumentOutOfRangeException(nameof(dstIndex), "block outside its planes");
        }

        // The offset of the first source row, loaded once by the vertical half-pixel loops before
        // they iterate.
        var top = MotionCompensation.Row(sy, lines, field, stride, origin) + sx;

        // Dispatches on block width and half-pixel flags. Any width other than 16 takes the 8-wide
        // loops, which serve chroma.
        if (w == 16)
        {
            if (!halfY)
            {
                Rows16(src, stride, origin, lines, field, sx, sy, halfX, h, dst, dstIndex, dstStride, average);
            }
            else if (!halfX)
            {
                Rows16HalfY(src, stride, origin, lines, field, sx, sy, top, h, dst, dstIndex, dstStride, average);
            }
            else
            {
                Rows16HalfXY(src, stride, origin, lines, field, sx, sy, top, h, dst, dstIndex, dstStride, average);
            }
        }
        else if (!halfY)
        {
            Rows8(src, stride, origin, lines, field, sx, sy, halfX, h, dst, dstIndex, dstStride, average);
        }
        else if (!halfX)
        {
            Rows8HalfY(src, stride, origin, lines, field, sx, sy, top, h, dst, dstIndex, dstStride, average);
        }
        else
        {
            Rows8HalfXY(src, stride, origin, lines, field, sx, sy, top, h, dst, dstIndex, dstStride, average);
        }
    }

    /// <summary>
    /// Each row is located again through Row. Sse2.Average computes (a + b + 1) &gt;&gt; 1 per
    /// byte, which matches the portable rounding.
    /// </summary>
    private static void Rows16(byte[] src, int stride, int origin, int lines, int field, int sx, int sy, bool halfX, int h, byte[] dst, int d, int dstStride, bool average)
    {
        for (var row = 0; row < h; row++)
        {
            var s = MotionCompensation.Row(sy + row, lines, field, stride, origin) + sx;
            var block = Simd.Load16(src, s);

            if (halfX)
            {
                block = Sse2.Average(block, Simd.Load16(src, s + 1));
            }

            if (average)
            {
                block = Sse2.Average(Simd.Load16(dst, d), block);
            }

            Simd.Store16(dst, d, block);
            d += dstStride;
        }
    }

    private static void Rows16HalfY(byte[] src, int stride, int origin, int lines, int field, int sx, int sy, int top, int h, byte[] dst, int d, int dstStride, bool average)
    {
        // The upper row is loaded once, and each step loads only the lower row and carries it
        // forward.
        var above = Simd.Load16(src, top);

        for (var row = 0; row < h; row++)
        {
            var below = Simd.Load16(src, MotionCompensation.Row(sy + row + 1, lines, field, stride, origin) + sx);
            var block = Sse2.Average(above, below);

            if (average)
            {
                block = Sse2.Average(Simd.Load16(dst, d), block);
            }

            Simd.Store16(dst, d, block);
            above = below;
            d += dstStride;
        }
    }

    /// <summary>
    /// The 16-wide block at a half-pixel position in both directions - each row's horizontal pair sums widened to 16-bit lanes, the two rows' sums added
    /// with rounding and packed back to bytes.
    /// </summary>
    private static void Rows16HalfXY(byte[] src, int stride, int origin, int lines, int field, int sx, int sy, int top, int h, byte[] dst, int d, int dstStride, bool average)
    {
        // Four byte samples sum to at most 1020, which fits in 16-bit lanes. Adding 2 and shifting
        // by 2 matches the portable four-sample rounding.
        var two = Vector256.Create((short)2);
        var above = PairSum16(src, top);

        for (var row = 0; row < h; row++)
        {
            var below = PairSum16(src, MotionCompensation.Row(sy + row + 1, lines, field, stride, origin) + sx);
            var mid = Avx2.ShiftRightLogical(above + below + two, 2);
            // The 256-bit pack works within each 128-bit lane, putting results 0-7 in qword 0 and
            // results 8-15 in qword 2. Permute4x64 with 0b_1000 moves those two qwords into the
            // low 128 bits in order.
            var block = Vector256.GetLower(Vector256.AsByte(Avx2.Permute4x64(Vector256.AsInt64(Avx2.PackUnsignedSaturate(mid, mid)), 0b_1000)));

            if (average)
            {
                block = Sse2.Average(Simd.Load16(dst, d), block);
            }

            Simd.Store16(dst, d, block);
            above = below;
            d += dstStride;
        }
    }

    /// <summary>The sums of each of a row's 16 bytes and its right-hand neighbour, widened to 16 bits.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static Vector256<short> PairSum16(byte[] src, int a)
    {
        // Zero-extension to 16 bits keeps pair sums of up to 510 exact.
        var block = Simd.Load16(src, a);

        return Avx2.ConvertToVector256Int16(block)
            + Avx2.ConvertToVector256Int16(Simd.Load16(src, a + 1));
    }

    /// <summary>
    /// Same as the 16-wide loop, on eight bytes per row.
    /// </summary>
    private static void Rows8(byte[] src, int stride, int origin, int lines, int field, int sx, int sy, bool halfX, int h, byte[] dst, int d, int dstStride, bool average)
    {
        for (var row = 0; row < h; row++)
        {
            var s = MotionCompensation.Row(sy + row, lines, field, stride, origin) + sx;
            var block = Simd.Load8(src, s);

            if (halfX)
            {
                block = Sse2.Average(block, Simd.Load8(src, s + 1));
            }

            if (average)
            {
                block = Sse2.Average(Simd.Load8(dst, d), block);
            }

            Simd.Store8(dst, d, block);
            d += dstStride;
        }
    }

    private static void Rows8HalfY(byte[] src, int stride, int origin, int lines, int field, int sx, int sy, int top, int h, byte[] dst, int d, int dstStride, bool average)
    {
        // Carries the lower row forward like the 16-wide vertical half-pixel loop.
        var above = Simd.Load8(src, top);

        for (var row = 0; row < h; row++)
        {
            var below = Simd.Load8(src, MotionCompensation.Row(sy + row + 1, lines, field, stride, origin) + sx);
            var block = Sse2.Average(above, below);

            if (average)
            {
                block = Sse2.Average(Simd.Load8(dst, d), block);
            }

            Simd.Store8(dst, d, block);
            above = below;
            d += dstStride;
        }
    }

    private static void Rows8HalfXY(byte[] src, int stride, int origin, int lines, int field, int sx, int sy, int top, int h, byte[] dst, int d, int dstStride, bool average)
    {
        // UnpackLow with zero widens the low eight bytes to 16-bit lanes. After the rounded shift,
        // the pack leaves the eight results in the low eight bytes.
        var two = Vector128.Create((short)2);
        var above = PairSum8(src, top);

        for (var row = 0; row < h; row++)
        {
            var below = PairSum8(src, MotionCompensation.Row(sy + row + 1, lines, field, stride, origin) + sx);
            var mid = Sse2.ShiftRightLogical(above + below + two, 2);
            var block = Sse2.PackUnsignedSaturate(mid, mid);

            if (average)
            {
                block = Sse2.Average(Simd.Load8(dst, d), block);
            }

            Simd.Store8(dst, d, block);
            above = below;
            d += dstStride;
        }
    }

    /// <summary>The same pair sums over eight bytes, widened to 16 bits.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static Vector128<short> PairSum8(byte[] src, int a)
        => (Vector128.AsInt16(Sse2.UnpackLow(Simd.Load8(src, a), Vector128<byte>.Zero))
            + Vector128.AsInt16(Sse2.UnpackLow(Simd.Load8(src, a + 1), Vector128<byte>.Zero)));
}
