namespace RennoRex.App.Graphics;

using RennoRex.Platform;
using RennoRex.Singe;

/// <summary>
/// The Singe overlay service: sprites and text drawn onto a retained overlay
/// canvas, with fonts supplied by an injected loader.
/// </summary>
public sealed class OverlayService : IOverlayService
{
    /// <summary>Rendered text bitmaps cached for reuse, capped so that a
    /// counter that changes every frame cannot grow the cache without bound.</summary>
    private const int MaxCachedTexts = 3000;

    private IOverlayCanvas _canvas;
    private readonly Func<int, int, IOverlayCanvas> _resize;
    private readonly Func<string, double, ITextFont?>? _fontLoader;
    private readonly Action<string>? _log;

    private readonly List<Sprite?> _sprites = new();
    private readonly List<ITextFont?> _fonts = new();
    /// <summary>
    /// Keyed by selected font handle, packed colour, hard flag and text.
    /// </summary>
    private readonly Dictionary<TextKey, RgbaBitmap> _textBitmaps = new();
    /// <summary>
    /// Maps a cache key to the sprite handle TextToSprite returned for it. UnloadSprite leaves
    /// these handles alone.
    /// </summary>
    private readonly Dictionary<TextKey, int> _textSprites = new();

    private int _selectedFont, _quality = 1;
    private byte _r = 255, _g = 255, _b = 255;
    private bool _warnedNoFont;

    public OverlayService(IOverlayCanvas canvas, Func<int, int, IOverlayCanvas> resize,
                          int videoWidth, int videoHeight,
                          Func<string, double, ITextFont?>? fontLoader, Action<string>? log = null)
    {
        _canvas = canvas;
        _resize = resize;
        VideoWidth = videoWidth;
        VideoHeight = videoHeight;
        _fontLoader = fontLoader;
        _log = log;
    }

    public IOverlayCanvas Canvas => _canvas;
    public int Width => _canvas.Width;
    public int Height => _canvas.Height;
    public int VideoWidth { get; }
    public int VideoHeight { get; }

    /// <summary>Text rasterisations actually performed: with the text cache
    /// working this counts distinct strings, not frames.</summary>
    public int TextRenders { get; private set; }

    public void Clear() => _canvas.Clear(default);

    // --- images ----------------------------------------------------------------

    public int LoadSprite(string path)
    {
        try
        {
            var png = PngDecoder.Load(path);
            _sprites.Add(new Sprite
            {
                Bitmap = new RgbaBitmap(png.Width, png.Height, png.Rgba),
                Width = png.Width,
                Height = png.Height,
            });
            // Handles are list positions plus one, and 0 means failure. Slots are never removed,
            // so a handle keeps its number for the service's lifetime.
            return _sprites.Count; // handles are 1-based
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Only I/O, format and access errors become a logged 0. Any other exception reaches
            // the caller.
            _log?.Invoke($"sprite '{path}' not loaded: {ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// Out-of-range handles are ignored. The slot is nulled, not removed, so later handles keep
    /// their positions and the freed number is not reused.
    /// </summary>
    public void UnloadSprite(int sprite)
    {
        // Sprites backing a TextToSprite string are owned by the text cache.
        if (sprite >= 1 && sprite <= _sprites.Count && !_textSprites.ContainsValue(sprite))
            _sprites[sprite - 1] = null;
    }

    /// <summary>
    /// Handle 0, out-of-range handles and unloaded handles all yield null, so drawing does nothing
    /// and the size calls return 0.
    /// </summary>
    private Sprite? Get(int h) => h < 1 || h > _sprites.Count ? null : _sprites[h - 1];

    public int GetSpriteWidth(int sprite) => Get(sprite)?.Width ?? 0;
    public int GetSpriteHeight(int sprite) => Get(sprite)?.Height ?? 0;

    public void DrawSprite(int sprite, double x, double y)
    {
        var s = Get(sprite);
        if (s?.Bitmap is null) return;
        if (!TryPixel(x, out int px) || !TryPixel(y, out int py)) return;
        _canvas.DrawImage(s.Bitmap, px, py);
    }

    /// <summary>
    /// A double's pixel position, rejected before the conversion can overflow:
    /// NaN and coordinates beyond a million pixels either way are skipped.
    /// </summary>
    private static bool TryPixel(double v, out int p)
    {
        p = 0;
        if (double.IsNaN(v) || v < -1e6 || v > 1e6)
            return false;
        // Rounds half up: 2.5 gives 3, -0.5 gives 0, -1.5 gives -1. Infinities fail the range test
        // above.
        p = (int)Math.Floor(v + 0.5);
        return true;
    }

    // --- fonts & text ------------------------------------------------------------

    public int LoadFont(string path, double size)
    {
        ITextFont? font = null;
        // Any loader exception, including the one from a null loader, is logged and the font is
        // reported as not loaded.
        try { font = _fontLoader!.Invoke(path, size); }
        catch (Exception ex) { _log?.Invoke($"font '{path}' failed: {ex.Message}"); }
        if (font is null)
        {
            _log?.Invoke($"font '{path}' not loaded");
            return 0;
        }

        _fonts.Add(font);
        // Font handles are 1-based too, and 0 from this method means no font.
        return _fonts.Count;
    }

    /// <summary>
    /// Not validated here. An invalid selection is caught when text is drawn.
    /// </summary>
    public void SelectFont(int font) => _selectedFont = font;
    public void SetFontQuality(int quality) => _quality = quality;

    public void SetForeground(int r, int g, int b)
    {
        // Out-of-range channels saturate: 300 becomes 255, -5 becomes 0.
        _r = (byte)Math.Clamp(r, 0, 255);
        _g = (byte)Math.Clamp(g, 0, 255);
        _b = (byte)Math.Clamp(b, 0, 255);
    }

    private readonly struct TextKey : IEquatable<TextKey>
    {
        public readonly int Font;
        public readonly int Color;
        public readonly bool Hard;
        public readonly string Text;

        public TextKey(int font, int color, bool hard, string text)
        {
            Font = font;
            Color = color;
            Hard = hard;
            Text = text;
        }

        public bool Equals(TextKey o) =>
            Font == o.Font && Color == o.Color && Hard == o.Hard && Text == o.Text;

        public override bool Equals(object? obj) => obj is TextKey k && Equals(k);

        public override int GetHashCode() => HashCode.Combine(Font, Color, Hard, Text);
    }

    /// <summary>Rasterized text, cached per (font, colour, quality, string), so
    /// repeated PrintText calls copy a cached bitmap instead of rendering the
    /// text again every frame.</summary>
    private RgbaBitmap? TextBitmap(string text, out TextKey key)
    {
        key = default;
        if (_selectedFont < 1 || _selectedFont > _fonts.Count || _fonts[_selectedFont - 1] is null)
        {
            // The missing-font warning is logged at most once per service.
            if (!_warnedNoFont)
            {
                _warnedNoFont = true;
                _log?.Invoke("text drawn without a usable font; it is skipped");
            }
            return null;
        }

        // Colour packs into 24 bits, e.g. (255, 128, 0) gives 0xFF8000. Quality is reduced to a
        // flag, so every quality above 1 shares one entry.
        key = new TextKey(_selectedFont, (_r << 16) | (_g << 8) | _b, _quality <= 1, text);
        if (_textBitmaps.TryGetValue(key, out var cached)) return cached;

        // Bound the cache: a text that changes every frame would otherwise grow it forever.
        if (_textBitmaps.Count >= MaxCachedTexts) _textBitmaps.Clear();

        // A full cache is dropped all at once. Bitmaps already handed to text sprites stay
        // referenced by those sprites.
        var bmp = _fonts[_selectedFont - 1]!.Render(text, _r, _g, _b, key.Hard);
        // Counts cache misses only.
        TextRenders++;
        _textBitmaps[key] = bmp;
        return bmp;
    }

    public void PrintText(double x, double y, string text)
    {
        // Empty text returns before the font check, so it never triggers the warning.
        if (text.Length == 0) return;
        var bmp = TextBitmap(text, out _);
        if (bmp is null) return;
        if (!TryPixel(x, out int px) || !TryPixel(y, out int py)) return;
        _canvas.DrawImage(bmp, px, py);
    }

    public int TextToSprite(string text)
    {
        var bmp = TextBitmap(text, out var key);
        // With no valid font selected, this returns 0 and adds no sprite.
        if (_selectedFont < 1 || _selectedFont > _fonts.Count) return 0;
        // The same font, colour, flag and text always yield the same handle, even after the bitmap
        // cache is cleared, so repeated calls add no sprites.
        if (_textSprites.TryGetValue(key, out var existing)) return existing;

        _sprites.Add(new Sprite
        {
            Bitmap = bmp,
            Width = bmp?.Width ?? 0,
            Height = bmp?.Height ?? 0,
        });
        var handle = _sprites.Count;
        _textSprites[key] = handle;
        return handle;
    }

    // --- display -----------------------------------------------------------------

    public void SetResolution(int width, int height)
    {
        // Zero or absurd dimensions are ignored rather than handed to the resize callback.
        if (width < 1 || height < 1 || width > 8192 || height > 8192) return;
        // An unchanged size keeps the current canvas. Otherwise the canvas becomes whatever the
        // callback returns, and Width and Height follow it.
        if (width == _canvas.Width && height == _canvas.Height) return;
        _canvas = _resize(width, height);
    }

    private sealed class Sprite
    {
        public RgbaBitmap? Bitmap;
        public int Width, Height;
    }
}
