namespace RennoRex.Boards.Esh;

/// <summary>
/// The Esh board's tile video: 32 x 30 cells of 8 x 8 pixels drawn from three
/// 4 KB bit planes.  Video RAM holds the tile codes at 0x000 and the
/// attributes at 0x400; attribute bit 4 selects the upper 256 tiles.
///
/// Each pixel's three plane bits, the attribute's low nibble, misc bit 3 and
/// one of misc bits 4..7 (chosen by attribute bits 6 and 7) address the
/// 512 byte colour PROM.
/// </summary>
public sealed class EshVideo
{
    public const int Columns = 32;
    public const int Rows = 30;
    public const int CellSize = 8;
    public const int Width = Columns * CellSize;
    public const int Height = Rows * CellSize;
    /// <summary>Tile map rows; only the first 30 show.</summary>
    public const int MapRows = 32;

    /// <summary>Misc port bits: bits 2 and 3 hide the disc image, bit 1 is
    /// the beeper.</summary>
    public const byte MiscHideMask = 0x0C;
    public const byte MiscBeeper = 0x02;

    /// <summary>Relative weights of the PROM's red, green and blue bits.</summary>
    static readonly double[] RedWeights = { 0.001, 0.002127659574468085, 0.004545454545454545 };
    static readonly double[] GreenWeights = { 0.002127659574468085, 0.004545454545454545 };
    static readonly double[] BlueWeights = { 0.002127659574468085, 0.004545454545454545 };

    readonly byte[] _tiles;
    readonly byte[] _prom;

    public EshVideo(byte[] tiles, byte[] prom)
    {
        if (tiles.Length < EshGame.TileSize || prom.Length < EshGame.PaletteSize)
            throw new ArgumentException("tile ROMs or colour PROM too small");
        _tiles = tiles;
        _prom = prom;
    }

    public byte[] Tiles => _tiles;
    public byte[] Prom => _prom;

    /// <summary>Whether the misc value hides the disc image.</summary>
    public static bool HidesDisc(byte misc) => (misc & MiscHideMask) != 0;

    /// <summary>The colour PROM address for one pixel.</summary>
    public static int PromAddress(int planes, byte attribute, byte misc) =>
        ((misc >> (4 + ((attribute >> 6) & 3)) & 1) << 8)
        | ((misc >> 3 & 1) << 7)
        | ((attribute & 15) << 3)
        | (planes & 7);

    /// <summary>One PROM byte as R, G and B levels scaled by the bits'
    /// weights; bit 7 marks a blank pixel.</summary>
    public static (byte R, byte G, byte B, bool Blank) Decode(byte value)
    {
        // Levels are normalised to the total weight, so all bits lit gives 255. Red 0b100 alone
        // gives 255 × 0.004545 / 0.007673, about 151.
        static byte Level(byte bits, double[] weights)
        {
            double lit = 0, total = 0;
            for (int i = 0; i < weights.Length; i++)
            {
                total += weights[i];
                if ((bits & (1 << i)) != 0) lit += weights[i];
            }
            return (byte)Math.Round(255 * lit / total);
        }
        var (r, g, b, blank) = (
            Level((byte)(value & 7), RedWeights),
            Level((byte)(value >> 3 & 3), GreenWeights),
            Level((byte)(value >> 5 & 3), BlueWeights),
            (value & 0x80) != 0);
        return (r, g, b, blank);
    }

public void RenderRgba(ReadOnlySpan<byte> vram, byte misc, Span<byte> rgba, int scale = 1) =>
        RenderRgba(vram, misc, misc, rgba, scale);

/// <summary>Renders the even field's misc value on even lines and the odd
/// field's misc value on odd lines.</summary>
public void RenderRgba(ReadOnlySpan<byte> vram, byte miscEven, byte miscOdd, Span<byte> rgba, int scale = 1)
    {
        RenderOne(vram, miscEven, rgba, scale);
        if (miscOdd == miscEven) return;
        int width = Width * scale;
        var odd = new byte[width * Height * scale * 4];
        RenderOne(vram, miscOdd, odd, scale);
        for (int y = 1; y < Height * scale; y += 2)
            odd.AsSpan(y * width * 4, width * 4).CopyTo(rgba.Slice(y * width * 4, width * 4));
    }

    void RenderOne(ReadOnlySpan<byte> vram, byte misc, Span<byte> rgba, int scale)
    {
        int width = Width * scale, height = Height * scale;
        if (rgba.Length < width * height * 4) throw new ArgumentException("the buffer is too small for the scale", nameof(rgba));

        // 512 entries cover the whole PROM, so every PromAddress result is in range.
        Span<uint> color = stackalloc uint[EshGame.PaletteSize];
        for (int index = 0; index < color.Length; index++)
        {
            var (r, g, b, blank) = Decode(_prom[index]);
            /* R, G, B and an opaque alpha from the low byte up; blank
               pixels are fully transparent. */
            color[index] = blank ? 0u : (uint)(r | g << 8 | b << 16 | 0xFF000000);
        }

        for (int row = 0; row < Rows; row++)
            for (int scan = 0; scan < CellSize; scan++)
            {
                // Each source scanline starts scale output lines down.
                int line = ((row * CellSize + scan) * scale * width) * 4;
                for (int column = 0; column < Columns; column++)
                {
                    int cell = row * Columns + column;
                    byte attribute = vram[0x400 + cell];
                    // Attribute bit 4 becomes bit 8 of the code, giving 512 tiles of 8 bytes. The
                    // highest index, 4095, is the last byte of a plane.
                    int tile = (vram[cell] | (attribute & 0x10) << 4) * CellSize + scan;
                    byte p1 = _tiles[tile], p2 = _tiles[EshGame.PlaneSize + tile], p3 = _tiles[2 * EshGame.PlaneSize + tile];
                    for (int px = 0; px < CellSize; px++)
                    {
                        // Bit 7 is the leftmost pixel.
                        int bit = 7 - px;
                        int planes = ((p1 >> bit & 1) << 2) | ((p2 >> bit & 1) << 1) | (p3 >> bit & 1);
                        uint c = color[PromAddress(planes, attribute, misc)];
                        int at = line + (column * CellSize + px) * scale * 4;
                        // Written byte by byte, so the buffer is R, G, B, A in memory on any byte
                        // order.
                        for (int sx = 0; sx < scale; sx++) { rgba[at] = (byte)c; rgba[at + 1] = (byte)(c >> 8); rgba[at + 2] = (byte)(c >> 16); rgba[at + 3] = (byte)(c >> 24); at += 4; }
                    }
                }
                // The first output line of the scanline is copied down to fill the remaining scale
                // - 1 lines.
                for (int sy = 1; sy < scale; sy++) rgba.Slice(line, width * 4).CopyTo(rgba.Slice(line + sy * width * 4, width * 4));
            }
    }
}
