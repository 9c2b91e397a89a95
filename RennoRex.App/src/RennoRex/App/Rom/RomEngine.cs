/*
 * Plays a ROM set on an emulated Lair-family board that drives a disc video, with disc audio and
 * board sound mixed into one output, and then prints a run summary. RunCore loads the ROM and the
 * disc files and builds the board options and the frame map. If the disc has no step timing table
 * and per-step pacing applies, it starts a background task to build one. It then opens the window
 * and audio and wires board, pacer and bot events to logging and the optional audit. A single loop
 * polls input, advances the boot pacer and step pacer, picks the picture to show (squelch, clip
 * freeze, search start skip) and presents. The background task and the loop share state only
 * through the volatile fields; RunCore waits for the task at shutdown.
 */
using System.Diagnostics;
using System.Globalization;
using RennoRex.App.Audio;
using RennoRex.App.Cli;
using RennoRex.App.Disc;
using RennoRex.App.Graphics;
using RennoRex.App.Input;
using RennoRex.Boards.Lair;
using RennoRex.Laserdisc;
using RennoRex.Machine.Roms;
using RennoRex.Platform;
using RennoRex.Sound;
using RennoRex.Video;

namespace RennoRex.App.Rom;

/// <summary>
/// Plays a game ROM set on the emulated board, with the disc video, the disc audio and the
/// board's own sound, in a window.
/// </summary>
public sealed class RomEngine
{
    /// <summary>
    /// Options for the whole run; RunCore, SaveScreenshot (screenshot folder) and
    /// BuildBoardOptions' caller all read them.
    /// </summary>
    private readonly AppOptions _o;
    public RomEngine(AppOptions options) { _o = options; }

    /// <summary>
    /// Windows timer resolution requested for the run, in milliseconds.
    /// </summary>
    private const int SchedulerPeriodMs = 1;

    /// <summary>
    /// Run calls timeBeginPeriod before the run and timeEndPeriod in its finally with the same
    /// period, so the request is always released. Both calls catch DllNotFoundException, so where
    /// winmm.dll is absent the run continues at the default timer resolution.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("winmm.dll")]
    private static extern uint timeBeginPeriod(uint ms);
    [System.Runtime.InteropServices.DllImport("winmm.dll")]
    private static extern uint timeEndPeriod(uint ms);

    public const long CyclesPerTick = 130_100;

    /// <summary>
    /// Set by OnArcade when input code 19 is pressed; the main loop clears it and toggles the user
    /// pause on the pause gate.
    /// </summary>
    private bool _pauseToggle;
    /// <summary>
    /// The background calibration task, if one was started; RunCore waits for it for up to 3 s at
    /// shutdown.
    /// </summary>
    private Task? _background;
    /// <summary>
    /// True from just before the background task starts until its finally block. While it is true
    /// the loop only shows the progress notice and does not run the machine.
    /// </summary>
    private volatile bool _preparing;
    /// <summary>
    /// Progress of the background build as reported by BuildCalibration, shown in the loop's
    /// notice.
    /// </summary>
    private volatile int _preparePercent;
    /// <summary>
    /// Set at shutdown; the background build reads it through its cancel callback, and a cancelled
    /// build returns null and saves nothing.
    /// </summary>
    private volatile bool _stopBackground;
    /// <summary>
    /// Written by the background task when a table is ready; the loop hands it to the step pacer
    /// and sets it back to null so it is installed and logged once.
    /// </summary>
    private volatile StepCalibration? _pendingCalibration;
    /// <summary>
    /// Reference point for Log; each line is prefixed with the seconds since the engine was
    /// constructed, right-aligned in 7 characters, e.g. 1.5 s prints "[  1.500]".
    /// </summary>
    private readonly long _startTicks = Stopwatch.GetTimestamp();

    private void Log(string message)
    {
        var seconds = (Stopwatch.GetTimestamp() - _startTicks) / (double)Stopwatch.Frequency;
        Console.WriteLine($"[{seconds,7:0.000}] {message}");
    }

    /// <summary>
    /// Returns the process exit code: RunCore's own result (0, 1, 2 or 3). A RomLoadException
    /// prints its report and returns 3. Exceptions that ExitCodes.IsExpected accepts print their
    /// message and return the classified code. Any other exception propagates, but the timer period
    /// is still released by the finally block.
    /// </summary>
    public int Run()
    {
        try { _ = timeBeginPeriod(SchedulerPeriodMs); }
        catch (DllNotFoundException) { }
        try
        {
            return RunCore();
        }
        catch (RomLoadException e)
        {
            Console.Error.WriteLine(e.Result.FormatReport());
            return 3;
        }
        catch (Exception e) when (ExitCodes.IsExpected(e))
        {
            Console.Error.WriteLine("Error: " + e.Message);
            return ExitCodes.Classify(e);
        }
        finally
        {
            try { _ = timeEndPeriod(SchedulerPeriodMs); }
            catch (DllNotFoundException) { }
        }
    }

    /// <summary>
    /// Runs in order: inputs and files, board options and frame map, step timing table, window and
    /// audio, board wiring, main loop, summary and shutdown. Early failures return 2 (bad --inject)
    /// or 3 (missing frame or video file) before any window opens.
    /// </summary>
    private int RunCore()
    {
        Log($"startup: the engine starts {StartupClock.ProcessAgeMs():0} ms after the process start");
        var path = Path.GetFullPath(_o.FrameFilePath);
        if (!File.Exists(path)) { Console.Error.WriteLine($"Frame file not found: {path}"); return 3; }
        var sdl = _o.SdlDirectory is null ? null : Path.GetFullPath(_o.SdlDirectory);
        InjectSchedule schedule;
        // Parsing the injection schedule before anything heavy means a syntax error ends the run
        // at once with exit code 2.
        try { schedule = InjectSchedule.Parse(_o.Inject); }
        catch (FormatException f) { Console.Error.WriteLine($"--inject: {f.Message}"); return 2; }

        // An unknown or absent game name falls back to the Lair profile; BuildBoardOptions repeats
        // the same fallback, so both pick the same profile.
        var profile = GameProfile.ByName(_o.RomGame) ?? GameProfile.Lair;
        var rom = profile.LoadRom(Path.GetFullPath(_o.RomsPath));
        Log($"ROM set '{profile.Name}' ({profile.Title}) loaded (all {profile.Definition.Regions[0].Files.Count} files, checksums match)");

        var dump = FrameFile.Load(path);
        // Finds the disc video, the optional index and audio files, the first disc frame and the
        // base path, starting from the frame file.
        var discLocation = DiscLocation.Locate(path, dump, null);
        if (!File.Exists(discLocation.VideoPath))
        {
            Console.Error.WriteLine($"Video file not found: {discLocation.VideoPath}");
            return 3;
        }
        Log($"disc video: {Path.GetFileName(discLocation.VideoPath)} (first disc frame {discLocation.StartFrame})" +
            (discLocation.IndexPath is null ? " (no index file: scanning the video)" : "") +
            (discLocation.AudioPath is null ? "; no audio file" : $"; audio {Path.GetFileName(discLocation.AudioPath)}"));

        // The index cache sits under --write when it is given, otherwise in the user's local
        // application data folder.
        var indexCacheDirectory = _o.WriteDirectory is not null
            ? Path.Combine(Path.GetFullPath(_o.WriteDirectory), "index-cache")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ace", "index-cache");
        // Opening may scan the video when there is no index file; the index cache folder keeps the
        // result for later runs.
        IFrameSource video = DiscOpener.Open(discLocation.VideoPath, discLocation.IndexPath, indexCacheDirectory, Log);
        if (_o.Fps is not null)
        {
            var fps = DiscOpener.ParseRate(_o.Fps);
            Log($"frame rate overridden: {video.Info.FrameRate} -> {fps}");
            // The wrapper replaces the reported rate, and info is read after this, so board
            // options, frame map and pacing all use the overridden rate.
            video = new RateOverrideSource(video, fps);
        }
        var info = video.Info;

        var boardOptions = BuildBoardOptions(_o, info.FrameRate);

        // Maps disc frame numbers to video file frames: file = round((disc - Offset) x Scale),
        // with the offset reduced by ShiftBy from ShiftFrom on. For example, with offset 100 and
        // scale 1, disc frame 150 maps to file frame 50.
        var map = FrameMap.ForVideo(profile, info, _o.FrameOffset, _o.FrameScale, out var offsetWarning);
        Log($"frame mapping: file = round((disc - {map.Offset}) x {map.Scale}) [{map.Profile}]" +
            (map.ShiftBy == 0 ? "" : $"; from disc frame {map.ShiftFrom} on the offset is {map.Offset - map.ShiftBy}"));
        if (offsetWarning is not null) Log($"WARNING: {offsetWarning}");
        // For example, 30000/1001 gives 29.97 pictures per second; the step pacer and the status
        // line use this value.
        double pictureRate = (double)info.FrameRate.Num / info.FrameRate.Den;
        var aspect = (double)info.DisplayAspectRatio.Num / info.DisplayAspectRatio.Den;
        Log($"video {info.Width}x{info.Height} {pictureRate:0.###} fps, {info.FrameCount} frames, aspect {aspect:0.###}");

        // The key is built from the video path and the map, so the cached table is looked up per
        // disc and mapping.
        var discKey = StepCalibration.MakeDiscKey(discLocation.VideoPath, map);
        // The table is kept next to the index cache folder, in its parent, named by game and disc
        // key.
        var calFile = StepCalibration.CachePath(Path.GetDirectoryName(indexCacheDirectory), profile.Name, discKey);
        // --calibrate builds the table in the foreground with no cancel callback and returns
        // without opening a window: exit code 1 if no table comes back, else 0.
        if (_o.CalibrateOnly)
        {
            Log($"building the step timing table for '{profile.Name}' from {Path.GetFileName(discLocation.VideoPath)} (one to two minutes; it is kept in {calFile})");
            return BuildCalibration(profile, rom, video, map, discKey, calFile, Log, null, null) is null ? 1 : 0;
        }
        var calibration = StepCalibration.Load(calFile, profile.Name, discKey);
        // Per-step pacing needs a table, must not be turned off, and is not used when --irq-hz
        // fixes the interrupt rate.
        var applyCalibration = !_o.NoStepCalibration && _o.IrqHz is null;
        if (calibration is not null)
        {
            Log($"step timing table: {calibration.Entries.Count} steps ({Path.GetFileName(calFile)})");
        }
        else if (applyCalibration)
        {
            Log("WARNING: no step timing table for this disc yet. Preparing it now (once per disc, about 40 s); the game starts when it is ready. If this fails the game runs at the global tick rate (scenes may end early or show the start of the next one). 'ace rom " + profile.Name + " --calibrate ...' prepares it without playing.");
            // A second frame source for the background task keeps its decoding apart from the
            // player's source. The task disposes it in its finally block.
            var video2 = DiscOpener.Open(discLocation.VideoPath, discLocation.IndexPath, indexCacheDirectory, Log);
            // Set before Task.Run so the first loop iteration already sees the preparation and
            // does not start the machine.
            _preparing = true;
            _background = Task.Run(() =>
            {
                try
                {
                    var cal = BuildCalibration(profile, rom, video2, map, discKey, calFile,
                        Log, () => _stopBackground, percent => _preparePercent = percent);
                    if (cal is not null)
                    {
                        // Only a finished table is handed over. A cancelled build returns null,
                        // and the pacer keeps running without a table.
                        _pendingCalibration = cal;
                    }
                }
                catch (Exception e)
                {
                    // Any failure is only logged, and the game continues at the global tick rate.
                    Log($"WARNING: the step timing table could not be made ({e.Message}): using the global tick rate");
                }
                finally
                {
                    video2.Dispose();
                    // Clearing the flag in finally lets the loop start the machine whether the
                    // build succeeded, failed or was cancelled.
                    _preparing = false;
                }
            });
        }
        else if (_o.NoStepCalibration)
        {
            // Reached only with no table and --no-step-calibration; with --irq-hz and no table
            // nothing is logged.
            Log("step timing: global tick rate (--no-step-calibration)" + (calibration is not null ? "; the table is only used to measure" : ""));
        }

        // An overlay size of zero or less falls back to the video size.
        var overlayWidth = _o.OverlayWidth > 0 ? _o.OverlayWidth : info.Width;
        var overlayHeight = _o.OverlayHeight > 0 ? _o.OverlayHeight : info.Height;
        int windowWidth, windowHeight;
        // An explicit window width wins, and the given height is taken as it is.
        if (_o.WindowWidth > 0)
        {
            windowWidth = _o.WindowWidth;
            windowHeight = _o.WindowHeight;
        }
        else if (!_o.WindowScaleGiven && aspect < 1.6)
        {
            windowHeight = 720;
            windowWidth = 1280;
        }
        else
        {
            // Otherwise the height is 480 times the scale, at least 120, and the width follows the
            // aspect: a scale of 1.5 at 16:9 gives 720 by 1280.
            windowHeight = Math.Max(120, (int)Math.Round(480 * _o.WindowScale));
            windowWidth = (int)Math.Round(windowHeight * aspect);
        }

        // The player owns the source, including the --fps wrapper, so disposing the player
        // disposes the video.
        var player = new DiscVideoPlayer(video, clock: null, lookAhead: 8, ownsSource: true);
        using var display = PlatformFactory.CreateDisplay(new DisplayOptions
        {
            Title = "ACE - " + profile.Name,
            WindowWidth = windowWidth,
            WindowHeight = windowHeight,
            Fullscreen = _o.Fullscreen,
            ShowCursor = _o.ShowCursor,
            VSync = _o.VSync,
            DisplayAspect = aspect,
            OverlayWidth = overlayWidth,
            OverlayHeight = overlayHeight,
            NativeLibraryDirectory = sdl,
        });
        Log("SDL3: " + PlatformLibrary.LoadedFrom);

        // Audio is optional: with no device, or with --no-audio, the run is silent, and both disc
        // audio and the pump are skipped.
        IAudioOut? audioOut = null;
        if (!_o.NoAudio)
        {
            try
            {
                // 48 kHz stereo matches the rate passed to the disc audio, the mixer, the disc
                // service and the board audio source.
                audioOut = PlatformFactory.CreateAudio(new AudioOptions { SampleRate = 48000, Channels = 2, NativeLibraryDirectory = sdl, StartPaused = false });
                audioOut.Volume = (float)_o.Volume;
                // When ACE_DEBUG_WAV names a file, a wrapper around the output also writes the
                // audio to that file.
                var wavTap = Environment.GetEnvironmentVariable("ACE_DEBUG_WAV");
                if (!string.IsNullOrEmpty(wavTap))
                {
                    audioOut = new WavTapAudioOut(audioOut, wavTap);
                }
            }
            catch (PlatformException e)
            {
                Log("WARNING: no audio device (" + e.Message + "); running silent");
            }
        }

        DiscAudio? discAudio = null;
        // Disc audio is opened only when there is an audio file and an output device. Read errors
        // of the listed kinds only produce a warning.
        if (discLocation.AudioPath is not null && audioOut is not null)
        {
            try
            {
                discAudio = DiscAudio.Open(discLocation.AudioPath, 48000);
            }
            catch (Exception e) when (e is InvalidDataException or NotSupportedException or IOException or UnauthorizedAccessException)
            {
                Log("WARNING: disc audio not available: " + e.Message);
            }
        }

        var mixer = new SoundMixer(48000, 16);
        // The audio offset is converted from milliseconds to seconds, e.g. 120 ms becomes 0.12.
        using var service = new DiscService(player, discAudio, 0, discLocation.BasePath, 48000, _o.AudioOffsetMs / 1000.0, Log);
        // Disc audio is folded to mono unless --disc-stereo is given.
        service.Feeder.FoldToMono = !_o.DiscStereo;
        service.Feeder.FoldGainDb = _o.FoldGainDb;
        // The transport is the board's view of the disc; it goes through the frame map to reach
        // the service.
        var transport = new DiscServiceTransport(service, map);
        // The "ace" profile gets its own board class; every other profile uses the Lair board.
        LairFamilyBoard board = profile.Name == "ace"
            ? new AceBoard(rom, transport, boardOptions)
            : new LairBoard(rom, transport, boardOptions);
        // The period in ms is Num/Den x 1000, e.g. 1001/30000 s gives 33.367 ms.
        Log($"board: Z80 {boardOptions.CpuClockHz / 1e6:0.###} MHz, interrupt every {(double)boardOptions.InterruptPeriodNum / boardOptions.InterruptPeriodDen * 1000:0.###} ms, " +
            $"DIP A {boardOptions.DipA:X2} B {boardOptions.DipB:X2}, player interface {board.Port.Variant}, joystick bits {boardOptions.Joystick}");

        var boardAudio = new BoardAudioSource(board, 48000, _o.AyVolume);
        // Board sound reaches the output through the mixer's extra source, mixed with the disc
        // audio by the pump.
        mixer.ExtraSource = boardAudio.MixInto;
        AudioPump? pump = null;
        if (audioOut is not null)
        {
            pump = new AudioPump(audioOut, service.Feeder, mixer, 0.08);
            pump.Start();
        }
        var searches = 0L;
        var plays = 0L;
        var auditPath = Environment.GetEnvironmentVariable("ACE_LAIR_AUDIT");
        // The audit is active only when ACE_LAIR_AUDIT names a file; every audit call below is
        // skipped when it is null.
        using var audit = string.IsNullOrEmpty(auditPath) ? null : new LairAudit(auditPath);

        // File frame number of the last picture shown, -1 before the first one; the pacer and the
        // Enter audit read it.
        var auditShown = -1;
        // Filled in once the pacer is built further down; a search that finishes before then sees
        // no table.
        StepPacer? stepPacer = null;
        // Lowest file frame allowed on screen; 0 means no limit.
        var showFrom = 0;
        board.Player.SearchFinished += r =>
        {
            // A start skip is used only for a successful search with clip freeze and per-step
            // pacing both allowed, and a table present.
            var table = r.Success && !_o.NoClipFreeze && !_o.NoStepCalibration && _o.IrqHz is null ? stepPacer?.Calibration : null;
            // Pictures before the clip's real start are hidden. For example, a search to disc
            // frame 1000 with offset 100 and scale 1 gives file 900; a start skip of 2 then shows
            // pictures from 902 on.
            showFrom = table is null ? 0 : map.ToFile(r.Frame) + table.StartSkip(r.Frame);
            searches++;
            audit?.Done(r.Frame, map.ToFile(r.Frame), r.Success, player.CurrentFrame);
            // Search times are in picoseconds, so dividing by 1e9 gives milliseconds.
            Log($"player: search {r.Frame} {(r.Success ? "done" : "FAILED")} (status {r.Status:X2}), {(board.Player.SearchEndPs - board.Player.SearchStartPs) / 1e9:0} ms");
        };
        // PLAY and ENTER go to the counters and audit; all other commands are logged only with
        // --verbose.
        board.Player.CommandReceived += c =>
        {
            if (c.Kind == LdpCommandKind.Play)
            {
                plays++;
                audit?.Play(player.CurrentFrame);
                Log("player: PLAY");
                return;
            }
            if (c.Kind == LdpCommandKind.Enter)
            {
                audit?.Enter(player.CurrentFrame, auditShown);
                return;
            }
            if (_o.Verbose)
            {
                Log("player: " + c);
            }
        };

        // Parsed without regard to case; a name that is not a HudMode throws here, before the loop
        // starts.
        var hud = new LedHud(Enum.Parse<HudMode>(_o.HudMode, true));
        var bindings = _o.ResolvedBindings ?? BindingTable.Default(_o.RomGame, BindingTable.DefaultChordWindowMs);
        // Each arcade code from the bindings goes to OnArcade, once as a press and once as a
        // release.
        var mapper = new InputMapper(code => OnArcade(board, code, true), code => OnArcade(board, code, false), bindings, Log);
        var front = new InputFront(bindings, mapper, Log, null);
        var menuLayer = new MenuLayer(front.Menu, _o.TtfDirectory, _o.SdlDirectory, _o.UiFont);
        front.Menu.Configure(audioOut is not null, true, true);
        // The DIP menu writes both banks. If the new bits take the board out of test mode,
        // ToggleTestMode is called so the board leaves test mode as well.
        var dips = DipMenuSession.Attach(_o.RomGame, _o, front.Menu, bytes =>
        {
            var wasTest = board.TestMode;
            board.DipA = bytes[0];
            board.DipB = bytes[1];
            if (wasTest && !board.TestMode)
            {
                board.ToggleTestMode();
            }
        }, Log);
        // Volume changes from the menu reach the audio output only when there is one.
        SessionSettings.Begin(front.Menu, _o.Volume, display.Fullscreen, volume =>
        {
            if (audioOut is not null)
            {
                audioOut.Volume = (float)volume;
            }
        });
        foreach (var (_, name) in display.Input.Gamepads)
        {
            Log("gamepad: " + name);
        }

        // A black I420 picture: luma 16 and chroma 128 (limited-range black). Chroma planes round
        // up, e.g. a width of 721 gives 361.
        var blackY = new byte[info.Width * info.Height];
        Array.Fill(blackY, (byte)16);
        var chromaWidth = (info.Width + 1) / 2;
        var chromaHeight = (info.Height + 1) / 2;
        var blackChroma = new byte[chromaWidth * chromaHeight];
        Array.Fill(blackChroma, (byte)128);

        var clock = MonotonicClock.Instance;
        var runStart = clock.Ticks;
        // Seconds spent waiting for the background table. They are left out of elapsed, so
        // --max-seconds, injected input and screenshots count only run time.
        var preparedSeconds = 0.0;
        var lastTicks = runStart;
        var pauseGate = new PauseGate();
        var paused = false;
        var menuShown = false;
        // While the boot pacer is fast, board sound and disc channels 1 and 2 stay muted; the loop
        // turns them back on when it leaves fast mode.
        var bootPacer = new BootPacer(board, _o.BootSpeed ?? profile.BootSpeed, BootPacer.DefaultMaxWallSeconds);
        if (bootPacer.Fast)
        {
            boardAudio.Gain = 0f;
            service.Feeder.SetChannel(1, false);
            service.Feeder.SetChannel(2, false);
            Log($"start-up of the program runs {_o.BootSpeed ?? profile.BootSpeed:0.##} times faster than real time (black and silent) until its first attract picture; --no-fast-boot for real time");
        }

        // The interrupt rate is the inverse of the period, e.g. 1001/30000 s gives about 29.97 Hz.
        var interruptHz = (double)boardOptions.InterruptPeriodDen / boardOptions.InterruptPeriodNum;
        // The Ace profile at 3.95 MHz or more uses the table's Ace skip and below that
        // 1.0416666666666667 (25/24); every other profile uses the Lair skip.
        var stepScale = profile.Name == "ace"
            ? boardOptions.CpuClockHz >= 3_950_000 ? StepCalibration.AceTickSkip : 1.0416666666666667
            : StepCalibration.LairTickSkip;
        // Starts with the loaded table, which may be null; a background table is installed later
        // by the loop.
        var pacer = new StepPacer(board, map, pictureRate, interruptHz, stepScale) { Calibration = calibration, Apply = applyCalibration };
        stepPacer = pacer;
        pacer.StepStarted += (e, end) => audit?.StepStart(e.Frame, e.Length, e.Pictures, map.ToFile(e.Frame));
        pacer.StepEnded += se =>
        {
            audit?.StepEnd(se.ShownFile, se.EndFile, se.Error, se.BySearch);
            if (_o.Verbose)
            {
                Log($"step {se.Entry.Frame} (L {se.Entry.Length}, {se.Entry.Pictures} pictures) ended with picture {se.ShownFile}, footage ends with {se.EndFile - 1}: {se.Error:+0;-0;0} [counter {se.Counter}, speed {se.Scale:0.00}]{(se.BySearch ? "" : " (chained)")}");
            }
        };
        pacer.StepUnknown += (frame, counter) =>
        {
            audit?.Unknown(frame, counter);
            Log($"WARNING: step at disc frame {frame} (counter {counter}) is not in the step timing table: it runs at the global tick rate");
        };

        LairBot? bot = null;
        // The test player is used only with the Lair profile, and only when ACE_LAIR_BOT parses.
        if (profile.Name == "lair" && LairBot.TryParse(Environment.GetEnvironmentVariable("ACE_LAIR_BOT"), out var botSkip))
        {
            bot = new LairBot(board, profile, rom, botSkip, Log);
            bot.Pressed += (frame, code) =>
            {
                audit?.Bot(frame, code);
                Log($"bot: pressed input code {code} in the step at disc frame {frame}");
            };
            if (audit is not null)
            {
                var ayLog = new AyRegisterLog();
                board.Psg.RegisterLog = ayLog;
                ayLog.Written += write =>
                {
                    // AY registers 8 to 10 are the channel amplitude registers; a write whose low
                    // five bits are not zero (a level or envelope mode) is recorded as a sound
                    // cue.
                    if (write.Register >= 8 && write.Register <= 10 && (write.Value & 31) != 0)
                    {
                        audit.Cue(write.Register, write.Value);
                    }
                };
            }
            Log("test player ACE_LAIR_BOT is on (good moves" + (botSkip <= 0 ? "" : $", every {botSkip}th step left alone") + ")");
        }

        // Clip freeze depends on per-step pacing, so it is off whenever the table is not applied.
        var clipFreeze = !_o.NoClipFreeze && applyCalibration;
        var frozen = false;
        var frozenAudio = false;
        var freezeCount = 0L;
        // -1 makes the next picture always count as new.
        var shownFrame = -1;
        var squelched = false;
        var lastPresent = 0L;
        // Zero until the first iteration ends, so the stall check skips the first pass.
        var loopEnd = 0L;
        var dirty = true;
        var quit = false;
        var nextPrepareLog = 10.0;
        // MaxValue turns screenshots off, since elapsed never reaches it.
        var nextShot = _o.ScreenshotDirectory is not null ? _o.ScreenshotEverySeconds : double.MaxValue;
        byte[]? shotBuffer = null;
        if (_o.ScreenshotDirectory is not null)
        {
            Directory.CreateDirectory(_o.ScreenshotDirectory);
        }
        var nextStatus = 10.0;
        var shotIndex = 0;
        var stalls = 0L;
        var longIterations = 0L;
        var lastLed = "";
        // Baseline for the allocation rate in the summary.
        var allocatedAtStart = GC.GetTotalAllocatedBytes(false);
        var firstPicture = false;
        PlatformEvent platformEvent = default;
        VideoFrame? frame = null;

        // Shared by window events and injected events; returns true when the front end asks to
        // quit.
        bool HandleEvent(in PlatformEvent e)
        {
            if (e.Kind is PlatformEventKind.Resized or PlatformEventKind.Exposed)
            {
                dirty = true;
            }
            switch (front.Process(in e))
            {
                case FrontAction.Quit:
                    return true;
                case FrontAction.Restart:
                    // DIP changes are committed before the reset so the restarted program reads
                    // the new banks.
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

        Log($"running ({StartupClock.ProcessAgeMs():0} ms after the process start)");
        while (!quit)
        {
            var now = clock.Ticks;
            // A gap of more than 1/15 s (about 67 ms) between the end of the last iteration and
            // now counts as a scheduler stall.
            if (loopEnd != 0 && now - loopEnd > clock.TicksPerSecond / 15)
            {
                stalls++;
                Log($"loop was not scheduled for {clock.SecondsBetween(loopEnd, now) * 1000:0} ms");
            }
            var elapsed = clock.SecondsBetween(runStart, now) - preparedSeconds;
            if (_o.MaxSeconds > 0 && elapsed >= _o.MaxSeconds)
            {
                Log("--max-seconds reached");
                break;
            }
            // All pending events are handled even after a quit request; the loop ends after
            // front.Update.
            while (display.TryPollEvent(out platformEvent))
            {
                if (HandleEvent(in platformEvent))
                {
                    quit = true;
                }
            }
            // Takes each scripted event that is due at the current run time and handles it like a
            // real event.
            while (schedule.TryTake(elapsed, out var injected))
            {
                var injectedEvent = injected.ToPlatformEvent();
                Log("inject: " + (injected.PadButton < 0 ? $"key {injected.Scancode}" : $"pad button {injected.PadButton}") + " " + (injected.Down ? "down" : "up"));
                if (HandleEvent(in injectedEvent))
                {
                    quit = true;
                }
            }
            front.Update();
            if (quit)
            {
                break;
            }
            if (_pauseToggle)
            {
                _pauseToggle = false;
                pauseGate.ToggleUser();
            }
            // Update returns true only when the paused state changes; an open menu also pauses.
            // The disc service is told so it can hold its playback.
            if (pauseGate.Update(front.MenuOpen, now))
            {
                paused = pauseGate.Paused;
                service.SetHostPaused(paused);
                Log(front.MenuOpen ? "paused (menu)" : paused ? "paused" : "resumed");
            }
            // Board sound is muted while the menu is open or during fast boot.
            if (menuShown != front.MenuOpen)
            {
                menuShown = front.MenuOpen;
                boardAudio.Gain = menuShown || bootPacer.Fast ? 0f : (float)_o.AyVolume;
            }
            // Timestamps taken through the iteration break a long iteration down by stage in the
            // log.
            var eventsDone = clock.Ticks;
            // Wall time since the previous iteration began, used to advance the boot pacer.
            var delta = clock.SecondsBetween(lastTicks, now);
            lastTicks = now;

            // While the table is being built, time goes into preparedSeconds, a progress line is
            // logged every 10 s, and the loop sleeps 20 ms without running the machine.
            if (_preparing)
            {
                preparedSeconds += delta;
                if (preparedSeconds > nextPrepareLog)
                {
                    nextPrepareLog += 10;
                    Log($"preparing the step timing table ({preparedSeconds:0} s)");
                }
                menuLayer.SetNotice("PREPARING THIS DISC", $"Measuring the scene timing, once per disc: {_preparePercent} %");
                if (menuLayer.Sync(display))
                {
                    display.Present();
                }
                Thread.Sleep(20);
                loopEnd = clock.Ticks;
                continue;
            }

            menuLayer.SetNotice(null, null);
            if (!paused)
            {
                var wasFast = bootPacer.Fast;
                // The boot pacer advances the board by the wall time; when it leaves fast mode,
                // sound comes back and the log shows how much program time ran.
                bootPacer.Advance(delta);
                if (wasFast && !bootPacer.Fast)
                {
                    boardAudio.Gain = (float)_o.AyVolume;
                    service.Feeder.SetChannel(1, true);
                    service.Feeder.SetChannel(2, true);
                    Log($"start-up over ({bootPacer.EndReason}): {board.NowPs / 1e12:0.0} s of program time ran in {bootPacer.FastWallSeconds:0.0} s");
                }
            }
            // The background table takes effect here, on the loop thread, so the pacer is never
            // changed during an update.
            if (_pendingCalibration is not null)
            {
                pacer.Calibration = _pendingCalibration;
                Log($"step timing table ready: {_pendingCalibration.Entries.Count} steps" + (applyCalibration ? "; every step is now paced to its clip" : ""));
                _pendingCalibration = null;
            }
            // Step pacing runs only at normal speed; its speed factor is passed back to the boot
            // pacer as the time scale.
            if (!paused && !bootPacer.Fast)
            {
                pacer.Update(elapsed, player.CurrentFrame, auditShown);
                bootPacer.TimeScale = pacer.Scale;
                bot?.Update(elapsed, pacer.Current, pacer.Counter, pacer.Serial);
            }
            service.Update();
            // Frames queued by the service are dropped here; the picture shown comes from the
            // player below.
            while (service.TryTakeFrame(out _)) { }

            // && binds tighter than ||: the screen is black during fast boot, or when the player
            // squelches video and --no-squelch is not given.
            var squelch = bootPacer.Fast || !_o.NoSquelch && board.Player.VideoSquelched;
            if (squelch != squelched)
            {
                squelched = squelch;
                audit?.Squelch(squelch);
                if (squelch)
                {
                    // The black picture is sent once on entering squelch. On leaving it,
                    // shownFrame is reset so the current picture is sent again even if its number
                    // has not changed.
                    display.SubmitI420(info.Width, info.Height, blackY, info.Width, blackChroma, chromaWidth, blackChroma, chromaWidth);
                    dirty = true;
                }
                else
                {
                    shownFrame = -1;
                }
            }
            var machineDone = clock.Ticks;

            // Without clip freeze, or during fast boot, the hold is MaxValue and nothing freezes.
            var hold = clipFreeze && !bootPacer.Fast ? pacer.Hold : int.MaxValue;
            // The picture freezes once the player has moved past the last picture of the current
            // clip.
            var freeze = hold != int.MaxValue && player.CurrentFrame > hold;
            if (freeze != frozen)
            {
                frozen = freeze;
                if (frozen)
                {
                    freezeCount++;
                    audit?.Freeze(hold, player.CurrentFrame);
                }
            }
            // Disc channels follow the freeze only outside fast boot, where the boot code owns
            // them.
            if (frozen != frozenAudio && !bootPacer.Fast)
            {
                frozenAudio = frozen;
                service.Feeder.SetChannel(1, !frozen);
                service.Feeder.SetChannel(2, !frozen);
            }
            if (!squelched && player.TryGetCurrentFrame(out frame))
            {
                // A picture is sent only if it is new, not past the hold and not before the search
                // start skip; the frame is disposed either way.
                if (frame.Number != shownFrame && frame.Number <= hold && frame.Number >= showFrom)
                {
                    display.SubmitI420(frame.Width, frame.Height, frame.Y, frame.YStride, frame.U, frame.UStride, frame.V, frame.VStride);
                    shownFrame = frame.Number;
                    if (!firstPicture)
                    {
                        firstPicture = true;
                        Log($"startup: first disc picture {StartupClock.ProcessAgeMs():0} ms after the process start (disc picture {frame.Number})");
                    }
                    audit?.Shown(frame.Number);
                    auditShown = frame.Number;
                    dirty = true;
                }
                frame.Dispose();
            }
            if (hud.Update(display, board.Led))
            {
                dirty = true;
                if (_o.Verbose)
                {
                    var led = board.Led.ToString();
                    if (led != lastLed)
                    {
                        lastLed = led;
                        Log("LED [" + led + "]");
                    }
                }
            }
            var pictureDone = clock.Ticks;

            // The next shot time moves by one interval per shot, so after a late iteration the
            // shots catch up one per iteration.
            if (elapsed >= nextShot)
            {
                nextShot += _o.ScreenshotEverySeconds;
                SaveScreenshot(player, display, hud, info, aspect, squelched, ref shotBuffer, elapsed, ++shotIndex, board);
                if (front.MenuOpen)
                {
                    menuLayer.SaveShot(_o.ScreenshotDirectory, shotIndex, elapsed);
                }
            }
            var shotDone = clock.Ticks;

            if (menuLayer.Sync(display))
            {
                dirty = true;
            }
            // The screen is presented when something changed, and at least every quarter second.
            if (dirty || now - lastPresent > clock.TicksPerSecond / 4)
            {
                display.Present();
                lastPresent = now;
                dirty = false;
            }
            if (_o.Verbose && elapsed >= nextStatus)
            {
                nextStatus += 10;
                Log($"status: disc frame {transport.CurrentFrame}, board ticks {board.Tick.Count}, late {player.LateFrames}, skipped {player.SkippedFrames}" +
                    (pump is null ? "" : $", audio underruns {pump.Underruns}, resyncs {service.Feeder.Resyncs}"));
            }
            var iterationEnd = clock.Ticks;
            // Iterations over 1/15 s are counted and logged with the time of each stage.
            if (iterationEnd - now > clock.TicksPerSecond / 15)
            {
                longIterations++;
                Log($"long loop iteration {clock.SecondsBetween(now, iterationEnd) * 1000:0} ms: events {clock.SecondsBetween(now, eventsDone) * 1000:0}, " +
                    $"machine {clock.SecondsBetween(eventsDone, machineDone) * 1000:0}, picture {clock.SecondsBetween(machineDone, pictureDone) * 1000:0}, " +
                    $"screenshot {clock.SecondsBetween(pictureDone, shotDone) * 1000:0}, present {clock.SecondsBetween(shotDone, iterationEnd) * 1000:0}");
            }
            loopEnd = clock.Ticks;
            // With the 1 ms timer period requested in Run, this sleep keeps the loop near a
            // millisecond granularity.
            Thread.Sleep(1);
        }

        // Unlike elapsed, this wall time includes any preparation time.
        var ranSeconds = clock.SecondsBetween(runStart, clock.Ticks);
        audit?.Flush();
        Log("shutting down");
        var allocationRate = ranSeconds > 0 ? (GC.GetTotalAllocatedBytes(false) - allocatedAtStart) / 1048576.0 / ranSeconds : 0;
        // Process CPU time over wall time; with several threads busy it can exceed 100 %.
        var cpuPercent = ranSeconds > 0 ? Process.GetCurrentProcess().TotalProcessorTime.TotalSeconds / ranSeconds * 100 : 0;
        if (player.DecoderError is not null)
        {
            Log("video decoder error: " + player.DecoderError.Message);
        }
        if (pump?.Error is not null)
        {
            Log("audio thread error: " + pump.Error.Message);
        }
        var inv = CultureInfo.InvariantCulture;
        Log("---- run summary ----");
        Log(string.Create(inv, $"ran {ranSeconds:0.0} s; machine time {board.NowPs / 1e12:0.0} s, {board.Main.Cycles} Z80 cycles, {board.Tick.Count} interrupts, catch-up limit hit {bootPacer.LagResets}x"));
        Log(string.Create(inv, $"player: {board.Player.SearchCount} searches ({board.Player.FailedSearchCount} failed), {board.Player.PlayCount} PLAY, {board.Player.PreSeekCount} pre-seek, {board.Player.AudioCommandCount} audio-channel commands (last {board.Player.LastAudioCommand:X2}), {board.Player.UnknownCommandCount} unknown; unmapped board accesses {board.UnmappedAccesses}"));
        if (clipFreeze)
        {
            Log($"clip freeze: the last picture of a clip was held {freezeCount} times");
        }
        if (pacer.Ended.Count > 0)
        {
            // Within returns how many ended steps finished within the given number of pictures and
            // how many were counted; the third call counts only steps ended by a search.
            var (within1, steps1) = pacer.Within(1, false);
            var (within2, steps2) = pacer.Within(2, false);
            var (bySearchWithin1, bySearchSteps) = pacer.Within(1, true);
            Log(string.Create(inv, $"step timing ({(applyCalibration && pacer.Calibration is not null ? "paced per step" : "global tick rate")}): {steps1} steps, {within1} ended within 1 picture of the end of their clip ({within1 * 100.0 / steps1:0} %), {within2} within 2 ({within2 * 100.0 / steps2:0} %); steps ended by a search: {bySearchWithin1} of {bySearchSteps} within 1; {pacer.Unknown} steps not in the table"));
        }
        Log(string.Create(inv, $"picture: late {player.LateFrames}, skipped {player.SkippedFrames}; LED [{board.Led}]"));
        if (pump is not null)
        {
            Log(string.Create(inv, $"audio: underruns {pump.Underruns}, chunks {pump.Chunks}, smallest queue {pump.MinQueuedSeconds * 1000:0} ms, re-syncs {service.Feeder.Resyncs}, largest drift {service.Feeder.MaxDriftSeconds * 1000:0} ms, peak {pump.Peak * 100.0 / 32768:0} %"));
        }
        Log(string.Create(inv, $"cpu: {cpuPercent:0.0} % of one core; managed allocation {allocationRate:0.00} MB/s; long loop iterations {longIterations}, scheduler stalls {stalls}"));
        // The background task is asked to stop and given up to 3 s; errors from the wait are
        // ignored.
        _stopBackground = true;
        try { _background?.Wait(3000); }
        catch (AggregateException) { }
        // The pump feeds the output, so it is disposed first; the service and display are disposed
        // when RunCore returns.
        pump?.Dispose();
        audioOut?.Dispose();
        return 0;
    }

    /// <summary>
    /// Measures the step timing table for a disc and saves it to <paramref name="path"/>.
    /// Returns null when <paramref name="cancel"/> stopped the measurement.
    /// </summary>
    public static StepCalibration? BuildCalibration(GameProfile profile, byte[] rom, IFrameSource video, FrameMap map, string discKey, string path,
        Action<string> log, Func<bool>? cancel, Action<int>? percent = null)
    {
        // Generate calls the progress callback during measurement; cancel is passed on so shutdown
        // can stop it.
        var timer = Stopwatch.StartNew();
        var last = -1;
        var cal = StepCalibrator.Generate(profile, rom, video, map, discKey, p =>
        {
            // For an integer Done, dividing by 100 and then multiplying by 10 rounds down to a
            // multiple of ten, e.g. 437 gives 40; only changes are reported.
            var step = p.Done / 100 * 10;
            if (step != last)
            {
                last = step;
                percent?.Invoke(step);
                log($"step timing table: {step} % ({p.PicturesDecoded} pictures, {timer.Elapsed.TotalSeconds:0} s)");
            }
        }, cancel);
        // A cancelled build is dropped before saving, so no partial table is left in the cache.
        if (cancel is not null && cancel())
        {
            return null;
        }
        cal.Save(path);
        var counts = cal.Entries.Select(e => e.Ratio).OrderBy(x => x).ToList();
        // Quantile by index into the sorted ratios: with 11 entries, q = 0.9 picks index 9. With
        // no entries the result is 0.
        double Q(double q) => counts.Count == 0 ? 0 : counts[(int)(q * (counts.Count - 1))];
        log(string.Format(CultureInfo.InvariantCulture,
            "step timing table made: {0} steps in {1:0} s ({2}); counts per picture median {3:0.00}, 10th-90th percentile {4:0.00}-{5:0.00}; saved to {6}",
            cal.Entries.Count, timer.Elapsed.TotalSeconds,
            string.Join(", ", cal.Entries.GroupBy(e => e.Source).OrderBy(g => g.Key).Select(g => $"{g.Key} {g.Count()}")),
            Q(0.5), Q(0.1), Q(0.9), path));
        return cal;
    }

    /// <summary>
    /// Turns arcade input codes into board inputs for both press and release; codes not listed are
    /// ignored.
    /// </summary>
    private void OnArcade(LairFamilyBoard board, int code, bool down)
    {
        switch (code)
        {
            case 0: board.SetInput(LairInput.Up, down); break;
            case 2: board.SetInput(LairInput.Down, down); break;
            case 1: board.SetInput(LairInput.Left, down); break;
            case 3: board.SetInput(LairInput.Right, down); break;
            case 6: board.SetInput(LairInput.Sword, down); break;
            case 4: board.SetInput(LairInput.Start1, down); break;
            case 23: board.SetInput(LairInput.Start2, down); break;
            case 9: board.SetInput(LairInput.Coin1, down); break;
            case 10: board.SetInput(LairInput.Coin2, down); break;
            case 20: board.SetInput(LairInput.Skill0, down); break;
            case 21: board.SetInput(LairInput.Skill1, down); break;
            case 22: board.SetInput(LairInput.Skill2, down); break;
            // Test mode toggles on the press only, so holding the key does not toggle it again.
            case 14:
                if (down)
                {
                    var test = board.ToggleTestMode();
                    var bit = board.Profile.TestModeInBankB ? "bit 7 of DIP bank B" : "bit 7 of DIP bank A";
                    Log("test mode " + (test ? $"ON ({bit} {(board.Profile.TestModeWhenSet ? "set" : "clear")})" : "OFF (the program restarts)"));
                }
                break;
            // Pause toggles on the press; the loop applies it through the pause gate.
            case 19 when down: _pauseToggle = true; break;
        }
    }

    /// <summary>
    /// Writes a PNG of the video with the overlay, and optionally the HUD, at the picture's display
    /// aspect. The RGB buffer is kept across shots through the ref parameter and is allocated once.
    /// </summary>
    private void SaveScreenshot(DiscVideoPlayer player, IDisplay display, LedHud hud, VideoInfo info, double aspect, bool squelched,
        ref byte[]? buffer, double elapsed, int index, LairFamilyBoard board)
    {
        var overlay = display.Overlay;
        var pillars = hud.InPillars && display.Hud is not null;
        var height = info.Height;
        // Output width follows the display aspect, e.g. height 480 at 4:3 gives 640.
        var width = (int)Math.Round(height * aspect);
        buffer ??= new byte[width * height * 3];
        VideoFrame? frame = null;
        try
        {
            // When squelched, or with no current frame, only the overlay is composed over an empty
            // picture.
            if (!squelched)
            {
                player.TryGetCurrentFrame(out frame);
            }
            if (frame is not null)
            {
                Compositor.Compose(frame.Y, frame.U, frame.V, frame.Width, frame.Height, overlay.Pixels, overlay.Width, overlay.Height, width, height, buffer);
            }
            else
            {
                Compositor.Compose(ReadOnlySpan<byte>.Empty, ReadOnlySpan<byte>.Empty, ReadOnlySpan<byte>.Empty, 0, 0, overlay.Pixels, overlay.Width, overlay.Height, width, height, buffer);
            }

            var outWidth = width;
            var outHeight = height;
            byte[] output = buffer;
            // With the HUD in pillars, the picture is scaled into the aspect-fit rectangle of the
            // HUD canvas, and the HUD is blended on top.
            if (pillars)
            {
                var hudCanvas = display.Hud!;
                outWidth = hudCanvas.Width;
                outHeight = hudCanvas.Height;
                var fit = AspectFit.Compute(aspect, outWidth, outHeight);
                var fitWidth = (int)fit.Width;
                var fitHeight = (int)fit.Height;
                output = new byte[outWidth * outHeight * 3];
                for (var y = 0; y < fitHeight; y++)
                {
                    // Nearest-neighbour scaling: with height 480 and a fit height of 720, row 719
                    // reads source row 479.
                    var sourceY = y * height / fitHeight;
                    for (var x = 0; x < fitWidth; x++)
                    {
                        var sourceX = x * width / fitWidth;
                        var source = (sourceY * width + sourceX) * 3;
                        var target = ((y + (int)fit.Y) * outWidth + x + (int)fit.X) * 3;
                        output[target] = buffer[source];
                        output[target + 1] = buffer[source + 1];
                        output[target + 2] = buffer[source + 2];
                    }
                }
                var hudPixels = hudCanvas.Pixels;
                for (var pixel = 0; pixel < outWidth * outHeight; pixel++)
                {
                    int alpha = hudPixels[pixel * 4 + 3];
                    if (alpha != 0)
                    {
                        for (var channel = 0; channel < 3; channel++)
                        {
                            // Alpha blend with rounding: HUD 200, video 100 and alpha 128 give
                            // (25600 + 12700 + 127) / 255 = 150.
                            output[pixel * 3 + channel] = (byte)((hudPixels[pixel * 4 + channel] * alpha + output[pixel * 3 + channel] * (255 - alpha) + 127) / 255);
                        }
                    }
                }
            }

            // Names carry the shot number and run time, e.g. shot_001_012.5s.png.
            var file = Path.Combine(_o.ScreenshotDirectory, string.Create(CultureInfo.InvariantCulture, $"shot_{index:000}_{elapsed:000.0}s.png"));
            File.WriteAllBytes(file, PngEncoder.Encode(outWidth, outHeight, output, 3));
            Log($"screenshot {Path.GetFileName(file)} (disc frame {board.Player.CurrentFrame}, shown video frame {frame?.Number.ToString() ?? "none"}, LED [{board.Led}], {(pillars ? "pillar HUD" : "strip over the video")})");
        }
        finally
        {
            // The frame taken from the player is released even if encoding or writing fails.
            frame?.Dispose();
        }
    }

    /// <summary>
    /// The board options for one run: the profile's, with the run's own choices (game, interrupt
    /// rate, CPU clock, AY clock, DIP switches, joystick wiring and timed searches) over them.
    /// </summary>
    public static LairOptions BuildBoardOptions(AppOptions o, Rational pictureRate)
    {
        // Uses the same fallback to the Lair profile as RunCore.
        var profile = GameProfile.ByName(o.RomGame) ?? GameProfile.Lair;
        var opts = LairOptions.For(profile);
        // When the tick follows the picture rate, the CPU clock is scaled with it. For example, a
        // CyclesPerTick of 130 100 at 30000/1001 gives 3 899 101 Hz.
        if (profile.TickFollowsPictureRate)
        {
            var rate = pictureRate.ToDouble() * profile.TickRateScale;
            if (profile.TickRateScale == 1)
            {
                // At scale 1 the period is kept as the exact fraction, which avoids rounding a
                // rate like 30000/1001.
                opts.InterruptPeriodNum = pictureRate.Den;                 // T = den / num s
                opts.InterruptPeriodDen = pictureRate.Num;
            }
            else
            {
                opts.SetInterruptHz(rate);
            }
            opts.CpuClockHz = (long)Math.Round(profile.CyclesPerTick * rate);
        }
        else
        {
            // Otherwise the clock is based on the fixed rate of 30000/1001 ticks per second.
            opts.CpuClockHz = (long)Math.Round(profile.CyclesPerTick * 30_000.0 / 1001);
        }
        // Only banks that the settings plan marks as changed replace the profile's DIP values.
        var plan = GameSettings.Plan(o, profile.Name);
        if (plan is not null)
        {
            if (plan.Changed(0)) { opts.DipA = plan.Effective[0]; }
            if (plan.Changed(1)) { opts.DipB = plan.Effective[1]; }
        }
        if (o.Joystick is not null) { opts.Joystick = JoystickWiring.Parse(o.Joystick); }
        // --irq-hz sets both the interrupt rate and the matching clock; --cpu-mhz comes after it,
        // so it wins for the clock.
        if (o.IrqHz is not null) { opts.SetInterruptHz(o.IrqHz.Value); opts.CpuClockHz = (long)Math.Round(profile.CyclesPerTick * o.IrqHz.Value); }
        if (o.CpuMHz is not null) { opts.CpuClockHz = (long)Math.Round(o.CpuMHz.Value * 1_000_000); }
        if (o.AyClockHz is not null) { opts.AyClockHz = o.AyClockHz.Value; }
        // The search time is given in milliseconds and stored in seconds.
        if (o.SearchMs is not null) { opts.Timing = PlayerTiming.Fixed(o.SearchMs.Value / 1000); }
        return opts;
    }
}
