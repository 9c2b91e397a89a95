namespace RennoRex.Platform;

/// <summary>
/// Pure pixel-format conversions, factored out of the platform adapter so they can be unit-tested
/// without a window, a GPU, or SDL3.
/// </summary>
public static class PixelMath
{
    /// <summary>Number of chroma samples per row for 4:2:0 subsampling: <c>ceil(width / 2)</c>.</summary>
    public static int ChromaWidth(int width) => (width + 1) / 2;

    /// <summary>Number of chroma rows for 4:2:0 subsampling: <c>ceil(height / 2)</c>.</summary>
    public static int ChromaHeight(int height) => (height + 1) / 2;

    /// <summary>
    /// Minimum valid length of a plane accessor buffer for <paramref name="rows"/> rows of
    /// <paramref name="rowBytes"/> bytes each at <paramref name="stride"/> bytes per row.
    /// </summary>
    public static int MinPlaneLength(int rowBytes, int rows, int stride)
    {
        // No rows need no bytes. The last row needs only rowBytes, not a full stride. Example:
        // rowBytes=100, rows=3, stride=128 gives 2*128+100 = 356.
        if (rows <= 0) return 0;
        return checked((rows - 1) * stride + rowBytes);
    }

    /// <summary>
    /// Size in bytes of a tightly-packed I420 frame: a <paramref name="width"/> x
    /// <paramref name="height"/> luma plane followed by two chroma planes subsampled 2:1 in both
    /// dimensions, each <c>ChromaWidth(width) * ChromaHeight(height)</c> bytes.
    ///
    /// <para>For odd <paramref name="width"/> or <paramref name="height"/> the chroma planes come
    /// out one byte wider/taller than <c>(width/2) * (height/2)</c>, so the three planes sum to
    /// slightly more than <c>width * height * 3 / 2</c>. A caller packing or
    /// copying planes must size its buffer with this function, never <c>width*height*3/2</c>, and
    /// must address chroma through <see cref="ChromaWidth"/>/<see cref="ChromaHeight"/>.</para>
    /// </summary>
    public static int I420Size(int width, int height)
        => width * height + 2 * ChromaWidth(width) * ChromaHeight(height);

    /// <summary>
    /// Swaps the red and blue channel of every pixel: BGRA8888 ⇄ RGBA8888. The operation is its own
    /// inverse, so the same routine serves both directions.
    /// </summary>
    public static void SwapRedBlue(ReadOnlySpan<byte> src, Span<byte> dst)
    {
        if (dst.Length < src.Length) throw new ArgumentException("Destination is smaller than source.", nameof(dst));
        if ((src.Length & 3) != 0) throw new ArgumentException("Length must be a multiple of 4.", nameof(src));
        for (var i = 0; i < src.Length; i += 4)
        {
            // All four bytes are read before any write, so src and dst may be the same buffer for
            // an in-place swap.
            var b = src[i]; var g = src[i + 1]; var r = src[i + 2]; var a = src[i + 3];
            dst[i] = r; dst[i + 1] = g; dst[i + 2] = b; dst[i + 3] = a;
        }
    }

    /// <summary>
    /// Straight-alpha source-over: the source is drawn over the destination. The result is straight
    /// too, so it can be written back into another straight-alpha surface.
    /// </summary>
    public static Rgba Over(Rgba src, Rgba dst)
    {
        // These two cases return exact results and skip the division.
        if (src.A == 255) return src;
        if (src.A == 0) return dst;

        // The work is done scaled by 255: outA*255 = sa*255 + da*(255-sa). Example: sa=128 over
        // opaque black (da=255) with s=255 gives outA255 = 65025 (alpha 255) and R =
        // (8323200+32512)/65025 = 128.
        int sa = src.A, da = dst.A;
        var dw = da * (255 - sa);
        var outA255 = sa * 255 + dw;
        byte Mix(byte s, byte d)
            => (byte)((s * sa * 255 + d * dw + outA255 / 2) / outA255);

        if (outA255 == 0) return Rgba.Transparent;
        // Alpha is rounded to nearest: (outA255 + 127) / 255.
        return new Rgba(Mix(src.R, dst.R), Mix(src.G, dst.G), Mix(src.B, dst.B), (byte)((outA255 + 127) / 255));
    }

    /// <summary>
    /// Converts one RGB pixel to BT.601 YCbCr.
    ///
    /// <para>Each channel is rounded to nearest then clamped to 0..255.</para>
    /// </summary>
    public static (byte Y, byte Cb, byte Cr) RgbToYuv601(byte r, byte g, byte b)
    {
        // Studio range: black maps to Y=16 and white to 16+0.859*255, which is about 235. For
        // grey, the Cb and Cr coefficients sum to zero, so both stay at 128.
        var y = 16d + 0.257 * r + 0.504 * g + 0.098 * b;
        var cb = 128d - 0.148 * r - 0.291 * g + 0.439 * b;
        var cr = 128d + 0.439 * r - 0.368 * g - 0.071 * b;
        return (Clamp8(y), Clamp8(cb), Clamp8(cr));
    }

    private static byte Clamp8(double v)
    {
        // Math.Round defaults to ties-to-even, so 16.5 becomes 16 and 17.5 becomes 18.
        var rounded = (int)Math.Round(v);
        return (byte)Math.Clamp(rounded, 0, 255);
    }
}
