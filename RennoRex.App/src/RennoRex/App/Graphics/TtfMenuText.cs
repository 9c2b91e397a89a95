/*
 * Turns menu strings into bitmaps from three SDL_ttf fonts, one per text kind, and lays them onto
 * the overlay through MenuPaint. Measure, Draw and DrawGlow share one render cache, so measuring a
 * string also renders it, and each glow is blurred once from the plain render and then reused.
 */
using RennoRex.Platform;

namespace RennoRex.App.Graphics;

/// <summary>Menu text in TrueType faces through SDL_ttf. Every rendered string, and each blurred
/// glow built from one, is cached by its text, kind and colour.</summary>
public sealed class TtfMenuText : IMenuText, IDisposable
{
    readonly ITextFont _title, _item, _hint;
    readonly Dictionary<(string, MenuTextKind, Rgba), RgbaBitmap> _cache = new();

    public TtfMenuText(ITextFont title, ITextFont item, ITextFont hint)
    {
        _title = title;
        _item = item;
        _hint = hint;
    }

    ITextFont Font(MenuTextKind k) => k switch { MenuTextKind.Title => _title,
        MenuTextKind.Item => _item, _ => _hint };

    RgbaBitmap? Get(string text, MenuTextKind kind, Rgba color)
    {
        // The key drops the colour's alpha, so colours differing only in alpha share one bitmap;
        // alpha is applied at blit time.
        var key = (text, kind, new Rgba(color.R, color.G, color.B));
        // A null render is cached too, so a failed string is not rendered again.
        if (!_cache.TryGetValue(key, out var bmp)) _cache[key] = bmp = Font(kind).Render(text, color.R, color.G, color.B, false);
        return bmp;
    }

    public (int Width, int Height) Measure(string text, MenuTextKind kind)
    {
        var b = Get(text, kind, MenuColors.Text);
        return b is null ? (0, 0) : (b.Width, b.Height);
    }

    public void Draw(IOverlayCanvas canvas, string text, MenuTextKind kind, int x, int y, Rgba color, float alpha)
    {
        var bmp = Get(text, kind, color);
        if (bmp is not null) MenuPaint.Blit(canvas, bmp, x, y, alpha);
    }

    public void DrawGlow(IOverlayCanvas canvas, string text, MenuTextKind kind, int x, int y, Rgba color, float alpha, int radius)
    {
        var bmp = Get(text, kind, color);
        if (bmp is null) return;

        var key = (text + "\u0001glow" + radius, kind, new Rgba(color.R, color.G, color.B));
        if (!_cache.TryGetValue(key, out var comp))
            _cache[key] = comp = MenuPaint.Blur(bmp, radius, color);

        // Blur pads the bitmap by twice the radius on each side, so shifting back by that amount
        // lines the glow up with the text.
        if (comp is not null) MenuPaint.Blit(canvas, comp, x - radius * 2, y - radius * 2, alpha);
    }

    public void Dispose()
    {
        _title.Dispose();
        _item.Dispose();
        _hint.Dispose();
    }
}
