/*
 * Runs one emulated laserdisc arcade board from start to exit: Run sets a 1 ms system timer where
 * winmm.dll exists, calls RunCore, and turns the expected failures into exit codes. RunCore checks
 * the frame file, loads the ROMs, finds and opens the disc video and audio, and builds the board
 * from BuildBoardOptions. It then wires up the display, the audio pump, the beep mixing, the input
 * mapping and the menu before it enters a polling loop. Each pass handles real and injected
 * events, steps the machine through FastBoot, submits the disc picture and the chip overlay only
 * when they change, takes screenshots, presents, and sleeps 1 ms. The loop and its local functions
 * share captured locals such as dirty, the mute flags and the overlay version, and the pause key
 * reaches the loop from OnArcade through _pauseToggle.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using RennoRex.App.Audio;
using RennoRex.App.Cli;
using RennoRex.App.Disc;
using RennoRex.App.Graphics;
using RennoRex.App.Input;
using RennoRex.Boards.Cliff;
using RennoRex.Laserdisc;
using RennoRex.Machine.Roms;
using RennoRex.Platform;
using RennoRex.Sound;
using RennoRex.Video;
using RennoRex.Vdp;

namespace RennoRex.App.Rom;

/// <summary>
/// The live engine for Cliff Hanger.  It owns the board (the Z80 and the laserdisc player), the disc
/// video source, the overlay canvas for the chip, and the SDL window and audio.
///
/// <para>There is no sound board: the sound is the disc audio plus the board's two beep lines
/// (<see cref="BeepTones"/>).</para>
/// </summary>
public sealed class CliffEngine
{
        // One TMS9918A picture: 256 by 192 pixels.
        private const int Tms9918Width = 256;
        /// <summary>
        /// The overlay canvas is these sizes times the integer scale chosen in RunCore, so chip
        /// pixels map to whole canvas pixels.
        /// </summary>
        private const int Tms9918Height = 192;

        // The pause key only sets this; the main loop toggles the pause.
        private bool _pauseToggle;

        // The Windows multimedia timer-resolution calls.
        [DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint ms);
        [DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint ms);

    /// <summary>
    /// The parsed options, read all through RunCore. SaveScreenshot reads ScreenshotDirectory
    /// without a null check, but it is only reached when a directory was given, because nextShot
    /// otherwise stays at double.MaxValue.
    /// </summary>
    private readonly AppOptions _o;

        // Every log line starts with the seconds since the engine was created.
        private readonly long _startTicks = System.Diagnostics.Stopwatch.GetTimestamp();

    /// <summary>
    /// The constructor only stores the options; nothing is opened or loaded until Run.
    /// </summary>
    public CliffEngine(AppOptions options) => _o = options;

    /// <summary>
    /// The time is the Stopwatch tick difference divided by Stopwatch.Frequency, right-aligned in
    /// seven characters with three decimals, so 1.5 s after creation prints as "[  1.500]".
    /// </summary>
    private void Log(string message) =>
        Console.WriteLine($"[{(double)(System.Diagnostics.Stopwatch.GetTimestamp() - _startTicks) / System.Diagnostics.Stopwatch.Frequency,7:0.000}] {message}");

    /// <summary>Runs the engine; returns the ACE exit code.</summary>
    public int Run()
    {
        // The Windows system timer is 15.6 ms by default, which is also the granularity of
        // Thread.Sleep in the loop below.  Asking for 1 ms until exit keeps the loop's wake-ups
        // on time.
        try
        {
            timeBeginPeriod(1);
        }
        catch (DllNotFoundException)
        {
            // Not Windows: the default timer resolution is whatever the platform gives.
        }

        try
        {
            // RunCore returns its own codes: 2 for a bad --inject, 3 for a missing frame or video
            // file, and 0 after a normal shutdown. Exceptions are mapped below.
            return RunCore();
        }
        catch (RomLoadException romEx)
        {
            // A ROM set that fails to load prints the loader's report and gives 3, the same code
            // as a missing disc file.
            Console.Error.WriteLine(romEx.Result.FormatReport());
            return 3;
        }
        catch (Exception ex) when (ExitCodes.IsExpected(ex))
        {
            // Only exceptions that ExitCodes.IsExpected accepts are caught here; any other
            // exception still passes out of Run, after the finally block has run.
            Console.Error.WriteLine("Error: " + ex.Message);
            return ExitCodes.Classify(ex);
        }
        finally
        {
            try
            {
                // The finally block runs on every path above, including the early returns, so the
                // 1 ms request is ended on each exit that got past the begin call.
                timeEndPeriod(1);
            }
            catch (DllNotFoundException)
            {
                // The matching end for the call above.
            }
        }
    }

    /// <summary>
    /// Starts from the launcher defaults and overrides only the values that were given. The time
    /// options arrive in milliseconds and are stored in seconds, so a search latency of 120 becomes
    /// 0.12. The CPU option is in MHz and is rounded to whole hertz, so 3.579545 becomes 3579545.
    /// </summary>
    public static CliffOptions BuildBoardOptions(AppOptions o)
    {
        CliffOptions options = CliffOptions.WithLauncherDefaults();
        DipPlan? plan = GameSettings.Plan(o, "cliff");
        if (plan != null)
        {
            // DipRaw is indexed by row number 1 to 4. A row is copied from the plan only when the
            // plan marks it changed, so unchanged rows keep the launcher defaults.
            for (int row = 1; row <= 4; row++)
            {
                if (plan.Changed(row))
                    options.DipRaw[row] = plan.Effective[row];
            }
        }

        if (o.CpuMHz.HasValue)
            options.CpuClockHz = (long)Math.Round(o.CpuMHz.Value * 1e6);
        if (o.SearchLatencyMs.HasValue)
            options.Timing.SearchLatencySeconds = o.SearchLatencyMs.Value / 1000.0;
        if (o.MinSeekMs.HasValue)
            options.Timing.MinSeekSeconds = o.MinSeekMs.Value / 1000.0;
        if (o.SeekFramesPerMs.HasValue)
            options.Timing.SeekFramesPerMs = o.SeekFramesPerMs.Value;
        // When FixedSeconds is set, the player log in RunCore reports every search as taking that
        // fixed time instead of the latency-plus-distance formula.
        if (o.SearchMs.HasValue)
            options.Timing.FixedSeconds = o.SearchMs.Value / 1000.0;
        return options;
    }

    /// <summary>
    /// Returns early, before any window exists, when a file is missing or --inject does not parse.
    /// From the creation of the disc service on, a try/finally disposes it on every exit, and the
    /// display is disposed by its using declaration when the method leaves.
    /// </summary>
    private int RunCore()
    {
        Log($"startup: the engine starts {StartupClock.ProcessAgeMs():0} ms after the process start");

        // The disc.
        string framePath = Path.GetFullPath(_o.FrameFilePath);
        // Nothing has been opened yet, so returning 3 here leaves nothing to dispose.
        if (!File.Exists(framePath))
        {
            Console.Error.WriteLine("Frame file not found: " + framePath);
            return 3;
        }

        string? sdlDir = _o.SdlDirectory != null ? Path.GetFullPath(_o.SdlDirectory) : null;

        InjectSchedule inject;
        // The schedule is parsed before the ROMs and the video are loaded, so a bad --inject fails
        // at once with 2.
        try { inject = InjectSchedule.Parse(_o.Inject); }
        catch (FormatException ex) { Console.Error.WriteLine("--inject: " + ex.Message); return 2; }

        // The program ROMs (every file must be there and match its checksum).
        byte[] rom = CliffGame.LoadRom(Path.GetFullPath(_o.RomsPath));
        // Reaching this line means LoadRom did not throw; a missing file or a bad checksum
        // surfaces as RomLoadException in Run.
        Log($"ROM set 'cliff' (Cliff Hanger) loaded " +
            $"(all {CliffGame.Definition.Regions[0].Files.Count} files, checksums match)");

        // The disc video, found from the frame file.
        FrameFile frames = FrameFile.Load(framePath);
        // Locate gives the video, index and audio paths and the first disc frame. A null IndexPath
        // means the video is scanned, and a null AudioPath leaves the run without disc audio.
        DiscLocation location = DiscLocation.Locate(framePath, frames, null);
        if (!File.Exists(location.VideoPath))
        {
            Console.Error.WriteLine("Video file not found: " + location.VideoPath);
            return 3;
        }

        Log($"disc video: {Path.GetFileName(location.VideoPath)} (frame file says first disc frame {location.StartFrame})"
            + (location.IndexPath == null ? " (no index file: scanning the video)" : "")
            + (location.AudioPath == null ? "; no audio file" : $"; audio {Path.GetFileName(location.AudioPath)}"));

        // The index cache goes under the write directory when one is given, and otherwise under a
        // fixed folder in the user's local application data.
        string indexCacheDir = _o.WriteDirectory != null
            ? Path.Combine(Path.GetFullPath(_o.WriteDirectory), "index-cache")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ace", "index-cache");
        IFrameSource frameSource = DiscOpener.Open(location.VideoPath, location.IndexPath, indexCacheDir, Log);
        // The override wraps the opened source, so everything below, including the frame map, sees
        // the overridden rate in Info.
        if (_o.Fps != null)
        {
            Rational rate = DiscOpener.ParseRate(_o.Fps);
            Log($"frame rate overridden: {frameSource.Info.FrameRate} -> {rate}");
            frameSource = new RateOverrideSource(frameSource, rate);
        }

        // Read after any override, so the fps, the frame map and the screenshot sizes all use the
        // rate that is actually in force.
        VideoInfo info = frameSource.Info;

        // The board.
        var opts = BuildBoardOptions(_o);
        // The map turns the disc frame numbers the board asks for into picture numbers in the
        // file, as the next log line spells out. For example, with offset 100, scale 1 and no
        // bias, disc frame 150 shows picture 50, and disc frames below 100 show picture 0.
        FrameMap map = FrameMap.ForCliff(info, _o.FrameOffset, _o.FrameScale, out string? mapWarning,
            location.VideoPath);
        Log($"frame mapping: file = round((disc - {map.Offset}) x {map.Scale}{(map.Bias == 0 ? "" : $" + {map.Bias}")}) [{map.Profile}]; disc frames below {map.Offset} show picture 0");
        if (mapWarning != null) Log("WARNING: " + mapWarning);

        // The rationals are turned into doubles, so 30000/1001 becomes about 29.97 fps.
        double fps = info.FrameRate.Num / (double)info.FrameRate.Den;
        double displayAspect = info.DisplayAspectRatio.Num / (double)info.DisplayAspectRatio.Den;
        Log($"video {info.Width}x{info.Height} {fps:0.###} fps, {info.FrameCount} frames, aspect {displayAspect:0.###}");

        // The scale is the requested width divided by 256, rounded down and at least 1, and it is
        // 3 when no width is given. A width of 1000 gives 3 (768 by 576), and a width of 200 gives
        // 1.
        int overlayScale = _o.OverlayWidth > 0 ? Math.Max(1, _o.OverlayWidth / Tms9918Width) : 3;
        int overlayW = Tms9918Width * overlayScale;
        int overlayH = Tms9918Height * overlayScale;

        int windowW, windowH;
        // An explicit width uses the given height as it stands. Otherwise the height is 720 times
        // the window scale, at least 120, and the width follows the display aspect, so scale 1 at
        // 4:3 gives 960 by 720 and scale 0.1 gives a height of 120.
        if (_o.WindowWidth > 0)
        {
            windowW = _o.WindowWidth;
            windowH = _o.WindowHeight;
        }
        else
        {
            windowH = Math.Max(120, (int)Math.Round(720.0 * (_o.WindowScaleGiven ? _o.WindowScale : 1.0)));
            windowW = (int)Math.Round(windowH * displayAspect);
        }

        // The player owns the frame source (ownsSource: true), so disposing the player closes the
        // file. It reads eight frames ahead.
        var player = new DiscVideoPlayer(frameSource, clock: null, lookAhead: 8, ownsSource: true);
        using IDisplay display = PlatformFactory.CreateDisplay(new DisplayOptions
        {
            Title = "ACE - Cliff Hanger",
            WindowWidth = windowW,
            WindowHeight = windowH,
            Fullscreen = _o.Fullscreen,
            ShowCursor = _o.ShowCursor,
            VSync = _o.VSync,
            DisplayAspect = displayAspect,
            OverlayWidth = overlayW,
            OverlayHeight = overlayH,
            NativeLibraryDirectory = sdlDir,
        });
        Log("SDL3: " + PlatformLibrary.LoadedFrom);

        // Audio.  Without a device the run goes on silent.
        IAudioOut? audioOut = null;
        // With --no-audio or a failed device, audioOut stays null. That silences the run: no disc
        // audio is opened, no pump starts, and the volume callbacks skip the device.
        if (!_o.NoAudio)
        {
            try
            {
                audioOut = PlatformFactory.CreateAudio(new AudioOptions
                {
                    SampleRate = 48000,
                    Channels = 2,
                    NativeLibraryDirectory = sdlDir,
                    StartPaused = false,
                });
                // The volume is set on the device before the optional WAV tap wraps it; the tap
                // then stands in for the device everywhere below.
                audioOut.Volume = (float)_o.Volume;

                // Debug capture: every PCM block that reaches the device is also written as WAV.
                string? tap = Environment.GetEnvironmentVariable("ACE_DEBUG_WAV");
                if (!string.IsNullOrEmpty(tap))
                    audioOut = new WavTapAudioOut(audioOut, tap);
            }
            catch (PlatformException ex)
            {
                Log("WARNING: no audio device (" + ex.Message + "); running silent");
            }
        }

        DiscAudio? discAudio = null;
        // Disc audio needs both an audio file and a device. Only the listed file and format errors
        // are caught, and they leave the run with beeps only.
        if (location.AudioPath != null && audioOut != null)
        {
            try { discAudio = DiscAudio.Open(location.AudioPath, 48000); }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException
                                           or UnauthorizedAccessException)
            {
                Log("WARNING: disc audio not available: " + ex.Message);
            }
        }

        // The mixer; the beep tones are added to it as an extra source.
        var mixer = new SoundMixer(48000, channels: 16);

        // The service runs at the same 48000 Hz as the device and the mixer, and the audio offset
        // option is turned from milliseconds into seconds.
        DiscService disc = new DiscService(player, audio: discAudio,
            startFrame: 0, audioBasePath: location.BasePath, audioSampleRate: 48000,
            audioOffsetSeconds: _o.AudioOffsetMs / 1000.0, log: Log);

        try
        {
            // Stereo disc audio is folded to mono unless --disc-stereo is given, with the fold
            // gain given in dB.
            disc.Feeder.FoldToMono = !_o.DiscStereo;
            disc.Feeder.FoldGainDb = _o.FoldGainDb;
            // The transport joins the disc service and the frame map; the board reaches the disc
            // only through it.
            DiscServiceTransport transport = new DiscServiceTransport(disc, map);
            CliffBoard board = new CliffBoard(rom, transport, opts);
            // Start can return null, which is why Tick and Flush are called with ?. below.
            HighScoreKeeper? scores = HighScoreKeeper.Start(_o, "cliff",
                board.Scores, Log);

            // Each DIP row is shown as two hex digits of its raw value, for example "row1 0F".
            string DipRowText(int r) => $"row{r} {board.RowValue(r):X2}";

            string dips = string.Join(" ", Enumerable.Range(1, 4).Select(DipRowText));
            // The field period is a rational in seconds, shown here in milliseconds.
            Log($"board: Z80 {opts.CpuClockHz / 1e6:0.###} MHz, field every {opts.FieldPeriodNum / (double)opts.FieldPeriodDen * 1000.0:0.###} ms, DIP rows (raw, closed = 0) {dips}");

            CliffPlayerTiming timing = opts.Timing;
            Log(timing.FixedSeconds is { } fixedSeconds
                ? string.Create(CultureInfo.InvariantCulture, $"player: every search takes {fixedSeconds * 1000.0:0} ms")
                : string.Create(CultureInfo.InvariantCulture, $"player: search = max({timing.MinSeekSeconds * 1000.0:0} ms, " +
                  $"{timing.SearchLatencySeconds * 1000.0:0} ms + distance / {timing.SeekFramesPerMs:0.##} frames per ms)"));

            // The board's two beep lines drive a pair of tones (1000 Hz and 300 Hz).
            var tones = new BeepTones(1000.0, 300.0, 0.18);
            // Each change of the board's beep lines goes straight to the tone generator; the audio
            // side reads it when it calls MixTones.
            board.BeepsChanged += tones.Set;
            // A scratch mono buffer. It grows when a callback asks for more than 4096 frames and
            // never shrinks, so steady calls allocate nothing.
            var tonesMono = new short[4096];

            // Set while the machine is held back for the fast start-up, and while the menu is open:
            // no beeps then.
            bool bootMute = false;
            // bootMute is cleared by EndFastBoot, and menuMute is refreshed on every loop pass
            // from the menu state.
            bool menuMute = false;
            // MixTones is a local function declared below; C# allows it to be used before its
            // declaration.
            var audioMix = new MixSource(MixTones);
            void MixTones(Span<short> stereo)
            {
                // The buffer is interleaved left and right, so the frame count is half its length,
                // and an odd trailing sample is left untouched.
                int frames = stereo.Length / 2;
                // While muted, the callback returns without touching the buffer, so the mixer's
                // own output passes through unchanged.
                if (frames == 0 || bootMute || menuMute)
                    return;
                if (tonesMono.Length < frames)
                    tonesMono = new short[frames];
                Span<short> mono = tonesMono.AsSpan(0, frames);
                tones.Render(mono, 48000);
                for (int i = 0; i < frames; i++)
                {
                    // The sums are made in int and clamped, so 30000 plus 5000 gives 32767 instead
                    // of wrapping to a negative sample.
                    int left = stereo[2 * i] + mono[i];
                    int right = stereo[2 * i + 1] + mono[i];
                    stereo[2 * i] = (short)Math.Clamp(left, short.MinValue, short.MaxValue);
                    stereo[2 * i + 1] = (short)Math.Clamp(right, short.MinValue, short.MaxValue);
                }
            }
            mixer.ExtraSource = audioMix;

            // pump stays null without a device; the status and summary lines check for that.
            AudioPump? pump = null;
            if (audioOut != null)
            {
                pump = new AudioPump(audioOut, disc.Feeder, mixer, 0.08);
                pump.Start();
            }

            // Mutes or unmutes the disc feeder as the player asks, and logs it only with --verbose
            // or ACE_DEBUG_SYNC set to 1.
            void MuteDisc(bool m) { disc.Feeder.Muted = m; if (_o.Verbose || Environment.GetEnvironmentVariable("ACE_DEBUG_SYNC") == "1") Log($"player: disc audio {(m ? "OFF (code 0A)" : "on (PLAY)")}"); }
            board.Player.AudioMuteChanged += MuteDisc;
            board.Player.SearchStarted += t => Log($"player: search {t} started");
            // The modelled search time is the difference of two picosecond stamps divided by 1e9,
            // which gives milliseconds.
            board.Player.SearchFinished += r => Log($"player: search {r.Frame} {(r.Success ? "done" : "FAILED")}, {(board.Player.SearchEndPs - board.Player.SearchStartPs) / 1e9:0} ms modelled");
            // Command 05 is always logged as PLAY, and other commands are logged only with
            // --verbose.
            board.Player.CommandReceived += c => { if (c == 0x05) Log("player: PLAY"); else if (_o.Verbose) Log($"player: command {c:X2}"); };

            // Input: a binding table (keyboard and gamepads) feeding an InputMapper that presses and
            // releases the machine's codes; InputFront carries the table and the menu.
            var bindings = _o.ResolvedBindings ?? BindingTable.Default("cliff", 80);
            // The mapper's press and release callbacks both go to OnArcade, with down set to true
            // or false.
            var mapper = new InputMapper(code => OnArcade(board, code, true),
                code => OnArcade(board, code, false),
                bindings, Log);
            InputFront front = new InputFront(bindings, mapper, Log, null);
            var menuLayer = new MenuLayer(front.Menu, _o.TtfDirectory, _o.SdlDirectory, _o.UiFont);
            front.Menu.Configure(audioOut != null, true, true);
            // Attach can return null. Its callback writes DIP bytes into the running board through
            // ApplyDipBytes, and OnEvent calls Commit just before a restart.
            DipMenuSession? dipMenu = DipMenuSession.Attach("cliff", _o,
                front.Menu, b => ApplyDipBytes(board, b), Log);
            // A volume change from the menu reaches the device only when one exists.
            SessionSettings.Begin(front.Menu, _o.Volume, display.Fullscreen,
                v => { if (audioOut != null) audioOut.Volume = (float)v; });
            foreach (var pad in display.Input.Gamepads)
                Log("gamepad: " + pad.Item2);

            // The blanked screen: black.
            var blackY = new byte[info.Width * info.Height];
            // In limited-range YCbCr, luma 16 with both chroma values at 128 is black.
            Array.Fill(blackY, (byte)16);
            // The chroma planes are half size, rounded up: 720 by 480 gives 360 by 240, and a
            // width of 721 gives 361. One buffer serves as both U and V.
            int chromaWidth = (info.Width + 1) / 2, chromaHeight = (info.Height + 1) / 2;
            var blackUv = new byte[chromaWidth * chromaHeight];
            Array.Fill(blackUv, (byte)128);

            var clock = MonotonicClock.Instance;
            long startTicks = clock.Ticks;
            var pauseGate = new PauseGate();
            bool paused = false;
            // -1 means no disc picture is shown, so the first frame always differs.
            int displayedNumber = -1;
            bool squelched = false;
            long lastPresentTicks = 0, lastLoopEndTicks = 0, lastOverlayTicks = 0;
            // -1 never matches a chip version, so the first pass after start-up renders the
            // overlay.
            long overlayVersion = -1;
            bool lastExt = false;
            long overlayRenders = 0;
            // Starts true so that the first pass presents.
            bool dirty = true;

            bool quit = false;
            // With no screenshot directory, nextShot is double.MaxValue and the screenshot branch
            // never fires.
            double nextShot = _o.ScreenshotDirectory != null ? _o.ScreenshotEverySeconds : double.MaxValue;
            byte[]? shotBuffer = null;
            if (_o.ScreenshotDirectory != null)
                Directory.CreateDirectory(_o.ScreenshotDirectory);
            // The verbose status line is written every 10 seconds of run time.
            double nextStatus = 10.0;
            int shotIndex = 0;
            long wakeUpGaps = 0, longLoopIterations = 0, lagResets = 0;
            long firstDiscPs = -1;
            // Records the machine time of the first PLAY command. The value stays -1 until then
            // and is passed to FastBoot.
            board.Player.CommandReceived += c => { if (firstDiscPs < 0 && c == 0x05) firstDiscPs = board.NowPs; };

            // FastBoot steps the board with RunUntil and reads its time from NowPs. It ends when
            // the condition returns a reason, which here is "first PLAY" once PlayCount is above
            // zero, and it runs at --boot-speed or 24 times real time.
            FastBoot boot = new FastBoot(() => board.NowPs, board.RunUntil, () => board.Player.PlayCount > 0 ? "first PLAY" : null,
                _o.BootSpeed ?? 24.0, 20.0, () => firstDiscPs);
            long lastAdvance = startTicks;
            // During the fast start-up the beeps are muted and disc channels 1 and 2 are switched
            // off; EndFastBoot reverses all three.
            if (boot.Fast)
            {
                bootMute = true;
                disc.Feeder.SetChannel(1, false);
                disc.Feeder.SetChannel(2, false);
                Log($"start-up of the program runs {_o.BootSpeed ?? 24.0:0.##} times faster than real time (black and silent) until its first PLAY; --no-fast-boot for real time");
            }

            // The allocation baseline for the MB/s figure in the summary.
            long allocatedAtStart = GC.GetTotalAllocatedBytes();
            bool firstPictureLogged = false;
            Log($"running ({StartupClock.ProcessAgeMs():0} ms after the process start)");
            while (!quit)
            {
                scores?.Tick();
                long nowTicks = clock.Ticks;
                // A gap above 1/15 s (about 67 ms) between the end of the last pass and now counts
                // as a scheduler stall. The first pass is skipped because lastLoopEndTicks is
                // still 0.
                if (lastLoopEndTicks != 0 && nowTicks - lastLoopEndTicks > clock.TicksPerSecond / 15)
                {
                    wakeUpGaps++;
                    Log($"loop was not scheduled for {clock.SecondsBetween(lastLoopEndTicks, nowTicks) * 1000.0:0} ms");
                }
                double elapsed = clock.SecondsBetween(startTicks, nowTicks);
                // A MaxSeconds of 0 or less means no limit.
                if (_o.MaxSeconds > 0 && elapsed >= _o.MaxSeconds)
                {
                    Log("--max-seconds reached");
                    break;
                }

                // Platform events (keys, gamepads, quit, window changes).
                while (display.TryPollEvent(out PlatformEvent platformEvent))
                {
                    // A quit does not stop the draining of events; the loop breaks after
                    // front.Update below.
                    if (OnEvent(platformEvent))
                        quit = true;
                }

                // --inject: scripted keys and gamepad buttons at their times (golden runs).
                while (inject.TryTake(elapsed, out InjectEvent injected))
                {
                    // Injected events go through the same OnEvent path as real ones, so they are
                    // handled exactly like typed keys and pad buttons.
                    PlatformEvent injectedEvent = injected.ToPlatformEvent();
                    Log("inject: " + (injected.PadButton >= 0 ? "pad button " + injected.PadButton : "key " + injected.Scancode)
                        + " " + (injected.Down ? "down" : "up"));
                    if (OnEvent(injectedEvent))
                        quit = true;
                }

                front.Update();
                if (quit) break;

                // The flag is consumed once per press, however many passes have run since.
                if (_pauseToggle)
                {
                    _pauseToggle = false;
                    pauseGate.ToggleUser();
                }
                // Update returns true only when the pause state changes, for the user toggle or
                // the menu, and only then is the disc service told and the change logged.
                if (pauseGate.Update(front.MenuOpen, nowTicks))
                {
                    paused = pauseGate.Paused;
                    disc.SetHostPaused(paused);
                    Log(front.MenuOpen ? "paused (menu)" : paused ? "paused" : "resumed");
                }
                menuMute = front.MenuOpen;
                long machineStart = clock.Ticks;
                // lastAdvance moves on every pass, paused or not, so the first step after a pause
                // sees one pass's gap rather than the whole pause.
                double wall = clock.SecondsBetween(lastAdvance, nowTicks);
                lastAdvance = nowTicks;

                if (!paused)
                {
                    // Machine target time in picoseconds: run time minus the time spent paused. 10
                    // s run with 2 s paused gives 8e12 ps.
                    long wallPs = (long)(clock.SecondsBetween(startTicks, nowTicks) * 1e12) - (long)(pauseGate.PausedTicks * 1e12 / clock.TicksPerSecond);
                    // Step returns true on the pass where the fast start-up ends, which is when
                    // its end condition is met.
                    if (boot.Step(wall, wallPs))
                        EndFastBoot();

                    lagResets = boot.LagResets;
                }
                disc.Update();

                // The frame numbers the disc service reports are not used here.
                while (disc.TryTakeFrame(out _))
                {
                }

                // Blanking: during the fast start-up, and while the player squelches the video
                // (unless turned off).
                bool squelchNow = boot.Fast || (!_o.NoSquelch && board.Player.VideoSquelched);
                // Acts only on a change. Going blank submits black once; going back clears
                // displayedNumber so that the next frame is submitted even if its number matches
                // the one shown before blanking.
                if (squelchNow != squelched)
                {
                    squelched = squelchNow;
                    if (squelchNow)
                    {
                        display.SubmitI420(info.Width, info.Height, blackY, info.Width, blackUv, chromaWidth, blackUv, chromaWidth);
                        dirty = true;
                    }
                    else
                    {
                        displayedNumber = -1; // force a fresh video frame
                    }
                }
                long afterMachine = clock.Ticks;

                // The current disc picture, submitted only when it changes.
                if (!squelched && player.TryGetCurrentFrame(out VideoFrame? frame))
                {
                    // A frame is submitted only when its number changes, but it is disposed in
                    // both cases.
                    if (frame.Number != displayedNumber)
                    {
                        display.SubmitI420(frame.Width, frame.Height, frame.Y, frame.YStride,
                            frame.U, frame.UStride, frame.V, frame.VStride);
                        displayedNumber = frame.Number;
                        if (!firstPictureLogged) { firstPictureLogged = true; Log($"startup: first disc picture {StartupClock.ProcessAgeMs():0} ms after the process start (disc picture {frame.Number})"); }
                        dirty = true;
                    }
                    frame.Dispose();
                }

                // The overlay: render the chip into the same canvas whose pixels SDL draws.
                if (!boot.Fast && (board.Vdp.Version != overlayVersion || board.Vdp.ExternalVideo != lastExt))
                {
                    // Re-rendering is capped at 60 times a second.
                    if (nowTicks - lastOverlayTicks >= clock.TicksPerSecond / 60)
                    {
                        // The version and the external-video flag are recorded only when a render
                        // happens, so a change that is held back by the 1/60 s limit is still
                        // picked up on a later pass.
                        overlayVersion = board.Vdp.Version;
                        lastExt = board.Vdp.ExternalVideo;
                        lastOverlayTicks = nowTicks;
                        RenderOverlay(board, display.Overlay, overlayScale);
                        overlayRenders++;
                        dirty = true;
                    }
                }
                long afterOverlay = clock.Ticks;

                // Screenshots at the configured interval.
                if (elapsed >= nextShot)
                {
                    // nextShot moves by one interval per shot, so after a long stall the missed
                    // shots are taken on the following passes until it catches up.
                    nextShot += _o.ScreenshotEverySeconds;
                    // The overlay is re-rendered first so the shot shows the current chip state
                    // regardless of the 60 Hz limit; during the fast start-up it is left as it is.
                    if (!boot.Fast)
                        RenderOverlay(board, display.Overlay, overlayScale);
                    SaveScreenshot(player, display, info, displayAspect, squelched, ref shotBuffer, elapsed, ++shotIndex, board);
                    if (front.MenuOpen)
                        menuLayer.SaveShot(_o.ScreenshotDirectory, shotIndex, elapsed);
                }
                long afterScreenshot = clock.Ticks;

                // The menu layer draws into the same canvas, on top of the picture.
                if (menuLayer.Sync(display))
                {
                    dirty = true;
                }

                // Present when something changed, and at least four times a second.
                if (dirty || nowTicks - lastPresentTicks > clock.TicksPerSecond / 4)
                {
                    // A present happens at least every quarter second even when nothing changed.
                    display.Present();
                    lastPresentTicks = nowTicks;
                    dirty = false;
                }

                if (_o.Verbose && elapsed >= nextStatus)
                {
                    nextStatus += 10.0;
                    Log($"status: disc frame {board.Player.FrameNumber}, fields {board.Fields}, late {player.LateFrames}, skipped {player.SkippedFrames}, overlay renders {overlayRenders}" +
                        (pump == null ? "" : $", audio underruns {pump.Underruns}, resyncs {disc.Feeder.Resyncs}"));
                }

                long afterPresent = clock.Ticks;
                // An iteration over 1/15 s is logged with the time split into events, machine,
                // picture, screenshot and present, using the stamps taken along the pass.
                if (afterPresent - nowTicks > clock.TicksPerSecond / 15)
                {
                    longLoopIterations++;
                    Log($"long loop iteration {clock.SecondsBetween(nowTicks, afterPresent) * 1000.0:0} ms: events " +
                        $"{clock.SecondsBetween(nowTicks, machineStart) * 1000.0:0}, machine {clock.SecondsBetween(machineStart, afterMachine) * 1000.0:0}, " +
                        $"picture {clock.SecondsBetween(afterMachine, afterOverlay) * 1000.0:0}, screenshot {clock.SecondsBetween(afterOverlay, afterScreenshot) * 1000.0:0}, present {clock.SecondsBetween(afterScreenshot, afterPresent) * 1000.0:0}");
                }
                // Taken at the end of the pass, so the next pass's stall check measures the sleep
                // plus the scheduling delay.
                lastLoopEndTicks = clock.Ticks;

                // A 1 ms sleep (the timer resolution was set to 1 ms in Run).
                Thread.Sleep(1);
            }
            double runSeconds = clock.SecondsBetween(startTicks, clock.Ticks);
            // Flushed once after the loop, so scores recorded during the run are written before
            // shutdown.
            scores?.Flush();
            Log("shutting down");

            double mbPerSec = runSeconds > 0 ? (GC.GetTotalAllocatedBytes() - allocatedAtStart) / (1024.0 * 1024.0) / runSeconds : 0;
            // Total CPU time divided by run time: 5 s of CPU over a 10 s run gives 50 %, and
            // several busy threads can go above 100 %.
            double cpu = runSeconds > 0 ? System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime.TotalSeconds / runSeconds * 100.0 : 0;
            if (player.DecoderError != null)
                Log("video decoder error: " + player.DecoderError.Message);
            if (pump?.Error != null)
                Log("audio thread error: " + pump.Error.Message);
            CultureInfo ic = CultureInfo.InvariantCulture;
            CliffLaserdiscPlayer boardPlayer = board.Player;
            Log("---- run summary ----");
            Log(string.Create(ic, $"ran {runSeconds:0.0} s; machine time {board.NowPs / 1e12:0.0} s, {board.Main.Cycles} Z80 cycles, {board.Fields} fields, catch-up limit hit {lagResets}x"));
            Log(string.Create(ic, $"player: {boardPlayer.SearchCount} searches ({boardPlayer.FailedSearchCount} failed), {boardPlayer.PlayCount} PLAY, {boardPlayer.IgnoredCommandCount} ignored commands (0A/0D/0E), {boardPlayer.UnknownCommandCount} unknown; "
                              + $"command frames decoded {boardPlayer.Decoder.FramesDecoded}, malformed {boardPlayer.Decoder.BadFrames}; unmapped board accesses {board.UnmappedAccesses}"));
            Log(string.Create(ic, $"board: coin-meter pulses {board.CoinMeterPulses}; picture: late {player.LateFrames}, skipped {player.SkippedFrames}; overlay renders {overlayRenders}"));
            if (pump != null)
                Log(string.Create(ic, $"audio: underruns {pump.Underruns}, chunks {pump.Chunks}, smallest queue {pump.MinQueuedSeconds * 1000.0:0} ms, re-syncs {disc.Feeder.Resyncs}, largest drift {disc.Feeder.MaxDriftSeconds * 1000.0:0} ms, peak {pump.Peak * 100.0 / 32768.0:0} %"));
            Log(string.Create(ic, $"cpu: {cpu:0.0} % of one core; managed allocation {mbPerSec:0.00} MB/s; long loop iterations {longLoopIterations}, scheduler stalls {wakeUpGaps}"));

            // The pump is disposed before the device it writes to. The display goes with its using
            // declaration and the disc service in the finally block.
            pump?.Dispose();
            audioOut?.Dispose();
            return 0;

            // Returns true only for Quit. A restart first commits any pending DIP menu change so
            // that the reset board sees it, and a fullscreen toggle also updates the menu's record
            // of that setting.
            bool OnEvent(in PlatformEvent e)
            {
                // A window change needs a fresh present.
                if (e.Kind is PlatformEventKind.Resized or PlatformEventKind.Exposed)
                    dirty = true;

                switch (front.Process(in e))
                {
                    case FrontAction.Quit:
                        return true;
                    case FrontAction.Restart:
                        dipMenu?.Commit();
                        board.Reset();
                        dirty = true;
                        break;
                    case FrontAction.ToggleFullscreen:
                        display.Fullscreen = !display.Fullscreen;
                        SessionSettings.FullscreenIs(front.Menu, display.Fullscreen);
                        dirty = true;
                        break;
                }
                return false;
            }

            // Reverses the start-up mutes. Setting overlayVersion to -1 and lastExt to the
            // opposite of the chip's flag makes the overlay test true on the next pass, so the
            // chip picture appears at once.
            void EndFastBoot()
            {
                bootMute = false;
                disc.Feeder.SetChannel(1, true);
                disc.Feeder.SetChannel(2, true);
                overlayVersion = -1;
                lastExt = !board.Vdp.ExternalVideo;
                Log($"start-up over ({boot.EndReason}): {board.NowPs / 1e12:0.0} s of program time ran in {boot.FastWallSeconds:0.0} s");
            }
        }
        finally
        {
            disc?.Dispose();
        }
    }

    /// <summary>
    /// The bytes are indexed 1 to 4, so the array needs at least five entries. The unmasked byte is
    /// kept in Options.DipRaw, while the board receives the masked value: in service mode, row 3
    /// byte 0x37 goes in as 0x36.
    /// </summary>
    private static void ApplyDipBytes(CliffBoard board, byte[] bytes)
    {
        for (int row = 1; row <= 4; row++)
        {
            // In service mode DIP switch 12 (row 3, bit 0) stays closed.
            byte value = (byte)(row == 3 && board.ServiceMode ? bytes[row] & 0xFE : bytes[row]);
            board.Options.DipRaw[row] = bytes[row];
            board.SetRowRaw(row, value);
        }
    }

    private static void RenderOverlay(CliffBoard board, IOverlayCanvas canvas, int scale)
    {
        // The chip renders RGBA straight into the canvas pixels at the given integer scale;
        // MarkDirty then tells the canvas to upload them.
        board.Vdp.RenderRgba(canvas.Pixels, scale);
        canvas.MarkDirty();
    }

    /// <summary>
    /// Turns the mapper's codes into board inputs, passing both press and release through.
    /// </summary>
    private void OnArcade(CliffBoard board, int code, bool down)
    {
        switch (code)
        {
            // Codes 21 and 4 both give Player1, and codes 20 and 23 both give Player2. Codes not
            // listed are ignored.
            case 0: board.SetInput(CliffInput.Up, down); break;
            case 2: board.SetInput(CliffInput.Down, down); break;
            case 1: board.SetInput(CliffInput.Left, down); break;
            case 3: board.SetInput(CliffInput.Right, down); break;
            case 6: board.SetInput(CliffInput.Hand1, down); break;
            case 20: board.SetInput(CliffInput.Player2, down); break;
            case 21: board.SetInput(CliffInput.Player1, down); break;
            case 22: board.SetInput(CliffInput.Hand2, down); break;
            case 4: board.SetInput(CliffInput.Player1, down); break;
            case 23: board.SetInput(CliffInput.Player2, down); break;
            case 9: board.SetInput(CliffInput.Coin1, down); break;
            case 10: board.SetInput(CliffInput.Coin2, down); break;
            // Only the press acts, and each press toggles, so a held key does not flip the mode
            // again on release.
            case 14: // Service mode: DIP switch 12 is toggled and the program restarts.
                if (down)
                {
                    bool inService = board.ToggleServiceMode();
                    board.Reset();
                    Log("service mode " + (inService ? "ON (DIP switch 12 closed)" : "OFF (DIP switch 12 open)")
                        + ": the program was restarted");
                }
                break;
            // code 19: the pause toggle, handled by the main loop; it does not reach the machine.
            case 19:
                // Only the press sets the flag; the release is ignored, so one press gives one
                // toggle.
                if (down)
                    _pauseToggle = true;
                break;
        }
    }

    /// <summary>
    /// The output keeps the video height and takes its width from the aspect, so 480 lines at 4:3
    /// gives 640 by 480. The RGB buffer is allocated on the first call and reused after that.
    /// </summary>
    private void SaveScreenshot(DiscVideoPlayer player, IDisplay display, VideoInfo info, double aspect,
        bool squelched, ref byte[]? buffer, double elapsed, int index, CliffBoard board)
    {
        IOverlayCanvas overlay = display.Overlay;
        int outHeight = info.Height;
        int outWidth = (int)Math.Round(outHeight * aspect);
        buffer ??= new byte[outWidth * outHeight * 3];

        VideoFrame? frame = null;
        try
        {
            // While the video is blanked no frame is taken, and the overlay is composed over an
            // empty picture.
            if (!squelched)
                player.TryGetCurrentFrame(out frame);

            if (frame != null)
            {
                Compositor.Compose(frame.Y, frame.U, frame.V, frame.Width, frame.Height,
                    overlay.Pixels, overlay.Width, overlay.Height, outWidth, outHeight, buffer);
            }
            else
            {
                Compositor.Compose(ReadOnlySpan<byte>.Empty, ReadOnlySpan<byte>.Empty, ReadOnlySpan<byte>.Empty, 0, 0,
                    overlay.Pixels, overlay.Width, overlay.Height, outWidth, outHeight, buffer);
            }

            // The name carries a three-digit index and the elapsed seconds with one decimal, so
            // shot 3 at 12.34 s is "shot_003_012.3s.png".
            string path = Path.Combine(_o.ScreenshotDirectory!, string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"shot_{index:000}_{elapsed:000.0}s.png"));
            // The buffer is packed RGB, three bytes per pixel.
            File.WriteAllBytes(path, PngEncoder.Encode(outWidth, outHeight, buffer, bytesPerPixel: 3));
            Tms9918 vdp = board.Vdp;
            Log($"screenshot {Path.GetFileName(path)} (disc frame {board.Player.FrameNumber}, shown video frame {frame?.Number.ToString() ?? "none"}, chip {vdp.Mode} display {(vdp.DisplayEnabled ? "on" : "off")} external video {(vdp.ExternalVideo ? "on" : "off")}, {(squelched ? "search blanking" : "video")})");
        }
        finally
        {
            // The frame taken from the player is disposed even when composing or writing fails.
            frame?.Dispose();
        }
    }
}
