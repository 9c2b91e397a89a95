using RennoRex.Platform;

namespace RennoRex.App.Graphics;

/// <summary>
/// Always-available text backend: renders with the in-code 5x7 block font and
/// scales it up with nearest-neighbour, which keeps blocks perfectly square
/// (smooth scaling would smear the staircase edges into mush).
/// </summary>
public sealed class BlockMenuText : IMenuText
{
    private readonly int _title, _item, _hint;

    /// <summary>Scales are derived from the output height. Block fonts only look
    /// good at integer multiples, so a fractional ratio is deliberately avoided.</summary>
    public BlockMenuText(int height)
    {
        // Integer scales from the output height: 1080 lines give item 7, title 7 + 3 + 1 = 11 and
        // hint 3 + 1 = 4. 480 lines give 3, 5 and 1.
        _item = Math.Max(2, height / 150);
        _title = _item + _item / 2 + 1;
        _hint = Math.Max(1, _item / 2 + (_item > 3 ? 1 : 0));
    }

    private int Scale(MenuTextKind k) => k switch
    {
        MenuTextKind.Title => _title,
        MenuTextKind.Item => _item,
        _ => _hint,
    };

    public (int Width, int Height) Measure(string text, MenuTextKind kind)
    {
        int s = Scale(kind);
        return (BlockFont.Width(text, s), BlockFont.Height(s));
    }

    public void Draw(IOverlayCanvas canvas, string text, MenuTextKind kind,
                     int x, int y, Rgba color, float alpha)
    {
        var (w, h) = Measure(text, kind);
        // Nothing is allocated or drawn when the measured width is zero or less.
        if (w <= 0) return;

        // Render the text into its own layer first, then blit it onto the menu layer.
        var block = new OverlayCanvas(w, h);
        // Glyphs are drawn fully opaque in the caller's colour. The caller's alpha is applied
        // once, by the blit.
        BlockFont.Draw(block, text, 0, 0, Scale(kind), new Rgba(color.R, color.G, color.B, 255));
        MenuPaint.Blit(canvas, new RgbaBitmap(w, h, block.Pixels.ToArray()), x, y, alpha);
    }

    public void DrawGlow(IOverlayCanvas canvas, string text, MenuTextKind kind,
                         int x, int y, Rgba color, float alpha, int radius)
    {
        var (w, h) = Measure(text, kind);
        if (w <= 0) return;

        var block = new OverlayCanvas(w, h);
        BlockFont.Draw(block, text, 0, 0, Scale(kind), new Rgba(color.R, color.G, color.B, 255));
        var big = MenuPaint.Blur(new RgbaBitmap(w, h, block.Pixels.ToArray()), radius, color);
        // The glow lands 2 * radius up and left: radius 3 at (100, 50) blits at (94, 44).
        MenuPaint.Blit(canvas, big, x - radius * 2, y - radius * 2, alpha);
    }
}
