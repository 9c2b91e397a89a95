using System;
namespace RennoRex.Vdp;

/// <summary>
/// Le TMS9918A: 16 Kio de VRAM, une image de 256 par 192 pixels
/// indexes. Il se programme par un port de donnees et un port de
/// controle; l'etat se lit sur le port de controle.
/// </summary>
public sealed class Tms9918
    {
    public const int VramSize = 16 * 1024;
    public const int Width = 256;
    public const int Height = 192;

    /// <summary>
    /// Les 16 couleurs, en rouge, vert et bleu.
    /// </summary>
    public static readonly (byte R, byte G, byte B) [] Palette =
        [
        (0, 0, 0), (0, 0, 0), (33, 200, 66), (94, 220, 120),
        (84, 85, 237), (125, 118, 252), (212, 82, 77), (66, 235, 245),
        (252, 85, 84), (255, 121, 120), (212, 193, 84), (230, 206, 128),
        (33, 176, 59), (201, 91, 186), (204, 204, 204), (255, 255, 255),
        ];

    private readonly byte[] _vram = new byte[VramSize];
    private readonly byte[] _reg = new byte[8];

    private int _addr;
    private bool _latchFull;
    private byte _latch;
    private byte _readBuffer;
    private bool _frameFlag;
    private bool _lastInterrupt;
    private long _version = 1;
    private byte [] _indexScratch;

    /// <summary>La video a bouge; l'affichage compare ce nombre pour s'en apercevoir.</summary>
    public long Version => _version;

    public long DataWrites {get; private set;}
    public long DataReads {get; private set;}
    public long ControlWrites {get; private set;}
    public long StatusReads {get; private set;}

    /// <summary>
    /// Writes through this array do not change Version or the counters.
    /// </summary>
    public byte [] Vram => _vram;

    public ReadOnlySpan<byte> Registers => _reg;

    public int Address => _addr;

    public bool ControlLatched => _latchFull;
    public bool FrameFlag => _frameFlag;

    /// <summary>
    /// Le niveau de la broche d'interruption: leve par le balayage en
    /// fin d'image, retombe quand le programme lit l'etat.
    /// </summary>
    public event Action<bool> InterruptOutputChanged;

    /// <summary>
    /// Appele a chaque ecriture de registre, avec le numero du registre
    /// et la valeur ecrite.
    /// </summary>
    public Action<int, byte> RegisterWritten {get; set;}

    /// <summary>
    /// The text bit wins over the other two, and the bitmap bit wins over multicolor.
    /// </summary>
    public VdpMode Mode
    {
    get
        {
        var text = (_reg [1] & 0x10) != 0;
        var multi = (_reg [1] & 0x08) != 0;
        var bitmap = (_reg [0] & 0x02) != 0;
        if (text)
            return VdpMode.Text;
        if (bitmap)
            return VdpMode.Graphics2;
        return multi ? VdpMode.Multicolor : VdpMode.Graphics1;
        }
    }

    public bool DisplayEnabled => (_reg [1] & 0x40) != 0;
    public bool ExternalVideo => (_reg [0] & 0x01) != 0;
    public int Backdrop => _reg [7] & 0x0f;

    /// <summary>Le port de controle: un premier octet retenu, puis le second qui dit quoi en faire.</summary>
    public void WriteControl (byte value)
    {
    ControlWrites++;
    // The first byte of a pair is only held. Any data or status access empties the latch, so the
    // next control write starts a new pair.
    if (!_latchFull)
        {
        _latch = value;
        _latchFull = true;
        return;
        }

    _latchFull = false;
    // With bit 7 set, the held byte goes to the register named by the low three bits. Registers 0
    // to 7 always fit.
    if ((value & 0x80) != 0)
        {
        // ecriture de registre
        var reg = value & 0x07;
        _reg [reg] = _latch;
        _version++;
        RegisterWritten?.Invoke (reg, _latch);
        // A register 1 write can enable or mask the interrupt while the frame flag is set, so the
        // pin level is recomputed.
        UpdateInterrupt();
        return;
        }

    // The 14-bit address takes its low byte from the latched byte and its high six bits from this
    // one. For example, latch 0x34 and value 0x52 give 0x1234.
    _addr = ((value & 0x3f) << 8) | _latch;
    // With bit 6 clear, the address is set up for reading. The byte is fetched now and the address
    // moves on, so the next ReadData returns the byte at 0x1234 and then refills from 0x1235.
    if ((value & 0x40) == 0)
        {
        // lecture anticipee
        _readBuffer = _vram [_addr];
        _addr = (_addr + 1) & 0x3fff;
        }
    }

    /// <summary>Le port de donnees en ecriture.</summary>
    public void WriteData (byte value)
    {
    DataWrites++;
    _latchFull = false;
    _vram [_addr] = value;
    // A write also loads the read buffer, so a read right after a write returns the written byte,
    // not the one at the new address.
    _readBuffer  = value;
    _addr = (_addr + 1) & 0x3fff;
    _version++;
    }

    /// <summary>Le port de donnees en lecture.</summary>
    public byte ReadData()
    {
    DataReads++;
    _latchFull = false;
    var value = _readBuffer;
    // Reads lag by one byte: the value returned was fetched by the previous access, and the buffer
    // is refilled from the current address.
    _readBuffer = _vram [_addr];
    _addr = (_addr + 1) & 0x3fff;
    return value;
    }

    /// <summary>Le port de controle en lecture: l'indicateur de fin d'image, remis a zero par la lecture.</summary>
    public byte ReadStatus()
    {
    StatusReads++;
    _latchFull = false;
    var value = (byte)(_frameFlag ? 0x80 : 0);
    _frameFlag = false;        // se relit a zero, comme sur le circuit
    UpdateInterrupt();
    return value;
    }

    /// <summary>
    /// Le balayage a atteint la derniere ligne: leve l'indicateur de fin
    /// d'image.
    /// </summary>
    public void VerticalBlank()
    {
    _frameFlag = true;
    UpdateInterrupt();
    }

    public void Reset()
    {
    // Cleared registers turn the display off and mask the interrupt, so the pin falls if it was
    // high. VRAM is kept.
    Array.Clear (_reg);
    _addr = 0;
    _latchFull = false;
    _readBuffer = 0;
    _frameFlag = false;
    _version++;
    UpdateInterrupt();
    }

    /// <summary>Le niveau de la broche d'interruption: fin d'image et interruption autorisee.</summary>
    public bool InterruptOutput => _frameFlag && (_reg [1] & 0x20) != 0;

    void UpdateInterrupt()
    {
    var level = InterruptOutput;
    // The event fires only when the level changes, never twice in a row with the same value.
    if (level == _lastInterrupt)
        return;
    _lastInterrupt = level;
    InterruptOutputChanged?.Invoke (level);
    }

    /// <summary>
    /// Rend l'image en indices dans la palette, 256 par 192.
    /// </summary>
    public void RenderIndices (Span<byte> colors)
    {
    if (colors.Length < Width * Height)
        throw new ArgumentException ("the buffer must hold 256 x 192 entries", nameof (colors));

    var bd = Backdrop;
    // The backdrop is filled first. It stays in the text-mode margins, and it is the whole image
    // when the display is off.
    colors.Slice (0, Width * Height).Fill ((byte)bd);

    if (!DisplayEnabled)
        return;

    switch (Mode)
        {
        case VdpMode.Text:
            RenderText (colors, bd);
            break;
        case VdpMode.Graphics2:
            RenderGraphics2 (colors, bd);
            RenderSprites (colors);
            break;
        case VdpMode.Multicolor:
            RenderMulticolor (colors, bd);
            RenderSprites (colors);
            break;
        default:
            RenderGraphics1 (colors, bd);
            RenderSprites (colors);
            break;
        }
    }

    /// <summary>
    /// Rend l'image en RGBA. <paramref name="scale"/> l'agrandit en
    /// repetant les pixels: 2 donne 512 par 384, 1 reste la taille native.
    /// </summary>
    public void RenderRgba (Span<byte> rgba, int scale = 1)
    {
    if (scale < 1)
        throw new ArgumentOutOfRangeException (nameof (scale));

    var outWidth  = Width  * scale;
    var outHeight = Height * scale;
    // Scale 2 needs 512*384*4 = 786432 bytes. Any bytes beyond that are left untouched.
    if (rgba.Length < outWidth * outHeight * 4)
        throw new ArgumentException ("the buffer is too small for the scale", nameof (rgba));

    // The index buffer is made on the first call and reused, so each call overwrites it.
    var indices = _indexScratch ??= new byte [Width * Height];
    RenderIndices (indices);

    // En video externe, l'indice 0 devient transparent.
    var external = ExternalVideo;

    for (var line = 0; line < Height; line++)
        {
        var rowStart = line * scale * outWidth * 4;
        for  (var sample = 0; sample < Width; sample++)
            {
            var index = indices [line * Width + sample];
            var alpha = (index == 0 && external) ? (byte)0 : (byte)255;
            var (r, g, b) = Palette [index];

            var px = rowStart + sample * scale * 4;
            for (var q = 0; q < scale; q++)
                {
                rgba [px]     = r;
                rgba [px + 1] = g;
                rgba [px + 2] = b;
                rgba [px + 3] = alpha;
                px += 4;
                }
            }

        // Les lignes repetees sont des copies de la premiere.
        for (var q = 1; q < scale; q++)
            rgba.Slice (rowStart, outWidth * 4)
                .CopyTo (rgba.Slice (rowStart + q * outWidth * 4, outWidth * 4));
        }
    }

    /// <summary>
    /// Colour 0 is transparent and shows the backdrop.
    /// </summary>
    static byte Resolve (int c, int bd) => (byte)(c == 0 ? bd : c);

    /// <summary>
    /// Le mode texte: 24 lignes de 40 caracteres de 6 sur 8, sans sprites.
    /// </summary>
    void RenderText (Span<byte> colors, int bd)
    {
    // Register 2 counts in 1 KiB steps and register 4 in 2 KiB steps, so register 2 = 6 puts the
    // names at 0x1800.
    var nameBase    = (_reg [2] & 0x0f) << 10;
    var patternBase = (_reg [4] & 0x07) << 11;
    var fg = Resolve (_reg [7] >> 4, bd);
    var bg = Resolve (_reg [7] & 0x0f, bd);

    for (var row = 0; row < 24; row++)
        for (var col = 0; col < 40; col++)
            {
            var ch = _vram [(nameBase + row * 40 + col) & 0x3fff];
            for (var y = 0; y < 8; y++)
                {
                var bits = _vram [(patternBase + ch * 8 + y) & 0x3fff];
                // Forty columns of 6 pixels cover 240 pixels, placed from x = 8 to 247. The 8
                // pixels on each side keep the backdrop.
                var line = (row * 8 + y) * Width + 8 + col * 6;
                for (var x = 0; x < 6; x++)
                    colors [line + x] = (bits >> (7 - x) & 1) != 0 ? fg : bg;
                }
            }
    }

    /// <summary>Le mode graphique 1: 256 caracteres sur une page, une couleur par 8.</summary>
    void RenderGraphics1 (Span<byte> colors, int bd)
    {
    var nameBase    = (_reg [2] & 0x0f) << 10;
    var patternBase = (_reg [4] & 0x07) << 11;
    // There are 32 colour bytes, one per group of 8 character codes, at register 3 times 64.
    var colorBase   = _reg [3] << 6;       // un octet par huit motifs

    for (var row = 0; row < 24; row++)
        for (var col = 0; col < 32; col++)
            {
            var ch = _vram [(nameBase + row * 32 + col) & 0x3fff];
            var colorByte = _vram [(colorBase + (ch >> 3)) & 0x3fff];
            var fg = Resolve (colorByte >> 4, bd);
            var bg = Resolve (colorByte & 0x0f, bd);
            for (var y = 0; y < 8; y++)
                {
                var bits = _vram [(patternBase + ch * 8 + y) & 0x3fff];
                var line = (row * 8 + y) * Width + col * 8;
                for (var x = 0; x < 8; x++)
                    colors [line + x] = (bits >> (7 - x) & 1) != 0 ? fg : bg;
                }
            }
    }

    /// <summary>
    /// Le mode graphique 2: la page est coupee en tiers de 256 caracteres,
    /// chacun avec sa plage de motifs. Les registres 3 et 4 portent des
    /// masques plutot que des adresses.
    /// </summary>
    void RenderGraphics2 (Span<byte> colors, int bd)
    {
    var nameBase    = (_reg [2] & 0x0f) << 10;
    // Only one bit is used, so the pattern table sits at 0 or 0x2000. The colour table on the next
    // line works the same way.
    var patternBase = (_reg [4] & 0x04) << 11;
    var colorBase   = (_reg [3] & 0x80) << 6;
    // The masks pick how many thirds get their own patterns and colours. Register 4 = 0x03 gives
    // mask 0x3ff, one range per third. Register 4 = 0x00 gives 0xff, and all thirds share the
    // first 256 patterns.
    var patternMask = ((_reg [4] & 0x03) << 8) | 0xff;
    var colorMask   = ((_reg [3] & 0x7f) << 3) | 0x07;

    for (var row = 0; row < 24; row++)
        for (var col = 0; col < 32; col++)
            {
            var name = _vram [(nameBase + row * 32 + col) & 0x3fff];
            var third = row >> 3;
            // Row 17 is in third 2, so name 5 becomes entry 0x205 before masking.
            var ch = (third << 8 | name) & patternMask;
            var cr = (third << 8 | name) & colorMask;

            for (var y = 0; y < 8; y++)
                {
                var bits = _vram [(patternBase + ch * 8 + y) & 0x3fff];
                var cb = _vram [(colorBase + cr * 8 + y) & 0x3fff];
                var fg = Resolve (cb >> 4, bd);
                var bg = Resolve (cb & 0x0f, bd);
                var line = (row * 8 + y) * Width + col * 8;
                for (var x = 0; x < 8; x++)
                    colors [line + x] = (bits >> (7 - x) & 1) != 0 ? fg : bg;
                }
            }
    }

    /// <summary>
    /// Le mode multicouleur: des blocs de 4 par 4 pixels, deux couleurs
    /// par octet, gauche puis droite.
    /// </summary>
    void RenderMulticolor (Span<byte> colors, int bd)
    {
    var nameBase    = (_reg [2] & 0x0f) << 10;
    var patternBase = (_reg [4] & 0x07) << 11;

    for (var row = 0; row < 24; row++)
        for (var col = 0; col < 32; col++)
            {
            var ch = _vram [(nameBase + row * 32 + col) & 0x3fff];
            for (var y = 0; y < 8; y++)
                {
                // les 4 lignes du haut puis les 4 du bas ont chacune leur octet
                var bits = _vram [(patternBase + ch * 8 + (row & 3) * 2 + (y >> 2)) & 0x3fff];
                var line = (row * 8 + y) * Width + col * 8;
                for (var x = 0; x < 8; x++)
                    colors [line + x] = Resolve (x < 4 ? bits >> 4 : bits & 0x0f, bd);
                }
            }
    }

    /// <summary>
    /// Les lutins: 4 octets par rang de l'atlas, rangs 0 a 31, la liste
    /// s'arrete a la valeur 208. Rend sur la couche d'indices, dernier
    /// rang en premier pour que le premier l'emporte sur les autres.
    /// </summary>
    void RenderSprites (Span<byte> colors)
    {
    var magnify = (_reg [1] & 0x01) != 0;
    var large   = (_reg [1] & 0x02) != 0;
    var attrBase = (_reg [5] & 0x7f) << 7;
    var patBase  = (_reg [6] & 0x07) << 11;
    // Sizes are 8, 16 or 32 pixels. Magnify doubles each pattern pixel in both directions.
    var size = (large ? 16 : 8) * (magnify ? 2 : 1);

    var seen = 0;
    Span<int> list = stackalloc int [32];
    // The list stops at the first sprite whose Y byte is 208. Neither that sprite nor any later
    // one is drawn.
    while (seen < 32)
        {
        if (_vram [(attrBase + seen * 4) & 0x3fff] == 208)
            break;
        list [seen] = seen;
        seen++;
        }

    // Drawing from the highest rank down lets lower ranks overwrite higher ones where they
    // overlap.
    for (var s = seen - 1; s >= 0; s--)
        {
        var rank = list [s];
        int y  = _vram [(attrBase + rank * 4) & 0x3fff];
        int x  = _vram [(attrBase + rank * 4 + 1) & 0x3fff];
        int ch = _vram [(attrBase + rank * 4 + 2) & 0x3fff];
        var cb = _vram [(attrBase + rank * 4 + 3) & 0x3fff];
        var colour = cb & 0x0f;
        if (colour == 0)
            continue;                              // transparent, et le rang ne gene rien

        // This lets x reach -32, so a sprite can be partly off the left edge.
        if ((cb & 0x80) != 0)
            x -= 32;                               // early clock
        y = (y + 1) & 0xff;                        // la premiere ligne affichee est y+1
        // Y values above 240 count as negative, so a sprite can enter from the top. For example,
        // attribute 250 becomes 251, which is -5.
        if (y > 240)
            y -= 256;
        // A large sprite uses four consecutive patterns from a multiple of 4; code 7 uses patterns
        // 4 to 7.
        if (large)
            ch &= 0xfc;

        for (var py = 0; py < size; py++)
            {
            var line = y + py;
            if (line < 0 || line >= Height)
                continue;
            var row = magnify ? py >> 1 : py;
            for (var px = 0; px < size; px++)
                {
                var cx = x + px;
                if (cx < 0 || cx >= Width)
                    continue;
                var col = magnify ? px >> 1 : px;

                int bit;
                if (!large)
                    bit = _vram [(patBase + ch * 8 + row) & 0x3fff] >> (7 - col) & 1;
                else
                    {
                    // The quadrants are ordered top-left, bottom-left, top-right, bottom-right.
                    var quad = (col >= 8 ? 2 : 0) + (row >= 8 ? 1 : 0);
                    bit = _vram [(patBase + (ch + quad) * 8 + (row & 7)) & 0x3fff] >> (7 - (col & 7)) & 1;
                    }

                if (bit != 0)
                    colors [line * Width + cx] = (byte)colour;
                }
            }
        }
    }

    /// <summary>
    /// La page affichee sous forme de 24 lignes de caracteres.
    /// </summary>
    public string [] DescribeNameTable()
    {
    var width = Mode == VdpMode.Text ? 40 : 32;
    var nameBase = (_reg [2] & 0x0f) << 10;
    var rows = new string [24];
    var sb   = new System.Text.StringBuilder();
    for (var row = 0; row < 24; row++)
        {
        sb.Clear();
        for (var col = 0; col < width; col++)
            {
            var ch = _vram [(nameBase + row * width + col) & 0x3fff];
            // Name byte 0 shows as a space, and codes 95 and above show as '.'.
            var c  = (char)(ch + 32);
            sb.Append (c is < ' ' or >= (char)127 ? '.' : c);
            }
        rows [row] = sb.ToString();
        }
    return rows;
    }
    }

public enum VdpMode
    {
    Graphics1, Graphics2, Text, Multicolor,
    }
