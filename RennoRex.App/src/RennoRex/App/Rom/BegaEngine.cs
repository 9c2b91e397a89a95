/*
 * Runs Bega's Battle from start to exit. It loads the checksummed ROM set and the frame file, and
 * opens the disc video through an index cache. It then builds the board options from the command
 * line and the `ACE_COBRA_*` environment variables and opens the window. After that a single
 * polling loop steps the emulated board, shows the disc picture or a black placeholder, redraws
 * the board's overlay, and presents the result. Board audio reaches the output by being added into
 * the disc audio inside the mixer's `ExtraSource` callback, and an `AudioPump` feeds that mix to
 * the device. During the fast start-up the machine runs faster than real time, black and silent,
 * until the program first sends a search or PLAY to the laserdisc.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using RennoRex.App.Audio;
using RennoRex.App.Cli;
using RennoRex.App.Disc;
using RennoRex.App.Graphics;
using RennoRex.App.Input;
using RennoRex.Boards.Cobra;
using RennoRex.Laserdisc;
using RennoRex.Machine.Roms;
using RennoRex.Platform;
using RennoRex.Video;

namespace RennoRex.App.Rom;

/// <summary>
/// The game engine the front end starts when the game is Bega's Battle: the emulated board
/// drives a laserdisc played from a video file, and the board's own sound and overlay are
/// mixed over the disc's audio and picture.
/// </summary>
public sealed class BegaEngine
{
    /// <summary>
    /// The parsed command-line options, read by the board set-up, the main loop, input handling and
    /// screenshots.
    /// </summary>
    private readonly AppOptions _o;
    /// <summary>
    /// Set by `OnArcade` when the pause key goes down. The main loop clears it and applies it to
    /// the pause gate after that iteration's events, so a toggle takes effect at most once per key
    /// press.
    /// </summary>
    private bool _pauseToggle;

    /// <summary>
    /// Resolved only when first called. On systems without `winmm` the call throws
    /// `DllNotFoundException`, and `Run` catches it.
    /// </summary>
    [DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint ms);
    [DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint ms);

    /// <summary>
    /// Only stores the options. Nothing is validated until `Run`.
    /// </summary>
    public BegaEngine(AppOptions options) { _o = options; }

    /// <summary>
    /// Field initializers run before the constructor body, so log times count from when the engine
    /// was built, not from process start. `StartupClock` gives the process age separately.
    /// </summary>
    private readonly long _startTicks = Stopwatch.GetTimestamp();
    private void Log(string message)
    {
        // Seconds since construction, printed right-aligned in seven characters; for example, a
        // difference of 1.5 × `Frequency` prints as "[  1.500]".
        double t = (Stopwatch.GetTimestamp() - _startTicks) / (double)Stopwatch.Frequency;
        Console.WriteLine($"[{t,7:0.000}] {message}");
    }

    /// <summary>Returns the exit code: 0 success, 2 usage, 3 run-time error.</summary>
    public int Run()
    {
        // Scheduling granularity of 1 ms for the pacing Sleeps, restored in the finally.
        // A no-op off Windows.
        try { timeBeginPeriod(1); }
        catch (DllNotFoundException) { }
        // A `RomLoadException` prints its full report and gives exit code 3. Other exceptions that
        // `ExitCodes` reports as expected are printed and mapped to a code. Unexpected ones
        // propagate, and the timer period is still restored by the `finally`.
        try { return RunCore(); }
        catch (RomLoadException e) { Console.Error.WriteLine(e.Result.FormatReport()); return 3; }
        catch (Exception e) when (ExitCodes.IsExpected(e))
        {
            // Only the message is printed, without a stack trace, because this path handles only
            // exceptions `ExitCodes` expects.
            Console.Error.WriteLine("Error: " + e.Message);
            // The exit code comes from the exception's kind rather than being fixed here.
            return ExitCodes.Classify(e);
        }
        finally { try { timeEndPeriod(1); } catch (DllNotFoundException) { } }
    }

    /// <summary>The board configuration the settings ask for; the <c>ACE_COBRA_*</c>
    /// environment variables below select the graphics variants at run time.</summary>
    public static CobraOptions BuildBoardOptions(AppOptions o)
    {
        // The defaults the later settings start from. Command-line values are applied first, then
        // the environment variables, then the sprite offset, so later steps win where they touch
        // the same property.
        var options = new CobraOptions
        {
            ColourModel = CobraColourModel.Formula,
            LayerCSet = -1,
            PlaneOrder = CobraPlaneOrder.Natural,
            SoundLatchReadClearsIrq = true,
            InvertPalette = true,
            PaletteZeroAs = 1,
            ColourOrder = CobraColourOrder.BlueGreenRed,
            SpriteColourOrder = CobraColourOrder.BlueGreenRed,
        };
        // One value sets both CPU clocks; for example, `CpuMHz` 1.5 gives 1,500,000 Hz for the
        // main and the sound CPU alike.
        if (o.CpuMHz is { } cpu) options.MainClockHz = options.SoundClockHz = (long)Math.Round(cpu * 1e6);
        // Each of these overrides applies only when the option was given. Otherwise the board
        // default stays.
        if (o.AyClockHz is { } ay) options.AyClockHz = ay;
        if (o.SoundNmiHz is { } nmi) options.SoundNmiHz = nmi;
        if (o.Baud is { } baud) options.BaudRate = baud;
        // The DIP plan is null when there is nothing to plan. Only bytes the plan marks as changed
        // override the board's DIP defaults.
        var dips = GameSettings.Plan(o, "bega");
        if (dips is not null)
        {
            // Byte 0 of the plan maps to port 1002 and is passed through whole.
            if (dips.Changed(0)) options.DipRaw1002 = dips.Effective[0];
            // Only the low nibble is kept for port 1001; for example, an effective 0xA5 becomes
            // 0x05.
            if (dips.Changed(1)) options.DipRaw1001 = (byte)(dips.Effective[1] & 0x0F);
        }

        // Search timing overrides.
        if (o.SearchLatencyMs is { } lat) options.Timing.SearchLatencySeconds = lat / 1000.0;
        // Millisecond options are stored in seconds, e.g. 250 becomes 0.25.
        if (o.MinSeekMs is { } minMs) options.Timing.MinSeekSeconds = minMs / 1000.0;
        // Taken unchanged, in frames per millisecond; the search time grows as distance divided by
        // this value.
        if (o.SeekFramesPerMs is { } fpm) options.Timing.SeekFramesPerMs = fpm;
        // When set, this fixed time replaces the computed search time, as the player log line
        // later reports.
        if (o.SearchMs is { } searchMs) options.Timing.FixedSeconds = searchMs / 1000.0;
        // "off" clears Layer C. Any other value is read by character position: digits at positions
        // 0, 2 and 4 give set, bank and palette. For example, "2,1,5" gives set 2, bank 1, palette
        // 5.
        if (o.LayerC == "off") options.LayerCSet = -1;
        else if (o.LayerC is not null) { options.LayerCSet = o.LayerC[0] - '0'; options.LayerCBank = o.LayerC[2] - '0'; options.LayerCPalette = o.LayerC[4] - '0'; }
        // Only "spec" has an effect, clearing the transposed frame layout. Other values keep the
        // default.
        if (o.SpriteLayout == "spec") options.TransposedFrame = false;
        // Only "attr" and "zero" change the rule. Any other value leaves the board default.
        if (o.PaletteRule == "attr") options.PaletteRule = PaletteRule.Attribute;
        else if (o.PaletteRule == "zero") options.PaletteRule = PaletteRule.Zero;

        // The graphics hypotheses, selectable at run time.
        switch (Environment.GetEnvironmentVariable("ACE_COBRA_COLOURS")?.ToLowerInvariant())
        {
            // "formula" restates the initializer's model. Unset or unknown values match no case
            // and change nothing.
            case "formula": options.ColourModel = CobraColourModel.Formula; break;
            // The only case that sets several properties at once, overriding any earlier
            // command-line palette, plane or gate choice.
            case "first-guess":
                // The first reading of the board: sprite palette 0, Layer C on palette 5,
                // natural planes, the Layer C gate always open.
                options.SpriteColourOrder = CobraColourOrder.BlueGreenRed; options.SpritePalette = 0; options.LayerCPalette = 5;
                options.ColourModel = CobraColourModel.Formula;
                options.ColourOrder = CobraColourOrder.BlueGreenRed;
                options.PlaneOrder = CobraPlaneOrder.Natural;
                options.PaletteRule = PaletteRule.Zero;
                options.LayerCGate = CobraLayerCGate.Always;
                break;
            // "alt" selects the same order as "rgb".
            case "alt": options.ColourOrder = CobraColourOrder.RedGreenBlue; break;
            // "bgr" restates the initializer's colour order.
            case "bgr": options.ColourOrder = CobraColourOrder.BlueGreenRed; break;
            case "gbr": options.ColourOrder = CobraColourOrder.GreenBlueRed; break;
            case "grb": options.ColourOrder = CobraColourOrder.GreenRedBlue; break;
            case "brg": options.ColourOrder = CobraColourOrder.BlueRedGreen; break;
            case "rgb": options.ColourOrder = CobraColourOrder.RedGreenBlue; break;
            case "rbg": options.ColourOrder = CobraColourOrder.RedBlueGreen; break;
        }
        // Case-insensitive because of `ToLowerInvariant`; unknown values keep the current plane
        // order.
        switch (Environment.GetEnvironmentVariable("ACE_COBRA_PLANES")?.ToLowerInvariant())
        {
            case "natural": options.PlaneOrder = CobraPlaneOrder.Natural; break; case "swapped": options.PlaneOrder = CobraPlaneOrder.Swapped01; break;
        }
        // Only an integer from 0 to 7 is accepted. "9", "-1" or text leave the sprite palette
        // unchanged.
        if (int.TryParse(Environment.GetEnvironmentVariable("ACE_COBRA_SPRITE_PALETTE"), out int sp) && sp is >= 0 and <= 7) options.SpritePalette = sp;
        // Selects whether the Layer C gate is always open or follows the cockpit attribute. Other
        // values keep the default.
        switch (Environment.GetEnvironmentVariable("ACE_COBRA_LAYERC_GATE")?.ToLowerInvariant())
        {
            case "always": options.LayerCGate = CobraLayerCGate.Always; break; case "cockpit": options.LayerCGate = CobraLayerCGate.CockpitAttribute; break;
        }
        // Expects "dx,dy" in invariant culture; for example, "-2,3" gives `SpriteDx` -2 and
        // `SpriteDy` 3. It is applied after the environment variables.
        if (o.SpriteOffset is { } so) { var p = so.Split(','); options.SpriteDx = int.Parse(p[0], CultureInfo.InvariantCulture); options.SpriteDy = int.Parse(p[1], CultureInfo.InvariantCulture); }
        // The caller gets a complete option set; no board exists yet at this point.
        return options;
    }

    /// <summary>
    /// Returns 3 when the frame or video file is missing and 2 for a malformed inject script. Other
    /// failures surface as exceptions for `Run` to classify.
    /// </summary>
    private int RunCore()
    {
        // Startup instrumentation: each milestone is logged with its time since the
        // process start.
        Log($"startup: the engine starts {StartupClock.ProcessAgeMs():0} ms after the process start");
        // The full path is used for the existence check, the error message and the disc location,
        // so relative paths resolve against the current directory once.
        string framePath = Path.GetFullPath(_o.FrameFilePath);
        if (!File.Exists(framePath))
        {
            Console.Error.WriteLine("Frame file not found: " + framePath);
            return 3;
        }
        // Null lets the platform layer use its default native library search.
        string? nativeDir = _o.SdlDirectory is null ? null : Path.GetFullPath(_o.SdlDirectory);

        InjectSchedule injection;
        // The inject script is parsed before the ROMs and disc load, so a bad script fails before
        // any heavy work.
        try { injection = InjectSchedule.Parse(_o.Inject); }
        catch (FormatException ex) { Console.Error.WriteLine("--inject: " + ex.Message); return 2; }

        // 1. The ROM set, every file checksum matched.
        CobraRoms roms = BegaGame.LoadRoms(Path.GetFullPath(_o.RomsPath));
        // The count is the sum of files over all regions of the game definition.
        Log($"ROM set 'bega' (Bega's Battle) loaded (all {BegaGame.Definition.Regions.Sum(r => r.Files.Count)} files, checksums match)");

        // 2. The disc: the video located next to the frame file, its index and its audio.
        FrameFile disc = FrameFile.Load(framePath);
        // Finds the video, optional index and optional audio files relative to the frame file.
        DiscLocation location = DiscLocation.Locate(framePath, disc, null);
        // A missing video is a run-time error (3), like a missing frame file.
        if (!File.Exists(location.VideoPath)) { Console.Error.WriteLine("Video file not found: " + location.VideoPath); return 3; }
        Log($"disc video: {Path.GetFileName(location.VideoPath)} (frame file says first disc frame {location.StartFrame})"
            + (location.IndexPath is null ? " (no index file: scanning the video)" : "")
            + (location.AudioPath is null ? "; no audio file" : $"; audio {Path.GetFileName(location.AudioPath)}"));

        // Opening the disc through the index cache; then the optional rate override,
        // which stretches time, not frames.
        string cacheDir = _o.WriteDirectory is not null
            ? Path.Combine(Path.GetFullPath(_o.WriteDirectory), "index-cache")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ace", "index-cache");
        // The index cache lives in the write directory when one is given, otherwise under the
        // local application data folder in "ace/index-cache".
        IFrameSource source = DiscOpener.Open(location.VideoPath, location.IndexPath, cacheDir, Log);
        if (_o.Fps is not null)
        {
            // The wrapper changes the reported rate, so every later use of `source` sees the
            // overridden rate.
            Rational overridden = DiscOpener.ParseRate(_o.Fps);
            Log($"frame rate overridden: {source.Info.FrameRate} -> {overridden}");
            source = new RateOverrideSource(source, overridden);
        }
        // Read after any override, so the frame mapping, the fps log and the aspect all use the
        // effective rate.
        VideoInfo info = source.Info;

        // 3. The machine and the mapping from disc frames to video pictures.
        CobraOptions boardOptions = BuildBoardOptions(_o);
        // Disc frame numbers become video picture numbers as round((disc - offset) × scale). The
        // method can return a warning about the chosen profile.
        FrameMap mapping = FrameMap.ForBega(info, _o.FrameOffset, _o.FrameScale, out string? profileWarning);
        Log(string.Create(CultureInfo.InvariantCulture, $"frame mapping: picture = round((disc - {mapping.Offset}) x {mapping.Scale}) [{mapping.Profile}]"));
        if (profileWarning is not null) Log($"WARNING: {profileWarning}");
        // For example, a rate of 30000/1001 gives about 29.97 fps.
        double fps = (double)info.FrameRate.Num / info.FrameRate.Den;
        double aspect = (double)info.DisplayAspectRatio.Num / info.DisplayAspectRatio.Den;
        Log($"video {info.Width}x{info.Height} {fps:0.###} fps, {info.FrameCount} frames, aspect {aspect:0.###}");

        // The overlay scale is a whole multiple of 256 pixels, found by integer division.
        // `OverlayWidth` 1000 gives 3, 200 gives max(1, 0) = 1, and no width gives 3 (768×720).
        int scale = _o.OverlayWidth > 0 ? Math.Max(1, _o.OverlayWidth / 256) : 3;
        int overlayW = 256 * scale, overlayH = 240 * scale;
        int windowH;
        int windowW;
        // An explicit width takes both dimensions as given, with no aspect correction.
        if (_o.WindowWidth > 0) { windowW = _o.WindowWidth; windowH = _o.WindowHeight; }
        else
        {
            // The height is 720 times the window scale, but never below 120; a scale of 0.1 would
            // give 72, which becomes 120.
            windowH = Math.Max(120, (int)Math.Round(720 * (_o.WindowScaleGiven ? _o.WindowScale : 1.0)));
            // The width follows the display aspect; 720 × 4/3 gives 960.
            windowW = (int)Math.Round(windowH * aspect);
        }

        // The video engine: picture-frame bookkeeping plus the decode thread, with no clock
        // of its own.
        var player = new DiscVideoPlayer(source, null, 8, true);

        // The window and renderer.
        IDisplay display = PlatformFactory.CreateDisplay(new DisplayOptions
        {
            Title = "ACE - Bega's Battle",
            WindowWidth = windowW, WindowHeight = windowH,
            Fullscreen = _o.Fullscreen,
            ShowCursor = _o.ShowCursor, VSync = _o.VSync,
            DisplayAspect = aspect, OverlayWidth = overlayW, OverlayHeight = overlayH,
            NativeLibraryDirectory = nativeDir,
        });
        // The display is disposed whether the loop returns or throws.
        try { return Loop(display); }
        finally { display.Dispose(); }

        // A local function, so it can use the locals set up above: source, mapping, player, sizes
        // and options.
        int Loop(IDisplay display)
        {
            Log("SDL3: " + PlatformLibrary.LoadedFrom);

            // Sound: the board's own AY audio and the disc audio, mixed. Without an audio
            // device the run goes on silent.
            IAudioOut? audioOut = null;
            // With `NoAudio`, or when no device opens, `audioOut` stays null. Disc audio, the pump
            // and volume changes are then skipped.
            if (!_o.NoAudio)
            {
                try
                {
                    audioOut = PlatformFactory.CreateAudio(new AudioOptions
                    { SampleRate = 48000, Channels = 2, NativeLibraryDirectory = nativeDir, StartPaused = false });
                    audioOut.Volume = (float)_o.Volume;
                    // Optional diagnostic tap: ACE_DEBUG_WAV=path.wav records the whole mixed
                    // output of a session (board audio + disc audio).
                    string? wavPath = Environment.GetEnvironmentVariable("ACE_DEBUG_WAV");
                    // The WAV tap wraps the device, so everything written to `audioOut` afterwards
                    // also goes to the file.
                    if (!string.IsNullOrEmpty(wavPath)) audioOut = new WavTapAudioOut(audioOut, wavPath!);
                }
                catch (PlatformException ex) { Log("WARNING: no audio device (" + ex.Message + "); running silent"); }
            }
            DiscAudio? discAudio = null;
            // Disc audio is opened only when there is both an audio file and an output device.
            if (location.AudioPath is not null && audioOut is not null)
            {
                // Opened at 48000 Hz, the same rate as the device, mixer and service.
                try { discAudio = DiscAudio.Open(location.AudioPath, 48000); }
                catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException or UnauthorizedAccessException)
                { Log("WARNING: disc audio not available: " + ex.Message); }
            }
            // The mixer runs at 48000 Hz, matching the device rate and the rate passed to
            // `RenderAudio`.
            var sound = new SoundMixer(48000, 16);
            // The audio offset is given in milliseconds and passed in seconds, e.g. 120 becomes
            // 0.12.
            var service = new DiscService(player, discAudio, 0, location.BasePath, 48000, _o.AudioOffsetMs / 1000.0, Log);
            // The `try` ensures the disc service is disposed however the loop ends.
            try
            {
                // The feeder folds the disc's stereo to mono; --disc-stereo keeps the disc's
                // two channels.
                service.Feeder.FoldToMono = !_o.DiscStereo;
                service.Feeder.FoldGainDb = _o.FoldGainDb;

                // The board, playing the disc through the service.
                var transport = new DiscServiceTransport(service, mapping);
                // The board reaches the disc only through this transport, which pairs the service
                // with the frame mapping.
                CobraBoard cobra = new(roms, transport, boardOptions) { AyVolume = (float)_o.AyVolume };

                // Applied after construction, overriding the board video's default block order.
                if (_o.SpriteSwapped) cobra.Video.SpriteBlocksSwapped = true;

                // The field period is a rational number of seconds, shown in milliseconds; for
                // example, 1/60 shows as 16.667 ms.
                Log($"board: two 6502 at {boardOptions.MainClockHz / 1e6:0.###} / {boardOptions.SoundClockHz / 1e6:0.###} MHz, field every {boardOptions.FieldPeriodNum / (double)boardOptions.FieldPeriodDen * 1000.0:0.###} ms, "
                    + $"DIP 1002 {cobra.Dip1002:X2}, 1001 {cobra.Dip1001:X1}, serial {boardOptions.BaudRate} baud, 2 x AY at {boardOptions.AyClockHz / 1e6:0.###} MHz, "
                    + $"sound NMI {boardOptions.SoundNmiHz:0.#} Hz, palette rule {boardOptions.PaletteRule}");

                {
                    // The log shows which search timing applies: the fixed time if set, otherwise
                    // the larger of the minimum seek and latency plus distance divided by speed.
                    Ldp1000Timing t = boardOptions.Timing;
                    Log(t.FixedSeconds is double fixedS
                        ? $"player: every search takes {fixedS * 1000.0:0} ms"
                        : $"player: search = max({t.MinSeekSeconds * 1000.0:0} ms, {t.SearchLatencySeconds * 1000.0:0} ms + distance / {t.SeekFramesPerMs.ToString("0.##", CultureInfo.InvariantCulture)} frames per ms)");
                }

                // Reused across callbacks and grown only when a request needs more frames than it
                // holds. It starts at 4096 frames.
                var monoBuf = new short[4096];
                // The stereo buffer is interleaved left/right. The board renders the same number
                // of mono frames, which are added to both channels and clamped to 16 bits. For
                // example, 30000 + 5000 = 35000 is stored as 32767.
                sound.ExtraSource = stereo =>
                {
                    int frames = stereo.Length / 2;
                    // An empty request returns before the board renders any audio.
                    if (frames == 0) return;
                    if (monoBuf.Length < frames) monoBuf = new short[frames];
                    var mono = monoBuf.AsSpan(0, frames);
                    cobra.RenderAudio(mono, 48000);
                    for (int i = 0; i < frames; i++)
                    {
                        int l = stereo[2 * i] + mono[i];
                        int r = stereo[2 * i + 1] + mono[i];
                        stereo[2 * i] = (short)Math.Clamp(l, short.MinValue, short.MaxValue);
                        stereo[2 * i + 1] = (short)Math.Clamp(r, short.MinValue, short.MaxValue);
                    }
                };
                AudioPump? pump = null;
                // The pump is created and started only when an output device exists.
                if (audioOut is not null) { pump = new AudioPump(audioOut, service.Feeder, sound, 0.08); pump.Start(); }

                cobra.Player.SearchStarted += t => Log($"player: search {t} started");
                // Picoseconds to milliseconds divides by 1e9; for example, a modelled span of
                // 250e9 ps logs as 250 ms.
                cobra.Player.SearchFinished += r => Log($"player: search {r.Frame} {(r.Success ? "done" : "FAILED")}, {(cobra.Player.SearchEndPs - cobra.Player.SearchStartPs) / 1e9:0} ms modelled");
                cobra.Player.ClipFinished += f => Log($"player: clip finished at stop frame {f}");
                cobra.Player.CommandReceived += c =>
                {
                    // Play and stop commands are always logged. Others are logged only in verbose
                    // mode, and "frame request" never is, which keeps the log readable.
                    if (c.StartsWith("play", StringComparison.Ordinal) || c.StartsWith("stop", StringComparison.Ordinal))
                        Log("player: " + c);
                    else if (_o.Verbose && c != "frame request") Log("player: command " + c);
                };
                cobra.SoundCommandSent += (a, cmd) => { if (_o.Verbose) Log($"sound command {cmd}"); };

                // Input: keyboard and gamepad through the shared front end, both mapped
                // through the binding table.
                BindingTable bindings = _o.ResolvedBindings ?? BindingTable.Default("bega", 80);
                // The mapper reports arcade codes as press and release. Both go to `OnArcade` with
                // the matching down flag.
                var mapper = new InputMapper(code => OnArcade(cobra, code, true), code => OnArcade(cobra, code, false), bindings, Log);
                InputFront front = new(bindings, mapper, Log, null);
                var menuLayer = new MenuLayer(front.Menu, _o.TtfDirectory, _o.SdlDirectory, _o.UiFont);
                // The whole configuration screen (settings, DIPs, controls, binding editor).
                front.Menu.Configure(audioOut is not null, true, true);
                // DIP edits from the menu go to the board. While service mode is on, bit 7 of byte
                // 0 is cleared so the service switch stays low; for example, 0xC3 is sent as 0x43.
                DipMenuSession? dips = DipMenuSession.Attach("bega", _o, front.Menu,
                    bytes => cobra.SetDip((byte)(cobra.ServiceMode ? bytes[0] & 0x7F : bytes[0]), bytes[1]), Log);
                // Volume changes from the menu reach the device only when one exists.
                SessionSettings.Begin(front.Menu, _o.Volume, display.Fullscreen,
                    v => { if (audioOut is not null) audioOut.Volume = (float)v; });
                foreach ((uint _, string name) in display.Input.Gamepads) Log("gamepad: " + name);

                // A black picture of the video's size, shown while the video is blanked
                // (during the fast start-up or the player's squelch).
                byte[] placeholderY = new byte[info.Width * info.Height];
                Array.Fill(placeholderY, (byte)16);
                // Chroma planes are half size, rounded up; a width of 721 gives 361. One buffer
                // serves as both U and V.
                int sH = (info.Width + 1) / 2, sV = (info.Height + 1) / 2;
                byte[] placeholderC = new byte[sH * sV];
                Array.Fill(placeholderC, (byte)128);

                // The main loop: events, machine, picture, overlay, present.
                MonotonicClock clock = MonotonicClock.Instance;
                // Start of wall time for `elapsed`, `MaxSeconds`, screenshots, heartbeats and the
                // machine's wall clock.
                long startTicks = clock.Ticks;
                var gate = new PauseGate();
                bool userPause = false, menuPaused = false;
                // -1 matches no picture number, so the first available frame is always submitted.
                int pictureIndex = -1;
                bool placeholderShown = false;
                long lastPresentTicks = 0;
                // When the previous iteration ended: a long gap before the next one is a
                // scheduler stall.
                long frameLoopSince = 0;
                // -1 differs from any version the board reports, forcing a first overlay render.
                long overlayVersion = -1;
                long renders = 0;
                bool dirty = true, quit = false;
                // `double.MaxValue` is never reached, which disables screenshots when no directory
                // is given.
                double nextScreenshot = _o.ScreenshotDirectory is not null ? _o.ScreenshotEverySeconds : double.MaxValue;
                byte[]? shotBuf = null;
                if (_o.ScreenshotDirectory is { } sd) Directory.CreateDirectory(sd);
                // The heartbeat status line appears every 10 seconds, only in verbose mode.
                double nextHeartbeat = 10.0; int shotIndex = 0;
                long schedStalls = 0;
                long longIterations = 0;
                long lagResets = 0;
                // The board time of the first search or PLAY, or -1 until one happens. The fast
                // start-up reads it.
                long firstDiscPs = -1;
                // Records only the first occurrence; later searches leave the time unchanged.
                void NoticeSearch()
                {
                    if (firstDiscPs < 0) firstDiscPs = cobra.NowPs;
                }
                cobra.Player.SearchStarted += _ => NoticeSearch();
                // A PLAY sent before any search also counts as the first disc activity.
                cobra.Player.CommandReceived += c => { if (firstDiscPs < 0 && c.StartsWith("play", StringComparison.Ordinal)) NoticeSearch(); };

                // The fast start-up: the game runs through its start-up at this many times real
                // speed, black and silent, until its first search or PLAY is sent to the
                // laserdisc. --no-fast-boot for the real-time start-up.
                FastBoot boot = new(() => cobra.NowPs, ps => cobra.RunUntil(ps),
                    () => cobra.Player.SearchCount > 0 ? "first search" : cobra.Player.PlayCount > 0 ? "first PLAY" : null,
                    _o.BootSpeed ?? 24.0, 20.0, () => firstDiscPs);
                // Decided when `FastBoot` is constructed, from the boot speed options.
                if (boot.Fast)
                {
                    // Black and silent for as long as Fast is on: the sound comes back when the
                    // start-up ends.
                    cobra.AyVolume = 0f;
                    // Feeder channels 1 and 2 are switched off here and back on in
                    // `OnBootFinished`.
                    service.Feeder.SetChannel(1, false);
                    service.Feeder.SetChannel(2, false);
                    Log($"start-up of the program runs {(_o.BootSpeed ?? 24.0):0.##} times faster than real time (black and silent) until its first search; --no-fast-boot for real time");
                }
                long allocAtStart = GC.GetTotalAllocatedBytes();

                // Restores the volume and feeder channels. It resets `overlayVersion` because the
                // overlay was not drawn while the fast start-up ran.
                void OnBootFinished()
                {
                    cobra.AyVolume = (float)_o.AyVolume;
                    service.Feeder.SetChannel(1, true);
                    service.Feeder.SetChannel(2, true);
                    overlayVersion = -1;
                    Log($"start-up over ({boot.EndReason}): {cobra.NowPs / 1e12:0.0} s of program time ran in {boot.FastWallSeconds:0.0} s");
                }

                // Returns true only for a quit request. Resize and expose events mark the window
                // for redraw.
                bool OnEvent(in PlatformEvent e)
                {
                    if (e.Kind is PlatformEventKind.Resized or PlatformEventKind.Exposed) dirty = true;
                    switch (front.Process(in e))
                    {
                        case FrontAction.Quit:
                            return true;
                        case FrontAction.Restart:
                            // Pending DIP menu changes are committed before the reset, so the
                            // restarted program reads the new settings.
                            dips?.Commit();
                            cobra.Reset();
                            dirty = true;
                            break;
                        case FrontAction.ToggleFullscreen:
                            display.Fullscreen = !display.Fullscreen;
                            // Keeps the settings menu in step with the real fullscreen state.
                            SessionSettings.FullscreenIs(front.Menu, display.Fullscreen);
                            dirty = true;
                            break;
                    }
                    return false;
                }

                long prevTicks = startTicks;
                bool firstPicture = false;
                Log($"running ({StartupClock.ProcessAgeMs():0} ms after the process start)");
                while (!quit)
                {
                    long iterStart = clock.Ticks;
                    // Compares the previous iteration's end with this start; a gap over 1/15 s
                    // (about 66 ms) counts as a scheduler stall.
                    if (frameLoopSince != 0 && iterStart - frameLoopSince > clock.TicksPerSecond / 15)   // the loop was not scheduled for >66 ms
                    {
                        schedStalls++;
                        Log($"loop was not scheduled for {clock.SecondsBetween(frameLoopSince, iterStart) * 1000:0} ms");
                    }
                    double elapsed = clock.SecondsBetween(startTicks, iterStart);

                    // Zero or a negative value means no time limit.
                    if (_o.MaxSeconds > 0 && elapsed >= _o.MaxSeconds)
                    {
                        Log("--max-seconds reached");
                        break;
                    }

                    // Events (coalesced).
                    while (display.TryPollEvent(out PlatformEvent ev))
                        if (OnEvent(ev)) quit = true;
                    // Scripted input: due injections go through the front door
                    // exactly like events from the display - the menu and mapper still see
                    // them.
                    while (injection.TryTake(elapsed, out InjectEvent injected))
                    {
                        // Injected events pass through `OnEvent`, so the menu, mapper and quit
                        // handling treat them like real input.
                        PlatformEvent synthetic = injected.ToPlatformEvent();
                        Log("inject: " + (injected.PadButton >= 0 ? $"pad button {injected.PadButton}" : $"key {injected.Scancode}") + (injected.Down ? " down" : " up"));
                        if (OnEvent(synthetic)) quit = true;
                    }
                    front.Update();
                    if (quit) break;
                    // Applied after the events and injections, so a pause key pressed this
                    // iteration affects this iteration's machine step.
                    if (_pauseToggle) { _pauseToggle = false; gate.ToggleUser(); }
                    // True only when the pause state changes. The service is told once per change,
                    // and the log names the cause.
                    if (gate.Update(front.MenuOpen, iterStart))
                    {
                        userPause = gate.Paused;
                        service.SetHostPaused(userPause);
                        Log(front.MenuOpen ? "paused (menu)" : userPause ? "paused" : "resumed");
                    }
                    // Acts only when the menu opens or closes. While the fast start-up runs the AY
                    // stays muted even after the menu closes.
                    if (menuPaused != front.MenuOpen)
                    {
                        // While the menu is open the board keeps running but its sound is muted.
                        menuPaused = front.MenuOpen;
                        cobra.AyVolume = menuPaused || boot.Fast ? 0f : (float)_o.AyVolume;
                    }

                    long t0 = clock.Ticks;
                    // `prevTicks` advances even while paused, so time spent paused is not passed
                    // to the machine after resuming.
                    double dtMachine = clock.SecondsBetween(prevTicks, iterStart);
                    prevTicks = iterStart;
                    if (!userPause)
                    {
                        // Wall time since start minus total paused time, in picoseconds; 10 s
                        // elapsed with 2 s paused gives 8e12 ps.
                        long wallPs = (long)(clock.SecondsBetween(startTicks, iterStart) * 1e12)
                                 - (long)(gate.PausedTicks * 1e12 / clock.TicksPerSecond);
                        // This step runs the machine for the iteration, fast or real time. It
                        // reports when the fast start-up has just ended.
                        if (boot.Step(dtMachine, wallPs)) OnBootFinished();
                        lagResets = boot.LagResets;
                    }
                    service.Update();
                    // Drains every ready frame; the dropped count is not used here.
                    while (service.TryTakeFrame(out int dropped)) { }
                    // Blank during the fast start-up, and while the player squelches video unless
                    // `NoSquelch` is set.
                    bool blank = boot.Fast || (!_o.NoSquelch && cobra.Player.VideoSquelched);
                    // The placeholder is submitted once on entering blanking. On leaving,
                    // `pictureIndex` is reset so the next disc frame is submitted even if its
                    // number is unchanged.
                    if (blank != placeholderShown)
                    {
                        placeholderShown = blank;
                        if (blank) { display.SubmitI420(info.Width, info.Height, placeholderY, info.Width, placeholderC, sH, placeholderC, sH); dirty = true; }
                        else pictureIndex = -1;
                    }
                    long t1 = clock.Ticks;
                    // The frame is disposed after use. It is submitted only when its number
                    // differs from the picture already shown.
                    if (!placeholderShown && player.TryGetCurrentFrame(out VideoFrame? vf))
                    {
                        using (vf)
                        {
                            if (vf.Number != pictureIndex)
                            {
                                display.SubmitI420(vf.Width, vf.Height, vf.Y, vf.YStride, vf.U, vf.UStride, vf.V, vf.VStride);
                                pictureIndex = vf.Number;
                                if (!firstPicture) { firstPicture = true; Log($"startup: first disc picture {StartupClock.ProcessAgeMs():0} ms after the process start (disc picture {vf.Number})"); }
                                dirty = true;
                            }
                        }
                    }
                    // The overlay is redrawn only when the board's video version changes, and not
                    // during the fast start-up.
                    if (!boot.Fast && cobra.Video.Version != overlayVersion)
                    {
                        overlayVersion = cobra.Video.Version;
                        RenderOverlay(cobra, display.Overlay, scale);
                        renders++;
                        dirty = true;
                    }

                    long t2 = clock.Ticks;
                    // The next time advances by one interval, so a late iteration takes one shot
                    // now and any further due shots in later iterations.
                    if (elapsed >= nextScreenshot) // elapsed is already clock-based wall time
                    {
                        nextScreenshot += _o.ScreenshotEverySeconds;
                        SaveScreenshot(player, display, info, aspect, placeholderShown, ref shotBuf, elapsed, ++shotIndex, cobra);
                        if (front.MenuOpen) menuLayer.SaveShot(_o.ScreenshotDirectory!, shotIndex, elapsed);
                    }
                    long t3 = clock.Ticks;

                    // A change in the menu layer also forces a present.
                    if (menuLayer.Sync(display)) dirty = true;
                    // Presents on any change, and at least every quarter second even without one.
                    if (dirty || iterStart - lastPresentTicks > clock.TicksPerSecond / 4)
                    {
                        display.Present();
                        lastPresentTicks = iterStart;
                        dirty = false;
                    }

                    if (_o.Verbose && elapsed >= nextHeartbeat)
                    {
                        nextHeartbeat += 10;
                        Log($"status: disc frame {cobra.Player.FrameNumber}, fields {cobra.Fields}, late {player.LateFrames}, skipped {player.SkippedFrames}, overlay renders {renders}"
                            + (pump is null ? "" : $", audio underruns {pump.Underruns}, resyncs {service.Feeder.Resyncs}"));
                    }
                    long t4 = clock.Ticks;
                    // An iteration over 1/15 s is logged with its time split into events, machine,
                    // picture, screenshot and present.
                    if (t4 - iterStart > clock.TicksPerSecond / 15)
                    {
                        longIterations++;
                        Log($"long loop iteration {clock.SecondsBetween(iterStart, t4) * 1000:0} ms: events {clock.SecondsBetween(iterStart, t0) * 1000:0}, machine {clock.SecondsBetween(t0, t1) * 1000:0}, picture {clock.SecondsBetween(t1, t2) * 1000:0}, screenshot {clock.SecondsBetween(t2, t3) * 1000:0}, present {clock.SecondsBetween(t3, t4) * 1000:0}");
                    }
                    // Marks the end of this iteration for the next stall check.
                    frameLoopSince = clock.Ticks;
                    // Paired with the 1 ms timer period set in `Run`, this keeps the loop polling
                    // often without spinning a core.
                    Thread.Sleep(1);
                }

                double runSeconds = clock.SecondsBetween(startTicks, clock.Ticks);
                Log("shutting down");

                // Allocation rate in MiB per second; 52,428,800 bytes over 10 s gives 5.00.
                double allocPerSecond = runSeconds > 0 ? (GC.GetTotalAllocatedBytes() - allocAtStart) / 1048576.0 / runSeconds : 0;
                // The process's total CPU time over the run time, as a percentage of one core; 6 s
                // over 10 s gives 60 %. The CPU time includes set-up before the loop.
                double cpu = runSeconds > 0 ? Process.GetCurrentProcess().TotalProcessorTime.TotalSeconds / runSeconds * 100 : 0;
                if (player.DecoderError is not null) Log("video decoder error: " + player.DecoderError.Message);
                if (pump?.Error is not null) Log("audio thread error: " + pump.Error.Message);
                CultureInfo inv = CultureInfo.InvariantCulture;
                RennoRex.Laserdisc.Ldp1000Player playerChip = cobra.Player;
                Log($"---- run summary ----");
                Log(string.Create(inv, $"ran {runSeconds:0.0} s; machine time {cobra.NowPs / 1e12:0.0} s, {cobra.Main.Cycles} main + {cobra.Sound.Cycles} sound 6502 cycles, {cobra.Fields} fields, catch-up limit hit {lagResets}x"));
                Log(string.Create(inv, $"player: {playerChip.SearchCount} searches ({playerChip.FailedSearchCount} failed), {playerChip.PlayCount} play, {playerChip.ClipsFinished} clips finished, {playerChip.FrameRequests} frame requests, {playerChip.SetupBytes} set-up bytes, {playerChip.ErrorReplies} error replies; "
                    + $"serial: {cobra.Acia.BytesTransmitted} sent, {cobra.Acia.BytesReceived} received, {cobra.Acia.Overruns} overruns; unmapped board accesses {cobra.UnmappedAccesses} (sound CPU {cobra.SoundUnmappedAccesses}); "
                    + $"jammed {cobra.Cpu.Jammed}/{cobra.SoundCpu.Jammed}"));
                Log(string.Create(inv, $"sound: {cobra.SoundCommands} commands, {cobra.AyWrites} chip register writes; picture: late {player.LateFrames}, skipped {player.SkippedFrames}; overlay renders {renders}"));
                // The peak sample as a share of 16-bit full scale; 16384 shows as 50 %.
                if (pump is not null) Log(string.Create(inv, $"audio: underruns {pump.Underruns}, chunks {pump.Chunks}, smallest queue {pump.MinQueuedSeconds * 1000:0} ms, re-syncs {service.Feeder.Resyncs}, largest drift {service.Feeder.MaxDriftSeconds * 1000:0} ms, peak {pump.Peak * 100.0 / 32768:0} %"));
                Log(string.Create(inv, $"cpu: {cpu:0.0} % of one core; managed allocation {allocPerSecond:0.00} MB/s; long loop iterations {longIterations}, scheduler stalls {schedStalls}"));
                // The pump is disposed before the device it writes to.
                pump?.Dispose(); audioOut?.Dispose();
                return 0;
            }
            finally
            {
                // Runs on every exit from the loop's `try`, including exceptions.
                service.Dispose();
            }
        }
    }

    /// <summary>
    /// Draws the board's picture into the overlay canvas at the chosen integer scale. It then marks
    /// the canvas so the display uploads it.
    /// </summary>
    private static void RenderOverlay(CobraBoard board, IOverlayCanvas canvas, int scale)
    {
        board.Video.RenderRgba(canvas.Pixels, scale);
        canvas.MarkDirty();
    }

    /// <summary>
    /// Maps arcade codes from the input mapper to board inputs. Codes not listed here are ignored.
    /// </summary>
    private void OnArcade(CobraBoard board, int code, bool down)
    {
        switch (code)
        {
            case 0: board.SetInput(CobraInput.Up, down); break;
            case 2: board.SetInput(CobraInput.Down, down); break;
            case 1: board.SetInput(CobraInput.Left, down); break;
            case 3: board.SetInput(CobraInput.Right, down); break;
            case 6: board.SetInput(CobraInput.Fire1, down); break;
            case 21: board.SetInput(CobraInput.Missile, down); break;
            case 22: board.SetInput(CobraInput.Fire2, down); break;
            case 4: board.SetInput(CobraInput.Start1, down); break;
            case 23: board.SetInput(CobraInput.Start2, down); break;
            case 9: board.SetInput(CobraInput.Coin1, down); break;
            case 10: board.SetInput(CobraInput.Coin2, down); break;
            case 14:
                // The test-mode key toggles the service mode itself (port 0x1002 bit 7 low).
                // The switch takes effect at the next boot: reset the board so the firmware
                // restarts in the new mode.
                if (down)
                {
                    // The toggle returns the new state. The reset makes the firmware boot again
                    // and read the changed switch.
                    bool service = board.ToggleServiceMode();
                    board.Reset();
                    Log($"test mode {(service ? "ON (port 0x1002 bit 7 low)" : "OFF")}: the board was restarted");
                }
                break;
            // Only the press sets the flag; the main loop toggles the pause gate.
            case 19: if (down) _pauseToggle = true; break;
        }
    }

    /// <summary>A screenshot: the disc picture, or black while it is blanked, composited with the board's overlay.</summary>
    private void SaveScreenshot(DiscVideoPlayer player, IDisplay display, VideoInfo info, double aspect, bool squelched, ref byte[]? buffer, double elapsed, int index, CobraBoard board)
    {
        IOverlayCanvas canvas = display.Overlay;
        // The shot has the video's height and a width from the display aspect; 480 × 4/3 gives
        // 640. The RGB buffer is allocated on the first shot and reused through `ref`.
        int h = info.Height, w = (int)Math.Round(h * aspect);
        buffer ??= new byte[w * h * 3];
        VideoFrame? frame = null;
        try
        {
            // No frame is fetched while blanked, so the empty-span branch composes the overlay
            // over black.
            if (!squelched) player.TryGetCurrentFrame(out frame);
            if (frame is not null)
                Compositor.Compose(frame.Y, frame.U, frame.V, frame.Width, frame.Height, canvas.Pixels, canvas.Width, canvas.Height, w, h, buffer);
            else
                Compositor.Compose(ReadOnlySpan<byte>.Empty, ReadOnlySpan<byte>.Empty, ReadOnlySpan<byte>.Empty, 0, 0, canvas.Pixels, canvas.Width, canvas.Height, w, h, buffer);
            // Named by index and elapsed time; shot 3 at 12.34 s becomes "shot_003_012.3s.png".
            string path = Path.Combine(_o.ScreenshotDirectory!, string.Create(CultureInfo.InvariantCulture, $"shot_{index:000}_{elapsed:000.0}s.png"));
            File.WriteAllBytes(path, PngEncoder.Encode(w, h, buffer, 3));
            // The log records the disc and player state plus board RAM bytes 0x68 and 0x69,
            // labelled reticle.
            Log($"screenshot {Path.GetFileName(path)} (disc frame {board.Player.FrameNumber}, player {board.Player.State}, shown video frame {frame?.Number.ToString() ?? "none"}, "
                + $"reticle {board.Ram[0x68]},{board.Ram[0x69]}, {(squelched ? "search blanking" : "video")})");
        }
        finally { frame?.Dispose(); }
    }
}
