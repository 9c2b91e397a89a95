/*
 * Redraws a 256 by 240 frame into RGBA bytes from tile codes, sprite entries and sixteen colour
 * RAM entries, writing each pixel as a scale by scale block. Background characters are 8 by 8 at
 * four bits per packed pixel, while sprites are 16 by 16 built from four bit planes. Bit 0 of the
 * control byte sets the layer order, the second-drawn layer covering the first, and pixel value 0
 * is transparent in both layers.
 */
using System.Runtime.InteropServices;

namespace RennoRex.Boards.Mach3;

/// <summary>The Mach 3 picture: a 32 by 30 tile layer and up to 62 sprites of 16 by 16, drawn in
/// an order chosen by the control byte.</summary>
public sealed partial class Mach3Video
{
    /// <summary>One decoded sprite entry.</summary>
    public readonly record struct Sprite(int X, int Y, int Code, bool FlipX, bool FlipY, bool Visible);

    public const int MapRows = 32;
    public const int CellSize = 8;
    public const int Rows = 30;
    public const int Columns = 32;
    public const int Width = 256;
    public const int Height = 240;
    public const int ObjectCount = 64;
    public const int ObjectsUsed = 62;

    private readonly byte[] _bg, _fg;

    public Mach3Video(byte[] background, byte[] foreground)
    {
        _bg = background;
        _fg = foreground;
    }

    /// <summary>One of sixteen colour RAM entries, two bytes each, as opaque ARGB with each
    /// four-bit channel doubled.</summary>
    public static uint Colour(ReadOnlySpan<byte> colourRam, int index)
    {
        index &= 0x0f;
        var hi = colourRam[index * 2];
        var r = colourRam[index * 2 + 1] & 0x0f;
        var g = hi >> 4;
        var b = hi & 0x0f;
        // Multiplying by 17 stretches 0-15 to 0-255; red sits in the low byte, so on a
        // little-endian machine the bytes read R, G, B, A. Example: 0x5A, 0x03 give 0xFFAA5533.
        return (uint)((r * 17) | ((g * 17) << 8) | ((b * 17) << 16) | 0xff000000);
    }

    /// <summary>A 4-bit background pixel: 32 bytes per character, two pixels per byte, with code
    /// bit 7 selecting the upper 4096 bytes.</summary>
    private int BgPixel(int code, int y, int x)
    {
        // Eight rows of four bytes per character; code 0x81 with y 2 and x 5 gives 32 + 8 + 2 +
        // 0x1000 = 0x102A, and odd x takes the low nibble, even x the high one.
        var addr = ((code & 0x7f) * 32) + (y * 4) + (x / 2) + ((code & 0x80) != 0 ? 0x1000 : 0);
        var nibble = _bg[addr];
        return (x & 1) != 0 ? nibble & 0x0f : nibble >> 4;
    }

    /// <summary>A 4-bit sprite pixel from four bit planes 0x2000 bytes apart, the code inverted.</summary>
    private int FgPixel(int code, int y, int x)
    {
        // 32 bytes per code in each plane, two per 16-pixel row; code 0 reads from 255 * 32.
        var addr = ((~code & 0xff) * 32) + (y * 2) + (x / 8);
        // Bit 7 of each byte is the leftmost pixel.
        var bit = 7 - (x & 7);
        var p0 = (_fg[addr] >> bit) & 1;
        var p1 = (_fg[Mach3Game.ForegroundPlane + addr] >> bit) & 1;
        var p2 = (_fg[2 * Mach3Game.ForegroundPlane + addr] >> bit) & 1;
        var p3 = (_fg[3 * Mach3Game.ForegroundPlane + addr] >> bit) & 1;
        return (p3 << 3) | (p2 << 2) | (p1 << 1) | p0;
    }

    private static void Put(Span<uint> px, int w, int scale, int x, int y, uint c)
    {
        // Bounds are checked on unscaled coordinates; the uint cast also drops negative
        // coordinates from sprites partly off the left or top.
        if ((uint)x >= Width || (uint)y >= Height)
        {
            return;
        }

        // Top-left of the scaled block; w is the scaled row width.
        var o = (y * scale * w) + (x * scale);
        for (int sy = 0; sy < scale; sy++)
        {
            for (int sx = 0; sx < scale; sx++)
            {
                px[o + (sy * w) + sx] = c;
            }
        }
    }

    /// <summary>Redraws the whole picture. scale is the integer pixel factor: the frame is 256 by
    /// 240 times scale.</summary>
    public void RenderRgba(ReadOnlySpan<byte> tiles, ReadOnlySpan<byte> fg, ReadOnlySpan<byte> colourRam, byte control, Span<byte> rgba, int scale = 1)
    {
        var w = Width * scale;
        var h = Height * scale;
        if (rgba.Length < w * h * 4)
        {
            throw new ArgumentException("the buffer is too small for the scale", nameof(rgba));
        }

        // Reinterprets the bytes as 32-bit pixels in place.
        var px = MemoryMarshal.Cast<byte, uint>(rgba);
        // Clearing leaves uncovered pixels 0, black with zero alpha.
        px.Slice(0, w * h).Clear();
        // Bit 0 set puts sprites over the background; clear puts the background over sprites.
        if ((control & 1) != 0)
        {
            DrawBackground(tiles, colourRam, px, w, scale);
            DrawForeground(fg, colourRam, px, w, scale);
        }
        else
        {
            DrawForeground(fg, colourRam, px, w, scale);
            DrawBackground(tiles, colourRam, px, w, scale);
        }
    }

    private void DrawBackground(ReadOnlySpan<byte> tiles, ReadOnlySpan<byte> colourRam, Span<uint> px, int w, int scale)
    {
        for (int row = 0; row < Rows; row++)
        {
            for (int col = 0; col < Columns; col++)
            {
                // Only the first 30 rows of 32 codes, 960 bytes, are read.
                var code = tiles[(row * Columns) + col];
                for (int y = 0; y < CellSize; y++)
                {
                    for (int x = 0; x < CellSize; x++)
                    {
                        var pixel = BgPixel(code, y, x);
                        if (pixel != 0)                 // colour 0 is transparent
                        {
                            Put(px, w, scale, (col * CellSize) + x, (row * CellSize) + y, Colour(colourRam, pixel));
                        }
                    }
                }
            }
        }
    }

    private void DrawForeground(ReadOnlySpan<byte> fg, ReadOnlySpan<byte> colourRam, Span<uint> px, int w, int scale)
    {
        // Drawn from entry 61 down to 0, so lower-numbered sprites end up on top of higher ones.
        for (int i = ObjectsUsed - 1; i >= 0; i--)
        {
            var sprite = Decode(fg, i);
            if (!sprite.Visible)
            {
                continue;
            }

            for (int y = 0; y < CellSize * 2; y++)
            {
                for (int x = 0; x < CellSize * 2; x++)
                {
                    // Flips mirror the source coordinates within the 16 by 16 cell.
                    var pixel = FgPixel(sprite.Code, sprite.FlipY ? 15 - y : y, sprite.FlipX ? 15 - x : x);
                    if (pixel != 0)
                    {
                        Put(px, w, scale, sprite.X + x, sprite.Y + y, Colour(colourRam, pixel));
                    }
                }
            }
        }
    }
}
