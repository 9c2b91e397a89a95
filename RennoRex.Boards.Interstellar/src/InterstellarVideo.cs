/*
 * Draws one frame from video RAM into a buffer of 32-bit pixels, optionally enlarged by an integer
 * scale. Background cells come from a 32-column by 30-row tile map with a colour attribute per
 * cell. Then 48 four-byte sprite entries of 16×16 pixels are drawn over them. Tile pixels are
 * 3-bit values read from three bit planes, and pixel value 0 is transparent. Other values are
 * combined with a 5-bit colour set to index three colour PROM banks, whose 4-bit levels are mapped
 * to 8-bit intensities.
 */
using System;

namespace RennoRex.Boards.Interstellar;

/// <summary>
/// Rendering of an Interstellar picture.
/// </summary>
public sealed class InterstellarVideo
{
    public const int Columns = 32;

    public const int Rows = 30;

    public const int MapRows = 32;

    public const int CellSize = 8;

    /// <summary>
    /// At scale 1 the frame is 256 by 240 pixels.
    /// </summary>
    public const int Width = Columns * CellSize;

    public const int Height = Rows * CellSize;

    public const int TileMapAddress = 0xA800;

    public const int AttributeAddress = 0xB000;

    public const int SpriteAddress = 0xB800;

    public const int SpriteCount = 48;

    private readonly byte[] _tiles;

    private readonly byte[] _proms;

    public InterstellarVideo(byte[] tiles, byte[] proms)
    {
        // Only minimum sizes are checked, so larger ROM images are accepted.
        if (tiles.Length < InterstellarGame.TileSize || proms.Length < InterstellarGame.PromSize)
            throw new ArgumentException("picture ROMs or colour PROMs too small");
        _tiles = tiles;
        _proms = proms;
    }

    private static readonly int[] Level = BuildLevels();

    /// <summary>
    /// Each 4-bit level index sums the weights 0x0E, 0x1F, 0x43 and 0x8F of its set bits, so index
    /// 0 gives 0 and index 15 gives 0xFF (14+31+67+143 = 255); index 5 gives 0x0E+0x43 = 0x51.
    /// </summary>
    private static int[] BuildLevels()
    {
        int[] levels = new int[16];
        for (int index = 0; index < 16; index++)
        {
            levels[index] = 0x0E * (index >> 0 & 1) + 0x1F * (index >> 1 & 1) +
                0x43 * (index >> 2 & 1) + 0x8F * (index >> 3 & 1);
        }
        return levels;
    }

    /// <summary>
    /// Converts a colour index into a pixel (in ABGR packing).
    /// </summary>
    public uint Colour(int index)
    {
        // The index wraps to 0–255, and red, green and blue each come from their own 256-byte PROM
        // bank, of which only the low 4 bits are used.
        index &= 0xFF;
        int red = Level[_proms[index] & 0x0F];
        int green = Level[_proms[0x100 + index] & 0x0F];
        int blue = Level[_proms[0x200 + index] & 0x0F];
        // Red sits in the lowest byte and alpha is fixed at 0xFF, so on a little-endian machine
        // the bytes land in memory as R, G, B, A.
        return (uint)(red | green << 8 | blue << 16 | unchecked((int)0xFF000000));
    }

    /// <summary>
    /// Colour of a pixel of a tile.
    /// </summary>
    private int Pixel(int tile, int y, int x)
    {
        // Each tile has one byte per row in each plane, 8 rows, and the tile number wraps to
        // 0–1023; bit 7 of a row byte is the leftmost pixel.
        int line = (tile & 0x3FF) * CellSize + y;
        int bit = 7 - x;
        // Plane 0 supplies bit 0, plane 1 bit 1 and plane 2 bit 2, so plane bits 1, 0, 1 yield
        // pixel 5.
        return (_tiles[line] >> bit & 1) | (_tiles[InterstellarGame.PlaneSize + line] >> bit & 1) << 1 | (_tiles[2 * InterstellarGame.PlaneSize + line] >> bit & 1) << 2;
    }

    private static void Put(Span<uint> pixels, int width, int scale, int x, int y, uint colour)
    {
        // Coordinates are checked in unscaled pixels, and the unsigned cast also rejects negative
        // positions, which sprites near the top produce.
        if ((uint)x >= Width || (uint)y >= Height)
            return;
        // Each source pixel fills a scale×scale block whose top-left corner is at (x*scale,
        // y*scale) in rows that are width scaled pixels long.
        int index = y * scale * width + x * scale;
        for (int offsetY = 0; offsetY < scale; offsetY++)
        {
            for (int offsetX = 0; offsetX < scale; offsetX++)
            {
                pixels[index + offsetY * width + offsetX] = colour;
            }
        }
    }

    /// <summary>
    /// Renders a picture into pixels of an image (which may be scaled).
    /// </summary>
    public void RenderRgba(ReadOnlySpan<byte> ram, Span<byte> rgba, int scale = 1)
    {
        int width = Width * scale;
        int height = Height * scale;
        // The buffer needs 4 bytes per scaled pixel, so at scale 2 that is 512×480×4 = 983,040
        // bytes.
        if (rgba.Length < width * height * 4)
            throw new ArgumentException("the buffer is too small for the scale", nameof(rgba));

        Span<uint> pixels = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(rgba);
        // Clearing sets every pixel no tile or sprite covers to 0, alpha included; bytes past the
        // frame are left untouched.
        pixels.Slice(0, width * height).Clear();

        // background tiles
        for (int row = 0; row < Rows; row++)
        {
            for (int column = 0; column < Columns; column++)
            {
                int cell = row * Columns + column;
                int tile = ram[2048 + cell];
                // Tile code 0xFF marks an empty cell, which is skipped.
                if (tile == 0xFF)
                    continue;
                int attribute = ram[3072 + cell];
                // The colour index is the 5-bit set times 8 plus the 3-bit pixel, so set 3 with
                // pixel 5 gives index 29.
                int colourSet = attribute & 0x1F;

                for (int tileY = 0; tileY < CellSize; tileY++)
                {
                    for (int tileX = 0; tileX < CellSize; tileX++)
                    {
                        int pixel = Pixel(tile, tileY, tileX);
                        if (pixel != 0)
                            Put(pixels, width, scale, column * CellSize + tileX, row * CellSize + tileY, Colour(colourSet << 3 | pixel));
                    }
                }
            }
        }

        // hardware sprites (lower in the table is further in front, so they are drawn from the back)
        for (int index = SpriteCount - 1; index >= 0; index--)
        {
            int offset = 4096 + index * 4;
            int code = ram[offset + 1];
            int colour = ram[offset + 2];
            int x = ram[offset + 3];
            // Each entry is four bytes: the inverted vertical position, the code, the colour and
            // flip byte, and the horizontal position.
            int top = ram[offset];
            int colourSet = colour & 0x1F;

            // empty
            if (top == 0xFF && code == 0xFF)
                continue;

            // The vertical position is stored inverted.
            int y0 = 224 - top & 0xFF;
            // Operator precedence makes the line above (224 - top) & 0xFF. Top 0 gives 224, while
            // top 240 gives 240, which exceeds 224 and becomes 240 - 256 = -16, so the sprite
            // starts above the frame and Put clips its hidden rows.
            if (y0 > 224)
                y0 -= Width;

            // Bit 7 of the colour byte flips the sprite vertically and bit 6 flips it
            // horizontally.
            bool flipY = (colour & 0x80) != 0;
            bool flipX = (colour & 0x40) != 0;
            for (int tileY = 0; tileY < 16; tileY++)
            {
                for (int tileX = 0; tileX < 16; tileX++)
                {
                    int y = flipY ? 15 - tileY : tileY;
                    int sx = flipX ? 15 - tileX : tileX;
                    // A sprite is four tiles starting at 4*code, ordered top-left, top-right,
                    // bottom-left, bottom-right, so code 2 uses tiles 8 to 11; flipping mirrors
                    // the source coordinates, so the quadrant chosen flips as well.
                    int pixel = Pixel(4 * code + (y >> 3) * 2 + (sx >> 3), y & 7, sx & 7);
                    if (pixel != 0)
                        Put(pixels, width, scale, x + tileX, y0 + tileY, Colour(colourSet << 3 | pixel));
                }
            }
        }
    }
}
