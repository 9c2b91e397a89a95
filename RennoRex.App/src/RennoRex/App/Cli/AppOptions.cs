using RennoRex.Machine;
namespace RennoRex.App.Cli;

/// <summary>
/// Everything a parsed command line can ask the program to do.
/// </summary>
public sealed class AppOptions
{
    // ----- Core connectors -------------------------------------------------------------------

    /// <summary>Whether the run boots a firmware set instead of a script.</summary>
    public bool RomMode { get; set; }

    /// <summary>
    /// Which game a firmware run boots.
    /// </summary>
    public string RomGame { get; set; } = "lair";

    /// <summary>The game selector recorded in connector status. Firmware runs name their game.</summary>
    public string GameId => RomMode ? RomGame : "singe";

    public string? RomsPath { get; set; }

    /// <summary>DIP bank A value; null leaves the game's power-on default.</summary>
    public byte? DipA { get; set; }

    /// <summary>DIP bank B value; null leaves the game's power-on default.</summary>
    public byte? DipB { get; set; }

    /// <summary>
    /// The physical controller that stands in for the joystick.
    /// </summary>
    public string? Joystick { get; set; }

    /// <summary>
    /// Path of a bindings file declaring which input connections to use.
    /// </summary>
    public string? BindingsPath { get; set; }

    /// <summary>
    /// The declared connections, read once at startup and before any reaches the game.
    /// </summary>
    public RennoRex.App.Input.BindingTable? ResolvedBindings { get; set; }

    /// <summary>
    /// There are always four slots, each null until set.
    /// </summary>
    public string[] Banks { get; } = new string[4];

    public double? CpuMHz { get; set; }

    public double? IrqHz { get; set; }

    public int? AyClockHz { get; set; }

    // ----- Cliff Hanger lab ------------------------------------------------------------------

    public double? SearchMs { get; set; }

    public double? SearchLatencyMs { get; set; }

    public double? MinSeekMs { get; set; }

    public double? SeekFramesPerMs { get; set; }

    // ----- Cliff Hanger firmware speed -------------------------------------------------------

    public double? BootSpeed { get; set; }

    public bool NoSquelch { get; set; }

    public bool ShootSign { get; set; }

    public bool NoStepCalibration { get; set; }

    public bool NoClipFreeze { get; set; }

    public bool CalibrateOnly { get; set; }

    public string? Fps { get; set; }

    public int? FrameOffset { get; set; }

    public double? FrameScale { get; set; }

    public double? FrameBias { get; set; }

    public double? SoundNmiHz { get; set; }

    public int? Baud { get; set; }

    public int? SeekFields { get; set; }

    public int? LongSeekFields { get; set; }

    public int? ReplyFields { get; set; }

    public double? PsgVolume { get; set; }

    public bool HitReplay { get; set; }

    public string? ToneLevels { get; set; }

    // ----- Horizontal Force lab --------------------------------------------------------------

    public int? SyncOffset { get; set; }

    public int? StickThrow { get; set; }

    public string? SpriteOrigin { get; set; }

    public string? SpriteScale { get; set; }

    public string? NoseOffset { get; set; }

    public string? OverlayWindow { get; set; }

    public string? LayerOrder { get; set; }

    public string? NoseFlip { get; set; }

    public string? SpriteStrips { get; set; }

    public string? Backdrop { get; set; }

    public string? AlphaBox { get; set; }

    public string? Opacity { get; set; }

    public bool NoAlpha { get; set; }

    public double? HitFlash { get; set; }

    public bool ShowTargets { get; set; }

    public bool UnlimitedFuelTimer { get; set; }

    public bool NoSprites { get; set; }

    public bool Squelch { get; set; }

    public string? SpriteOffset { get; set; }

    public string? PaletteRule { get; set; }

    public bool SpriteSwapped { get; set; }

    public string? LayerC { get; set; }

    public string? SpriteLayout { get; set; }

    public string? TurboInput { get; set; }

    public string? SteeringReturn { get; set; }

    public string? Interlace { get; set; }

    // ----- Both lab consoles -----------------------------------------------------------------

    public double? SoundCpuMHz { get; set; }

    public double? SndIrqHz { get; set; }

    public double? PsgMHz { get; set; }

    public int? FirqLines { get; set; }

    // ----- Shared core knobs -----------------------------------------------------------------

    public double Volume { get; set; } = 1.0;

    /// <summary>
    /// The defaults are volume 1.0 and AY volume 0.5.
    /// </summary>
    public double AyVolume { get; set; } = 0.5;

    // ----- Window, display and timing --------------------------------------------------------

    public double WindowScale { get; set; } = 1.0;

    public bool Fullscreen { get; set; }
    public bool ShowCursor { get; set; }

    public string? UiFont { get; set; }

    /// <summary>Zero-based monitor index for the run's window.</summary>
    public int? Display { get; set; }

    public bool VSync { get; set; }

    public bool NoAudio { get; set; }

    public double MaxSeconds { get; set; }

    /// <summary>
    /// Defaults to 4 seconds.
    /// </summary>
    public double ScreenshotEverySeconds { get; set; } = 4.0;

    public string? ScreenshotDirectory { get; set; }

    // ----- Overlay screenshots ----------------------------------------------------------------

    public int OverlayWidth { get; set; }

    public int OverlayHeight { get; set; }

    // ----- Save writes ------------------------------------------------------------------------

    public string? NvramFile { get; set; }
    public bool NoSaveScores { get; set; }

    // ----- Game writes and scratch -----------------------------------------------------------

    public bool AllowGameWrites { get; set; }

    public string? WriteDirectory { get; set; }

    // ----- Audio -----------------------------------------------------------------------------

    public string? WavOut { get; set; }

    public bool SpeechReadyHigh { get; set; }

    public bool DiscStereo { get; set; }

    /// <summary>
    /// This is on by default.
    /// </summary>
    public bool SwapDiscChannels { get; set; } = true;

    /// <summary>
    /// Defaults to +6 dB.
    /// </summary>
    public double DiscGainDb { get; set; } = 6.0;

    public double FoldGainDb { get; set; }

    public double AudioOffsetMs { get; set; }

    // ----- File locations --------------------------------------------------------------------

    public string? ScriptPath { get; set; }

    public string? FrameFilePath { get; set; }

    public string? RootDirectory { get; set; }

    public string? LuaDirectory { get; set; }
    public string? SdlDirectory { get; set; }
    public string? TtfDirectory { get; set; }

    // ----- Reporting and safety plumbing ----------------------------------------------------

    public bool Verbose { get; set; }

    public bool DryRun { get; set; }

    public bool Json { get; set; }

    // ----- Debug sequencer breakpoints -------------------------------------------------------

    public string? Inject { get; set; }

    /// <summary>
    /// Defaults to "auto".
    /// </summary>
    public string HudMode { get; set; } = "auto";

    public int WindowWidth { get; set; }

    public int WindowHeight { get; set; }

    public bool WindowScaleGiven { get; set; }

    // ----- Options as given ------------------------------------------------------------------

    /// <summary>Every option as it was given on the command line, in order.</summary>
    public List<(string Name, string Value)> Given { get; } = new();

    /// <summary>The last value given for the option, or null when it was not given.</summary>
    public string? GivenValue(string name) => Given.LastOrDefault(g => g.Name == name).Value;

    /// <summary>
    /// Names are compared exactly, case included. GivenValue yields the default tuple's null Value
    /// when the name is absent.
    /// </summary>
    public bool WasGiven(string name) => Given.Any(g => g.Name == name);
}
/// <summary>
/// The result of parsing an argument list.
/// </summary>
/// <remarks>
/// Usage errors are signalled, never coerced, so a mistyped flag cannot launch a run.
/// </remarks>
public sealed class ParseResult
{
    /// <summary>What an otherwise usable command line asked for, when it asked for a probe.</summary>
    public ProbeOptions? Probe { get; init; }
    /// <summary>
    /// This can be set alongside Probe; Ok is then false and the probe runs instead.
    /// </summary>
    public AppOptions? Options { get; init; }
    public string? Error { get; init; }
    public bool ShowHelp { get; init; }
    public bool ShowVersion { get; init; }

    /// <summary>True for <c>--catalog</c>: print the declared compatibility list and stop.</summary>
    public bool Catalog { get; init; }

    /// <summary>
    /// Optional game name for <c>--catalog</c>. Unset prints the complete catalog; a name picks one
    /// game's entry.
    /// </summary>
    public string? CatalogGame { get; init; }

    /// <summary>True only when the line was understood and asked for a run.</summary>
    public bool Ok => Error is null && !ShowHelp && !ShowVersion && !Catalog && Probe is null && Options is not null;
}
