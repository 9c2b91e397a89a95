/*
 * Runs the Esh board against a disc video, from start-up checks to a run summary. RunCore
 * validates the inputs, opens the video source, display and audio, and builds the board on a disc
 * transport. Its loop then polls events and scripted input, advances the machine to the wall-clock
 * program time and submits the disc picture or a blank picture. It also redraws the overlay, takes
 * screenshots and presents. Local functions share the loop's state: dirty, the mute flags and the
 * overlay version. OnArcade reaches the loop only through the _pauseToggle field.
 */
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
using RennoRex.Boards.Esh;
using RennoRex.Laserdisc;
using RennoRex.Machine.Roms;
using RennoRex.Platform;
using RennoRex.Video;

namespace RennoRex.App.Rom;

/// <summary>
/// Runs the Esh board against a disc video: ROM set, frame file, video
/// source, display, audio and input, then the main loop until the user
/// quits.
/// </summary>
public sealed class EshEngine
{
    /// <summary>
    /// Command-line options; read throughout the run and never changed here.
    /// </summary>
    readonly AppOptions _o;
    /// <summary>
    /// Set by OnArcade when the pause code is pressed and cleared by the main loop on its next
    /// pass, which hands the toggle to the PauseGate.
    /// </summary>
    bool _pauseToggle;

    /// <summary>
    /// Windows timer-resolution calls; where winmm.dll cannot be loaded, Run catches
    /// DllNotFoundException and carries on at the default resolution.
    /// </summary>
    [DllImport("winmm.dll")]
    static extern uint timeBeginPeriod(uint ms);

    [DllImport("winmm.dll")]
    static extern uint timeEndPeriod(uint ms);

    /// <summary>When this engine started: log lines carry their own
    /// time, so a slow step stands out.</summary>
    readonly long _startTicks = Stopwatch.GetTimestamp();

    /// <summary>
    /// Only stores the options; nothing opens until Run.
    /// </summary>
    public EshEngine(AppOptions options) => _o = options;

    /// <summary>
    /// Prefixes each line with seconds since the engine was built, seven characters wide with three
    /// decimals, so 1.5 s prints as "[  1.500]".
    /// </summary>
    void Log(string message)
    {
        double t = (Stopwatch.GetTimestamp() - _startTicks)
                   / (double)Stopwatch.Frequency;
        Console.WriteLine($"[{t,7:0.000}] {message}");
    }

    /// <summary>
    /// Returns 0 after a normal quit, 3 for a ROM set that fails to load and the ExitCodes
    /// classification for other expected errors; any other exception propagates. The finally block
    /// always restores the timer resolution that was raised before RunCore.
    /// </summary>
    public int Run()
    {
        // Millisecond timer resolution: the pacing sleeps in 1 ms steps.
        try { timeBeginPeriod(1); } catch (DllNotFoundException) { }
        try
        {
            // Early returns inside RunCore (2 for a bad --inject, 3 for a missing frame or video
            // file) pass straight through.
            return RunCore();
        }
        catch (RomLoadException ex)
        {
            // The structured report says which file is missing or wrong.
            Console.Error.WriteLine(ex.Result.FormatReport());
            // Any RomLoadException thrown during RunCore lands here, whatever step raised it.
            return 3;
        }
        catch (Exception ex) when (ExitCodes.IsExpected(ex))
        {
            // A clean exit, not a crash: the code tells which kind of
            // error it was (ExitCodes.cs).
            Console.Error.WriteLine($"Error: {ex.Message}");
            // The exit code comes from ExitCodes.Classify.
            return ExitCodes.Classify(ex);
        }
        finally
        {
            // Paired with the timeBeginPeriod(1) above, so the 1 ms period is ended even when
            // RunCore throws.
            try { timeEndPeriod(1); } catch (DllNotFoundException) { }
        }
    }

    /// <summary>
    /// The board's modelling options from the command line: the CPU
    /// speed, the player's search timing and the game's DIP switch
    /// settings.
    /// </summary>
    public static EshOptions BuildBoardOptions(AppOptions o)
    {
        // Starts from EshOptions defaults; only the values given on the command line are
        // overridden below.
        var opts = new EshOptions();
        // CPU speed is given in MHz and stored in Hz, rounded: 3.072 becomes 3072000.
        if (o.CpuMHz.HasValue)
            opts.CpuClockHz = (long)Math.Round(o.CpuMHz.Value * 1e6);
        // --search is in milliseconds and becomes seconds, so 500 gives 0.5; without it the fixed
        // search time is 0.9 s.
        opts.Timing = PlayerTiming.Fixed(o.SearchMs is { } ms ? ms / 1000.0 : 0.9);

        // The DIP switch settings stored for this game's id.
        var dips = GameSettings.Plan(o, "esh");
        // With no stored plan the board keeps its default settings; the clone keeps later changes
        // to the plan's array out of these options.
        if (dips != null)
            opts.Settings = (byte[])dips.Effective.Clone();
        return opts;
    }

    /// <summary>
    /// Steps run in order: validate inputs, open the video, open the platform, wire the board and
    /// input, then loop until quit or --max-seconds, then log the summary.
    /// </summary>
    int RunCore()
    {
        // Reports how long the process ran before the engine began, to separate runtime start-up
        // from engine start-up.
        Log($"startup: the engine starts {StartupClock.ProcessAgeMs():0} ms after the process start");

        // --- 1. Inputs that can be checked before anything opens --------
        string framePath = Path.GetFullPath(_o.FrameFilePath);
        // Checked before any ROM or video work, so a wrong path fails fast with exit code 3.
        if (!File.Exists(framePath))
        {
            Console.Error.WriteLine("Frame file not found: " + framePath);
            return 3;
        }

        // --sdl: resolved once, then handed to the SDL3 loader.
        string? nativeDir = _o.SdlDirectory != null ? Path.GetFullPath(_o.SdlDirectory) : null;

        // --inject: the scripted-input schedule, validated up front so a
        // typo fails at once, not in the middle of the run.
        InjectSchedule injectSchedule;
        // Parsing happens before any device opens, so a bad schedule exits with code 2 and nothing
        // to clean up.
        try { injectSchedule = InjectSchedule.Parse(_o.Inject); }
        catch (FormatException ex)
        {
            // The parser's message is kept and prefixed with the option name.
            Console.Error.WriteLine("--inject: " + ex.Message);
            return 2;
        }

        // A load failure surfaces as the RomLoadException handled in Run.
        var roms = EshGame.LoadRoms(Path.GetFullPath(_o.RomsPath));
        // The count is the sum of the files over all regions of the set definition.
        Log("ROM set 'esh' (Esh's Aurunmilla) loaded (all "
            + $"{EshGame.Definition.Regions.Sum(r => r.Files.Count)} files, checksums match)");

        // The frame file is parsed first, because DiscLocation uses it to find the video, index
        // and audio paths.
        var frameFile = FrameFile.Load(framePath);
        var location = DiscLocation.Locate(framePath, frameFile);
        // The video path is derived, not given, so its existence is checked separately with the
        // same exit code 3.
        if (!File.Exists(location.VideoPath))
        {
            Console.Error.WriteLine("Video file not found: " + location.VideoPath);
            return 3;
        }
        Log($"disc video: {Path.GetFileName(location.VideoPath)} (frame file says first disc frame "
            + $"{location.StartFrame})"
            + (location.IndexPath == null ? " (no index file: scanning the video)" : "")
            + (location.AudioPath != null
               ? $"; audio {Path.GetFileName(location.AudioPath)}" : "; no audio file"));

        // --- 2. The video source ---------------------------------------
        // Frame indices are cached under index-cache in the write
        // directory, or in the local application data.
        string cacheDir = _o.WriteDirectory != null
            ? Path.Combine(Path.GetFullPath(_o.WriteDirectory), "index-cache")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                           "ace", "index-cache");
        // The open log lines go through Log, so they carry the engine's timestamps.
        IFrameSource source = DiscOpener.Open(location.VideoPath, location.IndexPath, cacheDir, Log);

        // --fps: present at a different rate than the file declares.
        if (_o.Fps != null)
        {
            // ParseRate reads the --fps text; the wrapping source keeps the frames and changes
            // only the declared rate.
            var rate = DiscOpener.ParseRate(_o.Fps);
            Log($"frame rate overridden: {source.Info.FrameRate} -> {rate}");
            // Everything below reads source.Info, so the overridden rate becomes the rate used for
            // display and timing.
            source = new RateOverrideSource(source, rate);
        }

        // Read once after any rate override; the picture size, frame count and aspect used below
        // all come from here.
        VideoInfo info = source.Info;
        var boardOpts = BuildBoardOptions(_o);
        // The map turns disc frame numbers into file frames; a warning is logged but does not stop
        // the run.
        var map = FrameMap.ForEsh(info, _o.FrameOffset, _o.FrameScale, out string? mapWarning);
        Log($"frame mapping: file = round((disc - {map.Offset}) x {map.Scale}) [{map.Profile}]; "
            + $"disc frames below {map.Offset} show picture 0");
        // Logged as a warning only; the map is used as built.
        if (mapWarning != null) Log("WARNING: " + mapWarning);
        // The frame rate and aspect are rationals; for example 30000/1001 gives 29.97.
        double fps = (double)info.FrameRate.Num / info.FrameRate.Den;
        double aspect = (double)info.DisplayAspectRatio.Num / info.DisplayAspectRatio.Den;
        Log($"video {info.Width}x{info.Height} {fps:0.###} fps, {info.FrameCount} frames, "
            + $"aspect {aspect:0.###}");

        // OSD scale and window size.
        int scale = _o.OverlayWidth > 0 ? Math.Max(1, _o.OverlayWidth / 256) : 3;
        int overlayW = 256 * scale, overlayH = 240 * scale;
        // With an explicit window width the height is taken as given; otherwise the height is 720
        // times the window scale, at least 120, and the width follows the aspect, so 720 at 4:3
        // gives 960.
        int windowH = _o.WindowWidth > 0
            ? _o.WindowHeight
            : Math.Max(120, (int)Math.Round(720 * (_o.WindowScaleGiven ? _o.WindowScale : 1.0)));
        int windowW = _o.WindowWidth > 0 ? _o.WindowWidth : (int)Math.Round(windowH * aspect);

        // The player is the one that both the disc service and the picture code read below.
        var player = new DiscVideoPlayer(source, null);

        // --- 3. The platform -------------------------------------------
        IDisplay display = PlatformFactory.CreateDisplay(new DisplayOptions
        {
            Title = "ACE - Esh's Aurunmilla",
            WindowWidth = windowW, WindowHeight = windowH,
            Fullscreen = _o.Fullscreen, ShowCursor = _o.ShowCursor, VSync = _o.VSync,
            DisplayAspect = aspect, OverlayWidth = overlayW, OverlayHeight = overlayH,
            NativeLibraryDirectory = nativeDir
        });

        // The display is disposed when this block ends, after the return that follows the summary.
        using (display)
        {
            Log($"SDL3: {PlatformLibrary.LoadedFrom}");

            IAudioOut? audioOut = null;
            // With --no-audio, audioOut stays null, which also skips the disc audio, the pump and
            // the volume callback below.
            if (!_o.NoAudio)
            {
                try
                {
                    audioOut = PlatformFactory.CreateAudio(new AudioOptions
                    {
                        SampleRate = 48000, Channels = 2,
                        NativeLibraryDirectory = nativeDir,
                        StartPaused = false
                    });
                    // The volume is set before any WAV tap wraps the output.
                    audioOut.Volume = (float)_o.Volume;
                    // ACE_DEBUG_WAV taps the stream after the volume into
                    // a WAV file; with the variable unset nothing is added.
                    string? tap = Environment.GetEnvironmentVariable("ACE_DEBUG_WAV");
                    if (!string.IsNullOrEmpty(tap))
                        audioOut = new WavTapAudioOut(audioOut, tap);
                }
                catch (PlatformException ex)
                {
                    // A platform failure degrades to silence instead of ending the run.
                    Log($"WARNING: no audio device ({ex.Message}); running silent");
                }
            }
            DiscAudio? discAudio = null;
            // Disc audio opens only when there is both a file and a working output; an unreadable
            // or unsupported file logs a warning and the run continues without it.
            if (location.AudioPath != null && audioOut != null)
                try { discAudio = DiscAudio.Open(location.AudioPath, 48000); }
                catch (Exception ex) when (ex is InvalidDataException or NotSupportedException
                                                                       or IOException or UnauthorizedAccessException)
                {
                    Log("WARNING: disc audio not available: " + ex.Message);
                }
            // The mixer runs at the same 48000 Hz as the disc audio and output opened above.
            var mixer = new SoundMixer(48000, 16);
            // The audio offset is given in milliseconds and passed in seconds. The service is
            // disposed at the end of this block.
            using var disc = new DiscService(player, discAudio, 0, location.BasePath, 48000,
                                             _o.AudioOffsetMs / 1000.0, Log);
            // --disc-stereo keeps the two channels instead of folding them.
            disc.Feeder.FoldToMono = !_o.DiscStereo;
            // --fold-gain: the fold gain in dB.
            disc.Feeder.FoldGainDb = _o.FoldGainDb;
            // The transport lets the board drive the disc service through the frame map, in
            // disc-frame terms.
            var transport = new DiscServiceTransport(disc, map);

            // The board is built after the transport, so its player commands reach the disc
            // service from the first step.
            var board = new EshBoard(roms, transport, boardOpts);
            // The field period is a rational in seconds and is logged in milliseconds.
            Log("board: Z80 " + $"{boardOpts.CpuClockHz / 1e6:0.###} MHz, field every "
                + $"{(double)boardOpts.FieldPeriodNum / boardOpts.FieldPeriodDen * 1000:0.###} ms"
                + $", search {boardOpts.Timing.BaseSearchSeconds * 1000:0} ms");
            bool beepOn = false;
            double beepPhase = 0;
            // The tone is silenced during the fast start-up and while the
            // menu is open.
            bool bootMute = false;
            bool menuMute = false;
            // The mixer calls this with interleaved stereo samples (left, right); it adds the
            // board's tone on top of the disc audio already in the buffer.
            mixer.ExtraSource = stereo =>
            {
                // Two samples per frame: a buffer of 960 shorts holds 480 frames.
                int frames = stereo.Length / 2;
                // Drain the writes even while muted, or a start-up backlog
                // would ring as soon as the mute ends.
                foreach (var (_, value) in board.TakeMiscWrites())
                    beepOn = (value & 2) != 0;
                // Bit 1 of the last misc write turns the tone on; an empty buffer, either mute or
                // a clear bit leaves the disc audio untouched.
                if (frames == 0 || bootMute || menuMute || !beepOn) return;
                // The phase advances by this amount per frame and wraps at 1.
                double phaseStep = 0.010204166666666667;
                for (int i = 0; i < frames; i++)
                {
                    // Square wave: +2600 for the first half of each cycle and -2600 for the
                    // second.
                    short tone = (short)(beepPhase < 0.5 ? 2600 : -2600);
                    beepPhase += phaseStep;
                    if (beepPhase >= 1) beepPhase -= 1;
                    // Added equally to both channels of the disc audio.
                    stereo[i * 2] = (short)Math.Clamp(stereo[i * 2] + tone, short.MinValue, short.MaxValue);
                    stereo[i * 2 + 1] = (short)Math.Clamp(stereo[i * 2 + 1] + tone, short.MinValue, short.MaxValue);
                }
            };

            // Without an audio output there is no pump, and the summary skips the audio line.
            AudioPump? pump = null;
            if (audioOut != null)
            {
                pump = new AudioPump(audioOut, disc.Feeder, mixer, 0.08);
                pump.Start();
            }

            // Start and end times are in picoseconds, so dividing by 1e9 gives the modelled search
            // time in milliseconds.
            board.Player.SearchFinished += r => Log($"player: search {r.Frame} "
                + (r.Success ? "done" : "FAILED")
                + $", {(board.Player.SearchEndPs - board.Player.SearchStartPs) / 1e9:0} ms modelled");
            board.Player.CommandReceived += c =>
            {
                if (c.Kind == LdpCommandKind.Play) Log("player: PLAY");
            };
            // Per-byte logging is verbose-only, since every command byte raises this event.
            if (_o.Verbose)
                board.PlayerPort.ByteTaken += b => Log($"player: byte {b:X2} (disc frame {board.Player.CurrentFrame})");
            board.PlayerPort.StopFrameReached += f => Log($"player: stop frame {f} reached"
                + $" (disc frame {board.Player.CurrentFrame})");

            // --- 4. Input ------------------------------------------------
            var bindings = _o.ResolvedBindings ?? BindingTable.Default("esh");
            // The mapper turns bound keys and pad buttons into arcade codes and calls OnArcade
            // with true on press and false on release.
            var mapper = new InputMapper(
                code => OnArcade(board, code, true),
                code => OnArcade(board, code, false),
                bindings, Log);
            var front = new InputFront(bindings, mapper, Log);

            // The playback menu, drawn on its own layer above the game
            // image.
            var menuLayer = new MenuLayer(front.Menu, _o.TtfDirectory, _o.SdlDirectory,
                                          _o.UiFont);
            // Menu entries are configured by whether an audio output exists; the two true
            // arguments are passed as they stand.
            front.Menu.Configure(audioOut != null, true, true);
            // Seeds the menu with the starting volume and fullscreen state; volume changes reach
            // the output only when one exists.
            SessionSettings.Begin(front.Menu, _o.Volume, display.Fullscreen,
                v => { if (audioOut != null) audioOut.Volume = (float)v; });

            // The game's DIP switch settings in the menu's Settings section.
            var dips = DipMenuSession.Attach("esh", _o, front.Menu,
                bytes => board.Options.Settings = (byte[])bytes.Clone(), Log);

            foreach (var (_, name) in display.Input.Gamepads) Log($"gamepad: {name}");

            // --- 5. Run -----------------------------------------------------
            // A black picture with neutral chroma, shown while the disc
            // video is blanked.
            var discImage = new byte[info.Width * info.Height];
            Array.Fill(discImage, (byte)0x10);
            // I420 chroma planes are half size, rounded up: a width of 721 gives 361.
            int cw = (info.Width + 1) / 2, ch = (info.Height + 1) / 2;
            var chromaNeutral = new byte[cw * ch];
            Array.Fill(chromaNeutral, (byte)0x80);
            var clock = MonotonicClock.Instance;
            long startTicks = clock.Ticks;
            var pause = new PauseGate();
            bool paused = false;
            int shownFrame = -1;
            bool squelchPicture = false;
            long lastPresent = 0, lastLoopAt = 0, lastOverlay = 0;
            long overlayVersion = -1;
            long overlayRenders = 0;
            bool dirty = true;
            bool running = true;
            // Without a screenshot directory the first shot time is double.MaxValue, so the
            // screenshot branch never runs.
            double nextScreenshotAt = _o.ScreenshotDirectory != null ? _o.ScreenshotEverySeconds : double.MaxValue;
            byte[]? shotBuffer = null;
            if (_o.ScreenshotDirectory != null)
                Directory.CreateDirectory(_o.ScreenshotDirectory);
            // Seconds of elapsed time at which the next verbose status line is due; advanced by 10
            // each time.
            double nextStatusAt = 10;
            int shotIndex = 0;
            // Counters for the summary: gaps between iterations, slow iterations, and the boot
            // helper's lag resets.
            long schedulerStalls = 0, longIterations = 0, leadClamps = 0;
            long firstDiscPs = -1;
            // Only the first PLAY records the board time; later PLAYs leave firstDiscPs unchanged.
            board.Player.CommandReceived += c =>
            {
                if (firstDiscPs < 0 && c.Kind == LdpCommandKind.Play) firstDiscPs = board.NowPs;
            };
            // The boot helper reads and advances board time through these delegates; its end
            // reason becomes "first PLAY" once the player has counted a PLAY. The speed defaults
            // to 1.0 when --boot-speed is absent.
            var boot = new FastBoot(
                () => board.NowPs,
                run => board.RunUntil(run),
                () => board.Player.PlayCount > 0 ? "first PLAY" : null,
                _o.BootSpeed ?? 1.0,
                20,
                () => firstDiscPs);
            long lastStep = startTicks;
            // A fast start-up begins with the tone and both feeder channels muted; FinishBoot
            // undoes all three.
            if (boot.Fast)
            {
                bootMute = true;
                disc.Feeder.SetChannel(1, false);
                disc.Feeder.SetChannel(2, false);
            }
            // Managed allocation over the run, for the summary.
            long allocatedAtStart = GC.GetTotalAllocatedBytes();

            Log($"running ({StartupClock.ProcessAgeMs():0} ms after the process start)");
            bool firstDiscPicture = false;
            while (running)
            {
                long now = clock.Ticks;
                // A gap of more than 1/15 s (about 67 ms) between the end of one iteration and the
                // start of the next counts as a scheduler stall.
                if (lastLoopAt != 0 && now - lastLoopAt > clock.TicksPerSecond / 15)
                {
                    schedulerStalls++;
                    Log($"loop was not scheduled for {clock.SecondsBetween(lastLoopAt, now) * 1000:0} ms");
                }
                double elapsed = clock.SecondsBetween(startTicks, now);
                // A value of 0 or less means no time limit.
                if (_o.MaxSeconds > 0 && elapsed >= _o.MaxSeconds)
                {
                    Log("--max-seconds reached");
                    break;
                }

                // All pending platform events are handled before the machine steps; a quit request
                // still finishes this pass up to front.Update.
                while (display.TryPollEvent(out var e))
                    if (HandleEvent(in e)) running = false;

                // Scripted input (--inject): handled like the events the
                // platform delivers.
                while (injectSchedule.TryTake(elapsed, out var inj))
                {
                    var injEvent = inj.ToPlatformEvent();
                    Log($"inject: {(inj.PadButton < 0 ? "key " + inj.Scancode : "pad button " + inj.PadButton)} {(inj.Down ? "down" : "up")}");
                    if (HandleEvent(in injEvent)) running = false;
                }

                front.Update();
                // Stops before stepping the machine once a quit was requested.
                if (!running) break;

                // The flag is consumed here, on the loop thread, so the PauseGate is only touched
                // from this loop.
                if (_pauseToggle)
                {
                    _pauseToggle = false;
                    pause.ToggleUser();
                }
                // Update reports a change of pause state; an open menu counts as a pause reason.
                if (pause.Update(front.MenuOpen, now))
                {
                    paused = pause.Paused;
                    disc.SetHostPaused(paused);
                    Log(front.MenuOpen ? "paused (menu)" : paused ? "paused" : "resumed");
                }
                // The tone stays muted while the menu is open, whether or not the pause changed.
                menuMute = front.MenuOpen;

                long machineStart = clock.Ticks;
                // The wall time since the last step, and the program time
                // the machine may run up to (paused time excluded).
                double wall = clock.SecondsBetween(lastStep, now);
                lastStep = now;
                if (!paused)
                {
                    // Program time is wall time since the loop start minus paused time, in
                    // picoseconds: 10 s run with 2 s paused gives 8e12.
                    var progPs = (long)(clock.SecondsBetween(startTicks, now) * 1e12)
                                 - (long)(pause.PausedTicks * 1e12 / clock.TicksPerSecond);
                    // Step returns true when the fast start-up ends; FinishBoot then restores
                    // sound and forces an overlay redraw.
                    if (boot.Step(wall, progPs))
                        FinishBoot();
                    leadClamps = boot.LagResets;
                }

                disc.Update();
                // Frames the service offers are taken and discarded; the picture comes from
                // player.TryGetCurrentFrame below.
                while (disc.TryTakeFrame(out _)) { }

                // The picture: the blank picture during the fast start-up,
                // while the player squelches its video or the board hides
                // the disc; the disc movie otherwise.
                bool squelched = boot.Fast || (!_o.NoSquelch && board.Player.VideoSquelched)
                    || EshVideo.HidesDisc(board.Misc);
                // The blank picture is submitted once, when blanking starts. When it ends,
                // shownFrame is reset so the next disc frame is submitted even if its number
                // equals the one shown before.
                if (squelched != squelchPicture)
                {
                    // State changes only: while blanking stays on, nothing more is submitted.
                    squelchPicture = squelched;
                    if (squelched)
                    {
                        display.SubmitI420(info.Width, info.Height, discImage, info.Width,
                            chromaNeutral, cw, chromaNeutral, cw);
                        dirty = true;
                    }
                    else shownFrame = -1;
                }

                long discStart = clock.Ticks;
                // Skipped while blanked, so a disc frame cannot overwrite the blank picture.
                if (!squelchPicture && player.TryGetCurrentFrame(out var vf))
                {
                    // A frame is submitted only when its number changes; repeats are not uploaded
                    // again.
                    if (vf.Number != shownFrame)
                    {
                        display.SubmitI420(vf.Width, vf.Height, vf.Y, vf.YStride, vf.U, vf.UStride, vf.V, vf.VStride);
                        shownFrame = vf.Number;
                        if (!firstDiscPicture)
                        {
                            firstDiscPicture = true;
                            Log($"startup: first disc picture {StartupClock.ProcessAgeMs():0} ms"
                                + $" after the process start (disc picture {vf.Number})");
                        }
                        dirty = true;
                    }
                    // Every frame taken is disposed, whether or not it was shown.
                    vf.Dispose();
                }

                // The overlay is redrawn only when the board's video changed, at most 60 times a
                // second, and never during the fast start-up.
                if (!boot.Fast && board.VideoVersion != overlayVersion
                                && now - lastOverlay >= clock.TicksPerSecond / 60)
                {
                    overlayVersion = board.VideoVersion;
                    lastOverlay = now;
                    RenderOverlay(board, display.Overlay, scale);
                    overlayRenders++;
                    dirty = true;
                }

                long screenshotStart = clock.Ticks;
                if (elapsed >= nextScreenshotAt)
                {
                    // Adding the interval keeps shots on a fixed schedule; if the loop falls
                    // behind, one shot is taken per iteration until caught up.
                    nextScreenshotAt += _o.ScreenshotEverySeconds;
                    // Bring the overlay up to date for the capture.
                    if (!boot.Fast)
                        RenderOverlay(board, display.Overlay, scale);
                    // shotBuffer is allocated on the first shot and reused for later ones.
                    SaveScreenshot(player, display, info, aspect, squelchPicture, ref shotBuffer,
                                   elapsed, ++shotIndex, board);
                    // With the menu open, the menu layer is saved as well.
                    if (front.MenuOpen)
                        menuLayer.SaveShot(_o.ScreenshotDirectory!, shotIndex, elapsed);
                }

                long presentStart = clock.Ticks;
                // A changed menu layer also needs a present.
                if (menuLayer.Sync(display))
                    dirty = true;
                // Presents after any change, and at least every quarter second even when nothing
                // changed.
                if (dirty || now - lastPresent > clock.TicksPerSecond / 4)
                {
                    display.Present();
                    lastPresent = now;
                    dirty = false;
                }

                if (_o.Verbose && elapsed >= nextStatusAt)
                {
                    // Status lines are spaced by 10 s of elapsed time, not by 10 s after the last
                    // line.
                    nextStatusAt += 10;
                    Log($"status: disc frame {board.Player.CurrentFrame}, fields {board.Fields}, "
                        + $"late {player.LateFrames}, skipped {player.SkippedFrames}, overlay renders "
                        + $"{overlayRenders}"
                        + (pump != null ? $", audio underruns {pump.Underruns}, resyncs {disc.Feeder.Resyncs}" : ""));
                }

                // Why an iteration stalled: the time of each stage.
                long iterationEnd = clock.Ticks;
                // An iteration over 1/15 s logs a breakdown by stage; each stage runs from one
                // timestamp to the next, so "events" also covers injection, the menu and pause
                // handling.
                if (iterationEnd - now > clock.TicksPerSecond / 15)
                {
                    longIterations++;
                    Log($"long loop iteration {clock.SecondsBetween(now, iterationEnd) * 1000:0}"
                        + $" ms: events {clock.SecondsBetween(now, machineStart) * 1000:0},"
                        + $" machine {clock.SecondsBetween(machineStart, discStart) * 1000:0},"
                        + $" picture {clock.SecondsBetween(discStart, screenshotStart) * 1000:0},"
                        + $" screenshot {clock.SecondsBetween(screenshotStart, presentStart) * 1000:0},"
                        + $" present {clock.SecondsBetween(presentStart, iterationEnd) * 1000:0}");
                }

                // Taken after the work, so the next stall check measures only the time outside
                // this iteration.
                lastLoopAt = clock.Ticks;
                // With the timer period at 1 ms, this sleep yields for about a millisecond per
                // pass.
                Thread.Sleep(1);
            }

            double ranSeconds = clock.SecondsBetween(startTicks, clock.Ticks);
            Log("shutting down");
            // Both rates guard against a zero run time, giving 0 instead of dividing by zero.
            double mbPerSecond = ranSeconds > 0
                ? (GC.GetTotalAllocatedBytes() - allocatedAtStart) / 1048576.0 / ranSeconds : 0;
            // TotalProcessorTime covers all threads since the process started, so the figure
            // includes start-up work and can pass 100 %.
            double cpuPercent = ranSeconds > 0
                ? Process.GetCurrentProcess().TotalProcessorTime.TotalSeconds / ranSeconds * 100
                : 0;
            if (player.DecoderError != null)
                Log("video decoder error: " + player.DecoderError.Message);
            if (pump?.Error is Exception audioError)
                Log("audio thread error: " + audioError.Message);

            var inv = CultureInfo.InvariantCulture;
            Log("---- run summary ----");
            // The invariant culture keeps decimal points in the summary regardless of the system
            // locale.
            Log(string.Create(inv, $"ran {ranSeconds:0.0} s; machine time {board.NowPs / 1e12:0.0} s, "
                + $"{board.Main.Cycles} Z80 cycles, {board.Fields} fields, catch-up limit hit "
                + $"{leadClamps}x"));
            Log(string.Create(inv, $"player: {board.Player.SearchCount} searches ({board.Player.FailedSearchCount} "
                + $"failed), {board.Player.PlayCount} PLAY, {board.Player.UnknownCommandCount} unknown commands, "
                + $"{board.PlayerPort.BytesTaken} command bytes, {board.PlayerPort.Strobes} status strobes; "
                + $"unmapped board accesses {board.UnmappedAccesses}"));
            foreach (var line in board.UnmappedLog)
                Log("  unmapped " + line);
            Log(string.Create(inv, $"picture: late {player.LateFrames}, skipped {player.SkippedFrames}; "
                + $"overlay renders {overlayRenders}"));
            if (pump != null)
                Log(string.Create(inv, $"audio: underruns {pump.Underruns}, chunks {pump.Chunks}, "
                    + $"smallest queue {pump.MinQueuedSeconds * 1000:0} ms, re-syncs "
                    + $"{disc.Feeder.Resyncs}, largest drift {disc.Feeder.MaxDriftSeconds * 1000:0} ms, "
                    + $"peak {pump.Peak * 100.0 / 32768.0:0} %"));
            Log(string.Create(inv, $"cpu: {cpuPercent:0.0} % of one core; managed allocation "
                + $"{mbPerSecond:0.00} MB/s; long loop iterations {longIterations}, scheduler "
                + $"stalls {schedulerStalls}"));
            // The pump is disposed before the output it was given, so it stops writing first; the
            // disc service and display are disposed as their scopes end.
            pump?.Dispose();
            audioOut?.Dispose();
            return 0;

            // Returns true when the event asks to quit.
            bool HandleEvent(in PlatformEvent e)
            {
                // A resize or expose marks the window for repainting even when the front end
                // ignores the event.
                if (e.Kind is PlatformEventKind.Resized or PlatformEventKind.Exposed)
                    dirty = true;
                switch (front.Process(in e))
                {
                    case FrontAction.Quit:
                        return true;
                    case FrontAction.Restart:
                        // The pending DIP switch plan is committed before the reset, so the
                        // restarted board sees the new settings.
                        dips?.Commit();
                        board.Reset();
                        dirty = true;
                        break;
                    case FrontAction.ToggleFullscreen:
                        display.Fullscreen = !display.Fullscreen;
                        // The menu is told the new state, so its fullscreen entry matches the
                        // window.
                        SessionSettings.FullscreenIs(front.Menu, display.Fullscreen);
                        dirty = true;
                        break;
                }
                return false;
            }

            // The fast start-up is over: sound back on, overlay redrawn.
            void FinishBoot()
            {
                bootMute = false;
                disc.Feeder.SetChannel(1, true);
                disc.Feeder.SetChannel(2, true);
                // -1 matches no board video version, so the next pass redraws the overlay that the
                // fast start-up skipped.
                overlayVersion = -1;
                Log($"start-up over ({boot.EndReason}): {board.NowPs / 1e12:0.0} s of program time ran in {boot.FastWallSeconds:0.0} s");
            }
        }
    }

    // --- helpers ---
    void RenderOverlay(EshBoard board, IOverlayCanvas canvas, int scale)
    {
        // The misc pair captured for the displayed field; used unless --interlace is "off".
        var f = board.FieldMisc;
        // off: render from the current misc value instead of the field's.
        if (_o.Interlace == "off")
            board.Video.RenderRgba(board.VideoMemory, board.Misc, canvas.Pixels, scale);
        else
            board.Video.RenderRgba(board.VideoMemory, f.Item1, f.Item2, canvas.Pixels, scale);
        // Marks the canvas as changed, so the display uploads it again.
        canvas.MarkDirty();
    }

    /// <summary>
    /// Used only for the verbose input log; unknown codes print as "code N".
    /// </summary>
    static string ArcadeName(int code) => code switch
    {
        0 => "up", 2 => "down", 1 => "left", 3 => "right",
        6 or 22 => "action", 21 => "action 2", 4 => "start", 23 => "start 2",
        9 => "coin 1", 10 => "coin 2", 14 => "test switch", 19 => "pause",
        _ => $"code {code}"
    };

    /// <summary>
    /// Called by the input mapper for each press and release; codes 6 and 22 both drive the action
    /// input.
    /// </summary>
    void OnArcade(EshBoard board, int code, bool down)
    {
        if (_o.Verbose)
            Log($"input: {ArcadeName(code)} {(down ? "down" : "up")} (disc frame {board.Player.CurrentFrame})");
        switch (code)
        {
            case 0: board.SetInput(EshInput.Up, down); break;
            case 2: board.SetInput(EshInput.Down, down); break;
            case 1: board.SetInput(EshInput.Left, down); break;
            case 3: board.SetInput(EshInput.Right, down); break;
            case 6: case 22: board.SetInput(EshInput.Action, down); break;
            case 21: board.SetInput(EshInput.Action2, down); break;
            case 4: board.SetInput(EshInput.Start1, down); break;
            case 23: board.SetInput(EshInput.Start2, down); break;
            case 9: board.SetInput(EshInput.Coin1, down); break;
            case 10: board.SetInput(EshInput.Coin2, down); break;
            case 14:
                // Only the press counts; the release of code 14 does nothing.
                if (down)
                {
                    // Each press toggles the test switch and restarts
                    // the board.
                    bool testOn = !board.GetInput(EshInput.Test);
                    board.SetInput(EshInput.Test, testOn);
                    board.Reset();
                    Log("test mode " + (testOn
                        ? "ON (the TEST MENU comes up; stick up/down and the action button choose, DIP-SW SET holds ships and coins)"
                        : "OFF") + ": the board was restarted");
                }
                break;
            // Only a press sets the flag; the main loop applies it on its next pass.
            case 19: if (down) _pauseToggle = true; break;
        }
    }

    /// <summary>A screenshot of the picture as it is presented, disc
    /// frame and overlay composited.  The file name gives the shot
    /// index and the time since the engine loop began.</summary>
    void SaveScreenshot(DiscVideoPlayer player, IDisplay display, VideoInfo info, double aspect,
                        bool squelched, ref byte[]? buffer, double elapsed, int index, EshBoard board)
    {
        // The overlay canvas holds whatever the last RenderOverlay drew.
        var canvas = display.Overlay;
        // The shot keeps the video height and takes its width from the aspect: 480 at 4:3 gives
        // 640.
        int h = info.Height, w = (int)Math.Round(h * aspect);
        // RGB, three bytes per pixel; the buffer is reused through the ref parameter.
        buffer ??= new byte[w * h * 3];
        VideoFrame? vf = null;
        try
        {
            // While blanked, no frame is taken, so vf stays null and only the overlay is
            // composited over an empty picture.
            if (!squelched) player.TryGetCurrentFrame(out vf);
            if (vf != null)
                Compositor.Compose(vf.Y, vf.U, vf.V, vf.Width, vf.Height,
                                   canvas.Pixels, canvas.Width, canvas.Height, w, h, buffer);
            else
                Compositor.Compose(ReadOnlySpan<byte>.Empty, ReadOnlySpan<byte>.Empty,
                                   ReadOnlySpan<byte>.Empty, 0, 0,
                                   canvas.Pixels, canvas.Width, canvas.Height, w, h, buffer);
            // Shot 7 at 12.34 s is named shot_007_012.3s.png.
            string path = Path.Combine(_o.ScreenshotDirectory!,
                string.Create(CultureInfo.InvariantCulture, $"shot_{index:000}_{elapsed:000.0}s.png"));
            // The RGB buffer is encoded with three channels per pixel.
            File.WriteAllBytes(path, PngEncoder.Encode(w, h, buffer, 3));
            // Logs the disc frame, the video frame captured ("none" while blanked) and whether the
            // picture was blanked.
            Log($"screenshot {Path.GetFileName(path)} (disc frame {board.Player.CurrentFrame}, shown "
                + $"video frame {vf?.Number.ToString() ?? "none"}, "
                + (squelched ? "search blanking" : "video") + ")");
        }
        finally { vf?.Dispose(); }
    }
}
