namespace RennoRex.Boards.Firefox;

/// <summary>
/// The board's picture: a 512x512 alpha map of 64x64 character cells (the text and the cockpit
/// panel) and 32 sprite strips of eight 16x16 sprites, over the background colour. Both layers
/// read the video RAM as it stood at the last <see cref="Snapshot"/>, taken once a field.
///
/// <para>Main RAM layout: character map 0x1000-0x1FFF (one code a cell, rows of 64), sprite
/// pages 0x2000-0x27FF (four pages of 32 entries of 16 bytes, <see cref="Page"/> picks one),
/// sprite colours 0x2800-0x2AFF and alpha colours 0x2C00-0x2EFF (256 red bytes, then 256 green,
/// then 256 blue; the blue byte's low two bits are the colour's level 0-3).</para>
///
/// <para>A sprite entry: byte 0 flags (bit 0 = u bit 8, bit 1 = v bit 8, bits 2-3 colour,
/// bit 4 flip y, bit 5 flip x, bits 6-7 code bits 8-9), byte 1 u, byte 2 v, bytes 8-15 the
/// strip's eight codes (slots 0-7). A strip with v = 0 is off.</para>
/// </summary>
public sealed class FirefoxVideo
{
    public const int MapSize = 512;
    public const int TileMapStart = 0x1000;
    public const int SpritePagesStart = 0x2000;
    public const int SpriteColoursStart = 0x2800;
    public const int AlphaColoursStart = 0x2C00;
    public const int SpritesPerPage = 32;
    public const int PageBytes = 0x200;

    private const int ShotStart = TileMapStart;
    private const int ShotSize = 0x2000;

    private readonly byte[] _gfx0, _gfx1, _chars, _ram;
    private readonly byte[] _shot = new byte[ShotSize];
    private readonly byte[] _map = new byte[MapSize * MapSize * 4];
    /// <summary>Per character code: its colour when all 64 pixels are that one colour, else -1.</summary>
    private readonly int[] _solid = new int[256];
    private int _shotPage = -1;

    public FirefoxVideo(byte[] gfx0, byte[] gfx1, byte[] chars, byte[] ram)
    {
        if (gfx0.Length < FirefoxGame.Gfx0Size || gfx1.Length < FirefoxGame.Gfx1Size || chars.Length < FirefoxGame.CharSize)
        {
            throw new ArgumentException("sprite or character ROM too small");
        }
        if (ram.Length < ShotStart + ShotSize)
        {
            throw new ArgumentException("the video RAM ends at 0x2FFF", nameof(ram));
        }
        _gfx0 = gfx0;
        _gfx1 = gfx1;
        _chars = chars;
        _ram = ram;
        for (int code = 0; code < 256; code++)
        {
            int first = CharPixel(code, 0, 0);
            bool same = true;
            for (int p = 1; p < 64 && same; p++) same = CharPixel(code, p & 7, p >> 3) == first;
            _solid[code] = same && first != 0 ? first : -1;
        }
    }

    public FirefoxOptions Options { get; set; } = new();

    /// <summary>The page register (0x2F00): its low two bits pick the sprite page.</summary>
    public byte Page { get; set; }

    /// <summary>Moves on whenever a snapshot differs from the one before.</summary>
    public int Version { get; private set; }

    /// <summary>Pixels the alpha layer and the sprite layer drew at the last render.</summary>
    public int AlphaPixels { get; private set; }
    public int SpritePixels { get; private set; }

    /// <summary>Takes the video RAM and the page for the renders that follow.</summary>
    public void Snapshot()
    {
        ReadOnlySpan<byte> live = _ram.AsSpan(ShotStart, ShotSize);
        int page = Page & 3;
        if (page == _shotPage && live.SequenceEqual(_shot)) return;
        live.CopyTo(_shot);
        _shotPage = page;
        Version++;
    }

    /// <summary>Renders the options' window of the alpha map, stretched to w x h RGBA pixels.</summary>
    public void RenderRgba(Span<byte> rgba, int w, int h)
    {
        if (rgba.Length < w * h * 4) throw new ArgumentException("the buffer is too small", nameof(rgba));
        FirefoxOptions o = Options;
        Array.Clear(_map);
        AlphaPixels = SpritePixels = 0;
        if (o.ShowBackdrop) DrawBackdrop();
        bool spritesFirst = o.Order == LayerOrder.SurfaceAboveSprites;
        if (spritesFirst && o.ShowSprites) DrawSprites();
        if (o.ShowAlpha) DrawAlpha();
        if (!spritesFirst && o.ShowSprites) DrawSprites();

        int ww = Math.Max(1, o.WindowWidth), wh = Math.Max(1, o.WindowHeight);
        for (int y = 0; y < h; y++)
        {
            int ay = o.WindowY + (int)((long)y * wh / h);
            for (int x = 0; x < w; x++)
            {
                int ax = o.WindowX + (int)((long)x * ww / w);
                int q = (y * w + x) * 4;
                if ((uint)ax < MapSize && (uint)ay < MapSize)
                    _map.AsSpan((ay * MapSize + ax) * 4, 4).CopyTo(rgba.Slice(q, 4));
                else
                    rgba.Slice(q, 4).Clear();
            }
        }
    }

    /// <summary>The opacity of a colour level: a third a level, or opaque for every level.</summary>
    private int LevelAlpha(int level) => Options.LevelIsOpacity ? level * 0x55 : 255;

    /// <summary>Colour entry i of a table: (red, green, blue, level).</summary>
    private (byte R, byte G, byte B, int Level) Colour(int tableStart, int i)
    {
        int at = tableStart - ShotStart + (i & 0xFF);
        byte b = _shot[at + 0x200];
        return (_shot[at], _shot[at + 0x100], b, b & 3);
    }

    private void DrawBackdrop()
    {
        (byte r, byte g, byte b, int level) = Colour(SpriteColoursStart, 0);
        int a = LevelAlpha(level);
        // An opaque colour other than black is the hit flash, drawn at the chosen strength.
        if (a == 255 && (r | g | b) != 0) a = (int)Math.Round(255 * Math.Clamp(Options.HitFlashOpacity, 0, 1));
        if (a == 0) return;
        for (int i = 0; i < _map.Length; i += 4)
        {
            _map[i] = r;
            _map[i + 1] = g;
            _map[i + 2] = b;
            _map[i + 3] = (byte)a;
        }
    }

    private void DrawAlpha()
    {
        int n = 0;
        for (int cy = 0; cy < 64; cy++)
        {
            for (int cx = 0; cx < 64; cx++)
            {
                int code = _shot[TileMapStart - ShotStart + cy * 64 + cx];
                int solid = _solid[code];
                if (solid >= 0 && Options.ColouredBoxesTransparent)
                {
                    (byte r, byte g, byte b, _) = Colour(AlphaColoursStart, solid);
                    if (r != g || g != b) continue;
                }
                for (int py = 0; py < 8; py++)
                {
                    for (int px = 0; px < 8; px++)
                    {
                        int c = CharPixel(code, px, py);
                        if (c == 0) continue;
                        (byte r, byte g, byte b, int level) = Colour(AlphaColoursStart, c);
                        int a = LevelAlpha(level);
                        if (a == 0) continue;
                        Put(cx * 8 + px, cy * 8 + py, r, g, b, a);
                        n++;
                    }
                }
            }
        }
        AlphaPixels = n;
    }

    private void DrawSprites()
    {
        FirefoxOptions o = Options;
        int n = 0;
        int tw = Math.Max(1, (int)Math.Ceiling(16 * o.SpriteScaleX));
        int th = Math.Max(1, (int)Math.Ceiling(16 * o.SpriteScaleY));
        int page = SpritePagesStart - ShotStart + (_shotPage & 3) * PageBytes;
        for (int s = 0; s < SpritesPerPage; s++)
        {
            int e = page + s * 16;
            int flags = _shot[e];
            int u = _shot[e + 1] | ((flags & 1) << 8);
            int v = _shot[e + 2] | ((flags & 2) << 7);
            if (v == 0) continue;
            int colour = (flags >> 2) & 3;
            bool flipY = (flags & 0x10) != 0, flipX = (flags & 0x20) != 0;
            int left = (int)Math.Round((v + o.SpriteOriginX) * o.SpriteScaleX);
            double bottom = (o.SpriteOriginY - u) * o.SpriteScaleY;
            for (int slot = 0; slot < 8; slot++)
            {
                int code = _shot[e + 8 + slot] | ((flags >> 6) << 8);
                int rowFromTop = o.ReverseStrips ? slot : 7 - slot;
                int top = (int)Math.Round(bottom - (8 - rowFromTop) * 16 * o.SpriteScaleY);
                for (int dy = 0; dy < th; dy++)
                {
                    int sy = Math.Min(15, (int)(dy / o.SpriteScaleY));
                    if (flipY) sy = 15 - sy;
                    for (int dx = 0; dx < tw; dx++)
                    {
                        int sx = Math.Min(15, (int)(dx / o.SpriteScaleX));
                        if (flipX) sx = 15 - sx;
                        int p = SpritePixel(code, sx, sy);
                        if (p == 0) continue;
                        (byte r, byte g, byte b, int level) = Colour(SpriteColoursStart, colour * 64 + p);
                        int a = LevelAlpha(level);
                        if (a == 0) continue;
                        if (Put(left + dx, top + dy, r, g, b, a)) n++;
                    }
                }
            }
        }
        SpritePixels = n;
    }

    /// <summary>Pixel (x, y) of a character: 32 bytes a character, 4 a row, high nibble first.</summary>
    private int CharPixel(int code, int x, int y)
    {
        byte b = _chars[(code << 5) + (y << 2) + (x >> 1)];
        return (x & 1) == 0 ? b >> 4 : b & 0xF;
    }

    /// <summary>Pixel (x, y) of a sprite, six bits: the low four from <c>gfx0</c> (8 bytes a row,
    /// high nibble first), the high two from <c>gfx1</c> (4 bytes a row, leftmost pixel in bits 7-6).</summary>
    private int SpritePixel(int code, int x, int y)
    {
        byte lo = _gfx0[(code << 7) + (y << 3) + (x >> 1)];
        byte hi = _gfx1[(code << 6) + (y << 2) + (x >> 2)];
        int low = (x & 1) == 0 ? lo >> 4 : lo & 0xF;
        int high = (hi >> (6 - 2 * (x & 3))) & 3;
        return low | (high << 4);
    }

    /// <summary>Lays a pixel over the map (straight alpha); false outside the map.</summary>
    private bool Put(int x, int y, byte r, byte g, byte b, int a)
    {
        if ((uint)x >= MapSize || (uint)y >= MapSize) return false;
        int i = (y * MapSize + x) * 4;
        int da = _map[i + 3];
        if (a == 255 || da == 0)
        {
            _map[i] = r;
            _map[i + 1] = g;
            _map[i + 2] = b;
            _map[i + 3] = (byte)a;
            return true;
        }
        // Source over destination: the destination shows through by (255 - a).
        int under = da * (255 - a) / 255;
        int oa = a + under;
        _map[i] = (byte)((r * a + _map[i] * under) / oa);
        _map[i + 1] = (byte)((g * a + _map[i + 1] * under) / oa);
        _map[i + 2] = (byte)((b * a + _map[i + 2] * under) / oa);
        _map[i + 3] = (byte)oa;
        return true;
    }
}
