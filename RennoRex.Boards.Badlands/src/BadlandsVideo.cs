namespace RennoRex.Boards.Badlands;

/// <summary>
/// Renders a frame of the board from its character map: each 8x8 character is 32 bytes in the
/// character ROM, four bytes per pixel row, two pixels per byte (high nibble first), and each
/// 4-bit colour goes through the colour PROM.
/// </summary>
public sealed class BadlandsVideo
{
    /// <summary>The 256x224 screen: 32 columns and 28 character rows of 8-pixel cells.</summary>
    public const int Columns = 32;
    public const int Rows = 28;
    public const int CellSize = 8;
    /// <summary>
    /// 32 columns and 28 rows of 8 pixels give 256x224.
    /// </summary>
    public const int Width = 256;
    public const int Height = 224;

    /// <summary>The map is 64x32 characters; the screen is a window onto it.</summary>
    public const int MapColumns = 64;
    /// <summary>
    /// 64x32 map bytes is 2048, the 2 KiB that RenderRgba requires.
    /// </summary>
    public const int MapRows = 32;

    /// <summary>
    /// The map column shown at the screen's left edge.
    /// </summary>
    public int FirstColumn { get; set; } = 8;

    /// <summary>
    /// The map row shown at the screen's top edge.
    /// </summary>
    public int FirstRow { get; set; } = 2;

    private readonly byte[] _chars;
    private readonly byte[] _prom;

    public BadlandsVideo(byte[] chars, byte[] prom)
    {
        // The largest code, 255, reaches character byte 255*32+31 = 8191, the last byte of the 8
        // KiB ROM.
        if (chars.Length < BadlandsGame.CharSize || prom.Length < BadlandsGame.PaletteSize)
        {
            throw new ArgumentException("character ROM or colour PROM too small");
        }
        _chars = chars;
        _prom = prom;
    }

    /// <summary>The 4-bit colour code through the PROM: red = bits 7-5, green = bits 4-2, blue = bits 1-0.</summary>
    public (byte R, byte G, byte B) Colour(int index)
    {
        // Only the first 16 PROM entries are reachable. Example: 0xE7 gives red 7 (255), green 1
        // (36) and blue 3 (255).
        int b = _prom[index & 0xF];
        return ((byte)((b >> 5) * 255 / 7), (byte)(((b >> 2) & 7) * 255 / 7), (byte)((b & 3) * 255 / 3));
    }

    /// <summary>Renders the whole screen into RGBA (with optional pixel scaling).</summary>
    public void RenderRgba(ReadOnlySpan<byte> map, Span<byte> rgba, int scale = 1)
    {
        int w = Width * scale;
        if (map.Length < 2048)
        {
            throw new ArgumentException("the video RAM is 2 KiB", nameof(map));
        }
        // At scale 2 the buffer needs 512*448*4 = 917,504 bytes.
        if (rgba.Length < w * Height * scale * 4)
        {
            throw new ArgumentException("the buffer is too small for the scale", nameof(rgba));
        }

        // The 16 colours are built once per frame rather than per pixel.
        Span<(byte R, byte G, byte B)> palette = stackalloc (byte, byte, byte)[16];
        for (int i = 0; i < 16; i++) palette[i] = Colour(i);

        for (int cy = 0; cy < Rows; cy++)
        {
            for (int py = 0; py < CellSize; py++)
            {
                // o is the first output row for this pixel row; the rows repeated for scaling
                // follow it.
                int o = ((cy * CellSize + py) * scale) * w * 4;
                for (int cx = 0; cx < Columns; cx++)
                {
                    // The map wraps both ways. With the defaults, screen cell (0,0) is map index
                    // 2*64+8 = 136.
                    int ix = ((cy + FirstRow) % MapRows) * MapColumns
                        + ((cx + FirstColumn) % MapColumns);
                    int code = map[ix];
                    // Four bytes per pixel row, each byte's high nibble first.
                    int row = (code << 5) + (py << 2);
                    for (int p = 0; p < 4; p++)
                    {
                        byte b = _chars[row + p];
                        for (int side = 0; side < 2; side++)
                        {
                            int colour = side == 0 ? b >> 4 : b & 0xF;
                            int x = cx * CellSize + p * 2 + side;
                            int q = o + x * scale * 4;
                            (byte r, byte g, byte bl) = palette[colour];
                            // The alpha 0 lets whatever lies beneath show through colour-0 pixels.
                            byte a = colour == 0 ? (byte)0 : (byte)255;   // colour 0 is transparent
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
                }
                // Repeat the pixel row for the vertical scale.
                for (int s = 1; s < scale; s++)
                {
                    // The row is complete by now, so copying it scale-1 times fills the vertical
                    // scaling.
                    rgba.Slice(o, w * 4).CopyTo(rgba.Slice(o + s * w * 4, w * 4));
                }
            }
        }
    }
}
