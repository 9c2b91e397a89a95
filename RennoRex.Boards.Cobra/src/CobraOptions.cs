using RennoRex.Laserdisc;

namespace RennoRex.Boards.Cobra;

/// <summary>Every tunable that used to be a constant, in one place, so the player can try a
/// thing without rebuilding. Defaults are this board's timing.</summary>
public sealed class CobraOptions
{
    /// <summary>Which attribute bits select the tile palette.</summary>
    public PaletteRule PaletteRule { get; set; }

    public bool SoundLatchReadClearsIrq { get; set; }
    public bool SteeringAutoCenter { get; set; }

    /// <summary>Invert the palette RAM bytes before they are turned into colours.</summary>
    public bool InvertPalette { get; set; }

    /// <summary>Palette used in place of palette 0, or null to keep it.</summary>
    public int? PaletteZeroAs { get; set; }

    /// <summary>Nudge the sprite objects on both axes.</summary>
    public int SpriteDx { get; set; }
    /// <summary>
    /// These are added to the sprite position after any X/Y swap. Pixels pushed outside the map are
    /// clipped.
    /// </summary>
    public int SpriteDy { get; set; }

    public long MainClockHz { get; set; } = 1_500_000;
    public long SoundClockHz { get; set; } = 1_500_000;
    public int AyClockHz { get; set; } = 1_500_000;
    public double SoundNmiHz { get; set; } = 240.0;
    /// <summary>
    /// One field lasts FieldPeriodNum / FieldPeriodDen seconds: 1001 / 60000 is about 16.68 ms, or
    /// near 59.94 fields per second.
    /// </summary>
    public long FieldPeriodNum { get; set; } = 1001;
    public long FieldPeriodDen { get; set; } = 60000;
    /// <summary>
    /// This is the share of each field spent in vertical blank: 0.085 × 16.68 ms is about 1.42 ms.
    /// </summary>
    public double VBlankFraction { get; set; } = 0.085;
    public int BaudRate { get; set; } = 4800;

    /// <summary>Timing model of the LDP-1000 player.</summary>
    public Ldp1000Timing Timing { get; set; } = new();

    /// <summary>The cabinet's two DIP switch banks, as raw bytes.</summary>
    public byte DipRaw1002 { get; set; } = 0xFF;
    public byte DipRaw1001 { get; set; } = 0x0F;

    /// <summary>Fields the coin line is held across (100 ms).</summary>
    public int CoinPulseFields { get; set; } = 6;

    /// <summary>Which tile set and bank the Layer C bitmap uses, and the palette laid over it.</summary>
    public int LayerCSet { get; set; } = 1;
    /// <summary>
    /// The video masks the bank to 0..3. In any bank but 0, cells with code 0 are skipped.
    /// </summary>
    public int LayerCBank { get; set; } = 2;
    public int LayerCPalette { get; set; } = 2;

    /// <summary>What gates the Layer-C bitmap over the background.</summary>
    public CobraLayerCGate LayerCGate { get; set; } = CobraLayerCGate.CockpitAttribute;

    /// <summary>Sprite palette row, and the byte order of the sprite colours.</summary>
    public int SpritePalette { get; set; } = 5;
    /// <summary>
    /// Sprites keep their own gun order because sprite entries reuse the same 64 palette bytes as
    /// the tiles.
    /// </summary>
    public CobraColourOrder SpriteColourOrder { get; set; } = CobraColourOrder.RedGreenBlue;

    /// <summary>Whether fixed reference colours replace palette entries for known tiles.</summary>
    public CobraColourModel ColourModel { get; set; } = CobraColourModel.Reference;

    /// <summary>Byte order of the tilemap colours (sprites use <see cref="SpriteColourOrder"/>).</summary>
    public CobraColourOrder ColourOrder { get; set; } = CobraColourOrder.GreenRedBlue;

    /// <summary>Order of the low two tile bitplanes.</summary>
    public CobraPlaneOrder PlaneOrder { get; set; } = CobraPlaneOrder.Swapped01;

    /// <summary>Swap X and Y in the sprite attribute bytes.</summary>
    public bool TransposedFrame { get; set; } = true;
}
