using System.Runtime.CompilerServices;

namespace RennoRex.Boards.Cobra;

/// <summary>
/// The video board: two tilemap layers, a Layer C bitmap and sprite strips, composed from a
/// snapshot of tile and palette RAM into a palette index map and rendered to RGBA.
/// </summary>
public sealed class CobraVideo
{
    public const int MapSize = 256;                 // one 256-pixel map, always
    public const int Width = 32 * 8;                // 256
    public const int Height = 30 * 8;               // 240
    /// <summary>Visible line 0 is map line 8.</summary>
    public const int TopRow = 8;

    // Offsets into tile RAM.
    public const int LayerCCodes = 0x1000;
    public const int LayerBCodes = 0x800;
    public const int LayerBAttrs = 0xC00;
    public const int LayerDCodes = 0x1800;
    public const int LayerDAttrs = 0x1C00;
    public const int StripOffsetEnd = 0x3E0;
    public const int SpritesPerStrip = 7;

    private readonly byte[] _tileRam;
    private readonly byte[] _paletteRam;
    private byte[] _gfx0;                           // background planes
    private bool _swapped;                          // sprite halves exchanged
    private byte[] _gfx1;

    private readonly byte[] _snapRam = new byte[0x2000];
    private readonly byte[] _snapPal = new byte[0x40];
    private readonly byte[] _tiles0 = new byte[1024 * 8 * 8];   // pen per pixel, one set
    private readonly byte[] _tiles1 = new byte[1024 * 8 * 8];   // the other set
    private readonly byte[] _sprites = new byte[256 * 16 * 16];
    private readonly byte[] _index = new byte[Width * MapSize]; // palette byte per pixel, 0xFF empty
    private readonly uint[] _rgba = new uint[256];         // one entry per palette colour
    private int _version = 1;
    private bool _first = true;
    public CobraColourModel ColourModel { get; set; } = CobraColourModel.Reference;
    CobraPlaneOrder _planeOrder = CobraPlaneOrder.Swapped01;

    /// <summary>Extra colour entries used by the reference colour model.</summary>
    const int VGreen = 128;
    const int VPink = 129;
    const int VBlack = 130;
    const int VYellowWhite = 131;

    /// <summary>How the colour byte maps onto each gun.</summary>
    public CobraColourOrder ColourOrder { get; set; } = CobraColourOrder.GreenRedBlue;

    public PaletteRule PaletteRule { get; set; }

    /// <summary>Nudge the sprite objects on both axes, for comparing placements.</summary>
    public int SpriteDx { get; set; }
    public int SpriteDy { get; set; }

    /// <summary>Exchange the two 8-pixel halves of each sprite row.</summary>
    public bool SpriteBlocksSwapped
    {
        get => _swapped;
        // Only the sprite pens depend on the half swap, so only they are decoded again. An
        // unchanged value does no work.
        set { if (_swapped != value) { _swapped = value; Redecode(); } }
    }

    /// <summary>Swap X and Y (and the two flips) of each strip sprite.</summary>
    public bool SpritesTransposed { get; set; } = true;

    /// <summary>Which tile set and which bank the Layer C bitmap uses, and the palette it
    /// carries; a negative set turns the layer off.</summary>
    public int LayerCSet { get; set; } = 1;
    public int LayerCBank { get; set; } = 2;
    public int LayerCPalette { get; set; } = 2;
    public CobraLayerCGate LayerCGate { get; set; } = CobraLayerCGate.CockpitAttribute;

    public int SpritePalette { get; set; } = 5;
    public CobraColourOrder SpriteColourOrder { get; set; } = CobraColourOrder.RedGreenBlue;

    public CobraVideo(byte[] gfx0, byte[] gfx1, byte[] tileRam, byte[] paletteRam)
    {
        // Decoding reads up to 0x4000 + 0x1FFF, so each set needs three full planes.
        if (gfx0.Length < 0x6000 || gfx1.Length < 0x6000)
            throw new ArgumentException("a graphics set is three 8 KiB planes");
        if (tileRam.Length < 0x2000) throw new ArgumentException("tile RAM is 8 KiB");
        if (paletteRam.Length < 0x40) throw new ArgumentException("palette RAM is 64 bytes");
        _tileRam = tileRam;
        _paletteRam = paletteRam;
        _gfx0 = gfx0;
        _gfx1 = gfx1;
        DecodeAll();
    }

    void DecodeAll()
    {
        DecodeTiles(_gfx0, _tiles0, _planeOrder);
        DecodeTiles(_gfx1, _tiles1, _planeOrder);
        DecodeSprites(_gfx1, _sprites, _swapped, _planeOrder);
    }

    /// <summary>The plane pairing used when decoding tiles and sprites.</summary>
    public CobraPlaneOrder PlaneOrder
    {
        get => _planeOrder;
        // Plane order affects both tile sets and the sprites, so all three are decoded again.
        set { if (_planeOrder != value) { _planeOrder = value; DecodeAll(); _version++; } }
    }

    void Redecode()
    {
        DecodeSprites(_gfx1, _sprites, _swapped, _planeOrder);
        _version++;
    }

    /// <summary>Bumped on every change that invalidates the rendered frame.</summary>
    public int Version => _version;

    /// <summary>Swap in a new graphics set and regenerate every pixel plane.</summary>
    public void ReloadGraphics(byte[] gfx0, byte[] gfx1)
    {
        _gfx0 = gfx0;
        _gfx1 = gfx1;
        DecodeAll();
        _version++;
    }

    /// <summary>Tiles: 1024 8x8 tiles over three planes of 0x2000 bytes each, rows stored
    /// bottom-up.</summary>
    public static void DecodeTiles(byte[] gfx, byte[] pens, CobraPlaneOrder order = CobraPlaneOrder.Natural)
    {
        for (int c = 0; c < 1024; c++)
            for (int row = 0; row < 8; row++)
            {
                // Rows are stored bottom-up, so row 0 reads byte 7 of the tile. Bit x of each
                // plane byte gives pixel x, so the leftmost pixel comes from bit 0.
                int at = c * 8 + (7 - row);
                byte p0 = gfx[at], p1 = gfx[0x2000 + at], p2 = gfx[0x4000 + at];
                for (int x = 0; x < 8; x++)
                    pens[c * 64 + row * 8 + x] = Pen((p0 >> x) & 1, (p1 >> x) & 1, (p2 >> x) & 1, order);
            }
    }

    /// <summary>Combine one bit of each plane into a pen; any order but Natural exchanges
    /// planes 0 and 1.</summary>
    public static byte Pen(int p0, int p1, int p2, CobraPlaneOrder order)
    {
        return order == CobraPlaneOrder.Natural
            ? (byte)(p0 | (p1 << 1) | (p2 << 2))
            : (byte)(p1 | (p0 << 1) | (p2 << 2));
    }

    /// <summary>Sprites: 256 16x16 tiles over three planes, two 8-pixel halves per row 16 bytes
    /// apart, rows stored bottom-up.</summary>
    public static void DecodeSprites(byte[] gfx, byte[] pens, bool swapped = false,
        CobraPlaneOrder order = CobraPlaneOrder.Natural)
    {
        for (int tile = 0; tile < 256; tile++)
            for (int row = 0; row < 16; row++)
                for (int col = 0; col < 16; col++)
                {
                    // With no swap, columns 0-7 read the first 16 bytes of the tile and columns
                    // 8-15 the next 16. Swapping exchanges them. Tile 255 ends at 255*32+31 =
                    // 8191, inside one 0x2000 plane.
                    int side = (col < 8) == swapped ? 16 : 0;
                    int at = tile * 32 + side + (15 - row);
                    int bit = col & 7;
                    int pen = Pen((gfx[at] >> bit) & 1, (gfx[0x2000 + at] >> bit) & 1,
                        (gfx[0x4000 + at] >> bit) & 1, order);
                    pens[tile * 256 + row * 16 + col] = (byte)pen;
                }
    }

    /// <summary>A tilemap pen (0 is transparent). Set 0 is the first graphics set, any other
    /// the second.</summary>
    public int TilePen(int set, int tile, int x, int y) =>
        (set == 0 ? _tiles0 : _tiles1)[(tile & 1023) * 64 + y * 8 + x];

    /// <summary>
    /// The code is masked to 0..255. x and y must lie in 0..15.
    /// </summary>
    public int SpritePen(int code, int x, int y) => _sprites[(code & 255) * 256 + y * 16 + x];

    /// <summary>Copy tile and palette RAM into the snapshot the renderer draws from. Returns false
    /// when neither changed since the last snapshot.</summary>
    public bool Snapshot()
    {
        // The first call copies even when RAM matches the zero-filled snapshot, so the initial
        // frame always bumps Version.
        if (!_first && _snapRam.AsSpan().SequenceEqual(_tileRam.AsSpan(0, 0x2000))
            && _snapPal.AsSpan().SequenceEqual(_paletteRam.AsSpan(0, 0x40)))
            return false;
        _first = false;
        Array.Copy(_tileRam, _snapRam, 0x2000);
        Array.Copy(_paletteRam, _snapPal, 0x40);
        _version++;
        return true;
    }

    /// <summary>A colour byte in the default gun order.</summary>
    public static (byte R, byte G, byte B) Colour(byte v) => Colour(v, CobraColourOrder.BlueGreenRed);

    public static (byte R, byte G, byte B) Colour(byte v, CobraColourOrder order)
    {
        // Bits 7-6 form a 2-bit field scaled by 0x55 (3 gives 0xFF). Bits 5-3 and 2-0 are 3-bit
        // fields widened by Scale3. The order then picks which field drives each gun: GreenRedBlue
        // sends bits 5-3 to red, 7-6 to green and 2-0 to blue.
        int red = ((v >> 6) & 3) * 0x55, green = Scale3((v >> 3) & 7), blue = Scale3(v & 7);
        return order switch
        {
            CobraColourOrder.BlueGreenRed => ((byte)blue, (byte)green, (byte)red),
            CobraColourOrder.GreenBlueRed => ((byte)blue, (byte)red, (byte)green),
            CobraColourOrder.GreenRedBlue => ((byte)green, (byte)red, (byte)blue),
            CobraColourOrder.BlueRedGreen => ((byte)green, (byte)blue, (byte)red),
            CobraColourOrder.RedGreenBlue => ((byte)red, (byte)green, (byte)blue),
            _ => ((byte)red, (byte)blue, (byte)green),
        };
    }

    /// <summary>
    /// This repeats the 3 bits across 8: 7 gives 0xFF, 4 gives 0x92 and 0 gives 0.
    /// </summary>
    static int Scale3(int v) => (v << 5) | (v << 2) | (v >> 1);

    public (byte R, byte G, byte B) PaletteColour(int palette, int pen) =>
        Colour(PaletteByte(_snapPal[(palette & 7) * 8 + (pen & 7)]), ColourOrder);

    /// <summary>Invert the palette RAM bytes before they are turned into colours.</summary>
    public bool InvertPalette { get; set; }

    /// <summary>Palette used in place of palette 0, or null to keep it.</summary>
    public int? PaletteZeroAs { get; set; }

    byte PaletteByte(byte v) => InvertPalette ? (byte)~v : v;

    /// <summary>The palette a tile attribute selects: its low three bits, or always 0 under
    /// <see cref="PaletteRule.Zero"/>; palette 0 may be redirected by <see cref="PaletteZeroAs"/>.</summary>
    int PaletteOf(byte attr)
    {
        // The redirect applies to palette 0 whether it came from the attribute or from the Zero
        // rule. The target is kept within 0..7.
        int nibble = PaletteRule == PaletteRule.Zero ? 0 : (attr & 7);
        return nibble == 0 && PaletteZeroAs is int fix ? fix & 7 : nibble;
    }

    /// <summary>Compose all layers into the index map: per pixel, the palette byte (0xFF where
    /// nothing draws).</summary>
    public byte[] BuildIndexMap()
    {
        // Draw order sets priority: Layer B, its two strips, Layer C, then Layer D and its strips.
        // Any later pen other than 0 overwrites what is below.
        Array.Fill<byte>(_index, 0xFF);
        DrawLayer(LayerBCodes, LayerBAttrs, _tiles0);
        // Strip entries live inside the layer's code map: 28 bytes at the start of row 0, and 28
        // at 0x3E0, the start of row 31.
        DrawStrip(LayerBCodes);
        DrawStrip(LayerBCodes + StripOffsetEnd);
        if (LayerCSet >= 0) DrawLayerC();
        DrawLayer(LayerDCodes, LayerDAttrs, _tiles1);
        DrawStrip(LayerDCodes);
        DrawStrip(LayerDCodes + StripOffsetEnd);
        return _index;
    }

    void DrawLayer(int codes, int attrs, byte[] tiles)
    {
        for (int col = 0; col < 32; col++)
            for (int row = 0; row < 32; row++)
            {
                int at = row * 32 + col;
                byte code = _snapRam[codes + at];
                byte attr = _snapRam[attrs + at];
                // Attribute bits 0-1 pick one of four 256-tile banks, reaching all 1024 tiles.
                // Bits 0-2 also feed PaletteOf unless the rule is Zero.
                int tile = code + 256 * (attr & 3);
                int paletteBase = PaletteOf(attr) * 8;
                int palette = paletteBase >> 3;
                // Only Layer D goes through TileColour, where the reference model may substitute
                // extra colour entries.
                bool features = codes == LayerDCodes;
                int tileBase = tile * 64;
                // This is the cell's first index. For example, row 2, col 3 begins at 2*8*256 +
                // 3*8 = 4120.
                int dst = row * 8 * Width + col * 8;
                for (int y = 0; y < 8; y++)
                {
                    for (int x = 0; x < 8; x++)
                    {
                        int p = tiles[tileBase + y * 8 + x];
                        if (p != 0) _index[dst + x] = (byte)(features ? TileColour(palette, code, p) : paletteBase + p);
                    }
                    dst += Width;
                }
            }
    }

    /// <summary>Layer C: a column-major map of codes drawn from the selected set and bank, in
    /// one palette; under <see cref="CobraLayerCGate.CockpitAttribute"/> only cells whose
    /// Layer D attribute has bit 1 set draw.</summary>
    void DrawLayerC()
    {
        byte[] tiles = LayerCSet == 0 ? _tiles0 : _tiles1;
        int paletteBase = (LayerCPalette & 7) * 8;
        for (int row = 0; row < 32; row++)
            for (int col = 0; col < 32; col++)
            {
                // Layer C codes are column-major, with consecutive bytes running down a column.
                // The gate reads Layer D attributes row-major.
                int at = col * 32 + row;
                byte code = _snapRam[LayerCCodes + at];
                if (code == 0 && LayerCBank != 0) continue;     // code 0 draws only in bank 0
                if (LayerCGate == CobraLayerCGate.CockpitAttribute && (_snapRam[LayerDAttrs + row * 32 + col] & 2) == 0)
                    continue;
                int tileBase = (code + 256 * (LayerCBank & 3)) * 64;
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 8; x++)
                    {
                        int pen = tiles[tileBase + y * 8 + x];
                        if (pen == 0) continue;
                        _index[(row * 8 + y) * Width + col * 8 + x] = (byte)(paletteBase + pen);
                    }
            }
    }

    /// <summary>One strip of seven 4-byte sprite entries: flags (bit 0 = on, bit 1 = flip X,
    /// bit 2 = flip Y), code, horizontal position, vertical position.</summary>
    void DrawStrip(int start)
    {
        for (int i = 0; i < SpritesPerStrip; i++)
        {
            int entry = start + i * 4;
            byte s0 = _snapRam[entry], s1 = _snapRam[entry + 1];
            byte sx = _snapRam[entry + 2], sy = _snapRam[entry + 3];
            if ((s0 & 1) == 0) continue;
            bool flipX = (s0 & 2) != 0, flipY = (s0 & 4) != 0;
            // Positions and flips are exchanged together, so bit 1 then flips vertically and bit 2
            // horizontally.
            if (SpritesTransposed)
                (sx, sy, flipX, flipY) = (sy, sx, flipY, flipX);
            // Sprites use entries 0x40..0x7F, which RenderRgba colours with SpriteColourOrder.
            int paletteBase = 0x40 + (SpritePalette & 7) * 8;
            for (int y = 0; y < 16; y++)
            {
                int dy = sy + SpriteDy + y;
                // The unsigned compare also drops negative positions caused by SpriteDy. Lines up
                // to 255 are drawn because the map holds 256 lines.
                if ((uint)dy >= 256) continue;
                int ry = flipY ? 15 - y : y;
                for (int x = 0; x < 16; x++)
                {
                    int dx = sx + SpriteDx + x;
                    if ((uint)dx >= Width) continue;
                    int rx = flipX ? 15 - x : x;
                    int p = _sprites[s1 * 256 + ry * 16 + rx];
                    if (p != 0) _index[dy * Width + dx] = (byte)(paletteBase + p);
                }
            }
        }
    }

    /// <summary>Render the frame into RGBA; scale repeats each pixel.</summary>
    public void RenderRgba(Span<byte> rgba, int scale)
    {
        if (scale < 1) throw new ArgumentOutOfRangeException(nameof(scale));
        int outWidth = Width * scale;
        // The buffer holds 256*scale by 240*scale pixels of 4 bytes each. At scale 2 that is
        // 983,040 bytes.
        if (rgba.Length < outWidth * Height * scale * 4) throw new ArgumentException("buffer too small", nameof(rgba));
        byte[] index = BuildIndexMap();
        // Entries 0..63 serve tiles and 64..127 serve sprites, both reading the same 64 palette
        // bytes through i & 0x3f. Entries 128..131 are set only by ApplyReferenceColours.
        for (int i = 0; i < VGreen; i++)
        {
            var (r, g, b) = Colour(PaletteByte(_snapPal[i & 0x3f]),
                i < 0x40 ? ColourOrder : SpriteColourOrder);
            _rgba[i] = Pack(r, g, b);
        }
        if (ColourModel == CobraColourModel.Reference) ApplyReferenceColours();
        for (int y = 0; y < Height; y++)
        {
            int map = (y + TopRow) * Width;
            int rowStart = y * scale * outWidth * 4, left = rowStart;
            for (int x = 0; x < Width; x++)
            {
                byte ix = index[map + x];
                // Empty pixels become 0, which is transparent black. Drawn pixels carry alpha 0xFF
                // from Pack.
                uint c = ix == 0xFF ? 0u : _rgba[ix];
                // The bytes are written in R, G, B, A order, and each pixel repeats scale times
                // across.
                for (int s = 0; s < scale; s++) { rgba[left] = (byte)c; rgba[left + 1] = (byte)(c >> 8); rgba[left + 2] = (byte)(c >> 16); rgba[left + 3] = (byte)(c >> 24); left += 4; }
            }
            // The first output row of each line is built once, then copied into the remaining
            // scale - 1 rows.
            for (int s = 1; s < scale; s++)
                rgba.Slice(rowStart, outWidth * 4).CopyTo(rgba.Slice(rowStart + s * outWidth * 4, outWidth * 4));
        }
    }

    static uint Pack(int r, int g, int b) => (uint)(r | (g << 8) | (b << 16) | unchecked((int)0xFF000000));

    static readonly uint Olive = Pack(0x88, 0x8e, 0x00), Black = Pack(0, 0, 0), Grey = Pack(0xaa, 0xa8, 0xa8),
        Yellow = Pack(0xf7, 0xf0, 0x9c), Red = Pack(0xf0, 0x5c, 0x4c), Green = Pack(0x5a, 0xd5, 0x82), Pink = Pack(0xb6, 0x66, 0x60);
    void ApplyReferenceColours()
    {
        // This overrides pens 1-7 of palettes 1 to 3 (entries 9-15, 17-23, 25-31). Pen 0 is
        // transparent and never looked up.
        for (int p = 1; p <= 3; p++)
        {
            int at = p * 8;
            _rgba[at + 1] = Yellow; _rgba[at + 2] = Yellow; _rgba[at + 3] = Red;
            _rgba[at + 4] = Grey; _rgba[at + 5] = Black; _rgba[at + 6] = Olive; _rgba[at + 7] = Black;
        }
        _rgba[VGreen] = Green;
        _rgba[VPink] = Pink;
        _rgba[VBlack] = Black;
        _rgba[VYellowWhite] = Pack(0xf0, 0xee, 0x8c);
        int sp = 0x40 + (SpritePalette & 7) * 8;
        _rgba[sp + 1] = Yellow; _rgba[sp + 2] = Red; _rgba[sp + 5] = Black;
    }

    int TileColour(int pal, int code, int pen)
    {
        // Only palettes 1-3 under the reference model remap. Every other case keeps the plain
        // entry pal * 8 + pen.
        if (ColourModel == CobraColourModel.Reference && pal is >= 1 and <= 3)
        {
            if (pen == 3 && code is >= 0x45 and <= 0x50) return VGreen;
            if (pen == 2 && code is 0x30 or 0x32) return VGreen;
            if (pen == 2 && (code is 0x4e or 0x4f or 0x52 or 0x53)) return VPink;
            if (pen == 2 && code == 0x6a) return pal * 8 + 3;
            if (pen == 4 && code is 0x30 or 0x32) return VBlack;
        }
        return pal * 8 + pen;
    }

    /// <summary>32 tile codes of one status row as glyph-ish text (for dump analysis).</summary>
    public string DescribeRow(bool layerD, int row)
    {
        int codes = layerD ? LayerDCodes : LayerBCodes;
        var chars = new char[32];
        for (int col = 0; col < 32; col++)
        {
            // Adding 0x20 turns code 0 into a space. Results at 0x7F or above print as '.'.
            int code = _snapRam[codes + row * 32 + col] + 0x20;
            chars[col] = code < 0x20 || code >= 0x7f ? '.' : (char)code;
        }
        return new string(chars);
    }
}
