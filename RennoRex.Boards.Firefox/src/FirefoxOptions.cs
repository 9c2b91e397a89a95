using RennoRex.Laserdisc;

namespace RennoRex.Boards.Firefox;

/// <summary>Everything settable on the board: clocks, interrupt rates, the player's timing, the
/// DIP switches, the panel inputs, and how the video draws its two layers.</summary>
public sealed class FirefoxOptions
{
    // ---- clocks and time bases ----

    /// <summary>The main 6809's clock.</summary>
    public long MainClockHz { get; set; } = 1_789_773;

    /// <summary>The sound 6502's clock.</summary>
    public long SoundClockHz { get; set; } = 1_789_773;

    /// <summary>The four POKEYs' clock.</summary>
    public int PokeyClockHz { get; set; } = 1_789_773;

    /// <summary>The main CPU's periodic IRQ: four per field, the game logic running at every fourth.</summary>
    public double IrqHz { get; set; } = 240.0;

    /// <summary>The sound CPU's periodic timer IRQ.</summary>
    public double SoundIrqHz { get; set; } = 250.0;

    /// <summary>Which of each four IRQs carries the frame sync bit (0x4101 bit 5).</summary>
    public int SyncIrqOffset { get; set; } = 1;

    /// <summary>
    /// The field period as a fraction of a second: 1001/60000 s by default.
    /// </summary>
    public long FieldPeriodNum { get; set; } = 1001;
    public long FieldPeriodDen { get; set; } = 60_000;

    /// <summary>The player's search and reply timing.</summary>
    public FirefoxPlayerTiming PlayerTiming { get; set; } = new();

    // ---- switches and inputs ----

    /// <summary>The option switches as the program reads them at 0x4103 and 0x4104.</summary>
    public byte Dip4103 { get; set; } = 0x3F;
    public byte Dip4104 { get; set; } = 0xE1;

    /// <summary>Fields a coin switch reads closed after a press, however short the press.</summary>
    public int CoinPulseFields { get; set; } = 6;

    /// <summary>Fields a panel button reads pressed at least.</summary>
    public int ButtonMinFields { get; set; } = 3;

    /// <summary>Whether the sound CPU's status (0x0880) reads bit 4 set.</summary>
    public bool SoundStatusBit4 { get; set; }

    /// <summary>Whether the speech chip's ready line reads 1 (0x0880 bit 2) when it is ready.</summary>
    public bool SpeechReadyIsHigh { get; set; }

    /// <summary>Keeps the fuel (RAM 0x7F, BCD) from dropping below its start value, 80.</summary>
    public bool UnlimitedFuelTimer { get; set; }

    // ---- video ----

    public LayerOrder Order { get; set; } = LayerOrder.SurfaceAboveSprites;

    /// <summary>Colour levels 1-3 are opacities (a third each); when false every level is opaque.</summary>
    public bool LevelIsOpacity { get; set; } = true;

    public bool ShowAlpha { get; set; } = true;
    public bool ShowSprites { get; set; } = true;

    /// <summary>Draw the background colour (sprite colour 0) under both layers.</summary>
    public bool ShowBackdrop { get; set; } = true;

    /// <summary>How much of an opaque, coloured background (the hit flash) is drawn: 0 to 1.</summary>
    public double HitFlashOpacity { get; set; } = 0.5;

    /// <summary>Solid character cells in a colour (not grey) are left out of the alpha layer.</summary>
    public bool ColouredBoxesTransparent { get; set; } = true;

    /// <summary>Mark the points the program tests its shots against.</summary>
    public bool ShowTargets { get; set; }

    /// <summary>Sprite registration: alpha x = (v + SpriteOriginX) * SpriteScaleX, alpha y =
    /// (SpriteOriginY - u) * SpriteScaleY, where (u, v) is the sprite's position.</summary>
    public int SpriteOriginX { get; set; } = 15;
    public int SpriteOriginY { get; set; } = 571;
    public double SpriteScaleX { get; set; } = 0.986;
    public double SpriteScaleY { get; set; } = 0.93;

    /// <summary>A strip's slot 0 at the top (true) or at the bottom as the bytes are stored.</summary>
    public bool ReverseStrips { get; set; } = true;

    /// <summary>The nose cone: turned over top to bottom, and shifted in alpha-map pixels.</summary>
    public bool NoseFlip { get; set; } = true;
    public int NoseOffsetX { get; set; } = -2;
    public int NoseOffsetY { get; set; } = -39;

    /// <summary>The part of the 512x512 alpha map stretched over the picture.</summary>
    public int WindowX { get; set; } = 60;
    public int WindowY { get; set; } = 32;
    public int WindowWidth { get; set; } = 360;
    public int WindowHeight { get; set; } = 448;
}
