namespace RennoRex.Boards.Sdq;

/// <summary>
/// Renders the character overlay: each 8x8 character is 32 bytes in the character ROM, four
/// bytes per pixel row, two pixels per byte (high nibble first), and each 4-bit colour goes
/// through the colour PROM bank chosen by the program.
/// </summary>
public sealed class SdqVideo
{
    /// <summary>The 256x224 screen: 32 columns and 28 character rows of 8-pixel cells.</summary>
    public const int Columns = 32;
    public const int Rows = 28;
    public const int CellSize = 8;
    public const int Width = 256;
    public const int Height = 224;

    /// <summary>Each character memory is a 32x32 map, 1 KiB.</summary>
    public const int MapColumns = 32;
    public const int MapRows = 32;
    public const int MapSize = MapColumns * MapRows;

    /// <summary>The map row shown at the screen's top edge.</summary>
    public int FirstRow { get; set; } = 2;

    /// <summary>The colour PROM bank (0 or 1): port 4 bit 1.</summary>
    public int ColourBank { get; set; }

    private readonly byte[] _chars;
    private readonly byte[] _prom;

    public SdqVideo(byte[] chars, byte[] prom)
    {
        // The largest code, 255, reaches character byte 8191, the last byte of the 8 KiB ROM.
        if (chars.Length < SdqGame.CharSize || prom.Length < SdqGame.PaletteSize)
        {
            throw new ArgumentException("character ROM or colour PROM too small");
        }
        _chars = chars;
        _prom = prom;
    }

    /// <summary>A PROM entry: red = bits 7-5, green = bits 4-2, blue = bits 1-0.</summary>
    public (byte R, byte G, byte B) Colour(int index)
    {
        int b = _prom[index & 0x1F];
        return ((byte)((b >> 5) * 255 / 7), (byte)(((b >> 2) & 7) * 255 / 7), (byte)((b & 3) * 255 / 3));
    }

    /// <summary>
    /// Renders the screen into RGBA at an integer scale. With one character latch only the first
    /// memory is shown; with two, the second memory's characters lie over the first, whose
    /// pixels show through the second's colour 0. Colour 0 of the top layer is transparent.
    /// </summary>
    public void RenderRgba(ReadOnlySpan<byte> chars, ReadOnlySpan<byte> chars2, bool twoCharacterLatches,
        Span<byte> rgba, int scale = 1)
    {
        int w = Width * scale;
        if (chars.Length < MapSize || (twoCharacterLatches && chars2.Length < MapSize))
        {
            throw new ArgumentException("a character memory is 1 KiB", nameof(chars));
        }
        if (rgba.Length < w * Height * scale * 4)
        {
            throw new ArgumentException("the buffer is too small for the scale", nameof(rgba));
        }

        Span<(byte R, byte G, byte B)> palette = stackalloc (byte, byte, byte)[16];
        for (int i = 0; i < 16; i++) palette[i] = Colour((ColourBank & 1) * 16 + i);

        for (int cy = 0; cy < Rows; cy++)
        {
            for (int py = 0; py < CellSize; py++)
            {
                int o = (cy * CellSize + py) * scale * w * 4;
                for (int cx = 0; cx < Columns; cx++)
                {
                    int ix = ((cy + FirstRow) % MapRows) * MapColumns + cx;
                    int row = (chars[ix] << 5) + (py << 2);
                    int row2 = twoCharacterLatches ? (chars2[ix] << 5) + (py << 2) : -1;
                    for (int p = 0; p < 8; p++)
                    {
                        int colour = Pixel(row, p);
                        if (row2 >= 0)
                        {
                            int top = Pixel(row2, p);
                            if (top != 0) colour = top;
                        }
                        (byte r, byte g, byte bl) = palette[colour];
                        byte a = colour == 0 ? (byte)0 : (byte)255;   // colour 0 is transparent
                        int q = o + (cx * CellSize + p) * scale * 4;
                        for (int s = 0; s < scale; s++)
                        {
                            rgba[q] = r;
                            rgba[q + 1] = g;
                            rgba[q + 2] = bl;
                            rgba[q + 3] = a;
                            q += 4;
                        }
                    }
                }
                // Repeat the pixel row for the vertical scale.
                for (int s = 1; s < scale; s++)
                {
                    rgba.Slice(o, w * 4).CopyTo(rgba.Slice(o + s * w * 4, w * 4));
                }
            }
        }
    }

    /// <summary>Pixel p (0-7) of a character row: byte p/2, high nibble for even p.</summary>
    private int Pixel(int row, int p)
    {
        byte b = _chars[row + (p >> 1)];
        return (p & 1) == 0 ? b >> 4 : b & 0xF;
    }
}
