namespace RennoRex.Platform;

/// <summary>
/// A tightly-packed RGBA bitmap (4 bytes per pixel, row-major, no row padding).
/// Used for the still image and the character-generator glyph rasters.
/// </summary>
public sealed class RgbaBitmap
{
    /// <summary>Initializes a new bitmap.</summary>
    public RgbaBitmap(int width, int height)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width), "Bitmap size must be positive.");
        Width = width;
        Height = height;
        // checked: 40000 x 40000 fits in an int, but times 4 it is 6.4e9, so the multiplication
        // throws OverflowException instead of allocating a wrongly sized array.
        Pixels = new byte[checked(width * height * 4)];
    }

    /// <summary>Initializes a new bitmap from an existing RGBA buffer.</summary>
    public RgbaBitmap(int width, int height, byte[] rgbaPixels)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width), "Bitmap size must be positive.");
        ArgumentNullException.ThrowIfNull(rgbaPixels);
        if (rgbaPixels.Length != checked(width * height * 4)) throw new ArgumentException("Pixel array length must equal width * height * 4.", nameof(rgbaPixels));
        Width = width;
        Height = height;
        // The buffer is kept, not copied, so later writes by the caller show through Pixels.
        Pixels = rgbaPixels;
    }

    public int Width { get; }
    public int Height { get; }

    /// <summary>Row stride in bytes (always <c>Width * 4</c>).</summary>
    public int Stride => Width * 4;

    /// <summary>RGBA pixel data, row-major, length = <c>Width * Height * 4</c>.</summary>
    public byte[] Pixels { get; }

    /// <summary>Gets one pixel. Coordinates are not clipped.</summary>
    public Rgba GetPixel(int x, int y)
    {
        // Casting to uint turns negatives into huge values, so one comparison per axis rejects
        // both x < 0 and x >= Width.
        if ((uint)x >= (uint)Width || (uint)y >= (uint)Height) throw new ArgumentOutOfRangeException();
        // Example: x=2, y=1, Width=10 gives (10+2)*4 = 48, the R byte of that pixel.
        var i = (y * Width + x) * 4;
        return new Rgba(Pixels[i], Pixels[i + 1], Pixels[i + 2], Pixels[i + 3]);
    }

    /// <summary>Sets one pixel. Coordinates are not clipped.</summary>
    public void SetPixel(int x, int y, Rgba c)
    {
        if ((uint)x >= (uint)Width || (uint)y >= (uint)Height) throw new ArgumentOutOfRangeException();
        var i = (y * Width + x) * 4;
        Pixels[i] = c.R;
        Pixels[i + 1] = c.G;
        Pixels[i + 2] = c.B;
        Pixels[i + 3] = c.A;
    }
}
