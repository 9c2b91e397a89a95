/*
 * Runs one emulated Cobra Command session from start to shutdown and returns a process exit code.
 * The board options are built from the command line and environment, then the disc video, audio
 * device, disc audio, board, input and menu are set up. A single loop handles platform and
 * injected events, pausing, the machine step with an accelerated start-up, blanking, the disc
 * picture, overlay redraws, screenshots and presenting. Callbacks from the input mapper and the
 * board's player events change state that the loop reads, such as the pause request and the first
 * disc time. After the loop ends, a run summary is logged and the audio, disc service and display
 * are disposed in nested order.
 */
#nullable enable

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using RennoRex.App.Audio;
using RennoRex.App.Cli;
using RennoRex.App.Disc;
using RennoRex.App.Graphics;
using RennoRex.App.Input;
using RennoRex.Boards.Cobra;
using RennoRex.Machine.Roms;
using RennoRex.Platform;
using RennoRex.Video;

namespace RennoRex.App.Rom;

/// <summary>
/// Runs Cobra Command on the emulated Cobra board (a main and a sound 6502, two AY sound chips and a serial link to the
/// laserdisc player), with the disc video and audio, the board's overlay, input, the settings menu, screenshots and a
/// run summary.
/// </summary>
public sealed class CobraEngine
{
    /// <summary>
    /// Command-line options for the whole run, read by both the setup and the per-iteration code.
    /// </summary>
    private readonly AppOptions _o;
    /// <summary>
    /// Set by OnArcade from inside input callbacks and cleared by the main loop, which turns it
    /// into one pause toggle.
    /// </summary>
    private bool _pauseToggle;

    public CobraEngine(AppOptions options) { _o = options; }

    private void Log(string message)
    {
        // Seconds since this engine was constructed: the _startTicks field initializer runs at
        // construction, so log times start near zero.
        double s = (double)(Stopwatch.GetTimestamp() - _startTicks) / Stopwatch.Frequency;
        Console.WriteLine($"[{s,7:0.000}] {message}");
    }

    /// <summary>
    /// Windows multimedia timer calls, used to raise the system timer resolution for the duration
    /// of the run.
    /// </summary>
    [DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint ms);
    [DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint ms);
    private readonly long _startTicks = Stopwatch.GetTimestamp();

    public int Run()
    {
        // A 1 ms timer period lets the Thread.Sleep(1) at the end of each loop iteration last
        // about one millisecond; where winmm.dll is missing, the DllNotFoundException is ignored
        // and the default resolution stays.
        try { timeBeginPeriod(1); } catch (DllNotFoundException) { }
        // A ROM set that fails to load prints its full report and exits with 3; exceptions
        // ExitCodes accepts as expected print one line and map to their own code; any other
        // exception propagates, while the finally still restores the timer period.
        try { return RunCore(); }
        catch (RomLoadException e) { Console.Error.WriteLine(e.Result.FormatReport()); return 3; }
        catch (Exception e) when (ExitCodes.IsExpected(e)) { Console.Error.WriteLine("Error: " + e.Message); return ExitCodes.Classify(e); }
        finally { try { timeEndPeriod(1); } catch (DllNotFoundException) { } }
    }

    // ACE_COBRA_COLOURS / ACE_COBRA_PLANES / ACE_COBRA_SPRITE_PALETTE / ACE_COBRA_LAYERC_GATE override the decoder
    // settings at run time.
    public static CobraOptions BuildBoardOptions(AppOptions o)
    {
        // Starts from the board's defaults; each option overwrites a setting only when it was
        // given.
        var b = new CobraOptions();
        // One --cpu-mhz value sets both 6502 clocks, for example 1.5 gives 1,500,000 Hz for each.
        if (o.CpuMHz != null) { b.MainClockHz = b.SoundClockHz = (long)Math.Round(o.CpuMHz.Value * 1e6); }
        if (o.AyClockHz != null) { b.AyClockHz = o.AyClockHz.Value; }
        if (o.SoundNmiHz != null) { b.SoundNmiHz = o.SoundNmiHz.Value; }
        if (o.Baud != null) { b.BaudRate = o.Baud.Value; }
        // DIP bytes are applied only where the settings plan marks them changed, so unchanged
        // switches keep the board's defaults.
        var dips = GameSettings.Plan(o, "cobra");
        if (dips != null)
        {
            if (dips.Changed(0)) { b.DipRaw1002 = dips.Effective[0]; }
            // Only the low four bits of the second byte are kept, which matches the single hex
            // digit the board log prints for 1001.
            if (dips.Changed(1)) { b.DipRaw1001 = (byte)(dips.Effective[1] & 0x0f); }
        }
        if (o.SearchLatencyMs != null) { b.Timing.SearchLatencySeconds = o.SearchLatencyMs.Value / 1000.0; }
        if (o.MinSeekMs != null) { b.Timing.MinSeekSeconds = o.MinSeekMs.Value / 1000.0; }
        if (o.SeekFramesPerMs != null) { b.Timing.SeekFramesPerMs = o.SeekFramesPerMs.Value; }
        // an explicit search time replaces the distance model
        if (o.SearchMs != null) { b.Timing.FixedSeconds = o.SearchMs.Value / 1000.0; }
        // "off" turns the forced layer-C set off with -1.
        if (o.LayerC == "off")
        {
            b.LayerCSet = -1;
        }
        else if (o.LayerC != null)
        {
            // forced layer-C set, bank and palette, one digit each
            b.LayerCSet = o.LayerC[0] - '0';
            b.LayerCBank = o.LayerC[2] - '0';
            b.LayerCPalette = o.LayerC[4] - '0';
        }
        if (o.SpriteLayout == "spec") { b.TransposedFrame = false; }
        if (o.PaletteRule == "attr") { b.PaletteRule = PaletteRule.Attribute; }
        else if (o.PaletteRule == "zero") { b.PaletteRule = PaletteRule.Zero; }
        // The environment switches are read after all command-line settings, so they override
        // them; unrecognised values match no case and change nothing.
        switch (Environment.GetEnvironmentVariable("ACE_COBRA_COLOURS")?.ToLowerInvariant())
        {
            case "formula": b.ColourModel = CobraColourModel.Formula; break;
            // This preset changes several decoder settings together, including the palette rule
            // and layer-C palette that the command line may already have set.
            case "first-guess":
                b.SpriteColourOrder = CobraColourOrder.BlueGreenRed; b.SpritePalette = 0; b.LayerCPalette = 5;
                b.ColourModel = CobraColourModel.Formula; b.ColourOrder = CobraColourOrder.BlueGreenRed;
                b.PlaneOrder = CobraPlaneOrder.Natural; b.PaletteRule = PaletteRule.Zero;
                b.LayerCGate = CobraLayerCGate.Always;
                break;
            case "alt": b.ColourOrder = CobraColourOrder.RedGreenBlue; break;
            case "bgr": b.ColourOrder = CobraColourOrder.BlueGreenRed; break;
            case "gbr": b.ColourOrder = CobraColourOrder.GreenBlueRed; break;
            case "grb": b.ColourOrder = CobraColourOrder.GreenRedBlue; break;
            case "brg": b.ColourOrder = CobraColourOrder.BlueRedGreen; break;
            case "rgb": b.ColourOrder = CobraColourOrder.RedGreenBlue; break;
            case "rbg": b.ColourOrder = CobraColourOrder.RedBlueGreen; break;
        }

        switch (Environment.GetEnvironmentVariable("ACE_COBRA_PLANES")?.ToLowerInvariant())
        {
            case "natural": b.PlaneOrder = CobraPlaneOrder.Natural; break;
            case "swapped": b.PlaneOrder = CobraPlaneOrder.Swapped01; break;
        }

        // Applied after the colour preset, so a valid value from 0 to 7 replaces the sprite
        // palette "first-guess" sets; anything else, or a value that does not parse, is ignored.
        if (int.TryParse(Environment.GetEnvironmentVariable("ACE_COBRA_SPRITE_PALETTE"), out int sp) && sp >= 0 && sp <= 7) { b.SpritePalette = sp; }
        // Also read after the preset, so it can replace the layer-C gate "first-guess" sets.
        switch (Environment.GetEnvironmentVariable("ACE_COBRA_LAYERC_GATE")?.ToLowerInvariant())
        {
            case "always": b.LayerCGate = CobraLayerCGate.Always; break;
            case "cockpit": b.LayerCGate = CobraLayerCGate.CockpitAttribute; break;
        }
        if (o.SpriteOffset != null)
        {
            // Expects "dx,dy" in invariant-culture integers, for example "-2,3" shifts sprites 2
            // pixels left and 3 down.
            string[] p = o.SpriteOffset.Split(',');
            b.SpriteDx = int.Parse(p[0], CultureInfo.InvariantCulture);
            b.SpriteDy = int.Parse(p[1], CultureInfo.InvariantCulture);
        }
        return b;
    }

    private int RunCore()
    {
        Log($"startup: the engine starts {StartupClock.ProcessAgeMs():0} ms after the process start");
        string framePath = Path.GetFullPath(_o.FrameFilePath);
        // Missing input files exit with 3, and an unparsable --inject schedule exits with 2,
        // before any window or device is opened.
        if (!File.Exists(framePath)) { Console.Error.WriteLine("Frame file not found: " + framePath); return 3; }
        string? sdlDir = _o.SdlDirectory != null ? Path.GetFullPath(_o.SdlDirectory) : null;

        InjectSchedule injectSchedule;
        try { injectSchedule = InjectSchedule.Parse(_o.Inject); }
        catch (System.FormatException bad) { Console.Error.WriteLine("--inject: " + bad.Message); return 2; }

        var roms = CobraGame.LoadRoms(Path.GetFullPath(_o.RomsPath));
        Log($"ROM set 'cobra' (Cobra Command) loaded (all " +
            $"{CobraGame.Definition.Regions.Sum(r => r.Files.Count)} files, checksums match)");
        var frameFile = FrameFile.Load(framePath);
        var location = DiscLocation.Locate(framePath, frameFile, null);
        if (!File.Exists(location.VideoPath)) { Console.Error.WriteLine("Video file not found: " + location.VideoPath); return 3; }
        Log($"disc video: {Path.GetFileName(location.VideoPath)} (frame file says first disc frame {location.StartFrame})" +
            (location.IndexPath == null ? " (no index file: scanning the video)" : "") +
            (location.AudioPath == null ? "; no audio file" : $"; audio {Path.GetFileName(location.AudioPath)}"));
        // Index caches go under the write directory when one is given, otherwise under the user's
        // local application data.
        string indexCache = _o.WriteDirectory != null
            ? Path.Combine(Path.GetFullPath(_o.WriteDirectory), "index-cache")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ace", "index-cache");
        IFrameSource source = DiscOpener.Open(location.VideoPath, location.IndexPath, indexCache, Log);
        if (_o.Fps != null)
        {
            var wanted = DiscOpener.ParseRate(_o.Fps);
            Log($"frame rate overridden: {source.Info.FrameRate} -> {wanted}");
            // The override source wraps the opened one, so everything downstream, including the
            // frame map and the player, sees the replaced rate.
            source = new RateOverrideSource(source, wanted);
        }
        var info = source.Info;

        var options = BuildBoardOptions(_o);
        FrameMap frameMap = FrameMap.ForCobra(info, _o.FrameOffset, _o.FrameScale, _o.FrameBias, out string? frameWarning);
        // A worked case of the logged mapping: offset 100, scale 1 and bias 0 turn disc frame 150
        // into picture 50.
        Log("frame mapping: picture = round((disc - " + frameMap.Offset + ") x " +
            frameMap.Scale.ToString(CultureInfo.InvariantCulture) + " + " +
            frameMap.Bias.ToString(CultureInfo.InvariantCulture) + ") [" + frameMap.Profile + "]");
        if (frameWarning != null) { Log("WARNING: " + frameWarning); }
        double fps = (double)info.FrameRate.Num / info.FrameRate.Den;
        double aspect = (double)info.DisplayAspectRatio.Num / info.DisplayAspectRatio.Den;
        Log($"video {info.Width}x{info.Height} {fps:0.###} fps, {info.FrameCount} frames, aspect {aspect:0.###}");

        // the overlay is the board's 256 x 240 picture at an integer scale (3x by default); the window takes the
        // disc's display aspect
        int scale = _o.OverlayWidth > 0 ? Math.Max(1, _o.OverlayWidth / 256) : 3;
        int overlayWidth = 256 * scale, overlayHeight = 240 * scale;
        int windowHeight, windowWidth;
        if (_o.WindowWidth > 0) { windowWidth = _o.WindowWidth; windowHeight = _o.WindowHeight; }
        else
        {
            // The default window is 720 pixels high times the window scale, at least 120, with the
            // width from the disc aspect; at 4:3 that is 960 x 720.
            int defaultHeight = Math.Max(120, (int)Math.Round(720 * (_o.WindowScaleGiven ? _o.WindowScale : 1.0)));
            windowHeight = defaultHeight;
            windowWidth = (int)Math.Round(defaultHeight * aspect);
        }
        var player = new DiscVideoPlayer(source, null, 8, true);
        var display = PlatformFactory.CreateDisplay(new DisplayOptions
        {
            Title = "ACE - Cobra Command",
            WindowWidth = windowWidth,
            WindowHeight = windowHeight,
            Fullscreen = _o.Fullscreen,
            ShowCursor = _o.ShowCursor,
            VSync = _o.VSync,
            DisplayAspect = aspect,
            OverlayWidth = overlayWidth,
            OverlayHeight = overlayHeight,
            NativeLibraryDirectory = sdlDir,
        });
        // The display is disposed by the outer finally and the disc service by the inner one, so
        // the disc service goes first on every exit path from here.
        try
        {
        Log("SDL3: " + PlatformLibrary.LoadedFrom);
        IAudioOut? audioOut = null;
        // A failure to open the audio device is only logged; the run continues silent with
        // audioOut left null.
        if (!_o.NoAudio)
        {
            try
            {
                audioOut = PlatformFactory.CreateAudio(new RennoRex.Platform.AudioOptions
                    { SampleRate = 48000, Channels = 2, NativeLibraryDirectory = sdlDir, StartPaused = false });
                audioOut.Volume = (float)_o.Volume;
                // ACE_DEBUG_WAV=<path>: also write everything sent to the audio device into a WAV file
                string? tap = Environment.GetEnvironmentVariable("ACE_DEBUG_WAV");
                if (!string.IsNullOrEmpty(tap)) { audioOut = new WavTapAudioOut(audioOut, tap); }
            }
            catch (PlatformException e) { Log("WARNING: no audio device (" + e.Message + "); running silent"); }
        }

        DiscAudio? music = null;
        // Disc audio is opened only when both an audio file and an audio device exist; read or
        // format errors leave music null and the video plays on.
        if (location.AudioPath != null && audioOut != null)
        {
            try { music = DiscAudio.Open(location.AudioPath, 48000); }
            catch (Exception e) when (e is InvalidDataException or NotSupportedException or IOException or UnauthorizedAccessException)
            {
                // the video plays without the disc audio
                Log("WARNING: disc audio not available: " + e.Message);
            }
        }
        const string SettingsGameName = "cobra";
        var mixer = new SoundMixer(48000, 16);
        var disc = new DiscService(player, music, 0, location.BasePath, 48000, _o.AudioOffsetMs / 1000.0, Log);
        try
        {
        // Unless --disc-stereo is given, the disc's stereo audio is folded to mono with the
        // configured gain.
        disc.Feeder.FoldToMono = !_o.DiscStereo;
        disc.Feeder.FoldGainDb = _o.FoldGainDb;
        var transport = new DiscServiceTransport(disc, frameMap);
        int overlayVersion = -1;
        long renders = 0, slowLoopIterations = 0, schedulerGaps = 0, lastSeenTick = 0;

        var board = new CobraBoard(roms, transport, options);
        board.AyVolume = (float)_o.AyVolume;
        var scoreKeeper = HighScoreKeeper.Start(_o, SettingsGameName, board.Scores, Log);
        if (_o.SpriteSwapped) { board.Video.SpriteBlocksSwapped = true; }
        Log($"board: two 6502 at {options.MainClockHz / 1e6:0.###} / {options.SoundClockHz / 1e6:0.###} MHz, field every {(double)options.FieldPeriodNum / options.FieldPeriodDen * 1000.0:0.###} ms, " +
            $"DIP 1002 {board.Dip1002:X2}, 1001 {board.Dip1001:X1}, serial {options.BaudRate} baud, 2 x AY at {options.AyClockHz / 1e6:0.###} MHz, sound NMI {options.SoundNmiHz:0.#} Hz, palette rule {options.PaletteRule}");

        RennoRex.Laserdisc.Ldp1000Timing timing = options.Timing;
        // A worked case of the distance model: a 100 ms minimum, 50 ms latency and 2 frames per ms
        // make a 1000-frame search take max(100, 50 + 500) = 550 ms.
        string timingDesc = timing.FixedSeconds is double f
            ? string.Create(CultureInfo.InvariantCulture, $"every search takes {f * 1000.0:0} ms")
            : string.Create(CultureInfo.InvariantCulture, $"search = max({timing.MinSeekSeconds * 1000.0:0} ms, {timing.SearchLatencySeconds * 1000.0:0} ms + distance / {timing.SeekFramesPerMs:0.##} frames per ms)");
        Log("player: " + timingDesc);

        // Scratch buffer for the board's mono sound, grown to the largest request and then reused
        // across audio callbacks.
        short[] boardMono = new short[4096];

        // the board's own sound, rendered at the output rate, is added to both channels of the disc audio
        mixer.ExtraSource = stereo =>
        {
            // The span holds interleaved left and right samples, so its frame count is half its
            // length.
            int frames = stereo.Length / 2;
            if (frames == 0) { return; }
            if (boardMono.Length < frames) { boardMono = new short[frames]; }
            Span<short> mono = boardMono.AsSpan(0, frames);
            board.RenderAudio(mono, 48000);
            for (int i = 0; i < frames; i++)
            {
                // The sum is taken in int and clamped, so 30000 plus 5000 becomes 32767 rather
                // than wrapping to a negative sample.
                int l = stereo[2 * i] + mono[i], rr = stereo[2 * i + 1] + mono[i];
                stereo[2 * i] = (short)Math.Clamp(l, short.MinValue, short.MaxValue);
                stereo[2 * i + 1] = (short)Math.Clamp(rr, short.MinValue, short.MaxValue);
            }
        };
        AudioPump? audioPump = null;
        if (audioOut != null)
        {
            // The pump feeds the device from the disc feeder through the mixer, which adds the
            // board sound via ExtraSource.
            audioPump = new AudioPump(audioOut, disc.Feeder, mixer, 0.08);
            audioPump.Start();
        }
        board.Player.SearchStarted += b => Log($"player: search {b} started");
        board.Player.SearchFinished += r => Log($"player: search {r.Frame} {(r.Success ? "done" : "FAILED")}, {(board.Player.SearchEndPs - board.Player.SearchStartPs) / 1e9:0} ms modelled");
        board.Player.ClipFinished += f => Log($"player: clip finished at stop frame {f}");
        // PLAY and STOP commands are always logged; other commands only with --verbose, and frame
        // requests never.
        board.Player.CommandReceived += c =>
        {
            if (c.StartsWith("play", StringComparison.Ordinal) || c.StartsWith("stop", StringComparison.Ordinal)) { Log("player: " + c); }
            else if (_o.Verbose && c != "frame request") { Log("player: command " + c); }
        };
        board.SoundCommandSent += (t, cmd) => { if (_o.Verbose) { Log($"sound command {cmd}"); } };

        BindingTable ResolvedTable = _o.ResolvedBindings ?? BindingTable.Default("cobra", 80);
        // Arcade presses and releases from the binding table are routed to OnArcade with the board
        // and a down flag.
        var input = new InputMapper(
            code => OnArcade(board, code, true), code => OnArcade(board, code, false), ResolvedTable, Log);
        var front = new InputFront(ResolvedTable, input, Log, null);
        var menu = new MenuLayer(front.Menu, _o.TtfDirectory, _o.SdlDirectory, _o.UiFont);

        front.Menu.Configure(audioOut != null, true, true);
        var dips = DipMenuSession.Attach("cobra", _o, front.Menu,
            bytes => board.SetDip((byte)(board.ServiceMode ? bytes[0] & 0x7f : bytes[0]), bytes[1]), Log);
        SessionSettings.Begin(front.Menu, _o.Volume, display.Fullscreen, v => { if (audioOut != null) { audioOut.Volume = (float)v; } });
        foreach ((uint id, string name) in display.Input.Gamepads) { Log("gamepad: " + name); }

        // the picture while the video is blanked: black luma with neutral chroma at the disc's size
        byte[] blackY = new byte[info.Width * info.Height];
        // 0x10 and 0x80 are the video-range black level for luma and the zero level for chroma in
        // I420.
        Array.Fill<byte>(blackY, 0x10);
        // Chroma planes are half size rounded up, so an odd 721-pixel width gives 361 chroma
        // columns.
        int naturalChromaW = (info.Width + 1) / 2, naturalChromaH = (info.Height + 1) / 2;
        byte[] neutralChroma = new byte[naturalChromaW * naturalChromaH];
        Array.Fill(neutralChroma, (byte)0x80);

        var clock = MonotonicClock.Instance;
        long runStart = clock.Ticks;
        long lastStep = runStart;
        long lastDraw = 0;
        var pause = new PauseGate();
        bool paused = false, menuShown = false;
        int shown = -1;
        bool squelchShown = false;
        bool dirty = true;
        bool quit = false;
        // Without a screenshot directory the next shot time is never reached.
        double nextShot = _o.ScreenshotDirectory != null ? _o.ScreenshotEverySeconds : double.MaxValue;
        byte[]? shotBuffer = null;
        if (_o.ScreenshotDirectory != null) { Directory.CreateDirectory(_o.ScreenshotDirectory); }
        // Status lines come every 10 s only with --verbose.
        double status = _o.Verbose ? 10.0 : double.MaxValue; int shotIndex = 0;

        // the board time of the first search or PLAY, for the fast start-up
        long firstDiscPs = -1;
        // These handlers fire after the logging ones added earlier, and only the first search or
        // PLAY records its board time.
        board.Player.SearchStarted += part => { if (firstDiscPs < 0) { firstDiscPs = board.NowPs; } };
        board.Player.CommandReceived += c => { if (firstDiscPs < 0 && c.StartsWith("play", StringComparison.Ordinal)) { firstDiscPs = board.NowPs; } };
        // Fast boot steps the board through RunUntil at the boot speed, 24 times real time by
        // default, until a search or PLAY has happened; the callback names which one ended it.
        var boot = new FastBoot(() => board.NowPs, board.RunUntil, () =>
            board.Player.SearchCount > 0 ? "first search" : board.Player.PlayCount > 0 ? "first PLAY" : null,
            _o.BootSpeed ?? 24.0, 20.0, () => firstDiscPs);

        void EndBoot()
        {
            // Undoes the muting set up for fast boot, and clearing overlayVersion forces a redraw,
            // since overlay rendering is skipped while booting.
            board.AyVolume = (float)_o.AyVolume;
            disc.Feeder.SetChannel(1, true);
            disc.Feeder.SetChannel(2, true);
            overlayVersion = -1;
            Log($"start-up over ({boot.EndReason}): {board.NowPs / 1e12:0.0} s of program time ran in {boot.FastWallSeconds:0.0} s");
        }

        bool HandleEvent(in PlatformEvent e)
        {
            // Key events mark the picture dirty so menu changes are presented straight away.
            if (e.Kind is PlatformEventKind.KeyDown or PlatformEventKind.KeyUp) { dirty = true; }
            // Events from the platform and from --inject both go through here, so injected keys
            // reach the menu and arcade controls exactly as real ones do.
            switch (front.Process(e))
            {
                case FrontAction.Quit: return true;
                case FrontAction.Restart: dips?.Commit(); board.Reset(); dirty = true; break; // the menu's RESTART
                case FrontAction.ToggleFullscreen: display.Fullscreen = !display.Fullscreen; SessionSettings.FullscreenIs(front.Menu, display.Fullscreen); dirty = true; break;
            }
            return false;
        }

        // While booting fast, the board's sound and both disc audio channels stay off until
        // EndBoot restores them.
        if (boot.Fast)
        {
            board.AyVolume = 0f;
            disc.Feeder.SetChannel(1, false);
            disc.Feeder.SetChannel(2, false);
            Log($"start-up of the program runs {_o.BootSpeed ?? 24.0:0.##} times faster than real time (black and silent) until its first search; --no-fast-boot for real time");
        }
        long allocatedAtStart = GC.GetTotalAllocatedBytes(false);
        bool loggedFirstPicture = false;
        PlatformEvent platformEvent = default;
        VideoFrame? frame = null;
        Log($"running ({StartupClock.ProcessAgeMs():0} ms after the process start)");
        while (!quit)
        {
            scoreKeeper?.Tick();
            long loopStart = clock.Ticks;
            // The gap is measured from the end of the previous iteration, which should be only the
            // 1 ms sleep; more than a fifteenth of a second, about 67 ms, counts as a scheduler
            // stall.
            if (lastSeenTick != 0)
            {
                long gap = loopStart - lastSeenTick;
                // more than a fifteenth of a second since the end of the previous iteration
                if (gap > clock.TicksPerSecond / 15)
                {
                    schedulerGaps++;
                    Log($"loop was not scheduled for {clock.SecondsBetween(lastSeenTick, loopStart) * 1000.0:0} ms");
                }
            }
            double elapsed = clock.SecondsBetween(runStart, loopStart);
            // The limit counts wall time, paused time included.
            if (_o.MaxSeconds > 0 && elapsed >= _o.MaxSeconds) { Log("--max-seconds reached"); break; }
            while (display.TryPollEvent(out platformEvent))
            {
                if (HandleEvent(platformEvent)) { quit = true; }
            }
            // --inject: the scheduled input events whose time has come, handled like real ones
            while (injectSchedule.TryTake(elapsed, out InjectEvent injected))
            {
                PlatformEvent pe = injected.ToPlatformEvent();
                Log("inject: " + (injected.PadButton >= 0 ? "pad button " + injected.PadButton : "key " + injected.Scancode) + " " + (injected.Down ? "down" : "up"));
                if (HandleEvent(pe)) { quit = true; }
            }
            front.Update();
            // The quit check comes after front.Update, so the input front still sees this
            // iteration's events.
            if (quit) { break; }
            // A pause request from OnArcade is applied here on the loop, not inside the input
            // callback.
            if (_pauseToggle) { _pauseToggle = false; pause.ToggleUser(); }
            // Pause.Update combines the open menu with the user toggle and returns true only when
            // the paused state changes.
            if (pause.Update(front.MenuOpen, loopStart))
            {
                paused = pause.Paused;
                disc.SetHostPaused(paused);
                Log(front.MenuOpen ? "paused (menu)" : paused ? "paused" : "resumed");
            }
            if (menuShown != front.MenuOpen)
            {
                menuShown = front.MenuOpen;
                // The board's sound is muted while the menu is open or the start-up is still fast.
                board.AyVolume = menuShown || boot.Fast ? 0f : (float)_o.AyVolume;
            }

            long beforeMachine = clock.Ticks;
            double stepSeconds = clock.SecondsBetween(lastStep, loopStart);
            // lastStep advances even while paused, so the first step after resuming does not
            // include the paused span.
            lastStep = loopStart;
            if (!paused)
            {
                // the machine runs up to the wall time since the start, less the time spent paused
                long hostPs = (long)(clock.SecondsBetween(runStart, loopStart) * 1e12) - (long)(pause.PausedTicks * 1e12 / clock.TicksPerSecond);
                // Step returns true once the accelerated start-up ends, and EndBoot then restores
                // sound and overlay.
                if (boot.Step(stepSeconds, hostPs)) { EndBoot(); }
            }

            disc.Update();
            // Frames queued by the disc service are dropped here; the picture is read from the
            // player below.
            while (disc.TryTakeFrame(out _)) { }
            // The picture is blanked during fast boot, and while the player squelches video unless
            // --no-squelch is given.
            bool shouldBlank = boot.Fast || (!_o.NoSquelch && board.Player.VideoSquelched);
            if (shouldBlank != squelchShown)
            {
                squelchShown = shouldBlank;
                if (shouldBlank)
                {
                    // The black picture is submitted once, when blanking begins.
                    display.SubmitI420(info.Width, info.Height, blackY, info.Width, neutralChroma, naturalChromaW, neutralChroma, naturalChromaW);
                    dirty = true;
                }
                else { shown = -1; }
            }
            long afterMachine = clock.Ticks;

            if (!squelchShown && player.TryGetCurrentFrame(out frame))
            {
                // A frame is submitted only when its number differs from the last one shown, but
                // it is disposed every time it was taken.
                if (frame.Number != shown)
                {
                    display.SubmitI420(frame.Width, frame.Height, frame.Y, frame.YStride, frame.U, frame.UStride, frame.V, frame.VStride);
                    shown = frame.Number;
                    if (!loggedFirstPicture)
                    {
                        loggedFirstPicture = true;
                        Log($"startup: first disc picture {StartupClock.ProcessAgeMs():0} ms after the process start (disc picture {frame.Number})");
                    }
                    dirty = true;
                }
                frame.Dispose();
            }

            // the overlay is rendered again whenever the board's video version changes
            if (!boot.Fast && board.Video.Version != overlayVersion)
            {
                overlayVersion = board.Video.Version;
                RenderOverlay(board, display.Overlay, scale);
                renders++;
                dirty = true;
            }

            long beforeShot = clock.Ticks;
            if (elapsed >= nextShot)
            {
                nextShot += _o.ScreenshotEverySeconds;
                SaveScreenshot(player, display, info, aspect, squelchShown, ref shotBuffer, elapsed, ++shotIndex, board);
                if (front.MenuOpen) { menu.SaveShot(_o.ScreenshotDirectory, shotIndex, elapsed); }
            }
            long beforeMenu = clock.Ticks;
            if (menu.Sync(display)) { dirty = true; }

            // Presents on any change, and at least every quarter second otherwise.
            if (dirty || loopStart - lastDraw > clock.TicksPerSecond / 4)
            {
                display.Present();
                lastDraw = loopStart; dirty = false;
            }

            if (_o.Verbose && elapsed >= status)
            {
                status += 10.0;
                Log($"status: disc frame {board.Player.FrameNumber}, fields {board.Fields}, late {player.LateFrames}, skipped {player.SkippedFrames}, overlay renders {renders}" +
                    (audioPump == null ? "" : $", audio underruns {audioPump.Underruns}, resyncs {disc.Feeder.Resyncs}"));
            }
            long endIteration = clock.Ticks;
            // Over a fifteenth of a second per iteration, the log splits the time into phases;
            // "present" also covers the menu sync and the status line.
            if (endIteration - loopStart > clock.TicksPerSecond / 15)
            {
                slowLoopIterations++;
                Log($"long loop iteration {clock.SecondsBetween(loopStart, endIteration) * 1000:0} ms: " +
                    $"events {clock.SecondsBetween(loopStart, beforeMachine) * 1000:0}, " +
                    $"machine {clock.SecondsBetween(beforeMachine, afterMachine) * 1000:0}, " +
                    $"picture {clock.SecondsBetween(afterMachine, beforeShot) * 1000:0}, " +
                    $"screenshot {clock.SecondsBetween(beforeShot, beforeMenu) * 1000:0}, " +
                    $"present {clock.SecondsBetween(beforeMenu, endIteration) * 1000:0}");
            }
            lastSeenTick = clock.Ticks;

            // Yields the thread between iterations; with the 1 ms timer period set in Run this
            // keeps the loop close to 1 kHz.
            Thread.Sleep(1);
        }
        double total = clock.SecondsBetween(runStart, clock.Ticks);
        scoreKeeper?.Flush();
        Log("shutting down");
        // Managed allocation in MB per second of wall time since the loop started.
        double allocationRate = total > 0 ? (GC.GetTotalAllocatedBytes(false) - (double)allocatedAtStart) / (1024.0 * 1024.0) / total : 0;
        using var ownProcess = Process.GetCurrentProcess();
        // Process CPU time over wall time, so 30 s of CPU in a 60 s run reads 50 % of one core.
        double cpuPercent = total > 0 ? ownProcess.TotalProcessorTime.TotalSeconds / total * 100.0 : 0;

        if (player.DecoderError != null) { Log("video decoder error: " + player.DecoderError.Message); }
        if (audioPump?.Error != null) { Log("audio thread error: " + audioPump.Error.Message); }
        var inv = CultureInfo.InvariantCulture;
        var transportStats = board.Player;
        Log("---- run summary ----");
        Log(string.Create(inv, $"ran {total:0.0} s; machine time {board.NowPs / 1e12:0.0} s, {board.Main.Cycles} main + {board.Sound.Cycles} sound 6502 cycles, {board.Fields} fields, " +
            $"catch-up limit hit {boot.LagResets}x"));
        Log(string.Create(inv, $"player: {transportStats.SearchCount} searches ({transportStats.FailedSearchCount} failed), {transportStats.PlayCount} play, " +
            $"{transportStats.ClipsFinished} clips finished, {transportStats.FrameRequests} frame requests, {transportStats.SetupBytes} set-up bytes, " +
            $"{transportStats.ErrorReplies} error replies; " +
            $"serial: {board.Acia.BytesTransmitted} sent, {board.Acia.BytesReceived} received, {board.Acia.Overruns} overruns; unmapped board accesses " +
            $"{board.UnmappedAccesses} (sound CPU {board.SoundUnmappedAccesses}); " +
            $"jammed {board.Cpu.Jammed}/{board.SoundCpu.Jammed}"));
        Log(string.Create(inv, $"sound: {board.SoundCommands} commands, {board.AyWrites} chip register writes; picture: late {player.LateFrames}, skipped {player.SkippedFrames}; overlay renders {renders}"));
        if (audioPump != null)
        {
            Log(string.Create(inv, $"audio: underruns {audioPump.Underruns}, chunks {audioPump.Chunks}, smallest queue {audioPump.MinQueuedSeconds * 1000.0:0} ms, " +
                $"re-syncs {disc.Feeder.Resyncs}, largest drift {disc.Feeder.MaxDriftSeconds * 1000.0:0} ms, peak {audioPump.Peak * 100.0 / 32768.0:0} %"));
        }
        Log(string.Create(inv, $"cpu: {cpuPercent:0.0} % of one core; managed allocation {allocationRate:0.00} MB/s; long loop iterations {slowLoopIterations}, " +
            $"scheduler stalls {schedulerGaps}"));

        // The pump is disposed before the audio device it writes to.
        audioPump?.Dispose();
        audioOut?.Dispose();
        return 0;
        }
        finally { disc?.Dispose(); }
        }
        finally { display?.Dispose(); }
    }

    // the board's video drawn into the overlay; redrawn only when the board's version counter changed
    private static void RenderOverlay(CobraBoard board, RennoRex.Platform.IOverlayCanvas canvas, int scale)
    {
        // The board draws its picture into the overlay's pixels at the integer scale, and marking
        // the canvas dirty makes the display take the new pixels.
        board.Video.RenderRgba(canvas.Pixels, scale);
        canvas.MarkDirty();
    }

    /// <summary>
    /// The arcade controls: the joystick, the buttons, start and coin, the test-mode switch and pause.
    /// </summary>
    private void OnArcade(CobraBoard board, int code, bool down)
    {
        switch (code)
        {
            // Fire0, Fire1 and Combined map to Fire1, Missile and Fire2 on the board.
            case InputMapper.Left: board.SetInput(CobraInput.Left, down); break;
            case InputMapper.Right: board.SetInput(CobraInput.Right, down); break;
            case InputMapper.Up: board.SetInput(CobraInput.Up, down); break;
            case InputMapper.Down: board.SetInput(CobraInput.Down, down); break;
            case InputMapper.Fire0: board.SetInput(CobraInput.Fire1, down); break;
            case InputMapper.Fire1: board.SetInput(CobraInput.Missile, down); break;
            case InputMapper.Combined: board.SetInput(CobraInput.Fire2, down); break;
            case InputMapper.Coin1: board.SetInput(CobraInput.Coin1, down); break;
            case InputMapper.Coin2: board.SetInput(CobraInput.Coin2, down); break;
            case InputMapper.Start1: board.SetInput(CobraInput.Start1, down); break;
            case InputMapper.Start2: board.SetInput(CobraInput.Start2, down); break;
            // the test-mode switch: toggled on key-down only, then the board is restarted so the diagnostics see it
            case InputMapper.Service when down:
                bool on = board.ToggleServiceMode();
                board.Reset();
                Log("test mode " + (on ? "ON (port 0x1002 bit 7 low)" : "OFF") + ": the board was restarted");
                break;
            // Only the press sets the flag; the main loop turns it into one pause toggle.
            case InputMapper.Pause: if (down) { _pauseToggle = true; } break;
        }
    }

    // the current disc frame (or none while blanked) with the overlay composed on it, saved as a PNG
    private void SaveScreenshot(DiscVideoPlayer player, IDisplay display, VideoInfo info, double aspect,
        bool squelchShown, ref byte[]? buffer, double elapsed, int index, CobraBoard board)
    {
        var canvas = display.Overlay;
        // The image uses the disc height and display aspect, so a 480-line disc at 4:3 gives 640 x
        // 480, which needs a 921,600-byte RGB buffer.
        int height = info.Height, width = (int)Math.Round(height * aspect);
        // The buffer is created on the first shot and reused through the ref parameter, since the
        // size stays the same for the run.
        buffer ??= new byte[width * height * 3];
        VideoFrame? shown = null;
        try
        {
            // While blanked no frame is taken, and the overlay is composed over empty video
            // instead.
            if (!squelchShown) { player.TryGetCurrentFrame(out shown); }
            if (shown != null)
            {
                Compositor.Compose(shown.Y, shown.U, shown.V, shown.Width, shown.Height,
                    canvas.Pixels, canvas.Width, canvas.Height, width, height, buffer);
            }
            else
            {
                Compositor.Compose(ReadOnlySpan<byte>.Empty, ReadOnlySpan<byte>.Empty, ReadOnlySpan<byte>.Empty,
                    0, 0, canvas.Pixels, canvas.Width, canvas.Height, width, height, buffer);
            }
            // Names hold the shot index and elapsed seconds, for example shot_007_123.4s.png.
            string path = Path.Combine(_o.ScreenshotDirectory!, string.Create(CultureInfo.InvariantCulture, $"shot_{index:000}_{elapsed:000.0}s.png"));
            File.WriteAllBytes(path, PngEncoder.Encode(width, height, buffer, 3));
            // The log records the player state and the two RAM bytes at 0x68 and 0x69 that are
            // labelled reticle.
            Log($"screenshot {Path.GetFileName(path)} (disc frame {board.Player.FrameNumber}, player {board.Player.State}, shown video frame {shown?.Number.ToString() ?? "none"}, " +
                $"reticle {board.Ram[0x68]},{board.Ram[0x69]}, {(squelchShown ? "search blanking" : "video")})");
        }
        finally { shown?.Dispose(); }
    }
}
