/*
 * Loads the M.A.C.H. 3 ROM set and the disc's frame file, opens the disc video and optional audio,
 * builds the board around a disc transport, and then drives everything from one polling loop until
 * quit or a time limit. Each pass polls platform and injected input, advances the board by wall
 * time less paused time (through FastBoot during start-up), chooses between a blank sheet and the
 * current disc picture, redraws the overlay on new fields and presents. Sound runs apart from the
 * loop: an AudioPump feeds the device from the disc feeder and a mixer whose extra source renders
 * the sound board, muted by flags the loop sets. Input reaches the board through OnArcade, which
 * turns arcade codes into switch states or a pause request the loop consumes. After the loop,
 * counters from the board, player and pump are written as a run summary.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

using RennoRex.App.Audio;
using RennoRex.App.Cli;
using RennoRex.App.Disc;
using RennoRex.App.Graphics;
using RennoRex.App.Input;
using RennoRex.Boards.Mach3;
using RennoRex.Laserdisc;
using RennoRex.Machine.Roms;
using RennoRex.Platform;
using RennoRex.Video;

namespace RennoRex.App.Rom;

/// <summary>
/// The front-end for M.A.C.H. 3: runs the board against the disc's video and audio, presents the
/// disc picture under the board's overlay, mixes the sound board with the disc audio and logs a
/// summary of the run.
/// </summary>
public sealed class Mach3Engine
{
    /// <summary>
    /// The parsed command line, read at every stage: paths, timing, window, audio, screenshot and
    /// verbosity options.
    /// </summary>
    private readonly AppOptions _o;

    public Mach3Engine(AppOptions options) => _o = options;

    /// <summary>
    /// Taken when the engine is constructed, so Log stamps count seconds from construction, while
    /// StartupClock reports the age since the process start separately.
    /// </summary>
    private readonly long _startTicks = Stopwatch.GetTimestamp();
    /// <summary>
    /// Set by OnArcade when the pause code is pressed and cleared by the main loop, which then
    /// toggles the PauseGate; the input callback only raises the flag and never touches the gate.
    /// </summary>
    private bool _pauseToggle;

    /// <summary>
    /// Timer-resolution control: the run asks for a 1 ms timer resolution at start and gives it
    /// back on exit, so the loop's Sleep(1) returns promptly.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint ms);
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint ms);

    /// <summary>
    /// Each line is prefixed with elapsed seconds, right-aligned in seven characters with three
    /// decimals, e.g. 2.5 s gives "[  2.500] ...".
    /// </summary>
    private void Log(string message)
    {
        double seconds = (Stopwatch.GetTimestamp() - _startTicks) / (double)Stopwatch.Frequency;
        Console.WriteLine($"[{seconds,7:0.000}] {message}");
    }

    /// <summary>
    /// The timer request is paired with the release in finally, so it is given back on every exit
    /// path; a missing winmm.dll is ignored and the run continues at the default resolution. Exit
    /// codes: whatever RunCore returns, 3 for a ROM load failure after printing its report, the
    /// classified code for exceptions ExitCodes treats as expected; any other exception propagates
    /// after finally.
    /// </summary>
    public int Run()
    {
        try { timeBeginPeriod(1); }
        catch (DllNotFoundException) { }
        try
        {
            return RunCore();
        }
        catch (RomLoadException ex)
        {
            Console.Error.WriteLine(ex.Result.FormatReport());
            return 3;
        }
        catch (Exception ex) when (ExitCodes.IsExpected(ex))
        {
            Console.Error.WriteLine("Error: " + ex.Message);
            return ExitCodes.Classify(ex);
        }
        finally
        {
            try { timeEndPeriod(1); }
            catch (DllNotFoundException) { }
        }
    }

    /// <summary>Board options from the command line: CPU clock, fixed search time (0.9 s by
    /// default) and the game's DIP settings.</summary>
    public static Mach3Options BuildBoardOptions(AppOptions o)
    {
        // Only values that were given override the defaults of a fresh Mach3Options: 4.77 MHz
        // becomes 4 770 000 Hz, and a search time of 1500 ms becomes a fixed 1.5 s. The DIP value
        // is the first entry of the settings plan, used only when GameSettings returns a plan.
        var options = new Mach3Options();
        if (o.CpuMHz is { } mhz) options.CpuClockHz = (long)Math.Round(mhz * 1_000_000d);
        options.Timing = PlayerTiming.Fixed(o.SearchMs is { } ms ? ms / 1000d : 0.9);
        var plan = GameSettings.Plan(o, "mach3");
        if (plan != null) options.Dip = plan.Effective[0];
        return options;
    }

    private int RunCore()
    {
        Log($"startup: the engine starts {StartupClock.ProcessAgeMs():0} ms after the process start");

        // The start-up checks return before anything is opened: 3 when the frame or video file is
        // missing, 2 when the --inject schedule cannot be parsed.
        string framePath = Path.GetFullPath(_o.FrameFilePath);
        if (!File.Exists(framePath)) { Console.Error.WriteLine("Frame file not found: " + framePath); return 3; }
        string? sdlDir = _o.SdlDirectory is null ? null : Path.GetFullPath(_o.SdlDirectory);

        InjectSchedule inject;
        try { inject = InjectSchedule.Parse(_o.Inject); }
        catch (FormatException ex) { Console.Error.WriteLine("--inject: " + ex.Message); return 2; }

        Mach3Roms roms = Mach3Game.LoadRoms(Path.GetFullPath(_o.RomsPath));
        // The count in the log line is the total of the file lists over every region of the game
        // definition.
        Log($"ROM set 'mach3' (M.A.C.H. 3) loaded (all {Mach3Game.Definition.Regions.Sum(r => r.Files.Count)} files, checksums match)");

        FrameFile frameFile = FrameFile.Load(framePath);
        // DiscLocation yields the video path, optional index and audio paths and the first disc
        // frame; only the video is required to go on.
        DiscLocation location = DiscLocation.Locate(framePath, frameFile, null);
        if (!File.Exists(location.VideoPath)) { Console.Error.WriteLine("Video file not found: " + location.VideoPath); return 3; }
        Log($"disc video: {Path.GetFileName(location.VideoPath)} (frame file says first disc frame {location.StartFrame})"
            + (location.IndexPath is null ? " (no index file: scanning the video)" : "")
            + (location.AudioPath is null ? "; no audio file" : $"; audio {Path.GetFileName(location.AudioPath)}"));

        // Index caches go under the write directory's index-cache folder when one is given,
        // otherwise under ace/index-cache in the user's local application data.
        string? persistDir = _o.WriteDirectory != null ? Path.Combine(Path.GetFullPath(_o.WriteDirectory), "index-cache")
                           : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ace", "index-cache");
        IFrameSource source = DiscOpener.Open(location.VideoPath, location.IndexPath, persistDir, Log);

        // The override wraps the source, and info is read after it, so the frame map, the log and
        // the player all see the overridden rate.
        if (_o.Fps != null) { Rational rate = DiscOpener.ParseRate(_o.Fps); Log($"frame rate overridden: {source.Info.FrameRate} -> {rate}"); source = new RateOverrideSource(source, rate); }

        VideoInfo info = source.Info;
        var boardOptions = BuildBoardOptions(_o);
        // The map converts disc frame numbers to file frame numbers as round((disc - Offset) x
        // Scale); with offset 100 and scale 1, disc frame 150 is file frame 50. A warning about
        // the mapping is logged but does not stop the run.
        FrameMap map = FrameMap.ForMach3(info, _o.FrameOffset, _o.FrameScale, out string? mapWarning);
        Log($"frame mapping: file = round((disc - {map.Offset}) x {map.Scale}) [{map.Profile}]; disc frames below {map.Offset} show picture 0");
        if (mapWarning != null) Log("WARNING: " + mapWarning);
        double fps = (double)info.FrameRate.Num / info.FrameRate.Den;
        double aspect = (double)info.DisplayAspectRatio.Num / info.DisplayAspectRatio.Den;
        Log($"video {info.Width}x{info.Height} {fps:0.###} fps, {info.FrameCount} frames, aspect {aspect:0.###}");

        // The overlay is the board's 256x240 picture at an integer scale from the overlay width:
        // 800 gives 800/256 = 3 (768x720), anything under 256 is raised to 1, and the default is
        // 3.
        int scale = _o.OverlayWidth > 0 ? Math.Max(1, _o.OverlayWidth / 256) : 3;
        int overlayW = 256 * scale, overlayH = 240 * scale;

        int winH, winW;
        // An explicit window width takes width and height as given; otherwise the height is 720
        // times the window scale, at least 120, and the width follows the disc aspect, e.g. 4:3 at
        // scale 1 gives 960x720.
        if (_o.WindowWidth > 0) { winW = _o.WindowWidth; winH = _o.WindowHeight; }
        else
        {
            winH = Math.Max(120, (int)Math.Round(720 * (_o.WindowScaleGiven ? _o.WindowScale : 1d)));
            winW = (int)Math.Round(winH * aspect);
        }

        var player = new DiscVideoPlayer(source, null, 8, true);
        using var display = PlatformFactory.CreateDisplay(new DisplayOptions
        {
            Title = "ACE - M.A.C.H. 3", WindowWidth = winW, WindowHeight = winH, Fullscreen = _o.Fullscreen,
            ShowCursor = _o.ShowCursor, VSync = _o.VSync,
            DisplayAspect = aspect, OverlayWidth = overlayW, OverlayHeight = overlayH,
            NativeLibraryDirectory = sdlDir,
        });
        Log($"SDL3: {PlatformLibrary.LoadedFrom}");

        // Audio: the sound board playing into the mixer, plus the disc's stereo file if present. If
        // the device cannot be opened the game still runs, silent.
        IAudioOut? audioOut = null;
        if (!_o.NoAudio)
        {
            try
            {
                audioOut = PlatformFactory.CreateAudio(new AudioOptions
                {
                    SampleRate = 48000, Channels = 2,
                    NativeLibraryDirectory = sdlDir, StartPaused = false,
                });
                // Volume is set on the device before the optional WAV tap wraps it; from then on
                // audioOut is the wrapper, so later volume changes, the pump and disposal all go
                // through it.
                audioOut.Volume = (float)_o.Volume;
                string? wav = Environment.GetEnvironmentVariable("ACE_DEBUG_WAV");
                if (!string.IsNullOrEmpty(wav)) audioOut = new WavTapAudioOut(audioOut, wav);
            }
            catch (PlatformException ex) { Log($"WARNING: no audio device ({ex.Message}); running silent"); }
        }

        // The disc's audio, only when there is a device to play it on.
        DiscAudio? disc = null;
        // Without a device the disc audio is never opened; open failures of the listed kinds are
        // logged and the run goes on with the sound board only.
        if (location.AudioPath != null && audioOut != null)
        {
            try { disc = DiscAudio.Open(location.AudioPath, 48000); }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException or UnauthorizedAccessException)
            { Log($"WARNING: disc audio not available: {ex.Message}"); }
        }
        // Every rate in the audio chain is 48 000 Hz: the device, the disc audio, the mixer, the
        // service and the sound-board render.
        var mixer = new SoundMixer(48000, 16);
        using var service = new DiscService(player, disc, 0, location.BasePath, 48000,
            audioOffsetSeconds: _o.AudioOffsetMs / 1000d, log: Log);
        // Unless --disc-stereo is given, the disc's two channels are folded to mono with the
        // configured fold gain in dB.
        service.Feeder.FoldToMono = !_o.DiscStereo;
        service.Feeder.FoldGainDb = _o.FoldGainDb;
        // The board reaches the disc only through this transport, which pairs the service with the
        // frame map built above.
        var transport = new DiscServiceTransport(service, map);

        var board = new Mach3Board(roms, transport, boardOptions);
        Log($"board: 8088 {boardOptions.CpuClockHz / 1e6:0.###} MHz, field every {boardOptions.FieldPeriodNum / (double)boardOptions.FieldPeriodDen * 1000:0.###} ms, search {boardOptions.Timing.BaseSearchSeconds * 1000:0} ms");

        // The sound board is muted during a fast start-up and while the menu is open.
        bool bootMute = false, menuMute = false;
        // The lambda captures the bootMute and menuMute variables, not their values, so the loop's
        // later assignments take effect on the next render without re-registering.
        mixer.ExtraSource = stereo => board.Sound.Render(stereo, 48000, boardOptions.SoundVolume, bootMute || menuMute);

        board.SoundCommandSent += cmd =>
        {
            // Commands 0x00 and 0xff are left out of the verbose log.
            if (_o.Verbose && cmd != 0x00 && cmd != 0xff)
                Log($"sound command {cmd:X2} (disc frame {board.Player.CurrentFrame})");
        };

        AudioPump? pump = null;
        // The pump starts only when a device exists; its queue is capped at 0.08 s, which is 3840
        // sample frames at 48 kHz.
        if (audioOut != null) { pump = new AudioPump(audioOut, service.Feeder, mixer, queueLimitSeconds: 0.08); pump.Start(); }

        // The modelled search time is the difference of the player's start and end stamps in
        // picoseconds; dividing by 1e9 gives milliseconds.
        board.Player.SearchFinished += r =>
            Log($"player: search {r.Frame} {(r.Success ? "done" : "FAILED")}, {(board.Player.SearchEndPs - board.Player.SearchStartPs) / 1e9:0} ms modelled");
        board.Player.CommandReceived += c => { if (c.Kind == LdpCommandKind.Play) Log("player: PLAY"); };
        board.PlayerPort.CommandTaken += (code, name) =>
        {
            // Outside verbose mode only search ends and PLAY are logged.
            if (_o.Verbose || name.StartsWith("SEARCH end", StringComparison.Ordinal) || name == "PLAY") Log($"player: {name} (disc frame {board.Player.CurrentFrame})");
        };

        var bindings = _o.ResolvedBindings ?? BindingTable.Default("mach3", 80);
        // Press and release both go to OnArcade with down set to match, so a board switch follows
        // the held state of its binding.
        var mapper = new InputMapper(code => OnArcade(board, code, true), code => OnArcade(board, code, false), bindings, Log);
        var front = new InputFront(bindings, mapper, Log, null);
        var menuLayer = new MenuLayer(front.Menu, _o.TtfDirectory, _o.SdlDirectory, _o.UiFont);
        front.Menu.Configure(audioOut is not null, true, true);
        // Volume changes from the menu reach the device when there is one and are ignored
        // otherwise.
        SessionSettings.Begin(front.Menu, _o.Volume, display.Fullscreen, v => { if (audioOut is not null) audioOut.Volume = (float)v; });
        // DIP changes from the menu are written to the board's options at once; Commit is called
        // when the front end asks for a restart.
        var dips = DipMenuSession.Attach("mach3", _o, front.Menu, b => { board.Options.Dip = b[0]; }, Log);
        foreach (var (id, name) in display.Input.Gamepads) Log($"gamepad: {name}");

        // The blank pictures: black for search blanking, dark blue while the video board shows no disc.
        int cw = (info.Width + 1) / 2, ch = (info.Height + 1) / 2;
        // Chroma planes are half size in each direction, rounded up: 720x480 gives 360x240, and an
        // odd width of 721 gives 361. Luma 0x10 with chroma 0x80 is black in limited-range YUV.
        // These sheets are allocated once and resubmitted whenever the blanking state changes.
        byte[] blank = new byte[info.Width * info.Height];
        Array.Fill(blank, (byte)0x10);
        byte[] neutralChroma = new byte[cw * ch];
        Array.Fill(neutralChroma, (byte)0x80);
        byte[] blueY = new byte[info.Width * info.Height];
        byte[] blueU = new byte[cw * ch];
        byte[] blueV = new byte[cw * ch];
        Array.Fill(blueY, (byte)93); Array.Fill(blueU, (byte)177); Array.Fill(blueV, (byte)112);

        var clock = MonotonicClock.Instance;
        long gameStart = clock.Ticks, lastPresent = 0;
        var pause = new PauseGate();
        bool paused = false;
        // -1 means no disc picture is on screen, so the next frame from the player is submitted
        // whatever its number.
        int displayedDiscFrame = -1;
        bool wasBlanked = false, wasBlue = false;
        // Zero in lastLoopTicks marks the first pass, which skips the stall check.
        long lastOverlayTicks = 0, lastLoopTicks = 0;
        long overlayVersion = -1;   // the board's field counter when the overlay was last drawn
        long overlayRenders = 0;
        // Set by anything that changes what is on screen; the present step clears it.
        bool dirty = true;
        bool quit = false;
        // Without a screenshot directory the first due time is double.MaxValue, so the screenshot
        // step never fires.
        double nextShot = _o.ScreenshotDirectory is not null ? _o.ScreenshotEverySeconds : double.MaxValue;
        byte[]? shotBuffer = null;
        if (_o.ScreenshotDirectory != null) Directory.CreateDirectory(_o.ScreenshotDirectory);
        // Verbose status lines fall due every 10 s of game time, starting at 10 s.
        double nextStatus = 10;
        int shotIndex = 0;
        long schedulerStalls = 0, slowIterations = 0, lagResets = 0;

        // The machine time of the first PLAY command: the start of the disc picture.
        long firstDiscPs = -1;
        // Only the first PLAY is recorded; after that firstDiscPs stays fixed and is what FastBoot
        // reads as its end event time.
        board.Player.CommandReceived += c => { if (firstDiscPs < 0 && c.Kind == LdpCommandKind.Play) firstDiscPs = board.NowPs; };

        // The start-up boot: --boot-speed overrides the default (8), bounded at 20 s of wall time.
        var boot = new FastBoot(() => board.NowPs, board.RunUntil,
            () => board.Player.PlayCount > 0 ? "first PLAY" : null, speed: _o.BootSpeed ?? 8d, maxWallSeconds: 20d,
            endEventPs: () => firstDiscPs);
        long lastStepTicks = gameStart;
        // During a fast boot the sound board is muted and feeder channels 1 and 2 are switched
        // off, so sped-up machine time makes no sound; EndBoot undoes both.
        if (boot.Fast) { bootMute = true; service.Feeder.SetChannel(1, false); service.Feeder.SetChannel(2, false); }
        long allocStart = GC.GetTotalAllocatedBytes();
        bool firstDiscPictureLogged = false;
        Log($"running ({StartupClock.ProcessAgeMs():0} ms after the process start)");

        // Besides restoring sound, EndBoot puts overlayVersion back to its initial -1, so the
        // overlay, never drawn during the fast boot, is treated as stale.
        void EndBoot()
        {
            bootMute = false;
            service.Feeder.SetChannel(1, true);
            service.Feeder.SetChannel(2, true);
            overlayVersion = -1;
            Log($"start-up over ({boot.EndReason}): {board.NowPs / 1e12:0.0} s of program time ran in {boot.FastWallSeconds:0.0} s");
        }

        // Returns true only for Quit. Resized and Exposed mark the screen dirty before the front
        // end sees the event. On Restart, pending DIP changes are committed before the board
        // reset.
        bool Handle(in PlatformEvent e)
        {
            if (e.Kind is PlatformEventKind.Resized or PlatformEventKind.Exposed) dirty = true;
            switch (front.Process(in e))
            {
                case FrontAction.Quit:
                    return true;
                case FrontAction.Restart:
                    dips?.Commit();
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

        PlatformEvent platformEvent = default;
        VideoFrame? frame = null;
        while (!quit)
        {
            long now = clock.Ticks;
            // A gap of more than 1/15 s (about 67 ms) since the previous pass ended counts as a
            // scheduler stall.
            if (lastLoopTicks != 0 && now - lastLoopTicks > clock.TicksPerSecond / 15)
            {
                schedulerStalls++;
                Log($"loop was not scheduled for {clock.SecondsBetween(lastLoopTicks, now) * 1000:0} ms");
            }
            double gameSeconds = clock.SecondsBetween(gameStart, now);

            // gameSeconds is wall time from the start with paused time included, so --max-seconds
            // ends the run after that much real time.
            if (_o.MaxSeconds > 0 && gameSeconds >= _o.MaxSeconds) { Log("--max-seconds reached"); break; }

            // Input: the platform's event queue, then the injected events that are due.
            while (display.TryPollEvent(out platformEvent))
                if (Handle(in platformEvent)) quit = true;
            // Injected events fall due by game seconds and go through the same Handle as real
            // ones; a quit from either is acted on only after front.Update, so the rest of both
            // queues is still handled.
            while (inject.TryTake(gameSeconds, out InjectEvent injected))
            {
                PlatformEvent injectedEvent = injected.ToPlatformEvent();
                Log($"inject: {(injected.PadButton < 0 ? "key " + injected.Scancode : "pad button " + injected.PadButton)} {(injected.Down ? "down" : "up")}");
                if (Handle(in injectedEvent)) quit = true;
            }

            front.Update();
            if (quit) break;

            // The pause request from OnArcade is consumed here, once, before the gate updates.
            if (_pauseToggle) { _pauseToggle = false; pause.ToggleUser(); }

            // Update returns true only when the paused state changes; the service is then told the
            // host's new pause state.
            if (pause.Update(front.MenuOpen, now))
            {
                paused = pause.Paused;
                service.SetHostPaused(paused);
                Log(front.MenuOpen ? "paused (menu)" : paused ? "paused" : "resumed");
            }

            menuMute = front.MenuOpen;

            // The machine, advanced by the wall time since the last pass, less the time spent paused.
            long tMachine = clock.Ticks;
            // elapsedSeconds and lastStepTicks are updated even while paused, so the paused
            // stretch is never handed to boot.Step as one large step after resuming.
            var elapsedSeconds = clock.SecondsBetween(lastStepTicks, now);
            lastStepTicks = now;
            if (!paused)
            {
                // The machine target in picoseconds is wall time since start minus accumulated
                // paused time: 10 s since start with 2 s paused gives 8e12 ps. Step returns true
                // on the pass where the fast boot ends.
                long wallPs = (long)(clock.SecondsBetween(gameStart, now) * 1e12) - (long)(pause.PausedTicks * 1e12 / clock.TicksPerSecond);
                if (boot.Step(elapsedSeconds, wallPs)) EndBoot();
                lagResets = boot.LagResets;
            }
            service.Update();

            // Frames queued by the service are taken and discarded; the picture shown is read from
            // the player below.
            while (service.TryTakeFrame(out _)) { }

            // Blanking: black while the fast boot runs or the player squelches the picture, dark blue
            // while the video board is on but shows no disc.
            bool squelch = !_o.NoSquelch && board.Player.VideoSquelched;
            // blue implies blanked, since it needs !ShowsDisc, which leaves three states: disc
            // picture, black sheet, dark blue sheet. --no-squelch makes the player's squelch
            // ignored.
            bool blue = !boot.Fast && !squelch && board.VideoOn && !board.ShowsDisc;
            bool blanked = boot.Fast || squelch || !board.ShowsDisc || !board.VideoOn;
            // A sheet is submitted only when the state changes, not on every pass. Leaving
            // blanking resets displayedDiscFrame, so the next disc picture is submitted even if
            // its number matches the one shown before.
            if (blanked != wasBlanked || blue != wasBlue)
            {
                wasBlanked = blanked;
                wasBlue = blue;
                if (blanked)
                {
                    if (blue)
                        display.SubmitI420(info.Width, info.Height, blueY, info.Width, blueU, cw, blueV, cw);
                    else
                        display.SubmitI420(info.Width, info.Height, blank, info.Width, neutralChroma, cw, neutralChroma, cw);
                    dirty = true;
                }
                else displayedDiscFrame = -1;
            }

            // Present the disc picture when it changes.
            long tVideo = clock.Ticks;
            // frame is reused across passes through out and disposed on every pass that got one.
            if (!wasBlanked && player.TryGetCurrentFrame(out frame))
            {
                // Only a new frame number is submitted; reading the same frame again just disposes
                // it.
                if (frame!.Number != displayedDiscFrame)
                {
                    display.SubmitI420(frame.Width, frame.Height, frame.Y, frame.YStride, frame.U, frame.UStride, frame.V, frame.VStride);
                    displayedDiscFrame = frame.Number;
                    if (!firstDiscPictureLogged)
                    {
                        firstDiscPictureLogged = true;
                        Log($"startup: first disc picture {StartupClock.ProcessAgeMs():0} ms after the process start (disc picture {frame.Number})");
                    }
                    dirty = true;
                }
                frame.Dispose();
            }

            // The overlay is redrawn when the board has run a new field, at most 60 times a second.
            if (!boot.Fast && board.Fields != overlayVersion
                && now - lastOverlayTicks >= clock.TicksPerSecond / 60)
            {
                // Reached outside the fast boot when the field counter moved and at least 1/60 s
                // passed since the last redraw, so fields arriving faster are merged into one
                // redraw.
                overlayVersion = board.Fields;
                lastOverlayTicks = now;
                RenderOverlay(board, display.Overlay, scale);
                overlayRenders++;
                dirty = true;
            }

            // Periodic screenshot.
            long tShot = clock.Ticks;
            // nextShot advances by one interval per shot, so a late loop takes one shot per pass
            // until caught up instead of skipping due times. The overlay is re-rendered first so
            // the shot matches the latest field, and with the menu open a menu image is saved
            // under the same index.
            if (gameSeconds >= nextShot)
            {
                nextShot += _o.ScreenshotEverySeconds;
                if (!boot.Fast) RenderOverlay(board, display.Overlay, scale);
                SaveScreenshot(player, display, info, aspect, wasBlanked, wasBlue, ref shotBuffer, gameSeconds, ++shotIndex, board);
                if (front.MenuOpen) menuLayer.SaveShot(_o.ScreenshotDirectory!, shotIndex, gameSeconds);
            }

            long tPresent = clock.Ticks;
            // A menu change also counts as a change to present.
            if (menuLayer.Sync(display)) dirty = true;
            // Present on every change, and at least four times a second.
            if (dirty || now - lastPresent > clock.TicksPerSecond / 4) { display.Present(); lastPresent = now; dirty = false; }

            if (_o.Verbose && gameSeconds >= nextStatus)
            {
                nextStatus += 10;
                Log($"status: disc frame {board.Player.CurrentFrame}, fields {board.Fields}, late {player.LateFrames}, skipped {player.SkippedFrames}, overlay renders {overlayRenders}"
                    + (pump is null ? "" : $", audio underruns {pump.Underruns}, resyncs {service.Feeder.Resyncs}"));
            }

            long tDone = clock.Ticks;
            // A pass longer than 1/15 s is logged with its split: the machine span also covers
            // blanking, the picture span covers the overlay, and the present span covers the menu
            // sync and the status line.
            if (tDone - now > clock.TicksPerSecond / 15)
            {
                slowIterations++;
                Log($"long loop iteration {clock.SecondsBetween(now, tDone) * 1000:0} ms: events {clock.SecondsBetween(now, tMachine) * 1000:0}, machine {clock.SecondsBetween(tMachine, tVideo) * 1000:0}, picture {clock.SecondsBetween(tVideo, tShot) * 1000:0}, screenshot {clock.SecondsBetween(tShot, tPresent) * 1000:0}, present {clock.SecondsBetween(tPresent, tDone) * 1000:0}");
            }
            // Stamped after the pass's work, so the next stall check measures only the sleep and
            // scheduling gap.
            lastLoopTicks = clock.Ticks;

            // With the 1 ms timer resolution requested in Run, this yields about a millisecond per
            // pass.
            Thread.Sleep(1);
        }

        double seconds = clock.SecondsBetween(gameStart, clock.Ticks);
        Log("shutting down");
        // Both rates are per wall second and guarded against zero: 120 MB allocated over 60 s
        // gives 2 MB/s; 30 s of process CPU over 60 s gives 50 %, and several busy threads can
        // push it past 100 %.
        double allocMb = seconds > 0 ? (GC.GetTotalAllocatedBytes() - allocStart) / 1048576.0 / seconds : 0;
        double cpuPercent = seconds > 0 ? Process.GetCurrentProcess().TotalProcessorTime.TotalSeconds / seconds * 100 : 0;
        if (player.DecoderError != null) Log("video decoder error: " + player.DecoderError.Message);
        if (pump?.Error != null) Log("audio thread error: " + pump.Error.Message);
        var inv = CultureInfo.InvariantCulture;
        var playerHw = board.Player;
        Log("---- run summary ----");
        Log(string.Create(inv, $"ran {seconds:0.0} s; machine time {board.NowPs / 1e12:0.0} s, {board.Main.Cycles} 8088 cycles, {board.Fields} fields, catch-up limit hit {lagResets}x"));
        Log(string.Create(inv, $"player: {playerHw.SearchCount} searches ({playerHw.FailedSearchCount} failed), {playerHw.PlayCount} PLAY, {playerHw.UnknownCommandCount} unknown commands, {board.PlayerPort.WordsTaken} command words, {board.PlayerPort.BlocksRead} data blocks read; unmapped board accesses {board.UnmappedAccesses}"));
        foreach (var u in board.UnmappedLog) Log("  unmapped " + u);
        Log(string.Create(inv, $"sound board: {board.Sound.Commands} commands, {board.Sound.AyWrites} AY writes, {board.Sound.DacWrites} DAC writes, {board.Sound.Speech.Frames} speech frames, {board.Sound.Ticks} ticks; unmapped {board.Sound.DacUnmapped} / {board.Sound.MusicUnmapped}"));
        Log(string.Create(inv, $"picture: late {player.LateFrames}, skipped {player.SkippedFrames}; overlay renders {overlayRenders}"));
        // Peak is scaled against 32768, the 16-bit full scale, so 16384 shows as 50 %.
        if (pump is not null) Log(string.Create(inv, $"audio: underruns {pump.Underruns}, chunks {pump.Chunks}, smallest queue {pump.MinQueuedSeconds * 1000:0} ms, re-syncs {service.Feeder.Resyncs}, largest drift {service.Feeder.MaxDriftSeconds * 1000:0} ms, peak {pump.Peak * 100.0 / 32768:0} %"));
        Log(string.Create(inv, $"cpu: {cpuPercent:0.0} % of one core; managed allocation {allocMb:0.00} MB/s; long loop iterations {slowIterations}, scheduler stalls {schedulerStalls}"));
        // The pump is disposed before the device it writes to; the display and service are
        // disposed at the end of the method through their using declarations.
        pump?.Dispose();
        audioOut?.Dispose();
        return 0;
    }

    /// <summary>
    /// Turns the board's overlay state into a display canvas: while the picture is suppressed it is
    /// blank, otherwise it is rendered from the snapshot and the current colour map. <paramref name="scale"/>
    /// is the integer pixel scale, so the canvas carries its own size with no second set of numbers
    /// to keep in step.
    /// </summary>
    private static void RenderOverlay(Mach3Board board, IOverlayCanvas canvas, int scale)
    {
        // A board with video off gets a cleared canvas rather than a stale picture; MarkDirty is
        // called in both cases.
        if (!board.VideoOn)
            canvas.Pixels.Clear();
        else
            board.Video.RenderRgba(board.SnapshotTiles, board.SnapshotForeground, board.SnapshotColour, board.SnapshotControl, canvas.Pixels, scale);
        canvas.MarkDirty();
    }

    /// <summary>
    /// Used only for verbose input logging; unlisted codes print as "code N".
    /// </summary>
    private static string ArcadeName(int code) => code switch
    {
        1 => "left", 3 => "right",
        0 => "up", 2 => "down",
        6 => "fire", 21 => "fire 2",
        20 => "select",
        4 => "start", 23 => "start 2",
        9 => "coin 1", 10 => "coin 2",
        14 => "test switch", 19 => "pause",
        _ => "code " + code,
    };

    /// <summary>
    /// Routes one arcade code to the board. The switches are held for as long as their key is held.
    /// </summary>
    private void OnArcade(Mach3Board board, int code, bool down)
    {
        // Codes without a case are logged in verbose mode and otherwise ignored.
        if (_o.Verbose) Log($"input: {ArcadeName(code)} {(down ? "down" : "up")} (disc frame {board.Player.CurrentFrame})");
        switch (code)
        {
            case 1: board.SetInput(Mach3Input.Left, down); break;
            case 3: board.SetInput(Mach3Input.Right, down); break;
            case 0: board.SetInput(Mach3Input.Up, down); break;
            case 2: board.SetInput(Mach3Input.Down, down); break;
            case 6: board.SetInput(Mach3Input.Fire, down); break;
            case 21: board.SetInput(Mach3Input.Fire2, down); break;
            case 20: board.SetInput(Mach3Input.Select, down); break;
            case 4: board.SetInput(Mach3Input.Start1, down); break;
            case 23: board.SetInput(Mach3Input.Start2, down); break;
            case 9: board.SetInput(Mach3Input.Coin1, down); break;
            case 10: board.SetInput(Mach3Input.Coin2, down); break;
            case 14:
                // Test mode toggles on each press.
                if (down)
                {
                    // Only the press toggles; the release is ignored, so one tap flips the switch.
                    bool on = !board.GetInput(Mach3Input.Test);
                    board.SetInput(Mach3Input.Test, on);
                    // The test switch is read at start-up (the self-test pages versus the game), so
                    // the board restarts for it to take effect.
                    board.Reset();
                    Log("test mode " + (on ? "ON (the self-test menu: the select button steps, hold it to run a test)" : "OFF") + ": the board was restarted");
                }
                break;
            case 19:
                // Only the press requests a pause, which the main loop applies on its next pass.
                if (down) _pauseToggle = true;
                break;
        }
    }

    /// <summary>
    /// One screenshot: the current disc frame composited under the current overlay. While the
    /// picture is blanked the disc picture is replaced by the dark blue sheet when the video board
    /// shows no disc, and by a plain dark frame otherwise.
    /// </summary>
    private void SaveScreenshot(DiscVideoPlayer player, IDisplay display, VideoInfo info, double aspect, bool squelched, bool blue, ref byte[]? buffer, double elapsed, int index, Mach3Board board)
    {
        // Packed BCD to decimal: 0x42 becomes 4 x 10 + 2 = 42.
        int Bcd(int v) => (v >> 4) * 10 + (v & 15);
        IOverlayCanvas overlay = display.Overlay;
        int height = info.Height;
        // The shot is as tall as the video and as wide as the display aspect asks: 480 lines at
        // 4:3 give 640 x 480, an RGB buffer of 921 600 bytes. The caller keeps the buffer, which
        // is allocated on the first shot only, so its size comes from that shot's arguments.
        int width = (int)Math.Round(height * aspect);
        buffer ??= new byte[width * height * 3];

        VideoFrame? picture = null;
        try
        {
            // The squelched argument carries the loop's blanked state, so any blanking leaves
            // picture null and the shot uses a sheet instead.
            if (!squelched) player.TryGetCurrentFrame(out picture);

            if (picture != null)
            {
                Compositor.Compose(picture.Y, picture.U, picture.V, picture.Width, picture.Height,
                    overlay.Pixels, overlay.Width, overlay.Height, width, height, buffer);
            }
            else if (blue)
            {
                // The blue sheet is built afresh for each shot with the same fills the loop uses
                // for its display sheet.
                int w = info.Width, h = info.Height, cw = (w + 1) / 2, ch = (h + 1) / 2;
                var y = new byte[w * h]; Array.Fill(y, (byte)93);
                var u = new byte[cw * ch]; Array.Fill(u, (byte)177);
                var v = new byte[cw * ch]; Array.Fill(v, (byte)112);
                Compositor.Compose(y, u, v, w, h, overlay.Pixels, overlay.Width, overlay.Height, width, height, buffer);
            }
            else
            {
                // No disc picture: the overlay over a plain dark frame.
                Compositor.Compose(default, default, default, 0, 0, overlay.Pixels, overlay.Width, overlay.Height, width, height, buffer);
            }

            var inv = CultureInfo.InvariantCulture;
            // Names sort by index, e.g. the 7th shot at 12.5 s is shot_007_012.5s.png; invariant
            // culture keeps the decimal point a dot.
            string path = Path.Combine(_o.ScreenshotDirectory!, "shot_" + index.ToString("000", inv) + "_" + elapsed.ToString("000.0", inv) + "s.png");
            File.WriteAllBytes(path, PngEncoder.Encode(width, height, buffer, 3));
            if (_o.Verbose)
            {
                var fg = board.SnapshotForeground;
                var sb = new System.Text.StringBuilder();
                // Each of the 64 foreground entries is four bytes; entries whose first byte is
                // 0xf0 or above are left out of the list.
                for (int k = 0; k < 64; k++)
                    if (fg[k * 4] < 0xf0) sb.Append($" {k}:{fg[k * 4]:X2}.{fg[k * 4 + 1]:X2}.{fg[k * 4 + 2]:X2}.{fg[k * 4 + 3]:X2}");
                var g = board.Ram;
                // Three RAM bytes form the counter: the low three bits of the first as
                // ten-thousands, then two BCD bytes, e.g. 0x01, 0x23, 0x45 give 10000 + 2300 + 45
                // = 12345.
                int fc = (g[0x1056] & 7) * 10000 + Bcd(g[0x1057]) * 100 + Bcd(g[0x1058]);
                Log($"program frame counter {fc} (the frame the sprite data follows), shown picture {picture?.Number.ToString() ?? "none"}, transport {board.Player.CurrentFrame}");
                Log($"objects (y.x.code.attr):{sb}");
            }
            // The blanking label follows the flag passed in as squelched, which is the loop's
            // blanked state.
            Log($"screenshot {Path.GetFileName(path)} (disc frame {board.Player.CurrentFrame}, shown video frame {picture?.Number.ToString() ?? "none"}, {(squelched ? "search blanking" : "video")})");
        }
        finally { picture?.Dispose(); }
    }
}
