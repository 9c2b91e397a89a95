using RennoRex.App.Graphics;
using RennoRex.Boards.Lair;
using RennoRex.Platform;

namespace RennoRex.App.Rom;

/// <summary>Where the LED readout goes (<c>--hud</c>): in the side bars when they are wide enough
/// (Auto), in the side bars whenever they can hold it (Pillar), or over the video (Over).</summary>
public enum HudMode
{
    Auto,
    Pillar,
    Over,
}

/// <summary>
/// The cabinet's seven-segment readout drawn as a strip along the top of the overlay canvas, over
/// the video: player 1's score and lives on the left, the credits in the middle, player 2's lives
/// and score on the right. The static helpers draw single digits and labels for the pillars too.
/// </summary>
public sealed class LedStrip
{
    // Lit and unlit segment colours, the label colour and the strip's backing.
    private static readonly Rgba Lit = new(0xFF, 0x30, 0x18);
    private static readonly Rgba Unlit = new(0x38, 0x08, 0x06);
    private static readonly Rgba LabelColor = new(0xFF, 0xC8, 0x40);
    private static readonly Rgba Shadow = new(0, 0, 0, 200);
    private static readonly Rgba Backing = new(0, 0, 0, 150);

    /// <summary>Segments a-g (bits 0-6: top, top right, bottom right, bottom, bottom left, top
    /// left, middle) of the looks 0-14: the figures, then A b C d E.</summary>
    private static readonly byte[] Faces =
        { 0x3F, 0x06, 0x5B, 0x4F, 0x66, 0x6D, 0x7D, 0x07, 0x7F, 0x6F, 0x77, 0x7C, 0x39, 0x5E, 0x79 };

    private IOverlayCanvas? _canvas;
    private int _drawnVersion = -1;

    /// <summary>Pixel width of a label at <paramref name="scale"/> (the block font).</summary>
    public static int TextWidth(string text, int scale) => BlockFont.Width(text, scale);

    /// <summary>Draws a label in the block font; a <paramref name="shadow"/> above 0 puts a dark
    /// copy that many pixels down and right under it, for reading over the video.</summary>
    public static void Label(IOverlayCanvas c, string text, int x, int y, int scale, int shadow)
    {
        if (shadow > 0) BlockFont.Draw(c, text, x + shadow, y + shadow, scale, Shadow);
        BlockFont.Draw(c, text, x, y, scale, LabelColor);
    }

    /// <summary>
    /// Draws one digit in the <paramref name="width"/> x <paramref name="height"/> box at (x, y)
    /// with segments <paramref name="thickness"/> thick, as <see cref="LedDisplay.Look"/> gives it:
    /// a figure or letter lit, <see cref="LedDisplay.LookBlank"/> all unlit, and
    /// <see cref="LedDisplay.LookLamp"/> a lit lamp in the middle.
    /// </summary>
    public static void DrawDigit(IOverlayCanvas c, int x, int y, int width, int height, int thickness, byte look)
    {
        int t = thickness, mid = y + (height - t) / 2;
        byte on = look < Faces.Length ? Faces[look] : (byte)0;
        void Seg(int bit, int sx, int sy, int sw, int sh)
            => c.FillRect(sx, sy, sw, sh, (on >> bit & 1) != 0 ? Lit : Unlit);

        Seg(0, x + t, y, width - 2 * t, t);
        Seg(1, x + width - t, y + t, t, mid - y - t);
        Seg(2, x + width - t, mid + t, t, y + height - t - mid - t);
        Seg(3, x + t, y + height - t, width - 2 * t, t);
        Seg(4, x, mid + t, t, y + height - t - mid - t);
        Seg(5, x, y + t, t, mid - y - t);
        Seg(6, x + t, mid, width - 2 * t, t);
        if (look == LedDisplay.LookLamp)
        {
            int side = Math.Max(2, 3 * t);
            c.FillRect(x + (width - side) / 2, y + (height - side) / 2, side, side, Lit);
        }
    }

    /// <summary>Makes the next <see cref="Update"/> draw the strip in full.</summary>
    public void Invalidate() => _drawnVersion = -1;

    /// <summary>Draws the strip when the LED values changed, the canvas was replaced or
    /// <see cref="Invalidate"/> was called; returns true when it drew.</summary>
    public bool Update(IOverlayCanvas canvas, LedDisplay led)
    {
        if (canvas == _canvas && led.Version == _drawnVersion) return false;
        _canvas = canvas;
        _drawnVersion = led.Version;

        // One unit per 320 canvas pixels: a digit is 6 x 11 units, 8 units apart.
        int u = Math.Max(1, canvas.Width / 320);
        int dw = 6 * u, dh = 11 * u, pitch = 8 * u, t = u, top = 2 * u;
        int band = dh + 4 * u;
        canvas.FillRect(0, 0, canvas.Width, band, Backing, DrawMode.Replace);

        void Digits(int x, int first, int count)
        {
            for (int i = 0; i < count; i++)
                DrawDigit(canvas, x + i * pitch, top, dw, dh, t, led.Look(first + i));
        }

        // The scores keep 4 units from the edges, the lives one digit's pitch from the scores.
        int edge = 4 * u, right = canvas.Width - edge - 5 * pitch - dw;
        Digits(edge, 8, 6);                              // player 1's score
        Digits(edge + 7 * pitch, 14, 1);                 // player 1's lives
        Digits((canvas.Width - pitch - dw) / 2, 6, 2);   // credits
        Digits(right - 2 * pitch, 15, 1);                // player 2's lives
        Digits(right, 0, 6);                             // player 2's score
        return true;
    }
}
