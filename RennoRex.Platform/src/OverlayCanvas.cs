namespace RennoRex.Platform;

/// <summary>
/// The CPU-side RGBA overlay canvas that still-image, CG bitmap, and timing-stamp rendering draws
/// into.
///
/// <para><b>Versioning.</b> <see cref="Version"/> is bumped by every mutating operation, so a
/// consumer can compare it against the version it last uploaded and re-upload only when it
/// differs.</para>
///
/// <para>Pixel data is straight RGBA, <c>Width * 4</c> bytes per row, no padding.</para>
/// </summary>
public sealed class OverlayCanvas : IOverlayCanvas
{
    private readonly byte[] _pixels;

    public OverlayCanvas(int width, int height)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width), "Overlay size must be positive.");
        Width = width;
        Height = height;
        _pixels = new byte[checked(width * height * 4)];
    }

    public int Width { get; }
    public int Height { get; }

    /// <summary>Monotonic change counter; bumped by every mutating operation.</summary>
    public int Version => _version;
    /// <summary>
    /// Starts at 1, so a consumer whose last-uploaded value starts at 0 sees a difference before
    /// any drawing.
    /// </summary>
    private int _version = 1;

    /// <summary>Writable view of the pixel data (<c>Width * Height * 4</c> bytes).</summary>
    public Span<byte> Pixels => _pixels;

    /// <summary>Backing array for in-assembly upload paths (avoids a copy).</summary>
    internal byte[] Data => _pixels;

    /// <summary>Marks the canvas modified. Call this after writing through <see cref="Pixels"/> directly.</summary>
    public void MarkDirty() => _version++;

    /// <summary>Clears the whole canvas.</summary>
    public void Clear(Rgba color = default)
    {
        // A constant byte value — the dominant case (TRANSPARENT, opaque black, 0x808080/0xFF grey,
        // white) — fills at memset speed. Otherwise write a 32-bit pixel at a time rather than byte by byte.
        if (color.R == color.G && color.G == color.B && color.B == color.A) Array.Fill(_pixels, color.R);
        else for (var i = 0; i < _pixels.Length; i += 4) { _pixels[i] = color.R; _pixels[i + 1] = color.G; _pixels[i + 2] = color.B; _pixels[i + 3] = color.A; }
        // Bumped even if the canvas already held this colour; Version counts operations, not
        // actual changes.
        _version++;
    }

    /// <summary>Fills a rectangle, clipped to the canvas.</summary>
    public void FillRect(int x, int y, int width, int height, Rgba color, DrawMode mode = DrawMode.Over)
    {
        var x0 = Math.Max(x, 0);
        var y0 = Math.Max(y, 0);
        // The sum is taken in long so that x + width near int.MaxValue cannot wrap. Example: x=-5,
        // width=20, Width=10 gives x0=0, x1=10. A negative width gives x1 <= x0.
        var x1 = (int)Math.Min((long)x + width, Width);
        var y1 = (int)Math.Min((long)y + height, Height);
        // Empty or fully off-canvas rectangles return without bumping Version.
        if (x0 >= x1 || y0 >= y1) return;

        // Replace stores the colour as is, alpha included. Under Over, an opaque colour gives the
        // same result, so both cases use plain stores.
        var fast = mode == DrawMode.Replace || color.A == 255;
        // A transparent colour under Over changes nothing, so there is no write and no Version
        // bump.
        if (!fast && color.A == 0) return;

        for (var row = y0; row < y1; row++)
        {
            var i = (row * Width + x0) * 4;
            for (var col = x0; col < x1; col++)
            {
                if (fast)
                {
                    _pixels[i] = color.R;
                    _pixels[i + 1] = color.G;
                    _pixels[i + 2] = color.B;
                    _pixels[i + 3] = color.A;
                }
                else
                {
                    Blend(i, color);
                }
                i += 4;
            }
        }
        _version++;
    }

    /// <summary>
    /// Draws a complete bitmap at <paramref name="x"/>,<paramref name="y"/>, clipped to the canvas.
    /// </summary>
    public void DrawImage(RgbaBitmap image, int x, int y, DrawMode mode = DrawMode.Over)
    {
        ArgumentNullException.ThrowIfNull(image);
        DrawImage(image, 0, 0, image.Width, image.Height, x, y, mode);
    }

    /// <summary>
    /// Copies a source rectangle onto the canvas, either as a replace copy or composited over the
    /// existing pixels. Both source and destination are clipped to their bounds.
    /// </summary>
    public void DrawImage(RgbaBitmap image, int srcX, int srcY, int srcWidth, int srcHeight, int x, int y, DrawMode mode = DrawMode.Over)
    {
        ArgumentNullException.ThrowIfNull(image);

        // Clip against the source first, then against the canvas. Each adjustment shifts both
        // origins by the same amount, so the pixels keep their alignment. Example: srcX=0, x=-3,
        // srcWidth=10 becomes srcX=3, x=0, srcWidth=7.
        if (srcX < 0) { x -= srcX; srcWidth += srcX; srcX = 0; }
        if (srcY < 0) { y -= srcY; srcHeight += srcY; srcY = 0; }
        srcWidth = Math.Min(srcWidth, image.Width - srcX);
        srcHeight = Math.Min(srcHeight, image.Height - srcY);
        if (x < 0) { srcX -= x; srcWidth += x; x = 0; }
        if (y < 0) { srcY -= y; srcHeight += y; y = 0; }
        srcWidth = Math.Min(srcWidth, Width - x);
        srcHeight = Math.Min(srcHeight, Height - y);
        // Also covers an empty source rectangle or a negative size; Version is not bumped.
        if (srcWidth <= 0 || srcHeight <= 0) return;

        var source = image.Pixels;
        for (var row = 0; row < srcHeight; row++)
        {
            // The source and canvas widths differ, so each side uses its own row stride.
            var s = ((srcY + row) * image.Width + srcX) * 4;
            var d = ((y + row) * Width + x) * 4;

            if (mode == DrawMode.Replace)
            {
                // A replace copy is a straight memcpy per row.
                Buffer.BlockCopy(source, s, _pixels, d, srcWidth * 4);
            }
            else
            {
                // Over-compositing: skip fully-transparent source pixels outright (the common case
                // for mostly-empty bitmaps), and take the plain-copy fast path on opaque ones so we
                // don't run the 255/255 division on every pixel.
                for (var col = 0; col < srcWidth; col++, s += 4, d += 4)
                {
                    var srcA = source[s + 3];
                    if (srcA == 0) continue;
                    if (srcA == 255)
                    {
                        // An opaque source over any destination gives the source colour with alpha
                        // 255, the same as Over would return.
                        _pixels[d] = source[s]; _pixels[d + 1] = source[s + 1]; _pixels[d + 2] = source[s + 2]; _pixels[d + 3] = 255;
                    }
                    else
                    {
                        Blend(d, new Rgba(source[s], source[s + 1], source[s + 2], srcA));
                    }
                }
            }
        }
        _version++;
    }

    // Straight-alpha source-over.
    private void Blend(int index, Rgba src)
    {
        // Destination alpha takes part in the blend, so translucent canvas pixels composite
        // correctly, not only opaque ones.
        var dst = new Rgba(_pixels[index], _pixels[index + 1], _pixels[index + 2], _pixels[index + 3]);
        var c = PixelMath.Over(src, dst);
        _pixels[index] = c.R;
        _pixels[index + 1] = c.G;
        _pixels[index + 2] = c.B;
        _pixels[index + 3] = c.A;
    }
}
