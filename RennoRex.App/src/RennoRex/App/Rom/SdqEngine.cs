using System.Diagnostics;
using System.Globalization;
using RennoRex.App.Audio;
using RennoRex.App.Cli;
using RennoRex.App.Disc;
using RennoRex.App.Graphics;
using RennoRex.App.Input;
using RennoRex.Boards.Sdq;
using RennoRex.Laserdisc;
using RennoRex.Machine.Roms;
using RennoRex.Platform;
using RennoRex.Sound;
using RennoRex.Video;

namespace RennoRex.App.Rom;

/// <summary>
/// The interactive player: the SDL3 window, the audio queue on its own pump thread, the main-thread loop that
/// paces the disc and the machine against the monotonic clock, and the overlay.
///
/// Everything that can fail before the window exists is checked first, so a bad option or a missing file fails
/// synchronously.
/// </summary>
public sealed class SdqEngine
{
    private readonly AppOptions _o;
    private readonly long _startTicks = Stopwatch.GetTimestamp();
    // The pause key (P) sets this; the main loop toggles the user pause when it is scheduled next. A plain
    // bool is enough: the input thread only ever sets it to true, and the loop resets it before it toggles.
    private bool _pauseToggle;

    public SdqEngine(AppOptions options) { _o = options; }

    /// <summary>Wraps <c>timeBeginPeriod</c>/<c>timeEndPeriod</c> for the run: windows' default 15.6 ms timer
    /// makes every frame-interval wait overshoot by a timer tick, too often to hold a 16.7 ms frame period.</summary>
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint ms);
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint ms);

    /// <summary>The labelled timestamp the progress lines carry: <c>[seconds since the engine started]</c>.</summary>
    private void Log(string message)
    {
        // The seconds are counted from construction of the engine, not from process start.
        double seconds = (Stopwatch.GetTimestamp() - _startTicks) / (double)Stopwatch.Frequency;
        Console.WriteLine($"[{seconds,7:0.000}] {message}");
    }

    public int Run()
    {
        // winmm.dll exists only on Windows. Elsewhere the call throws DllNotFoundException and the
        // run goes on at the default timer resolution. The finally block pairs the end call the
        // same way.
        try { timeBeginPeriod(1); } catch (DllNotFoundException) { }
        // A ROM set that fails its checks exits with 3, the same code as a missing frame or video
        // file in RunCore. Exceptions that ExitCodes does not class as expected are not caught
        // here.
        try { return RunCore(); }
        catch (RomLoadException ex) { Console.Error.WriteLine(ex.Result.FormatReport()); return 3; }
        catch (Exception ex) when (ExitCodes.IsExpected(ex))
        {
            Console.Error.WriteLine("Error: " + ex.Message);
            return ExitCodes.Classify(ex);
        }
        finally { try { timeEndPeriod(1); } catch (DllNotFoundException) { } }
    }

    /// <summary>The board options for this run, taken from the saved settings file.</summary>
    public static SdqOptions BuildBoardOptions(AppOptions o)
    {
        var opt = new SdqOptions();
        // The player's saved choice for this game, else the manual's default.
        var plan = GameSettings.Plan(o, "sdq");
        if (plan != null)
        {
            // Only bytes the plan marks as changed override the defaults; a missing plan keeps
            // both SdqOptions defaults.
            if (plan.Changed(0)) opt.DipA = plan.Effective[0];
            if (plan.Changed(1)) opt.DipB = plan.Effective[1];
        }
        // The option is in MHz and the board wants whole hertz. For example, 3.072 becomes
        // 3072000.
        if (o.CpuMHz != null) opt.CpuClockHz = (long)Math.Round(o.CpuMHz.Value * 1e6);
        // The fixed model takes its search time from --search-ms, else ~0.9 s.
        opt.Timing = PlayerTiming.Fixed(o.SearchMs != null ? o.SearchMs.Value / 1000.0 : 0.9);
        return opt;
    }

    private int RunCore()
    {
        Log($"startup: the engine starts {StartupClock.ProcessAgeMs():0} ms after the process start");
        string frameFile = Path.GetFullPath(_o.FrameFilePath);
        if (!File.Exists(frameFile))
        {
            Console.Error.WriteLine("Frame file not found: " + frameFile);
            return 3;
        }
        string? sdlDirectory = _o.SdlDirectory != null ? Path.GetFullPath(_o.SdlDirectory) : null;
        InjectSchedule inject;
        try { inject = InjectSchedule.Parse(_o.Inject); }
        catch (FormatException ex) { Console.Error.WriteLine("--inject: " + ex.Message); return 2; }

        var roms = SdqGame.LoadRoms(Path.GetFullPath(_o.RomsPath));
        Log($"ROM set '{"sdq"}' ({"Super Don Quix-ote"}) loaded (all {SdqGame.Definition.Regions.Sum(r => r.Files.Count)} files, checksums match)");
        var file = FrameFile.Load(frameFile);
        var disc = DiscLocation.Locate(frameFile, file, null);
        if (!File.Exists(disc.VideoPath))
        {
            Console.Error.WriteLine("Video file not found: " + disc.VideoPath);
            return 3;
        }
        Log($"disc video: {Path.GetFileName(disc.VideoPath)} (frame file says first disc frame {disc.StartFrame})" +
            (disc.IndexPath == null ? " (no index file: scanning the video)" : "") +
            (disc.AudioPath == null ? "; no audio file" : $"; audio {Path.GetFileName(disc.AudioPath)}"));

        // The decode section first, opened before the window so a source problem fails before the window is up.
        string indexCacheDirectory = _o.WriteDirectory != null
            ? Path.Combine(Path.GetFullPath(_o.WriteDirectory), "index-cache")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ace", "index-cache");
        IFrameSource video = DiscOpener.Open(disc.VideoPath, disc.IndexPath, indexCacheDirectory, Log);
        if (_o.Fps != null)
        {
            // Retrofitted tapes: treat the material as playing at the supplied rate.
            var supplied = DiscOpener.ParseRate(_o.Fps);
            Log($"frame rate overridden: {video.Info.FrameRate} -> {supplied}");
            video = new RateOverrideSource(video, supplied);
        }
        VideoInfo info = video.Info;
        SdqOptions options = BuildBoardOptions(_o);
        FrameMap frames = FrameMap.ForSdq(info, _o.FrameOffset, _o.FrameScale, out string? frameWarning);
        Log($"frame mapping: file = round((disc - {frames.Offset}) x {frames.Scale}) [{frames.Profile}]; disc frames below {frames.Offset} show picture 0");
        if (frameWarning != null) Log("WARNING: " + frameWarning);
        // The rate is kept as a fraction. For example, 30000/1001 gives 29.97 fps.
        double frameRate = (double)info.FrameRate.Num / info.FrameRate.Den;
        double aspect = (double)info.DisplayAspectRatio.Num / info.DisplayAspectRatio.Den;
        Log($"video {info.Width}x{info.Height} {frameRate:0.###} fps, {info.FrameCount} frames, aspect {aspect:0.###}");

        // The overlay is 256x224 times an integer factor: 3, unless --overlay-width sets it.
        int overlayScale = _o.OverlayWidth > 0 ? Math.Max(1, _o.OverlayWidth / 256) : 3;
        int overlayWidth = 256 * overlayScale, overlayHeight = 224 * overlayScale;
        int windowWidth, windowHeight;
        if (_o.WindowWidth > 0) { windowWidth = _o.WindowWidth; windowHeight = _o.WindowHeight; }
        else
        {
            // The height is 720 times the scale, at least 120, and the width follows the display
            // aspect. For example, scale 1.5 gives 1080 rows, and at 4:3 that is 1440 columns.
            windowHeight = Math.Max(120, (int)Math.Round(720 * (_o.WindowScaleGiven ? _o.WindowScale : 1.0)));
            windowWidth = (int)Math.Round(windowHeight * aspect);
        }

        var player = new DiscVideoPlayer(video, null, 8, true);
        using IDisplay display = PlatformFactory.CreateDisplay(new DisplayOptions
        {
            Title = "ACE - Super Don Quix-ote",
            WindowWidth = windowWidth, WindowHeight = windowHeight, Fullscreen = _o.Fullscreen,
            ShowCursor = _o.ShowCursor, VSync = _o.VSync, DisplayAspect = aspect,
            OverlayWidth = overlayWidth, OverlayHeight = overlayHeight,
            NativeLibraryDirectory = sdlDirectory,
        });
        Log("SDL3: " + PlatformLibrary.LoadedFrom);
        IAudioOut? audioOut = null;
        if (!_o.NoAudio)
        {
            try
            {
                audioOut = PlatformFactory.CreateAudio(new AudioOptions
                {
                    SampleRate = 48000, Channels = 2, NativeLibraryDirectory = sdlDirectory,
                    StartPaused = false,
                });
                // The volume setting, read once here at construction.
                audioOut.Volume = (float)_o.Volume;
                // Debug capture: ACE_DEBUG_WAV=path dumps every stereo sample written to the device (after the
                // volume control) to a .wav, so a recording can be compared sample-for-sample with this.
                string? wavPath = Environment.GetEnvironmentVariable("ACE_DEBUG_WAV");
                if (!string.IsNullOrEmpty(wavPath)) audioOut = new WavTapAudioOut(audioOut, wavPath);
            }
            catch (PlatformException ex) { Log("WARNING: no audio device (" + ex.Message + "); running silent"); }
        }
        DiscAudio? discAudio = null;
        if (disc.AudioPath != null && audioOut != null)
        {
            try { discAudio = DiscAudio.Open(disc.AudioPath, 48000); }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException
                                             or UnauthorizedAccessException)
            {
                Log("WARNING: disc audio not available: " + ex.Message);
            }
        }
        // The mixer: the disc track plus the machine's PSG, mixed at 48 kHz.
        var mixer = new SoundMixer(48000, 16);
        // The audio offset option is in milliseconds and the service takes seconds.
        var service = new DiscService(player, discAudio, 0, disc.BasePath, 48000, _o.AudioOffsetMs / 1000.0, Log);
        try
        {
            var discFeeder = service.Feeder;
            // The operator's sound choices: mono (the default, matching the game hardware) or the FMV
            // soundtrack's own two channels, and the fold's gain.
            discFeeder.FoldToMono = !_o.DiscStereo;
            discFeeder.FoldGainDb = _o.FoldGainDb;
            var transport = new DiscServiceTransport(service, frames);
            var board = new SdqBoard(roms, transport, options);
            Log($"board: Z80 {options.CpuClockHz / 1e6:0.###} MHz, field every " +
                $"{options.FieldPeriodNum / (double)options.FieldPeriodDen * 1000:0.###} ms, " +
                $"DIP A {options.DipA:X2} B {options.DipB:X2} (raw, closed = 0)");
            var psg = new Sn76489((int)options.CpuClockHz, 15, 3);
            short[] psgMono = new short[4096];                                        // grows on demand
            // The mute switches: the boot fast-forward and an open menu play nothing.
            bool bootMute = false; bool menuMute = false;
            mixer.ExtraSource = stereo =>
            {
                int nSamples = stereo.Length / 2;
                // The PSG is written on the board's clock: drain the machine's queue into the chip first,
                // whatever happens to the PSG's own sample - a mute must not leave writes queued, which would
                // fire as a burst at the first unmuted sample.
                foreach (var (_, value) in board.TakeSoundWrites()) psg.Write(value);
                if (nSamples == 0 || bootMute || menuMute) return;
                // The scratch buffer only ever grows, so a callback that asks for no more than
                // before allocates nothing.
                if (psgMono.Length < nSamples) psgMono = new short[nSamples];
                var psgSamples = psgMono.AsSpan(0, nSamples);
                psg.Render(psgSamples, 48000);
                // The sums are taken in int so they cannot wrap, then clamped. For example, 30000
                // + 5000 = 35000 is stored as 32767, not as a negative value.
                for (int i = 0; i < nSamples; i++)
                {
                    // A plain saturation.
                    int left = stereo[2 * i] + psgSamples[i];
                    int right = stereo[2 * i + 1] + psgSamples[i];
                    stereo[2 * i] = (short)Math.Clamp(left, -32768, 32767);
                    stereo[2 * i + 1] = (short)Math.Clamp(right, -32768, 32767);
                }
            };

            // The pump starts with the session, with an 80 ms target latency.
            AudioPump? pump = null;
            if (audioOut != null)
            {
                pump = new AudioPump(audioOut, discFeeder, mixer, 0.08);
                pump.Start();
            }
            // Search / PLAY timing: the player reports each finished search, and command bytes at -v.
            board.Player.SearchFinished += r =>
                Log($"player: search {r.Frame} {(r.Success ? "done" : "FAILED")}, " +
                    $"{(board.Player.SearchEndPs - board.Player.SearchStartPs) / 1e9:0} ms modelled");
            board.Player.CommandReceived += c =>
            {
                if (c.Kind == LdpCommandKind.Play) Log("player: PLAY");
            };
            if (_o.Verbose) board.PlayerByteTaken += b => Log($"player: byte {b:X2} (disc frame {board.Player.CurrentFrame})");
            // -v is also the move trace.
            var trace = _o.Verbose ? new SdqMoveTrace(roms.Program, Log) : null;

            // Input: the binding table translates keys and pad buttons into arcade inputs, and the mapper turns
            // them into port switches.
            // The resolved table (defaults plus the settings file).
            BindingTable bindings = _o.ResolvedBindings ?? BindingTable.Default("sdq", 80);
            var mapper = new InputMapper(
                code => OnArcade(board, code, true),
                code => OnArcade(board, code, false),
                bindings, Log);
            var front = new InputFront(bindings, mapper, Log);
            var menu = new MenuLayer(front.Menu, _o.TtfDirectory, _o.SdlDirectory, _o.UiFont);
            front.Menu.Configure(audioOut != null, true, true);
            // The DIP switch rows: the handler writes the two game bytes.
            var dips = DipMenuSession.Attach("sdq", _o, front.Menu,
                bytes => { board.Options.DipA = bytes[0]; board.Options.DipB = bytes[1]; }, Log);
            // The UI settings: volume and fullscreen, applied to the running session through the enactor below.
            SessionSettings.Begin(front.Menu, _o.Volume, display.Fullscreen,
                v => { if (audioOut != null) audioOut.Volume = (float)v; });
            foreach (var pad in display.Input.Gamepads) Log($"gamepad: {pad.Item2}");

            // A black I420 picture for the blanked disc: luma 16, neutral chroma.
            var blackY = new byte[info.Width * info.Height];
            Array.Fill(blackY, (byte)16);
            // In I420 both chroma planes are half size, rounded up: a 720x480 picture has 360x240
            // chroma. chromaWidth holds that chroma row width, and one neutral buffer serves as both U
            // and V.
            int chromaWidth = (info.Width + 1) / 2;
            int cRows = (info.Height + 1) / 2;
            var uvCanvas = new byte[chromaWidth * cRows];
            Array.Fill(uvCanvas, (byte)128);

            MonotonicClock clock = MonotonicClock.Instance;
            long loopStart = clock.Ticks;
            var pauseGate = new PauseGate();                    // menu pause + the user_pause toggle
            bool paused = false; int shownFrame = -1;
            bool blanked = false;                               // the picture is blanked (squelch or boot fast-forward)
            bool firstPresented = false;                        // the first present is logged once
            double statusAt = 10.0;
            long lastOverlayTicks = 0, lastPresentTicks = 0, overlayRenders = 0, lastLoopTicks = 0, longIterations = 0;
            long overlayVersion = -1, schedulerStalls = 0;
            bool dirty = true;
            bool stop = false;
            double nextShot = _o.ScreenshotDirectory != null ? _o.ScreenshotEverySeconds : double.MaxValue;
            byte[]? compositeBuffer = null;
            if (_o.ScreenshotDirectory != null) Directory.CreateDirectory(_o.ScreenshotDirectory);
            int shotIndex = 0;
            long lagResets = 0;

            // The program's first PLAY anchors the boot fast-forward's end.
            long firstDiscPs = -1;
            board.Player.CommandReceived += c =>
            {
                // Only the first PLAY is recorded. Later PLAY commands leave the anchor unchanged.
                if (firstDiscPs < 0 && c.Kind == LdpCommandKind.Play) firstDiscPs = board.NowPs;
            };
            var boot = new FastBoot(() => board.NowPs,
                    d => board.RunUntil(d),
                    () => board.Player.PlayCount > 0 ? "first PLAY" : null,
                    _o.BootSpeed ?? 1.0,
                    20.0,
                    () => firstDiscPs);
            // Starting at loopStart makes the first pass's delta the time since the loop began.
            long lastSeen = loopStart;
            // A boot in fast-forward runs silent.
            if (boot.Fast) { bootMute = true; discFeeder.SetChannel(1, false); discFeeder.SetChannel(2, false); }
            long allocBefore = GC.GetTotalAllocatedBytes();
            PlatformEvent windowEvent = default;
            VideoFrame? frame = null;
            Log($"running ({StartupClock.ProcessAgeMs():0} ms after the process start)");
            while (!stop)
            {
                long loopTicks = clock.Ticks;
                // A gap of more than 66 ms between loop passes means the loop was not scheduled.
                if (lastLoopTicks != 0 && loopTicks - lastLoopTicks > clock.TicksPerSecond / 15)
                { schedulerStalls++; Log($"loop was not scheduled for {clock.SecondsBetween(lastLoopTicks, loopTicks) * 1000.0:0} ms"); }
                double now = clock.SecondsBetween(loopStart, loopTicks);
                // A limit of zero or below means no limit.
                if (_o.MaxSeconds > 0 && now >= _o.MaxSeconds)
                {
                    Log("--max-seconds reached");
                    break;
                }
                // Events first, so a keypress takes effect this pass rather than the next.
                while (display.TryPollEvent(out windowEvent))
                    if (HandleEvent(in windowEvent)) stop = true;
                // Injected input, timed from the start of the loop so a test replays it reliably.
                while (inject.TryTake(now, out var ev))
                {
                    var synthetic = ev.ToPlatformEvent();
                    Log($"inject: {(ev.PadButton < 0 ? "key " + ev.Scancode : "pad button " + ev.PadButton)} {(ev.Down ? "down" : "up")}");
                    if (HandleEvent(in synthetic)) stop = true;
                }
                front.Update();
                if (stop) break;

                // The pause key toggles the user pause: honoured at this pass.
                if (_pauseToggle) { _pauseToggle = false; pauseGate.ToggleUser(); }
                // This is true only on a change of pause state, so the service and the log hear
                // each transition once.
                if (pauseGate.Update(front.MenuOpen, loopTicks))
                {
                    paused = pauseGate.Paused;
                    service.SetHostPaused(paused);
                    Log(front.MenuOpen ? "paused (menu)" : (paused ? "paused" : "resumed"));
                }
                // Sound off while a menu is open.
                menuMute = front.MenuOpen;

                long eventsDone = clock.Ticks;
                // The delta and lastSeen move on every pass, paused or not, so on resume the boot
                // is handed only the time since the last pass and not the whole pause.
                double machineDelta = clock.SecondsBetween(lastSeen, loopTicks);
                lastSeen = loopTicks;
                if (!paused)
                {
                    // The time accumulator counts machine time only: the host wall minus the paused fractions.
                    long accumulatorPs = (long)(clock.SecondsBetween(loopStart, loopTicks) * 1e12)
                        - (long)(pauseGate.PausedTicks * 1e12 / clock.TicksPerSecond);
                    if (boot.Step(machineDelta, accumulatorPs)) LeaveFastForward();
                    // The count is copied on every unpaused pass so the summary reports the latest
                    // value.
                    lagResets = boot.LagResets;
                }
                service.Update();
                // Frames are taken and dropped so they do not pile up in the service.
                while (service.TryTakeFrame(out _)) { }                 // no CD-DA in Super Don Quix-ote; discard any
                trace?.Update(board);

                // The picture is blanked while the player squelches video and during the boot fast-forward.
                bool squelch = boot.Fast || (!_o.NoSquelch && board.Player.VideoSquelched);
                // Only a change of state acts here, so the black picture is submitted once and not
                // on every pass.
                if (squelch != blanked)
                {
                    blanked = squelch;
                    if (squelch)
                    {
                        // Switching to blank: paint the display once now.
                        display.SubmitI420(info.Width, info.Height, blackY, info.Width, uvCanvas, chromaWidth, uvCanvas, chromaWidth);
                        dirty = true;
                    }
                    else shownFrame = -1;                               // re-show the disc's picture when allowed again
                }
                long machineDone = clock.Ticks;

                // The disc's video: the frame due at the machine's time, at most one new frame per pass.
                if (!blanked && player.TryGetCurrentFrame(out frame))
                {
                    // The frame is disposed on every pass. The variable is reused through out on
                    // the next TryGetCurrentFrame call.
                    using (frame)
                        if (frame.Number != shownFrame)
                        {
                            display.SubmitI420(frame.Width, frame.Height, frame.Y, frame.YStride, frame.U, frame.UStride, frame.V, frame.VStride);
                            shownFrame = frame.Number;
                            if (!firstPresented)
                            {
                                firstPresented = true;
                                Log($"startup: first disc picture {StartupClock.ProcessAgeMs():0} ms after the process start (disc picture {frame.Number})");
                            }
                            dirty = true;
                        }
                }

                // The overlay: rendered at most 60 times a second, and only when the board's video changed.
                if (!boot.Fast && board.VideoVersion != overlayVersion
                    && loopTicks - lastOverlayTicks >= clock.TicksPerSecond / 60)
                {
                    overlayVersion = board.VideoVersion;
                    lastOverlayTicks = loopTicks;
                    RenderOverlay(board, display.Overlay, overlayScale);
                    overlayRenders++;
                    dirty = true;
                }
                long pictureDone = clock.Ticks;

                if (now >= nextShot)
                {
                    // Adding the interval to the old deadline, and not to now, keeps shots on a
                    // fixed grid. After a long stall, the missed shots are taken one per pass.
                    nextShot += _o.ScreenshotEverySeconds;
                    // The overlay is redrawn here whatever its version, so the shot holds the
                    // board's current graphics and not a throttled older render.
                    if (!boot.Fast) RenderOverlay(board, display.Overlay, overlayScale);
                    SaveScreenshot(player, display, info, aspect, blanked, ref compositeBuffer, now, ++shotIndex, board);
                    if (front.MenuOpen) menu.SaveShot(_o.ScreenshotDirectory!, shotIndex, now);
                }

                // The menu overlay: a changed menu re-presents the frame.
                long compositeDone = clock.Ticks;
                if (menu.Sync(display)) dirty = true;

                // Present on activity, and at least four times a second regardless.
                if (dirty || loopTicks - lastPresentTicks > clock.TicksPerSecond / 4)
                {
                    display.Present();
                    lastPresentTicks = loopTicks;
                    dirty = false;
                }
                if (_o.Verbose && now >= statusAt)
                {
                    // The next status line is due 10 s after the last deadline, not 10 s from now.
                    statusAt += 10;
                    Log($"status: disc frame {board.Player.CurrentFrame}, fields {board.Fields}, " +
                        $"late {player.LateFrames}, skipped {player.SkippedFrames}, overlay renders {overlayRenders}" +
                        (pump == null ? "" : $", audio underruns {pump.Underruns}, resyncs {service.Feeder.Resyncs}"));
                }

                long loopEndTicks = clock.Ticks;
                // A pass longer than about 66 ms is logged with its split into events, machine,
                // picture, screenshot and present.
                if (loopEndTicks - loopTicks > clock.TicksPerSecond / 15)
                {
                    longIterations++;
                    Log($"long loop iteration {clock.SecondsBetween(loopTicks, loopEndTicks) * 1000:0} ms: " +
                        $"events {clock.SecondsBetween(loopTicks, eventsDone) * 1000:0}, machine {clock.SecondsBetween(eventsDone, machineDone) * 1000:0}, " +
                        $"picture {clock.SecondsBetween(machineDone, pictureDone) * 1000:0}, " +
                        $"screenshot {clock.SecondsBetween(pictureDone, compositeDone) * 1000:0}, present {clock.SecondsBetween(compositeDone, loopEndTicks) * 1000:0}");
                }
                lastLoopTicks = clock.Ticks;
                // A 1 ms sleep depends on the 1 ms timer period set in Run. At the default period
                // the loop would sleep a whole timer tick.
                Thread.Sleep(1);            // a regression-proof idle; the present call's waits do the real pacing in normal operation
            }
            double activeSeconds = clock.SecondsBetween(loopStart, clock.Ticks);
            Log("shutting down");
            // Allocation is counted from just before the loop, in MiB per second of loop time.
            double megabytesPerSecond = activeSeconds > 0 ? (GC.GetTotalAllocatedBytes() - allocBefore) / (1024.0 * 1024.0) / activeSeconds : 0;
            // TotalProcessorTime covers every thread and the whole process life, startup included,
            // but it is divided by the loop's seconds only. The figure can exceed 100.
            double cpuPercent = activeSeconds > 0 ? Process.GetCurrentProcess().TotalProcessorTime.TotalSeconds / activeSeconds * 100 : 0;

            if (player.DecoderError != null) Log("video decoder error: " + player.DecoderError.Message);
            if (pump?.Error != null) Log("audio thread error: " + pump.Error.Message);

            // The shutdown summary, with the board's own counters. The decimal separator is a full stop
            // whatever the user's culture.
            var inv = CultureInfo.InvariantCulture;
            var ldp = board.Player;
            Log($"---- run summary ----");
            Log(string.Create(inv, $"ran {activeSeconds:0.0} s; machine time {board.NowPs / 1e12:0.0} s, {board.Main.Cycles} Z80 cycles, " +
                $"{board.Fields} fields, catch-up limit hit {lagResets}x"));
            Log(string.Create(inv, $"player: {ldp.SearchCount} searches ({ldp.FailedSearchCount} failed), {ldp.PlayCount} PLAY, {ldp.UnknownCommandCount} unknown commands, " +
                $"{board.FrameRequests} frame-number requests ({board.ClampedFrameRequests} held back to follow a picture that ran ahead), {board.HeldEnters} enters held to the end of the clip; " +
                $"unmapped board accesses {board.UnmappedAccesses}"));
            foreach (string entry in board.UnmappedLog) Log("  unmapped " + entry);
            Log(string.Create(inv, $"picture: late {player.LateFrames}, skipped {player.SkippedFrames}; overlay renders {overlayRenders}"));
            if (pump != null)
                Log(string.Create(inv, $"audio: underruns {pump.Underruns}, chunks {pump.Chunks}, smallest queue {pump.MinQueuedSeconds * 1000:0} ms, " +
                    $"re-syncs {service.Feeder.Resyncs}, largest drift {service.Feeder.MaxDriftSeconds * 1000:0} ms, " +
                    $"peak {pump.Peak * 100.0 / 32768:0} %"));
            Log(string.Create(inv, $"cpu: {cpuPercent:0.0} % of one core; managed allocation {megabytesPerSecond:0.00} MB/s; " +
                $"long loop iterations {longIterations}, scheduler stalls {schedulerStalls}"));
            // The pump is disposed before the output it writes to.
            pump?.Dispose();
            audioOut?.Dispose();
            return 0;

            /// <summary>Ends the boot fast-forward: sound comes back on and the overlay is redrawn.</summary>
            void LeaveFastForward()
            {
                bootMute = false;
                discFeeder.SetChannel(1, true);
                discFeeder.SetChannel(2, true);
                // Setting -1 makes the version check see a change, so the next eligible pass
                // redraws the overlay that was skipped during fast-forward.
                overlayVersion = -1;
                Log($"start-up over ({boot.EndReason}): {board.NowPs / 1e12:0.0} s of program time ran in {boot.FastWallSeconds:0.0} s");
            }

            /// <summary>The window event handler: shortcuts and quit go to the session's front; fullscreen and
            /// restart are this player's own enactments.</summary>
            bool HandleEvent(in PlatformEvent e)
            {
                // Any key event marks the frame dirty so the menu's reaction is presented on this
                // pass.
                if (e.Kind is PlatformEventKind.KeyDown or PlatformEventKind.KeyUp) dirty = true;
                switch (front.Process(in e))
                {
                    case FrontAction.Quit: return true;
                    case FrontAction.Restart:
                        // The DIP bytes are committed before the reset so the restarted program
                        // reads the new switch settings.
                        dips?.Commit();
                        board.Reset();
                        dirty = true;
                        break;
                    case FrontAction.ToggleFullscreen:
                        display.Fullscreen = !display.Fullscreen;
                        // The windowed/fullscreen commands' enactor: the commit reads the flag back.
                        SessionSettings.FullscreenIs(front.Menu, display.Fullscreen);
                        dirty = true;
                        break;
                }
                return false;
            }
        }
        finally
        {
            service?.Dispose();
        }
    }

    private static void RenderOverlay(SdqBoard board, IOverlayCanvas canvas, int scale)
    {
        board.Video.RenderRgba(board.CharacterMemory, board.CharacterMemory2, twoCharacterLatches: false,
            canvas.Pixels, scale);
        canvas.MarkDirty();
    }

    /// <summary>Arcade inputs, from whichever control model. A gameplay action these two players do not have is
    /// ignored rather than mapped onto an arbitrary switch.</summary>
    private static string ArcadeName(int code) => code switch
    {
        InputMapper.Up => "up", InputMapper.Down => "down", InputMapper.Left => "left",
        InputMapper.Right => "right", InputMapper.Fire0 or InputMapper.Combined => "button",
        InputMapper.Start1 => "start", InputMapper.Start2 => "start 2",
        InputMapper.Coin1 => "coin 1", InputMapper.Coin2 => "coin 2",
        InputMapper.Service => "test switch", InputMapper.Pause => "pause",
        _ => $"code {code}",
    };

    private void OnArcade(SdqBoard board, int code, bool down)
    {
        if (_o.Verbose) Log($"input: {ArcadeName(code)} {(down ? "down" : "up")} (disc frame {board.Player.CurrentFrame})");
        switch (code)
        {
            // The control panel's switches. The fire buttons sit on both plugs as one shared switch.
            case InputMapper.Up: board.SetInput(SdqInput.P1Up, down); return;
            case InputMapper.Down: board.SetInput(SdqInput.P1Down, down); return;
            case InputMapper.Left: board.SetInput(SdqInput.P1Left, down); return;
            case InputMapper.Right: board.SetInput(SdqInput.P1Right, down); return;
            // Both player fire inputs follow every fire button, so either button presses the one
            // shared switch.
            case InputMapper.Fire0 or InputMapper.Combined:
                board.SetInput(SdqInput.P1Fire, down);
                board.SetInput(SdqInput.P2Fire, down);
                return;
            case InputMapper.Start1: board.SetInput(SdqInput.Start1, down); return;
            case InputMapper.Start2: board.SetInput(SdqInput.Start2, down); return;
            case InputMapper.Coin1: board.SetInput(SdqInput.Coin1, down); return;
            case InputMapper.Coin2: board.SetInput(SdqInput.Coin2, down); return;
            case InputMapper.Service:
                // Only the press acts, and it flips the switch. The release is ignored, so service
                // mode stays on until the next press.
                if (down) board.SetInput(SdqInput.ServiceMode, !board.GetInput(SdqInput.ServiceMode));
                return;
            case InputMapper.Pause:
                // The next pass evaluates the gate.
                if (down) _pauseToggle = true;
                return;
        }
    }

    /// <summary>Writes the current picture (disc frame plus overlay, or the overlay alone while blanked) as a PNG
    /// in the screenshot directory.</summary>
    private void SaveScreenshot(DiscVideoPlayer player, IDisplay display, VideoInfo info, double aspect, bool squelched,
        ref byte[]? buffer, double elapsed, int index, SdqBoard board)
    {
        IOverlayCanvas overlay = display.Overlay;
        int height = info.Height;
        int width = (int)Math.Round(height * aspect);
        // The buffer is sized on the first shot only. Width and height come from the video info,
        // which does not change during the run.
        buffer ??= new byte[width * height * 3];
        VideoFrame? frame = null;
        try
        {
            // While blanked no frame is fetched, so the null branch composes the overlay alone
            // over an empty picture.
            if (!squelched) player.TryGetCurrentFrame(out frame);
            if (frame != null)
                Compositor.Compose(frame.Y, frame.U, frame.V, frame.Width, frame.Height,
                    overlay.Pixels, overlay.Width, overlay.Height, width, height, buffer);
            else
                Compositor.Compose(default, default, default, 0, 0,
                    overlay.Pixels, overlay.Width, overlay.Height, width, height, buffer);
            string path = Path.Combine(_o.ScreenshotDirectory!,
                string.Create(CultureInfo.InvariantCulture, $"shot_{index:000}_{elapsed:000.0}s.png"));
            File.WriteAllBytes(path, PngEncoder.Encode(width, height, buffer, 3));
            Log($"screenshot {Path.GetFileName(path)} (disc frame {board.Player.CurrentFrame}, shown video frame " +
                $"{frame?.Number.ToString() ?? "none"}, {(squelched ? "search blanking" : "video")})");
        }
        finally
        {
            // The frame is released even if encoding or writing the file throws.
            frame?.Dispose();
        }
    }
}
